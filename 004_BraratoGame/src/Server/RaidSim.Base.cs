/*
 * Handles what a player does inside a raid base and the packet that reports each base's state.
 * BaseTakeLoot moves items from a base container into a nearby friendly ship's ammo or cargo.
 * BaseInteract records who holds a vault hack or power sabotage and when, or consumes a keycard to
 * open the vault. RaiseAlarm wakes nearby NPC brains once per base. WriteBases serialises every
 * base into the shared writer _bw, which SendBases and BasesPacket then copy out. StepBaseTour is
 * a timed phase machine for the dev tour that advances _tourPhase by at most one step per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Core.Contracts;
using Brarato.Core.World;
using Brarato.Game.Client.Space;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;
using Godot.Collections;

namespace Brarato.Game.Server;

// Base-assault session logic: container loot, the vault and power-core actions, the alarm,
// the base state broadcast and the dev tour.
public sealed partial class RaidSim
{
    /// <summary>
    /// Returns false only when the container belongs to no base and the player is not aboard a base
    /// hull, so other handlers can take it. Every other path returns true, even when nothing moves.
    /// </summary>
    private bool BaseTakeLoot(SimPlayer p, int containerId, int index, int count)
    {
        var seated = _baseByHull.TryGetValue(p.ShipEntity, out var seatedBase);
        if (!_baseByContainer.TryGetValue(containerId, out var cb))
        {
            if (seated) Notice(p, "Out of reach — that container is outside the base.");
            return seated;
        }
        if (!Containers.TryGetValue(containerId, out var c) || index < 0 || index >= c.Items.Count) return true;
        // Reach needs the player aboard the base that owns the container, with the crew position
        // (hull-local, turned into world space by the hull transform) within 3.5 of the container.
        if (!seated || seatedBase != cb || !(Ships.TryGetValue(cb.Hull, out var hull) && (hull.Xform * p.Crew.LocalPos).DistanceTo(c.Pos) <= 3.5f))
        { Notice(p, "Out of reach — walk up to the container."); return true; }
        // Prefers the player's assigned ship if it is within BroadCell of the base hull; otherwise
        // takes the nearest friendly non-NPC, non-debris player ship within that range.
        var assigned = ShipByShipId(p.AssignedShip ?? System.Guid.Empty);
        var ownShip = assigned != null && assigned.Pos.DistanceTo(hull.Pos) < BroadCell
            ? assigned
            : Ships.Values.Where(s => !s.IsNpc && !s.IsDebris && s.ShipId != System.Guid.Empty
                  && FriendlyTo(p, s) && s.Pos.DistanceTo(hull.Pos) < BroadCell)
                  .OrderBy(s => s.Pos.DistanceTo(hull.Pos)).FirstOrDefault();
        if (ownShip == null) { Notice(p, "No ship of yours within 400 m to carry the loot — land on the pad first."); return true; }
        var it = c.Items[index];
        var take = System.Math.Min(count, it.Count);
        // Items with no definition count as volume 1; a volume of zero or less skips the capacity
        // cap.
        var vol = GameData.Content.Items.TryGetValue(it.ItemId, out var idf) ? idf.Volume : 1f;
        if (vol > 0)
            take = System.Math.Min(take, (int)((ownShip.Runtime.Stats.CargoCapacity - ownShip.CargoUsed()) / vol));
        if (take <= 0) { Notice(p, "Cargo hold full."); return true; }
        // Goes to Ammo only if some weapon uses the item as ammo and the receiving ship mounts
        // such a weapon; otherwise to Cargo.
        var bucket = GameData.Content.Weapons.Values.Any(w => w.AmmoItemId == it.ItemId)
            && ownShip.Weapons.Any(w => w.Def.AmmoItemId == it.ItemId) ? ownShip.Ammo : ownShip.Cargo;
        bucket[it.ItemId] = bucket.GetValueOrDefault(it.ItemId) + take;
        // A partial take keeps the stack and stores a copy with the reduced Count.
        if (take >= it.Count) c.Items.RemoveAt(index); else c.Items[index] = it with { Count = it.Count - take };
        c.Dirty = true; ownShip.CargoDirty = true;
        LootValue += (idf?.BaseValue ?? 0) * take;
        // Distinct keeps the taker from getting two updates when they also crew the receiving
        // ship.
        foreach (var crew in CrewOf(ownShip).Append(p).Distinct()) SendCargo(crew, ownShip);
        return true;
    }

    /// <summary>
    /// kind 1 is the vault door, kind 2 the power core; a player sitting in a seat cannot do
    /// either.
    /// </summary>
    private void BaseInteract(SimPlayer p, SimShip s, int kind)
    {
        if (s == null || !_baseByHull.TryGetValue(s.Id, out var b)) return;
        if (p.SeatSlot >= 0) return;
        if (kind == 1 && b.HasVault)
        {
            if (!b.VaultLocked) return;
            if (!AtTerminal(p, s, b.HackLocal)) { Notice(p, "Go to the vault door panel."); return; }
            var key = b.Def.KeycardItemId;
            // The keycard may come from any friendly player ship within BroadCell of the base, not
            // only the player's own, and one card is used up.
            var canSwipe = Ships.Values.FirstOrDefault(o => !o.IsNpc && FriendlyTo(p, o)
                && o.Cargo.GetValueOrDefault(key) > 0 && o.Pos.DistanceTo(s.Pos) < BroadCell);
            if (canSwipe != null)
            {
                if ((canSwipe.Cargo[key] -= 1) <= 0) canSwipe.Cargo.Remove(key);
                canSwipe.CargoDirty = true;
                foreach (var crew in CrewOf(canSwipe).Append(p).Distinct()) SendCargo(crew, canSwipe);
                OpenVault(b, s, p, "keycard");
                return;
            }
            // The alarm fires only on a fresh hack with no holder and no progress; each press also
            // stamps the holder and HackHeldAt.
            if (b.HackBy == null && b.HackT <= 0) RaiseAlarm(b, s, p);
            b.HackBy = p.PlayerId; b.HackHeldAt = Time;
        }
        else if (kind == 2 && b.HasPower && b.Powered)
        {
            if (!AtTerminal(p, s, b.PowerLocal)) { Notice(p, "Go into the power core room."); return; }
            // Sabotage is accepted only while the base is still powered.
            b.SabotageBy = p.PlayerId; b.SabotageHeldAt = Time;
        }
    }

    private void RaiseAlarm(SimBase b, SimShip hull, SimPlayer p)
    {
        if (b.Alarm) return;
        b.Alarm = true;
        Notice(p, $"ALARM — {b.Site.Name} security alerted. Hack the vault ({BaseRules.HackTime(b.Def, b.Powered):0} s) or find a keycard.");
        // Every ship with a brain within 4000 of the hull hears a noise at the hull position.
        foreach (var npc in Ships.Values.Where(o => o.Brain != null && o.Pos.DistanceTo(hull.Pos) < 4000f)) npc.Brain.OnNoise(hull.Pos);
    }

    private bool BaseNoRockCollision(SimShip s) => _pinned.ContainsKey(s.Id);

    /// Base state packet (52), sent to every connected player.
    private void SendBases()
    {
        WriteBases();
        byte[] shared = null;
        // The array is taken lazily on the first connected player and then shared by all, so
        // nothing is copied when no one is connected.
        foreach (var p in Players.Values) if (p.Connected && p.Peer != null)
        {
            shared ??= _bw.ToArray();
            Transport?.Send(p.Peer, 1, shared, 0);
        }
    }

    public byte[] BasesPacket() { WriteBases(); return _bw.ToArray(); }

    private void WriteBases()
    {
        // Layout: id 52, base count, then per base the site id, hull, slots, a flag byte, two
        // progress bytes, turret counts, docked ids and loot ids.
        _bw.Reset(); _bw.U8(52); _bw.U8((byte)BaseList.Count);
        foreach (var b in BaseList)
        {
            _bw.U8((byte)b.Site.Id); _bw.I32(b.Hull);
            _bw.I16((short)b.VaultSlot); _bw.I16((short)b.PowerSlot);
            // Flag bits: 1 powered, 2 vault locked, 4 hack held, 8 sabotage held, 16 alarm, 32
            // assault active, 64 conduits cut.
            _bw.U8((byte)((b.Powered ? 1 : 0) | (b.VaultLocked ? 2 : 0) | (b.HackBy != null ? 4 : 0)
                | (b.SabotageBy != null ? 8 : 0) | (b.Alarm ? 16 : 0) | (b.AssaultActive ? 32 : 0)
                | (b.ConduitsCut ? 64 : 0)));
            // Progress is scaled to 0–255 with a 0.1 floor on the divisor; for example HackT 15 of
            // a 60 s hack gives 63.75, written as 63.
            _bw.U8((byte)Mathf.Clamp(b.HackT / Mathf.Max(BaseRules.HackTime(b.Def, b.Powered), 0.1f) * 255f, 0, 255));
            _bw.U8((byte)Mathf.Clamp(b.SabotageT / Mathf.Max(b.Def.SabotageSeconds, 0.1f) * 255f, 0, 255));
            _bw.U8((byte)b.TurretsTotal);
            // Counts only turrets still present in Ships and not turned to debris.
            _bw.U8((byte)b.Turrets.Count(id => Ships.TryGetValue(id, out var t) && !t.IsDebris));
            // At most 8 docked ids are written; loot lists only containers that still exist,
            // capped at 32.
            _bw.U8((byte)Math.Min(b.Docked.Count, 8));
            foreach (var id in b.Docked.Take(8)) _bw.I32(id);
            // Lootable seeded containers
            var loot = b.Loot.Where(l => Containers.ContainsKey(l.Id)).Take(32).ToArray();
            _bw.U8((byte)loot.Length);
            foreach (var l in loot) _bw.I32(l.Id);
        }
    }

    // ---------- --dev-base-tour: the automatic guided assault ----------

    private void StepBaseTour()
    {
        // The tour drives only the first connected player without an outcome, against the first
        // base.
        var p = Players.Values.FirstOrDefault(x => x.Connected && x.Outcome == null);
        var b = BaseList.FirstOrDefault();
        if (p == null || b == null || !Ships.TryGetValue(b.Hull, out var hull)) return;
        var f = ShipByShipId(p.AssignedShip ?? System.Guid.Empty);
        // A negative _tourStart means the tour has not started; t is seconds since the first step
        // that found a player and base.
        if (_tourStart < 0) _tourStart = Time;
        var t = Time - _tourStart;
        var frame = new Godot.Basis(b.Site.Rot);
        var center = b.Site.Pos;
        if (f != null && _tourPhase == 0 && t > 2f)
        {
            _tourPhase = 1;
            // Aims Set along a direction that blends the raid star direction with the site's up
            // axis, RockRadius + 190 out from the site.
            var sun = (SpaceEnvironment.RaidStarDir(World.Seed) + frame * Vector3.Up * 0.4f).Normalized();
            var cam = center + sun * (b.Site.RockRadius + 190f);
            var perp = sun.Cross(frame * Vector3.Up).Normalized();
            Set(f, cam, center + frame * new Vector3(0, b.Site.RockRadius * 0.2f, 0) + perp * 60f);
            if (!Args.Has("--dev-base-tour-intact")
                && Ships.TryGetValue(b.Hull, out var bh))
            {
                // showcase: shoot four sections off for the aerial view
                foreach (var role in BaseSections.All)
                {
                    // For each section role, the first slot (or -1 when none) is hit up to 40
                    // times with BroadCell damage until its module is gone.
                    var slot = BaseSections.Slots(b.Layout, role).FirstOrDefault(-1);
                    for (var i = 0; slot >= 0 && i < 40 && bh.Runtime.Modules.ContainsKey(slot); i++)
                        ApplyHit(bh, slot, BroadCell, DamageType.Kinetic, f,
                            bh.Xform * ShipGeometry.V(bh.Runtime.Grid.Modules[slot].CenterMeters(2.5f)));
                }
            }
            Log.Info("raid", "BASE TOUR approach (4 sections shot off)");
            return;
        }
        if (f != null && _tourPhase == 1 && t > 10f)
        {
            var guard = b.Turrets.Select(id => Ships.TryGetValue(id, out var s) ? s : null)
                .FirstOrDefault(s => s != null && !s.IsDebris);
            // With no live turret the tour stays in phase 1.
            if (guard != null)
            {
                _tourPhase = 2;
                var dir = (guard.Pos - center).Normalized();
                var perp = dir.Cross(frame * Vector3.Up).Normalized();
                Set(f, guard.Pos + dir * 260f + perp * 90f + frame * Vector3.Up * 30f,
                    guard.Pos - perp * 70f);
                Log.Info("raid", "BASE TOUR turret fight");
                return;
            }
        }
        if (f != null && _tourPhase == 2 && t > 18f)
        {
            _tourPhase = 3;
            var dk = b.Site.DockWorld;
            Set(f, dk, dk + frame * new Vector3(0, 0, 1));
            Log.Info("raid", "BASE TOUR docked");
            return;
        }
        if (f != null && _tourPhase == 3 && t > 26f)
        {
            _tourPhase = 4;
            // demo pacing: power flops off, vault decrypts
            b.Powered = false; b.VaultLocked = false;
            if (f.Pilot == p.PlayerId) LeaveSeat(p, f, "base tour");
            Board(p, hull, "Docking tube (tour).");
            // The vault-room floor centre is the average of the first vault module's Y == 0 cell
            // floor positions; Math.Max avoids dividing by zero when there are none.
            var cells = BaseRules.RoomSlots(b.Layout, b.Def.VaultRoom)
                .Select(s => hull.Runtime.Grid.Modules[s]).First().Cells.Where(c => c.Y == 0).Select(InteriorGrid.FloorPos).ToList();
            var mid = cells.Aggregate(Vector3.Zero, (a, v) => a + v) / Math.Max(1, cells.Count);
            p.Crew.LocalPos = mid + new Vector3(GuideSlew, 0.02f, -1.6f);
            Log.Info("raid", "BASE TOUR vault");
        }
    }
}
