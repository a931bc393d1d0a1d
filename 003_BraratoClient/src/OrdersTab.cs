using System;
using System.Collections.Generic;
using System.Linq;
using Vector3 = System.Numerics.Vector3;
using OrderLine = Brarato.Core.Stations.OrderLine;
using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The bench's orders tab: what your unfinished builds still need that your
/// shelf, your pack and your queue don't already cover, beside a QueueView
/// of what's already coming.
/// </summary>
public sealed class OrdersTab
{
    /// <summary>How long a change only in amounts waits before it is shown.</summary>
    private const ulong EveryMs = 1000;

    /// <summary>What this tab lives on.</summary>
    private readonly ToolBenchArea _bench;

    /// <summary>The centre half: the heading and a column of row cards.</summary>
    private readonly VBoxContainer _centre = BenchStyle.Column(10);

    /// <summary>The header's one action: queue what every unfinished build here wants at once.</summary>
    private readonly Button _all;
    private readonly Label _summary = BenchStyle.Label("", 12, BenchStyle.Muted, fill: true);
    private readonly VBoxContainer _cards = BenchStyle.Column(9);

    /// <summary>The right half: the QueueView of what's already coming.</summary>
    private readonly VBoxContainer _right = BenchStyle.Column(9);
    private readonly QueueView _queue;
    /// <summary>
    /// Built on the first read of Right and reused after that.
    /// </summary>
    private ScrollContainer? _rightScroll;

    /// <summary>The piece types of each blueprint, by key, so the catalog is read once per blueprint.</summary>
    private readonly Dictionary<string, IReadOnlyList<PieceType>> _types = new(StringComparer.Ordinal);

    /// <summary>The builds and the amounts last shown: a change in the builds is shown at once; a change only in amounts waits its second out.</summary>
    private string _buildsShown = "";
    private string _amountsShown = "";
    private ulong _shownAt;

    /// <summary>A tab on the given workbench.</summary>
    public OrdersTab(ToolBenchArea bench)
    {
        _bench = bench;

        var head = BenchStyle.Row(10);
        _all = BenchStyle.Button("Queue every build's parts", () => _bench.Screen.Act(StationCommand.OrderUnfinished),
            primary: true, size: 13);
        _all.TooltipText = "Queues on your shelf everything the bench makes that your unfinished builds still need. Pressed again, it queues nothing twice.";
        head.AddChild(_all);
        _centre.AddChild(head);
        _centre.AddChild(_summary);
        _centre.AddChild(BenchStyle.Scroll(_cards));
        _centre.AddChild(BenchStyle.Label("Orders count what's on your shelf, in your pack and " +
            "queued. Take the parts out under Store to fill your builds.",
            12, BenchStyle.Faint, fill: true));

        _queue = new QueueView(bench);
        _right.AddChild(BenchStyle.Heading("Your queue"));
        _right.AddChild(_queue.Root);
    }

    /// <summary>The centre half the screen scrolls.</summary>
    public Control Centre => _centre;

    /// <summary>The right half the screen scrolls.</summary>
    public Control Right => _rightScroll ??= BenchStyle.Scroll(_right);

    /// <summary>The game this bench is of.</summary>
    private GameClient Client => _bench.Client;

    /// <summary>Reshow from the latest state; <paramref name="outlinesCame"/> is passed on to the queue view.</summary>
    public void Update(StationStateMessage state, bool outlinesCame)
    {
        _queue.Update(state, outlinesCame);
        // The queue view updates even while the centre is hidden. The centre is skipped then, and
        // its last-shown keys stay as they were until it is visible again.
        if (!_centre.IsVisibleInTree()) return;

        var mine = Mine().ToList();
        string builds = string.Join("|", mine.Select(s => FormattableString.Invariant($"{s.Id}:{s.Blueprint}:{s.Waiting}")));
        // The amounts key covers piece fills, shelf and pack masses to the gram, and queued jobs
        // of every kind. A change under 0.0005 kg leaves the key unchanged.
        string amounts = string.Join("|", mine.Select(s => string.Join(",", s.Filled.Select(p => string.Join(",", p)))))
            + string.Join("|", state.Contents.Where(c => c.Place == StationPlace.Shelf)
                .Select(c => FormattableString.Invariant($"{c.Item}:{c.Kg:0.000}")))
            + string.Join("|", Client.Inventory.Select(c => FormattableString.Invariant($"{c.Item}:{c.Kg:0.000}")))
            + string.Join("|", state.Queue.Select(j => FormattableString.Invariant($"{j.Kind}{j.Item}{j.Count}")));
        ulong nowTicks = Time.GetTicksMsec();
        // A changed build list redraws at once. Changed amounts redraw only after EveryMs has
        // passed since the last draw: shown at 5,000 ms, a change at 5,400 waits for an Update at
        // 6,000 or later.
        if (builds == _buildsShown && (amounts == _amountsShown || nowTicks < _shownAt + EveryMs)) return;
        (_buildsShown, _amountsShown, _shownAt) = (builds, amounts, nowTicks);
        Show(state, mine);
    }

    /// <summary>Ticks the queue view.</summary>
    public void Tick(double delta) => _queue.Tick(delta);

    /// <summary>Your unfinished builds, closest to your feet first.</summary>
    private IEnumerable<BuildSiteMessage> Mine()
    {
        Vector3 feet = Client.LocalBody.Position;
        // Sites with an unknown blueprint are dropped here, and Build relies on that when it
        // asserts FindBlueprint is not null. Owner names match case-insensitively, and equal
        // distances fall back to Id so the order stays stable.
        return Client.BuildSites.Values
            .Where(s => !s.Removed && string.Equals(s.Owner, Client.Name, StringComparison.OrdinalIgnoreCase)
                && Client.FindBlueprint(s.Blueprint) is not null)
            .OrderBy(s => Metres(s.Origin, feet))
            .ThenBy(s => s.Id);
    }

    /// <summary>Paints the cards and the header action from one snapshot.</summary>
    private void Show(StationStateMessage state, IReadOnlyList<BuildSiteMessage> sites)
    {
        // QueueFree removes the old cards at the end of the frame, so until then they stay beside
        // the new ones.
        foreach (Node child in _cards.GetChildren(false)) child.QueueFree();

        ItemRegistry items = Client.Items;
        var shelf = state.Contents.Where(c => c.Place == StationPlace.Shelf).Select(c => (c.Item, (double)c.Kg)).ToList();
        var carried = Client.Inventory.Select(c => (c.Item, (double)c.Kg)).ToList();
        // Only Make and Plan jobs count as covering a need.
        var queued = state.Queue.Where(j => j.Kind is BenchJobKind.Make or BenchJobKind.Plan).Select(j => (j.Item, j.Count)).ToList();
        var builds = sites.Select(s => (Site: s, Order: Build(s))).ToList();

        _all.Disabled = builds.Count == 0;
        if (builds.Count == 0)
        {
            _summary.Text = "";
            _cards.AddChild(BenchStyle.Label("You have no unfinished builds. Mark one out from the catalog (" + Controls.KeyName("build") + "), then order its parts here.",
                13, BenchStyle.Faint, fill: true));
            return;
        }

        // The summary weighs all builds together against one shelf, pack and queue, so stock is
        // counted once. Each card below is weighed alone against the whole stock, so two cards may
        // both count the same shelf items.
        var asked = BenchOrders.For(items, builds.Select(b => b.Order), shelf, carried, queued)
            .Where(l => l.ToQueue > 0).Select(l => CatalogNeeds.Describe(l.Need, l.ToQueue, items)).ToList();
        _summary.Text = asked.Count == 0
            ? "Nothing more to queue: what your builds need is on your shelf, in your pack or queued."
            : "Still to queue for them all: " + Listed(asked) + ".";

        Vector3 feet = Client.LocalBody.Position;
        foreach (var (site, order) in builds)
        {
            IReadOnlyList<OrderLine> lines = BenchOrders.For(items, [order], shelf, carried, queued);
            var card = BenchStyle.Column(5);

            var head = BenchStyle.Row(8);
            var name = BenchStyle.Label(order.Name, 13, BenchStyle.Bright);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            name.ClipText = true;
            name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            head.AddChild(name);
            double metres = Metres(site.Origin, feet);
            // Anything under 3 m reads "here".
            head.AddChild(BenchStyle.Label(metres < 3 ? "here" : FormattableString.Invariant($"{metres:0} m away"),
                12, BenchStyle.Muted, italic: true));
            card.AddChild(head);

            if (site.Waiting)
                card.AddChild(BenchStyle.Label("Waiting for what it stands on.", 12, BenchStyle.Gold));
            if (lines.Count == 0)
                card.AddChild(BenchStyle.Label("Everything it needs is in it.", 12, BenchStyle.Faint, fill: true));
            foreach (OrderLine line in lines)
                card.AddChild(Line(line));

            int id = site.Id;
            // Each button sends its own site's id as its value.
            var one = BenchStyle.Button("Queue its parts", () => _bench.Screen.Act(StationCommand.OrderUnfinished, value: id),
                size: 13);
            // All is true when there are no lines, so a build with nothing left also gets a
            // disabled button.
            one.Disabled = lines.All(l => l.ToQueue == 0);
            one.TooltipText = one.Disabled ? "Nothing more to queue for it." : "Queues on your shelf what the bench makes that it still needs.";
            one.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            card.AddChild(one);

            var cardPanel = BenchStyle.CardPanel(card);
            cardPanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            _cards.AddChild(cardPanel);
        }
    }

    /// <summary>One thing a build needs and how it stands: on your shelf, carried, queued and still to queue.</summary>
    private static Control Line(OrderLine line)
    {
        // Counted needs show as whole numbers with grouping, such as 1,250; other needs go through
        // MassText.
        string Amount(int n) => line.Need.IsCounted
            ? FormattableString.Invariant($"{n:#,0}")
            : MassText.Of(n);
        var box = BenchStyle.Column(1);
        // Only lines made here can get a tick; other lines are drawn faint whatever they still
        // lack.
        bool done = line.MadeHere && line.Short == 0;
        box.AddChild(BenchStyle.Label(
            (done ? "✓ " : "") + line.Words, 12,
            !line.MadeHere ? BenchStyle.Faint : done ? BenchStyle.Muted : BenchStyle.Text, fill: true));
        var how = new List<string>();
        if (line.Stored > 0) how.Add(Amount(line.Stored) + " on your shelf");
        if (line.Carried > 0) how.Add(Amount(line.Carried) + " carried");
        if (line.Queued > 0) how.Add(Amount(line.Queued) + " queued");
        if (line.ToQueue > 0) how.Add(Amount(line.ToQueue) + " to queue");
        if (how.Count > 0)
            box.AddChild(BenchStyle.Label(string.Join(" · ", how), 11, BenchStyle.Faint, fill: true));
        return box;
    }

    /// <summary>A build as BenchOrders reads it: its name, its piece types (found once per blueprint) and what each piece holds so far.</summary>
    private OrderBuild Build(BuildSiteMessage site)
    {
        Blueprint blueprint = Client.FindBlueprint(site.Blueprint)!;
        // A cached list is fetched again when its length no longer matches the blueprint's piece
        // count.
        if (!_types.TryGetValue(blueprint.Key, out IReadOnlyList<PieceType>? types) || types.Count != blueprint.Pieces.Count)
        {
            types = Client.Catalog.TypesOf(blueprint, Client.Items);
            _types[blueprint.Key] = types;
        }
        // Each piece's fills become their own list of doubles, one list per piece, in the site's
        // order.
        return new OrderBuild(blueprint.Name, types, [.. site.Filled.Select(p => (IReadOnlyList<double>)[.. p.Select(f => (double)f)])]);
    }

    /// <summary>Metres on the ground between a build's corner and a point.</summary>
    private static double Metres(BlockPos origin, Vector3 from)
    {
        // Blocks are half a metre, distance runs from the corner block's centre, and height is
        // ignored. Origin (0, 0) with feet at (3.25, 4.25) gives x = −3 and z = −4, so 5 m.
        const float metresPerBlock = 0.5f;
        float x = (origin.X + 0.5f) * metresPerBlock - from.X;
        float z = (origin.Z + 0.5f) * metresPerBlock - from.Z;
        return Math.Sqrt(x * x + z * z);
    }

    /// <summary>Joins names the sentence's way: "a, b and c".</summary>
    private static string Listed(IReadOnlyList<string> things) => things.Count switch
    {
        1 => things[0],
        _ => string.Join(", ", things.Take(things.Count - 1)) + " and " + things[^1],
    };
}
