using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// A local spatial anchor inside a local system, tagged with the owning POI
/// and its role.
/// </summary>
public readonly record struct Anchor(int PoiId, string Role, Vector3 Pos);
