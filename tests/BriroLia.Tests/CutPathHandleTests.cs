/*
 * Exercises the native cut-path handle API through Core. CutPathFromSvg parses SVG path data into
 * a normalized path and returns a long handle. Each edit (offset, round corners, smooth) stores
 * its result under a new handle and leaves the source valid. CutPathToJson returns a native string
 * that MarshalAndFree turns into JSON text. Failures come back as numbers: -1 for an unknown or
 * freed handle, -2 for text that gives no usable path. Text calls answer a freed handle with a
 * null pointer.
 */
using System.Text.Json;
using BriroLia.NativeCore;

namespace BriroLia.Tests;

public class CutPathHandleTests
{
    /// <summary>
    /// Serializes the handle and parses the text. The test fails at once when the handle yields no
    /// JSON.
    /// </summary>
    private static JsonElement Json(long handle)
    {
        string? json = Core.MarshalAndFree(Core.CutPathToJson(handle));
        Assert.NotNull(json);
        return JsonDocument.Parse(json!).RootElement;
    }

    /// <summary>
    /// The nodes of the first subpath, found under subpaths[0].n.
    /// </summary>
    private static JsonElement[] Nodes(long handle) => Json(handle).GetProperty("subpaths")[0].GetProperty("n").EnumerateArray().ToArray();

    private static double X(JsonElement node) => node.GetProperty("p").GetProperty("x").GetDouble();

    [Fact]
    public void EachEditStoresAFreshPathAndLeavesTheSourceAlive()
    {
        // The 20 × 20 square from 10 to 30 maps to x values 0, 1, 1, 0 once normalized.
        long square = Core.CutPathFromSvg("M10 10 L30 10 L30 30 L10 30 Z");
        Assert.True(square > 0);
        // The path is normalized to the unit box.
        Assert.Equal([0.0, 1, 1, 0], Nodes(square).Select(X));

        long offset = Core.CutPathOffset(square, 2, 20, 20);
        long rounded = Core.CutPathRoundCorners(square, 2, 20, 20);
        // Three distinct handles show that neither edit overwrote the square's handle.
        Assert.Equal(3, new[] { square, offset, rounded }.Distinct().Count());
        // An offset of 2 on a shape 20 wide is 2/20 = 0.1 of the unit box, so the left edge moves
        // out to -0.1.
        Assert.Equal(-0.1, Nodes(offset).Min(X), 3);
        Assert.Equal(8, Nodes(rounded).Length); // two nodes per corner, joined by arcs
        Assert.All(Nodes(rounded), n => Assert.True(n.TryGetProperty("i", out _) || n.TryGetProperty("o", out _)));

        // A hexagon's 120° corners are smooth, so every node gets handles; a square's stay sharp.
        long hexagon = Core.CutPathFromSvg("M2 0 L6 0 L8 3.46 L6 6.93 L2 6.93 L0 3.46 Z");
        Assert.All(Nodes(Core.CutPathSmoothClosed(hexagon)), n => Assert.True(n.TryGetProperty("i", out _) && n.TryGetProperty("o", out _)));
        // The square's 90° corners stay corner nodes, with no in-handle.
        Assert.All(Nodes(Core.CutPathSmoothClosed(square)), n => Assert.False(n.TryGetProperty("i", out _)));

        Core.CutPathFree(square);
        // After the free, the square's handle gives no JSON. The offset path made from it still
        // has its four nodes.
        Assert.Null(Core.MarshalAndFree(Core.CutPathToJson(square)));
        Assert.Equal(4, Nodes(offset).Length);
    }

    [Fact]
    public void UnknownHandlesGiveMinusOneAndUnparsableTextMinusTwo()
    {
        Assert.Equal(-2, Core.CutPathFromSvg("not a path"));
        Assert.Equal(-2, Core.CutPathFromSvg("M0 0 L10 0")); // flat: can't be normalized

        long freed = Core.CutPathFromSvg("M0 0 L10 0 L10 10 Z");
        Core.CutPathFree(freed);
        Core.CutPathFree(freed); // a second free does nothing
        Assert.Equal(-1, Core.CutPathOffset(freed, 1, 10, 10));
        Assert.Equal(-1, Core.CutPathRoundCorners(freed, 1, 10, 10));
        Assert.Equal(-1, Core.CutPathSmoothClosed(freed));
        Assert.Equal(nint.Zero, Core.CutPathToJson(freed));
    }

    [Fact]
    public void PeelTabResolveHandsBackTwoLiveHandles()
    {
        long perf = Core.CutPathFromSvg("M5 3 L45 3 L45 27 L5 27 Z");
        // The reply is JSON that carries two new handle numbers, one for the tab outline and one
        // for the chord.
        string? reply = Core.MarshalAndFree(Core.PeelTabResolve(perf, 50, 30, 6, 0));

        Assert.NotNull(reply);
        var root = JsonDocument.Parse(reply!).RootElement;
        long tab = root.GetProperty("perfPath").GetInt64(), chord = root.GetProperty("kissChord").GetInt64();
        // New handles are expected to be numbered above the source handle and to differ from each
        // other.
        Assert.True(tab > perf && chord > perf && tab != chord);
        // The tab is a closed subpath (c is true), while the chord is an open stroke.
        Assert.True(Json(tab).GetProperty("subpaths")[0].GetProperty("c").GetBoolean());
        Assert.False(Json(chord).GetProperty("subpaths")[0].GetProperty("c").GetBoolean());
        // An unknown handle gives a null pointer instead of a reply.
        Assert.Equal(nint.Zero, Core.PeelTabResolve(-5, 50, 30, 6, 0));
    }
}
