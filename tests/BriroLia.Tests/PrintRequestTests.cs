using System.Text;
using System.Text.Json;
using BriroLia.Models;
using BriroLia.NativeCore;

namespace BriroLia.Tests;

/// <summary>The print path's cut request: the sheet's cut SVG (CutSvgBuilder) handed to the encoder.</summary>
public class PrintRequestTests
{
    private static CutLayerDto Square(bool perf) => new()
    {
        PerfCut = perf,
        Path = JsonSerializer.SerializeToElement(new
        {
            subpaths = new[] { new { n = new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) }.Select(p => new { p = new { x = p.Item1, y = p.Item2 } }), c = true } }
        }),
    };

    [Fact]
    public void TheSheetsCutSvgEncodesToAPltStreamWithBothPressures()
    {
        // A 4 x 7 in sheet (96 DIPs per inch) with a 1 in square sticker centred at (2 in, 1 in):
        // a kiss cut around it and a perforation.
        var placement = new PlacementItem { Name = "Square", FilePath = "square.png", StickerId = Guid.NewGuid(), X = 192, Y = 96, WidthMm = 25.4, HeightMm = 25.4 };
        placement.CutLayers.Add(Square(perf: false));
        placement.CutLayers.Add(Square(perf: true));

        string svg = CutSvgBuilder.Build([placement], 384, 672, null);

        Assert.Contains("width=\"101.6mm\" height=\"177.8mm\"", svg);
        Assert.Contains("M38.1 12.7", svg);
        Assert.Contains("stroke=\"#ff8800\"", svg);

        // The settings under the keys EncodeCutSvgToPlt sends.
        string settings = JsonSerializer.Serialize(new
        {
            knifePressure = 42, perfKnifePressure = 55, perfDashMM = 2.0, perfGapMM = 1.0,
            normalizePerfCutDirection = true, overcutExteriorCorners = false, overcutExtensionMM = 0.0,
            kissCutExtensionMM = 0.0, verticalGapMultiplier = 1.0,
        });
        string? plt = Core.TryEncodePlt(Convert.ToBase64String(Encoding.UTF8.GetBytes(svg)), settings);

        Assert.NotNull(plt);
        string stream = Encoding.ASCII.GetString(Convert.FromBase64String(plt!));
        Assert.StartsWith("IN VER0.1.0 KP42 ", stream);
        Assert.Contains(" KP55 ", stream);
        Assert.EndsWith("U6476,0 @", stream.TrimEnd());
        // The kiss cut's first corner: (38.1, 12.7) mm on a 177.8 mm sheet is U(177.8-12.7)*40,38.1*40.
        Assert.Contains("U6604,1524", stream);
    }
}
