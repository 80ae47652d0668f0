/*
 * One path node: an anchor point with optional incoming and outgoing handles, serialized under the
 * short JSON keys p, i and o.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BriroLia.NativeCore;

internal sealed class CutNodeCore
{
    [JsonPropertyName("p")]
    public Pt Point { get; set; }

    [JsonPropertyName("i")]
    public Pt? InHandle { get; set; }

    [JsonPropertyName("o")]
    public Pt? OutHandle { get; set; }

    /// <summary>
    /// A handle that is missing or within 1e-9 of the anchor counts as collapsed; the node is a
    /// corner only when both handles are collapsed.
    /// </summary>
    [JsonIgnore]
    public bool IsCorner =>
        (!InHandle.HasValue || Pt.Distance(InHandle.Value, Point) <= 1e-9) &&
        (!OutHandle.HasValue || Pt.Distance(OutHandle.Value, Point) <= 1e-9);

    public CutNodeCore Clone() => new()
    {
        Point = Point,
        InHandle = InHandle,
        OutHandle = OutHandle
    };

    /// <summary>
    /// Yields the anchor first, then only the handles that are present.
    /// </summary>
    public IEnumerable<Pt> Points()
    {
        yield return Point;
        if (InHandle.HasValue) yield return InHandle.Value;
        if (OutHandle.HasValue) yield return OutHandle.Value;
    }
}
