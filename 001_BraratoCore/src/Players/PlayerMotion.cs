using System.Numerics;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Players;

// Player movement: walking, running, crouching, jumping, climbing, swimming.
//
// Pieces are data, so colliding with them is a query: is this spot inside a
// piece of that kind. Client and server run the same function and must agree
// to the millimetre, or the player will be corrected every few steps.
public static class PlayerMotion
{
    /// <summary>
    /// Only Body results try a step-up. A Barrow result always stops the axis.
    /// </summary>
    private enum Blocked
    {
        No,
        // The player walked into something.
        Body,
        // Something was in the way, and it was the barrow's doing.
        Barrow,
    }
    public const float WalkSpeed    = 5.0f / 1.8f;
    public const float RunSpeed     = 10f / 1.8f;    // 5.556
    public const float CrouchSpeed  = 2.5f / 1.8f;
    public const float Gravity      = 9.81f;
    public const float JumpHeight   = 0.6f;
    /// <summary>
    /// sqrt(2 × 9.81 × 0.6) ≈ 3.43, the launch speed that peaks at JumpHeight.
    /// </summary>
    public static readonly float JumpSpeed = MathF.Sqrt(2f * Gravity * JumpHeight);
    public const float StepHeight   = 0.5f;
    private const float MantleFallSpeed = 2f;
    private const float TerminalSpeed   = 55f;
    private const float SwimUpSpeed     = 1.6f;
    private const float SinkSpeed       = 0.8f;
    private const float WaterSpeedFactor = 0.5f;

    private const float MaxMovePerSubstep = 0.2f;

    // Movement is done in substeps no larger than this, axis by axis. One big
    // step at the start of a fall, when the velocity is large, can jump from
    // above the floor to below it and out the other side; several small ones
    // cannot.

    // A point is never exactly on a block line. Without this, walking along
    // a face means standing exactly on it, and the collision check cannot
    // tell which block the player is over.
    private const float Epsilon = 0.0001f;

    public static void Step(PlayerBody body, PlayerInput input, float deltaSeconds, IBlockReader world,
        IReadOnlyList<Mechanisms.MovingBody>? bodies = null, Items.ItemRegistry? items = null)
    {
        IReadOnlyList<Mechanisms.TurnedBox>? structures = bodies is { Count: > 0 } ? Mechanisms.BodyMotion.BoxesFor(body, world, bodies) : null;

        var near = PiecesNear(body, deltaSeconds, world, items);
        if (near is not null)
            structures = structures is null ? near.Boxes : [.. structures, .. near.Boxes];

        bool wasGround  = body.OnGround;
        // Whether the floor under the player is a placed piece rather than
        // a block.
        bool onPieces   = near is not null && wasGround && StandsOn(near, body.Position);

        // In water the player floats, so the eyes are lower than the spine;
        // judging by the eyes, stepping in and out would flicker.
        body.InWater = world.Blocks.IsLiquid(world.GetBlock(
            BlockPos.FromMeters(body.Position.X, body.Position.Y + body.CurrentHeight / 2f, body.Position.Z)));

        // Crouch: hold it and stay, let go and only stand up if the space
        // above is clear. Letting go under a low ceiling must not lift the
        // head through it.
        if (input.Crouch)
        {
            body.Crouching = true;
        }
        else if (body.Crouching && !CollidesAt(world, body.Position, 1.8f, boxes: structures))
        {
            body.Crouching = false;
        }

        Vector3 velocity = body.Velocity;

        // Rungs are where climbing happens. They are considered only when
        // there is something to climb on: holding still or backing away on
        // the ground is not climbing.
        float? climbTop = near is not null && near.Rungs.Count > 0 && !body.InWater && !body.Jumping
                          && !(body.OnGround && input.Forward <= 0)
            ? OnRungs(body, input.Yaw, near.Rungs)
            : null;
        body.Climbing = climbTop.HasValue;

        // Forward is the way the player is looking. Climbing, only pressing
        // forward counts.
        Vector3 forward = new(-MathF.Sin(input.Yaw), 0, -MathF.Cos(input.Yaw));
        // Strafe is to the right of the way they are looking, which in this
        // game's coordinates is (cos, 0, -sin).
        Vector3 strafeDir = new(MathF.Cos(input.Yaw), 0, -MathF.Sin(input.Yaw));
        Vector3 wish = forward * (body.Climbing ? MathF.Max(0f, input.Forward) : input.Forward)
                     + strafeDir * input.Strafe;
        // Only input longer than 1 is shortened. A diagonal is no faster than straight, while a
        // partial stick push keeps its size.
        if (wish.LengthSquared() > 1f) wish = Vector3.Normalize(wish);

        bool running = input.Run && CanRun(body.LoadKg) && body.NeedsAllowRun && !body.Crouching;
        float speed = (body.Crouching ? CrouchSpeed : running ? RunSpeed : WalkSpeed)
                    * (body.InWater ? WaterSpeedFactor : 1f)
                    * CarrySpeedFactor(body.LoadKg);

        velocity.X = wish.X * speed;
        velocity.Z = wish.Z * speed;

        if (body.Climbing)
        {
            // Jumping lets go of the rungs.
            if (input.Jump)
            {
                velocity.Y = JumpSpeed;
                body.Jumping = true;
                body.Climbing = false;
            }
            else
            {
                // Crouching or backing slides down. Forward lifts until the
                // top rung is reached. Nothing at all and they hold steady.
                velocity.Y = body.Crouching || input.Forward < 0
                    ? -1.4f
                    : input.Forward > 0 && body.Position.Y < climbTop ? 1.4f : 0f;
            }
        }
        else if (body.InWater)
        {
            float upDown = input.Jump ? SwimUpSpeed : -SinkSpeed;
            // Vertical swim speed eases toward its target at 6 per second instead of jumping to
            // it.
            velocity.Y = MoveToward(velocity.Y, upDown, 6f * deltaSeconds);
            body.Jumping = false;
        }
        else
        {
            // OnGround here is still last frame's result, because it is only recomputed during the
            // move below.
            if (input.Jump && body.OnGround && !body.Crouching)
            {
                velocity.Y = JumpSpeed;
                body.Jumping = true;
            }
            // Gravity is applied after the jump impulse, so a jump already loses g × dt on its
            // first frame.
            velocity.Y = MathF.Max(velocity.Y - Gravity * deltaSeconds, -TerminalSpeed);
        }

        Vector3 move = velocity * deltaSeconds;

        // Split into small enough substeps that nothing can be skipped over.
        float largest = MathF.Max(MathF.Abs(move.X), MathF.Max(MathF.Abs(move.Y), MathF.Abs(move.Z)));
        // Example: falling at the 55 m/s cap for 1/60 s moves 0.917 m, giving ceil(4.58) = 5
        // substeps of about 0.183 m.
        int substeps = Math.Max(1, (int)MathF.Ceiling(largest / MaxMovePerSubstep));
        Vector3 piece = move / substeps;

        // A player hauling a barrow that is not already in the way is
        // stopped wherever the barrow would be.
        float? barrow = body.HaulingKg > 0 && !Blueprints.Hauling.InTheWay(world, body.Position, input.Yaw) ? input.Yaw : null;

        // Stepping up is tried on the ground, in water, early in a jump, or
        // at the top of a ladder.
        bool canStepUp = body.OnGround || body.InWater
                         || (body.Jumping && velocity.Y > -2f)
                         || (climbTop is { } top && body.Position.Y >= top - 0.0002f);
        // OnGround is cleared here and set again only by a downward hit or the probe below.
        // Walking off an edge therefore starts a fall on this frame.
        body.OnGround = false;
        IReadOnlyList<(Vector3 Low, Vector3 High)>? plain = near?.Plain;

        for (int step = 0; step < substeps; step++)
        {
            Vector3 before = body.Position;

            // Each substep moves X, then Z, then Y. Shift uses the same order. Changing it changes
            // where a player ends up, and client and server must agree.
            var blockedX = MoveAxis(body, world, 0, piece.X, barrow, structures);
            if (blockedX is not Blocked.No
                && !(blockedX is Blocked.Body && canStepUp
                     && TryStepUp(body, world, 0, piece.X, barrow, structures, near?.Plain, from: before)))
            {
                velocity.X = 0;
            }
            // Step-up on Z is measured from the position after the X move, not from the start of
            // the substep.
            before = body.Position;
            var blockedZ = MoveAxis(body, world, 2, piece.Z, barrow, structures);
            if (blockedZ is not Blocked.No
                && !(blockedZ is Blocked.Body && canStepUp
                     && TryStepUp(body, world, 2, piece.Z, barrow, structures, near?.Plain, from: before)))
            {
                velocity.Z = 0;
            }
            // The vertical move passes no barrow, so the barrow never stops rising or falling.
            var blockedY = MoveAxis(body, world, 1, piece.Y, boxes: structures);
            if (blockedY is not Blocked.No)
            {
                // Only a downward hit lands the player. A ceiling hit just kills the upward speed.
                if (piece.Y < 0) { body.OnGround = true; body.Jumping = false; }
                velocity.Y = 0;
                // Zeroing the vertical share stops the remaining substeps from pressing into the
                // same surface.
                piece.Y = 0;   // no point pushing further into it
            }
        }

        // A player who was on a placed piece and is no longer on the ground
        // probes a little way down: if the piece floor is just below, they
        // stay on it rather than starting a fall.
        if (near is not null && wasGround && !body.OnGround && !body.Jumping && !body.InWater
            && !body.Climbing && velocity.Y <= 0)
        {
            Vector3 at = body.Position;
            // This probe may move the body down even when it reports a hit, because it stops
            // flush. That is why the position is restored when the hit does not count as a floor.
            var found = MoveAxis(body, world, 1, -0.15f, boxes: structures);
            // onPieces was taken before the move, so a player who started the frame on a piece
            // keeps their footing on whatever the probe hits.
            if (found == Blocked.Body && (onPieces || StandsOn(near, body.Position)))
            {
                body.OnGround = true;
                velocity.Y = 0;
            }
            else
            {
                // Not a floor: put the player back where the probe started.
                body.Position = at;
            }
        }

        body.Velocity = velocity;
    }

    // The pieces the player can reach during one frame: their boxes, the
    // plain boxes, and the rungs among them, each in the order the pieces
    // were found. Null when there are none.
    private static NearPieces? PiecesNear(PlayerBody body, float deltaSeconds, IBlockReader world, Items.ItemRegistry? items)
    {
        const float half = 0.225f;
        const float margin = 0.5f;
        // The horizontal reach covers the largest frame move, half the body width and a margin.
        // Example at run speed and 1/60 s: 0.093 + 0.225 + 0.5 ≈ 0.82.
        float flat = MathF.Max(RunSpeed, new Vector2(body.Velocity.X, body.Velocity.Z).Length()) * deltaSeconds + half + margin;
        float down = (MathF.Abs(body.Velocity.Y) + Gravity * deltaSeconds) * deltaSeconds + 0.15f + margin;
        // Upward reach covers the body's 1.8 height plus a step, along with any rising speed.
        float up = (MathF.Abs(body.Velocity.Y) + JumpSpeed + 1.4f) * deltaSeconds
                   + 1.8f + 0.5f + margin;
        var p = body.Position;
        var low = BlockPos.FromMeters(p.X - flat, p.Y - down, p.Z - flat);
        var high = BlockPos.FromMeters(p.X + flat, p.Y + up, p.Z + flat);

        if (!world.MayHavePieces(low, high)) return null;

        var pieces = new NearPieces([], [], []);
        for (int y = low.Y; y <= high.Y; y++)
            for (int z = low.Z; z <= high.Z; z++)
                for (int x = low.X; x <= high.X; x++)
                {
                    var at = new BlockPos(x, y, z);
                    if (!BlockRegistry.IsPieces(world.GetBlock(at)) || world.PiecesAt(at) is not { } list) continue;
                    foreach (var piece in list)
                    {
                        bool rung = PieceRules.IsRung(world, at, piece);
                        foreach (var box in PieceGeometry.Boxes(at, piece, items))
                        {
                            pieces.Boxes.Add(Mechanisms.TurnedBox.Of(box));
                            pieces.Plain.Add(box);
                            if (rung) pieces.Rungs.Add(box);
                        }
                    }
                }
        // Callers treat null as "no pieces", so an area with pieces but no boxes behaves like open
        // world.
        return pieces.Boxes.Count > 0 ? pieces : null;
    }

    private sealed record NearPieces(List<Mechanisms.TurnedBox> Boxes, List<(Vector3 Low, Vector3 High)> Plain, List<(Vector3 Low, Vector3 High)> Rungs);

    // Whether feet at `feet` stand on the top of one of the pieces' boxes.
    private static bool StandsOn(NearPieces pieces, Vector3 feet)
    {
        const float half = 0.225f;
        foreach (var (low, high) in pieces.Plain)
        {
            // The tolerance is twice Epsilon, because a body resting on a top sits Epsilon above
            // it.
            if (MathF.Abs(high.Y - feet.Y) <= 0.0002f
                && feet.X - half < high.X && feet.X + half > low.X
                && feet.Z - half < high.Z && feet.Z + half > low.Z)
                return true;
        }
        return false;
    }

    // The top of the highest rung the player is close to and facing, or
    // null when there is none.
    private static float? OnRungs(PlayerBody body, float yaw, List<(Vector3 Low, Vector3 High)> rungs)
    {
        const float half = 0.225f;
        var position = body.Position;
        Vector2 looking = new(-MathF.Sin(yaw), -MathF.Cos(yaw));
        float? top = null;
        foreach (var (low, high) in rungs)
        {
            // A rung counts if its top is no more than 0.1 below the feet and its bottom is not
            // above the head.
            if (high.Y < position.Y - 0.1f || low.Y > position.Y + body.CurrentHeight) continue;

            float dx = MathF.Max(0f, MathF.Max(low.X - (position.X + half), position.X - half - high.X));
            float dz = MathF.Max(0f, MathF.Max(low.Z - (position.Z + half), position.Z - half - high.Z));
            // 0.0225 is 0.15 squared: the rung must lie within 0.15 of the body's sides.
            if (dx * dx + dz * dz > 0.0225f) continue;

            // The rung must be roughly ahead of the way the player looks,
            // judged by the nearest point on it.
            Vector2 toward = new(Math.Clamp(position.X, low.X, high.X) - position.X,
                                 Math.Clamp(position.Z, low.Z, high.Z) - position.Z);
            // A dot product of at least 0.5 means within 60° of the view. A rung the player stands
            // inside has no direction and always counts.
            if (!(toward.LengthSquared() < 1e-8f || Vector2.Dot(looking, Vector2.Normalize(toward)) >= 0.5f)) continue;

            // A lifted comparison with null is false, so the first rung sets top and later ones
            // only raise it.
            if (!(top >= high.Y)) top = high.Y;
        }
        return top;
    }

    public static float CarrySpeedFactor(double carriedKg)
    {
        // Example: 35000 kg gives t = 0.5 and a factor of 0.85. 75000 kg gives u = 0.5 and 0.55.
        // Past 100000 kg it stays at 0.4.
        if (carriedKg <= 20000) return 1f;
        if (carriedKg <= 50000)
        {
            // Linear from 1.0 at 20 t to 0.7 at 50 t
            double t = (carriedKg - 20000) / 30000;
            return (float)(1.0 - 0.3 * t);
        }
        // Past 50 t it falls on linearly to 0.4 at 100 t.
        double u = Math.Min(1.0, (carriedKg - 50000) / 50000);
        return (float)(0.7 - 0.3 * u);
    }
    /// <summary>
    /// Running is still allowed at exactly 50000 kg.
    /// </summary>
    public static bool CanRun(double carriedKg) => carriedKg <= 50000;

    // Moves the body by `delta` in substeps, stopping against whatever is in
    // the way.
    internal static void Shift(PlayerBody body, Vector3 delta, IBlockReader world, IReadOnlyList<Mechanisms.TurnedBox>? boxes)
    {
        // Summing the three parts catches NaN or infinity in any of them. Such a shift is dropped
        // whole.
        if (!float.IsFinite(delta.X + delta.Y + delta.Z)) return;

        float largest = MathF.Max(MathF.Abs(delta.X), MathF.Max(MathF.Abs(delta.Y), MathF.Abs(delta.Z)));
        int count = Math.Max(1, (int)MathF.Ceiling(largest / MaxMovePerSubstep));
        var piece = delta / count;
        // An empty list is turned into null so the box loop is skipped.
        var decks = boxes is { Count: > 0 } ? boxes : null;
        for (int step = 0; step < count; step++)
        {
            MoveAxis(body, world, 0, piece.X, boxes: decks);
            MoveAxis(body, world, 2, piece.Z, boxes: decks);
            MoveAxis(body, world, 1, piece.Y, boxes: decks);
        }
    }

    internal static bool Collides(IBlockReader world, Vector3 position, float height, IReadOnlyList<Mechanisms.TurnedBox>? boxes)
        => CollidesAt(world, position, height, boxes: boxes is { Count: > 0 } ? boxes : null);

    internal static bool Overlaps((Vector3 Low, Vector3 High) box, Vector3 position, float height)
    {
        const float half = 0.225f;
        // The comparisons are strict, so a body flush against a face does not overlap the box.
        return position.X - half < box.High.X && position.X + half > box.Low.X
            && position.Y < box.High.Y && position.Y + height > box.Low.Y
            && position.Z - half < box.High.Z && position.Z + half > box.Low.Z;
    }

    internal static bool Overlaps(Mechanisms.TurnedBox box, Vector3 position, float height)
    {
        if (box.Square) return Overlaps(box.Bounds, position, height);

        const float half = 0.225f;
        return box.Overlaps(Mechanisms.TurnedBox.Of((new Vector3(position.X - half, position.Y, position.Z - half), new Vector3(position.X + half, position.Y + height, position.Z + half))), 0f);
    }

    // Move along one axis, blocking against any solid or deck collision box
    // it would enter after the step.
    private static Blocked MoveAxis(PlayerBody body, IBlockReader world, int axis, float amount, float? barrow = null, IReadOnlyList<Mechanisms.TurnedBox>? boxes = null)
    {
        if (amount == 0) return Blocked.No;

        const float block = 0.5f;
        var candidate = body.Position;
        SetAxis(ref candidate, axis, GetAxis(candidate, axis) + amount);
        if (!CollidesAt(world, candidate, body.CurrentHeight, boxes: boxes))
        {
            if (barrow is { } forward && Blueprints.Hauling.InTheWay(world, candidate, forward))
            {
                return Blocked.Barrow;
            }
            body.Position = candidate;
            return Blocked.No;
        }

        var (half, top) = Extent(axis, body.CurrentHeight);
        float value = GetAxis(body.Position, axis);
        float resolved;
        // Stop flush against the block line that was reached.
        if (amount > 0)
        {
            // Moving up the axis, the leading edge is value + amount + top, snapped down to the
            // 0.5 block grid, then backed off by Epsilon. Example on X: value 1.2, amount 0.1, top
            // 0.225 gives edge 1.525, face 1.5 and a stop at 1.2749.
            float face = MathF.Floor((value + amount + top) / block) * block;
            resolved = face - top - Epsilon;
        }
        else
        {
            // Moving down the axis, the trailing edge is snapped to the line above it. For Y, half
            // is 0, so feet at 1.02 moving -0.05 reach 0.97, the face is 1.0, and the body rests
            // at 1.0001, just clear of the floor.
            float face = (MathF.Floor((value + amount + half) / block) + 1f) * block;
            resolved = face - half + Epsilon;
        }

        // A deck box that was entered decides where the body stops; when a
        // block is in the way too, the nearer of the two wins.
        if (boxes is not null && FlushAgainst(boxes, body.Position, candidate, axis, amount, body.CurrentHeight) is { } settle)
        {
            // When only a deck box is hit, the grid face above is meaningless and the deck alone
            // decides. When a block is hit too, the stop nearer the start wins, so neither is
            // entered.
            resolved = CollidesAt(world, candidate, body.CurrentHeight, boxes: null)
                ? amount > 0 ? MathF.Min(resolved, settle) : MathF.Max(resolved, settle)
                : settle;
        }

        var at = body.Position;
        SetAxis(ref at, axis, resolved);
        // The snapped spot is taken only if it is free. Otherwise the body stays put, but the move
        // is still reported as blocked.
        if (!CollidesAt(world, at, body.CurrentHeight, barrow, boxes)) body.Position = at;
        return Blocked.Body;
    }

    // The position along `axis` at which the body is flush against the
    // nearest box it entered on the way from `from` to `to`, or null when
    // there is none. Turned boxes are measured across the body's width.
    private static float? FlushAgainst(IReadOnlyList<Mechanisms.TurnedBox> boxes, Vector3 from, Vector3 to, int axis, float amount, float height)
    {
        const float half = 0.225f;
        var (low, top) = Extent(axis, height);
        float start = GetAxis(from, axis);

        float? along = null;
        foreach (var box in boxes)
        {
            // Only boxes entered by this move count. A box the body already overlaps is skipped,
            // so the body is never snapped to the face of something it is inside.
            if (!Overlaps(box, to, height) || Overlaps(box, from, height)) continue;

            var (boundsLow, boundsHigh) = box.Bounds;
            float faceLow = GetAxis(boundsLow, axis), faceHigh = GetAxis(boundsHigh, axis);
            if (!box.Square && axis != 1)
            {
                // For a turned box moving along X or Z, 2 - axis picks the other flat axis (0
                // gives 2, 2 gives 0). The box's extent is read across the body's width there, not
                // from its bounds.
                float away = GetAxis(to, 2 - axis);
                if (box.SpanAlong(axis, away - half, away + half) is not { } span) continue;
                (faceLow, faceHigh) = span;
            }
            float reached = amount > 0
                ? faceLow - top - Epsilon
                : faceHigh - low + Epsilon;
            // A stop behind the starting point is ignored, so settling against a box never pulls
            // the body backward. Among the rest, the nearest wins.
            if (amount > 0 && reached >= start - Epsilon || amount < 0 && reached <= start + Epsilon)
                along = along is not { } chosen ? reached
                    : amount > 0 ? MathF.Min(chosen, reached)
                    : MathF.Max(chosen, reached);
        }
        return along;
    }

    private static bool TryStepUp(PlayerBody body, IBlockReader world, int axis, float amount, float? barrow = null, IReadOnlyList<Mechanisms.TurnedBox>? boxes = null, List<(Vector3 Low, Vector3 High)>? pieceBoxes = null, Vector3? from = null)
    {
        // Onto a piece: try the tops of the pieces ahead that are within a
        // step's height, lowest first, measured from where the walk started
        // this substep.
        if (amount != 0 && pieceBoxes is not null)
        {
            var start = from ?? body.Position;
            var ahead = start;
            SetAxis(ref ahead, axis, GetAxis(ahead, axis) + amount);
            float feet = start.Y;
            // Candidate tops are de-duplicated and tried lowest first, so the smallest step that
            // fits is taken.
            foreach (float over in pieceBoxes
                         .Where(b => b.High.Y > feet && b.High.Y - feet <= StepHeight && Overlaps(b, ahead, body.CurrentHeight))
                         .Select(b => b.High.Y).Distinct().Order())
            {
                var onto = start with { Y = over };
                var upon = ahead with { Y = over };
                // Both the starting column and the column ahead must be free at the new height.
                if (!CollidesAt(world, onto, body.CurrentHeight, barrow, boxes) && !CollidesAt(world, upon, body.CurrentHeight, barrow, boxes))
                {
                    body.Position = upon;
                    return true;
                }
            }
        }
        // The block step rises a full StepHeight from where the blocked move left the body, not
        // from `from`.
        var raised = body.Position + new Vector3(0, StepHeight, 0);
        if (amount == 0 || CollidesAt(world, raised, body.CurrentHeight, barrow, boxes)) return false;

        var ahead2 = raised;
        SetAxis(ref ahead2, axis, GetAxis(ahead2, axis) + amount);
        if (CollidesAt(world, ahead2, body.CurrentHeight, barrow, boxes)) return false;

        body.Position = ahead2;
        return true;
    }

    // Checks whether the volume at `position` overlaps any solid block, the
    // hauled barrow, or any of `boxes`.
    private static bool CollidesAt(IBlockReader world, Vector3 position, float height, float? barrow = null, IReadOnlyList<Mechanisms.TurnedBox>? boxes = null)
    {
        if (barrow is { } forward && Blueprints.Hauling.InTheWay(world, position, forward)) return true;

        const float block = 0.5f;
        const float half = 0.225f;
        int minX = (int)MathF.Floor((position.X - half) / block);
        // The max sides are pulled in by Epsilon, so an edge lying exactly on a block line does
        // not pull in the next block.
        int maxX = (int)MathF.Floor((position.X + half - Epsilon) / block);
        int minY = (int)MathF.Floor(position.Y / block);
        int maxY = (int)MathF.Floor((position.Y + height - Epsilon) / block);
        int minZ = (int)MathF.Floor((position.Z - half) / block);
        int maxZ = (int)MathF.Floor((position.Z + half - Epsilon) / block);
        for (int y = minY; y <= maxY; y++)
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                    if (world.Blocks.IsSolid(world.GetBlock(new BlockPos(x, y, z)))) return true;

        if (boxes is not null)
            foreach (var box in boxes)
                if (Overlaps(box, position, height)) return true;
        return false;
    }

    private static (float Low, float High) Extent(int axis, float height)
        => axis == 1 ? (0f, height) : (-0.225f, 0.225f);

    /// <summary>
    /// The value lands exactly on the target rather than overshooting it.
    /// </summary>
    private static float MoveToward(float value, float target, float maxChange)
        => MathF.Abs(target - value) <= maxChange ? target : value + MathF.Sign(target - value) * maxChange;

    private static float GetAxis(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };
    private static void SetAxis(ref Vector3 v, int axis, float value)
    {
        switch (axis) { case 0: v.X = value; break; case 1: v.Y = value; break; default: v.Z = value; break; }
    }
}
