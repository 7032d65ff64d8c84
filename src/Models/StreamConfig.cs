/*
 * A plain settings bag whose strings start empty and whose list and dictionary start empty rather
 * than null, so a new config can be read and iterated without null checks; only the backend
 * address and port have real defaults.
 */
namespace LiveAIHost.Models;

/// <summary>
/// The stream settings kept in config.yaml; ConfigService writes the names in camelCase.
/// </summary>
public class StreamConfig
{
    public string TikTokUsername { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string BannerText { get; set; } = string.Empty;
    public string Topic { get; set; } = string.Empty;
    public List<string> Moderators { get; set; } = new();
    public string BackendUrl { get; set; } = "http://localhost";
    public int BackendPort { get; set; } = 8000;
    public string AiProvider { get; set; } = string.Empty;
    public string AiModel { get; set; } = string.Empty;
    public string VoiceName { get; set; } = string.Empty;
    /// <summary>
    /// Maps an action name to a key combination; the default config file maps MainScene to Alt+F1.
    /// </summary>
    public Dictionary<string, string> Hotkeys { get; set; } = new();
}
