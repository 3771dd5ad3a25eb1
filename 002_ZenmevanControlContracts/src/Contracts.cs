using System;

namespace Zenmevan.Control.Contracts;

/// <summary>Id + expiry for a connection to a server.</summary>
public sealed record ConnectionInfo(string Id, string ServerId, string ServerName, DateTimeOffset ExpiresAt);

/// <summary>Natural-language request to turn into a single shell command.</summary>
public sealed record DraftRequest(string ServerId, string Prompt);

/// <summary>
/// A proposed command for a server, with an explanation and a risk rating.
/// It can be referenced by its Id from an ExecuteRequest.
/// </summary>
public sealed record CommandDraft(
    string Id,
    string ServerId,
    string Command,
    string Explanation,
    string Risk,
    DateTimeOffset ExpiresAt);

/// <summary>Run a shell command on a server.</summary>
public sealed record ExecuteRequest(string Command, string? DraftId = null);

/// <summary>Result of a shell command.</summary>
public sealed record CommandResult(
    string Id,
    string? Output,
    string? Error,
    int? ExitCode,
    bool TimedOut);

/// <summary>Audit log entry.</summary>
public sealed record AuditEntry(
    long Id,
    DateTimeOffset At,
    string Username,
    string Action,
    string ServerId,
    string Detail);
