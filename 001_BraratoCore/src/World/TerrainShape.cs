namespace Brarato.Core.World.Meshing;

/// <summary>How the ground is drawn: as cubes, as a sharp shaped surface, or smoothed.</summary>
public enum TerrainShape
{
    Cubes,
    Sharp,
    Smooth,
    Flat,
    None = Cubes,
    Double = Smooth,
}
