/*
 * Holds the fixed data and the repeatable placement math for small ground cover. This covers how
 * each kind looks, what grows on each ground block, what grows in water and on banks, and how each
 * ground is tinted. Place turns one terrain quad and a growth list into CoverInstance records.
 * Their count, position, size, variant and shade come from hashes of the integer world cell, so
 * the same inputs always give the same cover. PlaceInWater runs aquatic entries through Place,
 * filtering by depth, still water and river patches. Keep and KeepFar give the share of a kind
 * kept at a viewing distance under settings from For, and Basis turns an instance into scaled
 * axes.
 */
using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Display;

public static class GroundCover
{
    /// <summary>
    /// ThinPower is the exponent of the distance falloff in Keep. It is also used as a plain number
    /// in the growth tables and in the moss_turf tint.
    /// </summary>
    public const float ThinPower = 1.2f;
    public const float FadeShare = 0.2f;
    /// <summary>
    /// ShrinkBand is used here only as a number in the tables, as the sway of Flower and Dandelion
    /// and as a growth value for Fern and Moss.
    /// </summary>
    public const float ShrinkBand = 0.08f;
    public const float CellMetres = 4;
    /// <summary>
    /// TrunkNearness searches this many cells in each direction, which gives a 5 by 5
    /// neighbourhood.
    /// </summary>
    public const int TrunkReach = 2;

    /// <summary>
    /// Every CoverKind value; For filters it into the set of kinds drawn at each graphics level.
    /// </summary>
    private static readonly CoverKind[] AllKinds = Enum.GetValues<CoverKind>();

    /// <summary>
    /// Near blade models. Grassy appends the three Cards to them, so grassy kinds have nine
    /// variants, indices 0 to 8.
    /// </summary>
    private static readonly string[] Blades =
        ["grass_small_a", "grass_mid_b", "grass_mid_c", "grass_tall_a", "grass_tall_b", "grass_tall_c"];
    /// <summary>
    /// Flat card models. CardOf and CardVariant find variants by matching these names, so a kind
    /// that uses a card must reuse these exact strings.
    /// </summary>
    private static readonly string[] Cards = ["grass_card_a", "grass_card_b", "grass_card_c"];
    /// <summary>
    /// The first three are near stones and the last three their far forms, as Stony's FarVersion
    /// maps 0→3, 1→4 and 2→5.
    /// </summary>
    private static readonly string[] Stones =
        ["stone_a", "stone_b", "stone_c", "stone_far_a", "stone_far_b", "stone_far_c"];

    /// <summary>
    /// Builds a grassy look with the six blades followed by the three cards. The three appended
    /// zero weights mean Pick never gives a card directly. FarVersion maps blades 0 and 3 to card
    /// 6, 1 and 4 to 7, and 2 and 5 to 8, while the cards have none (-1). VariantReach gives the
    /// three short blades `near` and the three tall ones `stems`. Lean is 0.25, so blades stay
    /// mostly upright on slopes.
    /// </summary>
    private static CoverKindLook Grassy(
        float[] weights, float minSize, float maxSize, float sway,
        float near = 0.22f, float stems = 0.3f) => new(
        [.. Blades, .. Cards],
        [.. weights, 0, 0, 0],
        minSize, maxSize, 0.25f, 1, sway, CastsShadow: false,
        true, 0, [near, near, near, stems, stems, stems],
        [6, 7, 8, 6, 7, 8, -1, -1, -1]);

    /// <summary>
    /// Builds a stone look in which only the three near stones are weighted. Sink is ClumpCardsFrom
    /// (0.3), so Place buries each stone by up to 30% of its scale along its up axis. Only
    /// AshPebble passes atLow false, which keeps it out of the Low settings.
    /// </summary>
    private static CoverKindLook Stony(
        float minSize, float maxSize, bool atLow = true) => new(
        Stones, [1, 1, 1, 0, 0, 0], minSize, maxSize, 0.7f, 0.9f, 0,
        CastsShadow: true, atLow, ClumpCardsFrom, [TintFarFrom, TintFarFrom, TintFarFrom],
        [3, 4, 5, -1, -1, -1]);

    public const int WeedLeastDepth = 3;
    /// <summary>
    /// RiverWeed thins Waterweed in rivers to 35% of its density and weights the windswept term in
    /// RiverReeds. It is also reused as a growth or reach value in several tables.
    /// </summary>
    public const float RiverWeed = 0.35f;
    /// <summary>
    /// RiverWeedLean is how far river waterweed tips toward the flow. In Keep it also sets where
    /// the fades start, at 80% of the end distance.
    /// </summary>
    public const float RiverWeedLean = 0.8f;

    /// <summary>
    /// Used as the VariantReach of near stones and as a growth value in several tables.
    /// </summary>
    public const float TintFarFrom = 0.45f;
    public const float TintFarTo = 0.95f;

    /// <summary>
    /// Beyond its role in InCells, this is the start share that FarFrom returns for clumps drawn
    /// without full clumps. It is also reused widely as a plain number in the tables.
    /// </summary>
    public const float ClumpCardsFrom = 0.3f;

    /// <summary>
    /// True when the kind's Reach times ReachOf(variant) is at most 0.3.
    /// </summary>
    public static bool InCells(CoverKind kind, int variant)
        => Looks[kind].Reach * Looks[kind].ReachOf(variant) <= ClumpCardsFrom;

    /// <summary>
    /// Gives the position of this variant's model within Cards, or -1 when the variant is not a
    /// card.
    /// </summary>
    public static int CardOf(CoverKind kind, int variant)
        => Array.IndexOf(Cards, Looks[kind].Variants[variant]);

    /// <summary>
    /// Gives the variant index of the first card in the kind's list: 6 for kinds built by Grassy, 3
    /// for Clump, and -1 for kinds with no cards.
    /// </summary>
    public static int CardVariant(CoverKind kind)
        => Array.IndexOf(Looks[kind].Variants, Cards[0]);

    /// <summary>
    /// Positional arguments follow the order shown by the named ones: Variants, Weights, MinSize,
    /// MaxSize, Lean, Reach, Sways, CastsShadow, AtLow, Sink, VariantReach, FarVersion. Place and
    /// Keep index this by kind, so a kind missing here throws KeyNotFoundException there.
    /// </summary>
    public static IReadOnlyDictionary<CoverKind, CoverKindLook> Looks { get; } =
        new Dictionary<CoverKind, CoverKindLook>
        {
            [CoverKind.Grass] = Grassy([3, 3, 2, 0.5f, 0.5f, 0.5f], ThinPower, 2, 0.12f, 0.22f, ClumpCardsFrom),
            [CoverKind.Clump] = new(
                ["grass_large_a", "grass_large_b", "grass_large_c", .. Cards],
                [1, 1, 1, 0, 0, 0], 1, 1.7f, 0.25f, 1, 0.1f, CastsShadow: false,
                AtLow: true, 0, [0.18f, 0.18f, 0.18f], [3, 4, 5, -1, -1, -1]),
            [CoverKind.Heather] = Grassy([2, 2, 2, 1.5f, 1.5f, 1.5f], 0.9f, 1.6f, 0.12f, 0.22f, ClumpCardsFrom),
            [CoverKind.DryGrass] = Grassy([2, 0, 3, 0.3f, 0, 0], 0.8f, 1.3f, 0.05f, 0.22f, ClumpCardsFrom),
            [CoverKind.Sedge] = Grassy([0, 2, 0, 1.5f, 1.5f, 1.5f], 1.8f, 2.8f, 0.14f, 0.25f, ClumpCardsFrom),
            [CoverKind.DuneGrass] = Grassy([0, 1, 0, 2, 2, 2], 1.8f, 2.8f, 0.16f, 0.25f, ClumpCardsFrom),
            [CoverKind.RedGrass] = Grassy([3, 3, 2, 0.5f, 0.5f, 0.5f], ThinPower, 2, 0.12f, 0.22f, ClumpCardsFrom),
            [CoverKind.Fern] = new(
                ["fern_a", "fern_b", "fern_far_a", "fern_far_b"],
                [2, 0.8f, 0, 0], 0.75f, 1.35f,
                Lean: 1, Reach: 0.3f, Sways: 0.05f,
                CastsShadow: true, AtLow: true, 0,
                VariantReach: [0.4f, RiverWeed], FarVersion: [2, 3, -1, -1]),
            [CoverKind.RedFern] = new(
                ["fern_a", "fern_b", "fern_far_a", "fern_far_b"],
                [2, 1, 0, 0], 0.8f, 1.5f,
                Lean: 1, Reach: 0.3f, Sways: 0.05f,
                CastsShadow: true, AtLow: true, 0,
                VariantReach: [0.4f, RiverWeed], FarVersion: [2, 3, -1, -1]),
            [CoverKind.Flower] = new(
                ["celandine_a", "celandine_e"], [1, 1], 0.9f, 1.3f, 0.3f, 0.5f,
                ShrinkBand, CastsShadow: false, AtLow: true, 0, null, null),
            [CoverKind.Brush] = new(["shrub_a"], [1], 0.8f, 1.4f, 0.15f, 0.7f,
                0.06f, CastsShadow: true, AtLow: true, 0, null, null),
            [CoverKind.RedBrush] = new(["shrub_a"], [1], 0.9f, 1.6f, 0.15f, 0.7f,
                0.06f, CastsShadow: true, AtLow: true, 0, null, null),
            [CoverKind.Weed] = new(["weed_b"], [1], 0.9f, 1.6f, 0.8f, 0.35f,
                0.02f, CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.Reed] = new(["reed_a", "reed_b"], [1, 1], 0.8f, 1.3f, 0.1f,
                0.8f, 0.2f, CastsShadow: true, AtLow: true, 0, null, null),
            [CoverKind.Succulent] = new(
                ["succulent_a", "succulent_b"], [1, 1], 0.15f, 0.4f, 0.6f, 0.6f, 0,
                CastsShadow: false, AtLow: true, 0, null, null),
            [CoverKind.Sprout] = new(["sprout_a", "sprout_b"], [1, 1], 0.06f, 0.14f,
                0.3f, 0.45f, 0.01f, CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.Moss] = new(["moss_a", "moss_b"], [1, 1], 0.12f, 0.32f,
                1, 0.8f, 0, CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.FrostMoss] = new(["moss_a", "moss_b"], [1, 1], 0.12f, 0.36f,
                1, 0.8f, 0, CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.Sphagnum] = new(
                ["hummock_a", "hummock_b"], [1, 1], 0.3f, 0.7f, 1,
                0.8f, 0, CastsShadow: false, AtLow: false, Sink: 0.15f, null, null),
            [CoverKind.MeadowGrass] = new(
                ["meadow_c", "meadow_d", "meadow_e"], [1, 1.2f, 1], 1.1f, 1.7f, 0.2f,
                1, 0.18f, CastsShadow: false, AtLow: true, 0,
                VariantReach: [0.3f, 0.3f, 0.3f], null),
            [CoverKind.MeadowStems] = new(
                ["grass_tall_a", "grass_tall_b", "grass_tall_c"], [1, 1, 1], 1.4f, 2.2f,
                0.15f, 1, 0.2f, CastsShadow: false, AtLow: true, 0,
                VariantReach: [0.4f, 0.4f, 0.4f], null),
            [CoverKind.Dandelion] = new(
                ["dandelion_c", "dandelion_d", "dandelion_e"], [1.5f, 1, 1], 1, 1.5f, 0.4f,
                0.5f, Sways: ShrinkBand, CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.Bromeliad] = new(["bromeliad_a"], [1], 0.6f, 1.2f, 0.3f, 0.6f,
                0.02f, CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.Orchid] = new(["orchid_a"], [1], 0.7f, 1.2f, 0.2f, 0.5f, 0.06f,
                CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.Heliconia] = new(["heliconia_a"], [1], 1.1f, 1.6f, 0.1f, 0.8f,
                0.05f, CastsShadow: true, AtLow: false, 0, null, null),
            [CoverKind.GlossyLeaf] = new(
                ["bigleaf_a", "bigleaf_b"], [1.3f, 1], 0.9f, 1.5f, 0.2f, 0.75f, 0.04f,
                CastsShadow: true, AtLow: false, 0, null, null),
            [CoverKind.YoungPalm] = new(["youngpalm_a"], [1], 1, 1.8f, 0.15f, 0.8f, 0.05f,
                CastsShadow: true, AtLow: false, 0, null, null),
            [CoverKind.BigFlower] = new(["bigflower_a", "bigflower_b"], [1, 1], 0.9f, 1.35f,
                0.1f, 0.8f, 0.05f, CastsShadow: true, AtLow: false, 0, null, null),
            [CoverKind.EmberMoss] = new(["moss_a", "moss_b"], [1, 1], 0.12f, 0.3f, 1, 0.8f, 0,
                CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.Stone] = Stony(0.05f, 0.22f),
            [CoverKind.LichenStone] = Stony(0.06f, 0.3f),
            [CoverKind.RedStone] = Stony(0.06f, 0.32f),
            [CoverKind.StainedStone] = Stony(0.04f, 0.16f),
            [CoverKind.AshPebble] = Stony(0.05f, 0.2f, atLow: false),
            [CoverKind.Crystal] = new(
                ["crystal_a", "crystal_b"], [1, 1], 0.1f, 0.45f, 0.3f, 1, 0,
                CastsShadow: true, AtLow: true, 0.2f, null, null),
            [CoverKind.Twig] = new(["twig_a", "twig_b"], [1, 1], 0.15f, 0.45f, 1, 0.5f, 0,
                CastsShadow: true, AtLow: false, 0, null, null),
            [CoverKind.Driftwood] = new(["twig_a", "twig_b"], [1, 1], 0.4f, 1.1f, 1, 0.6f, 0,
                CastsShadow: true, AtLow: false, 0, null, null),
            [CoverKind.Litter] = new(
                ["litter_a", "litter_b"], [1, 1], 0.9f, 1.05f, 1, 0.45f, 0,
                CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.Shell] = new(
                ["shell_a", "shell_b"], [1, 1], 0.03f, 0.07f, 1, 0.3f, 0,
                CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.Crust] = new(
                ["crust_a", "crust_b"], [1, 1], 0.2f, 0.6f, 1, 0.6f, 0,
                CastsShadow: false, AtLow: false, 0, null, null),
            [CoverKind.SaltCrystal] = new(["salt_a", "salt_b"], [1, 1], 0.05f, 0.16f,
                0.8f, 0.5f, 0, CastsShadow: false, AtLow: false, Sink: 0.2f, null, null),
            [CoverKind.LilyPad] = new(
                ["lilypad_a", "lilypad_b"], [1, 1], 0.8f, 1.3f, 0, 0.9f, 0,
                CastsShadow: false, AtLow: true, 0, null, null),
            [CoverKind.Waterweed] = Grassy(
                [0, 1, 1, 2, 2, 2], 1.1f, 2, 0.06f, ClumpCardsFrom,
                RiverWeed) with { FarVersion = null },
        };

    /// <summary>
    /// Each entry carries a growth and an inclusive depth range From..To. When NotInStill is set,
    /// PlaceInWater skips the entry unless still is true, except for Waterweed in a river.
    /// </summary>
    public static IReadOnlyList<(CoverGrowth Kind, int From, int To, bool NotInStill)> InWater { get; } =
        [
            (new(CoverKind.Reed, 2.2f, 6, 0.5f), 1, 2, true),
            (new(CoverKind.Sedge, 3, 5, 0.5f), 1, 1, false),
            (new(CoverKind.LilyPad, 1.1f, 7, 0.42f), 1, 5, true),
            (new(CoverKind.Waterweed, 4, 5, 0.6f), 3, 7, true),
        ];

    /// <summary>
    /// Decides whether river reeds, sedge and lily pads may grow here. It compares a smooth 20-unit
    /// patch field with a threshold that rises on gentle slopes and wider rivers. For example,
    /// Slope 0.06 gives windswept 0.5 and Half 4.5 gives widerBank 0.5, so keep = 0.2 + 0.175 +
    /// 0.075 = 0.45. The threshold runs from 0.2 (steep, narrow) to 0.7 (flat, Half ≥ 6).
    /// </summary>
    public static bool RiverReeds(RiverRibbons.RiverHere river, int x, int z)
    {
        float windswept = 1 - Math.Clamp(river.Slope / 0.12f, 0, 1);
        float widerBank = Math.Clamp((river.Half - 3) / 3, 0, 1);
        float keep = FadeShare + RiverWeed * windswept + 0.15f * widerBank;
        return Patches(x, z) < keep;
    }

    /// <summary>
    /// Smooth value noise in [0, 1] on a 20-unit lattice, with smoothstep blending between hashed
    /// corners.
    /// </summary>
    private static float Patches(int x, int z)
    {
        const int Cell = 20;
        // Floor rather than truncation keeps negative coordinates in the right cell. For x = -5,
        // ix = -1 and fx = (-5 + 20) / 20 = 0.75.
        int ix = (int)MathF.Floor(x / (float)Cell);
        int iz = (int)MathF.Floor(z / (float)Cell);
        float fx = (x - ix * Cell) / (float)Cell;
        float fz = (z - iz * Cell) / (float)Cell;
        fx = fx * fx * (3 - 2 * fx);
        fz = fz * fz * (3 - 2 * fz);
        static float Corner(int x, int z)
        {
            uint h = (uint)(x * 73856093 ^ z * 19349663 ^ 0x5EED);
            h ^= h >> 13;
            h *= 0x5bd1e995;
            h ^= h >> 15;
            // Dividing by uint.MaxValue maps the hash to [0, 1], both ends included.
            return h / (float)uint.MaxValue;
        }
        float top = Corner(ix, iz) + ((Corner(ix + 1, iz) - Corner(ix, iz)) * fx);
        float bottom = Corner(ix, iz + 1) + ((Corner(ix + 1, iz + 1) - Corner(ix, iz + 1)) * fx);
        return top + ((bottom - top) * fz);
    }

    /// <summary>
    /// Reed and sedge growths for bank cells. Nothing in this class reads this list.
    /// </summary>
    public static CoverGrowth[] OnBanks { get; } =
        [
            new(CoverKind.Reed, 1.4f, 5, TintFarFrom, 1),
            new(CoverKind.Sedge, 5, 5, 0.75f, 1),
        ];

    /// <summary>
    /// Keyed by block key and read per block id through GrowthById. Positional CoverGrowth
    /// arguments start with the kind, and Place reads PerSquareMetre, PatchMetres, PatchCover,
    /// NearTrunk and MaxAboveSea from it. Grounds without an entry get no cover.
    /// </summary>
    public static IReadOnlyDictionary<string, CoverGrowth[]> Grounds { get; } =
        new Dictionary<string, CoverGrowth[]>
        {
            ["grassy_soil"] =
            [
                new(CoverKind.Grass, 20, 7, 1.6f, 0.5f),
                new(CoverKind.Clump, 8, 7, 1.6f, 0.5f),
                new(CoverKind.MeadowGrass, 9, 6, 1.6f, 0.5f),
                new(CoverKind.MeadowStems, 3, 5, 0.6f),
                new(CoverKind.Dandelion, RiverWeedLean, 4, RiverWeed),
                new(CoverKind.Flower, 0.6f, 4, ClumpCardsFrom),
                new(CoverKind.Weed, RiverWeed, 5, 0.5f),
                new(CoverKind.Brush, 0.12f, 6, ClumpCardsFrom),
                new(CoverKind.Fern, ShrinkBand, 6, FadeShare, 5),
                new(CoverKind.Stone, 0.25f, 9, 0.6f),
                new(CoverKind.Moss, ShrinkBand, 5, ClumpCardsFrom, 4),
                new(CoverKind.Twig, 0.04f, 8, 0.5f, 4),
                new(CoverKind.Litter, 0.15f, 6, 0.4f, 4),
            ],
            ["moss_turf"] =
            [
                new(CoverKind.Grass, 16, 6, 1, 0.4f),
                new(CoverKind.Clump, 3, 6, 1, 0.4f),
                new(CoverKind.Fern, ClumpCardsFrom, 6, RiverWeed, 3.5f),
                new(CoverKind.Flower, RiverWeedLean, 4, 0.25f),
                new(CoverKind.Brush, FadeShare, 5, RiverWeed, 2),
                new(CoverKind.Weed, 0.6f, 4, 0.4f),
                new(CoverKind.Moss, 0.6f, 4, TintFarFrom, 3),
                new(CoverKind.Stone, RiverWeed, 8, 0.6f),
                new(CoverKind.Twig, RiverWeed, 7, 0.6f, 3),
                new(CoverKind.Litter, 2.2f, 5, 0.6f, 2),
            ],
            ["frost_moss"] =
            [
                new(CoverKind.Heather, 4, 5, 0.6f),
                new(CoverKind.DryGrass, 6, 6, 1, 0.5f),
                new(CoverKind.FrostMoss, 1, 4, 0.4f, 2),
                new(CoverKind.LichenStone, 0.6f, 8, 0.6f),
                new(CoverKind.Litter, ClumpCardsFrom, 6, 0.5f, 5),
                new(CoverKind.Twig, 0.12f, 7, 0.5f, 4),
            ],
            ["snow"] =
            [
                new(CoverKind.DryGrass, 1, 6, ClumpCardsFrom, 1),
                new(CoverKind.LichenStone, 0.04f, 9, 0.5f),
            ],
            ["mire"] =
            [
                new(CoverKind.Sedge, 5, 6),
                new(CoverKind.Reed, RiverWeedLean, 5, RiverWeed, 1),
                new(CoverKind.Sphagnum, 0.9f, 4, 0.5f),
                new(CoverKind.Twig, 0.15f, 7, 0.5f, 3),
            ],
            ["peat"] =
            [
                new(CoverKind.Sedge, 4, 6),
                new(CoverKind.Reed, ClumpCardsFrom, 5, ClumpCardsFrom, 1),
                new(CoverKind.Sphagnum, ThinPower, 4, 0.6f),
            ],
            ["sand"] =
            [
                new(CoverKind.DuneGrass, 3, 6, 0.5f),
                new(CoverKind.Shell, 0.6f, 3, 0.5f, MaxAboveSea: 6),
                new(CoverKind.Stone, 0.6f, 6, 0.6f),
                new(CoverKind.Driftwood, 0.1f, 8, 0.5f, MaxAboveSea: 12),
            ],
            ["black_sand"] =
            [
                new(CoverKind.Shell, ClumpCardsFrom, 3, 0.5f, MaxAboveSea: 6),
                new(CoverKind.AshPebble, ClumpCardsFrom, 6, 0.6f),
                new(CoverKind.Driftwood, 0.03f, 8, 0.5f, MaxAboveSea: 8),
            ],
            ["gravel"] = [new(CoverKind.Stone, 2, 5), new(CoverKind.LichenStone, FadeShare, 8, 0.5f)],
            ["rust_sand"] = [
                new(CoverKind.DryGrass, 3, 7, TintFarFrom),
                new(CoverKind.Succulent, 0.5f, 6, 0.4f),
                new(CoverKind.RedStone, RiverWeedLean, 8, 0.7f),
                new(CoverKind.Driftwood, 0.12f, 9, 0.5f)],
            ["crimson_turf"] =
            [
                new(CoverKind.RedGrass, 4, 6, RiverWeedLean, 0.5f),
                new(CoverKind.RedFern, 0.4f, 6, TintFarFrom, 1.5f),
                new(CoverKind.RedBrush, 0.15f, 6, RiverWeed, 1),
                new(CoverKind.GlossyLeaf, ClumpCardsFrom, 6, 0.4f, 1.5f),
                new(CoverKind.YoungPalm, 0.04f, 8, RiverWeed),
                new(CoverKind.Heliconia, 0.06f, 7, ClumpCardsFrom),
                new(CoverKind.BigFlower, 0.07f, 7, ClumpCardsFrom),
                new(CoverKind.Bromeliad, 0.1f, 5, RiverWeed, 2),
                new(CoverKind.Orchid, 0.06f, 4, ClumpCardsFrom, 2),
                new(CoverKind.Moss, ClumpCardsFrom, 4, 0.4f, 3),
                new(CoverKind.Litter, 1, 5, 0.5f, 3),
                new(CoverKind.Twig, FadeShare, 7, 0.5f, 3),
            ],
            ["black_ash"] =
            [
                new(CoverKind.AshPebble, 2, 6, 0.8f),
                new(CoverKind.EmberMoss, 0.6f, 5, 0.4f),
            ],
            ["zarn_crust"] =
            [
                new(CoverKind.Crust, RiverWeedLean, 4, 0.6f),
                new(CoverKind.StainedStone, RiverWeed, 7, 0.5f),
            ],
            ["glass_grit"] =
            [
                new(CoverKind.Crystal, RiverWeed, 7, RiverWeed),
                new(CoverKind.Stone, 0.4f, 6, 0.6f),
            ],
            ["fen_mud"] =
            [
                new(CoverKind.Sprout, ThinPower, 4, 0.5f),
                new(CoverKind.Reed, FadeShare, 5, ClumpCardsFrom),
                new(CoverKind.StainedStone, 0.15f, 8, 0.4f),
            ],
            ["salt_crust"] = [new(CoverKind.SaltCrystal, 0.5f, 5, 0.5f)],
            ["soda_crust"] = [new(CoverKind.SaltCrystal, 0.4f, 5, 0.5f)],
            ["boron_crust"] = [new(CoverKind.SaltCrystal, 0.4f, 5, 0.5f)],
        };

    /// <summary>
    /// Appends water cover for one cell. Each InWater entry that passes the river, depth and
    /// still-water tests goes through Place on its own, and the instances it just added are then
    /// adjusted. River waterweed is tilted along the flow. Lily pads are thinned by calm and laid
    /// flat on the surface.
    /// </summary>
    public static void PlaceInWater(
        List<CoverInstance> into, (Vector3, Vector3, Vector3, Vector3) quad,
        (int, int, int) world, int depth, bool still, float surface,
        RiverRibbons.RiverHere? river = null, float calm = 1)
    {
        foreach (var (grown, from, to, notInStill) in InWater)
        {
            var growth = grown;
            // Only river cells limit aquatic kinds to the RiverReeds patches and cut Waterweed
            // density, for example 5/m² to 1.75/m².
            if (river is { } inRiver)
            {
                bool aquatic = growth.Kind is CoverKind.LilyPad or CoverKind.Reed or CoverKind.Sedge;
                if (aquatic && !RiverReeds(inRiver, world.Item1, world.Item3))
                    continue;
                if (growth.Kind == CoverKind.Waterweed)
                    growth = growth with { PerSquareMetre = growth.PerSquareMetre * RiverWeed };
            }
            if (depth < from || depth > to || (notInStill && !still && !(river is not null && growth.Kind == CoverKind.Waterweed)))
                continue;
            // Records the count before Place, so the adjustments below touch only this entry's new
            // instances.
            int first = into.Count;
            Place(into, [growth], quad, world);
            if (river is { } bent && growth.Kind == CoverKind.Waterweed)
            {
                // Tilts up toward the river direction. Way (1, 0) gives (0.8, 1, 0), which
                // normalises to about (0.62, 0.78, 0).
                var lean = Vector3.Normalize(Vector3.UnitY + new Vector3(bent.Way.X, 0, bent.Way.Y) * RiverWeedLean);
                for (int i = first; i < into.Count; i++)
                    into[i] = into[i] with { Up = lean };
            }
            if (growth.Kind != CoverKind.LilyPad)
                continue;
            // Walks backward so RemoveAt never shifts instances still to be visited.
            for (int i = into.Count - 1; i >= first; i--)
            {
                CoverInstance placed = into[i];
                // With calm below 1, a pad survives only if its position hash is under calm, so
                // calm 0.6 keeps about 60%. Survivors sit 0.012 above the surface and face
                // straight up whatever the bed slope.
                if (calm < 1 && Scatter(placed.Position) >= calm)
                    into.RemoveAt(i);
                else
                    into[i] = placed with { Position = placed.Position with { Y = surface + 0.012f }, Up = Vector3.UnitY };
            }
        }
    }

    /// <summary>
    /// Hashes a position snapped to 1/64 unit, so a pad at a given spot always gets the same
    /// result.
    /// </summary>
    private static float Scatter(Vector3 at)
    {
        uint h = (uint)((int)MathF.Round(at.X * 64) * 73856093 ^ (int)MathF.Round(at.Z * 64) * 19349663);
        h ^= h >> 13;
        h *= 0x5bd1e995;
        h ^= h >> 15;
        // Keeping 24 bits fits exactly in a float mantissa, so the result lies in [0, 1) and never
        // rounds up to 1.
        return (h & 0xffffff) / (float)0x1000000;
    }

    /// <summary>
    /// Keyed by block key like Grounds. Only these eight grounds have a tint.
    /// </summary>
    public static IReadOnlyDictionary<string, GroundTint> Tints { get; } =
        new Dictionary<string, GroundTint>
        {
            ["moss_turf"] = new(new Vector3(ThinPower, 1, 0.72f), RiverWeedLean, new Vector3(0.8f, 0.92f, 0.62f), 0.75f),
            ["grassy_soil"] = new(new Vector3(0.85f, 1, 0.7f), 0.65f, new Vector3(0.8f, 0.92f, 0.64f), 0.7f),
            ["frost_moss"] = new(new Vector3(1.05f, 1, 0.86f), 0.5f, new Vector3(0.86f, 0.82f, 0.7f), 0.6f),
            ["mire"] = new(Vector3.One, 0, new Vector3(TintFarTo, TintFarTo, 0.75f), 0.5f),
            ["peat"] = new(Vector3.One, 0, new Vector3(TintFarTo, TintFarTo, 0.75f), 0.5f),
            ["crimson_turf"] = new(new Vector3(1, 0.9f, 0.85f), 0.4f, new Vector3(0.78f, 0.64f, 0.64f), 0.6f),
            ["sand"] = new(Vector3.One, 0, new Vector3(0.96f, 0.96f, 0.88f), ClumpCardsFrom),
            ["rust_sand"] = new(Vector3.One, 0, new Vector3(0.94f, 0.92f, 0.82f), ClumpCardsFrom),
        };

    /// <summary>
    /// Builds an array in the order of blocks.All, so it can be indexed by block id, with null
    /// where a block has no tint.
    /// </summary>
    public static GroundTint?[] TintsById(BlockRegistry blocks)
        => blocks.All
            .Select(b => Tints.TryGetValue(b.Key, out var tint) ? tint : (GroundTint?)null)
            .ToArray();

    /// <summary>
    /// Same id-aligned layout as TintsById, with null for blocks that grow nothing.
    /// </summary>
    public static CoverGrowth[]?[] GrowthById(BlockRegistry blocks)
        => blocks.All
            .Select(b => Grounds.TryGetValue(b.Key, out var growth) ? growth : null)
            .ToArray();

    /// <summary>
    /// Builds the instance's scaled axes. Yaw turns side and toward around vertical, for yaw 0 side
    /// = (1, 0, 0) and toward = (0, 0, 1). Both are then tilted by the rotation taking UnitY to Up.
    /// The Y axis is Up times Scale directly, so its length equals Scale only when Up is unit
    /// length, as Place and PlaceInWater make it.
    /// </summary>
    public static (Vector3 X, Vector3 Y, Vector3 Z) Basis(CoverInstance instance)
    {
        var (s, c) = MathF.SinCos(instance.Yaw);
        var side = new Vector3(c, 0, -s);
        var toward = new Vector3(s, 0, c);
        var tilt = Tilt(Vector3.UnitY, instance.Up);
        return (
            Vector3.Transform(side, tilt) * instance.Scale,
            instance.Up * instance.Scale,
            Vector3.Transform(toward, tilt) * instance.Scale);
    }

    /// <summary>
    /// Shortest-arc rotation from `from` to `to`. The quaternion (cross, 1 + dot), once normalised,
    /// turns by the full angle. For UnitY to UnitX the axis is (0, 0, -1) and w is 1, a 90° turn
    /// about -Z.
    /// </summary>
    private static Quaternion Tilt(Vector3 from, Vector3 to)
    {
        var axis = Vector3.Cross(from, to);
        float d = Vector3.Dot(from, to);
        // When the vectors are nearly parallel the cross product vanishes and no rotation is
        // needed.
        if (axis.LengthSquared() < 1e-10f)
            return Quaternion.Identity;
        return Quaternion.Normalize(new Quaternion(axis, 1 + d));
    }

    /// <summary>
    /// Cubic ease of x between from and to, clamped to [0, 1] outside the range.
    /// </summary>
    private static float SmoothStep(float from, float to, float x)
    {
        float t = Math.Clamp((x - from) / (to - from), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Returns cover settings per graphics level, or null for any other level. Low keeps only kinds
    /// whose look has AtLow. Medium and High draw every kind, and only High sets FullClumps.
    /// </summary>
    public static GroundCoverSettings? For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new(24, 6, 0.25f, 0.5f,
            AllKinds.Where(k => Looks[k].AtLow).ToHashSet()),
        GraphicsLevel.Medium => new(45, 12, FadeShare, 1, AllKinds.ToHashSet(), 20),
        GraphicsLevel.High => new(70, 20, 0.25f, 1, AllKinds.ToHashSet(), 45, 16, FullClumps: true),
        _ => null,
    };

    /// <summary>
    /// A kind is drawn only if the settings include it. Without FullClumps, Clump is further
    /// limited to variants whose FarVersionOf is negative.
    /// </summary>
    public static bool Draws(GroundCoverSettings settings, CoverKind kind, int variant)
        => settings.Kinds.Contains(kind) &&
           (kind != CoverKind.Clump || settings.FullClumps || Looks[kind].FarVersionOf(variant) < 0);

    /// <summary>
    /// The start share used by KeepFar. Clumps without full clumps begin their far form at 30% of
    /// reach, and everything else at full reach.
    /// </summary>
    public static float FarFrom(GroundCoverSettings settings, CoverKind kind)
        => kind == CoverKind.Clump && !settings.FullClumps ? ClumpCardsFrom : 1;

    /// <summary>
    /// Keep factor for the near form of a variant. It fades out at the variant's share of reach and
    /// has no fade-in.
    /// </summary>
    public static float Keep(
        float metres, GroundCoverSettings settings, CoverKind kind, int variant = 0)
        => Keep(metres, settings, kind, Looks[kind].ReachOf(variant), 0);

    /// <summary>
    /// Keep factor for a far form. It uses the kind's whole reach and fades in from `from` scaled
    /// by FarFrom.
    /// </summary>
    public static float KeepFar(
        float metres, GroundCoverSettings settings, CoverKind kind, float from)
        => Keep(metres, settings, kind, 1, from * FarFrom(settings, kind));

    /// <summary>
    /// Multiplies a distance thinning, a fade out at the end of this form's reach, a fade in at its
    /// start, and the settings density.
    /// </summary>
    private static float Keep(
        float metres, GroundCoverSettings settings, CoverKind kind, float reachShare,
        float from)
    {
        // Reach is the settings reach times the kind's own Reach, so a kind with Reach 0.3 stops
        // at 30% of the level's reach.
        float reach = settings.Reach * Looks[kind].Reach;
        float mine = reach * reachShare;
        // Full density up to settings.FullTo, then (FullTo / metres)^1.2, never below
        // settings.FarKeep. With FullTo 12 at 24 metres, 0.5^1.2 ≈ 0.44.
        float keep = metres <= settings.FullTo
            ? 1 : MathF.Max(settings.FarKeep, MathF.Pow(settings.FullTo / metres, ThinPower));
        // Fades from 1 at 80% of this form's reach down to 0 at its reach.
        float ahead = 1 - SmoothStep(mine * RiverWeedLean, mine, metres);
        // With from at 0 or below there is no fade-in. Otherwise it rises from 0 at 80% of reach ×
        // from to 1 at reach × from, so far forms cross-fade with near ones.
        float behind = from <= 0 ? 1 : SmoothStep(reach * from * RiverWeedLean, reach * from, metres);
        return keep * ahead * behind * settings.Density;
    }

    /// <summary>
    /// Places cover for one terrain cell. Quad corners are in cell units and are scaled by S (0.5)
    /// to metres. The corners are taken in order around the cell, as the bilinear spot shows.
    /// trunk, from 0 to 1, scales each growth's density toward its NearTrunk factor. Each growth
    /// gets a salt of 1000 × (kind + 1), so its rolls do not match another kind's in the same cell.
    /// </summary>
    public static void Place(
        List<CoverInstance> into, CoverGrowth[] growth, (Vector3, Vector3, Vector3, Vector3) quad,
        (int, int, int) world, float trunk = 0)
    {
        const float S = 0.5f;
        // The normal comes from the cross product of the two diagonals. A degenerate quad falls
        // back to straight up, and a downward normal is flipped so that only steepness matters.
        var normal = Vector3.Cross(quad.Item3 - quad.Item1, quad.Item2 - quad.Item4);
        normal = normal.LengthSquared() > 1e-8f ? Vector3.Normalize(normal) : Vector3.UnitY;
        if (normal.Y < 0)
            normal = -normal;
        // Cells whose normal has Y below 0.64, steeper than about 50°, get no cover at all.
        if (normal.Y < 0.64f)
            return;

        float cx = (world.Item1 + 0.5f) * S;
        float cz = (world.Item3 + 0.5f) * S;
        for (int gi = 0; gi < growth.Length; gi++)
        {
            CoverGrowth grown = growth[gi];
            // Heights are compared as world Y + 1, so MaxAboveSea 6 allows cells up to Y = 5.
            if (world.Item2 + 1 > grown.MaxAboveSea)
                continue;
            var look = Looks[grown.Kind];
            int salt = 1000 * ((byte)grown.Kind + 1);

            // Patch field sampled at the cell centre. Larger PatchMetres gives wider patches.
            float field = Noise(cx / grown.PatchMetres, cz / grown.PatchMetres, salt);
            // PatchCover of at least 1 only nudges density around 1. For 1.6 and field 0.8, veil =
            // 1 + 0.3 × 1.1 / 1.6 ≈ 1.21. Below 1 it becomes a soft threshold at 1 − PatchCover,
            // scaled up inside patches. For 0.5 it runs from 0 when field < 0.38 up to 2 when
            // field > 0.62.
            float veil = grown.PatchCover >= 1
                ? 1 + (field - 0.5f) * 1.1f / grown.PatchCover
                : SmoothStep(1 - grown.PatchCover - 0.12f, 1 - grown.PatchCover + 0.12f, field)
                  / grown.PatchCover;
            // trunk 0 leaves veil unchanged, and trunk 1 multiplies it by NearTrunk, for example
            // ×0.5 for Grass or ×5 for grassy_soil Fern.
            veil *= 1 + (grown.NearTrunk - 1) * trunk;

            // S × S is the cell's 0.25 m² area. Grass at 20/m² with veil 1.21 expects about 6.05.
            float expected = grown.PerSquareMetre * S * S * veil;
            // The whole part is always placed and the fraction adds one more by a roll. 6.05 gives
            // 6, plus a seventh 5% of the time.
            int count = (int)expected + (Roll(world, salt + 1) < expected % 1 ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                // Each instance uses a block of 16 salts, of which offsets 0 to 7 feed its
                // separate rolls.
                int at = salt + 10 + i * 16;
                float a = Roll(world, at);
                float b = Roll(world, at + 1);
                // Bilinear point in the quad: a runs from corners 1 to 2 and from 4 to 3, and b
                // blends between those two edges.
                var spot = (
                    Vector3.Lerp(Vector3.Lerp(quad.Item1, quad.Item2, a), Vector3.Lerp(quad.Item4, quad.Item3, a), b) * S);
                // Lean 0 keeps the plant vertical and Lean 1 follows the ground normal.
                var up = Vector3.Normalize(Vector3.Lerp(Vector3.UnitY, normal, look.Lean));
                float yaw = Roll(world, at + 5) * MathF.Tau;
                // Cover in thin patches is smaller. At veil 0 the largest possible size drops to
                // 60% of the MaxSize range.
                float scale = look.MinSize
                    + (look.MaxSize - look.MinSize) * Roll(world, at + 2)
                      * (0.6f + 0.4f * Math.Min(veil, 1));
                float pick = Roll(world, at + 4);
                float sway = Roll(world, at + 6);
                float depth = Roll(world, at + 7);
                // Shade mixes a slowly varying field with 0.35 of per-instance randomness, clamped
                // to [0, 1].
                float shade = Math.Clamp(
                    0.65f * Noise((cx + a * S) / 4, (cz + b * S) / 4, salt + 7)
                    + RiverWeed * Roll(world, at + 3), 0, 1);
                // Looks with a Sink push each instance down along its up axis by up to Sink ×
                // scale, by a random amount.
                if (look.Sink > 0)
                    spot -= up * scale * look.Sink * depth;
                into.Add(new CoverInstance(grown.Kind, Pick(look.Weights, pick), spot, up,
                    yaw, scale, sway, shade));
            }
        }
    }

    /// <summary>
    /// Returns how close the nearest trunk is within two cells, as 1 − distance / 3. The caller
    /// supplies the trunk test by cell offset. A side neighbour gives about 0.67, a diagonal one
    /// about 0.53, (2, 2) about 0.06, and no trunk gives 0. The centre cell is skipped, so the
    /// result never exceeds 2/3.
    /// </summary>
    public static float TrunkNearness(Func<int, int, bool> isTrunk)
    {
        float near = 0;
        for (int dz = -TrunkReach; dz <= TrunkReach; dz++)
        {
            for (int dx = -TrunkReach; dx <= TrunkReach; dx++)
            {
                if ((dx != 0 || dz != 0) && isTrunk(dx, dz))
                    near = MathF.Max(near, 1 - MathF.Sqrt(dx * dx + dz * dz) / (TrunkReach + 1));
            }
        }
        return near;
    }

    /// <summary>
    /// Weighted choice. roll in [0, 1) is scaled to the weight total and weights are subtracted
    /// until it goes negative, so zero-weight entries are never chosen in that loop. For weights
    /// [2, 0.8, 0, 0] and roll 0.75, point is 2.1, which leaves 0.1 then −0.7, giving index 1.
    /// </summary>
    public static byte Pick(float[] weights, float roll)
    {
        float total = weights.Sum();
        float point = roll * total;
        for (int i = 0; i < weights.Length; i++)
        {
            point -= weights[i];
            if (point < 0)
                return (byte)i;
        }
        // Reached only if rounding leaves the point at or above the total.
        return (byte)(weights.Length - 1);
    }

    /// <summary>
    /// Deterministic hash of a cell and salt into [0, 1), built from 24 bits like Scatter. Changing
    /// any multiplier or shift changes every placement in the world.
    /// </summary>
    public static float Roll((int, int, int) at, int salt)
    {
        uint h = (uint)(at.Item1 * unchecked((int)0x8da6b343) ^ at.Item2 * unchecked((int)0xd8163841) ^ at.Item3 * unchecked((int)0xcb1ab31f) ^ salt * unchecked((int)0x9e3779b9));
        h ^= h >> 15;
        h *= 0x2c1b3c6d;
        h ^= h >> 12;
        h *= 0x297a2d39;
        h ^= h >> 15;
        return (h & 0xffffff) / (float)0x1000000;
    }

    /// <summary>
    /// Two octaves of value noise. The second runs 2.3 times finer, with its own offset and salt.
    /// Weights of 0.7 and 0.3 keep the sum in [0, 1).
    /// </summary>
    public static float Noise(float x, float z, int salt)
        => 0.7f * Value(x, z, salt) + ClumpCardsFrom * Value(x * 2.3f + 17.1f, z * 2.3f - 5.3f, salt + 1);

    /// <summary>
    /// Lattice value noise. Lattice corners are hashed by Roll with Y = 0, and the corners are
    /// blended with smoothstep weights.
    /// </summary>
    private static float Value(float x, float z, int salt)
    {
        int ix = (int)MathF.Floor(x);
        int iz = (int)MathF.Floor(z);
        float fx = x - ix;
        float fz = z - iz;
        fx = fx * fx * (3 - 2 * fx);
        fz = fz * fz * (3 - 2 * fz);
        static float Cell(int x, int z, int salt)
            => Roll((x, 0, z), salt);
        float top = Cell(ix, iz, salt) + ((Cell(ix + 1, iz, salt) - Cell(ix, iz, salt)) * fx);
        float bottom = Cell(ix, iz + 1, salt)
            + ((Cell(ix + 1, iz + 1, salt) - Cell(ix, iz + 1, salt)) * fx);
        return top + ((bottom - top) * fz);
    }
}
