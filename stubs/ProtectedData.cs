// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData) off Windows, where the real
// package throws PlatformNotSupportedException. Compiled only off Windows; Windows uses the real
// package. It does the real work: data is sealed with AES-GCM under a random 256-bit key kept in
// the current user's profile (LocalApplicationData/ProtectedData/user.key, created on first use),
// and the caller's entropy is bound in as associated data. Data sealed under another user's key,
// with other entropy, or altered in any byte fails with CryptographicException, as DPAPI does.
// Only the members the code calls.
using System.IO;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly Lazy<byte[]> UserKey = new(LoadOrCreateUserKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        byte[] output = new byte[NonceSize + TagSize + userData.Length];
        Span<byte> nonce = output.AsSpan(0, NonceSize), tag = output.AsSpan(NonceSize, TagSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey.Value, TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), tag, optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey.Value, TagSize);
        // Throws AuthenticationTagMismatchException (a CryptographicException) for foreign or
        // tampered data and for entropy other than the one it was protected with.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateUserKey()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtectedData");
        string path = Path.Combine(dir, "user.key");
        Directory.CreateDirectory(dir);
        if (!File.Exists(path))
        {
            byte[] fresh = RandomNumberGenerator.GetBytes(32);
            try
            {
                // CreateNew, so a key another process wrote first is kept, not overwritten.
                using var stream = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                });
                stream.Write(fresh);
                return fresh;
            }
            catch (IOException) when (File.Exists(path)) { }
        }
        byte[] key = File.ReadAllBytes(path);
        if (key.Length != 32) throw new CryptographicException("The user's protection key is invalid.");
        return key;
    }
}
