using System;

namespace BriroLia;

/// <summary>
/// Simulates how a document looks when printed with cyan, magenta and yellow ink.
///
/// Each pixel's nominal ink amounts are mapped through per-ink response tables, then
/// the pixel is split into the eight possible overprint combinations (paper, C, M, Y,
/// CM, CY, MY, CMY). Each combination is weighted by the product of its ink coverages
/// and mixed from a fixed reference color. The eight weights always sum to one.
/// </summary>
public static class CMYPrintColors
{
    private static readonly double[] CyanResponse =
        { 0, 0.025, 0.222, 0.493, 0.703, 0.777, 0.888, 0.962, 0.974, 1.0 };
    private static readonly double[] MagentaResponse =
        { 0, 0.073, 0.248, 0.452, 0.607, 0.738, 0.860, 0.933, 0.991, 1.0 };
    private static readonly double[] YellowResponse =
        { 0, 0.037, 0.228, 0.529, 0.662, 0.801, 0.896, 0.977, 0.990, 1.0 };

    private static readonly double[] White    = { 0.957, 0.973, 0.965 };
    private static readonly double[] Cyan     = { 0.639, 0.863, 0.937 };
    private static readonly double[] Magenta  = { 0.678, 0.165, 0.612 };
    private static readonly double[] Yellow   = { 0.996, 0.922, 0.431 };
    private static readonly double[] BlueCM   = { 0.004, 0.106, 0.573 };
    private static readonly double[] GreenCY  = { 0.565, 0.792, 0.494 };
    private static readonly double[] RedMY    = { 0.784, 0.000, 0.016 };
    private static readonly double[] Black    = { 0.024, 0.031, 0.031 };

    private static double InkResponse(double nominal, double[] table)
    {
        // Maps 0..1 onto the table's ten points; 0.5 gives scaled 4.5, i = 4, and the result lies
        // halfway between entries 4 and 5.
        var scaled = Math.Clamp(nominal, 0, 1) * 9;
        // Capping at 8 keeps i + 1 within the table when nominal is 1, which then returns entry 9
        // exactly.
        int i = Math.Min((int)scaled, 8);
        return table[i] + (table[i + 1] - table[i]) * (scaled - i);
    }

    /// <summary>
    /// Replaces every pixel of a premultiplied BGRA buffer with its simulated printed
    /// color. Color is un-premultiplied before the ink math and premultiplied again
    /// afterwards; the alpha byte is left untouched and fully transparent pixels are skipped.
    /// </summary>
    public static void ApplyInPlace(byte[] bgra)
    {
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            byte a8 = bgra[i + 3];
            if (a8 == 0) continue;
            double a = a8 / 255.0;
            // Un-premultiplying can exceed 1 when a channel byte is larger than alpha, so the
            // result is clamped.
            double r = Math.Clamp((bgra[i + 2] / 255.0) / a, 0, 1);
            double g = Math.Clamp((bgra[i + 1] / 255.0) / a, 0, 1);
            double b = Math.Clamp((bgra[i] / 255.0) / a, 0, 1);

            // Each ink is the complement of one channel: cyan absorbs red, magenta green, yellow
            // blue.
            double c = InkResponse(1 - r, CyanResponse);
            double m = InkResponse(1 - g, MagentaResponse);
            double y = InkResponse(1 - b, YellowResponse);

            double nc = 1 - c, nm = 1 - m, ny = 1 - y;
            // These are the Neugebauer-style area weights; with c = m = y = 0.5 each of the eight
            // is 0.125.
            double wW = nc * nm * ny, wC = c * nm * ny, wM = nc * m * ny, wY = nc * nm * y;
            double wCM = c * m * ny, wCY = c * nm * y, wMY = nc * m * y, wK = c * m * y;

            for (int k = 0; k < 3; k++)
            {
                double v = White[k] * wW + Cyan[k] * wC + Magenta[k] * wM + Yellow[k] * wY
                         + BlueCM[k] * wCM + GreenCY[k] * wCY + RedMY[k] * wMY + Black[k] * wK;
                // k counts R, G, B while the buffer stores B, G, R, so the byte offset is
                // reversed.
                int o = i + (2 - k);
                // Multiplying by alpha premultiplies again, keeping the buffer in its original
                // format.
                bgra[o] = (byte)Math.Clamp(Math.Round(v * a * 255), 0, 255);
            }
        }
    }
}
