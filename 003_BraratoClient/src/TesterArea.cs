using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The tester's bench. A tab bar above the pages runs through its tests, one page each, so only the test in
/// hand is up at any one time. The bend rig's readings and what the dummy wears are listed down the right.
/// </summary>
public sealed class TesterArea : BenchArea
{
    public TesterArea(BenchScreen screen) : base(screen)
    {
        var tabs = BenchStyle.Row(4);
        _tabButtons = Tests.Select((test, i) => Tab(test.Title, i)).ToArray();
        foreach (var button in _tabButtons)
            tabs.AddChild(button);
        var head = BenchStyle.Column(0);
        head.AddChild(tabs);
        head.AddChild(BenchStyle.Rule(false));
        _centre.AddChild(head);

        // The bend page is built here rather than by Page: the rig is drawn, and its results are a table.
        var bend = BenchStyle.Column(10);
        bend.AddChild(BenchStyle.Slate(_drawing, 0));
        var weights = BenchStyle.Row(8);
        _hang10 = BenchStyle.Button("Hang 10 kg more", () => Screen.Act(StationCommand.TesterHang, "", 10), true, 13);
        _hang50 = BenchStyle.Button("Hang 50 kg more", () => Screen.Act(StationCommand.TesterHang, "", 50), true, 13);
        _unload = BenchStyle.Button("Take the weights off", () => Screen.Act(StationCommand.TesterUnload, ""), false, 13);
        _release = BenchStyle.Button("Take the rod out", () => Screen.Act(StationCommand.TesterRelease, ""), false, 13);
        foreach (var button in new[] { _hang10, _hang50, _unload, _release })
            weights.AddChild(button);
        bend.AddChild(weights);
        bend.AddChild(BenchStyle.Heading("Results (also in your notebook)"));
        _bendResults.AddThemeConstantOverride("h_separation", 12);
        _bendResults.AddThemeConstantOverride("v_separation", 5);
        bend.AddChild(_bendResults);

        // Keep the pages in the same order as Tests. Choose shows _scrolls[i] and marks
        // _tabButtons[i] for the same index, and the bend page must sit at BendTab.
        _pages =
        [
            Page("weigh", "Weigh and dip", "Weigh a sample in air, then hanging in water.",
                [("weigh", "Sample")], ("Weigh it", Weigh)),
            Page("scratch", "Scratch", "Draw one thing across another. It works anywhere, not only here.",
                [("scratch", "Draw"), ("across", "across")], ("Scratch one with the other", Scratch)),
            Page("dent", "Dent", "Press a hardened point into a flat face under a set weight, then measure the dent.",
                [("dent", "Sample")], ("Press the point in", Dent)),
            bend,
            Page("strike", "Strike", "A swinging hammer hits a notched rod.",
                [("strike", "Rod")], ("Strike it", Strike)),
            Page("dummy", "Dummy", "Dress the dummy in armour, then strike it with a weapon.",
                [("armour", "Armour"), ("weapon", "Weapon")], ("Strike the dummy", Hit)),
        ];

        _scrolls = _pages.Select(page =>
        {
            page.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            var scroll = BenchStyle.Scroll(page, 6);
            _centre.AddChild(scroll);
            return scroll;
        }).ToArray();

        // Runs after the pages exist, since it needs the armour slot. The button goes into the row
        // holding that slot. Its key "dress" is not a test name, so Update gives it its own rule.
        _actions["dress"] = BenchStyle.Button("Dress the dummy", Dress, false, 13);
        _slots["armour"].GetParent().AddChild(_actions["dress"]);
        _undress = BenchStyle.Button("Take it off", () => Screen.Act(StationCommand.TesterUndress, ""), false, 13);

        _right.AddChild(BenchStyle.Heading("Readings"));
        _clamped = AddReading("Clamped");
        _clamped.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _clamped.CustomMinimumSize = new Vector2(150f, 0f);
        _hung = AddReading("Hung");
        _sag = AddReading("Sag at the middle");
        _bentAt = AddReading("Bent for good at");
        _brokeAt = AddReading("Broke at");

        _right.AddChild(BenchStyle.Heading("Dummy"));
        _dressed = AddReading("Dressed in");
        _dressed.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _dressed.CustomMinimumSize = new Vector2(150f, 0f);
        _right.AddChild(_undress);

        // Needs _scrolls and _tabButtons built. _tab starts at BendTab, so the screen opens on the
        // bend page.
        Choose(_tab);
    }

    public override Control Centre => _centre;
    public override Control Right => _right;

    public override string FirstLine => "Choose a test, then a sample from what you carry.";

    /// <summary>What to click in the bag for the test on the page shown.</summary>
    public override string CarryHint => Tests[_tab].Test switch
    {
        "bend" => "Click a rod to clamp it in.",
        "strike" => "Click a rod to choose it.",
        "scratch" => "Click one thing, then another to draw it across.",
        "dummy" => "Click armour to dress the dummy in, or a weapon to strike with.",
        _ => "Click a sample to choose it. Faded things are no use for this test.",
    };

    /// <summary>Rebuild the bag only when the tab changes or a different thing is chosen.</summary>
    public override string CarrySignature => _tab + "|" + string.Join("|", _slots.Values.Select(s => s.Item));

    /// <summary>
    /// Bend has no slots, so nothing in the bag shows as chosen on that tab.
    /// </summary>
    public override bool IsChosen(string item) => SlotsOf(Tests[_tab].Test).Any(s => s.Item == item);

    /// <summary>
    /// A click on the bag puts the thing in the slot this test uses for it. Scratch takes two: the first click
    /// fills the thing drawn, the next the thing it is drawn across.
    /// </summary>
    public override void CarryClicked(string item)
    {
        // A refused thing leaves the slots as they were.
        if (!UsefulHere(item))
        {
            Screen.Say(Tests[_tab].Test switch
            {
                "bend" or "strike" => "The rig takes a plain rod, as a tool bench makes one.",
                "dummy" => "Dress the dummy in armour, or strike it with a weapon.",
                "scratch" => "That has nothing hard to scratch with.",
                _ => "Choose a sample of one material: a lump of it, or a whole part.",
            });
            return;
        }

        switch (Tests[_tab].Test)
        {
            case "bend":
                // Bend fills no slot: a click clamps the rod straight away.
                Screen.Act(StationCommand.TesterClamp, item);
                return;
            // Armour goes in its slot and on the dummy at once. A weapon only fills its slot until
            // the dummy is struck.
            case "dummy" when IsArmour(item):
                _slots["armour"].Item = item;
                Screen.Act(StationCommand.TesterDress, item);
                return;
            case "dummy":
                _slots["weapon"].Item = item;
                return;
            case "scratch":
                var hit = _slots["scratch"];
                var across = _slots["across"];
                // Starts a fresh pair when nothing is drawn yet, or when the pair is complete and
                // the click is a different thing. That thing becomes the drawn one and the other
                // slot empties. Clicking A, B, C leaves C drawn and nothing across. Clicking the
                // drawn thing again changes nothing.
                if (hit.Item.Length == 0 || across.Item.Length > 0 && hit.Item != item)
                {
                    hit.Item = item;
                    across.Item = "";
                }
                else if (item != hit.Item)
                {
                    across.Item = item;
                }
                return;
        }
        // Weigh, dent and strike each use the slot named after the test.
        _slots[Tests[_tab].Test].Item = item;
    }

    /// <summary>
    /// What to do with a thing you carry: the same actions as its slot buttons. A rod both clamps and strikes,
    /// and says so when both apply rather than deciding for you which you meant.
    /// </summary>
    public override System.Collections.Generic.IReadOnlyList<(string Label, System.Action Act)> CarryChoices(string item)
    {
        // A key not in the item table gives a null type, so only the armour check can offer
        // anything for it, and IsArmour checks the table itself.
        ItemType? type = Client.Items.Contains(item) ? Client.Items[item] : null;
        var shapes = new System.Collections.Generic.List<(string, System.Action)>();
        // A rod is offered both actions, leaving the choice to the player. These actions go
        // straight to the station and leave the slots as they are.
        if (type is not null && TesterBench.Clamps(type))
        {
            shapes.Add(("Clamp it in the rig", () => Screen.Act(StationCommand.TesterClamp, item)));
            shapes.Add(("Strike it", () => Screen.Act(StationCommand.TesterStrike, item)));
        }

        if (type is not null && MaterialTests.MaterialOf(type, Client.Items) is not null)
        {
            shapes.Add(("Weigh it", () => Screen.Act(StationCommand.TesterWeigh, item)));
            shapes.Add(("Dent it", () => Screen.Act(StationCommand.TesterDent, item)));
        }

        if (IsArmour(item))
            shapes.Add(("Dress the dummy in it", () => Screen.Act(StationCommand.TesterDress, item)));
        if (type is not null && IsWeapon(type))
            shapes.Add(("Strike the dummy with it", () => Screen.Act(StationCommand.TesterHit, item)));
        return shapes;
    }

    /// <summary>The test action for the page shown.</summary>
    public override void MainAction()
    {
        switch (Tests[_tab].Test)
        {
            case "weigh": Weigh(); break;
            case "scratch": Scratch(); break;
            case "dent": Dent(); break;
            case "bend":
                // The rig keeps its hanging load, so this adds ten more, as the first hang button does.
                Screen.Act(StationCommand.TesterHang, "", 10);
                break;
            case "strike": Strike(); break;
            case "dummy": Hit(); break;
        }
    }

    /// <summary>
    /// Test drive: open the page a given test name sits on, put something carried in the slot the test reads,
    /// or press the page's own action. Tabs go by name, so it does not depend on the tab order.
    /// </summary>
    public override void Demo(string step)
    {
        if (step.StartsWith("tab=", System.StringComparison.Ordinal))
        {
            // An unknown tab name falls back to index 3, the bend tab.
            int index = System.Array.FindIndex(Tests, t => t.Test == step["tab=".Length..]);
            Choose(index < 0 ? 3 : index);
            return;
        }

        // Looked up for every step, whether or not the step uses them.
        string? rod = FirstCarried(t => TesterBench.Clamps(t));
        string? sample = FirstCarried(t => MaterialTests.MaterialOf(t, Client.Items) is not null);

        switch (step)
        {
            case "clamp":
                if (rod is null) break;
                Choose(3);
                Screen.Act(StationCommand.TesterClamp, rod);
                break;
            case "hang":
                // Hangs 50 kg whether or not a rod is clamped. The hang buttons' disabled state
                // plays no part here.
                Screen.Act(StationCommand.TesterHang, "", 50);
                break;
            case "weigh" or "dent":
                if (sample is null) break;
                // Both names are in Tests, so the index found is never negative.
                Choose(System.Array.FindIndex(Tests, t => t.Test == step));
                _slots[step].Item = sample;
                Screen.Act(step == "weigh" ? StationCommand.TesterWeigh : StationCommand.TesterDent, sample);
                break;
            case "strike":
                if (rod is null) break;
                Choose(System.Array.FindIndex(Tests, t => t.Test == "strike"));
                _slots["strike"].Item = rod;
                Screen.Act(StationCommand.TesterStrike, rod);
                break;
            case "dress":
                string? armour = FirstCarried(t => IsArmour(t.Key));
                if (armour is null) break;
                Choose(System.Array.FindIndex(Tests, t => t.Test == "dummy"));
                Screen.Act(StationCommand.TesterDress, armour);
                break;
            case "hit":
                string? weapon = FirstCarried(IsWeapon);
                if (weapon is null) break;
                Choose(System.Array.FindIndex(Tests, t => t.Test == "dummy"));
                _slots["weapon"].Item = weapon;
                Screen.Act(StationCommand.TesterHit, weapon);
                break;
        }

        // The first carried entry that is a known item and suits the test, or null, in which case
        // the step does nothing.
        string? FirstCarried(System.Func<ItemType, bool> suits) => Client.Inventory.Select(e => e.item)
            .FirstOrDefault(i => Client.Items.Contains(i) && suits(Client.Items[i]));
    }

    public override void Update(StationStateMessage state)
    {
        var rig = state.Tester;
        if (rig is null) return;

        // A break is any positive broke-at load. A bent-at below zero means not bent yet, so zero
        // still shows as "0 kg".
        bool broke = rig.BrokeAtKg > 0f;
        bool held = rig.Clamped.Length > 0;
        _drawing.State = rig;
        // With nothing clamped, the drawing keeps the last rod's colour.
        _drawing.Rod = held ? ItemIcon.ColorOf(Client, rig.Clamped) : _drawing.Rod;
        _clamped.Text = held ? NameOf(rig.Clamped) : broke ? "broken" : "—";
        // Invariant culture keeps a dot as the decimal mark whatever the player's locale. The "0"
        // format rounds to whole kilograms, so 12.6 shows as "13 kg". Sag keeps one decimal, so
        // 3.46 shows as "3.5 mm".
        _hung.Text = string.Create(CultureInfo.InvariantCulture, $"{rig.LoadKg:0} kg");
        _sag.Text = broke ? "broken" : held ? string.Create(CultureInfo.InvariantCulture, $"{rig.SagMm:0.0} mm") : "—";
        _bentAt.Text = rig.BentAtKg < 0f ? "—" : string.Create(CultureInfo.InvariantCulture, $"{rig.BentAtKg:0} kg");
        _brokeAt.Text = broke ? string.Create(CultureInfo.InvariantCulture, $"{rig.BrokeAtKg:0} kg") : "—";

        _dressed.Text = rig.Armour.Length > 0 ? NameOf(rig.Armour) : "nothing";
        _undress.Visible = rig.Armour.Length > 0;
        _hang10.Disabled = _hang50.Disabled = !held;
        // Enabled while any load hangs, and also after a break.
        _unload.Disabled = rig.LoadKg <= 0f && !broke;
        _release.Disabled = !held;

        // Empties any slot whose thing is no longer carried. This runs before the buttons below
        // are set, so a button never stays live for a slot just emptied.
        foreach (var slot in _slots.Values.Where(s => s.Item.Length > 0 && Screen.Carried(s.Item) <= 0f))
            slot.Item = "";

        // The keys are the test names given to Page plus "dress". Bend is built without Page, so
        // it has no entry here, and the default branch never looks up a bend slot, which does not
        // exist.
        foreach (var (action, button) in _actions)
            button.Disabled = action switch
            {
                "scratch" => _slots["scratch"].Item.Length == 0 || _slots["across"].Item.Length == 0,
                "dummy" => _slots["weapon"].Item.Length == 0,
                "dress" => _slots["armour"].Item.Length == 0,
                _ => _slots[action].Item.Length == 0,
            };

        // Last, because the scratch signature reads the slot items cleared above.
        ShowResults(rig);
    }

    /// <summary>
    /// Redrawn every frame, not only when state arrives.
    /// </summary>
    public override void Tick(double delta) => _drawing.QueueRedraw();

    // ---------- tabs ----------

    /// <summary>The tabs, in the order they are drawn: one per thing the tester does.</summary>
    private static readonly (string Test, string Title)[] Tests =
    [
        ("weigh", "Weigh and dip"), ("scratch", "Scratch"), ("dent", "Dent"),
        ("bend", "Bend and break"), ("strike", "Strike"), ("dummy", "Dummy"),
    ];

    private const int BendTab = 3;

    /// <summary>Show one test's page, and only that page, and mark its tab as chosen.</summary>
    private void Choose(int tab)
    {
        _tab = tab;
        for (int i = 0; i < _pages.Length; i++)
        {
            _scrolls[i].Visible = i == tab;
            BenchStyle.ChooseTab(_tabButtons[i], i == tab);
        }

        // Resetting the signature forces the next ShowResults to rebuild for the new page. "-"
        // never matches a real signature, which always holds a "|". The cards only change on the
        // next state update, since Choose does not call ShowResults.
        _resultsShown = "-";
    }

    /// <summary>
    /// Each button captures its own index, so the tab at index i opens page i.
    /// </summary>
    private Button Tab(string name, int index) => BenchStyle.Tab(name, false, () => Choose(index));

    // ---------- pages ----------

    /// <summary>
    /// A test's page: the slots it takes and its button on a slate, and the outcome beneath.
    /// </summary>
    private VBoxContainer Page(string test, string title, string how,
        IReadOnlyList<(string Key, string Title)> slots, (string Label, System.Action Run) action)
    {
        var page = BenchStyle.Column(10);

        var card = BenchStyle.Column(12);
        card.AddChild(BenchStyle.Label(title, 15, BenchStyle.Bright));
        card.AddChild(BenchStyle.Label(how, 13, BenchStyle.Muted, soft: true));

        var controls = new HFlowContainer();
        controls.AddThemeConstantOverride("h_separation", 10);
        controls.AddThemeConstantOverride("v_separation", 8);
        foreach (var (key, caption) in slots)
        {
            var slot = new SampleSlot(Screen, caption);
            // Slot keys are shared across all pages, so each must be unique. A repeated key would
            // replace the earlier slot.
            _slots[key] = slot;

            var row = BenchStyle.Row(8);
            row.AddChild(slot);
            controls.AddChild(row);
        }

        var run = BenchStyle.Button(action.Label, action.Run, true, 13);
        // Keyed by test name. Update looks up the slot of the same name unless the test has its
        // own rule.
        _actions[test] = run;
        controls.AddChild(run);
        card.AddChild(controls);
        page.AddChild(BenchStyle.Slate(card, 20));

        page.AddChild(BenchStyle.Heading(test == "scratch" ? "In your notebook" : "Readings (also in your notebook)"));
        var outcomes = BenchStyle.Column(8);
        _results[test] = outcomes;
        page.AddChild(outcomes);
        return page;
    }

    private void Weigh() => Act(StationCommand.TesterWeigh, "weigh");

    private void Dent() => Act(StationCommand.TesterDent, "dent");

    private void Strike() => Act(StationCommand.TesterStrike, "strike");

    /// <summary>One blow at the dummy with the weapon in its slot.</summary>
    private void Hit() => Act(StationCommand.TesterHit, "weapon");

    /// <summary>Put the armour in its slot on the dummy.</summary>
    private void Dress() => Act(StationCommand.TesterDress, "armour");

    /// <summary>Ask for the thing in a slot, or say what is needed if it is empty.</summary>
    private void Act(StationCommand command, string slot)
    {
        string item = _slots[slot].Item;
        // A null or empty slot both count as empty.
        if (item is not null && item.Length > 0)
            Screen.Act(command, item);
        else
            Screen.Say(CarryHint);
    }

    /// <summary>
    /// Scratch has two slots: the thing in the first is drawn across the thing in the second, and the mark
    /// lands in the notebook.
    /// </summary>
    private void Scratch()
    {
        string hit = _slots["scratch"].Item;
        string across = _slots["across"].Item;
        if (hit.Length == 0 || across.Length == 0)
        {
            Screen.Say(CarryHint);
            return;
        }

        // Scratching goes through the general try-on path as a tool use, not through a station
        // command.
        Client.TryOn(hit, TryTarget.ToolUse, default, across);
    }

    // ---------- after a test ----------

    /// <summary>Whatever the tester wrote down for the test shown, one card per sample.</summary>
    private void ShowResults(TesterState rig)
    {
        string test = Tests[_tab].Test;
        // The signature covers the page, every rig result and, for scratch, the notebook version
        // and both slot items, so the cards are rebuilt only when one of these changes. A weigh
        // page with no results gives "weigh||".
        string shown = test + "|" + string.Join("|", rig.Results) + "|" +
            (test == "scratch" ? Client.NotebookVersion + _slots["scratch"].Item + _slots["across"].Item : "");
        if (shown == _resultsShown)
            return;
        _resultsShown = shown;

        // Returns before the _results lookup. Bend has no entry there, since its results go in the
        // grid.
        if (test == "bend")
        {
            ShowBends(rig);
            return;
        }

        var into = _results[test];
        foreach (var child in into.GetChildren())
            child.QueueFree();

        // Scratch marks are read off the notebook; every other test off the rig's own results.
        var rows = test is "scratch"
            ? ScratchRows()
            : rig.Results.Where(r => r.Test == test).Select(r => (r.Sample, r.Reading)).ToList();

        if (rows.Count == 0)
            into.AddChild(BenchStyle.Label(test is "scratch" ? "Nothing yet for these." : "None yet.",
                12, BenchStyle.Faint));

        foreach (var (sample, reading) in rows)
        {
            var card = BenchStyle.Column(2);
            card.AddChild(BenchStyle.Label(sample, 13, BenchStyle.Text, soft: true));
            card.AddChild(BenchStyle.Label(reading, 14, BenchStyle.Bright, bold: true, soft: true));
            into.AddChild(card);
        }
    }

    /// <summary>
    /// The bend page's outcome as a table: one row per bend result, its readings in columns.
    /// </summary>
    private void ShowBends(TesterState rig)
    {
        foreach (var child in _bendResults.GetChildren())
            child.QueueFree();

        // The grid has four columns and fills row by row, so every row must add exactly four cells
        // or later cells slide into the wrong columns. The empty case makes up its four with a
        // dash, two blank controls and the hint.
        foreach (string heading in new[] { "Sample", "Bent for good at", "Broke at", "How it went" })
            _bendResults.AddChild(BenchStyle.Heading(heading));

        var tested = rig.Results.Where(r => r.Test == "bend").ToList();
        if (tested.Count == 0)
        {
            _bendResults.AddChild(BenchStyle.Label("—", 13, BenchStyle.Faint));
            _bendResults.AddChild(new Control());
            _bendResults.AddChild(new Control());
            _bendResults.AddChild(BenchStyle.Label("Hang weights until something gives.", 13, BenchStyle.Faint));
            return;
        }

        foreach (var row in tested)
        {
            // A bend reading is tab-separated: bent for good, broke at, then how it went. Missing
            // cells become blanks so the row still has four cells, and anything past the third is
            // dropped. For example, "40 kg\t55 kg" gives two values and an empty third cell.
            string[] cells = row.Reading.Split('\t');
            var sample = BenchStyle.Label(row.Sample, 13, BenchStyle.Text);
            sample.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _bendResults.AddChild(sample);

            for (int i = 0; i < 3; i++)
                _bendResults.AddChild(BenchStyle.Label(i < cells.Length ? cells[i] : "", 13,
                    i < 2 ? BenchStyle.Bright : BenchStyle.Text, i < 2));
        }
    }

    /// <summary>
    /// What the notebook holds on the hardness and sharpness of the substances in the two scratch slots,
    /// one row per substance.
    /// </summary>
    private System.Collections.Generic.List<(string, string)> ScratchRows()
    {
        var rows = new System.Collections.Generic.List<(string, string)>();
        // Empty slots are skipped, and Distinct keeps one row when both slots hold the same thing.
        foreach (string item in new[] { _slots["scratch"].Item, _slots["across"].Item }.Where(i => i.Length > 0).Distinct())
        {
            string? substance = Substances.OfItem(Client.Items, item);
            // A thing with no known substance, or no notebook page for it, gives no row.
            if (substance is null || !Client.Notebook.Substances.TryGetValue(substance, out var page))
                continue;
            var lines = NotebookText.Rows(page.Traits.Where(t => t.Kind is TraitKind.Hardness or TraitKind.Sharpness),
                Client.NameInText)
                .Select(r => $"{r.Function}: {r.Text}").ToList();
            // Only substances with a hardness or sharpness entry get a row.
            if (lines.Count > 0)
                rows.Add((Client.NameOf(substance), string.Join("\n", lines)));
        }

        return rows;
    }

    /// <summary>
    /// The slots a test fills. Most tests have one slot of their own name; bend has none. Dummy is its armour
    /// slot and its weapon slot; scratch is the thing drawn and the thing it is drawn across.
    /// </summary>
    private System.Collections.Generic.IEnumerable<SampleSlot> SlotsOf(string test) => (test switch
    {
        "scratch" => new[] { "scratch", "across" },
        "dummy" => new[] { "armour", "weapon" },
        "bend" => System.Array.Empty<string>(),
        _ => new[] { test },
    }).Select(key => _slots[key]);

    /// <summary>A thing the bench dresses the dummy in: anything that has a slot to be worn in.</summary>
    private bool IsArmour(string item) => Client.Items.Contains(item) && Client.Items.WearSlotOf(item) is not null;

    /// <summary>A thing to strike the dummy with: a weapon, or a pick or shovel that has a head.</summary>
    private static bool IsWeapon(ItemType type) =>
        type.Kind is ItemKind.Weapon
        || (type is { Kind: ItemKind.Tool, Tool: "pick" or "shovel", HeadPart: not null });

    /// <summary>What a thing is called, for a bench that has no item data of its own. Falls back to the key.</summary>
    private string NameOf(string item) => Client.Items.Contains(item) ? Client.Items[item].Name : item;

    /// <summary>Add a named reading to the right-hand column and return its value label.</summary>
    private Label AddReading(string name)
    {
        var (row, value) = BenchStyle.Reading(name);
        _right.AddChild(row);
        return value;
    }

    // ---------- controls ----------

    private readonly Button[] _tabButtons;
    private readonly Control[] _pages;
    private readonly Control[] _scrolls;
    private readonly VBoxContainer _centre = BenchStyle.Column(10);
    private readonly VBoxContainer _right = BenchStyle.Column(9);
    private readonly TesterDrawing _drawing = new()
    {
        CustomMinimumSize = new Vector2(560f, 330f),
        SizeFlagsVertical = Control.SizeFlags.ExpandFill,
    };
    private readonly Button _hang10, _hang50, _unload, _release;
    private readonly Label _clamped, _hung, _sag, _bentAt, _brokeAt, _dressed;
    private readonly Button _undress;
    private readonly GridContainer _bendResults = new() { Columns = 4 };
    private readonly System.Collections.Generic.Dictionary<string, VBoxContainer> _results = [];
    private readonly System.Collections.Generic.Dictionary<string, SampleSlot> _slots = [];
    private readonly System.Collections.Generic.Dictionary<string, Button> _actions = [];
    private string _resultsShown = "-";
    private int _tab = BendTab;
}
