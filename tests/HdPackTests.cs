/*
 * Tests for HdPackCatalog and HdPackInstaller against a FileServer reached through ToLoopback, so
 * catalog URLs on game-host.example resolve to the local server. The constructor builds a catalog
 * with the XIPivot plugin zip, the required ui pack, two packs sharing the group zones, and a
 * link-only entry. Each zip is registered on the server with its real size and hash. The tests
 * fetch the catalog, apply selections into a temporary Ashita folder, and check the DAT folders,
 * the pivot.ini overlays, the saved state and the request counts.
 */
using System.Text.Json;
using Clowder.Core;
using static Clowder.Tests.Make;

namespace Clowder.Tests;

public class HdPackTests : IDisposable
{
    private readonly FileServer _server = new();
    private readonly HttpClient _http;
    private readonly HdPackCatalog _catalog;

    public HdPackTests()
    {
        // Every request, whatever its host and scheme, is redirected to the local server.
        _http = new HttpClient(new ToLoopback(_server.Base));
        // Builds a zip from the entries and serves it under packs/<id>.zip. It returns a catalog
        // entry whose Url uses the game host path that ToLoopback maps back to that file.
        HdPack Pack(string id, string? group, bool required, params (string, byte[])[] entries)
        {
            var zip = Zip(entries);
            _server.Add($"packs/{id}.zip", zip);
            return new HdPack { Id = id, Name = id, Overlay = id, Group = group, Required = required, Bytes = zip.Length, Sha256 = Sha(zip), Url = $"https://game-host.example/packs/{id}.zip" };
        }
        var pivot = Zip(("XIPivot/polplugins/pivot.dll", Bytes("plugin")), ("XIPivot/readme.txt", Bytes("x")));
        _server.Add("packs/pivot.zip", pivot);
        _catalog = new HdPackCatalog
        {
            Pivot = new PivotPlugin { Version = "1.0", Bytes = pivot.Length, Sha256 = Sha(pivot), Url = "https://game-host.example/packs/pivot.zip" },
            Packs =
            [
                Pack("ui", null, true, ("pack/ROM/1/2.DAT", Bytes("ui")), ("pack/FTABLE.DAT", Bytes("table")), ("pack/readme.txt", Bytes("dropped"))),
                Pack("zone-a", "zones", false, ("a/ROM2/3/4.DAT", Bytes("a")), ("a/FTABLE.DAT", Bytes("not required, dropped"))),
                Pack("zone-b", "zones", false, ("sound/win/x.spw", Bytes("b"))),
                new HdPack { Id = "link", Name = "Elsewhere", LinkOnly = true, Url = "https://elsewhere.example/pack.zip" },
            ],
        };
    }

    /// <summary>
    /// Closing the listener stops this test's server.
    /// </summary>
    public void Dispose() => _server.Dispose();

    private Task<HdPackCatalog> Serve(HdPackCatalog catalog)
    {
        // Publishes the catalog JSON, serialized with the catalog's own options, at
        // launcher/packs.json, which is where FetchAsync is expected to read it.
        _server.Add("launcher/packs.json", JsonSerializer.SerializeToUtf8Bytes(catalog, HdPackCatalog.Json));
        return HdPackCatalog.FetchAsync(_http, null, default);
    }

    [Fact]
    public async Task Catalog_takes_only_downloads_from_the_game_host()
    {
        Assert.Equal(4, (await Serve(_catalog)).Packs.Count);
        // A host that merely starts with game-host.example is refused. The cdn subdomain set next
        // passes, so the following failure comes from the pivot URL's plain http scheme.
        _catalog.Packs[1].Url = "https://game-host.example.evil.example/packs/zone-a.zip";
        Assert.Contains("\"zone-a\" does not come from game-host.example", (await Assert.ThrowsAsync<InvalidDataException>(() => Serve(_catalog))).Message);
        _catalog.Packs[1].Url = "https://cdn.game-host.example/packs/zone-a.zip";
        _catalog.Pivot!.Url = "http://game-host.example/packs/pivot.zip";
        Assert.Contains("XIPivot", (await Assert.ThrowsAsync<InvalidDataException>(() => Serve(_catalog))).Message);
    }

    [Fact]
    public async Task Apply_installs_one_pack_per_group_with_required_ones_and_rewrites_the_overlay_list()
    {
        var ashita = Path.Combine(TempDir(), "Ashita");
        // The overlays start as zone-b, mine and gone, and only mine has a DAT folder.
        var ini = Write(ashita, "config/pivot/pivot.ini", "[settings]\ndebug_log=false\n\n[overlays]\n; mine first\n0=zone-b\n1=mine\n2=gone\n\n[cache]\nenabled=false\n");
        Directory.CreateDirectory(Path.Combine(ashita, "polplugins", "DATs", "mine"));
        var installer = new HdPackInstaller(ashita, _http);
        Assert.False(HdPackInstaller.AnyInstalled(ashita));

        // zone-a and zone-b share a group, so only zone-a is installed. The link-only entry is not
        // downloaded, and ui comes in because it is required.
        await installer.ApplyAsync(_catalog, ["zone-a", "zone-b", "link"], null, default);

        var dats = Path.Combine(ashita, "polplugins", "DATs");
        Assert.Equal("plugin", File.ReadAllText(Path.Combine(ashita, "polplugins", "pivot.dll")));
        Assert.Equal("ui", File.ReadAllText(Path.Combine(dats, "ui", "ROM", "1", "2.DAT")));
        Assert.Equal("table", File.ReadAllText(Path.Combine(dats, "ui", "FTABLE.DAT")));
        // Only DAT files are kept, with the zip's top folder stripped, so pack/ROM/1/2.DAT lands
        // in DATs/ui/ROM/1/2.DAT. FTABLE.DAT is kept for the required ui pack but dropped from
        // zone-a.
        Assert.False(File.Exists(Path.Combine(dats, "ui", "readme.txt")));
        Assert.Equal(["4.DAT"], Directory.GetFiles(Path.Combine(dats, "zone-a"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        Assert.False(Directory.Exists(Path.Combine(dats, "zone-b")));
        // The overlay list is rewritten: ui comes first, the hand-made mine keeps its place,
        // zone-a is added, and zone-b and gone are dropped. The comment line and the other
        // sections stay as they were.
        Assert.Equal("[settings]\ndebug_log=false\n\n[overlays]\n; mine first\n0=ui\n1=mine\n2=zone-a\n\n[cache]\nenabled=false\n",
            File.ReadAllText(ini).ReplaceLineEndings("\n"));
        Assert.Equal(["ui", "zone-a"], installer.LoadState().Installed.Select(p => p.Id));
        Assert.True(HdPackInstaller.AnyInstalled(ashita));

        var requests = _server.Requests.Count;
        // With ui present, EnsureRequiredAsync returns false and makes no request.
        Assert.False(await installer.EnsureRequiredAsync(_catalog, null, default));
        Assert.Equal(requests, _server.Requests.Count);
    }

    [Fact]
    public async Task Turning_a_pack_off_deletes_it_while_required_and_hand_placed_ones_stay()
    {
        var ashita = Path.Combine(TempDir(), "Ashita");
        var installer = new HdPackInstaller(ashita, _http);
        await installer.ApplyAsync(_catalog, ["zone-a"], null, default);
        var dats = Path.Combine(ashita, "polplugins", "DATs");
        // A .clowder-dev marker makes zone-b a hand-placed pack, which selecting it must not
        // download.
        Write(dats, "zone-b/.clowder-dev", "");

        await installer.ApplyAsync(_catalog, ["zone-b"], null, default);

        Assert.False(Directory.Exists(Path.Combine(dats, "zone-a")));
        Assert.True(File.Exists(Path.Combine(dats, "zone-b", ".clowder-dev")));
        Assert.Equal(0, _server.Count("packs/zone-b.zip"));
        // The state records the dev pack with the hash text "dev" instead of a zip hash.
        Assert.Equal([("ui", _catalog.Packs[0].Sha256), ("zone-b", "dev")], installer.LoadState().Installed.Select(p => (p.Id, p.Sha256)));
        Assert.Contains("1=zone-b", File.ReadAllLines(Path.Combine(ashita, "config", "pivot", "pivot.ini")));

        Directory.Delete(Path.Combine(dats, "ui"), recursive: true);
        Assert.True(await installer.EnsureRequiredAsync(_catalog, null, default));
        Assert.True(File.Exists(Path.Combine(dats, "ui", "FTABLE.DAT")));
        // ui.zip is downloaded twice in all: once in the first apply and once in this repair. The
        // second apply left ui alone.
        Assert.Equal(2, _server.Count("packs/ui.zip"));
    }
}
