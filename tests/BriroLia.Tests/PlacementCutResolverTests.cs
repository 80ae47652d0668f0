/*
 * Drives Core.TryResolvePlacementCuts. It takes a placement's JSON (size in mm, an optional peel
 * tab, and cut layers with unit-box paths) and returns an array of cut outputs, each with a name,
 * flags, an optional source layer id and a path. Square builds a closed four-node subpath from a
 * to b in the subpaths/n/p/c form the core reads and writes. Resolve wraps the peel tab and layers
 * in a 50 × 30 mm placement with fresh ids. Nodes reads the first subpath back. The Core
 * collection keeps these calls apart from other Core tests.
 */
using System.Text.Json;
using BriroLia.NativeCore;

namespace BriroLia.Tests;

[Collection("Core")]
public class PlacementCutResolverTests
{
    /// <summary>
    /// Fixed for the test run, so each output can be traced back to its layer.
    /// </summary>
    private static readonly Guid Kiss = Guid.NewGuid(), Perf = Guid.NewGuid(), Die = Guid.NewGuid();

    private static string Square(double a, double b) => JsonSerializer.Serialize(new
    {
        subpaths = new[] { new { n = new[] { (a, a), (b, a), (b, b), (a, b) }.Select(p => new { p = new { x = p.Item1, y = p.Item2 } }), c = true } }
    });

    private static JsonElement[] Resolve(string peelTab, string layers, string extra = "")
    {
        // In the $$ raw string, single braces are JSON and double braces are holes. extra goes in
        // before cutLayers and must end with a comma.
        string? reply = Core.TryResolvePlacementCuts($$"""
            {"placementID":"{{Guid.NewGuid()}}","stickerID":"{{Guid.NewGuid()}}","widthMM":50,"heightMM":30,
             "peelTab":{{peelTab}},{{extra}}"cutLayers":[{{layers}}]}
            """);
        Assert.NotNull(reply);
        // The reply is a JSON array with one entry per output.
        return JsonDocument.Parse(reply!).RootElement.EnumerateArray().ToArray();
    }

    private static List<(double X, double Y)> Nodes(JsonElement output) =>
        output.GetProperty("path").GetProperty("subpaths")[0].GetProperty("n").EnumerateArray()
            .Select(n => (n.GetProperty("p").GetProperty("x").GetDouble(), n.GetProperty("p").GetProperty("y").GetDouble())).ToList();

    /// <summary>
    /// An outer kiss square filling the unit box, and a perforated square inset to 0.1..0.9.
    /// </summary>
    private static string Layers =>
        $$"""{"id":"{{Kiss}}","name":"Kiss","path":{{Square(0, 1)}}},{"id":"{{Perf}}","name":"Perf","perfCut":true,"path":{{Square(0.1, 0.9)}}}""";

    [Fact]
    public void APeelTabTurnsThePerfIntoATabAndAKissChordOnTheOutline()
    {
        var outputs = Resolve("""{"enabled":true,"radiusMM":6,"lateralOffsetMM":0}""", Layers);

        // The tab adds a third output after the layers' own outputs.
        Assert.Equal(["Kiss", "Perf", "Peel tab chord"], outputs.Select(o => o.GetProperty("name").GetString()));
        Assert.Equal(Kiss, outputs[0].GetProperty("sourceLayerID").GetGuid());
        Assert.Equal(Perf, outputs[1].GetProperty("sourceLayerID").GetGuid());
        Assert.True(outputs[1].GetProperty("perfCut").GetBoolean());
        Assert.False(outputs[2].GetProperty("perfCut").GetBoolean());
        // The chord belongs to no layer, so it has no sourceLayerID.
        Assert.False(outputs[2].TryGetProperty("sourceLayerID", out _));

        // The tab bulges out of the perforated square, and the chord that lifts it lies on that square.
        Assert.Contains(Nodes(outputs[1]), p => p.X > 0.9 + 1e-6 || p.Y > 0.9 + 1e-6 || p.X < 0.1 - 1e-6 || p.Y < 0.1 - 1e-6);
        var chord = Nodes(outputs[2]);
        Assert.True(chord.Count >= 2);
        // Every chord point must lie on an edge of the 0.1..0.9 square, within 1e-6.
        Assert.All(chord, p => Assert.True(
            (Math.Abs(p.X - 0.1) < 1e-6 || Math.Abs(p.X - 0.9) < 1e-6) && p.Y is >= 0.1 - 1e-6 and <= 0.9 + 1e-6 ||
            (Math.Abs(p.Y - 0.1) < 1e-6 || Math.Abs(p.Y - 0.9) < 1e-6) && p.X is >= 0.1 - 1e-6 and <= 0.9 + 1e-6,
            $"chord point {p} is off the perforation"));
    }

    [Fact]
    public void ATabThatCantBeMadeOrAPreferredLayerThatCantCarryOneLeavesThePerfAsItIs()
    {
        // A radius of 0.5 mm or less makes no tab.
        var small = Resolve("""{"enabled":true,"radiusMM":0.5}""", Layers);
        Assert.Equal(["Kiss", "Perf"], small.Select(o => o.GetProperty("name").GetString()));
        // The perforation keeps its four corner nodes.
        Assert.Equal(4, Nodes(small[1]).Count);

        // A preferred layer that is no perforation disables the tab; it doesn't fall back to another.
        var preferred = Resolve("""{"enabled":true}""", Layers, $"\"peelTabLayerID\":\"{Kiss}\",");
        Assert.Equal(2, preferred.Length);
    }

    [Fact]
    public void LayersKeepTheirOrderHiddenOnesAreSkippedDieImpliesPerfAndTheMarginGrowsTheCut()
    {
        // A null peel tab means no tab is made.
        var outputs = Resolve("null", $$"""
            {"id":"{{Die}}","name":"Die","dieCut":true,"cutMarginMM":2,"path":{{Square(0, 1)}}},
            {"id":"{{Guid.NewGuid()}}","name":"Hidden","visible":false,"path":{{Square(0, 1)}}},
            {"id":"{{Kiss}}","name":"Collapsed","cutMarginMM":-40,"path":{{Square(0, 1)}}},
            {"id":"{{Perf}}","name":"NoPath","perfCut":true}
            """);

        // The hidden layer and the layer without a path give no output. The collapsed layer still
        // gives one.
        Assert.Equal(["Die", "Collapsed"], outputs.Select(o => o.GetProperty("name").GetString()));
        // A die-cut layer also sets perfCut on its output.
        Assert.True(outputs[0].GetProperty("perfCut").GetBoolean() && outputs[0].GetProperty("dieCut").GetBoolean());
        var die = Nodes(outputs[0]);
        // A 2 mm margin is 2/50 = 0.04 of the 50 mm width, so the left edge moves to -0.04. Down
        // the 30 mm height it is 2/30, so the bottom reaches about 1.067.
        Assert.Equal(-2.0 / 50, die.Min(p => p.X), 3);
        Assert.Equal(1 + 2.0 / 30, die.Max(p => p.Y), 3);
        // An inward margin that eats the whole shape gives an empty path, not the bounding box.
        Assert.Equal(0, outputs[1].GetProperty("path").GetProperty("subpaths").GetArrayLength());

        // Text that does not parse gives null.
        Assert.Null(Core.TryResolvePlacementCuts("{not json"));
    }
}
