using Brarato.Core.Ships;

namespace Brarato.Core.Flight;

/// <summary>
/// Per-tick battery and heat bookkeeping carried between steps. The catalog's <c>ShipStats</c>
/// holds the static caps these operate against — they are never modified, so one stats record
/// backs every ship of that type.
/// </summary>
public struct PowerHeatState
{
    /// <summary>Charge currently stored; 0 ..= <see cref="ShipStats.BatteryCapacity"/>.</summary>
    public float BatteryCharge;

    /// <summary>Current heat accumulation.</summary>
    public float Heat;

    /// <summary>Sticky thermal-shutdown mark; while set the ship cannot boost.</summary>
    public bool Overheated;

    /// <summary>Share of last tick's power demand that was met: 1 = fully powered, 0 = unpowered.</summary>
    public float PowerSatisfaction;

    /// <summary>
    /// Any positive charge is enough. The overheated mark alone blocks boost, even with a full
    /// battery.
    /// </summary>
    public readonly bool CanBoost => BatteryCharge > 0f && !Overheated;

    /// <summary>Battery full, cold, powered.</summary>
    public static PowerHeatState Initial(ShipStats stats) => new()
    {
        BatteryCharge = stats.BatteryCapacity,
        PowerSatisfaction = 1f,
    };
}
