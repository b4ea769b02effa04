/*
 * Loads, migrates and saves the launcher's settings as indented JSON, and encrypts and decrypts
 * stored passwords for the current Windows user. Load falls back to default settings when the file
 * is missing or unreadable, then always runs the single-login migration before returning. Save
 * writes a temporary file and renames it over the real one. Passwords are kept only as Base64 text
 * that ProtectPassword produces and UnprotectPassword reverses.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Clowder.Core;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SettingsStore
{
    /// <summary>
    /// Must stay identical between ProtectPassword and UnprotectPassword, or every stored password
    /// stops decrypting.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ClowderLauncher-current-user-v1");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;

    public SettingsStore(string? pathOverride = null) =>
        _path = pathOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClowderLauncher", "settings.json");

    public ClowderSettings Load()
    {
        ClowderSettings settings;
        try
        {
            // A file holding the JSON literal null deserializes to null, so it also yields default
            // settings.
            settings = File.Exists(_path)
                ? JsonSerializer.Deserialize<ClowderSettings>(File.ReadAllText(_path), Json) ?? new()
                : new ClowderSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            settings = new();
        }
        MigrateSingleLogin(settings);
        return settings;
    }

    public static void MigrateSingleLogin(ClowderSettings settings)
    {
        // Runs only once: after accounts exist, or when there is no old username, it does nothing.
        if (settings.Accounts.Count > 0 || string.IsNullOrWhiteSpace(settings.Username)) return;
        var worlds = settings.Worlds switch
        {
            WorldChoice.Both => new[] { ClowderWorld.World99, ClowderWorld.World75 },
            WorldChoice.World75 => [ClowderWorld.World75],
            WorldChoice.WorldBase => [ClowderWorld.WorldBase],
            _ => new[] { ClowderWorld.World99 }
        };
        foreach (var world in worlds)
        {
            var username = settings.WorldUsernames.TryGetValue(world, out var worldUsername) && !string.IsNullOrWhiteSpace(worldUsername)
                ? worldUsername
                : settings.Username;
            // The one old encrypted password is copied to every new account.
            settings.Accounts.Add(new ClowderAccount { World = world, Username = username, ProtectedPassword = settings.ProtectedPassword });
        }
        // Example: Worlds Both and LastWorld World75 give accounts [World99, World75], so
        // SelectedAccount becomes 1.
        var index = settings.Accounts.FindIndex(a => a.World == settings.LastWorld);
        settings.SelectedAccount = index >= 0 ? index : 0;
    }

    public void Save(ClowderSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        // If writing the temporary file fails, the existing settings file is left untouched.
        File.Move(temp, _path, true);
    }

    public static string ProtectPassword(string password) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser));
    public static string? UnprotectPassword(string protectedValue)
    {
        // Returns null for blank input, text that is not Base64, or data that fails to decrypt,
        // such as values from another user.
        if (string.IsNullOrWhiteSpace(protectedValue)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException) { return null; }
        catch (FormatException) { return null; }
    }
}
