/*
 * Resolves KISS and PERF pressures by adding media and printer modifiers to fixed bases, with each
 * result clamped to 1 through 100.
 */
namespace BriroLia.Models;

public static class PressureModel
{
    public const double BaseKissPressure = 42;
    public const double BasePerfPressure = 53;

    /// <summary>
    /// For example, 42 + 70 + 5 = 117 gives 100, and 53 − 60 = −7 gives 1.
    /// </summary>
    public static double ClampPressure(double value) =>
        System.Math.Max(1, System.Math.Min(100, value));

    /// <summary>Clamped(42 + media + printer) for KISS,
    /// clamped(53 + media + printer) for PERF.</summary>
    public static (double Kiss, double Perf) Resolve(
        double mediaKissModifier,
        double mediaPerfModifier,
        double printerKissModifier,
        double printerPerfModifier) =>
        (ClampPressure(BaseKissPressure + mediaKissModifier + printerKissModifier),
         ClampPressure(BasePerfPressure + mediaPerfModifier + printerPerfModifier));
}
