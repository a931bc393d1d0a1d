using System;
using Brarato.Core.World;
using Godot;

namespace Brarato.Client;

/// <summary>
/// Where a tree is being chopped, as the bark shader shows it: the notch the axe has cut into the trunk, and the chips
/// of bark knocked out of the wood round it.
/// </summary>
public static class ChopMarks
{
    /// <summary>
    /// Sets the trunk material's chop marks: the block being chopped (no block for none at all),
    /// and how much of it has been cut (0-1).
    /// </summary>
    public static void Set(ShaderMaterial? bark, BlockPos? block, float damage)
    {
        // Without a material there is nothing to mark.
        if (bark is null)
        {
            return;
        }

        // The shader divides world positions by the block size (0.5 here), so the block is passed
        // in block units; a point at world y 10.25 gives local y 20.5 - pos.Y. With no block, a
        // point a million blocks off, the same as the shader's default, puts every fragment out of
        // range, so bark is left as it was.
        bark.SetShaderParameter("chop_block", block is BlockPos pos ? new Vector3(pos.X, pos.Y, pos.Z) : new Vector3(-1e6f, -1e6f, -1e6f));
        // With no block the damage is zeroed as well, so the shader's first test returns the bark
        // unchanged whatever damage was passed.
        bark.SetShaderParameter("chop_damage", block is null ? 0f : damage);
    }

    /// <summary>
    /// Bark that is chopped, given the bark's own point - where it is, before the wind moves it, and to face - and where
    /// the eye is: the notch the axe has cut into the chopped block, and chips of bark knocked out round it; as it was,
    /// otherwise.
    /// </summary>
    public static string Shader { get; } = """
        // The trunk block being chopped (in blocks) and how much has been cut from it (0-1); see ChopMarks.
        uniform vec3 chop_block = vec3(-1000000.0);
        uniform float chop_damage = 0.0;

        // Bark at a point (in the world, before the wind moves it), facing a way, seen from the eye: as it was, or cut.
        vec3 chopped(vec3 albedo, vec3 at, vec3 facing, vec3 eye) {
            vec3 local = at / BLOCK_SIZE - chop_block;
            if (chop_damage <= 0.0 || local.y < 0.0 || local.y > 1.0 || max(abs(local.x - 0.5), abs(local.z - 0.5)) > 1.5) {
                return albedo;
            }

            // The notch: towards the eye, from the block's middle up and down, wider and taller as more is cut, its edge ragged.
            vec2 outward = normalize(facing.xz + vec2(1e-5, 0.0));
            vec2 towards = normalize(eye.xz - (chop_block.xz + 0.5) * BLOCK_SIZE + vec2(1e-5, 0.0));
            float ragged = (noise3(at * 28.0) - 0.5) * 0.3;
            float across = dot(outward, towards);
            float up = abs(local.y - 0.5) * 2.0;
            bool notch = across > 0.75 - (chop_damage * 1.4) + ragged && up < (chop_damage * 0.9) + ragged;

            // Chips of bark knocked out round it, more as more is cut.
            bool chip = hash3(floor(at * 26.0)) < chop_damage * 0.3;
            if (!notch && !chip) {
                return albedo;
            }

            // Pale fresh wood, its grain running up the trunk; deeper in the notch a little darker, as in its shadow.
            float grain = noise3(at * vec3(70.0, 6.0, 70.0));
            vec3 wood = to_linear(vec3(0.82, 0.68, 0.48)) * (0.78 + (0.34 * grain));
            return notch ? wood * mix(1.0, 0.72, smoothstep(0.2, 0.0, abs(up - (chop_damage * 0.45)))) : mix(albedo, wood * 0.9, 0.8);
        }
        """.Replace("BLOCK_SIZE", FormattableString.Invariant($"{0.5f:0.0###}"), StringComparison.Ordinal);
}
