using System.Linq;

namespace Brarato.Core.Display;

/// <summary>How trees are drawn per level, and the tree species with the
/// sizes of their pictures.</summary>
public static class Trees
{
    /// <summary>
    /// Any level other than Low, Medium or High yields null, so callers must handle a missing
    /// result.
    /// </summary>
    public static TreeSettings For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new TreeSettings(8f, 24f, 0f, 64f),
        GraphicsLevel.Medium => new TreeSettings(16f, 32f, 16f, 100f),
        GraphicsLevel.High => new TreeSettings(32f, 96f, 48f, 160f),
        _ => null,
    };

    /// <summary>
    /// Its square, 1296, is the value both banyan entries pass in the same position.
    /// </summary>
    public const int BanyanReach = 36;

    /// <summary>Picture variants per species.</summary>
    public const int PictureVariants = 4;

    /// <summary>
    /// Equals the height PictureMetresOf gives to the species it does not single out.
    /// </summary>
    public const float PictureMetres = 8;

    public const float PictureFootShare = 0.0375f;

    public const int CanopyReach2 = 5;

    /// <summary>The tree species; a variant's species is the variant
    /// divided by <see cref="PictureVariants"/>.</summary>
    public static System.Collections.Generic.IReadOnlyList<TreeSpecies> Species { get; private set; }
        = new[]
        {
            new TreeSpecies("tree_trunk", "leaves", TreeForm.Lantern, 5, -2, 3, 0),
            new TreeSpecies("dark_trunk", "cyan_needles", TreeForm.Pine, 9, -6, 2, 1),
            new TreeSpecies("dark_trunk", "tendrils", TreeForm.Weeper, 20, -7, 3, 2),
            new TreeSpecies("dark_trunk", "lodgepole_needles", TreeForm.Lodgepole, 2, -5, 2, 6),
            new TreeSpecies("tree_trunk", "amber_puffs", TreeForm.Puffball, 3, 0, 2, 0),
            new TreeSpecies("banded_trunk", "magenta_fronds", TreeForm.FanGiant, 10, 0, 1, 3),
            new TreeSpecies("banded_trunk", "teal_fronds", TreeForm.Palm, 8, -1, 1, 7),
            new TreeSpecies("char_trunk", "", TreeForm.Snag, 0, 0, 0, 4),
            new TreeSpecies("glass_cactus", "", TreeForm.Cactus, 0, 0, 0, 0),
            new TreeSpecies("tree_trunk", "red_banyan_leaves",
                TreeForm.Banyan, 1296, -2, 9, 5),
            new TreeSpecies("dark_trunk", "leaves", TreeForm.Puffball,
                3, 0, 2, 1),
        };

    /// <summary>The pictured species (the bare ones have no pictures).</summary>
    public static int[] Pictured { get; private set; }
        = Enumerable.Range(0, Species.Count).Where(s => !Species[s].Bare).ToArray();

    /// <summary>Index of the banyan species the look test added (-1: none).</summary>
    public static int Banyan { get; private set; } = -1;

    /// <summary>Look test: with "banyan", appends a banyan-form species once,
    /// then rebuilds the derived tables.</summary>
    public static void LookTest(string name)
    {
        // Only the name "banyan" acts, and only once; later calls and other names change nothing.
        if (name != "banyan" || Banyan >= 0) { return; }
        // A new array is built, so a Species list read earlier keeps its old entries.
        var species = Species.Concat(new[]
        {
            new TreeSpecies("banded_trunk", "amber_puffs",
                TreeForm.Banyan, 1296, -2, 9, 5),
        }).ToArray();
        Species = species;
        // With the eleven built-in entries, the added species lands at index 11.
        Banyan = species.Length - 1;
        // Pictured is a snapshot and must be rebuilt; otherwise PictureCell would find no index
        // for the new species.
        Pictured = Enumerable.Range(0, Species.Count)
            .Where(s => !Species[s].Bare).ToArray();
    }

    /// <summary>Texture cell of a variant among the pictured species.</summary>
    public static int PictureCell(int variant)
        => System.Array.IndexOf(Pictured, variant / PictureVariants)
            * PictureVariants + variant % PictureVariants;

    /// <summary>Metres a variant's picture stands tall.</summary>
    public static float PictureMetresOf(int variant)
    {
        // For example, variant 22 is species 5, slot 2.
        var species = variant / PictureVariants;
        // The form is tested before any index, so both the built-in banyan at 9 and an added one
        // get 40.
        if (Species[species].Form == TreeForm.Banyan) { return 40f; }
        if (species == 5) { return 18f; }
        // Species 2 and 3 are the Weeper and Lodgepole entries.
        return species is 2 or 3
            ? 13f
            : 8f;
    }

    /// <summary>The reference length of a variant's picture.</summary>
    public static int ReferenceLength(int variant)
    {
        var species = variant / PictureVariants;
        int height;
        if (species == 1)
        {
            height = 8 + variant % PictureVariants;
        }
        else if (species == 2)
        {
            // The slot taken mod 3 gives 0,1,2,0, so the lengths run 12, 14, 16, 12.
            height = 12 + 2 * (variant % PictureVariants % 3);
        }
        else if (species == 3)
        {
            // Lengths run 14 to 20 in steps of 2.
            height = 14 + 2 * (variant % PictureVariants);
        }
        else if (species == 4)
        {
            // Lengths alternate 3, 4, 3, 4.
            height = 3 + variant % PictureVariants % 2;
        }
        else if (species == 5)
        {
            height = 22 + variant % PictureVariants;
        }
        else if (species == 6)
        {
            // Lengths run 5, 6, 7, 5.
            height = 5 + variant % PictureVariants % 3;
        }
        else
        {
            var entry = Species[species];
            // Matching by form also covers a banyan added by LookTest; the dark-trunk Puffball is
            // species 10.
            if (entry.Form == TreeForm.Banyan)
            { height = 14 + variant % PictureVariants; }
            else if (entry is { Form: TreeForm.Puffball, Trunk: "dark_trunk" })
            { height = 4 + variant % PictureVariants % 3; }
            else
            { height = 6 + variant % PictureVariants; }
        }
        // For example, variant 5 gives length 9, ReferenceHeight (9 + 2.3) * 0.5 = 5.65 and
        // PictureTopShare (5.65 - 0.35) / 8 = 0.6625.
        return height;
    }

    /// <summary>Share of a picture's height that lies under its reference
    /// height, less a small lift.</summary>
    public static float PictureTopShare(int variant)
        => (ReferenceHeight(variant) - 0.35f)
            / PictureMetresOf(variant);

    /// <summary>Height of a picture's reference.</summary>
    public static float ReferenceHeight(int variant)
        => (ReferenceLength(variant) + 2.3f) * 0.5f;

    /// <summary>0 for the forms whose pictures stand on a side face, 1 for
    /// the rest.</summary>
    public static float PictureFlatFromAbove(int variant)
    {
        // The test goes by form, so an added species follows the same rule.
        var form = Species[variant / PictureVariants].Form;
        return form is TreeForm.Lantern
            or TreeForm.FanGiant or TreeForm.Palm ? 0f : 1f;
    }

    /// <summary>Shape names that count as natural growth.</summary>
    public static System.Collections.Generic.IReadOnlySet<string> NaturalShapes { get; }
        = new System.Collections.Generic.HashSet<string>
        {
            "bush", "caps", "crystal", "bulb", "reeds", "pods", "weed", "moss", "shoot",
        };
}
