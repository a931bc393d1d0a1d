/*
 * Builds the meshes for one placed tree in a chunk. The constructor adds the tree's chunk-relative
 * cell to the chunk origin, and that world cell keys every Roll draw. It also sets up a bark Shape
 * that writes into the chunk's Bark mesh. Grow may attach ground moss to that bark, calls the
 * builder chosen by the species form, and at full detail copies some of the new sprays into
 * ShadowSprays. Picture adds one TreePicture entry sized from the tree's leaves. Cactus is one
 * form builder, and Branch and Nearest lay out bark limbs and find the closest point along one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Display;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    private sealed partial class Tree
    {
        public Tree(GrownTree tree, (int X, int Y, int Z) origin, ChunkMeshes meshes)
        {
            _tree = tree;
            _meshes = meshes;
            _bark = new Shape(meshes.Bark, 0.5f, Display.Trees.Species[tree.Species].Bark);
            // Roll takes only this world cell and a salt, so trees at different cells get
            // different draws while each tree's own draws stay tied to its position.
            _wx = origin.X + tree.X;
            _wy = origin.Y + tree.Y;
            _wz = origin.Z + tree.Z;
            _limbs = new List<Limb>();
        }

        /// <summary>
        /// Optional ground height lookup by integer x and z. When it is null, moss treats the
        /// tree's base Y as the ground everywhere.
        /// </summary>
        public Func<int, int, float>? GroundAt { init; get; }

        /// <summary>
        /// Each builder uses its own salts so that its draws do not reuse another builder's values.
        /// </summary>
        private float Roll(int salt) => Mix(_wx, _wy, _wz, salt);

        public void Grow(bool mid = false, bool far = false)
        {
            // Marks where this tree's sprays begin, so the shadow pass below only visits sprays
            // added during this call.
            int firstSpray = _meshes.Sprays.Count;
            MossFromTheGround();
            switch (Display.Trees.Species[_tree.Species].Form)
            {
                case TreeForm.Pine:
                    Pine(mid);
                    break;
                case TreeForm.Weeper:
                    Weeper(mid);
                    break;
                case TreeForm.Lodgepole:
                    Lodgepole(mid);
                    break;
                case TreeForm.Puffball:
                    Puffball(mid);
                    break;
                case TreeForm.FanGiant:
                    FanGiant(mid);
                    break;
                case TreeForm.Palm:
                    Palm(mid);
                    break;
                case TreeForm.Snag:
                    Snag(mid, far);
                    break;
                case TreeForm.Cactus:
                    Cactus(mid, far);
                    break;
                case TreeForm.Banyan:
                    Banyan(mid);
                    break;
                default:
                    Lantern(mid);
                    break;
            }

            // Mid-detail trees add no shadow sprays.
            if (mid)
                return;

            for (int i = firstSpray; i < _meshes.Sprays.Count; i++)
            {
                SprayInstance spray = _meshes.Sprays[i];
                bool frond = spray.Variant >= BanyanSprays && spray.Variant < 120;
                // Fronds are skipped when they face downward or have a Tint.W below
                // SlopeWideTopFrom. They are also skipped at every even list index, which counts
                // from the start of the whole list, not from firstSpray.
                if (frond && (spray.Outward.Y < 0f || spray.Tint.W < SlopeWideTopFrom || i % 2 == 0))
                    continue;
                // The shadow keeps everything from the spray except Variant, which is mapped
                // through MidOf.
                SprayInstance shadow = spray with { Variant = (byte)MidOf(spray.Variant) };
                _meshes.ShadowSprays.Add(shadow);
            }
        }

        private void MossFromTheGround()
        {
            TreeSpecies species = Display.Trees.Species[_tree.Species];
            // Moss reaches up this far above the ground. Only these forms get any moss, and
            // Puffball gets it only with a "dark_trunk" trunk. For example, a Palm with Roll(77) =
            // 0.5 gets 3.5.
            float up = species.Form switch
            {
                TreeForm.Banyan => 8f + 5f * Roll(77),
                TreeForm.FanGiant => 6f + 5f * Roll(77),
                TreeForm.Palm => 2f + 3f * Roll(77),
                TreeForm.Puffball when _tree.Trunk.Key == "dark_trunk" => 3f + 3f * Roll(77),
                _ => 0f,
            };
            // With no moss height, _bark.Moss is left as it is.
            if (up <= 0f)
                return;

            // This cache belongs to this one tree and holds each ground height per floored x,z
            // cell, so GroundAt is called at most once per cell.
            var grounds = new Dictionary<(int, int), float>();
            _bark.Moss = at =>
            {
                var cell = ((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z));
                if (!grounds.TryGetValue(cell, out float ground))
                    grounds[cell] = ground = GroundAt?.Invoke(cell.Item1, cell.Item2) ?? _tree.Y;
                // Moss is 1 at or below the ground and falls linearly to 0 at `up` above it. For
                // example, with up = 4 and a point 1 above the ground, the result is 1 - 0.25 =
                // 0.75.
                return 1f - Math.Clamp((at.Y - ground) / up, 0f, 1f);
            };
        }

        public void Picture()
        {
            // Max throws on an empty sequence, so Leaves must hold at least one entry. The radius
            // is the widest horizontal leaf offset plus a 0.8 margin.
            float radius = _tree.Leaves.Max(l => MathF.Sqrt(l.Item1 * l.Item1 + l.Item3 * l.Item3)) + 0.8f;
            float height = _tree.Length + _tree.Leaves.Max(l => l.Item2) + 1.3f;
            // The picture index gives four slots per species, and Roll(1) picks one of them.
            // Position, height and diameter are all halved, matching the 0.5 factor given to the
            // Shapes.
            _meshes.Pictures.Add(new TreePicture(
                (byte)(_tree.Species * 4 + (int)(Roll(1) * 4f)),
                new Vector3(_tree.X + 0.5f, _tree.Y - 0.1f, _tree.Z + 0.5f) * 0.5f,
                Roll(2) * MathF.Tau,
                height * 0.5f,
                radius * 2f * 0.5f,
                new Vector4(new Vector3(0.88f + 0.24f * Roll(3)), 1f)));
        }

        public void Cactus(bool mid, bool far)
        {
            var skin = new Shape(_meshes.Crystals, 0.5f, 0);
            var foot = new Vector3(_tree.X + 0.5f, _tree.Y - 0.1f, _tree.Z + 0.5f);
            float height = _tree.Length + 0.05f;
            // Girth grows with trunk length. For example, with Roll(1) = 0.5 and Length = 4 it is
            // 0.47 × 1.09 ≈ 0.512.
            float girth = (0.4f + 0.14f * Roll(1)) * (0.85f + 0.06f * _tree.Length);
            int ribs = 8 + (int)(Roll(2) * 4f);

            Vector4 colour = _tree.Trunk.ColorRgba;
            colour.W = 0f;
            var uv2 = new Vector2(13f, 1f);

            float leanAngle = Roll(3) * MathF.Tau;
            Vector3 lean = new Vector3(MathF.Cos(leanAngle), 0f, MathF.Sin(leanAngle)) * 0.12f * Roll(4);

            var rings = new List<Ring>();
            // The column stops one girth below the top, and the cap's quarter circle then rises
            // exactly that girth to reach `height`.
            float shoulder = height - girth;
            float bulge = 0.04f + 0.06f * Roll(5);
            // Far trees get just the two end rings. The bulge is sin(s·π), so it is 0 at both ends
            // and largest at mid-height. Lean grows with height, so the foot stays on its cell.
            foreach (float s in far ? new[] { 0f, 1f } : new[] { 0f, 0.35f, SlopeTopTo, 1f })
            {
                rings.Add(new Ring(foot + new Vector3(0f, shoulder * s, 0f) + lean * s * shoulder / height,
                    girth * (1f + bulge * MathF.Sin(s * MathF.PI)), 0f, 0f, 1f, 0f));
            }

            // Cap rings follow a quarter circle. With 5 steps, the last ring has angle π/2, y =
            // height and radius girth·0.06 + 0.01, so the top never closes to a point.
            int capSteps = far ? 2 : mid ? 3 : 5;
            for (int step = 1; step <= capSteps; step++)
            {
                float angle = (float)step / capSteps * MathF.PI / 2f;
                float y = shoulder + girth * MathF.Sin(angle);
                rings.Add(new Ring(foot + new Vector3(0f, y, 0f) + lean * y / height,
                    girth * MathF.Max(0.06f, MathF.Cos(angle)) + 0.01f, 0f, 0f, 1f, 0f));
            }

            // The profile 1 + 0.09·cos(ribs·angle) carves `ribs` ridges around the tube. Far trees
            // use a plain 8 sides.
            skin.Tube(rings, far ? 8 : ribs * (mid ? 2 : 4), colour, 1f,
                (ring, angle) => 1f + 0.09f * MathF.Cos(ribs * angle), true, uv2);

            // Far trees stop here, with no arms or spines.
            if (far)
                return;

            // Tall cacti get at least one arm. For example, Roll = 0.5 gives 1 + (int)1.3 = 2
            // arms, while a short cactus with the same roll gets (int)0.9 = 0.
            int arms = _tree.Length >= 3
                ? 1 + (int)(Roll(LodgepoleVariants) * 2.6f)
                : (int)(Roll(LodgepoleVariants) * 1.8f);
            for (int arm = 0; arm < arms; arm++)
            {
                int salt = 20 + arm * LodgepoleVariants;
                // Arms are spread evenly around the trunk, plus up to 1.2 radians of jitter each.
                float armAngle = arm * MathF.Tau / Math.Max(1, arms) + Roll(salt) * 1.2f;
                var outward = new Vector3(MathF.Cos(armAngle), 0f, MathF.Sin(armAngle));
                Vector3 root = foot + new Vector3(0f, height * (SlopeWideTopFrom + SlopeWideTopFrom * Roll(salt + 1)), 0f) + lean * 0.5f;
                float armGirth = girth * (SlopeWideTopTo + 0.15f * Roll(salt + 2));
                float reach = girth + 0.25f + 0.25f * Roll(salt + 3);
                float rise = 0.6f + 0.9f * Roll(salt + 4);

                var armRings = new List<Ring>();
                int steps = mid ? 5 : LodgepoleVariants;
                for (int step = 0; step <= steps; step++)
                {
                    float t = (float)step / steps;
                    float bend = MathF.Min(1f, t * 1.6f);
                    // The arm reaches straight out until t = 0.625, where bend reaches 1, and
                    // starts rising once t passes 0.375. For example, at t = 0.5 it is 0.951·reach
                    // out and 0.2·rise + 0.173 up.
                    Vector3 at = root + outward * reach * MathF.Sin(bend * MathF.PI / 2f)
                        + new Vector3(0f, rise * MathF.Max(0f, t * 1.6f - 0.6f) + 0.25f * (1f - MathF.Cos(bend * MathF.PI / 2f)), 0f);
                    // The last 15% of the arm tapers along a cosine, with the radius kept at or
                    // above 0.08 of armGirth.
                    float tip = t > 0.85f ? MathF.Cos((t - 0.85f) / 0.15f * MathF.PI / 2f) : 1f;
                    armRings.Add(new Ring(at, armGirth * MathF.Max(0.08f, tip) + 0.01f, 0f, 0f, 1f, 0f));
                }

                skin.Tube(armRings, ribs * (mid ? 2 : 3), colour, 1f,
                    (ring, angle) => 1f + 0.08f * MathF.Cos(ribs * angle), true, uv2);
            }

            // Only full detail adds spines.
            if (mid)
                return;

            Vector4 spineColour = colour * 1.25f;
            spineColour.W = 0f;
            for (int rib = 0; rib < ribs; rib++)
            {
                float ribAngle = rib * MathF.Tau / ribs + Roll(200) * 0.01f;
                var ribDir = new Vector3(MathF.Cos(ribAngle), 0f, MathF.Sin(ribAngle));
                // Spine clusters sit every 0.22 up each rib and stop before the cap's upper part.
                for (float y = 0.25f; y < height - girth * 0.6f; y += 0.22f)
                {
                    // The salt depends on both rib and height, so every cluster draws its own
                    // directions and lengths.
                    int salt = 300 + rib * 40 + (int)(y * 10f);
                    float along = y / height;
                    Vector3 root = foot + new Vector3(0f, y + (Roll(salt) - 0.5f) * 0.05f, 0f) + lean * along + ribDir * girth * 1.08f;
                    for (int n = 0; n < 3; n++)
                    {
                        Vector3 spine = Vector3.Normalize(ribDir + new Vector3(
                            (Roll(salt + n) - 0.5f) * 1.2f,
                            Roll(salt + 5 + n) - SlopeWideTopFrom,
                            (Roll(salt + LodgepoleVariants + n) - 0.5f) * 1.2f));
                        // Each spine is a sliver triangle 0.016 wide, set across its direction.
                        Vector3 side = Vector3.Normalize(Vector3.Cross(spine, Vector3.UnitY)) * 0.008f;
                        Vector3 tip = root + spine * (0.07f + 0.06f * Roll(salt + 15 + n));
                        Vector3 normal = Vector3.Normalize(Vector3.Cross(side, tip - root));
                        skin.Triangle(
                            skin.Vertex(root - side, normal, spineColour, Vector2.Zero, uv2),
                            skin.Vertex(root + side, normal, spineColour, Vector2.Zero, uv2),
                            skin.Vertex(tip, normal, spineColour, Vector2.Zero, uv2),
                            normal);
                    }
                }
            }
        }

        private static (Vector3, float) Nearest(Limb limb, Vector3 to)
        {
            // This scan keeps the first of any equally close points. It reads index 0, so Points
            // must be non-empty, and Radii must line up with Points as Branch builds them.
            int best = 0;
            for (int i = 1; i < limb.Points.Count; i++)
            {
                if (Vector3.DistanceSquared(limb.Points[i], to) < Vector3.DistanceSquared(limb.Points[best], to))
                    best = i;
            }
            return (limb.Points[best], limb.Radii[best]);
        }

        private Limb Branch(Vector3 a, Vector3 b, Vector3 c, float from, float to, int segments, int sides, Func<float, float> sway, bool keep = true, bool cap = true, bool gentle = false)
        {
            var rings = new List<Ring>();
            // Each step places one ring on the Bezier through a, b and c, giving segments + 1
            // rings.
            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                Vector3 at = Bezier(a, b, c, t);
                // Pow(t, 0.8) moves the radius toward `to` sooner than a straight blend does. For
                // example, at t = 0.5 the blend is 0.574. Sway receives the height above the
                // tree's base.
                // A gentle branch thins evenly along its length instead.
                rings.Add(new Ring(at, from + (to - from) * (gentle ? t : MathF.Pow(t, 0.8f)), sway(at.Y - tree.Y), 0.15f * t, 0.85f + 0.1f * t, 0f));
            }

            _bark.Tube(rings, sides, tree.Trunk.ColorRgba, 1f, null, cap, null);
            var limb = new Limb(rings.Select(r => r.Centre).ToList(), rings.Select(r => r.Radius).ToList());
            // Only kept limbs are recorded in _limbs. The returned Limb can still be passed to
            // Nearest either way.
            if (keep)
                _limbs.Add(limb);
            return limb;
        }
    }
}
