/*
 * Immutable records describing worlds, add-ons, release files and manifests, and the
 * transfer-progress snapshots sent to progress listeners.
 */
namespace Clowder.Core;

/// <summary>The game worlds the launcher plays on.</summary>
public enum ClowderWorld { World99, World75, WorldBase }

public sealed record WorldName(string Shared, Dictionary<ClowderWorld, string> Replacements);

public sealed record AddonDefinition(string Id, string Name, string Description, bool Required, bool SupportsAshita, bool SupportsWindower);

/// <summary>
/// Bytes and Sha256 are what the downloader compares a local file against before and after fetching
/// it.
/// </summary>
public sealed record ReleaseFile(string Path, long Bytes, string Sha256, Uri Url, bool ReversibleOverride = false);

public sealed record ReleaseManifest(string ReleaseId, bool NewClientRelease, IReadOnlyList<ReleaseFile> Files);

public sealed record TransferProgress(long BytesDone, long BytesTotal, double BytesPerSecond, string CurrentFile, string Status, bool Indeterminate);
