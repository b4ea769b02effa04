/*
 * Immutable request and response records for provisioning accounts and characters on worlds,
 * signing in, and listing or deleting characters, plus an exception that carries a numeric status.
 * A provisioning request holds a list of per-world requests, and its response holds a list of
 * per-world results, each with a creation flag and optional error text.
 */
using System;
using System.Collections.Generic;

namespace Clowder.Core;

public sealed record ProvisionWorldRequest(
    ClowderWorld World,
    string Username,
    string Password,
    CharacterRequest Character,
    string? SecurityQuestion = null,
    string? SecurityAnswer = null,
    bool ExistingAccount = false);

public sealed record AccountLoginRequest(
    ClowderWorld World,
    string Username,
    string Password);

public sealed record CharacterSummary(
    string Name,
    string MainJob,
    int MainLevel,
    string SubJob,
    int SubLevel,
    string Nation);

public sealed record AccountCharactersResponse(IReadOnlyList<CharacterSummary> Characters);

public sealed record AccountDeleteResponse(IReadOnlyList<string> DeletedCharacters);

public sealed record ProvisionRequest(IReadOnlyList<ProvisionWorldRequest> Worlds);

/// <summary>
/// Error is nullable, and nothing shown here ties its presence to Created.
/// </summary>
public sealed record ProvisionResult(ClowderWorld World, bool Created, string? Error);

public sealed record ProvisionResponse(IReadOnlyList<ProvisionResult> Results);

public sealed class AccountApiException : Exception
{
    /// <summary>
    /// The status is kept next to the base exception message so that callers can read it back
    /// through Status.
    /// </summary>
    public AccountApiException(string message, int status) : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}
