namespace BriroLia;

/// <summary>Converts between device-independent pixels (96 per inch) and millimetres (25.4 per inch).</summary>
internal static class DisplayMetrics
{
    internal static double MmToDip(double mm) => mm / 25.4 * 96.0;

    internal static double DipToMm(double dip) => dip / 96.0 * 25.4;
}
