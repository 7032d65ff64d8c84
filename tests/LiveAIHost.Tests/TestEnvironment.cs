using System.Runtime.CompilerServices;
using Xunit;

// The services share files under the profile folders (settings.json, config.yaml, the SQLite
// database), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveAIHost.Tests;

/// <summary>
/// Points HOME and the XDG folders at a temporary folder before any test runs, so the program's
/// AppData, LocalAppData and Documents paths never touch a real profile.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "liveaihost-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
    }
}
