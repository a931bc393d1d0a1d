// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Godot.Collections;

namespace Godot;

/// <summary>The object the engine runs each frame.</summary>
public partial class MainLoop : GodotObject
{
    public new partial class SignalName : GodotObject.SignalName { }
    public new partial class MethodName : GodotObject.MethodName { }
    public new partial class PropertyName : GodotObject.PropertyName { }
}

/// <summary>
/// The scene tree and its frame pump. A frame: queued posts of awaited tasks, fixed physics steps
/// (_PhysicsProcess), the ProcessFrame signal, _Process in tree order, timers, tweens, deferred calls,
/// then the nodes queued for freeing.
/// </summary>
public partial class SceneTree : MainLoop
{
    public new partial class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
        public static readonly StringName PhysicsFrame = "physics_frame";
        public static readonly StringName NodeAdded = "node_added";
        public static readonly StringName NodeRemoved = "node_removed";
    }
    public new partial class MethodName : MainLoop.MethodName { }
    public new partial class PropertyName : MainLoop.PropertyName { }

    public delegate void NodeAddedEventHandler(Node node);
    public delegate void NodeRemovedEventHandler(Node node);

    public event Action? ProcessFrame;
    public event Action? PhysicsFrame;
    public event NodeAddedEventHandler? NodeAdded;
    public event NodeRemovedEventHandler? NodeRemoved;

    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private readonly FrameContext _context = new();
    private double _physicsAccumulator;
    private bool _quitting;
    private Func<Node>? _mainScene;

    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Engine.SetMainLoop(this);
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
    }

    public Window Root { get; }
    public Node CurrentScene { get; set; }
    public bool Paused { get; set; }
    public int ExitCode { get; private set; }
    public bool IsQuitting => _quitting;
    internal double ProcessDelta { get; private set; }

    public void Quit(int exitCode = 0)
    {
        ExitCode = exitCode;
        _quitting = true;
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer(timeSec, processAlways, processInPhysics, ignoreTimeScale);
        lock (_timers) _timers.Add(t);
        return t;
    }

    internal void AddTween(Tween tween) => _tweens.Add(tween);

    public Tween CreateTween()
    {
        var t = new Tween(null);
        _tweens.Add(t);
        return t;
    }

    public Array<Node> GetNodesInGroup(StringName group)
    {
        var all = new List<Node>();
        Root.CollectSubtree(all);
        return new Array<Node>(all.Where(n => n.IsInGroup(group)));
    }

    internal void OnNodeAdded(Node node) => Engine.Guard(() => NodeAdded?.Invoke(node));
    internal void OnNodeRemoved(Node node) => Engine.Guard(() => NodeRemoved?.Invoke(node));

    /// <summary>Adds the main scene's root under Root; ReloadCurrentScene builds it again from <paramref name="factory"/>.</summary>
    public Node SetMainScene(Func<Node> factory)
    {
        _mainScene = factory;
        var scene = factory();
        Root.AddChild(scene);
        CurrentScene = scene;
        return scene;
    }

    public Error ReloadCurrentScene()
    {
        // The scene is rebuilt by calling the factory given to SetMainScene, not reloaded from a
        // file. Unavailable comes only when no factory was given, where Godot returns
        // ERR_UNCONFIGURED when there is no current scene.
        if (_mainScene == null) return Error.Unavailable;
        var old = CurrentScene;
        Engine.Defer(() =>
        {
            if (GodotObject.IsInstanceValid(old)) old.Free();
            SetMainScene(_mainScene);
        });
        return Error.Ok;
    }

    /// <summary>Runs one frame of <paramref name="delta"/> seconds. Returns true once Quit was called.</summary>
    public bool Iteration(double delta)
    {
        _context.Drain();
        double scaled = delta * Engine.TimeScale;
        double step = 1.0 / Math.Max(1, Engine.PhysicsTicksPerSecond);
        _physicsAccumulator += scaled;
        int steps = 0;
        // The cap of 8 physics steps a frame is fixed here, where Godot reads it from
        // Engine.MaxPhysicsStepsPerFrame. When the cap is hit, the rest of the accumulated time is
        // dropped: a 0.5 s frame at 60 ticks a second runs 8 steps, not 30, and the accumulator is
        // then set to 0.
        while (_physicsAccumulator >= step && steps < 8)
        {
            _physicsAccumulator -= step;
            steps++;
            PhysicsStep(step);
        }
        if (steps == 8) _physicsAccumulator = 0;
        Engine.PhysicsFraction = _physicsAccumulator / step;

        ProcessDelta = scaled;
        Engine.ProcessFrames++;
        Engine.Guard(() => ProcessFrame?.Invoke());
        foreach (var n in Processing(n => n.IsProcessing(), n => n.ProcessPriority))
            if (GodotObject.IsInstanceValid(n) && n.GetTree() == this && n.CanProcess()) Engine.Guard(() => n._Process(scaled));
        TickTimers(delta, scaled, false);
        StepTweens(scaled);
        DrawQueued();
        Engine.FlushDeferred();
        Engine.FlushDeletes();
        Engine.FlushDeferred();
        Engine.RaiseFrameDrawn();
        _context.Drain();
        return _quitting;
    }

    private void PhysicsStep(double step)
    {
        Engine.Guard(() => PhysicsFrame?.Invoke());
        foreach (var n in Processing(n => n.IsPhysicsProcessing(), n => n.ProcessPhysicsPriority))
            if (GodotObject.IsInstanceValid(n) && n.GetTree() == this && n.CanProcess()) Engine.Guard(() => n._PhysicsProcess(step));
        TickTimers(step, step, true);
        Engine.FlushDeferred();
    }

    private List<Node> Processing(Func<Node, bool> enabled, Func<Node, int> priority)
    {
        var all = new List<Node>();
        Root.CollectSubtree(all);
        return all.Where(enabled).OrderBy(priority).ToList();
    }

    private void TickTimers(double real, double scaled, bool physics)
    {
        SceneTreeTimer[] timers;
        lock (_timers) timers = _timers.Where(t => t.InPhysics == physics).ToArray();
        foreach (var t in timers)
        {
            if (!t.ProcessAlways && Paused) continue;
            t.TimeLeft -= t.IgnoreTimeScale ? real : scaled;
            if (t.TimeLeft > 0) continue;
            lock (_timers) _timers.Remove(t);
            t.TimeLeft = 0;
            t.Fire();
        }
    }

    private readonly List<CanvasItem> _redraws = new();

    internal void QueueRedraw(CanvasItem item)
    {
        if (!_redraws.Contains(item)) _redraws.Add(item);
    }

    /// <summary>Calls _Draw of the canvas items that asked for it and are shown.</summary>
    private void DrawQueued()
    {
        var items = _redraws.ToArray();
        _redraws.Clear();
        foreach (var c in items)
            if (GodotObject.IsInstanceValid(c) && c.GetTree() == this && c.IsVisibleInTree()) c.Redraw();
    }

    private void StepTweens(double delta)
    {
        foreach (var t in _tweens.ToArray())
            if (!t.Step(delta)) _tweens.Remove(t);
    }

    /// <summary>
    /// Starts a program as the engine does from its project settings: the autoloads under Root in
    /// order, then the main scene, then frames until Quit. Returns the exit code.
    /// </summary>
    public int Run(Func<Node> mainScene, params Node[] autoloads)
    {
        SynchronizationContext.SetSynchronizationContext(_context);
        foreach (var a in autoloads) Root.AddChild(a);
        SetMainScene(mainScene);
        return Run();
    }

    /// <summary>
    /// Runs frames until Quit (at Engine.MaxFps, or 60 a second when it is 0), then takes the
    /// nodes out of the tree and frees them. Returns the exit code given to Quit.
    /// </summary>
    public int Run()
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_context);
        var clock = Stopwatch.StartNew();
        double last = clock.Elapsed.TotalSeconds;
        double fpsWindowStart = last;
        int fpsFrames = 0;
        try
        {
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                double delta = Math.Max(now - last, 1e-6);
                last = now;
                if (Iteration(delta)) break;
                fpsFrames++;
                if (now - fpsWindowStart >= 1)
                {
                    Engine.FramesPerSecond = fpsFrames / (now - fpsWindowStart);
                    fpsWindowStart = now;
                    fpsFrames = 0;
                }
                double frame = 1.0 / (Engine.MaxFps > 0 ? Engine.MaxFps : 60);
                double wait = frame - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Finish();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
        return ExitCode;
    }

    /// <summary>Takes every node out of the tree (_ExitTree runs) and frees them.</summary>
    public void Finish()
    {
        foreach (var c in Root.GetChildren().Reverse()) if (GodotObject.IsInstanceValid(c)) c.Free();
        Engine.FlushDeferred();
        Engine.FlushDeletes();
    }

    /// <summary>Continuations of awaited tasks come back to the frame loop, as on the engine's main thread.</summary>
    private sealed class FrameContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object?)> _posts = new();

        public override void Post(SendOrPostCallback d, object? state) => _posts.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (Current == this) { d(state); return; }
            using var done = new ManualResetEventSlim();
            _posts.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Drain()
        {
            int n = _posts.Count;
            for (int i = 0; i < n && _posts.TryDequeue(out var p); i++)
            {
                var (d, s) = p;
                Engine.Guard(() => d(s));
            }
        }
    }
}

/// <summary>A one-shot timer of the scene tree.</summary>
public partial class SceneTreeTimer : RefCounted
{
    public new partial class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public event Action? Timeout;

    internal SceneTreeTimer(double time, bool processAlways, bool inPhysics, bool ignoreTimeScale)
    {
        TimeLeft = time;
        ProcessAlways = processAlways;
        InPhysics = inPhysics;
        IgnoreTimeScale = ignoreTimeScale;
    }

    public double TimeLeft { get; set; }
    internal bool ProcessAlways { get; }
    internal bool InPhysics { get; }
    internal bool IgnoreTimeScale { get; }

    internal void Fire() => Engine.Guard(() => Timeout?.Invoke());
}
