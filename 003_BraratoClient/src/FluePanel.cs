/*
 * Builds and refreshes a condenser's readings and controls for the bench area that holds it, and
 * turns button presses, drops and menu choices into ElectricalPut and ElectricalTake commands sent
 * through the screen. DrawOff does nothing until Update has set State, because it returns while
 * State is null. Every command carries the place fixed at construction: "flue" when the panel sits
 * at a furnace and empty otherwise. Water is the only item it pours in, and the draw-off amount
 * picked from the chips is kept between updates.
 */
namespace Brarato.Client;

using Godot;
using Brarato.Core.Items;
using Brarato.Net;

/// <summary>A condenser's readings and controls: its drawing, its water, what it has gathered,
/// and the buttons to top it up, draw it off and take what it caught.</summary>
public sealed class FluePanel
{
    public const string Hint =
        "Drag fresh water onto the condenser's tank to top it up. Double-click pours it all in.";

    /// <summary>
    /// Given when no carried item with more than 0 kg is registered with a vessel.
    /// </summary>
    private const string NoVessel = "You need something to carry it in: a pot, a pan or a kettle.";

    /// <summary>The kilograms one Draw off takes, smallest first.</summary>
    public static readonly float[] DrawOffKg = [2f, 5f, 10f];

    private readonly BenchScreen _screen;
    private readonly string _place;

    private readonly Label _water;
    private readonly Label _feel;
    private readonly Label _gained;
    private readonly Label _dust;
    private readonly Label _trap;
    private readonly Button _drawOff;
    private readonly Label _drawOffWhy;
    private readonly Button _topUp;
    private readonly Label _topUpWhy;
    private readonly Button _takeDust;
    private readonly Button _takeTrap;
    private readonly HBoxContainer _amounts = BenchStyle.Row(5);
    private float _amount = DrawOffKg[0];
    /// <summary>
    /// -1 matches no chip amount, so the first ShowAmounts always builds the chips.
    /// </summary>
    private float _amountsShown = -1f;

    public VBoxContainer Controls { get; } = BenchStyle.Column(9);
    public VBoxContainer Readings { get; } = BenchStyle.Column(2);

    public FluePanel(BenchScreen screen, bool atFurnace, string heading)
    {
        _screen = screen;
        _place = atFurnace ? "flue" : "";
        Drawing = new FlueDrawing(screen.Client)
        {
            Accepts = data => data.StartsWith("inv|", StringComparison.Ordinal),
            Dropped = (data, at) => Dropped(data.Substring(data.LastIndexOf('|') + 1), at),
        };
        Controls.AddChild(BenchStyle.Heading(heading));
        _water = AddReading("Condenser water");
        _feel = AddReading("It's");
        _feel.RemoveThemeFontOverride("font"); // the feel is plain english, not a figure
        _gained = AddReading("It has gained");
        _dust = AddReading("Settling box");
        _trap = AddReading("Cold trap");
        Controls.AddChild(Readings);

        _drawOff = BenchStyle.Button("", () => DrawOff(), primary: !atFurnace);
        _drawOff.TooltipText = "Draws off its water, into your pack: you need something carried to hold it";
        Controls.AddChild(_drawOff);
        Controls.AddChild(_amounts);
        _drawOffWhy = Why();
        Controls.AddChild(_drawOffWhy);

        _topUp = BenchStyle.Button("Top it up with water", () => PutAll("water"));
        _topUp.TooltipText = "Pours in all the fresh water you carry, as much as its tank takes";
        Controls.AddChild(_topUp);
        _topUpWhy = Why();
        Controls.AddChild(_topUpWhy);

        _takeDust = BenchStyle.Button("Take the white dust", () => TakeBack("dust"));
        Controls.AddChild(_takeDust);
        _takeTrap = BenchStyle.Button("Take what's in the trap", () => TakeBack("trap"));

        Label Why()
        {
            // Each reason label starts hidden; Update shows it only when it has a reason to give.
            Label label = BenchStyle.Label("", 12, BenchStyle.Barred, wrap: true);
            label.CustomMinimumSize = new Vector2(240, 0);
            label.Visible = false;
            return label;
        }

        Controls.AddChild(_takeTrap);
    }

    public FlueDrawing Drawing { get; }
    public FlueState? State { get; private set; }

    /// <summary>Shows the flue's readings and what can be done with them now.</summary>
    public void Update(FlueState flue, float? furnaceC)
    {
        State = flue;
        Drawing.Flue = flue;
        Drawing.FurnaceC = furnaceC;
        _water.Text = BenchStyle.Kg(flue.LiquidKg);
        _feel.Text = flue.Feel;
        _gained.Text = BenchStyle.Kg(flue.GainedKg);
        _dust.Text = BenchStyle.Kg(flue.DustKg);
        _trap.Text = BenchStyle.Kg(flue.TrapKg);

        // The label names the sour water once the flue has gained anything, and otherwise just its
        // water.
        _drawOff.Text = FormattableString.Invariant($"Draw off {_amount:0} kg of {(flue.GainedKg > 0f ? "the sour water" : "its water")}");
        string? why = WhyNotDrawOff(flue);
        _drawOff.Disabled = why is not null;
        _drawOffWhy.Text = why ?? "";
        _drawOffWhy.Visible = why is not null;
        // Topping up is barred only when no fresh water is carried; the tank's fill is not checked
        // here.
        string? water = _screen.Carried("water") > 0f ? null : "You carry no fresh water.";
        _topUp.Disabled = water is not null;
        _topUpWhy.Text = water ?? "";
        _topUpWhy.Visible = water is not null;
        _takeDust.Disabled = flue.DustKg <= 0;
        _takeTrap.Disabled = flue.TrapKg <= 0;
        ShowAmounts();
    }

    /// <summary>Redraws the drawing every frame.</summary>
    public void Tick() => Drawing.QueueRedraw();

    /// <summary>Fresh water, and anything that is a vessel.</summary>
    public bool UsefulHere(string item) => item == "water" || _screen.Client.Items.Contains(item) && _screen.Client.Items[item].Vessel != null;

    /// <summary>Pours all the fresh water carried into the tank. Only fresh water goes in.</summary>
    public void PutAll(string item)
    {
        if (item != "water")
        {
            _screen.Say("Only fresh water goes in its tank.");
            return;
        }
        // Sends the whole carried amount of water in one command.
        Act(StationCommand.ElectricalPut, item, _screen.Carried(item));
    }

    /// <summary>The box's own carry choices: pour all in, or ask for an amount (water, only).</summary>
    public IReadOnlyList<(string Label, Action Run)> CarryChoices(string item)
    {
        if (item != "water")
        {
            return [];
        }
        // The mouse position is taken when the choices are built, so the amount prompt opens where
        // the menu was opened rather than where the later click lands.
        Vector2 at = _screen.GetViewport().GetMousePosition();
        return [
            ("Top up the flue's tank with it all", () => PutAll(item)),
            ("Top it up with some…", () => _screen.AskAmount(item, at, kg => Act(StationCommand.ElectricalPut, item, kg))),
        ];
    }

    /// <summary>Takes the settling box's white dust, the cold trap's catch, or draws off the water.</summary>
    public void TakeBack(string what)
    {
        // Any other string is ignored. Dust and trap send their fixed item ids with 0 kg.
        switch (what)
        {
            case "dust":
                Act(StationCommand.ElectricalTake, "morv_dust", 0f);
                break;
            case "trap":
                Act(StationCommand.ElectricalTake, "lethe", 0f);
                break;
            case "water":
                DrawOff();
                break;
        }
    }

    public void DrawOff()
    {
        if (State is null)
        {
            return;
        }
        // The same check that disables the button runs again here and is spoken, because
        // MainAction and Demo call this without going through the button.
        if (WhyNotDrawOff(State) is { } why)
        {
            _screen.Say(why);
            return;
        }
        Act(StationCommand.ElectricalTake, "water", _amount);
    }

    /// <summary>A step from the bench demo.</summary>
    public void Demo(string step)
    {
        switch (step)
        {
            case "draw":
                DrawOff();
                break;
            case "top":
                PutAll("water");
                break;
            case "dust" or "trap":
                TakeBack(step);
                break;
        }
    }

    private string? WhyNotDrawOff(FlueState flue)
    {
        ItemRegistry items = _screen.Client.Items;
        // Anything under 1 kg counts as dry, so 0.8 kg of water gives "Its tank is dry."
        if (flue.LiquidKg < 1)
        {
            return "Its tank is dry.";
        }
        return _screen.Client.Inventory.Any(e => e.Item2 > 0f && items.Contains(e.Item1)
            && items[e.Item1].Vessel != null) ? null : NoVessel;
    }

    /// <summary>The amount chips, rebuilt only when the chosen amount changes.</summary>
    private void ShowAmounts()
    {
        // An exact float comparison holds here because both values are only ever set from
        // DrawOffKg entries.
        if (_amountsShown == _amount)
        {
            return;
        }
        _amountsShown = _amount;
        foreach (Node child in _amounts.GetChildren())
        {
            child.QueueFree();
        }
        foreach (float kg in DrawOffKg)
        {
            _amounts.AddChild(BenchStyle.Chip(FormattableString.Invariant($"{kg:0} kg"),
                kg == _amount ? ChipState.Selected : ChipState.Normal,
                () => _amount = kg));
        }
    }

    /// <summary>A carried item dropped on the drawing: asks how much fresh water to pour in.
    /// Only fresh water goes in it.</summary>
    private void Dropped(string item, Vector2 at)
    {
        if (item != "water")
        {
            _screen.Say("Only fresh water goes in its tank.");
            return;
        }
        // The amount prompt opens at the drop point.
        _screen.AskAmount(item, at, kg => Act(StationCommand.ElectricalPut, item, kg));
    }

    private Label AddReading(string name)
    {
        (HBoxContainer block, Label value) = BenchStyle.Reading(name);
        Readings.AddChild(block);
        return value;
    }

    /// <summary>
    /// Every command goes out with the place chosen at construction.
    /// </summary>
    private void Act(StationCommand command, string item, float kg) => _screen.Act(command, item, kg, _place);
}
