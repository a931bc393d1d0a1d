using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

public static partial class MechanismParts
{
    /// <summary>A mill on a stair dug from <paramref name="feet"/> the way <paramref name="yaw"/> faces.</summary>
    public static MillPlan Mill(BlockPos feet, float yaw, int steps)
    {
        var (along, across) = Facing(yaw);
        return new MillPlan(new StairPlan(feet, along, across, steps, MillPlan.PadNear, MillPlan.PadBack));
    }
}
