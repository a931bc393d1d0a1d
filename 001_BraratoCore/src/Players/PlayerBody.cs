using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Players;

public readonly record struct PlayerInput(
    float Forward,
    float Strafe,
    bool Run,
    bool Jump,
    float Yaw,
    bool Crouch = false);

public sealed class PlayerBody
{
    public const float Width = 0.45f;       // 45 cm
    public const float Height = 1.8f;       // 180 cm total
    public const float EyeHeight = 1.65f;   // from feet to eyes
    public const float CrouchHeight = 1.4f; // crouched hitbox height
    public const float CrouchEyeHeight = 1.25f; // eye height when crouched

    public Vector3 Position { get; set; }    // Position is the FEET position
    public Vector3 Velocity { get; set; }
    public bool OnGround { get; set; }
    public bool InWater { get; set; }
    public bool Crouching { get; set; }
    public bool Jumping { get; set; }
    public bool Climbing { get; set; }

    /// <summary>Current collision height — shrinks when crouching.</summary>
    public float CurrentHeight => Crouching ? CrouchHeight : Height;

    /// <summary>Weight the player is currently carrying (inventory), kg.</summary>
    public double CarriedKg { get; set; }

    /// <summary>Left hand hauling slot weight, kg.</summary>
    public double HaulingKg { get; set; }

    /// <summary>Right hand held slot weight, kg.</summary>
    public double HeldKg { get; set; }

    /// <summary>Total load carried, kg.</summary>
    public double LoadKg => CarriedKg + HaulingKg + HeldKg;

    /// <summary>
    /// Crouching lowers the eye by 0.4, matching the shorter hitbox.
    /// </summary>
    public Vector3 EyePosition =>
        Position + new Vector3(0, Crouching ? CrouchEyeHeight : EyeHeight, 0);

    /// <summary>
    /// Tests an axis-aligned box Width wide, rising CurrentHeight from the feet; strict comparisons
    /// mean touching a block face is no overlap.
    /// </summary>
    public bool Overlaps(BlockPos block)
    {
        // Each block spans 0.5 world units per axis, so block X=3 covers 1.5 to 2.0 and a body at
        // X=1.6 (1.375 to 1.825) overlaps it.
        const float minX = 0.5f;
        const float r = Width / 2f;
        float top = Position.Y + CurrentHeight;

        return Position.X + r > block.X * minX &&
               Position.X - r < (block.X + 1) * minX &&
               top > block.Y * minX &&
               Position.Y < (block.Y + 1) * minX &&
               Position.Z + r > block.Z * minX &&
               Position.Z - r < (block.Z + 1) * minX;
    }

    public bool NeedsAllowRun { get; set; } = true;
}
