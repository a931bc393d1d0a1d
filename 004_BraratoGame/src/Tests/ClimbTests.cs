using System;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>L-F6: ladder/stair traversal of the interior link graph, end to end through the
/// crew motor. Every link is walked both up and down, every motor step is mirrored through the
/// server's move check (none may be rejected), the eye keeps at least a quarter metre of
/// clearance, and a jump straight onto the deck above is rejected by the same server
/// reachability check.</summary>
public static class ClimbTests
{
    public static void Run(TestRunner t)
    {
        Check(t, "interior.climb", InteriorDressingTests.TwoDeck());
        // A corridor ramp between two corridor levels.
        var ramp = new Blueprint { Id = Guid.NewGuid(), Name = "ramp_fixture" };
        ramp.Add("corridor", new Int3(0, 0, 2));
        ramp.Add("corridor_ramp", new Int3(0, 0, 0));
        ramp.Add("corridor", new Int3(0, 1, -1));
        Check(t, "interior.ramp", ramp);
    }

    private static void Check(TestRunner t, string name, Blueprint bp)
    {
        InteriorGrid g = new(new ShipGrid(bp, GameData.Modules));
        int steps = 0;
        // Every motor step of every link is checked against this one limit, and so is the
        // deck-skip check below.
        float maxMove = 0.45533335f;
        int rejected = 0;
        string upFail = "";
        int up = 0, down = 0;
        float minEye = float.MaxValue;
        foreach (var l in g.Links)
        {
            Vector3 entry = ShipGeometry.V(l.Entry), exit = ShipGeometry.V(l.Exit);
            var facing = Directions.ToInt3(l.Facing).ToVector3();
            Vector3 dir = ShipGeometry.V(facing);
            // This yaw turns the crew to face along the link facing. A facing of (0,0,-1) gives
            // atan2(0, 1) = 0.
            float yaw = Mathf.Atan2(-dir.X, -dir.Z);

            // Lower level -> upper level: a full W tap from just outside the entry tile.
            var s = new CrewState { LocalPos = (l.Kind == InteriorLinkKind.Staircase ? entry + dir * 0.2f : entry - dir * 0.6f) + new Vector3(0, 0.02f, 0), Grounded = true, Yaw = yaw };
            // The climb counts as finished once the motor has left the climb and the feet are
            // within 0.1 m of the exit height.
            if (Rise(ref s, 1f, yaw, v => v.Climb == 0 && v.LocalPos.Y > exit.Y - 0.1f, ref g, ref steps, maxMove, ref rejected, ref upFail, minEye: ref minEye, lk: l))
                up++;
            else
                upFail = $" up failed: {l.Kind} {l.Lower}->{l.Upper} facing {l.Facing}, ended at {s.LocalPos} climb={s.Climb} t={s.ClimbT:0.00}";

            // Upper level -> lower level: descend onto the floor (a reverse-climb "descent").
            bool descend = l.Kind == InteriorLinkKind.Ladder;
            // A ladder is descended still facing it, walking backwards. A stair is walked forwards
            // after turning round, because atan2(x, z) points opposite to atan2(-x, -z).
            float yawDown = descend ? yaw : Mathf.Atan2(dir.X, dir.Z);
            var e = new CrewState { LocalPos = exit + new Vector3(0, 0.02f, 0), Grounded = true, Yaw = yawDown };
            if (Rise(ref e, descend ? -1 : 1, yawDown, v => v.Climb == 0 && v.LocalPos.Y < entry.Y + 0.1f, ref g, ref steps, maxMove, ref rejected, ref upFail, minEye: ref minEye, lk: l))
                down++;
        }
        // Pick a deck cell that has walkable space straight above it but is no link's lower end.
        // Walkable.First() is evaluated eagerly, so this throws when Walkable is empty.
        var deckCell = g.Walkable.Where(c => !g.Links.Any(l => l.Lower == c) && g.IsWalkable(c + new Int3(0, 1, 0))).DefaultIfEmpty(g.Walkable.First()).First();
        Vector3 floor = InteriorGrid.FloorPos(deckCell) + new Vector3(0, 0.02f, 0);
        // Both a 0.9 m hop straight up and a move onto the floor above must be rejected. A cell
        // with nothing walkable above passes trivially.
        bool noUp = !g.IsWalkable(deckCell + new Int3(0, 1, 0)) || (!RaidSim.CrewMoveValid(g, floor, floor + new Vector3(0, 0.6f, 0) + new Vector3(0, 0.3f, 0), maxMove) && !RaidSim.CrewMoveValid(g, floor, InteriorGrid.FloorPos(deckCell + new Int3(0, 1, 0)), maxMove));
        // A fixture with no links fails outright, as does any server rejection or eye clearance
        // under 0.25 m.
        t.Report(name, g.Links.Count > 0 && up == g.Links.Count && down == g.Links.Count && rejected == 0 && noUp && minEye >= 0.25f,
            $"{bp.Name}: {g.Links.Count} links (ladders {g.Links.Count(l => l.Kind == InteriorLinkKind.Ladder)}, stairs {g.Links.Count(l => l.Kind == InteriorLinkKind.Staircase)}): up {up}/{g.Links.Count}, down {down}/{g.Links.Count}, {steps} steps, server-rejected {rejected}; deck skip rejected={noUp}; min eye clearance {minEye:0.00} m{upFail}");
    }

    /// <summary>Run the motor (with yaw) until <paramref name="done"/>, mirroring every single
    /// step on the server; returns false on motor timeout.</summary>
    private static bool Rise(ref CrewState s, float move, float yaw, Func<CrewState, bool> done, ref InteriorGrid g,
        ref int steps, float maxMove, ref int rejected, ref string upFail, ref float minEye, InteriorLink lk)
    {
        // 720 steps at 1/60 s give 12 s of simulated time before timeout.
        for (int i = 0; i < 720; i++)
        {
            Vector3 before = s.LocalPos;
            CrewMotor.Step(ref s, new CrewInput { Move = new Vector2(0, move), Yaw = yaw }, g, 1f / 60f);
            steps++;
            // Each step is validated from its own start position, so a single step that jumps too
            // far is counted.
            if (!RaidSim.CrewMoveValid(g, before, s.LocalPos, maxMove)) { rejected++; upFail += $" rejected {before}->{s.LocalPos} climb={s.Climb} t={s.ClimbT:0.00} ({lk.Kind});"; }
            // The cell is looked up 0.3 m above the feet, and the eye sits 1.6 m above them.
            var att = InteriorGrid.CellOf(s.LocalPos + new Vector3(0, 0.3f, 0));
            var eye = InteriorView.ClampEye(g, att, s.LocalPos + new Vector3(0, 1.6f, 0));
            minEye = Mathf.Min(minEye, InteriorView.Clearance(g, att, eye));
            // The finishing step is mirrored and measured before the check, so it is validated
            // too.
            if (done(s)) return true;
        }
        return false;
    }
}
