/*
 * Drives the client panel for a chemistry bench: it builds the centre drawing, action buttons and
 * air slider, plus a scrolling column of readings, and turns clicks, drags, right-click menus and
 * carried-item choices into station commands passed to Screen.Act. Three pieces of state steer
 * every gesture: _chosen is an item picked from the pack, _selected is a bench part picked as a
 * source, and _looking is the part whose readings are shown. Update receives each
 * StationStateMessage, drops choices the bench no longer backs, and repaints the drawing and
 * readings. Tick debounces the air slider and asks the drawing to redraw.
 */
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Godot;
using Brarato.Net;

namespace Brarato.Client;

/// The chemistry bench: vessels set at its places, a brazier that warms what stands on
/// it, a filter with a place under it, and a balance that weighs a vessel with what's in
/// it.
public sealed class ChemistryArea : BenchArea
{
    /// <summary>
    /// Builds every control once; the order of the AddChild calls sets the top-to-bottom layout of
    /// both columns, and each readonly field marked null! is assigned here.
    /// </summary>
    public ChemistryArea(BenchScreen screen) : base(screen)
    {
        // Accepts lets the drawing take only pack drags ("inv|…") and drags of a bench part
        // ("bench|chem:…"); Dropped relies on both shapes.
        _drawing = new ChemistryDrawing(screen.Client)
        {
            CustomMinimumSize = new Vector2(0, 360),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            Accepts = data => data.StartsWith("inv|", System.StringComparison.Ordinal)
                             || data.StartsWith("bench|chem:", System.StringComparison.Ordinal),
            Dropped = Dropped,
            Clicked = Clicked,
            RightClicked = PartMenu,
            Inviting = Inviting,
        };
        // The drawing is wrapped in a slate, and that wrapper is what fills the centre column.
        var slate = BenchStyle.Slate(_drawing);
        slate.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _centre.AddChild(slate);

        var work = BenchStyle.Row(10);
        var airColumn = BenchStyle.Column(2);
        airColumn.CustomMinimumSize = new Vector2(200, 0);
        _airText = BenchStyle.Label("", 13, BenchStyle.Muted);
        airColumn.AddChild(_airText);
        _air = BenchStyle.Slider(0, 100, 10);
        // A slider move is not sent at once: it is parked in _airPending, and Tick sends it after
        // a quiet spell. Resetting _airWait means a run of quick moves sends only the last value.
        _air.ValueChanged += value =>
        {
            // The slider runs 0–100 in steps of 10, while the command and the state both use a 0–1
            // fraction, so 70 becomes 0.7.
            _airPending = (double)value / 100.0;
            _airWait = 0;
            _airText.Text = AirText((double)value / 100.0);
        };
        airColumn.AddChild(_air);
        work.AddChild(airColumn);
        _stir = BenchStyle.Button("Stir it", Stir, false, 13);
        _stir.TooltipText = "Stirs the vessel shown on the right, or stops stirring it";
        // An empty item with the "filter" place is the form this class always uses to take the
        // filter's catch into the pack.
        _takeFilter = BenchStyle.Button("Take what's in the filter", () =>
            Screen.Act(StationCommand.Take, "", 0, "filter"), false, 13);
        _takeFilter.TooltipText = "Takes what the filter has caught into your pack";
        _empty = BenchStyle.Button("Empty it", EmptyIt, false, 13);
        _empty.TooltipText = "Tips out everything in the vessel shown on the right";
        // Vertical ShrinkCenter keeps the buttons centred beside the taller air column instead of
        // stretching them.
        foreach (var act in new[] { _stir, _takeFilter, _empty })
        {
            act.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            work.AddChild(act);
        }
        _centre.AddChild(work);

        // ——— readings
        _right.AddChild(BenchStyle.Heading("Readings"));
        // Words also adds the label to _right, so these calls fix the order of the readings as
        // well as creating them.
        _vessel = Words(14, BenchStyle.Bright);
        // Only the heat row is kept, because Update hides it while the filter is being looked at.
        _heat = Reading("Heat", out _heatRow);
        _looks = Words(size: 13, colour: BenchStyle.Text);
        _smell = Words(size: 12, colour: BenchStyle.Muted);
        // _takes is a flow container, so the take chips wrap onto new lines inside its 256-pixel
        // minimum width.
        _takes.AddThemeConstantOverride("h_separation", 5);
        _takes.AddThemeConstantOverride("v_separation", 5);
        _takes.CustomMinimumSize = new Vector2(256, 0);
        _right.AddChild(_takes);

        _right.AddChild(BenchStyle.Heading("Balance"));
        // The discard marks rows that are never hidden; only their value labels are updated.
        _weighed = Reading("Last weighed", out _);
        _weighedWhat = Words(12, BenchStyle.Faint);

        _right.AddChild(BenchStyle.Heading("Brazier"));
        _brazierHeat = Reading("Heat", out _);
        _doing = Reading("Doing", out _);
        _fuel = Reading("Fuel on it", out _);
        var fuelRow = BenchStyle.Row(8);
        _light = BenchStyle.Button("Light", () => Screen.Act(StationCommand.Light), true, 13);
        _light.TooltipText = "Lights what's on the brazier: from cold it needs twigs or wood to catch";
        _takeFuel = BenchStyle.Button("Take the fuel off", TakeFuel, false, 13);
        fuelRow.AddChild(_light);
        fuelRow.AddChild(_takeFuel);
        _right.AddChild(fuelRow);
        _hood = Reading("Hood", out _);

        // Assigned after every reading has been added, so the scroll container wraps the finished
        // column.
        _rightScroll = BenchStyle.Scroll(_right, 6);

        // Local helper that makes a wrapping, at least 256-pixel-wide text label in the reading
        // column; it appends to _right as a side effect.
        Label Words(int size, Color colour)
        {
            var words = BenchStyle.Label("", size, colour, false, true);
            words.CustomMinimumSize = new Vector2(256, 0);
            _right.AddChild(words);
            return words;
        }
    }

    public override Control Centre => _centre;
    public override Control Right => _rightScroll;
    public override string FirstLine => "Set a fired clay pot, a pan or a kettle in one of its places and put things " +
        "in it; the brazier warms whatever stands on it. The filter catches what's solid as a vessel is poured " +
        "through it, and the balance weighs a vessel, with what's in it, to the gram.";
    /// <summary>
    /// Shown only when the state carries chemistry data with Hood set; otherwise, and before any
    /// state arrives, it is empty.
    /// </summary>
    public override string Subtitle => _state?.Chemistry is { Hood: true } ? "under a hood" : "";

    public override string CarryHint => "Click something carried, then the vessel it goes in, or drag it there: " +
        "fuel onto the brazier, a pot, a pan or a kettle onto an empty place. Double-click sets a vessel on the bench.";
    /// <summary>
    /// The carried choice doubles as the signature, so it changes whenever a different item is
    /// picked or the pick is cleared.
    /// </summary>
    public override string CarrySignature => _chosen ?? "";

    /// <summary>
    /// An item counts as useful when it is a known item and is a vessel, plain fuel, or something
    /// Vessel.GoesIn accepts.
    /// </summary>
    public override bool UsefulHere(string item) =>
        Client.Items.Contains(item) && (ChemistryBench.IsVessel(Client.Items, item) || IsFuel(item)
            || Brarato.Core.Stations.Vessel.GoesIn(Client.Items[item]));

    public override bool IsChosen(string item) => item == _chosen;

    /// <summary>
    /// Clicking the chosen item again clears it. Any carry click also drops the part selection, so
    /// a carried item and a selected part are never both in play.
    /// </summary>
    public override void CarryClicked(string item)
    {
        _chosen = _chosen == item ? null : item;
        _selected = null;
    }

    /// A vessel → set it on the bench; fuel → all of it onto the brazier; something that
    /// goes in a vessel → into the vessel being looked at.
    public override void PutAll(string item)
    {
        if (!Client.Items.Contains(item))
        {
            return;
        }
        if (ChemistryBench.IsVessel(Client.Items, item))
        {
            // A vessel is put with its UnitKg as the amount, so exactly one vessel goes down; no
            // place is named here.
            Screen.Act(StationCommand.Put, item, (float)Client.Items[item].UnitKg);
            return;
        }
        if (IsFuel(item))
        {
            // Fuel goes to the "heat" place with the full carried amount.
            Screen.Act(StationCommand.Put, item, Screen.Carried(item), "heat");
            return;
        }
        if (!Brarato.Core.Stations.Vessel.GoesIn(Client.Items[item]))
        {
            Screen.Say("That doesn't go in a vessel.");
            return;
        }
        // Only the vessel being looked at is a target, and only while the bench still holds a
        // vessel at that place.
        var place = _looking;
        if (place != null && Bench?.At(place) != null)
        {
            Screen.Act(StationCommand.Put, item, 0, place);
            return;
        }
        Screen.Say("Click the vessel it goes in first, or drag it there.");
    }

    /// <summary>
    /// Builds the carry menu for an item. An unknown item, or no chemistry state, gives an empty
    /// list.
    /// </summary>
    public override IReadOnlyList<(string Label, System.Action Act)> CarryChoices(string item)
    {
        if (!Client.Items.Contains(item) || Bench is not { } bench)
        {
            return System.Array.Empty<(string, System.Action)>();
        }
        // The mouse position is taken when the menu is built, so an amount prompt opened later
        // from a choice appears where the menu was opened.
        var at = Screen.GetViewport().GetMousePosition();
        if (ChemistryBench.IsVessel(Client.Items, item))
        {
            return [("Set it on the bench", () => PutAll(item))];
        }
        if (IsFuel(item))
        {
            return
            [
                ("Put it all on the brazier", () => PutAll(item)),
                ("Put some on the brazier…", () => Screen.AskAmount(item, at,
                    kg => Screen.Act(StationCommand.Put, item, kg, "heat"))),
            ];
        }
        if (Brarato.Core.Stations.Vessel.GoesIn(Client.Items[item]))
        {
            var choices = new List<(string Label, System.Action Run)>();
            // Offers one "put some into…" choice for each vessel on the bench, each closing over
            // its own place.
            foreach (var vessel in bench.Vessels)
            {
                var place = vessel.Place;
                choices.Add(($"Put some into the {_drawing.ShortName(vessel.Item)} {ChemistryBench.PlaceWords(place)}…",
                    () => PutChosen(item, place, at)));
            }
            return choices;
        }
        return System.Array.Empty<(string, System.Action)>();
    }

    /// <summary>
    /// Handles items dragged back to the pack: a "chem:" id is a bench part, a fuel id present at
    /// the Heat place is taken off the brazier, and anything else goes to the base class.
    /// </summary>
    public override void TakeBack(string item)
    {
        if (item.StartsWith("chem:", System.StringComparison.Ordinal))
        {
            // Strips the prefix, so "chem:a" takes from place "a".
            TakeFrom(item["chem:".Length..]);
        }
        else if (_state is { } state
                 && state.Contents.Any(c => c.Item == item && c.Place == StationPlace.Heat))
        {
            Screen.Act(StationCommand.Take, item, 0, "heat");
        }
        else
        {
            base.TakeBack(item);
        }
    }

    /// <summary>
    /// Lights the brazier only when it is unlit and carries fuel; in every other case, lit or with
    /// no fuel, it stirs the vessel being looked at.
    /// </summary>
    public override void MainAction()
    {
        if (_state is not { } state || state.Chemistry is not { } bench)
        {
            return;
        }
        if (!state.Lit && bench.FuelKg > 0)
        {
            Screen.Act(StationCommand.Light);
        }
        else
        {
            Stir();
        }
    }

    /// `air=` (the brazier's air, in percent), `chemistry` (vessels set up, the brazier
    /// fuelled and lit, the mixture on it and stirred), `assay` (the mixture filtered and
    /// the liquid heated with a reagent), `light` (the brazier), `stir`, `weigh` (the
    /// vessel looked at), `empty` (the vessel looked at), `filter` (the vessel looked at,
    /// through the filter), `take` (what the filter caught), `grams` (asks how much of the
    /// first carried thing that goes in a vessel), `pour` (from the vessel looked at into
    /// another).
    public override void Demo(string step)
    {
        // Every step needs chemistry state, so none of them runs without it.
        if (Bench is not { } bench)
        {
            return;
        }
        // "air=" takes a percent parsed with the invariant culture, so "40" sends 0.4. A value
        // that does not parse falls through to the switch and matches no case.
        if (step.StartsWith("air=", System.StringComparison.Ordinal)
            && float.TryParse(step["air=".Length..], System.Globalization.CultureInfo.InvariantCulture,
                out var shut))
        {
            Screen.Act(StationCommand.Air, "", shut / 100);
            return;
        }
        // The centre of the drawing serves as the screen point for the amount and pour prompts,
        // because a demo step has no mouse position to use.
        var near = _drawing.GetGlobalRect().GetCenter();
        switch (step)
        {
            case "chemistry":
                DemoSetUp();
                break;
            case "assay":
                DemoAssay(bench);
                break;
            case "light":
                Screen.Act(StationCommand.Light);
                break;
            case "stir":
                Stir();
                break;
            case "weigh":
                if (_looking is { } weighed)
                {
                    Weigh(weighed);
                }
                break;
            case "empty":
                EmptyIt();
                break;
            case "filter":
                if (_looking is { } filtered)
                {
                    FilterFrom(filtered);
                }
                break;
            case "take":
                Screen.Act(StationCommand.Take, "", 0, "filter");
                break;
            case "grams":
            {
                // Picks the first carried item that is known and goes in a vessel; with none, the
                // step does nothing.
                if (Client.Inventory.Select(e => e.Item).FirstOrDefault(i =>
                        Client.Items.Contains(i) && Vessel.GoesIn(Client.Items[i])) is { } grams)
                {
                    Screen.AskAmount(grams, near, kg => PutInto(grams, kg));
                }
                break;
            }
            case "pour":
                // Pours from the vessel being looked at into the first other vessel on the bench,
                // and only when such a vessel exists.
                if (_looking is { } over && bench.Vessels.FirstOrDefault(v => v.Place != over) is { } to)
                {
                    PourPicker(over, to.Place, near);
                }
                break;
        }
    }

    /// <summary>
    /// Stores the state first so the getters and helpers that read _state see this message. A
    /// message with no chemistry data updates nothing else.
    /// </summary>
    public override void Update(StationStateMessage state)
    {
        _state = state;
        if (state.Chemistry is not { } bench)
        {
            return;
        }
        // A selected part the bench no longer has.
        if (_selected is { } selected && !Present(bench, selected))
        {
            _selected = null;
        }
        // Once the pack no longer holds the chosen item, the choice is cleared, so hints and drop
        // highlights stop pointing at it.
        if (_chosen is { } chosen && Screen.Carried(chosen) <= 0)
        {
            _chosen = null;
        }
        // The drawing gets the selection and the hint again on every update, so it stays in step
        // with clicks made since the last message.
        _drawing.Chemistry = bench;
        _drawing.BrazierC = state.TemperatureC;
        _drawing.Lit = state.Lit;
        _drawing.FuelKg = bench.FuelKg;
        _drawing.Selected = _selected;
        _drawing.Looking = _looking;
        _drawing.Hint = Hint(bench);

        // A sent air value is considered answered once the state is within 0.006 of it, or after
        // more than a second has passed. Until then the slider is not overwritten, so it does not
        // jump back to the old value.
        if (_airSent is { } asked && (System.Math.Abs(state.Air - asked) < 0.006 || _airSentAgo > 1))
        {
            _airSent = null;
        }
        // The slider follows the state only when no change is queued or awaiting an answer and the
        // player is not on it. It snaps to tens, so Air 0.47 gives Round(4.7)·10 = 50.
        if (_airPending is null && _airSent is null && !_air.HasFocus())
        {
            _air.SetValueNoSignal(System.Math.Round(state.Air * 10) * 10);
            _airText.Text = AirText(state.Air);
        }

        var shown = Shown(bench);
        var onFilter = _looking == "filter";
        _stir.Text = shown != null && shown.Stirred ? "Stop stirring" : "Stir it";
        // Stirring is refused while the filter is shown, matching Stir, which skips the filter.
        _stir.Disabled = shown == null || onFilter;
        _takeFilter.Disabled = bench.Filter == null;
        // Emptying stays disabled once the contents are at or below Trace, half a gram.
        _empty.Disabled = shown == null || shown.LiquidKg + shown.SolidKg <= Trace;

        // ——— readings
        if (shown == null || _looking == null)
        {
            _vessel.Text = "No vessel chosen.";
            _vessel.AddThemeColorOverride("font_color", BenchStyle.Muted);
            _heatRow.Visible = _looks.Visible = _smell.Visible = false;
        }
        else
        {
            // The filter has no place words, so it gets its own title.
            _vessel.Text = onFilter ? "The filter" : $"{_drawing.NameOf(shown.Item)} {ChemistryBench.PlaceWords(_looking)}";
            _vessel.AddThemeColorOverride("font_color", BenchStyle.Bright);
            _heatRow.Visible = !onFilter;
            _heat.Text = System.FormattableString.Invariant($"{shown.TemperatureC:0} °C");
            _looks.Text = shown.Looks;
            _smell.Text = shown.Smell;
            _looks.Visible = true;
            // The smell line is hidden when it is empty, so there is no blank gap.
            _smell.Visible = shown.Smell.Length > 0;
        }
        ShowTakes(bench, shown);
        // An empty WeighedPlace means nothing has been weighed, and the reading shows a dash. A
        // weighed place whose vessel has since gone keeps the weight but drops the description.
        var weighed = bench.WeighedPlace.Length > 0 ? bench.At(bench.WeighedPlace) : null;
        _weighed.Text = bench.WeighedPlace.Length > 0
            ? System.FormattableString.Invariant($"{bench.WeighedKg:0.000} kg")
            : "—";
        _weighedWhat.Text = weighed == null
            ? ""
            : $"{_drawing.NameOf(weighed.Item)} {ChemistryBench.PlaceWords(bench.WeighedPlace)}, with what's in it";
        _weighedWhat.Visible = _weighedWhat.Text.Length > 0;
        _brazierHeat.Text = System.FormattableString.Invariant($"{state.TemperatureC:#,0} °C");
        _doing.Text = state.Status;
        _fuel.Text = bench.FuelKg > 0 ? BenchStyle.Kg(bench.FuelKg) : "none";
        // Light is offered only when the brazier is unlit and has fuel, the same test MainAction
        // uses.
        _light.Disabled = state.Lit || bench.FuelKg <= 0;
        _takeFuel.Disabled = bench.FuelKg <= 0;
        _hood.Text = bench.Hood ? "over it" : "none";
    }

    /// <summary>
    /// _airSentAgo counts up without stopping, and Update compares it with one second to give up
    /// waiting for the state to show a sent air value.
    /// </summary>
    public override void Tick(double delta)
    {
        _airSentAgo += delta;
        if (_airPending is { } pending)
        {
            _airWait += delta;
            // 0.25 s after the last slider move, the pending value is sent once, then held in
            // _airSent until Update sees it reflected.
            if (_airWait > 0.25)
            {
                Screen.Act(StationCommand.Air, "", (float)pending);
                _airPending = null;
                _airSent = pending;
                _airSentAgo = 0;
            }
        }
        // Redraws every frame whether or not state changed.
        _drawing.QueueRedraw();
    }

    /// MARK: —— internals

    private ChemistryState? Bench => _state?.Chemistry;

    /// <summary>
    /// Only fuel items without Chains count as fuel here.
    /// </summary>
    private bool IsFuel(string item) =>
        Client.Items.Contains(item) && Client.Items[item] is { Kind: ItemKind.Fuel, Chains: null };

    /// <summary>
    /// Anything at or below 0.004 shows as shut, since it would print as 0% open.
    /// </summary>
    private static string AirText(double air) =>
        air <= 0.004 ? "Brazier air: shut" : System.FormattableString.Invariant($"Brazier air: {air * 100:0}% open");

    /// <summary>
    /// The filter part exists only while it holds something; any other part exists while a vessel
    /// stands there.
    /// </summary>
    private static bool Present(ChemistryState bench, string part) =>
        part == "filter" ? bench.Filter != null : bench.At(part) != null;

    /// <summary>
    /// Returns the filter's contents, the vessel at the looked-at place, or null when nothing is
    /// looked at.
    /// </summary>
    private ChemistryVessel? Shown(ChemistryState bench) =>
        _looking == "filter" ? bench.Filter : (_looking is { } at ? bench.At(at) : null);

    /// What the panel is supposed to prompt next.
    private string Hint(ChemistryState bench)
    {
        // A carried choice wins over a selected part, matching the order that Clicked and Inviting
        // use.
        if (_chosen is { } chosen && Client.Items.Contains(chosen))
        {
            return ChemistryBench.IsVessel(Client.Items, chosen)
                ? "Now click an empty place to set it there."
                : IsFuel(chosen)
                    ? "Now click the brazier to put it on."
                    : "Now click the vessel to put it in.";
        }
        if (_selected == "filter")
        {
            return "Now click a vessel to scrape what's in the filter into it.";
        }
        // With nothing chosen or selected and no vessels, the hint is empty.
        return _selected != null
            ? "Now click another vessel, the filter, the balance or an empty place (or this one again to let it go)."
            : bench.Vessels.Count > 0
                ? "Click a vessel, then another to pour, the filter to filter, the balance to weigh, or an empty place to move it."
                : "";
    }

    /// Whether a part can take a drop right now.
    private bool Inviting(string part)
    {
        // Highlights drop targets from the current choice: a vessel wants an empty place, fuel
        // wants "heat", and anything else wants an occupied place. A selected filter catch wants a
        // vessel.
        if (Bench is not { } bench)
        {
            return false;
        }
        if (_chosen is { } chosen && Client.Items.Contains(chosen))
        {
            return ChemistryBench.IsVessel(Client.Items, chosen)
                ? ChemistryBench.IsPlace(part) && bench.At(part) == null
                : IsFuel(chosen)
                    ? part == "heat"
                    : bench.At(part) != null;
        }
        if (_selected == "filter")
        {
            return bench.At(part) != null;
        }
        // With a part selected, any other part invites, except that the filter does so only when
        // there is a vessel under it and the selection is not that vessel itself.
        return _selected is { } selected && part != selected
               && (part != "filter" || selected != "under" && bench.At("under") != null);
    }

    /// <summary>
    /// Routes a click on the drawing. An empty part name is a click on bare space and clears the
    /// selection; a carried choice takes priority over the routing below.
    /// </summary>
    private void Clicked(string part)
    {
        if (Bench is not { } bench)
        {
            return;
        }
        var near = Screen.GetViewport().GetMousePosition();
        if (part.Length == 0)
        {
            _selected = null;
            return;
        }
        if (_chosen is { } chosen)
        {
            PutChosen(chosen, part, near);
            return;
        }
        switch (part)
        {
            case "balance":
                // The filter cannot be weighed, so a filter selection falls to the prompt.
                if (_selected is { } weighed && weighed != "filter")
                {
                    Weigh(weighed);
                }
                else
                {
                    Screen.Say("Click a vessel first, then the balance, to weigh it.");
                }
                break;
            // Filtering from a selected vessel is matched before the plain "filter" case, and case
            // order makes that choice.
            case "filter" when _selected is { } from && from != "filter":
                FilterFrom(from);
                break;
            case "filter":
                if (_selected == "filter")
                {
                    _selected = null;
                }
                else if (bench.Filter != null)
                {
                    // Selecting the filter also shows its readings and take chips.
                    _selected = _looking = "filter";
                }
                break;
            default:
                // Under default, a click on the selected part lets it go. With the filter selected
                // the click scrapes into that part; with a vessel selected it pours into an
                // occupied part or moves to an empty one; with nothing selected it selects an
                // occupied place.
                if (_selected == part)
                {
                    _selected = null;
                }
                else if (_selected == "filter")
                {
                    Scrape(part);
                }
                else if (_selected is { } from2)
                {
                    if (bench.At(part) != null)
                    {
                        PourPicker(from2, part, near);
                    }
                    else
                    {
                        Move(from2, part);
                    }
                }
                else if (bench.At(part) != null)
                {
                    _selected = _looking = part;
                }
                break;
        }
    }

    /// A carried item or a part carrying one, dropped on a part.
    private void Dropped(string data, string part, Vector2 at)
    {
        // Takes everything after the last '|': "inv|salt" gives "salt", and "bench|chem:a" gives
        // "chem:a".
        var what = data[(data.LastIndexOf('|') + 1)..];
        // A drop on bare space, or with no chemistry state, is ignored.
        if (part.Length == 0 || Bench is not { } bench)
        {
            return;
        }
        if (data.StartsWith("inv|", System.StringComparison.Ordinal))
        {
            PutChosen(what, part, at);
            return;
        }
        // Any drag that did not start with "inv|" passed Accepts as a bench part, so the "chem:"
        // prefix is cut off to get the source place.
        var from = what["chem:".Length..];
        // Dropping a part on itself does nothing.
        if (from == part)
        {
            return;
        }
        if (from == "filter")
        {
            // What's in the filter only goes into a vessel at one of the places.
            if (ChemistryBench.IsPlace(part))
            {
                Scrape(part);
            }
            return;
        }
        // The target decides what happens: the filter filters, the balance weighs, an occupied
        // place gets a pour prompt, and any other part is a move.
        if (part == "filter")
        {
            FilterFrom(from);
        }
        else if (part == "balance")
        {
            Weigh(from);
        }
        else if (bench.At(part) != null)
        {
            PourPicker(from, part, at);
        }
        else
        {
            Move(from, part);
        }
    }

    /// Right-click: the vessel's things to do; what's in the filter taken, scraped or
    /// emptied; the chosen vessel weighed on the balance; or a carried vessel set on an
    /// empty place.
    private void PartMenu(string part)
    {
        if (Bench is not { } bench)
        {
            return;
        }
        var choices = new List<(string, System.Action)>();
        // Opening a menu on the filter or a vessel also points the readings at it. The balance and
        // empty places leave _looking as it was.
        if (part == "filter")
        {
            if (bench.Filter != null)
            {
                _looking = "filter";
                choices.Add(("Take it into your pack", () => Screen.Act(StationCommand.Take, "", 0, "filter")));
                // "vessel" as the item is the form used for scraping the catch into an empty
                // vessel, without naming one.
                choices.Add(("Scrape it into an empty vessel", () =>
                    Screen.Act(StationCommand.Take, "vessel", 0, "filter")));
                choices.Add(("Empty it", () => Screen.Act(StationCommand.Empty, "filter")));
            }
        }
        else if (part == "balance")
        {
            if (_selected is { } chosen && chosen != "filter")
            {
                choices.Add(("Weigh what's chosen", () => Weigh(chosen)));
            }
        }
        else if (bench.At(part) is { } vessel)
        {
            _looking = part;
            choices.Add((vessel.Stirred ? "Stop stirring it" : "Stir it",
                () => Screen.Act(StationCommand.Stir, part, vessel.Stirred ? 0 : 1)));
            choices.Add(("Weigh it", () => Weigh(part)));
            // Each choice appears only when it makes sense: filtering needs a vessel under the
            // filter other than this one, and moving needs the target place empty.
            if (part != "under" && bench.At("under") != null)
            {
                choices.Add(("Pour it through the filter", () => FilterFrom(part)));
            }
            if (part != "heat" && bench.At("heat") == null)
            {
                choices.Add(("Set it on the brazier", () => Move(part, "heat")));
            }
            if (part != "under" && bench.At("under") == null)
            {
                choices.Add(("Set it under the filter", () => Move(part, "under")));
            }
            // What can be taken off it now.
            choices.AddRange(Takes(part, vessel)
                .Where(take => take.Why == null).Select(take => (take.Label, take.Run)));
            if (vessel.LiquidKg + vessel.SolidKg > Trace)
            {
                choices.Add(("Empty it", () => Screen.Act(StationCommand.Empty, part)));
            }
        }
        else
        {
            // On an empty place, offers each carried vessel the pack holds at least one of, set
            // there by its unit weight.
            foreach (var entry in Client.Inventory.Where(e =>
                         e.Count > 0 && ChemistryBench.IsVessel(Client.Items, e.Item)))
            {
                var item = entry.Item;
                choices.Add(("Set a " + _drawing.NameOf(item).ToLowerInvariant() + " here",
                    () => Screen.Act(StationCommand.Put, item, (float)Client.Items[item].UnitKg, part)));
            }
        }
        // An empty menu is not opened.
        if (choices.Count > 0)
        {
            Screen.Menu(choices);
        }
    }

    /// Puts a carried vessel, fuel, or something that goes in a vessel at a part.
    private void PutChosen(string item, string part, Vector2 at)
    {
        // The carried choice is cleared first, so it is used up even when the put is refused
        // below.
        _chosen = null;
        if (Bench is not { } bench || !Client.Items.Contains(item))
        {
            return;
        }
        // Only bench places take a carried item; the filter and the balance each get a message
        // saying what to do instead.
        if (!ChemistryBench.IsPlace(part))
        {
            Screen.Say(part == "filter"
                ? "Things go into a vessel: pour a vessel through the filter."
                : "Set a vessel on the bench, then weigh it.");
        }
        else if (ChemistryBench.IsVessel(Client.Items, item))
        {
            if (bench.At(part) != null)
            {
                Screen.Say("There's a vessel there already.");
            }
            else
            {
                Screen.Act(StationCommand.Put, item, (float)Client.Items[item].UnitKg, part);
                _looking = part;
            }
        }
        else if (IsFuel(item))
        {
            if (part != "heat")
            {
                Screen.Say("Fuel goes on the brazier.");
            }
            else
            {
                // Fuel and vessel contents ask for an amount; only a vessel is put whole, by its
                // unit weight.
                Screen.AskAmount(item, at, kg => Screen.Act(StationCommand.Put, item, kg, "heat"));
            }
        }
        else if (!Brarato.Core.Stations.Vessel.GoesIn(Client.Items[item]))
        {
            Screen.Say("That doesn't go in a vessel.");
        }
        else if (bench.At(part) == null)
        {
            Screen.Say("Put a vessel there first.");
        }
        else
        {
            _looking = part;
            Screen.AskAmount(item, at, kg => Screen.Act(StationCommand.Put, item, kg, part));
        }
    }

    /// Asks whether to pour the liquid only or everything from one vessel into another.
    private void PourPicker(string from, string to, Vector2 at)
    {
        // Both places must still hold vessels; if either is gone the prompt is skipped.
        if (Bench is not { } bench || bench.At(from) is not { } source || bench.At(to) is not { } target)
        {
            return;
        }
        var label = $"Pour from the {_drawing.ShortName(source.Item)} {ChemistryBench.PlaceWords(from)}" +
                    $" into the {_drawing.ShortName(target.Item)} {ChemistryBench.PlaceWords(to)}:";
        Screen.Choose(label, [("The liquid only", () => Pour(from, to, true)), ("Everything", () => Pour(from, to, false))], at);
    }

    private void Pour(string from, string to, bool liquidOnly)
    {
        // Liquid only goes as Drain, everything as Pour, and the readings move to the target
        // vessel.
        Screen.Act(liquidOnly ? StationCommand.Drain : StationCommand.Pour, from, 0, to);
        _selected = null;
        _looking = to;
    }

    private void Move(string from, string to)
    {
        Screen.Act(StationCommand.Move, from, 0, to);
        _selected = null;
        _looking = to;
    }

    /// Pours a vessel through the filter, then looks at the vessel under it, if any.
    private void FilterFrom(string from)
    {
        Screen.Act(StationCommand.Filter, from);
        _selected = null;
        // Readings move to the vessel under the filter when one is there now; otherwise they stay
        // where they were.
        _looking = Bench?.At("under") != null ? "under" : _looking;
    }

    private void Weigh(string place)
    {
        Screen.Act(StationCommand.Weigh, place);
        _selected = null;
        _looking = place;
    }

    /// Off the filter paper into a vessel.
    private void Scrape(string into)
    {
        // The place given as the item tells where the filter's catch goes.
        Screen.Act(StationCommand.Take, into, 0, "filter");
        _selected = null;
        _looking = into;
    }

    private void Stir()
    {
        if (_looking is { } at && at != "filter" && Bench?.At(at) is { } vessel)
        {
            // Sends 0 to stop a vessel that is stirring and 1 to start one that is not, so the
            // button toggles.
            Screen.Act(StationCommand.Stir, at, vessel.Stirred ? 0 : 1);
        }
    }

    private void EmptyIt()
    {
        // Sends the looked-at part as it is, the filter included.
        if (_looking is { } at)
        {
            Screen.Act(StationCommand.Empty, at);
        }
    }

    /// The way a demo puts `item` into the chosen vessel.
    private void PutInto(string item, float kg)
    {
        if (_looking is { } at && Bench?.At(at) != null)
        {
            Screen.Act(StationCommand.Put, item, kg, at);
        }
    }

    /// Takes everything on the brazier back off.
    private void TakeFuel()
    {
        // Sends one Take for each entry at the Heat place; with no state, nothing is sent.
        foreach (var entry in _state?.Contents.Where(c => c.Place == StationPlace.Heat)
                              ?? System.Array.Empty<StationEntry>())
        {
            Screen.Act(StationCommand.Take, entry.Item, 0, "heat");
        }
    }

    /// Takes from a part: what the filter caught, or from a vessel the one way open, a
    /// menu of them when there are several, or why not when there are none.
    private void TakeFrom(string place)
    {
        if (place == "filter")
        {
            Screen.Act(StationCommand.Take, "", 0, "filter");
            return;
        }
        if (Bench?.At(place) is not { } vessel)
        {
            return;
        }
        var takes = Takes(place, vessel);
        var open = takes.Where(take => take.Why == null).ToList();
        // A single open take runs straight away, several open takes become a menu, and with none
        // the first blocked reason is shown.
        if (open.Count == 1)
        {
            open[0].Run();
        }
        else if (open.Count > 1)
        {
            Screen.Menu(open.Select(take => (take.Label, take.Run)).ToList());
        }
        else
        {
            // An empty list gives a default tuple whose Why is null, which falls back to the
            // generic message.
            Screen.Say(takes.FirstOrDefault().Why ?? "There's nothing to take.");
        }
    }

    /// What can be taken off a vessel: the liquid, what's at the bottom, the lumps, or the
    /// vessel itself once it's empty. An entry with a "Why" can't be taken now and gives
    /// that reason instead.
    private List<(string Label, string? Why, System.Action Run)> Takes(
        string place, ChemistryVessel vessel)
    {
        // Each entry's Why is null when the take can be done now; otherwise it holds the message a
        // click on it shows.
        var items = Client.Items;
        var takes = new List<(string, string?, System.Action)>();
        if (vessel.LiquidKg > Trace)
        {
            // The liquid needs a carried item with Vessel data to go into. A mixed liquid is
            // blocked before that check is made.
            var carrier = Client.Inventory.Any(e =>
                e.Count > 0 && items.Contains(e.Item) && items[e.Item].Vessel != null);
            takes.Add(("Take the liquid", vessel.CanTakeLiquid ? carrier ? null : NoVessel : Mixed,
                () => Screen.Act(StationCommand.Take, "liquid", 0, place)));
        }
        // Lumps are counted apart from loose solids: SolidKg 0.3 with lumps of 0.1 and 0.15 leaves
        // 0.05 at the bottom, above Trace.
        if (vessel.SolidKg - vessel.Lumps.Sum(l => l.Kg) > Trace)
        {
            takes.Add(("Take what's at the bottom",
                vessel.LiquidKg > 0.005 ? "It's wet: pour the liquid off, or boil it dry, first." : null,
                () => Screen.Act(StationCommand.Take, "solids", 0, place)));
        }
        if (vessel.Lumps.Count > 0)
        {
            takes.Add(("Lift out the lumps", null, () => Screen.Act(StationCommand.Take, "lumps", 0, place)));
        }
        // The vessel itself can be taken only once everything in it is at or below Trace.
        if (vessel.LiquidKg + vessel.SolidKg <= Trace)
        {
            takes.Add(("Take it off the bench", null,
                () => Screen.Act(StationCommand.Take, "vessel", 0, place)));
        }
        return takes;
    }

    private const string NoVessel = "You need something to carry it in: a pot, a pan or a kettle.";
    private const string Mixed = "More than one thing is dissolved in it: it can't be carried off as it is.";
    /// <summary>
    /// Half a gram: amounts at or below it count as nothing throughout this class.
    /// </summary>
    private const float Trace = 0.0005f;

    /// The named ways to take a thing back off the chosen part, shown as chips.
    private void ShowTakes(ChemistryState bench, ChemistryVessel? shown)
    {
        var onFilter = _looking == "filter";
        // The filter offers a single scrape chip, which is open only when some vessel not under
        // the filter is empty. A vessel uses the list from Takes, and nothing shown gives no
        // chips.
        List<(string Label, string? Why, System.Action Run)> takes = shown != null && _looking is { } at
            ? onFilter
                ? [
                    ("Scrape it into an empty vessel",
                        bench.Vessels.Any(v => v.Place != "under"
                                               && v.LiquidKg + v.SolidKg <= Trace)
                            ? null
                            : "There's no empty vessel to scrape it into.",
                        (System.Action)(() => Screen.Act(StationCommand.Take, "vessel", 0,
                            "filter"))),
                ]
                : Takes(at, shown)
            : [];
        // The signature joins the looked-at part with every label and reason; the chips are
        // rebuilt only when it changes, so unchanged updates skip the work.
        var paintSignature = _looking + string.Concat(takes.Select(t => "|" + t.Label + ":" + t.Why));
        if (paintSignature == _takesShown)
        {
            return;
        }
        // _takesShown starts as "-", which no signature ever equals, so the first call always
        // paints.
        _takesShown = paintSignature;
        foreach (Node child in _takes.GetChildren(false))
        {
            child.QueueFree();
        }
        foreach (var (name, why, act) in takes)
        {
            // Open takes use the Cold chip state and run on click. Blocked ones use Plain, show
            // their reason on click and as a tooltip.
            var chip = BenchStyle.Chip(name, why == null ? ChipState.Cold : ChipState.Plain, () =>
            {
                if (why != null)
                {
                    Screen.Say(why);
                }
                else
                {
                    act();
                }
            });
            chip.TooltipText = why ?? "";
            _takes.AddChild(chip);
        }
        _takes.Visible = takes.Count > 0;
    }

    /// MARK: —— demos

    /// Two carried vessels (a clay pot first) set at a and under the filter, twigs or
    /// charcoal on the brazier, lit with the air open; water, a chemical and a solution
    /// into the vessel at a, which then goes onto the brazier and is stirred.
    private void DemoSetUp()
    {
        var items = Client.Items;
        // Lists each carried vessel, clay pots first, repeated Floor(Count / UnitKg) times, then
        // keeps two. The 1e-6 stops a ratio like 1.9999999 from rounding down to one.
        var vessels = Client.Inventory.Where(e => ChemistryBench.IsVessel(items, e.Item))
            .OrderBy(e => e.Item == "clay_pot" ? 0 : 1).SelectMany(e =>
                Enumerable.Repeat(e.Item, (int)System.Math.Floor(e.Count / items[e.Item].UnitKg + 1e-6))).Take(2)
            .ToList();
        // Zip pairs the first vessel with "a" and the second with "under"; with only one vessel,
        // "under" stays empty.
        foreach (var (item, place) in vessels.Zip(new[] { "a", "under" }))
        {
            Screen.Act(StationCommand.Put, item, (float)items[item].UnitKg, place);
        }
        foreach (var fuel in Client.Inventory.Where(e =>
                     IsFuel(e.Item) && e.Item is "twigs" or "charcoal"))
        {
            // Only twigs and charcoal are used, with at most 3 of each put on the brazier.
            Screen.Act(StationCommand.Put, fuel.Item, System.Math.Min(fuel.Kg, 3), "heat");
        }
        Screen.Act(StationCommand.Light);
        Screen.Act(StationCommand.Air, "", 1);
        // Space in the first vessel comes from its HoldsKg, or 2 when it has no Vessel data.
        var room = vessels.Count > 0 && items[vessels[0]].Vessel is { } info ? (float)info.HoldsKg : 2f;
        var held = Client.Inventory.FirstOrDefault(e => e.Item.StartsWith("solution_",
            System.StringComparison.Ordinal));
        // The water leaves room for the solution: HoldsKg 2 with 0.5 of solution and 3 of water
        // carried puts in 1.5.
        var water = System.Math.Min(Screen.Carried("water"), room - (held.Item == null ? 0 : held.Kg));
        if (water > 0)
        {
            Screen.Act(StationCommand.Put, "water", water, "a");
        }
        var bottle = Client.Inventory.FirstOrDefault(e => items.Contains(e.Item)
                                                          && items[e.Item].Kind == ItemKind.Chemical
                                                          && Vessel.GoesIn(items[e.Item]));
        if (bottle.Item is { } chemical)
        {
            Screen.Act(StationCommand.Put, chemical, bottle.Kg, "a");
        }
        if (held.Item is { } thing)
        {
            Screen.Act(StationCommand.Put, thing, held.Kg, "a");
        }
        // Onto the brazier, and stirred.
        Screen.Act(StationCommand.Move, "a", 0, "heat");
        Screen.Act(StationCommand.Stir, "heat", 1);
        _selected = null;
        _looking = "heat";
    }

    /// The vessel on the brazier filtered and moved to the first free place, the filtered
    /// liquid set on the brazier, a reagent added, and it stirred.
    private void DemoAssay(ChemistryState bench)
    {
        // Uses the first free place among the first four, or "d" when all of them are taken.
        var next = ChemistryBench.Places.Take(4).FirstOrDefault(p => bench.At(p) == null) ?? "d";
        // Filters the brazier's vessel into the one under the filter, clears the brazier by moving
        // that vessel off, then sets the filtered vessel on it.
        Screen.Act(StationCommand.Filter, "heat");
        Screen.Act(StationCommand.Move, "heat", 0, next);
        Screen.Act(StationCommand.Move, "under", 0, "heat");
        var reagent = Client.Inventory.FirstOrDefault(e => Client.Items.Contains(e.Item)
                                                           && Client.Items[e.Item].Kind == ItemKind.Reagent);
        if (reagent.Item is { } name)
        {
            Screen.Act(StationCommand.Put, name, reagent.Kg, "heat");
        }
        Screen.Act(StationCommand.Stir, "heat", 1);
        _selected = null;
        _looking = "heat";
    }

    /// A readings row added to the right column; gives back its value label and the row.
    private Label Reading(string name, out HBoxContainer row)
    {
        // Adds the row to the column straight away, so call order sets where the reading appears.
        var (r, value) = BenchStyle.Reading(name);
        row = r;
        _right.AddChild(row);
        return value;
    }

    private readonly VBoxContainer _centre = BenchStyle.Column(10);
    private readonly VBoxContainer _right = BenchStyle.Column(9);
    private readonly ScrollContainer _rightScroll = null!;
    private readonly HFlowContainer _takes = new();
    private readonly ChemistryDrawing _drawing;

    private readonly Label _airText = null!, _vessel = null!;
    private readonly HSlider _air = null!;
    private readonly Button _stir = null!, _takeFilter = null!, _empty = null!;

    private readonly Label _heat = null!, _looks = null!, _smell = null!, _weighed = null!, _weighedWhat = null!;
    private readonly HBoxContainer _heatRow = null!;

    private readonly Label _brazierHeat = null!, _doing = null!, _fuel = null!, _hood = null!;
    private readonly Button _light = null!, _takeFuel = null!;

    /// <summary>
    /// The latest state from Update, or null before any has come.
    /// </summary>
    private StationStateMessage? _state;
    /// <summary>
    /// Carried item picked with CarryClicked; PutChosen clears it, and so does Update once the pack
    /// no longer holds it.
    /// </summary>
    private string? _chosen;
    /// <summary>
    /// Bench part picked as the source for a pour, move, weigh, filter or scrape.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Part whose readings and take chips are shown; it is "filter" or a place, and may name a
    /// place that has since emptied.
    /// </summary>
    private string? _looking;
    /// <summary>
    /// _airPending holds a slider value waiting to be sent; _airSent holds the last value sent and
    /// not yet seen in the state.
    /// </summary>
    private double? _airPending, _airSent;
    private double _airWait, _airSentAgo;
    private string _takesShown = "-";
}
