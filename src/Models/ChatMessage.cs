namespace LiveAIHost.Models;

/// <summary>
/// One line of the live chat, as shown in the monitor and kept in the SQLite history.
/// </summary>
public class ChatMessage
{
    /// <summary>
    /// The history table's primary key, so every new message gets its own GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Username { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public MessageType Type { get; set; }
    public bool IsModerator { get; set; }
    public bool IsBlocked { get; set; }
    public int MockCoins { get; set; }
}
