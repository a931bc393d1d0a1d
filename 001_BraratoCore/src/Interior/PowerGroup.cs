namespace Brarato.Core.Interior;

/// <summary>
/// Implicit values 0–3 follow declaration order; inserting a member renumbers later ones.
/// </summary>
public enum PowerGroup : byte { Weapons, Shields, Engines, LifeSupport, Lab = LifeSupport }
