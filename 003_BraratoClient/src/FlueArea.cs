/*
 * Shows a standalone condenser at the bench by wrapping a FluePanel. The panel's drawing fills the
 * middle under a not-joined warning, and its controls scroll on the right. Two extra readings,
 * what the station is doing and whether its furnace is lit, are put at the top of the panel's
 * readings. Most overrides hand straight on to the panel. Update passes the station's flue state
 * on and ignores messages that carry none.
 */
namespace Brarato.Client;

using Godot;
using Brarato.Net;

/// <summary>A condenser placed as its own machine: its drawing in the middle, its readings and
/// controls on the right, and a note when it isn't joined to a furnace's chimney.</summary>
public sealed class FlueArea : BenchArea
{
    private readonly FluePanel _panel;
    private readonly ScrollContainer _right;
    private readonly Label _notJoined;
    private readonly Label _doing;
    private readonly Label _furnace;
    private readonly VBoxContainer _centre = BenchStyle.Column(10);

    public FlueArea(BenchScreen screen) : base(screen)
    {
        // False marks it as not at a furnace. The panel then sends its commands with an empty
        // place and makes Draw off the primary button.
        _panel = new FluePanel(screen, false, "Readings");

        _notJoined = BenchStyle.Label("Not joined to a furnace: build it beside one's chimney.",
            size: 13, color: BenchStyle.Barred, wrap: true);
        _notJoined.CustomMinimumSize = new Vector2(600, 0);
        _notJoined.Visible = false;
        _centre.AddChild(_notJoined);

        _panel.Drawing.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        PanelContainer slate = BenchStyle.Slate(_panel.Drawing, 0);
        slate.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _centre.AddChild(slate);

        (HBoxContainer doingRow, Label doing) = BenchStyle.Reading("Doing");
        (HBoxContainer furnaceRow, Label furnace) = BenchStyle.Reading("Its furnace");
        (_doing, _furnace) = (doing, furnace);
        _panel.Readings.AddChild(doingRow);
        // Moving the rows to index 0 and then 1 puts Doing and Its furnace ahead of the panel's
        // own readings.
        _panel.Readings.MoveChild(doingRow, 0);
        _panel.Readings.AddChild(furnaceRow);
        _panel.Readings.MoveChild(furnaceRow, 1);

        _right = BenchStyle.Scroll(_panel.Controls);
    }

    public override Control Centre => _centre;
    public override Control Right => _right;

    public override string FirstLine =>
        "Built beside a furnace's chimney, it catches what goes up it: in its settling box, its tank of water and its "
        + "cold trap. Keep its tank topped up with fresh water (E on a stream, holding a pot, a pan or a kettle); "
        + "draw off its water, and take what gathers in the box and the trap.";

    public override string CarryHint => FluePanel.Hint;

    public override bool UsefulHere(string item) => _panel.UsefulHere(item);

    public override void PutAll(string item) => _panel.PutAll(item);

    public override IReadOnlyList<(string, Action)> CarryChoices(string item) => _panel.CarryChoices(item);

    public override void TakeBack(string item)
    {
        // Items prefixed "flue:" go to the panel with the prefix removed, so "flue:dust" becomes
        // TakeBack("dust"); everything else goes to the base class.
        if (item.StartsWith("flue:", StringComparison.Ordinal))
        {
            _panel.TakeBack(item.Substring("flue:".Length));
            return;
        }
        base.TakeBack(item);
    }

    public override void MainAction() => _panel.DrawOff();

    public override void Demo(string step) => _panel.Demo(step);

    public override void Update(StationStateMessage state)
    {
        FlueState? flue = state.Flue;
        if (flue is null)
        {
            return;
        }
        // A null furnace temperature is passed because this area has no furnace reading for the
        // drawing.
        _panel.Update(flue, null);
        _notJoined.Visible = !flue.Joined;
        _doing.Text = state.Status;
        // A dash shows while it is not joined; once joined, a smoke kind of None reads as not lit
        // and any other kind as lit.
        _furnace.Text = !flue.Joined ? "—" : flue.Smoke == SmokeKind.None ? "not lit" : "lit";
    }

    public override void Tick(double delta) => _panel.Tick();
}
