using System.Numerics;

namespace Brarato.Core;

/// <summary>An integer grid cell or size (X right, Y up, Z forward).</summary>
public readonly record struct Int3(int X, int Y, int Z)
{
    public static readonly Int3 Zero = new(0, 0, 0);
    public static readonly Int3 One = new(1, 1, 1);

    public int Volume => X * Y * Z;

    public Int3 Abs() => new(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));

    public Vector3 ToVector3() => new(X, Y, Z);

    public static Int3 Min(Int3 a, Int3 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    public static Int3 Max(Int3 a, Int3 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

    public static Int3 operator +(Int3 a, Int3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Int3 operator -(Int3 a, Int3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Int3 operator -(Int3 a) => new(-a.X, -a.Y, -a.Z);
    public static Int3 operator *(Int3 a, int k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Int3 operator *(int k, Int3 a) => new(a.X * k, a.Y * k, a.Z * k);

    public override string ToString() => $"({X}, {Y}, {Z})";
}
