using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Models;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    private void BulkPrint_Click(object sender, RoutedEventArgs e) => _ = ShowBulkPrintDialog();

    /// <summary>
    /// One saved design picked in the Designs source, paired with the parsed document so it is read
    /// only once. Quantity starts at 1; a quantity of 0 keeps the row but leaves it out of
    /// Sheets().
    /// </summary>
    private sealed class BulkPrintSelection
    {
        public required Windows.Storage.StorageFile File { get; init; }
        public required SessionDto Document { get; init; }
        public int Quantity { get; set; } = 1;
    }

    /// <summary>
    /// The order must match the sourceBar items, because the selected index is cast straight to
    /// this enum.
    /// </summary>
    private enum BulkSource { None = -1, Designs, Template, AutoLayout }

    private async Task ShowBulkPrintDialog()
    {
        var source = BulkSource.Designs;
        var selections = new List<BulkPrintSelection>();
        var generated = new List<BulkGeneratedSheet>();
        var totalText = new TextBlock { Foreground = Muted(), Opacity = .9, FontSize = 12 };
        List<BulkImage> images = [];
        // Uses the same path comparer as the ordering of the image list, so the checkbox state and
        // the filter agree on what counts as the same path.
        HashSet<string> excluded = new(FileSafety.PathComparer);
        ContentDialog? dialog = null;
        bool preparing = false;
        var warningText = new TextBlock { Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 180, 108, 40)), FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var errorText = new TextBlock { Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 204, 82, 64)), FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        string? errorMessage = null;
        var imagesPanel = new StackPanel { Spacing = 2 };
        var imagesExpander = new Expander { Content = imagesPanel, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed };
        var summaryText = new TextBlock { Foreground = Muted(), Opacity = .9, FontSize = 12 };
        var layout = NativeCore.BulkPlannerCore.Layout.Grid;
        var fit = NativeCore.BulkPlannerCore.Fit.Adaptive;
        int copies = 1;
        double maxStickerMm = 0;
        bool fillEach = false;
        string? folder = null;
        var folderText = new TextBlock { Text = T("BulkPrint.notChosen", "Not chosen"), VerticalAlignment = VerticalAlignment.Center };
        SessionDto? template = null;
        string? templatePath = null;
        var templateText = new TextBlock { Text = T("BulkPrint.notChosen", "Not chosen"), VerticalAlignment = VerticalAlignment.Center };
        var designsList = new StackPanel { Spacing = 8 };
        var readErrors = new List<string>();
        // These are assigned through the out parameters of ComboRow and ToggleRow below. The
        // handlers read them only after the rows exist, so the null! placeholders are never read.
        ComboBox layoutBox = null!;
        ComboBox fitBox = null!;
        ToggleSwitch fillEachBox = null!;
        var templateRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = {
            Button(T("BulkPrint.chooseTemplate", "Choose Template"), PickTemplate_Click), templateText } };
        var templateOptions = new StackPanel { Spacing = 8, Children = {
            NumberRow(T("BulkPrint.copies", "Copies"), 1, 99, 1, (_, a3) => { copies = double.IsNaN(a3.NewValue) ? 1 : Math.Clamp((int)Math.Round(a3.NewValue), 1, 99); RefreshSheets(); }),
            ComboRow(T("BulkPrint.layout", "Photos per sheet"), [T("BulkPrint.layoutGrid", "Even grid"), T("BulkPrint.layoutPack", "Compact packing")],
                (_, _) => { layout = layoutBox.SelectedIndex == 1 ? NativeCore.BulkPlannerCore.Layout.Packed : NativeCore.BulkPlannerCore.Layout.Grid; RefreshSheets(); }, out layoutBox),
            ComboRow(T("BulkPrint.fit", "Photo placement"), [T("BulkPrint.fitAdaptive", "Keep manual shape"), T("BulkPrint.fitCrop", "Fill shapes")],
                (_, _) => { fit = fitBox.SelectedIndex == 1 ? NativeCore.BulkPlannerCore.Fit.Cropped : NativeCore.BulkPlannerCore.Fit.Adaptive; RefreshSheets(); }, out fitBox),
            ToggleRow(T("BulkPrint.fillEach", "Add all images to every sheet"), false, (_, _) => { fillEach = fillEachBox.IsOn; RefreshSheets(); }, out fillEachBox),
            NumberRow(T("BulkPrint.maxStickerMm", "Max sticker size (mm, 0=off)"), 0, 300, 0, (_, a3) => { maxStickerMm = double.IsNaN(a3.NewValue) ? 0 : Math.Clamp(a3.NewValue, 0, 300); RefreshSheets(); })
        }};
        var autoOptions = new StackPanel { Spacing = 8, Children = {
            NumberRow(T("BulkPrint.copies", "Copies"), 1, 99, 1, (_, a3) => { copies = double.IsNaN(a3.NewValue) ? 1 : Math.Clamp((int)Math.Round(a3.NewValue), 1, 99); RefreshSheets(); })
        }};
        var folderRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = {
            Button(T("BulkPrint.chooseFolder", "Choose Folder..."), PickImagesFolder_Click), folderText } };
        var foldersPanel = new StackPanel { Spacing = 10, Children = { folderRow, imagesExpander, summaryText } };
        var designsPanel = new StackPanel { Spacing = 10, Children = {
            Button(T("BulkPrint.chooseDocuments", "Choose Documents..."), PickSheets_Click),
            new ScrollViewer { Height = 260, Content = designsList, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
        }};
        var sourceBar = new RadioButtons { SelectedIndex = 0, ItemsSource = new[] {
            T("BulkPrint.designs", "Saved designs"), T("BulkPrint.template", "Template"), T("BulkPrint.autoLayout", "Auto-layout")
        }, Margin = new Thickness(0, 0, 0, 8) };
        // SelectedIndex is -1 when nothing is selected. Clamping to 0 maps that to Designs instead
        // of an undefined enum value.
        sourceBar.SelectionChanged += (_, _) => { source = (BulkSource)Math.Max(0, sourceBar.SelectedIndex); UpdateSources(); };
        // The title, document and copy count for every sheet to queue. Designs with a quantity of
        // 0 are skipped.
        List<(string Title, SessionDto Document, int Copies)> Sheets() => source == BulkSource.Designs
            ? selections.Where(s => s.Quantity > 0).Select(s => (s.File.Name, s.Document, s.Quantity)).ToList()
            : generated.Select(g => (g.Title, g.Document, g.Copies)).ToList();
        // Recomputes every label and the primary button from the current state. It dereferences
        // dialog, so it must not run before the dialog is created at 218. The first call comes
        // through UpdateSources at 228.
        void UpdateState()
        {
            var sheets = Sheets();
            // For designs, the total is the sum of quantities: quantities 3 and 2 give 5 sheets.
            // For generated sources, it is the number of generated entries.
            int total = source == BulkSource.Designs ? sheets.Sum(i => i.Copies) : sheets.Count;
            totalText.Text = source == BulkSource.Designs
                ? (total == 1 ? T("BulkPrint.totalSheetsOne", "1 sheet") : L10n.Text("BulkPrint.totalSheets", "{count} sheets", ("count", total)))
                : L10n.Text("BulkPrint.summary", "Sheets: {sheets}, images: {images}",
                    ("sheets", generated.Count), ("images", images.Count(i => !excluded.Contains(i.Path))));
            // The total line is always shown in upper case, whichever message was chosen above.
            totalText.Text = totalText.Text.ToUpperInvariant();
            dialog!.PrimaryButtonText = total == 1 ? T("BulkPrint.queueCountOne", "Queue 1 Sheet") : L10n.Text("BulkPrint.queueCount", "Queue {count} Sheets", ("count", total));
            // Queuing stays disabled while sheets are being prepared and whenever there is nothing
            // to print.
            dialog.IsPrimaryButtonEnabled = total > 0 && !preparing;
            // The remaining free prints are checked against the number of print jobs the copy
            // counts need. Any deferred sheets produce the warning below. The total shown is
            // queued plus deferred.
            var allowance = NativeCore.BulkPlannerCore.FreeTierAllowance(TryFreePrintsRemaining(), NativeCore.BulkPlannerCore.PrintJobsRequired(sheets.Select(i => i.Copies)));
            warningText.Text = allowance.DeferredSheets > 0
                ? L10n.Text("BulkPrint.freeTierLimit", "Free tier: only the remaining {queued} of {total} sheets will print today. Upgrade to print all.", ("queued", allowance.QueuedSheets), ("total", allowance.QueuedSheets + allowance.DeferredSheets))
                : "";
            warningText.Visibility = allowance.DeferredSheets > 0 ? Visibility.Visible : Visibility.Collapsed;
            errorText.Text = errorMessage ?? "";
            errorText.Visibility = string.IsNullOrEmpty(errorMessage) ? Visibility.Collapsed : Visibility.Visible;
            imagesExpander.Header = $"{T("BulkPrint.imagesLabel", "Images")}: {images.Count(i => !excluded.Contains(i.Path))}/{images.Count}";
            summaryText.Text = preparing ? T("BulkPrint.preparing", "Preparing sheets...")
                : generated.Count > 0 ? L10n.Text("BulkPrint.summary", "Sheets: {sheets}, images: {images}",
                    ("sheets", generated.Count), ("images", images.Count(i => !excluded.Contains(i.Path)))) : "";
        }
        // Rebuilds one checkbox per image. Unchecking adds the path to excluded, and the counts
        // update at once.
        void UpdateImagesPanel()
        {
            imagesPanel.Children.Clear();
            foreach (var image in images)
            {
                var item = new CheckBox { Content = image.Name, IsChecked = !excluded.Contains(image.Path), MinHeight = 28 };
                item.Checked += (_, _) => { excluded.Remove(image.Path); UpdateState(); };
                item.Unchecked += (_, _) => { excluded.Add(image.Path); UpdateState(); };
                imagesPanel.Children.Add(item);
            }
            imagesExpander.Visibility = images.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // Shows only the panels for the chosen source. It drops any error from the previous source
        // before sheets are rebuilt.
        void UpdateSources()
        {
            designsPanel.Visibility = source == BulkSource.Designs ? Visibility.Visible : Visibility.Collapsed;
            foldersPanel.Visibility = source == BulkSource.Designs ? Visibility.Collapsed : Visibility.Visible;
            templateRow.Visibility = source == BulkSource.Template ? Visibility.Visible : Visibility.Collapsed;
            templateOptions.Visibility = source == BulkSource.Template ? Visibility.Visible : Visibility.Collapsed;
            autoOptions.Visibility = source == BulkSource.AutoLayout ? Visibility.Visible : Visibility.Collapsed;
            errorMessage = null;
            RefreshSheets();
        }
        // Rows are built one at a time in selection order. The state is refreshed only after all
        // of them exist.
        async Task UpdateSelectionPanel()
        {
            designsList.Children.Clear();
            foreach (var item in selections)
                designsList.Children.Add(await BulkDesignRowAsync(item, UpdateState));
            UpdateState();
        }
        async Task PickSheetsAsync()
        {
            var picker = new FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add(".brirolia");
            var picked = await picker.PickMultipleFilesAsync();
            // Cancelling the picker keeps the current selection. A new pick replaces it completely
            // rather than adding to it.
            if (picked.Count == 0) return;
            selections.Clear();
            readErrors.Clear();
            foreach (var file in picked)
            {
                try
                {
                    // A file that deserializes to null is treated as a read error, like a parse
                    // failure. Each bad file adds one line to the error text, and the good files
                    // still load.
                    var doc = JsonSerializer.Deserialize<SessionDto>(await Windows.Storage.FileIO.ReadTextAsync(file), JsonOptions())
                        ?? throw new InvalidDataException("The document could not be read.");
                    selections.Add(new BulkPrintSelection { File = file, Document = doc });
                }
                catch (Exception ex)
                {
                    readErrors.Add($"{file.Name}: {ex.Message}");
                }
            }
            errorMessage = readErrors.Count > 0 ? string.Join(Environment.NewLine, readErrors) : null;
            await UpdateSelectionPanel();
        }
        async void PickSheets_Click(object s2, RoutedEventArgs e2) => await PickSheetsAsync();
        async void PickTemplate_Click(object s2, RoutedEventArgs e2)
        {
            var picker = new FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add(".stixtpl");
            var picked = await picker.PickSingleFileAsync();
            if (picked is null) return;
            try
            {
                var doc = JsonSerializer.Deserialize<SessionDto>(await Windows.Storage.FileIO.ReadTextAsync(picked), JsonOptions())
                    ?? throw new InvalidDataException("The template could not be read.");
                // A template with no image slots is rejected. In the catch, any failure also
                // clears a previously chosen template, so a stale one is never used.
                if (BulkTemplateSlots(doc).Count == 0) throw new InvalidDataException(T("BulkPrint.noTemplateSlots", "This template has no image slots to fill."));
                template = doc; templatePath = picked.Path; templateText.Text = Path.GetFileNameWithoutExtension(picked.Name);
                errorMessage = null;
            }
            catch (Exception ex) { template = null; templatePath = null; templateText.Text = T("BulkPrint.notChosen", "Not chosen"); errorMessage = ex.Message; }
            RefreshSheets();
        }
        async void PickImagesFolder_Click(object s, RoutedEventArgs e2)
        {
            var picker = new FolderPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this)); picker.FileTypeFilter.Add("*");
            var picked = await picker.PickSingleFolderAsync(); if (picked is null) return;
            folder = picked.Path;
            // Exclusions refer to paths in the previous folder, so they are reset with the new
            // one.
            folderText.Text = picked.Name; excluded.Clear();
            var unreadable = new List<string>();
            // The file scan runs off the UI thread and keeps only supported images accepted by
            // FileSafety.Containing. Sorting by path gives a stable order. At most
            // MaxPreparedImages + 1 files have their pixel size read. The final list is capped at
            // MaxPreparedImages after IncludeWithinLimits.
            images = await Task.Run(() => Directory.GetFiles(picked.Path)
                .Where(f => ImageFormats.IsSupported(f) && FileSafety.Containing(fenralinPath ?? selections.FirstOrDefault()?.File.Path ?? "", ImageKey(f))).Order(FileSafety.PathComparer)
                .Take(BriroLia.NativeCore.RenderCore.MaxPreparedImages + 1).Select(f => {
                    // A file whose size cannot be read becomes null and is named in the error.
                    // OfType then drops the null.
                    try { return new BulkImage(f, NativeCore.RenderCore.PixelSize(f)); }
                    catch { unreadable.Add(Path.GetFileName(f)); return null; }
                })
                .Where(IncludeWithinLimits)
                .Take(BriroLia.NativeCore.RenderCore.MaxPreparedImages)
                .OfType<BulkImage>().ToList());
            // An empty folder with no read failures gets the "no images" message. Read failures
            // list the file names. Otherwise the error clears.
            errorMessage = images.Count == 0 && unreadable.Count == 0 ? T("BulkPrint.noImages", "No supported images were found in that folder.")
                : unreadable.Count > 0 ? L10n.Text("BulkPrint.couldNotRead", "Could not read: {files}", ("files", string.Join(", ", unreadable))) : null;
            UpdateImagesPanel(); RefreshSheets();
        }
        dialog = new ContentDialog
        {
            Title = T("BulkPrint.title", "Bulk Print"), PrimaryButtonText = T("BulkPrint.queue", "Queue Sheets"),
            CloseButtonText = T("Action.cancel", "Cancel"), IsPrimaryButtonEnabled = false,
            XamlRoot = ((FrameworkElement)Content).XamlRoot
        };
        dialog.Content = new StackPanel {
            Spacing = 16, Width = 600, MaxWidth = 600, MaxHeight = 690,
            Children = { sourceBar, designsPanel, foldersPanel, templateRow, templateOptions, autoOptions, totalText, warningText, errorText }
        };
        UpdateSources();
        // On cancel, or any result other than Primary, the generated sheets are discarded and the
        // labels are recomputed.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) { generated.Clear(); UpdateState(); }
    }
}
