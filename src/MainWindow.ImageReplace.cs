/*
 * Renders placeholder and sheet images to PNG with Win2D and the Windows imaging encoder, and
 * replaces a sticker's image with a file the user picks. The placeholder path draws into an
 * off-screen target that is at most 1024 pixels on its longer side, then returns base64 PNG text.
 * The sheet preview and the print export both take BGRA pixels from RenderSheetPixelsWin2DAsync,
 * at 144 and 300 DPI, and encode them as PNG; the preview is also cached in State.PreviewPngData.
 * Image replacement takes an undo snapshot, may fork the sticker, stores a copy of the normalized
 * file, rebuilds cut layers, updates the matching placements and redraws.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using BriroLia.Models;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Graphics.Imaging;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using Point = Windows.Foundation.Point;
using ScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;

namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Renders a placeholder image (dashed frame, icon and hint text) as a
    /// base64-encoded PNG, scaled so that its longer side is at most 1024 pixels.
    /// </summary>
    private static async Task<string> RenderImagePlaceholderPngBase64Async(int pixelWidth, int pixelHeight)
    {
        // The scale only shrinks, never enlarges. For example, 4000x2000 gives scale 1024/4000 =
        // 0.256 and a 1024x512 image, while 500x300 keeps scale 1.0. With both sizes zero the
        // division gives infinity, the Min clamps it to 1.0, and the Max(1, …) calls produce a 1x1
        // image.
        var scale = Math.Min(1024.0 / Math.Max(pixelWidth, pixelHeight), 1.0);
        var width = Math.Max(1, (int)Math.Round(pixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(pixelHeight * scale));
        // Every drawing size is a fraction of the shorter side. For 1024x512, shortSide is 512, so
        // the inset is 20.48, the corner radius is 25.6 and the stroke is 6.144 (never below 1
        // pixel).
        var shortSide = Math.Min(width, height);

        var device = CanvasDevice.GetSharedDevice();
        using var renderTarget = new CanvasRenderTarget(device, width, height, 96.0f);

        using (var session = renderTarget.CreateDrawingSession())
        {
            session.Clear(Microsoft.UI.ColorHelper.FromArgb(255, 230, 230, 230));

            var inset = (float)(shortSide * 0.04);
            // The Max(1f, …) keeps the frame at least 1 pixel wide and high when the image is so
            // small that the insets would cancel it out.
            var frame = new Rect(inset, inset, Math.Max(1f, width - 2f * inset), Math.Max(1f, height - 2f * inset));
            using var dashStyle = new CanvasStrokeStyle { DashStyle = CanvasDashStyle.Dash };
            session.DrawRoundedRectangle(
                frame,
                (float)(shortSide * 0.05),
                (float)(shortSide * 0.05),
                Microsoft.UI.ColorHelper.FromArgb(255, 158, 158, 158),
                Math.Max(1f, (float)(shortSide * 0.012)),
                dashStyle);

            var foreground = Microsoft.UI.ColorHelper.FromArgb(255, 140, 140, 140);
            // The glyph is bottom-aligned in the band above iconBottom, and the label starts 4% of
            // shortSide below it. For 1024x512, iconBottom is 256 - 51.2 = 204.8 and the label top
            // is 225.28.
            var iconBottom = height * 0.5 - shortSide * 0.1;

            using var iconFormat = new CanvasTextFormat
            {
                FontFamily = "Segoe MDL2 Assets",
                FontSize = (float)(shortSide * 0.24),
                HorizontalAlignment = CanvasHorizontalAlignment.Center,
                VerticalAlignment = CanvasVerticalAlignment.Bottom
            };
            session.DrawText("\uE91B", new Rect(0, 0, width, iconBottom), foreground, iconFormat);

            using var labelFormat = new CanvasTextFormat
            {
                FontFamily = "Segoe UI",
                FontSize = (float)(shortSide * 0.07),
                HorizontalAlignment = CanvasHorizontalAlignment.Center,
                VerticalAlignment = CanvasVerticalAlignment.Top,
                WordWrapping = CanvasWordWrapping.WholeWord
            };
            // The label box leaves 8% of shortSide on each side and wraps whole words, so long
            // localized hints break into lines instead of overflowing.
            session.DrawText(
                T("Canvas.clickToReplace", "Double-click to add image"),
                new Rect(shortSide * 0.08, iconBottom + shortSide * 0.04, width - shortSide * 0.16, height - iconBottom),
                foreground,
                labelFormat);
        }

        using var stream = new InMemoryRandomAccessStream();
        await renderTarget.SaveAsync(stream, CanvasBitmapFileFormat.Png);

        // The whole encoded stream is read back through a reader that starts at offset 0, whatever
        // the write position is after SaveAsync.
        var pngBytes = new byte[stream.Size];
        using (var reader = new DataReader(stream.GetInputStreamAt(0)))
        {
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(pngBytes);
        }

        return Convert.ToBase64String(pngBytes);
    }

    private async Task<string> RenderSheetPreviewAsync()
    {
        // The preview uses 144 DPI. Alpha is ignored when encoding, so the PNG is treated as
        // opaque.
        var (sourcePixels, width, height) = await RenderSheetPixelsWin2DAsync(144.0);

        using var outputStream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outputStream);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            (uint)width,
            (uint)height,
            144.0,
            144.0,
            sourcePixels);
        await encoder.FlushAsync();

        // The encoder leaves the stream position after the written data, so it is rewound before
        // copying; without this the copy could read nothing.
        outputStream.Seek(0);
        using var memoryStream = new MemoryStream();
        await outputStream.AsStreamForRead().CopyToAsync(memoryStream);
        // The result is cached in State before it is returned.
        State.PreviewPngData = Convert.ToBase64String(memoryStream.ToArray());
        return State.PreviewPngData;
    }

    private async Task ExportSheetPngHighResolutionAsync(StorageFile file)
    {
        // Export at 300 DPI for high-quality print output.
        var (sourcePixels, width, height) = await RenderSheetPixelsWin2DAsync(300.0);

        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        // Truncating first means that a new PNG smaller than the old file leaves none of the old
        // file's bytes at its end.
        stream.Size = 0;
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            (uint)width,
            (uint)height,
            300.0,
            300.0,
            sourcePixels);
        await encoder.FlushAsync();
    }

    // -------------------------------------------------------------------------
    // Async UI helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Opens a native file-open picker, loads the chosen image onto the sticker,
    /// and refreshes the canvas. No file chosen → nothing happens.
    /// </summary>
    private async Task PickAndReplaceImageAsync(StickerItem sticker, PlacementItem placement)
    {
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        // SVG is accepted here; later steps skip the raster size read for it and may take cut
        // lines from it instead.
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".tif", ".tiff", ".svg" })
        {
            picker.FileTypeFilter.Add(ext);
        }

        var file = await picker.PickSingleFileAsync();
        if (file == null)
        {
            return;
        }

        // The snapshot is taken only after a file was chosen, so cancelling leaves the undo
        // history unchanged. It comes before any fork or replacement, so undo restores the prior
        // state.
        PushUndoSnapshot();

        // A placed image gets replaced independently: fork onto a fresh sticker
        // rather than mutating the shared one, unless the original is a document
        // asset used by this placement only.
        var target = sticker;
        // The sticker is forked when a placement is given and either the sticker is not a document
        // asset or more than one placement uses it. For example, an asset used by two placements
        // is forked, while one used by a single placement is edited in place. With no placement,
        // the shared sticker itself is edited.
        if (placement != null && (!IsDocumentAssetSticker(target) ||
            State.Placements.Count(p => p.StickerId == target.Id) > 1))
        {
            target = ForkPlacementSticker(placement, target);
        }

        // The hash is taken from the picked file before normalization, so it identifies the user's
        // original file rather than the processed copy.
        var originalHash = await FileHashAsync(file.Path);
        var prepared = await NormalizeImportedImagePathAsync(file);
        var sourceCopy = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BriroLia",
            "Processed");
        Directory.CreateDirectory(sourceCopy);
        // The name joins the target id and a fresh GUID, so repeated replacements of the same
        // sticker get distinct files. The extension comes from the prepared file, which may differ
        // from the picked one.
        var copyPath = Path.Combine(sourceCopy, $"{target.Id:N}-{Guid.NewGuid():N}{Path.GetExtension(prepared)}");
        System.IO.File.Copy(prepared, copyPath, true);

        // These stay 0 for SVG, which has no raster size to read.
        int newNaturalWidthPixels = 0, newNaturalHeightPixels = 0;
        if (!Path.GetExtension(copyPath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            var replaceFile = await StorageFile.GetFileFromPathAsync(copyPath);
            var (_, _, pixelWidth, pixelHeight) = await ReadRasterSizeAsync(replaceFile);
            newNaturalWidthPixels = (int)pixelWidth;
            newNaturalHeightPixels = (int)pixelHeight;
        }

        // The layers are cloned so the new sticker does not share cut layer objects with the old
        // one. For SVG, unless the preference disables cut lines on import, they are rebuilt from
        // the SVG.
        var layers = target.CutLayers.Select(CloneCutLayer).ToList();
        if (Path.GetExtension(copyPath).Equals(".svg", StringComparison.OrdinalIgnoreCase) &&
            !AppPreferences.DisableCutLinesOnImport)
        {
            layers = await ApplyReplacedSvgCutLayerAsync(copyPath, layers);
        }

        // The source hash is that of the file the user picked.
        var updated = CloneStickerWith(
            target,
            copyPath,
            target.WidthMm,
            target.HeightMm,
            layers,
            file.Name,
            originalHash,
            newNaturalWidthPixels,
            newNaturalHeightPixels);

        updated.IsPlaceholder = false;
        ReplaceSticker(target, updated);
        // Also update any placements on the sheet that reference this sticker, without changing stickerId.
        foreach (var p in State.Placements.Where(p => p.StickerId == target.Id))
        {
            // Each placement that references the sticker takes the new file, SVG path data and cut
            // layers. Its raster stretch is turned off, and its cached cut paths are dropped so
            // they are derived again.
            p.FilePath = updated.FilePath;
            p.SvgPathData = updated.SvgPathData;
            p.CutLayers.Clear();
            p.CutLayers.AddRange(updated.CutLayers);
            p.RasterStretch = false;
            RemoveCutPathCaches(p.Id);
        }
        State.RefreshSelectedCutLayers();
        // The automatic library is saved only outside template sessions.
        if (!State.IsTemplateSession)
        {
            SaveAutoLibrary();
        }
        // The document is flagged as modified and dirty before the placements are redrawn with the
        // new image.
        State.DocumentModified = true;
        State.MarkDirty();
        RenderPlacements();
    }
}
