/*
 * Fills the sheet with as many copies of one sticker as the packer will place, and opens the user
 * manual and two web pages. FillSheetWithSticker estimates a copy count from the usable sheet area
 * and the sticker's cut box, turns each copy into a packer item through ToPackItem, and sends them
 * as one JSON request to RunPackCoreAsync. It maps each returned placementID back to its copy to
 * set centre and rotation. Only when at least one copy comes back does it take an undo snapshot
 * and replace every placement on the sheet. The manual handler keeps at most one manual window,
 * tracked in _manualWindow, and opens the support page in the browser if the manual is missing or
 * anything fails.
 */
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
        // Upper bound on the copies one fill sends to the packer.
        private const int FillSheetQuantityCap = 3200;
        // Default height of the manual window (its width is fixed at 1100).
        private const int DefaultManualHeightDip = 800;
        /// <summary>
        /// The open manual window, or null when none is open; the Closed handler resets it so the
        /// next click builds a new window.
        /// </summary>
        private Window? _manualWindow;

        private async void FillSheetWithSticker(StickerItem sticker)
        {
            // Packing is skipped entirely while the layout is locked or another pack is running.
            if (State.LayoutLocked || State.IsPacking)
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
            // When CutBoundsLocalPt returns null, the whole placement box stands in as the cut
            // box, so the third and fourth values are always a width and a height.
            var cutBounds = CutBoundsLocalPt(probe, widthDip, heightDip) ?? (0.0, 0.0, widthDip, heightDip);
            // Clamped at zero so margins wider than the sheet give no usable area instead of a
            // negative one.
            double usableWidth = Math.Max(sheetWidth - 2.0 * marginDip, 0.0);
            double usableHeight = Math.Max(sheetHeight - 2.0 * marginDip, 0.0);
            double itemArea = Math.Max(cutBounds.Item3, 1.0) * Math.Max(cutBounds.Item4, 1.0);
            // The 1.5 factor over-asks so the packer can fill gaps; e.g. a 500 by 700 usable area
            // and a 100 by 50 cut box give 350000 / 5000 = 70, times 1.5 = 105 copies.
            int estimate = itemArea > 0.0 ? (int)(usableWidth * usableHeight / itemArea * 1.5) : 1;
            int quantity = Math.Min(FillSheetQuantityCap, Math.Max(1, estimate));
            // Each copy is created separately; ToDictionary below throws if two copies share an
            // Id.
            List<PlacementItem> candidates = Enumerable.Range(0, quantity).Select(_ => CreatePackedPlacement(sticker)).ToList();
            // Sheet size, gap and margin are in DIP, sent in the fields ending in Pt.
            var request = new
            {
                sheetWidthPt = sheetWidth,
                sheetHeightPt = sheetHeight,
                gapPt = gapDip,
                marginPt = marginDip,
                allowsRotation = State.PackAllowsRotation,
                preservesInputOrder = true,
                items = candidates.Select(p => ToPackItem(p)).ToList()
            };
            string result = await RunPackCoreAsync(JsonSerializer.Serialize(request));
            // An empty or whitespace reply leaves the sheet as it was, with no undo entry.
            if (string.IsNullOrWhiteSpace(result))
            {
                return;
            }
            Dictionary<Guid, PlacementItem> candidateById = candidates.ToDictionary((PlacementItem p) => p.Id);
            List<PlacementItem> packed = new List<PlacementItem>();
            using (JsonDocument jsonDocument = JsonDocument.Parse(result, default(JsonDocumentOptions)))
            {
                foreach (JsonElement entry in jsonDocument.RootElement.EnumerateArray())
                {
                    // Entries without placementID, or with an id not among this request's copies,
                    // are skipped, so only copies the packer placed reach the sheet.
                    if (entry.TryGetProperty("placementID", out var placementId) && candidateById.TryGetValue(placementId.GetGuid(), out var placement))
                    {
                        // The packer reports the top-left of the rotated shape's box together
                        // with that corner relative to the shape's centre. Subtracting the two
                        // gives the centre, which is where the placement's X and Y sit.
                        placement.X = entry.GetProperty("originX").GetDouble() - entry.GetProperty("relativeX").GetDouble();
                        placement.Y = entry.GetProperty("originY").GetDouble() - entry.GetProperty("relativeY").GetDouble();
                        placement.RotationDegrees = MainWindow.NormalizeSignedDeg(entry.GetProperty("rotationDeg").GetDouble());
                        packed.Add(placement);
                    }
                }
            }
            // Nothing placed means nothing changes and no undo snapshot is taken.
            if (packed.Count == 0)
            {
                return;
            }
            // Taken before any placement or sticker is changed, so undo restores the sheet as it
            // was before the fill.
            PushUndoSnapshot();
            // The crop preference is applied to every placed copy and to the source sticker.
            if (AppPreferences.DefaultCropRasterToCutLine)
            {
                foreach (PlacementItem placement in packed)
                {
                    placement.CropRasterToCutLine = true;
                }
                sticker.CropRasterToCutLine = true;
            }
            // A fill replaces the whole sheet rather than adding to what was there.
            State.Placements.Clear();
            foreach (PlacementItem placement in packed)
            {
                State.Placements.Add(placement);
            }
            ApplyDefaultSingleOutlineAsync(sticker);
            // The old selection pointed at placements just removed, so it is cleared along with
            // the auto-packed sticker ids.
            State.SelectedPlacement = null;
            State.SelectedPlacementIds.Clear();
            _autoPackedStickerIds.Clear();
            RenderPlacements();
        }

        /// <summary>
        /// One packer item (SheetPackerCore's input) for a placement: its size in DIP, one copy, its
        /// current rotation, and its cut contours in local DIP (the cut box when it has none).
        /// </summary>
        private object ToPackItem(PlacementItem placement)
        {
            double width = MmToDip(placement.WidthMm);
            double height = MmToDip(placement.HeightMm);
            var cutBounds = CutBoundsLocalPt(placement, width, height) ?? (0.0, 0.0, width, height);
            // quantity is 1 because every copy goes in as its own item, so each returned entry
            // names one distinct placementID.
            return new
            {
                placementID = placement.Id,
                stickerID = placement.StickerId,
                widthPt = width,
                heightPt = height,
                placementWidthPt = width,
                placementHeightPt = height,
                cutContours = PackingContours(placement, width, height, cutBounds),
                quantity = 1,
                rotationDeg = placement.RotationDegrees
            };
        }

        private async void OpenUserManual_Click(object sender, RoutedEventArgs e)
        {
            // A second click brings the existing window forward instead of opening another.
            if (_manualWindow != null)
            {
                _manualWindow.Activate();
                return;
            }
            try
            {
                string manualPath = Path.Combine(AppContext.BaseDirectory, "Assets", "brirolia-manual.html");
                // Without the bundled manual file, the support page opens in the default browser
                // instead.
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
                window.AppWindow.Resize(new SizeInt32(1100, DefaultManualHeightDip));
                if (window.AppWindow.Presenter is OverlappedPresenter overlappedPresenter)
                {
                    overlappedPresenter.IsResizable = true;
                    overlappedPresenter.IsMaximizable = true;
                    overlappedPresenter.IsMinimizable = true;
                    overlappedPresenter.PreferredMinimumWidth = 600;
                    overlappedPresenter.PreferredMinimumHeight = 400;
                }
                // Set before the first await, so a click during WebView2 start-up activates this
                // window rather than creating a second one.
                _manualWindow = window;
                window.Closed += (_, _) => _manualWindow = null;
                window.Activate();
                // CoreWebView2 stays null until this completes, so the handler and navigation must
                // come after it.
                await webView.EnsureCoreWebView2Async();
                webView.CoreWebView2.NewWindowRequested += delegate(CoreWebView2 source, CoreWebView2NewWindowRequestedEventArgs newWindowArgs)
                {
                    // Marking the request handled stops WebView2 from opening its own window;
                    // absolute links go to the default browser and any others are dropped.
                    newWindowArgs.Handled = true;
                    if (Uri.TryCreate(newWindowArgs.Uri, UriKind.Absolute, out var uri))
                    {
                        _ = Launcher.LaunchUriAsync(uri);
                    }
                };
                // The local file path becomes a file URI that WebView2 can navigate to.
                webView.CoreWebView2.Navigate(new Uri(manualPath).AbsoluteUri);
            }
            catch
            {
                // Any exception while building the window or starting WebView2 falls back to the
                // support page in the browser.
                await Launcher.LaunchUriAsync(new Uri("https://labelworks.example/support/"));
            }
        }

        private async void OpenJournal_Click(object sender, RoutedEventArgs e)
        {
            // Opens in the default browser, with no in-app window.
            await Launcher.LaunchUriAsync(new Uri("https://labelworks.example/journal/"));
        }

        private async void OpenSupport_Click(object sender, RoutedEventArgs e)
        {
            await Launcher.LaunchUriAsync(new Uri("https://labelworks.example/support"));
        }
    }
}
