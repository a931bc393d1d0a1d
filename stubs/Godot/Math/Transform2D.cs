// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

// Columns X and Y are the axes, Origin the translation: Transform2D * v = X * v.X + Y * v.Y + Origin.
public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos)
    {
        X = xAxis;
        Y = yAxis;
        Origin = originPos;
    }

    public Transform2D(float rotation, Vector2 origin)
    {
        float sin = MathF.Sin(rotation), cos = MathF.Cos(rotation);
        X = new Vector2(cos, sin);
        Y = new Vector2(-sin, cos);
        Origin = origin;
    }

    public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    public readonly float Rotation => MathF.Atan2(X.Y, X.X);

    // A mirror image shows as a negative Y scale.
    public readonly Vector2 Scale => new(X.Length(), Determinant() < 0 ? -Y.Length() : Y.Length());

    public readonly float Determinant() => X.X * Y.Y - X.Y * Y.X;

    public readonly Vector2 BasisXform(Vector2 v) => X * v.X + Y * v.Y;

    /// <summary>
    /// A singular transform (determinant zero) is not checked in this stub: 1f / 0 gives infinity,
    /// so the result holds non-finite numbers, unlike Godot, which throws InvalidOperationException
    /// for a zero determinant.
    /// </summary>
    public readonly Transform2D AffineInverse()
    {
        float inv = 1f / Determinant();
        Vector2 x = new Vector2(Y.Y, -X.Y) * inv;
        Vector2 y = new Vector2(-Y.X, X.X) * inv;
        Vector2 origin = -(x * Origin.X + y * Origin.Y);
        return new Transform2D(x, y, origin);
    }

    public static Vector2 operator *(Transform2D transform, Vector2 vector) => transform.BasisXform(vector) + transform.Origin;

    public static Transform2D operator *(Transform2D left, Transform2D right) =>
        new(left.BasisXform(right.X), left.BasisXform(right.Y), left * right.Origin);

    public static bool operator ==(Transform2D left, Transform2D right) => left.Equals(right);
    public static bool operator !=(Transform2D left, Transform2D right) => !left.Equals(right);

    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform2D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}
