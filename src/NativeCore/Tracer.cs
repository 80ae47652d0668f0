/*
 * Wraps TracerCore for image tracing, union tracing and background removal. Detail and threshold
 * are taken as double and passed on as float; bridgeRadiusFraction is passed unchanged. The Try
 * methods return TracerCore's result directly, and the load and model error messages are exposed
 * for callers to report.
 */
#nullable enable

namespace BriroLia.NativeCore;

internal static class Tracer
{
    internal static bool IsTracingAvailable() => TracerCore.IsAvailable();
    internal static string? LastLoadError => TracerCore.LastLoadError;
    internal static string? BackgroundModelError => TracerCore.BackgroundModelError;

    internal static string? TryTraceFile(string imagePath, double detail = 0.55, double threshold = 0.5) =>
        TracerCore.TraceFile(imagePath, (float)detail, (float)threshold);

    internal static string? TryTraceBytes(byte[] imageData, double detail = 0.55, double threshold = 0.5) =>
        TracerCore.TraceBytes(imageData, (float)detail, (float)threshold);

    internal static string? TryUnionBytes(byte[] imageData, double detail = 0.55, double threshold = 0.5, double bridgeRadiusFraction = 0) =>
        TracerCore.TraceUnionBytes(imageData, (float)detail, (float)threshold, bridgeRadiusFraction);

    internal static bool TryRemoveBackgroundFile(string imagePath, string outputPath, double threshold = 0.5) =>
        TracerCore.RemoveBackground(imagePath, outputPath, (float)threshold);
}
