using Godot;

namespace FLib.Godot;

/// <summary>Fluent set-and-return helpers for building Control trees in one expression.</summary>
public static class FluentControls
{
    public static T Named<T>(this T c, string name) where T : Node
    {
        c.Name = name;
        return c;
    }

    public static T MinHeight<T>(this T c, float height) where T : Control
    {
        c.CustomMinimumSize = new Vector2(c.CustomMinimumSize.X, height);
        return c;
    }

    /// <summary>Anchors and offsets fill the parent.</summary>
    public static T FullRect<T>(this T c) where T : Control
    {
        c.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        return c;
    }

    /// <summary>Centres the text; with <paramref name="wrap"/> long text breaks at words.</summary>
    public static T Centered<T>(this T l, bool wrap = false) where T : Label
    {
        l.HorizontalAlignment = HorizontalAlignment.Center;
        if (wrap) l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return l;
    }

    /// <summary>The heading face.</summary>
    public static T Title<T>(this T c) where T : Control
    {
        c.AddThemeFontOverride("font", Brarato.Game.Client.UI.UiTheme.Title);
        return c;
    }
}
