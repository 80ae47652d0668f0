/*
 * Builds the General settings page of the main window as a vertical panel of section headers and
 * cards. Each control writes straight into AppPreferences or State the moment it changes, so there
 * is no separate apply step. GeneralSettingsPanel assembles the page and hands the custom media
 * section to CustomMediaList, which keeps a row list and an inline add/edit form in step through
 * shared local functions and builds each row with CustomMediaRow. Controls read their values only
 * when they are created, so changes that alter displayed text, such as a units change or a reset,
 * call RebuildSettingsContent to regenerate the page. Custom media changes are persisted with
 * SaveCustomMediaTypes after each add, edit or delete.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using BriroLia.Models;

namespace BriroLia;

public sealed partial class MainWindow
{
    // Settings workspace: section headers (Interface / Sheet Defaults /
    // Custom Media / Auto-Pack Defaults) over two-column property cards.
    Microsoft.UI.Xaml.Controls.StackPanel GeneralSettingsPanel()
    {
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel();
        // The page header comes first, then the sections in display order, and the footer with the
        // reset button is appended last.
        panel.Children.Add(SettingsHeader(T("Settings.generalTab", "General"), T("Settings.appPreferences", "App preferences"), T("Settings.appPreferencesDescription", "Window chrome, document handling, and packing defaults.")));

        // Interface
        panel.Children.Add(SectionHeader(T("Settings.interface", "Interface"), "\uE67F"));
        // The combo items are added in this array's order, so SelectedIndex maps straight back to
        // a DisplayUnits value and the reverse.
        var unitOptions = new[] { DisplayUnits.Automatic, DisplayUnits.Inches, DisplayUnits.Millimeters };
        var units = new Microsoft.UI.Xaml.Controls.ComboBox { MinWidth = 180, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
        foreach (var unit in unitOptions) units.Items.Add(UnitDisplay.DisplayName(unit));
        // Array.IndexOf yields -1 when the stored preference is not one of the three options;
        // Math.Max turns that into 0, so the combo shows Automatic instead of an empty selection.
        units.SelectedIndex = Math.Max(0, Array.IndexOf(unitOptions, State.DisplayUnitsPreference));
        units.SelectionChanged += (_, _) =>
        {
            // Clamping guards against SelectedIndex -1 (no selection), which would otherwise index
            // outside the array; -1 clamps to 0, Automatic.
            var selected = unitOptions[Math.Clamp(units.SelectedIndex, 0, unitOptions.Length - 1)];
            var old = State.DisplayUnitsPreference;
            State.DisplayUnitsPreference = selected;
            // Rulers are refreshed on every selection event, even when the same unit is chosen
            // again.
            UpdateRulers();
            // The page is rebuilt only on a real change, because other labels on it, such as the
            // default media combo items and the custom media row sizes, embed dimension text
            // formatted in the units in force when they were built.
            if (old != State.DisplayUnitsPreference) RebuildSettingsContent();
        };
        // Codes are what get stored in AppPreferences.AppLanguage, and labels are what the combo
        // shows; both use the same order so the index links them.
        var languageOptions = new (string Code, string Label)[]
        {
            ("system", "🌐 System Default"),
            ("en", "🇺🇸 English"),
            ("it", "🇮🇹 Italiano"),
            ("es", "🇪🇸 Español"),
            ("fr", "🇫🇷 Français"),
            ("de", "🇩🇪 Deutsch"),
            ("zh-Hans", "🇨🇳 简体中文"),
            ("ko", "🇰🇷 한국어"),
            ("ja", "🇯🇵 日本語"),
        };
        var language = new Microsoft.UI.Xaml.Controls.ComboBox { MinWidth = 180, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
        foreach (var (_, label) in languageOptions) language.Items.Add(label);
        // A stored code that is not in the list gives FindIndex -1, which Math.Max maps to index
        // 0, System Default.
        language.SelectedIndex = Math.Max(0, Array.FindIndex(languageOptions, option => option.Code == AppPreferences.AppLanguage));
        // Stays hidden until the user picks a language, since the choice only takes effect after a
        // restart.
        var languageNotice = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            FontFamily = BodyFont(),
            FontSize = 11,
            Foreground = Res("AhInkMuteBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        // Saves the new code at once but does not switch the running UI language; it only reveals
        // the restart notice.
        language.SelectionChanged += (_, _) =>
        {
            var selected = languageOptions[Math.Clamp(language.SelectedIndex, 0, languageOptions.Length - 1)];
            AppPreferences.AppLanguage = selected.Code;
            // The resolved locale of the chosen code is passed to L10n.Text, so the notice is
            // requested in the newly picked language rather than the running one, with {language}
            // replaced by the selected label.
            var resolved = L10n.ResolvedLocale(selected.Code);
            languageNotice.Text = L10n.Text(
                "Settings.languageRestart",
                "Restart BriroLia to apply {language}.",
                resolved,
                ("language", selected.Label));
            languageNotice.Visibility = Visibility.Visible;
        };
        // The language card and its notice share one stack, so the notice appears directly beneath
        // the combo's card inside the same TwoCol cell.
        var languageCard = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };
        languageCard.Children.Add(CompactCard(T("Settings.language", "Language"), T("Settings.languageDescription", "Choose the language BriroLia uses after restart"), language));
        languageCard.Children.Add(languageNotice);
        // Each ToggleCard receives the current preference value and a setter that writes the
        // preference as soon as the toggle flips.
        panel.Children.Add(TwoCol(
            CompactCard(T("Settings.displayUnits", "Display units"), T("Settings.displayUnitsDescription", "Default, inch, or millimeter values for transform controls and rulers"), units),
            languageCard,
            ToggleCard(T("Settings.autoRemoveFinishedPrintJobs", "Auto-clear finished jobs"), T("Windows.Settings.autoRemoveFinishedPrintJobsDescription", "Remove done, error, or canceled jobs after 8 seconds"), AppPreferences.AutoRemoveFinishedJobs, v => AppPreferences.AutoRemoveFinishedJobs = v),
            ToggleCard(T("Settings.savePrintDebugFiles", "Save print debug files"), T("Settings.savePrintDebugFilesDescription", "Keep the JPG, PLT, cut SVG, toolpath SVG, and settings for each print attempt. Files remain until you delete them and may use significant storage."), AppPreferences.SavePrintDebugFiles, v => AppPreferences.SavePrintDebugFiles = v),
            ToggleCard(T("Settings.openProgressOnPrint", "Show progress when printing"), T("Settings.openProgressOnPrintDescription", "Open the progress screen for each new print. When off, jobs go straight to the print queue - click one to see its progress."), AppPreferences.OpenProgressOnPrint, v => AppPreferences.OpenProgressOnPrint = v),
            ToggleCard(T("Settings.multiSheetOutputReminderVisual", "Multi-sheet output reminder"), T("Settings.multiSheetOutputReminderVisualDescription", "Show a non-blocking banner after each completed sheet so finished output can be cleared from the printer path."), AppPreferences.MultiSheetOutputReminderVisual, v => AppPreferences.MultiSheetOutputReminderVisual = v),
            ToggleCard(T("Settings.multiSheetOutputReminderSound", "Multi-sheet reminder sound"), T("Settings.multiSheetOutputReminderSoundDescription", "Play an alert sound when a sheet completes during a multi-sheet run."), AppPreferences.MultiSheetOutputReminderSound, v => AppPreferences.MultiSheetOutputReminderSound = v)));
        // Opens the PrintDebug subfolder through OpenBriroLiaSubfolder; the button is shown
        // whatever the debug-files toggle is set to.
        panel.Children.Add(FenralinBtn(T("Settings.openPrintDebugFolder", "Open Print Debug Folder"), (s, e) => OpenBriroLiaSubfolder("PrintDebug")));

        // Documents
        panel.Children.Add(SectionHeader(T("Settings.documents", "Sheet Defaults"), "\uE8DF"));
        // The two items are fixed presets, 4 × 7 for cut media and 4 × 6 for print-only, with the
        // sizes rendered in the display units current at build time.
        var type = new Microsoft.UI.Xaml.Controls.ComboBox { Width = 210, MaxWidth = 210, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
        type.Items.Add($"{UnitDisplay.DimensionsText(4, 7, State.DisplayUnitsPreference)} {T("Print.cut", "Cut")}");
        type.Items.Add($"{UnitDisplay.DimensionsText(4, 6, State.DisplayUnitsPreference)} {T("Settings.printOnly", "Print only")}");
        // Only the exact string printOnly selects index 1; any other stored value, including an
        // unknown one, shows the cut preset.
        type.SelectedIndex = AppPreferences.DefaultMediaType == "printOnly" ? 1 : 0;
        // Index 1 writes printOnly, while index 0 and -1 both write printAndCut.
        type.SelectionChanged += (_, _) => AppPreferences.DefaultMediaType = type.SelectedIndex == 1 ? "printOnly" : "printAndCut";
        // The safety margin field is bounded from 0 to 12 in steps of 0.5 and writes the mm
        // preference directly.
        panel.Children.Add(TwoCol(
            CompactCard(T("Settings.defaultMediaType", "Default media"), T("Settings.defaultMediaTypeDescription", "Initial media for new documents"), type),
            ToggleCard(T("Settings.autoSave", "Auto-save"), T("Settings.autoSaveDescription", "Save changes every few seconds (saved files only)"), AppPreferences.AutoSave, v => AppPreferences.AutoSave = v),
            CompactCard(T("Settings.safetyMargin", "Safety margin"), T("Settings.safetyMarginDescription", "Sheet edge exclusion zone for packing and cutting"), DimensionNumField(() => AppPreferences.DefaultSafetyMarginMm, v => AppPreferences.DefaultSafetyMarginMm = v, 0, 12, 0.5))));
        // The text is advisory only; values under 0.8 are still accepted by the 0 to 12 field.
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = T("Settings.safetyMarginWarning", "Values below 0.8 mm are not recommended — cuts may extend off the sheet due to paper alignment variation."),
            FontSize = 11,
            Foreground = Res("AhInkMuteBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0)
        });

        // Custom Media Types
        panel.Children.Add(SectionHeader(T("Settings.customMedia", "Custom Media"), "\uE6E1"));
        // CustomMediaList returns a self-contained element that manages its own rows and form
        // after this point.
        panel.Children.Add(CustomMediaList());

        // Packing defaults
        panel.Children.Add(SectionHeader(T("Settings.autoPack", "Auto-Pack Defaults"), "\uE99B"));
        // Sticker gap ranges from 0 to 20 in steps of 0.5, and max size ranges from 0 to 300 in
        // steps of 1, where the card text says 0 disables the cap.
        panel.Children.Add(TwoCol(
            CompactCard(T("Settings.stickerGap", "Sticker gap"), T("Settings.stickerGapDescription", "Min space between packed stickers"), DimensionNumField(() => AppPreferences.DefaultStickerGapMm, v => AppPreferences.DefaultStickerGapMm = v, 0, 20, 0.5)),
            CompactCard(T("Settings.maxStickerSize", "Max size"), T("Settings.maxStickerSizeDescription", "Cap on longest edge - 0 disables"), DimensionNumField(() => AppPreferences.DefaultPackMaxStickerSizeMm, v => AppPreferences.DefaultPackMaxStickerSizeMm = v, 0, 300, 1)),
            ToggleCard(T("Settings.smartRotation", "Smart rotation"), T("Settings.smartRotationDescription", "Rotate resolved cutlines at multiple angles to fit more stickers"), AppPreferences.DefaultPackAllowsRotation, v => AppPreferences.DefaultPackAllowsRotation = v),
            ToggleCard(T("Settings.cropRasterToCutLine", "Crop to cut line"), T("Settings.cropRasterToCutLineDescription", "Hide raster art outside cut paths on auto-packed stickers"), AppPreferences.DefaultCropRasterToCutLine, v => AppPreferences.DefaultCropRasterToCutLine = v)));

        // Two columns: an Auto column sized to the reset button and a Star column taking the rest,
        // in which the hint aligns right.
        var footer = new Microsoft.UI.Xaml.Controls.Grid { Margin = new Microsoft.UI.Xaml.Thickness(0, 18, 0, 0) };
        footer.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Resets every preference the page exposes, plus ShowToolbarLabels, ShowRulers and
        // DisableCutLinesOnImport, which have no control on this page.
        var reset = FenralinBtn(T("Common.resetToDefaults", "Reset to defaults"), (_, _) =>
        {
            // _toolbarLabelsVisible is set alongside ShowToolbarLabels so the window field stays
            // in step with the stored preference before UpdateToolbarLabels runs.
            AppPreferences.ShowToolbarLabels = false; _toolbarLabelsVisible = false; AppPreferences.ShowRulers = true; State.DisplayUnitsPreference = DisplayUnits.Automatic; AppPreferences.AppLanguage = "system"; AppPreferences.AutoSave = false; AppPreferences.AutoRemoveFinishedJobs = false; AppPreferences.OpenProgressOnPrint = true; AppPreferences.SavePrintDebugFiles = false; AppPreferences.MultiSheetOutputReminderVisual = true; AppPreferences.MultiSheetOutputReminderSound = true; AppPreferences.DisableCutLinesOnImport = false; AppPreferences.DefaultMediaType = "printAndCut"; AppPreferences.DefaultStickerGapMm = 2; AppPreferences.DefaultSafetyMarginMm = 0.8; AppPreferences.DefaultPackMaxStickerSizeMm = 45.0; AppPreferences.DefaultPackAllowsRotation = true; AppPreferences.DefaultCropRasterToCutLine = true;
            // The preferences are written first so these refreshes read the defaults. The rebuild
            // makes each control show its reset value, since controls read preferences only when
            // built. The rebuilt page starts with the language notice hidden, so resetting the
            // language shows no restart message.
            UpdateRulers(); UpdateToolbarLabels(); RebuildSettingsContent();
        }, "FenralinButton", "\uE0C5");
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(reset, 0);
        var footerHint = new Microsoft.UI.Xaml.Controls.TextBlock { Text = T("Common.changesApplyImmediately", "Changes apply immediately."), FontFamily = BodyFont(), FontSize = 11, Foreground = Res("AhInkMuteBrush"), HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(footerHint, 1);
        footer.Children.Add(reset);
        footer.Children.Add(footerHint);
        panel.Children.Add(footer);
        return panel;
    }

    // Custom media type manager. Each saved type gets a row with a pencil edit
    // button and a red trash delete button; Add Media Type opens an inline form
    // below the list with Cancel / Save & Use actions.
    UIElement CustomMediaList()
    {
        // wrap holds, from top to bottom, the rows, the add button and the form host.
        var wrap = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8, Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0) };
        var rows = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
        // formHost holds at most one form, because OpenForm and CloseForm both clear it before
        // doing anything else.
        var formHost = new Microsoft.UI.Xaml.Controls.StackPanel();
        // Id of the item being edited, or null in add mode or when no form is open; OpenForm and
        // the pending-edit path set it, and CloseForm clears it.
        Guid? pendingId = null;

        // Rebuilds every row from State.CustomMediaTypes, so it must run after any change to that
        // list for the display to match.
        void RenderRows()
        {
            rows.Children.Clear();
            // With no saved types, a hint replaces the rows and the loop is skipped.
            if (State.CustomMediaTypes.Count == 0)
            {
                rows.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = T("Settings.customMediaEmpty", "No custom media types saved yet. Add one below - BriroLia will remember the dimensions and use them as default presets anywhere a media preset appears."),
                    FontFamily = BodyFont(), FontSize = 11,
                    Foreground = Res("AhInkMuteBrush"), FontStyle = Windows.UI.Text.FontStyle.Italic,
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                });
                return;
            }
            // Each row's change callback persists and re-renders, and its edit callback opens the
            // form pre-filled from that item.
            foreach (var type in State.CustomMediaTypes) rows.Children.Add(CustomMediaRow(type,
                () => { SaveCustomMediaTypes(); RenderRows(); },
                () => Edit(type)));
        }

        // Clears the form and re-renders the rows so that a just-saved add or edit becomes
        // visible.
        void CloseForm()
        {
            pendingId = null;
            formHost.Children.Clear();
            RenderRows();
        }

        // Add mode starts with width and height at 0, so Save does nothing until both are set
        // above zero; quantity starts at 1, with cut media and the first swatch colour.
        void OpenAdd() => OpenForm(null, "+ New media", T("Settings.customMediaNameDefault", ""), 0, 0, 1, "printAndCut", "#FF6F00");
        // Edit mode copies the item's values into the form, and SupportsCut maps to the
        // printAndCut or printOnly combo choice.
        void OpenEdit(CustomMediaTypeItem type) => OpenForm(type, T("Settings.editMedia", "Edit media"), type.Name, type.WidthInches, type.HeightInches, type.Quantity, type.SupportsCut ? "printAndCut" : "printOnly", type.BadgeColor);

        // The parameters double as the form's working state: the number fields and swatches write
        // back into width, height, quantity and color through captured closures, and Save reads
        // them from there. Name and media type are instead read from their controls when Save is
        // clicked.
        void OpenForm(CustomMediaTypeItem existing, string title, string name, double width, double height, int quantity, string media, string color)
        {
            // A null existing means add mode; otherwise the form edits that item.
            pendingId = existing?.Id;
            formHost.Children.Clear();

            var card = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
            var head = new Microsoft.UI.Xaml.Controls.TextBlock { Text = title, FontFamily = BodyFont(), FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("AhInkBrush") };
            card.Children.Add(head);

            var nameBox = new Microsoft.UI.Xaml.Controls.TextBox { Text = name, PlaceholderText = T("Settings.customMediaNamePlaceholder", "Custom media name"), Style = (Style)Application.Current.Resources["FieldTextBox"], FontSize = 12 };

            // Three equal columns: the width field, the separator label and the height field.
            var dims = new Microsoft.UI.Xaml.Controls.Grid();
            dims.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dims.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dims.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The width and height fields are bounded from 0.25 to 48 and are stored on the item
            // as inches.
            var w = DimensionNumField(() => width, v => width = v, 0.25, 48); Microsoft.UI.Xaml.Controls.Grid.SetColumn(w, 0); dims.Children.Add(w);
            var lab = new Microsoft.UI.Xaml.Controls.TextBlock { Text = T("Settings.customMediaWhereTo", "× for"), FontFamily = BodyFont(), FontSize = 10, Foreground = Res("AhInkMuteBrush"), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center }; Microsoft.UI.Xaml.Controls.Grid.SetColumn(lab, 1); dims.Children.Add(lab);
            var h = DimensionNumField(() => height, v => height = v, 0.25, 48); Microsoft.UI.Xaml.Controls.Grid.SetColumn(h, 2); dims.Children.Add(h);

            // Quantity stays in column 0 by default, and the media combo's wrapper is placed in
            // column 1.
            var bottom = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
            bottom.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var qty = new Microsoft.UI.Xaml.Controls.Border();
            // The field value is truncated to an int, within a range of 1 to 99.
            qty.Child = DimensionNumField(() => quantity, v => quantity = (int)v, 1, 99);
            var mediaCombo = new Microsoft.UI.Xaml.Controls.ComboBox();
            mediaCombo.Items.Add($"{T("Print.cut", "Cut")} {T("Settings.printOnly", "Print only")}");
            mediaCombo.Items.Add(T("Settings.printOnly", "Print only"));
            // Only printOnly selects index 1; any other value selects the cut item.
            mediaCombo.SelectedIndex = media == "printOnly" ? 1 : 0;
            bottom.Children.Add(qty);
            var mediaWrap = new Microsoft.UI.Xaml.Controls.Border(); Microsoft.UI.Xaml.Controls.Grid.SetColumn(mediaWrap, 1); mediaWrap.Child = mediaCombo;
            bottom.Children.Add(mediaWrap);

            var colorRow = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
            colorRow.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = T("Settings.customMediaColor", "Color"), FontFamily = BodyFont(), FontSize = 11, Foreground = Res("AhInkMuteBrush"), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center, Width = 60 });
            var swatchPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            // Each swatch is given its own hex and the colour current at build time, and tapping
            // one stores its hex into color for Save to use.
            foreach (var hex in new[] { "#FF6F00", "#2B6E9F", "#2E8B72", "#B85A8A", "#A8651E", "#7A4BA0", "#5C5A66", "#C0392B" })
            {
                var swatch = ColorSwatch(hex, color);
                swatch.Tapped += (_, _) => color = hex;
                swatchPanel.Children.Add(swatch);
            }
            colorRow.Children.Add(swatchPanel);
            card.Children.Add(colorRow);

            // The name field takes the left half and the sheet size takes the right half.
            var formRow = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
            formRow.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            formRow.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var nameField = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
            nameField.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = T("Settings.customMediaName", "Name"), FontFamily = BodyFont(), FontSize = 11, Foreground = Res("AhInkMuteBrush") });
            nameField.Children.Add(nameBox);
            var nameColumn = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
            nameColumn.Children.Add(nameField);
            var sizeField = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
            sizeField.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = T("Settings.customMediaSize", "Sheet size"), FontFamily = BodyFont(), FontSize = 11, Foreground = Res("AhInkMuteBrush") });
            sizeField.Children.Add(dims);
            formRow.Children.Add(nameColumn);
            var dimWrap = new Microsoft.UI.Xaml.Controls.Border(); Microsoft.UI.Xaml.Controls.Grid.SetColumn(dimWrap, 1); dimWrap.Child = sizeField;
            formRow.Children.Add(dimWrap);
            card.Children.Add(formRow);
            card.Children.Add(bottom);

            var actions = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
            var cancel = FenralinBtn(T("Common.cancel", "Cancel"), (_, _) => CloseForm());
            var save = FenralinBtn(existing == null ? T("Settings.saveAndUseMedia", "Save & Use") : T("Common.save", "Save"), (_, _) =>
            {
                // The name is trimmed, so a name made only of spaces counts as empty.
                var label = nameBox.Text.Trim();
                // A blank name or a non-positive size leaves the form open with nothing saved; for
                // example, a new item with a name but a height still at 0 does nothing.
                if (string.IsNullOrEmpty(label) || width <= 0 || height <= 0) return;
                // Any index other than 1 means cut support, including no selection.
                var supportsCut = mediaCombo.SelectedIndex != 1;
                // Edit mode changes the item in place; it is the same instance held in
                // State.CustomMediaTypes, so the list itself needs no change.
                if (existing != null)
                {
                    existing.Name = label; existing.WidthInches = width; existing.HeightInches = height; existing.BadgeColor = color;
                    // Quantity is floored at 1 in both the edit and add branches.
                    existing.Quantity = Math.Max(1, quantity);
                    existing.SupportsCut = supportsCut;
                }
                else
                {
                    var newType = new CustomMediaTypeItem { Name = label, WidthInches = width, HeightInches = height, BadgeColor = color, Quantity = Math.Max(1, quantity), SupportsCut = supportsCut };
                    State.CustomMediaTypes.Add(newType);
                }
                // Saving happens before CloseForm so that the re-rendered rows reflect the stored
                // data.
                SaveCustomMediaTypes();
                CloseForm();
            }, "FenralinButton");
            actions.Children.Add(cancel);
            actions.Children.Add(save);

            // The form card sits inside a padded, rounded border on the panel surface colour.
            formHost.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Padding = new Microsoft.UI.Xaml.Thickness(12),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                BorderBrush = Res("PanelSurfaceBrush"),
                Background = Res("PanelSurfaceBrush"),
                Child = card,
            });
            // The actions are added after the bordered card, so they sit below it and outside the
            // border.
            formHost.Children.Add(actions);
        }

        // Forwards to OpenEdit, and RenderRows's edit callbacks call it.
        void Edit(CustomMediaTypeItem type) => OpenEdit(type);

        // Rows are rendered once here at build time; after that, only the callbacks re-render
        // them.
        RenderRows();
        wrap.Children.Add(rows);
        // The Click handler is attached after creation and not passed to FenralinBtn, so OpenAdd can
        // refer to the local functions declared above.
        var addBtn = FenralinBtn(T("Settings.addMediaType", "Add Media Type"), null, "FenralinButton", "\uE00D");
        addBtn.Click += (_, _) => OpenAdd();
        wrap.Children.Add(addBtn);
        wrap.Children.Add(formHost);

        // A pending edit request, set before this page is built, opens the edit form for that item
        // as soon as the page appears.
        if (PendingEditCustomMediaId is { } editId)
        {
            pendingId = editId;
            // Cleared right away so a later rebuild of the page does not reopen the form.
            PendingEditCustomMediaId = null;
            var target = State.CustomMediaTypes.FirstOrDefault(type => type.Id == pendingId);
            // If no item with that id is found, no form opens and pendingId keeps the id until the
            // next form action replaces it.
            if (target != null)
                OpenEdit(target);
        }

        return wrap;
    }

    /// <summary>
    /// Builds one row: the name, the size in current display units, a cut or print-only badge, then
    /// edit and delete buttons, laid out in a star column followed by four auto columns.
    /// </summary>
    Microsoft.UI.Xaml.Controls.Border CustomMediaRow(CustomMediaTypeItem type, Action onChanged, Action onEdit)
    {
        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });

        var name = new Microsoft.UI.Xaml.Controls.TextBlock { Text = type.Name, FontFamily = BodyFont(), FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.Medium, Foreground = Res("AhInkBrush"), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(name, 0);
        // The size text is fixed at build time from the stored inches, so a units change needs a
        // re-render to update it.
        var size = new Microsoft.UI.Xaml.Controls.TextBlock { Text = UnitDisplay.DimensionsText(type.WidthInches, type.HeightInches, State.DisplayUnitsPreference), FontFamily = MonoFont(), FontSize = 11, Foreground = Res("AhInkMuteBrush"), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(size, 1);
        // The badge colour sets cut-capable media (magenta) apart from print-only media (muted
        // ink).
        var cap = CapsuleBadge(type.SupportsCut ? T("Settings.cutTab", "Cut") : T("Settings.printOnly", "Print only"),
            type.SupportsCut ? Res("AhMagentaBrush") : Res("AhInkMuteBrush"));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(cap, 2);

        var editBtn = new Microsoft.UI.Xaml.Controls.Button
        {
            Style = (Style)Application.Current.Resources["RowIconButtonStyle"],
            Content = new Microsoft.UI.Xaml.Controls.FontIcon { FontFamily = Icons.Font, Glyph = "\uE82D", FontSize = 12 },
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        };
        // The row does not open anything itself; editing is left to the caller's onEdit.
        editBtn.Click += (_, _) => onEdit();
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(editBtn, 3);

        var trashBtn = new Microsoft.UI.Xaml.Controls.Button { Style = (Style)Application.Current.Resources["RowIconButtonStyle"], Content = new Microsoft.UI.Xaml.Controls.FontIcon { FontFamily = Icons.Font, Glyph = "\uE667", FontSize = 12, Foreground = Res("AhRedBrush") }, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        // Delete removes the item from State, persists, and then calls onChanged, which in
        // CustomMediaList also saves and re-renders the rows so the deleted row disappears.
        trashBtn.Click += (_, _) => { State.CustomMediaTypes.Remove(type); SaveCustomMediaTypes(); onChanged(); };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(trashBtn, 4);

        grid.Children.Add(name);
        grid.Children.Add(size);
        grid.Children.Add(cap);
        grid.Children.Add(editBtn);
        grid.Children.Add(trashBtn);

        return new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(10, 6, 10, 6),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
            Background = Res("PanelSurfaceBrush"),
            Child = grid
        };
    }
}
