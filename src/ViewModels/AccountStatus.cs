namespace LiveAIHost.ViewModels;

/// <summary>
/// Three account states: active, inactive or paused.
/// </summary>
public enum AccountStatus
{
    Active,
    Inactive,
    Paused
}
