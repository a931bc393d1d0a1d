// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

// The columns X, Y and Z are the basis's axes: Basis * v = X * v.X + Y * v.Y + Z * v.Z.
public struct Basis : IEquatable<Basis>
{
    public Vector3 X { readonly get; set; }
    public Vector3 Y { readonly get; set; }
    public Vector3 Z { readonly get; set; }

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        X = column0;
        Y = column1;
        Z = column2;
    }

    public Basis(Vector3 axis, float angle)
    {
        // Godot's constructor expects an already normalized axis and does not normalize it; this
        // stub normalizes, so a non-unit axis such as (0, 2, 0) behaves here exactly like (0, 1,
        // 0).
        Vector3 a = axis.Normalized();
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
        this = FromRows(
            t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y,
            t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X,
            t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c);
    }

    public Basis(Quaternion quaternion)
    {
        Quaternion q = quaternion;
        float lengthSquared = q.LengthSquared();
        float s = lengthSquared == 0 ? 0 : 2f / lengthSquared;
        float xx = q.X * q.X * s, yy = q.Y * q.Y * s, zz = q.Z * q.Z * s;
        float xy = q.X * q.Y * s, xz = q.X * q.Z * s, yz = q.Y * q.Z * s;
        float wx = q.W * q.X * s, wy = q.W * q.Y * s, wz = q.W * q.Z * s;
        this = FromRows(
            1f - (yy + zz), xy - wz, xz + wy,
            xy + wz, 1f - (xx + zz), yz - wx,
            xz - wy, yz + wx, 1f - (xx + yy));
    }

    public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    public Vector3 this[int column]
    {
        readonly get => column switch
        {
            0 => X,
            1 => Y,
            2 => Z,
            _ => throw new ArgumentOutOfRangeException(nameof(column)),
        };
        set
        {
            switch (column)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                case 2: Z = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(column));
            }
        }
    }

    public readonly Vector3 Scale
    {
        get
        {
            float sign = Determinant() < 0 ? -1f : 1f;
            return new Vector3(X.Length(), Y.Length(), Z.Length()) * sign;
        }
    }

    static Basis FromRows(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22) =>
        new(new Vector3(m00, m10, m20), new Vector3(m01, m11, m21), new Vector3(m02, m12, m22));

    readonly Vector3 Row(int row) => new(X[row], Y[row], Z[row]);

    public static Basis FromScale(Vector3 scale) => new(new Vector3(scale.X, 0, 0), new Vector3(0, scale.Y, 0), new Vector3(0, 0, scale.Z));

    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        Basis x = new(Vector3.Right, euler.X);
        Basis y = new(Vector3.Up, euler.Y);
        Basis z = new(Vector3.Back, euler.Z);
        return order switch
        {
            EulerOrder.Xyz => x * y * z,
            EulerOrder.Xzy => x * z * y,
            EulerOrder.Yxz => y * x * z,
            EulerOrder.Yzx => y * z * x,
            EulerOrder.Zxy => z * x * y,
            EulerOrder.Zyx => z * y * x,
            _ => throw new ArgumentOutOfRangeException(nameof(order)),
        };
    }

    // Undoes FromEuler for the Y·X·Z order, on an orthonormalized copy.
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        // Godot converts for all six Euler orders; this stub handles only Yxz and throws
        // NotSupportedException for any other order.
        if (order != EulerOrder.Yxz) throw new NotSupportedException($"Euler order {order}");
        Basis m = Orthonormalized();
        float m12 = m.Z.Y;
        if (m12 < 1f - 1e-6f && m12 > -1f + 1e-6f)
            return new Vector3(MathF.Asin(-m12), MathF.Atan2(m.Z.X, m.Z.Z), MathF.Atan2(m.X.Y, m.Y.Y));
        float pitch = m12 < 0 ? MathF.PI / 2f : -MathF.PI / 2f;
        return new Vector3(pitch, MathF.Atan2(-m.X.Z, m.X.X), 0);
    }

    /// <summary>
    /// Godot's debug builds throw ArgumentException for a zero target or up vector, or when the two
    /// are parallel; this stub checks none of these.
    /// </summary>
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Vector3 z = target.Normalized();
        if (!useModelFront) z = -z;
        Vector3 x = (up ?? Vector3.Up).Cross(z).Normalized();
        Vector3 y = z.Cross(x);
        return new Basis(x, y, z);
    }

    public readonly float Determinant() =>
        X.X * (Y.Y * Z.Z - Z.Y * Y.Z) - Y.X * (X.Y * Z.Z - Z.Y * X.Z) + Z.X * (X.Y * Y.Z - Y.Y * X.Z);

    public readonly Basis Transposed() => new(Row(0), Row(1), Row(2));

    public readonly Basis Inverse()
    {
        // Godot's debug builds throw InvalidOperationException when the determinant is zero; this
        // stub has no such check, so a singular basis divides by zero and its entries come out
        // infinite or NaN.
        float det = Determinant();
        float inv = 1f / det;
        float m00 = X.X, m01 = Y.X, m02 = Z.X;
        float m10 = X.Y, m11 = Y.Y, m12 = Z.Y;
        float m20 = X.Z, m21 = Y.Z, m22 = Z.Z;
        return FromRows(
            (m11 * m22 - m12 * m21) * inv, (m02 * m21 - m01 * m22) * inv, (m01 * m12 - m02 * m11) * inv,
            (m12 * m20 - m10 * m22) * inv, (m00 * m22 - m02 * m20) * inv, (m02 * m10 - m00 * m12) * inv,
            (m10 * m21 - m11 * m20) * inv, (m01 * m20 - m00 * m21) * inv, (m00 * m11 - m01 * m10) * inv);
    }

    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }

    public readonly Basis Scaled(Vector3 scale) => FromScale(scale) * this;
    public readonly Basis ScaledLocal(Vector3 scale) => this * FromScale(scale);
    public readonly Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    public readonly Quaternion GetQuaternion()
    {
        float m00 = X.X, m01 = Y.X, m02 = Z.X;
        float m10 = X.Y, m11 = Y.Y, m12 = Z.Y;
        float m20 = X.Z, m21 = Y.Z, m22 = Z.Z;
        float trace = m00 + m11 + m22;
        if (trace > 0)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
        }
        if (m00 > m11 && m00 > m22)
        {
            float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
        }
        if (m11 > m22)
        {
            float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
        }
        float t = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
        return new Quaternion((m02 + m20) / t, (m12 + m21) / t, 0.25f * t, (m10 - m01) / t);
    }

    public readonly Quaternion GetRotationQuaternion()
    {
        Basis m = Orthonormalized();
        if (m.Determinant() < 0) m = new Basis(-m.X, -m.Y, -m.Z);
        return m.GetQuaternion().Normalized();
    }

    public readonly Basis Slerp(Basis target, float weight)
    {
        Quaternion rotation = GetRotationQuaternion().Slerp(target.GetRotationQuaternion(), weight);
        Vector3 scale = Scale.Lerp(target.Scale, weight);
        return new Basis(rotation).ScaledLocal(scale);
    }

    public readonly bool IsEqualApprox(Basis other) => X.IsEqualApprox(other.X) && Y.IsEqualApprox(other.Y) && Z.IsEqualApprox(other.Z);

    public static Vector3 operator *(Basis basis, Vector3 vector) => basis.X * vector.X + basis.Y * vector.Y + basis.Z * vector.Z;
    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);
    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);

    public readonly bool Equals(Basis other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Basis other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}
