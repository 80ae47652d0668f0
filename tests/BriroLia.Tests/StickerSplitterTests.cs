/*
 * Tests StickerSplitter on layers built as JSON elements by small helpers. Pieces groups each
 * closed outermost outline with the subpaths inside it or overlapping it, across layers. CanSplit
 * is true for two outer outlines and false for one outline with a hole. PixelCrop turns a
 * normalized rectangle plus padding into a pixel rectangle clamped to the image, and Renormalize
 * maps path points into a crop's unit box.
 */
using System.Text.Json;
using BriroLia.NativeCore;

namespace BriroLia.Tests;

public class StickerSplitterTests
{
    /// <summary>
    /// Builds one subpath in the JSON shape the splitter reads: "n" holds nodes, each with a point
    /// "p", and "c" marks the subpath as closed.
    /// </summary>
    private static object Sub(bool closed, params (double X, double Y)[] pts) =>
        new { n = pts.Select(p => new { p = new { x = p.X, y = p.Y } }), c = closed };

    /// <summary>
    /// Lists the corners from (a,a) to (b,b) in order as a closed subpath.
    /// </summary>
    private static object Square(double a, double b) => Sub(true, (a, a), (b, a), (b, b), (a, b));

    /// <summary>
    /// The result is nullable so a layer array can hold a missing layer, as the first test does.
    /// </summary>
    private static JsonElement? Layer(params object[] subpaths) => JsonSerializer.SerializeToElement(new { subpaths });

    [Fact]
    public void EachOutermostOutlineBecomesAStickerWithWhatLiesInIt()
    {
        var layers = new[]
        {
            Layer(Square(0.1, 0.4), Square(0.6, 0.9), Square(0.2, 0.3)),
            null,
            Layer(Sub(false, (0.5, 0.65), (0.7, 0.75)), Sub(false, (0.0, 0.95), (0.05, 0.95))),
        };

        var pieces = StickerSplitter.Pieces(layers);

        Assert.True(StickerSplitter.CanSplit(layers));
        Assert.Equal(2, pieces.Count);
        // The hole stays with its parent; the line that pokes out of the second square joins it
        // by overlap, and the stray line that touches neither is left out.
        Assert.Equal([(0, 0.1), (0, 0.2)], pieces[0].Subpaths.Select(s => (s.Layer, s.Subpath.Nodes[0].Point.X)));
        Assert.Equal((0.1, 0.4), (pieces[0].Bounds.MinX, pieces[0].Bounds.MaxY));
        Assert.Equal([0, 2], pieces[1].Subpaths.Select(s => s.Layer));
        Assert.Equal(0.5, pieces[1].Bounds.MinX, 9);

        Assert.False(StickerSplitter.CanSplit([Layer(Square(0.1, 0.9), Square(0.2, 0.3))]));
    }

    [Fact]
    public void CropsStayInsideTheImageAndPathsAreRemappedToTheCrop()
    {
        // Horizontally, 0.9 to 1.0 of 100 px is 90 to 100, padded by 8 to 82 to 108, then clamped
        // to 100, giving width 18. Vertically, 0 to 20 padded by 10 becomes -10 to 30, clamped to
        // 0 to 30.
        Assert.Equal((82, 0, 18, 30), StickerSplitter.PixelCrop(new RectD(0.9, 0, 0.1, 0.2), 8, 10, 100, 100));

        var piece = StickerSplitter.Pieces([Layer(Square(0.2, 0.6))])[0];
        // With the crop at 0.2,0.2 and size 0.8 by 0.4, x maps to (x-0.2)/0.8 and y maps to
        // (y-0.2)/0.4, so the corner at 0.6 goes to 0.5 and 1.
        var renormalized = StickerSplitter.Renormalize(piece.Subpaths.Select(s => s.Subpath), new RectD(0.2, 0.2, 0.8, 0.4));
        var points = renormalized.GetProperty("subpaths")[0].GetProperty("n").EnumerateArray()
            .Select(n => (n.GetProperty("p").GetProperty("x").GetDouble(), n.GetProperty("p").GetProperty("y").GetDouble()));
        // Rounding to nine digits absorbs floating-point error from the division.
        Assert.Equal([(0.0, 0.0), (0.5, 0.0), (0.5, 1.0), (0.0, 1.0)], points.Select(p => (Math.Round(p.Item1, 9), Math.Round(p.Item2, 9))));
    }
}
