/*
 * Splits the selected raster sticker into one new sticker for each separate piece of its cut
 * lines. It also shows the confirmation dialogs for high knife pressure, die-cut mode and unsaved
 * changes, and imports files from a list of paths. Splitting decodes the image once, then for each
 * piece it crops a padded PNG and rebuilds that piece's cut layers in the crop's coordinates.
 * Every new sticker then goes into the library group that held the original. The knife-pressure
 * prompt keeps state between calls, so a "Nevermind" revert is repeated for update events that
 * arrive within half a second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Models;
using BriroLia.NativeCore;
using BriroLia.Views;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Stops a second knife-pressure dialog from stacking on one that is still waiting for an
    /// answer; it is set before the dialog shows and cleared in finally.
    /// </summary>
    private bool _knifeWarnDialogOpen;
    // Whether the last knife-pressure warning ended in "Nevermind" (the change was reverted).
    private bool _lastKnifeWarnReverted;

    /// <summary>
    /// Because the method is async void, the try turns any failure into a status message. It
    /// returns silently when nothing is selected, the file is SVG, or there are fewer than two
    /// pieces.
    /// </summary>
    private async void SplitToIndividualStickers()
    {
        var sticker = State.SelectedSticker;
        if (sticker == null || IsSvg(sticker.FilePath)) return;

        // The position of a layer in this list is the index that a piece's subpaths store in
        // Layer, which the layer loop below relies on.
        var visibleLayers = sticker.CutLayers.Where(l => l.Visible).ToList();
        var pieces = StickerSplitter.Pieces(visibleLayers.Select(l => l.Path).ToList());
        if (pieces.Count < 2) return;

        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(sticker.FilePath);
            using var stream = await file.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // The oriented size matches pixel data read with EXIF orientation applied, so the crop
            // coordinates line up with the image the user sees.
            int pixelWidth = (int)decoder.OrientedPixelWidth;
            int pixelHeight = (int)decoder.OrientedPixelHeight;
            var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            // The data is BGRA with 4 bytes per pixel, so the row stride passed to
            // WriteCroppedPngAsync is pixelWidth * 4.
            var data = pixels.DetachPixelData();

            // Padding in mm is 1 plus the largest cut margin among visible layers that apply one,
            // with a missing margin counting as 0; margins of 2 and none give 3 mm.
            double margin = 1 + visibleLayers.Max(l => l.AppliesCutMargin ? l.CutMarginMM ?? 0 : 0);
            // Converts the mm padding to pixels through the sticker's physical size, and Math.Max
            // keeps a zero size from dividing by zero; 3 mm on a 60 mm, 1200 px wide sticker gives
            // 60 px.
            double padX = margin / Math.Max(0.1, sticker.WidthMm) * pixelWidth;
            double padY = margin / Math.Max(0.1, sticker.HeightMm) * pixelHeight;

            // This is null when no library group holds the sticker, and the new stickers then use
            // the plain AddSticker call.
            var libraryGroup = State.LibraryGroups.FirstOrDefault(g => g.Stickers.Contains(sticker));
            var created = new List<StickerItem>();

            for (int index = 0; index < pieces.Count; index++)
            {
                var (x, y, w, h) = StickerSplitter.PixelCrop(pieces[index].Bounds, padX, padY, pixelWidth, pixelHeight);
                // The crop is stored as fractions of the full image; a 300 px crop of a 1200 px
                // width gives Width 0.25.
                var rect = new RectD((double)x / pixelWidth, (double)y / pixelHeight, (double)w / pixelWidth, (double)h / pixelHeight);

                // The same id names both the PNG file and the new sticker.
                Guid id = Guid.NewGuid();
                string processed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "Processed");
                Directory.CreateDirectory(processed);
                string path = Path.Combine(processed, $"{id:N}.png");

                await WriteCroppedPngAsync(data, pixelWidth * 4, x, y, w, h, path);

                var layers = new List<CutLayerDto>();
                // A layer with no subpaths in this piece is left out; each kept layer is a clone
                // with a new id.
                for (int li = 0; li < visibleLayers.Count; li++)
                {
                    var subpaths = pieces[index].Subpaths.Where(s => s.Layer == li).Select(s => s.Subpath).ToList();
                    if (subpaths.Count == 0) continue;
                    var layer = CloneCutLayer(visibleLayers[li]);
                    layer.Id = Guid.NewGuid();
                    // Shape kinds become plain path layers with Shape cleared, since the layer now
                    // holds only this piece's renormalized subpaths.
                    switch (layer.Kind)
                    {
                        case "rectangle":
                        case "ellipse":
                        case "shape":
                            layer.Kind = "path";
                            layer.Shape = null;
                            break;
                    }
                    layer.Path = StickerSplitter.Renormalize(subpaths, rect);
                    // These stored path forms are cleared so none still describes the original
                    // outline; NormalizeCutLayer then works from the new Path.
                    layer.PathData = null;
                    layer.SvgPathData = null;
                    layer.MergedOutlinePath = null;
                    NormalizeCutLayer(layer);
                    layers.Add(layer);
                }

                // Physical size scales by the crop fraction, so a 0.25-wide crop of an 80 mm
                // sticker is 20 mm wide. Names number the pieces from 1, and raster adjustments,
                // border and fill settings are copied from the original.
                var item = new StickerItem
                {
                    Id = id,
                    Name = $"{sticker.Name} {index + 1}",
                    FilePath = path,
                    Thumbnail = CreateImageSource(path),
                    WidthMm = sticker.WidthMm * rect.Width,
                    HeightMm = sticker.HeightMm * rect.Height,
                    PixelWidth = w,
                    PixelHeight = h,
                    SourceFileName = sticker.SourceFileName,
                    CropRasterToCutLine = sticker.CropRasterToCutLine,
                    RasterAdjustSaturation = sticker.RasterAdjustSaturation,
                    RasterAdjustBrightness = sticker.RasterAdjustBrightness,
                    RasterAdjustContrast = sticker.RasterAdjustContrast,
                    RasterAdjustHue = sticker.RasterAdjustHue,
                    BorderWidthMm = sticker.BorderWidthMm,
                    BorderColorHex = sticker.BorderColorHex,
                    BorderAlignment = sticker.BorderAlignment,
                    BorderBleed = sticker.BorderBleed,
                    BackgroundFillColorHex = sticker.BackgroundFillColorHex
                };
                item.CutLayers.AddRange(layers);
                // SvgPathData is set only after the layers are attached, because it is read from
                // them.
                item.SvgPathData = FirstVisibleCutPath(item);
                created.Add(item);
            }

            // Stickers are added only once every piece has been built, so a failure partway
            // through adds none of them, although PNGs already written stay on disk.
            foreach (var item in created)
            {
                if (libraryGroup != null)
                    State.AddSticker(item, libraryGroup.Name, libraryGroup.Role);
                else
                    State.AddSticker(item);
            }
            if (!State.IsTemplateSession)
                SaveAutoLibrary();

            State.JobStatus = L10n.Text("Inspector.splitStickerDone", "Added {count} stickers to the library", ("count", created.Count.ToString()));
        }
        catch (Exception ex)
        {
            // Errors from file access, decoding or writing are shown as the job status instead of
            // escaping the async void method.
            State.JobStatus = ex.Message;
        }
    }

    /// <summary>
    /// Calls revert when the user picks "Nevermind"; async void, so the caller does not wait for
    /// the answer.
    /// </summary>
    private async void ConfirmKnifePressureWarningAsync(Action revert, XamlRoot root)
    {
        // A call made while the dialog is open is ignored, with no confirmation and no revert.
        if (_knifeWarnDialogOpen) return;

        // After "Nevermind" reverts, swallow spurious update events briefly.
        if (DateTime.Now < _knifeWarnSuppressedUntil)
        {
            // Inside the window, an earlier revert is repeated so that a value applied again is
            // undone again; after OK, such events do nothing.
            if (_lastKnifeWarnReverted)
                revert();
            return;
        }

        if (AppPreferences.SuppressKnifePressureWarning)
            return;

        _knifeWarnDialogOpen = true;
        try
        {
            var check = new Microsoft.UI.Xaml.Controls.CheckBox
            {
                Content = T("Alert.doNotShowAgain", "Do not show this again")
            };

            var body = new StackPanel { Spacing = 14 };
            body.Children.Add(new TextBlock
            {
                Text = T(
                    "Alert.knifePressureWarningBody",
                    "Perf-cut and high pressure jobs can:\n\n•  Cut through media into the cutting strip\n•  Wear out the strip or blade faster\n•  Cause jams or hardware damage\n\nIncrease pressure in small steps and test before bulk jobs."),
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
            });
            body.Children.Add(check);

            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = root,
                Title = T("Alert.knifePressureWarningTitle", "High knife pressure can damage your printer"),
                Content = body,
                PrimaryButtonText = T("Common.ok", "OK"),
                SecondaryButtonText = T("Alert.moreInfo", "More info..."),
                CloseButtonText = T("Alert.nevermind", "Nevermind"),
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary
            };

            var result = await dialog.ShowAsync();
            // The checkbox is applied whichever button closes the dialog, including "Nevermind".
            if (check.IsChecked == true)
                AppPreferences.SuppressKnifePressureWarning = true;

            // "More info" opens a page but keeps the change, because only the None result reverts.
            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary)
                await Windows.System.Launcher.LaunchUriAsync(new Uri("http://vendor.example/support/#cut-settings"));

            // None comes from the close button and also from dismissing with Escape, so both
            // revert.
            _lastKnifeWarnReverted = result == Microsoft.UI.Xaml.Controls.ContentDialogResult.None;
            if (_lastKnifeWarnReverted)
                revert();
        }
        catch
        {
        }
        finally
        {
            // The half-second window starts after every outcome, including a failed dialog, so
            // events from the same change do not open it again.
            _knifeWarnSuppressedUntil = DateTime.Now.AddSeconds(0.5);
            _knifeWarnDialogOpen = false;
        }
    }

    private async Task<bool> AddFilesFromPathsAsync(IReadOnlyList<string> paths)
    {
        // The library's own import: supported files go to the Imported Files group.
        var group = T("Library.importedFiles", "Imported Files");
        var requests = new List<ImportRequest>();
        // Unsupported extensions are filtered out before any file is opened.
        foreach (var path in paths.Where(path => IsSupportedImport(Path.GetExtension(path))))
            requests.Add(new ImportRequest(await Windows.Storage.StorageFile.GetFileFromPathAsync(path), group, StickerGroupRole.ImportedFiles));
        var created = await ImportFilesAsync(requests);
        // A null entry means that import produced no sticker; the result is true if at least one
        // produced one.
        return created.Any(sticker => sticker is not null);
    }

    /// <summary>
    /// Returns true when closing, or replacing the document, may proceed: nothing unsaved, saved, or
    /// discarded. False means the user cancelled or the Save As was abandoned.
    /// </summary>
    private async Task<bool> ConfirmDiscardAsync()
    {
        // Either flag counts as unsaved work.
        if (!State.DocumentDirty && !State.DocumentModified) return true;

        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L10n.Text("Save.saveChangesTitle", "Save changes to {document}?", ("document", State.DocumentDisplayName)),
            Content = T("Alert.unsavedDocumentChanges", "Your changes will be lost if you don't save them."),
            PrimaryButtonText = T("Common.save", "Save"),
            SecondaryButtonText = T("Alert.dontSave", "Don't Save"),
            CloseButtonText = T("Common.cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // An existing session file is saved in place; without one, the Save As result decides,
            // and it is false if the user abandons it.
            if (_currentSessionFile != null)
            {
                await WriteSessionAsync(_currentSessionFile);
                State.MarkClean();
                return true;
            }
            return await SaveSessionAsAsync();
        }
        if (result == ContentDialogResult.Secondary)
        {
            // Marking the document clean stops later checks from prompting again.
            State.MarkClean();
            return true;
        }
        // Cancel or Escape keeps the document open.
        return false;
    }

    /// <summary>
    /// Each call runs exactly one of accept or revert; Cancel is the default button, so pressing
    /// Enter does not confirm.
    /// </summary>
    private static async void ConfirmDieCutWarningAsync(XamlRoot root, Action accept, Action revert)
    {
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = T("Alert.dieCutWarningTitle", "Die-cut is dangerous"),
            Content = new TextBlock
            {
                Text = T("Alert.dieCutWarningBody", "Die-cut cuts all the way through. Loose pieces can jam rollers or damage the printer unless your material is designed for it.\n\nDO NOT USE unless you are absolutely sure you know what you're doing."),
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = T("Alert.dieCutWarningConfirm", "I Understand"),
            CloseButtonText = T("Common.cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root
        };
        // Any result except the primary button, including Escape, reverts.
        var confirmed = await dialog.ShowAsync() == ContentDialogResult.Primary;
        if (confirmed) accept();
        else revert();
    }
}
