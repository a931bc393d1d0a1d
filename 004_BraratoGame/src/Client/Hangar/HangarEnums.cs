/*
 * Declares the hangar's inspection overlay, hull filter and cut-axis choices as plain enums
 * without behavior.
 */
namespace Brarato.Game.Client.Hangar;

/// <summary>Client-side inspection overlays.</summary>
public enum BuildOverlay { None, Structure, Power, Thrust, Com, Heat, Crew, Weapons }

/// <summary>Hull inspection filters.</summary>
public enum InspectFilter { None, Weapons, Engines, Power, Defense, Crew, Damaged }

public enum CutAxis { Top, Longitudinal, Transverse }
