using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Models;
using BriroLia.NativeCore;
using Windows.Storage;
using Windows.Storage.Streams;
namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>Bakes the sticker's styling (fill, border, cut-line crop, raster adjustments) of a placement into a
    /// brand-new PNG and moves every affected placement onto the baked sticker.</summary>
    async Task ForkPlacementStickerAsync(PlacementItem placement)
    {
        var original = State.Stickers.FirstOrDefault(s => s.Id == placement.StickerId);
        if (original is null || !CanBakeStyling(placement, original)) return;
        var device = CanvasDevice.GetSharedDevice();
        var source = await LoadSourceImageAsync(device, original.FilePath);
        // A missing or undecodable source ends the bake quietly, with no undo snapshot pushed.
        if (source?.Image is not CanvasBitmap bitmap) return;
        using (bitmap)
        {
            var w = MmToDip(placement.WidthMm);
            var h = MmToDip(placement.HeightMm);
            var bakePlacement = new PrintRasterCore.Placement(w / 2, h / 2, w, h, 0,
                ResolveCutPathsCached(placement, false).Select(cut => cut.Data).ToList(),
                placement.CropRasterToCutLine && original.HasCutPath ? RasterCropPaths(placement, w, h) : null,
                original.BackgroundFillColorHex,
                original.BorderWidthMm switch { > 0 => MmToDip(original.BorderWidthMm), _ => 0 },
                original.BorderColorHex,
                original.BorderAlignment,
                ArtFraming(placement),
                new PrintRasterCore.Adjustments(
                    original.RasterAdjustSaturation, original.RasterAdjustBrightness,
                    original.RasterAdjustContrast, original.RasterAdjustHue),
                0, 0,
                original.BorderBleed);
            // The region can reach past the w-by-h artwork box when an outer border or bleed is
            // drawn, which is why sizes and outlines below are taken from it and not from the
            // placement.
            var region = BakeStylingCore.Region(device, bakePlacement, bitmap.Bounds.Width, bitmap.Bounds.Height);
            // The DPI comes from the bitmap's own pixel-to-DIP ratio, so the bake keeps the
            // source's pixel density.
            var dpi = BakeStylingCore.Dpi(
                bakePlacement,
                bitmap.SizeInPixels.Width, bitmap.Bounds.Width, bitmap.Bounds.Height, region);
            var output = ProcessedOutputPath(original);
            int width; int height;
            using (CanvasRenderTarget target = BakeStylingCore.Render(device, bakePlacement, bitmap, region, dpi))
            {
                // The file is written before the undo snapshot, so a failed save leaves the state
                // unchanged.
                await target.SaveAsync(output, CanvasBitmapFileFormat.Png);
                width = (int)target.SizeInPixels.Width;
                height = (int)target.SizeInPixels.Height;
            }
            // The cut layers were drawn in the old w-by-h box as well, so each is remapped into the
            // baked region's coordinates like the outlines below.
            CutLayerDto RemapCutLayer(CutLayerDto layer)
            {
                var copy = CloneCutLayer(layer);
                copy.Path = layer.Path is { } path ? BakeStylingCore.RemapPath(path, w, h, region) : null;
                copy.MergedOutlinePath = layer.MergedOutlinePath is { } merged ? BakeStylingCore.RemapPath(merged, w, h, region) : null;
                return copy;
            }
            // ForkPlacementSticker runs after PushUndoSnapshot so the fork is undoable
            PushUndoSnapshot();
            // When every placement on this sticker is the one being baked, the original is
            // replaced in place; otherwise a separate sticker is forked so other sticker copies
            // keep the unbaked art.
            var forked = State.Placements.Where(p => p.StickerId == original.Id).All(p => p == placement)
                ? original   // the rebake targets the only placement on this source: refresh it in place, one library entry
                : ForkPlacementSticker(placement, original);
            // CloneStickerWith copies RasterAdjust* as-is, so it would double-apply the adjustments the bake just shipped
            var updated = CloneStickerWith(forked, output, DisplayMetrics.DipToMm(region.Width),
                DisplayMetrics.DipToMm(region.Height), forked.CutLayers.Select(RemapCutLayer).ToList(), Path.GetFileName(output),
                Sha256Hex(await File.ReadAllBytesAsync(output)), width, height);
            // The outlines were drawn in the old w-by-h box, so they are remapped into the baked
            // region's coordinates; null stays null.
            updated.MergedOutlinePath = forked.MergedOutlinePath is { } merged
                ? BakeStylingCore.RemapPath(merged, w, h, region)
                : null;
            updated.UnifiedOutlinePath = forked.UnifiedOutlinePath is { } unified
                ? BakeStylingCore.RemapPath(unified, w, h, region)
                : null;
            // These are the neutral values: saturation and contrast of 1, brightness and hue of 0.
            updated.RasterAdjustSaturation = 1;
            updated.RasterAdjustBrightness = 0;
            updated.RasterAdjustContrast = 1;
            updated.RasterAdjustHue = 0;
            // Fill, border and crop are now part of the PNG, so they are cleared to keep them from
            // being drawn a second time.
            updated.BackgroundFillColorHex = null;
            updated.BorderWidthMm = 0;
            updated.CropRasterToCutLine = false;
            ReplaceSticker(forked, updated);
            // shift each placement so the baked region's center lands where the old artwork's center was
            var compensation = new Vector2(
                (float)(region.X + region.Width / 2 - w / 2),
                (float)(region.Y + region.Height / 2 - h / 2));
            // Only placements that now point at the updated sticker are moved.
            foreach (var p in State.Placements.Where(p => p.StickerId == updated.Id))
            {
                // The compensation is measured in the sticker's unrotated frame, so it is rotated
                // by each placement's angle before being added to its layout position.
                var delta = Vector2.Transform(compensation,
                    Matrix3x2.CreateRotation((float)(p.RotationDegrees * Math.PI / 180)));
                p.X += delta.X;
                p.Y += delta.Y;
                p.WidthMm = updated.WidthMm;
                p.HeightMm = updated.HeightMm;
                p.RasterScale = 1; p.RasterScaleY = 1; p.RasterOffsetX = 0; p.RasterOffsetY = 0;
                p.RasterRotationDegrees = 0; p.RasterStretch = false;   // these drove the pre-bake image transform
                p.FilePath = updated.FilePath;
                p.SvgPathData = updated.SvgPathData;
                p.CropRasterToCutLine = false;
                p.MergedOutlinePath = updated.MergedOutlinePath;
                p.UnifiedOutlinePath = updated.UnifiedOutlinePath;
                p.CutLayers.Clear();
                p.CutLayers.AddRange(updated.CutLayers);
                // The cached cut paths were built from the old geometry and would be stale after
                // this.
                RemoveCutPathCaches(p.Id);
            }
            State.RefreshSelectedCutLayers();
            State.NotifyPlacementEdited();
            SaveAutoLibrary();
            RenderPlacements();
        }
    }

    /// <summary>Decodes base64 image data into a BitmapImage.</summary>
    static async Task<BitmapImage> BitmapFromBase64Async(string value)
    {
        var bytes = Convert.FromBase64String(value);
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // The stream has to be rewound after writing, or the decoder would start reading at the
        // end.
        stream.Seek(0);
        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        return image;
    }

    /// <summary>Reads a bulk image as base64 with its lowercase extension; non-SVG files go through
    /// NormalizeImportedImagePathAsync first. Returns null when anything fails.</summary>
    private async Task<(string Base64, string Extension, byte[] Bytes)?> EncodeBulkImageAsync(BulkImage image)
    {
        try
        {
            var path = image.Path;
            if (!image.IsSvg)
                path = await NormalizeImportedImagePathAsync(await StorageFile.GetFileFromPathAsync(path)) ?? path;
            var bytes = await File.ReadAllBytesAsync(path);
            return (Convert.ToBase64String(bytes), Path.GetExtension(path).TrimStart('.').ToLowerInvariant(), bytes);
        }
        catch
        {
            return null;
        }
    }
}
