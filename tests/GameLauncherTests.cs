/*
 * Tests for GameLauncher.Prepare and Start, which turn a world, its endpoint, a login and display
 * settings into a launch plan. For Ashita the plan comes with an INI boot profile, and for
 * Windower with a profile in settings.xml. Each test gets a fresh install folder with stub boot
 * loaders and a stub Ashita-cli.exe, and reads the written profile back through Section. The
 * password passed to every plan contains a double quote, so the tests also check how it is escaped
 * in the command and hidden in the masked forms.
 */
using System.Xml.Linq;
using Clowder.Core;
using static Clowder.Tests.Make;

namespace Clowder.Tests;

public class GameLauncherTests
{
    private static readonly DisplaySettings Display = new(1920, 1080, 1.5, true);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own install folder.
    /// </summary>
    private readonly string _install = TempDir();
    private string Ashita => Path.Combine(_install, "Ashita");
    /// <summary>
    /// The boot loader path depends on the world: ClowderBaseLoader.exe for the base world and
    /// ClowderBootLoader.exe for the others.
    /// </summary>
    private string Boot(ClowderWorld world) => Path.Combine(_install, WorldInfo.LoaderFile(world));

    public GameLauncherTests()
    {
        Write(_install, "ClowderBootLoader.exe", "boot");
        Write(_install, "ClowderBaseLoader.exe", "base boot");
        Write(Ashita, "Ashita-cli.exe", "ashita");
    }

    /// <summary>
    /// Wraps Prepare with a fixed loader, login and Display. displayConfigured defaults to false,
    /// which in the first profile test keeps display keys out of ffxi.registry.
    /// </summary>
    private GameLaunchPlan Prepare(ClowderWorld world, bool writeProfile = true, ControllerSettings? controller = null, bool create = false, bool displayConfigured = false)
        => GameLauncher.Prepare("Ashita", Ashita, Boot(world), WorldEndpoint.For(world), "alice", "se\"cret", Display, displayConfigured, writeProfile, controller, create);

    /// <summary>
    /// A minimal INI reader. A line starting with '[' switches whether reading is inside the
    /// requested section, and key=value lines inside it are split at the first '=' with both sides
    /// trimmed. For example, "script = default.txt" under [ashita.boot] yields script →
    /// default.txt, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> Section(string profile, string section)
    {
        var values = new Dictionary<string, string>();
        var inside = false;
        foreach (var line in File.ReadAllLines(profile))
        {
            if (line.StartsWith('[')) inside = line == $"[{section}]";
            else if (inside && line.Contains('=')) values[line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
        }
        return values;
    }

    [Fact]
    public void Ashita_profile_is_written_from_the_template_with_the_boot_command()
    {
        // Two templates exist. The assertions show that clowder-99.ini is the one used: its
        // [custom] section survives, while its boot script is replaced by clowder.txt.
        Write(Ashita, "config/boot/example.ini", "[ashita.launcher]\nautoclose = 0\n");
        Write(Ashita, "config/boot/clowder-99.ini", "[custom]\nkeep = yes\n[ashita.boot]\nscript = default.txt\n");

        // PadMode alone should produce exactly one registry value, and create appends --create to
        // the end of the boot command.
        var plan = Prepare(ClowderWorld.World99, controller: new ControllerSettings { PadMode = "2" }, create: true);

        Assert.Equal(Path.Combine(Ashita, "config", "boot", "clowder-launcher-99.ini"), plan.ProfilePath);
        Assert.Equal((Path.Combine(Ashita, "Ashita-cli.exe"), Ashita), (plan.HostPath, plan.WorkingDirectory));
        // Ashita receives only the profile's file name, which is relative to its working
        // directory.
        Assert.Equal(["clowder-launcher-99.ini"], plan.HostArguments);
        Assert.Equal("boot", File.ReadAllText(Path.Combine(Ashita, "bootloader", "ClowderBootLoader.exe")));
        Assert.Equal("yes", Section(plan.ProfilePath, "custom")["keep"]);
        var boot = Section(plan.ProfilePath, "ashita.boot");
        Assert.Equal(@".\bootloader\ClowderBootLoader.exe", boot["file"]);
        Assert.Equal("clowder.txt", boot["script"]);
        // The quote inside the password is escaped with a backslash within the quoted --pass
        // value.
        Assert.Equal("--server play.gameworld.example --dataport 43230 --viewport 43001 --authport 43231 --user \"alice\" --pass \"se\\\"cret\" --create", boot["command"]);
        Assert.DoesNotContain("cret", plan.MaskedBootArguments);
        Assert.Equal("Clowder 99 LIVE", Section(plan.ProfilePath, "ashita.launcher")["name"]);
        // pivot is 0 here because this folder holds no packs and no plugin.
        Assert.Equal("0", Section(plan.ProfilePath, "ashita.polplugins")["pivot"]);
        Assert.Equal(new Dictionary<string, string> { ["padmode000"] = "2" }, Section(plan.ProfilePath, "ffxi.registry"));
        Assert.True(File.Exists(Path.Combine(Ashita, "scripts", "clowder.txt")));
    }

    [Fact]
    public void Base_world_adds_its_fingerprint_and_ports_and_display_values_when_configured()
    {
        // With displayConfigured true, the display values appear in ffxi.registry.
        var plan = Prepare(ClowderWorld.WorldBase, displayConfigured: true);
        Assert.EndsWith("clowder-launcher-base.ini", plan.ProfilePath);
        // The masked form replaces the password with asterisks. The base world adds its
        // fingerprint, profile port and IRC port after the login.
        Assert.EndsWith("--authport 43431 --user \"alice\" --pass \"********\" --fingerprint SHA256:CgnyGcUrbrjaGFeVIpaOFdySJGykXWbcs4qUqmKlr6M --profileport 43220 --ircport 43240", plan.MaskedBootArguments);
        Assert.Equal(@".\bootloader\ClowderBaseLoader.exe", Section(plan.ProfilePath, "ashita.boot")["file"]);
        var registry = Section(plan.ProfilePath, "ffxi.registry");
        // The expected pairs are 1920×1080 as given, 3840×2160, and 1280×720, which is 1920 and
        // 1080 divided by the 1.5 scale.
        Assert.Equal(("1920", "1080", "3840", "2160", "1280", "720"), (registry["0001"], registry["0002"], registry["0003"], registry["0004"], registry["0037"], registry["0038"]));
    }

    [Fact]
    public void Installer_made_folder_gets_sandbox_paths_pad_defaults_and_pivot_when_packs_are_in()
    {
        // The presence of clowder-client.json marks the folder as installer-made, which brings in
        // sandbox paths and pad defaults.
        File.WriteAllText(Path.Combine(_install, "clowder-client.json"), "{}");
        // The pack state lists one installed pack whose DAT folder and pivot.dll both exist, and
        // the test expects that to switch pivot on.
        Write(Ashita, "config/pivot/clowder-packs.json", """{"installed":[{"id":"ui","overlay":"ui","sha256":"x"}]}""");
        Write(Ashita, "polplugins/DATs/ui/ROM/1/1.DAT", "");
        Write(Ashita, "polplugins/pivot.dll", "");

        var plan = Prepare(ClowderWorld.World75, controller: new ControllerSettings { PadGuid = "{PAD}" });

        var sandbox = Section(plan.ProfilePath, "sandbox.paths");
        var game = Path.Combine(_install, "PlayOnline", "SquareEnix");
        Assert.Equal((Path.Combine(game, "PlayOnlineViewer"), Path.Combine(game, "FINAL FANTASY XI"), Path.Combine(game, "TetraMaster")),
            (sandbox["pol"], sandbox["ffxi"], sandbox["tetra"]));
        Assert.Equal("1", Section(plan.ProfilePath, "ashita.polplugins")["sandbox"]);
        Assert.Equal("1", Section(plan.ProfilePath, "ashita.polplugins")["pivot"]);
        var registry = Section(plan.ProfilePath, "ffxi.registry");
        // Unset pad values default to -1, while the given GUID is written as is. 0001 holds the
        // width even though displayConfigured is false.
        Assert.Equal(("1", "-1", "-1", "{PAD}", "-1", "1920"), (registry["0034"], registry["padmode000"], registry["padsin000"], registry["padguid000"], registry["padexsin000"], registry["0001"]));
    }

    [Fact]
    public void Prepare_without_writing_leaves_the_folder_alone_and_refuses_missing_programs()
    {
        // Without writing, nothing is copied or created. The plan still names the profile and
        // gives a command line with the host and profile quoted.
        var plan = Prepare(ClowderWorld.World99, writeProfile: false);
        Assert.False(File.Exists(plan.ProfilePath));
        Assert.False(Directory.Exists(Path.Combine(Ashita, "bootloader")));
        Assert.False(Directory.Exists(Path.Combine(Ashita, "scripts")));
        Assert.Equal($"\"{Path.Combine(Ashita, "Ashita-cli.exe")}\" \"clowder-launcher-99.ini\"", plan.MaskedCommandLine);

        // Deleting the base loader breaks only the base world. World99 still has its loader, so
        // its failure afterwards comes from the missing Ashita-cli.exe.
        File.Delete(Boot(ClowderWorld.WorldBase));
        Assert.Equal("The Clowder boot loader is missing.", Assert.Throws<FileNotFoundException>(() => Prepare(ClowderWorld.WorldBase)).Message);
        File.Delete(Path.Combine(Ashita, "Ashita-cli.exe"));
        Assert.Equal("Choose the folder containing Ashita-cli.exe.", Assert.Throws<FileNotFoundException>(() => Prepare(ClowderWorld.World99)).Message);
    }

    [Fact]
    public void Windower_profile_is_created_then_updated_in_place()
    {
        var windower = Path.Combine(_install, "Windower");
        Write(windower, "Windower.exe", "");
        var settings = Write(windower, "settings.xml", "<settings>\n  <profile name=\"Other\"><args>keep</args></profile>\n</settings>");
        // The loader name is lower-case here, and Prepare's trailing parameters take their
        // defaults.
        GameLaunchPlan Run(string user) => GameLauncher.Prepare("windower", windower, Boot(ClowderWorld.World99), WorldEndpoint.World99, user, "pw", Display, false);

        var plan = Run("alice");
        // The second run replaces the first, so the file must end up with a single Clowder entry
        // holding the second user's login.
        Run("bob");

        Assert.Equal(["-p", "Clowder 99"], plan.HostArguments);
        var profiles = XDocument.Load(settings).Root!.Elements("profile").ToList();
        Assert.Equal(["Other", "Clowder 99"], profiles.Select(p => (string)p.Attribute("name")!));
        Assert.Equal("keep", (string)profiles[0].Element("args")!);
        // Windower launches the boot loader directly, with the boot command as its args.
        Assert.Equal(Boot(ClowderWorld.World99), (string)profiles[1].Element("executable")!);
        Assert.StartsWith("--server play.gameworld.example", (string)profiles[1].Element("args")!);
        Assert.Contains("--user \"bob\" --pass \"pw\"", (string)profiles[1].Element("args")!);
    }

    [Fact]
    public void Start_runs_the_loader_with_the_plans_arguments_in_its_folder()
    {
        // The stub is a shell script that records its working directory and then each argument on
        // its own line. Setting the execute bit with SetUnixFileMode needs a Unix host.
        var loader = Write(Ashita, "Ashita-cli.exe", "#!/bin/sh\npwd > started.txt\nfor a in \"$@\"; do echo \"$a\" >> started.txt; done\n");
        File.SetUnixFileMode(loader, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var plan = Prepare(ClowderWorld.World99);

        using var process = GameLauncher.Start(plan);
        process.WaitForExit();

        // The first line proves the process ran in the Ashita folder, and the second that its only
        // argument is the profile name.
        Assert.Equal([Ashita, "clowder-launcher-99.ini"], File.ReadAllLines(Path.Combine(Ashita, "started.txt")));
    }

    [Fact]
    public void Loader_is_found_in_the_install_folder_and_its_script_made()
    {
        Assert.Equal(Ashita, LoaderLocator.Find("Ashita", _install));
        // A folder without an Ashita subfolder gives null.
        Assert.Null(LoaderLocator.Find("Ashita", TempDir()));
        Assert.True(LoaderLocator.IsValid("ashita", Ashita));
        Assert.False(LoaderLocator.IsValid("Windower", Ashita));
        // Loader names match regardless of case, a folder is valid only for its own loader, and a
        // blank path is invalid.
        Assert.False(LoaderLocator.IsValid("Ashita", " "));

        // With no scripts/default.txt, a default script with CRLF line endings is generated. When
        // default.txt exists, its content is copied instead. For a missing folder the path is
        // returned but no file is made.
        Assert.Equal("/load addons\r\n/addon load nightmare\r\n", File.ReadAllText(GameLauncher.ClowderScriptPath(Ashita)));
        var other = Path.Combine(_install, "Other");
        Write(other, "scripts/default.txt", "/load mine");
        Assert.Equal("/load mine", File.ReadAllText(GameLauncher.ClowderScriptPath(other)));
        Assert.False(File.Exists(GameLauncher.ClowderScriptPath(Path.Combine(_install, "missing"))));
    }
}
