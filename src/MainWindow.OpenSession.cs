/*
 * Opens saved sessions and templates into the main window, and offers a small dialog that moves
 * the selected sticker into another library group. Command-line activation and the Open command
 * both send .brirolia, .stixtpl and .json files through ConfirmDiscardAsync and then
 * OpenSessionFileAsync; activation imports any other file into an imported-files group instead.
 * OpenSessionFileAsync deserializes the JSON and replaces the document-scoped state: settings,
 * background, document-asset stickers and placements. It writes embedded base64 images into the
 * session assets folder, then resets undo, redo and the clean state. A session flagged as a
 * template gets fresh document and sticker ids and opens as an untitled document with its layout
 * locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using BriroLia.Controls;
using BriroLia.Models;
using WinRT.Interop;
using Windows.System.Power;
using Windows.UI;
using Path = System.IO.Path;

namespace BriroLia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The handler starts the async void method without awaiting it, so the menu click returns
        /// before the dialog closes.
        /// </summary>
        private void MoveStickerToGroupContext_Click(object sender, RoutedEventArgs e) => MoveStickerToGroupDialogAsync();

        private async void MoveStickerToGroupDialogAsync()
        {
            if (State.SelectedSticker is not { } sticker)
            {
                return;
            }

            // Document-asset groups and groups that already hold the sticker are excluded; with no
            // candidate left, no dialog is shown.
            List<StickerGroupItem> targets = State.LibraryGroups
                .Where(g => g.Role != StickerGroupRole.DocumentAssets && !g.ContainsSticker(sticker))
                .ToList();
            if (targets.Count == 0)
            {
                return;
            }

            // Preselecting index 0 means Move normally has a target even if the user never touches
            // the box.
            ComboBox picker = new()
            {
                ItemsSource = targets,
                DisplayMemberPath = nameof(StickerGroupItem.Name),
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            ContentDialog dialog = new()
            {
                Title = T("Library.moveToGroup", "Move to group"),
                Content = picker,
                PrimaryButtonText = T("Library.move", "Move"),
                CloseButtonText = T("Common.cancel", "Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            if (await dialog.ShowAsync() == ContentDialogResult.Primary &&
                picker.SelectedItem is StickerGroupItem target)
            {
                // Passing the current count as the index appends the sticker at the end of the
                // target group, after which the library is saved and listeners are notified.
                MoveStickerToGroup(sticker, target, target.Stickers.Count);
                SaveAutoLibrary();
                State.NotifyLibraryChanged();
            }
        }

        internal async Task ActivateFromCommandLineAsync(string path)
        {
            // Paths that resolve to blank or to a missing file are ignored silently.
            path = ResolveActivationPath(path);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            var file = await StorageFile.GetFileFromPathAsync(path);
            string extension = Path.GetExtension(path);
            // The extension alone, compared case-insensitively, decides between opening a document
            // and importing a file.
            if (extension.Equals(".brirolia", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".stixtpl", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                // Opening replaces the current document, so the user must first agree to discard
                // it; the import path below needs no such check.
                if (!await ConfirmDiscardAsync())
                {
                    return;
                }

                await OpenSessionFileAsync(file);
                return;
            }

            await ImportFileAsync(file, T("Library.importedFiles", "Imported Files"), StickerGroupRole.ImportedFiles);
            SaveAutoLibrary();
        }

        private async Task OpenSessionFileAsync(StorageFile file)
        {
            string json = await FileIO.ReadTextAsync(file);
            SessionDto? session;
            // Malformed JSON or a null result aborts here, before any state has been cleared.
            try
            {
                session = JsonSerializer.Deserialize<SessionDto>(json, JsonOptions());
            }
            catch (JsonException)
            {
                return;
            }
            if (session is null)
            {
                return;
            }

            bool openingTemplate = session.IsTemplate;
            // A template gets a new document id, so its background asset name and later saves do
            // not reuse the template's own id.
            State.DocumentId = openingTemplate ? Guid.NewGuid() : session.DocumentId;
            State.PreviewPngData = session.PreviewPngData;
            // The previous document's assets and placements are removed before anything new is
            // loaded.
            RemoveDocumentAssets();
            State.Placements.Clear();
            State.CutMarginMm = session.Settings.CutMarginMM;
            State.StickerGapMm = session.Settings.StickerGapMM;
            State.SafetyMarginMm = session.Settings.SafetyMarginMM;
            State.PackMaxStickerSizeMm = session.Settings.PackMaxStickerSizeMM;
            State.PackAllowsRotation = session.Settings.PackAllowsRotation;
            State.OvercutExteriorCorners = session.Settings.OvercutExteriorCorners;
            State.OvercutExtensionMm = session.Settings.OvercutExtensionMM;
            State.PreferTopDownPerfCutting = session.Settings.PreferTopDownPerfCutting;
            State.PerfCutEnabled = session.Settings.PerfCut.Enabled;
            State.PerfDashLengthMm = session.Settings.PerfCut.DashLengthMM;
            State.PerfDashSpacingMm = session.Settings.PerfCut.DashSpacingMM;
            State.CustomWidthInches = session.Settings.CustomWidthInches;
            State.CustomHeightInches = session.Settings.CustomHeightInches;
            State.CustomSupportsCut = session.Settings.CustomSupportsCut;
            State.CustomMediaTypeId = session.Settings.CustomMediaTypeID;
            // A missing Background object becomes a default one, and a top-level
            // BackgroundColorHex, when present, takes precedence over the nested color.
            SheetBackgroundDto background = session.Settings.Background ?? new SheetBackgroundDto();
            State.SheetBackgroundColor = session.Settings.BackgroundColorHex ?? background.Color;
            // A null flag is treated as false.
            State.BackgroundUsesGlobalDefault = session.Settings.BackgroundUsesGlobalDefault ?? false;
            State.CanvasLandscape = session.Settings.CanvasLandscape;
            SelectBackgroundColor(State.SheetBackgroundColor);
            State.MediaIndex = MediaIndex(session.Settings);
            ApplyMediaSelection(false);
            // Print-only is forced when the media index is 1, or when it is 2 and
            // CustomSupportsCut is false, whatever the saved flag says.
            State.PrintOnly = session.Settings.PrintOnly || State.MediaIndex == 1 || (State.MediaIndex == 2 && !State.CustomSupportsCut);

            // The folder must exist before the background and sticker images are written into it.
            string assets = SessionAssetsPath();
            Directory.CreateDirectory(assets);
            State.SheetBackgroundImagePath = null;
            State.BackgroundBakedFallbackPath = null;
            string? backgroundPath = null;
            // Embedded image data wins over an override path, and it is written as the document id
            // in N format (32 hex digits, no hyphens) plus "-background" and the extension. An
            // override path is used only if that file still exists.
            if (!string.IsNullOrWhiteSpace(background.ImageData))
            {
                string backgroundExtension = AssetExtension(background.ImageFileExtension);
                backgroundPath = Path.Combine(
                    assets,
                    $"{State.DocumentId:N}-background{backgroundExtension}");
                await File.WriteAllBytesAsync(backgroundPath, Convert.FromBase64String(background.ImageData));
            }
            else if (!string.IsNullOrWhiteSpace(session.Settings.BackgroundOverridePath) &&
                     File.Exists(session.Settings.BackgroundOverridePath))
            {
                backgroundPath = session.Settings.BackgroundOverridePath;
            }

            // Exactly one of the two background slots receives the path, and the other stays null
            // from the reset above.
            if (State.BackgroundUsesGlobalDefault)
            {
                State.BackgroundBakedFallbackPath = backgroundPath;
            }
            else
            {
                State.SheetBackgroundImagePath = backgroundPath;
            }
            ApplySheetBackground();
            // For templates, each saved sticker id maps to a new Guid. ToDictionary throws if the
            // session lists the same sticker id twice.
            Dictionary<Guid, Guid> stickerIdMap = openingTemplate
                ? session.Stickers.ToDictionary(s => s.Id, _ => Guid.NewGuid())
                : new Dictionary<Guid, Guid>();

            foreach (StickerDto dto in session.Stickers)
            {
                Guid originalId = dto.Id;
                // The asset file is named by the mapped id for templates and by the saved id
                // otherwise, for example "{guid}.png".
                Guid assetId = stickerIdMap.TryGetValue(originalId, out Guid mappedId) ? mappedId : originalId;
                string extension = AssetExtension(dto.ImageFileExtension);
                string imagePath = Path.Combine(assets, $"{assetId}{extension}");
                // Without ImageData nothing is written, and the file lookup below relies on an
                // image already being at that path.
                if (!string.IsNullOrWhiteSpace(dto.ImageData))
                {
                    await File.WriteAllBytesAsync(imagePath, Convert.FromBase64String(dto.ImageData));
                }

                NormalizeCutLayers(dto.CutLayers);
                StorageFile storageFile = await StorageFile.GetFileFromPathAsync(imagePath);
                // This is true when no cut layer carries a Path, PathData or SvgPathData, which
                // includes an empty layer list.
                bool rawSvgOnly = !dto.CutLayers.Any(layer => layer.Path.HasValue ||
                    !string.IsNullOrWhiteSpace(layer.PathData) ||
                    !string.IsNullOrWhiteSpace(layer.SvgPathData));
                StickerItem sticker = await CreateStickerAsync(
                    storageFile,
                    assetId,
                    dto.Name,
                    PreferredMm(dto.PreferredPlacementWidth),
                    PreferredMm(dto.PreferredPlacementHeight),
                    rawSvgOnly: rawSvgOnly);
                // The first cut path comes first, then the saved SvgPathData, then whatever
                // CreateStickerAsync produced.
                sticker.SvgPathData = FirstCutPath(dto) ?? dto.SvgPathData ?? sticker.SvgPathData;
                sticker.SourceFileName = dto.SourceFileName ?? dto.OriginalFileName ?? sticker.SourceFileName;
                sticker.SourceHash = dto.SourceHash;
                sticker.PreviewPngData = dto.PreviewPngData;
                ApplyStickerStyles(sticker, dto);
                // Saved cut layers replace the generated ones only when the session has at least
                // one.
                if (dto.CutLayers.Count > 0)
                {
                    sticker.CutLayers.Clear();
                    sticker.CutLayers.AddRange(dto.CutLayers);
                }
                // Template stickers always carry fresh ids, so they are added without looking for
                // an existing match.
                if (openingTemplate)
                {
                    State.AddSticker(sticker, T("Document.documentAssetsGroup", "Document Assets"), StickerGroupRole.DocumentAssets);
                }
                else
                {
                    // When a sticker with this id is already in the library, the new object is
                    // dropped. Only the existing sticker's cut layers and SVG path are refreshed,
                    // and only if the saved sticker has cut layers.
                    StickerItem? existing = State.Stickers.FirstOrDefault(s => s.Id == sticker.Id);
                    if (existing is null)
                    {
                        State.AddSticker(sticker, T("Document.documentAssetsGroup", "Document Assets"), StickerGroupRole.DocumentAssets);
                    }
                    else if (dto.CutLayers.Count > 0)
                    {
                        existing.CutLayers.Clear();
                        existing.CutLayers.AddRange(sticker.CutLayers);
                        existing.SvgPathData = sticker.SvgPathData;
                    }
                }
            }

            foreach (PlacementDto placementDto in session.Placements)
            {
                // Placements are remapped like stickers, and a placement whose sticker cannot be
                // found is skipped without notice.
                Guid stickerId = stickerIdMap.TryGetValue(placementDto.StickerID, out Guid mappedId) ? mappedId : placementDto.StickerID;
                StickerItem? sticker = State.Stickers.FirstOrDefault(s => s.Id == stickerId);
                if (sticker is not null)
                {
                    State.Placements.Add(PlacementFromDto(placementDto, sticker));
                }
            }
            // This selects the first placement, or null when none were loaded.
            State.SelectedPlacement = State.Placements.FirstOrDefault();
            // Undo and redo history belonged to the previous document and would point at
            // placements that no longer exist.
            undoStack.Clear();
            redoStack.Clear();
            // Templates always open with the layout locked; sessions keep their saved lock flag.
            State.LayoutLocked = openingTemplate || session.LayoutLocked;
            State.IsTemplateSession = openingTemplate;
            // A template is remembered only as the template file, so no session file is set and
            // the document shows as Untitled.
            _currentSessionFile = openingTemplate ? null : file;
            _currentTemplateFile = openingTemplate ? file : null;
            State.DocumentDisplayName = openingTemplate ? T("App.untitled", "Untitled") : Path.GetFileNameWithoutExtension(file.Name);
            State.DocumentModified = false;
            State.MarkClean();
            // Templates are added to the recent-documents list just like sessions.
            AppPreferences.AddRecentDocument(file.Path);
            RebuildRecentMenu();
            RenderPlacements();
        }

        /// <summary>
        /// A null or blank extension yields ".png". Leading dots are stripped and a single one is
        /// added back, so "PNG" becomes ".PNG" and "..svg" becomes ".svg". Any invalid file-name
        /// character, as in "a/b", also falls back to ".png".
        /// </summary>
        private static string AssetExtension(string? extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return ".png";
            }

            string trimmed = extension.TrimStart('.');
            return trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? ".png" : "." + trimmed;
        }

        private async void OpenSession_Click(object sender, RoutedEventArgs e)
        {
            // The discard check runs before the picker appears, so cancelling it never shows the
            // picker.
            if (!await ConfirmDiscardAsync())
            {
                return;
            }

            FileOpenPicker picker = new();
            // The picker needs the window handle as its owner before it can be shown from this
            // desktop window.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add(".brirolia");
            picker.FileTypeFilter.Add(".stixtpl");
            picker.FileTypeFilter.Add(".json");
            StorageFile file = await picker.PickSingleFileAsync();
            // A cancelled picker returns null, and the current document is then left as it is.
            if (file is not null)
            {
                await OpenSessionFileAsync(file);
            }
        }
    }
}
