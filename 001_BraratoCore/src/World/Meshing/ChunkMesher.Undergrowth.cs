using System.Numerics;
using System.Runtime.CompilerServices;
using Brarato.Core.World;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    /// <summary>
    /// Grow one clump of grass from its floor. Each blade arches out from the root and takes a
    /// random share of a brown tint. Two or three side blades fan out from the end of each blade.
    /// Detail 0 grows the most blades, the finest curves and a few drops along each side blade.
    /// Far off, the side blades are left out.
    /// </summary>
    private static void Weed(Vector3 floor, BlockType block, Func<int, float> roll, Shape shape, int detail)
    {
        var tip = new Vector4(0.3f, 0.27f, 0.13f, 0f); // where the blade bruises

        // With rolls below 1, the nearest detail grows 9 to 13 blades.
        var clump = detail switch { 0 => 9 + (int)(roll(1) * 5f), 1 => 6, _ => 3 };
        for (var i = 0; i < clump; i++)
        {
            var v = i * 30 + 10;
            // 2.4 radians is close to the golden angle, so successive blades spread around the
            // root instead of bunching.
            var spin = i * 2.4f + roll(v);
            var tilt = new Vector3(MathF.Cos(spin), 0f, MathF.Sin(spin));
            var aside = Vector3.Cross(Vector3.UnitY, tilt);
            var height = 0.6f + 0.6f * roll(v + 1);
            var color = Vector4.Lerp(block.ColorRgba, tip, 0.3f + 0.4f * roll(v + 2)) * (0.8f + 0.4f * roll(v + 3));
            // Lerp and the brightness scale also act on W, so it is cleared afterwards.
            color.W = 0f;

            var stem = floor + tilt * 0.04f - new Vector3(0f, 0.02f, 0f);
            var middle = stem + tilt * height * 0.3f + new Vector3(0f, 0.08f + 0.14f * roll(v + 4), 0f);
            var taper = stem + tilt * height + new Vector3(0f, 0.06f, 0f)
                      + aside * (roll(v + 5) - 0.5f) * 0.3f;
            var springing = detail switch { 0 => 6, 1 => 3, _ => 2 };
            Ribbon(shape, stem, middle, taper, 0.11f + 0.05f * roll(v + 6), springing, color,
                NaturalPart.Rubber, detail == 0 ? 0.45f : 0f, 0.3f, v);

            if (detail == 2) continue; // far off: no side blades

            // Side blades fan out from the end of the blade.
            var aside2 = 2 + (roll(v + 7) < 0.4f ? 1 : 0);
            for (var s = 0; s < aside2; s++)
            {
                // Two side blades centre at -0.275 and +0.275 radians, and three at -0.55, 0 and
                // 0.55, each jittered by up to 0.15.
                var behind = (s - (aside2 - 1) / 2f) * 0.55f + (roll(v + 8 + s) - 0.5f) * 0.3f;
                // tilt and aside are perpendicular unit vectors, so adding aside times tan(behind)
                // turns the heading by exactly behind.
                var heading = Vector3.Normalize(tilt + aside * MathF.Tan(behind));
                var reach = height * (0.5f + 0.4f * roll(v + 11 + s));
                var bladeTip = taper + heading * reach + new Vector3(0f, 0.02f, 0f);
                Ribbon(shape, taper, Vector3.Lerp(taper, bladeTip, 0.5f)
                        + new Vector3(0f, 0.05f, 0f), bladeTip, 0.08f + 0.03f * roll(v + 14 + s),
                    detail == 0 ? 5 : 2, color, NaturalPart.Rubber,
                    detail == 0 ? 0.55f : 0f, 0.7f, v + s);
                // At the nearest detail each side blade carries a few drops along its outer half.
                for (var d = 0; d < (detail == 0 ? 2 + (int)(roll(v + 17 + s) * 3f) : 0); d++)
                {
                    var dripping = Vector3.Lerp(taper, bladeTip, 0.45f + 0.45f * roll(v + 20 + d + s * 5))
                        + aside * (roll(v + 25 + d) - 0.5f) * 0.08f + new Vector3(0f, 0.04f, 0f);
                    shape.Ball(dripping, 0.03f + 0.02f * roll(v + 27 + d), (color * 1.25f) with { W = 0f },
                        new Vector2(10f, 0f));
                }
            }
        }
    }

    /// <summary>
    /// Grow a few cushions of moss on the floor. Each cushion is a dome turned from a quarter
    /// profile, with a rippled rim and a tint slightly different from its neighbours. At the
    /// nearest detail each cushion carries fine stalks with a bead at every tip. Far off there
    /// are fewer cushions with coarser rims.
    /// </summary>
    private static void Moss(Vector3 floor, BlockType block, Func<int, float> roll, Shape shape, int detail)
    {
        // W carries the block's glow, clamped to 0..1.
        var color = block.ColorRgba with { W = Math.Clamp(block.Glow, 0f, 1f) };
        var count = detail == 2 ? 2 : 3 + (int)(roll(1) * 4f);
        for (var c = 0; c < count; c++)
        {
            var v = c * 30 + 10;
            var spin = roll(v) * MathF.Tau;
            // The square root spreads cushions evenly over the disc of radius 0.45. A plain roll
            // would crowd them toward the middle.
            var sinking = floor + new Vector3(MathF.Cos(spin), 0f, MathF.Sin(spin)) * 0.45f
                * MathF.Sqrt(roll(v + 1)) - new Vector3(0f, 0.03f, 0f);
            var spread = 0.25f + 0.4f * roll(v + 2);
            // Taller cushions go with wider ones. Spread 0.6 at a full roll gives height 0.24.
            var height = 0.08f + 0.16f * roll(v + 3) * spread / 0.6f;
            var springing = detail == 0 ? 5 : 3;
            var quarter = new List<Vector2>();
            for (var i = 0; i <= springing; i++)
                quarter.Add(new Vector2(spread * MathF.Sin(i / (float)springing * MathF.PI / 2f) * (i == springing ? 0.98f : 1f),
                    height * MathF.Cos(i / (float)springing * MathF.PI / 2f)));
            // Turned receives the profile running from the rim up to the top of the dome.
            quarter.Reverse();
            var phase = roll(v + 4) * 6.28f;
            // Each cushion has its own warmth and its own ripple around the rim.
            var warm = color * new Vector4(0.85f + 0.3f * roll(v + 5), 0.85f + 0.3f * roll(v + 6),
                0.9f + 0.2f * roll(v + 7), 1f);
            // With share at 1 the rim radius swings between 0.74 and 1.26 of its base.
            shape.Turned(sinking, quarter, detail switch { 0 => 14, 1 => 9, _ => 6 }, warm, NaturalPart.Moss,
                0f, 0f, (around, share) => 1f + 0.18f * share * MathF.Sin(around * MathF.Tau * 5f + phase)
                    + 0.08f * share * MathF.Sin(around * MathF.Tau * 11f + phase * 2f));

            if (detail != 0) continue;
            // Stalk count follows the dome's area: spread 0.25 gives 5 stalks and spread 0.65
            // gives 38.
            var springs = (int)(spread * spread * 90f);
            for (var s = 0; s < springs; s++)
            {
                var angle = roll(v + 100 + s) * MathF.Tau;
                var reach = spread * 0.85f * MathF.Sqrt(roll(v + 200 + s));
                // The stalk root sits on the dome's elliptical surface, at 0.95 of its height
                // there so it does not float above it.
                var rooting = sinking + new Vector3(MathF.Cos(angle) * reach,
                    height * MathF.Sqrt(MathF.Max(0f, 1f - (reach * reach) / (spread * spread))) * 0.95f,
                    MathF.Sin(angle) * reach);
                var crest = rooting + new Vector3(
                    (roll(v + 300 + s) - 0.5f) * 0.04f,
                    0.06f + 0.08f * roll(v + 400 + s),
                    (roll(v + 500 + s) - 0.5f) * 0.04f);
                // The 0.8 scale also lowers W, so stalks carry less of the block's glow than the
                // cushion.
                shape.Tube([new Ring(rooting, 0.006f, 0f, 0f, 1f, 0f), new Ring(crest, 0.004f, 0f, 0f, 1f, 0f)], 3,
                    color * 0.8f, 1f, null, false, new Vector2(11f, 0f));
                // The bead's W is set to 1 whatever the block's glow.
                shape.Ball(crest, 0.012f, (color * 1.3f) with { W = 1f },
                    new Vector2(11f, 1f));
            }
        }
    }

    /// <summary>
    /// Grow one young pine shoot from its floor. A thin leaning stem curves up to its head.
    /// Needle sprays sit at the head and at the end of each short side twig off the stem. The
    /// nearest detail grows more twigs and sprays. Far off, only the stem is drawn.
    /// </summary>
    private static void Shoot(Vector3 floor, BlockType block, Func<int, float> roll,
        Shape shape, Shape? leaves, int detail)
    {
        var bark = block.SideColorRgba with { W = 0f };
        var needle = block.ColorRgba; // sprays: the block's own colour
        // The stem leans its own way and curves up to its head.
        var total = 1f + 0.7f * roll(1);
        var lean = new Vector3(roll(2) - 0.5f, 0f, roll(3) - 0.5f) * 0.3f;
        var head = floor + new Vector3(0f, total, 0f) + lean;
        var handhold = floor + new Vector3(0f, total * 0.5f, 0f) + lean * 0.2f;
        var half = detail == 0 ? 5 : 2;
        var ribbon = new List<Ring>();
        for (var i = 0; i <= half; i++)
        {
            var t = i / (float)half;
            ribbon.Add(new Ring(Bezier(floor, handhold, head, t),
                0.022f - 0.014f * t, 0f, 0f, 1f, 0f));
        }
        shape.Tube(ribbon, detail == 0 ? 5 : 3, bark, 1f, null, true, new Vector2(6f, 0f));

        // Far off, or without a leaf mesh, the stem is all there is.
        if (leaves == null || detail == 2) return;

        // A spray at the head, then one at the end of each side twig.
        var spawns = new List<(Vector3 foot, Vector3 fall)> { (head, Vector3.Normalize(head - handhold)) };
        var tiers = detail == 0 ? 2 + (int)(roll(4) * 2f) : 1;
        for (var i = 0; i < tiers; i++)
        {
            var from = Bezier(floor, handhold, head, 0.45f + 0.35f * roll(10 + i));
            var heading = i * 2.6f + roll(20 + i);
            var length = 0.25f + 0.2f * roll(30 + i);
            // A horizontal length of 1 against 0.9 up raises every twig about 42 degrees above
            // level.
            var outward = from + Vector3.Normalize(new Vector3(MathF.Cos(heading), 0.9f, MathF.Sin(heading))) * length;
            shape.Tube([new Ring(from, 0.01f, 0f, 0f, 1f, 0f), new Ring(outward, 0.005f, 0f, 0f, 1f, 0f)], 3,
                bark, 1f, null, true, new Vector2(6f, 1f));
            spawns.Add((outward, Vector3.Normalize(outward - from)));
        }

        // Each spray fans a few needle leaves around its heading, each turned a little further
        // and set a little further back.
        for (var s = 0; s < spawns.Count; s++)
        {
            var (foot, fall) = spawns[s];
            var per = detail == 0 ? 3 : 2;
            for (var j = 0; j < per; j++)
            {
                var twist = j * 2.1f + roll(40 + s * 5 + j);
                var fronding = Vector3.Normalize(fall + new Vector3(MathF.Cos(twist), 0.2f, MathF.Sin(twist)));
                var atMid = j * 0.04f;
                // The modulo keeps a roll of exactly 1 from indexing one past the last leaf
                // picture.
                var leaf = TreeLeaves[(int)(roll(60 + s * 5 + j) * TreeLeaves.Length) % TreeLeaves.Length];
                leaves.Leaf(foot - fall * atMid, fronding, Vector3.Cross(Vector3.UnitY, fronding),
                    0.16f + 0.06f * roll(80 + s * 5 + j), leaf,
                    (needle * (0.9f + 0.2f * roll(90 + j))) with { W = 0.8f }, null, 0.25f, 0.08f, 0.2f, 2);
            }
        }
    }

    /// <summary>
    /// Grow one frost thicket over a group of bushes. Stems rise from the bushes and lean outward
    /// from the middle of the group. Stems fork at near and mid detail. The last stretch of every
    /// stem and fork is clad in leaves, which grow paler toward the top, and small clusters of
    /// berries hang below the tips. Only details below 3 grow a thicket. The shadow pass builds
    /// the same thicket into the shadow meshes.
    /// </summary>
    private static void FrostThicket(List<(int X, int Y, int Z)> bushes, BlockType block,
        (int X, int Y, int Z) origin, ChunkMeshes meshes, int detail, bool shadow = false)
    {
        if (detail >= 3) return;
        // The bush with the least X, then Z, then Y seeds the thicket, so the same group always
        // grows alike.
        var anchor = bushes.MinBy(b => b.X * 10000 + b.Z * 100 + b.Y);
        var (wx, wy, wz) = (origin.X + anchor.X, origin.Y + anchor.Y, origin.Z + anchor.Z);
        float Hash(int salt) => Mix(wx, wy, wz, salt);
        var cathedral = new Vector3((float)bushes.Average(b => b.X) + 0.5f,
            bushes.Min(b => b.Y), (float)bushes.Average(b => b.Z) + 0.5f);
        var each = bushes.Count;
        var (stems, foliage, berries) = shadow
            ? (new Shape(meshes.ShadowNatural, 0.5f), new Shape(meshes.ShadowFoliage, 0.5f), new Shape(meshes.ShadowNatural, 0.5f))
            : (new Shape(meshes.Natural, 0.5f), new Shape(meshes.Foliage, 0.5f), new Shape(meshes.Natural, 0.5f));
        var near = detail == 0;
        var step = detail switch { 0 => 1, 1 => 2, _ => 4 };
        var air = new Vector4(0.2f, 0.32f, 0.3f, 1f);      // the leaves' own dark tint
        var shine = new Vector4(0.78f, 0.86f, 0.9f, 1f);   // the frost-pale tint
        var bark = new Vector4(0.33f, 0.28f, 0.26f, 0f);
        var veil = cathedral + new Vector3(0f, 0.8f, 0f);
        // One bush gives 26 to 36 attempts and four bushes about 48 to 67, capped at 80. Detail 1
        // and 2 keep every second or fourth attempt, and seeds stay tied to a, so the surviving
        // stems match the nearest build.
        var attempts = Math.Min(80, (int)((26f + Hash(2) * 10f) * MathF.Pow(each, 0.45f)));
        var hung = new List<(Vector3 tip, Vector3 fall)>();
        var taper = new Vector2(6f, 0f);
        for (var a = 0; a < attempts; a += step)
        {
            var roost = bushes[(int)(Hash(43 + a) * each) % each];
            var foot = new Vector3(roost.X + 0.5f, roost.Y, roost.Z + 0.5f)
                + new Vector3(Hash(41 + a) - 0.5f, 0f, Hash(42 + a) - 0.5f) * 0.9f
                - new Vector3(0f, 0.05f, 0f);
            // Each stem heads its own way, pushed outward from the middle of the group. Stems
            // near the rim stand lower and reach farther.
            var yaw = a * MathF.Tau / attempts + Hash(10 + a) * 1.2f;
            var offset = new Vector2(foot.X - cathedral.X, foot.Z - cathedral.Z);
            // The tiny X nudge keeps the sum from being exactly zero, which Normalize would turn
            // into NaN.
            var to = Vector2.Normalize(new Vector2(MathF.Cos(yaw), MathF.Sin(yaw))
                + offset * 0.8f
                + new Vector2(0.0001f, 0f));
            var heading = new Vector3(to.X, 0f, to.Y);
            // rim is 0 at the group's middle and reaches 1 at 1.5 blocks out.
            var rim = MathF.Min(1f, offset.Length() / 1.5f);
            // At the rim a stem stands 0.65 of its middle height. Larger groups grow slightly
            // taller.
            var height = (0.9f + 0.6f * Hash(20 + a)) * (1f - 0.35f * rim) * (1f + 0.05f * MathF.Sqrt(each));
            var glide = (0.5f + 0.8f * Hash(30 + a)) * (0.7f + 0.5f * rim);
            var tip = foot + heading * glide + new Vector3(0f, height, 0f);
            var pull = foot + heading * glide * 0.2f + new Vector3(0f, height * 0.65f, 0f)
                + Vector3.Cross(Vector3.UnitY, heading) * (Hash(50 + a) - 0.5f) * 0.4f;
            // The stem's curve from its foot through the pull to its tip.
            Vector3 RoundAt(float t) => Bezier(foot, pull, tip, t);
            var half = detail switch { 0 => 5, 1 => 3, _ => 2 };
            var ribbon = new List<Ring>();
            for (var i = 0; i <= half; i++)
            {
                var t = i / (float)half;
                ribbon.Add(new Ring(RoundAt(t), 0.022f - 0.013f * t, 0f, 0f, 1f, 0f));
            }
            stems.Tube(ribbon, detail == 0 ? 4 : 3, bark * (0.85f + 0.3f * Hash(60 + a)), 1f, null, true, taper);
            hung.Add((tip, Vector3.Normalize(tip - RoundAt(0.8f))));
            var forks = detail == 0 ? 3 + (int)(Hash(70 + a) * 3f) : (detail == 1 ? 2 : 0);
            for (var f = 0; f < forks; f++)
            {
                // Fork seeds step by 8 per attempt. Forks stay at 5 or fewer, so one stem's fork
                // rolls never reuse the next stem's.
                var on = RoundAt(0.35f + 0.5f * Hash(80 + a * 8 + f));
                var twist = Hash(90 + a * 8 + f) * MathF.Tau;
                var twig = on + Vector3.Normalize(new Vector3(MathF.Cos(twist), 0.7f, MathF.Sin(twist))
                    + heading * 0.5f) * (0.3f + 0.35f * Hash(100 + a * 8 + f));
                stems.Tube([new Ring(on, 0.011f, 0f, 0f, 1f, 0f), new Ring(twig, 0.006f, 0f, 0f, 1f, 0f)], 3,
                    bark, 1f, null, true, taper);
                hung.Add((twig, Vector3.Normalize(twig - on)));
            }
        }

        // The last stretch of every stem and fork is clad in leaves. Most keep the dark tint;
        // toward the top more of them turn frost-pale and more opaque.
        var spacing = detail switch { 0 => 0.05f, 1 => 0.11f, _ => 0.25f };
        var scale = detail switch { 0 => 1.25f, 1 => 1.9f, _ => 3f };
        foreach (var (tip, fall) in hung)
        {
            const float reach = 0.75f;
            for (var along = 0f; along < reach; along += spacing)
            {
                // The seed comes from the tip position and the distance along, so a leaf depends
                // on where it sits, not on loop order.
                var seed = 2000 + (int)(tip.X * 131f) + (int)(tip.Z * 71f) + (int)(along * 100f);
                var at = tip - fall * along
                    + new Vector3(Hash(seed) - 0.5f, Hash(seed + 1) - 0.5f, Hash(seed + 2) - 0.5f) * 0.06f;
                var turn = along * 31f + Hash(seed + 3);
                var facing = Vector3.Normalize(new Vector3(MathF.Cos(turn), 0.35f, MathF.Sin(turn)) + fall * 0.4f);
                var picture = TreeLeaves[(int)(Hash(seed + 4) * TreeLeaves.Length) % TreeLeaves.Length];
                var rise = Math.Clamp((at.Y - cathedral.Y) / 1.6f, 0f, 1f);
                // The chance of a frost-pale leaf grows from 6% at the base to 36% at 1.6 above
                // it.
                var tint = Vector4.Lerp(air, shine, Hash(seed + 5) < 0.06f + 0.3f * rise * rise
                    ? 0.3f + 0.25f * Hash(seed + 6)
                    : 0.04f * Hash(seed + 6));
                var size = (0.11f + 0.04f * Hash(seed + 7)) * scale;
                foliage.Leaf(at, facing, Vector3.Cross(Vector3.UnitY, facing), size, picture,
                    (tint * (0.9f + 0.2f * Hash(seed + 8))) with { W = 0.55f + 0.45f * rise },
                    veil, 0.15f, 0.05f, 0.15f, 2);
            }
        }

        // Berries hang in small clusters just below the tips.
        var berry = block.SideColorRgba;
        // Ten hung tips give 6 clusters, or 3 at detail 2. There is never less than one.
        var clusters = Math.Max(1, hung.Count * 2 / 3 / (detail == 2 ? 2 : 1));
        for (var run = 0; run < clusters; run++)
        {
            var (end, dir) = hung[(int)(Hash(900 + run) * hung.Count) % hung.Count];
            var coil = end - dir * (0.08f + 0.25f * Hash(910 + run)) - new Vector3(0f, 0.04f, 0f);
            var count = detail == 2 ? 1 : 3 + (int)(Hash(920 + run) * 4f);
            for (var i = 0; i < count; i++)
            {
                var stem = 3000 + run * 20 + i;
                var drifting = coil
                    + new Vector3(Hash(stem) - 0.5f, (Hash(stem + 1) - 0.7f) * 0.6f, Hash(stem + 2) - 0.5f) * 0.1f;
                var color = (berry * (0.85f + 0.3f * Hash(stem + 3))) with { W = 0f };
                // Beyond the nearest detail, berries are drawn half again as large.
                berries.Ball(drifting, (0.026f + 0.008f * Hash(stem + 4)) * (near ? 1f : 1.5f), color,
                    new Vector2(12f, 0f));
            }
        }
    }
}
