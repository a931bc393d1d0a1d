// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

// A basis and an origin: Transform3D * v = Basis * v + Origin.
public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin)
    {
        Basis = basis;
        Origin = origin;
    }

    public Transform3D(Vector3 column0, Vector3 column1, Vector3 column2, Vector3 origin)
    {
        Basis = new Basis(column0, column1, column2);
        Origin = origin;
    }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse()
    {
        Basis inverse = Basis.Inverse();
        return new Transform3D(inverse, inverse * -Origin);
    }

    public readonly Transform3D Inverse()
    {
        Basis inverse = Basis.Transposed();
        return new Transform3D(inverse, inverse * -Origin);
    }

    public readonly Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);
    public readonly Transform3D Rotated(Vector3 axis, float angle) => new Transform3D(new Basis(axis, angle), Vector3.Zero) * this;
    public readonly Transform3D RotatedLocal(Vector3 axis, float angle) => new(Basis * new Basis(axis, angle), Origin);
    public readonly Transform3D Scaled(Vector3 scale) => new(Basis.Scaled(scale), Origin * scale);
    public readonly Transform3D ScaledLocal(Vector3 scale) => new(Basis.ScaledLocal(scale), Origin);
    public readonly Transform3D Translated(Vector3 offset) => new(Basis, Origin + offset);
    public readonly Transform3D TranslatedLocal(Vector3 offset) => new(Basis, Origin + Basis * offset);

    public readonly Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Basis look = Basis.LookingAt(target - Origin, up, useModelFront);
        return new Transform3D(look.ScaledLocal(Basis.Scale), Origin);
    }

    public readonly Transform3D InterpolateWith(Transform3D transform, float weight) =>
        new(Basis.Slerp(transform.Basis, weight), Origin.Lerp(transform.Origin, weight));

    public readonly bool IsEqualApprox(Transform3D other) => Basis.IsEqualApprox(other.Basis) && Origin.IsEqualApprox(other.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;

    public static Transform3D operator *(Transform3D left, Transform3D right) =>
        new(left.Basis * right.Basis, left.Basis * right.Origin + left.Origin);

    public static Aabb operator *(Transform3D transform, Aabb aabb)
    {
        Vector3 center = transform * aabb.GetCenter();
        Vector3 half = aabb.Size * 0.5f;
        Basis b = transform.Basis;
        Vector3 extent = b.X.Abs() * Math.Abs(half.X) + b.Y.Abs() * Math.Abs(half.Y) + b.Z.Abs() * Math.Abs(half.Z);
        return new Aabb(center - extent, extent * 2f);
    }

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);

    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform3D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}
