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
    /// <summary>
    /// Has no effect in this stub; Godot moves the window to the given screen.
    /// </summary>
    public static void WindowSetCurrentScreen(int screen, int windowId = 0) { }

    private static Vector2I s_windowPosition;

    private static Window? Root => (Engine.GetMainLoop() as SceneTree)?.Root;

    /// <summary>
    /// Fixed sizes in this stub, whatever screen is asked for; Godot reports the real screen's size
    /// and usable area.
    /// </summary>
    public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);
    public static Rect2I ScreenGetUsableRect(int screen = -1) => new(0, 0, 1920, 1080);
    public static Vector2I WindowGetSize(int windowId = 0) => Root?.Size ?? new Vector2I(1280, 720);
    public static Vector2I WindowGetSizeWithDecorations(int windowId = 0) => WindowGetSize(windowId);

    public static void WindowSetSize(Vector2I size, int windowId = 0)
    {
        if (Root is { } root) root.Size = size;
    }

    public static void WindowSetPosition(Vector2I position, int windowId = 0) => s_windowPosition = position;
    public static Vector2I WindowGetPosition(int windowId = 0) => s_windowPosition;

    public static void ClipboardSet(string clipboard) => s_clipboard = clipboard ?? string.Empty;
    public static string ClipboardGet() => s_clipboard;
}
