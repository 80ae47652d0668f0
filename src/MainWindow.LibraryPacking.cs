/*
 * Packs the sticker library onto the sheet and also shrinks oversized imported raster images.
 * PackLibraryAsync picks candidate stickers, orders their placements by area, sends them as JSON
 * to RunPackCoreAsync, and reads the returned positions back onto those placements. It then
 * replaces State.Placements with the placed ones, recording an undo snapshot first. Across
 * unshuffled runs, _autoPackedStickerIds records which stickers have already been tried, so
 * repeated packs move through the library. SortedVerticesForShelfPack and ShelfPackFits decide
 * when that record is reset. NormalizeImportedImagePathAsync works on its own and rewrites large
 * images to a downscaled PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;
using BriroLia.Device;
using BriroLia.Models;
using Microsoft.UI.Xaml;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    private async void PackLibraryAsync(bool shuffle)
    {
        // A pack already in progress or an empty library makes the call return without any change.
        if (State.IsPacking || State.Stickers.Count == 0) return;

        List<StickerItem> allStickers = State.Stickers.ToList();
        List<StickerItem> stickers;
        if (shuffle)
        {
            // Sorting by a fresh random key per sticker gives a random order on each call.
            stickers = [.. allStickers.OrderBy(_ => Random.Shared.Next())];
        }
        else
        {
            // Unshuffled packs skip stickers that earlier runs already tried, so repeated calls
            // cycle through the library. Once every sticker is excluded, the whole library is used
            // again.
            stickers = allStickers.Where(s => !_autoPackedStickerIds.Contains(s.Id)).ToList();
            if (stickers.Count == 0)
            {
                stickers = allStickers;
            }
        }
        List<StickerItem> packCandidates = stickers.Take(LibraryPackCandidateLimit).ToList();
        IEnumerable<PlacementItem> previewPlacements = packCandidates.Select(CreatePackedPlacement);
        // Largest area goes first, for example a 50×40 mm placement (2000) before a 30×30 mm one
        // (900), and the packer receives the items in this order.
        List<PlacementItem> orderedPlacements = previewPlacements
            .OrderByDescending(placement => placement.WidthMm * placement.HeightMm)
            .ToList();
        // The packer's request (SheetPackerCore); CreatePackedPlacement has already capped each
        // sticker at PackMaxStickerSizeMm.
        object requestObject = new
        {
            sheetWidthPt = SheetView.Width,
            sheetHeightPt = SheetView.Height,
            gapPt = MmToDip(State.StickerGapMm),
            marginPt = MmToDip(State.SafetyMarginMm),
            allowsRotation = State.PackAllowsRotation,
            items = orderedPlacements.Select(ToPackItem).ToList()
        };

        string input = JsonSerializer.Serialize(requestObject);
        string output = await RunPackCoreAsync(input);
        // Empty or whitespace output ends the call with no state change and no undo entry.
        if (string.IsNullOrWhiteSpace(output)) return;

        Dictionary<Guid, StickerItem> stickerById = allStickers.ToDictionary(s => s.Id);
        // Both lookups use ToDictionary, which throws on duplicate keys, so sticker and placement
        // ids must be unique.
        Dictionary<Guid, PlacementItem> placementById = orderedPlacements.ToDictionary(p => p.Id);
        List<PlacementItem> packed = [];
        using var doc = JsonDocument.Parse(output);
        // The root must be a JSON array with one element per placed item, and candidates left out
        // of the output are not placed.
        foreach (JsonElement item in doc.RootElement.EnumerateArray())
        {
            PlacementItem? placement = null;
            if (item.TryGetProperty("placementID", out JsonElement placementIdElement))
            {
                Guid placementId = placementIdElement.GetGuid();
                placementById.TryGetValue(placementId, out placement);
            }

            // When placementID is absent or unknown, the code matches by stickerID and takes the
            // first candidate placement for that sticker. If stickerID is also absent, GetProperty
            // throws.
            if (placement == null)
            {
                Guid legacyStickerId = item.GetProperty("stickerID").GetGuid();
                placement = orderedPlacements.FirstOrDefault(p => p.StickerId == legacyStickerId);
            }

            if (placement != null)
            {
                // The packer reports the top-left of the outline's box plus that corner's offset
                // from the centre; subtracting the offset gives the placement's centre.
                placement.X = item.GetProperty("originX").GetDouble() - item.GetProperty("relativeX").GetDouble();
                // For example, originX 100 with relativeX -25 gives X 125.
                placement.Y = item.GetProperty("originY").GetDouble() - item.GetProperty("relativeY").GetDouble();
                placement.RotationDegrees = NormalizeSignedDeg(item.GetProperty("rotationDeg").GetDouble());
                packed.Add(placement);
            }
        }

        // When nothing is placed in an unshuffled run, the whole batch is marked as tried so the
        // next call moves on. Once every sticker is marked, the record is cleared and the cycle
        // starts over.
        if (packed.Count == 0)
        {
            if (!shuffle)
            {
                foreach (StickerItem sticker in packCandidates) _autoPackedStickerIds.Add(sticker.Id);
                if (allStickers.All(s => _autoPackedStickerIds.Contains(s.Id))) _autoPackedStickerIds.Clear();
            }
            return;
        }

        // The snapshot is taken before any placement or sticker changes, so undo restores the
        // previous layout and crop flags.
        PushUndoSnapshot();
        if (AppPreferences.DefaultCropRasterToCutLine)
        {
            foreach (var placement in packed)
            {
                placement.CropRasterToCutLine = true;
                if (stickerById.TryGetValue(placement.StickerId, out StickerItem? sticker))
                {
                    sticker.CropRasterToCutLine = true;
                }
            }
        }
        // Existing placements are replaced, not merged with the new ones.
        State.Placements.Clear();
        foreach (PlacementItem placement in packed) State.Placements.Add(placement);
        var newStickers = packed.Select(p => p.StickerId).Distinct().Select(id => stickerById[id]);
        foreach (StickerItem newSticker in newStickers)
        {
            ApplyDefaultSingleOutlineAsync(newSticker);
        }
        // Selection is cleared because it may refer to placements that were just removed.
        State.SelectedPlacement = null;
        State.SelectedPlacementIds.Clear();
        if (!shuffle)
        {
            double safetyMargin = MmToDip(State.SafetyMarginMm);
            double gapPt = MmToDip(State.StickerGapMm);
            // The bin is the sheet minus the margin on each side, so a 600 DIP sheet with a 10 DIP
            // margin gives 580.
            double binW = SheetView.Width - 2 * safetyMargin;
            double binH = SheetView.Height - 2 * safetyMargin;
            foreach (PlacementItem placed in packed) _autoPackedStickerIds.Add(placed.StickerId);
            bool anyFits = stickers.Any(s => ShelfPackFits(SortedVerticesForShelfPack(s), gapPt, binW, binH));
            // If no sticker from this round would fit even alone on an empty sheet, the record is
            // reset instead of leaving those stickers excluded.
            if (!anyFits) _autoPackedStickerIds.Clear();
        }
        RenderPlacements();
    }

    /// <summary>
    /// The corners of a sticker's cut box at its packed size (DIP), top row first, for the shelf
    /// check below.
    /// </summary>
    private List<NativeCore.Pt> SortedVerticesForShelfPack(StickerItem sticker)
    {
        // This reuses CreatePackedPlacement so the size checked here matches the size that was
        // packed.
        PlacementItem placement = CreatePackedPlacement(sticker);
        double width = MmToDip(placement.WidthMm);
        double height = MmToDip(placement.HeightMm);
        // When CutBoundsLocalPt returns null, the full placement box is used.
        var (x, y, w, h) = CutBoundsLocalPt(placement, width, height) ?? (0.0, 0.0, width, height);
        return new List<NativeCore.Pt> { new(x, y), new(x + w, y), new(x, y + h), new(x + w, y + h) }
            .OrderBy(point => point.Y).ThenBy(point => point.X).ToList();
    }

    /// <summary>
    /// Whether the outline's box fits an empty bin by the rule the core's rectangle packer applies:
    /// each side plus one gap within the bin, turned a quarter when rotation is allowed.
    /// </summary>
    private bool ShelfPackFits(IReadOnlyList<NativeCore.Pt> vertices, double gap, double binW, double binH)
    {
        if (vertices.Count == 0) return false;
        // For example, X values from 10 to 60 with a gap of 4 give a width of 54.
        double width = vertices.Max(point => point.X) - vertices.Min(point => point.X) + gap;
        double height = vertices.Max(point => point.Y) - vertices.Min(point => point.Y) + gap;
        // For example, a 54×30 box in a 40×60 bin fails upright (54 > 40) but fits turned when
        // rotation is allowed.
        return (width <= binW && height <= binH) ||
               (State.PackAllowsRotation && height <= binW && width <= binH);
    }

    private static async Task<string?> NormalizeImportedImagePathAsync(StorageFile file)
    {
        // SVG files are returned unchanged without being decoded.
        if (Path.GetExtension(file.Path).ToLowerInvariant() == ".svg")
        {
            return file.Path;
        }
        await using Stream stream = await file.OpenStreamForReadAsync();
        Windows.Graphics.Imaging.BitmapDecoder decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
        bool oversized = decoder.PixelWidth > 2400 || decoder.PixelHeight > 4200;
        // Only rasters wider than 2400 or taller than 4200 pixels are rewritten.
        if (!oversized)
        {
            return file.Path;
        }

        // The scale fits the image within 1200×2100 and keeps its aspect ratio. For example,
        // 4800×3000 gives min(0.25, 0.7) = 0.25, which is 1200×750.
        double scale = Math.Min(1200d / decoder.PixelWidth, 2100d / decoder.PixelHeight);
        // Clamping to 1 stops an extreme aspect ratio from rounding a side down to zero pixels.
        uint width = Math.Max(1u, (uint)Math.Round(decoder.PixelWidth * scale));
        uint height = Math.Max(1u, (uint)Math.Round(decoder.PixelHeight * scale));
        Windows.Graphics.Imaging.BitmapTransform transform = new()
        {
            ScaledWidth = width,
            ScaledHeight = height,
            InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant
        };
        // Pixels are decoded as premultiplied BGRA8 with EXIF orientation applied and colours
        // converted to sRGB.
        Windows.Graphics.Imaging.PixelDataProvider pixels = await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            transform,
            Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb);
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "ImportedAssets");
        Directory.CreateDirectory(folder);
        // A new GUID name is used on each import, so earlier imported assets are never
        // overwritten.
        string path = Path.Combine(folder, $"{Guid.NewGuid():N}.png");
        // An empty file is written first so that GetFileFromPathAsync can resolve the path.
        await File.WriteAllBytesAsync(path, Array.Empty<byte>());
        Windows.Storage.StorageFile tempFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        using Windows.Storage.Streams.IRandomAccessStream output = await tempFile.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
        Windows.Graphics.Imaging.BitmapEncoder encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, output);
        // A 90 or 270 degree EXIF orientation swaps the sides of the decoded pixel buffer.
        bool orientationSwapsSides = decoder.OrientedPixelWidth != decoder.PixelWidth;
        // The PNG records 300 DPI on both axes.
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            orientationSwapsSides ? height : width,
            orientationSwapsSides ? width : height,
            300,
            300,
            pixels.DetachPixelData());
        await encoder.FlushAsync();
        // The caller receives the new PNG path in place of the original file's path.
        return path;
    }
}
