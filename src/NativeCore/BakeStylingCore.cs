/*
 * Works out the area a sticker's styling covers, picks a render density for it, renders the
 * placement into that area, and rewrites cut paths into the area's normalized coordinates. Region
 * feeds Dpi, Render and RemapPath, so callers compute it once and pass the same rect to all three.
 * Render shifts the placement's centre so the region's top-left lands at the target origin.
 */
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Graphics.Canvas;
using Microsoft.UI;
using Windows.Foundation;

namespace BriroLia.NativeCore;

/// <summary>Bake a sticker's styling into one raster: the region it covers, the DPI to render it at, the
/// rendered target, and cut paths remapped into that region.</summary>
internal static class BakeStylingCore
{
    public const double MinDpi = 300;
    public const double MaxDpi = 600;
    /// <summary>
    /// Pixel cap on the region's long side; Dpi lowers the density to respect it.
    /// </summary>
    public const double MaxLongSidePx = 8000;

    // The sticker rect united with its fill, border and (uncropped) artwork bounds, snapped outward to whole DIPs.
    public static Rect Region(ICanvasResourceCreator rc, PrintRasterCore.Placement p, double artWidth, double artHeight)
    {
        // Starts from the sticker box in DIPs with its top-left at the origin; fill and stroke
        // bounds may reach negative coordinates.
        var region = new Rect(0, 0, p.Width, p.Height);
        if (p.FillHex is not null && PrintRasterCore.ShapesBounds(rc, p.CutPaths, p.Width, p.Height, true, 0, "centered") is { } f)
            region.Union(f);
        if (p.BorderWidth > 0 && PrintRasterCore.ShapesBounds(rc, p.CutPaths, p.Width, p.Height, false, p.BorderWidth, p.BorderAlignment) is { } stroke)
            region.Union(stroke);
        // Takes the axis-aligned bounds of the art rect after turning it by the framing rotation
        // about its centre.
        var art = RotatedBounds(PrintRasterCore.ArtRect(p.Framing, artWidth, artHeight, p.Width, p.Height), p.Framing.RotationDegrees);

        // An artwork-aligned border rings the art itself.
        if (p.BorderAlignment == ArtworkBorderCore.Alignment && p.BorderWidth > 0)
            art = new Rect(art.X - p.BorderWidth, art.Y - p.BorderWidth,
                art.Width + 2 * p.BorderWidth, art.Height + 2 * p.BorderWidth);

        // With one or more crop paths the art is left out, so only the sticker box, fill and
        // border set the region.
        if (p.CropPaths is not { Count: > 0 })
            region.Union(art);

        // Snaps outward, e.g. X −2.3 and Right 10.2 give x −3 and width 14.
        double x = Math.Floor(region.X), y = Math.Floor(region.Y);
        return new Rect(x, y, Math.Ceiling(region.Right) - x, Math.Ceiling(region.Bottom) - y);
    }

    // The art's own pixel density, clamped to [MinDpi, MaxDpi], then capped so the region's long side stays
    // within MaxLongSidePx.
    public static double Dpi(PrintRasterCore.Placement p, double artPixelWidth, double artWidth, double artHeight, Rect region)
    {
        double drawnArtWidth = PrintRasterCore.ArtRect(p.Framing, artWidth, artHeight, p.Width, p.Height).Width;
        // For example, 2000 art pixels drawn 480 DIPs wide (5 in) give 400 dpi, inside the clamp;
        // the 0.001 floor avoids dividing by zero.
        double dpi = Math.Min(Math.Max(artPixelWidth / Math.Max(drawnArtWidth / 96, 0.001), MinDpi), MaxDpi);
        double longSideInches = Math.Max(region.Width, region.Height) / 96;
        // For example, a region long side of 1920 DIPs (20 in) caps the result at 8000 / 20 = 400
        // dpi.
        return Math.Min(dpi, MaxLongSidePx / Math.Max(longSideInches, 0.001));
    }

    public static CanvasRenderTarget Render(ICanvasResourceCreator rc, PrintRasterCore.Placement p, CanvasBitmap art, Rect region, double dpi)
    {
        // Pixel size is region inches times dpi, at least 1; with the target at 96 dpi, DIP
        // coordinates equal pixels, so the scale transform maps DIPs to output pixels.
        var target = new CanvasRenderTarget(rc,
            (float)Math.Max(1, Math.Round(region.Width / 96 * dpi)),
            (float)Math.Max(1, Math.Round(region.Height / 96 * dpi)), 96f);
        using (var ds = target.CreateDrawingSession())
        {
            ds.Clear(Colors.Transparent);
            ds.Transform = Matrix3x2.CreateScale((float)(dpi / 96));
            // Moving the centre by −region.X/Y puts the region's corner at the origin; rotation is
            // zeroed, so the baked raster is unrotated.
            PrintRasterCore.DrawPlacement(rc, ds,
                p with { CenterX = p.Width / 2 - region.X, CenterY = p.Height / 2 - region.Y, RotationDegrees = 0 },
                art, null);
        }
        return target;
    }

    // Maps a path's normalized points (relative to the w×h sticker) into normalized region coordinates.
    public static JsonElement RemapPath(JsonElement path, double w, double h, Rect region)
    {
        // Works on a mutable copy; only points under subpaths[].n with keys p, i, o, in and out
        // are rewritten.
        var node = JsonNode.Parse(path.GetRawText())!;
        if (node["subpaths"] is JsonArray subpaths)
        {
            foreach (var subpath in subpaths)
            {
                if (subpath?["n"] is not JsonArray nodes) continue;
                foreach (var point in nodes.OfType<JsonObject>())
                {
                    foreach (var key in new[] { "p", "i", "o", "in", "out" })
                    {
                        if (point[key] is { } value)
                            point[key] = MapPoint(value, w, h, region);
                    }
                }
            }
        }
        // Clone makes the returned element independent of the parsed document.
        return JsonDocument.Parse(node.ToJsonString()).RootElement.Clone();
    }

    private static JsonNode MapPoint(JsonNode point, double w, double h, Rect region)
    {
        // For example, x 0.5 on a 200-wide sticker with region X −10 and width 220 maps to (100 +
        // 10) / 220 = 0.5.
        double X(double x) => (x * w - region.X) / region.Width;
        double Y(double y) => (y * h - region.Y) / region.Height;

        if (point is JsonArray { Count: >= 2 } pair)
            return new JsonArray((JsonNode)X(pair[0]!.GetValue<double>()), (JsonNode)Y(pair[1]!.GetValue<double>()));

        if (point is JsonObject obj && obj["x"] is { } px && obj["y"] is { } py)
            return new JsonObject { ["x"] = X(px.GetValue<double>()), ["y"] = Y(py.GetValue<double>()) };

        // Points that are neither a pair nor an x/y object are copied unchanged.
        return point.DeepClone();
    }

    private static Rect RotatedBounds(Rect rect, double degrees)
    {
        if (Math.Abs(degrees) < 1e-9) return rect;

        var center = new Vector2((float)(rect.X + rect.Width / 2), (float)(rect.Y + rect.Height / 2));
        // A 100×50 rect turned 90° about its centre yields 50×100 bounds around the same centre.
        var rotation = Matrix3x2.CreateRotation((float)(degrees * Math.PI / 180), center);
        Vector2[] corners =
        {
            Vector2.Transform(new Vector2((float)rect.Left, (float)rect.Top), rotation),
            Vector2.Transform(new Vector2((float)rect.Right, (float)rect.Top), rotation),
            Vector2.Transform(new Vector2((float)rect.Right, (float)rect.Bottom), rotation),
            Vector2.Transform(new Vector2((float)rect.Left, (float)rect.Bottom), rotation),
        };
        float minX = corners.Min(c => c.X);
        float minY = corners.Min(c => c.Y);
        return new Rect(minX, minY, corners.Max(c => c.X) - minX, corners.Max(c => c.Y) - minY);
    }
}
