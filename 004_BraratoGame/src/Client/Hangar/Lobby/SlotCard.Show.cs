/*
 * Rebuilds a lobby slot card from scratch on every call: the old children are removed, and then
 * one of three layouts is chosen in order, a locked slot, an open slot or a member. Two locks are
 * checked separately: view.Locked shuts the slot itself and shows only its note, while the locked
 * argument, for the whole squad, only withholds or disables buttons. Every text line goes through
 * Line, which clips long text with an ellipsis and turns off auto translation.
 */
using System;
using System.Threading.Tasks;
using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar.Lobby;

public partial class SlotCard : PanelContainer
{
    /// <summary>
    /// Rebuilds the card for one slot: an open slot offers INVITE; a member shows name, role,
    /// ship and status with the error or warning line, the leader's PROMOTE/KICK on others, and
    /// on my own slot the assign, ammo and fuel fixes its warning asks for. Nothing can be
    /// changed while the squad is locked (queued or searching).
    /// </summary>
    public void Show(SlotView view, bool isLeader, Action invite, Action<string> promote, Action<string> kick,
        Action assign, bool locked, Func<Task> loadAmmo, Func<Task<bool>> loadFuel)
    {
        View = view;
        TooltipText = view.Note;
        foreach (var c in GetChildren())
        {
            // Removing before freeing takes the old body out of the tree at once, so the new
            // margin is the only child straight away instead of sitting beside the old one until
            // it is freed.
            RemoveChild(c);
            c.QueueFree();
        }
        var box = UiTheme.VBox(3);
        box.Name = "Body";
        box.AddThemeConstantOverride("separation", 3);
        var margin = new MarginContainer { Name = "Margin" };
        margin.AddThemeConstantOverride("margin_top", 22);
        margin.AddThemeConstantOverride("margin_left", 8);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        margin.AddChild(box);
        AddChild(margin);

        // A locked slot gets only its note and no buttons at all.
        if (view.Locked)
        {
            box.AddChild(Line(view.Note, 11, UiTheme.TextDim));
            QueueRedraw();
            return;
        }
        if (view.Open)
        {
            box.AddChild(Line(view.Note, 11, UiTheme.TextDim));
            var inv = UiTheme.SmallButton("INVITE", invite, "Invite a friend into this slot");
            inv.Name = "Invite";
            // The button still shows while the squad is locked, but it is disabled and explains
            // why.
            UiTheme.SetEnabled(inv, !locked, "The squad is queued");
            box.AddChild(inv);
            QueueRedraw();
            return;
        }

        // For example, the leader viewing their own slot sees "★ Name (you)" in cyan.
        var name = Line((view.IsLeader ? "★ " : "") + view.Name + (view.IsMe ? " (you)" : ""), 14, view.IsMe ? UiTheme.Cyan : UiTheme.Text);
        name.Name = "Name";
        box.AddChild(name);
        box.AddChild(Line(view.Role, 11, UiTheme.TextDim));
        if (view.Ship != null) box.AddChild(Line(view.Ship, 12, view.ShipColor));
        if (view.Tier != null)
        {
            var tier = Line(view.Tier, 10, UiTheme.Violet);
            tier.TooltipText = view.TierTip ?? string.Empty;
            box.AddChild(tier);
        }
        // A ready member shows READY in green in place of the status text.
        box.AddChild(Line(view.Ready ? "READY" : view.Status, 11, view.Ready ? UiTheme.Green : view.StatusColor));
        // An error wins over a warning, so at most one of the two lines appears.
        if (view.Error != null) box.AddChild(Line(view.Error, 10, UiTheme.Red));
        else if (view.Warning != null) box.AddChild(Line(view.Warning, 10, UiTheme.Amber));

        if (view.IsMe && !locked)
        {
            // The same message that is shown is picked here, error first and then warning, so the
            // fix buttons match what the card says.
            string w = view.Error ?? view.Warning ?? string.Empty;
            // ASSIGN is offered when no ship is set or any error is shown.
            if (view.Ship == null || view.Error != null)
                box.AddChild(FixButton("ASSIGN", "Assign", assign, "Choose your ship or a crew seat"));
            // The match is a substring test that ignores case; a message naming both ammo and fuel
            // gets both buttons. The returned task is not awaited, so the click handler returns at
            // once.
            if (w.Contains("ammo", StringComparison.OrdinalIgnoreCase))
                box.AddChild(FixButton("≡ LOAD AMMO", "LoadAmmo", () => _ = loadAmmo(), AmmoHelp));
            if (w.Contains("fuel", StringComparison.OrdinalIgnoreCase))
                box.AddChild(FixButton("⛽ LOAD FUEL", "LoadFuel", () => _ = loadFuel(), FuelHelp));
        }
        else if (isLeader && !view.IsMe && view.PlayerId != null && !locked)
        {
            var row = UiTheme.HBox(4);
            row.AddChild(UiTheme.SmallButton("PROMOTE", () => promote(view.PlayerId), "Make this pilot the party leader"));
            row.AddChild(UiTheme.SmallButton("KICK", () => kick(view.PlayerId), "Remove this pilot from the party"));
            box.AddChild(row);
        }
        QueueRedraw();
    }

    private static Label Line(string text, int size, Color color)
    {
        // Null text becomes an empty label.
        var l = UiTheme.Data(text ?? string.Empty, size, color);
        l.ClipText = true;
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        l.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        return l;
    }
}
