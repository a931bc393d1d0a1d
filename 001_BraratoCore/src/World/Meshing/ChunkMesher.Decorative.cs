/*
 * Generates procedural decorative geometry for chunk meshes and adjusts liquid meshes after they
 * are built. Thicket places thorny canes over a cluster of bush cells, then adds branchlets,
 * leaves, thorns and berry clumps, with counts and resolution cut back as the detail level rises.
 * Caps builds a group of mushrooms from turned profiles, taking every random value from the
 * supplied roll function. ShoreDepths rewrites the Y blend of upward liquid vertices from the
 * shared _drawnPoints and _onSurface arrays. FallRuns finds tall runs of visible side faces in
 * columns that hold liquid and returns them as flags, or null when there are none.
 */
using System.Numerics;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    // A thorny bush cluster: arching canes rising from the cluster's bushes,
    // side branches fanning leaves, leaves along each cane and small berry
    // clumps hanging under the cane tips. Drawn only below detail 3.
    static void Thicket(List<(int X, int Y, int Z)> bushes, BlockType block,
        (int X, int Y, int Z) origin, ChunkMeshes meshes, int detail, bool shadow = false)
    {
        // Detail 3 and above draws nothing at all, because the thicket has no coarse form.
        if (detail >= 3)
        {
            return;
        }

        // The key orders cells by X, then Z, then Y, so the same anchor bush is chosen whatever
        // the list order; (1,2,3) scores 10000 + 300 + 2 = 10302. Every per-place value below is
        // keyed on this anchor.
        var first = bushes.MinBy(b => (b.X * 10000) + (b.Z * 100) + b.Y);
        int locX = origin.X + first.X;
        int locY = origin.Y + first.Y;
        int locZ = origin.Z + first.Z;
        // The floor point is the cluster's mean cell centre (hence the +0.5) at the lowest bush's
        // Y.
        var floor = new Vector3(
            (float)bushes.Average(b => b.X) + 0.5f,
            bushes.Min(b => (float)b.Y),
            (float)bushes.Average(b => b.Z) + 0.5f);
        int size = bushes.Count;
        // A single bush gets a reach of 0, which later sets lean to zero instead of dividing by
        // zero.
        float reach = size == 1 ? 0f : bushes.Max(b => FarthestReach(b, floor));
        // Stature grows slowly with cluster size: 1 bush gives 1, 5 give 1.2 and 10 give 1.3.
        float stature = 1f + (0.1f * MathF.Sqrt(size - 1));

        // The shadow pass writes the same geometry into the shadow meshes. Berries go through
        // their own Shape over the natural mesh.
        var (natural, foliage, naturalE) = shadow
            ? (new Shape(meshes.ShadowNatural, 0.5f, 0),
                new Shape(meshes.ShadowFoliage, 0.5f, 0),
                new Shape(meshes.ShadowNatural, 0.5f, 0))
            : (new Shape(meshes.Natural, 0.5f, 0),
                new Shape(meshes.Foliage, 0.5f, 0),
                new Shape(meshes.Natural, 0.5f, 0));

        // Only detail 0 adds thorns and the three-leaf fans.
        bool decorative = detail == 0;
        var blockColor = block.ColorRgba;
        // This point sits 1.6 × stature above the floor and is passed to every Leaf call.
        var high = floor + new Vector3(0f, 1.6f * stature, 0f);

        // One heading per place
        float skew = Ecc(locX, locY, locZ, 1) * (MathF.PI * 2f);

        // Cane count traced for an Ecc value of 0.5 and 4 bushes: (24 + 5) × sqrt(1.173) × 4^0.4 ≈
        // 29 × 1.083 × 1.741 ≈ 54. The result is capped at 96.
        int stems = Math.Min(96, (int)((24f + (Ecc(locX, locY, locZ, 2) * 10f))
            * MathF.Sqrt(stature) * MathF.Pow(size, 0.4f)));
        // Higher detail steps over canes instead of reducing their count, so the indices that set
        // the angles keep the spacing even.
        int stride = detail == 0 ? 1 : detail == 1 ? 2 : 3;
        // Holds each cane tip and branch end with its outward direction, as anchors for the berry
        // clumps.
        var tips = new List<(Vector3 Tip, Vector3 Arm)>();
        var gills = new Vector2(6f, 0f);

        // The canes: the first ones spread evenly around the place, the extra
        // wide ones low and short around the rim.
        int extra = stems * 3 / LodgepoleVariants;
        // Indices from stems upward are the extra wide canes.
        for (int i = 0; i < stems + extra; i += stride)
        {
            bool wide = i >= stems;
            // The modulo keeps the index inside the list if the product rounds up to size.
            var pick = bushes[(int)(Ecc(locX, locY, locZ, 43 + i) * size) % size];
            var bush = new Vector3(pick.X + 0.5f, pick.Y, pick.Z + 0.5f);
            // Lean points from the cluster centre to this bush, scaled so the farthest bush has
            // length 1.
            var lean = reach > 0f ? new Vector2(bush.X - floor.X, bush.Z - floor.Z) / reach : Vector2.Zero;

            // Main canes are spaced 2π/stems apart and wide canes 2π/extra apart, each turned by
            // 0.9 times its own per-cane value.
            float direction = (wide ? (i - stems) * (MathF.PI * 2f) / Math.Max(1, extra)
                : i * (MathF.PI * 2f) / stems)
                + (Ecc(locX, locY, locZ, LodgepoleVariants + i) * 0.9f);
            // The direction is bent outward by the bush's lean. The tiny X offset keeps Normalize
            // off a zero vector when the lean cancels the direction exactly.
            var arm = Vector2.Normalize(new Vector2(MathF.Cos(direction),
                MathF.Sin(direction)) + (lean * 1.6f) + new Vector2(0.0001f, 0f));
            var heading = MathF.Atan2(arm.Y, arm.X);
            var defer = new Vector3(arm.X, 0f, arm.Y);
            // Because the cosine lies in [-1, 1], skirt lies in [0.55, 1.05], so canes facing the
            // skew heading reach farther.
            float skirt = 0.8f + (0.25f * MathF.Cos(heading - skew));
            float crown = (2.4f + (2.6f * Ecc(locX, locY, locZ, 20 + i))) * skirt * MathF.Sqrt(stature);

            // Some of the main canes stand bare and tall; toward the place's
            // edge the canes are cut lower.
            bool bare = !wide && Ecc(locX, locY, locZ, 65 + i) < SlopeWideTopFrom;
            // Cover is 1.2 at the cluster centre and falls to 0.75 at the rim (lean length 1 or
            // more), shortening the outer canes.
            float cover = 1.2f - (0.45f * Math.Min(1f, lean.Length()));
            float tall = wide ? (1.4f + (1.3f * Ecc(locX, locY, locZ, 30 + i))) * MathF.Sqrt(stature)
                : (bare ? 5.5f + (BankHeight * Ecc(locX, locY, locZ, 30 + i))
                    : 3f + (2.4f * Ecc(locX, locY, locZ, 30 + i)))
                * (0.75f + (0.25f * skirt)) * MathF.Sqrt(stature) * cover;
            // The root is jittered up to ±0.45 within the bush cell and sunk 0.05 below its floor.
            var root = bush + new Vector3(Ecc(locX, locY, locZ, 41 + i) - 0.5f, 0f, Ecc(locX, locY, locZ, WeeperSprays + i) - 0.5f)
                * 0.9f - new Vector3(0f, 0.05f, 0f);
            // Skid is the middle control point of the quadratic curve, raised by tall and shifted
            // outward and sideways. The cane therefore arches up and comes down to a low tip.
            var skid = root + (defer * crown * (bare ? 0.4f : SlopeWideTopTo))
                + new Vector3(0f, tall, 0f)
                + (Vector3.Cross(Vector3.UnitY, defer) * (Ecc(locX, locY, locZ, 50 + i) - 0.5f) * 1.2f);
            // The tip lies 1.15 × crown out, which is past the control point, and only slightly
            // above the root. Bare canes end higher.
            var tip = root + (defer * crown * 1.15f)
                + new Vector3(0f, bare ? 1f + (1.2f * Ecc(locX, locY, locZ, 60 + i))
                : 0.15f + (0.8f * Ecc(locX, locY, locZ, 60 + i)), 0f);

            var shade = Vector4.Lerp(new Vector4(0.42f, 0.17f, 0.2f, 1f),
                new Vector4(0.36f, 0.22f, 0.16f, 1f), Ecc(locX, locY, locZ, 70 + i));

            // The cane itself, thinning toward the tip.
            int segments = detail == 0 ? 9 : detail == 1 ? 4 : 3;
            var rings = new List<Ring>();
            // The curve gets segments + 1 rings, with a radius that tapers from 0.017 at the root
            // to 0.009 at the tip.
            for (int k = 0; k <= segments; k++)
            {
                float t = k / (float)segments;
                rings.Add(new Ring(Bezier(root, skid, tip, t), 0.017f - (0.008f * t), 0.25f * t, 0.25f * t, 1f, 0f));
            }
            natural.Tube(rings, detail == 0 ? 6 : detail == 1 ? 4 : 3, shade, 1f, null, true, gills);
            // The direction from the point at t = 0.85 to the tip approximates the cane's end
            // tangent.
            tips.Add((tip, Vector3.Normalize(tip - Bezier(root, skid, tip, 0.85f))));

            if (decorative)
            {
                // Thorns: small three-sided spikes along the cane, turning
                // around it from one to the next.
                int thorns = (int)(Vector3.Distance(root, tip) / 0.09f);
                for (int s = 1; s < thorns; s++)
                {
                    float along = (s + (0.4f * Ecc(locX, locY, locZ, 400 + (i * 60) + s))) / thorns;
                    var at = Bezier(root, skid, tip, along);
                    // The tangent is taken by a small forward difference, clamped so t never
                    // passes 1.
                    var on = Vector3.Normalize(Bezier(root, skid, tip, Math.Min(1f, along + 0.02f)) - at);
                    // The reference vector turns 2.4 radians per thorn, so successive thorns wind
                    // around the cane.
                    var side = Vector3.Normalize(Vector3.Cross(on, new Vector3(MathF.Cos(s * 2.4f), SlopeWideTopFrom, MathF.Sin(s * 2.4f))));
                    float radius = 0.017f - (0.008f * along);
                    // The base is set at 0.8 of the cane radius at that point, using the same
                    // taper as the rings.
                    var seat = at + (side * radius * 0.8f);
                    var point = seat + (side * 0.022f) - (on * 0.012f);
                    var across = Vector3.Normalize(Vector3.Cross(on, side)) * 0.005f;
                    var left = seat - across;
                    var right = seat + across;
                    var front = seat + (on * 0.01f);
                    // Three triangles from the base edges to the point form an open pyramid.
                    foreach (var (from, to) in new[] { (left, right), (right, front), (front, left) })
                    {
                        var normal = Vector3.Normalize(Vector3.Cross(to - from, point - from));
                        // Each normal is flipped if it faces the cane axis point, so every face
                        // points away from the cane.
                        if (Vector3.Dot(normal, ((from + to + point) / 3f) - at) < 0f)
                        {
                            normal = -normal;
                        }

                        natural.Triangle(natural.Vertex(from, normal, shade, new Vector2(0f, along), gills),
                            natural.Vertex(to, normal, shade, new Vector2(0f, along), gills),
                            natural.Vertex(point, normal, shade, new Vector2(0f, along), gills), normal);
                    }
                }
            }

            // Branchlets shooting out sideways-up, and leaves
            // fanning along them.
            int branches = detail == 0 ? 3 + (int)(Ecc(locX, locY, locZ, 80 + i) * 3f)
                : detail == 1 ? 1 + (int)(Ecc(locX, locY, locZ, 80 + i) * 2f) : 0;
            for (int b = 0; b < branches; b++)
            {
                // Fraction is where along the cane the branchlet starts.
                float fraction = SlopeWideTopFrom + (0.6f * Ecc(locX, locY, locZ, 81 + (i * 8) + b));

                var start = Bezier(root, skid, tip, fraction);
                var on = Vector3.Normalize(Bezier(root, skid, tip, Math.Min(1f, fraction + 0.03f)) - start);
                // Even and odd branchlets go to opposite sides of the cane, with a bias outward
                // along the cane's heading and upward.
                var outward = Vector3.Normalize(Vector3.Cross(on, Vector3.UnitY)
                    * (b % 2 == 0 ? 1f : -1f) + (defer * 0.4f) + new Vector3(0f, 0.5f, 0f));
                var tilt = start + (outward * (0.6f + (SlopeTopTo * Ecc(locX, locY, locZ, 82 + (i * 8) + b))));
                // The middle control point is raised 0.15 so the branchlet bows upward.
                var baek = Vector3.Lerp(start, tilt, 0.5f) + new Vector3(0f, 0.15f, 0f);
                natural.Tube(new List<Ring>
                {
                    new Ring(start, 0.009f, 0.25f, 0.15f, 1f, 0f),
                    new Ring(baek, 0.007f, SlopeWideTopFrom, 0.25f, 1f, 0f),
                    new Ring(tilt, 0.005f, SlopeWideTopFrom, 0.35f, 1f, 0f),
                }, decorative ? 4 : 3, shade * 1.1f, 1f, null, true, gills);
                tips.Add((tilt, outward));

                int strips = decorative ? 5 : 3;
                for (int L = 0; L < strips; L++)
                {
                    // Leaf points run from 0.25 of the branchlet toward its end, never reaching
                    // it.
                    var at = Bezier(start, baek, tilt, 0.25f + (0.75f * L / strips));
                    var wicked = Vector3.Normalize(outward + new Vector3((Ecc(locX, locY, locZ, 83 + (i * 40) + (b * 8) + L) - 0.5f) * 1.6f,
                        0.25f, (Ecc(locX, locY, locZ, 84 + (i * 40) + (b * 8) + L) - 0.5f) * 1.6f));

                    // At full detail three leaves fan around each point, the
                    // middle one larger.
                    int pitches = decorative ? 3 : 1;
                    for (int span2 = 0; span2 < pitches; span2++)
                    {
                        // With three leaves, spin takes the values −1, 0 and +1 times SlopeTopTo,
                        // fanning them around the central direction.
                        float spin = pitches == 1 ? 0f : (span2 - 1) * SlopeTopTo;
                        var bind = Vector3.Normalize(wicked + (Vector3.Cross(Vector3.UnitY, wicked) * spin));
                        // The modulo guards the case where the product equals the array length.
                        var foliar = BushLeaves[(int)(Ecc(locX, locY, locZ, 85 + (i * 40) + (b * 8) + L + span2) * BushLeaves.Length) % BushLeaves.Length];
                        var tint = blockColor * (0.9f + (0.2f * Ecc(locX, locY, locZ, 86 + (i * 40) + L)));
                        tint.W = 0.85f;
                        foliage.Leaf(at, bind, Vector3.Cross(Vector3.UnitY, bind),
                            (pitches == 1 || span2 == 1 ? 0.26f : 0.2f) * (decorative ? 1f : 1.6f), foliar,
                            tint, high, SlopeWideTopFrom, 0.12f, 0.25f, decorative ? 3 : 2);
                    }
                }
            }

            // Leaves along the cane itself, alternating sides, in small fans
            // that grow fewer and larger at lower detail.
            int forks = (int)(Vector3.Distance(root, tip) / 0.12f);
            // Leaf points are spaced 0.12 apart along the straight root-to-tip distance. Stride
            // thins them at lower detail, just as it thins the canes.
            for (int s = 0; s < forks; s += stride)
            {
                // Forth runs from 0.08 near the root to just under 1 at the tip.
                float forth = 0.08f + (0.92f * (s + 0.5f) / forks);
                var output = Bezier(root, skid, tip, forth);
                var give = Vector3.Normalize(Bezier(root, skid, tip, Math.Min(1f, forth + 0.03f)) - output);
                // Fans alternate sides with the parity of s and are tilted upward and slightly
                // forward.
                var spawn = Vector3.Normalize(Vector3.Cross(give, Vector3.UnitY) * (s % 2 == 0 ? 1f : -1f)
                    + new Vector3(0f, 0.45f, 0f) + (give * SlopeWideTopFrom));
                var seat = output + (spawn * 0.07f);
                // Leaf alpha rises from about 0.5 near the root to 0.95 at the tip.
                float fade = 0.5f + (0.45f * forth);
                int seed = 1000 + (i * 200) + s;
                int nips = detail == 0 ? (Ecc(locX, locY, locZ, seed) < 0.45f ? 5 : 3)
                    : detail == 1 ? 3 : 1;
                // Fewer leaves per fan at lower detail are made longer, so the coverage stays
                // similar.
                float grow = detail == 0 ? 1f : detail == 1 ? 1.45f : 2.4f;
                for (int g = 0; g < nips; g++)
                {
                    // For five leaves the spread is −1.2, −0.6, 0, 0.6 and 1.2. For three leaves
                    // it is −0.8, 0 and 0.8.
                    float fan = nips == 1 ? 0f : ((g / (float)(nips - 1)) - 0.5f) * (nips == 5 ? 2.4f : 1.6f);
                    // The leaf direction is rotated about an axis across both spawn and the cane.
                    // The small Y term keeps that axis from being zero.
                    var direction2 = Vector3.Normalize(Vector3.Transform(spawn, Quaternion.CreateFromAxisAngle(
                            Vector3.Normalize(Vector3.Cross(spawn, give) + new Vector3(0f, 0.001f, 0f)), fan * 0.5f))
                        + (Vector3.Cross(Vector3.UnitY, spawn) * fan * 0.6f)
                        + new Vector3(0f, (Ecc(locX, locY, locZ, seed + LodgepoleVariants + g) - 0.45f) * 0.4f, 0f));

                    var bunk = BushLeaves[(int)(Ecc(locX, locY, locZ, seed + 20 + g) * BushLeaves.Length) % BushLeaves.Length];
                    // The middle leaf of each fan, index nips/2, is the longer one.
                    float length = (g == nips / 2 ? 0.26f : 0.2f)
                        * (0.85f + (SlopeWideTopFrom * Ecc(locX, locY, locZ, seed + 30 + g))) * grow;
                    var tint = blockColor * (0.88f + (0.24f * Ecc(locX, locY, locZ, seed + 40)));
                    tint.W = fade;
                    foliage.Leaf(seat, direction2, Vector3.Cross(Vector3.UnitY, direction2), length,
                        bunk, tint, high, 0.2f * forth * forth, 0.1f, 0.25f, decorative ? 3 : 2);
                }
            }
        }

        // Berry clumps hanging under the cane and branch tips.
        var sideColor = block.SideColorRgba;
        // Clump count traced for an Ecc value of 0.5, 27 stems and detail 1: 24 + 8 = 32, times 1,
        // divided by a stride of 2 gives 16.
        int lentos = (int)((24f + (Ecc(locX, locY, locZ, 3) * 16f))
            * MathF.Sqrt(stems / 27f)) / stride;
        var detune = new Vector2(0f, 0f);
        for (int p = 0; p < lentos; p++)
        {
            // The list is never empty here, since stems is at least 24 and index 0 always draws a
            // cane.
            var runners = tips[(int)(Ecc(locX, locY, locZ, 900 + p) * tips.Count) % tips.Count];
            var edge = runners.Tip;
            var runner = runners.Arm;
            // The clump centre sits back from the tip against its direction and 0.06 lower.
            var lengths = edge - (runner * (0.2f + (0.6f * Ecc(locX, locY, locZ, 910 + p)))) + new Vector3(0f, -0.06f, 0f);
            for (int count = detail == 2 ? 1 : 4 + (int)(Ecc(locX, locY, locZ, 920 + p) * 6f), dust = 0; dust < count; dust++)
            {
                int s1 = 3000 + (p * 20) + dust;
                // The vertical jitter is centred below the clump point, so berries mostly hang.
                var blow = lengths + (new Vector3(Ecc(locX, locY, locZ, s1) - 0.5f,
                    (Ecc(locX, locY, locZ, s1 + 1) - 0.8f) * 0.8f, Ecc(locX, locY, locZ, s1 + 2) - 0.5f) * 0.16f);
                var picks = Ecc(locX, locY, locZ, s1 + 3);
                // Values under 0.65 darken the side colour and the rest brighten it, which gives a
                // mix of dark and bright berries.
                var litter = picks < 0.65f ? sideColor * (0.45f + (0.2f * picks))
                    : sideColor * (1.25f + (0.4f * picks));
                litter.W = 0f;
                float droplet = 0.026f + (0.008f * Ecc(locX, locY, locZ, s1 + 4));
                // A lone berry is drawn larger at lower detail to stand in for the whole group.
                naturalE.Ball(blow, droplet * (decorative ? 0.8f : 1.3f), litter, detune);
                // At detail 0, five smaller balls ring each berry, alternating slightly up and
                // down.
                for (int plod = 0; plod < (decorative ? 5 : 0); plod++)
                {
                    var offset = plod * (MathF.PI * 2f) / 5f;
                    naturalE.Ball(blow + new Vector3(MathF.Cos(offset) * droplet * 0.75f,
                        ((plod % 2) - 0.5f) * droplet * 0.9f, MathF.Sin(offset) * droplet * 0.75f), droplet * 0.5f,
                        litter, detune);
                }
            }
        }
    }

    /// <summary>
    /// Draws a group of 5 to 10 mushrooms around a point. Every random value comes from roll with a
    /// distinct index, and full selects more rings, sides, a stem ring and an underside.
    /// </summary>
    static void Caps(Vector3 floor, BlockType block, Func<int, float> roll, Shape shape, bool full)
    {
        int gronked = 5 + (int)(roll(1) * 6f);
        // Cap alpha carries the block's glow clamped to [0, 1], and the stem carries 0.4 of it.
        var ponged = block.ColorRgba with
        {
            W = Math.Clamp(block.Glow, 0f, 1f),
        };
        var quick = Vector4.Lerp(block.SideColorRgba, Vector4.One, SlopeWideTopTo) with
        {
            W = Math.Clamp(block.Glow * 0.4f, 0f, 1f),
        };
        // The group centre is jittered by up to ±0.1 on each horizontal axis.
        var run = floor + new Vector3(roll(2) - 0.5f, 0f, roll(3) - 0.5f) * 0.2f;
        for (int i = 0; i < gronked; i++)
        {
            // The stems spread out around the cluster's foot; the first two
            // stay small.
            var turn = i * 2.4f + (roll(LodgepoleVariants + i) * 1.2f);
            var lengthen = new Vector3(MathF.Cos(turn), 0f, MathF.Sin(turn));

            // Each foot is placed 0.03 to 0.19 out from the centre and sunk 0.04 units.
            var meshed = run + (lengthen * (0.03f + (0.16f * roll(20 + i))))
                - new Vector3(0f, 0.04f, 0f);
            // Eccentric sets the size of each cap, and the first two are held between 0.05 and
            // 0.2.
            float eccentric = i < 2 ? 0.05f + (0.15f * roll(30 + i)) : roll(30 + i);

            // Burn is the stem height and stubble is the cap radius. Both scale with eccentric.
            float burn = (0.1f + (0.5f * eccentric) + (0.12f * roll(40 + i))) * 1.45f;
            float stubble = (0.06f + (0.16f * eccentric) + (0.04f * roll(50 + i))) * 1.6f;
            // Outlet is the head's horizontal offset, proportional to stem height so taller stems
            // lean farther.
            var outlet = lengthen * (0.12f + (0.25f * roll(60 + i))) * burn
                + new Vector3(roll(70 + i) - 0.5f, 0f, roll(LodgepoleSprays + i) - 0.5f) * 0.08f * burn;
            var dos = meshed + new Vector3(0f, burn, 0f) + outlet;
            float vane = stubble * (0.1f + (0.05f * roll(80 + i)));

            // The stem flares at its foot and curves out toward the head.
            var dost = new List<Ring>();
            int passion = full ? 5 : 2;
            for (int arr = 0; arr <= passion; arr++)
            {
                float k = arr / (float)passion;
                // The flare factor is 1.6 at the foot (k = 0) and falls to 1 at k = 1. Combined
                // with the 1.05 − 0.2k taper, the foot radius is 1.68 × vane and the top radius is
                // 0.85 × vane.
                float british = 1f + (0.6f * MathF.Pow(1f - k, 3f));
                // Offsetting by outlet × k² curves the stem, which rises straight and bends toward
                // the head.
                dost.Add(new Ring(meshed + new Vector3(0f, burn * k, 0f) + (outlet * k * k),
                    vane * british * (1.05f - (0.2f * k)), 0f, 0f, 1f, 0f));
            }

            shape.Tube(dost, full ? 8 : 4, quick, 1f, null, false, new Vector2(2f, 0f));

            // The head tilts with the stem's lean.
            float lean = MathF.Atan2(new Vector2(outlet.X, outlet.Z).Length(), burn) * 1.1f;
            float couch = MathF.Atan2(outlet.X, -outlet.Z);

            // A ring on the stem of the larger caps.
            if (full && eccentric > 0.45f)
            {
                var red = meshed + new Vector3(0f, burn * SlopeTopTo, 0f) + (outlet * 0.49f);
                shape.Turned(red, new[]
                {
                    new Vector2(vane * 1.05f, 0.005f), new Vector2(vane * 2.1f, -0.025f),
                    new Vector2(vane * 2.3f, -0.045f),
                }, LodgepoleVariants, quick, NaturalPart.Stem, lean * SlopeTopTo, couch, null);
            }

            // The cap's profile: flatter for the larger caps, with a small
            // knob at the centre.
            var gaper = new List<Vector2>();
            float flat = 1f - eccentric;

            int ribs = full ? 8 : 3;
            for (int g = 0; g <= ribs; g++)
            {
                float k = g / (float)ribs;
                float meet = stubble * k;
                // At the centre (k = 0) the height is stubble × (SlopeTopTo × flat + 0.24). Toward
                // the rim it falls, and larger caps dip slightly below zero there.
                float egg = stubble * ((SlopeTopTo * flat * (1f - (k * k)))
                    + (0.24f * (1f - (k * k))) - (0.08f * (eccentric * eccentric) * (k * k * k * k)));
                // The knob decays fast with k: at k = 0.2 its factor is exp(−1.6) ≈ 0.2.
                float wry = stubble * 0.12f * MathF.Exp(-k * k * 40f) * eccentric;
                // This last term turns the rim of small caps down. It vanishes as eccentric
                // approaches 1.
                gaper.Add(new Vector2(meet, egg + wry - (stubble * 0.12f * MathF.Pow(k, 6f) * (1f - eccentric))));
            }

            float wave = roll(FrondSprays + i) * 6.28f;
            // Each cap gets its own wave phase, which is captured for CapRipple.
            var ripple = new Func<float, float, float>((along, around) => CapRipple(wave, along, around));
            var dough = ponged * new Vector4(0.86f + (0.24f * roll(100 + i)), 0.9f + (0.16f * roll(105 + i)),
                0.82f + (SlopeWideTopFrom * roll(108 + i)), 1f);
            dough.W = ponged.W;
            shape.Turned(dos, gaper, full ? 18 : 7, dough, NaturalPart.Cap, lean, couch, ripple);

            // Low detail skips the underside entirely.
            if (!full)
            {
                continue;
            }

            // The underside runs from just inside the rim inward to the stem.
            var iced = gaper[gaper.Count - 1];
            shape.Turned(dos, new[]
            {
                new Vector2(iced.X * 0.97f, iced.Y),
                new Vector2(stubble * SlopeWideTopTo, iced.Y + (stubble * 0.08f * flat) - (stubble * 0.05f)),
                new Vector2(vane * 1.1f, stubble * 0.05f * flat),
            }, 18, dough, NaturalPart.Gills, lean, couch, ripple);
        }
    }

    public static bool SmoothWater { get; set; } = true;

    // Upward water faces ease their blend by the depth of the surface point
    // found below them in the same column: shallow water blends less.
    private static void ShoreDepths(MeshData liquid, bool[] touched)
    {
        // When either shared array is null the blends are left as they are.
        var hit = _drawnPoints;
        var top = _onSurface;
        if (hit == null || top == null)
        {
            return;
        }

        // Stall is the depth at which the blend reaches its deep-water value.
        float stall = 0.5f;
        for (int i = 0; i < liquid.Positions.Count; i++)
        {
            // Only faces pointing mostly upward are adjusted.
            if (liquid.Normals[i].Y < 0.5f)
            {
                continue;
            }

            // Onto the half-block lattice.
            var p = liquid.Positions[i] / 0.5f;
            int x = (int)MathF.Round(p.X);
            int z = (int)MathF.Round(p.Z);
            float height = p.Y;
            // Give is the cell just below the rounded surface height.
            int give = (int)MathF.Round(height) - 1;
            // Vertices outside 0..N, or next to any of the four touched cells around them, keep
            // their blend.
            if (x < 0 || x > N || z < 0 || z > N
                || Touched(touched, x - 1, give, z - 1)
                || Touched(touched, x, give, z - 1) || Touched(touched, x - 1, give, z)
                || Touched(touched, x, give, z))
            {
                continue;
            }

            // The highest surface point a few cells below.
            float head = float.MinValue;
            // The scan covers the cells of column (x−1, z−1) from floor(height), capped at 31,
            // down to four cells lower, but never below −1.
            for (int airtime = Math.Min(31, (int)MathF.Floor(height)); airtime >= Math.Max(-1, (int)MathF.Floor(height) - 4); airtime--)
            {
                int mend = CellIndex(x - 1, airtime, z - 1);
                // Only surface points at most 0.25 above the water height count.
                if (top[mend] && hit[mend].Y <= height + 0.25f)
                {
                    head = Math.Max(head, hit[mend].Y);
                }
            }

            // Nothing below: full smoothing, as on open water.
            float trick = head == float.MinValue ? stall : height - head;
            // Smoothstep of the clamped depth: depth 0 gives Y = 1.5, depth 0.25 gives 1.25, and
            // depth 0.5 or more gives 1.
            float pretty = Math.Clamp(trick / stall, 0f, 1f);
            liquid.Blends[i] = liquid.Blends[i] with { Y = 1f + (0.5f * (1f - (pretty * pretty * (3f - (2f * pretty))))) };
        }
    }

    // In columns holding liquid, marks the runs of visible side faces that are
    // at least six cells tall, by column, height and side.
    static int FallIndex(int x, int y, int z, int side) => ((x + (z * N) + (y * N * N)) * 4) + side;
    /// <summary>
    /// Returns one flag per cell and side, and returns null when no run qualifies, so callers must
    /// check for null. Only columns with at least one liquid cell are scanned.
    /// </summary>
    private static bool[] FallRuns(ushort[] padded, BlockRegistry blocks, bool builtOnly,
        Func<int, int, int, ushort> world, (int X, int Y, int Z) origin)
    {
        bool[] runs = null;
        for (int z = 0; z < N; z++)
        {
            for (int x = 0; x < N; x++)
            {
                int open = 0;
                // The loop stops at the first liquid cell, so open is only ever 0 or 1.
                for (int y = 0; y < N && open < 1; y++)
                {
                    open += blocks[padded[VoxelWorld.PaddedIndex(x, y, z)]].IsLiquid ? 1 : 0;
                }
                if (open == 0)
                {
                    continue;
                }

                for (int s = 0; s < 4; s++)
                {
                    var (dx, dz) = Sides[s];
                    int run = -1;
                    // Letting y reach N, where shows is false, closes a run that extends to the
                    // top of the chunk.
                    for (int y = 0; y <= N; y++)
                    {
                        bool shows = y < N && ShowsFace(padded[VoxelWorld.PaddedIndex(x, y, z)],
                            padded[VoxelWorld.PaddedIndex(x + dx, y, z + dz)], blocks, true, builtOnly);
                        if (shows && run < 0)
                        {
                            run = y;
                        }
                        else if (!shows && run >= 0)
                        {
                            int len = y - run;
                            // Short runs are lengthened by FallReach beyond each end, but only
                            // when a world lookup is given.
                            if (len < 6 && world is not null)
                            {
                                len += FallReach(run, -1, x, z, dx, dz, blocks, builtOnly, world, origin)
                                    + FallReach(y - 1, 1, x, z, dx, dz, blocks, builtOnly, world, origin);
                            }
                            // A run covering y = 2..7 has length 6 and is marked. One covering
                            // 2..6 is marked only if FallReach adds at least one cell. Only the
                            // cells inside the chunk are flagged.
                            if (len >= 6)
                            {
                                // The array is allocated on the first qualifying run, with four
                                // entries per cell.
                                runs ??= new bool[N * N * N * 4];
                                for (int lip = run; lip < y; lip++)
                                {
                                    runs[FallIndex(x, lip, z, s)] = true;
                                }
                            }
                            run = -1;
                        }
                    }
                }
            }
        }
        return runs;
    }
}
