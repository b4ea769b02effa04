/*
 * Tests for the installer's Payload and ProgramUpdates. Payload.Unpack writes the programs carried
 * as assembly resources into Payload.Directory. ProgramUpdates.CheckAsync reads a manifest, served
 * here by FileServer, and the tests expect a program to be replaced only when a download matches
 * the listed size and hash. ProgramUpdates keeps its manifest address in static state, so each
 * check first points it at the local server.
 */
using System.Text.Json;
using Clowder.Installer;
using static Clowder.Tests.Make;

namespace Clowder.Tests;

public class PayloadTests
{
    /// <summary>
    /// Index 0 is the launcher and index 1 the boot loader, as the tests compare them.
    /// </summary>
    private static string Program(int index) => Path.Combine(Payload.Directory, Payload.ProgramFiles[index]);

    /// <summary>
    /// Builds one manifest entry. sha and size default to the real values of data, so a test can
    /// pass wrong ones to force a rejection.
    /// </summary>
    private static object Entry(Uri url, byte[] data, string? sha = null, long? size = null, string version = "")
        => new { url = url.ToString(), sha256 = sha ?? Sha(data), size = size ?? data.Length, version };

    private static Task<bool> Check(FileServer server, object manifest, bool allowSelfUpdate = false)
    {
        ProgramUpdates.UseTestManifest(server.Add("programs.json", JsonSerializer.SerializeToUtf8Bytes(manifest)).ToString());
        // Progress reports are discarded, and self-update stays off unless the caller asks for it.
        return ProgramUpdates.CheckAsync((_, _) => { }, allowSelfUpdate);
    }

    [Fact]
    public void Unpack_writes_every_carried_program()
    {
        var reports = new List<double>();
        Payload.Unpack(new SyncProgress<double>(reports.Add));
        Assert.EndsWith(Path.Combine("ClowderSetup", "payload"), Payload.Directory);
        foreach (var file in Payload.ProgramFiles)
        {
            using var carried = typeof(Payload).Assembly.GetManifestResourceStream("payload/" + file)!;
            using var copy = new MemoryStream();
            carried.CopyTo(copy);
            Assert.Equal(copy.ToArray(), File.ReadAllBytes(Path.Combine(Payload.Directory, file)));
        }
        Assert.Equal(1, reports[^1]);
    }

    [Fact]
    public async Task Check_replaces_a_changed_launcher_and_keeps_a_current_boot_loader()
    {
        Payload.Unpack();
        using var server = new FileServer();
        var (launcher, setup) = (Bytes("newer launcher"), Bytes("newer setup"));
        var boot = File.ReadAllBytes(Program(1));

        // The setup entry carries a high version, but self-update is off, so it is never fetched.
        // The boot entry lists the installed file's size and its hash in lower case, so its
        // differing server content is never requested.
        Assert.False(await Check(server, new
        {
            setup = Entry(server.Add("setup.exe", setup), setup, version: "2999.1.1"),
            launcher = Entry(server.Add("launcher.exe", launcher), launcher),
            bootLoader = Entry(server.Add("boot.exe", Bytes("not fetched")), boot, Sha(boot).ToLowerInvariant()),
        }));

        Assert.Equal(launcher, File.ReadAllBytes(Program(0)));
        Assert.Equal(boot, File.ReadAllBytes(Program(1)));
        Assert.Equal(0, server.Count("boot.exe"));
        Assert.Equal(0, server.Count("setup.exe"));
    }

    [Fact]
    public async Task Check_throws_away_a_download_of_the_wrong_size_or_hash()
    {
        Payload.Unpack();
        using var server = new FileServer();
        var (launcher, boot) = (File.ReadAllBytes(Program(0)), File.ReadAllBytes(Program(1)));
        var offered = Bytes("offered");

        Assert.False(await Check(server, new
        {
            launcher = Entry(server.Add("launcher.exe", offered), offered, size: offered.Length + 1),
            bootLoader = Entry(server.Add("boot.exe", offered), offered, Sha(Bytes("something else"))),
        }));

        Assert.Equal((1, 1), (server.Count("launcher.exe"), server.Count("boot.exe")));
        Assert.Equal(launcher, File.ReadAllBytes(Program(0)));
        Assert.Equal(boot, File.ReadAllBytes(Program(1)));
        // No leftover .download temporary files remain.
        Assert.Empty(Directory.GetFiles(Payload.Directory, "*.download"));
    }

    [Fact]
    public void Only_a_loopback_address_replaces_the_programs_manifest()
    {
        // Only the first address, a loopback one, is taken. The remote and malformed addresses
        // that follow leave it unchanged.
        ProgramUpdates.UseTestManifest("http://127.0.0.1:9/programs.json");
        ProgramUpdates.UseTestManifest("https://updates.elsewhere.example/programs.json");
        ProgramUpdates.UseTestManifest("not an address");
        Assert.Equal(new Uri("http://127.0.0.1:9/programs.json"), ProgramUpdates.ManifestUri);
    }
}
