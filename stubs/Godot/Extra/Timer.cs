// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A node that counts down WaitTime in its own _Process and raises Timeout, again and again unless OneShot.</summary>
public partial class Timer : Node
{
    public new partial class SignalName : Node.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public event Action? Timeout;

    public double WaitTime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public bool Autostart { get; set; }
    public double TimeLeft { get; private set; }
    public bool IsStopped() => TimeLeft <= 0;

    public override void _Ready()
    {
        if (Autostart) Start();
    }

    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) WaitTime = timeSec;
        TimeLeft = WaitTime;
    }

    public void Stop() => TimeLeft = 0;

    public override void _Process(double delta)
    {
        if (TimeLeft <= 0) return;
        TimeLeft -= delta;
        if (TimeLeft > 0) return;
        TimeLeft = OneShot ? 0 : WaitTime;
        Timeout?.Invoke();
    }
}
