/*
 * Picks where the game tree and the launcher settings live, with test mode sending both to a
 * per-user folder under the temp directory.
 */
namespace Clowder.Core;

public static class RuntimePaths
{
    public static string DefaultInstallRoot(bool testMode)
    {
        if (!testMode)
        {
            // LocalApplicationData, not Personal: this whole folder is several GB of
            // Ashita/FFXI trees that regenerate on a first launch, so roaming it with the
            // profile on a domain machine is just sync traffic with nothing to show for it.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clowder", "Game");
        }

        // Keyed by user name, so each account on one machine gets its own test tree.
        return Path.Combine(Path.GetTempPath(), "ClowderLauncher-Test", Environment.UserName);
    }

    public static string? SettingsPath(bool testMode)
    {
        if (!testMode)
        {
            // Outside test mode no settings path is chosen here, and the caller receives null.
            return null;
        }

        return Path.Combine(Path.GetTempPath(), "ClowderLauncher-Test", Environment.UserName, "settings.json");
    }
}
