namespace BriroLia.Device;

/// <summary>
/// One USB printer found by <see cref="UsbTransport.FindPrinters"/>: the device paths of its JSON
/// command function (MI_02) and its bulk data function (MI_03). Key is the instance ID of the
/// composite USB device both functions belong to, which stays the same while the printer is
/// plugged in.
/// </summary>
internal sealed record UsbPrinterPaths(string Key, string JsonPath, string DataPath);
