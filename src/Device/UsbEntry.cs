/*
 * Immutable record tying a key and target id to one IDevice.
 */
namespace BriroLia.Device;

internal sealed record UsbEntry(string Key, string TargetId, IDevice Device);
