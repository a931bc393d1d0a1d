// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Quaternion(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    /// <summary>
    /// Godot throws in debug builds on an axis that is not normalized; this stub normalizes it
    /// instead.
    /// </summary>
    public Quaternion(Vector3 axis, float angle)
    {
        Vector3 unit = axis.Normalized();
        float half = angle * 0.5f;
        float sin = MathF.Sin(half);
        X = unit.X * sin;
        Y = unit.Y * sin;
        Z = unit.Z * sin;
        W = MathF.Cos(half);
    }

    public Quaternion(Vector3 arcFrom, Vector3 arcTo)
    {
        Vector3 from = arcFrom.Normalized();
        Vector3 to = arcTo.Normalized();
        float dot = from.Dot(to);
        if (dot < -1f + 1e-6f)
        {
            Vector3 side = Math.Abs(from.X) < 0.9f ? Vector3.Right : Vector3.Up;
            Vector3 axis = from.Cross(side).Normalized();
            X = axis.X;
            Y = axis.Y;
            Z = axis.Z;
            W = 0;
            return;
        }
        Vector3 cross = from.Cross(to);
        float s = MathF.Sqrt((1f + dot) * 2f);
        X = cross.X / s;
        Y = cross.Y / s;
        Z = cross.Z / s;
        W = s * 0.5f;
    }

    public Quaternion(Basis basis)
    {
        this = basis.GetQuaternion();
    }

    public static Quaternion Identity => new(0, 0, 0, 1);

    public static Quaternion FromEuler(Vector3 eulerYXZ) => Basis.FromEuler(eulerYXZ).GetQuaternion();

    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z + W * W;
    public readonly float Dot(Quaternion with) => X * with.X + Y * with.Y + Z * with.Z + W * with.W;

    public readonly Quaternion Normalized()
    {
        float length = Length();
        // Zero length gives Identity here; Godot divides by the length and gets NaN components.
        return length == 0 ? Identity : new Quaternion(X / length, Y / length, Z / length, W / length);
    }

    /// <summary>
    /// Godot throws in debug builds unless this quaternion is normalized; this stub returns the
    /// conjugate unchecked.
    /// </summary>
    public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);

    public readonly Vector3 GetAxis()
    {
        float sin = MathF.Sqrt(Math.Max(0f, 1f - W * W));
        return sin < 1e-6f ? new Vector3(X, Y, Z) : new Vector3(X / sin, Y / sin, Z / sin);
    }

    public readonly float GetAngle() => 2f * MathF.Acos(Math.Clamp(W, -1f, 1f));

    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz) => new Basis(this).GetEuler(order);

    public readonly float AngleTo(Quaternion to)
    {
        float dot = Dot(to);
        return MathF.Acos(Math.Clamp(dot * dot * 2f - 1f, -1f, 1f));
    }

    /// <summary>
    /// Godot throws in debug builds unless both quaternions are normalized; this stub does not
    /// check.
    /// </summary>
    public readonly Quaternion Slerp(Quaternion to, float weight)
    {
        float cos = Dot(to);
        Quaternion end = to;
        if (cos < 0)
        {
            cos = -cos;
            end = new Quaternion(-to.X, -to.Y, -to.Z, -to.W);
        }
        float from, towards;
        if (1f - cos > 1e-6f)
        {
            float omega = MathF.Acos(cos);
            float sin = MathF.Sin(omega);
            from = MathF.Sin((1f - weight) * omega) / sin;
            towards = MathF.Sin(weight * omega) / sin;
        }
        else
        {
            from = 1f - weight;
            towards = weight;
        }
        return new Quaternion(
            from * X + towards * end.X,
            from * Y + towards * end.Y,
            from * Z + towards * end.Z,
            from * W + towards * end.W);
    }

    public readonly bool IsEqualApprox(Quaternion other) =>
        Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z) && Mathf.IsEqualApprox(W, other.W);

    public static Quaternion operator *(Quaternion left, Quaternion right) => new(
        left.W * right.X + left.X * right.W + left.Y * right.Z - left.Z * right.Y,
        left.W * right.Y - left.X * right.Z + left.Y * right.W + left.Z * right.X,
        left.W * right.Z + left.X * right.Y - left.Y * right.X + left.Z * right.W,
        left.W * right.W - left.X * right.X - left.Y * right.Y - left.Z * right.Z);

    /// <summary>
    /// Godot throws in debug builds unless the quaternion is normalized; this stub does not check.
    /// </summary>
    public static Vector3 operator *(Quaternion quaternion, Vector3 vector)
    {
        Vector3 u = new(quaternion.X, quaternion.Y, quaternion.Z);
        Vector3 t = u.Cross(vector) * 2f;
        return vector + t * quaternion.W + u.Cross(t);
    }

    public static Quaternion operator *(Quaternion quaternion, float scale) =>
        new(quaternion.X * scale, quaternion.Y * scale, quaternion.Z * scale, quaternion.W * scale);

    public static Quaternion operator +(Quaternion left, Quaternion right) =>
        new(left.X + right.X, left.Y + right.Y, left.Z + right.Z, left.W + right.W);

    public static Quaternion operator -(Quaternion quaternion) => new(-quaternion.X, -quaternion.Y, -quaternion.Z, -quaternion.W);
    public static bool operator ==(Quaternion left, Quaternion right) => left.Equals(right);
    public static bool operator !=(Quaternion left, Quaternion right) => !left.Equals(right);

    public readonly bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object? obj) => obj is Quaternion other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";
}
