using Brarato.Core.World;

namespace Brarato.Core.Items;

/// <summary>The rules of mending a tool made of parts: driving in a new
/// fastening to tighten a loose one, sharpening a point or edge on a
/// whetstone, and putting a head, a handle and a fastening together.</summary>
public static class Mending
{
    public const double Seconds = 2;

    /// <summary>A looseness under this counts as tight: under 1%.</summary>
    public const double TightUnder = 0.01;

    /// <summary>The refusal wordings a mend can end in.</summary>
    public const string AlreadyMending = "You're mending something already.";
    /// <summary>
    /// IsRefusal matches these by exact text. A new refusal wording must also be listed there, or
    /// it counts as a success.
    /// </summary>
    public const string RivetNeverLoose = "A rivet never works loose.";
    public const string RivetAtBench = "A rivet is hammered over at a tool bench.";
    public const string NeedsParts = "That needs a head, a handle and a fastening in your pack.";
    public const string WhetstoneFrom = "shape one from broken stone at a tool bench";
    public const string NeedsWhetstone = $"It needs a whetstone: {WhetstoneFrom}.";
    public const string AlreadySharp = "It's already sharp.";
    public const string NothingToSharpen = "It has no point or edge to sharpen.";
    public const string NoTool = "Have a tool or weapon made of parts in your pack to mend it.";

    /// <summary>The refusal while a part's shape hasn't been read yet; the
    /// player can try again shortly.</summary>
    public const string StillReading = "A moment: the parts' shapes are still being looked over. Try again shortly.";

    /// <summary>
    /// Returned even when rivets are carried, since a rivet is never offered as a fastening.
    /// </summary>
    public const string NothingToFasten = "You carry no wedge, peg or cord to fasten it with: make some at a tool bench.";
    public const string NotATool = "Those don't go together as a tool or weapon.";

    /// <summary>
    /// Kilogram tolerance, so an amount a hair under one unit's mass still counts as one whole
    /// unit.
    /// </summary>
    private const double Epsilon = 1e-6;

    /// <summary>Whether an outcome's notice is a refusal rather than a
    /// success.</summary>
    public static bool IsRefusal(string notice) => notice is AlreadyMending or RivetNeverLoose
        or RivetAtBench or NeedsParts or NeedsWhetstone or AlreadySharp or NothingToSharpen
        or NoTool or NothingToFasten or NotATool or "One thing at a time: try that again in a moment."
        || notice.StartsWith("A moment: ", StringComparison.Ordinal)
        || notice.StartsWith("That needs a ", StringComparison.Ordinal)
        // A fastening still tight, whatever its holder's word.
        || notice.StartsWith("Its ", StringComparison.Ordinal)
           && notice.EndsWith(" is still tight.", StringComparison.Ordinal);

    /// <summary>The note on a tool's points and edges; empty when there's
    /// nothing to say about them.</summary>
    public static string EdgeText(EdgeState edge) => edge switch
    {
        EdgeState.AsCast => "Its points and edges are as cast, rough: a whetstone brings them to what was drawn.",
        EdgeState.Blunted => "Its points and edges have blunted with use.",
        _ => "",
    };

    /// <summary>How much of one item a pack carries; zero when it carries
    /// none.</summary>
    public static double Carried(IEnumerable<(string Item, double Kg)> pack, string item)
        => pack.Where(e => e.Item == item).Sum(e => e.Kg);

    /// <summary>Whether the pack holds a whetstone.</summary>
    public static bool CarriesWhetstone(ItemRegistry items, IEnumerable<(string Item, double Kg)> pack)
        => pack.Any(e => e.Kg > 0 && items.Contains(e.Item) && items[e.Item].Shape == Whetstone);

    /// <summary>The shape of a whetstone.</summary>
    public const string Whetstone = "whetstone";

    /// <summary>Whether a part is a head: made to be seated on something.</summary>
    public static bool IsHead(ItemRegistry items, string item)
        => items.Contains(item) && items[item] is { Kind: ItemKind.Part, Shape: { } shape }
           && items.ShapeByKey(shape)?.Makes != null;

    /// <summary>Whether a part is a handle by its shape.</summary>
    public static bool IsHandle(ItemRegistry items, string item)
        => items.Contains(item) && items[item] is { Kind: ItemKind.Part, Shape: { } shape }
           && items.ShapeByKey(shape)?.Handle == true;

    /// <summary>Whether a fastening works loose with use: a rivet never
    /// does.</summary>
    public static bool Loosens(ItemRegistry items, string fastening)
        => items.FasteningOf(fastening) is ({ NeverLoose: false }, _);

    /// <summary>The word for what holds a tool together: cord, wood's own
    /// word for a wooden fastening (a wedge, a peg), the fastening kind's
    /// name otherwise, or "fastening" for one that isn't known.</summary>
    public static string Holder(ItemRegistry items, string fastening)
        => items.FasteningOf(fastening) is not (var type, _)
            ? "fastening"
            : type.IsCord
                ? "cord"
                : items[fastening].MadeOf is { } wood && items.Contains(wood) && items[wood].Material?.Class == "wood"
                    ? type.WoodName ?? type.Name : type.Name;

    /// <summary>A fastening's wording: its name in lower case, with the
    /// part after a last comma put first.</summary>
    public static string Words(ItemRegistry items, string fastening)
    {
        // An unknown key is worded as the key itself.
        var name = items.Contains(fastening) ? items[fastening].Name : fastening;
        // The part after the last ", " goes first and only the first letter is lowered: "Peg, ash"
        // reads "ash peg".
        var comma = name.LastIndexOf(", ", StringComparison.Ordinal);
        return comma < 0 ? Lower(name) : $"{name[(comma + 2)..]} {Lower(name[..comma])}";
    }

    /// <summary>How to make a fastening: cord is twisted from leafy twigs,
    /// the rest made, both at a tool bench.</summary>
    public static string HowToMake(ItemRegistry items, string fastening)
        => items.FasteningOf(fastening) is ({ IsCord: true }, _) ? "twist one from leafy twigs at a tool bench" :
            "make one at a tool bench";

    /// <summary>The menu's name for the fastening's own action.</summary>
    public static string FastenAction(ItemRegistry items, string fastening) => Holder(items, fastening) switch
    {
        "cord" => "Lash it again",
        "wedge" => "Drive in a new wedge",
        var holder => $"Put in a new {holder}",
    };

    /// <summary>The looseness a holder shows: a percentage, or its tight
    /// word. Invariant, so it reads the same in every locale.</summary>
    public static string LoosenessText(ItemRegistry items, string fastening, double looseness)
        => looseness < TightUnder
            ? $"Its {Holder(items, fastening)} is tight."
            : FormattableString.Invariant($"Its {Holder(items, fastening)} is {Math.Clamp(looseness, 0, 1) * 100:0}% loose.");

    /// <summary>The success toast for a fastening driven in, in its kind's
    /// own words.</summary>
    public static string FastenedText(ItemRegistry items, string fastening, string tool) => Holder(items, fastening) switch
    {
        "cord" => $"Lashed {tool} again with a new {Words(items, fastening)}; it's tight.",
        "wedge" => $"Drove a new {Words(items, fastening)} into {tool}; it's tight.",
        _ => $"Put a new {Words(items, fastening)} through {tool}; it's tight.",
    };

    /// <summary>The success toast for a head fitted to a handle.</summary>
    public static string PutTogetherText(ItemRegistry items, string head, string handle, string fastening)
    {
        // Any holder word not listed, "fastening" included, reads "Pinned". Every toast's opening
        // word must be in DoneStarts.
        var verb = Holder(items, fastening) switch { "cord" => "Lashed", "wedge" => "Wedged", "peg" => "Pegged", _ => "Pinned" };
        // The head and the handle must be registered, since they're indexed without a check.
        return $"{verb} the {Lower(Plain(items[head]))} onto the {Lower(Plain(items[handle]))} with a {Words(items, fastening)}.";
    }

    /// <summary>Why a fasten action can't go: no tool of parts carried; a
    /// rivet, which never works loose; the fastening still tight; no new
    /// fastening carried. Null when it can go.</summary>
    public static string? FastenRefusal(ItemRegistry items, IEnumerable<(string Item, double Kg)> pack, string tool, double looseness)
    {
        double Has(string item) => Carried(pack, item);
        // The tool must be carried and known before its fields are read, and a whole unit of it
        // must be in the pack.
        if (Has(tool) <= Epsilon || !items.Contains(tool) || items[tool] is not
            { Individual: true, BindingPart: { } fastening } t || Has(tool) < t.UnitKg - Epsilon
            || items.FasteningOf(fastening) is not (var type, _))
            return NoTool;
        // Rivets are refused before looseness is read, so a rivet never gets the still-tight
        // wording.
        if (type.NeverLoose) return RivetNeverLoose;
        // IsRefusal catches this wording by its start and end, whatever the holder's word.
        if (looseness < TightUnder)
            return $"Its {Holder(items, fastening)} is still tight.";
        // A whole unit of the fastening is needed. The "That needs a " wording is a refusal by its
        // prefix.
        return Has(fastening) >= items[fastening].UnitKg - Epsilon
            ? null
            : $"That needs a {Words(items, fastening)}: {HowToMake(items, fastening)}.";
    }

    /// <summary>Why a sharpen action can't go: nothing named tool
    /// carried; nothing on it to sharpen; no whetstone carried; already
    /// sharp. Null when it can go.</summary>
    public static string? SharpenRefusal(ItemRegistry items, IEnumerable<(string Item, double Kg)> pack, string tool, bool edged, bool sharp)
    {
        double Has(string item) => Carried(pack, item);
        // A tool with no head is refused as no tool at all, even if it has an edge.
        if (Has(tool) <= Epsilon || !items.Contains(tool) || !items[tool].Individual || items[tool].HeadPart == null || Has(tool) < items[tool].UnitKg - Epsilon)
            return NoTool;
        // The order fixes the message: an edgeless tool hears that, even without a whetstone.
        if (!edged) return NothingToSharpen;
        if (!CarriesWhetstone(items, pack)) return NeedsWhetstone;
        return sharp ? AlreadySharp : null;
    }

    /// <summary>Why a put-together action can't go: the head, the handle
    /// or the fastening not carried; a rivet, which only goes in at a
    /// bench; not a head and a handle that make a known tool; a part's
    /// shape not read yet; the parts not fitting. Null when it can go.</summary>
    public static string? PutTogetherRefusal(ItemRegistry items, IEnumerable<(string Item, double Kg)> pack,
        string toolKey, Func<string, PartFit?> fitOf)
    {
        // Read the pack once, since it's walked once per part.
        var carried = pack as IReadOnlyCollection<(string Item, double Kg)> ?? [.. pack];
        // The key names head, handle and fastening, in that order.
        var parts = ItemRegistry.TypeKey(toolKey).Split('+');
        // Each part must be known and carried as a whole unit.
        if (parts.Length != 3 || parts.Any(place => Carried(carried, place) <= Epsilon || !items.Contains(place)
                                                    || Carried(carried, place) < items[place].UnitKg - Epsilon)
            || items.FasteningOf(parts[2]) is not (var type, _))
            return NeedsParts;
        // A rivet is refused before any shape is read.
        if (type.NeverLoose) return RivetAtBench;
        // The three together must also name a registered tool.
        return IsHead(items, parts[0]) && IsHandle(items, parts[1]) && items.Contains(ItemRegistry.TypeKey(toolKey))
            ? Fit(items, parts[0], parts[1], parts[2], fitOf) is { } v
                ? v.Fits ? null : v.Why
                : StillReading // a part's shape not read yet
            : NotATool;
    }

    /// <summary>Whether putting a head, a handle and a fastening together
    /// fits — <c>fitOf</c> reads a part's fit, null while it's unread.
    /// Null when the fastening isn't known or a part is unread.</summary>
    public static FitVerdict? Fit(ItemRegistry items, string head, string handle, string fastening, Func<string, PartFit?> fitOf)
    {
        // An unread head stops here without the handle being read.
        if (items.FasteningOf(fastening) is not (var type, var size) || fitOf(head) is not { } part || fitOf(handle) is not { } grip)
            return null;
        // The head's unit mass goes into the check.
        return Fitting.Check(type, size, part, grip, items[head].UnitKg);
    }

    /// <summary>The fastening to tell a player toward: the first carried
    /// fastening, in preferred order, that makes the tool; otherwise no
    /// fastening and the reason — a part's shape not read yet, or the
    /// refusal of the last cord carried, else of the first fastening.</summary>
    public static (string? FasteningKey, string? Reason) BestFastening(ItemRegistry items,
        IEnumerable<(string Item, double Kg)> pack, string head, string handle,
        Func<string, PartFit?> fitOf)
    {
        // Read the pack once, since it's walked for every candidate.
        var carried = pack as IReadOnlyCollection<(string Item, double Kg)> ?? [.. pack];
        // Carried fastenings that can work loose (never a rivet): eye
        // joints first, then sockets, then the rest, each in size order.
        var fastenings = carried.Select(e => e.Item).Distinct(StringComparer.Ordinal)
            .Where(item => items.Contains(item) && items[item].Kind == ItemKind.Fastening
                                                && Carried(carried, item) >= items[item].UnitKg - Epsilon)
            .Select(item => (item, fastening: items.FasteningOf(item)))
            .Where(f => f.fastening is ({ NeverLoose: false }, _))
            .OrderBy(f => f.fastening!.Value.Item1.Joint switch
            {
                ToolJoint.Eye => 0,
                ToolJoint.Socket => 1,
                _ => 2,
            })
            .ThenBy(f => f.fastening!.Value.Item1.Sizes.ToList().IndexOf(f.fastening.Value.Item2))
            .ThenBy(f => f.item, StringComparer.Ordinal)
            .ToList();
        // No fastening that can work loose is carried.
        if (fastenings.Count == 0) return (null, NothingToFasten);
        // The verdicts keep the preferred order, so the first that fits wins.
        var verdicts = fastenings.Select(f => (f.item, verdict: Fit(items, head, handle, f.item, fitOf))).ToList();
        // A fit returns an empty reason. Any unread part outweighs every refusal. With no cord
        // carried, the tuple default has a null item and the first verdict's reason is used.
        return verdicts.FirstOrDefault(v => v.verdict is { Fits: true }).item is { } fits
            ? (fits, "")
            : verdicts.Any(v => v.verdict == null)
                ? (null, StillReading)
                : verdicts.LastOrDefault(v => items.FasteningOf(v.item) is ({ IsCord: true }, _)) is { item: not null } cord
                    ? (null, cord.verdict!.Why)
                    : (null, verdicts[0].verdict!.Why);
    }

    /// <summary>What a mend uses from the pack: for fastening, one of the
    /// tool's fastening; for putting together, one of each of the head,
    /// the handle and the fastening. Empty when the key names neither.</summary>
    public static IReadOnlyList<(string Item, double Kg)> Uses(ItemRegistry items, MendKind kind, string key)
    {
        switch (kind)
        {
            // The key is the tool, and the mend uses one unit of the fastening it takes.
            case MendKind.Fasten when items.Contains(key) && items[key].BindingPart is { } binding: // the fastening it takes
                return [(binding, items[binding].UnitKg)];
            // The key is head+handle+fastening, and all three must be registered.
            case MendKind.PutTogether when ItemRegistry.TypeKey(key).Split('+') is { Length: 3 } parts // one of each part
                                           && parts.All(items.Contains):
                return
                [
                    .. parts.Select(place => (place, items[place].UnitKg)),
                ];
            default: // an unknown tool or parts
                return [];
        }
    }

    /// <summary>An item's name without its cast finish's words.</summary>
    private static string Plain(ItemType item)
    {
        var finish = item.Finish;
        // The words are cut only when the name ends with them exactly.
        return finish != null && item.Name.EndsWith(finish.Words, StringComparison.Ordinal)
            ? item.Name[..^finish.Words.Length]
            : item.Name;
    }

    /// <summary>
    /// Empty text comes back unchanged. Only the first character is lowered.
    /// </summary>
    private static string Lower(string text) => text.Length == 0 ? text
        : char.ToLowerInvariant(text[0]) + text[1..];

    /// <summary>The starts of the success toasts a mend ends in.</summary>
    public static IReadOnlyList<string> DoneStarts { get; } =
    [
        "Lashed ", "Drove ", "Put a new ", "Sharpened ", "Wedged ", "Pegged ", "Pinned ",
    ];
}
