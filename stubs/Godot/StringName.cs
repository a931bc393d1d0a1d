// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>An interned-looking name: a string wrapper with value equality.</summary>
public sealed class StringName : IEquatable<StringName>
{
    private readonly string _value;

    public StringName() => _value = string.Empty;
    public StringName(string name) => _value = name ?? string.Empty;

    public bool IsEmpty => _value.Length == 0;

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string?(StringName? from) => from?._value;

    public static bool operator ==(StringName? left, StringName? right) =>
        ReferenceEquals(left, right) || (left is not null && right is not null && left._value == right._value);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);

    public bool Equals(StringName? other) => other is not null && other._value == _value;
    public override bool Equals(object? obj) => obj is StringName s ? Equals(s) : obj is string str && str == _value;
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value;
}
