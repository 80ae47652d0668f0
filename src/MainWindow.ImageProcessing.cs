using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Svg;
using BriroLia.Models;
using BriroLia.NativeCore;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BriroLia
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        // Gaps in a merged (single) outline narrower than twice this fraction of the union
        // bitmap's longer side are bridged when the pieces are traced as one.
        private const double MergeBridgeFraction = 0.01;

        /// <summary>
        /// Returns PNG bytes of the SVG, or null after logging on any failure, so callers must
        /// handle null.
        /// </summary>
        private static async Task<byte[]> RasterizeSvgForTracingAsync(string path)
        {
            try
            {
                string svgText = await File.ReadAllTextAsync(path);
                // 1024 is used for both sides when the SVG's own size can't be read.
                double width = 1024.0;
                double height = 1024.0;
                if (TryReadSvgSize(svgText, out double svgWidth, out double svgHeight))
                {
                    width = svgWidth;
                    height = svgHeight;
                }

                // Scales so the longer side is 1536 px, e.g. 300×150 gives scale 5.12 and
                // 1536×768. Each side is at least 2 px.
                double scale = 1536.0 / Math.Max(width, height);
                int pixelWidth = Math.Max(2, (int)Math.Round(width * scale));
                int pixelHeight = Math.Max(2, (int)Math.Round(height * scale));
                CanvasDevice canvasDevice = CanvasDevice.GetSharedDevice();
                using CanvasSvgDocument document = CanvasSvgDocument.LoadFromXml(canvasDevice, SanitizeSvgForWin2D(svgText));
                using CanvasRenderTarget renderTarget = new CanvasRenderTarget(canvasDevice, pixelWidth, pixelHeight, 96f);
                using (CanvasDrawingSession drawingSession = renderTarget.CreateDrawingSession())
                {
                    // Cleared to transparent so areas the SVG doesn't draw stay fully transparent
                    // in the traced image.
                    drawingSession.Clear(Microsoft.UI.Colors.Transparent);
                    drawingSession.DrawSvg(document, new Windows.Foundation.Size(pixelWidth, pixelHeight));
                }

                using InMemoryRandomAccessStream pngStream = new InMemoryRandomAccessStream();
                await renderTarget.SaveAsync(pngStream, CanvasBitmapFileFormat.Png);
                // SaveAsync leaves the stream at its end; without rewinding, the copy below would
                // read no bytes.
                pngStream.Seek(0);
                using MemoryStream buffer = new MemoryStream();
                await pngStream.AsStreamForRead().CopyToAsync(buffer);
                return buffer.ToArray();
            }
            catch (Exception ex)
            {
                Diag($"[trace-svg] {ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns physical size in millimetres and the decoder's unscaled pixel size. A missing
        /// DPI is taken as 300.
        /// </summary>
        private static async Task<(double Width, double Height, uint PixelWidth, uint PixelHeight)> ReadRasterSizeAsync(StorageFile file)
        {
            await using (Stream stream = await file.OpenStreamForReadAsync())
            {
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
                double dpiX = decoder.DpiX > 0.0 ? decoder.DpiX : 300.0;
                double dpiY = decoder.DpiY > 0.0 ? decoder.DpiY : 300.0;
                double widthDip = decoder.PixelWidth / dpiX * DipPerInch;
                double heightDip = decoder.PixelHeight / dpiY * DipPerInch;
                double shortestSide = Math.Min(widthDip, heightDip);
                // Enforces a shortest side of 20 DIP while keeping the aspect ratio, e.g. a
                // shortest side of 10 gives factor 2. Max(1.0, …) avoids dividing by zero.
                if (shortestSide < 20.0)
                {
                    double factor = 20.0 / Math.Max(1.0, shortestSide);
                    widthDip *= factor;
                    heightDip *= factor;
                }

                // Rounding to whole DIPs happens before the millimetre conversion, so the
                // millimetre sizes correspond to whole DIPs.
                widthDip = Math.Round(widthDip);
                heightDip = Math.Round(heightDip);
                double widthMm = widthDip / DipPerInch * MmPerInch;
                double heightMm = heightDip / DipPerInch * MmPerInch;
                return (widthMm, heightMm, decoder.PixelWidth, decoder.PixelHeight);
            }
        }

        private async Task GenerateThumbnailAsync(StickerItem sticker)
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "Thumbnails");
            Directory.CreateDirectory(folderPath);
            // Named by sticker id, so regenerating overwrites the previous thumbnail.
            string thumbnailPath = Path.Combine(folderPath, $"{sticker.Id:N}.png");
            CanvasDevice canvasDevice = CanvasDevice.GetSharedDevice();
            using (CanvasBitmap bitmap = await CanvasBitmap.LoadAsync(canvasDevice, sticker.FilePath))
            {
                // The scale is capped at 1, so images are never upscaled and the longer side is at
                // most 256 px, e.g. 1024×512 gives 256×128.
                double scale = Math.Min(1.0, 256.0 / Math.Max(bitmap.SizeInPixels.Width, bitmap.SizeInPixels.Height));
                float width = Math.Max(1f, (float)(bitmap.SizeInPixels.Width * scale));
                float height = Math.Max(1f, (float)(bitmap.SizeInPixels.Height * scale));
                using (CanvasRenderTarget renderTarget = new CanvasRenderTarget(canvasDevice, width, height, 96f))
                {
                    using (CanvasDrawingSession drawingSession = renderTarget.CreateDrawingSession())
                    using (ICanvasImage adjustedImage = PrintRasterCore.Adjusted(bitmap, new PrintRasterCore.Adjustments(sticker.RasterAdjustSaturation, sticker.RasterAdjustBrightness, sticker.RasterAdjustContrast, sticker.RasterAdjustHue)))
                    {
                        drawingSession.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
                        drawingSession.DrawImage(adjustedImage, new Windows.Foundation.Rect(0, 0, width, height), bitmap.Bounds);
                    }

                    await renderTarget.SaveAsync(thumbnailPath, CanvasBitmapFileFormat.Png);
                    sticker.Thumbnail = CreateImageSource(thumbnailPath);
                }
            }
        }

        private async Task RemoveStickerBackgroundAsync(StickerItem sticker)
        {
            if (Path.GetExtension(sticker.FilePath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                await ShowBackgroundRemovalUnavailableAsync(T("Library.svgNoRasterBackground", "SVG artwork does not have a raster background to remove."));
                return;
            }

            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "BackgroundRemoved");
            Directory.CreateDirectory(folderPath);
            // The sticker id in the name keeps stickers whose source files share a name from
            // overwriting each other's output.
            string outputPath = Path.Combine(folderPath, $"{Path.GetFileNameWithoutExtension(sticker.FilePath)}-{sticker.Id:N}.png");
            if (!Tracer.TryRemoveBackgroundFile(sticker.FilePath, outputPath, 0.5))
            {
                // Prefers the model error, then the load error, then a generic message.
                string message = Tracer.BackgroundModelError ?? Tracer.LastLoadError ?? T("Library.backgroundRemovalFailed", "BriroLia could not identify a clearly defined background in this image.");
                await ShowBackgroundRemovalUnavailableAsync(message);
                return;
            }

            // The snapshot is taken only after removal succeeded and before any state is mutated,
            // so one undo restores the original sticker.
            PushUndoSnapshot();
            StorageFile outputFile = await StorageFile.GetFileFromPathAsync(outputPath);
            // The new sticker keeps the old Id, so placements and groups referencing that id still
            // resolve to it.
            StickerItem result = await CreateStickerAsync(outputFile, sticker.Id, sticker.Name, sticker.WidthMm, sticker.HeightMm, true, true);
            // Styling settings are copied over from the old sticker onto the replacement.
            result.CropRasterToCutLine = sticker.CropRasterToCutLine;
            result.BorderWidthMm = sticker.BorderWidthMm;
            result.BorderColorHex = sticker.BorderColorHex;
            result.BorderAlignment = sticker.BorderAlignment;
            result.BorderBleed = sticker.BorderBleed;
            result.BackgroundFillColorHex = sticker.BackgroundFillColorHex;
            // Replaced in place by reference so list order is kept; a sticker not found in a list
            // is skipped.
            int stickerIndex = State.Stickers.IndexOf(sticker);
            if (stickerIndex >= 0)
            {
                State.Stickers[stickerIndex] = result;
            }

            foreach (StickerGroupItem libraryGroup in State.LibraryGroups)
            {
                int groupIndex = libraryGroup.Stickers.IndexOf(sticker);
                if (groupIndex >= 0)
                {
                    libraryGroup.Stickers[groupIndex] = result;
                }
            }

            State.SelectedSticker = result;
            // Matching by the old Id also matches the replacement, since both share it.
            foreach (PlacementItem placement in State.Placements.Where(placement => placement.StickerId == sticker.Id))
            {
                placement.FilePath = result.FilePath;
                placement.SvgPathData = result.SvgPathData;
                // Cut layers are replaced wholesale with the new sticker's layers.
                placement.CutLayers.Clear();
                placement.CutLayers.AddRange(result.CutLayers);
                placement.CropRasterToCutLine = result.CropRasterToCutLine;
            }

            State.RefreshSelectedCutLayers();
            RenderPlacements();
        }
    }
}
