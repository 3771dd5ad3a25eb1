/*
 * Talks to the gateway's JSON HTTP API and terminal WebSocket, keeping the login session in one
 * cookie container shared by the HttpClient handler, the socket and the remembered-session store.
 * Every API call goes through RequestAsync, which returns successful responses and turns any other
 * status into an InvalidOperationException carrying the server's message. A 401 also clears the
 * remembered session and session cookies and raises AuthenticationRequired before the exception is
 * thrown.
 */
using Zenmevan.Control.Contracts;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;

namespace Zenmevan.Control.Desktop.Services;

public sealed class GatewayClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly RememberedSessionStore _sessions;

    public GatewayClient(string address, RememberedSessionStore? sessions = null)
    {
        if (!Uri.TryCreate(address.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("Enter an HTTPS gateway address. HTTP is available only for development on localhost.");
        BaseAddress = uri;
        _sessions = sessions ?? new RememberedSessionStore();

        // Cookies is filled by its property initializer before this body runs, so the handler gets
        // the same container. Redirects are not followed, so a 3xx response counts as a failure in
        // RequestAsync.
        var handler = new HttpClientHandler
        {
            CookieContainer = Cookies,
            AllowAutoRedirect = false
        };
        _http = new HttpClient(handler) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(35) };
        _http.DefaultRequestHeaders.Add("X-Zenmevan-Client", "desktop-v1");
    }

    public Uri BaseAddress { get; }
    public CookieContainer Cookies { get; } = new();

    public event EventHandler? AuthenticationRequired;

    public Task<LoginChallenge> LoginAsync(LoginRequest request, CancellationToken ct = default) =>
        SendAsync<LoginChallenge>(HttpMethod.Post, "api/auth/login", request, ct);
    public Task<LoginResult> VerifyAsync(VerifyRequest request, CancellationToken ct = default) =>
        SendAsync<LoginResult>(HttpMethod.Post, "api/auth/verify", request, ct);

    public bool TryRestoreRememberedSession(out string? username) =>
        _sessions.TryRestore(BaseAddress, Cookies, out username);
    public bool RememberSession(string username) => _sessions.TrySave(BaseAddress, Cookies, username);
    public void ForgetRememberedSession() => _sessions.Clear(BaseAddress);
    public Task<CurrentUser> CurrentUserAsync(CancellationToken ct = default) =>
        SendAsync<CurrentUser>(HttpMethod.Get, "api/auth/me", null, ct);
    public Task<ServerSummary[]> ServersAsync(CancellationToken ct = default) =>
        SendAsync<ServerSummary[]>(HttpMethod.Get, "api/servers", null, ct);
    public Task<ConnectionInfo> ConnectAsync(string serverId, CancellationToken ct = default) =>
        SendAsync<ConnectionInfo>(HttpMethod.Post, "api/connections", new ConnectRequest(serverId), ct);
    public Task DisconnectAsync(string connectionId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"api/connections/{Uri.EscapeDataString(connectionId)}", null, ct);

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            await SendAsync(HttpMethod.Post, "api/auth/logout", null, ct);
        }
        finally
        {
            try { ForgetRememberedSession(); }
            finally { ExpireSessionCookies(); }
        }
    }

    public Task<TeamMember[]> TeamAsync(CancellationToken ct = default) =>
        SendAsync<TeamMember[]>(HttpMethod.Get, "api/team", null, ct);
    public Task<TeamMember> CreateMemberAsync(CreateMemberRequest request, CancellationToken ct = default) =>
        SendAsync<TeamMember>(HttpMethod.Post, "api/team", request, ct);
    public Task SetMemberEnabledAsync(string id, bool enabled, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, $"api/team/{Uri.EscapeDataString(id)}/enabled", new SetMemberEnabledRequest(enabled), ct);
    public async Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken ct = default)
    {
        await SendAsync(HttpMethod.Post, "api/auth/password", request, ct);
        // Runs only after the gateway accepts the change, dropping the local session so the next
        // request needs a new sign-in.
        ForgetInvalidSession();
    }
    public Task<AuditEntry[]> AuditAsync(CancellationToken ct = default) =>
        SendAsync<AuditEntry[]>(HttpMethod.Get, "api/audit", null, ct);

    public async Task<ClientWebSocket> OpenTerminalAsync(string connectionId, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        socket.Options.Cookies = Cookies;
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        var uri = new Uri(BaseAddress, $"api/connections/{Uri.EscapeDataString(connectionId)}/terminal");
        var builder = new UriBuilder(uri) { Scheme = BaseAddress.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" };
        // The open socket is handed to the caller, who then owns it; a failed connect disposes it
        // before rethrowing.
        try { await socket.ConnectAsync(builder.Uri, ct); return socket; }
        catch { socket.Dispose(); throw; }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? payload, CancellationToken ct)
    {
        using var response = await RequestAsync(method, path, payload, ct);
        // A JSON body of null deserialises to null and is reported as an empty response instead of
        // being returned.
        return await response.Content.ReadFromJsonAsync<T>(ct)
               ?? throw new InvalidOperationException("The gateway returned an empty response.");
    }

    private async Task SendAsync(HttpMethod method, string path, object? payload, CancellationToken ct)
    {
        using var _ = await RequestAsync(method, path, payload, ct);
    }

    private async Task<HttpResponseMessage> RequestAsync(HttpMethod method, string path, object? payload, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (payload is not null) request.Content = JsonContent.Create(payload);
        var response = await _http.SendAsync(request, ct);
        if (response.IsSuccessStatusCode) return response;
        // A 403 whose body parses to an ApiError with a message yields that message. An
        // unparseable body keeps 'Gateway request failed (403).', and only JSON parse errors are
        // swallowed.
        var message = $"Gateway request failed ({(int)response.StatusCode}).";
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ApiError>(ct);
            message = error?.Message ?? message;
        }
        catch (System.Text.Json.JsonException) { }
        var shouldAuthenticate = response.StatusCode == HttpStatusCode.Unauthorized;
        response.Dispose();
        if (shouldAuthenticate)
        {
            // Local cleanup runs before the event so handlers see the session already cleared; the
            // exception is still thrown afterwards.
            ForgetInvalidSession();
            AuthenticationRequired?.Invoke(this, EventArgs.Empty);
        }
        throw new InvalidOperationException(message);
    }

    private void ForgetInvalidSession()
    {
        try { ForgetRememberedSession(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        ExpireSessionCookies();
    }

    private void ExpireSessionCookies()
    {
        // Only cookies for BaseAddress whose names start with the session prefix are marked
        // expired, which stops the container sending them; other cookies are left as they are.
        foreach (Cookie cookie in Cookies.GetCookies(BaseAddress))
            if (cookie.Name.StartsWith("__Host-ZenmevanControl", StringComparison.Ordinal))
                cookie.Expired = true;
    }

    public void Dispose() => _http.Dispose();
}
