/*
 * Builds pieces of the main window's settings pages in code: a form that creates or edits a custom
 * media type, and a card that edits cut pressures for each printer and media. Both are assembled
 * from the same helpers: LabeledField and LabeledInline place a caption beside a control, and
 * PressureRow makes one slider row whose value is read and written through the getter and setter
 * it is given. The media form keeps its two pressures in local variables until Save writes the
 * entry to State.CustomMediaTypes and persists it. The pressure card writes straight to
 * State.PrinterPressureStore on every slider move and rebuilds its rows whenever the printer or
 * media choice changes.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using BriroLia.Device;
using BriroLia.Models;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace BriroLia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a card for adding a media type when existing is null, or for editing it
        /// otherwise. onSaved runs only after the entry has been stored and saved without an
        /// exception. onCancel is wired straight to the Cancel button. Nothing is written to State
        /// until Save is pressed.
        /// </summary>
        private Border BuildAddMediaForm(CustomMediaTypeItem? existing, Action onSaved, Action onCancel)
        {
            var stack = new StackPanel { Spacing = 10 };
            stack.Children.Add(new TextBlock
            {
                Text = existing == null ? T("Settings.newCustomMediaType", "New Custom Media Type") : T("Settings.editCustomMediaType", "Edit Custom Media Type"),
                FontFamily = BodyFont(),
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Res("AhInkBrush")
            });

            var nameBox = new TextBox { PlaceholderText = T("Settings.myMedia", "My Media"), Text = existing?.Name ?? "", MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
            var sizeCombo = new ComboBox { MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Left };
            sizeCombo.Items.Add(UnitDisplay.DimensionsText(4, 6, State.DisplayUnitsPreference));
            sizeCombo.Items.Add(UnitDisplay.DimensionsText(4, 7, State.DisplayUnitsPreference));
            // An existing 4×6 entry selects the first item. A new entry, or an existing entry of
            // any other size, selects the second item (4×7).
            sizeCombo.SelectedIndex = (existing != null && existing.WidthInches == 4 && existing.HeightInches == 6) ? 0 : 1;

            var cutWarning = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 2, 0, 2)
            };
            cutWarning.Children.Add(new FontIcon { FontFamily = Icons.Font, Glyph = "\uF519", FontSize = 12, Foreground = Res("AhTangerineBrush"), VerticalAlignment = VerticalAlignment.Center });
            cutWarning.Children.Add(new TextBlock
            {
                Text = T("CustomMedia.printCutFourBySixWarning", "Print+cut on 4x6 is not currently working - cut jobs require 4x7 media."),
                FontFamily = BodyFont(),
                FontSize = 12,
                Foreground = Res("AhInkMuteBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });

            // The toggle's own callback does nothing. The Toggled handler below keeps the warning
            // in step, and Save reads IsOn directly.
            var supportsCut = GreenToggle(existing?.SupportsCut ?? true, _ => { });
            supportsCut.HorizontalAlignment = HorizontalAlignment.Left;

            sizeCombo.SelectionChanged += (_, _) => UpdateCustomCutWarning(sizeCombo, supportsCut, cutWarning, MediaSizeWarningService.DefaultThresholdInches);
            supportsCut.Toggled += (_, _) => UpdateCustomCutWarning(sizeCombo, supportsCut, cutWarning, MediaSizeWarningService.DefaultThresholdInches);
            // Sets the warning's starting visibility, because neither handler fires until the user
            // changes something. For a new entry (index 1, cut on) it stays collapsed.
            UpdateCustomCutWarning(sizeCombo, supportsCut, cutWarning, MediaSizeWarningService.DefaultThresholdInches);

            // The form edits absolute pressures, while the entry stores offsets from the model's
            // base values. For example, if the base were 40 and the saved modifier 5, the slider
            // would start at 45.
            double kiss = PressureModel.BaseKissPressure + (existing?.KissPressureModifier ?? 0);
            double perf = PressureModel.BasePerfPressure + (existing?.PerfPressureModifier ?? 0);

            var pressureHost = new StackPanel { Spacing = 8 };
            static string MediaPressurePrefix(double w, double h)
            {
                var isSmall = (w == 4 && h == 6) || (w == 6 && h == 4);
                return isSmall
                    ? T("CutPressure.cutForceRowPrefix", "Cut force · 4×6 jobs")
                    : T("CutPressure.cutForceRowPrefix", "Cut force · other jobs");
            }
            // Rebuilds both pressure rows so that their caption follows the chosen size. The rows
            // read and write the kiss and perf locals through closures, so values already set
            // survive a size change.
            void RebuildPressure()
            {
                // The selected item's text is split at 'x'. If nothing is selected, or a part does
                // not parse as a number, the width falls back to 4 and the height to 7.
                var parts = ((string)sizeCombo.SelectedItem ?? "4x7").Split('x');
                var w = parts.Length > 0 ? parts[0] : "4";
                var h = parts.Length > 1 ? parts[1] : "7";
                var prefix = MediaPressurePrefix(double.TryParse(w, out var wn) ? wn : 4, double.TryParse(h, out var hn) ? hn : 7);
                pressureHost.Children.Clear();
                pressureHost.Children.Add(PressureRow(T("Settings.kissCut", "Kiss cut"), () => kiss, v => kiss = v, Res("AhHighlightBrush"), prefix, warnOnChange: true));
                pressureHost.Children.Add(PressureRow(T("Settings.perfCut", "Perforation"), () => perf, v => perf = v, Res("AhTangerineBrush"), prefix, warnOnChange: true));
            }
            sizeCombo.SelectionChanged += (_, _) => RebuildPressure();
            RebuildPressure();

            // Reset restores the base pressures, which means zero modifiers. The rows are then
            // rebuilt because the sliders do not watch kiss and perf.
            var resetBtn = FenralinBtn(T("Common.resetToDefaults", "Reset to defaults"), (_, _) => { kiss = PressureModel.BaseKissPressure; perf = PressureModel.BasePerfPressure; RebuildPressure(); }, style: "FenralinButton", icon: "\uE0C5");
            resetBtn.HorizontalAlignment = HorizontalAlignment.Left;

            stack.Children.Add(LabeledField(T("Inspector.name", "Name"), nameBox));
            stack.Children.Add(LabeledField(T("Settings.size", "Size"), sizeCombo));
            stack.Children.Add(LabeledField(T("Settings.supportsCut", "Supports cut"), supportsCut));
            stack.Children.Add(cutWarning);
            stack.Children.Add(pressureHost);
            stack.Children.Add(resetBtn);

            var foot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            var cancelBtn = FenralinBtn(T("Common.cancel", "Cancel"), (_, _) => onCancel(), style: "FenralinButton");
            var saveBtn = FenralinBtn(T("Common.save", "Save"), style: "FenralinButtonMagentaProminent");
            // Save is enabled only while the name has a non-blank character. The name itself is
            // stored untrimmed.
            saveBtn.IsEnabled = nameBox.Text.Trim().Length > 0;
            nameBox.TextChanged += (_, _) => saveBtn.IsEnabled = nameBox.Text.Trim().Length > 0;
            saveBtn.Click += (_, _) =>
            {
                var parts = ((string)sizeCombo.SelectedItem ?? "4x7").Split('x');
                // Split always returns at least one part, so parts[0] exists. A missing height
                // part falls back to 7.
                var width = double.TryParse(parts[0], out var w) ? w : 4;
                var height = double.TryParse(parts.Length > 1 ? parts[1] : "7", out var h) ? h : 7;

                try
                {
                    // An edit keeps the original Id so that ReplaceCustomMediaType can find the
                    // stored entry. A new entry is appended without setting an Id here.
                    if (existing != null)
                        ReplaceCustomMediaType(new CustomMediaTypeItem
                        {
                            Id = existing.Id,
                            Name = nameBox.Text,
                            WidthInches = width,
                            HeightInches = height,
                            SupportsCut = supportsCut.IsOn,
                            KissPressureModifier = kiss - PressureModel.BaseKissPressure,
                            PerfPressureModifier = perf - PressureModel.BasePerfPressure
                        });
                    else
                        State.CustomMediaTypes.Add(new CustomMediaTypeItem
                        {
                            Name = nameBox.Text,
                            WidthInches = width,
                            HeightInches = height,
                            SupportsCut = supportsCut.IsOn,
                            KissPressureModifier = kiss - PressureModel.BaseKissPressure,
                            PerfPressureModifier = perf - PressureModel.BasePerfPressure
                        });

                    // This is reached only if the add or replace succeeded, so onSaved never runs
                    // after a failure.
                    SaveCustomMediaTypes();
                    onSaved();
                }
                catch (Exception ex)
                {
                    // The error text is appended under the form, and the form stays open. Each
                    // failed save adds another line.
                    stack.Children.Add(new TextBlock
                    {
                        Text = ex.Message,
                        FontFamily = BodyFont(),
                        FontSize = 11,
                        Foreground = Res("AhMagentaBrush"),
                        TextWrapping = TextWrapping.Wrap
                    });
                }
            };
            foot.Children.Add(cancelBtn);
            foot.Children.Add(saveBtn);
            stack.Children.Add(foot);

            return GlassCard(stack, 10, 14);
        }

        /// <summary>
        /// Lays a caption in a fixed 120-pixel column with the control filling the rest. The
        /// control sits in its own Grid so that it is centred vertically whatever its own
        /// alignment.
        /// </summary>
        private FrameworkElement LabeledField(string label, UIElement control)
        {
            var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var name = new TextBlock
            {
                Text = label,
                FontFamily = BodyFont(),
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                Foreground = Res("AhInkBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, 0);

            var host = new Grid { VerticalAlignment = VerticalAlignment.Center };
            host.Children.Add(control);
            Grid.SetColumn(host, 1);

            grid.Children.Add(name);
            grid.Children.Add(host);
            return grid;
        }

        /// <summary>
        /// Builds a row with the label and caption, a 1–100 slider, and the value as a whole
        /// number. get supplies the starting value once. set receives every accepted change, and is
        /// called with 100 when the row snaps to the maximum.
        /// </summary>
        private FrameworkElement PressureRow(string label, Func<double> get, Action<double> set, Brush tint, string prefix, bool warnOnChange = false)
        {
            var grid = new Grid { ColumnSpacing = 14, Padding = new Thickness(0, 6, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
            name.Children.Add(new TextBlock { Text = label, FontFamily = BodyFont(), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Medium, Foreground = Res("AhInkBrush") });
            var sub = new TextBlock { FontFamily = BodyFont(), FontSize = 11, Foreground = Res("AhInkMuteBrush") };
            // The caption is always the given prefix, and the value passed in does not change it.
            Action<double> updateSub = v =>
            {
                sub.Text = prefix;
            };
            updateSub(get());
            name.Children.Add(sub);
            Grid.SetColumn(name, 0);

            var slider = new Slider { Minimum = 1, Maximum = 100, Value = get(), StepFrequency = 1, Foreground = tint, MinHeight = 22, VerticalAlignment = VerticalAlignment.Center };

            // Keep the row's tint on the track fill while the slider is hovered or pressed.
            slider.Resources["SliderTrackValueFillPointerOver"] = tint;
            slider.Resources["SliderTrackValueFillPressed"] = tint;
            Grid.SetColumn(slider, 1);

            var val = new TextBlock { Text = get().ToString("0", System.Globalization.CultureInfo.InvariantCulture), FontFamily = MonoFont(), FontSize = 12, Foreground = Res("AhInkBrush"), Width = 32, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(val, 2);

            // burstStart holds the value from the last change seen within the 700 ms window.
            // reverting stops the handler from reacting to its own programmatic writes to the
            // slider.
            double? burstStart = null;
            bool reverting = false;
            DispatcherTimer? warnTimer = null;
            if (warnOnChange)
            {
                warnTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                // Fires 700 ms after the last change. By then burstStart usually equals the
                // slider's value, so the check fails and burstStart is cleared, and the next
                // change then starts a fresh window.
                warnTimer.Tick += (_, _) =>
                {
                    warnTimer!.Stop();
                    // Same rule as in ValueChanged: a rise of at least 50 above the recorded
                    // value, still below 100, is raised to 100.
                    if (burstStart is { } start && slider.Value - start >= 50 && slider.Value < 100)
                    {
                        reverting = true;
                        slider.Value = 100;
                        reverting = false;
                        set(100);
                    }
                    else
                    {
                        burstStart = null;
                    }
                };
            }

            slider.ValueChanged += (_, _) =>
            {
                // Ignores the change raised by the snap to 100 below, so that it is neither stored
                // twice nor recorded as a new burst start.
                if (reverting) return;
                var v = slider.Value;
                val.Text = v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                if (warnOnChange)
                {
                    // A jump of 50 or more from a value recorded less than 700 ms earlier snaps
                    // the row to the maximum. For example, 30 then 85 gives 55, so the slider
                    // jumps to 100 and set(100) is called. The first change after a quiet period
                    // has no burstStart and is never snapped.
                    if (burstStart is { } start && v - start >= 50 && v < 100)
                    {
                        reverting = true;
                        slider.Value = 100;
                        reverting = false;
                        val.Text = "100";
                        set(100);
                        return;
                    }
                    // Records this value as the new reference and restarts the 700 ms window.
                    burstStart = v;
                    warnTimer!.Stop();
                    warnTimer.Start();
                }
                set(v);
                updateSub(v);
            };

            grid.Children.Add(name);
            grid.Children.Add(slider);
            grid.Children.Add(val);
            return grid;
        }

        /// <summary>Puts the edited entry in place of the saved one with the same Id.</summary>
        private void ReplaceCustomMediaType(CustomMediaTypeItem edited)
        {
            // ToList copies the collection so that FindIndex can be used. The list keeps the same
            // order, so the index is valid for assigning back into State.CustomMediaTypes.
            var index = State.CustomMediaTypes.ToList().FindIndex(item => item.Id == edited.Id);
            // This exception is caught by the Save handler, which shows its message in the form.
            if (index < 0) throw new InvalidOperationException(T("Settings.customMediaMissing", "This custom media type no longer exists."));
            State.CustomMediaTypes[index] = edited;
        }

        /// <summary>
        /// Shows the warning while the media can cut and is shorter than the threshold (4×6 is;
        /// 4×7 is not). The size list is fixed: 4×6 first, 4×7 second.
        /// </summary>
        private static void UpdateCustomCutWarning(ComboBox sizeCombo, ToggleSwitch supportsCut, StackPanel warning, double thresholdInches)
        {
            // The height comes from the item's position, not its text: index 0 is 6 inches, and
            // any other index, including none selected, is 7.
            double heightInches = sizeCombo.SelectedIndex == 0 ? 6 : 7;
            warning.Visibility = supportsCut.IsOn && heightInches < thresholdInches ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Cut jobs need media at least this tall (4×7 in).</summary>
        private static class MediaSizeWarningService
        {
            /// <summary>
            /// With 7, only the 4×6 choice (height 6) is below the threshold and can raise the
            /// warning.
            /// </summary>
            internal const double DefaultThresholdInches = 7;
        }

        /// <summary>Captions of the pressure rows.</summary>
        private static class PressurePresetCatalog
        {
            /// <summary>The media the pressure card edits when no other media is chosen: the 4×7 cut sheet.</summary>
            internal const string CanonicalPrefix = "4×7";

            /// <summary>"Cut force · 4×7 jobs", naming the printer when one is chosen.</summary>
            internal static string PressurePrefix(string? printerId, string mediaKey) => printerId is null
                ? L10n.Text("CutPressure.cutForceMediaPrefix", "Cut force · {media} jobs", ("media", mediaKey))
                : L10n.Text("CutPressure.cutForcePrinterMediaPrefix", "Cut force · {media} jobs on this printer", ("media", mediaKey));
        }

        /// <summary>
        /// Places a muted caption and its control side by side, for use in a horizontal header.
        /// </summary>
        private StackPanel LabeledInline(string label, UIElement control)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = label,
                FontFamily = BodyFont(),
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                Foreground = Res("AhInkMuteBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(control);
            return panel;
        }

        /// <summary>
        /// Returns the card together with its rebuild action, so the caller can refresh the rows
        /// after the store changes elsewhere. With showsPrinterPicker false, every read, write and
        /// reset uses a null printer id.
        /// </summary>
        private (FrameworkElement Element, Action Refresh) PrinterOffsetPressureCard(bool showsPrinterPicker)
        {
            var host = new StackPanel { Spacing = 8 };

            // No items are set here. When nothing is selected, the rows use the canonical key.
            var mediaCombo = new ComboBox { MinWidth = 200, DisplayMemberPath = "Key" };
            ComboBox? printerCombo = null;
            var resetBtn = FenralinBtn(T("Common.resetToDefaults", "Reset to defaults"), style: "FenralinButton", icon: "\uE0C5");
            var rowsHost = new StackPanel { Spacing = 8 };

            void RefreshRowsForCurrentSelection()
            {
                // printerCombo is assigned further down. This is only safe because the first call,
                // at the end of this method, happens after the combo exists.
                var printerId = showsPrinterPicker ? (printerCombo?.SelectedItem as DiscoveredDevice)?.Id : null;
                var mediaKey = (string?)mediaCombo.SelectedItem ?? PressurePresetCatalog.CanonicalPrefix;
                var prefix = PressurePresetCatalog.PressurePrefix(showsPrinterPicker ? printerId : null, mediaKey);
                // Values are captured once per rebuild. Each slider writes both pressures and
                // reads the other one from the store at write time; the rows are rebuilt whenever
                // the selection changes.
                var values = State.PrinterPressureStore.GetValues(printerId, mediaKey);
                // canonical is read once per rebuild and passed to every write for this printer.
                var canonical = State.PrinterPressureStore.CanonicalTarget(printerId);

                // Both rows are recreated so that their captions and starting values match the new
                // printer and media.
                rowsHost.Children.Clear();
                rowsHost.Children.Add(PressureRow(
                    T("Settings.kissCut", "Kiss cut"),
                    () => values.kissCutPressure,
                    v => State.PrinterPressureStore.SetValues(printerId, mediaKey, v, State.PrinterPressureStore.GetValues(printerId, mediaKey).perfPressure, canonical),
                    Res("AhHighlightBrush"),
                    prefix,
                    warnOnChange: false));
                rowsHost.Children.Add(PressureRow(
                    T("Settings.perfCut", "Perforation"),
                    () => values.perfPressure,
                    v => State.PrinterPressureStore.SetValues(printerId, mediaKey, State.PrinterPressureStore.GetValues(printerId, mediaKey).kissCutPressure, v, canonical),
                    Res("AhTangerineBrush"),
                    prefix,
                    warnOnChange: false));
            }

            mediaCombo.SelectionChanged += (_, _) => RefreshRowsForCurrentSelection();

            resetBtn.Click += (_, _) =>
            {
                // Without a printer picker, reset clears every stored pressure.
                if (!showsPrinterPicker)
                {
                    State.PrinterPressureStore.ResetEverythingToDefaults();
                    RefreshRowsForCurrentSelection();
                    return;
                }
                // With a picker, only the selected printer is reset. If none is selected, the id
                // passed is null.
                var printerId = (printerCombo?.SelectedItem as DiscoveredDevice)?.Id;
                State.PrinterPressureStore.ResetPrinterToDefaults(printerId);
                RefreshRowsForCurrentSelection();
            };

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20, VerticalAlignment = VerticalAlignment.Center };
            if (showsPrinterPicker)
            {
                printerCombo = new ComboBox { MinWidth = 200, DisplayMemberPath = "Name" };
                // The device list is copied once, when the card is built, so devices found later
                // do not appear until the card is rebuilt.
                var devices = deviceManager.GetDiscoveredDevices().ToList();
                printerCombo.ItemsSource = devices;
                var target = ResolveDiagnosticsTarget();
                // FindIndex gives -1 when the target is not in the list, which leaves no printer
                // selected. The selection is set before SelectionChanged is attached, so it does
                // not trigger a rebuild; the call near the end of the method does that.
                printerCombo.SelectedIndex = target is null ? -1 : devices.FindIndex(d => d.Id == target.Id);
                printerCombo.SelectionChanged += (_, _) => RefreshRowsForCurrentSelection();
                header.Children.Add(LabeledInline(T("Settings.printer", "Printer"), printerCombo));
            }
            header.Children.Add(LabeledInline(T("Settings.printerPressureMediaLabel", "Media"), mediaCombo));
            header.Children.Add(resetBtn);

            host.Children.Add(header);
            if (showsPrinterPicker)
            {
                    host.Children.Add(new TextBlock
                    {
                        Text = T("Settings.cutPressurePrinterNote", "Pressure is per-printer, choose which one to adjust."),
                        FontFamily = BodyFont(),
                        FontSize = 10,
                        Foreground = Res("AhInkMuteBrush"),
                        Opacity = 0.7,
                        TextWrapping = TextWrapping.Wrap,
                    });
                }

            host.Children.Add(rowsHost);
            // Builds the first rows now that the printer selection is in place.
            RefreshRowsForCurrentSelection();
            return (host, RefreshRowsForCurrentSelection);
        }
    }
}
