/*
 * Maps each block to a MaterialLook: which photographed texture, if any, covers its top and sides,
 * whether a code-drawn layer stays over it, how it is cut and toned, and its surface values. Of
 * runs three steps in a fixed order, each copying the look with `with`: Drawn picks texture, cut
 * and tone; Varied adds variation, tiling and soft edges; Shone sets roughness, metal, sheen,
 * gloss, dampness, translucency and glints. OfPiece builds the building-piece layers apart from
 * those steps. Table and SoftEdgesById lay the results out per registry id. Every key lookup
 * compares ordinally, so keys must match case exactly.
 */
using Brarato.Core.World;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Core.Display.Textures;

/// <summary>
/// Photographed materials for the displayed world. A block with an entry here
/// is drawn from the Polyhaven assets rather than from the block-art stock, with
/// its shape left procedural; a block without one keeps the plain material
/// (stone, iron, the made things).
/// </summary>
public static class MaterialLooks
{
    /// <summary>
    /// Texture names of the photographs. Photo puts them in the top and side slots without a code
    /// layer, and LaidOver puts one in both with a code layer kept. Several block keys share one
    /// photograph and differ only in tone.
    /// </summary>
    private const string Grass = "grass_ground", Moss = "forest_leaves_02", Earth = "dirt_floor";
    private const string Peat = "forest_ground_05", Mud = "brown_mud_02", Clay = "mud_cracked_dry_03";
    private const string Sand = "sand_01", Gravel = "clean_pebbles", Snow = "snow_02", Ash = "burned_ground_01";
    private const string Layered = "cliff_side", Speckled = "rock_08", Dark = "dark_rock_02";
    private const string Rubble = "gray_rocks", DryStone = "castle_wall_slates", LaidStone = "stone_wall";
    private const string WallStone = "stone_brick_wall_001", Dressed = "medieval_blocks_03";
    private const string RoofTiles = "roof_tiles_14";
    private const string Bark = "bark_willow_02", Grain = "dark_wood", GreenMetal = "green_metal_rust", Iron = "metal_plate_02";

    /// <summary>The built pieces' wood tones, by layer.</summary>
    private static readonly float[] PieceTones = [1.01f, 1.01f, 1.04f, 1.02f, 1.01f, 1.05f, 1.07f];

    /// <summary>The ores and the seen minerals.</summary>
    public static IReadOnlySet<string> OresAndMinerals { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "block13", "hoard_cache", "red_hald_ore", "brassy_ore", "bog_ore", "coal",
        "lisk_ore", "ostrel_ore", "kael_ore", "imber_vein", "fools_gold",
        "imber_gravel", "lisk_gravel", "red_rudane_ore", "rudane_nuggets",
        "black_hald_ore", "morv_ore", "vairn_ore", "brann_ore", "ostrel_needles",
        "cinnabar", "tordane_ore", "seralt_gravel", "oriax_ore", "quartz_vein",
        "kolm_crystals", "bressim_gems", "quessa_crystals", "velk_cubes", "olivine",
        "graphite", "pipe_rock", "rock_salt", "bitter_salt", "soda_crust",
        "boron_crust", "cave_crust", "phosphate_rock", "drusk_nodules", "green_crust",
        "zarn_crust", "salt_crust", "glassy_float", "blue_float", "plaster_stone",
    };

    /// <summary>The ground's soft edge, on the code-noise grounds the big photographs never meet.</summary>
    private static readonly HashSet<string> SoftCodeGrounds = new(StringComparer.Ordinal)
    {
        "crimson_turf", "vent_rock", "glass_grit",
    };

    /// <summary>
    /// Tone per ore or mineral key, read only for blocks that OreMarks recognises;
    /// GetValueOrDefault gives a key missing here a neutral 1.
    /// </summary>
    private static readonly Dictionary<string, float> OreTones = new Dictionary<string, float>(StringComparer.Ordinal)
    {
        ["red_hald_ore"] = 1.09f,
        ["brassy_ore"] = 0.93f,
        ["bog_ore"] = 1.05f,
        ["coal"] = 1.23f,
        ["lisk_ore"] = 1.20f,
        ["ostrel_ore"] = 1.10f,
        ["kael_ore"] = 1.01f,
        ["green_crust"] = 0.93f,
        ["imber_gravel"] = 0.96f,
        ["lisk_gravel"] = 1.15f,
        ["red_rudane_ore"] = 1.03f,
        ["rudane_nuggets"] = 0.80f,
        ["black_hald_ore"] = 1.22f,
        ["morv_ore"] = 1.02f,
        ["vairn_ore"] = 1.00f,
        ["brann_ore"] = 1.03f,
        ["ostrel_needles"] = 0.65f,
        ["cinnabar"] = 0.70f,
        ["tordane_ore"] = 1.04f,
        ["seralt_gravel"] = 0.95f,
        ["oriax_ore"] = 1.17f,
        ["quartz_vein"] = 0.87f,
        ["kolm_crystals"] = 1.04f,
        ["bressim_gems"] = 0.90f,
        ["quessa_crystals"] = 1.02f,
        ["velk_cubes"] = 0.80f,
        ["pipe_rock"] = 0.80f,
        ["cave_crust"] = 0.78f,
        ["phosphate_rock"] = 0.85f,
        ["drusk_nodules"] = 0.81f,
        ["glassy_float"] = 0.86f,
        ["blue_float"] = 0.78f,
        ["block13"] = 1.17f,
    };

    /// <summary>The photographs whose grains glint.</summary>
    private static readonly HashSet<string> GlintingPhotos = new(StringComparer.Ordinal)
    { Sand, Snow, Speckled };

    /// <summary>A block's photographed look, or null where it keeps the code noise.</summary>
    public static MaterialLook? Of(BlockType block)
    {
        // Drawn returns null only for blocks not drawn whole, since its default case always builds
        // a look, so Of's null means that case. Varied and Shone both read properties that Drawn
        // sets, such as Photographed and Family, so they need its look first.
        var look = Drawn(block);
        return look is null ? null : Shone(block, Varied(block, look));
    }

    /// <summary>What a block is, in whole, before its close-ups and its shine are set.</summary>
    private static MaterialLook? Drawn(BlockType block)
    {
        // Blocks not drawn whole get no look at all, and Of passes that null on without varying or
        // shining it.
        if (!block.IsDrawnWhole) return null;
        var key = block.Key;

        // Ore marks take priority over the key switch. Such a block uses its host's photograph on
        // top and sides, keeps a code layer, cuts as earth when loose and as rock otherwise, and
        // takes its tone from OreTones.
        if (OreMarks.Of(key) is { } mark)
            return new MaterialLook(mark.Host, mark.Host, CodeLayer: true, block.Loose ? CutKind.Earth : CutKind.Rock,
                null, OreTones.GetValueOrDefault(key, 1f)) { Marks = true };

        // Photo cases show the photograph with no code layer, while LaidOver cases keep one; the
        // last argument is the tone, so grassy_soil draws at 0.63.
        switch (key)
        {
            case "green_metal_roof": return LaidOver(GreenMetal, CutKind.Rock, 0.86f);

            case "still": return Photo(Iron, Iron, CutKind.Rock, 1.00f);
            // Same iron photograph and cut as still, differing only in tone: 1.24 against 1.00.
            case "hald_anvil" or "hood": return Photo(Iron, Iron, CutKind.Rock, 1.24f);

            // Grass-covered grounds put the grass or moss photograph on top and the earth
            // photograph on the sides, so a cut face shows soil.
            case "grassy_soil": return Photo(Grass, Earth, CutKind.Earth, 0.63f);
            case "moss_turf": return Photo(Moss, Earth, CutKind.Earth, 0.59f);
            case "frost_moss": return Photo(Moss, Earth, CutKind.Earth, 0.62f);
            case "soil" or "rusty_soil": return Photo(Earth, Earth, CutKind.Earth, 0.89f);
            case "peat": return Photo(Peat, Peat, CutKind.Earth, 0.69f);
            case "mire" or "fen_mud": return Photo(Mud, Mud, CutKind.Earth, 0.72f);
            case "clay": return Photo(Clay, Clay, CutKind.Earth, 0.94f);
            // The three sands share one photograph and tone; Varied lays them continuous rather
            // than turned.
            case "sand" or "rust_sand" or "black_sand":
                return Photo(Sand, Sand, CutKind.Earth, 1.04f);
            case "gravel": return Photo(Gravel, Gravel, CutKind.Earth, 1.07f);
            case "snow": return Photo(Snow, Snow, CutKind.Earth, 1.02f);
            case "black_ash": return Photo(Ash, Ash, CutKind.Earth, 1.06f);

            // Varied lays these strata continuous too; oily_sandstone uses the same layered
            // photograph, darkened to 0.85.
            case "limestone" or "sandstone": return Photo(Layered, Layered, CutKind.Rock, 0.97f);
            case "oily_sandstone": return Photo(Layered, Layered, CutKind.Rock, 0.85f);
            case "granite_like": return Photo(Speckled, Speckled, CutKind.Rock, 1.05f);
            case "rotten_rock": return Photo(Speckled, Speckled, CutKind.Rock, 0.95f);
            case "basalt_like": return Photo(Dark, Dark, CutKind.Rock, 0.87f);
            case "shale": return Photo(Dark, Dark, CutKind.Rock, 0.74f);

            // The falls of the same stone, and the laid and quarried stone.
            case "limestone_rubble" or "granite_rubble" or "basalt_rubble"
                or "sandstone_rubble" or "shale_rubble":
                return Photo(Rubble, Rubble, CutKind.Earth, 0.94f);
            // Each laid-stone case shares one photograph and differs only in tone, from 0.97 for
            // basalt to 1.02 for limestone.
            case "dry_stone": return Photo(DryStone, DryStone, CutKind.Rock, 0.98f);
            case "laid_basalt": return Photo(LaidStone, LaidStone, CutKind.Rock, 0.97f);
            case "laid_limestone": return Photo(LaidStone, LaidStone, CutKind.Rock, 1.02f);
            case "laid_sandstone": return Photo(LaidStone, LaidStone, CutKind.Rock, 0.99f);
            case "wall_stone": return Photo(WallStone, WallStone, CutKind.Rock, 0.77f);
            case "founders_stone": return Photo(Dressed, Dressed, CutKind.Rock, 1.13f);
            case "founders_dark_stone": return Photo(Dressed, Dressed, CutKind.Rock, 1.06f);
            case "deposit_box_casing": return Photo(Dressed, Dressed, CutKind.Rock, 1.15f);
            // Paving keeps a code layer over the speckled rock photograph, whereas granite_like
            // shows that photograph bare.
            case "paving": return LaidOver(Speckled, CutKind.Rock, 1.09f);
            case "avenue_paving": return LaidOver(Speckled, CutKind.Rock, 1.01f);
            case "roof_tiles": return Photo(RoofTiles, RoofTiles, CutKind.Rock, 1.05f);

            // Among the wood cases only timber is marked Turned; the founders woods and the dark
            // beams use the grain photograph instead of bark.
            case "timber": return LaidOver(Bark, CutKind.Wood, 1.12f) with { Turned = true };
            case "founders_timber": return LaidOver(Grain, CutKind.Wood, 0.95f);
            case "founders_gate" or "founders_gate_open":
                return LaidOver(Grain, CutKind.Wood, 0.89f);
            case "dark_beams": return LaidOver(Grain, CutKind.Wood, 1.01f);
            case "tree_trunk": return Photo(Bark, Bark, CutKind.Wood, 1.00f);
            case "banded_trunk": return Photo(Bark, Bark, CutKind.Wood, 1.02f);

            // Trunks not named above fall back to bark at 0.92. Every other block gets no
            // photograph, a code layer, no cut, a close-up family from FamilyOf and a neutral tone
            // of 1.
            default:
                if (block.Trunk) return Photo(Bark, Bark, CutKind.Wood, 0.92f);
                // The rest of the set carries what it is made of: its weave, its
                // wood, its rock, its skin, its frost.
                return new MaterialLook(null, null, CodeLayer: true, null, FamilyOf(block), 1f);
        }
    }

    /// <summary>
    /// What a drawn piece of a building is made of: a wood plank, a brace, the
    /// lintel-iron, a bead day, the bright pin, whose metal shines.
    /// </summary>
    public static MaterialLook OfPiece(int layer)
    {
        // Layers 0 to 6 are grain wood toned from PieceTones, with 1, 3 and 4 turned; 7 is iron
        // under a code layer; 8, 9 and any higher layer have no photograph, 9 taking weave and the
        // rest metal. A negative layer reaches the PieceTones index and throws.
        MaterialLook look = layer <= 6
            ? LaidOver(Grain, CutKind.Wood, PieceTones[layer]) with { Turned = layer is 1 or 3 or 4 }
            : layer == 7 ? LaidOver(Iron, CutKind.Rock, 1f)
            : new MaterialLook(null, null, CodeLayer: true, null, layer == 9 ? CloseUpFamily.Weave : CloseUpFamily.Metal, 1f);
        // Pieces never pass through Shone, so their surface values are set here. Layer 7 gets
        // roughness 0.45, metal 0.7 and gloss 0.7; layer 9 gets roughness 0.1 and sheen 0.6.
        // PieceSlide holds for 0 and for 5 through 8, because `and` binds tighter than `or`.
        look = look with
        {
            PieceSlide = layer is 0 or >= 5 and <= 8,
            Roughness = layer == 7 ? 0.45f : layer == 8 ? 0.9f : layer == 9 ? 0.1f : 0.8f,
            Metal = layer == 7 ? 0.7f : 0f,
            Sheen = layer == 9 ? 0.6f : 0.5f,
            GlossMetal = layer is 3 or 7 ? 0.7f : 0f,
            PhotoRoughness = layer <= 7 ? 1 : 0,
        };
        return look;
    }

    /// <summary>One look per block id in the registry (null where a block has none), then the built pieces' looks.</summary>
    public static IReadOnlyList<MaterialLook> Table(BlockRegistry blocks) =>
        blocks.All.Select(Of).Concat(Enumerable.Range(0, 10).Select(OfPiece)).ToList();

    /// <summary>The blocks whose seen cuts blend into themselves, by id.</summary>
    public static bool[] SoftEdgesById(BlockRegistry blocks) =>
        blocks.All.Select(block => Of(block)?.SoftEdges == true).ToArray();

    /// <summary>
    /// No code layer and no close-up family: the photographs alone carry the look.
    /// </summary>
    private static MaterialLook Photo(string? top, string? side, CutKind cut, float tone) =>
        new(top, side, CodeLayer: false, cut, null, tone);

    /// <summary>
    /// One photograph on both top and sides, with the code layer kept and no family.
    /// </summary>
    private static MaterialLook LaidOver(string photo, CutKind cut, float tone) =>
        new(photo, photo, CodeLayer: true, cut, null, tone);

    /// <summary>A block's own share of variation: grounds, crusts and the falls of stone vary, the standing forest barely.</summary>
    private static MaterialLook Varied(BlockType block, MaterialLook look)
    {
        var key = block.Key;
        // Clay, mire, fen mud and peat count as loose here even when the block type does not flag
        // them.
        bool loose = block.Loose || key is "clay" or "mire" or "fen_mud" or "peat";
        // The first matching arm wins, so a built block gets 0.3 even if loose, and foliage gets
        // 0.6 before the trunk test. A peat block that is not built, foliage or trunk reaches the
        // loose arm at 0.8.
        var variation = key switch
        {
            "grassy_soil" or "moss_turf" or "frost_moss" or "crimson_turf" => 1f,
            "snow" => 0.3f,
            _ when block.Built => 0.3f,
            _ when block.IsFoliage => 0.6f,
            _ when block.Trunk => 0.5f,
            _ when loose => 0.8f,
            _ => 0.5f,
        };
        // The layered strata and the sand lie continuous across the blocks: a
        // quarter turn there would be a seam. The rest keeps it.
        bool turnable = key is not ("limestone" or "sandstone" or "oily_sandstone" or "shale"
            or "sand" or "rust_sand" or "black_sand");

        // Only plain ground and rock choose their own tiling and blend fully at distance; built,
        // trunk and foliage blocks take World tiling and no far blend. So shale ends Continuous,
        // grassy_soil Turned, a built wall World.
        var plain = !block.Built && !block.Trunk && !block.IsFoliage;
        // Soft edges need a solid plain block that is no ore or mineral and is either photographed
        // or in SoftCodeGrounds; that set lets crimson_turf, vent_rock and glass_grit qualify,
        // which reach Drawn's default case.
        return look with
        {
            Variation = variation,
            Tiling = !plain ? TextureTiling.World
                : turnable ? TextureTiling.Turned
                : TextureTiling.Continuous,
            FarBlend = plain ? 1f : 0f,
            SoftEdges = plain && block.IsSolid && !OresAndMinerals.Contains(key)
                && (look.Photographed || SoftCodeGrounds.Contains(key)),
        };
    }

    /// <summary>The blocks that shine above their material, by key, or null.</summary>
    public static float? ShineAbove(string key) => key switch
    {
        "green_metal_roof" => 0.6f,
        "banner_trim" => 0.62f,
        "tar_seep" => 0.55f,
        "crystal_spire" or "ward_crystal" or "imber_vein" => 0.66f,
        _ => null,
    };

    /// <summary>A block's surface: its roughness, metal, sheen and gloss, and whether it reads damp, lit through or glinting.</summary>
    private static MaterialLook Shone(BlockType block, MaterialLook look)
    {
        var key = block.Key;
        // Tuples are roughness, metal, sheen and gloss metal. Named keys come before the cloth_,
        // trunk or timber, foliage and built fallbacks, so founders_timber gets roughness 0.55
        // rather than 0.95.
        var (roughness, metal, sheen, glossMetal) = key switch
        {
            "mire" or "fen_mud" => (0.32f, 0f, 0.50f, 0f),
            "tar_seep" => (0.20f, 0f, 0.50f, 0f),
            "snow" => (0.6f, 0f, 0.50f, 0f),
            "clay" => (0.7f, 0f, 0.50f, 0f),
            "grassy_soil" or "moss_turf" or "frost_moss" or "crimson_turf" => (0.85f, 0f, 0.50f, 0f),
            "soil" or "rusty_soil" or "peat" or "black_ash" => (0.92f, 0f, 0.50f, 0f),
            "graphite" => (0.45f, 0.25f, 0.50f, 0f),
            "coal" => (0.60f, 0f, 0.50f, 0f),
            "crystal_spire" or "imber_vein" or "ward_crystal" or "glass_cactus" or "ostrel_ore"
                or "lantern" or "beacon" => (0.30f, 0f, 0.60f, 0f),
            "rock_salt" or "bitter_salt" or "salt_crust" or "soda_crust"
                or "boron_crust" or "zarn_crust" or "cave_crust" or "green_crust" => (0.55f, 0f, 0.50f, 0f),
            "olivine" => (0.6f, 0f, 0.50f, 0f),
            "founders_timber" or "founders_gate" or "founders_gate_open" => (0.55f, 0f, 0.50f, 0f),
            "dark_beams" => (0.45f, 0f, 0.50f, 0f),
            "paving" => (0.8f, 0f, 0.50f, 0f),
            "avenue_paving" => (0.75f, 0f, 0.50f, 0f),
            "founders_stone" or "founders_dark_stone" or "deposit_box_casing" => (0.55f, 0f, 0.50f, 0f),
            "marker_inlay" => (0.4f, 0f, 0.50f, 0f),
            "roof_tiles" => (0.6f, 0f, 0.50f, 0f),
            "green_metal_roof" => (0.75f, 0.2f, 0.50f, 0.7f),
            "hald_anvil" or "hood" or "still" or "deposit_box" => (0.45f, 0.8f, 0.50f, 0f),
            "hoard_cache" => (0.8f, 0f, 0.50f, 0.8f),
            "banner_trim" => (0.95f, 0f, 0.40f, 0.8f),
            "banner_blue" => (0.95f, 0f, 0.40f, 0f),
            "inscribed_stone" or "ward_stone" or "hoist_plaque" or "conveyor_plaque" => (0.7f, 0f, 0.50f, 0f),
            _ when key.StartsWith("cloth_", StringComparison.Ordinal) => (0.95f, 0f, 0.40f, 0f),
            _ when block.Trunk || key == "timber" => (0.95f, 0f, 0.50f, 0f),
            _ when block.IsFoliage => (0.7f, 0f, 0.45f, 0f),
            _ when block.Built => (0.8f, 0f, 0.50f, 0f),
            _ => (0.9f, 0f, 0.50f, 0f),
        };
        // The shining ore marks go down gleaming.
        if (OreMarks.Of(key) is { } ore && ore.Shine == MarkShine.Metallic)
            glossMetal = 0.5f;

        // The gloss has already been forced to 0.5 by a metallic ore mark, whatever the switch arm
        // gave.
        bool plain = !block.Built && !block.Trunk && !block.IsFoliage;
        // Dampness falls only on solid plain blocks other than snow, molten rock, vent rock and
        // tar seep. Glints come from a glinting close-up family or, for plain blocks, a sand, snow
        // or speckled top photograph; granite_like glints through its speckled photograph though
        // it has no family. Here `&&` binds tighter than `||`.
        return look with
        {
            Roughness = roughness, Metal = metal, Sheen = sheen, GlossMetal = glossMetal,
            Damp = plain && block.IsSolid && key is not ("snow" or "molten_rock" or "vent_rock" or "tar_seep"),
            Translucency = block.IsFoliage ? 0.25f : 0f,
            PhotoRoughness = look.Photographed ? 1 : 0,
            Glints = look.Family is CloseUpFamily.Grains or CloseUpFamily.Crystals or CloseUpFamily.Crust or CloseUpFamily.Glassy
                || plain && look.TopPhoto is not null && GlintingPhotos.Contains(look.TopPhoto!),
        };
    }

    private static CloseUpFamily FamilyOf(BlockType block)
    {
        // Reached only from Drawn's default case, for blocks that no ore mark and no named case
        // matched.
        var key = block.Key;
        // Foliage is tested before the wood list and the key switch, so a foliage block always
        // gets Veins.
        if (block.IsFoliage) return CloseUpFamily.Veins;
        // Trunks and the listed beams, gates, benches and tables all read as fibre.
        if (block.Trunk || key is "timber" or "founders_timber" or "founders_gate"
                or "dark_beams" or "bench" or "market_stall"
                or "tester" or "sluice" or "washing_table"
                or "chemistry_bench" or "tool_bench") return CloseUpFamily.Fibre;
        // Keys that match no arm fall to RockGrit.
        return key switch
        {
            "crimson_turf" => CloseUpFamily.Blades,
            "glass_grit" or "glassy_float" or "blue_float" or "imber_gravel"
                or "lisk_gravel" or "seralt_gravel" => CloseUpFamily.Grains,
            "crystal_spire" or "imber_vein" or "kolm_crystals" or "quessa_crystals"
                or "bressim_gems" or "vairn_ore" or "rock_salt" or "bitter_salt"
                or "quartz_vein" or "velk_cubes" or "fools_gold" or "cinnabar" or "olivine" => CloseUpFamily.Crystals,
            "salt_crust" or "zarn_crust" or "soda_crust" or "boron_crust"
                or "cave_crust" or "green_crust" or "plaster_stone" => CloseUpFamily.Crust,
            "tar_seep" or "glass_cactus" or "graphite" => CloseUpFamily.Smooth,
            "hald_anvil" or "hood" or "green_metal_roof" or "still" or "deposit_box" => CloseUpFamily.Metal,
            "banner_blue" or "banner_trim" => CloseUpFamily.Weave,
            "hoist_plaque" or "conveyor_plaque" or "inscribed_stone" or "ward_stone"
                or "marker_inlay" or "founders_stone" or "founders_dark_stone"
                or "deposit_box_casing" or "paving" or "avenue_paving" => CloseUpFamily.Tooled,
            "ward_crystal" or "lantern" or "beacon" => CloseUpFamily.Glassy,
            _ when key.StartsWith("cloth_", StringComparison.Ordinal) => CloseUpFamily.Weave,
            _ => CloseUpFamily.RockGrit, // the ores and minerals wear theirs mostly on the faces
        };
    }
}
