using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Flight;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;

namespace Brarato.Game.Server;

/// <summary>
/// The authoritative raid simulation. This part: carried ships (launching, docking and the carrier-lost cascade), walking across hangar bays,
/// medbays, the carrier snapshot extras and bay shields.
/// </summary>
public sealed partial class RaidSim : IServerTransportHandler
{
    /// Launch a carried ship out of its bay once the carrier allows it; a framed ship is handed back to world physics at its bay pose.
    void LaunchFromBay(SimPlayer p, SimShip ship, uint afterSeq = 0)
    {
        if (!Carried.TryGetValue(ship.Id, out var link) || !Ships.TryGetValue(link.Carrier, out var carrier) || Bay(carrier, link.BaySlot) is not { } b) { Notice(p, "Not docked."); return; }
        // A ship still on approach (link present but not docked) can always break off with the
        // launch command; dropping the link is enough to end the guidance in StepCarriers.
        if (!link.Docked) { Carried.Remove(ship.Id); Notice(p, "Docking aborted."); return; } // never total lockout
        if (Carriers.CanLaunch(DoorOpen(carrier, b.Slot), ref carrier.State) is { } reason) { Notice(p, $"Cannot launch: {CarrierReasonText(reason)}."); return; }
        if (Frames.ContainsKey(ship.Id) && afterSeq > 0)
        {
            // Framed with a sequence: record it, and replay the frame if the client has already acknowledged past it.
            Carried[ship.Id].LaunchSeq = afterSeq;
            if (ship.AckSeq > afterSeq) ReplayFrame(ship, afterSeq);
            return;
        }
        if (Frames.TryGetValue(ship.Id, out var fl))
        {
            // Released from the frame: hand off to world physics from the bay pose, moving out through the door.
            var (lp, lo) = BayLocal(carrier, b, Carried[ship.Id].Yawed);
            // The ship leaves at 8 per second along the bay's door direction, relative to the
            // carrier frame, so it moves out through the door rather than into the hull.
            fl.Local = new FlightState { Position = ShipGeometry.N(lp), Orientation = ShipGeometry.N(lo), LinearVelocity = ShipGeometry.N(ShipGeometry.V(b.Door.ToVector3()) * 8f) };
            ApplyWorld(ship, fl, carrier);
            Carried.Remove(ship.Id);
            _dockVersion++;
            NotifyCrew(ship, "Clamps released — launched.");
            return;
        }
        var launched = Carriers.Launch(ref carrier.State, b, carrier.Runtime.Stats);
        ship.State.Position = ShipGeometry.N(BayWorld(carrier, b));
        ship.State.LinearVelocity = launched.LinearVelocity; ship.State.AngularVelocity = default; ship.InvalidateXform();
        Carried.Remove(ship.Id);
        _dockVersion++;
        // The ship starts at the bay pose inside the carrier's hull, so collisions between this
        // pair are ignored until Time + 6 to let it clear the bay.
        _ignoreCollisionUntil[Pair(ship.Id, carrier.Id)] = Time + 6f;
        NotifyCrew(ship, "Clamps released — launched.");
    }

    /// Pin a ship to its bay: world pose, and the carrier's velocity and spin at that point.
    private void PinToBay(SimShip ship, SimShip carrier, HangarBayInfo bay, bool yawed)
    {
        ship.State.Position = ShipGeometry.N(BayWorld(carrier, bay));
        ship.State.Orientation = ShipGeometry.N(DockedRotation(carrier, yawed));
        // This is the velocity of a point on a rotating body, v + ω × r. For example, a carrier
        // spinning 0.1 about y with the bay 10 ahead on z gives ω × r = (1, 0, 0), which adds 1
        // per second sideways.
        var r = BayWorld(carrier, bay) - carrier.Pos;
        ship.State.LinearVelocity = ShipGeometry.N(carrier.Vel + carrier.AngVelWorld.Cross(r));
        // The carrier's world spin is re-expressed in the ship's own axes, so stored
        // AngularVelocity is body-local.
        ship.State.AngularVelocity = ShipGeometry.N(new Basis(ShipGeometry.Q(ship.State.Orientation)).Inverse() * carrier.AngVelWorld);
        ship.InvalidateXform();
    }

    /// Per tick: follow carriers' centre-of-mass shifts, keep docked ships pinned, guide docking ships in and latch them (within 1.5 m and 3°,
    /// if the bay accepts them), and eject what a lost carrier held.
    void StepCarriers()
    {
        // CoM-relative storage: when a design edit moves the mass point, re-express every stationary pose about the new point — rotation preserved,
        // the bay contents stay relatively still, and the world-space twin + next snapshot pick it up automatically through InvalidateXform.
        foreach (var cc in Ships.Values)
            if (cc.Runtime.Stats.HangarBays.Count != 0 && FlightStatsOf(cc).CenterOfMass is var com && ShipGeometry.V(com).DistanceSquaredTo(cc.Com) > 1e-8f)
            {
                // The delta must be taken before Com is overwritten. For example, if the mass
                // point moves +2 along local x on an unrotated carrier, Position moves +2 in x
                // while CoM-relative geometry moves −2, so the hull stays put in world space.
                ShiftFramesForCom(cc, ShipGeometry.V(com) - cc.Com);
                cc.State.Position += ShipGeometry.N(cc.Basis * (ShipGeometry.V(com) - cc.Com)); cc.Com = ShipGeometry.V(com); cc.InvalidateXform();
            }
        // Each carrier's last state and stats are kept every tick so the cascade below can still
        // act once the carrier has left Ships.
        foreach (var c in Ships.Values) if (c.Runtime.Stats.HangarBays.Count > 0) _carrierLast[c.Id] = (c.State, c.Runtime.Stats);
        if (Carried.Count == 0) return;
        // The loop runs over a copy because entries are removed while it runs.
        foreach (var (id, link) in Carried.ToList())
        {
            if (!Ships.TryGetValue(id, out var ship)) { Carried.Remove(id); _dockVersion++; continue; }
            if (!Ships.TryGetValue(link.Carrier, out var carrier)) continue;   // carrier removed — carrier-lost cascade handles it
            // Bay gone or its module destroyed: release the clamps and tell its crew.
            if (Bay(carrier, link.BaySlot) is not { } b || !carrier.Runtime.Modules.TryGetValue(link.BaySlot, out var hm) || hm.Status == ModuleStatus.Destroyed)
            {
                Carried.Remove(id); _dockVersion++;
                _ignoreCollisionUntil[Pair(id, carrier.Id)] = Time + 6f;
                NotifyCrew(ship, "Hangar bay destroyed — clamps released!");
                continue;
            }
            if (link.Docked) { if (!Frames.ContainsKey(id)) PinToBay(ship, carrier, b, link.Yawed); continue; }   // framed ships are posed by their frame; pinned ones pin
            // If the door closes mid-approach, the approach is aborted and the link dropped.
            if (!DoorOpen(carrier, b.Slot)) { Carried.Remove(id); NotifyCrew(ship, "Docking aborted: hangar door closed."); continue; }
            if (Frames.TryGetValue(id, out var fl))
            {
                // Framed: latch once the frame pose is within clamp tolerance of the bay pose and the bay accepts the ship.
                var (lp, lo) = BayLocal(carrier, b, link.Yawed);
                float dist = ShipGeometry.V(fl.Local.Position).DistanceTo(lp),
                      ang = ShipGeometry.Q(fl.Local.Orientation).Normalized().AngleTo(lo);
                // This checks whether another ship is already docked in this same bay slot.
                bool port = Carried.Any(kv => kv.Key != id && kv.Value.Carrier == carrier.Id && kv.Value.BaySlot == b.Slot && kv.Value.Docked);
                if (CarrierFrame.ClampReady(dist, ang) && Carriers.CanDock(b, port, true, ship.Runtime.Stats, dist, ShipGeometry.V(fl.Local.LinearVelocity).Length()) is null)
                {
                    link.Docked = true;
                    // On latch the frame pose snaps exactly to the bay pose, with zero velocity.
                    fl.Local = new FlightState { Position = ShipGeometry.N(lp), Orientation = ShipGeometry.N(lo) };
                    ApplyWorld(ship, fl, carrier); _dockVersion++; ship.Extracting = false;
                    NotifyCrew(ship, $"Clamps locked — docked in {carrier.Name}."); NotifyCrew(carrier, $"{ship.Name} docked.");
                }
                continue;
            }
            var wp = BayWorld(carrier, b) - ship.Pos;   // unframed: guide it in towards the bay
            float d = wp.Length();
            var cv = carrier.Vel + carrier.AngVelWorld.Cross(ship.Pos - carrier.Pos);   // closing velocity takes the carrier's spin into account

            // The target is the carrier's velocity at the ship plus an approach speed of min(8,
            // d·GuideSlew): a constant 8 while far out, slowing in proportion to distance near the
            // bay. Below 0.01 no direction is taken, to avoid dividing by zero.
            var vdes = cv + (d > 0.01f ? wp / d * Mathf.Min(8f, d * GuideSlew) : Vector3.Zero);
            // Velocity changes by at most 0.25 per tick. For example, a 2 per second correction
            // takes 8 ticks.
            var vDelta = vdes - ship.Vel; const float vmax = 0.25f; ship.State.LinearVelocity = ShipGeometry.N(ship.Vel + (vDelta.LengthSquared() > vmax * vmax ? vDelta.Normalized() * vmax : vDelta));
            var curq = ShipGeometry.Q(ship.State.Orientation).Normalized();
            var wantq = DockedRotation(carrier, link.Yawed).Normalized();
            float qa = curq.AngleTo(wantq);
            // A slerp fraction of 0.010/qa turns by about 0.01 radian per tick. For example, qa =
            // 0.5 gives t = 0.02. Latching needs qa under 3° (about 0.052 rad), so a 90° error
            // takes roughly 150 ticks.
            ship.State.Orientation = ShipGeometry.N(qa > 0.0001f ? curq.Slerp(wantq, Mathf.Min(1f, 0.010f / qa)) : wantq);
            // Orientation is set directly here, so spin is zeroed rather than integrated.
            ship.State.AngularVelocity = default; ship.InvalidateXform();

            // Closing speed is measured against the carrier's point velocity, not its centre
            // velocity.
            float closing = (ship.Vel - cv).Length();
            bool port2 = Carried.Any(kv => kv.Key != id && kv.Value.Carrier == carrier.Id && kv.Value.BaySlot == b.Slot && kv.Value.Docked);
            if (d < 1.5f && qa < Mathf.DegToRad(3f) && Carriers.CanDock(b, port2, true, ship.Runtime.Stats, d, closing) is null)
            {
                link.Docked = true; _dockVersion++; ship.Extracting = false;
                PinToBay(ship, carrier, b, link.Yawed);
                NotifyCrew(ship, $"Clamps locked — docked in {carrier.Name}.");
                NotifyCrew(carrier, $"{ship.Name} docked.");
            }
        }

        // Carriers that are gone: unless they extracted, eject and damage the ships docked in them; either way drop their links.
        foreach (var cid in Carried.Values.Select(l => l.Carrier).Distinct().Where(c => !Ships.ContainsKey(c)).ToList())
        {
            var remaining = Carried.Where(kv => kv.Value.Carrier == cid).ToList();
            // An extracted carrier takes its contents with it, so nothing is ejected. Without a
            // recorded last state there is nothing to compute ejection from either.
            if (!ExtractedShips.Values.Any(s => s.Id == cid) && _carrierLast.TryGetValue(cid, out var last))
            {
                var docked = remaining.Where(kv => kv.Value.Docked && Ships.ContainsKey(kv.Key)).Select(kv => new DockedShip((ulong)kv.Key, kv.Value.BaySlot, Ships[kv.Key].Runtime.Stats)).ToList();
                // The pre-increment gives each cascade its own event number next to the manifest
                // seed.
                foreach (var kill in Carriers.OnCarrierDestroyed((ulong)Manifest.Seed, ++_carrierEvents, ref last.State, last.Stats, docked))
                    if (Ships.TryGetValue((int)kill.ShipId, out var k))
                    {
                        k.State.LinearVelocity = kill.EjectVelocityWorld; k.InvalidateXform();
                        // The re-checks are needed because ApplyHit can remove modules or the ship
                        // itself part-way through the loop.
                        foreach (var mod in k.Runtime.Modules.Values.ToList())
                            if (Ships.ContainsKey(k.Id) && k.Runtime.Modules.ContainsKey(mod.Slot))
                                ApplyHit(k, mod.Slot, mod.MaxHp * kill.DamageFraction, DamageType.Explosive, null, k.Pos);
                        NotifyCrew(k, $"CARRIER LOST — ejected with {kill.DamageFraction:P0} hull damage!");
                    }
            }
            // Links to the lost carrier are dropped whether or not anything was ejected.
            foreach (var (id, _) in remaining) Carried.Remove(id);
            _dockVersion++;
        }

        if (TickCount % 600 == 0)   // now and then: drop expired collision-grace entries so the table doesn't grow across a long raid
            foreach (var k in _ignoreCollisionUntil.Where(kv => kv.Value < Time).Select(kv => kv.Key).ToList()) _ignoreCollisionUntil.Remove(k);
    }

    /// Walk between a docked ship and its carrier's hangar bay: from the docked ship into the bay, or from the bay aboard the ship docked there.
    void CrossBay(SimPlayer p, SimShip s)
    {
        // A seated player, or a missing ship, cannot cross.
        if (s == null || p.SeatSlot >= 0) { Notice(p, "Stand up first."); return; }
        if (Carried.TryGetValue(s.Id, out var link) && link.Docked && Ships.TryGetValue(link.Carrier, out var carrier)
            && Bay(carrier, link.BaySlot) is { } bay)
        {
            var floor = BayFloorCell(carrier, bay);
            p.ShipEntity = carrier.Id;
            p.Crew = new CrewState { LocalPos = InteriorGrid.FloorPos(floor) + new Vector3(0, 0.02f, 0), Grounded = true }; Notice(p, "Walked into " + carrier.Name + "'s hangar."); return;
        }
        // Standing in this ship's hangar bay: board the ship docked in it.
        var cell = InteriorGrid.CellOf(p.Crew.LocalPos + new Vector3(0, 0.3f, 0));
        // The bay's cell bounds are inclusive. For example, MinCell.X = 4 with SizeCells.X = 3
        // covers cells 4, 5 and 6. The position is sampled 0.3 above the feet so a crew member
        // standing on the floor resolves to the cell they stand in.
        foreach (var (cid, c) in Carried)
            if (c.Carrier == s.Id && c.Docked && Ships.TryGetValue(cid, out var cs) && Bay(s, c.BaySlot) is { } cb
                && cell.X >= cb.MinCell.X && cell.X <= cb.MinCell.X + cb.SizeCells.X - 1
                && cell.Y >= cb.MinCell.Y && cell.Y <= cb.MinCell.Y + cb.SizeCells.Y - 1
                && cell.Z >= cb.MinCell.Z && cell.Z <= cb.MinCell.Z + cb.SizeCells.Z - 1)
            { p.ShipEntity = cs.Id; p.Crew = new CrewState { LocalPos = cs.Interior.SpawnPoint() ?? Vector3.Zero, Grounded = true }; Notice(p, "Boarded " + cs.Name + "."); return; }
        Notice(p, "Go to a hangar bay with a docked ship (or stand in a docked ship).");
    }

    /// The floor cell at the middle of a hangar bay — where walk-in teleports you, nearest standable cell if the middle isn't.
    static Int3 BayFloorCell(SimShip carrier, HangarBayInfo bay)
    {
        // Integer halving is used here. For example, a bay 5 × 2 × 4 cells gives an offset of (2,
        // 0, 2).
        var cell = bay.MinCell + new Int3(bay.SizeCells.X / 2, 0, bay.SizeCells.Z / 2);
        if (carrier.Interior.IsWalkable(cell)) return cell;
        // The fallback is the walkable cell on the bay's floor layer nearest by x/z Manhattan
        // distance. The cast to Int3? makes "none found" null rather than (0,0,0), so the middle
        // cell is used then.
        return carrier.Interior.Walkable.Where(w => w.Y == bay.MinCell.Y).OrderBy(w => Math.Abs(w.X - cell.X) + Math.Abs(w.Z - cell.Z)).Cast<Int3?>().FirstOrDefault() ?? cell;
    }

    /// Apply the manifest's persisted docked-ship links at raid start.
    void DockFromManifest() { foreach (var d in ManifestExtras.DockedFor(Manifest.RaidId))
        if (ShipByShipId(d.ShipId) is { } ship && ShipByShipId(d.CarrierShipId) is { } carrier)
        {
            // A saved bay that still exists, is free and fits takes the ship; otherwise it is auto-parked.
            var ok = d.BaySlot is int slot && Bay(carrier, slot) is { } b && !Carried.Values.Any(l => l.Carrier == carrier.Id && l.BaySlot == slot)
                && Carriers.Fits(Carriers.BoundsCells(ship.Runtime.Stats), b.SizeCells) ? DockInBay(ship, carrier, b) : DockAtStart(ship, carrier);
            Log.Info("raid", $"{ship.Name} starts docked in {carrier.Name}: {(ok ? "ok" : "no bay fits")}");
        }
    }

    /// Dock straight into a bay, pinned and framed (door/port validity deliberately skipped for spawn).
    bool DockInBay(SimShip ship, SimShip carrier, HangarBayInfo b)
    {
        var g = Carriers.BoundsCells(ship.Runtime.Stats);
        // The ship is docked yawed when any axis of its unrotated bounds exceeds the bay. For
        // example, a 3 × 1 × 5 ship in a 5 × 2 × 3 bay fails on z.
        bool yawed = g.X > b.SizeCells.X || g.Y > b.SizeCells.Y || g.Z > b.SizeCells.Z;
        Carried[ship.Id] = new CarriedLink { Carrier = carrier.Id, BaySlot = b.Slot, Yawed = yawed, Docked = true };
        _dockVersion++; PinToBay(ship, carrier, b, yawed); Frame(ship, carrier);
        return true;
    }

    /// Dev harness: raid-borne non-player player-class ships already in the hold.
    void DevCarriedAtStart()
    {
        foreach (var carrier in Ships.Values.Where(s => !s.IsNpc && s.Runtime.Stats.HangarBays.Count > 0).ToList())
            foreach (var f in Ships.Values.Where(s => !s.IsNpc && !s.IsDebris && s.Id != carrier.Id && !Carried.ContainsKey(s.Id) && Friendly(s, carrier)).ToList())
                DockAtStart(f, carrier);
    }

    /// Medbays heal the crew's suits over time, scaled by how long the ship has been quiet (no own weapon fire, no hull damage).
    void StepMedbays()
    {
        if (TickCount % 30 != 0) return;   // every 30 ticks is plenty
        foreach (var s in Ships.Values)
        {
            if (s.Runtime.Stats.CrewHealRate <= 0 || s.IsNpc) continue;
            var ss = Sys(s);
            // A changed shot counter marks a shot now. Shots are therefore noticed with 30-tick
            // granularity, and quiet time counts from the later of the last shot and the last hull
            // damage.
            if (s.ShotsFired != ss.LastShots) { ss.LastShots = s.ShotsFired; ss.LastShotAt = Time; }
            float quiet = Time - Mathf.Max(s.LastHullDamageAt, ss.LastShotAt);
            float heal = CrewComfort.Heal(s.Runtime.Stats, quiet, 0.5f);
            if (heal <= 0) continue;
            // Suit HP is capped at 100.
            foreach (var p in CrewOf(s)) p.SuitHp = Mathf.Min(100f, p.SuitHp + heal);
        }
    }

    /// Carriers in sensor range and their bays for one client — per carrier: id, bay count, {slot, shield on, occupant id (0 when empty), occupant docked}.
    private void WriteCarriers(SimPlayer p)
    {
        int len = _sw.Length;
        // The count is written as a placeholder and patched at the end once the culled carriers
        // are known.
        _sw.U16(0); ushort n = 0;
        float interest = SensorInterest(p);
        foreach (var c in Ships.Values)
            if (c.Runtime.Stats.HangarBays.Count != 0 && c.Pos.DistanceSquaredTo(p.ViewPos) <= interest * interest)   // sensor culling
            {
                _sw.I32(c.Id);
                _sw.U8((byte)c.Runtime.Stats.HangarBays.Count);
                foreach (var b in c.Runtime.Stats.HangarBays)
                {
                    // When no link matches, the default pair has a null Value, written as occupant
                    // 0. Ships still approaching are reported too, with docked false.
                    var occ = Carried.FirstOrDefault(kv => kv.Value.Carrier == c.Id && kv.Value.BaySlot == b.Slot);
                    _sw.I32(b.Slot); _sw.Bool(ShieldOn(c, b.Slot)); _sw.I32(occ.Value == null ? 0 : occ.Key); _sw.Bool(occ.Value?.Docked ?? false);
                }
                n++;
            }
        _sw.PatchU16(len, n);
    }

    /// The player's own ship's dock state — carrier id (0 if not carried), whether it is docked, and the nearest friendly carrier in reach with
    /// the reason its bays would refuse the ship (empty if none).
    private void WriteOwnCarrier(SimPlayer p)
    {
        // Without a ship the same four fields are still written, so the layout is fixed.
        if (!Ships.TryGetValue(p.ShipEntity, out var o)) { _sw.I32(0); _sw.Bool(false); _sw.I32(0); _sw.Str(""); return; }
        Carried.TryGetValue(o.Id, out var link);
        _sw.I32(link != null ? link.Carrier : 0);
        _sw.Bool(link != null && link.Docked);
        // The nearest carrier is only looked up when the ship is not carried. Reach is 300 plus
        // the carrier's radius.
        var near = link != null ? null : Ships.Values
            .Where(c => c.Id != o.Id && !c.IsNpc && c.Runtime.Stats.HangarBays.Count > 0 && Friendly(c, o)
                     && c.Pos.DistanceTo(o.Pos) < 300f + c.Radius)
            .OrderBy(c => c.Pos.DistanceTo(o.Pos)).FirstOrDefault();
        _sw.I32(near?.Id ?? 0); _sw.Str(near != null ? PickBay(near, o, true).Item3 ?? "" : "");
    }

    /// Count of bay-shield ripples from absorbed fire.
    public int ShieldRipples { get; private set; }

    /// Does this bay's shield absorb a hit at point? Only for a bay whose shield is on, not for fire from the ship itself or from a ship framed in it,
    /// and only at the door face's outer plane (within 0.75 m); then a ripple is counted and broadcast.
    private bool ShieldGateAbsorbs(SimShip s, int slot, Vector3 point, SimShip attacker)
    {
        if (s.Runtime.Stats.HangarBays.Count == 0 || s.Runtime.Stats.HangarBays.All(b => b.Slot != slot) || !ShieldOn(s, slot)) return false;
        if (attacker != null && (attacker.Id == s.Id || Frames.TryGetValue(attacker.Id, out var fl) && fl.Carrier == s.Id)) return false;        // an occupant firing out freely
        var bay = s.Runtime.Stats.HangarBays.First(b => b.Slot == slot);
        // The hit point in bay-local space, tested against the door plane.
        var local = s.Xform.AffineInverse() * point - ShipGeometry.V(bay.Center);
        var n = ShipGeometry.V(bay.Door.ToVector3());
        // This scales 2.5 per cell and halves. For example, a 4 × 3 × 6 bay with its door on +z
        // gives outer = 7.5, so hits with local z between 6.75 and 8.25 are absorbed. Only the
        // face on the door's side counts, because local.Dot(n) is not taken absolute.
        var half = ShipGeometry.V(bay.SizeCells) * 2.5f * 0.5f;
        float outer = Mathf.Abs(half.Dot(n));                              // the door face's outward offset along n
        if (Mathf.Abs(local.Dot(n) - outer) > 0.75f) return false;         // not at the door plane — let it travel on
        ShieldRipples++;
        BroadcastHit(0, s.Id, slot, point, 5);
        return true;
    }

    /// Is this ship framed?
    public bool IsFramed(SimShip s) => Frames.ContainsKey(s.Id);
    /// Carrier-local pose of a bay: its center relative to the carrier's center of mass, turned a quarter around y when yawed.
    public (Vector3 Local, Quaternion Orientation) BayLocal(SimShip carrier, HangarBayInfo bay, bool yawed)
        => (ShipGeometry.V(bay.Center) - carrier.Com, yawed ? Quaternion.FromEuler(new Vector3(0, Mathf.Pi / 2, 0)) : Quaternion.Identity);
}
