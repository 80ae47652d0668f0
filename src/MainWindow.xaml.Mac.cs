/*
 * Converts cut paths between three forms: a JSON node list, the in-memory EditableCutPath, and SVG
 * path data. In the JSON form, each subpath holds nodes with an anchor p, optional handles i and
 * o, and a closed flag c. ParseCutPath and CutPathToJson move between JSON and the editable model,
 * EditableCutPathToSvg renders the model as cubic curves, and BoundsToMacCutPath builds a
 * unit-square node path from SVG data. SvgTokens, TryReadPoint, the node readers and Fmt are small
 * helpers for reading tokens and numbers and for writing numbers.
 */
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Produces JSON only when pathData is non-blank and CutSvgBounds gives a positive width and
    /// height. The bounds act only as that gate: the result is one closed subpath whose four
    /// handle-less nodes are the corners of the unit square from (0,0) to (1,1).
    /// </summary>
    private static JsonElement? BoundsToMacCutPath(string? pathData)
    {
        if (string.IsNullOrWhiteSpace(pathData)) return null;
        var (x, y, width, height) = CutSvgBounds(pathData);
        if (width <= 0 || height <= 0) return null;
        return JsonSerializer.SerializeToElement(new
        {
            subpaths = new[] { new
            {
                n = new[]
                {
                    new { p = new MacPoint(0, 0), i = (MacPoint?)null, o = (MacPoint?)null },
                    new { p = new MacPoint(1, 0), i = (MacPoint?)null, o = (MacPoint?)null },
                    new { p = new MacPoint(1, 1), i = (MacPoint?)null, o = (MacPoint?)null },
                    new { p = new MacPoint(0, 1), i = (MacPoint?)null, o = (MacPoint?)null }
                },
                c = true
            }}
        });
    }


    /// <summary>
    /// Reads the shape CutPathToJson writes: an object with a "subpaths" array, each item holding a
    /// node array "n" and a closed flag "c". Returns null for a missing or malformed root, and also
    /// when no subpath keeps any node.
    /// </summary>
    private static EditableCutPath? ParseCutPath(JsonElement? path)
    {
        if (path == null || !path.Value.TryGetProperty("subpaths", out var subpaths) || subpaths.ValueKind != JsonValueKind.Array)
            return null;
        var result = new EditableCutPath();
        foreach (var subpath in subpaths.EnumerateArray())
        {
            if (!subpath.TryGetProperty("n", out var nodes) || nodes.ValueKind != JsonValueKind.Array) continue;
            // A missing "c" counts as closed.
            var editable = new EditableSubpath { Closed = !subpath.TryGetProperty("c", out var closed) || closed.GetBoolean() };
            foreach (var node in nodes.EnumerateArray())
            {
                var p = PointElement(node, "p"); if (p == null) continue;
                var i = PointElement(node, "i"); var o = PointElement(node, "o");
                // A handle within 1e-9 of its anchor on both axes is treated as absent, so it is
                // stored as null rather than as a zero-length handle.
                if (i.HasValue && Math.Abs(i.Value.X - p.Value.X) < 0.000000001 && Math.Abs(i.Value.Y - p.Value.Y) < 0.000000001) i = null;
                if (o.HasValue && Math.Abs(o.Value.X - p.Value.X) < 0.000000001 && Math.Abs(o.Value.Y - p.Value.Y) < 0.000000001) o = null;
                editable.Nodes.Add(new EditableCutNode { P = new PathPoint(p.Value.X, p.Value.Y), I = i == null ? null : new PathPoint(i.Value.X, i.Value.Y), O = o == null ? null : new PathPoint(o.Value.X, o.Value.Y) });
            }
            if (editable.Nodes.Count > 0) result.Subpaths.Add(editable);
        }
        return result.Subpaths.Count == 0 ? null : result;
    }

    /// <summary>
    /// Serializes with JsonOptions, whose WhenWritingNull setting omits absent i and o handles;
    /// ParseCutPath reads a missing handle as null as well.
    /// </summary>
    private static JsonElement CutPathToJson(EditableCutPath path) => JsonSerializer.SerializeToElement(new
    {
        subpaths = path.Subpaths.Select(subpath => new
        {
            n = subpath.Nodes.Select(node => new { p = node.P, i = node.I, o = node.O }),
            c = subpath.Closed
        })
    }, JsonOptions());

    private static string EditableCutPathToSvg(EditableCutPath path)
    {
        var parts = new List<string>();
        foreach (var subpath in path.Subpaths)
        {
            if (subpath.Nodes.Count == 0) continue;
            parts.Add("M " + Fmt(subpath.Nodes[0].P.X) + " " + Fmt(subpath.Nodes[0].P.Y));
            for (var i = 1; i < subpath.Nodes.Count; i++)
            { var a = subpath.Nodes[i - 1]; var b = subpath.Nodes[i]; var c1 = a.O ?? a.P; var c2 = b.I ?? b.P; parts.Add($"C {Fmt(c1.X)} {Fmt(c1.Y)} {Fmt(c2.X)} {Fmt(c2.Y)} {Fmt(b.P.X)} {Fmt(b.P.Y)}"); }
            // A closing curve back to the first node is written only when a seam handle exists;
            // otherwise Z alone closes the subpath with a straight line.
            if (subpath.Closed && (subpath.Nodes[subpath.Nodes.Count - 1].O != null || subpath.Nodes[0].I != null))
            { var a = subpath.Nodes[subpath.Nodes.Count - 1]; var b = subpath.Nodes[0]; var c1 = a.O ?? a.P; var c2 = b.I ?? b.P; parts.Add($"C {Fmt(c1.X)} {Fmt(c1.Y)} {Fmt(c2.X)} {Fmt(c2.Y)} {Fmt(b.P.X)} {Fmt(b.P.Y)}"); }
            if (subpath.Closed) parts.Add("Z");
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Splits path data into one-letter command tokens and number tokens, treating whitespace and
    /// commas as separators. A sign starts a new number unless it follows e or E, so "M10-5" gives
    /// M, 10, -5 while "1e-5" stays one token.
    /// </summary>
    private static IEnumerable<string> SvgTokens(string data)
    {
        for (var i = 0; i < data.Length;)
        {
            if (char.IsWhiteSpace(data[i]) || data[i] == ',') { i++; continue; }
            if (char.IsLetter(data[i])) { yield return data[i].ToString(); i++; continue; }
            var start = i;
            if (data[i] is '-' or '+') i++;
            while (i < data.Length && (char.IsDigit(data[i]) || data[i] == '.' || data[i] is 'e' or 'E' || ((data[i] is '-' or '+') && i > start && data[i - 1] is 'e' or 'E'))) i++;
            // An unrecognized character is emitted as its own one-character token, so the loop
            // always advances.
            if (i == start) i++;
            yield return data[start..i];
        }
    }

    /// <summary>
    /// Needs two tokens left and parses both with the invariant culture; on a failed parse, index
    /// may already have moved past one or two tokens.
    /// </summary>
    private static bool TryReadPoint(List<string> tokens, ref int index, out (double x, double y) point)
    {
        point = default;
        if (index + 1 >= tokens.Count) return false;
        if (!double.TryParse(tokens[index++], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) return false;
        if (!double.TryParse(tokens[index++], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return false;
        point = (x, y);
        return true;
    }


    private static double NodeX(JsonElement node) => node.GetProperty("x").GetDouble();
    private static double NodeY(JsonElement node) => node.GetProperty("y").GetDouble();

    /// <summary>
    /// Returns the fallback when the property is missing or is not a JSON number.
    /// </summary>
    private static double Optional(JsonElement node, string property, double fallback)
        => node.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : fallback;

    /// <summary>
    /// Writes at most four decimals, drops trailing zeros and uses a dot separator: 1.23456 gives
    /// 1.2346 and 2.0 gives 2.
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a new options object on each call, with indented output, camelCase names and null
    /// properties omitted.
    /// </summary>
    internal static JsonSerializerOptions JsonOptions() => new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
}
