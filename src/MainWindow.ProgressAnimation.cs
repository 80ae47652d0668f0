/*
 * Draws the print-progress visuals on Win2D canvases and holds several sticker and placement
 * helpers. The job bar, dot grid and CRT sweep each compute their frame from the time since
 * _progressStart, so any redraw shows the current phase without stored animation state. The dot
 * grid is redrawn by its own 12 fps timer, which stops after six seconds. The confetti keeps its
 * own start time and a lazily built, cached array of 600 chips. The other helpers fork a
 * placement's sticker into a document asset, render a placeholder PNG, write PNG crops, and cache
 * cut paths and crop geometry per placement id, reusing an entry only while its geometry signature
 * still matches.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using BriroLia.Models;
using BriroLia.NativeCore;
using Color = Windows.UI.Color;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    // When the progress view's animations started; the stripes, dots and sweep run from it.
    private DateTime _progressStart = DateTime.Now;
    // Redraws the dot grid until DotGridPauseSeconds have passed.
    private DispatcherTimer? _dotGridTimer;
    // Seconds the dot grid's colour wave runs before it holds still.
    private const double DotGridPauseSeconds = 6;
    // How far the colour wave moves per dot column, as a fraction of its cycle.
    private const double DotGridXSpread = 0.035;
    // Height in pixels of the fading trail above the CRT sweep line.
    private const float CrtTrailHeight = 72f;
    // When the confetti started falling, and its particles, built once.
    private DateTime? _confettiStart;
    private ConfettiChip[]? _confettiChips;

    /// <summary>
    /// Fixed per-chip parameters: sizes in pixels, sine amplitudes in pixels with rates in radians
    /// per second, phases in radians, and a fall speed in pixels per second. ConfettiChips builds
    /// them once, and ProgressConfetti_Draw combines them with elapsed time on each frame.
    /// </summary>
    private sealed record ConfettiChip(
        int Index, float XSeed, float W, float H, float DriftAmp, float DriftRate, float FallRate,
        float SpinRate, float Phase, float Phase2, float Phase3, float JitterAmp, float JitterRate,
        float FlutterAmp, float FlutterRate, float YOffset, Color Color);

    /// <summary>
    /// Returns how full a pass's bar is, from 0 to 1. Prepare, upload, and print with no active
    /// pass leave every pass empty; any other phase, null included, counts as finished. During
    /// print, passes before the active one are full and later ones are empty.
    /// </summary>
    private static float PassFill(string phase, int index, int? activePass, double t)
    {
        switch (phase)
        {
            case "prepare":
            case "upload":
                return 0f;
            case "print" when !activePass.HasValue:
                return 0f;
            case "print":
                break;
            default:
                return 1f;
        }

        if (index < activePass.GetValueOrDefault() && activePass.HasValue) return 1f;
        if (index > activePass.GetValueOrDefault() && activePass.HasValue) return 0f;
        // Only the active pass reaches here. Because t is taken modulo PassDuration, the fill
        // restarts from empty each cycle: if PassDuration were 4 and t were 9, the result would be
        // 0.25.
        return (float)((t % PassDuration) / PassDuration);
    }

    /// <summary>
    /// Maps passes 0, 1 and 2 to yellow, magenta and cyan; any other index, negative included,
    /// falls back to white.
    /// </summary>
    private static Color PassColor(int index) => index switch
    {
        0 => PrintYellow,
        1 => PrintMagenta,
        2 => PrintCyan,
        _ => Colors.White,
    };

    /// <summary>
    /// Opacities paired with PassColor by index; every index past 2 shares 0.72.
    /// </summary>
    private static float PassOpacity(int index) => index switch
    {
        0 => 0.82f,
        1 => 0.74f,
        2 => 0.78f,
        _ => 0.72f,
    };

    /// <summary>
    /// Alpha is clamped to 0–1 and the byte is truncated, not rounded: 0.06 gives 15.3, which is
    /// stored as 15.
    /// </summary>
    private static Color WithAlpha(Color c, float alpha) =>
        Color.FromArgb((byte)(Math.Clamp(alpha, 0f, 1f) * 255), c.R, c.G, c.B);

    /// <summary>
    /// Draws a pill-shaped track with an acid-yellow fill whose width is JobProgress, clamped to
    /// 0–1, times the canvas width, and moving stripes over the fill.
    /// </summary>
    private void JobBar_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        float w = (float)sender.ActualWidth, h = (float)sender.ActualHeight;
        if (w <= 0 || h <= 0) return;
        float radius = h / 2f;
        ds.FillRoundedRectangle(0, 0, w, h, radius, radius, WithAlpha(Colors.White, 0.06f));
        // Inset by half a pixel and shrunk by one so the 1-pixel outline lands on whole pixels
        // inside the canvas.
        ds.DrawRoundedRectangle(0.5f, 0.5f, w - 1, h - 1, radius, radius, WithAlpha(PrintAcidYellow, 0.25f), 1f);
        float p = (float)Math.Clamp(State.JobProgress, 0, 1);
        float fillW = w * p;
        // Under one pixel of fill nothing more is drawn, so a 0% job shows only the empty track.
        if (fillW < 1) return;
        // Clipping to a rounded rectangle as wide as the fill rounds its leading end, and the
        // stripes drawn inside the layer are clipped the same way.
        using var clip = CanvasGeometry.CreateRoundedRectangle(sender, 0, 0, fillW, h, radius, radius);
        using (ds.CreateLayer(1f, clip))
        {
            ds.FillRectangle(0, 0, fillW, h, PrintAcidYellow);
            // 45-degree stripes sweeping continuously so the bar visibly
            // moves even while the percentage sits still during a long batch.
            float sweep = (float)((DateTime.Now - _progressStart).TotalSeconds * 26 % 16);
            // The stripe offset moves 26 pixels per second, wrapped to the 16-pixel stripe period:
            // after one second it is 26 % 16 = 10. Each stripe is 4 pixels wide, leaving 12-pixel
            // gaps.
            var stripe = WithAlpha(Colors.Black, 0.14f);
            var m = ds.Transform;
            // This matrix maps (x, y) to (x + y, y) before the existing transform, so each upright
            // rectangle becomes a band leaning at 45 degrees. The transform is restored right
            // after so later drawing is not skewed.
            ds.Transform = new Matrix3x2(1, 0, 1, 1, 0, 0) * m; // skew: slope-1 bands
            // Starting h pixels left of the fill lets a stripe's bottom end, shifted right by h,
            // still reach the bottom-left corner.
            for (float x = -h + sweep; x < fillW + h; x += 16) ds.FillRectangle(x, 0, 4, h, stripe);
            ds.Transform = m;
        }
    }

    private void StartDotGridAnimation()
    {
        // A second call while the timer exists does nothing, so the six-second run is not
        // restarted and no extra timer is created.
        if (_dotGridTimer != null) return;
        _dotGridClock.Restart();
        // 12 fps. The clock stops after the pause so the last pass stays visible.
        _dotGridTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0 / 12) };
        _dotGridTimer.Tick += (_, _) =>
        {
            // The timer stops itself from inside its own tick. This tick still invalidates, so one
            // last frame is drawn after the stop.
            if (_dotGridClock.Elapsed.TotalSeconds >= DotGridPauseSeconds)
            {
                _dotGridTimer.Stop();
                _dotGridClock.Stop();
            }
            DotGridCanvas?.Invalidate();
        };
        _dotGridTimer.Start();
    }

    /// <summary>
    /// Places a dot every 20 pixels, 1.8 pixels in radius at alpha 90, coloured by CmySample at a
    /// phase that grows with column, row and time.
    /// </summary>
    private void ProgressDotGrid_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        float w = (float)sender.ActualWidth, h = (float)sender.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // The phase advances half a cycle per second, so a single dot runs through the whole
        // colour cycle every two seconds. This reads _progressStart, not the dot grid clock, which
        // only decides when the timer stops.
        double t = (DateTime.Now - _progressStart).TotalSeconds * 0.5;
        for (int row = 0; row * 20f < h; row++)
        for (int col = 0; col * 20f < w; col++)
        {
            // Neighbouring columns are 0.035 of a cycle apart, so column 10 runs 0.35 ahead of
            // column 0 in the same row, and the row term tilts the wave.
            var c = CmySample(col * DotGridXSpread + row * DotGridYSpread + t);
            ds.FillCircle(col * 20f, row * 20f, 1.8f,
                Color.FromArgb(90, c.R, c.G, c.B));
        }
    }

    /// <summary>
    /// Wraps value into [0, 1), blends linearly between the two nearest of CmyStops' evenly spaced
    /// entries, and converts each component to an sRGB byte. The first, second and third components
    /// become red, green and blue. CmyStops needs at least two entries.
    /// </summary>
    private static Color CmySample(double value)
    {
        double u = value % 1.0;
        // C#'s % keeps the dividend's sign, so -0.25 % 1 is -0.25, which becomes 0.75 here.
        if (u < 0) u++;
        double pos = u * (CmyStops.Length - 1);
        // Min keeps index + 1 inside the array. With five stops, u = 0.6 gives pos 2.4, index 2
        // and f 0.4, so the result is 60% stop 2 and 40% stop 3.
        int index = Math.Min((int)pos, CmyStops.Length - 2);
        double f = pos - index;
        var (c0, m0, y0) = CmyStops[index];
        var (c1, m1, y1) = CmyStops[index + 1];
        double cy = c0 + (c1 - c0) * f;
        double mg = m0 + (m1 - m0) * f;
        double ye = y0 + (y1 - y0) * f;
        return Color.FromArgb(255, LinearToSrgb(cy), LinearToSrgb(mg), LinearToSrgb(ye));
    }

    /// <summary>
    /// Applies the standard sRGB transfer curve to a linear value clamped to 0–1: a straight line
    /// below 0.0031308, a 1/2.4 power above. 0.5 becomes about 0.735, then byte 188; 0.001 becomes
    /// 0.0129, then 3.
    /// </summary>
    private static byte LinearToSrgb(double c)
    {
        c = Math.Clamp(c, 0, 1);
        double s = c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
        return (byte)Math.Clamp(Math.Round(s * 255), 0, 255);
    }

    /// <summary>
    /// Draws a cyan line sweeping down the canvas with a fading trail above it, then overlays
    /// horizontal scanlines and a faint vertical grid.
    /// </summary>
    private void ProgressCrt_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        float w = (float)sender.ActualWidth, h = (float)sender.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // The line crosses the full height every CrtSweepDuration seconds and wraps to the top.
        // Near the top, part of the trail lies at negative y and falls outside the canvas.
        float sweepY = (float)((DateTime.Now - _progressStart).TotalSeconds * h / CrtSweepDuration % h);
        using (var trail = new CanvasLinearGradientBrush(sender, new[]
               {
                   new CanvasGradientStop { Position = 0f, Color = WithAlpha(ConsoleCyan, 0f) },
                   new CanvasGradientStop { Position = 0.35f, Color = WithAlpha(ConsoleCyan, 0.05f) },
                   new CanvasGradientStop { Position = 0.78f, Color = WithAlpha(ConsoleCyan, 0.16f) },
                   new CanvasGradientStop { Position = 0.97f, Color = WithAlpha(ConsoleCyan, 0.34f) },
                   new CanvasGradientStop { Position = 1f, Color = WithAlpha(ConsoleCyan, 0.85f) },
               }))
        {
            // The gradient runs from transparent at the top of the trail to 0.85 alpha at the
            // line, so the sweep line is the brightest edge.
            trail.StartPoint = new Vector2(0, sweepY - CrtTrailHeight);
            trail.EndPoint = new Vector2(0, sweepY);
            ds.FillRectangle(0, sweepY - CrtTrailHeight, w, CrtTrailHeight, trail);
        }

        // Drawn after the trail so both overlays darken it too: a 1-pixel dark row every 3 pixels
        // and a 0.5-pixel column every 3 pixels.
        var scanline = WithAlpha(Colors.Black, 0.22f);
        for (float y = 0; y < h; y += 3) ds.FillRectangle(0, y, w, 1, scanline);
        var mask = WithAlpha(Colors.Black, 0.07f);
        for (float x = 0; x < w; x += 3) ds.FillRectangle(x, 0, 0.5f, h, mask);
    }

    /// <summary>
    /// Each chip's position is a function of its fixed parameters and the seconds since the first
    /// confetti frame, so frames keep no per-chip state.
    /// </summary>
    private void ProgressConfetti_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        float w = (float)sender.ActualWidth, h = (float)sender.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // The clock starts on the first draw and is never reset here.
        _confettiStart ??= DateTime.Now;
        float t = (float)(DateTime.Now - _confettiStart.Value).TotalSeconds;
        // One fall cycle is the canvas height plus 80 pixels; during the last 80 a chip's centre
        // is below the bottom edge.
        float span = h + 80f;
        foreach (var chip in ConfettiChips())
        {
            float drift = MathF.Sin(t * chip.DriftRate + chip.Phase) * chip.DriftAmp;
            float jitter = MathF.Sin(t * chip.JitterRate + chip.Phase2) * chip.JitterAmp;
            float flutter = MathF.Sin(t * chip.FlutterRate + chip.Phase3) * chip.FlutterAmp;
            float sway = MathF.Sin(t * 0.38f + chip.Phase3 + chip.Index % 17) * chip.JitterAmp * 0.28f;
            // Negative remainders are shifted into [0, span). Since every YOffset is negative,
            // chips start spread over the cycle rather than above the canvas: with h 300 (span
            // 380) and YOffset -500, t 0 gives -120, then 260.
            float y = (chip.YOffset + t * chip.FallRate) % span;
            if (y < 0) y += span;
            // The base x is XSeed across the width. The sine terms add at most DriftAmp +
            // 0.63·JitterAmp + 0.25·FlutterAmp pixels either way.
            float x = w * chip.XSeed + drift + jitter * 0.35f + sway + flutter * 0.25f;
            var center = new Vector2(x, y);
            // The transform is replaced, not combined, for each chip so rotations do not pile up;
            // it turns the chip about its own centre. It is reset to identity after the loop.
            ds.Transform = Matrix3x2.CreateRotation(chip.Phase + t * chip.SpinRate, center);
            ds.FillRectangle(x - chip.W / 2f, y - chip.H / 2f, chip.W, chip.H, chip.Color);
        }
        ds.Transform = Matrix3x2.Identity;
    }

    /// <summary>
    /// Builds the 600 chips on first use and returns the same array afterwards.
    /// </summary>
    private ConfettiChip[] ConfettiChips()
    {
        if (_confettiChips != null) return _confettiChips;
        var chips = new ConfettiChip[600];
        for (int i = 0; i < chips.Length; i++)
        {
            // Deterministic hash so the particle field is identical each run.
            float Seed(int m, int add) => (float)(((long)i * m + add) % 233280 / 233280d);
            // Seed maps (i·m + add) modulo 233280 into [0, 1). For chip 1, Seed(9301, 49297) is
            // 58598/233280, about 0.251, while chip 0 gets 0 from every seed whose add is 0.
            float x = Seed(9301, 49297), w = Seed(7919, 0), add = Seed(4817, 0), f = Seed(12553, 0);
            float h = Seed(15401, 22003), j = Seed(19937, 991), g = Seed(31337, 2713);
            // Some parameters share a seed: W and FallRate both come from w, so wider chips fall
            // faster; H follows XSeed; DriftAmp and SpinRate share add. Ranges: W 6–18, FallRate
            // 90–220 px/s, SpinRate ±2.5 rad/s, YOffset -80 to -1180. Colours cycle through
            // ConfettiPalette by index.
            chips[i] = new ConfettiChip(
                Index: i,
                XSeed: x,
                W: 6f + w * 12,
                H: 2f + x * 6,
                DriftAmp: 10f + add * 18,
                DriftRate: 0.45f + f * 0.85f,
                FallRate: 90f + w * 130,
                SpinRate: (add - 0.5f) * 5,
                Phase: f * MathF.PI * 2,
                Phase2: h * MathF.PI * 2,
                Phase3: j * MathF.PI * 2,
                JitterAmp: 2f + h * 8,
                JitterRate: 0.55f + j * 1.15f,
                FlutterAmp: 0.5f + g * 2.5f,
                FlutterRate: 1.6f + h * 3.2f,
                YOffset: -80f - x * 1100,
                Color: ConfettiPalette[i % ConfettiPalette.Length]);
        }
        return _confettiChips = chips;
    }

    public void CmdSplitSelectedSticker()
    {
        // Splitting needs at least two separate pieces in the library sticker's visible cut layers;
        // with fewer there is nothing to separate.
        if (State.SelectedSticker is not { } sticker) return;
        if (!StickerSplitter.CanSplit(sticker.CutLayers.Where(l => l.Visible).Select(l => l.Path).ToList()))
        {
            // The message is looked up under Sticker.cannotSplit, with the English text passed
            // alongside, and the flyout is anchored to EditRoot.
            new Flyout {
                Content = new TextBlock { Text = T("Sticker.cannotSplit", "This sticker cannot be split.") }
            }.ShowAt(EditRoot);
            return;
        }
        // The selected sticker is cut into one sticker per separate piece of its outline.
        SplitToIndividualStickers();
    }

    /// <summary>
    /// Writes the w×h rectangle at (x, y) of a 4-byte-per-pixel buffer as a PNG, replacing any file
    /// at path. The rectangle must lie inside the buffer, or BlockCopy throws.
    /// </summary>
    private static async Task WriteCroppedPngAsync(byte[] pixels, int stride, int x, int y, int w, int h, string path)
    {
        var cropped = new byte[w * h * 4];
        // Source rows start at (y + row)·stride + x·4: with stride 400, x 10, y 5 and w 20, row 0
        // copies 80 bytes from offset 2040.
        for (int row = 0; row < h; row++) System.Buffer.BlockCopy(pixels, (y + row) * stride + x * 4, cropped, row * w * 4, w * 4);
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // The bytes are declared premultiplied BGRA at 96 DPI, so the buffer must already be in
        // that layout.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)w, (uint)h, 96, 96, cropped);
        await encoder.FlushAsync();
        // Rewound because the copy below reads from the current position.
        stream.Seek(0);
        using var file = File.Create(path);
        await stream.AsStreamForRead().CopyToAsync(file);
    }

    /// <summary>
    /// With a placement selected, the target is the library sticker the placement points to;
    /// otherwise it is the selected library sticker. If that sticker is missing,
    /// EnsureStickerForSelectedPlacement runs first and its resulting selection is used. If nothing
    /// resolves, nothing happens.
    /// </summary>
    public async void CmdReplaceSelectedImage()
    {
        var placement = State.SelectedPlacement;
        var selected = placement is not null
            ? State.Stickers.FirstOrDefault(s => s.Id == placement.StickerId)
            : State.SelectedSticker;
        if (placement is not null && selected is null)
        {
            EnsureStickerForSelectedPlacement();
            selected = State.SelectedSticker;
        }
        if (selected is not null) await ReplaceImageForSticker(selected, placement);
    }

    private void SaveAsTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click handler returns at once.
        _ = SaveTemplateAsync();
    }

    /// <summary>
    /// The copy takes name, file, size, SVG data and outline settings from the placement, and pixel
    /// size, source identity, preview, raster and border settings from the source. The placement is
    /// repointed to it, and it is added to the document assets group and selected.
    /// </summary>
    private StickerItem ForkPlacementSticker(PlacementItem placement, StickerItem source)
    {
        // The placement's own cut layers win when it has any; either way each layer goes through
        // CloneCutLayer.
        var layers = placement.CutLayers.Count > 0
            ? placement.CutLayers.Select(CloneCutLayer).ToList()
            : source.CutLayers.Select(CloneCutLayer).ToList();
        var copy = new StickerItem
        {
            Id = Guid.NewGuid(),
            Name = placement.Name,
            FilePath = placement.FilePath,
            Thumbnail = CreateImageSource(placement.FilePath),
            WidthMm = placement.WidthMm,
            HeightMm = placement.HeightMm,
            PixelWidth = source.PixelWidth,
            PixelHeight = source.PixelHeight,
            SvgPathData = placement.SvgPathData ?? source.SvgPathData,
            SourceFileName = source.SourceFileName,
            SourceHash = source.SourceHash,
            PreviewPngData = source.PreviewPngData,
            MergeSingleOutline = placement.MergeSingleOutline,
            MergedOutlinePath = placement.MergedOutlinePath,
            UnifiedOutline = placement.UnifiedOutline,
            UnifiedOutlinePath = placement.UnifiedOutlinePath,
            CropRasterToCutLine = placement.CropRasterToCutLine,
            IsPlaceholder = source.IsPlaceholder,
            RasterAdjustSaturation = source.RasterAdjustSaturation,
            RasterAdjustBrightness = source.RasterAdjustBrightness,
            RasterAdjustContrast = source.RasterAdjustContrast,
            RasterAdjustHue = source.RasterAdjustHue,
            BorderWidthMm = source.BorderWidthMm,
            BorderColorHex = source.BorderColorHex,
            BorderAlignment = source.BorderAlignment,
            BorderBleed = source.BorderBleed,
            BackgroundFillColorHex = source.BackgroundFillColorHex
        };
        // The copy and the placement receive the same layer objects.
        copy.CutLayers.AddRange(layers);
        placement.StickerId = copy.Id;
        placement.CutLayers.Clear();
        placement.CutLayers.AddRange(layers);
        State.AddSticker(
            copy,
            T("Document.documentAssetsGroup", "Document Assets"),
            StickerGroupRole.DocumentAssets);
        State.SelectedSticker = copy;
        return copy;
    }

    /// <summary>
    /// A grey crossed-out circle on white, as a PNG of the given size in base64, standing in for
    /// a template's image.
    /// </summary>
    private static async Task<string> RenderPlaceholderBase64Async(int pixelWidth, int pixelHeight)
    {
        // Sizes come from the longer side: for 120×80 the circle sits at (60, 40) with radius 60,
        // overrunning top and bottom, and strokes are 10 wide. Invariant formatting writes
        // decimals with a point in any culture.
        var markup =
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{pixelWidth}\" height=\"{pixelHeight}\" viewBox=\"0 0 {pixelWidth} {pixelHeight}\">"
            + $"<rect width=\"{pixelWidth}\" height=\"{pixelHeight}\" fill=\"#fff\"/>"
            + FormattableString.Invariant($"<circle cx=\"{pixelWidth / 2.0}\" cy=\"{pixelHeight / 2.0}\" r=\"{Math.Max(pixelWidth, pixelHeight) / 2.0}\" fill=\"none\" stroke=\"#bbb\" stroke-width=\"{Math.Max(pixelWidth, pixelHeight) / 12.0}\"/>")
            +
            FormattableString.Invariant($"<path d=\"M {pixelWidth * 0.2} {pixelHeight * 0.2} L {pixelWidth * 0.8} {pixelHeight * 0.8} M {pixelWidth * 0.8} {pixelHeight * 0.2} L {pixelWidth * 0.2} {pixelHeight * 0.8}\" fill=\"none\" stroke=\"#bbb\" stroke-width=\"{Math.Max(pixelWidth, pixelHeight) / 12.0}\"/></svg>");
        // The markup is drawn into a PNG, which the template stores as the image.
        var device = CanvasDevice.GetSharedDevice();
        using var svg = Microsoft.Graphics.Canvas.Svg.CanvasSvgDocument.LoadFromXml(device, markup);
        // At 96 DPI one unit is one pixel, so the target matches the SVG's pixel size.
        using var target = new CanvasRenderTarget(device, pixelWidth, pixelHeight, 96);
        using (var ds = target.CreateDrawingSession())
        {
            ds.Clear(Colors.Transparent);
            ds.DrawSvg(svg, new Size(pixelWidth, pixelHeight));
        }
        using var stream = new InMemoryRandomAccessStream();
        await target.SaveAsync(stream, CanvasBitmapFileFormat.Png);
        stream.Seek(0);
        using var png = new MemoryStream();
        await stream.AsStreamForRead().CopyToAsync(png);
        return Convert.ToBase64String(png.ToArray());
    }

    /// <summary>
    /// Recomputes only when the signature for the current size and peel-tab flag changes. Each flag
    /// value has its own cache, so both stay warm, and a hit returns the cached list itself.
    /// </summary>
    private List<(string Data, bool PeelTab)> ResolveCutPathsCached(PlacementItem placement,
        bool includePeelTab = true)
    {
        string signature = CutGeometrySignature(placement, MmToDip(placement.WidthMm), MmToDip(placement.HeightMm),
            includePeelTab);
        var cache = includePeelTab ? cutPathCache : cutPathSelectionCache;
        if (cache.TryGetValue(placement.Id, out var entry) && entry.Fingerprint == signature) return entry.Paths;
        var paths = ResolvePlacementCutPaths(placement, includePeelTab);
        cache[placement.Id] = (signature, paths);
        return paths;
    }

    /// <summary>
    /// A single cache serves both flag values, so calls alternating the flag overwrite each other's
    /// entry whenever their signatures differ.
    /// </summary>
    private List<(string Data, bool PeelTab, Guid? Source)> ResolveCutPathsWithSourceCached(PlacementItem placement,
        bool includePeelTab = true)
    {
        string signature = CutGeometrySignature(placement, MmToDip(placement.WidthMm), MmToDip(placement.HeightMm),
            includePeelTab);
        if (cutPathSourceCache.TryGetValue(placement.Id, out var entry) && entry.Fingerprint == signature)
            return entry.Paths;
        var paths = ResolvePlacementCutPathsWithSource(placement, includePeelTab);
        cutPathSourceCache[placement.Id] = (signature, paths);
        return paths;
    }

    private CanvasGeometry RasterCropGeometry(ICanvasResourceCreator rc, PlacementItem placement, double width,
        double height, double left, double top)
    {
        // Null means no cropping: either the placement has cropping off or State.PrintOnly is set.
        if (!placement.CropRasterToCutLine || State.PrintOnly) return null;
        var crop = BriroLia.NativeCore.PrintRasterCore.CropGeometry(rc, RasterCropPaths(placement, width, height), width, height);
        if (crop == null || (left == 0 && top == 0)) return crop;
        // Transform yields a new geometry; the using disposes the untranslated one.
        using (crop)
            return crop.Transform(Matrix3x2.CreateTranslation((float)left, (float)top));
    }

    /// <summary>
    /// Each effective cut layer that has a path goes in as raw JSON, with its own margin or
    /// State.CutMarginMm, along with the size converted from DIPs to millimetres.
    /// </summary>
    private List<string> RasterCropPaths(PlacementItem placement, double width, double height) =>
        BriroLia.NativeCore.PrintRasterCore.CropPaths(
            CutSvgBuilder.EffectiveCutLayers(placement)
                .Where(layer => layer.Path is { ValueKind: not JsonValueKind.Undefined })
                .Select(layer => (Data: layer.Path!.Value.GetRawText(),
                    LineMm: layer.CutMarginMM ?? State.CutMarginMm)),
            DisplayMetrics.DipToMm(width),
            DisplayMetrics.DipToMm(height));

    /// <summary>
    /// Packs both scale axes, offset, stretch and rotation in degrees into the native core's
    /// Framing value.
    /// </summary>
    private static BriroLia.NativeCore.PrintRasterCore.Framing ArtFraming(PlacementItem p)
        => new(p.RasterScale, p.RasterScaleY, p.RasterOffsetX, p.RasterOffsetY, p.RasterStretch, p.RasterRotationDegrees);

    /// <summary>
    /// Caches the crop at the origin, keyed by placement id and a peel-tab signature. Each hit
    /// returns the same object, so disposing it would leave a disposed geometry for later hits.
    /// </summary>
    private CanvasGeometry GetOrCreateCropGeometryLocal(ICanvasResourceCreator rc, PlacementItem placement, double width, double height)
    {
        if (!placement.CropRasterToCutLine || State.PrintOnly) return null;
        // Width and height go in as given here, while the cut path caches convert the millimetre
        // size to DIPs.
        string signature = CutGeometrySignature(placement, width, height, true);
        if (_cropGeometryCache.TryGetValue(placement.Id, out var cached) && cached.Key == signature)
            return cached.Geometry;
        var geometry = RasterCropGeometry(rc, placement, width, height, 0, 0);
        _cropGeometryCache[placement.Id] = (signature, geometry);
        return geometry;
    }

    /// <summary>
    /// With cropping off or no crop geometry, every point counts as visible. Otherwise a geometry
    /// translated by (left, top) is built on the shared device, tested, and disposed on each call.
    /// </summary>
    private bool PointInVisiblePlacementArea(PlacementItem placement, Point localPoint, double width, double height,
        double left, double top)
    {
        if (!placement.CropRasterToCutLine || State.PrintOnly) return true;
        var device = CanvasDevice.GetSharedDevice();
        using var crop = RasterCropGeometry(device, placement, width, height, left, top);
        if (crop is null) return true;
        return crop.FillContainsPoint(new Vector2((float)localPoint.X, (float)localPoint.Y));
    }

    // Replacing an image is PickAndReplaceImageAsync's job: it picks the file, forks the sticker
    // when other placements share it, and carries the cut layers over.
    private Task ReplaceImageForSticker(StickerItem sticker, PlacementItem placement = null) =>
        PickAndReplaceImageAsync(sticker, placement);

    // A replacement SVG's cut goes into the sticker's SVG cut layer, as when an SVG cut file is
    // applied (ApplySvgCutFileAsync).
    private Task<List<CutLayerDto>> ApplyReplacedSvgCutLayerAsync(string svgFilePath,
        List<CutLayerDto> layers) => ApplySvgCutFileAsync(svgFilePath, layers);
}
