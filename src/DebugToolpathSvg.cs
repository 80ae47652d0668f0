using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace BriroLia;

/// <summary>
/// Draws the knife's path from a PLT stream over the sheet of its cut SVG, for the debug
/// exports: cuts (pen down) as solid strokes, coloured by the knife pressure in force (the kiss
/// pressure blue, the perforation pressure orange, any other red), and moves (pen up) as thin
/// dashed grey lines. The output has the cut SVG's width and height, with a viewBox in mm.
/// </summary>
internal static class DebugToolpathSvg
{
    /// <summary>Plotter units per mm (PltEncoderCore).</summary>
    private const double UnitsPerMm = 40.0;

    public static string Build(string cutSvg, byte[] plt, int kissPressure, int perfPressure)
    {
        var (width, height) = SheetSizeMm(cutSvg);
        var svg = new StringBuilder();
        svg.Append(FormattableString.Invariant(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}mm\" height=\"{height}mm\" viewBox=\"0 0 {width} {height}\">"));
        svg.Append("<rect width=\"100%\" height=\"100%\" fill=\"white\"/>");

        int? pressure = null;
        (double X, double Y)? pen = null;
        var stroke = new List<(double X, double Y)>();
        void Flush()
        {
            if (stroke.Count >= 2)
            {
                string colour = pressure == kissPressure ? "#0066ff" : pressure == perfPressure ? "#ff8800" : "#e00000";
                svg.Append($"<polyline fill=\"none\" stroke=\"{colour}\" stroke-width=\"0.3\" points=\"{Points(stroke)}\"/>");
            }
            stroke.Clear();
        }

        foreach (var token in Encoding.ASCII.GetString(plt).Split((char[])[' ', '\n', '\r', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.StartsWith("KP", StringComparison.Ordinal) && int.TryParse(token.AsSpan(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int kp))
            {
                Flush();
                pressure = kp;
                if (pen is { } at) stroke.Add(at);
                continue;
            }
            if (token.Length < 2 || (token[0] != 'U' && token[0] != 'D')) continue;
            var parts = token[1..].Split(',');
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double first)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double second)) continue;
            // The plotter's first value is measured up from the sheet's bottom edge, the second
            // across it (PltEncoderCore.PltCoord).
            var point = (X: second / UnitsPerMm, Y: height - first / UnitsPerMm);
            if (token[0] == 'D')
            {
                if (stroke.Count == 0 && pen is { } start) stroke.Add(start);
                stroke.Add(point);
            }
            else
            {
                Flush();
                if (pen is { } from)
                    svg.Append($"<polyline fill=\"none\" stroke=\"#999999\" stroke-width=\"0.1\" stroke-dasharray=\"1,1\" points=\"{Points([from, point])}\"/>");
            }
            pen = point;
        }
        Flush();
        svg.Append("</svg>");
        return svg.ToString();
    }

    private static string Points(IEnumerable<(double X, double Y)> points) =>
        string.Join(' ', points.Select(p => FormattableString.Invariant($"{Math.Round(p.X, 3)},{Math.Round(p.Y, 3)}")));

    /// <summary>The cut SVG's width and height in mm (the encoder's units); 101.6 × 152.4 when unreadable.</summary>
    private static (double Width, double Height) SheetSizeMm(string cutSvg)
    {
        try
        {
            var root = XDocument.Parse(cutSvg).Root;
            return (Mm(root?.Attribute("width")?.Value) ?? 101.6, Mm(root?.Attribute("height")?.Value) ?? 152.4);
        }
        catch (System.Xml.XmlException)
        {
            return (101.6, 152.4);
        }

        static double? Mm(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            double factor = 1;
            if (value.EndsWith("mm", StringComparison.OrdinalIgnoreCase)) value = value[..^2];
            else if (value.EndsWith("in", StringComparison.OrdinalIgnoreCase)) { value = value[..^2]; factor = 25.4; }
            else if (value.EndsWith("pt", StringComparison.OrdinalIgnoreCase)) { value = value[..^2]; factor = 25.4 / 72; }
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && number > 0
                ? number * factor
                : null;
        }
    }
}
