using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace BriroLia.Calibration;

/// <summary>
/// Geometry constants for the printer-cut calibration sheet. All coordinates are in mm,
/// with X measured from the left edge of the 4x7" paper and Y measured downward from the
/// top edge.
/// </summary>
public static class CalibrationSheetLayout
{
    /// <summary>Sheet-level dimensions (4x7" paper).</summary>
    public const double WidthMm = 101.6;
    public const double HeightMm = 177.8;

    /// <summary>Tip icon size and corner rounding.</summary>
    public const double IconSizeMm = 19.05;
    public const double IconCornerRadiusMm = 4.7;

    /// <summary>X-centers of the two column anchors for the icon thumbnails.</summary>
    public const double KissColumnCenterXMm = 17.604;
    public const double PerfColumnCenterXMm = 51.243;

    /// <summary>Y-center of the icon for the given tip. Tips A-E are top-to-bottom.</summary>
    public static readonly Dictionary<char, double> IconRowCenterYMm = new()
    {
        ['A'] = 51.877,
        ['B'] = 73.521,
        ['C'] = 95.166,
        ['D'] = 116.81,
        ['E'] = 138.455,
    };

    /// <summary>
    /// Left and Top are aliases for X and Y. Right and Bottom add the size.
    /// </summary>
    public readonly record struct RectMm(double X, double Y, double Width, double Height)
    {
        public double Left => X;
        public double Top => Y;
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }

    public static RectMm IconRectMm(double centerXMm, char letter)
    {
        // A letter that is not in the table yields a center Y of 0, so the rectangle sits partly
        // above the sheet.
        double cy = IconRowCenterYMm.GetValueOrDefault(letter);
        return new RectMm(
            centerXMm - IconSizeMm / 2,
            cy - IconSizeMm / 2,
            IconSizeMm,
            IconSizeMm);
    }

    /// <summary>Crosshair centers at the four sheet corners.</summary>
    public static readonly Point CrosshairA = CalibrationOffsetMath.NominalA;
    public static readonly Point CrosshairB = CalibrationOffsetMath.NominalB;
    public static readonly Point CrosshairC = CalibrationOffsetMath.NominalC;
    public static readonly Point CrosshairD = CalibrationOffsetMath.NominalD;

    /// <summary>
    /// L-shaped corner arms drawn alongside each crosshair: one vertical leg and one
    /// horizontal leg.
    /// </summary>
    public readonly record struct CornerArms(double VerticalX, double VerticalY0, double VerticalY1, double HorizontalY, double HorizontalX0, double HorizontalX1);

    public static readonly CornerArms CornerArmsA = new(VerticalX: 15.395, VerticalY0: 5.849, VerticalY1: 14.849, HorizontalY: 13.853, HorizontalX0: 7.395, HorizontalX1: 16.396);
    public static readonly CornerArms CornerArmsB = new(VerticalX: 85.394, VerticalY0: 5.848, VerticalY1: 14.849, HorizontalY: 13.853, HorizontalX0: 84.4, HorizontalX1: 93.399);
    public static readonly CornerArms CornerArmsC = new(VerticalX: 15.395, VerticalY0: 162.859, VerticalY1: 171.859, HorizontalY: 163.853, HorizontalX0: 7.39, HorizontalX1: 16.39);
    public static readonly CornerArms CornerArmsD = new(VerticalX: 85.394, VerticalY0: 162.859, VerticalY1: 171.859, HorizontalY: 163.853, HorizontalX0: 84.4, HorizontalX1: 93.4);

    public static readonly char[] Letters = ['A', 'B', 'C', 'D', 'E'];

    /// <summary>Pressure delta per tip letter (A=-2 .. E=2).</summary>
    public static readonly Dictionary<char, int> LetterPressureDelta = new Dictionary<char, int>
    {
        ['A'] = -2,
        ['B'] = -1,
        ['C'] = 0,
        ['D'] = 1,
        ['E'] = 2,
    };

    /// <summary>X of each tip's vertical perforation line.</summary>
    public static readonly Dictionary<char, double> PerfDashLineXMm = new Dictionary<char, double>
    {
        ['A'] = 74.735,
        ['B'] = 79.822,
        ['C'] = 84.91,
        ['D'] = 89.998,
        ['E'] = 95.086,
    };

    /// <summary>Top and bottom of the vertical perforation lines (mm).</summary>
    public const double PerfDashLineY0Mm = 45.046;
    public const double PerfDashLineY1Mm = 145.046;

    /// <summary>Y of each tip's horizontal perforation line. Tips A→E top to bottom.</summary>
    public static readonly Dictionary<char, double> PerfDashHorizontalLineYMm = new Dictionary<char, double>
    {
        ['A'] = 151.815,
        ['B'] = 156.501,
        ['C'] = 161.188,
        ['D'] = 165.874,
        ['E'] = 170.56,
    };

    public const double PerfDashHorizontalLineX0Mm = 25.706;
    public const double PerfDashHorizontalLineX1Mm = 75.706;

    /// <summary>Per-tip multiplier applied to the dash spacing preference for the horizontal lines.</summary>
    private static readonly Dictionary<char, double> PerfDashGapLetterMultiplier = new()
    {
        ['A'] = 0.4,
        ['B'] = 0.7,
        ['C'] = 1,
        ['D'] = 1.6,
        ['E'] = 2.4,
    };

    /// <summary>Per-tip multiplier applied to the dash spacing preference for the vertical lines.</summary>
    private static readonly Dictionary<char, double> PerfDashVerticalGapLetterMultiplier = new()
    {
        ['A'] = 2.4,
        ['B'] = 1.6,
        ['C'] = 1,
        ['D'] = 0.7,
        ['E'] = 0.4,
    };

    /// <summary>
    /// Read from the preference on each access, not cached.
    /// </summary>
    public static double PerfDashLengthMm => AppPreferences.DefaultPerfCutDashLengthMm;

    /// <summary>
    /// A new dictionary is built on every get. Changing the returned dictionary does not affect the
    /// layout. Example: with a base spacing of 1 mm, tip A gets 0.4 mm and tip E gets 2.4 mm.
    /// </summary>
    public static Dictionary<char, double> PerfDashGapMm
    {
        get
        {
            double base_ = AppPreferences.DefaultPerfCutDashSpacingMm;
            var dict = new Dictionary<char, double>(PerfDashGapLetterMultiplier.Count);
            foreach (var (letter, m) in PerfDashGapLetterMultiplier)
                dict[letter] = m * base_;
            return dict;
        }
    }

    /// <summary>
    /// This mirrors PerfDashGapMm with the reversed multipliers. With a base of 1 mm, tip A gets
    /// 2.4 mm.
    /// </summary>
    public static Dictionary<char, double> PerfDashVerticalGapMm
    {
        get
        {
            double base_ = AppPreferences.DefaultPerfCutDashSpacingMm;
            var dict = new Dictionary<char, double>(PerfDashVerticalGapLetterMultiplier.Count);
            foreach (var (letter, m) in PerfDashVerticalGapLetterMultiplier)
                dict[letter] = m * base_;
            return dict;
        }
    }

    /// <summary>
    /// Returns the horizontal gap together with the vertical-to-horizontal gap ratio,
    /// clamped to 1..3 (1 when the horizontal gap is not positive).
    /// </summary>
    public static (double HorizontalGapMm, double VerticalGapMultiplier) PerfDashCalibration(double verticalGapMm, double horizontalGapMm)
    {
        // A horizontal gap of zero or less gives a ratio of 1 instead of dividing by it.
        double ratio = horizontalGapMm > 0 ? verticalGapMm / horizontalGapMm : 1.0;
        return (horizontalGapMm, Math.Min(3.0, Math.Max(1.0, ratio)));
    }
}
