/*
 * Runs the bench tab where a head or blade and a handle are put together into a tool, and where a
 * finished tool is taken apart, sharpened or lashed again. Parts chosen from the left column or
 * dragged onto the board are kept by slot in `_placed`. Each change reruns `ChooseFastening`,
 * which asks `Fitting.Check` (through `Verdict`) which fastening kinds and sizes fit the pair.
 * `Refresh` then rebuilds the column, the fastening cards and the readings. `Update` keeps the
 * latest station state and rebuilds only when a change key differs; `Tick` moves the progress bar
 * every frame. Every action is sent as a `StationCommand` through the bench screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;
using static Godot.Control;

namespace Brarato.Client;

/// <summary>
/// How a blade or head is put on and off a handle, which fastening does it, and what the finished
/// tool weighs and reads as. The bench math says which fastenings a pair allows, how hard each
/// one holds it there, and how much of a blow reaches the rock; fitting it is one job for the
/// server, the way mending it is one verb.
/// </summary>
public sealed class AssembleTab
{
    /// <summary>
    /// Fastening kinds in the order their cards are laid out. `ChooseFastening` re-sorts them by
    /// joint rigidity, and any kind the item registry doesn't know is skipped everywhere.
    /// </summary>
    private static readonly string[] Order = ["wedge", "pin", "rivet", "cord"];
    /// <summary>
    /// Colours for a card's verdict line: `Allowed` when the fastening fits, `Missing` when it
    /// doesn't.
    /// </summary>
    private static readonly Color Allowed = new("#9bc48a"), Missing = new("#d79a7a");
    private readonly ToolBenchArea _bench;
    private readonly VBoxContainer _left = BenchStyle.Column(7);
    private readonly VBoxContainer _heads = BenchStyle.Column(5);
    private readonly VBoxContainer _handles = BenchStyle.Column(5);
    private readonly VBoxContainer _carried = BenchStyle.Column(5);
    private readonly VBoxContainer _centre = BenchStyle.Column(10);
    private readonly AssemblyBoard _board;
    private readonly VBoxContainer _right = BenchStyle.Column(8);
    private readonly GridContainer _cards = new() { Columns = 4 };
    private readonly Label _toolName = BenchStyle.Label("", 15, BenchStyle.Bright, false, true);
    /// <summary>
    /// These four are set in the constructor by `Reading`, which also adds each one's row to the
    /// right column.
    /// </summary>
    private readonly Label _length, _weight, _balance, _joint;
    private readonly Label _jointNote = BenchStyle.Label("", 12, BenchStyle.Faint, false, true);
    private readonly Label _putNote = BenchStyle.Label("", 12, BenchStyle.Faint, false, true);
    private readonly Button _put, _saveBlueprint;
    private readonly LineEdit _blueprintName = BenchStyle.Field("Name it", 160);
    private readonly Label _blueprintNote = BenchStyle.Label("", 12, BenchStyle.Faint, false, true);
    private readonly ProgressBar _progress = BenchStyle.Bar();
    private readonly Label _status = BenchStyle.Label("", 12, BenchStyle.Muted);
    private readonly Label _chosenTool = BenchStyle.Label("", 12, BenchStyle.Muted, false, true);
    private readonly Button _takeApart, _sharpen, _lash;
    /// <summary>
    /// Maps a slot key ("head" or "handle") to the item key placed there. Being a dictionary, it
    /// holds at most one part per slot, and placing another part replaces the first.
    /// </summary>
    private readonly Dictionary<string, string> _placed = [];
    /// <summary>
    /// The size last chosen for each fastening kind. A kind with no entry here falls back to its
    /// first size in `SizeOf`.
    /// </summary>
    private readonly Dictionary<string, string> _sizes = [];
    private string _fastening = "wedge";
    /// <summary>
    /// `_material` is the `MadeOf` that `FasteningCarried` prefers, or null for no preference.
    /// `_tool` is the finished tool picked in the column for take apart, sharpen or lash.
    /// </summary>
    private string _material, _tool;
    /// <summary>
    /// Created lazily on the first visible `Update`, because it needs the bench's outline cache.
    /// </summary>
    private OutlineCache.Watch? _outlinesShown;
    private StationStateMessage? _state;
    /// <summary>
    /// Both scroll wrappers are built the first time `Centre` or `Right` is read.
    /// </summary>
    private ScrollContainer _rightScroll, _centreScroll;
    /// <summary>
    /// The last change keys built by `Update` and `Tick`. A new key that matches the stored one
    /// skips the rebuild or redraw.
    /// </summary>
    private string _shown = "", _boardShown = "";

    /// <summary>
    /// Order matters: `Put` tries the head slot first, so a part that fits both slots goes on as a
    /// head.
    /// </summary>
    public IReadOnlyList<(string Key, string Name)> Slots { get; } = [("handle", "Handle"), ("head", "Head or blade")];

    public AssembleTab(ToolBenchArea bench)
    {
        // The left column stacks three lists (heads, handles, finished tools) inside one scroll,
        // with a hint under them.
        _bench = bench;
        VBoxContainer parts = BenchStyle.Column(7);
        parts.AddChild(BenchStyle.Heading("Heads and blades"));
        parts.AddChild(_heads);
        parts.AddChild(BenchStyle.Heading("Handles"));
        parts.AddChild(_handles);
        parts.AddChild(BenchStyle.Heading("Tools and weapons"));
        parts.AddChild(_carried);
        _left.AddChild(BenchStyle.Scroll(parts, 6));
        _left.AddChild(BenchStyle.Label("Click a part to put it on the board, or drag it there: what you carry and what's on your shelf. Fastenings are made on the Make tab.", 12, BenchStyle.Faint, false, true));
        // The board is given this tab. It stretches to fill the height the centre column leaves
        // over.
        _board = new AssemblyBoard(this) { CustomMinimumSize = new Vector2(0, 200), SizeFlagsVertical = SizeFlags.ExpandFill };
        PanelContainer board = BenchStyle.Slate(_board);
        board.SizeFlagsVertical = SizeFlags.ExpandFill;
        _centre.AddChild(board);
        _centre.AddChild(BenchStyle.Heading("How to fasten them"));
        _cards.AddThemeConstantOverride("h_separation", 8);
        _cards.AddThemeConstantOverride("v_separation", 8);
        _centre.AddChild(_cards);
        HBoxContainer testRow = BenchStyle.Row(10);
        // Each drop strip passes the dropped item's key to its action. That action is the same
        // method the right column's buttons call.
        testRow.AddChild(Zone("Take apart: drop a tool or weapon here. Its parts go on your shelf, and its fastening as far as it can.", TakeApart));
        testRow.AddChild(Zone("Sharpen: drop a tool or weapon here. A whetstone you carry grinds its points and edges back as drawn.", Sharpen));
        _centre.AddChild(testRow);

        _right.AddChild(BenchStyle.Heading("It will be"));
        _toolName.CustomMinimumSize = new Vector2(200, 0);
        _right.AddChild(_toolName);
        // `Reading` appends as it goes, so these four rows sit between the tool name and the joint
        // note, in this order.
        _length = Reading("Length"); _weight = Reading("Weight"); _balance = Reading("Balance point"); _joint = Reading("Joint");
        _right.AddChild(_jointNote);
        _right.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });
        _put = BenchStyle.Button("Put together (Enter)", PutTogether, true);
        _right.AddChild(_put);
        _right.AddChild(_putNote);
        _right.AddChild(_progress);
        _right.AddChild(_status);
        _right.AddChild(BenchStyle.Heading("Save as blueprint"));
        _blueprintName.MaxLength = 40;
        // Every edit to the name reruns `ShowBlueprint`, so the button's label and its disabled
        // state follow the text. Pressing Enter in the field saves.
        _blueprintName.TextChanged += (_) => ShowBlueprint();
        _blueprintName.TextSubmitted += (_) => SaveBlueprint();
        _right.AddChild(_blueprintName);
        _saveBlueprint = BenchStyle.Button("Save as blueprint", SaveBlueprint);
        _right.AddChild(_saveBlueprint);
        _right.AddChild(_blueprintNote);
        _right.AddChild(BenchStyle.Heading("A tool or weapon here"));
        _right.AddChild(_chosenTool);
        HBoxContainer testButtons = BenchStyle.Row(6);
        // With no tool picked, these pass an empty string, and `TakeApart` and `Sharpen` answer
        // that with a prompt instead of a command.
        _takeApart = BenchStyle.Button("Take apart", () => TakeApart(_tool ?? ""));
        _sharpen = BenchStyle.Button("Sharpen", () => Sharpen(_tool ?? ""));
        _takeApart.SizeFlagsHorizontal = _sharpen.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        testButtons.AddChild(_takeApart);
        testButtons.AddChild(_sharpen);
        _right.AddChild(testButtons);
        // Sends the re-lash command straight away. `ShowReadings` shows this button only for a
        // picked tool whose fastening loosens and has a fastened entry in the station state.
        _lash = BenchStyle.Button("Lash again", () => _bench.Screen.Act(StationCommand.SecureHarness, _tool ?? ""));
        _right.AddChild(_lash);
        _right.AddChild(BenchStyle.Label("No damage or digging figures: try it on something.", 12, BenchStyle.Faint, false, true));
        // Fills the columns and readings once, before any station state has arrived.
        Refresh();
    }

    public Control Left => _left;
    public Control Centre
    {
        get
        {
            // The first read wraps the centre in a scroll. It also makes the scroll's first child
            // and the centre expand vertically, so the board can grow.
            if (_centreScroll is null)
            {
                _centreScroll = BenchStyle.Scroll(_centre, 6);
                _centreScroll.GetChild<Control>(0).SizeFlagsVertical = SizeFlags.ExpandFill;
                _centre.SizeFlagsVertical = SizeFlags.ExpandFill;
            }
            return _centreScroll;
        }
    }
    public Control Right => _rightScroll ??= BenchStyle.Scroll(_right, 6);
    public GameClient Client => _bench.Client;
    /// <summary>What is on the board by slot: "head" or a blade, "handle".</summary>
    public IReadOnlyDictionary<string, string> Placed => _placed;
    /// <summary>A head or blade that makes a sword or a spear.</summary>
    public bool Long => _placed.TryGetValue("head", out string? head) && Client.Items.Contains(head) && ShapeOf(head)?.Makes is "sword" or "spear";
    /// <summary>The fastening that would hold the board as it stands: chosen and fits. Null, or Put together is refused.</summary>
    public string FastenedWith => Verdict(_fastening, SizeOf(_fastening))?.Fits == true ? _fastening : null;

    /// <summary>
    /// Checks that the item is registered and is a Part whose shape key resolves. The "head" slot
    /// then needs a shape that `Makes` something; any other slot name is tested as a handle,
    /// through the shape's `Handle` flag.
    /// </summary>
    public bool Fits(string slot, string item)
    {
        if (!Client.Items.Contains(item) || Client.Items[item] is not { Kind: ItemKind.Part, Shape: { } shape } || Client.Items.ShapeByKey(shape) is not { } s) return false;
        return slot == "head" ? s.Makes is not null : s.Handle;
    }

    /// <summary>Puts a part on the board, in the single slot it is the right kind of part for.</summary>
    public void Put(string item)
    {
        // When no slot fits, `FirstOrDefault` over value tuples gives a default tuple whose `Key`
        // is null, which is why the next line checks for null.
        string? slot = Slots.FirstOrDefault(s => Fits(s.Key, item)).Key;
        if (slot is not null) Place(slot, item);
        else _bench.Screen.Say("That isn't a head, a blade or a handle.");
    }

    public void Place(string slot, string item)
    {
        // The refusal names the part and the slot it needed, or asks for a part when the item
        // isn't registered at all.
        if (!Fits(slot, item))
            _bench.Screen.Say(!Client.Items.Contains(item)
                ? "Choose a part first."
                : $"That {Client.Items[item].Name.ToLowerInvariant()} doesn't go there: {(slot == "head" ? "a head or blade" : "a handle")} does.");
        else
        {
            // Whether a fastening fits depends on both parts, so every placement picks the
            // fastening again before redrawing.
            _placed[slot] = item;
            ChooseFastening();
            Refresh();
        }
    }

    public void Clicked(string slot)
    {
        // Clicking a slot on the board clears it. The tab refreshes only when something was
        // actually removed.
        if (_placed.Remove(slot)) Refresh();
    }

    /// <summary>Puts the head and the handle together with the chosen fastening, if the bench math says the pair allow it.</summary>
    public void PutTogether()
    {
        // `Key` needs a carried fastening and `Blocker` needs a fitting one. The board is cleared
        // locally as soon as the command is sent; the server's reply is not awaited.
        if (Key() is { } key && Blocker() is null)
        {
            _bench.Screen.Act(StationCommand.Assemble, key);
            _placed.Clear();
            Refresh();
        }
        else
            _bench.Screen.Say(Blocker() ?? "Put a head and a handle on the board first.");
    }

    /// <summary>Puts the first head and the first handle you carry on the board, for shooting a frame: a
    /// verb the game presses, like Put together, not keys you would have to know.</summary>
    public void DemoPlace()
    {
        // For each slot in turn, takes the first item at hand that fits it. Each `Place` call
        // reruns `ChooseFastening`, so the fastening is chosen against both parts once the handle
        // lands.
        foreach ((string slot, _) in Slots)
            if (_bench.AtHand().Select(e => e.Item).FirstOrDefault(e => Fits(slot, e)) is { } item) Place(slot, item);
    }

    /// <summary>Fills the blueprint name, for a frame. The field itself stays there to be seen.</summary>
    public void DemoName(string name)
    {
        _blueprintName.Text = name;
        ShowBlueprint();
    }

    /// <summary>Saves the assembly as a blueprint the way its Save as blueprint button does, so a frame can see it land.</summary>
    public void DemoSave() => SaveBlueprint();

    /// <summary>The key the boxes add up to for a blueprint, or null while they do not add up to one that fits.</summary>
    private string BlueprintKey()
    {
        // Unlike `Key`, this does not need the fastening to be carried, because a blueprint names
        // a fastening item and does not use one.
        if (!_placed.TryGetValue("head", out string? head) || !_placed.TryGetValue("handle", out string? handle)
            || Verdict(_fastening, SizeOf(_fastening))?.Fits != true) return null;
        string size = SizeOf(_fastening);
        // Prefers a carried fastening item. Otherwise a cord is named without a material. Any
        // other kind tries "wood", then each bench material, then "rudane", taking the first key
        // the registry holds. For a pin at size s, `FasteningKey("pin", s, "wood")` is tried
        // first. If no candidate is registered, there is no key and nothing can be saved.
        string fastening = FasteningCarried(_fastening, size)
            ?? (Type(_fastening).IsCord ? ItemRegistry.FasteningKey(_fastening, size)
                : new[] { "wood" }.Concat(_bench.Materials().Select(m => m.Item)).Append("rudane")
                    .Select(m => ItemRegistry.FasteningKey(_fastening, size, m)).FirstOrDefault(Client.Items.Contains));
        return fastening is null ? null : ItemRegistry.ToolKey(head, handle, fastening);
    }

    /// <summary>The Save as blueprint button stays idle until the boxes add up to a fitting tool and a name; the note under it says what is still missing or, once those are met, whether this saves anew or over a name already taken.</summary>
    private void ShowBlueprint()
    {
        // The name is cleaned before use, and existing names are matched ignoring case, so "Axe"
        // and "axe" count as one blueprint.
        string name = PartTemplates.CleanName(_blueprintName.Text);
        bool exists = Client.Blueprints.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
        string label = exists ? "Save changes to the blueprint" : "Save as blueprint";
        if (_saveBlueprint.Text != label) _saveBlueprint.Text = label;
        // A knapped head blocks saving whatever else is on the board, so its note comes first.
        bool knapped = _placed.TryGetValue("head", out string? head) && Client.Items.Contains(head) && Knapping.IsKnapped(Client.Items, Client.Items[head]);
        string note = knapped ? "A knapped head is knapped by hand: it can't be made in one click."
            : BlueprintKey() is null ? "Put a head and a handle on the board, fastened as they allow, to save them as your own blueprint."
            : name.Length == 0 ? "Name it to save it as your blueprint: made again under Make in one click, from raw materials, its metal from bars."
            : exists ? $"Updates your blueprint \"{name}\"." : $"Saves a new blueprint called \"{name}\", made under Make in one click.";
        if (_blueprintNote.Text != note) _blueprintNote.Text = note;
        // Disabled for the same three reasons the note gives: a knapped head, no fitting key, or
        // no name.
        _saveBlueprint.Disabled = knapped || BlueprintKey() is null || name.Length == 0;
    }

    private void SaveBlueprint()
    {
        string name = PartTemplates.CleanName(_blueprintName.Text);
        if (BlueprintKey() is not { } forge) _bench.Screen.Say("Put a head and a handle on the board, fastened as they allow, first.");
        else if (name.Length == 0)
        {
            _bench.Screen.Say("Name it first: the name is how you find it again.");
            _blueprintName.GrabFocus();
        }
        else if (!Client.Blueprints.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
            && Client.Blueprints.Count >= 60)
            _bench.Screen.Say($"You have {60} blueprints saved: forget one under Make first.");
        else
        {
            // Sends the tool key with the cleaned name. Releasing focus keeps Enter from
            // resubmitting from the field.
            _bench.Screen.Act(StationCommand.MakeBlueprint, forge, text: name);
            _blueprintName.ReleaseFocus();
        }
    }

    /// <summary>Whether an item is on your shelf, and whether you also carry it.</summary>
    private string Where(string item) => _bench.Screen.Stored(item) > 0
        ? _bench.Screen.Pack(item) > 0 ? "carried and on your shelf · " : "on your shelf · " : "";

    /// <summary>
    /// The state is always stored, so `Tick` and `ToolText` can read it. The rebuild is skipped
    /// while the centre column is hidden.
    /// </summary>
    public void Update(StationStateMessage state)
    {
        _state = state;
        if (!_centre.IsVisibleInTree()) return;
        _outlinesShown ??= new OutlineCache.Watch(_bench.Outlines);
        // The change key joins each item at hand with its weight to three decimals (for example
        // "haft:1.200"), each fastened tool's looseness, the bench queue and the blueprints
        // version. Any change to these, or outlines newly read, triggers a rebuild.
        string key = string.Join("|", _bench.AtHand().Select(e => FormattableString.Invariant($"{e.Item}:{e.Kg:0.000}")))
            + string.Join("|", state.Fastened.Select(l => FormattableString.Invariant($"{l.Tool}:{l.Looseness:0.00}")))
            + string.Join("|", state.Queue.Select(j => $"{j.Kind}:{j.Item}"))
            + "#" + Client.BlueprintsVersion;
        if (key != _shown || _outlinesShown.Due)
        {
            _shown = key;
            _outlinesShown.Shown();
            // Copied to a list first, because entries are removed from `_placed` while looping.
            // Parts no longer available are dropped from the board.
            foreach ((string slot, string item) in _placed.ToList()) if (Have(item) <= 0) _placed.Remove(slot);
            // Clears the picked tool once it is no longer available.
            if (_tool != null && Have(_tool) <= 0) _tool = null;
            Refresh();
        }
    }

    public void Tick(double delta)
    {
        // The job being worked is `Queue[InHand]`, but only while that index is inside the queue.
        StationJob? job = _state is { } st && st.InHand < st.Queue.Count ? st.Queue[st.InHand] : null;
        // Fraction done is progress over seconds per item, with the divisor held to at least 0.1
        // and the result capped at 1. Progress 0.15 at 0.3 s each fills half the bar. Jobs of
        // other kinds show an empty bar.
        _progress.Value = job is { Kind: BenchJobKind.TakeApart or BenchJobKind.Sharpen or BenchJobKind.Secure or BenchJobKind.Assemble }
            ? Math.Min(1, _state!.Progress / Math.Max(0.1f, job.Value.SecondsEach)) : 0;
        _status.Text = job?.Kind switch
        {
            BenchJobKind.Assemble => "Fitting the parts…",
            BenchJobKind.TakeApart => "Taking it apart…",
            BenchJobKind.Sharpen => "Sharpening…",
            BenchJobKind.Secure => "Lashing it again…",
            _ => ""
        };
        // Rechecked every frame, so the button follows outline reads and pack changes without
        // waiting for a refresh.
        _put.Disabled = Key() is null || Blocker() is not null;
        // The board key includes the item being dragged, so the board redraws as a drag starts and
        // ends. It also redraws every frame while outlines are still being read.
        string boardKey = string.Join("|", _placed.Values) + _fastening + SizeOf(_fastening) + GetDragging();
        if (boardKey != _boardShown || _bench.Outlines.Reading) { _boardShown = boardKey; _board.QueueRedraw(); }
    }

    /// <summary>The item being dragged from the column right now, or null.</summary>
    public string GetDragging()
    {
        // Drag data from the column is a string beginning "inv|", and the item key follows it.
        // "inv|x" gives "x"; any other drag gives null.
        Viewport viewport = _board.GetViewport();
        return viewport is { } v && v.GuiIsDragging() && v.GuiGetDragData().VariantType == Variant.Type.String
            && v.GuiGetDragData().AsString() is { } data && data.StartsWith("inv|", StringComparison.Ordinal)
            ? data[4..] : null;
    }

    private string Key()
    {
        // Needs both parts and a carried fastening item of the chosen kind and size, which becomes
        // the third part of the tool key.
        if (!_placed.TryGetValue("head", out string? head) || !_placed.TryGetValue("handle", out string? handle)) return null;
        string? fastening = FasteningCarried(_fastening, SizeOf(_fastening));
        return fastening is null ? null : ItemRegistry.ToolKey(head, handle, fastening);
    }

    /// <summary>
    /// The checks run in order: both parts placed, outlines read, fastening fits, fastening
    /// carried. The first that fails gives the message. Null means Put together may go ahead.
    /// </summary>
    private string Blocker()
    {
        if (!_placed.ContainsKey("head") || !_placed.ContainsKey("handle")) return "Put a head or blade and a handle on the board.";
        FitVerdict verdict = Verdict(_fastening, SizeOf(_fastening));
        if (verdict is null) return "Reading the parts' shapes…";
        if (!verdict.Fits) return verdict.Why;
        return FasteningCarried(_fastening, SizeOf(_fastening)) is null
            ? $"You have no {Type(_fastening).Name} of that size here: make one on the Make tab." : null;
    }

    /// <summary>The bench geometry's verdict on two parts for one fastening and one of its sizes, or null before their outlines are cut.</summary>
    private FitVerdict Verdict(string kind, string size)
    {
        // Null until both parts have outlines and the size key exists for this kind. The head's
        // unit weight is passed to the fit check with both parts' fittings.
        if (!_placed.TryGetValue("head", out string? head) || !_placed.TryGetValue("handle", out string? handle)
            || _bench.OutlineOfPart(head) is not { } h || _bench.OutlineOfPart(handle) is not { } g
            || Type(kind).SizeByKey(size) is not { } s) return null;
        return Fitting.Check(Type(kind), s, h.Fittings, g.Fittings, Client.Items[head].UnitKg);
    }

    private FasteningType Type(string kind) => Client.Items.FasteningByKey(kind);

    /// <summary>
    /// With no size chosen yet, the kind's first listed size is used.
    /// </summary>
    private string SizeOf(string kind) => _sizes.TryGetValue(kind, out string size) ? size : Type(kind).Sizes[0].Key;

    /// <summary>
    /// The stiffest fastening the pair allows, at the first size that fits, preferring one you
    /// also carry; without any carried, the first that fits.
    /// </summary>
    private void ChooseFastening()
    {
        // Nothing happens until both slots are filled. If nothing fits, the current fastening and
        // sizes are left as they were.
        if (!_placed.ContainsKey("head") || !_placed.ContainsKey("handle")) return;
        (string kind, string size)? any = null;
        // Kinds are sorted stiffest first. `OrderByDescending` is stable, so kinds of equal
        // rigidity keep their `Order` positions. Sizes are tried in their declared order.
        foreach (string kind in Order.Where(k => Client.Items.FasteningByKey(k) is not null).OrderByDescending(k => ToolRules.JointRigidity(Type(k).Joint)))
            foreach (FasteningSize size in Type(kind).Sizes)
                if (Verdict(kind, size.Key) is { Fits: true })
                {
                    // The first fitting pair is remembered as a fallback. The first fitting pair
                    // that is also carried wins straight away and ends the search.
                    any ??= (kind, size.Key);
                    if (FasteningCarried(kind, size.Key) is not null) { _fastening = kind; _sizes[kind] = size.Key; return; }
                }
        if (any is { } a) { _fastening = a.kind; _sizes[a.kind] = a.size; }
    }

    /// <summary>The carried item for a fastening at one size, preferring the one in the chosen material.</summary>
    private string FasteningCarried(string kind, string size)
    {
        // Listed once so the two searches don't walk the pack twice. It returns null when nothing
        // of this kind and size is carried.
        IEnumerable<string> carried = CarriedOf(kind, size).ToList();
        return carried.FirstOrDefault(key => Client.Items[key].MadeOf == _material) ?? carried.FirstOrDefault();
    }

    /// <summary>"Lash again" has nothing to be short of: any cord at all is the point of it.</summary>
    private string AnyFastening()
    {
        // Gives the first cord kind at its first size. `ShowReadings` uses it only to name the
        // finished tool when no fastening is carried; it is null when the registry has no cord.
        if (Client.Items.Fastenings.FirstOrDefault(f => f.IsCord) is not { } cord) return null;
        return ItemRegistry.FasteningKey(cord.Key, cord.Sizes[0].Key);
    }

    /// <summary>Each named fastening you carry at that size, by its own item key, in the order you carry it.</summary>
    private IEnumerable<string> CarriedOf(string kind, string size)
        => _bench.AtHand().Where(e => e.Kg > 0 && Client.Items.Contains(e.Item) && Client.Items[e.Item] is { Kind: ItemKind.Fastening } a
            && a.Fastening == kind && a.FasteningSize == size).Select(e => e.Item);

    /// <summary>
    /// How much of the item the bench counts as available. `Update` drops placed parts and the
    /// picked tool once this reaches zero.
    /// </summary>
    private float Have(string item) => _bench.Available(item);

    private ShapeType ShapeOf(string part)
    {
        // Null when the part has no shape key. Callers reach this only with a part already known
        // to be registered.
        return Client.Items[part].Shape is not { } key ? null : Client.Items.ShapeByKey(key);
    }

    private void Refresh()
    {
        // Rebuilds every panel from the current state, and redraws the board even though `Tick`
        // would catch most changes.
        ShowColumn();
        ShowCards();
        ShowReadings();
        _board.QueueRedraw();
    }

    /// <summary>Every head or blade you carry, each handle in your pack, and the tools and weapons you can take apart or sharpen.</summary>
    private void ShowColumn()
    {
        // Old rows are queued for freeing before new rows are added.
        foreach (VBoxContainer column in new[] { _heads, _handles, _carried })
            foreach (Node child in column.GetChildren()) child.QueueFree();
        ItemRegistry items = Client.Items;
        foreach ((string item, float kg) in _bench.AtHand().Where(e => e.Kg > 0 && items.Contains(e.Item)))
        {
            // Each item goes in the first list it qualifies for: head, then handle, then a
            // finished tool (an individual item with a head part). Items that are none of these
            // are not listed.
            if (items[item] is { Kind: ItemKind.Part } && Fits("head", item))
                _heads.AddChild(Entry(item, items[item].Name, PartText(item, true, kg), _placed.GetValueOrDefault("head") == item, () => Put(item)));
            else if (items[item] is { Kind: ItemKind.Part } && Fits("handle", item))
                _handles.AddChild(Entry(item, items[item].Name, PartText(item, false, kg), _placed.GetValueOrDefault("handle") == item, () => Put(item)));
            else if (items[item] is { Individual: true, HeadPart: not null } tool)
            {
                string key = item;
                // Clicking a tool picks it, and clicking it again unpicks it.
                _carried.AddChild(Entry(item, tool.Name, Where(item) + ToolText(item), _tool == key, () => { _tool = _tool == key ? null : key; Refresh(); }));
            }
        }
        // Each list that ends up without children gets its own hint.
        foreach ((VBoxContainer column, string note) in new[] { (_heads, "None here: make one on the Make or Shape tab, or knap one in your pack."), (_handles, "None here."), (_carried, "None here.") })
            if (column.GetChildCount() == 0) column.AddChild(BenchStyle.Label(note, 12, BenchStyle.Faint, false, true));
    }

    private string PartText(string part, bool head, float kg)
    {
        // The count is the carried weight over the unit weight, rounded: 2.4 kg of a 1.2 kg part
        // is "2 · ". With a zero unit weight the count is 1, and no count is shown.
        int count = Client.Items[part].UnitKg > 0 ? (int)Math.Round(kg / Client.Items[part].UnitKg) : 1;
        string prefix = count > 1 ? FormattableString.Invariant($"{count} · ") : "";
        prefix = Where(part) + prefix;
        if (_bench.OutlineOfPart(part) is not { } outline) return prefix + "reading its shape…";
        PartFit fit = outline.Fittings;
        // When the board holds a head with an unknapped eye, a handle's width is read at that
        // eye's depth, the width the eye will grip. Otherwise it is the width at its head end.
        // Only handles show this width.
        string width = _placed.TryGetValue("head", out string onOther)
            && _bench.OutlineOfPart(onOther) is { Fittings: { EyeCm: not null } eye } && !eye.Knapped
            ? FormattableString.Invariant($"{fit.AcrossWithin(eye.EyeDepthCm):0.##} cm across where the eye holds it")
            : FormattableString.Invariant($"{fit.HeadEndCm:0.#} cm at its head end");
        // Hole sizes are stored in centimetres and shown in millimetres, so a 0.8 cm hole reads "8
        // mm". A knapped head has no hole and can only be lashed.
        string hole = head
            ? (fit.Knapped ? "no hole: cord only"
                : fit.EyeCm is { } eyeCm ? FormattableString.Invariant($"an eye {eyeCm:0.#} cm")
                : fit.CrossHoleCm is { } cross ? FormattableString.Invariant($"a {cross * 10:0} mm pin hole")
                : "no hole")
            : fit.HeadEndHoleCm is { } socket ? FormattableString.Invariant($"{width} · a {socket * 10:0} mm pin hole")
            : width;
        return prefix + (head && fit.Knapped ? "knapped · " : "") + FormattableString.Invariant($"{outline.LengthCm:0} cm · {hole}");
    }

    private string ToolText(string tool)
    {
        // The part that binds the tool is named in lower case, or left blank when it is not
        // registered.
        string fit = Client.Items[tool].BindingPart is { } part && Client.Items.Contains(part) ? Client.Items[part].Name.ToLowerInvariant() : "";
        // Looseness is added only above 0.01, as a percentage: 0.25 reads "25% loose".
        return _state?.Fastened.FirstOrDefault(l => l.Tool == tool) is { Tool: not null, Looseness: > 0.01f } cord
            ? FormattableString.Invariant($"{fit} · {cord.Looseness * 100f:0}% loose") : fit;
    }

    /// <summary>Whether the tool's own fastening is one that loosens with use.</summary>
    private bool LashedWithCord(string tool)
        => Client.Items.Contains(tool) && Client.Items[tool].BindingPart is { } part && Mending.Loosens(Client.Items, part);

    private void ShowCards()
    {
        // Cards are rebuilt from scratch, one for each known kind in `Order`.
        foreach (Node child in _cards.GetChildren()) child.QueueFree();
        foreach (string kind in Order.Where(k => Client.Items.FasteningByKey(k) is not null)) _cards.AddChild(Card(kind));
    }

    private Control Card(string kind)
    {
        FasteningType type = Type(kind);
        string size = SizeOf(kind);
        FitVerdict verdict = Verdict(kind, size);
        // A card counts as workable while there is no verdict yet (parts missing or outlines still
        // being read) or when any of its sizes fits. Unworkable cards are dimmed and their size
        // chips disabled.
        bool workable = verdict is null || type.Sizes.Any(s => Verdict(kind, s.Key) is { Fits: true });
        bool chosen = _fastening == kind;
        VBoxContainer body = BenchStyle.Column(6);
        HBoxContainer top = BenchStyle.Row(6);
        Label title = BenchStyle.Label(type.Title, 13, BenchStyle.Bright);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        top.AddChild(title);
        top.AddChild(BenchStyle.Label("have " + CarriedText(kind), 11, BenchStyle.Muted, true));
        body.AddChild(top);
        Label description = BenchStyle.Label(type.Description, 12, BenchStyle.Faint, false, true);
        description.CustomMinimumSize = new Vector2(40, 34);
        body.AddChild(description);
        HFlowContainer sizes = new();
        sizes.AddThemeConstantOverride("h_separation", 4);
        sizes.AddThemeConstantOverride("v_separation", 4);
        foreach (FasteningSize s in type.Sizes)
        {
            string key = s.Key;
            // Capitalises the size's first letter, which assumes every size name has at least one
            // character.
            string caption = char.ToUpperInvariant(s.Name[0]) + s.Name[1..];
            // Chip state, in priority order: the chosen kind and size; out when the card isn't
            // workable; carried when one is at hand; otherwise idle.
            ChipState state = chosen && size == key ? ChipState.Chosen : !workable ? ChipState.Out : CarriedOf(kind, key).Any() ? ChipState.Carried : ChipState.Idle;
            Button chip = BenchStyle.Chip(caption, state, () => ChooseSize(kind, key));
            chip.Disabled = !workable;
            sizes.AddChild(chip);
        }
        body.AddChild(sizes);
        // Material chips appear only on the chosen card, and only when two or more carried items
        // match its kind and size.
        List<string> own = chosen ? CarriedOf(kind, size).ToList() : [];
        if (own.Count > 1)
        {
            HFlowContainer materials = new();
            materials.AddThemeConstantOverride("h_separation", 4);
            foreach (string key in own)
            {
                string material = Client.Items[key].MadeOf;
                // The chip shows the material's look, else the material key, else the fastening
                // item's own key.
                string look = material is not null && Client.Items.Contains(material) ? Client.Items[material].Material?.Look ?? material : key;
                // Picking a material sets the preference `FasteningCarried` follows, so that chip
                // becomes the chosen one after the refresh.
                materials.AddChild(BenchStyle.Chip(look, FasteningCarried(kind, size) == key ? ChipState.Chosen : ChipState.Carried, () => { _material = material; Refresh(); }));
            }
            body.AddChild(materials);
        }
        string verdictText = verdict is null
            ? _placed.ContainsKey("head") && _placed.ContainsKey("handle") ? "Reading the parts' shapes…" : "Put a head and a handle on the board."
            : verdict.Fits && !CarriedOf(kind, size).Any() ? verdict.Why + " You have none of this size here: make some on the Make tab." : verdict.Why;
        body.AddChild(BenchStyle.Label(verdictText, 12, verdict is null ? BenchStyle.Muted : verdict.Fits ? Allowed : Missing, false, true));
        Control panel = chosen ? BenchStyle.ChosenCardPanel(body) : BenchStyle.CardPanel(body);
        panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        panel.Modulate = workable ? Colors.White : new Color(1, 1, 1, 0.55f);
        return panel;
    }

    private string CarriedText(string kind)
    {
        FasteningType type = Type(kind);
        double total = 0;
        // Sums every carried item of this kind, across all its sizes.
        foreach ((string item, float carried) in _bench.AtHand().Where(e => Client.Items.Contains(e.Item) && Client.Items[e.Item].Fastening == kind))
        {
            ItemType i = Client.Items[item];
            // Units are the weight over unit weight, rounded. For cord, units are multiplied by
            // each size's metres, so three 2 m cords read "6 m". An item with zero unit weight
            // adds nothing.
            double count = i.UnitKg > 0 ? Math.Round(carried / i.UnitKg) : 0;
            total += type.IsCord ? count * (type.SizeByKey(i.FasteningSize ?? "")?.Metres ?? 0) : count;
        }
        return type.IsCord ? FormattableString.Invariant($"{total:0} m") : FormattableString.Invariant($"{total:0}");
    }

    /// <summary>Chooses a fastening at one size, and says why it doesn't suit the parts if it doesn't.</summary>
    private void ChooseSize(string kind, string size)
    {
        (_fastening, _sizes[kind]) = (kind, size);
        // Picking a size clears the material preference. A misfit is still chosen, and the message
        // explains why it won't fit.
        _material = null;
        if (Verdict(kind, size) is { Fits: false } verdict) _bench.Screen.Say($"{Type(kind).Title}, {Type(kind).SizeByKey(size).Name}: {verdict.Why}");
        Refresh();
    }

    private void ShowReadings()
    {
        FitVerdict verdict = Verdict(_fastening, SizeOf(_fastening));
        // The name preview falls back to any cord when nothing of the chosen kind is carried, so
        // the tool can be named before its fastening is made.
        string tool = _placed.TryGetValue("head", out string head) && _placed.TryGetValue("handle", out string handle)
            && (FasteningCarried(_fastening, SizeOf(_fastening)) ?? AnyFastening()) is { } fastening
            ? ItemRegistry.ToolKey(head, handle, fastening) : null;
        _toolName.Text = verdict is null || !verdict.Fits ? "Not yet: " + (Blocker() ?? "choose a fastening these parts allow.")
            : tool is not null && Client.Items.Contains(tool) ? Client.Items[tool].Name : "Reading the parts' shapes…";
        (double length, double kg, double? balance) = Measure();
        _length.Text = length > 0 ? FormattableString.Invariant($"{length:0} cm") : "—";
        _weight.Text = kg > 0 ? BenchStyle.Kg(kg) : "—";
        _balance.Text = balance is { } cm ? FormattableString.Invariant($"{cm:0} cm from the grip end") : "—";
        FasteningType type = Type(_fastening);
        _joint.Text = verdict is { Fits: true }
            ? FormattableString.Invariant($"{JointName(type)} ({ToolRules.JointRigidity(type.Joint):0.00})") : "—";
        _jointNote.Text = verdict is { Fits: true }
            ? type.IsCord ? "Lashing lets a little of each blow go: it holds 0.80 of what a fitted eye does, and loosens with use."
                : "How stiffly the head is held decides how much of each blow reaches the rock."
            : "Choose a fastening these parts allow.";
        _putNote.Text = verdict is null ? Blocker() ?? ""
            : verdict.Fits ? Blocker() ?? $"Takes about {BenchStyle.Seconds(0.3)}. Uses one {Client.Items[FasteningCarried(_fastening, SizeOf(_fastening))].Name.ToLowerInvariant()}."
            : "The chosen fastening doesn't suit these parts.";
        ShowBlueprint();
        FastenedTool? fastened = _tool is not null && LashedWithCord(_tool) ? _state?.Fastened.FirstOrDefault(l => l.Tool == _tool) : null;
        // True while a re-lash of the picked tool is queued, which keeps the button from sending
        // it twice.
        bool redoing = _tool is not null && _state is not null && _state.Queue.Any(j => j.Kind == BenchJobKind.Secure && j.Item == _tool);
        _chosenTool.Text = _tool is not null && Client.Items.Contains(_tool) ? Client.Items[_tool].Name
            : "Click one in the column to take it apart, sharpen it, or lash it again.";
        _takeApart.Disabled = _sharpen.Disabled = _tool is null;
        _lash.Visible = fastened is { Tool: not null };
        // Stays disabled while a re-lash is queued or while the cord is no more than 1% loose.
        _lash.Disabled = redoing || fastened is not { Looseness: > 0.01f };
        (string action, string holder) = _tool is not null && Client.Items.Contains(_tool) && Client.Items[_tool].BindingPart is { Length: > 0 } part
            ? (Mending.FastenAction(Client.Items, part), Mending.Holder(Client.Items, part)) : ("Lash it again", "cord");
        _lash.Text = redoing ? $"{action}: waiting its turn at the bench"
            : fastened is { Tool: not null, Looseness: > 0.01f } loose
            ? FormattableString.Invariant($"{action}: its {holder} is {loose.Looseness * 100f:0}% loose") : $"{action}: its {holder} is tight";
    }

    /// <summary>
    /// Any joint other than an eye or a crossbore is named as lashed. A crossbore that never
    /// loosens reads as riveted, and otherwise as pinned.
    /// </summary>
    private static string JointName(FasteningType type) => type.Joint switch
    {
        ToolJoint.Eye => "fitted eye, wedged",
        ToolJoint.Crossbore => type.NeverLoose ? "riveted socket" : "pinned socket",
        _ => "lashed"
    };

    public double HandleLengthCm => SizeIn("handle").Length;

    /// <summary>The outline for whatever is placed in a slot, else the plain pattern of its shape.</summary>
    public OutlinePattern OutlineIn(string slot)
        => !_placed.TryGetValue(slot, out string item) ? _bench.Outlines.Get(slot == "head" ? "pick_head" : "haft") : _bench.OutlineOfPart(item);

    /// <summary>The size the bench draws for an outline, else the plain pattern of its shape.</summary>
    public (double Length, double Width, double Tang) SizeIn(string slot)
    {
        // An empty slot, or a part with no shape, uses the plain "pick_head" or "haft" shape.
        ShapeType shape = _placed.TryGetValue(slot, out string part) && ShapeOf(part) is { } s
            ? s : Client.Items.ShapeByKey(slot == "head" ? "pick_head" : "haft");
        double tang = shape.Design?.TangCm ?? 0;
        if (OutlineIn(slot) is { } o)
        {
            // Length is the outline's X extent. Width is Z when the part is drawn from the top,
            // else Y. The third value is the length less the shape's tang.
            System.Numerics.Vector3 ext = o.Solid.Size;
            return (ext.X, PartDrawing.FaceOf(o) == OutlineView.Top ? ext.Z : ext.Y, ext.X - tang);
        }
        Pattern pattern = Pattern.Plain(shape);
        // Without an outline, the plain pattern gives its length, the lowest Y of its bounds and
        // its reach.
        return (pattern.LengthCm, pattern.Bounds().Min.Y, pattern.ReachCm);
    }

    /// <summary>Length measured from the grip end, weight, and the balance mark from that end.</summary>
    public (double LengthCm, double Kg, double? BalanceCm) Measure()
    {
        ItemRegistry items = Client.Items;
        double handle = HandleLengthCm;
        double mass = 0, moment = 0;
        foreach ((string slot, string item) in _placed)
        {
            double kg = items[item].UnitKg;
            // Positions are measured from the grip end. The handle's mass sits at its middle. A
            // sword or spear head sits at its own balance point, past where its tang starts. Any
            // other head is put 2 cm short of the handle's end.
            double place = slot == "handle" ? handle / 2
                : Long && OutlineIn(slot) is { } shape ? handle - (shape.Shape.Design?.TangCm ?? 0) + shape.BalanceCm
                : handle - 2;
            mass += kg;
            moment += kg * place;
        }
        // A fitting, carried fastening adds its unit weight at the head end.
        if (_placed.Count == 2 && FastenedWith is not null && FasteningCarried(_fastening, SizeOf(_fastening)) is { } cord)
        {
            mass += items[cord].UnitKg;
            moment += items[cord].UnitKg * (handle - 2);
        }
        (double length, double _, double tang) = _placed.ContainsKey("head") ? SizeIn("head") : (0d, 0d, 0d);
        if (!_placed.ContainsKey("handle")) return (length, mass, null);
        // A 60 cm handle at 0.5 kg (moment 15) with a 1 kg head at 58 cm gives 73 over 1.5 kg, so
        // the balance mark is 48.7 cm. Reach is the handle plus the head's length past the tang
        // for long blades, or plus 2 cm otherwise. With no handle, only the head's length is
        // returned, and there is no balance mark.
        double reach = !_placed.ContainsKey("head") ? handle : Long ? handle + tang : handle + 2;
        return (reach, mass, mass > 0 ? moment / mass : null);
    }

    private void TakeApart(string item)
    {
        if (item.Length == 0) _bench.Screen.Say("Choose a tool or weapon first.");
        else _bench.Screen.Act(StationCommand.TakeApart, item);
    }

    private void Sharpen(string item)
    {
        if (item.Length == 0) _bench.Screen.Say("Choose a tool or weapon first.");
        else _bench.Screen.Act(StationCommand.Sharpen, item);
    }

    private Label Reading(string name)
    {
        (HBoxContainer row, Label value) = BenchStyle.Reading(name);
        _right.AddChild(row);
        return value;
    }

    /// <summary>One row of the column: a button you click to put the part in its slot, or drag it onto the board.</summary>
    private Control Entry(string item, string name, string text, bool chosen, Action pressed)
    {
        // The drag data uses the "inv|" prefix that `GetDragging` and `Zone` read. Keyboard focus
        // is off, so clicks don't leave a focus ring.
        var entry = new CarriedButton { DragData = "inv|" + item, Item = item, IconClient = Client, FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 48) };
        Color fill = chosen ? BenchStyle.AccentDim : BenchStyle.Slot;
        Color border = chosen ? BenchStyle.Accent : BenchStyle.ControlBorder;
        entry.AddThemeStyleboxOverride("normal", BenchStyle.Box(fill, border, 5, 9, 6));
        entry.AddThemeStyleboxOverride("hover", BenchStyle.Box(fill.Lightened(0.06f), BenchStyle.Accent, 5, 9, 6));
        entry.AddThemeStyleboxOverride("pressed", BenchStyle.Box(BenchStyle.AccentDim, BenchStyle.Accent, 5, 9, 6));
        entry.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        entry.Pressed += pressed;
        VBoxContainer labels = BenchStyle.Column(2);
        // The labels ignore the mouse so that clicks and drags reach the button beneath them.
        labels.MouseFilter = MouseFilterEnum.Ignore;
        labels.SetAnchorsPreset(LayoutPreset.FullRect);
        labels.OffsetLeft = 9; labels.OffsetTop = 5; labels.OffsetRight = -9;
        Label title = BenchStyle.Label(name, 12, BenchStyle.Text);
        title.ClipText = true; title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        labels.AddChild(title);
        Label reading = BenchStyle.Label(text, 11, BenchStyle.Faint);
        reading.ClipText = true; reading.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        labels.AddChild(reading);
        entry.AddChild(labels);
        entry.TooltipText = name + "\n" + text;
        return entry;
    }

    /// <summary>A strip a tool or weapon is dragged onto from its column to run a job on it.</summary>
    private Control Zone(string text, Action<string> dropped)
    {
        var strip = new DropTarget
        {
            Accepts = data => data.StartsWith("inv|", StringComparison.Ordinal) && Client.Items.Contains(data[4..])
                && Client.Items[data[4..]] is { Individual: true, HeadPart: not null },
            Dropped = (data, _) => dropped(data[4..]),
            MouseFilter = MouseFilterEnum.Stop, SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 56)
        };
        PanelContainer panel = BenchStyle.InsetPanel(BenchStyle.Label(text, 12, BenchStyle.Muted, false, true));
        // The panel ignores the mouse so that drops land on the strip that holds it.
        panel.MouseFilter = MouseFilterEnum.Ignore;
        panel.SetAnchorsPreset(LayoutPreset.FullRect);
        strip.AddChild(panel);
        return strip;
    }
}
