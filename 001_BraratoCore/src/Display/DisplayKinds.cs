/*
 * Display choices as enums: ground cover, cutout edges, edge smoothing, graphics levels and
 * quality, temporal method, tree form and water kind. DisplayKindNames adds second names as static
 * extension properties, while TreeForm keeps its second names as members that share values. Values
 * follow declaration order from zero, so inserting a member shifts every later value; appending
 * keeps them.
 */
namespace Brarato.Core.Display;

/// <summary>
/// Held in a byte, so it has room for 256 members; each value is its position in this list,
/// starting at Grass as zero.
/// </summary>
public enum CoverKind : byte
{
    Grass,
    Fern,
    Flower,
    Brush,
    Weed,
    Moss,
    Stone,
    Twig,
    Litter,
    Clump,
    DryGrass,
    Heather,
    FrostMoss,
    LichenStone,
    Sedge,
    Reed,
    Sphagnum,
    DuneGrass,
    Shell,
    Driftwood,
    RedStone,
    Succulent,
    RedGrass,
    RedFern,
    RedBrush,
    AshPebble,
    EmberMoss,
    Crystal,
    Crust,
    SaltCrystal,
    Sprout,
    StainedStone,
    MeadowGrass,
    MeadowStems,
    Dandelion,
    Bromeliad,
    Orchid,
    Heliconia,
    GlossyLeaf,
    YoungPalm,
    BigFlower,
    LilyPad,
    Waterweed,
}

/// <summary>Other names of display kinds. Properties rather than members, so the enums' values and names stay one each.</summary>
public static class DisplayKindNames
{
    /// <summary>
    /// Written like members, as CoverKind.Algae, but Enum.Parse, Enum.TryParse and Enum.GetNames
    /// know nothing of these names, so text read by name must use CoverKind's own member names.
    /// </summary>
    extension(CoverKind)
    {
        public static CoverKind Algae => CoverKind.Waterweed;
        public static CoverKind BareWood => CoverKind.Driftwood;
        public static CoverKind BeachPebbles => CoverKind.AshPebble;
        public static CoverKind Bracken => CoverKind.Fern;
        public static CoverKind BurgundyStalks => CoverKind.RedBrush;
        public static CoverKind CaveMoss => CoverKind.FrostMoss;
        public static CoverKind Crystals => CoverKind.Crystal;
        public static CoverKind DesertStemsRed => CoverKind.RedGrass;
        public static CoverKind FernAndFlowers => CoverKind.BigFlower;
        public static CoverKind Flowers => CoverKind.Flower;
        public static CoverKind GrapeLeaves => CoverKind.GlossyLeaf;
        public static CoverKind GrayRocks => CoverKind.Stone;
        public static CoverKind GreyLichen => CoverKind.LichenStone;
        public static CoverKind Lavender => CoverKind.Orchid;
        public static CoverKind Leaves => CoverKind.Litter;
        public static CoverKind Lichen => CoverKind.Crust;
        public static CoverKind LowShrub => CoverKind.Heather;
        public static CoverKind MarshCotton => CoverKind.Sphagnum;
        public static CoverKind MarshStalks => CoverKind.Sedge;
        public static CoverKind Meadow => CoverKind.MeadowGrass;
        public static CoverKind PineNeedles => CoverKind.Clump;
        public static CoverKind PitchStones => CoverKind.StainedStone;
        public static CoverKind RainforestFlowers => CoverKind.Heliconia;
        public static CoverKind RedMoss => CoverKind.EmberMoss;
        public static CoverKind RedPurpleGrass => CoverKind.RedFern;
        public static CoverKind SandyRocks => CoverKind.RedStone;
        public static CoverKind Shells => CoverKind.Shell;
        public static CoverKind ShortGrass => CoverKind.MeadowStems;
        public static CoverKind Shrub => CoverKind.Brush;
        public static CoverKind Sprouts => CoverKind.Sprout;
        public static CoverKind Straw => CoverKind.DryGrass;
        public static CoverKind Succulents => CoverKind.Succulent;
        public static CoverKind Sugarcane => CoverKind.Reed;
        public static CoverKind SwordlikeLeaves => CoverKind.Dandelion;
        public static CoverKind Tulips => CoverKind.Bromeliad;
        public static CoverKind Twigs => CoverKind.Twig;
        public static CoverKind VeldtGrass => CoverKind.DuneGrass;
        public static CoverKind WetRocks => CoverKind.SaltCrystal;
    }

    extension(CutoutEdges)
    {
        public static CutoutEdges Cutout => CutoutEdges.Whole;
    }

    extension(EdgeSmoothingLevel)
    {
        // Taa and Ultra both give Temporal, so once stored the value turns back only into Temporal
        // and which second name was used is lost.
        public static EdgeSmoothingLevel Taa => EdgeSmoothingLevel.Temporal;
        public static EdgeSmoothingLevel Ultra => EdgeSmoothingLevel.Temporal;
    }

    extension(GraphicsQuality)
    {
        public static GraphicsQuality Better => GraphicsQuality.Medium;
    }

    extension(TemporalWay)
    {
        public static TemporalWay TaaAlgorithm => TemporalWay.Taa;
        public static TemporalWay FsrTemporalUpscaler => TemporalWay.Fsr2;
    }

    extension(WaterKind)
    {
        // Ocean and Salt are both Sea; nothing tells them apart after assignment.
        public static WaterKind Ocean => WaterKind.Sea;
        public static WaterKind Salt => WaterKind.Sea;
    }
}

public enum CutoutEdges
{
    Blended,
    Whole,
}

public enum EdgeSmoothingLevel
{
    Off,
    Quick,
    TwoSamples,
    FourSamples,
    Temporal,
}

/// <summary>
/// Same four-step shape as GraphicsQuality, but its lowest step is Off rather than Lowest; the two
/// are distinct types and need a cast between them.
/// </summary>
public enum GraphicsLevel
{
    Off,
    Low,
    Medium,
    High,
}

public enum GraphicsQuality
{
    Lowest,
    Low,
    Medium,
    High,
}

public enum TemporalWay
{
    Taa,
    Fsr2,
}

public enum TreeForm
{
    Lantern,
    Pine,
    Weeper,
    Lodgepole,
    Puffball,
    FanGiant,
    Palm,
    Snag,
    Cactus,
    Banyan,
    /// <summary>
    /// Unlike the properties above, these are real members: they parse by name and appear in
    /// Enum.GetNames, and a value such as Pine may print as either Pine or Evergreen.
    /// </summary>
    Saplings = Puffball, Standard = Lantern, Evergreen = Pine, Banded = FanGiant, Bent = Palm, Climber = Weeper,
}

public enum WaterKind
{
    River,
    Swamp,
    Sea,
    HighLake,
    Stream,
}
