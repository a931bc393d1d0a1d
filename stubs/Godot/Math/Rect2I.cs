// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position { readonly get; set; }
    public Vector2I Size { readonly get; set; }

    public Rect2I(Vector2I position, Vector2I size)
    {
        Position = position;
        Size = size;
    }

    public Rect2I(int x, int y, int width, int height)
    {
        Position = new Vector2I(x, y);
        Size = new Vector2I(width, height);
    }

    public Vector2I End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public readonly bool HasPoint(Vector2I point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public static implicit operator Rect2(Rect2I value) => new(value.Position, value.Size);

    public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
    public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);

    public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
