using System;
using System.Text.Json.Serialization;

namespace BriroLia.Models;

/// <summary>
/// Parametric closed cut-path generators (Shapes panel): regular polygon, star, heart.
/// </summary>
public sealed class CutShapeDto
{
    /// <summary>"star", "polygon", or "heart".</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "star";

    /// <summary>
    /// Used only when Kind is "polygon". Points and InnerRatio are used only for "star".
    /// </summary>
    [JsonPropertyName("sides")]
    public int Sides { get; set; } = 6;

    [JsonPropertyName("points")]
    public int Points { get; set; } = 5;

    /// <summary>Inner radius as a fraction of the outer radius (star only), 0.1–0.9.</summary>
    [JsonPropertyName("innerRatio")]
    public double InnerRatio { get; set; } = 0.48;

    /// <summary>
    /// Any Kind other than "polygon" or "heart" is labelled as a star.
    /// </summary>
    [JsonIgnore]
    public string Label => Kind switch
    {
        "polygon" => L10n.Text("CutKind.polygon", "Polygon"),
        "heart" => L10n.Text("CutKind.heart", "Heart"),
        _ => L10n.Text("CutKind.star", "Star"),
    };

    /// <summary>
    /// Clamps to 3–24 sides, so Polygon(2) gives a triangle and Polygon(100) gives 24 sides.
    /// Setting the properties directly skips this clamp.
    /// </summary>
    public static CutShapeDto Polygon(int sides = 6) => new()
    {
        Kind = "polygon",
        Sides = Math.Clamp(sides, 3, 24),
    };

    /// <summary>
    /// Clamps the point count to 3–24 and the ratio to 0.1–0.9, the same range the InnerRatio
    /// comment gives.
    /// </summary>
    public static CutShapeDto Star(int points = 5, double innerRatio = 0.48) => new()
    {
        Kind = "star",
        Points = Math.Clamp(points, 3, 24),
        InnerRatio = Math.Clamp(innerRatio, 0.1, 0.9),
    };

    public static CutShapeDto Heart() => new() { Kind = "heart" };
}
