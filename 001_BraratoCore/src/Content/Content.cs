using System.Numerics;

namespace Brarato.Core.Content;

/// <summary>Quality tier of an item.</summary>
public enum Rarity { Common, Uncommon, Rare, Epic, Legendary }

public enum ItemCategory { Module, Material, Resource, Ammo, Consumable, Salvage, Drone, Ore = Resource }

/// <summary>
/// PointDefense fires without player input.
/// </summary>
public enum FireGroup
{
    Primary,        // LMB
    Secondary,      // RMB
    PointDefense,   // automatic
    /// <summary>
    /// Countermeasure launcher. Distinct from PointDefense so the spoof-vs-intercept split
    /// stays legible.
    /// </summary>
    Countermeasure,
    Decoy = Countermeasure,
    LimitedNoise = Countermeasure,
}

/// <summary>
/// Homing weapons draw from the missile stock in TtkHarness and count as damaging whatever their
/// fire group.
/// </summary>
public enum WeaponGuidance { None, Homing, Guided = Homing, RadarMissile = Homing }
