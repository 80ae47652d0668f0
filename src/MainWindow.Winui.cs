/*
 * Turns printer failures into localized messages, checks jobs against media limits and printer
 * alerts, and drives a printer diagnostics view. A diagnostics target is resolved from discovered
 * devices and opened for a single session. Bluetooth discovery is paused while that session lasts,
 * and the device is disposed afterwards only when the open call reports owning it. Queried
 * properties become labeled identity, status and raw rows, and the same open pattern is used to
 * write the auto-off interval. Two shared flags let overlapping refreshes collapse into at most
 * one follow-up run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using BriroLia.Device;
using BriroLia.Models;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Json;
using Windows.Devices.Printers;
using Windows.Foundation;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.PrintTicket;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Maps an exception to a localized message in a fixed priority. A JobException keeps its own
    /// message, and a lost connection as judged by IsPrinterConnectionLost comes next. After that
    /// the inner-exception chain is walked from the outside in, and the first BLE, USB or timeout
    /// exception found decides the message. For example, an InvalidOperationException wrapping a
    /// TimeoutException yields the timeout text. Anything else gets the generic message.
    /// </summary>
    private static string LocalizedPrintError(Exception ex)
    {
        if (ex is JobException)
            return ex.Message;
        if (IsPrinterConnectionLost(ex))
            return L10n.Text("Print.connectionLost", "Printer disconnected or stopped responding. Power it on, reconnect, and try again.");
        // Walking the chain lets transport failures that higher layers have wrapped still be
        // recognized.
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is BleTransportException)
                return L10n.Text("PrinterProblem.bluetoothCommunication", "Bluetooth communication with the printer failed. Reconnect the printer and try again.");
            if (current is UsbTransportException)
                return L10n.Text("PrinterProblem.usbCommunication", "USB communication with the printer failed. Reconnect the printer and try again.");
            if (current is TimeoutException)
                return L10n.Text("PrinterProblem.timeout", "Printer stopped responding - power-cycle the printer and retry.");
        }
        return L10n.Text("Print.unexpectedError", "The print job could not be completed. Check the printer connection and try again.");
    }

    /// <summary>
    /// Returns null when the job may proceed and a localized reason when it must be blocked. The
    /// range and print-only checks run before any printer command, so those failures never touch
    /// the device. Only the later checks query media-size and printer-state-alerts, both in a
    /// single get-prop call.
    /// </summary>
    private async Task<string> ValidateCustomMediaAsync(IDevice device, PrintQueueItem job, CancellationToken ct)
    {
        // Only jobs with MediaIndex 2 are checked; every other index passes.
        if (job.MediaIndex != 2)
            return null;
        // Bounds are inclusive: 1.0 to 8.5 inches wide and 1.0 to 14.0 inches tall. So 8.5 x 14.0
        // passes and a width of 8.6 fails.
        if (job.CustomWidthInches < 1.0 || job.CustomWidthInches > 8.5 || job.CustomHeightInches < 1.0 || job.CustomHeightInches > 14.0)
            return T("CustomMedia.unsupportedRange", "Custom media dimensions are outside the supported Windows job range.");
        // A job carrying plotter bytes is refused when the media does not support cutting.
        if (!job.CustomSupportsCut && job.PltBytes != null)
            return T("CustomMedia.printOnly", "This custom media is marked print-only.");
        // DiagnosticValues keeps just the two requested names; a name the printer omits falls back
        // to an empty string below.
        var props = DiagnosticValues(await device.SendCommandAsync("get-prop", new[] { "media-size", "printer-state-alerts" }, ct), new[] { "media-size", "printer-state-alerts" });
        var alerts = props.GetValueOrDefault("printer-state-alerts", "");
        // Media without cut support tolerates recoverable alerts and needs no loaded-size report;
        // only non-recoverable alerts block it.
        if (!job.CustomSupportsCut)
        {
            if (JobController.HasNonRecoverableAlerts(alerts))
                return L10n.Text("CustomMedia.printerReportsAlerts", "Printer reports media alerts before custom job: {alerts}.", ("alerts", alerts));
            return null;
        }
        // Media that supports cutting is stricter: any alert at all blocks the job.
        if (JobController.HasAlerts(alerts))
            return L10n.Text("CustomMedia.printerReportsAlerts", "Printer reports media alerts before custom job: {alerts}.", ("alerts", alerts));
        var reported = props.GetValueOrDefault("media-size", "");
        // Jobs no larger than 4.1 by 7.1 inches pass without a reported size, so 4 x 6 returns
        // null here. A 5 x 7 job falls through and needs a non-blank media-size from the printer.
        if (job.CustomWidthInches <= 4.1 && job.CustomHeightInches <= 7.1)
            return null;
        return string.IsNullOrWhiteSpace(reported)
            ? T("CustomMedia.noLoadedSize", "Printer did not report loaded media size for custom job validation.")
            : null;
    }

    /// <summary>
    /// Prefers the user's selection if it is still among the discovered devices, then the preferred
    /// printer, then the first discovered device. It returns null when nothing is discovered, and a
    /// selection whose Id has vanished silently falls back.
    /// </summary>
    private DiscoveredDevice ResolveDiagnosticsTarget()
    {
        var discovered = deviceManager.GetDiscoveredDevices();
        if (_selectedDiagnosticsDevice != null)
        {
            var selected = discovered.FirstOrDefault(d => d.Id == _selectedDiagnosticsDevice.Id);
            if (selected != null)
                return selected;
        }
        return discovered.FirstOrDefault(d => d.Id == State.PreferredPrinterId) ?? discovered.FirstOrDefault();
    }

    /// <summary>
    /// Overlapping calls are coalesced. While one refresh runs, further calls only set the queued
    /// flag, and the finally block starts one follow-up, so many clicks during a slow refresh give
    /// at most one extra run. Every path after the loading check writes both
    /// State.PrinterDiagnosticsSnapshot and State.PrinterDiagnostics, either a fresh result or null
    /// with a message.
    /// </summary>
    private async Task RefreshPrinterDetailsAsync()
    {
        if (_diagnosticsLoading)
        {
            _diagnosticsRefreshQueued = true;
            return;
        }

        var target = ResolveDiagnosticsTarget();
        if (target == null)
        {
            State.PrinterDiagnosticsSnapshot = null;
            State.PrinterDiagnostics = T("Diagnostics.notConnected", "Not connected.");
            return;
        }

        // Set only after the null-target return, so that early exit cannot leave the flag stuck
        // true; the finally block clears it on every later path.
        _diagnosticsLoading = true;
        var printTarget = new PrintTarget(target.EndpointId, target.Name, target.Transport, target.Serial);
        IDevice device = null;
        var disposeAfter = false;
        IDisposable? lease = null;
        try
        {
            // For Bluetooth targets, discovery stays suspended for the whole session; the lease is
            // released in finally, after the device is disposed.
            if (target.Transport == "ble")
                lease = deviceManager.SuspendBleDiscovery(printTarget.Id);
            var opened = await deviceManager.OpenDeviceForJobAsync(printTarget);
            if (opened == null)
            {
                State.PrinterDiagnosticsSnapshot = null;
                State.PrinterDiagnostics = L10n.Text("Diagnostics.openFailedTarget", "Open failed: {target}", ("target", target.Name));
                return;
            }
            device = opened.Value.Device;
            // A device the open call does not own is left open for its owner.
            disposeAfter = opened.Value.OwnsDevice;
            var snapshot = await BuildDiagnosticsSnapshotAsync(device, target);
            State.PrinterDiagnosticsSnapshot = snapshot;
            State.PrinterDiagnostics = BuildRawDiagnosticsText(snapshot);
        }
        catch (Exception ex)
        {
            State.PrinterDiagnosticsSnapshot = null;
            State.PrinterDiagnostics = L10n.Text("Diagnostics.getPropFailed", "get-prop failed: {message}", ("message", ex.Message));
        }
        finally
        {
            if (device != null && disposeAfter)
            {
                // Disposal errors are swallowed so they cannot replace the result or skip
                // releasing the lease and clearing the flags.
                try { await device.DisposeAsync(); }
                catch { }
            }
            lease?.Dispose();
            _diagnosticsLoading = false;
            if (_diagnosticsRefreshQueued)
            {
                _diagnosticsRefreshQueued = false;
                // Not awaited, so the current call finishes without waiting for the queued
                // refresh.
                _ = RefreshPrinterDetailsAsync();
            }
        }
    }

    /// <summary>
    /// Identity and status rows come from one property fetch, while raw rows collect each response
    /// pretty-printed plus three follow-up commands. Failures become rows instead of exceptions, so
    /// a partly responsive printer still yields a snapshot.
    /// </summary>
    private async Task<DiagnosticsSnapshot> BuildDiagnosticsSnapshotAsync(IDevice device, DiscoveredDevice target)
    {
        var identityProps = new[]
        {
            "model", "mac-address", "serial-number", "sn-pcba", "firmware-revision", "hardware-revision",
            "media-size", "auto-off-interval", "printer-state", "printer-sub-state", "printer-state-alerts"
        };

        var identity = new List<DiagnosticRow>();
        var statusRows = new List<DiagnosticRow>();
        var rawRows = new List<DiagnosticRow>();
        int? autoOff = null;

        // Uses the discovered serial, or the device Id when that is blank; a non-blank
        // serial-number reported by the printer replaces it below.
        var physicalId = string.IsNullOrWhiteSpace(target.Serial) ? target.Id : target.Serial;

        try
        {
            var (byName, rawBlocks) = await FetchDiagnosticPropertiesAsync(device, identityProps);

            if (byName.TryGetValue("serial-number", out var sn) && !string.IsNullOrWhiteSpace(sn))
                physicalId = sn;

            AddRow(identity, T("Diagnostics.model", "Model"), byName.GetValueOrDefault("model"));
            // When the printer reports no serial, the discovered serial fills the row.
            AddRow(identity, T("Diagnostics.serialNumber", "Serial number"), byName.GetValueOrDefault("serial-number") ?? target.Serial);
            AddRow(identity, T("Diagnostics.macAddress", "MAC address"), byName.GetValueOrDefault("mac-address"));
            AddRow(identity, T("Diagnostics.pcbaSerial", "PCBA serial"), byName.GetValueOrDefault("sn-pcba"));
            AddRow(identity, T("Diagnostics.firmware", "Firmware"), byName.GetValueOrDefault("firmware-revision"));
            AddRow(identity, T("Diagnostics.hardware", "Hardware"), byName.GetValueOrDefault("hardware-revision"));
            AddRow(statusRows, T("Diagnostics.printerState", "Printer state"), PrinterStateLabel(byName.GetValueOrDefault("printer-state")));
            AddRow(statusRows, T("Diagnostics.printerSubState", "Printer sub-state"), PrinterSubStateLabel(byName.GetValueOrDefault("printer-sub-state")));
            AddRow(statusRows, T("Diagnostics.printerAlerts", "Printer alerts"), PrinterAlertsLabel(byName.GetValueOrDefault("printer-state-alerts")));
            AddRow(statusRows, T("Diagnostics.mediaSize", "Media size"), MediaSizeLabel(byName.GetValueOrDefault("media-size")));
            AddRow(statusRows, T("Diagnostics.autoOffInterval", "Auto-off interval"), AutoOffIntervalLabel(byName.GetValueOrDefault("auto-off-interval")));
            // Only a value that parses as an invariant-culture integer becomes the auto-off
            // seconds. Otherwise the seconds stay null, while the text row may still show the raw
            // value.
            if (byName.TryGetValue("auto-off-interval", out var autoOffRaw) && int.TryParse(autoOffRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var autoOffSecs))
                autoOff = autoOffSecs;

            foreach (var (blockLabel, blockText) in rawBlocks)
                rawRows.Add(new DiagnosticRow(blockLabel, PrettyDiagnosticJson(blockText)));
        }
        catch (Exception ex)
        {
            // If the property fetch throws, identity and status stay empty and only the error text
            // is recorded; the follow-up commands still run.
            rawRows.Add(new DiagnosticRow("get-prop", ex.Message));
        }

        // Each entry is a label, command name, payload and optional extra parameters. The two
        // get-prop queries carry spec-type 1, while get-job-id-list sends none.
        var followUps = new[]
        {
            ("ribbon-info", "get-prop", (object)new[] { "ribbon-info" }, (IReadOnlyDictionary<string, object>)new Dictionary<string, object> { ["spec-type"] = 1 }),
            ("big-data", "get-prop", (object)new[] { "big-data" }, (IReadOnlyDictionary<string, object>)new Dictionary<string, object> { ["spec-type"] = 1 }),
            ("get-job-id-list", "get-job-id-list", (object)new GetJobIdListCommand(), (IReadOnlyDictionary<string, object>)null),
        };

        // Each command runs on its own, so one failure adds a Failed row and the loop goes on.
        foreach (var (label, command, payload, extra) in followUps)
        {
            try
            {
                var response = await device.SendCommandAsync(command, payload, CancellationToken.None, extra);
                rawRows.Add(new DiagnosticRow(label, PrettyDiagnosticJson(response)));
            }
            catch (Exception ex)
            {
                rawRows.Add(new DiagnosticRow(label, L10n.Text("Diagnostics.failed", "Failed: {message}", ("message", ex.Message))));
            }
        }

        var basics = new List<DiagnosticRow>
        {
            new(T("Diagnostics.name", "Name"), target.Name),
            new(T("Diagnostics.transport", "Transport"), target.Transport.ToUpperInvariant()),
            new(T("Diagnostics.identifier", "Identifier"), physicalId),
            new(T("Diagnostics.transportEndpoint", "Transport endpoint"), target.EndpointId),
        };

        // Rows with empty values are dropped from identity and status here, which is why AddRow
        // turns null into an empty string; basics and raw rows are kept whole.
        return new DiagnosticsSnapshot(
            DateTimeOffset.Now,
            basics,
            identity.Where(r => !string.IsNullOrEmpty(r.Value)).ToList(),
            statusRows.Where(r => !string.IsNullOrEmpty(r.Value)).ToList(),
            rawRows,
            autoOff);
    }

    /// <summary>
    /// Returns parsed values keyed by property name, ignoring case, and each raw response with a
    /// label. On devices using compact Bluetooth jobs the names go out in batches of three, so the
    /// 11 identity properties become requests of 3, 3, 3 and 2. Otherwise a single request carries
    /// all names.
    /// </summary>
    private static async Task<(Dictionary<string, string> ByName, List<(string Label, string Text)> Raw)> FetchDiagnosticPropertiesAsync(IDevice device, string[] props)
    {
        List<string[]> batches;
        if (device.UsesCompactBluetoothJobs)
        {
            batches = new List<string[]>();
            for (var i = 0; i < props.Length; i += 3)
                batches.Add(props.Skip(i).Take(3).ToArray());
        }
        else
        {
            batches = new List<string[]> { props };
        }

        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var raw = new List<(string Label, string Text)>();
        foreach (var batch in batches)
        {
            var json = await device.SendCommandAsync("get-prop", batch);
            // A name answered in a later batch overwrites an earlier value for the same key.
            foreach (var pair in DiagnosticValues(json, batch))
                byName[pair.Key] = pair.Value;
            // With several batches, each label lists its property names so the raw blocks can be
            // told apart.
            var label = batches.Count == 1 ? "get-prop" : "get-prop " + string.Join(", ", batch);
            raw.Add((label, json));
        }

        return (byName, raw);
    }

    /// <summary>
    /// Writes auto-off-interval in seconds to the diagnostics target, reporting a message and
    /// success flag instead of throwing. The write is skipped when EnsurePrinterIdleAsync returns a
    /// blocking message. Opening, lease and disposal match the refresh, but the refresh loading
    /// flags are not used.
    /// </summary>
    private async Task<(string Message, bool Success)> ApplyAutoOffSecondsAsync(int seconds)
    {
        var target = ResolveDiagnosticsTarget();
        if (target == null)
            return (T("Diagnostics.notConnected", "Not connected."), false);
        var printTarget = new PrintTarget(target.EndpointId, target.Name, target.Transport, target.Serial);
        IDevice device = null;
        var disposeAfter = false;
        IDisposable? lease = null;
        try
        {
            if (target.Transport == "ble")
                lease = deviceManager.SuspendBleDiscovery(printTarget.Id);
            var opened = await deviceManager.OpenDeviceForJobAsync(printTarget);
            if (opened == null)
                return (T("Diagnostics.openFailed", "Open failed."), false);
            device = opened.Value.Device;
            disposeAfter = opened.Value.OwnsDevice;

            var blocked = await EnsurePrinterIdleAsync(device);
            if (blocked != null)
                return (blocked, false);

            // The response is not inspected: any completion without an exception counts as saved.
            await device.SendCommandAsync("set-prop", new Dictionary<string, object>
            {
                ["auto-off-interval"] = seconds
            });
            return (T("Diagnostics.autoOffSaved", "Auto-off timer saved."), true);
        }
        catch (Exception ex)
        {
            return (ex.Message, false);
        }
        finally
        {
            if (device != null && disposeAfter)
            {
                try { await device.DisposeAsync(); }
                catch { }
            }
            lease?.Dispose();
        }
    }

    // A refresh is running; another one was asked for meanwhile.
    private bool _diagnosticsLoading;
    private bool _diagnosticsRefreshQueued;

    /// <summary>The get-job-id-list command takes no parameters: it is sent as an empty object.</summary>
    private sealed class GetJobIdListCommand { }

    private static void AddRow(List<DiagnosticRow> rows, string label, string value)
    {
        // A whitespace-only value trims to empty and so is later filtered out of the snapshot.
        rows.Add(new DiagnosticRow(label, (value ?? "").Trim()));
    }

    /// <summary>
    /// Each raw block is its label line followed by its text, with a blank line between blocks.
    /// </summary>
    private static string BuildRawDiagnosticsText(DiagnosticsSnapshot snapshot)
    {
        return string.Join("\n\n", snapshot.Raw.Select(r => r.Label + "\n" + r.Value));
    }

    /// <summary>
    /// Re-indents a JSON response for display; any text that fails to parse is returned unchanged.
    /// </summary>
    private static string PrettyDiagnosticJson(string response)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(response);
            return System.Text.Json.JsonSerializer.Serialize(document.RootElement, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return response;
        }
    }

    /// <summary>
    /// Non-integer text and codes without a label are returned as given; 5009 and 5011 share one
    /// message.
    /// </summary>
    private static string MediaSizeLabel(string value)
    {
        if (string.IsNullOrEmpty(value) || !int.TryParse(value, out var code))
            return value;
        return code switch
        {
            5009 => L10n.Text("Diagnostics.noMediaRequested", "No media requested ({code})", ("code", code)),
            5011 => L10n.Text("Diagnostics.noMediaRequested", "No media requested ({code})", ("code", code)),
            5012 => L10n.Text("Diagnostics.media4x6", "4 x 6 ({code})", ("code", code)),
            5013 => L10n.Text("Diagnostics.media4x7", "4 x 7 ({code})", ("code", code)),
            _ => value,
        };
    }

    /// <summary>
    /// Looks the seconds up in AutoOffOptions; a null Label on the result marks no match, and then
    /// plain seconds are shown. A listed value shows its label followed by the seconds in
    /// parentheses.
    /// </summary>
    private static string AutoOffIntervalLabel(string value)
    {
        if (string.IsNullOrEmpty(value) || !int.TryParse(value, out var secs))
            return value;
        var match = AutoOffOptions.FirstOrDefault(o => o.Seconds == secs);
        if (match.Label == null)
            return L10n.Text("Diagnostics.seconds", "{seconds} seconds ({seconds})", ("seconds", secs));
        return $"{match.Label} ({secs})";
    }

    /// <summary>
    /// Empty or non-numeric values pass through unchanged. Known codes get a name and others read
    /// Unknown, always followed by the code, so 20 becomes Idle (20).
    /// </summary>
    private static string PrinterStateLabel(string value)
    {
        if (string.IsNullOrEmpty(value) || !int.TryParse(value, out var code))
            return value;
        var label = code switch
        {
            10 => T("Diagnostics.initializing", "Initializing"),
            20 => T("Diagnostics.idle", "Idle"),
            30 => T("Diagnostics.sleep", "Sleep"),
            40 => T("Diagnostics.processing", "Processing"),
            50 => T("Diagnostics.off", "Off"),
            60 => T("Print.error", "Error"),
            _ => T("Diagnostics.unknown", "Unknown"),
        };
        return L10n.Text("Diagnostics.labelWithCode", "{label} ({code})", ("label", label), ("code", code));
    }

    /// <summary>
    /// Uses the same scheme as the state label with a finer code table; several codes share a name,
    /// such as 4001 to 4003, which all show Sleep.
    /// </summary>
    private static string PrinterSubStateLabel(string value)
    {
        if (string.IsNullOrEmpty(value) || !int.TryParse(value, out var code))
            return value;
        var label = code switch
        {
            1000 => T("Diagnostics.initializing", "Initializing"),
            1001 => T("Diagnostics.warmingUp", "Warming up"),
            2000 => T("Diagnostics.idle", "Idle"),
            2001 => T("Diagnostics.primingPrintHead", "Preparing print head"),
            2002 => T("Diagnostics.lowPower", "Low power"),
            3002 => T("Diagnostics.transferringFile", "Transferring file"),
            3005 => T("Diagnostics.nozzleCleaning", "Cleaning print head"),
            3006 => T("Diagnostics.cancelling", "Cancelling"),
            3007 => T("Diagnostics.updatingFirmware", "Updating firmware"),
            3008 => T("Diagnostics.calibrating", "Calibrating"),
            3009 => T("Diagnostics.semiAutoPrinting", "Semi-auto printing"),
            3010 => T("Diagnostics.scanRequired", "Scan required"),
            3011 => T("Diagnostics.semiAutoScanning", "Semi-auto scanning"),
            3012 => T("Diagnostics.waitingToScan", "Waiting to scan"),
            3013 => T("Diagnostics.waitingToCopy", "Waiting to copy"),
            3014 => T("Diagnostics.rendering", "Rendering"),
            3015 => T("Diagnostics.initializing", "Initializing"),
            3016 => T("Diagnostics.decoding", "Decoding"),
            3017 => T("Diagnostics.loadingPaper", "Loading paper"),
            3018 => T("Diagnostics.printingYellow", "Printing yellow"),
            3019 => T("Diagnostics.printingMagenta", "Printing magenta"),
            3020 => T("Diagnostics.printingCyan", "Printing cyan"),
            3021 => T("Diagnostics.printingOvercoat", "Printing overcoat"),
            3022 => T("Diagnostics.preheating", "Preheating"),
            3023 => T("Diagnostics.coolingDown", "Cooling down"),
            3024 => T("Diagnostics.cleaning", "Cleaning"),
            3025 => T("Diagnostics.feeding", "Feeding"),
            3026 => T("Diagnostics.ejectingPaper", "Ejecting paper"),
            3027 => T("Diagnostics.smartSheet", "Smart sheet"),
            3028 => T("Diagnostics.cutPick", "Cut pick"),
            3029 => T("Diagnostics.cutHome", "Cut home"),
            3030 => T("Print.cutting", "Cutting"),
            3031 => T("Diagnostics.cutEject", "Cut eject"),
            4001 or 4002 or 4003 => T("Diagnostics.sleep", "Sleep"),
            4004 => T("Diagnostics.wakingUp", "Waking up"),
            5001 or 5003 => T("Diagnostics.shuttingDown", "Shutting down"),
            5002 => T("Diagnostics.off", "Off"),
            6000 => T("Print.error", "Error"),
            _ => T("Diagnostics.unknown", "Unknown"),
        };
        return L10n.Text("Diagnostics.labelWithCode", "{label} ({code})", ("label", label), ("code", code));
    }

    /// <summary>
    /// Extracts each run of digits, drops zeros and lists every remaining code as an unknown alert.
    /// "0" gives None (0), while "12,0,34" gives two entries, for 12 and 34. Null returns null, so
    /// the snapshot drops the row.
    /// </summary>
    private static string PrinterAlertsLabel(string value)
    {
        if (value == null)
            return null;
        var codes = Regex.Split(value, "[^0-9]+")
            .Where(s => s.Length > 0)
            .Select(int.Parse)
            .Where(c => c > 0)
            .ToList();
        if (codes.Count == 0)
            return L10n.Text("Print.noneWithValue", "None ({value})", ("value", value));
        return string.Join(" ", codes.Select(c => L10n.Text("Print.unknownAlert", "Unknown alert ({code})", ("code", c))));
    }

    /// <summary>
    /// Builds the cut outline as SVG from the current placements, sheet size and cut margin, then
    /// encodes that SVG to PLT bytes.
    /// </summary>
    private byte[] BuildPlt()
    {
        var svg = CutSvgBuilder.Build(State.Placements, SheetView.Width, SheetView.Height, State.CutMarginMm);
        return EncodeCutSvgToPlt(svg, null);
    }
}
