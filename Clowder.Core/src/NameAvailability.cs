/*
 * Pairs a world with whether a checked name is available, plus a reason string.
 */
namespace Clowder.Core;

public sealed record NameAvailability(ClowderWorld World, bool Available, string Reason);
