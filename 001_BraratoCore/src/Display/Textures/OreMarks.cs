/*
 * Maps each ore name to an OreMark that describes how the deposit shows on its host rock, and
 * turns a shine class into a specular strength. All lookups read one private static table, which
 * is built once when the type initialises and is not changed by any code here, so Of and Keys can
 * be called in any order. Of returns null for a name missing from the table, because
 * GetValueOrDefault yields the default of the reference type OreMark. ShineOf gives 1 for
 * Metallic, 0.8 for Glassy and 0 for any other value, Dull included; coal's Glassy shine, for
 * example, comes out as 0.8.
 */
namespace Brarato.Core.Display.Textures;

/// <summary>An ore's look on its host rock: the mark kind, its size in metres, the share of
/// the surface it covers, its lift, its colour tint and its shine.</summary>
public sealed record OreMark(
    string Host, MarkKind Kind, float Metres, float Share, float Lift,
    float Red, float Green, float Blue, MarkShine Shine);

/// <summary>The world's ore vocabulary: each name's host rock and the deposit's look on that
/// host.</summary>
public static class OreMarks
{
    private const string Layered = "cliff_side";
    private const string Speckled = "rock_08";
    private const string Dark = "dark_rock_02";
    private const string Rubble = "gray_rocks";
    private const string Mud = "brown_mud_02";
    private const string Gravel = "clean_pebbles";
    private const string Sand = "sand_01";
    private const string Earth = "dirt_floor";

    /// <summary>
    /// Keys are matched with the ordinal comparer, so a lookup must match case and characters
    /// exactly: "Coal" finds nothing, while "coal" finds its entry. Each entry is set through the
    /// indexer rather than Add, so a repeated key would quietly replace the earlier record instead
    /// of throwing at initialisation. The bare integer literals 1 in some tint slots convert
    /// implicitly to 1f. Share runs from 0.03 for pipe_rock up to 1.0, and 1.0 is used only by the
    /// Veins and Shells entries block13, ostrel_ore and quartz_vein.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, OreMark> All =
        new(System.StringComparer.Ordinal)
        {
            ["red_hald_ore"] = new("cliff_side", MarkKind.Flecks, 0.04f, 0.45f, 0.70f, 0.9f, 0.95f, 1.10f, MarkShine.Metallic),
            ["brassy_ore"] = new("rock_08", MarkKind.Grains, 0.02f, 0.4f, 0.8f, 1.12f, 1.0f, 0.72f, MarkShine.Metallic),
            ["lisk_ore"] = new("rock_08", MarkKind.Grains, 0.024f, 0.35f, 0.24f, 1.0f, 0.96f, 0.92f, MarkShine.Metallic),
            ["black_hald_ore"] = new("dark_rock_02", MarkKind.Grains, 0.016f, 0.45f, 0.36f, 0.98f, 0.98f, 1.03f, MarkShine.Metallic),
            ["kael_ore"] = new("dark_rock_02", MarkKind.Cubes, 0.04f, 0.4f, 0.74f, 0.98f, 1.0f, 1.04f, MarkShine.Metallic),
            ["fools_gold"] = new("rock_08", MarkKind.Cubes, 0.035f, 0.35f, 0.72f, 1.1f, 1.04f, 0.82f, MarkShine.Metallic),
            ["morv_ore"] = new("dark_rock_02", MarkKind.Blades, 0.045f, 0.45f, 0.68f, 0.97f, 0.99f, 1.05f, MarkShine.Metallic),
            ["ostrel_needles"] = new("dark_rock_02", MarkKind.Needles, 0.06f, 0.3f, 0.72f, 1.12f, 1.02f, 0.78f, MarkShine.Metallic),
            ["rudane_nuggets"] = new("rock_08", MarkKind.Nuggets, 0.06f, 0.4f, 0.7f, 1.08f, 0.96f, 0.88f, MarkShine.Metallic),
            ["vairn_ore"] = new("dark_rock_02", MarkKind.Crystals, 0.045f, 0.3f, 0.62f, 0.95f, 1.0f, 1.10f, MarkShine.Metallic),
            ["block13"] = new("dark_rock_02", MarkKind.Veins, 0.035f, 1.0f, 0.34f, 0.95f, 0.94f, 1.12f, MarkShine.Metallic),
            ["bog_ore"] = new("brown_mud_02", MarkKind.Nodules, 0.07f, 0.45f, 0.62f, 1.10f, 0.92f, 0.80f, MarkShine.Dull),
            ["coal"] = new("dark_rock_02", MarkKind.Bands, 0.04f, 0.2f, 0.58f, 1.0f, 1.0f, 1.03f, MarkShine.Glassy),
            ["ostrel_ore"] = new("dark_rock_02", MarkKind.Shells, 0.12f, 1.0f, 0.50f, 1, 1, 1, MarkShine.Glassy),
            ["oriax_ore"] = new("dark_rock_02", MarkKind.Nodules, 0.05f, 0.45f, 0.38f, 1, 1, 1, MarkShine.Glassy),
            ["brann_ore"] = new("rock_08", MarkKind.Blades, 0.07f, 0.4f, 0.64f, 1, 1, 0.98f, MarkShine.Glassy),
            ["red_rudane_ore"] = new("dark_rock_02", MarkKind.Crystals, 0.04f, 0.3f, 0.55f, 1.16f, 0.88f, 0.88f, MarkShine.Glassy),
            ["cinnabar"] = new("rock_08", MarkKind.Grains, 0.018f, 0.4f, 0.62f, 1.18f, 0.88f, 0.86f, MarkShine.Glassy),
            ["tordane_ore"] = new("rock_08", MarkKind.Crystals, 0.05f, 0.3f, 0.67f, 1.02f, 1.01f, 0.95f, MarkShine.Glassy),
            ["kolm_crystals"] = new("rock_08", MarkKind.Crystals, 0.08f, 0.35f, 0.64f, 1.06f, 0.98f, 0.97f, MarkShine.Glassy),
            ["bressim_gems"] = new("dark_rock_02", MarkKind.Crystals, 0.05f, 0.22f, 0.58f, 0.92f, 1.10f, 0.95f, MarkShine.Glassy),
            ["quessa_crystals"] = new("rock_08", MarkKind.Cubes, 0.05f, 0.3f, 0.64f, 1, 1, 1.01f, MarkShine.Glassy),
            ["velk_cubes"] = new("rock_08", MarkKind.Cubes, 0.06f, 0.3f, 0.60f, 1.05f, 0.94f, 1.10f, MarkShine.Glassy),
            ["quartz_vein"] = new("rock_08", MarkKind.Veins, 0.04f, 1.0f, 0.7f, 1, 1, 1, MarkShine.Glassy),
            ["cave_crust"] = new("dark_rock_02", MarkKind.Tufts, 0.03f, 0.5f, 0.7f, 1, 1, 1, MarkShine.Glassy),
            ["phosphate_rock"] = new("cliff_side", MarkKind.Nodules, 0.06f, 0.4f, 0.62f, 1, 1, 1, MarkShine.Dull),
            ["drusk_nodules"] = new("rock_08", MarkKind.Nodules, 0.045f, 0.45f, 0.38f, 1.05f, 0.96f, 1.04f, MarkShine.Dull),
            ["green_crust"] = new("rock_08", MarkKind.Stain, 0.15f, 0.5f, 0.6f, 0.96f, 1.06f, 0.96f, MarkShine.Dull),
            ["pipe_rock"] = new("gray_rocks", MarkKind.Specks, 0.008f, 0.03f, 0.75f, 1, 1, 1, MarkShine.Dull),
            ["imber_gravel"] = new("clean_pebbles", MarkKind.Flecks, 0.015f, 0.25f, 0.82f, 1.2f, 1.02f, 0.6f, MarkShine.Metallic),
            ["lisk_gravel"] = new("clean_pebbles", MarkKind.Grains, 0.012f, 0.3f, 0.2f, 1.0f, 1.0f, 1.0f, MarkShine.Metallic),
            ["seralt_gravel"] = new("sand_01", MarkKind.Grains, 0.01f, 0.25f, 0.8f, 0.98f, 1.0f, 1.03f, MarkShine.Metallic),
            ["glassy_float"] = new("dirt_floor", MarkKind.Chips, 0.025f, 0.35f, 0.28f, 1, 1, 1, MarkShine.Glassy),
            ["blue_float"] = new("dirt_floor", MarkKind.Chips, 0.03f, 0.35f, 0.64f, 0.95f, 0.98f, 1.06f, MarkShine.Dull),
        };

    /// <summary>The host-rock look for an ore key; an unlisted ore attaches nothing.</summary>
    public static OreMark Of(string key) => All.GetValueOrDefault(key);

    /// <summary>
    /// Exposes the table's own key collection as a read-only sequence, so every name it yields
    /// resolves through Of to a non-null record. Dictionary does not promise any order, so callers
    /// should not rely on these names coming back sorted or in the order they are written above.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> Keys => All.Keys;

    /// <summary>The specular strength a shine is issued at.</summary>
    public static float ShineOf(MarkShine shine) => shine switch
    {
        MarkShine.Metallic => 1f,
        MarkShine.Glassy => 0.8f,
        _ => 0f,
    };
}
