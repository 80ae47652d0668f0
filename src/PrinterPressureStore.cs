using BriroLia.Models;

namespace BriroLia;

/// <summary>
/// Knife pressures per printer, as the settings' pressure card edits them. They are kept as the
/// printer profile's offsets from the canonical kiss and perforation pressures (42 and 53,
/// PressureModel), which is where print jobs resolve them from (AppPreferences.ResolvedPressure).
/// Custom media add their own offsets on top of these when a job resolves its pressure.
/// </summary>
public sealed class PrinterPressureStore(Action changed)
{
    // The global pressures (absolute), which AppPreferences.LegacyGlobalOffset reads.
    private const string GlobalKissKey = "defaultKissCutPressure", GlobalPerfKey = "defaultPerfCutPressure";

    /// <summary>The pressures a job on this printer and the canonical media uses.</summary>
    public (double kissCutPressure, double perfPressure) GetValues(string? printerId, string? mediaKey)
    {
        return AppPreferences.ResolvedPressure(printerId, null);
    }

    /// <summary>The canonical kiss and perforation pressures the stored offsets are measured from.</summary>
    public (double Kiss, double Perf) CanonicalTarget(string? printerId) =>
        (PressureModel.BaseKissPressure, PressureModel.BasePerfPressure);

    /// <summary>
    /// Stores the pressures as the printer's offsets; without a printer, as the global pressures
    /// that jobs for no printer (and printers without a profile) resolve from.
    /// </summary>
    public void SetValues(string? printerId, string? mediaKey, double kissCutPressure, double perfPressure, (double Kiss, double Perf) canonical)
    {
        if (string.IsNullOrEmpty(printerId))
        {
            AppPreferences.SetDouble(GlobalKissKey, PressureModel.ClampPressure(kissCutPressure));
            AppPreferences.SetDouble(GlobalPerfKey, PressureModel.ClampPressure(perfPressure));
            changed();
            return;
        }
        var profile = AppPreferences.GetPrinterProfile(printerId);
        profile.KissPressureModifier = PressureModel.ClampPressure(kissCutPressure) - canonical.Kiss;
        profile.PerfPressureModifier = PressureModel.ClampPressure(perfPressure) - canonical.Perf;
        AppPreferences.SetPrinterProfile(printerId, profile);
        changed();
    }

    /// <summary>The printer goes back to the canonical pressures.</summary>
    public void ResetPrinterToDefaults(string? printerId)
    {
        if (string.IsNullOrEmpty(printerId)) return;
        var profile = AppPreferences.GetPrinterProfile(printerId);
        profile.KissPressureModifier = 0;
        profile.PerfPressureModifier = 0;
        AppPreferences.SetPrinterProfile(printerId, profile);
        changed();
    }

    /// <summary>Every printer's pressure offsets, and the global pressures, are dropped.</summary>
    public void ResetEverythingToDefaults()
    {
        AppPreferences.ClearPrinterPressureOffsets();
        AppPreferences.RemoveKey(GlobalKissKey);
        AppPreferences.RemoveKey(GlobalPerfKey);
        changed();
    }
}
