// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A path to a node ("A/B", "../C", "/root/Main") with optional ":sub:names" after it.</summary>
public sealed class NodePath : IEquatable<NodePath>
{
    private readonly string _path;

    public NodePath() => _path = string.Empty;
    public NodePath(string path) => _path = path ?? string.Empty;

    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from._path;

    public bool IsEmpty => _path.Length == 0;
    public bool IsAbsolute() => _path.StartsWith('/');

    /// <summary>The node part: everything before the first ':'.</summary>
    internal string NodePart
    {
        get { int c = _path.IndexOf(':'); return c < 0 ? _path : _path[..c]; }
    }

    internal string[] SubNames
    {
        get { int c = _path.IndexOf(':'); return c < 0 ? System.Array.Empty<string>() : _path[(c + 1)..].Split(':'); }
    }

    public int GetNameCount() => NodePart.Split('/', StringSplitOptions.RemoveEmptyEntries).Length;
    public string GetName(int idx) => NodePart.Split('/', StringSplitOptions.RemoveEmptyEntries)[idx];
    public int GetSubNameCount() => SubNames.Length;
    public string GetSubName(int idx) => SubNames[idx];

    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
}
