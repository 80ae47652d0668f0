/*
 * Checks the PLT stream that Core.TryEncodePlt makes from a cut SVG. Encode wraps path elements in
 * a 101.6 × 177.8 mm SVG, sends it Base64-encoded along with a settings JSON, and decodes the
 * Base64 reply. It returns null when the core gives none. In the expected streams, the black
 * stroke is cut at the kiss pressure, #ff8800 as a dashed perforation, and #D00000 solid at the
 * perforation pressure.
 */
using System.Text;
using System.Text.RegularExpressions;
using BriroLia.NativeCore;

namespace BriroLia.Tests;

[Collection("Core")]
public class PltEncoderTests
{
    /// <summary>
    /// The closing brace is left off, so each test can append keys before closing it.
    /// </summary>
    private const string Settings = """{"knifePressure":42,"perfKnifePressure":53,"perfDashMM":1,"perfGapMM":1""";

    private static string? Encode(string paths, string settings)
    {
        string svg = $"""<svg xmlns="http://www.w3.org/2000/svg" width="101.6mm" height="177.8mm">{paths}</svg>""";
        string? plt = Core.TryEncodePlt(Convert.ToBase64String(Encoding.UTF8.GetBytes(svg)), settings);
        return plt is null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(plt));
    }

    [Fact]
    public void KissThenDashedPerfThenDieWithAPressureSwitch()
    {
        // The black square's first corner (10, 20) mm becomes U6312,400: (177.8 − 20) × 40 = 6312
        // and 10 × 40 = 400. The 3 mm perforation from x 50 cuts 50–51 and 52–53 mm, which gives
        // D…2040 and D…2120.
        string? plt = Encode("""
            <path data-cut-group="g" stroke="#D00000" d="M60 50 L70 50 L70 60 Z"/>
            <path data-cut-group="g" stroke="#ff8800" d="M50 20 L53 20"/>
            <path data-cut-group="g" stroke="#000000" d="M10 20 L30 20 L30 40 L10 40 Z"/>
            """, Settings + "}");

        // Units are 1/40 mm, (177.8 - y, x); the perforation is 1 mm dashes with 1 mm gaps, the die
        // cut is solid at the perforation pressure.
        Assert.Equal(
            "IN VER0.1.0 KP42 U6312,400 D6312,1200 D5512,1200 D5512,400 D6312,400 " +
            "U6312,2000 U6312,2004 U6312,2000 KP53 U6312,2000 D6312,2040 U6312,2080 D6312,2120 " +
            "U5112,2400 D5112,2800 D4712,2800 D5112,2400 U6476,0 @", plt);
    }

    [Fact]
    public void GroupsNearestTheBottomGoFirstAndPerfIsCutTopDown()
    {
        // verticalGapMultiplier 2 doubles the gap on vertical perforation runs.
        string? plt = Encode("""
            <path data-cut-group="top" stroke="#000" d="M10 10 L20 10 L20 20 Z"/>
            <path data-cut-group="low" stroke="#000" d="M10 100 L20 100 L20 110 Z"/>
            <path data-cut-group="low" stroke="#FF8800" d="M50 130 L50 120"/>
            """, Settings + ""","verticalGapMultiplier":2}""");

        Assert.NotNull(plt);
        // The low group's kiss cut, then its perforation, then the top group back at the kiss
        // pressure.
        Assert.Equal(["KP42", "KP53", "KP42"], Regex.Matches(plt!, @"KP\d+").Select(m => m.Value));
        // The perforation drawn upward starts at its top (y 120), with 2 mm gaps on a vertical run.
        Assert.Contains("U2312,2000 U2312,2004 U2312,2000 KP53 U2312,2000 D2272,2000 U2192,2000 D2152,2000", plt);
        // The low group sits at y 100, which is (177.8 − 100) × 40 = 3112.
        Assert.True(plt!.IndexOf("U3112,400") < plt.IndexOf("KP53"), "the low group's kiss cut comes first");
        // The top group at y 10 is (177.8 − 10) × 40 = 6712, and it is cut after the pressure
        // returns to 42.
        Assert.Contains("KP42 U6712,400 D6712,800", plt);
    }

    [Fact]
    public void AMissingRequiredSettingGivesNull()
    {
        // perfGapMM is missing, so no stream is made.
        Assert.Null(Encode("""<path stroke="#000" d="M10 10 L20 10 L20 20 Z"/>""",
            """{"knifePressure":42,"perfKnifePressure":53,"perfDashMM":1}"""));
    }
}
