/*
 * Texture description enums: close-up family, cut kind, marks, their shine, and how a texture
 * tiles.
 */
namespace Brarato.Core.Display.Textures;

public enum CloseUpFamily
{
    Blades,
    Grains,
    RockGrit,
    Crystals,
    Crust,
    Smooth,
    Veins,
    Fibre,
    Metal,
    Weave,
    Tooled,
    Glassy,
}

public enum CutKind
{
    Rock,
    Earth,
    Wood,
    Glassy,
}

public enum MarkKind
{
    Flecks,
    Grains,
    Cubes,
    Needles,
    Crystals,
    Nodules,
    Nuggets,
    Veins,
    Bands,
    Blades,
    Shells,
    Stain,
    Chips,
    Tufts,
    Specks,
}

public enum MarkShine
{
    Dull,
    Glassy,
    Metallic,
}

public enum TextureTiling
{
    Fixed,
    Free,
    AlongBeds,
    /// <summary>
    /// World, Turned and Continuous share the first three values, so a parsed alias cannot be told
    /// from its target.
    /// </summary>
    World = Fixed,
    Turned = Free,
    Continuous = AlongBeds,
}
