/*
 * Tests that AppPreferences persists settings to preferences.json under local application data,
 * keeps the recent-documents list in order, migrates the safety margin once, and moves printer
 * settings from a legacy id. Restart uses reflection to null the private static _cache, so the
 * next read reloads the file as a relaunch would. The tests share the "Preferences" collection
 * because they all write the same static store and file.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using BriroLia.Calibration;
using BriroLia.Models;

namespace BriroLia.Tests;

[Collection("Preferences")]
public class AppPreferencesTests
{
    /// <summary>
    /// This must be the file AppPreferences writes, because the first test edits it by hand.
    /// </summary>
    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "preferences.json");

    /// <summary>Drops the in-memory copy, as a restart does, so the next read loads the file.</summary>
    private static void Restart() =>
        typeof(AppPreferences).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    [Fact]
    public void SettingsSurviveARestartAndAValueOfTheWrongKindReadsAsUnset()
    {
        // Sets one value of each stored kind: a bool, a double, a string, a string list, a per-key
        // list and a calibration record.
        AppPreferences.ShowRulers = false;
        AppPreferences.DefaultCutMarginMm = 2.25;
        AppPreferences.PreferredPrinterId = "printer-1";
        AppPreferences.AnnouncementDismissedIds = ["m1", "m2"];
        AppPreferences.SetInspectorSectionOrder("sticker", ["cut", "size"]);
        AppPreferences.SetLastCalibration("dev-1", new CalibrationParams(0.15, 0.99, -0.28, 1.01));
        // Reading the file straight after the setters shows that every setter writes through to
        // disk.
        var file = JsonNode.Parse(File.ReadAllText(StorePath))!.AsObject();
        file["showToolbarLabels"] = "true"; // a hand edit of the wrong kind
        // The edited file is written back before Restart, so the reload sees the hand edit.
        File.WriteAllText(StorePath, file.ToJsonString());

        Restart();

        Assert.False(AppPreferences.ShowRulers);
        Assert.Equal(2.25, AppPreferences.DefaultCutMarginMm);
        Assert.Equal("printer-1", AppPreferences.PreferredPrinterId);
        Assert.Equal(["m1", "m2"], AppPreferences.AnnouncementDismissedIds);
        Assert.Equal(["cut", "size"], AppPreferences.GetInspectorSectionOrder("sticker"));
        Assert.Equal(new CalibrationParams(0.15, 0.99, -0.28, 1.01), AppPreferences.GetLastCalibration("dev-1"));
        // The string "true" is not taken as a bool. The key reads as unset, which the assertion
        // expects to be false.
        Assert.False(AppPreferences.ShowToolbarLabels);
        AppPreferences.ClearLastCalibration("dev-1");
        Assert.Null(AppPreferences.GetLastCalibration("dev-1"));
    }

    [Fact]
    public void RecentDocumentsAreNewestFirstWithoutCaseTwinsAndAtMostTen()
    {
        // Cleared first because the list persists in the file across tests.
        AppPreferences.ClearRecentDocuments();
        // Twelve adds leave s11 down to s2, since s0 and s1 fall past the cap of ten. "/DOCS/S5"
        // matches s5 ignoring case, so s5 is removed and the new spelling goes to the front. That
        // keeps the count at ten, and s2 stays last. The whitespace-only path is ignored.
        for (int i = 0; i < 12; i++) AppPreferences.AddRecentDocument($"/docs/s{i}.brirolia");
        AppPreferences.AddRecentDocument("/DOCS/S5.brirolia");
        AppPreferences.AddRecentDocument("  ");

        var recent = AppPreferences.RecentDocuments;
        Assert.Equal(10, recent.Count);
        Assert.Equal(["/DOCS/S5.brirolia", "/docs/s11.brirolia", "/docs/s10.brirolia"], recent.Take(3));
        Assert.DoesNotContain("/docs/s5.brirolia", recent);
        Assert.Equal("/docs/s2.brirolia", recent[^1]); // the move freed a place
    }

    [Fact]
    public void TheSafetyMarginMovesFromTwoToPointEightOnlyOnce()
    {
        // Removing the flag makes the migration run as it would on a first launch.
        AppPreferences.RemoveKey("didMigrateDefaultSafetyMarginTo0_8");
        AppPreferences.DefaultSafetyMarginMm = 2.0;

        // The first run moves 2.0 to 0.8 and sets the flag.
        AppPreferences.MigrateSafetyMarginDefault();
        Assert.Equal(0.8, AppPreferences.DefaultSafetyMarginMm);

        AppPreferences.DefaultSafetyMarginMm = 2.0; // the user's own choice afterwards stays
        // The flag is now set, so this run leaves the user's 2.0 alone.
        AppPreferences.MigrateSafetyMarginDefault();
        Assert.Equal(2.0, AppPreferences.DefaultSafetyMarginMm);
    }

    [Fact]
    public void LegacyPrinterSettingsMoveToTheNewIdUnlessItHasItsOwn()
    {
        // Fresh GUIDs keep the profile keys unique, because the preferences file outlives each
        // test run.
        string legacy = Guid.NewGuid().ToString(), fresh = Guid.NewGuid().ToString(), owned = Guid.NewGuid().ToString();
        AppPreferences.SetPrinterProfile(legacy, new PrinterProfile { KissPressureModifier = 3 });
        AppPreferences.SetPrinterProfile(owned, new PrinterProfile { KissPressureModifier = 7 });

        // The legacy value 3 moves to the new id, and the flat key
        // printerProfile.{id}.KissPressureModifier for the legacy id is removed.
        AppPreferences.AdoptLegacyPrinterSettings(legacy, fresh);
        Assert.Equal(3, AppPreferences.GetPrinterProfile(fresh).KissPressureModifier);
        Assert.Null(AppPreferences.TryGetDouble($"printerProfile.{legacy}.KissPressureModifier"));

        AppPreferences.SetPrinterProfile(legacy, new PrinterProfile { KissPressureModifier = 3 });
        // The target already has its own profile (7), so adoption leaves it unchanged.
        AppPreferences.AdoptLegacyPrinterSettings(legacy, owned);
        Assert.Equal(7, AppPreferences.GetPrinterProfile(owned).KissPressureModifier);
    }
}
