using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Brarato.Core.World;

namespace Brarato.Client;

/// <summary>Keeps the textures the game paints for itself on disk (user://textures), so a later start reads
/// them back instead of painting them again. Each set is kept under its name, its size and a stamp of the
/// blocks it was painted for, so a changed block list misses the old files. A keeper made not to keep reads
/// and writes nothing: every set is made.</summary>
public sealed class TextureKeeper
{
    private const int Magic = 0x4B505458; // "XTPK"
    private readonly bool _keep;
    private readonly string _stamp;
    private readonly string _folder;
    private readonly List<Task> _writes = new();
    private readonly object _lock = new();
    private double _madeMs, _readMs;

    public TextureKeeper(BlockRegistry blocks, bool keep)
    {
        _keep = keep;
        // The stamp is the blocks' keys in order, hashed the same on every run (string.GetHashCode is not).
        uint hash = 2166136261;
        foreach (char c in string.Join("|", blocks.All.Select(b => b.Key)))
        {
            hash = (hash ^ c) * 16777619;
        }
        _stamp = hash.ToString("x8");
        _folder = ProjectSettings.GlobalizePath("user://textures");
    }

    /// <summary>Milliseconds spent making the sets that weren't kept.</summary>
    public double MadeMs { get { lock (_lock) return _madeMs; } }

    /// <summary>Milliseconds spent reading kept sets back.</summary>
    public double ReadMs { get { lock (_lock) return _readMs; } }

    public void AddMade(double ms)
    {
        lock (_lock) _madeMs += ms;
    }

    /// <summary>The set's layers: read back where they were kept with the same count and length, else made and kept.</summary>
    public IReadOnlyList<byte[]> Get(string set, int size, int layers, int layerLength, Func<IReadOnlyList<byte[]>> make)
    {
        if (Read(set, size, layers, layerLength) is { } read)
        {
            return read;
        }
        var clock = Stopwatch.StartNew();
        var made = make();
        AddMade(clock.Elapsed.TotalMilliseconds);
        Keep(set, size, made);
        return made;
    }

    /// <summary>The kept layers of a set, or null where none are kept or they don't match the count and length asked.</summary>
    public IReadOnlyList<byte[]>? Read(string set, int size, int layers, int layerLength)
    {
        if (!_keep) return null;
        string path = PathOf(set, size);
        if (!File.Exists(path)) return null;
        var clock = Stopwatch.StartNew();
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            if (reader.ReadInt32() != Magic || reader.ReadInt32() != size || reader.ReadInt32() != layers)
                return null;
            var read = new List<byte[]>(layers);
            for (int i = 0; i < layers; i++)
            {
                int length = reader.ReadInt32();
                if (length != layerLength) return null;
                byte[] layer = reader.ReadBytes(length);
                if (layer.Length != length) return null;
                read.Add(layer);
            }
            return read;
        }
        catch (IOException)
        {
            return null;
        }
        finally
        {
            lock (_lock) _readMs += clock.Elapsed.TotalMilliseconds;
        }
    }

    /// <summary>Writes a set's layers to disk in the background (WaitForWrites waits for them).</summary>
    public void Keep(string set, int size, IReadOnlyList<byte[]> layers)
    {
        if (!_keep) return;
        string path = PathOf(set, size);
        var copy = layers.ToArray();
        var write = Task.Run(() =>
        {
            Directory.CreateDirectory(_folder);
            string part = path + ".part";
            using (var writer = new BinaryWriter(File.Create(part)))
            {
                writer.Write(Magic);
                writer.Write(size);
                writer.Write(copy.Length);
                foreach (var layer in copy)
                {
                    writer.Write(layer.Length);
                    writer.Write(layer);
                }
            }
            File.Move(part, path, true);
        });
        lock (_lock) _writes.Add(write);
    }

    /// <summary>Waits until every set handed to Keep is on disk.</summary>
    public void WaitForWrites()
    {
        Task[] writes;
        lock (_lock)
        {
            writes = _writes.ToArray();
            _writes.Clear();
        }
        Task.WaitAll(writes);
    }

    private string PathOf(string set, int size) => Path.Combine(_folder, $"{set}-{size}-{_stamp}.keep");
}
