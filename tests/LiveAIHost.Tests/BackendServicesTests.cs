/*
 * Integration tests for the services and view models that talk to the shared backend: the AI
 * question queue, starting and stopping a stream, analytics counts and exports, license activation
 * and the trial, and speech synthesis. Events are pushed through the fixture's SendEventAsync the
 * way live chat would send them, then read back through the code under test. The backend keeps
 * everything sent by earlier tests, so texts carry a fresh Guid and counts are checked against a
 * baseline.
 */
using System.Text.Json;
using LiveAIHost.Services;
using LiveAIHost.ViewModels;
using Xunit;

namespace LiveAIHost.Tests;

[Collection(BackendCollection.Name)]
public class AIQueueTests
{
    private readonly BackendFixture _backend;

    public AIQueueTests(BackendFixture backend) => _backend = backend;

    /// <summary>
    /// Speech needs Windows' MediaPlayer, so the inbox is built without the voice service.
    /// </summary>
    private AIQueueInbox NewInbox() => new(new AIQueueLoader(_backend.Api));

    /// <summary>
    /// Sends the question as a chat message, refreshes the inbox and returns the id of its one
    /// queued item. Because each text contains a Guid, Single fails only if the message was queued
    /// zero times or more than once.
    /// </summary>
    private async Task<string> AskAsync(AIQueueInbox inbox, string question)
    {
        await _backend.SendEventAsync(new { type = "message", username = "budi", text = question });
        await inbox.RefreshAsync();
        return Assert.Single(inbox.Items, item => item.Text == question).Id;
    }

    [Fact]
    public async Task Question_Joins_ProcessAndSkip_EachRemoveTheirItem()
    {
        var inbox = NewInbox();
        var processId = await AskAsync(inbox, $"Harga paket {Guid.NewGuid():N}?");
        var skipId = await AskAsync(inbox, $"Kirim ke mana {Guid.NewGuid():N}?");
        // Total is read after both questions are queued, so each process or skip must lower it by
        // exactly one.
        var total = inbox.Total;

        var processed = await inbox.ProcessAsync(processId);
        Assert.Equal("processed", processed?.Status);
        // Processing returns a reply that has text, and the item leaves both the local list and
        // the total.
        Assert.False(string.IsNullOrWhiteSpace(processed!.Reply?.Text));
        Assert.DoesNotContain(inbox.Items, item => item.Id == processId);
        Assert.Equal(total - 1, inbox.Total);

        var skipped = await inbox.SkipAsync(skipId);
        Assert.Equal("skipped", skipped?.Status);
        Assert.DoesNotContain(inbox.Items, item => item.Id == skipId);
        Assert.Equal(total - 2, inbox.Total);
    }

    [Fact]
    public async Task PlainChat_DoesNotJoinTheQueue()
    {
        var inbox = NewInbox();
        var text = $"Salam dari Bandung {Guid.NewGuid():N}";

        // Unlike the queued texts above, this text has no question mark.
        await _backend.SendEventAsync(new { type = "message", username = "sari", text });
        await inbox.RefreshAsync();

        Assert.DoesNotContain(inbox.Items, item => item.Text == text);
    }

    [Fact]
    public async Task UnknownId_LeavesTheItems_AndBlankIdThrows()
    {
        var inbox = NewInbox();
        await AskAsync(inbox, $"Ada diskon {Guid.NewGuid():N}?");
        var before = inbox.Items.Select(item => item.Id).ToList();
        var total = inbox.Total;

        // An unknown id returns null instead of throwing, and the before and after snapshots show
        // that nothing was removed.
        Assert.Null(await inbox.ProcessAsync("no-such-item"));
        Assert.Null(await inbox.SkipAsync("no-such-item"));

        Assert.Equal(before, inbox.Items.Select(item => item.Id));
        Assert.Equal(total, inbox.Total);
        // A whitespace-only id and an empty id are both rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => inbox.ProcessAsync(" "));
        await Assert.ThrowsAsync<ArgumentException>(() => inbox.SkipAsync(""));
    }
}

[Collection(BackendCollection.Name)]
public class StreamServiceTests
{
    private readonly BackendFixture _backend;

    public StreamServiceTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task Start_ReportsConnectingThenOnline_AndStopReportsOffline()
    {
        var service = new StreamService(_backend.Api);
        var seen = new List<StreamStatus>();
        // Every event is recorded, which checks their exact order and that no status is raised
        // twice.
        service.StatusChanged += (_, e) => seen.Add(e.Status);

        Assert.True(await service.StartStreamAsync("budi"));
        Assert.Equal(StreamStatus.Online, await service.GetStatusAsync());
        Assert.True(await service.StopStreamAsync());

        // Exactly three events are expected: Connecting from the start request, Online once
        // connected, and Offline on stop.
        Assert.Equal(new[] { StreamStatus.Connecting, StreamStatus.Online, StreamStatus.Offline }, seen);
        Assert.Equal(StreamStatus.Offline, await service.GetStatusAsync());
    }

    [Fact]
    public async Task BlankUsername_GivesFalseAndError()
    {
        var service = new StreamService(_backend.Api);
        StreamStatusChangedEventArgs? last = null;
        service.StatusChanged += (_, e) => last = e;

        // A whitespace username fails with false, and the last event reports Error together with a
        // message.
        Assert.False(await service.StartStreamAsync(" "));

        Assert.Equal(StreamStatus.Error, last?.Status);
        Assert.False(string.IsNullOrEmpty(last?.Message));
    }
}

[Collection(BackendCollection.Name)]
public class AnalyticsViewModelTests
{
    private readonly BackendFixture _backend;

    public AnalyticsViewModelTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task Figures_CountTheEventsSent()
    {
        var viewModel = new AnalyticsViewModel(_backend.Api);
        await viewModel.LoadStatsAsync();
        // A baseline is taken first, because earlier tests already sent events that the backend
        // still counts.
        var (chats, gifts, follows, shares, total) = (viewModel.Chats, viewModel.Gifts, viewModel.Follows, viewModel.Shares, viewModel.TotalEvents);

        await _backend.SendEventAsync(new { type = "message", username = "budi", text = "halo" });
        await _backend.SendEventAsync(new { type = "message", username = "sari", text = "mantap" });
        await _backend.SendEventAsync(new { type = "gift", username = "sari", gift_name = "Rose" });
        await _backend.SendEventAsync(new { type = "follow", username = "ana" });
        await _backend.SendEventAsync(new { type = "share", username = "ana" });
        await viewModel.LoadStatsAsync();

        Assert.Equal((chats + 2, gifts + 1, follows + 1, shares + 1), (viewModel.Chats, viewModel.Gifts, viewModel.Follows, viewModel.Shares));
        // The total only has to grow by at least the five events sent here, while each kind must
        // grow by exactly its own number.
        Assert.True(viewModel.TotalEvents >= total + 5);
        Assert.Equal("✅ Analytics loaded", viewModel.StatusMessage);
    }

    [Fact]
    public async Task CsvAndJsonExports_AreWrittenUnderDocuments_AndXlsxIsRefused()
    {
        var viewModel = new AnalyticsViewModel(_backend.Api);
        var folder = AnalyticsViewModel.ExportFolder;
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), folder);
        // The export folder is cleared first so that Assert.Single below finds only the files this
        // test writes.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);

        await viewModel.ExportCsvAsync();
        await viewModel.ExportJsonAsync();

        // Files are matched by their analytics- prefix and extension, so the part of the name
        // after the prefix may vary.
        var csv = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "analytics-*.csv")));
        Assert.Contains("chats,", csv);
        using var json = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "analytics-*.json"))));
        Assert.True(json.RootElement.TryGetProperty("total_events", out _));

        await viewModel.ExportXlsxAsync();

        // XLSX export is refused through the status text, and no .xlsx file is written.
        Assert.StartsWith("Export XLSX ditolak: ", viewModel.StatusMessage);
        Assert.Empty(Directory.GetFiles(folder, "*.xlsx"));
    }
}

/// <summary>
/// The program's fingerprint service reads the Windows registry; this one hashes a fixed machine
/// id with the program's own ComputeFingerprint.
/// </summary>
internal sealed class FixedMachineFingerprint : IDeviceFingerprintService
{
    public string GetFingerprint() => DeviceFingerprintService.ComputeFingerprint("test-machine-guid");
    public string GetDeviceName() => "TEST-PC";
}

[Collection(BackendCollection.Name)]
public class LicenseViewModelTests
{
    private readonly BackendFixture _backend;

    public LicenseViewModelTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task Activation_IsRefused_AndNoKeyIsStored()
    {
        // The fixed fingerprint keeps the device identity the same on every run and on every
        // machine.
        var viewModel = new LicenseViewModel(_backend.Api, new FixedMachineFingerprint()) { LicenseKey = "LAH-1234-5678" };

        await viewModel.ActivateLicenseAsync();

        Assert.Equal("❌ Failed to activate license", viewModel.StatusMessage);
        Assert.False(viewModel.IsActivated);
        // A refused activation must not store the key under License.Key in the local settings.
        Assert.False(new LocalSettingsStore().TryGetValue("License.Key", out _));
    }

    [Fact]
    public async Task Trial_ReadsAsExpired()
    {
        var viewModel = new LicenseViewModel(_backend.Api, new FixedMachineFingerprint());

        viewModel.OnActivated();

        // OnActivated does not return its task, so the test waits for the trial text to appear.
        await TestEnvironment.WaitUntilAsync(() => viewModel.TrialMessage.Length > 0);
        Assert.StartsWith("Masa uji coba sudah habis", viewModel.TrialMessage);
        // An expired trial reports zero days left and stays unactivated.
        Assert.Equal(0, viewModel.TrialDaysRemaining);
        Assert.False(viewModel.IsActivated);
    }

    [Fact]
    public async Task EmptyKey_AsksForOne()
    {
        var viewModel = new LicenseViewModel(_backend.Api, new FixedMachineFingerprint());

        await viewModel.ActivateLicenseAsync();

        // With no key entered, the view model asks for one.
        Assert.Equal("Please enter license key", viewModel.StatusMessage);
    }
}

[Collection(BackendCollection.Name)]
public class VoiceServiceTests
{
    private readonly BackendFixture _backend;

    public VoiceServiceTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task Sentence_IsSynthesizedToAWavFile_AndBlankTextThrows()
    {
        var service = new VoiceService(_backend.Api);

        var path = await service.SynthesizeToFileAsync("Halo semua, selamat datang di live kami.", VoiceService.ResolveVoice("default"));
        try
        {
            var bytes = File.ReadAllBytes(path);
            // A canonical WAV header is 44 bytes, so a longer file also holds audio data; the
            // first four bytes must be the RIFF tag.
            Assert.True(bytes.Length > 44);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        }
        finally
        {
            // The file is deleted in finally so that a failed assertion leaves no synthesized file
            // behind.
            File.Delete(path);
        }

        // Whitespace-only text makes synthesis throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SynthesizeToFileAsync(" ", "id-ID-ArdiNeural"));
    }
}
