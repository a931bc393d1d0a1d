/*
 * Builds and runs one bench panel that serves three station kinds: a stone mortar, a sluice and a
 * washing table. The constructor lays out different controls for each kind. Update then refreshes
 * labels, buttons and the drawing from each station state message. Drops, double-clicks,
 * carry-menu choices and Enter are checked by Refused and Useful, then sent to the screen as
 * StationCommand actions. Held work runs from Tick, which resends a work command at a fixed
 * interval while the hold button is down or a demo step asks for it. The last state is kept in
 * _state and read by Subtitle, MainAction and Demo, so those do nothing before the first Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// A washing table, a stone mortar or a sluice. The table and the mortar are worked by holding a button over a drawing
/// of the bench; the sluice washes whatever is tipped into it while water touches it. What's ground or caught is taken
/// with the bench's buttons.
/// </summary>
public sealed class WashingArea : BenchArea
{
    /// <summary>
    /// Each repeated work command asks for 0.4 s of work and is resent every 0.25 s, so a steady
    /// hold requests more work time than real time passes.
    /// </summary>
    private const float WorkSeconds = 0.4f;
    private const double WorkEvery = 0.25;
    /// <summary>
    /// Work time asked for by one press from MainAction (Enter or the bench's main button), with no
    /// hold involved.
    /// </summary>
    private const float PressSeconds = 1.0f;

    /// <summary>
    /// Picks the layout, the wording, which fields are built and which work command is sent.
    /// </summary>
    private readonly StationKind _kind;
    private readonly ScrollContainer _rightScroll;
    private readonly VBoxContainer _centre = BenchStyle.Column(10);
    private readonly WashingDrawing _drawing;
    private readonly VBoxContainer _right = BenchStyle.Column(9);
    private readonly VBoxContainer _inside = BenchStyle.Column(2);
    /// <summary>
    /// Not set for the sluice, which has no work button; every use of it checks for null.
    /// </summary>
    private readonly Button _work;
    /// <summary>
    /// Only built for the sluice; Update checks for null before touching it.
    /// </summary>
    private readonly Button _tipIn;
    private readonly Button _take;
    /// <summary>
    /// Built for the mortar and the table but not the sluice, so Update checks for null.
    /// </summary>
    private readonly ProgressBar _bar;
    private readonly Label _dry;
    private readonly Label _hint;
    private readonly Label _inKg;
    private readonly Label _doneKg;
    /// <summary>
    /// The next four labels exist only for the sluice, except _tailings, which the washing table
    /// also builds.
    /// </summary>
    private Label? _through;
    private Label? _riffles;
    private Label? _tailings;
    private Label? _cleaned;
    private readonly Label _doing;
    /// <summary>
    /// Left null for the mortar, which needs no water; _worker is left null for the sluice, which
    /// nobody works.
    /// </summary>
    private Label? _water;
    private Label? _worker;

    /// <summary>
    /// Last state received; null until Update first runs.
    /// </summary>
    private StationStateMessage? _state;
    /// <summary>
    /// Item picked in You carry by clicking it; Useful prefers it, and a drop clears it.
    /// </summary>
    private string? _chosen;
    /// <summary>
    /// True while the hold button is down; ButtonUp clears it, and Tick also clears it when the
    /// button goes or the mouse is released.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Countdown in seconds to the next work command; zero means send on the next Tick.
    /// </summary>
    private double _workEvery;
    /// <summary>
    /// Set by Demo steps so work repeats without a held button.
    /// </summary>
    private bool _demoWorking;
    /// <summary>
    /// Starts as "-" so the first ShowInside rebuilds even when nothing is inside, since an empty
    /// list gives the stamp "".
    /// </summary>
    private string _insideShown = "-";

    public WashingArea(BenchScreen screen, StationKind kind) : base(screen)
    {
        _kind = kind;
        VBoxContainer body = BenchStyle.Column(8);

        body.AddChild(BenchStyle.Heading(kind switch
        {
            StationKind.StoneMortar => "Stone mortar",
            StationKind.Sluice => "Sluice",
            _ => "Washing table"
        }));

        // Only drags whose data starts with "inv|" are taken, and Key keeps what follows the last
        // '|', so "inv|a|b" drops the item "b".
        _drawing = new WashingDrawing(screen.Client, kind)
        {
            Accepts = data => data.StartsWith("inv|", StringComparison.Ordinal),
            Dropped = (data, at) => Dropped(Key(data), at)
        };
        // The mortar drawing keeps its full design size; the other drawings fix only the height,
        // so the width can stretch with the panel.
        _drawing.CustomMinimumSize = kind == StationKind.StoneMortar
            ? WashingDrawing.DesignSize(kind)
            : new Vector2(0, WashingDrawing.DesignSize(kind).Y);

        _dry = BenchStyle.Label("", 12, BenchStyle.Barred, false, true);
        _hint = BenchStyle.Label("", 12, BenchStyle.Faint, false, true);

        switch (kind)
        {
            case StationKind.StoneMortar:
                HBoxContainer work = BenchStyle.Row(14);
                // Clears the vertical fill flags so the bowl drawing keeps its own height beside
                // the actions column.
                _drawing.SizeFlagsVertical = 0;
                work.AddChild(_drawing);
                VBoxContainer actions = BenchStyle.Column(8);
                actions.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                _inKg = ReadingInto(actions, "In the bowl");
                _doneKg = ReadingInto(actions, "Ground");
                // The capacity shown is fixed text, not read from the state.
                ReadingInto(actions, "It holds").Text = "10 kg";
                _bar = BenchStyle.Bar();
                actions.AddChild(_bar);
                _work = HoldButton("Grind (hold)", "Grind what's in the bowl; hold to keep grinding. Enter grinds too.");
                actions.AddChild(_work);
                _take = BenchStyle.Button("Take what's ground", () => Screen.Act(StationCommand.WasherTake), dark: false, fontSize: 13);
                _take.SizeFlagsHorizontal = 0;
                actions.AddChild(_take);
                actions.AddChild(_hint);
                work.AddChild(actions);
                body.AddChild(work);
                break;

            case StationKind.Sluice:
                body.AddChild(_drawing);
                body.AddChild(_dry);
                VBoxContainer readings = BenchStyle.Column(4);
                _inKg = ReadingInto(readings, "In the hopper");
                _through = ReadingInto(readings, "Gone through");
                _riffles = ReadingInto(readings, "Riffles");
                _tailings = ReadingInto(readings, "Tailings heap at its tail");
                _cleaned = ReadingInto(readings, "Cleaned out so far");
                body.AddChild(readings);
                HBoxContainer sluice = BenchStyle.Row(8);
                // The sluice is loaded with one button instead of a hold-to-work button; it washes
                // without being worked.
                _tipIn = BenchStyle.Button("Tip it all in", TipAllIn, fontSize: 13);
                _tipIn.TooltipText = "Tip in all you carry of the grit chosen in You carry (or the first that washes)";
                _take = BenchStyle.Button("Clean it out", () => Screen.Act(StationCommand.WasherTake), dark: false, fontSize: 13);
                _take.TooltipText = "Take out what's caught behind the riffles";
                sluice.AddChild(_tipIn);
                sluice.AddChild(_take);
                body.AddChild(sluice);
                body.AddChild(_hint);
                break;

            default:
                body.AddChild(_drawing);
                body.AddChild(_dry);
                HBoxContainer doing = BenchStyle.Row(8);
                _work = HoldButton("Rock it (hold)", "Rock the table; hold to keep rocking. Enter rocks it too.");
                _take = BenchStyle.Button("Take the heavy grit", () => Screen.Act(StationCommand.WasherTake), dark: false, fontSize: 13);
                doing.AddChild(_work);
                doing.AddChild(_take);
                body.AddChild(doing);
                _bar = BenchStyle.Bar();
                body.AddChild(_bar);
                VBoxContainer readings2 = BenchStyle.Column(4);
                _inKg = ReadingInto(readings2, "In");
                _doneKg = ReadingInto(readings2, "Heavy grit");
                _tailings = ReadingInto(readings2, "Tailings");
                body.AddChild(readings2);
                body.AddChild(_hint);
                break;
        }

        _centre.AddChild(BenchStyle.Slate(body));

        _right.AddChild(BenchStyle.Heading("Readings"));
        _doing = ReadingInto(_right, "Doing");
        // Both the sluice and the table get a Water reading, because Update reports whether water
        // touches or is near them.
        if (kind != StationKind.StoneMortar)
        {
            _water = ReadingInto(_right, "Water");
        }
        if (kind != StationKind.Sluice)
        {
            _worker = ReadingInto(_right, kind == StationKind.StoneMortar ? "Grinding it" : "Rocking it");
        }
        _right.AddChild(BenchStyle.Heading("In it"));
        _right.AddChild(_inside);
        _rightScroll = BenchStyle.Scroll(_right);
    }

    public override Control Centre => _centre;
    public override Control Right => _rightScroll;

    public override string FirstLine => _kind switch
    {
        StationKind.StoneMortar => "Drop ore, broken stone, crystals or crust in the bowl (it holds 10 kg), or double-click "
                                   + "it in You carry, and hold Grind: it's ground to grit, a little at a time. Drag what's "
                                   + "ground back to You carry.",
        StationKind.Sluice => "Tip gravel, sand or crushed ore in at its head: with water touching it, it washes through "
                              + "by itself. What catches behind the riffles comes out with Clean it out; the rest piles up "
                              + "at its tail.",
        _ => "Put crushed ore, gravel or sand on the table (it holds 25 kg) and hold Rock it, with water within two blocks: "
             + "the light grit washes off its foot and heavy grit is left at its head. Take it when it's washed."
    };

    /// <summary>
    /// Empty when there is no state, nobody works the bench, or the worker is this player (see
    /// Mine).
    /// </summary>
    public override string Subtitle
    {
        get
        {
            StationStateMessage? state = _state;
            if (state is null || state.Worker.Length == 0 || Mine(state))
            {
                return "";
            }
            return state.Worker + " is " + (_kind == StationKind.StoneMortar ? "grinding" : "rocking") + " it";
        }
    }

    public override string CarryHint => _kind switch
    {
        StationKind.StoneMortar => "Drag ore, broken stone, crystals or crust onto the bowl. Double-click puts it all in.",
        StationKind.Sluice => "Drag gravel, sand or crushed ore onto the sluice to tip it in. Double-click tips it all in.",
        _ => "Drag crushed ore, gravel or sand onto the table. Double-click puts it all on."
    };

    public override string CarrySignature => _chosen ?? "";

    /// <summary>
    /// The mortar takes items that have a crushed form; the sluice and the table take what
    /// Washing.Washes accepts.
    /// </summary>
    public override bool UsefulHere(string item) =>
        Client.Items.Contains(item) && (_kind == StationKind.StoneMortar
            ? Client.Items.CrushedOf(item) is not null
            : Washing.Washes(Client.Items, item));

    public override bool IsChosen(string item) => item == _chosen;

    /// <summary>
    /// Clicking the chosen item again clears the choice.
    /// </summary>
    public override void CarryClicked(string item) => _chosen = _chosen == item ? null : item;

    /// <summary>
    /// Says the refusal and stops, or sends WasherIn with the whole carried amount of the item.
    /// </summary>
    public override void PutAll(string item)
    {
        string? refused = Refused(item);
        if (refused is not null)
        {
            Screen.Say(refused);
            return;
        }
        Screen.Act(StationCommand.WasherIn, item, Screen.Carried(item));
    }

    public override IReadOnlyList<(string Label, Action Act)> CarryChoices(string item)
    {
        if (!UsefulHere(item))
        {
            return Array.Empty<(string, Action)>();
        }
        // Captured when the menu is built, so the amount prompt opens where the menu was, not
        // where the mouse is when a choice is clicked.
        Vector2 at = Screen.GetViewport().GetMousePosition();
        return _kind == StationKind.Sluice
            ? new (string, Action)[] { ("Tip it all in", () => PutAll(item)), ("Tip some in…", () => AskAndPut(item, at)) }
            : new (string, Action)[] { ("Put it all in", () => PutAll(item)), ("Put some in…", () => AskAndPut(item, at)) };
    }

    /// <summary>Enter and the bench's main button: put what's chosen (or the first that'll do), then work if there's something to work.</summary>
    public override void MainAction()
    {
        // Nothing happens before a state with a washer part has arrived.
        if (_state?.Washer is not { } washer) return;
        // The mortar and the table are loaded only when empty; the sluice always tries to tip
        // something in first.
        if (washer.InKg <= 0f || _kind == StationKind.Sluice)
        {
            if (Useful() is { } inCarry)
            {
                PutAll(inCarry);
                return;
            }
        }
        // A sluice with nothing to tip in is cleaned out instead, since it has no work to start.
        if (_kind == StationKind.Sluice)
        {
            Screen.Act(StationCommand.WasherTake);
            return;
        }
        if (WhyNotWork(washer) is { } why)
        {
            Screen.Say(why);
            return;
        }
        // One press asks for PressSeconds of work, unlike the shorter repeated requests from Tick.
        Screen.Act(WorkCommand, "", PressSeconds);
    }

    /// <summary>
    /// Steps are named by plain strings, and unknown steps are ignored. The three kind-named steps
    /// load the first usable item and start work on the kind that has a work button.
    /// </summary>
    public override void Demo(string step)
    {
        switch (step)
        {
            case "mortar":
            case "sluice":
            case "washing":
                if (Useful() is { } first) PutAll(first);
                _demoWorking = _kind != StationKind.Sluice;
                break;
            case "put":
                if (Useful() is { } item) PutAll(item);
                break;
            case "work":
                _demoWorking = true;
                break;
            case "stop":
                _demoWorking = false;
                break;
            case "clean":
                Screen.Act(StationCommand.WasherTake);
                break;
            case "take":
                // Collects only when the washer reports a non-empty InItem, passing that item.
                if (_state?.Washer is { InItem: { Length: > 0 } } washer) Screen.Act(StationCommand.WasherCollect, washer.InItem);
                break;
        }
    }

    public override void Update(StationStateMessage state)
    {
        // The state is kept even when it has no washer part, so Subtitle and Mine still see its
        // worker.
        _state = state;
        if (state.Washer is not { } washer)
        {
            return;
        }
        _drawing.State = state;

        bool anything = washer.InKg > 0f;
        bool done = washer.DoneKg > 0f;
        // The mortar never shows the no-water warning; the sluice and the table word it for how
        // near the water must be.
        _dry.Text = washer.HasWater || _kind == StationKind.StoneMortar ? "" : _kind switch
        {
            StationKind.Sluice => "No water touches it: it washes only with water against one of its sides.",
            _ => "No water near it: it washes only with water within two blocks of it."
        };
        _dry.Visible = _dry.Text.Length > 0;

        // A zero amount shows as a dash rather than 0 kg.
        _inKg.Text = anything ? BenchStyle.Kg(washer.InKg) : "—";
        if (_doneKg is not null) _doneKg.Text = done ? BenchStyle.Kg(washer.DoneKg) : "—";
        if (_through is not null) _through.Text = washer.ThroughKg > 0f ? BenchStyle.Kg(washer.ThroughKg) : "—";
        if (_riffles is not null) _riffles.Text = RifflesWords(washer);
        if (_tailings is not null) _tailings.Text = washer.TailingsKg > 0f ? BenchStyle.Kg(washer.TailingsKg) : "—";
        if (_cleaned is not null) _cleaned.Text = washer.CleanedOutKg > 0f ? BenchStyle.Kg(washer.CleanedOutKg) : "—";
        if (_bar is not null) _bar.Value = washer.Progress;

        // When work is possible, the tooltip goes back to the default text that HoldButton set.
        if (_work is not null)
        {
            string? why = WhyNotWork(washer);
            _work.Disabled = why is not null;
            _work.TooltipText = why ?? (_kind == StationKind.StoneMortar
                ? "Grind what's in the bowl; hold to keep grinding. Enter grinds too."
                : "Rock the table; hold to keep rocking. Enter rocks it too.");
        }
        if (_tipIn is not null)
        {
            // Disabled when nothing carried would be accepted, matching what TipAllIn would do.
            _tipIn.Disabled = Useful() is null;
        }
        // Take is enabled only once some finished (DoneKg) amount exists.
        _take.Disabled = !done;

        // An empty bench shows how to load it; otherwise someone else at work is named; otherwise
        // the hint is hidden.
        _hint.Text = !anything && !done
            ? _kind switch
            {
                StationKind.StoneMortar => "Drop ore, broken stone, crystals or crust here, or double-click it in You carry.",
                StationKind.Sluice => "Drop gravel, sand or crushed ore on it, or double-click it in You carry.",
                _ => "Drop crushed ore, gravel or sand on the table, or double-click it in You carry."
            }
            : state.Worker.Length > 0 && !Mine(state)
                ? state.Worker + " is " + (_kind == StationKind.StoneMortar ? "grinding" : "rocking") + " it."
                : "";
        _hint.Visible = _hint.Text.Length > 0;

        _doing.Text = state.Status;
        if (_water is not null)
        {
            _water.Text = washer.HasWater ? _kind == StationKind.Sluice ? "touching it" : "near it" : "none";
        }
        if (_worker is not null)
        {
            _worker.Text = state.Worker.Length == 0 ? "nobody" : Mine(state) ? "you" : state.Worker;
        }

        ShowInside(state);
    }

    public override void Tick(double delta)
    {
        // Ends a hold if the button is missing or disabled, or the left mouse button is no longer
        // down, even when no ButtonUp arrived.
        if (_working && (_work is null || _work.Disabled || !Input.IsMouseButtonPressed(MouseButton.Left)))
        {
            _working = false;
        }
        // Example: a fresh hold sets the countdown to 0, so the first command goes out at once. At
        // 0.1 s frames the countdown then runs 0.25, 0.15, 0.05, -0.05, and the next command goes
        // out on the third frame.
        if (_work is { Disabled: false } && (_working || _demoWorking))
        {
            _workEvery -= delta;
            if (_workEvery <= 0)
            {
                Screen.Act(WorkCommand, "", WorkSeconds);
                _workEvery = WorkEvery;
            }
        }
        else
        {
            // Resetting here makes the next hold or demo start send a command immediately.
            _workEvery = 0;
        }
        // The drawing is redrawn every frame, whether or not the state changed.
        _drawing.QueueRedraw();
    }

    private StationCommand WorkCommand => _kind == StationKind.StoneMortar
        ? StationCommand.WasherGrind
        : StationCommand.WasherWork;

    /// <summary>A button you hold to go on with the work; pressing once does nothing by itself.</summary>
    private Button HoldButton(string text, string tip)
    {
        // The click action is empty; holding is tracked only through ButtonDown and ButtonUp.
        Button button = BenchStyle.Button(text, () => { }, fontSize: 13);
        button.TooltipText = tip;
        // Zeroing the countdown makes the first work command go out on the next Tick.
        button.ButtonDown += () => { _working = true; _workEvery = 0; };
        button.ButtonUp += () => { _working = false; };
        return button;
    }

    /// <summary>The reason the work can't be done now, or null when it can.</summary>
    private string? WhyNotWork(WasherState washer)
    {
        if (washer.InKg <= 0f)
        {
            return _kind == StationKind.StoneMortar ? "There's nothing in the bowl to grind." : "There's nothing on it to wash.";
        }
        // Only the washing table needs water to be worked; the mortar never does, and the sluice
        // has no work button.
        if (_kind == StationKind.WashingTable && !washer.HasWater)
        {
            return "There's no water near enough: a washing table needs water within two blocks of it.";
        }
        return null;
    }

    /// <summary>
    /// Example: 0.004 rounds to 0 and is raised to "1% full", so a trace never reads as empty.
    /// 0.996 rounds to "100% full" while still below packed.
    /// </summary>
    private static string RifflesWords(WasherState washer) =>
        washer.RifflesFull >= 1f ? "packed full"
        : washer.RifflesFull <= 0f ? "empty"
        : FormattableString.Invariant($"{Math.Max(1, Math.Round(washer.RifflesFull * 100f))}% full");

    /// <summary>The grit inside, and what's in the bowl / on the table.</summary>
    private void ShowInside(StationStateMessage state)
    {
        // Only the loaded and the finished places are listed; other station contents are left out.
        List<StationEntry> rows = state.Contents.Where(c => c.Place is StationPlace.Washer or StationPlace.WasherDone).ToList();
        // Amounts go into the stamp at three decimals, so changes under a gram don't rebuild the
        // list.
        string stamp = string.Join("|", rows.Select(c => FormattableString.Invariant($"{c.Item}:{c.Kg:0.000}:{c.Place}")));
        if (stamp == _insideShown)
        {
            return;
        }
        _insideShown = stamp;
        // QueueFree removes the old rows at the end of the frame, after the new ones are added.
        foreach (Node child in _inside.GetChildren())
        {
            child.QueueFree();
        }
        if (rows.Count == 0)
        {
            _inside.AddChild(BenchStyle.Label("Nothing yet.", 12, BenchStyle.Faint, false, false));
            return;
        }
        foreach (StationEntry row in rows)
        {
            // Names each row's place for the kind: loaded items sit in the bowl, hopper or table;
            // finished ones are ground, in the riffles or washed.
            string on = (_kind, row.Place) switch
            {
                (StationKind.StoneMortar, StationPlace.Washer) => "Bowl",
                (StationKind.StoneMortar, _) => "Ground",
                (StationKind.Sluice, StationPlace.Washer) => "Hopper",
                (StationKind.Sluice, _) => "Riffles",
                (_, StationPlace.Washer) => "Table",
                _ => "Washed"
            };
            _inside.AddChild(new InsideRow(Screen, row, on, canTake: true));
        }
        // A take-all button is added only when something finished is listed.
        if (rows.Any(r => r.Place == StationPlace.WasherDone))
        {
            Button take = BenchStyle.Button(_kind == StationKind.Sluice ? "Clean it out" : "Take it all", () => Screen.Act(StationCommand.WasherTake), dark: false, fontSize: 13);
            take.SizeFlagsHorizontal = 0;
            _inside.AddChild(take);
        }
    }

    /// <summary>Something was dropped on the bench: say why when it can't go in, otherwise ask how much.</summary>
    private void Dropped(string item, Vector2 at)
    {
        // A drop replaces any choice made in You carry.
        _chosen = null;
        string? refused = Refused(item);
        if (refused is not null)
        {
            Screen.Say(refused);
            return;
        }
        // A drop always asks for an amount, at the drop point, rather than putting everything in.
        AskAndPut(item, at);
    }

    /// <summary>Tips in all of what's chosen (or the first that washes), or says there's nothing that washes.</summary>
    private void TipAllIn()
    {
        if (Useful() is { } item)
        {
            PutAll(item);
        }
        else
        {
            Screen.Say("You carry nothing that washes: gravel, sand or crushed ore.");
        }
    }

    /// <summary>
    /// The amount prompt calls back with the chosen kilograms, which are sent with WasherIn.
    /// </summary>
    private void AskAndPut(string item, Vector2 at) =>
        Screen.AskAmount(item, at, kg => Screen.Act(StationCommand.WasherIn, item, kg));

    /// <summary>What should go in now: the chosen thing when it still carries and washes here, otherwise the first that does.</summary>
    private string? Useful()
    {
        // The chosen item is used only while it is still carried and still accepted here.
        if (_chosen is { } chosen && UsefulHere(chosen) && Screen.Carried(chosen) > 0f)
        {
            return chosen;
        }
        // Otherwise the first accepted item in inventory order is used, or null if none is.
        return Client.Inventory.Select(e => e.Item).FirstOrDefault(UsefulHere);
    }

    /// <summary>Why something can't go onto this bench, or null when it can.</summary>
    private string? Refused(string item)
    {
        if (!Client.Items.Contains(item))
        {
            return "That can't go in.";
        }
        if (_kind == StationKind.StoneMortar)
        {
            // Items with a crushed form can be ground. Items that are neither crushed from
            // something nor washable get the general refusal. Anything else is already grit.
            return Client.Items.CrushedOf(item) is not null
                ? null
                : Client.Items[item].CrushedFrom is null && !Washing.Washes(Client.Items, item)
                    ? "A mortar grinds ore, broken stone, crystals and crust."
                    : "It's grit already.";
        }
        // Sluice and table refusals come from Washing.Refuses, and null means the item is
        // accepted.
        return Washing.Refuses(Client.Items, item);
    }

    /// <summary>
    /// Counts as mine when nobody works the bench, or when the worker's name equals this player's
    /// name, ignoring case.
    /// </summary>
    private bool Mine(StationStateMessage state) =>
        state.Worker.Length == 0 || string.Equals(state.Worker, Client.Name, StringComparison.OrdinalIgnoreCase);

    private static string Key(string data) => data[(data.LastIndexOf('|') + 1)..];

    /// <summary>Adds a reading's row (name, value) to a container and hands back its value label.</summary>
    internal static Label ReadingInto(Container parent, string name)
    {
        (HBoxContainer row, Label value) = BenchStyle.Reading(name);
        // The row goes into the parent, and only the value label is returned so callers can set
        // its text later.
        parent.AddChild(row);
        return value;
    }
}
