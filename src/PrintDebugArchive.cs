using System;
using System.IO;
using System.Text.Json;

namespace BriroLia;

/// <summary>
/// Persists the artifacts of each prepared print request under LocalAppData
/// (<c>%LOCALAPPDATA%\BriroLia\PrintDebug</c>) for diagnostics.
/// </summary>
internal static class PrintDebugArchive
{
    /// <summary>
    /// The per-user debug root; Save writes here unless the caller passes another root.
    /// </summary>
    internal static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "PrintDebug");

    /// <summary>
    /// Writes the JPEG always, and the PLT + cut.svg + toolpath.svg only when
    /// cut data exists (a clear preview has a JPEG but no cut file). Each
    /// submission gets its own <c>yyyy-MM-ddTHH-mm-ssZ-&lt;32-hex&gt;</c> folder.
    /// </summary>
    internal static string Save(
        byte[] jpg,
        byte[] plt,
        double sheetHeightInches,
        int copies,
        string? cutSvg,
        int kissPressure,
        int perfPressure,
        string? root = null,
        string? effectiveSettingsJson = null)
    {
        // UTC timestamp plus a GUID, so two saves in the same second never share a folder, and
        // names sort by time.
        var dir = Path.Combine(root ?? Root, $"{DateTime.UtcNow:yyyy-MM-ddTHH-mm-ssZ}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "print.jpg"), jpg);

        if (plt is { Length: > 0 })
        {
            // cut.svg is written only when the caller supplied it; a placeholder made below is not
            // saved.
            if (cutSvg is not null) File.WriteAllText(Path.Combine(dir, "cut.svg"), cutSvg, System.Text.Encoding.UTF8);

            // Without a cut SVG, an empty 4-inch-wide canvas is used, sized to the sheet height
            // (25.4 mm per inch; 6 in gives 152.4mm). Invariant culture keeps a '.' decimal point.
            cutSvg ??= FormattableString.Invariant($"<svg width=\"101.6mm\" height=\"{sheetHeightInches * 25.4}mm\"/>");

            File.WriteAllBytes(Path.Combine(dir, "cut.plt"), plt);
            File.WriteAllText(
                Path.Combine(dir, "toolpath.svg"),
                DebugToolpathSvg.Build(cutSvg, plt, kissPressure, perfPressure),
                System.Text.Encoding.UTF8);
        }

        // settings.json records the request parameters and, when supplied,
        // the effective settings JSON.
        File.WriteAllText(
            Path.Combine(dir, "settings.json"),
            JsonSerializer.Serialize(new
            {
                sheetHeightInches, copies, kissPressure, perfPressure,
                previewOnly = plt is not { Length: > 0 },
                recordedAt = DateTime.UtcNow,
                effective = effectiveSettingsJson is null
                    ? (JsonElement?)null
                    : JsonSerializer.Deserialize<JsonElement>(effectiveSettingsJson),
            },
            new JsonSerializerOptions { WriteIndented = true }));

        return dir;
    }
}
