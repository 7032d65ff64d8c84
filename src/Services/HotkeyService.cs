/*
 * Registers system-wide Windows hotkeys from strings such as "Alt+F1" and maps each registration
 * id to an action name. RegisterHotkey parses the string into modifier flags and a virtual-key
 * code, calls Win32 RegisterHotKey with no window and records the id. OnHotkeyPressed takes the id
 * of a received hotkey, turns it back into its action and raises HotkeyPressed. Unregistering
 * looks up the action by value in the same map.
 */
using Serilog;
using System.Runtime.InteropServices;

namespace LiveAIHost.Services;

public class HotkeyService : IHotkeyService
{
    /// <summary>
    /// Keys are the ids given to Windows, and values are action names; the duplicate check in
    /// RegisterHotkey keeps one id per action.
    /// </summary>
    private Dictionary<int, string> _hotkeyMap = new();
    /// <summary>
    /// The next id to hand out. It advances only after a successful registration, so ids stay
    /// unique and 0 is not handed out, which UnregisterHotkey relies on.
    /// </summary>
    private int _hotkeyId = 1;
    
    public event EventHandler<HotkeyEventArgs>? HotkeyPressed;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    private static extern nint GetCurrentThreadId();

    // Modifiers
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// These flags are ORed together; "Ctrl+Shift+K" gives 0x0002 | 0x0004 = 0x0006.
    /// </summary>
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;

    public bool RegisterHotkey(string hotkey, string action)
    {
        try
        {
            var (modifiers, key) = ParseHotkey(hotkey);
            
            if (key == 0)
            {
                Log.Warning("Invalid hotkey format: {Hotkey}", hotkey);
                return false;
            }

            // Check if action already registered
            if (_hotkeyMap.Values.Contains(action))
            {
                Log.Warning("Action {Action} already registered", action);
                return false;
            }

            // A zero window handle makes Windows post the hotkey message to this thread's queue;
            // registration fails when the combination is already held elsewhere.
            var success = RegisterHotKey(nint.Zero, _hotkeyId, modifiers, key);
            
            if (success)
            {
                _hotkeyMap[_hotkeyId] = action;
                Log.Information("Hotkey registered: {Hotkey} -> {Action}", hotkey, action);
                _hotkeyId++;
                return true;
            }
            else
            {
                Log.Error("Failed to register hotkey: {Hotkey}", hotkey);
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error registering hotkey {Hotkey}", hotkey);
            return false;
        }
    }

    public bool UnregisterHotkey(string action)
    {
        try
        {
            // On no match, FirstOrDefault yields a default pair whose Key is 0; because ids start
            // at 1, a 0 means the action is not registered.
            var idToRemove = _hotkeyMap.FirstOrDefault(x => x.Value == action).Key;
            
            if (idToRemove == 0)
            {
                Log.Warning("Hotkey for action {Action} not found", action);
                return false;
            }

            // If Windows refuses, the entry stays in the map, and the action still counts as
            // registered.
            var success = UnregisterHotKey(nint.Zero, idToRemove);
            
            if (success)
            {
                _hotkeyMap.Remove(idToRemove);
                Log.Information("Hotkey unregistered: {Action}", action);
                return true;
            }
            else
            {
                Log.Error("Failed to unregister hotkey: {Action}", action);
                return false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error unregistering hotkey {Action}", action);
            return false;
        }
    }

    public void UnregisterAllHotkeys()
    {
        try
        {
            // The keys are copied first and each Windows result is ignored, so the map is cleared
            // even for ids that Windows did not release.
            foreach (var id in _hotkeyMap.Keys.ToList())
            {
                UnregisterHotKey(nint.Zero, id);
            }
            _hotkeyMap.Clear();
            Log.Information("All hotkeys unregistered");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error unregistering all hotkeys");
        }
    }

    /// <summary>
    /// Unknown ids, such as those of hotkeys already removed, are ignored without raising the
    /// event.
    /// </summary>
    public void OnHotkeyPressed(int hotkeyId)
    {
        if (_hotkeyMap.TryGetValue(hotkeyId, out var action))
        {
            Log.Information("Hotkey pressed: {Action}", action);
            HotkeyPressed?.Invoke(this, new HotkeyEventArgs { Action = action });
        }
    }

    /// <summary>
    /// Each part that is not a modifier goes through GetVirtualKeyCode and overwrites key, so the
    /// last one wins: "Alt+A+B" yields B, and "Alt+F1+Foo" yields 0 and is rejected. Parts are
    /// lowercased, so matching ignores case. A string with no key part, such as "Ctrl+Shift", also
    /// yields 0.
    /// </summary>
    private (uint modifiers, uint key) ParseHotkey(string hotkey)
    {
        var parts = hotkey.Split('+');
        uint modifiers = 0;
        uint key = 0;

        foreach (var part in parts)
        {
            var trimmed = part.Trim().ToLower();
            
            switch (trimmed)
            {
                case "alt":
                    modifiers |= MOD_ALT;
                    break;
                case "ctrl" or "control":
                    modifiers |= MOD_CONTROL;
                    break;
                case "shift":
                    modifiers |= MOD_SHIFT;
                    break;
                case "win":
                    modifiers |= MOD_WIN;
                    break;
                default:
                    // Single letter or number
                    key = GetVirtualKeyCode(trimmed);
                    break;
            }
        }

        return (modifiers, key);
    }

    /// <summary>
    /// Only the names listed here and single letters or digits map to a key. Anything else
    /// returns 0, which RegisterHotkey rejects.
    /// </summary>
    private uint GetVirtualKeyCode(string key)
    {
        return key switch
        {
            // F1-F12 keys
            "f1" => 0x70,
            "f2" => 0x71,
            "f3" => 0x72,
            "f4" => 0x73,
            "f5" => 0x74,
            "f6" => 0x75,
            "f7" => 0x76,
            "f8" => 0x77,
            "f9" => 0x78,
            "f10" => 0x79,
            "f11" => 0x7A,
            "f12" => 0x7B,
            // Letters
            "a" => 0x41,
            "b" => 0x42,
            "c" => 0x43,
            "d" => 0x44,
            "e" => 0x45,
            // Numbers
            "0" => 0x30,
            "1" => 0x31,
            "2" => 0x32,
            "3" => 0x33,
            // Common keys
            "space" => 0x20,
            "enter" => 0x0D,
            "escape" => 0x1B,
            // Any other single letter or digit: its virtual-key code is its uppercase ASCII code
            _ when key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]) => char.ToUpperInvariant(key[0]),
            _ => 0
        };
    }
}
