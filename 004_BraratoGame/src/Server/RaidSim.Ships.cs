using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core.Gameplay;
using Brarato.Core.Interior;
using Brarato.Core.Loot;
using Brarato.Core.Ships;
using Brarato.Game.Sim;
using Godot;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;

namespace Brarato.Game.Server;

public sealed partial class RaidSim : IServerTransportHandler
{
    private void SpawnPlayers()
    {
        // Index is one more than the player count before this insert.
        foreach (var p in Manifest.Players)
            Players[p.PlayerId] = new SimPlayer
                { PlayerId = p.PlayerId, Name = p.Name, Index = (ushort)(Players.Count + 1), PartyId = p.PartyId };
        int si = 0;
        foreach (var m in Manifest.Ships)
        {
            // Ships cycle through the spawn points; each full wrap pushes the next row 120 m along
            // +Z. With 4 spawns, the fifth ship (si = 4) uses spawn 0 at z + 120.
            var pos = World.PlayerSpawns[si % World.PlayerSpawns.Count] + new Vector3(0, 0, si / World.PlayerSpawns.Count * 120f);
            si++;
            // Ships start facing the world origin.
            var basis = Basis.LookingAt(-pos.Normalized(), Vector3.Up); var rot = basis.GetRotationQuaternion();
            var spawnLandmark = Args.Get("--dev-spawn-landmark");
            bool atLandmark = false;
            if (spawnLandmark != null)
            {
                var o = World.Pois.FirstOrDefault(o => o.Kind.ToString() == spawnLandmark);
                // A default entry, meaning no matching kind, has a null Name, so the landmark
                // spawn is skipped.
                if (o.Name != null)
                {
                    var outward = (World.PlayerSpawns[0] - o.Pos).Normalized(); // toward the first spawn
                    // si is already incremented here, so ships are staggered 60, 120, 180… m along
                    // X and sit 120 m below the landmark, 650 m outside its radius.
                    pos = o.Pos + outward * (o.Radius + 650f) + new Vector3(si * 60f, -120f, 0f);
                    basis = Basis.LookingAt((o.Pos - pos).Normalized(), Vector3.Up);
                    rot = basis.GetRotationQuaternion();
                    atLandmark = true;
                }
            }
            if (!atLandmark && Args.Has("--dev-spawn-field"))
            {
                // Perf/demo baseline: ships spawn inside a field, so that scene is exercised cheaply.
                if (DevFieldSpawn(si) is var pair && pair.HasValue) (pos, rot) = pair.Value;
            }
            var ship = CreateShip(m.Blueprint, m.ModuleHp, pos, rot);
            // You spawn onto the mission, not into a fight.
            ship.ProtectedUntil = 15f;
            ship.ShipId = m.ShipId; ship.OwnerId = m.OwnerId; ship.Name = m.Name;
            // Cargo and ammo entries add up, so a repeated item id in the manifest sums its
            // counts.
            foreach (var c in m.Cargo) ship.Cargo[c.ItemId] = ship.Cargo.GetValueOrDefault(c.ItemId) + c.Count;
            foreach (var c in m.Ammo) ship.Ammo[c.ItemId] = ship.Ammo.GetValueOrDefault(c.ItemId) + c.Count;
            // Crew whose player is not in the manifest are ignored. If a player is listed on
            // several ships, the last one wins.
            foreach (var cr in m.Crew)
                if (Players.TryGetValue(cr.PlayerId, out var pl)) { pl.AssignedShip = m.ShipId; pl.AssignedStation = cr.Station; }
        }
        // Owners with no assigned seat captain their own ship.
        foreach (var m in Manifest.Ships)
            if (Players.TryGetValue(m.OwnerId, out var pl) && pl.AssignedShip == null) { pl.AssignedShip = m.ShipId; pl.AssignedStation = CrewStation.Captain; }
    }

    public SimShip CreateShip(Blueprint bp, IReadOnlyDictionary<int, float> hp, Vector3 pos, Quaternion rot)
    {
        var rt = new ShipRuntime(bp, GameData.Modules, hp);
        var s = new SimShip { Id = NewId(), Blueprint = bp, Runtime = rt, ArrivalUntil = Time + 1f };
        s.State = new FlightState { Position = pos.N(), Orientation = rot.N() };
        s.Power = PowerHeatState.Initial(rt.Stats);
        s.Com = rt.Stats.CenterOfMass.V();
        // Com was just set from the same stats, so the pose is not shifted at creation.
        RefreshShip(s, keepPose: false);
        Ships[s.Id] = s;
        return s;
    }

    /// <summary>Recompute center of mass, radius, weapons and interior after module changes.</summary>
    public void RefreshShip(SimShip s, bool keepPose = true)
    {
        // CoM can move mid-flight — re-anchor the hull so it stays put.
        var com = s.Runtime.Stats.CenterOfMass.V();
        // Example: the CoM moves 2.5 m forward in local space, so the state position moves by
        // Basis times that delta. The hull's world placement stays unchanged.
        if (keepPose) s.State.Position += (s.Basis * (com - s.Com)).N(); // local com delta the same in world
        s.Com = com;
        float r = 1f; s.Weapons.Clear();
        // Radius = bounding sphere around the center of mass.
        foreach (var m in s.Runtime.Modules.Values)
        {
            var info = m.Info;
            var cell = info.CenterMeters(2.5f).V();
            // Cells are 2.5 m. A module whose center is 5 m from the CoM, with rotated size 2x1x1
            // cells, reaches 5 + √6·1.25 ≈ 8.06 m. The radius never drops below 1 m.
            r = Mathf.Max(r, (cell - s.Com).Length()
                + info.RotatedSize.V().Length() * 2.5f * 0.5f);
            if (m.Definition.WeaponId is { } wid && GameData.Content.Weapons.TryGetValue(wid, out var wd))
                { var fwd = Directions.ToVector3(info.Forward).V();
                  // The muzzle sits half the module's extent along its forward axis, plus 0.5 m,
                  // ahead of the cell center. A module 3 cells long gives 3·2.5·0.5 + 0.5 = 4.25
                  // m.
                  s.Weapons.Add(new SimWeapon { Slot = m.Slot, Def = wd, Turret = info.Forward != Direction.Up, LocalForward = fwd,
                      Utility = m.Definition.HasTag("tractor") || m.Definition.HasTag("salvage") || m.Definition.HasTag("mining") || m.Definition.HasTag("ewar"),
                      LocalMuzzle = cell + fwd * ((info.RotatedSize.V() * fwd.Abs()).Length() * 2.5f * 0.5f + 0.5f) }); }
        }
        s.Radius = r;
        // The interior is rebuilt on every refresh. SlotSealed reads the live damage-control and
        // base state at query time.
        s.Interior = new InteriorGrid(s.Runtime.Grid, s.Runtime.Modules.Keys)
            { SlotSealed = slot => RoomSealed(s, slot) };
    }

    public void Step()
    {
        // After the end, the clock and tick count stop advancing.
        if (Ended) return;
        TickCount++;
        Time += Dt;
        // Polling before ships step lets inputs received this tick be consumed this tick.
        Transport?.Poll(this);
        CheckPendingPeers();
        if (_devDestroyOwn > 0) DevDestroyOwn();

        var t0 = Stopwatch.GetTimestamp();
        // Iterate a copy because stepping can add or remove ships. Removed ones are skipped below.
        foreach (var s in Ships.Values.ToList())
        {
            if (!Ships.ContainsKey(s.Id)) continue;
            // AI ships freeze entirely in peaceful dev mode.
            if (s.Brain != null && _devPeaceful) continue;
            if (BaseSkipStep(s)) continue; // posts hold their station — no drift
            StepShip(s);
        }
        var t1 = Stopwatch.GetTimestamp();
        StepProjectiles();
        StepFlares();
        var t2 = Stopwatch.GetTimestamp();
        StepCollisions();
        var t3 = Stopwatch.GetTimestamp();
        StepHazards();
        StepLootAndSalvage();
        StepSystems();
        StepInteriorDamage();
        StepArmor();
        StepExtraction();
        StepLateWave();
        StepBases();
        StepRange();
        StepCrew();
        var t4 = Stopwatch.GetTimestamp();
        // Buckets: 0 ships, 1 projectiles and flares, 2 collisions, 3 everything after.
        PhaseTicks[0] += t1 - t0; PhaseTicks[1] += t2 - t1; PhaseTicks[2] += t3 - t2; PhaseTicks[3] += t4 - t3;

        if (TickCount % 3 == 0) SendSnapshots(); // 20 Hz
        if (Time >= _nextCheckpoint)
        {
            // Advancing from the schedule rather than from Time keeps checkpoints on fixed 60 s
            // marks.
            _nextCheckpoint += 60;
            CheckpointReady?.Invoke(BuildCheckpoint());
        }
        CheckEnd();
        // Flush last, so everything queued this tick, including snapshots, goes out together.
        Transport?.Flush();
    }

    // ------------------------------------------------------------------ ship integration

    private void StepShip(SimShip s)
    {
        var stats = FlightStatsOf(s);
        var input = default(FlightInput);
        FlightAssist assist = s.Assist;
        bool peerStale = false; int devSkip = 0;
        // Debris gets no input, so it only coasts.
        if (s.IsDebris) assist = FlightAssist.Off; // wrecks drift
        else if (s.Brain != null)
        {
            s.Brain.Think(this, s);
            input = s.Brain.Input;
            assist = s.Brain.Assist;
        }
        else if (s.Pilot is { } pilot && Players.TryGetValue(pilot, out var pp) && pp.Connected)
        {
            // Wait for the input queue to fill before the first step. After that, a
            // momentarily-late step holds the last input; only a sustained gap
            // (more than 6 steps) lets the queue drain one input per step.
            // On a severe backlog, `devSkip` applies one extra queued input this tick.
            if (!s.InputPrimed && s.Inputs.Count >= 3) s.InputPrimed = true;
            // An empty queue drops priming, so three inputs must queue again before normal
            // stepping resumes.
            if (!s.InputPrimed || s.Inputs.Count == 0)
            {
                s.InputPrimed = false;
                InputHolds++;
                // Hold: up to 6 late steps carry the last input. Past that, let the
                // queue run until delivery catches up.
                if (++s.InputStarved <= 6) peerStale = true;
                else if (s.Inputs.Count > 0) s.Input = s.Inputs.Dequeue();
                else if (pp.LastInputSeq != 0) s.InputDebt++; // owe a step, skipped once inputs arrive
            }
            else
            {
                s.InputStarved = 0;
                // Pay off owed steps by dropping queued inputs, keeping at least one.
                while (s.InputDebt > 0 && s.Inputs.Count > 1) { s.Inputs.Dequeue(); s.InputDebt--; }
                s.Input = s.Inputs.Dequeue();
                // Example: after the dequeue, 6 inputs remain, so one extra input is stepped this
                // tick.
                devSkip = s.Inputs.Count > 5 ? 1 : 0; // severe backlog: apply one extra input
            }
            // On a hold, s.Input is unchanged, so the last applied sequence is acknowledged again.
            s.AckSeq = s.Input.Seq;
            input.Translate = s.Input.Translate.N();
            input.Rotate = s.Input.Rotate.N();
            input.Brake = (s.Input.Flags & PilotFlags.Brake) != 0;
        }
        else
        {
            // No connected pilot: an unpiloted ship brakes unless it is extracting.
            input.Brake = s.Pilot == null && !s.Extracting;
            // Only a ship with no pilot at all brakes and switches to MouseFlight. A disconnected
            // pilot's ship keeps its own assist and does not brake.
            assist = s.Pilot == null ? FlightAssist.MouseFlight : assist;
            if (_devSpinUnmanned && s.Pilot == null && !s.IsNpc)
            {
                // Perf repro: unmanned player ships spin.
                input.Brake = false;
                input.Translate = new System.Numerics.Vector3(0, 0, -0.5f);
                input.Rotate = new System.Numerics.Vector3(0.15f, 0.45f, 0.2f);
            }
        }
        // This also clears Brake, so a player ship without a pilot station coasts.
        if (!s.Runtime.HasPilotStation && !s.IsNpc) input = default; // nobody at the helm
        TowOverride(s, ref input, ref assist, peerStale);
        // AI ships take boost from their brain and players from the Boost flag. Either way it
        // needs CanBoost, and debris never boosts.
        bool boost = !s.IsDebris && (s.Brain?.Boost ?? (s.Pilot != null && (s.Input.Flags & PilotFlags.Boost) != 0)) && s.Power.CanBoost;
        // The thruster count changes with module loss. Resizing resets every throttle to zero.
        if (s.Throttles.Length != stats.Thrusters.Count) s.Throttles = new float[stats.Thrusters.Count];
        // A held (stale) step skips flight integration, so the ship keeps its state this tick.
        if (!peerStale)
        {
            s.Telemetry = GameFlight.Step(ref s.State, input, stats, assist, Dt, boost,
                s.IsDebris ? 0 : s.Power.PowerSatisfaction * InteriorEnginePower(s), s.Throttles);
            // Backlog: step the extra queued inputs this tick.
            for (int k = 0; k < devSkip && s.Inputs.Count > 0; k++)
            {
                s.Input = s.Inputs.Dequeue();
                s.AckSeq = s.Input.Seq;
                input.Translate = s.Input.Translate.N(); input.Rotate = s.Input.Rotate.N();
                input.Brake = (s.Input.Flags & PilotFlags.Brake) != 0;
                FrameCatchUp(s, ref input, ref assist);
                // Only the player input path sets devSkip, so the brain's boost is not consulted
                // here.
                bool boost2 = !s.IsDebris && s.Power.CanBoost && (s.Input.Flags & PilotFlags.Boost) != 0;
                s.Telemetry = GameFlight.Step(ref s.State, input, stats, assist, Dt, boost2,
                    s.IsDebris ? 0 : s.Power.PowerSatisfaction * InteriorEnginePower(s), s.Throttles);
            }
        }

        s.InvalidateXform();
        FrameAfterFlight(s);

        // Throttle in [0,1]: thrust output fraction.
        s.Throttle = Mathf.Clamp(s.Telemetry.ThrustOutputFraction, 0, 1);

        // Weapons.
        float heatProduced = 0, powerUsed = 0;
        StepWeapons(s, ref heatProduced, ref powerUsed);
        // Full thrust adds 0.4 to the base demand. Half thrust adds 0.2.
        float powerDemand = (s.Brain != null ? RaidSim.GuideSlew : s.PowerLoad) + 0.4f * s.Telemetry.ThrustOutputFraction;
        PowerHeatSimulation.Step(ref s.Power, stats, powerDemand, Dt, heatProduced, powerUsed, boost);

        // Module runtime, scaled by the interior's shield power.
        if (s.Runtime.Tick(Dt * InteriorShieldPower(s)))
        {
            // keepPose defaults to true here, so a CoM shift does not move the hull.
            RefreshShip(s); // module states changed: refresh derived stats
            BroadcastModuleStates(s); // send the changed module states
        }
    }

    // ------------------------------------------------------------------ queries

    public IEnumerable<SimPlayer> CrewOf(SimShip s) => Players.Values.Where(p => p.ShipEntity == s.Id && p.Outcome == null);

    /// <summary>
    /// Wrecks are excluded. The first live match wins.
    /// </summary>
    public SimShip? ShipByShipId(Guid id) => Ships.Values.FirstOrDefault(s => s.ShipId == id && !s.IsDebris);

    /// <summary>
    /// The first gate in World.Gates order wins, and the radius boundary counts as inside.
    /// </summary>
    public bool InGate(SimShip s, out Gate gate)
    {
        foreach (var g in World.Gates)
            if ((g.Pos - s.Pos).Length() <= g.Radius) { gate = g; return true; }
        gate = default;
        return false;
    }

    /// <summary>A slot counts as sealed when its interior room is sealed or a base locks it.</summary>
    private bool RoomSealed(SimShip s, int slot)
        => (_idc.TryGetValue(s.Id, out var st) && st.Dc.Rooms.TryGetValue(slot, out var rm) && rm.Sealed)
           || BaseRoomLocked(s, slot);

    // ---- condition ledger
    private List<float> DroneConds(SimShip s, string item)
    {
        if (!_droneConditions.TryGetValue(s.Id, out var byItem))
            _droneConditions[s.Id] = byItem = [];
        if (!byItem.TryGetValue(item, out var list)) byItem[item] = list = [];
        // The ledger holds at most one condition per counted unit; entries beyond the
        // cargo count are dropped.
        var count = s.Cargo.GetValueOrDefault(item);
        // Example: cargo 2 and 3 entries, so the last entry is dropped. A zero count empties the
        // list.
        if (list.Count > count) list.RemoveRange(count, list.Count - count);
        return list;
    }

    /// <summary>Read the spawn manifest's damaged drone conditions into the ledger, once.</summary>
    private void ReadManifestDroneConditions()
    {
        if (_droneManifestRead) return;
        // The flag is set before reading, so ships not yet spawned now are never read later.
        _droneManifestRead = true;
        foreach (var ms in Manifest.Ships)
        {
            var home = ShipByShipId(ms.ShipId);
            if (home == null) continue; // conditions live on the spawned ship's ledger
            // Conditions of 0.999 and above count as pristine. Each damaged unit gets its own
            // entry.
            foreach (var c in ms.Cargo.Where(c => c.Condition < 0.999f && DroneCat.ForItem(c.ItemId) != null))
                for (int i = 0; i < c.Count; i++) DroneConds(home, c.ItemId).Add(c.Condition);
        }
    }

    /// <summary>Take one unit's condition for launch: while uncounted units remain (or none
    /// are recorded) a fresh drone (1.0) launches; otherwise the best recorded condition leaves.</summary>
    private float TakeDroneCondition(SimShip s, string item)
    {
        var list = DroneConds(s, item);
        // Example: cargo 3 with 1 recorded entry means an unrecorded unit remains, so 1.0 is
        // returned.
        if (s.Cargo.GetValueOrDefault(item) > list.Count || list.Count == 0) return 1f; // fresh
        // The first of equal maxima is taken.
        int hi = list.IndexOf(list.Max());
        float c = list[hi];
        list.RemoveAt(hi);
        return c;
    }

    /// <summary>Store a recovered drone back into cargo, recording its condition when damaged.</summary>
    private void StoreRecoveredDrone(SimShip mom, SimDrone d)
    {
        var stack = DroneRules.ToItem(d.Core); var item = d.Core.Definition.ItemId;
        // The count is raised before DroneConds trims to it, so the entry added next survives.
        mom.Cargo[item] = mom.Cargo.GetValueOrDefault(item) + 1;
        if (stack is { Condition: < 0.999f } st) DroneConds(mom, item).Add(st.Condition);
    }

    /// <summary>Build the current cargo as stacks: one stack of pristine units per item,
    /// then one stack per damaged drone with its condition.</summary>
    public List<ItemStack> CargoStacks(SimShip s)
    {
        var stacks = new List<ItemStack>();
        // Ordinal order keeps the stack list stable across runs.
        foreach (var (id, count) in s.Cargo.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // DroneConds creates ledger entries, so it is called only for items already tracked.
            var conds = _droneConditions.TryGetValue(s.Id, out var byItem) && byItem.ContainsKey(id)
                ? DroneConds(s, id) : [];
            // every counted unit is represented
            if (count - conds.Count > 0) stacks.Add(new ItemStack(id, count - conds.Count)); // pristine add (1.00 implicit)
            stacks.AddRange(conds.Select(c => new ItemStack(id, 1, MathF.Round(c, 3))));
        }
        return stacks;
    }

    /// <summary>Drone catalog from the game content.</summary>
    private static DroneCatalog DroneCat => GameData.Content.Drones;

    public IEnumerable<ModuleState> DroneBays(SimShip s) =>
        s.Runtime.Modules.Values.Where(m => m.IsOperational && m.Definition.HasTag("drones"));

    /// <summary>Stocked drone units in cargo, capped by the ship's drone capacity. Drone items
    /// are listed in ordinal id order.</summary>
    public int DronesInBays(SimShip s) => Math.Min(DroneItems(s).Sum(kv => kv.Value), s.Runtime.Stats.DroneCapacity);
    /// <summary>
    /// Ordinal order matches CargoStacks.
    /// </summary>
    private IEnumerable<KeyValuePair<string, int>> DroneItems(SimShip s)
        => s.Cargo.Where(kv => kv.Value > 0 && DroneCat.ForItem(kv.Key) != null).OrderBy(kv => kv.Key, StringComparer.Ordinal);
    public int DroneOperators(SimShip s) => CrewOf(s).Count(o => o.Connected && o.SeatStation == CrewStation.Drones);
    public int DronesOut(SimShip s) => Drones.Values.Count(d => d.Mothership == s.Id);

    /// <summary>Only a connected crew member at the drone station, with no outcome yet,
    /// commands the ship's drones.</summary>
    public bool CanCommandDrones(SimPlayer p, SimShip s) =>
        p.ShipEntity == s.Id && p.Outcome == null && p.SeatStation == CrewStation.Drones && p.Connected;

    // --------------------------------------------------------- drone dispatch

    /// <summary>The reason a launch is blocked; a ship without an operational drone bay is
    /// blocked first.</summary>
    public string DroneLaunchBlock(SimShip s) =>
        DroneBays(s).Any()
            ? DroneRules.CanLaunch(s.Runtime.Stats, DroneCat, DroneOperators(s), DronesOut(s), DronesInBays(s))
            : "no_drone_bay";

    /// <summary>Player-facing text for a launch block code.</summary>
    public static string DroneReasonText(string code) => code switch
    {
        "no_drone_bay" => "no operational drone bay",
        "no_operator" => "nobody at the drone station",
        "no_drones_loaded" => "no drones in the bay (drone items in cargo)",
        "control_limit" => "control limit reached (4 drones per operator, bay capacity)",
        _ => code,
    };

    private void DroneCommand(SimPlayer p, SimShip s, DroneCmd cmd, int target, Vector3 point)
    {
        if (!CanCommandDrones(p, s)) { Notice(p, "Drone control needs the drone station."); return; }
        if (cmd == DroneCmd.Launch)
        {
            // Target 0 launches as many as allowed. Otherwise one drone, with target - 1 as the
            // first argument. A zero launch with no reason reads as no drones loaded.
            var n = LaunchDrones(s, target - 1, target == 0 ? int.MaxValue : 1, out var block);
            Notice(p, n > 0 ? $"Launching {n} drone{(n > 1 ? "s" : "")}." : "Cannot launch: " + DroneReasonText(block ?? "no_drones_loaded") + ".");
            return;
        }
        // Each order is sent only to drones able to carry it out. Unknown commands become Return.
        var (kind, able) = cmd switch
        {
            DroneCmd.Recall => (DroneCommandKind.Recall, (Func<SimDrone, bool>)(_ => true)),
            DroneCmd.Attack => (DroneCommandKind.Attack, d => d.Weapon != null),
            DroneCmd.Salvage => (DroneCommandKind.Salvage, d => d.Core.Definition.SalvageRate > 0),
            DroneCmd.Repair => (DroneCommandKind.Repair, d => d.Core.Definition.RepairRate > 0),
            DroneCmd.Scout => (DroneCommandKind.Scout, _ => true),
            _ => (DroneCommandKind.Return, _ => true),
        };
        // Attack needs another live ship, and salvage needs a wreck. Repair with 0 or the own id
        // means the mothership; otherwise it needs a live non-NPC ship.
        bool targetOk = kind switch
        {
            DroneCommandKind.Attack => Ships.TryGetValue(target, out var th) && !th.IsDebris && th.Id != s.Id,
            DroneCommandKind.Salvage => Ships.TryGetValue(target, out var w) && w.IsDebris,
            DroneCommandKind.Repair => target == 0 || target == s.Id
                || (Ships.TryGetValue(target, out var f) && !f.IsNpc && !f.IsDebris),
            _ => true,
        };
        var drones = Drones.Values.Where(d => d.Mothership == s.Id && able(d)).ToList();
        // "No capable drone" is reported before "invalid target".
        if (!targetOk || drones.Count == 0) { Notice(p, drones.Count == 0 ? "No launched drone can do that." : "Drone order rejected: invalid target."); return; }
        // A point within 1 m of the origin counts as unset, so scouts fly 1500 m ahead of the
        // ship.
        var aim = kind == DroneCommandKind.Scout && point.LengthSquared() < 1 ? s.Pos + s.Basis * Vector3.Forward * 1500 : point;
        // A repair target of 0 resolves to the mothership. Negative targets clamp to 0.
        foreach (var d in drones) d.Core.Command = new DroneCommand(kind, (ulong)Math.Max(0, kind == DroneCommandKind.Repair && target == 0 ? s.Id : target), aim.N());
    }
}
