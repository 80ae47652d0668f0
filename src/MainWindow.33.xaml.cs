using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using BriroLia.Models;
using BriroLia.NativeCore;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace BriroLia
{
    public sealed partial class MainWindow : Window
    {
        private async void FillSheetWithSticker(StickerItem sticker)
        {
            // Packing is skipped entirely while another pack is running.
            if (State.IsPacking)
            {
                return;
            }
            double marginDip = MmToDip(State.SafetyMarginMm);
            double gapDip = MmToDip(State.StickerGapMm);
            double sheetWidth = SheetView.Width;
            double sheetHeight = SheetView.Height;
            PlacementItem probe = CreatePackedPlacement(sticker);
            double widthDip = MmToDip(probe.WidthMm);
            double heightDip = MmToDip(probe.HeightMm);
            // Packing density is estimated from the cut outline when one exists, otherwise from
            // the full sticker rectangle.
            var cutBounds = CutBoundsLocalPt(probe, widthDip, heightDip) ?? (0.0, 0.0, widthDip, heightDip);
            double usableWidth = Math.Max(sheetWidth - 2.0 * marginDip, 0.0);
            double usableHeight = Math.Max(sheetHeight - 2.0 * marginDip, 0.0);
            // Each side is floored at 1 DIP, so a zero-size cut outline cannot make the area zero
            // and the division blow up.
            double itemArea = Math.Max(cutBounds.Item3, 1.0) * Math.Max(cutBounds.Item4, 1.0);
            // Candidate count is usable area over the cut-bounds area, padded by half so the
            // packer has more copies than can fit. For example, 1000x1000 usable DIP with 100x100
            // bounds gives 150 candidates.
            int estimate = itemArea > 0.0 ? (int)(usableWidth * usableHeight / itemArea * 1.5) : 1;
            // At least one candidate is always sent, and never more than FillSheetQuantityCap,
            // however small the sticker is.
            int quantity = Math.Min(FillSheetQuantityCap, Math.Max(1, estimate));
            List<PlacementItem> candidates = Enumerable.Range(0, quantity).Select(_ => CreatePackedPlacement(sticker)).ToList();
            var request = new ab<double, double, double, double, bool, bool, List<ao<Guid, Guid, double, double, double, double, List<List<Pt>>, int, double>>>(
                sheetWidth, sheetHeight, gapDip, marginDip, State.PackAllowsRotation, true, candidates.Select(p => ToPackItem(p)).ToList());
            string result = await RunPackCoreAsync(JsonSerializer.Serialize(request));
            if (string.IsNullOrWhiteSpace(result))
            {
                return;
            }
            Dictionary<Guid, PlacementItem> dictionary = candidates.ToDictionary((PlacementItem p) => p.Id);
            List<PlacementItem> list = new List<PlacementItem>();
            using (JsonDocument jsonDocument = JsonDocument.Parse(result, default(JsonDocumentOptions)))
            {
                foreach (JsonElement item2 in jsonDocument.RootElement.EnumerateArray())
                {
                    // Entries with no placementID, or with an ID that is not among the candidates,
                    // are skipped. Copies the packer could not fit simply never come back.
                    if (item2.TryGetProperty("placementID", out var value5) && dictionary.TryGetValue(value5.GetGuid(), out var value6))
                    {
                        // The packer reports the origin of the rotated shape together with its
                        // minimum corner relative to that origin. Subtracting the minimum corner
                        // gives the top-left position stored on the placement.
                        value6.X = item2.GetProperty("originX").GetDouble() - item2.GetProperty("relativeMinX").GetDouble();
                        value6.Y = item2.GetProperty("originY").GetDouble() - item2.GetProperty("relativeMinY").GetDouble();
                        value6.RotationDegrees = MainWindow.NormalizeSignedDeg(item2.GetProperty("rotationDeg").GetDouble());
                        list.Add(value6);
                    }
                }
            }
            // If nothing fits, the sheet and undo history are left untouched.
            if (list.Count == 0)
            {
                return;
            }
            // The snapshot is taken only after a usable result exists and before the placements
            // are replaced, so a single undo restores the previous sheet.
            PushUndoSnapshot();
            if (AppPreferences.DefaultCropRasterToCutLine)
            {
                foreach (PlacementItem item3 in list)
                {
                    item3.CropRasterToCutLine = true;
                }
                sticker.CropRasterToCutLine = true;
            }
            // Filling replaces every placement on the sheet, not only copies of this sticker.
            State.Placements.Clear();
            foreach (PlacementItem item4 in list)
            {
                State.Placements.Add(item4);
            }
            ApplyDefaultSingleOutlineAsync(sticker);
            State.SelectedPlacement = null;
            State.SelectedPlacementIds.Clear();
            _autoPackedStickerIds.Clear();
            RenderPlacements();
        }

        private async void OpenUserManual_Click(object sender, RoutedEventArgs e)
        {
            // Only one manual window is kept open; a second request brings the existing one to the
            // front.
            if (_manualWindow != null)
            {
                _manualWindow.Activate();
                return;
            }
            try
            {
                string manualPath = Path.Combine(AppContext.BaseDirectory, "Assets", "brirolia-manual.html");
                // Without the bundled manual, the support page opens in the browser instead.
                if (!File.Exists(manualPath))
                {
                    await Launcher.LaunchUriAsync(new Uri("https://labelworks.example/support/"));
                    return;
                }
                WebView2 webView = new WebView2();
                Window window = new Window
                {
                    Title = T("AppMenu.userManual", "BriroLia User Manual"),
                    Content = webView
                };
                window.AppWindow.Resize(new SizeInt32(1100, DefaultSettingsHeightDip));
                if (window.AppWindow.Presenter is OverlappedPresenter overlappedPresenter)
                {
                    overlappedPresenter.IsResizable = true;
                    overlappedPresenter.IsMaximizable = true;
                    overlappedPresenter.IsMinimizable = true;
                    overlappedPresenter.PreferredMinimumWidth = 600;
                    overlappedPresenter.PreferredMinimumHeight = 400;
                }
                _manualWindow = window;
                // Clearing the field on close lets the next request build a new window.
                window.Closed += (_, _) => _manualWindow = null;
                window.Activate();
                await webView.EnsureCoreWebView2Async();
                // Links that would open a new window are handed to the system browser rather than
                // to a WebView2 popup.
                webView.CoreWebView2.NewWindowRequested += delegate(CoreWebView2 sender2, CoreWebView2NewWindowRequestedEventArgs newWindowArgs)
                {
                    newWindowArgs.Handled = true;
                    if (Uri.TryCreate(newWindowArgs.Uri, UriKind.Absolute, out var result2))
                    {
                        _ = Launcher.LaunchUriAsync(result2);
                    }
                };
                webView.CoreWebView2.Navigate(new Uri(manualPath).AbsoluteUri);
            }
            catch
            {
                await Launcher.LaunchUriAsync(new Uri("https://labelworks.example/support/"));
            }
        }

        private async void OpenJournal_Click(object sender, RoutedEventArgs e)
        {
            await Launcher.LaunchUriAsync(new Uri("https://labelworks.example/journal/"));
        }

        private async void OpenSupport_Click(object sender, RoutedEventArgs e)
        {
            await Launcher.LaunchUriAsync(new Uri("https://labelworks.example/support"));
        }

        private async Task ImportFolderPathAsync(string folderPath, string groupOverride)
        {
            // Files are sorted case-insensitively by full path, so the import order stays the same
            // across runs.
            List<string> files = Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
                .Where((string path) => ImportExtensions.Contains(Path.GetExtension(path)))
                .OrderBy((string path) => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Large imports go ahead only after the user confirms.
            if (files.Count > LargeImportFileCount && !await ConfirmLargeImportAsync(files))
            {
                return;
            }
            List<ImportRequest> requests = new List<ImportRequest>(files.Count);
            foreach (string file in files)
            {
                try
                {
                    // Unless a group is forced, each file's group comes from its subfolder
                    // relative to the chosen root.
                    string group = groupOverride ?? LibraryGroupName(folderPath, Path.GetDirectoryName(file) ?? folderPath);
                    StorageFile storageFile = await StorageFile.GetFileFromPathAsync(file);
                    requests.Add(new ImportRequest(storageFile, group, StickerGroupRole.User));
                }
                catch (Exception ex)
                {
                    MainWindow.Diag("[import-folder] " + file + ": " + ex.Message);
                }
            }
            await ImportFilesAsync(requests);
        }

        private async void ImportFolder_Click(object sender, RoutedEventArgs e)
        {
            FolderPicker folderPicker = new FolderPicker();
            InitializeWithWindow.Initialize(folderPicker, WindowNative.GetWindowHandle(this));
            folderPicker.FileTypeFilter.Add("*");
            StorageFolder result = await folderPicker.PickSingleFolderAsync();
            if (result == null)
            {
                return;
            }
            await ImportFolderPathAsync(result.Path, null);
            // The library is saved after a picker import.
            SaveAutoLibrary();
        }
    }
}
