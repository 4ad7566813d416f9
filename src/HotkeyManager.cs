using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace Telsavia.App;

/// <summary>System-wide hotkeys ("Ctrl+Alt+Shift+Win+Key") through RegisterHotKey on a hidden message-only window.</summary>
public sealed class HotkeyManager : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint NoRepeat = 0x4000;
    private readonly HwndSource _window = new(new HwndSourceParameters("LensCap hotkeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
    private readonly Dictionary<int, Action> _actions = new();
    private int _nextId = 1;

    public event Action<string>? Log;

    public HotkeyManager() => _window.AddHook(WndProc);

    /// <summary>False when the text is not a key combination or another app holds it.</summary>
    public bool Register(string hotkey, Action action)
    {
        if (!TryParse(hotkey, out var modifiers, out var key))
        {
            Log?.Invoke($"Hotkey \"{hotkey}\" is not a key combination LensCap understands.");
            return false;
        }
        var id = _nextId++;
        if (!RegisterHotKey(_window.Handle, id, modifiers | NoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key)))
        {
            Log?.Invoke($"Hotkey {hotkey} could not be registered (error {Marshal.GetLastWin32Error()}); another app holds it.");
            return false;
        }
        _actions[id] = action;
        return true;
    }

    private static bool TryParse(string text, out uint modifiers, out Key key)
    {
        modifiers = 0;
        key = Key.None;
        foreach (var part in text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "alt": modifiers |= 0x1; break;
                case "ctrl" or "control": modifiers |= 0x2; break;
                case "shift": modifiers |= 0x4; break;
                case "win" or "windows": modifiers |= 0x8; break;
                default:
                    if (key != Key.None) return false;
                    // Enum.TryParse would read "1" as the enum's value 1, not the digit key.
                    if (part.Length == 1 && char.IsDigit(part[0])) key = Key.D0 + (part[0] - '0');
                    else if (!Enum.TryParse(part, ignoreCase: true, out key) || int.TryParse(part, out _)) return false;
                    break;
            }
        }
        return key != Key.None;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            action();
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void UnregisterAll()
    {
        foreach (var id in _actions.Keys) UnregisterHotKey(_window.Handle, id);
        _actions.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        _window.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint virtualKey);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
}
