using Zenmevan.Control.Contracts;
using Zenmevan.Control.Desktop.Services;

namespace Zenmevan.Control.Tests;

/// <summary>PATH is process-wide, so these run alone, never beside the other tests.</summary>
[CollectionDefinition(nameof(CompanionTests), DisableParallelization = true)]
public sealed class CompanionCollection;

/// <summary>
/// The assistant's jobs as MainWindow starts them: CompanionFactory, with the Codex stand-in
/// first on PATH.
/// </summary>
[Collection(nameof(CompanionTests))]
public sealed class CompanionTests : IDisposable
{
    private static readonly ServerSummary Server = new("web01", "web01.example.test", "web01.example.test", 22, "deploy", "Web server");
    // Each test has its own profile, so its own ChatGPT sign-in.
    private readonly IChatGptCompanion _companion = CompanionFactory.Create(Guid.NewGuid().ToString("N"));
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public CompanionTests() =>
        Environment.SetEnvironmentVariable("PATH", TestEnvironment.StandInFolder("CodexFolder") + Path.PathSeparator + _path);

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    [Fact]
    public async Task BeforeSignInTheCompanionIsInstalledButNotSignedIn() =>
        Assert.Equal(new ChatGptStatus(Installed: true, SignedIn: false), await _companion.StatusAsync());

    [Fact]
    public async Task AfterSignInTheStatusShowsTheAccount()
    {
        await _companion.SignInAsync();
        Assert.Equal(new ChatGptStatus(true, true, Environment.UserName + "@localhost", "free"), await _companion.StatusAsync());
    }

    [Fact]
    public async Task ADraftIsForTheServerAndCarriesTheRequest()
    {
        await _companion.SignInAsync();

        var draft = await _companion.DraftAsync(Server, "df -h /var");

        Assert.Equal((Server.Id, "df -h /var", "medium"), (draft.ServerId, draft.Command, draft.Risk));
        Assert.NotEmpty(draft.Explanation);
        // A draft expires about fifteen minutes after it is made. The lower bound leaves a minute
        // of slack for the time the call takes.
        Assert.InRange(draft.ExpiresAt, DateTimeOffset.UtcNow.AddMinutes(14), DateTimeOffset.UtcNow.AddMinutes(15));
    }

    [Fact]
    public async Task AfterSignOutTheCompanionIsNotSignedIn()
    {
        await _companion.SignInAsync();
        await _companion.SignOutAsync();
        Assert.False((await _companion.StatusAsync()).SignedIn);
    }

    [Fact]
    public async Task WithoutCodexOrASignInTheCallsFailReadably()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _companion.DraftAsync(Server, "uptime"));
        Assert.Equal("Not logged in. Run codex login first.", error.Message);

        // An empty temporary folder as the whole PATH leaves nothing to find, so the companion
        // reads as not installed. Dispose still restores the real PATH.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
        Assert.Equal(new ChatGptStatus(Installed: false, SignedIn: false), await _companion.StatusAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => _companion.SignInAsync());
    }
}
