// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { readonly get; set; }
    public Vector2 Size { readonly get; set; }

    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }

    public Rect2(float x, float y, float width, float height)
    {
        Position = new Vector2(x, y);
        Size = new Vector2(width, height);
    }

    public Rect2(Vector2 position, float width, float height) : this(position, new Vector2(width, height)) { }

    public Vector2 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
    public readonly float GetArea() => Size.X * Size.Y;
    public readonly bool HasArea() => Size.X > 0 && Size.Y > 0;

    public readonly Rect2 Abs()
    {
        Vector2 end = End;
        Vector2 min = Position.Min(end);
        return new Rect2(min, end.Max(Position) - min);
    }

    public readonly Rect2 Grow(float by) => new(Position - new Vector2(by, by), Size + new Vector2(by, by) * 2f);

    public readonly Rect2 Merge(Rect2 b)
    {
        Vector2 min = Position.Min(b.Position);
        return new Rect2(min, End.Max(b.End) - min);
    }

    public readonly Rect2 Expand(Vector2 to)
    {
        Vector2 min = Position.Min(to);
        return new Rect2(min, End.Max(to) - min);
    }

    // Points on the Position edges are inside, points on the End edges are not.
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        Vector2 end = End, bEnd = b.End;
        if (includeBorders)
            return Position.X <= bEnd.X && end.X >= b.Position.X && Position.Y <= bEnd.Y && end.Y >= b.Position.Y;
        return Position.X < bEnd.X && end.X > b.Position.X && Position.Y < bEnd.Y && end.Y > b.Position.Y;
    }

    public readonly bool Encloses(Rect2 b)
    {
        Vector2 end = End, bEnd = b.End;
        return b.Position.X >= Position.X && b.Position.Y >= Position.Y && bEnd.X <= end.X && bEnd.Y <= end.Y;
    }

    public readonly Rect2 Intersection(Rect2 b)
    {
        if (!Intersects(b)) return new Rect2();
        Vector2 min = Position.Max(b.Position);
        return new Rect2(min, End.Min(b.End) - min);
    }

    public readonly bool IsEqualApprox(Rect2 other) => Position.IsEqualApprox(other.Position) && Size.IsEqualApprox(other.Size);

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);

    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
