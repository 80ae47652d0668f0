/*
 * Sheet-size and asset helpers for the main window. They convert the chosen media to millimetres,
 * turn an image into an SVG cut path through the native tracer, restore library stickers, and
 * publish the active library location to State. Tracing goes through TraceImageCutPathAsync, which
 * hands the tracer's JSON to TraceJsonToSvgPath.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BriroLia.Models;

namespace BriroLia;

public sealed partial class MainWindow
{
    private const double MmPerInch = 25.4;

    /// <summary>
    /// Media index 2 uses the custom size. Every other index is 4 by 7 inches, which is 101.6 by
    /// 177.8 mm.
    /// </summary>
    private (double W, double H) SheetMaxSizeMm()
    {
        var widthInches = State.MediaIndex == 2 ? State.CustomWidthInches : 4;
        var heightInches = State.MediaIndex == 2 ? State.CustomHeightInches : 7;
        return (widthInches * MmPerInch, heightInches * MmPerInch);
    }

    /// <summary>
    /// SVGs are rasterized before tracing, and other images are traced straight from disk. Tracing
    /// runs on the thread pool, and any failure returns null.
    /// </summary>
    private async Task<string?> TraceImageCutPathAsync(string path)
    {
        try
        {
            string? json;
            if (IsSvg(path))
            {
                var rendered = await RasterizeSvgForTracingAsync(path);
                json = rendered is null ? null : await Task.Run(() => NativeCore.Tracer.TryTraceBytes(rendered, 0.55, 0.5));
            }
            else
            {
                json = await Task.Run(() => NativeCore.Tracer.TryTraceFile(path, 0.55, 0.5));
            }
            return TraceJsonToSvgPath(json);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Each subpath with at least two nodes becomes an M, then one segment per following node,
    /// closed with Z. A segment is a straight L unless the previous node has an out-handle or the
    /// current one an in-handle; in that case it is a cubic C. A missing handle coordinate falls
    /// back to its own node's position. If no subpath is usable, or the JSON is bad, the result is
    /// null.
    /// </summary>
    private static string? TraceJsonToSvgPath(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("subpaths", out var subpaths) || subpaths.ValueKind != JsonValueKind.Array) return null;
            var parts = new List<string>();
            foreach (var sub in subpaths.EnumerateArray())
            {
                if (!sub.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) continue;
                var nodeList = nodes.EnumerateArray().ToList();
                if (nodeList.Count < 2) continue;
                var first = nodeList[0];
                parts.Add("M " + Fmt(NodeX(first)) + " " + Fmt(NodeY(first)));
                for (var i = 1; i < nodeList.Count; i++)
                {
                    var previous = nodeList[i - 1];
                    var current = nodeList[i];
                    if (!previous.TryGetProperty("outHandleX", out _) && !current.TryGetProperty("inHandleX", out _))
                    {
                        parts.Add("L " + Fmt(NodeX(current)) + " " + Fmt(NodeY(current)));
                        continue;
                    }
                    var c1x = Optional(previous, "outHandleX", NodeX(previous));
                    var c1y = Optional(previous, "outHandleY", NodeY(previous));
                    var c2x = Optional(current, "inHandleX", NodeX(current));
                    var c2y = Optional(current, "inHandleY", NodeY(current));
                    parts.Add($"C {Fmt(c1x)} {Fmt(c1y)} {Fmt(c2x)} {Fmt(c2y)} {Fmt(NodeX(current))} {Fmt(NodeY(current))}");
                }
                parts.Add("Z");
            }
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }
        catch { return null; }
    }

    /// <summary>
    /// A sticker that fails to rebuild is logged and skipped, so the remaining stickers still load.
    /// </summary>
    private async Task RestoreAndAddStickerAsync(StickerDto asset, string groupName, StickerGroupRole groupRole = StickerGroupRole.User)
    {
        try
        {
            AddStickerDeduped(await RebuildStickerFromAsync(asset), groupName, groupRole);
        }
        catch (Exception ex)
        {
            Diag($"[lib] skip sticker id={asset?.Id}: {ex.Message}");
        }
    }

    /// <summary>
    /// With no active library path, the default location is shown under its localized name;
    /// otherwise the name shown is the file name without its extension.
    /// </summary>
    private void UpdateLibraryLocationDisplay()
    {
        var path = activeLibraryPath ?? AutoLibraryPath();
        State.IsUsingDefaultLibrary = activeLibraryPath is null;
        State.LibraryLocationName = activeLibraryPath is null ? T("Library.defaultLibraryName", "Default Library") : Path.GetFileNameWithoutExtension(path);
        State.LibraryLocationPath = path;
    }
}
