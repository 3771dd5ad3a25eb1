using System.Reflection;
using System.Runtime.CompilerServices;

namespace Zenmevan.Control.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Runs before any test reads LocalApplicationData, so nothing is written into the real
    /// profile; GetFolderPath answers "" for a folder that doesn't exist, hence it is created.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        var folder = Directory.CreateTempSubdirectory("zenmevan-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    /// <summary>A stand-in's build output folder, as the test project file names it.</summary>
    internal static string StandInFolder(string name) =>
        typeof(TestEnvironment).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == name).Value!;
}
