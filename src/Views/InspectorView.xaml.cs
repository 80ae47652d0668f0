/*
 * Mirrors the app-wide AppState into the inspector's controls, and turns user input either into
 * direct State writes or into commands on the main window. On load it subscribes to State's
 * property and collection change events and calls RefreshFromState(null) to fill every control; on
 * unload it removes those handlers. Each change notification is moved onto the UI thread, and
 * RefreshFromState then runs only the refreshers tied to the changed property name. While
 * refreshers write values into controls, _syncingFields and _syncingLayerSelection are raised so
 * the controls' own change handlers don't send those values back into State. Commands go through
 * Owner, and a call is skipped when Owner is null.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Controls;
using Windows.Foundation;
using BriroLia.Models;

namespace BriroLia.Views;

public sealed partial class InspectorView : UserControl
{
    /// <summary>
    /// Hooks up list sources and the lock-aspect toggle once. The State subscriptions are made in
    /// Loaded and removed in Unloaded, so they are not held while the view is out of the tree.
    /// </summary>
    public InspectorView()
    {
        InitializeComponent();
        // The lists show the state's collections. Each placement list carries its drop bar in Tag,
        // where Placement_DragOver looks for it.
        LayerList.ItemsSource = State.SelectedCutLayers;
        MediaOptionSelector.ItemsSource = State.MediaOptions;
        BackgroundLibraryCombo.ItemsSource = State.BackgroundLibrary;
        PrintQueueList.ItemsSource = State.PrintQueue;
        PlacementList.Tag = PlacementDropBar;
        SheetStickerList.Tag = SheetDropBar;
        // Click is raised by user interaction, not by code setting IsChecked, so the refresher can
        // write LockAspectRatio back into IsChecked without looping. An indeterminate (null)
        // IsChecked counts as false.
        LockAspectToggle.Click += (_, _) => State.LockAspectRatio = LockAspectToggle.IsChecked == true;
        Loaded += InspectorView_Loaded;
        Unloaded += InspectorView_Unloaded;
    }

    /// <summary>
    /// Subscribes first, then refreshes everything with a null name, so the controls catch up with
    /// any state changes made while the view was unloaded.
    /// </summary>
    private void InspectorView_Loaded(object sender, RoutedEventArgs e)
    {
        State.PropertyChanged += State_PropertyChanged;
        State.Placements.CollectionChanged += StateCollection_Changed;
        State.BackgroundLibrary.CollectionChanged += StateCollection_Changed;
        ApplyAllSectionOrders();
        RefreshFromState(null);
    }

    /// <summary>
    /// Removes exactly the three handlers Loaded adds, which keeps the subscriptions balanced
    /// across load and unload cycles.
    /// </summary>
    private void InspectorView_Unloaded(object sender, RoutedEventArgs e)
    {
        State.PropertyChanged -= State_PropertyChanged;
        State.Placements.CollectionChanged -= StateCollection_Changed;
        State.BackgroundLibrary.CollectionChanged -= StateCollection_Changed;
    }

    /// <summary>
    /// Turns a collection change into a property-change call named after the collection. The
    /// Placements collection maps to "Placements", and any other sender (only BackgroundLibrary is
    /// subscribed) maps to "BackgroundLibrary". Adding a placement therefore rebuilds the placement
    /// lists and resyncs the selection.
    /// </summary>
    private void StateCollection_Changed(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => State_PropertyChanged(State, new(ReferenceEquals(sender, State.Placements) ? nameof(AppState.Placements) : nameof(AppState.BackgroundLibrary)));

    // State can change off the UI thread (device and job callbacks); the controls are set on it.
    private void State_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        // On the UI thread the refresh runs at once, inside State's notification. Otherwise it is
        // queued and reads State's values when it runs, not as they were at the moment of the
        // change.
        if (DispatcherQueue.HasThreadAccess) RefreshFromState(name);
        else DispatcherQueue.TryEnqueue(() => RefreshFromState(name));
    }

    /// <summary>
    /// Runs each refresher whose state property changed; a null name (on load) runs them all.
    /// </summary>
    private void RefreshFromState(string? name)
    {
        // A null name matches every group; otherwise the name must equal one of the listed names
        // exactly. For example, "PrintCopies" updates only the copies text.
        bool Is(params string[] names) => name is null || names.Contains(name);

        // Background controls depend on four properties plus the BackgroundLibrary collection,
        // which arrives here through StateCollection_Changed.
        if (Is(nameof(AppState.SheetBackgroundColor), nameof(AppState.SheetBackgroundImagePath), nameof(AppState.BackgroundUsesGlobalDefault),
               nameof(AppState.DefaultBackgroundPath), nameof(AppState.BackgroundLibrary)))
            RefreshBackgroundControls();
        if (Is(nameof(AppState.SelectedStickerBorderAlignment), nameof(AppState.SelectedSticker), nameof(AppState.ActiveSticker)))
            SyncBorderAlignment();
        if (Is(nameof(AppState.SelectedSticker), nameof(AppState.ActiveSticker), nameof(AppState.SelectedCutLayers)))
            RefreshLibrarySticker();
        if (Is(nameof(AppState.SelectedSticker), nameof(AppState.ActiveSticker)))
            CropRasterToggle.IsOn = (State.SelectedSticker ?? State.ActiveSticker)?.CropRasterToCutLine ?? false;
        if (Is(nameof(AppState.SelectedCutLayer)))
        {
            // With no selected layer the kind is empty, and HighlightPathType falls back to the
            // trace button.
            HighlightPathType(State.SelectedCutLayer?.Kind ?? "");
            // The flag stops Layer_SelectionChanged from sending CmdSelectCutLayer for a layer the
            // state has already selected.
            _syncingLayerSelection = true;
            LayerList.SelectedItem = State.SelectedCutLayer;
            _syncingLayerSelection = false;
        }
        if (Is(nameof(AppState.SelectedCutLayerPerfCut), nameof(AppState.SelectedCutLayerDieCut), nameof(AppState.SelectedPeelTabEnabled), nameof(AppState.SelectedPlacement)))
        {
            // IsOn is set before SyncCutControls, which ends in PeelTab_Toggled; there the switch
            // already matches state, so only the peel-tab section's visibility is recomputed.
            PeelTabToggle.IsOn = State.SelectedPeelTabEnabled;
            SyncCutControls();
        }
        if (Is(nameof(AppState.IsPathEditing)))
            SyncEditPathControls();
        if (Is(nameof(AppState.ResolvedCutPressure)))
            RefreshCutPressureSummary();
        if (Is(nameof(AppState.Placements)))
        {
            // Front row first: the placement lists show the model's bottom-to-top order reversed.
            PlacementList.ItemsSource = State.Placements.Reverse().ToList();
            // Both lists share the one reversed snapshot. Placements [A, B, C] is shown as C, B,
            // A, and a reorder in the model appears only when this rebuild runs.
            SheetStickerList.ItemsSource = PlacementList.ItemsSource;
        }
        if (Is(nameof(AppState.SelectedPlacement), nameof(AppState.Placements)))
        {
            // Both lists get the same item. Placement_SelectionChanged compares Ids, so this
            // doesn't select the placement again.
            PlacementList.SelectedItem = State.SelectedPlacement;
            SheetStickerList.SelectedItem = State.SelectedPlacement;
            // Compact can be null, and a null field is skipped. The flag set next covers the X, Y
            // and scale fields, whose commit handlers check it.
            if (RotationField.Compact is { } rotation) rotation.Value = State.SelectedRotationDisplay;
            _syncingFields = true;
            if (PositionXField.Compact is { } x) x.Value = State.SelectedPositionXInches;
            if (PositionYField.Compact is { } y) y.Value = State.SelectedPositionYInches;
            if (ScaleField.Compact is { } scale) scale.Value = State.SelectedScalePercent;
            _syncingFields = false;
        }
        if (Is(nameof(AppState.SelectedStickerBorderPixels), nameof(AppState.SelectedSticker), nameof(AppState.ActiveSticker)))
        {
            _syncingFields = true;
            // StrokeWidth_ValueChanged fires on programmatic Value changes as well, so the flag
            // keeps this write from being committed back.
            StrokeWidthBox.Value = State.SelectedStickerBorderPixels;
            _syncingFields = false;
        }
        if (Is(nameof(AppState.LicenseBannerMessage)))
        {
            // Visibility comes from LicenseBannerVisibility, but it is refreshed only when
            // LicenseBannerMessage changes or on load.
            LicenseBanner.Visibility = State.LicenseBannerVisibility;
            LicenseBannerMessage.Text = State.LicenseBannerMessage;
        }
        if (Is(nameof(AppState.SelectedPlacement), nameof(AppState.ActiveSticker)))
            UnifiedOutlineToggle.IsOn = State.SelectedPlacement?.UnifiedOutline ?? false;
        if (Is(nameof(AppState.SelectedMediaOption)))
            MediaOptionSelector.SelectedItem = State.SelectedMediaOption;
        if (Is(nameof(AppState.LockAspectRatio)))
            LockAspectToggle.IsChecked = State.LockAspectRatio;
        if (Is(nameof(AppState.PrintCopies)))
            CopiesValueText.Text = State.PrintCopies.ToString();
    }

    /// <summary>
    /// The app's one state hub, built by App.
    /// </summary>
    public AppState State => ((App)Application.Current).State;

    /// <summary>
    /// Null when the current application is not App or its MainWindow is unset. Every command call
    /// uses ?., so the button then does nothing.
    /// </summary>
    private MainWindow? Owner => (Application.Current as App)?.MainWindow;

    /// <summary>
    /// Passes the key and its fallback text to L10n.Text.
    /// </summary>
    private static string T(string key, string fallback) => L10n.Text(key, fallback);

    /// <summary>
    /// Looks the key up in the application-level resources on each call and casts the result to
    /// Brush.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    // Set while the code clears LayerList's selection, so Layer_SelectionChanged ignores it.
    private bool _syncingLayerSelection;

    // Set while the refreshers show the state's values, so the field handlers don't commit them back.
    private bool _syncingFields;

    // The placement row and the inspector section being dragged, between drag start and drop.
    private PlacementItem? _reorderItem;
    private FenralinSection? _reorderSection;

    /// <summary>
    /// Returns null for a missing file, so the preview shows nothing. An ".svg" extension, matched
    /// case-insensitively, loads through SvgImageSource. Any other file is decoded as a bitmap 512
    /// pixels wide, which bounds the decoded size of large images.
    /// </summary>
    private static ImageSource? CreateLibraryPreviewSource(string path)
    {
        if (!System.IO.File.Exists(path))
        {
            return null;
        }

        return System.IO.Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase)
            ? new SvgImageSource(new Uri(path))
            : new BitmapImage(new Uri(path)) { DecodePixelWidth = 512 };
    }

    /// <summary>
    /// "rectangle" and "shape" share a glyph. An empty or unknown kind gets the default glyph.
    /// </summary>
    private static string CutKindGlyph(string kind) => kind switch
    {
        "svg" => "\uE6E5",
        "rectangle" => "\uEF0D",
        "ellipse" => "\uECD2",
        "shape" => "\uEF0D",
        _ => "\uF517"
    };

    /// <summary>
    /// With no layers it returns the localized "No cut path". With one layer it returns that
    /// layer's own DetailLabel. With more it shows the path count and total nodes; two layers of 12
    /// and 30 nodes give "2 cut paths - 42 pts" with the fallback template.
    /// </summary>
    private static string CutSummary(StickerItem sticker)
    {
        if (sticker.CutLayers.Count == 0)
        {
            return T("Inspector.noCutPath", "No cut path");
        }

        if (sticker.CutLayers.Count == 1)
        {
            return sticker.CutLayers[0].DetailLabel;
        }

        var points = sticker.CutLayers.Sum(layer => layer.NodeCount);
        return L10n.Text(
            "Inspector.cutPathPointCount",
            "{paths} cut paths - {points} pts",
            ("paths", sticker.CutLayers.Count),
            ("points", points));
    }

    /// <summary>
    /// Shows the library sticker in the library panel: its preview, file name and cut paths.
    /// </summary>
    private void RefreshLibrarySticker()
    {
        // Shows only SelectedSticker, even when the refresh was triggered by ActiveSticker; with
        // no selected sticker every part of the panel is blanked.
        var sticker = State.SelectedSticker;
        LibraryStickerPreview.Source = sticker is null ? null : CreateLibraryPreviewSource(sticker.FilePath);
        LibraryStickerFileName.Text = sticker is null ? "" : System.IO.Path.GetFileName(sticker.FilePath);
        // The layer's kind picks the icon only when there is exactly one cut layer. A null sticker
        // or several layers pass "" and get the default glyph.
        LibraryStickerCutIcon.Glyph = CutKindGlyph(sticker?.CutLayers.Count == 1 ? sticker.CutLayers[0].Kind : "");
        LibraryStickerCutSummary.Text = sticker is null ? "" : CutSummary(sticker);
    }

    /// <summary>
    /// Rejects NaN, which is the value of a cleared or unparsable entry, and both infinities, so
    /// the state keeps its last valid rotation.
    /// </summary>
    private void Rotation_ValueCommitted(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (double.IsNaN(args.NewValue) || double.IsInfinity(args.NewValue))
        {
            return;
        }

        State.SelectedRotationDisplay = args.NewValue;
    }

    // As for rotation, a cleared or unparsable value (NaN) is dropped and the last valid one kept.
    private void PositionX_ValueCommitted(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_syncingFields && double.IsFinite(args.NewValue)) State.SelectedPositionXInches = args.NewValue;
    }

    private void PositionY_ValueCommitted(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_syncingFields && double.IsFinite(args.NewValue)) State.SelectedPositionYInches = args.NewValue;
    }

    /// <summary>
    /// The value is a percentage and goes to SelectedScalePercent unchanged.
    /// </summary>
    private void Scale_ValueCommitted(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_syncingFields && double.IsFinite(args.NewValue)) State.SelectedScalePercent = args.NewValue;
    }

    /// <summary>
    /// Uses ValueChanged rather than a commit event, so programmatic sets also reach it; that is
    /// why the _syncingFields check is needed.
    /// </summary>
    private void StrokeWidth_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (!_syncingFields && double.IsFinite(args.NewValue)) State.SelectedStickerBorderPixels = args.NewValue;
    }

    /// <summary>
    /// Row buttons carry their PlacementItem in Tag. Any other sender gives null, and the caller
    /// then does nothing.
    /// </summary>
    private static PlacementItem? PlacementOf(object sender)
        => (sender as FrameworkElement)?.Tag as PlacementItem;

    private void PrintButtonHost_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The hover fill is shown or hidden through opacity only; the button's layout stays the
        // same.
        PrintButtonHoverFill.Opacity = 1;
    }

    private void PrintButtonHost_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        PrintButtonHoverFill.Opacity = 0;
    }

    private void DeviceStatus_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement anchor)
        {
            // The printer menu is anchored to the element that was tapped.
            Owner?.CmdShowPrinterMenu(anchor);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e) => Owner?.CmdStartPrint();

    /// <summary>
    /// Never goes below one copy: at 1, decreasing stays at 1.
    /// </summary>
    private void CopiesDecrease_Click(object sender, RoutedEventArgs e)
        => State.PrintCopies = Math.Max(1, State.PrintCopies - 1);

    /// <summary>
    /// Never exceeds 99 copies: at 99, increasing stays at 99.
    /// </summary>
    private void CopiesIncrease_Click(object sender, RoutedEventArgs e)
        => State.PrintCopies = Math.Min(99, State.PrintCopies + 1);

    /// <summary>
    /// Swaps the read-only text for an edit box that starts with the current count, all selected,
    /// so typing replaces it.
    /// </summary>
    private void CopiesValue_Tapped(object sender, TappedRoutedEventArgs e)
    {
        CopiesValueBox.Text = State.PrintCopies.ToString();
        CopiesValueText.Visibility = Visibility.Collapsed;
        CopiesValueBox.Visibility = Visibility.Visible;
        CopiesValueBox.Focus(FocusState.Programmatic);
        CopiesValueBox.SelectAll();
    }

    private void CopiesValueBox_LostFocus(object sender, RoutedEventArgs e) => CommitCopiesEdit();

    /// <summary>
    /// Enter commits and Escape cancels. Marking the event handled stops it from routing further.
    /// </summary>
    private void CopiesValueBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            CommitCopiesEdit();
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.Escape)
        {
            CancelCopiesEdit();
            e.Handled = true;
        }
    }

    private void CommitCopiesEdit()
    {
        // Unparsable text leaves the count unchanged. Out-of-range input is clamped: "150" becomes
        // 99, "0" becomes 1, and "abc" changes nothing.
        if (int.TryParse(CopiesValueBox.Text, out var parsed))
        {
            State.PrintCopies = Math.Clamp(parsed, 1, 99);
        }

        EndCopiesEdit();
    }

    private void CancelCopiesEdit()
    {
        // Resets the box text before hiding it, so a LostFocus commit that follows only parses the
        // unchanged count.
        CopiesValueBox.Text = State.PrintCopies.ToString();
        EndCopiesEdit();
    }

    private void EndCopiesEdit()
    {
        CopiesValueBox.Visibility = Visibility.Collapsed;
        CopiesValueText.Visibility = Visibility.Visible;
    }

    private void BuyLicense_Click(object sender, RoutedEventArgs e) => Owner?.CmdShowLicense();

    private void ClearFinishedJobs_Click(object sender, RoutedEventArgs e) => State.ClearFinishedPrintJobs();

    private void PrintQueueJob_Click(object sender, RoutedEventArgs e)
    {
        // The job row's button carries its PrintQueueItem in Tag.
        if (sender is Button { Tag: PrintQueueItem item })
        {
            Owner?.CmdShowPrintJob(item);
        }
    }

    private void PrintQueueReprint_Click(object sender, RoutedEventArgs e)
    {
        // Accepts any FrameworkElement that has the job in Tag, not only a Button.
        if (sender is FrameworkElement { Tag: PrintQueueItem item })
        {
            Owner?.CmdReprintJob(item);
        }
    }

    private void PrintQueueRemove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PrintQueueItem item })
        {
            return;
        }

        // An active job is cancelled through the window's command. An inactive job is removed from
        // the state's queue directly.
        if (item.IsActive)
        {
            Owner?.CmdCancelPrintJob(item);
        }
        else
        {
            State.RemovePrintJob(item);
        }
    }

    private void Placement_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The Id check skips the echo when RefreshFromState selects the placement that is already
        // selected. additive: false replaces the current selection.
        if (sender is ListView { SelectedItem: PlacementItem item } && State.SelectedPlacement?.Id != item.Id)
        {
            State.SelectPlacement(item, additive: false);
        }
    }

    private void PlacementDuplicate_Click(object sender, RoutedEventArgs e)
    {
        if (PlacementOf(sender) is { } placement)
        {
            Owner?.CmdDuplicatePlacement(placement);
        }
    }

    private void PlacementToggleVisible_Click(object sender, RoutedEventArgs e)
    {
        if (PlacementOf(sender) is not { } placement)
        {
            return;
        }

        Owner?.CmdTogglePlacementVisible(placement);
        // Reads Visible after the command has run, so the eye icon shows the placement's new
        // visibility without a list rebuild.
        if (sender is Button { Content: FontIcon icon })
        {
            icon.Glyph = placement.Visible ? "\uE879" : "\uE87F";
        }
    }

    private void CutLayerToggleVisible_Click(object sender, RoutedEventArgs e)
    {
        // Cut-layer rows expose their layer through DataContext, not through Tag.
        if ((sender as FrameworkElement)?.DataContext is CutLayerDto layer)
        {
            Owner?.CmdToggleCutLayerVisible(layer);
        }
    }

    private void PlacementDelete_Click(object sender, RoutedEventArgs e)
    {
        if (PlacementOf(sender) is { } placement)
        {
            Owner?.CmdDeletePlacement(placement);
        }
    }

    private void SaveAsFenralin_Click(object sender, RoutedEventArgs e) => Owner?.CmdSaveSelectedAsFenralin();

    private void CreateDesign_Click(object sender, RoutedEventArgs e) => Owner?.CmdCreateDesignShape();

    private void ResetImageAdjust_Click(object sender, RoutedEventArgs e) => Owner?.CmdResetImageAdjustments();

    private void UnifiedOutline_Toggled(object sender, RoutedEventArgs e)
    {
        if (sender is not FenralinToggleSwitch toggle || Owner is not { } owner)
        {
            return;
        }

        // Acts only when the switch differs from the selected placement's value, so the refresher
        // setting IsOn doesn't issue the command again.
        if (toggle.IsOn != (owner.State.SelectedPlacement?.UnifiedOutline ?? false))
        {
            owner.CmdSetUnifiedOutline(toggle.IsOn);
        }
    }

    private void PlacementList_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Handles the tap only when it lands on an element whose DataContext is a placement. The
        // menu opens at the tap point, measured relative to the list.
        if (e.OriginalSource is FrameworkElement { DataContext: PlacementItem item })
        {
            Owner?.ShowPlacementListContextMenu(item, (FrameworkElement)sender, e.GetPosition((UIElement)sender));
            e.Handled = true;
        }
    }

    private void Layer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLayerSelection)
        {
            return;
        }

        // A cleared selection (null) is not forwarded, so deselecting in the list doesn't change
        // the state.
        if (LayerList.SelectedItem is CutLayerDto layer)
        {
            Owner?.CmdSelectCutLayer(layer);
        }
    }

    private void DeleteCutLayer_Click(object sender, RoutedEventArgs e)
    {
        // A row's delete button removes its own layer. Any other sender calls the overload that
        // takes no layer.
        if ((sender as FrameworkElement)?.DataContext is CutLayerDto layer)
        {
            Owner?.CmdDeleteCutLayer(layer);
        }
        else
        {
            Owner?.CmdDeleteCutLayer();
        }
    }

    private void LayerList_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (e.OriginalSource is FrameworkElement { DataContext: CutLayerDto layer })
        {
            Owner?.ShowLayerListContextMenu(layer, (FrameworkElement)sender, e.GetPosition((UIElement)sender));
            e.Handled = true;
        }
    }

    /// <summary>
    /// The kind strings passed are "trace", "svg", "rect" and "ellipse"; the shape button uses a
    /// separate replace command.
    /// </summary>
    private void PathTypeTrace_Click(object sender, RoutedEventArgs e) => Owner?.CmdSetCutLayerKind("trace");
    private void PathTypeSvg_Click(object sender, RoutedEventArgs e) => Owner?.CmdSetCutLayerKind("svg");
    private void PathTypeRect_Click(object sender, RoutedEventArgs e) => Owner?.CmdSetCutLayerKind("rect");
    private void PathTypeEllipse_Click(object sender, RoutedEventArgs e) => Owner?.CmdSetCutLayerKind("ellipse");
    private void PathTypeShape_Click(object sender, RoutedEventArgs e) => Owner?.CmdReplaceWithDesignShape();

    /// <summary>
    /// Layer kinds use "rectangle" while the button keys use "rect"; the switch translates between
    /// them, and any other kind highlights trace. All five buttons are reset first so that only one
    /// is highlighted; for example, "rectangle" gives the rect button AhDeepBlueBrush with white
    /// text.
    /// </summary>
    private void HighlightPathType(string layerKind)
    {
        var activeKey = layerKind switch
        {
            "svg" => "svg",
            "rectangle" => "rect",
            "ellipse" => "ellipse",
            "shape" => "shape",
            _ => "trace"
        };

        var clear = new SolidColorBrush(Colors.Transparent);
        var idleForeground = Brush("AhInkSoftBrush");
        var lightForeground = new SolidColorBrush(Colors.White);

        PathTypeTrace.Background = clear;
        PathTypeSvg.Background = clear;
        PathTypeRect.Background = clear;
        PathTypeEllipse.Background = clear;
        PathTypeShape.Background = clear;
        PathTypeTrace.Foreground = idleForeground;
        PathTypeSvg.Foreground = idleForeground;
        PathTypeRect.Foreground = idleForeground;
        PathTypeEllipse.Foreground = idleForeground;
        PathTypeShape.Foreground = idleForeground;

        switch (activeKey)
        {
            case "trace":
                PathTypeTrace.Background = Brush("AhTangerineBrush");
                PathTypeTrace.Foreground = lightForeground;
                break;
            case "svg":
                PathTypeSvg.Background = Brush("AhCyanSparkBrush");
                PathTypeSvg.Foreground = lightForeground;
                break;
            case "rect":
                PathTypeRect.Background = Brush("AhDeepBlueBrush");
                PathTypeRect.Foreground = lightForeground;
                break;
            case "ellipse":
                PathTypeEllipse.Background = Brush("AhUltravioletBrush");
                PathTypeEllipse.Foreground = lightForeground;
                break;
            case "shape":
                PathTypeShape.Background = Brush("AhCyanSparkBrush");
                PathTypeShape.Foreground = lightForeground;
                break;
        }
    }

    private void AddTraceCutLayer_Click(object sender, RoutedEventArgs e) => Owner?.CmdAddCutLayer("trace");

    private void AddSvgCutLayer_Click(object sender, RoutedEventArgs e) => Owner?.CmdAddCutLayer("svg");

    private void AddRectangleCutLayer_Click(object sender, RoutedEventArgs e) => Owner?.CmdAddCutLayer("rect");

    private void AddEllipseCutLayer_Click(object sender, RoutedEventArgs e) => Owner?.CmdAddCutLayer("ellipse");

    private void AddDesignShapeCutLayer_Click(object sender, RoutedEventArgs e) => Owner?.CmdAddDesignShapeCutLayer();

    private void AddDrawPathCutLayer_Click(object sender, RoutedEventArgs e) => Owner?.CmdAddCutLayer("path");

    private void EditPath_Click(object sender, RoutedEventArgs e)
    {
        // Updates the label at once rather than waiting for the IsPathEditing notification.
        // SyncEditPathControls gives the same result when it runs again.
        Owner?.CmdToggleEditPath();
        SyncEditPathControls();
    }

    private void BakePath_Click(object sender, RoutedEventArgs e) => Owner?.CmdBakeCutLayerMargin();

    private void UnionPaths_Click(object sender, RoutedEventArgs e) => Owner?.CmdUnionVisibleCutLayers();

    private void SmoothPaths_Click(object sender, RoutedEventArgs e) => Owner?.CmdSmoothCutPath();

    /// <summary>
    /// SyncBorderAlignment compares against these exact strings, so any other alignment value
    /// leaves no button highlighted.
    /// </summary>
    private void BorderAlignCentered_Click(object sender, RoutedEventArgs e) => State.SelectedStickerBorderAlignment = "centered";
    private void BorderAlignOutside_Click(object sender, RoutedEventArgs e) => State.SelectedStickerBorderAlignment = "outside";
    private void BorderAlignInside_Click(object sender, RoutedEventArgs e) => State.SelectedStickerBorderAlignment = "inside";
    private void BorderAlignArtwork_Click(object sender, RoutedEventArgs e) => State.SelectedStickerBorderAlignment = "artwork";

    private void SyncBorderAlignment()
    {
        var current = State.SelectedStickerBorderAlignment;
        foreach (var (button, key) in new[] {
            (BorderAlignCentered, "centered"), (BorderAlignOutside, "outside"),
            (BorderAlignInside, "inside"), (BorderAlignArtwork, "artwork") })
        {
            var isActive = current == key;
            button.Background = isActive ? Brush("AhMagentaBrush") : new SolidColorBrush(Colors.Transparent);
            button.Foreground = isActive ? new SolidColorBrush(Colors.White) : Brush("AhInkSoftBrush");
        }
    }

    private void KissCut_Click(object sender, RoutedEventArgs e)
    {
        // Each cut-type handler calls SyncCutControls itself, so the buttons update right after
        // the write.
        State.SelectedCutLayerPerfCut = false;
        SyncCutControls();
    }

    private void PerfCut_Click(object sender, RoutedEventArgs e)
    {
        State.SelectedCutLayerPerfCut = true;
        SyncCutControls();
    }

    private void DieCut_Click(object sender, RoutedEventArgs e)
    {
        State.SelectedCutLayerDieCut = true;
        SyncCutControls();
    }

    /// <summary>
    /// Highlights the cut-type button that matches the selected cut layer (die over perf over
    /// kiss, as the three handlers set them) and shows the peel-tab options as PeelTab_Toggled does.
    /// </summary>
    private void SyncCutControls()
    {
        // Die cut wins, then perf cut, then kiss cut. With die and perf both true, the die button
        // is highlighted.
        var active = State.SelectedCutLayerDieCut ? DieCutButton
            : State.SelectedCutLayerPerfCut ? PerfCutButton
            : KissCutButton;
        foreach (var button in new[] { KissCutButton, PerfCutButton, DieCutButton })
        {
            var isActive = ReferenceEquals(button, active);
            button.Background = isActive ? Brush("AhMagentaBrush") : new SolidColorBrush(Colors.Transparent);
            button.Foreground = isActive ? new SolidColorBrush(Colors.White) : Brush("AhInkSoftBrush");
        }

        // Reuses the toggle handler with the real switch as sender. When IsOn already matches
        // state, only the visibility line does anything.
        PeelTab_Toggled(PeelTabToggle, new RoutedEventArgs());
    }

    /// <summary>
    /// The edit-path button reads "Done" while the path editor is open and "Edit path" otherwise.
    /// </summary>
    private void SyncEditPathControls()
    {
        var editing = State.IsPathEditing;
        EditPathLabel.Text = editing ? T("Inspector.donePath", "Done") : T("Inspector.editPath", "Edit path");
        EditPathIcon.Glyph = editing ? "\uE73E" : "\uE70F";
    }

    private void PeelTab_Toggled(object sender, RoutedEventArgs e)
    {
        // The switch turns the selected placement's peel tab on or off (InspectorView.XBind.xaml binds it TwoWay).
        if (sender is FenralinToggleSwitch toggle && toggle.IsOn != State.SelectedPeelTabEnabled)
            State.SelectedPeelTabEnabled = toggle.IsOn;
        // The section shows only when the peel tab is on and the layer is perf cut; a peel tab
        // with a kiss cut stays collapsed.
        PeelTabSection.Visibility = State.SelectedPeelTabEnabled && State.SelectedCutLayerPerfCut
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void CropRaster_Toggled(object sender, RoutedEventArgs e)
    {
        if (sender is FenralinToggleSwitch toggle)
        {
            // Sends the switch's new position to the window command, which applies it to the
            // crop-to-cut-line setting.
            Owner?.CmdSetCropRasterToCutLine(toggle.IsOn);
        }
    }

    private void AlignLeft_Click(object sender, RoutedEventArgs e) => Owner?.CmdAlign("left");
    private void AlignRight_Click(object sender, RoutedEventArgs e) => Owner?.CmdAlign("right");
    private void AlignTop_Click(object sender, RoutedEventArgs e) => Owner?.CmdAlign("top");
    private void AlignBottom_Click(object sender, RoutedEventArgs e) => Owner?.CmdAlign("bottom");
    private void CenterHorizontal_Click(object sender, RoutedEventArgs e) => Owner?.CmdCenterHorizontal();
    private void CenterVertical_Click(object sender, RoutedEventArgs e) => Owner?.CmdCenterVertical();

    private void ResetTransform_Click(object sender, RoutedEventArgs e)
    {
        // With the image layer selected, reset clears its raster framing in the state. Otherwise
        // the window resets the aspect ratio.
        if (State.ImageLayerSelected)
        {
            State.ResetSelectedRasterFraming();
        }
        else
        {
            Owner?.CmdResetAspect();
        }
    }

    private void ImageLayer_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement anchor)
        {
            // The menu opens at the tap point, measured relative to the row.
            Owner?.ShowImageLayerContextMenu(anchor, e.GetPosition(anchor));
            e.Handled = true;
        }
    }

    private void ImageLayer_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Buttons inside the row handle their own clicks.
        var node = e.OriginalSource as DependencyObject;
        // Walks up from the tapped element to the row itself. If any element on the way is a
        // Button, the tap belongs to that button and is not handled as a row tap.
        while (node is not null && !ReferenceEquals(node, sender))
        {
            if (node is Button)
            {
                return;
            }

            node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node);
        }

        // Tapping the row toggles: if the image layer is already selected it steps up from it,
        // otherwise it selects it.
        if (State.ImageLayerSelected)
        {
            Owner?.CmdStepUpFromImageLayer();
        }
        else
        {
            Owner?.CmdSelectImageLayer();
        }

        // Clears the cut-layer list's selection under the flag, so no CmdSelectCutLayer is sent
        // for the cleared item.
        _syncingLayerSelection = true;
        LayerList.SelectedItem = null;
        _syncingLayerSelection = false;
        e.Handled = true;
    }

    private void PrintQueueMore_Click(object sender, RoutedEventArgs e) => State.TogglePrintQueueExpanded();

    private void OpenPrintHistory_Click(object sender, RoutedEventArgs e) => PrintHistoryLog.Open();

    private void PlaceSelectedSticker_Click(object sender, RoutedEventArgs e) => Owner?.CmdPlaceSelectedSticker();
    private void FillSheetWithSelectedSticker_Click(object sender, RoutedEventArgs e) => Owner?.CmdFillSheetWithSelectedSticker();
    private void PlaceSelectedStickerFitted_Click(object sender, RoutedEventArgs e) => Owner?.CmdPlaceSelectedStickerFitted();
    private void FitToSheet_Click(object sender, RoutedEventArgs e) => Owner?.CmdFitSelectedToSheet();
    private void SplitSelectedSticker_Click(object sender, RoutedEventArgs e) => Owner?.CmdSplitSelectedSticker();
    private void RenameLibrarySticker_Click(object sender, RoutedEventArgs e) => Owner?.CmdRenameSelectedSticker();

    private void RemoveLibrarySticker_Click(object sender, RoutedEventArgs e) => Owner?.CmdRemoveSelectedSticker();

    private void MultiAlignLeft_Click(object sender, RoutedEventArgs e) => Owner?.CmdAlign("left");
    private void MultiAlignRight_Click(object sender, RoutedEventArgs e) => Owner?.CmdAlign("right");
    private void MultiAlignTop_Click(object sender, RoutedEventArgs e) => Owner?.CmdAlign("top");
    private void MultiAlignBottom_Click(object sender, RoutedEventArgs e) => Owner?.CmdAlign("bottom");
    private void MultiCenterHorizontal_Click(object sender, RoutedEventArgs e) => Owner?.CmdCenterHorizontal();
    private void MultiCenterVertical_Click(object sender, RoutedEventArgs e) => Owner?.CmdCenterVertical();
    private void DeleteMultiSelected_Click(object sender, RoutedEventArgs e) => Owner?.CmdRemoveSelected();

    /// <summary>
    /// The option is stored only when the selected item is a MediaOptionItem.
    /// CmdApplyMediaSelection runs either way, including when the refresher sets SelectedItem in
    /// code.
    /// </summary>
    private void Media_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { SelectedItem: MediaOptionItem option })
        {
            State.SelectedMediaOption = option;
        }

        Owner?.CmdApplyMediaSelection();
    }

    private void AutoArrange_Click(object sender, RoutedEventArgs e) => Owner?.CmdPackSheet();

    private void AutoPack_Click(object sender, RoutedEventArgs e) => Owner?.CmdPackNext();

    private void ShufflePack_Click(object sender, RoutedEventArgs e) => Owner?.CmdShufflePack();

    private void PickBackgroundColor_Click(object sender, RoutedEventArgs e)
    {
        // The picker starts at the current sheet color parsed from its hex string. Alpha is turned
        // off because the stored form has no alpha.
        var picker = new ColorPicker
        {
            Color = ParseHexColor(State.SheetBackgroundColor),
            IsAlphaEnabled = false,
            IsMoreButtonVisible = false,
            IsColorSliderVisible = true,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true
        };

        // Writes on every ColorChanged, so the sheet updates live while the user drags. Channels
        // are formatted as uppercase two-digit hex: R 255, G 128, B 0 gives "#FF8000".
        picker.ColorChanged += (_, args) => State.SheetBackgroundColor = $"#{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}";

        // A new flyout and picker are built on each click and anchored to the clicked button.
        new Flyout { Content = picker }.ShowAt((FrameworkElement)sender);
    }

    private void PickStickerBorderColor_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as the sheet background picker, but it reads and writes the selected sticker's
        // border color.
        var picker = new ColorPicker
        {
            Color = ParseHexColor(State.SelectedStickerBorderColorHex),
            IsAlphaEnabled = false,
            IsMoreButtonVisible = false,
            IsColorSliderVisible = true,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true
        };

        // Each change is stored as "#RRGGBB", for example R 0, G 16, B 255 gives "#0010FF".
        picker.ColorChanged += (_, args) => State.SelectedStickerBorderColorHex = $"#{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}";

        new Flyout { Content = picker }.ShowAt((FrameworkElement)sender);
    }
}
