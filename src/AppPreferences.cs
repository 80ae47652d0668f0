/*
 * Keeps user preferences in one JSON object file, loaded lazily into a dictionary from key to
 * JsonElement and rewritten in full after each change. Typed getters check the stored element's
 * JSON kind and return a fallback, or null, when a key is missing or holds another kind, so a
 * missing or mistyped value is never used. Every access to the dictionary happens under one shared
 * lock, and each Set method updates the dictionary and then saves the whole file. Per-printer
 * calibration and profile values live under dotted keys built from a prefix, the printer id and a
 * field name. These keys can be moved to a new id, cleared, or resolved into pressure values, with
 * a fallback to legacy global offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BriroLia.Calibration;
using BriroLia.Models;

namespace BriroLia
{
    // Persistent app preferences, backed by a small JSON file in
    // %LOCALAPPDATA%\BriroLia (mirrors LibraryStore's persistence pattern).
    internal static class AppPreferences
    {
        /// <summary>
        /// One lock guards both the dictionary and the file write. C# lock is reentrant on the same
        /// thread, so a member holding it can call others that take it again, as AddRecentDocument
        /// does through RecentDocuments.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Null until the first Cache access, then kept for the life of the process; the file is
        /// not read again, so changes made to it on disk after loading are overwritten by the next
        /// Save.
        /// </summary>
        private static Dictionary<string, JsonElement>? _cache;

        private static string StorePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "preferences.json");
            }
        }

        /// <summary>
        /// Lazy loader, reached only inside lock (Gate). A missing file, a read or parse error, or
        /// a file whose whole content is JSON null all yield an empty dictionary, so every
        /// preference reads its fallback and the next Save writes only the keys set since then.
        /// </summary>
        private static Dictionary<string, JsonElement> Cache
        {
            get
            {
                if (_cache is not null)
                {
                    return _cache;
                }

                try
                {
                    if (File.Exists(StorePath))
                    {
                        // Deserialize returns null when the file holds the literal null, hence the
                        // empty-dictionary fallback.
                        _cache = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(StorePath))
                            ?? new Dictionary<string, JsonElement>();
                        return _cache;
                    }
                }
                catch
                {
                }

                _cache = new Dictionary<string, JsonElement>();
                return _cache;
            }
        }

        /// <summary>
        /// Serializes _cache rather than Cache, so it relies on the caller having touched Cache
        /// earlier under the same lock, which every caller here does.
        /// </summary>
        private static void Save() => AtomicFile.WriteAllText(StorePath, JsonSerializer.Serialize(_cache));

        internal static bool GetBool(string key, bool fallback)
        {
            lock (Gate)
            {
                // Only JSON true or false count; a stored number such as 1 or a string such as
                // "true" returns the fallback instead.
                return Cache.TryGetValue(key, out var el)
                    && (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False)
                    ? el.GetBoolean()
                    : fallback;
            }
        }

        internal static void SetBool(string key, bool value)
        {
            lock (Gate)
            {
                Cache[key] = JsonSerializer.SerializeToElement(value);
                // Each setter saves at once, so setting several values costs one full file write
                // per value.
                Save();
            }
        }

        private static double GetDouble(string key, double fallback)
        {
            lock (Gate)
            {
                // Requires a JSON number; a numeric string such as "1.5" gives the fallback.
                return Cache.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.Number
                    ? el.GetDouble()
                    : fallback;
            }
        }

        internal static void SetDouble(string key, double value)
        {
            lock (Gate)
            {
                Cache[key] = JsonSerializer.SerializeToElement(value);
                Save();
            }
        }

        // Nullable-returning read for callers that need to distinguish
        // "unset" from an actual stored value.
        internal static double? TryGetDouble(string key)
        {
            lock (Gate)
            {
                // Gives null both for a missing key and for a value of another kind, such as a
                // numeric string.
                return Cache.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.Number
                    ? el.GetDouble()
                    : null;
            }
        }

        private static string GetString(string key, string fallback)
        {
            lock (Gate)
            {
                // Only JSON strings count; a stored empty string comes back as "" and is not
                // replaced by the fallback.
                return Cache.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String
                    ? el.GetString() ?? fallback
                    : fallback;
            }
        }

        private static void SetString(string key, string value)
        {
            lock (Gate)
            {
                Cache[key] = JsonSerializer.SerializeToElement(value);
                Save();
            }
        }

        private static string[] GetStringArray(string key)
        {
            lock (Gate)
            {
                if (Cache.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.Array)
                {
                    try
                    {
                        // Non-string entries are dropped rather than failing the whole read: ["a",
                        // 3, "b"] reads as ["a", "b"].
                        return el.EnumerateArray()
                            .Where(e => e.ValueKind == JsonValueKind.String)
                            .Select(e => e.GetString()!)
                            .ToArray();
                    }
                    catch
                    {
                    }
                }

                // A missing key or a non-array value gives an empty array, never null.
                return Array.Empty<string>();
            }
        }

        private static void SetStringArray(string key, string[] value)
        {
            lock (Gate)
            {
                Cache[key] = JsonSerializer.SerializeToElement(value);
                Save();
            }
        }

        // Announcement/MOTD: ids of administrator announcements the user
        // has dismissed. Dismissal is keyed by announcement id — a new id
        // always shows again.
        public static string[] AnnouncementDismissedIds
        {
            // The setter replaces the whole stored array, so adding one dismissed id means writing
            // back the full list.
            get => GetStringArray("motd.dismissedIds");
            set => SetStringArray("motd.dismissedIds", value);
        }

        // Settings → General → Appearance
        public static bool ShowToolbarLabels
        {
            get => GetBool("showToolbarLabels", false);
            set => SetBool("showToolbarLabels", value);
        }

        public static bool ShowRulers
        {
            get => GetBool("showRulers", true);
            set => SetBool("showRulers", value);
        }

        public static bool DefaultCanvasLandscape
        {
            get => GetBool("defaultCanvasLandscape", false);
            set => SetBool("defaultCanvasLandscape", value);
        }

        public static bool SnapEnabled
        {
            get => GetBool("snapEnabled", true);
            set => SetBool("snapEnabled", value);
        }

        /// <summary>
        /// Global Settings display preference for length units. Parsed
        /// through <see cref="BriroLia.UnitDisplay.Parse"/>; unknown values
        /// resolve to automatic.
        /// </summary>
        public static string DisplayUnits
        {
            // Stored verbatim with no check on set; any string round-trips, and mapping it to a
            // unit happens in UnitDisplay.Parse.
            get => GetString("displayUnits", "automatic");
            set => SetString("displayUnits", value);
        }

        // Settings → General → Language. "system" (default) or a culture
        // name of an installed language pack.
        public static string AppLanguage
        {
            get => GetString("appLanguage", "system");
            set => SetString("appLanguage", value);
        }

        // Settings → Device Connectivity → general
        public static bool AutoRemoveFinishedJobs
        {
            get => GetBool("autoRemoveFinishedJobs", false);
            set => SetBool("autoRemoveFinishedJobs", value);
        }

        // Settings → Diagnostics → Debug output
        public static bool SavePrintDebugFiles
        {
            get => GetBool("savePrintDebugFiles", false);
            set => SetBool("savePrintDebugFiles", value);
        }

        public static bool OpenProgressOnPrint
        {
            get => GetBool("openProgressOnPrint", true);
            set => SetBool("openProgressOnPrint", value);
        }

        public static bool MultiSheetOutputReminderVisual
        {
            get => GetBool("multiSheetOutputReminderVisual", true);
            set => SetBool("multiSheetOutputReminderVisual", value);
        }

        public static bool MultiSheetOutputReminderSound
        {
            get => GetBool("multiSheetOutputReminderSound", true);
            set => SetBool("multiSheetOutputReminderSound", value);
        }

        // Settings → Advanced → Cut Lines. When true, newly-imported
        // artwork gets no auto cut line.
        public static bool DisableCutLinesOnImport
        {
            get => GetBool("disableCutLinesOnImport", false);
            set => SetBool("disableCutLinesOnImport", value);
        }

        // Imports of more dropped items, or more files beneath them, than these ask first.
        public const int MaxDroppedImportItems = 100;
        public const int MaxDroppedImportFiles = 250;

        // App shell: main window geometry, restored on next launch.
        public static double MainWindowWidth
        {
            // All four geometry values read 0 when unset, the same as a stored 0.
            get => GetDouble("mainWindowWidth", 0);
            set => SetDouble("mainWindowWidth", value);
        }

        public static double MainWindowHeight
        {
            get => GetDouble("mainWindowHeight", 0);
            set => SetDouble("mainWindowHeight", value);
        }

        public static double MainWindowX
        {
            get => GetDouble("mainWindowX", 0);
            set => SetDouble("mainWindowX", value);
        }

        public static double MainWindowY
        {
            get => GetDouble("mainWindowY", 0);
            set => SetDouble("mainWindowY", value);
        }

        /// <summary>
        /// Kept apart from the coordinates because a stored X and Y of 0 read the same as never
        /// saved; it stays false until set.
        /// </summary>
        public static bool MainWindowPositionSaved
        {
            get => GetBool("mainWindowPositionSaved", false);
            set => SetBool("mainWindowPositionSaved", value);
        }

        public static bool MainWindowMaximized
        {
            get => GetBool("mainWindowMaximized", false);
            set => SetBool("mainWindowMaximized", value);
        }

        public static bool AutoSave
        {
            get => GetBool("autoSave", false);
            set => SetBool("autoSave", value);
        }

        public static string DefaultMediaType
        {
            get => GetString("defaultMediaType", "printAndCut");
            set => SetString("defaultMediaType", value);
        }

        public static bool SuppressKnifePressureWarning
        {
            get => GetBool("suppressKnifePressureWarning", false);
            set => SetBool("suppressKnifePressureWarning", value);
        }

        public static double DefaultCutMarginMm
        {
            get => GetDouble("defaultCutMarginMM", 1.5);
            set => SetDouble("defaultCutMarginMM", value);
        }

        public static double DefaultPerfCutDashLengthMm
        {
            get => GetDouble("defaultPerfCutDashLengthMM", 8.0);
            set => SetDouble("defaultPerfCutDashLengthMM", value);
        }

        public static double DefaultPerfCutDashSpacingMm
        {
            get => GetDouble("defaultPerfCutDashSpacingMM", 0.05);
            set => SetDouble("defaultPerfCutDashSpacingMM", value);
        }

        // MARK: Calibration & Printer Profile

        // Last applied full calibration, keyed by printer id — a printer
        // that has never been calibrated (or has been reset) returns null.
        private static string CalibrationKey(string suffix, string deviceId) => $"lastCalibration.{deviceId}.{suffix}";

        /// <summary>
        /// Each field is its own key; device "P1" stores "lastCalibration.P1.CarrierOffsetDelta".
        /// All four must be present as numbers; if any is missing or non-numeric, the whole
        /// calibration reads as null rather than mixing stored and default values.
        /// </summary>
        public static CalibrationParams? GetLastCalibration(string deviceId)
        {
            var carrierOffset = TryGetDouble(CalibrationKey("CarrierOffsetDelta", deviceId));
            var carrierRatio = TryGetDouble(CalibrationKey("CarrierResolutionRatio", deviceId));
            var paperOffset = TryGetDouble(CalibrationKey("PaperOffsetDelta", deviceId));
            var paperRatio = TryGetDouble(CalibrationKey("PaperResolutionRatio", deviceId));
            if (carrierOffset is null || carrierRatio is null || paperOffset is null || paperRatio is null)
            {
                return null;
            }

            // Only the first four arguments come from storage; the last two are fixed constants
            // passed on every read and are not saved by SetLastCalibration.
            return new CalibrationParams(
                carrierOffset.Value,
                carrierRatio.Value,
                paperOffset.Value,
                paperRatio.Value,
                2030,
                false);
        }

        /// <summary>
        /// Four separate SetDouble calls, each taking the lock and writing the file on its own; the
        /// last two CalibrationParams fields are not stored.
        /// </summary>
        public static void SetLastCalibration(string deviceId, CalibrationParams parameters)
        {
            SetDouble(CalibrationKey("CarrierOffsetDelta", deviceId), parameters.CarrierOffsetDelta);
            SetDouble(CalibrationKey("CarrierResolutionRatio", deviceId), parameters.CarrierResolutionRatio);
            SetDouble(CalibrationKey("PaperOffsetDelta", deviceId), parameters.PaperOffsetDelta);
            SetDouble(CalibrationKey("PaperResolutionRatio", deviceId), parameters.PaperResolutionRatio);
        }

        /// <summary>
        /// RemoveKey skips the save for keys already absent; removing any one of the four is enough
        /// to make GetLastCalibration return null.
        /// </summary>
        public static void ClearLastCalibration(string deviceId)
        {
            RemoveKey(CalibrationKey("CarrierOffsetDelta", deviceId));
            RemoveKey(CalibrationKey("CarrierResolutionRatio", deviceId));
            RemoveKey(CalibrationKey("PaperOffsetDelta", deviceId));
            RemoveKey(CalibrationKey("PaperResolutionRatio", deviceId));
        }

        // Read baseline: a printer never initialized for profiles yet
        // falls back to the legacy global modifiers — see
        // LegacyGlobalOffset.
        private static string PrinterProfileKey(string suffix, string printerId) => $"printerProfile.{printerId}.{suffix}";

        /// <summary>
        /// Shares the printerProfile.{id}. prefix with the modifier keys, so
        /// AdoptLegacyPrinterSettings moves it along with them, while ClearPrinterPressureOffsets
        /// leaves it in place.
        /// </summary>
        private static string PrinterProfileInitializedKey(string printerId) => $"printerProfile.{printerId}.initialized";

        // Offsets derived from the legacy global pressure defaults.
        // Returns null when either legacy value is unset, so there is no
        // legacy aggregate to preserve.
        public static (double KissOffset, double PerfOffset)? LegacyGlobalOffset()
        {
            // Old global absolute pressures are turned into offsets from the PressureModel bases:
            // a stored kiss pressure 3 above BaseKissPressure yields KissOffset 3.
            var kiss = TryGetDouble("defaultKissCutPressure");
            var perf = TryGetDouble("defaultPerfCutPressure");
            if (kiss is null || perf is null)
            {
                return null;
            }

            return (kiss.Value - PressureModel.BaseKissPressure,
                perf.Value - PressureModel.BasePerfPressure);
        }

        /// <summary>
        /// Used for printers without the initialized flag and for calls with no printer id: a
        /// default PrinterProfile, with both pressure modifiers set from the legacy offsets when
        /// both exist.
        /// </summary>
        private static PrinterProfile LegacyFallbackProfile()
        {
            var legacy = LegacyGlobalOffset();
            return legacy is null
                ? new PrinterProfile()
                : new PrinterProfile { KissPressureModifier = legacy.Value.KissOffset, PerfPressureModifier = legacy.Value.PerfOffset };
        }

        public static PrinterProfile GetPrinterProfile(string printerId)
        {
            // Once the flag is set, this printer never uses the legacy fallback again, even if its
            // modifier keys are later removed; those then read as null.
            if (!GetBool(PrinterProfileInitializedKey(printerId), false))
            {
                return LegacyFallbackProfile();
            }

            // Modifiers stay nullable so an unset value passes through as null; the gap multiplier
            // reads 1.5 when its key is missing.
            return new PrinterProfile
            {
                KissPressureModifier = TryGetDouble(PrinterProfileKey("KissPressureModifier", printerId)),
                PerfPressureModifier = TryGetDouble(PrinterProfileKey("PerfPressureModifier", printerId)),
                VerticalGapMultiplier = TryGetDouble(PrinterProfileKey("VerticalGapMultiplier", printerId)) ?? 1.5,
            };
        }

        public static void SetPrinterProfile(string printerId, PrinterProfile profile)
        {
            // The flag is written first and on every call, which moves this printer off the legacy
            // fallback for good.
            SetBool(PrinterProfileInitializedKey(printerId), true);

            if (profile.KissPressureModifier is double kiss)
            {
                SetDouble(PrinterProfileKey("KissPressureModifier", printerId), kiss);
            }
            else
            {
                // A null modifier deletes its key, so the next GetPrinterProfile reads it back as
                // null instead of a stale number.
                RemoveKey(PrinterProfileKey("KissPressureModifier", printerId));
            }

            if (profile.PerfPressureModifier is double perf)
            {
                SetDouble(PrinterProfileKey("PerfPressureModifier", printerId), perf);
            }
            else
            {
                RemoveKey(PrinterProfileKey("PerfPressureModifier", printerId));
            }

            // Always stored; together with the flag and the two modifiers, one call makes up to
            // five file writes, each under its own lock.
            SetDouble(PrinterProfileKey("VerticalGapMultiplier", printerId), profile.VerticalGapMultiplier);
        }

        /// <summary>
        /// The resolved pressure pair for one media type at one printer —
        /// never clamped here; see <see cref="PressureModel.Resolve"/>.
        /// </summary>
        public static (double Kiss, double Perf) ResolvedPressure(string? printerId, CustomMediaTypeItem? media)
        {
            // A null or empty id uses the legacy fallback directly and skips the per-printer
            // lookup.
            var profile = string.IsNullOrEmpty(printerId)
                ? LegacyFallbackProfile()
                : GetPrinterProfile(printerId);
            // Every null on the way becomes 0: with no media and a profile kiss modifier of 1.5,
            // Resolve gets kiss arguments 0 and 1.5.
            return PressureModel.Resolve(
                media?.KissPressureModifier ?? 0,
                media?.PerfPressureModifier ?? 0,
                profile.KissPressureModifier ?? 0,
                profile.PerfPressureModifier ?? 0);
        }

        public static bool DefaultPerfCut
        {
            get => GetBool("defaultPerfCut", false);
            set => SetBool("defaultPerfCut", value);
        }

        public static bool DefaultPeelTabEnabled
        {
            get => GetBool("defaultPeelTabEnabled", false);
            set => SetBool("defaultPeelTabEnabled", value);
        }

        public static bool DefaultSingleOutline
        {
            get => GetBool("defaultSingleOutline", false);
            set => SetBool("defaultSingleOutline", value);
        }

        public static bool ShowCutOverlays
        {
            // The stored key is "showCutPreview", not the property name; changing the string would
            // orphan values already in users' files.
            get => GetBool("showCutPreview", true);
            set => SetBool("showCutPreview", value);
        }

        public static bool ShowSheetBackground
        {
            // Key "showBackground" differs from the property name; the key string is what existing
            // files hold.
            get => GetBool("showBackground", true);
            set => SetBool("showBackground", value);
        }

        public static bool DefaultCropRasterToCutLine
        {
            get => GetBool("defaultCropRasterToCutLine", true);
            set => SetBool("defaultCropRasterToCutLine", value);
        }

        public static double DefaultStickerGapMm
        {
            get => GetDouble("defaultStickerGapMM", 2.0);
            set => SetDouble("defaultStickerGapMM", value);
        }

        public static double DefaultSafetyMarginMm
        {
            get => GetDouble("defaultSafetyMarginMM", 0.8);
            set => SetDouble("defaultSafetyMarginMM", value);
        }

        // One-shot migration of the safety margin default from 2 → 0.8 mm.
        // Runs until the migration flag has been stored.
        internal static void MigrateSafetyMarginDefault()
        {
            lock (Gate)
            {
                // Once the flag is true the method returns at once, so a 2.0 stored after the
                // migration stays 2.0.
                if (Cache.TryGetValue("didMigrateDefaultSafetyMarginTo0_8", out var done)
                    && done.ValueKind == JsonValueKind.True)
                {
                    return;
                }

                // Only an exact stored 2.0 changes; an unset key already reads 0.8 through the
                // getter's fallback, and any other stored value, such as 1.5, is kept.
                if (Cache.TryGetValue("defaultSafetyMarginMM", out var el)
                    && el.ValueKind == JsonValueKind.Number
                    && el.GetDouble() == 2.0)
                {
                    Cache["defaultSafetyMarginMM"] = JsonSerializer.SerializeToElement(0.8);
                }

                // The flag is written even when nothing changed, so the migration body runs only
                // until its first completed call; both changes go out in one Save.
                Cache["didMigrateDefaultSafetyMarginTo0_8"] = JsonSerializer.SerializeToElement(true);
                Save();
            }
        }

        public static double DefaultPackMaxStickerSizeMm
        {
            get => GetDouble("defaultPackMaxStickerSizeMM", 45.0);
            set => SetDouble("defaultPackMaxStickerSizeMM", value);
        }

        public static bool DefaultPackAllowsRotation
        {
            get => GetBool("defaultPackAllowsRotation", true);
            set => SetBool("defaultPackAllowsRotation", value);
        }

        public static bool DefaultOvercutExteriorCorners
        {
            get => GetBool("defaultOvercutExteriorCorners", false);
            set => SetBool("defaultOvercutExteriorCorners", value);
        }

        public static double DefaultOvercutExtensionMm
        {
            get => GetDouble("defaultOvercutExtensionMM", 0.8);
            set => SetDouble("defaultOvercutExtensionMM", value);
        }

        public static double DefaultKissCutExtensionMm
        {
            // Clamped to 0–5 mm on read and on write: setting 7 stores 5, and a stored -1 from an
            // edited file reads as 0.
            get => Math.Clamp(GetDouble("defaultKissCutExtensionMM", 0.0), 0.0, 5.0);
            set => SetDouble("defaultKissCutExtensionMM", Math.Clamp(value, 0.0, 5.0));
        }

        // Perforated passes emit top-down instead of strictly bottom-up;
        // can be turned off.
        public static bool DefaultPreferTopDownPerfCutting
        {
            get => GetBool("defaultPreferTopDownPerfCutting", true);
            set => SetBool("defaultPreferTopDownPerfCutting", value);
        }

        // Library pane width, persisted.
        public static double LibraryColumnWidth
        {
            get => GetDouble("libraryColumnWidth", 286.0);
            set => SetDouble("libraryColumnWidth", value);
        }

        // Inspector pane width, persisted like LibraryColumnWidth.
        public static double InspectorColumnWidth
        {
            get => GetDouble("inspectorColumnWidth", 350.0);
            set => SetDouble("inspectorColumnWidth", value);
        }

        // Printer display-name overrides (user-chosen nicknames), persisted
        // as a JSON object.
        public static string PrinterDisplayNameOverridesJson
        {
            // The object is kept as JSON text inside a string value, not as a nested object; a
            // stored real object is not a string kind and reads as "{}".
            get => GetString("printerDisplayNameOverridesJSON", "{}");
            set => SetString("printerDisplayNameOverridesJSON", value);
        }

        // Last-picked printer's id, remembered for next launch. "" = unset.
        public static string PreferredPrinterId
        {
            get => GetString("preferredPrinterID", "");
            set => SetString("preferredPrinterID", value);
        }

        // Persisted Inspector section order per context key.
        public static string[] GetInspectorSectionOrder(string contextKey)
        {
            lock (Gate)
            {
                // Layout is one object under "inspectorSectionOrder" mapping each context key to
                // its array of section names; a missing context or a wrong kind at either level
                // gives an empty array.
                if (Cache.TryGetValue("inspectorSectionOrder", out var root) && root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty(contextKey, out var order) && order.ValueKind == JsonValueKind.Array)
                {
                    try
                    {
                        return order.EnumerateArray()
                            .Where(e => e.ValueKind == JsonValueKind.String)
                            .Select(e => e.GetString()!)
                            .ToArray();
                    }
                    catch
                    {
                    }
                }

                return Array.Empty<string>();
            }
        }

        public static void SetInspectorSectionOrder(string contextKey, string[] order)
        {
            lock (Gate)
            {
                Dictionary<string, string[]> ordersByContext;
                if (Cache.TryGetValue("inspectorSectionOrder", out var existing) && existing.ValueKind == JsonValueKind.Object)
                {
                    try
                    {
                        // The stored object is round-tripped through its raw text so other
                        // contexts' orders are kept; if any of them does not parse as a string
                        // array, the catch starts from an empty map and those contexts are dropped
                        // on save.
                        ordersByContext = JsonSerializer.Deserialize<Dictionary<string, string[]>>(existing.GetRawText()) ?? new();
                    }
                    catch
                    {
                        ordersByContext = new();
                    }
                }
                else
                {
                    ordersByContext = new();
                }

                // Replaces this context's order entirely; the other contexts are written back as
                // parsed.
                ordersByContext[contextKey] = order;
                Cache["inspectorSectionOrder"] = JsonSerializer.SerializeToElement(ordersByContext);
                Save();
            }
        }

        public static List<string> RecentDocuments
        {
            get
            {
                lock (Gate)
                {
                    // Builds a new list on every read, so changing the returned list does not
                    // touch the stored one; non-string entries are skipped.
                    if (Cache.TryGetValue("recentDocuments", out var el) && el.ValueKind == JsonValueKind.Array)
                    {
                        return el.EnumerateArray()
                            .Where(e => e.ValueKind == JsonValueKind.String)
                            .Select(e => e.GetString()!)
                            .ToList();
                    }

                    return new List<string>();
                }
            }
        }

        private const int MaxRecentDocuments = 10;

        public static void AddRecentDocument(string path)
        {
            // Null, empty or whitespace-only paths are ignored without saving.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            lock (Gate)
            {
                // Reads through RecentDocuments while holding Gate, which works because the lock
                // is reentrant. Any earlier entry equal to the path, ignoring case, is removed
                // before the path goes to the front, so adding "Notes" after "notes" leaves one
                // entry, spelled "Notes".
                var recent = RecentDocuments.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).ToList();
                recent.Insert(0, path);
                // Trims to the newest ten: with ten entries and a new path the list reaches eleven
                // and the oldest drops; re-adding an existing path keeps ten and trims nothing.
                if (recent.Count > MaxRecentDocuments)
                {
                    recent = recent.Take(MaxRecentDocuments).ToList();
                }

                Cache["recentDocuments"] = JsonSerializer.SerializeToElement(recent);
                Save();
            }
        }

        public static void ClearRecentDocuments()
        {
            lock (Gate)
            {
                // Stores an empty array rather than removing the key; both read back as an empty
                // list.
                Cache["recentDocuments"] = JsonSerializer.SerializeToElement(new List<string>());
                Save();
            }
        }

        /// <summary>Removes every printer's pressure offsets; the rest of each profile stays.</summary>
        internal static void ClearPrinterPressureOffsets()
        {
            lock (Gate)
            {
                // Keys are matched by prefix and suffix, so the initialized flag and
                // VerticalGapMultiplier survive; with the flag still set, GetPrinterProfile then
                // returns null modifiers, not the legacy offsets. ToList collects the keys first
                // because the dictionary cannot change while it is being enumerated.
                var keys = Cache.Keys.Where(k => k.StartsWith("printerProfile.", StringComparison.Ordinal)
                    && (k.EndsWith(".KissPressureModifier", StringComparison.Ordinal) || k.EndsWith(".PerfPressureModifier", StringComparison.Ordinal))).ToList();
                foreach (var key in keys) Cache.Remove(key);
                // No file write when nothing matched.
                if (keys.Count > 0) Save();
            }
        }

        internal static void RemoveKey(string key)
        {
            lock (Gate)
            {
                // Dictionary.Remove reports whether the key existed, so an absent key costs no
                // file write.
                if (Cache.Remove(key))
                {
                    Save();
                }
            }
        }

        internal static void AdoptLegacyPrinterSettings(string legacyId, string newId)
        {
            // Move per-printer calibration/profile settings from a legacy
            // id to the printer's stable id. Keys under the exact
            // "lastCalibration."/"printerProfile." prefixes are copied only
            // when the new id has no settings under that prefix yet; the
            // legacy keys are removed either way.
            string[] prefixes = ["lastCalibration.", "printerProfile."];
            lock (Gate)
            {
                var changed = false;
                foreach (var prefix in prefixes)
                {
                    // The trailing dot keeps a legacy id "P1" from matching the keys of printer
                    // "P10".
                    var legacyPrefix = prefix + legacyId + ".";
                    var matches = Cache.Keys.Where(k => k.StartsWith(legacyPrefix, StringComparison.Ordinal)).ToList();
                    if (matches.Count == 0)
                    {
                        continue;
                    }

                    var newPrefix = prefix + newId + ".";
                    // Checked once per prefix, before any copying, so the keys copied below do not
                    // flip it partway; because the rule is per prefix, calibration can be adopted
                    // while profile keys are not.
                    var newIdAlreadyHasSettings = Cache.Keys.Any(k => k.StartsWith(newPrefix, StringComparison.Ordinal));
                    foreach (var key in matches)
                    {
                        if (!newIdAlreadyHasSettings)
                        {
                            // The suffix after the legacy prefix is kept: with legacy id "old" and
                            // new id "X", "printerProfile.old.initialized" becomes
                            // "printerProfile.X.initialized".
                            Cache[newPrefix + key[legacyPrefix.Length..]] = Cache[key];
                        }

                        Cache.Remove(key);
                    }

                    // Set whenever legacy keys existed, even if none were copied, since removing
                    // them alone needs a save.
                    changed = true;
                }

                if (changed)
                {
                    Save();
                }
            }
        }

    }
}
