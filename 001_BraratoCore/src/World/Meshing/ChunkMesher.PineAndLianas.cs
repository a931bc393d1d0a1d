using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.World.Meshing;

/// <summary>
/// Turns a chunk's voxels into the GPU meshes the renderer draws. All the
/// "how does it look" decisions are here, in one deterministic place.
/// </summary>
public static partial class ChunkMesher
{
    /// <summary>
    /// Every tree archetype, written once for all tiers: a <c>mid</c> flag picks
    /// the shorter cut, the fewer sides and the skeletal limbs.
    /// </summary>
    private sealed partial class Tree
    {
        /// <summary>
        /// An epiphyte: a tuft of tapered leaves fanning from one point, eight
        /// longer, steeper leaves on an upright plant and four otherwise (four on
        /// the mid tier). An upright plant carries a cluster of bracts growing
        /// straight from its centre; otherwise a thin stalk arcs out and down,
        /// bearing pairs of small crossed bracts along its far half.
        /// </summary>
        private void Epiphyte(ChunkMesher.Shape shape, Vector3 at, Vector3 outward, int salt, bool mid, float size = 1.7f)
        {
            // The modulo keeps the index inside the array even when the product reaches its
            // length.
            var hue = RainforestHues[(int)(Roll(salt) * RainforestHues.Length) % RainforestHues.Length];
            var rootHue = new Vector4(0.20f + 0.08f * Roll(salt + 1), 0.33f + 0.10f * Roll(salt + 2), 0.14f + 0.03f * Roll(salt + 4), 0f);
            // Halfway between outward and straight up; for a unit outward the tuft axis rises
            // about 63 degrees from the horizontal.
            var dir = Vector3.Normalize(outward * 0.5f + Vector3.UnitY);
            // A near-zero outward would make the cross product vanish, so +X stands in as the
            // reference instead.
            var right = Vector3.Normalize(Vector3.Cross(dir, outward.LengthSquared() > 0.0001f ? outward : Vector3.UnitX));
            var up = Vector3.Cross(right, dir);
            // Sixty percent of plants come out upright.
            bool upright = Roll(salt + 3) < 0.6f;
            int leaves = mid ? 4 : upright ? 8 : 4;
            for (int i = 0; i < leaves; i++)
            {
                // Leaves are spaced evenly round the axis, each jittered by up to 0.6 radians.
                float azimuth = i * MathF.PI * 2f / leaves + Roll(salt + LodgepoleVariants + i) * 0.6f;
                var across = right * MathF.Cos(azimuth) + up * MathF.Sin(azimuth);
                float len = (upright ? 0.75f : 0.6f) * (0.8f + 0.4f * Roll(salt + 20 + i)) * size;
                var lean = Vector3.Normalize(dir * (upright ? 1f : 0.25f) + across * 0.9f);
                // Only hanging plants pull their leaf tips down, by 35% of the leaf length.
                var tip = at + lean * len - (upright ? Vector3.Zero : Vector3.UnitY * len * 0.35f);
                Ribbon(shape, at,
                    at + lean * len * 0.6f + Vector3.UnitY * len * 0.2f,
                    tip,
                    0.13f * size, mid ? 2 : 3, rootHue * (0.85f + SlopeWideTopFrom * Roll(salt + 30 + i)),
                    part: NaturalPart.Blade,
                    ripple: 0f, taper: 0.85f);
            }
            if (upright)
            {
                // A cluster of bracts growing straight from the centre, no stalk.
                for (int i = 0; i < (mid ? 3 : 6); i++)
                {
                    // The angle step is a sixth of a turn even when the mid tier draws three, so
                    // those three cover only half the circle, plus up to one radian of jitter.
                    float azimuth = i * MathF.PI * 2f / 6f + Roll(salt + 40 + i);
                    var across = (right * MathF.Cos(azimuth) + up * MathF.Sin(azimuth)) * 0.22f;
                    Ribbon(shape, at, at + (dir * 0.25f + across) * size, at + (dir * SlopeWideTopTo + across * 2f) * size, 0.22f * size, 2, hue * (0.9f + 0.2f * Roll(salt + 50 + i)), part: NaturalPart.Bulb, ripple: 0f, taper: 0.85f);
                }
            }
            else
            {
                // A hanging stalk out from the centre, curving down, with pairs
                // of crossed bracts along its far half.
                var away = Vector3.Normalize(outward + right * (Roll(salt + 60) - 0.5f));
                var a = at; var m = at + (away * 0.5f + Vector3.UnitY * 0.4f) * size; var b = at + (away * 1.1f - Vector3.UnitY * 0.1f) * size;
                Ribbon(shape, a, m, b, 0.03f, mid ? 2 : 4, rootHue * 0.8f, part: NaturalPart.Blade, ripple: 0f, taper: 0.85f);
                for (int i = 0; i < (mid ? 3 : 6); i++)
                {
                    // Pairs sit at t = 0.45, 0.55 … 0.95, or at 0.45 to 0.65 on the mid tier.
                    var centre = Bezier(a, m, b, 0.45f + 0.1f * i);
                    var t = Vector3.Normalize(away + Vector3.UnitY * SlopeWideTopFrom);
                    // t2 is horizontal and t3 is perpendicular to both t and t2, so each pair of
                    // bracts crosses at right angles.
                    var t2 = Vector3.Normalize(Vector3.Cross(t, Vector3.UnitY)); var t3 = Vector3.Cross(t2, t);
                    float half = 0.11f * (0.85f + SlopeWideTopFrom * Roll(salt + 70 + i)) * size;
                    Ribbon(shape, centre - t2 * half, centre + t * 0.010f, centre + t2 * half, half * 0.9f, 1, hue, part: NaturalPart.Bulb, ripple: 0f, taper: 0.2f);
                    Ribbon(shape, centre - t3 * half, centre + t * 0.012f, centre + t3 * half, half * 0.9f, 1, hue * 0.95f, part: NaturalPart.Bulb, ripple: 0f, taper: 0.2f);
                }
            }
        }
        /// <summary>
        /// A liana hung between two anchors, sagging <c>sag</c> below the lower
        /// one, but never closer to the ground than a bank height.
        /// </summary>
        private void Liana(ChunkMesher.Shape shape, Vector3 a, Vector3 b, float sag, int salt, bool mid, float girth = 0.055f)
        {
            // The target low point is measured from the lower anchor, not the midpoint.
            float droop = MathF.Min(a.Y, b.Y) - sag;
            var middle = Vector3.Lerp(a, b, 0.5f);
            // Never sag into the ground: the sag is clamped to a bank height over it.
            float ground = GroundAt?.Invoke((int)MathF.Floor(middle.X), (int)MathF.Floor(middle.Z)) ?? _tree.Y;
            // The ground clamp wins over sag, so on high ground the vine can dip less than sag or
            // sit above its lower anchor.
            droop = MathF.Max(droop, ground + BankHeight);
            // For a quadratic Bézier the midpoint is 0.25·a + 0.5·pull + 0.25·b, so this pull puts
            // the curve's middle exactly at droop. For example, a.Y = 10, b.Y = 8 and sag 3 give
            // droop 5 and pull.Y = 1.
            LianaAlong(shape, a, middle with { Y = 2f * droop - (a.Y + b.Y) * 0.5f }, b, salt, mid, girth);
        }
        /// <summary>
        /// The liana body from <c>a</c> to <c>b</c> with <c>pull</c> as its sag
        /// control: a thin tube with a per-vine warp across its travel that fades
        /// out at both ends, so the anchors stay true. Beyond the mid tier it also
        /// carries a pair of leaves every half metre. Shared by hanging and
        /// climbing vines.
        /// </summary>
        private void LianaAlong(ChunkMesher.Shape shape, Vector3 a, Vector3 pull, Vector3 b, int salt, bool mid, float girth = 0.055f, float swing = 1f)
        {
            float span = Vector3.Distance(a, b);
            // ACROSS the strand's horizontal travel direction; when that runs
            // straight up or down (a hanging strand), +X instead.
            var across = Vector3.Cross(Vector3.Normalize(b - a + new Vector3(0.001f, 0f, 0f)), Vector3.UnitY);
            across = across.LengthSquared() < 0.0001f ? Vector3.UnitX : Vector3.Normalize(across);
            float waves = 1f + 1.5f * Roll(salt + 2);
            float phase = Roll(salt + 3) * MathF.PI * 2f;
            // Wander grows with span. For a 10 m strand it is 1.2 × (0.6 to 1.4) × swing, giving
            // at most about 0.27 m of sideways offset.
            float wander = (0.6f + 0.06f * span) * (0.6f + 0.8f * Roll(salt + 4)) * swing;
            Vector3 Warp(float t)
            {
                var straight = Bezier(a, pull, b, t);
                // The sin(t·π) envelope is zero at t = 0 and t = 1, which keeps both anchors
                // exact. waves gives 1 to 2.5 half-waves along the strand.
                float p = MathF.Sin(t * MathF.PI * waves + phase) * wander * MathF.Sin(t * MathF.PI);
                return straight + across * p * 0.16f + Vector3.UnitY * p * 0.045f;
            }
            var rings = new List<Ring>();
            int stations = mid ? 8 : 20;
            float turns = (2f + 4f * Roll(salt + 5)) * MathF.PI * 2f;
            for (int step = 0; step <= stations; step++)
            {
                float t = step / (float)stations;
                var centre = Warp(t);
                // The radius roll uses one salt for every ring, so girth is uniform along a vine
                // at 0.8 to 1.2 times girth.
                rings.Add(new Ring(centre, girth * (0.8f + 0.4f * Roll(salt + 1)), 0f, 0f, 1f, 0f));
            }
            // Thin wiry stem in a flat colour.
            var wood = new Vector4(0.24f, SlopeWideTopFrom, 0.14f, 0f);
            // Thick strands such as curtain vines (girth over 0.08) get five sides.
            shape.Tube(rings, mid ? 3 : girth > 0.08f ? 5 : 4, wood, 1f, null, false, new Vector2(2f, 0f));
            if (mid) return; // mid-tier lianas are skeletal, as everything is
            // A pair of leaves every half metre along the strand.
            var vigour = new Vector4(0.20f + 0.04f * Roll(salt + 6), 0.34f + 0.06f * Roll(salt + 7), 0.14f, 0f);
            float length = Vector3.Distance(a, pull) + Vector3.Distance(pull, b);
            // Length is measured along the control polygon, which is never shorter than the curve.
            // A path under 0.5 m gets no leaves.
            int strands = (int)(length / 0.5f);
            for (int strand = 0; strand < strands; strand++)
            {
                float t = (strand + 0.5f) / strands;
                var centre = Warp(t);
                for (int side = -1; side <= 1; side += 2)
                {
                    // Both leaves of a pair share a base angle, offset ±1.4 rad, so they open 2.8
                    // rad apart.
                    float azimuth = Roll(salt + LodgepoleVariants + strand) * MathF.PI * 2f + side * 1.4f;
                    var splay = new Vector3(MathF.Cos(azimuth), -0.35f, MathF.Sin(azimuth));
                    float size = 0.32f + 0.14f * Roll(salt + 60 + strand + side);
                    Ribbon(shape, centre, centre + splay * size * 0.5f, centre + splay * size - new Vector3(0f, size * 0.25f, 0f), size * SlopeWideTopTo, 2, vigour * (0.8f + 0.35f * Roll(salt + 40 + strand + side)), part: NaturalPart.Blade, ripple: 0f, taper: 0.85f);
                }
            }
        }

        /// <summary>
        /// Vines from <c>count</c> anchor ports given by <c>from</c>: even ports
        /// climb from a stone on the ground four to ten metres out from the foot
        /// (scaled by <c>spread</c>), bowing outward and sagging on the way; odd
        /// ports hang a <see cref="Liana"/> to another port.
        /// </summary>
        private void Lianas(ChunkMesher.Shape shape, Func<int, Vector3> from, Vector3 foot, int count, int salt, bool mid, float girth = 0.055f, float spread = 1f)
        {
            for (int port = 0; port < count; port++)
            {
                var out4a = from(port);
                int sa = salt + port * LodgepoleVariants;
                bool hop = port % 2 == 0;
                if (hop)
                {
                    float az = Roll(sa) * MathF.PI * 2f;
                    var d = new Vector3(MathF.Cos(az), 0f, MathF.Sin(az));
                    // The ground anchor lands 4 to 10 m from the foot, times spread.
                    var stone = foot + d * (4f + 6f * Roll(sa + 1)) * spread;
                    // The anchor sits 0.2 m under the ground so the vine's end is buried.
                    stone.Y = (GroundAt?.Invoke((int)MathF.Floor(stone.X), (int)MathF.Floor(stone.Z)) ?? _tree.Y) - 0.2f;
                    // Bow the climb outward and let it sag, but keep it well above the stone.
                    var sag = Vector3.Lerp(stone, out4a, 0.6f) + d * (2f + 3f * Roll(sa + 2)) - new Vector3(0f, 0.35f * Vector3.Distance(stone, out4a), 0f);
                    sag.Y = MathF.Max(sag.Y, stone.Y + 1.5f);
                    LianaAlong(shape, stone, sag, out4a, sa + 4, mid, girth);
                }
                else
                {
                    // Odd ports link to port + 7, so from must accept indices up to count + 6.
                    Liana(shape, out4a, from(port + 7), 2.0f + 2f * Roll(sa + 3), sa + 4, mid, girth);
                }
            }
        }
        /// <summary>
        /// A curtain of vines: three to five strands hanging one after another
        /// along a random line through the anchor, each running from there down
        /// to two to five metres above the ground; strands that would drop less
        /// than two metres are left out.
        /// </summary>
        private void LianaCurtain(ChunkMesher.Shape shape, Vector3 at, int salt, bool mid)
        {
            // The X nudge keeps Normalize defined when both rolls are exactly 0.5.
            var along = Vector3.Normalize(new Vector3(Roll(salt) - 0.5f, 0f, Roll(salt + 1) - 0.5f) + new Vector3(0.01f, 0f, 0f));
            float ground = GroundAt?.Invoke((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z)) ?? _tree.Y;
            int strands = 3 + (int)(Roll(salt + 2) * 3f);
            for (int i = 0; i < strands; i++)
            {
                // For four strands the offsets are -2, -1, 0 and 1 times SlopeTopTo along the
                // line.
                var lowest = at + along * (i - strands / 2f) * SlopeTopTo - new Vector3(0f, 0.2f, 0f);
                // high is the strand's lower end, 2 to 5 m over the ground and jittered up to ±0.6
                // m sideways.
                var high = lowest with { Y = ground + 2f + 3f * Roll(salt + LodgepoleVariants + i) } + new Vector3((Roll(salt + 20 + i) - 0.5f) * 1.2f, 0f, (Roll(salt + 30 + i) - 0.5f) * 1.2f);
                if (lowest.Y - high.Y < 2f) continue;
                var pull = Vector3.Lerp(lowest, high, 0.5f) + Vector3.Cross(along, Vector3.UnitY) * (Roll(salt + 40 + i) - 0.5f) * 1.5f;
                // Curtain strands are 0.09 to 0.14 thick, and a swing of 0.35 damps their warp.
                LianaAlong(shape, lowest, pull, high, salt + 50 + i, mid, 0.09f + 0.05f * Roll(salt + 60 + i), 0.35f);
            }
        }
        /// <summary>
        /// A conifer: a leaning bole with a swollen foot, whorls of drooping
        /// branches up to the crown, each carrying needle sprays where the crown
        /// has leaf cells (below the crown everywhere), and a few hanging sprays
        /// at the very top.
        /// </summary>
        public void Pine(bool mid)
        {
            var foot = new Vector3(_tree.X + 0.5f, _tree.Y, _tree.Z + 0.5f);
            int top = _tree.Y + _tree.Length - 1;
            float height = _tree.Length + 0.9f + SlopeWideTopFrom * Roll(1);
            float girth = (0.15f + 0.08f * Roll(2)) * (0.8f + 0.035f * _tree.Length);
            // The tree leans as a whole: all three tiers bend the same way.
            float lean0 = Roll(3) * MathF.PI * 2f;
            // Squaring the roll skews leans toward small values.
            var lean = new Vector3(MathF.Cos(lean0), 0f, MathF.Sin(lean0)) * (0.04f + SlopeWideTopFrom * Roll(4) * Roll(4));
            float bend = 0.02f + 0.04f * Roll(5), freq = 0.5f + 0.5f * Roll(6), phase = Roll(7) * 6.28f;
            var rings = new List<Ring>();
            // Min throws on an empty sequence, so _tree.Leaves must hold at least one cell.
            int crownStart = _tree.Leaves.Min(l => l.Item2);
            // Rings start 0.25 below the foot so the bole enters the ground. The final step is
            // clamped to height.
            for (float y = -0.25f; y < height + 0.01f; y += mid ? SlopeTopTo : 0.4f)
            {
                float yy = MathF.Min(y, height);
                // A swelling at the foot of the bole, fading out over the first stretch.
                float swell = yy < SlopeTopTo ? MathF.Pow(1f - MathF.Max(yy, 0f) / SlopeTopTo, 2f) : 0f;
                rings.Add(new Ring(Spine(yy), Radius(yy) * (1f + SlopeWideTopFrom * swell), radiusAt(yy), 0f, Taper(yy), swell));
            }
            int lobes = 4 + (int)(Roll(8) * 3f);
            float lobePhase = Roll(9) * 6.28f;
            _bark.Tube(rings, mid ? 7 : LodgepoleVariants, _tree.Trunk.ColorRgba, 1f, (Ring r, float along) => MathF.Pow(0.5f + 0.5f * MathF.Sin(along * 1.6f + lobePhase), 1.2f) * (0.85f + 0.15f * MathF.Sin(along * 2.4f + r.HalfW * 0.7f)), true);
            _limbs.Add(new Limb(rings.Select(r => r.Centre).ToList(), rings.Select(r => r.Radius).ToList()));
            var sprays = new List<(Vector3 seat, Vector3 arch, float drape, float roll)>();
            var claimed = new HashSet<(int, int, int)>(_tree.Leaves);
            // clear is measured from the top cell, and ly converts it back to height above the
            // foot.
            float crownBase = crownStart - SlopeWideTopFrom, crownTop = height - (top - _tree.Y) - 0.2f, layer0 = Math.Min(crownBase, 2.4f - (top - _tree.Y)), clear = layer0 + 0.25f * Roll(60);
            for (int layer = 0; clear < crownTop; layer++)
            {
                float ly = top + clear - _tree.Y;
                bool below = clear < crownBase;
                // Below the crown, limbs run from 2.48 to 3.1 and lengthen upward. Inside the
                // crown they are clamped to 0.2 to 3.2.
                float branchLength = below ? 3.1f * (0.8f + 0.2f * (clear - layer0) / Math.Max(0.5f, crownBase - layer0)) : Math.Clamp((1f - clear) * 0.5f, 0.2f, 3.2f);
                // The loop only runs while clear < crownTop, and clear starts at or above layer0,
                // so the divisor is positive. age goes from 0 to 1.
                float age = (clear - layer0) / (crownTop - layer0);
                // 3 to 7 branches per whorl.
                int count = Math.Clamp((int)MathF.Round(BankHeight + branchLength * 1.3f + Roll(70 + layer) * 1.5f), 3, 7);
                float spot = Roll(80 + layer) * MathF.PI * 2f;
                for (int b = 0; b < count; b++)
                {
                    int salt = 4000 + layer * 40 + b;
                    // A quarter of the branches below the crown are skipped, and 8% inside it.
                    if (Roll(salt) < (below ? 0.25f : 0.08f)) continue;
                    float a = spot + b * MathF.PI * 2f / count + (Roll(salt + 1) - 0.5f) * 1.1f;
                    var horiz = new Vector3(MathF.Cos(a), 0f, MathF.Sin(a));
                    var seat = Spine(ly + (Roll(salt + 2) - 0.5f) * 0.2f);
                    float reach = (branchLength + 0.2f) * (0.8f + 0.35f * Roll(salt + 3));
                    float drop = (0.12f + 0.2f * (1f - age)) * reach;
                    // Tips never droop below 0.6 over the foot.
                    var tip = seat + horiz * reach + new Vector3(0f, -drop + 0.14f * reach, 0f); tip.Y = MathF.Max(tip.Y, _tree.Y + 0.6f);
                    var pivot = seat + horiz * reach * SlopeWideTopTo + new Vector3(0f, -drop * 0.9f, 0f);
                    float fCoverage = MathF.Min(Radius(ly) * 0.5f, 0.02f + 0.02f * reach / 3f);
                    // Branches of 0.45 or shorter carry sprays without wood.
                    if (reach > 0.45f)
                        Branch(seat, pivot, tip, fCoverage, 0.008f, mid ? 3 : 5, mid ? 4 : 5, new System.Func<float, float>(radiusAt), gentle: true);
                    float drape = Math.Clamp(0.5f + 0.35f * age + (Roll(salt + 4) - 0.5f) * 0.12f, 0.35f, 1f);
                    int groups = Math.Max(1, (int)(reach / (mid ? 0.6f : 0.38f)));
                    // The loop is inclusive, giving groups + 1 sprays at f from 0.15 to 1.
                    for (int g = 0; g <= groups; g++)
                    {
                        float f = 0.15f + 0.85f * g / groups;
                        var centre = Bezier(seat, pivot, tip, f);
                        var across = Vector3.Cross(Vector3.UnitY, horiz) * (g % 2 == 0 ? 1 : -1);
                        centre += across * 0.06f + new Vector3(0f, 0.04f, 0f);
                        // Inside the crown, sprays appear only where they land in a leaf cell.
                        if (!below && !claimed.Contains(((int)Math.Floor(centre.X) - tree.X, (int)Math.Floor(UpCentreAt(centre)), (int)Math.Floor(centre.Z) - tree.Z))) continue;
                        // Sprays alternate sides, and the last one is straightened to a fifth of
                        // the sway.
                        float sway = (g % 2 == 0 ? 1 : -1) * (SlopeWideTopFrom + 0.45f * Roll(salt + LodgepoleVariants + g)) * (g == groups ? 0.2f : 1f);
                        var arch = Vector3.Normalize(horiz + Vector3.Cross(Vector3.UnitY, horiz) * sway);
                        sprays.Add((centre, arch, drape * (0.85f + 0.15f * f), (Roll(salt + 20 + g) - 0.4f) * 0.35f));
                    }
                }
                clear += (mid ? SlopeTopTo : 0.5f) + SlopeWideTopFrom * Roll(FrondSprays + layer);
            }
            // Three crowning sprays, roughly a third of a turn apart, hang steeply from near the
            // top.
            for (int hang = 0; hang < 3; hang++)
            {
                float az = hang * MathF.PI * 2f / 3f + Roll(150 + hang);
                var horiz = new Vector3(MathF.Cos(az), 0f, MathF.Sin(az));
                var seat = Spine(height - 0.45f - 0.25f * hang);
                sprays.Add((seat, horiz, 0.95f, -1.1f - 0.25f * Roll(160 + hang)));
            }
            var vigour = _tree.Foliage.ColorRgba;
            for (int i = 0; i < sprays.Count; i++)
            {
                var (seat, arch, drape, roll) = sprays[i];
                int salt = 9000 + i;
                float yaw = MathF.Atan2(arch.X, arch.Z);
                var orientation = Quaternion.CreateFromYawPitchRoll(yaw, roll, (Roll(salt) - 0.5f) * 0.5f);
                var axis = Spine(seat.Y - _tree.Y);
                var apex = Vector3.Normalize((seat - axis) with { Y = 0f } + new Vector3(0f, 0.5f, 0f));
                int count = mid ? 36 + (int)(Roll(salt + 1) * 6f) : PineSprays + (int)(Roll(salt + 1) * 12f);
                // count must fit a byte. Drape travels in the colour's W channel.
                _meshes.Sprays.Add(new SprayInstance((byte)count, seat * 0.5f, orientation, (0.95f + SlopeWideTopFrom * Roll(salt + 2)) * (mid ? 1.1f : 1f), (vigour * (0.9f + 0.2f * Roll(salt + 3))) with { W = drape }, apex, radiusAt(seat.Y - _tree.Y)));
            }

            // The bole's line: the lean grows with the square of the height and a slight wave
            // winds round it. Radius tapers to a leader, the sway grows with height and the
            // shade lightens upward.
            Vector3 Spine(float y)
            {
                float t = Math.Clamp(y / height, 0f, 1f);
                return foot + new Vector3(0f, y, 0f) + lean * t * t
                    + new Vector3(MathF.Sin(y * freq + phase), 0f, MathF.Cos(y * freq + phase)) * bend * t;
            }
            float Radius(float y) => MathF.Max(0.012f, girth * (1f - 0.9f * Math.Clamp(y / height, 0f, 1f)));
            float radiusAt(float y) => 0.03f * MathF.Max(y, 0f);
            float Taper(float y) => 0.55f + 0.4f * Math.Clamp(y / height, 0f, 1f);
            // Height of a point above the top trunk cell, the frame the leaf cells are kept in.
            float UpCentreAt(Vector3 at) => at.Y - top;
        }
    }
}
