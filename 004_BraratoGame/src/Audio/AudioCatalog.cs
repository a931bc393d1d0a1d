using System.Collections.Generic;
using Godot;

namespace Brarato.Game.Audio;

/// <summary>Audio files by category and name under res://assets/audio. Misses are cached too, so a missing file
/// warns once and then stays silent.</summary>
public static class AudioCatalog
{
    public const string WreckTrack = "mus_explore_graveyard";
    public static readonly string[] ExploreTracks = { "mus_explore_sector", "mus_explore_drift", "mus_explore_void" };
    /// <summary>
    /// Keyed by full path; misses are stored as null.
    /// </summary>
    static readonly Dictionary<string, AudioStream> Cache = new();

    public static string PathOf(string category, string name) => $"res://assets/audio/{category}/{name}.ogg";
    /// <summary>
    /// Also forgets misses, so a missing file is looked up and warned about again.
    /// </summary>
    public static void Clear() => Cache.Clear();
    public static AudioStream Music(string name) => Load("music", name);
    public static AudioStream Ambience(string name) => Load("ambience", name);
    public static AudioStream Sfx(string name) => Load("sfx", name);

    public static AudioStream Load(string category, string name)
    {
        string path = PathOf(category, name);
        // Also true for a cached null, so a known miss returns without warning.
        if (Cache.TryGetValue(path, out var stream)) return stream;
        // A file that is not an AudioStream also ends up null and warns.
        stream = ResourceLoader.Exists(path) ? ResourceLoader.Load<AudioStream>(path) : null;
        if (stream == null) GD.PushWarning("[audio] missing " + path + " -> silent");
        Cache[path] = stream;
        return stream;
    }

    /// <summary>File name without extension of a loaded stream, or "" when it has no path.</summary>
    public static string NameOf(AudioStream s)
        => s != null && !string.IsNullOrEmpty(s.ResourcePath) ? s.ResourcePath.GetFile().GetBaseName() : "";
}
