/*
 * Renders the print sheet off-screen with Win2D and returns raw pixels. The background goes first:
 * an aspect-filled bitmap, a stretched SVG or the flat sheet colour. Each visible placement is
 * then drawn through the native raster core, optionally followed by cut outlines and a peel icon,
 * all in the placement's rotated frame. SVG input passes through SanitizeSvgForWin2D so it
 * stretches to whatever size it is drawn at, and intrinsic SVG sizes come from the viewBox or from
 * width/height lengths. Peel-tab geometry comes from the native core and is cached per placement.
 * AnyCutPathsOverlapAsync rasterises cut paths one at a time into a shared coverage mask to detect
 * overlap.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.Graphics.Canvas.Svg;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using BriroLia.Models;
using BriroLia.NativeCore;
using BriroLia.Views;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Storage.Streams;

namespace BriroLia;

public sealed partial class MainWindow
{
    // Stickers from the document being printed, by id; set while a bulk sheet renders so its
    // placements draw with their own border and fill, null otherwise.
    private Dictionary<Guid, StickerItem>? _printStickerOverride;
    // Peel icon SVG (Assets/peel.svg), read once; a missing file is remembered too.
    private string? _peelSvgXml;
    private bool _peelSvgMissing;

    /// <summary>
    /// Produces a BGRA buffer of the whole sheet at targetDpi; the returned width and height are
    /// the pixel size of that buffer.
    /// </summary>
    private async Task<(byte[] Bgra, int Width, int Height)> RenderSheetPixelsWin2DAsync(
        double targetDpi,
        bool drawCutPaths = false)
    {
        var sw = SheetView.Width;
        var sh = SheetView.Height;
        // Sheet sizes are in DIPs, so the pixel size is the DIP size times targetDpi / DipPerInch;
        // for example, a 1000 DIP side at a scale of 3 gives 3000 pixels.
        var scale = targetDpi / DipPerInch;
        // The Math.Max keeps the target at least 1×1 pixel even for a zero-sized sheet.
        var tw = Math.Max(1, (int)Math.Round(sw * scale));
        var th = Math.Max(1, (int)Math.Round(sh * scale));

        var device = CanvasDevice.GetSharedDevice();
        // Same background the on-screen preview shows (custom image, selected scene, or the sheet colour).
        var backgroundPath = ResolveEffectiveBackgroundPath();

        // At 96 DPI one drawing unit equals one pixel, so every later session applies the DPI
        // scale through its transform instead.
        using var rt = new CanvasRenderTarget(device, tw, th, 96.0f);
        using (var ds = rt.CreateDrawingSession())
        {
            // The target starts white, so any area the background leaves uncovered is white.
            ds.Clear(Microsoft.UI.Colors.White);
        }

        var sheetRect = new Rect(0, 0, sw, sh);

        CanvasBitmap bgBitmap = null;
        CanvasSvgDocument bgSvg = null;
        if (!string.IsNullOrWhiteSpace(backgroundPath))
        {
            if (Path.GetExtension(backgroundPath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
                bgSvg = await LoadSvgDocumentAsync(device, backgroundPath);
            else
                bgBitmap = await LoadExportBitmapAsync(device, backgroundPath);
        }

        // A using block on a null resource is legal and does nothing, so only the background kind
        // that was actually loaded gets disposed here.
        using (bgBitmap)
        using (bgSvg)
        using (var ds = rt.CreateDrawingSession())
        {
            // Maps sheet DIP coordinates to output pixels for everything drawn in this session.
            ds.Transform = Matrix3x2.CreateScale((float)scale);

            if (bgBitmap != null)
            {
                // Background image aspect-fills the whole sheet (same math as the preview) and is
                // clipped to it.
                var dest = AspectFillRect(bgBitmap.Bounds.Width, bgBitmap.Bounds.Height, sheetRect);
                using var clip = CanvasGeometry.CreateRectangle(device, sheetRect);
                using (ds.CreateLayer(1.0f, clip))
                    ds.DrawImage(bgBitmap, dest, bgBitmap.Bounds);
            }
            else if (bgSvg != null)
            {
                // The sanitizer stretches an SVG that has a viewBox to the full sheet size,
                // matching the bitmap path in effect but without cropping.
                ds.DrawSvg(bgSvg, new Size(sw, sh));
            }
            else
            {
                ds.FillRectangle(sheetRect, ParseColor(State.SheetBackgroundColor));
            }
        }

        // Draw stickers (placements). Cut-path previews are only drawn when requested,
        // never in print-only mode.
        foreach (var placement in State.Placements)
        {
            // Hidden placements are left out of the print entirely.
            if (!placement.Visible) continue;

            CanvasBitmap bmp = null;
            CanvasSvgDocument svg = null;
            // The file extension alone decides between the SVG and bitmap loaders; both return
            // null on failure.
            if (Path.GetExtension(placement.FilePath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
                svg = await LoadSvgDocumentAsync(device, placement.FilePath);
            else
                bmp = await LoadExportBitmapAsync(device, placement.FilePath);

            // Rendering stops with a JobException instead of producing a sheet with a missing
            // sticker.
            if (bmp == null && svg == null)
            {
                Diag($"[print-render] Could not load placement image '{placement.Name}' from '{placement.FilePath}'.");
                throw new JobException(L10n.Text(
                    "Render.stickerImageLoadFailed",
                    "BriroLia could not load \"{name}\" while rendering the sheet. The print job was stopped to prevent a blank sticker.",
                    ("name", placement.Name)));
            }

            var sourceWidth = 0.0;
            var sourceHeight = 0.0;
            // The SVG file is read again here only to get its intrinsic size; when neither a
            // viewBox nor width/height gives one, 0×0 is passed to the core.
            if (svg != null && TryReadSvgSize(await File.ReadAllTextAsync(placement.FilePath), out var svgWidth, out var svgHeight))
            {
                sourceWidth = svgWidth;
                sourceHeight = svgHeight;
            }

            // Each placement gets its own drawing session, and its bitmap or SVG is disposed when
            // that session ends.
            using (bmp)
            using (svg)
            using (var ds = rt.CreateDrawingSession())
            {
                ds.Transform = Matrix3x2.CreateScale((float)scale);

                var wDip = MmToDip(placement.WidthMm);
                var hDip = MmToDip(placement.HeightMm);
                // Placement X and Y are the sticker's centre, so these give the top-left corner of
                // its unrotated box, which the cut outlines and the peel icon use.
                var xDip = placement.X - wDip / 2;
                var yDip = placement.Y - hDip / 2;

                var previous = ds.Transform;
                // A sticker from the print override takes precedence over one from the current
                // state; with neither, the placement draws with no border, no fill and no
                // adjustments.
                var sticker = _printStickerOverride?.GetValueOrDefault(placement.StickerId);
                sticker ??= State.Stickers.FirstOrDefault(item => item.Id == placement.StickerId);
                // Cut paths are resolved only when the sticker has a fill colour or a border, the
                // only cases here that need them for drawing.
                var hasBg = sticker != null
                    && (sticker.BackgroundFillColorHex != null || sticker.BorderWidthMm > 0);
                PrintRasterCore.DrawPlacement(device, ds, new PrintRasterCore.Placement(
                    placement.X, placement.Y, wDip, hDip, placement.RotationDegrees,
                    hasBg
                        ? ResolveCutPathsCached(placement, false)
                            .Select(cut => cut.Data).ToList()
                        : new List<string>(),
                    placement.CropRasterToCutLine && !State.PrintOnly
                        ? RasterCropPaths(placement, wDip, hDip) : null,
                    sticker?.BackgroundFillColorHex,
                    sticker != null && sticker.BorderWidthMm > 0 ? MmToDip(sticker.BorderWidthMm) : 0,
                    sticker?.BorderColorHex ?? "#FFFFFF",
                    sticker?.BorderAlignment ?? "centered",
                    ArtFraming(placement),
                    sticker == null
                        ? PrintRasterCore.Adjustments.None
                        : new PrintRasterCore.Adjustments(
                            sticker.RasterAdjustSaturation, sticker.RasterAdjustBrightness,
                            sticker.RasterAdjustContrast, sticker.RasterAdjustHue),
                    sourceWidth, sourceHeight, sticker?.BorderBleed ?? false), bmp, svg);
                // Rotates around the placement centre, composed before the sheet scale, so the
                // outlines and icon below line up with the rotated art.
                ds.Transform = Matrix3x2.CreateRotation((float)(placement.RotationDegrees * Math.PI / 180.0), new Vector2((float)placement.X, (float)placement.Y)) * previous;

                // Die-cut outlines are drawn on top of the art, under the peel tab.
                if (drawCutPaths && !State.PrintOnly)
                {
                    foreach (var (pathData, isPerforation, sourceLayerId) in ResolveCutPathsWithSourceCached(placement, true))
                    {
                        // A path counts as die-cut only when its source layer id matches a layer
                        // on this placement that is flagged DieCut; paths without a source id
                        // never do.
                        var isDieCutLayer = sourceLayerId is { } sourceId
                            && placement.CutLayers.Any(layer => layer.Id == sourceId && layer.DieCut);

                        CanvasGeometry cutGeo;
                        try
                        {
                            // A path that fails to convert is logged and skipped, so one bad
                            // outline does not stop the render.
                            cutGeo = CutPathJsonToCanvasGeometry(device, pathData, wDip, hDip, xDip, yDip);
                        }
                        catch (Exception ex)
                        {
                            Diag($"[export-cut-geo] {ex}");
                            continue;
                        }

                        if (cutGeo == null) continue;

                        // Die-cut paths draw solid red, perforations draw dashed in CutPerfColor
                        // (4 units on, 3 off), and the remaining paths draw solid in CutKissColor,
                        // all with a 1-unit stroke.
                        var style = isDieCutLayer ? null : (isPerforation
                            ? new CanvasStrokeStyle { CustomDashStyle = new[] { 4.0f, 3.0f } }
                            : null);
                        ds.DrawGeometry(cutGeo, isDieCutLayer ? Microsoft.UI.Colors.Red : (isPerforation ? CutPerfColor : CutKissColor), 1.0f, style);
                        cutGeo.Dispose();
                    }
                }

                // The icon is drawn after the outlines so it sits on top of them.
                if (!State.PrintOnly && placement.PeelTabEnabled)
                    DrawPeelIcon(device, ds, placement, wDip, hDip, xDip, yDip);

                // Restores the scale-only transform; the session ends straight after.
                ds.Transform = previous;
            }

            bgBitmap = null;
            bgSvg = null;
        }

        return (rt.GetPixelBytes(), tw, th);
    }

    /// <summary>
    /// Returns null on any read or parse failure after logging it; callers treat null as "could not
    /// load".
    /// </summary>
    private static async Task<CanvasSvgDocument> LoadSvgDocumentAsync(ICanvasResourceCreator rc, string path)
    {
        try
        {
            // Win2D's SVG parser rejects some common editor metadata and preambles.
            var originalSvg = await File.ReadAllTextAsync(path);
            var sanitizedSvg = SanitizeSvgForWin2D(originalSvg);
            return CanvasSvgDocument.LoadFromXml(rc, sanitizedSvg);
        }
        catch (Exception ex)
        {
            Diag($"[canvas-svg] {ex}");
            return null;
        }
    }

    /// <summary>
    /// Reports whether any two cut paths cover the same area, working on a raster of
    /// frame.PixelWidth × frame.PixelHeight pixels. Fewer than two paths can never overlap.
    /// </summary>
    private static Task<bool> AnyCutPathsOverlapAsync(IReadOnlyList<string> pathData, UnionFrame frame)
    {
        if (pathData.Count < 2) return Task.FromResult(false);

        return Task.Run(() =>
        {
            try
            {
                var width = frame.PixelWidth;
                var height = frame.PixelHeight;
                var device = CanvasDevice.GetSharedDevice();
                // One flag per pixel, in the same row-major order as the 4-byte pixels from
                // GetPixelBytes, records whether an earlier path already covered that pixel.
                var covered = new bool[width * height];
                var hasPrevious = false;
                XNamespace svgNs = "http://www.w3.org/2000/svg";

                foreach (var path in pathData)
                {
                    // Each path is wrapped in its own SVG whose viewBox is the frame, stretched
                    // with preserveAspectRatio none so that path coordinates map onto the pixel
                    // grid.
                    var doc = new XDocument(new XElement(svgNs + "svg",
                        new XAttribute("viewBox", frame.ViewBox),
                        new XAttribute("width", "100%"),
                        new XAttribute("height", "100%"),
                        new XAttribute("preserveAspectRatio", "none"),
                        new XElement(svgNs + "path",
                            new XAttribute("d", path),
                            new XAttribute("fill", "white"),
                            new XAttribute("stroke", "none"))));

                    using var svg = CanvasSvgDocument.LoadFromXml(device, doc.ToString(SaveOptions.DisableFormatting));
                    using var target = new CanvasRenderTarget(device, width, height, 96.0f);
                    using (var ds = target.CreateDrawingSession())
                    {
                        // The target starts transparent, so only pixels inside the filled path
                        // have alpha.
                        ds.Clear(Microsoft.UI.Colors.Transparent);
                        ds.DrawSvg(svg, new Size(width, height));
                    }

                    var pixels = target.GetPixelBytes();
                    var overlapCount = 0;
                    for (int i = 0, px = 0; i + 3 < pixels.Length; i += 4, px++)
                    {
                        // Pixels with alpha below 128 count as uncovered, which keeps faint
                        // anti-aliased edges from registering as overlap.
                        if (pixels[i + 3] < 128) continue;
                        // The count restarts for each path, so one path must share more than 8
                        // pixels with the earlier ones; a 9th shared pixel returns true at once.
                        if (hasPrevious && covered[px] && ++overlapCount > 8) return true;
                        covered[px] = true;
                    }
                    hasPrevious = true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Diag($"[union-overlap] {ex}");
                // An error is reported as overlap, so any caller that checks this result treats a
                // set it could not check the same as an overlapping set.
                return true;
            }
        });
    }

    private async Task<byte[]?> RenderSheetJpegAsync(bool drawCutPaths = false)
    {
        // Sheets for print are rendered at a fixed 300 DPI and handed to SheetRenderer with their
        // pixel size for encoding.
        var (bgra, tw, th) = await RenderSheetPixelsWin2DAsync(300, drawCutPaths: drawCutPaths);
        return await SheetRenderer.EncodeWithMarginsAsync(bgra, tw, th);
    }

    /// <summary>
    /// Loads a placement or background bitmap at full resolution for an off-screen render. Null
    /// when the file cannot be read or decoded.
    /// </summary>
    private static async Task<CanvasBitmap?> LoadExportBitmapAsync(ICanvasResourceCreator rc, string path)
    {
        try
        {
            // The stream stays open until LoadAsync has finished, because the await happens inside
            // the using scope.
            using var stream = File.OpenRead(path);
            return await CanvasBitmap.LoadAsync(rc, stream.AsRandomAccessStream());
        }
        catch (Exception ex)
        {
            Diag($"[export-bitmap] {ex}");
            return null;
        }
    }

    /// <summary>
    /// The source scaled to cover the frame, keeping its aspect, and centred: a 200×100 source in a
    /// 100×100 frame gives 200×100 at x = −50. A source with no size fills the frame.
    /// </summary>
    private static Rect AspectFillRect(double sourceWidth, double sourceHeight, Rect frame)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0) return frame;
        // The larger of the two ratios makes both sides at least cover the frame; for a 200×100
        // source in a 100×100 frame the ratios are 0.5 and 1, so the scale is 1, w = 200, and x =
        // (100 − 200) / 2 = −50.
        double scale = Math.Max(frame.Width / sourceWidth, frame.Height / sourceHeight);
        double w = sourceWidth * scale, h = sourceHeight * scale;
        return new Rect(frame.X + (frame.Width - w) / 2, frame.Y + (frame.Height - h) / 2, w, h);
    }

    /// <summary>
    /// Draws the peel icon on the placement's peel tab: centred on the tab's content box, sized to
    /// its shorter side and turned to the tab's outward direction. The session is expected in the
    /// placement's rotated frame, with the placement's top-left corner at (left, top). Nothing is
    /// drawn when the tab cannot be resolved or the icon asset is missing.
    /// </summary>
    private void DrawPeelIcon(ICanvasResourceCreator rc, CanvasDrawingSession ds, PlacementItem placement,
        double w, double h, double left, double top)
    {
        if (ResolvePeelInfo(placement) is not { } info) return;
        if (GetPeelSvgXml() is not { } xml) return;
        // Cx and Cy are fractions of the placement box, so they are scaled by its size and offset
        // by its top-left corner.
        double cx = left + info.Cx * w;
        double cy = top + info.Cy * h;
        // The icon is a square the size of the tab box's shorter side, and never smaller than 1
        // DIP.
        double size = Math.Max(1, Math.Min(MmToDip(info.BoxWmm), MmToDip(info.BoxHmm)));
        var saved = ds.Transform;
        try
        {
            // The SVG document is rebuilt from the cached XML on every call and disposed right
            // after drawing.
            using var svg = CanvasSvgDocument.LoadFromXml(rc, xml);
            // CreateRotation takes radians, so OutwardAngle is used as a radian angle about the
            // icon's own centre.
            ds.Transform = Matrix3x2.CreateRotation((float)info.OutwardAngle, new Vector2((float)cx, (float)cy)) * saved;
            ds.DrawSvg(svg, new Size(size, size), new Vector2((float)(cx - size / 2), (float)(cy - size / 2)));
        }
        catch (Exception ex)
        {
            Diag($"[peel-icon] {ex}");
        }
        finally
        {
            // The caller's transform is restored even when loading or drawing fails.
            ds.Transform = saved;
        }
    }

    /// <summary>
    /// The resolved perforation outline (margin and corners applied, no tab) of the layer the peel
    /// tab sits on, as cut-path JSON; the layer's own path when the core resolves none.
    /// </summary>
    private string? ResolvePerfPathForPeelIcon(PlacementItem placement, CutLayerDto cutLayer)
    {
        // The first resolved path whose source layer matches the peel-tab layer wins.
        foreach (var (d, _, sourceLayerId) in ResolvePlacementCutPathsWithSource(placement, includePeelTab: false))
        {
            if (sourceLayerId == cutLayer.Id) return d;
        }
        // With no match, the layer's own path JSON is used as is, or null when the layer has no
        // path.
        return cutLayer.Path?.GetRawText();
    }

    private string GetPeelSvgXml()
    {
        // The XML is read once per window; a missing or unreadable file is also remembered, so the
        // disk is not checked again.
        if (_peelSvgXml != null) return _peelSvgXml;
        if (_peelSvgMissing) return null;
        try
        {
            var peelPath = Path.Combine(AppContext.BaseDirectory, "Assets", "peel.svg");
            if (!File.Exists(peelPath))
            {
                _peelSvgMissing = true;
                return null;
            }
            _peelSvgXml = SanitizeSvgForWin2D(File.ReadAllText(peelPath));
            return _peelSvgXml;
        }
        catch (Exception ex)
        {
            Diag($"[peel-svg-load] {ex}");
            // A read failure is treated like a missing file, so the icon stays off until the
            // window is recreated.
            _peelSvgMissing = true;
            return null;
        }
    }

    private static string SanitizeSvgForWin2D(string svg)
    {
        // Everything before the first "<svg" is dropped, which removes preambles such as an XML
        // declaration or DOCTYPE ahead of the root element.
        var firstSvgTag = svg.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
        var xmlSource = firstSvgTag >= 0 ? svg[firstSvgTag..] : svg;
        try
        {
            var document = XDocument.Parse(xmlSource);
            var root = document.Root;
            // When the text parses but the root is not an svg element, the trimmed text is
            // returned unchanged.
            if (root is not { Name.LocalName: "svg" })
                return xmlSource;

            // Normalize the art to its own coordinate system, then explicitly stretch it
            // to the exact frame instead of relying on Win2D's default fit alignment.
            if (root.Attribute("viewBox") == null && TryReadSvgSize(xmlSource, out var width, out var height))
                root.SetAttributeValue("viewBox", "0 0 " + width.ToString(CultureInfo.InvariantCulture) + " " + height.ToString(CultureInfo.InvariantCulture));

            // Only art with a viewBox is switched to stretch; art without one keeps its own width
            // and height.
            if (root.Attribute("viewBox") != null)
            {
                root.SetAttributeValue("width", "100%");
                root.SetAttributeValue("height", "100%");
                root.SetAttributeValue("preserveAspectRatio", "none");
            }

            return document.ToString(SaveOptions.DisableFormatting);
        }
        catch { return xmlSource; }
    }

    /// <summary>
    /// Gives the SVG's intrinsic size in user units, or pixels for length attributes, and returns
    /// false when no positive size can be found.
    /// </summary>
    private static bool TryReadSvgSize(string svg, out double width, out double height)
    {
        width = 0;
        height = 0;
        try
        {
            var root = XDocument.Parse(svg).Root;
            if (root == null) return false;

            var viewBox = root.Attribute("viewBox")?.Value;
            if (!string.IsNullOrWhiteSpace(viewBox))
            {
                // Only a viewBox with exactly four numbers and a positive width and height is
                // used; anything else falls through to the width/height attributes.
                var parts = viewBox.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 4
                    && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                    && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out height)
                    && width > 0 && height > 0)
                {
                    return true;
                }
            }

            // Both attributes must convert to positive lengths; for example, width="72pt" gives 72
            // × 4/3 = 96 pixels.
            return TryReadSvgLength(root.Attribute("width")?.Value, out width)
                && TryReadSvgLength(root.Attribute("height")?.Value, out height)
                && width > 0 && height > 0;
        }
        catch { return false; }
    }

    private static bool TryReadSvgLength(string value, out double pixels)
    {
        pixels = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // The value must be a plain number followed by an optional letter unit, so percentages
        // such as "100%" do not match and return false.
        var match = Regex.Match(value.Trim(), @"^([+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)\s*([a-zA-Z]*)$");
        if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return false;

        // An unknown unit such as "em" gets a factor of 0, which makes the method return false.
        var factor = match.Groups[2].Value.ToLowerInvariant() switch
        {
            "px" or "" => 1.0,
            "pt" => 4.0 / 3.0,
            "pc" => 16.0,
            "in" => 96.0,
            "cm" => 96.0 / 2.54,
            "mm" => 96.0 / MmPerInch,
            _ => 0.0
        };
        pixels = number * factor;
        // Zero and negative lengths are rejected together with unknown units.
        return factor > 0 && pixels > 0;
    }

    /// <summary>
    /// Reads only the width and height attributes, ignoring the viewBox, and succeeds only when
    /// both carry a physical unit.
    /// </summary>
    private static bool TryReadSvgPhysicalSizeMM(string svg, out double widthMm, out double heightMm)
    {
        widthMm = 0; heightMm = 0;
        try
        {
            var root = XDocument.Parse(svg).Root;
            if (root == null) return false;
            return TryReadSvgPhysicalLengthMM(root.Attribute("width")?.Value, out widthMm)
                && TryReadSvgPhysicalLengthMM(root.Attribute("height")?.Value, out heightMm)
                && widthMm > 0 && heightMm > 0;
        }
        catch { return false; }
    }

    private static bool TryReadSvgPhysicalLengthMM(string value, out double mm)
    {
        mm = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var match = Regex.Match(value.Trim(),
            @"^([+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)\s*([a-zA-Z]*)$");
        if (!match.Success || !double.TryParse(match.Groups[1].Value,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return false;
        // Converts to millimetres; for example, "2cm" gives 20 and "72pt" gives MmPerInch, which
        // is one inch.
        var factor = match.Groups[2].Value.ToLowerInvariant() switch
        {
            "mm" => 1.0,
            "cm" => 10.0,
            "in" => MmPerInch,
            "pt" => MmPerInch / 72.0,
            "pc" => MmPerInch / 6.0,
            _ => 0.0            // px or unitless — not authoritative for physical size
        };
        mm = number * factor;
        // A zero factor (px, unitless or unknown unit) or a non-positive length gives false.
        return factor > 0 && mm > 0;
    }

    /// <summary>
    /// Resolves the peel-tab geometry for a placement via the native core. Null when the tab is off,
    /// the target cut layer has no path, no perforation path is found, or resolution fails.
    /// </summary>
    private PeelInfo? ResolvePeelInfo(PlacementItem placement)
    {
        if (!placement.PeelTabEnabled) return null;
        var targetLayerId = AppState.PeelTabTargetLayerId(placement);
        var cutLayer = CutSvgBuilder.EffectiveCutLayers(placement)
            .FirstOrDefault(l => l.Id == targetLayerId && l.Path is { ValueKind: not JsonValueKind.Undefined });
        if (cutLayer?.Path is null) return null;
        // A missing radius defaults to 6 mm and is clamped to 2–10 mm; the lateral offset defaults
        // to 0 and is clamped to ±250 mm.
        var radius = Math.Clamp(placement.PeelTab?.RadiusMM ?? 6, 2, 10);
        var offset = Math.Clamp(placement.PeelTab?.LateralOffsetMM ?? 0, -250, 250);
        var perfJson = ResolvePerfPathForPeelIcon(placement, cutLayer);
        if (perfJson is null) return null;
        // The key covers size rounded to two decimals, the target layer, radius, offset and a
        // string hash of the perforation path, so a change to any of these forces the core to
        // resolve again.
        var key = $"{placement.WidthMm:0.##}x{placement.HeightMm:0.##}|{targetLayerId}|{radius}|{offset}|{perfJson.GetHashCode()}";
        // A cached null is also returned on a hit, so a failed resolution is not retried until the
        // key changes.
        if (_peelInfoCache.TryGetValue(placement.Id, out var cached) && cached.Key == key) return cached.Info;

        PeelInfo? info = null;
        long pathHandle = 0, perfHandle = 0, kissHandle = 0;
        try
        {
            // Only a positive handle counts as a valid native path.
            pathHandle = Core.CutPathFromJson(perfJson);
            if (pathHandle > 0)
            {
                var raw = Core.MarshalAndFree(Core.PeelTabResolve(pathHandle, placement.WidthMm, placement.HeightMm, radius, offset));
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    using var doc = JsonDocument.Parse(raw);
                    // The perforation and kiss-chord handles are read only so they can be freed
                    // below; only the content box and outward angle are kept.
                    if (doc.RootElement.TryGetProperty("perfPath", out var p)) perfHandle = p.GetInt64();
                    if (doc.RootElement.TryGetProperty("kissChord", out var k)) kissHandle = k.GetInt64();
                    info = new PeelInfo(
                        doc.RootElement.GetProperty("contentCenterNormalizedX").GetDouble(),
                        doc.RootElement.GetProperty("contentCenterNormalizedY").GetDouble(),
                        doc.RootElement.GetProperty("contentBoxSizeMmWidth").GetDouble(),
                        doc.RootElement.GetProperty("contentBoxSizeMmHeight").GetDouble(),
                        doc.RootElement.GetProperty("outwardAngle").GetDouble());
                }
            }
        }
        catch (Exception ex)
        {
            Diag($"[peel-info] {ex}");
            info = null;
        }
        finally
        {
            // All three native handles are freed here whether or not parsing succeeded.
            if (pathHandle > 0) Core.CutPathFree(pathHandle);
            if (perfHandle > 0) Core.CutPathFree(perfHandle);
            if (kissHandle > 0) Core.CutPathFree(kissHandle);
        }
        // Failures are cached along with successes under the same key.
        _peelInfoCache[placement.Id] = (key, info);
        return info;
    }
}
