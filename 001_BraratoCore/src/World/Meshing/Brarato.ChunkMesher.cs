/*
 * Generates the geometry of one banyan-style tree from its column and leaf cells. It first bins
 * the leaves by bearing around the base into 36 rim distances, and that smoothed outline sets how
 * far every later part reaches. The method then builds, in order, the trunk as flaring limb tubes,
 * the roots arching out toward the crown, strands and pillars hanging from collected drop points,
 * tendrils off runner points, the leaf-spray clusters, epiphytes and lianas. Random choices all
 * come from Roll calls with numeric salts. Output goes to _bark, _limbs and _meshes.Sprays, and to
 * the fields outer, pillars, claimed and clusters, which later steps of this same method read
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    private sealed partial class Tree
    {
            /// <summary>
            /// Passing mid as true selects smaller counts, fewer tube sides and rings, no tendrils
            /// and no ribbed strands.
            /// </summary>
            public void Banyan(bool mid)
            {
                // foot is the centre of the base cell at the tree's Y. top is the column's highest
                // cell: a Length of 10 from Y 64 gives 73. height runs from the foot to 0.2 above
                // top.
                Vector3 foot = new(_tree.X + 0.5f, _tree.Y, _tree.Z + 0.5f);
                int top = _tree.Y + _tree.Length - 1;
                // Here + binds tighter than &, so the whole sum is masked to 0..255. For example,
                // wx 2 and wz 3 give 62 + 51 = 113.
                int seed = _wx * 31 + _wz * 17 & 255;
                float height = top + 0.2f - _tree.Y;
                float red = Roll(500);
                // This is the full lean reached at height; IslandTrunk scales it down linearly to
                // zero at the foot.
                var lean = new Vector3(Roll(3) - 0.5f, 0f, Roll(4) - 0.5f) * 0.6f;
                float p1 = Roll(6) * 6.28f;
                float p2 = Roll(7) * 6.28f;

                // the farthest leaf in each direction traces the outline of the canopy
                var rims = new float[36];
                foreach ((int ox, int _, int oz) in _tree.Leaves)
                {
                    // Atan2 plus PI maps the bearing into (0, 2PI], and the double modulo folds
                    // the value 36 back to bin 0. A leaf at (1, 0) lands in bin 18, and one at
                    // (-1, 0) lands in bin 0.
                    int bin = ((int)MathF.Floor((MathF.Atan2(oz, ox) + MathF.PI) / (MathF.PI * 2f) * 36) % 36 + 36) % 36;
                    // Each bin keeps its farthest horizontal leaf distance plus 0.6, so a leaf at
                    // (3, 4) gives 5.6.
                    rims[bin] = MathF.Max(rims[bin], MathF.Sqrt(ox * ox + oz * oz) + 0.6f);
                }
                // The spread builds the new array before the assignment, so SmoothRim reads only
                // unsmoothed neighbours.
                rims = [.. rims.Select(SmoothRim)];
                // rim is the widest reach, used below to turn a brace's landing distance into a
                // drop weight.
                float rim = rims.Max();

                // ---- the trunk ---------------------------------------------------------------
                // limbs run out from the column and arch back down toward the ground
                float spread = 2f + SlopeTopTo * Roll(2);
                // Limb thickness grows with column length, scaled by spread.
                float limbGrowth = (0.8f + 0.02f * _tree.Length) * spread;
                var limbWays = new List<float>(); // each root's bearing
                // Each limb is one tube around the column; together they form the trunk's fluted
                // surface.
                int limbs = (mid ? 6 : LodgepoleVariants) + (int)(Roll(1) * 4f);
                float upturn = 0.25f + 0.2f * Roll(5);
                // handed fixes one twist direction for every limb of this tree.
                int handed = Roll(8) < 0.5f ? 1 : -1;
                for (int k = 0; k < limbs; k++)
                {
                    // The limbs are spaced evenly around the column, then jittered by up to 0.5
                    // radians.
                    float angle = k * MathF.PI * 2f / limbs + Roll(LodgepoleVariants + k) * 0.5f;
                    float reach = limbGrowth * (0.2f + 0.14f * Roll(20 + k));
                    float outward = SlopeWideTopFrom + 0.35f * Roll(15 + k);
                    float droop = 1.5f + 2f * Roll(25 + k);
                    var curve = new List<Ring>();
                    // The walk starts 0.9 below the foot so each limb dives underground. Steps are
                    // finer below 2.4, where the arch bends, and coarser above it.
                    for (float u = -0.9f; u < height + 0.31f; u += u < 2.4f ? (mid ? 0.6f : 0.4f) : (mid ? 1.2f : 0.9f))
                    {
                        // t stops growing past height plus SlopeWideTopFrom, so the last samples
                        // repeat the same centre.
                        float t = MathF.Min(u, height + SlopeWideTopFrom);
                        float bearing = angle + handed * upturn * t;
                        // Radial offset wobbles along the limb and shrinks to 80% of its base
                        // value at height.
                        float run = limbGrowth * (outward + 0.1f * MathF.Sin(t * 1.7f + k)) * (1 - 0.2f * Math.Clamp(t / height, 0f, 1f));
                        // below 2.4 the limb arches back down, outward; t < 0 runs underground
                        static float arch(float h)
                        => h < 2.4f ? MathF.Pow((2.4f - MathF.Max(h, 0f)) / 2.4f, 1.5f) + 0.6f * MathF.Max(-h, 0f) : 0f;
                        // arch(0) is 1, arch(1.2) is about 0.35, arch(-0.9) is 1.54 and arch(2.4
                        // or more) is 0, so the flare pushes out hardest at and below ground.
                        float over = arch(t);
                        Vector3 point = IslandTrunk(t)
                                      + new Vector3(MathF.Cos(bearing), 0f, MathF.Sin(bearing)) * (run + droop * over);
                        // At t = -0.9 with over capped at 1, girth is reach × 0.6 × 0.64.
                        float girth = reach * (1 - 0.4f * MathF.Min(over, 1f)) * (t < 0 ? 1 + 0.4f * t : 1f); // tapering to the tip, thinning as it dives
                        curve.Add(new Ring(point, girth, IslandItem(t), 0f, 0.62f + 0.33f * Math.Clamp(t / 3f, 0f, 1f), MathF.Min(over, 1f)));
                    }
                    float bumps = Roll(30 + k) * MathF.PI * 2f;
                    // Full detail gives each limb a three-lobed ripple with its own phase. The mid
                    // tubes stay round.
                    _bark.Tube(curve, mid ? 5 : 6, _tree.Trunk.ColorRgba, 1f, mid ? null : (_, angle) => 1f + 0.1f * MathF.Cos(3f * angle + bumps));
                    // The limb's centreline and radii are kept in _limbs after the tube is
                    // emitted.
                    _limbs.Add(new Limb(
                        [.. curve.Select(r => r.Centre)],
                        [.. curve.Select(r => r.Radius)]));
                }

                // ---- the aerial roots, and the ground they settle on -------------------------
                var drops = new List<(Vector3, float)>(); // points where strands hang down, with their weight
                // A runner whose direction is Vector3.Zero later gets a random sideways axis.
                var runners = new List<(Vector3, Vector3)>(); // each runner's root and outward line
                // inner holds one lifted point per root, later used to seat epiphytes.
                var inner = new List<(Vector3, Vector3)>();
                outer = [];
                int roots = (mid ? LodgepoleVariants : 13) + (int)(Roll(30) * 4f);
                for (int k = 0; k < roots; k++)
                {
                    int recipe = 100 + k * 20;
                    // The roots are spaced evenly in bearing and jittered by Roll ×
                    // SlopeWideTopTo.
                    float angle = k * MathF.PI * 2f / roots + Roll(recipe) * SlopeWideTopTo;
                    var dir = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
                    limbWays.Add(angle);
                    float landOut = SlopeWideTopTo + 0.35f * Roll(recipe + 1);
                    // The landing distance is a share, landOut, of the canopy reach along this
                    // bearing.
                    float dist = IslandRange(angle) * landOut;
                    var L = new RootLoft();
                    L.start = IslandTrunk(height - 2f) + dir * limbGrowth * 0.5f;
                    var ground = new Vector3(foot.X, 0f, foot.Z) + dir * dist;
                    // Because IslandSlope is IslandRange, raise equals landOut.
                    float raise = dist / IslandSlope(angle);
                    var end = ground;
                    // The end height is 35% of the way from BanyanBottom to BanyanTop at that
                    // share, measured from top. ground supplies only X and Z.
                    end.Y = top + BanyanBottom(raise) + 0.35f * (BanyanTop(raise) - BanyanBottom(raise));
                    L.end = end;
                    // The elbow bows the root upward and swings it up to 2.5 to either side.
                    var elbow = Vector3.Lerp(L.start, L.end, 0.35f)
                              + new Vector3(0, 1.2f + 1.5f * Roll(recipe + 3), 0)
                              + Vector3.Cross(Vector3.UnitY, dir) * (Roll(recipe + 4) - 0.5f) * 5f;
                    float reach = limbGrowth * (0.32f + 0.1f * Roll(recipe + 5));
                    var out_ = Vector3.Cross(Vector3.UnitY, dir);
                    float length = Vector3.Distance(L.start, L.end);
                    // e1 and e2 split the root into three chained quadratic curves, each jittered
                    // sideways and vertically in proportion to the root's length.
                    L.e1 = Bezier(L.start, elbow, L.end, 0.36f)
                         + out_ * (Roll(recipe + 8) - 0.5f) * SlopeWideTopFrom * length
                         + new Vector3(0, (Roll(recipe + 9) - 0.2f) * 0.1f * length, 0); // its own crest: roots peak at different heights
                    L.e2 = Bezier(L.start, elbow, L.end, SlopeTopTo)
                         + out_ * (Roll(recipe + 16) - 0.5f) * SlopeWideTopFrom * length
                         + new Vector3(0, (Roll(recipe + 17) - 0.5f) * 0.1f * length, 0);
                    // Radii taper along the chain: reach at the start, then neck (equal to span),
                    // then tip, then 0.07 at the end.
                    float span = reach * 0.62f, tip = reach * 0.36f, neck = span;
                    var upper = Vector3.Lerp(L.start, L.e1, 0.5f) + new Vector3(0, 0.5f + 0.6f * Roll(recipe + 13), 0) + out_ * (Roll(recipe + StrandVariants) - 0.5f) * 0.08f * length;
                    var lower = Vector3.Lerp(L.e1, L.e2, 0.5f) + out_ * (Roll(recipe + LodgepoleVariants) - 0.5f) * 0.1f * length + new Vector3(0, (Roll(recipe + 15) - 0.5f) * 0.05f * length, 0);
                    var core = Vector3.Lerp(L.e2, L.end, 0.5f) + out_ * (Roll(recipe + 18) - 0.5f) * 0.08f * length + new Vector3(0, (Roll(recipe + 19) - SlopeWideTopFrom) * 0.05f * length, 0);
                    // The control points go into L so Along follows the same three curves the
                    // Branch calls draw.
                    L.c3 = core;
                    L.c2 = lower;
                    L.c1 = upper;
                    Branch(L.start, upper, L.e1, reach, neck, mid ? 3 : 5, mid ? 5 : 6, IslandItem, true);
                    Branch(L.e1, lower, L.e2, neck, tip, mid ? 3 : 4, mid ? 4 : 6, IslandItem, true);
                    Branch(L.e2, core, L.end, tip, 0.07f, mid ? 2 : 4, mid ? 4 : 5, IslandItem, true);
                    // This epiphyte seat sits at 25 to 75% along the root, lifted by 0.6 × reach.
                    inner.Add((Along(0.25f + 0.5f * Roll(recipe + 11), ref L) + new Vector3(0, reach * 0.6f, 0), dir));
                    // A point 90% along each root anchors a liana curtain.
                    outer.Add(Along(0.9f, ref L));
                    int strands = 2 + (int)(Roll(recipe + 6) * 2f);
                    for (int r = 0; r < strands; r++)
                    {
                        // A drop's weight is its share along the root times landOut, so farther
                        // points weigh more when pillars are picked.
                        float fraction = 0.25f + SlopeTopTo * Roll(recipe + 7 + r);
                        drops.Add(new ValueTuple<Vector3, float>(Along(fraction, ref L), fraction * landOut));
                    }
                    // ribs adds runner points along the root for tendrils.
                    int ribs = (int)(Roll(recipe + 2) * 1.6f);
                    for (int r = 0; r < ribs; r++)
                    {
                        runners.Add((Along(0.25f + 0.75f * Roll(recipe + 40 + r), ref L), dir));
                    }
                    // side braces off the root, landing inside the canopy's outline
                    int braces = mid ? 1 : 3;
                    for (int b = 0; b < braces; b++)
                    {
                        // Each brace leaves the root at 40 to 85% of its length.
                        float waist = 0.4f + 0.45f * Roll(recipe + LodgepoleVariants + b);
                        var where = Along(waist, ref L);
                        // Even and odd braces alternate to opposite sides of the root's bearing.
                        float bearing = angle + (b % 2 == 0 ? 1 : -1) * (0.45f + 0.5f * Roll(recipe + PineVariants + b));
                        var side = new Vector3(MathF.Cos(bearing), 0f, MathF.Sin(bearing));
                        var landing = new Vector3(where.X, 0f, where.Z) + side * IslandRange(bearing) * (0.25f + 0.2f * Roll(recipe + StrandVariants + b));
                        float away = new Vector2(landing.X - foot.X, landing.Z - foot.Z).Length();
                        float heading = MathF.Atan2(landing.Z - foot.Z, landing.X - foot.X);
                        // A landing beyond 85% of the reach on its own bearing is pulled back to
                        // that radius.
                        if (away > IslandRange(heading) * 0.85f)
                        {
                            away = IslandRange(heading) * 0.85f;
                            landing = new Vector3(foot.X + MathF.Cos(heading) * away, 0f, foot.Z + MathF.Sin(heading) * away);
                        }
                        // This clamp always has min below max, because Climbs is at least Ground +
                        // 1.2.
                        landing.Y = Math.Clamp(where.Y + SlopeWideTopFrom, Ground(away, heading) + 0.4f, Climbs(away, heading) - 0.6f);
                        Branch(where, Vector3.Lerp(where, landing, 0.5f) + new Vector3(0f, -0.1f, 0f), landing, reach * 0.4f, 0.03f, mid ? 3 : 5, 5, IslandItem, true);
                        if (Roll(recipe + 20 + b) < 0.2f)
                        {
                            runners.Add((Vector3.Lerp(where, landing, 0.6f), side));
                        }
                        if (Roll(recipe + 18 + b) < 0.5f)
                        {
                            // A brace drop weighs its landing distance over the widest rim.
                            drops.Add(new ValueTuple<Vector3, float>(Vector3.Lerp(where, landing, 0.6f), away / rim));
                        }
                    }
                }

                // strands hanging straight off the column below the crown
                int bosses = mid ? 1 : 3;
                for (int b = 0; b < bosses; b++)
                {
                    float where = Roll(700 + b) * MathF.PI * 2f;
                    // Trunk drops use weight 0.1, so they are never pillar candidates but qualify
                    // as plain strands.
                    drops.Add(new ValueTuple<Vector3, float>(IslandTrunk(height - 1.4f) + new Vector3(MathF.Cos(where), 0f, MathF.Sin(where)) * (limbGrowth * (1.1f + 0.5f * Roll(710 + b))), 0.1f));
                }

                // thin the curtain: only the chosen drops become strands, the heaviest become pillars
                int pillar = roots * 3 / 4 + (int)(Roll(1880) * 4f);
                // Only drops heavier than 0.1 can be pillars, heaviest first.
                pillars = Enumerable.Range(0, drops.Count).Where(i => drops[i].Item2 > 0.1f).OrderByDescending(i => drops[i].Item2).Take(pillar).ToHashSet();
                int stays = (mid ? 1 : 2) + (int)(Roll(1890) * 2f);
                // The remaining light drops, heaviest first, fill stays + bosses plain strand
                // slots. Pillars are then merged in so exposed covers both.
                var exposed = Enumerable.Range(0, drops.Count).Where(i => drops[i].Item2 <= 0.1f && !pillars.Contains(i)).OrderByDescending(i => drops[i].Item2).Take(stays + bosses).ToHashSet();
                exposed.UnionWith(pillars);
                var falls = new List<(Func<float, Vector3>, float)>(); // each pillar's path down from its spring, with its thickness
                for (int i = 0; i < drops.Count; i++)
                {
                    var (spring, diameter) = drops[i];
                    int recipe = 2000 + i * LodgepoleVariants;
                    // fall is the drop's height above the ground column under it. Drops lower than
                    // 0.8 are skipped entirely.
                    float fall = spring.Y - Level(spring);
                    if (fall < 0.8f)
                    {
                        continue;
                    }
                    if (!exposed.Contains(i))
                    {
                        // drops not made into strands may still carry a thin runner
                        if (Roll(recipe + 9) < SlopeWideTopFrom)
                        {
                            // This runner has no direction, so its tendrils pick a random sideways
                            // axis.
                            runners.Add((spring, Vector3.Zero));
                        }
                        continue;
                    }
                    bool made = pillars.Contains(i);
                    // Pillars lean and bend more than plain strands.
                    var lean2 = new Vector3(Roll(recipe + 1) - 0.5f, 0f, Roll(recipe + 2) - 0.5f) * (made ? 1.4f + 1.4f * Roll(recipe + 8) : 0.4f + 1.6f * Roll(recipe + 8));
                    var bend = new Vector3(Roll(recipe + 3) - 0.5f, 0f, Roll(recipe + 4) - 0.5f) * (made ? 1.6f : 1f);
                    // Pillars get scales from 0.25 to 0.75. Plain strands with weight below 0.2
                    // start at 0.35, heavier ones at 0.08.
                    float rootScale = made
                        ? 0.25f + 0.5f * MathF.Pow(Roll(recipe + 5), 1.5f)
                        : ((diameter < 0.2f) ? 0.35f : 0.08f) + 0.16f * MathF.Pow(Roll(recipe + 5), 1.3f);
                    // Scale above 0.24 gives several twisted threads, above 0.15 two, else one.
                    int threads = rootScale > 0.24f ? mid ? 3 : 3 + (int)(Roll(recipe + 6) * 3f) : rootScale > 0.15f ? 2 : 1;
                    // Ring count tracks fall: a fall of 10 gives 6 segments and 7 rings, never
                    // fewer than 4 segments at full detail.
                    var air = mid ? 2 : Math.Max(4, (int)(fall * 0.6f));
                    if (made)
                    {
                        // This lambda maps a height above ground to the pillar's axis, reusing the
                        // strand path with cap = t01. For a fall of 10, h = 5 gives t01 0.5, the
                        // midpoint. Heights are clamped so t01 never drops below 0.1.
                        falls.Add((h =>
                        {
                            float t01 = 1 - Math.Clamp(h / fall, 0f, 0.9f);
                            return spring + lean2 * t01 + bend * MathF.Sin(t01 * MathF.PI) - new Vector3(0f, fall * t01, 0f);
                        }, rootScale));
                    }
                    // the strands twist helically around each other on the way down
                    float thickness = 1.5f + BankHeight * Roll(recipe + 9);
                    for (int k = 0; k < threads; k++)
                    {
                        var heights = new List<Ring>();
                        // Threads start at evenly spaced angles around the strand.
                        float turn = k * MathF.PI * 2f / threads + Roll(recipe + 7);
                        // A lone thread keeps full width. Bundled threads vary between 0.75 and
                        // 1.15.
                        float spin = threads == 1 ? 1f : 0.75f + 0.4f * Roll(recipe + 30 + k);
                        for (int r = 0; r <= air; r++)
                        {
                            float cap = (float)r / air;
                            // Plain strands start at a radius of 0.04 × spin / divisor at the top
                            // and swell with cap to full rootScale at the foot. Pillars scale
                            // linearly with cap instead.
                            float cos = made
                                ? SlopeTopTo + SlopeWideTopFrom * cap
                                : 0.04f / rootScale + (1 - 0.04f / rootScale) * MathF.Pow(cap, 1.3f);
                            float cup = rootScale * cos * spin / (threads == 1 ? 1f : 1.25f + 0.12f * threads);
                            // Over the last 15% of the way down, cut rises from 0 to 1, widening
                            // the strand and splaying its threads.
                            float cut = cap > 0.85f ? (cap - 0.85f) / 0.15f : 0f; // the last stretch, where the strand ends
                            // The last ring is pushed a further SlopeWideTopFrom down so the
                            // strand ends below its landing point.
                            var dir = spring + lean2 * cap + bend * MathF.Sin(cap * MathF.PI)
                                      - new Vector3(0f, fall * cap + (cap >= 1f ? SlopeWideTopFrom : 0f), 0f);
                            // The threads wind around the shared centreline at a radius of cup,
                            // growing to 1.7 × cup where cut reaches 1.
                            var dug = threads == 1 ? Vector3.Zero : new Vector3(MathF.Cos(turn + cap * thickness), 0f, MathF.Sin(turn + cap * thickness)) * cup * (0.9f + 0.8f * cut);
                            heights.Add(new Ring(dir + dug, cup * (1 + SlopeWideTopFrom * cut), 0f, 0f, SlopeWideTopTo + 0.35f * (1 - cap), cut));
                        }
                        bool knots = !mid && rootScale > 0.2f; // only the biggest strands are ribbed
                        _bark.Tube(heights, mid ? 4 : knots ? 8 : 5, _tree.Trunk.ColorRgba, 0.6f, knots ? (_, angle) => 1f + 0.13f * MathF.Cos(4 * angle) : null, false);
                    }
                }

                // thin tendrils hanging from the runners
                for (int i = 0; i < runners.Count && mid is false; i++)
                {
                    var (start, away) = runners[i];
                    int recipe = 5000 + i * 100;
                    float clearance = start.Y - Level(start);
                    // Runners less than 1.2 above the ground get no tendrils.
                    if (clearance < 1.2f)
                    {
                        continue;
                    }
                    bool held = false;
                    bool loose = Roll(recipe + 6) < 0.2f;
                    // Loose runners get two or more sprays; the rest get one.
                    int sprays = held ? 5 + (int)(Roll(recipe + 2) * 5f) : loose ? 2 + (int)(Roll(recipe + 3) * 2f) : 1;
                    // A runner with a bearing hangs its tendrils perpendicular to it. A zero
                    // bearing gets a random horizontal axis.
                    var sideways = away == Vector3.Zero ? Vector3.Normalize(new Vector3(Roll(recipe + 4) - 0.5f, 0f, Roll(recipe + 5) - 0.5f)) : Vector3.Cross(Vector3.UnitY, away);
                    float maximum = clearance * (0.15f + 0.8f * Roll(recipe + 7)); // the longest tendril
                    for (int s = 0; s < sprays; s++)
                    {
                        var stub = start + sideways * (held ? (s - sprays / 2f) * 0.35f : 0f)
                                 + new Vector3(Roll(recipe + 20 + s) - 0.5f, -0.2f, Roll(recipe + 40 + s) - 0.5f) * (loose ? 0.12f : SlopeWideTopFrom);
                        // dip never exceeds clearance - 0.2, so tendrils stop above the ground.
                        float dip = Math.Min(clearance - 0.2f, loose ? maximum * (0.8f + SlopeWideTopFrom * Roll(recipe + 60 + s)) : held ? clearance * (0.35f + 0.5f * Roll(recipe + 60 + s)) : maximum);
                        var spray = new Vector3(Roll(recipe + 80 + s) - 0.5f, 0f, Roll(recipe + FrondSprays + s) - 0.5f) * (SlopeWideTopFrom + 0.04f * dip);
                        var open = stub - new Vector3(0f, dip, 0f) + (loose ? spray * SlopeWideTopFrom : spray);
                        // The 0.01 x nudge moves spray off zero before normalising.
                        var bow = Vector3.Lerp(stub, open, 0.5f) + Vector3.Cross(Vector3.UnitY, Vector3.Normalize(spray + new Vector3(0.01f, 0f, 0f))) * (Roll(recipe + 100 + s) - 0.5f) * (0.15f + 0.05f * dip);
                        // Thickness is skewed toward the thin end by raising Roll to BankHeight.
                        var grow = 0.018f + 0.075f * MathF.Pow(Roll(recipe + 70 + s), BankHeight);
                        Branch(stub, bow, open, grow, grow * (0.35f + 0.25f * Roll(recipe + 110 + s)), dip > 4f ? 3 : 2, 3, IslandItem, false);
                    }
                }

                // ---- the crown's cladding ----------------------------------------------------
                // leaf sprays placed in four layers: the canopy mass, the crown top and two ground rings
                claimed = new HashSet<(int, int, int)>(_tree.Leaves);
                clusters = [];
                // The main canopy layer keeps only clusters that land in or just above a leaf
                // cell. Outer clusters get greater depth.
                Foliage(mid ? 1200 : 1900, Climbs, (f, a) => CanopyPoint(f, a, 1f), f => 0.5f + 0.5f * f * f, InCanopyMass, 0f);
                // The crown-top layer sits 0.35 above the canopy surface.
                Foliage(mid ? 150 : 260, CrownTop, (f, a) => CanopyPoint(f, a, 1f), _ => 0.22f, _ => true, 1.3f);
                // The Ground and Slopes layers face downward.
                Foliage(mid ? 800 : 1300, Ground, (f, a) => CanopyPoint(f, a, -1f), f => 0.15f + 0.15f * f, _ => true, 2.1f);
                Foliage(mid ? 500 : 900, Slopes, (f, a) => CanopyPoint(f, a, -1f), f => 0.1f + 0.1f * f, _ => true, 2.9f);
                for (int c = 0; c < clusters.Count; c++)
                {
                    var (centre, outward, depth, high) = clusters[c];
                    int salt = 15000 + c;
                    // Each spray gets a random horizontal twist turned toward its outward
                    // direction.
                    var twist = Facing(new Vector3(MathF.Cos(Roll(salt) * 6.28f), 0f, MathF.Sin(Roll(salt) * 6.28f)), outward);
                    // Clusters at or above the canopy surface use shape 118 or 119; lower ones use
                    // one of four shapes from BanyanSprays.
                    int shape = high ? 118 + (int)(Roll(salt + 1) * 2f) : BanyanSprays + (int)(Roll(salt + 1) * 4f);
                    // Upward-facing, deep clusters inside the light band take the red tint near
                    // red. Others take a randomised base colour, then both are brightness-scaled.
                    var tint = (outward.Y > 0f && depth > 0.45f && InBeam(centre) ? BanyanRed(red + (Roll(salt + 3) - 0.5f) * SlopeWideTopFrom) : new Vector4(0.23f + 0.08f * Roll(salt + 6), 0.33f + 0.08f * Roll(salt + 7), 0.15f + 0.04f * Roll(salt + 8), 1f)) * (0.8f + 0.35f * Roll(salt + 4));
                    // Alpha carries depth, clamped to 0.12..1.
                    tint.W = Math.Clamp(depth, 0.12f, 1f);
                    _meshes.Sprays.Add(new SprayInstance((byte)shape, centre * 0.5f, twist, 1.1f + SlopeWideTopFrom * Roll(salt + 2), tint, outward, IslandItem(centre.Y - _tree.Y)));
                }
                var bole = new Shape(_meshes.Natural, 0.5f, 0);
                // At most 2 or 5 epiphytes sit on the roots, in root order.
                for (int i = 0; i < Math.Min(inner.Count, mid ? 2 : 5); i++)
                {
                    Epiphyte(bole, inner[i].Item1, inner[i].Item2, 3000 + i * 100, mid, 1.7f);
                }

                // ---- the humps lashed onto the trunk -----------------------------------------
                int girdles = mid ? 1 : 4;
                for (int b = 0; b < girdles; b++)
                {
                    float where = Roll(3900 + b) * MathF.PI * 2f;
                    var outward = new Vector3(MathF.Cos(where), 0f, MathF.Sin(where));
                    // Trunk humps sit outside the limbs, at 1.55 × limbGrowth from the column.
                    Epiphyte(bole, IslandTrunk(height * (SlopeWideTopFrom + 0.45f * Roll(3910 + b))) + outward * limbGrowth * 1.55f, outward, 3920 + b * 100, mid, 2.2f);
                }

                // ---- clumps on the pillars ---------------------------------------------------
                for (int i = 0; i < Math.Min(falls.Count, mid ? 2 : PineVariants); i++)
                {
                    var (hang, r) = falls[i];
                    float angle = Roll(3800 + i) * MathF.PI * 2f;
                    var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
                    // Each pillar clump sits 3 to 9 above the ground on the pillar's axis, pushed
                    // out to 1.3 × its thickness.
                    Epiphyte(bole, hang(3f + 6f * Roll(3810 + i)) + outward * r * 1.3f, outward, 3820 + i * 100, mid, 2f);
                }

                // ---- lianas: down the drops, and curtains over the crown edge ----------------
                Lianas(bole, k => drops[k].Item1, foot, mid ? 3 : 6, 4010, mid, 0.14f, 1.6f);
                for (int c = 0; c < (mid ? 1 : 3); c++)
                {
                    // The modulo keeps the index inside outer even when Roll × Count equals Count.
                    LianaCurtain(bole, outer[(int)(Roll(4100 + c) * outer.Count) % outer.Count], 4110 + c * 50, mid);
                }

                // ---- the island's outline, levels and helpers ----------------------------------
                // Each rim is blended with its neighbours so the outline has no notches; a bin no
                // leaf reached takes its neighbours' reach, or the widest one.
                float SmoothRim(float r, int i)
                {
                    // The neighbours wrap around, so bin 0 blends with bins 35 and 1.
                    float a = rims[(i + 35) % 36], b = rims[(i + 1) % 36];
                    // An empty bin borrows its widest neighbour, else the overall maximum.
                    float own = r > 0f ? r : MathF.Max(a, b) > 0f ? MathF.Max(a, b) : rims.Max();
                    // This is a 1-2-1 blend with a floor of 1.5. For example, neighbours 2 and 0
                    // with own 4 give 0.5 + 2 + 1 = 3.5.
                    return MathF.Max(1.5f, (a > 0f ? a : own) * 0.25f + own * 0.5f + (b > 0f ? b : own) * 0.25f);
                }

                // The canopy's reach from the foot along a bearing, between the two nearest bins.
                float IslandRange(float angle)
                {
                    // Uses the same bearing-to-bin mapping as the leaf pass, kept fractional.
                    float at = ((angle + MathF.PI) / (MathF.PI * 2f) * 36f % 36f + 36f) % 36f;
                    int bin = (int)at % 36;
                    // Interpolates linearly toward the next bin, wrapping 35 to 0. A bearing of 0
                    // gives at = 18, exactly rims[18].
                    return rims[bin] + (rims[(bin + 1) % 36] - rims[bin]) * (at - MathF.Floor(at));
                }

                // Distance out at which a root lands as far as the crown reaches.
                float IslandSlope(float angle) => IslandRange(angle);

                // The column's centre at a height above the foot; it leans over its height.
                Vector3 IslandTrunk(float t) => foot + new Vector3(0f, t, 0f) + lean * Math.Clamp(t / height, 0f, 1f);

                // The sway of wood at a height above the foot.
                float IslandItem(float t) => 0.012f * MathF.Max(t, 0f);

                // The ground's height under a point.
                float Level(Vector3 at) => GroundAt?.Invoke((int)MathF.Floor(at.X), (int)MathF.Floor(at.Z)) ?? tree.Y;

                // Heights at a distance and bearing from the foot: the ground, the canopy's top, a
                // layer just over it and its drooping underside.
                float Ground(float away, float heading) =>
                    Level(foot + new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading)) * away);
                // The canopy top never falls below 1.2 above the ground under it.
                float Climbs(float away, float heading) =>
                    MathF.Max(top + BanyanTop(away / IslandRange(heading)) + BanyanLumps(heading, away, seed), Ground(away, heading) + 1.2f);
                float CrownTop(float away, float heading) => Climbs(away, heading) + 0.35f;
                // The underside never falls below 0.6 above the ground.
                float Slopes(float away, float heading) =>
                    MathF.Max(top + BanyanBottom(away / IslandRange(heading)), Ground(away, heading) + 0.6f);

                // The way a cluster faces at a share of the reach and a bearing: up (1) or down (-1),
                // tipping outward toward the rim.
                Vector3 CanopyPoint(float f, float a, float way) =>
                    Vector3.Normalize(new Vector3(MathF.Cos(a) * f, way * (1.2f - 0.8f * f), MathF.Sin(a) * f));

                // Whether a point lies among this tree's own leaf cells.
                bool InCanopyMass(Vector3 at)
                {
                    // The point's cell is taken relative to the tree's X and Z and to top. The
                    // cell below also counts as inside.
                    var cell = ((int)MathF.Floor(at.X) - tree.X, (int)MathF.Floor(at.Y) - top, (int)MathF.Floor(at.Z) - tree.Z);
                    return claimed.Contains(cell) || claimed.Contains((cell.Item1, cell.Item2 - 1, cell.Item3));
                }

                // A band of light across the crown, where the leaves turn red.
                bool InBeam(Vector3 at) => MathF.Abs(MathF.Sin((at.X * 0.7f + at.Z * 0.3f) * 0.25f + red * MathF.Tau)) < 0.35f;

                // One layer of clusters spread evenly over the disc under the outline, set at the
                // surface's height, kept where keep allows.
                void Foliage(int count, Func<float, float, float> surface, Func<float, float, Vector3> facing,
                    Func<float, float> depth, Func<Vector3, bool> keep, float phase)
                {
                    // Radius grows with the square root of the index while the bearing steps by a
                    // fixed angle, spreading count points evenly over the outline's area.
                    for (int i = 0; i < count; i++)
                    {
                        // Each layer's phase shifts its salts by about phase × 10000.
                        int salt = 20000 + (int)(phase * 10000f) + i;
                        float f = MathF.Sqrt((i + 0.5f) / count);
                        float a = i * 2.39996f + phase + (Roll(salt) - 0.5f) * 0.3f;
                        float away = f * IslandRange(a);
                        var centre = new Vector3(foot.X, 0f, foot.Z) + new Vector3(MathF.Cos(a), 0f, MathF.Sin(a)) * away;
                        // Height is the layer's surface plus up to ±0.15 jitter.
                        centre.Y = surface(away, a) + (Roll(salt + 1) - 0.5f) * 0.3f;
                        if (!keep(centre))
                        {
                            continue;
                        }

                        // For the crown-top layer, the +0.35 offset outweighs the jitter, so high
                        // is always true there.
                        clusters.Add((centre, facing(f, a), depth(f), centre.Y >= Climbs(away, a)));
                    }
                }

                // A point a share of the way along a root's three chained curves.
                Vector3 Along(float t, ref RootLoft loft)
                {
                    // t = 0.9 gives s = 2.7, so the third curve at u = 0.7. t = 1 clamps to the
                    // end point.
                    float s = Math.Clamp(t, 0f, 1f) * 3f;
                    int part = Math.Min(2, (int)s);
                    float u = s - part;
                    return part switch
                    {
                        0 => Bezier(loft.start, loft.c1, loft.e1, u),
                        1 => Bezier(loft.e1, loft.c2, loft.e2, u),
                        _ => Bezier(loft.e2, loft.c3, loft.end, u),
                    };
                }
            }
    }
}
