/*
 * Keeps a case-insensitive set of trusted printer serials, a serial-to-name map and a trusted-only
 * flag in one process-wide instance, persisted as JSON under the local application data folder.
 * Each read or write method takes one lock and loads the file lazily on first use. Writers then
 * save and raise Changed only when something actually changed, and they raise it after the lock is
 * released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BriroLia.Device;

/// <summary>Serial numbers of printers the user trusted ("connect automatically"),
/// persisted under %LOCALAPPDATA%\BriroLia. Drives the trusted-only auto-connect
/// mode.</summary>
public sealed class KnownPrinterStore
{
    /// <summary>
    /// The private constructor prevents other instances, so every caller shares this one in-memory
    /// state and lock.
    /// </summary>
    public static KnownPrinterStore Shared { get; } = new();

    /// <summary>
    /// Recomputed on each access as known-printers.json inside a BriroLia folder under local
    /// application data.
    /// </summary>
    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "known-printers.json");

    /// <summary>
    /// Guards every field below, including the one-time load flag.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// OrdinalIgnoreCase makes "ab12" and "AB12" the same serial; Load swaps in a new set but keeps
    /// this comparer.
    /// </summary>
    private HashSet<string> _trustedSerials = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _displayNames = new(StringComparer.OrdinalIgnoreCase); // serial → friendly name
    /// <summary>
    /// Set before the file is read, so a missing or unreadable file is not retried for the rest of
    /// the process.
    /// </summary>
    private bool _loaded;
    /// <summary>True (default) = auto-connect only printers in the trusted list; false = connect to any printer.</summary>
    private bool _trustedOnlyMode = true;

    private KnownPrinterStore()
    {
    }

    public event Action? Changed;

    /// <summary>
    /// Null or blank serials are never trusted; others are trimmed first, so " AB12 " matches a
    /// stored "ab12".
    /// </summary>
    public bool IsTrusted(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return false;
        lock (_lock)
        {
            Load();
            return _trustedSerials.Contains(serial.Trim());
        }
    }

    public bool TrustedOnlyMode
    {
        get { lock (_lock) { Load(); return _trustedOnlyMode; } }
        set
        {
            lock (_lock)
            {
                Load();
                // Assigning the current value returns here, without saving or raising Changed.
                if (_trustedOnlyMode == value) return;
                _trustedOnlyMode = value;
                Save();
            }
            Changed?.Invoke();
        }
    }

    public void Trust(string serial)
    {
        // The serial must be non-null; after trimming, whitespace-only input is ignored.
        serial = serial.Trim();
        if (serial.Length == 0) return;
        bool changed;
        lock (_lock)
        {
            Load();
            // Add returns false for a duplicate, compared case-insensitively, so trusting a serial
            // twice neither saves nor notifies.
            changed = _trustedSerials.Add(serial);
            if (changed) Save();
        }
        if (changed) Changed?.Invoke();
    }

    public void Revoke(string serial)
    {
        serial = serial.Trim();
        if (serial.Length == 0) return;
        bool changed;
        lock (_lock)
        {
            Load();
            // False when the serial was not trusted, which leaves the file and listeners
            // untouched.
            changed = _trustedSerials.Remove(serial);
            if (changed) Save();
        }
        if (changed) Changed?.Invoke();
    }

    public void Clear()
    {
        bool changed;
        lock (_lock)
        {
            Load();
            // Only the trusted list is emptied; display names and the mode are kept.
            changed = _trustedSerials.Count > 0;
            if (changed)
            {
                _trustedSerials.Clear();
                Save();
            }
        }
        if (changed) Changed?.Invoke();
    }

    public IReadOnlyList<string> TrustedSerials()
    {
        lock (_lock)
        {
            Load();
            // Returns a copy in hash-set order, not sorted, so callers can keep it while the set
            // changes.
            return [.. _trustedSerials];
        }
    }

    /// <summary>A friendly name set for a serial, or null.</summary>
    public string? GetDisplayName(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return null;
        lock (_lock)
        {
            Load();
            // A stored blank name is treated the same as no entry.
            return _displayNames.TryGetValue(serial.Trim(), out var n) && !string.IsNullOrWhiteSpace(n) ? n : null;
        }
    }

    public void SetDisplayName(string? serial, string? name)
    {
        if (string.IsNullOrWhiteSpace(serial)) return;
        var key = serial.Trim();
        // Null or blank names become empty, which removes the entry below.
        var value = name?.Trim() ?? "";
        bool changed;
        lock (_lock)
        {
            Load();
            if (value.Length == 0)
                changed = _displayNames.Remove(key);
            else
            {
                // The key lookup ignores case, but names compare exactly, so renaming "Desk" to
                // "desk" counts as a change and saves.
                changed = !_displayNames.TryGetValue(key, out var prev) || prev != value;
                if (changed) _displayNames[key] = value;
            }
            if (changed) Save();
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Callers hold _lock. Any I/O or parse exception is swallowed, keeping the fields read so far
    /// and defaults for the rest.
    /// </summary>
    private void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(StorePath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(StorePath));

            // Object format: {"trustedSerials": [...], "trustedOnlyMode": bool,
            // "displayNames": {"serial": "name"}}.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                // A raw array holds just the list, with the default mode (trusted-only).
                _trustedSerials = new HashSet<string>(
                    doc.RootElement.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s))!,
                    StringComparer.OrdinalIgnoreCase);
                // Display names stay empty for this format.
                return;
            }
            // Any other root, such as a number or string, keeps every default.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;

            // Each property is optional and must have the expected kind, otherwise its default
            // stays; null or blank serials are dropped.
            if (doc.RootElement.TryGetProperty("trustedSerials", out var arr) && arr.ValueKind == JsonValueKind.Array)
                _trustedSerials = new HashSet<string>(
                    arr.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s))!,
                    StringComparer.OrdinalIgnoreCase);
            if (doc.RootElement.TryGetProperty("trustedOnlyMode", out var mode) &&
                mode.ValueKind is JsonValueKind.True or JsonValueKind.False)
                _trustedOnlyMode = mode.GetBoolean();
            if (doc.RootElement.TryGetProperty("displayNames", out var names) && names.ValueKind == JsonValueKind.Object)
            {
                _displayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in names.EnumerateObject())
                {
                    // Non-string values are skipped, so {"X1": 5} adds no name.
                    var v = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(v)) _displayNames[p.Name] = v;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Callers hold _lock. All three fields are written every time, producing the object format
    /// that Load reads back.
    /// </summary>
    private void Save()
    {
        var data = new Dictionary<string, object?>
        {
            ["trustedSerials"] = _trustedSerials.ToArray(),
            ["trustedOnlyMode"] = _trustedOnlyMode,
            ["displayNames"] = _displayNames,
        };
        // A failure here is not caught, so it propagates to the mutator after memory has already
        // changed, and Changed is not raised.
        AtomicFile.WriteAllText(StorePath, JsonSerializer.Serialize(data));
    }
}
