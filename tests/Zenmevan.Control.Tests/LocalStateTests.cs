using System.Net;
using Zenmevan.Control.Desktop.Services;

namespace Zenmevan.Control.Tests;

public sealed class LocalStateTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedBackAndAMalformedFileLoadsAsTheDefaults()
    {
        var settings = new DesktopSettings("https://gateway.example.test", "alice", RememberDevice: false);
        settings.Save();
        Assert.Equal(settings, DesktopSettings.Load());

        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmevan", "Control", "settings.json");
        File.WriteAllText(path, "{ not json");
        Assert.Equal(new DesktopSettings(), DesktopSettings.Load());
    }

    [Fact]
    public void RememberedSessionsAreRefusedBeforeAnythingIsProtected()
    {
        var store = new RememberedSessionStore(Directory.CreateTempSubdirectory().FullName);
        var https = new Uri("https://gateway.example.test/");
        var cookies = new CookieContainer();
        cookies.Add(https, new Cookie("__Host-ZenmevanControl", "token", "/") { HttpOnly = true, Expires = DateTime.UtcNow.AddDays(1) });

        Assert.False(store.TrySave(new Uri("http://gateway.example.test/"), cookies, "alice"));
        // The session cookie is not Secure, so the whole session is refused.
        Assert.False(store.TrySave(https, cookies, "alice"));
        Assert.False(store.TryRestore(https, new CookieContainer(), out var username));
        Assert.Null(username);
    }
}
