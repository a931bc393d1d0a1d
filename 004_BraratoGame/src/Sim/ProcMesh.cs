using System.Collections.Generic;
using Godot;

namespace Brarato.Game.Sim;

// Procedural mesh data. The byte constants are the 8 named per-vertex
// surface zones the emitters tag with.
public sealed class ProcMesh
{
    /// <summary>
    /// Zone tags fit 0 to 7.
    /// </summary>
    public const byte Plate = 0, Trim = 1, Accent = 2, Nav = 3, Scorch = 4,
                      Glow = 5, Grille = 6, Heat = 7;

    /// <summary>
    /// V, N and Zone must grow together so the same index refers to the same vertex.
    /// </summary>
    public readonly List<Vector3> V = new();
    public readonly List<Vector3> N = new();
    /// <remarks>
    /// One zone tag per vertex, parallel to <see cref="V"/> and
    /// <see cref="N"/>.
    /// </remarks>
    public readonly List<byte> Zone = new();
}
