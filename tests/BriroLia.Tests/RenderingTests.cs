/*
 * Unit tests for the rendering helpers: the distance field behind artwork borders, the
 * colour-adjust matrix, cover-fitting art into a frame, bake DPI and bake region (using Win2D's
 * shared CanvasDevice), path remapping, simulated ink colours, design-shape generation, fitting
 * and SVG path data, and contour union. Sticker builds a Placement centred at (w/2, h/2), sized w
 * × h, with no rotation and no adjustments. Apply reproduces the colour-matrix maths for one
 * opaque pixel, so matrices can be checked with plain numbers.
 */
using System.Text.Json;
using BriroLia.NativeCore;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Windows.Foundation;

namespace BriroLia.Tests;

public class RenderingTests
{
    /// <summary>
    /// A closed unit square in the path JSON form the bake code reads.
    /// </summary>
    private const string UnitSquare = """{"subpaths":[{"n":[{"p":[0,0]},{"p":[1,0]},{"p":[1,1]},{"p":[0,1]}],"c":true}]}""";

    /// <summary>
    /// The neutral framing that the fit tests nudge with "with".
    /// </summary>
    private static readonly PrintRasterCore.Framing Plain = new(1, 1, 0, 0, false);

    private static PrintRasterCore.Placement Sticker(double w, double h, PrintRasterCore.Framing framing,
        IReadOnlyList<string>? cut = null, IReadOnlyList<string>? crop = null, double border = 0, string alignment = "centered")
        => new(w / 2, h / 2, w, h, 0, cut ?? Array.Empty<string>(), crop, null, border, "#FFFFFF", alignment,
            framing, PrintRasterCore.Adjustments.None);

    // The colour matrix applied to one opaque pixel, as the colour-matrix effect applies it.
    private static (double R, double G, double B) Apply(Matrix5x4 m, double r, double g, double b)
        => (m.M11 * r + m.M21 * g + m.M31 * b + m.M41 + m.M51,
            m.M12 * r + m.M22 * g + m.M32 * b + m.M42 + m.M52,
            m.M13 * r + m.M23 * g + m.M33 * b + m.M43 + m.M53);

    [Fact]
    public void DistanceFieldIsExactEuclideanToTheNearestHalfOpaquePixel()
    {
        // 7×3: silhouette pixels at (1,1) and (5,1); (3,1) has alpha 127, below the 128 threshold.
        var alpha = new byte[7 * 3];
        // Alpha 128 is exactly at the threshold and counts as silhouette; the 127 pixel does not.
        alpha[1 * 7 + 1] = 128;
        alpha[1 * 7 + 5] = 255;
        alpha[1 * 7 + 3] = 127;

        var (squared, nearest) = ArtworkBorderCore.DistanceField(alpha, 7, 3, trackNearest: true);

        Assert.Equal(0f, squared[1 * 7 + 1]);
        // (3,0) is dx 2, dy 1 from either silhouette pixel, giving 5; (3,1) giving 4 shows the
        // alpha-127 pixel is not counted.
        Assert.Equal(5f, squared[0 * 7 + 3]);
        Assert.Equal(4f, squared[1 * 7 + 3]);
        Assert.Equal(2f, squared[0 * 7 + 0]);
        // Besides distances, the field records the index of the nearest silhouette pixel: (1,1)
        // for (2,2), and (5,1) for (6,0).
        Assert.Equal(1 * 7 + 1, nearest[2 * 7 + 2]);
        Assert.Equal(1 * 7 + 5, nearest[0 * 7 + 6]);
        // The distance-only entry point must agree with the tracked field.
        Assert.Equal(squared, ArtworkBorderCore.SquaredDistanceToSilhouette(alpha, 7, 3));
    }

    [Fact]
    public void BorderRadiusIsAFractionOfTheDrawnArtWidth()
    {
        Assert.Equal(0.05, ArtworkBorderCore.RadiusFraction(5, 100));
        // A zero art width gives radius 0 rather than dividing by zero.
        Assert.Equal(0, ArtworkBorderCore.RadiusFraction(5, 0));
    }

    [Fact]
    public void ColourAdjustMatrixIsIdentityUntilAnAdjustmentIsSet()
    {
        var identity = PrintRasterCore.AdjustMatrix(PrintRasterCore.Adjustments.None);
        var (r, g, b) = Apply(identity, 0.2, 0.4, 0.6);
        Assert.Equal(0.2, r, 5);
        Assert.Equal(0.4, g, 5);
        Assert.Equal(0.6, b, 5);
        Assert.True(PrintRasterCore.Adjustments.None.IsIdentity);
        // The fourth value leaves IsIdentity true, while any brightness, even 0.002, makes it
        // false.
        Assert.True(new PrintRasterCore.Adjustments(1, 0, 1, 0.4).IsIdentity);
        Assert.False(new PrintRasterCore.Adjustments(1, 0.002, 1, 0).IsIdentity);
    }

    [Fact]
    public void ColourAdjustMatrixAppliesSaturationContrastAndBrightness()
    {
        // Saturation 0 turns red into its luma grey.
        var grey = Apply(PrintRasterCore.AdjustMatrix(new(0, 0, 1, 0)), 1, 0, 0);
        // Red goes to 0.2125 in every channel.
        Assert.Equal((0.2125, 0.2125, 0.2125), (Math.Round(grey.R, 4), Math.Round(grey.G, 4), Math.Round(grey.B, 4)));

        // Contrast 2 pivots on the midpoint: 0.75 → 1, 0.5 stays, 0.25 → 0.
        var contrast = Apply(PrintRasterCore.AdjustMatrix(new(1, 0, 2, 0)), 0.75, 0.5, 0.25);
        // Each channel becomes (v - 0.5) × 2 + 0.5, so 0.75 → 1, 0.5 → 0.5 and 0.25 → 0.
        Assert.Equal((1.0, 0.5, 0.0), (Math.Round(contrast.R, 4), Math.Round(contrast.G, 4), Math.Round(contrast.B, 4)));

        // Brightness adds before contrast scales, and settings past their range are capped (contrast 4, brightness 1).
        var bright = Apply(PrintRasterCore.AdjustMatrix(new(1, 0.1, 2, 0)), 0.5, 0.5, 0.5);
        // (0.5 + 0.1 - 0.5) × 2 + 0.5 = 0.7; had contrast been applied first the result would be
        // 0.6.
        Assert.Equal(0.7, bright.R, 4);
        var capped = PrintRasterCore.AdjustMatrix(new(1, 5, 9, 0));
        Assert.Equal(4f, capped.M11, 4);
        // Brightness 5 is capped to 1 and contrast 9 to 4, so the offset is 0.5 × (1 - 4) + 4 × 1
        // = 2.5.
        Assert.Equal(0.5 * (1 - 4) + 4 * 1, capped.M51, 4);
    }

    [Fact]
    public void ArtIsCoverFittedAndNudgedByTheFraming()
    {
        // A 200×100 source in a 100×100 frame: scale 1 covers it, overflowing 50 each side; OffsetX 0.25 moves it 25 right.
        Assert.Equal(new Rect(-50, 0, 200, 100), PrintRasterCore.ArtRect(Plain, 200, 100, 100, 100));
        Assert.Equal(new Rect(-25, 0, 200, 100), PrintRasterCore.ArtRect(Plain with { OffsetX = 0.25 }, 200, 100, 100, 100));
        // Scale 2 with no vertical scale saved scales both axes.
        Assert.Equal(new Rect(-150, -50, 400, 200), PrintRasterCore.ArtRect(new(2, 0, 0, 0, false), 200, 100, 100, 100));
    }

    [Fact]
    public void StretchedArtTakesTheFrameSizePerAxis()
    {
        // The size is the frame times each scale, 200 × 50, centred at (100 - 200) / 2 = -50 and
        // (100 - 50) / 2 = 25; the 300-wide source shape plays no part.
        Assert.Equal(new Rect(-50, 25, 200, 50), PrintRasterCore.ArtRect(new(2, 0.5, 0, 0, true), 300, 100, 100, 100));
        // Unequal scales on a differently shaped source size from the frame even without Stretch.
        Assert.Equal(new Rect(-50, 25, 200, 50), PrintRasterCore.ArtRect(new(2, 0.5, 0, 0, false), 300, 100, 100, 100));
        // A source with no size fills the frame.
        Assert.Equal(new Rect(0, 0, 80, 60), PrintRasterCore.ArtRect(Plain, 0, 100, 80, 60));
    }

    [Fact]
    public void BakeDpiIsTheArtDensityClampedAndCappedByTheRegionLongSide()
    {
        var oneInch = Sticker(96, 96, Plain);
        var small = new Rect(0, 0, 96, 96);
        // 96 × 96 units make a one-inch sticker, so 400 px of art gives 400 dpi, and values
        // outside the range clamp to MinDpi or MaxDpi.
        Assert.Equal(400, BakeStylingCore.Dpi(oneInch, 400, 400, 400, small), 6);
        Assert.Equal(BakeStylingCore.MinDpi, BakeStylingCore.Dpi(oneInch, 100, 100, 100, small));
        Assert.Equal(BakeStylingCore.MaxDpi, BakeStylingCore.Dpi(oneInch, 1200, 1200, 1200, small));
        // A 20-inch region caps the 8000 px long side at 400 dpi.
        Assert.Equal(400, BakeStylingCore.Dpi(oneInch, 1200, 1200, 1200, new Rect(0, 0, 1920, 96)), 6);
    }

    [Fact]
    public void BakeRegionTakesInOverflowingArtUnlessItIsCropped()
    {
        var rc = CanvasDevice.GetSharedDevice();
        // A square source covering a 100×50.4 sticker overflows above and below; the region snaps outward.
        var sticker = Sticker(100, 50.4, Plain);
        // Covering art is 100 × 100 centred on a 50.4-tall sticker, so it spans y -24.8 to 75.2,
        // snapped outward to -25 and 76 (height 101); a crop limits the region to the sticker,
        // 50.4 snapped to 51.
        Assert.Equal(new Rect(0, -25, 100, 101), BakeStylingCore.Region(rc, sticker, 100, 100));
        Assert.Equal(new Rect(0, 0, 100, 51), BakeStylingCore.Region(rc, sticker with { CropPaths = new[] { UnitSquare } }, 100, 100));
        // An artwork border rings the art itself.
        var ringed = Sticker(100, 50, Plain, border: 5, alignment: ArtworkBorderCore.Alignment);
        // The uncropped art rect (0, -25, 100, 100) grows by the full border of 5 on every side.
        Assert.Equal(new Rect(-5, -30, 110, 110), BakeStylingCore.Region(rc, ringed, 100, 100));
    }

    [Fact]
    public void BakeRegionGrowsByTheBorderOutsideTheCutLineOnly()
    {
        var rc = CanvasDevice.GetSharedDevice();
        var cut = new[] { UnitSquare };
        // Art with no size fills the sticker, so only the border can widen the region.
        Assert.Equal(new Rect(-2, -2, 104, 54), BakeStylingCore.Region(rc, Sticker(100, 50, Plain, cut, border: 4), 0, 0));
        Assert.Equal(new Rect(-4, -4, 108, 58), BakeStylingCore.Region(rc, Sticker(100, 50, Plain, cut, border: 4, alignment: "outside"), 0, 0));
        Assert.Equal(new Rect(0, 0, 100, 50), BakeStylingCore.Region(rc, Sticker(100, 50, Plain, cut, border: 4, alignment: "inside"), 0, 0));
    }

    [Fact]
    public void BakeRemapsPathPointsIntoTheRegion()
    {
        using var doc = JsonDocument.Parse("""{"subpaths":[{"n":[{"p":[0.5,0.5],"i":{"x":0,"y":0},"o":[1,1],"t":"corner"}],"c":true}]}""");

        // The point (0.5, 0.5) on the 200 × 100 sticker sits at (100, 50), which is (120/240,
        // 60/120) in the region, so it stays 0.5.
        var remapped = BakeStylingCore.RemapPath(doc.RootElement, 200, 100, new Rect(-20, -10, 240, 120));

        var node = remapped.GetProperty("subpaths")[0].GetProperty("n")[0];
        Assert.Equal(0.5, node.GetProperty("p")[0].GetDouble(), 9);
        Assert.Equal(0.5, node.GetProperty("p")[1].GetDouble(), 9);
        // Handles are remapped whether written as an {x, y} object or an array: 0 → 20/240 and 1 →
        // 220/240, while "t" and "c" are copied unchanged.
        Assert.Equal(20.0 / 240, node.GetProperty("i").GetProperty("x").GetDouble(), 9);
        Assert.Equal(10.0 / 120, node.GetProperty("i").GetProperty("y").GetDouble(), 9);
        Assert.Equal(220.0 / 240, node.GetProperty("o")[0].GetDouble(), 9);
        Assert.Equal("corner", node.GetProperty("t").GetString());
        Assert.True(remapped.GetProperty("subpaths")[0].GetProperty("c").GetBoolean());
    }

    [Fact]
    public void PrintColoursSimulateInkOnPremultipliedPixels()
    {
        // Four bytes per pixel with alpha last; colour bytes are premultiplied by alpha.
        byte[] pixels =
        {
            255, 255, 255, 255, // opaque white → bare paper
            0, 0, 0, 255,       // opaque black → all three inks
            128, 128, 128, 128, // half-transparent white stays premultiplied
            10, 20, 30, 0,      // fully transparent: untouched
        };

        CMYPrintColors.ApplyInPlace(pixels);

        // Results for the half-transparent pixel stay at or below its alpha of 128, and the
        // alpha-0 pixel keeps its bytes.
        Assert.Equal(new byte[]
        {
            246, 248, 244, 255,
            8, 8, 6, 255,
            124, 125, 122, 128,
            10, 20, 30, 0,
        }, pixels);
    }

    [Fact]
    public void MakeADesignShape()
    {
        // Every kind except Text must produce a shape from the config alone.
        foreach (var kind in Enum.GetValues<DesignShapeKind>().Where(k => k != DesignShapeKind.Text))
        {
            var config = new DesignShapeConfig { Kind = kind, WidthMm = 100, HeightMm = 50, CornerRadiusMm = 3 };

            var path = DesignShapesCore.ShapePath(config);
            var asset = DesignShapesCore.MakeAsset(config);

            Assert.NotNull(path);
            Assert.NotNull(asset);
            // Both the raw shape path and the asset's normalized path must be closed, non-empty
            // and inside the unit square.
            foreach (var shape in new[] { path!, asset!.Value.Normalized })
            {
                Assert.NotEmpty(shape.Subpaths);
                Assert.All(shape.Subpaths, s => Assert.True(s.Closed && s.Nodes.Count >= 2, $"{kind}: open or empty subpath"));
                Assert.All(shape.AllNodes, n => Assert.True(n.Point.X is >= 0 and <= 1 && n.Point.Y is >= 0 and <= 1, $"{kind}: {n.Point} outside 0..1"));
            }
            // 100 × 50 mm becomes a 720 × 360 SVG canvas, 7.2 units per mm.
            Assert.StartsWith("""<svg xmlns="http://www.w3.org/2000/svg" width="720" height="360" viewBox="0 0 720 360">""", asset.Value.Svg);
            // Kinds without corner-radius support report 0 even though the config asks for 3.
            Assert.Equal(config.SupportsCornerRadius ? 3 : 0, asset.Value.CornerRadius);
        }
    }

    [Fact]
    public void AFrameThinnerThanTwiceThePaddingKeepsItsOutlineInside()
    {
        var asset = DesignShapesCore.MakeAsset(new DesignShapeConfig { Kind = DesignShapeKind.Rectangle, WidthMm = 100, HeightMm = 4 });

        var ys = asset!.Value.Normalized.AllNodes.Select(n => n.Point.Y).ToList();
        Assert.All(ys, y => Assert.InRange(y, 0, 1));
        // Even on a 4 mm frame the outline still spans over a quarter of the normalized height
        // instead of collapsing.
        Assert.True(ys.Max() - ys.Min() > 0.25);
    }

    [Fact]
    public void DesignShapeSvgPathDrawsLinesCurvesAndClosesFigures()
    {
        var square = CutPathCore.BoundingBox();
        // The unit box is scaled to 10.5 × 20; straight edges are written as L and the figure ends
        // with Z.
        Assert.Equal("M 0 0 L 10.5 0 L 10.5 20 L 0 20 Z", DesignShapesCore.SvgPathData(square, 10.5, 20));

        square.Subpaths[0].Nodes[3].OutHandle = new Pt(0, 0.5);
        // Giving the last node an out handle turns the closing edge back to node 0 into a cubic C,
        // while the other edges stay L.
        Assert.Equal("M 0 0 L 1 0 L 1 1 L 0 1 C 0 0.5 0 0 0 0 Z", DesignShapesCore.SvgPathData(square, 1, 1));
    }

    [Fact]
    public void DesignShapeFitsIntoARect()
    {
        var triangle = CutPathCore.FromPoints(new List<Pt> { new(0.2, 0.1), new(0.6, 0.1), new(0.4, 0.5) }, closed: true);

        var fitted = DesignShapesCore.FitToRect(triangle, 0.1, 0.2, 0.5, 0.4);

        // The triangle's 0.4 × 0.4 bounds map onto x 0.1 to 0.6 and y 0.2 to 0.6, so the apex at
        // 0.4 lands on 0.1 + 0.5 × 0.5 = 0.35.
        Assert.Equal(new[] { new Pt(0.1, 0.2), new Pt(0.6, 0.2), new Pt(0.35, 0.6) },
            fitted.AllNodes.Select(n => new Pt(Math.Round(n.Point.X, 9), Math.Round(n.Point.Y, 9))));
        var flat = CutPathCore.FromPoints(new List<Pt> { new(0.2, 0.1), new(0.6, 0.1) }, closed: false);
        // A shape with zero height is returned as the same instance, unscaled.
        Assert.Same(flat, DesignShapesCore.FitToRect(flat, 0, 0, 1, 1));
    }

    [Fact]
    public void OutlinesSharingACurvedEdgeJoinIntoOne()
    {
        // Two glyph contours meeting along the same curve, the second running it backwards.
        ContourUnionCore.Seg Line(double x0, double y0, double x1, double y1) => new(new Pt[] { new(x0, y0), new(x1, y1) });
        var edge = new Pt[] { new(1, 0), new(1.5, 0.3), new(1.5, 0.7), new(1, 1) };
        var left = new List<ContourUnionCore.Seg> { Line(0, 0, 1, 0), new(edge), Line(1, 1, 0, 1), Line(0, 1, 0, 0) };
        var right = new List<ContourUnionCore.Seg> { Line(1, 0, 2, 0), Line(2, 0, 2, 1), Line(2, 1, 1, 1), new(edge.Reverse().ToArray()) };

        // Runs on the thread pool with a 20-second wait, so a union that never ends fails the test
        // instead of hanging it.
        var union = Task.Run(() => ContourUnionCore.Union(new() { left, right }));

        Assert.True(union.Wait(TimeSpan.FromSeconds(20)), "the union did not finish");
        var outline = Assert.Single(union.Result).SelectMany(seg => seg.P).ToList();
        // One outline spanning 0 to 2 by 0 to 1: the shared curve, bulging to x = 1.5, is inside
        // the union and leaves no edge.
        Assert.Equal((0, 2, 0, 1), (outline.Min(p => p.X), outline.Max(p => p.X), outline.Min(p => p.Y), outline.Max(p => p.Y)));
    }
}
