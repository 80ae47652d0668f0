/*
 * Defines the JSON shapes for saved sessions, single-sticker packages and sticker libraries, plus
 * in-memory classes for media choices, printer settings and placed stickers. On the DTOs,
 * JsonPropertyName fixes each key independently of the C# property name. Initializers supply a
 * value whenever a key is missing, because the deserializer constructs the object before it
 * assigns properties. A SessionDto nests placements, settings and stickers, and a
 * StickerLibraryDto holds stickers both at top level and inside groups. PlacementItem has no JSON
 * attributes; it keeps sizes in millimetres and converts them to DIPs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroLia.Models;

/// <summary>
/// Name is required, so object initializers must set it, and System.Text.Json rejects input that
/// lacks the name key with a JsonException; every other member may be absent.
/// </summary>
public sealed class StickerDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("name")]
    public required string Name { get; set; }

    [JsonPropertyName("originalFileName")]
    public string? OriginalFileName { get; set; }

    [JsonPropertyName("sourceFileName")]
    public string? SourceFileName { get; set; }

    /// <summary>
    /// The C# name differs from its JSON key sourceFileHash, so renaming this property leaves saved
    /// files readable, while changing the attribute string does not.
    /// </summary>
    [JsonPropertyName("sourceFileHash")]
    public string? SourceHash { get; set; }

    [JsonPropertyName("imageData")]
    public string? ImageData { get; set; }

    [JsonPropertyName("thumbnailData")]
    public string? ThumbnailData { get; set; }

    [JsonPropertyName("imageFileExtension")]
    public string? ImageFileExtension { get; set; }

    [JsonPropertyName("preferredPlacementWidth")]
    public double? PreferredPlacementWidth { get; set; }

    [JsonPropertyName("preferredPlacementHeight")]
    public double? PreferredPlacementHeight { get; set; }

    [JsonPropertyName("svgPathData")]
    public string? SvgPathData { get; set; }

    [JsonPropertyName("mergeSingleOutline")]
    public bool MergeSingleOutline { get; set; }

    /// <summary>
    /// Kept as an untyped JsonElement, so the outline is carried through without a model class; it
    /// is null when the key is missing.
    /// </summary>
    [JsonPropertyName("mergedOutlinePath")]
    public JsonElement? MergedOutlinePath { get; set; }

    [JsonPropertyName("unifiedOutline")]
    public bool UnifiedOutline { get; set; }

    [JsonPropertyName("unifiedOutlinePath")]
    public JsonElement? UnifiedOutlinePath { get; set; }

    [JsonPropertyName("cropRasterToCutLine")]
    public bool CropRasterToCutLine { get; set; }

    [JsonPropertyName("borderColorHex")]
    public string BorderColorHex { get; set; } = "#FFFFFF";

    [JsonPropertyName("borderWidthMM")]
    public double BorderWidthMm { get; set; }

    [JsonPropertyName("borderAlignment")]
    public string BorderAlignment { get; set; } = "centered";

    /// <summary>
    /// Written only when true; a missing key reads back as false, so omitting it loses nothing on a
    /// round trip.
    /// </summary>
    [JsonPropertyName("borderBleed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BorderBleed { get; set; }

    [JsonPropertyName("backgroundFillColorHex")]
    public string? BackgroundFillColorHex { get; set; }

    [JsonPropertyName("isPlaceholder")]
    public bool IsPlaceholder { get; set; }

    [JsonPropertyName("previewPNGData")]
    public string? PreviewPngData { get; set; }

    [JsonPropertyName("rasterAdjustBrightness")]
    public double RasterAdjustBrightness { get; set; }

    /// <summary>
    /// With no adjustment keys present, a sticker reads back with brightness 0, saturation 1,
    /// contrast 1 and hue 0.
    /// </summary>
    [JsonPropertyName("rasterAdjustSaturation")]
    public double RasterAdjustSaturation { get; set; } = 1;

    [JsonPropertyName("rasterAdjustContrast")]
    public double RasterAdjustContrast { get; set; } = 1;

    [JsonPropertyName("rasterAdjustHue")]
    public double RasterAdjustHue { get; set; }

    /// <summary>
    /// Starts as an empty list, so a file without cutLayers gives an empty list rather than null.
    /// </summary>
    [JsonPropertyName("cutLayers")]
    public List<CutLayerDto> CutLayers { get; set; } = new();
}

public sealed class PlacementDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("stickerID")]
    public Guid StickerID { get; set; }

    [JsonPropertyName("positionX")]
    public double PositionX { get; set; }

    [JsonPropertyName("positionY")]
    public double PositionY { get; set; }

    [JsonPropertyName("sizeWidth")]
    public double SizeWidth { get; set; }

    [JsonPropertyName("sizeHeight")]
    public double SizeHeight { get; set; }

    [JsonPropertyName("rotationDegrees")]
    public double RotationDegrees { get; set; }

    /// <summary>
    /// Quantity 1 and Visible true are what a placement without those keys reads as.
    /// </summary>
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; } = 1;

    [JsonPropertyName("visible")]
    public bool Visible { get; set; } = true;

    [JsonPropertyName("perfCut")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PerfCut { get; set; }

    [JsonPropertyName("peelTab")]
    public PeelTabDto? PeelTab { get; set; }

    [JsonPropertyName("peelTabLayerID")]
    public Guid? PeelTabLayerID { get; set; }

    [JsonPropertyName("rasterScale")]
    public double RasterScale { get; set; } = 1;

    /// <summary>
    /// Defaults to 0, unlike RasterScale here and PlacementItem.RasterScaleY, which both default to
    /// 1; a file lacking rasterScaleY reads as 0.
    /// </summary>
    [JsonPropertyName("rasterScaleY")]
    public double RasterScaleY { get; set; }

    [JsonPropertyName("rasterStretch")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RasterStretch { get; set; }

    [JsonPropertyName("rasterOffsetX")]
    public double RasterOffsetX { get; set; }

    [JsonPropertyName("rasterOffsetY")]
    public double RasterOffsetY { get; set; }

    [JsonPropertyName("rasterRotationDegrees")]
    public double RasterRotationDegrees { get; set; }
}

public sealed class SessionDto
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 4;

    /// <summary>
    /// A fresh Guid is made on every construction, including during deserialization, so a file
    /// without documentID gets a new random ID each time it is read.
    /// </summary>
    [JsonPropertyName("documentID")]
    public Guid DocumentId { get; set; } = Guid.NewGuid();

    [JsonPropertyName("isTemplate")]
    public bool IsTemplate { get; set; }

    [JsonPropertyName("layoutLocked")]
    public bool LayoutLocked { get; set; }

    [JsonPropertyName("placements")]
    public List<PlacementDto> Placements { get; set; } = new();

    [JsonPropertyName("settings")]
    public SheetSettingsDto Settings { get; set; } = new();

    [JsonPropertyName("stickers")]
    public List<StickerDto> Stickers { get; set; } = new();

    /// <summary>
    /// Defaults to an empty string rather than null, so the key is written as an empty string when
    /// no preview is set.
    /// </summary>
    [JsonPropertyName("previewPNGData")]
    public string PreviewPngData { get; set; } = "";
}

public sealed class StickerPackageDto
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 2;

    /// <summary>
    /// Required like StickerDto.Name: input without a sticker key fails to deserialize.
    /// </summary>
    [JsonPropertyName("sticker")]
    public required StickerDto Sticker { get; set; }

    [JsonPropertyName("previewPNGData")]
    public string PreviewPngData { get; set; } = "";
}

public sealed class StickerLibraryDto
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Stickers may appear both in this list and in each group's own list; nothing here ties the
    /// two together or checks for duplicates.
    /// </summary>
    [JsonPropertyName("stickers")]
    public List<StickerDto> Stickers { get; set; } = new();

    [JsonPropertyName("groups")]
    public List<StickerLibraryGroupDto> Groups { get; set; } = new();
}

public sealed class StickerLibraryGroupDto
{
    [JsonPropertyName("role")]
    public string? Role { get; set; }

    /// <summary>
    /// A group without a name key reads as Library.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "Library";

    [JsonPropertyName("stickers")]
    public List<StickerDto> Stickers { get; set; } = new();
}

public sealed class CustomMediaTypeItem
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Evaluated on every construction, including during deserialization before any saved name is
    /// applied.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = L10n.Text("Inspector.custom", "Custom");

    /// <summary>
    /// A new item describes a 4 × 7 inch, cut-capable medium with quantity 1.
    /// </summary>
    [JsonPropertyName("widthInches")]
    public double WidthInches { get; set; } = 4;

    [JsonPropertyName("heightInches")]
    public double HeightInches { get; set; } = 7;

    [JsonPropertyName("supportsCut")]
    public bool SupportsCut { get; set; } = true;

    [JsonPropertyName("quantity")]
    public int Quantity { get; set; } = 1;

    /// <summary>The swatch colour shown beside the media in lists.</summary>
    [JsonPropertyName("badgeColor")]
    public string BadgeColor { get; set; } = "#FF6F00";

    /// <summary>
    /// Nullable, so a missing key stays distinct from an explicit 0; the non-null wrappers below
    /// read null as 0.
    /// </summary>
    [JsonPropertyName("kissPressureModifier")]
    public double? KissPressureModifierRaw { get; set; }

    [JsonPropertyName("perfPressureModifier")]
    public double? PerfPressureModifierRaw { get; set; }

    /// <summary>
    /// Written only when non-null; nothing in this class reads them or converts them into the
    /// modifier properties.
    /// </summary>
    [JsonPropertyName("defaultKissPressure")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LegacyDefaultKissPressure { get; set; }

    [JsonPropertyName("defaultPerfPressure")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LegacyDefaultPerfPressure { get; set; }

    [JsonIgnore]
    public double KissPressureModifier
    {
        // The getter turns null into 0, and the setter always stores a number, so after any
        // assignment the key is saved, even when it is 0.
        get => KissPressureModifierRaw ?? 0;
        set => KissPressureModifierRaw = value;
    }

    [JsonIgnore]
    public double PerfPressureModifier
    {
        get => PerfPressureModifierRaw ?? 0;
        set => PerfPressureModifierRaw = value;
    }

    /// <summary>
    /// Numbers use the 0.## format in the current culture, so 4 gives 4, 8.5 gives 8.5 and 3.333
    /// gives 3.33; the mode text depends on SupportsCut.
    /// </summary>
    [JsonIgnore]
    public string Detail => L10n.Text("Media.detail", "{width} x {height} in {mode}", ("width", WidthInches.ToString("0.##")), ("height", HeightInches.ToString("0.##")),
        ("mode", SupportsCut
            ? L10n.Text("Media.cut", "cut")
            : L10n.Text("Media.printOnly", "print only")));
}

public sealed class BackgroundLibraryItem
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>
    /// Defaults to UtcNow at construction, so an entry read without addedAt takes the load time.
    /// </summary>
    [JsonPropertyName("addedAt")]
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("sourcePath")]
    public string? SourcePath { get; set; }
}

/// <summary>Select list entry: either a built-in index or custom media.</summary>
public sealed class MediaOptionItem
{
    public string Name { get; init; } = "";

    /// <summary>
    /// Both are init-only, and the class does not enforce that exactly one of them is set.
    /// </summary>
    public int? BuiltInIndex { get; init; }

    public CustomMediaTypeItem? Custom { get; init; }
}

public sealed class PrinterProfile
{
    public double? KissPressureModifier { get; set; }

    public double? PerfPressureModifier { get; set; }

    public double VerticalGapMultiplier { get; set; } = 1.5;
}

public sealed class PlacementItem
{
    /// <summary>
    /// All three must be set when the object is created; StickerId and FilePath can be reassigned
    /// later, while Name is fixed once initialized.
    /// </summary>
    public required Guid StickerId { get; set; }

    public required string Name { get; init; }

    public required string FilePath { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public double WidthMm { get; set; }

    public double HeightMm { get; set; }

    public double RotationDegrees { get; set; }

    public int Quantity { get; set; } = 1;

    public bool Visible { get; set; } = true;

    /// <summary>
    /// Picks one of two icon glyph strings from Visible on each read.
    /// </summary>
    public string VisibilityGlyph => Visible ? "\uE879" : "\uE87F";

    public bool PerfCut { get; set; }

    public bool PeelTabEnabled { get; set; }

    public Guid? PeelTabLayerId { get; set; }

    public PeelTabDto? PeelTab { get; set; }

    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Get-only: callers can add or remove layers in this list but cannot replace it.
    /// </summary>
    public List<CutLayerDto> CutLayers { get; } = new();

    public string? SvgPathData { get; set; }

    public bool MergeSingleOutline { get; set; }

    public JsonElement? MergedOutlinePath { get; set; }

    public bool UnifiedOutline { get; set; }

    public JsonElement? UnifiedOutlinePath { get; set; }

    public bool CropRasterToCutLine { get; set; }

    public double RasterScale { get; set; } = 1;

    public double RasterScaleY { get; set; } = 1;

    public bool RasterStretch { get; set; }

    public double RasterOffsetX { get; set; }

    public double RasterOffsetY { get; set; }

    public double RasterRotationDegrees { get; set; }

    // Border and fill of this placement; null keeps the sticker's own.
    public double? BorderWidthMm { get; set; }

    public string? BorderColorHex { get; set; }

    public string? BorderAlignment { get; set; }

    public bool? BorderBleed { get; set; }

    public string? BackgroundFillColorHex { get; set; }

    public int? PixelWidth { get; set; }

    public int? PixelHeight { get; set; }

    /// <summary>The artwork bytes this placement shows.</summary>
    public byte[]? RawBase64 { get; set; }

    public double SpacingMm { get; set; }

    /// <summary>The pack layout this placement was placed by.</summary>
    public string? StickerLayoutId { get; set; }

    /// <summary>Size in DIPs (96 per inch).</summary>
    public double WidthDip => WidthMm / 25.4 * 96.0;

    /// <summary>
    /// Same conversion as WidthDip and recomputed on each read: 50 mm / 25.4 × 96 ≈ 188.98 DIPs,
    /// and 25.4 mm gives exactly 96.
    /// </summary>
    public double HeightDip => HeightMm / 25.4 * 96.0;
}
