// Stands in for the team's gateway, which is not part of this project: accounts, sign-in
// challenges, sessions, connections and the audit, all held in memory for one run.
using System.Security.Cryptography;
using Zenmevan.Control.Contracts;

namespace Zenmevan.Control.Gateway;

public sealed class Account(string id, string username, string displayName, string role, string password)
{
    public string Id { get; } = id;
    public string Username { get; } = username;
    public string DisplayName { get; } = displayName;
    public string Role { get; } = role;
    public string Password { get; set; } = password;
    public bool Enabled { get; set; } = true;
    public byte[]? Secret { get; set; }
    public HashSet<string> RecoveryCodes { get; } = [];

    public CurrentUser ToCurrentUser() => new(Id, Username, DisplayName, Role);
    public TeamMember ToMember() => new(Id, Username, DisplayName, Role, Enabled, Secret is not null);
}

public sealed record Challenge(string Id, Account Account, DateTimeOffset ExpiresAt, byte[]? PendingSecret);

public sealed record Connection(string Id, Account Account, ServerSummary Server, DateTimeOffset ExpiresAt);

public sealed class GatewayState
{
    public const string CookieName = "__Host-ZenmevanControl";
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private readonly List<Account> _accounts = [];
    private readonly Dictionary<string, Challenge> _challenges = [];
    private readonly Dictionary<string, Account> _sessions = [];
    private readonly Dictionary<string, Connection> _connections = [];
    private readonly List<AuditEntry> _audit = [];

    public GatewayState(IConfiguration configuration)
    {
        var owner = configuration.GetSection("Gateway:Owner");
        _accounts.Add(new Account(NewId(), owner["Username"]!, owner["DisplayName"]!, "Owner", owner["Password"]!));
        Servers = configuration.GetSection("Gateway:Servers").Get<ServerSummary[]>() ?? [];
    }

    /// <summary>Every member of the state is reached under this lock: requests run concurrently.</summary>
    public object Sync { get; } = new();
    public ServerSummary[] Servers { get; }
    public IReadOnlyList<Account> Accounts => _accounts;
    public IReadOnlyList<AuditEntry> Audit => _audit;

    public Account? FindAccount(string username) =>
        _accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));

    public Account AddAccount(CreateMemberRequest request)
    {
        var account = new Account(NewId(), request.Username, request.DisplayName, request.Role, request.Password);
        _accounts.Add(account);
        return account;
    }

    public Challenge StartChallenge(Account account)
    {
        var challenge = new Challenge(NewId(), account, DateTimeOffset.UtcNow.AddMinutes(5),
            account.Secret is null ? RandomNumberGenerator.GetBytes(20) : null);
        _challenges[challenge.Id] = challenge;
        return challenge;
    }

    /// <summary>An expired challenge is dropped here, and a spent one by SpendChallenge, so neither answers again.</summary>
    public Challenge? LiveChallenge(string id)
    {
        if (!_challenges.TryGetValue(id, out var challenge)) return null;
        if (challenge.ExpiresAt > DateTimeOffset.UtcNow) return challenge;
        _challenges.Remove(id);
        return null;
    }

    public void SpendChallenge(Challenge challenge) => _challenges.Remove(challenge.Id);

    public string StartSession(Account account)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = account;
        return token;
    }

    /// <summary>A disabled member's sessions stop working at once.</summary>
    public Account? SessionAccount(string? token) =>
        token is not null && _sessions.TryGetValue(token, out var account) && account.Enabled ? account : null;

    public void EndSession(string? token)
    {
        if (token is not null) _sessions.Remove(token);
    }

    public void EndSessions(Account account)
    {
        foreach (var token in _sessions.Where(s => s.Value == account).Select(s => s.Key).ToArray()) _sessions.Remove(token);
    }

    public Connection Connect(Account account, ServerSummary server)
    {
        var connection = new Connection(NewId(), account, server, DateTimeOffset.UtcNow.AddHours(1));
        _connections[connection.Id] = connection;
        return connection;
    }

    /// <summary>Only the account's own live connections are found.</summary>
    public Connection? FindConnection(Account account, string id) =>
        _connections.TryGetValue(id, out var connection) && connection.Account == account &&
        connection.ExpiresAt > DateTimeOffset.UtcNow ? connection : null;

    public void Disconnect(Connection connection) => _connections.Remove(connection.Id);

    public void Record(Account account, string action, string serverId = "", string detail = "") =>
        _audit.Add(new AuditEntry(_audit.Count + 1, DateTimeOffset.UtcNow, account.Username, action, serverId, detail));

    /// <summary>Eight single-use codes; a spent one is removed from the set.</summary>
    public static string[] NewRecoveryCodes(Account account)
    {
        account.RecoveryCodes.Clear();
        for (var i = 0; i < 8; i++)
        {
            var code = Base32(RandomNumberGenerator.GetBytes(5));
            account.RecoveryCodes.Add(code[..4] + "-" + code[4..]);
        }
        return [.. account.RecoveryCodes];
    }

    /// <summary>
    /// RFC 6238 TOTP: HMAC-SHA1 over 30-second steps, six digits, one step either side of now.
    /// </summary>
    public static bool ValidTotp(byte[] secret, string code)
    {
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (var offset = -1; offset <= 1; offset++)
            if (Totp(secret, step + offset) == code) return true;
        return false;
    }

    private static string Totp(byte[] secret, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(secret, counter);
        var offset = hash[^1] & 0x0F;
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    public static string Base32(byte[] data)
    {
        var text = new System.Text.StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                text.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0) text.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return text.ToString();
    }

    private static string NewId() => Guid.NewGuid().ToString("N");
}
