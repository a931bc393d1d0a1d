/*
 * Shows a card for the tail end of a conveyor belt, where the player sees how many kilograms are
 * on the belt, who owns it, its collect switch and filter, and any hopper feeding it with its
 * gate. Open picks the tail position, and _Process keeps the card in place each frame and calls
 * Refresh while it is visible. Refresh reads the belt and hopper state from GameClient and
 * rebuilds the buttons only when the filter, the ownership or the gate has changed. The buttons
 * send their changes through Choose and Gate, and the updated state comes back to the card through
 * GameClient.
 */
using System;
using System.Linq;
using Brarato.Core.Circuits;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>What the tail end of a belt does with what it's given.</summary>
public partial class TailCard : ThemedLayer
{
    private static readonly (CollectFilter Filter, string Label)[] Filters =
    [
        (CollectFilter.Everything, "Everything"),
        (CollectFilter.OreAndValuables, "Ore and valuables"),
        (CollectFilter.WasteOnly, "Waste only"),
    ];

    /// <summary>The hopper's gate: how far open, as labelled on its chips.</summary>
    private static readonly (int Quarters, string Label)[] Gates =
        [(0, "Shut"), (1, "¼"), (2, "½"), (3, "¾"), (4, "Open")];

    private const float CardWidth = 340, FromMiddle = 40;
    /// <summary>
    /// Together with _mine and _shownGate, this holds the state Refresh last drew. _chosen is the
    /// filter the collect switch turns back on.
    /// </summary>
    private CollectFilter _shown = (CollectFilter)0xFF, _chosen = CollectFilter.Everything;
    /// <summary>-1, never a gate, so no gate starts lit.</summary>
    private int _shownGate = -1;
    private GameClient _client;
    private PanelContainer _card;
    private Label _owner;
    private VBoxContainer _switch;
    private HBoxContainer _choices;
    private Label _onBelt;
    private Label _whose;
    private VBoxContainer _hopperSection;
    private Label _inHopper;
    private HBoxContainer _gates;
    private BlockPos _tail;

    /// <summary>The hopper feeding this tail, when there is one.</summary>
    private BlockPos? _hopper;

    /// <summary>Whether this belt is the player's own, as last shown.</summary>
    private bool _mine;

    public void Initialize(GameClient client) => _client = client;

    public bool IsOpen => _card.Visible;

    public override void _Ready()
    {
        var column = BenchStyle.Column(9);

        var head = BenchStyle.Row(6);
        var title = BenchStyle.Label("Tail pulley", 16, Look.BrassBright, false, false);
        title.ThemeTypeVariation = "Title";
        head.AddChild(title);
        _owner = BenchStyle.Label("", 13, BenchStyle.Muted, false, false);
        _owner.AddThemeFontOverride("font", Look.Italic);
        _owner.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
        head.AddChild(_owner);
        column.AddChild(head);

        _switch = BenchStyle.Column(0);
        column.AddChild(_switch);

        column.AddChild(BenchStyle.Heading("What it takes"));
        _choices = BenchStyle.Row(6);
        column.AddChild(_choices);

        var (belt, onBelt) = BenchStyle.Reading("On the belt");
        _onBelt = onBelt;
        column.AddChild(belt);

        _hopperSection = BenchStyle.Column(6);
        _hopperSection.AddChild(BenchStyle.Heading("Hopper"));
        var (inside, inHopper) = BenchStyle.Reading("In it");
        _inHopper = inHopper;
        _hopperSection.AddChild(inside);
        _gates = BenchStyle.Row(6);
        _hopperSection.AddChild(_gates);
        column.AddChild(_hopperSection);

        _whose = BenchStyle.Label("", 12, BenchStyle.Faint, false, true);
        _whose.CustomMinimumSize = new(CardWidth - 28, 0);
        column.AddChild(_whose);
        column.AddChild(BenchStyle.Label(Controls.KeyName("interact") + " or Esc: close", 12, BenchStyle.Faint, false, false));

        _card = BenchStyle.CardPanel(column);
        _card.CustomMinimumSize = new(CardWidth, 0);
        _card.Visible = false;
        AddChild(_card);
    }

    public void Open(BlockPos at)
    {
        // A hopper opens the card of the wheel it feeds.
        _tail = _client.Parts.TryGetValue(at, out var part) && part.Kind == PartKind.Hopper
            && MechanismParts.WheelForHopper(at, PartAt) != null ? MechanismParts.WheelForHopper(at, PartAt)!.Position : at;
        // Resetting these values makes the next Refresh compare against the starting values rather
        // than the last card drawn.
        _shown = (CollectFilter)0xFF;
        _shownGate = -1;
        // The card opens only when a belt's first passage lies at the tail.
        _card.Visible = BeltAt() != null;
        Refresh();
    }

    /// <summary>Sends the gate setting for this tail's hopper, when it has one.</summary>
    public void Gate(int quarters)
    {
        if (_hopper is { } hopper) _client.SetHopperGate(hopper, quarters);
    }

    public void Close() => _card.Visible = false;

    public void Choose(CollectFilter filter)
    {
        // Remembers the last filter that wasn't Off, for the switch to turn back on.
        if (filter != CollectFilter.Off) _chosen = filter;
        _client.SetTailCollect(_tail, filter);
    }

    public override void _Process(double delta)
    {
        if (!_card.Visible)
        {
            return;
        }
        // The card closes once no belt starts at the tail, or once the eye is more than 5 units
        // from this point.
        var centre = new System.Numerics.Vector3(_tail.X + 0.5f, _tail.Y + 0.5f, _tail.Z + 0.5f) * 0.5f;
        if (BeltAt() is null || System.Numerics.Vector3.Distance(_client.LocalBody.EyePosition, centre) > 5f)
        {
            Close();
            return;
        }
        Refresh();
        var viewport = GetViewport().GetVisibleRect().Size;
        // The card sits just right of centre and is kept 16 px inside the right and top edges. For
        // a 1280×720 viewport and a 340×300 card: X = min(680, 924) = 680 and Y = max(16, 210) =
        // 210.
        _card.Position = new(Math.Min(viewport.X / 2 + FromMiddle, viewport.X - _card.Size.X - 16),
            Math.Max(16, (viewport.Y - _card.Size.Y) / 2));
    }

    /// <summary>
    /// Finds the first belt whose first passage is at the tail, or returns null.
    /// </summary>
    private BeltMessage? BeltAt() => _client.Belts.Values.FirstOrDefault(b => b.Passages.Count > 0 && b.Passages[0].At == _tail);

    /// <summary>
    /// The hopper next to this tail that feeds this tail's wheel, when there is one.
    /// </summary>
    private BlockPos? HopperAt() => Fixture.Directions.Select(d => _tail.Offset(d.DX, d.DY, d.DZ)).Where(p =>
        _client.Parts.TryGetValue(p, out var part) && part.Kind == PartKind.Hopper
        && MechanismParts.WheelForHopper(p, PartAt)?.Position == _tail).Cast<BlockPos?>().FirstOrDefault();

    private MechanismPart? PartAt(BlockPos position) =>
        _client.Parts.TryGetValue(position, out var part) ? part.ToPart() : null;

    private void Refresh()
    {
        if (BeltAt() is not { } belt)
        {
            return;
        }
        // The kilograms of all lots are summed and shown with invariant grouping. For example,
        // 1234.4 kg shows as "1,234 kg".
        _onBelt.Text = FormattableString.Invariant($"{belt.Lots.Sum(l => l.Kilograms):#,0} kg");

        _hopper = HopperAt();
        // _hopper comes from HopperAt, so the indexer reads a key that TryGetValue has just found.
        MechanismPartMessage? hopper = _hopper is { } at ? _client.Parts[at] : null;
        _hopperSection.Visible = hopper is not null;
        // The contents are shown against a fixed 2,000 kg figure.
        _inHopper.Text = hopper is null ? "" : FormattableString.Invariant($"{hopper.Value.ContentsKg:#,0} of {2000:#,0} kg");
        // -1 stands for no hopper, so a hopper that appears or goes away still counts as a change
        // below.
        var gate = hopper?.Gate ?? -1;

        // Ownership compares the belt owner to the client name without regard to case.
        var mine = string.Equals(belt.Owner, _client.Name, StringComparison.OrdinalIgnoreCase);
        // This early return means the buttons are not rebuilt every frame, only when something
        // shown has changed.
        if (belt.Collect == _shown && mine == _mine && gate == _shownGate)
        {
            return;
        }
        (_shown, _mine, _shownGate) = (belt.Collect, mine, gate);
        // A non-Off filter set on the server becomes the one the switch turns back on.
        if (belt.Collect != CollectFilter.Off)
        {
            _chosen = belt.Collect;
        }
        var founders = MechanismParts.IsFounders(belt.Owner);
        _owner.Text = mine ? "· your belt" : "· " + MechanismParts.Whose(belt.Owner) + " belt";
        _whose.Text = mine
            ? hopper is null
                ? "Only what you mine flies onto it, within 5 m of it, as far as its first metre has room. Anything else goes to your hands."
                : "What you mine within 5 m of it goes into its hopper, which pours onto the belt as it runs, as far as the gate lets it. Anything else goes to your hands."
            : founders
                ? hopper is null
                    ? "The Founders set it, and nobody changes what it takes: nothing mined flies onto it."
                    : "The Founders set it, and nobody changes what it takes: what anyone puts in its hopper pours onto it as it runs, and nothing mined flies onto it."
                : "Only " + belt.Owner + ", who laid it, sets what it takes, and only what they mine flies onto it.";

        // QueueFree removes the old children at the end of the frame, and their replacements are
        // added straight away.
        foreach (var child in _switch.GetChildren().Concat(_choices.GetChildren()).Concat(_gates.GetChildren()))
        {
            child.QueueFree();
        }

        foreach (var (quarters, label) in Gates)
        {
            // A gate chip is lit when its quarters match the hopper's gate. All gate chips are
            // disabled on a Founders belt.
            var chip = BenchStyle.Chip(label, gate == quarters ? ChipState.Active : ChipState.Idle, () => Gate(quarters));
            chip.Disabled = founders;
            _gates.AddChild(chip);
        }
        var on = belt.Collect != CollectFilter.Off;
        // When the switch is on, pressing it sends Off. When it is off, pressing it sends the
        // remembered _chosen filter.
        var toggle = BenchStyle.Button("Collect what's mined nearby: " + (on ? "on" : "off"),
            () => Choose(on ? CollectFilter.Off : _chosen), on, 13);
        toggle.Disabled = !mine;
        _switch.AddChild(toggle);
        foreach (var (filter, label) in Filters)
        {
            // A filter chip is lit only when collecting is on and the filter matches. Only the
            // owner can press these chips.
            var chip = BenchStyle.Chip(label, on && belt.Collect == filter ? ChipState.Active : ChipState.Idle, () => Choose(filter));
            chip.Disabled = !mine;
            _choices.AddChild(chip);
        }
        // This shrinks the card to fit its rebuilt contents, such as a hidden hopper section or
        // shorter text.
        _card.ResetSize();
    }
}
