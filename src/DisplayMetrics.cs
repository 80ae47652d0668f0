namespace BriroLia;

/// <summary>
/// Converts between millimetres and the DIPs the sheet is laid out in (96 per inch).
/// </summary>
internal static class DisplayMetrics
{
    internal const double DipPerInch = 96.0;
    internal const double MmPerInch = 25.4;

    public static double DipToMm(double dip) => dip / DipPerInch * MmPerInch;

    public static double MmToDip(double mm) => mm / MmPerInch * DipPerInch;
}
