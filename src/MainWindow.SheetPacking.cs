/*
 * Lays out sticker placements on the sheet and runs queued print jobs on printer targets. Packing
 * first tries TryApplyPackingAsync; when that fails, PackSheet_Click uses a row-by-row layout that
 * sizes each placement by the rotated bounding box of its cut outline. PackLibrary rebuilds
 * State.Placements from the sticker library, with each entry sized by CreatePackedPlacement,
 * before packing. StartNextPrintJob starts the first queued job for a target that is not busy, and
 * the finally block of RunPrintJobAsync frees that target and starts its next queued job, so each
 * target runs one job at a time. Finished jobs can be removed after a delay, and the multi-sheet
 * reminder banner hides itself after eight seconds.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using BriroLia.Device;
using BriroLia.Models;
using BriroLia.NativeCore;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;
using Core = BriroLia.NativeCore.Core;

namespace BriroLia;

public sealed partial class MainWindow
{
    private async void PackSheet_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot is taken before any position changes, so both the core packing and the
        // fallback layout can be undone.
        if (State.LayoutLocked || State.IsPacking) return;
        PushUndoSnapshot();
        // When core packing succeeds, the fallback layout below is skipped.
        if (await TryApplyPackingAsync())
        {
            RenderPlacements();
            return;
        }

        // Fallback layout in DIPs: the cursor starts at the safety margin, and rowH holds the
        // tallest box in the current row so the next row clears it.
        double gap = MmToDip(State.StickerGapMm);
        double x = MmToDip(State.SafetyMarginMm);
        double y = MmToDip(State.SafetyMarginMm);
        double rowH = 0;
        foreach (var p in State.Placements)
        {
            double w = MmToDip(p.WidthMm);
            double h = MmToDip(p.HeightMm);
            // Without cut bounds (print-only mode or no drawable cut layer), the whole placement
            // rectangle is measured instead.
            var (cbX, cbY, cbW, cbH) = CutBoundsLocalPt(p, w, h) ?? (0.0, 0.0, w, h);
            // offX and offY are the minimum corner of the rotated box relative to the placement
            // centre, and the position below is shifted by them.
            var (offX, offY, pw, ph) = RotatedCutAabb(cbX, cbY, cbW, cbH, w, h, p.RotationDegrees);
            // Wrap to a new row when the box would cross the sheet width minus the gap. For
            // example, with width 500, gap 10, x 420 and pw 80, 500 > 490, so the box moves to the
            // next row.
            if (x + pw > SheetView.Width - gap)
            {
                x = MmToDip(State.SafetyMarginMm);
                y += rowH + gap;
                rowH = 0;
            }

            p.X = x - offX;
            p.Y = y - offY;
            x += pw + gap;
            rowH = Math.Max(rowH, ph);
        }
        RenderPlacements();
    }

    /// <summary>
    /// Returns cut bounds in placement-local points, or null in print-only mode. Peel-tab
    /// placements use CutSvgBuilder's normalized bounds scaled by width and height, and other
    /// placements use the union of their cut layers.
    /// </summary>
    private (double X, double Y, double W, double H)? CutBoundsLocalPt(PlacementItem placement, double wPt, double hPt)
    {
        if (State.PrintOnly) return null;
        if (placement.PeelTabEnabled &&
            CutSvgBuilder.CutBoundsNormalized(placement, State.CutMarginMm) is { } normalized)
        {
            var (minX, minY, maxX, maxY) = normalized;
            // Example: normalized (0.1, 0.2, 0.9, 0.8) with wPt 100 and hPt 50 gives (10, 10, 80,
            // 30).
            return (minX * wPt, minY * hPt, (maxX - minX) * wPt, (maxY - minY) * hPt);
        }
        return CutBoundsLocalPt(placement.CutLayers, wPt, hPt);
    }

    /// <summary>
    /// Builds the outlines used for packing. The resolved cut contours are scaled from normalized
    /// units to points, and any contour with fewer than three points is dropped. The single
    /// fallback rectangle is used in print-only mode or when no contour is left.
    /// </summary>
    private List<List<Pt>> PackingContours(PlacementItem placement, double wPt, double hPt, (double X, double Y, double W, double H) fallback)
    {
        List<List<Pt>> rectangle =
        [
            [
                new Pt(fallback.X, fallback.Y),
                new Pt(fallback.X + fallback.W, fallback.Y),
                new Pt(fallback.X + fallback.W, fallback.Y + fallback.H),
                new Pt(fallback.X, fallback.Y + fallback.H),
            ],
        ];
        if (State.PrintOnly) return rectangle;

        var contours = CutSvgBuilder.ResolvedClosedContours(placement, State.CutMarginMm)
            .Select(contour => contour.Select(point => new Pt(point.X * wPt, point.Y * hPt)).ToList())
            .Where(contour => contour.Count >= 3)
            .ToList();
        return contours.Count > 0 ? contours : rectangle;
    }

    /// <summary>
    /// Unions the bounds of every visible layer that has a path. A layer's own margin overrides the
    /// global cut margin, and a layer is skipped when its path does not parse or is not drawable.
    /// </summary>
    private (double X, double Y, double W, double H)? CutBoundsLocalPt(IEnumerable<CutLayerDto> layers, double wPt, double hPt)
    {
        if (State.PrintOnly) return null;
        double? minX = null;
        double? minY = null;
        double? maxX = null;
        double? maxY = null;
        foreach (var layer in layers)
        {
            if (!layer.Visible || layer.Path is not { } path || path.ValueKind == JsonValueKind.Undefined)
                continue;
            double marginMm = layer.CutMarginMM ?? State.CutMarginMm;
            // Margins within 1e-9 of zero count as zero. Otherwise the path is offset by the core,
            // which gets the size converted from points back to millimetres, and the unoffset path
            // is kept when the offset returns null.
            var resolved = Math.Abs(marginMm) > 1e-9
                ? OffsetCutPathViaCore(path, marginMm, wPt / DipPerInch * MmPerInch, hPt / DipPerInch * MmPerInch) ?? path
                : path;
            var core = CutPathCore.FromJson(resolved.GetRawText());
            if (core == null || !core.IsDrawableFinite)
                continue;
            // Bounds are read at unit scale and shifted by 0.5 before scaling by wPt and hPt. For
            // example, a left edge of -0.5 becomes 0, which is the placement's left edge.
            var bounds = core.LocalBounds(1.0, 1.0);
            double left = bounds.X + 0.5;
            double top = bounds.Y + 0.5;
            minX = minX.HasValue ? Math.Min(minX.Value, left) : left;
            minY = minY.HasValue ? Math.Min(minY.Value, top) : top;
            maxX = maxX.HasValue ? Math.Max(maxX.Value, left + bounds.Width) : left + bounds.Width;
            maxY = maxY.HasValue ? Math.Max(maxY.Value, top + bounds.Height) : top + bounds.Height;
        }

        // No layer contributed, so callers fall back to the full placement rectangle.
        if (!minX.HasValue) return null;
        // The four nullable bounds are always assigned together, so a non-null minX means the
        // others are set.
        return (minX.Value * wPt, minY!.Value * hPt, (maxX!.Value - minX.Value) * wPt, (maxY!.Value - minY.Value) * hPt);
    }

    /// <summary>
    /// Rotates the four corners of the cut box about the placement centre and returns their
    /// axis-aligned box, with its corner relative to that centre. Example: a box covering a 100x50
    /// placement, turned 90°, gives (-25, -50, 50, 100).
    /// </summary>
    private static (double X, double Y, double W, double H) RotatedCutAabb(double cbX, double cbY, double cbW, double cbH, double placeW, double placeH, double rotationDeg)
    {
        double rad = rotationDeg * Math.PI / 180.0;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);
        double cx = placeW / 2.0;
        double cy = placeH / 2.0;
        double[] xs = [cbX, cbX + cbW, cbX + cbW, cbX];
        double[] ys = [cbY, cbY, cbY + cbH, cbY + cbH];
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        for (int i = 0; i < 4; i++)
        {
            double dx = xs[i] - cx;
            double dy = ys[i] - cy;
            double rx = dx * cos - dy * sin;
            double ry = dx * sin + dy * cos;
            minX = Math.Min(minX, rx);
            maxX = Math.Max(maxX, rx);
            minY = Math.Min(minY, ry);
            maxY = Math.Max(maxY, ry);
        }
        return (minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Maps any angle into [0, 360). For example, -90 % 360 is -90, adding 360 gives 270, and 270 %
    /// 360 stays 270.
    /// </summary>
    private static double NormalizeDeg(double deg) => (deg % 360.0 + 360.0) % 360.0;

    /// <summary>
    /// Maps into (-180, 180]: 270 becomes -90, while 180 stays 180.
    /// </summary>
    private static double NormalizeSignedDeg(double deg)
    {
        double normalized = NormalizeDeg(deg);
        return normalized > 180.0 ? normalized - 360.0 : normalized;
    }

    /// <summary>
    /// Yields the original placement first, then clones with Quantity 1 for the extra copies. A
    /// Quantity of zero or less still yields the original once.
    /// </summary>
    private List<PlacementItem> ExpandedPackPlacements()
    {
        var result = new List<PlacementItem>();
        foreach (var placement in State.Placements)
        {
            result.Add(placement);
            for (int copy = 1; copy < Math.Max(1, placement.Quantity); copy++)
            {
                var clone = ClonePlacement(placement, 0);
                clone.Quantity = 1;
                result.Add(clone);
            }
        }
        return result;
    }

    public void CmdPackNext()
    {
        if (State.LayoutLocked || State.IsPacking) return;
        // false keeps library order, while CmdShufflePack passes true to randomize it.
        PackLibrary(false);
    }

    public void CmdShufflePack()
    {
        if (State.LayoutLocked || State.IsPacking) return;
        PackLibrary(true);
    }

    public void CmdFillSheetWithSelectedSticker()
    {
        if (State.LayoutLocked || State.IsPacking) return;
        // Does nothing when no sticker is selected.
        if (State.SelectedSticker is { } sticker)
            FillSheetWithSticker(sticker);
    }

    /// <summary>
    /// Replaces every placement and its visual with one fresh placement per sticker that has a
    /// positive quantity, then packs. RenderPlacements runs whether or not packing succeeded; a
    /// failure also shows a toast.
    /// </summary>
    private async void PackLibrary(bool shuffle)
    {
        PushUndoSnapshot();
        PlacementLayer.Children.Clear();
        State.Placements.Clear();
        var candidates = State.Stickers.ToList();
        if (shuffle)
        {
            var rnd = new Random();
            // Orders by a random key per sticker to shuffle the library order.
            candidates = candidates.OrderBy(_ => rnd.Next()).ToList();
        }

        foreach (var sticker in candidates)
        {
            if (sticker.Quantity <= 0) continue;

            var pl = CreatePackedPlacement(sticker);

            State.Placements.Add(pl);
        }

        if (!await TryApplyPackingAsync())
        {
            await ShowToastAsync(
                "Could not pack the library into the sheet size.",
                "Reduce sticker quantity, gap, margin, or sheet size.");
        }
        RenderPlacements();
    }

    /// <summary>
    /// IsPacking is set while the core runs on a worker thread, which blocks the pack commands. The
    /// finally block clears it even if the core throws, so the commands work again.
    /// </summary>
    private async Task<string> RunPackCoreAsync(string json)
    {
        State.IsPacking = true;
        try
        {
            return await Task.Run(() => Core.TryPackSheet(json));
        }
        finally
        {
            State.IsPacking = false;
        }
    }

    /// <summary>
    /// Copies the sticker's size and outline data. PerfCut is true when any visible layer is a perf
    /// cut. The default peel tab is applied before the size cap.
    /// </summary>
    private PlacementItem CreatePackedPlacement(StickerItem sticker)
    {
        var pl = new PlacementItem
        {
            StickerId = sticker.Id,
            Name = sticker.Name,
            FilePath = sticker.FilePath,
            WidthMm = sticker.WidthMm,
            HeightMm = sticker.HeightMm,
            SvgPathData = sticker.SvgPathData,
            PerfCut = sticker.CutLayers.FirstOrDefault(l => l.Visible && l.PerfCut) != null,
            CropRasterToCutLine = sticker.CropRasterToCutLine,
            UnifiedOutline = sticker.UnifiedOutline,
            UnifiedOutlinePath = sticker.UnifiedOutlinePath,
        };
        pl.CutLayers.AddRange(sticker.CutLayers);

        AppState.ApplyDefaultPeelTab(pl);
        ApplyPackMaxSize(pl);
        return pl;
    }

    /// <summary>
    /// Scales both sides by one factor so the long side equals the cap, keeping the aspect ratio. A
    /// cap of zero or less disables scaling. Example: 80x40 with a cap of 60 gives a scale of 0.75
    /// and a size of 60x30.
    /// </summary>
    private void ApplyPackMaxSize(PlacementItem placement)
    {
        double max = State.PackMaxStickerSizeMm;
        if (max <= 0)
            return;

        double longSide = Math.Max(placement.WidthMm, placement.HeightMm);
        if (longSide <= max || longSide <= 0)
            return;

        double scale = max / longSide;
        placement.WidthMm *= scale;
        placement.HeightMm *= scale;
    }

    // The wired Print button (InspectorView → CmdStartPrint) takes the full print path, which
    // passes the licence gate and records the print.
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        CaptureAndQueuePrintJob(null);
        State.ShowQueue = true;
    }

    private void StartNextPrintJob(string targetId)
    {
        // Returns when the window is closed or the target already has a job running. The target is
        // marked busy before the job starts, and the job runs without being awaited.
        if (_closed || _busyPrintTargets.Contains(targetId)) return;
        var job = State.PrintQueue.FirstOrDefault(
            item => item.Status == "Queued" && item.Target.Id == targetId);
        if (job == null) return;
        _busyPrintTargets.Add(targetId);
        _ = RunPrintJobAsync(job);
    }

    private async Task RunPrintJobAsync(PrintQueueItem job)
    {
        var cts = new CancellationTokenSource();
        // The token source is kept by job id so the job can be cancelled from outside this method.
        _printJobCancellations[job.Id] = cts;
        job.Status = "Running";
        State.SavePrintJob(job);
        State.UpdatePrintJob(job, T("Print.prepare", "Prepare"), 0,
            L10n.Text("Print.connectingToPrinter", "Connecting to {printer}...",
                ("printer", job.PrinterName)));
        IDevice? printDevice = null;
        var disposeAfterJob = false;
        IDisposable? bleDiscoveryLease = null;
        try
        {
            // For BLE targets, discovery is suspended during the job; the lease is released in
            // finally.
            if (job.Target.Transport == "ble")
                bleDiscoveryLease = deviceManager.SuspendBleDiscovery(job.Target.Id);
            var jobDevice = await deviceManager.OpenDeviceForJobAsync(job.Target, cts.Token);
            if (jobDevice == null)
                throw new JobException(T("Print.couldNotConnect", "Could not connect to the selected printer."));
            printDevice = jobDevice.Value.Device;
            // OwnsDevice decides whether this job disposes the device when it ends.
            disposeAfterJob = jobDevice.Value.OwnsDevice;
            // Waits until the printer is ready. When the connection drops, an owned device is
            // disposed and reopening is retried every 3 seconds until it works or the token is
            // cancelled, which ends the job as canceled.
            while (true)
            {
                try
                {
                    await JobController.WaitUntilReadyForNextJobAsync(
                        printDevice, cts.Token, message => State.AppendPrintJobLog(job, message));
                    break;
                }
                catch (PrinterConnectionLostException)
                {
                    if (disposeAfterJob && printDevice != null)
                        await printDevice.DisposeAsync();
                    printDevice = null;
                    while (true)
                    {
                        var reconnected = await deviceManager.OpenDeviceForJobAsync(job.Target, cts.Token);
                        if (reconnected != null)
                        {
                            printDevice = reconnected.Value.Device;
                            disposeAfterJob = reconnected.Value.OwnsDevice;
                            break;
                        }
                        await Task.Delay(TimeSpan.FromSeconds(3), cts.Token);
                    }
                }
            }
            State.UpdatePrintJob(job,
                T("Print.prepare", "Prepare"),
                0,
                T("Print.checkingMedia", "Checking media..."));
            // A non-null message means the media check failed, and the job ends in the Error state
            // with that message.
            var mediaIssue = await ValidateCustomMediaAsync(printDevice, job, cts.Token);
            if (mediaIssue != null)
                throw new JobException(mediaIssue);
            var controller = new JobController(dispatcher, job.Copies, (phase, progress, message) =>
            {
                State.UpdatePrintJob(job, phase, progress, message);
            }, message => State.AppendPrintJobLog(job, message), ShowOutputReminder);
            // Media index 1 gives 6 inches, 2 gives the custom height, and any other index gives 7
            // inches.
            var lengthInches = job.MediaIndex switch
            {
                1 => 6.0,
                2 => job.CustomHeightInches,
                _ => 7.0,
            };
            await controller.PrintAsync(printDevice, job.JpgBytes!, job.PltBytes!,
                lengthInches, cts.Token,
                job.DebugCutSvg, job.DebugKissPressure, job.DebugPerfPressure, job.DebugSettingsJson);
            State.FinishPrintJob(job, "Done", T("Print.complete", "Complete"));
            if (State.VisiblePrintJob?.Id == job.Id)
                CmdShowPrintJob(job);
        }
        catch (Exception) when (_closed)
        {
            // After the window closes, failures leave the job state untouched, but the finally
            // block still runs.
            return;
        }
        catch (JobCancelledException)
        {
            // Job cancellation and token cancellation both end in the same Canceled state.
            FinishCanceledJob(job);
        }
        catch (OperationCanceledException)
        {
            FinishCanceledJob(job);
        }
        catch (Exception ex)
        {
            // Any other failure is logged in full, and the job shows a localized message.
            Diag($"[print-job] {ex}");
            var message = LocalizedPrintError(ex);
            State.FinishPrintJob(job, "Error", message);
            if (State.VisiblePrintJob?.Id == job.Id)
                CmdShowPrintJob(job);
        }
        finally
        {
            // The busy flag must be removed before StartNextPrintJob, or that call would return at
            // once and the target's queue would stall.
            if (printDevice != null && disposeAfterJob)
                await printDevice.DisposeAsync();
            bleDiscoveryLease?.Dispose();
            cts.Dispose();
            _printJobCancellations.Remove(job.Id);
            _busyPrintTargets.Remove(job.Target.Id);
            ScheduleAutoRemoveFinishedJob(job);
            StartNextPrintJob(job.Target.Id);
        }
    }

    // Cancels the pending hide of the output reminder banner when a newer reminder replaces it.
    private CancellationTokenSource? _outputReminderCts;

    /// <summary>
    /// Shows nothing for single-sheet jobs, and sound and banner follow separate preferences. A new
    /// reminder cancels the previous hide timer, so the new banner stays for the full eight
    /// seconds.
    /// </summary>
    private void ShowOutputReminder(int completedSheet, int totalSheets)
    {
        if (totalSheets <= 1)
            return;

        if (AppPreferences.MultiSheetOutputReminderSound)
            ElementSoundPlayer.Play(ElementSoundKind.Invoke);
        if (!AppPreferences.MultiSheetOutputReminderVisual)
            return;

        OutputReminderText.Text = L10n.Text(
            "Progress.removeFinishedOutput",
            "SHEET {completed} OF {total} COMPLETE - REMOVE FINISHED OUTPUT FROM THE PRINTER PATH",
            ("completed", completedSheet),
            ("total", totalSheets));
        OutputReminderBanner.Visibility = Visibility.Visible;
        _outputReminderCts?.Cancel();
        _outputReminderCts?.Dispose();
        var cts = new CancellationTokenSource();
        _outputReminderCts = cts;
        _ = HideOutputReminderAsync(cts);
    }

    private async Task HideOutputReminderAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(8), cts.Token);
            dispatcher.TryEnqueue(() =>
            {
                // Only the latest timer may hide the banner, so a timer that has been replaced
                // cannot collapse a newer reminder.
                if (!ReferenceEquals(_outputReminderCts, cts))
                    return;
                OutputReminderBanner.Visibility = Visibility.Collapsed;
                _outputReminderCts.Dispose();
                _outputReminderCts = null;
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void FinishCanceledJob(PrintQueueItem job)
    {
        // Progress is hidden only when the canceled job is the one on screen.
        State.FinishPrintJob(job, "Canceled", T("Progress.printJobCanceled", "Print job canceled"));
        if (State.VisiblePrintJob?.Id == job.Id)
            State.ShowProgress = false;
    }

    private void ScheduleAutoRemoveFinishedJob(PrintQueueItem job)
    {
        if (!AppPreferences.AutoRemoveFinishedJobs)
            return;

        dispatcher.TryEnqueue(() =>
        {
            // Runs on the dispatcher. The set's Add returns false for a job that is already
            // scheduled, so each job gets one timer, and active jobs are not scheduled.
            if (job.IsActive || !_scheduledAutoRemoveJobs.Add(job.Id))
                return;
            _ = AutoRemoveFinishedJobAsync(job);
        });
    }

    private async Task AutoRemoveFinishedJobAsync(PrintQueueItem job)
    {
        // The preference and the job's state may change during the delay, so both are checked
        // again on the dispatcher before removal.
        await Task.Delay(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
        dispatcher.TryEnqueue(() =>
        {
            _scheduledAutoRemoveJobs.Remove(job.Id);
            if (!AppPreferences.AutoRemoveFinishedJobs || job.IsActive)
                return;

            State.RemovePrintJob(job);
            // When no job is left on screen, the progress controls are reset and hidden.
            if (State.VisiblePrintJob == null)
            {
                CancelJobButton.Visibility = Visibility.Collapsed;
                PrintAnotherButton.Visibility = Visibility.Collapsed;
                ProgressCloseButton.Content = T("Common.close", "Close");
                State.ShowProgress = false;
            }
        });
    }

    /// <summary>
    /// Picks the preferred printer, or the first target, when it is idle. Otherwise it picks any
    /// idle target, and failing that the one with the fewest active jobs, ties going to the highest
    /// running progress. Example: A with 2 jobs, B with 1 job at 0.4 and C with 1 job at 0.7 gives
    /// C.
    /// </summary>
    private PrintTarget? SelectPrintTargetForNextJob()
    {
        var targets = deviceManager.GetAvailablePrintTargets();
        if (targets.Count == 0)
            return null;
        var preferred = targets.FirstOrDefault(target => target.Id == State.PreferredPrinterId)
            ?? targets.FirstOrDefault();
        if (preferred != null && PrintTargetWorkload(preferred) == 0)
            return preferred;
        return targets.FirstOrDefault(target => PrintTargetWorkload(target) == 0)
            ?? targets
                .OrderBy(PrintTargetWorkload)
                .ThenByDescending(PrintTargetProgress)
                .FirstOrDefault();
    }

    private void SetPreferredPrintTarget(PrintTarget target)
    {
        State.PreferredPrinterId = target.Id;
        State.PreferredPrinterName = target.Name;
    }

    private int PrintTargetWorkload(PrintTarget target) =>
        State.PrintQueue.Count(job => job.Target.Id == target.Id && job.IsActive);

    /// <summary>
    /// Highest progress among the target's running jobs, or 0 when none is running.
    /// </summary>
    private double PrintTargetProgress(PrintTarget target) =>
        State.PrintQueue
            .Where(job => job.Target.Id == target.Id && job.IsRunning)
            .Select(job => job.Progress)
            .DefaultIfEmpty(0)
            .Max();

    /// <summary>
    /// Walks the exception and its chain of inner exceptions, and returns true when any HResult
    /// matches one of the three listed codes.
    /// </summary>
    private static bool IsPrinterConnectionLost(Exception ex)
    {
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current.HResult is unchecked((int)0x80004004)
                or unchecked((int)0x8007048F)
                or unchecked((int)0x8007001F))
                return true;
        }
        return false;
    }
}
