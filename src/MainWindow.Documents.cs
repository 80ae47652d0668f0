/*
 * Persists and restores the window's sticker library, background library and custom media profiles
 * as JSON files under the local application data folder, and converts stickers, placements and cut
 * layers between the in-memory models and their DTOs. Saving builds a DTO snapshot from State,
 * serialises it with JsonOptions and writes it through AtomicFile. Loading deserialises, repairs
 * or migrates each entry, and fills State. Background images are copied into a persistent folder
 * keyed by item Id, and the SourcePath of each item keeps the identity of the user's original
 * file. Cut layers are normalised so that a structured Path and the SVG path strings agree.
 */
using System.Text.Json;
using Windows.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using BriroLia.Models;
using BrushPoint = Windows.Foundation.Point;
using BrushSize = Windows.Foundation.Size;

namespace BriroLia;

public sealed partial class MainWindow
{
    // Set when the library file could not be read, so the auto-save never overwrites it.
    private bool libraryLoadFailed;

    /// <summary>
    /// Expects the extension with its leading dot, as Path.GetExtension returns it, and compares it
    /// case-insensitively, so ".PNG" passes and "png" does not.
    /// </summary>
    private static bool IsSupportedImport(string fileType)
        => fileType.Equals(".png", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".heic", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".webp", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".tif", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".tiff", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".svg", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".fenralin", StringComparison.OrdinalIgnoreCase)
         || fileType.Equals(".stixlib", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Produces a self-contained DTO by embedding the image file as Base64. Sizes are converted
    /// from millimetres to DIPs here, and PlacementFromDto converts them back.
    /// </summary>
    internal static StickerDto BuildStickerDto(StickerItem sticker)
    {
        // A missing image file leaves ImageData null rather than failing. A stored SourceHash is
        // still kept, but a new hash cannot be computed.
        byte[]? imageBytes = File.Exists(sticker.FilePath) ? File.ReadAllBytes(sticker.FilePath) : null;
        var imageBase64 = imageBytes == null ? null : Convert.ToBase64String(imageBytes);

        // SourceHash prefers the stored value and otherwise hashes the bytes just read, in the
        // same lowercase hex form that FileHashAsync returns, so the two can be compared.
        return new StickerDto
        {
            Id = sticker.Id,
            Name = sticker.Name,
            OriginalFileName = Path.GetFileName(sticker.FilePath),
            SourceFileName = sticker.SourceFileName ?? Path.GetFileName(sticker.FilePath),
            SourceHash = !string.IsNullOrWhiteSpace(sticker.SourceHash) ? sticker.SourceHash
                       : imageBytes != null ? Sha256Hex(imageBytes) : null,
            ImageFileExtension = Path.GetExtension(sticker.FilePath).TrimStart('.'),
            ImageData = imageBase64,
            ThumbnailData = null,
            PreferredPlacementWidth = DisplayMetrics.MmToDip(sticker.WidthMm),
            PreferredPlacementHeight = DisplayMetrics.MmToDip(sticker.HeightMm),
            // SVG / Trace both use cutLayers as the canonical render/cut source, so
            // svgPathData is not populated here.
            SvgPathData = null,
            CutLayers = SaveCutLayers(sticker),   // central serialiser
            MergeSingleOutline = false,           // deprecated: cutLayers is single source of truth
            MergedOutlinePath = null,             // deprecated; no longer written
            UnifiedOutline = sticker.UnifiedOutline,
            UnifiedOutlinePath = sticker.UnifiedOutlinePath is { } unified
                ? ConvertCutPathPoints(unified, true)
                : null,
            CropRasterToCutLine = sticker.CropRasterToCutLine,
            BorderWidthMm = sticker.BorderWidthMm,
            BorderColorHex = sticker.BorderColorHex,
            BorderAlignment = sticker.BorderAlignment,
            BorderBleed = sticker.BorderBleed,
            BackgroundFillColorHex = sticker.BackgroundFillColorHex,
            IsPlaceholder = sticker.IsPlaceholder,
            PreviewPngData = null, // skip caching preview PNG in library
            RasterAdjustSaturation = sticker.RasterAdjustSaturation,
            RasterAdjustBrightness = sticker.RasterAdjustBrightness,
            RasterAdjustContrast = sticker.RasterAdjustContrast,
            RasterAdjustHue = sticker.RasterAdjustHue
        };
    }

    /// <summary>
    /// Builds the JSON package that SaveAutoLibrary writes out.
    /// </summary>
    private StickerLibraryDto BuildLibraryPackage()
    {
        // Groups are filtered twice: Document Assets groups are removed first, then any group left
        // with no stickers is dropped. An empty result makes SaveAutoLibrary delete the file.
        return new StickerLibraryDto
        {
            // .stixlib holds catalogue only — Document Assets groups are left out.
            Groups = State.LibraryGroups
                .Where(group => group.Role != StickerGroupRole.DocumentAssets)
                .Select(group => new StickerLibraryGroupDto
                {
                    Name = group.Name,
                    Role = StickerGroupItem.RoleValue(group.Role),
                    Stickers = group.Stickers.Select(BuildStickerDto).ToList()
                })
                .Where(group => group.Stickers.Count > 0)
                .ToList()
        };
    }

    /// <summary>
    /// Writes the current library to the active library file, or to the default auto-library file
    /// when no library is active.
    /// </summary>
    private void SaveAutoLibrary()
    {
        // Without this guard, a library that failed to parse would be replaced by whatever partial
        // state is in memory.
        if (libraryLoadFailed) return;

        var path = activeLibraryPath ?? AutoLibraryPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var package = BuildLibraryPackage();

        // Remove the file rather than writing an empty library when there's nothing
        // persistent to save.
        if (package.Groups.Count == 0)
        {
            // Deleting instead of writing means that the next load finds no file rather than an
            // empty package.
            if (File.Exists(path)) File.Delete(path);
            return;
        }

        // All other serialisation in this file also uses JsonOptions, so every file is read with
        // the same settings it was written with.
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(package, JsonOptions()));
    }

    /// Persist the active library path used by the next launch.
    private void SaveActiveLibraryPath()
    {
        // When no library is active, the previous pointer file is left untouched, so the next
        // launch still finds the last path that was written.
        if (activeLibraryPath == null) return;
        var pointerPath = ActiveLibraryPathFile();
        Directory.CreateDirectory(Path.GetDirectoryName(pointerPath)!);
        // The pointer file holds only the raw path text, not JSON.
        AtomicFile.WriteAllText(pointerPath, activeLibraryPath);
    }

    /// <summary>
    /// When the JSON file is missing, State.BackgroundLibrary is left as it is and only the default
    /// path check below runs.
    /// </summary>
    private void LoadBackgroundLibrary()
    {
        var path = BackgroundLibraryPath();
        if (File.Exists(path))
        {
            var package = JsonSerializer.Deserialize<BackgroundLibraryPackage>(File.ReadAllText(path), JsonOptions());
            if (package != null)
            {
                var storedDefaultPath = package.DefaultBackgroundPath;
                var resolvedDefaultPath = storedDefaultPath;
                State.BackgroundLibrary.Clear();
                // Entries whose image no longer exists are dropped, and the rest are sorted by
                // name case-insensitively. Dropped entries disappear from disk only when
                // SaveBackgroundLibrary next runs.
                foreach (var item in package.Items.Where(item => File.Exists(item.Path)).OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // An entry that still points outside the Backgrounds folder is copied in now.
                    // Its current Path becomes its SourcePath first, so identity matching keeps
                    // working after Path moves.
                    if (!IsInPersistentBackgroundsDir(item.Path))
                    {
                        item.SourcePath ??= item.Path;
                        CachePersistentBackground(item, item.SourcePath);
                    }
                    // SourcePath is the original user-imported file. Match against it so the
                    // default keeps pointing at the right library entry even after we swap
                    // Path to the cached-in-BriroLia location (which is what we actually load).
                    if (!string.IsNullOrWhiteSpace(storedDefaultPath))
                    {
                        // When a match is found, the default is rewritten to the cached Path. With
                        // several matches, the last one in sorted order wins.
                        if ((item.SourcePath ?? storedDefaultPath).Equals(storedDefaultPath, StringComparison.OrdinalIgnoreCase))
                        {
                            resolvedDefaultPath = item.Path;
                        }
                    }
                    State.BackgroundLibrary.Add(item);
                }
                // When nothing matched, the stored default is kept unchanged and is then checked
                // by the block below.
                State.DefaultBackgroundPath = resolvedDefaultPath;
            }
        }

        // A default that is not in the library but whose file still exists is imported through
        // AddBackgroundLibraryPath, so the default always has a library entry when its file is
        // present.
        if (!string.IsNullOrWhiteSpace(State.DefaultBackgroundPath)
            && State.BackgroundLibrary.All(item => item.Path != State.DefaultBackgroundPath)
            && File.Exists(State.DefaultBackgroundPath))
        {
            State.DefaultBackgroundPath = AddBackgroundLibraryPath(State.DefaultBackgroundPath).Path;
        }
    }

    /// <summary>
    /// Rebuilds State.CustomMediaTypes from disk and always leaves at least one profile in the
    /// list.
    /// </summary>
    private void LoadCustomMediaTypes()
    {
        State.CustomMediaTypes.Clear();
        var path = CustomMediaTypesPath();
        if (File.Exists(path))
        {
            // A file containing JSON null yields an empty list instead of an exception.
            foreach (var item in JsonSerializer.Deserialize<List<CustomMediaTypeItem>>(File.ReadAllText(path), JsonOptions()) ?? [])
            {
                // Migration runs before the item is added, so every profile in State carries
                // modifiers rather than only legacy raw pressures.
                MigrateLegacyMediaPressure(item);
                State.CustomMediaTypes.Add(item);
            }
        }

        // Seeds a single built-in cut-capable profile when the file is missing or empty. This seed
        // is written to disk only when SaveCustomMediaTypes runs.
        if (State.CustomMediaTypes.Count == 0)
        {
            State.CustomMediaTypes.Add(new CustomMediaTypeItem
            {
                Id = Guid.Parse("65165165-1000-4000-8000-000000000651"),
                Name = "Oracal 651",
                WidthInches = 4.0,
                HeightInches = 7.0,
                SupportsCut = true,
                KissPressureModifier = -8,
                PerfPressureModifier = -9,
            });
        }

        // Called after the list is complete, so the media options derived from it reflect the
        // final set.
        State.RefreshMediaOptions();
    }

    /// Migrate a profile loaded from disk so it carries explicit modifiers.
    /// When a legacy profile still has raw DefaultKissPressure / DefaultPerfPressure
    /// values, the modifier is derived by subtracting the baseline (42 / 53) and the
    /// persisted global offset.
    private static void MigrateLegacyMediaPressure(CustomMediaTypeItem item)
    {
        // With no stored legacy offset, both offsets count as zero and only the baseline is
        // subtracted.
        var legacyOffset = AppPreferences.LegacyGlobalOffset() ?? (KissOffset: 0.0, PerfOffset: 0.0);
        // Only fills a missing modifier, so an explicitly stored modifier always wins and repeated
        // loads do not shift it again. For example, a legacy kiss value of 50 with an offset of 2
        // becomes 50 minus the base kiss pressure minus 2.
        if (item.KissPressureModifierRaw is null && item.LegacyDefaultKissPressure is double rawKiss)
        {
            item.KissPressureModifierRaw = rawKiss - PressureModel.BaseKissPressure - legacyOffset.KissOffset;
        }
        if (item.PerfPressureModifierRaw is null && item.LegacyDefaultPerfPressure is double rawPerf)
        {
            item.PerfPressureModifierRaw = rawPerf - PressureModel.BasePerfPressure - legacyOffset.PerfOffset;
        }
    }

    /// <summary>
    /// Writes the profiles and then refreshes the derived media options, so the UI matches what was
    /// saved.
    /// </summary>
    private void SaveCustomMediaTypes()
    {
        var path = CustomMediaTypesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // ToList takes a snapshot of the collection, which is what gets serialised.
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(State.CustomMediaTypes.ToList(), JsonOptions()));
        State.RefreshMediaOptions();
    }

    private void SaveBackgroundLibrary()
    {
        var path = BackgroundLibraryPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The default path is saved as the cached Path. On the next load, the matching in
        // LoadBackgroundLibrary is done against SourcePath.
        var package = new BackgroundLibraryPackage
        {
            DefaultBackgroundPath = State.DefaultBackgroundPath,
            Items = State.BackgroundLibrary.ToList()
        };
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(package, JsonOptions()));
    }

    /// <summary>
    /// Returns the existing entry when the path matches an item's SourcePath, or its Path when
    /// SourcePath is null, case-insensitively. This keeps repeated imports of the same file from
    /// creating duplicates.
    /// </summary>
    private BackgroundLibraryItem AddBackgroundLibraryPath(string path)
    {
        var existing = State.BackgroundLibrary.FirstOrDefault(item =>
            (item.SourcePath ?? item.Path).Equals(path, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            return existing;
        }

        // Path starts equal to the source and changes only if the copy below succeeds.
        var item = new BackgroundLibraryItem
        {
            Name = Path.GetFileNameWithoutExtension(path),
            SourcePath = path,
            Path = path,
        };

        // Cache to the persistent BriroLia folder; SourcePath still records the
        // original import for identity matching.
        CachePersistentBackground(item, path);

        State.BackgroundLibrary.Add(item);
        return item;
    }

    private static string AutoLibraryPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "autolibrary.stixlib");

    private static string ActiveLibraryPathFile() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "active-library-path.txt");

    private static string BackgroundLibraryPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "background-library.json");

    private static string SessionAssetsPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "SessionAssets");

    private static string PersistentBackgroundsDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "Backgrounds");

    /// <summary>
    /// Copies the image into the Backgrounds folder and points item.Path at the copy. When the
    /// source file is missing, the item is left unchanged.
    /// </summary>
    private static void CachePersistentBackground(BackgroundLibraryItem item, string sourcePath)
    {
        if (!File.Exists(sourcePath)) return;
        try
        {
            var dir = PersistentBackgroundsDir();
            Directory.CreateDirectory(dir);
            // The file name comes from the item Id plus the source extension, so re-caching the
            // same item overwrites its single copy instead of adding new files.
            var dest = Path.Combine(dir, $"{item.Id}{Path.GetExtension(sourcePath)}");
            File.Copy(sourcePath, dest, overwrite: true);
            item.Path = dest;
        }
        catch
        {
            // On any copy failure, the entry falls back to the original file so that it can still
            // be loaded.
            item.Path = sourcePath;
        }
    }

    /// <summary>
    /// Normalises both paths before comparing them, so relative or differently formatted paths to
    /// the same folder are recognised.
    /// </summary>
    private static bool IsInPersistentBackgroundsDir(string path)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetFullPath(PersistentBackgroundsDir());
        return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps one background copy per document, named after the DocumentId in "N" format (32 hex
    /// digits without hyphens), and overwrites it on each call.
    /// </summary>
    private string CacheSessionBackground(string sourcePath)
    {
        var directory = SessionAssetsPath();
        Directory.CreateDirectory(directory);
        var extension = Path.GetExtension(sourcePath);
        var destination = Path.Combine(directory, $"{State.DocumentId:N}-background{extension}");
        try
        {
            File.Copy(sourcePath, destination, overwrite: true);
            return destination;
        }
        catch
        {
            // When the copy fails, the caller gets the original path back, which is still usable
            // but not isolated from later changes to that file.
            return sourcePath;
        }
    }

    /// <summary>
    /// Removes this document's session background copy whatever its extension, matching the names
    /// produced by CacheSessionBackground.
    /// </summary>
    private void CleanupSessionBackgroundCache()
    {
        var directory = SessionAssetsPath();
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, $"{State.DocumentId:N}-background.*"))
        {
            // Deletion errors, such as a file still being in use, are ignored so that cleanup
            // never interrupts the caller.
            try { File.Delete(file); } catch { }
        }
    }

    private static string CustomMediaTypesPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "custom-media-types.json");

    /// <summary>
    /// Names a group after its folder. The root folder gets its own name, and a nested folder gets
    /// its path relative to the root with forward slashes, so Stickers\Animals\Cats under root
    /// Stickers becomes "Animals/Cats".
    /// </summary>
    private static string LibraryGroupName(string rootPath, string directoryPath)
    {
        // Trailing separators are trimmed so that "Stickers\" and "Stickers" compare as equal.
        var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar);
        var directory = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar);
        if (directory.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFileName(root);
        }

        var relative = Path.GetRelativePath(root, directory);
        return relative.Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Streams the file instead of loading it into memory, and returns null for a missing file. The
    /// output is lowercase hex, the same format as Sha256Hex.
    /// </summary>
    private static async Task<string?> FileHashAsync(string path)
    {
        if (!File.Exists(path)) return null;
        await using var stream = File.OpenRead(path);
        var bytes = await System.Security.Cryptography.SHA256.HashDataAsync(stream);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string Sha256Hex(byte[] data)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(data);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Copies only style and outline settings. Identity, image and cut layers are left as they are
    /// on the sticker.
    /// </summary>
    internal static void ApplyStickerStyles(StickerItem sticker, StickerDto asset)
    {
        sticker.CropRasterToCutLine = asset.CropRasterToCutLine;
        sticker.UnifiedOutline = asset.UnifiedOutline;
        sticker.UnifiedOutlinePath = asset.UnifiedOutlinePath;
        sticker.MergeSingleOutline = asset.MergeSingleOutline;
        sticker.IsPlaceholder = asset.IsPlaceholder;
        // Border width is limited to the range 0 to 10 mm, so a stored 12 becomes 10 and a stored
        // -1 becomes 0.
        sticker.BorderWidthMm = Math.Clamp(asset.BorderWidthMm, 0, 10);
        sticker.BorderColorHex = asset.BorderColorHex;
        sticker.BorderAlignment = asset.BorderAlignment;
        sticker.BorderBleed = asset.BorderBleed;
        sticker.BackgroundFillColorHex = asset.BackgroundFillColorHex;
        sticker.RasterAdjustSaturation = asset.RasterAdjustSaturation;
        sticker.RasterAdjustBrightness = asset.RasterAdjustBrightness;
        sticker.RasterAdjustContrast = asset.RasterAdjustContrast;
        sticker.RasterAdjustHue = asset.RasterAdjustHue;
    }

    /// <summary>
    /// Name, file, SVG path and outline settings come from the sticker, not from the placement.
    /// Only position, size, rotation, quantity and raster settings come from the DTO. Sizes are
    /// converted from DIPs to mm.
    /// </summary>
    internal static PlacementItem PlacementFromDto(PlacementDto placement, StickerItem sticker)
    {
        // A non-positive raster scale becomes 1. A non-positive Y scale falls back to the
        // corrected X scale, so X=2 with Y=0 gives Y=2, and X=0 with Y=0 gives 1 for both.
        var item = new PlacementItem
        {
            Id = placement.Id,
            StickerId = sticker.Id,
            Name = sticker.Name,
            FilePath = sticker.FilePath,
            X = placement.PositionX,
            Y = placement.PositionY,
            WidthMm = DisplayMetrics.DipToMm(placement.SizeWidth),
            HeightMm = DisplayMetrics.DipToMm(placement.SizeHeight),
            RotationDegrees = placement.RotationDegrees,
            Quantity = placement.Quantity,
            Visible = placement.Visible,
            PerfCut = placement.PerfCut,
            PeelTabEnabled = placement.PeelTab?.Enabled ?? false,
            PeelTabLayerId = placement.PeelTabLayerID,
            PeelTab = placement.PeelTab,
            SvgPathData = sticker.SvgPathData,
            CropRasterToCutLine = sticker.CropRasterToCutLine,
            UnifiedOutline = sticker.UnifiedOutline,
            UnifiedOutlinePath = sticker.UnifiedOutlinePath,
            RasterScale = placement.RasterScale <= 0 ? 1 : placement.RasterScale,
            RasterScaleY = placement.RasterScaleY <= 0 ? placement.RasterScale <= 0 ? 1 : placement.RasterScale : placement.RasterScaleY,
            RasterStretch = placement.RasterStretch,
            RasterOffsetX = placement.RasterOffsetX,
            RasterOffsetY = placement.RasterOffsetY,
            RasterRotationDegrees = placement.RasterRotationDegrees
        };
        // The sticker's cut layers are appended to the new item's list.
        item.CutLayers.AddRange(sticker.CutLayers);
        return item;
    }

    /// <summary>
    /// The PrintOnly flag takes precedence over MediaType. "printOnly" maps to 1 and "custom" maps
    /// to 2, both case-insensitively. Any other media type maps to 0.
    /// </summary>
    internal static int MediaIndex(SheetSettingsDto settings)
    {
        if (settings.PrintOnly || settings.MediaType.Equals("printOnly", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (settings.MediaType.Equals("custom", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        return 0;
    }

    /// <summary>
    /// Null, zero and negative pixel sizes all mean that there is no preferred size.
    /// </summary>
    private static double? PreferredMm(double? px)
        => px is > 0 ? DisplayMetrics.DipToMm(px.Value) : null;

    /// <summary>
    /// Width divided by height, so 50×25 mm gives 2. The result is null when either side is not
    /// positive.
    /// </summary>
    private static double? StickerAspect(StickerItem sticker)
        => sticker.WidthMm > 0 && sticker.HeightMm > 0 ? sticker.WidthMm / sticker.HeightMm : null;

    /// <summary>
    /// Invisible layers and layers with blank path data are skipped. The result is null when no
    /// layer qualifies.
    /// </summary>
    private static string? FirstCutPath(StickerDto sticker)
        => sticker.CutLayers.Where(layer => layer.Visible).Select(EffectivePathData).FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));

    /// <summary>
    /// Maps aliases to canonical kinds after trimming and ignoring case. For example, "trace"
    /// becomes "imageTrace", "rect" becomes "rectangle", and "Star" becomes "shape". Null or
    /// unknown kinds become "imageTrace".
    /// </summary>
    private static string NormalizeCutLayerKind(string? kind)
    {
        var normalized = kind?.Trim();
        return normalized switch
        {
            _ when normalized?.Equals("path", StringComparison.OrdinalIgnoreCase) == true => "path",
            _ when normalized?.Equals("trace", StringComparison.OrdinalIgnoreCase) == true => "imageTrace",
            _ when normalized?.Equals("imageTrace", StringComparison.OrdinalIgnoreCase) == true => "imageTrace",
            _ when normalized?.Equals("rect", StringComparison.OrdinalIgnoreCase) == true => "rectangle",
            _ when normalized?.Equals("rectangle", StringComparison.OrdinalIgnoreCase) == true => "rectangle",
            _ when normalized?.Equals("ellipse", StringComparison.OrdinalIgnoreCase) == true => "ellipse",
            _ when normalized?.Equals("svg", StringComparison.OrdinalIgnoreCase) == true => "svg",
            _ when normalized?.Equals("shape", StringComparison.OrdinalIgnoreCase) == true => "shape",
            _ when normalized?.Equals("star", StringComparison.OrdinalIgnoreCase) == true => "shape",
            _ when normalized?.Equals("polygon", StringComparison.OrdinalIgnoreCase) == true => "shape",
            _ when normalized?.Equals("heart", StringComparison.OrdinalIgnoreCase) == true => "shape",
            _ => "imageTrace",
        };
    }

    /// <summary>
    /// Fills in whichever of Kind, Shape, Path and path strings are missing, so every layer ends up
    /// with a structured Path and matching PathData and SvgPathData when any geometry can be
    /// derived.
    /// </summary>
    private static void NormalizeCutLayer(CutLayerDto layer)
    {
        // The raw kind is kept because normalising folds star, polygon and heart into "shape", and
        // ShapeForKind needs the distinction.
        var originalKind = layer.Kind;
        layer.Kind = NormalizeCutLayerKind(layer.Kind);

        // Only shape layers keep a `Shape` descriptor; a missing one is derived from the
        // layer's original kind.
        layer.Shape = layer.Kind == "shape" ? layer.Shape ?? ShapeForKind(originalKind) : null;
        if (layer.Path is { } path) layer.Path = ConvertCutPathPoints(path, false);
        if (layer.MergedOutlinePath is { } merged) layer.MergedOutlinePath = ConvertCutPathPoints(merged, false);

        // Source precedence is the structured Path, then PathData, then SvgPathData, and last a
        // path generated from the kind.
        var pathData = MacCutPathToSvg(layer.Path);
        if (string.IsNullOrWhiteSpace(pathData))
        {
            pathData = string.IsNullOrWhiteSpace(layer.PathData) ? layer.SvgPathData : layer.PathData;
        }
        if (string.IsNullOrWhiteSpace(pathData))
        {
            // Rectangle, ellipse and shape layers can always be generated from nothing. Other
            // kinds try Path again, which is still empty at this point, so their pathData stays
            // blank.
            pathData = layer.Kind switch
            {
                "rectangle" => CreateRectanglePath(),
                "ellipse" => CreateEllipsePath(),
                // Parametric shape layers (star / polygon / heart) — generate the path locally
                // when the layer arrived without one.
                "shape" => CreateShapePath(layer.Shape ?? BriroLia.Models.CutShapeDto.Star(5, 0.48)),
                _ => MacCutPathToSvg(layer.Path),
            };
        }
        // Builds the structured Path from the SVG string when only the string exists. Each
        // converter is tried in turn, ending with BoundsToMacCutPath.
        if (layer.Path is null && !string.IsNullOrWhiteSpace(pathData))
        {
            var imported = SvgPathToMacCutPath(pathData, normalizeToBounds: NormalizeCutPathToBounds(layer.Kind));
            layer.Path = imported ?? GeometryToMacCutPath(pathData) ?? BoundsToMacCutPath(pathData);
        }
        // Covers the case where no string could be found or generated, by deriving one from
        // whatever Path now holds.
        if (string.IsNullOrWhiteSpace(pathData))
        {
            pathData = MacCutPathToSvg(layer.Path);
        }

        // Both fields receive the same value, so later readers get the same geometry whichever
        // field they use.
        layer.PathData = pathData;
        layer.SvgPathData = pathData;
    }

    /// <summary>
    /// Gives the descriptor used when a shape layer has none. "polygon" gets a six-sided polygon
    /// and "heart" gets a heart. Anything else gets the same five-point star default that
    /// NormalizeCutLayer uses.
    /// </summary>
    private static CutShapeDto ShapeForKind(string? kind)
    {
        var normalized = kind?.Trim();
        return normalized switch
        {
            _ when normalized?.Equals("polygon", StringComparison.OrdinalIgnoreCase) == true => BriroLia.Models.CutShapeDto.Polygon(6),
            _ when normalized?.Equals("heart", StringComparison.OrdinalIgnoreCase) == true => BriroLia.Models.CutShapeDto.Heart(),
            _ => BriroLia.Models.CutShapeDto.Star(5, 0.48),
        };
    }

    /// <summary>
    /// Mutates each layer in place. An empty list is left unchanged.
    /// </summary>
    internal static void NormalizeCutLayers(List<CutLayerDto> layers)
    {
        foreach (var layer in layers)
        {
            NormalizeCutLayer(layer);
        }
    }

    /// <summary>
    /// Converts the structured path, a "subpaths" array whose entries hold an "n" array of nodes
    /// with "p", "i" and "o" points and an optional "c" flag, into an SVG path string. The result
    /// is null when nothing could be emitted.
    /// </summary>
    private static string? MacCutPathToSvg(System.Text.Json.JsonElement? path)
    {
        if (path is null || !path.Value.TryGetProperty("subpaths", out var subpaths) || subpaths.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return null;
        }
        var commands = new List<string>();
        foreach (var subpath in subpaths.EnumerateArray())
        {
            // Subpaths without a node array, with no nodes, or whose first node has no readable
            // point are skipped entirely.
            if (!subpath.TryGetProperty("n", out var nodes) || nodes.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                continue;
            }
            var list = nodes.EnumerateArray().ToList();
            if (list.Count == 0) continue;
            var start = PointElement(list[0], "p");
            if (start == null) continue;
            commands.Add("M " + Fmt(start.Value.X) + " " + Fmt(start.Value.Y));
            // Every segment is written as a cubic curve. Its first control point is the previous
            // node's out-handle, or that node's own point. Its second control point is the current
            // node's in-handle, or its own point. When no handles are set, the curve is a straight
            // line.
            for (var i = 1; i < list.Count; i++)
            {
                var prev = list[i - 1];
                var node = list[i];
                var previous = PointElement(prev, "p");
                var target = PointElement(node, "p");
                // When either end of a segment cannot be read, that segment is omitted and drawing
                // continues from the current point.
                if (previous == null || target == null) continue;
                var p0 = previous.Value;
                var c1 = PointElement(prev, "o") ?? p0;
                var c2 = PointElement(node, "i") ?? target.Value;
                commands.Add($"C {Fmt(c1.X)} {Fmt(c1.Y)} {Fmt(c2.X)} {Fmt(c2.Y)} {Fmt(target.Value.X)} {Fmt(target.Value.Y)}");
            }
            // A subpath with no "c" property counts as closed.
            if (!subpath.TryGetProperty("c", out var closed) || closed.GetBoolean())
            {
                // The closing segment is a curve when the last node's out-handle or the first
                // node's in-handle is set, as EditableCutPathToSvg writes it; otherwise Z draws it
                // straight.
                var last = PointElement(list[^1], "p");
                var c1 = PointElement(list[^1], "o");
                var c2 = PointElement(list[0], "i");
                // A single-node subpath and a closing edge with no handles get only Z, which
                // closes the path with a straight line.
                if (list.Count > 1 && last != null && (c1 != null || c2 != null))
                    commands.Add($"C {Fmt((c1 ?? last.Value).X)} {Fmt((c1 ?? last.Value).Y)} {Fmt((c2 ?? start.Value).X)} {Fmt((c2 ?? start.Value).Y)} {Fmt(start.Value.X)} {Fmt(start.Value.Y)}");
                commands.Add("Z");
            }
        }
        // Subpaths are joined with spaces into one path string, so several closed outlines form a
        // single compound path.
        return commands.Count == 0 ? null : string.Join(" ", commands);
    }
}
