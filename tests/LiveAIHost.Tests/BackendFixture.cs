using System.Text.Json;
using LiveAIHost.Services;
using Xunit;

namespace LiveAIHost.Tests;

/// <summary>
/// Starts the backend stand-in the way the program does, through BackendProcessManager, which
/// runs python.exe on Backend/main.py beside the program. On Linux a python.exe that hands on to
/// python3 is put first on PATH for the test run.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public BackendProcessManager Manager { get; private set; } = null!;
    public ApiService Api { get; } = new();

    public async Task InitializeAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            var bin = Path.Combine(TestEnvironment.Home, "bin");
            Directory.CreateDirectory(bin);
            var launcher = Path.Combine(bin, "python.exe");
            File.WriteAllText(launcher, "#!/bin/sh\nexec python3 \"$@\"\n");
            File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        Manager = new BackendProcessManager();
        Assert.True(await Manager.StartBackendAsync(), "the backend stand-in did not start");
    }

    public Task DisposeAsync() => Manager.StopBackendAsync(1);

    /// <summary>
    /// Sends one chat event through the stand-in's input, as the TikTok side would.
    /// </summary>
    public async Task SendEventAsync(object chatEvent)
    {
        var answer = await Api.PostAsync<JsonElement>("stream/events", chatEvent);
        Assert.Equal(JsonValueKind.Object, answer.ValueKind);
    }
}

[CollectionDefinition(Name)]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>
{
    public const string Name = "Backend";
}
