// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>Variant conversions of the math and value types.</summary>
public readonly partial struct Variant
{
    static partial void KindOfMath(object o, ref Type kind)
    {
        kind = o switch
        {
            Vector2 => Type.Vector2,
            Vector2I => Type.Vector2I,
            Rect2 => Type.Rect2,
            Rect2I => Type.Rect2I,
            Vector3 => Type.Vector3,
            Vector3I => Type.Vector3I,
            Transform2D => Type.Transform2D,
            Vector4 => Type.Vector4,
            Plane => Type.Plane,
            Quaternion => Type.Quaternion,
            Aabb => Type.Aabb,
            Basis => Type.Basis,
            Transform3D => Type.Transform3D,
            Projection => Type.Projection,
            Color => Type.Color,
            Vector2[] => Type.PackedVector2Array,
            Vector3[] => Type.PackedVector3Array,
            Color[] => Type.PackedColorArray,
            Vector4[] => Type.PackedVector4Array,
            _ => kind,
        };
    }

    public static implicit operator Variant(Vector2 from) => new(from, Type.Vector2);
    public static explicit operator Vector2(Variant from) => from.As<Vector2>();
    /// <summary>
    /// A held Vector2I reaches the last step of ConvertTo and gives Vector2(0, 0) in this stub;
    /// Godot converts it to the matching Vector2.
    /// </summary>
    public Vector2 AsVector2() => As<Vector2>();
    public static implicit operator Variant(Vector2I from) => new(from, Type.Vector2I);
    public static explicit operator Vector2I(Variant from) => from.As<Vector2I>();
    public Vector2I AsVector2I() => As<Vector2I>();
    public static implicit operator Variant(Rect2 from) => new(from, Type.Rect2);
    public static explicit operator Rect2(Variant from) => from.As<Rect2>();
    public Rect2 AsRect2() => As<Rect2>();
    public static implicit operator Variant(Rect2I from) => new(from, Type.Rect2I);
    public static explicit operator Rect2I(Variant from) => from.As<Rect2I>();
    public Rect2I AsRect2I() => As<Rect2I>();
    public static implicit operator Variant(Vector3 from) => new(from, Type.Vector3);
    public static explicit operator Vector3(Variant from) => from.As<Vector3>();
    public Vector3 AsVector3() => As<Vector3>();
    public static implicit operator Variant(Vector3I from) => new(from, Type.Vector3I);
    public static explicit operator Vector3I(Variant from) => from.As<Vector3I>();
    public Vector3I AsVector3I() => As<Vector3I>();
    public static implicit operator Variant(Transform2D from) => new(from, Type.Transform2D);
    public static explicit operator Transform2D(Variant from) => from.As<Transform2D>();
    public Transform2D AsTransform2D() => As<Transform2D>();
    public static implicit operator Variant(Vector4 from) => new(from, Type.Vector4);
    public static explicit operator Vector4(Variant from) => from.As<Vector4>();
    public Vector4 AsVector4() => As<Vector4>();
    public static implicit operator Variant(Plane from) => new(from, Type.Plane);
    public static explicit operator Plane(Variant from) => from.As<Plane>();
    public Plane AsPlane() => As<Plane>();
    public static implicit operator Variant(Quaternion from) => new(from, Type.Quaternion);
    public static explicit operator Quaternion(Variant from) => from.As<Quaternion>();
    public Quaternion AsQuaternion() => As<Quaternion>();
    public static implicit operator Variant(Aabb from) => new(from, Type.Aabb);
    public static explicit operator Aabb(Variant from) => from.As<Aabb>();
    public Aabb AsAabb() => As<Aabb>();
    public static implicit operator Variant(Basis from) => new(from, Type.Basis);
    public static explicit operator Basis(Variant from) => from.As<Basis>();
    public Basis AsBasis() => As<Basis>();
    public static implicit operator Variant(Transform3D from) => new(from, Type.Transform3D);
    public static explicit operator Transform3D(Variant from) => from.As<Transform3D>();
    public Transform3D AsTransform3D() => As<Transform3D>();
    public static implicit operator Variant(Projection from) => new(from, Type.Projection);
    public static explicit operator Projection(Variant from) => from.As<Projection>();
    public Projection AsProjection() => As<Projection>();
    public static implicit operator Variant(Color from) => new(from, Type.Color);
    public static explicit operator Color(Variant from) => from.As<Color>();
    public Color AsColor() => As<Color>();
    public static implicit operator Variant(Vector2[] from) => new(from, Type.PackedVector2Array);
    public static explicit operator Vector2[](Variant from) => from.As<Vector2[]>();
    public Vector2[] AsVector2Array() => As<Vector2[]>();
    public static implicit operator Variant(Vector3[] from) => new(from, Type.PackedVector3Array);
    public static explicit operator Vector3[](Variant from) => from.As<Vector3[]>();
    public Vector3[] AsVector3Array() => As<Vector3[]>();
    public static implicit operator Variant(Color[] from) => new(from, Type.PackedColorArray);
    public static explicit operator Color[](Variant from) => from.As<Color[]>();
    public Color[] AsColorArray() => As<Color[]>();
    public static implicit operator Variant(Vector4[] from) => new(from, Type.PackedVector4Array);
    public static explicit operator Vector4[](Variant from) => from.As<Vector4[]>();
    public Vector4[] AsVector4Array() => As<Vector4[]>();
    public static Variant CreateFrom(Span<Vector2> from) => from.ToArray();
    public static Variant CreateFrom(Span<Vector3> from) => from.ToArray();
    public static Variant CreateFrom(Span<Color> from) => from.ToArray();
    public static Variant CreateFrom(Span<Vector4> from) => from.ToArray();
}
