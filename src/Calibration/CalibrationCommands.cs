/*
 * Sends three calibration commands to a printer: reset the cut parameters, set new ones, and
 * cancel alignment. Each public command runs through WithDeviceAsync. That method pauses BLE
 * discovery for BLE targets, opens the device, runs the command body, and disposes the device only
 * when the open result says it owns it. Reset and set first query the printer state with get-prop
 * and refuse to continue unless the state is 20 or 30 with sub-state 2000. Every command reply
 * must carry a result array whose first element is "OK", otherwise an InvalidOperationException
 * quoting the raw reply is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BriroLia.Device;

namespace BriroLia.Calibration;

public static class CalibrationCommands
{
    /// <summary>
    /// Picks the target whose Id equals the saved preferred printer id, otherwise the first
    /// available target, and returns null only when no targets are listed.
    /// </summary>
    public static PrintTarget? ResolveDefaultTarget(DeviceManager deviceManager, AppState state)
    {
        var targets = deviceManager.GetAvailablePrintTargets();
        var preferred = targets.FirstOrDefault(t => t.Id == state.PreferredPrinterId);
        return preferred ?? targets.FirstOrDefault();
    }

    public static async Task ResetCalibrationAsync(
        DeviceManager deviceManager,
        PrintTarget target,
        CancellationToken ct = default)
    {
        await WithDeviceAsync(
            deviceManager,
            target,
            async device =>
            {
                // The idle check runs before the write, so a busy printer raises
                // InvalidOperationException and the clean-cut-params command is never sent.
                await EnsurePrinterIdleOrThrowAsync(device, ct);
                ValidateOkResultResponse(await device.SendCommandAsync(
                    "clean-cut-params",
                    new Dictionary<string, object?> { ["type"] = "calibration" },
                    ct));
            },
            ct);
    }

    public static async Task SetCalibrationAsync(
        DeviceManager deviceManager,
        PrintTarget target,
        CalibrationParams parameters,
        CancellationToken ct = default)
    {
        await WithDeviceAsync(
            deviceManager,
            target,
            async device =>
            {
                await EnsurePrinterIdleOrThrowAsync(device, ct);
                ValidateOkResultResponse(await device.SendCommandAsync(
                    "set-cut-params",
                    new Dictionary<string, object?>
                    {
                        ["carrier-offset-delta"] = parameters.CarrierOffsetDelta,
                        ["carrier-resolution-ratio"] = parameters.CarrierResolutionRatio,
                        ["media-type"] = parameters.MediaType,
                        ["paper-dynamic-offset-enable"] = parameters.PaperDynamicOffsetEnable,
                        ["paper-offset-delta"] = parameters.PaperOffsetDelta,
                        ["paper-resolution-ratio"] = parameters.PaperResolutionRatio
                    },
                    ct));
            },
            ct);
    }

    public static async Task CancelAlignmentAsync(
        DeviceManager deviceManager,
        PrintTarget target,
        CancellationToken ct = default)
    {
        await WithDeviceAsync(
            deviceManager,
            target,
            async device =>
            {
                // Unlike reset and set, no idle check is made here, so alignment can be cancelled
                // while the printer reports a busy state.
                ValidateOkResultResponse(await device.SendCommandAsync(
                    "cancel-alignment",
                    new Dictionary<string, object?> { ["alignment-type"] = 2 },
                    ct));
            },
            ct);
    }

    /// <summary>Open the printer (pausing BLE discovery when needed) and run <paramref name="body"/>.</summary>
    private static async Task WithDeviceAsync(
        DeviceManager deviceManager,
        PrintTarget target,
        Func<IDevice, Task> body,
        CancellationToken ct)
    {
        IDisposable? bleLease = null;
        IDevice? device = null;
        // Stays false unless the open result reports ownership, so a device that DeviceManager
        // keeps is left open.
        bool disposeAfter = false;
        try
        {
            // Discovery stays suspended for the whole command; the lease is released last in the
            // finally block, after any device disposal.
            if (target.Transport == "ble")
                bleLease = deviceManager.SuspendBleDiscovery(target.Id);

            var opened = await deviceManager.OpenDeviceForJobAsync(target, ct);
            // A null open result means the connection failed; the finally block still releases the
            // discovery lease.
            if (opened is null)
                throw new InvalidOperationException(L10n.Text("Print.couldNotConnect", "Could not connect to the selected printer."));

            device = opened.Value.Device;
            disposeAfter = opened.Value.OwnsDevice;

            await body(device);
        }
        finally
        {
            if (device is not null && disposeAfter)
            {
                // Disposal errors are swallowed so they cannot replace an exception thrown by the
                // body and so the lease below is still released.
                try { await device.DisposeAsync(); }
                catch { }
            }
            bleLease?.Dispose();
        }
    }

    private static async Task EnsurePrinterIdleOrThrowAsync(IDevice device, CancellationToken ct)
    {
        string[] props = ["printer-state", "printer-sub-state", "printer-state-alerts"];
        // The get-prop reply's result array matches the requested names by position.
        using var doc = JsonDocument.Parse(await device.SendCommandAsync("get-prop", props, ct));
        var values = DiagnosticValues(doc.RootElement, props);
        // Absent values fall back to empty strings, which AcceptsSettingsChange rejects, so an
        // incomplete reply counts as not idle.
        string state = values.GetValueOrDefault("printer-state", "");
        string sub = values.GetValueOrDefault("printer-sub-state", "");
        string alerts = values.GetValueOrDefault("printer-state-alerts", "");
        if (!AcceptsSettingsChange(state, sub))
            throw new InvalidOperationException(L10n.Text(
                "Print.printerMustBeIdle",
                "Printer must be idle before changing settings (state={state}, sub={sub}, alerts={alerts}).",
                ("state", state), ("sub", sub), ("alerts", alerts)));
    }

    /// <summary>
    /// Example: state "30" with sub "2000" returns true; state "20" with sub "2001", or state "40",
    /// returns false.
    /// </summary>
    internal static bool AcceptsSettingsChange(string state, string sub) =>
        state is "20" or "30" && sub == "2000";

    // The firmware's success signal is the `"result": ["OK"]` JSON field.
    private static void ValidateOkResultResponse(string response)
    {
        try
        {
            using var doc = JsonDocument.Parse(response);
            // {"result":["OK"]} passes; {"result":["ERR"]}, {"result":[]}, {"result":"OK"} or a
            // reply without result falls through to the throw.
            if (doc.RootElement.TryGetProperty("result", out var resultEl)
                && resultEl.ValueKind == JsonValueKind.Array
                && resultEl.GetArrayLength() > 0
                && resultEl[0].ValueKind == JsonValueKind.String
                && resultEl[0].GetString() == "OK")
            {
                return;
            }
        }
        catch (JsonException)
        {
            // Malformed response — fall through to the generic failure below.
        }
        throw new InvalidOperationException(L10n.Text("Print.calibrationCommandFailed", "Calibration command did not report success: {response}", ("response", response)));
    }

    private static Dictionary<string, string> DiagnosticValues(
        JsonElement root,
        IReadOnlyList<string> props)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!root.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array)
            return values;
        int index = 0;
        foreach (var el in result.EnumerateArray())
        {
            // Reply elements beyond the requested names are ignored; a shorter array leaves the
            // remaining names absent.
            if (index >= props.Count) break;
            // Non-string elements keep their raw JSON text, so a numeric 20 becomes "20" and still
            // matches the string states checked above.
            values[props[index]] = el.ValueKind == JsonValueKind.String
                ? (el.GetString() ?? "")
                : el.ToString();
            index++;
        }
        return values;
    }
}
