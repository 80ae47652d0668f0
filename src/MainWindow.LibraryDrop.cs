using System.IO;
using System.Linq;
using BriroLia.Models;

namespace BriroLia
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private async void OpenFile()
        {
            var picker = new global::Windows.Storage.Pickers.FileOpenPicker();
            // Desktop WinUI 3 pickers need the window handle before they are shown, otherwise
            // showing them fails.
            global::WinRT.Interop.InitializeWithWindow.Initialize(picker, global::WinRT.Interop.WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".heic");
            picker.FileTypeFilter.Add(".webp");
            picker.FileTypeFilter.Add(".tif");
            picker.FileTypeFilter.Add(".tiff");
            picker.FileTypeFilter.Add(".bmp");
            picker.FileTypeFilter.Add(".svg");
            picker.FileTypeFilter.Add(".fenralin");
            picker.FileTypeFilter.Add(".stixlib");

            // A cancelled picker gives an empty list, so the import gets no requests but the
            // library is still saved.
            var files = await picker.PickMultipleFilesAsync();
            var group = T("Library.importedFiles", "Imported Files");
            await ImportFilesAsync(files.Select(file => new ImportRequest(file, group, StickerGroupRole.ImportedFiles)).ToList());
            SaveAutoLibrary();
        }

        /// <summary>
        /// A file whose JSON is null or has no sticker is skipped without adding or saving;
        /// malformed JSON makes Deserialize throw.
        /// </summary>
        private async global::System.Threading.Tasks.Task AddFenralinToLibraryAsync(global::Windows.Storage.StorageFile file, string groupName, StickerGroupRole groupRole)
        {
            var json = await global::Windows.Storage.FileIO.ReadTextAsync(file);
            var package = global::System.Text.Json.JsonSerializer.Deserialize<StickerPackageDto>(json, JsonOptions());
            if (package?.Sticker is null)
            {
                return;
            }

            var restored = await RebuildStickerFromAsync(package.Sticker);
            // A non-blank preview at package level wins; otherwise the sticker's own preview is
            // kept. Exports write an empty string when there is no preview, which falls through
            // here.
            restored.PreviewPngData = string.IsNullOrWhiteSpace(package.PreviewPngData) ? package.Sticker.PreviewPngData : package.PreviewPngData;
            AddStickerDeduped(restored, groupName, groupRole);
            SaveAutoLibrary();
        }

        private async void OnCanvasDrop(object sender, global::Microsoft.UI.Xaml.DragEventArgs e)
        {
            // Clear the library drag even when refusing, so a stale sticker is not placed by a
            // later drop.
            if (State.LayoutLocked)
            {
                draggedLibrarySticker = null;
                return;
            }

            // A drag that started in the library is handled before any external files.
            if (draggedLibrarySticker is not null)
            {
                var point = ScreenToWorld(e.GetPosition(CanvasHost));
                PlaceStickerOnSheet(draggedLibrarySticker, point);
                draggedLibrarySticker = null;
                return;
            }

            if (!e.DataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                return;
            }

            // Read once before the awaits, so every file dropped together lands at the same point.
            var dropPoint = ScreenToWorld(e.GetPosition(CanvasHost));
            var items = await e.DataView.GetStorageItemsAsync();
            // Folders go to the default group (null) and are only imported; just the loose files
            // below are placed on the sheet.
            foreach (var folder in items.OfType<global::Windows.Storage.StorageFolder>())
            {
                await ImportFolderPathAsync(folder.Path, null);
            }

            var group = T("Library.importedFiles", "Imported Files");
            // Files with unsupported extensions are dropped silently.
            var created = await ImportFilesAsync(items.OfType<global::Windows.Storage.StorageFile>()
                .Where(file => IsSupportedImport(file.FileType))
                .Select(file => new ImportRequest(file, group, StickerGroupRole.ImportedFiles))
                .ToList());
            // All new stickers share the drop point, so several files land stacked on one another.
            foreach (var sticker in created.OfType<StickerItem>())
            {
                PlaceStickerOnSheet(sticker, dropPoint);
            }
            SaveAutoLibrary();
        }

        private async void LibraryGroup_Drop(object sender, global::Microsoft.UI.Xaml.DragEventArgs e)
        {
            // Hidden first, so the bar goes away even when the sender is not a tagged group panel.
            LibraryDropBar.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            if (sender is not global::Microsoft.UI.Xaml.Controls.StackPanel panel ||
                panel.Tag is not StickerGroupItem target)
            {
                return;
            }

            SetLibraryGroupDropHighlight(panel, null);

            // External files win over any in-app drag; both drag fields are cleared so neither
            // acts on a later drop.
            if (e.DataView.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                e.Handled = true;
                reorderingGroup = null;
                draggedLibrarySticker = null;
                var items = await e.DataView.GetStorageItemsAsync();
                foreach (var folder in items.OfType<global::Windows.Storage.StorageFolder>())
                {
                    await ImportFolderPathAsync(folder.Path, target.Name);
                }

                await ImportFilesAsync(items.OfType<global::Windows.Storage.StorageFile>()
                    .Where(file => IsSupportedImport(file.FileType))
                    .Select(file => new ImportRequest(file, target.Name, target.Role))
                    .ToList());
                SaveAutoLibrary();
            }
            else if (reorderingGroup is not null)
            {
                // Cleared before the move, so a second drop event cannot move the group again.
                var moved = reorderingGroup;
                reorderingGroup = null;
                e.Handled = true;
                // The first child of the panel is taken to be the group card; the cast throws if
                // it is not a FrameworkElement.
                var card = (global::Microsoft.UI.Xaml.FrameworkElement)panel.Children[0];
                // The lower half of the card means after, e.g. with a card 80 high, Y = 50 is past
                // 40, so the group goes after the target.
                var dropAfter = e.GetPosition(panel).Y > card.ActualHeight / 2;
                MoveGroup(moved, target, dropAfter);
            }
            else if (draggedLibrarySticker is not null)
            {
                e.Handled = true;
                var sticker = draggedLibrarySticker;
                draggedLibrarySticker = null;
                // Dropping a sticker onto its own group does nothing; otherwise it is appended at
                // the end.
                if (!target.Stickers.Contains(sticker))
                {
                    MoveStickerToGroup(sticker, target, target.Stickers.Count);
                }
            }
        }

        private async global::System.Threading.Tasks.Task LoadInitialLibraryAsync(bool preserveDocument)
        {
            var pathFile = ActiveLibraryPathFile();
            // The path file holds the location of a library saved elsewhere; it takes priority
            // over the automatic library.
            if (File.Exists(pathFile))
            {
                var configured = (await File.ReadAllTextAsync(pathFile)).Trim();
                if (File.Exists(configured))
                {
                    activeLibraryPath = configured;
                    UpdateLibraryLocationDisplay();
                    var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(configured);
                    await LoadLibraryPackageAsync(file, replace: true, preserveDocument: preserveDocument);
                    return;
                }
                // A configured library that no longer exists is flagged and its path file removed,
                // so the next start goes straight to the automatic library.
                libraryLoadFailed = true;
                File.Delete(pathFile);
            }

            var startupPath = AutoLibraryPath();
            if (!File.Exists(startupPath))
            {
                // With no library at all, the document is reset only when it is not being
                // preserved; placements are redrawn in both cases.
                if (!preserveDocument)
                {
                    ResetLibraryState(false);
                }
                UpdateLibraryLocationDisplay();
                RenderPlacements();
                return;
            }

            UpdateLibraryLocationDisplay();
            var storageFile = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(startupPath);
            await LoadLibraryPackageAsync(storageFile, replace: true, preserveDocument: preserveDocument);
        }
    }
}
