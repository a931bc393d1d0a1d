using System;
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>Crew foot motor: walking, jumping and falling inside the interior, collided against
/// room blockers and cell connectivity, plus ladder and ramp climbing.
/// Pure: advances CrewState by dt using InteriorGrid.</summary>
public static class CrewMotor
{
    public const float Radius = 0.32f;
    public const float Height = 1.8f; // feet to top of head
    public const float WalkSpeed = 3.2f;
    public const float SprintSpeed = 5.4f;
    public const float Gravity = 9.81f;
    public const float JumpSpeed = 3.4f;
    public const float Accel = 30f; // m/s^2
    const float Skin = 0.02f;       // lift above the floor when landing or stepping off

    /// <summary>One 60 Hz tick.</summary>
    public static void Step(ref CrewState s, in CrewInput input, InteriorGrid grid) => Step(ref s, input, grid, ShipGeometry.StepDt);

    /// <summary>One tick. `input` is the crew's control (player or AI unified surface).</summary>
    public static void Step(ref CrewState s, in CrewInput input, InteriorGrid grid, float dt)
    {
        s.Yaw = Mathf.Wrap(input.Yaw, -Mathf.Pi, Mathf.Pi);
        // 1.45 rad is just under π/2, so the view never points straight up or down.
        s.Pitch = Mathf.Clamp(input.Pitch, -1.45f, 1.45f);

        // Ladder movement (a rung here or a ramp) — entered by walking into it, facing its
        // slope; anything else walks on.
        if (s.Climb > 0 || AutoAttach(ref s, in input, grid)) { StepClimb(ref s, in input, grid, dt); return; }

        // Horizontal target from input + yaw.
        var move = input.Move.LimitLength(1f);
        // Godot's forward is -Z, so positive Move.Y walks the way the yaw faces.
        var forward = new Basis(Vector3.Up, s.Yaw) * new Vector3(move.X, 0, -move.Y);
        var target = forward * (input.Sprint ? SprintSpeed : WalkSpeed);
        // Speed changes by at most Accel*dt each tick. At 60 Hz that is 0.5 m/s, so reaching 3.2
        // from rest takes about 7 ticks.
        var h = new Vector3(s.LocalVel.X, 0, s.LocalVel.Z).MoveToward(target, Accel * dt);
        s.LocalVel = new Vector3(h.X, s.LocalVel.Y, h.Z);

        if (s.Grounded && input.Jump) { s.LocalVel.Y = JumpSpeed; s.Grounded = false; }
        s.LocalVel.Y -= Gravity * CrewGravity.Scale(grid, s.LocalPos) * dt;

        // Grid-aware collision: feet on a cell, step only into cells connected to it.
        var home = InteriorGrid.CellOf(s.LocalPos + new Vector3(0, 0.3f, 0));
        var p = s.LocalPos;
        // X and Z are tried separately, so a blocked axis is zeroed while the other still slides
        // along the wall.
        var nextX = p + new Vector3(s.LocalVel.X * dt, 0, 0);
        if (Free(grid, home, nextX) && !grid.BlockedMove(p, nextX)) p = nextX; else s.LocalVel.X = 0;
        var nextZ = p + new Vector3(0, 0, s.LocalVel.Z * dt);
        if (Free(grid, home, nextZ) && !grid.BlockedMove(p, nextZ)) p = nextZ; else s.LocalVel.Z = 0;
        var standCell = InteriorGrid.CellOf(p + new Vector3(0, 0.3f, 0));
        // Vertical motion is bounded by standCell. With Y=1 the feet rest at 2.52 and can rise no
        // higher than 2*2.5-1.8=3.2. Changing deck goes through links or TryClimb.
        var sinkFloor = standCell.Y * InteriorGrid.CellSize + Skin;
        float headroomFloor = (standCell.Y + 1) * InteriorGrid.CellSize - Height;

        p.Y += s.LocalVel.Y * dt;
        if (p.Y <= sinkFloor) { p.Y = sinkFloor; s.LocalVel.Y = 0; s.Grounded = true; }
        else { s.Grounded = false; if (p.Y > headroomFloor) { p.Y = headroomFloor; s.LocalVel.Y = Math.Min(0, s.LocalVel.Y); } }
        s.LocalPos = p;
        CrewGravity.ApplyDrift(ref s, grid, dt);
    }

    /// <summary>True if all four shoulder corners, just above the feet, lie in cells connected to home.</summary>
    public static bool Free(InteriorGrid grid, Int3 home, Vector3 feet)
    {
        float probeY = feet.Y + 0.3f;
        for (int i = 0; i < 4; i++)
        {
            // The bits of i choose the corner: 0 is (-R,-R), 1 is (+R,-R), 2 is (-R,+R), 3 is
            // (+R,+R).
            var p = new Vector3(feet.X + ((i & 1) == 0 ? -Radius : Radius), probeY, feet.Z + ((i & 2) == 0 ? -Radius : Radius));
            if (!grid.Connected(home, InteriorGrid.CellOf(p))) return false;
        }
        return true;
    }

    /// <summary>Step straight up or down into the connected cell above or below.</summary>
    public static bool TryClimb(ref CrewState s, InteriorGrid grid, bool up)
    {
        var cell = InteriorGrid.CellOf(s.LocalPos + new Vector3(0, 0.3f, 0));
        var to = cell + new Int3(0, up ? 1 : -1, 0);
        if (!grid.Connected(cell, to)) return false;
        s.LocalPos = new Vector3(s.LocalPos.X,
            InteriorGrid.FloorPos(to).Y + Skin, s.LocalPos.Z);
        s.LocalVel = Vector3.Zero;
        return true;
    }

    /// <summary>Velocity of a crewman standing on the moving, spinning hull: ship velocity, the
    /// spin about the grid's centre of mass, and his own ship-local velocity.</summary>
    public static Vector3 InheritedVelocity(in Transform3D ship, Vector3 shipVel, Vector3 shipAngVelWorld, Vector3 local, Vector3 localVel, Vector3 comLocal)
        => shipVel + shipAngVelWorld.Cross(ship.Basis * (local - comLocal)) + ship.Basis * localVel;

    /// <summary>Ship-local point along a ladder at progress 0..1 (entry rung to exit rung).</summary>
    public static Vector3 ClimbPoint(in InteriorLink l, float t) => ShipGeometry.V(l.Entry).Lerp(ShipGeometry.V(l.Exit), Mathf.Clamp(t, 0f, 1f));

    /// <summary>Snap onto a link the crew is already standing at (hand-off, no walking there step by step).</summary>
    public static bool TryAttach(ref CrewState s, InteriorGrid grid)
    {
        // The first link in list order wins, and its entry end is checked before its exit end.
        for (int i = 0; i < grid.Links.Count; i++)
        {
            var l = grid.Links[i];
            var e = ShipGeometry.V(l.Entry); var x = ShipGeometry.V(l.Exit);
            float de = Flat(s.LocalPos - e), dx = Flat(s.LocalPos - x);
            if (de < 0.25f && Mathf.Abs(s.LocalPos.Y - e.Y) < 0.5f) { Attach(ref s, i, 0f, in l); return true; }
            if (dx < 0.25f && Mathf.Abs(s.LocalPos.Y - x.Y) < 0.5f) { Attach(ref s, i, 1f, in l); return true; }
        }
        return false;
    }
    static float Flat(Vector3 v) => new Vector2(v.X, v.Z).Length();
    /// <summary>
    /// Storing i+1 keeps 0 free to mean not climbing.
    /// </summary>
    static void Attach(ref CrewState s, int i, float t, in InteriorLink l) { s.Climb = i + 1; s.ClimbT = t; s.LocalVel = Vector3.Zero; s.LocalPos = ClimbPoint(in l, t); s.Grounded = true; }

    /// <summary>Walking forward into a link's entry while facing its way latches on at the
    /// bottom; at the exit end, backing onto a stair, or walking onto a ramp against its
    /// facing, latches on at the top.</summary>
    static bool AutoAttach(ref CrewState s, in CrewInput input, InteriorGrid grid)
    {
        // This needs a firm push, |Move.Y| ≥ 0.5, and feet on the ground.
        if (Mathf.Abs(input.Move.Y) < 0.5f || !s.Grounded) return false;
        var toward = new Basis(Vector3.Up, s.Yaw) * Vector3.Forward;
        for (int i = 0; i < grid.Links.Count; i++)
        {
            var l = grid.Links[i];
            var e = ShipGeometry.V(l.Entry); var x = ShipGeometry.V(l.Exit);
            var fwd = ShipGeometry.V(l.Facing.ToInt3().ToVector3());
            // A dot product above 0.5 means the view is within 60° of the link's facing.
            bool facing = toward.Dot(fwd) > 0.5f;
            if (input.Move.Y > 0 && facing && Flat(s.LocalPos - e) < 0.25f && Mathf.Abs(s.LocalPos.Y - e.Y) < 0.5f) { Attach(ref s, i, 0f, in l); return true; }
            // A stair is taken at the top by backing onto it whatever the facing. A ramp is taken
            // by walking forward while facing against it.
            if (Flat(s.LocalPos - x) < 0.25f && Mathf.Abs(s.LocalPos.Y - x.Y) < 0.5f
                && (l.Kind == InteriorLinkKind.Ladder && input.Move.Y < 0 || l.Kind == InteriorLinkKind.Stairs && input.Move.Y > 0 && toward.Dot(-fwd) > 0.5f)) { Attach(ref s, i, 1f, in l); return true; }
        }
        return false;
    }

    /// <summary>Slide along the link: a ramp at walking pace, its direction set by which way the
    /// crewman faces; a stair at climb speed. Jumping or running past an end steps off.</summary>
    static void StepClimb(ref CrewState s, in CrewInput input, InteriorGrid grid, float dt)
    {
        // A stale index, from a Links list shorter than at attach time, detaches in place.
        if (s.Climb - 1 >= grid.Links.Count) { s.Climb = 0; return; }
        var l = grid.Links[s.Climb - 1];
        // The 0.5 floor keeps a degenerate link from dividing by zero.
        float length = Math.Max(ShipGeometry.V(l.Entry).DistanceTo(ShipGeometry.V(l.Exit)), 0.5f);
        // A stair climbs at 1.6, or 2.24 when sprinting. A ramp moves at 3.2, or 4.48.
        float speed = (l.Kind == InteriorLinkKind.Ladder ? 1.6f : WalkSpeed) * (input.Sprint ? 1.4f : 1f);
        float dir = 1f;
        if (l.Kind == InteriorLinkKind.Ramp)
        {
            var toward = new Basis(Vector3.Up, input.Yaw) * Vector3.Forward;
            // Facing downhill flips the sign, so pushing forward always moves the way the crewman
            // looks.
            dir = toward.Dot(ShipGeometry.V(l.Facing.ToInt3().ToVector3())) >= 0 ? 1f : -1f;
        }
        // On a 4 m ramp at 3.2 m/s and 60 Hz, t gains about 0.0133 per tick, about 75 ticks end to
        // end.
        float t = s.ClimbT + input.Move.Y * dir * speed * dt / length;
        if (input.Jump || t > 1 || t < 0)
        {
            // Step off at the end passed, or on a jump at the nearer end, just above its rung.
            var leave = t > 1 ? 1f : t < 0 ? 0f : s.ClimbT >= 0.5f ? 1f : 0f;
            var fromP = ClimbPoint(in l, leave);
            var to = fromP + new Vector3(0, Skin, 0);
            s.LocalPos = to; s.Climb = 0; s.ClimbT = 0; s.LocalVel = Vector3.Zero; s.Grounded = true; return;
        }
        s.ClimbT = t; s.LocalPos = ClimbPoint(in l, t); s.LocalVel = Vector3.Zero; s.Grounded = true;
    }

    /// <summary>True if both points lie within 0.3 of the same link's segment.</summary>
    public static bool OnSameClimbSegment(InteriorGrid grid, Vector3 from, Vector3 to)
    {
        foreach (var l in grid.Links)
        {
            var e = ShipGeometry.V(l.Entry); var x = ShipGeometry.V(l.Exit);
            if (SegDist(from, e, x) < 0.3f && SegDist(to, e, x) < 0.3f) return true;
        }
        return false;
    }

    static float SegDist(Vector3 p, Vector3 a, Vector3 b)
    {
        // The projection is clamped to the segment. The 1e-6 floor covers a zero-length segment.
        var ab = b - a; float k = Mathf.Clamp((p - a).Dot(ab) / Mathf.Max(ab.LengthSquared(), 1e-6f), 0f, 1f);
        return p.DistanceTo(a + ab * k);
    }
}
