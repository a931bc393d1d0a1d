using System;
using System.IO;
using System.Threading.Tasks;
using Godot;

namespace Brarato.Client;

/// <summary>Writes a crash's exception to a file before the game closes, so a bug report can carry the stack trace instead of a
/// screenshot of the game's last words. It catches what escapes any thread, which on .NET means the game is about to stop,
/// and errors from background tasks that nobody observed.</summary>
public static class CrashLog
{
    /// <summary>
    /// Stays empty until Start sets it; Start uses that to run only once.
    /// </summary>
    private static string _path = "";

    public static void Start()
    {
        if (_path.Length > 0) return; // only once, even if the game restarts within the process
        _path = Path.Combine(ProjectSettings.GlobalizePath("user://logs"), "crash.txt");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write($"Unhandled error (the game stopped): {e.ExceptionObject}");
        // Marks the exception observed once it has been written.
        TaskScheduler.UnobservedTaskException += (_, e) => { Write($"Unobserved error in background work: {e.Exception}"); e.SetObserved(); };
    }

    public static void Write(string text)
    {
        try
        {
            // The logs folder may not exist yet; CreateDirectory does nothing when it does.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Appends, so earlier crashes stay in the file.
            File.AppendAllText(_path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] BRARATO {58}: {text}{System.Environment.NewLine}");
        }
        catch (Exception) { } // logging a crash must never itself crash
    }
}
