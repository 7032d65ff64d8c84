/*
 * Maps hotkey strings to named actions, unregisters by action name, and raises HotkeyPressed.
 */
using System;

namespace LiveAIHost.Services;

public interface IHotkeyService
{
    bool RegisterHotkey(string hotkey, string action);
    bool UnregisterHotkey(string action);
    void UnregisterAllHotkeys();
    event EventHandler<HotkeyEventArgs>? HotkeyPressed;
}
