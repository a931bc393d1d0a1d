using Godot;

namespace Brarato.Game.Client.UI;

public static partial class Widgets
{
    /// <summary>Collapsible section: a header button (arrow, title, and a "Tag" label on the right) over a body.
    /// Pressing the header shows or hides the body; the open state is remembered under <paramref name="key"/>.</summary>
    public static (VBoxContainer Root, VBoxContainer Body, Button Head) Section(string title, string tag, string key, bool defaultExpanded)
    {
        var root = UiTheme.VBox(4);
        var row = UiTheme.HBox(6);
        var head = new Button
        {
            Name = "Head", Flat = true, FocusMode = Control.FocusModeEnum.None, Alignment = HorizontalAlignment.Left,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        head.AddThemeFontOverride("font", UiTheme.Title);
        head.AddThemeFontSizeOverride("font_size", 13);
        head.AddThemeColorOverride("font_color", UiTheme.Text);
        row.AddChild(head);
        var tagLabel = UiTheme.Data(tag, UiTheme.MinFont, UiTheme.TextDim);
        tagLabel.Name = "Tag";
        row.AddChild(tagLabel);
        root.AddChild(row);
        var body = UiTheme.VBox(4);
        body.Name = "Body";
        root.AddChild(body);

        string Caption(bool open) => (open ? "▾ " : "▸ ") + Loc.T(title).ToUpperInvariant();
        body.Visible = UiPrefs.GetBool(key, defaultExpanded);
        head.Text = Caption(body.Visible);
        head.Pressed += () =>
        {
            body.Visible = !body.Visible;
            head.Text = Caption(body.Visible);
            UiPrefs.Set(key, body.Visible);
        };
        return (root, body, head);
    }

    /// <summary>The building blocks under their element names.</summary>
    public static class Elements
    {
        public static (VBoxContainer Root, VBoxContainer Body, Button Head) Section(string title, string tag, string key, bool open)
            => Widgets.Section(title, tag, key, open);
    }
}
