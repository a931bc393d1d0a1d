// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A handle to a server-side object; 0 is no object.</summary>
public readonly struct Rid : IEquatable<Rid>
{
    public Rid(ulong id) => Id = id;

    public ulong Id { get; }
    public bool IsValid => Id != 0;

    public bool Equals(Rid other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is Rid r && Equals(r);
    public override int GetHashCode() => Id.GetHashCode();
    public static bool operator ==(Rid left, Rid right) => left.Id == right.Id;
    public static bool operator !=(Rid left, Rid right) => left.Id != right.Id;
    public override string ToString() => $"RID({Id})";
}
