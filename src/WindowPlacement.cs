/*
 * Keeps a window's size and top-left corner within a work area. Size is clamped first, because
 * ClampPosition and CenterPosition use the final size to work out how far right and down the
 * corner may go.
 */
using Windows.Graphics;

namespace BriroLia;

internal static class WindowPlacement
{
    internal static SizeInt32 ClampSize(
        SizeInt32 requested,
        RectInt32 workArea,
        int minimumWidth,
        int minimumHeight)
    {
        var maxWidth = Math.Max(1, workArea.Width);
        var maxHeight = Math.Max(1, workArea.Height);
        // A minimum larger than the work area drops to the work-area size, so Math.Clamp never
        // sees a minimum above its maximum.
        var effectiveMinimumWidth = Math.Min(Math.Max(1, minimumWidth), maxWidth);
        var effectiveMinimumHeight = Math.Min(Math.Max(1, minimumHeight), maxHeight);
        // Zero or negative requests fall back to the effective minimum.
        var requestedWidth = requested.Width > 0 ? requested.Width : effectiveMinimumWidth;
        var requestedHeight = requested.Height > 0 ? requested.Height : effectiveMinimumHeight;
        return new SizeInt32(
            Math.Clamp(requestedWidth, effectiveMinimumWidth, maxWidth),
            Math.Clamp(requestedHeight, effectiveMinimumHeight, maxHeight));
    }

    internal static PointInt32 ClampPosition(
        PointInt32 requested,
        SizeInt32 size,
        RectInt32 workArea)
    {
        // A window wider than the work area gets maxX equal to workArea.X, pinning it to the left
        // edge.
        var maxX = workArea.X + Math.Max(0, workArea.Width - size.Width);
        var maxY = workArea.Y + Math.Max(0, workArea.Height - size.Height);
        return new PointInt32(
            Math.Clamp(requested.X, workArea.X, maxX),
            Math.Clamp(requested.Y, workArea.Y, maxY));
    }

    /// <summary>
    /// Example: a work area at X 0 and 1000 wide, with a 400-wide window, gives X = 300.
    /// </summary>
    internal static PointInt32 CenterPosition(SizeInt32 size, RectInt32 workArea) =>
        ClampPosition(
            new PointInt32(
                workArea.X + (workArea.Width - size.Width) / 2,
                workArea.Y + (workArea.Height - size.Height) / 2),
            size,
            workArea);
}
