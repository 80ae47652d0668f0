/*
 * Implements the window's export commands: each one picks a destination, switches the sheet into
 * print rendering, writes a PNG, a PDF, debug artifacts or the job log, and reports the outcome
 * through State.JobStatus. The render-based exports wrap their work in try/finally so
 * SetPrintRenderMode(false) runs even when rendering or writing throws. The debug export chains
 * its outputs: the cut SVG feeds EncodeCutSvgToPlt, and both feed the toolpath SVG.
 * EnsureTracingAvailableAsync is a separate gate that reports whether tracing can run and warns
 * the user at most once per window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using BriroLia.NativeCore;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    // Whether the "tracing unavailable" dialog has been shown in this window.
    private bool _tracingWarningShown;

    /// <summary>
    /// Returns true only when Tracer reports tracing available; otherwise returns false, showing
    /// the explanatory dialog only on the first failing call in this window.
    /// </summary>
    private async Task<bool> EnsureTracingAvailableAsync()
    {
        if (Tracer.IsTracingAvailable())
        {
            return true;
        }

        if (_tracingWarningShown)
        {
            return false;
        }

        // The flag is set before the dialog is awaited, so a second call that arrives while the
        // dialog is open returns false instead of stacking another dialog.
        _tracingWarningShown = true;
        ContentDialog contentDialog = new ContentDialog();
        // A ContentDialog needs the window's XamlRoot to know where to display.
        contentDialog.XamlRoot = Content.XamlRoot;
        contentDialog.Title = T("Path.tracingUnavailableTitle", "Image tracing unavailable");
        // The {detail} placeholder receives Tracer.LastLoadError, or a localized note when that is
        // null.
        contentDialog.Content = L10n.Text("Path.tracingUnavailableMessage", "BriroLia couldn't load the image-tracing engine (OpenCV). This usually means the Microsoft Visual C++ Runtime is missing on this PC.\n\n{detail}\n\nInstall the x64 \"Visual C++ Redistributable\" from Microsoft, then restart BriroLia. You can still use Rectangle and Ellipse cut paths in the meantime.", ("detail", Tracer.LastLoadError ?? T("Path.tracingUnavailableNoDetail", "No native loader detail was reported.")));
        contentDialog.PrimaryButtonText = T("Path.getRuntime", "Get the Runtime");
        contentDialog.CloseButtonText = T("Common.ok", "OK");
        contentDialog.DefaultButton = ContentDialogButton.Close;

        if (await contentDialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Failures to launch the download link are swallowed, and the method still returns
            // false.
            try
            {
                await Launcher.LaunchUriAsync(new Uri("https://aka.ms/vs/17/release/vc_redist.x64.exe"));
            }
            catch
            {
            }
        }

        // Tracing is still unavailable for this call even if the user chose the download, so
        // callers get false either way.
        return false;
    }

    // The export menu items and the progress view's log button run the exports below.
    private void ExportPng_Click(object sender, RoutedEventArgs e) => ExportPng();
    private void ExportPdf_Click(object sender, RoutedEventArgs e) => ExportPdf();
    private void ExportDebug_Click(object sender, RoutedEventArgs e) => ExportDebugArtifacts();
    private void ExportProgressLog_Click(object sender, RoutedEventArgs e) => SaveJobLog();

    private async void ExportDebugArtifacts()
    {
        FolderPicker folderPicker = new FolderPicker();
        // Pickers in a desktop WinUI app must be bound to the window handle before they are shown.
        InitializeWithWindow.Initialize(folderPicker, WindowNative.GetWindowHandle(this));
        // A folder picker needs at least one filter entry; "*" accepts any file type.
        folderPicker.FileTypeFilter.Add("*");
        StorageFolder folder = await folderPicker.PickSingleFolderAsync();
        // A null folder means the user cancelled the picker, so nothing is written.
        if (folder == null)
        {
            return;
        }

        try
        {
            // Print mode stays on for every file written below, and the finally block turns it
            // off.
            SetPrintRenderMode(true);
            byte[] printJpeg = await RenderSheetJpegAsync(false);
            StorageFile printFile = await folder.CreateFileAsync("brirolia-print.jpg", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteBytesAsync(printFile, printJpeg);

            // Print-only jobs have no cut path, so only the JPEG is written for them.
            if (!State.PrintOnly)
            {
                string cutSvg = CutSvgBuilder.Build(State.Placements, SheetView.Width, SheetView.Height, State.CutMarginMm);
                StorageFile svgFile = await folder.CreateFileAsync("brirolia-cut.svg", CreationCollisionOption.ReplaceExisting);
                await AtomicFile.WriteAllTextAsync(svgFile, cutSvg);

                // A null or empty PLT result skips both the PLT file and the toolpath SVG that
                // depends on it.
                byte[] plt = EncodeCutSvgToPlt(cutSvg, null);
                if (plt != null && plt.Length > 0)
                {
                    StorageFile pltFile = await folder.CreateFileAsync("brirolia-cut.plt", CreationCollisionOption.ReplaceExisting);
                    await FileIO.WriteBytesAsync(pltFile, plt);

                    // Pressure and speed are rounded with Math.Round's default to-even rule, so
                    // 17.5 becomes 18 but 16.5 becomes 16.
                    var (cutPressure, cutSpeed) = State.ResolvedCutPressure;
                    string toolpathSvg = DebugToolpathSvg.Build(cutSvg, plt, (int)Math.Round(cutPressure), (int)Math.Round(cutSpeed));
                    StorageFile toolpathFile = await folder.CreateFileAsync("brirolia-toolpath.svg", CreationCollisionOption.ReplaceExisting);
                    await AtomicFile.WriteAllTextAsync(toolpathFile, toolpathSvg);
                }
            }

            // The status message names only the folder, not the individual files.
            State.JobStatus = L10n.Text("Export.exportedDebugArtifacts", "Exported debug artifacts to {folder}.", ("folder", folder.Name));
        }
        finally
        {
            SetPrintRenderMode(false);
        }
    }

    private async void ExportPdf()
    {
        FileSavePicker fileSavePicker = new FileSavePicker();
        InitializeWithWindow.Initialize(fileSavePicker, WindowNative.GetWindowHandle(this));
        fileSavePicker.FileTypeChoices.Add(T("Export.pdfDocument", "PDF Document"), new List<string> { ".pdf" });
        fileSavePicker.SuggestedFileName = T("Export.sheetDefaultName", "BriroLia Sheet");
        StorageFile file = await fileSavePicker.PickSaveFileAsync();
        if (file == null)
        {
            return;
        }

        try
        {
            SetPrintRenderMode(true);
            byte[] jpeg = await RenderSheetJpegAsync(true);
            // Converts the sheet size from DIPs to PDF points at 72 per inch, so a width of 8.5 ×
            // DipPerInch DIPs becomes 612 pt.
            double pageWidthPt = SheetView.Width / DipPerInch * 72.0;
            double pageHeightPt = SheetView.Height / DipPerInch * 72.0;
            byte[] bytes = BuildSingleImagePdf(jpeg, pageWidthPt, pageHeightPt);
            await FileIO.WriteBytesAsync(file, bytes);
            State.JobStatus = L10n.Text("Export.exportedFile", "Exported {file}.", ("file", file.Name));
        }
        finally
        {
            SetPrintRenderMode(false);
        }
    }

    private async void ExportPng()
    {
        FileSavePicker fileSavePicker = new FileSavePicker();
        InitializeWithWindow.Initialize(fileSavePicker, WindowNative.GetWindowHandle(this));
        fileSavePicker.FileTypeChoices.Add(T("Export.pngImage", "PNG Image"), new List<string> { ".png" });
        fileSavePicker.SuggestedFileName = T("Export.sheetDefaultName", "BriroLia Sheet");
        StorageFile file = await fileSavePicker.PickSaveFileAsync();
        if (file == null)
        {
            return;
        }

        try
        {
            SetPrintRenderMode(true);
            // The PNG is rendered and written straight into the picked file rather than built from
            // the JPEG path used by the other exports.
            await ExportSheetPngHighResolutionAsync(file);
            State.JobStatus = L10n.Text("Export.exportedFile", "Exported {file}.", ("file", file.Name));
        }
        finally
        {
            SetPrintRenderMode(false);
        }
    }

    private async void SaveJobLog()
    {
        string logText = State.JobLogText;
        // An empty or whitespace log returns early, so no picker is shown.
        if (string.IsNullOrWhiteSpace(logText))
        {
            return;
        }

        FileSavePicker fileSavePicker = new FileSavePicker();
        InitializeWithWindow.Initialize(fileSavePicker, WindowNative.GetWindowHandle(this));
        fileSavePicker.FileTypeChoices.Add(T("Export.logFile", "Log File"), new List<string> { ".log" });
        // The suggested name uses year, month, day, then 24-hour time down to seconds, so saved
        // logs sort chronologically.
        fileSavePicker.SuggestedFileName = $"brirolia-print-{DateTime.Now:yyyyMMdd-HHmmss}";
        StorageFile file = await fileSavePicker.PickSaveFileAsync();
        // Cancelling the picker writes nothing.
        if (file != null)
        {
            await AtomicFile.WriteAllTextAsync(file, logText);
        }
    }
}
