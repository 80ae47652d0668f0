using System.Collections.ObjectModel;
using BriroLia.Models;

namespace BriroLia;

/// <summary>Edits the sheet background library (the list the settings page shows).</summary>
internal static class BackgroundLibrary
{
    /// <summary>Adds an entry named after the file, or renames the entry that already points at it.</summary>
    internal static void AddOrUpdate(ObservableCollection<BackgroundLibraryItem> library, string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var existing = library.FirstOrDefault(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.Name = name;
            return;
        }
        library.Add(new BackgroundLibraryItem { Name = name, Path = path });
    }
}
