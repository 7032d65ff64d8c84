/*
 * Drives a voice-profile screen: it records the microphone to a 16 kHz mono 16-bit WAV, lists the
 * WAV files in the profile folder as profiles, and tests the chosen profile by synthesizing text
 * and playing the result. StartRecord and StopRecord share the capture object, the cancellation
 * source and the recording path. A stopped recording is checked, its length is estimated from its
 * size, and it is handed to the voice service's clone call. PlayTest, PlayFileAsync and StopPlay
 * share one reused MediaPlayer and the pending completion source. Each state change is both set as
 * an observable property and raised as a plain event.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Serilog;
using LiveAIHost.Services;

// MediaCapture + MediaPlayback. MediaCapture di-rekam via
// StartRecordToStorageFileAsync dengan MediaEncodingProfile WAV 16kHz.
// Estimasi durasi rekaman di-hitung dari ukuran file.
using CaptureNS = Windows.Media.Capture;
using Windows.Foundation;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Media.Core;
using Windows.Storage;

namespace LiveAIHost.ViewModels;

/// <summary>
/// Profil suara + uji Edge TTS (free, lokal-bebas-key).
/// </summary>
public partial class VoiceProfileViewModel : ObservableObject
{
    private readonly IVoiceService _voiceService;
    private readonly ILocalStorageService _localStorageService;
    /// <summary>
    /// Taken from the constructing thread, so the view model must be built on a thread that has a
    /// DispatcherQueue; the recording progress loop posts its UI updates through it.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Non-null only while a recording is starting or running; CleanupCaptureAsync stops it,
    /// disposes it and nulls it.
    /// </summary>
    private CaptureNS.MediaCapture? _mediaCapture;
    /// <summary>
    /// Created on first playback and then reused for every later test playback.
    /// </summary>
    private MediaPlayer? _mediaPlayer;
    /// <summary>
    /// The completion source of the playback in progress, kept so StopPlay can cancel the wait in
    /// PlayFileAsync.
    /// </summary>
    private TaskCompletionSource? _playbackCompletion;
    /// <summary>
    /// Cancelling this ends the background progress loop started by StartRecord.
    /// </summary>
    private CancellationTokenSource? _recordingCts;

    [ObservableProperty]
    private ObservableCollection<VoiceProfileItem> voiceProfiles = new();

    [ObservableProperty]
    private string currentProfileName = "No profile selected";

    [ObservableProperty]
    private string currentProfileId = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotRecording))]
    private bool isRecording;

    [ObservableProperty]
    private bool isPlaying;

    [ObservableProperty]
    private string statusMessage = "";

    [ObservableProperty]
    private string playbackStatus = "";

    [ObservableProperty]
    private string testText = "Halo, ini adalah uji suara profil saya.";

    public bool IsNotRecording => !IsRecording;

    public event EventHandler<(TimeSpan Elapsed, TimeSpan Max)>? RecordingTimeUpdated;
    public event EventHandler<TimeSpan>? RecordingProgressUpdated;
    public event EventHandler<string>? StatusMessageChanged;
    public event EventHandler<string>? PlaybackStatusChanged;
    public event EventHandler<string>? CurrentProfileUpdated;
    public event EventHandler<bool>? VoicesAvailabilityChanged;
    public event EventHandler<bool>? RecordingStateChanged;
    public event EventHandler<bool>? PlaybackStateChanged;

    /// <summary>
    /// Set when a recording starts and read by StopRecord for validation, duration estimate and
    /// profile creation.
    /// </summary>
    private string _recordingFilePath = string.Empty;
    /// <summary>
    /// Caps the progress loop, which calls HandleMaxDurationReached once this much time has passed.
    /// </summary>
    private static readonly TimeSpan MaxRecordingDuration = TimeSpan.FromSeconds(30);

    public VoiceProfileViewModel(IVoiceService voiceService, ILocalStorageService localStorageService)
    {
        _voiceService = voiceService;
        _localStorageService = localStorageService;
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        Initialize();
    }

    private void Initialize()
    {
        // Creates the profile folder before LoadVoiceProfiles enumerates it; CreateDirectory does
        // nothing if the folder exists.
        Directory.CreateDirectory(GetVoiceProfileDirectory());
        LoadVoiceProfiles();

        if (!string.IsNullOrEmpty(_voiceService.CurrentProfileId))
        {
            CurrentProfileId = _voiceService.CurrentProfileId;
            // The display name is the file name without extension, matching how LoadVoiceProfiles
            // names its items.
            CurrentProfileName = Path.GetFileNameWithoutExtension(_voiceService.CurrentProfileId);
            CurrentProfileUpdated?.Invoke(this, CurrentProfileName);
        }

        VoicesAvailabilityChanged?.Invoke(this, VoiceProfiles.Count > 0);
        Log.Information("VoiceProfileViewModel initialized with {Count} voice profiles", VoiceProfiles.Count);
    }

    public void OnActivated()
    {
        // Rereads the folder on each activation so files added while the screen was away show up.
        LoadVoiceProfiles();
        VoicesAvailabilityChanged?.Invoke(this, VoiceProfiles.Count > 0);
        Log.Information("VoiceProfileViewModel activated");
    }

    [RelayCommand]
    public async Task StartRecord()
    {
        try
        {
            // Guards against a second capture being created over the running one.
            if (IsRecording)
            {
                UpdateStatus("Perekaman sudah berjalan.");
                return;
            }

            var profileDir = GetVoiceProfileDirectory();
            Directory.CreateDirectory(profileDir);

            // MediaEncodingProfile WAV 16kHz → Mono, cocok untuk Edge TTS reference
            var fileName = $"recording_{DateTime.Now:yyyyMMdd_HHmmss}.wav";
            _recordingFilePath = Path.Combine(profileDir, fileName);

            // Audio-only capture, so no camera is opened; a missing microphone permission makes
            // InitializeAsync throw into the catch below.
            _mediaCapture = new CaptureNS.MediaCapture();
            await _mediaCapture.InitializeAsync(new CaptureNS.MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = CaptureNS.StreamingCaptureMode.Audio
            });

            var folder = await StorageFolder.GetFolderFromPathAsync(profileDir);
            var file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

            var profile = MediaEncodingProfile.CreateWav(AudioEncodingQuality.High);
            // Replaces the profile's default audio format; EstimateWavDuration assumes exactly
            // this rate, channel count and sample size.
            profile.Audio = AudioEncodingProperties.CreatePcm(16000, 1, 16);

            await _mediaCapture.StartRecordToStorageFileAsync(profile, file);

            IsRecording = true;
            RecordingStateChanged?.Invoke(this, true);
            _recordingCts = new CancellationTokenSource();
            UpdateStatus("Merekam... bicara sekarang (maks 30 detik).");

            // The loop keeps its own reference, because cleanup later nulls the field.
            var cts = _recordingCts;
            _ = Task.Run(async () =>
            {
                var startTime = DateTime.Now;
                // Ticks about every 100 ms, so a full 30 second recording posts roughly 300
                // progress updates; the loop ends on cancellation or when the cap is reached.
                while (!cts.IsCancellationRequested && (DateTime.Now - startTime) < MaxRecordingDuration)
                {
                    var elapsed = DateTime.Now - startTime;
                    _dispatcher.TryEnqueue(() =>
                    {
                        RecordingProgressUpdated?.Invoke(this, elapsed);
                        RecordingTimeUpdated?.Invoke(this, (elapsed, MaxRecordingDuration));
                    });
                    await Task.Delay(100);
                }
                // Only a loop that ran out of time, rather than one that was cancelled, asks the
                // UI thread to stop the recording.
                if ((DateTime.Now - startTime) >= MaxRecordingDuration)
                {
                    _dispatcher.TryEnqueue(HandleMaxDurationReached);
                }
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Gagal memulai rekaman");
            // Releases a capture that may have been created or initialized before the failure, so
            // the next attempt starts fresh.
            await CleanupCaptureAsync();
            IsRecording = false;
            RecordingStateChanged?.Invoke(this, false);
            UpdateStatus("Gagal mengakses mikrofon: " + ex.Message + ". Pastikan izin mikrofon aktif dan tidak dipakai aplikasi lain.");
        }
    }

    private void HandleMaxDurationReached()
    {
        UpdateStatus("Durasi maksimum 30 detik tercapai, merekam dihentikan.");
        StopRecord();
    }

    [RelayCommand]
    public async Task StopRecord()
    {
        if (!IsRecording)
        {
            return;
        }

        try
        {
            // Cancels first so the progress loop stops posting ticks while the capture is torn
            // down.
            _recordingCts?.Cancel();
            await CleanupCaptureAsync();
            IsRecording = false;
            RecordingStateChanged?.Invoke(this, false);

            // A file that is missing, too short or lacks the RIFF tag is reported as failed and no
            // profile is created.
            if (!IsValidWavFile(_recordingFilePath))
            {
                UpdateStatus("Rekaman gagal atau kosong. Coba lagi.");
                return;
            }

            var duration = EstimateWavDuration(_recordingFilePath);
            UpdateStatus($"Rekaman tersimpan: {Path.GetFileName(_recordingFilePath)} ({duration.TotalSeconds:F1} detik).");

            await CreateVoiceProfileFromRecording(_recordingFilePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Gagal menghentikan rekaman");
            await CleanupCaptureAsync();
            IsRecording = false;
            RecordingStateChanged?.Invoke(this, false);
            UpdateStatus("Error saat menyimpan rekaman: " + ex.Message);
        }
    }

    private async Task CleanupCaptureAsync()
    {
        if (_mediaCapture is not null)
        {
            // Stopping can throw if recording never actually began, for example after a failed
            // start; that is ignored so disposal still runs.
            try { await _mediaCapture.StopRecordAsync(); } catch { }
            _mediaCapture.Dispose();
            _mediaCapture = null;
        }
        // Also disposes and clears the cancellation source, so repeated calls do nothing harmful.
        _recordingCts?.Dispose();
        _recordingCts = null;
    }

    private static bool IsValidWavFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var info = new FileInfo(path);
            // Files of 44 bytes or fewer are treated as header only, with no audio.
            if (info.Length <= 44) return false;
            using var fs = File.OpenRead(path);
            var header = new byte[4];
            // Reads just the first four bytes and checks they spell RIFF; any I/O error counts as
            // invalid.
            return fs.Read(header, 0, 4) == 4
                && header[0] == 'R' && header[1] == 'I' && header[2] == 'F' && header[3] == 'F';
        }
        catch { return false; }
    }

    private static TimeSpan EstimateWavDuration(string path)
    {
        try
        {
            var fileSize = new FileInfo(path).Length;
            // Subtracts the 44 bytes treated as header and clamps at zero. For example, a 320,044
            // byte file gives 320,000 bytes, and at 32,000 bytes per second that is 10.0 seconds.
            var dataBytes = Math.Max(0, fileSize - 44);
            var bytesPerSecond = 16000.0 * 2; // 16kHz mono 16-bit
            return TimeSpan.FromSeconds(dataBytes / bytesPerSecond);
        }
        catch { return TimeSpan.Zero; }
    }

    [RelayCommand]
    public async Task PlayTest()
    {
        if (IsPlaying)
        {
            PlaybackStatusChanged?.Invoke(this, "Pemutaran sudah berjalan.");
            return;
        }
        if (string.IsNullOrWhiteSpace(TestText))
        {
            PlaybackStatusChanged?.Invoke(this, "Masukkan teks uji suara dulu.");
            return;
        }

        // Synthesis needs the concrete VoiceService, because SynthesizeToFileAsync and
        // ResolveVoice are members of that class, not of the interface.
        if (_voiceService is not VoiceService vs)
        {
            PlaybackStatusChanged?.Invoke(this, "Layanan suara Edge TTS tidak tersedia.");
            return;
        }

        string? synthFile = null;
        try
        {
            IsPlaying = true;
            PlaybackStateChanged?.Invoke(this, true);
            PlaybackStatusChanged?.Invoke(this, "Menghasilkan suara (Edge TTS)...");

            // Resolve profile saat ini jadi voice ID Edge TTS
            var edgeVoice = VoiceService.ResolveVoice(CurrentProfileId);
            synthFile = await vs.SynthesizeToFileAsync(TestText, edgeVoice);

            PlaybackStatusChanged?.Invoke(this, "Memutar...");
            await PlayFileAsync(synthFile);
            // PlayFileAsync has already deleted the file after a normal end, so it is cleared
            // here. If playback fails or is cancelled, it stays set and finally deletes it.
            synthFile = null;
            PlaybackStatusChanged?.Invoke(this, "Pemutaran selesai.");
        }
        catch (OperationCanceledException)
        {
            PlaybackStatusChanged?.Invoke(this, "Pemutaran dibatalkan.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Gagal memutar uji suara");
            PlaybackStatusChanged?.Invoke(this, "Error Edge TTS: " + ex.Message + ". Periksa koneksi internet.");
        }
        finally
        {
            // Jangan biarkan file sintesis tertinggal — hapus di sini
            TryDelete(synthFile);
            IsPlaying = false;
            PlaybackStateChanged?.Invoke(this, false);
        }
    }

    [RelayCommand]
    public void StopPlay()
    {
        try
        {
            // Pausing also leaves the shared player ready for the next PlayFileAsync.
            _mediaPlayer?.Pause();
            // A paused player raises no MediaEnded, so the wait in PlayFileAsync is cancelled
            // here and PlayTest runs its cleanup.
            _playbackCompletion?.TrySetCanceled();
            IsPlaying = false;
            PlaybackStateChanged?.Invoke(this, false);
            PlaybackStatusChanged?.Invoke(this, "Pemutaran dihentikan.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Gagal menghentikan pemutaran");
            PlaybackStatusChanged?.Invoke(this, "Error: " + ex.Message);
        }
    }

    private async Task PlayFileAsync(string path)
    {
        _mediaPlayer ??= new MediaPlayer();
        // Continuations run asynchronously so that PlayTest's remaining steps do not run inline
        // inside the MediaPlayer event callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Declared as null first so each lambda can unsubscribe both handlers, itself included.
        TypedEventHandler<MediaPlayer, object>? onEnded = null;
        TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs>? onFailed = null;
        onEnded = (sender, args) =>
        {
            // Each handler detaches both handlers, so the reused player does not build up handlers
            // from earlier plays.
            sender.MediaEnded -= onEnded;
            sender.MediaFailed -= onFailed;
            tcs.TrySetResult();
        };
        // A file the player cannot open or play raises MediaFailed instead, which ends the wait
        // with the error.
        onFailed = (sender, args) =>
        {
            sender.MediaEnded -= onEnded;
            sender.MediaFailed -= onFailed;
            tcs.TrySetException(new InvalidOperationException(args.ErrorMessage));
        };
        _mediaPlayer.MediaEnded += onEnded;
        _mediaPlayer.MediaFailed += onFailed;
        // Published before Play is called, so StopPlay can cancel the wait even while the source
        // is still loading.
        _playbackCompletion = tcs;

        var file = await StorageFile.GetFileFromPathAsync(path);
        _mediaPlayer.Source = MediaSource.CreateFromStorageFile(file);
        _mediaPlayer.Play();

        // Completes on MediaEnded, throws on MediaFailed, and throws OperationCanceledException
        // when StopPlay cancels it; only the normal case reaches the delete below.
        await tcs.Task;
        TryDelete(path); // bersihkan file sementara setelah selesai diputar
    }

    [RelayCommand]
    public async Task SelectVoice(VoiceProfileItem? profile)
    {
        if (profile is null) return;
        try
        {
            // The service is updated first, so the local selection changes only if SetProfileAsync
            // succeeds.
            await _voiceService.SetProfileAsync(profile.Id);
            CurrentProfileId = profile.Id;
            CurrentProfileName = profile.Name;
            CurrentProfileUpdated?.Invoke(this, profile.Name);
            UpdateStatus($"Profile suara '{profile.Name}' dipilih.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Gagal memilih profile suara");
            UpdateStatus("Error: " + ex.Message);
        }
    }

    private async Task CreateVoiceProfileFromRecording(string recordingFilePath)
    {
        try
        {
            // The name uses only hour, minute and second, so two profiles made in the same second
            // get the same name.
            var profileName = $"Voice_{DateTime.Now:HHmmss}";
            var profile = await _voiceService.CloneVoiceAsync(recordingFilePath, profileName);

            // A null result from CloneVoiceAsync is reported as a registration failure rather than
            // thrown.
            if (profile is not null)
            {
                LoadVoiceProfiles();
                VoicesAvailabilityChanged?.Invoke(this, true);
                UpdateStatus($"Profile suara '{profileName}' tersimpan. Tekan Play untuk uji Edge TTS.");
            }
            else
            {
                UpdateStatus("Gagal mendaftarkan profile suara.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Gagal membuat profile dari rekaman");
            UpdateStatus("Error: " + ex.Message);
        }
    }

    private void LoadVoiceProfiles()
    {
        try
        {
            var dir = GetVoiceProfileDirectory();
            // Builds a new collection and swaps it in whole, which raises one property change
            // instead of one per item.
            var profiles = new ObservableCollection<VoiceProfileItem>();

            if (Directory.Exists(dir))
            {
                // Newest files come first by creation time. Id keeps the .wav extension, which is
                // the value passed to SetProfileAsync, and Name drops it.
                foreach (var file in Directory.GetFiles(dir, "*.wav").OrderByDescending(f => File.GetCreationTime(f)))
                {
                    profiles.Add(new VoiceProfileItem
                    {
                        Id = Path.GetFileName(file),
                        Name = Path.GetFileNameWithoutExtension(file),
                        CreatedAt = File.GetCreationTime(file)
                    });
                }
            }

            VoiceProfiles = profiles;
            Log.Information("Loaded {Count} voice profiles", profiles.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Gagal memuat daftar profile suara");
            UpdateStatus("Error memuat daftar suara: " + ex.Message);
        }
    }

    /// <summary>
    /// Recordings and profiles live in the same folder, so each valid recording also shows up as a
    /// profile the next time the list is loaded.
    /// </summary>
    private static string GetVoiceProfileDirectory() => VoiceService.ProfileDirectory;

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Missing files and delete errors are ignored, so cleanup never throws from finally
        // blocks.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Sets the bound property, raises the event and logs the message, so every status change
    /// appears in both the UI and the log.
    /// </summary>
    private void UpdateStatus(string message)
    {
        StatusMessage = message;
        StatusMessageChanged?.Invoke(this, message);
        Log.Information("Voice Profile Status: {Message}", message);
    }
}
