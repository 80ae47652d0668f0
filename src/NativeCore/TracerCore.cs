using System.Text.Json;
using OpenCvSharp;

namespace BriroLia.NativeCore;

/// <summary>
/// Traces the outline of an image with OpenCV. The result is JSON
/// <c>{"subpaths":[{"nodes":[{"x":…,"y":…},…]},…]}</c>: one closed subpath per outer outline, with
/// coordinates normalized to [0,1] of the image's width and height. Null means no outline was found
/// or the image could not be read.
/// </summary>
internal static class TracerCore
{
    private const string NoBackgroundModel = "Background removal is not available: no background-removal model is installed.";

    private static bool? available;

    public static string? LastLoadError { get; private set; }

    public static string? BackgroundModelError { get; private set; }

    /// <summary>Loads OpenCV once; on failure LastLoadError holds the loader's message.</summary>
    public static bool IsAvailable()
    {
        if (available is bool known) return known;
        try
        {
            _ = Cv2.GetVersionString();
            LastLoadError = null;
            available = true;
        }
        catch (Exception ex) when (ex is TypeInitializationException or DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            var inner = ex;
            while (inner.InnerException is not null) inner = inner.InnerException;
            LastLoadError = inner.Message;
            available = false;
        }
        return available.Value;
    }

    /// <summary>No background-removal model ships with the app, so there is none to load.</summary>
    public static void InitBackgroundModel(string? modelPath) => BackgroundModelError = NoBackgroundModel;

    public static bool RemoveBackground(string imagePath, string outputPath, float threshold)
    {
        BackgroundModelError ??= NoBackgroundModel;
        return false;
    }

    public static string? TraceFile(string imagePath, float detail, float threshold)
    {
        byte[] data;
        try { data = File.ReadAllBytes(imagePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
        return TraceBytes(data, detail, threshold);
    }

    public static string? TraceBytes(byte[] imageData, float detail, float threshold)
    {
        using var mask = DecodeMask(imageData, threshold);
        return mask is null ? null : Trace(mask, 0, detail);
    }

    /// <summary>
    /// Traces the union of the shapes in the image. Gaps narrower than twice the bridge radius
    /// (a fraction of the image's longer side) are closed first, so nearby shapes join.
    /// </summary>
    public static string? TraceUnionBytes(byte[] imageData, float detail, float threshold, double bridgeRadiusFraction)
    {
        using var mask = DecodeMask(imageData, threshold);
        if (mask is null) return null;
        int radius = (int)Math.Round(Math.Max(0, bridgeRadiusFraction) * Math.Max(mask.Width, mask.Height));
        if (radius < 1) return Trace(mask, 0, detail);

        // The border keeps the closing from joining shapes to the image's edge.
        int pad = radius + 1;
        using var padded = new Mat();
        Cv2.CopyMakeBorder(mask, padded, pad, pad, pad, pad, BorderTypes.Constant, Scalar.All(0));
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(2 * radius + 1, 2 * radius + 1));
        Cv2.MorphologyEx(padded, padded, MorphTypes.Close, kernel);
        return Trace(padded, pad, detail);
    }

    /// <summary>
    /// Foreground mask (255 inside): alpha above the threshold, or, for an image with no
    /// transparency, luminance at or below it (dark artwork on a light background).
    /// </summary>
    private static Mat? DecodeMask(byte[] imageData, float threshold)
    {
        if (imageData is null || imageData.Length == 0) return null;
        Mat image;
        try { image = Cv2.ImDecode(imageData, ImreadModes.Unchanged); }
        catch (OpenCVException) { return null; }
        using (image)
        {
            if (image.Empty()) return null;
            if (image.Depth() == MatType.CV_16U) image.ConvertTo(image, MatType.CV_8U, 1.0 / 257);
            else if (image.Depth() != MatType.CV_8U) return null;

            double level = Math.Clamp(threshold, 0f, 1f) * 255.0;
            var mask = new Mat();
            if (image.Channels() == 4)
            {
                using var alpha = image.ExtractChannel(3);
                alpha.MinMaxLoc(out double minAlpha, out _);
                if (minAlpha < 255)
                {
                    Cv2.Threshold(alpha, mask, level, 255, ThresholdTypes.Binary);
                    return mask;
                }
            }
            using var gray = new Mat();
            switch (image.Channels())
            {
                case 1: image.CopyTo(gray); break;
                case 3: Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY); break;
                case 4: Cv2.CvtColor(image, gray, ColorConversionCodes.BGRA2GRAY); break;
                default: mask.Dispose(); return null;
            }
            Cv2.Threshold(gray, mask, level, 255, ThresholdTypes.BinaryInv);
            return mask;
        }
    }

    /// <summary>
    /// Outer outlines of the mask, simplified by approxPolyDP. Detail 1 keeps the outline to
    /// within half a pixel; lower detail allows a larger deviation (up to 0.4% of the image's
    /// longer side at detail 0) and drops larger specks.
    /// </summary>
    private static string? Trace(Mat mask, int pad, float detail)
    {
        int width = mask.Width - 2 * pad;
        int height = mask.Height - 2 * pad;
        double coarse = 1 - Math.Clamp(detail, 0f, 1f);
        double epsilon = Math.Max(0.5, coarse * 0.004 * Math.Max(width, height));
        double minArea = Math.Max(1, coarse * 0.0001 * width * height);

        Cv2.FindContours(mask, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxNone);
        var subpaths = new List<object>();
        foreach (var contour in contours)
        {
            if (Cv2.ContourArea(contour) < minArea) continue;
            var simplified = Cv2.ApproxPolyDP(contour, epsilon, true);
            if (simplified.Length < 3) continue;
            // Nodes sit at pixel centres.
            subpaths.Add(new
            {
                nodes = simplified.Select(p => new
                {
                    x = Math.Round((p.X - pad + 0.5) / width, 6),
                    y = Math.Round((p.Y - pad + 0.5) / height, 6),
                }).ToArray(),
            });
        }
        return subpaths.Count == 0 ? null : JsonSerializer.Serialize(new { subpaths });
    }
}
