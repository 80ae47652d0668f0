/*
 * Declares a sealed, internal exception that carries only a caller-supplied message.
 */
using System;

namespace BriroLia.Device;

internal sealed class BleTransportException : Exception
{
    public BleTransportException(string message) : base(message)
    {
    }
}
