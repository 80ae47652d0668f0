/*
 * Tests AppState, the document and print model: library groups, sheet placements and selection,
 * dirty tracking, the print-job lifecycle with its queue store and history log, cut-layer switches
 * that wait on confirmation callbacks, inspector fields and peel tabs. A second class checks the
 * licence status and banner against the shared static licence store. Sheet sizes and margins are
 * passed in DIP, at 96 per inch, while sticker sizes are in millimetres. The print tests point the
 * static DirectoryOverride of PrintQueueStore and PrintHistoryLog at a temporary folder and reset
 * both in finally, so later tests use the default locations again.
 */
using System.Text.Json;
using BriroLia.Device;
using BriroLia.Models;
using Microsoft.UI.Xaml;

namespace BriroLia.Tests;

// One collection: the print tests point the queue store and the history log at a folder of their
// own, and those settings are static.
[Collection("AppState")]
public class AppStateTests
{
    /// <summary>
    /// A minimal sticker. The file path follows the name, and the size defaults to 38 x 38 mm.
    /// </summary>
    private static StickerItem Sticker(string name, double widthMm = 38, double heightMm = 38) =>
        new() { Name = name, FilePath = $"/art/{name}.png", WidthMm = widthMm, HeightMm = heightMm };

    /// <summary>
    /// Builds a cut layer whose Path holds the given number of empty subpaths. For contours = 2 the
    /// path is {"subpaths":[[],[]]}. Only the count matters here, for choosing a peel-tab layer.
    /// </summary>
    private static CutLayerDto Layer(bool perf, int contours = 1) => new()
    {
        PerfCut = perf,
        Path = JsonDocument.Parse($"{{\"subpaths\":[{string.Join(",", Enumerable.Repeat("[]", contours))}]}}").RootElement,
    };

    [Fact]
    public void AddedStickersGoToTheirGroupsAndPlacementsAreSelected()
    {
        var state = new AppState();
        var star = Sticker("star");
        var moon = Sticker("moon");
        // star goes to a user group named "Shapes". moon, added with no group, lands in the
        // imported-files group.
        state.AddSticker(star, "Shapes", StickerGroupRole.User);
        state.AddSticker(moon);

        Assert.Equal(new[] { star, moon }, state.Stickers);
        Assert.Equal(2, state.LibraryStickerCount);
        Assert.Contains(star, state.LibraryGroups.Single(g => g.Name == "Shapes").Stickers);
        Assert.Contains(moon, state.LibraryGroups.Single(g => g.Role == StickerGroupRole.ImportedFiles).Stickers);

        // A 4 x 7 in sheet (384 x 672 DIP) with a 10 DIP margin.
        var first = state.AddPlacement(star, 384, 672, 10)!;
        // The second placement sits at the sheet's centre point, (384/2, 672/2) = (192, 336).
        var second = state.AddPlacement(moon, 384, 672, 10)!;
        Assert.Equal((192, 336), (second.X, second.Y));
        // Adding a placement selects only that placement and makes its sticker the active one,
        // which is why the first placement is no longer selected.
        Assert.Same(second, state.SelectedPlacement);
        Assert.Same(moon, state.ActiveSticker);
        Assert.False(state.IsPlacementSelected(first.Id));

        // An additive select keeps the second placement selected as well, giving a count of 2.
        state.SelectPlacement(first, additive: true);
        Assert.Equal(2, state.SelectionCount);
        Assert.True(state.IsPlacementSelected(second.Id));

        // Both selected placements are removed, so nothing is left to select.
        state.RemoveSelectedPlacement();
        Assert.Empty(state.Placements);
        Assert.Null(state.SelectedPlacement);
    }

    [Fact]
    public void APlacementIsShrunkToTheRoomInsideTheMarginOrRefusedWithoutRoom()
    {
        var state = new AppState();
        var banner = Sticker("banner", widthMm: 200, heightMm: 50);

        // With no margin, the width room is 384 DIP = 4 in = 101.6 mm. The scale is 101.6 / 200 =
        // 0.508, so the height is 50 × 0.508 = 25.4 mm, and that fits the 177.8 mm sheet height.
        var placed = state.AddPlacement(banner, 384, 672, 0)!;
        Assert.Equal(101.6, placed.WidthMm, 6);   // 384 DIP = 4 in
        Assert.Equal(25.4, placed.HeightMm, 6);   // aspect kept

        // A 192 DIP margin on each side of a 384 DIP sheet leaves no width, so the placement is
        // refused and nothing is added.
        Assert.Null(state.AddPlacement(banner, 384, 672, 192));
        Assert.Single(state.Placements);
    }

    [Fact]
    public void ADocumentIsDirtyAfterAnEditAndCleanAfterMarkClean()
    {
        var state = new AppState();
        // MarkClean sets the baseline. Writing back the same value leaves the document clean, so
        // dirtiness depends on a changed value, not on the assignment.
        state.MarkClean();
        var changed = new List<string?>();
        state.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        state.CutMarginMm = state.CutMarginMm;
        Assert.False(state.DocumentDirty);

        state.CutMarginMm = 2.5;
        Assert.True(state.DocumentDirty);
        Assert.Contains(nameof(AppState.DocumentDirty), changed);

        // MarkClean also clears a DocumentModified flag that was set directly.
        state.DocumentModified = true;
        state.MarkClean();
        Assert.False(state.DocumentDirty);
        Assert.False(state.DocumentModified);

        // A placement added straight to the collection dirties the document, so changes to the
        // collection are tracked too.
        state.Placements.Add(new PlacementItem { StickerId = Guid.NewGuid(), Name = "p", FilePath = "/art/p.png" });
        Assert.True(state.DocumentDirty);
    }

    [Fact]
    public void APrintJobIsQueuedFinishedLoggedAndRemoved()
    {
        string dir = Directory.CreateTempSubdirectory("brirolia-queue").FullName;
        PrintQueueStore.DirectoryOverride = Path.Combine(dir, "PrintQueue");
        PrintHistoryLog.DirectoryOverride = dir;
        try
        {
            // The copy count and display name are taken into the job when it is begun.
            var state = new AppState { PrintCopies = 2, DocumentDisplayName = "Party" };
            var star = Sticker("star");
            state.AddSticker(star);
            state.AddPlacement(star, 384, 672, 10);

            // The job starts as "Queued" with 2 copies, the name "Party" and a sticker count of 1,
            // the one placement.
            var job = state.BeginPrintJob(new PrintTarget("usb-1", "Desk printer", "usb", "SN1"));
            Assert.Same(job, state.PrintQueue.Single());
            Assert.Equal(("Queued", 2, "Party", 1), (job.Status, job.Copies, job.DocumentName, job.StickerCount));

            // The payload and SavePrintJob persist the job, so the queue store has an entry that
            // later updates and the removal act on.
            job.SetPayload(new byte[] { 1, 2, 3 }, null!);
            state.SavePrintJob(job);
            // Showing the job makes its updates drive JobPhase and JobProgress.
            state.ShowPrintJob(job);
            job.Status = "Running";
            state.UpdatePrintJob(job, "Print", 0.5, "Printing sheet 1");
            Assert.Equal(("Print", 0.5), (state.JobPhase, state.JobProgress));

            // Finishing with "Done" sets the progress to 1.0, the phase to "done", and adds "[OK]
            // Complete" to the job log.
            state.FinishPrintJob(job, "Done", "Complete");
            Assert.Equal(("Done", 1.0, "done"), (job.Status, job.Progress, state.JobPhase));
            Assert.Contains("[OK] Complete", state.JobLogText);
            string history = File.ReadAllLines(PrintHistoryLog.LogPath).Last();
            // The slice skips the first 20 characters of the history line. The tab-separated
            // fields that follow are the phase, document, printer name, serial, the transport as
            // "USB", the sticker count of 1 and 2 copies.
            Assert.StartsWith("done\tParty\tDesk printer\tSN1\tUSB\t1\t2\t", history[20..]);
            var stored = PrintQueueStore.LoadAll().Single();
            // The stored copy carries the final status and text.
            Assert.Equal((job.Id, "Done", "Complete"), (stored.Id, stored.Status, stored.StatusText));

            // Removal empties the queue, hides the visible job and deletes the stored entry.
            state.RemovePrintJob(job);
            Assert.Empty(state.PrintQueue);
            Assert.Null(state.VisiblePrintJob);
            Assert.Empty(PrintQueueStore.LoadAll());
        }
        finally
        {
            PrintQueueStore.DirectoryOverride = null;
            PrintHistoryLog.DirectoryOverride = null;
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void TheProgressViewShowsTheRunningViewUntilItsJobEndsThenTheDoneView()
    {
        string dir = Directory.CreateTempSubdirectory("brirolia-queue").FullName;
        PrintQueueStore.DirectoryOverride = dir;
        PrintHistoryLog.DirectoryOverride = dir;
        try
        {
            var state = new AppState();
            var job = state.BeginPrintJob(new PrintTarget("ble-1", "Printer", "ble", null));
            // A queued job alone does not show the progress view; ShowPrintJob does.
            Assert.Equal(Visibility.Collapsed, state.ProgressVisibility);
            var changed = new List<string?>();
            state.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            state.ShowPrintJob(job);
            // At phase "upload" and 0.25, the running view shows "UPLOADING" and "25%".
            state.UpdatePrintJob(job, "upload", 0.25, "Uploading...");
            Assert.Equal((Visibility.Visible, Visibility.Visible, Visibility.Collapsed),
                (state.ProgressVisibility, state.ProgressActiveVisibility, state.ProgressDoneVisibility));
            Assert.Equal(("UPLOADING", "25%", "Uploading..."), (state.JobPhaseHero, state.JobPercentText, state.JobStatusDisplay));

            // Cleared so that the checks below see only the notifications raised by
            // FinishPrintJob.
            changed.Clear();
            // An "Error" finish switches to the done view with "Print failed" and the given text
            // as the detail.
            state.FinishPrintJob(job, "Error", "Paper jam");
            Assert.Equal((Visibility.Collapsed, Visibility.Visible), (state.ProgressActiveVisibility, state.ProgressDoneVisibility));
            Assert.Equal(("Print failed", "Paper jam"), (state.CompletionMessage, state.CompletionDetail));
            Assert.Contains(nameof(AppState.ProgressDoneVisibility), changed);
            Assert.Contains(nameof(AppState.CompletionMessage), changed);
        }
        finally
        {
            PrintQueueStore.DirectoryOverride = null;
            PrintHistoryLog.DirectoryOverride = null;
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void ClearingFinishedJobsKeepsTheActiveOnes()
    {
        string dir = Directory.CreateTempSubdirectory("brirolia-queue").FullName;
        PrintQueueStore.DirectoryOverride = dir;
        PrintHistoryLog.DirectoryOverride = dir;
        try
        {
            var state = new AppState();
            var target = new PrintTarget("ble-1", "Printer", "ble", null);
            var done = state.BeginPrintJob(target);
            var canceled = state.BeginPrintJob(target);
            var waiting = state.BeginPrintJob(target);
            state.FinishPrintJob(done, "Done", "Complete");
            state.FinishPrintJob(canceled, "Canceled", "Print job canceled");

            // The "Done" and "Canceled" jobs go, and the still-queued job stays.
            state.ClearFinishedPrintJobs();

            Assert.Same(waiting, state.PrintQueue.Single());
        }
        finally
        {
            PrintQueueStore.DirectoryOverride = null;
            PrintHistoryLog.DirectoryOverride = null;
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void ADieCutWaitsForTheWindowsConfirmation()
    {
        var layer = Layer(perf: true);
        var state = new AppState { SelectedCutLayer = layer };
        Action? accept = null;
        // The handler receives the action that applies the change as its first argument; the
        // second argument is ignored here.
        state.ConfirmDieCutChange = (yes, _) => accept = yes;

        // Setting the switch alone changes nothing until the confirmation runs.
        state.SelectedCutLayerDieCut = true;
        Assert.False(layer.DieCut);

        // Accepting sets DieCut, clears PerfCut, since a layer is one or the other, and marks the
        // document dirty.
        accept!();
        Assert.True(layer.DieCut);
        Assert.False(layer.PerfCut);
        Assert.True(state.DocumentDirty);
    }

    [Fact]
    public void PerforationAsksTheWindowsKnifePressureWarningWhoseRevertRestoresTheKissCut()
    {
        var layer = Layer(perf: false);
        var state = new AppState { SelectedCutLayer = layer };
        Action? revert = null;
        // Unlike the die cut, the perforation applies at once, and the handler receives an action
        // that undoes it.
        state.ConfirmKnifePressureChange = undo => revert = undo;

        state.SelectedCutLayerPerfCut = true;
        Assert.True(layer.PerfCut);

        // Reverting returns the layer to a kiss cut, neither perforated nor die cut, and the
        // switch reads false.
        revert!();
        Assert.False(layer.PerfCut);
        Assert.False(layer.DieCut);
        Assert.False(state.SelectedCutLayerPerfCut);
    }

    [Fact]
    public void SelectingAnotherPlacementListsItsLayersAndThePerforationSwitchChangesItsLayer()
    {
        var state = new AppState();
        var star = Sticker("star");
        var moon = Sticker("moon");
        star.CutLayers.Add(Layer(perf: false));
        moon.CutLayers.Add(Layer(perf: false));
        state.AddSticker(star);
        state.AddSticker(moon);
        var first = state.AddPlacement(star, 384, 672, 10)!;
        var second = state.AddPlacement(moon, 384, 672, 10)!;
        state.SelectPlacement(first);
        // SelectedSticker is left on star, so the next selection must replace it with moon's
        // layers.
        state.SelectedSticker = star; // as a layer command on the first placement leaves it

        state.SelectPlacement(second);

        Assert.Equal(moon.CutLayers, state.SelectedCutLayers);
        Assert.Same(moon.CutLayers[0], state.SelectedCutLayer);
        // The switch acts on moon's layer only, and star's layer stays unperforated.
        state.SelectedCutLayerPerfCut = true;
        Assert.True(moon.CutLayers[0].PerfCut);
        Assert.False(star.CutLayers[0].PerfCut);
    }

    [Fact]
    public void TheInspectorsPositionScaleAndStrokeFieldsEditTheSelection()
    {
        var state = new AppState();
        var star = Sticker("star", widthMm: 40, heightMm: 20);
        state.AddSticker(star);
        var placement = state.AddPlacement(star, 384, 672, 10)!;
        var undoSteps = new List<string>();
        // Each border edit raises StickerBorderEditing with the property's name, for one undo
        // step.
        state.StickerBorderEditing += undoSteps.Add;

        state.SelectedPositionXInches = 1.5;
        state.SelectedPositionYInches = 2;
        // 1.5 in × 96 = 144 DIP, and 2 in × 96 = 192 DIP.
        Assert.Equal((144, 192), (placement.X, placement.Y)); // DIP, 96 per inch
        // The 40 × 20 mm sticker fits inside the margin, so it is placed at 100 %.
        Assert.Equal(100, state.SelectedScalePercent, 6);

        // 50 % halves 40 × 20 mm to 20 × 10 mm.
        state.SelectedScalePercent = 50;
        Assert.Equal((20, 10), (placement.WidthMm, placement.HeightMm));

        state.SelectedStickerBorderPixels = 96; // one inch as drawn
        // 96 pixels equal one inch, 25.4 mm. The single event name shows that one undo step was
        // recorded.
        Assert.Equal(25.4, star.BorderWidthMm, 6);
        Assert.Equal([nameof(AppState.SelectedStickerBorderPixels)], undoSteps);
        Assert.True(state.DocumentDirty);
    }

    [Fact]
    public void APeelTabSitsOnItsLinkedLayerElseOnTheFirstSingleContourPerforation()
    {
        var kiss = Layer(perf: false);
        var twoContours = Layer(perf: true, contours: 2);
        var perforated = Layer(perf: true);
        var placement = new PlacementItem { StickerId = Guid.NewGuid(), Name = "p", FilePath = "/art/p.png" };
        placement.CutLayers.AddRange(new[] { kiss, twoContours, perforated });

        // With no linked tab, the kiss layer is skipped as not perforated and the two-contour
        // perforation as not single-contour, leaving the last layer.
        Assert.Equal(perforated.Id, AppState.PeelTabTargetLayerId(placement));

        placement.PeelTabEnabled = true;
        placement.PeelTabLayerId = kiss.Id;
        // An enabled tab linked to a layer uses that layer even when the layer is a kiss cut.
        Assert.Equal(kiss.Id, AppState.PeelTabTargetLayerId(placement));

        var state = new AppState();
        state.Placements.Add(placement);
        // Deleting the linked layer turns the tab off, so the target falls back to the first
        // single-contour perforation.
        state.ClearPeelTabsOwnedByDeletedLayer(kiss.Id);
        Assert.False(placement.PeelTabEnabled);
        Assert.Equal(perforated.Id, AppState.PeelTabTargetLayerId(placement));
    }

    [Fact]
    public void TheInspectorsPeelTabSwitchPutsATabInTheSheetCut()
    {
        // One closed subpath of four points.
        var square = JsonDocument.Parse("""{"subpaths":[{"n":[{"p":{"x":0.1,"y":0.1}},{"p":{"x":0.9,"y":0.1}},{"p":{"x":0.9,"y":0.9}},{"p":{"x":0.1,"y":0.9}}],"c":true}]}""").RootElement;
        var placement = new PlacementItem { StickerId = Guid.NewGuid(), Name = "p", FilePath = "/art/p.png", WidthMm = 50, HeightMm = 30, X = 150, Y = 150 };
        placement.CutLayers.Add(new CutLayerDto { Name = "Perf", PerfCut = true, Path = square });
        var state = new AppState();
        state.Placements.Add(placement);
        state.SelectedPlacement = placement;
        // Counts the path elements in the sheet's cut SVG: splitting on "<path" gives one more
        // piece than there are matches.
        int Paths() => CutSvgBuilder.Build(state.Placements, 384, 672, 0).Split("<path").Length - 1;
        Assert.Equal(1, Paths());

        // Turning the switch on for the selected placement enables the tab and creates its
        // PeelTab.
        state.SelectedPeelTabEnabled = true;

        Assert.True(placement.PeelTabEnabled);
        Assert.NotNull(placement.PeelTab);
        Assert.Equal(2, Paths()); // the tabbed perforation and the kiss chord that lifts the tab
    }
}

/// <summary>The licence store is static and shared with the licensing tests, so this runs in their collection.</summary>
[Collection("LicenseStore")]
public class AppStateLicenceTests
{
    [Fact]
    public void AFreshStoreReportsATrialThatAllowsPrinting()
    {
        // Deleting every store key makes the store look like a first launch.
        foreach (var key in Enum.GetValues<BriroLia.NativeCore.StoreKey>()) BriroLia.NativeCore.LicenseStore.Delete(key);
        var state = new AppState();

        state.RefreshLicenseStatus();

        Assert.Equal("trial", state.LicenseStatus);
        Assert.True(state.LicenseAllowsPrinting);
    }

    [Fact]
    public void TheLicenceBannerTellsOfTheTrialDaysTheDailyPrintsOrARefusedLicence()
    {
        foreach (var key in Enum.GetValues<BriroLia.NativeCore.StoreKey>()) BriroLia.NativeCore.LicenseStore.Delete(key);
        var state = new AppState();

        state.RefreshLicenseStatus();
        Assert.Equal(Visibility.Visible, state.LicenseBannerVisibility);
        // A fresh store is on the seven-day trial.
        Assert.Equal("Trial: 7 days of unlimited printing left", state.LicenseBannerMessage);

        // A first launch eight days ago puts the store past the trial, onto the daily free prints.
        BriroLia.NativeCore.LicenseStore.Write(BriroLia.NativeCore.StoreKey.FirstLaunch,
            DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
        state.RefreshLicenseStatus();
        Assert.Equal("3 of 3 free prints left today", state.LicenseBannerMessage);

        // A stored licence whose token does not verify is refused.
        BriroLia.NativeCore.LicenseStore.Write(BriroLia.NativeCore.StoreKey.LicenseEmail, "user@example.com");
        BriroLia.NativeCore.LicenseStore.Write(BriroLia.NativeCore.StoreKey.LicenseToken, "not-a-token");
        state.RefreshLicenseStatus();
        // A token that fails to verify is reported as "expired", with its own banner.
        Assert.Equal("expired", state.LicenseStatus);
        Assert.Equal(Visibility.Visible, state.LicenseBannerVisibility);
        Assert.Equal("Your license is no longer active. Re-enter your key to restore access.", state.LicenseBannerMessage);
        // Clears the store again so that other tests in the collection start fresh.
        foreach (var key in Enum.GetValues<BriroLia.NativeCore.StoreKey>()) BriroLia.NativeCore.LicenseStore.Delete(key);
    }
}
