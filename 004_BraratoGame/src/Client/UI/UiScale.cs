using System.Globalization;
using Godot;
using Brarato.Game.Common;

namespace Brarato.Game.Client.UI;

/// <summary>
/// Responsive UI scaling. Layouts are authored at a 1600x900 logical canvas; this picks a
/// ContentScaleFactor from the window's render height (or a fixed user override) and re-applies
/// on resize.
/// </summary>
public static class UiScale
{
    /// <summary>Options a settings panel can pick. "auto" follows the window size.</summary>
    public static readonly string[] Options = { "auto", "0.8", "0.9", "1", "1.1", "1.25", "1.5" };

    /// <summary>
    /// A --ui-scale command-line value wins over the saved preference.
    /// </summary>
    public static string Current => Args.Get("--ui-scale") ?? UiPrefs.GetString("ui_scale", "auto");

    /// <summary>
    /// Picked by height alone, for example 720 gives 1.1, 900 gives 1.0, 1440 gives 0.9 and 2160
    /// gives 0.8.
    /// </summary>
    public static float AutoFactor(Vector2I window) =>
        window.Y <= 800 ? 1.1f :      // small windows: a touch more zoom instead of tiny text
        window.Y <= 1200 ? 1.0f :     // 1600x900 baseline
        window.Y <= 1700 ? 0.9f :     // 2560x1440
        0.8f;                          // 4K

    /// <summary>The resolution to auto-scale for: the --render-size value when given, else the window size.</summary>
    private static Vector2I Target(Window root)
    {
        var rs = Args.Get("--render-size");
        if (rs != null)
        {
            var p = rs.Split('x');
            // Expects "WxH", such as "1920x1080". Any other number of parts falls back to the
            // window size.
            if (p.Length == 2) return new Vector2I(int.Parse(p[0]), int.Parse(p[1]));
        }
        return root.Size;
    }

    public static float Factor(Window root)
    {
        var v = Target(root);
        // Parsed with the invariant culture, so "1.25" reads the same in every locale.
        return Current == "auto" ? AutoFactor(v) : float.Parse(Current, CultureInfo.InvariantCulture);
    }

    /// <summary>Zoom that fits the 1600x900 layout into the target resolution, times the UI factor.</summary>
    public static float RenderSizeZoom(Window root)
    {
        var t = Target(root);
        // For example, 2560x1440 on auto gives 0.9 × min(1.6, 1.6) = 1.44.
        float by = Factor(root) * Mathf.Min(t.X / 1600f, t.Y / 900f);
        return by;
    }

    /// <summary>Applied to the root of every screen when --render-size was requested: the screen
    /// is laid out at the intended resolution and zoomed into its parent.</summary>
    public static void Fit(Control screen)
    {
        if (!Args.Has("--render-size")) return;
        var root = screen.GetTree().Root;
        // Reset so the window scale and the screen's own Scale are not applied together.
        root.ContentScaleFactor = 1;
        float by = RenderSizeZoom(root);
        var t = Target(root);
        screen.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        screen.Position = Vector2.Zero;
        screen.Scale = new Vector2(by, by);
        // Dividing by the zoom makes the scaled screen cover the target exactly, for example 2560
        // / 1.44 ≈ 1778 logical pixels.
        screen.Size = new Vector2(t.X, t.Y) / by;
    }

    public static void Apply(Window root)
    {
        if (Args.Has("--render-size")) return; // Fit() handles it
        root.ContentScaleFactor = Factor(root);
        // Hooked only once. The handler keeps the root from the first call and re-reads Factor on
        // every resize.
        if (!_hooked)
        {
            _hooked = true;
            root.SizeChanged += () => root.ContentScaleFactor = Factor(root);
        }
    }

    public static void Set(Window root, string option)
    {
        // Saved before Apply, so Current already sees the new option unless --ui-scale overrides
        // it.
        UiPrefs.Set("ui_scale", option);
        Apply(root);
    }

    private static bool _hooked;
}
