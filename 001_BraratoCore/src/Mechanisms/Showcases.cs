using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// How the happy-path showcases sit in the world: which way a trough runs, which way it faces,
/// which columns it covers. The placement arithmetic the showcases share is computed once, here.
/// </summary>
public static class Showcases
{
    /// <summary>
    /// How far the head of a running trough sits above the face it feeds.
    /// </summary>
    public const int HoistDepth = 200;

    /// <summary>
    /// How many steps of conveyor a showcase run has before its hopper face.
    /// </summary>
    public const int ConveyorSteps = 10;

    /// <summary>
    /// The least flow speed a showcase trough runs at, in metres a second.
    /// </summary>
    public const double LeastFlowMps = 1d;

    /// <summary>
    /// How far apart two running troughs sit, edge to edge.
    /// </summary>
    public const int Apart = 8;

    /// <summary>
    /// How far upstream the rundown of a second trough puts its own block.
    /// </summary>
    public const int RiverBack = -8;

    /// <summary>
    /// The yaw a step of <paramref name="way"/> reads as, in radians from zero up to a full turn:
    /// zero along negative Z, a quarter turn along negative X.
    /// </summary>
    public static float YawOf((int X, int Z) way)
    {
        // Negating both parts puts zero at (0, -1) and a quarter turn at (-1, 0). For example, (0,
        // 1) reads as Pi, and (1, 0) reads as -Pi/2 before the wrap below.
        var a = float.Atan2(-way.X, -way.Z);
        // Atan2 returns values from -Pi to Pi, so negative angles gain a full turn. That maps (1,
        // 0) to 3Pi/2 and keeps every result in [0, 2Pi).
        return a < 0 ? a + 2 * float.Pi : a;
    }

    /// <summary>
    /// The smallest rectangle of columns holding both ends of a run from <paramref name="feet"/>:
    /// columns <paramref name="columnFrom"/> to <paramref name="columnTo"/> along
    /// <paramref name="along"/>, lanes <paramref name="laneFrom"/> to <paramref name="laneTo"/>
    /// across <paramref name="across"/>.
    /// </summary>
    /// <remarks>
    /// Only the two corner columns are taken, so <paramref name="along"/> and
    /// <paramref name="across"/> are meant as unit steps along the axes.
    /// </remarks>
    [SuppressMessage("ReSharper", "ParameterHidesMember")]
    public static ColumnArea Area(BlockPos feet, (int X, int Z) along, (int X, int Z) across, int columnFrom, int columnTo,
        int laneFrom, int laneTo)
    {
        (int X, int Z) Of(int column, int lane) =>
            (feet.X + column * along.X + lane * across.X, feet.Z + column * along.Z + lane * across.Z);

        // Only the two corner columns are computed, which holds only while along and across are
        // unit steps on the axes.
        var (x0, z0) = Of(columnFrom, laneFrom);
        var (x1, z1) = Of(columnTo, laneTo);
        // Min and Max order the corners, so a negative step still gives MinX <= MaxX. For example,
        // feet (10, 5), along (-1, 0), across (0, 1), columns 0 to 3 and lanes 0 to 1 give corners
        // (10, 5) and (7, 6), so the area is (7, 5, 10, 6).
        return new ColumnArea(Math.Min(x0, x1), Math.Min(z0, z1), Math.Max(x0, x1), Math.Max(z0, z1));
    }

    /// <summary>
    /// The middle of the column the feet stand in, at the height of the feet.
    /// </summary>
    public static Vector3 Standing(BlockPos feet) => new(feet.X + 0.5f, feet.Y, feet.Z + 0.5f);
}
