/*
 * Saves and restores undo snapshots of the sticker sheet and handles several canvas and library
 * helpers. CapturePlacementSnapshot copies every placement into a PlacementDto and every sticker
 * into a StickerImageState, along with the selected id and the auto-packed set.
 * RestorePlacementSnapshot first writes those values back onto stickers that still exist, then
 * rebuilds the placements from them, then refreshes, redraws and saves the library. The remaining
 * methods cover a one-page JPEG PDF writer, hit testing, marquee and multi-selection, edge
 * snapping with guide lines drawn on RulerLayer, sheet centering, background export, colour
 * parsing and two image caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Models;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Line = Microsoft.UI.Xaml.Shapes.Line;

namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// The peel tab is kept only when PeelTabEnabled is true, and a missing PeelTab becomes a new
    /// dto with Enabled = true. RestorePlacementSnapshot reads PeelTab?.Enabled, so an enabled
    /// placement comes back enabled and a disabled one comes back disabled. Each sticker's cut
    /// layers pass through CloneCutLayer. The auto-packed ids go into a new HashSet.
    /// </summary>
    private PlacementSnapshot CapturePlacementSnapshot() =>
        new(
            State.SelectedPlacement?.Id,
            State.Placements.Select(p => new PlacementDto
            {
                Id = p.Id,
                StickerID = p.StickerId,
                PositionX = p.X,
                PositionY = p.Y,
                SizeWidth = p.WidthMm,
                SizeHeight = p.HeightMm,
                RotationDegrees = p.RotationDegrees,
                Quantity = p.Quantity,
                Visible = p.Visible,
                PerfCut = p.PerfCut,
                PeelTab = p.PeelTabEnabled ? p.PeelTab ?? new PeelTabDto { Enabled = true } : null,
                PeelTabLayerID = p.PeelTabEnabled ? p.PeelTabLayerId : null,
                RasterScale = p.RasterScale,
                RasterScaleY = p.RasterScaleY,
                RasterStretch = p.RasterStretch,
                RasterOffsetX = p.RasterOffsetX,
                RasterOffsetY = p.RasterOffsetY,
                RasterRotationDegrees = p.RasterRotationDegrees,
            }).ToList(),
            State.Stickers.Select(s => new StickerImageState(s.Id, s.FilePath, s.WidthMm, s.HeightMm, s.SvgPathData, s.Thumbnail,
                s.CutLayers.Select(CloneCutLayer).ToList(),
                s.MergeSingleOutline,
                s.MergedOutlinePath,
                s.UnifiedOutline,
                s.UnifiedOutlinePath,
                s.CropRasterToCutLine,
                s.RasterAdjustSaturation,
                s.RasterAdjustBrightness,
                s.RasterAdjustContrast,
                s.RasterAdjustHue,
                s.BorderWidthMm,
                s.BorderColorHex,
                s.BorderAlignment,
                s.BorderBleed,
                s.BackgroundFillColorHex)).ToList(),
            _autoPackedStickerIds.ToHashSet());

    /// <summary>
    /// Stickers are restored before placements because each rebuilt placement reads Name, FilePath,
    /// SvgPathData and outline settings from its sticker. Stickers in State that are absent from
    /// the snapshot keep their current values.
    /// </summary>
    private void RestorePlacementSnapshot(PlacementSnapshot snapshot)
    {
        foreach (var snap in snapshot.Stickers)
        {
            var sticker = State.Stickers.FirstOrDefault(s => s.Id == snap.Id);
            if (sticker == null)
            {
                // A snapshot sticker whose id is no longer in State is skipped, so nothing is
                // recreated.
                continue;
            }
            sticker.FilePath = snap.FilePath;
            sticker.WidthMm = snap.WidthMm;
            sticker.HeightMm = snap.HeightMm;
            sticker.SvgPathData = snap.SvgPathData;
            sticker.Thumbnail = snap.Thumbnail;
            // The list is refilled in place, and every layer passes through CloneCutLayer again,
            // rather than the snapshot's list being handed over.
            sticker.CutLayers.Clear();
            sticker.CutLayers.AddRange(snap.CutLayers.Select(CloneCutLayer));
            sticker.MergeSingleOutline = snap.MergeSingleOutline;
            sticker.MergedOutlinePath = snap.MergedOutlinePath;
            sticker.UnifiedOutline = snap.UnifiedOutline;
            sticker.UnifiedOutlinePath = snap.UnifiedOutlinePath;
            sticker.CropRasterToCutLine = snap.CropRasterToCutLine;
            sticker.RasterAdjustSaturation = snap.RasterAdjustSaturation;
            sticker.RasterAdjustBrightness = snap.RasterAdjustBrightness;
            sticker.RasterAdjustContrast = snap.RasterAdjustContrast;
            sticker.RasterAdjustHue = snap.RasterAdjustHue;
            sticker.BorderWidthMm = snap.BorderWidthMm;
            sticker.BorderColorHex = snap.BorderColorHex;
            sticker.BorderAlignment = snap.BorderAlignment;
            sticker.BorderBleed = snap.BorderBleed;
            sticker.BackgroundFillColorHex = snap.BackgroundFillColorHex;
        }

        // Called after sticker layers and outlines have been overwritten and before placements are
        // rebuilt from them.
        ClearCutPathCaches();
        // Placements are replaced outright, so any placement added after the snapshot disappears.
        State.Placements.Clear();
        foreach (var dto in snapshot.Placements)
        {
            var sticker = State.Stickers.FirstOrDefault(s => s.Id == dto.StickerID);
            if (sticker is null)
            {
                // A placement whose sticker is gone is dropped, so the restored list can be
                // shorter than the snapshot.
                continue;
            }
            // Non-positive raster scales fall back to usable values. RasterScale 0 with
            // RasterScaleY 0 gives 1 and 1. RasterScale 1.5 with RasterScaleY 0 gives 1.5 and 1.5.
            State.Placements.Add(new PlacementItem
            {
                Id = dto.Id,
                StickerId = dto.StickerID,
                Name = sticker.Name,
                FilePath = sticker.FilePath,
                X = dto.PositionX,
                Y = dto.PositionY,
                WidthMm = dto.SizeWidth,
                HeightMm = dto.SizeHeight,
                RotationDegrees = dto.RotationDegrees,
                Quantity = dto.Quantity,
                Visible = dto.Visible,
                PerfCut = dto.PerfCut,
                PeelTabEnabled = dto.PeelTab?.Enabled ?? false,
                PeelTabLayerId = dto.PeelTabLayerID,
                PeelTab = dto.PeelTab,
                SvgPathData = sticker.SvgPathData,
                CropRasterToCutLine = sticker.CropRasterToCutLine,
                UnifiedOutline = sticker.UnifiedOutline,
                UnifiedOutlinePath = sticker.UnifiedOutlinePath,
                RasterScale = dto.RasterScale <= 0 ? 1d : dto.RasterScale,
                RasterScaleY = dto.RasterScaleY <= 0 ? (dto.RasterScale <= 0 ? 1d : dto.RasterScale) : dto.RasterScaleY,
                RasterStretch = dto.RasterStretch,
                RasterOffsetX = dto.RasterOffsetX,
                RasterOffsetY = dto.RasterOffsetY,
                RasterRotationDegrees = dto.RasterRotationDegrees,
            });
            // The sticker's own cut layers are added here as they are, without going through
            // CloneCutLayer.
            State.Placements.Last().CutLayers.AddRange(sticker.CutLayers);
        }

        // The saved selection is looked up by id. If it is null or no longer present, the first
        // placement is selected, and an empty sheet gives null.
        State.SelectedPlacement = State.Placements.FirstOrDefault(p => p.Id == snapshot.SelectedPlacementId) ?? State.Placements.FirstOrDefault();
        // The set is refilled in place rather than reassigned, so the same set instance is kept.
        _autoPackedStickerIds.Clear();
        _autoPackedStickerIds.UnionWith(snapshot.AutoPackedStickerIds);
        // Runs after placements and selection are final: selection-derived layer state, then
        // cut-path nodes, then rendering, then SaveAutoLibrary to persist the restored sticker
        // settings.
        State.RefreshSelectedCutLayers();
        State.NotifyCutLayerSelection();
        State.NotifyPlacementEdited();
        RefreshCutPathNodes();
        RenderPlacements();
        SaveAutoLibrary();
    }

    /// <summary>
    /// Writes a minimal PDF 1.4 with five objects: catalog, page tree, one page, a DCTDecode image
    /// XObject holding the JPEG bytes unchanged, and a content stream. The content stream's cm
    /// matrix scales the unit image square to pageWidthPt by pageHeightPt, so the image fills the
    /// whole page whatever its pixel aspect.
    /// </summary>
    private static byte[] BuildSingleImagePdf(byte[] jpgBytes, double pageWidthPt, double pageHeightPt)
    {
        (int width, int height) = ReadJpegSize(jpgBytes);
        var content = Encoding.ASCII.GetBytes($"q\n{Fmt(pageWidthPt)} 0 0 {Fmt(pageHeightPt)} 0 0 cm\n/Im0 Do\nQ\n");
        using var stream = new MemoryStream();
        // Index 0 is a placeholder, so offsets[id] is the byte offset of object id and the xref
        // loop can read entries 1 to 5.
        var offsets = new List<long> { 0 };
        void WriteAscii(string value)
        {
            var bytes = Encoding.ASCII.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }
        void BeginObject(int id)
        {
            // The offset is taken before the "id 0 obj" header because the xref table must point
            // at that header.
            offsets.Add(stream.Position);
            WriteAscii($"{id} 0 obj\n");
        }

        WriteAscii("%PDF-1.4\n");
        BeginObject(1); WriteAscii("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        BeginObject(2); WriteAscii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
        BeginObject(3); WriteAscii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Fmt(pageWidthPt)} {Fmt(pageHeightPt)}] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>\nendobj\n");
        BeginObject(4); WriteAscii($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpgBytes.Length} >>\nstream\n");
        // The newline before endstream lies outside /Length, which matches jpgBytes.Length
        // exactly.
        stream.Write(jpgBytes, 0, jpgBytes.Length); WriteAscii("\nendstream\nendobj\n");
        BeginObject(5); WriteAscii($"<< /Length {content.Length} >>\nstream\n");
        // The content string already ends in a newline, so endstream follows directly and /Length
        // is content.Length.
        stream.Write(content, 0, content.Length); WriteAscii("endstream\nendobj\n");
        long xref = stream.Position;
        // Entry 0 is the free-list head with generation 65535. Each entry is a 10-digit offset, a
        // 5-digit generation and a type letter. "%PDF-1.4\n" is 9 bytes, so object 1 is written as
        // "0000000009 00000 n".
        WriteAscii("xref\n0 6\n0000000000 65535 f \n");
        for (int i = 1; i <= 5; i++) WriteAscii($"{offsets[i]:0000000000} 00000 n \n");
        // startxref gives the byte offset where the "xref" keyword begins.
        WriteAscii($"trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return stream.ToArray();
    }

    /// <summary>
    /// Walks the JPEG segments starting after the 2-byte start marker and returns the size from the
    /// first SOF0–SOF3 frame header. Each segment length is big-endian and counts its own two
    /// bytes, so the next marker is at i + 2 + length. Bytes other than 0xFF are stepped over one
    /// at a time.
    /// </summary>
    private static (int Width, int Height) ReadJpegSize(byte[] jpgBytes)
    {
        int i = 2;
        // The bound keeps i + 8 inside the array. If no frame header turns up first, the method
        // returns (1, 1).
        while (i + 8 < jpgBytes.Length)
        {
            if (jpgBytes[i] != 0xFF) { i++; continue; }
            byte marker = jpgBytes[i + 1];
            int length = (jpgBytes[i + 2] << 8) + jpgBytes[i + 3];
            if (marker >= 0xC0 && marker <= 0xC3)
            {
                // A frame header's payload is the length (2 bytes), precision (1), height (2) and
                // width (2). Bytes 01 E0 02 80 at i+5..i+8 give height 480 and width 640.
                int height = (jpgBytes[i + 5] << 8) + jpgBytes[i + 6];
                int width = (jpgBytes[i + 7] << 8) + jpgBytes[i + 8];
                return (width, height);
            }
            i += 2 + length;
        }
        return (1, 1);
    }


    /// <summary>
    /// Tests placements from last to first, so a later placement wins where two overlap. The point
    /// first passes through PlacementPointToLocal. It is then checked against a box of the
    /// placement's mm size converted to DIP and centred on X,Y. Finally PointInVisiblePlacementArea
    /// narrows the hit.
    /// </summary>
    private PlacementItem? HitTest(Point point)
    {
        foreach (var p in State.Placements.AsEnumerable().Reverse())
        {
            var local = PlacementPointToLocal(p, point);
            var width = MmToDip(p.WidthMm);
            var height = MmToDip(p.HeightMm);
            var left = p.X - width / 2;
            var top = p.Y - height / 2;
            if (local.X >= left && local.X <= left + width && local.Y >= top && local.Y <= top + height &&
                PointInVisiblePlacementArea(p, local, width, height, left, top))
            {
                return p;
            }
        }
        return null;
    }

    /// <summary>
    /// An empty id set means single selection, which falls back to SelectedPlacement or nothing.
    /// Otherwise results follow State.Placements order, and ids with no matching placement are
    /// ignored.
    /// </summary>
    private IEnumerable<PlacementItem> SelectedPlacements()
    {
        if (State.SelectedPlacementIds.Count == 0)
        {
            if (State.SelectedPlacement is not null)
            {
                yield return State.SelectedPlacement;
            }
            yield break;
        }

        foreach (var p in State.Placements.Where(p => State.SelectedPlacementIds.Contains(p.Id)))
        {
            yield return p;
        }
    }

    /// <summary>
    /// Only each placement's centre, converted with WorldToScreen, is tested, so a placement counts
    /// as selected exactly when its centre lies in the box. Corners are normalised, so dragging
    /// from (300,200) to (100,50) gives x 100..300 and y 50..200.
    /// </summary>
    private void FinishMarqueeSelection(Point end)
    {
        if (marqueeRect is not null)
        {
            CanvasHost.Children.Remove(marqueeRect);
            marqueeRect = null;
        }

        var minX = Math.Min(marqueeStart.X, end.X);
        var minY = Math.Min(marqueeStart.Y, end.Y);
        var maxX = Math.Max(marqueeStart.X, end.X);
        var maxY = Math.Max(marqueeStart.Y, end.Y);
        State.SelectedPlacementIds.Clear();
        foreach (var p in State.Placements)
        {
            var screen = WorldToScreen(p.X, p.Y);
            if (screen.X >= minX && screen.X <= maxX && screen.Y >= minY && screen.Y <= maxY)
            {
                State.SelectedPlacementIds.Add(p.Id);
            }
        }

        // The ids are copied before SelectedPlacement is set and written back afterwards, so the
        // final set equals the marquee result whatever the setter does to it. SelectedPlacement
        // becomes the first match in Placements order, or null.
        var selectedIds = State.SelectedPlacementIds.ToList();
        State.SelectedPlacement = State.Placements.FirstOrDefault(p => selectedIds.Contains(p.Id));
        State.SelectedPlacementIds.Clear();
        foreach (var id in selectedIds)
        {
            State.SelectedPlacementIds.Add(id);
        }
        RenderPlacements();
    }

    /// <summary>
    /// Holding either Ctrl or Shift counts as multi-select.
    /// </summary>
    private static bool IsMultiSelectPressed()
    {
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control);
        var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift);
        return ctrl.HasFlag(CoreVirtualKeyStates.Down) || shift.HasFlag(CoreVirtualKeyStates.Down);
    }

    /// <summary>
    /// Centres the scaled sheet in CanvasHost but never lets the offset drop below 24. With a host
    /// 1000 wide, a 600-wide sheet at zoom 1 gives panX 200, while a 1200-wide sheet gives -100,
    /// clamped to 24.
    /// </summary>
    private void CenterSheet()
    {
        if (CanvasHost is null || SheetView is null)
            return;

        panX = Math.Max(24, (CanvasHost.ActualWidth - ViewSheetWidth * zoom) / 2);
        panY = Math.Max(24, (CanvasHost.ActualHeight - ViewSheetHeight * zoom) / 2);
        SheetCanvasControl?.Invalidate();
        UpdateRulers();
    }

    /// <summary>
    /// Clearing RulerLayer also removes any snap guides currently drawn on it.
    /// </summary>
    private void UpdateRulers()
    {
        if (RulerLayer is null || SheetView is null)
            return;

        RulerLayer.Children.Clear();
        SheetCanvasControl?.Invalidate();
    }

    /// <summary>
    /// Alpha is clamped to 0..1 before scaling, and the cast truncates, so 0.5 gives 127.
    /// </summary>
    private static Windows.UI.Color WithRulerAlpha(Windows.UI.Color c, double alpha) =>
        ColorHelper.FromArgb((byte)(Math.Clamp(alpha, 0d, 1d) * 255d), c.R, c.G, c.B);

    /// <summary>
    /// Each source pairs an edge or centre of the selection bounds with its offset from placement X
    /// or Y. Setting X to target minus that offset puts the edge on the target. If bounds.Left is
    /// 105 and X is 150, the offset is -45, so target 100 gives X 145. X targets use the safety
    /// margin, while Y targets use the sheet edges 0 and Height. Only visible placements other than
    /// this one add targets. Matches must be within 8 units, the first hit in left, right, centre
    /// order wins, and at most one X and one Y snap happen.
    /// </summary>
    private void ApplySnap(PlacementItem placement)
    {
        // Old guides are removed first, so they disappear even when snapping is turned off.
        ClearSnapGuides();
        if (!State.SnapEnabled)
            return;

        var bounds = SelectionBoundsLocal(placement);
        var sourceX = new[] { (bounds.Left, bounds.Left - placement.X), (bounds.Right, bounds.Right - placement.X), (bounds.Left + bounds.Width / 2, bounds.Left + bounds.Width / 2 - placement.X) };
        var sourceY = new[] { (bounds.Top, bounds.Top - placement.Y), (bounds.Bottom, bounds.Bottom - placement.Y), (bounds.Top + bounds.Height / 2, bounds.Top + bounds.Height / 2 - placement.Y) };
        var margin = MmToDip(State.SafetyMarginMm);
        var targetsX = new List<double> { margin, SheetView.Width - margin, SheetView.Width / 2 };
        var targetsY = new List<double> { 0, SheetView.Height, SheetView.Height / 2 };
        foreach (var other in State.Placements)
        {
            if (other.Id == placement.Id || !other.Visible)
                continue;
            var otherBounds = SelectionBoundsLocal(other);
            targetsX.Add(otherBounds.Left);
            targetsX.Add(otherBounds.Left + otherBounds.Width / 2);
            targetsX.Add(otherBounds.Right);
            targetsY.Add(otherBounds.Top);
            targetsY.Add(otherBounds.Top + otherBounds.Height / 2);
            targetsY.Add(otherBounds.Bottom);
        }

        foreach (var source in sourceX)
        {
            var snapped = false;
            foreach (var target in targetsX)
            {
                if (Math.Abs(source.Item1 - target) < 8)
                {
                    placement.X = target - source.Item2;
                    AddSnapGuide(target, true);
                    snapped = true;
                    break;
                }
            }
            if (snapped)
                break;
        }

        foreach (var source in sourceY)
        {
            var snapped = false;
            foreach (var target in targetsY)
            {
                if (Math.Abs(source.Item1 - target) < 8)
                {
                    placement.Y = target - source.Item2;
                    AddSnapGuide(target, false);
                    snapped = true;
                    break;
                }
            }
            if (snapped)
                break;
        }
    }

    /// <summary>
    /// Draws a 3-pixel translucent halo and then a 1-pixel line above it, both spanning the full
    /// sheet in screen coordinates. Both carry the "SnapGuide" tag that ClearSnapGuides looks for.
    /// </summary>
    private void AddSnapGuide(double sheetCoordinate, bool vertical)
    {
        if (RulerLayer is null)
            return;

        var guide = new Line
        {
            Stroke = new SolidColorBrush(ColorHelper.FromArgb(217, 246, 0, 195)),
            StrokeThickness = 1,
            Tag = "SnapGuide"
        };
        Point start = vertical ? WorldToScreen(sheetCoordinate, 0) : WorldToScreen(0, sheetCoordinate);
        Point end = vertical ? WorldToScreen(sheetCoordinate, SheetView.Height) : WorldToScreen(SheetView.Width, sheetCoordinate);
        guide.X1 = start.X;
        guide.Y1 = start.Y;
        guide.X2 = end.X;
        guide.Y2 = end.Y;
        var border = new Line
        {
            Stroke = new SolidColorBrush(ColorHelper.FromArgb(64, 246, 0, 195)),
            StrokeThickness = 3,
            Tag = "SnapGuide",
            X1 = guide.X1,
            X2 = guide.X2,
            Y1 = guide.Y1,
            Y2 = guide.Y2
        };
        RulerLayer.Children.Add(border);
        RulerLayer.Children.Add(guide);
    }

    private void ClearSnapGuides()
    {
        if (RulerLayer is null)
            return;

        // The matches are copied with ToList first, because removing children while enumerating
        // the collection would fail.
        foreach (var child in RulerLayer.Children.OfType<FrameworkElement>().Where(e => Equals(e.Tag, "SnapGuide")).ToList())
        {
            RulerLayer.Children.Remove(child);
        }
    }

    private void ApplySheetBackground()
    {
        SheetCanvasControl?.Invalidate();
    }

    /// <summary>
    /// A background image is embedded as base64 with its file name and its extension without the
    /// dot. An empty or missing path saves only the colour.
    /// </summary>
    private SheetBackgroundDto SaveBackground()
    {
        var path = ResolveEffectiveBackgroundPath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new SheetBackgroundDto { Color = State.SheetBackgroundColor };
        }
        return new SheetBackgroundDto
        {
            Color = State.SheetBackgroundColor,
            ImageFileName = Path.GetFileName(path),
            ImageFileExtension = Path.GetExtension(path).TrimStart('.'),
            ImageData = Convert.ToBase64String(File.ReadAllBytes(path))
        };
    }

    private void SelectBackgroundColor(string color)
    {
    }

    /// <summary>
    /// Accepts only seven-character strings whose last six characters are hex, reading "#FF8000" as
    /// 255,128,0. The first character is not checked. Any other input, such as shorthand or alpha
    /// forms, gives opaque white.
    /// </summary>
    private static Windows.UI.Color ParseColor(string color)
    {
        if (color.Length == 7
            && byte.TryParse(color.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r)
            && byte.TryParse(color.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g)
            && byte.TryParse(color.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            return ColorHelper.FromArgb(255, r, g, b);
        }
        return ColorHelper.FromArgb(255, 255, 255, 255);
    }

    private static double MmToDip(double mm) => DisplayMetrics.MmToDip(mm);

    /// <summary>
    /// Sets the thumbnail from Tag each time the image loads. The Tag-change callback is registered
    /// only once per Image, using libraryThumbnailTagWatched to remember which images already have
    /// it. The callback updates the image only while it is loaded.
    /// </summary>
    private void LibraryThumbnail_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Image image)
            return;

        image.Source = image.Tag is StickerItem sticker ? GetLibraryThumbnail(sticker) : null;
        if (libraryThumbnailTagWatched.TryGetValue(image, out _))
            return;
        libraryThumbnailTagWatched.Add(image, new object());
        image.RegisterPropertyChangedCallback(FrameworkElement.TagProperty, (d, _) =>
        {
            if (d is Image img && img.IsLoaded)
                img.Source = img.Tag is StickerItem tagged ? GetLibraryThumbnail(tagged) : null;
        });
    }

    /// <summary>
    /// Dropping the source here is undone by the next Loaded event, which assigns it again.
    /// </summary>
    private void LibraryThumbnail_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is Image image)
            image.Source = null;
    }

    // Decoded library thumbnails kept at once (each decoded 192 pixels wide).
    private const int LibraryThumbnailCacheLimit = 256;

    /// <summary>
    /// A least-recently-used cache whose key includes file size and write time, so a changed file
    /// gets a new entry. A hit moves its node to the end of the list. A miss creates an SVG source
    /// or a bitmap decoded 192 pixels wide and appends it. Entries are then evicted from the front
    /// while the count exceeds LibraryThumbnailCacheLimit, so adding the 257th entry drops the
    /// oldest.
    /// </summary>
    private ImageSource GetLibraryThumbnail(StickerItem sticker)
    {
        var key = LibraryThumbnailKey(sticker.FilePath);
        if (libraryThumbnailCache.TryGetValue(key, out var cached))
        {
            libraryThumbnailLru.Remove(cached.Item2);
            libraryThumbnailLru.AddLast(cached.Item2);
            return cached.Item1;
        }

        ImageSource source = Path.GetExtension(sticker.FilePath).Equals(".svg", StringComparison.OrdinalIgnoreCase)
            ? new SvgImageSource(new Uri(sticker.FilePath))
            : new BitmapImage(new Uri(sticker.FilePath)) { DecodePixelWidth = 192 };
        var node = libraryThumbnailLru.AddLast(key);
        libraryThumbnailCache[key] = (source, node);
        while (libraryThumbnailCache.Count > LibraryThumbnailCacheLimit)
        {
            var oldest = libraryThumbnailLru.First;
            libraryThumbnailLru.RemoveFirst();
            libraryThumbnailCache.Remove(oldest!.Value);
        }
        return source;
    }

    /// <summary>
    /// FileInfo.Length throws for a missing file, so in that case the key falls back to the bare
    /// path.
    /// </summary>
    private static string LibraryThumbnailKey(string path)
    {
        try
        {
            var info = new System.IO.FileInfo(path);
            return $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// This cache is keyed by path alone and never evicts, so a later request for the same path
    /// returns the first source created for it. Bitmaps here are decoded without a pixel width
    /// limit.
    /// </summary>
    private ImageSource CreateImageSource(string path)
    {
        if (_imageCache.TryGetValue(path, out var cached))
            return cached;
        ImageSource source = Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase)
            ? new SvgImageSource(new Uri(path))
            : new BitmapImage(new Uri(path));
        _imageCache[path] = source;
        return source;
    }
}
