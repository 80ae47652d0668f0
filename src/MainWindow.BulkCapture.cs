/*
 * Turns a saved session into print output by loading it into the live window state for a moment,
 * rendering the sheet, and then restoring what was there before. It also encodes a cut SVG into
 * plotter bytes through the native core. At startup it loads the library and then opens any paths
 * given on the command line, which may be plain paths, file URIs or brirolia links. It also
 * removes the document-assets library group and saves sessions. Saving renders a preview, builds a
 * SessionDto from AppState and writes the JSON through AtomicFile. During bulk capture, State,
 * SheetView and _printStickerOverride hold the captured document until the finally block puts back
 * the earlier values.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using BriroLia.Models;
using BriroLia.Device;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Text.Json;
using System.Xml.XPath;
using Windows.Foundation;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Writes each sticker's base64 image into a new bulk-&lt;guid&gt; folder under the session
    /// assets path and rebuilds PlacementItems from the saved placements. It swaps them and the
    /// sheet settings into State, renders, and returns the JPEG, the cut SVG (null when
    /// print-only), the settings, the media index, the print-only flag and the number of visible
    /// placements. It throws InvalidDataException for a sticker without image data or when no
    /// placement resolves, and JobException when cut bounds fail.
    /// </summary>
    private async Task<BulkCapturedDocument> CaptureBulkPrintDocumentAsync(string name, SessionDto dto)
    {
        var tempDir = Path.Combine(SessionAssetsPath(), $"bulk-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);
        var assetPaths = new Dictionary<Guid, string>();
        foreach (var asset in dto.Stickers)
        {
            // One sticker without image data aborts the whole document, even if no placement uses
            // that sticker.
            if (string.IsNullOrWhiteSpace(asset.ImageData))
                throw new InvalidDataException(L10n.Text("BulkPrint.missingEmbeddedImage", "{file} is missing embedded image data.", ("file", name)));
            // The file name is the asset id in N format plus the extension from AssetExtension, so
            // two stickers in the same folder never share a file.
            var ext = AssetExtension(asset.ImageFileExtension);
            var assetPath = Path.Combine(tempDir, $"{asset.Id:N}{ext}");
            await File.WriteAllBytesAsync(assetPath, Convert.FromBase64String(asset.ImageData));
            assetPaths[asset.Id] = assetPath;
            NormalizeCutLayers(asset.CutLayers);
        }
        var placements = new List<PlacementItem>();
        foreach (var saved in dto.Placements)
        {
            var asset = dto.Stickers.FirstOrDefault(item => item.Id == saved.StickerID);
            // A placement whose sticker id matches no asset is skipped silently instead of failing
            // the document.
            if (asset == null || !assetPaths.TryGetValue(saved.StickerID, out var assetPath))
                continue;
            // Saved sizes are in DIPs and are turned into millimetres here; BuildSessionDto
            // converts back with MmToDip. A RasterScale of zero or less becomes 1, and
            // RasterScaleY falls back to that resolved value. For example, RasterScale 1.5 with
            // RasterScaleY 0 gives 1.5 and 1.5, and both at 0 give 1 and 1.
            var placement = new PlacementItem
            {
                Id = saved.Id,
                StickerId = saved.StickerID,
                Name = asset.Name,
                FilePath = assetPath,
                X = saved.PositionX,
                Y = saved.PositionY,
                WidthMm = DisplayMetrics.DipToMm(saved.SizeWidth),
                HeightMm = DisplayMetrics.DipToMm(saved.SizeHeight),
                RotationDegrees = saved.RotationDegrees,
                Quantity = saved.Quantity,
                Visible = saved.Visible,
                PerfCut = saved.PerfCut,
                PeelTabEnabled = saved.PeelTab?.Enabled == true,
                PeelTabLayerId = saved.PeelTabLayerID,
                PeelTab = saved.PeelTab,
                SvgPathData = asset.SvgPathData,
                MergeSingleOutline = asset.MergeSingleOutline,
                MergedOutlinePath = asset.MergedOutlinePath,
                UnifiedOutline = asset.UnifiedOutline,
                UnifiedOutlinePath = asset.UnifiedOutlinePath,
                CropRasterToCutLine = asset.CropRasterToCutLine,
                RasterScale = saved.RasterScale <= 0 ? 1 : saved.RasterScale,
                RasterScaleY = saved.RasterScaleY <= 0 ? (saved.RasterScale <= 0 ? 1 : saved.RasterScale) : saved.RasterScaleY,
                RasterStretch = saved.RasterStretch,
                RasterOffsetX = saved.RasterOffsetX,
                RasterOffsetY = saved.RasterOffsetY,
                RasterRotationDegrees = saved.RasterRotationDegrees
            };
            // Layers are appended to the placement's own CutLayers list rather than assigned.
            placement.CutLayers.AddRange(asset.CutLayers);
            placements.Add(placement);
        }
        // Reached when there were no saved placements or when none of them matched a sticker with
        // written image data.
        if (placements.Count == 0)
            throw new InvalidDataException(T("BulkPrint.noPlacements", "The document has no printable placements."));

        // Missing settings or background become default DTOs, so the reads below need no null
        // checks.
        var settings = dto.Settings ?? new SheetSettingsDto();
        var background = settings.Background ?? new SheetBackgroundDto();
        string? embeddedBackground = null;
        // An embedded background image wins over the override path. The override is used only if
        // that file exists at capture time; otherwise there is no background image.
        if (!string.IsNullOrWhiteSpace(background.ImageData))
        {
            var ext = AssetExtension(background.ImageFileExtension);
            embeddedBackground = Path.Combine(tempDir, "background" + ext);
            await File.WriteAllBytesAsync(embeddedBackground, Convert.FromBase64String(background.ImageData));
        }
        else if (!string.IsNullOrWhiteSpace(settings.BackgroundOverridePath) && File.Exists(settings.BackgroundOverridePath))
        {
            embeddedBackground = settings.BackgroundOverridePath;
        }

        // Snapshot of every State value the try block overwrites, plus the sheet size and the
        // dirty and modified flags. The finally block restores exactly these, so the user's open
        // document comes back whether capture succeeds or throws.
        var savedPlacements = State.Placements.ToList();
        var savedCutMargin = State.CutMarginMm;
        var savedStickerGap = State.StickerGapMm;
        var savedSafetyMargin = State.SafetyMarginMm;
        var savedPerfEnabled = State.PerfCutEnabled;
        var savedPerfDash = State.PerfDashLengthMm;
        var savedPerfGap = State.PerfDashSpacingMm;
        var savedOvercut = State.OvercutExteriorCorners;
        var savedOvercutExtension = State.OvercutExtensionMm;
        var savedTopDown = State.PreferTopDownPerfCutting;
        var savedPrintOnly = State.PrintOnly;
        var savedMediaIndex = State.MediaIndex;
        var savedCustomId = State.CustomMediaTypeId;
        var savedCustomWidth = State.CustomWidthInches;
        var savedCustomHeight = State.CustomHeightInches;
        var savedCustomSupportsCut = State.CustomSupportsCut;
        var savedBackgroundPath = State.SheetBackgroundImagePath;
        var savedBackgroundFallback = State.BackgroundBakedFallbackPath;
        var savedUsesGlobalBackground = State.BackgroundUsesGlobalDefault;
        var savedBackgroundColor = State.SheetBackgroundColor;
        var savedWidth = SheetView.Width;
        var savedHeight = SheetView.Height;
        var wasDirty = State.DocumentDirty;
        var wasModified = State.DocumentModified;

        try
        {
            // The captured placements replace the live ones; the original list was copied with
            // ToList above, so clearing does not lose it.
            State.Placements.Clear();
            foreach (var placement in placements) State.Placements.Add(placement);
            State.CutMarginMm = settings.CutMarginMM;
            State.StickerGapMm = settings.StickerGapMM;
            State.SafetyMarginMm = settings.SafetyMarginMM;
            // With no PerfCut settings, perforation is off and falls back to an 8 mm dash and 0.05
            // mm spacing.
            State.PerfCutEnabled = settings.PerfCut?.Enabled ?? false;
            State.PerfDashLengthMm = settings.PerfCut?.DashLengthMM ?? 8;
            State.PerfDashSpacingMm = settings.PerfCut?.DashSpacingMM ?? 0.05;
            State.OvercutExteriorCorners = settings.OvercutExteriorCorners;
            State.OvercutExtensionMm = settings.OvercutExtensionMM;
            State.PreferTopDownPerfCutting = settings.PreferTopDownPerfCutting;
            State.CustomMediaTypeId = settings.CustomMediaTypeID;
            State.CustomWidthInches = settings.CustomWidthInches;
            State.CustomHeightInches = settings.CustomHeightInches;
            State.CustomSupportsCut = settings.CustomSupportsCut;
            // Print-only is forced for media index 1, and for index 2 when the custom media cannot
            // cut. For example, PrintOnly false with index 2 and CustomSupportsCut false still
            // yields PrintOnly true.
            State.MediaIndex = MediaIndex(settings);
            State.PrintOnly = settings.PrintOnly || State.MediaIndex == 1 || (State.MediaIndex == 2 && !settings.CustomSupportsCut);
            // A top-level hex colour takes precedence over the background DTO's colour.
            State.SheetBackgroundColor = settings.BackgroundColorHex ?? background.Color;
            // With the global default on, the embedded image goes to the baked fallback path and
            // the sheet image path is null; otherwise it is the other way round.
            State.BackgroundUsesGlobalDefault = settings.BackgroundUsesGlobalDefault == true;
            State.SheetBackgroundImagePath = State.BackgroundUsesGlobalDefault ? null : embeddedBackground;
            State.BackgroundBakedFallbackPath = State.BackgroundUsesGlobalDefault ? embeddedBackground : null;
            // Custom media uses the saved inches, raised to at least 1, so a 0.5 × 8 custom sheet
            // becomes 1 × 8 in. Index 1 is 4 × 6 in, and any other index is 4 × 7 in. Both are
            // then scaled by DipPerInch.
            double widthIn = State.MediaIndex == 2 ? Math.Max(1, settings.CustomWidthInches) : 4;
            double heightIn = State.MediaIndex switch { 1 => 6, 2 => Math.Max(1, settings.CustomHeightInches), _ => 7 };
            SheetView.Width = widthIn * DipPerInch;
            SheetView.Height = heightIn * DipPerInch;
            // Bounds are checked only when the job will cut. A failure throws, and the finally
            // block still restores the state.
            if (!State.PrintOnly)
            {
                var boundsError = CutSvgBuilder.ValidateCutBounds(State.Placements, SheetView.Width, SheetView.Height, State.CutMarginMm, State.SafetyMarginMm);
                if (boundsError != null) throw new JobException(boundsError);
            }
            // Maps each sticker whose image was written to a StickerItem built from the document's
            // own border, fill and raster adjustments, with border width clamped to 0–10 mm. It is
            // set only for this render and cleared first in finally.
            _printStickerOverride = dto.Stickers.Where(asset => assetPaths.ContainsKey(asset.Id))
                .ToDictionary(asset => asset.Id, asset => new StickerItem
                {
                    Id = asset.Id,
                    Name = asset.Name,
                    FilePath = assetPaths[asset.Id],
                    BorderWidthMm = Math.Clamp(asset.BorderWidthMm, 0, 10.0),
                    BorderColorHex = asset.BorderColorHex,
                    BorderAlignment = asset.BorderAlignment,
                    BorderBleed = asset.BorderBleed,
                    BackgroundFillColorHex = asset.BackgroundFillColorHex,
                    RasterAdjustSaturation = asset.RasterAdjustSaturation,
                    RasterAdjustBrightness = asset.RasterAdjustBrightness,
                    RasterAdjustContrast = asset.RasterAdjustContrast,
                    RasterAdjustHue = asset.RasterAdjustHue
                });
            // Print render mode is switched on, then the method yields once to the dispatcher
            // before rendering so queued work can run.
            SetPrintRenderMode(true);
            await Task.Yield();
            // The JPEG is drawn without cut lines; the cut paths travel separately as SVG.
            var jpg = await RenderSheetJpegAsync(drawCutPaths: false);
            var cutSvg = State.PrintOnly ? null : CutSvgBuilder.Build(State.Placements, SheetView.Width, SheetView.Height, State.CutMarginMm);
            // The document is named by the file name without its extension, and only visible
            // placements are counted.
            return new BulkCapturedDocument(
                Path.GetFileNameWithoutExtension(name),
                jpg,
                cutSvg,
                settings,
                State.MediaIndex,
                State.PrintOnly,
                State.Placements.Count(placement => placement.Visible));
        }
        finally
        {
            // The print override and render mode are undone before the state values, mirroring the
            // order in which they were set.
            _printStickerOverride = null;
            SetPrintRenderMode(false);
            State.Placements.Clear();
            foreach (var placement in savedPlacements) State.Placements.Add(placement);
            State.CutMarginMm = savedCutMargin;
            State.StickerGapMm = savedStickerGap;
            State.SafetyMarginMm = savedSafetyMargin;
            State.PerfCutEnabled = savedPerfEnabled;
            State.PerfDashLengthMm = savedPerfDash;
            State.PerfDashSpacingMm = savedPerfGap;
            State.OvercutExteriorCorners = savedOvercut;
            State.OvercutExtensionMm = savedOvercutExtension;
            State.PreferTopDownPerfCutting = savedTopDown;
            State.PrintOnly = savedPrintOnly;
            State.MediaIndex = savedMediaIndex;
            State.CustomMediaTypeId = savedCustomId;
            State.CustomWidthInches = savedCustomWidth;
            State.CustomHeightInches = savedCustomHeight;
            State.CustomSupportsCut = savedCustomSupportsCut;
            State.SheetBackgroundImagePath = savedBackgroundPath;
            State.BackgroundBakedFallbackPath = savedBackgroundFallback;
            State.BackgroundUsesGlobalDefault = savedUsesGlobalBackground;
            State.SheetBackgroundColor = savedBackgroundColor;
            SheetView.Width = savedWidth;
            SheetView.Height = savedHeight;
            // MarkClean followed by a conditional MarkDirty puts the dirty flag back to its value
            // before capture, whatever the setters above did to it. DocumentModified is assigned
            // directly.
            State.MarkClean();
            if (wasDirty) State.MarkDirty();
            State.DocumentModified = wasModified;
            // Redraws the restored document so the sheet no longer shows the captured one.
            RenderPlacements();
            // Deleting the temp folder is best effort, and every exception is ignored. A
            // background taken from the override path lies outside this folder and is left alone.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Builds the encoder settings JSON from the knife pressure resolved for the target and custom
    /// media, the printer profile's vertical gap multiplier, and the document's perf and overcut
    /// settings. It passes the SVG to the native encoder as base64 of its UTF-8 bytes and returns
    /// the decoded bytes. When captureSettings is given, it receives the sheet size in millimetres,
    /// the margin and the same settings.
    /// </summary>
    private byte[] EncodeBulkCutSvgToPlt(string svg, SheetSettingsDto settings, PrintTarget target, Action<string>? captureSettings = null)
    {
        // Custom media is looked up only when an id is saved; an id with no match leaves it null.
        CustomMediaTypeItem? customMedia = settings.CustomMediaTypeID is { } mediaId
            ? State.CustomMediaTypes.FirstOrDefault(media => media.Id == mediaId)
            : null;
        var pressure = AppPreferences.ResolvedPressure(target.Id, customMedia);
        var vgm = AppPreferences.GetPrinterProfile(target.Id).VerticalGapMultiplier;
        var perfCut = settings.PerfCut ?? new PerfCutSettingsDto();
        // The keys are the ones PltEncoderCore reads.
        var settingsJson = JsonSerializer.Serialize(new
        {
            knifePressure = (int)Math.Round(pressure.Kiss),
            perfKnifePressure = (int)Math.Round(pressure.Perf),
            perfDashMM = perfCut.DashLengthMM,
            perfGapMM = perfCut.DashSpacingMM,
            normalizePerfCutDirection = settings.PreferTopDownPerfCutting,
            overcutExteriorCorners = settings.OvercutExteriorCorners,
            overcutExtensionMM = settings.OvercutExtensionMM,
            kissCutExtensionMM = AppPreferences.DefaultKissCutExtensionMm,
            verticalGapMultiplier = vgm,
        });
        // Math.Round uses banker's rounding, so a pressure of 12.5 becomes 12 and 13.5 becomes 14.
        if (captureSettings != null)
        {
            // Width and height come from BulkSheetSizePt, divided by DipPerInch and multiplied by
            // MmPerInch, so a 4-inch sheet reports 4 × MmPerInch millimetres. The settings are
            // parsed back to a JsonElement so they nest as an object rather than an escaped
            // string.
            captureSettings(JsonSerializer.Serialize(new
            {
                widthMM = BulkSheetSizePt(settings).Width / DipPerInch * MmPerInch,
                heightMM = BulkSheetSizePt(settings).Height / DipPerInch * MmPerInch,
                sheetMarginMM = settings.CutMarginMM,
                svgSettings = JsonSerializer.Deserialize<JsonElement>(settingsJson),
            }));
        }
        var encoded = NativeCore.Core.TryEncodePlt(Convert.ToBase64String(Encoding.UTF8.GetBytes(svg)), settingsJson);
        // A null, empty or whitespace result counts as an encoding failure.
        if (string.IsNullOrWhiteSpace(encoded))
            throw new JobException(T("Path.encodeCutPathFailed", "Could not encode the cut path for this job."));
        // The result is read as base64. If it is not valid base64, the raw string's ASCII bytes
        // are returned instead.
        try { return Convert.FromBase64String(encoded); } catch { return Encoding.ASCII.GetBytes(encoded); }
    }

    /// <summary>
    /// Because the method is async void, every step catches and logs its own exception through
    /// Diag. The library loads first, then each path opens in order, and one failing path does not
    /// stop the rest.
    /// </summary>
    public async void BeginStartupLoad(IReadOnlyList<string> openPaths)
    {
        try { await LoadInitialLibraryAsync(preserveDocument: false); }
        catch (Exception ex) { Diag($"[startup-lib] {ex}"); }
        foreach (var path in openPaths)
        {
            try { await ActivateFromCommandLineAsync(path); }
            catch (Exception ex) { Diag($"[startup-open] {ex}"); }
        }
    }

    private static string ResolveActivationPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        value = value.Trim().Trim('"');
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            if (uri.IsFile) return uri.LocalPath;
            if (uri.Scheme.Equals("brirolia", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Splitting with a limit of 2 keeps any further '=' inside the value.
                    var parts = pair.Split('=', 2);
                    if (parts.Length == 2 && parts[0].Equals("path", StringComparison.OrdinalIgnoreCase))
                    {
                        return Uri.UnescapeDataString(parts[1]);
                    }
                }
            }
        }
        return value;
    }

    /// <summary>
    /// Removes the first document-assets group and its stickers from the library, then raises both
    /// notifications. ToList snapshots the group's stickers, since removing a sticker also takes it
    /// out of its groups.
    /// </summary>
    private void RemoveDocumentAssets()
    {
        var group = State.LibraryGroups.FirstOrDefault(g => g.Role == StickerGroupRole.DocumentAssets);
        if (group == null) return;
        foreach (var sticker in group.Stickers.ToList())
            State.Stickers.Remove(sticker); // leaves every group it was in
        State.LibraryGroups.Remove(group);
        State.NotifyLibraryCountsChanged();
        State.NotifyLibraryChanged();
    }

    /// <summary>
    /// True if the sticker belongs to any document-assets group, not only the first.
    /// </summary>
    private bool IsDocumentAssetSticker(StickerItem sticker)
        => State.LibraryGroups.Any(g => g.Role == StickerGroupRole.DocumentAssets && g.Stickers.Contains(sticker));

    /// <summary>
    /// With a current file, the session is written and marked clean only after the write completes;
    /// with none, this falls through to Save As.
    /// </summary>
    private async void SaveSession_Click(object sender, RoutedEventArgs e)
    {
        if (_currentSessionFile != null)
        {
            await WriteSessionAsync(_currentSessionFile);
            State.MarkClean();
        }
        else
        {
            await SaveSessionAsAsync();
        }
    }

    /// <summary>
    /// The returned task is discarded, so the click handler does not await it.
    /// </summary>
    private void SaveAsSession_Click(object sender, RoutedEventArgs e) => _ = SaveSessionAsAsync();

    /// <summary>
    /// Lists only recent paths that still exist, labelled by file name without extension, so two
    /// files with the same name look alike. With none, a disabled placeholder is shown. Each entry
    /// opens through the same route as a command-line path, and Clear empties the preference and
    /// rebuilds the menu.
    /// </summary>
    private void RebuildRecentMenu()
    {
        if (OpenRecentMenu == null) return;
        OpenRecentMenu.Items.Clear();
        var entries = AppPreferences.RecentDocuments.Where(File.Exists).ToList();
        if (entries.Count == 0)
        {
            OpenRecentMenu.Items.Add(new MenuFlyoutItem { Text = T("AppMenu.noRecentDocuments", "No Recent Documents"), IsEnabled = false });
            return;
        }
        foreach (var path in entries)
        {
            var captured = path;
            var item = new MenuFlyoutItem { Text = Path.GetFileNameWithoutExtension(path) };
            item.Click += async (_, _) => await ActivateFromCommandLineAsync(captured);
            OpenRecentMenu.Items.Add(item);
        }
        OpenRecentMenu.Items.Add(new MenuFlyoutSeparator());
        var clear = new MenuFlyoutItem { Text = T("AppMenu.clearMenu", "Clear Menu") };
        clear.Click += (_, _) => { AppPreferences.ClearRecentDocuments(); RebuildRecentMenu(); };
        OpenRecentMenu.Items.Add(clear);
    }

    /// <summary>
    /// Building the DTO renders a preview first, and the JSON is written through AtomicFile using
    /// JsonOptions.
    /// </summary>
    private async Task WriteSessionAsync(StorageFile file)
    {
        var dto = await BuildSessionDtoAsync();
        await AtomicFile.WriteAllTextAsync(file, JsonSerializer.Serialize(dto, JsonOptions()));
    }

    private async Task<SessionDto> BuildSessionDtoAsync()
    {
        var previewPng = await RenderSheetPreviewAsync();
        return BuildSessionDto(State, previewPng, SaveBackground());
    }

    /// <summary>
    /// Reads only the AppState passed in and never saves as a template. It saves only stickers that
    /// at least one placement references. Media type is custom for index 2; otherwise it is
    /// printOnly or printAndCut according to the flag. Sizes go from millimetres back to DIPs.
    /// </summary>
    internal static SessionDto BuildSessionDto(
        AppState State,
        string previewPngData,
        SheetBackgroundDto background)
    {
        // Set of the sticker ids used by placements, which filters the Stickers list below.
        var placedIds = State.Placements.Select(p => p.StickerId).ToHashSet();
        return new SessionDto
        {
            DocumentId = State.DocumentId,
            PreviewPngData = previewPngData,
            IsTemplate = false,
            LayoutLocked = !State.IsTemplateSession && State.LayoutLocked, // templates always seed unlocked
            Settings = new SheetSettingsDto
            {
                CutMarginMM = State.CutMarginMm,
                StickerGapMM = State.StickerGapMm,
                SafetyMarginMM = State.SafetyMarginMm,
                PackMaxStickerSizeMM = State.PackMaxStickerSizeMm,
                PackAllowsRotation = State.PackAllowsRotation,
                OvercutExteriorCorners = State.OvercutExteriorCorners,
                OvercutExtensionMM = State.OvercutExtensionMm,
                PreferTopDownPerfCutting = State.PreferTopDownPerfCutting,
                PerfCut = new PerfCutSettingsDto
                {
                    Enabled = State.PerfCutEnabled,
                    DashLengthMM = State.PerfDashLengthMm,
                    DashSpacingMM = State.PerfDashSpacingMm
                },
                PrintOnly = State.PrintOnly,
                MediaType = State.MediaIndex == 2 ? "custom" : (State.PrintOnly ? "printOnly" : "printAndCut"),
                CustomMediaTypeID = State.CustomMediaTypeId,
                CustomWidthInches = State.CustomWidthInches,
                CustomHeightInches = State.CustomHeightInches,
                CustomSupportsCut = State.CustomSupportsCut,
                Background = background,
                BackgroundOverridePath = State.SheetBackgroundImagePath,
                BackgroundUsesGlobalDefault = State.BackgroundUsesGlobalDefault,
                BackgroundColorHex = State.SheetBackgroundColor,
                CanvasLandscape = State.CanvasLandscape,
            },
            Placements = State.Placements.Select(p =>
            {
                // Peel tab: emit the polygon + linked-layer id only while enabled,
                // so disabling it reads back as None (layer_id == None contract).
                var dto = new PlacementDto
                {
                    Id = p.Id,
                    StickerID = p.StickerId,
                    PositionX = p.X,
                    PositionY = p.Y,
                    SizeWidth = DisplayMetrics.MmToDip(p.WidthMm),
                    SizeHeight = DisplayMetrics.MmToDip(p.HeightMm),
                    RotationDegrees = p.RotationDegrees,
                    Quantity = p.Quantity,
                    Visible = p.Visible,
                    PerfCut = p.PerfCut,
                    PeelTab = p.PeelTabEnabled ? (p.PeelTab ?? new PeelTabDto { Enabled = true }) : null,
                    PeelTabLayerID = p.PeelTabEnabled ? p.PeelTabLayerId : null
                };
                // Raster values are copied exactly as stored. The zero-or-less fallback happens
                // only when a document is captured, in CaptureBulkPrintDocumentAsync.
                dto.RasterScale = p.RasterScale;
                dto.RasterScaleY = p.RasterScaleY;
                dto.RasterStretch = p.RasterStretch;
                dto.RasterOffsetX = p.RasterOffsetX;
                dto.RasterOffsetY = p.RasterOffsetY;
                dto.RasterRotationDegrees = p.RasterRotationDegrees;
                return dto;
            }).ToList(),
            Stickers = State.Stickers
                .Where(s => placedIds.Contains(s.Id))
                .Select(BuildStickerDto)
                .ToList()
        };
    }
}
