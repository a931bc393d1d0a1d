// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>The display: there is none ("headless"); window settings are held, the clipboard is in memory.</summary>
public static partial class DisplayServer
{
    public enum WindowMode { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }
    public enum VSyncMode { Disabled = 0, Enabled = 1, Adaptive = 2, Mailbox = 3 }

    private static WindowMode s_mode;
    private static VSyncMode s_vsync = VSyncMode.Enabled;
    private static string s_clipboard = string.Empty;

    public static string GetName() => "headless";

    public static int GetScreenCount() => 1;
    public static int GetPrimaryScreen() => 0;

    public static void WindowSetMode(WindowMode mode, int windowId = 0) => s_mode = mode;
    public static WindowMode WindowGetMode(int windowId = 0) => s_mode;
    public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => s_vsync = vsyncMode;
    public static VSyncMode WindowGetVsyncMode(int windowId = 0) => s_vsync;
    public static void WindowSetCurrentScreen(int screen, int windowId = 0) { }

    public static void ClipboardSet(string clipboard) => s_clipboard = clipboard ?? string.Empty;
    public static string ClipboardGet() => s_clipboard;
}
