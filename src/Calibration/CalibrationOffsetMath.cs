/*
 * Turns four measured crosshair positions into carrier (X) and paper (Y) scale ratios and offset
 * deltas by comparing them with the nominal corner points, which the sheet layout also reuses.
 */
using Windows.Foundation;

namespace BriroLia.Calibration;

/// <summary>
/// Computes carrier/paper offset and resolution corrections from the four sensor-measured
/// positions of a printer-cut calibration sheet.
/// </summary>
public static class CalibrationOffsetMath
{
    /// <summary>Nominal crosshair positions on the sheet, in mm.</summary>
    public static readonly Point NominalA = new(5, 5);
    public static readonly Point NominalB = new(75, 5);
    public static readonly Point NominalC = new(5, 155);
    public static readonly Point NominalD = new(75, 155);

    private const double CarrierOriginConstant = 10.5;
    private const double PaperOriginConstant = 23.5;

    public readonly record struct Result(
        double CarrierOffsetDelta,
        double CarrierResolutionRatio,
        double PaperOffsetDelta,
        double PaperResolutionRatio);

    public static Result Compute(Point measuredA, Point measuredB, Point measuredC, Point measuredD)
    {
        // Each span adds both edge pairs, so the nominal X span is 70 + 70 = 140 mm and the Y span
        // 150 + 150 = 300 mm.
        double nominalA2BDist = System.Math.Abs(NominalA.X - NominalB.X) + System.Math.Abs(NominalC.X - NominalD.X);
        double nominalA2CDist = System.Math.Abs(NominalA.Y - NominalC.Y) + System.Math.Abs(NominalB.Y - NominalD.Y);

        double measuredA2BDist = System.Math.Abs(measuredA.X - measuredB.X) + System.Math.Abs(measuredC.X - measuredD.X);
        double measuredA2CDist = System.Math.Abs(measuredA.Y - measuredC.Y) + System.Math.Abs(measuredB.Y - measuredD.Y);

        // Example: measured X spans of 69 and 69 give 138, so carrierRatio = 140 / 138 ≈ 1.0145;
        // coinciding measured points make the ratio infinite.
        double carrierRatio = nominalA2BDist / measuredA2BDist;
        double paperRatio = nominalA2CDist / measuredA2CDist;

        double centerX = (measuredA.X + measuredC.X) / 2;
        double centerY = (measuredA.Y + measuredB.Y) / 2;

        // Example: centerX 5 with carrierRatio ≈ 1.0145 gives cx = 5 − (5 + 15.5 × 0.0145) ≈
        // −0.22; with ratio 1 the delta is 0.
        double cx = NominalA.X - (centerX + (CarrierOriginConstant + centerX) * (carrierRatio - 1));
        double py = centerY + (PaperOriginConstant + centerY) * (paperRatio - 1) - NominalA.Y;

        return new Result(cx, carrierRatio, py, paperRatio);
    }
}
