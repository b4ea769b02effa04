/*
 * Mutable classes for saved launcher state: a list of accounts with a chosen index, install and
 * loader folders, loader, display, add-on and controller choices, and the installed release id.
 * The defaults give a usable state before anything has been saved.
 */
namespace Clowder.Core;

/// <summary>Which worlds an old single login was for.</summary>
public enum WorldChoice { World99, World75, Both, WorldBase }

public sealed class ClowderAccount
{
    public string Username { get; set; } = "";
    public ClowderWorld World { get; set; }
    public string? ProtectedPassword { get; set; }
    public bool? CutscenePreferenceSent { get; set; }
    public bool CreateOnFirstPlay { get; set; }
}

public sealed class ClowderSettings
{
    public const int MaxAccounts = 4;

    public WorldChoice? Worlds { get; set; }
    public ClowderWorld LastWorld { get; set; }
    public List<ClowderAccount> Accounts { get; set; } = [];
    /// <summary>
    /// Starts at -1, which matches no list position, so nothing is selected until this is set.
    /// </summary>
    public int SelectedAccount { get; set; } = -1;
    public string InstallRoot { get; set; } = "";
    public string LoaderRoot { get; set; } = "";
    public string Username { get; set; } = "";
    public Dictionary<ClowderWorld, string> WorldUsernames { get; set; } = [];
    /// <summary>
    /// Defaults to Ashita; add-ons declare which loaders they support through SupportsAshita and
    /// SupportsWindower.
    /// </summary>
    public string Loader { get; set; } = "Ashita";
    public DisplaySettings Display { get; set; } = new(1920, 1080, 1.5, false);
    public string? ProtectedPassword { get; set; }
    public List<string> OptionalAddons { get; set; } = [];
    public string InstalledRelease { get; set; } = "";
    public bool DisplayConfigured { get; set; }
    public bool ShowOpeningCutscene { get; set; } = true;
    public ControllerSettings Controller { get; set; } = new();
    public bool TestMode { get; set; }
}

/// <summary>The saved controller choice, written into the game's pad registry values.</summary>
public sealed class ControllerSettings
{
    public string? PadMode { get; set; }
    public string? PadSin { get; set; }
    public string? PadGuid { get; set; }
    public string? PadExSin { get; set; }

    /// <summary>The values that are set, keyed by their registry names.</summary>
    public Dictionary<string, string> ProfileValues()
    {
        var values = new Dictionary<string, string>();
        foreach (var (key, value) in new[] { ("padmode000", PadMode), ("padsin000", PadSin), ("padguid000", PadGuid), ("padexsin000", PadExSin) })
            if (!string.IsNullOrWhiteSpace(value)) values[key] = value;
        return values;
    }
}
