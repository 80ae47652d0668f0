/*
 * Defines the JSON-serialized sheet settings: peel tab, sheet layout, perforation cutting and
 * sheet background. Defaults come from property initializers, so a new object, or JSON that lacks
 * a key, keeps them. The nested PerfCut and Background objects are created eagerly, so they are
 * non-null unless the JSON explicitly sets them to null. Units are carried in the property names
 * (MM or Inches).
 */
using System;
using System.Text.Json.Serialization;

namespace BriroLia.Models;

/// <summary>
/// The peel tab defaults to enabled with a 6 mm radius and no lateral offset.
/// </summary>
public sealed class PeelTabDto
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("radiusMM")]
    public double RadiusMM { get; set; } = 6;

    [JsonPropertyName("lateralOffsetMM")]
    public double LateralOffsetMM { get; set; }
}

public sealed class SheetSettingsDto
{
    [JsonPropertyName("mediaType")]
    public string MediaType { get; set; } = "printAndCut";

    [JsonPropertyName("printOnly")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PrintOnly { get; set; }

    [JsonPropertyName("perfCut")]
    public PerfCutSettingsDto PerfCut { get; set; } = new();

    /// <summary>
    /// The sheet-wide margin is a plain double defaulting to 1.5 mm, while a cut layer carries its
    /// own nullable CutMarginMM.
    /// </summary>
    [JsonPropertyName("cutMarginMM")]
    public double CutMarginMM { get; set; } = 1.5;

    [JsonPropertyName("stickerGapMM")]
    public double StickerGapMM { get; set; } = 2.0;

    [JsonPropertyName("safetyMarginMM")]
    public double SafetyMarginMM { get; set; } = 0.8;

    [JsonPropertyName("overcutExtensionMM")]
    public double OvercutExtensionMM { get; set; } = 0.8;

    [JsonPropertyName("overcutExteriorCorners")]
    public bool OvercutExteriorCorners { get; set; }

    [JsonPropertyName("preferTopDownPerfCutting")]
    public bool PreferTopDownPerfCutting { get; set; } = true;

    [JsonPropertyName("packAllowsRotation")]
    public bool PackAllowsRotation { get; set; } = true;

    [JsonPropertyName("packMaxStickerSizeMM")]
    public double PackMaxStickerSizeMM { get; set; } = 45;

    /// <summary>
    /// The custom sheet size defaults to 4 by 7 inches, with cutting supported.
    /// </summary>
    [JsonPropertyName("customWidthInches")]
    public double CustomWidthInches { get; set; } = 4;

    [JsonPropertyName("customHeightInches")]
    public double CustomHeightInches { get; set; } = 7;

    [JsonPropertyName("customSupportsCut")]
    public bool CustomSupportsCut { get; set; } = true;

    [JsonPropertyName("background")]
    public SheetBackgroundDto Background { get; set; } = new();

    [JsonPropertyName("backgroundOverridePath")]
    public string? BackgroundOverridePath { get; set; }

    /// <summary>
    /// A nullable bool, so JSON can store true, false or no value at all.
    /// </summary>
    [JsonPropertyName("backgroundUsesGlobalDefault")]
    public bool? BackgroundUsesGlobalDefault { get; set; }

    [JsonPropertyName("backgroundColorHex")]
    public string? BackgroundColorHex { get; set; }

    [JsonPropertyName("customMediaTypeID")]
    public Guid? CustomMediaTypeID { get; set; }

    [JsonPropertyName("canvasLandscape")]
    public bool CanvasLandscape { get; set; }
}

public sealed class PerfCutSettingsDto
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    /// <summary>
    /// Defaults to 0.05 mm spacing between dashes that are 8.0 mm long.
    /// </summary>
    [JsonPropertyName("dashSpacingMM")]
    public double DashSpacingMM { get; set; } = 0.05;

    [JsonPropertyName("dashLengthMM")]
    public double DashLengthMM { get; set; } = 8.0;
}

public sealed class SheetBackgroundDto
{
    /// <summary>
    /// A hex colour string that defaults to white, "#FFFFFF".
    /// </summary>
    [JsonPropertyName("color")]
    public string Color { get; set; } = "#FFFFFF";

    [JsonPropertyName("imageFileName")]
    public string? ImageFileName { get; set; }

    [JsonPropertyName("imageFileExtension")]
    public string? ImageFileExtension { get; set; }

    /// <summary>
    /// The image is held in the JSON as a string, with its file name and extension stored
    /// alongside.
    /// </summary>
    [JsonPropertyName("imageData")]
    public string? ImageData { get; set; }
}
