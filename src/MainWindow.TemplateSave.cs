/*
 * Rebuilds sticker items from serialized sticker data, saves the current layout as a template, and
 * exports one library group. When a template is saved, placed raster images are swapped for blank
 * placeholder PNGs. The live stickers and placements are changed only while BuildSessionDtoAsync
 * runs, and a finally block restores them so the open session is left unchanged even if
 * serialization throws. After that, every sticker in the saved data gets a fresh id, and
 * placements are re-pointed to those ids so the links survive.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using BriroLia.Models;
using BriroLia.Views;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Writes any embedded image bytes to a file named by the asset id under local app data, then
    /// builds the sticker from that file. It then overlays the asset's source metadata, styles, cut
    /// layers and merged outline.
    /// </summary>
    private async System.Threading.Tasks.Task<StickerItem> RebuildStickerFromAsync(StickerDto asset)
    {
        // The explicit extension takes precedence; otherwise it comes from a file name, so
        // "cat.JPG" gives "JPG", and with both names null "sticker.png" gives "png".
        var extension = string.IsNullOrWhiteSpace(asset.ImageFileExtension)
            ? Path.GetExtension(asset.OriginalFileName ?? asset.SourceFileName ?? "sticker.png").TrimStart('.')
            : asset.ImageFileExtension.TrimStart('.');
        if (string.IsNullOrWhiteSpace(extension)) extension = "png";
        // Rejects extension characters that are not allowed in file names, such as path
        // separators, before the extension becomes part of a path.
        if (extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Invalid sticker image file extension.");
        string ImagesFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BriroLia", "StickerPackages");
        Directory.CreateDirectory(ImagesFolder);
        var path = Path.Combine(ImagesFolder, $"{asset.Id}.{extension}");
        // The resolved parent directory must equal the images folder itself (compared
        // case-insensitively), so an id and extension that resolve anywhere else are refused.
        if (!string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(path)),
                Path.GetFullPath(ImagesFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid sticker image file name.");
        // Without image data nothing is written, and the file already at this path is used;
        // GetFileFromPathAsync fails if there is none.
        if (!string.IsNullOrWhiteSpace(asset.ImageData))
            await File.WriteAllBytesAsync(path, Convert.FromBase64String(asset.ImageData));

        NormalizeCutLayers(asset.CutLayers);

        var file = await StorageFile.GetFileFromPathAsync(path);

        // A layer that already carries a path means the cut line is known, so automatic background
        // removal is turned off.
        bool hasPathLayer = asset.CutLayers.Any(
            layer => layer.Path is not null || !string.IsNullOrWhiteSpace(layer.PathData) || !string.IsNullOrWhiteSpace(layer.SvgPathData));
        StickerItem sticker = await CreateStickerAsync(
            file,
            asset.Id,
            asset.Name,
            PreferredMm(asset.PreferredPlacementWidth),
            PreferredMm(asset.PreferredPlacementHeight),
            autoRemoveBackground: !hasPathLayer);
        // For the cut path, the first cut layer's path comes first, then the asset path, then
        // whatever CreateStickerAsync produced.
        sticker.SvgPathData = FirstCutPath(asset) ?? asset.SvgPathData ?? sticker.SvgPathData;
        sticker.SourceFileName = asset.SourceFileName ?? asset.OriginalFileName ?? sticker.SourceFileName;
        sticker.SourceHash = asset.SourceHash ?? sticker.SourceHash;
        sticker.PreviewPngData = asset.PreviewPngData;
        ApplyStickerStyles(sticker, asset);
        // The thumbnail is regenerated only when the adjustments are not neutral: saturation or
        // contrast away from 1, brightness away from 0, or hue off by more than 0.5.
        if (Math.Abs(sticker.RasterAdjustSaturation - 1d) > 0.001 ||
            Math.Abs(sticker.RasterAdjustBrightness) > 0.001 ||
            Math.Abs(sticker.RasterAdjustContrast - 1d) > 0.001 ||
            Math.Abs(sticker.RasterAdjustHue) > 0.5)
            await GenerateThumbnailAsync(sticker);

        // An empty layer list in the asset keeps the layers that CreateStickerAsync created.
        if (asset.CutLayers.Count > 0)
        {
            sticker.CutLayers.Clear();
            sticker.CutLayers.AddRange(asset.CutLayers);
        }
        sticker.MergedOutlinePath = asset.MergedOutlinePath;
        if (sticker.MergeSingleOutline && sticker.MergedOutlinePath is { } mergedPath)
        {
            // Only the first imageTrace or svg layer receives the merged outline.
            var cutLayer = sticker.CutLayers.FirstOrDefault(
                l => l.Kind == "imageTrace" || l.Kind == "svg");
            if (cutLayer is not null)
            {
                cutLayer.MergeSingleOutline = true;
                cutLayer.MergedOutlinePath = mergedPath;
            }
        }
        return sticker;
    }

    /// <summary>
    /// Returns false when there are no placements or the picker is cancelled, and true once the
    /// file is written.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SaveTemplateAsync()
    {
        if (State.Placements.Count == 0)
            return false;

        var picker = new FileSavePicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeChoices.Add(T("Template.briroLiaTemplate", "BriroLia Template"), new List<string> { ".stixtpl" });
        picker.SuggestedFileName = _currentTemplateFile is not null
            ? Path.GetFileNameWithoutExtension(_currentTemplateFile.Name)
            : _currentSessionFile is not null
                ? Path.GetFileNameWithoutExtension(_currentSessionFile.Name)
                : T("App.untitled", "Untitled");

        var file = await picker.PickSaveFileAsync();
        if (file is null) return false;

        // Render image placeholders, then serialize the state.
        var placedIds = State.Placements.Select(p => p.StickerId).ToHashSet();
        var placeholderPath = new Dictionary<Guid, string>();
        string tempDir = Path.Combine(Path.GetTempPath(), "FenralinTemplatePreview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        foreach (var sticker in State.Stickers.Where(s => placedIds.Contains(s.Id) && s.IsRaster))
        {
            // Stickers without a known pixel size get a 512×512 placeholder.
            int w = sticker.PixelWidth > 0 ? sticker.PixelWidth : 512;
            int h = sticker.PixelHeight > 0 ? sticker.PixelHeight : 512;
            string? png = await RenderPlaceholderBase64Async(w, h);
            // If rendering fails, this sticker keeps its real image path during serialization.
            if (png is null) continue;
            string path = Path.Combine(tempDir, sticker.Id.ToString("N") + ".png");
            await File.WriteAllBytesAsync(path, Convert.FromBase64String(png));
            placeholderPath[sticker.Id] = path;
        }

        // Temporarily point placed image stickers (and all placements of each) at
        // their placeholder PNGs; serialize; then restore.
        var swappedStickers = new List<(StickerItem Sticker, string Path, bool Placeholder, bool CropRaster)>();
        // The original values are recorded before any change, so the finally block can restore
        // exactly what was overwritten.
        var swappedPlacements = new List<(PlacementItem Placement, string Path, bool CropRaster)>();
        foreach (var sticker in State.Stickers.Where(s => placeholderPath.ContainsKey(s.Id)))
        {
            swappedStickers.Add((sticker, sticker.FilePath, sticker.IsPlaceholder, sticker.CropRasterToCutLine));
            sticker.FilePath = placeholderPath[sticker.Id];
            sticker.IsPlaceholder = true;
            sticker.CropRasterToCutLine = true;
        }
        foreach (var placement in State.Placements.Where(p => placeholderPath.ContainsKey(p.StickerId)))
        {
            swappedPlacements.Add((placement, placement.FilePath, placement.CropRasterToCutLine));
            placement.FilePath = placeholderPath[placement.StickerId];
            placement.CropRasterToCutLine = true;
        }

        SessionDto dto;
        try
        {
            dto = await BuildSessionDtoAsync();
        }
        finally
        {
            // Restoring happens whether or not BuildSessionDtoAsync succeeded; the placeholder
            // files are no longer needed after serialization.
            foreach (var (s, p, ph, crop) in swappedStickers)
            {
                s.FilePath = p;
                s.IsPlaceholder = ph;
                s.CropRasterToCutLine = crop;
            }
            foreach (var (pl, p, crop) in swappedPlacements)
            {
                pl.FilePath = p;
                pl.CropRasterToCutLine = crop;
            }
            // A failed cleanup of the temporary folder is ignored so that it does not abort the
            // save.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }

        dto.IsTemplate = true;
        dto.LayoutLocked = true;
        // Duplicate sticker ids would make ToDictionary throw. A placement whose id matches no
        // sticker keeps its old id.
        var idMap = dto.Stickers.ToDictionary(s => s.Id, _ => Guid.NewGuid());
        foreach (var placement in dto.Placements)
            if (idMap.TryGetValue(placement.StickerID, out var fresh))
                placement.StickerID = fresh;
        // Slot numbers start at 1, so the names read "Image 1", "Image 2" and so on, in sticker
        // order.
        int i = 0;
        foreach (var stickerDto in dto.Stickers)
        {
            i++;
            stickerDto.Id = idMap[stickerDto.Id];
            // Every sticker in the saved data is marked as a placeholder png with its source hash
            // cleared, including stickers that were not swapped above.
            stickerDto.ImageFileExtension = "png";
            stickerDto.IsPlaceholder = true;
            stickerDto.CropRasterToCutLine = true;
            stickerDto.Name = L10n.Text("Template.placeholderName", "Image {slot}", ("slot", i));
            stickerDto.OriginalFileName = "placeholder.png";
            stickerDto.SourceFileName = "placeholder.png";
            stickerDto.SourceHash = null;
        }

        await FileIO.WriteTextAsync(file, JsonSerializer.Serialize(dto, JsonOptions()));
        RenderPlacements();
        // Later saves suggest this file's name first.
        _currentTemplateFile = file;
        AppPreferences.AddRecentDocument(file.Path);
        RebuildRecentMenu();
        State.JobStatus = L10n.Text("Template.savedTemplate", "Saved template {file}.", ("file", file.Name));

        return true;
    }

    /// <summary>
    /// Exports only the selected group, wrapped as a one-group library; with no selection or a
    /// cancelled picker, nothing is written.
    /// </summary>
    private async void ExportStickerLibrary_Click(object? sender, RoutedEventArgs _)
    {
        var group = State.SelectedLibraryGroup;
        if (group is null)
            return;

        var picker = new FileSavePicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeChoices.Add(T("Library.briroLiaLibrary", "BriroLia Library"), new List<string> { ".stixlib" });
        picker.SuggestedFileName = group.Name;

        var file = await picker.PickSaveFileAsync();
        if (file is null)
            return;

        var dto = new StickerLibraryDto
        {
            Groups = new List<StickerLibraryGroupDto>
            {
                new StickerLibraryGroupDto
                {
                    Name = group.Name,
                    Role = StickerGroupItem.RoleValue(group.Role),
                    Stickers = group.Stickers.Select(BuildStickerDto).ToList()
                }
            }
        };
        // Writing goes through AtomicFile rather than FileIO, unlike the template save.
        await AtomicFile.WriteAllTextAsync(file, JsonSerializer.Serialize(dto, JsonOptions()));
    }
}
