/*
 * Decides whether a ship may dock in or launch from a carrier's hangar bay, builds the launched
 * ship's starting flight state, and folds docked ships' mass and inertia into the carrier's stats.
 * It also orders extraction and computes ejections when the carrier is destroyed. The methods
 * share no state; the only state they read is the bay list inside ShipStats, keyed by Slot.
 */
using System.Numerics;
using Brarato.Core.Flight;
using Brarato.Core.Loot;
using Brarato.Core.Ships;

namespace Brarato.Core.Gameplay;

/// <summary>A ship ejected (EjectVelocityWorld already local-to-world) when its carrier dies.</summary>
public sealed record CarriedEjection(ulong ShipId, float DamageFraction, Vector3 EjectVelocityWorld);

/// <summary>Carriers: fit/dock gating, launch as one ship, stat composition, cascade extraction. Pure where possible.</summary>
public static class Carriers
{
    /// <summary>
    /// Both dock limits are checked with a strict greater-than, so a distance of exactly 40 or a
    /// speed of exactly 10 still docks.
    /// </summary>
    public const float DockMaxRelativeSpeed = 10f;
    public const float DockMaxDistance = 40f;
    public const float LaunchMaxAngularRate = 0.35f;
    public const float LaunchSpeed = 8f;

    /// <summary>Ship fits as-is or turned a quarter turn about Y (X and Z swapped).</summary>
    public static bool Fits(Int3 ship, Int3 bay)
    {
        // Y is never swapped. For example, ship (3,2,5) in bay (5,2,3) fails here because 5 > 3.
        if (ship.X <= bay.X && ship.Y <= bay.Y && ship.Z <= bay.Z) return true;
        // That same ship passes here: Z=5 ≤ 5, Y=2 ≤ 2 and X=3 ≤ 3.
        if (ship.Z <= bay.X && ship.Y <= bay.Y && ship.X <= bay.Z) return true;
        return false;
    }

    /// <summary>
    /// Bounds are inclusive cell indices, so min (0,0,0) and max (2,1,4) give (3,2,5). A ship with
    /// no modules gets zero size.
    /// </summary>
    public static Int3 BoundsCells(ShipStats s)
        => s.ModuleCount == 0 ? Int3.Zero : s.BoundsMax - s.BoundsMin + Int3.One;

    /// <summary>Null when dockable; otherwise the failure reason.</summary>
    public static string? CanDock(HangarBayInfo bay, bool bayOccupied, bool doorOpen,
        ShipStats ship, float distanceToBay, float relativeSpeed)
    {
        // Only the first failing check is reported, so an occupied bay hides every other reason.
        if (bayOccupied) return "bay_occupied";
        if (!Fits(BoundsCells(ship), bay.SizeCells)) return "too_large";
        if (!doorOpen) return "door_closed";
        if (distanceToBay > DockMaxDistance) return "too_far";
        if (relativeSpeed > DockMaxRelativeSpeed) return "too_fast";
        return null;
    }

    /// <summary>Null when launchable; otherwise the failure reason.</summary>
    public static string? CanLaunch(bool doorOpen, in FlightState carrier)
    {
        if (!doorOpen) return "door_closed";
        // This compares the magnitude of the whole angular velocity vector, not any single axis.
        if (carrier.AngularVelocity.Length() > LaunchMaxAngularRate) return "carrier_spinning";
        return null;
    }

    /// <summary>Launched ship starts at the bay's world position; it becomes free flight at speed along the door normal.</summary>
    public static FlightState Launch(in FlightState carrier, HangarBayInfo bay, ShipStats carrierStats)
    {
        // The bay center is made relative to the carrier's center of mass, then rotated into world
        // space. The door direction gets the same rotation.
        var offset = bay.Center - carrierStats.CenterOfMass;
        var worldOffset = Vector3.Transform(offset, carrier.Orientation);
        var worldDir = Vector3.Transform(bay.Door.ToVector3(), carrier.Orientation);
        // The launched ship keeps the carrier's orientation and velocity and gains 8 along the
        // door. Its spin starts at zero rather than inheriting the carrier's.
        return new FlightState
        {
            Position = carrier.Position + worldOffset,
            Orientation = carrier.Orientation,
            LinearVelocity = carrier.LinearVelocity + worldDir * LaunchSpeed,
            AngularVelocity = Vector3.Zero,
        };
    }

    /// <summary>Mass-weighted compose of carrier + docked ships (bay offset applied as rigid body per ship).</summary>
    public static ShipStats WithDocked(ShipStats carrier, IReadOnlyList<DockedShip> docked)
    {
        // With no docked ships, the carrier's own stats object is returned as is.
        if (docked.Count == 0) return carrier;
        // ToDictionary throws if two bays share a Slot.
        var bays = carrier.HangarBays.ToDictionary(b => b.Slot);
        float mass = carrier.Mass;
        var weighted = carrier.CenterOfMass * carrier.Mass;
        var parts = new List<(float M, Vector3 C, Vector3 I, Vector3 Ip)>
        { (carrier.Mass, carrier.CenterOfMass, carrier.Inertia, carrier.InertiaProducts) };
        foreach (var d in docked)
        {
            // A docked ship whose slot matches no bay adds no mass or inertia.
            if (!bays.TryGetValue(d.BaySlot, out var bay)) continue;
            mass += d.Stats.Mass;
            weighted += bay.Center * d.Stats.Mass;
            parts.Add((d.Stats.Mass, bay.Center, d.Stats.Inertia, d.Stats.InertiaProducts));
        }
        // For example, a carrier of 900 at the origin plus a ship of 100 at bay center (0,0,10)
        // gives a center of mass of (0,0,1).
        var com = weighted / mass;
        var inertia = Vector3.Zero;
        var products = Vector3.Zero;
        foreach (var (m, c, idiag, ip) in parts)
        {
            // This applies the parallel-axis shift. In the example above, the docked ship is
            // offset (0,0,9) from the new center, which adds 100·81 to the X and Y moments.
            var d = c - com;
            inertia += idiag + m * new Vector3(
                d.Y * d.Y + d.Z * d.Z, d.X * d.X + d.Z * d.Z, d.X * d.X + d.Y * d.Y);
            products += ip - m * new Vector3(d.X * d.Y, d.X * d.Z, d.Y * d.Z);
        }
        // Each thruster copy is moved by the old center of mass minus the new one. TorquePerNewton
        // itself is reused unchanged.
        var shift = carrier.CenterOfMass - com;
        var thrusters = carrier.Thrusters.Select(t => { var x = t; x.Position += shift; return x; }).ToList();
        var thrustTorque = new Vector3[6];
        foreach (var t in thrusters)
            thrustTorque[(int)Directions.FromInt3(new Int3((int)MathF.Round(t.Direction.X), (int)MathF.Round(t.Direction.Y),
                (int)MathF.Round(t.Direction.Z)))] += t.TorquePerNewton * t.MaxForce;
        // Only mass, center of mass, inertia, products, thrusters and thrust torque are
        // recomputed. Every other stat, including bounds and thrust per direction, is the
        // carrier's own.
        return new ShipStats
        {
            ModuleCount = carrier.ModuleCount, Mass = mass, CenterOfMass = com,
            Inertia = inertia, InertiaProducts = products, Thrusters = thrusters,
            GyroTorque = carrier.GyroTorque, ThrustPerDirection = carrier.ThrustPerDirection,
            ThrustTorque = thrustTorque, TorqueAuthority = carrier.TorqueAuthority,
            PowerGen = carrier.PowerGen, PowerUse = carrier.PowerUse, HeatGen = carrier.HeatGen,
            HeatDissipation = carrier.HeatDissipation, HeatCapacity = carrier.HeatCapacity,
            BatteryCapacity = carrier.BatteryCapacity, ShieldCapacity = carrier.ShieldCapacity,
            ShieldRegen = carrier.ShieldRegen, RepairRate = carrier.RepairRate,
            CargoCapacity = carrier.CargoCapacity, TotalMaxHp = carrier.TotalMaxHp,
            CrewStations = carrier.CrewStations, BillOfMaterials = carrier.BillOfMaterials,
            BoundsMin = carrier.BoundsMin, BoundsMax = carrier.BoundsMax, DroneCapacity = carrier.DroneCapacity,
            FuelCapacity = carrier.FuelCapacity, CrewCapacity = carrier.CrewCapacity,
            CrewHealRate = carrier.CrewHealRate, Comfort = carrier.Comfort,
            HangarBays = carrier.HangarBays, SensorStrength = carrier.SensorStrength,
            SensorRange = carrier.SensorRange,
        };
    }

    /// <summary>Carrier first (caller destroys it), then docked ships ascending by ShipId.</summary>
    public static IReadOnlyList<ulong> ExtractWithCarrier(ulong carrierId, IEnumerable<DockedShip> docked)
    {
        var ids = new List<ulong> { carrierId };
        // Duplicate ids in the docked list are kept.
        ids.AddRange(docked.Select(d => d.ShipId).OrderBy(id => id));
        return ids.AsReadOnly();
    }

    /// <summary>Carrier-death catastrophe ejects docked ships with damage force along their exit direction.</summary>
    public static List<CarriedEjection> OnCarrierDestroyed(ulong raidSeed, ulong eventId,
        in FlightState carrier, ShipStats carrierStats, IEnumerable<DockedShip> docked)
    {
        var result = new List<CarriedEjection>();
        var bays = carrierStats.HangarBays.ToDictionary(b => b.Slot);
        foreach (var d in docked.OrderBy(d => d.ShipId))
        {
            // Each ship's generator is seeded from raidSeed, eventId and its own ShipId. Its
            // damage therefore does not depend on which other ships are docked.
            var rng = new DeterministicRng(DeterministicRng.Mix(DeterministicRng.Mix(raidSeed, eventId), d.ShipId));
            // A draw of 0.5 gives 0.2 + 0.125 = 0.325.
            var damage = 0.2f + 0.25f * (float)rng.NextDouble();
            // A ship with no matching bay is thrown along world +Y, without the carrier's
            // rotation.
            var dir = bays.TryGetValue(d.BaySlot, out var bay)
                ? Vector3.Transform(bay.Door.ToVector3(), carrier.Orientation)
                : Vector3.UnitY;
            // Ejection adds 16 along the exit direction, twice LaunchSpeed.
            result.Add(new CarriedEjection(d.ShipId, damage, carrier.LinearVelocity + dir * 16f));
        }
        return result;
    }
}
