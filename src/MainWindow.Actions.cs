/*
 * Print-job actions for the main window: turning a cut SVG into plotter bytes, reading printer
 * status out of device JSON replies, handling the progress and log buttons, reprinting, restoring
 * the saved queue at startup, and colouring the phase track. Most methods read and write the
 * shared State object. The choice between showing the log or the preview lives in
 * _progressLogVisible and is applied to the running and completion panels together. Reprinted and
 * restored jobs are handed to StartNextPrintJob by target id, and the restore path keeps polling
 * until no queued job is left.
 */
using BriroLia.Calibration;
using BriroLia.Device;
using BriroLia.Models;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace BriroLia;

public sealed partial class MainWindow
{
    // Whether the progress view shows the job log instead of the sheet preview.
    private bool _progressLogVisible;

    /// <summary>
    /// Builds the plotter output for a cut SVG. The SVG is UTF-8 encoded and then base64 encoded.
    /// The cut settings come from State, the app preferences and the preferred printer profile, and
    /// both are handed to the native encoder. Before encoding, the optional callback receives a
    /// JSON snapshot of the sheet size, the margin and the exact encoder settings. A blank encoder
    /// result is logged through Diag when the native layer reports an error, and then becomes a
    /// JobException.
    /// </summary>
    private byte[] EncodeCutSvgToPlt(string svg, Action<string>? captureSettings = null)
    {
        var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svg));
        var pressure = State.ResolvedCutPressure;
        var printer = AppPreferences.GetPrinterProfile(State.PreferredPrinterId ?? "");
        // The settings are serialized once, and this same string goes both to the encoder and to
        // the captured snapshot, so the two cannot drift apart. The keys are the ones
        // PltEncoderCore reads.
        var settingsJson = JsonSerializer.Serialize(new
        {
            knifePressure = (int)Math.Round(pressure.Kiss),
            perfKnifePressure = (int)Math.Round(pressure.Perf),
            perfDashMM = State.PerfDashLengthMm,
            perfGapMM = State.PerfDashSpacingMm,
            normalizePerfCutDirection = AppPreferences.DefaultPreferTopDownPerfCutting,
            overcutExteriorCorners = State.OvercutExteriorCorners,
            overcutExtensionMM = State.OvercutExtensionMm,
            kissCutExtensionMM = AppPreferences.DefaultKissCutExtensionMm,
            verticalGapMultiplier = printer.VerticalGapMultiplier
        });
        // The settings string is parsed back into a JsonElement so that it nests in the snapshot
        // as an object rather than as an escaped string. The sheet size converts DIPs to mm: a
        // width equal to DipPerInch gives 25.4 mm.
        captureSettings?.Invoke(JsonSerializer.Serialize(new
        {
            widthMm = SheetView.Width / DipPerInch * MmPerInch,
            heightMm = SheetView.Height / DipPerInch * MmPerInch,
            marginMm = State.CutMarginMm,
            pltSettings = JsonSerializer.Deserialize<JsonElement>(settingsJson)
        }));
        var pltBase64 = NativeCore.Core.TryEncodePlt(base64, settingsJson);
        if (string.IsNullOrWhiteSpace(pltBase64))
        {
            var err = NativeCore.Core.LastLoadError;
            if (!string.IsNullOrWhiteSpace(err)) Diag($"[plt] {err}");
            throw new JobException(T("Path.encodeCutPathFailed", "Could not encode the cut path for this job."));
        }
        // The encoder normally returns base64; if the text does not decode, its ASCII bytes are
        // returned unchanged instead.
        try { return Convert.FromBase64String(pltBase64); }
        catch { return System.Text.Encoding.ASCII.GetBytes(pltBase64); }
    }
    /// <summary>
    /// Pulls the named properties out of a device reply's "result" member. An array result is
    /// matched by position: the i-th name takes the i-th item, unwrapped when that item is an
    /// object holding the name as a key. Surplus names or items are ignored, and empty values are
    /// still stored. Any other result is searched recursively for each name, and blank matches are
    /// left out. Keys compare case-insensitively. A reply without "result" gives an empty
    /// dictionary.
    /// </summary>
    private static Dictionary<string, string> DiagnosticValues(string response, IEnumerable<string> props)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var doc = JsonDocument.Parse(response);
        if (!doc.RootElement.TryGetProperty("result", out var result)) return values;

        var properties = props.ToList();
        if (result.ValueKind == JsonValueKind.Array)
        {
            var items = result.EnumerateArray().ToList();
            for (var i = 0; i < properties.Count && i < items.Count; i++)
            {
                var item = items[i];
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(properties[i], out var named))
                    item = named;
                values[properties[i]] = DiagnosticString(item);
            }
            return values;
        }

        foreach (var prop in properties)
        {
            var value = FindDiagnosticProperty(result, prop);
            if (!string.IsNullOrWhiteSpace(value)) values[prop] = value;
        }
        return values;
    }

    /// <summary>
    /// Depth-first search that returns the first match. For an object, its own key wins, then a
    /// {"name": prop, "value": ...} pair, then each child in order. Arrays are searched element by
    /// element. Scalars, and any search with no match, give null.
    /// </summary>
    private static string? FindDiagnosticProperty(JsonElement element, string prop)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            if (element.TryGetProperty(prop, out var direct)) return DiagnosticString(direct);
            if (element.TryGetProperty("name", out var name) && name.GetString() == prop &&
                element.TryGetProperty("value", out var named)) return DiagnosticString(named);
            foreach (var child in element.EnumerateObject())
            {
                if (FindDiagnosticProperty(child.Value, prop) is { } value) return value;
            }
        }
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                if (FindDiagnosticProperty(child, prop) is { } value) return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.50 stays "1.50". Null becomes empty, and objects or
    /// arrays come back as raw JSON.
    /// </summary>
    private static string DiagnosticString(JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? "",
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "",
            _ => element.GetRawText()
        };

    /// <summary>
    /// Reads the state, sub-state and alerts in one get-prop call. Returns null when
    /// CalibrationCommands.AcceptsSettingsChange allows the state pair; otherwise returns a
    /// localized message carrying all three values. Properties missing from the reply are passed on
    /// as empty strings.
    /// </summary>
    private static async Task<string?> EnsurePrinterIdleAsync(IDevice device)
    {
        var props = new[] { "printer-state", "printer-sub-state", "printer-state-alerts" };
        var response = await device.SendCommandAsync("get-prop", props);
        var values = DiagnosticValues(response, props);
        var state = values.GetValueOrDefault("printer-state", "");
        var sub = values.GetValueOrDefault("printer-sub-state", "");
        var alerts = values.GetValueOrDefault("printer-state-alerts", "");
        return CalibrationCommands.AcceptsSettingsChange(state, sub)
            ? null
            : L10n.Text("Print.printerMustBeIdle", "Printer must be idle before changing settings (state={state}, sub={sub}, alerts={alerts}).", ("state", state), ("sub", sub), ("alerts", alerts));
    }

    private void CloseProgress_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) { ProgressCloseButton.Content = T("Common.close", "Close"); ProgressCloseButton.IsEnabled = true; State.ShowProgress = false; }

    /// <summary>
    /// Only an active job is canceled, but the progress view is hidden either way.
    /// </summary>
    private void CancelPrint_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var job = State.VisiblePrintJob;
        if (job is { IsActive: true }) CancelPrintJob(job);
        State.ShowProgress = false;
    }

    private void ToggleProgressLog_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        _progressLogVisible = !_progressLogVisible;
        ApplyProgressLogVisibility();
    }

    /// <summary>
    /// While the log is shown, the cursor animation runs and both log scrollers jump to the bottom;
    /// ChangeView clamps double.MaxValue to the end of the content.
    /// </summary>
    private void ApplyProgressLogVisibility()
    {
        JobLogPanel.Visibility = _progressLogVisible ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        CompletionJobLogPanel.Visibility = _progressLogVisible ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        CompletionSheetContainer.Visibility = _progressLogVisible ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        LogToggleButton.Foreground = ColorToBrush(_progressLogVisible ? "#00E5FF" : "#7E7A8C");
        LogToggleButton.BorderBrush = ColorToBrush(_progressLogVisible ? "#7500E5FF" : "#33FFFFFF");
        CompletionLogToggleButton.Foreground = ColorToBrush(_progressLogVisible ? "#00E5FF" : "#7E7A8C");
        CompletionLogToggleButton.BorderBrush = ColorToBrush(_progressLogVisible ? "#7500E5FF" : "#33FFFFFF");
        if (_progressLogVisible)
        {
            JobLogCursorBlink.Begin();
            JobLogScroll.ChangeView(null, double.MaxValue, null);
            CompletionJobLogScroll.ChangeView(null, double.MaxValue, null);
        }
        else
        {
            JobLogCursorBlink.Stop();
        }
    }

    /// <summary>
    /// Always opens the progress view for the reprint, unlike CmdReprintJob, which follows the
    /// OpenProgressOnPrint preference.
    /// </summary>
    private void PrintAnother_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) { if (State.VisiblePrintJob is { } job) ReprintJob(job, true); }

    public void CmdReprintJob(PrintQueueItem source) => ReprintJob(source, AppPreferences.OpenProgressOnPrint);

    /// <summary>
    /// Jobs that cannot be reprinted are ignored silently. The licence status is refreshed first,
    /// so a lapsed licence opens the licence view instead of printing.
    /// </summary>
    private void ReprintJob(PrintQueueItem source, bool show)
    {
        if (!source.CanReprint)
        {
            return;
        }
        State.RefreshLicenseStatus();
        if (!State.LicenseAllowsPrinting)
        {
            CmdShowLicense();
            return;
        }

        // The payload is saved in the background. Once saving completes, the thumbnail change is
        // raised back on the UI dispatcher.
        var job = State.ReprintJob(source, show);
        NativeCore.Core.TryRecordPrint();
        _ = PrintQueueStore.SavePayloadAsync(job).ContinueWith(_ =>
            dispatcher.TryEnqueue(job.NotifyThumbnailChanged));

        if (show)
        {
            CmdShowPrintJob(job);
            ProgressCloseButton.Content = T("Common.close", "Close");
            ProgressCloseButton.IsEnabled = true;
        }

        // Runs whether or not the view is shown, so hidden reprints still start.
        StartNextPrintJob(job.Target.Id);
    }

    /// <summary>
    /// Load persisted jobs, mark an in-flight one as interrupted, then keep
    /// resuming queued work when the printer is reachable. If it is not,
    /// restart/disconnect must not turn those jobs into failures.
    /// </summary>
    private void RestorePersistedPrintQueue()
    {
        var restored = PrintQueueStore.LoadAll();
        foreach (var job in restored)
        {
            // A job saved as Running is failed rather than resumed. A Queued job with no image
            // bytes has nothing to send, so it is failed too.
            if (job.Status == "Running")
                FailRestoredJob(job, T("Progress.jobInterrupted", "Interrupted - BriroLia quit while this job was printing. Check the printer before printing it again."));
            else if (job.Status == "Queued" && job.JpgBytes.Length == 0)
                FailRestoredJob(job, T("Progress.jobPayloadMissing", "This job's print data is missing - print it again from its document."));
        }

        State.AddRestoredPrintJobs(restored);
        ResumeRestoredPrintJobsWhenReachable();
    }

    /// <summary>
    /// Every three seconds, collects the distinct target ids of Queued jobs and starts work only
    /// for the targets the device manager currently discovers. Unreachable targets wait for a later
    /// pass with their jobs still queued. The loop ends once no queued job remains.
    /// </summary>
    private async void ResumeRestoredPrintJobsWhenReachable()
    {
        while (true)
        {
            var targetIds = State.PrintQueue
                .Where(job => job.Status == "Queued")
                .Select(job => job.Target.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (targetIds.Count == 0) return;

            var discovered = deviceManager.GetDiscoveredDevices()
                .Select(device => device.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var targetId in targetIds.Where(discovered.Contains))
                StartNextPrintJob(targetId);

            await Task.Delay(TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>
    /// Marks the job failed with full progress, logs the message as an error, persists the change
    /// and records it in the print history.
    /// </summary>
    private static void FailRestoredJob(PrintQueueItem job, string message)
    {
        job.Status = "Error";
        job.Phase = "error";
        job.Progress = 1;
        job.StatusText = message;
        job.AppendLog(message, "error");
        PrintQueueStore.Save(job);
        PrintHistoryLog.Record(job);
    }

    /// <summary>
    /// A queued job is finished as Canceled at once, scheduled for removal, and its target's queue
    /// is moved on. A running job is signalled through its token in _printJobCancellations. The
    /// cancel button is disabled in every case.
    /// </summary>
    private void CancelPrintJob(PrintQueueItem job)
    {
        if (job.Status == "Queued")
        {
            State.FinishPrintJob(job, "Canceled", T("Progress.printJobCanceled", "Print job canceled"));
            ScheduleAutoRemoveFinishedJob(job);
            StartNextPrintJob(job.Target.Id);
        }
        else if (_printJobCancellations.TryGetValue(job.Id, out var cts)) cts.Cancel();
        CancelJobButton.IsEnabled = false;
    }

    // ---------- Job status timeline ----------

    private void UpdatePhaseTrack()
    {
        // Map the device-worker phases onto the five-step track.
        var phase = (State.JobPhase ?? "").ToLowerInvariant();
        var isError = phase == "error";
        // Error maps to step 3, so Prepare, Upload and Print show as done and the Cut pill takes
        // the error colour. For example, "print" gives step 2: Prepare and Upload are done, Print
        // is active, Cut is pending, and the first two connectors are lit. "done" gives 4, which
        // marks all four pills done. An unknown phase gives -1 and leaves everything pending.
        var step = phase switch { "prepare" => 0, "upload" => 1, "print" => 2, "action" or "cut" => 3, "done" => 4, "error" => 3, _ => -1 };
        var pills = new[] { PhasePrepare, PhaseUpload, PhasePrint, PhaseCut };
        var connectors = new[] { PhaseConn1, PhaseConn2, PhaseConn3 };
        for (var i = 0; i < pills.Length; i++)
        {
            var state = i < step ? PhaseState.Done : i == step ? PhaseState.Active : PhaseState.Pending;
            SetPhase(pills[i], state, isError && state == PhaseState.Active);
        }
        for (var i = 0; i < connectors.Length; i++)
            connectors[i].Background = ColorToBrush(i < step ? "#F7FF00" : "#1FFFFFFF");
    }

    /// <summary>
    /// Expects each pill's child to be a panel whose first three children are the dot, the icon and
    /// the label, in that order. Active shows the dot, Done shows the icon, and Pending hides both.
    /// </summary>
    private static void SetPhase(Microsoft.UI.Xaml.Controls.Border pill, PhaseState s, bool error = false)
    {
        var row = (Microsoft.UI.Xaml.Controls.Panel)pill.Child;
        var dot = (Microsoft.UI.Xaml.Shapes.Ellipse)row.Children[0];
        var icon = (Microsoft.UI.Xaml.Controls.FontIcon)row.Children[1];
        var label = (Microsoft.UI.Xaml.Controls.TextBlock)row.Children[2];
        switch (s)
        {
            case PhaseState.Active:
                var hex = error ? "#FF0040" : "#F600C3";
                pill.Background = ColorToBrush(hex); pill.BorderBrush = ColorToBrush(hex);
                label.Foreground = ColorToBrush("#FFFFFF");
                dot.Fill = ColorToBrush("#FFFFFF"); dot.Visibility = Microsoft.UI.Xaml.Visibility.Visible; icon.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                break;
            case PhaseState.Done:
                pill.Background = ColorToBrush("#00E5FF"); pill.BorderBrush = ColorToBrush("#00E5FF");
                label.Foreground = ColorToBrush("#0E0E14");
                icon.Foreground = ColorToBrush("#0E0E14");
                dot.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; icon.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                break;
            default:
                pill.Background = ColorToBrush("#00000000"); pill.BorderBrush = ColorToBrush("#38FFFFFF");
                label.Foreground = ColorToBrush("#61FFFFFF");
                dot.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; icon.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// Accepts RRGGBB or AARRGGBB with an optional leading '#'. Six digits mean fully opaque, while
    /// "#33FFFFFF" gives alpha 0x33 (51) over white. Any other length yields a transparent brush,
    /// and non-hex digits make Convert.ToByte throw.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush ColorToBrush(string hex)
    {
        hex = hex.TrimStart('#');
        byte a = 255;
        byte r, g, b;
        if (hex.Length == 6)
        {
            r = Convert.ToByte(hex[..2], 16);
            g = Convert.ToByte(hex.Substring(2, 2), 16);
            b = Convert.ToByte(hex.Substring(4, 2), 16);
        }
        else if (hex.Length == 8)
        {
            a = Convert.ToByte(hex[..2], 16);
            r = Convert.ToByte(hex.Substring(2, 2), 16);
            g = Convert.ToByte(hex.Substring(4, 2), 16);
            b = Convert.ToByte(hex.Substring(6, 2), 16);
        }
        else return new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        return new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(a, r, g, b));
    }
}
