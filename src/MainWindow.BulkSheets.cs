/*
 * Produces printable sticker sheets from a folder of images, and bakes single stickers into PNGs
 * clipped to their cut line. ListBulkImages collects the folder's images in
 * BulkPlannerCore.NaturalSorted order, and both sheet builders consume that list.
 * BuildBulkTemplateSheetsAsync fills the placeholder slots of deep-copied template documents
 * according to BulkPlannerCore's plan. BuildBulkAutoLayoutSheetsAsync creates a sticker per image
 * and packs placements through the native packer in PackBulkSheetAsync, and BulkAutoLayoutSheet
 * turns each packed set into a document. BulkEmbeddedImageAsync supplies the embedded image data
 * and the source bytes that are hashed for each asset. ResolveStickerCutJson yields the cut JSON
 * that CropToPngAsync masks artwork with, and CloneStickerWith and ReplaceSticker swap a rebuilt
 * sticker into every State collection that holds the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Svg;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Models;
using BriroLia.NativeCore;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using UiColors = Microsoft.UI.Colors;
using UiRect = Windows.Foundation.Rect;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    // Cut the processed artwork at the same insets the preview and printer use.
    private string ResolveStickerCutJson(StickerItem sticker)
    {
        // Prefers the visible, path-bearing layer whose Id matches the selected cut layer. If that
        // layer is hidden, has no path or belongs to another sticker, the first visible layer with
        // a path is used instead.
        var cutLayer = sticker.CutLayers.FirstOrDefault(l => l.Visible && l.Path != null && l.Id == State.SelectedCutLayer?.Id)
            ?? sticker.CutLayers.FirstOrDefault(l => l.Visible && l.Path != null);
        // With no visible layer carrying a path, the result is null and callers get no cut.
        if (cutLayer?.Path is not { } raw) return null;
        // Rounding and insetting work on the effective layer's path, not the raw one. The
        // effective layer may still lack a path, which also yields null.
        var cut = CutSvgBuilder.EffectiveCutLayer(cutLayer);
        if (cut.Path is not { } path) return null;

        // The first placement of this sticker supplies the size in mm that the core uses to round
        // and offset the path. Without a placement, the sticker's own size is used.
        var placement = State.Placements.FirstOrDefault(p => p.StickerId == sticker.Id);
        var width = placement?.WidthMm ?? sticker.WidthMm;
        var height = placement?.HeightMm ?? sticker.HeightMm;

        var json = path;
        // A corner radius within 0.001 mm of zero counts as none. If the core cannot round the
        // path (null), the unrounded path is kept.
        if (Math.Abs(cut.CornerRadiusMM) > 0.001)
            json = RoundCutPathViaCore(json, cut.CornerRadiusMM, width, height) ?? json;
        // A layer's own CutMarginMM overrides the sheet-wide margin, but only when it is non-null,
        // so an explicit 0 on the layer still wins.
        var inset = cut.CutMarginMM ?? State.CutMarginMm;
        // When the inset is near zero or the core offset fails, the rounded (or raw) path is
        // returned unchanged. For example, a radius of 0 and a margin of 1.5 mm apply only the
        // offset.
        if (Math.Abs(inset) > 0.001 && OffsetCutPathViaCore(json, inset, width, height) is { } insetPath)
            return insetPath.GetRawText();
        return json.GetRawText();
    }

    // Bake one processed PNG: bitmap content inside the sticker's cut line, transparent outside.
    private static async Task<bool> CropToPngAsync(string sourcePath, string outputPath, string cutJson)
    {
        // Every resource below is created on this shared device, which the method does not
        // dispose.
        var device = CanvasDevice.GetSharedDevice();
        // Any load failure returns false before anything is written to outputPath.
        if (await LoadSourceImageAsync(device, sourcePath) is not (var image, var width, var height)) return false;
        using var sourceImage = image;

        // cutJson must be valid JSON: a null or malformed string throws here, before the try block
        // and before any rendering.
        var pathData = MacCutPathToSvg(JsonSerializer.Deserialize<JsonElement>(cutJson));
        // At 96 DPI one DIP equals one pixel, so the output PNG matches the source's pixel size
        // exactly.
        using var target = new CanvasRenderTarget(device, width, height, 96);
        ICanvasImage content = image;
        CanvasRenderTarget mask = null;
        try
        {
            // When the cut converts to empty path data, content stays the source image and the
            // artwork is copied unmasked.
            if (!string.IsNullOrEmpty(pathData))
            {
                // The cut line is filled opaque into a mask; only artwork inside it is kept. The cut
                // path is in the sticker's 0..1 box, so the unit viewBox is stretched over the image.
                var markup = $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 1 1\" preserveAspectRatio=\"none\">" +
                             $"<path d=\"{SecurityElement.Escape(pathData)}\" fill=\"#000000\"/></svg>";
                // The mask starts transparent, so its alpha is 0 everywhere outside the filled
                // path. AlphaMaskEffect multiplies the source by that alpha, which keeps only
                // pixels inside the cut.
                using var maskSvg = CanvasSvgDocument.LoadFromXml(device, markup);
                mask = new CanvasRenderTarget(device, width, height, 96);
                using (var maskSession = mask.CreateDrawingSession())
                {
                    maskSession.Clear(UiColors.Transparent);
                    maskSession.DrawSvg(maskSvg, new Size(width, height));
                }
                content = new AlphaMaskEffect { Source = image, AlphaMask = mask };
            }

            // The target is cleared to transparent so masked-out areas stay alpha 0 in the saved
            // PNG.
            using (var ds = target.CreateDrawingSession())
            {
                ds.Clear(UiColors.Transparent);
                ds.DrawImage(content);
            }
        }
        finally
        {
            // Only the effect created here is disposed here; the source image is released when the method ends.
            if (!ReferenceEquals(content, image)) (content as IDisposable)?.Dispose();
            // The mask can be disposed here because the effect only reads it while drawing into
            // target, which has already happened.
            mask?.Dispose();
        }

        // Saving happens after the finally block; the pixels already live in target, so disposing
        // the effect and mask does not affect them.
        await target.SaveAsync(outputPath, CanvasBitmapFileFormat.Png);
        return true;
    }

    // Svg sources have no pixel grid, so they are rasterised at print density.
    private static async Task<(ICanvasImage Image, int PixelWidth, int PixelHeight)?> LoadSourceImageAsync(CanvasDevice device, string sourcePath)
    {
        // An SVG's physical size in mm is converted to inches with MmPerInch, then multiplied by
        // 300 to get pixels.
        const double DotsPerInch = 300; // print artwork density
        const double SvgMaxEdge = 6000; // guards extreme SVG intrinsic sizes
        const double SvgFallbackEdge = 320;

        try
        {
            // Raster files load as bitmaps and report their own pixel size, with no scaling
            // applied.
            if (!IsSvg(sourcePath))
            {
                var bitmap = await CanvasBitmap.LoadAsync(device, sourcePath);
                return (bitmap, (int)bitmap.SizeInPixels.Width, (int)bitmap.SizeInPixels.Height);
            }

            var markup = await File.ReadAllTextAsync(sourcePath);
            // The SVG document is disposed on return, but the pixels rendered from it survive in
            // the returned render target. The caller owns that target; CropToPngAsync disposes it
            // through sourceImage.
            using var svg = CanvasSvgDocument.LoadFromXml(device, markup);
            // Only the sizes read back are used. Each axis that is not above zero falls back to
            // 320 pixels on its own, so an SVG with only a width still gets a 320-pixel height.
            TryReadSvgPhysicalSizeMM(markup, out var widthMm, out var heightMm);
            double width = widthMm > 0 ? widthMm / MmPerInch * DotsPerInch : SvgFallbackEdge;
            double height = heightMm > 0 ? heightMm / MmPerInch * DotsPerInch : SvgFallbackEdge;
            // The scale factor only shrinks, and both axes shrink together. For example, 12000 by
            // 3000 pixels gives min(1, 0.5, 2) = 0.5, so the SVG renders at 6000 by 1500.
            double scale = Math.Min(1, Math.Min(SvgMaxEdge / width, SvgMaxEdge / height));
            // Rounding up and a floor of 2 pixels keep the render target from being zero-sized for
            // tiny SVGs.
            int pixelWidth = Math.Max(2, (int)Math.Ceiling(width * scale));
            int pixelHeight = Math.Max(2, (int)Math.Ceiling(height * scale));

            var pixels = new CanvasRenderTarget(device, pixelWidth, pixelHeight, 96);
            using (var ds = pixels.CreateDrawingSession())
            {
                ds.Clear(UiColors.Transparent);
                ds.DrawSvg(svg, new Size(pixelWidth, pixelHeight));
            }
            return (pixels, pixelWidth, pixelHeight);
        }
        catch
        {
            // Unreadable files, bad markup and device errors all collapse to null, which callers
            // treat as "cannot load".
            return null;
        }
    }

    /// <summary>
    /// Copies each listed property into a new layer. A property added to CutLayerDto is not carried
    /// over unless it is added here too.
    /// </summary>
    private static CutLayerDto CloneCutLayer(CutLayerDto layer) => new()
    {
        Id = layer.Id,
        Name = layer.Name,
        Kind = layer.Kind,
        Visible = layer.Visible,
        PathData = layer.PathData,
        SvgPathData = layer.SvgPathData,
        Path = layer.Path,
        PerfCut = layer.PerfCut,
        DieCut = layer.DieCut,
        CutMarginMM = layer.CutMarginMM,
        AppliesCutMargin = layer.AppliesCutMargin,
        CornerRadiusMM = layer.CornerRadiusMM,
        MergeSingleOutline = layer.MergeSingleOutline,
        MergedOutlinePath = layer.MergedOutlinePath,
    };

    /// <summary>
    /// Keeps the source's Id, so placements that reference the sticker by StickerId still resolve
    /// after ReplaceSticker swaps it in. Each optional argument left null falls back to the
    /// source's value, and the thumbnail is rebuilt from the new file path.
    /// </summary>
    private StickerItem CloneStickerWith(StickerItem source, string filePath, double widthMm, double heightMm, List<CutLayerDto> layers, string? sourceFileName = null, string? sourceHash = null, int? pixelWidth = null, int? pixelHeight = null)
    {
        var sticker = new StickerItem
        {
            Id = source.Id,
            Name = source.Name,
            FilePath = filePath,
            Thumbnail = CreateImageSource(filePath),
            WidthMm = widthMm,
            HeightMm = heightMm,
            PixelWidth = pixelWidth ?? source.PixelWidth,
            PixelHeight = pixelHeight ?? source.PixelHeight,
            SourceFileName = sourceFileName ?? source.SourceFileName ?? Path.GetFileName(filePath),
            SourceHash = sourceHash ?? source.SourceHash,
            PreviewPngData = source.PreviewPngData,
            MergeSingleOutline = source.MergeSingleOutline,
            MergedOutlinePath = source.MergedOutlinePath,
            UnifiedOutline = source.UnifiedOutline,
            UnifiedOutlinePath = source.UnifiedOutlinePath,
            CropRasterToCutLine = source.CropRasterToCutLine,
            RasterAdjustSaturation = source.RasterAdjustSaturation,
            RasterAdjustBrightness = source.RasterAdjustBrightness,
            RasterAdjustContrast = source.RasterAdjustContrast,
            RasterAdjustHue = source.RasterAdjustHue,
            BorderWidthMm = source.BorderWidthMm,
            BorderColorHex = source.BorderColorHex,
            BorderAlignment = source.BorderAlignment,
            BorderBleed = source.BorderBleed,
            BackgroundFillColorHex = source.BackgroundFillColorHex,
        };
        // The given layer objects are added as they are, not cloned, so they are shared with
        // whatever list the caller built them in.
        sticker.CutLayers.AddRange(layers);
        // SvgPathData follows the first visible cut path among the new layers and keeps the
        // source's value only when none has one.
        sticker.SvgPathData = FirstVisibleCutPath(sticker) ?? source.SvgPathData;
        return sticker;
    }

    /// <summary>
    /// Swaps the old instance for the new one in State.Stickers, in every library group and in the
    /// selection. IndexOf finds only the first match in each list, so a second occurrence in the
    /// same list would stay.
    /// </summary>
    private void ReplaceSticker(StickerItem oldSticker, StickerItem updated)
    {
        int index = State.Stickers.IndexOf(oldSticker);
        if (index >= 0)
            State.Stickers[index] = updated;

        foreach (var group in State.LibraryGroups)
        {
            int groupIndex = group.Stickers.IndexOf(oldSticker);
            if (groupIndex >= 0)
                group.Stickers[groupIndex] = updated;
        }

        if (ReferenceEquals(State.SelectedSticker, oldSticker))
            State.SelectedSticker = updated;
    }

    private static bool IsSvg(string path) =>
        Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase);

    private static string ProcessedOutputPath(StickerItem sticker)
    {
        // Creates the folder on every call, which does nothing when it already exists.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BriroLia", "Processed");
        Directory.CreateDirectory(folder);
        // A fresh GUID follows the sticker Id, so each bake writes a new file rather than
        // overwriting an earlier bake of the same sticker.
        return Path.Combine(folder, $"{sticker.Id:N}-{Guid.NewGuid():N}.png");
    }

    // Baking allocates a processed PNG, so it only pays off when styling, a cut-line
    // crop or framing would otherwise be dropped.
    private static bool CanBakeStyling(PlacementItem placement, StickerItem sticker)
    {
        // A sticker whose file is gone is never baked, since there is nothing to render.
        if (!File.Exists(sticker.FilePath)) return false;
        // Any non-identity colour adjustment, a background fill or a border wider than zero counts
        // as styling worth baking.
        var styled = !new PrintRasterCore.Adjustments(
            sticker.RasterAdjustSaturation, sticker.RasterAdjustBrightness,
            sticker.RasterAdjustContrast, sticker.RasterAdjustHue).IsIdentity
            || sticker.BackgroundFillColorHex != null
            || sticker.BorderWidthMm > 0;
        // Cropping to the cut line only counts when the sticker has a cut path; otherwise any
        // non-identity framing alone triggers a bake.
        return styled || (placement.CropRasterToCutLine && sticker.HasCutPath)
            || !HasIdentityFraming(placement);
    }

    // Each axis is tested alone: a uniform-only check would wrongly bake
    // stretch-fill placements where the two axes have diverged.
    private static bool HasIdentityFraming(PlacementItem p) =>
        Math.Abs(p.RasterScale - 1.0) < 0.0001 && Math.Abs(p.RasterScaleY - 1.0) < 0.0001 &&
        Math.Abs(p.RasterOffsetX) < 0.0001 && Math.Abs(p.RasterOffsetY) < 0.0001 &&
        Math.Abs(p.RasterRotationDegrees) < 0.0001 && p.RasterStretch == false;

    /// <summary>
    /// Sizes are compared within 0.01, but the raster scale, offset, rotation and stretch values
    /// must match exactly, so any tiny difference counts as different framing.
    /// </summary>
    private static bool SameFraming(PlacementItem a, PlacementItem b) =>
        Math.Abs(a.WidthMm - b.WidthMm) < 0.01 && Math.Abs(a.HeightMm - b.HeightMm) < 0.01 &&
        a.RasterScale == b.RasterScale && a.RasterScaleY == b.RasterScaleY &&
        a.RasterOffsetX == b.RasterOffsetX && a.RasterOffsetY == b.RasterOffsetY &&
        a.RasterRotationDegrees == b.RasterRotationDegrees && a.RasterStretch == b.RasterStretch;

    // Baking styling is ForkPlacementStickerAsync's job (BakeStylingCore): it renders the
    // placement's fill, border, crop and adjustments into a new PNG and moves the placement onto it.
    private Task BakeStylingAsync(PlacementItem placement) => ForkPlacementStickerAsync(placement);

    private List<BulkImage> ListBulkImages(string folder, List<string> unreadable)
    {
        var found = new List<BulkImage>();
        // Only the folder's top level is enumerated; subfolders are not searched.
        foreach (var entry in Directory.EnumerateFiles(folder))
        {
            var name = Path.GetFileName(entry);
            var ext = Path.GetExtension(entry);
            // Dot-prefixed names, extensions outside BulkImageExtensions and files with the Hidden
            // attribute are skipped silently and never reported as unreadable.
            if (name.StartsWith('.') || !BulkImageExtensions.Contains(ext)) continue;
            if ((File.GetAttributes(entry) & System.IO.FileAttributes.Hidden) != 0) continue;

            if (ext.Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                // An SVG without a readable physical size is still listed, with zero size.
                double width = 0, height = 0;
                try { TryReadSvgPhysicalSizeMM(File.ReadAllText(entry), out width, out height); }
                catch { /* classified by extension alone */ }
                // SVG entries carry their size in mm; a failed size read leaves both at zero, and
                // BuildBulkAutoLayoutSheetsAsync then derives a size itself. An SVG is never added
                // to the unreadable list.
                found.Add(new BulkImage(entry, width, height, true));
                continue;
            }

            try
            {
                // Blocks the calling thread until each raster's file handle and size are read.
                var file = StorageFile.GetFileFromPathAsync(entry).GetAwaiter().GetResult();
                var (width, height, pixelW, pixelH) = ReadRasterSizeAsync(file).GetAwaiter().GetResult();
                // Raster entries carry their pixel size. A raster whose size reads as zero, or
                // that throws, is reported by name through unreadable instead of being listed.
                if (pixelW > 0 && pixelH > 0)
                    found.Add(new BulkImage(entry, pixelW, pixelH, false));
                else
                    unreadable.Add(name);
            }
            catch
            {
                unreadable.Add(name);
            }
        }

        // Ranks each name by its position in BulkPlannerCore.NaturalSorted's result, then orders
        // the found images by that rank. File names within one folder are distinct, so
        // ToDictionary sees no duplicate keys.
        var order = BulkPlannerCore
            .NaturalSorted(found.Select(f => f.Name).ToList())
            .Select((name, i) => (name, i))
            .ToDictionary(x => x.name, x => x.i, StringComparer.Ordinal);
        return found.OrderBy(f => order.GetValueOrDefault(f.Name)).ToList();
    }

    /// <summary>
    /// Returns the embedded data as base64, its extension and the source file's own bytes. Callers
    /// hash those source bytes, so SourceHash identifies the original file even when the embedded
    /// data is a re-encoded PNG.
    /// </summary>
    private static async Task<(string Data, string Ext, byte[] Bytes)?> BulkEmbeddedImageAsync(BulkImage image)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(image.Path);

            string ext;
            string data;
            if (image.IsSvg)
            {
                ext = "svg";
                // An SVG is embedded byte for byte.
                data = Convert.ToBase64String(bytes);
            }
            else
            {
                // Rasters embed as PNG, whatever format the source file uses.
                using var input = new MemoryStream(bytes).AsRandomAccessStream();
                // Decoding to premultiplied BGRA8 with EXIF orientation applied and colour
                // management to sRGB makes the embedded PNG upright and in sRGB.
                var decoder = await BitmapDecoder.CreateAsync(input);
                using var pixels = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    new BitmapTransform(), ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.ColorManageToSRgb);
                using var output = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
                encoder.SetSoftwareBitmap(pixels);
                await encoder.FlushAsync();
                using var png = new MemoryStream();
                // The encoder leaves the stream's position at its end, so the PNG is read back
                // from offset 0.
                using (var pngStream = output.GetInputStreamAt(0).AsStreamForRead())
                {
                    await pngStream.CopyToAsync(png);
                }
                ext = "png";
                data = Convert.ToBase64String(png.ToArray());
            }
            return (data, ext, bytes);
        }
        catch
        {
            // Any failure yields null. The template builder skips that slot, while the auto-layout
            // builder throws.
            return null;
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters.
    /// </summary>
    private static string BulkSha256(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Deep-copies through a JSON round trip with the app's options, so only members that serialize
    /// survive the copy.
    /// </summary>
    private static T BulkClone<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions()), JsonOptions())!;

    /// <summary>
    /// A slot is each visible placement whose sticker is a placeholder, keyed by the placement Id
    /// as a string. BuildBulkTemplateSheetsAsync applies the same filter, and the two must stay in
    /// step so planned slot keys match placements.
    /// </summary>
    private static List<BulkPlannerCore.Slot> BulkTemplateSlots(SessionDto template)
    {
        var placeholderIds = template.Stickers.Where(s => s.IsPlaceholder).Select(s => s.Id).ToHashSet();
        return template.Placements
            .Where(p => p.Visible && placeholderIds.Contains(p.StickerID))
            .Select(p => new BulkPlannerCore.Slot(p.Id.ToString(), p.PositionX, p.PositionY, p.SizeWidth, p.SizeHeight))
            .ToList();
    }

    private static (double Width, double Height) BulkSheetSizePt(SheetSettingsDto settings)
    {
        // Media 2 is custom with each side clamped to at least 1 inch, media 1 is 4 by 6 inches,
        // and any other value gives 4 by 7 inches. The result is converted through DipPerInch.
        int media = MediaIndex(settings);
        double widthInches = media == 2 ? Math.Max(1, settings.CustomWidthInches) : 4;
        double heightInches = media switch
        {
            1 => 6,
            2 => Math.Max(1, settings.CustomHeightInches),
            _ => 7,
        };
        return (widthInches * DipPerInch, heightInches * DipPerInch);
    }

    private async Task<List<BulkGeneratedSheet>> BuildBulkTemplateSheetsAsync(
        SessionDto template,
        List<BulkImage> files,
        BulkPlannerCore.Layout layout,
        BulkPlannerCore.Fit fit,
        int copies)
    {
        var names = files.Select(f => f.Name).ToList();
        // The plan decides which file name goes into which slot on each sheet, and how many copies
        // each sheet gets.
        var plan = BulkPlannerCore.PlanTemplate(BulkTemplateSlots(template), names, layout, copies);
        // If two files share a name, the first one wins.
        var byName = files.GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First());
        // Slot labels are 1-based positions in plan.SlotOrder; a slot missing from that order is
        // labelled 0.
        var order = plan.SlotOrder.Select((id, i) => (id, i + 1)).ToDictionary(x => x.id, x => x.Item2);
        var (sheetW, sheetH) = BulkSheetSizePt(template.Settings);
        var placeholderIds = template.Stickers.Where(s => s.IsPlaceholder).Select(s => s.Id).ToHashSet();
        var result = new List<BulkGeneratedSheet>();

        foreach (var planned in plan.Sheets)
        {
            // Maps slot key to image name for this sheet. The plan must not assign one slot twice
            // on a sheet, or ToDictionary throws.
            var assignment = planned.Assignments.ToDictionary(a => a.Slot, a => a.Image);
            // Each sheet gets its own deep copy, so the placement edits below never leak into the
            // template or other sheets.
            var doc = BulkClone(template);
            doc.DocumentId = Guid.NewGuid();
            doc.IsTemplate = false;
            doc.LayoutLocked = false;
            // The template's preview no longer matches the filled sheet, so it is cleared.
            doc.PreviewPngData = "";
            var placements = new List<PlacementDto>();
            // Starts from all the template's stickers; new assets are appended and unused ones are
            // pruned at the end.
            var assets = doc.Stickers.ToList();
            var sheet = new BulkGeneratedSheet
            {
                Title = L10n.Text("BulkPrint.sheetTitle", "Sheet {number}", new (string, object)[] { ("number", result.Count + 1) }),
                Document = doc,
                Copies = planned.Copies,
                SheetWidthPt = sheetW,
                SheetHeightPt = sheetH,
            };

            foreach (var placement in doc.Placements)
            {
                // Placements that are not slots, including hidden ones, pass through unchanged.
                if (!placement.Visible || !placeholderIds.Contains(placement.StickerID))
                {
                    placements.Add(placement);
                    continue;
                }
                var slotKey = placement.Id.ToString();
                // A slot with no assignment, or whose file is not in the list, is left out of the
                // sheet entirely rather than keeping its placeholder.
                if (!assignment.TryGetValue(slotKey, out var fileName) || !byName.TryGetValue(fileName, out var file))
                    continue;
                // This lookup finds a match because placeholderIds was built from the template's
                // stickers, which the clone contains.
                var slotAsset = assets.First(a => a.Id == placement.StickerID);
                // An image that cannot be embedded drops its slot in the same way.
                if (await BulkEmbeddedImageAsync(file) is not (var data, var ext, var bytes))
                    continue;
                // Each filled slot gets its own copy of the placeholder sticker under a new Id, so
                // two slots showing the same image still get two assets.
                var asset = BulkClone(slotAsset);
                asset.Id = Guid.NewGuid();
                asset.Name = Path.GetFileNameWithoutExtension(file.Name);
                asset.OriginalFileName = file.Name;
                asset.SourceFileName = file.Name;
                asset.SourceHash = BulkSha256(bytes);
                asset.ImageFileExtension = ext;
                asset.ImageData = data;
                asset.ThumbnailData = null;
                asset.IsPlaceholder = false;
                assets.Add(asset);
                placement.StickerID = asset.Id;
                // Framing is reset to centred and unstretched. Scale stays 1 except under FitWhole
                // for a raster whose pixel size is known; SVGs always stay at 1.
                placement.RasterStretch = false;
                placement.RasterOffsetX = 0;
                placement.RasterOffsetY = 0;
                double scale = 1;
                if (fit == BulkPlannerCore.Fit.FitWhole && !file.IsSvg && file.PixelW > 0 && file.PixelH > 0)
                {
                    scale = BulkPlannerCore.FitImage(placement.SizeWidth, placement.SizeHeight, file.PixelW, file.PixelH, fit).RasterScale;
                }
                placement.RasterScale = scale;
                placement.RasterScaleY = scale;
                placements.Add(placement);
                // Placement positions are centres, so half the size is subtracted to get the
                // slot's top-left corner.
                sheet.Slots.Add((placement.PositionX - placement.SizeWidth / 2,
                    placement.PositionY - placement.SizeHeight / 2,
                    placement.SizeWidth, placement.SizeHeight,
                    order.GetValueOrDefault(slotKey).ToString(), file.Name));
            }

            // Only assets still referenced survive. This drops the placeholder stickers whose
            // slots were filled or removed, along with any unused template assets.
            var used = placements.Select(p => p.StickerID).ToHashSet();
            doc.Placements = placements;
            doc.Stickers = assets.Where(a => used.Contains(a.Id)).ToList();
            result.Add(sheet);
        }
        return result;
    }

    /// <summary>
    /// Lays images out on sheets of the given settings. Each image keeps its print size (rasters
    /// at 300 dpi, SVGs at their physical size) within the sheet and <paramref name="maxStickerMm"/>,
    /// and is cut along its traced outline, or its rectangle when tracing finds none (those are
    /// listed in Untraced). Without <paramref name="fillEach"/> the images go onto as few sheets as
    /// the packer manages, in order; with it each image fills a sheet of its own with copies.
    /// </summary>
    private async Task<List<BulkGeneratedSheet>> BuildBulkAutoLayoutSheetsAsync(
        List<BulkImage> files,
        SheetSettingsDto settings,
        double maxStickerMm,
        bool fillEach,
        int copies)
    {
        // Rasters are sized at 300 pixels per inch.
        const double PrintDpi = 300;
        // As on import, an SVG without a physical size plots its longest edge at 45 mm.
        const double SvgDefaultEdgeMm = 45;
        var (sheetW, sheetH) = BulkSheetSizePt(settings);
        double gapPt = MmToDip(settings.StickerGapMM);
        double marginPt = MmToDip(settings.SafetyMarginMM);
        int media = MediaIndex(settings);
        // Print-only sheets have no cut, so nothing is traced for them.
        bool printOnly = settings.PrintOnly || media == 1 || (media == 2 && !settings.CustomSupportsCut);
        var items = new List<(BulkImage File, StickerItem Sticker, StickerDto Asset, bool Traced)>();
        foreach (var file in files)
        {
            // Unlike the template path, one unreadable image aborts the whole run.
            if (await BulkEmbeddedImageAsync(file) is not (var data, var ext, var bytes))
                throw new InvalidDataException(L10n.Text("BulkPrint.couldNotRead", "Could not read: {files}", ("files", file.Name)));
            // SVGs are listed with their size in mm, rasters with their size in pixels.
            double unitsW = file.PixelW, unitsH = file.PixelH;
            // An SVG listed without a size is scaled so its longest edge is 45 mm. For example,
            // 200 by 100 becomes 45 by 22.5 mm, and a size that cannot be read at all becomes 45
            // by 45 mm.
            if (file.IsSvg && (unitsW <= 0 || unitsH <= 0))
            {
                TryReadSvgSize(await File.ReadAllTextAsync(file.Path), out var svgW, out var svgH);
                double longest = Math.Max(svgW, svgH);
                (unitsW, unitsH) = longest > 0
                    ? (svgW * SvgDefaultEdgeMm / longest, svgH * SvgDefaultEdgeMm / longest)
                    : (SvgDefaultEdgeMm, SvgDefaultEdgeMm);
            }
            // The density tells LayoutSize how many units make an inch: MmPerInch for SVG sizes in
            // mm, 300 for raster pixels.
            var (w, h) = BulkPlannerCore.LayoutSize(unitsW, unitsH, sheetW, sheetH,
                file.IsSvg ? MmPerInch : PrintDpi, DipPerInch, maxStickerMm);
            // On cut sheets, a null trace means no outline was found, and the sticker falls back
            // to a rectangle cut.
            string? cutPath = printOnly ? null : await TraceImageCutPathAsync(file.Path);
            var sticker = new StickerItem
            {
                Id = Guid.NewGuid(),
                Name = Path.GetFileNameWithoutExtension(file.Name),
                FilePath = file.Path,
                WidthMm = DisplayMetrics.DipToMm(w),
                HeightMm = DisplayMetrics.DipToMm(h),
                SourceFileName = file.Name,
            };
            // The rectangle fallback uses a margin of 0, while a traced outline takes the default
            // margin for imageTrace.
            sticker.CutLayers.Add(cutPath is null
                ? RuntimeCutLayer("Cut", "rectangle", CreateRectanglePath(), 0, false, AppPreferences.DefaultPerfCut)
                : RuntimeCutLayer("Cut", "imageTrace", cutPath, DefaultCutMarginForKind("imageTrace"), true, AppPreferences.DefaultPerfCut));
            // The sheet embeds the same image data a template sheet would.
            var asset = BuildStickerDto(sticker);
            asset.OriginalFileName = file.Name;
            asset.SourceHash = BulkSha256(bytes);
            asset.ImageFileExtension = ext;
            asset.ImageData = data;
            // Print-only images count as traced so they are never reported in Untraced.
            items.Add((file, sticker, asset, printOnly || cutPath is not null));
        }

        // Each call builds a new placement. PackBulkSheetAsync matches the packer's reply by
        // placement Id, so every call must yield a distinct Id.
        PlacementItem Place(StickerItem sticker)
        {
            var placement = new PlacementItem
            {
                StickerId = sticker.Id,
                Name = sticker.Name,
                FilePath = sticker.FilePath,
                WidthMm = sticker.WidthMm,
                HeightMm = sticker.HeightMm,
                PerfCut = sticker.CutLayers.Any(l => l.Visible && l.PerfCut),
            };
            // The cut layer objects are shared with the sticker, not copied.
            placement.CutLayers.AddRange(sticker.CutLayers);
            AppState.ApplyDefaultPeelTab(placement);
            return placement;
        }
        InvalidDataException DoesNotFit(BulkImage file) =>
            new(L10n.Text("BulkPrint.imageDoesNotFit", "{file} does not fit on the sheet.", ("file", file.Name)));

        var result = new List<BulkGeneratedSheet>();
        if (fillEach)
        {
            // The usable area inside the safety margins is clamped to zero when the margins exceed
            // the sheet.
            double usableArea = Math.Max(sheetW - 2 * marginPt, 0) * Math.Max(sheetH - 2 * marginPt, 0);
            foreach (var item in items)
            {
                // As when filling a sheet with one sticker: half again as many copies as the cut
                // bounds suggest fit, at most FillSheetQuantityCap.
                var probe = Place(item.Sticker);
                double w = MmToDip(probe.WidthMm), h = MmToDip(probe.HeightMm);
                // Sizing uses the cut's bounds when they are available, and the placement's full
                // box otherwise.
                var bounds = CutBoundsLocalPt(probe, w, h) ?? (0.0, 0.0, w, h);
                // For example, a usable area of 100000 with bounds of 100 by 100 gives 10 times
                // 1.5, or 15 candidates. The count is at least 1 and at most FillSheetQuantityCap.
                int quantity = Math.Min(FillSheetQuantityCap,
                    Math.Max(1, (int)(usableArea / (Math.Max(bounds.W, 1) * Math.Max(bounds.H, 1)) * 1.5)));
                var candidates = Enumerable.Range(0, quantity).Select(_ => Place(item.Sticker)).ToList();
                // The packer keeps as many candidates as fit; the rest are discarded.
                var placed = await PackBulkSheetAsync(candidates, sheetW, sheetH, gapPt, marginPt, settings.PackAllowsRotation);
                if (placed.Count == 0) throw DoesNotFit(item.File);
                // All copies share one asset, which BulkAutoLayoutSheet deduplicates by Id.
                result.Add(BulkAutoLayoutSheet(placed.Select(p => (p, item.Asset, item.File, item.Traced)).ToList(),
                    settings, result.Count + 1, copies, sheetW, sheetH));
            }
            return result;
        }

        // Each pass packs everything still pending onto a fresh sheet and removes what was placed.
        // Every pass places at least one image or throws, so the loop ends.
        var pending = items.Select(item => (Placement: Place(item.Sticker), Item: item)).ToList();
        while (pending.Count > 0)
        {
            // The set compares placements by reference, matching the instances passed to the
            // packer.
            var placed = (await PackBulkSheetAsync(pending.Select(p => p.Placement).ToList(), sheetW, sheetH, gapPt, marginPt,
                settings.PackAllowsRotation)).ToHashSet();
            // An image the packer can't place on an empty sheet would never fit.
            if (placed.Count == 0) throw DoesNotFit(pending[0].Item.File);
            result.Add(BulkAutoLayoutSheet(pending.Where(p => placed.Contains(p.Placement))
                    .Select(p => (p.Placement, p.Item.Asset, p.Item.File, p.Item.Traced)).ToList(),
                settings, result.Count + 1, copies, sheetW, sheetH));
            pending.RemoveAll(p => placed.Contains(p.Placement));
        }
        return result;
    }

    /// <summary>
    /// Packs the placements onto one empty sheet (SheetPackerCore), in their order, and returns the
    /// ones it placed, with their centre and rotation set.
    /// </summary>
    private async Task<List<PlacementItem>> PackBulkSheetAsync(List<PlacementItem> placements, double sheetW, double sheetH,
        double gapPt, double marginPt, bool allowsRotation)
    {
        // preservesInputOrder asks the packer to keep the list's order, which both builders rely
        // on for their sheet sequence.
        string request = JsonSerializer.Serialize(new
        {
            sheetWidthPt = sheetW,
            sheetHeightPt = sheetH,
            gapPt,
            marginPt,
            allowsRotation,
            preservesInputOrder = true,
            items = placements.Select(ToPackItem).ToList()
        });
        // Packing runs off the calling thread.
        string? reply = await Task.Run(() => Core.TryPackSheet(request));
        var placed = new List<PlacementItem>();
        // An empty reply means nothing was placed, which callers turn into a does-not-fit error.
        if (string.IsNullOrWhiteSpace(reply)) return placed;
        // ToDictionary throws if two placements share an Id.
        var byId = placements.ToDictionary(p => p.Id);
        using var json = JsonDocument.Parse(reply);
        foreach (var element in json.RootElement.EnumerateArray())
        {
            // Entries without a placementID, or with an Id not in this batch, are skipped.
            if (!element.TryGetProperty("placementID", out var id) || !byId.TryGetValue(id.GetGuid(), out var placement))
                continue;
            // The packer reports the top-left of the rotated shape's box and that corner relative
            // to the shape's centre; their difference is the centre, where X and Y sit.
            placement.X = element.GetProperty("originX").GetDouble() - element.GetProperty("relativeX").GetDouble();
            placement.Y = element.GetProperty("originY").GetDouble() - element.GetProperty("relativeY").GetDouble();
            // Rotation is normalised to a signed angle before it is stored.
            placement.RotationDegrees = NormalizeSignedDeg(element.GetProperty("rotationDeg").GetDouble());
            placed.Add(placement);
        }
        return placed;
    }

    /// <summary>One auto-laid-out sheet: a document of the placed images, with their slots.</summary>
    private static BulkGeneratedSheet BulkAutoLayoutSheet(
        List<(PlacementItem Placement, StickerDto Asset, BulkImage File, bool Traced)> placed,
        SheetSettingsDto settings, int number, int copies, double sheetW, double sheetH)
    {
        // The settings are cloned so no two sheets share one settings object.
        var doc = new SessionDto
        {
            DocumentId = Guid.NewGuid(),
            IsTemplate = false,
            LayoutLocked = false,
            Settings = BulkClone(settings),
            Stickers = placed.Select(p => p.Asset).DistinctBy(a => a.Id).ToList(),
        };
        var sheet = new BulkGeneratedSheet
        {
            Title = L10n.Text("BulkPrint.sheetTitle", "Sheet {number}", ("number", number)),
            Document = doc,
            Copies = copies,
            SheetWidthPt = sheetW,
            SheetHeightPt = sheetH,
        };
        foreach (var (placement, _, file, traced) in placed)
        {
            // Placement sizes are in mm, while document positions and sizes use sheet units.
            double w = MmToDip(placement.WidthMm), h = MmToDip(placement.HeightMm);
            // Raster scale is fixed at 1 because auto-laid-out stickers show their whole image
            // with no reframing.
            doc.Placements.Add(new PlacementDto
            {
                Id = placement.Id,
                StickerID = placement.StickerId,
                PositionX = placement.X,
                PositionY = placement.Y,
                SizeWidth = w,
                SizeHeight = h,
                RotationDegrees = placement.RotationDegrees,
                Quantity = 1,
                Visible = true,
                PerfCut = placement.PerfCut,
                PeelTab = placement.PeelTabEnabled ? placement.PeelTab ?? new PeelTabDto { Enabled = true } : null,
                PeelTabLayerID = placement.PeelTabEnabled ? placement.PeelTabLayerId : null,
                RasterScale = 1,
                RasterScaleY = 1,
            });
            // Slots are labelled 1, 2 and so on in placement order, and their boxes start from the
            // centre minus half the size.
            sheet.Slots.Add((placement.X - w / 2, placement.Y - h / 2, w, h, (sheet.Slots.Count + 1).ToString(), file.Name));
            // A name is added once per untraced placement, so on a fill-each sheet it appears once
            // for every copy.
            if (!traced) sheet.Untraced.Add(file.Name);
        }
        return sheet;
    }
}
