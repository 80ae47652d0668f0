/*
 * Builds each step of a multi-step cut-calibration dialog entirely in code from the state of a
 * shared CalibrationWizardModel, and rebuilds the body whenever the model raises Changed. Rebuild
 * is the single point that swaps the step content. It has one in-place path for the printing step,
 * so progress updates don't recreate the progress bar. Buttons call model transitions, and the
 * model's Changed event drives the redraw. Picks that only alter dialog-local state, such as
 * letter cells and axis toggles, call Rebuild themselves. A dialog-local discard flag replaces the
 * current step with a confirmation view until the user cancels or discards, and discarding can
 * roll the printer back to its earlier calibration.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using BriroLia.Calibration;
using Windows.UI;

namespace BriroLia.Views;

/// <summary>
/// Guided wizard for calibrating cut pressure, perf-cut dash spacing, and print/cut alignment
/// (see <see cref="CalibrationWizardModel"/>). Built in code-behind rather than XAML since the
/// step content is data-driven (a row of letter-labeled cells, per-corner measurement boxes,
/// etc.). The header is a custom title row with a close X in the trailing corner. Discarding a
/// sheet that has already been printed restores the printer's previously saved calibration (see
/// <see cref="CalibrationWizardModel.RestorePreviousCalibrationIfNeededAsync"/>).
/// </summary>
internal sealed class CalibrationWizardDialog : ContentDialog
{
    /// <summary>
    /// Width in pixels of the sheet mini-map on the alignment step. Its height is derived from the
    /// sheet's aspect ratio.
    /// </summary>
    private const double MapWidth = 96;
    /// <summary>
    /// Horizontal space left of and right of the mini-map, where the per-corner Y fields are
    /// centred. 76 + 96 + 76 gives the 248 px alignment canvas width.
    /// </summary>
    private const double MapSideMargin = 76;
    /// <summary>
    /// Vertical band above and below the mini-map, where the per-corner X fields are centred. A
    /// field 50 px tall exactly fills this band.
    /// </summary>
    private const double MapTopBottomMargin = 50;
    /// <summary>
    /// Size of one measurement field. PlaceField halves it to centre a field on a target point.
    /// </summary>
    private const double FieldWidth = 56;
    private const double FieldHeight = 50;
    /// <summary>
    /// Single source of truth for the wizard state. The dialog only reads it when building and
    /// writes it through setters or step methods.
    /// </summary>
    private readonly CalibrationWizardModel _model;
    /// <summary>
    /// Holds whichever step view Rebuild last produced. Its Content is also what the printing fast
    /// path compares against.
    /// </summary>
    private readonly ContentControl _stepHost;
    private readonly Button _titleCloseButton;
    /// <summary>
    /// When true, Rebuild shows the discard confirmation instead of the model's current step. A
    /// model change while it is set keeps showing the confirmation.
    /// </summary>
    private bool _showDiscardConfirm;
    /// <summary>
    /// Cached parts of the printing view, kept so Rebuild can refresh progress in place. They are
    /// non-null only while BuildPrintingStep's panel is on screen.
    /// </summary>
    private StackPanel? _printingPanel;
    private ProgressBar? _printingBar;
    private TextBlock? _printingStatus;

    /// <summary>
    /// Fixed tints: Magenta marks kiss-cut controls and selected cells, and Green marks the
    /// perf-cut slider.
    /// </summary>
    private static readonly Color Magenta = Color.FromArgb(0xFF, 0xF6, 0x00, 0xC3);
    private static readonly Color Green = Color.FromArgb(0xFF, 0x00, 0xDA, 0x38);
    /// <summary>
    /// Keeps the mini-map at the sheet's proportions, so a sheet 1.5 times as tall as it is wide
    /// gives 96 × 1.5 = 144 px.
    /// </summary>
    private static double MapHeight =>
        MapWidth * (CalibrationSheetLayout.HeightMm / CalibrationSheetLayout.WidthMm);
    /// <summary>
    /// Shared by the title row and the body so that both line up at the same width.
    /// </summary>
    private const double ContentWidth = 480;

    /// <summary>
    /// Localisation shortcuts. The fallback text is passed with every key, and named tuples fill
    /// placeholders such as {pressure} in it.
    /// </summary>
    private static string T(string key, string fallback) => L10n.Text(key, fallback);

    private static string T(string key, string fallback, params (string, object)[] replacements) =>
        L10n.Text(key, fallback, replacements);

    /// <summary>
    /// The dialog takes the caller's XamlRoot so it can be shown in the right window, then
    /// subscribes to the model and draws the first step immediately.
    /// </summary>
    public CalibrationWizardDialog(CalibrationWizardModel model, XamlRoot xamlRoot)
    {
        _model = model;
        XamlRoot = xamlRoot;

        // Custom title row: a star column for the text pushes the auto-sized close button to the
        // trailing edge.
        var titleRow = new Grid { Width = ContentWidth };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleText = new TextBlock
        {
            Text = T("Calibration.wizardTitle", "Cut Calibration"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(titleText, 0);

        _titleCloseButton = new Button
        {
            Content = new FontIcon { FontFamily = Icons.Font, Glyph = "\uE6CB", FontSize = 12 },
            Style = Application.Current.Resources["RowIconButtonStyle"] as Style,
        };
        // The close X does not hide the dialog directly. It goes through HandleCancelTapped, which
        // decides by step whether to close or ask first.
        _titleCloseButton.Click += (_, _) => HandleCancelTapped();
        Grid.SetColumn(_titleCloseButton, 1);

        titleRow.Children.Add(titleText);
        titleRow.Children.Add(_titleCloseButton);
        Title = titleRow;

        _stepHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // The outer StackPanel gives the dialog body a fixed width and a reserved minimum height,
        // so the dialog doesn't shrink to whatever the thinnest step needs.
        Content = new StackPanel
        {
            Width = ContentWidth,
            MinHeight = 240,
            Children = { _stepHost },
        };

        // Unsubscribing on Closed stops later model changes from rebuilding a dialog that is no
        // longer shown.
        _model.Changed += Rebuild;
        Closed += (_, _) => _model.Changed -= Rebuild;
        Rebuild();
    }

    /// <summary>
    /// Rebuilds step content from the model. It runs on every Changed event and after purely local
    /// selection changes.
    /// </summary>
    private void Rebuild()
    {
        // The close X is hidden while the sheet is printing or the calibration is being written.
        // Printing offers its own Cancel button, and sending offers no exit.
        _titleCloseButton.Visibility = _model.Step is CalibrationStep.Printing or CalibrationStep.SendingCalibration ? Visibility.Collapsed : Visibility.Visible;
        // Fast path that refreshes the existing progress bar and status text when the printing
        // view is already shown. An error message forces the full rebuild instead, so the error
        // row can be appended.
        if (!_showDiscardConfirm && _model.Step == CalibrationStep.Printing && _printingPanel != null && _stepHost.Content == _printingPanel && string.IsNullOrEmpty(_model.ErrorMessage))
        {
            UpdatePrintingStep();
            return;
        }
        // Clears the cached printing controls before any full rebuild, so that UpdatePrintingStep
        // never writes to a view that has been replaced. BuildPrintingStep sets them again if
        // needed.
        _printingPanel = null;
        _printingBar = null;
        _printingStatus = null;
        _stepHost.Content = _showDiscardConfirm ? BuildDiscardConfirmStep() : BuildStep();
    }

    /// <summary>
    /// Handles the close X according to the current step.
    /// </summary>
    private void HandleCancelTapped()
    {
        switch (_model.Step)
        {
            // These steps close at once, either because no sheet has been cut yet or because the
            // run is finished or being written.
            case CalibrationStep.SelectMedia:
            case CalibrationStep.Intro:
            case CalibrationStep.SendingCalibration:
            case CalibrationStep.Done:
                Hide();
                break;
            // Once a sheet exists, closing first shows the discard confirmation rather than
            // dropping the work silently.
            case CalibrationStep.KissPick:
            case CalibrationStep.PerfPick:
            case CalibrationStep.PerfDashPick:
            case CalibrationStep.PerfDashHorizontalPick:
            case CalibrationStep.AlignmentInput:
            case CalibrationStep.ConfirmSend:
                _showDiscardConfirm = true;
                Rebuild();
                break;
            // Printing does nothing here. The X is collapsed in that step, so this only covers a
            // click that arrives anyway.
            case CalibrationStep.Printing:
                break;
        }
    }

    /// <summary>
    /// Maps the model's step to its view. Every builder returns a StackPanel, so an error row can
    /// be added to whichever step is showing.
    /// </summary>
    private UIElement BuildStep()
    {
        // The four letter-pick steps share one builder and differ only in text, the model property
        // they read and write, the note shown under the picker, and their back and continue
        // transitions. Any unknown step gets an empty panel.
        var stepPanel = _model.Step switch
        {
            CalibrationStep.SelectMedia => BuildSelectMediaStep(),
            CalibrationStep.Intro => BuildIntroStep(),
            CalibrationStep.Printing => BuildPrintingStep(),
            CalibrationStep.KissPick => BuildLetterPickStep(
                T("Calibration.kissPickBody", "Section 1 (KISS-CUT) cuts five BriroLia icons, letters A-E, each at a different pressure - C is the sheet's default, B/A one and two steps lighter, D/E one and two steps firmer. Peel each icon: pick the letter that cuts all the way through the sticker and peels away cleanly without cutting into the backing."),
                T("Calibration.kissPressureLabel", "Kiss-cut pressure"),
                _model.ChosenKissLetter,
                onSelect: letter => _model.ChosenKissLetter = letter,
                selectedNote: T("Calibration.selectedPressureNote", "Selected pressure: {pressure}", ("pressure", _model.ChosenKissPressure)),
                onBack: _model.BackToIntro,
                onContinue: _model.ProceedToPerfPick),
            CalibrationStep.PerfPick => BuildLetterPickStep(
                T("Calibration.perfCutHoldPickBody", "Section 2 (PERF-CUT) repeats the same grid, but each icon outline is cut as a dashed line - the dashes cut all the way through the backing, and it's the small uncut gaps between them that hold each piece in the sheet until you deliberately pop it free. Try releasing each icon by hand: pick the firmest letter that still pops free as one clean piece, rather than one that's already loose or tears instead of releasing."),
                T("Calibration.perfPressureLabel", "Perf-cut pressure"),
                _model.ChosenPerfLetter,
                onSelect: letter => _model.ChosenPerfLetter = letter,
                selectedNote: T("Calibration.selectedPressureNote", "Selected pressure: {pressure}", ("pressure", _model.ChosenPerfPressure)),
                onBack: _model.BackToKissPick,
                onContinue: _model.ProceedToPerfDashPick),
            CalibrationStep.PerfDashPick => BuildLetterPickStep(
                T("Calibration.perfDashPickBodyVertical", "Section 3 (PERF-DASH, vertical) tests how far apart those dashes should be, using five 100mm vertical lines, letters A-E. Wider gaps make a sticker easier to snap free by hand; narrower gaps hold it more securely until you deliberately tear it. Unlike sections 1/2, this row runs firmest-to-lightest from A to E. Try separating each line and pick the letter that stays put during normal handling but still tears away cleanly on purpose."),
                T("Calibration.perfDashVerticalLabel", "Vertical dash spacing"),
                _model.ChosenPerfDashLetter,
                onSelect: letter => _model.ChosenPerfDashLetter = letter,
                selectedNote: T("Calibration.selectedGapNote", "Selected gap: {gap} mm", ("gap", _model.ChosenPerfDashGapMm.ToString("0.000"))),
                onBack: _model.BackToPerfPick,
                onContinue: _model.ProceedToPerfDashHorizontalPick),
            CalibrationStep.PerfDashHorizontalPick => BuildLetterPickStep(
                T("Calibration.perfDashHorizontalPickBody", "Section 4 (PERF-DASH, horizontal) repeats the same test on five horizontal lines. Some printers cut deeper on vertical strokes than horizontal ones, so this axis can need a different gap than the one you just picked - try snapping each line the same way and pick whichever letter feels right for this axis."),
                T("Calibration.perfDashHorizontalLabel", "Horizontal dash spacing"),
                _model.ChosenPerfDashHorizontalLetter,
                onSelect: letter => _model.ChosenPerfDashHorizontalLetter = letter,
                selectedNote: T("Calibration.selectedGapNote", "Selected gap: {gap} mm", ("gap", _model.ChosenPerfDashHorizontalGapMm.ToString("0.000"))),
                onBack: _model.BackToPerfDashPick,
                onContinue: _model.ProceedToAlignment),
            CalibrationStep.AlignmentInput => BuildAlignmentInputStep(),
            CalibrationStep.ConfirmSend => BuildConfirmSendStep(),
            CalibrationStep.SendingCalibration => BuildSendingStep(),
            CalibrationStep.Done => BuildDoneStep(),
            _ => new StackPanel(),
        };
        // The error row goes last, after the footer buttons. It is rebuilt from ErrorMessage each
        // time, so clearing the message in the model removes it on the next rebuild.
        var message = _model.ErrorMessage;
        if (!string.IsNullOrEmpty(message))
        {
            var errorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
            errorRow.Children.Add(new FontIcon { FontFamily = Icons.Font, Glyph = "\uF519", Foreground = new SolidColorBrush(Microsoft.UI.Colors.Goldenrod), FontSize = 14 });
            errorRow.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Opacity = 0.8, MaxWidth = 420 });
            stepPanel.Children.Add(errorRow);
        }
        return stepPanel;
    }

    /// <summary>
    /// Lets the user choose the loaded media and whether to run alignment only. Continue hands both
    /// choices to the model.
    /// </summary>
    private StackPanel BuildSelectMediaStep()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Body(T("Calibration.mediaSelectBody", "Which media is loaded in the printer? Picking one lets BriroLia save the pressures you choose specifically for that media, and starts this calibration from its current defaults.")));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(new TextBlock
        {
            Text = T("Calibration.mediaSelectLabel", "Loaded media"),
            Width = 140,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Entry 0 is the default-media option. Each later entry i corresponds to
        // AvailableMediaTypes[i - 1].
        var combo = new ComboBox { Width = 280 };
        combo.Items.Add(T("Calibration.mediaSelectNoneOption", "Default Sticker Media"));
        // Stays 0 when no media matches SelectedMediaId. If several share the id, the last match
        // wins.
        var selectedIndex = 0;
        foreach (var m in _model.AvailableMediaTypes)
        {
            combo.Items.Add(m.Name);
            if (m.Id == _model.SelectedMediaId)
                selectedIndex = combo.Items.Count - 1;
        }
        // Opens on the entry matching SelectedMediaId, or the default entry when none is set.
        // SelectionChanged writes the model on every change after this.
        combo.SelectedIndex = selectedIndex;
        // Index 0 writes null. With two media types, choosing entry 2 writes
        // AvailableMediaTypes[1].Id.
        combo.SelectionChanged += (_, _) =>
            _model.SelectedMediaId = combo.SelectedIndex > 0 ? _model.AvailableMediaTypes[combo.SelectedIndex - 1].Id : null;
        row.Children.Add(combo);
        stack.Children.Add(row);

        // The checkbox starts from the model and writes back through separate Checked and
        // Unchecked handlers rather than a binding.
        var skipPressureCheck = new CheckBox
        {
            Content = T("Calibration.skipPressureTestsLabel", "Alignment only - skip pressure tests"),
            IsChecked = _model.SkipPressureTests,
        };
        skipPressureCheck.Checked += (_, _) => _model.SkipPressureTests = true;
        skipPressureCheck.Unchecked += (_, _) => _model.SkipPressureTests = false;
        stack.Children.Add(skipPressureCheck);
        stack.Children.Add(new TextBlock
        {
            Text = T("Calibration.skipPressureTestsDescription", "Cuts the whole sheet as a plain kiss cut and only corrects print/cut alignment. No perf-cut pressure or dash-gap calibration happens, and nothing on the sheet gets perforated - useful if you never perf-cut, since perf-cut can wear down the cutting strip over time."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.6,
            FontSize = 11,
        });

        // Continue is the only way forward. ConfirmMediaSelection decides the next step.
        var footer = Footer();
        footer.Children.Add(PrimaryButton(T("Calibration.mediaSelectContinue", "Continue"), _model.ConfirmMediaSelection));
        stack.Children.Add(footer);
        return stack;
    }

    /// <summary>
    /// Shows the chosen media, the calibration already on record, and editable starting pressures
    /// before printing.
    /// </summary>
    private StackPanel BuildIntroStep()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Body(T("Calibration.introBody", "This prints a test sheet with a color reference, a knife-pressure grid, and print/cut alignment marks. Confirm the starting pressures below, then print and cut the sheet.")));

        var mediaRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        mediaRow.Children.Add(new TextBlock
        {
            Text = T("Calibration.introMediaLabel", "Media"),
            Width = 140,
            VerticalAlignment = VerticalAlignment.Center,
        });
        mediaRow.Children.Add(new TextBlock
        {
            Text = _model.SelectedMediaType?.Name ?? T("Calibration.introMediaValueNone", "Default Sticker Media"),
            Opacity = 0.8,
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(mediaRow);

        // Shown before the sliders so the user can compare the stored values against what is about
        // to be printed.
        stack.Children.Add(BuildCurrentCalibrationBlock());

        // The sliders write straight into the model's default pressures. These are the values
        // Print and Cut starts from.
        stack.Children.Add(PressureRow(T("Calibration.kissPressureLabel", "Kiss-cut pressure"), Magenta, _model.KissDefaultPressure, v => _model.KissDefaultPressure = v));
        stack.Children.Add(PressureRow(T("Calibration.perfPressureLabel", "Perf-cut pressure"), Green, _model.PerfDefaultPressure, v => _model.PerfDefaultPressure = v));

        var footer = Footer();
        footer.Children.Add(SecondaryButton(T("Common.back", "Back"), _model.BackToSelectMedia));
        // The lambda discards whatever StartPrintAndCut returns. Progress and the move to the
        // printing step arrive through the model's Changed event.
        footer.Children.Add(PrimaryButton(T("Calibration.printAndCut", "Print and Cut"), () => _model.StartPrintAndCut()));
        stack.Children.Add(footer);
        return stack;
    }

    /// <summary>
    /// Summarises PreviousCalibration as a four-row grid. It falls back to a short note when the
    /// model has nothing on record.
    /// </summary>
    private UIElement BuildCurrentCalibrationBlock()
    {
        var current = _model.PreviousCalibration;
        if (current == null)
        {
            return new TextBlock
            {
                Text = T("Calibration.noCalibrationOnRecord", "No calibration on record yet - this wizard hasn't written a correction before."),
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.6,
                FontSize = 11,
            };
        }

        // A translucent grey backing sets this block apart from the controls below it.
        var panel = new StackPanel { Spacing = 4, Padding = new Thickness(10) };
        panel.Background = new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80));
        panel.Children.Add(new TextBlock
        {
            Text = T("Calibration.currentCalibrationTitle", "Current calibration (last set by this app)"),
            FontSize = 11,
            Opacity = 0.7
        });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Each call adds one auto-height row, so the index passed must follow call order, 0 to 3,
        // for labels and values to stay paired.
        void Row(int i, string label, string value)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock { Text = label, FontSize = 11, Opacity = 0.7 };
            var v = new TextBlock { Text = value, FontSize = 11, FontFamily = new FontFamily("Consolas") };
            Grid.SetRow(l, i); Grid.SetRow(v, i); Grid.SetColumn(v, 1);
            grid.Children.Add(l); grid.Children.Add(v);
        }
        Row(0, T("Calibration.carrierOffset", "Carrier offset"), $"{current.CarrierOffsetDelta:0.00} mm");
        Row(1, T("Calibration.carrierRatio", "Carrier ratio"), $"{current.CarrierResolutionRatio:0.0000}");
        Row(2, T("Calibration.paperOffset", "Paper offset"), $"{current.PaperOffsetDelta:0.00} mm");
        Row(3, T("Calibration.paperRatio", "Paper ratio"), $"{current.PaperResolutionRatio:0.0000}");

        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Builds a labelled 1–100 slider with a live numeric readout. It reports whole numbers only,
    /// and the dialog is not rebuilt while dragging.
    /// </summary>
    private StackPanel PressureRow(string label, Color tint, int value, Action<int> onChanged)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(new TextBlock
        {
            Text = label,
            Width = 140,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The initial Value is set before ValueChanged is hooked, so building the row does not
        // echo the starting value back to the model.
        var slider = new Slider
        {
            Minimum = 1,
            Maximum = 100,
            Value = value,
            Width = 220,
            Foreground = new SolidColorBrush(tint)
        };
        var readout = new TextBlock
        {
            Text = value.ToString(),
            Width = 32,
            VerticalAlignment = VerticalAlignment.Center
        };
        slider.ValueChanged += (_, e) =>
        {
            // Math.Round rounds halves to even, so a value of 42.5 reports 42 and 43.5 reports 44.
            // The readout and the model always receive the same integer.
            var intValue = (int)Math.Round(e.NewValue);
            readout.Text = intValue.ToString();
            onChanged(intValue);
        };
        row.Children.Add(slider);
        row.Children.Add(readout);
        return row;
    }

    /// <summary>
    /// Builds the printing view and caches its progress bar, status text and panel, so that later
    /// model changes take Rebuild's in-place path.
    /// </summary>
    private StackPanel BuildPrintingStep()
    {
        var stack = new StackPanel { Spacing = 16 };
        _printingBar = new ProgressBar { Minimum = 0, Maximum = 100 };
        _printingStatus = Body("");
        stack.Children.Add(_printingBar);
        stack.Children.Add(_printingStatus);

        var footer = Footer();
        // Cancel asks the model to stop the job. The step change that follows comes back through
        // Changed.
        footer.Children.Add(SecondaryButton(T("Common.cancel", "Cancel"), () => _model.CancelPrinting()));
        stack.Children.Add(footer);

        // This reference is what Rebuild compares with _stepHost.Content to detect that the
        // printing view is still shown.
        _printingPanel = stack;
        UpdatePrintingStep();
        return stack;
    }

    /// <summary>
    /// Requires the cached controls, so it is only called just after BuildPrintingStep or from
    /// Rebuild's fast path.
    /// </summary>
    private void UpdatePrintingStep()
    {
        // JobProgress is scaled onto the 0–100 bar, so 0.4 shows as 40.
        _printingBar!.Value = _model.JobProgress * 100;
        // An empty status message falls back to a generic printing message, so the text never goes
        // blank.
        _printingStatus!.Text = string.IsNullOrEmpty(_model.JobStatusMessage)
            ? T("Calibration.printingInProgress", "Printing and cutting the calibration sheet...")
            : _model.JobStatusMessage;
    }

    /// <summary>
    /// Shared layout for the four letter-pick steps: an explanation, a labelled row of letter
    /// cells, a note with the selected value, and Back and Continue buttons.
    /// </summary>
    private StackPanel BuildLetterPickStep(string body, string label, char selected, Action<char> onSelect, string selectedNote, Action onBack, Action onContinue)
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Body(body));

        var picker = new StackPanel { Spacing = 4 };
        picker.Children.Add(new TextBlock { Text = label, Opacity = 0.8 });
        picker.Children.Add(LetterPicker(selected, onSelect));
        // The note is built from the model before the step is shown. LetterPicker's rebuild after
        // each click is what refreshes it.
        picker.Children.Add(new TextBlock { Text = selectedNote, FontSize = 11, Opacity = 0.6 });
        stack.Children.Add(picker);

        var footer = Footer();
        footer.Children.Add(SecondaryButton(T("Common.back", "Back"), onBack));
        footer.Children.Add(PrimaryButton(T("Calibration.continueButton", "Continue"), onContinue));
        stack.Children.Add(footer);

        return stack;
    }

    /// <summary>
    /// Draws one button per entry in CalibrationWizardModel.Letters and highlights the one equal to
    /// selected.
    /// </summary>
    private StackPanel LetterPicker(char selected, Action<char> onSelect)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var letter in CalibrationWizardModel.Letters)
        {
            var isSelected = letter == selected;
            var cell = new Button
            {
                Content = letter.ToString(),
                Width = 48,
                Background = new SolidColorBrush(isSelected ? Magenta : Colors.Transparent),
                Foreground = new SolidColorBrush(isSelected ? Colors.White : Color.FromArgb(0xFF, 0xA7, 0xA1, 0xB0)),
            };
            // Each handler keeps its own letter. Rebuild runs after the model is updated, so the
            // highlight and the selected-value note reflect the new choice.
            cell.Click += (_, _) =>
            {
                onSelect(letter);
                Rebuild();
            };
            row.Children.Add(cell);
        }
        return row;
    }

    // One corner's cut mark, as a fraction of the sheet's width and height.
    private readonly record struct CornerDot(string Id, double XFrac, double YFrac);

    /// <summary>
    /// Lists the four corner marks A–D in a fixed order. Both the mini-map and the alignment fields
    /// iterate this same list.
    /// </summary>
    private static IReadOnlyList<CornerDot> CornerDots()
    {
        var a = SheetFraction(CalibrationSheetLayout.CornerArmsA);
        var b = SheetFraction(CalibrationSheetLayout.CornerArmsB);
        var c = SheetFraction(CalibrationSheetLayout.CornerArmsC);
        var d = SheetFraction(CalibrationSheetLayout.CornerArmsD);
        return
        [
            new("A", a.X, a.Y),
            new("B", b.X, b.Y),
            new("C", c.X, c.Y),
            new("D", d.X, d.Y),
        ];
    }

    /// <summary>
    /// Turns a corner's arm positions in millimetres into sheet fractions. For example, a vertical
    /// arm at 20 mm on a 200 mm-wide sheet gives an X of 0.1.
    /// </summary>
    internal static (double X, double Y) SheetFraction(CalibrationSheetLayout.CornerArms arms) =>
        (arms.VerticalX / CalibrationSheetLayout.WidthMm, arms.HorizontalY / CalibrationSheetLayout.HeightMm);

    /// <summary>
    /// Lays out eight measurement boxes, an X and a Y for each corner, around the mini-map on one
    /// absolute-positioned Canvas.
    /// </summary>
    private StackPanel BuildAlignmentInputStep()
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Body(T("Calibration.alignmentInputBody", "Each corner (A, B, C, D) has its own small 0-10 ruler printed around the cut mark. 5 is where the cut is expected to land; read whatever number the actual cut lines up with and enter it below, in the box positioned where you'll find that ruler on the sheet. Use a magnifying lens or app on your phone to zoom in. Set decimals for small offsets (e.g. 5.1, 4.8).")));

        // Each corner gets two entries: its X reading above (A/B) or below (C/D) the mini-map,
        // lined up with the corner's dot, and its Y reading beside the map at the dot's height.
        const double canvasWidth = 248;
        // The map height plus a 50 px band above and below for the X fields.
        double canvasHeight = MapHeight + 2 * MapTopBottomMargin;
        var canvas = new Canvas { Width = canvasWidth, Height = canvasHeight, HorizontalAlignment = HorizontalAlignment.Center };
        var map = BuildCornerMiniMap();
        Canvas.SetLeft(map, MapSideMargin);
        Canvas.SetTop(map, MapTopBottomMargin);
        canvas.Children.Add(map);

        // Centres a field on (centerX, centerY) by offsetting half its width and height. It also
        // reads the current model value when the field is built.
        void PlaceField(double centerX, double centerY, string letter, Func<string> getValue, Action<string> setValue, bool labelBelow = false)
        {
            var field = MapField(letter, getValue(), setValue, labelBelow);
            Canvas.SetLeft(field, centerX - FieldWidth / 2);
            Canvas.SetTop(field, centerY - FieldHeight / 2);
            canvas.Children.Add(field);
        }

        (Func<string> GetValue, Action<string> SetValue) ColumnField(string letter) => letter switch
        {
            "A" => (() => _model.MeasuredAX, v => _model.MeasuredAX = v),
            "B" => (() => _model.MeasuredBX, v => _model.MeasuredBX = v),
            "C" => (() => _model.MeasuredCX, v => _model.MeasuredCX = v),
            _ => (() => _model.MeasuredDX, v => _model.MeasuredDX = v),
        };

        (Func<string> GetValue, Action<string> SetValue) RowField(string letter) => letter switch
        {
            "A" => (() => _model.MeasuredAY, v => _model.MeasuredAY = v),
            "B" => (() => _model.MeasuredBY, v => _model.MeasuredBY = v),
            "C" => (() => _model.MeasuredCY, v => _model.MeasuredCY = v),
            _ => (() => _model.MeasuredDY, v => _model.MeasuredDY = v),
        };

        // Any id other than A, B or C falls through to the D properties in ColumnField and
        // RowField.
        foreach (var corner in CornerDots())
        {
            var columnField = ColumnField(corner.Id);
            // The X field sits over the dot's horizontal position. A corner with XFrac 0.1 is
            // centred at 76 + 0.1 × 96 = 85.6 px.
            double columnX = MapSideMargin + corner.XFrac * MapWidth;
            // Corners in the lower half put their X field in the bottom band, centred 25 px above
            // the canvas bottom. Their label goes below the box, on the outer edge.
            bool bottomRow = corner.YFrac >= 0.5;
            double columnY = bottomRow ? canvasHeight - 25 : 25;
            PlaceField(columnX, columnY, corner.Id, columnField.GetValue, columnField.SetValue, labelBelow: bottomRow);

            var rowField = RowField(corner.Id);
            // Y fields are centred at 38 px or 248 − 38 = 210 px, inside the 76 px side margin
            // nearest the dot.
            double rowX = corner.XFrac < 0.5 ? 38 : canvasWidth - 38;
            // The margin matches the map's top offset, so each Y field lines up with its dot's height.
            // With YFrac 0.9, the centre is 50 + 0.9 × 168 = 201.2 px.
            double rowY = MapTopBottomMargin + corner.YFrac * MapHeight;
            PlaceField(rowX, rowY, corner.Id, rowField.GetValue, rowField.SetValue);
        }
        stack.Children.Add(canvas);

        var footer = Footer();
        // Back returns to the intro when pressure tests were skipped, because the letter-pick
        // steps never ran in that mode.
        footer.Children.Add(SecondaryButton(T("Common.back", "Back"), () =>
        {
            if (_model.SkipPressureTests) _model.BackToIntro();
            else _model.BackToPerfDashHorizontalPick();
        }));
        // The returned value, if any, is ignored. The move to ConfirmSend or an error message
        // arrives through Changed.
        footer.Children.Add(PrimaryButton(T("Calibration.computeCorrection", "Compute Correction"), () => _model.ComputeOffsets()));
        stack.Children.Add(footer);
        return stack;
    }

    /// <summary>
    /// A small labelled text box that pushes its raw text to onChanged on every edit. Parsing is
    /// not done here.
    /// </summary>
    private static StackPanel MapField(string letter, string value, Action<string> onChanged, bool labelBelow = false)
    {
        var field = new StackPanel { Spacing = 2, Width = FieldWidth, HorizontalAlignment = HorizontalAlignment.Center };
        var label = new TextBlock { Text = letter, FontSize = 10, FontWeight = FontWeights.SemiBold, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center };
        var box = new TextBox { Text = value, Width = FieldWidth };
        box.TextChanged += (_, _) => onChanged(box.Text);
        // The label goes above the box by default and below it when labelBelow is set, so the
        // letter always faces away from the map.
        if (!labelBelow) field.Children.Add(label);
        field.Children.Add(box);
        if (labelBelow) field.Children.Add(label);
        return field;
    }

    // Decorative mini-map showing where each corner mark sits on the printed sheet. Inputs for
    // each corner are placed around it on the main Canvas rather than rendered here - this is
    // just the orientation reference.
    private UIElement BuildCornerMiniMap()
    {
        var canvas = new Canvas { Width = MapWidth, Height = MapHeight };
        var outline = new Rectangle
        {
            Width = MapWidth,
            Height = MapHeight,
            Fill = new SolidColorBrush(Color.FromArgb(0x20, 0x80, 0x80, 0x80)),
            Stroke = new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)),
            StrokeThickness = 1,
            RadiusX = 4,
            RadiusY = 4,
        };
        canvas.Children.Add(outline);

        foreach (var dot in CornerDots())
        {
            double x = dot.XFrac * MapWidth;
            double y = dot.YFrac * MapHeight;
            var mark = new Ellipse { Width = 5, Height = 5, Fill = new SolidColorBrush(Magenta) };
            // Shifting by half the 5 px dot centres it on the mark. The label sits 4 px left and
            // 15 px above, just clear of the dot.
            Canvas.SetLeft(mark, x - 2.5);
            Canvas.SetTop(mark, y - 2.5);
            canvas.Children.Add(mark);

            var label = new TextBlock { Text = dot.Id, FontSize = 9, Opacity = 0.7, FontWeight = FontWeights.Bold };
            Canvas.SetLeft(label, x - 4);
            Canvas.SetTop(label, y - 15);
            canvas.Children.Add(label);
        }
        return canvas;
    }

    /// <summary>
    /// Offers a choice between applying the result to this media or to the whole printer. It
    /// returns an empty panel when the model hides the choice, so callers can add it
    /// unconditionally.
    /// </summary>
    private UIElement BuildAxisChoiceBlock()
    {
        if (!_model.ShowAxisChoice) return new StackPanel();

        var stack = new StackPanel { Spacing = 6 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(new TextBlock
        {
            Text = T("Calibration.axisChoiceLabel", "Apply pressure calibration to"),
            Width = 140,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var toggleGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Toggle buttons reuse the letter-cell colours. Only the button matching
        // ForceRecalibratePrinter is filled.
        Button MakeToggle(string text, bool isSelected, Action onClick)
        {
            var button = new Button
            {
                Content = text,
                Background = new SolidColorBrush(isSelected ? Magenta : Colors.Transparent),
                Foreground = new SolidColorBrush(isSelected ? Colors.White : Color.FromArgb(0xFF, 0xA7, 0xA1, 0xB0)),
            };
            button.Click += (_, _) => onClick();
            return button;
        }
        // Each toggle sets the flag and then rebuilds, which redraws both highlights and swaps the
        // hint text below.
        toggleGroup.Children.Add(MakeToggle(T("Calibration.axisChoiceMedia", "This media"), !_model.ForceRecalibratePrinter, () =>
        {
            _model.ForceRecalibratePrinter = false;
            Rebuild();
        }));
        toggleGroup.Children.Add(MakeToggle(T("Calibration.axisChoicePrinter", "This printer"), _model.ForceRecalibratePrinter, () =>
        {
            _model.ForceRecalibratePrinter = true;
            Rebuild();
        }));
        row.Children.Add(toggleGroup);
        stack.Children.Add(row);

        stack.Children.Add(new TextBlock
        {
            Text = _model.ForceRecalibratePrinter
                ? T("Calibration.axisChoicePrinterHint", "Updates this printer's overall offset - affects every media calibrated on it.")
                : T("Calibration.axisChoiceMediaHint", "Keeps this printer's existing offset - only the selected media's own pressure gets updated."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.6,
            FontSize = 11,
            MaxWidth = 420,
        });
        return stack;
    }

    /// <summary>
    /// Shows the axis choice and a Previous/New table of the computed offsets and ratios before
    /// anything is written.
    /// </summary>
    private StackPanel BuildConfirmSendStep()
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Body(T("Calibration.confirmBody", "This will be written to the printer's firmware. Review the computed correction before sending.")));
        stack.Children.Add(BuildAxisChoiceBlock());

        // Without a computed result the step shows only the text, the axis choice and the buttons.
        if (_model.ComputedResult is { } r)
        {
            var before = _model.PreviousCalibration;
            var comparison = new Grid
            {
                ColumnSpacing = 16,
                RowSpacing = 6,
                Padding = new Thickness(12),
                Background = new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80)),
            };
            comparison.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            comparison.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            comparison.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });

            // Shared counter: the header and each value row claim the next grid row in call order.
            int rowIndex = 0;
            void HeaderRow()
            {
                comparison.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var previousHeader = new TextBlock { Text = T("Calibration.previousColumnHeader", "Previous"), FontSize = 10, Opacity = 0.6 };
                var newHeader = new TextBlock { Text = T("Calibration.newColumnHeader", "New"), FontSize = 10, Opacity = 0.6 };
                Grid.SetRow(previousHeader, rowIndex);
                Grid.SetRow(newHeader, rowIndex);
                Grid.SetColumn(previousHeader, 1);
                Grid.SetColumn(newHeader, 2);
                comparison.Children.Add(previousHeader);
                comparison.Children.Add(newHeader);
                rowIndex++;
            }
            void ValueRow(string label, double? before, double after, string format)
            {
                comparison.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var labelText = new TextBlock { Text = label, Opacity = 0.8, VerticalAlignment = VerticalAlignment.Center };
                // A missing earlier calibration shows a dash in the Previous column instead of a
                // number.
                var previousText = new TextBlock { Text = before?.ToString(format) ?? "—", Opacity = 0.6, FontFamily = new FontFamily("Consolas") };
                var newText = new TextBlock { Text = after.ToString(format), FontFamily = new FontFamily("Consolas") };
                Grid.SetRow(labelText, rowIndex);
                Grid.SetRow(previousText, rowIndex);
                Grid.SetRow(newText, rowIndex);
                Grid.SetColumn(previousText, 1);
                Grid.SetColumn(newText, 2);
                comparison.Children.Add(labelText);
                comparison.Children.Add(previousText);
                comparison.Children.Add(newText);
                rowIndex++;
            }

            HeaderRow();
            // The quoted 'mm' in the format string is literal text, so 1.234 is shown as "1.23
            // mm".
            ValueRow(T("Calibration.carrierOffset", "Carrier offset"), before?.CarrierOffsetDelta, r.CarrierOffsetDelta, "0.00 'mm'");
            ValueRow(T("Calibration.carrierRatio", "Carrier ratio"), before?.CarrierResolutionRatio, r.CarrierResolutionRatio, "0.0000");
            ValueRow(T("Calibration.paperOffset", "Paper offset"), before?.PaperOffsetDelta, r.PaperOffsetDelta, "0.00 'mm'");
            ValueRow(T("Calibration.paperRatio", "Paper ratio"), before?.PaperResolutionRatio, r.PaperResolutionRatio, "0.0000");
            stack.Children.Add(comparison);
        }

        var footer = Footer();
        // Back reuses ProceedToAlignment to reopen the measurement entry.
        footer.Children.Add(SecondaryButton(T("Calibration.backToMeasurements", "Back"), _model.ProceedToAlignment));
        // The task from ConfirmAndSendAsync is not awaited here. The sending and done steps appear
        // through model changes.
        footer.Children.Add(PrimaryButton(T("Calibration.writeCalibration", "Write to Printer"), () => _model.ConfirmAndSendAsync()));
        stack.Children.Add(footer);
        return stack;
    }

    /// <summary>
    /// No buttons appear here, and the close X is hidden for this step, so the wizard waits for the
    /// model to move on.
    /// </summary>
    private StackPanel BuildSendingStep()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(new ProgressRing { IsActive = true, Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Left });
        stack.Children.Add(Body(T("Calibration.sendingCalibration", "Writing calibration to the printer...")));
        return stack;
    }

    /// <summary>
    /// Builds the closing summary. Alignment-only runs get a short fixed message.
    /// </summary>
    private string DoneBodyText()
    {
        if (_model.SkipPressureTests)
            return T("Calibration.doneBodyAlignmentOnly", "Printer alignment updated. Pressure and dash-gap settings were left untouched, since this run only tested alignment.");

        // The model's vertical and horizontal gap picks are combined into the horizontal gap that
        // is reported and a multiplier for vertical lines.
        var (horizontalGapMm, verticalGapMultiplier) = CalibrationSheetLayout.PerfDashCalibration(_model.ChosenPerfDashGapMm, _model.ChosenPerfDashHorizontalGapMm);
        var text = T("Calibration.doneBodyWithGap", "Printer alignment updated. Kiss-cut pressure set to {kiss}, perf-cut pressure set to {perf}, perf-dash gap set to {gap} mm.", ("kiss", _model.ChosenKissPressure), ("perf", _model.ChosenPerfPressure), ("gap", horizontalGapMm.ToString("0.000")));
        // The extra note appears only when the multiplier is above 1, meaning vertical gaps are
        // widened.
        if (verticalGapMultiplier > 1)
            text += " " + T("Calibration.doneBodyVerticalGapMultiplierNote", "Vertical perf-cut gaps on this printer will be widened {multiplier}x to compensate for cutting deeper on vertical lines.", ("multiplier", verticalGapMultiplier.ToString("0.00")));
        text += " " + T("Calibration.doneBodyMultiPassNote", "It's normal to need a couple of passes to fully dial pressure in - if anything still looks off, just run Cut Calibration again. Pressure may need to be increased, and cut quality can decrease as your blade and cutting strip wears down. If you perf-cut frequently consider buying replacements from BriroLia.com");
        return text;
    }

    private StackPanel BuildDoneStep()
    {
        var stack = new StackPanel { Spacing = 16 };
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(new FontIcon { FontFamily = Icons.Font, Glyph = "\uE45C", Foreground = new SolidColorBrush(Colors.LimeGreen) });
        heading.Children.Add(new TextBlock { Text = T("Calibration.doneTitle", "Calibration complete"), FontWeight = FontWeights.SemiBold });
        stack.Children.Add(heading);
        stack.Children.Add(Body(DoneBodyText()));

        var footer = Footer();
        // Done only hides the dialog. The Closed handler then detaches from the model.
        footer.Children.Add(PrimaryButton(T("Common.done", "Done"), () => Hide()));
        stack.Children.Add(footer);
        return stack;
    }

    /// <summary>
    /// Confirmation shown in place of the current step when the user closes after a sheet was
    /// printed.
    /// </summary>
    private StackPanel BuildDiscardConfirmStep()
    {
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(new TextBlock { Text = T("Calibration.discardSheetQuestion", "Discard this calibration sheet?"), FontWeight = FontWeights.SemiBold });
        stack.Children.Add(Body(T("Calibration.discardSheetMessage", "You've already printed and cut a sheet. Closing now won't apply any calibration correction.")));

        var footer = Footer();
        // Cancel clears the flag and redraws the step that was open, without touching the model.
        footer.Children.Add(SecondaryButton(T("Common.cancel", "Cancel"), () =>
        {
            _showDiscardConfirm = false;
            Rebuild();
        }));
        var discardButton = new Button { Content = T("Calibration.discardSheetConfirm", "Discard") };
        discardButton.Click += (_, _) =>
        {
            // Leaving from alignment entry first tells the model to cancel alignment. That call is
            // not awaited.
            if (_model.Step == CalibrationStep.AlignmentInput)
                _model.CancelAlignmentAsync();
            // Starts restoring the earlier calibration without awaiting it. The dialog hides
            // straight away, so any outcome is not shown here.
            _ = _model.RestorePreviousCalibrationIfNeededAsync();
            Hide();
        };
        footer.Children.Add(discardButton);
        stack.Children.Add(footer);
        return stack;
    }

    /// <summary>
    /// Standard wrapped body text at reduced opacity, used for most step explanations.
    /// </summary>
    private static TextBlock Body(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Opacity = 0.8,
    };

    /// <summary>
    /// Right-aligned button row with a 16 px gap above, added last in each step's panel.
    /// </summary>
    private static StackPanel Footer() => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 16, 0, 0),
    };

    /// <summary>
    /// The accent style is looked up from application resources each time a primary button is made.
    /// </summary>
    private static Button PrimaryButton(string text, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            Style = Application.Current.Resources["AccentButtonStyle"] as Style,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    private static Button SecondaryButton(string text, Action onClick)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => onClick();
        return button;
    }
}
