using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// A non-collider authored prop at a design POI. Places the POI's
/// <c>Asset</c> at <c>Pos</c> with a rotation quaternion and uniform scale
/// (colliders ride <see cref="StaticCollider"/>).
/// </summary>
public readonly record struct Prop(int PoiId, string Asset, Vector3 Pos, Quaternion Rot, float Scale);
