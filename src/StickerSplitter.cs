using System.Text.Json;
using System.Text.Json.Nodes;
using BriroLia.NativeCore;

namespace BriroLia;

// Pure planning logic for the Split sticker command. Every layer's path is scanned for its
// subpaths. Each closed subpath that no other closed subpath encloses becomes the root of its own
// sticker. Every other subpath joins the smallest root that contains it, or else the root it
// overlaps most; a subpath that touches no root is left out. Each sticker's paths are rewritten
// in the crop's normalized space so the sticker renders inside its own cropped PNG.
// No WinUI dependency: every method is pure.
internal static class StickerSplitter
{
    private const double Epsilon = 1e-06;

    internal sealed record Piece(RectD Bounds, List<(int Layer, SubpathCore Subpath)> Subpaths);

    /// <summary>Plans the stickers: one per outermost closed subpath, in subpath order.</summary>
    public static List<Piece> Pieces(IReadOnlyList<JsonElement?> layerPaths)
    {
        var all = new List<(int Layer, SubpathCore Subpath, RectD Bounds)>();
        for (var i = 0; i < layerPaths.Count; i++)
        {
            if (layerPaths[i] is not { ValueKind: JsonValueKind.Object } root) continue;
            var cutPath = CutPathCore.FromJson(root.GetRawText());
            if (cutPath is null) continue;
            // Subpaths with fewer than two nodes are dropped before any bounds are taken.
            foreach (var subpath in cutPath.Subpaths.Where(s => s.Nodes.Count >= 2))
                all.Add((i, subpath, BoundsOf(subpath)));
        }

        var closed = Enumerable.Range(0, all.Count)
            .Where(i => all[i].Subpath.Closed)
            .ToList();

        // A closed subpath is nested when another closed subpath contains it and is larger, or is
        // as large but comes first. Every closed subpath that is not nested starts a sticker.
        var roots = closed
            .Where(i => !closed.Any(o =>
                o != i &&
                Contains(all[o].Bounds, all[i].Bounds) &&
                (all[o].Bounds.Area > all[i].Bounds.Area + Epsilon ||
                 (o < i))))
            .ToList();
        var members = roots.ToDictionary(t => t, t => new List<int> { t });
        for (var i = 0; i < all.Count; i++)
        {
            if (roots.Contains(i)) continue;
            // Prefer the smallest root whose bounds contain the subpath; only when none does, fall
            // back to the root with the largest overlap area. A subpath with zero overlap
            // everywhere stays in no sticker.
            var parent = roots.Where(t => Contains(all[t].Bounds, all[i].Bounds)).OrderBy(t => all[t].Bounds.Area).Cast<int?>().FirstOrDefault()
                ?? roots.Where(t => Overlap(all[t].Bounds, all[i].Bounds) > 0).OrderByDescending(t => Overlap(all[t].Bounds, all[i].Bounds)).Cast<int?>().FirstOrDefault();
            if (parent.HasValue)
                members[parent.Value].Add(i);
        }

        return roots
            .Select(t =>
            {
                // Sorting by index restores layer and subpath order, since members are appended
                // root first.
                var parts = members[t].OrderBy(i => i).ToList();
                return new Piece(
                    Enumerable.Select(parts, i => all[i].Bounds).Aggregate(Union),
                    Enumerable.Select(parts, i => (all[i].Layer, all[i].Subpath)).ToList());
            })
            .ToList();
    }

    public static bool CanSplit(IReadOnlyList<JsonElement?> layerPaths) => Pieces(layerPaths).Count > 1;

    /// <summary>Pixel-space crop rectangle for a sticker's loaded source image, padding included.</summary>
    public static (int X, int Y, int Width, int Height) PixelCrop(RectD bounds, double padX, double padY, int pixelWidth, int pixelHeight)
    {
        var left = Math.Clamp((int)Math.Floor(bounds.MinX * pixelWidth - padX), 0, pixelWidth - 1);
        var top = Math.Clamp((int)Math.Floor(bounds.MinY * pixelHeight - padY), 0, pixelHeight - 1);
        // Clamping right to at least left + 1 keeps the width at one pixel or more even when the
        // bounds fall wholly outside the image. Example: 1000 px wide, MinX 0.2, MaxX 0.3, pad 8
        // gives left 192, right 308, width 116.
        var right = Math.Clamp((int)Math.Ceiling(bounds.MaxX * pixelWidth + padX), left + 1, pixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling(bounds.MaxY * pixelHeight + padY), top + 1, pixelHeight);
        return (left, top, right - left, bottom - top);
    }

    /// <summary>Maps subpaths from full-image normalized space into the crop's own normalized space.</summary>
    public static JsonElement Renormalize(IEnumerable<SubpathCore> subpaths, RectD crop)
    {
        var path = new CutPathCore { Subpaths = Enumerable.Select(subpaths, s => new SubpathCore
        {
            Closed = s.Closed,
            Nodes = Enumerable.Select(s.Nodes, n => new CutNodeCore
            {
                Point = Shift(n.Point),
                InHandle = n.InHandle.HasValue ? Shift(n.InHandle.Value) : null,
                OutHandle = n.OutHandle.HasValue ? Shift(n.OutHandle.Value) : null,
            }).ToList(),
        }).ToList() };
        // Subtracting the crop origin and dividing by its size maps the crop's corner to 0 and its
        // far edge to 1. A crop with zero width or height would divide by zero.
        Pt Shift(Pt p) => new((p.X - crop.X) / crop.Width, (p.Y - crop.Y) / crop.Height);
        // The element is cloned so it stays usable after the document is disposed.
        using var document = JsonDocument.Parse(path.ToJson());
        return document.RootElement.Clone();
    }

    private static RectD BoundsOf(SubpathCore subpath)
    {
        var pts = Enumerable.SelectMany(subpath.Nodes, n => n.Points()).ToList();
        var minX = Enumerable.Min(pts, p => p.X);
        var minY = Enumerable.Min(pts, p => p.Y);
        return new RectD(minX, minY, Enumerable.Max(pts, p => p.X) - minX, Enumerable.Max(pts, p => p.Y) - minY);
    }

    /// <summary>
    /// Epsilon lets edges that touch within rounding still count as contained.
    /// </summary>
    private static bool Contains(RectD outer, RectD inner) =>
        inner.MinX >= outer.MinX - Epsilon && inner.MaxX <= outer.MaxX + Epsilon &&
        inner.MinY >= outer.MinY - Epsilon && inner.MaxY <= outer.MaxY + Epsilon;

    private static double Overlap(RectD a, RectD b) =>
        Math.Max(0, Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX)) *
        Math.Max(0, Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY));

    private static RectD Union(RectD a, RectD b)
    {
        var minX = Math.Min(a.MinX, b.MinX);
        var minY = Math.Min(a.MinY, b.MinY);
        return new RectD(minX, minY, Math.Max(a.MaxX, b.MaxX) - minX, Math.Max(a.MaxY, b.MaxY) - minY);
    }
}
