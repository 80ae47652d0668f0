using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BriroLia.Device;

/// <summary>A connected printer that takes commands and raw-data jobs, whether it is
/// attached over USB or Bluetooth.</summary>
public interface IDevice : IAsyncDisposable
{
    /// <summary>Friendly name, e.g. "PixCut S1 (USB)".</summary>
    string DisplayName { get; }
    /// <summary>"usb" or "ble".</summary>
    string TransportType { get; }
    /// <summary>Device serial number when the transport can report one.</summary>
    string? Serial { get; }
    /// <summary>True for the Bluetooth path.</summary>
    bool UsesCompactBluetoothJobs { get; }

    /// <summary>Send a command; returns the printer's response.</summary>
    Task<string> SendCommandAsync(string method, object? parameters, CancellationToken ct = default,
                                  IReadOnlyDictionary<string, object>? extra = null);

    /// <summary>Upload a job's raw data, reporting progress.</summary>
    Task UploadDataAsync(byte[] data, uint jobId, Action<double>? progress = null, CancellationToken ct = default);

    /// <summary>The write size the transport negotiated. Null for transports
    /// where it doesn't apply.</summary>
    int? NegotiatedWriteSize => null;
}

/// <summary>The USB data path, forwarding to <see cref="UsbTransport"/>.</summary>
internal sealed class UsbDevice : IDevice
{
    /// <summary>
    /// The device owns this transport and disposes it synchronously when the device is disposed.
    /// </summary>
    private readonly UsbTransport _transport;
    public UsbDevice(UsbTransport t) => _transport = t;
    public string DisplayName => "PixCut S1 (USB)";
    public string TransportType => "usb";
    /// <summary>
    /// Always reports the transport's serial, so USB devices never leave it unknown the way
    /// Bluetooth ones can.
    /// </summary>
    public string Serial => _transport.SerialNumber;
    /// <summary>
    /// USB uploads use the full job format; only the Bluetooth path uses compact jobs.
    /// </summary>
    public bool UsesCompactBluetoothJobs => false;
    public Task<string> SendCommandAsync(string method, object? parameters, CancellationToken ct,
                                         IReadOnlyDictionary<string, object>? extra = null)
        => _transport.SendCommandAsync(method, parameters, ct, extra);
    public Task UploadDataAsync(byte[] data, uint jobId, Action<double>? progress, CancellationToken ct)
        => _transport.UploadDataAsync(data, jobId, progress, ct);
    /// <summary>
    /// The USB transport only offers synchronous disposal, so this completes at once.
    /// </summary>
    public ValueTask DisposeAsync() { _transport.Dispose(); return ValueTask.CompletedTask; }
}

/// <summary>The Bluetooth data path, forwarding to <see cref="BleTransport"/>.</summary>
internal sealed class BleDevice : IDevice
{
    private readonly BleTransport _transport;
    /// <summary>
    /// The name and serial come from the caller, since the Bluetooth transport is not asked for
    /// them here; the serial may stay null.
    /// </summary>
    public BleDevice(BleTransport t, string name, string? serial = null)
    {
        _transport = t;
        DisplayName = name;
        Serial = serial;
    }
    public string DisplayName { get; }
    public string TransportType => "ble";
    public string? Serial { get; }
    public bool UsesCompactBluetoothJobs => true;
    /// <summary>
    /// Overrides the interface default of null so callers can size writes to what the Bluetooth
    /// link agreed on.
    /// </summary>
    public int? NegotiatedWriteSize => _transport.NegotiatedWriteSize;
    public Task<string> SendCommandAsync(string method, object? parameters, CancellationToken ct,
                                         IReadOnlyDictionary<string, object>? extra = null)
        => _transport.SendCommandAsync(method, parameters, ct, extra);
    public Task UploadDataAsync(byte[] data, uint jobId, Action<double>? progress, CancellationToken ct)
        => _transport.UploadDataAsync(data, jobId, progress, ct);
    /// <summary>
    /// Disposal is awaited through the transport, unlike the USB path.
    /// </summary>
    public ValueTask DisposeAsync() => _transport.DisposeAsync();
}
