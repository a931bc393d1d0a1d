using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// What a blueprint calls on the player's pack, kept apart from <see cref="CatalogParts"/>: it speaks
/// <i>items</i>, while a piece is geometry.  A need is asked either as a count or as a mass, which is
/// why <see cref="PieceNeed.Kg"/> exists at all.
/// </summary>
public static class CatalogNeeds
{
    extension((string Part, int Units) parts)
    {
        private int Count => parts.Units;
    }

    /// <summary>The item a fastening other than a rivet stands for when no carried sample is to hand.</summary>
    public const string Peg = "pin_10mm_wood";

    /// <summary>"a rivet".</summary>
    public const string Rivet = "rivet_6mm_hald";

    /// <summary>
    /// Everything an individual needs in order to build it, in placement order: the piece types it
    /// uses by index.  An entry made of a piece (<see cref="BlueprintPiece.IsPieceEntry"/>) gets a type
    /// read off the piece itself, with the hinges its leaf plans; any other entry names a catalogue
    /// piece, and an unknown name throws.
    /// </summary>
    public static IReadOnlyList<PieceType> Types(BlueprintCatalog catalog, Blueprint blueprint, ItemRegistry items)
    {
        // Hinges per fitting, reading what each one plans rather than guessing a side's height.
        var hinges = blueprint.HasPieceEntries ? HingesOf(catalog, blueprint) : new Dictionary<int, int>();
        var types  = new List<PieceType>();

        // Entries are projected in index order, so position i here is the index that HingesOf
        // keyed its counts by. A piece entry missing from that dictionary, such as a fitting
        // without both Hinge and Home, gets one hinge.
        types.AddRange(blueprint.Pieces.Select((entry, i) => entry.IsPieceEntry
            ? TypeOf(entry, items, hinges.GetValueOrDefault(i, 1))
            : catalog.Piece(entry.Piece) ?? throw new InvalidOperationException(
                $"The blueprint '{blueprint.Key}' uses an unknown piece '{entry.Piece}'.")));
        return types.AsReadOnly();
    }

    /// <summary>
    /// The needs of laying one <see cref="BlueprintPiece"/> down on its own.  Parts and fasteners are
    /// read off the piece; the fitting is its <see cref="Fit"/> mask, each a pouch of one.
    /// </summary>
    public static PieceType TypeOf(BlueprintPiece entry, ItemRegistry items, int hinges = 1)
    {
        // A missing part becomes the empty string, which Plain returns unchanged.
        var part = entry.Part ?? "";
        var piece = entry.AsPiece(CatalogParts.Plain(part));
        var kind = PieceSlots.KindOf(piece.Slot);
        var needs = new List<PieceNeed>();
        // The material at the piece's placement width.
        var lengths = PieceParts.PartsOf(piece);

        // A piece with no lengths asks no material, only its fastenings and fitting.
        if (lengths.Count > 0) {
            // A piece's material says what it is as well as how much: sheet on a panel, beam on a
            // column.  A part with no shape is met by exactly that part.
            var shapes = CatalogParts.ShapeOf(part);

            // Segments is set only for corner, edge and vertex pieces, and Panel only for panels
            // and slopes. Other kinds get 0 and false, which still take part in AddUp's grouping.
            needs.Add(shapes is var (shape, material)
                ? new PieceNeed {
                    Part = shape, Material = material, Count = lengths.Count,
                    Panel = kind is SlotKind.Panel or SlotKind.Slope,
                    Segments = kind is SlotKind.Corner or SlotKind.Edge or SlotKind.Vertex ? piece.Length : 0
                }
                : new PieceNeed { AnyOf = [part], Count = lengths.Count });
        }
        var (fastening, amount) = PieceParts.Fastenings(items, piece);

        // A zero fastening amount adds no line, rather than a need of nothing.
        if (amount > 0) {
            needs.Add(new PieceNeed { Fastening = fastening, Count = amount });
        }
        // The fitting is only asked for when the piece is planned with it in place.
        if ((piece.Fit & PieceFit.Home) != 0) {
            needs.AddRange(FittingNeeds(piece.Fit, hinges));
        }

        // A lamp bracket asks for the fuel its light holds, if there is an item for it.
        if (kind == SlotKind.Fitting && Lamps.ItemOf(PieceLight.Holds(piece.Light)) is { } fuel) {
            needs.Add(new PieceNeed { AnyOf = [fuel], Count = 1 });
        }
        // The name says what the piece *is*, and gives a hung leaf what it hangs on.
        var name = kind == SlotKind.Fitting
            ? "lamp bracket"
            : PieceParts.WordFor(items, piece);
        // If both flags are set, runners win the name.
        var hung = (piece.Fit & PieceFit.Runner) != 0 ? "runners" : "hinges";

        return new PieceType {
            Key   = entry.Piece,
            Name  = Leaves.IsHung(piece) && (piece.Fit & PieceFit.Home) != 0 ? $"{name} on its {hung}" : name,
            Kind  = PieceKind.Piece,
            Needs = needs
        };
    }

    /// <summary>
    /// What all of it comes to, grouped for display: one line per part and material and fastening.
    /// </summary>
    public static IReadOnlyList<(PieceNeed Need, double Amount)> Totals(BlueprintCatalog catalog, Blueprint blueprint,
        ItemRegistry items) =>
        AddUp(Types(catalog, blueprint, items).SelectMany(type => type.Needs).Select(need => (need, need.Amount)));

    /// <summary>
    /// Sums amounts that ask for the same thing, kept in order so the screen does not reshuffle.
    /// Needs are the same when they ask for the same part, class, material, fastening, segments,
    /// panel, kind of amount and list of allowed items.
    /// </summary>
    public static IReadOnlyList<(PieceNeed Need, double Amount)> AddUp(IEnumerable<(PieceNeed Need, double Amount)> needs)
    {
        var added = new List<(PieceNeed Need, double Amount)>();

        foreach (var (need, amount) in needs) {
            // This is a linear search, so the first-seen order of needs is kept and the list shown
            // does not reshuffle.
            var i = added.FindIndex(t => Same(t.Need, need));

            if (i < 0) {
                added.Add((need, amount));
            } else {
                // Only the amount grows; the need record kept is the first one seen, with that
                // one's Count or Kg. Describe therefore rewrites the need from the summed amount.
                added[i] = (added[i].Need, added[i].Amount + amount);
            }
        }
        return added;
    }

    /// <summary>"160 pegs", "12.8 kg of oil".  A counted need is rounded to a whole count; a weighed
    /// need keeps its fraction.</summary>
    public static string Describe(PieceNeed need, double amount, ItemRegistry items) =>
        (need.IsCounted
            ? need with { Count = (int)Math.Round(amount) }
            : need with { Kg = amount }).Describe(items);

    // --- What the pack can contribute, in the same terms the bill is made of ---

    /// <summary>
    /// Whether the carried items meet everything a blueprint needs.
    /// </summary>
    public static bool CanBuild(BlueprintCatalog catalog, Blueprint blueprint,
        IEnumerable<(string Item, double Amount)> carried,
        ItemRegistry items) => Short(Totals(catalog, blueprint, items), carried, items).Count == 0;

    /// <summary>What of one need the carried items can meet — counted needs by what each item covers
    /// (see <see cref="PieceNeed.Covers"/>), counted whole since a half peg builds nothing; weighed
    /// needs by the carried amount.</summary>
    public static double Carried(PieceNeed need, IEnumerable<(string Item, double Amount)> carried,
        ItemRegistry items) => carried
        .Where(c => c.Amount > 0 && items.Contains(c.Item) && need.Accepts(items[c.Item], items))
        .Sum(c => need.IsCounted ? Math.Floor(need.Covers(items[c.Item], c.Amount) + 1e-6)
                                 : c.Amount);

    /// <summary>
    /// Every demand the carried items cannot meet, down to its last count or kilogram (never
    /// negative).  Measured against <i>everything</i> carried, each item spent as it is used so two
    /// needs do not count the same item twice.
    /// </summary>
    public static List<(PieceNeed Need, double Amount)> Short(
        IReadOnlyList<(PieceNeed Need, double Amount)> totals,
        IEnumerable<(string Item, double Amount)> carried,
        ItemRegistry items)
    {
        // Only known items with a positive amount enter the pool, so the items[...] lookups below
        // always find a registered item. The pool is a copy, so the caller's sequence is never
        // changed.
        var pool    = new List<(string Item, double Amount)>(carried.Where(c => c.Amount > 0 && items.Contains(c.Item)));
        var unmet   = new List<(PieceNeed Need, double Amount)>();

        foreach (var (need, want) in totals) {
            var left = want;

            // Spend every item in turn rather than failing at the first: two containers carried
            // are together as good as one.  A counted need is met only in whole counts.
            for (var i = 0; i < pool.Count && left > 1e-6; i++) {
                if (need.Accepts(items[pool[i].Item], items)) {
                    var whole  = need.Covers(items[pool[i].Item], pool[i].Amount);
                    // For example, a counted need with 5 left and an item covering 3.5 meets 3,
                    // since Floor(3.5) = 3, which leaves 2 for the next item.
                    var meets  = Math.Min(need.IsCounted ? Math.Floor(whole + 1e-6) : whole, left);

                    // The item's amount is reduced by what meeting this need used of it, via KgOf.
                    // A later need in totals only sees what is left.
                    pool[i] = (pool[i].Item, pool[i].Amount - need.KgOf(items[pool[i].Item], meets));
                    left   -= meets;
                }
            }
            // Whatever is still above the slack is reported as short, so a reported amount is
            // always positive.
            if (left > 1e-6) {
                unmet.Add((need, left));
            }
        }
        return unmet;
    }

    /// <summary>What the blueprint costs in kilograms — a counted need measures by what one of its
    /// representative item weighs.</summary>
    public static double MassKg(BlueprintCatalog catalog, Blueprint blueprint, ItemRegistry items) =>
        Totals(catalog, blueprint, items)
            .Sum(t => t.Need.IsCounted ? t.Amount * (Representative(t.Need, items)?.UnitKg ?? 0.0) : t.Amount);

    /// <summary>The item standing for a need when there is no carried sample to go by: its named
    /// fastening or part, else the first registered item that fits.</summary>
    public static ItemType? Representative(PieceNeed need, ItemRegistry items)
    {
        // Checks run in this order: a rivet fastening, then any other fastening, which stands as a
        // peg, then a part with a material, then the first allowed item.
        var named =
            need.Fastening is "rivet" ? Rivet :
            need.Fastening is not null ? Peg :
            need.Part is { } part && need.Material is { } material ? ItemRegistry.PartKey(part, material) :
            need.AnyOf?.Count > 0 ? need.AnyOf[0] : null;

        // The named key is used only if it is registered and the need accepts it. Otherwise the
        // first acceptable registered item is used, or null, which MassKg weighs as 0 kg.
        if (named is { } key && items.Contains(key) && need.Accepts(items[key], items)) {
            return items[key];
        }
        return items.All.FirstOrDefault(i => need.Accepts(i, items));
    }

    /// <summary>What a piece's fitting is made of — one need per kind, each asked as a count of one.
    /// Hinges are the exception: how many is given by <see cref="HingesOf"/>.</summary>
    private static IEnumerable<PieceNeed> FittingNeeds(PieceFit fit, int hinges)
    {
        // Each flag is tested on its own, so a fit with several flags yields one need per flag.
        if ((fit & PieceFit.Hinge) != 0) {
            yield return new PieceNeed { AnyOf = ["hinge"], Count = hinges };
        }
        if ((fit & PieceFit.Runner) != 0) {
            yield return new PieceNeed { AnyOf = ["runner"], Count = 1 };
        }
        if ((fit & PieceFit.Latch) != 0) {
            yield return new PieceNeed { AnyOf = ["latch"], Count = 1 };
        }
        if ((fit & PieceFit.Lock) != 0) {
            yield return new PieceNeed { AnyOf = ["lock"], Count = 1 };
        }
    }

    /// <summary>What the hinged fittings in a blueprint need, keyed by piece index: lay the layout
    /// down once on flat ground and read what each panel <i>plans</i> off its own leaf.  A panel no
    /// leaf serves keeps one hinge.</summary>
    private static Dictionary<int, int> HingesOf(BlueprintCatalog catalog, Blueprint blueprint)
    {
        var counts  = new Dictionary<int, int>();
        // Hinge and Home must both be set. A hinge not planned in place asks no fitting in TypeOf,
        // so it needs no count here.
        var hinged  = blueprint.Pieces.Select((entry, i) => (entry, i))
            .Where(e => e.entry.IsPieceEntry && (e.entry.Fit & (PieceFit.Hinge | PieceFit.Home)) == (PieceFit.Hinge | PieceFit.Home))
            .ToList();

        if (hinged.Count > 0) {
            // The layout is laid once for all hinged entries. The ground's surface is the lowest
            // piece Y, so that row and everything above it start empty and rock lies just below.
            var laid = LaidOut(catalog, blueprint, new FlatGround(catalog.Blocks, blueprint.Pieces.Min(p => p.Y)));

            foreach (var (entry, i) in hinged) {
                // A hinged entry must carry a Slot. Where no leaf is found at it, one hinge is
                // kept.
                counts[i] = Leaves.Of(laid, new BlockPos(entry.X, entry.Y, entry.Z), entry.Slot!.Value)?.Hinges ?? 1;
            }
        }
        return counts;
    }

    /// <summary>Like <see cref="BlueprintCatalog.Laid(Blueprint,IBlockReader,BlockPos,int,IReadOnlyDictionary{Vector3I,BlockPos},Func{int,string}?,Func{PieceType,ushort?}?)"/>,
    /// but the blocks a blueprint lays are <i>in place</i> for the piece layout to look at, and a
    /// piece is only added where nothing already in the cell is in its way.</summary>
    public static PieceOverlay LaidOut(BlueprintCatalog catalog, Blueprint blueprint, IBlockReader world,
        BlockPos origin = default, int turns = 0,
        Func<int, string>? partOf = null,
        StationLooks? stations = null)
    {
        var spaces = blueprint.Spaces(origin, turns);
        var placed = new Dictionary<BlockPos, ushort>();

        // The first pass lays only catalogue blocks, so every piece in the second pass sees all of
        // them, whatever their order in the plan.
        for (var i = 0; i < blueprint.Pieces.Count; i++) {
            // The plan's own blocks go down first, so the pieces are laid against them.
            if (!blueprint.Pieces[i].IsPieceEntry && catalog.Piece(blueprint.Pieces[i].Piece) is { } type
                && BlockOf(type, world.Blocks, stations) is { } block) {
                placed[spaces[i]] = block;
            }
        }
        // The world is wrapped only when some block was placed.
        var laid = placed.Count > 0 ? new LaidWorld(world, placed) : world;
        var pieces = new PieceOverlay(laid);

        for (var i = 0; i < blueprint.Pieces.Count; i++) {
            var entry = blueprint.Pieces[i];

            // An earlier piece in the same cell takes precedence: a later one in its way is
            // dropped, so plan order decides which survives.
            if (entry.IsPieceEntry && pieces.PiecesAt(spaces[i])?.InTheWayOf(entry.Slot!.Value) is null) {
                // The caller may give a part per index; otherwise the entry's own part is reduced
                // to its plain key.
                pieces.Add(spaces[i], entry.AsPiece((partOf?.Invoke(i)) ?? CatalogParts.Plain(entry.Part ?? ""), turns));
            }
        }
        return pieces;
    }

    /// <summary>The block standing behind a planned piece of a given type: the named block itself, or
    /// for a station the look the caller gives it, else the world's dry stone.</summary>
    internal static ushort? BlockOf(PieceType type, BlockRegistry blocks, StationLooks? stations) => type.Kind switch {
        PieceKind.Block   => type.Block is { } key && blocks.Contains(key) ? blocks.ByKey(key).Id : null,
        PieceKind.Station => stations?.Invoke(type) ?? (blocks.Contains("dry_stone") ? blocks.ByKey("dry_stone").Id : null),
        _                 => null
    };

    /// <summary>
    /// Count and Kg are left out on purpose, so two needs differing only in how much they ask merge
    /// into one line.
    /// </summary>
    private static bool Same(PieceNeed a, PieceNeed b) =>
        a.Part == b.Part && a.Class == b.Class && a.Material == b.Material && a.Fastening == b.Fastening
        && a.Segments == b.Segments && a.Panel == b.Panel && a.IsCounted == b.IsCounted
        && (a.AnyOf ?? Array.Empty<string>()).SequenceEqual(b.AnyOf ?? Array.Empty<string>());
}

/// <summary>
/// Part keys for a blueprint's pieces: a part is the shape of the material and what it's made of,
/// written "shape:material".
/// </summary>
public static class CatalogParts
{
    public const string PieceType = "lighter_piece";

    /// <summary>The part itself: a shape ":" and a material.</summary>
    public static string Shaped(string shape, string material) => shape + ":" + material;
    public static (string Shape, string Material)? ShapeOf(string part)
    {
        // The split is at the first colon. For example, "board:wood" gives ("board", "wood") and
        // "a:b:c" gives ("a", "b:c"). A colon at either end gives null.
        var colon = part.IndexOf(':', StringComparison.Ordinal);

        return colon > 0 && colon < part.Length - 1
            ? (part[..colon], part[(colon + 1)..])
            : null;
    }
    /// <summary>The plain item key for a part, with a shaped part reduced to it; any other part is
    /// returned as it is.</summary>
    public static string Plain(string part) => ShapeOf(part) is var (shape, material)
        ? Brarato.Core.Items.ItemRegistry.PartKey(shape, material) : part;

    /// <summary>A panel's part: board if the material is one board comes in, else sheet.</summary>
    public static string Panel(string material) => Shaped(Woods.Contains(material) ? "board" : "sheet", material);
    public static string Beam(string material) => Shaped("beam", material);
    public static string Rod(string material) => Shaped("rod", material);

    /// <summary>Materials that come as boards.</summary>
    public static readonly IReadOnlyList<string> Woods = ["wood", "banded_wood"];
}
