/*
 * Immutable record of a device's id, name, transport, and optional serial and endpoint.
 */
namespace BriroLia.Device;

public sealed record DiscoveredDevice(string Id, string Name, string? Serial, string Transport, string? EndpointId);
