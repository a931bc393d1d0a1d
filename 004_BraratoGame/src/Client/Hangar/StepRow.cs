/*
 * Draws one bill-of-materials step as a row: a status glyph, the output icon, the count and name,
 * and a right-aligned tag with runs and duration. Nesting depth sets the indent and the tree
 * connector lines, and colour and glyph show whether the step can be crafted fully, partly or not
 * at all right now.
 */
using Godot;
using Brarato.Core.Content;
using Brarato.Core.Crafting;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar;

/// <summary>One step of a bill of materials: status, the item it makes, and whether
/// you can do it right now.</summary>
public partial class StepRow : Control
{
    public PlanStep Step;
    public int Indent;
    public override void _Draw()
    {
        var s = Step;
        bool ready = s.CanCraftNow, partial = s.CraftableRunsNow > 0;
        // Full readiness wins over partial: green when craftable now, cyan when at least one run
        // is, dimmed otherwise.
        Color acc = ready ? UiTheme.Green : partial ? UiTheme.Cyan : UiTheme.TextDim;
        float x = Indent * 14;
        // At Indent 2, x is 28, so the connector drops at 20 and turns across to 26.
        if (Indent > 0) DrawLine(new Vector2(x - 8, 0), new Vector2(x - 8, Size.Y / 2f), UiTheme.Border with { A = .35f });
        if (Indent > 0) DrawLine(new Vector2(x - 8, Size.Y / 2f), new Vector2(x - 2, Size.Y / 2f), UiTheme.Border with { A = .35f });
        DrawString(UiTheme.Mono, new Vector2(x, 16), ready ? "✔" : partial ? "◐" : "·", fontSize: 12, modulate: acc);
        ItemIcon.Paint(this, new Rect2(x + 14, 1, Size.Y - 2, Size.Y - 2), s.OutputItemId);
        float tx = x + 18 + Size.Y;
        DrawString(UiTheme.Mono, new Vector2(tx, 16), $"{s.OutputCount:N0}× {EconItems.Name(s.OutputItemId).ToUpperInvariant()}", width: Size.X - tx - 120, fontSize: 11,
            modulate: ready || partial ? UiTheme.Text : UiTheme.TextDim);
        // Run counts appear only when partly ready, as in "2 OF 5 RUNS NOW".
        string tag = partial && !ready ? $"{s.CraftableRunsNow} OF {s.Runs} RUNS NOW · {EconItems.Duration(s.Seconds)}"
            : $"{s.Runs} RUN{(s.Runs > 1 ? "S" : "")} · {EconItems.Duration(s.Seconds)}";
        DrawString(UiTheme.Mono, new Vector2(Size.X - 160, 16), tag, HorizontalAlignment.Right, 158, 10, acc);
    }
}
