/*
 * Defines the exceptions print jobs raise: a message-only failure, a cancellation with a localized
 * message, and a lost printer connection that wraps its cause.
 */
using System;

namespace BriroLia;

internal sealed class JobException : Exception
{
    public JobException(string message) : base(message)
    {
    }
}

internal sealed class JobCancelledException : Exception
{
    public JobCancelledException() : base(L10n.Text("Job.cancelled", "Job was cancelled."))
    {
    }
}

internal sealed class PrinterConnectionLostException : Exception
{
    public PrinterConnectionLostException(Exception inner) : base(inner.Message, inner)
    {
    }
}
