using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Blueprints;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>
/// The job list's <b>One-click making</b> cards: a tool from stock (a head and a handle), a
/// saved tool's <i>blueprint</i>, or the wheelbarrow kit, each one card with its own picker and
/// count. Reached from the bench, where <see cref="ToolBenchArea"/> owns the stock panels and
/// the making.
/// </summary>
public sealed partial class OneClickCards
{
    private readonly ToolBenchArea _bench;
    private readonly MakeCount _count;
    private readonly Action _opened;          // close the bench's sheet, the panels too
    private readonly Action<string, int> _made;   // marks it made, once it comes off the line
    private string? _card;                    // the card open: "tool:<kind>", "blueprint:<name>", or "barrow"
    private (string Shape, string Material)? _head;
    private string? _renaming;                // the blueprint whose name is being edited
    private string? _forgetting;              // a blueprint about to be forgotten: click again
    // The tool keys worked out from the parts and the shapes' outlines, kept once known.
    private readonly Dictionary<(string Kind, string Head, string Handle), string?> _stockKeys = new();
    private readonly Dictionary<string, (string? Key, string? Why)> _blueprintKeys = new(StringComparer.Ordinal);
    private string _handle = "wood";
    private string _wheel = "wood";
    private string _frame = "wood";

    /// <param name="bench">The bench the making runs at: its panels, its client and the command it sends.</param>
    /// <param name="count">The bench's count picker: this owns making into it, and resets it when
    /// another card is opened (a count meant for one tool is not carried to another).</param>
    /// <param name="opened">The sheet has been opened or changed: close the panel screens.</param>
    /// <param name="made">A tool is made (kind, count): the scene remembers it has been at it.</param>
    public OneClickCards(ToolBenchArea bench, MakeCount count, Action opened, Action<string, int> made)
    {
        _bench = bench;
        _count = count;
        _opened = opened;
        _made = made;
    }

    /// <summary>A card is open: its picker and its making row show above the others.</summary>
    public bool IsOpen => _card != null;

    /// <summary>Everything worth re-reading the cards for, for the bench's own signature.</summary>
    public string? Signature =>
        $"{_card}|{_head}|{_handle}|{_wheel}|{_frame}|{_renaming}|{_forgetting}|{Client.BlueprintsVersion}|{_stockKeys.Count}|{_blueprintKeys.Count}";

    /// <summary>The open card's inventory key, for the job-list body's once-per-frame lookups.</summary>
    public string? OpenKey => _card switch {
        null => null,
        "barrow" => Hauling.BarrowKey(_wheel, _frame),
        _ when _card.StartsWith("blueprint:", StringComparison.Ordinal) => BlueprintKey(_card["blueprint:".Length..]).Key,
        _ => _head is var (shape, material) ? StockKey(shape, material, _handle) : null,
    };

    private GameClient Client => _bench.Client;
    private ItemRegistry Items => Client.Items;

    /// <summary>Closes the open card.</summary>
    public void Close()
    {
        _card = null;
        _renaming = null;
    }

    /// <summary>A stock tool card: a head of the given kind and material with a handle of wood.
    /// Without that material, a metal pick opens a cast head instead, and otherwise the first
    /// head at hand.</summary>
    public void OpenStock(string kind, string? material = null, bool metal = false)
    {
        // An unknown kind gives no choices, and then no card opens.
        var shapes = Kinds().FirstOrDefault(k => k.Key == kind)?.ToList() ?? new List<StockKind>();
        var choices = HeadChoices(shapes).ToList();
        // Fallback order: the material asked for, then on a metal pick the first cast material,
        // then the first choice. Because of HeadChoices' ordering, that last one favours non-metal
        // shapes and wood.
        var head = choices.FirstOrDefault(h => h.Material == material)
            ?? (metal ? choices.FirstOrDefault(h => _bench.IsCast(h.Material)) : null)
            ?? choices.FirstOrDefault();
        if (head != null)
            Choose("tool:" + kind, () => { _head = (head.Shape, head.Material); _handle = "wood"; });
    }

    /// <summary>A saved blueprint's card, by the start of its name.</summary>
    public void OpenBlueprint(string name)
    {
        var match = Client.Blueprints.FirstOrDefault(b => b.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        // The blueprints are tuples, so no match yields the default with a null Name. The prefix
        // match ignores case, and the first blueprint in the list wins when several share the
        // prefix.
        if (match.Name != null)
            Choose("blueprint:" + match.Name, () => { });
    }

    /// <summary>The wheelbarrow kit, starting from a wooden wheel and frame.</summary>
    public void OpenBarrow() => Choose("barrow", () => { _wheel = "wood"; _frame = "wood"; });

    /// <summary>Makes the open card's tool at the chosen count; false, with a word to the player,
    /// where its key is not known yet.</summary>
    public bool Make()
    {
        // With no card open there is nothing to make, and an empty line is said rather than the
        // waiting message.
        if (OpenKey is not { } key) { _bench.Screen.Say(_card == null ? "" : "A moment: the parts' shapes are still being read."); return false; }
        MakeWhole(key);
        return true;
    }

    /// <summary>Queues whole tools at the bench, at the count picker's count, and tells the scene
    /// it has been at the job.</summary>
    private void MakeWhole(string key)
    {
        // This is the count picker's value. It is passed as the count both to the bench and to the
        // made callback.
        var kind = _count.Count;
        _bench.MakeWhole(key, kind);
        _made(key, kind);
    }

    /// <summary>The open card's name, unit mass and seconds per piece, or none where its key
    /// can't be made in one click.</summary>
    public (string Name, double UnitKg, double Seconds)? Reading()
    {
        var key = OpenKey;
        // Null when there is no key yet, the registry lacks it, or it has no time per piece.
        return key != null && Items.Contains(key) && OneClick.SecondsOf(Items, key) is { } s ? (Items[key].Name, Items[key].UnitKg, s) : null;
    }

    // ---- the panel box's body: named cards, and the hard tools at the bench --------------------

    /// <summary>Yields the cards for what the bench makes in one click, under headings: the stock
    /// tools, the saved blueprints and the wheelbarrow.</summary>
    /// <param name="query">The search box's text.</param>
    /// <param name="only">Cards using this item (a head's material counts too); null shows them all.</param>
    /// <param name="canMakeOnly">Hide what the bench's stock would not supply at least one of.</param>
    /// <param name="grid">Gives one of the panels box's grids.</param>
    public IEnumerable<(string Name, Control Grid)> Groups(string query, string? only,
        bool canMakeOnly, Func<GridContainer> grid)
    {
        // A grid is made for every group, but only one that received cards is yielded. As an
        // iterator, this runs only as the caller enumerates it.
        var c = grid();
        foreach (var group in Kinds())
        {
            var k = group.ToList();
            var heads = HeadChoices(k).ToList();
            var handles = HandleChoices(k).ToList();
            // GroupBy never yields an empty group, so k[0] exists.
            var desc = k[0].Name;
            // The search looks at the name, and at the names of the head shapes.
            if (query.Length > 0 && !desc.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !k.Any(s => ShapeName(s.HeadShape).Contains(query, StringComparison.OrdinalIgnoreCase)))
                continue;
            // The item filter matches a head material or a handle material, not the shape.
            if (only != null && heads.All(h => h.Material != only) && handles.All(h => h != only)) continue;
            // The 1e-6 tolerance keeps rounding in the kilograms from hiding a head that exactly
            // fits.
            if (canMakeOnly && !heads.Any(h => h.Have >= h.Kg - 1e-6)) continue;
            c.AddChild(ToolCard(group.Key, k, heads, handles));
        }
        if (c.GetChildCount() > 0) yield return ("Tools and weapons", c);

        // Saved blueprints, each made again in one click.
        var bpGrid = grid();
        foreach (var (name, key) in Client.Blueprints)
        {
            if (query.Length > 0 && !name.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
            var needs = BlueprintNeeds(key);
            if (only != null && needs.All(n => n.Item != only)) continue;
            if (canMakeOnly && AtHandFor(needs) < 1) continue;
            bpGrid.AddChild(BlueprintCard(name, key));
        }
        if (bpGrid.GetChildCount() > 0) yield return ("Your blueprints", bpGrid);
        else if (query.Length == 0 && only == null && !canMakeOnly)
            yield return ("Your blueprints", BenchStyle.Label(
                "Save a tool you put together as a blueprint, under Put together, to make it here in one click.",
                12, BenchStyle.Faint));

        // The wheelbarrow kit, when the query and the filters allow it.
        var barrowNeeds = OneClick.NeedsOf(Items, Hauling.BarrowKey(_wheel, _frame)) ?? Array.Empty<ItemAmount>();
        // The barrow matches any search that is part of "wheelbarrow". The can-make check uses the
        // wheel and frame currently chosen.
        if ((query.Length == 0 || "wheelbarrow".Contains(query, StringComparison.OrdinalIgnoreCase))
            && (only == null || BarrowChoices("wheel").Contains(only) || BarrowChoices("beam").Contains(only))
            && (!canMakeOnly || AtHandFor(barrowNeeds) >= 1))
        {
            var bg = grid();
            bg.AddChild(BarrowCard());
            yield return ("Wheelbarrow", bg);
        }
    }

    /// <summary>The stock shapes, grouped by the tool they make.</summary>
    private IEnumerable<IGrouping<string, StockKind>> Kinds() =>
        OneClick.Stock(Items).GroupBy(s => s.Kind, StringComparer.Ordinal);

    /// <summary>The heads at hand for a tool's stock shapes, shapes without metal heads first.
    /// Each is the shape's head in a material at hand of one of its head classes; a knapped
    /// head is left out.</summary>
    private IEnumerable<HeadChoice> HeadChoices(IReadOnlyList<StockKind> shapes)
    {
        // OrderBy is stable, so shapes keep their order among the non-metal ones and among the
        // metal ones.
        foreach (var shape in shapes.OrderBy(s => s.HeadClasses.Contains("metal") ? 1 : 0))
            foreach (var m in AtHand(shape.HeadClasses))
            {
                var key = ItemRegistry.PartKey(shape.HeadShape, m.Material);
                if (!Items.Contains(key) || Knapping.IsKnapped(Items, Items[key])) continue;
                yield return new HeadChoice(shape.HeadShape, m.Material, Items[key].UnitKg, m.Kg);
            }
    }

    /// <summary>The materials at hand in any class the shapes' handle shapes take.</summary>
    private IEnumerable<string> HandleChoices(IReadOnlyList<StockKind> shapes) =>
        AtHand(shapes.SelectMany(s => s.HandleShapes).Distinct(StringComparer.Ordinal)
            .Select(Items.ShapeByKey).OfType<ShapeType>().SelectMany(s => s.Classes).Distinct().ToList())
            .Select(m => m.Material);

    private IEnumerable<(string Material, double Kg)> AtHand(IReadOnlyCollection<string> classes)
    {
        var at = _bench.Materials().ToDictionary(m => m.Item, m => (double)m.Kg);
        // Wood is offered whenever the classes take it, at 0 kg if none is in stock. TryAdd keeps
        // the real amount when wood is there.
        if (classes.Contains("wood")) at.TryAdd("wood", 0);
        // Order: plain wood first, then other wood-class materials, then stone, then the rest.
        return at.Where(h => Items[h.Key].Material is { } m && classes.Contains(m.Class))
                 .OrderBy(h => h.Key == "wood" ? 0 : (Items[h.Key].Material!.Class switch { "wood" => 1, "stone" => 2, _ => 3 }))
                 .Select(h => (h.Key, h.Value));
    }

    // ---- cards -----------------------------------------------------------------------------

    /// <summary>A saved tool's blueprint: its icon, its name, one click to make it, and rename
    /// or forget.</summary>
    private Control BlueprintCard(string name, string key)
    {
        var id = "blueprint:" + name;
        var open = _card == id;
        var (tool, why) = BlueprintKey(name);
        var card = BenchStyle.Column(6);

        var head = BenchStyle.Row(10);
        var thumb = new ItemIcon { CustomMinimumSize = new Vector2(38, 38) };
        thumb.Show(Client, tool ?? "");
        head.AddChild(thumb);
        var title = BenchStyle.Column(1);
        title.AddChild(BenchStyle.Label("★ " + name, 13, BenchStyle.Bright));
        title.AddChild(BenchStyle.Label(tool != null && Items.Contains(tool) ? Items[tool].Name : why ?? "Reading its shape…",
            12, why != null ? BenchStyle.Barred : BenchStyle.Muted));
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(title);
        card.AddChild(head);

        var needs = tool != null ? OneClick.NeedsOf(Items, tool) : null;
        if (needs != null)
        {
            var makeRow = Flow();
            var make = BenchStyle.Chip("Make it",
                open ? ChipState.Chosen : AtHandFor(needs) < 1 ? ChipState.Off : ChipState.On,
                () => { if (open) { Close(); _opened(); } else Choose(id, () => { }); });
            make.TooltipText = "Made in one click from raw materials, its metal from bars: " + NeedsText(needs) + ".";
            makeRow.AddChild(make);
            card.AddChild(makeRow);
        }
        if (open && tool != null) Making(card, tool);

        if (_renaming == name)
        {
            var field = BenchStyle.Field("New name", 160);
            field.Text = name;
            field.MaxLength = 40;
            field.TextSubmitted += text =>
            {
                _renaming = null;
                // Editing ends however the text is submitted. The rename is sent only when the
                // cleaned name is non-empty and differs from the current one.
                if (PartTemplates.CleanName(text) is { Length: > 0 } n && n != name)
                    _bench.Screen.Act(StationCommand.RenameWork, n, 0, name);
                _opened();
            };
            card.AddChild(field);
            // Deferred because the field is not yet in the scene tree while the card is being
            // built, and focus can only be grabbed once it is.
            field.CallDeferred(Control.MethodName.GrabFocus);
        }
        else
        {
            var row = BenchStyle.Row(10);
            row.AddChild(Link("Rename", () => { _renaming = name; _forgetting = null; _opened(); }));
            row.AddChild(Link(_forgetting == name ? "Forget it: click again" : "Forget", () =>
            {
                // The second click on the same blueprint forgets it. Choose and Rename clear
                // _forgetting, so the two clicks must come in a row.
                if (_forgetting == name)
                {
                    _forgetting = null;
                    // The card is closed before the forget is sent, so the open card never names a
                    // blueprint that is gone.
                    if (_card == id) Close();
                    _bench.Screen.Act(StationCommand.ForgetWork, "", 0, name);
                }
                else _forgetting = name;
                _opened();
            }));
            card.AddChild(row);
        }
        return Card(card, open);
    }

    /// <summary>The wheelbarrow's kit: a material for the wheel and for the frame, and what
    /// making it takes.</summary>
    private Control BarrowCard()
    {
        var open = _card == "barrow";
        var key = Hauling.BarrowKey(_wheel, _frame);
        var card = BenchStyle.Column(6);
        var head = BenchStyle.Row(10);
        var thumb = new ItemIcon { CustomMinimumSize = new Vector2(38, 38) };
        thumb.Show(Client, key);
        head.AddChild(thumb);
        var text = BenchStyle.Column(1);
        text.AddChild(BenchStyle.Label("Wheelbarrow", 13, BenchStyle.Bright, false, false));
        text.AddChild(BenchStyle.Label("Set it down with a right-click, and push it by its handles.",
            12, BenchStyle.Muted));
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(text);
        card.AddChild(head);

        foreach (var (label, shape) in new[] { ("Wheel", "wheel"), ("Frame", "beam") })
        {
            var row = Flow(label);
            foreach (var material in BarrowChoices(shape))
            {
                // A chip shows as chosen only while the barrow card is open. Clicking the chosen
                // chip closes the card.
                var chosen = open && (shape == "wheel" ? _wheel : _frame) == material;
                var b = BenchStyle.Chip(Look(material), chosen ? ChipState.Chosen : ChipState.On, () =>
                {
                    if (chosen) { Close(); _opened(); }
                    else Choose("barrow", () =>
                    {
                        if (shape == "wheel") _wheel = material; else _frame = material;
                    });
                });
                b.TooltipText = _bench.IsCast(material)
                    ? "Made from bars of " + Name(material) + ", as if cast in plaster and hammered sound."
                    : "Made of " + Name(material) + ".";
                row.AddChild(b);
            }
            card.AddChild(row);
        }
        if (open && Items.Contains(key)) Making(card, key);
        card.AddChild(BenchStyle.Label("It carries more with a metal wheel and frame.", 12, BenchStyle.Faint));
        return Card(card, open);
    }

    /// <summary>A stock tool's card: its name, a chip for each head at hand and each handle, and
    /// while open the making of the head and handle chosen.</summary>
    private Control ToolCard(string kind, IReadOnlyList<StockKind> shapes, IReadOnlyList<HeadChoice> heads,
        IReadOnlyList<string> handles)
    {
        var id = "tool:" + kind;
        var open = _card == id;
        var key = open ? OpenKey : null;
        var card = BenchStyle.Column(6);
        var head = BenchStyle.Row(10);
        var thumb = new ItemIcon { CustomMinimumSize = new Vector2(38, 38) };
        thumb.Show(Client, key ?? "");
        head.AddChild(thumb);
        var text = BenchStyle.Column(1);
        text.AddChild(BenchStyle.Label(shapes[0].Name, 13, BenchStyle.Bright));
        text.AddChild(BenchStyle.Label(string.Join(", ", shapes.Select(s => ShapeName(s.HeadShape)).Distinct()),
            12, BenchStyle.Muted));
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(text);
        card.AddChild(head);

        var headRow = Flow("Head");
        foreach (var h in heads)
        {
            // A chip shows as chosen only while this card is open. Clicking the chosen chip
            // closes the card.
            var chosen = open && _head == (h.Shape, h.Material);
            var b = BenchStyle.Chip(Look(h.Material),
                chosen ? ChipState.Chosen : h.Have >= h.Kg - 1e-6 ? ChipState.On : ChipState.Off, () =>
                {
                    if (chosen) { Close(); _opened(); }
                    else Choose(id, () => _head = (h.Shape, h.Material));
                });
            b.TooltipText = ShapeName(h.Shape) + " of " + Name(h.Material) + ".";
            headRow.AddChild(b);
        }
        card.AddChild(headRow);

        var handleRow = Flow("Handle");
        foreach (var material in handles)
        {
            var chosen = open && _handle == material;
            var b = BenchStyle.Chip(Look(material), chosen ? ChipState.Chosen : ChipState.On, () =>
            {
                if (chosen) { Close(); _opened(); }
                else Choose(id, () => { _handle = material; _head ??= heads.Count > 0 ? (heads[0].Shape, heads[0].Material) : null; });
            });
            handleRow.AddChild(b);
        }
        card.AddChild(handleRow);
        if (open && key != null && Items.Contains(key)) Making(card, key);
        return Card(card, open);
    }

    /// <summary>The materials at hand a barrow part can be made in, with the other part of wood.</summary>
    private IReadOnlyList<string> BarrowChoices(string shape)
    {
        if (Items.ShapeByKey(shape) is not { } st) return Array.Empty<string>();
        // Each material is tried with the other barrow part in wood. A material that only pairs
        // with a non-wood other part is not offered.
        return AtHand(st.Classes).Select(m => m.Material)
            .Where(m => Hauling.BarrowParts(Items, shape == "wheel" ? m : "wood", shape == "beam" ? m : "wood") != null)
            .ToList();
    }

    /// <summary>A card's making: what it takes, what is here of each, the count row to make it,
    /// and the time it takes.</summary>
    private void Making(VBoxContainer card, string key, bool named = false)
    {
        if (OneClick.NeedsOf(Items, key) is not { } needs || OneClick.SecondsOf(Items, key) is not { } seconds)
        { card.AddChild(BenchStyle.Label("That can't be made in one click.", 12, BenchStyle.Barred)); return; }
        if (named && Items.Contains(key))
            card.AddChild(BenchStyle.Label(Items[key].Name, 12, BenchStyle.Text));
        var takes = Flow();
        takes.AddChild(BenchStyle.Label("Takes", 12, BenchStyle.Muted, false, false));
        for (var i = 0; i < needs.Count; i++)
        {
            var n = needs[i];
            // Same tolerance as the can-make filter, so a need met to rounding is not shown as
            // short.
            var short_ = _bench.Available(n.Item) < n.Kg - 1e-6;
            var lbl = BenchStyle.Label(BenchStyle.Kg(n.Kg) + " " + Name(n.Item)
                + (i < needs.Count - 1 ? " +" : ""), 12, short_ ? BenchStyle.Barred : BenchStyle.Text, false, false);
            lbl.TooltipText = "You have " + BenchStyle.Kg(_bench.Available(n.Item)) + " here.";
            lbl.MouseFilter = Control.MouseFilterEnum.Pass;
            takes.AddChild(lbl);
        }
        card.AddChild(takes);
        var atHand = AtHandFor(needs);
        card.AddChild(_count.Row(atHand, () => MakeWhole(key), "Make"));
        var note = atHand < 1 ? "About " + BenchStyle.Seconds(seconds) + " each. Queued, it waits for what's short."
            : FormattableString.Invariant($"About {BenchStyle.Seconds(seconds)} each · enough here for {atHand:#,0}");
        card.AddChild(BenchStyle.Label(note, 12, BenchStyle.Muted));
    }

    /// <summary>The most whole copies the stock at hand covers: the least over its needs,
    /// floored, capped at 1,000.</summary>
    private int AtHandFor(IReadOnlyList<ItemAmount> needs) => needs.Count == 0 ? 0
        : (int)Math.Clamp(needs.Min(
            n => n.Kg > 0 ? Math.Floor(_bench.Available(n.Item) / n.Kg + 1e-9) : 1000), 0, 1000);

    private IReadOnlyList<ItemAmount> BlueprintNeeds(string key)
    {
        // As in OpenBlueprint, a key not in the list gives the default tuple and so a null Name,
        // which yields no needs.
        var tool = Client.Blueprints.FirstOrDefault(b => b.Key == key).Name is { } name
            ? BlueprintKey(name).Key : null;
        return tool != null ? OneClick.NeedsOf(Items, tool) ?? Array.Empty<ItemAmount>() : Array.Empty<ItemAmount>();
    }

    /// <summary>A saved blueprint's tool key, or why it can't be made in one click; none of
    /// either while its parts' outlines are still being read.</summary>
    private (string? Key, string? Why) BlueprintKey(string name)
    {
        var id = Client.Blueprints.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)).Key;
        // A missing tool key means the blueprints haven't loaded. The answer is left uncached so
        // the next read tries again; every other answer below is cached under the tool key.
        if (id == null) return (null, null);   // not loaded yet: a moment, not an answer
        if (_blueprintKeys.TryGetValue(id, out var read)) return read;
        string head, haft;
        var bits = id.Split('+');
        // The tool key must split into exactly three parts on '+'. Only the first two are read, as
        // head and haft: "a+b+c" gives head "a" and haft "b".
        if (bits.Length is 3) { head = bits[0]; haft = bits[1]; }
        else return _blueprintKeys[id] = (null, "That can't be made in one click.");
        foreach (var headKey in new[] { OneClick.Plain(head), OneClick.Plain(haft) })
        {
            if (!Items.Contains(headKey) || Items[headKey] is not { Shape: { } shape })
                return _blueprintKeys[id] = (null, "That can't be made in one click.");
            if (_bench.OutlineOfPart(headKey) == null)
            {
                // While the outline of the part's pattern (or else its shape) is still coming in,
                // this returns (null, null) without caching, so the card shows "Reading its
                // shape…" and asks again later. Only a finished read that finds no outline is
                // stored as a refusal.
                if (!_bench.Outlines.IsReady(Items[headKey].Pattern ?? shape)) return (null, null);
                return _blueprintKeys[id] = (null, "That can't be made in one click.");
            }
        }
        return _blueprintKeys[id] = OneClick.ToolOf(Items, id);
    }

    /// <summary>A tool of a stock shape and the two materials, once the outlines of the shape
    /// and its stock handles have come in.</summary>
    private string? StockKey(string shape, string head, string handle)
    {
        if (_stockKeys.TryGetValue((shape, head, handle), out var made)) return made;
        var handles = Items.ShapeByKey(shape)?.StockHandles ?? Array.Empty<string>();
        // Until the shape's outline and those of all its stock handles have come in, this returns
        // null uncached. After that the result is stored even when OneClick.StockKey gives null,
        // so that answer is never asked for again.
        if (_bench.Outlines.Get(shape) == null || handles.Any(h => _bench.Outlines.Get(h) == null)) return null;
        return _stockKeys[(shape, head, handle)] = OneClick.StockKey(Items, shape, head, handle);
    }

    // ---- selection, and the common parts ---------------------------------------------------

    /// <summary>Makes this card the open one and says the sheet changed. Switching to another
    /// card resets the count, so a 6 meant for one tool isn't inherited by another.</summary>
    private void Choose(string card, Action set)
    {
        // The count is reset only when the card id changes. Picking another wheel or frame keeps
        // "barrow" open, so the count survives the change.
        if (_card != card) _count.Reset();
        _card = card;
        _renaming = null;
        _forgetting = null;
        set();
        _opened();
    }

    /// <summary>A line of choices, optionally labelled, flowing over any number of lines.</summary>
    private static HFlowContainer Flow(string? label = null)
    {
        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 5);
        row.AddThemeConstantOverride("v_separation", 5);
        if (label != null)
        {
            var lb = BenchStyle.Label(label, 12, BenchStyle.Faint, false, false);
            lb.CustomMinimumSize = new Vector2(46, 0);
            lb.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(lb);
        }
        return row;
    }

    private static string Article(string word, bool capital = false) =>
        word.Length > 0 && "aeiou".Contains(char.ToLowerInvariant(word[0])) ? capital ? "An" : "an" : capital ? "A" : "a";

    private static Button Link(string text, Action pressed)
    {
        var b = BenchStyle.Button(text, pressed, false, 12);
        b.ThemeTypeVariation = "Link";
        return b;
    }

    /// <summary>A card in a box, opened or not.</summary>
    private static PanelContainer Card(Control content, bool open)
    {
        var panel = open ? BenchStyle.ChosenCardPanel(content) : BenchStyle.CardPanel(content);
        panel.CustomMinimumSize = new Vector2(210, 0);
        panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return panel;
    }

    private string NeedsText(IReadOnlyList<ItemAmount> needs) =>
        string.Join(" and ", needs.Select(n => BenchStyle.Kg(n.Kg) + " of " + Name(n.Item)));

    private string Look(string material) => Items.Contains(material) ? Items[material].Material?.Look ?? Items[material].Name : material;

    private static string ClassWords(string materialClass) => materialClass switch {
        "wood" => "logs",
        "stone" => "broken stone",
        _ => "bars of metal",
    };

    private string Name(string item) => Items.Contains(item) ? Items[item].Name.ToLowerInvariant() : item;

    private string ShapeName(string shape) => Items.ShapeByKey(shape)?.Name ?? shape;

    /// <summary>One head choice: the head shape, its material, the head's mass, and how much of
    /// the material is at hand.</summary>
    private sealed record HeadChoice(string Shape, string Material, double Kg, double Have);
}
