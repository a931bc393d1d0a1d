using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar.Lobby;

/// <summary>The six-bay matrix card: a slot index plate, the parked ship (tag, image, tier chip),
/// the armory shelf underneath it, and the management actions. Vacant bays render dim and open;
/// bays not yet purchased render hard-locked with the price and a BUY button.</summary>
public partial class SlotCard : PanelContainer
{
    /// <summary>Player-facing fuel explanation. Gate extraction is free; emergency jump burns fuel.</summary>
    public const string FuelHelp = "Extraction at a gate is always free. Jump fuel cells are only burned by an EMERGENCY JUMP (anywhere, needs a jump drive),\nmore for heavier ships. LOAD FUEL moves cells from your stash.";
    /// <summary>
    /// Player-facing ammo explanation (shown on the Ammo load button). Ships launch with what's in
    /// their weapon magazines — not the stash ammo you once put in. LOAD AMMO fills every magazine
    /// whose loaded type is compatible, and load-from-stash moves the ammo on the actual loadout too.
    /// </summary>
    public const string AmmoHelp = "Ships launch with what is in their weapon magazines (the loadout), not with the ammo in your stash.\nNo ammo loaded = the guns are empty in the raid. LOAD AMMO moves compatible rounds from the stash into every magazine (up to capacity).\nManual: INVENTORY → pick the ship → drop ammo on WEAPON LOADOUT.";

    public SlotCard()
    {
        CustomMinimumSize = CardSize;
        // Pass lets the card receive hover and clicks while the same events still reach the parent
        // bay grid.
        MouseFilter = MouseFilterEnum.Pass;
    }

    public static readonly Vector2 CardSize = new(198, 226);

    public SlotView View { get; private set; } = null!;

    private static Button FixButton(string text, string name, System.Action a, string tip)
    {
        var b = UiTheme.ActionButton(text, UiTheme.Amber, a, tip);
        b.Name = name;
        b.CustomMinimumSize = new Vector2(0, 28);
        b.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        b.AddThemeFontSizeOverride("font_size", 12);
        return b;
    }

    public override void _Draw()
    {
        // View is assigned after construction, and Godot can call _Draw before that happens, so
        // nothing is drawn until a view exists.
        if (View is null) return;
        var size = Size;
        // Locked takes precedence over Open, so a locked bay never gets the cyan vacancy accent.
        // Only occupied bays use the ship colour.
        var accent = View.Locked ? UiTheme.Border with { A = 0.2f }
            : View.Open ? UiTheme.Cyan with { A = 0.45f } : View.ShipColor;

        // index plate
        DrawRect(new Rect2(0, 0, size.X, 16), accent with { A = View.Open || View.Locked ? 0.06f : 0.18f });
        DrawLine(new Vector2(0, 16), new Vector2(size.X, 16), accent with { A = 0.6f });
        // Index is zero-based, and the plate shows it one-based with two digits: index 0 gives
        // "01" and index 5 gives "06".
        DrawString(UiTheme.Mono, new Vector2(8, 12), $"{View.Index + 1:00}", HorizontalAlignment.Left, -1, 12, accent);
        // The tag appears only on occupied bays and is clipped to the plate width minus 40 px.
        if (View.ShipTag is { } tag && !View.Open && !View.Locked)
            DrawString(UiTheme.Mono, new Vector2(30, 12), tag, HorizontalAlignment.Left, size.X - 40, 12,
                accent.Lightened(0.2f));

        // target brackets
        var c = View.Error is null ? accent with { A = Mathf.Max(accent.A, 0.5f) } : UiTheme.Red;
        // Each corner draws two 9 px strokes that point into the card. An error overrides the
        // accent with red.
        foreach (var (org, dx, dy) in new[] { (Vector2.Zero, Vector2.Right, Vector2.Down),
            (new Vector2(size.X, 0), Vector2.Left, Vector2.Down),
            (new Vector2(0, size.Y), Vector2.Right, Vector2.Up),
            (size, Vector2.Left, Vector2.Up) })
        {
            DrawLine(org, org + dx * 9, c, 2);
            DrawLine(org, org + dy * 9, c, 2);
        }

        // dot ground for vacancies
        if (View.Open)
        {
            var pad = new Rect2(8, 24, size.X - 16, size.Y - 32);
            // Dashes are 5 px long at a 10 px pitch. Min clamps the last dash to the pad edge. At
            // 198 px wide the pad runs from x=8 to x=190.
            for (var x = pad.Position.X; x < pad.End.X; x += 10)
            {
                DrawLine(new Vector2(x, pad.Position.Y), new Vector2(Mathf.Min(x + 5, pad.End.X), pad.Position.Y),
                    UiTheme.Border with { A = 0.3f });
                DrawLine(new Vector2(x, pad.End.Y), new Vector2(Mathf.Min(x + 5, pad.End.X), pad.End.Y),
                    UiTheme.Border with { A = 0.3f });
            }
        }
    }

    public override void _Notification(int what)
    {
        // Custom drawing is cached, so without this the brackets and plate would keep the old size
        // after a resize.
        if ((long)what == NotificationResized) QueueRedraw();
    }
}
