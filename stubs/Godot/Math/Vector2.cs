// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public enum Axis { X = 0, Y = 1 }

    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Inf => new(float.PositiveInfinity, float.PositiveInfinity);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Right => new(1, 0);
    public static Vector2 Left => new(-1, 0);

    public float this[int index]
    {
        readonly get => index switch
        {
            0 => X,
            1 => Y,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
        set
        {
            switch (index)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;

    public readonly Vector2 Normalized()
    {
        float length = Length();
        return length == 0 ? Zero : new Vector2(X / length, Y / length);
    }

    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly float Cross(Vector2 with) => X * with.Y - Y * with.X;
    public readonly float Angle() => MathF.Atan2(Y, X);

    public readonly Vector2 Rotated(float angle)
    {
        float sin = MathF.Sin(angle), cos = MathF.Cos(angle);
        return new Vector2(X * cos - Y * sin, X * sin + Y * cos);
    }

    public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);
    public readonly Vector2 Abs() => new(Math.Abs(X), Math.Abs(Y));
    public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
    public readonly Vector2 Ceil() => new(MathF.Ceiling(X), MathF.Ceiling(Y));
    public readonly Vector2 Round() => new(Mathf.Round(X), Mathf.Round(Y));
    public readonly Vector2 Min(Vector2 with) => new(Math.Min(X, with.X), Math.Min(Y, with.Y));
    public readonly Vector2 Max(Vector2 with) => new(Math.Max(X, with.X), Math.Max(Y, with.Y));
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));

    public readonly Vector2 LimitLength(float length = 1f)
    {
        float current = Length();
        return current > 0 && length < current ? this / current * length : this;
    }

    public readonly Vector2 MoveToward(Vector2 to, float delta)
    {
        Vector2 way = to - this;
        float length = way.Length();
        return length <= delta || length < Mathf.Epsilon ? to : this + way / length * delta;
    }

    public readonly bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y);

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vec) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}
