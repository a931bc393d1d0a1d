namespace Brarato.Core.Display;

/// <summary>
/// Stored as a byte, with at most 256 kinds; Grass is the zero value.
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

public enum CutoutEdges
{
    Blended,
    Whole,
}

/// <summary>
/// Off is zero, so a default means no edge smoothing.
/// </summary>
public enum EdgeSmoothingLevel
{
    Off,
    Quick,
    TwoSamples,
    FourSamples,
    Temporal,
}

/// <summary>
/// Off is zero, so a default level turns the feature off.
/// </summary>
public enum GraphicsLevel
{
    Off,
    Low,
    Medium,
    High,
}

/// <summary>
/// Lowest is zero, so a default quality is the lowest.
/// </summary>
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
}

public enum WaterKind
{
    River,
    Swamp,
    Sea,
    HighLake,
    Stream,
}
