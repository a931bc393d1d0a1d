using System.Linq;
using Brarato.Core.Chemistry;

namespace Brarato.Core.Items;

/// <summary>
/// One kind of thing — the head for a kind of axe, water, iron, green pigment,
/// an iron bar, wool. Not one physical example: <c>metal.iron</c> is the idea
/// of iron, not a lump of it. Numbers the recipe reads (mass, what it eats, how
/// hot it burns) are on this record, never in code.
/// </summary>
public sealed record ItemType
{
    /// <summary>
    /// Key, Name and Kind are required. Object initialisers must set them, and System.Text.Json
    /// rejects JSON that omits any of them. Record equality compares every member, so two records
    /// that share a Key but differ in any other member are not equal.
    /// </summary>
    public required string Key { get; init; }
    /// <summary>
    /// Name is required alongside Key, and nothing here keeps Name unique.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// Kind alone decides Individual: Tool and Container are handled one at a time, and every other
    /// kind is counted in stacks. Adding or renaming a kind changes stacking only if that pattern
    /// changes with it.
    /// </summary>
    public required ItemKind Kind { get; init; }

    /// <summary>
    /// What the thing looks like where it lies — a split log is still a log
    /// and keeps the log's recipe.
    /// </summary>
    public string? PlaceAs { get; init; }

    /// <summary>
    /// What walls and platforms are laid with — one <c>wall/laid</c> recipe
    /// any part of the game can count on. Set on everything a wall of can be
    /// set.
    /// </summary>
    public string? LaysAs { get; init; }

    /// <summary>
    /// What the thing is as furnishing — a logged crate is still a log, and
    /// decorating with it is a food recipe too.
    /// </summary>
    public string? LooksLike { get; init; }

    /// <summary>
    /// Record equality compares Minerals, SolidShares and the other reference-typed members by
    /// reference, not by contents. Two records built with equal but separate lists are not equal.
    /// </summary>
    public string? Mineral { get; init; }

    /// <summary>
    /// The minerals a lode is made of, one entry naming more than one — a
    /// samarium-dust pile reads as <c>[iron, samarium]</c> and still counts as
    /// iron wherever iron is counted. Read it through
    /// <see cref="Crafting.Recipe.MineralsOf"/>.
    /// </summary>
    public IReadOnlyList<string>? Minerals { get; init; }
    /// <summary>
    /// Magnetic and Lodestone are separate flags, both false unless set. Setting one does not set
    /// the other.
    /// </summary>
    public bool Magnetic { get; init; }

    /// <summary>
    /// Native iron — the strong field, the thing lodestone bindings wait on.
    /// </summary>
    public bool Lodestone { get; init; }
    /// <summary>
    /// FoodKjPerKg and PoisonPerKg are per kilogram and default to zero when absent, so an unset
    /// record gives neither food nor poison.
    /// </summary>
    public double FoodKjPerKg { get; init; }
    public double PoisonPerKg { get; init; }
    /// <summary>
    /// UnitKg defaults to zero when absent, so a per-unit mass is only meaningful when the data
    /// sets it.
    /// </summary>
    public double UnitKg { get; init; }
    /// <summary>
    /// Formula may be null, and nothing here ties it to Mineral or Minerals.
    /// </summary>
    public string? Formula { get; init; }
    /// <summary>
    /// Purity starts at 1.0 rather than the usual zero, and System.Text.Json keeps that value when
    /// the property is absent. A record that leaves it out reads as fully pure, not as empty.
    /// </summary>
    public double Purity { get; init; } = 1.0;

    /// <summary>
    /// Chains a fastening — a rope — holds, mass for mass. Most runs of chain
    /// still hold well past what a lift puts on them.
    /// </summary>
    public ChainRange? Chains { get; init; }

    /// <summary>
    /// How hot it burns, °C — fuel only, and what an oven needs to reach.
    /// </summary>
    public double? FlameC { get; init; }

    /// <summary>
    /// What a rack, crook or loom is made of, or a tree fruits from — the retry
    /// part ids carry the id's own letters.
    /// </summary>
    public string? Fixture { get; init; }

    /// <summary>
    /// A fixture's mechanism, written on the fixture itself, split from the
    /// id's parameters only when a machine runs.
    /// </summary>
    public string? Mechanism { get; init; }

    /// <summary>
    /// The recipe that moves it into its finished place.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Hauler { get; init; }

    /// <summary>
    /// Each nested info defaults to null and stays null when the JSON omits it, so readers must
    /// handle its absence. Unlike Hauler, Alloy and the other JsonIgnore members, these are written
    /// and read by System.Text.Json.
    /// </summary>
    public BeltInfo? Belt { get; init; }
    public WaterWheelInfo? WaterWheel { get; init; }
    public RopeInfo? Rope { get; init; }
    public DrumInfo? Drum { get; init; }
    public PanelInfo? Panel { get; init; }
    public BenchMade? Made { get; init; }
    public MaterialInfo? Material { get; init; }

    /// <summary>
    /// What the lathe makes it into — an empty handle or head turned to
    /// shape rather than made out of a material, so a bench with no
    /// recipe for the exact pair still has an answer.
    /// </summary>
    public string? Shape { get; init; }

    /// <summary>
    /// The material a striking tool is and a shaping tool's working part
    /// is made of — what the part's recipe needs and the bench's
    /// progression gate reads, retiring the part-id parse.
    /// </summary>
    public string? MadeOf { get; init; }

    /// <summary>
    /// A striking tool's reach — the width of the part — and an edge's
    /// after it has been ground.
    /// </summary>
    public string? Tool { get; init; }

    /// <summary>
    /// A grip, and what a thing hangs on one as.
    /// </summary>
    public string? HandleOf { get; init; }

    /// <summary>
    /// A handle's length — what a tool is described by, and what extends
    /// a shaping tool's reach.
    /// </summary>
    public string? Weapon { get; init; }

    /// <summary>
    /// A tie, and an edge's guard.
    /// </summary>
    public string? BindingOf { get; init; }

    /// <summary>
    /// What splices a rope's two ends together, its size, and the lain
    /// rope a splice is made from.
    /// </summary>
    public string? Fastening { get; init; }
    /// <summary>
    /// FasteningSize is stored apart from Fastening and may be set or left null on its own. It is
    /// serialized, unlike the JsonIgnore members.
    /// </summary>
    public string? FasteningSize { get; init; }

    /// <summary>
    /// A plank's length and breadth and a panel's width and length — the
    /// cross-section is the part's own material and its recipe one.
    /// </summary>
    public string? Pattern { get; init; }

    /// <summary>
    /// Reading defaults to false when the JSON omits it.
    /// </summary>
    public bool Reading { get; init; }

    /// <summary>
    /// What the lathe makes it from, read back in a tool's name.
    /// </summary>
    public string? HeadPart { get; init; }
    /// <summary>
    /// HandlePart and BindingPart sit alongside HeadPart, are each nullable, and are serialized
    /// independently of the matching HandleOf and BindingOf.
    /// </summary>
    public string? HandlePart { get; init; }
    public string? BindingPart { get; init; }

    /// <summary>
    /// What the engine melt makes of the ore and leaves in the crucible.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public MetalMix? Alloy { get; init; }

    /// <summary>
    /// What the thing is once heated rather than cuttable — a part's recipe
    /// names the body and the cap applies it like a grip.
    /// </summary>
    public HeatedInto? Heated { get; init; }

    /// <summary>
    /// Kilograms of mineral in a cubic metre of a lode this vein stands for —
    /// turned against a vein's true kilograms when the cap works out whether
    /// the run was good, fair, or thin. Absent on a mineral that is never
    /// worked as a lode.
    /// </summary>
    public double? MineralKgM3 { get; init; }

    /// <summary>
    /// Crushing ore only raises the yield of refining it, never what that
    /// yield is made of — taken by the crushers, never worked down the chain.
    /// </summary>
    public bool Crushable { get; init; }

    /// <summary>
    /// What a crushing is reading for a chunk of ore.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? CrushedFrom { get; init; }

    /// <summary>
    /// Washing only raises the yield of crushed ore, never what that yield is
    /// made of — taken by the washers, never worked down the chain.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? WashedFrom { get; init; }

    /// <summary>
    /// What a clay gives off for a laying-out to keep and return — its own
    /// volume, set once, immovable. The flesh is the stack count and the
    /// water lives in it.
    /// </summary>
    public VesselInfo? Vessel { get; init; }

    /// <summary>
    /// What a plant grows back for picking it.
    /// </summary>
    public string? SeedOf { get; init; }

    /// <summary>
    /// Water, or a weak alkali — what flows, and what a hand must not be put
    /// into without gloves.
    /// </summary>
    public bool Liquid { get; init; }

    /// <summary>
    /// A liquid's one solid — the body the tank holds. Absent on water, which
    /// is a solvent and holds nothing this way.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Solute { get; init; }

    /// <summary>
    /// What a thing made of several solids is made of — its solid, and the
    /// share of the whole each makes up; an alloy's metals and a polymer's
    /// precursors read the same way. A mix's ordinary shares ride on its
    /// recipe outputs (<see cref="Recipe.MixOf"/>); its fallback reading
    /// lives here.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<(string ItemId, double Share)>? SolidShares { get; init; }

    /// <summary>
    /// What a lode naming more than one mineral tends to name — the fallback
    /// the order's inclusion test settles on when a lode is carried below the
    /// fact itself (<see cref="Lode.SetMinerals"/>). A lode's facts are chosen
    /// where it is worked; where it is carried the tendency stands for it.
    /// Absent, the test offers the widest reading, same as the whole-world
    /// estimate.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? MixedOre { get; init; }

    /// <summary>
    /// What a thing reads as at rest — matched between carried items the way
    /// <see cref="Solute"/> is, never from the number in it, so two shades a
    /// consumer may not tell apart are the same thing sitting there and sort
    /// one on top of the other. Absent on anything a colour never named.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Colour { get; init; }

    /// <summary>
    /// What a casting that came into being sets on top of the metal's finish —
    /// a cast thing is not one row per mould, and once it has come out being
    /// the mould stops reaching it. Stamped only on a thing complete at its
    /// birth — a <see cref="CastFinish.Sharpened"/> edge is the whitened
    /// crucible by birth, the partial pour leaving is not finish but
    /// composition (<see cref="PoursLeft"/>).
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public CastFinish? Finish { get; init; }

    /// <summary>
    /// The mould a casting poured into — the finish's name.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Cast => Finish?.Mould;

    /// <summary>
    /// Sharpened on casting — never on grinding, whitened in the crucible
    /// rather than ground on a leather ring.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Sharpened => Finish is { Sharpened: true };

    /// <summary>
    /// An item (<c>metal.iron</c>) or a fluid (<c>fluid.30m</c>) — what the
    /// recipe's earlier half made before this one started, left standing where
    /// it was made rather than taken apart. Present on a part as its wet cut
    /// surface; the drying that turns the two back into one piece of the same
    /// material is its own recipe (<c>part-dry-*</c>), which puts the plain
    /// part here instead.
    /// </summary>
    public string? Casts { get; init; }

    /// <summary>
    /// What the mould is made of and how much it holds — <c>mould.s1.iron</c>
    /// holds a cup, <c>mould.ingot.iron</c> an ingot, <c>mould.c50.iron</c>
    /// everything rough from a kilogram of metal to one of its nominal 50 kg
    /// castings. A casting reads "cast in iron" and then matches stack,
    /// every-other-kind, or lot on the text alone, indistinguishable from a
    /// ground tool.
    /// </summary>
    public string? Mould { get; init; }

    /// <summary>
    /// How many more pours the mould's rims hold of a just-poured cup before
    /// it must drop them in the crucible (<c>process-back</c>) and start a
    /// fresh one.
    /// </summary>
    public int PoursLeft { get; init; }

    /// <summary>
    /// Made and used one at a time rather than counted as a stack — set by
    /// kind, not by name, so a new kind of thing is not one to keep in a
    /// list.
    /// </summary>
    public bool Individual => Kind is ItemKind.Tool or ItemKind.Container;
}
