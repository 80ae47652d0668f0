/*
 * Checks how a kiss and perf pressure pair is built. PressureModel.Resolve adds modifiers to the
 * base pressures and clamps the results to 1..100. AppPreferences.ResolvedPressure starts from a
 * printer's profile, or from the older global default pressures, and adds the media's modifiers.
 * The printer pressure store on AppState sets the values that jobs later resolve. These tests
 * write shared preference keys and remove them in finally, and the Preferences collection keeps
 * other preference tests from running alongside.
 */
using BriroLia.Models;

namespace BriroLia.Tests;

[Collection("Preferences")]
public class MediaPressureTests
{
    [Fact]
    public void PressureIsTheBasePlusTheModifiersWithinOneToAHundred()
    {
        // The perf pressure goes past 100 and is clamped to 100.
        Assert.Equal((49.0, 100.0), PressureModel.Resolve(5, -3, 2, 60));
        // Large negative modifiers clamp both pressures to 1.
        Assert.Equal((1.0, 1.0), PressureModel.Resolve(-50, -60, 0, 0));
    }

    [Fact]
    public void ThePrintersProfileOrElseTheLegacyGlobalPressureAddsToTheMedia()
    {
        // A fresh GUID is a printer id with no profile stored yet.
        string printer = Guid.NewGuid().ToString();
        var media = new CustomMediaTypeItem { KissPressureModifier = 2, PerfPressureModifier = 1 };
        AppPreferences.SetDouble("defaultKissCutPressure", 45);
        AppPreferences.SetDouble("defaultPerfCutPressure", 50);
        try
        {
            // A printer without a profile takes the old global pressures as offsets (+3, -3).
            Assert.Equal((47.0, 51.0), AppPreferences.ResolvedPressure(printer, media));

            // Once it has one, a modifier it lacks counts as 0, not as the legacy offset.
            AppPreferences.SetPrinterProfile(printer, new PrinterProfile { KissPressureModifier = 5 });
            // Kiss is 42 + 5 + 2 = 49. Perf is 53 + 0 + 1 = 54, since the profile has no perf
            // modifier.
            Assert.Equal((49.0, 54.0), AppPreferences.ResolvedPressure(printer, media));
            // With no printer and no media, the global values come back as they are.
            Assert.Equal((45.0, 50.0), AppPreferences.ResolvedPressure(null, null));
        }
        finally
        {
            AppPreferences.RemoveKey("defaultKissCutPressure");
            AppPreferences.RemoveKey("defaultPerfCutPressure");
        }
    }

    [Fact]
    public void ThePrinterTabsPressureCardWithoutAPrinterSetsWhatJobsResolveUntilReset()
    {
        var state = new AppState();
        var store = state.PrinterPressureStore;
        string unprofiledPrinter = Guid.NewGuid().ToString();
        try
        {
            // Values set with no printer and Standard media become the pressures for anything
            // without a profile.
            store.SetValues(null, "Standard", 45, 57, store.CanonicalTarget(null));

            Assert.Equal((45.0, 57.0), store.GetValues(null, "Standard"));
            // The values show up both in AppState.ResolvedCutPressure and for a printer that has
            // no profile.
            Assert.Equal((45.0, 57.0), state.ResolvedCutPressure);
            Assert.Equal((45.0, 57.0), AppPreferences.ResolvedPressure(unprofiledPrinter, null));

            // Resetting brings the no-printer values back to PressureModel's base pressures.
            store.ResetEverythingToDefaults();
            Assert.Equal((PressureModel.BaseKissPressure, PressureModel.BasePerfPressure), store.GetValues(null, "Standard"));
        }
        finally
        {
            AppPreferences.RemoveKey("defaultKissCutPressure");
            AppPreferences.RemoveKey("defaultPerfCutPressure");
        }
    }
}
