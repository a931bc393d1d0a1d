namespace Brarato.Core.Ships;

/// <summary>A soft allocation bucket.</summary>
public enum BudgetGroup { Weapons, Armor, Hull, Shields, Engines, Systems, Hangar, Defense, Power, Support, Utility }
