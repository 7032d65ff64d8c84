/*
 * Speaks text with a profile defaulting to "default", plays recordings, and switches profiles. It
 * also clones a voice from an audio file, with cancellation and a nullable result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LiveAIHost.Services;

public interface IVoiceService
{
    Task SpeakAsync(string text, string profileId = "default");
    Task PlayRecordingAsync(string filePath);
    Task<bool> SetProfileAsync(string profileId);
    Task<string?> CloneVoiceAsync(string audioFile, string profileName, CancellationToken cancellationToken = default);
    string? CurrentProfileId { get; }
    bool HasVoiceProfile { get; }
}
