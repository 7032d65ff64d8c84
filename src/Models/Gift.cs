namespace LiveAIHost.Models;

/// <summary>
/// A gift sent during the live, listed in the monitor's gift column.
/// </summary>
public class Gift
{
    public string Username { get; set; } = string.Empty;
    public string GiftName { get; set; } = string.Empty;
}
