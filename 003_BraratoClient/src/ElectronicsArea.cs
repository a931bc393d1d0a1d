/*
 * Builds the electronics bench's middle column of part cards and its right-hand notes, and
 * rebuilds the cards from the client's carried inventory. Update first works out a shape string
 * from the inventory and the width-based column count, and returns early when it matches the last
 * one, so the cards are not rebuilt on every call. Each card lists a plan's needs against what is
 * carried and enables Make only when every need is met. Pressing Make sends a MakeElectricalPart
 * command with the plan's key through the screen.
 */
namespace Brarato.Client;

using System.Linq;
using Godot;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;

/// <summary>Electrical parts (wire, batteries, lamps, levers, relays, the meter). A card tells
/// what it needs and what you carry; Make turns on once you carry enough.</summary>
public sealed class ElectronicsArea : BenchArea
{
    /// <summary>
    /// Used both as each card's minimum width and in CardColumns' room check, so changing it moves
    /// both together.
    /// </summary>
    private const float CardWidth = 200f;
    private const int CardGap = 9;

    private readonly VBoxContainer _centre = BenchStyle.Column(10);
    private readonly VBoxContainer _right = BenchStyle.Column(9);
    private readonly GridContainer _cards = new() { Columns = 3 };
    /// <summary>
    /// The last shape the cards were built for. A real shape always contains "#" and a column
    /// count, so it never equals this starting value, and the first Update always builds.
    /// </summary>
    private string _shown = "";

    public ElectronicsArea(BenchScreen screen) : base(screen)
    {
        _centre.AddChild(BenchStyle.Heading("Make"));
        _cards.AddThemeConstantOverride("h_separation", CardGap);
        _cards.AddThemeConstantOverride("v_separation", CardGap);
        _centre.AddChild(BenchStyle.Scroll(_cards));

        _right.AddChild(BenchStyle.Heading("What it makes"));
        _right.AddChild(BenchStyle.Label(
            "Electrical parts, each from a fixed plan: wire, batteries, lamps, levers, relays and a meter. "
            + "Right-click in the world to set one down; it lines up with the way you face.",
                size: 13, color: BenchStyle.Muted, wrap: true));
        _right.AddChild(BenchStyle.Label(
            "Coming with electricity: cells designed from the element table, wire in four thicknesses, and circuits "
            + "drawn and tested before they're built.",
                size: 12, color: BenchStyle.Faint, wrap: true));
    }

    public override Control Centre => _centre;
    public override Control Right => _right;
    public override string FirstLine => "Make electrical parts from what you carry: choose a card's Make.";

    /// <summary>
    /// An item counts as useful when any component plan lists it among the alternatives of any of
    /// its needs.
    /// </summary>
    public override bool UsefulHere(string item) =>
        BenchScreen.Plans.Components.Any(c => c.Needs.Any(n => n.AnyOf.Contains(item)));

    /// <summary>Three across while the panel's middle has room for them, two while it has room
    /// for two, one below that.</summary>
    private int CardColumns
    {
        get
        {
            const float width = 3 * CardWidth + 2 * CardGap; // three cards and the card grid's gaps
            float room = Screen.CentreWidth - 18f;
            // Worked example: three cards need 3*200+2*9 = 618 and two need 409. A centre 500 wide
            // leaves room 482, which gives 2 columns; one 640 wide leaves 622, which gives 3.
            return room >= width ? 3 : room >= 2 * CardWidth + CardGap ? 2 : 1;
        }
    }

    public override void Update(StationStateMessage state)
    {
        int columns = CardColumns;
        // Amounts are formatted to two decimals in the invariant culture. A change that rounds
        // away, such as 1.001 to 1.004 kg, leaves the shape the same and does not rebuild the
        // cards.
        string shape = string.Join("|", Client.Inventory.Select(e => FormattableString.Invariant($"{e.Item1}:{e.Item2:0.00}")))
            + "#" + columns;
        if (shape == _shown)
        {
            return;
        }
        _shown = shape;

        _cards.Columns = columns;
        foreach (Node child in _cards.GetChildren())
        {
            // QueueFree frees the old cards at the end of the frame, not at once; the new panels
            // are added alongside them until then.
            child.QueueFree();
        }

        foreach (ComponentPlan plan in BenchScreen.Plans.Components)
        {
            VBoxContainer card = BenchStyle.Column(7);
            card.AddChild(BenchStyle.Label(plan.Name, size: 14, color: BenchStyle.Bright, wrap: true));
            // AllMet is checked against a fresh Inventory built from the carried pairs by
            // InventoryOf.
            bool possible = StationNeed.AllMet(plan.Needs, InventoryOf());

            foreach (StationNeed need in plan.Needs)
            {
                // This sums the carried kg over every alternative. For example, needing 2 kg of
                // either of two items while carrying 1 kg of each shows "you have 2".
                float have = need.AnyOf.Sum(i => Screen.Carried(i));
                string wants = string.Join(" or ", need.AnyOf.Select(i =>
                    Client.Items.Contains(i) ? Client.Items[i].Name.ToLowerInvariant() : i));
                card.AddChild(BenchStyle.Label(
                    FormattableString.Invariant($"{need.Kg:0.#} kg of {wants} (you have {have:0.#})"),
                    size: 12, colour: have >= need.Kg - 1e-6 ? BenchStyle.Muted : BenchStyle.Barred, wrap: true));
            }

            string key = plan.Key;
            Button make = BenchStyle.Button("Make", () =>
            {
                // The command carries the plan's key, 0 kg and an empty place.
                Screen.Act(StationCommand.MakeElectricalPart, key, 0f, "");
            }, primary: true, size: 13);
            make.Disabled = !possible;
            card.AddChild(make);

            PanelContainer panel = BenchStyle.CardPanel(card);
            panel.CustomMinimumSize = new Vector2(CardWidth, 0);
            panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _cards.AddChild(panel);
        }
    }

    /// <summary>
    /// Copies the client's (item, kg) pairs into a core Inventory, passing 0 as the third argument,
    /// so StationNeed.AllMet can check them.
    /// </summary>
    private Inventory InventoryOf()
    {
        Inventory inventory = new();
        foreach ((string item, float kg) in Client.Inventory)
        {
            inventory.Add(item, kg, 0d);
        }
        return inventory;
    }
}
