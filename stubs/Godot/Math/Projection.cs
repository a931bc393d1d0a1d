// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

// A 4x4 matrix held as four columns X, Y, Z and W.
public struct Projection : IEquatable<Projection>
{
    public Vector4 X;
    public Vector4 Y;
    public Vector4 Z;
    public Vector4 W;

    public Projection(Vector4 x, Vector4 y, Vector4 z, Vector4 w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public Projection(Transform3D transform)
    {
        Basis b = transform.Basis;
        X = new Vector4(b.X.X, b.X.Y, b.X.Z, 0);
        Y = new Vector4(b.Y.X, b.Y.Y, b.Y.Z, 0);
        Z = new Vector4(b.Z.X, b.Z.Y, b.Z.Z, 0);
        W = new Vector4(transform.Origin.X, transform.Origin.Y, transform.Origin.Z, 1);
    }

    public static Projection Identity => new(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));

    public static Vector4 operator *(Projection projection, Vector4 vector) =>
        projection.X * vector.X + projection.Y * vector.Y + projection.Z * vector.Z + projection.W * vector.W;

    public static Projection operator *(Projection left, Projection right) =>
        new(left * right.X, left * right.Y, left * right.Z, left * right.W);

    public static bool operator ==(Projection left, Projection right) => left.Equals(right);
    public static bool operator !=(Projection left, Projection right) => !left.Equals(right);

    public readonly bool Equals(Projection other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object? obj) => obj is Projection other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}, W: {W}]";
}
