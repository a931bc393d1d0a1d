using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Players;
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// Moving a body through the world beside the world itself. A body moves in small
/// substeps and stops where it would meet world blocks, parts, the world's pieces or
/// other bodies. Players standing on a body are carried with it, and a player a moving
/// body runs into is pushed out of it.
/// </summary>
public static class BodyMotion
{
    /// <summary>The largest step a straight-line move takes at once, in metres.</summary>
    private const float MaxMovePerSubstep = 0.2f;

    /// <summary>The least a body counts as resting against what it touches.</summary>
    private const float Epsilon = 0.0001f;

    /// <summary>How near beside a block counts as touching it.</summary>
    private const float Touching = 0.001f;

    /// <summary>How far below a top face a footing still counts as standing on it.</summary>
    private const float RiderSinkM = 0.01f;

    /// <summary>How many times a blocked step is halved to find how much of it fits.</summary>
    private const int Halvings = 7;

    /// <summary>How many times a player is pushed out of a body's boxes before the push
    /// gives up.</summary>
    private const int Shoves = 4;

    /// <summary>
    /// Move this body by a whole delta, one axis at a time in substeps, clear of the world,
    /// the world's pieces about it and anything in its way. Reports what it moved and which
    /// axes were blocked.
    /// </summary>
    public static (Vector3 Moved, bool BlockedX, bool BlockedY, bool BlockedZ) Move(
        MovingBody body, Vector3 delta, IBlockReader world,
        Func<BlockPos, bool> partAt,
        IReadOnlyList<(Vector3 Min, Vector3 Max)> obstacles,
        IReadOnlyList<(Vector3 Min, Vector3 Max)> riders,
        ItemRegistry? items = null)
    {
        // Any NaN or infinite component makes the sum non-finite. Such a move, or an empty body,
        // moves nothing and reports no axis blocked.
        if (!float.IsFinite(delta.X + delta.Y + delta.Z) || body.Count == 0)
            return (Vector3.Zero, false, false, false);

        // A piece belongs to the world, not to the body: its boxes near the body are
        // walls to move against like any other obstacle.
        var ground = PieceWalls(world, body, delta.Length(), items);
        var walls = ground.Count == 0 ? obstacles : [.. obstacles, .. ground.Select(w => w.Bounds)];
        return MoveAmong(body, delta, world, partAt, walls, riders);
    }

    /// <summary>The world's pieces about a body, bar slopes, as boxes: whatever lies
    /// within the coming move (at most 64 metres of it) plus a block about the body's
    /// bounds. An area the world says may hold no pieces is not read at all.</summary>
    public static List<TurnedBox> PieceWalls(IBlockReader world, MovingBody body, float reach,
        ItemRegistry? items)
    {
        var (min, max) = body.Bounds;
        // The scan margin is the move capped at 64 m, plus one 0.5 m cell. A non-finite reach
        // counts as 0. A move of 3 scans 3.5 m beyond the bounds on every side.
        float move = (float.IsFinite(reach) ? Math.Min(reach, 64f) : 0f) + Size;
        var lo = BlockPos.FromMeters(min.X - move, min.Y - move, min.Z - move);
        var hi = BlockPos.FromMeters(max.X + move, max.Y + move, max.Z + move);
        var walls = new List<TurnedBox>();
        if (world.MayHavePieces(lo, hi))
            for (int y = lo.Y; y <= hi.Y; y++)
                for (int z = lo.Z; z <= hi.Z; z++)
                    for (int x = lo.X; x <= hi.X; x++)
                    {
                        var at = new BlockPos(x, y, z);
                        if (!BlockRegistry.IsPieces(world.GetBlock(at))) continue;
                        var pieces = world.PiecesAt(at);
                        if (pieces is null) continue;
                        // Slopes are never walls here.
                        foreach (var piece in pieces.Where(p => PieceSlots.KindOf(p.Slot) != SlotKind.Slope))
                            walls.AddRange(PieceGeometry.Boxes(at, piece, items).Select(TurnedBox.Of));
                    }
        return walls;
    }

    private static (Vector3 Moved, bool BlockedX, bool BlockedY, bool BlockedZ) MoveAmong(
        MovingBody body, Vector3 delta, IBlockReader world, Func<BlockPos, bool> partAt,
        IReadOnlyList<(Vector3 Min, Vector3 Max)> obstacles,
        IReadOnlyList<(Vector3 Min, Vector3 Max)> riders)
    {
        var moved = Vector3.Zero;
        var carried = riders.ToList();

        // The substep count comes from the largest single component, not the length. A delta of
        // (0.5, 0, 0.1) gives ceil(2.5) = 3 substeps of (0.167, 0, 0.033).
        float reach = MathF.Max(MathF.Abs(delta.X), MathF.Max(MathF.Abs(delta.Y), MathF.Abs(delta.Z)));
        int substeps = Math.Max(1, (int)MathF.Ceiling(reach / MaxMovePerSubstep));
        var step = delta / substeps;

        // A body that has met something on an axis stays there: it is not tried again
        // on that axis for the rest of the move.
        var blocked = new bool[3];

        // A body whose boxes are all square keeps the box-spanned test; one with turned
        // boxes is swept instead.
        bool wheels = body.TurnedBoxes.All(b => b.Square);

        // Within each substep the axes go X, then Z, then Y. Each axis's limit is measured from
        // where the earlier axes left the body.
        for (int n = 0; n < substeps; n++)
        foreach (int axis in new[] { 0, 2, 1 })
        {
            float want = Get(step, axis);
            if (want == 0f || blocked[axis]) continue;

            if (!wheels)
            {
                // A body of turned boxes is swept whole along this axis, against the
                // obstacles and its riders as turned boxes, and keeps what it made of it.
                var foot = body.Position;
                var (here, _) = Advance(body, Along(axis, want), 0f, body.Position, world, partAt,
                    [.. obstacles.Select(TurnedBox.Of)], [.. carried.Select(TurnedBox.Of)]);

                blocked[axis] = here < 1f;
                // Only this axis's share of the swept change counts toward what was moved.
                var shifted = Along(axis, Get(body.Position - foot, axis));
                moved += shifted;
                // Whatever rides or stands on the body keeps its place beside it.
                for (int i = 0; i < carried.Count; i++)
                    carried[i] = (carried[i].Min + shifted, carried[i].Max + shifted);
                continue;
            }

            float blocked2 = want;

            foreach (var box in body.Boxes)
                blocked2 = Limit(box, axis, blocked2, world, partAt, obstacles);

            // Whatever rides the body keeps its place on it, so when rising the body
            // stops where its riders would meet something.
            if (axis == 1 && want > 0f)
                foreach (var rider in carried)
                    blocked2 = Limit(rider, axis, blocked2, world, partAt, obstacles);

            // Any trimming at all marks the axis blocked, and it is skipped for every remaining
            // substep.
            blocked[axis] = blocked2 != want;
            var applied = Along(axis, blocked2);
            body.Position += applied;
            moved += applied;
            for (int i = 0; i < carried.Count; i++)
                carried[i] = (carried[i].Min + applied, carried[i].Max + applied);
        }

        return (moved, blocked[0], blocked[1], blocked[2]);
    }

    /// <summary>
    /// Sweep a body by <paramref name="move"/> and a turn of <paramref name="turn"/> about
    /// <paramref name="pivot"/>, stopping where it would no longer fit. Returns the fraction
    /// of the move made, what the body moved, how far its heading turned, and whether it
    /// was stopped.
    /// <para>
    /// A body and obstacles all square, moved without turning or settling, goes by the
    /// straight-line move. Otherwise a stopped body tries the rest of its move along X and
    /// along Z on their own.
    /// </para>
    /// </summary>
    public static (float Fraction, Vector3 Moved, float HeadingMoved, bool Height) Sweep(
        MovingBody body, Vector3 move, float turn, Vector3 pivot,
        IBlockReader world, Func<BlockPos, bool> partAt,
        IReadOnlyList<TurnedBox> obstacles, IReadOnlyList<TurnedBox> riders,
        Func<MovingBody, float?>? settle = null, ItemRegistry? items = null)
    {
        if (!float.IsFinite(move.X + move.Y + move.Z + turn + pivot.X + pivot.Y + pivot.Z)
            || body.Count == 0)
            return (0f, Vector3.Zero, 0f, false);

        // A piece belongs to the world, not to the body: the world's pieces near enough
        // to strike it are added to the obstacles.
        var (lo, hi) = body.Bounds;
        // The reach allows for the body's farthest corner from the pivot swinging through the
        // turn as well as the straight move.
        var ground = PieceWalls(world, body,
            move.Length() + Vector3.Max(Vector3.Abs(lo - pivot), Vector3.Abs(hi - pivot)).Length()
                * MathF.Abs(turn), items);
        if (ground.Count > 0)
            obstacles = [.. obstacles, .. ground];

        // Only a body and obstacles that are all square, with no turn and no settling, take the
        // per-axis path.
        if (turn == 0f && settle is null
            && body.TurnedBoxes.All(b => b.Square) && obstacles.All(o => o.Square))
        {
            var (done, blockedX, blockedY, blockedZ) = MoveAmong(
                body, move, world, partAt,
                obstacles.Select(o => o.Bounds).ToList(),
                riders.Select(r => r.Bounds).ToList());
            bool hit = blockedX || blockedY || blockedZ;
            float length = move.LengthSquared();
            // The fraction is the move made, projected onto the move asked. A move of (1, 0, 0)
            // with (0.4, 0, 0) done gives 0.4. With nothing hit it is 1.
            float asked = hit && length > 0f
                ? Math.Clamp(Vector3.Dot(done, move) / length, 0f, 1f)
                : 1f;
            return (asked, done, 0f, hit);
        }

        var start = body.Position;
        float head = body.Heading;
        var (fraction, cars) = Advance(body, move, turn, pivot, world, partAt, obstacles, riders, settle);
        bool blocked = fraction < 1f;
        // After a stop, the untaken X and Z parts are tried one at a time with no turn, and the
        // riders are carried on from each. The untaken Y part is dropped.
        if (blocked)
        {
            var untaken = move * (1f - fraction);
            foreach (var alone in new[] { new Vector3(untaken.X, 0f, 0f), new Vector3(0f, 0f, untaken.Z) })
            {
                if (alone == Vector3.Zero) continue;
                (_, cars) = Advance(body, alone, 0f, body.Position, world, partAt, obstacles, cars, settle);
            }
        }
        // The fraction reports only the first sweep; what was moved includes the sideways tries
        // too.
        return (fraction, body.Position - start, MovingBody.Wrap(body.Heading - head), blocked);
    }

    /// <summary>
    /// Whether the body rests on something: any of its boxes would be stopped within a
    /// touch below it by world blocks, parts, the world's pieces or
    /// <paramref name="obstacles"/>.
    /// </summary>
    public static bool RestsOn(MovingBody body, IBlockReader world, Func<BlockPos, bool> partAt,
        IReadOnlyList<(Vector3 Min, Vector3 Max)> obstacles,
        ItemRegistry? items = null)
    {
        var ground = PieceWalls(world, body, 0f, items);
        if (ground is { Count: > 0 })
            obstacles = [.. obstacles, .. ground.Select(w => w.Bounds)];
        // Resting is probed by a downward move of one touch, 0.001 m.
        const float gap = -Touching;
        var turnedObstacles = obstacles.Select(TurnedBox.Of).ToList();
        return body.TurnedBoxes.Any(box => box.Square
            ? Limit(box.Bounds, 1, gap, world, partAt, obstacles) > gap + 1e-5f
            : !Fits(new TurnedBox(box.Centre + new Vector3(0f, gap, 0f), box.Half, box.Heading),
                world, partAt, turnedObstacles, [], []));
    }

    /// <summary>
    /// Whether a player stands on the body: their feet near the top of one of its piece
    /// boxes, and a footing square about them overlapping that box.
    /// </summary>
    public static bool Riding(PlayerBody player, MovingBody body)
    {
        float height = player.Position.Y;
        const float reach = 0.225f;
        foreach (var box in body.TurnedPieceBoxes)
        {
            var (min, max) = box.Bounds;
            // The feet must be between 1 cm below the box top and 5 cm above it.
            if (height < max.Y - RiderSinkM || height > max.Y + 0.05) continue;
            // The footing square is 0.45 m wide and spans the box's full height, so the overlap
            // test is in plan only.
            var footing = TurnedBox.Of((new Vector3(player.Position.X - reach, min.Y, player.Position.Z - reach), new Vector3(player.Position.X + reach, max.Y, player.Position.Z + reach)));
            if (box.Overlaps(footing, 0f)) return true;
        }
        return false;
    }

    /// <summary>
    /// The blocks of <paramref name="lower"/> whose boxes <paramref name="upper"/> stands on.
    /// A body never stands on itself.
    /// </summary>
    public static IReadOnlyList<BlockPos> OnTopOf(
        MovingBody upper, MovingBody lower, BlockRegistry blocks, float rise = 0f)
    {
        if (ReferenceEquals(upper, lower)) return [];
        var boxes = lower.Pieces.SelectMany(p =>
            lower.TurnedBoxesOf(p).Select(b => (p.Offset, b))).ToList();
        var results = new List<BlockPos>();
        // Item1 is the piece's Offset. A piece with several boxes under the feet is listed once.
        results.AddRange(OnTopOf(upper, boxes.Select(b => b.b).ToList(), blocks, rise).Select(i => boxes[i].Item1).Distinct());
        return results;
    }

    /// <summary>
    /// The indices into <paramref name="tops"/> a body's feet rest on: the feet's bottom
    /// between a little below a top's face and a touch (plus <paramref name="rise"/>) above
    /// it, and overlapping the top in plan. Nothing where the body lies outside the tops'
    /// overall extent.
    /// </summary>
    public static IReadOnlyList<int> OnTopOf(
        MovingBody upper, IReadOnlyList<TurnedBox> tops, BlockRegistry blocks, float rise = 0f)
    {
        // The tops' overall extent.
        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        foreach (var top in tops)
        {
            low = Vector3.Min(low, top.Bounds.Min);
            high = Vector3.Max(high, top.Bounds.Max);
        }

        float above = Touching + MathF.Max(0f, rise);
        var (min, max) = upper.Bounds;
        // With no tops, low and high stay at their starting extremes; the count check returns
        // before they are used.
        if (tops.Count == 0 || min.Y < low.Y || min.Y > high.Y + above
            || !Level(upper.Bounds, (low, high))) return [];

        var goal = CartMotion.FeetOf(upper, blocks).Select(f => f.Box).ToList();
        var indices = new List<int>();
        for (int i = 0; i < tops.Count; i++)
        {
            var box = tops[i];
            float face = box.Bounds.Max.Y;
            // A foot qualifies when its bottom lies from 1 cm below a top's face to a touch plus
            // the rise above it.
            if (goal.Any(f => f.Bounds.Min.Y >= face - RiderSinkM && f.Bounds.Min.Y <= face + above
                && f.Overlaps(new TurnedBox(
                    new Vector3(box.Centre.X, f.Centre.Y, box.Centre.Z),
                    new Vector3(box.Half.X, f.Half.Y + 1f, box.Half.Z),
                    box.Heading), Epsilon)))
                indices.Add(i);
        }
        return indices;
    }

    /// <summary>
    /// Carry a body along with what carries it, from one origin and heading to another:
    /// swept by the change in place and heading about the old origin. Returns what it
    /// moved, how far it turned and whether it was stopped on the way.
    /// </summary>
    public static (Vector3 Pivot, float Turn, bool Stopped) CarryBody(
        MovingBody body, Vector3 fromOrigin, float fromHeading, Vector3 toOrigin, float toHeading,
        IBlockReader world, Func<BlockPos, bool> partAt,
        IReadOnlyList<TurnedBox> obstacles, IReadOnlyList<TurnedBox> riders)
    {
        // What the body moved comes back in the field named Pivot.
        var (_, pivot, turn, stopped) = Sweep(
            body, toOrigin - fromOrigin, MovingBody.Wrap(toHeading - fromHeading), fromOrigin,
            world, partAt, obstacles, riders);
        return (pivot, turn, stopped);
    }

    /// <summary>
    /// Carry the player with a body that moved by <paramref name="delta"/>, against the
    /// world and the bodies' piece boxes.
    /// </summary>
    public static void Carry(PlayerBody player, Vector3 delta, IBlockReader world,
        IReadOnlyList<MovingBody> bodies) =>
        PlayerMotion.Shift(player, delta, world, [.. bodies.SelectMany(b => b.TurnedPieceBoxes)]);

    /// <summary>
    /// Carry a player standing on a body that moved and turned: they keep their place
    /// relative to the body's origin and heading.
    /// </summary>
    public static void Carry(
        PlayerBody rider, Vector3 fromOrigin, float fromHeading, Vector3 toOrigin, float toHeading,
        IBlockReader world, IReadOnlyList<MovingBody> others)
    {
        // The rider is taken into the body's old frame, then put back out at the new origin and
        // heading.
        var at = TurnedBox.Turn(rider.Position - fromOrigin, -fromHeading);
        var goes = toOrigin + TurnedBox.Turn(at, toHeading);
        PlayerMotion.Shift(rider, goes - rider.Position, world,
            [.. others.SelectMany(b => b.TurnedPieceBoxes)]);
    }

    /// <summary>
    /// Lift a player overlapping a body onto the top of the boxes they overlap, where that
    /// is no more than a step up and the place is free. Returns the bodies they could not
    /// be lifted onto.
    /// </summary>
    public static IReadOnlyList<MovingBody> Unstick(PlayerBody player, IBlockReader world,
        IReadOnlyList<MovingBody> bodies)
    {
        var ignored = new List<MovingBody>(bodies.Count);

        float height = player.CurrentHeight;
        foreach (var beside in bodies)
        {
            var met = beside.TurnedPieceBoxes.Where(b => PlayerMotion.Overlaps(b, player.Position, height)).ToList();
            if (met.Count == 0) continue;

            var highest = met.Max(b => b.Bounds.Max.Y);
            var position = player.Position with { Y = highest + Epsilon };
            // Bodies already given up on are left out; the body just stood on stays in, since the
            // player now sits Epsilon above its top.
            var others = bodies.Where(b => !ignored.Contains(b)).SelectMany(b => b.TurnedPieceBoxes).ToList();
            // The lift is at most 0.35 m.
            if (highest - player.Position.Y <= 0.35
                && !PlayerMotion.Collides(world, position, height, others))
            {
                player.Position = position;
                // Downward speed is cleared; upward speed is kept.
                player.Velocity = player.Velocity with { Y = MathF.Max(0, player.Velocity.Y) };
                player.OnGround = true;
                continue;
            }

            ignored.Add(beside);
        }
        return ignored;
    }

    /// <summary>
    /// Push a player out of a moving body: aside, across the body's motion, first; else out
    /// of its boxes the shortest way, a few times over. Undone where they are still inside
    /// it or lose the ground they stood on.
    /// </summary>
    public static bool Shove(PlayerBody person, MovingBody body, IBlockReader world,
        IReadOnlyList<TurnedBox> others)
    {
        float height = person.CurrentHeight;
        // Footing is judged before any push, so a push that loses ground can be undone.
        bool footed = Footed(person.Position, world);
        if (Aside(person, body, world, others, footed)) return true;

        var found = person.Position;
        // There are at most 4 pushes, each out of the first box still overlapped.
        for (int shove = 0; shove < Shoves; shove++)
        {
            var met = body.TurnedPieceBoxes
                .Where(b => PlayerMotion.Overlaps(b, person.Position, height)).Take(1).ToList();
            if (met.Count == 0) break;
            PlayerMotion.Shift(person, OutOf(met[0], person.Position), world, others);
        }

        // Any overlap left, or lost footing, restores the original place and reports failure.
        if (body.TurnedPieceBoxes.Any(b => PlayerMotion.Overlaps(b, person.Position, height))
            || (footed && !Footed(person.Position, world)))
        {
            person.Position = found;
            return false;
        }
        return true;
    }

    /// <summary>
    /// The boxes this player is asked about now: the piece boxes of every body bar those
    /// they could not be lifted onto.
    /// </summary>
    internal static IReadOnlyList<TurnedBox> BoxesFor(PlayerBody player, IBlockReader world,
        IReadOnlyList<MovingBody> bodies)
    {
        var ignored = Unstick(player, world, bodies);
        var ground = bodies.Where(b => !ignored.Contains(b))
            .SelectMany(b => b.TurnedPieceBoxes).ToList();
        return ground;
    }

    /// <summary>
    /// Push a player a moving body has run into aside, across the body's motion, whichever
    /// way is shorter. True where the player is clear of the body; a player not in the body
    /// at all is clear already.
    /// </summary>
    private static bool Aside(PlayerBody person, MovingBody body, IBlockReader world,
        IReadOnlyList<TurnedBox> others, bool footed)
    {
        float height = person.CurrentHeight;
        var met = body.TurnedPieceBoxes
            .Where(b => PlayerMotion.Overlaps(b, person.Position, height)).ToList();
        var velocity = body.VelocityAt(person.Position) with { Y = 0 };
        // A player in no box is clear. One in a box that is not moving sideways where they stand
        // cannot be pushed aside.
        if (met.Count == 0 || velocity.LengthSquared() <= 1e-8f) return met.Count == 0;

        // This is the sideways direction in plan, square to the motion. A velocity of (1, 0, 0)
        // gives (0, 0, 1).
        var across = Vector3.Normalize(new Vector3(-velocity.Z, 0, velocity.X));

        var centre = met.Aggregate(Vector3.Zero, (sum, box) => sum + box.Centre) / met.Count;
        float head = OutAlong(body, person.Position, height, across);
        float tail = OutAlong(body, person.Position, height, -across);

        // The shorter way out; on a tie, the side of the met boxes' centre the player is on.
        var behind = Vector3.Dot(person.Position - centre, across) >= 0f;
        var (distance, way) = head < tail || (head == tail && behind)
            ? (head, across)
            : (tail, -across);

        // Infinite means no way out was found within the hops.
        if (!float.IsFinite(distance)) return false;

        // Kept only where it put them clear of the body and, if they had ground under
        // them before, on ground still.
        var found = person.Position;
        PlayerMotion.Shift(person, way * distance, world, others);
        if (!body.TurnedPieceBoxes.Any(b => PlayerMotion.Overlaps(b, person.Position, height))
            && (!footed || Footed(person.Position, world))) return true;

        person.Position = found;
        return false;
    }

    /// <summary>Whether a standing place has ground under it: the top of the world below
    /// the feet, within a step down of them, under any cell of the player's footprint.</summary>
    private static bool Footed(Vector3 feet, IBlockReader world)
    {
        // The footprint is 0.45 m square. Ground counts when its top is no more than 0.5 m below
        // the feet.
        const float half = 0.225f;
        var (x0, x1) = Cells(feet.X - half, feet.X + half);
        var (z0, z1) = Cells(feet.Z - half, feet.Z + half);
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
                if (Ground.TopOf(x, z, feet.Y + Epsilon, world) is { } top
                    && top.Item1 >= feet.Y - 0.5f - Epsilon)
                    return true;
        return false;
    }

    /// <summary>How far a player in the body may move along <paramref name="way"/> before
    /// they are clear of its boxes: zero where they are clear already, and infinite where
    /// a few hops through the boxes met still leave them inside.</summary>
    private static float OutAlong(MovingBody body, Vector3 position, float height, Vector3 way)
    {
        var far = 0f;
        for (int hop = 0; hop < 4; hop++)
        {
            var at = position + way * far;
            var sides = body.TurnedPieceBoxes.Where(b => PlayerMotion.Overlaps(b, at, height)).Take(1).ToList();
            if (sides.Count == 0) return far;
            // Each hop goes 0.0002 m past the box face, so the next test starts outside it.
            far += Through(sides[0], at, way) + 0.0002f;
        }
        return body.TurnedPieceBoxes.Any(b => PlayerMotion.Overlaps(b, position + way * far, height))
            ? float.PositiveInfinity
            : far;
    }

    /// <summary>How far along <paramref name="way"/> a player must go to be clear of the
    /// box, their radius included.</summary>
    private static float Through(TurnedBox box, Vector3 position, Vector3 way)
    {
        var ridge = TurnedBox.Turn(Vector3.UnitX, box.Heading);
        var any = new Vector2(ridge.X, ridge.Z);
        var cross = new Vector2(-ridge.Z, ridge.X);
        var move = new Vector2(way.X, way.Z);
        // This is the half-width of the player's 0.225 m square along the way: 0.225 straight
        // along an axis, and about 0.318 on the diagonal.
        float carried = 0.225f * (MathF.Abs(move.X) + MathF.Abs(move.Y));
        float reach = box.Half.X * MathF.Abs(Vector2.Dot(move, any))
            + box.Half.Z * MathF.Abs(Vector2.Dot(move, cross));
        // A player already beyond the far face gets 0.
        return MathF.Max(0f, reach + carried
            - Vector2.Dot(new Vector2(position.X - box.Centre.X, position.Z - box.Centre.Z), move));
    }

    /// <summary>The shortest push taking a player out of the box, across the world's axes
    /// and the box's own faces, their radius included and a little over.</summary>
    private static Vector3 OutOf(TurnedBox box, Vector3 position)
    {
        float carried = 0.225f;
        var ridge = TurnedBox.Turn(Vector3.UnitX, box.Heading);
        var faces = new[]
        {
            new Vector2(1, 0), new Vector2(0, 1),
            new Vector2(ridge.X, ridge.Z), new Vector2(-ridge.Z, ridge.X),
        };
        var any = new Vector2(ridge.X, ridge.Z);
        var across = new Vector2(-ridge.Z, ridge.X);

        float best = float.MaxValue;
        var direction = Vector3.Zero;
        foreach (var face in faces)
        {
            float asked = position.X * face.X + position.Z * face.Y;
            float centre = box.Centre.X * face.X + box.Centre.Z * face.Y;
            float wanted = carried * (MathF.Abs(face.X) + MathF.Abs(face.Y));
            float reach = box.Half.X * MathF.Abs(Vector2.Dot(face, any))
                + box.Half.Z * MathF.Abs(Vector2.Dot(face, across));
            // The overlap depth along this face direction. The smallest depth wins, pushed to the
            // player's side of the box centre, plus 0.0002 m.
            float need = reach + wanted - MathF.Abs(asked - centre);
            if (need >= best) continue;
            int side = asked >= centre ? 1 : -1;
            direction = new Vector3(face.X, 0, face.Y) * side
                * (need + 0.0002f);
            best = need;
        }
        return direction;
    }

    /// <summary>
    /// How far of <paramref name="move"/> and <paramref name="turn"/> about
    /// <paramref name="pivot"/> the body makes, stepping along and halving a blocked step
    /// to find how much of it fits, and the riders carried with it that far.
    /// </summary>
    private static (float, IReadOnlyList<TurnedBox>) Advance(
        MovingBody body, Vector3 move, float turn, Vector3 pivot,
        IBlockReader world, Func<BlockPos, bool> partAt,
        IReadOnlyList<TurnedBox> obstacles, IReadOnlyList<TurnedBox> riders,
        Func<MovingBody, float?>? settle = null)
    {
        var turned = body.TurnedBoxes.ToList();
        // The farthest footprint corner from the pivot, which the turn moves the most.
        var reach = 0f;
        foreach (var box in turned)
            foreach (var corner in box.Footprint)
                reach = MathF.Max(reach, Vector2.Distance(corner, new Vector2(pivot.X, pivot.Z)));
        // This bounds how far any footprint point travels over the move. A move of 1 with the
        // farthest corner 2 from the pivot and a turn of 0.5 gives radius 2, so 20 steps of 0.1.
        float radius = move.Length() + reach * MathF.Abs(turn);

        // The step count never exceeds 100,000, however large the move or turn.
        int substeps = Math.Clamp(
            (int)MathF.Ceiling(radius / 0.1f), 1, 100_000);
        var stepMove = move / substeps;
        float stepTurn = turn / substeps;

        // Cells and obstacles the body already overlaps where it starts are not
        // counted against it.
        var already = new HashSet<BlockPos>();
        var alreadyIn = new HashSet<int>();
        foreach (var box in turned)
        {
            foreach (var cell in CellsOf(box))
                if ((world.Blocks.IsSolid(world.GetBlock(cell)) || partAt(cell))
                    && box.OverlapsCell(cell, Epsilon))
                    already.Add(cell);
            for (int i = 0; i < obstacles.Count; i++)
                if (box.Overlaps(obstacles[i], Epsilon)) alreadyIn.Add(i);
        }

        var carried = riders.ToList();

        var pivotNow = pivot;
        float done = 0f;
        for (int step = 0; step < substeps; step++)
        {
            var (fromPlace, fromHeading) = (body.Position, body.Heading);

            // Poses the body at a part of this step, settles it where asked, and keeps it
            // there only where it, and whatever it lifts, fits.
            bool Ask(float part)
            {
                // Each probe poses the body from this step's start, not from the last probe, so
                // failed probes never accumulate.
                Pose(body, fromPlace, fromHeading, pivotNow,
                    stepMove * part, stepTurn * part);

                if (settle?.Invoke(body) is { } landing && float.IsFinite(landing))
                    body.Position = body.Position with { Y = landing };
                // Riders are checked only when this step lifts the body. They are checked against
                // world blocks alone, with no parts and no obstacles.
                var carriedNow = body.Position.Y - fromPlace.Y > 0f
                    ? carried.Select(r => Carried(r, fromPlace, fromHeading,
                        body.Position, body.Heading)).ToList()
                    : [];
                bool fits = Fits(body, world, partAt, obstacles, already, alreadyIn)
                    && carriedNow.All(r => Fits(r, world, _ => false, [], [], []));
                // A probe that does not fit leaves the body exactly as it was at the step's start.
                if (!fits) (body.Position, body.Heading) = (fromPlace, fromHeading);
                return fits;
            }

            // A blocked step is bisected 7 times, finding the share that fits to 1/128 of a step.
            // A 0.1 m step resolves to about 0.0008 m.
            float share = 1f;
            if (!Ask(1f))
            {
                float fail = 1f, ok = 0f;
                for (int halving = 0; halving < Halvings; halving++)
                {
                    float half = (ok + fail) / 2f;
                    if (Ask(half)) ok = half;
                    else fail = half;
                }
                share = ok;
                // The last probe may have failed and put the body back at the step's start, so the
                // best share found is posed again. With share 0 the body stays where the step
                // began.
                if (share > 0f) Ask(share);
            }

            // Whatever rides the body keeps its own place on it.
            for (int i = 0; i < carried.Count; i++)
                carried[i] = Carried(carried[i], fromPlace, fromHeading,
                    body.Position, body.Heading);
            // The pivot travels with the body's share of the move, so a turn keeps happening about
            // the same point of the body.
            pivotNow += stepMove * share;
            // Done is the fraction of the whole move. With 4 substeps and a share of 0.5 on the
            // third, done = 2/4 + 0.5/4 = 0.625.
            done += share / substeps;

            if (share < 1f) // the body has met something: the rest of the move stops too
                return (done, carried);
        }

        return (1f, carried);
    }

    /// <summary>A body at its launched place and heading, turned about
    /// <paramref name="pivot"/> and then moved.</summary>
    private static void Pose(MovingBody body, Vector3 fromPlace, float fromHeading,
        Vector3 pivot, Vector3 move, float turn)
    {
        // With no turn, the pivot plays no part.
        var place = turn == 0f ? fromPlace
            : pivot + TurnedBox.Turn(fromPlace - pivot, turn);
        (body.Position, body.Heading) = (place + move, fromHeading + turn);
    }

    /// <summary>A box riding the body, carried from where a body was to where it now is.</summary>
    private static TurnedBox Carried(TurnedBox rider, Vector3 fromOrigin, float fromHeading,
        Vector3 toOrigin, float toHeading)
    {
        var origin = toOrigin + TurnedBox.Turn(
            TurnedBox.Turn(rider.Centre - fromOrigin, -fromHeading), toHeading);
        // Only the centre is carried; the box is rebuilt around it from its half-size with
        // TurnedBox.Of.
        return TurnedBox.Of((origin - rider.Half, origin + rider.Half));
    }

    /// <summary>Whether nothing, whether a block of the world, a part or an obstacle, is in
    /// the way of any of a body's turned boxes where it now is, bar what it started
    /// inside of.</summary>
    private static bool Fits(MovingBody body, IBlockReader world,
        Func<BlockPos, bool> partAt, IReadOnlyList<TurnedBox> obstacles,
        HashSet<BlockPos> already, HashSet<int> alreadyIn) =>
        body.TurnedBoxes.All(box => Fits(box, world, partAt, obstacles, already, alreadyIn));

    /// <summary>Whether nothing is in the way of a box where it would sit now: the cells it
    /// starts inside of and the obstacles it starts overlapping are not taken in the
    /// way.</summary>
    private static bool Fits(TurnedBox box, IBlockReader world,
        Func<BlockPos, bool> partAt, IReadOnlyList<TurnedBox> obstacles,
        IReadOnlyCollection<BlockPos> already, IReadOnlyCollection<int> alreadyIn)
    {
        foreach (var cell in CellsOf(box))
            if (!already.Contains(cell)
                && (world.Blocks.IsSolid(world.GetBlock(cell)) || partAt(cell))
                && box.OverlapsCell(cell, Epsilon))
                return false;

        for (int i = 0; i < obstacles.Count; i++)
            if (!alreadyIn.Contains(i) && box.Overlaps(obstacles[i], Epsilon))
                return false;

        return true;
    }

    /// <summary>The integer cells a turned block covers, from its own faces.</summary>
    private static IEnumerable<BlockPos> CellsOf(TurnedBox box)
    {
        var (min, max) = box.Bounds;
        var (x0, x1) = Cells(min.X, max.X);
        var (y0, y1) = Cells(min.Y, max.Y);
        var (z0, z1) = Cells(min.Z, max.Z);
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    yield return new BlockPos(x, y, z);
    }

    private static readonly float Size = 0.5f;

    /// <summary>
    /// How far along <paramref name="axis"/> a box (min, max) may move by <paramref name="amount"/>
    /// before it reaches something. If it is already touching one, that way is closed (0);
    /// going away, touching is free.
    /// </summary>
    private static float Limit((Vector3 Min, Vector3 Max) box, int axis, float amount,
        IBlockReader world, Func<BlockPos, bool> partAt,
        IReadOnlyList<(Vector3 Min, Vector3 Max)> obstacles)
    {
        int a, b;
        switch (axis)
        {
            // a and b are the two axes across the move.
            case 0: a = 1; b = 2; break;
            case 1: a = 0; b = 2; break;
            default: a = 0; b = 1; break;
        }

        var (aLow, aHigh) = Cells(Get(box.Min, a), Get(box.Max, a));
        var (bLow, bHigh) = Cells(Get(box.Min, b), Get(box.Max, b));

        float allowed = amount;

        if (amount > 0)
        {
            // The body's near face, and the far face of the void it'd travel through.
            float face = Get(box.Max, axis);
            // Cell indices along the axis are 0.5 m each (Size). Scanning starts at the first cell
            // whose near face is no more than a touch behind the body's face, so a block already
            // touching is found. With face 1.0 and amount 0.3, first = ceil(0.999 / 0.5) = 2 and
            // last = floor(1.3001 / 0.5) = 2; a solid cell 2 starts at 1.0 and allows max(0, 1.0 -
            // 1.0 - 0.0001) = 0.
            int first = (int)MathF.Ceiling((face - Touching) / Size);
            int last = (int)MathF.Floor((face + amount + Epsilon) / Size);
            for (int along = first; along <= last; along++)
            {
                if (!BlocksAt(along)) continue;
                // Cells are scanned nearest first, so the first blocking cell sets the limit and
                // the loop can stop. The body halts Epsilon short of the cell face.
                allowed = MathF.Min(allowed, MathF.Max(0, along * Size - face - Epsilon));
                break;
            }
        }
        else if (amount < 0)
        {
            float face = Get(box.Min, axis);
            // Going down the axis, the cell just below the face comes first. With face 1.0 and
            // amount -0.3, first = floor(1.001 / 0.5) - 1 = 1 and last = floor(0.6999 / 0.5) = 1;
            // cell 1's top is 1.0, so the allowed move clamps to 0.
            int first = (int)MathF.Floor((face + Touching) / Size) - 1;
            int last = (int)MathF.Floor((face + amount - Epsilon) / Size);
            for (int along = first; along >= last; along--)
            {
                if (!BlocksAt(along)) continue;
                allowed = MathF.Max(allowed, MathF.Min(0, (along + 1) * Size - face + Epsilon));
                break;
            }
        }

        // Other bodies, where they overlap this box across the other two axes.
        foreach (var other in obstacles)
        {
            // An obstacle counts only where it overlaps the box by more than Epsilon across both
            // other axes, so boxes whose sides merely meet slide past each other.
            if (Get(other.Min, a) >= Get(box.Max, a) - Epsilon
                || Get(other.Max, a) <= Get(box.Min, a) + Epsilon
                || Get(other.Min, b) >= Get(box.Max, b) - Epsilon
                || Get(other.Max, b) <= Get(box.Min, b) + Epsilon) continue;
            if (amount > 0)
            {
                float face = Get(box.Max, axis), far = Get(other.Min, axis);
                // Obstacles from a touch behind the face up to the end of the move are in the way.
                // One already touching the face gives a limit of 0.
                if (far >= face - Touching && far < face + amount + Epsilon)
                    allowed = MathF.Min(allowed, MathF.Max(0, far - face - Epsilon));
            }
            else
            {
                float face = Get(box.Min, axis), far = Get(other.Max, axis);
                if (far <= face + Touching && far > face + amount - Epsilon)
                    allowed = MathF.Max(allowed, MathF.Min(0, far - face + Epsilon));
            }
        }
        return allowed;

        bool BlocksAt(int along)
        {
            for (int p = aLow; p <= aHigh; p++)
            for (int q = bLow; q <= bHigh; q++)
            {
                var cell = Cell(axis, along, p, q);
                if (world.Blocks.IsSolid(world.GetBlock(cell)) || partAt(cell))
                    return true;
            }

            return false;
        }
    }

    /// <summary>Whether the two boxes overlap in plan, never counting faces that only
    /// meet.</summary>
    private static bool Level((Vector3 Min, Vector3 Max) a, (Vector3 Min, Vector3 Max) b) =>
        a.Min.X < b.Max.X && b.Min.X < a.Max.X
        && a.Min.Z < b.Max.Z && b.Min.Z < a.Max.Z;

    /// <summary>How a world-space range maps to inclusive block indices along one coordinate.
    /// When it lines up with cell faces it is exactly the cells inside and no others.
    /// </summary>
    private static (int Low, int High) Cells(float low, float high) =>
        ((int)MathF.Floor((low + Epsilon) / Size),
         (int)MathF.Floor((high - Epsilon) / Size));

    /// <summary>A world cell from its index along <paramref name="axis"/> and its
    /// other two.</summary>
    private static BlockPos Cell(int axis, int along, int i, int j) => axis switch
    {
        0 => new(along, i, j),
        1 => new(i, along, j),
        _ => new(i, j, along),
    };

    private static float Get(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };

    private static Vector3 Along(int axis, float amount) => axis switch
    {
        0 => new Vector3(amount, 0, 0),
        1 => new Vector3(0, amount, 0),
        _ => new Vector3(0, 0, amount),
    };
}
