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

    /// <summary>
    /// The nose disc's collider as a revolve profile: a row every <see cref="RowStep"/> from the
    /// disc's bottom to its top, Y the row's height and Z its radius there.
    /// </summary>
    public static IEnumerable<Vector3> ColliderOutlineZ()
    {
        float r = HullPlanHolds.NoseRocketDiscRadius;
        int rows = Mathf.RoundToInt(2f * r / RowStep);
        for (int i = 0; i <= rows; i++)
        {
            float y = -r + i * 2f * r / rows;
            yield return new Vector3(0f, y, MathF.Sqrt(MathF.Max(0f, r * r - y * y)));
        }
    }

    /// <summary>
    /// The x-ray box over the nose disc, its diameter shared between X and Z in the ratio of the
    /// two weights (X takes weightX's share).
    /// </summary>
    public static Vector3 HullExtent(float weightX, float weightZ)
    {
        float d = 2f * HullPlanHolds.NoseRocketDiscRadius, sum = weightX + weightZ;
        return sum <= 0f ? Vector3.Zero : new Vector3(d * weightX / sum, 0f, d * weightZ / sum);
    }
}
