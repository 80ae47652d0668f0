/*
 * Keeps parsed cut paths in a process-wide concurrent table keyed by increasing long handles. It
 * exposes path, sheet-packing, plotter-encoding, session-file and license operations, and most of
 * them return their results as unmanaged UTF-8 strings. Each path operation looks up its input by
 * handle and stores its result under a fresh handle, and entries stay in the table until
 * CutPathFree removes them. Returned strings come from the COM task allocator, and MarshalAndFree
 * copies such a pointer into a managed string and then frees it. The Try wrappers catch exceptions
 * and record the message in LastLoadError instead of letting them propagate.
 */
using System.Runtime.InteropServices;

namespace BriroLia.NativeCore;

internal static partial class Core
{
    /// <summary>
    /// Holds the last handle issued. It is only ever incremented, so the first handle is 1, and
    /// zero and negative values stay free to serve as failure codes: -1 for an unknown handle and
    /// -2 for unparsable input.
    /// </summary>
    private static long nextHandle;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, CutPathCore> CutPaths = new();

    internal static string? LastLoadError { get; private set; }

    /// <summary>
    /// Clears any recorded error, then refreshes license state, and returns 0 on every path.
    /// </summary>
    internal static int Init()
    {
        LastLoadError = null;
        ManagedLicense.Refresh();
        return 0;
    }

    /// <summary>
    /// Expects only pointers allocated by StringPtr through the COM task allocator, and a zero
    /// pointer is ignored.
    /// </summary>
    internal static void FreeString(nint s)
    {
        if (s != nint.Zero)
        {
            Marshal.FreeCoTaskMem(s);
        }
    }

    internal static long CutPathFromSvg(string svgPathD)
    {
        var path = SvgPathCore.ParsePathData(svgPathD);
        // Returns -2 for path data that does not parse, which keeps it distinct from the -1 that
        // the handle-based operations return for an unknown handle.
        return path is null ? -2 : StorePath(path);
    }

    internal static nint CutPathToJson(long handle)
    {
        // Returns zero when the handle is unknown and also when the JSON is empty, because
        // StringPtr maps an empty string to zero.
        return CutPaths.TryGetValue(handle, out var path) ? StringPtr(path.ToJson()) : nint.Zero;
    }

    internal static long CutPathFromJson(string? json)
    {
        var path = CutPathCore.FromJson(json);
        return path is null ? -2 : StorePath(path);
    }

    internal static long CutPathOffset(long handle, double marginMm, double widthMm, double heightMm)
    {
        // When OffsetBy yields null, the original path is stored again under a new handle, so a
        // successful call always hands back a distinct handle for the caller to free.
        return CutPaths.TryGetValue(handle, out var path)
            ? StorePath(path.OffsetBy(marginMm, widthMm, heightMm) ?? path)
            : -1;
    }

    internal static long CutPathRoundCorners(long handle, double radiusMm, double widthMm, double heightMm)
    {
        if (!CutPaths.TryGetValue(handle, out var path)) return -1;
        var rounded = path.RoundedCorners(radiusMm, widthMm, heightMm);
        // Falls back to the unrounded path when the rounded result is not drawable and finite, so
        // the caller still receives a usable path.
        return StorePath(rounded.IsDrawableFinite ? rounded : path);
    }

    internal static long CutPathSmoothClosed(long handle)
    {
        return CutPaths.TryGetValue(handle, out var path)
            ? StorePath(path.SmoothedClosedSubpaths())
            : -1;
    }

    internal static nint CutPathFlatten(long handle, double tolerance)
    {
        return CutPaths.TryGetValue(handle, out var path) ? StringPtr(path.FlattenJson(tolerance)) : nint.Zero;
    }

    internal static void CutPathFree(long handle)
    {
        // Removing a handle that is unknown or was already freed does nothing.
        CutPaths.TryRemove(handle, out _);
    }

    internal static nint PackSheet(string inputJson) => StringPtr(SheetPackerCore.Pack(inputJson));

    internal static nint ResolvePlacementCuts(string inputJson) => StringPtr(PlacementCutResolverCore.Resolve(inputJson));

    internal static nint EncodePlt(string svgBase64, string? settingsJson) =>
        StringPtr(PltEncoderCore.Encode(svgBase64, settingsJson));

    /// <summary>
    /// Any failure to write the file is reported as -2 instead of being thrown.
    /// </summary>
    internal static int SessionWrite(string sessionJson, string outPath)
    {
        try
        {
            File.WriteAllText(outPath, sessionJson);
            return 0;
        }
        catch
        {
            return -2;
        }
    }

    internal static nint SessionRead(string inPath)
    {
        try
        {
            // An empty file yields zero, the same as a failed read, because StringPtr maps an
            // empty string to zero.
            return StringPtr(File.ReadAllText(inPath));
        }
        catch
        {
            return nint.Zero;
        }
    }

    internal static nint LicenseStatus() => StringPtr(ManagedLicense.StatusJson());

    internal static nint LicenseActivate(string? email, string? key) =>
        StringPtr(ManagedLicense.ActivateJson(email, key));

    internal static nint LicenseCancelSubscription() => StringPtr(ManagedLicense.CancelSubscriptionJson());

    internal static void LicenseCheckIfNeeded() => ManagedLicense.CheckIfNeeded();

    internal static void LicenseDeactivate() => ManagedLicense.Deactivate();

    internal static bool LicenseAllowsPrinting() => ManagedLicense.AllowsPrinting;

    internal static void LicenseRecordPrint() => ManagedLicense.RecordPrint();

    internal static int? LicenseFreePrintsRemaining() => ManagedLicense.FreePrintsRemaining();

    internal static void LicenseApplyGrant(string id, double untilUnix) => ManagedLicense.ApplyGrant(id, untilUnix);

    internal static nint PeelTabResolve(
        long perfPathHandle,
        double widthMm,
        double heightMm,
        double radiusMm,
        double lateralOffsetMm)
    {
        if (!CutPaths.TryGetValue(perfPathHandle, out var perfPath)) return nint.Zero;
        var resolved = PeelTabGeometryCore.Resolve(perfPath, widthMm, heightMm, radiusMm, lateralOffsetMm);
        if (resolved is null) return nint.Zero;

        // Both sub-paths get new handles in addition to the input handle, and the returned JSON
        // carries their ids so the caller can later free each one.
        var perfId = StorePath(resolved.PerfPath);
        var chordId = StorePath(resolved.KissChord);
        return StringPtr(resolved.ToHandleJson(perfId, chordId));
    }

    /// <summary>
    /// Decodes the pointer as UTF-8 to match StringPtr and then frees it, so the pointer must not
    /// be used again after this call.
    /// </summary>
    internal static string? MarshalAndFree(nint ptr)
    {
        if (ptr == nint.Zero) return null;
        var s = Marshal.PtrToStringUTF8(ptr);
        FreeString(ptr);
        return s;
    }

    /// <summary>
    /// Returns true whenever Init returns, and because Init is not wrapped in a try block, any
    /// exception it throws reaches the caller.
    /// </summary>
    internal static bool TryInitialize()
    {
        Init();
        return true;
    }

    internal static string? TryPackSheet(string inputJson) => TryJson(() => PackSheet(inputJson));

    internal static string? TryEncodePlt(string svgBase64, string? settingsJson) =>
        TryJson(() => EncodePlt(svgBase64, settingsJson));

    internal static string? TryResolvePlacementCuts(string inputJson) => TryJson(() => ResolvePlacementCuts(inputJson));

    internal static string? TryLicenseStatus() => TryJson(LicenseStatus);

    internal static string? TryActivateLicense(string email, string key) =>
        TryJson(() => LicenseActivate(email, key));

    internal static string? TryCancelSubscription() => TryJson(LicenseCancelSubscription);

    internal static void TryLicenseCheckIfNeeded()
    {
        try { LicenseCheckIfNeeded(); }
        catch (Exception ex) { LastLoadError = ex.Message; }
    }

    internal static bool TryDeactivateLicense()
    {
        try
        {
            LicenseDeactivate();
            return true;
        }
        catch (Exception ex)
        {
            LastLoadError = ex.Message;
            return false;
        }
    }

    internal static bool TryAllowsPrinting()
    {
        try { return LicenseAllowsPrinting(); }
        catch (Exception ex)
        {
            LastLoadError = ex.Message;
            return false;
        }
    }

    internal static void TryRecordPrint()
    {
        try { LicenseRecordPrint(); }
        catch (Exception ex) { LastLoadError = ex.Message; }
    }

    internal static void TryApplyLicenseGrant(string id, double untilUnixSeconds)
    {
        try { LicenseApplyGrant(id, untilUnixSeconds); }
        catch (Exception ex) { LastLoadError = ex.Message; }
    }

    /// <summary>
    /// Clears LastLoadError before each call, so a null result with LastLoadError still null means
    /// the action returned a zero pointer rather than throwing.
    /// </summary>
    private static string? TryJson(Func<nint> action)
    {
        try
        {
            LastLoadError = null;
            return MarshalAndFree(action());
        }
        catch (Exception ex)
        {
            LastLoadError = ex.Message;
            return null;
        }
    }

    private static long StorePath(CutPathCore path)
    {
        // The atomic increment keeps handles unique under concurrent callers. For example, two
        // threads storing at once get 5 and 6 rather than both getting 5.
        var h = Interlocked.Increment(ref nextHandle);
        CutPaths[h] = path;
        return h;
    }

    /// <summary>
    /// Null and empty both become a zero pointer, so callers cannot tell an empty result from a
    /// missing one.
    /// </summary>
    private static nint StringPtr(string? s) =>
        string.IsNullOrEmpty(s) ? nint.Zero : Marshal.StringToCoTaskMemUTF8(s);
}
