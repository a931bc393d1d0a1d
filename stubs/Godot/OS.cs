// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Diagnostics;
using System.IO;

namespace Godot;

/// <summary>The command line, environment, processes and the user data folder.</summary>
public static partial class OS
{
    private static readonly ulong s_mainThread = (ulong)System.Environment.CurrentManagedThreadId;

    private static string[] ProgramArgs => System.Environment.GetCommandLineArgs().Skip(1).ToArray();

    /// <summary>The arguments after a "--"; with none, all of them (dotnet run hands on only what follows its own "--").</summary>
    public static string[] GetCmdlineUserArgs()
    {
        var args = ProgramArgs;
        int sep = System.Array.IndexOf(args, "--");
        return sep < 0 ? args : args[(sep + 1)..];
    }

    /// <summary>The arguments before a "--" (the engine's own), or none when there is no "--".</summary>
    public static string[] GetCmdlineArgs()
    {
        var args = ProgramArgs;
        int sep = System.Array.IndexOf(args, "--");
        return sep < 0 ? System.Array.Empty<string>() : args[..sep];
    }

    public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? string.Empty;
    public static bool HasEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) != null;
    public static void SetEnvironment(string variable, string value) => System.Environment.SetEnvironmentVariable(variable, value);
    public static void UnsetEnvironment(string variable) => System.Environment.SetEnvironmentVariable(variable, null);

    /// <summary>The program's own launcher beside its assembly, even when the dotnet host runs the assembly.</summary>
    public static string GetExecutablePath()
    {
        var entry = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        var launcher = string.IsNullOrEmpty(entry) ? null : Path.ChangeExtension(entry, null);
        return launcher is not null && File.Exists(launcher) ? launcher : System.Environment.ProcessPath ?? string.Empty;
    }
    public static string GetName() => "Linux";
    public static int GetProcessId() => System.Environment.ProcessId;

    /// <summary>Starts a process that outlives this call; returns its id, or -1.</summary>
    public static int CreateProcess(string path, string[] arguments, bool openConsole = false)
    {
        try
        {
            var info = new ProcessStartInfo(path) { UseShellExecute = false };
            foreach (var a in arguments) info.ArgumentList.Add(a);
            using var p = Process.Start(info);
            return p?.Id ?? -1;
        }
        catch (Exception e)
        {
            GD.PushError($"CreateProcess {path}: {e.Message}");
            return -1;
        }
    }

    /// <summary>Runs a process to its end; its output lines go into <paramref name="output"/>. Returns its exit code, or -1.</summary>
    public static int Execute(string path, string[] arguments, Godot.Collections.Array output = null, bool readStderr = false, bool openConsole = false)
    {
        try
        {
            var info = new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = readStderr };
            foreach (var a in arguments) info.ArgumentList.Add(a);
            using var p = Process.Start(info)!;
            string text = p.StandardOutput.ReadToEnd() + (readStderr ? p.StandardError.ReadToEnd() : string.Empty);
            p.WaitForExit();
            output?.Add(text);
            return p.ExitCode;
        }
        catch (Exception e)
        {
            GD.PushError($"Execute {path}: {e.Message}");
            return -1;
        }
    }

    public static bool IsProcessRunning(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    public static Error Kill(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            p.Kill(true);
            return Error.Ok;
        }
        catch (Exception) { return Error.Failed; }
    }

    public static string GetUserDataDir() => ProjectSettings.GlobalizePath("user://").TrimEnd('/');

    public static bool HasFeature(string tagName) => tagName is "pc" or "linux" or "64" ||
        tagName == System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant().Replace("x64", "x86_64");

    public static ulong GetMainThreadId() => s_mainThread;
    public static ulong GetThreadCallerId() => (ulong)System.Environment.CurrentManagedThreadId;
    public static ulong GetStaticMemoryUsage() => (ulong)GC.GetTotalMemory(false);
    public static int GetProcessorCount() => System.Environment.ProcessorCount;
}

/// <summary>
/// Project paths and settings. <c>res://</c> is the program's project folder (the nearest folder
/// above the binary holding a .csproj, so `dotnet run --project` finds the project's data), and
/// <c>user://</c> is a folder under $XDG_DATA_HOME (or ~/.local/share), made when first used.
/// </summary>
public static class ProjectSettings
{
    private static readonly System.Collections.Generic.Dictionary<string, Variant> s_settings = new();
    private static string? s_resourcePath;

    public static string ResourcePath
    {
        get => s_resourcePath ??= FindProjectFolder();
        set => s_resourcePath = value;
    }

    public static string UserPath
    {
        get
        {
            var home = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(home))
                home = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
            var app = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "Brarato";
            return Path.Combine(home, "brarato", app);
        }
    }

    private static string FindProjectFolder()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (dir.GetFiles("*.csproj").Length > 0) return dir.FullName;
        return AppContext.BaseDirectory.TrimEnd('/');
    }

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ResourcePath, path[6..]);
        if (path.StartsWith("user://"))
        {
            var user = UserPath;
            Directory.CreateDirectory(user);
            return Path.Combine(user, path[7..]);
        }
        return path;
    }

    public static string LocalizePath(string path)
    {
        var full = Path.GetFullPath(path);
        var res = Path.GetFullPath(ResourcePath).TrimEnd('/') + "/";
        return full.StartsWith(res) ? "res://" + full[res.Length..] : path;
    }

    public static Variant GetSetting(string name, Variant defaultValue = default) =>
        s_settings.TryGetValue(name, out var v) ? v : defaultValue;

    public static void SetSetting(string name, Variant value) => s_settings[name] = value;
    public static bool HasSetting(string name) => s_settings.ContainsKey(name);
}
