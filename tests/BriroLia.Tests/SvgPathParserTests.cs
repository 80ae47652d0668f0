using BriroLia.NativeCore;

namespace BriroLia.Tests;

public class SvgPathParserTests
{
    private const string Ns = "xmlns=\"http://www.w3.org/2000/svg\"";

    [Theory]
    // The viewBox, not the drawn bounds, is the unit box.
    [InlineData($"""<svg {Ns} viewBox="0 0 100 50"><rect x="25" width="50" height="50"/></svg>""", null,
        "M 0.25 0 L 0.75 0 L 0.75 1 L 0.25 1 Z")]
    // The element's own transform applies first, then its parent's.
    [InlineData($"""<svg {Ns} viewBox="0 0 100 100"><g transform="translate(10,20)"><rect width="10" height="10" transform="scale(2)"/></g></svg>""", null,
        "M 0.1 0.2 L 0.3 0.2 L 0.3 0.4 L 0.1 0.4 Z")]
    // rotate(90) turns +x toward +y (clockwise on screen); a line stays open.
    [InlineData($"""<svg {Ns} viewBox="0 0 10 10"><line x2="10" transform="rotate(90)"/></svg>""", null, "M 0 0 L 0 1")]
    // Without a viewBox or size the drawn bounds are used; definitions are not drawn.
    [InlineData($"""<svg {Ns}><defs><rect width="500" height="500"/></defs><polygon points="10,10 30,10 30,20"/></svg>""", null,
        "M 0 0 L 1 0 L 1 1 Z")]
    // A 2:1 drawing fitted to a square keeps its aspect, centred.
    [InlineData($"""<svg {Ns} viewBox="0 0 200 100"><path d="M0 0 H200 V100 H0 Z"/></svg>""", 1.0,
        "M 0 0.25 L 1 0.25 L 1 0.75 L 0 0.75 Z")]
    [InlineData($"""<svg {Ns}><text>no shape</text></svg>""", null, null)]
    // Drawing on after Z without a moveto starts a second shape at the first one's start.
    [InlineData($"""<svg {Ns} viewBox="-10 -10 20 20"><path d="M0 0 H10 V10 Z H-10 V-10 Z"/></svg>""", null,
        "M 0.5 0.5 L 1 0.5 L 1 1 Z M 0.5 0.5 L 0 0.5 L 0 0 Z")]
    // A teardrop drawn by one curve back to its start keeps its shape.
    [InlineData($"""<svg {Ns} viewBox="0 0 10 10"><path d="M0 5 C10 0 10 10 0 5 Z"/></svg>""", null,
        "M 0 0.5 C 1 0 1 1 0 0.5 Z")]
    public void ShapesAreTransformedAndNormalizedToTheBox(string svg, double? aspect, string? expected)
    {
        Assert.Equal(expected, SvgPathParser.ParseToNormalizedPathData(svg, aspect));
    }

    [Fact]
    public void ACircleBecomesFourArcs()
    {
        string? d = SvgPathParser.ParseToNormalizedPathData($"""<svg {Ns}><circle cx="5" cy="5" r="5"/></svg>""");

        Assert.NotNull(d);
        Assert.StartsWith("M 0.5 0 C 0.776142 0 1 0.223858 1 0.5 C", d);
        Assert.Equal(4, d!.Count(c => c == 'C'));
        Assert.EndsWith("0.5 0 Z", d);
    }

    [Fact]
    public void TheCutterReadsAShapeAfterZAndAOneCurveLoopAsTheImportDoes()
    {
        var shapes = SvgPathCore.FlattenPathData("M0 0 H10 V10 Z H-10 V-10 Z");
        Assert.Equal(2, shapes.Count);
        Assert.All(shapes, s => Assert.Equal(new Pt(0, 0), s.Points[0]));
        Assert.Equal(new Pt(-10, -10), shapes[1].Points[2]);

        var loop = Assert.Single(SvgPathCore.FlattenPathData("M0 5 C10 0 10 10 0 5 Z"));
        Assert.Contains(loop.Points, p => p.X > 7);
    }
}
