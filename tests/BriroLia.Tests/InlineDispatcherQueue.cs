using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace BriroLia.Tests;

/// <summary>
/// A real <see cref="DispatcherQueue"/> projection over a minimal native IDispatcherQueue whose
/// TryEnqueue runs the callback at once, on the caller's thread. The Windows App SDK can't create a
/// dispatcher queue here, and code such as JobController delivers its progress only through one.
/// Callbacks keep their order, as on the UI thread.
/// </summary>
internal static unsafe class InlineDispatcherQueue
{
    private static readonly Guid[] Interfaces =
    {
        new("00000000-0000-0000-C000-000000000046"), // IUnknown
        new("AF86E2E0-B12D-4C6A-9C5A-D7AA65101E90"), // IInspectable
        new("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), // IAgileObject
        typeof(DispatcherQueue).Assembly.GetType("Microsoft.UI.Dispatching.IDispatcherQueue")!.GUID,
    };

    public static DispatcherQueue Instance { get; } = Create();

    private static DispatcherQueue Create()
    {
        var vtable = (IntPtr*)NativeMemory.AllocZeroed(13, (nuint)IntPtr.Size);
        vtable[0] = (IntPtr)(delegate* unmanaged<IntPtr, Guid*, IntPtr*, int>)&QueryInterface;
        vtable[1] = vtable[2] = (IntPtr)(delegate* unmanaged<IntPtr, uint>)&AddRefRelease;
        vtable[3] = (IntPtr)(delegate* unmanaged<IntPtr, int*, IntPtr*, int>)&GetIids;
        vtable[4] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr*, int>)&GetRuntimeClassName;
        vtable[5] = (IntPtr)(delegate* unmanaged<IntPtr, int*, int>)&GetTrustLevel;
        for (int i = 6; i < 13; i++) vtable[i] = (IntPtr)(delegate* unmanaged<IntPtr, int>)&NotImplemented;
        vtable[7] = (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, byte*, int>)&TryEnqueue; // TryEnqueue(handler)
        var instance = (IntPtr*)NativeMemory.Alloc((nuint)IntPtr.Size);
        *instance = (IntPtr)vtable;
        return DispatcherQueue.FromAbi((IntPtr)instance);
    }

    [UnmanagedCallersOnly]
    private static int QueryInterface(IntPtr self, Guid* iid, IntPtr* result)
    {
        bool known = Interfaces.Contains(*iid);
        *result = known ? self : IntPtr.Zero;
        return known ? 0 : unchecked((int)0x80004002); // E_NOINTERFACE
    }

    [UnmanagedCallersOnly]
    private static uint AddRefRelease(IntPtr self) => 1; // lives for the whole test run

    [UnmanagedCallersOnly]
    private static int GetIids(IntPtr self, int* count, IntPtr* iids)
    {
        *count = 0;
        *iids = IntPtr.Zero;
        return 0;
    }

    [UnmanagedCallersOnly]
    private static int GetRuntimeClassName(IntPtr self, IntPtr* name)
    {
        *name = IntPtr.Zero;
        return 0;
    }

    [UnmanagedCallersOnly]
    private static int GetTrustLevel(IntPtr self, int* level)
    {
        *level = 0;
        return 0;
    }

    [UnmanagedCallersOnly]
    private static int NotImplemented(IntPtr self) => unchecked((int)0x80004001); // E_NOTIMPL

    [UnmanagedCallersOnly]
    private static int TryEnqueue(IntPtr self, IntPtr handler, byte* queued)
    {
        // The handler is a DispatcherQueueHandler delegate: Invoke is slot 3 of its vtable.
        var invoke = (delegate* unmanaged[Stdcall]<IntPtr, int>)(*(IntPtr**)handler)[3];
        *queued = 1;
        return invoke(handler);
    }
}
