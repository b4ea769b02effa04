/*
 * Works out every folder the launcher uses from one root folder, fixed when the object is built.
 * The constructor reads an optional pointer file in the root. If that file names a directory that
 * exists, the game, viewer and card-game folders come from it. Otherwise they sit under the root.
 * The add-on folder, download cache and receipt always stay under the root. SetGameRoot writes or
 * deletes the pointer file, but it only affects ClientPaths objects built afterwards, because the
 * override is read just once. IsInstallerMade checks for the receipt file without building a
 * ClientPaths.
 */
namespace Clowder.Core.Client;

/// <summary>Where pieces live, relative to the launcher singlet folder.</summary>
public sealed class ClientPaths
{
  /// <summary>Marker that an installer-made launcher wrote into the folder.</summary>
  public const string ReceiptFileName = "clowder-client.json";

  /// <summary>Optional one-line pointer that aims this client at an existing PlayOnline install.</summary>
  public const string GameRootFileName = "clowder-game-root.txt";

  /// <summary>
  /// Null means there is no usable pointer, so GameRoot falls back to the folder under Root.
  /// </summary>
  private readonly string? _gameRootOverride;

  public string Root { get; }

  public ClientPaths(string root)
  {
    // Stripping trailing separators makes "C:\Games\" and "C:\Games" give the same Root and the
    // same combined paths. A drive or file-system root keeps its separator, since "C:" alone means
    // the current folder on that drive.
    Root = TrimSeparators(root);
    try
    {
      var pointer = Path.Combine(Root, GameRootFileName);
      // A missing pointer file reads as empty, which leads to null below.
      var claimed = File.Exists(pointer) ? File.ReadAllText(pointer).Trim() : "";
      // A pointer naming a directory that no longer exists is ignored, so the client goes back to
      // its own copy. A file that cannot be read also ends up null through the catches below.
      _gameRootOverride = claimed.Length > 0 && Directory.Exists(claimed)
        ? TrimSeparators(claimed)
        : null;
    }
    catch (IOException) { _gameRootOverride = null; }
    catch (UnauthorizedAccessException) { _gameRootOverride = null; }
  }

  private static string TrimSeparators(string path)
  {
    var trimmed = path.TrimEnd('\\', '/');
    return trimmed.Length < path.Length && (trimmed.Length == 0 || trimmed.EndsWith(':'))
      ? path[..(trimmed.Length + 1)]
      : trimmed;
  }

  /// <summary>PlayOnline/SquareEnix lives directly under the folder by default, or wherever
  /// the pointer file aims this client at an existing install (PlayOnline/SquareEnix).</summary>
  public string GameRoot => _gameRootOverride ?? Path.Combine(Root, "PlayOnline", "SquareEnix");

  /// <summary>True when this install borrows a PlayOnline game that already exists instead
  /// of owning one of its own.</summary>
  public bool UsesExistingGame => _gameRootOverride != null;

  /// <summary>Points this client at an existing PlayOnline SquareEnix root, or back at its own
  /// copy when <paramref name="squareEnixDir"/> is null or blank.</summary>
  public static void SetGameRoot(string root, string? squareEnixDir)
  {
    var pointer = Path.Combine(root, GameRootFileName);
    if (string.IsNullOrWhiteSpace(squareEnixDir))
    {
      // With no file present there is nothing to delete, and that is not an error.
      if (File.Exists(pointer)) File.Delete(pointer);
      return;
    }
    // On a first install the root may not exist yet; creating it again does nothing if it does.
    // The path is written untrimmed, and the constructor trims it when reading.
    Directory.CreateDirectory(root);
    File.WriteAllText(pointer, squareEnixDir);
  }

  /// <summary>The game folder.</summary>
  public string FfxiDir => Path.Combine(GameRoot, "FINAL FANTASY XI");

  /// <summary>The PlayOnline viewer folder.</summary>
  public string PolDir => Path.Combine(GameRoot, "PlayOnlineViewer");

  /// <summary>Tetra Master folder.</summary>
  public string TetraDir => Path.Combine(GameRoot, "TetraMaster");

  /// <summary>Ashita folder, laid under the singlet, never over the game.</summary>
  public string AshitaDir => Path.Combine(Root, "Ashita");

  /// <summary>Downloaded packs wait here until extracted and checked.</summary>
  public string CacheDir => Path.Combine(Root, "_downloads");

  public string ReceiptFile => Path.Combine(Root, ReceiptFileName);

  /// <summary>Marker an installer-made launcher wrote into its folder.</summary>
  public static bool IsInstallerMade(string root)
  {
    // A blank root returns false before any path is combined.
    return !string.IsNullOrWhiteSpace(root)
      && File.Exists(Path.Combine(root, ReceiptFileName));
  }
}
