// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.IO;

namespace Godot;

/// <summary>Reads glTF files into a GltfState. No glTF reader is written: a missing file fails, and so does a present one.</summary>
public partial class GltfDocument : Resource
{
    public GltfDocument() { }

    public Error AppendFromFile(string path, GltfState state, uint flags = 0, string basePath = "")
    {
        if (!File.Exists(ProjectSettings.GlobalizePath(path)))
        {
            GD.PushError($"Cannot open file '{path}'.");
            return Error.FileNotFound;
        }
        GD.PushError($"Cannot read glTF '{path}': glTF files are not read.");
        return Error.Unavailable;
    }
}

/// <summary>What a GltfDocument read: its meshes.</summary>
public partial class GltfState : Resource
{
    private readonly List<GltfMesh> _meshes = new();

    public GltfState() { }

    public Collections.Array<GltfMesh> GetMeshes() => new(_meshes);
}

public partial class GltfMesh : Resource
{
    public ImporterMesh Mesh { get; set; }
}
