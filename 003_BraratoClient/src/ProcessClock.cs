using System.Diagnostics;
using Godot;

namespace Brarato.Client;

/// <summary>
/// How long each frame's work takes, measured between a clock node that processes before every
/// other node and one that processes after all of them.
/// </summary>
public partial class ProcessClock : Node
{
    /// <summary>
    /// Time from the first clock's _Process to the last clock's, for the latest frame.
    /// </summary>
    public static double ProcessMs { get; private set; }

    /// <summary>
    /// Static so the last clock reads the timestamps the first one stored. Only one pair of clocks
    /// can be measured at a time.
    /// </summary>
    private static long _processStarted, _physicsStarted;
    private bool _first;

    /// <summary>
    /// Adds one clock with the lowest process priority and one with the highest under the given node;
    /// the time between them is the frame's processing.
    /// </summary>
    public static void Start(Node under)
    {
        // Lower priority processes first, so these two bracket every other node's work.
        var first = new ProcessClock { _first = true, ProcessPriority = int.MinValue,
            ProcessPhysicsPriority = int.MinValue };
        var last = new ProcessClock { ProcessPriority = int.MaxValue,
            ProcessPhysicsPriority = int.MaxValue };
        under.AddChild(first); under.AddChild(last);
    }

    /// <summary>
    /// The physics processing time summed over every physics step since it was last taken.
    /// </summary>
    private static double _physicsMs;
    /// <summary>
    /// Taking resets the sum. A frame with no physics step gives 0, and one with several gives
    /// their total.
    /// </summary>
    public static double TakePhysicsMs() { var ms = _physicsMs; _physicsMs = 0; return ms; }

    public override void _Process(double delta)
    {
        // The first clock only stamps the start. The last clock does the measuring.
        if (_first) { _processStarted = Stopwatch.GetTimestamp(); return; }
        ProcessMs = Stopwatch.GetElapsedTime(_processStarted).TotalMilliseconds;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_first)
        {
            _physicsStarted = Stopwatch.GetTimestamp();
            return;
        }
        // Added, not assigned, because several physics steps can run before the next take.
        _physicsMs += Stopwatch.GetElapsedTime(_physicsStarted).TotalMilliseconds;
    }
}
