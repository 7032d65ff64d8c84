using System.IO;
using System.Text.RegularExpressions;
using Serilog;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;

namespace LiveAIHost.Services;

/// <summary>
/// Speaks AI replies through the backend's Edge TTS and plays recordings. Voice profiles are the
/// WAV files in the voice-profiles folder, and the chosen one survives a restart through the local
/// settings store.
/// </summary>
public sealed partial class VoiceService : IVoiceService
{
    private const string DefaultVoice = "id-ID-ArdiNeural";
    private const string KeyCurrentProfile = "Voice.CurrentProfileId";

    private readonly IApiService _apiService;
    private readonly LocalSettingsStore _local = new();
    private MediaPlayer? _mediaPlayer;

    public VoiceService(IApiService apiService)
    {
        _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
        CurrentProfileId = _local.TryGetValue(KeyCurrentProfile, out var saved) && saved is string id && id.Length > 0
            ? id
            : null;
    }

    public string? CurrentProfileId { get; private set; }

    public bool HasVoiceProfile
    {
        get
        {
            try
            {
                return Directory.Exists(ProfileDirectory) && Directory.EnumerateFiles(ProfileDirectory, "*.wav").Any();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Folder voice-profiles tidak bisa dibaca");
                return false;
            }
        }
    }

    /// <summary>
    /// Per-user local application data folder that VoiceProfileViewModel records into and lists.
    /// </summary>
    public static string ProfileDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveAIHost", "voice-profiles");

    /// <summary>
    /// Profile ids are WAV file names, which Edge TTS cannot speak with, so they fall back to the
    /// default Indonesian voice; an id that is itself an Edge voice name such as "en-US-AriaNeural"
    /// is used as it is.
    /// </summary>
    public static string ResolveVoice(string? profileId) =>
        !string.IsNullOrWhiteSpace(profileId) && EdgeVoiceName().IsMatch(profileId) ? profileId : DefaultVoice;

    [GeneratedRegex(@"^[a-z]{2,3}-[A-Z]{2}-\w+Neural$")]
    private static partial Regex EdgeVoiceName();

    /// <summary>
    /// Writes the spoken text to a temporary WAV file and returns its path; the caller deletes it.
    /// Throws when the backend sends no audio.
    /// </summary>
    public async Task<string> SynthesizeToFileAsync(string text, string voice)
    {
        var bytes = await _apiService.GetBytesAsync(
            $"voice/tts?text={Uri.EscapeDataString(text ?? string.Empty)}&voice={Uri.EscapeDataString(voice ?? DefaultVoice)}");
        if (bytes is null || bytes.Length == 0)
        {
            throw new InvalidOperationException("Backend tidak mengirim audio TTS.");
        }

        var path = Path.Combine(Path.GetTempPath(), $"liveaihost-tts-{Guid.NewGuid():N}.wav");
        await File.WriteAllBytesAsync(path, bytes);
        Log.Information("TTS audio written: {Path} ({Bytes} bytes)", path, bytes.Length);
        return path;
    }

    public async Task SpeakAsync(string text, string profileId = "default")
    {
        var path = await SynthesizeToFileAsync(text, ResolveVoice(profileId));
        try
        {
            await PlayAsync(path);
        }
        finally
        {
            try { File.Delete(path); } catch (Exception ex) { Log.Warning(ex, "File TTS sementara tidak terhapus"); }
        }
    }

    public Task PlayRecordingAsync(string filePath) => PlayAsync(filePath);

    public Task<bool> SetProfileAsync(string profileId)
    {
        CurrentProfileId = profileId;
        _local[KeyCurrentProfile] = profileId;
        _local.Save();
        Log.Information("Voice profile set: {ProfileId}", profileId);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Registers a recording as a profile by copying it into the voice-profiles folder under the
    /// profile name. The id returned is the new file's name; a missing recording gives null.
    /// </summary>
    public async Task<string?> CloneVoiceAsync(string audioFile, string profileName, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(audioFile))
        {
            Log.Warning("Rekaman untuk profile {Profile} tidak ditemukan: {Path}", profileName, audioFile);
            return null;
        }

        Directory.CreateDirectory(ProfileDirectory);
        var target = Path.Combine(ProfileDirectory, profileName + ".wav");
        await using (var source = File.OpenRead(audioFile))
        await using (var destination = File.Create(target))
        {
            await source.CopyToAsync(destination, cancellationToken);
        }

        Log.Information("Voice profile {Profile} registered from {Path}", profileName, audioFile);
        return Path.GetFileName(target);
    }

    /// <summary>
    /// Completes when playback ends, and throws when the player cannot play the file.
    /// </summary>
    private async Task PlayAsync(string path)
    {
        _mediaPlayer ??= new MediaPlayer();
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        TypedEventHandler<MediaPlayer, object>? onEnded = null;
        TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs>? onFailed = null;
        onEnded = (_, _) => tcs.TrySetResult();
        onFailed = (_, args) => tcs.TrySetException(new InvalidOperationException(args.ErrorMessage));
        _mediaPlayer.MediaEnded += onEnded;
        _mediaPlayer.MediaFailed += onFailed;
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            _mediaPlayer.Source = MediaSource.CreateFromStorageFile(file);
            _mediaPlayer.Play();
            await tcs.Task;
        }
        finally
        {
            _mediaPlayer.MediaEnded -= onEnded;
            _mediaPlayer.MediaFailed -= onFailed;
        }
    }
}
