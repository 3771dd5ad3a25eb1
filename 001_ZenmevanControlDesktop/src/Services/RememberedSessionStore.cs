/*
 * Keeps one remembered login per HTTPS gateway: TrySave encrypts the gateway's session cookies and
 * the account name with DPAPI for the current user, using entropy derived from the gateway, and
 * writes them to a file named by the gateway's hash. TryRestore decrypts the file and adds the
 * cookies back to a CookieContainer, and Clear deletes it. Save and restore share the cookie rules
 * in ValidCookies, and a rejected or unreadable session deletes the stored file and returns false.
 * Plaintext and encrypted buffers are zeroed after use.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenmevan.Control.Desktop.Services;

/// <summary>
/// Stores the gateway's same-host HttpOnly session cookies and the account name,
/// protected for the current Windows user.
/// </summary>
public sealed class RememberedSessionStore(string? directory = null, TimeProvider? clock = null)
{
    private const string CookieName = "__Host-ZenmevanControl";
    /// <summary>
    /// A chunked session has the base cookie, whose value is chunks-N, plus cookies named with C1
    /// to CN; N may be at most 16, so a set holds at most 17 cookies.
    /// </summary>
    private const int MaximumChunks = 16;
    /// <summary>
    /// Caps the encrypted file at 256 KiB on both write and read.
    /// </summary>
    private const int MaximumFileBytes = 256 * 1024;
    private readonly string directory = Path.GetFullPath(directory ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zenmevan", "Control", "Sessions"));
    private readonly TimeProvider clock = clock ?? TimeProvider.System;

    public bool TrySave(Uri gateway, CookieContainer cookies, string username)
    {
        // A gateway that is not a plain absolute HTTPS URL is rejected without touching any file,
        // because there is no session path to name.
        if (!TryGateway(gateway, out var canonical)) return false;
        var path = SessionPath(canonical);
        string? temporary = null;
        byte[]? json = null, protectedBytes = null;
        try
        {
            // From here on, a rejected save also deletes any session saved earlier for this
            // gateway, so an invalid save never leaves an older login behind.
            if (string.IsNullOrWhiteSpace(username) || username.Length > 100) return Discard(path);
            var captured = cookies.GetCookies(gateway).Where(c => IsSessionCookieName(c.Name)).ToArray();
            // Cookies must look exactly as the gateway set them: Secure, HttpOnly, path /, domain
            // equal to the gateway's IDN host, no port list, and persistent, since a cookie with
            // no expiry has Expires of DateTime.MinValue and could not be restored later.
            if (captured.Any(c => !c.Secure || !c.HttpOnly || c.Path != "/" ||
                    !string.Equals(c.Domain, gateway.IdnHost, StringComparison.OrdinalIgnoreCase) ||
                    c.Port.Length != 0 || c.Expires == DateTime.MinValue))
                return Discard(path);
            // Expiry is converted to UTC before becoming Unix milliseconds, so the stored number
            // does not depend on the machine's time zone.
            var saved = captured.Select(c => new SavedCookie(c.Name, c.Value,
                new DateTimeOffset(c.Expires.ToUniversalTime()).ToUnixTimeMilliseconds())).ToArray();
            if (!ValidCookies(saved)) return Discard(path);
            // Version 1 and the canonical gateway go inside the encrypted payload so TryRestore
            // can confirm the file belongs to this gateway.
            json = JsonSerializer.SerializeToUtf8Bytes(new SavedSession(1, canonical, username.Trim(), saved));
            // Gateway-specific entropy means a file copied under another gateway's name fails to
            // decrypt.
            protectedBytes = ProtectedData.Protect(json, Entropy(canonical), DataProtectionScope.CurrentUser);
            if (protectedBytes.Length > MaximumFileBytes) return Discard(path);
            Directory.CreateDirectory(directory);
            // The payload is written and flushed to a new temporary file with a random name, then
            // moved over the session file, so an interrupted write never leaves a truncated
            // session file.
            temporary = Path.Combine(directory, $".session-{Guid.NewGuid():N}.tmp");
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(protectedBytes); file.Flush(true);
            }
            // Clearing temporary marks the file as moved, so the finally block does not delete it.
            File.Move(temporary, path, overwrite: true); temporary = null;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            CryptographicException or ArgumentException or CookieException) { return Discard(path); }
        finally
        {
            // Runs on every exit, including early returns, removing a leftover temporary file and
            // zeroing both buffers.
            if (temporary is not null) Discard(temporary);
            if (json is not null) CryptographicOperations.ZeroMemory(json);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public bool TryRestore(Uri gateway, CookieContainer cookies, out string? username)
    {
        username = null;
        if (!TryGateway(gateway, out var canonical)) return false;
        var path = SessionPath(canonical);
        byte[]? json = null, protectedBytes = null;
        try
        {
            // A missing file just means nothing was remembered, so nothing is discarded.
            if (!File.Exists(path)) return false;
            // The size is checked before reading, so an oversized file is never loaded whole.
            if (new FileInfo(path).Length > MaximumFileBytes) return Discard(path);
            protectedBytes = File.ReadAllBytes(path);
            json = ProtectedData.Unprotect(protectedBytes, Entropy(canonical), DataProtectionScope.CurrentUser);
            var saved = JsonSerializer.Deserialize<SavedSession>(json);
            // Anything TrySave would not have written discards the file instead of half-restoring
            // a session.
            if (saved is null || saved.Version != 1 || saved.Gateway != canonical ||
                string.IsNullOrWhiteSpace(saved.Username) || saved.Username.Length > 100 ||
                saved.Cookies is null || !ValidCookies(saved.Cookies))
                return Discard(path);
            // Added against the gateway without a Domain attribute, each cookie stays host-only, as
            // the gateway set it, with the gateway's host as its domain.
            foreach (var cookie in saved.Cookies)
                cookies.Add(gateway, new Cookie(cookie.Name, cookie.Value, "/")
                {
                    Secure = true,
                    HttpOnly = true,
                    Expires = DateTimeOffset.FromUnixTimeMilliseconds(cookie.ExpiresAt).UtcDateTime
                });
            username = saved.Username;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            CryptographicException or ArgumentException or CookieException or JsonException) { return Discard(path); }
        finally
        {
            if (json is not null) CryptographicOperations.ZeroMemory(json);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    public void Clear(Uri gateway)
    {
        if (!TryGateway(gateway, out var canonical)) return;
        // File.Delete ignores a missing file; a missing directory is also ignored here.
        try { File.Delete(SessionPath(canonical)); } catch (DirectoryNotFoundException) { }
    }

    private bool ValidCookies(SavedCookie[] items)
    {
        // Rejects an empty set, more than 17 cookies, null entries, names outside the session
        // pattern, empty values or values over 8192 characters, and names repeated under ordinal
        // comparison.
        if (items.Length is < 1 or > MaximumChunks + 1 ||
            items.Any(c => c is null || string.IsNullOrEmpty(c.Name) || !IsSessionCookieName(c.Name) ||
                string.IsNullOrEmpty(c.Value) || c.Value.Length > 8192) ||
            items.Select(c => c.Name).Distinct(StringComparer.Ordinal).Count() != items.Length)
            return false;
        // Every cookie must still be live and expire no more than 31 days from now on the injected
        // clock; one expired or over-long cookie invalidates the whole set.
        var now = clock.GetUtcNow().ToUnixTimeMilliseconds();
        var latest = clock.GetUtcNow().AddDays(31).ToUnixTimeMilliseconds();
        if (items.Any(c => c.ExpiresAt <= now || c.ExpiresAt > latest)) return false;
        // Names are already known to be distinct, so SingleOrDefault finds at most one base cookie
        // here.
        var marker = items.SingleOrDefault(c => c.Name == CookieName);
        if (marker is null) return false;
        // A base value not starting with chunks- marks an unchunked session, which must be the
        // only cookie.
        if (!marker.Value.StartsWith("chunks-", StringComparison.Ordinal))
            return items.Length == 1;
        // For chunks-3 the count parses as 3 (NumberStyles.None allows digits only, with no sign
        // or spaces), so exactly four cookies are needed: the base plus C1, C2 and C3; chunks-0
        // fails the range check.
        return int.TryParse(
                marker.Value.AsSpan("chunks-".Length),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var count) &&
            count is >= 1 and <= MaximumChunks && items.Length == count + 1 &&
            Enumerable.Range(1, count).All(index => items.Any(c => c.Name == CookieName + "C" + index.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
    /// <summary>
    /// Matches the base name, or the base name followed by C and one or more ASCII digits, such as
    /// the C12 suffix; C alone or C1a does not match.
    /// </summary>
    private static bool IsSessionCookieName(string name) =>
        name == CookieName || (name.StartsWith(CookieName + "C", StringComparison.Ordinal) &&
            name.Length > CookieName.Length + 1 &&
            name.AsSpan(CookieName.Length + 1).IndexOfAnyExceptInRange('0', '9') < 0);
    /// <summary>
    /// Accepts only absolute HTTPS URLs with a host and no user info, query or fragment.
    /// </summary>
    private static bool TryGateway(Uri gateway, out string canonical)
    {
        canonical = "";
        if (!gateway.IsAbsoluteUri || gateway.Scheme != Uri.UriSchemeHttps ||
            gateway.Host.Length == 0 || gateway.UserInfo.Length != 0 ||
            gateway.Query.Length != 0 || gateway.Fragment.Length != 0) return false;
        // All trailing slashes are trimmed and one is added back, so a path with or without a
        // trailing slash maps to the same session.
        canonical = gateway.AbsoluteUri.TrimEnd('/') + "/";
        return true;
    }
    /// <summary>
    /// The file name is the uppercase hex SHA-256 of the canonical gateway, giving every gateway a
    /// fixed-length name that is valid as a file name.
    /// </summary>
    private string SessionPath(string canonical) => Path.Combine(directory,
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical))) + ".session");
    private static byte[] Entropy(string canonical) => SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes("Zenmevan.Control.RememberedSession.v1\n" + canonical));
    /// <summary>
    /// Deletes on a best-effort basis and always returns false, so callers can reject input and
    /// clean up in one return statement.
    /// </summary>
    private static bool Discard(string path)
    {
        try { File.Delete(path); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return false;
    }
    private sealed record SavedCookie(string Name, string Value, long ExpiresAt);
    private sealed record SavedSession(int Version, string Gateway, string Username, SavedCookie[] Cookies);
}
