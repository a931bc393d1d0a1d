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
    Weapons = Primary,
    Special = Secondary,
    MainBattery = Primary,
    Flares = Countermeasure,
    Utility = Countermeasure,
    DirectFire = Primary,
    Forward = Primary,
    Missile = Secondary,
    Aft = Secondary,
    PointDefence = PointDefense,
}

/// <summary>
/// Homing weapons draw from the missile stock in TtkHarness and count as damaging whatever their
/// fire group.
/// </summary>
public enum WeaponGuidance { None, Homing, Guided = Homing, RadarMissile = Homing, Unguided = None, Fixed = None, Missile = Homing, Seeker = Homing, GuidedMissile = Homing }
