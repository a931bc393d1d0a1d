using Godot;
using Brarato.Core.Content;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar;

/// <summary>One input's requirement against what you have: a proportion bar plus
/// the numbers — cyan when you can cover it, red when you're short.</summary>
public partial class NeedRow : Control
{
    public string ItemId = string.Empty;
    public int Need, Have;
    public override void _Draw()
    {
        // A Need of zero always counts as covered.
        bool ok = Have >= Need;
        Color c = ok ? UiTheme.Cyan : UiTheme.Red;
        ItemIcon.Paint(this, new Rect2(0, 1, Size.Y - 2, Size.Y - 2), ItemId);
        float tx = Size.Y + 4;
        DrawString(UiTheme.Mono, new Vector2(tx, 17), ItemTile.Fit(EconItems.Name(ItemId).ToUpperInvariant(), 11, Size.X * 0.46f - tx - 4), fontSize: 11, modulate: UiTheme.Text);
        // The name is fitted to end 4 px before the bar, which starts at 46% of the width and
        // spans 16%.
        float barX = Size.X * 0.46f, barW = Size.X * 0.16f;
        // Bar is how covered you are (1 = covered), clamped to 1.
        float fill = Mathf.Clamp(Need > 0 ? (float)Have / Need : 1f, 0f, 1f);
        DrawRect(new Rect2(barX, 10, barW, 6), UiTheme.Border with { A = .18f });
        DrawRect(new Rect2(barX, 10, barW * fill, 6), c with { A = .85f });
        DrawString(UiTheme.Mono, new Vector2(barX + barW + 6, 17), $"have {Have:N0} · need {Need:N0}", width: Size.X - barX - barW - 6, fontSize: 10, modulate: ok ? c.Lightened(.2f) : c.Lightened(.25f));
    }
}
