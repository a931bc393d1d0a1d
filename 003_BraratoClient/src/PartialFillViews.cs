/*
 * Keeps one heap mesh per partially filled block in step with the client's partial fills.
 * Initialize subscribes OnPartialChanged to the client's PartialChanged event. Each event either
 * frees the heap at that position, when the fill is gone, or creates or reuses a MeshInstance3D
 * and rebuilds its mesh through Heap, coloured by the block and lit by SkyLight's daylight. _views
 * holds at most one instance per BlockPos, and _Process only sets visibility from the supplied
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>The partial fills of <see cref="GameClient.Partials"/>, shown and
/// kept in step as they change: each a rounded heap at its own fraction of the
/// block, in its own block's colour and lit by the daylight at its position,
/// kept apart from the mesh. A fill that goes away frees its heap at once.</summary>
public partial class PartialFillViews : Node3D
{
    /// <summary>
    /// The heap's radius as a share of the 0.5 block edge, so 0.72 × 0.5 gives 0.36.
    /// </summary>
    private const float Spread = 0.72f;

    /// <summary>
    /// With the centre ring counted, this gives (7 + 1) × 18 = 144 vertices per heap.
    /// </summary>
    private const int Rings = 7;

    private const int Segments = 18;

    private GameClient _client;

    private Material _material;

    private Func<bool> _shown;

    /// <summary>
    /// An entry is removed and its node freed when its position leaves the client's Partials.
    /// </summary>
    private readonly Dictionary<BlockPos, MeshInstance3D> _views = new();

    /// <summary>The client whose partial fills are shown, the material the
    /// heaps are drawn in, and whether they are shown at all.</summary>
    public void Initialize(GameClient client, Material ground, Func<bool> shown)
    {
        _client = client;
        _material = ground;
        _shown = shown;
        // Initialize must run before the node processes, since _Process calls _shown every frame.
        client.PartialChanged += OnPartialChanged;
    }

    public override void _Process(double delta)
    {
        Visible = _shown();
    }

    private void OnPartialChanged(BlockPos position)
    {
        // A change with no entry in Partials means the fill has gone.
        if (!_client.Partials.TryGetValue(position, out var partial))
        {
            if (_views.Remove(position, out var view))
            {
                view.QueueFree();
            }

            return;
        }

        if (!_views.TryGetValue(position, out var placed))
        {
            // The instance is kept across later changes, and only its position and mesh are
            // replaced.
            _views[position] = placed = new MeshInstance3D { MaterialOverride = _material };
            AddChild(placed);
        }

        var size = 0.5f;
        // Centres the heap on its block at half scale, so block (2, 1, 4) sits at (1.25, 0.5,
        // 2.25).
        placed.Position = new Vector3(position.X + 0.5f, position.Y, position.Z + 0.5f) * size;
        placed.Mesh = Heap(partial.Block, partial.Fraction, Daylight(_client, position));
    }

    private ArrayMesh Heap(ushort block, float fraction, float daylight)
    {
        var size = 0.5f;
        var radius = Spread * size;
        // The 0.03 floor keeps a near-empty fill visible; a fraction of 0.4 gives 0.2.
        var height = Math.Max(0.03f, size * fraction);
        // The profile is zero at the rim and is clamped to 0 beyond it.
        float Height(float y) => height * MathF.Pow(Math.Max(0f, 1 - ((y / radius) * (y / radius))), 1.6f);
        // A central difference of ±0.002, clamped to [0, radius], so the centre and the rim take
        // one-sided steps.
        float Slope(float ax) => (Height(Math.Min(radius, ax + 0.002f)) - Height(Math.Max(0f, ax - 0.002f)))
            / (Math.Min(radius, ax + 0.002f) - Math.Max(0f, ax - 0.002f));
        var colour = _client.Blocks[block].ColorRgba;
        var tint = new Color(colour.X, colour.Y, colour.Z, 1f);
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        for (var ring = 0; ring <= Rings; ring++)
        {
            // Ring 0 has a radial of 0, so its 18 vertices all meet at the peak.
            var radial = radius * ring / (float)Rings;
            for (var k = 0; k < Segments; k++)
            {
                var angle = MathF.Tau * k / Segments;
                float cos;
                float sin;
                cos = MathF.Cos(angle);
                sin = MathF.Sin(angle);
                vertices.Add(new Vector3(radial * cos, Height(radial), radial * sin));
                var slope = Slope(radial);
                // The slope is negative on the flanks, so each normal leans outward from the
                // centre.
                normals.Add(new Vector3(-slope * cos, 1f, -slope * sin).Normalized());
            }
        }

        var indices = new List<int>();
        for (var ring = 0; ring < Rings; ring++)
        {
            for (var k = 0; k < Segments; k++)
            {
                var next = (k + 1) % Segments;
                var a = (ring * Segments) + k;
                var b = (ring * Segments) + next;
                var c = ((ring + 1) * Segments) + k;
                var d = ((ring + 1) * Segments) + next;
                // Two triangles per quad between a ring and the next one out; next wraps segment
                // 17 to 0, which closes the circle.
                indices.AddRange([a, c, b, b, c, d]);
            }
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = Enumerable.Repeat(tint, vertices.Count).ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = new Vector2[vertices.Count];
        // The second UV carries the block id and the daylight, the same on every vertex, for the
        // material to read.
        arrays[(int)Mesh.ArrayType.TexUV2] = Enumerable.Repeat(new Vector2(block, daylight), vertices.Count).ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();
        var mesh = new ArrayMesh();
        EngineMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>A heap's daylight, the mesher's own sky-light reading at its
    /// position.</summary>
    public static float Daylight(GameClient client, BlockPos position)
    {
        return SkyLight.Daylight(SkyLight.At(client.World, position));
    }
}
