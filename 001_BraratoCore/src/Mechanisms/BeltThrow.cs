using Brarato.Core.World;
using System.Numerics;

namespace Brarato.Core.Mechanisms;

/// <summary>Where a cast thrown off the rim goes, picked up when it gets there.</summary>
/// <param name="Landing">Where it came to rest.</param>
/// <param name="Point">Where along the flight it was caught, or where it struck or stopped.</param>
/// <param name="Seconds">Seconds of flight from the rim.</param>
/// <param name="Buried">Landed less than <see cref="BeltThrow.BuriedM"/> below where it started.</param>
public readonly record struct ThrowResult<T>(
    BlockPos Landing, Vector3 Point, double Seconds, bool Buried, T Caught)
    where T : class;

/// <summary>A belt thrown off its end.</summary>
public static class BeltThrow
{
    extension((BlockPos Wheel, double Radius) passage)
    {
        private double Outside => passage.Radius;
    }

    /// <summary>Metres a falling thing's eye of the crossing is lifted clear of the rim.</summary>
    public const double LiftM = 0.15;
    /// <summary>Metres below the start a landing must reach not to count as buried.</summary>
    public const double BuriedM = 0.6;
    /// <summary>Seconds one step of the fly equals in the fixed-step world.</summary>
    public const double StepSeconds = 0.05;
    /// <summary>
    /// Metres between samples within one step: at 20 m/s a 0.05 s step spans 1 m, so it is checked
    /// at 10 points.
    /// </summary>
    private const double SampleM = 0.1;
    /// <summary>Cells down the search goes at most.</summary>
    private const int DeepestFall = 64;
    /// <summary>Arc length, in rim radii, one step around it covers at most.</summary>
    private const double RimStepRadians = 2 * Math.PI / 180;
    /// <summary>
    /// The four level neighbours. When Rest ranks them by heading, equal scores keep this order.
    /// </summary>
    private static readonly (int X, int Z)[] Sides = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>Eye and travel of what leaves the crossing, at <paramref name="speed"/> m/s.</summary>
    /// <remarks>It leaves along the belt's heading at the first point of the head arc where the
    /// speed carries it off the rim, or at the start of that arc.</remarks>
    public static (Vector3 Eye, Vector3 Want) Leaving(BeltPath path, double speed)
    {
        var head = path.Arcs[path.HeadIndex];
        // A NaN or infinite speed counts as standing still, and a negative one as zero.
        var s = double.IsFinite(speed) ? Math.Max(0, speed) : 0;
        // It comes off where the upward part of the rim's normal drops below v² / (g r).
        var lifts = s * s / (9.81 * (path.Passages[path.HeadIndex].Outside + LiftM));
        var s0 = head.StartS;
        // A head arc that already lifts off, or has no length, is left at its start.
        if (!head.LiftsOff && head.LengthM > 1e-9)
        {
            // One sample per two degrees of wrap, never fewer than 8: a half turn of π gives 90.
            var n = Math.Max(8, (int)Math.Ceiling(head.Wrap / RimStepRadians));
            // If no sample drops below lifts, the loop ends with s0 at the far end of the arc, and
            // it leaves there.
            for (var i = 0; i <= n; i++)
            {
                s0 = head.StartS + head.LengthM * i / n;
                if (path.NormalAt(s0).Y < lifts)
                {
                    break;
                }
            }
        }

        // The eye sits LiftM out along the rim's normal, so the flight does not begin touching the
        // rim.
        return (
            path.PointAt(s0) + path.NormalAt(s0) * (float)LiftM,
            path.DirectionAt(s0) * (float)s);
    }

    /// <summary>What a thrown cast meets, and where it stops.</summary>
    /// <param name="start">Cell-local eye the flight starts at.</param>
    /// <param name="velocity">Metres a second along it; gravity pulls the rest.</param>
    /// <param name="stops">Cells solid stops mean.</param>
    /// <param name="lies">Cells the caught cast comes to rest in; any when absent.</param>
    /// <param name="maxSeconds">Where the flight is given up on.</param>
    public static ThrowResult<object> Trace(
        Vector3 start, Vector3 velocity, Func<BlockPos, bool> stops,
        Func<BlockPos, bool>? lies = null, double maxSeconds = 5.0) =>
        Trace<object>(start, velocity, stops, null, lies, maxSeconds);

    /// <summary>What a thrown cast meets, and where it stops, caught by <paramref name="catches"/>.</summary>
    public static ThrowResult<T> Trace<T>(
        Vector3 start, Vector3 velocity, Func<BlockPos, bool> stops,
        Func<Vector3, T?>? catches, Func<BlockPos, bool>? lies = null,
        double maxSeconds = 5.0)
        where T : class
    {
        // Metres per cell in Y, used only by the buried test.
        const float blockM = 0.5f;
        var space = BlockPos.FromMeters(start.X, start.Y, start.Z);
        // A start inside solid climbs to the first open cell above, at most DeepestFall cells. It
        // reports buried at zero seconds with nothing caught.
        if (stops(space))
        {
            var low = space;
            for (var i = 0; i < DeepestFall && stops(low); i++)
            {
                low = low.Offset(0, 1, 0);
            }

            return new ThrowResult<T>(low, start, 0, true, default!);
        }

        var gravity = new Vector3(0, -9.81f, 0);
        var dt = (float)StepSeconds;
        var eye = start;
        var vel = velocity;
        var at = space;
        var clock = 0.0;
        var last = at;
        var landed = false;
        while (!landed && clock < maxSeconds)
        {
            // Under constant gravity this step end is exact for any step length; only the samples
            // between ends follow the straight chord.
            var next = eye + vel * dt + gravity * (dt * dt / 2);
            // A sample every tenth of a metre keeps a fast flight from skipping past a catch
            // or a thin wall.
            var portions = Math.Max(1, (int)Math.Ceiling(Vector3.Distance(eye, next) / SampleM));
            for (var i = 1; i <= portions && !landed; i++)
            {
                var p = Vector3.Lerp(eye, next, i / (float)portions);
                // Time is spread evenly over the samples of the step.
                var t = clock + StepSeconds * i / portions;
                // The catch is tested before the wall, so a catch in the same sample as a solid
                // cell wins.
                if (catches?.Invoke(p) is { } hand)
                {
                    return new ThrowResult<T>(
                        BlockPos.FromMeters(p.X, p.Y, p.Z), p, t, false, hand);
                }

                var hung = BlockPos.FromMeters(p.X, p.Y, p.Z);
                if (stops(hung))
                {
                    // It struck: the flight ends here, and it rests from the last open cell.
                    eye = p;
                    clock = t;
                    landed = true;
                }
                else
                {
                    // Rest starts from the last open cell sampled, never from the struck one.
                    last = hung;
                }
            }

            // On the strike step vel keeps its value from the start of that step; that is the
            // heading Rest ranks sides by.
            if (!landed)
            {
                eye = next;
                vel += gravity * dt;
                clock += StepSeconds;
            }
        }

        // A flight that runs out of time also drops from the last open cell.
        var at2 = Rest(last, vel, stops, lies);
        // Starting at 2.0 m and resting in cell Y 3 gives 1.5 m, a drop of 0.5 m, so it counts as
        // buried. Caught is null here.
        return new ThrowResult<T>(at2, eye, clock, start.Y - at2.Y * blockM < BuriedM, default!);
    }

    private static BlockPos Rest(
        BlockPos space, Vector3 way, Func<BlockPos, bool> stops, Func<BlockPos, bool>? lies)
    {
        var spot = Drop(space, stops);
        if (lies is null || lies(spot))
        {
            return spot;
        }

        // Where it drops to is no place it can lie: try the open cells beside it, the side its
        // way points to first, then the others.
        foreach (var (dx, dz) in Sides.OrderByDescending(side => side.X * way.X + side.Z * way.Z))
        {
            // Sides are ranked by dot product with way. For way (2, 0, −1) the order is +X, −Z,
            // +Z, −X.
            var next = spot.Offset(dx, 0, dz);
            // A side counts only when its own cell is open and the spot it drops to is one it can
            // lie in.
            if (!stops(next) && Drop(next, stops) is var low && lies(low))
            {
                return low;
            }
        }

        // When no side will do, it rests where it dropped, even though lies refused that spot.
        return spot;
    }

    private static BlockPos Drop(BlockPos space, Func<BlockPos, bool> stops)
    {
        // Steps down while the cell below is open; over a deeper drop it stops DeepestFall cells
        // down.
        for (var i = 0; i < DeepestFall && !stops(space.Offset(0, -1, 0)); i++)
        {
            space = space.Offset(0, -1, 0);
        }

        return space;
    }
}
