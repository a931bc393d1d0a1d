// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public struct Aabb : IEquatable<Aabb>
{
    public Vector3 Position { readonly get; set; }
    public Vector3 Size { readonly get; set; }

    public Aabb(Vector3 position, Vector3 size)
    {
        Position = position;
        Size = size;
    }

    public Vector3 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public readonly Vector3 GetCenter() => Position + Size * 0.5f;
    public readonly float GetVolume() => Size.X * Size.Y * Size.Z;

    public readonly Aabb Abs()
    {
        Vector3 end = End;
        Vector3 min = Position.Min(end);
        return new Aabb(min, end.Max(Position) - min);
    }

    public readonly Aabb Grow(float by) => new(Position - new Vector3(by, by, by), Size + new Vector3(by, by, by) * 2f);

    public readonly Aabb Merge(Aabb with)
    {
        Vector3 min = Position.Min(with.Position);
        Vector3 max = End.Max(with.End);
        return new Aabb(min, max - min);
    }

    public readonly Aabb Expand(Vector3 point)
    {
        Vector3 min = Position.Min(point);
        Vector3 max = End.Max(point);
        return new Aabb(min, max - min);
    }

    public readonly bool HasPoint(Vector3 point)
    {
        Vector3 end = End;
        return point.X >= Position.X && point.Y >= Position.Y && point.Z >= Position.Z
            && point.X <= end.X && point.Y <= end.Y && point.Z <= end.Z;
    }

    public readonly bool Intersects(Aabb with)
    {
        Vector3 end = End, withEnd = with.End;
        return Position.X < withEnd.X && end.X > with.Position.X
            && Position.Y < withEnd.Y && end.Y > with.Position.Y
            && Position.Z < withEnd.Z && end.Z > with.Position.Z;
    }

    public readonly bool Encloses(Aabb with)
    {
        Vector3 end = End, withEnd = with.End;
        return with.Position.X >= Position.X && with.Position.Y >= Position.Y && with.Position.Z >= Position.Z
            && withEnd.X <= end.X && withEnd.Y <= end.Y && withEnd.Z <= end.Z;
    }

    // Corner idx takes X from bit 2, Y from bit 1 and Z from bit 0 (0 is Position, 7 is End).
    public readonly Vector3 GetEndpoint(int idx)
    {
        if (idx < 0 || idx > 7) throw new ArgumentOutOfRangeException(nameof(idx));
        return Position + new Vector3((idx & 4) != 0 ? Size.X : 0, (idx & 2) != 0 ? Size.Y : 0, (idx & 1) != 0 ? Size.Z : 0);
    }

    public readonly Vector3.Axis GetLongestAxisIndex() => Size.MaxAxisIndex();
    public readonly float GetLongestAxisSize() => Math.Max(Size.X, Math.Max(Size.Y, Size.Z));

    public readonly bool IsEqualApprox(Aabb other) => Position.IsEqualApprox(other.Position) && Size.IsEqualApprox(other.Size);

    public static bool operator ==(Aabb left, Aabb right) => left.Equals(right);
    public static bool operator !=(Aabb left, Aabb right) => !left.Equals(right);

    public readonly bool Equals(Aabb other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Aabb other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
