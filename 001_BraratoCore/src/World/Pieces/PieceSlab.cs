using System.Numerics;
using Brarato.Core;

namespace Brarato.Core.World.Pieces;

/// <summary>A slab in one space: the part of the space's cube lying within <see cref="Thickness"/> below the plane Normal·p = Offset.</summary>
public readonly record struct PieceSlab(Vector3 SpaceMin, Vector3 Normal, float Offset, float Thickness)
{
    private static readonly float Size = 0.5f;

    /// <summary>Signed height of a point over the slab's top plane.</summary>
    public float Above(Vector3 point) => Vector3.Dot(Normal, point) - Offset;

    public bool Contains(Vector3 point)
    {
        Vector3 local = point - SpaceMin;
        float above = Above(point);
        return local.X >= 0f && local.Y >= 0f && local.Z >= 0f
            && local.X <= Size && local.Y <= Size && local.Z <= Size
            && above <= 0f && above >= -Thickness;
    }

    /// <summary>Distance along the ray to where it enters the slab, and the face normal it enters through.</summary>
    public (float, Vector3)? Hit(Vector3 origin, Vector3 way, float reach)
    {
        float enter = 0f;
        float exit = reach;
        Vector3 normal = Vector3.Zero;
        if (!PieceGeometry.Clip(origin, way, SpaceMin, SpaceMin + new Vector3(Size), ref enter, ref exit, ref normal))
            return null;

        // A ray parallel to the slab's planes stays at one height, so it is inside the band either
        // along its whole length or not at all.
        float facing = Vector3.Dot(Normal, way);
        float above = Above(origin);
        if (MathF.Abs(facing) < 1e-9f)
        {
            if (above > 0f || above < -Thickness)
                return null;
        }
        else
        {
            // Distances along the ray to the top and bottom planes; their order flips with the
            // sign of facing, so near and far are sorted below.
            float top = -above / facing;
            float bottom = (-Thickness - above) / facing;
            float near = top < bottom ? top : bottom;
            float far = top < bottom ? bottom : top;
            // If the band is entered later than the cube, the ray enters through a slab plane, and
            // the normal must oppose the ray.
            if (near > enter)
            {
                enter = near;
                normal = facing < 0f ? Normal : -Normal;
            }
            exit = MathF.Min(exit, far);
        }

        // A zero normal means no entry face was found, which is reported as no hit.
        if (enter <= exit && normal != Vector3.Zero)
            return (enter, normal);
        return null;
    }
}
