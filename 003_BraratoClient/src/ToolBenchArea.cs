using System.Globalization;
using System.Linq;
using Brarato.Core.Blueprints;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>The shop, as five working tabs over one panel: <b>Make</b> (pick a card, make it),
/// <b>Shape</b> (draw a new part), <b>Put together</b> (heads and handles onto boards),
/// <b>Store</b> (what the bench has made waits on the shelf), <b>Orders</b> (what's still to make).
/// Each tab builds its own centre and its own right side; the panel shows whichever tab is on top,
/// so one pile of stock serves all of them.</summary>
public sealed class ToolBenchArea : BenchArea
{
    /// <summary>The metal offered to work first, before any mould exists.</summary>
    public const string FirstMetal = "rudane";

    /// <summary>
    /// These indices are positions in _pages, _rights and _tabButtons, so they must follow the
    /// order those arrays are built in. CarryHint, UsefulHere, IsChosen, CarryClicked, PutAll and
    /// MainAction test the same values as bare numbers.
    /// </summary>
    private const int MakePage = 0;
    private const int ShapePage = 1;
    private const int AssemblePage = 2;
    private const int StorePage = 3;
    private const int OrdersPage = 4;

    private readonly Control[] _pages;
    private readonly Control[] _rights;
    private readonly Godot.Button[] _tabButtons;
    private readonly MakeTab _make;
    private readonly ShapeTab _shape;
    private readonly AssembleTab _assemble;
    private readonly StoreTab _store;
    private readonly OrdersTab _orders;
    private int _tab;

    private readonly VBoxContainer _centre = BenchStyle.Column(10);
    private readonly MarginContainer _right = new MarginContainer();
    private readonly MarginContainer _left = new MarginContainer();
    private readonly HBoxContainer _tabs = BenchStyle.Row(4);

    public new BenchScreen Screen => base.Screen;
    public new GameClient Client => base.Client;

    /// <summary>The fitting measure of each outline, worked out from the drawing.</summary>
    public OutlineCache Outlines { get; }
    private readonly OutlineCache.Watch _queueOutlines;

    public ToolBenchArea(BenchScreen screen) : base(screen)
    {
        Outlines = OutlineCache.For(Client.Items);
        _queueOutlines = new OutlineCache.Watch(Outlines);
        _make = new MakeTab(this);
        _shape = new ShapeTab(this);
        _assemble = new AssembleTab(this);
        _store = new StoreTab(this);
        _orders = new OrdersTab(this);
        // This order, and the tab names below, must match the page constants above.
        _pages = [_make.Centre, _shape.Centre, _assemble.Centre, _store.Centre, _orders.Centre];
        _rights = [_make.Right, _shape.Right, _assemble.Right, _store.Right, _orders.Right];
        _tabButtons = new[] { "Make", "Shape", "Put together", "Store", "Orders" }
            .Select((name, i) => Tab(name, i)).ToArray();
        foreach (var button in _tabButtons) _tabs.AddChild(button);
        var header = BenchStyle.Column(0);
        header.AddChild(_tabs);
        header.AddChild(BenchStyle.Rule(false));
        _centre.AddChild(header);
        foreach (var page in _pages)
        {
            page.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            _centre.AddChild(page);
        }
        // Every tab's right side is stacked in one container; Choose keeps only the current tab's
        // visible. The same holds for the centre pages and the two left panels.
        foreach (var right in _rights) _right.AddChild(right);
        _left.AddChild(_shape.Left);
        _left.AddChild(_assemble.Left);
        // This runs last, so every page, right side and tab button exists before visibility is
        // set.
        Choose(MakePage);
    }

    /// <summary>Whether to offer working the first metal: nothing carried has cast parts yet,
    /// the metal is known, and a mould can be made from what's carried.</summary>
    public bool OffersFirstMetal(System.Collections.Generic.IEnumerable<string> carried) =>
        !carried.Any(IsCast) && Client.Items.Contains(FirstMetal) && MouldChoice.CanMakeAny(Client.Items, Screen.Carried);

    public override Control Centre => _centre;
    public override Control Right => _right;
    public override Control Left => _left;

    /// <summary>
    /// Only Shape and Put together add a left panel.
    /// </summary>
    public override bool ShowsOwnLeft => _tab is ShapePage or AssemblePage;

    public override string FirstLine =>
        "Choose what to make on a card and Make: the bench works through your queue even "
        + "while you're away, and what it makes waits on your shelf (Store) until you take it out. "
        + "Tools, weapons and a wheelbarrow are made in one click, metal from bars. "
        + "Shape draws new parts; Put together fastens a head on a handle; Orders queues what your builds still need.";

    public override string Subtitle => "works wood and stone, and metal from bars";

    /// <summary>
    /// 0, 3 and 4 are Make, Store and Orders; Shape and Put together share the last hint.
    /// </summary>
    public override string CarryHint => _tab switch
    {
        0 => "Click a material to see only what it makes, or a mould to open its card. Faded things are no use here.",
        3 => "Drag something onto your shelf, or double-click it, to put it in.",
        4 => "What you carry counts towards your builds' orders, as what's on your shelf does.",
        _ => "Designing costs nothing. Weights are worked out for the materials you have here.",
    };

    /// <summary>
    /// The tab number is joined to the Make filter as text, so tab 0 filtered by "plank" gives
    /// "0plank". The value changes whenever either the tab or the filter changes.
    /// </summary>
    public override string CarrySignature => _tab + _make.MaterialFilter;

    public override bool UsefulHere(string item)
    {
        // An item the registry doesn't know is never useful here, on any tab.
        if (!Client.Items.Contains(item)) return false;
        var t = Client.Items[item];
        // The shelf takes anything except liquids and tools with no hauler.
        if (_tab == 3) return t is not { Kind: ItemKind.Tool, Hauler: null } && !t.Liquid;
        // Material of the right kind for what's here: metal, wood or stone.
        // A bar of metal works here too: hammered flat and cut into a part, which is
        // slower than casting one but the same part, so working a new metal is not only a furnace's business.
        var ok = t.Material is not null
            || Client.Items.Fastenings.Any(f => f.MadeFrom == item)
            || Client.Items.Moulds.Any(m => m.Needs.Any(n => n.Item == item));
        // This range depends on the declaration order of ItemKind: every kind declared from Wire
        // to Mould counts, so reordering the enum changes what is offered.
        if (!ok) ok = t.Kind is ItemKind.Blade or (>= ItemKind.Wire and <= ItemKind.Mould);
        return ok;
    }

    public override bool IsChosen(string item) => _tab == 0 && _make.MaterialFilter == item;

    public override string Tip(string item, float kg)
    {
        var s = base.Tip(item, kg);
        if (!Client.Items.Contains(item)) return s;
        var t = Client.Items[item];
        return t?.Material is { PartsAreCast: true } ? s + "\nIts parts are made from bars here, or cast at a furnace in a mould made here."
            : t?.Kind == ItemKind.Mould ? s + "\nPour molten metal into it at a furnace."
            : s;
    }

    /// <summary>Clicking what you carry picks the material, on the making tab, or opens a mould's card.</summary>
    public override void CarryClicked(string item)
    {
        // Only the Make tab reacts to a click on what you carry.
        if (_tab != 0) return;
        if (Client.Items.Contains(item) && Client.Items[item].Kind == ItemKind.Mould) _make.SelectMould(item);
        else _make.FilterBy(item);
    }

    public override void PutAll(string item)
    {
        if (_tab == 3) _store.PutAll(item);
    }

    public override void MainAction()
    {
        // Store and Orders have no main action, so this does nothing on them.
        switch (_tab)
        {
            case 0: _make.MakeChosen(); break;
            case 1: _shape.Make(); break;
            case 2: _assemble.PutTogether(); break;
        }
    }

    public override void Update(StationStateMessage state)
    {
        // All tabs are updated, not just the visible one, so switching tabs shows current state at
        // once.
        _make.Update(state);
        _shape.Update(state);
        _assemble.Update(state);
        // The flag is read once and marked shown before use, so Store and Orders both get the same
        // value in this update.
        var outlineChanged = _queueOutlines.Due;
        if (outlineChanged) _queueOutlines.Shown();
        _store.Update(state, outlineChanged);
        _orders.Update(state, outlineChanged);
    }

    public override void Demo(string step)
    {
        switch (step)
        {
            case "make":
                _make.Select("plank", false);
                _make.MakeChosen();
                break;
            case "choose":
                _make.Select("blade", false);
                break;
            case "shape":
                Choose(ShapePage);
                _shape.Demo("pick_head", true);
                break;
            case "blade":
                Choose(ShapePage);
                _shape.Demo("blade", false);
                break;
            case "wheel":
                Choose(ShapePage);
                _shape.Demo("wheel", false);
                break;
            default:
                // Exact steps such as "shape" are matched above, so only the "shape=" prefix
                // reaches this point.
                if (step.StartsWith("shape=", System.StringComparison.Ordinal))
                { Choose(ShapePage); _shape.Demo(step["shape=".Length..], false); break; }
                switch (step)
                {
                    case "draw":
                        Choose(ShapePage);
                        _shape.DemoDraw();
                        break;
                    case "assemble":
                        Choose(AssemblePage);
                        _assemble.DemoPlace();
                        break;
                    case "blueprint":
                        Choose(AssemblePage);
                        _assemble.DemoPlace();
                        _assemble.DemoName("Long pick");
                        break;
                    case "fastenings":
                        Choose(MakePage);
                        _make.SelectFastening("wedge");
                        break;
                    case "moulds":
                        Choose(MakePage);
                        _make.Select("pick_head", true);
                        _make.Search("pick head");
                        break;
                    case "tools":
                        Choose(MakePage);
                        _make.Whole.OpenStock("pick", null, true);
                        break;
                    case "barrow":
                        Choose(MakePage);
                        _make.Whole.OpenBarrow();
                        _make.Search("wheelbarrow");
                        break;
                    case "store":
                        // What's stored is made of something, not of anything: put away some wood
                        // rather than assuming any particular designed pattern is in this save.
                        Choose(StorePage);
                        // With no material carried, the default entry has a null Item, and nothing
                        // is put away.
                        var wood = Client.Inventory.FirstOrDefault(e => Client.Items.Contains(e.Item) && Client.Items[e.Item].Material is not null).Item;
                        if (wood is not null) _store.PutAll(wood);
                        break;
                    case "orders":
                        Choose(OrdersPage);
                        break;
                    case "save":
                        Choose(AssemblePage);
                        _assemble.DemoSave();
                        break;
                    case "enter":
                        MainAction();
                        break;
                    default:
                        if (step.StartsWith("search=", System.StringComparison.Ordinal))
                        { Choose(MakePage); _make.Search(step["search=".Length..]); }
                        else if (step.StartsWith("mine=", System.StringComparison.Ordinal))
                        { Choose(MakePage); _make.Whole.OpenBlueprint(step["mine=".Length..]); }
                        else if (step.StartsWith("put=", System.StringComparison.Ordinal))
                            Screen.Act(StationCommand.InsertItem, step["put=".Length..], 0);
                        else if (step.StartsWith("make=", System.StringComparison.Ordinal) || step.StartsWith("whole=", System.StringComparison.Ordinal)
                            || step.StartsWith("cast=", System.StringComparison.Ordinal))
                        { var p = step.Split('=', 2); var parts = p[1].Split('*');
                            // "make=plank*5" gives 5. A missing or unreadable count gives 1, and
                            // NumberStyles.None rejects a sign, so "*-3" also gives 1.
                            var n = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var k) ? k : 1;
                            // The prefix picks the command: "whole" makes a whole item, "cast"
                            // casts a mould, anything else is Make. The count is clamped, so "*0"
                            // sends 1 and "*5000" sends 1000.
                            Screen.Act(p[0] == "whole" ? StationCommand.MakeWhole : p[0] == "cast" ? StationCommand.CastMould : StationCommand.Make, parts[0], Mathf.Clamp(n, 1, 1000)); }
                        else if (step.StartsWith("page=", System.StringComparison.Ordinal) && int.TryParse(step["page=".Length..], out var page))
                            Choose(Mathf.Clamp(page, 0, _pages.Length - 1));
                        else if (step.StartsWith("mark=", System.StringComparison.Ordinal))
                            DemoMark(step["mark=".Length..]);
                        break;
                }
                break;
        }
    }

    public override void Tick(double delta)
    {
        _make.Tick(delta);
        _shape.Tick(delta);
        _assemble.Tick(delta);
        _store.Tick(delta);
        _orders.Tick(delta);
    }

    /// <summary>'family;choice=value@x/y/z/turn' places a catalogue blueprint near the player,
    /// offset by x, y and z blocks (3/0/0 if no offset is given).</summary>
    private void DemoMark(string what)
    {
        // Only the first '@' splits, so everything after it is the offset.
        var head = what.Split('@', 2);
        var key = head[0];
        var at = head.Length == 2 ? head[1] : "3/0/0";
        var p = key.Split(';');
        var family = Client.Catalog.Families.Family(p[0]);
        if (family is null) { Screen.Say($"There's no catalog family called \"{p[0]}\"."); return; }
        // A choice written without '=' is dropped. A choice name given twice makes ToDictionary
        // throw.
        var selections = p.Skip(1).Select(x => x.Split('=', 2)).Where(x => x.Length == 2)
            .ToDictionary(x => x[0], x => x[1]);
        // An unreadable number becomes 0. Missing x, y, z or turn values read as 0 through
        // ElementAtOrDefault, so "2" means 2/0/0 with no turn.
        var offset = at.Split('/').Select(v => int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();
        var local = Client.LocalBody.Position;
        var pos = Brarato.Core.World.BlockPos.FromMeters(local.X, local.Y + 0.01f, local.Z)
            .Offset(offset.ElementAtOrDefault(0), offset.ElementAtOrDefault(1), offset.ElementAtOrDefault(2));
        Client.PlaceBlueprint(Brarato.Core.Blueprints.Catalog.CatalogKey.Format(family, selections), pos, offset.ElementAtOrDefault(3));
    }

    /// <summary>
    /// No range check is made here; the "page=" step clamps before calling. An index outside 0–4
    /// hides every page and marks no tab.
    /// </summary>
    public void Choose(int tab)
    {
        _tab = tab;
        _shape.Left.Visible = tab == ShapePage;
        _assemble.Left.Visible = tab == AssemblePage;
        for (var i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visible = i == tab;
            _rights[i].Visible = i == tab;
            BenchStyle.ChooseTab(_tabButtons[i], i == tab);
        }
    }

    // --- helpers the tabs share ---

    /// <summary>What you carry, with what's on your shelf added, then what lies on the floor
    /// that isn't already counted. Zeros dropped; ordered as found.</summary>
    public System.Collections.Generic.IReadOnlyList<(string Item, float Kg)> AtHand()
    {
        // Only items carried with weight above zero start the list, with their shelf weight added:
        // 2 kg carried and 3 kg stored gives 5 kg. Something only on the shelf isn't listed.
        var carried = Client.Inventory.Where(e => e.Kg > 0).Select(e => (e.Item, e.Kg + Screen.Stored(e.Item))).ToList();
        // Floor items are added only if not already listed, so two floor entries for the same item
        // keep just the first. A null state adds nothing.
        foreach (var c in Screen.State?.Contents ?? [])
            if (c.Place == StationPlace.InWorld && c.Kg > 0 && carried.All(h => h.Item != c.Item))
                carried.Add((c.Item, c.Kg));
        return carried;
    }

    public System.Collections.Generic.IReadOnlyList<(string Item, float Kg)> Materials() =>
        AtHand().Where(e => Client.Items.Contains(e.Item) && Client.Items[e.Item].Material is not null).ToList();

    public float Available(string item) => Screen.Carried(item);

    /// <summary>Mass of one part drawn as <paramref name="outline"/> in <paramref name="material"/>:
    /// the part's own weight where the outline is plain or already measured here, otherwise worked
    /// out from the material's density where the shape suits its class, and 0 where it doesn't.</summary>
    public double PartKg(OutlinePattern outline, string material)
    {
        var part = ItemRegistry.PartKey(outline, material);
        // The registry's own weight is used only when the outline is plain or already measured,
        // and the part item exists.
        if ((outline.IsPlain || Outlines.Ready(outline.Key) is not null) && Client.Items.Contains(part))
            return Client.Items[part].UnitKg;
        if (!(Client.Items.Contains(material) && Client.Items[material].Material is { } carried)
            || !outline.Shape.Classes.Contains(carried.Class))
            return 0;
        // The result is rounded to the gram, with a floor of 0.001. A shape that works out to
        // 0.0004 kg still weighs 0.001, so 0 always means the shape doesn't suit the material.
        return System.Math.Max(0.001, System.Math.Round(outline.MassKg(carried.DensityKgM3), 3));
    }

    public bool IsCast(string material) =>
        Client.Items.Contains(material) && Client.Items[material].Material is { PartsAreCast: true };

    public bool MakePart(string designKey, string material, int count)
    {
        var m = Client.Items[material].Material;
        // Cast metals are never sent as Make. The player is told to choose bars or a mould on the
        // card.
        if (m is null || m.PartsAreCast)
        { Screen.Say($"A {PartName(designKey, material).ToLowerInvariant()} is made from bars, or cast in a mould: choose which on its card."); return false; }
        // Counts are clamped to 1–1000 here and in the other make helpers, so a count of 0 still
        // asks for one.
        Screen.Act(StationCommand.Make, ItemRegistry.PartKey(designKey, material), System.Math.Clamp(count, 1, 1000));
        return true;
    }

    public bool MakeFastening(string fastening, int count)
    {
        // A fastening with no recipe fails without a message.
        if (Client.Items.TakesToMake(fastening) is not { } req) return false;
        var m = Client.Items[req.Item1].Material;
        if (m?.PartsAreCast == true)
        { Screen.Say($"A {Client.Items[fastening].Name.ToLowerInvariant()} is made from bars, or cast in a mould: choose which on its card."); return false; }
        Screen.Act(StationCommand.Make, fastening, System.Math.Clamp(count, 1, 1000));
        return true;
    }

    /// <summary>Goods are made in numbers: a weapon or tool's own key, straight on <see cref="StationCommand.Make"/>.</summary>
    public bool MakeGoods(string key, int count)
    {
        if (!Client.Items.Contains(key) || Client.Items[key].Made is null) return false;
        Screen.Act(StationCommand.Make, key, System.Math.Clamp(count, 1, 1000));
        return true;
    }

    public bool MakeMould(string casts, string kind, int count)
    {
        var mk = Client.Items.MouldKindByKey(kind);
        if (mk is null) return false;
        Screen.Act(StationCommand.Make, ItemRegistry.MouldKey(casts, kind, mk.Pours), System.Math.Clamp(count, 1, 1000));
        return true;
    }

    public bool CastFromBars(string key, int count)
    {
        // This always reports success; only the station's answer shows whether the cast happened.
        Screen.Act(StationCommand.CastMould, key, System.Math.Clamp(count, 1, 1000));
        return true;
    }

    /// <summary>Tools, weapons, a wheelbarrow: assembled from what its pieces are made of.</summary>
    public void MakeWhole(string key, int count) => Screen.Act(StationCommand.MakeWhole, key, System.Math.Clamp(count, 1, 1000));

    public OutlinePattern? OutlineOfPart(string partKey) => OutlineCache.OfPart(Client.Items, partKey);

    public string? FitOf(string partKey) => OutlineOfPart(partKey)?.FitText;

    public string NameOf(string patternKey)
    {
        // A name the player has given the pattern comes first.
        if (SavedName(patternKey) is { } named) return named;
        // A drawing's key carries its shape's key.
        if (patternKey.Contains('#', System.StringComparison.Ordinal))
        {
            var shapeName = Client.Items.ShapeByKey(OutlineCache.ShapeKeyOf(patternKey))?.Name ?? patternKey;
            // Only the first letter is raised: "pick head" becomes "Pick head, drawn".
            return $"{char.ToUpperInvariant(shapeName[0])}{shapeName[1..]}, drawn";
        }
        // A built-in pattern: its shape's name, with what sets it apart where it isn't plain.
        var pattern = Pattern.Parse(patternKey, Client.Items.ShapeByKey);
        var name = pattern?.Shape.Name ?? patternKey;
        name = char.ToUpperInvariant(name[0]) + name[1..];
        // When two shapes share a name, their material classes tell them apart, as in "Head (for
        // wood or stone)".
        if (pattern is not null && Client.Items.Shapes.Count(s => s.Name == pattern.Shape.Name) > 1)
            name += " (for " + string.Join(" or ", pattern.Shape.Classes) + ")";
        return pattern is null || pattern.IsPlain ? name : $"{name}, {pattern.NameDetail}";
    }

    private Godot.Button Tab(string name, int index) => BenchStyle.Tab(name, false, () =>
    {
        Choose(index);
        Screen.Say(index switch
        {
            ShapePage => "Start from a shape or one of your templates, and drag its points. Designing costs nothing.",
            AssemblePage => "Put a head and a handle on the board, then choose how to fasten them.",
            StorePage => "Drag things here to put them on your shelf. What the bench makes waits here too.",
            _ => "",
        });
    });

    public string PartName(string designKey, string material)
    {
        var part = ItemRegistry.PartKey(designKey, material);
        // The drawing's own name needs the drawing, and it may not be measured on this machine yet;
        // until then the name is made from the material's look and the shape's name.
        if (!OutlineCache.IsDrawn(designKey) || Outlines.Get(designKey) is not null)
            if (Client.Items.Contains(part)) return Client.Items[part].Name;
        var prettyMaterial = Client.Items.Contains(material) ? Client.Items[material].Material?.Look ?? material : material;
        var shapeName = Client.Items.ShapeByKey(OutlineCache.ShapeKeyOf(designKey))?.Name ?? designKey;
        return SavedName(designKey) is not { } named
            ? $"{prettyMaterial} {shapeName}, drawn"
            : $"{prettyMaterial} {shapeName}, \"{named}\"";
    }

    private string? SavedName(string designKey)
    {
        // A missing entry has a null Name, which fails the length test. A saved pattern's name
        // wins over a sheet's.
        if (Client.Patterns.FirstOrDefault(p => p.Key == designKey).Name is { Length: > 0 } name) return name;
        if (Client.SheetsCarried.FirstOrDefault(s => s.DesignKey == designKey).Title is { Length: > 0 } sheet)
            return sheet + " (on a sheet)";
        return null;
    }

    public string NameOfPart(string key)
    {
        // Keys with '+' are assembled tools; one the registry doesn't know is called "a tool".
        if (key.Contains('+', System.StringComparison.Ordinal))
            return Client.Items.Contains(key) ? Client.Items[key].Name : "a tool";
        // 'shape#design_material' is a drawn part's own key: named from its design and material.
        var hash = key.IndexOf('#', System.StringComparison.Ordinal);
        // The split uses the first '_' after the '#', so "blade#a7_bronze" gives design "blade#a7"
        // and material "bronze". A key starting with '#' isn't treated as drawn.
        var under = hash > 0 ? key.IndexOf('_', hash) : -1;
        if (under > 0 && Client.Items.ShapeByKey(key[..hash]) is not null)
            return PartName(key[..under], key[(under + 1)..]);
        return Client.Items.Contains(key) ? Client.Items[key].Name : key;
    }
}
