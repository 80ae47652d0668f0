/*
 * Writes text by first writing a hidden, uniquely named temp file in the target's directory, then
 * swapping it in with File.Replace if the target exists or File.Move if it does not. A finally
 * block deletes any leftover temp file and ignores errors. The StorageFile overload takes this
 * route when the file has a filesystem path and otherwise uses FileIO.WriteTextAsync.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace BriroLia;

internal static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = TempPath(path);
        try
        {
            File.WriteAllText(temp, contents);
            Replace(temp, path);
        }
        finally
        {
            // After a successful Replace or Move the temp file is gone, so this delete only acts
            // when writing or swapping failed.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    public static async Task WriteAllTextAsync(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = TempPath(path);
        try
        {
            await File.WriteAllTextAsync(temp, contents);
            Replace(temp, path);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    public static async Task WriteAllTextAsync(StorageFile file, string contents)
    {
        if (!string.IsNullOrWhiteSpace(file.Path)) { await WriteAllTextAsync(file.Path, contents); return; }
        await FileIO.WriteTextAsync(file, contents);
    }

    private static string TempPath(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileName(path);
        // A new GUID per call means two concurrent writes to the same target never share a temp
        // name.
        return Path.Combine(dir, $".{name}.{Guid.NewGuid():N}.tmp");
    }

    private static void Replace(string temp, string path)
    {
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
}
