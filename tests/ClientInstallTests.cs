/*
 * Tests the client install against a small release served from this machine. Release builds the
 * channel, manifest, one installer part, one update pack and an Ashita archive, and registers each
 * with a FileServer. Each test fetches the channel first, then drives ClientInstallEngine. The
 * game test installs, damages the tree and installs again, checking that the tree is repaired,
 * unlisted game files are removed and the player's files are kept. The other tests cover a file
 * that never verifies, the Ashita upgrade path, the file policy, the path layout and the
 * non-Windows registration branches. The server's per-path fetch counts show when a rerun reuses
 * what it already has.
 */
using System.Text.Json;
using Clowder.Core.Client;
using static Clowder.Tests.Make;

namespace Clowder.Tests;

/// <summary>A small release served on this machine: channel, manifest, one installer part, one update pack and Ashita.</summary>
public sealed class Release : IDisposable
{
    /// <summary>
    /// Every served file is added here; Add returns the address it is served at, which the manifest
    /// stores as the installer part's Url.
    /// </summary>
    public FileServer Server { get; } = new();
    /// <summary>
    /// The channel sits under launcher/, so its relative Urls resolve there: pack.zip becomes
    /// launcher/pack.zip, as the first test checks.
    /// </summary>
    public Uri Channel => new(Server.Base, "launcher/client-current.json");

    /// <summary>
    /// releaseId lets a test serve another release. wrongBaseHash replaces FFXiMain.dll's listed
    /// fingerprint, so that file can never verify.
    /// </summary>
    public Release(string releaseId = "r1", string? wrongBaseHash = null)
    {
        // Each file's content is a short, distinct text, so a test can read a file and tell which
        // source it came from. old1 is the installer's copy of ROM/1/1.DAT and pack1 is the
        // update's copy.
        var (main, rom0, pack1, old1, viewer) = (Bytes("main dll"), Bytes("rom 0"), Bytes("pack rom 1"), Bytes("old rom 1"), Bytes("viewer dll"));
        // The part nests the game, viewer and card-game folders under SquareEnix, and the lay-out
        // step finds each of them by folder name.
        var part = Zip(("SquareEnix/FINAL FANTASY XI/FFXiMain.dll", main), ("SquareEnix/FINAL FANTASY XI/ROM/0/0.DAT", rom0),
            ("SquareEnix/FINAL FANTASY XI/ROM/1/1.DAT", old1), ("SquareEnix/PlayOnlineViewer/viewer/app.dll", viewer),
            ("SquareEnix/TetraMaster/tetra.bin", Bytes("cards")));
        // The pack holds one entry, named by its content's fingerprint rather than by a path.
        var pack = Zip((Sha(pack1), pack1));
        // Everything sits under one Ashita-4.1 top folder, which the install strips. The two
        // config files show which paths keep the player's copy.
        var ashita = Zip(("Ashita-4.1/Ashita-cli.exe", Bytes("ashita")), ("Ashita-4.1/config/boot/example.ini", Bytes("shipped")),
            ("Ashita-4.1/config/ashita/ashita.ini", Bytes("new ashita")), ("Ashita-4.1/plugins/a.dll", Bytes("plugin")));
        // ROM/1/1.DAT is listed with the pack's content and source "pack", so the installer's
        // older copy has to be replaced before verification passes. The two base files come
        // straight from the part.
        List<ManifestFile> ffxi =
        [
            new("FFXiMain.dll", main.Length, wrongBaseHash ?? Sha(main), "base"), new("ROM/0/0.DAT", rom0.Length, Sha(rom0), "base"),
            new("ROM/1/1.DAT", pack1.Length, Sha(pack1), "pack"),
        ];
        // FfxiTreeSha256 is built from this same list with backslash paths, the form
        // TreeHasher.List gives for files on disk.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new ClientManifest
        {
            ReleaseId = releaseId, Ffxi = ffxi, Pol = [new("viewer/app.dll", viewer.Length, Sha(viewer), "base")],
            SquareInstaller = [new InstallerPart(Server.Add("parts/part1.zip", part).ToString(), part.Length, Sha(part))],
            FfxiTreeSha256 = TreeHasher.TreeIdentity(ffxi.Select(f => (f.P.Replace('/', '\\'), f.Bytes, f.Sha256))),
        }, ClientManifest.Json);
        // Served under launcher/ so the channel's relative manifest Url resolves to it.
        Server.Add("launcher/manifest.json", manifest);
        Server.Add("launcher/pack.zip", pack);
        Server.Add("launcher/ashita.zip", ashita);
        // The manifest's fingerprint is given in lower case. Ashita's Url is absolute while the
        // manifest and pack Urls are relative to the channel.
        Server.Add("launcher/client-current.json", JsonSerializer.SerializeToUtf8Bytes(new ClientChannel
        {
            ReleaseId = releaseId, AshitaVersion = "4.1",
            Manifest = new RemoteFile { Url = "manifest.json", Bytes = manifest.Length, Sha256 = Sha(manifest).ToLowerInvariant() },
            Pack = new RemoteFile { Url = "pack.zip", Bytes = pack.Length, Sha256 = Sha(pack) },
            Ashita = new RemoteFile { Url = new Uri(Server.Base, "launcher/ashita.zip").ToString(), Bytes = ashita.Length, Sha256 = Sha(ashita) },
        }, ClientManifest.Json));
    }

    /// <summary>
    /// Goes through the real ClientChannel.FetchAsync, so a channel holding only a manifest and a
    /// pack fails here just as it would in setup.
    /// </summary>
    public Task<ClientChannel> FetchAsync(HttpClient http) => ClientChannel.FetchAsync(http, Channel, default);

    public void Dispose() => Server.Dispose();
}

public class ClientInstallTests
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Drops every report, for runs whose progress is not checked.
    /// </summary>
    private static readonly IProgress<StepProgress> Quiet = new SyncProgress<StepProgress>(_ => { });

    /// <summary>A launcher folder whose game folder exists but whose viewer folder does not, so the base is laid out.</summary>
    private static ClientPaths Fresh()
    {
        var paths = new ClientPaths(TempDir());
        Directory.CreateDirectory(paths.FfxiDir);
        return paths;
    }

    [Fact]
    public async Task Channel_and_manifest_are_fetched_and_checked()
    {
        using var release = new Release();
        var channel = await release.FetchAsync(Http);
        Assert.Equal(new Uri(release.Server.Base, "launcher/pack.zip"), channel.Resolve(channel.Pack));
        Assert.Equal(new Uri(release.Server.Base, "launcher/ashita.zip"), channel.Resolve(channel.Ashita));
        var manifest = await ClientManifest.FetchAsync(Http, channel, default);
        // The release id and the three listed game files come through unchanged.
        Assert.Equal(("r1", 3), (manifest.ReleaseId, manifest.Ffxi.Count));
        // Only the file whose source is "pack" counts as a pack file.
        Assert.True(ClientManifest.IsPackFile(manifest.Ffxi[2]));
        Assert.False(ClientManifest.IsPackFile(manifest.Ffxi[0]));

        // With the expected fingerprint changed, the unchanged manifest fails its check.
        channel.Manifest.Sha256 = Sha(Bytes("something else"));
        Assert.Contains("did not match its fingerprint", (await Assert.ThrowsAsync<InvalidDataException>(() => ClientManifest.FetchAsync(Http, channel, default))).Message);
        // A manifest holding only its release and game files is refused as incomplete, even though
        // its fingerprint matches.
        var empty = JsonSerializer.SerializeToUtf8Bytes(new ClientManifest { ReleaseId = "r1", Ffxi = manifest.Ffxi }, ClientManifest.Json);
        channel.Manifest = new RemoteFile { Url = release.Server.Add("launcher/empty.json", empty).ToString(), Sha256 = Sha(empty) };
        Assert.Contains("incomplete", (await Assert.ThrowsAsync<InvalidDataException>(() => ClientManifest.FetchAsync(Http, channel, default))).Message);

        // The served channel is replaced by one with no release id, Ashita version or Ashita file,
        // so fetching it fails as not ready.
        release.Server.Add("launcher/client-current.json", JsonSerializer.SerializeToUtf8Bytes(new ClientChannel { Manifest = channel.Manifest, Pack = channel.Pack }, ClientManifest.Json));
        Assert.Contains("not ready yet", (await Assert.ThrowsAsync<InvalidDataException>(() => release.FetchAsync(Http))).Message);
    }

    [Fact]
    public async Task Game_install_lays_out_patches_verifies_and_repairs()
    {
        using var release = new Release();
        var channel = await release.FetchAsync(Http);
        var paths = Fresh();
        var engine = new ClientInstallEngine(paths, Http);
        // Unpack and lay-out report from Task.Run workers, so the collected steps need a
        // thread-safe bag.
        var steps = new System.Collections.Concurrent.ConcurrentBag<StepProgress>();

        await engine.InstallGameAsync(channel, new SyncProgress<StepProgress>(steps.Add), default);

        Assert.Equal("r1", engine.InstalledRelease());
        // The pack's copy of ROM/1/1.DAT has replaced the installer's old one.
        Assert.Equal("pack rom 1", File.ReadAllText(Path.Combine(paths.FfxiDir, "ROM", "1", "1.DAT")));
        // The viewer and card-game files end up in PolDir and TetraDir, moved out of their nested
        // folders in the part.
        Assert.Equal("viewer dll", File.ReadAllText(Path.Combine(paths.PolDir, "viewer", "app.dll")));
        Assert.Equal("cards", File.ReadAllText(Path.Combine(paths.TetraDir, "tetra.bin")));
        // Step 0 is an indeterminate report without bytes, and step 7 closes the run with "Game
        // installed".
        Assert.Contains(steps, s => s is { Step: 0, Indeterminate: true, IsBytes: false });
        Assert.Contains(steps, s => s is { Step: 7, Title: "Game installed", IsBytes: false });
        // The unpacked folder is removed but the downloaded part stays in the cache, and the rerun
        // below relies on that.
        Assert.False(Directory.Exists(Path.Combine(paths.CacheDir, "installer-unpacked")));
        Assert.True(File.Exists(Path.Combine(paths.CacheDir, "installer", "part1.zip")));

        // The tree is then damaged three ways: a listed file is edited, an unlisted game file is
        // added, and a player file is added under USER.
        File.WriteAllText(Path.Combine(paths.FfxiDir, "ROM", "1", "1.DAT"), "edited");
        Write(paths.FfxiDir, "ROM/9/9.DAT", "no longer listed");
        Write(paths.FfxiDir, "USER/abc/settings.bin", "the player's");
        await engine.InstallGameAsync(channel, Quiet, default);

        Assert.Equal("pack rom 1", File.ReadAllText(Path.Combine(paths.FfxiDir, "ROM", "1", "1.DAT")));
        // The unlisted ROM file is removed and the edited one restored. The USER file stays,
        // because ClientPolicy does not count USER paths as game files.
        Assert.False(File.Exists(Path.Combine(paths.FfxiDir, "ROM", "9", "9.DAT")));
        Assert.True(File.Exists(Path.Combine(paths.FfxiDir, "USER", "abc", "settings.bin")));
        // The part was fetched once across both runs, so the rerun used the cached copy.
        Assert.Equal(1, release.Server.Count("parts/part1.zip"));
    }

    [Fact]
    public async Task A_file_that_stays_wrong_fails_and_writes_no_receipt()
    {
        using var release = new Release(wrongBaseHash: Sha(Bytes("another dll")));
        var paths = Fresh();
        var engine = new ClientInstallEngine(paths, Http);
        var failure = await Assert.ThrowsAsync<InvalidDataException>(async () => await engine.InstallGameAsync(await release.FetchAsync(Http), Quiet, default));
        // The message gives the count of bad files and names each one.
        Assert.Contains("1 game file(s) do not match", failure.Message);
        Assert.Contains("FFXiMain.dll", failure.Message);
        // No receipt is written and InstalledRelease stays null, so a failed install is not taken
        // for an installed one.
        Assert.False(File.Exists(paths.ReceiptFile));
        Assert.Null(engine.InstalledRelease());
    }

    [Fact]
    public async Task Ashita_install_strips_the_top_folder_and_keeps_the_players_config()
    {
        using var release = new Release();
        var channel = await release.FetchAsync(Http);
        var paths = new ClientPaths(TempDir());
        // Both config files already hold the player's own text before the install.
        Write(paths.AshitaDir, "config/boot/example.ini", "mine");
        Write(paths.AshitaDir, "config/ashita/ashita.ini", "old ashita");
        var engine = new ClientInstallEngine(paths, Http);

        await engine.InstallAshitaAsync(channel, Quiet, default);

        Assert.Equal("ashita", File.ReadAllText(Path.Combine(paths.AshitaDir, "Ashita-cli.exe")));
        Assert.Equal("plugin", File.ReadAllText(Path.Combine(paths.AshitaDir, "plugins", "a.dll")));
        // The boot config keeps the player's copy while ashita.ini takes the new one, so only some
        // config paths are kept.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(paths.AshitaDir, "config", "boot", "example.ini")));
        Assert.Equal("new ashita", File.ReadAllText(Path.Combine(paths.AshitaDir, "config", "ashita", "ashita.ini")));
        // The installed version is recorded in a marker file inside the Ashita folder.
        Assert.Equal("4.1", File.ReadAllText(Path.Combine(paths.AshitaDir, ".clowder-ashita-version")));

        // With the same version recorded, a rerun downloads nothing and does not restore the
        // deleted boot folder.
        Directory.Delete(Path.Combine(paths.AshitaDir, "config", "boot"), recursive: true);
        await engine.InstallAshitaAsync(channel, Quiet, default);
        Assert.Equal(1, release.Server.Count("launcher/ashita.zip"));
        Assert.False(Directory.Exists(Path.Combine(paths.AshitaDir, "config", "boot")));

        // A newer version while the client runs: the loader it holds open is moved aside, not overwritten.
        File.WriteAllText(Path.Combine(paths.AshitaDir, ".clowder-ashita-version"), "4.0");
        // With the recorded version set back to 4.0 above, 4.1 counts as newer and the install
        // runs again.
        var exe = Path.Combine(paths.AshitaDir, "Ashita-cli.exe");
        File.WriteAllText(exe, "old loader");
        // This share mode allows a rename but no writes, so the install can only move the loader
        // aside.
        using (new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            await engine.InstallAshitaAsync(channel, Quiet, default);
        Assert.Equal("ashita", File.ReadAllText(exe));
        // The old loader survives as the .old copy.
        Assert.Equal("old loader", File.ReadAllText(exe + ".old"));
    }

    [Fact]
    public void Client_policy_tells_game_files_from_the_players()
    {
        // Numbered ROM paths, FTABLE3 in ROM3, polboot.exe, sound2, data and ToolsUS files count
        // as game files, with either slash. A lettered ROM subfolder, ROM1, VTABLE2, USER,
        // sysconf.txt, other folders and a sound log do not.
        Assert.True(ClientPolicy.IsFfxiGameFile(@"ROM\1\2.DAT"));
        Assert.True(ClientPolicy.IsFfxiGameFile("ROM3/FTABLE3.DAT"));
        Assert.False(ClientPolicy.IsFfxiGameFile(@"ROM3\VTABLE2.DAT"));
        Assert.False(ClientPolicy.IsFfxiGameFile(@"ROM\a\2.DAT"));
        Assert.False(ClientPolicy.IsFfxiGameFile(@"ROM1\1\2.DAT"));
        Assert.True(ClientPolicy.IsFfxiGameFile("polboot.exe"));
        Assert.False(ClientPolicy.IsFfxiGameFile("sysconf.txt"));
        Assert.False(ClientPolicy.IsFfxiGameFile(@"USER\ROM\1\2.DAT"));
        Assert.True(ClientPolicy.IsFfxiGameFile(@"sound2\win\se\x.spw"));
        Assert.False(ClientPolicy.IsFfxiGameFile(@"sound\win\debug.log"));
        Assert.True(ClientPolicy.IsFfxiGameFile(@"data\utf\E38182A1"));
        Assert.True(ClientPolicy.IsFfxiGameFile(@"ToolsUS\a\b.exe"));
        Assert.False(ClientPolicy.IsFfxiGameFile(@"Other\b.exe"));
        // For the viewer, usr and log files are never game files. The second argument decides
        // whether misc files count, and eu files count even when it is false.
        Assert.False(ClientPolicy.IsPolGameFile(@"usr\all\login.w", true));
        Assert.False(ClientPolicy.IsPolGameFile(@"viewer\x.log", true));
        Assert.True(ClientPolicy.IsPolGameFile(@"misc\x.dll", true));
        Assert.False(ClientPolicy.IsPolGameFile(@"misc\x.dll", false));
        Assert.True(ClientPolicy.IsPolGameFile(@"eu\x.dll", false));
    }

    [Fact]
    public void Client_paths_follow_the_game_root_pointer()
    {
        var root = TempDir();
        // A trailing slash on the root is dropped from the derived paths, while a drive root or
        // filesystem root stays as given.
        var own = new ClientPaths(root + "/");
        Assert.Equal(@"C:\", new ClientPaths(@"C:\").Root);
        Assert.Equal(Path.Combine("/", "Ashita"), new ClientPaths("/").AshitaDir);
        // Without a pointer file, the game sits under the root's own PlayOnline folder.
        Assert.Equal(Path.Combine(root, "PlayOnline", "SquareEnix", "FINAL FANTASY XI"), own.FfxiDir);
        Assert.False(own.UsesExistingGame);
        // A root counts as installer-made only once its receipt file exists.
        Assert.False(ClientPaths.IsInstallerMade(root));

        var existing = TempDir();
        // The pointer is written with a trailing slash and a newline and still reads back as the
        // existing folder.
        ClientPaths.SetGameRoot(root, existing + "/\n");
        var borrowed = new ClientPaths(root);
        Assert.True(borrowed.UsesExistingGame);
        // The viewer then comes from the existing game, while Ashita stays under the launcher's
        // own root.
        Assert.Equal(Path.Combine(existing, "PlayOnlineViewer"), borrowed.PolDir);
        Assert.Equal(Path.Combine(root, "Ashita"), borrowed.AshitaDir);

        // A pointer to a missing folder is ignored, and a null pointer deletes the pointer file.
        ClientPaths.SetGameRoot(root, Path.Combine(existing, "gone"));
        Assert.False(new ClientPaths(root).UsesExistingGame);
        ClientPaths.SetGameRoot(root, null);
        Assert.False(File.Exists(Path.Combine(root, ClientPaths.GameRootFileName)));

        File.WriteAllText(own.ReceiptFile, "{}");
        Assert.True(ClientPaths.IsInstallerMade(root));
        // A blank root is never installer-made.
        Assert.False(ClientPaths.IsInstallerMade(" "));
    }

    [Fact]
    public async Task Game_registration_takes_its_non_windows_branches_here()
    {
        var paths = new ClientPaths(TempDir());
        // Off Windows, no registered folder is found, the state is NotRegistered and registering
        // returns null.
        Assert.Null(GameRegistration.RegisteredFfxiFolder());
        Assert.Equal(GameRegistration.State.NotRegistered, GameRegistration.Check(paths));
        Assert.Null(await GameRegistration.RegisterAsync(paths));
    }
}
