/*
 * Unit tests for services that run without the backend: the saved settings store, the
 * single-session gate, change events in the app state, the device fingerprint, the AI reply
 * message factory and voice profiles. Each test checks a rule through public calls only. Fresh
 * instances are used to show what is written to disk and what is kept only in memory.
 */
using LiveAIHost.Models;
using LiveAIHost.Services;
using Xunit;

namespace LiveAIHost.Tests;

public class LocalSettingsStoreTests
{
    [Fact]
    public void SavedValues_ComeBackWithTheirTypes_InANewInstance()
    {
        var store = new LocalSettingsStore();
        store["Test.Text"] = "halo";
        store["Test.Flag"] = false;
        store["Test.Count"] = 300;
        store["Test.Ratio"] = 1.5;
        store["Test.Big"] = 5_000_000_000L;
        store.Save();

        // A new instance reads the saved file, so the values must survive the write as well as
        // keep their types.
        var reloaded = new LocalSettingsStore();

        Assert.True(reloaded.TryGetValue("Test.Text", out var text) && text is "halo");
        Assert.True(reloaded.TryGetValue("Test.Flag", out var flag) && flag is false);
        Assert.True(reloaded.TryGetValue("Test.Count", out var count) && count is 300);
        Assert.True(reloaded.TryGetValue("Test.Ratio", out var ratio) && ratio is 1.5);
        // The long value comes back as a double with the same value.
        Assert.True(reloaded.TryGetValue("Test.Big", out var big) && big is 5_000_000_000d);
        Assert.False(reloaded.TryGetValue("Test.Missing", out _));
    }
}

public class MonitoringSessionGateTests
{
    [Fact]
    public async Task OnlyOneSessionStarts_AndStopReleasesItsWaiters()
    {
        var gate = new MonitoringSessionGate();
        // With no session running, the wait completes at once.
        await gate.WaitForCompletionAsync();

        Assert.True(gate.TryStart());
        var waitingBefore = gate.WaitForCompletionAsync();
        // A second start is refused while the first is active, and the waiters from before and
        // after that refusal are both held.
        Assert.False(gate.TryStart());
        var waiting = gate.WaitForCompletionAsync();
        Assert.False(waiting.IsCompleted);

        gate.Stop();

        // The five-second bound makes a missed release fail the test instead of hanging it.
        await Task.WhenAll(waitingBefore, waiting).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(gate.IsActive);
        Assert.True(gate.TryStart());
    }
}

public class AppStateServiceTests
{
    [Fact]
    public void EachEvent_FiresOncePerRealChange()
    {
        var state = new AppStateService();
        int connectedChanges = 0, usernameChanges = 0;
        state.IsConnectedChanged += (_, _) => connectedChanges++;
        state.UsernameChanged += (_, _) => usernameChanges++;

        state.IsConnected = true;
        // Setting the same value again raises no event, so true, true, false counts two changes,
        // and the username set, set again, then nulled also counts two.
        state.IsConnected = true;
        state.IsConnected = false;
        state.CurrentTikTokUsername = "budi";
        state.CurrentTikTokUsername = "budi";
        state.CurrentTikTokUsername = null!;

        Assert.Equal(2, connectedChanges);
        Assert.Equal(2, usernameChanges);
    }
}

public class DeviceFingerprintServiceTests
{
    [Fact]
    public void Fingerprint_IsTheLowercaseSha256OfTheTrimmedId()
    {
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", DeviceFingerprintService.ComputeFingerprint("abc"));
        // Surrounding spaces and a newline are trimmed before hashing, so both inputs give the
        // same fingerprint.
        Assert.Equal(DeviceFingerprintService.ComputeFingerprint("abc"), DeviceFingerprintService.ComputeFingerprint("  abc\n"));
    }
}

public class AIReplyMessageFactoryTests
{
    [Fact]
    public void Reply_IsFromAI_NamesTheViewer_AndUsesLocalTime()
    {
        var at = new DateTimeOffset(2026, 8, 1, 10, 0, 0, TimeSpan.Zero);

        var message = AIReplyMessageFactory.Create("budi", "Harganya 50 ribu.", "Claude", "claude-3-sonnet", at);

        Assert.Equal(("AI", "Untuk @budi: Harganya 50 ribu.", MessageType.AiReply), (message.Username, message.Text, message.Type));
        // The message timestamp is the given offset time converted to the local clock.
        Assert.Equal(at.LocalDateTime, message.Timestamp);
        Assert.False(string.IsNullOrEmpty(message.Id));
    }
}

public class VoiceProfileTests
{
    [Fact]
    public async Task Recording_BecomesAProfile_AndTheChoiceSurvivesARestart()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveAIHost", "voice-profiles");
        // The profiles folder is deleted first so that the service starts with no voice profile.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        var recording = Path.Combine(Path.GetTempPath(), $"recording-{Guid.NewGuid():N}.wav");
        File.WriteAllBytes(recording, new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 1, 2, 3 });
        var service = new VoiceService(new ApiService());
        Assert.False(service.HasVoiceProfile);

        var id = await service.CloneVoiceAsync(recording, "Voice_101500");
        // The profile id is the given name with .wav added.
        Assert.Equal("Voice_101500.wav", id);
        Assert.True(service.HasVoiceProfile);
        Assert.True(await service.SetProfileAsync(id!));

        // A fresh service reads the chosen profile back, so the choice is stored outside the
        // instance.
        Assert.Equal(id, new VoiceService(new ApiService()).CurrentProfileId);
        // A recording path that does not exist gives null instead of a profile.
        Assert.Null(await service.CloneVoiceAsync(recording + ".missing", "Voice_101501"));
        File.Delete(recording);
    }

    [Fact]
    public void ProfileIds_SpeakWithTheDefaultVoice_UnlessTheyNameAnEdgeVoice()
    {
        // A profile id and null both resolve to the default voice name, while a voice name passes
        // through unchanged.
        Assert.Equal("id-ID-ArdiNeural", VoiceService.ResolveVoice("Voice_101500.wav"));
        Assert.Equal("id-ID-ArdiNeural", VoiceService.ResolveVoice(null));
        Assert.Equal("en-US-AriaNeural", VoiceService.ResolveVoice("en-US-AriaNeural"));
    }
}
