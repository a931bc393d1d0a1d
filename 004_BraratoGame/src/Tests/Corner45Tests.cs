using System.Collections.Generic;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests
{
    /// <summary>
    /// The interior bevel, tested the way the game actually runs it: a real ship grid → interior grid →
    /// the player's own <see cref="CrewMotor"/> → the server's <see cref="RaidSim.CrewMoveValid"/>.
    /// A bare corner45 module is placed at rotations 0..3. At each rotation a walker sprints at the diagonal
    /// wall from several angles and must stay outside it, and the server must reject steps across or into it.
    /// </summary>
    public static class Corner45Tests
    {
        public static void Run(TestRunner t)
        {
            // A missing module and a module without a diagonal plane both fail as one report.
            float? plane = GameData.Modules.TryGet("room_extension_corner45", out ModuleDefinition def)
                ? RoomColliders.DiagPlane(def.Id)
                : null;
            if (plane == null)
            {
                t.Report("interior.corner45_wall", false,
                    "room_extension_corner45 or its diagonal wall collider (DIAG_WALL_col / WALLFACE_Diag_col) is missing");
                return;
            }
            var d = plane.Value;

            const float radius = 0.32f;     // crew hull (CrewSim.Radius)
            const float margin = 0.02f;     // float epsilon: anything deeper than this is a real breach
            int walks = 0, breaches = 0, accepted = 0;
            float worstMargin = float.MaxValue;

            for (byte rot = 0; rot < 4; rot++)
            {
                var bp = new Blueprint { Name = $"corner45_r{rot}", Modules = new List<PlacedModule>
                    { new PlacedModule { Slot = 0, ModuleId = def.Id, Position = new Int3(0, 0, 0), Rotation = rot } } };
                var grid = new ShipGrid(bp, GameData.Modules);
                var ig = new InteriorGrid(grid, null);
                var pl = grid.Modules[0];
                var xform = ShipGeometry.ModuleTransform(pl.Definition, pl.Placed.Position, pl.Rotation);
                // Lifts the walk height 0.02 m above the floor cell.
                var floorY = InteriorGrid.FloorPos(pl.Cells[0]).Y + 0.02f;

                // Ship-local point for a module-local one: backOff m out along the wall normal
                // (negative = past the wall), along-wall offset, at walking height.
                Vector3 Ship(float backOff, float along = 0f)
                {
                    var local = RoomColliders.DiagNormal * (d + backOff) + new Vector3(1, 0, -1).Normalized() * along;
                    var wp = xform * local;
                    return new Vector3(wp.X, floorY, wp.Z);
                }

                // Only the basis rotates a direction; the transform's translation must not move
                // it.
                var normal = (xform.Basis * RoomColliders.DiagNormal).Normalized();

                // ── A run straight at the face at several angles ── sprint from a spawn inside the room
                //    toward the wall; the walker must never end up closer to the face than its radius.
                foreach (var deg in new[] { 0f, 30f, -30f, 60f, -60f })
                {
                    walks++;
                    // 0° runs head-on; ±30° and ±60° hit it at a slant.
                    var inward = (-normal).Rotated(Vector3.Up, Mathf.DegToRad(deg));
                    var crew = new CrewState
                    {
                        LocalPos = Ship(0.9f), Grounded = true,
                        Yaw = Mathf.Atan2(-inward.X, -inward.Z)
                    };
                    for (int i = 0; i < 120; i++) // 2 s of full sprint per angle
                    {
                        var input = new CrewInput { Move = new Vector2(0, 1), Yaw = crew.Yaw, Sprint = true };
                        CrewMotor.Step(ref crew, in input, ig, 1f / 60f);
                    }
                    // Measures in module space, so one plane offset d serves all four rotations;
                    // backOff is distance in front of the face, e.g. projection d+0.25 gives 0.25.
                    var backOff = (xform.AffineInverse() * crew.LocalPos).Dot(RoomColliders.DiagNormal) - d;
                    worstMargin = Mathf.Min(worstMargin, backOff);
                    // Breach threshold is 0.32 − 0.02 = 0.30 m, so 0.25 counts.
                    if (backOff < radius - margin) breaches++;
                }

                // ── The server agrees: segments across/into the wall, against RaidSim ──
                accepted += RaidSim.CrewMoveValid(ig, Ship(0.4f), Ship(-0.3f), 1f) ? 1 : 0;
                // Ends 0.1 m in front, inside the 0.32 m hull, without crossing; also must be
                // rejected. Two checks per rotation make the 8 in the report.
                accepted += RaidSim.CrewMoveValid(ig, Ship(0.5f, 0.2f), Ship(0.1f, 0.3f), 1f) ? 1 : 0;
            }

            t.Report("interior.corner45_wall", breaches == 0 && accepted == 0,
                $"{walks} walks at the diagonal wall (4 rotations x 5 angles): {breaches} got closer than the " +
                $"walker radius (closest {worstMargin:0.00} m from the wall face, radius {radius}); server " +
                $"accepted {accepted} of 8 steps across/into it");
        }
    }
}
