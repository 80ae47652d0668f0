#pragma warning disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using WinRT;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using BriroLia.Models;

namespace BriroLia
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private sealed partial class BulkPrintSession
        {
            /// <summary>
            /// Rebuilds every sheet from the current images and options. A rebuild started later
            /// makes any earlier one still awaiting discard its result, so only the newest build
            /// ever updates the list.
            /// </summary>
            internal async void RebuildSheets()
            {
                // Each call takes a fresh version number. After every await the saved value is
                // compared with buildVersion, so a stale build returns without touching generated,
                // errorMessage or the rows.
                int version = ++buildVersion;
                generated = new List<BulkGeneratedSheet>();
                sheetsList.Children.Clear();
                List<BulkImage> included = images.Where(i => !excluded.Contains(i.Path)).ToList();
                // Nothing to build when no source is chosen, every image is excluded, or template
                // mode has no template. The view is reset to an idle, empty state.
                if (source == BulkSource.None || included.Count == 0 ||
                    (source == BulkSource.Template && template == null))
                {
                    preparing = false;
                    UpdateView();
                    return;
                }

                preparing = true;
                UpdateView();

                List<BulkGeneratedSheet> sheets;
                try
                {
                    if (source == BulkSource.Template)
                    {
                        // The template is non-null here because the early return above covers a
                        // template source with no template.
                        sheets = await window.BuildBulkTemplateSheetsAsync(
                            template!,
                            included,
                            layout,
                            fit,
                            copies);
                    }
                    else
                    {
                        // Auto layout takes its settings from a session DTO built from the live
                        // window state. That way the sheets follow the current settings without
                        // saving a session.
                        sheets = await window.BuildBulkAutoLayoutSheetsAsync(
                            included,
                            BuildSessionDto(window.State, "", window.SaveBackground()).Settings,
                            maxStickerMm,
                            fillEach,
                            copies);
                    }
                }
                catch (Exception ex)
                {
                    Diag($"[bulk-print] build: {ex}");
                    // A failure in a build that has since been superseded is only logged. Its
                    // message must not overwrite the state of the newer build.
                    if (version != buildVersion)
                        return;
                    errorMessage = ex.Message;
                    preparing = false;
                    UpdateView();
                    return;
                }

                if (version != buildVersion)
                    return;
                generated = sheets;
                preparing = false;
                // Names of images that fell back to a rectangular cut, without duplicates and
                // sorted case-insensitively. For example "b.png", "A.png", "b.png" becomes "A.png,
                // b.png".
                List<string> untraced = sheets.SelectMany(s => s.Untraced).Distinct()
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                // A note about untraced images is shown only when no error message is already set,
                // so it never hides an error.
                if (untraced.Count > 0 && errorMessage == null)
                    errorMessage = L10n.Text("BulkPrint.untraced", "Used a rectangular cut for: {files}",
                        ("files", string.Join(", ", untraced)));
                foreach (var sheet in sheets)
                {
                    sheetsList.Children.Add(BulkSheetRow(sheet));
                }

                UpdateView();
            }
        }

        /// <summary>
        /// Per-image handler holder for the include and exclude toggles. Both change the session's
        /// excluded set of image paths and then let the session react.
        /// </summary>
        private sealed class BulkImageToggle
        {
            public BulkImage image;
            public BulkPrintSession session;

            internal void Include(object sender, RoutedEventArgs e)
            {
                session.excluded.Remove(image.Path);
                session.OnExclusionChanged();
            }

            internal void Exclude(object sender, RoutedEventArgs e)
            {
                session.excluded.Add(image.Path);
                session.OnExclusionChanged();
            }
        }

        /// <summary>
        /// Holds the picked folder and a list for unreadable files so the image listing can run as
        /// a single parameterless call.
        /// </summary>
        private sealed class BulkFolderScan
        {
            public Windows.Storage.StorageFolder picked;
            public List<string> unreadable;
            public BulkPrintSession session;

            internal List<BulkImage> ListImages()
            {
                return session.window.ListBulkImages(picked.Path, unreadable);
            }
        }

        private sealed class MediaSettingsCapture
        {
            public string debugSettingsJson;
            public Guid mediaId;

            internal void SetDebugSettingsJson(string json)
            {
                debugSettingsJson = json;
            }

            internal bool IsSelectedMedia(CustomMediaTypeItem m)
            {
                return m.Id == mediaId;
            }
        }

        private async void AddBackgroundImage()
        {
            Windows.Storage.Pickers.FileOpenPicker p = new();
            WinRT.Interop.InitializeWithWindow.Initialize(p, WinRT.Interop.WindowNative.GetWindowHandle(this));
            p.FileTypeFilter.Add(".png");
            p.FileTypeFilter.Add(".jpg");
            p.FileTypeFilter.Add(".jpeg");
            var picked = await p.PickSingleFileAsync();
            if (picked == null)
                return;
            AddBackgroundLibraryPath(picked.Path);
            // The first image added becomes the default background only when none is set. An
            // existing default is kept.
            if (string.IsNullOrWhiteSpace(State.DefaultBackgroundPath))
                State.DefaultBackgroundPath = picked.Path;
            SaveBackgroundLibrary();
        }

        /// <summary>
        /// Multi-select version of the background picker. Unlike the single-file version, it never
        /// sets the default background.
        /// </summary>
        private async Task AddBackgroundImagesAsync()
        {
            Windows.Storage.Pickers.FileOpenPicker p = new();
            WinRT.Interop.InitializeWithWindow.Initialize(p, WinRT.Interop.WindowNative.GetWindowHandle(this));
            p.FileTypeFilter.Add(".png");
            p.FileTypeFilter.Add(".jpg");
            p.FileTypeFilter.Add(".jpeg");
            var files = await p.PickMultipleFilesAsync();
            if (files == null || files.Count == 0)
                return;
            foreach (var file in files)
            {
                AddBackgroundLibraryPath(file.Path);
            }

            SaveBackgroundLibrary();
        }

        private async void ImportSvgCutLayer()
        {
            StickerItem sticker = State.SelectedSticker;
            if (sticker == null)
                return;
            Windows.Storage.Pickers.FileOpenPicker p = new();
            WinRT.Interop.InitializeWithWindow.Initialize(p,
                WinRT.Interop.WindowNative.GetWindowHandle(this));
            p.FileTypeFilter.Add(".svg");
            var f = await p.PickSingleFileAsync();
            if (f == null)
                return;
            // The SVG is normalized against the sticker's aspect ratio. An SVG that yields no path
            // data is ignored without any message.
            var d = BriroLia.NativeCore.SvgPathParser.ParseToNormalizedPathData(
                await Windows.Storage.FileIO.ReadTextAsync(f), StickerAspect(sticker));
            if (string.IsNullOrWhiteSpace(d))
                return;
            CutLayerDto layer = RuntimeCutLayer(NextCutLayerName(sticker), "svg", d, 0d, true, false, null);
            // The layer is added only if the user confirms its initial size. Cancelling the prompt
            // drops the layer.
            if (!await PromptInitialLayerSizeAsync(layer, sticker))
                return;
            AddCutLayer(sticker, layer);
        }

        /// <summary>
        /// Puts the SVG's path into the first layer whose normalized kind is "svg" and returns the
        /// same list. When no such layer exists, the input layers are replaced by one new "Cut"
        /// layer. An unparsable file leaves the layers unchanged.
        /// </summary>
        private async Task<List<CutLayerDto>> ApplySvgCutFileAsync(string svgFilePath, List<CutLayerDto> layers)
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(svgFilePath);
            var parsedPath = BriroLia.NativeCore.SvgPathParser.ParseToNormalizedPathData(
                await Windows.Storage.FileIO.ReadTextAsync(file));
            if (string.IsNullOrWhiteSpace(parsedPath))
                return layers;

            var cutLayerDto = layers.FirstOrDefault(l =>
                MainWindow.NormalizeCutLayerKind(l.Kind) == "svg");
            if (cutLayerDto != null)
            {
                cutLayerDto.Kind = "svg";
                cutLayerDto.PathData = parsedPath;
                cutLayerDto.SvgPathData = parsedPath;
                cutLayerDto.Path = SvgPathToMacCutPath(parsedPath, NormalizeCutPathToBounds("svg"));
                cutLayerDto.AppliesCutMargin = true;
                // A cached merged outline would belong to the old path, so it is cleared.
                cutLayerDto.MergedOutlinePath = null;
                return layers;
            }

            return new List<CutLayerDto>()
            {
                RuntimeCutLayer("Cut", "svg", parsedPath, DefaultCutMarginForKind("svg"),
                    true, AppPreferences.DefaultPerfCut, null)
            };
        }

        /// <summary>
        /// Makes margin, corner rounding and the merged outline permanent in the layer's path. Then
        /// those settings are reset to zero or off, so they are not applied a second time.
        /// </summary>
        private async void BakeSelectedCutLayerOutline()
        {
            CutLayerDto layer = State.SelectedCutLayer;
            if (layer == null || !layer.Path.HasValue)
                return;
            double margin = layer.CutMarginMM ?? State.CutMarginMm;
            double radius = layer.CornerRadiusMM;
            // With no margin, no radius and no merge to apply, baking would change nothing.
            if (Math.Abs(margin) < 0.001 && Math.Abs(radius) < 0.001 && !layer.MergeSingleOutline)
                return;
            // Size falls back from placement to sticker to 38 mm when neither is selected.
            double widthMm = State.SelectedPlacement?.WidthMm ?? State.SelectedSticker?.WidthMm ?? 38.0;
            double heightMm = State.SelectedPlacement?.HeightMm ?? State.SelectedSticker?.HeightMm ?? 38.0;
            JsonElement path = layer.Path.Value;
            // A cached merged outline is reused when present. Otherwise it is computed from the
            // owning sticker, and a failed computation aborts the bake.
            if (layer.MergeSingleOutline)
            {
                if (layer.MergedOutlinePath is { ValueKind: not JsonValueKind.Undefined } merged)
                {
                    path = merged;
                }
                else
                {
                    var owner = StickerOwningLayer(layer);
                    if (owner != null)
                    {
                        JsonElement? outlineJson = await ComputeMergedOutlineAsync(owner, layer);
                        if (outlineJson == null)
                            return;
                        path = outlineJson.Value;
                    }
                }
            }

            // Rounding runs before the offset, so the margin grows the rounded shape. If rounding
            // fails, the unrounded path is kept.
            if (Math.Abs(radius) > 0.001 &&
                RoundCutPathViaCore(path, radius, widthMm, heightMm) is { } rounded)
                path = rounded;
            if (Math.Abs(margin) > 0.001)
            {
                var offset = OffsetCutPathViaCore(path, margin, widthMm, heightMm);
                // An offset that fails or leaves nothing drawable aborts the bake, so an empty
                // path is never stored.
                if (offset is not { } o || !HasDrawableCutPath(o))
                    return;
                path = o;
                path = SmoothCutPathViaCore(path) ?? path;
            }

            if (!HasDrawableCutPath(path))
                return;
            // The undo snapshot is taken only after every step has succeeded, so an aborted bake
            // leaves no empty undo entry.
            PushUndoSnapshot();
            layer.Path = path;
            layer.CutMarginMM = 0.0;
            layer.AppliesCutMargin = false;
            layer.CornerRadiusMM = 0.0;
            layer.MergeSingleOutline = false;
            layer.MergedOutlinePath = null;
            NormalizeCutLayer(layer);
            SyncStickerPlacements(StickerOwningLayer(layer) ?? State.SelectedSticker);
            ClearCutPathCaches();
            SaveAutoLibrary();
            State.RefreshSelectedCutLayers();
            layer.NotifyDisplayChanged();
            State.NotifyCutLayerSelection();
            RefreshCutPathNodes();
            RenderPlacements();
        }
    }
}
