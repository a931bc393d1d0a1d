// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public struct Vector3I : IEquatable<Vector3I>
{
    public int X;
    public int Y;
    public int Z;

    public Vector3I(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3I Zero => new(0, 0, 0);
    public static Vector3I One => new(1, 1, 1);

    public static Vector3I operator +(Vector3I left, Vector3I right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3I operator -(Vector3I left, Vector3I right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3I operator -(Vector3I vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3I operator *(Vector3I vec, int scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static bool operator ==(Vector3I left, Vector3I right) => left.Equals(right);
    public static bool operator !=(Vector3I left, Vector3I right) => !left.Equals(right);
    public static implicit operator Vector3(Vector3I value) => new(value.X, value.Y, value.Z);
    public static explicit operator Vector3I(Vector3 value) => new((int)value.X, (int)value.Y, (int)value.Z);

    public readonly bool Equals(Vector3I other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}
