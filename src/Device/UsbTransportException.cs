using System;

namespace BriroLia.Device;

/// <summary>
/// A failure on the USB path (open, write, read or timeout), the USB twin of
/// <see cref="BleTransportException"/>.
/// </summary>
internal sealed class UsbTransportException : Exception
{
    public UsbTransportException(string message) : base(message)
    {
    }
}
