/*
 * Models a cord that runs straight from a lever point above a clutch block to a point just past
 * one face of another block, then hangs straight down by DropM. Block positions become world
 * points by scaling by Size. Hang probes solid blocks to pick the face direction and the drop. An
 * instance then gives length, sampled points, nearest point and ray hits over the same two
 * straight segments.
 */
using System.Collections.Generic;
using System.Numerics;
using Brarato.Core.World;
namespace Brarato.Core.Mechanisms;
public sealed record PullCord(BlockPos Over, int WayX, int WayZ, int Lengths, string Item, double DropM)
{
    public const double OutM     = 0.1;
    public const double MostDropM = 128.0;
    public const double LeastDropM = 0.5;
    public const double AimM     = 0.20;
    public const double SampleM  = 0.25;
    private static float Size => 0.5f;
    /// <summary>
    /// The top centre of the clutch block, scaled as a whole; clutch (2,3,4) gives (1.25, 2, 2.25).
    /// </summary>
    public static Vector3 Lever(BlockPos clutch) => new Vector3(clutch.X + 0.5f, clutch.Y + 1, clutch.Z + 0.5f) * Size;
    public static Vector3 EdgeOf(BlockPos over, int wayX, int wayZ)
    {
        // Half a scaled block plus OutM is 0.35, so the edge sits just outside the block face.
        float outward = Size / 2f + (float)OutM;
        return new Vector3((over.X + 0.5f) * Size + wayX * outward,
                           (over.Y + 1)    * Size,
                           (over.Z + 0.5f) * Size + wayZ * outward);
    }
    public Vector3 Edge => EdgeOf(Over, WayX, WayZ);
    public Vector3 End  => Edge - new Vector3(0f, (float)DropM, 0f);
    public double LengthM(BlockPos clutch) => Vector3.Distance(Lever(clutch), Edge) + DropM;
    public Vector3 Nearest(BlockPos clutch, Vector3 point)
    {
        Vector3 a = Nearest(Lever(clutch), Edge, point);
        Vector3 b = Nearest(Edge, End, point);
        // On a tie the lever segment is chosen.
        return Vector3.DistanceSquared(a, point) <= Vector3.DistanceSquared(b, point) ? a : b;
    }
    public IEnumerable<Vector3> Points(BlockPos clutch)
    {
        var segments = new[] { (Lever(clutch), Edge), (Edge, End) };
        foreach (var (from, to) in segments)
        {
            // Each segment keeps at least one piece and yields both of its ends, so Edge is
            // returned twice; a 1.0 segment gives 4 pieces and 5 points.
            int pieces = System.Math.Max(1, (int)System.Math.Ceiling(Vector3.Distance(from, to) / SampleM));
            for (int k = 0; k <= pieces; k++) yield return Vector3.Lerp(from, to, (float)k / pieces);
        }
    }
    public double? AimedAt(BlockPos clutch, Vector3 eye, Vector3 forward, double reachM)
    {
        double? best = null;
        Vector3 ray = eye + forward * (float)reachM;
        foreach (var (a, b) in new[] { (Lever(clutch), Edge), (Edge, End) })
        {
            var (dist, along) = Gap(eye, ray, a, b);
            // Keeps the smallest distance along the ray among segments that pass within AimM; if
            // none does, null is returned.
            if (dist <= AimM && (best is null || along < best.Value)) best = along;
        }
        return best;
    }

    public static (int WayX, int WayZ, double DropM)? Hang(BlockPos clutch, BlockPos over, System.Func<BlockPos, bool> isSolid)
    {
        int dx = over.X - clutch.X, dz = over.Z - clutch.Z;
        // With no horizontal offset there is no face to pick.
        if (dx == 0 && dz == 0) return null;
        int wayX, wayZ;
        // The larger axis wins and ties go to X; dx=3 and dz=-3 give way (1,0).
        if (System.Math.Abs(dx) >= System.Math.Abs(dz)) { wayX = System.Math.Sign(dx); wayZ = 0; }
        else { wayX = 0; wayZ = System.Math.Sign(dz); }
        var face = over.Offset(wayX, 0, wayZ);
        if (isSolid(face)) return null;

        int limit = (int)System.Math.Ceiling(MostDropM / 0.5);
        int steps = 1;
        while (steps <= limit && !isSolid(face.Offset(0, -steps, 0))) steps++;

        double drop = System.Math.Min(steps * Size, MostDropM);
        if (drop < Size - 1e-9) return null;

        return (wayX, wayZ, drop);
    }
    public static int LengthsFor(double cordM, double lengthM)
        => lengthM > 0 ? System.Math.Max(1, (int)System.Math.Ceiling(cordM / lengthM - 1e-9)) : 0;
    /// <summary>
    /// Finds the closest points between segment p–q and segment a–b. Returns their distance and how
    /// far along p–q the first point lies.
    /// </summary>
    private static (double Dist, double Along) Gap(Vector3 p, Vector3 q, Vector3 a, Vector3 b)
    {
        var d1 = q - p; var d2 = b - a; var r = p - a;
        float aa = Vector3.Dot(d1, d1), ee = Vector3.Dot(d2, d2);
        float f = Vector3.Dot(d2, r), c = Vector3.Dot(d1, r), bb = Vector3.Dot(d1, d2);
        float denom = aa * ee - bb * bb;
        float s = denom > 1e-9f ? System.Math.Clamp((bb * f - c * ee) / denom, 0f, 1f) : 0f;
        float t = ee > 1e-9f ? (bb * s + f) / ee : 0f;
        // If the point on a–b falls off its ends, it is clamped and the parameter on p–q is
        // recomputed.
        if (t < 0f || t > 1f) { t = System.Math.Clamp(t, 0f, 1f); s = aa > 1e-9f ? System.Math.Clamp((t * bb - c) / aa, 0f, 1f) : 0f; }
        Vector3 x = p + d1 * s, y = a + d2 * t;
        return (Vector3.Distance(x, y), s * System.Math.Sqrt(aa));
    }
    private static Vector3 Nearest(Vector3 a, Vector3 b, Vector3 point)
    {
        var d = b - a;
        float aa = d.LengthSquared();
        // A zero-length segment has only its start as its nearest point.
        if (aa < 1e-12f) return a;
        return a + d * System.Math.Clamp(Vector3.Dot(point - a, d) / aa, 0f, 1f);
    }
}
public readonly record struct RopeSpan(Vector3 Start, Vector3 End, double LengthM);
