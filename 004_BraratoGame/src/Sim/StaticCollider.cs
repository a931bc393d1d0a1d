using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// A POI-keyed hard sphere.
///
/// <para>The record tags the owning POI so a collider can be traced back to
/// its design node without rehashing positions.</para>
/// </summary>
public readonly record struct StaticCollider(int PoiId, Vector3 Pos, float Radius);
