/*
 * Keeps a small string-to-string map of licensing and trial state. The map is loaded once into
 * memory on first use, and after every change it is rewritten in full to a per-user file, all
 * under one lock. On disk it is a 32-byte HMAC-SHA256 tag followed by sorted JSON, with the whole
 * blob wrapped by DPAPI for the current user. Load reverses those steps and treats any failure as
 * an empty store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace BriroLia.NativeCore;

/// <summary>
/// HMAC-protected persisted store. The value is presented opaquely as a
/// String/nil; the consuming layer maps it to its domain type. Storage is an
/// HMAC-authenticated JSON file, additionally protected for the current user.
/// </summary>
internal static class LicenseStore
{
    /// <summary>
    /// Covers each mutation together with its file rewrite, so one caller's Persist cannot
    /// interleave with another's change.
    /// </summary>
    private static readonly object Gate = new object();

    /// <summary>
    /// Serves as both the HMAC key and the DPAPI entropy, so Load and Persist must share it;
    /// changing it makes existing files read as empty.
    /// </summary>
    private static readonly byte[] Secret = new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia");

    private static readonly string FilePath = Path.Combine(Dir, "license.dat");

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Secret, Dir and FilePath,
    /// which Load reads.
    /// </summary>
    private static Dictionary<string, string> cache = Load();

    public static string? Read(StoreKey key)
    {
        lock (Gate) { return cache.GetValueOrDefault(KeyName(key)); }
    }

    public static void Write(StoreKey key, string value)
    {
        lock (Gate)
        {
            // The map changes before Persist runs, so if Persist throws, the new value stays in
            // memory but not on disk.
            cache[KeyName(key)] = value;
            Persist();
        }
    }

    public static void Delete(StoreKey key)
    {
        lock (Gate)
        {
            cache.Remove(KeyName(key));
            Persist();
        }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            Directory.CreateDirectory(Dir);

            // Remove the old plaintext fallback file entirely (no migration).
            string oldJson = Path.Combine(Dir, "license.json");
            if (File.Exists(oldJson))
            {
                File.Delete(oldJson);
            }

            if (!File.Exists(FilePath))
            {
                return new Dictionary<string, string>();
            }
            // Unprotect throws if the blob was not protected for this user, and the catch turns
            // that into an empty store.
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Secret, DataProtectionScope.CurrentUser);
            // The first 32 bytes are the SHA-256 tag, so a blob of 32 bytes or fewer has no JSON
            // to check.
            if (raw.Length <= 32)
            {
                return new Dictionary<string, string>();
            }
            byte[] tag = raw[..32];
            byte[] payload = raw[32..];
            byte[] expected = HMACSHA256.HashData(Secret, payload);
            if (!tag.SequenceEqual(expected))
            {
                return new Dictionary<string, string>(); // tampered / wrong secret
            }
            return JsonSerializer.Deserialize<Dictionary<string, string>>(payload)
                   ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    private static void Persist()
    {
        Directory.CreateDirectory(Dir);
        // Keys are sorted before serializing, and the tag covers exactly these bytes, which Load
        // recomputes.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
            cache.OrderBy((KeyValuePair<string, string> kv) => kv.Key).ToDictionary(kv => kv.Key, kv => kv.Value));
        byte[] tag = HMACSHA256.HashData(Secret, payload);
        byte[] protectedBytes = ProtectedData.Protect(tag.Concat(payload).ToArray(), Secret, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, protectedBytes);
    }

    /// <summary>
    /// The short names are what the file stores, so renaming one strands values written under the
    /// old name; unmapped keys use the enum member's name.
    /// </summary>
    private static string KeyName(StoreKey key)
    {
        return key switch
        {
            StoreKey.FirstLaunch => "sc.fl",
            StoreKey.PrintCount => "sc.pc",
            StoreKey.DailyPrintDate => "sc.dpd",
            StoreKey.DailyPrintCount => "sc.dpc",
            StoreKey.TrialExhausted => "sc.tx",
            StoreKey.AppliedGrants => "sc.ag",
            StoreKey.GrantWindowUntil => "sc.gw",
            StoreKey.LicenseEmail => "sc.le",
            StoreKey.RegistrationKey => "sc.rk",
            StoreKey.LicenseToken => "sc.lt",
            StoreKey.LicenseId => "sc.li",
            StoreKey.LicenseType => "sc.lty",
            StoreKey.TokenExpiresAt => "sc.tea",
            StoreKey.LastValidatedAt => "sc.lva",
            StoreKey.RenewsAt => "sc.ra",
            StoreKey.DeviceId => "sc.did",
            StoreKey.LicenseCanceled => "sc.lca",
            StoreKey.LicenseAccessUntil => "sc.lau",
            StoreKey.HasSubscription => "sc.hs",
            _ => key.ToString()
        };
    }
}
