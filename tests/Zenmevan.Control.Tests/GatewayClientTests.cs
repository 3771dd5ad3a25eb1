using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using Zenmevan.Control.Contracts;
using Zenmevan.Control.Desktop.Services;

namespace Zenmevan.Control.Tests;

/// <summary>Each job as the windows drive it: through GatewayClient against the gateway stand-in.</summary>
public sealed class GatewayClientTests
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read, and both
    /// terminal helpers use them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [Fact]
    public async Task FirstSignInEnrolsTheAuthenticatorAndIssuesRecoveryCodes()
    {
        await using var gateway = await GatewayStandIn.StartAsync();
        using var client = gateway.Client();
        var challenge = await client.LoginAsync(new LoginRequest("owner", GatewayStandIn.OwnerPassword));
        Assert.True(challenge.RequiresEnrollment);
        // The enrolment URI carries the same manual key the challenge returns, so scanning it and
        // typing the key by hand give the same codes.
        Assert.Equal($"otpauth://totp/Zenmevan%20Control:owner?secret={challenge.ManualKey}&issuer=Zenmevan%20Control", challenge.EnrollmentUri);

        // Totp derives the code from the manual key and the current time, as an authenticator app
        // would.
        var result = await client.VerifyAsync(new VerifyRequest(challenge.ChallengeId, GatewayStandIn.Totp(challenge.ManualKey!)));

        // Counting distinct values checks that eight different recovery codes come back.
        Assert.Equal(8, result.RecoveryCodes!.Distinct().Count());
        var user = await client.CurrentUserAsync();
        Assert.Equal(("owner", "Owner"), (user.Username, user.Role));
    }

    [Fact]
    public async Task ARecoveryCodeSignsInOnceOnly()
    {
        await using var gateway = await GatewayStandIn.StartAsync();
        using var first = gateway.Client();
        // The first client's enrolment is why the second client's login no longer asks for
        // enrolment.
        var (enrolled, _) = await GatewayStandIn.EnrolAsync(first, "owner", GatewayStandIn.OwnerPassword);
        var code = enrolled.RecoveryCodes![0];

        using var second = gateway.Client();
        var challenge = await second.LoginAsync(new LoginRequest("owner", GatewayStandIn.OwnerPassword));
        Assert.False(challenge.RequiresEnrollment);
        var result = await second.VerifyAsync(new VerifyRequest(challenge.ChallengeId, code));
        // A sign-in by recovery code hands out no new codes: the list is null, not empty.
        Assert.Null(result.RecoveryCodes);

        challenge = await second.LoginAsync(new LoginRequest("owner", GatewayStandIn.OwnerPassword));
        // A new challenge is needed for a second try, and the spent code is then refused; a
        // refusal reaches the caller as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => second.VerifyAsync(new VerifyRequest(challenge.ChallengeId, code)));
    }

    [Fact]
    public async Task ServersConnectTerminalAndDisconnect()
    {
        await using var gateway = await GatewayStandIn.StartAsync();
        using var client = gateway.Client();
        await GatewayStandIn.EnrolAsync(client, "owner", GatewayStandIn.OwnerPassword);
        // Uses the first server the gateway lists.
        var server = (await client.ServersAsync())[0];

        var connection = await client.ConnectAsync(server.Id);
        Assert.Equal(server.Id, connection.ServerId);
        using (var socket = await client.OpenTerminalAsync(connection.Id, CancellationToken.None))
        {
            // The first frame read after both sends is the echoed input, so the resize sends
            // nothing back ahead of it.
            await SendAsync(socket, new TerminalClientMessage("resize", Columns: 120, Rows: 40));
            await SendAsync(socket, new TerminalClientMessage("input", Data: "uptime\r"));
            Assert.Equal(new TerminalServerMessage("output", "uptime\r"), await ReceiveAsync(socket));

            // A run frame is answered first with an accepted frame and then with output that
            // contains the command.
            await SendAsync(socket, new TerminalClientMessage("run", Command: "df -h", DraftId: "draft-1"));
            var accepted = await ReceiveAsync(socket);
            Assert.Equal("accepted", accepted.Type);
            Assert.Contains("df -h", (await ReceiveAsync(socket)).Data);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        // The socket is closed before the connection is disconnected.
        await client.DisconnectAsync(connection.Id);

        // The run is audited as command-run, and its detail carries the draft id sent with it.
        Assert.Contains((await client.AuditAsync()), e => e.Action == "command-run" && e.Detail.Contains("draft-1"));
        // A connection that has already been disconnected cannot be disconnected again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.DisconnectAsync(connection.Id));
    }

    [Fact]
    public async Task OwnersManageTheTeamAndADisabledMemberCannotSignIn()
    {
        await using var gateway = await GatewayStandIn.StartAsync();
        using var owner = gateway.Client();
        var (signedIn, _) = await GatewayStandIn.EnrolAsync(owner, "owner", GatewayStandIn.OwnerPassword);
        var member = await owner.CreateMemberAsync(new CreateMemberRequest("dana", "Dana Operator", "dana-password-2026"));
        // A new member starts as an enabled Operator with no authenticator enrolled.
        Assert.Equal(("Operator", true, false), (member.Role, member.Enabled, member.AuthenticatorEnrolled));
        // Assert.Equal on sequences also checks order: the owner first, then the new member.
        Assert.Equal(["owner", "dana"], (await owner.TeamAsync()).Select(m => m.Username));

        using var operatorClient = gateway.Client();
        await GatewayStandIn.EnrolAsync(operatorClient, "dana", "dana-password-2026");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => operatorClient.TeamAsync());
        Assert.Equal("Only owners can manage the team.", refused.Message);

        await owner.SetMemberEnabledAsync(member.Id, false);
        Assert.False((await owner.TeamAsync()).Single(m => m.Id == member.Id).Enabled);
        // Disabling also ends the member's existing session, not only future logins.
        await Assert.ThrowsAsync<InvalidOperationException>(() => operatorClient.CurrentUserAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.Client().LoginAsync(new LoginRequest("dana", "dana-password-2026")));
        // signedIn.User.Id is the owner's own id, so an owner cannot disable themselves.
        await Assert.ThrowsAsync<InvalidOperationException>(() => owner.SetMemberEnabledAsync(signedIn.User.Id, false));
    }

    [Fact]
    public async Task TheAuditListsTheActionsNewestFirst()
    {
        await using var gateway = await GatewayStandIn.StartAsync();
        using var client = gateway.Client();
        await GatewayStandIn.EnrolAsync(client, "owner", GatewayStandIn.OwnerPassword);
        var connection = await client.ConnectAsync((await client.ServersAsync())[0].Id);
        await client.DisconnectAsync(connection.Id);
        var member = await client.CreateMemberAsync(new CreateMemberRequest("erin", "Erin", "erin-password-2026"));
        await client.SetMemberEnabledAsync(member.Id, false);
        await client.SetMemberEnabledAsync(member.Id, true);

        var audit = await client.AuditAsync();

        // The order is the reverse of the calls above, with the sign-in from EnrolAsync last.
        Assert.Equal(["member-enabled", "member-disabled", "member-created", "disconnect", "connect", "sign-in"], audit.Select(e => e.Action));
        // Entries about another member are still attributed to the owner who acted.
        Assert.All(audit, e => Assert.Equal("owner", e.Username));
    }

    [Fact]
    public async Task ChangingThePasswordEndsTheSessionAndOnlyTheNewPasswordWorks()
    {
        await using var gateway = await GatewayStandIn.StartAsync();
        using var client = gateway.Client();
        var (_, key) = await GatewayStandIn.EnrolAsync(client, "owner", GatewayStandIn.OwnerPassword);

        await client.ChangePasswordAsync(new ChangePasswordRequest(GatewayStandIn.OwnerPassword, "a-new-password-2026"));

        // Changing the password expires every cookie this client holds, which signs it out
        // locally.
        Assert.All(client.Cookies.GetAllCookies(), cookie => Assert.True(cookie.Expired));
        using var next = gateway.Client();
        await Assert.ThrowsAsync<InvalidOperationException>(() => next.LoginAsync(new LoginRequest("owner", GatewayStandIn.OwnerPassword)));
        var challenge = await next.LoginAsync(new LoginRequest("owner", "a-new-password-2026"));
        // The authenticator key from the first enrolment still works after the change, so no new
        // enrolment is needed.
        await next.VerifyAsync(new VerifyRequest(challenge.ChallengeId, GatewayStandIn.Totp(key)));
        Assert.Equal("owner", (await next.CurrentUserAsync()).Username);
    }

    [Fact]
    public async Task SigningOutEndsTheSessionAndAskForAuthentication()
    {
        await using var gateway = await GatewayStandIn.StartAsync();
        using var client = gateway.Client();
        await GatewayStandIn.EnrolAsync(client, "owner", GatewayStandIn.OwnerPassword);
        // Single also asserts that the session lives in exactly one cookie; its value is kept to
        // replay later.
        var token = client.Cookies.GetAllCookies().Single().Value;
        var authenticationRequired = 0;
        client.AuthenticationRequired += (_, _) => authenticationRequired++;

        await client.LogoutAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CurrentUserAsync());
        // The handler runs once across the logout and the refused call.
        Assert.Equal(1, authenticationRequired);
        // The gateway ended the session too: the old cookie no longer opens it.
        using var replay = gateway.Client();
        replay.Cookies.Add(new Uri(gateway.Address), new Cookie("__Host-ZenmevanControl", token));
        await Assert.ThrowsAsync<InvalidOperationException>(() => replay.CurrentUserAsync());
    }

    [Fact]
    public async Task ClientErrorsCarryTheGatewaysMessageAndPlainHttpIsOnlyForLoopback()
    {
        await using var gateway = await GatewayStandIn.StartAsync();
        using var client = gateway.Client();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoginAsync(new LoginRequest("owner", "wrong")));
        Assert.Equal("The username or password is incorrect.", error.Message);

        Assert.Throws<ArgumentException>(() => new GatewayClient("http://gateway.example.test"));
    }

    private static Task SendAsync(ClientWebSocket socket, TerminalClientMessage frame) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame, Json), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<TerminalServerMessage> ReceiveAsync(ClientWebSocket socket)
    {
        // Only the bytes from this single receive are parsed, so each frame is expected to arrive
        // whole within the 64 KiB buffer.
        var buffer = new byte[64 * 1024];
        var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        return JsonSerializer.Deserialize<TerminalServerMessage>(buffer.AsSpan(0, received.Count), Json)!;
    }
}
