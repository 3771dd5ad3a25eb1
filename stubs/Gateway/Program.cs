// Stands in for the team's gateway, which is not part of this project. It serves the calls that
// GatewayClient makes, in memory; its terminal echoes and runs nothing, as no SSH server is here.
using System.Net.WebSockets;
using System.Text.Json;
using Zenmevan.Control.Contracts;
using Zenmevan.Control.Gateway;
using ConnectionInfo = Zenmevan.Control.Contracts.ConnectionInfo;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<GatewayState>();
var app = builder.Build();
app.UseWebSockets();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

app.MapPost("api/auth/login", (LoginRequest request, GatewayState state) =>
{
    lock (state.Sync)
    {
        var account = state.FindAccount(request.Username);
        if (account is null || account.Password != request.Password)
            return Error(401, "invalid_credentials", "The username or password is incorrect.");
        if (!account.Enabled) return Error(403, "account_disabled", "This account is disabled. Ask an owner to enable it.");
        var challenge = state.StartChallenge(account);
        if (challenge.PendingSecret is null) return Results.Ok(new LoginChallenge(challenge.Id, challenge.ExpiresAt));
        var key = GatewayState.Base32(challenge.PendingSecret);
        var uri = $"otpauth://totp/Zenmevan%20Control:{Uri.EscapeDataString(account.Username)}?secret={key}&issuer=Zenmevan%20Control";
        return Results.Ok(new LoginChallenge(challenge.Id, challenge.ExpiresAt, true, uri, key));
    }
});

app.MapPost("api/auth/verify", (VerifyRequest request, GatewayState state, HttpContext context) =>
{
    lock (state.Sync)
    {
        var challenge = state.LiveChallenge(request.ChallengeId);
        if (challenge is null) return Error(401, "challenge_expired", "This sign-in has expired. Sign in again.");
        var account = challenge.Account;
        var code = request.Code.Trim();
        var secret = challenge.PendingSecret ?? account.Secret!;
        if (!GatewayState.ValidTotp(secret, code) && !account.RecoveryCodes.Remove(code.ToUpperInvariant()))
            return Error(401, "invalid_code", "The code is not valid. Enter the current code from your authenticator.");
        state.SpendChallenge(challenge);
        string[]? codes = null;
        if (challenge.PendingSecret is not null)
        {
            account.Secret = challenge.PendingSecret;
            codes = GatewayState.NewRecoveryCodes(account);
        }
        context.Response.Cookies.Append(GatewayState.CookieName, state.StartSession(account), new CookieOptions
        {
            HttpOnly = true,
            Path = "/",
            Secure = context.Request.IsHttps,
            // Without RememberDevice the cookie lasts for the browser session only.
            Expires = request.RememberDevice ? DateTimeOffset.UtcNow.AddDays(30) : null
        });
        state.Record(account, "sign-in");
        return Results.Ok(new LoginResult(account.ToCurrentUser(), codes));
    }
});

var api = app.MapGroup("api").AddEndpointFilter(async (invocation, next) =>
{
    var context = invocation.HttpContext;
    var state = context.RequestServices.GetRequiredService<GatewayState>();
    Account? account;
    lock (state.Sync) account = state.SessionAccount(context.Request.Cookies[GatewayState.CookieName]);
    if (account is null) return Error(401, "session_required", "Your session has ended. Sign in again.");
    context.Items[typeof(Account)] = account;
    return await next(invocation);
});

api.MapGet("auth/me", (HttpContext context) => Results.Ok(Caller(context).ToCurrentUser()));

api.MapPost("auth/logout", (HttpContext context, GatewayState state) =>
{
    lock (state.Sync)
    {
        state.EndSession(context.Request.Cookies[GatewayState.CookieName]);
        state.Record(Caller(context), "sign-out");
    }
    context.Response.Cookies.Delete(GatewayState.CookieName, new CookieOptions { Path = "/" });
    return Results.NoContent();
});

api.MapPost("auth/password", (ChangePasswordRequest request, HttpContext context, GatewayState state) =>
{
    var account = Caller(context);
    lock (state.Sync)
    {
        if (account.Password != request.CurrentPassword)
            return Error(400, "wrong_password", "The current password is incorrect.");
        if (request.NewPassword.Length < 14)
            return Error(400, "weak_password", "Choose a new password with at least 14 characters.");
        account.Password = request.NewPassword;
        state.EndSessions(account);
        state.Record(account, "password-change");
    }
    return Results.NoContent();
});

api.MapGet("servers", (GatewayState state) => Results.Ok(state.Servers));

api.MapPost("connections", (ConnectRequest request, HttpContext context, GatewayState state) =>
{
    var server = state.Servers.FirstOrDefault(s => s.Id == request.ServerId);
    if (server is null) return Error(404, "unknown_server", "That server is not available.");
    var account = Caller(context);
    lock (state.Sync)
    {
        var connection = state.Connect(account, server);
        state.Record(account, "connect", server.Id);
        return Results.Ok(new ConnectionInfo(connection.Id, server.Id, server.Name, connection.ExpiresAt));
    }
});

api.MapDelete("connections/{id}", (string id, HttpContext context, GatewayState state) =>
{
    var account = Caller(context);
    lock (state.Sync)
    {
        var connection = state.FindConnection(account, id);
        if (connection is null) return Error(404, "unknown_connection", "That connection has already ended.");
        state.Disconnect(connection);
        state.Record(account, "disconnect", connection.Server.Id);
    }
    return Results.NoContent();
});

api.MapGet("connections/{id}/terminal", async (string id, HttpContext context, GatewayState state) =>
{
    var account = Caller(context);
    Connection? connection;
    lock (state.Sync) connection = state.FindConnection(account, id);
    if (connection is null) return Error(404, "unknown_connection", "That connection has already ended.");
    if (!context.WebSockets.IsWebSocketRequest) return Error(400, "websocket_required", "The terminal needs a WebSocket.");
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[64 * 1024];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult received;
            do
            {
                received = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return Results.Empty;
                }
                message.Write(buffer, 0, received.Count);
            } while (!received.EndOfMessage);
            var frame = JsonSerializer.Deserialize<TerminalClientMessage>(message.ToArray(), json);
            if (frame?.Type == "input")
                await Send(socket, new TerminalServerMessage("output", frame.Data));
            else if (frame?.Type == "run" && !string.IsNullOrWhiteSpace(frame.Command))
            {
                var commandId = Guid.NewGuid().ToString("N");
                lock (state.Sync)
                    state.Record(account, "command-run", connection.Server.Id,
                        frame.DraftId is null ? frame.Command : $"{frame.Command} (draft {frame.DraftId})");
                await Send(socket, new TerminalServerMessage("accepted", CommandId: commandId));
                await Send(socket, new TerminalServerMessage("output", $"\r\n$ {frame.Command}\r\n", CommandId: commandId));
            }
            // "resize" is taken silently: there is no shell here whose size could change.
        }
    }
    // A client that goes away without a close frame ends the terminal the same way.
    catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
    return Results.Empty;
});

api.MapGet("team", (HttpContext context, GatewayState state) =>
{
    if (Caller(context).Role != "Owner") return OwnersOnly();
    lock (state.Sync) return Results.Ok(state.Accounts.Select(a => a.ToMember()).ToArray());
});

api.MapPost("team", (CreateMemberRequest request, HttpContext context, GatewayState state) =>
{
    var caller = Caller(context);
    if (caller.Role != "Owner") return OwnersOnly();
    if (request.Password.Length < 14) return Error(400, "weak_password", "Choose a password with at least 14 characters.");
    lock (state.Sync)
    {
        if (state.FindAccount(request.Username) is not null)
            return Error(409, "username_taken", "That username is already taken.");
        var account = state.AddAccount(request);
        state.Record(caller, "member-created", detail: account.Username);
        return Results.Ok(account.ToMember());
    }
});

api.MapPut("team/{id}/enabled", (string id, SetMemberEnabledRequest request, HttpContext context, GatewayState state) =>
{
    var caller = Caller(context);
    if (caller.Role != "Owner") return OwnersOnly();
    lock (state.Sync)
    {
        var account = state.Accounts.FirstOrDefault(a => a.Id == id);
        if (account is null) return Error(404, "unknown_member", "That member does not exist.");
        if (account == caller) return Error(400, "own_account", "You can't change access for your own account.");
        account.Enabled = request.Enabled;
        state.Record(caller, request.Enabled ? "member-enabled" : "member-disabled", detail: account.Username);
    }
    return Results.NoContent();
});

api.MapGet("audit", (GatewayState state) =>
{
    lock (state.Sync) return Results.Ok(state.Audit.Reverse().ToArray());
});

app.Run();

static Account Caller(HttpContext context) => (Account)context.Items[typeof(Account)]!;

static IResult Error(int status, string code, string message) => Results.Json(new ApiError(code, message), statusCode: status);

static IResult OwnersOnly() => Error(403, "owners_only", "Only owners can manage the team.");

Task Send(WebSocket socket, TerminalServerMessage frame) =>
    socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame, json), WebSocketMessageType.Text, true, CancellationToken.None);
