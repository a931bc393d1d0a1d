using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// Notifications: small panels, bottom-right, each dismissing itself. At most five are kept; a toast
/// stack that grows without bound buries the HUD.
/// </summary>
public static class UiToast
{
    public enum Kind { Info, Success, Warning, Error }

    private static VBoxContainer _stack;

    public static void Show(string text, Color? color = null, float seconds = 4f) => Show(text, KindOf(color), seconds);

    public static void Show(string text, Kind kind, float seconds = 4f)
    {
        // Logged before the display checks, so a toast is recorded even when nothing is drawn.
        Log.Info("toast", text);
        // With no SceneTree, or on a headless display without --test, nothing is drawn.
        if (Engine.GetMainLoop() is not SceneTree tree || (DisplayServer.GetName() == "headless" && !Args.Has("--test"))) return;
        var host = Stack(tree);
        // Any kind not listed, Info included, falls back to the cyan colour and the dot icon.
        var col = kind switch { Kind.Success => UiTheme.Green, Kind.Warning => UiTheme.Amber, Kind.Error => UiTheme.Red, _ => UiTheme.Cyan };
        var icon = kind switch { Kind.Success => "✔", Kind.Warning => "⚠", Kind.Error => UiTheme.DangerMark, _ => "●" };
        // The toast ignores the mouse so it never blocks clicks on the HUD beneath it.
        var p = new PanelContainer { Name = "Toast", MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(320, 0) };
        var sb = UiTheme.Box(new Color(0.035f, 0.05f, 0.075f, 0.95f), col with { A = 0.6f }, 1, 0, 10);
        sb.BorderWidthLeft = 3;
        p.AddThemeStyleboxOverride("panel", sb);
        var row = UiTheme.HBox(10);
        row.MouseFilter = Control.MouseFilterEnum.Ignore;
        p.AddChild(row);
        var ic = UiTheme.Label(icon, 15, col);
        ic.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        row.AddChild(ic);
        var lb = UiTheme.Label(Loc.T(text), 14, UiTheme.Text);
        lb.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        lb.CustomMinimumSize = new Vector2(280, 0); // wrap within the stack's width
        lb.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(lb);
        host.AddChild(p);
        // New toasts are appended, so index 0 is the oldest. RemoveChild runs before QueueFree
        // because QueueFree frees only at the end of the frame, and the count would not drop in
        // time for this loop.
        while (host.GetChildCount() > 5) { var oldest = host.GetChild(0); host.RemoveChild(oldest); oldest.QueueFree(); }
        // The preference is clamped to 0.5 to 3 and the hold is floored at 1.5 s. For example, 4 s
        // × 0.5 = 2 s, 4 s × 3 = 12 s, and 2 s × 0.5 = 1 s, which is raised to 1.5 s.
        var hold = Mathf.Max(1.5f, seconds * Mathf.Clamp(GamePrefs.NotifyDuration, 0.5f, 3f));
        // Enter and leave as a fade.
        p.Modulate = new Color(1, 1, 1, 0);
        // The tween is bound to the panel, so a toast evicted by the cap takes its tween with it.
        // A full lifetime is 0.15 + hold + 0.35 seconds.
        var tw = p.CreateTween();
        tw.TweenProperty(p, "modulate:a", 1f, 0.15f);
        tw.TweenInterval(hold);
        tw.TweenProperty(p, "modulate:a", 0f, 0.35f);
        tw.TweenCallback(Callable.From(p.QueueFree));
    }

    /// <summary>
    /// A null colour, or any colour other than green, red or amber, maps to Info.
    /// </summary>
    private static Kind KindOf(Color? c) => c switch
    {
        { } x when x.IsEqualApprox(UiTheme.Green) => Kind.Success,
        { } x when x.IsEqualApprox(UiTheme.Red) => Kind.Error,
        { } x when x.IsEqualApprox(UiTheme.Amber) => Kind.Warning,
        _ => Kind.Info,
    };

    private static VBoxContainer Stack(SceneTree tree)
    {
        // A stack that has been freed fails IsInstanceValid. A fresh layer and stack are then
        // built under the root.
        if (_stack is not null && GodotObject.IsInstanceValid(_stack)) return _stack;
        // Layer 120 draws the toasts above canvas layers with lower numbers.
        var layer = new CanvasLayer { Name = "UiToasts", Layer = 120 };
        tree.Root.AddChild(layer);
        // A full-rect non-blocking root keeps the stack glued to the bottom-right whatever the window.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = UiTheme.Theme };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(root);
        // Bottom-right growth. Default end-growth would push toasts past the screen edge.
        _stack = new VBoxContainer
        {
            Name = "ToastStack", MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 1, AnchorBottom = 1,
            GrowVertical = Control.GrowDirection.Begin,        // grow upward from the anchor
            Alignment = BoxContainer.AlignmentMode.End,        // newest toast sits flush at the bottom
            OffsetLeft = -380, OffsetRight = -16, OffsetBottom = -96,  // 364 wide, 96px above screen bottom
        };
        _stack.AddThemeConstantOverride("separation", 6);
        root.AddChild(_stack);
        return _stack;
    }
}
