/*
 * Turns a world endpoint, credentials and display or controller settings into a launch plan for
 * one of two loader programs, and then starts that plan. Prepare first checks that the boot loader
 * exists, then picks a branch by loader name. One branch edits an INI boot profile line by line
 * through SetIniValue and HasIniValue. The other edits a profile element in an XML settings file.
 * Both embed the command line from BuildArguments, write their configuration only when
 * writeProfile is set, and return a plan whose masked strings show asterisks in place of the
 * password.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Clowder.Core;

/// <summary>
/// Result of Prepare: HostPath and HostArguments are what Start runs, ProfilePath is the
/// configuration file that was edited, and the two masked strings repeat the command line and boot
/// arguments with asterisks for the password, for display.
/// </summary>
public sealed record GameLaunchPlan(
    string HostPath,
    IReadOnlyList<string> HostArguments,
    string WorkingDirectory,
    string ProfilePath,
    string MaskedCommandLine,
    string MaskedBootArguments
);

public static class GameLauncher
{
    /// <summary>
    /// Script name written as the boot script entry of the INI profile, and created under the
    /// loader's scripts folder by ClowderScriptPath.
    /// </summary>
    public const string ClowderScriptName = "clowder.txt";

    /// <summary>
    /// Optional flags are added only when set: a two-character Fingerprint "ab" with ProfilePort 0
    /// and IrcPort 6667 appends " --fingerprint ab --ircport 6667" and no --profileport. Only
    /// username and password go through Quote; host, ports and fingerprint are inserted as they
    /// are.
    /// </summary>
    public static string BuildArguments(
        WorldEndpoint endpoint,
        string username,
        string password,
        bool createAccount = false)
    {
        var create = createAccount ? " --create" : "";
        var fingerprint = endpoint.Fingerprint.Length > 0
            ? " --fingerprint " + endpoint.Fingerprint
            : "";
        var profile = endpoint.ProfilePort > 0
            ? $" --profileport {endpoint.ProfilePort}"
            : "";
        var irc = endpoint.IrcPort > 0
            ? $" --ircport {endpoint.IrcPort}"
            : "";
        return $"--server {endpoint.Host} --dataport {endpoint.DataPort} " +
               $"--viewport {endpoint.ViewPort} --authport {endpoint.AuthPort} " +
               $"--user {Quote(username)} --pass {Quote(password)}" +
               create + fingerprint + profile + irc;
    }

    public static GameLaunchPlan Prepare(
        string loaderName,
        string loaderRoot,
        string bootLoaderPath,
        WorldEndpoint endpoint,
        string username,
        string password,
        DisplaySettings display,
        bool displayConfigured,
        bool writeProfile = true,
        ControllerSettings? controller = null,
        bool createAccount = false)
    {
        // Checked before choosing a branch, so neither branch runs against a missing boot loader.
        if (!File.Exists(bootLoaderPath))
        {
            throw new FileNotFoundException("The Clowder boot loader is missing.", bootLoaderPath);
        }

        // Any name other than the one compared here, in any letter case, goes to PrepareAshita.
        return loaderName.Equals("Windower", StringComparison.OrdinalIgnoreCase)
            ? PrepareWindower(loaderRoot, bootLoaderPath, endpoint, username, password,
                writeProfile, createAccount)
            : PrepareAshita(loaderRoot, bootLoaderPath, endpoint, username, password, display,
                displayConfigured, writeProfile, controller, createAccount);
    }

    public static Process Start(GameLaunchPlan plan)
    {
        // Each argument is wrapped in quotes with any inner quotes backslash-escaped, so ["-p",
        // "My World"] becomes "-p" "My World". UseShellExecute is true, so the executable is
        // started through the shell.
        var startInfo = new ProcessStartInfo(plan.HostPath)
        {
            Arguments = string.Join(" ", plan.HostArguments.Select(argument =>
                "\"" + argument.Replace("\"", "\\\"") + "\"")),
            UseShellExecute = true,
            WorkingDirectory = plan.WorkingDirectory
        };
        // A null result from Process.Start becomes an exception, so this method never returns
        // null.
        return Process.Start(startInfo)
            ?? throw new InvalidOperationException("The game host did not start.");
    }

    private static GameLaunchPlan PrepareAshita(
        string loaderRoot,
        string bootLoaderPath,
        WorldEndpoint endpoint,
        string username,
        string password,
        DisplaySettings display,
        bool displayConfigured,
        bool writeProfile,
        ControllerSettings? controller = null,
        bool createAccount = false)
    {
        var executable = Path.Combine(loaderRoot, "Ashita-cli.exe");
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException(
                "Choose the folder containing Ashita-cli.exe.", executable);
        }

        // Profiles live in config/boot under the loader root, and the file name includes the world
        // key, so each world keeps its own profile.
        var bootFolder = Path.Combine(loaderRoot, "config", "boot");
        Directory.CreateDirectory(bootFolder);
        var profileName = "clowder-launcher-" + WorldInfo.Key(endpoint.World) + ".ini";
        var profilePath = Path.Combine(bootFolder, profileName);
        var loaderFolder = Path.Combine(loaderRoot, "bootloader");
        var bootName = Path.GetFileName(bootLoaderPath);
        var loaderCopy = Path.Combine(loaderFolder, bootName);
        // The boot loader is copied into the loader's bootloader folder only when writing, and
        // only when the copy is absent or differs in size or bytes. The size comparison comes
        // first, so both files are read in full only when their sizes match.
        if (writeProfile && File.Exists(bootLoaderPath))
        {
            Directory.CreateDirectory(loaderFolder);
            var shouldCopy = !File.Exists(loaderCopy) ||
                new FileInfo(loaderCopy).Length !=
                    new FileInfo(bootLoaderPath).Length ||
                !File.ReadAllBytes(loaderCopy).AsSpan()
                    .SequenceEqual(File.ReadAllBytes(bootLoaderPath));
            if (shouldCopy)
            {
                File.Copy(bootLoaderPath, loaderCopy, true);
            }
        }
        // The profile refers to the copy by a path relative to the loader root, which is also the
        // working directory the returned plan sets.
        bootLoaderPath = ".\\bootloader\\" + bootName;
        // Starts from the world's existing profile when there is one, so keys this method does not
        // set keep their values from one launch to the next.
        var content = ReadAshitaTemplate(bootFolder, profilePath);
        content = SetIniValue(content, "ashita.launcher", "autoclose", "1");
        content = SetIniValue(content, "ashita.launcher", "name",
            endpoint.DisplayName + " LIVE");
        content = SetIniValue(content, "ashita.boot", "file", bootLoaderPath);
        // The real password is written into the profile file here; only the returned masked string
        // hides it.
        content = SetIniValue(content, "ashita.boot", "command",
            BuildArguments(endpoint, username, password, createAccount));
        content = SetIniValue(content, "ashita.boot", "gamemodule", "FFXiMain.dll");
        if (writeProfile)
        {
            // Called only for its side effect of creating the script when it is missing; the
            // returned path is not used.
            ClowderScriptPath(loaderRoot);
        }
        content = SetIniValue(content, "ashita.boot", "script", ClowderScriptName);
        // The install folder is the parent of the loader root. Trailing separators are trimmed
        // first so that GetDirectoryName removes the loader folder itself and not an empty last
        // segment: C:\Game\Ashita\ gives C:\Game.
        var installFolder = Path.GetDirectoryName(
            Path.GetFullPath(loaderRoot).TrimEnd('\\', '/')) ?? "";
        var installerMade = Client.ClientPaths.IsInstallerMade(installFolder);
        // Installer-made layouts get fixed language and sandbox settings plus sandbox paths from
        // ClientPaths. A hardcoded common-files path is used when the special-folder lookup
        // returns an empty string.
        if (installerMade)
        {
            var paths = new Client.ClientPaths(installFolder);
            var common = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonProgramFilesX86);
            content = SetIniValue(content, "ashita.language", "playonline", "2");
            content = SetIniValue(content, "ashita.language", "ashita", "2");
            content = SetIniValue(content, "ashita.polplugins", "sandbox", "1");
            content = SetIniValue(content, "sandbox.paths", "common",
                string.IsNullOrEmpty(common) ? "C:\\Program Files (x86)\\Common Files" : common);
            content = SetIniValue(content, "sandbox.paths", "pol", paths.PolDir);
            content = SetIniValue(content, "sandbox.paths", "ffxi", paths.FfxiDir);
            content = SetIniValue(content, "sandbox.paths", "tetra", paths.TetraDir);
            // Unlike the keys above, these registry defaults are written only when the section
            // lacks them, so values already in the profile are kept.
            if (!HasIniValue(content, "ffxi.registry", "0034"))
            {
                content = SetIniValue(content, "ffxi.registry", "0034", "1");
            }
            foreach (var key in new[] { "padexsin000", "padguid000", "padmode000", "padsin000" })
            {
                if (!HasIniValue(content, "ffxi.registry", key))
                {
                    content = SetIniValue(content, "ffxi.registry", key, "-1");
                }
            }
        }
        // Written on every launch, so the flag returns to 0 once no HD pack is installed.
        content = SetIniValue(content, "ashita.polplugins", "pivot",
            HdPackInstaller.AnyInstalled(loaderRoot) ? "1" : "0");
        if (controller != null)
        {
            // Controller values replace whatever the profile holds for the same keys.
            foreach (var pair in controller.ProfileValues())
            {
                content = SetIniValue(content, "ffxi.registry", pair.Key, pair.Value);
            }
        }

        // Display keys are written only when a display was configured or the layout is
        // installer-made; otherwise the values from the template stay. With DoubleBackground, a
        // 1280x720 display writes 2560 for 0003 and 1440 for 0004.
        if (displayConfigured || installerMade)
        {
            content = SetIniValue(content, "ffxi.registry", "0001", display.Width.ToString());
            content = SetIniValue(content, "ffxi.registry", "0002", display.Height.ToString());
            content = SetIniValue(content, "ffxi.registry", "0003",
                (display.DoubleBackground ? display.Width * 2 : display.Width).ToString());
            content = SetIniValue(content, "ffxi.registry", "0004",
                (display.DoubleBackground ? display.Height * 2 : display.Height).ToString());
            content = SetIniValue(content, "ffxi.registry", "0037", display.MenuWidth.ToString());
            content = SetIniValue(content, "ffxi.registry", "0038", display.MenuHeight.ToString());
        }

        if (writeProfile)
        {
            WritePrivateConfiguration(profilePath, content);
        }
        // Only the profile's file name is passed as the host argument, and the plan's working
        // directory is loaderRoot.
        var argument = Path.GetFileName(profilePath);
        return new GameLaunchPlan(executable, [argument], loaderRoot, profilePath,
            $"\"{executable}\" \"{argument}\"",
            BuildArguments(endpoint, username, "********"));
    }

    private static GameLaunchPlan PrepareWindower(
        string loaderRoot,
        string bootLoaderPath,
        WorldEndpoint endpoint,
        string username,
        string password,
        bool writeProfile,
        bool createAccount = false)
    {
        var executable = Path.Combine(loaderRoot, "Windower.exe");
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException(
                "Choose the folder containing Windower.exe.", executable);
        }

        // A missing settings file starts as a new document with an empty settings root. An
        // existing file keeps its original whitespace when it is written back.
        var settingsPath = Path.Combine(loaderRoot, "settings.xml");
        var document = File.Exists(settingsPath)
            ? XDocument.Load(settingsPath, LoadOptions.PreserveWhitespace)
            : new XDocument(new XElement("settings"));
        var root = document.Root
            ?? throw new InvalidDataException("Windower settings.xml has no root element.");
        var profileName = WorldInfo.Name(endpoint.World);
        // Profiles are matched by their name attribute, ignoring case. The first match is reused;
        // otherwise a new profile is appended.
        var profile = root.Elements("profile").FirstOrDefault(item =>
            string.Equals((string?)item.Attribute("name"), profileName,
                StringComparison.OrdinalIgnoreCase));
        if (profile == null)
        {
            profile = new XElement("profile", new XAttribute("name", profileName));
            root.Add(profile);
        }
        // Stores the boot loader's own path here, whereas the INI branch copies the loader and
        // points at the copy.
        SetXmlElement(profile, "executable", bootLoaderPath);
        SetXmlElement(profile, "args",
            BuildArguments(endpoint, username, password, createAccount));

        if (writeProfile)
        {
            WritePrivateConfiguration(settingsPath, document.ToString());
        }
        return new GameLaunchPlan(executable,
            ["-p", profileName], loaderRoot, settingsPath,
            $"\"{executable}\" -p \"{profileName}\"",
            BuildArguments(endpoint, username, "********"));
    }

    /// <summary>
    /// Creates the script only when it is missing and the loader root exists. It copies default.txt
    /// when that file is present and otherwise writes a two-line script. An existing script is
    /// never overwritten, and the path is returned in every case.
    /// </summary>
    public static string ClowderScriptPath(string loaderRoot)
    {
        var folder = Path.Combine(loaderRoot, "scripts");
        var path = Path.Combine(folder, ClowderScriptName);
        if (!File.Exists(path) && Directory.Exists(loaderRoot))
        {
            Directory.CreateDirectory(folder);
            var fallback = Path.Combine(folder, "default.txt");
            if (File.Exists(fallback))
            {
                File.Copy(fallback, path);
            }
            else
            {
                File.WriteAllText(path, "/load addons\r\n/addon load nightmare\r\n");
            }
        }
        return path;
    }

    /// <summary>
    /// Prefers the world's own profile, then the first file found in this fixed order, then a
    /// minimal built-in profile. Even a fresh loader folder therefore yields the two sections that
    /// the later calls update.
    /// </summary>
    private static string ReadAshitaTemplate(string bootFolder, string profilePath)
    {
        if (File.Exists(profilePath))
        {
            return File.ReadAllText(profilePath);
        }
        foreach (var name in new[]
        {
            "clowder-launcher-99.ini",
            "clowder-launcher-75.ini",
            "clowder-99.ini",
            "clowder-75.ini",
            "example-privateserver.ini",
            "example.ini"
        })
        {
            var path = Path.Combine(bootFolder, name);
            if (File.Exists(path))
            {
                return File.ReadAllText(path);
            }
        }
        return "[ashita.launcher]\r\nautoclose = 1\r\n\r\n" +
               "[ashita.boot]\r\ngamemodule = FFXiMain.dll\r\nscript = default.txt\r\n";
    }

    /// <summary>
    /// Matches the section header and the key ignoring case. A missing section is appended at the
    /// end; a missing key is inserted just before the next section header. For example, "[a]\nx =
    /// 1\n[b]" with section a, key y and value 2 gives the lines [a], x = 1, y = 2, [b]. Line
    /// endings are normalised to \n and rejoined with Environment.NewLine.
    /// </summary>
    private static string SetIniValue(string content, string section, string key, string value)
    {
        var lines = content.Replace("\r\n", "\n").Split('\n').ToList();
        var start = lines.FindIndex(line =>
            line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            // Adds a blank separator line only when the last line has text, so blank lines do not
            // pile up.
            if (lines.Count > 0 && lines[^1].Length != 0)
            {
                lines.Add("");
            }
            lines.Add("[" + section + "]");
            lines.Add(key + " = " + value);
            return string.Join(Environment.NewLine, lines);
        }
        var end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        for (int index = start + 1; index < end; index++)
        {
            var separator = lines[index].IndexOf('=');
            if (separator >= 0 && lines[index].Substring(0, separator).Trim()
                .Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first matching key in the section is replaced, and the line is
                // rewritten in "key = value" form.
                lines[index] = key + " = " + value;
                return string.Join(Environment.NewLine, lines);
            }
        }
        lines.Insert(end, key + " = " + value);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Each header line resets the inside flag, so a key with the same name in another section does
    /// not count. A line needs text before its '=' to match.
    /// </summary>
    private static bool HasIniValue(string content, string section, string key)
    {
        var inside = false;
        foreach (var raw in content.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                inside = line.Equals("[" + section + "]",
                    StringComparison.OrdinalIgnoreCase);
                continue;
            }
            var separator = line.IndexOf('=');
            if (inside && separator > 0 &&
                line.Substring(0, separator).Trim()
                    .Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds the child element when it is absent and otherwise replaces its content.
    /// </summary>
    private static void SetXmlElement(XElement profile, string name, string value)
    {
        var element = profile.Element(name);
        if (element == null)
        {
            profile.Add(new XElement(name, value));
        }
        else
        {
            element.Value = value;
        }
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark to a temp file beside the target, then moves it over
    /// the target. The existing file is therefore replaced only after the full content has been
    /// written.
    /// </summary>
    private static void WritePrivateConfiguration(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".clowder.tmp";
        File.WriteAllText(temporary, content, new System.Text.UTF8Encoding(false));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Escapes inner quotes with a backslash and wraps the value in quotes: pa"ss becomes "pa\"ss".
    /// </summary>
    private static string Quote(string value) =>
        "\"" + value.Replace("\"", "\\\"") + "\"";
}
