namespace BriroLia.Device;

/// <summary>One way to reach a configured printer: a stable id, a display name,
/// the transport ("usb" or "ble") and the serial when known.</summary>
public sealed record PrintTarget(string Id, string Name, string Transport, string? Serial);
