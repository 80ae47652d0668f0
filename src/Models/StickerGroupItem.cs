using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace BriroLia.Models;

/// <summary>
/// A library group of stickers. Count-based labels are refreshed from the collection's change
/// events.
/// </summary>
public sealed class StickerGroupItem : INotifyPropertyChanged
{
    /// <summary>
    /// A new group starts with the Imported Files name in the current language, whatever its Role.
    /// </summary>
    private string name = L10n.Text("Library.importedFiles", "Imported Files");

    private bool isExpanded = true;

    public Guid Id { get; init; } = Guid.NewGuid();

    public ObservableCollection<StickerItem> Stickers { get; } = new();

    public StickerGroupItem()
    {
        Stickers.CollectionChanged += Stickers_CollectionChanged;
    }

    /// <summary>
    /// A group's semantic identity. Persisted as the role's stable key (see
    /// <see cref="RoleValue"/>); documents without a key are resolved by
    /// <see cref="ResolveRole"/>, which reverse-matches the stored name.
    /// </summary>
    public StickerGroupRole Role { get; init; }

    /// <summary>
    /// The group's display name.
    /// </summary>
    public string Name { get => name; set => Set(ref name, value); }

    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            // The chevron and the content visibility follow IsExpanded only when the value
            // actually changes.
            if (Set(ref isExpanded, value))
            {
                Notify(nameof(ChevronGlyph));
                Notify(nameof(ContentVisibility));
            }
        }
    }

    /// <summary>
    /// Singular text only for exactly one sticker. Zero uses the plural form.
    /// </summary>
    public string Detail => Stickers.Count == 1 ? L10n.Text("Library.detailOne", "{count} sticker", ("count", Stickers.Count)) : L10n.Text("Library.detailMany", "{count} stickers", ("count", Stickers.Count));

    public string CountLabel => Stickers.Count.ToString();

    public bool ContainsSticker(StickerItem sticker) => Stickers.Contains(sticker);

    public string ChevronGlyph => isExpanded ? "\uE484" : "\uE48A";

    public Visibility ContentVisibility => isExpanded ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The current-language default display name for a known group role.
    /// </summary>
    public static string NameForRole(StickerGroupRole role) => role switch
    {
        StickerGroupRole.DocumentAssets => L10n.Text("Document.documentAssetsGroup", "Document Assets"),
        StickerGroupRole.ImportedFiles => L10n.Text("Library.importedFiles", "Imported Files"),
        StickerGroupRole.Pasted => L10n.Text("Undo.pasted", "Pasted"),
        _ => "",
    };

    /// <summary>
    /// The stable key written to new documents instead of the display name,
    /// so a document's group identity survives a language change.
    /// </summary>
    public static string RoleValue(StickerGroupRole role) => role switch
    {
        StickerGroupRole.DocumentAssets => "documentAssets",
        StickerGroupRole.ImportedFiles => "importedFiles",
        StickerGroupRole.Pasted => "pasted",
        _ => "user",
    };

    /// <summary>
    /// Resolves a document's stored group identity. A missing/blank key falls
    /// back to matching the stored display name; anything else unknown is a
    /// user group.
    /// </summary>
    public static StickerGroupRole ResolveRole(string? savedRole, string? name)
    {
        if (!string.IsNullOrWhiteSpace(savedRole))
        {
            // The match is case-sensitive, and an unrecognized non-blank key is always a user
            // group. This path never looks at the name.
            return savedRole switch
            {
                "documentAssets" => StickerGroupRole.DocumentAssets,
                "importedFiles" => StickerGroupRole.ImportedFiles,
                "pasted" => StickerGroupRole.Pasted,
                _ => StickerGroupRole.User,
            };
        }
        return LegacyRole(name);
    }

    /// <summary>
    /// Reverse-matches a stored display name against each supported language's
    /// name for these roles. Anything that isn't exactly such a name is a user group.
    /// </summary>
    private static StickerGroupRole LegacyRole(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return StickerGroupRole.User;
        }
        // Every language is tried, so a document saved under one UI language resolves correctly
        // under another. Adding a UI language needs an entry here.
        var langs = new[] { "en", "it", "es", "fr", "de", "zh-Hans", "ko", "ja" };
        foreach (var lang in langs)
        {
            // A case-insensitive comparison, so "PASTED" still matches. A user group that happens
            // to be named like a role is read as that role.
            if (name.Equals(L10n.Text("Document.documentAssetsGroup", "Document Assets", lang), StringComparison.OrdinalIgnoreCase))
                return StickerGroupRole.DocumentAssets;
            if (name.Equals(L10n.Text("Library.importedFiles", "Imported Files", lang), StringComparison.OrdinalIgnoreCase))
                return StickerGroupRole.ImportedFiles;
            if (name.Equals(L10n.Text("Undo.pasted", "Pasted", lang), StringComparison.OrdinalIgnoreCase))
                return StickerGroupRole.Pasted;
        }
        return StickerGroupRole.User;
    }

    /// <summary>
    /// Any add, remove, move or reset changes the count, so both labels are raised.
    /// </summary>
    private void Stickers_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Notify(nameof(Detail));
        Notify(nameof(CountLabel));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises a change event and returns true only when the value differs, so callers can chain the
    /// derived notifications.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Notify(propertyName);
        return true;
    }

    private void Notify(string? propertyName)
    {
        if (propertyName == null) return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
