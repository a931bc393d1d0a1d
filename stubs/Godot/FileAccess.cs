// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.IO;
using System.Text;

namespace Godot;

/// <summary>A file opened through a res:// or user:// path (or a plain one).</summary>
public partial class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    private static Error s_openError;
    private readonly FileStream _stream;

    private FileAccess(FileStream stream) => _stream = stream;

    public static FileAccess Open(string path, ModeFlags flags)
    {
        var full = ProjectSettings.GlobalizePath(path);
        try
        {
            FileStream s = flags switch
            {
                ModeFlags.Read => new FileStream(full, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite),
                ModeFlags.Write => Create(full, FileMode.Create),
                ModeFlags.ReadWrite => new FileStream(full, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite),
                _ => Create(full, FileMode.Create),
            };
            s_openError = Error.Ok;
            return new FileAccess(s);
        }
        catch (FileNotFoundException) { s_openError = Error.FileNotFound; }
        catch (DirectoryNotFoundException) { s_openError = Error.FileNotFound; }
        catch (Exception) { s_openError = Error.FileCantOpen; }
        return null;
    }

    private static FileStream Create(string full, FileMode mode) =>
        new(full, mode, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite);

    public static Error GetOpenError() => s_openError;

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    public static string GetFileAsString(string path)
    {
        try { return File.ReadAllText(ProjectSettings.GlobalizePath(path)); }
        catch (Exception) { return string.Empty; }
    }

    public static byte[] GetFileAsBytes(string path)
    {
        try { return File.ReadAllBytes(ProjectSettings.GlobalizePath(path)); }
        catch (Exception) { return System.Array.Empty<byte>(); }
    }

    /// <summary>The file's last change, in Unix seconds (0 when it does not exist).</summary>
    public static ulong GetModifiedTime(string file)
    {
        var full = ProjectSettings.GlobalizePath(file);
        return File.Exists(full) ? (ulong)new DateTimeOffset(File.GetLastWriteTimeUtc(full)).ToUnixTimeSeconds() : 0;
    }

    public ulong GetLength() => (ulong)_stream.Length;
    public ulong GetPosition() => (ulong)_stream.Position;
    public void Seek(ulong position) => _stream.Position = (long)position;
    /// <summary>
    /// True here as soon as the position reaches the end; Godot's eof_reached turns true only after
    /// a read has tried to go past the end.
    /// </summary>
    public bool EofReached() => _stream.Position >= _stream.Length;

    public string GetAsText(bool skipCr = false)
    {
        _stream.Position = 0;
        var bytes = new byte[_stream.Length];
        _stream.ReadExactly(bytes);
        var text = Encoding.UTF8.GetString(bytes);
        return skipCr ? text.Replace("\r", "") : text;
    }

    public byte[] GetBuffer(long length)
    {
        var buf = new byte[Math.Max(0, Math.Min(length, _stream.Length - _stream.Position))];
        _stream.ReadExactly(buf);
        return buf;
    }

    public string GetLine()
    {
        var bytes = new List<byte>();
        int b;
        while ((b = _stream.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
        return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
    }

    public bool StoreBuffer(byte[] buffer)
    {
        // Always returns true here, and a failed write throws from the stream; Godot's store calls
        // return false on failure.
        _stream.Write(buffer);
        return true;
    }

    public bool StoreString(string @string) => StoreBuffer(Encoding.UTF8.GetBytes(@string));
    public bool StoreLine(string line) => StoreString(line + "\n");

    public void Flush() => _stream.Flush();
    public void Close() => _stream.Dispose();
}

/// <summary>A folder listing.</summary>
public partial class DirAccess : RefCounted
{
    private readonly string _path;

    private DirAccess(string path) => _path = path;

    public static DirAccess Open(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(full) ? new DirAccess(full) : null;
    }

    public string[] GetFiles() => Directory.GetFiles(_path).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()!;
    public string[] GetDirectories() => Directory.GetDirectories(_path).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()!;

    public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path));

    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        catch (Exception) { return Error.Failed; }
    }

    public static Error RemoveAbsolute(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        try
        {
            if (File.Exists(full)) File.Delete(full);
            else if (Directory.Exists(full)) Directory.Delete(full);
            else return Error.DoesNotExist;
            return Error.Ok;
        }
        catch (Exception) { return Error.Failed; }
    }
}
