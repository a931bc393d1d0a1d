/*
 * Manages ships carried in carrier hangar bays. Per-bay shield gates live in _shieldOff, where a
 * listed slot means the gate is off. RequestDock and DockAtStart pick a bay through PickBay and
 * record a CarriedLink in Carried; DockAtStart marks the link docked at once and pins the ship.
 * FlightStatsOf folds the docked ships' stats into the carrier's and caches the result against
 * _dockVersion, so it recomputes only when that counter or the stats object changes. CarrierPair
 * tells collision code when two ships are linked through a carrier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Core.Content;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

// Carrier docking: bay choice, per-bay shield gates, collision pairing and the docked flight-stats overlay.
public sealed partial class RaidSim
{
    /// <summary>
    /// Every bay reports its door open.
    /// </summary>
    public bool DoorOpen(SimShip carrier, int baySlot) => true;

    /// <summary>
    /// A bay's shield is on unless its slot is in the carrier's _shieldOff set.
    /// </summary>
    public bool ShieldOn(SimShip carrier, int baySlot)
        => !_shieldOff.TryGetValue(carrier.Id, out var off) || !off.Contains(baySlot);

    /// <summary>Links docked in this carrier's bays.</summary>
    public IEnumerable<KeyValuePair<int, CarriedLink>> DockedIn(SimShip carrier)
        => Carried.Where(kv => kv.Value.Carrier == carrier.Id && kv.Value.Docked);

    /// <summary>
    /// The cache hit needs the same stats object by reference and the same _dockVersion; a replaced
    /// Runtime.Stats object forces a rebuild.
    /// </summary>
    public ShipStats FlightStatsOf(SimShip s)
    {
        var baseStats = s.Runtime.Stats;
        // Fast path: nothing is carried anywhere or the ship has no bays, so the overlay is the identity.
        if (Carried.Count == 0 || baseStats.HangarBays.Count == 0) return baseStats;
        // Cache per (ship, stats identity, dock version).
        if (_flightStats.TryGetValue(s.Id, out var hit) && ReferenceEquals(hit.Item1, baseStats) && hit.Item2 == _dockVersion)
            return hit.Item3;
        // Links whose ship is no longer in Ships are left out of the overlay.
        var docked = DockedIn(s).Where(kv => Ships.ContainsKey(kv.Key))
            .Select(kv => new DockedShip((ulong)kv.Key, kv.Value.BaySlot, Ships[kv.Key].Runtime.Stats)).ToList();
        var stats = Carriers.WithDocked(baseStats, docked);
        _flightStats[s.Id] = (baseStats, _dockVersion, stats);
        return stats;
    }

    /// <summary>The ship is inside one of the carrier's hangar bays.</summary>
    private bool NearOpenBay(SimShip carrier, SimShip ship)
        => carrier.Runtime.Stats.HangarBays.Count > 0 && InBay(carrier, ship.Pos, 25f);

    /// <summary>
    /// Orders the ids so (a, b) and (b, a) give the same key.
    /// </summary>
    private static (int, int) Pair(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>
    /// True when either ship is framed to the other, sits within 25 of the other's bay, is carried
    /// by it, or the pair is still inside its _ignoreCollisionUntil window.
    /// </summary>
    public bool CarrierPair(SimShip a, SimShip b)
    {
        // Quick exit when no carrier state exists and no ship has a hangar bay.
        if (Carried.Count == 0 && _ignoreCollisionUntil.Count == 0 && Frames.Count == 0
            && !Ships.Values.Any(x => x.Runtime.Stats.HangarBays.Count > 0))
            return false;
        if (Frames.TryGetValue(a.Id, out var fa) && fa.Carrier == b.Id
            || Frames.TryGetValue(b.Id, out var fb) && fb.Carrier == a.Id
            || NearOpenBay(a, b) || NearOpenBay(b, a)) return true;
        if (Carried.TryGetValue(a.Id, out var ca) && ca.Carrier == b.Id) return true;
        if (Carried.TryGetValue(b.Id, out var cb) && cb.Carrier == a.Id) return true;
        return _ignoreCollisionUntil.TryGetValue(Pair(a.Id, b.Id), out var until) && Time < until;
    }

    /// <summary>
    /// Null when the carrier has no bay with that slot.
    /// </summary>
    private HangarBayInfo? Bay(SimShip carrier, int slot)
        => carrier.Runtime.Stats.HangarBays.Where(b => b.Slot == slot).Select(b => (HangarBayInfo?)b).FirstOrDefault();

    public Vector3 BayWorld(SimShip carrier, HangarBayInfo bay) => carrier.Xform * ShipGeometry.V(bay.Center);

    /// <summary>World rotation of a ship carried inside, optionally yawed a quarter turn.</summary>
    private Quaternion DockedRotation(SimShip carrier, bool yawed)
        => ShipGeometry.Q(carrier.State.Orientation)
           * (yawed ? Quaternion.FromEuler(new Vector3(0f, Mathf.Pi / 2f, 0f)) : Quaternion.Identity);

    /// <summary>
    /// Slot 0 applies to every bay; open = true removes the slot from the off set, turning the gate
    /// on.
    /// </summary>
    private void SetDoor(SimPlayer p, SimShip carrier, int slot, bool open)
    {
        var bays = carrier.Runtime.Stats.HangarBays.Where(b => slot == 0 || b.Slot == slot).ToList();
        if (bays.Count == 0) { Notice(p, "No hangar bay."); return; }
        if (!_shieldOff.TryGetValue(carrier.Id, out var off)) _shieldOff[carrier.Id] = off = new HashSet<int>();
        foreach (var b in bays) if (open) off.Remove(b.Slot); else off.Add(b.Slot);
        NotifyCrew(carrier, $"Hangar shield gate{(bays.Count > 1 ? "s" : "")} {(open ? "on" : "off")}.");
    }

    /// <summary>
    /// Bays are tried smallest volume first, so a ship takes the tightest bay that fits; for
    /// example a 2×2×2 bay (8) is tried before a 4×4×4 bay (64).
    /// </summary>
    private (HangarBayInfo? Bay, bool Yawed, string Why) PickBay(SimShip carrier, SimShip ship, bool needDoor)
    {
        var bounds = Carriers.BoundsCells(ship.Runtime.Stats);
        // why keeps the last reason that was set; a bay skipped as missing, non-operational or too
        // small leaves it unchanged.
        var why = carrier.Runtime.Stats.HangarBays.Count == 0 ? "no_hangar_bay" : "too_large";
        foreach (var b in carrier.Runtime.Stats.HangarBays.OrderBy(b => b.SizeCells.X * b.SizeCells.Y * b.SizeCells.Z))
        {
            if (!carrier.Runtime.Modules.TryGetValue(b.Slot, out var m) || !m.IsOperational) continue;
            if (Carried.Values.Any(l => l.Carrier == carrier.Id && l.BaySlot == b.Slot)) { why = "bay_occupied"; continue; }
            if (!Carriers.Fits(bounds, b.SizeCells)) continue;
            if (needDoor && !DoorOpen(carrier, b.Slot)) { why = "door_closed"; continue; }
            // Yawed is set when the ship's bounds exceed the bay on some axis in their unrotated
            // orientation.
            var yawed = !(bounds.X <= b.SizeCells.X && bounds.Y <= b.SizeCells.Y && bounds.Z <= b.SizeCells.Z);
            return (b, yawed, null);
        }
        return (null, false, why);
    }

    /// <summary>
    /// Unknown codes are shown with underscores turned into spaces.
    /// </summary>
    public static string CarrierReasonText(string code) => code switch
    {
        "bay_occupied" => "bay occupied",
        "too_large" => "ship too large for the bay",
        "door_closed" => "hangar door closed",
        "too_far" => "too far from the bay",
        "too_fast" => "relative speed too high",
        "carrier_spinning" => "carrier is turning",
        "no_hangar_bay" => "no operational hangar bay",
        "not_friendly" => "not a friendly carrier",
        _ => code.Replace('_', ' '),
    };

    private void RequestDock(SimPlayer p, SimShip ship, int carrierId, uint armSeq = 0)
    {
        // Any existing link blocks a new request, whether the ship is still docking or already
        // docked.
        if (Carried.ContainsKey(ship.Id)) { Notice(p, "Already docked or docking."); return; }
        if (!Ships.TryGetValue(carrierId, out var carrier) || carrier.IsNpc || carrier.IsDebris
            || !Friendly(carrier, ship) || carrier.Id == ship.Id)
        { Notice(p, $"Cannot dock: {CarrierReasonText("not_friendly")}."); return; }
        var (bay, yawed, why) = PickBay(carrier, ship, true);
        // A ship already framed to this carrier takes the bay it sits in, if that bay is free and big enough.
        if (Frames.TryGetValue(ship.Id, out var armed) && armed.Carrier == carrier.Id
            && BayContaining(carrier, ship.Pos) is { } ab && Carried.Values.All(l => l.Carrier != carrier.Id || l.BaySlot != ab.Slot)
            && Carriers.Fits(Carriers.BoundsCells(ship.Runtime.Stats), ab.SizeCells))
        {
            // Overrides PickBay's choice, including any failure reason it gave.
            var c = Carriers.BoundsCells(ship.Runtime.Stats); var cf = ab.SizeCells;
            bay = ab; yawed = !(c.X <= cf.X && c.Y <= cf.Y && c.Z <= cf.Z); why = null;
        }
        if (bay is not { } b) { Notice(p, "Cannot dock: " + CarrierReasonText(why ?? "no_hangar_bay") + "."); return; }
        // Distance is measured to the bay centre in world space.
        if (ship.Pos.DistanceTo(BayWorld(carrier, b)) > 300f)
        { Notice(p, "Cannot dock: get within 300 m of the bay door."); return; }
        // ArmSeq is kept only when the ship is currently framed; otherwise it is stored as 0.
        Carried[ship.Id] = new CarriedLink
        {
            Carrier = carrier.Id, BaySlot = b.Slot, Yawed = yawed,
            ArmSeq = Frames.ContainsKey(ship.Id) ? armSeq : 0,
        };
        // Replay the arming frame if the ship has already acknowledged past it.
        if (Frames.ContainsKey(ship.Id) && armSeq > 0 && ship.AckSeq > armSeq) ReplayFrame(ship, armSeq);
        ship.Extracting = false;
        NotifyCrew(ship, "Docking guidance to " + carrier.Name + " engaged — hands off.");
        NotifyCrew(carrier, ship.Name + " is docking.");
    }

    /// <summary>Startup pre-dock: places the ship directly in a free bay of the carrier.</summary>
    public bool DockAtStart(SimShip ship, SimShip carrier)
    {
        // No door check here, and the link is marked docked at once.
        var (bay, yawed, why) = PickBay(carrier, ship, false);
        if (bay is not { } b) return false;
        Carried[ship.Id] = new CarriedLink { Carrier = carrier.Id, BaySlot = b.Slot, Yawed = yawed, Docked = true };
        // Bumping _dockVersion invalidates cached flight stats for the carrier.
        _dockVersion++;
        PinToBay(ship, carrier, b, yawed);
        Frame(ship, carrier);
        return true;
    }

}
