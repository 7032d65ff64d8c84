namespace LiveAIHost.Services;

/// <summary>
/// A null message lets each listener word the status itself.
/// </summary>
public class StreamStatusChangedEventArgs : EventArgs
{
    public StreamStatus Status { get; set; }
    public string? Message { get; set; }
}
