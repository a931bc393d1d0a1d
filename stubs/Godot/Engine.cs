// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Collections.Concurrent;
using Godot.Collections;

namespace Godot;

/// <summary>Engine-wide state: the main loop, frame counters, the deferred-call and deletion queues.</summary>
public static class Engine
{
    private static readonly ConcurrentQueue<Action> s_deferred = new();
    private static readonly ConcurrentQueue<GodotObject> s_deletes = new();
    private static MainLoop? s_mainLoop;

    public static int MaxFps { get; set; }
    public static int PhysicsTicksPerSecond { get; set; } = 60;
    public static double TimeScale { get; set; } = 1.0;

    internal static ulong ProcessFrames;
    internal static double PhysicsFraction;
    internal static double FramesPerSecond;

    /// <summary>Raised at the end of each frame, where the engine would have drawn it (the rendering server's FramePostDraw).</summary>
    internal static event Action? FrameDrawn;

    internal static void RaiseFrameDrawn() => Guard(() => FrameDrawn?.Invoke());

    public static MainLoop GetMainLoop() => s_mainLoop;
    internal static void SetMainLoop(MainLoop loop) => s_mainLoop = loop;

    public static ulong GetProcessFrames() => ProcessFrames;
    public static int GetFramesDrawn() => (int)ProcessFrames;
    public static double GetFramesPerSecond() => FramesPerSecond;
    public static double GetPhysicsInterpolationFraction() => PhysicsFraction;

    public static Dictionary GetVersionInfo()
    {
        var d = new Dictionary();
        d["major"] = 4;
        d["minor"] = 4;
        d["patch"] = 0;
        d["status"] = "stand-in";
        d["string"] = "4.4.stand-in";
        return d;
    }

    /// <summary>Runs <paramref name="action"/>; an exception is printed and swallowed, as the engine does for script errors.</summary>
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { GD.PrintErr("ERROR: " + e); }
    }

    internal static void Defer(Action action) => s_deferred.Enqueue(action);

    internal static void QueueDelete(GodotObject obj) => s_deletes.Enqueue(obj);

    /// <summary>Runs queued deferred calls, including ones they queue.</summary>
    internal static void FlushDeferred()
    {
        while (s_deferred.TryDequeue(out var a)) Guard(a);
    }

    internal static void FlushDeletes()
    {
        int n = s_deletes.Count;
        for (int i = 0; i < n && s_deletes.TryDequeue(out var o); i++)
            if (GodotObject.IsInstanceValid(o)) o.Free();
    }
}
