/*
 * Tests for world facts (WorldInfo, WorldEndpoint, SkinLayout and DisplaySettings) and for
 * endpoint overrides read from clowder-hosts.json. They also cover SettingsStore loading, saving,
 * migration and password protection, RuntimePaths, and JSON round trips of the account records.
 * Each test writes its own files under a fresh temporary folder, so no result depends on test
 * order. The override tests pair a valid file with invalid ones to show which readers throw and
 * which fall back.
 */
using System.Text.Json;
using Clowder.Core;
using static Clowder.Tests.Make;

namespace Clowder.Tests;

public class WorldAndSettingsTests
{
    [Fact]
    public void World_facts_follow_each_world()
    {
        Assert.Equal(("Clowder Base", "base", "75 Base"), (WorldInfo.Name(ClowderWorld.WorldBase), WorldInfo.Key(ClowderWorld.WorldBase), WorldInfo.Title(ClowderWorld.WorldBase)));
        // Only the base world has its own loader, while 75 and 99 share ClowderBootLoader.exe.
        Assert.Equal("ClowderBaseLoader.exe", WorldInfo.LoaderFile(ClowderWorld.WorldBase));
        Assert.Equal("ClowderBootLoader.exe", WorldInfo.LoaderFile(ClowderWorld.World75));
        Assert.Equal(43101, WorldEndpoint.For(ClowderWorld.World75).ViewPort);
        Assert.Equal((43220, 43240), (WorldEndpoint.For(ClowderWorld.WorldBase).ProfilePort, WorldEndpoint.For(ClowderWorld.WorldBase).IrcPort));
        Assert.Same(SkinLayout.World99, SkinLayout.For(ClowderWorld.World99));
        // The base world reuses the World75 skin layout instance itself.
        Assert.Same(SkinLayout.World75, SkinLayout.For(ClowderWorld.WorldBase));
        // A small area gives a fitted scale below 1, and a large enough area returns
        // PreferredScale instead.
        Assert.Equal(0.390625, SkinLayout.ScaleToFit(600, 400));
        Assert.Equal(SkinLayout.PreferredScale, SkinLayout.ScaleToFit(1000, 800));
        // Status ports come back as (AuthPort, DataPort). For World99 these are 43231 and 43230,
        // the same auth and data ports that appear in its boot command.
        Assert.Equal((43231, 43230), SkinLayout.StatusPorts(WorldEndpoint.World99));
        var display = new DisplaySettings(1920, 1080, 2.0, false);
        // 1920×1080 at scale 2 halves to 960×540.
        Assert.Equal((960, 540), (display.MenuWidth, display.MenuHeight));
        var small = new DisplaySettings(800, 600, 2.0, false);
        // Halving 800×600 would give 400×300, but the expected menu is 640×480, so small screens
        // get a larger menu than plain division gives.
        Assert.Equal((640, 480), (small.MenuWidth, small.MenuHeight));
    }

    /// <summary>
    /// Writes the override file into a fresh folder and returns that folder, which the override
    /// readers take as their root.
    /// </summary>
    private static string Hosts(string json)
    {
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "clowder-hosts.json"), json);
        return dir;
    }

    [Fact]
    public void Endpoint_override_takes_a_loopback_world_and_keeps_built_in_ones()
    {
        // SkipUpdates is accepted together with a loopback host, and the built-in display name is
        // kept.
        var dir = Hosts("""{"World99":{"Host":"127.0.0.1","ViewPort":54001,"DataPort":54230,"AuthPort":54231,"SkipUpdates":true}}""");
        var endpoint = EndpointOverrides.Load(dir, ClowderWorld.World99);
        Assert.Equal(("127.0.0.1", 54001, 54230, 54231, true), (endpoint.Host, endpoint.ViewPort, endpoint.DataPort, endpoint.AuthPort, endpoint.SkipUpdates));
        Assert.Equal("Clowder 99", endpoint.DisplayName);
        // Worlds absent from the file, and folders without the file, get the built-in endpoint
        // instance itself.
        Assert.Same(WorldEndpoint.World75, EndpointOverrides.Load(dir, ClowderWorld.World75));
        Assert.Same(WorldEndpoint.WorldBase, EndpointOverrides.Load(TempDir(), ClowderWorld.WorldBase));
    }

    [Fact]
    public void Endpoint_override_refuses_bad_ports_remote_bypass_and_empty_files()
    {
        // A view port of zero makes the entry invalid.
        var badPort = Hosts("""{"World75":{"Host":"127.0.0.1","ViewPort":0,"DataPort":1,"AuthPort":2}}""");
        Assert.Contains("invalid host or port", Assert.Throws<InvalidDataException>(() => EndpointOverrides.Load(badPort, ClowderWorld.World75)).Message);
        // Skipping updates toward a non-loopback host is refused.
        var remote = Hosts("""{"World99":{"Host":"play.elsewhere.example","ViewPort":1,"DataPort":2,"AuthPort":3,"SkipUpdates":true}}""");
        Assert.Contains("loopback", Assert.Throws<InvalidDataException>(() => EndpointOverrides.Load(remote, ClowderWorld.World99)).Message);
        // A file whose JSON is null is refused. Malformed JSON lets the JsonException through,
        // unlike the readers in the next test, which fall back.
        Assert.Throws<InvalidDataException>(() => EndpointOverrides.Load(Hosts("null"), ClowderWorld.World99));
        Assert.Throws<JsonException>(() => EndpointOverrides.Load(Hosts("{broken"), ClowderWorld.World99));
    }

    [Fact]
    public void Other_overrides_fall_back_where_the_file_does_not_qualify()
    {
        // The other readers take a value only when it qualifies. Otherwise they return the
        // fallback, or null in the case of SettingsFile.
        var fallback = new Uri("https://fallback.example/api/");
        var settingsFile = Path.Combine(TempDir(), "settings.json");
        // These values qualify: a loopback account API, an https channel on a subdomain of
        // game-host.example, and an absolute settings path.
        var good = Hosts(JsonSerializer.Serialize(new
        {
            AccountApi = "http://127.0.0.1:5000/api/", ClientChannel = "https://cdn.game-host.example/launcher/next.json", SettingsFile = settingsFile,
        }));
        Assert.Equal(new Uri("http://127.0.0.1:5000/api/"), EndpointOverrides.AccountApi(good, fallback));
        Assert.Equal(new Uri("https://cdn.game-host.example/launcher/next.json"), EndpointOverrides.ClientChannel(good, fallback));
        Assert.True(EndpointOverrides.HasClientChannel(good));
        Assert.Equal(settingsFile, EndpointOverrides.SettingsFile(good));

        // These values do not qualify: a remote API host, a host that merely ends in
        // game-host.example without being a subdomain, and a relative settings path.
        var bad = Hosts("""{"AccountApi":"https://api.elsewhere.example/","ClientChannel":"https://xgame-host.example/c.json","SettingsFile":"relative/settings.json"}""");
        Assert.Equal(fallback, EndpointOverrides.AccountApi(bad, fallback));
        Assert.Equal(fallback, EndpointOverrides.ClientChannel(bad, fallback));
        Assert.False(EndpointOverrides.HasClientChannel(bad));
        Assert.Null(EndpointOverrides.SettingsFile(bad));

        // Malformed JSON does not throw here, and each reader falls back.
        var broken = Hosts("{broken");
        Assert.Equal(fallback, EndpointOverrides.AccountApi(broken, fallback));
        Assert.Equal(fallback, EndpointOverrides.ClientChannel(broken, fallback));
        Assert.Null(EndpointOverrides.SettingsFile(broken));
    }

    [Fact]
    public void Settings_load_defaults_for_missing_damaged_or_null_files()
    {
        var dir = TempDir();
        // A missing file (null content), malformed JSON and a JSON null all load defaults: no
        // account selected (-1), loader Ashita, no accounts and no controller values.
        foreach (var content in new string?[] { null, "{ not json", "null" })
        {
            var path = Path.Combine(dir, Guid.NewGuid() + ".json");
            if (content is not null) File.WriteAllText(path, content);
            var settings = new SettingsStore(path).Load();
            Assert.Equal((-1, "Ashita", 0), (settings.SelectedAccount, settings.Loader, settings.Accounts.Count));
            Assert.Empty(settings.Controller.ProfileValues());
        }
    }

    [Fact]
    public void Single_login_migrates_to_one_account_per_world_once()
    {
        // Worlds is set to Both, and only World75 has a per-world name.
        var settings = new ClowderSettings
        {
            Username = "old", Worlds = WorldChoice.Both, LastWorld = ClowderWorld.World75, ProtectedPassword = "secret",
            WorldUsernames = { [ClowderWorld.World75] = "old75" },
        };
        SettingsStore.MigrateSingleLogin(settings);
        // World99 takes the single Username and World75 its per-world name, and both share the
        // protected password. SelectedAccount 1 points at World75, the last world played.
        Assert.Equal(new[] { (ClowderWorld.World99, "old", "secret"), (ClowderWorld.World75, "old75", "secret") },
            settings.Accounts.Select(a => (a.World, a.Username, a.ProtectedPassword!)));
        Assert.Equal(1, settings.SelectedAccount);
        // A second migration adds nothing, since the accounts already exist.
        SettingsStore.MigrateSingleLogin(settings);
        Assert.Equal(2, settings.Accounts.Count);
    }

    [Fact]
    public void Settings_saved_are_loaded_back()
    {
        // The nested folder does not exist yet, so Save must create it.
        var path = Path.Combine(TempDir(), "nested", "settings.json");
        var store = new SettingsStore(path);
        var saved = new ClowderSettings
        {
            InstallRoot = "/games/clowder", LastWorld = ClowderWorld.WorldBase, SelectedAccount = 0, Display = new(2560, 1440, 2, true),
            Accounts = { new ClowderAccount { Username = "alice", World = ClowderWorld.WorldBase, CreateOnFirstPlay = true } },
            Controller = new ControllerSettings { PadMode = "2", PadGuid = "{ABC}" },
        };
        store.Save(saved);
        var loaded = store.Load();
        Assert.Equal(("/games/clowder", ClowderWorld.WorldBase, 0, saved.Display), (loaded.InstallRoot, loaded.LastWorld, loaded.SelectedAccount, loaded.Display));
        Assert.Equal(("alice", ClowderWorld.WorldBase, true), (loaded.Accounts[0].Username, loaded.Accounts[0].World, loaded.Accounts[0].CreateOnFirstPlay));
        // Only controller values that were set appear in the profile values.
        Assert.Equal(new Dictionary<string, string> { ["padmode000"] = "2", ["padguid000"] = "{ABC}" }, loaded.Controller.ProfileValues());
        // No .tmp file remains after saving.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void Runtime_paths_send_test_mode_to_the_temp_folder()
    {
        // In test mode both the install root and the settings file live under a per-user folder in
        // the temp directory. Outside test mode there is no settings path.
        var testRoot = Path.Combine(Path.GetTempPath(), "ClowderLauncher-Test", Environment.UserName);
        Assert.Equal(testRoot, RuntimePaths.DefaultInstallRoot(true));
        Assert.Equal(Path.Combine(testRoot, "settings.json"), RuntimePaths.SettingsPath(true));
        Assert.Null(RuntimePaths.SettingsPath(false));
        Assert.EndsWith(Path.Combine("Clowder", "Game"), RuntimePaths.DefaultInstallRoot(false));
    }

    [Fact]
    public void Saved_passwords_are_protected_and_refused_when_damaged()
    {
        var protectedText = SettingsStore.ProtectPassword("hunter2 and more");
        // Neither the stored text nor its decoded bytes contain the password.
        Assert.DoesNotContain("hunter2", protectedText);
        Assert.DoesNotContain("hunter2", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(protectedText)));
        Assert.Equal("hunter2 and more", SettingsStore.UnprotectPassword(protectedText));

        // Flipping one bit in the last byte makes unprotecting return null. A five-byte blob,
        // blank text and text that is not base64 also return null, and none of them throw.
        var tampered = Convert.FromBase64String(protectedText);
        tampered[^1] ^= 1;
        Assert.Null(SettingsStore.UnprotectPassword(Convert.ToBase64String(tampered)));
        Assert.Null(SettingsStore.UnprotectPassword(Convert.ToBase64String(new byte[5])));
        Assert.Null(SettingsStore.UnprotectPassword("  "));
        Assert.Null(SettingsStore.UnprotectPassword("not base64!"));
    }

    [Fact]
    public void Account_records_serialize_and_read_back()
    {
        // Enums, numbers, job strings and a boolean are all included, so every field kind must
        // survive the JSON round trip. The records compare by value.
        var character = new CharacterRequest("Ayame", CharacterRace.Mithra, CharacterGender.Female, 3, 1, CharacterSize.Medium,
            "WAR", "MNK", StartingCity.Windurst, ShadowJob.None, true);
        var request = new ProvisionRequest([new ProvisionWorldRequest(ClowderWorld.World75, "alice", "pw", character)]);
        var back = JsonSerializer.Deserialize<ProvisionRequest>(JsonSerializer.Serialize(request))!;
        Assert.Equal(request.Worlds[0], back.Worlds[0]);
        var result = JsonSerializer.Deserialize<ProvisionResponse>(JsonSerializer.Serialize(new ProvisionResponse([new ProvisionResult(ClowderWorld.World99, false, "taken")])))!;
        Assert.Equal(new ProvisionResult(ClowderWorld.World99, false, "taken"), result.Results[0]);
        Assert.Equal(new NameAvailability(ClowderWorld.WorldBase, true, ""),
            JsonSerializer.Deserialize<NameAvailability>(JsonSerializer.Serialize(new NameAvailability(ClowderWorld.WorldBase, true, ""))));
        // The status code passed to the exception is exposed as Status.
        Assert.Equal(409, new AccountApiException("taken", 409).Status);
    }
}
