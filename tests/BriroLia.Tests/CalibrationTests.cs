/*
 * Checks the calibration maths and the calibration sheet's cut stream.
 * CalibrationOffsetMath.Compute turns four measured corner points into two resolution ratios and
 * two offset deltas. CalibrationSheetPltBuilder.Build(kiss, perf) returns a PLT string, and
 * Pressures pulls its KP pressure commands out in stream order for comparison. The class is in the
 * Preferences collection with the other tests that touch AppPreferences, so they never run at the
 * same time.
 */
using System.Text.RegularExpressions;
using BriroLia.Calibration;
using Windows.Foundation;

namespace BriroLia.Tests;

[Collection("Preferences")] // the sheet's dash length and spacing come from AppPreferences
public class CalibrationTests
{
    [Fact]
    public void NominalReadingsNeedNoCorrection()
    {
        // The nominal corners are 70 apart across and 150 apart down. Measured exactly, both
        // ratios are 1 and both deltas are 0.
        var r = CalibrationOffsetMath.Compute(new Point(5, 5), new Point(75, 5), new Point(5, 155), new Point(75, 155));

        Assert.Equal(new CalibrationOffsetMath.Result(0, 1, 0, 1), r);
    }

    [Fact]
    public void LongerMeasuredSpansGiveRatiosBelowOneAndShiftTheOrigin() // Point holds floats
    {
        var r = CalibrationOffsetMath.Compute(new Point(5, 5), new Point(75.7, 5), new Point(5, 156.5), new Point(75.7, 156.5));

        // The span across is measured as 70.7 instead of 70, so the ratio is 70/70.7, written here
        // as 140/141.4.
        Assert.Equal(140 / 141.4, r.CarrierResolutionRatio, 1e-5);
        // The ratio minus 1 is about -0.0099, and times 15.5 that gives -0.1535. Taking 5 minus (5
        // − 0.1535) leaves a delta of about +0.153.
        Assert.Equal(5 - (5 + 15.5 * (140 / 141.4 - 1)), r.CarrierOffsetDelta, 1e-5); // ≈ 0.153
        // The span down is 151.5 instead of 150, so the ratio is 150/151.5 ≈ 0.9901.
        Assert.Equal(300 / 303.0, r.PaperResolutionRatio, 1e-5);
        Assert.Equal(28.5 * (300 / 303.0 - 1), r.PaperOffsetDelta, 1e-5); // ≈ -0.282
    }

    /// <summary>
    /// Collects every KP command (KP and its digits) in the order it appears, so the tests can
    /// check each pressure switch.
    /// </summary>
    private static string[] Pressures(string plt) => Regex.Matches(plt, @"KP\d+").Select(m => m.Value).ToArray();

    [Fact]
    public void TheSheetStepsThePressurePerLetterWithinOneToAHundred()
    {
        string plt = CalibrationSheetPltBuilder.Build(40, 55);

        // The stream starts by setting the kiss pressure and lifting the pen. It ends with a
        // pen-up move and @.
        Assert.StartsWith("IN VER0.1.0 KP40 U", plt);
        Assert.EndsWith(" U7112,0 @", plt);
        // Kiss icons A..E at -2..+2, perforated icons likewise, then the dash lines at the default.
        Assert.Equal(["KP40", "KP38", "KP39", "KP40", "KP41", "KP42", "KP53", "KP54", "KP55", "KP56", "KP57", "KP55"], Pressures(plt));
        // A repeated pressure is not written again. With kiss 1, the icons at -2, -1 and 0 all
        // clamp to 1, which is already set, so only KP1, KP2 and KP3 appear. With perf 99, the +1
        // and +2 icons both clamp to 100 and give a single KP100; the dash lines then return to
        // 99.
        Assert.Equal(["KP1", "KP2", "KP3", "KP97", "KP98", "KP99", "KP100", "KP99"], Pressures(CalibrationSheetPltBuilder.Build(1, 99)));
    }

    [Fact]
    public void AKissOnlySheetCutsEveryShapeSolidAtOnePressure()
    {
        // With kissOnly every shape is cut at the kiss pressure, so the opening KP40 is the only
        // pressure command.
        string plt = CalibrationSheetPltBuilder.Build(40, 55, kissOnly: true);

        Assert.Equal(["KP40"], Pressures(plt));
        // One pen-up per shape: 8 corner arms, 2 × 5 icons, 2 × 5 dash lines, and the final move.
        Assert.Equal(8 + 10 + 10 + 1, plt.Split(' ').Count(t => t.StartsWith('U')));
    }
}
