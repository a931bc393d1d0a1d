// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

// The points p with Normal.Dot(p) == D.
public struct Plane : IEquatable<Plane>
{
    public Vector3 Normal;
    public float D;

    public Plane(Vector3 normal, float d)
    {
        Normal = normal;
        D = d;
    }

    public Plane(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        D = normal.Dot(point);
    }

    public readonly float DistanceTo(Vector3 point) => Normal.Dot(point) - D;
    public readonly bool IsPointOver(Vector3 point) => DistanceTo(point) > 0;

    public static bool operator ==(Plane left, Plane right) => left.Equals(right);
    public static bool operator !=(Plane left, Plane right) => !left.Equals(right);

    public readonly bool Equals(Plane other) => Normal == other.Normal && D == other.D;
    public override readonly bool Equals(object? obj) => obj is Plane other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Normal, D);
    public override readonly string ToString() => $"[N: {Normal}, D: {D}]";
}
