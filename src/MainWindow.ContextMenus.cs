using System;
using System.Linq;

namespace BriroLia
{
    partial class MainWindow
    {
       /// <summary>
       /// Outside path editing, a double-tap on a placement enters path editing, unless the layout
       /// is locked, in which case it replaces the sticker's image instead. Inside path editing, it
       /// toggles a node, closes an open drawn path, or leaves editing, in that order of
       /// precedence.
       /// </summary>
       void CanvasHost_DoubleTapped(object sender, global::Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
        {
            var p = ScreenToWorld(e.GetPosition(CanvasHost));
            if (!State.IsPathEditing)
            {
                if (HitTest(p) is { } target)
                {
                    if (State.LayoutLocked)
                    {
                        // An already-selected placement keeps the current multi-selection; only an
                        // unselected one replaces it.
                        if (!State.SelectedPlacementIds.Contains(target.Id))
                        {
                            State.SelectPlacement(target, false);
                        }

                        var sticker = State.Stickers.FirstOrDefault(s => s.Id == target.StickerId);
                        if (sticker is not null)
                        {
                            ReplaceImageForSticker(sticker, target);
                        }

                        // Returning here means a locked layout never enters path editing by
                        // double-tap.
                        return;
                    }

                    EnterPathEditing(target);
                }

                return;
            }

            // Only hits with part 0 toggle smoothing; hits on any other part fall through to the
            // close-or-exit branches.
            if (HitTestEditNode(p) is { } hit && hit.part == 0)
            {
                // The toggle handler gets empty event args, so the node it acts on is set on State
                // first.
                State.SelectedCutPathNode = hit.node;
                ToggleCutPathNodeSmooth_Click(this, new global::Microsoft.UI.Xaml.RoutedEventArgs());
            }
            else if (CloseOpenDrawPath())
            {
                // Closing a drawn path keeps path editing active, and the early return skips the
                // trailing invalidate so it runs only once.
                SheetCanvasControl?.Invalidate();
                return;
            }
            else
            {
                // A double-tap that neither hits a node body nor closes a path ends the editing
                // session.
                ExitPathEditing();
            }

            SheetCanvasControl?.Invalidate();
        }

        /// <summary>
        /// Does nothing, and leaves the interaction state untouched, when no sticker or editable
        /// cut layer can be resolved for the placement.
        /// </summary>
        void EnterPathEditing(BriroLia.Models.PlacementItem placement)
        {
            if (placement is null)
            {
                return;
            }

            if (!State.SelectedPlacementIds.Contains(placement.Id))
            {
                State.SelectPlacement(placement, false);
            }

            // Must run before SelectedSticker is read below, so the selected placement has a
            // sticker to edit.
            EnsureStickerForSelectedPlacement();

            var editSticker = State.SelectedSticker;
            var editCutLayer = ResolveEditableCutLayer(true);
            if (editSticker is null || editCutLayer is null)
            {
                return;
            }

            // Clears drag, marquee and snap state from normal mode before the editing session
            // begins, so no gesture in progress carries over.
            ResetCanvasInteractionState();
            State.BeginPathEditing(editSticker.Id, placement.Id);
            RefreshCutPathNodes();
            RenderPlacements();
            RenderNodeEditor();
        }

        void ExitPathEditing()
        {
            if (!State.IsPathEditing)
            {
                return;
            }

            // Pending edits are saved while the session is still active, before EndPathEditing
            // clears it.
            SavePendingPathEdits();
            State.EndPathEditing();
            ResetCanvasInteractionState();
            RenderPlacements();
            RenderNodeEditor();
        }

        /// <summary>
        /// Resets every transient gesture field. Both entering and leaving path editing call this,
        /// so a half-finished drag or marquee never survives a mode switch.
        /// </summary>
        void ResetCanvasInteractionState()
        {
            isDragging = false;
            placementDragMoved = false;
            draggedPlacement = null;
            _pendingClickCollapse = null;
            dragStartPositions.Clear();
            _editMarquee = false;
            _editNode = null;
            _groupSnap = null;
            // -1 means no bounding-box handle is grabbed.
            _bboxHandle = -1;
            _editDragMoved = false;
            _freehandDrawing = false;
            ClearSnapGuides();
        }

       void CanvasHost_RightTapped(object sender, global::Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
        {
            // The raw control position places the menu, and the world position is used for hit
            // testing.
            var raw = e.GetPosition(CanvasHost);
            var p = ScreenToWorld(raw);
            if (State.IsPathEditing)
            {
                // Only hits with part 0 get the node menu; other parts fall through to the
                // placement checks.
                if (HitTestEditNode(p) is { } hit && hit.part == 0)
                {
                    ShowPathNodeContextMenu(hit.node, raw);
                    e.Handled = true;
                    return;
                }
                var target = HitTest(p);
                // While editing one placement's path, right-clicking another placement shows
                // nothing but still marks the event handled.
                if (target is not null && target.Id != State.PathEditPlacementId)
                {
                    e.Handled = true;
                    return;
                }

                if (target is not null)
                {
                    ShowPlacementContextMenu(target, raw);
                }
                else
                {
                    ShowCanvasContextMenu(raw);
                }

                e.Handled = true;
                return;
            }
            var placement = HitTest(p);
            if (placement is not null)
            {
                if (!State.SelectedPlacementIds.Contains(placement.Id))
                {
                    State.SelectPlacement(placement, false);
                }
                ShowPlacementContextMenu(placement, raw);
            }
            else
            {
                ShowCanvasContextMenu(raw);
            }

            // Always handled, so no outer element shows its own menu for this tap.
            e.Handled = true;
        }

        /// <summary>
        /// Builds a menu item with an optional icon from the app's icon font. Enabled defaults to
        /// true.
        /// </summary>
        static global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem ContextMenuItem(
            string text, global::Microsoft.UI.Xaml.RoutedEventHandler handler, bool enabled = true, string? glyph = null)
        {
            var item = new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = text, IsEnabled = enabled };
            if (glyph is not null)
            {
                item.Icon = new global::Microsoft.UI.Xaml.Controls.FontIcon
                {
                    FontFamily = Icons.Font,
                    Glyph = glyph
                };
            }

            // The handler is attached even when the item is disabled; a disabled item just can't
            // raise Click.
            item.Click += handler;
            return item;
        }

        static global::Microsoft.UI.Xaml.Controls.FontIcon MenuGlyph(string glyph) =>
            new() { FontFamily = Icons.Font, Glyph = glyph };

        void ShowCanvasContextMenu(global::Windows.Foundation.Point at)
        {
            // Packing and shuffling need at least one sticker and an unlocked layout. Paste needs
            // something copied, and Fit Selection needs a selection.
            var hasStickers = State.Stickers.Count > 0;
            new global::Microsoft.UI.Xaml.Controls.MenuFlyout
            {
                Items =
                {
                    ContextMenuItem(T("AppMenu.paste", "Paste"), PastePlacement_Click, copiedPlacements.Count > 0, "\uE4EE"),
                    ContextMenuItem(State.PackActionLabel, (_, _) => CmdPackNext(), hasStickers && !State.LayoutLocked, "\uE99B"),
                    ContextMenuItem(T("AppMenu.shufflePackSheet", "Shuffle Pack"), (_, _) => CmdShufflePack(), hasStickers && !State.LayoutLocked, "\uE149"),
                    new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator(),
                    ContextMenuItem(T("AppMenu.fitSheet", "Fit Sheet"), Fit_Click, true, "\uF5C1"),
                    ContextMenuItem(T("Menu.fitSelection", "Fit Selection"), FitSelection_Click, SelectedPlacements().Any(), "\uE93F"),
                    ContextMenuItem(T("AppMenu.actualSize", "Actual Size"), ActualSize_Click, true, "\uEEE5"),
                    new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator(),
                    ContextMenuItem(State.ShowCutOverlays ? T("Canvas.hideCutPreview", "Hide Cut Preview") : T("AppMenu.showCutPreview", "Show Cut Preview"), CutToggle_Click, true, "\uE613"),
                    ContextMenuItem(State.ShowSheetBackground ? T("Canvas.hideBackground", "Hide Background") : T("AppMenu.showBackground", "Show Background"), BgToggle_Click, true, "\uEA2C"),
                    ContextMenuItem(State.ShowPrintColors ? T("Canvas.hidePrintPreview", "Hide Print Colors") : T("AppMenu.showPrintPreview", "Preview Print Colors"), PrintColorsToggle_Click),
                    ContextMenuItem(AppPreferences.ShowRulers ? T("Canvas.hideRulers", "Hide Rulers") : T("AppMenu.showRulers", "Show Rulers"), ToggleRulers_Click, true, "\uEF59"),
                    ContextMenuItem(State.CanvasLandscape ? T("Canvas.portraitCanvas", "Portrait Canvas") : T("AppMenu.landscapeCanvas", "Landscape Canvas"), LandscapeToggle_Click)
                }
            }.ShowAt(CanvasHost, new global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = at });
        }

        void ShowPlacementContextMenu(BriroLia.Models.PlacementItem placement, global::Windows.Foundation.Point at)
        {
            BuildPlacementFlyout(placement).ShowAt(CanvasHost, new global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = at });
        }

        /// <summary>
        /// Layer-list context menu for the same placement selected in the placement list.
        /// The right-clicked row becomes selected first so every action operates on that layer.
        /// </summary>
        public void ShowPlacementListContextMenu(BriroLia.Models.PlacementItem placement, global::Microsoft.UI.Xaml.FrameworkElement target, global::Windows.Foundation.Point at)
        {
            if (!State.SelectedPlacementIds.Contains(placement.Id))
            {
                State.SelectPlacement(placement, false);
            }

            BuildPlacementFlyout(placement).ShowAt(target, new global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = at });
        }

        /// <summary>
        /// Image-layer row in Cut Layers — operates on the selected placement's sticker image, the same
        /// subject Replace Image uses on the canvas.
        /// </summary>
        public void ShowImageLayerContextMenu(global::Microsoft.UI.Xaml.FrameworkElement target, global::Windows.Foundation.Point at)
        {
            EnsureStickerForSelectedPlacement();
            // Prefers the active sticker and falls back to the selected one. The item is disabled
            // when both are null.
            var sticker = State.ActiveSticker ?? State.SelectedSticker;
            new global::Microsoft.UI.Xaml.Controls.MenuFlyout
            {
                Items =
                {
                    ContextMenuItem(T("Menu.replaceImage", "Replace Image"), (_, _) => CmdReplaceSelectedImage(), sticker is not null, "\uEA2E")
                }
            }.ShowAt(target, new global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = at });
        }

        global::Microsoft.UI.Xaml.Controls.MenuFlyout BuildPlacementFlyout(BriroLia.Models.PlacementItem placement)
        {
            // May be null when no sticker has this placement's StickerId; Replace Image, Bake
            // Styling and Save as are then disabled.
            var sticker = State.Stickers.FirstOrDefault(s => s.Id == placement.StickerId);
            var flyout = new global::Microsoft.UI.Xaml.Controls.MenuFlyout();
            flyout.Items.Add(ContextMenuItem(T("Menu.copy", "Copy"), CopySelected_Click, true, "\uE5D3"));
            flyout.Items.Add(ContextMenuItem(T("Menu.duplicate", "Duplicate"), DuplicateSelected_Click, !State.LayoutLocked, "\uE707"));
            flyout.Items.Add(new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
            flyout.Items.Add(ContextMenuItem(T("Menu.replaceImage", "Replace Image"), (_, _) =>
            {
                // The item is already disabled for a null sticker; this check keeps the captured
                // lambda itself null-safe.
                if (sticker is not null)
                {
                    ReplaceImageForSticker(sticker, placement);
                }
            }, sticker is not null, "\uECEA"));
            flyout.Items.Add(ContextMenuItem(T("Menu.editPath", "Edit Path"), (_, _) => EnterPathEditing(placement), !State.LayoutLocked, "\uED35"));
            var bakeItem = ContextMenuItem(T("Menu.bakeStyling", "Bake Styling"), async (_, _) => await BakeStylingAsync(placement), sticker is not null && CanBakeStyling(placement, sticker), "\uF517");
            global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(bakeItem,
                T("Menu.bakeStylingHelp", "Flattens color adjustments, background fill, stroke, crop, and image framing into a new image."));
            flyout.Items.Add(bakeItem);
            flyout.Items.Add(new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
            // The null-forgiving operator holds because the item is disabled whenever sticker is
            // null.
            flyout.Items.Add(ContextMenuItem(T("Menu.saveAsFenralin", "Save as .fenralin..."), async (_, _) => await ExportStickerAsync(sticker!), sticker is not null, "\uE0ED"));
            // Background removal, fill and crop apply only to raster files; SVG stickers and
            // stickers with no file path get none of them.
            if (sticker is not null && !string.IsNullOrEmpty(sticker.FilePath) &&
                !System.IO.Path.GetExtension(sticker.FilePath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                flyout.Items.Add(ContextMenuItem(T("Menu.removeBackground", "Remove Background"), async (_, _) => await RemoveStickerBackgroundAsync(sticker), true, "\uF4BB"));
                var fillMenu = new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem { Text = T("Menu.fillBackground", "Fill Background"), Icon = MenuGlyph("\uECEA") };
                fillMenu.Items.Add(ContextMenuItem(T("Menu.fillBlack", "Black"), (_, _) => FillBackgroundBlack_Click(sticker)));
                fillMenu.Items.Add(ContextMenuItem(T("Menu.fillWhite", "White"), (_, _) => FillBackgroundWhite_Click(sticker)));
                fillMenu.Items.Add(ContextMenuItem(T("Menu.fillSheetColor", "Sheet Color"), (_, _) => FillBackgroundSheet_Click(sticker)));
                flyout.Items.Add(fillMenu);
                // The crop toggle appears only when a cut path exists. Its label names the
                // opposite of the current CropRasterToCutLine state.
                if (sticker.HasCutPath)
                {
                    flyout.Items.Add(ContextMenuItem(
                        sticker.CropRasterToCutLine ? T("Menu.showFullRaster", "Show Full Raster") : T("Menu.cropToCutLine", "Crop to Cut Line"),
                        (_, _) => CmdSetCropRasterToCutLine(!sticker.CropRasterToCutLine), true, "\uE5E5"));
                }
            }

            flyout.Items.Add(new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
            // Delete acts on the whole selection, not just the clicked placement. With more than
            // one selected, the label carries the count, e.g. "Delete 3 …".
            var selectedCount = SelectedPlacements().Count();
            flyout.Items.Add(ContextMenuItem(
                selectedCount > 1 ? L10n.Text("Menu.deleteCount", "Delete {count} {items}", ("count", selectedCount), ("items", State.VocabStickers)) : T("Common.delete", "Delete"),
                RemoveSelected_Click, !State.LayoutLocked, "\uE667"));
            return flyout;
        }

        /// <summary>
        /// Cut-layer row context menu, acting on the clicked
        /// layer — right-clicking also selects it, so the shared commands operate on it.
        /// </summary>
        public void ShowLayerListContextMenu(BriroLia.Models.CutLayerDto layer, global::Microsoft.UI.Xaml.FrameworkElement target, global::Windows.Foundation.Point at)
        {
            // Selecting the layer first makes SelectedSticker, read next, and the shared commands
            // below refer to this layer.
            CmdSelectCutLayer(layer);
            var sticker = State.SelectedSticker;
            var flyout = new global::Microsoft.UI.Xaml.Controls.MenuFlyout();
            flyout.Items.Add(ContextMenuItem(T("Menu.rename", "Rename"), RenameCutLayer_Click, true, "\uE82D"));
            var changeType = new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem { Text = T("Menu.changeCutType", "Change Cut Type"), Icon = MenuGlyph("\uE613") };
            changeType.Items.Add(ContextMenuItem(T("CutKind.imageTrace", "Image Trace"), (_, _) => CmdSetCutLayerKind("trace"), true, "\uF517"));
            changeType.Items.Add(ContextMenuItem(T("CutKind.loadSVG", "Load SVG"), (_, _) => CmdSetCutLayerKind("svg"), true, "\uE6E5"));
            changeType.Items.Add(ContextMenuItem(T("CutKind.rectangle", "Rectangle"), (_, _) => CmdSetCutLayerKind("rect"), true, "\uEF0D"));
            changeType.Items.Add(ContextMenuItem(T("CutKind.ellipse", "Ellipse"), (_, _) => CmdSetCutLayerKind("ellipse"), true, "\uECD2"));
            // The layer's geometry becomes a design shape, as the inspector's Shape path type does.
            changeType.Items.Add(ContextMenuItem(T("Menu.designShape", "Design Shape"), (_, _) => CmdReplaceWithDesignShape(), true, "\uEF0D"));
            changeType.Items.Add(ContextMenuItem(T("CutKind.drawPath", "Draw Path"), (_, _) => CmdSetCutLayerKind("draw"), true, "\uED35"));
            flyout.Items.Add(changeType);
            var cutModeMenu = new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem { Text = T("Menu.cutMode", "Cut Mode"), Icon = MenuGlyph("\uE613") };
            cutModeMenu.Items.Add(ContextMenuItem(T("Menu.kissCut", "Kiss Cut"), (_, _) => State.SelectedCutLayerPerfCut = false, true, "\uE613"));
            cutModeMenu.Items.Add(ContextMenuItem(T("Menu.perfCut", "Perf Cut"), (_, _) => State.SelectedCutLayerPerfCut = true, true, "\uE613"));
            cutModeMenu.Items.Add(ContextMenuItem(T("Menu.dieCut", "Die-cut"), (_, _) => State.SelectedCutLayerDieCut = true, true, "\uE613"));
            flyout.Items.Add(cutModeMenu);
            // Uses whichever placement is selected when the item is clicked, and does nothing if
            // none is.
            flyout.Items.Add(ContextMenuItem(T("Menu.editPath", "Edit Path"), (_, _) => { if (State.SelectedPlacement is { } editPlacement) EnterPathEditing(editPlacement); }, true, "\uED35"));
            flyout.Items.Add(ContextMenuItem(T("Menu.drawNewPath", "Draw New Path"), (_, _) => CmdDrawNewSubpath(), true, "\uED35"));
            if (sticker is not null && !string.IsNullOrEmpty(sticker.FilePath) &&
                !System.IO.Path.GetExtension(sticker.FilePath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var fillMenu = new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem { Text = T("Menu.fillBackground", "Fill Background"), Icon = MenuGlyph("\uECEA") };
                fillMenu.Items.Add(ContextMenuItem(T("Menu.fillBlack", "Black"), (_, _) => FillBackgroundBlack_Click(sticker)));
                fillMenu.Items.Add(ContextMenuItem(T("Menu.fillWhite", "White"), (_, _) => FillBackgroundWhite_Click(sticker)));
                fillMenu.Items.Add(ContextMenuItem(T("Menu.fillSheetColor", "Sheet Color"), (_, _) => FillBackgroundSheet_Click(sticker)));
                flyout.Items.Add(fillMenu);
            }

            // Unlike the fill submenu, this item is not limited to raster files; it needs only a
            // sticker with a cut path.
            if (sticker is not null && sticker.HasCutPath)
            {
                flyout.Items.Add(ContextMenuItem(
                    sticker.CropRasterToCutLine ? T("Menu.showFullRaster", "Show Full Raster") : T("Menu.cropToCutLine", "Crop to Cut Line"),
                    (_, _) => CmdSetCropRasterToCutLine(!sticker.CropRasterToCutLine), true, "\uE5E5"));
            }

            flyout.Items.Add(new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
            // The label and icon reflect the layer's visibility when the menu opens.
            flyout.Items.Add(ContextMenuItem(layer.Visible ? T("Menu.hide", "Hide") : T("Menu.show", "Show"), (_, _) => CmdToggleCutLayerVisible(layer), true, layer.Visible ? "\uE87F" : "\uE879"));
            flyout.Items.Add(new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator());
            flyout.Items.Add(ContextMenuItem(T("Common.delete", "Delete"), DeleteCutLayer_Click, true, "\uE667"));
            flyout.ShowAt(target, new global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = at });
        }

        void ShowPathNodeContextMenu(BriroLia.Models.CutPathNodeItem node, global::Windows.Foundation.Point at)
        {
            // Nodes are identified by (subpath index, node index).
            var key = (node.SubpathIndex, node.NodeIndex);
            // A node already in the selection keeps the multi-selection, so split and join can act
            // on several nodes; otherwise the selection becomes just this node.
            if (!_selectedNodeIds.Contains(key))
            {
                _selectedNodeIds.Clear();
                _selectedNodeIds.Add(key);
            }
            State.SelectedCutPathNode = node;
            var path = CurrentEditableCutPath();
            // Delete is offered only when the subpath has more than 3 nodes, so this menu never
            // reduces a subpath below 3. The index check keeps a stale node from indexing past
            // Subpaths.
            var canDelete = path is not null && node.SubpathIndex < path.Subpaths.Count && path.Subpaths[node.SubpathIndex].Nodes.Count > 3;
            var canOpen = CanOpenSelectedCutPath(path);
            var canSplit = CanSplitSelectedCutPath(path);
            var canJoin = CanJoinSelectedCutPath(path);
            var flyout = new global::Microsoft.UI.Xaml.Controls.MenuFlyout();
            var smoothItem = ContextMenuItem(node.IsSmooth ? T("Canvas.makeCorner", "Make Corner") : T("Canvas.makeSmooth", "Make Smooth"), ToggleCutPathNodeSmooth_Click);
            smoothItem.Icon = new global::Microsoft.UI.Xaml.Controls.FontIcon { FontFamily = Icons.Font, Glyph = node.IsSmooth ? "\uE28A" : "\uE4A4" };
            flyout.Items.Add(smoothItem);
            // Split takes precedence; Open at Node is shown only when split is not possible.
            if (canSplit)
            {
                flyout.Items.Add(ContextMenuItem(T("Path.splitIntoTwoPaths", "Split into Two Paths"), SplitCutPathBetweenSelectedNodes_Click));
            }
            else if (canOpen)
            {
                flyout.Items.Add(ContextMenuItem(T("Path.openAtNode", "Open Path at Node"), OpenCutPathAtSelectedNode_Click));
            }
            if (canJoin)
            {
                flyout.Items.Add(ContextMenuItem(T("Path.joinEndpoints", "Join Path Endpoints"), JoinCutPathEndpoints_Click));
            }
            if (canDelete)
            {
                var deleteItem = ContextMenuItem(T("Undo.deletePoint", "Delete Point"), DeleteCutPathNode_Click);
                deleteItem.Icon = new global::Microsoft.UI.Xaml.Controls.FontIcon { FontFamily = Icons.Font, Glyph = "\uF161" };
                flyout.Items.Add(deleteItem);
            }
            flyout.ShowAt(CanvasHost, new global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = at });
        }
    }
}
