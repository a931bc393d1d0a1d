/*
 * Runs the furnace's bench panel in Godot: the constructor builds three layouts up front (the fire
 * with its controls, the flue and condenser, and the pouring view), and visibility flags swap
 * between them. Each reading from the station arrives through Update, which stores it in _state
 * and refreshes labels, buttons and the slider. MainAction, PourInto and the demonstration's
 * casting later act on that stored reading. Tick runs every frame: it sends bellows blows while
 * held, sends the air slider's setting once it settles, advances the demonstration's casting and
 * redraws. Every change to the furnace goes out as a StationCommand through Screen.Act. The mould
 * list, the inside list and the worked-out pour are rebuilt only when a key built from their
 * inputs changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Core.Chemistry;
using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using static System.FormattableString;

namespace Brarato.Client;

/// <summary>The furnace's bench: the fire with its readings and controls, what's inside, pouring into the
/// ingot mould or into moulds for parts, and the flue and condenser on a second tab when it's joined to one.</summary>
public sealed class FurnaceArea : BenchArea
{
    /// <summary>What's dragged when the crucible's pool is dragged.</summary>
    public const string PoolDrag = "pool|crucible";

    /// <summary>
    /// The choice key for the furnace's own mould. It shares _picked with the rack keys and the
    /// keys of carried mould items, and PourNote and PourInto check for it first.
    /// </summary>
    private const string IngotMould = "ingot";
    /// <summary>
    /// Prefix of the choice key for a mould already on the rack, followed by its index in
    /// state.Rack: "rack:2" means state.Rack[2]. PourNote parses the index back out.
    /// </summary>
    private const string InRack = "rack:";
    /// <summary>
    /// The most entries _cameOut keeps. NoteCameOut inserts the newest at the front and trims the
    /// rest, so only the four latest removals are listed.
    /// </summary>
    private const int CameOutShown = 4;

    /// <summary>
    /// The fire's row: the furnace drawing and the column with the inside list and the pouring
    /// rows. ShowFlue hides it while the flue view is shown.
    /// </summary>
    private readonly HBoxContainer _fire = BenchStyle.Row(12);
    /// <summary>
    /// The readings and controls column inside its scroll. ShowPouring hides it and shows
    /// _pourRight in the same _rightBox, so only one of the two fills the right side.
    /// </summary>
    private readonly ScrollContainer _rightScroll;
    /// <summary>
    /// Set only by ShowPouring. It decides what _centre and _rightBox show, ShowsOwnLeft, the
    /// subtitle, what MainAction does, and whether Update refreshes the crucible and the mould
    /// list.
    /// </summary>
    private bool _pouring;

    private readonly Button _fireTab;
    private readonly Button _flueTab;
    private readonly FluePanel _flue;
    /// <summary>
    /// Set only by ShowFlue. It switches the carry hint, UsefulHere and the carry signature to the
    /// flue panel, and lets Tick tick the flue.
    /// </summary>
    private bool _onFlue;

    /// <summary>
    /// Holds _main and _pourCentre, and ShowPouring keeps exactly one of them visible.
    /// </summary>
    private readonly MarginContainer _centre = new();
    /// <summary>
    /// Holds the readings scroll and _pourRight, and ShowPouring keeps exactly one of them visible.
    /// </summary>
    private readonly MarginContainer _rightBox = new();
    private readonly VBoxContainer _right = BenchStyle.Column(9);
    private readonly VBoxContainer _pourLeft = BenchStyle.Column(9);
    private readonly VBoxContainer _pourCentre = BenchStyle.Column(9);
    private readonly VBoxContainer _pourRight = BenchStyle.Column(8);

    /// <summary>
    /// The furnace picture. Its Zone callback reports the place something was dropped or placed on,
    /// and Update hands it each reading.
    /// </summary>
    private readonly FurnaceDrawing _drawing;
    private readonly VBoxContainer _main = BenchStyle.Column(10);
    private readonly VBoxContainer _tabs = BenchStyle.Column(0);
    private readonly HBoxContainer _flueView = BenchStyle.Row(12);
    private readonly VBoxContainer _inside = BenchStyle.Column(2);
    /// <summary>
    /// The heat band under the temperature, fed the reading's temperature in Update.
    /// </summary>
    private readonly HeatBand _band = new() { CustomMinimumSize = new Vector2(0, 29) };
    private readonly Button _pour;
    private readonly Label _mouldNote;
    private readonly Label _mouldsNote;
    private readonly Label _cooling;
    private readonly Button _takeDone;
    private readonly Label _temperature;
    private readonly Label _doing;
    private readonly Label _colour;
    private readonly Label _litFor;
    private readonly Label _fuelRoom;
    private readonly Label _chargeRoom;
    private readonly Button _light;
    private readonly Button _bellows;
    private readonly Label _airText;
    private readonly HSlider _air;
    private readonly Button _again;
    private readonly Label _againText;
    private readonly Label _running;
    private readonly Button _stop;
    private readonly Button _auto;
    private readonly Label _autoText;

    /// <summary>
    /// The crucible picture on the pouring view's left. ShowCrucible gives it the reading, the
    /// solid metal's mass and a caption.
    /// </summary>
    private readonly CrucibleDrawing _crucible = new()
        { CustomMinimumSize = new Vector2(0, 260) };
    private readonly Label _potTemperature;
    private readonly Label _potMolten;
    private readonly HBoxContainer _potMeltsRow;
    private readonly Label _potMeltsName;
    private readonly Label _potMelts;
    private readonly VBoxContainer _mouldList = BenchStyle.Column(6);
    private readonly Button _pourInto;
    private readonly Button _takeOut;
    private readonly Label _pourNote;
    private readonly VBoxContainer _cameOutList = BenchStyle.Column(4);

    // The last reading, and what's worked out from it.
    private StationStateMessage? _state;
    /// <summary>
    /// Cache for Worked: the reading, the inventory list, the outline cache version, and the pour
    /// and carried moulds worked out from them. Item4 and Item5 are reused while the first three
    /// stay the same.
    /// </summary>
    private (StationStateMessage, IReadOnlyList<(string, float)>, int, (string, double)?, List<CarriedMould>)? _worked;
    /// <summary>
    /// Key of the mould list last built by ShowMoulds. Clearing it to "" forces a rebuild on the
    /// next reading; ShowPouring and the rows' click actions do that.
    /// </summary>
    private string _mouldsShown = "";
    /// <summary>
    /// The inputs of the last ShowMoulds call, so an identical call returns before building the
    /// longer display key.
    /// </summary>
    private (StationStateMessage, IReadOnlyList<(string, float)>, int, string?)? _mouldsFrom;
    /// <summary>
    /// The mould chosen for pouring: IngotMould, an InRack key, or a carried mould's item key.
    /// ShowMoulds resets it when its place is gone.
    /// </summary>
    private string? _picked;
    /// <summary>
    /// The item clicked in the carry list. Clicking it again clears it. DroppedOn uses it when
    /// nothing is being dragged and clears it once the amount is asked for.
    /// </summary>
    private string? _chosen;
    /// <summary>
    /// Position of the station whose rack is being tracked. A different position resets the
    /// came-out history, so one furnace's removals aren't listed at another.
    /// </summary>
    private BlockPos? _rackAt;
    /// <summary>
    /// The reading NoteCameOut last compared, so the same reading object isn't compared twice.
    /// </summary>
    private StationStateMessage? _rackFrom;
    /// <summary>
    /// The rack entries at the last compared reading. An entry missing from the next reading counts
    /// as having come out.
    /// </summary>
    private readonly List<RackEntry> _rackSeen = new();
    private readonly List<(string Part, string Gave)> _cameOut = new();
    /// <summary>
    /// Key of the inside list last built. ShowInside rebuilds only when item, mass to 0.01 kg or
    /// place changes.
    /// </summary>
    private string _insideShown = "";
    /// <summary>
    /// True while the bellows button is held. The "pump" and "cast" demonstration steps also set
    /// it. Tick sends a blow every 0.3 s while it's set, and the button's release clears it.
    /// </summary>
    private bool _pumping;
    /// <summary>
    /// Seconds until the next bellows blow. Tick resets it to 0 when pumping stops, so the next
    /// press blows at once.
    /// </summary>
    private double _pumpEvery;
    /// <summary>
    /// The slider value (0 to 1) not yet sent. Null when nothing is waiting.
    /// </summary>
    private double? _airPending;
    /// <summary>
    /// Seconds since the slider last moved. Tick sends the pending value once this passes 0.25 s.
    /// </summary>
    private double _airWait;
    // the setting just sent, until the bench reports it back, so a report moving through the larger
    // slider steps can't drag the slider somewhere else while it's being set
    private double? _airSent;
    /// <summary>
    /// Seconds since the air setting was sent. Update stops waiting for the bench's echo once this
    /// passes 1 s.
    /// </summary>
    private double _airSentAgo;
    // A demonstration's run that cast and came out by itself.
    private int _castStep;
    /// <summary>
    /// Seconds since the first demonstration pour; Cast pours the second after 32 s.
    /// </summary>
    private double _castWait;
    /// <summary>
    /// Status colours for the mould rows: waiting, cooling, ready to take out, and a short pour
    /// that is scrap.
    /// </summary>
    private static readonly Color Waiting = BenchStyle.Muted;
    private static readonly Color Cooling = Brarato.Client.Look.Copper;
    private static readonly Color Ready = BenchStyle.Good;
    private static readonly Color Scrap = BenchStyle.Barred;

    /// <summary>
    /// Builds every control once, for all three views. The last two calls set the starting
    /// visibility: the fire shown, the flue and pouring views hidden.
    /// </summary>
    public FurnaceArea(BenchScreen screen) : base(screen)
    {
        // The drawing reports where something was dropped or placed, and DroppedOn decides which
        // bed it may go in.
        _drawing = new FurnaceDrawing(screen)
        {
            CustomMinimumSize = new Vector2(380, 470),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            Zone = (place, at) => DroppedOn(place, at),
        };
        var slate = BenchStyle.Slate(_drawing);
        // The middle column keeps the default stretch ratio of 1, so 1.10 makes the picture's
        // share slightly wider than that column's.
        slate.SizeFlagsStretchRatio = 1.10f;
        slate.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _fire.AddChild(slate);

        var mid = BenchStyle.Column(9);
        mid.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        mid.AddChild(BenchStyle.Heading("Inside"));
        mid.AddChild(_inside);
        mid.AddChild(BenchStyle.Label("Drag something back to You carry to take it out; molten metal has to be poured.",
            12, BenchStyle.Faint, false, true));
        // Pouring, grouped by what it needs: the one mould that comes with the furnace, then the rack
        // for parts, and what's in progress below.
        mid.AddChild(BenchStyle.Heading("Pour into a mould"));
        var oneMould = BenchStyle.Row(8);
        var oneMouldText = BenchStyle.Column(2);
        oneMouldText.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        oneMouldText.AddChild(BenchStyle.Label("Ingot mould (stone)", 13, BenchStyle.Bright));
        _mouldNote = BenchStyle.Label("Takes all the molten metal; comes with the furnace.", 12, BenchStyle.Faint, false, true);
        oneMouldText.AddChild(_mouldNote);
        oneMould.AddChild(oneMouldText);
        // Sends Cast straight away. Update disables the button when the crucible holds 0.01 kg or
        // less, or when the ingot mould is still cooling.
        _pour = BenchStyle.Button("Pour", () => Screen.Act(StationCommand.Cast), size: 13);
        oneMould.AddChild(_pour);
        // Dropping the pool on the row pours it into the ingot mould.
        var oneMouldRow = new DropPanel(BenchStyle.Card, BenchStyle.Line, 8)
        {
            Accepts = IsPool, Dropped = _ => PourInto(IngotMould),
        };
        oneMouldRow.AddChild(oneMould);
        mid.AddChild(oneMouldRow);
        var rackRow = BenchStyle.Row(8);
        var rackText = BenchStyle.Column(2);
        rackText.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        rackText.AddChild(BenchStyle.Label("Moulds for parts", 13, BenchStyle.Bright));
        // Filled in Update with how many moulds are carried, cooling and ready.
        _mouldsNote = BenchStyle.Label("", 12, BenchStyle.Faint, false, true);
        rackText.AddChild(_mouldsNote);
        rackRow.AddChild(rackText);
        // Opens the pouring view without changing the picked mould; ShowMoulds picks one if none
        // is valid.
        rackRow.AddChild(BenchStyle.Button("Pour into moulds", () => ShowPouring(true), size: 13));
        var rackDrop = new DropPanel(BenchStyle.Card, BenchStyle.Line, 8)
        {
            Accepts = IsPool,
            Dropped = _ => { ShowPouring(true); Screen.Say("Choose a mould: drag the pool onto it, or pick it and press Pour."); },
        };
        rackDrop.AddChild(rackRow);
        mid.AddChild(rackDrop);
        // What's cooling, and a button to take out what's done.
        _cooling = BenchStyle.Label("", 12, BenchStyle.Gold, false, true);
        mid.AddChild(_cooling);
        // An expanding spacer that pushes the take-out button to the bottom of the column.
        mid.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        // Update disables this button whenever CanTakeOut finds nothing cooled on the rack and
        // nothing in the charge or product places.
        _takeDone = BenchStyle.Button("Take out what's done", () => Screen.Act(StationCommand.Take), size: 13);
        mid.AddChild(_takeDone);
        _fire.AddChild(mid);

        _right.AddChild(BenchStyle.Heading("Readings"));
        var tempRow = BenchStyle.Row(8);
        _temperature = BenchStyle.Label("", 30, BenchStyle.Bright, bold: true);
        tempRow.AddChild(_temperature);
        tempRow.AddChild(BenchStyle.Label("°C on the thermometer", 12, BenchStyle.Faint));
        _right.AddChild(tempRow);
        _right.AddChild(_band);
        // Reading gives a row and its value label. Smart word wrap with a 150 px minimum width
        // lets long status text wrap rather than widen the column.
        var doingRow = BenchStyle.Reading("Doing"); _doing = doingRow.Value; _doing.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _doing.CustomMinimumSize = new Vector2(150, 0);
        var colourRow = BenchStyle.Reading("The fire looks"); _colour = colourRow.Value;
        var litRow = BenchStyle.Reading("Lit for"); _litFor = litRow.Value;
        var fuelRow = BenchStyle.Reading("Fuel bed"); _fuelRoom = fuelRow.Value;
        var chargeRow = BenchStyle.Reading("Charge"); _chargeRoom = chargeRow.Value;
        _right.AddChild(doingRow.Row); _right.AddChild(colourRow.Row);
        _right.AddChild(litRow.Row); _right.AddChild(fuelRow.Row); _right.AddChild(chargeRow.Row);
        _right.AddChild(BenchStyle.Heading("Controls"));
        var buttons = BenchStyle.Row(6);
        _light = BenchStyle.Button("Light", () => Screen.Act(StationCommand.Light), highlighted: true, size: 13);
        // The press action is empty because holding is what counts. ButtonDown and ButtonUp set
        // and clear _pumping, and Tick sends the blows.
        _bellows = BenchStyle.Button("Pump the bellows (hold)", () => { }, size: 13);
        _bellows.ButtonDown += () => _pumping = true;
        _bellows.ButtonUp += () => _pumping = false;
        buttons.AddChild(_light); buttons.AddChild(_bellows);
        _right.AddChild(buttons);
        _airText = BenchStyle.Label("", 13, BenchStyle.Muted);
        _right.AddChild(_airText);
        // The air slider: drag it and then let go and the setting is sent once, rather than once per
        // step, which would fill the log for nothing.
        _air = BenchStyle.Slider(0, 100, 5);
        _air.ValueChanged += value =>
        {
            _airPending = value / 100d;
            _airWait = 0;
            // The text follows the drag at once, before the setting is sent or reported back.
            _airText.Text = AirText(value / 100d);
        };
        _right.AddChild(_air);
        _right.AddChild(BenchStyle.Heading("Auto"));
        // Toggles Auto: amount 0 stops it while the reading's Auto text is non-empty, and 1 starts
        // it otherwise. With no reading yet, the null comparison is false, so it asks to start.
        _auto = BenchStyle.Button("Auto", () => Screen.Act(StationCommand.Auto, amount: _state?.Auto.Length > 0 ? 0 : 1), highlighted: false, size: 13);
        _auto.Alignment = HorizontalAlignment.Left;
        _right.AddChild(_auto);
        _autoText = BenchStyle.Label("", 12, BenchStyle.Gold, false, true);
        _right.AddChild(_autoText);
        _right.AddChild(BenchStyle.Label(
            "Auto smelts a charge whose metals' melting points are in your notebook, and pours the metal into "
            + "bars by itself.", 12, BenchStyle.Faint, false, true));

        _right.AddChild(BenchStyle.Heading("Again"));
        // Update disables this while there's no last run to repeat, or a run or Auto is going.
        _again = BenchStyle.Button("↻ Again", () => Screen.Act(StationCommand.Again), highlighted: false, size: 13);
        _again.Alignment = HorizontalAlignment.Left;
        _right.AddChild(_again);
        _againText = BenchStyle.Label("", 12, BenchStyle.Faint, false, true);
        _right.AddChild(_againText);
        _running = BenchStyle.Label("", 12, BenchStyle.Gold, false, true);
        _right.AddChild(_running);
        // Update shows this only while the reading's Running text is non-empty.
        _stop = BenchStyle.Button("Stop the run", () => Screen.Act(StationCommand.CancelRun), size: 13);
        _right.AddChild(_stop);
        _right.AddChild(BenchStyle.Heading("Saved"));
        _right.AddChild(SavedRunsList.Scrolling(screen, "furnace"));

        // The pouring view's left column, offered as Left. It's shown as the bench's left only
        // while ShowsOwnLeft is true.
        _pourLeft.CustomMinimumSize = new Vector2(360, 0);
        _pourLeft.AddChild(BenchStyle.Heading("The crucible"));
        _pourLeft.AddChild(BenchStyle.Slate(_crucible));
        var tempPour = BenchStyle.Reading("Temperature"); _potTemperature = tempPour.Value;
        _pourLeft.AddChild(tempPour.Row);
        var moltenRow = BenchStyle.Reading("Molten in the crucible"); _potMolten = moltenRow.Value;
        _pourLeft.AddChild(moltenRow.Row);
        var meltsRow = BenchStyle.Reading("Melts at"); _potMeltsRow = meltsRow.Row;
        _potMelts = meltsRow.Value;
        // The row's own label, so it can name the metal that melts.
        _potMeltsName = meltsRow.Row.GetChild<Label>(0);
        _potTemperature.AddThemeColorOverride("font_color", Brarato.Client.Look.Copper);
        _pourLeft.AddChild(meltsRow.Row);
        _pourLeft.AddChild(BenchStyle.Label(
            "Drag the pool onto a mould, or pick a mould and press Pour. It takes what the part weighs; "
            + "with too little left, the part comes out short and is scrap to melt again.",
            12, BenchStyle.Faint, false, true));

        _pourCentre.AddChild(BenchStyle.Heading("Moulds"));
        _pourCentre.AddChild(BenchStyle.Scroll(_mouldList, 6));
        var pourButtons = BenchStyle.Row(8);
        _pourInto = BenchStyle.Button("Pour", () => PourInto(_picked), highlighted: true, size: 13);
        _takeOut = BenchStyle.Button("Take out", () => Screen.Act(StationCommand.Take), size: 13);
        _takeOut.TooltipText = "Takes out what's cooled in the moulds, and what's done in the furnace";
        pourButtons.AddChild(_pourInto); pourButtons.AddChild(_takeOut);
        _pourCentre.AddChild(pourButtons);
        _pourNote = BenchStyle.Label("", 12, BenchStyle.Muted, false, true);
        _pourCentre.AddChild(_pourNote);
        _pourCentre.AddChild(BenchStyle.Heading("Came out"));
        _pourCentre.AddChild(_cameOutList);

        // What a cast part is like, and what the moulds are made of and how long they last.
        var items = Client.Items;
        _pourRight.AddChild(BenchStyle.Heading("A cast part"));
        // Each mould kind adds its coarseness in the "0.#" format: a RoughMm of 1.5 reads "1.5
        // mm", and 2.0 reads "2 mm".
        _pourRight.AddChild(BenchStyle.Label(
            "Its points and edges come out rough, coarser than you drew them: about "
            + string.Join(", ", items.Moulds.Select(k => Invariant($"{k.RoughMm:0.#} mm from {k.Key}")))
            + ". Sharpening at a whetstone brings them to what you drew.",
            12, BenchStyle.Muted, false, true));
        _pourRight.AddChild(BenchStyle.Label(
            "Cast metal has gas holes, so it's half a step less tough until it's hammered sound at a smithy.",
            12, BenchStyle.Muted, false, true));
        _pourRight.AddChild(BenchStyle.Heading("Moulds"));
        // Kinds lasting more than one pour state their pour count; single-pour kinds say they
        // break as the part comes out.
        _pourRight.AddChild(BenchStyle.Label(
            "Made at the tool bench from your design."
                + string.Concat(items.Moulds.Select(k => k.Pours > 1
                    ? $" A {k.Name} ({MouldChoice.Needs(items, k)}) lasts {MouldChoice.Words(k.Pours)} pours."
                    : $" A {k.Name} ({MouldChoice.Needs(items, k)}) breaks as the part comes out."))
                + string.Concat(items.Moulds.Select(k => MouldChoice.MadeFrom(items, k))),
            12, BenchStyle.Muted, false, true));
        _pourRight.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        _pourRight.AddChild(BenchStyle.Button("Back to the fire", () => ShowPouring(false), size: 13));

        // The furnace's two views: the fire and its controls, or the flue and condenser, on tabs shown
        // only when the furnace is joined to a system.
        var tabsRow = BenchStyle.Row(4);
        // Each tab calls ShowFlue with its flag, so the fire tab turns the flue view off and the
        // flue tab turns it on.
        _fireTab = Tab("Furnace", false);
        _flueTab = Tab("Flue and condenser", true);
        tabsRow.AddChild(_fireTab);
        tabsRow.AddChild(_flueTab);
        _tabs.AddChild(tabsRow);
        _tabs.AddChild(BenchStyle.Rule(false));
        // Hidden until Update finds a joined flue in a reading.
        _tabs.Visible = false;
        _flue = new FluePanel(screen, true, "The flue's readings");
        var flueImage = BenchStyle.Slate(_flue.Drawing);
        flueImage.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _flueView.AddChild(flueImage);
        // The flue controls get a 250 px minimum width and their own scroll beside the flue
        // picture.
        _flue.Controls.CustomMinimumSize = new Vector2(250, 0);
        _flueView.AddChild(BenchStyle.Scroll(_flue.Controls, 6));
        _fire.SizeFlagsVertical = SizeFlags.ExpandFill;
        _flueView.SizeFlagsVertical = SizeFlags.ExpandFill;
        // _main stacks the tabs above the fire and flue rows. ShowFlue shows only one of the two
        // rows, and ShowPouring hides _main as a whole.
        _main.AddChild(_tabs);
        _main.AddChild(_fire);
        _main.AddChild(_flueView);
        _centre.AddChild(_main);
        _centre.AddChild(_pourCentre);
        _rightScroll = BenchStyle.Scroll(_right, 6);
        _rightBox.AddChild(_rightScroll);
        _rightBox.AddChild(_pourRight);
        // The flue is turned off before pouring is, and ShowPouring(false) leaves the flue setting
        // as it is.
        ShowFlue(false);
        ShowPouring(false);
    }

    public override Control? Centre => _centre;
    public override Control? Right => _rightBox;
    public override Control? Left => _pourLeft;
    /// <summary>
    /// True only in the pouring view, when _pourLeft is the left side to show.
    /// </summary>
    public override bool ShowsOwnLeft => _pouring;
    /// <summary>What the heading adds: pouring, or the flue and condenser the furnace is joined to.</summary>
    public override string Subtitle => _pouring ? "pouring into moulds"
        : _state?.Flue is { Joined: true } ? "with a flue and condenser" : "";

    public override string FirstLine =>
        "Drag fuel onto the fuel bed and ore onto the charge (it asks how much), then Light: it needs twigs "
        + "or wood to catch. The fuel bed holds a tonne, the charge 50 tonnes. Only charcoal or coal smelts "
        + "ore, and each fuel burns only so hot. The air sets how hot it burns, and the bellows hotter still. "
        + "Molten metal is poured into the ingot mould, or into moulds for parts made at a tool bench.";
    /// <summary>
    /// On the flue tab the hint is about the condenser's water; otherwise it's about the beds and
    /// moulds.
    /// </summary>
    public override string CarryHint => _onFlue
        ? "Drag fresh water onto the condenser's tank to top it up. Double-click pours it all in."
        : "Click something, then the fuel bed or the charge; click a mould to pour into it. Double-click puts all of it in its usual place.";

    /// <summary>Over the flue, what the flue takes; over the fire, what goes in the beds and the moulds.</summary>
    public override bool UsefulHere(string item) =>
        _onFlue ? _flue.UsefulHere(item)
            : Client.Items.Contains(item) && Client.Items[item] is { } type
              && type.Kind is ItemKind.Mineral or ItemKind.Ore or ItemKind.Fuel or ItemKind.Metal or ItemKind.Mould
              && type.Key != "soil" && type.Key != "sand";
    public override bool IsChosen(string item) => item == _chosen;
    /// <summary>
    /// Changes whenever the chosen item or the flue view changes.
    /// </summary>
    public override string CarrySignature => _chosen + (_onFlue ? "|flue" : "");

    /// <summary>
    /// Clicking a mould picks it and opens the pouring view, leaving _chosen as it was. Any other
    /// item toggles _chosen, so a second click on the same item clears it.
    /// </summary>
    public override void CarryClicked(string item)
    {
        if (IsMould(item)) { _picked = item; ShowPouring(true); return; }
        _chosen = _chosen == item ? null : item;
    }

    /// <summary>
    /// A mould pours into itself. Water goes to the condenser when a flue is joined. Anything else
    /// is added in the full amount carried, with no bed named in the command.
    /// </summary>
    public override void PutAll(string item)
    {
        if (IsMould(item)) { PourInto(item); return; }
        if (item == "water" && _state?.Flue is { Joined: true }) { _flue.PutAll(item); return; }
        Screen.Act(StationCommand.Add, item, Screen.Carried(item));
    }

    /// <summary>The furnace's own choices: the flue's water when it's joined, pouring for a mould, the fire's materials otherwise.</summary>
    public override IReadOnlyList<(string Label, Action Act)> CarryChoices(string item)
    {
        // Water defers to the flue only while it's joined; without a flue, water falls through to
        // the fire's choices below.
        if (item == "water" && _state?.Flue is { Joined: true }) return _flue.CarryChoices(item);
        if (IsMould(item))
        {
            return new (string Label, Action Apply)[]
            {
                ("Pour into it", () => PourInto(item)),
                ("Show the moulds", () => { _picked = item; ShowPouring(true); }),
            };
        }
        // The label names the bed IsFuel picks, but both choices send the same Add command. "Put
        // some in…" asks for an amount at the mouse.
        return new (string Label, Action Apply)[]
        {
            ("Put it all in the " + (IsFuel(item) ? "fuel bed" : "charge"), () => PutAll(item)),
            ("Put some in…", () => Screen.AskAmount(item, Screen.GetViewport().GetMousePosition(),
                kg => Screen.Act(StationCommand.Add, item, kg))),
        };
    }

    /// <summary>A demonstration's steps: filling, lighting, air, pouring, and the flue's own.</summary>
    public override void Demo(string step)
    {
        // Any step not listed is ignored.
        switch (step)
        {
            // Amounts go in as kilograms: 1 of twigs, 25 of charcoal and 20 of bog ore. Then it
            // lights the fire and opens the air to 0.8.
            case "run":
                Screen.Act(StationCommand.Add, "twigs", 1);
                Screen.Act(StationCommand.Add, "charcoal", 25);
                Screen.Act(StationCommand.Add, "bog_ore", 20);
                Screen.Act(StationCommand.Light);
                Screen.Act(StationCommand.Set, amount: 0.8f);
                break;
            case "melt":
                Screen.Act(StationCommand.Add, "rudane", 9);
                break;
            case "auto":
                {
                    // Everything carried that goes in, fuel and charge as far as each bed holds, then Auto.
                    float cap = 1000f, charge = 50000f;
                    // Items sort with "twigs" first and unknown items are skipped. Fuel uses the
                    // fuel room; ore and metal use the charge room; any other kind gets no room
                    // and isn't added. With 1,000 kg of fuel room, 600 kg of one fuel and then 700
                    // kg of another go in as 600 and 400.
                    foreach (var (item, kg) in Client.Inventory.Where(e => Client.Items.Contains(e.Item)).OrderBy(e => e.Item == "twigs" ? 0 : 1).ToList())
                    {
                        bool isCharcoal = Client.Items[item].Kind == ItemKind.Fuel;
                        float room = isCharcoal ? cap : Client.Items[item].Kind is ItemKind.Ore or ItemKind.Metal ? charge : 0;
                        if (Math.Min(kg, room) > 0) { Screen.Act(StationCommand.Add, item, Math.Min(kg, room)); if (!isCharcoal) charge -= Math.Min(kg, room); else cap -= Math.Min(kg, room); }
                    }
                    Screen.Act(StationCommand.Auto, amount: 1);
                    break;
                }
            // Pumping starts here and continues every 0.3 s until the bellows button is released.
            case "pump":
                _pumping = true;
                break;
            case "pour":
                Screen.Act(StationCommand.Cast);
                break;
            case "picker":
                Screen.AskAmount("charcoal", _drawing.GetGlobalRect().GetCenter(),
                    kg => Screen.Act(StationCommand.Add, "charcoal", kg));
                break;
            case "moulds":
                ShowPouring(true);
                break;
            // Adds twigs, up to 40 kg of charcoal and all of the first metal carried, lights the
            // fire, sets the air fully open and pumps. Step 1 then hands over to Cast, which pours
            // once the metal is molten.
            case "cast":
                // Metal melted, then poured into the moulds carried by itself.
                Screen.Act(StationCommand.Add, "twigs", 1);
                Screen.Act(StationCommand.Add, "charcoal", Math.Min(40, Screen.Carried("charcoal")));
                {
                    var metal = Client.Inventory.FirstOrDefault(e => Client.Items.Contains(e.Item) && Client.Items[e.Item].Kind == ItemKind.Metal);
                    if (metal.Item is not null) Screen.Act(StationCommand.Add, metal.Item, metal.Kg);
                    Screen.Act(StationCommand.Light);
                    Screen.Act(StationCommand.Set, amount: 1);
                    _pumping = true;
                    _castStep = 1;
                    ShowPouring(true);
                    break;
                }
            // Prefers the ore keyed "brassy_ore", otherwise takes the first ore carried. It adds
            // all of it, lights with the air at 0.8, and shows the flue view.
            case "flue":
                Screen.Act(StationCommand.Add, "twigs", 1);
                Screen.Act(StationCommand.Add, "charcoal", Math.Min(30, Screen.Carried("charcoal")));
                {
                    var ore = Client.Inventory.Where(e => Client.Items.Contains(e.Item) && Client.Items[e.Item].Kind == ItemKind.Ore)
                        .OrderBy(e => e.Item == "brassy_ore" ? 0 : 1)
                        .FirstOrDefault();
                    if (ore.Item is not null) Screen.Act(StationCommand.Add, ore.Item, ore.Kg);
                    Screen.Act(StationCommand.Light);
                    Screen.Act(StationCommand.Set, amount: 0.8f);
                    ShowFlue(true);
                    break;
                }
            case "flueview":
                ShowFlue(true);
                break;
            // These steps belong to the flue panel and go to it unchanged.
            case "top":
            case "draw":
            case "dust":
            case "trap":
                _flue.Demo(step);
                break;
            default:
                break;
        }
    }

    /// <summary>Something taken back from the flue goes to the flue's panel.</summary>
    public override void TakeBack(string item)
    {
        // An item key with the "flue:" prefix loses the prefix and goes to the flue panel, so
        // "flue:x" is taken back there as "x".
        if (item.StartsWith("flue:", StringComparison.Ordinal)) { _flue.TakeBack(item["flue:".Length..]); return; }
        base.TakeBack(item);
    }

    /// <summary>
    /// Order of checks: nothing happens without a reading. In the pouring view it pours into the
    /// picked mould. Otherwise an unlit fire is lit, and a lit one with anything in the crucible is
    /// cast into the ingot mould.
    /// </summary>
    public override void MainAction()
    {
        var state = _state;
        if (state is null) return;
        // Pouring: press Pour on the picked mould here, rather than leafing back to the fire to do it.
        if (_pouring) { PourInto(_picked); return; }
        // The fire first, so a fire out and empty of molten metal isn't looked at as a pour to make.
        if (!state.Lit) { Screen.Act(StationCommand.Light); return; }
        if (state.Contents.Any(c => c.Place == StationPlace.Crucible)) Screen.Act(StationCommand.Cast);
    }

    /// <summary>
    /// Refreshes the whole panel from one reading. The crucible and mould list are refreshed only
    /// in the pouring view, but the inside list and the came-out history are kept current in either
    /// view.
    /// </summary>
    public override void Update(StationStateMessage state)
    {
        _state = state;
        // The flue and condenser panel, with the furnace only when it's joined to a system.
        var flue = state.Flue is { Joined: true } ? state.Flue : null;
        _tabs.Visible = flue is not null;
        // If the system is no longer joined while its tab is open, the view goes back to the fire.
        if (flue is null && _onFlue) ShowFlue(false);
        if (flue is not null) _flue.Update(flue, state.TemperatureC);
        _drawing.State = state;
        // "#,0" rounds to whole degrees with thousands separators: 1234.6 reads "1,235".
        _temperature.Text = Invariant($"{state.TemperatureC:#,0}");
        _band.TemperatureC = state.TemperatureC;
        _doing.Text = state.Status;
        // 450 °C is the top of FireColour's darkest band. A fire that's out but still above it is
        // described by its glow, and below it the fire reads as cold and dark.
        _colour.Text = state.Lit || state.TemperatureC > 450 ? FireColour(state.TemperatureC).Word
            : "cold and dark";
        // Minutes and zero-padded seconds: 125 s reads "2:05". A dash shows only when the fire is
        // out and has never burned.
        _litFor.Text = state.Lit || state.LitSeconds > 0
            ? Invariant($"{(int)(state.LitSeconds / 60)}:{(int)(state.LitSeconds % 60):00}") : "—";
        float fuel = state.Contents.Where(c => c.Place == StationPlace.FuelBed).Sum(c => c.Kg);
        // The charge counts the ore bed, the crucible and the charge places together, so molten
        // metal still fills the 50-tonne charge.
        float charge = state.Contents.Where(c => c.Place is StationPlace.OreBed or StationPlace.Crucible or StationPlace.Charge).Sum(c => c.Kg);
        _fuelRoom.Text = MassText.OfWhole(fuel, 1000);
        _chargeRoom.Text = MassText.OfWhole(charge, 50000);
        _light.Disabled = state.Lit;
        // Lit while either the bench reports pumping or the button is held here.
        BenchStyle.Paint(_bellows, state.Pumping || _pumping);
        // While a setting is on its way: wait for the bench to report that setting back, or give up on it.
        if (_airSent is { } sent)
        {
            // The echo counts when it's within 0.006 of the value sent. After more than 1 s
            // without a matching echo, the wait is dropped.
            if (Math.Abs(state.Air - sent) < 0.006 || _airSentAgo > 1) _airSent = null;
        }
        // Don't move the slider out from under whoever is dragging it.
        if (_airPending is null && _airSent is null && !_air.HasFocus())
        {
            // Snaps the reading to the slider's steps of 5: an air of 0.63 gives 12.6, which
            // rounds to 13 and shows as 65.
            _air.SetValueNoSignal(Math.Round(state.Air * 100f / 5f) * 5);
            _airText.Text = AirText(state.Air);
        }
        // Kilograms in the crucible. Anything at or below 0.01 kg counts as nothing to pour, here
        // and in PourNote.
        float carried = state.Contents.Where(c => c.Place == StationPlace.Crucible).Sum(c => c.Kg);
        _pour.Disabled = carried <= 0.01f || state.CastSecondsLeft > 0;
        _mouldNote.Text = state.CastSecondsLeft > 0f
            ? "Full: the last pour is still cooling."
            : carried > 0.01f
                ? Invariant($"{BenchStyle.Kg(carried)} of molten metal ready to pour.")
                : "Takes all the molten metal; comes with the furnace.";
        // Cached by Worked, so repeated readings with the same inputs don't recompute the pour or
        // the carried moulds.
        var (pour, moulds) = Worked(state);
        int carriedMoulds = moulds.Sum(m => m.Count);
        // A rack entry with SecondsLeft above 0 is cooling; at or below 0 it's ready to take out.
        var racked = state.Rack.Where(r => r.SecondsLeft > 0).ToList();
        int cooled = state.Rack.Count(r => r.SecondsLeft <= 0);
        // For example, 3 carried, 1 cooling and 2 cooled read "3 carried. 1 cooling in the rack. 2
        // ready to take out."
        _mouldsNote.Text =
            (carriedMoulds == 0 ? "None carried: a tool bench makes them, of sand and clay or of plaster."
                : Invariant($"{carriedMoulds} carried."))
            + (racked.Count > 0 ? Invariant($" {racked.Count} cooling in the rack.") : "")
            + (cooled > 0 ? Invariant($" {cooled} ready to take out.") : "");
        // Times are rounded up: 12.2 s left reads "about 13 s left". The ingot mould's cooling is
        // reported in place of the rack's.
        _cooling.Text = state.CastSecondsLeft > 0f
            ? Invariant($"Cooling in the ingot mould: about {Math.Ceiling(state.CastSecondsLeft):0} s left.")
            : racked.Count > 0
                ? Invariant($"Cooling in the moulds: about {Math.Ceiling(racked.Max(r => r.SecondsLeft)):0} s left.")
                : "";
        _takeDone.Disabled = !CanTakeOut(state);
        // Again can't start while there's no last run, or while a run or Auto is already going.
        _again.Disabled = state.Again.Length == 0 || state.Running.Length > 0 || state.Auto.Length > 0;
        _againText.Text = state.Again.Length > 0
            ? state.Again + ". A run done again carries on while you walk away."
            : "Again repeats your last run, step by step, by itself. Do a run by hand first: "
              + "put things in, light it, take out what's done.";
        _running.Text = state.Running;
        _stop.Visible = state.Running.Length > 0;
        _auto.Text = state.Auto.Length > 0 ? "Stop Auto" : "Auto";
        // Auto can't be toggled during a run; while Auto is running, the button reads "Stop Auto".
        _auto.Disabled = state.Running.Length > 0;
        _autoText.Text = state.Auto;
        _autoText.Visible = state.Auto.Length > 0;
        ShowInside(state);
        NoteCameOut(state);
        // Only the pouring view's controls are refreshed here; ShowPouring's cleared key forces
        // the mould list to build on the next reading.
        if (_pouring)
        {
            ShowCrucible(state, pour);
            ShowMoulds(state, pour, moulds);
        }
    }

    /// <summary>What's to pour and the moulds carried, worked out once for each reading, each carried
    /// load and each change of the parts' outlines.</summary>
    private ((string, double)? Pour, List<CarriedMould> Carried) Worked(StationStateMessage state)
    {
        // The version changes when the parts' outlines change; it is part of the cache key so the
        // masses moulds take are worked out again.
        int change = OutlineCache.For(Client.Items).Version;
        // The reading and inventory are compared by reference. A new message or a new inventory
        // list recomputes even with the same contents, while a list changed in place keeps the
        // cached result.
        if (_worked is not { } lot || !ReferenceEquals(lot.Item1, state) || !ReferenceEquals(lot.Item2, Client.Inventory) || lot.Item3 != change)
        {
            lot = (state, Client.Inventory, change, PourMetal(state), CarriedMoulds());
            _worked = lot;
        }
        return (lot.Item4, lot.Item5);
    }

    public override void Tick(double delta)
    {
        // Holding the bellows pumps steadily; moving the slider sends one setting once it stops for a moment.
        if (_pumping)
        {
            _pumpEvery -= delta;
            // The first blow goes out on the frame the button is held, because _pumpEvery starts
            // at 0. Each later blow of 0.5 follows 0.3 s after the one before.
            if (_pumpEvery <= 0) { Screen.Act(StationCommand.Blow, amount: 0.5f); _pumpEvery = 0.3; }
        }
        else _pumpEvery = 0;
        // Counts up every frame, so the 1 s limit in Update works even when readings are slow.
        _airSentAgo += delta;
        if (_airPending is { } air)
        {
            _airWait += delta;
            // A quarter second without a slider change counts as let go. The setting is then sent
            // once and remembered as the value Update waits to see echoed.
            if (_airWait > 0.25)
            {
                Screen.Act(StationCommand.Set, amount: (float)air);
                _airPending = null;
                _airSent = air;
                _airSentAgo = 0;
            }
        }
        Cast(delta);
        // Both pictures redraw every frame; the flue panel ticks only while its view is shown.
        _drawing.QueueRedraw();
        _crucible.QueueRedraw();
        if (_onFlue) _flue.Tick();
    }

    private void ShowPouring(bool pouring)
    {
        // Entering the pouring view leaves the flue view first, so the fire's layout is the one
        // hidden behind the pouring view.
        if (pouring) ShowFlue(false);
        _pouring = pouring;
        _main.Visible = !pouring;
        _rightScroll.Visible = !pouring;
        _pourCentre.Visible = pouring;
        _pourRight.Visible = pouring;
        // Forces ShowMoulds to rebuild on the next reading, since the list may be stale after the
        // view was hidden.
        _mouldsShown = "";
    }

    /// <summary>The flue and condenser shown in place of the furnace, or the furnace back.</summary>
    private void ShowFlue(bool on)
    {
        _onFlue = on;
        _fire.Visible = !on;
        _flueView.Visible = on;
        BenchStyle.ChooseTab(_fireTab, !on);
        BenchStyle.ChooseTab(_flueTab, on);
    }

    private Button Tab(string name, bool flue) => BenchStyle.Tab(name, false, () => ShowFlue(flue));

    /// <summary>What's inside: each material with its place and how much. Each row can be carried back:
    /// molten metal is handled by pouring, so the crucible's rows say so instead.</summary>
    private void ShowInside(StationStateMessage state)
    {
        // One entry per content row: item, mass to 0.01 kg and place. A change smaller than 0.005
        // kg doesn't rebuild the list.
        string key = string.Join("|", state.Contents.Select(c => Invariant($"{c.Item}:{c.Kg:0.00}:{c.Place}")));
        if (key == _insideShown) return;
        _insideShown = key;
        // QueueFree removes the old rows at the end of the frame, while the new ones are added at
        // once.
        foreach (var row in _inside.GetChildren()) row.QueueFree();
        if (state.Contents.Count == 0)
        {
            _inside.AddChild(BenchStyle.Label("Empty.", 13, BenchStyle.Faint));
            return;
        }
        // Rows sort by the place enum's order. Only rows outside the crucible and mould places can
        // be carried back.
        foreach (var entry in state.Contents.OrderBy(c => c.Place))
            _inside.AddChild(new InsideRow(Screen, entry, Where(entry.Place), entry.Place != StationPlace.Crucible && entry.Place != StationPlace.Mould));
    }

    /// <summary>The crucible's side of pouring: temperature, how much is molten, what it is and what it
    /// melts at, and what's still solid.</summary>
    private void ShowCrucible(StationStateMessage state, (string Metal, double Kg)? pour)
    {
        _crucible.State = state;
        _potTemperature.Text = Invariant($"{state.TemperatureC:#,0} °C");
        // 0.01 kg or less reads "none", matching the threshold the pour checks use.
        _potMolten.Text = pour is null || pour.Value.Kg <= 0.01 ? "none" : BenchStyle.Kg(pour.Value.Kg);
        string what = pour is { } p ? Look(p.Metal) : "";
        // The melting row appears only when a metal is named and its mix is known; with the row
        // visible, pour is non-null below.
        _potMeltsRow.Visible = pour is not null && Client.Items.MixOf(pour.Value.Metal) is not null;
        if (_potMeltsRow.Visible)
        {
            _potMeltsName.Text = what + " melts at";
            _potMelts.Text = Invariant($"{MetalRules.Of(Client.Items.MixOf(pour!.Value.Metal)).MeltC:#,0} °C");
        }
        // Solid metal is metal still in the charge place; the crucible picture shows it beside the
        // pool.
        _crucible.SolidKg = state.Contents.Where(c => c.Place == StationPlace.Charge && IsMetal(c.Item)).Sum(c => c.Kg);
        // With more than 0.01 kg molten, the caption names the molten metal. With solid metal and
        // no pool it says the metal isn't yet molten, and otherwise "Empty".
        _crucible.Caption = pour is { Kg: > 0.01 }
            ? "Molten " + what.ToLowerInvariant()
            : _crucible.SolidKg > 0.01f && pour is not null ? what + ", not yet molten" : "Empty";
    }

    /// <summary>Each place to pour into: the ingot mould, what's cooling in the rack, and the moulds
    /// carried, each with what it takes right now.</summary>
    private void ShowMoulds(StationStateMessage state, (string Metal, double Kg)? pour, List<CarriedMould> carried)
    {
        // Every condition the rows depend on, so the list is rebuilt only when it would look different.
        var from = _mouldsFrom;
        int change = OutlineCache.For(Client.Items).Version;
        _mouldsFrom = (state, Client.Inventory, change, _picked);
        if (_mouldsShown.Length > 0 && from is { } last
            && ReferenceEquals(last.Item1, state) && ReferenceEquals(last.Item2, Client.Inventory)
            && last.Item3 == change && last.Item4 == _picked) return;
        // A mould picked whose place has gone (poured, taken out, not carried) falls back to the first carried.
        var choices = new HashSet<string>(new[] { IngotMould }.Concat(state.Rack.Select((_, i) => InRack + i))
            .Concat(carried.Select(c => c.Key)));
        if (_picked is null || !choices.Contains(_picked))
            _picked = carried.FirstOrDefault()?.Key ?? IngotMould;
        var (pourNote, canPour) = PourNote(state, _picked, pour);
        // The key covers everything the rows show. Times are rounded up to whole seconds, so while
        // something cools the list rebuilds about once a second rather than every reading.
        string shown = string.Join("|", state.Rack.Select(r =>
            Invariant($"{r.Mould}:{r.Part}:{r.Short}:{Math.Ceiling(r.SecondsLeft):0}")))
            + "#" + string.Join("|", carried.Select(c => $"{c.Key}:{c.Count}")) + "#" + _picked + pourNote + canPour + CanTakeOut(state)
            + Invariant($"#{Math.Ceiling(state.CastSecondsLeft):0}#{pour?.Metal}#{_cameOut.Count}{_cameOut.FirstOrDefault().Part}");
        if (shown == _mouldsShown) return;
        _mouldsShown = shown;
        _pourInto.Disabled = !canPour;
        _pourNote.Text = pourNote;
        _takeOut.Disabled = !CanTakeOut(state);
        foreach (var row in _mouldList.GetChildren().Concat(_cameOutList.GetChildren())) row.QueueFree();

        bool ingotCooling = state.CastSecondsLeft > 0f;
        _mouldList.AddChild(Row(IngotMould, "stone", null, ingotCooling ? ItemIcon.PouredCavity : ItemIcon.EmptyCavity,
            "Ingot mould", "stone, comes with the furnace · takes all the molten metal",
            ingotCooling ? Invariant($"cooling… {Math.Ceiling(state.CastSecondsLeft):0} s") : "ready",
            ingotCooling ? Cooling : Waiting));

        for (int i = 0; i < state.Rack.Count; i++)
        {
            var slot = state.Rack[i];
            // left is the pours remaining after this one. A mould with 3 pours left reads "2 pours
            // left after this"; a single-pour kind reads "used once" whatever its count.
            var mould = Client.Items.MouldOf(slot.Mould);
            string fed = Client.Items.Contains(slot.Part) && Client.Items[slot.Part].MadeOf is { } made ? Look(made).ToLowerInvariant() : "metal";
            int left = mould is not null ? mould.PoursLeft - 1 : 0;
            string paying = mould is null ? ""
                : mould.Kind.Pours == 1 ? " · used once"
                : left <= 0 ? " · its last pour"
                : Invariant($" · {left} {(left == 1 ? "pour" : "pours")} left after this");
            (string status, Color colour) = slot.SecondsLeft > 0f
                ? (Invariant($"cooling… {Math.Ceiling(slot.SecondsLeft):0} s"), Cooling)
                : slot.Short ? ("short: scrap", Scrap) : ("ready to take out", Ready);
            _mouldList.AddChild(Row(InRack + i, mould?.Kind.Key ?? "", mould?.Casts,
                slot.SecondsLeft > 0f ? ItemIcon.PouredCavity : ItemIcon.CooledCavity,
                mould is not null ? $"{mould.Kind.Title}: {mould.What}" : Name(slot.Mould),
                (slot.Short ? Invariant($"{BenchStyle.Kg(slot.Kg)} of {fed}: too little to fill it") : Invariant($"{BenchStyle.Kg(slot.Kg)} of {fed} poured in")) + paying,
                status, colour));
        }

        foreach (var cm in carried)
        {
            (string mouldKey, Mould mould, int count) = cm;
            // With metal to pour, each carried mould shows what it takes of that metal, or that
            // the part is still being measured, or that it can't take that metal. Without metal,
            // it gives the general rule.
            string fed = pour is { } p
                ? Takes(mouldKey, p.Metal, out var measuring) is { } kg ? "takes " + BenchStyle.Kg(kg) + " of " + Look(p.Metal).ToLowerInvariant()
                    : measuring ? "takes what the part weighs (measuring it…)" : "can't take that metal"
                : "takes what the part weighs of molten metal";
            _mouldList.AddChild(Row(mouldKey, mould.Kind.Key, mould.Casts, ItemIcon.EmptyCavity,
                $"{mould.Kind.Title}: {mould.What}" + (count > 1 ? Invariant($" × {count}") : ""),
                fed + (mould.Kind.Pours > 1 ? " · finer detail" : " · used once"),
                Invariant($"{mould.PoursLeft} {(mould.PoursLeft == 1 ? "pour" : "pours")} left"), Waiting));
        }
        if (carried.Count == 0)
            _mouldList.AddChild(BenchStyle.Label(
                "No moulds for parts carried. A tool bench makes them from a part's design, "
                + "of sand and clay or of plaster.", 12, BenchStyle.Faint, false, true));

        // With nothing yet, one placeholder row explains how parts come out, in the muted colour.
        foreach (var (did, gave) in _cameOut.DefaultIfEmpty(("Nothing yet", "pour into a mould, let it cool, then take it out")))
        {
            var row = BenchStyle.Column(0);
            row.AddChild(BenchStyle.Label(did, 12, _cameOut.Count > 0 ? BenchStyle.Bright : BenchStyle.Muted, false, true));
            row.AddChild(BenchStyle.Label(gave, 12, BenchStyle.Faint, false, true));
            _cameOutList.AddChild(row);
        }
    }


    /// <summary>
    /// Both actions pick this choice and clear the key so the highlight moves on the next reading.
    /// The second action also pours into it.
    /// </summary>
    private MouldRow Row(string choice, string kind, string? casts, Color cavity,
        string name, string text, string state, Color stateColour) =>
        new(Client.Items, kind, casts, cavity, name, text, state, stateColour, choice == _picked,
            () => { _picked = choice; _mouldsShown = ""; }, () => { _picked = choice; _mouldsShown = ""; PourInto(choice); });

    /// <summary>Whether pouring into the chosen mould would do anything, and what it'd say if not.</summary>
    private (string Note, bool CanPour) PourNote(StationStateMessage state, string? choice, (string Metal, double Kg)? pour)
    {
        double molten = pour?.Kg ?? 0;
        if (choice == IngotMould)
            return state.CastSecondsLeft > 0f ? ("Full: the last pour is still cooling.", false)
                : molten <= 0.01 ? ("Nothing molten to pour yet.", false)
                : ("Pours all " + BenchStyle.Kg(molten) + " into the ingot mould.", true);
        if (choice is null) return ("Pick a mould to pour into.", false);
        // A rack slot is always already filled, so pouring into it is refused either way. The note
        // says whether to wait for it to cool or to take its part out.
        if (choice.StartsWith(InRack, StringComparison.Ordinal))
        {
            // An index that doesn't parse or is past the end gives no slot, and the note tells the
            // player to take out what's in it.
            var slot = int.TryParse(choice[InRack.Length..], CultureInfo.InvariantCulture, out int i) && i < state.Rack.Count ? state.Rack[i] : (RackEntry?)null;
            return slot is { } s && s.SecondsLeft > 0f ? ("That mould is full: it's cooling.", false)
                : ("That mould is full: take out what's in it.", false);
        }
        var mould = Client.Items.MouldOf(choice);
        if (mould is null) return ("", false);
        if (molten <= 0.01) return ("Nothing molten to pour: melt metal in the crucible first.", false);
        // Four moulds on the rack is the limit checked here before pouring into a carried mould.
        if (state.Rack.Count >= 4) return ("The rack holds 4 moulds: take out what's cooled first.", false);
        double? kg = Takes(choice, pour!.Value.Metal, out bool measuring);
        // No mass means either the part is still being measured or no part of this mould is made
        // of the metal.
        if (kg is not { } part) return (measuring ? "A moment: the part is being measured." : Look(pour!.Value.Metal) + " can't be cast in it: no " + mould.What + " is made of that.", false);
        // The 0.001 kg tolerance keeps molten metal that equals the part's mass from counting as
        // short.
        return molten < part - 0.001
            ? ("Only " + BenchStyle.Kg(molten) + " left: the part would come out short.", true)
            : ($"Pours {BenchStyle.Kg(part)} into the {mould.Kind.Name} for a {mould.What}.", true);
    }

    /// <summary>Pours into the chosen mould, or says why it can't.</summary>
    private void PourInto(string? choice)
    {
        // Works the pour out afresh from the stored reading rather than from the Worked cache.
        var state = _state;
        if (state is null) return;
        var (note, canPour) = PourNote(state, choice, PourMetal(state));
        if (!canPour) { Screen.Say(note); return; }
        // The ingot mould takes a plain Cast; any other mould is named in CastInto.
        if (choice == IngotMould) Screen.Act(StationCommand.Cast);
        else Screen.Act(StationCommand.CastInto, item: choice);
    }

    /// <summary>What's molten to pour now: the molten metal in the crucible, and if nothing is molten yet
    /// the metal that's in or carried, so the notes can say what it is.</summary>
    private (string Metal, double Kg)? PourMetal(StationStateMessage state)
    {
        // Each molten item's mass is split by its mix's percentages: 3 kg of a 60/40 mix gives 1.8
        // kg and 1.2 kg of its two elements. MetalMix.Named names the combined alloy, and the
        // result is its item with the total molten mass.
        var items = Client.Items;
        var molten = state.Contents.Where(c => c.Place == StationPlace.Crucible && items.Contains(c.Item) && items.MixOf(c.Item) is not null).ToList();
        if (molten.Count > 0 && MetalMix.Named(molten.SelectMany(c => items.MixOf(c.Item).Parts
            .Select(p => (p.Element, c.Kg * p.Percent / 100))), 1)
            is (var alloy, _, _))
            return (items.ItemFor(alloy), molten.Sum(c => c.Kg));
        // With nothing molten or nothing named, it falls back to solid metal in the charge, then
        // to the first metal carried. It gives 0 kg so the notes can name the metal without
        // offering a pour.
        if ((state.Contents.FirstOrDefault(c => c.Place == StationPlace.Charge && IsMetal(c.Item)).Item
            ?? Client.Inventory.FirstOrDefault(e => IsMetal(e.Item)).Item) is { } metal)
            return (metal, 0);
        return null;
    }

    /// <summary>The mass of this metal the chosen mould makes the part out of: a number when the metal is
    /// a known one, otherwise null with whether that's being measured now or can't be measured at all.</summary>
    private double? Takes(string mould, string metal, out bool measuring)
    {
        // CastIn finds the part this mould makes from this metal. While that part's Reading flag
        // is set, there's no mass yet and measuring is true.
        measuring = false;
        if (Client.Items.CastIn(mould, metal) is not { } item) return null;
        measuring = Client.Items[item].Reading;
        return measuring ? null : Client.Items[item].UnitKg;
    }

    /// <summary>The moulds carried, one row per mould with how many, those with fewest pours first.</summary>
    private List<CarriedMould> CarriedMoulds() =>
        Client.Inventory
            .Where(e => e.Kg > 0 && IsMould(e.Item))
            .Select(e => (Key: e.Item, Mould: Client.Items.MouldOf(e.Item),
                Count: (int)Math.Floor(e.Kg / Client.Items[e.Item].UnitKg + 0.0001)))
            .Where(e => e.Mould is not null && e.Count > 0)
            .Select(e => new CarriedMould(e.Key, e.Mould!, e.Count))
            .OrderBy(e => e.Mould.Kind.Pours)
            .ThenBy(e => e.Mould.What, StringComparer.Ordinal)
            .ToList();

    /// <summary>One mould you carry, how many, and the mould itself, so all of a kind is one row to pick from.</summary>
    private sealed record CarriedMould(string Key, Mould Mould, int Count);

    /// <summary>Whether something's cast or off the rack that could be taken out, so the button takes it.</summary>
    private static bool CanTakeOut(StationStateMessage state) =>
        state.Rack.Any(r => r.SecondsLeft <= 0) || state.Contents.Any(c => c.Place is StationPlace.Charge or StationPlace.Product);

    /// <summary>When a mould that was on the rack at the last reading is gone, what came out of it for the
    /// list to say afterwards.</summary>
    private void NoteCameOut(StationStateMessage state)
    {
        // The same reading object is compared only once.
        if (ReferenceEquals(state, _rackFrom)) return;
        _rackFrom = state;
        // Another furnace's rack starts a fresh history and is only recorded, with nothing counted
        // as come out.
        if (_rackAt != state.Position) { _rackAt = state.Position; _rackSeen.Clear(); _cameOut.Clear(); _rackSeen.AddRange(state.Rack); return; }
        var left = state.Rack.ToList();
        foreach (var before in _rackSeen)
        {
            // Each earlier entry is matched to one current entry by mould, part, shortness and
            // mass within 0.0001 kg, ignoring the time left, so cooling alone isn't a removal. A
            // matched entry is removed from the list, so two identical entries before and one now
            // count as one come out.
            int gone = left.FindIndex(r => r.Mould == before.Mould && r.Part == before.Part && r.Short == before.Short && Math.Abs(r.Kg - before.Kg) < 0.0001);
            if (gone >= 0) left.RemoveAt(gone); else _cameOut.Insert(0, CameOut(before));
        }
        if (_cameOut.Count > CameOutShown) _cameOut.RemoveRange(CameOutShown, _cameOut.Count - CameOutShown);
        _rackSeen.Clear(); _rackSeen.AddRange(state.Rack);
    }

    private (string Part, string Gave) CameOut(RackEntry slot)
    {
        var items = Client.Items;
        // An unknown part is listed by its key with nothing more to say.
        if (!items.Contains(slot.Part)) return (slot.Part, "");
        ItemType part = items[slot.Part];
        // A short pour is named by its metal and mass, since it's only scrap to melt again.
        if (slot.Short)
            return (part.MadeOf is { } metal ? Invariant($"{Name(metal)}, {BenchStyle.Kg(slot.Kg)}") : Name(slot.Part),
                "a short pour: scrap to melt again");
        // Parts with a cast kind get a note: as drawn when they have no points or edges, otherwise
        // rough by the kind's RoughMm.
        string made = items.CastOf(slot.Part) is { } kind
            ? (MouldChoice.CameOutRough(items, slot.Part) is false
                ? "as drawn, having no points or edges; "
                : Invariant($"rough: points and edges about {kind.RoughMm:0.#} mm coarser than drawn until sharpened; "))
            : "";
        Mould? mould = items.MouldOf(slot.Mould);
        // As in the rack rows, left counts the pours after this one; a single-pour kind is said to
        // have broken.
        int left = mould is not null ? mould.PoursLeft - 1 : 0;
        string paying = mould is null ? ""
            : mould.Kind.Pours == 1 ? "the " + mould.Kind.Name + " broke"
            : left <= 0 ? "the " + mould.Kind.Name + " is used up"
            : Invariant($"the mould has {left} {(left == 1 ? "pour" : "pours")} left");
        return (part.Name, made + paying);
    }

    /// <summary>A demonstration's casting, by itself: once nothing solid is left and there's metal in the
    /// crucible, it's poured into the first mould carried, and a while later into the last one.</summary>
    private void Cast(double delta)
    {
        // Steps 0 and 3 do nothing, so this costs nothing outside a demonstration.
        if (_castStep is 0 or 3) return;
        if (_state is not { } state) return;
        var carried = Worked(state).Carried;
        if (_castStep == 1)
        {
            bool solid = state.Contents.Any(c => c.Place == StationPlace.Charge && IsMetal(c.Item));
            bool molten = state.Contents.Any(c => c.Place == StationPlace.Crucible);
            // The first pour waits until the charge holds no solid metal, the crucible holds
            // something and a mould is carried. It goes into the first carried mould, which by
            // CarriedMoulds' order has the fewest pours.
            if (!solid && molten && carried.Count > 0)
            {
                _picked = carried[0].Key;
                PourInto(_picked);
                // The step moves on even if PourInto only said why it couldn't pour.
                _castStep = 2;
                _castWait = 0;
            }
            return;
        }
        _castWait += delta;
        // 32 s after the first pour, the second goes into the last carried mould, and the casting
        // ends.
        if (_castWait > 32 && carried.Count > 0)
        {
            _picked = carried[^1].Key;
            PourInto(_picked);
            _castStep = 3;
        }
    }

    /// <summary>Something dropped or placed on the furnace: into the bed it belongs in, asking how much;
    /// a mould can't go in the fire.</summary>
    private void DroppedOn(StationPlace place, Vector2 at)
    {
        // A drag takes precedence over a clicked choice. The drag is cleared here so it isn't
        // applied twice.
        string? item = _drawing.Dragged ?? _chosen;
        _drawing.Dragged = null;
        if (item is null) { Screen.Say("Choose something in You carry first, or drag it here."); return; }
        // A mould can't go in the fire; it's picked and the pouring view opens instead.
        if (IsMould(item)) { Screen.Say("A mould goes in the rack, not the fire: pour into it once the metal is molten."); _picked = item; ShowPouring(true); return; }
        // Each bed takes only its own: what burns in the fuel bed, the rest in the charge.
        if (place == StationPlace.FuelBed && !IsFuel(item)) { Screen.Say("The fuel bed takes what burns: charcoal, logs, twigs, coal."); return; }
        // The ore bed refuses fuel. Anything else passes, and the bench places it in the end.
        if (place == StationPlace.OreBed && IsFuel(item)) { Screen.Say("Fuel goes in the fuel bed, under the charge."); return; }
        _chosen = null;
        // The choice is cleared before asking, and the amount picker opens where the item was
        // dropped.
        Screen.AskAmount(item, at, kg => Screen.Act(StationCommand.Add, item, kg));
    }

    // The predicates the panel asks of an item, each by its kind.
    private bool IsFuel(string item) => ItemChemistry.BurnsInAFurnace(Client.Items, item);
    private bool IsMould(string item) => Client.Items.Contains(item) && Client.Items[item].Kind == ItemKind.Mould;
    private bool IsMetal(string item) => Client.Items.Contains(item) && Client.Items[item].Kind == ItemKind.Metal;
    /// <summary>What a metal is called, its look where it has one, for the crucible's notes.</summary>
    private string Look(string metal) => !Client.Items.Contains(metal) ? metal
        : Client.Items[metal].Material?.Look ?? Client.Items[metal].Name;
    private string Name(string item) => Client.Items.Contains(item) ? Client.Items[item].Name : item;

    /// <summary>Whether what's dragged is the crucible's pool.</summary>
    private static bool IsPool(string data) => data == PoolDrag;

    /// <summary>
    /// Places not listed, such as the charge, read "Hearth".
    /// </summary>
    private static string Where(StationPlace place) => place switch
    { StationPlace.FuelBed => "Fuel", StationPlace.OreBed => "Charge", StationPlace.Crucible => "Crucible", StationPlace.Mould => "Mould", StationPlace.Product => "Done", _ => "Hearth" };

    /// <summary>
    /// A vent of 0.15 or less reads as shut. Otherwise the slider's share is shown: an air of 0.65
    /// reads "65% open".
    /// </summary>
    private static string AirText(double air) => Furnace.VentAt(air) <= 0.15 ? "Air: shut" : Invariant($"Air: {air * 100:0}% open");

    /// <summary>How a fire at a temperature looks: its colour, the word for it, and how bright the bed glows.</summary>
    public static (Color Colour, string Word, float Bed) FireColour(double c) => c switch
    {
        < 450 => (new Color("#2a1a14"), "dark", .25f),
        < 700 => (new Color("#6b1d10"), "dull red", .55f),
        < 900 => (new Color("#a3271a"), "cherry red", .7f),
        < 1050 => (new Color("#d4471c"), "orange-red", .8f),
        < 1200 => (new Color("#f07a1e"), "orange", .85f),
        < 1350 => (new Color("#f7b13a"), "yellow-orange", .9f),
        _ => (new Color("#fde08a"), "yellow-white", .95f),
    };
}
