/*
 * Tests that the backend process started by the shared fixture can be stopped, restarted, seen as
 * dead after a crash and started again, and that the main window connects to it. Each test leaves
 * the backend running, because the other tests in the collection need it.
 */
using System.Diagnostics;
using LiveAIHost.Services;
using LiveAIHost.ViewModels;
using Xunit;

namespace LiveAIHost.Tests;

[Collection(BackendCollection.Name)]
public class BackendLifecycleTests
{
    private readonly BackendFixture _backend;

    public BackendLifecycleTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task StartedBackend_AnswersHealth_StopEndsIt_AndRestartBringsItBack()
    {
        Assert.True(_backend.Manager.IsRunning);
        Assert.True(await _backend.Api.IsConnectedAsync());

        // The wait for the backend to end is awaited, not held on the caller's thread.
        var stopping = _backend.Manager.StopBackendAsync(1);
        Assert.False(stopping.IsCompleted);
        await stopping;
        Assert.False(_backend.Manager.IsRunning);
        Assert.Equal("Stopped", _backend.Manager.BackendStatus);
        Assert.False(await _backend.Api.IsConnectedAsync());

        // Restarting must bring health checks back; without that, the later tests in the
        // collection would find no backend.
        Assert.True(await _backend.Manager.RestartBackendAsync(1));
        Assert.True(await _backend.Api.IsConnectedAsync());
    }

    [Fact]
    public async Task CrashedBackend_IsStartedAgain()
    {
        // The backend is found by its command line, which only Linux shows (in /proc).
        if (OperatingSystem.IsWindows()) return;
        var script = Path.Combine(AppContext.BaseDirectory, "Backend", "main.py");
        Assert.True(_backend.Manager.IsRunning);
        // Killing the process from outside the manager acts as a crash, and the manager has to
        // notice the exit by itself.
        Process.GetProcesses().First(p => File.Exists($"/proc/{p.Id}/cmdline") && File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(script)).Kill();

        await TestEnvironment.WaitUntilAsync(() => !_backend.Manager.IsRunning);
        Assert.False(_backend.Manager.IsRunning);
        Assert.True(await _backend.Manager.StartBackendAsync());
        Assert.True(await _backend.Api.IsConnectedAsync());
    }

    [Fact]
    public async Task MissingMainPy_GivesFalse()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "Backend", "main.py");
        var aside = script + ".aside";
        File.Move(script, aside);
        try
        {
            // A separate manager is used so the fixture's running backend is left untouched; with
            // the script moved away, starting must return false.
            Assert.False(await new BackendProcessManager().StartBackendAsync());
        }
        finally
        {
            // The file is moved back in finally so that a failed assertion still leaves main.py in
            // place for the other tests.
            File.Move(aside, script);
        }
    }

    [Fact]
    public async Task WindowActivation_ConnectsToTheBackend()
    {
        // Toasts switched off in Settings keep the notification service away from WinRT, which
        // cannot run here.
        var settings = new LocalSettingsStore();
        settings["Settings.Notifications.Toast"] = false;
        settings.Save();
        var api = new ApiService();
        var stream = new StreamService(api);
        var viewModel = new MainViewModel(api, stream, new ConfigService(), new NotificationService());

        await viewModel.OnWindowActivatedAsync();

        Assert.True(viewModel.IsConnected);
        Assert.Equal("Connected", viewModel.StatusMessage);
        // Connecting alone reports Offline, because no stream has been started yet.
        Assert.Equal(StreamStatus.Offline, viewModel.ConnectionStatus);

        // Refocusing the window while a stream runs keeps its status.
        Assert.True(await stream.StartStreamAsync("budi"));
        await viewModel.OnWindowActivatedAsync();
        Assert.Equal(StreamStatus.Online, viewModel.ConnectionStatus);
        // The stream is stopped so that later tests begin with no stream running.
        Assert.True(await stream.StopStreamAsync());
    }
}
