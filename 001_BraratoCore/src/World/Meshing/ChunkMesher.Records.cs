/*
 * Defines the value records the mesher uses (sprayed prop instances, flat tree pictures, grown
 * trees with their leaf cells, and rings) and a Shape helper that builds MeshData. Shape.Vertex
 * appends one entry to each of five parallel mesh lists, which keeps their lengths equal.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    /// <summary>Per-instance data for a sprayed prop.</summary>
    public readonly partial record struct SprayInstance(byte Variant, Vector3 Position, Quaternion Rotation, float Scale, Vector4 Tint, Vector3 Outward, float Sway);

    /// <summary>A flat tree picture placed at a foot point.</summary>
    public readonly record struct TreePicture(byte Variant, Vector3 Foot, float Yaw, float Height, float Width, Vector4 Tint);

    private sealed record GrownTree(int X, int Y, int Z, int Length, List<(int X, int Y, int Z)> Leaves, BlockType Trunk, BlockType Foliage, int Species = 0);
    private sealed record GrownIds(int[][] SpeciesOf, ushort[] LeavesOf, bool[] Crystal);
    private readonly record struct Ring(Vector3 Centre, float Radius, float Sway, float Flutter, float Shade, float Flare = 0f);

    /// <summary>
    /// Screen, HalfW and Height are aliases that read Flare, Radius and Centre.Y.
    /// </summary>
    extension(Ring ring)
    {
        private float Screen => ring.Flare;
        private float HalfW => ring.Radius;
        private float Height => ring.Centre.Y;
    }

    private sealed partial class Shape(MeshData mesh, float scale = 0.5f, int bark = 0)
    {
        public Func<Vector3, float>? Moss { get; set; }

        public int Vertex(Vector3 at, Vector3 normal, Vector4 colour, Vector2 uv, Vector2 extra)
        {
            // Positions are multiplied by scale (0.5 by default), but normals are not.
            mesh.Positions.Add(at * scale);
            // A near-zero normal becomes UnitY, because normalizing it would give NaN.
            mesh.Normals.Add(normal.LengthSquared() > 1e-10f ? Vector3.Normalize(normal) : Vector3.UnitY);
            mesh.Colors.Add(colour);
            mesh.Uvs.Add(uv);
            mesh.Extras.Add(extra);
            // The returned index points at the same vertex in every list while all five are
            // appended together.
            return mesh.Positions.Count - 1;
        }
    }
}
