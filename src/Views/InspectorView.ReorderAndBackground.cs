/*
 * Handles the inspector's sheet-background controls, drag-to-reorder for the placement list and
 * for inspector sections, and the reset buttons for cut and pack settings. Background buttons
 * forward to commands on Owner and then rebuild the background controls from State, so the visible
 * rows always follow the current sheet settings. Each drag stores its source in a field when it
 * starts (_reorderItem or _reorderSection); drag-over only moves an overlay bar, and drop reads
 * the field, clears it and applies the move. Section order is saved in AppPreferences under a key
 * per panel and reapplied to the live children by ApplySectionOrder.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using BriroLia.Controls;
using BriroLia.Models;
using Windows.Storage.Pickers;

namespace BriroLia.Views;

public sealed partial class InspectorView : UserControl
{
    private void PickStickerBackgroundFillColor_Click(object sender, RoutedEventArgs e)
    {
        // Alpha is disabled, so the picker only yields opaque colours and the handler below can
        // store plain RRGGBB text.
        var picker = new ColorPicker
        {
            Color = ParseHexColor(State.SelectedStickerBackgroundFillColorHex),
            IsAlphaEnabled = false,
            IsMoreButtonVisible = false,
            IsColorSliderVisible = true,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true
        };
        // Writes State on every colour change rather than when the flyout closes. For example,
        // R=255, G=128, B=0 is stored as "#FF8000".
        picker.ColorChanged += (_, args) => State.SelectedStickerBackgroundFillColorHex =
            $"#{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}";
        new Flyout { Content = picker }.ShowAt((FrameworkElement)sender);
    }

    // ── Background control helpers ──
    private void PickBackgroundImage_Click(object sender, RoutedEventArgs e)
    {
        Owner?.CmdPickSheetBackgroundImage();
    }

    private void BackgroundLibrary_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing SelectedItem below raises this handler again with a null item, and this pattern
        // check returns early on that pass.
        if (BackgroundLibraryCombo.SelectedItem is not BackgroundLibraryItem item) return;
        Owner?.CmdUseSheetBackgroundLibraryItem(item);
        // Resetting the selection lets the same library item be chosen again later and still raise
        // SelectionChanged.
        BackgroundLibraryCombo.SelectedItem = null;
        RefreshBackgroundControls();
    }

    private void UseGlobalBackground_Click(object sender, RoutedEventArgs e)
    {
        // Each of these background handlers refreshes the controls after the command, because the
        // visible rows are derived from State and not updated by the command itself.
        Owner?.CmdUseGlobalSheetBackground();
        RefreshBackgroundControls();
    }

    private void ClearBackground_Click(object sender, RoutedEventArgs e)
    {
        Owner?.CmdClearSheetBackground();
        RefreshBackgroundControls();
    }

    private void RemoveBackgroundLayer_Click(object sender, RoutedEventArgs e)
    {
        Owner?.CmdRemoveBackground();
    }

    // ── Placement list drag-to-reorder ──
    // A chrome-less overlay bar follows the pointer between placement rows
    // instead of a ghost image under the cursor.
    private void Placement_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        // Only the first dragged PlacementItem is kept; it stays null when the drag holds none,
        // and Placement_Drop then does nothing.
        _reorderItem = e.Items.OfType<PlacementItem>().FirstOrDefault();
        e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
    }

    private void Placement_DragOver(object sender, DragEventArgs e)
    {
        // The caption and glyph are hidden so the overlay bar is the only drop indicator shown.
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        if (e.DragUIOverride is not null)
        {
            e.DragUIOverride.IsCaptionVisible = false;
            e.DragUIOverride.IsGlyphVisible = false;
        }
        // The indicator bar is stored in the ListView's Tag, so the same handlers can serve any
        // list that carries a Border there.
        if (sender is ListView lv && (lv.Tag as Border) is { } bar)
        {
            if (bar.RenderTransform is TranslateTransform t)
                t.Y = BoundaryY(lv, DropIndex(lv, e.GetPosition(lv).Y));
            bar.Visibility = Visibility.Visible;
        }
    }

    private void Placement_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is ListView lv && (lv.Tag as Border) is { } bar)
            bar.Visibility = Visibility.Collapsed;
    }

    private void Placement_Drop(object sender, DragEventArgs e)
    {
        // The bar is hidden before any early return, so it does not stay on screen after a drop
        // that moves nothing.
        if (sender is ListView listView && (listView.Tag as Border) is { } hideBar)
            hideBar.Visibility = Visibility.Collapsed;

        // The field is cleared at once, so a later drop that did not start from this list sees
        // null and is ignored.
        var dragging = _reorderItem;
        _reorderItem = null;
        if (dragging is null || sender is not ListView lv) return;

        var collection = State.Placements;
        var oldIndex = collection.IndexOf(dragging);
        if (oldIndex < 0) return;

        // The list is displayed reversed (front row first), so convert the display
        // index to the model's bottom-to-top order.
        var newIndex = collection.Count - DropIndex(lv, e.GetPosition(lv).Y);
        // The model index is computed against the list before the item is removed. Moving forward
        // shifts later items down one, hence the decrement. With 5 items, oldIndex 1 and a drop
        // above display row 0: 5 − 0 = 5, then 4, which Clamp keeps at 4 (the front). With
        // oldIndex 4 and a drop past the last row: 5 − 5 = 0, so the item moves to the back.
        if (newIndex > oldIndex) newIndex--;
        newIndex = Math.Clamp(newIndex, 0, collection.Count - 1);
        if (newIndex != oldIndex) collection.Move(oldIndex, newIndex);
    }

    // Display index (0 = front row, shown first) under pointer Y, measured from the
    // rendered rows of the reversed ItemsSource.
    private int DropIndex(ListView lv, double y)
    {
        // Rows whose container is not realized are skipped, since ContainerFromIndex returns null
        // for them. The first row whose vertical midpoint lies below the pointer gives the
        // insertion index. If no row qualifies, count means "after the last row".
        var count = State.Placements.Count;
        for (var displayIndex = 0; displayIndex < count; displayIndex++)
        {
            if (lv.ContainerFromIndex(displayIndex) is not ListViewItem container) continue;
            // The container's top-left corner is mapped into list coordinates, so the comparison
            // with the pointer Y uses the same space.
            var top = container.TransformToVisual(lv).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            if (y < top + container.ActualHeight / 2) return displayIndex;
        }
        return count;
    }

    // Y (within the list) of a boundary indicator placed before the row at displayIndex.
    private double BoundaryY(ListView lv, int index)
    {
        // An empty list, or a row without a realized container, puts the bar at Y 0.
        var count = State.Placements.Count;
        if (count == 0) return 0;
        if (index >= count)
        {
            // An index past the end (as DropIndex returns below every row) puts the bar at the
            // bottom edge of the last row instead of the top of a nonexistent one.
            if (lv.ContainerFromIndex(count - 1) is ListViewItem lastContainer)
                return lastContainer.TransformToVisual(lv).TransformPoint(new Windows.Foundation.Point(0, lastContainer.ActualHeight)).Y;
            return 0;
        }
        if (lv.ContainerFromIndex(index) is ListViewItem container)
            return container.TransformToVisual(lv).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
        return 0;
    }

    // ── Inspector section reorder ──
    // A thin bar floats as an overlay and follows the pointer between sections —
    // no ghost image drawn under the cursor.
    private string ContextKeyFor(Panel panel) => panel.Name switch
    {
        nameof(SinglePlacementPanel) => "singlePlacement",
        nameof(LibraryStickerPanel) => "libraryItem",
        nameof(MultiSelectPanel) => "multiSelect",
        nameof(SheetSettingsPanel) => "sheet",
        _ => panel.Name
    };

    private void Section_DragStarting(FenralinSection sender, object args)
    {
        // Section_DragOver refuses drags while this is null, so drags that did not start from a
        // section are not accepted as moves.
        _reorderSection = sender;
    }

    private void Section_DragOver(object sender, DragEventArgs e)
    {
        if (_reorderSection is null || sender is not Panel panel) return;
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        if (e.DragUIOverride is not null)
        {
            e.DragUIOverride.IsCaptionVisible = false;
            e.DragUIOverride.IsGlyphVisible = false;
        }

        // Only visible sections are hit-tested here, so collapsed sections never become the target
        // the bar points at.
        var visible = panel.Children.OfType<FenralinSection>()
                                   .Where(s => s.Visibility == Visibility.Visible)
                                   .ToList();
        var target = SectionUnderY(panel, visible, e.GetPosition(panel).Y);
        if (target is null)
        {
            SectionDropBar.Visibility = Visibility.Collapsed;
            return;
        }

        var pos = e.GetPosition(target);
        var below = pos.Y > target.ActualHeight / 2;
        // The boundary is mapped into InspectorScroll's coordinates, so the bar's transform is
        // measured in that element's space and not the panel's. It sits at the top or bottom edge
        // of the target depending on which half the pointer is over.
        var boundaryY = target.TransformToVisual(InspectorScroll)
                              .TransformPoint(new Windows.Foundation.Point(0, below ? target.ActualHeight : 0)).Y;
        if (SectionDropBar.RenderTransform is TranslateTransform t)
            t.Y = boundaryY;
        SectionDropBar.Visibility = Visibility.Visible;
    }

    private void Section_DragLeave(object sender, DragEventArgs e)
    {
        SectionDropBar.Visibility = Visibility.Collapsed;
    }

    private void Section_Drop(object sender, DragEventArgs e)
    {
        SectionDropBar.Visibility = Visibility.Collapsed;
        var dragged = _reorderSection;
        _reorderSection = null;
        if (dragged is null || sender is not Panel panel) return;

        // Unlike drag-over, every section child is used here, including collapsed ones, so the
        // saved order still covers sections that are hidden at the moment.
        var all = panel.Children.OfType<FenralinSection>().ToList();
        if (!all.Contains(dragged)) return;
        var y = e.GetPosition(panel).Y;
        var target = SectionUnderY(panel, all, y);
        if (target == dragged) return;

        // The dragged section is removed before targetIndex is read, so the index refers to the
        // list without it and inserting at targetIndex or targetIndex + 1 needs no further shift.
        all.Remove(dragged);
        if (target is null)
        {
            all.Add(dragged);
        }
        else
        {
            var targetIndex = all.IndexOf(target);
            var below = e.GetPosition(target).Y > target.ActualHeight / 2;
            all.Insert(below ? targetIndex + 1 : targetIndex, dragged);
        }

        // The whole new order is saved, then reapplied from preferences, so the panel is
        // rearranged by the same path used at startup.
        var keys = all.Select(s => s.SectionKey).ToArray();
        AppPreferences.SetInspectorSectionOrder(ContextKeyFor(panel), keys);
        ApplySectionOrder(panel);
    }

    // Section whose vertical range contains y (in panel coords), falling
    // back to the last section when y is past the final one.
    private FenralinSection? SectionUnderY(Panel panel, List<FenralinSection> sections, double y)
    {
        foreach (var s in sections)
        {
            // A section matches when y is above its bottom edge. Sections are tested in list
            // order, so the first one whose bottom lies below y wins.
            var top = s.TransformToVisual(panel).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            if (y < top + s.ActualHeight) return s;
        }
        return sections.Count > 0 ? sections[^1] : null;
    }

    // Reorders a panel's FenralinSection children to match the saved key order.
    // Non-section children keep their position.
    private void ApplySectionOrder(Panel panel)
    {
        var order = AppPreferences.GetInspectorSectionOrder(ContextKeyFor(panel));
        // An empty saved order leaves the panel in its declared layout.
        if (order.Length == 0) return;

        var slotIndexes = new List<int>();
        var sections = new List<FenralinSection>();
        for (var i = 0; i < panel.Children.Count; i++)
        {
            // Sections with an empty SectionKey are not collected, so they stay in place like any
            // other non-section child.
            if (panel.Children[i] is FenralinSection s && !string.IsNullOrEmpty(s.SectionKey))
            {
                slotIndexes.Add(i);
                sections.Add(s);
            }
        }
        if (sections.Count == 0) return;

        // Sections whose key is not in the saved order sort to the end. OrderBy is stable, so
        // unknown slotIndexes keep their relative order.
        var ordered = sections.OrderBy(s =>
        {
            // For example, with saved order [C, A] and sections A, B, C, the sort keys are 1,
            // MaxValue and 0, so the result is C, A, B.
            var idx = Array.IndexOf(order, s.SectionKey);
            return idx >= 0 ? idx : int.MaxValue;
        }).ToList();
        // Returning early when the order already matches avoids removing and re-inserting children
        // when nothing would change.
        if (ordered.SequenceEqual(sections)) return;

        // All slotIndexes are removed before any is reinserted. Because the slot indexes were
        // captured in ascending order, each insert then lands back in a slot that a section held
        // before, and non-section children keep their positions.
        foreach (var s in sections) panel.Children.Remove(s);
        // For example, with children [H, A, B, F, C], the slots are 1, 2 and 4. After removing A,
        // B and C and inserting C, A and B at those slots, the panel is [H, C, A, F, B], with H
        // and F at their old positions.
        for (var i = 0; i < ordered.Count; i++)
            panel.Children.Insert(slotIndexes[i], ordered[i]);
    }

    /// <summary>
    /// Each inspector panel has its own saved order, keyed through ContextKeyFor.
    /// </summary>
    private void ApplyAllSectionOrders()
    {
        ApplySectionOrder(SinglePlacementPanel);
        ApplySectionOrder(LibraryStickerPanel);
        ApplySectionOrder(MultiSelectPanel);
        ApplySectionOrder(SheetSettingsPanel);
    }

    private void ResetDashLength_Click(object sender, RoutedEventArgs e)
    {
        // Each reset handler writes the AppPreferences default straight to State, without asking
        // the user first.
        State.PerfDashLengthMm = AppPreferences.DefaultPerfCutDashLengthMm;
    }

    private void ResetDashSpace_Click(object sender, RoutedEventArgs e)
    {
        State.PerfDashSpacingMm = AppPreferences.DefaultPerfCutDashSpacingMm;
    }

    private void ResetOvercutExteriorCorners_Click(object sender, RoutedEventArgs e)
    {
        State.OvercutExteriorCorners = AppPreferences.DefaultOvercutExteriorCorners;
    }

    private void ResetOvercutExtensionLength_Click(object sender, RoutedEventArgs e)
    {
        State.OvercutExtensionMm = AppPreferences.DefaultOvercutExtensionMm;
    }

    private void ResetPreferTopDownPerfCutting_Click(object sender, RoutedEventArgs e)
    {
        State.PreferTopDownPerfCutting = AppPreferences.DefaultPreferTopDownPerfCutting;
    }

    private void ResetStickerGap_Click(object sender, RoutedEventArgs e)
    {
        State.StickerGapMm = AppPreferences.DefaultStickerGapMm;
    }

    private void ResetMaxSize_Click(object sender, RoutedEventArgs e)
    {
        // The default is kept in millimetres but State holds inches, so it is divided by 25.4. For
        // example, 76.2 mm becomes 3 inches.
        State.PackMaxStickerInches = AppPreferences.DefaultPackMaxStickerSizeMm / 25.4;
    }

    private void OpenCutSettings_Click(object sender, RoutedEventArgs e)
    {
        Owner?.CmdOpenSettings(1);
    }

    private void EditMedia_Click(object sender, RoutedEventArgs e)
    {
        // A custom media option opens its own editor by Id. Any other option, or no selection,
        // opens settings instead.
        if (State.SelectedMediaOption?.Custom is { } custom)
            Owner?.CmdEditCustomMedia(custom.Id);
        else
            Owner?.CmdOpenSettings(0);
    }

    private void RefreshCutPressureSummary()
    {
        // Returns early when the summary text element is not available, so calling this early does
        // nothing instead of failing.
        if (CutPressureSummaryText is null) return;
        var resolved = State.ResolvedCutPressure;
        // Both pressures are rounded to whole numbers for display. Math.Round uses banker's
        // rounding, so 42.5 shows as 42 and 43.5 shows as 44.
        CutPressureSummaryText.Text = L10n.Text("Inspector.cutPressureSummary",
            "Kiss {kiss} · Perf {perf}",
            ("kiss", (int)Math.Round(resolved.Kiss)),
            ("perf", (int)Math.Round(resolved.Perf)));
    }

    // ── Background controls refresh ──
    private void RefreshBackgroundControls()
    {
        var sheetHex = State.SheetBackgroundColor;
        bool hasSheetColor = HasSheetBackgroundColor();
        // A sheet colour takes precedence: an image path counts only when no non-white colour is
        // set, and the global default only when neither is set. So a sheet with colour "#FFFFFF"
        // and an image path shows the image branch.
        bool hasSheetImage = !hasSheetColor && !string.IsNullOrWhiteSpace(State.SheetBackgroundImagePath);
        bool usesGlobalDefault = !hasSheetColor && !hasSheetImage &&
                                 State.BackgroundUsesGlobalDefault &&
                                 !string.IsNullOrWhiteSpace(State.DefaultBackgroundPath);
        bool hasLibrary = State.BackgroundLibrary.Count > 0;
        bool hasGlobalDefault = !string.IsNullOrWhiteSpace(State.DefaultBackgroundPath);

        // The swatch falls back to the theme surface brush whenever there is no sheet colour,
        // including when an image or the global default is active.
        BackgroundSwatch.Background = hasSheetColor
            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(ParseHexColor(sheetHex))
            : Brush("ControlSurfaceBrush");

        if (hasSheetImage)
        {
            BackgroundSummaryTitle.Text = T("Inspector.sheetOverrideSummary", "Sheet override");
            BackgroundSummarySubtitle.Text = Path.GetFileName(State.SheetBackgroundImagePath);
            BackgroundColorButton.Visibility = Visibility.Collapsed;
            BackgroundChooseRow.Visibility = Visibility.Visible;
            BackgroundImageButton.Content = T("Common.change", "Change");
            BackgroundLibraryCombo.Visibility = hasLibrary ? Visibility.Visible : Visibility.Collapsed;
            BackgroundOverrideRow.Visibility = Visibility.Visible;
            BackgroundUseGlobalButton.Visibility = hasGlobalDefault ? Visibility.Visible : Visibility.Collapsed;
            BackgroundClearButton.Visibility = Visibility.Visible;
            BackgroundClearButton.Content = T("Common.clear", "Clear");
        }
        else if (usesGlobalDefault)
        {
            BackgroundSummaryTitle.Text = T("Inspector.globalDefaultSummary", "Global default");
            BackgroundSummarySubtitle.Text = Path.GetFileName(State.DefaultBackgroundPath);
            BackgroundColorButton.Visibility = Visibility.Collapsed;
            BackgroundChooseRow.Visibility = Visibility.Visible;
            BackgroundImageButton.Content = T("Common.override", "Change...");
            BackgroundLibraryCombo.Visibility = hasLibrary ? Visibility.Visible : Visibility.Collapsed;
            BackgroundOverrideRow.Visibility = Visibility.Visible;
            BackgroundUseGlobalButton.Visibility = Visibility.Collapsed;
            BackgroundClearButton.Visibility = Visibility.Visible;
            BackgroundClearButton.Content = T("Inspector.clearGlobalBackground", "Clear Global");
        }
        else if (hasSheetColor)
        {
            BackgroundSummaryTitle.Text = T("Inspector.backgroundColor", "Color");
            BackgroundSummarySubtitle.Text = State.SheetBackgroundColor;
            BackgroundColorButton.Visibility = Visibility.Visible;
            // In colour mode the image picker row is hidden and the colour button is shown
            // instead. The library combo and image button keep whatever state an earlier refresh
            // left them in.
            BackgroundChooseRow.Visibility = Visibility.Collapsed;
            BackgroundOverrideRow.Visibility = Visibility.Visible;
            BackgroundUseGlobalButton.Visibility = Visibility.Collapsed;
            BackgroundClearButton.Visibility = Visibility.Visible;
            BackgroundClearButton.Content = T("Common.clear", "Clear");
        }
        else
        {
            BackgroundSummaryTitle.Text = T("Inspector.noBackgroundSelected", "No background selected");
            BackgroundSummarySubtitle.Text = hasGlobalDefault
                ? T("Inspector.globalDefaultAvailable", "Global default available in Settings")
                : "";
            BackgroundColorButton.Visibility = Visibility.Visible;
            BackgroundChooseRow.Visibility = Visibility.Visible;
            BackgroundImageButton.Content = T("Common.choose", "Pick Image...");
            BackgroundLibraryCombo.Visibility = hasLibrary ? Visibility.Visible : Visibility.Collapsed;
            // With nothing set, the override row is shown only when a global default exists,
            // because its only visible button then is "use global".
            BackgroundOverrideRow.Visibility = hasGlobalDefault ? Visibility.Visible : Visibility.Collapsed;
            BackgroundUseGlobalButton.Visibility = hasGlobalDefault ? Visibility.Visible : Visibility.Collapsed;
            BackgroundClearButton.Visibility = Visibility.Collapsed;
        }
    }

    private bool HasSheetBackgroundColor()
    {
        // White, with or without a leading '#' and in any letter case, counts as no sheet colour,
        // so white sheets take the "no background" or image branches.
        var hex = State.SheetBackgroundColor?.Trim();
        return !string.IsNullOrWhiteSpace(hex) &&
               !hex.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase) &&
               !hex.Equals("FFFFFF", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts six hex digits with an optional leading '#' and surrounding whitespace; anything
    /// else, including three-digit shorthand or null, gives opaque white. For example, "#1A2B3C"
    /// yields A=255, R=26, G=43, B=60.
    /// </summary>
    private static Windows.UI.Color ParseHexColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return Microsoft.UI.Colors.White;
        var h = hex.Trim().TrimStart('#');
        if (h.Length == 6 &&
            byte.TryParse(h.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out var r) &&
            byte.TryParse(h.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var g) &&
            byte.TryParse(h.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
            return Windows.UI.Color.FromArgb(255, r, g, b);
        return Microsoft.UI.Colors.White;
    }
}
