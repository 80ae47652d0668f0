/*
 * Looks up USB devices and their device interfaces through SetupAPI and the configuration manager.
 * Each public method opens a device information set, walks it by index until the enumeration call
 * returns false, and frees it in a finally block. Interfaces combines three look-ups per
 * interface: DevicePath uses a size-query call followed by a fill call, InstanceId reads the
 * function's ID, and CM_Get_Parent with DeviceId reads the parent's ID. Failures never throw; they
 * yield an empty list, false, or a skipped entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BriroLia.Device;

/// <summary>
/// SetupAPI look-ups over the USB functions of the system: which device instances are present,
/// which of them expose a given device interface, and the device paths behind an interface class.
/// </summary>
internal static class WinUsbFunction
{
    /// <summary>
    /// Flag bits ORed into SetupDiGetClassDevsW: PRESENT keeps only attached devices, ALLCLASSES
    /// ignores the class GUID, and DEVICEINTERFACE treats the GUID as a device interface class.
    /// </summary>
    private const uint DIGCF_PRESENT = 0x02;
    private const uint DIGCF_ALLCLASSES = 0x04;
    private const uint DIGCF_DEVICEINTERFACE = 0x10;
    /// <summary>
    /// The last error the detail call sets when given no buffer; DevicePath treats any other code
    /// as failure.
    /// </summary>
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const int MaxDeviceIdLength = 200;
    /// <summary>
    /// INVALID_HANDLE_VALUE, which SetupDiGetClassDevsW returns when it cannot build the set.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new(-1);

    /// <summary>Instance IDs of every present device the USB enumerator created, e.g.
    /// <c>USB\VID_20D3&amp;PID_2001&amp;MI_02\7&amp;1A2B3C4D&amp;0&amp;0002</c>.</summary>
    public static IEnumerable<string> PresentUsbDeviceIds()
    {
        var ids = new List<string>();
        // A null GUID with ALLCLASSES and the "USB" enumerator selects devices of every class that
        // the USB enumerator created.
        IntPtr set = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        if (set == InvalidHandle) return ids;
        try
        {
            var info = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
            // The same info struct is reused across iterations; the loop stops at the first index
            // past the last device.
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref info); i++)
            {
                // A device whose instance ID cannot be read is skipped rather than failing the
                // whole list.
                if (InstanceId(set, ref info) is { } id) ids.Add(id);
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
        return ids;
    }

    /// <summary>True when the present device <paramref name="deviceId"/> exposes the device
    /// interface class <paramref name="interfaceGuid"/>, i.e. WinUSB has registered it.</summary>
    public static bool HasInterface(Guid interfaceGuid, string deviceId)
    {
        // Passing an instance ID as the enumerator narrows the set to interfaces of that one
        // device.
        IntPtr set = SetupDiGetClassDevsW(ref interfaceGuid, deviceId, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
        if (set == InvalidHandle) return false;
        try
        {
            var data = new SP_DEVICE_INTERFACE_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            // Success at index 0 means at least one matching interface exists; the filled data is
            // not read.
            return SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref interfaceGuid, 0, ref data);
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    /// <summary>Every present device interface of class <paramref name="interfaceGuid"/>: its
    /// device path (for CreateFile), the instance ID of the function that exposes it, and the
    /// instance ID of that function's parent (the composite USB device).</summary>
    internal static List<(string DevicePath, string InstanceId, string ParentId)> Interfaces(Guid interfaceGuid)
    {
        var found = new List<(string, string, string)>();
        // A null enumerator means interfaces of every present device are enumerated.
        IntPtr set = SetupDiGetClassDevsW(ref interfaceGuid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
        if (set == InvalidHandle) return found;
        try
        {
            var data = new SP_DEVICE_INTERFACE_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            for (uint i = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref interfaceGuid, i, ref data); i++)
            {
                // A fresh info struct per interface, so that DevicePath fills in this interface's
                // own DevInst for the parent look-up.
                var info = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
                string? path = DevicePath(set, ref data, ref info);
                string? id = path is null ? null : InstanceId(set, ref info);
                // CM_Get_Parent returns 0 on success; any other code leaves parent null.
                string? parent = id is null || CM_Get_Parent(out uint parentInst, info.DevInst, 0) != 0
                    ? null : DeviceId(parentInst);
                // Only complete triples are kept; an interface missing a path, ID or parent is
                // dropped silently.
                if (path is not null && id is not null && parent is not null)
                    found.Add((path, id, parent));
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
        return found;
    }

    private static string? DevicePath(IntPtr set, ref SP_DEVICE_INTERFACE_DATA data, ref SP_DEVINFO_DATA info)
    {
        // The first call passes no buffer, so it is expected to fail and report the required byte
        // size.
        SetupDiGetDeviceInterfaceDetailW(set, ref data, IntPtr.Zero, 0, out uint required, IntPtr.Zero);
        // SetLastError on the import keeps GetLastWin32Error valid for this call.
        if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER || required == 0) return null;
        IntPtr detail = Marshal.AllocHGlobal((int)required);
        try
        {
            // SP_DEVICE_INTERFACE_DETAIL_DATA_W: a DWORD cbSize (8 on 64-bit, 6 on 32-bit) followed
            // by the NUL-terminated path.
            Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
            // This call also fills info, whose DevInst Interfaces passes to CM_Get_Parent.
            if (!SetupDiGetDeviceInterfaceDetailW(set, ref data, detail, required, out _, ref info)) return null;
            // The path begins right after the 4-byte cbSize field.
            return Marshal.PtrToStringUni(detail + 4);
        }
        finally
        {
            Marshal.FreeHGlobal(detail);
        }
    }

    private static string? InstanceId(IntPtr set, ref SP_DEVINFO_DATA info)
    {
        // One slot beyond MaxDeviceIdLength leaves room for the terminating NUL.
        var buffer = new char[MaxDeviceIdLength + 1];
        // The reported length counts the NUL, so an ID of 5 characters reports 6 and is cut to 5.
        // Math.Max keeps a length of 0 from becoming negative.
        return SetupDiGetDeviceInstanceIdW(set, ref info, buffer, buffer.Length, out int length)
            ? new string(buffer, 0, Math.Max(0, length - 1))
            : null;
    }

    private static string? DeviceId(uint devInst)
    {
        var buffer = new char[MaxDeviceIdLength + 1];
        // A nonzero configuration-manager code means failure.
        if (CM_Get_Device_IDW(devInst, buffer, buffer.Length, 0) != 0) return null;
        int end = Array.IndexOf(buffer, '\0');
        // The string ends at the first NUL, or at the full buffer length if there is none.
        return new string(buffer, 0, end < 0 ? buffer.Length : end);
    }

    /// <summary>
    /// Sequential layout matches the native struct; callers set cbSize to its marshalled size
    /// before each call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public IntPtr Reserved;
    }

    /// <summary>
    /// The IntPtr overload allows a null class GUID; the ref Guid overload below passes a specific
    /// one.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string? enumerator, IntPtr hwndParent, uint flags);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, IntPtr hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData,
        ref Guid interfaceClassGuid, uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
        IntPtr deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, out uint requiredSize, IntPtr deviceInfoData);

    /// <summary>
    /// This overload takes ref info so the second detail call can return the device's info data.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
        IntPtr deviceInterfaceDetailData, uint deviceInterfaceDetailDataSize, out uint requiredSize, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
        [Out] char[] deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    /// <summary>
    /// Configuration-manager calls report status through their return value, so SetLastError is not
    /// set on these imports.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parentDevInst, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, [Out] char[] buffer, int bufferLength, uint flags);
}
