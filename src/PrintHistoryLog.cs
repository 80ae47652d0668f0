using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace BriroLia;

/// <summary>
/// One tab-separated line per finished print job, appended to
/// %LOCALAPPDATA%\BriroLia\print-history.log (or <see cref="DirectoryOverride"/>).
/// The header comment names the columns.
/// </summary>
internal static class PrintHistoryLog
{
    /// <summary>
    /// Written only when the file is first created; later runs never rewrite it, so a column change
    /// leaves old files with the old header.
    /// </summary>
    private const string Header =
        "# BriroLia print history - one line per finished job, tab-separated:\n" +
        "# finished\tresult\tdocument\tprinter\tserial\tconnection\tstickers\tcopies\tqueued\tmessage\n";

    // Values interpolated into the TSV line; a tab/newline would split the
    // line in two. Collapse them to spaces.
    private static string Field(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    internal static string? DirectoryOverride { get; set; }

    internal static string LogPath =>
        Path.Combine(
            DirectoryOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia"),
            "print-history.log");

    public static void Record(PrintQueueItem job)
    {
        // Only terminal states are logged; queued or running jobs write nothing.
        var result = job.Status switch { "Done" => "done", "Error" => "error", "Canceled" => "canceled", _ => null };
        if (result is null) return;
        // Order must match the Header columns. "finished" is this call's local time, not the job's
        // own time.
        var fields = new[]
        {
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            result,
            job.DocumentName,
            job.PrinterName,
            job.Target.Serial ?? "",
            job.Target.Transport.ToUpperInvariant(),
            job.StickerCount.ToString(),
            job.Copies.ToString(),
            job.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
            job.StatusText,
        };
        Append(string.Join<string>('\t', fields.Select(Field)) + "\n");
    }

    /// <summary>
    /// Appending nothing still creates the file with its header, so the shell always has a file to
    /// open. A failure to launch is ignored.
    /// </summary>
    public static void Open()
    {
        Append("");
        try { Process.Start(new ProcessStartInfo(AppPackage.VisiblePath(LogPath)) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Creates the file (header only) if missing, then appends
    /// <paramref name="text"/> when it is not empty.
    /// </summary>
    private static void Append(string text)
    {
        // Logging failures are swallowed so history never breaks a print job.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            // UTF-8 without a BOM, so the first line is the '#' header itself.
            if (!File.Exists(LogPath)) File.WriteAllText(LogPath, Header, new UTF8Encoding(false));
            if (text.Length > 0) File.AppendAllText(LogPath, text, new UTF8Encoding(false));
        }
        catch { }
    }
}
