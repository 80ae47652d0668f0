/*
 * Tests Tracer, which turns an image file or PNG bytes into JSON outline subpaths whose nodes are
 * normalized to the image's width and height. Each test draws filled shapes with OpenCV and traces
 * them. The shapes sit either on a transparent image or, for luminance tracing, on an opaque light
 * background with three or four channels. The helpers parse the reply into node lists and compute
 * polygon area, so the tests can compare edges, area and node counts. Further tests cover the
 * detail setting, union of outlines with optional bridging of gaps, and null for missing or
 * unreadable files.
 */
using System.Text.Json;
using BriroLia.NativeCore;
using OpenCvSharp;

namespace BriroLia.Tests;

public class TracerTests
{
    /// <summary>
    /// Clear has zero alpha and Ink has full alpha; OpenCV reads the channels in BGRA order.
    /// </summary>
    private static readonly Scalar Clear = new(0, 0, 0, 0);
    private static readonly Scalar Ink = new(40, 90, 200, 255);

    // The shape the importer reads: subpaths[].nodes[].x/y, normalized to the image.
    private static List<List<(double X, double Y)>> Subpaths(string? json)
    {
        // A null reply fails the test here rather than inside the JSON parser.
        Assert.NotNull(json);
        using var doc = JsonDocument.Parse(json!);
        return doc.RootElement.GetProperty("subpaths").EnumerateArray()
            .Select(s => s.GetProperty("nodes").EnumerateArray()
                .Select(n => (n.GetProperty("x").GetDouble(), n.GetProperty("y").GetDouble())).ToList())
            .ToList();
    }

    /// <summary>
    /// Shoelace formula: the modulo wraps the last node back to the first, and the absolute value
    /// makes winding direction irrelevant.
    /// </summary>
    private static double Area(List<(double X, double Y)> nodes) =>
        Math.Abs(nodes.Select((p, i) => p.X * nodes[(i + 1) % nodes.Count].Y - nodes[(i + 1) % nodes.Count].X * p.Y).Sum()) / 2;

    /// <summary>
    /// PNG is lossless, so the drawn pixel values reach TryTraceBytes unchanged.
    /// </summary>
    private static byte[] Png(Mat image) => image.ImEncode(".png");

    [Fact]
    public void ImportTraceOfAShapeOnTransparencyIsOneClosedOutlineAroundIt()
    {
        // Passing LastLoadError as the message shows why tracing is unavailable if the native
        // library fails to load.
        Assert.True(Tracer.IsTracingAvailable(), Tracer.LastLoadError);
        using var image = new Mat(100, 200, MatType.CV_8UC4, Clear);
        image.Rectangle(new Rect(50, 20, 100, 60), Ink, -1);
        string path = Path.Combine(Path.GetTempPath(), $"trace-{Guid.NewGuid():N}.png");
        Cv2.ImWrite(path, image);
        try
        {
            var outline = Assert.Single(Subpaths(Tracer.TryTraceFile(path, 0.55, 0.5)));

            Assert.Equal(4, outline.Count);
            // The rectangle fills pixels 50 to 149, and nodes sit at the edge pixels' centres,
            // 50.5 and 149.5, divided by the 200 px width.
            Assert.Equal(50.5 / 200, outline.Min(p => p.X), 3);
            Assert.Equal(149.5 / 200, outline.Max(p => p.X), 3);
            Assert.Equal(20.5 / 100, outline.Min(p => p.Y), 3);
            Assert.Equal(79.5 / 100, outline.Max(p => p.Y), 3);
            // The traced box is 0.495 by 0.59, about 0.292, which is within one digit of 0.3.
            Assert.Equal(0.5 * 0.6, Area(outline), 1);
        }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)] // alpha present but fully opaque
    public void ShapeOnAnOpaqueLightBackgroundTracesByLuminance(int channels)
    {
        // For three channels the fourth value of the Scalar is not used.
        using var image = new Mat(120, 120, MatType.CV_8UC(channels), new Scalar(235, 240, 245, 255));
        image.Circle(new Point(60, 60), 30, Ink, -1);

        var outline = Assert.Single(Subpaths(Tracer.TryTraceBytes(Png(image))));

        Assert.Equal(30.5 / 120, outline.Min(p => p.X), 2);
        Assert.Equal(90.5 / 120, outline.Max(p => p.X), 2);
        double disc = Math.PI * 29.5 * 29.5 / (120 * 120); // nodes sit at the edge pixels' centres
        Assert.InRange(Area(outline), disc * 0.97, disc * 1.03);
    }

    [Fact]
    public void HigherDetailKeepsMoreNodes()
    {
        using var image = new Mat(400, 400, MatType.CV_8UC4, Clear);
        image.Circle(new Point(200, 200), 150, Ink, -1);
        byte[] png = Png(image);

        // Only the detail argument differs, so the node counts compare detail 1 with detail 0 on
        // the same circle.
        int fine = Subpaths(Tracer.TryTraceBytes(png, 1.0))[0].Count;
        int coarse = Subpaths(Tracer.TryTraceBytes(png, 0.0))[0].Count;

        Assert.True(fine > coarse * 2, $"detail 1 gave {fine} nodes, detail 0 gave {coarse}");
    }

    /// <summary>
    /// The first rectangle spans x 40 to 199. A second rectangle at 140 overlaps it, one at 300
    /// stands apart, and one at 212 leaves a 12 px gap that a bridge fraction of 0.02 times the 500
    /// px width, 10 px, closes.
    /// </summary>
    [Theory]
    [InlineData(140, 0.0, 1)]  // overlapping
    [InlineData(300, 0.0, 2)]  // far apart
    [InlineData(212, 0.02, 1)] // 12 px gap, bridged by a 10 px radius
    public void UnionOfCutOutlines(int secondLeft, double bridgeFraction, int outlines)
    {
        using var image = new Mat(300, 500, MatType.CV_8UC4, Clear);
        image.Rectangle(new Rect(40, 50, 160, 200), Ink, -1);
        image.Rectangle(new Rect(secondLeft, 80, 150, 150), Ink, -1);

        var union = Subpaths(Tracer.TryUnionBytes(Png(image), 0.55, 0.5, bridgeFraction));

        Assert.Equal(outlines, union.Count);
        Assert.Equal(40.5 / 500, union.Min(s => s.Min(p => p.X)), 3);
        // The second rectangle is 150 px wide, so its last pixel centre is secondLeft plus 149.5.
        Assert.Equal((secondLeft + 149.5) / 500, union.Max(s => s.Max(p => p.X)), 3);
    }

    [Fact]
    public void UnreadableOrMissingFileGivesNull()
    {
        string path = Path.Combine(Path.GetTempPath(), $"trace-{Guid.NewGuid():N}.png");
        // The file does not exist yet; the same path is then filled with text bytes that are not
        // an image.
        Assert.Null(Tracer.TryTraceFile(path));
        File.WriteAllBytes(path, "not an image"u8.ToArray());
        try { Assert.Null(Tracer.TryTraceFile(path)); }
        finally { File.Delete(path); }
    }
}
