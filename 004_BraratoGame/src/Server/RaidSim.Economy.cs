/*
 * Runs the raid's per-tick economy and interior work. It drifts loot containers, handles tractor
 * pulls, salvages wrecks and salvage sites, and mines asteroids. It also handles loot pickup,
 * repairs, sensor pings, the extraction-gate charge, and the interior byte sections sent to a
 * client. Most item gains add to a ship's Cargo, set CargoDirty and add the item's BaseValue to
 * LootValue. Extraction is a state machine: StartExtract arms it, StepExtraction advances ExtractT
 * each tick, ExtractionDamage penalizes or cancels it, and Extract removes the ship and ends the
 * raid for its players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Asteroid = Brarato.Game.Sim.Asteroid;
using Brarato.Core.Interior;
using Brarato.Core.Loot;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

public sealed partial class RaidSim
{
    /// <summary>
    /// Appends to _iw a section count byte, then each section as an id byte, a u16 length and the
    /// payload. Section 1 holds room atmosphere: every room when full, otherwise only the changes
    /// from InteriorAtmoPower. Section 2 holds power and is written only when full or when power
    /// changed. Section 3 holds the suit tank and is always written. An empty section 1 is left
    /// out, and the count reflects that.
    /// </summary>
    private void WriteInteriorSections(SimShip s, ShipInteriorDc x, SimPlayer p, bool full)
    {
        var atmoPower = InteriorAtmoPower(s);
        var sections = new List<(byte id, byte[] bytes)>();
        var pw = new ByteWriter(1024);
        var changed = full ? x.Dc.Rooms.Select(kv => (kv.Key, DamageControl.PackAtmosphere(kv.Value), ShipGeometry.V(kv.Value.BreachPoint))).ToList()
                           : atmoPower.AtmoChanges.Select(c => (c.Item1, c.Item2, c.Item3)).ToList();
        if (changed.Count > 0)
        {
            pw.U16((ushort)changed.Count);
            // Each room writes a u16 id and four atmosphere bytes. The breach Vec3 follows only
            // when the third byte is nonzero, so a reader must test that byte before reading a
            // vector.
            foreach (var (rid, a, breach) in changed) { pw.U16((ushort)rid); pw.U8(a.Item1); pw.U8(a.Item2); pw.U8(a.Item3); pw.U8(a.Item4); if (a.Item3 > 0) pw.Vec3(breach); }
            sections.Add((1, pw.ToArray()));
        }
        if (full || atmoPower.PowerChanged)
        {
            // pw is reset before each later section, so every payload holds only its own bytes.
            pw.Reset(); for (int i = 0; i < 4; i++) { pw.U8((byte)atmoPower.Power.Priority[i]); pw.U8(DamageControl.Q(atmoPower.Power.Satisfaction[i])); }
            pw.F32(atmoPower.Power.Available); sections.Add((2, pw.ToArray()));
        }
        // The suit tank is divided by 90 before quantizing, so a tank of 90 or more maps to the
        // top of the range.
        pw.Reset(); pw.U8(DamageControl.Q(SuitTank(p) / 90f)); sections.Add((3, pw.ToArray()));

        _iw.U8((byte)sections.Count);
        foreach (var (id, bytes) in sections) { _iw.U8(id); _iw.U16((ushort)bytes.Length); foreach (var b in bytes) _iw.U8(b); }
    }

    private void StepBreachDrift()
    {
        // Drift applies only to players on foot aboard a ship that still exists and has an _idc
        // entry. Players with an outcome, seated players and players in EVA are skipped.
        foreach (var p in Players.Values)
        {
            if (p.Outcome != null || p.SeatSlot >= 0 || p.ShipEntity == 0) continue;
            if (!Ships.TryGetValue(p.ShipEntity, out var s) || !_idc.ContainsKey(s.Id)) continue;
            CrewGravity.ApplyDrift(ref p.Crew, s.Interior, Dt);
        }
    }

    public bool InteriorDriftOk(SimShip s, Vector3 from, Vector3 to, float dt)
    {
        var g = CrewGravity.Drift(s.Interior, from);
        var mag = g.Length();
        // Pulls below 0.05 accept any move, which also avoids dividing by a near-zero magnitude.
        if (mag < 0.05f) return true;
        // Movement against the drift pull (along -g) may not exceed (5.4 - pull) m/s × max(dt, Dt),
        // plus 0.02 slack. At a pull of 2.4 the budget is 3.0 × max(dt, Dt). At 5.4 or more only
        // the slack is left. Max(dt, Dt) keeps a tiny dt from shrinking the budget below one tick.
        var ok = (to - from).Dot(-g / mag) <= Mathf.Max(0f, 5.4f - mag) * Mathf.Max(dt, Dt) + 0.02f;
        if (!ok) BreachDriftRejects++;
        return ok;
    }

    private void StepLootAndSalvage()
    {
        // The loop iterates a snapshot, so a container can be removed mid-loop once Time passes
        // its Despawn or its items run out.
        foreach (var c in Containers.Values.ToList())
        {
            c.Pos += c.Vel * Dt;
            c.Vel *= 1f - Mathf.Min(1f, 0.05f * Dt); // slow drift decay
            if (Time > c.Despawn || c.Items.Count == 0) Containers.Remove(c.Id);
        }

        foreach (var s in Ships.Values.ToList())
        {
            // TractorTarget is matched first against container ids, then against debris ship ids.
            // The target is cleared if there is no operational tractor or the target is out of
            // TractorRange.
            if (s.TractorTarget != 0)
            {
                if (!HasModule(s, "tractor")) { s.TractorTarget = 0; NotifyCrew(s, "No operational tractor beam."); }
                else if (Containers.TryGetValue(s.TractorTarget, out var c) && c.Pos.DistanceTo(s.Pos) < TractorRange)
                {
                    var dir = s.Pos - c.Pos; var dist = dir.Length();
                    // The goal velocity is the ship's velocity plus a pull toward the ship of
                    // min(40, dist × 0.5) m/s. For example, 30 m away gives 15 m/s, and anything
                    // beyond 80 m is capped at 40. The blend factor is 2 × Dt per tick.
                    c.Vel = c.Vel.Lerp(s.Vel + dir / Mathf.Max(dist, 1f) * Mathf.Min(40f, dist * 0.5f), 0.05f * Dt * 40);
                    // Dirty is assigned rather than or-ed, so it is true only on ticks divisible
                    // by 20.
                    c.Dirty = TickCount % 20 == 0;
                }
                else if (Ships.TryGetValue(s.TractorTarget, out var d) && d.IsDebris && d.Pos.DistanceTo(s.Pos) < TractorRange)
                {
                    var dir = (s.Pos - d.Pos).Normalized();
                    // The acceleration is 60000 / max(mass, 500). A 1000 kg wreck gets 60 m/s²,
                    // and wrecks at 500 kg or lighter are capped at 120 m/s².
                    d.State.LinearVelocity += ShipGeometry.N(dir * (60000f / Mathf.Max(d.Runtime.Stats.Mass, 500f)) * Dt);
                }
                else s.TractorTarget = 0;
            }

            if (s.SalvageTarget != 0) StepSalvage(s);
        }
    }

    private static bool HasModule(SimShip s, string tag) => s.Runtime.Modules.Values.Any(m => m.IsOperational && m.Definition.HasTag(tag));

    private void StepSalvage(SimShip s)
    {
        // Salvage targets at or above 1 << 24 are salvage sites. Lower ids are debris ships.
        if (s.SalvageTarget >= 1 << 24) { StepSiteSalvage(s); return; }
        if (!HasModule(s, "salvage") || !Ships.TryGetValue(s.SalvageTarget, out var d) || !d.IsDebris || d.Pos.DistanceTo(s.Pos) > SalvageRange + d.Radius)
        { if (s.SalvageTarget != 0) NotifyCrew(s, "Salvage stopped (need an operational salvage tool within 150 m of wreckage)."); s.SalvageTarget = 0; return; }

        // Progress rises by Dt / 4, so one item is produced every 4 seconds of sim time, then
        // progress restarts at 0.
        s.SalvageProgress += Dt / 4f;
        if (s.SalvageProgress < 1) return;
        s.SalvageProgress = 0;

        // The lightest module is the one salvaged. Above half HP it yields its own item. Otherwise
        // it yields a hull fragment, or the module's own item if the fragment id is not in
        // content.
        var best = d.Runtime.Modules.Values.OrderBy(x => x.Definition.Mass).First();            // lightest = cheapest salvage
        var item = best.Hp > best.MaxHp * 0.5f ? best.Definition.ItemId : "salvage_hull_fragment"; // damaged → scrap
        if (!ItemExists(item)) item = best.Definition.ItemId;

        // Items missing from content count as volume 1 and value 0.
        float vol = GameData.Content.Items.TryGetValue(item, out var def) ? def.Volume : 1;
        // A full hold stops salvage before any item is added or the module is hit.
        if (s.CargoUsed() + vol > s.Runtime.Stats.CargoCapacity) { NotifyCrew(s, "Cargo hold full."); s.SalvageTarget = 0; return; }
        s.Cargo[item] = s.Cargo.GetValueOrDefault(item) + 1; s.CargoDirty = true;
        LootValue += def?.BaseValue ?? 0;
        ApplyHit(d, best.Slot, 1e9f, DamageType.Kinetic, s, d.Pos); // rip it off
        NotifyCrew(s, "Salvaged " + (def?.Name ?? item) + ".");
    }

    private static bool ItemExists(string id) => GameData.Content.Items.ContainsKey(id);

    private void TakeLoot(SimPlayer p, int containerId, int index, int count)
    {
        // BaseTakeLoot gets the first chance. If it handles the request, this path does nothing.
        if (BaseTakeLoot(p, containerId, index, count)) return;
        if (!Containers.TryGetValue(containerId, out var c) || index < 0 || index >= c.Items.Count) return;
        SimShip ship = null;
        // Aboard a ship, the container must be within LootReachShip plus the ship's radius. On EVA
        // (ShipEntity 0), the player must be within 6 m, and the loot goes to the nearest live
        // owned ship within 300 m. A nonzero ShipEntity that no longer exists leaves ship null.
        if (Ships.TryGetValue(p.ShipEntity, out var own)) { if (own.Pos.DistanceTo(c.Pos) <= LootReachShip + own.Radius) ship = own; }
        else if (p.ShipEntity == 0)
        {
            if (p.EvaPos.DistanceTo(c.Pos) <= 6.0f) ship = Ships.Values.Where(s => s.ShipId != Guid.Empty && !s.IsDebris && s.Pos.DistanceTo(p.EvaPos) < 300f).OrderBy(s => s.Pos.DistanceTo(p.EvaPos)).FirstOrDefault();
        }
        if (ship == null) { Notice(p, "Out of reach — get closer to the container."); return; }

        var it = c.Items[index];
        var take = Math.Min(count, it.Count);
        float vol = GameData.Content.Items.TryGetValue(it.ItemId, out var def) ? def.Volume : 1;
        var room = ship.Runtime.Stats.CargoCapacity - ship.CargoUsed();
        // The amount taken is clamped to whole units that fit. For example, 10 room with volume 3
        // and a stack of 5 takes 3. Zero-volume items skip the clamp.
        if (vol > 0) take = Math.Min(take, (int)(room / vol));
        if (take <= 0) { Notice(p, "Cargo hold full."); return; }
        // Ammo goes to the Ammo store only if some weapon uses it and this ship mounts such a
        // weapon. Otherwise it goes to Cargo.
        var ammoDest = GameData.Content.Weapons.Values.Any(w => w.AmmoItemId == it.ItemId) && ship.Weapons.Any(w => w.Def.AmmoItemId == it.ItemId) ? ship.Ammo : ship.Cargo;
        ammoDest[it.ItemId] = ammoDest.GetValueOrDefault(it.ItemId) + take;
        // A fully taken stack is removed, which shifts later indexes. A partly taken stack is
        // replaced with its reduced count.
        if (take >= it.Count) c.Items.RemoveAt(index);
        else c.Items[index] = it with { Count = it.Count - take };
        c.Dirty = true; ship.CargoDirty = true;
        LootValue += (def?.BaseValue ?? 0) * take;
        // Every crew member of the receiving ship gets the updated cargo, not only the looter.
        foreach (var member in CrewOf(ship)) SendCargo(member, ship);
    }

    /// <summary>
    /// Fast extraction takes 3 s, a ship with no gate id takes 30 s, and otherwise the gate's
    /// ChargeSeconds applies.
    /// </summary>
    public float GateCharge(SimShip s) => FastExtraction ? 3f : s.GateId < 0 ? 30f : World.Gates.FirstOrDefault(g => g.Id == s.GateId).ChargeSeconds;

    private void StartExtract(SimPlayer p, SimShip s)
    {
        if (!InGate(s, out var gate)) { Notice(p, "Not inside an extraction gate."); return; }
        if (!ExtractionPrecheck(p, s, gate)) return;
        // Only a ship that has jump-drive modules, none of them operational, is refused. A ship
        // with no jump-drive module passes this check.
        if (!s.Runtime.Modules.Values.Any(m => m.IsOperational && m.Definition.HasTag("jump_drive")))
        {
            if (s.Runtime.Modules.Values.Any(m => m.Definition.HasTag("jump_drive"))) { Notice(p, "Jump drive is damaged."); return; }
        }
        s.GateId = gate.Id;
        // ExtractPenaltyAt = -999 lets the first hit's time penalty apply at once.
        s.Extracting = true; s.ExtractT = 0; s.ExtractDamage = 0; s.ExtractPenaltyAt = -999;
        NotifyCrew(s, "Jump drive charging at " + gate.Name + " — hold position, avoid damage.");
        BroadcastExtraction(s);
    }

    private void ExtractionDamage(SimShip s, float hull)
    {
        // Damage accumulates over the charge. Once it reaches ExtractResetHpFraction × the summed
        // module MaxHp, the charge is cancelled. Otherwise at most one 2 s setback applies per 0.5
        // s, floored at 0. For example, ExtractT 5 with two hits 0.3 s apart ends at 3.
        s.ExtractDamage += hull;
        float totalHp = 0; foreach (var m in s.Runtime.Modules.Values) totalHp += m.MaxHp;
        if (s.ExtractDamage >= ExtractResetHpFraction * totalHp)
        { s.Extracting = false; s.ExtractT = 0; s.ExtractDamage = 0; NotifyCrew(s, "Jump drive charge interrupted by damage!"); BroadcastExtraction(s); }
        else if (Time - s.ExtractPenaltyAt >= 0.5f)
        { s.ExtractPenaltyAt = Time; s.ExtractT = Mathf.Max(0, s.ExtractT - 2.0f); BroadcastExtraction(s); }
    }

    private void StepExtraction()
    {
        // The loop iterates a snapshot because Extract removes ships from Ships.
        foreach (var s in Ships.Values.ToList())
        {
            if (!s.Extracting) continue;
            // Leaving the gate, or being inside a different gate than the one recorded, aborts the
            // charge.
            if (!InGate(s, out var g) || g.Id != s.GateId) { s.Extracting = false; s.ExtractT = 0; NotifyCrew(s, "Left the gate — jump aborted."); BroadcastExtraction(s); continue; }
            s.ExtractT += Dt;
            if (TickCount % 30 == 0) BroadcastExtraction(s);
            if (s.ExtractT >= GateCharge(s)) Extract(s);
        }
    }

    private void Extract(SimShip s)
    {
        // BeforeExtract can veto. Otherwise the ship is marked, kept in ExtractedShips only if it
        // has a ShipId, and removed from Ships before its players are ended and the removal is
        // broadcast. AfterExtract runs last.
        if (!BeforeExtract(s)) return;
        s.Extracting = false;
        s.Outcome = ShipOutcome.Extracted;
        if (s.ShipId != Guid.Empty) ExtractedShips[s.ShipId] = s;
        Ships.Remove(s.Id);
        foreach (var p in Players.Values.Where(p => p.ShipEntity == s.Id && p.Outcome == null).ToList())
        { p.Outcome = PlayerOutcome.Extracted; p.ExtractedOn = s.ShipId; SendRaidEnd(p, EndReason.Extracted, s.Name + " jumped out safely."); }
        BroadcastRemove(s.Id, false);
        Log.Info("raid", $"extracted: {s.Name} at {Time:0}s");
        AfterExtract(s);
    }

    private void RepairModule(SimPlayer p, SimShip s, int slot)
    {
        // A missing slot or a module at full HP costs no kit.
        if (!s.Runtime.Modules.TryGetValue(slot, out var m) || m.Hp >= m.MaxHp) { Notice(p, "Nothing to repair there."); return; }
        var kit = "repair_kit";
        if (s.Cargo.GetValueOrDefault(kit) <= 0) { Notice(p, "No repair kits in the cargo hold."); return; }
        // The key is removed at zero, so the hold never lists an empty kit stack.
        s.Cargo[kit]--; if (s.Cargo[kit] == 0) s.Cargo.Remove(kit);
        s.CargoDirty = true;
        // The amount restored comes from the kit item's RepairFor, or half of MaxHp if the item is
        // not in content.
        float restore = GameData.Content.Items.TryGetValue(kit, out var kd) ? kd.RepairFor(m.MaxHp) : m.MaxHp * 0.5f;
        s.Runtime.Repair(slot, restore);
        RefreshShip(s, true); BroadcastModuleStates(s);
        NotifyCrew(s, p.Name + " repaired " + m.Definition.Name + ".");
    }

    private void SensorPing(SimPlayer p, SimShip s)
    {
        // The cooldown is 10 s, keyed to the ship, so any crew member's ping blocks the others.
        if (s.SensorCooldown > Time) { Notice(p, $"Sensors recharging ({s.SensorCooldown - Time:0} s)."); return; }
        s.SensorCooldown = Time + 10;
        int ships = Ships.Values.Count(o => o.Id != s.Id && o.Pos.DistanceTo(s.Pos) < 12000);
        int cargo = Containers.Values.Count(c => c.Pos.DistanceTo(s.Pos) < 12000);
        Notice(p, $"Sensor sweep: {ships} contacts, {cargo} cargo signatures within 12 km.");
        foreach (var member in CrewOf(s))
            foreach (var o in Ships.Values.Where(o => o.Pos.DistanceTo(s.Pos) < 12000))
            {
                // Only members with an entry in _knownShips are sent spawns, and only for ships
                // they do not already know.
                if (_knownShips.TryGetValue(member.PlayerId, out var k) && !k.Contains(o.Id)) SendSpawn(member, o);
            }
        // AI brains within 6 km hear the ping at the pinger's position.
        foreach (var o in Ships.Values.Where(o => o.Brain != null && o.Pos.DistanceTo(s.Pos) < 6000)) o.Brain.OnNoise(s.Pos);
    }

    // ------------------------------------------------------------ salvage sites

    public SalvageSite? Site(int entityId)
    { var s = entityId >= 1 << 24 ? World.SalvageSites.FirstOrDefault(x => x.Id == entityId - (1 << 24)) : default; return s.Id > 0 ? s : null; }

    private void StepSiteSalvage(SimShip s)
    {
        // Site returns null for ids below 1 << 24 or when no site matches. It relies on an
        // unmatched lookup having Id 0.
        var site = Site(s.SalvageTarget);
        if (site == null || !HasModule(s, "salvage") || site.Value.Pos.DistanceTo(s.Pos) > SalvageRange + site.Value.Radius + s.Radius)
        { NotifyCrew(s, "Salvage stopped (need an operational salvage tool within 150 m of the salvage point)."); s.SalvageTarget = 0; return; }
        // Remaining charges live in SiteCharges under the entity id. The first visit falls back to
        // the site's initial Charges.
        int left = SiteCharges.TryGetValue(s.SalvageTarget, out var c) ? c : site.Value.Charges;
        if (left <= 0) { NotifyCrew(s, "Salvage point exhausted."); s.SalvageTarget = 0; return; }

        s.SalvageProgress += Dt / 4f;
        if (s.SalvageProgress < 1) return;
        s.SalvageProgress = 0;
        // The seed mixes the manifest seed with site.Id × 31 + used, so each charge of a site
        // rolls a fixed but different result. For example, site 2 uses 62 and then 63.
        int used = site.Value.Charges - left;
        var table = GameData.Content.LootTables.ContainsKey(site.Value.TableId) ? site.Value.TableId : "derelict_common";
        var rolled = RollLoot(table, DeterministicRng.Mix((ulong)Manifest.Seed, (ulong)(site.Value.Id * 31 + used)));
        var got = new List<string>();
        foreach (var it in rolled)
        {
            float vol = GameData.Content.Items.TryGetValue(it.ItemId, out var d) ? d.Volume : 1;
            // Volume is floored at 0.001 to avoid dividing by zero. Items that don't fit are
            // dropped, but later smaller ones can still fit.
            int take = Math.Min(it.Count, (int)Math.Floor((s.Runtime.Stats.CargoCapacity - s.CargoUsed()) / Math.Max(vol, 0.001f)));
            if (take <= 0) continue;
            s.Cargo[it.ItemId] = s.Cargo.GetValueOrDefault(it.ItemId) + take;
            LootValue += (d?.BaseValue ?? 0) * take;
            got.Add($"{d?.Name ?? it.ItemId} ×{take}");
        }
        s.CargoDirty = true;
        // A charge is spent even when nothing fit in the hold.
        SiteCharges[s.SalvageTarget] = left - 1;
        if (got.Count == 0) { NotifyCrew(s, "Cargo hold full."); s.SalvageTarget = 0; return; }
        NotifyCrew(s, $"Salvaged {string.Join(", ", got)} ({left - 1} left here).");
    }

    // ------------------------------------------------------------ asteroids

    public Sim.Asteroid? Rock(int id)
    {
        // The lookup is built once from World.Asteroids on first use, and later changes to that
        // list are not seen.
        _rockById ??= World.Asteroids.ToDictionary(a => a.Id);
        return _rockById.TryGetValue(id, out var r) ? r : null;
    }

    public Core.Gameplay.Asteroid CoreRockFor(int id)
    {
        if (!CoreRocks.TryGetValue(id, out var r))
        {
            // Each id gets a one-rock field generated from the manifest seed mixed with the id,
            // cached in CoreRocks, so the same id always yields the same rock.
            var rng = DeterministicRng.Mix((ulong)Manifest.Seed, (uint)id ^ 0x4D494E45u);
            r = Core.Gameplay.Mining.GenerateField(GameData.Content.RockTypes, rng, 1, 0, System.Numerics.Vector3.Zero)[0];
            CoreRocks[id] = r;
        }
        return r;
    }

    public RockType RockTypeOf(Core.Gameplay.Asteroid r) => GameData.Content.RockTypes[r.RockTypeId];

    /// <summary>0..1 of the rock left, by units (units remaining / units at creation).</summary>
    public static float RockLeftFraction(Core.Gameplay.Asteroid r)
    {
        // A shattered rock, or one with zero initial units, reports 0. For example, 10 remaining
        // of 40 gives 0.25.
        int initial = r.Initial.Values.Sum(); if (r.Shattered) return 0;
        return initial > 0 ? (float)r.RemainingUnits / initial : 0;
    }

    private void SetMining(SimShip s, int rock)
    {
        var x = Sys(s);
        // An unknown rock id clears mining. A valid one shows "aligning" until the next StepMining
        // overwrites the status.
        x.MineRock = Rock(rock) == null ? 0 : rock;
        x.MineStatus = x.MineRock == 0 ? "" : "aligning";
    }

    private void StepMining()
    {
        foreach (var s in Ships.Values)
        {
            if (!_sys.TryGetValue(s.Id, out var x) || x.MineRock == 0) continue;
            x.MineStatus = MineTick(s, x);
        }
    }

    /// <summary>
    /// The checks run in order: rock exists, not depleted, an operational mining weapon, range,
    /// aim, heat, then power. The first failure's status is returned and nothing is mined.
    /// </summary>
    private string MineTick(SimShip s, ShipSys x)
    {
        var rock = Rock(x.MineRock); if (rock == null) { x.MineRock = 0; return ""; }
        var core = CoreRockFor(rock.Value.Id);
        if (core.Depleted || core.Shattered) { x.MineRock = 0; NotifyCrew(s, "Asteroid depleted."); return "depleted"; }
        var w = s.Weapons.FirstOrDefault(w => s.Runtime.Modules.TryGetValue(w.Slot, out var m) && m.IsOperational && m.Definition.HasTag("mining"));
        if (w == null) return "no operational mining laser";

        var tf = s.Xform; var muzzle = tf * w.LocalMuzzle; var fwd = (tf.Basis * w.LocalForward).Normalized();
        var to = rock.Value.Pos - muzzle; var dist = to.Length();
        // Range is measured to the rock's surface, not its centre.
        if (dist - rock.Value.Radius > w.Def.Range) return $"out of range ({dist - rock.Value.Radius:0} m > {w.Def.Range:0} m)";
        float angle = Mathf.RadToDeg(fwd.AngleTo(to));
        // The aim tolerance is the weapon arc plus the rock's angular radius plus 6°. For example,
        // a 5° arc and radius 50 at 500 m gives about 16.7°.
        float tol = w.Def.ArcDegrees + Mathf.RadToDeg(Mathf.Atan2(rock.Value.Radius, Mathf.Max(dist, 1f))) + 6f;
        if (angle > tol) return "point the mining laser at the rock";
        if (s.Power.Overheated) return "overheated";
        float need = w.Def.EnergyPerShot * w.Def.FireRate * Dt;
        // Mining is blocked only when the battery cannot cover this tick and supply is also short.
        if (s.Power.BatteryCharge < need && s.Power.PowerSatisfaction < 0.999f) return "no power";

        // Partial power scales mining time, but never below a quarter rate.
        float effDt = Dt * Mathf.Clamp(s.Power.PowerSatisfaction, 0.25f, 1f);
        float room = Mathf.Max(0, s.Runtime.Stats.CargoCapacity - s.CargoUsed());
        var tick = Core.Gameplay.Mining.Mine(core, RockTypeOf(core), w.Def, effDt, room, GameData.Content.Items);
        // The battery is floored at 0, while the laser's heat is added in full.
        s.Power.BatteryCharge = Mathf.Max(0, s.Power.BatteryCharge - tick.Energy);
        s.Power.Heat += tick.Heat;
        foreach (var it in tick.Extracted)
        { s.Cargo[it.ItemId] = s.Cargo.GetValueOrDefault(it.ItemId) + it.Count; s.CargoDirty = true; GameData.Content.Items.TryGetValue(it.ItemId, out var def); LootValue += (def?.BaseValue ?? 0) * it.Count; }
        if (tick.CargoFull) return "cargo hold full";
        return tick.Depleted ? "depleted" : "mining";
    }
}
