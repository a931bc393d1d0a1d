// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public struct Vector3 : IEquatable<Vector3>
{
    public enum Axis { X = 0, Y = 1, Z = 2 }

    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Inf => new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Left => new(-1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);

    public float this[int index]
    {
        readonly get => index switch
        {
            0 => X,
            1 => Y,
            2 => Z,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
        set
        {
            switch (index)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                case 2: Z = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;

    public readonly Vector3 Normalized()
    {
        float length = Length();
        return length == 0 ? Zero : new Vector3(X / length, Y / length, Z / length);
    }

    public readonly bool IsNormalized() => Math.Abs(LengthSquared() - 1f) < 1e-5f;
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;

    public readonly Vector3 Cross(Vector3 with) =>
        new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);

    public readonly Vector3 Lerp(Vector3 to, float weight) =>
        new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight, Z + (to.Z - Z) * weight);

    /// <summary>
    /// Godot throws in debug builds when the axis is not normalized; this stub makes no such check
    /// and hands the axis to Basis unchanged.
    /// </summary>
    public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
    public readonly Vector3 Abs() => new(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));
    public readonly Vector3 Floor() => new(MathF.Floor(X), MathF.Floor(Y), MathF.Floor(Z));
    public readonly Vector3 Ceil() => new(MathF.Ceiling(X), MathF.Ceiling(Y), MathF.Ceiling(Z));
    public readonly Vector3 Round() => new(Mathf.Round(X), Mathf.Round(Y), Mathf.Round(Z));
    public readonly Vector3 Min(Vector3 with) => new(Math.Min(X, with.X), Math.Min(Y, with.Y), Math.Min(Z, with.Z));
    public readonly Vector3 Max(Vector3 with) => new(Math.Max(X, with.X), Math.Max(Y, with.Y), Math.Max(Z, with.Z));

    public readonly Vector3 Clamp(Vector3 min, Vector3 max) =>
        new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y), Mathf.Clamp(Z, min.Z, max.Z));

    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);

    public readonly bool IsEqualApprox(Vector3 other) =>
        Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);

    public readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y) && Mathf.IsZeroApprox(Z);

    public readonly float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));

    public readonly float SignedAngleTo(Vector3 to, Vector3 axis)
    {
        Vector3 cross = Cross(to);
        float angle = MathF.Atan2(cross.Length(), Dot(to));
        return cross.Dot(axis) < 0 ? -angle : angle;
    }

    public readonly Vector3 LimitLength(float length = 1f)
    {
        float current = Length();
        return current > 0 && length < current ? this / current * length : this;
    }

    public readonly Vector3 MoveToward(Vector3 to, float delta)
    {
        Vector3 way = to - this;
        float length = way.Length();
        return length <= delta || length < Mathf.Epsilon ? to : this + way / length * delta;
    }

    public readonly Vector3 Slerp(Vector3 to, float weight)
    {
        float startLength = Length();
        float endLength = to.Length();
        if (startLength == 0 || endLength == 0) return Lerp(to, weight);
        Vector3 axis = Cross(to);
        float axisLength = axis.Length();
        if (axisLength == 0) return Lerp(to, weight);
        float angle = AngleTo(to);
        float length = Mathf.Lerp(startLength, endLength, weight);
        return Rotated(axis / axisLength, angle * weight) * (length / startLength);
    }

    public readonly Axis MaxAxisIndex() => X < Y ? (Y < Z ? Axis.Z : Axis.Y) : (X < Z ? Axis.Z : Axis.X);

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(float scale, Vector3 vec) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(Vector3 left, Vector3 right) => new(left.X * right.X, left.Y * right.Y, left.Z * right.Z);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
    public static Vector3 operator /(Vector3 vec, Vector3 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y, vec.Z / divisorv.Z);
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);

    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}
