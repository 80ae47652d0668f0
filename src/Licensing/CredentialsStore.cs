using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriroLia.Licensing;

/// <summary>
/// Per-printer device credentials (device id and key, by printer serial), kept in
/// LocalApplicationData\BriroLia\device-credentials.dat and protected for the current user.
/// </summary>
internal static class CredentialsStore
{
    internal sealed record DeviceCredentials(string DeviceID, string DeviceKey);

    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroLia", "device-credentials.dat");

    /// <summary>The stored credentials of a printer, or null when there are none or the file can't be read.</summary>
    internal static DeviceCredentials? ReadDevice(string serial)
    {
        lock (Gate) { return Load().GetValueOrDefault(serial); }
    }

    internal static void WriteDevice(string serial, string deviceId, string deviceKey)
    {
        lock (Gate)
        {
            var all = Load();
            all[serial] = new DeviceCredentials(deviceId, deviceKey);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var sealedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(all), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, sealedBytes);
        }
    }

    private static Dictionary<string, DeviceCredentials> Load()
    {
        try
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Dictionary<string, DeviceCredentials>>(Encoding.UTF8.GetString(bytes)) ?? new();
        }
        catch
        {
            return new();
        }
    }
}
