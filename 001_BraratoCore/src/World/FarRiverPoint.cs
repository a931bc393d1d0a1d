namespace Brarato.Core.World;

/// <summary>
/// One river-course vertex on a far tile. <paramref name="Index"/> is its position
/// along the course <paramref name="Course"/> (0-based).
/// </summary>
/// <param name="Lip">Marks a lip point of the course.</param>
/// <param name="InLake">True where the course crosses a lake.</param>
/// <param name="White">Foam amount at this point.</param>
public readonly record struct FarRiverPoint(
    int Course,
    int Index,
    float X,
    float Z,
    float Half,
    float Level,
    bool Breaks,
    bool Lip = false,
    bool InLake = false,
    float White = 0f);

/// <summary>
/// A forest entry of a far tile.
/// </summary>
public readonly record struct FarForest(int Row, float Cover, int CanopyBlocks)
{
    /// <summary>
    /// True if a forest grows here.
    /// </summary>
    public bool Grows => Row >= 0 && Cover > 0f;
}
