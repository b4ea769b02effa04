/*
 * Lists a folder's files by their backslash-separated relative paths, the form the manifest's
 * paths are compared in, and builds the fingerprint of a whole tree that ClientManifest carries in
 * FfxiTreeSha256.
 */
using System.Security.Cryptography;
using System.Text;

namespace Clowder.Core.Client;

/// <summary>One file of a listed tree: its path relative to the folder, and where it is on disk.</summary>
public sealed record TreeFile(string Rel, string FullPath);

public static class TreeHasher
{
    /// <summary>
    /// The files under <paramref name="folder"/> whose relative path passes
    /// <paramref name="include"/>, keyed case-insensitively by that path. An absent folder gives none.
    /// </summary>
    public static Dictionary<string, TreeFile> List(string folder, Func<string, bool> include)
    {
        var files = new Dictionary<string, TreeFile>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(folder)) return files;
        foreach (var full in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(folder, full).Replace('/', '\\');
            if (include(rel)) files[rel] = new TreeFile(rel, full);
        }
        return files;
    }

    /// <summary>
    /// SHA-256, as upper-case hex, over the entries sorted by path, one "path,size,fingerprint" line each.
    /// </summary>
    public static string TreeIdentity(IEnumerable<(string Path, long Bytes, string Sha256)> entries)
    {
        var lines = new StringBuilder();
        foreach (var (path, bytes, sha256) in entries.OrderBy(e => e.Path, StringComparer.Ordinal))
            lines.Append(path).Append(',').Append(bytes).Append(',').Append(sha256).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lines.ToString())));
    }
}
