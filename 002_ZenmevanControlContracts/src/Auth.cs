/*
 * Auth data records: LoginChallenge and VerifyRequest share a ChallengeId string, and LoginResult
 * wraps a CurrentUser.
 */
namespace Zenmevan.Control.Contracts;

public sealed record LoginRequest(string Username, string Password);

/// <summary>
/// Callers may omit the last three arguments: enrollment defaults to false and both strings to
/// null.
/// </summary>
public sealed record LoginChallenge(
    string ChallengeId,
    DateTimeOffset ExpiresAt,
    bool RequiresEnrollment = false,
    string? EnrollmentUri = null,
    string? ManualKey = null);

public sealed record VerifyRequest(string ChallengeId, string Code, bool RememberDevice = false);

public sealed record CurrentUser(string Id, string Username, string DisplayName, string Role);

/// <summary>
/// RecoveryCodes stays null unless a caller supplies an array.
/// </summary>
public sealed record LoginResult(CurrentUser User, string[]? RecoveryCodes = null);
