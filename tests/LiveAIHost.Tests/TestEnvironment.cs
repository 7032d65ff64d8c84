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
        // As on Windows, the profile folders exist: on Linux GetFolderPath answers "" for a missing one.
        var config = Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName;
        var data = Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    }

    /// <summary>
    /// For work the program starts without handing back its task (async void handlers, file
    /// watchers): polls for up to five seconds; the caller asserts afterwards.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++)
            await Task.Delay(100);
    }
}
