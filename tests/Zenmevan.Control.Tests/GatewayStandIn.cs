using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Zenmevan.Control.Contracts;
using Zenmevan.Control.Desktop.Services;

namespace Zenmevan.Control.Tests;

/// <summary>
/// A fresh gateway stand-in on a free loopback port for each test, so no test sees another's
/// accounts, sessions or audit.
/// </summary>
internal sealed class GatewayStandIn : IAsyncDisposable
{
    public const string OwnerPassword = "owner-password-2026";
    private readonly Process _process;

    private GatewayStandIn(Process process, string address) => (_process, Address) = (process, address);

    public string Address { get; }

    public static async Task<GatewayStandIn> StartAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS pick a free port; the listener is stopped so the gateway can bind to
        // it.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var folder = TestEnvironment.StandInFolder("GatewayFolder");
        // Prefers the host named by DOTNET_HOST_PATH and falls back to dotnet on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(folder, "Zenmevan.Control.Gateway.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add($"http://127.0.0.1:{port}");
        var process = Process.Start(start)!;
        var gateway = new GatewayStandIn(process, $"http://127.0.0.1:{port}");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The timeout cancels the wait after 30 seconds; the loop also ends if standard output
        // closes before the line appears.
        while (await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
            if (line.Contains("Application started", StringComparison.Ordinal))
            {
                // Its logs are drained so that a full pipe never stalls it.
                _ = process.StandardOutput.ReadToEndAsync();
                _ = process.StandardError.ReadToEndAsync();
                return gateway;
            }
        // If the startup line never appears, the process is stopped and its error output goes into
        // the exception.
        await gateway.DisposeAsync();
        throw new InvalidOperationException("The gateway stand-in did not start: " + await process.StandardError.ReadToEndAsync());
    }

    /// <summary>
    /// Each call returns a separate client, so a test can hold several independent sessions.
    /// </summary>
    public GatewayClient Client() => new(Address);

    /// <summary>Signs in with a first enrolment, as LoginWindow does; returns the authenticator key.</summary>
    public static async Task<(LoginResult Result, string Key)> EnrolAsync(GatewayClient client, string username, string password)
    {
        var challenge = await client.LoginAsync(new LoginRequest(username, password));
        Assert.True(challenge.RequiresEnrollment);
        var result = await client.VerifyAsync(new VerifyRequest(challenge.ChallengeId, Totp(challenge.ManualKey!)));
        // The key is returned so a test can produce codes again later, for example after a
        // password change.
        return (result, challenge.ManualKey!);
    }

    /// <summary>The current RFC 6238 code for a Base32 key, as an authenticator app shows it.</summary>
    public static string Totp(string base32Key)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in base32Key)
        {
            // Each Base32 character adds 5 bits, and a byte is taken once 8 are buffered: B (1)
            // then C (2) give 34 with 10 bits, which adds byte 34 >> 2 = 8 and leaves 2 bits.
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            if ((bits += 5) < 8) continue;
            key.Add((byte)(buffer >> (bits -= 8)));
        }
        // The counter is the number of 30-second steps since the Unix epoch, reversed on
        // little-endian machines into the big-endian order the HMAC input uses.
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key.ToArray(), counter);
        // The low nibble of the last hash byte picks where four bytes are read, and masking the
        // top bit keeps the value a positive 31-bit number.
        var offset = hash[^1] & 0x0F;
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // D6 pads with zeros, so a value of 42 becomes 000042.
        return (value % 1_000_000).ToString("D6");
    }

    public async ValueTask DisposeAsync()
    {
        // The whole process tree is killed so that no child of the gateway outlives the test.
        _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}
