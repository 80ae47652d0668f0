/*
 * Describes one cut-path node for display: its position, optional in and out handle coordinates,
 * and text built from one-based indices.
 */
namespace BriroLia.Models;

public sealed class CutPathNodeItem
{
    public int SubpathIndex { get; init; }

    public int NodeIndex { get; init; }

    public double X { get; set; }

    public double Y { get; set; }

    public double? InX { get; set; }

    public double? InY { get; set; }

    public double? OutX { get; set; }

    public double? OutY { get; set; }

    public bool IsClosed { get; init; } = true;

    /// <summary>
    /// A node counts as smooth when either handle has an X value; the handle getters report 0 for
    /// absent values.
    /// </summary>
    public bool IsSmooth => InX.HasValue || OutX.HasValue;

    public double InHandleX => InX ?? 0;

    public double InHandleY => InY ?? 0;

    public double OutHandleX => OutX ?? 0;

    public double OutHandleY => OutY ?? 0;

    /// <summary>
    /// Indices are shifted up by one, so SubpathIndex 0 and NodeIndex 2 appear as subpath 1, node
    /// 3.
    /// </summary>
    public string Label => L10n.Text("Path.nodeLabel", "S{subpath} N{node}",
        ("subpath", SubpathIndex + 1), ("node", NodeIndex + 1));

    public string Detail => IsSmooth
        ? L10n.Text("Path.nodeCurve", "{x}, {y} curve", ("x", X.ToString("0.###")), ("y", Y.ToString("0.###")))
        : L10n.Text("Path.nodeCorner", "{x}, {y} corner", ("x", X.ToString("0.###")), ("y", Y.ToString("0.###")));
}
