/*
 * Turns toolbar and menu commands into edits of the selected sheet placements, stickers and cut
 * layers. Most mutating commands share one order: gather the selection, return early when it is
 * empty (or the layout is locked), push an undo snapshot, change the placement models, raise a
 * State notification, then redraw with RenderPlacements. The public Cmd methods let other views
 * reach the same logic; many just call the matching click handler with a new RoutedEventArgs. Copy
 * and paste share the copiedPlacements and copiedStickers buffers. The cut-layer commands first
 * call EnsureStickerForSelectedPlacement, so a sticker matching the selected placement exists and
 * is selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using BriroLia.Device;
using BriroLia.Models;
using BriroLia.Views;
using UiColor = Windows.UI.Color;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using MediaColor = Windows.UI.Color;
using MediaPoint = Windows.Foundation.Point;
using MediaRect = Windows.Foundation.Rect;
using MediaSize = Windows.Foundation.Size;
using Windows.ApplicationModel.DataTransfer;
namespace BriroLia;

public sealed partial class MainWindow
{
    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        // An empty selection returns before the buffers are cleared, so an earlier copy survives a
        // copy with nothing selected.
        var placements = SelectedPlacements().ToList();
        if (placements.Count == 0)
        {
            return;
        }
        // Each copy replaces the buffers. Stickers are keyed by Id, so several placements of one
        // sticker keep a single entry, and a placement whose sticker is missing is still copied
        // without one.
        copiedPlacements.Clear();
        copiedStickers.Clear();
        foreach (var placement in placements)
        {
            copiedPlacements.Add(ClonePlacement(placement, 0));
            var sticker = State.Stickers.FirstOrDefault(candidate => candidate.Id == placement.StickerId);
            if (sticker != null)
            {
                copiedStickers[sticker.Id] = sticker;
            }
        }
        UpdateCommandStates();
    }

    private void PastePlacement_Click(object sender, RoutedEventArgs e)
    {
        // Returning here skips the undo snapshot, so pasting with an empty buffer leaves no undo
        // entry.
        if (copiedPlacements.Count == 0)
        {
            return;
        }
        PushUndoSnapshot();
        // Only stickers missing from the document are added (for example after they were removed
        // since the copy), so pasting into the same document adds none.
        foreach (var sticker in copiedStickers.Values)
        {
            if (!State.Stickers.Any(candidate => candidate.Id == sticker.Id))
            {
                State.AddSticker(sticker, T("Document.documentAssetsGroup", "Document Assets"), StickerGroupRole.DocumentAssets);
            }
        }
        // Each paste clones the buffered copies again, passing 16 where the copy step passed 0,
        // and leaves the buffer untouched for further pastes.
        var pasted = copiedPlacements.Select(copy => ClonePlacement(copy, 16)).ToList();
        foreach (var placement in pasted)
        {
            State.Placements.Add(placement);
        }
        // pasted has at least one item because of the guard above; the last one becomes the
        // primary selection and every pasted placement joins the multi-selection.
        State.SelectedPlacement = pasted[^1];
        State.SelectedPlacementIds.Clear();
        foreach (var placement in pasted)
        {
            State.SelectedPlacementIds.Add(placement.Id);
        }
        State.NotifyTransformChanged();
        RenderPlacements();
    }

    private void BringForward_Click(object sender, RoutedEventArgs e) => MoveSelectedPlacement(1);

    private void SendBackward_Click(object sender, RoutedEventArgs e) => MoveSelectedPlacement(-1);

    private void ResetAspect_Click(object sender, RoutedEventArgs e)
    {
        var placements = SelectedPlacements().ToList();
        if (placements.Count == 0)
        {
            return;
        }
        PushUndoSnapshot();
        foreach (var placement in placements)
        {
            var sticker = State.Stickers.FirstOrDefault(candidate => candidate.Id == placement.StickerId);
            // A sticker with zero or negative size is skipped; otherwise the aspect division below
            // could divide by zero.
            if (sticker is null || sticker.WidthMm <= 0 || sticker.HeightMm <= 0)
            {
                continue;
            }
            // Keeps the placement's area and takes the sticker's aspect. Example: a 40 x 10 mm
            // placement (area 400) of a 20 x 20 mm sticker (aspect 1) becomes sqrt(400) = 20 mm
            // wide and 20 / 1 = 20 mm high.
            var area = placement.WidthMm * placement.HeightMm;
            var aspect = sticker.WidthMm / sticker.HeightMm;
            placement.WidthMm = Math.Sqrt(area * aspect);
            placement.HeightMm = placement.WidthMm / aspect;
        }
        State.NotifyPlacementEdited();
        RenderPlacements();
    }

    private void CenterHorizontal_Click(object sender, RoutedEventArgs e)
    {
        if (State.LayoutLocked)
        {
            return;
        }
        var placements = SelectedPlacements().ToList();
        if (placements.Count == 0)
        {
            return;
        }
        PushUndoSnapshot();
        // Each placement is centred on the sheet by itself, not as a group. Example: sheet width
        // 600 DIP, bounds left 100 and width 80 give a centre of 140, so X moves by 300 - 140 =
        // 160.
        foreach (var placement in placements)
        {
            var bounds = SelectionBoundsLocal(placement);
            placement.X += SheetView.Width / 2 - (bounds.Left + bounds.Width / 2);
        }
        State.NotifyPlacementEdited();
        RenderPlacements();
    }

    private void CenterVertical_Click(object sender, RoutedEventArgs e)
    {
        if (State.LayoutLocked)
        {
            return;
        }
        var placements = SelectedPlacements().ToList();
        if (placements.Count == 0)
        {
            return;
        }
        PushUndoSnapshot();
        foreach (var placement in placements)
        {
            var bounds = SelectionBoundsLocal(placement);
            placement.Y += SheetView.Height / 2 - (bounds.Top + bounds.Height / 2);
        }
        State.NotifyPlacementEdited();
        RenderPlacements();
    }

    private void AlignLeft_Click(object sender, RoutedEventArgs e) => AlignSelected("left");

    private void AlignRight_Click(object sender, RoutedEventArgs e) => AlignSelected("right");

    private void AlignTop_Click(object sender, RoutedEventArgs e) => AlignSelected("top");

    private void AlignBottom_Click(object sender, RoutedEventArgs e) => AlignSelected("bottom");

    /// <summary>
    /// The edge names come from the four Align handlers and CmdAlign. Each placement is moved
    /// against the sheet edge by itself, so a multi-selection ends up stacked on that edge rather
    /// than aligned to the group's bounds.
    /// </summary>
    private void AlignSelected(string edge)
    {
        if (State.LayoutLocked)
        {
            return;
        }
        var placements = SelectedPlacements().ToList();
        if (placements.Count == 0)
        {
            return;
        }
        PushUndoSnapshot();
        foreach (var placement in placements)
        {
            var bounds = SelectionBoundsLocal(placement);
            // Moves use the selection bounds rather than X or Y, so a rotated placement or a cut
            // line smaller than the image still touches the edge. An unmatched edge string moves
            // nothing, but the undo snapshot and notification above still happen.
            switch (edge)
            {
                case "left": placement.X -= bounds.Left; break;
                case "right": placement.X += SheetView.Width - bounds.Right; break;
                case "top": placement.Y -= bounds.Top; break;
                case "bottom": placement.Y += SheetView.Height - bounds.Bottom; break;
            }
        }
        State.NotifyPlacementEdited();
        RenderPlacements();
    }

    private void DistributeHorizontal_Click(object sender, RoutedEventArgs e)
    {
        // Sorting by X fixes the leftmost and rightmost placements as end points; fewer than three
        // leaves nothing in between to space.
        var placements = SelectedPlacements().OrderBy(p => p.X).ToList();
        if (placements.Count < 3)
        {
            return;
        }
        PushUndoSnapshot();
        var start = placements.First().X;
        // Spacing uses the placements' X values, not their widths. Example: X of 0, 10 and 100
        // give step (100 - 0) / 2 = 50, so the middle one moves to 50.
        var step = (placements.Last().X - start) / (placements.Count - 1);
        for (var i = 1; i < placements.Count - 1; i++)
        {
            placements[i].X = start + step * i;
        }
        State.NotifyPlacementEdited();
        RenderPlacements();
    }

    private void DistributeVertical_Click(object sender, RoutedEventArgs e)
    {
        // Same as the horizontal case on Y: the topmost and bottommost stay put and the rest get
        // even Y steps between them.
        var placements = SelectedPlacements().OrderBy(p => p.Y).ToList();
        if (placements.Count < 3)
        {
            return;
        }
        PushUndoSnapshot();
        var start = placements.First().Y;
        var step = (placements.Last().Y - start) / (placements.Count - 1);
        for (var i = 1; i < placements.Count - 1; i++)
        {
            placements[i].Y = start + step * i;
        }
        State.NotifyPlacementEdited();
        RenderPlacements();
    }

    private void MoveSelectedPlacement(int direction)
    {
        var placements = SelectedPlacements().ToList();
        if (placements.Count == 0)
        {
            return;
        }
        PushUndoSnapshot();
        // Placements are moved one index at a time, starting with the one nearest the direction of
        // travel, so a selected neighbour has already moved out of the way.
        var selectedIds = new HashSet<Guid>(placements.Select(p => p.Id));
        var ordered = direction > 0
            ? placements.OrderByDescending(p => State.Placements.IndexOf(p))
            : placements.OrderBy(p => State.Placements.IndexOf(p));
        // Example, moving forward in a list of 5 with indices 2 and 3 selected: index 3 moves to 4
        // first, then index 2 moves to 3. Working from the other end, index 2 would meet its
        // selected neighbour and be skipped.
        foreach (var placement in ordered.ToList())
        {
            var current = State.Placements.IndexOf(placement);
            var destination = current + direction;
            // A placement already at the front or back, or no longer in the list, stays where it
            // is.
            if (current < 0 || destination < 0 || destination >= State.Placements.Count)
            {
                continue;
            }

            // Never swaps two selected placements. If the front one of a selected block cannot
            // move, the rest are skipped too, so the block keeps its order and stays together.
            if (selectedIds.Contains(State.Placements[destination].Id))
            {
                continue;
            }

            State.Placements.Move(current, destination);
        }
        State.NotifyPlacementOrderChanged();
        RenderPlacements();
    }

    public void CmdAlign(string edge) => AlignSelected(edge);

    public void CmdCenterHorizontal() => CenterHorizontal_Click(this, new RoutedEventArgs());

    public void CmdCenterVertical() => CenterVertical_Click(this, new RoutedEventArgs());

    public void CmdResetAspect() => ResetAspect_Click(this, new RoutedEventArgs());

    public void CmdFitSelectedToSheet()
    {
        // Works only on the primary SelectedPlacement, not on the whole multi-selection.
        if (State.LayoutLocked || State.SelectedPlacement is not { } placement)
        {
            return;
        }
        PushUndoSnapshot();
        FitPlacementToSheet(placement);
        State.NotifyPlacementEdited();
        State.NotifyTransformChanged();
        RenderPlacements();
    }

    public void CmdPlaceSelectedStickerFitted()
    {
        if (State.SelectedSticker is not { } sticker)
        {
            return;
        }
        // PlaceStickerOnSheet is called with null as its second argument. The fit step runs only
        // if the selected placement afterwards belongs to this sticker; any other result returns
        // without fitting.
        PlaceStickerOnSheet(sticker, null);
        if (State.SelectedPlacement is not { } placement || placement.StickerId != sticker.Id)
        {
            return;
        }
        FitPlacementToSheet(placement);
        State.NotifyPlacementEdited();
        State.NotifyTransformChanged();
        RenderPlacements();
    }

    /// <summary>
    /// The cut outline's box in the placement's own unrotated frame, in DIP from its top-left
    /// corner; the whole placement when there is no cut line.
    /// </summary>
    private (double X, double Y, double W, double H) UprightPathBounds(PlacementItem placement)
    {
        double w = MmToDip(placement.WidthMm), h = MmToDip(placement.HeightMm);
        // With no cut line, the box is the full placement starting at 0, 0.
        return CutBoundsLocalPt(placement, w, h) ?? (0, 0, w, h);
    }

    private void FitPlacementToSheet(PlacementItem placement)
    {
        // The 0.5 DIP added to the safety margin keeps the fitted outline just inside the margin
        // rather than on it.
        var marginDip = MmToDip(State.SafetyMarginMm) + 0.5;
        var availableWidth = SheetView.Width - 2 * marginDip;
        var availableHeight = SheetView.Height - 2 * marginDip;
        if (availableWidth <= 0 || availableHeight <= 0)
        {
            return;
        }
        var (startOriginX, startOriginY, width, height) = UprightPathBounds(placement);
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // Compares the largest scale for the upright and the quarter-turned shape. Example: 380 x
        // 280 DIP free space and a 100 x 200 box give min(3.8, 1.4) = 1.4 upright and min(1.9,
        // 2.8) = 1.9 turned, so the placement is turned.
        var widthFit = Math.Min(availableWidth / width, availableHeight / height);
        var rotatedFit = Math.Min(availableWidth / height, availableHeight / width);
        var rotationDegrees = NormalizeSignedDeg(placement.RotationDegrees);
        // The 1.0001 factor keeps a shape upright unless turning clearly gains, so a square does
        // not flip. A turn goes to -90 when the current angle is below -45 and to 90 otherwise.
        // Without a turn, angles beyond ±135 snap to 180 and the rest to 0.
        placement.RotationDegrees = rotatedFit > widthFit * 1.0001 ? (rotationDegrees < -45 ? -90 : 90) : Math.Abs(rotationDegrees) > 135 ? 180 : 0;
        const int iterations = 4;
        var isQuarterTurn = Math.Abs(Math.Abs(placement.RotationDegrees) - 90) < 1;
        // The cut box is measured again after each rescale because it need not grow in the same
        // proportion as the placement. Up to four passes close the gap, and a pass stops early
        // once the needed scale is within 0.0001 of 1.
        for (var i = 0; i < iterations; i++)
        {
            var uprightWidth = isQuarterTurn ? height : width;
            var uprightHeight = isQuarterTurn ? width : height;
            var scale = Math.Min(availableWidth / uprightWidth, availableHeight / uprightHeight);
            if (Math.Abs(scale - 1) < 0.0001)
            {
                break;
            }
            placement.WidthMm *= scale;
            placement.HeightMm *= scale;
            (startOriginX, startOriginY, width, height) = UprightPathBounds(placement);
        }

        var fittedWidth = MmToDip(placement.WidthMm);
        var fittedHeight = MmToDip(placement.HeightMm);
        // Offset of the cut box centre from the placement centre in the unrotated frame. With no
        // cut line it is 0, 0, so X and Y land exactly on the sheet centre.
        var localX = startOriginX + width / 2 - fittedWidth / 2;
        var localY = startOriginY + height / 2 - fittedHeight / 2;
        var rotation = placement.RotationDegrees * Math.PI / 180;
        // The offset is rotated by the final angle and subtracted from the sheet centre, so the
        // cut box centre, not the image centre, sits in the middle of the sheet.
        placement.X = SheetView.Width / 2 - (localX * Math.Cos(rotation) - localY * Math.Sin(rotation));
        placement.Y = SheetView.Height / 2 - (localX * Math.Sin(rotation) + localY * Math.Cos(rotation));
    }

    public void CmdBringForward() => MoveSelectedPlacement(1);

    public void CmdSendBackward() => MoveSelectedPlacement(-1);

    public void CmdPackSheet() => PackSheet_Click(this, new RoutedEventArgs());

    public void CmdRemoveSelected() => RemoveSelected_Click(this, new RoutedEventArgs());

    public void CmdDuplicateSelected() => DuplicateSelected_Click(this, new RoutedEventArgs());

    public void CmdApplyMediaSelection() => ApplyMediaSelection(updatePrintOnly: true);

    public void CmdPlaceSelectedSticker()
    {
        if (State.SelectedSticker is not null) PlaceStickerOnSheet(State.SelectedSticker, null);
    }

    public void CmdRemoveSelectedSticker() => RemoveSticker_Click(this, new RoutedEventArgs());

    public void CmdRemoveBackground()
    {
        // The background removal task is started and not awaited here.
        if (State.ActiveSticker is { } s) _ = RemoveStickerBackgroundAsync(s);
    }

    public void CmdRenameSelectedSticker() => RenameStickerContext_Click(this, new RoutedEventArgs());

    public void CmdSaveSelectedAsFenralin() => SaveStickerAsFenralinContext_Click(this, new RoutedEventArgs());

    public void CmdSelectPlacement(PlacementItem placement) => State.SelectPlacement(placement, false);

    public void CmdDuplicatePlacement(PlacementItem placement)
    {
        // Selects the given placement first, because the duplicate handler acts on the current
        // selection.
        State.SelectPlacement(placement, false);
        DuplicateSelected_Click(this, new RoutedEventArgs());
    }

    public void CmdTogglePlacementVisible(PlacementItem placement)
    {
        PushUndoSnapshot();
        placement.Visible = !placement.Visible;
        State.NotifyPlacementEdited();
        RenderPlacements();
    }

    public void CmdToggleCutLayerVisible(CutLayerDto layer)
    {
        EnsureStickerForSelectedPlacement();
        // Uses the instance held in State.SelectedCutLayers when one has the same Id, so the
        // change lands on the object the layer list shows.
        var resolved = State.SelectedCutLayers.FirstOrDefault(candidate => candidate.Id == layer.Id) ?? layer;
        State.ImageLayerSelected = false;
        State.SelectedCutLayer = resolved;
        State.LayerExplicitlySelected = true;
        // Selects the layer explicitly, then sets SelectedCutLayerVisible to the opposite of that
        // layer's current Visible. The placements are synced from the sticker and the outline is
        // regenerated without awaiting it.
        State.SelectedCutLayerVisible = !resolved.Visible;
        SyncStickerPlacements(State.SelectedSticker);
        State.RefreshSelectedCutLayers();
        RenderPlacements();
        _ = RegenerateUnifiedOutlineIfNeededAsync(State.SelectedSticker);
    }

    public void CmdDeletePlacement(PlacementItem placement)
    {
        PushUndoSnapshot();
        State.Placements.Remove(placement);
        // When the removed placement was the primary selection, the first remaining placement
        // takes its place, or null once the sheet is empty.
        if (ReferenceEquals(State.SelectedPlacement, placement))
        {
            State.SelectedPlacement = State.Placements.FirstOrDefault();
        }
        State.NotifyPlacementEdited();
        RenderPlacements();
    }

    public void CmdStartPrint() => Print_Click(this, new RoutedEventArgs());

    public void CmdOpenDevicePicker() => DeviceStatus_Tapped(this, null);

    public void CmdShowPrinterMenu(FrameworkElement anchor)
    {
        // A new flyout is built on each call, so the list reflects the current targets. The
        // preferred printer is checked, a separator appears only when there are targets, and the
        // scan item always comes last.
        var targets = deviceManager.GetAvailablePrintTargets();
        var menu = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        foreach (var target in targets)
        {
            var item = new Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem { Text = target.Name, IsChecked = target.Id == State.PreferredPrinterId };
            item.Click += (_, _) => SetPreferredPrintTarget(target);
            menu.Items.Add(item);
        }
        if (targets.Count > 0)
        {
            menu.Items.Add(new Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
        }
        var scanItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = T("Toolbar.scanForPrinters", "Scan for Printers"), Icon = MenuGlyph("\uEF9D") };
        scanItem.Click += async (_, _) => await ShowDevicePickerAsync();
        menu.Items.Add(scanItem);
        menu.ShowAt(anchor);
    }

    public void CmdShowPrintJob(PrintQueueItem job)
    {
        State.ShowPrintJob(job);
        _ = LoadMiniSheetPreview(job);
        CancelJobButton.Visibility = job.IsActive ? Visibility.Visible : Visibility.Collapsed;
        CancelJobButton.IsEnabled = job.IsActive;
        PrintAnotherButton.Visibility = job.CanReprint ? Visibility.Visible : Visibility.Collapsed;
        // The label depends on whether the job's Status equals "Done", and is upper-cased with the
        // current culture.
        PrintAnotherButton.Content = (job.Status == "Done"
            ? T("Common.printAnother", "Print another")
            : T("Progress.printAgain", "Print again")).ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    }

    public void CmdCancelPrintJob(PrintQueueItem job)
    {
        if (!job.IsActive)
        {
            return;
        }
        CancelPrintJob(job);
    }

    public void CmdPickSheetBackgroundImage() => PickSheetBackgroundImage();

    /// <summary>
    /// A colour replaces any background image and stops following the global default.
    /// </summary>
    public void CmdSetSheetBackgroundColor(string hex)
    {
        State.SheetBackgroundColor = hex;
        State.SheetBackgroundImagePath = null;
        State.BackgroundUsesGlobalDefault = false;
        ApplySheetBackground();
    }

    public void CmdUseSheetBackgroundLibraryItem(BackgroundLibraryItem item)
    {
        // A library item whose file no longer exists changes nothing. Otherwise the image is set
        // over a white colour.
        if (!File.Exists(item.Path))
        {
            return;
        }
        State.SheetBackgroundImagePath = item.Path;
        State.SheetBackgroundColor = "#FFFFFF";
        State.BackgroundUsesGlobalDefault = false;
        ApplySheetBackground();
    }

    public void CmdUseGlobalSheetBackground() => UseDefaultBackground_Click(this, new RoutedEventArgs());

    public void CmdClearSheetBackground()
    {
        State.SheetBackgroundImagePath = null;
        State.SheetBackgroundColor = "#FFFFFF";
        State.BackgroundUsesGlobalDefault = false;
        ApplySheetBackground();
    }

    private void EnsureStickerForSelectedPlacement()
    {
        // Does nothing with no selected placement. When the placement's StickerId matches no
        // sticker, a sticker is rebuilt from the placement's own id, name, file, size, path and
        // cut layers and added to the document.
        if (State.SelectedPlacement is not { } placement)
        {
            return;
        }
        var sticker = State.Stickers.FirstOrDefault(candidate => candidate.Id == placement.StickerId);
        if (sticker is null)
        {
            sticker = new StickerItem
            {
                Id = placement.StickerId,
                Name = placement.Name,
                FilePath = placement.FilePath,
                WidthMm = placement.WidthMm,
                HeightMm = placement.HeightMm,
                SvgPathData = placement.SvgPathData
            };
            sticker.CutLayers.AddRange(placement.CutLayers);
            State.Stickers.Add(sticker);
        }
        // SelectedSticker is assigned only when it is a different object, so selecting the same
        // sticker again writes nothing.
        if (!ReferenceEquals(State.SelectedSticker, sticker))
        {
            State.SelectedSticker = sticker;
        }
    }

    public async void CmdAddCutLayer(string kind)
    {
        EnsureStickerForSelectedPlacement();
        if (State.SelectedSticker is not { } sticker)
        {
            return;
        }
        // The rectangle, ellipse and shape layers are added only if the size prompt returns true.
        // A path or draw layer is added at once and opens the node editor. An unknown kind adds
        // nothing.
        switch (kind)
        {
            case "trace":
                AddTraceCutLayer_Click(this, new RoutedEventArgs());
                break;
            case "svg":
                ImportSvgCutLayer();
                break;
            case "rect":
                {
                    var layer = CreateRectangleCutLayer(sticker, NextCutLayerName(sticker));
                    if (await PromptInitialLayerSizeAsync(layer, sticker))
                    {
                        AddCutLayer(sticker, layer);
                    }
                    break;
                }
            case "ellipse":
                {
                    var layer = CreateEllipseCutLayer(sticker, NextCutLayerName(sticker));
                    if (await PromptInitialLayerSizeAsync(layer, sticker))
                    {
                        AddCutLayer(sticker, layer);
                    }
                    break;
                }
            case "path":
            case "draw":
                AddCutLayer(sticker, CreateDrawPathCutLayer(sticker));
                if (State.SelectedPlacement is { } drawPlacement) EnterPathEditing(drawPlacement);
                break;
            case "shape":
            case "star":
                {
                    var layer = CreateShapeCutLayer(sticker, CutShapeDto.Star(5, 0.48));
                    if (await PromptInitialLayerSizeAsync(layer, sticker))
                    {
                        AddCutLayer(sticker, layer);
                    }
                    break;
                }
            case "polygon":
                {
                    var layer = CreateShapeCutLayer(sticker, CutShapeDto.Polygon(6));
                    if (await PromptInitialLayerSizeAsync(layer, sticker))
                    {
                        AddCutLayer(sticker, layer);
                    }
                    break;
                }
            case "heart":
                {
                    var layer = CreateShapeCutLayer(sticker, CutShapeDto.Heart());
                    if (await PromptInitialLayerSizeAsync(layer, sticker))
                    {
                        AddCutLayer(sticker, layer);
                    }
                    break;
                }
        }
    }

    public void CmdDeleteCutLayer()
    {
        EnsureStickerForSelectedPlacement();
        DeleteCutLayer(State.SelectedCutLayer);
    }

    public void CmdDeleteCutLayer(CutLayerDto layer)
    {
        EnsureStickerForSelectedPlacement();
        State.SelectedCutLayer = layer;
        DeleteCutLayer(layer);
    }

    public void CmdSelectCutLayer(CutLayerDto layer)
    {
        EnsureStickerForSelectedPlacement();
        State.ImageLayerSelected = false;
        // Clicking the layer that is already explicitly selected clears the explicit choice.
        // Selection then falls back to the placement's only layer, or to null when it has several
        // or none.
        if (State.LayerExplicitlySelected && State.SelectedCutLayer?.Id == layer.Id)
        {
            State.LayerExplicitlySelected = false;
            var placement = State.SelectedPlacement;
            if (placement is not null) State.SelectedCutLayer = placement.CutLayers.Count == 1 ? placement.CutLayers[0] : null;
            RefreshCutPathNodes();
            State.NotifyCutLayerSelection();
            SheetCanvasControl?.Invalidate();
        }
        else
        {
            State.SelectedCutLayer = layer;
            State.LayerExplicitlySelected = true;
            RefreshCutPathNodes();
            if (State.IsPathEditing) RenderNodeEditor();
            SheetCanvasControl?.Invalidate();
        }
    }

    public void CmdSelectImageLayer()
    {
        State.ImageLayerSelected = true;
        // Choosing the image layer also clears any selected path nodes, so node edits cannot act
        // on a path that is no longer the active layer.
        State.SelectedCutPathNode = null;
        State.SelectedCutPathNodes.Clear();
        SheetCanvasControl?.Invalidate();
    }

    public void CmdStepUpFromImageLayer()
    {
        State.ImageLayerSelected = false;
        if (State.SelectedPlacement is { } placement)
            State.SelectedCutLayer = placement.CutLayers.Count == 1 ? placement.CutLayers[0] : null;
        State.NotifyCutLayerSelection();
        SheetCanvasControl?.Invalidate();
    }

    public bool CmdToggleEditPath()
    {
        EnsureStickerForSelectedPlacement();
        var placement = State.SelectedPlacement;
        var sticker = State.SelectedSticker;
        // Resolved before the branch, so the layer selection is updated whether editing starts or
        // ends.
        var layer = ResolveEditableCutLayer(updateSelection: true);
        if (State.IsPathEditing)
        {
            // Pending node edits are saved before editing ends, so they are kept. Editing starts
            // only when a placement, a sticker and an editable layer are all present. The return
            // value reports the resulting mode.
            SavePendingPathEdits();
            State.NotifyTransformChanged();
            State.EndPathEditing();
        }
        else
        {
            if (placement is not null && sticker is not null && layer is not null)
            {
                State.BeginPathEditing(sticker.Id, placement.Id);
                RefreshCutPathNodes();
            }
        }
        RenderPlacements();
        RenderNodeEditor();
        return State.IsPathEditing;
    }

    public bool IsPathEditMode => State.IsPathEditing;

    public void CmdDrawNewSubpath()
    {
        EnsureStickerForSelectedPlacement();
        var placement = State.SelectedPlacement;
        var sticker = State.SelectedSticker;
        var layer = ResolveEditableCutLayer(updateSelection: true);
        if (placement is null || sticker is null || layer is null)
        {
            return;
        }
        // Starts path editing if needed, so a new subpath can be drawn straight from normal mode.
        if (!State.IsPathEditing)
        {
            State.BeginPathEditing(sticker.Id, placement.Id);
            RefreshCutPathNodes();
        }
        State.IsDrawingNewSubpath = true;
        RenderPlacements();
        RenderNodeEditor();
    }

    public void CmdBakeCutLayerMargin() => BakeCutLayerMargin_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Writes the selected layer's outline as it is cut (merged, rounded and offset by its margin)
    /// into the layer itself, then zeroes the margin and corner radius so the line stays where it
    /// was. A layer with no margin, or an offset the core cannot make, is left alone.
    /// </summary>
    private void BakeCutLayerMargin_Click(object sender, RoutedEventArgs e)
    {
        EnsureStickerForSelectedPlacement();
        var sticker = State.SelectedSticker ?? State.ActiveSticker;
        var layer = ResolveEditableCutLayer(updateSelection: true);
        if (sticker is null || layer?.Path is null) return;
        // A layer without its own margin uses the document-wide CutMarginMm. A margin below 0.001
        // mm counts as none.
        if (Math.Abs(layer.CutMarginMM ?? State.CutMarginMm) < 0.001) return;
        // The selected placement's size is preferred over the sticker's, so the offset is computed
        // at the size shown on the sheet.
        var width = State.SelectedPlacement?.WidthMm ?? sticker.WidthMm;
        var height = State.SelectedPlacement?.HeightMm ?? sticker.HeightMm;
        if (ModifiedPathForLayer(layer, width, height) is not { } baked) return;

        // The undo snapshot is taken only after the modified path exists, so a failed offset
        // leaves no undo entry.
        PushUndoSnapshot();
        layer.Path = baked;
        var svg = MacCutPathToSvg(baked);
        layer.PathData = svg;
        layer.SvgPathData = svg;
        // Margin, corner radius and merged outline are cleared because the baked path already
        // contains them. Applying them again would offset the line a second time.
        layer.CutMarginMM = 0;
        layer.CornerRadiusMM = 0;
        layer.MergeSingleOutline = false;
        layer.MergedOutlinePath = null;
        layer.NotifyDisplayChanged();
        // The sticker's own outline is refreshed from its first visible cut layer, and the caches
        // are cleared, so drawing and saving use the baked path.
        sticker.SvgPathData = FirstVisibleCutPath(sticker);
        SyncStickerPlacements(sticker);
        ClearCutPathCaches();
        SaveAutoLibrary();
        State.NotifyCutLayerSelection();
        RefreshCutPathNodes();
        RenderPlacements();
    }

    public void CmdSmoothCutPath()
    {
        var editable = CurrentEditableCutPath();
        if (editable is null)
        {
            return;
        }
        PushUndoSnapshot();
        SmoothCutPathProgressively(editable);
        // Commits at the selected node's subpath and node index, or 0, 0 when no node is selected.
        CommitEditableCutPath(editable, State.SelectedCutPathNode?.SubpathIndex ?? 0, State.SelectedCutPathNode?.NodeIndex ?? 0);
    }
}
