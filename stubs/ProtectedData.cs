/*
 * Stand-in for System.Security.Cryptography.ProtectedData, the Windows data-protection API, used
 * off Windows where the served package throws PlatformNotSupportedException. The library compiles
 * it only when it is not built on Windows. It holds just what SettingsStore calls, and does the real
 * work: AES-GCM under a random 256-bit key made once for the user and kept in the user's profile
 * folder (~/.clowder/data-protection.key, readable by that user alone). The entropy and scope are
 * bound in as associated data, so tampered data, other entropy or another key throw
 * CryptographicException, as the real one does.
 */
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    const int NonceSize = 12;
    const int TagSize = 16;

    /// <summary>Nonce, then tag, then cipher text.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(output.AsSpan(0, NonceSize), userData, output.AsSpan(NonceSize + TagSize),
            output.AsSpan(NonceSize, TagSize), Bound(optionalEntropy, scope));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is too short to be protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, Bound(optionalEntropy, scope));
        return plain;
    }

    static byte[] Bound(byte[]? entropy, DataProtectionScope scope) => [(byte)scope, .. entropy ?? []];

    /// <summary>Reads the user's key, making it on first use. When two callers race, the first move wins.</summary>
    static byte[] Key()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".clowder", "data-protection.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var file = new FileStream(temporary, options)) file.Write(key);
        try
        {
            File.Move(temporary, path);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            File.Delete(temporary);
            return File.ReadAllBytes(path);
        }
    }
}
