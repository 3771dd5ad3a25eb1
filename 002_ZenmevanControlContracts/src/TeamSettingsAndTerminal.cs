/*
 * Immutable records define the request, response and message shapes for team membership, password
 * changes, ChatGPT status and terminal sessions.
 */
namespace Zenmevan.Control.Contracts;

public sealed record TeamMember(
    string Id,
    string Username,
    string DisplayName,
    string Role,
    bool Enabled,
    bool AuthenticatorEnrolled
);

/// <summary>
/// Role defaults to "Operator" when the caller omits it.
/// </summary>
public sealed record CreateMemberRequest(
    string Username,
    string DisplayName,
    string Password,
    string Role = "Operator"
);

public sealed record SetMemberEnabledRequest(bool Enabled);

public sealed record ChatGptStatus(
    bool Installed,
    bool SignedIn,
    string? Email = null,
    string? Plan = null
);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

/// <summary>
/// Every field except Type is optional and defaults to null, so one shape can carry messages
/// needing different fields.
/// </summary>
public sealed record TerminalClientMessage(
    string Type,
    string? Data = null,
    int? Columns = null,
    int? Rows = null,
    string? Command = null,
    string? DraftId = null
);

public sealed record TerminalServerMessage(
    string Type,
    string? Data = null,
    string? Message = null,
    string? CommandId = null
);
