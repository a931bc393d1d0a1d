using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// A workbench window. It opens when you use a bench and shows the bench's state and its actions.
/// Everything you do is a request that the server checks, and the result comes back as the bench's log.
///
/// Your belongings run down the left side. The bench's own controls sit in the middle and on the
/// right, with its recent lines under them, all on a dim backdrop.
public partial class BenchScreen : ThemedLayer
{
    private const int CarryColumns = 4;
    private const int CarryDisplayCells = 12;

    private GameClient? _client;
    private Control? _backdrop;
    private PanelContainer? _window;
    private Label? _title, _subtitle;
    /// The bench's picture beside its name. It is built once, and Show() sets its kind.
    private Control? _glyph;
    private Button? _close;
    private MarginContainer? _left;
    private VBoxContainer? _rows;
    private VBoxContainer? _carry;
    /// The grid of carried slots inside the drop target's scroller.
    private GridContainer? _carryGrid;
    private Label? _carryHint, _load;
    private ProgressBar? _loadBar;
    private MarginContainer? _centre, _right;
    /// The bench's recent log lines, each a label of its own.
    private HBoxContainer? _log;
    private PanelContainer? _picker;
    private PanelContainer? _pointerNote;
    private PopupMenu? _menu;
    private Action<int>? _menuChoice;
    private string _carryShown = "";
    private string _logShown = "";
    private bool _usefulFirst = true;
    /// This bench's first-time line. It is shown in place of the log until Got it is pressed.
    private string? _firstLine;
    /// The pick made last in an amount picker. Its button is highlighted the next time.
    private string _lastChoice = "all";
    /// Your own notes from Say, shown with the bench's log. They clear when the window opens or closes.
    private readonly List<StationLogLine> _personal = new();
    public bool IsOpen => _client?.Station is not null;
    public GameClient? Client => _client;
    public NotebookScreen? Notebook { get; set; }
    public StationStateMessage? State => _client!.Station;
    /// The width left for the centre column: the window's width less its frame, the side panels,
    /// the rules and the centre's margins.
    public float CentreWidth => Math.Min(1500f, GetViewport().GetVisibleRect().Size.X - 32) - 26 - 268 - 300 - 4 - 32;
    private BenchArea? _area;
    private StationKind? _kind;
    /// The bench whose dialogs are up now. They all clear when you step to another bench.
    private BlockPos? _dialogsFor;

    public static readonly StationPlans Plans = StationPlans.LoadDefault();

    private static readonly (string key, string label, float kg)[] GramChoices =
    {
        ("g100", "100 g", 0.1f), ("g250", "250 g", 0.25f), ("g500", "500 g", 0.5f)
    };

    public void Initialize(GameClient client)
    {
        _client = client;
        client.NoticeReceived += notice =>
        {
            // Notices are shown only while a bench is open.
            if (IsOpen) Say(notice);
        };
    }

    public override void _Ready()
    {
        Layer = 6;
        // Stop keeps clicks on the backdrop from reaching the world behind the window.
        var backdrop = (_backdrop = new TextureRect
        {
            Texture = (Texture2D)Surfaces.Vignette(new Color(0, 0, 0, 0.2f), new Color(0, 0, 0, 0.45f)),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Visible = false, MouseFilter = Control.MouseFilterEnum.Stop
        });
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(backdrop);

        _window = new PanelContainer { Visible = false };
        // The frame is duplicated so the margin change below doesn't alter the shared FrameBox.
        var framed = (StyleBoxTexture)Look.FrameBox.Duplicate()!;
        framed.ContentMarginTop = framed.ContentMarginBottom = framed.ContentMarginLeft = framed.ContentMarginRight = 13;
        _window.AddThemeStyleboxOverride("panel", framed);
        AddChild(_window);

        var rows = _rows = BenchStyle.Column(0);
        _window.AddChild(rows);

        var header = new PanelContainer { ThemeTypeVariation = "Header", CustomMinimumSize = new Vector2(0, 48) };
        var headerRow = BenchStyle.Row(12);
        headerRow.Alignment = BoxContainer.AlignmentMode.Center;
        _glyph = new BenchGlyph { CustomMinimumSize = new Vector2(28, 28) };
        _title = BenchStyle.Label("", 17, Look.BrassBright);
        _title.ThemeTypeVariation = "Title";
        _subtitle = BenchStyle.Label("", 13, BenchStyle.Muted);
        _subtitle.AddThemeFontOverride("font", Look.Italic);
        headerRow.AddChild(Centred(_glyph));
        headerRow.AddChild(Centred(_title));
        headerRow.AddChild(Centred(_subtitle));          // by its name, not off on the far edge
        headerRow.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        var about = BenchStyle.Round("?", () => ShowFirstLine(true));
        about.TooltipText = "Show the first-time line again";
        _close = BenchStyle.Round("×", Close);
        headerRow.AddChild(Centred(about));
        headerRow.AddChild(Centred(_close));
        header.AddChild(headerRow);
        rows.AddChild(header);

        var body = BenchStyle.Row(0);
        body.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        rows.AddChild(body);

        var left = _left = Margins(12, 12);
        left.CustomMinimumSize = new Vector2(268, 0);
        var carry = _carry = BenchStyle.Column(9);
        carry.AddChild(BenchStyle.Heading("You carry"));
        var grid = _carryGrid = new GridContainer { Columns = CarryColumns };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        var target = new DropTarget
        {
            Accepts = data => data.StartsWith("bench|", StringComparison.Ordinal),
            Dropped = (data, _) => TakeBack(data),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        var scroll = BenchStyle.Scroll(grid);
        // Pass lets pointer events reach the drop target under the scroller.
        scroll.MouseFilter = Control.MouseFilterEnum.Pass;
        target.AddChild(scroll);
        scroll.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        carry.AddChild(target);
        // Clearing _carryShown forces the grid to be rebuilt in the new order.
        var useful = BenchStyle.Check("Useful here first", true, on => { _usefulFirst = on; _carryShown = ""; });
        carry.AddChild(useful);
        _carryHint = BenchStyle.Label("", 12, BenchStyle.Faint, wrap: true);
        carry.AddChild(_carryHint);
        _load = BenchStyle.Label("", 12, BenchStyle.Muted, true, false);
        carry.AddChild(_load);
        _loadBar = BenchStyle.Bar(BenchStyle.Good);
        // This matches the 100000 passed to MassText in RefreshCarry. The two must stay equal.
        _loadBar.MaxValue = 100000;
        carry.AddChild(_loadBar);
        left.AddChild(carry);
        body.AddChild(left);

        body.AddChild(BenchStyle.Rule(vertical: true));

        var centre = _centre = Margins(16, 12);
        centre.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        body.AddChild(centre);

        body.AddChild(BenchStyle.Rule(vertical: true));

        var right = _right = Margins(14, 12);
        right.CustomMinimumSize = new Vector2(300, 0);
        body.AddChild(right);

        rows.AddChild(BenchStyle.Rule());

        var footer = Margins(14, 7);
        footer.CustomMinimumSize = new Vector2(0, 56);
        var footRow = BenchStyle.Row(14);

        // The bench's lines sit on a muted footing so they read as the bench's voice.
        _log = BenchStyle.Row(18);
        var logPanel = BenchStyle.InsetPanel(_log);
        logPanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        footRow.AddChild(logPanel);

        footRow.AddChild(Centred(BenchStyle.Button("Notebook (" + Controls.KeyName("notebook") + ")", () => Notebook?.Toggle())));
        footer.AddChild(footRow);
        rows.AddChild(footer);

        _menu = new PopupMenu();
        _menu.IdPressed += id => _menuChoice?.Invoke((int)id);
        AddChild(_menu);
    }

    /// Close the window by asking the server to close the bench.
    public void Close()
    {
        ClosePicker();
        // The window does not hide here. It hides in _Process once the client no longer has a
        // bench open.
        if (_client?.Station is { } station) _client.StationAction(station.Position, StationCommand.Close);
    }

    public override void _Process(double delta)
    {
        // Initialize must have run before the first frame.
        var station = _client!.Station;
        if (station is null)
        {
            if (_window!.Visible)
            {
                _backdrop!.Visible = _window.Visible = false;
                ClosePicker();
                FreeDialogs(true);
                _personal.Clear();          // a walk away takes your own notes with it
                // Clearing the kind makes the next opening rebuild the areas, even for a bench of
                // the same kind.
                _kind = null;
            }
            return;
        }
        // All dialogs go when you step to another bench. Otherwise only the dismissed ones go.
        FreeDialogs(_dialogsFor != station.Position);
        // This is set after FreeDialogs, so the comparison there sees the bench from the previous
        // frame.
        _dialogsFor = station.Position;

        if (!_window!.Visible)
        {
            _backdrop!.Visible = _window.Visible = true;
            // Clearing both keys forces the carry grid and the log to be rebuilt on the first
            // frame.
            _personal.Clear();
            _carryShown = _logShown = "";
        }
        // Areas are rebuilt only when the kind changes. Moving between two benches of one kind
        // keeps the same area object.
        if (_kind != station.Kind)
        {
            _kind = station.Kind;
            Show(station.Kind);
        }

        // Centred, at a size that fits the screen.
        var viewport = GetViewport().GetVisibleRect().Size;
        // The window keeps a 16 px gap on every side. For example, a 1280×720 screen gives a
        // 1248×688 window at (16, 16).
        var size = new Vector2(Math.Min(1500f, viewport.X - 32), Math.Min(860, viewport.Y - 32));
        _window.Size = size;
        _window.Position = ((viewport - size) / 2).Round();
        // When the contents have outgrown the window, this asks the container to lay them out
        // again at the new size.
        if (_rows!.Size.Y > size.Y || _rows.Size.X > size.X) _window.QueueSort();

        // A kind with no plan shows its enum name.
        _title!.Text = Plans.All.FirstOrDefault(p => p.Kind == station.Kind)?.Name ?? station.Kind.ToString();
        _subtitle!.Text = Subtitle(station);

        // Only an area with a left box of its own takes the carry panel's place.
        bool own = (_area?.ShowsOwnLeft ?? false) && _area!.Left is not null;
        _carry!.Visible = !own;
        if (_area?.Left is { } left) left.Visible = own;
        RefreshCarry();
        RefreshLog();
        _area?.Update(station);
        _area?.Tick(delta);
    }

    public override void _Input(InputEvent @event)
    {
        // Only fresh presses count, not key repeats.
        if (!IsOpen || @event is not InputEventKey { Pressed: true, Echo: false } key) return;
        // Esc closes an open picker.
        if (key.PhysicalKeycode == Key.Escape && _picker is not null)
        {
            ClosePicker();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Enter runs the main action, unless a text field has the keyboard.
        if (key.PhysicalKeycode is Key.Enter or Key.KpEnter
            && GetViewport().GuiGetFocusOwner() is not (LineEdit or TextEdit)
            && Notebook?.IsOpen != true)
        {
            // The key is consumed even when there is no area to act.
            _area?.MainAction();
            GetViewport().SetInputAsHandled();
        }
    }

    public void Act(StationCommand command, string item = "", float value = 0, string text = "")
    {
        // This does nothing when no bench is open.
        if (_client?.Station is { } station) _client.StationAction(station.Position, command, item, value, text);
    }

    /// <summary>A command with an amount and no item.</summary>
    public void Act(StationCommand command, float amount) => Act(command, value: amount);

    /// Drive the open window by step name, as a player's presses would. A name this window does not
    /// know goes to the bench's area.
    public void Demo(string step)
    {
        if (step == "first") { ShowFirstLine(true); return; }       // the first-time line, same as the ? button
        if (step.StartsWith("say:", StringComparison.Ordinal)) { Say(step["say:".Length..]); return; }
        if (step == "wait") return;                                 // let the bench's own timer finish
        if (step == "menu")                                 // the first carried item's menu
        {
            // With an empty inventory the item is null, and the length pattern below rejects it.
            string? item = _client!.Inventory.FirstOrDefault().Item1;
            if (item is { Length: > 0 }) CarryMenu(item);
            return;
        }
        _firstLine = null;
        _logShown = "";
        _area?.Demo(step);
    }

    /// How much of an item the player has in hand: what is carried plus what sits in the bench's pack.
    public float Carried(string item) => Pack(item) + Stored(item);

    /// <summary>
    /// An item not carried gives the default entry, so 0 kg.
    /// </summary>
    public float Pack(string item)
        => _client!.Inventory.FirstOrDefault(e => e.item == item).kg;

    public float Stored(string item)
    {
        var state = State;
        // No open bench means nothing stored. Only contents in the pack place count.
        return state is null ? 0 : state.Contents.Where(c => c.Place == StationPlace.Pack && c.Item == item).Sum(c => c.Kg);
    }

    public void Say(string text)
    {
        if (text.Length == 0) return;
        // An empty owner marks your own note. RefreshLog shows such a line in gold with no owner
        // label.
        _personal.Add(new StationLogLine("", text));
        _logShown = "";
        // Only one pointer note is up at a time. A new one replaces the last.
        if (GodotObject.IsInstanceValid(_pointerNote)) _pointerNote!.QueueFree();
        var label = BenchStyle.Label(text, 13, BenchStyle.AccentText, wrap: true);
        // The width grows about 7 px per character. For example, 20 characters give 152 px, and 50
        // or more reach the 360 cap.
        label.CustomMinimumSize = new Vector2(Math.Min(360, 12 + text.Length * 7), 0);
        _pointerNote = Picker(label);
        _pointerNote.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(_pointerNote);
        _pointerNote.ResetSize();
        var viewport = GetViewport().GetVisibleRect().Size;
        var atPointer = GetViewport().GetMousePosition() + new Vector2(16, 18);
        _pointerNote.Position = new Vector2(
            Math.Clamp(atPointer.X, 8, viewport.X - _pointerNote.Size.X - 8),
            Math.Clamp(atPointer.Y, 8, viewport.Y - 60));
        // The note is captured so that this timer frees only this note. A later Say may already
        // have freed it, or replaced _pointerNote with a new one. processAlways lets the timer run
        // even while the tree is paused.
        var note = _pointerNote;
        GetTree().CreateTimer(2.5, processAlways: true).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(note)) note.QueueFree();
        };
    }

    public void AskAmount(string item, Vector2 at, Action<float> done, bool grams = false, bool packOnly = false)
    {
        float have = packOnly ? Pack(item) : Carried(item);
        // With nothing in hand, done is never called.
        if (have <= 0) { Say("You aren't carrying any."); return; }

        // A counted part goes in as whole pieces, never in grams.
        float unit = _client!.Items.Contains(item) ? (float)_client.Items[item].UnitKg : 0;
        if (unit > 0) grams = false;
        // Shift takes it all. Ctrl takes one part, the smallest gram pick, or 20 kg.
        if (Input.IsKeyPressed(Key.Shift)) { done(have); return; }               // All
        // For example, with 3 kg of an item that has no unit and no grams, Ctrl sends 3.
        if (Input.IsKeyPressed(Key.Ctrl)) { done(Math.Min(have, unit > 0 ? unit : (grams ? GramChoices[0].kg : 20f))); return; } // one part, or 20 kg

        void Pick(string choice, float kg)
        {
            _lastChoice = choice;
            ClosePicker();
            // Every pick is capped at what is in hand, so "5 kg" with 2 kg carried sends 2. A pick
            // of zero just closes the picker.
            if (kg > 0) done(Math.Min(have, kg));
        }

        ClosePicker();
        string name = _client.Items.Contains(item) ? _client.Items[item].Name : item;
        var column = BenchStyle.Column(8);
        column.AddChild(BenchStyle.Label(unit > 0 ? name + ": how many?" : name + ": how much?", 13, BenchStyle.Bright));
        // For example, 2.5 kg carried at 0.5 kg a part reads "You carry 5".
        var have_label = unit > 0 ? FormattableString.Invariant($"You carry {Math.Round(have / unit):0}")
                       : "You carry " + BenchStyle.Kg(have);
        column.AddChild(BenchStyle.Label(have_label, 12, BenchStyle.Muted));

        var choices = new HFlowContainer();
        choices.AddThemeConstantOverride("h_separation", 5);
        choices.AddThemeConstantOverride("v_separation", 5);
        // The default _lastChoice is "all", so All is highlighted the first time. In gram mode All
        // comes last.
        var picks = unit > 0
            ? new[] { ("all", "All", have), ("1", "1", unit), ("5", "5", 5 * unit) }
            : !grams
                ? new[] { ("all", "All", have), ("half", "Half", have / 2), ("5", "5 kg", 5f), ("20", "20 kg", 20f) }
                : GramChoices.Append(("all", "All", have)).ToArray();
        foreach (var (key, label, kg) in picks)
        {
            // Only one button can be highlighted. A typed amount sets "typed", which matches no
            // button.
            choices.AddChild(BenchStyle.Button(label, () => Pick(key, kg), primary: key == _lastChoice));
        }
        choices.AddChild(BenchStyle.Button("Cancel", ClosePicker));
        column.AddChild(choices);

        // Exact amounts are typed into a field.
        var entry = BenchStyle.Row(6);
        var field = BenchStyle.Field(unit > 0 ? "count" : (grams ? "g" : "kg"), 80);
        field.TextSubmitted += text =>
        {
            // A comma is read as the decimal point, so "2,5" is 2.5. Text that doesn't parse, or a
            // value of zero or less, is ignored and the picker stays open.
            if (!float.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float amount) || amount <= 0) return;
            if (unit > 0)
            {
                // For example, 2.7 becomes 2. Anything below 1 becomes 0 and is refused.
                amount = MathF.Floor(amount);           // a count of parts, never a fraction of one
                if (amount < 1)
                {
                    Say("Parts go in whole: type how many, 1 or more.");
                    return;
                }
            }
            // Typed counts and grams become kilograms. For example, 3 parts of 0.2 kg give 0.6 kg,
            // and 250 g gives 0.25 kg.
            Pick("typed", unit > 0 ? amount * unit : (grams ? amount / 1000f : amount));
        };
        entry.AddChild(field);
        entry.AddChild(BenchStyle.Label(unit > 0 ? "then Enter" : (grams ? "g, then Enter" : "kg, then Enter"), 12, BenchStyle.Muted));
        column.AddChild(entry);

        ShowPicker(column, at);

        // The field takes the keyboard so an amount can be typed straight away.
        field.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// A short question on a panel of its own, answered by buttons.
    public void Choose(string question, IReadOnlyList<(string label, Action done)> answers, Vector2 at)
    {
        ClosePicker();
        var column = BenchStyle.Column(8);
        var asked = BenchStyle.Label(question, 13, BenchStyle.Bright, wrap: true);
        asked.CustomMinimumSize = new Vector2(230, 0);
        column.AddChild(asked);
        var choices = new HFlowContainer();
        choices.AddThemeConstantOverride("h_separation", 5);
        choices.AddThemeConstantOverride("v_separation", 5);
        for (int i = 0; i < answers.Count; i++)
        {
            var answer = answers[i].done;
            // The answer is copied into a local on each pass because a for loop shares one i
            // across iterations. A lambda that used answers[i] would read the value i has after
            // the loop ends.
            choices.AddChild(BenchStyle.Button(answers[i].label, () => { ClosePicker(); answer(); }, primary: i == 0));
        }
        choices.AddChild(BenchStyle.Button("Cancel", ClosePicker));
        column.AddChild(choices);
        ShowPicker(column, at);
    }

    private void ShowPicker(VBoxContainer column, Vector2 at)
    {
        _picker = Picker(column);
        _picker.CustomMinimumSize = new Vector2(250, 0);
        AddChild(_picker);
        _picker.ResetSize();
        var viewport = GetViewport().GetVisibleRect().Size;
        // The clamp leaves room for a picker about 260 px wide and 160 px tall.
        _picker.Position = new Vector2(Math.Clamp(at.X, 8, viewport.X - 260), Math.Clamp(at.Y, 8, viewport.Y - 160));
    }

    private void ClosePicker()
    {
        // QueueFree frees the picker later, so the field is cleared now for the Esc check to see
        // no picker.
        _picker?.QueueFree();
        _picker = null;
    }

    /// Drop the dialogs. All of them go when you move to another bench's window; otherwise only the
    /// dismissed ones go.
    private void FreeDialogs(bool all)
    {
        // GetChildren(false) leaves out internal children, so only dialogs this layer added
        // directly are considered.
        foreach (var dialog in GetChildren(false).OfType<AcceptDialog>())
        {
            if (all || !dialog.Visible)
            {
                // This runs every frame, so dialogs already queued for deletion are skipped.
                if (!dialog.IsQueuedForDeletion()) dialog.QueueFree();
            }
        }
    }

    /// Rebuild the bodies that a new bench brings with it in the three positions.
    private void Show(StationKind kind)
    {
        // The carry column is built once in _Ready, so it is kept while everything else an area
        // added is freed.
        foreach (Node child in _centre!.GetChildren().Concat(_right!.GetChildren()).Concat(_left!.GetChildren().Where(c => c != _carry)))
            child.QueueFree();

        // Any kind not listed falls to the electronics area.
        _area = kind switch
        {
            StationKind.Furnace => new FurnaceArea(this),
            StationKind.Still => new StillArea(this),
            StationKind.Tools => new ToolBenchArea(this),
            StationKind.Tester => new TesterArea(this),
            StationKind.Smithy => new SmithyArea(this),
            StationKind.WashingTable or StationKind.Sluice or StationKind.StoneMortar => new WashingArea(this, kind),
            StationKind.Flue => new FlueArea(this),
            StationKind.Chemistry => new ChemistryArea(this),
            _ => new ElectronicsArea(this),
        };
        _centre.AddChild(_area.Centre);
        _right!.AddChild(_area.Right);
        if (_area.Left is { } left)
        {
            left.Visible = false;       // until an area asks for the box
            _left!.AddChild(left);
        }

        ((BenchGlyph)_glyph!).Kind = kind;
        _close!.TooltipText = "Close (" + Controls.KeyName("interact") + " or Esc)";
        _carryHint!.Text = _area.CarryHint;
        // Clearing _carryShown makes the new area's hints and highlights show at once.
        _carryShown = "";
        ShowFirstLine(false);
    }

    /// Put up (or refresh) this bench's first-time line. A player sees it once per bench kind, and
    /// the kinds already seen are saved. The ? button always brings it back.
    private void ShowFirstLine(bool force)
    {
        if (_area is null || _kind is not { } kind) return;
        var seen = Preferences.Current.SeenBenches;
        // Forcing shows the line even for a kind already seen. Saving still happens only the first
        // time.
        if (!force && seen.Contains(kind.ToString())) return;
        _firstLine = _area.FirstLine;
        if (!seen.Contains(kind.ToString()))
        {
            seen.Add(kind.ToString());
            Preferences.Current.SaveSeen();
        }
        _logShown = "";
    }

    /// Who built the bench and who has it open, shown under its name. The player's own name is left out of the list.
    private string Subtitle(StationStateMessage station)
    {
        var parts = new List<string>();
        string me = _client!.Name;
        // An empty BuiltBy is left out. Names are compared without regard to case.
        if (station.BuiltBy.Length > 0)
            parts.Add(station.BuiltBy.Equals(me, StringComparison.OrdinalIgnoreCase)
                ? "built by you" : "built by " + station.BuiltBy);
        if (_area?.Subtitle is { Length: > 0 } mine) parts.Add(mine);
        var watchers = station.Watching.Where(w => !w.Equals(me, StringComparison.OrdinalIgnoreCase)).ToList();
        if (watchers.Count > 0)
            parts.Add(string.Join(" and ", watchers) + " " + (watchers.Count == 1 ? "has" : "have") + " it open too");
        return string.Join(" · ", parts);
    }

    /// Your belongings, each as a pictured slot in the grid. A click hands the item to the bench's
    /// area and a right click opens its menu. A double click puts all of it in.
    private void RefreshCarry()
    {
        var inventory = _client!.Inventory;
        // With no area, every carried item counts as useful.
        var useful = inventory.Select(e => e.item).Where(i => _area?.UsefulHere(i) ?? true).ToHashSet();
        _carryHint!.Text = _area?.CarryHint ?? "";
        // The slots are rebuilt only when this key changes. It holds each item with its mass to
        // the gram, the useful-first toggle, the area's own signature and the count of known
        // items. Clearing _carryShown forces a rebuild on the next frame.
        string key = string.Join("|", inventory.Select(e => FormattableString.Invariant($"{e.item}:{e.kg:0.000}"))) + _usefulFirst + _area?.CarrySignature + "#" + _client.Items.All.Count;
        _load!.Text = MassText.OfWhole(_client.CarriedKg, 100000);
        _loadBar!.Value = _client.CarriedKg;
        if (key == _carryShown) return;
        _carryShown = key;
        foreach (var child in _carryGrid!.GetChildren()) child.QueueFree();

        // OrderBy is stable, so the inventory order is kept inside the useful group and inside the
        // rest.
        var shown = _usefulFirst ? inventory.OrderBy(e => useful.Contains(e.item) ? 0 : 1).ToList() : inventory.ToList();
        // At least 12 cells, rounded up to whole rows of four. For example, 5 items give 12 cells,
        // and 13 items give 4 rows, so 16 cells.
        int cells = Math.Max(CarryDisplayCells, (int)Math.Ceiling(shown.Count / (double)CarryColumns) * CarryColumns);
        for (int i = 0; i < cells; i++)
        {
            // Cells past the inventory are empty slots with no drag data and no handlers.
            var (item, kg) = i < shown.Count ? shown[i] : ("", 0f);
            // Carried slots drag with an "inv|" prefix, and the carry panel's drop target takes
            // only "bench|" data. A carried item dropped back on its own panel therefore does
            // nothing.
            var slot = new ItemSlot(56) { DragData = item.Length > 0 ? $"inv|{item}" : "" };
            slot.Show(_client, item, kg, "", item.Length > 0 && (_area?.IsChosen(item) ?? false));
            slot.Dimmed = _usefulFirst && item.Length > 0 && !useful.Contains(item);
            if (item.Length > 0)
            {
                string key2 = item;
                slot.TooltipText = (_area?.Tip(key2, kg) ?? slot.TooltipText) + ItemSlot.Remembered(_client, key2);
                slot.Clicked += (button, _) =>
                {
                    if (button == MouseButton.Right) { CarryMenu(key2); return; }
                    _area?.CarryClicked(key2);
                    // This forces a rebuild so the chosen highlight follows the click.
                    _carryShown = "";
                };
                slot.DoubleClicked += () => _area?.PutAll(key2);
            }
            _carryGrid.AddChild(slot);
        }
    }

    /// The menu for a carried item. It holds the bench's own choices for it, an analysis when a
    /// spectrometer is carried, and a note in the notebook.
    private void CarryMenu(string item)
    {
        var choices = (_area?.CarryChoices(item) ?? Array.Empty<(string, Action)>()).ToList();
        // The spectrometer itself is not offered for analysis.
        if (_client!.SpectrometerCarried is { } spectro && ItemRegistry.TypeKey(item) != "spectrometer")
            choices.Add(("Analyse", () => _client.AnalyseCarried(spectro, item)));
        if (Notebook is { } notebook && Substances.OfItem(_client.Items, item) is { } substance)
            choices.Add(("Write a note", () => notebook.WriteAbout(substance)));
        // With no choices, no menu opens.
        if (choices.Count > 0) Menu(choices);
    }

    /// A pointer menu of short choices, each with its own action.
    public void Menu(IReadOnlyList<(string label, Action action)> choices)
    {
        _menu!.Clear();
        for (int i = 0; i < choices.Count; i++) _menu.AddItem(choices[i].label, i);
        // Ids are list indices. Each call replaces the handler, so a pick always runs against the
        // list shown last.
        _menuChoice = id => choices[id].action();
        _menu.Position = (Vector2I)GetViewport().GetMousePosition();
        _menu.Popup();
    }

    /// The three newest log lines, the bench's own and your notes, one label each. A brand-new
    /// bench's first-time line takes the log's place until it is acknowledged.
    private void RefreshLog()
    {
        // The bench's lines come first and your last three notes after them, so a note always
        // counts as newer than any bench line. The last eight are reversed to put the newest
        // first, and three are shown. For example, with bench lines B1..B5 and notes N1, N2, the
        // panel shows N2, N1, B5.
        var lines = _client!.StationLog.Concat(_personal.TakeLast(3)).TakeLast(8).Reverse().Take(3).ToList();
        string key = string.Join("|", lines) + _firstLine;
        if (key == _logShown) return;
        _logShown = key;
        foreach (var line in _log!.GetChildren()) line.QueueFree();

        if (_firstLine is { } first)
        {
            var said = BenchStyle.Label(first, 13, BenchStyle.Gold, wrap: true);
            said.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            var got = BenchStyle.Button("Got it", () => { _firstLine = null; _logShown = ""; }, primary: true);
            _log.AddChild(said);
            _log.AddChild(Centred(got));
            return;                                 // until it's acknowledged, this is the whole panel
        }

        foreach (var (owner, text) in lines)
        {
            var row = BenchStyle.Row(6);
            if (owner.Length > 0) row.AddChild(BenchStyle.Label(owner, 12, BenchStyle.Faint, italic: true));
            var said = BenchStyle.Label(text, 13, owner.Length > 0 ? BenchStyle.Muted : BenchStyle.Gold);
            said.ClipText = true;                   // one line each: the full sentence rests in the
            said.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            said.TooltipText = text;                // tooltip
            said.MouseFilter = Control.MouseFilterEnum.Pass;
            said.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(said);
            row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _log.AddChild(row);
        }
    }

    /// <summary>Drag data for something lifted off the bench: "bench|" and the thing, which a drop back
    /// on the carry panel takes out.</summary>
    public Variant Drag(Control from, string thing) => "bench|" + thing;

    /// A drag fell back on the carry panel: take the bench's item back.
    private void TakeBack(string data)
    {
        // Everything after the last '|' is the item, so "bench|x" gives "x". Data with no '|' is
        // used whole.
        string item = data[(data.LastIndexOf('|') + 1)..];
        if (_area is { } area) area.TakeBack(item);
        else Act(StationCommand.TakeBack, item);
    }

    private static MarginContainer Margins(int x, int y)
    {
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", x);
        margin.AddThemeConstantOverride("margin_right", x);
        margin.AddThemeConstantOverride("margin_top", y);
        margin.AddThemeConstantOverride("margin_bottom", y);
        return margin;
    }

    private static CenterContainer Centred(Control control)
    {
        var centre = new CenterContainer();
        centre.AddChild(control);
        return centre;
    }

    private static PanelContainer Picker(Control content)
    {
        var picker = new PanelContainer { ThemeTypeVariation = "Picker" };
        picker.AddChild(content);
        return picker;
    }
}
