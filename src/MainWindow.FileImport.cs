using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Xml.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Microsoft.UI;
using Windows.Graphics.Imaging;
using BriroLia.Models;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Search;
using WinRT.Interop;
using Windows.System.Threading;
using Windows.UI.Text;
using WinUI = Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.NativeCore;
using BriroLia.Views;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    private bool _adaptiveBarsPending;
    private DispatcherTimer? _autoSaveTimer;
    private bool _autoSaveInProgress;
    // Set once a close has been confirmed, so the closing handler lets the next Close through.
    private bool _forceClose;
    private bool _closed;
    // Library file writes and dropped-path import batches each run one at a time.
    private readonly SemaphoreSlim _ioGate = new(1, 1);
    private readonly SemaphoreSlim _navigationGate = new(1, 1);
    private StickerItem? lastClickedLibrarySticker;
    private DateTimeOffset lastLibraryStickerClickTime;
    // The group being dragged to a new position in the library, if any.
    private StickerGroupItem? reorderingGroup;
    // Folders with at least this many files show the post-build progress.
    private const int AutoPostBuildThreshold = 20;

    // ── Luminance of content under bars ──────────────────────
    private void ScheduleAdaptiveBars()
    {
        // Coalesce: repeated requests paint once on the next dispatcher pass.
        if (_adaptiveBarsPending) { return; }
        _adaptiveBarsPending = true;
        bool enqueued = dispatcher.TryEnqueue(() =>
        {
            // The flag is cleared before painting, so a request raised during the update schedules
            // a fresh pass instead of being lost.
            _adaptiveBarsPending = false;
            try { UpdateAdaptiveBars(); }
            catch (Exception ex) { Diag($"[adaptive-bars] {ex}"); }
        });
        // When the dispatcher refuses the work item, the pending flag is cleared again; otherwise
        // every later request would be swallowed by the coalescing check and the bars would never
        // repaint.
        if (!enqueued) { _adaptiveBarsPending = false; }
    }

    /// <summary>Adaptive toolbar glass: each bar's opacity follows the area-weighted
    /// luminance of the content behind it. Brushes are only re-assigned when a colour
    /// actually changes.</summary>
    private void UpdateAdaptiveBars()
    {
        // Nothing is measured until the glass brushes exist and the canvas has been laid out with
        // a width.
        if (_topBarGlass is null || _zoomBarGlass is null || CanvasHost is null || CanvasHost.ActualWidth <= 0)
        {
            return;
        }

        bool isDark = (Content as FrameworkElement)?.ActualTheme == ElementTheme.Dark;
        UpdateBarGlass(TopToolbarBar, _topBarGlass, isDark);
        UpdateBarGlass(ZoomToolbarBar, _zoomBarGlass, isDark);
    }

    private void UpdateBarGlass(FrameworkElement bar, SolidColorBrush glass, bool isDark)
    {
        // A bar that has not been laid out yet has no meaningful rect to sample.
        if (bar is null || bar.ActualWidth <= 0)
        {
            return;
        }

        // Bar bounds in CanvasHost coords (scale-correct under the app zoom).
        Point origin;
        try
        {
            // If the transform fails, the bar keeps its current colour for this pass.
            origin = bar.TransformToVisual(CanvasHost).TransformPoint(new Point(0, 0));
        }
        catch
        {
            return;
        }

        var barRect = new Rect(origin.X, origin.Y, bar.ActualWidth, bar.ActualHeight);
        double content = ContentLuminanceBehind(barRect, isDark);
        byte baseR = isDark ? (byte)22 : (byte)255; // dark base / white base
        byte baseG = isDark ? (byte)22 : (byte)255;
        byte baseB = isDark ? (byte)30 : (byte)255;
        // The more the surrounding content contrasts with the glass base, the more
        // opaque the bar needs to be to keep its own colour readable.
        double contrast = System.Math.Clamp(isDark ? content : 1 - content, 0, 1);
        // Alpha runs from 154 at zero contrast to 242 at full contrast. For example, contrast 0.5
        // gives 154 + 44 = 198.
        var color = Windows.UI.Color.FromArgb(
            (byte)System.Math.Round(154 + 88 * contrast),
            baseR,
            baseG,
            baseB);
        // The brush is written only when the colour differs, so repeated passes with the same
        // result do not trigger redundant brush updates.
        if (glass.Color != color)
        {
            glass.Color = color;
        }
    }

    /// <summary>Area-weighted backdrop luminance behind a bar rect (0 = black backdrop,
    /// 1 = white backdrop). The part over the sheet uses the page background; the rest
    /// uses a fixed value for the current theme.</summary>
    private double ContentLuminanceBehind(Rect bar, bool isDark)
    {
        // Whole sheet in CanvasHost coords: sheet origin = (panX, panY).
        double sheetW = ViewSheetWidth * zoom;
        double sheetH = ViewSheetHeight * zoom;
        // Negative sizes are floored at zero so the Rect constructor receives a valid width and
        // height.
        var sheet = new Rect(panX, panY, System.Math.Max(0, sheetW), System.Math.Max(0, sheetH));

        double barArea = bar.Width * bar.Height;
        // A bar with zero area counts as entirely off-sheet, which avoids dividing by zero.
        double sheetFrac = barArea > 0 ? RectIntersectArea(bar, sheet) / barArea : 0;

        double sheetLum;
        if (!State.ShowSheetBackground)
        {
            // Checkerboard sheet = transparent preview → pure white for the measure.
            sheetLum = 1.0;
        }
        else if (!string.IsNullOrWhiteSpace(State.SheetBackgroundImagePath))
        {
            // Page artwork sits unpredictably behind the bars; treat the visible page
            // as neutral mid-to-bright artwork (0.72 keeps the toolbar glass readable).
            sheetLum = 0.72;
        }
        else
        {
            // Sheet with a flat background colour → sample the actual colour.
            sheetLum = ColorLuminance(ParseColor(State.SheetBackgroundColor));
        }

        // The area outside the sheet uses a fixed luminance per theme.
        double offLum = isDark ? 0.09 : 0.92;

        // The result is a blend weighted by how much of the bar lies over the sheet. For example,
        // a quarter of the bar over a white sheet in the light theme gives 0.25 * 1.0 + 0.75 *
        // 0.92 = 0.94.
        return sheetFrac * sheetLum + (1 - sheetFrac) * offLum;
    }

    private static double RectIntersectArea(Rect a, Rect b)
    {
        double left = System.Math.Max(a.Left, b.Left);
        double top = System.Math.Max(a.Top, b.Top);
        double right = System.Math.Min(a.Right, b.Right);
        double bottom = System.Math.Min(a.Bottom, b.Bottom);
        double w = right - left, h = bottom - top;
        // When the rectangles do not overlap, w or h is zero or negative, and the area is reported
        // as 0 rather than as a negative or spurious product.
        return (w > 0 && h > 0) ? w * h : 0;
    }

    private static double ColorLuminance(Windows.UI.Color c)
        => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    private void StartAutoSaveTimer()
    {
        _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _autoSaveTimer.Tick += async (_, _) => await AutoSaveTickAsync();
        _autoSaveTimer.Start();
    }

    private async Task AutoSaveTickAsync()
    {
        // The timer keeps ticking every three seconds during a slow write, so any tick that
        // arrives while a save is running is skipped.
        if (_autoSaveInProgress) { return; }
        if (!AppPreferences.AutoSave) { return; }
        if (_currentSessionFile is null) { return; }
        if (!State.DocumentDirty) { return; }

        _autoSaveInProgress = true;
        try
        {
            await WriteSessionAsync(_currentSessionFile);
            // The document is marked clean only after the write succeeds. A failed write leaves it
            // dirty, so the next tick tries again.
            State.MarkClean();
        }
        catch
        {
            // Auto-save is fire-and-forget — silently drop the error so the user's editing flow isn't interrupted.
        }
        finally
        {
            // The flag is reset in finally so that one failed save cannot block every later
            // auto-save.
            _autoSaveInProgress = false;
        }
    }

    private async void MainWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_forceClose) return;
        // The prompt appears only when there are unsaved or modified changes; otherwise the close
        // goes ahead untouched.
        if (!State.DocumentDirty && !State.DocumentModified) return;
        // The close is cancelled before the first await. Because the handler is async void, the
        // event arguments are read as soon as it yields.
        args.Cancel = true;
        if (await ConfirmDiscardAsync())
        {
            // On the second Close call, this flag lets the closing handler return at once without
            // asking again.
            _forceClose = true;
            Close();
        }
    }

    private async void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        _windowPlacementSaveTimer?.Stop();
        SaveWindowPlacement();
        systemUiSettings.ColorValuesChanged -= SystemUiSettings_ColorValuesChanged;
        ReleaseWindowIcons();
        SavePendingPathEdits();
        CleanupSessionBackgroundCache();
        _manualWindow?.Close();
        _manualWindow = null;
        _settingsWindow?.Close();
        _settingsWindow = null;
        // The closed flag is set before print jobs are cancelled and the device pipeline is torn
        // down.
        _closed = true;
        // The loop iterates a copy of the values rather than the live collection while cancelling
        // each pending print job.
        foreach (var cancellation in _printJobCancellations.Values.ToList())
        {
            cancellation.Cancel();
        }
        // Tear down the device pipeline explicitly before the app exits.
        try { await deviceManager.DisposeAsync(); }
        finally { Microsoft.UI.Xaml.Application.Current.Exit(); }
    }

    private async Task<IReadOnlyList<StorageFile>> PickImageFilesAsync()
    {
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        foreach (var ext in ImportExtensions) picker.FileTypeFilter.Add(ext);
        return await picker.PickMultipleFilesAsync();
    }

    private async void ImportImages_Click(object sender, RoutedEventArgs e)
    {
        if (await PickImageFilesAsync() is not { Count: > 0 } files) return;
        var requests = files.Select(file => new ImportRequest(file, State.SelectedLibraryGroup?.Name, StickerGroupRole.User)).ToList();
        await ImportFilesAsync(requests);
        SaveAutoLibrary();
    }

    private async void ImportFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            FolderPicker folderPicker = new FolderPicker();
            InitializeWithWindow.Initialize(folderPicker, WindowNative.GetWindowHandle(this));
            folderPicker.FileTypeFilter.Add("*");
            if ((await folderPicker.PickSingleFolderAsync()) is not { } folder) return;
            await ImportFolderPathAsync(folder.Path, State.SelectedLibraryGroup?.Name);
            // The library is saved after a picker import.
            SaveAutoLibrary();
        }
        catch (Exception ex)
        {
            Diag($"[ui] ImportFolder_Click failed: {ex}");
            await ShowMessageAsync("Import folder failed", ex.Message);
        }
    }

    private void Import_DragOver(object sender, DragEventArgs e)
    {
        if (State.LayoutLocked)
        {
            e.AcceptedOperation = DataPackageOperation.None;
            return;
        }

        // Internal drag from the workspace sticker grid onto the sheet: treat
        // it like a click — request Copy, don't show an import caption.
        if (draggedLibrarySticker is not null)
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = L10n.Text("Library.dragPlaceItem", "Place {item}", ("item", State.VocabStickerLower));
            e.DragUIOverride.IsGlyphVisible = true;
            e.DragUIOverride.IsContentVisible = true;
            return;
        }

        // Workspace sticker-group reorder (no item select): cannot drop on sheet
        // canvas — the grid + LibraryDropBar handles it.
        if (reorderingGroup is not null)
        {
            e.AcceptedOperation = DataPackageOperation.None;
            return;
        }

        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = DataPackageOperation.None;
            return;
        }
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = L10n.Text("Library.dragImportItems", "Import {items}", ("items", State.VocabStickersLower));
        e.DragUIOverride.IsGlyphVisible = true;
        e.DragUIOverride.IsContentVisible = true;
    }

    private async void Import_Drop(object sender, DragEventArgs e)
    {
        if (State.LayoutLocked)
        {
            return;
        }

        // Library → sheet drag: place at pointer position.
        if (draggedLibrarySticker is not null)
        {
            var sticker = draggedLibrarySticker;
            // The drag state is cleared before placing, so a later external file drop is not
            // mistaken for a library drag.
            draggedLibrarySticker = null;
            // SheetView is never moved or scaled; pan and zoom are applied when the canvas is drawn.
            // The pointer in CanvasHost is therefore mapped back to the sheet (pan, zoom and the
            // landscape mapping removed).
            Point sheetDip = ScreenToWorld(e.GetPosition(CanvasHost));
            PlaceStickerOnSheet(sticker, sheetDip);
            return;
        }

        if ((!e.DataView.Contains(StandardDataFormats.StorageItems))) { return; }
        // The deferral keeps the drop alive across the awaits below. It is completed in finally
        // even when the import is declined or fails.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            var paths = items.OfType<StorageFile>().Select(file => file.Path).ToList();
            paths.AddRange(items.OfType<StorageFolder>().Select(folder => folder.Path));
            // The confirmation dialog is reached here only when the dropped item count exceeds the
            // limit.
            if (paths.Count > AppPreferences.MaxDroppedImportItems && !await ConfirmLargeImportAsync(paths)) { return; }

            // The navigation gate serialises this batch with other work holding the same gate, so
            // the dropped paths are imported one after another.
            await _navigationGate.WaitAsync();
            try
            {
                foreach (var path in paths)
                {
                    // Package files are checked before folders, so a .fenralin or .stixlib path is
                    // always imported as a package.
                    if (IsPackageImport(path)) { await ImportFilePathAsync(path, null); continue; }
                    if (Directory.Exists(path)) { await ImportFolderPathAsync(path); continue; }
                    await ImportFilePathAsync(path, null);
                }
                SaveAutoLibrary();
            }
            finally { _navigationGate.Release(); }
        }
        finally { deferral.Complete(); }
    }

    private static bool IsPackageImport(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".fenralin" or ".stixlib";

    private async Task<List<StickerItem?>> ImportFilesAsync(IReadOnlyList<ImportRequest> requests)
    {
        bool traceCutPath = !AppPreferences.DisableCutLinesOnImport;

        // Build every non-package sticker (decode + native trace) in the background
        // up-front, with a bounded fan-out so large mixed imports don't
        // oversubscribe the CPU.
        using var gate = new SemaphoreSlim(4);
        // Non-package builds all start immediately, but at most four run CreateStickerAsync at
        // once. Packages return null without taking the gate.
        var builds = requests.Select(async request =>
        {
            if (IsPackageImport(request.File.Path)) { return null; }
            await gate.WaitAsync();
            try { return await CreateStickerAsync(request.File, null, null, null, null, traceCutPath, true); }
            finally { gate.Release(); }
        }).ToList();

        var results = new List<StickerItem?>(requests.Count);
        // Results are gathered in request order, so the result at index i always belongs to
        // request i.
        for (int i = 0; i < requests.Count; i++)
        {
            var request = requests[i];
            try
            {
                StickerItem? replacement;
                if (IsPackageImport(request.File.Path))
                {
                    // .fenralin/.stixlib keep the synchronous path: they may import several
                    // items or load a whole library rather than a single sticker.
                    replacement = await ImportFileAsync(request.File, request.Group, request.Role);
                }
                else
                {
                    // The decode+trace has been running in the background since the drop
                    // was accepted. Await it here and feed it through the dedup/registration
                    // logic.
                    var built = await builds[i];
                    // Awaiting here also surfaces a build exception, which the catch below turns
                    // into a null entry.
                    replacement = AddStickerDeduped(built, request.Group, request.Role);
                }
                results.Add(replacement);
            }
            catch (Exception ex)
            {
                Diag("[import] " + request.File.Path + ": " + ex.Message);
                // A failed request still adds a null entry, which keeps results aligned with
                // requests.
                results.Add(null);
            }
        }
        return results;
    }

    private async Task ImportFolderPathAsync(string folderPath, string? groupOverride = null)
    {
        State.IsImportInProgress = true;
        State.IsLibraryOperationInProgress = true;
        State.ImportCurrentItem = "";
        State.ImportProgress = 0;

        try
        {
            State.IsPostBuildInProgress = false;
            bool traceCutPath = !AppPreferences.DisableCutLinesOnImport;
            // Unless a group is forced, each file's group comes from its subfolder relative to the
            // chosen root (the folder's own name for files directly inside it).
            var groupName = !string.IsNullOrEmpty(groupOverride) ? groupOverride : null;
            Diag($"[folder] start scan {folderPath}");
            var folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
            var options = new QueryOptions(CommonFileQuery.OrderByName, ImportExtensions) { FolderDepth = FolderDepth.Deep };
            var queryResult = folder.CreateFileQueryWithOptions(options);
            var files = await queryResult.GetFilesAsync();
            var total = files.Count;
            // An empty folder skips the confirmation and simply finishes with nothing imported.
            if (total > 0 && !await ConfirmLargeImportAsync([.. files.Select(file => file.Path)])) { return; }
            bool postBuildActive = total >= AutoPostBuildThreshold;
            Diag($"[folder] scan done: {total} files in '{folderPath}' (deep)");
            // Post-build progress is shown only for large folders, and only when cut lines are
            // being traced.
            State.IsPostBuildInProgress = postBuildActive && traceCutPath;

            int folderIndex = 0;
            foreach (var file in files)
            {
                State.ImportCurrentItem = file.Name;
                // Progress is a percentage of files finished. For example, 3 of 12 gives 25.
                State.ImportProgress = total > 0 ? (double)folderIndex / total * 100 : 0;

                try
                {
                    await ImportFileAsync(file, groupName ?? LibraryGroupName(folderPath, Path.GetDirectoryName(file.Path) ?? folderPath));
                    Diag($"[folder]   [{folderIndex + 1}/{total}] ok {file.Name}");
                }
                catch (Exception fileEx)
                {
                    Diag($"[folder]   [{folderIndex + 1}/{total}] FAILED {file.Name}: {fileEx.GetBaseException().Message}");
                    // One bad file is recorded as a warning and the loop moves on to the rest of
                    // the folder.
                    State.AddImportWarning($"{file.Name}: {fileEx.Message}");
                }

                folderIndex++;
                State.ImportProgress = total > 0 ? (double)folderIndex / total * 100 : 0;
            }
            Diag($"[folder] done {folderPath}: imported {folderIndex} files");
        }
        finally
        {
            // The finally block resets the progress state on every exit, including the early
            // return when the user declines a large import.
            State.IsImportInProgress = false;
            State.IsLibraryOperationInProgress = false;
            State.IsPostBuildInProgress = false;
            State.ImportCurrentItem = "Idle";
            State.ImportProgress = 0;
        }
    }

    private async Task<bool> ConfirmLargeImportAsync(IReadOnlyList<string> paths)
    {
        int fileCount = CountFiles(paths);
        // Both limits must hold for the import to go ahead silently. Exceeding either the item
        // count or the file count triggers a prompt.
        if (paths.Count <= AppPreferences.MaxDroppedImportItems && fileCount <= AppPreferences.MaxDroppedImportFiles)
        {
            return true;
        }

        var totalBytes = 0L;
        foreach (var path in paths)
        {
            // A file that can't be read adds nothing to the total, so the size shown can be
            // lower than the real one.
            try { totalBytes += new FileInfo(path).Length; } catch (IOException) { }
        }
        var size = new StringBuilder(32);
        _ = StrFormatByteSizeEx((ulong)totalBytes, 1, size, (uint)size.Capacity);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = T("Library.largeImportTitle", "Large Import"),
            Content = new TextBlock
            {
                Text = L10n.Text("Library.largeImportMessage",
                    "This folder contains {count} image files ({size}). Importing this many files may take a long time and use significant disk space. Consider importing a sub-folder instead.",
                    ("count", paths.Count.ToString("N0", CultureInfo.CurrentCulture)), ("size", size.ToString())),
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = T("Library.importAnyway", "Import Anyway"),
            CloseButtonText = T("Common.cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Files among the paths: a file counts once and a folder counts every file beneath it.
    /// Counting stops once the total passes MaxDroppedImportFiles, which is all the check needs.
    /// </summary>
    private static int CountFiles(IReadOnlyList<string> paths)
    {
        int count = 0;
        foreach (var path in paths)
        {
            if (count > AppPreferences.MaxDroppedImportFiles) break;
            if (File.Exists(path)) { count++; continue; }
            if (!Directory.Exists(path)) continue;
            try
            {
                foreach (var _ in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    if (++count > AppPreferences.MaxDroppedImportFiles) break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return count;
    }

    // Formats a byte count for display ("1.5 GB"), as Explorer does.
    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int StrFormatByteSizeEx(ulong ull, int flags, StringBuilder pszBuf, uint cchBuf);

    /// <summary>
    /// Imports one dropped or opened path into the library. Types the library can't import are
    /// skipped, and a failure is logged as it is for a batch.
    /// </summary>
    private async Task ImportFilePathAsync(string path, string? groupName)
    {
        if (!IsSupportedImport(Path.GetExtension(path))) { return; }
        try
        {
            await ImportFileAsync(await StorageFile.GetFileFromPathAsync(path), groupName);
        }
        catch (Exception ex)
        {
            Diag("[import] " + path + ": " + ex.Message);
        }
    }

    private async Task<StickerItem?> ImportFileAsync(StorageFile file, string? groupName, StickerGroupRole groupRole = StickerGroupRole.User)
    {
        switch (Path.GetExtension(file.Path).ToLowerInvariant())
        {
            case ".fenralin":
                await AddFenralinToLibraryAsync(file, groupName, groupRole);
                // Package imports may add several items, so no single sticker is returned.
                return null;
            case ".stixlib":
                await LoadLibraryPackageAsync(file, replace: false);
                return null;
            default:
                bool traceCutPath = !AppPreferences.DisableCutLinesOnImport;
                var singleSticker = await CreateStickerAsync(file, null, null, null, null, traceCutPath, true);
                return AddStickerDeduped(singleSticker, groupName, groupRole);
        }
    }

    private void AddSelectedToSheet_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedSticker is null) return;
        PlaceStickerOnSheet(State.SelectedSticker);
    }

    private void PlaceSelectedSticker_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedSticker is null) return;
        PlaceStickerOnSheet(State.SelectedSticker);
    }

    private void PlaceStickerOnSheet(StickerItem sticker, Point? point = null)
    {
        if (State.LayoutLocked) { return; }
        PushUndoSnapshot();
        double margin = MmToDip(State.SafetyMarginMm);
        var placement = State.AddPlacement(sticker, SheetView.Width, SheetView.Height, margin);
        // When AddPlacement returns null, nothing is placed, but the undo snapshot above has
        // already been pushed.
        if (placement is null) { return; }
        ApplyDefaultSingleOutlineAsync(sticker);
        // On a landscape canvas the placement starts rotated -90°, before the drop
        // point is clamped, so the clamp below uses the rotated bounds.
        if (State.CanvasLandscape)
        {
            // The rotation is set before the drop clamp so the clamp can use the rotated
            // footprint.
            placement.RotationDegrees = -90;
        }
        if (point is Point dropPoint)
        {
            // On a landscape canvas the -90° rotation swaps the on-sheet width and height.
            double width = MmToDip(State.CanvasLandscape ? placement.HeightMm : placement.WidthMm);
            double height = MmToDip(State.CanvasLandscape ? placement.WidthMm : placement.HeightMm);
            // The Max keeps the upper bound from falling below the lower bound. A sticker wider
            // than the usable area is pinned to the left margin instead of making Clamp throw.
            placement.X = System.Math.Clamp(dropPoint.X, margin + width / 2, System.Math.Max(margin + width / 2, SheetView.Width - margin - width / 2));
            placement.Y = System.Math.Clamp(dropPoint.Y, margin + height / 2, System.Math.Max(margin + height / 2, SheetView.Height - margin - height / 2));
            State.NotifyPlacementEdited();
        }
        RenderPlacements();
        // A placement with exactly one cut layer has that layer selected automatically, and it is
        // marked as not explicitly chosen.
        if (placement.CutLayers.Count == 1)
        {
            State.ImageLayerSelected = false;
            State.SelectedCutLayer = placement.CutLayers[0];
            State.LayerExplicitlySelected = false;
        }
    }

    private async Task<string> WriteGeneratedDesignSvgAsync(string svg)
    {
        // Generated-design assets live in a folder per document.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "DocumentAssets", State.DocumentId.ToString("N"));
        Directory.CreateDirectory(root);
        // A fresh GUID name means repeated shapes never overwrite an earlier asset in the same
        // document folder.
        string path = Path.Combine(root, $"{Guid.NewGuid():N}.svg");
        await File.WriteAllTextAsync(path, svg);
        return path;
    }

    private StickerItem CreateGeneratedDesignSticker(string name, string path, double widthMm, double heightMm, CutLayerDto cutLayer)
    {
        return new StickerItem
        {
            Name = name,
            FilePath = path,
            Thumbnail = new SvgImageSource(new Uri(path)),
            WidthMm = widthMm,
            HeightMm = heightMm,
            PixelWidth = 0, PixelHeight = 0,
            // Generated designs are scalable geometry, not raster artwork.
            SvgPathData = EffectivePathData(cutLayer),
            SourceFileName = name + ".svg",
            SourceHash = File.Exists(path) ? Sha256Hex(File.ReadAllBytes(path)) : null,
            MergeSingleOutline = false, MergedOutlinePath = null,
            CutLayers = { cutLayer }
        };
    }

    private void AddGeneratedDesignToSheet(StickerItem sticker)
    {
        PushUndoSnapshot();
        State.AddSticker(sticker,
            T("Document.documentAssetsGroup", "Document Assets"),
            StickerGroupRole.DocumentAssets);
        PlaceStickerOnSheet(sticker);
        SaveAutoLibrary();
    }

    public async void CmdCreateDesignShape()
    {
        if (State.LayoutLocked) { return; }
        var config = await DesignShapeDialog.ShowAsync(Content.XamlRoot, true);
        if (config is null) { return; }

        // Procedural design shape: SVG preview + the native analytic cut hull.
        var asset = DesignShapesCore.MakeAsset(config, 720);
        // When MakeAsset yields no hull, preview and radius, the command ends without writing an
        // asset.
        if (asset is not (var hull, var previewSvg, var radius)) { return; }
        string name = DesignShapeDialog.DesignName(config);
        string path = await WriteGeneratedDesignSvgAsync(previewSvg);
        var cutLayer = RuntimeCutLayer(name, "path", DesignShapesCore.SvgPathData(hull, 1, 1), 0, false, AppPreferences.DefaultPerfCut);
        cutLayer.CornerRadiusMM = radius;
        var sticker = CreateGeneratedDesignSticker(name, path, config.WidthMm, config.HeightMm, cutLayer);
        AddGeneratedDesignToSheet(sticker);
    }

    public async void CmdAddDesignShapeCutLayer()
    {
        EnsureStickerForSelectedPlacement();
        var sticker = State.SelectedSticker;
        if (sticker is null) { return; }

        var config = await DesignShapeDialog.ShowAsync(Content.XamlRoot, false,
            State.SelectedPlacement?.WidthMm, State.SelectedPlacement?.HeightMm);
        if (config is null) { return; }
        var asset = DesignShapesCore.MakeAsset(config, 720);
        if (asset is not (var hull, _, var radius)) { return; }

        PushUndoSnapshot();
        var cutLayer = RuntimeCutLayer(DesignShapeDialog.DesignName(config), "path",
            DesignShapesCore.SvgPathData(FitDesignToPlacement(hull, config), 1, 1), 0, false, sticker.CutLayers.FirstOrDefault()?.PerfCut ?? false);
        cutLayer.CornerRadiusMM = radius;
        AddCutLayer(sticker, cutLayer);
    }

    /// <summary>Replace the selected cut layer's geometry with a design shape: swaps the
    /// path data, then applies the new corner radius and name and refreshes the display.</summary>
    public async void CmdReplaceWithDesignShape()
    {
        EnsureStickerForSelectedPlacement();
        var sticker = State.SelectedSticker;
        if (sticker is null) { return; }

        var config = await DesignShapeDialog.ShowAsync(Content.XamlRoot, false,
            State.SelectedPlacement?.WidthMm, State.SelectedPlacement?.HeightMm);
        if (config is null) { return; }
        var asset = DesignShapesCore.MakeAsset(config, 720);
        if (asset is not (var hull, _, var radius)) { return; }

        string pathData = DesignShapesCore.SvgPathData(FitDesignToPlacement(hull, config), 1, 1);
        await ReplaceSelectedCutLayerAsync(pathData, "path", false);
        var layer = ResolveEditableCutLayer(true);
        if (layer is not null)
        {
            layer.CornerRadiusMM = radius;
            layer.Name = DesignShapeDialog.DesignName(config);
            layer.NotifyDisplayChanged();
            SyncStickerPlacements(sticker);
            State.NotifyCutLayerSelection();
            RenderPlacements();
        }
    }

    private CutPathCore FitDesignToPlacement(CutPathCore path, DesignShapeConfig config)
    {
        var placement = State.SelectedPlacement;
        // Writing !(x > 0) also rejects NaN sizes, and in that case the shape is used unscaled.
        if (placement is null || !(placement.WidthMm > 0) || !(placement.HeightMm > 0)) { return path; }
        // The scale is the ratio of the configured size to the placement size, floored at 0.001 so
        // it never collapses to zero. For example, 40 mm on an 80 mm placement gives 0.5 with an
        // offset of 0.25, which centres the shape.
        double sx = System.Math.Max(.001, config.WidthMm / placement.WidthMm);
        double sy = System.Math.Max(.001, config.HeightMm / placement.HeightMm);
        return DesignShapesCore.FitToRect(path, (1 - sx) / 2, (1 - sy) / 2, sx, sy);
    }

    private async Task<StorageFile?> PickLibraryPackageAsync()
    {
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeFilter.Add(".stixlib");
        return await picker.PickSingleFileAsync();
    }

    private async void LoadLibrary_Click(object sender, RoutedEventArgs e)
    {
        if ((await PickLibraryPackageAsync()) is not { } file) return;
        await LoadLibraryPackageAsync(file, replace: true, preserveDocument: true);
    }

    private async void NewGroup_Click(object sender, RoutedEventArgs e)
    {
        var name = await PromptTextValueAsync(T("Library.newGroup", "New Group"), T("Library.newGroup", "New Group"));
        if (string.IsNullOrWhiteSpace(name)) return;
        var group = State.LibraryGroups.FirstOrDefault(g => g.Name == name.Trim());
        if (group is null)
        {
            group = new StickerGroupItem { Name = name.Trim() };
            State.LibraryGroups.Add(group);
            SaveAutoLibrary();
            State.NotifyLibraryChanged();
        }
        State.SelectedLibraryGroup = group;
    }

    private async Task<StorageFile?> SaveLibraryFileAsync()
    {
        var picker = new FileSavePicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeChoices.Add(T("Library.briroLiaLibrary", "BriroLia Library"), new List<string> { ".stixlib" });
        picker.SuggestedFileName = activeLibraryPath is null ? T("Library.briroLiaLibrary", "BriroLia Library") : Path.GetFileNameWithoutExtension(activeLibraryPath);
        return await picker.PickSaveFileAsync();
    }

    /// <summary>
    /// The saved file becomes the session's library: later changes are saved to it and it is
    /// opened at the next launch, in place of the default library.
    /// </summary>
    private void StampSessionLibraryCopy(string path)
    {
        activeLibraryPath = path;
        SaveActiveLibraryPath();
        if (File.Exists(AutoLibraryPath())) File.Delete(AutoLibraryPath());
        UpdateLibraryLocationDisplay();
    }

    private async void SaveLibrary_Click(object sender, RoutedEventArgs e)
    {
        var file = await SaveLibraryFileAsync();
        if (file is null) return;
        // A read-only target is rejected before the I/O gate is taken.
        if ((File.GetAttributes(file.Path) & System.IO.FileAttributes.ReadOnly) != 0)
        { await ShowMessageAsync("Read-only library file", "This library file is read-only and can't be updated."); return; }
        await _ioGate.WaitAsync();
        try
        {
            await AtomicFile.WriteAllTextAsync(file.Path, JsonSerializer.Serialize(BuildLibraryPackage(), JsonOptions()));
        }
        finally { _ioGate.Release(); }
        // The session copy is stamped only after the save completes and the gate has been
        // released.
        StampSessionLibraryCopy(file.Path);
        await ShowMessageAsync("Library updated", file.Path);
    }

    private async void SaveStickerPackage_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedSticker is null) return;
        await ExportStickerAsync(State.SelectedSticker);
    }

    private void SelectLibraryGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: StickerGroupItem group }) State.SelectedLibraryGroup = group;
    }

    private void LibrarySticker_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not StickerItem sticker) { return; }
        var now = DateTimeOffset.Now;
        // Double-click = place on sheet. Deliberately NOT wired to DoubleTapped: a
        // ListView consumes the second PointerPressed inside its own manipulation, so
        // DoubleTapped never fires on these grids. Use the platform double-click timing
        // against the previous ItemClick instead.
        if (ReferenceEquals(lastClickedLibrarySticker, sticker) &&
            now - lastLibraryStickerClickTime < TimeSpan.FromMilliseconds(500))
        {
            PlaceStickerOnSheet(sticker);
            // Clearing the last clicked sticker means a third quick click starts a new selection
            // instead of placing the sticker again.
            lastClickedLibrarySticker = null;
            return;
        }

        SelectLibrarySticker(sticker);
        lastClickedLibrarySticker = sticker;
        lastLibraryStickerClickTime = now;
    }

    private void LibrarySticker_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        // Only one drag kind is active at a time. Starting a sticker drag clears any group
        // reorder.
        reorderingGroup = null;
        draggedLibrarySticker = e.Items.OfType<StickerItem>().FirstOrDefault();
        if (draggedLibrarySticker is null) return;
        e.Data.RequestedOperation = DataPackageOperation.Copy | DataPackageOperation.Move;
        e.Data.SetText(draggedLibrarySticker.Id.ToString());
    }

    // Drag from a sticker thumbnail; the sticker is read from the element's Tag.
    private void StickerThumb_DragStarting(UIElement sender, DragStartingEventArgs args)
    {
        var sticker = (sender as FrameworkElement)?.Tag as StickerItem;
        if (sticker is null) { return; }
        reorderingGroup = null;
        draggedLibrarySticker = sticker;
        args.Data.RequestedOperation = DataPackageOperation.Copy;
        args.Data.SetText(sticker.Id.ToString());
    }

    // A press on the empty workspace area clears the current library selection.
    private void Workspace_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (State.SelectedSticker is not null)
        {
            State.SelectedSticker = null;
        }
    }

    // The drag handle lives on the group header; its Tag is the owning group, so
    // each handle stays pointed at its own group when containers are recycled.
    private void GroupHeader_DragStarting(UIElement sender, DragStartingEventArgs args)
    {
        var group = (sender as FrameworkElement)?.Tag as StickerGroupItem;
        if (group is null) { return; }
        reorderingGroup = group;
        // Starting a group reorder clears any sticker drag, so Import_DragOver rejects the drop on
        // the canvas.
        draggedLibrarySticker = null;
        args.Data.RequestedOperation = DataPackageOperation.Copy;
        args.Data.SetText(group.Id.ToString());
    }

    // Group-targeted drag-over: file import into a group, a sticker moved to a group,
    // or a group reorder.
    private void LibraryGroup_DragOver(object sender, DragEventArgs e)
    {
        bool hasFiles = e.DataView.Contains(StandardDataFormats.StorageItems);
        // The drag-over is left unaccepted when it is neither a file drop, a sticker drag nor a
        // group reorder.
        if (!hasFiles && reorderingGroup is null && draggedLibrarySticker is null) { return; }

        // Target = the group bound to the panel's Tag.
        if (sender is not StackPanel panel || panel.Tag is not StickerGroupItem target) { return; }
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.Handled = true;
        if (e.DragUIOverride is not null)
        {
            e.DragUIOverride.Caption = hasFiles
                ? L10n.Text("Library.dragImportTo", "Import to {target}", ("target", target.Name))
                : reorderingGroup is null
                    ? L10n.Text("Library.dragMoveTo", "Move to {target}", ("target", target.Name))
                    // Suppress the caption; the drop bar preview conveys placement.
                    : "";
            // During a reorder the caption is hidden, because the drop bar shows where the group
            // will land.
            e.DragUIOverride.IsCaptionVisible = hasFiles || reorderingGroup is null;
            e.DragUIOverride.IsGlyphVisible = false;
        }

        // Reorder: a drop bar preview between groups; otherwise a container highlight.
        if (!hasFiles && reorderingGroup is not null)
        {
            SetLibraryGroupDropHighlight(panel, "AhMagentaBrush");
            var firstPresenter = panel.Children.First();
            double dipY = e.GetPosition(panel).Y;
            double firstHeight = ((FrameworkElement)firstPresenter).ActualHeight;
            // A pointer in the lower half of the header puts the drop bar below the group, and the
            // upper half puts it above.
            bool belowFirstHalf = dipY > firstHeight / 2.0;
            ShowLibraryDropBar(panel, belowFirstHalf);
        }
        else
        {
            // File and sticker drops hide the reorder bar and highlight the whole group instead.
            LibraryDropBar.Visibility = Visibility.Collapsed;
            SetLibraryGroupDropHighlight(panel, "AhCyanSparkBrush");
        }
    }

    private void LibraryGroup_DragLeave(object sender, DragEventArgs e)
    {
        // Leaving a group clears both the drop bar and that panel's highlight.
        LibraryDropBar.Visibility = Visibility.Collapsed;
        if (sender is StackPanel panel) SetLibraryGroupDropHighlight(panel, null);
    }
}
