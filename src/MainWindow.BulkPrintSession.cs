/*
 * Drives the bulk print dialog and a few picker-driven editing actions of the main window.
 * BulkPrintSession holds the dialog's state and controls. Its handlers for the source bar,
 * pickers, image checkboxes and quantity boxes change that state and then call BuildAndBind, which
 * either only refreshes the labels (saved designs) or rebuilds the sheets asynchronously. In that
 * rebuild, buildVersion lets the latest call win over slower, older ones. UpdateView derives the
 * totals, button text, free-tier warning and error text from BuildPlans. The remaining MainWindow
 * methods add background images, import or apply SVG cut paths, and bake a cut layer's margin,
 * corner rounding and merged outline into its path.
 */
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
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Models;
using BriroLia.NativeCore;

namespace BriroLia
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private sealed partial class BulkPrintSession
        {
            // The bulk print dialog's state: where the sheets come from, what was picked, the
            // layout options and the sheets built from them.
            public MainWindow window;
            /// <summary>
            /// Decides whether BuildPlans reads the design selections or the generated sheets, and
            /// which panels RefreshSourceSelection shows.
            /// </summary>
            public BulkSource source;
            /// <summary>
            /// Replaced as a whole by each non-cancelled design pick; a file that fails to read is
            /// not added.
            /// </summary>
            public List<BulkPrintSelection> selections;
            /// <summary>
            /// One "name: message" entry per file that failed in the last pick; they are joined
            /// into errorMessage.
            /// </summary>
            public List<string> readErrors;
            /// <summary>
            /// Set together with templatePath on a successful pick; a failed pick clears both.
            /// </summary>
            public SessionDto template;
            public string templatePath;
            public string folder;
            /// <summary>
            /// The images listed from the chosen folder; each one's Path is the key used in
            /// excluded.
            /// </summary>
            public List<BulkImage> images;
            /// <summary>
            /// Paths of unchecked images; cleared whenever a new folder is picked.
            /// </summary>
            public HashSet<string> excluded;
            /// <summary>
            /// Replaced with an empty list at the start of every rebuild, so the totals never count
            /// sheets from an earlier build while a new one runs.
            /// </summary>
            public List<BulkGeneratedSheet> generated;
            public BulkPlannerCore.Layout layout;
            public BulkPlannerCore.Fit fit;
            /// <summary>
            /// Passed unchanged to both sheet builders.
            /// </summary>
            public int copies;
            public double maxStickerMm;
            public bool fillEach;
            /// <summary>
            /// True only while a rebuild is running; it disables the primary button and switches
            /// the summary text.
            /// </summary>
            public bool preparing;
            /// <summary>
            /// Incremented by each RebuildSheets call; a build whose captured number no longer
            /// matches throws its result or error away.
            /// </summary>
            public int buildVersion;
            /// <summary>
            /// The single message shown under the dialog; null or empty hides errorText.
            /// </summary>
            public string errorMessage;

            // The dialog and the controls the session updates.
            public ContentDialog dialog;
            public RadioButtons sourceBar;
            public StackPanel designsList;
            public StackPanel designsPanel;
            public StackPanel foldersPanel;
            public StackPanel templateRow;
            public StackPanel templateOptions;
            public StackPanel autoOptions;
            public StackPanel imagesPanel;
            /// <summary>
            /// Holds one row per generated sheet and is emptied at the start of every rebuild.
            /// </summary>
            public StackPanel sheetsList;
            public TextBlock templateText;
            public TextBlock folderText;
            public TextBlock summaryText;
            public TextBlock totalText;
            public TextBlock errorText;
            public TextBlock warningText;
            public ComboBox layoutBox;
            public ComboBox fitBox;
            public ToggleSwitch fillEachBox;
            /// <summary>
            /// Its header shows included/total images, and it is collapsed when the folder has no
            /// images.
            /// </summary>
            public Expander imagesExpander;

            /// <summary>
            /// The selected index is cast straight to BulkSource, so the source bar lists the
            /// sources in the enum's order; nothing selected is None.
            /// </summary>
            internal void SourceChanged(object sender, SelectionChangedEventArgs e)
            {
                source = (BulkSource)sourceBar.SelectedIndex;
                // An error belongs to the source it came from.
                errorMessage = null;
                // Panels are switched before the build so the controls shown match the source
                // whose sheets are being built.
                RefreshSourceSelection();
                BuildAndBind();
            }

            /// <summary>Shows only the panels of the chosen source.</summary>
            internal void RefreshSourceSelection()
            {
                designsPanel.Visibility = source == BulkSource.Designs ? Visibility.Visible : Visibility.Collapsed;
                foldersPanel.Visibility = source is BulkSource.Template or BulkSource.AutoLayout ? Visibility.Visible : Visibility.Collapsed;
                templateRow.Visibility = source == BulkSource.Template ? Visibility.Visible : Visibility.Collapsed;
                templateOptions.Visibility = source == BulkSource.Template ? Visibility.Visible : Visibility.Collapsed;
                autoOptions.Visibility = source == BulkSource.AutoLayout ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// Saved designs need no build, their documents are the sheets; the folder sources
            /// rebuild their sheets from the current images and options.
            /// </summary>
            internal void BuildAndBind()
            {
                // This path does not touch buildVersion or generated; BuildPlans ignores generated
                // while the source is Designs.
                if (source == BulkSource.Designs)
                {
                    UpdateView();
                    return;
                }
                RebuildSheets();
            }

            /// <summary>
            /// Each checkbox toggle rebuilds all sheets for a folder source, or only refreshes the
            /// view for Designs.
            /// </summary>
            internal void OnExclusionChanged() => BuildAndBind();

            /// <summary>
            /// The name, document and copy count of every sheet to queue. Designs with a quantity
            /// of 0 are left out.
            /// </summary>
            internal List<(string Name, SessionDto Session, int Copies)> BuildPlans() => source == BulkSource.Designs
                ? selections.Where(s => s.Quantity > 0).Select(s => (s.File.Name, s.Document, s.Quantity)).ToList()
                : generated.Select(g => (g.Title, g.Document, g.Copies)).ToList();

            /// <summary>Recomputes every label and the primary button from the current state.</summary>
            internal void UpdateView()
            {
                // The plans are computed once and feed both the sheet total and the free-tier
                // check.
                var plans = BuildPlans();
                // Each plan prints its copy count, so quantities 3 and 2 give 5 sheets.
                int total = plans.Sum(p => p.Copies);
                // Only a total of exactly 1 uses the singular text; 0 reads "0 sheets". The label
                // is uppercased with the invariant culture.
                totalText.Text = (total == 1 ? T("BulkPrint.totalSheetsOne", "1 sheet")
                    : L10n.Text("BulkPrint.totalSheets", "{count} sheets", ("count", total))).ToUpperInvariant();
                dialog.PrimaryButtonText = total == 1 ? T("BulkPrint.queueCountOne", "Queue 1 Sheet")
                    : L10n.Text("BulkPrint.queueCount", "Queue {count} Sheets", ("count", total));
                // Disabled while preparing, so a list that is still being built can never be
                // queued.
                dialog.IsPrimaryButtonEnabled = total > 0 && !preparing;
                // The free prints are counted per print job, as queueing charges them; the print
                // jobs past the allowance produce the warning.
                var allowance = BulkPlannerCore.FreeTierAllowance(TryFreePrintsRemaining(),
                    BulkPlannerCore.PrintJobsRequired(plans.Select(p => p.Copies)));
                // Charged is shown as the sheets that will print and Charged plus Free as the
                // total, so Charged 3 and Free 2 reads "remaining 3 of 5".
                warningText.Text = allowance.Free > 0
                    ? L10n.Text("BulkPrint.freeTierLimit", "Free tier: only the remaining {queued} of {total} sheets will print today. Upgrade to print all.",
                        ("queued", allowance.Charged), ("total", allowance.Charged + allowance.Free))
                    : "";
                warningText.Visibility = allowance.Free > 0 ? Visibility.Visible : Visibility.Collapsed;
                errorText.Text = errorMessage ?? "";
                errorText.Visibility = string.IsNullOrEmpty(errorMessage) ? Visibility.Collapsed : Visibility.Visible;
                // Counts the images whose path is not excluded; with no folder picked this reads
                // "Images: 0/0".
                int included = images.Count(i => !excluded.Contains(i.Path));
                imagesExpander.Header = $"{T("BulkPrint.imagesLabel", "Images")}: {included}/{images.Count}";
                // Preparing takes precedence; when no sheets are built and none are being
                // prepared, the summary is blank.
                summaryText.Text = preparing ? T("BulkPrint.preparing", "Preparing sheets...")
                    : generated.Count > 0 ? L10n.Text("BulkPrint.summary", "Sheets: {sheets}, images: {images}",
                        ("sheets", generated.Count), ("images", included)) : "";
            }

            /// <summary>
            /// Picks the saved designs to print. A new pick replaces the selection; a file that
            /// can't be read is named in the error and the others still load.
            /// </summary>
            internal async void ChooseDifferentSessions(object sender, RoutedEventArgs e)
            {
                var picker = new FileOpenPicker();
                // In a desktop WinUI app a picker must be tied to the window handle before it is
                // shown.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
                picker.FileTypeFilter.Add(".brirolia");
                var picked = await picker.PickMultipleFilesAsync();
                // Cancelling the picker keeps the current selection.
                if (picked.Count == 0) return;
                // Clearing happens only after a non-empty pick, so the old selection survives
                // until new files arrive.
                selections.Clear();
                readErrors.Clear();
                foreach (var file in picked)
                {
                    try
                    {
                        // A file that deserializes to null counts as unreadable, like a parse
                        // failure.
                        var doc = JsonSerializer.Deserialize<SessionDto>(await FileIO.ReadTextAsync(file), JsonOptions())
                            ?? throw new System.IO.InvalidDataException("The document could not be read.");
                        selections.Add(new BulkPrintSelection { File = file, Document = doc });
                    }
                    catch (Exception ex)
                    {
                        // The message keeps the file name so the user can tell which pick failed.
                        readErrors.Add($"{file.Name}: {ex.Message}");
                    }
                }
                // Errors are listed one per line. A pick with no errors clears any earlier
                // message, including one left by another source.
                errorMessage = readErrors.Count > 0 ? string.Join(Environment.NewLine, readErrors) : null;
                // Rows are rebuilt from scratch and awaited one at a time, so they follow the
                // order of the successfully read files.
                designsList.Children.Clear();
                foreach (var selection in selections)
                    designsList.Children.Add(await BulkDesignRowAsync(selection));
                // Saved designs need no build, so only the labels and button are refreshed.
                UpdateView();
            }

            /// <summary>
            /// Picks the template. One with no image slots is refused, and any failure clears the
            /// earlier template, so a stale one is never used.
            /// </summary>
            internal async void ChooseTemplate(object sender, RoutedEventArgs e)
            {
                var picker = new FileOpenPicker();
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
                picker.FileTypeFilter.Add(".stixtpl");
                var picked = await picker.PickSingleFileAsync();
                // Cancelling keeps the current template and error.
                if (picked is null) return;
                try
                {
                    var doc = JsonSerializer.Deserialize<SessionDto>(await FileIO.ReadTextAsync(picked), JsonOptions())
                        ?? throw new System.IO.InvalidDataException("The template could not be read.");
                    // A template that yields no slots is turned into an error, so it goes through
                    // the same clearing path as a read failure.
                    if (BulkTemplateSlots(doc).Count == 0)
                        throw new System.IO.InvalidDataException(T("BulkPrint.noTemplateSlots", "This template has no image slots to fill."));
                    template = doc;
                    templatePath = picked.Path;
                    // Shows the file name without its extension.
                    templateText.Text = System.IO.Path.GetFileNameWithoutExtension(picked.Name);
                    errorMessage = null;
                }
                catch (Exception ex)
                {
                    template = null;
                    templatePath = null;
                    templateText.Text = T("BulkPrint.notChosen", "Not chosen");
                    errorMessage = ex.Message;
                }
                // After a failure, template is null, so RebuildSheets exits early with zero sheets
                // and shows the error.
                BuildAndBind();
            }

            /// <summary>
            /// Picks the image folder and lists its images off the UI thread. Exclusions name
            /// paths of the previous folder, so they are reset.
            /// </summary>
            internal async void ChooseFolder(object sender, RoutedEventArgs e)
            {
                var picker = new FolderPicker();
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
                // FolderPicker needs at least one file-type filter, and "*" admits every type.
                picker.FileTypeFilter.Add("*");
                var picked = await picker.PickSingleFolderAsync();
                if (picked is null) return;
                // The folder and its label are updated before the scan, so they show the new pick
                // even if no images are found.
                folder = picked.Path;
                folderText.Text = picked.Name;
                excluded.Clear();
                // The scan object carries the folder and an error list into Task.Run;
                // ListBulkImages fills unreadable with the names it could not read.
                var scan = new BulkFolderScan { picked = picked, unreadable = new List<string>(), session = this };
                // The scan runs on a thread-pool thread; the rest of the handler resumes on the UI
                // thread and can touch controls.
                images = await Task.Run(scan.ListImages);
                // An empty folder gets the "no images" message, unreadable files are named, and
                // otherwise the error clears.
                errorMessage = images.Count == 0 && scan.unreadable.Count == 0
                    ? T("BulkPrint.noImages", "No supported images were found in that folder.")
                    : scan.unreadable.Count > 0
                        ? L10n.Text("BulkPrint.couldNotRead", "Could not read: {files}", ("files", string.Join(", ", scan.unreadable)))
                        : null;
                // The checkboxes are rebuilt before the sheets, and all of them start checked
                // because excluded was just cleared.
                UpdateImagesPanel();
                BuildAndBind();
            }

            /// <summary>One checkbox per image; unchecking leaves the image out of the sheets.</summary>
            private void UpdateImagesPanel()
            {
                imagesPanel.Children.Clear();
                foreach (var image in images)
                {
                    // The toggle binds this image to the checkbox's handlers without a closure
                    // over the loop variable.
                    var toggle = new BulkImageToggle { image = image, session = this };
                    // IsChecked is set in the initializer, before Include and Exclude are
                    // attached, so building the list triggers no rebuilds.
                    var item = new CheckBox { Content = image.Name, IsChecked = !excluded.Contains(image.Path), MinHeight = 28 };
                    item.Checked += toggle.Include;
                    item.Unchecked += toggle.Exclude;
                    imagesPanel.Children.Add(item);
                }
                imagesExpander.Visibility = images.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// One saved design: its preview, its name and how many sheets of it to print; 0 keeps
            /// the row but leaves the design out.
            /// </summary>
            private async Task<FrameworkElement> BulkDesignRowAsync(BulkPrintSelection selection)
            {
                var row = new Grid { ColumnSpacing = 12 };
                // Three columns: a fixed 56-unit preview, the name filling the remaining width,
                // and the quantity sized to fit.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var preview = new Image { Width = 56, Height = 56, Stretch = Stretch.Uniform };
                // The preview comes from base64 PNG data stored inside the design document.
                if (!string.IsNullOrWhiteSpace(selection.Document.PreviewPngData))
                {
                    try
                    {
                        // Bad base64 makes FromBase64String throw, which the catch below logs.
                        using var png = new System.IO.MemoryStream(Convert.FromBase64String(selection.Document.PreviewPngData));
                        var bitmap = new BitmapImage();
                        // The .NET stream is adapted to the random-access stream BitmapImage
                        // reads; the using keeps it open until decoding finishes.
                        await bitmap.SetSourceAsync(System.IO.WindowsRuntimeStreamExtensions.AsRandomAccessStream(png));
                        preview.Source = bitmap;
                    }
                    catch (Exception ex)
                    {
                        // A design without a readable preview is still listed.
                        Diag($"[bulk-print] preview {selection.File.Name}: {ex.Message}");
                    }
                }
                var name = new TextBlock
                {
                    Text = System.IO.Path.GetFileNameWithoutExtension(selection.File.Name),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                var quantity = new NumberBox
                {
                    Header = T("BulkPrint.sheets", "Sheets"),
                    Value = selection.Quantity,
                    Minimum = 0,
                    SmallChange = 1,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                    Width = 140,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A cleared box counts as 0.
                quantity.ValueChanged += (_, args) =>
                {
                    // Math.Round uses banker's rounding here, so 2.6 becomes 3 and 2.5 becomes 2;
                    // negative values become 0, and a NaN from a cleared box also becomes 0.
                    selection.Quantity = double.IsNaN(args.NewValue) ? 0 : (int)Math.Max(0, Math.Round(args.NewValue));
                    UpdateView();
                };
                // The preview stays in column 0 by default.
                Grid.SetColumn(name, 1);
                Grid.SetColumn(quantity, 2);
                row.Children.Add(preview);
                row.Children.Add(name);
                row.Children.Add(quantity);
                return row;
            }

            /// <summary>
            /// One built sheet: a thumbnail with its image slots (each names its image), its title
            /// and its copies.
            /// </summary>
            private FrameworkElement BulkSheetRow(BulkGeneratedSheet sheet)
            {
                const double thumbnailWidth = 48;
                // The scale fits the sheet width into 48 units. For example, a 612 by 792 sheet
                // gives a scale of about 0.078 and a thumbnail height of about 62. A width of 0 or
                // less gives a scale of 0 and a thumbnail with no height.
                double scale = sheet.SheetWidthPt > 0 ? thumbnailWidth / sheet.SheetWidthPt : 0;
                var thumbnail = new Canvas
                {
                    Width = thumbnailWidth,
                    Height = sheet.SheetHeightPt * scale,
                    Background = new SolidColorBrush(Microsoft.UI.Colors.White)
                };
                // Slots hold the sheet position and size in the sheet's own units, the slot's
                // number and the image's file name.
                foreach (var slot in sheet.Slots)
                {
                    var box = new Border
                    {
                        Width = Math.Max(1, slot.Width * scale),
                        Height = Math.Max(1, slot.Height * scale),
                        BorderThickness = new Thickness(1),
                        BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Gray)
                    };
                    // Hovering a slot names the image placed in it.
                    ToolTipService.SetToolTip(box, slot.ImageName);
                    Canvas.SetLeft(box, slot.X * scale);
                    Canvas.SetTop(box, slot.Y * scale);
                    thumbnail.Children.Add(box);
                }
                var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock { Text = sheet.Title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
                text.Children.Add(new TextBlock
                {
                    Text = L10n.Text("BulkPrint.sheetCopies", "{count} copies", ("count", sheet.Copies)),
                    Opacity = 0.7
                });
                // Thumbnail first, then the title and copies beside it.
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
                row.Children.Add(thumbnail);
                row.Children.Add(text);
                return row;
            }

            /// <summary>
            /// Builds the sheets for the folder sources off the current images, template and
            /// options, then fills sheetsList and refreshes the view. Quick toggles can start
            /// overlapping builds; only the most recent call applies its result or error.
            /// </summary>
            internal async void RebuildSheets()
            {
                // The number is captured before any await, so a later call makes this build stale.
                int version = ++buildVersion;
                // The old sheets are dropped immediately so the view never counts them during the
                // new build.
                generated = new List<BulkGeneratedSheet>();
                sheetsList.Children.Clear();
                List<BulkImage> included = images.Where(i => !excluded.Contains(i.Path)).ToList();
                // With no source, no included images, or a Template source without a template,
                // there is nothing to build; the view shows zero sheets.
                if (source == BulkSource.None || included.Count == 0 ||
                    (source == BulkSource.Template && template == null))
                {
                    preparing = false;
                    UpdateView();
                    return;
                }

                // The view is updated before awaiting, so the button is disabled and "Preparing"
                // shows while the build runs.
                preparing = true;
                UpdateView();

                List<BulkGeneratedSheet> sheets;
                try
                {
                    if (source == BulkSource.Template)
                    {
                        sheets = await window.BuildBulkTemplateSheetsAsync(
                            template!,
                            included,
                            layout,
                            fit,
                            copies);
                    }
                    else
                    {
                        // The auto layout takes the Settings of a document built from the window's
                        // current state and saved background.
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
                    // Failures are logged even for stale builds, which then return without
                    // touching the view.
                    Diag($"[bulk-print] build: {ex}");
                    if (version != buildVersion)
                        return;
                    // Only the current build reports its error and ends the preparing state.
                    errorMessage = ex.Message;
                    preparing = false;
                    UpdateView();
                    return;
                }

                // A stale success is dropped too, leaving the newer build's state in place.
                if (version != buildVersion)
                    return;
                generated = sheets;
                preparing = false;
                // Names come from all sheets, with duplicates removed and case-insensitive order,
                // so "b.png", "A.png", "b.png" lists as "A.png, b.png".
                List<string> untraced = sheets.SelectMany(s => s.Untraced).Distinct()
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                // An existing error takes precedence over the rectangular-cut notice.
                if (untraced.Count > 0 && errorMessage == null)
                    errorMessage = L10n.Text("BulkPrint.untraced", "Used a rectangular cut for: {files}",
                        ("files", string.Join(", ", untraced)));
                // One row per sheet, in the order the builder returned them.
                foreach (var sheet in sheets)
                {
                    sheetsList.Children.Add(BulkSheetRow(sheet));
                }

                UpdateView();
            }
        }

        /// <summary>
        /// Ties one image to its checkbox, so each handler knows which path to add to or remove
        /// from the session's exclusions.
        /// </summary>
        private sealed class BulkImageToggle
        {
            public BulkImage image;
            public BulkPrintSession session;

            internal void Include(object sender, RoutedEventArgs e)
            {
                // Removing a path that is not excluded does nothing, and adding one already
                // excluded does nothing, because excluded is a set.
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
        /// Packs the picked folder and an error list into one object whose ListImages method can be
        /// handed to Task.Run.
        /// </summary>
        private sealed class BulkFolderScan
        {
            public Windows.Storage.StorageFolder picked;
            public List<string> unreadable;
            public BulkPrintSession session;

            internal List<BulkImage> ListImages()
            {
                // Only the folder path and the error list are passed to the lister.
                return session.window.ListBulkImages(picked.Path, unreadable);
            }
        }

        /// <summary>
        /// Holds a JSON string and a media id; IsSelectedMedia is a predicate that matches an item
        /// whose Id equals mediaId.
        /// </summary>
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

        /// <summary>
        /// Lets the user pick one PNG or JPEG, adds it to the background library, and saves the
        /// library.
        /// </summary>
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
            // The first image becomes the default only when no default is set; an empty or
            // whitespace path counts as unset.
            if (string.IsNullOrWhiteSpace(State.DefaultBackgroundPath))
                State.DefaultBackgroundPath = picked.Path;
            // Saved after the default may have changed, so both the new path and the new default
            // are written.
            SaveBackgroundLibrary();
        }

        /// <summary>
        /// Adds several picked PNG or JPEG images to the library; unlike the single pick, it never
        /// changes the default background.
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

            // The library is saved once, after all paths are added.
            SaveBackgroundLibrary();
        }

        /// <summary>
        /// Imports an SVG as a new cut layer on the selected sticker. Without a sticker, on a
        /// cancelled pick, on a parse error or an empty path, or when the size prompt is declined,
        /// nothing is added.
        /// </summary>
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
            string d;
            try
            {
                // The path is normalized against the selected sticker's aspect ratio.
                d = BriroLia.NativeCore.SvgPathParser.ParseToNormalizedPathData(
                    await Windows.Storage.FileIO.ReadTextAsync(f), StickerAspect(sticker));
            }
            catch (Exception)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(d))
                return;
            // The new layer gets the next free layer name, the kind "svg", the given path data and
            // a margin of 0.
            CutLayerDto layer = RuntimeCutLayer(NextCutLayerName(sticker), "svg", d, 0d, true, false, null);
            // The layer is added only if the size prompt returns true.
            if (!await PromptInitialLayerSizeAsync(layer, sticker))
                return;
            AddCutLayer(sticker, layer);
        }

        /// <summary>
        /// Puts a parsed SVG path into the list's first svg-kind layer in place and returns the
        /// same list. If there is no such layer, it returns a new list holding one "Cut" layer and
        /// none of the input layers. An empty parse returns the input unchanged; read errors are
        /// not caught here.
        /// </summary>
        private async Task<List<CutLayerDto>> ApplySvgCutFileAsync(string svgFilePath, List<CutLayerDto> layers)
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(svgFilePath);
            var parsedPath = BriroLia.NativeCore.SvgPathParser.ParseToNormalizedPathData(
                await Windows.Storage.FileIO.ReadTextAsync(file));
            if (string.IsNullOrWhiteSpace(parsedPath))
                return layers;

            // The kind is compared after normalization, so a layer whose stored kind differs in
            // form still matches and is rewritten to "svg" below.
            var cutLayerDto = layers.FirstOrDefault(l =>
                MainWindow.NormalizeCutLayerKind(l.Kind) == "svg");
            if (cutLayerDto != null)
            {
                cutLayerDto.Kind = "svg";
                cutLayerDto.PathData = parsedPath;
                cutLayerDto.SvgPathData = parsedPath;
                cutLayerDto.Path = SvgPathToMacCutPath(parsedPath, NormalizeCutPathToBounds("svg"));
                cutLayerDto.AppliesCutMargin = true;
                // Any merged outline was derived from the previous path, so it is cleared.
                cutLayerDto.MergedOutlinePath = null;
                return layers;
            }

            // The fallback layer uses the default margin for the svg kind and the preferred
            // perforation setting.
            return new List<CutLayerDto>()
            {
                RuntimeCutLayer("Cut", "svg", parsedPath, DefaultCutMarginForKind("svg"),
                    true, AppPreferences.DefaultPerfCut, null)
            };
        }

        /// <summary>
        /// Folds the selected layer's margin, corner rounding and merged outline into its path. It
        /// then resets those settings so they are not applied a second time, and refreshes the
        /// sticker, caches, library and view.
        /// </summary>
        private async void BakeSelectedCutLayerOutline()
        {
            CutLayerDto layer = State.SelectedCutLayer;
            // A layer without a path has nothing to bake.
            if (layer == null || !layer.Path.HasValue)
                return;
            // A margin set on the layer overrides the window's default margin.
            double margin = layer.CutMarginMM ?? State.CutMarginMm;
            double radius = layer.CornerRadiusMM;
            // When the margin and radius are both within 0.001 of zero and no merge is requested,
            // baking would change nothing.
            if (Math.Abs(margin) < 0.001 && Math.Abs(radius) < 0.001 && !layer.MergeSingleOutline)
                return;
            // The size comes from the selected placement, then the selected sticker, then 38 mm.
            double widthMm = State.SelectedPlacement?.WidthMm ?? State.SelectedSticker?.WidthMm ?? 38.0;
            double heightMm = State.SelectedPlacement?.HeightMm ?? State.SelectedSticker?.HeightMm ?? 38.0;
            JsonElement path = layer.Path.Value;
            if (layer.MergeSingleOutline)
            {
                // A cached merged outline is used when present; otherwise one is computed from the
                // owning sticker, and with no owner the layer's own path is kept.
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
                        // If the outline cannot be computed, the bake stops before any change.
                        if (outlineJson == null)
                            return;
                        path = outlineJson.Value;
                    }
                }
            }

            // Rounding comes before the offset; if rounding returns null, the unrounded path is
            // used.
            if (Math.Abs(radius) > 0.001 &&
                RoundCutPathViaCore(path, radius, widthMm, heightMm) is { } rounded)
                path = rounded;
            if (Math.Abs(margin) > 0.001)
            {
                var offset = OffsetCutPathViaCore(path, margin, widthMm, heightMm);
                // An offset that fails or leaves nothing drawable stops the bake with no change.
                if (offset is not { } o || !HasDrawableCutPath(o))
                    return;
                path = o;
                // If smoothing returns null, the offset path is kept.
                path = SmoothCutPathViaCore(path) ?? path;
            }

            // The final path must be drawable before anything is changed.
            if (!HasDrawableCutPath(path))
                return;
            // The undo snapshot is taken only after every check has passed, so an aborted bake
            // leaves no undo entry.
            PushUndoSnapshot();
            layer.Path = path;
            // The margin, radius and merge are now part of the path, so they are reset to avoid
            // applying them again.
            layer.CutMarginMM = 0.0;
            layer.AppliesCutMargin = false;
            layer.CornerRadiusMM = 0.0;
            layer.MergeSingleOutline = false;
            layer.MergedOutlinePath = null;
            NormalizeCutLayer(layer);
            // Placements are synced on the owning sticker, or on the selected sticker when no
            // owner is found.
            SyncStickerPlacements(StickerOwningLayer(layer) ?? State.SelectedSticker);
            // Cached cut paths no longer match the new path, so they are cleared before saving and
            // redrawing.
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
