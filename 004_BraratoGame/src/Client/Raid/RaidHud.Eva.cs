using Godot;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Raid;

public partial class RaidHud
{
    /// <summary>One labelled suit meter of the EVA panel: label, a bar filled to <paramref name="frac"/> and the
    /// value to its right, drawn in red when <paramref name="warn"/>.</summary>
    private void EvaMeter(Font mono, Vector2 at, float s, string label, float frac, string value, bool warn)
    {
        var col = warn ? UiTheme.Red : UiTheme.Amber;
        DrawString(mono, at + new Vector2(0, 10 * s), label, HorizontalAlignment.Left, -1, Fs(11), Ink);
        var bar = new Rect2(at + new Vector2(90 * s, 2 * s), new Vector2(240 * s, 8 * s));
        DrawRect(bar, col with { A = 0.18f });
        DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * Mathf.Clamp(frac, 0, 1), bar.Size.Y)), col);
        DrawString(mono, at + new Vector2(340 * s, 10 * s), value, HorizontalAlignment.Left, -1, Fs(11), col);
    }
}
