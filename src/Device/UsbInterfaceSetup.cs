using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BriroLia.Device;

/// <summary>
/// Registers the printers' USB interfaces with the in-box WinUSB driver: an
/// elevated child process writes the <c>DeviceInterfaceGUIDs</c> value for each
/// present printer function that lacks it, then restarts those devices with
/// pnputil.
/// </summary>
[SupportedOSPlatform("windows8.0")]
internal static class UsbInterfaceSetup
{
    /// <summary>
    /// The app relaunches itself with this argument to run RunRegistration in the elevated child.
    /// </summary>
    public const string ElevatedArgument = "--register-printer-usb";

    public enum Result { Done, ReplugNeeded, Declined, Failed }

    /// <summary>
    /// The Win32 code for a cancelled operation, raised when the user dismisses the UAC prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;
    /// <summary>
    /// Exit code shared by pnputil and the child, meaning the change is in place but the device
    /// needs a replug or reboot.
    /// </summary>
    private const int ErrorSuccessRebootRequired = 3010;

    // USB device-ID prefixes of the supported printers.
    internal static readonly string[] PrinterPrefixes = { @"USB\VID_20D3&PID_2001&", @"USB\VID_302C&PID_3101&" };

    /// <summary>Present printer Device IDs whose interface has no WinUSB
    /// registration yet — the exact set the elevated child will write.</summary>
    public static List<(string DeviceId, Guid Guid)> PendingFunctions() =>
        FunctionsNeedingSetup(WinUsbFunction.PresentUsbDeviceIds(), (id, guid) => WinUsbFunction.HasInterface(guid, id));

    /// <summary>Decision core: interface 02 needs the JSON interface GUID,
    /// interface 03 the data interface GUID; functions that already carry it
    /// are skipped.</summary>
    internal static List<(string DeviceId, Guid Guid)> FunctionsNeedingSetup(
        IEnumerable<string> presentIds, Func<string, Guid, bool> hasInterface)
    {
        var pending = new List<(string, Guid)>();
        foreach (var id in presentIds)
        {
            // Only the listed printer prefixes are considered; every other USB device is skipped.
            if (!PrinterPrefixes.Any(prefix => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) continue;
            Guid? required =
                id.Contains(@"&MI_02\", StringComparison.OrdinalIgnoreCase) ? UsbTransport.JsonInterfaceGuid :
                id.Contains(@"&MI_03\", StringComparison.OrdinalIgnoreCase) ? UsbTransport.DataInterfaceGuid :
                null;
            // Interfaces other than 02 and 03 need no registration.
            if (required is not { } guid) continue;
            if (!hasInterface(id, guid)) pending.Add((id, guid));
        }
        return pending;
    }

    public static async Task<Result> RunElevatedAsync()
    {
        // UseShellExecute must stay true, because Verb "runas" only triggers the UAC prompt
        // through shell execution.
        var psi = new ProcessStartInfo(Environment.ProcessPath!, ElevatedArgument)
        {
            UseShellExecute = true, // shell execution is what honors Verb=runas
            Verb = "runas",
        };
        try
        {
            using var process = Process.Start(psi);
            if (process is null) return Result.Failed;
            await process.WaitForExitAsync();
            // Any exit code other than 0 or 3010, including the child's own 1, maps to Failed.
            return process.ExitCode switch
            {
                0 => Result.Done,
                ErrorSuccessRebootRequired => Result.ReplugNeeded,
                _ => Result.Failed,
            };
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
        {
            return Result.Declined; // UAC prompt dismissed
        }
    }

    /// <summary>Entry point for the elevated child process: write the
    /// DeviceInterfaceGUIDs value on every pending printer function, then
    /// restart each of them with pnputil. Returns 0 on success, 3010 when a
    /// replug is needed, and 1 on failure.</summary>
    public static int RunRegistration()
    {
        try
        {
            // The pending set is worked out again in the child, so functions already registered
            // are left alone.
            var pending = PendingFunctions();
            foreach (var (deviceId, guid) in pending)
            {
                var path = $@"SYSTEM\CurrentControlSet\Enum\{deviceId}\Device Parameters";
                using var key = Registry.LocalMachine.OpenSubKey(path, writable: true);
                // Stops at the first device whose key is missing; GUIDs already written stay in
                // place.
                if (key is null) return 1;
                key.SetValue(
                    "DeviceInterfaceGUIDs",
                    new[] { guid.ToString("B") },
                    RegistryValueKind.MultiString);
            }

            // Every GUID is written before any restart, so no device is restarted with only part
            // of the registration.
            var exitCode = 0;
            foreach (var (deviceId, _) in pending)
            {
                var restart = RestartDevice(deviceId);
                // A reboot-required result from any device is kept, so one such device makes the
                // whole run return 3010.
                if (restart == ErrorSuccessRebootRequired) exitCode = ErrorSuccessRebootRequired;
                else if (restart != 0) return 1;
            }
            return exitCode;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>Restarts a device with pnputil and returns its exit code.</summary>
    private static int RestartDevice(string instanceId)
    {
        // pnputil is called by its full system path instead of through a PATH lookup.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "pnputil.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("/restart-device");
        psi.ArgumentList.Add(instanceId);
        using var process = Process.Start(psi);
        if (process is null) return 1;
        process.WaitForExit();
        return process.ExitCode;
    }
}
