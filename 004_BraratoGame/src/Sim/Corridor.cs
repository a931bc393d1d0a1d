using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// A traversable channel carved between two POIs, running from
/// <see cref="A"/> to <see cref="B"/> with the given <see cref="Radius"/>.
/// </summary>
public readonly record struct Corridor(Vector3 A, Vector3 B, float Radius, string Purpose);
