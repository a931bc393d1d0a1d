using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// The x-ray view's material modes and the outline of the nose cover's collider it draws.
/// </summary>
public static class XrayPalette
{
    /// <summary>The skin's metal when the x-ray cut culls everything past the ship's centre line.</summary>
    public const string CenterlineCull = "centerline_cull";

    /// <summary>The skin's metal without a lofted shell to cut.</summary>
    public const string Plain = "plain";

    /// <summary>Row spacing of the collider outline, in metres.</summary>
    public const float RowStep = 0.25f;

    /// <summary>Bands of the collider's upper half (the side the x-ray view draws) and of its lower half.</summary>
    public const int TopBands = 16, BottomBands = 8;

    /// <summary>The collider stands one row step outside the nose disc.</summary>
    public static float ColliderRadius => HullPlanHolds.NoseRocketDiscRadius + RowStep;

    /// <summary>
    /// The nose disc's collider as a revolve profile: its upper half in <see cref="TopBands"/> and its lower half in
    /// <see cref="BottomBands"/> equal bands of height, each half from its equator row to its pole, Y the row's height
    /// and Z its radius there.
    /// </summary>
    public static IEnumerable<Vector3> ColliderOutlineZ()
    {
        float r = ColliderRadius;
        foreach (var (bands, sign) in new[] { (TopBands, 1f), (BottomBands, -1f) })
            for (int i = 0; i <= bands; i++)
            {
                float y = sign * r * i / bands;
                yield return new Vector3(0f, y, MathF.Sqrt(MathF.Max(0f, r * r - y * y)));
            }
    }

    /// <summary>
    /// Half extents of the hex wedge over the nose disc, laid by the two weights: one row step inside the disc across
    /// the lighter axis, three row steps along the heavier one.
    /// </summary>
    public static Vector3 HullExtent(float weightX, float weightZ)
    {
        float wide = HullPlanHolds.NoseRocketDiscRadius - RowStep, thin = 3f * RowStep;
        return weightX >= weightZ ? new Vector3(thin, 0f, wide) : new Vector3(wide, 0f, thin);
    }
}
