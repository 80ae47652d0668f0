/*
 * Turns the current sheet into a queued print job, and provides dialogs for resizing a cut layer
 * and editing a text value, plus a renderer that turns path data into a PNG mask.
 * CaptureAndQueuePrintJob runs in a fixed order: guards and license, then print target, then job
 * creation and optional progress UI, then cut validation, then JPEG and SVG/PLT capture, then
 * saving. The `_capturingPrintJob` flag and the print render mode are shared state, and both are
 * reset in a finally block. The edit dialogs return null or false only when the user cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Numerics;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Svg;
using Path = System.IO.Path;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using BriroLia.Controls;
using BriroLia.Models;
using BriroLia.NativeCore;
using BriroLia.Views;
using PreferenceSettings = BriroLia.AppPreferences;
using BriroLia.Device;
using DependencyProperty = Microsoft.UI.Xaml.DependencyProperty;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using ScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;
using ContentDialogResult = Microsoft.UI.Xaml.Controls.ContentDialogResult;
using ToggleSwitch = Microsoft.UI.Xaml.Controls.ToggleSwitch;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using Setter = Microsoft.UI.Xaml.Setter;
using DataPackage = Windows.ApplicationModel.DataTransfer.DataPackage;
using DataPackageOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation;
using DragStartingEventArgs = Microsoft.UI.Xaml.DragStartingEventArgs;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Colors = Microsoft.UI.Colors;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    // Set while a print job's sheet is being captured; a second print request is ignored meanwhile.
    private bool _capturingPrintJob;

    private async void CaptureAndQueuePrintJob(PrintQueueItem? job)
    {
        if (_capturingPrintJob)
        {
            return;
        }

        // The license status is refreshed before it is checked, so a license change since the last
        // refresh decides whether printing is allowed.
        State.RefreshLicenseStatus();
        if (!State.HasPrintablePlacements)
        {
            return;
        }
        if (!State.LicenseAllowsPrinting)
        {
            CmdShowLicense();
            return;
        }

        // If no target is available, the device picker is shown once and selection is retried.
        // Closing the picker without choosing a device silently abandons the request.
        var printer = SelectPrintTargetForNextJob();
        if (printer is null)
        {
            var picker = new DevicePickerDialog(deviceManager, dispatcher)
            {
                XamlRoot = Content.XamlRoot
            };
            await picker.ShowAsync();
            printer = SelectPrintTargetForNextJob();
            if (printer is null)
            {
                return;
            }
        }

        // The busy flag is raised only once a target exists, just before the job is created. Every
        // later exit passes through the finally block that clears it.
        _capturingPrintJob = true;
        var queued = State.BeginPrintJob(printer);
        SetPreferredPrintTarget(printer);
        // When progress-on-print is enabled, the new job is shown immediately with Cancel enabled,
        // Print Another hidden and the stale mini preview dropped.
        if (PreferenceSettings.OpenProgressOnPrint)
        {
            State.ShowPrintJob(queued);
            _miniSheetPreview = null;
            CancelJobButton.Visibility = Visibility.Visible;
            CancelJobButton.IsEnabled = true;
            PrintAnotherButton.Visibility = Visibility.Collapsed;
            ProgressCloseButton.Content = T("Common.close", "Close");
            ProgressCloseButton.IsEnabled = true;
        }
        try
        {
            // Print-only jobs carry no cut outline, so cut validation is skipped.
            if (!State.PrintOnly)
            {
                // Validation runs against the live sheet size and the cut and safety margins. A
                // non-null error string aborts the job through the catch block below.
                var cutBoundsError = CutSvgBuilder.ValidateCutBounds(
                    State.Placements,
                    SheetView.Width,
                    SheetView.Height,
                    State.CutMarginMm,
                    State.SafetyMarginMm);
                if (cutBoundsError is not null)
                {
                    throw new JobException(cutBoundsError);
                }
            }

            SetPrintRenderMode(true);
            // Yielding once returns control to the dispatcher, so the print render mode can take
            // effect before the sheet is rendered.
            await Task.Yield();
            var jpeg = await RenderSheetJpegAsync(false);
            // Print-only jobs get no SVG, so the PLT below is also null and the payload holds only
            // the JPEG.
            var svg = State.PrintOnly ? null : CutSvgBuilder.Build(
                State.Placements,
                SheetView.Width,
                SheetView.Height,
                State.CutMarginMm);
            // Each message the PLT encoder reports is appended to the job's firmware log as its
            // own line.
            byte[]? plt = svg is null
                ? null
                : EncodeCutSvgToPlt(svg, s => queued.FirmwareLog = AppendFirmwareLog(queued.FirmwareLog, s));
            queued.SetPayload(jpeg, plt);
            // Existing debug settings are kept. Otherwise the size is converted from DIPs to
            // millimetres; for example, if DipPerInch is 96 and MmPerInch is 25.4, a 960-DIP width
            // records 254 mm.
            queued.DebugSettingsJson ??= JsonSerializer.Serialize(new
            {
                width_mm = SheetView.Width / DipPerInch * MmPerInch,
                height_mm = SheetView.Height / DipPerInch * MmPerInch,
                media_index = State.MediaIndex
            });
            queued.DebugCutSvg = svg;
            queued.DebugKissPressure = (int)Math.Round(State.ResolvedCutPressure.Kiss);
            queued.DebugPerfPressure = (int)Math.Round(State.ResolvedCutPressure.Perf);
            // The job record is saved and the next queued job on this printer is started before
            // the payload is written to the store. The thumbnail notification follows the payload
            // save.
            State.SavePrintJob(queued);
            BriroLia.NativeCore.Core.TryRecordPrint();
            StartNextPrintJob(printer.Id);
            await PrintQueueStore.SavePayloadAsync(queued);
            queued.NotifyThumbnailChanged();
            // The mini preview is reloaded only if this job is the one currently displayed. Its
            // task is not awaited.
            if (State.VisiblePrintJob?.Id == queued.Id)
            {
                _ = LoadMiniSheetPreview(queued);
            }
        }
        catch (Exception ex)
        {
            Diag($"[print-capture] {ex}");
            // Any failure in validation, rendering, encoding or saving marks the job finished with
            // status "Error" and a localized message. It then refreshes the job view if visible
            // and schedules the finished job's removal.
            State.FinishPrintJob(queued, "Error", LocalizedPrintError(ex));
            if (State.VisiblePrintJob?.Id == queued.Id)
            {
                CmdShowPrintJob(queued);
            }
            ScheduleAutoRemoveFinishedJob(queued);
        }
        finally
        {
            // The render mode is restored and the busy flag cleared on success and failure alike.
            SetPrintRenderMode(false);
            _capturingPrintJob = false;
        }
    }

    /// <summary>
    /// Returns false only when the dialog is cancelled. A path that cannot be parsed or bounded, or
    /// a sticker with a non-positive size, returns true without showing anything. Path bounds are
    /// fractions of the sticker size, scaled by the placement's size when one is selected.
    /// </summary>
    private async Task<bool> EditLayerSizeAsync(CutLayerDto layer, StickerItem sticker)
    {
        if (ParseCutPath(layer.Path) is not { } editablePath ||
            NormalizedPathBounds(editablePath) is not { } oldBounds)
        {
            return true;
        }
        var selected = State.SelectedPlacement;
        double stickerWidthMm = selected?.WidthMm ?? sticker.WidthMm;
        double stickerHeightMm = selected?.HeightMm ?? sticker.HeightMm;
        if (stickerWidthMm <= 0 || stickerHeightMm <= 0)
        {
            return true;
        }

        // In automatic mode the resolved unit is used. Otherwise the unit is chosen by passing the
        // sticker width in inches to TransformUnit with the user's preference.
        var unit = State.DisplayUnitsPreference == DisplayUnits.Automatic
            ? State.ResolvedDimensionUnit
            : UnitDisplay.TransformUnit(stickerWidthMm / MmPerInch, State.DisplayUnitsPreference);
        double unitMmFactor = unit == DimensionUnit.Millimeters ? 1.0 : MmPerInch;
        // Spin steps are 1 mm or 0.05 in, and the large change is five steps.
        double small = unit == DimensionUnit.Millimeters ? 1.0 : 0.05;
        // Displayed values round half away from zero to 0.1 mm (one decimal) or to 0.05 in (two
        // decimals).
        var formatter = new Windows.Globalization.NumberFormatting.DecimalFormatter
        {
            IntegerDigits = 1,
            FractionDigits = unit == DimensionUnit.Millimeters ? 1 : 2,
            NumberRounder = new Windows.Globalization.NumberFormatting.IncrementNumberRounder
            {
                Increment = unit == DimensionUnit.Millimeters ? 0.1 : 0.05,
                RoundingAlgorithm = Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfAwayFromZero
            }
        };

        // Displayed size is the fraction times the sticker size, divided by the unit factor. For
        // example, bounds width 0.5 on a 40 mm sticker shows 20.0 mm, or about 0.79 in. The value
        // is floored at 0.05.
        var width = new NumberBox
        {
            Value = Math.Max(0.05, oldBounds.Width * stickerWidthMm / unitMmFactor),
            Minimum = 0.05,
            SmallChange = small,
            LargeChange = small * 5,
            NumberFormatter = formatter,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var height = new NumberBox
        {
            Value = Math.Max(0.05, oldBounds.Height * stickerHeightMm / unitMmFactor),
            Minimum = 0.05,
            SmallChange = small,
            LargeChange = small * 5,
            NumberFormatter = formatter,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowSpacing = 8;
        grid.ColumnSpacing = 12;
        AddSizePromptRow(grid, 0, $"{T("Inspector.layerSizeWidth", "Width")} ({UnitDisplay.Suffix(unit)})", width);
        AddSizePromptRow(grid, 1, $"{T("Inspector.layerSizeHeight", "Height")} ({UnitDisplay.Suffix(unit)})", height);

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = T("Inspector.layerSizeTitle", "Set Layer Size"),
            Content = grid,
            PrimaryButtonText = T("Common.ok", "OK"),
            CloseButtonText = T("Common.cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return false;
        }

        // A cleared box (NaN) keeps the old fraction. Otherwise the value converts back, for
        // example 30 mm on a 40 mm sticker gives 0.75.
        double newWidth = double.IsNaN(width.Value) ? oldBounds.Width : Math.Max(0.05, width.Value) * unitMmFactor / stickerWidthMm;
        double newHeight = double.IsNaN(height.Value) ? oldBounds.Height : Math.Max(0.05, height.Value) * unitMmFactor / stickerHeightMm;
        // The resized bounds stay centred on the old midpoint, so the layer grows or shrinks
        // symmetrically.
        var target = new NormalizedBounds(
            oldBounds.MidX - newWidth / 2.0,
            oldBounds.MidY - newHeight / 2.0,
            newWidth,
            newHeight);
        // The path is transformed in place and then serialized both as JSON and as SVG path data.
        // The same SVG string is written to both SVG fields.
        TransformCutPath(editablePath, oldBounds, target);
        layer.Path = CutPathToJson(editablePath);
        var svgPath = EditableCutPathToSvg(editablePath);
        layer.PathData = svgPath;
        layer.SvgPathData = svgPath;
        return true;
    }

    /// <summary>The job's encoder log with one more entry on its own line.</summary>
    private static string AppendFirmwareLog(string? log, string entry) =>
        string.IsNullOrEmpty(log) ? entry : log + Environment.NewLine + entry;

    /// <summary>
    /// Opens with the whole current text selected. Returns the edited text on Save and null on
    /// Cancel or dismissal.
    /// </summary>
    private async Task<string?> PromptTextValueAsync(string title, string currentValue)
    {
        var textBox = new TextBox
        {
            Text = currentValue,
            SelectionStart = 0,
            SelectionLength = currentValue.Length
        };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = title,
            Content = textBox,
            PrimaryButtonText = T("Common.save", "Save"),
            CloseButtonText = T("Common.cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? textBox.Text : null;
    }

    /// <summary>
    /// Draws every subpath as a filled white shape on a transparent background sized to the frame.
    /// Returns PNG bytes, or null after logging if building, rendering or encoding fails.
    /// </summary>
    private async Task<byte[]?> RenderUnionFramePngAsync(IReadOnlyList<string> pathData, UnionFrame frame)
    {
        try
        {
            XNamespace svgNamespace = "http://www.w3.org/2000/svg";
            var svg = new XDocument(new XElement(svgNamespace + "svg",
                new XAttribute("viewBox", frame.ViewBox),
                new XAttribute("width", "100%"),
                new XAttribute("height", "100%"),
                new XAttribute("preserveAspectRatio", "none"),
                pathData.SelectMany(SplitSvgSubpaths).Select(path => new XElement(svgNamespace + "path",
                    new XAttribute("d", path),
                    new XAttribute("fill", "white"),
                    new XAttribute("stroke", "white"),
                    // A hair of stroke thickens each piece along its own
                    // outline.
                    new XAttribute("stroke-width", "0.003"),
                    new XAttribute("stroke-linejoin", "round"),
                    new XAttribute("stroke-linecap", "round")))));
            // preserveAspectRatio none stretches the viewBox to the exact pixel size, even when
            // their proportions differ.
            var device = CanvasDevice.GetSharedDevice();
            using var canvasSvg = CanvasSvgDocument.LoadFromXml(device, svg.ToString(SaveOptions.DisableFormatting));
            // At 96 DPI one DIP equals one pixel, so the target and the DrawSvg size match the
            // frame's pixel dimensions.
            using var target = new CanvasRenderTarget(device, frame.PixelWidth, frame.PixelHeight, 96);
            using (var drawing = target.CreateDrawingSession())
            {
                drawing.Clear(Colors.Transparent);
                drawing.DrawSvg(canvasSvg, new Size(frame.PixelWidth, frame.PixelHeight));
            }
            using var output = new InMemoryRandomAccessStream();
            await target.SaveAsync(output, CanvasBitmapFileFormat.Png);
            // The encoded stream is rewound before copying, otherwise the copy would start at its
            // end and read nothing.
            output.Seek(0);
            using var stream = new MemoryStream();
            await output.AsStreamForRead().CopyToAsync(stream);
            return stream.ToArray();
        }
        catch (Exception ex)
        {
            Diag($"[union-paths] {ex}");
            return null;
        }
    }
}
