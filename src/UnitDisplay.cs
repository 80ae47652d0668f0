using System;
using System.Globalization;

namespace BriroLia
{
    // Global length-unit presentation from the Display Units preference
    // (Settings → Display Units). Controls that show/enter a distance in
    // inches — size controls' W/H/Min/Max fields and the ruler — go through
    // these helpers so the user's preference is the single source of truth.
    // Storage is always inches; this is strictly a presentation layer.
    internal static class UnitDisplay
    {
        /// <summary>
        /// Below one inch on the governing length, automatic mode switches to millimetres. Worked
        /// example: 0.5 in shows as 12.7 mm, while 1.0 in stays as 1 in.
        /// </summary>
        private const double AutomaticMetricThresholdInches = 1.0;

        /// <summary>
        /// Any string not recognised here, including null or a different casing, maps to Automatic.
        /// An unrecognised stored preference therefore never throws.
        /// </summary>
        public static DisplayUnits Parse(string value) => value switch
        {
            "inches" => DisplayUnits.Inches,
            "millimeters" => DisplayUnits.Millimeters,
            _ => DisplayUnits.Automatic
        };

        /// <summary>
        /// This is the inverse of Parse for the two named units. Every other value is written as
        /// "automatic", so Parse(Serialize(x)) round-trips.
        /// </summary>
        public static string Serialize(DisplayUnits units) => units switch
        {
            DisplayUnits.Inches => "inches",
            DisplayUnits.Millimeters => "millimeters",
            _ => "automatic"
        };

        public static string DisplayName(DisplayUnits units) => units switch
        {
            DisplayUnits.Inches => L10n.Text("Settings.displayUnitsInches", "Inches"),
            DisplayUnits.Millimeters => L10n.Text("Settings.displayUnitsMillimeters", "Millimeters"),
            _ => L10n.Text("Settings.displayUnitsDefault", "Default")
        };

        /// <summary>
        /// In automatic mode the unit is chosen per value, so small and large fields in one view
        /// can show different units. The sign is ignored through Math.Abs.
        /// </summary>
        public static DimensionUnit TransformUnit(double inches, DisplayUnits preference) => preference switch
        {
            DisplayUnits.Inches => DimensionUnit.Inches,
            DisplayUnits.Millimeters => DimensionUnit.Millimeters,
            _ => Math.Abs(inches) < AutomaticMetricThresholdInches ? DimensionUnit.Millimeters : DimensionUnit.Inches
        };

        /// <summary>
        /// Unlike TransformUnit, the whole document gets one unit, taken from the larger sheet
        /// side. For example, a 0.8 x 3 in sheet stays in inches.
        /// </summary>
        public static DimensionUnit DocumentUnit(
            double sheetWidthInches,
            double sheetHeightInches,
            DisplayUnits preference) => preference switch
        {
            DisplayUnits.Inches => DimensionUnit.Inches,
            DisplayUnits.Millimeters => DimensionUnit.Millimeters,
            _ => Math.Max(Math.Abs(sheetWidthInches), Math.Abs(sheetHeightInches)) < AutomaticMetricThresholdInches
                ? DimensionUnit.Millimeters
                : DimensionUnit.Inches
        };

        /// <summary>
        /// This uses 25.4 mm per inch exactly. Paired with InchesFromDisplay it round-trips, apart
        /// from floating-point rounding.
        /// </summary>
        public static double DisplayValue(double inches, DimensionUnit unit) =>
            unit == DimensionUnit.Millimeters ? inches * 25.4 : inches;

        public static double InchesFromDisplay(double value, DimensionUnit unit) =>
            unit == DimensionUnit.Millimeters ? value / 25.4 : value;

        /// <summary>
        /// Use this pair for settings stored in millimetres, such as cut margins. The DisplayValue
        /// pair is for settings stored in inches.
        /// </summary>
        public static double DisplayValueFromMillimeters(double millimeters, DimensionUnit unit) =>
            unit == DimensionUnit.Millimeters ? millimeters : millimeters / 25.4;

        public static double MillimetersFromDisplay(double value, DimensionUnit unit) =>
            unit == DimensionUnit.Millimeters ? value : value * 25.4;

        public static (double Min, double Max) DisplayRangeFromMillimeters(
            double min,
            double max,
            DimensionUnit unit) => (DisplayValueFromMillimeters(min, unit), DisplayValueFromMillimeters(max, unit));

        // "w x h" in the given preference's resolved unit (automatic →
        // per-value rule). Comma decimals stay on the invariant "." — this
        // is label text, not an editable field.
        public static string DimensionsText(double widthInches, double heightInches, DisplayUnits preference)
        {
            // The larger side governs so that width and height always share one unit in the label.
            var unit = TransformUnit(Math.Max(Math.Abs(widthInches), Math.Abs(heightInches)), preference);
            var w = unit == DimensionUnit.Millimeters ? widthInches * 25.4 : widthInches;
            var h = unit == DimensionUnit.Millimeters ? heightInches * 25.4 : heightInches;
            return $"{w.ToString(Format(unit), CultureInfo.InvariantCulture)} x {h.ToString(Format(unit), CultureInfo.InvariantCulture)} {Suffix(unit)}";
        }

        public static string Suffix(DimensionUnit unit) => unit == DimensionUnit.Millimeters ? "mm" : "in";

        /// <summary>
        /// The step is one display digit in either unit: 0.1 mm matches "0.0", and 0.01 in matches
        /// "0.##".
        /// </summary>
        public static double SmallChange(DimensionUnit unit) => unit == DimensionUnit.Millimeters ? 0.1 : 0.01;

        public static string Format(DimensionUnit unit) => unit == DimensionUnit.Millimeters ? "0.0" : "0.##";

        /// <summary>
        /// Returns the new value when it differs from the current value
        /// rounded to the given number of decimals; otherwise null.
        /// </summary>
        public static double? ResolvedCommit(double newValue, double currentValue, int decimals)
        {
            // Only the current value is rounded before the compare; newValue is compared as given.
            // With decimals = 2, a current value of 1.234 resolves to 1.23, so committing 1.23
            // returns null.
            var factor = Math.Pow(10d, decimals);
            var currentResolved = Math.Round(currentValue * factor) / factor;
            return newValue != currentResolved ? newValue : null;
        }
    }
}
