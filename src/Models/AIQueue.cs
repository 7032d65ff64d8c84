namespace LiveAIHost.Models;

/// <summary>
/// A viewer question waiting for the AI, as the backend's ai-queue endpoints send it.
/// </summary>
public class AIQueueItem
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

public class AIQueuePendingResponse
{
    public List<AIQueueItem> Items { get; set; } = new();
    public int Total { get; set; }
}

/// <summary>
/// The answer to process or skip; only a processed item carries a reply.
/// </summary>
public class AIQueueActionResponse
{
    public string Status { get; set; } = string.Empty;
    public AIQueueReply? Reply { get; set; }
}

public class AIQueueReply
{
    public string Text { get; set; } = string.Empty;
}
