/*
 * Holds a library sticker's state for UI binding: its name, file, size, cut layers, border,
 * outlines and raster adjustments. Only Name, FilePath, IsSelected and IsHovered raise
 * PropertyChanged. They do it through Set, which notifies only when the value really changes.
 * Selection and hover also refresh the thumbnail border brush and thickness. All other properties
 * are plain auto-properties that raise nothing. Cut counts and flags are recomputed on every read
 * from the visible CutLayers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace BriroLia.Models;

public sealed class StickerItem : INotifyPropertyChanged
{
    /// <summary>
    /// Init-only, with a fresh Guid per instance unless an initializer supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    private string name = "";

    private bool isSelected;

    private bool isHovered;

    /// <summary>
    /// Required, so every object initializer must set it. A real change also raises Detail.
    /// </summary>
    public required string Name
    {
        get => name;
        set
        {
            if (!Set(ref name, value))
            {
                return;
            }

            Notify(nameof(Detail));
        }
    }

    private string filePath = "";

    public required string FilePath
    {
        get => filePath;
        set => Set(ref filePath, value);
    }

    public ImageSource? Thumbnail { get; set; }

    /// <summary>
    /// Width and height default to 38 mm and raise no notification when set.
    /// </summary>
    public double WidthMm { get; set; } = 38;

    public double HeightMm { get; set; } = 38;

    public int PixelWidth { get; set; }

    public int PixelHeight { get; set; }

    /// <summary>
    /// Get-only, so callers change its contents and never replace the list. List changes are not
    /// observed.
    /// </summary>
    public List<CutLayerDto> CutLayers { get; } = new();

    public string BorderColorHex { get; set; } = "#000000";

    public string BorderAlignment { get; set; } = "centered";

    public string? SvgPathData { get; set; }

    public bool MergeSingleOutline { get; set; }

    public JsonElement? MergedOutlinePath { get; set; }

    public bool UnifiedOutline { get; set; }

    public JsonElement? UnifiedOutlinePath { get; set; }

    public bool CropRasterToCutLine { get; set; }

    public string? SourceFileName { get; set; }

    public string? SourceHash { get; set; }

    public string? PreviewPngData { get; set; }

    public double BorderWidthMm { get; set; }

    public bool BorderBleed { get; set; }

    public string? BackgroundFillColorHex { get; set; }

    public bool IsPlaceholder { get; set; }

    public double RasterAdjustBrightness { get; set; }

    /// <summary>
    /// Saturation and contrast default to 1, while brightness and hue default to 0.
    /// </summary>
    public double RasterAdjustSaturation { get; set; } = 1;

    public double RasterAdjustContrast { get; set; } = 1;

    public double RasterAdjustHue { get; set; }

    /// <summary>
    /// Sets all four values without any notification. The parameter order (saturation, brightness,
    /// contrast, hue) differs from the property order.
    /// </summary>
    public void ConfigureRasterAdjustments(double saturation, double brightness, double contrast, double hue)
    {
        RasterAdjustSaturation = saturation;
        RasterAdjustBrightness = brightness;
        RasterAdjustContrast = contrast;
        RasterAdjustHue = hue;
    }

    /// <summary>A bitmap sticker; an SVG sticker is a vector one.</summary>
    public bool IsRaster => !System.IO.Path.GetExtension(FilePath).Equals(".svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>How many copies library packing places.</summary>
    public int Quantity { get; set; } = 1;

    /// <summary>The name before any numbering added to keep names apart.</summary>
    public string BaseName { get; set; } = "";

    /// <summary>The placeholder sticker this one replaced, and the replaced artwork.</summary>
    public Guid PlaceholderId { get; set; }

    public string? OriginalAssetData { get; set; }

    public int OriginalPixelWidth { get; set; }

    public int OriginalPixelHeight { get; set; }

    /// <summary>
    /// Counts the subpaths of each visible layer's Path only. EffectiveCutSubpathCount instead uses
    /// the merged outline wherever merging applies. For example, a layer with 3 path subpaths whose
    /// merged outline has 1, plus a layer with 2, gives 5 here and 3 below.
    /// </summary>
    public int VisibleCutSubpathCount => CutLayers.Where(l => l.Visible).Sum(CutLayerSubpathCount);

    public int EffectiveCutSubpathCount => CutLayers.Where(l => l.Visible).Sum(l => l.EffectiveSubpathCount);

    /// <summary>
    /// True when at least one visible layer is a perforation cut, is not die-cut, and has exactly
    /// one effective contour.
    /// </summary>
    public bool HasPeelTabEligiblePerfLayer =>
        CutLayers.Any(l => l.Visible && l.PerfCut && !l.DieCut && l.EffectiveSubpathCount == 1);

    /// <summary>
    /// Needs at least one visible layer whose Path has a value; hidden layers never count.
    /// </summary>
    public bool HasCutPath => CutLayers.Any(layer => layer.Visible && layer.Path.HasValue);

    public string Detail => L10n.Text("Media.mmDetail", "{width} x {height} mm",
        ("width", WidthMm.ToString("0.#")), ("height", HeightMm.ToString("0.#")));

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (Set(ref isSelected, value))
            {
                Notify(nameof(ThumbBorderBrush));
                Notify(nameof(ThumbBorderThickness));
            }
        }
    }

    public bool IsHovered
    {
        get => isHovered;
        set
        {
            if (Set(ref isHovered, value))
            {
                Notify(nameof(ThumbBorderBrush));
                Notify(nameof(ThumbBorderThickness));
            }
        }
    }

    public Brush ThumbBorderBrush
    {
        get
        {
            // Selection wins over hover. A new brush with a fixed ARGB colour is built on each
            // read. The hover and default brushes are looked up by key in the application
            // resources, so those keys must exist there.
            if (isSelected)
            {
                return new SolidColorBrush(ColorHelper.FromArgb(209, 246, 0, 195));
            }
            if (isHovered)
            {
                return (Brush)Application.Current.Resources["AhCyanSparkBrush"];
            }
            return (Brush)Application.Current.Resources["HairlineStrongBrush"];
        }
    }

    /// <summary>
    /// The border is 2 when the sticker is selected or hovered, otherwise 1.
    /// </summary>
    public Thickness ThumbBorderThickness => isSelected || isHovered ? new Thickness(2) : new Thickness(1);

    private static int CutLayerSubpathCount(CutLayerDto layer) => SubpathCount(layer.Path);

    /// <summary>
    /// Uses the same rules as CutLayerDto's helper: 0 for null, for a non-object, or when
    /// "subpaths" is missing or is not an array.
    /// </summary>
    private static int SubpathCount(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Object } el)
        {
            return 0;
        }
        if (!el.TryGetProperty("subpaths", out var subpaths) || subpaths.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }
        return subpaths.GetArrayLength();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality, which for strings is ordinal value equality, so
        // assigning an equal value raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Notify(propertyName);
        return true;
    }

    private void Notify(string? propertyName)
    {
        // A null property name raises nothing.
        if (propertyName == null) return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
