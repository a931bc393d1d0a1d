/*
 * Builds the trunk, branch and foliage geometry for four procedural tree forms: a tufted puffball,
 * a buttressed fan giant, a palm and a dead snag. Each form defines local Centre, Radius and Shade
 * functions for its trunk line, samples them into rings for _bark.Tube, and then hangs branches
 * (via Branch) and spray or ball instances off points on that line. Puffball, FanGiant and Palm
 * record the trunk as a Limb in _limbs and add foliage to _meshes.Sprays. Puffball and FanGiant
 * keep only sprays that pass NearOwnLeaf against the tree's leaf cells. Variation comes from Roll
 * with integer keys offset by loop index, so each element draws from its own keys. The mid and far
 * flags trade ring spacing, tube sides and instance counts for cheaper geometry.
 */
namespace Brarato.Core.World.Meshing;

using System.Buffers;
using global::System.Numerics;
using Brarato.Core;

public static partial class ChunkMesher
{
    private sealed partial class Tree
    {
        // ---- Puffball: tapering crown, several lobes
        public void Puffball(bool mid)
        {
            var foot = new Vector3(_tree.X + 0.5f, _tree.Y, _tree.Z + 0.5f);
            int topY = _tree.Y + _tree.Length - 1;
            var crownTop = new Vector3(_tree.X + 0.5f, topY + 1.45f, _tree.Z + 0.5f);
            float height = crownTop.Y - _tree.Y;
            float g = Roll(1);
            // Girth grows with both a roll and trunk length; for example, g = 0.5 and Length = 5
            // give (0.20 + 0.04) * (0.9 + 0.3) = 0.288.
            float girth = (0.20f + 0.08f * g) * (0.9f + 0.06f * _tree.Length);
            float a0 = Roll(2) * MathF.Tau;
            var lean = new Vector3(MathF.Cos(a0), 0, MathF.Sin(a0)) * (0.10f + SlopeWideTopFrom * Roll(3));

            // topY - _tree.Y equals Length - 1, so the crown starts a little above the last trunk
            // cell and never below 1.2.
            float crownStart = MathF.Max(1.2f, topY - _tree.Y + 0.1f + 0.4f * Roll(6));
            var rings = new List<Ring>();
            for (float y = -0.2f; y < crownStart + (mid ? 0.6f : SlopeWideTopFrom) - 0.01f; y += mid ? 0.6f : SlopeWideTopFrom)
            {
                float yc = MathF.Min(y, crownStart);
                // The screen value fades quadratically from 1 at the foot to 0 at a height of 0.6;
                // for example, yc = 0.3 gives 0.25 and a ring radius of 1.1 times normal. It is
                // stored on the ring so the tube's radius lambda can flare only the base.
                float screen = yc < 0.6f ? MathF.Pow(1 - MathF.Max(yc, 0) / 0.6f, 2) : 0;
                rings.Add(new Ring(Centre(yc), Radius(yc) * (1 + 0.4f * screen), Shade(yc), 0, 0.65f + SlopeWideTopFrom * Math.Clamp(yc / 1.5f, 0, 1), screen));
            }
            // Lobes are 4 plus the truncated Roll(7) * 3, which is 4 to 6 for rolls below one.
            int lobes = 4 + (int)(Roll(7) * 3);
            float lobePhase = Roll(8) * 6.28f;
            // Only rings with Screen > 0 are lobed. At Screen 1 the sine swings the radius between
            // 1.09 and 1.45 times, giving a fluted foot that smooths out by 0.6 up.
            _bark.Tube(rings, mid ? 7 : LodgepoleVariants, _tree.Trunk.ColorRgba, 1f, (ring, ang) => ring.Radius * (1 + (ring.Screen > 0 ? 0.45f * ring.Screen * (0.6f + 0.4f * MathF.Sin(lobes * ang + lobePhase)) : 0)), true);
            _limbs.Add(new Limb(rings.Select(r => r.Centre).ToList(), rings.Select(r => r.Radius).ToList()));

            // All tuft branches start from the same trunk point at crownStart and fan out around
            // it.
            var tuftBase = Centre(crownStart);
            float tuftAz = Roll(9) * MathF.Tau;
            var puffs = new List<(Vector3 at, float r)>();
            int tufts = 4 + (int)(Roll(LodgepoleVariants) * 3);
            for (int i = 0; i < tufts; i++)
            {
                float ang = i * MathF.Tau / tufts + Roll(20 + i) * 0.8f;
                // Tufts whose angle faces tuftAz get the larger outer factor, so the crown is
                // lopsided towards one side.
                float outer = 0.8f + SlopeWideTopFrom * MathF.Cos(ang - tuftAz);
                var dir = new Vector3(MathF.Cos(ang), 0, MathF.Sin(ang));
                float pr = (0.72f + 0.35f * Roll(30 + i)) * outer;
                // The vertical jitter (Roll - 0.35) * 0.8 is biased upwards, so most puffs sit at
                // or above crownTop.
                var at = crownTop + lean * 0.5f + dir * (SlopeWideTopTo + 0.45f * Roll(40 + i)) * outer + new Vector3(0, (Roll(50 + i) - 0.35f) * 0.8f, 0);
                puffs.Add((at, pr));
                // branches stop short of the puff's core; the needle cluster will hide them
                var mid0 = Vector3.Lerp(tuftBase, at, 0.5f) + Vector3.Cross(Vector3.UnitY, dir) * (Roll(60 + i) - 0.5f) * 0.4f - new Vector3(0, 0.15f, 0);
                Branch(tuftBase, mid0, Vector3.Lerp(tuftBase, at, 0.85f), Radius(crownStart) * (0.5f + 0.15f * Roll(70 + i)), 0.03f, mid ? 3 : 5, mid ? 5 : 6, Shade);
            }
            // The tip puff is appended after the loop, so it is always the last index; the modulo
            // in the spray loop relies on the list being complete here.
            puffs.Add((crownTop + lean * 0.5f + new Vector3(0, 0.45f, 0), 0.8f + 0.25f * Roll(80))); // crown tip, nothing above it
            var leaf = _tree.Leaves.ToHashSet();
            var needleTint = _tree.Foliage.ColorRgba;
            int ct = 0;
            // The loop walks the puff list twice. The first pass (pi < Count) scatters sprays on
            // each puff's shell, and the second pass reuses the same puff via pi % Count to fill a
            // sparser core.
            for (int pi = 0; pi < puffs.Count * 2; pi++)
            {
                bool core = pi >= puffs.Count;
                var (c, pr) = puffs[pi % puffs.Count];
                bool bottled = _tree.Trunk.Key == "dark_trunk"; // bottlebrush: dense wand bundles
                // The spray count scales with the puff's area: pr = 1 at mid gives 22 shell sprays
                // and (int)(22 * 0.35) = 7 core sprays. A puff small enough to give n = 0 adds
                // nothing.
                int n = (int)(pr * pr * (mid ? 22 : bottled ? N : 64) * (core ? (bottled ? 0.2f : 0.35f) : 1f));
                for (int k = 0; k < n; k++)
                {
                    // cz steps evenly from near 1 down to near -1 while the azimuth advances by a
                    // fixed angle per sample, spreading n points over the sphere. The pi * 1.3
                    // term rotates the pattern so the shell and core passes of one puff don't line
                    // up.
                    float cz = 1 - 2 * (k + 0.5f) / n, sr = MathF.Sqrt(1 - cz * cz), ga = k * 2.39996f + pi * 1.3f;
                    var dir = new Vector3(MathF.Cos(ga) * sr, cz, MathF.Sin(ga) * sr);
                    // Core sprays sit at SlopeWideTopTo of the radius, while shell sprays sit
                    // between 0.82 and 1.0 of it for rolls below one.
                    var at = c + dir * pr * (core ? SlopeWideTopTo : 0.82f + 0.18f * Roll(1000 + pi * 200 + k));
                    // A point is dropped if it lies inside any other puff (at 0.98 of that puff's
                    // radius), since it would be buried, or if NearOwnLeaf rejects it against the
                    // tree's leaf cells. This scans all puffs for every candidate point.
                    if (puffs.Where((p, j) => j != pi % puffs.Count && (at - p.at).LengthSquared() < p.r * p.r * 0.98f * 0.98f).Any() || !NearOwnLeaf(leaf, topY, at)) continue;
                    // Each spray gets its own key base from its pass index and sample index, and v
                    // + 1 to v + 4 feed its separate rolls.
                    int v = 9000 + pi * 300 + k;
                    var exOut = Vector3.Cross(dir, new Vector3(MathF.Cos(Roll(v) * 6.28f), SlopeWideTopFrom, MathF.Sin(Roll(v) * 6.28f)));
                    // The cross product vanishes when dir is parallel to the rolled vector, so
                    // UnitX stands in below 1e-4 to keep Facing's input non-degenerate.
                    var dLt = Facing(exOut.LengthSquared() > 1e-4f ? exOut : Vector3.UnitX, Vector3.Normalize(dir + new Vector3(0, 0.35f, 0)));
                    // Upward-facing and higher sprays get more youth, core sprays get 0.2 less,
                    // and the result is clamped to [SlopeWideTopFrom, 1] before being stored in
                    // the tint's W.
                    float youth = Math.Clamp(0.5f + SlopeWideTopFrom * dir.Y + 0.2f * (at.Y - crownTop.Y + 1) / BankHeight + (Roll(v + 1) - 0.5f) * 0.12f - (core ? 0.2f : 0), SlopeWideTopFrom, 1);
                    // Mid detail picks variant indices 16 to 23 and full detail picks 0 to 15, for
                    // rolls below one.
                    int vi = mid ? 16 + (int)(Roll(v + 2) * 8) : (int)(Roll(v + 2) * 16);
                    // The position is halved on its way into SprayInstance, and the tint's W is
                    // replaced by youth.
                    _meshes.Sprays.Add(new SprayInstance((byte)vi, at * 0.5f, dLt, (1.1f + 0.4f * Roll(v + 3)) * (mid ? 1.25f : (bottled ? 1.3f : 1)), (needleTint * (0.88f + 0.24f * Roll(v + 4))) with { W = youth }, Vector3.Normalize(dir + new Vector3(0, SlopeWideTopFrom, 0)), Shade(at.Y - _tree.Y)));
                    ct++;
                }
            }

            // A short stem leaning its own way, a little thinner at the crown.
            Vector3 Centre(float y) => foot + new Vector3(0f, y, 0f) + lean * MathF.Pow(Math.Clamp(y / height, 0f, 1f), 1.5f);
            // The radius tapers linearly to 0.65 of girth at the top and stays constant beyond the
            // ends because of the clamp.
            float Radius(float y) => girth * (1f - 0.35f * Math.Clamp(y / height, 0f, 1f));
            // The shade grows with height above the foot and is zero below it.
            float Shade(float y) => 0.04f * MathF.Max(y, 0f);
        }

        // ---- Fan giant: buttress-flared trunk, whorled shelves, top rosette of splayed sprays
        public void FanGiant(bool mid)
        {
            var foot = new Vector3(_tree.X + 0.5f, _tree.Y, _tree.Z + 0.5f);
            int topY = _tree.Y + _tree.Length - 1;
            float height = _tree.Length + SlopeWideTopFrom + (Roll(PineVariants) - SlopeWideTopFrom) * 3.2f, g = Roll(1);
            float girth = (SlopeWideTopFrom + 0.26f * g) * (0.75f + 0.03f * _tree.Length);
            float a0 = Roll(2) * MathF.Tau;
            var lean = new Vector3(MathF.Cos(a0), 0, MathF.Sin(a0)) * (0.15f + 0.75f * Roll(3));
            float bend = 0.08f + 0.22f * Roll(4);
            float freq = 0.25f + 0.35f * Roll(5);
            float phase = Roll(6) * 6.28f;

            var rings = new List<Ring>();
            // Rings are spaced finely below BankHeight, where the buttress detail is, and coarsely
            // above it.
            for (float y = -0.3f; y < height + 0.01f; y += y < BankHeight ? (mid ? 0.5f : 0.25f) : (mid ? 1.2f : 0.6f))
            {
                float yc = MathF.Min(y, height);
                // The root flare covers the bottom 2.4 units; for example, yc = 1.2 gives 0.5^2.2
                // ≈ 0.22, about a 5% wider ring before the fin lambda adds more.
                float root = yc < 2.4f ? MathF.Pow(1 - MathF.Max(yc, 0) / 2.4f, 2.2f) : 0;
                rings.Add(new Ring(Centre(yc), Radius(yc) * (1 + 0.25f * root), Shade(yc), 0, 0.6f + 0.35f * Math.Clamp(yc / 3, 0, 1), root));
            }
            int fins = 4 + (int)(Roll(7) * 3);
            float finPhase = Roll(8) * 6.28f;
            float finReach = 1.6f + 1.2f * Roll(9);
            _bark.Tube(rings, mid ? 9 : 16, _tree.Trunk.ColorRgba, 1.5f,
                (ring, ang) => ring.Radius * (1 + (ring.Screen > 0 ? 0.25f * ring.Screen * (0.7f + 0.3f * MathF.Cos(fins * ang + finPhase)) : 0)), true);
            _limbs.Add(new Limb(rings.Select(r => r.Centre).ToList(), rings.Select(r => r.Radius).ToList()));

            // _tree.Leaves must not be empty here, because Max throws on an empty sequence.
            float outer = _tree.Leaves.Max(l => MathF.Sqrt(l.Item1 * l.Item1 + l.Item3 * l.Item3)); // widest leaf cell out from the trunk
            var rosettes = new List<(Vector3 at, Vector3 dir)>();
            int whorls = 5 + (int)(Roll(LodgepoleVariants) * 3);
            // Every whorl branch, fan base and vine starts from this one crown point half a unit
            // below the top.
            var crown0 = Centre(height - 0.5f);
            for (int w = 0; w < whorls; w++)
            {
                float wa = w * MathF.Tau / whorls + Roll(20 + w) * SlopeTopTo;
                var wdir = new Vector3(MathF.Cos(wa), 0, MathF.Sin(wa));
                float reach = outer * (0.5f + 0.25f * Roll(30 + w));
                var tip = crown0 + wdir * reach + new Vector3(0, SlopeWideTopFrom + 0.4f * Roll(40 + w), 0);
                var mid0 = crown0 + wdir * reach * 0.45f + new Vector3(0, 0.45f, 0);
                // The limb returned by Branch is kept so the fans below can be attached to its
                // surface.
                var limb = Branch(crown0, mid0, tip, Radius(height - 0.5f) * (0.45f + 0.1f * Roll(50 + w)), 0.05f, mid ? 3 : 6, mid ? 5 : 7, Shade);
                rosettes.Add((tip, wdir));
                // two fans per whorl
                for (int k = 0; k < 2; k++)
                {
                    // Nearest finds the point on the whorl limb closest to its curve at t = 0.6 or
                    // 0.75. The returned fa is the fan's start, and ta (capped through min(ta *
                    // 0.6, 0.08)) sets the fan's thickness.
                    var (fa, ta) = Nearest(limb, Bezier(crown0, mid0, tip, 0.6f + 0.15f * k));
                    // The two fans turn opposite ways off the whorl direction, one with +, one
                    // with -.
                    float na = wa + (k == 0 ? 1 : -1) * (0.5f + 0.4f * Roll(60 + w * 4 + k));
                    var nd = new Vector3(MathF.Cos(na), 0, MathF.Sin(na));
                    var fc = fa + nd * outer * (0.35f + 0.2f * Roll(70 + w * 4 + k)) + new Vector3(0, 0.15f + 0.2f * Roll(80 + w * 4 + k), 0);
                    Branch(fa, Vector3.Lerp(fa, fc, 0.5f) + new Vector3(0, 0.12f, 0), fc, MathF.Min(ta * 0.6f, 0.08f), 0.025f, mid ? 2 : 4, 5, Shade);
                    rosettes.Add((fc, nd));
                }
            }
            // occasional climbing vine draping the rosette upward
            if (Roll(13) < 0.45f)
            {
                for (int v = 0; v < 3; v++)
                {
                    float va = v * MathF.Tau / 3 + Roll(StrandVariants + v);
                    var vdir = new Vector3(MathF.Cos(va), 0, MathF.Sin(va));
                    var vt = crown0 + vdir * outer * (0.18f + 0.12f * Roll(17 + v)) + new Vector3(0, 1f + 0.5f * Roll(20 + v), 0);
                    Branch(crown0, Vector3.Lerp(crown0, vt, 0.5f) + new Vector3(0, SlopeWideTopFrom, 0), vt, Radius(height - 0.5f) * SlopeWideTopFrom, 0.04f, mid ? 2 : 4, 5, Shade);
                    rosettes.Add((vt, vdir));
                }
            }
            // tip bud above the last leaf
            rosettes.Add((Centre(height) + new Vector3(0, 0.1f, 0), Vector3.Zero));

            var leaf = _tree.Leaves.ToHashSet();
            var needleTint = _tree.Foliage.ColorRgba;
            for (int pi = 0; pi < rosettes.Count; pi++)
            {
                var (pc, dir) = rosettes[pi];
                int layers = mid ? 5 : 9;
                float az0 = Roll(400 + pi) * MathF.Tau;
                for (int ei = 0; ei < layers; ei++)
                {
                    int v = 9000 + pi * 40 + ei;
                    float ea = az0 + ei * MathF.Tau / layers + (Roll(v) - 0.5f) * 0.5f;
                    var exOut = new Vector3(MathF.Cos(ea), 0, MathF.Sin(ea));
                    // A rosette with a direction favours blades pointing along it via the dot
                    // product, while the tip bud uses align = 1 for every blade.
                    float align = dir == Vector3.Zero ? 1 : SlopeWideTopTo + 0.45f * Vector3.Dot(exOut, dir);
                    float rr = (2.3f + 1.3f * Roll(v + 1)) * (SlopeWideTopTo + 0.45f * align);
                    // blades extend past the leaf cell: the cell only seeds them
                    var root = pc + exOut * rr * 0.5f;
                    if (!NearOwnLeaf(leaf, topY, root)) continue;
                    // The age values here are 100 to 101 for mid and 94 to 97 otherwise, for rolls
                    // below one, and are passed as the spray's byte variant.
                    int age = mid ? 100 + (int)(Roll(v + 2) * 2) : 94 + (int)(Roll(v + 2) * 4);
                    var ex = Quaternion.CreateFromYawPitchRoll(MathF.Atan2(exOut.X, exOut.Z), -0.05f - 0.15f * Roll(v + 3), (Roll(v + 4) - 0.5f) * 0.4f);
                    float lk = Math.Clamp(0.6f + SlopeWideTopFrom * (dir == Vector3.Zero ? 1 : 0.5f) + (Roll(v + 5) - 0.5f) * 0.15f, 0.4f, 1);
                    // The blade length rr is halved along with the position when stored.
                    _meshes.Sprays.Add(new SprayInstance((byte)age, pc * 0.5f, ex, rr * 0.5f, (needleTint * (0.88f + 0.24f * Roll(v + 6))) with { W = lk }, Vector3.Normalize(exOut + new Vector3(0, 1.2f, 0)), Shade(pc.Y - _tree.Y)));
                }
            }

            // base epiphytes and hanging lianas
            var bark = new Shape(_meshes.Natural);
            for (int b = 0; b < (mid ? 1 : 2) + (int)(Roll(600) * 2); b++)
            {
                // Epiphyte heights run from 2 upwards but never above 60% of the trunk height.
                float ey = MathF.Min(height * 0.6f, 2 + 8 * Roll(610 + b));
                float ea0 = Roll(620 + b) * MathF.Tau;
                var edir = new Vector3(MathF.Cos(ea0), 0, MathF.Sin(ea0));
                // The epiphyte is seated at 0.9 of the local radius so it sits slightly into the
                // bark rather than floating.
                Epiphyte(bark, Centre(ey) + edir * Radius(ey) * 0.9f, edir, 630 + b * 100, mid, 1.7f);
            }
            // The lianas receive the trunk curve itself, so they follow the same lean and sway as
            // the bole.
            Lianas(bark, t => Centre(t), foot, 1, 710, mid, 0.08f, 1f);

            // A thick bole that leans and bends slowly, thinning towards the crown.
            Vector3 Centre(float y)
            {
                float t = Math.Clamp(y / height, 0f, 1f);
                // The lean grows with the square of relative height, and the sine and cosine sway
                // is scaled by bend * t, so the foot stays fixed while the upper bole winds.
                return foot + new Vector3(0f, y, 0f) + lean * t * t
                    + new Vector3(MathF.Sin(y * freq + phase), 0f, MathF.Cos(y * freq + phase)) * bend * t;
            }
            // The radius tapers to 0.55 of girth at the top.
            float Radius(float y) => girth * (1f - 0.45f * Math.Clamp(y / height, 0f, 1f));
            float Shade(float y) => 0.025f * MathF.Max(y, 0f);
        }

        // ---- Palm: straight ringed stem, one leaning tuft of fronds, a crown shaft button
        public void Palm(bool mid)
        {
            var foot = new Vector3(_tree.X + 0.5f, _tree.Y, _tree.Z + 0.5f);
            // Palm height is the trunk length plus half a unit, with no roll.
            float height = _tree.Length + 0.5f;
            float g = Roll(1);
            float girth = (0.17f + 0.05f * g) * (0.9f + 0.03f * _tree.Length);
            float a0 = Roll(2) * MathF.Tau;
            var leanDir = new Vector3(MathF.Cos(a0), 0, MathF.Sin(a0));
            float lean = SlopeWideTopFrom + 0.6f * Roll(3);

            var rings = new List<Ring>();
            for (float y = -0.2f; y < height + 0.01f; y += mid ? SlopeTopTo : SlopeWideTopFrom)
            {
                float yc = MathF.Min(y, height);
                rings.Add(new Ring(Centre(yc), Radius(yc), Shade(yc), 0, SlopeTopTo + 0.25f * Math.Clamp(yc / 2, 0, 1)));
            }
            _bark.Tube(rings, mid ? 7 : LodgepoleVariants, _tree.Trunk.ColorRgba, 1, null, true);
            _limbs.Add(new Limb(rings.Select(r => r.Centre).ToList(), rings.Select(r => r.Radius).ToList()));

            var crown = Centre(height);
            var needleTint = _tree.Foliage.ColorRgba;
            int fronds = mid ? 9 : 15, ge = LodgepoleVariants, gr = FrondSprays;
            float az0 = Roll(LodgepoleVariants) * MathF.Tau;
            // The first `fronds` iterations are spreading fronds. The extra 1 (mid) or 3
            // iterations are zenith shoots, flagged by pi >= fronds.
            for (int pi = 0; pi < fronds + (mid ? 1 : 3); pi++) // upright central shoots follow the spread
            {
                int v = 9000 + pi * ge;
                bool zenith = pi >= fronds;
                // Spreading fronds step their azimuth by a fixed angle per index from a rolled
                // start, while zenith shoots pick a free azimuth.
                float az = zenith ? Roll(v) * MathF.Tau : az0 + pi * 2.39996f + (Roll(v) - 0.5f) * SlopeWideTopFrom;
                float t2l = zenith ? 1f : pi / (float)fronds;
                // The frond pitch climbs with index: pi = 0 gives -0.7 and t2l = 0.5 gives -0.15
                // before jitter. Zenith shoots get 1.3 to 1.5.
                float t2b = zenith ? 1.3f + 0.2f * Roll(v + 1) : -0.7f + 1.1f * t2l + (Roll(v + 1) - 0.5f) * 0.2f;
                // The frond length peaks for the middle of the sequence; t2l = 0.5 gives 3.4 and
                // the ends give 2.9, before the roll factor.
                float elevation = (zenith ? 2 : 2.4f + 1f * (1 - MathF.Abs(t2l - 0.5f))) * (0.85f + SlopeWideTopFrom * Roll(v + 2));
                // Later fronds root up to 0.15 lower than the crown point, staggering the tuft.
                var root = crown + new Vector3(0, -0.15f * t2l, 0);
                int age = mid ? 98 + (int)(Roll(v + 3) * 2) : gr + (int)(Roll(v + 3) * 4);
                var ex = Quaternion.CreateFromYawPitchRoll(az, t2b, (Roll(v + 4) - 0.5f) * 0.5f);
                var exd = new Vector3(MathF.Sin(az), 0.8f, MathF.Cos(az));
                // Zenith shoots use a fixed tint, while fronds scale the foliage colour and set W
                // from 1 for the first frond down to about 0.75 for the last.
                var tint = zenith ? new Vector4(0.42f, 0.33f, 0.22f, SlopeWideTopTo) : (needleTint * (0.88f + 0.24f * Roll(v + 5))) with { W = 0.75f + 0.25f * (1 - t2l) }; // green vigor varies per spear-cluster
                _meshes.Sprays.Add(new SprayInstance((byte)age, root * 0.5f, ex, elevation * 0.5f, tint, Vector3.Normalize(exd), Shade(root.Y - _tree.Y) * 1.3f));
            }

            // crown shaft button at the top end
            var bark = new Shape(_meshes.Natural);
            var shaft = new Vector4(SlopeWideTopFrom, 0.33f, 0.18f, 0);
            // The shaft has 3 balls at mid detail, and 5 plus up to 3 more from Roll(30)
            // otherwise.
            for (int b = 0; b < (mid ? 3 : 5 + (int)(Roll(30) * 4)); b++)
            {
                float bang = b * 2.4f + Roll(31);
                // The balls are spaced around the stem just outside its top radius and drop 0,
                // 0.15 and 0.3 units in turn by b % 3.
                var bc = Centre(height - 0.45f) + new Vector3(MathF.Cos(bang) * (Radius(height) + 0.1f), -0.15f * (b % 3), MathF.Sin(bang) * (Radius(height) + 0.1f));
                bark.Ball(bc, 0.17f + 0.04f * Roll(40 + b), (shaft * (0.85f + SlopeWideTopFrom * Roll(50 + b))) with { W = 0 }, new Vector2(2f, 0f));
            }

            // The palm bows along its lean, more towards the crown.
            Vector3 Centre(float y)
            {
                float t = Math.Clamp(y / height, 0f, 1f);
                // The bow grows with the square of relative height and has no sway term, unlike
                // the other forms.
                return foot + new Vector3(0f, y, 0f) + leanDir * lean * t * t;
            }
            // The stem starts at 1.15 times girth and narrows to 0.85 times at the top.
            float Radius(float y) => girth * (1.15f - 0.3f * Math.Clamp(y / height, 0f, 1f));
            float Shade(float y) => 0.05f * MathF.Max(y, 0f);
        }

        // ---- Snag: leafless standing dead tree, gnarly unwinding spiral trunk, a few outward spurs
        public void Snag(bool mid, bool far)
        {
            var foot = new Vector3(_tree.X + 0.5f, _tree.Y, _tree.Z + 0.5f);
            float height = _tree.Length + 0.4f + 0.5f * Roll(1);
            float g = Roll(2);
            float girth = (0.2f + 0.08f * g) * (0.85f + 0.05f * _tree.Length);
            float a0 = Roll(3) * MathF.Tau;
            // The lean magnitude uses the product of two Roll(4) calls on top of a 0.1 base.
            var lean = new Vector3(MathF.Cos(a0), 0, MathF.Sin(a0)) * (0.1f + 0.5f * Roll(4) * Roll(4));
            float bend = 0.05f + 0.08f * Roll(5);
            float freq = 0.6f + 0.6f * Roll(6);
            float phase = Roll(7) * 6.28f;

            var rings = new List<Ring>();
            // Ring spacing coarsens with distance: 0.35 at full detail, 0.8 at mid and 1.6 when
            // far.
            float step = far ? 1.6f : (mid ? 0.8f : 0.35f);
            float wobble = Roll(8) * 6.28f;
            // The bound runs one step past height, and the break stops right after the clamped
            // ring, so the top ring lands exactly at height only once. With height 5.3 and step
            // 1.6, y goes -0.2, 1.4, 3.0, 4.6, then 6.2 (clamped to 5.3) and breaks.
            for (float y = -0.2f; y < height + step; y += step)
            {
                float yc = MathF.Min(y, height);
                float root = yc < 0.6f ? MathF.Pow(1 - MathF.Max(yc, 0) / 0.6f, 2) : 0;
                // The radius gets an 8% sine wobble along the height on top of the root flare, and
                // the shade is fixed at zero.
                rings.Add(new Ring(Centre(yc), Radius(yc) * (1 + 0.45f * root) * (1 + 0.08f * MathF.Sin(yc * 5 + wobble)), 0, 0, SlopeWideTopTo + 0.35f * Math.Clamp(yc / 1.5f, 0, 1), root));
                if (yc >= height) break;
            }
            int lobes = 3 + (int)(Roll(9) * 3);
            // The lobe term is multiplied by Screen, so rings above 0.6 keep their plain radius.
            // Near the foot the lobes are scaled further by a sine of the ring's Height.
            _bark.Tube(rings, far ? 5 : mid ? 6 : 9, _tree.Trunk.ColorRgba, 1f, (ring, ang) => ring.Radius * (1 + (ring.Screen > 0 ? 0.3f * ring.Screen * MathF.Sin(lobes * ang) : 0) * (0.6f + 0.4f * MathF.Sin(ring.Height * 7))), far);

            // no spurs or branchlets at distance: the silhouette is the trunk alone
            if (far) return;

            // spurs: up and out from the broken top
            var crown = Centre(height);
            // Spurs are spaced evenly around the broken top with up to 0.8 radians of jitter each.
            int spurs = mid ? 3 : 5;
            for (int s = 0; s < spurs; s++)
            {
                float sa = s * MathF.Tau / spurs + Roll(20 + s) * 0.8f;
                var sd = new Vector3(MathF.Cos(sa), 0, MathF.Sin(sa));
                float sr = Radius(height) * SlopeTopTo;
                var sr0 = crown + sd * sr - new Vector3(0, 0.05f, 0);
                // Each spur rises 0.25 to 1.0 units, drifting slightly outwards.
                var sr1 = sr0 + new Vector3(0, 0.25f + 0.75f * Roll(30 + s) * Roll(30 + s), 0) + sd * 0.08f * Roll(40 + s);
                // A three-ring tube with 4 sides narrows to 0.006 at the tip, forming a splinter
                // point.
                _bark.Tube(
                [
                    new Ring(sr0, sr * SlopeWideTopTo, 0, 0, 0.8f),
                    new Ring(Vector3.Lerp(sr0, sr1, 0.5f), sr * SlopeWideTopFrom, 0, 0, 0.85f),
                    new Ring(sr1, 0.006f, 0, 0, 0.9f),
                ], 4, _tree.Trunk.ColorRgba, SlopeWideTopFrom, null, true);
            }

            // fracture-tip branchlets with snipped hooks
            int tws = 1 + (int)(Roll(50) * 4);
            // There are 1 to 4 branchlets, for Roll(50) below one.
            for (int twc = 0; twc < tws; twc++)
            {
                int tv = 100 + twc * LodgepoleVariants;
                // Each branchlet's height is a rolled fraction of the trunk, starting at 35% of
                // it.
                float tc = height * (0.35f + SlopeWideTopTo * Roll(tv));
                float ta = Roll(tv + 1) * MathF.Tau;
                var dir = Vector3.Normalize(new Vector3(MathF.Cos(ta), 0.2f + 0.6f * Roll(tv + 2), MathF.Sin(ta)));
                // Hooks are allowed only at full detail and on roughly a third of rolls.
                bool isHook = Roll(tv + 3) < 0.35f && !mid;
                // A plain branchlet's length exceeds the local trunk radius by at least 0.15, so
                // it always pokes out of the bark. Hooks are longer, at 0.8 to 2.0.
                float len = isHook ? 0.8f + 1.2f * Roll(tv + 4) : Radius(tc) + 0.15f + 0.35f * Roll(tv + 4);
                var tw1 = Centre(tc) + dir * len + new Vector3(0, isHook ? SlopeWideTopFrom * len : 0, 0);
                var mid0 = Vector3.Lerp(Centre(tc), tw1, 0.5f) + new Vector3(Roll(tv + 5) - 0.5f, 0, Roll(tv + 6) - 0.5f) * SlopeWideTopFrom * len;
                // Branchlets are left uncapped (cap: false), like the hook.
                Branch(Centre(tc), mid0, tw1, MathF.Min(Radius(tc) * 0.4f, 0.07f), 0.012f, isHook ? 4 : 1, mid ? 4 : 5, Shade, cap: false);
                if (isHook)
                {
                    // The hook branches off the branchlet's own curve at t = 0.6, so it starts on
                    // the branchlet rather than on the trunk.
                    var hm = Bezier(Centre(tc), mid0, tw1, 0.6f);
                    var hk = hm + Vector3.Normalize(dir + new Vector3(Roll(tv + 7) - 0.5f, 0.6f, Roll(tv + 8) - 0.5f)) * 0.4f * len;
                    Branch(hm, Vector3.Lerp(hm, hk, 0.5f), hk, 0.025f, 0.008f, 2, 4, Shade, cap: false);
                }
            }

            // The trunk's line, girth and sway at a height above the foot: the lean grows with the
            // square of the height and a slow spiral winds round it.
            Vector3 Centre(float y)
            {
                float t = Math.Clamp(y / height, 0f, 1f);
                return foot + new Vector3(0f, y, 0f) + lean * t * t
                    + new Vector3(MathF.Sin(y * freq + phase), 0f, MathF.Cos(y * freq + phase)) * bend * t;
            }
            // The radius tapers to 0.4 of girth at the top, a steeper narrowing than the living
            // forms.
            float Radius(float y) => girth * (1f - 0.6f * Math.Clamp(y / height, 0f, 1f));
            float Shade(float y) => 0.02f * MathF.Max(y, 0f);
        }
    }
}
