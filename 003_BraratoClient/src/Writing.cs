using Godot;

namespace Brarato.Client;

/// <summary>Text being written: each change replaces the pending send, which goes out once the
/// writer pauses, or at once when flushed.</summary>
public sealed class Writing
{
    const double PauseSeconds = 0.6;

    System.Action? _pending;
    double _since;

    public void Changed(System.Action send)
    {
        _pending = send;
        _since = 0;
    }

    public void Tick(double delta)
    {
        if (_pending == null) return;
        _since += delta;
        if (_since >= PauseSeconds) Flush();
    }

    public void Flush()
    {
        System.Action? send = _pending;
        _pending = null;
        send?.Invoke();
    }
}
