/*
 * Holds three window commands: showing the license dialog, clearing the library, and switching the
 * selected sticker's cut layer to another kind. Clearing asks for confirmation only when the
 * default library is in use, then resets state and redraws placements. Setting a cut layer kind
 * first makes sure a sticker and a cut layer are selected, then builds the new path from a preset
 * shape, freehand drawing, image tracing or an imported SVG file.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BriroLia.Models;

namespace BriroLia
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private async void OpenLicenseDialog()
        {
            var dialog = new Views.LicenseDialog { XamlRoot = Content.XamlRoot };
            await dialog.ShowAsync();
            // Runs once the dialog closes, however it was closed, so the shown status is re-read
            // after any change made in the dialog.
            State.RefreshLicenseStatus();
        }

        private void ClearLibrary_Click(object sender, RoutedEventArgs e) => ClearLibrary();

        private async void ClearLibrary()
        {
            // Only the default library asks first; any other library is cleared straight away
            // without a prompt.
            if (State.IsUsingDefaultLibrary)
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = Content.XamlRoot,
                    Title = T("Alert.clearLibraryTitle", "Clear Library?"),
                    Content = T("Alert.clearLibraryMessage", "This permanently deletes your library and can't be undone."),
                    PrimaryButtonText = T("Menu.clearLibrary", "Clear Library"),
                    CloseButtonText = T("Common.cancel", "Cancel"),
                    DefaultButton = ContentDialogButton.Close
                };
                // Close is the default button, so Enter or dismissing the dialog gives a
                // non-Primary result and leaves the library untouched.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    return;
                }
            }
            ResetLibraryState(true);
            // Redraws after the reset so the canvas does not keep showing placements from the
            // cleared library.
            RenderPlacements();
        }

        public async void CmdSetCutLayerKind(string kind)
        {
            try
            {
                EnsureStickerForSelectedPlacement();
                var selected = State.SelectedSticker;
                if (selected == null) return;
                // Every later branch replaces the selected cut layer, so a rectangle layer is
                // created and selected first when none exists.
                if (State.SelectedCutLayer == null)
                {
                    var layer = CreateRectangleCutLayer(selected, NextCutLayerName(selected));
                    AddCutLayer(selected, layer);
                    State.SelectedCutLayer = layer;
                }
                switch (kind)
                {
                    // Both "star" and "shape" build the same five-point star; the shape
                    // description is passed again so the layer keeps it along with its path.
                    case "star": await ReplaceSelectedCutLayerAsync(CreateShapePath(CutShapeDto.Star(5, 0.48)), "shape", false, CutShapeDto.Star(5, 0.48)); break;
                    case "heart": await ReplaceSelectedCutLayerAsync(CreateShapePath(CutShapeDto.Heart()), "shape", false, CutShapeDto.Heart()); break;
                    case "ellipse": await ReplaceSelectedCutLayerAsync(CreateEllipsePath(), "ellipse"); break;
                    case "rect": await ReplaceSelectedCutLayerAsync(CreateRectanglePath(), "rectangle"); break;
                    case "polygon": await ReplaceSelectedCutLayerAsync(CreateShapePath(CutShapeDto.Polygon(6)), "shape", false, CutShapeDto.Polygon(6)); break;
                    case "shape": await ReplaceSelectedCutLayerAsync(CreateShapePath(CutShapeDto.Star(5, 0.48)), "shape", false, CutShapeDto.Star(5, 0.48)); break;
                    case "path":
                    case "draw":
                        // This branch is not awaited, and path editing starts only when the
                        // selected placement is a PlacementItem.
                        ReplaceSelectedCutLayerWithDrawPath();
                        if (State.SelectedPlacement is BriroLia.Models.PlacementItem drawPlacement)
                            EnterPathEditing(drawPlacement);
                        break;
                    case "trace":
                        if (await EnsureTracingAvailableAsync())
                        {
                            var traced = await TraceImageCutPathAsync(selected.FilePath);
                            // If tracing returns null, a rectangle path is used instead, and the
                            // third argument records whether a traced path was actually produced.
                            await ReplaceSelectedCutLayerAsync(traced ?? CreateRectanglePath(), "imageTrace", traced != null);
                        }
                        break;
                    case "svg":
                        var picker = new Windows.Storage.Pickers.FileOpenPicker();
                        // In a desktop WinUI app the picker needs the window handle before it can
                        // be shown.
                        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
                        picker.FileTypeFilter.Add(".svg");
                        var file = await picker.PickSingleFileAsync();
                        if (file != null)
                        {
                            var svgText = await global::Windows.Storage.FileIO.ReadTextAsync(file);
                            var path = BriroLia.NativeCore.SvgPathParser.ParseToNormalizedPathData(svgText, StickerAspect(selected));
                            // A path that parses to empty or whitespace is dropped silently, and
                            // nothing is replaced.
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                var imported = RuntimeCutLayer("SVG", "svg", path, 0, true);
                                // The layer is replaced only when the size prompt returns true.
                                if (await PromptInitialLayerSizeAsync(imported, selected))
                                {
                                    await ReplaceSelectedCutLayerAsync(imported.PathData, "svg");
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception error)
            {
                // Because the method is async void, this catch stops failures from escaping to the
                // caller; they are only logged.
                Diag($"[cut-layer-kind] {error}");
            }
        }
    }
}
