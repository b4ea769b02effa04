using System.Text.Json;

namespace Clowder.Core.Client;

/// <summary>Written at the end of a clean install so an update can trust what is on disk.</summary>
public sealed record ClientReceipt(string ReleaseId, DateTime InstalledUtc);
