namespace LiveAIHost.ViewModels;

/// <summary>
/// A recorded voice; the id is the WAV file name in the voice-profiles folder.
/// </summary>
public class VoiceProfileItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
