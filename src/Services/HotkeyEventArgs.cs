/*
 * Event data that carries only an action name, which is empty by default.
 */
namespace LiveAIHost.Services;

public class HotkeyEventArgs : EventArgs
{
    public string Action { get; set; } = string.Empty;
}
