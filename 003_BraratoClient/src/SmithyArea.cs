/*
 * Drives the forge-and-anvil screen of a station. The constructor builds every Godot control once
 * and wires its drag, drop and click handlers. Update repaints the controls from each
 * StationStateMessage, and Tick turns held buttons and the demo into repeated commands. Every
 * change the player makes goes out through Screen.Act and comes back later as state. Handlers
 * share _state, the last message received, and _chosen, the item picked in the carry list. The
 * bellows and Strike buttons only set flags that Tick reads on every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;
using static System.FormattableString;

namespace Brarato.Client;

/// <summary>
/// The forge and the anvil beside it. Fuel goes on the fire and metal in its places; a
/// hot piece is taken to the anvil, worked by striking, and then quenched in a tub, set
/// on the warm plate, or taken.</summary>
public sealed class SmithyArea : BenchArea
{
    /// <summary>
    /// Each row pairs an AnvilWork with the key sent by ChooseWork, the chip title, and the text
    /// shown while the work is under way. ShowWorks draws one chip per row in this order. Update
    /// looks up Doing by the current work; if that work has no row, FirstOrDefault gives a tuple
    /// with a null Doing, and "Strikes" is shown instead.
    /// </summary>
    private static readonly (AnvilWork Work, string Key, string Title, string Doing)[] Works =
    {
        (AnvilWork.Sound, "sound", "Hammer it sound", "Hammering it sound"),
        (AnvilWork.Sheet, "sheet", "Hammer out a sheet", "Hammering out a sheet"),
        (AnvilWork.Pan, "pan", "Raise a pan", "Raising a pan"),
        (AnvilWork.Wire, "wire", "Draw wire", "Drawing wire"),
        (AnvilWork.Plate, "plate", "Make a draw plate", "Making a draw plate"),
    };

    /// <summary>
    /// Seconds between strikes while Strike is held; RunDemo also waits at least this long between
    /// its strikes.
    /// </summary>
    private const double StrikeEvery = 0.4;
    /// <summary>
    /// While the bellows are held, Tick sends a Work command this often, each one carrying
    /// PumpSeconds, which is longer than the interval.
    /// </summary>
    private const double PumpEvery = 0.3;
    private const float PumpSeconds = 0.5f;
    /// <summary>
    /// AnvilKind value for the grey metal anvil. An empty AnvilKind means no anvil is laid, and any
    /// other value is read as stone.
    /// </summary>
    private const string HaldAnvil = "hald";
    private const string NoAnvil = "There's no anvil beside the forge: lay a block of stone, or a grey metal anvil, against one of its sides.";

    /// <summary>
    /// Place indices below FirePlaces (0 to 2) are in the fire, and index WarmPlate (3) is the
    /// fourth drawn place. AnvilPlace (4) is only used as a place name, for dragging the anvil
    /// piece and for taking it.
    /// </summary>
    private const int ForgePlaces = 4;
    private const int FirePlaces = 3;
    private const int WarmPlate = 3;
    private const int AnvilPlace = 4;
    /// <summary>
    /// Tubs count as full once they reach these amounts less 0.001, so a reported 4.9995 kg of salt
    /// still enables Brine.
    /// </summary>
    private const double BrineSaltKg = 5;
    private const double TubOilKg = 20;
    /// <summary>
    /// Divides the strike counts shown for a hald anvil. For example, 12 strikes needed shows as
    /// about 8, and 6 done shows as 4.
    /// </summary>
    private const double HaldAdvantage = 1.5;
    /// <summary>
    /// Each metal deposit is capped at MaxPieceKg, and each fuel deposit in LightCarried at
    /// MaxFuelKg.
    /// </summary>
    private const float MaxPieceKg = 10f;
    private const float MaxFuelKg = 15f;
    /// <summary>
    /// Forge heat from which the fire is described in glow words; below it the text is "catching"
    /// or "cold and dark".
    /// </summary>
    private const float GlowsC = 480f;

    // The heats the demo waits for before it moves a piece on.
    private const float DemoStrikeC = 950f;
    /// <summary>
    /// Not a wait: while striking, a piece that has cooled below this heat is sent back into the
    /// fire.
    /// </summary>
    private const float DemoReheatC = 700f;
    private const float DemoQuenchC = 870f;

    /// <summary>
    /// The steps RunDemo moves through. None and Done both leave it idle.
    /// </summary>
    private enum DemoStep { None, Heating, Striking, Reheating, Quenched, Done }

    private readonly ScrollContainer _rightScroll;
    private readonly HBoxContainer _centre = BenchStyle.Row(12);
    private readonly VBoxContainer _right = BenchStyle.Column(9);

    private readonly ForgeDrawing _fire;
    private readonly ForgePlace[] _places;
    private readonly Button _light;
    private readonly Label _fuel;
    private readonly Button _bellows;

    private readonly AnvilDrawing _anvil;
    private readonly Label _barred;
    private readonly HFlowContainer _works = new();
    private readonly Label _doing;
    private readonly Label _strikesText;
    private readonly ProgressBar _strikes = BenchStyle.Bar();
    private readonly GlowBand _band = new() { CustomMinimumSize = new Vector2(0, 34) };
    private readonly Button _strike;
    private readonly Button _back;

    private readonly TubButton _water;
    private readonly TubButton _brine;
    private readonly TubButton _oil;
    private readonly Button _plate;
    private readonly Button _take;
    private readonly Label _forgeHeat;

    /// <summary>
    /// Null until the first Update; handlers that read it do nothing, or skip their checks, while
    /// it is null.
    /// </summary>
    private StationStateMessage? _state;
    /// <summary>
    /// Item picked in the carry list. CarryClicked toggles it, and every drop on the fire or a
    /// place clears it.
    /// </summary>
    private string? _chosen;
    /// <summary>
    /// Set by the bellows button going down and cleared when it comes up; RunDemo also overwrites
    /// it while a demo runs.
    /// </summary>
    private bool _pumping;
    /// <summary>
    /// Countdown to the next Work command; it is reset to 0 when pumping stops, so the next hold
    /// pumps at once.
    /// </summary>
    private double _pumpEvery;
    /// <summary>
    /// Set by Strike going down and cleared on release; Tick also clears it when striking stops
    /// being possible.
    /// </summary>
    private bool _striking;
    private double _strikeEvery;

    /// <summary>
    /// The demo's current step, whether it ends with a quench, and the seconds spent in the current
    /// step.
    /// </summary>
    private DemoStep _demo = DemoStep.None;
    private bool _demoQuench;
    private double _demoWait;
    private readonly Label _fireLooks;
    private readonly Label _status;
    private readonly Label _anvilKind;
    private readonly Label _metal;
    private readonly Label _heat;
    private readonly Label _colour;
    private readonly Label _weight;
    private readonly Label _left;
    private readonly Label _worker;
    private readonly VBoxContainer _inside = BenchStyle.Column(2);
    private readonly VBoxContainer _made = BenchStyle.Column(3);
    private readonly VBoxContainer _waiting = BenchStyle.Column(2);
    private readonly Label _onPlate;
    private readonly Label _plateHeat;
    private readonly Label _plateColour;
    private readonly Button _takePlate;
    private readonly Label _waterTub;
    private readonly Label _brineTub;
    private readonly Label _oilTub;

    // Each list is rebuilt only when what it shows has changed.
    private string _worksShown = "-";
    private string _insideShown = "-";
    private string _madeShown = "-";
    private string _waitingShown = "-";
    /// <summary>
    /// Colour last applied to _barred. It starts as the colour the label is built with, so the
    /// override is only set when the colour changes.
    /// </summary>
    private Color _barredColour = BenchStyle.Barred;

    /// <summary>
    /// Drag data carried by the piece on the anvil. Places accept it, and DroppedOnPlace turns it
    /// into a MoveHeat to that place.
    /// </summary>
    private static string AnvilDrag => "bench|" + Smithy.PlaceName(AnvilPlace);

    public SmithyArea(BenchScreen screen) : base(screen)
    {
        // Centre: the forge, and the anvil beside it.
        var forge = BenchStyle.Column(8);
        forge.AddChild(BenchStyle.Heading("Forge"));

        _fire = new ForgeDrawing(Client) { CustomMinimumSize = new Vector2(0, 96) };
        // Only drags from the carry list ("inv|" prefix) are accepted. Key strips the data down to
        // the item after the last '|'.
        _fire.Accepts = data => data.StartsWith("inv|", StringComparison.Ordinal);
        _fire.Dropped = (data, at) => DroppedOnFire(Key(data), at);
        _fire.Clicked = () =>
        {
            // Uses the pointer position so that any amount prompt opens where the player clicked.
            if (_chosen is { } item) DroppedOnFire(item, Screen.GetViewport().GetMousePosition());
            else Screen.Say("Choose fuel in You carry first, or drag it here.");
        };
        forge.AddChild(_fire);

        // Each lambda captures its own i from the range, so every place's handlers act on its own
        // index.
        _places = Enumerable.Range(0, ForgePlaces).Select(i => new ForgePlace(Client, i)
        {
            Accepts = data => data.StartsWith("inv|", StringComparison.Ordinal) || data == AnvilDrag,
            Dropped = (data, at) => DroppedOnPlace(i, data, at),
            Clicked = () => PlaceClicked(i),
            RightClicked = () => PlaceMenu(i),
        }).ToArray();
        foreach (var place in _places) forge.AddChild(place);

        var fire = BenchStyle.Row(8);
        _light = BenchStyle.Button("Light", () => Screen.Act(StationCommand.LightFire, ""), true);
        fire.AddChild(_light);
        _fuel = BenchStyle.Label("", 12, BenchStyle.Muted);
        _fuel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        fire.AddChild(_fuel);
        forge.AddChild(fire);

        // The click action is empty. Holding is handled through ButtonDown and ButtonUp, and Tick
        // sends the pumping.
        _bellows = BenchStyle.Button("Pump the bellows (hold)", () => { });
        _bellows.ButtonDown += () => _pumping = true;
        _bellows.ButtonUp += () => _pumping = false;
        forge.AddChild(_bellows);
        var forgePanel = BenchStyle.Slate(forge, 10);
        forgePanel.CustomMinimumSize = new Vector2(240, 0);
        _centre.AddChild(forgePanel);

        var anvilCard = BenchStyle.Column(8);
        anvilCard.AddChild(BenchStyle.Heading("Anvil"));

        _anvil = new AnvilDrawing(Client) { CustomMinimumSize = new Vector2(0, 140) };
        // Accepts only pieces dragged from a place with index 0 to 3, that is the fire places and
        // the warm plate. A name that PlaceNamed cannot resolve is refused.
        _anvil.Accepts = data => data.StartsWith("bench|", StringComparison.Ordinal)
            && Smithy.PlaceNamed(Key(data)) is { } i && i <= WarmPlate;
        // Accepts has already resolved the place, so the 0 fallback is not normally used.
        _anvil.Dropped = data => ToAnvil(Smithy.PlaceNamed(Key(data)) ?? 0);
        anvilCard.AddChild(_anvil);

        _works.AddThemeConstantOverride("h_separation", 5);
        _works.AddThemeConstantOverride("v_separation", 5);
        anvilCard.AddChild(_works);

        _barred = BenchStyle.Label("", 12, BenchStyle.Barred, false, true);
        anvilCard.AddChild(_barred);

        var workCard = BenchStyle.Column(4);
        var workRow = BenchStyle.Row(8);
        _doing = BenchStyle.Label("", 12, BenchStyle.Muted);
        _doing.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _strikesText = BenchStyle.Label("", 12, BenchStyle.Text, true);
        workRow.AddChild(_doing);
        workRow.AddChild(_strikesText);
        workCard.AddChild(workRow);
        workCard.AddChild(_strikes);
        anvilCard.AddChild(workCard);
        anvilCard.AddChild(_band);

        var strikeRow = BenchStyle.Row(8);
        // Resetting _strikeEvery to 0 makes the first Tick strike at once; after that, Tick
        // strikes every StrikeEvery seconds.
        _strike = BenchStyle.Button("Strike", () => { }, true);
        _strike.TooltipText = "Strike it once; hold to keep striking. Enter strikes too.";
        _strike.ButtonDown += () => { _striking = true; _strikeEvery = 0; };
        _strike.ButtonUp += () => _striking = false;
        // -1 names no particular place, as it does in PutPiece, when sending the anvil piece back
        // to the fire.
        _back = BenchStyle.Button("Back in the fire", () => Screen.Act(StationCommand.MoveHeat, "", -1));
        strikeRow.AddChild(_strike);
        strikeRow.AddChild(_back);
        anvilCard.AddChild(strikeRow);

        anvilCard.AddChild(BenchStyle.Heading("Quench and temper"));
        var quench = BenchStyle.Row(8);
        _water = new TubButton("Water", () => Quench("water")) { TooltipText = "Quench it in water" };
        // Only rock_salt from the carry list is accepted. The amount is asked for and deposited
        // with no place name.
        _brine = new TubButton("Brine", () => Quench("brine"))
        {
            Accepts = data => Key(data) == "rock_salt" && data.StartsWith("inv|", StringComparison.Ordinal),
            Dropped = (data, at) => AskAndPut(Key(data), at, ""),
        };
        // Any item listed in Smithy.Oils is accepted, again by amount.
        _oil = new TubButton("Ooze oil", () => Quench("oil"))
        {
            Accepts = data => Smithy.Oils.Contains(Key(data)) && data.StartsWith("inv|", StringComparison.Ordinal),
            Dropped = (data, at) => AskAndPut(Key(data), at, ""),
        };
        _plate = BenchStyle.Button("Onto the warm plate", () => Screen.Act(StationCommand.MoveHeat, "", WarmPlate));
        _plate.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        foreach (var b in new Button[] { _water, _brine, _oil, _plate }) quench.AddChild(b);
        anvilCard.AddChild(quench);

        // Takes whatever is on the anvil by naming the anvil's place.
        _take = BenchStyle.Button("Let it cool and take it", () => Screen.Act(StationCommand.Take, Smithy.PlaceName(AnvilPlace)));
        _take.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        anvilCard.AddChild(_take);
        var anvilPanel = BenchStyle.Slate(anvilCard, 10);
        anvilPanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _centre.AddChild(anvilPanel);

        // Right: the readings, and what is in the forge and in the tubs.
        _right.AddChild(BenchStyle.Heading("Readings"));
        _forgeHeat = AddReading("Forge");
        _fireLooks = AddReading("The fire looks");
        _status = AddReading("Doing");
        _anvilKind = AddReading("Anvil");
        _right.AddChild(BenchStyle.Heading("On the anvil"));
        _metal = AddReading("Metal");
        _heat = AddReading("Its heat");
        _colour = AddReading("Its colour");
        _weight = AddReading("Weight");
        _left = AddReading("Strikes left");
        _worker = AddReading("At the anvil");
        _right.AddChild(BenchStyle.Heading("On the warm plate"));
        _onPlate = AddReading("Metal");
        _plateHeat = AddReading("Its heat");
        _plateColour = AddReading("Its colour");
        _takePlate = BenchStyle.Button("Take it off the plate", () => Screen.Act(StationCommand.Take, Smithy.PlaceName(WarmPlate)));
        _takePlate.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        _right.AddChild(_takePlate);
        _right.AddChild(BenchStyle.Heading("Tubs"));
        _waterTub = AddReading("Water");
        _brineTub = AddReading("Brine");
        _oilTub = AddReading("Ooze oil");

        _right.AddChild(BenchStyle.Heading("On the fire and in the tubs"));
        _right.AddChild(_inside);
        _right.AddChild(BenchStyle.Heading("Made here"));
        _right.AddChild(_made);
        _right.AddChild(BenchStyle.Heading("Waiting to be taken"));
        _right.AddChild(_waiting);
        // The right column is wrapped in a scroll, and Right returns the scroll rather than the
        // column.
        _rightScroll = BenchStyle.Scroll(_right, 6);
    }

    public override Control Centre => _centre;
    public override Control Right => _rightScroll;

    public override string FirstLine =>
        "Put fuel on the fire and Light it (twigs or wood catch first), and a piece of metal in a place in the fire; the bellows make it hotter. Click a hot piece to take it to the anvil, choose what to work it into, and Strike (hold it, or press Enter). Quench it in a tub, or warm it on the plate; take it when you're done.";

    public override string Subtitle
    {
        get
        {
            // Returns "" until a smithy state arrives. When someone else holds the anvil, their
            // name is added.
            if (_state?.Smithy is not { } smithy) return "";
            var anvil = smithy.AnvilKind switch
            {
                HaldAnvil => "forge and grey metal anvil",
                "" => "forge, no anvil beside it",
                _ => "forge and stone anvil",
            };
            return Mine(_state) ? anvil : $"{anvil} · {_state.Worker} is at the anvil";
        }
    }

    public override string CarryHint =>
        "Drag fuel onto the fire, a bar of metal or a metal part onto a place in the forge, and salt crust or Ooze oil onto its tub. Double-click puts it in its usual place.";

    public override string CarrySignature => _chosen ?? "";

    /// <summary>
    /// Covers the same items that the drop targets and CarryChoices handle: fuel, metal pieces,
    /// salt, oils and draw_plate.
    /// </summary>
    public override bool UsefulHere(string item) =>
        IsFuel(item) || Smithy.IsPiece(Client.Items, item)
        || item == "rock_salt" || Smithy.Oils.Contains(item)
        || item == "draw_plate";

    public override bool IsChosen(string item) => item == _chosen;

    /// <summary>
    /// Clicking the chosen item again clears the choice.
    /// </summary>
    public override void CarryClicked(string item) => _chosen = _chosen == item ? null : item;

    /// <summary>
    /// Pieces go through PutPiece with no place and no pointer, so they are capped at MaxPieceKg.
    /// Anything else is deposited in full, with no place name.
    /// </summary>
    public override void PutAll(string item)
    {
        if (Smithy.IsPiece(Client.Items, item)) PutPiece(item, -1, null);
        else Screen.Act(StationCommand.Deposit, item, Screen.Carried(item));
    }

    public override IReadOnlyList<(string Label, Action Act)> CarryChoices(string item)
    {
        // The pointer is read when the menu is built, so a later amount prompt opens there and not
        // where the menu entry was clicked.
        var at = Screen.GetViewport().GetMousePosition();
        if (Smithy.IsPiece(Client.Items, item))
        {
            var choices = new List<(string, Action)>
            {
                ("Put it in the fire", () => PutPiece(item, -1, null)),
                ("Put it on the warm plate", () => PutPiece(item, WarmPlate, null)),
            };
            // Only Piece kinds get a by-amount choice; PutPiece always deposits a Part whole.
            if (Client.Items[item].Kind == ItemKind.Piece) choices.Add(("Put some in the fire…", () => PutPiece(item, -1, at)));
            return choices;
        }
        // Fuel is tested first, then salt, then oil. Null means the item gets no put choices,
        // except draw_plate, which is deposited whole by PutAll.
        var tub = IsFuel(item) ? "on the fire" : item == "rock_salt" ? "in the brine tub" : Smithy.Oils.Contains(item) ? "in the oil tub" : null;
        if (tub is not null) return new (string, Action)[]
        {
            ($"Put it all {tub}", () => PutAll(item)),
            ($"Put some {tub}…", () => AskAndPut(item, at, "")),
        };
        return item == "draw_plate" ? new (string, Action)[] { ("Fit it to the forge", () => PutAll(item)) } : Array.Empty<(string, Action)>();
    }

    public override void MainAction()
    {
        if (_state?.Smithy is not { } smithy) return;
        // Tried in order: strike if allowed; otherwise, if the player holds a piece that cannot be
        // worked, say why; otherwise light an unlit fire. In any other case nothing happens.
        if (CanStrike(_state, smithy)) Strike();
        else if (!smithy.Anvil.Empty && Mine(_state) && BarredNow(smithy) is { Length: > 0 } barred) Screen.Say(barred);
        else if (!_state.Lit) Screen.Act(StationCommand.LightFire, "");
    }

    // Runs the forge on its own for a demo: light it, heat a piece, work it, and
    // quench it when asked to.
    public override void Demo(string step)
    {
        // For example, "work=sheet" sends ChooseWork with "sheet".
        if (step.StartsWith("work=", StringComparison.Ordinal)) Screen.Act(StationCommand.ChooseWork, step["work=".Length..]);
        else switch (step)
        {
            case "smithy":
            case "quench":
                LightCarried();
                // Prefers a carried piece with a porous finish, then any piece. If none is
                // carried, nothing is deposited, but the demo still starts heating.
                var piece = Client.Inventory.Select(e => e.Item).Where(i => Smithy.IsPiece(Client.Items, i))
                    .OrderBy(i => Client.Items[i].Finish is { Soundness: Soundness.Porous } ? 0 : 1).FirstOrDefault();
                if (piece is not null) PutPiece(piece, 0, null);
                var quench = step == "quench";
                _demo = DemoStep.Heating; _demoQuench = quench; _demoWait = 0; _pumping = true;
                break;
            case "light":
                LightCarried();
                break;
            case "anvil":
                // Moves the first occupied fire place to the anvil. The inner break ends the loop
                // after one move.
                if (_state?.Smithy is not { } filled) break;
                foreach (var place in Enumerable.Range(0, FirePlaces))
                    if (filled.Places.ElementAtOrDefault(place) is { Empty: false })
                    {
                        ToAnvil(place);
                        break;
                    }
                break;
            case "pump":
                _pumping = true;
                break;
            case "strike":
                Strike();
                break;
            case "water":
            case "brine":
            case "oil":
                Quench(step);
                break;
            case "plate":
                Screen.Act(StationCommand.MoveHeat, "", WarmPlate);
                break;
        }
    }

    public override void Update(StationStateMessage state)
    {
        // Stored before the null check, so Subtitle and the handlers see the newest message even
        // when it has no smithy.
        _state = state;
        var smithy = state.Smithy;
        if (smithy is null) return;
        var mine = Mine(state);
        var anvil = smithy.Anvil;
        var hasAnvil = !anvil.Empty;
        var anvilLaid = smithy.AnvilKind.Length > 0;
        var barred = BarredNow(smithy);
        var pieceChosen = _chosen is { } carry && Smithy.IsPiece(Client.Items, carry);

        _fire.State = state;
        for (var i = 0; i < _places.Length; i++)
        {
            // Places beyond the count the server sent are shown empty.
            _places[i].Show(i < smithy.Places.Count ? smithy.Places[i] : SmithyPieceView.None);
            _places[i].Inviting = pieceChosen;
        }
        _light.Disabled = state.Lit;
        _fuel.Text = BenchStyle.Kg(smithy.FuelKg) + " of fuel on it";
        // Lit when either the server reports pumping or the button is held here.
        BenchStyle.Paint(_bellows, state.Pumping || _pumping);
        _anvil.Smithy = smithy;
        _anvil.Caption = !anvilLaid ? "No anvil beside the forge"
            : hasAnvil ? Name(anvil.Item) : "Nothing on the anvil";

        ShowWorks(smithy, mine, hasAnvil);
        (_barred.Text, var colour) = !anvilLaid ? (NoAnvil, BenchStyle.Barred)
            : !mine ? ($"{state.Worker} is at the anvil.", BenchStyle.Barred)
            : hasAnvil ? (barred, BenchStyle.Barred)
            : ("Put a piece on the anvil: click one in the forge, or drag it here.", BenchStyle.Faint);
        if (colour != _barredColour) _barred.AddThemeColorOverride("font_color", _barredColour = colour);

        var order = Works.FirstOrDefault(w => w.Work == smithy.Work);
        var pulling = smithy.Work == AnvilWork.Wire;
        // Working needs a piece on the anvil, an allowed work and a positive StrikesNeeded; the
        // last also keeps the progress division below from dividing by zero.
        var working = hasAnvil && barred.Length == 0 && smithy.StrikesNeeded > 0;
        var armour = smithy.AnvilKind == HaldAnvil ? HaldAdvantage : 1.0;
        // The epsilons stop float error from moving a whole number across a boundary. For example,
        // 2.9999999 / 1.5 still floors to 2, and 12 / 1.5 stays 8 under Ceiling.
        var done = working ? (int)Math.Floor(smithy.Strikes / armour + 1e-6) : 0;
        var needed = working ? (int)Math.Ceiling(smithy.StrikesNeeded / armour - 1e-6) : 0;
        _doing.Text = working ? order.Doing ?? "Strikes" : "Strikes";
        _strikesText.Text = working ? Invariant($"{done} of about {needed} {(pulling ? "pulls" : "strikes")}") : "—";
        // Progress uses the raw server counts, so the hald anvil does not change the bar.
        _strikes.Value = working ? Math.Clamp(smithy.Strikes / smithy.StrikesNeeded, 0f, 1f) : 0f;
        _band.TemperatureC = hasAnvil ? anvil.TemperatureC : null;
        _strike.Text = pulling ? "Pull it through" : "Strike";
        var atWork = hasAnvil && mine;
        _strike.Disabled = !CanStrike(state, smithy);
        // Back is disabled when every fire place is occupied.
        _back.Disabled = !atWork || smithy.Places.Take(FirePlaces).All(p => !p.Empty);
        _water.Disabled = !atWork;
        // Brine needs BrineSaltKg of salt and Oil needs TubOilKg of oil; the tooltips below tell
        // the player what to drop.
        _brine.Disabled = !atWork || smithy.SaltKg < BrineSaltKg - 0.001;
        _oil.Disabled = !atWork || smithy.OilKg < TubOilKg - 0.001;
        _brine.TooltipText = smithy.SaltKg < BrineSaltKg - 0.001
            ? Invariant($"The brine tub needs {BrineSaltKg:0} kg of grey-white salt crust: drop it here")
            : "Quench it in brine";
        _oil.TooltipText = smithy.OilKg < TubOilKg - 0.001
            ? Invariant($"The oil tub needs {TubOilKg:0} kg of thick brown or pale yellow oil: drop it here")
            : "Quench it in Ooze oil; drop more oil here";
        // Disabled if the list has no warm-plate entry or the plate is already occupied.
        _plate.Disabled = !atWork || smithy.Places.Count <= WarmPlate || !smithy.Places[WarmPlate].Empty;
        _take.Disabled = !atWork;

        _forgeHeat.Text = Invariant($"{state.TemperatureC:#,0} °C");
        _fireLooks.Text = state.TemperatureC >= GlowsC ? HeatTreatment.GlowWords(state.TemperatureC)
            : state.Lit ? "catching" : "cold and dark";
        _status.Text = state.Status;
        _anvilKind.Text = smithy.AnvilKind switch { HaldAnvil => "grey metal", "" => "none beside it", _ => "laid stone" };
        _metal.Text = hasAnvil ? Look(anvil.Item) : "—";
        _heat.Text = hasAnvil ? Invariant($"{anvil.TemperatureC:#,0} °C") : "—";
        _colour.Text = hasAnvil ? MetalGlow.Words(Client, anvil) : "—";
        _weight.Text = hasAnvil ? BenchStyle.Kg(anvil.Kg) : "—";
        // Clamped at zero, so extra strikes never show a negative count.
        _left.Text = working ? Invariant($"about {Math.Max(0, needed - done)}{(pulling ? " pulls" : "")}") : "—";
        // An empty Worker means nobody is at the anvil.
        _worker.Text = state.Worker.Length == 0 ? "nobody" : mine ? "you" : state.Worker;

        var plate = smithy.Places.Count > WarmPlate ? smithy.Places[WarmPlate] : SmithyPieceView.None;
        _onPlate.Text = plate.Empty ? "—" : Look(plate.Item);
        _plateHeat.Text = plate.Empty ? "—" : Invariant($"{plate.TemperatureC:#,0} °C");
        _plateColour.Text = plate.Empty ? "—" : MetalGlow.Words(Client, plate);
        _takePlate.Visible = !plate.Empty;

        // Water never runs out; the other tubs say how full they are.
        _waterTub.Text = "always full";
        _brineTub.Text = Invariant($"{smithy.SaltKg:0.#} of {BrineSaltKg:0} kg of salt crust");
        // Below full it shows "x of 20 kg"; once full it shows only the amount, since more oil may
        // be dropped in.
        _oilTub.Text = smithy.OilKg >= TubOilKg - 0.001
            ? Invariant($"{smithy.OilKg:0.#} kg of oil")
            : Invariant($"{smithy.OilKg:0.#} of {TubOilKg:0} kg of oil");

        ShowInside(state);
        ShowMade(smithy);
        ShowWaiting(state);
    }

    public override void Tick(double delta)
    {
        // The first Tick of a hold sends at once, because _pumpEvery was left at 0, and then every
        // PumpEvery seconds.
        if (_pumping)
        {
            _pumpEvery -= delta;
            if (_pumpEvery <= 0)
            {
                Screen.Act(StationCommand.Work, "", PumpSeconds);
                _pumpEvery = PumpEvery;
            }
        }
        else _pumpEvery = 0;

        if (_striking)
        {
            // Holding ends as soon as Update disables Strike or the left mouse button is no longer
            // down.
            if (_strike.Disabled || !Input.IsMouseButtonPressed(MouseButton.Left)) _striking = false;
            else
            {
                _strikeEvery -= delta;
                if (_strikeEvery <= 0)
                {
                    Strike();
                    _strikeEvery = StrikeEvery;
                }
            }
        }

        // The demo runs every frame, and both drawings are redrawn every frame, not only when
        // state arrives.
        RunDemo(delta);

        _fire.QueueRedraw();
        _anvil.QueueRedraw();
    }

    private Label AddReading(string name)
    {
        var (row, value) = BenchStyle.Reading(name);
        _right.AddChild(row);
        return value;
    }

    private void ShowWorks(SmithyState smithy, bool mine, bool onAnvil)
    {
        // The key holds the current work, ownership, whether a piece is on the anvil, and every
        // work's barred reason; the chips are rebuilt only when it changes.
        var key = Invariant($"{smithy.Work}|{mine}|{onAnvil}|") + string.Join("|", smithy.Works.Select(w => w.Barred));
        if (key == _worksShown) return;
        _worksShown = key;
        // QueueFree removes the old chips at the end of the frame, while the new ones are added
        // now.
        foreach (var child in _works.GetChildren(false)) child.QueueFree();
        foreach (var (work, word, title, _) in Works)
        {
            var barred = smithy.Works.FirstOrDefault(w => w.Work == work).Barred ?? "";
            // Done marks the current work. Open needs a piece on the anvil and no barred reason;
            // everything else is Closed. A player who does not hold the anvil gets disabled chips.
            var choice = work == smithy.Work ? ChipState.Done
                : onAnvil && barred.Length == 0 ? ChipState.Open : ChipState.Closed;
            var chip = BenchStyle.Chip(title, choice, () => Screen.Act(StationCommand.ChooseWork, word));
            chip.TooltipText = onAnvil && barred.Length > 0 ? barred : "";
            chip.Disabled = !mine;
            _works.AddChild(chip);
        }
    }

    private void ShowInside(StationStateMessage state)
    {
        var rows = state.Contents.Where(c => c.Place is StationPlace.Fire or StationPlace.Tubs).ToList();
        // Weights are rounded to 0.1 kg in the key, so smaller changes do not rebuild the rows.
        var key = string.Join("|", rows.Select(c => Invariant($"{c.Item}:{c.Kg:0.0}:{c.Place}")));
        if (key == _insideShown) return;
        _insideShown = key;
        foreach (var child in _inside.GetChildren(false)) child.QueueFree();
        if (rows.Count == 0) _inside.AddChild(BenchStyle.Label("Nothing yet.", 12, BenchStyle.Faint));
        else foreach (var entry in rows)
            _inside.AddChild(new InsideRow(Screen, entry, entry.Place == StationPlace.Fire ? "Fire" : "Tub", true));
    }

    private void ShowMade(SmithyState smithy)
    {
        var key = string.Join("|", smithy.Made.Select(m => Invariant($"{m.Item}:{m.Kg:0.000}")));
        if (key == _madeShown) return;
        _madeShown = key;
        foreach (var child in _made.GetChildren(false)) child.QueueFree();
        if (smithy.Made.Count == 0) _made.AddChild(BenchStyle.Label("Nothing yet.", 12, BenchStyle.Faint));
        else foreach (var entry in smithy.Made)
        {
            // An item with an unknown or zero unit weight is shown by weight. For example, 3 kg at
            // 0.5 kg each shows " × 6", while a count of 1.5 or less shows the kilograms.
            var unit = Client.Items.Contains(entry.Item) ? Client.Items[entry.Item].UnitKg : 0.0;
            var count = unit > 0 ? entry.Kg / unit : 0;
            var amount = count > 1.5 ? Invariant($" × {Math.Round(count):#,0}") : Invariant($", {BenchStyle.Kg(entry.Kg)}");
            _made.AddChild(BenchStyle.Label("• " + Name(entry.Item) + amount, 12, BenchStyle.Text, false, true));
        }
    }

    private void ShowWaiting(StationStateMessage state)
    {
        var make = state.Contents.Where(c => c.Place == StationPlace.Output).ToList();
        var key = string.Join("|", make.Select(c => Invariant($"{c.Item}:{c.Kg:0.000}")));
        if (key == _waitingShown) return;
        _waitingShown = key;
        foreach (var child in _waiting.GetChildren(false)) child.QueueFree();
        if (make.Count == 0)
        {
            _waiting.AddChild(BenchStyle.Label("Nothing.", 12, BenchStyle.Faint));
            return;
        }
        foreach (var entry in make) _waiting.AddChild(new InsideRow(Screen, entry, "Made", true));
        // The keys are copied into a list when the rows are built, so Take it all takes the items
        // shown at that time.
        var keys = make.Select(c => c.Item).ToList();
        var everything = BenchStyle.Button("Take it all", () => keys.ForEach(k => Screen.Act(StationCommand.Take, k)));
        everything.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        _waiting.AddChild(everything);
    }

    private void DroppedOnFire(string item, Vector2 at)
    {
        // The choice is cleared first, so whatever the drop does, the carry highlight ends.
        _chosen = null;
        if (IsFuel(item)) AskAndPut(item, at, "");
        else if (Smithy.IsPiece(Client.Items, item)) PutPiece(item, -1, at);
        else if (item == "draw_plate") PutAll(item);
        else if (item == "rock_salt" || Smithy.Oils.Contains(item))
            Screen.Say(item == "rock_salt" ? "Salt crust goes in the brine tub: drop it on Brine."
                : "Ooze oil goes in the oil tub: drop it on Ooze oil.");
        else Screen.Say("The fire takes charcoal, coal, logs, twigs or peat, and metal to heat.");
    }

    private void DroppedOnPlace(int place, string data, Vector2 at)
    {
        _chosen = null;
        // The anvil piece dropped on a place is moved to that place by index.
        if (data == AnvilDrag)
        {
            Screen.Act(StationCommand.MoveHeat, "", place);
            return;
        }
        var item = Key(data);
        if (Smithy.IsPiece(Client.Items, item)) PutPiece(item, place, at);
        else if (IsFuel(item)) DroppedOnFire(item, at);
        else Screen.Say("A place in the forge takes a bar of metal, or a part made of metal.");
    }

    private void PlaceClicked(int place)
    {
        var p = _places[place].Piece;
        // A filled place sends its piece to the anvil; an empty one takes the chosen item, as if
        // it had been dragged there.
        if (!p.Empty) ToAnvil(place);
        else if (_chosen is { } item) DroppedOnPlace(place, "inv|" + item, Screen.GetViewport().GetMousePosition());
        else Screen.Say("Drag metal here from You carry, or choose it there first.");
    }

    private void PlaceMenu(int place)
    {
        // The menu is only offered for a place that has a piece.
        if (_places[place].Piece.Empty) return;
        Screen.Menu([
            ("Take it to the anvil", () => ToAnvil(place)),
            ("Take it out", () => Screen.Act(StationCommand.Take, Smithy.PlaceName(place))),
        ]);
    }

    // A part goes in whole; other metal goes in by amount, asked for when it was
    // dropped at a point, and never more than a place holds.
    private void PutPiece(string item, int place, Vector2? at)
    {
        // A negative place leaves the place name empty.
        var name = place < 0 ? "" : Smithy.PlaceName(place);
        var type = Client.Items[item];
        // A Part is deposited as exactly one unit weight.
        if (type.Kind == ItemKind.Part) Screen.Act(StationCommand.Deposit, item, (float)type.UnitKg, name);
        else if (at is { } pointer) Screen.AskAmount(item, pointer, kg => Screen.Act(StationCommand.Deposit, item, Math.Min(kg, MaxPieceKg), name));
        else Screen.Act(StationCommand.Deposit, item, Math.Min(Screen.Carried(item), MaxPieceKg), name);
    }

    private void AskAndPut(string item, Vector2 at, string place) =>
        Screen.AskAmount(item, at, kg => Screen.Act(StationCommand.Deposit, item, kg, place));

    /// <summary>
    /// Only refuses when a state is known and it says no anvil is laid; otherwise TakeFromFire is
    /// sent for that place.
    /// </summary>
    private void ToAnvil(int place)
    {
        if (_state?.Smithy is { AnvilKind: "" })
        {
            Screen.Say(NoAnvil);
            return;
        }
        Screen.Act(StationCommand.TakeFromFire, "", place);
    }

    private void Strike()
    {
        // Sends the strike and plays the anvil animation at once, without waiting for the next
        // state.
        Screen.Act(StationCommand.Heap, "");
        _anvil.Struck();
    }

    private void Quench(string medium) => Screen.Act(StationCommand.Quench, medium);

    private void LightCarried()
    {
        // The inventory is copied with ToList before any command is sent. Each fuel is capped at
        // MaxFuelKg, so 40 kg of charcoal puts 15 kg on, and then the fire is lit.
        foreach (var (item, have) in Client.Inventory.Where(e => IsFuel(e.Item)).ToList())
            Screen.Act(StationCommand.Deposit, item, Math.Min(have, MaxFuelKg));
        Screen.Act(StationCommand.LightFire, "");
    }

    private void RunDemo(double delta)
    {
        // hot is the index of the first occupied fire place, or -1 when the fire holds nothing.
        if (_demo is DemoStep.None or DemoStep.Done || _state?.Smithy is not { } smithy) return;
        var hot = smithy.Places.Take(FirePlaces).ToList().FindIndex(p => !p.Empty);
        var piece = smithy.Anvil;
        // During a demo this overrides the bellows button: pumping is on while heating and
        // reheating, and off otherwise.
        _pumping = _demo is DemoStep.Heating or DemoStep.Reheating;
        _demoWait += delta;
        switch (_demo)
        {
            // Waits for an empty anvil and a hot place at DemoStrikeC. The work is chosen from the
            // piece's item in this same state, before the server reports the move.
            case DemoStep.Heating when hot >= 0 && piece.Empty && smithy.Places[hot].TemperatureC >= DemoStrikeC:
                ToAnvil(hot);
                // A part is hammered sound; anything else is beaten into a sheet.
                Screen.Act(StationCommand.ChooseWork, Client.Items[smithy.Places[hot].Item].Kind == ItemKind.Part ? "sound" : "sheet");
                _demo = DemoStep.Striking;
                _demoWait = 0;
                break;
            // Strikes only while the work is allowed and the piece has no finish or is still
            // porous.
            case DemoStep.Striking when !piece.Empty && BarredNow(smithy).Length == 0
                && Client.Items[piece.Item].Finish is null or { Soundness: Soundness.Porous }:
                // Too cool to work: back into the fire to heat again.
                if (piece.TemperatureC < DemoReheatC)
                {
                    Screen.Act(StationCommand.MoveHeat, "", -1);
                    _demo = DemoStep.Heating;
                    _demoWait = 0;
                }
                else if (_demoWait >= StrikeEvery && CanStrike(_state!, smithy))
                {
                    Strike();
                    _demoWait = 0;
                }
                break;
            // Reached with a piece on the anvil that is barred or no longer porous.
            case DemoStep.Striking when !piece.Empty:
                // Worked as far as it goes: to quench it, it is heated once more first.
                if (_demoQuench) Screen.Act(StationCommand.MoveHeat, "", -1);
                _demo = _demoQuench ? DemoStep.Reheating : DemoStep.Done;
                _demoWait = 0;
                break;
            // If no piece reaches the anvil within 3 seconds, the demo stops.
            case DemoStep.Striking when _demoWait > 3:
                _demo = DemoStep.Done;
                break;
            // At DemoQuenchC the piece goes to the anvil and is quenched in water in the same
            // frame.
            case DemoStep.Reheating when hot >= 0 && piece.Empty && smithy.Places[hot].TemperatureC >= DemoQuenchC:
                ToAnvil(hot);
                Quench("water");
                _demo = DemoStep.Quenched;
                _demoWait = 0;
                break;
            // After 1.5 seconds the quenched piece is moved to the warm plate and the demo ends.
            case DemoStep.Quenched when _demoWait > 1.5:
                Screen.Act(StationCommand.MoveHeat, "", WarmPlate);
                _demo = DemoStep.Done;
                break;
        }
    }

    /// <summary>
    /// Striking needs a piece on the anvil, a laid anvil, the player holding it, and the current
    /// work allowed.
    /// </summary>
    private bool CanStrike(StationStateMessage state, SmithyState smithy) =>
        !smithy.Anvil.Empty && smithy.AnvilKind.Length > 0 && Mine(state) && BarredNow(smithy).Length == 0;

    /// <summary>
    /// The current work's barred reason, or "" when the work is allowed or not listed.
    /// </summary>
    private static string BarredNow(SmithyState smithy) =>
        smithy.Works.FirstOrDefault(w => w.Work == smithy.Work).Barred ?? "";

    /// <summary>
    /// Nobody at the anvil counts as the player's own; names are compared without regard to case.
    /// </summary>
    private bool Mine(StationStateMessage state) =>
        state.Worker.Length == 0 || string.Equals(state.Worker, Client.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fuel is a known Heat item with no Chains; unknown items are never fuel.
    /// </summary>
    private bool IsFuel(string item) =>
        Client.Items.Contains(item) && Client.Items[item] is { Kind: ItemKind.Heat, Chains: null };

    // A part reads as the metal it is made of.
    private string Look(string item)
    {
        // Unknown items read as their key. A Part whose MadeOf is known reads as that metal's
        // Look, and otherwise the item's own Look or Name is used.
        if (!Client.Items.Contains(item)) return item;
        var type = Client.Items[item];
        var kind = type.Kind == ItemKind.Part && type.MadeOf is { } madeOf && Client.Items.Contains(madeOf)
            ? Client.Items[madeOf] : type;
        return kind.Material?.Look ?? kind.Name;
    }

    private string Name(string item) => Client.Items.Contains(item) ? Client.Items[item].Name : item;

    /// <summary>
    /// Takes the text after the last '|'; "inv|rock_salt" gives "rock_salt", and data without a '|'
    /// is returned whole.
    /// </summary>
    private static string Key(string data) => data[(data.LastIndexOf('|') + 1)..];
}
