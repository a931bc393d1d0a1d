using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// How a moving mechanism meets the ground it stands on: the feet a body puts down, the ground that
/// bears them, how hard that ground resists a push, and the impulse solve that turns ropes, a carrying
/// hand, slopes and friction into one step of motion.
///
/// A block piece stands on its shape's outline (or its whole cell), a weight box or hopper on its cell,
/// and a wheel on the bottom of its tread. A wheel rolls freely along its roll direction unless a pawl on
/// its line locks one way; across the roll it grips like any foot.
/// </summary>
public static class CartMotion
{
    extension((BlockPos Offset, MechanismPart Part) part)
    {
        private BlockPos Pos => part.Offset;
    }

    /// <summary>Height tolerance when comparing feet and ground levels.</summary>
    const float SameLevel = 0.001f, Touches = 0.001f;

    /// <summary>Edge length of one block in metres.</summary>
    static readonly float Size = 0.5f;

    /// <summary>
    /// The touch points of a body at its pose: each piece's shape outline (or its whole cell), each weight box
    /// or hopper, and each horizontal-axle wheel under its tread. A column with another piece, part or heap
    /// directly under it puts down no foot - its neighbour below stands for it.
    /// </summary>
    public static IReadOnlyList<Foot> FeetOf(MovingBody body, BlockRegistry blocks)
    {
        var taken = body.Pieces.Select(p => p.Offset).Concat(body.Parts.Select(p => p.Pos))
            .Concat(body.Heaps.Select(h => h.Offset)).ToHashSet();
        // A column puts down a foot only when nothing of the body fills the cell directly below
        // it.
        bool Atop(BlockPos offset) => !taken.Contains(offset.Offset(0, -1, 0));
        var parts = new Dictionary<BlockPos, MechanismPart>();
        // With duplicate positions, the first part wins.
        foreach (var (pos, part) in body.Parts) parts.TryAdd(pos, part);
        var feet = new List<Foot>();
        // Sorting by position keeps the feet in a fixed order from call to call.
        foreach (var piece in body.Pieces.Where(p => Atop(p.Offset)).OrderBy(p => p.Offset.X).ThenBy(p => p.Offset.Y).ThenBy(p => p.Offset.Z))
        {
            if (piece.Shape is { } shape)
            {
                var (lo, hi) = shape.Bounds;
                var box = body.TurnedBoxOf(piece.Offset, lo, hi);
                feet.Add(new Foot(piece.Offset, FootKind.Block, box, piece.Offset.Y * Size + lo.Y, BottomOf(box),
                    Vector3.Zero, 0, 0, shape.Stone, 0.19)); // no roll direction, no wheel sense
            }
            else
            {
                var box = body.TurnedBoxOf(piece.Offset);
                feet.Add(new Foot(piece.Offset, FootKind.Block, box, piece.Offset.Y * Size, BottomOf(box),
                    Vector3.Zero, 0, 0, Ground.SlidesAsStone(blocks[piece.Block]), 0.19));
            }
        }
        foreach (var (pos, part) in body.Parts.Where(p => Atop(p.Pos)).OrderBy(p => p.Pos.X).ThenBy(p => p.Pos.Y).ThenBy(p => p.Pos.Z))
        {
            if (part.Kind is PartKind.WeightBox or PartKind.Hopper)
            {
                var box = body.TurnedBoxOf(pos);
                feet.Add(new Foot(pos, FootKind.Part, box, pos.Y * Size, BottomOf(box), Vector3.Zero, 0, 0, false, 0.19));
            }
            else if (part.Kind == PartKind.Wheel && part.Axis is 0 or 2 && double.IsFinite(part.RadiusM) && part.RadiusM > 0)
            {
                var box = body.TurnedBoxOf(pos, part);
                var rolls = TurnedBox.Turn(MechanismParts.RollsWay(part.Axis), body.Heading);
                double pinShare = part.Greased ? 0.04 : 0.06;
                // The tread bottom is the cell's centre height less the radius. For example, Y 0
                // with a 0.2 m radius sits at 0.05.
                feet.Add(new Foot(pos, FootKind.Wheel, box, (pos.Y + 0.5f) * Size - (float)part.RadiusM,
                    BottomOf(box), rolls, pinShare, SenseOf(pos, parts), false, 0.05));
            }
        }
        return feet;
    }

    /// <summary>
    /// The ground under a body: the feet that find support, levelled to the highest of them; a foot counts as
    /// bearing when it sits at that level, or within half a metre of it while being one of the lowest feet.
    /// </summary>
    public static GroundState GroundOf(MovingBody body, IBlockReader world, BlockRegistry blocks, double ridersKg,
        IReadOnlyList<Deck>? decks = null, ItemRegistry? items = null)
    {
        var feet = FeetOf(body, blocks);
        // Non-finite or negative rider mass counts as none.
        double weightN = (body.MassKg(blocks) + (double.IsFinite(ridersKg) ? Math.Max(0, ridersKg) : 0)) * 9.81;
        var supported = new List<(Foot, Support)>();
        foreach (var foot in feet)
        {
            if (Ground.Under(foot.Box, world, decks, items) is { } support)
                supported.Add((foot, support));
        }
        if (supported.Count == 0)
            return new GroundState(false, body.Position.Y, Array.Empty<(Foot, Support)>(), weightN);
        // y is the body height at which the foot needing the highest rise sits exactly on its
        // ground. Every other foot then hangs at or above its own support.
        float y = supported.Max(s => s.Item2.Top - s.Item1.Bottom);
        // The lowest foot is taken over all feet, supported or not.
        float lowest = feet.Min(f => f.Bottom);
        const float reach = 0.5f;
        var bearing = supported.Where(s =>
        {
            // With y 1.0, a foot at Bottom 0 over ground at 0.7 hangs 0.3 above it, so it bears
            // only if it is among the lowest feet.
            float gap = y + s.Item1.Bottom - s.Item2.Top;
            return gap <= SameLevel || gap <= reach + SameLevel && s.Item1.Bottom <= lowest + SameLevel;
        }).ToList();
        // A body above the level by more than the tolerance is in the air, even when feet find
        // support.
        return new GroundState(bearing.Count > 0 && body.Position.Y <= y + Touches, y, bearing, weightN);
    }

    /// <summary>
    /// The force the bearing ground holds against a push along <paramref name="way" /> (first) and against a push
    /// the other way (second), net of what the slopes already pull downhill.
    /// </summary>
    public static (double, double) Resistance(GroundState ground, Vector3 way)
    {
        var flat = new Vector3(way.X, 0, way.Z);
        // With no bearing feet or no horizontal direction, nothing resists.
        if (!(ground.Bearing.Count != 0 && flat.LengthSquared() > 1e-12f) || !double.IsFinite(ground.WeightN))
            return (0, 0);
        var u = Vector3.Normalize(flat);
        double share = Math.Max(0, ground.WeightN) / ground.Bearing.Count;
        double forward = 0, backward = 0;
        var downhill = Vector3.Zero;
        foreach (var (foot, support) in ground.Bearing)
        {
            forward += share * Resists(foot, support, u);
            backward += share * Resists(foot, support, -u);
            downhill += new Vector3(support.Downhill.X, 0, support.Downhill.Y) * (float)(share * support.Slope);
        }
        float pull = Vector3.Dot(downhill, u);
        // Downhill pull along u helps the push. If forward is 50 N and pull is 20 N, 30 N more is
        // needed.
        double ahead = Math.Max(0, forward - pull);
        // This is positive only when the slope drags the body backward harder than the ground
        // holds against that way.
        double behind = Math.Max(0, -pull - backward);
        return (double.IsFinite(ahead) ? ahead : 0, double.IsFinite(behind) ? behind : 0);
    }

    /// <summary>One step of the body from its own velocity and spin.</summary>
    public static CartStep Step(MovingBody body, GroundState ground, IReadOnlyList<RopeDrive> ropes, HandDrive? hand,
        IReadOnlyList<(Vector3, double)> riders, BlockRegistry blocks, float dt) =>
        Solve(body, body.Velocity, body.Spin, ground, ropes, hand, riders, blocks, dt);

    /// <summary>
    /// The drive of a hand carrying the body at <paramref name="heldAt" />: it pulls the held point toward one
    /// metre in front of the carrier's feet, no faster than it could still stop, and turns the body to keep its
    /// held heading. Also returns how far the held point is from where it should be.
    /// </summary>
    public static (HandDrive, float) HandOf(MovingBody body, Vector3 heldAt, float heldTurn, Vector3 feet, float yaw,
        Vector3 velocity, float turning, double massKg)
    {
        var at = body.PointAt(heldAt);
        // At yaw 0 the carrier faces -Z.
        var facing = new Vector3(-MathF.Sin(yaw), 0, -MathF.Cos(yaw));
        var toTarget = feet + facing * 1f - at;
        toTarget.Y = 0;
        float distance = toTarget.Length();
        // A non-finite gap or carrier velocity gives a drive that stays put.
        if (!float.IsFinite(distance + velocity.X + velocity.Z))
            return (new HandDrive(at, Vector3.Zero, 30000f, 0, 0), float.IsFinite(distance) ? distance : float.MaxValue);
        // Deceleration is half the hand force over the mass. For 100 kg that is 150 m/s².
        double braking = double.IsFinite(massKg) && massKg > 0 ? 30000 / massKg / 2 : 0;
        // This is the speed from which the point can still stop within the gap, capped at 6. A gap
        // of 0.12 m at 150 m/s² gives sqrt(36), which is 6.
        float fastest = (float)Math.Min(6, Math.Sqrt(2 * braking * distance));
        // This closes the whole gap in 0.1 s before the cap applies.
        var want = toTarget / 0.1f;
        if (want.Length() > fastest)
            want = fastest > 0 ? want * (fastest / want.Length()) : Vector3.Zero;
        float off = MovingBody.Wrap(yaw + heldTurn - body.Heading);
        // This closes the heading error in 0.1 s on top of the carrier's turning, then clamps to 6
        // rad/s.
        float spin = (float.IsFinite(turning) ? turning : 0) + off / 0.1f;
        const float mostSpin = 6f;
        // The carrier's own horizontal velocity is added, so the held point moves along with it.
        var carried = velocity;
        carried.Y = 0;
        return (new HandDrive(at, want + carried, 30000f, Math.Clamp(spin, -mostSpin, mostSpin), 30000f), distance);
    }

    /// <summary>A steadied point that follows the feet smoothly, snapping to them when it strays a metre or more.</summary>
    public static Vector3 Steadied(Vector3 steadied, Vector3 feet, Vector3 velocity, float dt)
    {
        var next = steadied + velocity * dt;
        if (!float.IsFinite(next.X + next.Y + next.Z) || Vector3.Distance(next, feet) > 1f)
            return feet;
        // The blend closes the gap over about 0.25 s, and any dt of 0.25 or more snaps fully.
        return next + (feet - next) * MathF.Min(1f, dt / 0.25f);
    }

    /// <summary>The pawl sense that stops a wheel on this axis from rolling toward <paramref name="toward" />.</summary>
    public static int PawlSenseAgainst(int axis, float heading, Vector3 toward)
    {
        var rolls = TurnedBox.Turn(MechanismParts.RollsWay(axis), heading);
        var flat = toward;
        flat.Y = 0;
        return Vector3.Dot(rolls, flat) > 0 ? -1 : 1;
    }

    /// <summary>
    /// Whether the tied point would move farther along <paramref name="way" /> this step than the room left; if so
    /// the body's velocity and spin are scaled down so it just uses up that room.
    /// </summary>
    public static bool UpAgainst(MovingBody body, Vector3 tieAt, Vector3 way, float roomM, float dt)
    {
        var flat = new Vector3(way.X, 0, way.Z);
        if (!(flat.LengthSquared() > 1e-12f && dt > 0) || !float.IsFinite(roomM + dt))
            return false;
        float step = Vector3.Dot(body.VelocityAt(tieAt), Vector3.Normalize(flat)) * dt;
        float room = MathF.Max(0, roomM);
        // A NaN step also fails this test, so the velocity is left alone.
        if (!(step > room))
            return false;
        // For example, a step of 0.3 with room 0.1 scales velocity and spin to a third, vertical
        // velocity included.
        float scale = room / step;
        var velocity = body.Velocity * scale;
        float spin = body.Spin * scale;
        body.Velocity = velocity;
        body.Spin = spin;
        return true;
    }

    /// <summary>Whether a body left to itself on this ground would start to move.</summary>
    public static bool Runs(MovingBody body, GroundState ground, BlockRegistry blocks) =>
        !Solve(body, Vector3.Zero, 0, ground, Array.Empty<RopeDrive>(), null,
            Array.Empty<(Vector3, double)>(), blocks, 1 / 60f).Still;

    /// <summary>
    /// Sweeps the body along its velocity and spin for one step, standing it on the ground it finds at each pose
    /// (within half a metre below). When the sweep moves it, the velocity and spin become what it actually did.
    /// </summary>
    public static (float, Vector3, float, bool) Travel(MovingBody body, float dt, IBlockReader world, BlockRegistry blocks,
        Func<BlockPos, bool> partAt, IReadOnlyList<TurnedBox> obstacles, IReadOnlyList<TurnedBox> riders, double ridersKg,
        IReadOnlyList<Deck>? decks = null, ItemRegistry? items = null)
    {
        if (!(dt > 0) || !float.IsFinite(dt))
            return (1, Vector3.Zero, 0, false);
        var centre = body.CentreOfMass(blocks);
        var planar = new Vector3(body.Velocity.X, 0, body.Velocity.Z);
        // Spin about the position is turned into motion of the centre of mass, the same shift
        // Solve makes.
        var motion = (planar + body.Spin * new Vector3(centre.Z - body.Position.Z, 0, body.Position.X - centre.X)) * dt;
        var swept = BodyMotion.Sweep(body, motion, body.Spin * dt, centre, world, partAt, obstacles, riders, moved =>
        {
            var ground = GroundOf(moved, world, blocks, ridersKg, decks, items);
            // Ground is accepted only when it is no more than half a metre below the moved pose.
            return ground.Bearing.Count > 0 && ground.Y >= moved.Position.Y - 0.5f - Touches ? ground.Y : (float?)null;
        }, items);
        if (swept.Item4)
        {
            body.Velocity = new Vector3(swept.Item2.X, 0, swept.Item2.Z) / dt;
            body.Spin = swept.Item3 / dt;
        }
        return swept;
    }

    /// <summary>
    /// How strongly one foot resists a push along <paramref name="u" />, as a fraction of its load: grip for a
    /// plain foot; for a wheel, rolling resistance along its roll (three times the grip where its pawl locks that
    /// way) and grip across it.
    /// </summary>
    static double Resists(Foot foot, Support support, Vector3 u)
    {
        if (foot.Kind != FootKind.Wheel)
            return Ground.Grip(support.Kind, foot.Stone);
        double grip = Ground.Grip(support.Kind, false);
        float along = Vector3.Dot(foot.Rolls, u);
        float across = MathF.Sqrt(MathF.Max(0, 1 - along * along));
        // The pawl locks this way when the sign of the roll component is opposite the sense.
        double rolling = foot.Sense != 0 && MathF.Sign(along) == -foot.Sense
            ? 3 * grip
            : foot.PinShare + Ground.Rolling(support.Kind);
        return rolling * MathF.Abs(along) + grip * across;
    }

    static Vector3 BottomOf(TurnedBox box) => box.Centre - new Vector3(0, box.Half.Y, 0);

    /// <summary>
    /// The sense a wheel's line is locked in: a lowered pawl just past either end of the line that cranks this
    /// wheel gives its sense (1 when unset); 0 when no pawl holds the line.
    /// </summary>
    static int SenseOf(BlockPos wheel, IReadOnlyDictionary<BlockPos, MechanismPart> parts)
    {
        MechanismPart? At(BlockPos p) => parts.GetValueOrDefault(p);
        // The line search stops at 512 cells.
        var line = MechanismParts.LineOf(wheel, At, 512);
        if (line.Count == 0) return 0;
        var locked = parts.Where(p => line.Contains(p.Value)).Select(p => p.Key)
            .OrderBy(p => p.X).ThenBy(p => p.Z).ToList();
        if (locked.Count == 0) return 0;
        (int along, int across) = line[0].Axis == 0 ? (1, 0) : (0, 1);
        foreach (var (p, direction) in new[] { (locked[0], -1), (locked[^1], 1) })
        {
            var cell = p.Offset(direction * along, 0, direction * across);
            // The pawl must be lowered, just past that end, and crank the very part at the end.
            if (At(cell) is { Kind: PartKind.Pawl, Raised: false } pawl
                && ReferenceEquals(MechanismParts.WheelForCrank(cell, At), At(p)))
                return pawl.PawlSense != 0 ? Math.Sign(pawl.PawlSense) : 1;
        }
        return 0;
    }

    /// <summary>
    /// Solves one step by sequential impulses: slopes pull first, then eight passes of rope drives, the carrying
    /// hand (limited by its force and twist), wheel roll and side grip, foot friction and twist friction. An
    /// undriven body is capped at three metres a second at any foot and settles to still below a millimetre a second.
    /// </summary>
    static CartStep Solve(MovingBody body, Vector3 velocity, float spin, GroundState ground, IReadOnlyList<RopeDrive> ropes,
        HandDrive? hand, IReadOnlyList<(Vector3, double)> riders, BlockRegistry blocks, float dt)
    {
        double m = body.MassKg(blocks) + riders.Sum(r => double.IsFinite(r.Item2) ? Math.Max(0, r.Item2) : 0);
        if (!(m > 0 && double.IsFinite(m) && dt > 0) || !float.IsFinite(dt))
            return new CartStep(Vector3.Zero, 0, 0, true, default);
        var centre = body.CentreOfMass(blocks, riders);
        double inertia = body.TurningInertia(blocks, riders);
        // The fallback is a solid cube of one block about its vertical axis, m*a²/6. For 100 kg
        // that gives about 4.17.
        if (!(inertia > 0))
            inertia = m * Size * Size / 6;
        double vx = velocity.X, vz = velocity.Z, w = spin;
        if (!double.IsFinite(vx + vz + w))
        {
            vx = 0;
            vz = 0;
            w = 0;
        }
        // The incoming velocity is measured at the body's position, so it is moved to the centre
        // of mass before any impulse. A point r from the centre moves at (vx + w*rz, vz - w*rx),
        // and the return at the end undoes this.
        float ex = centre.X - body.Position.X, ez = centre.Z - body.Position.Z;
        vx += w * ez;
        vz -= w * ex;

        void Push(double rx, double rz, double dx, double dz, double impulse)
        {
            vx += impulse * dx / m;
            vz += impulse * dz / m;
            w += impulse * (rz * dx - rx * dz) / inertia;
        }
        double Along(double rx, double rz, double dx, double dz) => vx * dx + vz * dz + w * (rz * dx - rx * dz);
        // This is the effective mass at a point along a direction. With m 100, inertia 10 and
        // lever 1 it is 1/(0.01+0.1), about 9.1 kg.
        double MassAlong(double rx, double rz, double dx, double dz)
        {
            double lever = rz * dx - rx * dz;
            return 1 / (1 / m + lever * lever / inertia);
        }

        var bearing = ground.Bearing;
        double share = bearing.Count > 0 && double.IsFinite(ground.WeightN) ? Math.Max(0, ground.WeightN) / bearing.Count : 0;
        // Slope pull is applied as a velocity change before the passes, so foot friction can
        // cancel it within the same step.
        foreach (var (foot, support) in bearing.Where(b => b.Item2.Slope > 0))
        {
            double fx = share * support.Slope * support.Downhill.X;
            double fz = share * support.Slope * support.Downhill.Y;
            float rx = foot.Contact.X - centre.X, rz = foot.Contact.Z - centre.Z;
            vx += dt * fx / m;
            vz += dt * fz / m;
            w += dt * (rz * fx - rx * fz) / inertia;
        }

        var ropeImpulse = new double[ropes.Count];
        double handX = 0, handZ = 0, handTwist = 0;
        float mostImpulse = hand is { } pulling && float.IsFinite(pulling.MostN) ? Math.Max(0, pulling.MostN) * dt : 0;
        float mostTwist = hand is { } turning && float.IsFinite(turning.MostTwistNm + turning.Spin)
            ? Math.Max(0, turning.MostTwistNm) * dt : 0;
        var rollImpulse = new double[bearing.Count];
        var sideImpulse = new double[bearing.Count];
        var slideX = new double[bearing.Count];
        var slideZ = new double[bearing.Count];
        var twistImpulse = new double[bearing.Count];
        // Totals are accumulated and clamped rather than each pass's impulse, so later passes can
        // take back an earlier overshoot.
        for (int pass = 0; pass < 8; pass++)
        {
            for (int i = 0; i < ropes.Count; i++)
            {
                var rope = ropes[i];
                var way = new Vector3(rope.Way.X, 0, rope.Way.Z);
                if (!(way.LengthSquared() > 1e-12f) || !float.IsFinite(rope.Speed + rope.At.X + rope.At.Z))
                    continue;
                way = Vector3.Normalize(way);
                float rx = rope.At.X - centre.X, rz = rope.At.Z - centre.Z;
                double impulse = MassAlong(rx, rz, way.X, way.Z) * (rope.Speed - Along(rx, rz, way.X, way.Z));
                // Accumulated rope impulse is kept at zero or more, so a rope can only pull along
                // Way and never push.
                double total = Math.Max(0, ropeImpulse[i] + impulse);
                Push(rx, rz, way.X, way.Z, total - ropeImpulse[i]);
                ropeImpulse[i] = total;
            }
            if (hand is { } drive && float.IsFinite(drive.At.X + drive.At.Z + drive.Velocity.X + drive.Velocity.Z))
            {
                float rx = drive.At.X - centre.X, rz = drive.At.Z - centre.Z;
                double ix = MassAlong(rx, rz, 1, 0) * (drive.Velocity.X - Along(rx, rz, 1, 0));
                Push(rx, rz, 1, 0, ix);
                handX += ix;
                double iz = MassAlong(rx, rz, 0, 1) * (drive.Velocity.Z - Along(rx, rz, 0, 1));
                Push(rx, rz, 0, 1, iz);
                handZ += iz;
                double total = Math.Sqrt(handX * handX + handZ * handZ);
                // The hand's total impulse is capped at MostN*dt, and both axes are scaled
                // together so the pull keeps its direction. A non-finite MostN gives a cap of
                // zero.
                if (total > mostImpulse)
                {
                    double scale = mostImpulse / total;
                    Push(rx, rz, 1, 0, handX * scale - handX);
                    Push(rx, rz, 0, 1, handZ * scale - handZ);
                    handX *= scale;
                    handZ *= scale;
                }
                if (mostTwist > 0)
                {
                    double twist = Math.Clamp(handTwist + (drive.Spin - w) * inertia, -mostTwist, mostTwist);
                    w += (twist - handTwist) / inertia;
                    handTwist = twist;
                }
            }
            for (int n = 0; n < bearing.Count; n++)
            {
                var (foot, support) = bearing[n];
                float rx = foot.Contact.X - centre.X, rz = foot.Contact.Z - centre.Z;
                // The normal impulse per foot this step is its weight share times dt. For example,
                // 981 N on two feet at dt 1/60 gives about 8.18 N·s each.
                double load = share * dt;
                if (foot.Kind == FootKind.Wheel)
                {
                    double grip = Ground.Grip(support.Kind, false);
                    double free = (foot.PinShare + Ground.Rolling(support.Kind)) * load;
                    double locked = 3 * grip * load;
                    // The pawl only widens the impulse budget in one direction. With Sense 1 a
                    // positive impulse up to three times the grip stops rolling toward -Rolls,
                    // while rolling toward +Rolls meets only pin and rolling drag. Resists uses
                    // the same rule.
                    var (lowest, highest) = foot.Sense > 0 ? (-free, locked)
                        : foot.Sense < 0 ? (-locked, free)
                        : (-free, free);
                    float ax = foot.Rolls.X, az = foot.Rolls.Z;
                    double roll = MassAlong(rx, rz, ax, az) * -Along(rx, rz, ax, az);
                    double rollTotal = Math.Clamp(rollImpulse[n] + roll, lowest, highest);
                    Push(rx, rz, ax, az, rollTotal - rollImpulse[n]);
                    rollImpulse[n] = rollTotal;
                    float sx = -az, sz = ax;
                    double side = MassAlong(rx, rz, sx, sz) * -Along(rx, rz, sx, sz);
                    double sideTotal = Math.Clamp(sideImpulse[n] + side, -grip * load, grip * load);
                    Push(rx, rz, sx, sz, sideTotal - sideImpulse[n]);
                    sideImpulse[n] = sideTotal;
                }
                else
                {
                    double most = Ground.Grip(support.Kind, foot.Stone) * load;
                    // One scalar mass serves both axes, so the x and z impulses can be clamped as
                    // one pair.
                    double mass = 1 / (1 / m + (rx * rx + rz * rz) / inertia);
                    double ix = slideX[n] - mass * Along(rx, rz, 1, 0);
                    double iz = slideZ[n] - mass * Along(rx, rz, 0, 1);
                    // Grip is a circle rather than a box. The accumulated slide impulse is scaled
                    // back onto radius grip*load, which keeps its direction.
                    double total = Math.Sqrt(ix * ix + iz * iz);
                    if (total > most)
                    {
                        ix = ix * most / total;
                        iz = iz * most / total;
                    }
                    Push(rx, rz, 1, 0, ix - slideX[n]);
                    Push(rx, rz, 0, 1, iz - slideZ[n]);
                    slideX[n] = ix;
                    slideZ[n] = iz;
                }
                // Wheels always scrub with non-stone grip.
                double scrub = Ground.Grip(support.Kind, foot.Kind != FootKind.Wheel && foot.Stone) * foot.ScrubM * load;
                double twistTotal = Math.Clamp(twistImpulse[n] + -w * inertia, -scrub, scrub);
                w += (twistTotal - twistImpulse[n]) / inertia;
                twistImpulse[n] = twistTotal;
            }
        }

        bool driven = hand.HasValue || ropes.Any(r => r.Speed != 0);
        // This cap applies whenever no hand holds the body, ropes included. If the fastest foot
        // moves at 6 m/s, everything is halved.
        if (!hand.HasValue && bearing.Count > 0)
        {
            double fastest = bearing.Max(b => Math.Sqrt(
                Math.Pow(vx + w * (b.Item1.Contact.Z - centre.Z), 2) + Math.Pow(vz - w * (b.Item1.Contact.X - centre.X), 2)));
            if (fastest > 3)
            {
                double scale = 3 / fastest;
                vx *= scale;
                vz *= scale;
                w *= scale;
            }
        }
        double outX = vx - w * ez, outZ = vz + w * ex;
        // Settling only happens without a drive. A non-finite result always returns still, driven
        // or not.
        if (!driven && Math.Sqrt(outX * outX + outZ * outZ) < 0.001 && Math.Abs(w) < 0.001 || !double.IsFinite(outX + outZ + w))
            return new CartStep(Vector3.Zero, 0, 0, true, default);
        double handN = Math.Sqrt(handX * handX + handZ * handZ) / dt;
        return double.IsFinite(handN)
            ? new CartStep(new Vector3((float)outX, 0, (float)outZ), (float)w, (float)handN, false,
                new Vector3((float)(handX / dt), 0, (float)(handZ / dt)))
            : new CartStep(new Vector3((float)outX, 0, (float)outZ), (float)w, 0, false, default);
    }
}
