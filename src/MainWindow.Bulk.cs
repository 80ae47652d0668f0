/*
 * Adds bulk printing to the main window. A dialog built in code lets the user pick saved designs,
 * or an image folder with either a template or auto-layout, and a BulkPrintSession object holds
 * every choice and control, rebuilding its plans whenever a control changes. Once the dialog is
 * confirmed, the plans are split into chunks of at most MaxCopies copies and trimmed to the
 * licence allowance. The chunks are then dealt round-robin to printers ordered by workload, and
 * each one is captured, queued and saved with its payload. After that every chosen printer gets a
 * start call, and errors from failed chunks are shown together at the end.
 */
using System.Text.Json;
using BriroLia.NativeCore;
using BriroLia.Views;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// The prints the licence still allows today, or null when it doesn't count them. A failed
    /// check allows none.
    /// </summary>
    private static int? TryFreePrintsRemaining()
    {
        try { return Core.LicenseFreePrintsRemaining(); }
        catch (Exception ex)
        {
            Diag($"[licence] free prints: {ex.Message}");
            // Returning 0 rather than null makes a failed check count as a limited licence with
            // nothing left, not as one that doesn't count prints.
            return 0;
        }
    }

    /// <summary>
    /// Shows the bulk print dialog and, only if it is confirmed with the primary button, queues the
    /// planned chunks across printers. It returns early with nothing queued on cancel, on an empty
    /// plan, on a zero allowance or when no printer can be found.
    /// </summary>
    public async Task CmdBulkTemplatePrintAsync()
    {
        State.RefreshLicenseStatus();
        var xamlRoot = Content.XamlRoot;
        // The defaults mirror the controls' starting states: Designs is index 0 of the source bar,
        // Sequential and Fill are index 0 of their boxes, and copies 1 matches the copies box. The
        // excluded set ignores case, so two paths differing only in case count as the same entry.
        var session = new BulkPrintSession
        {
            window = this,
            source = BulkSource.Designs,
            selections = new(),
            readErrors = new(),
            template = null,
            templatePath = null,
            folder = null,
            images = new(),
            excluded = new(StringComparer.OrdinalIgnoreCase),
            generated = new(),
            layout = BulkPlannerCore.Layout.Sequential,
            fit = BulkPlannerCore.Fit.Fill,
            copies = 1,
            maxStickerMm = State.PackMaxStickerSizeMm,
            fillEach = false,
            preparing = false,
            buildVersion = 0,
            errorMessage = null
        };
        session.dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = T("BulkPrint.title", "Bulk Print"),
            CloseButtonText = T("Common.cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        // Raises the dialog's width limit so the 720-wide content panel set below is not clipped
        // by the narrower default.
        session.dialog.Resources["ContentDialogMaxWidth"] = 800d;

        var description = new TextBlock
        {
            Text = T("BulkPrint.description", "Set a quantity for each saved design. Jobs are distributed across available printers."),
            Foreground = (Brush)Application.Current.Resources["AhInkMuteBrush"],
            TextWrapping = TextWrapping.Wrap
        };
        // SelectedIndex reports positions in this list, so the order of these three items decides
        // which index means which source.
        session.sourceBar = new RadioButtons { MaxColumns = 3 };
        session.sourceBar.Items.Add(T("BulkPrint.sourceDesigns", "Designs"));
        session.sourceBar.Items.Add(T("BulkPrint.sourceTemplate", "Folder + Template"));
        session.sourceBar.Items.Add(T("BulkPrint.sourceAutoLayout", "Folder + Auto-layout"));
        // Designs is the default source, matching the initial value of session.source.
        session.sourceBar.SelectedIndex = 0;
        session.designsList = new StackPanel { Spacing = 8 };
        var chooseDifferent = new Button { Content = T("BulkPrint.chooseDifferent", "Choose Different...") };
        session.designsPanel = new StackPanel { Spacing = 8 };
        session.designsPanel.Children.Add(chooseDifferent);
        session.designsPanel.Children.Add(new ScrollViewer
        {
            MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = session.designsList
        });

        session.templateText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var chooseTemplate = new Button { Content = T("BulkPrint.chooseTemplate", "Choose Template...") };
        session.folderText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var chooseFolder = new Button { Content = T("BulkPrint.chooseFolder", "Choose Image Folder...") };
        var copies = new NumberBox
        {
            Header = T("BulkPrint.copiesPerSheet", "Copies per sheet"),
            Minimum = 1,
            Maximum = BulkPlannerCore.MaxCopies,
            Value = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        session.layoutBox = new ComboBox { Header = T("BulkPrint.layoutLabel", "Layout"), MinWidth = 280 };
        session.layoutBox.Items.Add(T("BulkPrint.layoutSequential", "One image per slot"));
        session.layoutBox.Items.Add(T("BulkPrint.layoutRepeat", "Repeat each image to fill its own sheet"));
        session.layoutBox.SelectedIndex = 0;
        session.fitBox = new ComboBox { Header = T("BulkPrint.fitLabel", "Image fit"), MinWidth = 160 };
        session.fitBox.Items.Add(T("BulkPrint.fitFill", "Fill"));
        session.fitBox.Items.Add(T("BulkPrint.fitFit", "Fit"));
        session.fitBox.SelectedIndex = 0;
        session.fillEachBox = new ToggleSwitch { Header = T("BulkPrint.fillEachSheet", "Fill each sheet with one image") };
        var maxStickerSize = new NumberBox
        {
            Header = T("BulkPrint.maxStickerSize", "Max sticker size (mm)"),
            Minimum = 0,
            Maximum = 300,
            SmallChange = 5,
            Value = session.maxStickerMm,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        session.imagesPanel = new StackPanel { Spacing = 2 };
        session.imagesExpander = new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new ScrollViewer
            {
                MaxHeight = 160,
                Content = session.imagesPanel
            },
            Visibility = Visibility.Collapsed
        };
        session.summaryText = new TextBlock { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        session.sheetsList = new StackPanel { Spacing = 8 };
        // Starts collapsed because the default source is Designs, which uses designsPanel instead.
        session.foldersPanel = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        session.templateRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        session.templateRow.Children.Add(new TextBlock { Text = T("BulkPrint.templateLabel", "Template"), MinWidth = 100, VerticalAlignment = VerticalAlignment.Center });
        session.templateRow.Children.Add(session.templateText);
        session.templateRow.Children.Add(chooseTemplate);
        var folderRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        folderRow.Children.Add(new TextBlock { Text = T("BulkPrint.folderLabel", "Image folder"), MinWidth = 100, VerticalAlignment = VerticalAlignment.Center });
        folderRow.Children.Add(session.folderText);
        folderRow.Children.Add(chooseFolder);
        session.templateOptions = new StackPanel { Spacing = 8 };
        session.templateOptions.Children.Add(session.layoutBox);
        session.templateOptions.Children.Add(session.fitBox);
        session.autoOptions = new StackPanel { Spacing = 8 };
        session.autoOptions.Children.Add(session.fillEachBox);
        session.autoOptions.Children.Add(maxStickerSize);
        session.foldersPanel.Children.Add(session.templateRow);
        session.foldersPanel.Children.Add(folderRow);
        session.foldersPanel.Children.Add(copies);
        session.foldersPanel.Children.Add(session.templateOptions);
        session.foldersPanel.Children.Add(session.autoOptions);
        session.foldersPanel.Children.Add(session.imagesExpander);
        session.foldersPanel.Children.Add(session.summaryText);
        session.foldersPanel.Children.Add(new ScrollViewer
        {
            MaxHeight = 240,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = session.sheetsList
        });
        session.errorText = new TextBlock { Foreground = new SolidColorBrush(Colors.IndianRed), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        session.warningText = new TextBlock { Foreground = new SolidColorBrush(Colors.DarkOrange), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        session.totalText = new TextBlock { FontFamily = MonoFont(), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right, Foreground = (Brush)Application.Current.Resources["AhInkMuteBrush"] };

        // The order of the children sets the visual order, so error and warning text appear above
        // whichever source panel is visible.
        session.dialog.Content = new StackPanel { Spacing = 12, Width = 720, Children = { description, session.sourceBar, session.errorText, session.warningText, session.designsPanel, session.foldersPanel, session.totalText } };
        // Handlers are attached only after the initial SelectedIndex values are set, so those
        // settings don't fire them. The first refresh is instead done explicitly by
        // RefreshSourceSelection and UpdateView further down.
        session.sourceBar.SelectionChanged += session.SourceChanged;
        chooseDifferent.Click += session.ChooseDifferentSessions;
        chooseTemplate.Click += session.ChooseTemplate;
        chooseFolder.Click += session.ChooseFolder;
        copies.ValueChanged += (_, args) =>
        {
            // A cleared box reports NaN and falls back to 1. Other values are rounded and clamped;
            // for example, 2.6 becomes 3, and anything above MaxCopies becomes MaxCopies.
            session.copies = double.IsNaN(args.NewValue) ? 1 : (int)Math.Clamp(Math.Round(args.NewValue), 1, BulkPlannerCore.MaxCopies);
            session.BuildAndBind();
        };
        // Index 1 maps to Repeat; any other index, including -1 for no selection, maps to
        // Sequential. The fit box below follows the same rule.
        session.layoutBox.SelectionChanged += (_, _) => { session.layout = session.layoutBox.SelectedIndex == 1 ? BulkPlannerCore.Layout.Repeat : BulkPlannerCore.Layout.Sequential; session.BuildAndBind(); };
        session.fitBox.SelectionChanged += (_, _) => { session.fit = session.fitBox.SelectedIndex == 1 ? BulkPlannerCore.Fit.FitWhole : BulkPlannerCore.Fit.Fill; session.BuildAndBind(); };
        session.fillEachBox.Toggled += (_, _) => { session.fillEach = session.fillEachBox.IsOn; session.BuildAndBind(); };
        // Uses the same 0 to 300 range as the box itself, but a cleared box gives 0 here instead
        // of 1.
        maxStickerSize.ValueChanged += (_, args) => { session.maxStickerMm = double.IsNaN(args.NewValue) ? 0 : Math.Clamp(Math.Round(args.NewValue), 0, 300); session.BuildAndBind(); };

        session.templateText.Text = T("BulkPrint.notChosen", "Not chosen");
        session.folderText.Text = T("BulkPrint.notChosen", "Not chosen");
        session.RefreshSourceSelection();
        session.UpdateView();

        // Cancel or dismissing the dialog returns before any plan is built or any print is queued.
        if (await session.dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        var saves = session.BuildPlans();
        if (saves.Count == 0)
        {
            return;
        }
        // Splits each plan into ceiling(Copies / MaxCopies) chunks, with the last chunk holding
        // the remainder. As an illustration, if MaxCopies were 10, a plan with 23 copies gives (23
        // + 9) / 10 = 3 chunks of 10, 10 and 3. Plans with zero or negative copies give no chunks
        // at all.
        var expandedSaves = saves.SelectMany(item => Enumerable.Range(0, (Math.Max(0, item.Copies) + BulkPlannerCore.MaxCopies - 1) / BulkPlannerCore.MaxCopies)
            .Select(index => (item.Name, item.Session, Copies: Math.Min(BulkPlannerCore.MaxCopies, item.Copies - (index * BulkPlannerCore.MaxCopies))))).ToList();
        // The allowance is worked out from the number of chunks, so each chunk, not each copy,
        // counts as one print here.
        var allowance = BulkPlannerCore.FreeTierAllowance(TryFreePrintsRemaining(), expandedSaves.Count);
        // When no prints are allowed, the license screen opens instead of queueing anything.
        // Charged chunks are the ones the allowance covers; the Free ones are left over.
        if (allowance.Charged == 0)
        {
            CmdShowLicense();
            return;
        }
        // A partial run is one where the allowance did not cover every chunk. Only the first
        // Charged chunks are kept, in plan order.
        var partial = allowance.Free > 0;
        saves = expandedSaves.Take(allowance.Charged).ToList();

        // When no printer is available, the device picker is shown once and the list is read
        // again. If it is still empty, the method returns without queueing anything and without
        // reporting an error.
        var targets = deviceManager.GetAvailablePrintTargets().ToList();
        if (targets.Count == 0)
        {
            var picker = new DevicePickerDialog(deviceManager, dispatcher) { XamlRoot = xamlRoot };
            await picker.ShowAsync();
            targets = deviceManager.GetAvailablePrintTargets().ToList();
            if (targets.Count == 0)
            {
                return;
            }
        }

        // Printers with the least workload come first, with ties broken by higher progress.
        // Round-robin assignment therefore starts with the least loaded printer.
        targets = targets.OrderBy(PrintTargetWorkload).ThenByDescending(PrintTargetProgress).ToList();
        if (partial)
        {
            targets = targets.Take(1).ToList();
        }
        var errors = new List<string>();
        var nextPrinter = 0;
        BulkQueueOverlay.Visibility = Visibility.Visible;
        // Yields briefly so the UI thread can draw the overlay before the capture work begins.
        await Task.Delay(60);
        try
        {
        foreach (var item in saves)
        {
            try
            {
                var document = await CaptureBulkPrintDocumentAsync(item.Name, item.Session);
                // Deals the chunks round-robin; with 3 targets, the chunks go to targets 0, 1, 2,
                // 0 and so on. The counter advances only after the capture succeeds, so a failed
                // capture does not skip a printer.
                var target = targets[nextPrinter++ % targets.Count];
                string debugSettingsJson = null;
                var printJob = State.EnqueueCapturedPrintJob(
                    target,
                    item.Copies,
                    document.JpgBytes,
                    document.CutSvg is null ? null : EncodeBulkCutSvgToPlt(document.CutSvg, document.Settings, target, json => debugSettingsJson = json),
                    document.MediaIndex,
                    document.Settings.CustomWidthInches,
                    document.Settings.CustomHeightInches,
                    document.Settings.CustomSupportsCut,
                    document.Name,
                    document.StickerCount);
                printJob.DebugCutSvg = document.CutSvg;
                // Without a cut SVG, the fallback JSON records the sheet size in millimetres,
                // converted as points / DipPerInch * MmPerInch, along with the media index.
                printJob.DebugSettingsJson = debugSettingsJson
                    ?? JsonSerializer.Serialize(new { widthMm = BulkSheetSizePt(document.Settings).Width / DipPerInch * MmPerInch, heightMm = BulkSheetSizePt(document.Settings).Height / DipPerInch * MmPerInch, material = document.MediaIndex });
                var printerId = target.Id;
                var mediaId = document.Settings.CustomMediaTypeID;
                // The media stays null when the settings have no custom media id or no saved media
                // type matches it, and ResolvedPressure receives that null.
                var media = mediaId is Guid id ? State.CustomMediaTypes.FirstOrDefault(mediaType => mediaType.Id == id) : null;
                var (kiss, perf) = AppPreferences.ResolvedPressure(printerId, media);
                printJob.DebugKissPressure = (int)Math.Round(kiss);
                printJob.DebugPerfPressure = (int)Math.Round(perf);
                State.SavePrintJob(printJob);
                // The print is recorded only after the job has been saved, so a chunk that throws
                // before this line is not recorded.
                Core.TryRecordPrint();
                await PrintQueueStore.SavePayloadAsync(printJob);
                printJob.NotifyThumbnailChanged();
            }
            catch (Exception ex)
            {
                // The full exception is logged and only its message is kept for the user. The loop
                // then moves on to the next chunk.
                Diag($"[bulk-print] {item.Name}: {ex}");
                errors.Add($"{item.Name}: {ex.Message}");
            }
        }
        }
        finally
        {
            // Hides the overlay even if something outside the per-chunk catch throws.
            BulkQueueOverlay.Visibility = Visibility.Collapsed;
        }
        // Start calls come only after every chunk has been queued, and each chosen target gets
        // one, whether or not it received a job.
        foreach (var target in targets)
        {
            StartNextPrintJob(target.Id);
        }
        if (errors.Count > 0)
        {
            // Errors are shown after the printers have been started, so the chunks that did
            // succeed are already printing.
            await ShowBulkPrintErrorsAsync(errors);
        }
    }
}
