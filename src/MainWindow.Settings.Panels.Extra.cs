/*
 * Builds the Cut tab of the Settings window and provides a row helper that lays out a label beside
 * a control with a hint underneath. CutSettingsPanel stacks section headers and paired cards, and
 * most controls read their starting value from AppPreferences and write it back as soon as it
 * changes, so there is no separate save step. The footer's reset button writes fixed values into
 * the preferences and then calls RebuildSettingsContent, so the controls show the new values.
 * PrinterControlRow puts the label in a fixed-width column and the content in the remaining width,
 * then restyles a caller-supplied hint and places it under the content column.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Canvas = Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using EUC = Microsoft.UI.Xaml.Controls;
using VB = Microsoft.UI.Xaml.VerticalAlignment;
using HB = Microsoft.UI.Xaml.HorizontalAlignment;

namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the full Settings → Cut panel content.
    /// </summary>
    EUC.StackPanel CutSettingsPanel()
    {
        var root = new EUC.StackPanel();
        root.Children.Add(SettingsHeader(
            T("Settings.cutTab", "Cut"),
            T("Settings.bladeDefaults", "Blade defaults"),
            T("Settings.bladeDefaultsDescription", "Seeds new sheets. Per-sticker cut type lives in the inspector.")));

        root.Children.Add(SectionHeader(T("Settings.newStickerDefaults", "New sticker defaults"), "\uE613"));
        // The order of the two Items.Add calls sets the meaning of the index: 0 is kiss cut and 1
        // is perf cut, and both the initial selection and the write-back depend on that order.
        var cutTypeCombo = new EUC.ComboBox { MinWidth = 140, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
        cutTypeCombo.Items.Add(T("Menu.kissCut", "Kiss Cut"));
        cutTypeCombo.Items.Add(T("Menu.perfCut", "Perf Cut"));
        // The index is set before the SelectionChanged handler is attached on the next line, so
        // this initial selection does not write back to the preference.
        cutTypeCombo.SelectedIndex = AppPreferences.DefaultPerfCut ? 1 : 0;
        // Only index 1 stores true; any other index, including -1 when nothing is selected, stores
        // false, which means kiss cut.
        cutTypeCombo.SelectionChanged += (s, _) => AppPreferences.DefaultPerfCut = ((EUC.ComboBox)s).SelectedIndex == 1;
        root.Children.Add(TwoCol(
            CompactCard(T("Settings.defaultCutType", "Cut type"), T("Settings.defaultCutTypeDescription", "Cut type for newly added stickers"), cutTypeCombo),
            ToggleCard(T("Settings.defaultPeelTab", "Peel tab"), T("Settings.defaultPeelTabDescription", "Add a peel tab to new perf-cut stickers"),
                AppPreferences.DefaultPeelTabEnabled, v => AppPreferences.DefaultPeelTabEnabled = v)));
        root.Children.Add(TwoCol(
            ToggleCard(T("Inspector.singleOutline", "Single outline"), T("Settings.defaultSingleOutlineDescription", "Wrap multi-object stickers in one outline"),
                AppPreferences.DefaultSingleOutline, v => AppPreferences.DefaultSingleOutline = v),
            CompactCard(T("Settings.cutMargin", "Margin"), T("Settings.cutMarginDescription", "Outward (positive) or inset (negative) from sticker edge. Used for auto-trace and other cut-line margins."),
                DimensionNumField(() => AppPreferences.DefaultCutMarginMm, v => AppPreferences.DefaultCutMarginMm = v, min: -10, max: 10, step: 0.25))));
        // TwoCol is given a single card here, so this row has one card.
        root.Children.Add(TwoCol(
            ToggleCard(T("Settings.skipCutLinesOnImport", "Skip cut lines on import"), T("Settings.skipCutLinesOnImportDescription", "Do not auto-trace or add fallback cut lines to imported library images"),
                AppPreferences.DisableCutLinesOnImport, v => AppPreferences.DisableCutLinesOnImport = v)));

        // The section header and the toggle card below use the same localisation key, so both show
        // the same text.
        root.Children.Add(SectionHeader(T("Settings.overcutExteriorCorners", "Overcut Corners"), "\uE4A4"));
        root.Children.Add(TwoCol(
            ToggleCard(T("Settings.overcutExteriorCorners", "Overcut Corners"), T("Settings.overcutExteriorCornersDescription", "Extends kiss cuts slightly past sharp corners for a cleaner point instead of a rounded one"),
                AppPreferences.DefaultOvercutExteriorCorners, v => AppPreferences.DefaultOvercutExteriorCorners = v),
            CompactCard(T("Settings.overcutExtensionLength", "Overcut Length"), T("Settings.overcutExtensionLengthDescription", "How far past the corner each overcut pass extends"),
                DimensionNumField(() => AppPreferences.DefaultOvercutExtensionMm, v => AppPreferences.DefaultOvercutExtensionMm = v, min: 0.1, max: 3.0, step: 0.1))));

        // The range starts at 0 because, as the description says, a 0 mm extension turns the
        // feature off.
        root.Children.Add(TwoCol(
            CompactCard(T("Settings.kissCutExtensionLength", "Cut-end extension"), T("Settings.kissCutExtensionLengthDescription", "Extends kiss cuts past their end point. 0 mm turns it off."),
                DimensionNumField(() => AppPreferences.DefaultKissCutExtensionMm, v => AppPreferences.DefaultKissCutExtensionMm = v, min: 0, max: 5.0, step: 0.1))));

        root.Children.Add(SectionHeader(T("Settings.printerPressureTitle", "Pressure"), "\uE613"));
        // The pressure card is built by a helper; this call only asks it to include a printer
        // picker and adds its Element to the panel.
        root.Children.Add(PrinterOffsetPressureCard(showsPrinterPicker: true).Element);

        root.Children.Add(SectionHeader(T("Menu.perfCut", "Perf Cut"), "\uE613"));
        root.Children.Add(TwoCol(
            CompactCard(T("Settings.dashLength", "Dash length"), T("Settings.dashLengthDescription", "Dash length: how long each cut segment of the perforated outline is."),
                DimensionNumField(() => AppPreferences.DefaultPerfCutDashLengthMm, v => AppPreferences.DefaultPerfCutDashLengthMm = v, min: 0.1, max: 50.0, step: 0.5)),
            CompactCard(T("Settings.dashSpacing", "Dash spacing"), T("Settings.dashSpacingDescription", "Dash space: the gap (uncut bridge) between cut segments. Larger holds the sticker more firmly; smaller separates easier."),
                DimensionNumField(() => AppPreferences.DefaultPerfCutDashSpacingMm, v => AppPreferences.DefaultPerfCutDashSpacingMm = v, min: 0.01, max: 10.0, step: 0.01, 0.001))));
        root.Children.Add(TwoCol(
            ToggleCard(T("Settings.preferTopDownPerfCutting", "Prefer top-down perf-cutting"), T("Settings.preferTopDownPerfCuttingDescription", "Reduces paper jams by splitting each perf path into top-to-bottom strokes. Disable to cut each path in one continuous contour."),
                AppPreferences.DefaultPreferTopDownPerfCutting, v => AppPreferences.DefaultPreferTopDownPerfCutting = v)));

        // The footer has an Auto column that fits the reset button and a star column that takes
        // the rest of the width, so the right-aligned hint sits at the far edge.
        var footer = new EUC.Grid { Margin = new Thickness(0, 24, 0, 0) };
        footer.ColumnDefinitions.Add(new EUC.ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new EUC.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var resetBtn = FenralinBtn(T("Settings.resetCutDefaults", "Reset cut defaults"), (_, _) =>
        {
            // The reset writes ten fixed values. DisableCutLinesOnImport and the settings on the
            // pressure card are not among them, so those keep their current values.
            AppPreferences.DefaultCutMarginMm = 1.5;
            AppPreferences.DefaultPerfCutDashLengthMm = 8;
            AppPreferences.DefaultPerfCutDashSpacingMm = 0.05;
            AppPreferences.DefaultPerfCut = false;
            AppPreferences.DefaultPeelTabEnabled = false;
            AppPreferences.DefaultSingleOutline = false;
            AppPreferences.DefaultOvercutExteriorCorners = false;
            AppPreferences.DefaultOvercutExtensionMm = 0.8;
            // A value of 0 turns off the cut-end extension, matching the lower bound of its field.
            AppPreferences.DefaultKissCutExtensionMm = 0;
            AppPreferences.DefaultPreferTopDownPerfCutting = true;
            // The controls already on screen still hold the values they read when they were built,
            // so the panel is rebuilt to read the preferences again.
            RebuildSettingsContent();
        }, "FenralinButton", "\uE0C5");
        EUC.Grid.SetColumn(resetBtn, 0);
        var footerHint = new EUC.TextBlock
        {
            Text = T("Common.changesApplyImmediately", "Changes apply immediately."),
            FontFamily = BodyFont(),
            FontSize = 11,
            Foreground = Res("AhInkMuteBrush"),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
            VerticalAlignment = VB.Center
        };
        // Putting the hint in column 1 with right alignment keeps it away from the button whatever
        // the length of the translated button text.
        EUC.Grid.SetColumn(footerHint, 1);
        footer.Children.Add(resetBtn);
        footer.Children.Add(footerHint);
        root.Children.Add(footer);

        return root;
    }

    /// <summary>Helper: a full-width control-row pairing a right-aligned label with content (settings flat style).</summary>
    Microsoft.UI.Xaml.FrameworkElement PrinterControlRow(string label, EUC.TextBlock sub, UIElement content)
    {
        // The row is a vertical stack: the label and content grid come first, then the hint line
        // below it.
        var row = new EUC.StackPanel { Spacing = 4, Padding = new Thickness(0, 8, 0, 8) };

        var grid = new EUC.Grid { ColumnSpacing = 14 };
        // A fixed label width, rather than Auto, gives every row built by this helper the same
        // label width, so the content columns of stacked rows line up.
        grid.ColumnDefinitions.Add(new EUC.ColumnDefinition { Width = new GridLength(PrinterControlRowLabelWidth) });
        grid.ColumnDefinitions.Add(new EUC.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var lbl = new EUC.TextBlock
        {
            Text = label,
            FontFamily = BodyFont(),
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Foreground = Res("AhInkMuteBrush"),
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VB.Center
        };
        EUC.Grid.SetColumn(lbl, 0);

        // The content is wrapped in its own grid so that it is centred vertically against the
        // label, which can wrap onto several lines.
        var contentHost = new EUC.Grid { VerticalAlignment = VB.Center };
        contentHost.Children.Add(content);
        EUC.Grid.SetColumn(contentHost, 1);

        grid.Children.Add(lbl);
        grid.Children.Add(contentHost);
        row.Children.Add(grid);

        // The caller's TextBlock is changed in place: its font, size, colour, opacity, alignment,
        // wrapping and margin are all overwritten, so any styling the caller set on these is lost.
        // The caller still holds the same object.
        sub.FontFamily = BodyFont();
        sub.FontSize = 10;
        sub.Foreground = Res("AhInkMuteBrush");
        sub.Opacity = 0.7;
        sub.TextAlignment = TextAlignment.Left;
        sub.TextWrapping = TextWrapping.Wrap;
        // The 154 left inset equals PrinterControlRowLabelWidth (140) plus ColumnSpacing (14), so
        // the hint lines up under the content column rather than under the label; change it
        // whenever either of those changes.
        sub.Margin = new Thickness(154, 0, 0, 0);
        // The hint is added after the grid, so it appears under the label and content line rather
        // than beside it.
        row.Children.Add(sub);

        return row;
    }
}
