// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.IO;

namespace Godot;

/// <summary>
/// Loads resources by res:// path. The art (.glb, .png, .tres, shaders, sounds, fonts) is not
/// shipped and could not be decoded here: an absent asset loads as null; a present asset (or a blank
/// placeholder file at its path) loads as a blank resource of the asked type, but a present PNG asked
/// for as an image or texture loads with its pixels.
/// </summary>
public static class ResourceLoader
{
    public enum CacheMode { Ignore = 0, Reuse = 1, Replace = 2 }
    public enum ThreadLoadStatus { InvalidResource = 0, InProgress = 1, Failed = 2, Loaded = 3 }

    private static readonly System.Collections.Generic.Dictionary<string, Resource> s_cache = new();
    private static readonly HashSet<string> s_threaded = new();
    private static readonly object s_lock = new();

    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        lock (s_lock)
        {
            if (cacheMode == CacheMode.Reuse && s_cache.TryGetValue(path, out var cached) && cached is T hit) return hit;
            bool present = Exists(path);
            if (!present)
            {
                GD.PushError($"Cannot open file '{path}'.");
                return null;
            }
            var blank = present && path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? Picture(typeof(T), path) ?? Blank(typeof(T), path) : Blank(typeof(T), path);
            if (blank == null) return null;
            blank.ResourcePath = path;
            if (cacheMode != CacheMode.Ignore) s_cache[path] = blank;
            return blank as T;
        }
    }

    public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse) =>
        Load<Resource>(path, typeHint, cacheMode);

    private static Resource? Blank(Type asked, string path)
    {
        var type = asked == typeof(Resource) && (path.EndsWith(".tscn") || path.EndsWith(".glb") || path.EndsWith(".gltf") || path.EndsWith(".fbx"))
            ? typeof(PackedScene) : asked;
        if (!typeof(Resource).IsAssignableFrom(type) || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) return null;
        return (Resource)Activator.CreateInstance(type)!;
    }

    /// <summary>A PNG file asked for as an image or a 2D texture: its pixels are read.</summary>
    private static Resource? Picture(Type asked, string path)
    {
        if (!asked.IsAssignableFrom(typeof(ImageTexture)) && asked != typeof(Image)) return null;
        var image = Image.LoadFromFile(path);
        if (image == null) return null;
        return asked == typeof(Image) ? image : ImageTexture.CreateFromImage(image);
    }

    public static Error LoadThreadedRequest(string path, string typeHint = "", bool useSubThreads = false, CacheMode cacheMode = CacheMode.Reuse)
    {
        lock (s_lock) s_threaded.Add(path);
        return Exists(path) ? Error.Ok : Error.FileNotFound;
    }

    public static ThreadLoadStatus LoadThreadedGetStatus(string path, Collections.Array progress = default)
    {
        bool requested;
        lock (s_lock) requested = s_threaded.Contains(path);
        if (!requested) return ThreadLoadStatus.InvalidResource;
        if (progress != null)
        {
            if (progress.Count == 0) progress.Add(1.0);
            else progress[0] = 1.0;
        }
        return Exists(path) ? ThreadLoadStatus.Loaded : ThreadLoadStatus.Failed;
    }

    public static Resource LoadThreadedGet(string path)
    {
        lock (s_lock) s_threaded.Remove(path);
        return Load(path);
    }
}

/// <summary>A saved scene. The stand-in cannot read scene files: a loaded one instantiates as an empty node.</summary>
public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }

    private readonly SceneState _state = new();

    public PackedScene() { }

    public Node Instantiate(GenEditState editState = GenEditState.Disabled) =>
        NewRoot(string.IsNullOrEmpty(ResourcePath) ? "Scene" : ResourcePath.GetFile().GetBaseName());

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => Instantiate(editState) as T;

    public SceneState GetState() => _state;

    private static Node NewRoot(string name) => new Node3D { Name = name };
}

/// <summary>The node list of a saved scene: empty, as no scene file is read.</summary>
public partial class SceneState : RefCounted
{
    public int GetNodeCount() => 0;
    public StringName GetNodeName(int idx) => new();
    public StringName GetNodeType(int idx) => new();
    public NodePath GetNodePath(int idx, bool forParent = false) => new();
    public int GetNodePropertyCount(int idx) => 0;
    public StringName GetNodePropertyName(int idx, int propIdx) => new();
    public Variant GetNodePropertyValue(int idx, int propIdx) => default;
}

/// <summary>Marks the script file a class came from.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) => Path = path;
    public string Path { get; }
}
