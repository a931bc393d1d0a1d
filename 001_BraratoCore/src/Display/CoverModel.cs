using System.Numerics;

namespace Brarato.Core.Display;

/// Triangulated cover for the land a low detail level leaves out - vertices with
/// normals, texture coordinates, and optional second texture coordinates.
public sealed record CoverModel(
    Vector3[] Positions,
    Vector3[] Normals,
    Vector2[] Uvs,
    int[] Indices,
    Vector2[]? Uv2 = null)
{
    /// <summary>
    /// Integer division drops any leftover indices. For example, 7 indices count as 2 triangles.
    /// </summary>
    public int Triangles => Indices.Length / 3;
}
