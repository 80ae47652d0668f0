/*
 * Holds one cut layer of a sticker as a JSON-serialized object. The Kind and Visible setters raise
 * PropertyChanged for themselves and for the display values derived from them. Those derived
 * values (glyph, label, point-count detail) are JsonIgnore'd and recomputed on each read from
 * Kind, Shape, Path and the two path strings. NodeCount looks first at the structured Path, then
 * at the SVG path strings, then at a fixed count per Kind; DetailLabel is built on it. Editing
 * Shape, Path or the path strings raises nothing, so callers invoke NotifyDisplayChanged
 * afterwards to refresh bindings.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroLia.Models;

public sealed class CutLayerDto : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("name")]
    public string Name { get; set; } = "Cut";

    /// <summary>
    /// Starts as "rectangle", the same value the setter substitutes for blank input.
    /// </summary>
    private string kind = "rectangle";

    [JsonPropertyName("kind")]
    public string Kind
    {
        get => kind;
        set
        {
            // Null, empty or whitespace input becomes "rectangle", so Kind is never blank; setting
            // "  " stores "rectangle".
            value = string.IsNullOrWhiteSpace(value) ? "rectangle" : value;
            // An equal value (ordinal, case-sensitive) returns without raising, so bindings see no
            // redundant notifications.
            if (kind == value)
            {
                return;
            }

            kind = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Kind)));
            // Display-related derived values must follow Kind changes (shape hints change glyph/detail).
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KindGlyph)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KindLabel)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DetailLabel)));
        }
    }

    /// <summary>
    /// Nudges panel bindings after an in-place shape edit that doesn't change Kind (shape type
    /// swaps, sides/points changes). Safe to call any time; a no-op if nothing is displayed.
    /// </summary>
    public void NotifyDisplayChanged()
    {
        // Raises the same three derived names as the Kind setter, but not Kind itself, because
        // Kind is unchanged here.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KindGlyph)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KindLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DetailLabel)));
        // Name is raised too, so anything bound to it refreshes along with the labels.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
    }

    [JsonIgnore]
    public string KindGlyph => Kind switch
    {
        "svg" => "\uE6E5",
        "rectangle" => "\uEF0D",
        "ellipse" => "\uECD2",
        "path" => "\uED35",
        _ => "\uF517"
    };

    [JsonIgnore]
    public string KindLabel => Kind switch
    {
        "imageTrace" => L10n.Text("CutKind.imageTrace", "Image Trace"),
        "path" => L10n.Text("CutKind.drawPath", "Draw Path"),
        "svg" => L10n.Text("CutKind.svg", "SVG"),
        "rectangle" => L10n.Text("CutKind.rectangle", "Rectangle"),
        "ellipse" => L10n.Text("CutKind.ellipse", "Ellipse"),
        "shape" => Shape?.Label ?? L10n.Text("CutKind.shape", "Shape"),
        _ => Kind
    };

    [JsonPropertyName("visible")]
    public bool Visible
    {
        get => visible;
        set
        {
            // Returns early on an unchanged value. A real change also raises VisibilityGlyph,
            // which is derived from Visible.
            if (visible == value)
            {
                return;
            }

            visible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Visible)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibilityGlyph)));
        }
    }

    /// <summary>
    /// Defaults to true, so new layers and JSON without a "visible" key are shown.
    /// </summary>
    private bool visible = true;

    [JsonIgnore]
    public string VisibilityGlyph => Visible ? "\uE879" : "\uE87F";

    [JsonPropertyName("pathData")]
    public string? PathData { get; set; }

    [JsonPropertyName("svgPathData")]
    public string? SvgPathData { get; set; }

    [JsonPropertyName("path")]
    public JsonElement? Path { get; set; }

    [JsonPropertyName("perfCut")]
    public bool PerfCut { get; set; }

    [JsonPropertyName("dieCut")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DieCut { get; set; }

    [JsonIgnore]
    public int NodeCount
    {
        get
        {
            // Sums the lengths of each subpath's "n" array. For example, subpaths
            // [{n:[a,b,c,d]},{n:[e,f,g]}] give 7, and subpaths without an "n" array add nothing.
            if (Path is { } path
                && path.TryGetProperty("subpaths", out var subpaths)
                && subpaths.ValueKind == JsonValueKind.Array)
            {
                var points = 0;
                foreach (var subpath in subpaths.EnumerateArray())
                {
                    if (subpath.TryGetProperty("n", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
                    {
                        points += nodes.GetArrayLength();
                    }
                }
                // A total of zero falls through to the string data instead of returning 0.
                if (points > 0) return points;
            }
            // PathData wins; SvgPathData is used only when PathData is null or blank.
            var data = string.IsNullOrWhiteSpace(PathData) ? SvgPathData : PathData;
            if (!string.IsNullOrWhiteSpace(data))
            {
                return CountSvgNodes(data);
            }
            // With no path data, rectangles and ellipses report 4. "rect" is accepted alongside
            // "rectangle", and any other kind reports 0.
            return Kind switch
            {
                "rectangle" or "rect" => 4,
                "ellipse" => 4,
                _ => 0
            };
        }
    }

    /// <summary>
    /// The cut outline's contour count: the merged outline's subpaths when
    /// <see cref="MergeSingleOutline"/> is on and a merged outline exists, otherwise the
    /// subpaths of <see cref="Path"/>.
    /// </summary>
    [JsonIgnore]
    public int EffectiveSubpathCount =>
        MergeSingleOutline && MergedOutlinePath.HasValue
            ? SubpathCount(MergedOutlinePath)
            : SubpathCount(Path);

    private static int SubpathCount(JsonElement? element)
    {
        // Returns 0 for null, for a non-object element, and when "subpaths" is missing or is not
        // an array.
        return element is { ValueKind: JsonValueKind.Object } el
               && el.TryGetProperty("subpaths", out var subpaths)
               && subpaths.ValueKind == JsonValueKind.Array
            ? subpaths.GetArrayLength()
            : 0;
    }

    [JsonIgnore]
    public string DetailLabel => NodeCount > 0 ? L10n.Text("CutLayer.detailWithPoints", "{kind} - {points} pts",
        ("kind", KindLabel), ("points", NodeCount)) : KindLabel;

    private static int CountSvgNodes(string data)
    {
        var count = 0;
        // Counts path command letters, not coordinates. "M0 0 L10 0 L10 10 Z" gives 3 (M, L, L),
        // because Z is not in the set.
        for (var i = 0; i < data.Length; i++)
        {
            if ("ACHLMQSTVachlmqstv".IndexOf(data[i]) >= 0)
            {
                count++;
            }
        }
        return count;
    }

    [JsonPropertyName("mergeSingleOutline")]
    public bool MergeSingleOutline { get; set; }

    [JsonPropertyName("mergedOutlinePath")]
    public JsonElement? MergedOutlinePath { get; set; }

    [JsonPropertyName("cutMarginMM")]
    public double? CutMarginMM { get; set; }

    [JsonPropertyName("appliesCutMargin")]
    public bool AppliesCutMargin { get; set; }

    [JsonPropertyName("cornerRadiusMM")]
    public double CornerRadiusMM { get; set; }

    [JsonPropertyName("shape")]
    public CutShapeDto? Shape { get; set; }

    /// <summary>The line colour of a layer taken from coloured artwork.</summary>
    [JsonPropertyName("color")]
    public string? Color { get; set; }

    /// <summary>The raster data (styles, hash) of a layer taken from coloured artwork.</summary>
    [JsonPropertyName("raster")]
    public JsonElement? Raster { get; set; }

    /// <summary>The size asked for a new shape layer; not saved.</summary>
    [JsonIgnore]
    public double? WidthMM { get; set; }

    /// <summary>
    /// Like WidthMM, this is a requested size for a new shape layer and is never serialized.
    /// </summary>
    [JsonIgnore]
    public double? HeightMM { get; set; }
}
