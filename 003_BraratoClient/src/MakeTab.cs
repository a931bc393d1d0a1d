using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Blueprints;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The workshop's make tab: pick what to make (search and filters), pick what to make it of,
/// then how many. A grid of cards beside the readings and the work in hand.
/// </summary>
public sealed class MakeTab
{
    /// <summary>
    /// One design and what it is cut from. A catalogue design has its <see cref="Pattern"/>;
    /// a drawn one, whose key holds a '#', has its <see cref="Outline"/> instead.
    /// </summary>
    private sealed record Design(
        string Key,
        ShapeType Shape,
        Pattern? Pattern,
        OutlinePattern? Outline);

    /// <summary>One material a card can be made of, how much one takes, and how much is at hand.</summary>
    private sealed record Chip(string Material, double Kg, double Have, ChipState State, bool Casts);

    /// <summary>
    /// The order here is the order of the headings. "Your templates" is always added after these.
    /// </summary>
    private static readonly string[] Groups = ["Building", "Tool parts", "Weapon parts", "Armour"];
    public const float CardWidth = 210;
    private const int CardGap = 9;
    private const ulong AmountsEveryMs = 1000;

    private readonly VBoxContainer _centre = BenchStyle.Column(10);
    private readonly VBoxContainer _right = BenchStyle.Column(9);
    private ScrollContainer? _rightScroll;
    private readonly VBoxContainer _cards = BenchStyle.Column(8);
    private readonly VBoxContainer _saved = BenchStyle.Column(2);
    private readonly VBoxContainer _builds = BenchStyle.Column(5);
    private readonly LineEdit _search;
    private readonly Button _clearFilter;
    private readonly ToolBenchArea _bench;
    private readonly MakeCount _count = new();
    private readonly Godot.Label _part;
    private readonly Godot.Label _size;
    private readonly Godot.Label _weight;
    private readonly Godot.Label _fits;
    private readonly Godot.Label _time;
    private readonly HBoxContainer _mouldRow;
    private readonly Godot.Label _mould;
    private readonly QueueView _queue;
    private readonly Button _takeAll;
    private readonly Button _again;
    private bool _canMakeOnly;
    /// <summary>
    /// Setting this to "" makes the next Update rebuild every card and reading, because no real
    /// signature is ever empty. Every handler that changes what the cards show clears it instead of
    /// redrawing on the spot.
    /// </summary>
    private string _shown = "";
    private string _amountsShown = "";
    private ulong _shownAt;
    private OutlineCache.Watch? _outlinesShown;

    // What the player picked last time, so it is one click to make the same again.
    private (string Text, Action Make)? _last;
    (string Design, string Material)? _chosen;
    (string Kind, string Size, string Material)? _fastChosen;
    string? _goodsChosen;
    string? _mouldKind;
    /// <summary>
    /// Remembered size per fastening kind, kept across selections.
    /// </summary>
    private readonly Dictionary<string, string> _fastSizes = [];
    public MakeTab(ToolBenchArea bench)
    {
        _bench = bench;
        Whole = new OneClickCards(bench, _count, Opened, (key, count) =>
            _last = ($"↻ Make {count} × {_bench.NameOfPart(key).ToLowerInvariant()}", () => _bench.MakeWhole(key, count)));
        var searchRow = BenchStyle.Row(12);
        searchRow.AddChild(BenchStyle.Check("Can make now", false, on => { _canMakeOnly = on; _shown = ""; }));
        _search = BenchStyle.Field("Search", 200);
        _search.TextChanged += _ => _shown = "";
        searchRow.AddChild(_search);
        _clearFilter = BenchStyle.Button("", () => { MaterialFilter = null; _shown = ""; }, false, 13);
        searchRow.AddChild(_clearFilter);
        _centre.AddChild(searchRow);
        _centre.AddChild(BenchStyle.Scroll(_cards));

        _right.AddChild(BenchStyle.Heading("Readings"));
        _part = Reading("Part");
        _part.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _part.CustomMinimumSize = new Vector2(160, 0);
        _size = Reading("Size");
        _size.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _size.CustomMinimumSize = new Vector2(160, 0);
        _fits = Reading("Fits");
        _fits.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _fits.CustomMinimumSize = new Vector2(160, 0);
        _weight = Reading("Weight each");
        _time = Reading("Takes about");
        _mould = Reading("Mould");
        _mould.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _mould.CustomMinimumSize = new Vector2(160, 0);
        // The mould row is the label's parent, so hiding it hides name and value together. It
        // shows only for cast choices.
        _mouldRow = (HBoxContainer)_mould.GetParent();
        _mouldRow.Visible = false;
        _right.AddChild(BenchStyle.Heading("Making"));
        _queue = new QueueView(bench);
        _right.AddChild(_queue.Root);
        _takeAll = BenchStyle.Button("Take everything off your shelf", () =>
            _bench.Screen.Act(StationCommand.TakeAll), false, 13);
        _takeAll.Visible = false;
        _right.AddChild(_takeAll);

        _right.AddChild(BenchStyle.Heading("Again · Saved"));
        _again = BenchStyle.Button("", () => _last?.Make(), false, 13);
        _again.Alignment = HorizontalAlignment.Left;
        _again.Text = "↻ Nothing made yet";
        _again.Disabled = true;
        _right.AddChild(_again);
        _right.AddChild(_saved);

        _right.AddChild(BenchStyle.Heading("Builds that take parts"));
        _right.AddChild(_builds);
    }

    /// <summary>The middle of the tab: the search, the filter, and the cards.</summary>
    public Control Centre => _centre;

    /// <summary>The right: what the chosen thing is made of, and what exists once you have it.</summary>
    public Control Right => _rightScroll ??= BenchStyle.Scroll(_right);

    /// <summary>The material the search strip has filtered to, if any.</summary>
    public string? MaterialFilter { get; private set; }

    public OneClickCards Whole { get; }

    GameClient Client => _bench.Client;

    /// <summary>As many card columns as the centre's width has room for, from one to three.</summary>
    private int CardColumns => _bench.Screen.CentreWidth - 18 is >= 648 ? 3 : _bench.Screen.CentreWidth - 18 >= 429 ? 2 : 1;

    /// <summary>Shows only designs made of that material; again to let go. The bench's search
    /// does the naming; this does the filter and the readings' lead.</summary>
    public void FilterBy(string item)
    {
        // Only items that have a material can filter. Picking the current filter again lets it go.
        if (Client.Items.Contains(item) && Client.Items[item].Material is not null)
        {
            MaterialFilter = MaterialFilter == item ? null : item;
            _shown = "";
        }
    }
    /// <param name="patternKey">A catalogue key, or a drawn design's key (one holding a '#').</param>
    public void Select(string patternKey, bool metal = false)
    {
        // The shape is found from the key, including a drawn key. A shape with no Design cannot be
        // selected, and nothing is cleared then.
        if (Client.Items.ShapeByKey(OutlineCache.ShapeKeyOf(patternKey)) is not { Design: not null } shape) return;
        // Material order: the first cast material when metal is asked and the shape takes metal.
        // Otherwise it is the first material at hand whose class the shape takes, then wood, then
        // rudane. If none applies, nothing opens but the search and filter are still cleared.
        var material = metal && shape.Classes.Contains("metal")
            ? FirstMetalAtHand()
            : _bench.Materials().Select(m => m.Item).FirstOrDefault(m => shape.Classes.Contains(Client.Items[m].Material!.Class))
              ?? (shape.Classes.Contains("wood") ? "wood" : shape.Classes.Contains("metal") ? "rudane" : null);
        if (material is not null)
        {
            Open(() => { _chosen = (patternKey, material); _fastChosen = null; _goodsChosen = null; });
            ChooseMould();
        }
        _search.Text = "";
        MaterialFilter = null;
        _shown = "";
    }
    public void SelectMould(string mouldKey)
    {
        var mould = Client.Items.MouldOf(mouldKey);
        if (mould is null) return;
        var metal = FirstMetalAtHand();
        // A mould that casts a fastening selects that fastening and its size rather than a design.
        if (Client.Items.Fastenings.FirstOrDefault(f => mould.Casts.StartsWith(f.Key + "_",
                StringComparison.Ordinal)) is { } atoolFastening &&
            atoolFastening.Sizes.FirstOrDefault(s =>
                ItemRegistry.FasteningKey(atoolFastening.Key, s.Key) == mould.Casts) is { } asize)
        {
            // The cast size becomes this kind's remembered size, so its card shows the size the
            // mould makes.
            _fastSizes[atoolFastening.Key] = asize.Key;
            Open(() => { _fastChosen = (atoolFastening.Key, asize.Key, metal); _chosen = null; _goodsChosen = null; });
        }
        else Open(() => { _chosen = (mould.Casts, metal); _fastChosen = null; _goodsChosen = null; });
        _mouldKind = mould.Kind.Key;
        _search.Text = "";
        MaterialFilter = null;
        _shown = "";
    }
    /// <summary>The bench's search, for the material pills' strip.</summary>
    public void Search(string words)
    { _search.Text = words; _shown = ""; }

    /// <summary>Chooses a kind at its remembered size, else its middle one, without making anything.</summary>
    public void SelectFastening(string kind)
    {
        if (Client.Items.FasteningByKey(kind) is not { } type) return;
        var size = FastSize(type);
        // Its first material that is not barred.
        var material = FasteningChips(type, size).FirstOrDefault(c => c.State is not ChipState.Barred);
        if (material is not null)
        {
            Open(() => { _fastChosen = (kind, size.Key, material.Material); _chosen = null; _goodsChosen = null; });
            ChooseMould();
        }
        _search.Text = "";
        MaterialFilter = null;
        _shown = "";
    }

    public void MakeChosen()
    {
        if (Whole.IsOpen) { Whole.Make(); return; }
        var count = _count.Count;
        // Order matters. Goods open only when neither other choice is set. Any fastening choice
        // wins over a design. A design is made only when no fastening is chosen.
        switch (_chosen, _fastChosen, _goodsChosen)
        {
            case (null, null, { } goods):
                if (_bench.MakeGoods(goods, count))
                    Remember(goods, count, () => _bench.MakeGoods(goods, count));
                break;
            case (_, var (kind, size, material), _):
                var fastening = FastKey(kind, size, material);
                // A fastening in a cast material goes through bars rather than the hand queue, so
                // "Again" repeats the bar job.
                if (_bench.IsCast(material)) { MakeFromBars(fastening, count); break; }
                if (_bench.MakeFastening(fastening, count))
                    Remember(fastening, count, () => _bench.MakeFastening(fastening, count));
                break;
            case (var (designKey, material), _, _):
                // An unreadable design, or a material that gives no part weight, makes nothing and
                // remembers nothing.
                if (DesignOf(designKey) is not { } design || KgOf(design, material) <= 0) return;
                if (_bench.IsCast(material))
                {
                    MakeFromBars(ItemRegistry.PartKey(design.Key, material), count); return;
                }
                if (_bench.MakePart(design.Key, material, count))
                    Remember(ItemRegistry.PartKey(design.Key, material), count, () => _bench.MakePart(design.Key, material, count));
                break;
        }
    }

    /// <summary>The first material at hand that is cast from bars, else rudane.</summary>
    private string FirstMetalAtHand() =>
        _bench.Materials().Select(m => m.Item).FirstOrDefault(_bench.IsCast) ?? "rudane";

    /// <summary>Keeps the chosen mould kind, or picks a default one for what is carried.</summary>
    private void ChooseMould()
    {
        _mouldKind = MouldChoice.Default(Client.Items, _mouldKind, _bench.Screen.Carried);
    }

    /// <summary>Opens a card for editing, clearing any count left reading zero from requirements
    /// the player did not have yet, so it cannot act late under something else.</summary>
    private void Open(Action set)
    {
        Whole.Close();
        // The count is reset before the new choice is set, so an old count never applies to the
        // new card.
        _count.Reset();
        set();
        _shown = "";
    }

    /// <summary>
    /// Passed to Whole at construction. It clears every choice this tab holds, so only one card
    /// reads as open.
    /// </summary>
    private void Opened()
    {
        _chosen = null;
        _fastChosen = null;
        _goodsChosen = null;
        _shown = "";
    }

    /// <summary>Keeps what was just made, so "Again" can make the same once more.</summary>
    private void Remember(string key, int count, Action again)
        => _last = ($"↻ Make {count} × {_bench.NameOfPart(key).ToLowerInvariant()}", again);

    /// <summary>A metal thing out of bars; "Again" then says so.</summary>
    private void MakeFromBars(string key, int count)
    {
        if (_bench.CastFromBars(key, count))
        {
            Remember(key, count, () => _bench.CastFromBars(key, count));
            // The remembered text gets " from bars" so "Again" shows which way it will make the
            // thing.
            if (_last is (var said, var make)) _last = (said + " from bars", make);
        }
    }
    /// <summary>Whether the chip's material can be made with what is on hand right now: enough
    /// of it, or a cast material for which some mould can be made.</summary>
    private bool CanMakeNow(MakeTab.Chip chip) =>
        chip.State is not ChipState.Barred
        && (chip.Have >= chip.Kg - 1e-6 || (chip.Casts && MouldChoice.CanMakeAny(Client.Items, _bench.Screen.Carried)));
    public void Update(StationStateMessage state)
    {
        // "Take everything" shows only while something is on the shelf, even when the tab is
        // hidden.
        _takeAll.Visible = state.Contents.Any(c => c.Place == StationPlace.Shelf);
        // While the tab is hidden only the queue is updated. The cards are rebuilt when it next
        // shows, if the signature differs.
        if (!_centre.IsVisibleInTree())
        {
            _queue.Update(state, false);
            return;
        }
        // Created on the first visible update and reused afterwards. Due says whether outlines
        // changed since the last Shown.
        _outlinesShown ??= new OutlineCache.Watch(_bench.Outlines);
        var carried = _bench.AtHand();
        // Everything that changes which cards exist or how they look goes into one string,
        // including the column count, so a resized centre re-lays the grid. Amounts at hand are
        // kept out of it and compared separately, so weights that keep shifting do not force a
        // rebuild on every frame.
        var signature = $"{string.Join("|", carried.Select(e => e.Item))}" +
            $"{_canMakeOnly}{_search.Text}{MaterialFilter}{_chosen}{_fastChosen}{_goodsChosen}{_mouldKind}" +
            $"#{Client.PatternsVersion}#{CardColumns}#{Whole.Signature}";
        // Amounts are rounded to three decimals in the invariant culture. A change smaller than
        // half a gram does not count as a change, and the locale never alters the string.
        var amounts = string.Join("|", carried.Select(e => e.Kg.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)));
        var drew = _outlinesShown.Due;
        // Milliseconds since the engine started, compared with _shownAt for the once-a-second
        // amounts.
        var now = Time.GetTicksMsec();
        // Amounts stand still while a count is being typed, and follow once a second otherwise.
        if (signature != _shown || drew
            || (amounts != _amountsShown && now >= _shownAt + AmountsEveryMs && !_count.Typing))
        { (_shown, _amountsShown, _shownAt) = (signature, amounts, now); _outlinesShown.Shown(); ShowCards(); ShowReadings(); ShowSaved(); ShowBuilds(); }
        // The queue updates on every call and is told whether outlines were just drawn.
        _queue.Update(state, drew);
    }

    /// <summary>Carries the current count down through the queue's pacing, uninterrupted.</summary>
    public void Tick(double delta) => _queue.Tick(delta);

    /// <summary>A design by its key: a drawn outline when the key holds a '#', else a catalogue pattern.</summary>
    private Design? DesignOf(string key)
    {
        if (key.Contains('#', StringComparison.Ordinal))
        {
            var outline = _bench.Outlines.Get(key);
            return outline is null ? null : new Design(key, outline.Shape, null, outline);
        }
        var pattern = Pattern.Parse(key, Client.Items.ShapeByKey);
        return pattern is null ? null : new Design(key, pattern.Shape, pattern, null);
    }

    /// <summary>One part's weight, drawn or catalogued.</summary>
    private double KgOf(Design design, string material)
    {
        if (design.Outline is { } outline)
            return _bench.PartKg(outline, material);
        var part = ItemRegistry.PartKey(design.Key, material);
        return Client.Items.Contains(part) ? Client.Items[part].UnitKg : 0;
    }

    private void ShowCards()
    {
        // QueueFree removes children at the end of the frame, so new cards are added beside the
        // old ones until then.
        foreach (var child in _cards.GetChildren()) child.QueueFree();
        _clearFilter.Visible = MaterialFilter is not null;
        _clearFilter.Text = MaterialFilter is { } filter ? $"Only {Client.Items[filter].Material!.Look.ToLowerInvariant()} ✕" : "";
        var query = _search.Text.Trim().ToLowerInvariant();
        var any = false;
        var unread = false;
        foreach (var (heading, content) in Whole.Groups(query, MaterialFilter, _canMakeOnly, Grid))
        {
            // Only a grid from Whole counts as a match. Other content it yields does not hold back
            // the "Nothing matches" line.
            any |= content is GridContainer;
            _cards.AddChild(BenchStyle.Heading(heading));
            _cards.AddChild(content);
        }
        foreach (var (heading, content) in GoodsCards(query))
        {
            any = true;
            _cards.AddChild(BenchStyle.Heading(heading));
            _cards.AddChild(content);
        }
        var groups = Groups
            .Select(g => (Name: g, Keys: Client.Items.Shapes
                .Where(s => s.Group == g && s.Design is not null).Select(s => s.Key).ToList()))
            .ToList();
        // The player's saved templates, then the designs on sheets they carry that are not among them.
        var templates = Client.Patterns.Select(p => p.Key).ToList();
        // Saved templates come first. Sheet designs follow, without any already saved and without
        // repeats.
        templates.AddRange(Client.SheetsCarried.Select(s => s.DesignKey)
            .Where(d => !templates.Contains(d)).Distinct());
        if (templates.Count > 0) groups.Add(("Your templates", templates));
        foreach (var (heading, keys) in groups)
        {
            var grid = Grid();
            foreach (var key in keys)
            {
                if (DesignOf(key) is not { } design)
                {
                    // A key that does not yield a design only flags "reading" when its outline is
                    // not yet ready. Then the tab says it is reading rather than that nothing
                    // matches.
                    unread |= !_bench.Outlines.IsReady(key);
                    continue;
                }
                var name = _bench.NameOf(key);
                if (query.Length > 0 && !name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !design.Shape.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                var chips = Chips(design).ToList();
                if (MaterialFilter is { } only && !chips.Any(c => c.Material == only)) continue;
                if (_canMakeOnly && !chips.Any(CanMakeNow)) continue;
                grid.AddChild(Card(design, name, chips));
            }
            if (grid.GetChildCount() > 0)
            {
                any = true;
                _cards.AddChild(BenchStyle.Heading(heading));
                _cards.AddChild(grid);
            }
            // Fastenings always follow the "Tool parts" heading. This depends on that exact name
            // in Groups, and it shows even when no tool part matched.
            if (heading == "Tool parts" && FasteningCards(query) is { } fastenings)
            {
                any = true;
                _cards.AddChild(BenchStyle.Heading("Fastenings"));
                _cards.AddChild(fastenings);
            }
        }

        // Reading takes precedence over the empty message, because templates still loading may yet
        // match.
        if (unread) _cards.AddChild(BenchStyle.Label("Reading your templates…", 12, BenchStyle.Faint, false, false));
        else if (!any) _cards.AddChild(BenchStyle.Label(
            "Nothing matches. Clear the filters, or put logs (cut from tree trunks), broken stone (dug from rock), bars of metal, or sand and clay for moulds on your shelf.", 13, BenchStyle.Faint));
    }

    /// <summary>A grid of cards, as many columns as the centre has room for.</summary>
    private GridContainer Grid()
    {
        // CardColumns takes 18 off the centre width. It gives three columns from 648 (three cards
        // of 210 plus two gaps of 9), two from 429 (two cards plus one gap), else one. For
        // example, a centre 500 wide leaves 482, so two columns.
        var grid = new GridContainer { Columns = CardColumns };
        grid.AddThemeConstantOverride("h_separation", CardGap);
        grid.AddThemeConstantOverride("v_separation", CardGap);
        return grid;
    }

    /// <summary>
    /// Every material at hand that this design could be made from, even without enough for
    /// one, and with wood and the first metal offered as <see cref="AtHand"/> allows.
    /// </summary>
    private IEnumerable<Chip> Chips(Design design)
    {
        foreach (var (material, have) in AtHand(design.Shape.Classes))
        {
            var kg = KgOf(design, material);
            // Materials that give no weight for this design get no chip.
            if (kg <= 0) continue;
            // Only the chip matching both design and material is marked chosen.
            var chosen = _chosen == (design.Key, material);
            yield return Chipped(material, kg, have, chosen);
        }
    }

    /// <summary>
    /// The materials a thing of these classes could be made from: every one at hand, even if
    /// short, plus wood where wood will do and rudane where the bench offers a first metal.
    /// Wood comes first.
    /// </summary>
    private IEnumerable<(string Material, double Have)> AtHand(IReadOnlyCollection<string> classes)
    {
        // Items from Materials() must be distinct, since ToDictionary throws on a repeated key.
        var carried = _bench.Materials().ToDictionary(m => m.Item, m => (double)m.Kg);
        // Wood is offered at zero when the thing takes wood and none is carried, so its chip still
        // shows, as short.
        if (classes.Contains("wood") && !carried.ContainsKey("wood")) carried["wood"] = 0;
        if (classes.Contains("metal") && _bench.OffersFirstMetal(carried.Keys)) carried["rudane"] = 0;
        // Only materials whose class the thing takes survive. OrderBy is stable, so wood leads and
        // the rest keep the bench's order.
        return carried.Where(c => classes.Contains(Client.Items[c.Key].Material!.Class))
            .OrderBy(c => c.Key == "wood" ? 0 : 1)
            .Select(c => (c.Key, c.Value));
    }

    private Chip Chipped(string material, double kg, double have, bool chosen)
    {
        var casts = _bench.IsCast(material);
        return new Chip(material, kg, have,
            chosen ? ChipState.Chosen
            : have >= kg - 1e-6 || (casts && MouldChoice.CanMakeAny(Client.Items, _bench.Screen.Carried))
                ? ChipState.Off : ChipState.Short, casts);
    }

    /// <summary>A chip's label: the material's look (or its name) and the weight one takes.</summary>
    private string ChipText(Chip chip) =>
        $"{Client.Items[chip.Material].Material?.Look ?? Client.Items[chip.Material].Name} {BenchStyle.Kg(chip.Kg)}";

    /// <summary>A chip's tooltip: in the player's words, and which it chooses.</summary>
    private string ChipTip(Chip chip, string each) =>
        chip.Casts
            ? $"Made here from bars, hammered sound, or cast at a furnace in a mould made here: {BenchStyle.Kg(chip.Kg)} of {Client.Items[chip.Material].Material?.Look.ToLowerInvariant() ?? Client.Items[chip.Material].Name.ToLowerInvariant()} each. You have {BenchStyle.Kg(chip.Have)} here."
            : chip.State is not ChipState.Short
                ? each
                : $"Needs {BenchStyle.Kg(chip.Kg)}; you have {BenchStyle.Kg(chip.Have)} here. Queued, it waits for more.";

    /// <summary>Under a chosen card whose material casts: making it from bars, or making a mould
    /// to cast it in at a furnace.</summary>
    private void AddMetalMaking(VBoxContainer card, string castKey, string designKey, string material, double metalKg)
    {
        var items = Client.Items;
        var name = (items[material].Material?.Look ?? items[material].Name).ToLowerInvariant();
        var needs = OneClick.NeedsOf(items, castKey);
        double each = needs?.FirstOrDefault(n => n.Item == material)?.Kg ?? metalKg;
        var made = OneClick.Made(items, castKey);
        double? seconds = made is null ? null : OneClick.SecondsOf(items, made);
        // Count of makes from bars: floor(available / each), clamped to 0..1000. The 1e-9 keeps a
        // float quotient such as 2.9999999999999996 from dropping to 2, and the 1e-6 floor on each
        // avoids division by zero. For example, 3.0 kg at 1.0 kg each gives 3.
        var atHand = (int)Math.Clamp(Math.Floor(_bench.Available(material) / Math.Max(1e-6, each) + 1e-9), 0, 1000);
        card.AddChild(_count.Row(atHand, () => MakeFromBars(castKey, _count.Count), "Make from bars"));
        var how = $"From bars, hammered sound: {BenchStyle.Kg(each)} of {name} each"
            + (seconds is null ? "" : " · about " + BenchStyle.Seconds(seconds.Value) + " each");
        card.AddChild(BenchStyle.Label(how + (atHand > 0 ? FormattableString.Invariant($" · enough here for {atHand:#,0}") : ". Queued, it waits for bars."),
            12, BenchStyle.Muted));
        // Else its mould, made here, to cast it at a furnace.
        if (_mouldKind is null || items.MouldKindByKey(_mouldKind) is null) ChooseMould();
        // With no usable mould kind the card offers bars only.
        if (_mouldKind is not { } kind || items.MouldKindByKey(kind) is not { } mouldKind) return;
        card.AddChild(BenchStyle.Label("Or make its mould here, to cast it at a furnace:", 12, BenchStyle.Text));
        card.AddChild(MouldChoice.Build(items, mouldKind.Key, _bench.Screen.Carried,
            choice => { _mouldKind = choice; _shown = ""; }));
        card.AddChild(BenchStyle.Label(MouldChoice.Detail(items, mouldKind), 12, BenchStyle.Muted));
        var moulds = MouldChoice.CanMake(mouldKind, _bench.Screen.Carried);
        card.AddChild(BenchStyle.Label(moulds >= 1
            ? FormattableString.Invariant($"Pour {BenchStyle.Kg(metalKg)} of molten {name} into each at a furnace · about {BenchStyle.Seconds(WorkQueue.Paced(mouldKind.Seconds))} each · enough here for {moulds:#,0}")
            : MouldChoice.Lacking(items, mouldKind, _bench.Screen.Carried) ?? "", 12, BenchStyle.Muted));
        // The label follows the count: singular only for exactly one.
        var mouldButton = BenchStyle.Button(_count.Count == 1 ? "Make a mould" : "Make moulds", () =>
        {
            var count = _count.Count;
            if (_bench.MakeMould(designKey, mouldKind.Key, count))
            {
                // "Again" is set only when the made mould's key exists, since its name is looked
                // up by that key.
                if (items.Contains(ItemRegistry.MouldKey(designKey, mouldKind.Key, mouldKind.Pours)))
                    Remember(ItemRegistry.MouldKey(designKey, mouldKind.Key, mouldKind.Pours), count,
                        () => _bench.MakeMould(designKey, mouldKind.Key, count));
            }
        }, false, 13);
        mouldButton.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        card.AddChild(mouldButton);
    }

    /// <summary>How many the material at hand makes at so much each; zero when nothing is needed.</summary>
    private int Makes(string material, double each) =>
        each <= 0 ? 0 : (int)Math.Clamp(Math.Floor(_bench.Available(material) / each + 1e-9), 0, 1000);

    /// <summary>The line under a card's chips: what one costs to make, paced, and how many the
    /// player has enough for, or what it waits for.</summary>
    private static string Note(string each, double seconds, int atHand, string lacking) =>
        atHand >= 1
            ? FormattableString.Invariant($"{each} · about {BenchStyle.Seconds(seconds)} each · enough here for {atHand:#,0}")
            : $"{each} · about {BenchStyle.Seconds(seconds)} each. None here yet: queued, it waits for {lacking}.";
    /// <summary>
    /// One design as a card: a small drawing of the thing and its name at the top, then its
    /// material chips, and for the open one the amount and what making it costs. The drawing
    /// is what the player knows their work by, so it leads.
    /// </summary>
    private Control Card(Design design, string name, List<Chip> chips)
    {
        var key = design.Key;
        var card = BenchStyle.Column(7);
        var titleRow = BenchStyle.Row(10);
        var cutting = new PartDrawing { CustomMinimumSize = new Vector2(62, 38) };
        if (design.Outline is { } sheetOutline) cutting.Show(sheetOutline, Look.Border);
        else cutting.Show(design.Pattern!, Look.Border, false);
        titleRow.AddChild(cutting);
        var words = BenchStyle.Column(1);
        words.AddChild(BenchStyle.Label(name, 13, BenchStyle.Bright));
        words.AddChild(BenchStyle.Label(SizeOf(design), 12, BenchStyle.Muted));
        words.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titleRow.AddChild(words);
        card.AddChild(titleRow);
        var materials = new HFlowContainer();
        materials.AddThemeConstantOverride("h_separation", 5);
        materials.AddThemeConstantOverride("v_separation", 5);
        foreach (var chip in chips)
        {
            var chosenMaterial = chip.Material;
            var pill = BenchStyle.Chip(ChipText(chip), chip.State,
                () =>
                {
                    Open(() =>
                    {
                        _chosen = _chosen == (key, chosenMaterial) ? null : (key, chosenMaterial);
                        _fastChosen = null;
                        _goodsChosen = null;
                    });
                    ChooseMould();
                });
            var what = Client.Items[chip.Material].Material!.Look;
            pill.TooltipText = ChipTip(chip, $"{what} {design.Shape.Name}, {BenchStyle.Kg(chip.Kg)} each");
            materials.AddChild(pill);
        }
        card.AddChild(materials);
        if (_chosen is (var pickedDesign, var pickedMaterial) && pickedDesign == key
            && _bench.IsCast(pickedMaterial)) AddMetalMaking(card, ItemRegistry.PartKey(key, pickedMaterial), key, pickedMaterial, KgOf(design, pickedMaterial));
        else if (_chosen is (var chosenDesign, var material) && chosenDesign == key)
        {
            var each = KgOf(design, material);
            var class_ = Client.Items[material].Material!;
            var made = ItemRegistry.PartKey(key, material);
            // When the part's own recipe takes just this material, count by that amount; else by
            // the part's weight.
            double quantity;
            // If the part's own recipe is a single line of this same material, the count uses that
            // line's amount rather than the finished weight. For example, a 1.2 kg part taking 1.5
            // kg of wood, with 6 kg at hand, allows 4 rather than 5.
            if (Client.Items.Contains(made) && Client.Items.NeedsToMake(made) is { Count: 1 } lines
                && lines[0].Item == material)
                quantity = lines[0].Kg;
            else
                quantity = each;
            var atHand = Makes(material, quantity);
            card.AddChild(_count.Row(atHand, MakeChosen));
            card.AddChild(BenchStyle.Label(Note(
                $"{BenchStyle.Kg(each)} each, from {BenchStyle.Kg(quantity)} of {Client.Items[material].Name.ToLowerInvariant()}",
                WorkQueue.SecondsFor(each / class_.DensityKgM3, class_), atHand, Client.Items[material].Name.ToLowerInvariant()),
                12, BenchStyle.Muted));
        }
        // The card is marked open whenever its design is chosen, whatever the material.
        return CardOf(card, _chosen?.Design == key);
    }

    /// <summary>A card's panel at a card's width, marked when it is the open one.</summary>
    private static PanelContainer CardOf(Control content, bool open)
    {
        var panel = open ? BenchStyle.ChosenCardPanel(content) : BenchStyle.CardPanel(content);
        panel.CustomMinimumSize = new Vector2(CardWidth, 0);
        panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return panel;
    }

    private string FastKey(string kind, string size, string? material)
    {
        var type = Client.Items.FasteningByKey(kind);
        // A cord's key has no material. Every other fastening needs one, so a null material only
        // works for cord.
        return type is { IsCord: true }
            ? ItemRegistry.FasteningKey(kind, size)
            : ItemRegistry.FasteningKey(kind, size, material!);
    }

    private FasteningSize FastSize(FasteningType type) =>
        _fastSizes.TryGetValue(type.Key, out var key) && type.SizeByKey(key) is { } size
            ? size
            : type.Sizes[(type.Sizes.Count - 1) / 2];

    /// <summary>
    /// Fastenings as cards beside the tool parts: one per kind, at its chosen size, with the
    /// materials it can be made of.
    /// </summary>
    private Control? FasteningCards(string query)
    {
        var grid = Grid();
        foreach (var type in Client.Items.Fastenings)
        {
            if (query.Length > 0 && !type.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !type.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
            var size = FastSize(type);
            var chips = FasteningChips(type, size).ToList();
            if (MaterialFilter is { } only && !chips.Any(c => c.Material == only)) continue;
            if (_canMakeOnly && !chips.Any(CanMakeNow)) continue;
            grid.AddChild(FasteningCard(type, size, chips));
        }
        return grid.GetChildCount() > 0 ? grid : null;
    }

    private IEnumerable<Chip> FasteningChips(FasteningType type, FasteningSize size)
    {
        if (type.IsCord)
        {
            var cord = type.MadeFrom;
            // Cord is weighed by length. For example, 2 m at 0.05 kg per metre is 0.1 kg.
            var lengthKg = size.Metres * type.FromKgPerMetre;
            var have = _bench.Available(cord);
            yield return new Chip(cord, lengthKg, have,
                _fastChosen == (type.Key, size.Key, cord) ? ChipState.Chosen
                : have >= lengthKg - 1e-6 ? ChipState.Off : ChipState.Short, false);
            // Cord has exactly one chip, its MadeFrom item, and never casts.
            yield break;
        }
        foreach (var (material, have) in AtHand(type.Classes))
        {
            var key = ItemRegistry.FasteningKey(type.Key, size.Key, material);
            // A material with no item for this kind and size gets no chip.
            if (!Client.Items.Contains(key)) continue;
            var kg = Client.Items[key].UnitKg;
            yield return Chipped(material, kg, have, _fastChosen == (type.Key, size.Key, material));
        }
    }

    private Control FasteningCard(FasteningType type, FasteningSize size, List<Chip> chips)
    {
        var card = BenchStyle.Column(7);
        var titleRow = BenchStyle.Row(10);
        var cutting = new ItemIcon { CustomMinimumSize = new Vector2(38, 38) };
        cutting.Show(Client, type.IsCord
            ? ItemRegistry.FasteningKey(type.Key, size.Key)
            : ItemRegistry.FasteningKey(type.Key, size.Key, chips.FirstOrDefault()?.Material ?? "wood"));
        titleRow.AddChild(cutting);
        var words = BenchStyle.Column(1);
        words.AddChild(BenchStyle.Label(type.Title, 13, BenchStyle.Bright, false, false));
        words.AddChild(BenchStyle.Label(type.Description, 12, BenchStyle.Muted));
        words.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titleRow.AddChild(words);
        card.AddChild(titleRow);
        var chooser = new HFlowContainer();
        chooser.AddThemeConstantOverride("h_separation", 5);
        chooser.AddThemeConstantOverride("v_separation", 5);
        foreach (var option in type.Sizes)
        {
            var key = option.Key;
            chooser.AddChild(BenchStyle.Chip(char.ToUpperInvariant(option.Name[0]) + option.Name[1..],
                option == size ? ChipState.Chosen : ChipState.Off,
                () =>
                {
                    _fastSizes[type.Key] = key;
                    // A size chip changes the chosen fastening's size only when this kind is the
                    // open one. Otherwise it just remembers the size for the card.
                    if (_fastChosen is var kept && kept?.Kind == type.Key)
                        _fastChosen = kept.Value with { Size = key };
                    _shown = "";
                }));
        }
        card.AddChild(chooser);
        var materials = new HFlowContainer();
        materials.AddThemeConstantOverride("h_separation", 5);
        materials.AddThemeConstantOverride("v_separation", 5);
        foreach (var chip in chips)
        {
                var material = Client.Items[chip.Material].Material?.Look ?? Client.Items[chip.Material].Name;
                var chosenMaterial = chip.Material;
                var pill = BenchStyle.Chip(ChipText(chip), chip.State,
                    () =>
                    {
                        Open(() =>
                        {
                            _fastChosen = _fastChosen == (type.Key, size.Key, chosenMaterial) ? null : (type.Key, size.Key, chosenMaterial);
                            _chosen = null;
                            _goodsChosen = null;
                        });
                        ChooseMould();
                    });
                pill.TooltipText = ChipTip(chip, type.IsCord
                    ? BenchStyle.Kg(chip.Kg) + " of " + material.ToLowerInvariant() + " for each"
                    : BenchStyle.Kg(chip.Kg) + " each");

            materials.AddChild(pill);
        }
        card.AddChild(materials);

        // The cast path needs the cast item to exist in the catalogue. Otherwise it falls to the
        // hand-made branch below.
        if (_fastChosen is var fc && fc?.Kind == type.Key && _bench.IsCast(fc.Value.Material)
            && Client.Items.Contains(FastKey(fc.Value.Kind, fc.Value.Size, fc.Value.Material)))
            AddMetalMaking(card, FastKey(fc.Value.Kind, fc.Value.Size, fc.Value.Material),
                ItemRegistry.FasteningKey(fc.Value.Kind, fc.Value.Size), fc.Value.Material, Client.Items[FastKey(fc.Value.Kind, fc.Value.Size, fc.Value.Material)].UnitKg);
        else if (_fastChosen is { } chosen && chosen.Kind == type.Key)
        {
            if (Client.Items.TakesToMake(FastKey(chosen.Kind, chosen.Size, chosen.Material)) is
                ({ } material, { } each))
            {
                var atHand = Makes(material, each);
                card.AddChild(_count.Row(atHand, MakeChosen));
                card.AddChild(BenchStyle.Label(Note(
                    BenchStyle.Kg(Client.Items[FastKey(chosen.Kind, chosen.Size, chosen.Material)].UnitKg) + " each",
                    FastSeconds(type, size, material), atHand, Client.Items[material].Name.ToLowerInvariant()),
                    12, BenchStyle.Muted));
            }

        }

        return CardOf(card, _fastChosen?.Kind == type.Key);
    }
    private bool IsGoods(string key) => Client.Items.Contains(key) && Client.Items[key].Made is not null;

    /// <summary>How many of a thing's makes the player has the lines for now.</summary>
    private int GoodsAffordable(string key) => Client.Items.NeedsToMake(key) is { Count: > 0 } needs
        ? (int)Math.Clamp(needs.Min(n => Math.Floor(_bench.Available(n.Item) / n.Kg + 1e-9)), 0, 1000) : 0;

    /// <summary>
    /// The catalogue's goods as cards, one per item and grouped, applying the same search,
    /// filters, and "Can make now" as the designs.
    /// </summary>
    private IEnumerable<(string Heading, Control Content)> GoodsCards(string query)
    {
        foreach (var items in Client.Items.Goods.GroupBy(g => g.Made!.Group))
        {
            var grid = Grid();
            foreach (var item in items)
            {
                var made = item.Made!;
                var affordable = GoodsAffordable(item.Key);
                if (query.Length > 0 && !item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !items.Key.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                if (MaterialFilter is { } only
                    && !made.Needs.Any(n => n.Item == only)) continue;
                if (_canMakeOnly && affordable < 1) continue;
                grid.AddChild(GoodsCard(item, made, affordable));
            }
            if (grid.GetChildCount() > 0) yield return (items.Key, grid);
        }
    }

    /// <summary>One good as a card, like a design's: a chip for everything it takes, and how
    /// many once it is open.</summary>
    private Control GoodsCard(ItemType goods, BenchMade made, int affordable)
    {
        var key = goods.Key;
        // A goods card is open only when no design or fastening is chosen as well.
        var open = _goodsChosen == key && _chosen is null && _fastChosen is null;
        var card = BenchStyle.Column(7);
        var titleRow = BenchStyle.Row(10);
        var cutting = new ItemIcon { CustomMinimumSize = new Vector2(38, 38) };
        cutting.Show(Client, key);
        titleRow.AddChild(cutting);
        var words = BenchStyle.Column(1);
        words.AddChild(BenchStyle.Label(goods.Name, 13, BenchStyle.Bright));
        words.AddChild(BenchStyle.Label(made.Description, 12, BenchStyle.Muted));
        words.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titleRow.AddChild(words);
        card.AddChild(titleRow);
        // The catalogue's recipe is preferred over the item's own list of needs.
        var needs = Client.Items.NeedsToMake(key) ?? made.Needs;
        var lines = string.Join(" + ", needs.Select(n => BenchStyle.Kg(n.Kg) + " " + Client.Items[n.Item].Name.ToLowerInvariant()));
        var materials = new HFlowContainer();
        var line = BenchStyle.Chip(lines,
            open ? ChipState.Chosen : affordable < 1 ? ChipState.Short : ChipState.Off,
            () => Open(() => { _goodsChosen = open ? null : key; _chosen = null; _fastChosen = null; }));
        line.TooltipText = string.Join("\n", needs.Select(n =>
            $"{Client.Items[n.Item].Name}: {BenchStyle.Kg(n.Kg)} each; you have {BenchStyle.Kg(_bench.Available(n.Item))} here"));
        materials.AddChild(Wrapped(line));
        card.AddChild(materials);
        if (open)
        {
            card.AddChild(_count.Row(affordable, MakeChosen));
            card.AddChild(BenchStyle.Label(Note($"{BenchStyle.Kg(goods.UnitKg)} each",
                WorkQueue.Paced(made.Seconds), affordable,
                lines.Replace(" + ", " and ", StringComparison.Ordinal)), 12, BenchStyle.Muted));
        }
        return CardOf(card, open);
    }

    /// <summary>A chip that fits the card: one wider than the card (a long set of needs) takes
    /// the card's own width, wrapping its words.</summary>
    private static Button Wrapped(Button chip)
    {
        // Card width 210 less its padding. The 18 added to the measured text is the chip's own
        // margin around its words.
        const float inner = 186; // card width less its padding
        // Text is measured in the body font at 12 px, the size chips are drawn at.
        var wider = Look.Body.GetStringSize(chip.Text, HorizontalAlignment.Left, -1, Look.Px(12)).X + 18 > inner;
        if (!wider) return chip;
        chip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        chip.CustomMinimumSize = new Vector2(inner, 0);
        chip.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return chip;
    }

    /// <summary>The seconds one of a fastening's size takes to make: its length for cord, its
    /// volume at its material's rate for the rest.</summary>
    private double FastSeconds(FasteningType type, FasteningSize size, string material) =>
        type.IsCord
            ? WorkQueue.Paced(size.Metres * type.SecondsPerMetre)
            : WorkQueue.SecondsFor(size.VolumeM3, Client.Items[material].Material!);

    /// <summary>What a size of a fastening holds: what it takes tight across, or how it joins.</summary>
    private static string FastHolds(FasteningType type, FasteningSize size)
    {
        if (type.Joint == ToolJoint.BoundSocket)
        {
            // The eye range runs from the previous size's limit to this one's. For example, a
            // previous limit of 3 and this one of 5 gives "3 to 5 cm". The first size reads
            // "under", and a size with no limit after one with a limit reads "or more".
            var under = type.Sizes.TakeWhile(s => s != size).LastOrDefault()?.EyeUnderCm;
            var range = under is null ? size.EyeUnderCm is { } u ? FormattableString.Invariant($"under {u:0.#} cm") : "of any size"
                : size.EyeUnderCm is { } top ? FormattableString.Invariant($"{under:0.#} to {top:0.#} cm") : FormattableString.Invariant($"{under:0.#} cm or more");
            return $"Wedges a handle tight in an eye {range} across.";
        }
        if (type.Joint == ToolJoint.ThroughHead)
            return FormattableString.Invariant($"Through holes {size.Mm:0} to {size.Mm + 3:0} mm across in both parts") +
                   (type.NeverLoose ? ", and never works loose." : ".");
        // The heavy-head note names the last, and so largest listed, size.
        return FormattableString.Invariant($"Lashes any head on any handle (a head over {type.HeavyHeadKg:0.#} kg takes {type.Sizes[^1].Name}); it works loose with use.");
    }

    /// <summary>A design's size: a drawn outline's measures and holes, else the pattern's size,
    /// or the shape's description for a plain one.</summary>
    private static string SizeOf(Design? design) => design switch
    {
        { Outline: { } o } => FormattableString.Invariant($"{o.Solid.Size.X:0.#} × {o.Solid.Size.Z:0.#} × {o.Solid.Size.Y:0.#} cm, drawn")
            + (o.Holes.Count switch { 0 => "", 1 => ", 1 hole", var n => $", {n} holes" }),
        { Pattern.IsPlain: true } => design.Shape.Description,
        { Pattern: { } p } => p.Size,
        _ => ""
    };

    private void ShowReadings()
    {
        _again.Text = _last?.Text ?? "↻ Nothing made yet";
        _again.Disabled = _last is null;
        var kind = _mouldKind is null ? null : Client.Items.MouldKindByKey(_mouldKind);
        _mouldRow.Visible = false;
        // While a one-click card is open, the readings come from it and the mould row stays
        // hidden.
        if (Whole.IsOpen) { var p = Whole.Reading();
            _part.Text = p?.Name ?? "—"; _size.Text = _fits.Text = "—";
            _weight.Text = p is { } q ? BenchStyle.Kg(q.UnitKg) : "—";
            _time.Text = p is { } r ? BenchStyle.Seconds(r.Seconds) + " each" : "—"; return; }
        // Goods readings apply only when no design or fastening is chosen alongside.
        if (_goodsChosen is { } gc && _chosen is null && _fastChosen is null && IsGoods(gc)) { var item = Client.Items[gc];
            _part.Text = item.Name; _size.Text = _fits.Text = "—";
            _weight.Text = BenchStyle.Kg(item.UnitKg);
            _time.Text = BenchStyle.Seconds(WorkQueue.Paced(item.Made!.Seconds)) + " each";
            return; }
        if (_fastChosen is { } fc && Client.Items.Contains(FastKey(fc.Kind, fc.Size, fc.Material))
            && Client.Items.FasteningOf(FastKey(fc.Kind, fc.Size, fc.Material)) is var (type, size))
        {
            var item = Client.Items[FastKey(fc.Kind, fc.Size, fc.Material)];
            var cast = _bench.IsCast(fc.Material);
            _part.Text = item.Name;
            _size.Text = type.IsCord ? size.Name + " of cord" : size.Mm > 0 ? size.Name + " thick" : size.Name ?? "";
            _fits.Text = FastHolds(type, size);
            _weight.Text = BenchStyle.Kg(item.UnitKg);
            // Cast fastenings show the bar time when one is known, else the computed time.
            _time.Text = cast && OneClick.SecondsOf(Client.Items, item.Key) is { } kept
                ? BenchStyle.Seconds(kept) + " each from bars"
                : BenchStyle.Seconds(FastSeconds(type, size, fc.Material)) + " each";
            ShowMould(cast ? kind : null);
            return;
        }
        var design = _chosen is { } picked ? DesignOf(picked.Design) : null;
        var kg = design is null ? 0 : KgOf(design, _chosen!.Value.Material);
        // With no readable choice, or no weight for it, every reading shows a dash.
        if (_chosen is not { } chosen || design is null || kg <= 0)
        {
            _part.Text = _size.Text = _fits.Text = _weight.Text = _time.Text = "—";
            return;
        }
        var material = Client.Items[chosen.Material].Material!;
        var part = _bench.PartName(design.Key, chosen.Material);
        _part.Text = part;
        _size.Text = SizeOf(design);
        // A fit text is capitalised only when the design's outline has one. Catalogue designs show
        // a dash.
        _fits.Text = _bench.Outlines.Get(design.Key)?.FitText is { } fit
            ? char.ToUpperInvariant(fit[0]) + fit[1..]
            : "—";
        _weight.Text = BenchStyle.Kg(kg);
        var hammered = WorkQueue.SecondsFor(kg / material.DensityKgM3, material);
        _time.Text = $"{BenchStyle.Seconds(hammered)} each" + (material.PartsAreCast ? " from bars" : "");
        ShowMould(material.PartsAreCast ? kind : null);
    }
    /// <summary>The named mould the Readings list under a card whose parts cast: what it is and
    /// what one of it costs. Hidden otherwise.</summary>
    private void ShowMould(MouldKind? kind)
    {
        _mouldRow.Visible = kind is not null;
        _mould.Text = kind is null ? "" : $"{kind.Title}, {BenchStyle.Kg(kind.Kg)}, {MouldChoice.Lasts(kind)}";
    }

    /// <summary>
    /// The player's own saved templates, then the designs on sheets they carry that are not
    /// among them, each one click from being selected.
    /// </summary>
    private void ShowSaved()
    {
        foreach (var child in _saved.GetChildren()) child.QueueFree();
        if (Client.Patterns.Count == 0 && !Client.SheetsCarried.Any())
            _saved.AddChild(BenchStyle.Label("Your own templates, drawn under Shape, show here.", 12, BenchStyle.Faint));
        foreach (var (name, key) in Client.Patterns)
        {
            var recall = BenchStyle.Button("★ " + name, () => Select(key), false, 13);
            recall.Alignment = HorizontalAlignment.Left;
            recall.ThemeTypeVariation = "Link";
            _saved.AddChild(recall);
        }
        // Sheets whose design is already saved are left out, and each design is listed once.
        foreach (var (_, name, design) in Client.SheetsCarried.Where(s => Client.Patterns.All(p => p.Key != s.DesignKey)).DistinctBy(s => s.DesignKey))
        {
            var recall = BenchStyle.Button("★ " + name + " (on a sheet)", () => Select(design), false, 13);
            recall.Alignment = HorizontalAlignment.Left;
            recall.ThemeTypeVariation = "Link";
            recall.AddThemeColorOverride("font_color", BenchStyle.Muted);
            _saved.AddChild(recall);
        }
    }

    private void ShowBuilds()
    {
        foreach (var child in _builds.GetChildren()) child.QueueFree();
        // Lists builds that are not retired and have at least one piece needing a part.
        var buildable = Client.Catalog.BuiltIn
            .Where(b => !b.Retired && b.Pieces.Any(p => Client.Catalog.Piece(p.Piece).Needs.Any(n => n.IsPart)));
        foreach (var blueprint in buildable)
        {
            var line = BenchStyle.Label($"{blueprint.Name}: {BuildMenu.Needs(Client, blueprint)}", 12, BenchStyle.Faint);
            _builds.AddChild(line);
        }
    }
    /// <summary>A Readings row: the name on the panel's left edge, the value to its right.</summary>
    private Godot.Label Reading(string name)
    {
        var (row, label) = BenchStyle.Reading(name);
        _right.AddChild(row);
        return label;
    }
}
