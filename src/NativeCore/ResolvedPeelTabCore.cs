namespace BriroLia.NativeCore;

/// <summary>
/// Cross-language bundle returned by <c>ResolvePeelTab</c>. The caller (WinUI layer) allocates
/// persistent <see cref="CutPathCore"/> handles for the two paths via <c>CutPath_CreateFromPolylineMm</c>
/// and assembles the bundle.
/// </summary>
/// <param name="ContentCenterNormalized">The mm content-center converted back to normalized [0,1] coords on the user page.</param>
/// <param name="ContentBoxSizeMm">Content-box dims in mm (carried through for downstream placement scale).</param>
/// <param name="TangentAngle">Tangent-direction angle in radians (for preview rendering).</param>
/// <param name="OutwardAngle">Outward-direction angle in radians (for preview rendering).</param>
/// <param name="AttachesOnLeftSide">True when the panel sits on the attach edge's LEFT side.</param>
internal sealed record ResolvedPeelTabCore(
    CutPathCore PerfPath,
    CutPathCore KissChord,
    Pt ContentCenterNormalized,
    Pt ContentBoxSizeMm,
    double TangentAngle,
    double OutwardAngle,
    bool AttachesOnLeftSide)
{
    /// <summary>Serialises the bundle, with the given path handles, to JSON.</summary>
    public string ToHandleJson(long perfHandle, long kissHandle) =>
        System.Text.Json.JsonSerializer.Serialize(
            new
            {
                perfPath = perfHandle,
                kissChord = kissHandle,
                contentCenterNormalizedX = ContentCenterNormalized.X,
                contentCenterNormalizedY = ContentCenterNormalized.Y,
                contentBoxSizeMmWidth = ContentBoxSizeMm.X,
                contentBoxSizeMmHeight = ContentBoxSizeMm.Y,
                tangentAngle = TangentAngle,
                outwardAngle = OutwardAngle,
                attachesOnLeftSide = AttachesOnLeftSide,
            });
}
