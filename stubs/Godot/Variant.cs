// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Globalization;
using Godot.Collections;

namespace Godot;

/// <summary>A tagged value: the boxed object and the kind of value it is.</summary>
public readonly partial struct Variant : IEquatable<Variant>
{
    public enum Type
    {
        Nil = 0,
        Bool = 1,
        Int = 2,
        Float = 3,
        String = 4,
        Vector2 = 5,
        Vector2I = 6,
        Rect2 = 7,
        Rect2I = 8,
        Vector3 = 9,
        Vector3I = 10,
        Transform2D = 11,
        Vector4 = 12,
        Vector4I = 13,
        Plane = 14,
        Quaternion = 15,
        Aabb = 16,
        Basis = 17,
        Transform3D = 18,
        Projection = 19,
        Color = 20,
        StringName = 21,
        NodePath = 22,
        Rid = 23,
        Object = 24,
        Callable = 25,
        Signal = 26,
        Dictionary = 27,
        Array = 28,
        PackedByteArray = 29,
        PackedInt32Array = 30,
        PackedInt64Array = 31,
        PackedFloat32Array = 32,
        PackedFloat64Array = 33,
        PackedStringArray = 34,
        PackedVector2Array = 35,
        PackedVector3Array = 36,
        PackedColorArray = 37,
        PackedVector4Array = 38,
    }

    private readonly object? _obj;
    private readonly Type _type;

    private Variant(object? obj, Type type)
    {
        _obj = obj;
        _type = obj is null ? Type.Nil : type;
    }

    public Variant() { _obj = null; _type = Type.Nil; }

    /// <summary>The boxed value (null for Nil).</summary>
    public object? Obj => _obj;
    public Type VariantType => _type;

    /// <summary>Wraps any value, reading its kind from its runtime type.</summary>
    internal static Variant FromObject(object? o) => o switch
    {
        null => default,
        Variant v => v,
        _ => new Variant(o, KindOf(o)),
    };

    private static Type KindOf(object o)
    {
        switch (o)
        {
            case bool: return Type.Bool;
            case int or long or short or byte or sbyte or ushort or uint or ulong or Enum: return Type.Int;
            case float or double: return Type.Float;
            case string: return Type.String;
            case StringName: return Type.StringName;
            case NodePath: return Type.NodePath;
            case GodotObject: return Type.Object;
            case Callable: return Type.Callable;
            case Dictionary: return Type.Dictionary;
            case Collections.Array: return Type.Array;
            case byte[]: return Type.PackedByteArray;
            case int[]: return Type.PackedInt32Array;
            case long[]: return Type.PackedInt64Array;
            case float[]: return Type.PackedFloat32Array;
            case double[]: return Type.PackedFloat64Array;
            case string[]: return Type.PackedStringArray;
        }
        // Any value not matched here or in KindOfMath, such as a plain C# class, is tagged Object;
        // Godot's Variant.From throws for a type it cannot marshal.
        var kind = Type.Object;
        KindOfMath(o, ref kind);
        return kind;
    }

    static partial void KindOfMath(object o, ref Type kind);

    public static Variant From<[System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All)] T>(in T from) => FromObject(from);

    public static Variant CreateFrom(Span<int> from) => from.ToArray();
    public static Variant CreateFrom(Span<float> from) => from.ToArray();

    /// <summary>Converts the held value to <typeparamref name="T"/> the way the engine's marshalling does.</summary>
    public T As<T>() => (T)ConvertTo(_obj, typeof(T))!;

    internal object? ConvertTo(System.Type target) => ConvertTo(_obj, target);

    internal static object? ConvertTo(object? o, System.Type target)
    {
        if (target == typeof(Variant)) return FromObject(o);
        var underlying = Nullable.GetUnderlyingType(target);
        if (underlying != null)
        {
            if (o is null) return null;
            target = underlying;
        }
        if (o is null) return target.IsValueType ? Activator.CreateInstance(target) : target == typeof(string) ? string.Empty : null;
        if (target.IsInstanceOfType(o)) return o;
        if (target == typeof(string)) return ToText(o);
        if (target == typeof(StringName)) return new StringName(ToText(o));
        if (target == typeof(NodePath)) return new NodePath(ToText(o));
        if (target.IsEnum)
            return Enum.ToObject(target, o is Enum e ? Convert.ToInt64(e, CultureInfo.InvariantCulture) : Convert.ToInt64(o, CultureInfo.InvariantCulture));
        // Values that are neither strings nor IConvertible give true here, an empty Array or a
        // zero Vector2 included; Godot's conversion to bool gives false for any zero or empty
        // value.
        if (target == typeof(bool))
            return o switch { string s => s.Length > 0, IConvertible c => Convert.ToDouble(c, CultureInfo.InvariantCulture) != 0, _ => true };
        if (target.IsPrimitive && o is IConvertible ic)
        {
            if (o is string str && !double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return Activator.CreateInstance(target);
            if (o is double or float && (target == typeof(int) || target == typeof(long)))
                return Convert.ChangeType(Math.Truncate(Convert.ToDouble(o, CultureInfo.InvariantCulture)), target, CultureInfo.InvariantCulture);
            return Convert.ChangeType(ic, target, CultureInfo.InvariantCulture);
        }
        if (target.IsArray && o is System.Array arr)
        {
            var elem = target.GetElementType()!;
            var res = System.Array.CreateInstance(elem, arr.Length);
            for (int i = 0; i < arr.Length; i++) res.SetValue(ConvertTo(arr.GetValue(i), elem), i);
            return res;
        }
        if (target.IsArray && o is Collections.Array ga)
        {
            var elem = target.GetElementType()!;
            var res = System.Array.CreateInstance(elem, ga.Count);
            for (int i = 0; i < ga.Count; i++) res.SetValue(ga[i].ConvertTo(elem), i);
            return res;
        }
        return target.IsValueType ? Activator.CreateInstance(target) : null;
    }

    private static string ToText(object? o) => o switch
    {
        null => string.Empty,
        string s => s,
        bool b => b ? "true" : "false",
        float f => f.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString(CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => o.ToString() ?? string.Empty,
    };

    public string AsString() => ToText(_obj);
    public bool AsBool() => As<bool>();
    public int AsInt32() => As<int>();
    public long AsInt64() => As<long>();
    public float AsSingle() => As<float>();
    public double AsDouble() => As<double>();
    public StringName AsStringName() => As<StringName>();
    public GodotObject AsGodotObject() => _obj as GodotObject;
    public int[] AsInt32Array() => As<int[]>();
    public float[] AsFloat32Array() => As<float[]>();
    public string[] AsStringArray() => As<string[]>();
    public byte[] AsByteArray() => As<byte[]>();
    public Dictionary AsGodotDictionary() => _obj as Dictionary;
    public Collections.Array AsGodotArray() => _obj as Collections.Array;

    public static implicit operator Variant(bool from) => new(from, Type.Bool);
    public static implicit operator Variant(int from) => new((long)from, Type.Int);
    public static implicit operator Variant(long from) => new(from, Type.Int);
    public static implicit operator Variant(ulong from) => new((long)from, Type.Int);
    public static implicit operator Variant(float from) => new((double)from, Type.Float);
    public static implicit operator Variant(double from) => new(from, Type.Float);
    public static implicit operator Variant(string from) => new(from, Type.String);
    public static implicit operator Variant(StringName from) => new(from, Type.StringName);
    public static implicit operator Variant(NodePath from) => new(from, Type.NodePath);
    public static implicit operator Variant(GodotObject from) => new(from, Type.Object);
    public static implicit operator Variant(Dictionary from) => new(from, Type.Dictionary);
    public static implicit operator Variant(Collections.Array from) => new(from, Type.Array);
    public static implicit operator Variant(byte[] from) => new(from, Type.PackedByteArray);
    public static implicit operator Variant(int[] from) => new(from, Type.PackedInt32Array);
    public static implicit operator Variant(long[] from) => new(from, Type.PackedInt64Array);
    public static implicit operator Variant(float[] from) => new(from, Type.PackedFloat32Array);
    public static implicit operator Variant(double[] from) => new(from, Type.PackedFloat64Array);
    public static implicit operator Variant(string[] from) => new(from, Type.PackedStringArray);

    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator int[](Variant from) => from.AsInt32Array();
    public static explicit operator float[](Variant from) => from.AsFloat32Array();
    public static explicit operator GodotObject(Variant from) => from.AsGodotObject();

    public bool Equals(Variant other)
    {
        if (_obj is null || other._obj is null) return _obj is null && other._obj is null;
        if (_type == Type.Int && other._type == Type.Float || _type == Type.Float && other._type == Type.Int)
            return Convert.ToDouble(_obj, CultureInfo.InvariantCulture) == Convert.ToDouble(other._obj, CultureInfo.InvariantCulture);
        if (_obj is string or StringName && other._obj is string or StringName) return _obj.ToString() == other._obj.ToString();
        return _obj.Equals(other._obj);
    }

    public override bool Equals(object? obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => _obj switch
    {
        null => 0,
        StringName s => s.ToString().GetHashCode(),
        long l => ((double)l).GetHashCode(),
        _ => _obj.GetHashCode(),
    };
    public static bool operator ==(Variant left, Variant right) => left.Equals(right);
    public static bool operator !=(Variant left, Variant right) => !left.Equals(right);
    public override string ToString() => AsString();
}
