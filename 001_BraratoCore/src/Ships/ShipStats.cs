/*
 * Aggregate physical and system figures for one ship, produced by ShipStatsCalculator and replaced
 * wholesale by ShipRuntime on each recompute. Every property is init-only except FlightCache, so a
 * new instance implies fresh figures.
 */
using System.Numerics;

namespace Brarato.Core.Ships;

public sealed class ShipStats
{
    /// <summary>
    /// Shared zero-valued instance; its arrays and dictionaries are shared by every user, so they
    /// must not be written.
    /// </summary>
    public static readonly ShipStats Empty = new();

    public int ModuleCount { get; init; }
    public float Mass { get; init; }

    public Vector3 CenterOfMass { get; init; }
    public Vector3 Inertia { get; init; }
    public Vector3 InertiaProducts { get; init; }

    public float Thrust(Direction d) => ThrustPerDirection[(int)d];
    /// <summary>
    /// Zero mass yields zero acceleration instead of dividing by zero.
    /// </summary>
    public float MaxAcceleration(Direction d) => Mass > 0f ? ThrustPerDirection[(int)d] / Mass : 0f;

    /// <summary>
    /// Six entries indexed by (int)Direction, the same index used by Thrust and ThrustTorque.
    /// </summary>
    public float[] ThrustPerDirection { get; init; } = new float[6];
    public Vector3[] ThrustTorque { get; init; } = new Vector3[6];

    public float TotalThrust => ThrustPerDirection.Sum();
    public float GyroTorque { get; init; }

    /// <summary>быстрый кеш для FlightModel; инвалидируется ссылкой — спецификация хранит ссылку на ShipStats</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal object? FlightCache { get; set; }

    public Vector3 TorqueAuthority { get; init; }

    public IReadOnlyList<ThrusterInfo> Thrusters { get; init; } = Array.Empty<ThrusterInfo>();
    public IReadOnlyList<HangarBayInfo> HangarBays { get; init; } = Array.Empty<HangarBayInfo>();

    public float PowerGen { get; init; }
    public float PowerUse { get; init; }
    public float PowerBalance => PowerGen - PowerUse;

    public float HeatGen { get; init; }
    public float HeatDissipation { get; init; }
    public float HeatCapacity { get; init; }
    /// <summary>
    /// A positive value means dissipation exceeds generation; the subtraction order is the reverse
    /// of PowerBalance.
    /// </summary>
    public float HeatBalance => HeatDissipation - HeatGen;
    public float BatteryCapacity { get; init; }

    public float ShieldCapacity { get; init; }
    public float ShieldRegen { get; init; }

    public int DroneCapacity { get; init; }
    public int CrewCapacity { get; init; }
    public float CrewHealRate { get; init; }
    public float Comfort { get; init; }
    public int FuelCapacity { get; init; }

    public float SensorStrength { get; init; }
    public float SensorRange { get; init; }
    public float RepairRate { get; init; }
    public float CargoCapacity { get; init; }

    public Dictionary<CrewStation, int> CrewStations { get; init; } = new();
    /// <summary>
    /// A station type that is absent counts as zero.
    /// </summary>
    public int CrewStationCount(CrewStation s) => CrewStations.TryGetValue(s, out int n) ? n : 0;

    public float TotalMaxHp { get; init; }

    /// <summary>
    /// Material keys compare ordinally, so case differences make separate entries.
    /// </summary>
    public Dictionary<string, int> BillOfMaterials { get; init; } = new(StringComparer.Ordinal);

    public Int3 BoundsMin { get; init; }
    public Int3 BoundsMax { get; init; }
}
