using System.Linq;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>The shop/hangar "comic book mode": renders ANY Tree's rows as GTA-
/// style cards on the SAME underlying data (the Tree stays the model). Attach
/// one over a Tree and the existing refresh code paints cards; a ViewToggle button
/// flips between the table and the cards instantly. Card content comes from a
/// per-row MAP, so every shop/hangar keeps its own columns (mass, thrust, price…)
/// while looking identical.
///
/// Card: tinted category bar · (item icon | glyph) · bold title · data lines ·
/// optional progress bar · colored badge (installed/hull/FITTED). Click selects
/// (forwarding to the Tree's ItemSelected); double-click activates.</summary>
public partial class TreeCards : ScrollContainer
{
    /// <summary>Forces the cards to be rebuilt on the next poll.</summary>
    public void Invalidate()
    {
        _sig = "\u0001";
    }

    /// <summary>One card's display data.</summary>
    public sealed record Info(string Title, string Sub, string Value, Texture2D Icon,
        string Glyph, Color Tint, string Tip, Color? TitleColor = null,
        string Badge = null, Color? BadgeColor = null, float Progress = -1f,
        PriceHistory.Data Spark = null);

    public Tree Source;
    /// <summary>Item → card data (kept off exported members: Godot's source
    /// generator can't marshal a Func).</summary>
    public System.Func<TreeItem, Info> Map;
    /// <summary>Double-click → host's activate action (install/repair/buy…).</summary>
    public System.Action<TreeItem> Activate;
    public Vector2 CardSize = new(210, 76);
    public string Empty = "Nothing here yet.";

    readonly HFlowContainer _flow = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    /// <summary>
    /// Starts as a value no fingerprint can equal: with no rows the fingerprint is empty, otherwise
    /// it ends in a newline. The first visible poll therefore always builds, even for an empty
    /// tree.
    /// </summary>
    double _t; string _sig = "\u0001";

    public TreeCards()
    {
        HorizontalScrollMode = ScrollMode.Disabled;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _flow.AddThemeConstantOverride("h_separation", 6);
        _flow.AddThemeConstantOverride("v_separation", 6);
        AddChild(_flow);
    }

    /// <summary>Places a card view beside the tree (taking its minimum size) and
    /// hides the tree; a selection in the tree redraws the cards.</summary>
    public static TreeCards Over(Tree tree, System.Func<TreeItem, Info> map, Vector2? size = null)
    {
        var c = new TreeCards { Source = tree, Map = map, Name = tree.Name + "Cards" };
        if (size is { } s) c.CardSize = s;
        // Copies the tree's minimum size so swapping the tree for the cards keeps the layout the
        // same.
        c.CustomMinimumSize = tree.CustomMinimumSize;
        tree.AddSibling(c);
        tree.Visible = false;
        // A selection made in the tree itself, or re-emitted by a card click, forces a rebuild on
        // the next poll.
        tree.ItemSelected += () => c._sig = string.Empty;
        return c;
    }

    public override void _Process(double delta)
    {
        _t += delta;
        // The timer keeps counting while hidden, so a view that becomes visible rebuilds on its
        // first frame.
        if (_t < 0.15 || !IsVisibleInTree()) return;   // visible cards poll cheaply
        _t = 0;
        // Fingerprint the source rows (label, state, selection): rebuild only on
        // change, so cards don't jump mid-click.
        var sig = new System.Text.StringBuilder();
        foreach (var item in Source.GetRoot()?.GetChildren() ?? [])
        {
            // Only cell text and row selection go into the fingerprint. A change that leaves all
            // text the same needs Invalidate() to reach the cards.
            for (int c = 0; c < Source.Columns; c++) sig.Append(item.GetText(c)).Append('|');
            // Selection is read from column 0 only, the same column a card click selects.
            sig.Append(item.IsSelected(0) ? '*' : '-').Append('\n');
        }
        var s = sig.ToString();
        if (s != _sig) { _sig = s; Rebuild(); }
    }

    void Rebuild()
    {
        // QueueFree defers removal, so the old cards stay in the flow until the end of the frame.
        foreach (var c in _flow.GetChildren()) c.QueueFree();
        int built = 0;
        foreach (TreeItem item in Source.GetRoot()?.GetChildren() ?? [])
        {
            var d = Map(item);
            // If the map hides every row, built stays 0 and the empty message is shown instead.
            if (d is null) continue;   // map may hide a row (e.g. empty slot)
            built++;
            var card = new Card { Info = d, Selected = item.IsSelected(0),
                CustomMinimumSize = CardSize, TooltipText = d.Tip };
            var row = item;
            card.Clicked += dbl =>
            {
                row.Select(0);
                Source.EmitSignal(Tree.SignalName.ItemSelected);   // drive existing logic
                GameAssets.Play2D(this, "ui_click", -8f);          // card click sound
                if (dbl) Activate?.Invoke(row);
                _sig = string.Empty;                       // selection drawn now, not 0.15 s late
            };
            _flow.AddChild(card);
        }
        if (built == 0)
        {
            var none = UiTheme.Data(Empty.ToUpperInvariant(), 11, UiTheme.TextDim);
            // At the default 210 px card, the message is 315 px wide.
            none.CustomMinimumSize = new Vector2(CardSize.X * 1.5f, 40);
            none.VerticalAlignment = VerticalAlignment.Center;
            _flow.AddChild(none);
        }
    }

    /// <summary>Shared toggle: flips the Tree/cards pair and drives list visibility;
    /// the host just parents the returned button. Call after `Over`.</summary>
    public Button ViewToggle()
    {
        // The label names the view a press switches to. The real handler is attached below.
        var b = UiTheme.SmallButton("▤ LIST", () => { }, "Show the data as a table / as cards");
        b.Pressed += () =>
        {
            Source.Visible = !Source.Visible;
            // The cards are always shown opposite to the tree.
            Visible = !Source.Visible;
            b.Text = Source.Visible ? "▦ CARDS" : "▤ LIST";
        };
        return b;
    }

    /// <summary>One cached resolve per itemId (per session) — the Tree and the cards
    /// both ask, and the resource-exists check is I/O per call.</summary>
    static System.Collections.Generic.Dictionary<string, Texture2D> _iconCache;

    /// <summary>Module icon for a catalog item id — the ship `thumbs/` art, at
    /// GameAssets' catalog→visual mapping. Null = no per-module icon available:
    /// caller falls back to the category glyph, never a fake texture.</summary>
    public static Texture2D ItemIcon(string itemId)
    {
        // Misses are cached as null too, so a missing icon is only checked once. itemId must not
        // be null, because it is a Dictionary key.
        _iconCache ??= [];
        if (_iconCache.TryGetValue(itemId, out var cached)) return cached;
        // An unknown itemId gives no path, and the result is a cached null.
        var id = GameData.Modules.All.FirstOrDefault(m => m.ItemId == itemId)?.Id;
        var path = id is null ? null : $"res://assets/modules/thumbs/{Brarato.Game.Common.GameAssets.VisualIdOf(id)}.png";
        var tex = path is not null && ResourceLoader.Exists(path)
            ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse)
            : null;
        _iconCache[itemId] = tex;
        return tex;
    }

    /// <summary>Item id for a display name (display names are unique engine-wide).</summary>
    public static string ItemIdByName(string name)
        => HangarData.AllItemIds().FirstOrDefault(id => HangarData.ItemName(id) == name);

    /// <summary>Card renderer: tinted category bar, optional badge at the top right,
    /// and a progress strip along the bottom when Progress ≥ 0.</summary>
    public partial class Card : PanelContainer
    {
        public Info Info; public bool Selected;
        public event System.Action<bool> Clicked;   // bool = double

        public override void _GuiInput(InputEvent e)
        {
            // Every left press fires. A double-click raises Clicked(false) and then Clicked(true),
            // so Activate runs only on the second press.
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } b)
            { Clicked?.Invoke(b.DoubleClick); AcceptEvent(); }
        }

        public override void _Draw()
        {
            var bar = new Rect2(0, 0, 4, Size.Y);
            // Alpha is forced to 0.9 whatever the tint's own alpha is.
            var tint = Info.Tint; tint.A = 0.9f;
            DrawRect(bar, tint);
            // FITTED badge (drawn in Info.BadgeColor; cyan default) — top-right, small-caps
            if (Info.Badge is { Length: > 0 } badge)
            {
                var bc = Info.BadgeColor ?? UiTheme.Cyan;   // cyan default = the spec's FITTED badge
                // For example, "FITTED" (6 chars) gives a 10 + 6·7 = 52 px wide badge, placed 6 px
                // in from the right edge.
                float bw = 10 + badge.Length * 7, bh = 16f;
                var r = new Rect2(Size.X - bw - 6, 6, bw, bh);
                var bg = bc; bg.A = 0.22f;
                DrawRect(r, bg); DrawRect(r, bc, false, 1);
                DrawString(UiTheme.Mono, r.Position + new Vector2(5, 12), badge,
                    HorizontalAlignment.Left, -1, 12, bc.Lightened(0.3f));
            }
            if (Info.Progress >= 0f)
            {
                var track = new Rect2(8, Size.Y - 6, Size.X - 16, 3);
                var c = UiTheme.Border; c.A = 0.25f;
                DrawRect(track, c);
                // Progress is clamped to 0..1. On a 210 px card the track is 194 px, so 0.5 fills
                // 97 px. Values of 1 or more turn green.
                DrawRect(new Rect2(8, Size.Y - 6, (Size.X - 16) * Mathf.Clamp(Info.Progress, 0f, 1f), 3),
                    Info.Progress >= 1f ? UiTheme.Green : UiTheme.Cyan);
            }
        }
    }
}
