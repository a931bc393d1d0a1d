/*
 * Runs the server side of ship interiors: power allocation, suit tanks and crew damage,
 * point-and-hold tools, and the per-tick Interior message to each crew member aboard. SendInterior
 * diffs rooms, components, atmosphere and power against per-ship sent caches. A player's first
 * tick aboard gets a full snapshot, later ticks only the changes, and a player with nothing new,
 * no tool in progress and a full tank gets no message. HandleInteriorToolSealSwapPower decides
 * whether a hold starts, and StepInteriorToolSealSwap advances it through the shared _tools map.
 * Atmosphere and power state sits in _atmoPower per ship id, and two dev demos script damage with
 * stage counters shared by all ships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Brarato.Core.Contracts;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;
using static Brarato.Game.Common.Net.Protocol;

namespace Brarato.Game.Server;

public sealed partial class RaidSim : IServerTransportHandler
{
    private void SendInterior(SimShip s, ShipInteriorDc x)
    {
        // Only connected players with a peer and no outcome get messages; StepInteriorCrew also
        // covers disconnected players.
        var crew = Players.Values.Where(p => p.ShipEntity == s.Id && p.Connected && p.Peer != null && p.Outcome == null).ToList();
        // one dirty set per tick, shared by every viewer
        var changedRooms = new List<(int, (ushort, byte, byte, byte))>();
        // SentRooms is updated here even when no one is aboard to receive the change; a player who
        // boards later still sees the current state, because a first tick sends a full snapshot.
        foreach (var (slot, room) in x.Dc.Rooms)
        {
            var v = DamageControl.Pack(room);
            if (x.SentRooms.TryGetValue(slot, out var prev) && prev.Flags == v.Flags && prev.Fire == v.Fire
                && prev.Smoke == v.Smoke && prev.O2 == v.O2) continue;
            changedRooms.Add((slot, v));
            x.SentRooms[slot] = v;
        }
        var changedComps = new List<(int, (byte flags, byte hp))>();
        foreach (var (slot, comp) in x.Dc.Components)
        {
            // A slot with no runtime module reports 0 health, so a destroyed component shows
            // empty. Example: Hp 30 of MaxHp 120 gives 0.25 before quantizing.
            float hp = s.Runtime.Modules.TryGetValue(slot, out var m) ? m.Hp / m.MaxHp : 0;
            var v = ((byte)comp.Flags, DamageControl.Q(hp));
            if (x.SentComponents.TryGetValue(slot, out var prev) && prev == v) continue;
            changedComps.Add((slot, v));
            x.SentComponents[slot] = v;
        }
        // Atmosphere changes, power budget.
        PrepareInteriorAtmoPower(s, x);
        bool charges = x.SentCharges != x.Dc.SuppressionCharges;
        x.SentCharges = x.Dc.SuppressionCharges;
        foreach (var p in crew)
        {
            // Synced.Add returns true only the first time, so the full snapshot goes out once per
            // stay aboard.
            bool newOne = x.Synced.Add(p.PlayerId);             // first tick aboard: full snapshot
            _tools.TryGetValue(p.PlayerId, out var use);
            bool mine = use != null && use.Ship == s.Id;
            // While the tank is below 90 the player gets a message every tick, even with no other
            // change.
            bool suitLow = SuitTank(p) < 90f;
            if (!newOne && changedRooms.Count == 0 && changedComps.Count == 0 && !charges && !mine
                && !InteriorAtmoPowerDirty(x) && !suitLow) continue;
            _iw.Reset();
            _iw.U8((byte)Msg.Interior);
            _iw.I32(s.Id);
            _iw.Bool(newOne);
            // Charges above 255 are sent as 255, and negative charges as 0.
            _iw.U8((byte)Math.Clamp(x.Dc.SuppressionCharges, 0, 255));
            _iw.U8(mine ? (byte)use!.Tool : (byte)0);
            // Progress is the share of one tool cycle. Example: a Swap held for 3 s is 3 / 6 = 0.5
            // before Q.
            _iw.U8(mine ? DamageControl.Q(use!.Progress / ToolCycle(use.Tool)) : (byte)0);
            if (newOne)
            {
                _iw.U16((ushort)x.Dc.Rooms.Count);
                // The snapshot packs every room again, not the diff, so rooms left unchanged since
                // before this player boarded are included.
                foreach (var (slot, room) in x.Dc.Rooms) WriteRoom(slot, DamageControl.Pack(room));
                _iw.U16((ushort)x.Dc.Components.Count);
                // SentComponents was refreshed above for every current component, so it holds this
                // tick's values.
                foreach (var (slot, v) in x.SentComponents) WriteComp(slot, v);
            }
            else
            {
                _iw.U16((ushort)changedRooms.Count);
                foreach (var (slot, v) in changedRooms) WriteRoom(slot, v);
                _iw.U16((ushort)changedComps.Count);
                foreach (var (slot, v) in changedComps) WriteComp(slot, v);
            }
            WriteInteriorSections(s, x, p, newOne);
            // The message goes to channel 0, and the final argument is 1.
            Transport?.Send(p.Peer!, 0, _iw.ToArray(), 1);
            InteriorBytesSent += _iw.Length;
        }
        // Players who left the crew are dropped from Synced, so if they come back they get a fresh
        // full snapshot.
        foreach (var id in x.Synced.Where(id => !crew.Any(p => p.PlayerId == id)).ToList()) x.Synced.Remove(id);
        // The atmosphere and power change flags last for only this one send pass.
        ClearInteriorAtmoPowerDirty(x);
    }

    /// <summary>Seconds one hold of the tool takes.</summary>
    public static float ToolCycle(InteriorToolKind t) => t switch
    {
        InteriorToolKind.Seal => 3f,
        InteriorToolKind.Swap => 6f,
        _ => 3f,
    };

    /// <summary>
    /// The wire order is slot, flags, fire, smoke, O2.
    /// </summary>
    private void WriteRoom(int slot, (ushort Flags, byte Fire, byte Smoke, byte O2) v)
    { _iw.U16((ushort)slot); _iw.U16(v.Flags); _iw.U8(v.Fire); _iw.U8(v.Smoke); _iw.U8(v.O2); }
    /// <summary>
    /// Each component takes 4 bytes: a U16 slot, then flags and quantized health as U8. A room in
    /// WriteRoom takes 7 bytes.
    /// </summary>
    private void WriteComp(int slot, (byte flags, byte hp) v)
    { _iw.U16((ushort)slot); _iw.U8(v.flags); _iw.U8(v.hp); }

    /// <summary>DEV-only: once crew is out of the seats, drop the module at the first repair point
    /// to 45 %, wait until a repair lifts it over 55 % with the room's fire out, then knock it
    /// down to 20 %.</summary>
    private void DevInteriorDemo()
    {
        // _idcDemoStage and _idcDemoAt are single fields, so one stage sequence is shared by every
        // ship the loop visits.
        if (!_devInteriorDemo) return;
        foreach (var s in Ships.Values.Where(s => s.ShipId != Guid.Empty && !s.IsDebris).ToList())
        {
            var x = InteriorDc(s);
            if (x == null) continue;
            var p = x.Dc.Layout.Points.FirstOrDefault(p => p.Kind == ServiceKind.ComponentRoom);
            // The Kind check rejects the default value FirstOrDefault returns when no point
            // matches.
            if (p.Kind != ServiceKind.ComponentRoom || !s.Runtime.Modules.TryGetValue(p.Slot, out var m)) continue;
            float frac = m.Hp / m.MaxHp;
            // Stage 0 first arms a 6 s timer once any crew member has left a seat, and the next
            // branch waits for it to run out.
            if (_idcDemoStage == 0 && _idcDemoAt <= 0 && CrewOf(s).Any(c => c.SeatSlot < 0)) { _idcDemoAt = Time + 6f; continue; }
            if (_idcDemoStage == 0 && _idcDemoAt > 0 && Time > _idcDemoAt)
            {
                // The amount passed is the difference to the target, so it is negative when health
                // is above it. Example: MaxHp 200, Hp 200 gives -110, leaving 90.
                s.Runtime.Repair(p.Slot, m.MaxHp * 0.45f - m.Hp);   // down to 45 %
                _idcDemoStage = 1; Log.Info("interior", $"demo: {m.Definition.Name} of {s.Name} at 45 %");
            }
            else if (_idcDemoStage == 1 && _idcRepairsDone > 0 && frac > 0.55f && x.Dc.Rooms[p.RoomSlot].Fire <= 0)
            { _idcDemoStage = 2; _idcDemoAt = Time + 8f; }
            else if (_idcDemoStage == 2 && Time > _idcDemoAt)
            {
                // Setting LastFrac to the new fraction beforehand keeps the damage-control record
                // in line with the forced health.
                x.Dc.Components[p.Slot].LastFrac = 0.2f;
                s.Runtime.Repair(p.Slot, m.MaxHp * 0.2f - m.Hp);    // 20 % left
                // The ship is refreshed and module states are broadcast so clients see the forced
                // loss right away.
                RefreshShip(s); BroadcastModuleStates(s);
                _idcDemoStage = 3; Log.Info("interior", $"demo: {m.Definition.Name} knocked out (no generator)");
            }
        }
    }

    /// <summary>DEV-only: stock the cargo hold with sealant and a spare cooler, destroy the cooler
    /// once crew is out of the seats, wait until it is back in with propulsion priority at 3,
    /// then knock the reactor down to 20 %.</summary>
    private void DevInteriorDemo2()
    {
        // _demo2Stage and _demo2At are shared across ships, so the sequence moves forward only
        // once.
        if (!_devInteriorDemo2) return;
        foreach (var s in Ships.Values.Where(s => s.ShipId != Guid.Empty && !s.IsDebris).ToList())
        {
            var x = InteriorDc(s);
            if (x == null) continue;
            var cooler = s.Blueprint.Modules.FirstOrDefault(m => m.ModuleId == "cooler");
            if (cooler == null) continue;
            switch (_demo2Stage)
            {
                case 0:   // parts aboard
                    s.Cargo["polymer"] = 3; s.Cargo["cooler"] = 1;   // 1 spare: the swap demo
                    s.CargoDirty = true; _demo2Stage = 1; break;
                // Stage 1 waits until a crew member leaves a seat, then starts a 5 s delay.
                case 1 when CrewOf(s).Any(c => c.SeatSlot < 0): _demo2At = Time + 5f; _demo2Stage = 2; break;
                case 2 when Time > _demo2At:
                    // The ship is hit repeatedly until the cooler's slot leaves the runtime, with
                    // a cap of 100 hits.
                    for (int i = 0; i < 100 && s.Runtime.Modules.ContainsKey(cooler.Slot); i++)
                        ApplyHit(s, cooler.Slot, LootReachShip, DamageType.Ion, null, s.Pos);   // to zero: destroyed
                    Log.Info("interior", "demo2: cooler destroyed (breach)"); _demo2Stage = 3; break;
                // Stage 3 waits until the cooler slot is back in the runtime and priority entry 2
                // equals 3. Only then does the following case start the 6 s timer.
                case 3 when !s.Runtime.Modules.ContainsKey(cooler.Slot) || InteriorAtmoPower(s).Power.Priority[2] != 3: break;
                case 3: _demo2At = Time + 6f; _demo2Stage = 4; break;
                case 4 when Time > _demo2At:
                    var reactor = s.Blueprint.Modules.FirstOrDefault(m => m.ModuleId == "reactor_m");
                    // If there is no reactor_m module, the stage stays at 4 and is checked again
                    // next call.
                    if (reactor is null || !s.Runtime.Modules.TryGetValue(reactor.Slot, out var rm)) break;
                    x.Dc.Components[reactor.Slot].LastFrac = 0.2f;
                    s.Runtime.Repair(reactor.Slot, rm.MaxHp * 0.2f - rm.Hp);   // 20 % left: near-dead
                    RefreshShip(s); BroadcastModuleStates(s);
                    Log.Info("interior", "demo2: reactor knocked out (zero-g)"); _demo2Stage = 5; break;
            }
        }
    }
    /// <summary>
    /// Atmosphere and power state is created on first request and kept per ship id.
    /// </summary>
    public ShipInteriorAtmoPower InteriorAtmoPower(SimShip s) => _atmoPower.TryGetValue(s.Id, out var p) ? p : _atmoPower[s.Id] = new ShipInteriorAtmoPower();

    /// <summary>Share of engine power the generators feed, at least 5 %.</summary>
    public float InteriorEnginePower(SimShip s) =>
        _atmoPower.TryGetValue(s.Id, out var p) ? Mathf.Max(0.05f, p.Power.Satisfaction[(int)PowerGroup.Propulsion]) : 1;

    /// <summary>
    /// Unlike engines, shields have no floor. Ships with no atmosphere and power state report full.
    /// </summary>
    public float InteriorShieldPower(SimShip s) =>
        _atmoPower.TryGetValue(s.Id, out var p) ? p.Power.Satisfaction[(int)PowerGroup.Shield] : 1;

    /// <summary>A player's EVA suit reserve (90 s default). Drains 1/s outside breathable rooms,
    /// refills 10/s back in one.</summary>
    public float SuitTank(SimPlayer p) => _suitTank.GetValueOrDefault(p.PlayerId, 90f);

    /// <summary>Power allocation for the interior step. Returns the generator group's
    /// satisfaction.</summary>
    private float StepInteriorPower(SimShip s, ShipInteriorDc x, float dt)
    {
        // The state is created on first use, so this step also makes the _atmoPower entry that
        // SendInterior later diffs.
        var atmoPower = InteriorAtmoPower(s);
        if (!atmoPower.Calibrated)
        {
            atmoPower.Calibrated = true;
            // Calibration happens once per ship state, against the grid and room count at that
            // moment.
            atmoPower.Power.Calibrate(s.Runtime.Grid, x.Dc.Rooms.Count);
        }
        // The room count is passed to every allocation, along with the ship's current runtime.
        atmoPower.Power.Allocate(s.Runtime, x.Dc.Rooms.Count);
        // Weapons hold their charge on a power fault: the missing output time-slows their reload.
        float gun = atmoPower.Power.Satisfaction[(int)PowerGroup.Weapon];
        // Non-utility weapons have the unmet share added back to their cooldown. Example:
        // satisfaction 0.6 and dt 0.05 add 0.02 s. At 0.999 or higher the fault is treated as
        // none.
        if (gun < 0.999f) foreach (var w in s.Weapons.Where(w => !w.Utility)) w.Cooldown += dt * (1 - gun);
        // The returned value is the life-support group's satisfaction.
        return atmoPower.Power.Satisfaction[(int)PowerGroup.LifeSupport];
    }

    private void StepInteriorCrew(SimShip s, ShipInteriorDc x, float dt)
    {
        var dc = x.Dc;
        // The callbacks look up rooms 0.3 up from the feet. Only a known room with gravity off
        // gives 0; anywhere else, including outside every room, gives 1.
        CrewGravity.Register(s.Interior, feet =>
        {
            var c = InteriorGrid.CellOf(feet + new Vector3(0, 0.3f, 0));
            return s.Runtime.Grid.TryGetSlotAt(c, out int rs) && dc.Rooms.TryGetValue(rs, out var r) && !r.Gravity ? 0f : 1f;
        });
        CrewGravity.RegisterDrift(s.Interior, feet =>
        {
            var c = InteriorGrid.CellOf(feet + new Vector3(0, 0.3f, 0));
            // Drift pulls only in breached rooms, scaled from breach size and pressure toward the
            // breach point; elsewhere it is zero.
            return s.Runtime.Grid.TryGetSlotAt(c, out int rs) && dc.Rooms.TryGetValue(rs, out var r) && r.Breach
                ? BreachDrift.Of(r.BreachSize, r.Pressure, ShipGeometry.V(r.BreachPoint), feet) : Vector3.Zero;
        });
        foreach (var p in Players.Values.Where(p => p.ShipEntity == s.Id && p.Outcome == null).ToList())
        {
            var feet = p.Crew.LocalPos + new Vector3(0, 0.3f, 0);
            // A player outside any known room is skipped, so their tank and suit stay as they are.
            if (!s.Runtime.Grid.TryGetSlotAt(InteriorGrid.CellOf(feet), out int room) || !dc.Rooms.TryGetValue(room, out var rm)) continue;
            var (breathable, hurt, _) = DamageControl.CrewEffect(rm);
            var tank = SuitTank(p);
            // Example with dt 0.1: a tank at 50 reaches 51 in a breathable room and 49.9
            // otherwise. The tank is kept within 0 to 90.
            tank = breathable ? Mathf.Min(90f, tank + 10f * dt) : Mathf.Max(0f, tank - dt);
            _suitTank[p.PlayerId] = tank;
            // An empty tank adds 10 damage per second on top of the room's own damage.
            float dps = hurt + (tank <= 0 ? 10f : 0);
            if (dps > 0)
            {
                p.SuitHp = Mathf.Max(0, p.SuitHp - dps * dt);
                // The death cause is fire whenever the room does damage, even if the tank is empty
                // too.
                if (p.SuitHp <= 0) KillPlayer(p, hurt > 0 ? $"burned in {RoomName(s, room)}" : $"suffocated in {RoomName(s, room)}");
            }
        }
    }

    /// <summary>Point & hold: seal a breach, pull a spare out of the cargo hold, or set a power
    /// priority at an engineering panel.</summary>
    private bool HandleInteriorToolSealSwapPower(SimPlayer p, SimShip s, ShipInteriorDc x, InteriorToolKind tool, int b, Vector3 v, Vector3 hands)
    {
        // A true result starts a timed hold; false means the request was rejected or the action
        // was applied at once.
        switch (tool)
        {
            case InteriorToolKind.Seal:
                if (!x.Dc.Rooms.TryGetValue(b, out var room) || !room.Breach) break;     // nothing there
                // Sealing starts only when the hands are within BreachReach of the breach point
                // itself.
                return ShipGeometry.V(room.BreachPoint).DistanceTo(hands) <= BreachReach;
            case InteriorToolKind.Swap:
                if (!x.Dc.FullLayout.PointOf.TryGetValue(b, out int pi)) break;
                if (ShipGeometry.V(x.Dc.FullLayout.Points[pi].Position).DistanceTo(hands) > ToolReach) return false;
                var fault = ComponentSwap.Check(s.Runtime.Grid, s.Runtime, b, s.Cargo);
                // Notices about swap faults go through InteriorNotice, so holding again on the
                // same fault does not repeat the message.
                if (fault != null) { InteriorNotice(p, x, fault switch
                {
                    "no_spare" => $"No spare {RoomName(s, b)} in the cargo hold.",
                    "intact" => $"{RoomName(s, b)} is intact.",
                    _ => "That cannot be swapped here.",
                }); return false; }
                return true;
            case InteriorToolKind.Power:
                // b = the power group, v.X = its new priority.
                if (b is >= 0 and < (int)PowerGroup.LifeSupport + 1)
                {
                    // Any engineering point within ToolReach of the hands is enough; the group's
                    // target b is not tied to a particular panel.
                    var ep = x.Dc.Layout.EngineeringPoints.Any(e => ShipGeometry.V(e.Position).DistanceTo(hands) <= ToolReach);
                    if (!ep) { Notice(p, "Power routing is set at an engineering panel."); return false; }
                    InteriorAtmoPower(s).Power.SetPriority((PowerGroup)(byte)b, Mathf.RoundToInt(v.X));
                    // The reported priority is read back after SetPriority, so the message shows
                    // the value actually stored.
                    NotifyCrew(s, $"{p.Name} set {(PowerGroup)(byte)b} power priority to {InteriorAtmoPower(s).Power.Priority[b]}.");
                    return false;                                            // one-shot: nothing to hold
                }
                // A group number out of range falls through to false with no notice.
                break;
        }
        return false;
    }

    /// <summary>Sends a notice only when it differs from the last one this player got.</summary>
    private void InteriorNotice(SimPlayer p, ShipInteriorDc x, string text)
    {
        // The key is p.Index, not PlayerId. A different text replaces the stored one, so an
        // alternating pair of texts is shown each time.
        if (x.LastNotice.GetValueOrDefault(p.Index) != text) { Notice(p, text); x.LastNotice[p.Index] = text; }
    }

    private void StepInteriorToolSealSwap(SimPlayer p, SimShip s, ShipInteriorDc x, InteriorToolUse use, float dt)
    {
        // Progress keeps adding up across ticks, and the 0.001 margin below allows for float
        // rounding.
        use.Progress += dt;
        switch (use.Tool)
        {
            case InteriorToolKind.Seal:   // 3 s of sealant work
                if (use.Progress + 0.001f >= ToolCycle(InteriorToolKind.Seal))
                {
                    use.Progress = 0;
                    var noUse = x.Dc.Seal(use.Target, s.Cargo);   // null = patched or hole smaller
                    // The cargo is marked dirty after every seal attempt, whether or not sealant
                    // was used.
                    s.CargoDirty = true;
                    if (noUse == null)
                    {
                        bool patched = !x.Dc.Rooms[use.Target].Breach;
                        Notice(p, patched ? $"Breach in {RoomName(s, use.Target)} sealed." : "Sealant applied: the hole is smaller.");
                        // If the hole has only shrunk, the tool stays registered and the next
                        // cycle keeps sealing without a new hold.
                        if (!patched) break;
                    }
                    else InteriorNotice(p, x, noUse == "no_sealant" ? "No sealant (polymer) or repair kits aboard." : "No breach there.");
                    _tools.Remove(p.PlayerId);   // a second pass needs a fresh hold
                }
                break;
            case InteriorToolKind.Swap:
                if (use.Progress + 0.001f < ToolCycle(InteriorToolKind.Swap)) break;
                use.Progress = 0;
                // The hold ends before the install, so it is over whether the swap works or fails.
                _tools.Remove(p.PlayerId);
                var fresh = ComponentSwap.Install(s.Runtime.Grid, s.Runtime, use.Target, s.Cargo, out var fault);
                if (fresh == null)
                {
                    InteriorNotice(p, x, fault == "not_attached"
                        ? "Nothing to mount the spare on: repair the structure around it first." : "Swap failed.");
                    break;
                }
                s.CargoDirty = true;
                // Install may return a different runtime, which then replaces the ship's own.
                if (fresh != s.Runtime) s.Runtime = fresh;
                RefreshShip(s);
                BroadcastModuleStates(s);
                // The new part's damage-control record is reset to no flags and full health.
                if (x.Dc.Components.TryGetValue(use.Target, out var cl)) { cl.Flags = default; cl.LastFrac = 1; }
                NotifyCrew(s, $"{p.Name} installed a new {RoomName(s, use.Target)}.");
                break;
        }
    }

    /// <summary>
    /// AtmoPower is whatever PrepareInteriorAtmoPower last attached to this interior.
    /// </summary>
    private bool InteriorAtmoPowerDirty(ShipInteriorDc x) => _atmoPower.Count > 0 && x.AtmoPower is { } p && (p.AtmoChanges.Count > 0 || p.PowerChanged);

    /// <summary>Collects this tick's changed atmosphere rows and the power state for the
    /// interior sends.</summary>
    private void PrepareInteriorAtmoPower(SimShip s, ShipInteriorDc x)
    {
        var atmoPower = InteriorAtmoPower(s);
        x.AtmoPower = atmoPower;
        atmoPower.AtmoChanges.Clear();
        foreach (var (slot, r) in x.Dc.Rooms)
        {
            var nv = DamageControl.PackAtmosphere(r);
            // Only rooms whose packed atmosphere differs from the last one sent are added, each
            // with its breach point.
            if (atmoPower.SentAtmo.TryGetValue(slot, out var ov) && ov == nv) continue;
            atmoPower.AtmoChanges.Add((slot, nv, ShipGeometry.V(r.BreachPoint)));
            atmoPower.SentAtmo[slot] = nv;
        }
        var pri = atmoPower.Power.Priority;
        var sat = atmoPower.Power.Satisfaction;
        // The power snapshot is four priorities cast to bytes, then four quantized satisfactions,
        // covering groups 0 to 3.
        var np = ((byte)pri[0], (byte)pri[1], (byte)pri[2], (byte)pri[3], DamageControl.Q(sat[0]), DamageControl.Q(sat[1]), DamageControl.Q(sat[2]), DamageControl.Q(sat[3]));
        atmoPower.PowerChanged = np != atmoPower.SentPower; atmoPower.SentPower = np;
    }

    /// <summary>
    /// PrepareInteriorAtmoPower also clears the change rows at its start, so they are cleared at
    /// both ends of the send.
    /// </summary>
    private static void ClearInteriorAtmoPowerDirty(ShipInteriorDc x)
    {
        if (x.AtmoPower is { } p) { p.AtmoChanges.Clear(); p.PowerChanged = false; }   // tick end
    }
}
