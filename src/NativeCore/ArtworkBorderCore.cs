using Microsoft.Graphics.Canvas;
using Microsoft.UI;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Color = Windows.UI.Color;

namespace BriroLia.NativeCore;

/// <summary>Stick a silhouette-following colour ring to the drawn (bleed-scaled) art — the contrast rim
/// that keeps dark artwork readable on dark card stock.</summary>
internal static class ArtworkBorderCore
{
    internal sealed record Halo(CanvasBitmap Image, double PadFractionX, double PadFractionY) : IDisposable
    {
        // Where the halo sits over the drawn art rect.
        public Rect RectFor(Rect art) => new(
            art.X - art.Width * PadFractionX, art.Y - art.Height * PadFractionY,
            art.Width * (1 + 2 * PadFractionX), art.Height * (1 + 2 * PadFractionY));

        public void Dispose() => Image.Dispose();
    }

    public const string Alignment = "artwork";

    /// <summary>The halo bitmap's pixel cap on the art's long side when no drawn size is given.</summary>
    public const int CanvasMaxDimension = 1024;

    /// <summary>Border width as a fraction of the drawn art width; 0 when the art has no width.</summary>
    public static double RadiusFraction(double borderWidth, double drawnArtWidth)
        => drawnArtWidth <= 0 ? 0 : borderWidth / drawnArtWidth;

    /// <param name="art">The rendered artwork (colour + alpha).</param>
    /// <param name="radiusFraction">Border as a fraction of the drawn art's width.</param>
    /// <param name="color">The border's flat colour.</param>
    /// <param name="maxDimension">The halo's pixel cap (<see cref="CanvasMaxDimension"/>); <paramref name="drawnLongSide"/>
    /// wins when given.</param>
    /// <param name="drawnLongSide">Target long side of the drawn art in pixels.</param>
    /// <param name="bleed">Take each ring pixel's colour from the nearest silhouette pixel of the art
    /// (unpremultiplied) instead of the flat <paramref name="color"/>; <paramref name="adjust"/> applies to
    /// that source when it isn't the identity.</param>
    public static Halo? Build(
        ICanvasResourceCreator rc, CanvasBitmap art, double radiusFraction, Color color,
        int maxDimension = CanvasMaxDimension, double? drawnLongSide = null,
        bool bleed = false, PrintRasterCore.Adjustments? adjust = null)
    {
        var sz = art.SizeInPixels;
        if (radiusFraction <= 0 || sz.Width == 0 || sz.Height == 0) return null;

        double longSide = Math.Max(sz.Width, sz.Height);
        // With a drawn size the art is rescaled to that long side (up or down, at least 1 px);
        // otherwise it is only ever shrunk to the cap. A 2048×1024 art with the 1024 cap gives
        // scale 0.5.
        double bitmapScale = drawnLongSide is { } d
            ? Math.Max(1, d) / longSide
            : Math.Min(1, maxDimension / longSide);

        int artW = Math.Max(1, (int)Math.Round(sz.Width * bitmapScale));
        int artH = Math.Max(1, (int)Math.Round(sz.Height * bitmapScale));
        double radiusPx = radiusFraction * artW;
        // The pad holds the whole ring plus two pixels of slack for the antialiased edge, so the
        // ring never clips at the bitmap border.
        int pad = (int)Math.Ceiling(radiusPx) + 2;
        int haloW = artW + 2 * pad;
        int haloH = artH + 2 * pad;

        // Adjustments matter only when ring colours come from the art; a flat ring needs alpha
        // alone.
        var adjusted = bleed && adjust is { IsIdentity: false } a ? PrintRasterCore.Adjusted(art, a) : null;

        byte[] pixels;
        try
        {
            using var target = new CanvasRenderTarget(rc, haloW, haloH, 96f);
            using (var ds = target.CreateDrawingSession())
            {
                ds.Clear(Colors.Transparent);
                ds.DrawImage(adjusted ?? (ICanvasImage)art, new Rect(pad, pad, artW, artH), art.Bounds, 1f,
                    CanvasImageInterpolation.HighQualityCubic);
            }
            // Bytes are B,G,R,A premultiplied, so alpha is every fourth byte starting at index 3.
            pixels = target.GetPixelBytes();
        }
        finally
        {
            adjusted?.Dispose();
        }

        var alpha = new byte[haloW * haloH];
        for (int i = 0; i < alpha.Length; i++)
            alpha[i] = pixels[i * 4 + 3];

        var (squared, nearest) = DistanceField(alpha, haloW, haloH, bleed);
        float radius = (float)radiusPx;

        var halo = new byte[haloW * haloH * 4];
        for (int i = 0; i < alpha.Length; i++)
        {
            // Coverage falls from 1 to 0 over one pixel centred on the radius. With radius 3, a
            // pixel at distance 3.2 gets 0.3.
            float coverage = Math.Clamp(radius + 0.5f - MathF.Sqrt(squared[i]), 0f, 1f);
            if (coverage <= 0f) continue;

            float r = color.R, g = color.G, b = color.B;
            // Only silhouette pixels are picked as nearest, so srcAlpha is at least 128 and the
            // division never hits zero; Min guards against rounding past 1.
            if (bleed)
            {
                // Nearest silhouette pixel, unpremultiplied (its alpha is at least 128).
                int src = nearest[i] * 4;
                float srcAlpha = pixels[src + 3];
                b = Math.Min(pixels[src] / srcAlpha, 1f) * 255f;
                g = Math.Min(pixels[src + 1] / srcAlpha, 1f) * 255f;
                r = Math.Min(pixels[src + 2] / srcAlpha, 1f) * 255f;
            }

            // Output is premultiplied, so each channel is scaled by coverage just like alpha.
            halo[i * 4] = (byte)Math.Round(b * coverage);
            halo[i * 4 + 1] = (byte)Math.Round(g * coverage);
            halo[i * 4 + 2] = (byte)Math.Round(r * coverage);
            halo[i * 4 + 3] = (byte)Math.Round(255f * coverage);
        }

        var image = CanvasBitmap.CreateFromBytes(rc, halo, haloW, haloH,
            DirectXPixelFormat.B8G8R8A8UIntNormalized, 96f, CanvasAlphaMode.Premultiplied);
        // Pad is stored as a fraction of each art side so RectFor can place the halo over any
        // drawn size of the art.
        return new Halo(image, (double)pad / artW, (double)pad / artH);
    }

    /// <summary>Squared Euclidean distance of every pixel to the nearest pixel with alpha ≥ 128.</summary>
    public static float[] SquaredDistanceToSilhouette(byte[] alpha, int width, int height)
        => DistanceField(alpha, width, height, false).Item1;

    /// <summary>Exact squared Euclidean distance transform (separable, lower envelope of parabolas) over the
    /// alpha ≥ 128 silhouette; with <paramref name="trackNearest"/> also the index of each pixel's nearest
    /// silhouette pixel, otherwise an empty array.</summary>
    public static (float[], int[]) DistanceField(byte[] alpha, int width, int height, bool trackNearest)
    {
        var dist = new float[width * height];
        for (int i = 0; i < dist.Length; i++)
            dist[i] = alpha[i] >= 128 ? 0f : 1e20f;

        // Nearest indices cost two extra full-size arrays, so they are allocated only when asked
        // for.
        int[] nearestRow = trackNearest ? new int[width * height] : Array.Empty<int>();
        int[] nearest = trackNearest ? new int[width * height] : Array.Empty<int>();

        int length = Math.Max(width, height);
        var line = new float[length];
        var lineOut = new float[length];
        var lineNearest = new int[length];
        var sites = new int[length];
        // Boundaries need one more slot than sites because each site's interval closes with the
        // next entry.
        var bounds = new float[length + 1];

        void Transform(int count)
        {
            int k = 0;
            sites[0] = 0;
            bounds[0] = -1e20f;
            bounds[1] = 1e20f;
            for (int q = 1; q < count; q++)
            {
                float s;
                while (true)
                {
                    int r = sites[k];
                    // Where the parabola rooted at q crosses the one at site r; if that lies left
                    // of site k's start, site k is hidden and popped.
                    s = (line[q] + q * q - (line[r] + r * r)) / (2 * q - 2 * r);
                    if (s > bounds[k]) break;
                    k--;
                    if (k < 0) break;
                }
                k++;
                sites[k] = q;
                bounds[k] = s;
                bounds[k + 1] = 1e20f;
            }

            k = 0;
            for (int q = 0; q < count; q++)
            {
                while (bounds[k + 1] < q) k++;
                int r = sites[k];
                lineOut[q] = (q - r) * (q - r) + line[r];
                lineNearest[q] = r;
            }
        }

        // First pass is down columns, second along rows; the row pass reads column results, so
        // this order is required for the exact 2D distance.
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
                line[y] = dist[y * width + x];
            Transform(height);
            for (int y = 0; y < height; y++)
            {
                dist[y * width + x] = lineOut[y];
                if (trackNearest) nearestRow[y * width + x] = lineNearest[y];
            }
        }

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
                line[x] = dist[y * width + x];
            Transform(width);
            for (int x = 0; x < width; x++)
            {
                dist[y * width + x] = lineOut[x];
                if (trackNearest)
                    nearest[y * width + x] = nearestRow[y * width + lineNearest[x]] * width + lineNearest[x];
            }
        }

        return (dist, nearest);
    }
}
