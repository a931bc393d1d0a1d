/*
 * Lays out research nodes as cards in tier columns, joins each prerequisite to its dependent with
 * an elbow link, and lets the user pick a card by clicking it. Each `_Draw` rebuilds `_rects` from
 * `ResearchData.Nodes`, then paints tier headers, links and cards in that order so cards sit on
 * top of links. Clicks and tooltips hit-test the same `_rects`, so they follow the most recently
 * drawn layout. `_Process` keeps requesting redraws while any node is running or ready, which
 * animates the timers, bars and pulse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// Research as a graph: tier columns, prerequisite links, progress bars. Tiers run
/// left→right regardless of which server order the API returns.
public partial class ResearchGraph : Control
{
    public string? Selected;
    public event Action<string>? Picked;

    private const float CardH = 56f, Gap = 10f;
    /// <summary>
    /// Card rectangles keyed by node id, filled by Layout and read by drawing, input and tooltips.
    /// </summary>
    private readonly Dictionary<string, Rect2> _rects = new();

    public ResearchGraph()
    {
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(0, 520);
    }

    public override void _Process(double delta)
    {
        // Idle graphs are not redrawn every frame; only in-progress or ready research needs the
        // per-frame refresh.
        if (IsVisibleInTree() && ResearchData.Nodes.Any(n => ResearchData.State(n) is "running" or "ready"))
            QueueRedraw();
    }

    private void Layout()
    {
        _rects.Clear();
        // Groups by numeric tier and sorts the keys ascending, so the lowest tier is the leftmost
        // column.
        var tiers = ResearchData.Nodes.GroupBy(n => (int)ApiClient.Num(n, "tier")).OrderBy(g => g.Key).ToList();
        if (tiers.Count == 0) return;
        // A 26px gutter separates columns, e.g. width 800 with 3 tiers gives (800 - 52) / 3 ≈
        // 249.3 per column.
        var colW = (Size.X - (tiers.Count - 1) * 26) / tiers.Count;
        var row = new Dictionary<string, int>();
        float bottom = 0;
        for (var ci = 0; ci < tiers.Count; ci++)
        {
            // Sorts a column by the smallest row index among its prerequisites placed in earlier
            // columns, so nodes line up near their parents. Prerequisites not yet placed count as
            // 99, and a node with none gets -1 and goes first. Ties are broken by id.
            var items = tiers[ci].OrderBy(n => ApiClient.Arr(n, "prerequisites")
                .Select(p => row.GetValueOrDefault(p?.ToString() ?? string.Empty, 99)).DefaultIfEmpty(-1).Min())
                .ThenBy(n => ApiClient.Str(n, "id")).ToList();
            for (var i = 0; i < items.Count; i++)
            {
                var id = ApiClient.Str(items[i], "id") ?? "?";
                row[id] = i;
                // The 22px top offset leaves room for the tier header drawn at y = 13, and each
                // row adds 66px, so row 2 starts at 154.
                var r = new Rect2(ci * (colW + 26), 22 + i * (CardH + Gap), colW, CardH);
                _rects[id] = r;
                bottom = Mathf.Max(bottom, r.End.Y);
            }
        }
        // Sets the requested height to the lowest card edge plus 4, so the control asks for enough
        // room for the tallest column.
        CustomMinimumSize = new Vector2(0, bottom + 4);
    }

    public override void _Draw()
    {
        Layout();
        // Rebuilds the tier list in the same ascending order and with the same width formula as
        // Layout, so headers align with their columns.
        var tiers = ResearchData.Nodes.Select(n => (int)ApiClient.Num(n, "tier")).Distinct().Order().ToList();
        var colW = tiers.Count == 0 ? 0 : (Size.X - (tiers.Count - 1) * 26) / tiers.Count;
        for (var ci = 0; ci < tiers.Count; ci++)
            DrawString(UiTheme.Mono, new Vector2(ci * (colW + 26), 13), $"TIER {tiers[ci]}",
                HorizontalAlignment.Left, colW, 11, UiTheme.TextDim);

        foreach (var n in ResearchData.Nodes)
        {
            var id = ApiClient.Str(n, "id") ?? "?";
            if (!_rects.TryGetValue(id, out var r)) continue;
            foreach (var p in ApiClient.Arr(n, "prerequisites"))
            {
                // A link is drawn only when both ends have a card.
                if (!_rects.TryGetValue(p?.ToString() ?? string.Empty, out var from)) continue;
                // The link turns green once its prerequisite is completed, and stays a faint
                // border colour otherwise.
                var done = ResearchData.State(ResearchData.Node(p!.ToString()!)) == "completed";
                var a = new Vector2(from.End.X, from.GetCenter().Y);
                var b = new Vector2(r.Position.X, r.GetCenter().Y);
                var midX = (a.X + b.X) / 2;
                // Elbow path: leaves the right edge of the prerequisite, runs half way across,
                // drops vertically, then enters the dependent's left edge.
                DrawPolyline([a, new Vector2(midX, a.Y), new Vector2(midX, b.Y), b],
                    done ? new Color(UiTheme.Green, 0.7f) : new Color(UiTheme.Border, 0.35f), 1.5f, true);
            }
        }
        // A second pass over the nodes, so cards are painted over the link lines.
        foreach (var n in ResearchData.Nodes)
        {
            var id = ApiClient.Str(n, "id") ?? "?";
            if (_rects.TryGetValue(id, out var r)) DrawNode(n, id, r);
        }
    }

    private void DrawNode(JsonNode n, string id, Rect2 r)
    {
        var st = ResearchData.State(n);
        var c = st switch
        {
            "completed" => UiTheme.Green, "ready" => UiTheme.Green,
            "running" => UiTheme.Cyan, "available" => UiTheme.Cyan, _ => UiTheme.TextDim,
        };
        var locked = st == "locked";
        DrawRect(r, new Color(0.06f, 0.11f, 0.18f, locked ? 0.7f : 0.95f));
        // The overlay alpha swings between 0 and 0.16, completing a cycle about every 1.38 seconds
        // (2π × 220 ms).
        if (st == "ready")
            DrawRect(r, new Color(UiTheme.Green, 0.08f + 0.08f * Mathf.Sin(Time.GetTicksMsec() / 220f)));
        DrawRect(new Rect2(r.Position, new Vector2(3, r.Size.Y)), new Color(c, locked ? 0.4f : 0.95f));

        // Only the first unlock chooses the icon; a module unlock with known data draws its item
        // icon, and other kinds get a glyph.
        var unlock = ApiClient.Arr(n, "unlocks").FirstOrDefault();
        var kind = ApiClient.Str(unlock, "kind") ?? string.Empty;
        // A square art box inset 8px from the left edge, with a side equal to the card height
        // minus 12, which is 44px.
        var art = new Rect2(r.Position + new Vector2(8, 6), new Vector2(r.Size.Y - 12, r.Size.Y - 12));
        if (kind == "Module" && ApiClient.Str(unlock, "id") is { } mid && GameData.Modules.TryGet(mid, out var md))
            ItemIcon.Paint(this, art, md.ItemId ?? mid, false);
        else
            DrawString(UiTheme.Title, art.Position + new Vector2(6, art.Size.Y * 0.72f),
                kind == "BlueprintSlots" ? "▦" : kind == "Cosmetic" ? "◐" : "⚙",
                HorizontalAlignment.Left, -1, 24, c);
        if (locked) DrawRect(art, new Color(0.02f, 0.04f, 0.07f, 0.55f));

        var x = art.End.X + 8;
        var textW = r.End.X - x - 6;
        DrawString(UiTheme.Title, new Vector2(x, r.Position.Y + 22), ItemTile.Fit(ResearchData.Name(n), 14, textW),
            HorizontalAlignment.Left, textW, 14, locked ? UiTheme.TextDim : UiTheme.Text);
        var sub = st switch
        {
            "completed" => "✔ " + Loc.T("Done").ToUpperInvariant(),
            "ready" => "✔ " + Loc.T("Ready").ToUpperInvariant(),
            "running" => "⧗ " + EconItems.Duration(Math.Max(0, (DateTimeOffset.TryParse(ApiClient.Str(n, "completesAt"), out var done)
                ? done - DateTimeOffset.UtcNow : TimeSpan.Zero).TotalSeconds)),
            "available" => $"₡{ApiClient.Num(ApiClient.Obj(n, "cost"), "credits"):N0} · {EconItems.Duration(ApiClient.Num(ApiClient.Obj(n, "cost"), "seconds"))}",
            _ => "🔒 " + Loc.T("Locked").ToUpperInvariant(),
        };
        DrawString(UiTheme.Mono, new Vector2(x, r.Position.Y + 40), ItemTile.Fit(sub, 10, textW), HorizontalAlignment.Left, textW, 10,
            new Color(c, locked ? 0.7f : 1));
        if (st is "running" or "ready")
        {
            var bar = new Rect2(r.Position.X + 3, r.End.Y - 4, r.Size.X - 3, 3);
            DrawRect(bar, new Color(UiTheme.Border, 0.2f));
            // The fill width is the bar width scaled by `ResearchData.Progress`, drawn over a
            // faint full-length track.
            DrawRect(new Rect2(r.Position.X + 3, r.End.Y - 4, (r.Size.X - 3) * ResearchData.Progress(n), 3), c);
        }
        // Outline: 2px cyan when selected, half-cyan when available, otherwise a faint line in the
        // state colour.
        DrawRect(r, id == Selected ? UiTheme.Cyan : (st == "available" ? new Color(UiTheme.Cyan, 0.45f) : new Color(c, 0.2f)), false,
            id == Selected ? 2 : 1);
    }

    public override void _GuiInput(InputEvent e)
    {
        // The first rectangle containing the click wins; it sets `Selected`, raises `Picked`,
        // redraws and consumes the event.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } m)
            foreach (var (id, r) in _rects)
                if (r.HasPoint(m.Position)) { Selected = id; Picked?.Invoke(id); QueueRedraw(); AcceptEvent(); break; }
    }

    public override string _GetTooltip(Vector2 atPosition)
    {
        // Returns the name and description of the card under the pointer, or an empty string when
        // none is there.
        foreach (var (id, r) in _rects)
            if (r.HasPoint(atPosition) && ResearchData.Node(id) is { } n)
                return ResearchData.Name(n) + "\n" + ApiClient.Str(n, "description");
        return string.Empty;
    }
}
