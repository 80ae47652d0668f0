/*
 * Builds sticker items from image files and also handles two related jobs: offering a one-time USB
 * interface fix for the printer, and exporting a PNG clipped to a cut path. CreateStickerAsync may
 * first swap a raster file for a background-removed PNG, then passes it to
 * CreateStickerFromFileAsync. That method hashes the file, normalizes the import, works out a size
 * in millimetres, and optionally derives a cut path and cut layer. SurfaceUsbInterfaceFixAsync
 * shares the _usbSetupOffered set across calls, so device instance ids that have already been
 * offered don't trigger the prompt again. ExportCachedCutPathSourceAsync draws the source image
 * through the cut geometry onto a transparent canvas.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Graphics.Canvas;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Security.Credentials;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using BriroLia.Device;
using BriroLia.Models;
using BriroLia.NativeCore;

namespace BriroLia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// SourceFileName and SourceHash come from the file as passed in, captured before
        /// normalization. FilePath, size and cut come from the normalized file. When only one
        /// preferred dimension is given, the other falls back to 38 mm.
        /// </summary>
        private async Task<StickerItem> CreateStickerFromFileAsync(
            StorageFile file,
            double? preferredWidth = null,
            double? preferredHeight = null,
            bool createThumbnail = true,
            bool traceCutPath = false,
            Guid? id = null,
            string? name = null)
        {
            var sourceFileName = file.Name;
            // The hash is taken before NormalizeImportedImagePathAsync, so it identifies the file
            // the user picked, not the converted copy.
            var fileHash = await FileHashAsync(file.Path);
            var importPath = await NormalizeImportedImagePathAsync(file);
            // The file is reopened only when normalization produced a different path; the
            // comparison ignores case.
            if (!importPath.Equals(file.Path, StringComparison.OrdinalIgnoreCase))
                file = await StorageFile.GetFileFromPathAsync(importPath);

            var ext = Path.GetExtension(file.Path).ToLowerInvariant();
            ImageSource? thumb = null;
            string? cutPath = null;
            string? cutSource = null;
            // A 38 x 38 mm square is the fallback when no preferred size is given and no size can
            // be read from the file.
            var widthMm = preferredWidth ?? 38;
            var heightMm = preferredHeight ?? 38;
            int pixelWidth = 0, pixelHeight = 0;

            if (ext == ".svg")
            {
                if (createThumbnail)
                    thumb = new SvgImageSource(new Uri(file.Path));
                var svg = await FileIO.ReadTextAsync(file);
                if (traceCutPath)
                {
                    // SVG path data is tried first. If it is empty, the rendered image is traced
                    // instead, and cutSource becomes null when that trace is empty too.
                    cutPath = SvgPathParser.ParseToNormalizedPathData(svg);
                    cutSource = "svg";
                    if (string.IsNullOrWhiteSpace(cutPath))
                    {
                        cutPath = await TraceImageCutPathAsync(file.Path);
                        cutSource = string.IsNullOrWhiteSpace(cutPath) ? null : "imageTrace";
                    }
                }
                // The file's own size is used only when the caller gave neither dimension.
                if (!preferredWidth.HasValue && !preferredHeight.HasValue)
                {
                    if (TryReadSvgPhysicalSizeMM(svg, out var svgWidthMm, out var svgHeightMm))
                    {
                        widthMm = svgWidthMm;
                        heightMm = svgHeightMm;
                    }
                    else if (TryReadSvgSize(svg, out var svgPixelWidth, out var svgPixelHeight))
                    {
                        // For example, a 300 x 150 px SVG gives 45 / 300 = 0.15 mm per pixel, so
                        // the sticker is 45 x 22.5 mm. Math.Max keeps each edge at least 1 mm.
                        var mmPerPixel = 45.0 / Math.Max(svgPixelWidth, svgPixelHeight); // default: plot the largest edge at 45 mm
                        widthMm = Math.Max(1, svgPixelWidth * mmPerPixel);
                        heightMm = Math.Max(1, svgPixelHeight * mmPerPixel);
                    }
                }
            }
            else
            {
                if (createThumbnail)
                    thumb = new BitmapImage(new Uri(file.Path));
                if (traceCutPath)
                {
                    cutPath = await TraceImageCutPathAsync(file.Path);
                    cutSource = "imageTrace";
                }
                // For rasters, a positive physical size read from the file replaces the preferred
                // or default size after fitting it to the sheet.
                var (imageWidthMm, imageHeightMm, px, py) = await ReadRasterSizeAsync(file);
                pixelWidth = (int)px;
                pixelHeight = (int)py;
                if (imageWidthMm > 0 && imageHeightMm > 0)
                {
                    var (maxWidthMm, maxHeightMm) = SheetMaxSizeMm();
                    // The scale is capped at 1, so images are shrunk to fit but never enlarged.
                    // For example, a 100 x 50 mm image on an 80 x 200 mm sheet scales by min(0.8,
                    // 4) = 0.8, giving 80 x 40 mm.
                    var fitScale = Math.Min(1, Math.Min(maxWidthMm / imageWidthMm, maxHeightMm / imageHeightMm));
                    widthMm = Math.Max(1, imageWidthMm * fitScale);
                    heightMm = Math.Max(1, imageHeightMm * fitScale);
                }
            }

            var item = new StickerItem
            {
                Id = id ?? Guid.NewGuid(),
                Name = name ?? Path.GetFileNameWithoutExtension(file.Name),
                FilePath = file.Path,
                Thumbnail = createThumbnail ? thumb : null,
                WidthMm = widthMm,
                HeightMm = heightMm,
                PixelWidth = pixelWidth,
                PixelHeight = pixelHeight,
                SvgPathData = cutPath,
                SourceFileName = sourceFileName,
                SourceHash = fileHash,
                MergeSingleOutline = false,
                MergedOutlinePath = null
            };
            // A non-empty cut path becomes the item's cut layer, with a margin chosen from its
            // source kind ("svg" or "imageTrace").
            if (!string.IsNullOrWhiteSpace(cutPath))
            {
                cutSource ??= ext == ".svg" ? "svg" : "imageTrace";
                item.CutLayers.Add(RuntimeCutLayer("Cut", cutSource, cutPath, DefaultCutMarginForKind(cutSource), true, AppPreferences.DefaultPerfCut));
            }
            else if (traceCutPath)
            {
                // When tracing was requested but found no outline, a rectangular cut built from
                // the item's size is added so the sticker still has a cut.
                item.CutLayers.Add(CreateRectangleCutLayer(item, "Cut"));
            }
            return item;
        }

        /// <summary>
        /// CreateStickerFromFileAsync as its callers write it: id and name first, then the preferred
        /// size. Callers restoring a sticker that has no stored cut path pass rawSvgOnly or
        /// autoRemoveBackground, so the cut is derived from the file itself; autoRemoveBackground
        /// first tries the background remover on a raster image, as Remove Background does, and
        /// keeps the original image when that fails.
        /// </summary>
        private async Task<StickerItem> CreateStickerAsync(
            StorageFile file,
            Guid? id = null,
            string? name = null,
            double? preferredWidth = null,
            double? preferredHeight = null,
            bool traceCutPath = false,
            bool createThumbnail = true,
            bool rawSvgOnly = false,
            bool autoRemoveBackground = false)
        {
            // Background removal is attempted only for raster files; SVGs go straight to creation.
            if (autoRemoveBackground && !IsSvg(file.Path))
            {
                string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "BackgroundRemoved");
                Directory.CreateDirectory(folderPath);
                // Using the id, or a fresh GUID in 32-digit N format, in the file name keeps
                // outputs from different stickers with the same source name from overwriting each
                // other.
                string outputPath = Path.Combine(folderPath, $"{Path.GetFileNameWithoutExtension(file.Path)}-{id ?? Guid.NewGuid():N}.png");
                // Removal runs off the UI thread. If it fails, file still points at the original
                // image.
                if (await Task.Run(() => Tracer.TryRemoveBackgroundFile(file.Path, outputPath, 0.5)))
                    file = await StorageFile.GetFileFromPathAsync(outputPath);
            }
            // Any of the three cut flags turns on tracing, so restored stickers without a stored
            // path get a cut derived from the (possibly background-removed) file.
            return await CreateStickerFromFileAsync(file, preferredWidth, preferredHeight, createThumbnail,
                traceCutPath || rawSvgOnly || autoRemoveBackground, id, name);
        }

        private async void SurfaceUsbInterfaceFixAsync(IReadOnlyList<string> pendingInstanceIds)
        {
            // The method exits when every pending id has already been offered or the window has no
            // XamlRoot yet.
            if (pendingInstanceIds.All(_usbSetupOffered.Contains) || Content.XamlRoot == null)
                return;
            // Never stack prompts: one dialog at a time.
            if (VisualTreeHelper.GetOpenPopupsForXamlRoot(Content.XamlRoot)
                .Any(popup => popup.Child is ContentDialog))
                return;
            // Ids are recorded before the dialog is shown, so choosing "Not Now" also stops these
            // ids from being offered again.
            _usbSetupOffered.UnionWith(pendingInstanceIds);
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = T("Device.usbSetupTitle", "Finish printer USB setup"),
                Content = new TextBlock
                {
                    Text = T("Device.usbSetupMessage",
                        "Your printer is connected by USB, but Windows hasn't made its USB connection available to apps. BriroLia can fix this once for this printer. Windows will ask for administrator permission.\n\nPrinting over Bluetooth works without this."),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = T("Device.usbSetupAction", "Set Up"),
                CloseButtonText = T("Device.usbSetupLater", "Not Now"),
                DefaultButton = ContentDialogButton.Primary
            };
            // Only the primary "Set Up" button starts the elevated setup.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;
            var result = await UsbInterfaceSetup.RunElevatedAsync();
            // Done and Declined end quietly. ReplugNeeded and every other result show a follow-up
            // dialog.
            if (result == UsbInterfaceSetup.Result.Done || result == UsbInterfaceSetup.Result.Declined)
                return;
            var doneDialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = T("Device.usbSetupTitle", "Finish printer USB setup"),
                Content = new TextBlock
                {
                    Text = result == UsbInterfaceSetup.Result.ReplugNeeded
                        ? T("Device.usbSetupReplug",
                            "Setup is complete. Unplug the printer's USB cable and plug it back in to finish.")
                        : T("Device.usbSetupFailed",
                            "BriroLia couldn't finish USB setup for the printer. You can still print over Bluetooth."),
                    TextWrapping = TextWrapping.Wrap
                },
                CloseButtonText = T("Common.ok", "OK")
            };
            await doneDialog.ShowAsync();
        }

        /// <summary>
        /// Returns false without writing anything when the image can't be loaded or the cut JSON
        /// produces no geometry.
        /// </summary>
        private static async Task<bool> ExportCachedCutPathSourceAsync(
            string sourcePath,
            string cutJson,
            string outputPath)
        {
            var device = CanvasDevice.GetSharedDevice();
            // The loaded width and height set both the geometry scale and the canvas size, so the
            // cut lines up with the image pixel for pixel.
            var loaded = await LoadSourceImageAsync(device, sourcePath);
            if (!loaded.HasValue)
                return false;
            var (bitmap, loadedWidth, loadedHeight) = loaded.Value;
            using (bitmap)
            using (var geometry = CutPathJsonToCanvasGeometry(device, cutJson, loadedWidth, loadedHeight, 0, 0))
            {
                if (geometry == null) return false;
                // At 96 DPI one DIP equals one pixel, so the PNG keeps the loaded image's
                // dimensions.
                using var renderTarget = new CanvasRenderTarget(device, loadedWidth, loadedHeight, 96);
                using (var session = renderTarget.CreateDrawingSession())
                {
                    // Clearing to transparent leaves everything outside the cut with zero alpha in
                    // the saved PNG.
                    session.Clear(Microsoft.UI.Colors.Transparent);
                    // The layer is clipped to the cut geometry, so the image is drawn only inside
                    // the path. The clip is disposed before the session at the end of this block.
                    using var clip = session.CreateLayer(1, geometry);
                    session.DrawImage(bitmap, System.Numerics.Vector2.Zero);
                }
                // Saving happens after the drawing session is closed, once all drawing on the
                // render target has finished.
                await renderTarget.SaveAsync(outputPath, CanvasBitmapFileFormat.Png);
                return true;
            }
        }
    }
}
