/*
 * Hosts a RaidSim on a local ServerTransport, connects a RaidClient and drives one engineer
 * through interior damage scenarios in order: breach venting and pull, sealing with polymer,
 * reinstalling a destroyed cooler, changing engine power priority, and losing gravity after the
 * reactor drops, then compares server and client room state. Pump advances real frames and steps
 * the sim at a fixed 60 Hz while polling the client, so every step waits on a condition instead of
 * a fixed delay. Later steps depend on earlier ones: the corridor chosen for the breach is reused,
 * and the cooler destroyed there is the one the swap step reinstalls. Each step reports a named
 * result to the runner, and any exception is held until both transports are closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brarato.Core.Contracts;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Brarato.Game.Server;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.Raid.Interior;
using Godot;
using Brarato.Core;

namespace Brarato.Game.Tests.InteriorDamage;

public sealed class InteriorPhase2Test
{
    TestRunner runner;
    /// <summary>
    /// Created in Run and stepped by Pump, so Pump must not run before the sim exists.
    /// </summary>
    RaidSim _sim;

    /// <summary>
    /// Fixed ids so the manifest, the join token and the lookups in Run all refer to the same
    /// player and ship.
    /// </summary>
    static readonly Guid P1 = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000d2");
    static readonly Guid Ship = Guid.Parse("bbbbbbbb-0000-0000-0000-0000000000d2");

    public InteriorPhase2Test(TestRunner t) { runner = t; }

    /// <summary>
    /// Pump adds each frame's real delta, capped at 0.1 s, to an accumulator and runs one sim step
    /// per 1/60 s held, with perTick called just before each step so client input lands in that
    /// tick. For example, a 35 ms frame with 0.010 s left over gives 0.045 s, which is two steps
    /// and about 0.0117 s carried. The client is polled with the uncapped delta. The loop stops
    /// when the seconds elapse or until returns true, and until is checked before the first frame.
    /// </summary>
    async Task Pump(float seconds, RaidClient c, Func<bool> until = null, Action perTick = null)
    {
        double acc = 0, elapsed = 0; var last = Time.GetTicksUsec();
        while (elapsed < seconds && !(until?.Invoke() ?? false))
        {
            await runner.Frame();
            ulong now = Time.GetTicksUsec(); double dt = (now - last) / 1e6; last = now; elapsed += dt;
            acc += Math.Min(dt, 0.1);
            while (acc >= 1f / 60f) { acc -= 1f / 60f; perTick?.Invoke(); _sim.Step(); }
            c.Poll(dt);
        }
    }

    public async Task Run()
    {
        int port = Args.GetInt("--port", 8011);
        var server = new ServerTransport();
        // A failed bind reports the failure and returns before any client connection is attempted.
        if (server.Start(port, 4) != Error.Ok) { runner.Report("interior_phase2.bind", false, $"cannot bind {port}"); return; }
        var client = new RaidClient();
        Exception fault = null;
        try
        {
            var raid = Guid.NewGuid();
            var bp = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint;
            // The cargo counts matter later: sealing expects exactly 2 of the 3 polymer to be
            // used, and the swap expects the single cooler to leave cargo. The raid key is the
            // first in sorted order, so every run uses the same one.
            var manifest = new RaidManifest(raid, GameData.Content.Raids.Keys.Order().First(), 4343, "local", new() {
                    new ManifestPlayer(P1, "Engineer", null),
                }, new() {
                    new ManifestShip(Ship, P1, "Bastion", bp, new Dictionary<int, float>(),
                        new() { new ItemStack("polymer", 3), new ItemStack("cooler", 1), new ItemStack("repair_kit", 1) }, new(),
                        new() { new CrewAssignment(P1, CrewStation.Engineer) }),
                }, DateTimeOffset.UtcNow, 25, 0.1f, null, false);
            _sim = new RaidSim(manifest, System.Text.Encoding.UTF8.GetBytes("test-raid-ticket-secret"), server);
            // Park the NPC ships far away so the state snapshots stay quiet and this test
            // reads the interior stream.
            foreach (var s in _sim.Ships.Values)
                if (s.IsNpc) { s.State.Position = ShipGeometry.N(new Godot.Vector3(80000, 0, 80000) + Godot.Vector3.One * s.Id * 300f); s.InvalidateXform(); }
            // s0 and p are the server-side ship and player. Later checks compare the client's
            // mirrored view against them.
            var s0 = _sim.ShipByShipId(Ship); var p = _sim.Players[P1];
            client.Connect("127.0.0.1", port, TestFixture.Token(P1, raid, 600));

            // Pump until the join arrives and we hold a seat, not a fixed guess.
            await Pump(3f, client, () => client.Welcomed && client.MySeat >= 0);
            // Server damage-control state for the ship. Later steps read and overwrite its rooms
            // directly.
            var sx0 = _sim.InteriorDc(s0);

            // ── leave the station so the crew member walks free ─────────────────────────
            client.SendAction(ActionKind.LeaveStation, 0, 0, default);
            // Waits until both the client and the server agree that the seat is released.
            await Pump(1.5f, client, () => client.MySeat < 0 && p.SeatSlot < 0);
            // Starts the client's crew at the server's position so the walker plans from where the
            // server already holds the crew.
            client.MyCrew.LocalPos = p.Crew.LocalPos;

            // ── walker: drive the client's crew member along a planned path ─────────────
            var walker = new InteriorWalker(s0.Interior);
            // Walk plans a fresh path at the server crew's height and moves the client crew one
            // walker step per tick, sending each position. It waits up to 15 s for the path to end
            // and the server to be within 5 cm of the client, then lets 0.3 s settle, and succeeds
            // if the server crew is within 0.5 m of the target.
            async Task<bool> Walk(Godot.Vector3 target)
            {
                target.Y = p.Crew.LocalPos.Y;
                walker = new InteriorWalker(s0.Interior);
                walker.Plan(client.MyCrew.LocalPos, target);
                await Pump(15f, client, () => walker.Done && p.Crew.LocalPos.DistanceTo(client.MyCrew.LocalPos) < 0.05f,
                    perTick: () => { if (!walker.Done) { client.MyCrew.LocalPos = walker.Step(client.MyCrew.LocalPos, 0.04f); client.SendCrew(); } });
                await Pump(0.3f, client);
                return p.Crew.LocalPos.DistanceTo(target) < 0.5f;
            }

            // ── burst it: set the corridor next to the cooler on fire and shoot the cooler
            // until it is destroyed
            var hor = new[] { new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 0, 1), new Int3(0, 0, -1) };
            // Pairs each cooler with the four horizontal neighbours of its first cell and keeps
            // the first neighbour that belongs to a walkable module. First throws if none exists,
            // and the catch holds that exception. cooler.d points from the cooler into that
            // corridor cell.
            var cooler = s0.Blueprint.Modules.Where(m => m.ModuleId == "cooler")
                .SelectMany(m => hor.Select(d => (slot: m.Slot, d, cell: s0.Runtime.Grid.Modules[m.Slot].Cells[0] + d)))
                .Where(c => s0.Runtime.Grid.TryGetSlotAt(c.cell, out var q) && s0.Runtime.Grid.Modules[q].Definition.Walkable).First();
            var corridor = cooler.cell;
            s0.Runtime.Grid.TryGetSlotAt(corridor, out int coreSlot);
            var coreDir = ShipGeometry.V(cooler.d);
            // Stands 0.3 m past the corridor floor centre on the side away from the cooler, lifted
            // 2 cm.
            bool reachable = await Walk(InteriorGrid.FloorPos(corridor) + coreDir * 0.3f + new Godot.Vector3(0, 0.02f, 0));

            // A burning room lets the breach check confirm that venting puts the fire out, since
            // it requires Fire to be 0 or less.
            sx0.Dc.Rooms[coreSlot].Fire = 0.8f;                       // it's already going on
            // Hits stop as soon as the cooler leaves Runtime.Modules, with a limit of 100. The
            // impact point is the corridor centre moved into world space by the ship transform.
            for (int i = 0; i < 100 && s0.Runtime.Modules.ContainsKey(cooler.slot); i++)
                _sim.ApplyHit(s0, cooler.slot, 80f, DamageType.Laser, null, s0.Xform * InteriorGrid.CellCenter(corridor));

            var room = sx0.Dc.Rooms[coreSlot];
            var actorBefore = p.Crew.LocalPos;
            // No perTick is passed here, so the client sends no input, and any change in the
            // server crew position comes from the sim alone.
            await Pump(4f, client, () => room.Pressure < 0.3f);
            await Pump(3f, client);                                    // let it finish the seal close

            var face = ShipGeometry.V(room.BreachPoint);
            // Horizontal distances to the breach point before and after venting. A positive pulled
            // value means the crew moved toward the hole.
            var pull = Vector2.Zero; pull = new Vector2(actorBefore.X - face.X, actorBefore.Z - face.Z);
            float wasDist = pull.Length();
            pull = new Vector2(p.Crew.LocalPos.X - face.X, p.Crew.LocalPos.Z - face.Z);
            float nowDist = pull.Length();
            float pulled = wasDist - nowDist;
            // at full pressure: a walking step away from the hole is allowed, a running one is not
            float savedP = room.Pressure; room.Pressure = 1f;
            var up = coreDir;
            var mouth = new Godot.Vector3(face.X, p.Crew.LocalPos.Y, face.Z) + up * 1.2f;
            // Over one 1/60 s tick, moving 0.03 m is 1.8 m/s and moving 0.08 m is 4.8 m/s, which
            // are the speeds named in the report.
            bool walkingFree = _sim.InteriorDriftOk(s0, mouth, mouth + up * 0.03f, 1f / 60f);
            bool ranFree = _sim.InteriorDriftOk(s0, mouth, mouth + up * 0.08f, 1f / 60f);
            var noGravityPull = CrewGravity.Drift(s0.Interior, mouth);
            room.Pressure = savedP;
            runner.Report("interior_phase2.breach_pull", pulled > 0.2f && walkingFree && !ranFree && noGravityPull.Length() > 2f,
                $"server walker pulled {pulled:0.00} m toward the hole while the corridor vented (no client input); " +
                $"at full pressure: pull {noGravityPull.Length():0.0} m/s, walking away at 1.8 m/s {(walkingFree ? "accepted" : "REJECTED")}, " +
                $"at 4.8 m/s {(ranFree ? "ACCEPTED" : "rejected")}");

            var cRoom = client.InteriorDc.Room(coreSlot);
            // Counts linked rooms still above 0.9 pressure, showing that the bulkheads kept the
            // neighbouring rooms aired.
            int fedNeighbours = sx0.Dc.Layout.RoomLinks[coreSlot].Count(r => sx0.Dc.Rooms[r].Pressure > 0.9f);
            // A fraction of the suit air. The report multiplies it by 90 to give seconds, and
            // requiring less than 0.99 shows the suit was used.
            var suitAirLeft = client.InteriorDc.OwnAir;
            runner.Report("interior_phase2.breach",
                reachable && room.Breach && room.Sealed && room.Pressure < 0.3f && room.Fire <= 0f
                && (cRoom.Flags & InteriorRoomFlags.Breach) != 0 && (cRoom.Flags & InteriorRoomFlags.Sealed) != 0
                && suitAirLeft < 0.99f && cRoom.Breach > 0 && fedNeighbours > 0,
                $"corridor {coreSlot}: breach {room.BreachSize:0.0} at {ShipGeometry.V(room.BreachPoint)} face {room.BreachFace}, " +
                $"pressure {room.Pressure:0.00}, O2 {room.O2:0.00}, fire {room.Fire:0.00} (was 0.8), {fedNeighbours} neighbour rooms still pressurised behind bulkheads; " +
                $"client {cRoom.Flags} p {cRoom.Pressure:0.00}; suit air {suitAirLeft * 90f:0} s, suit HP {p.SuitHp:0}");

            var inwardDir = InteriorGrid.CellCenter(corridor) - face;
            // Stops 0.6 m from the breach point, toward the corridor centre.
            await Walk(face + inwardDir.Normalized() * 0.6f);          // walk up to the hole

            // The countdown starts at 0, so the first tick sends the tool. After that it resends
            // every 12 ticks (0.2 s) until done returns true or max seconds pass.
            async Task RunTool(InteriorToolKind tool, int target, float max, Func<bool> done)
            {
                double send = 0;
                await Pump(max, client, done, perTick: () => { if ((send -= 1f / 60f) <= 0) { send = 0.2; client.SendAction(ActionKind.InteriorTool, (byte)tool, target, default); } });
            }

            // ── seal the breach with polymer, then wait for the bulkheads to reopen
            int polymerBefore = s0.Cargo.GetValueOrDefault("polymer");
            await RunTool(InteriorToolKind.Seal, coreSlot, 10f, () => !room.Breach);
            // After the breach clears, the bulkheads may take up to 40 s to reopen, then 0.6 s
            // more lets the client mirror catch up.
            await Pump(40f, client, () => !room.Sealed);
            await Pump(0.6f, client);
            runner.Report("interior_phase2.sealant",
                !room.Breach && !room.Sealed && room.Pressure >= 0.85f && s0.Cargo.GetValueOrDefault("polymer") == polymerBefore - 2
                && (client.InteriorDc.Room(coreSlot).Flags & (InteriorRoomFlags.Breach | InteriorRoomFlags.Sealed)) == 0,
                $"sealed with {polymerBefore - s0.Cargo.GetValueOrDefault("polymer")} polymer, pressure {room.Pressure:0.00}, " +
                $"bulkheads {(room.Sealed ? "closed" : "open")}, suit air {client.InteriorDc.OwnAir * 90f:0} s");

            // ── component-level damage: walk to the cooler's service point, install the spare
            var coolerPoint = sx0.Dc.FullLayout.Points[sx0.Dc.FullLayout.PointOf[cooler.slot]];
            // Stands 0.7 m back from the service point, against its facing. Walk replaces the 0
            // height with the crew's own height.
            var coolerStand = ShipGeometry.V(coolerPoint.Position) - ShipGeometry.V(Directions.ToInt3(coolerPoint.Facing).ToVector3()) * 0.7f;
            await Walk(new Godot.Vector3(coolerStand.X, 0, coolerStand.Z));
            // Read before the swap so the report proves the cooler went from destroyed to
            // installed.
            bool wasDestroyed = !s0.Runtime.Modules.ContainsKey(cooler.slot);
            await RunTool(InteriorToolKind.Swap, cooler.slot, 9, () => s0.Runtime.Modules.ContainsKey(cooler.slot));
            await Pump(0.6f, client);
            // The client counts the swap only if its ship mirror holds the slot with Operational
            // status.
            bool swapped = client.Ships.TryGetValue(s0.Id, out var cs0) && cs0.Modules.TryGetValue(cooler.slot, out var cm) && cm.Item2 == ModuleStatus.Operational;
            runner.Report("interior_phase2.component_swap",
                wasDestroyed && s0.Runtime.Modules.ContainsKey(cooler.slot) && !s0.Cargo.ContainsKey("cooler") && swapped,
                $"cooler slot {cooler.slot}: destroyed {wasDestroyed} → installed {s0.Runtime.Modules.ContainsKey(cooler.slot)} ({s0.Runtime.Modules.GetValueOrDefault(cooler.slot)?.Hp:0} HP), " +
                $"spare used {!s0.Cargo.ContainsKey("cooler")}, client {(swapped ? "Operational" : "missing")}");

            // ── power routing: walk to the engineering station's panel, drop the engine
            // priority to 0 (thrust should collapse) and raise it to 3 (thrust should recover).
            var epid = sx0.Dc.Layout.EngineeringPoints.First();
            var epPos = ShipGeometry.V(epid.Position);
            var epDirInt = Directions.ToInt3(epid.Facing);
            var epDir = ShipGeometry.V(epDirInt.ToVector3());
            var panel = epPos - epDir * 0.7f;                          // stand in the bay, facing the panel
            await Walk(new Godot.Vector3(panel.X, 0, panel.Z));
            // Measures from a point 1.2 m above the crew's feet, within 2.2 m of the panel.
            bool atPanel = ShipGeometry.V(epid.Position).DistanceTo(p.Crew.LocalPos + new Vector3(0, 1.2f, 0)) <= 2.2f;

            // The priority value is carried in the vector's X component, here 0 for slot 2.
            client.SendAction(ActionKind.InteriorTool, (byte)InteriorToolKind.Priority, 2 /*Engines*/, new Vector3(0, 0, 0)); // 0
            await Pump(1f, client, () => client.InteriorDc.PowerPriority[2] == 0);
            float thrustDown = _sim.InteriorEnginePower(s0);
            int clientPrio = client.InteriorDc.PowerPriority[2];

            client.SendAction(ActionKind.InteriorTool, (byte)InteriorToolKind.Priority, 2 /*Engines*/, new Vector3(3, 0, 0)); // 3
            await Pump(1f, client, () => client.InteriorDc.PowerPriority[2] == 3);
            runner.Report("interior_phase2.power_routing",
                atPanel && thrustDown < 0.1f && clientPrio == 0 && _sim.InteriorEnginePower(s0) > 0.99f
                && client.InteriorDc.PowerPriority[2] == 3,
                $"walked to the panel {atPanel} ({p.Crew.LocalPos.DistanceTo(new Vector3(panel.X, p.Crew.LocalPos.Y, panel.Z)):0.00} m); " +
                $"engines off → thrust scale {thrustDown:0.00} (client priority {clientPrio}); " +
                $"back to 3 → {_sim.InteriorEnginePower(s0):0.00}; available {client.InteriorDc.PowerAvailable:0} power, " +
                $"satisfaction {string.Join("/", client.InteriorDc.PowerSatisfaction.Select(v => v.ToString("0.00")))}");

            // ── knock the reactor down to 20% so the corridor loses power, then check that
            // gravity is gone there.
            {
                // Sets the reactor's last fraction to 0.2 and repairs by the difference between
                // 20% of MaxHp and current HP, then refreshes the ship so the next ticks use the
                // lowered reactor.
                int radSlot = s0.Blueprint.Modules.First(m => m.ModuleId == "reactor_m").Slot;
                sx0.Dc.Components[radSlot].LastFrac = 0.2f;
                var radMod = s0.Runtime.Modules[radSlot];
                s0.Runtime.Repair(radSlot, radMod.MaxHp * 0.2f - radMod.Hp);
                _sim.RefreshShip(s0, true);
            }
            await Pump(1.5f, client, () => (client.InteriorDc.Room(coreSlot).Flags & InteriorRoomFlags.Unpowered) != 0);
            float g0 = CrewGravity.Scale(s0.Interior, p.Crew.LocalPos);
            // A local copy of the crew state, so the jump test does not move the server crew.
            var gState = new CrewState { LocalPos = p.Crew.LocalPos, Grounded = true };
            CrewMotor.Step(ref gState, new CrewInput { Jump = true }, s0.Interior, 1f / 60f);
            // One jump step followed by 90 steps at 1/60 s simulates 1.5 s. A rise above 0.5 m
            // means gravity did not bring the crew back down.
            for (int i = 0; i < 90; i++) CrewMotor.Step(ref gState, default, s0.Interior, 1f / 60f);
            float jumpRise = gState.LocalPos.Y - p.Crew.LocalPos.Y;
            runner.Report("interior_phase2.gravity", g0 == 0 && jumpRise > 0.5f && (client.InteriorDc.Room(coreSlot).Flags & (InteriorRoomFlags.Unpowered | InteriorRoomFlags.NoGravity)) == (InteriorRoomFlags.Unpowered | InteriorRoomFlags.NoGravity),
                $"generator {s0.Runtime.Stats.PowerGen:0}: gravity scale {g0:0.0}, jump → {jumpRise:0.00} m up after 1.5 s (with gravity it lands in ~0.7 s); client {client.InteriorDc.Room(coreSlot).Flags}");

            // ── byte-exact mirror over whatever the tick volume wire still carries ──────
            int mismatch = 0;
            foreach (var (slot, r) in sx0.Dc.Rooms)
            {
                // Server values are packed the way the wire packs them and compared with the
                // client's values after the same quantising. Temperature is packed as round(T +
                // 100) clamped to 0–255, so 21.6 gives 122. Flags must match exactly.
                var (pz, tz, bz, fz) = DamageControl.PackAtmosphere(r);
                var cr = client.InteriorDc.Room(slot);
                if (DamageControl.Q(cr.Pressure) != pz || (byte)Math.Clamp((int)MathF.Round(cr.Temperature + 100), 0, 255) != tz
                    || DamageControl.Q(cr.Breach) != bz || cr.Flags != r.Flags) mismatch++;
            }
            runner.Report("interior_phase2.server_client_match", mismatch == 0,
                $"{sx0.Dc.Rooms.Count} rooms: atmosphere + flags equal ({mismatch} differ), {_sim.InteriorBytesSent} bytes Msg.Interior");
        }
        catch (Exception e) { fault = e; }
        // Runs whether or not a step threw, so the port is released before a held exception is
        // rethrown.
        client.Close();
        await Pump(0.2f, client);
        server.Close();
        // Capture and Throw rethrow the held exception with its original stack trace.
        if (fault is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fault).Throw();
    }
}
