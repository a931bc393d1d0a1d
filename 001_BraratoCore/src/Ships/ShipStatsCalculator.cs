/*
 * Totals a ship's physical and system statistics from its placed modules into one ShipStats value.
 * The shorter overloads lead into the three-argument Compute. That method first finds total mass
 * and centre of mass, then makes a second pass. The second pass adds inertia, hit points,
 * materials and bounds for every listed module, and the remaining system stats only for modules
 * the predicate reports as operational. Thrusters add per-direction thrust and torque. Afterwards,
 * joined room extensions add bonuses looked up through RoomBonusOf.
 */
using System.Numerics;

namespace Brarato.Core.Ships;

public readonly record struct HangarBayInfo(int Slot, string ModuleId, Int3 SizeCells, Int3 MinCell, Vector3 Center, Direction Door);

public static class ShipStatsCalculator
{
    public const float HeatCapacityPerKg = 0.05f;

    public static ShipStats Compute(Blueprint blueprint, ModuleCatalog catalog)
        => Compute(new ShipGrid(blueprint, catalog));

    /// <summary>
    /// Treats every module in the grid as operational.
    /// </summary>
    public static ShipStats Compute(ShipGrid grid)
        => Compute(grid, grid.Modules.Keys, _ => true);

    public static ShipStats Compute(
        ShipGrid grid, IEnumerable<int> slots, Func<int, bool> isOperational)
    {
        float cellSize = grid.Catalog.CellSize;
        // Slots missing from the grid are dropped and the rest are sorted, so the thruster and bay
        // lists come out in slot order whatever the input order; a slot listed twice is counted
        // twice.
        var modules = slots.Where(grid.Modules.ContainsKey).OrderBy(s => s)
            .Select(s => grid.Modules[s]).ToList();
        if (modules.Count == 0) return ShipStats.Empty;

        float mass = 0f;
        Vector3 momentSum = Vector3.Zero;
        foreach (var m in modules)
        {
            mass += m.Definition.Mass;
            momentSum += m.CenterMeters(cellSize) * m.Definition.Mass;
        }
        // Mass-weighted mean of module centres: 10 kg at x=0 and 30 kg at x=4 give x=3. Zero total
        // mass falls back to the origin instead of dividing by zero.
        Vector3 com = mass > 0 ? momentSum / mass : Vector3.Zero;

        Vector3 inertia = Vector3.Zero;
        Vector3 products = Vector3.Zero;
        var thrusters = new List<ThrusterInfo>();
        float[] thrustPerDirection = new float[6];
        Vector3[] torque = new Vector3[6];
        Vector3 posPart = Vector3.Zero, negPart = Vector3.Zero;
        float power = 0f, powerUse = 0f, heat = 0f, dissipation = 0f;
        float battery = 0f, shield = 0f, shieldRegen = 0f, repair = 0f;
        int droneCapacity = 0, fuelCapacity = 0, crewCapacity = 0;
        float crewHeal = 0f, comfort = 0f;
        float cargo = 0f, gyro = 0f, sensorStrength = 0f, sensorRange = 0f, maxHp = 0f;
        var hangarBays = new List<HangarBayInfo>();
        var crewStations = new Dictionary<CrewStation, int>();
        var billOfMaterials = new Dictionary<string, int>(StringComparer.Ordinal);
        Int3 boundsMin = new(int.MaxValue, int.MaxValue, int.MaxValue);
        Int3 boundsMax = new(int.MinValue, int.MinValue, int.MinValue);

        foreach (var m in modules)
        {
            var d = m.Definition;
            Vector3 r = m.CenterMeters(cellSize) - com;

            Vector3 size = m.RotatedSize.ToVector3() * cellSize;
            // Each module adds its own solid-box inertia (mass/12 times the two other squared side
            // lengths) plus the parallel-axis term about the centre of mass: a 12 kg, 1 m cube at
            // r=(2,0,0) adds 2 about X and 2+48=50 about Y and Z.
            inertia += new Vector3(
                d.Mass / 12f * (size.Y * size.Y + size.Z * size.Z) + d.Mass * (r.Y * r.Y + r.Z * r.Z),
                d.Mass / 12f * (size.X * size.X + size.Z * size.Z) + d.Mass * (r.X * r.X + r.Z * r.Z),
                d.Mass / 12f * (size.X * size.X + size.Y * size.Y) + d.Mass * (r.X * r.X + r.Y * r.Y));
            // Products of inertia in XY, XZ, YZ order, stored negated; only the offset term
            // appears because a box's own products about its centre are zero.
            products -= new Vector3(d.Mass * r.X * r.Y, d.Mass * r.X * r.Z, d.Mass * r.Y * r.Z);

            maxHp += d.MaxHp;
            billOfMaterials[d.ItemId] = billOfMaterials.GetValueOrDefault(d.ItemId) + 1;
            boundsMin = Int3.Min(boundsMin, m.Min);
            // Bounds are inclusive cell indices, so a module two cells wide at min 0 spans cells 0
            // to 1.
            boundsMax = Int3.Max(boundsMax, m.Min + m.RotatedSize - Int3.One);

            // Mass, inertia, hit points, materials and bounds above include non-operational
            // modules; everything below counts only operational ones.
            if (!isOperational(m.Slot)) continue;

            power += d.PowerGen; powerUse += d.PowerUse;
            heat += d.HeatGen; dissipation += d.HeatDissipation;
            battery += d.BatteryCapacity; shield += d.ShieldCapacity;
            shieldRegen += d.ShieldRegen; repair += d.RepairRate;
            cargo += d.CargoVolume; gyro += d.GyroTorque;
            droneCapacity += d.DroneCapacity; fuelCapacity += d.FuelCapacity;
            crewCapacity += d.CrewCapacity; crewHeal += d.CrewHealRate; comfort += d.Comfort;
            // Only the first direction in Directions.All whose bit is set in the door face mask is
            // recorded, so a module yields one bay entry.
            if (m.HangarDoorFace != Directions.None)
                hangarBays.Add(new HangarBayInfo(m.Slot, m.Definition.Id, m.RotatedSize, m.Min,
                    m.CenterMeters(cellSize),
                    Directions.All.First(dd => (m.HangarDoorFace & Directions.ToMask(dd)) != 0)));
            sensorStrength += d.SensorStrength; sensorRange += d.SensorRange;
            if (d.CrewStation != CrewStation.None)
                crewStations[d.CrewStation] = crewStations.GetValueOrDefault(d.CrewStation) + 1;

            if (d.Thrust <= 0f) continue;
            // Omnidirectional thrusters give their full thrust in all six directions, with one
            // ThrusterInfo per direction.
            if (d.OmniThrust)
            {
                foreach (var dir in Directions.All)
                {
                    Vector3 tq = Vector3.Cross(r, Directions.ToVector3(dir) * d.Thrust);
                    thrustPerDirection[(int)dir] += d.Thrust;
                    torque[(int)dir] += tq;
                    thrusters.Add(new ThrusterInfo(m.Slot, r, Directions.ToVector3(dir), d.Thrust));
                    // Positive and negative torque components are summed separately per axis, so
                    // opposing torques do not cancel before torque authority is taken.
                    posPart += Vector3.Max(tq, Vector3.Zero);
                    negPart += Vector3.Max(-tq, Vector3.Zero);
                }
            }
            else
            {
                // Fixed thrusters push only along the module's Forward and add nothing to the
                // torque authority sums.
                Direction dir = m.Forward;
                thrustPerDirection[(int)dir] += d.Thrust;
                torque[(int)dir] += Vector3.Cross(r, Directions.ToVector3(dir) * d.Thrust);
                thrusters.Add(new ThrusterInfo(m.Slot, r, Directions.ToVector3(dir), d.Thrust));
            }
        }

        // Per axis, the weaker of the two rotation senses from omni thrusters, halved, sets the
        // thrust share of authority.
        var torqueAuthority = Vector3.Min(posPart, negPart) * 0.5f
            + new Vector3(gyro); // gyros count every pitch, yaw and roll equally

        if (grid.Rooms.JoinedExtensions.Count > 0)
        {
            // Bonuses apply only to joined extensions that are operational.
            foreach (var extension in modules.Where(m => grid.Rooms.JoinedExtensions.Contains(m.Slot)
                                                       && isOperational(m.Slot)))
            {
                var bonus = RoomBonusOf(grid, extension);
                if (bonus is null) continue;
                crewCapacity += bonus.CrewCapacity;
                cargo += bonus.CargoVolume;
                crewHeal += bonus.CrewHealRate;
                comfort += bonus.Comfort;
                sensorRange += bonus.SensorRange;
            }
        }

        return new ShipStats
        {
            ModuleCount = modules.Count, Mass = mass, CenterOfMass = com,
            Inertia = inertia, InertiaProducts = products,
            Thrusters = thrusters, GyroTorque = gyro,
            ThrustPerDirection = thrustPerDirection, ThrustTorque = torque, TorqueAuthority = torqueAuthority,
            PowerGen = power, PowerUse = powerUse, HeatGen = heat, HeatDissipation = dissipation,
            HeatCapacity = mass * HeatCapacityPerKg,
            BatteryCapacity = battery, ShieldCapacity = shield, ShieldRegen = shieldRegen,
            RepairRate = repair, DroneCapacity = droneCapacity, FuelCapacity = fuelCapacity,
            CrewCapacity = crewCapacity, CrewHealRate = crewHeal, Comfort = comfort,
            HangarBays = hangarBays, SensorStrength = sensorStrength, SensorRange = sensorRange,
            CargoCapacity = cargo, TotalMaxHp = maxHp,
            CrewStations = crewStations, BillOfMaterials = billOfMaterials,
            BoundsMin = boundsMin, BoundsMax = boundsMax
        };
    }

    /// <summary>
    /// Finds the room from the extension's first cell; returns null if the module is not a joined
    /// extension, that cell has no room, or the catalog lacks the room type.
    /// </summary>
    public static RoomCellBonus? RoomBonusOf(ShipGrid grid, PlacedModuleInfo extension)
    {
        if (!grid.Rooms.JoinedExtensions.Contains(extension.Slot)) return null;
        var room = grid.Rooms.RoomOf(extension.Cells[0]);
        return room is not null && grid.Catalog.TryGet(room.Type, out var roomModule)
            ? roomModule.RoomCellBonus : null;
    }
}
