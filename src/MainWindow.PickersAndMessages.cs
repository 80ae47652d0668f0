using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BriroLia.Models;
using BriroLia.Views;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace BriroLia
{
    partial class MainWindow : global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private async void SaveLibraryAs()
        {
            FileSavePicker fileSavePicker = new FileSavePicker();
            InitializeWithWindow.Initialize(fileSavePicker, WindowNative.GetWindowHandle(this));
            // Libraries are saved only as .stixlib, one of the types OpenFile accepts.
            fileSavePicker.FileTypeChoices.Add(T("Library.briroLiaLibrary", "BriroLia Library"), new List<string>(1) { ".stixlib" });
            fileSavePicker.SuggestedFileName = T("Library.briroLiaLibrary", "BriroLia Library");
            StorageFile file = await fileSavePicker.PickSaveFileAsync();
            if (file == null)
            {
                return;
            }
            StickerLibraryDto package = BuildLibraryPackage();
            string json = System.Text.Json.JsonSerializer.Serialize(package, JsonOptions());
            await AtomicFile.WriteAllTextAsync(file, json);
            // The active path changes only after the write has finished; if the write throws, the
            // previous location and the automatic library stay as they were.
            activeLibraryPath = file.Path;
            SaveActiveLibraryPath();
            // From here on the library lives at the chosen file and the path file points to it, so
            // the automatic copy is removed.
            if (File.Exists(AutoLibraryPath()))
            {
                File.Delete(AutoLibraryPath());
            }
            UpdateLibraryLocationDisplay();
        }

        /// <summary>
        /// Returns false when the picker is cancelled, and true only after the session has been
        /// written.
        /// </summary>
        private async Task<bool> SaveSessionAsAsync()
        {
            FileSavePicker fileSavePicker = new FileSavePicker();
            InitializeWithWindow.Initialize(fileSavePicker, WindowNative.GetWindowHandle(this));
            fileSavePicker.FileTypeChoices.Add(T("Library.briroLiaLayout", "BriroLia Layout"), new List<string>(1) { ".brirolia" });
            // Offers the current session's name without its extension, or "Untitled" for a
            // document never saved.
            fileSavePicker.SuggestedFileName = (_currentSessionFile != null) ? Path.GetFileNameWithoutExtension(_currentSessionFile.Name) : T("App.untitled", "Untitled");
            StorageFile file = await fileSavePicker.PickSaveFileAsync();
            if (file == null)
            {
                return false;
            }
            await WriteSessionAsync(file);
            _currentSessionFile = file;
            // A template saved under a new name becomes an ordinary document: unlocked and no
            // longer tied to its template file.
            if (State.IsTemplateSession)
            {
                State.IsTemplateSession = false;
                State.LayoutLocked = false;
                _currentTemplateFile = null;
            }
            State.DocumentDisplayName = Path.GetFileNameWithoutExtension(file.Name);
            // Marked clean only after the write completes; if WriteSessionAsync throws, the
            // document stays dirty.
            State.MarkClean();
            AppPreferences.AddRecentDocument(file.Path);
            RebuildRecentMenu();
            return true;
        }

        private async Task ExportStickerAsync(StickerItem sticker)
        {
            FileSavePicker fileSavePicker = new FileSavePicker();
            InitializeWithWindow.Initialize(fileSavePicker, WindowNative.GetWindowHandle(this));
            fileSavePicker.FileTypeChoices.Add(T("Library.briroLiaSticker", "BriroLia Sticker"), new List<string>(1) { ".fenralin" });
            fileSavePicker.SuggestedFileName = sticker.Name;
            StorageFile file = await fileSavePicker.PickSaveFileAsync();
            if (file == null)
            {
                return;
            }
            StickerPackageDto package = new StickerPackageDto
            {
                Sticker = BuildStickerDto(sticker),
                PreviewPngData = (sticker.PreviewPngData ?? "")
            };
            string json = System.Text.Json.JsonSerializer.Serialize(package, JsonOptions());
            await AtomicFile.WriteAllTextAsync(file, json);
        }

        private async void PickSheetBackgroundImage()
        {
            FileOpenPicker fileOpenPicker = new FileOpenPicker();
            InitializeWithWindow.Initialize(fileOpenPicker, WindowNative.GetWindowHandle(this));
            fileOpenPicker.FileTypeFilter.Add(".png");
            fileOpenPicker.FileTypeFilter.Add(".jpg");
            fileOpenPicker.FileTypeFilter.Add(".jpeg");
            StorageFile file = await fileOpenPicker.PickSingleFileAsync();
            if (file == null)
            {
                return;
            }
            // The sheet points at the cached copy, while the background library below records the
            // picked file's own path.
            State.SheetBackgroundImagePath = CacheSessionBackground(file.Path);
            // An image background resets the colour to white and overrides the global default.
            State.SheetBackgroundColor = "#FFFFFF";
            State.BackgroundUsesGlobalDefault = false;
            AddBackgroundLibraryPath(file.Path);
            SaveBackgroundLibrary();
            ApplySheetBackground();
        }

        private async Task ShowBackgroundRemovalUnavailableAsync(string message)
        {
            ContentDialog contentDialog = new ContentDialog();
            // In WinUI 3 a ContentDialog must have a XamlRoot before ShowAsync, or showing it
            // fails.
            contentDialog.XamlRoot = Content.XamlRoot;
            contentDialog.Title = T("Library.backgroundRemovalUnavailableTitle", "Background Removal Unavailable");
            contentDialog.Content = message;
            contentDialog.CloseButtonText = T("Common.ok", "OK");
            await contentDialog.ShowAsync();
        }

        private async Task ShowBulkPrintErrorsAsync(IReadOnlyList<string> errors)
        {
            // No errors means no dialog.
            if (errors.Count == 0)
            {
                return;
            }
            ContentDialog contentDialog = new ContentDialog();
            contentDialog.XamlRoot = Content.XamlRoot;
            contentDialog.Title = T("BulkPrint.someFilesFailed", "Some bulk print files could not be queued");
            contentDialog.Content = string.Join(Environment.NewLine, errors);
            contentDialog.CloseButtonText = T("Common.close", "Close");
            await contentDialog.ShowAsync();
        }

        private async Task ShowDevicePickerAsync()
        {
            DevicePickerDialog devicePickerDialog = new DevicePickerDialog(deviceManager, dispatcher);
            devicePickerDialog.XamlRoot = Content.XamlRoot;
            await devicePickerDialog.ShowAsync();
        }

        /// <summary>
        /// Static, so the caller supplies the XamlRoot that the other dialogs take from Content.
        /// </summary>
        private static async Task ShowLicenseMessageAsync(XamlRoot root, string message)
        {
            ContentDialog contentDialog = new ContentDialog();
            contentDialog.XamlRoot = root;
            contentDialog.Title = T("Settings.licenseTab", "License");
            contentDialog.Content = message;
            contentDialog.CloseButtonText = T("Common.ok", "OK");
            await contentDialog.ShowAsync();
        }

        private async Task ShowUnionNoOverlapAsync()
        {
            ContentDialog contentDialog = new ContentDialog();
            contentDialog.XamlRoot = Content.XamlRoot;
            contentDialog.Title = T("Inspector.unionNoOverlapTitle", "No Overlapping Paths");
            contentDialog.Content = T("Inspector.unionNoOverlapMessage", "The visible cut paths don't overlap, so there's nothing to union. If a margin is making them appear to touch, click Bake to fold the margin into the path, then try again.");
            contentDialog.CloseButtonText = T("Common.ok", "OK");
            contentDialog.DefaultButton = ContentDialogButton.Close;
            await contentDialog.ShowAsync();
        }
    }
}
