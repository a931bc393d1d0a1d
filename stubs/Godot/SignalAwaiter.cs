// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Runtime.CompilerServices;

namespace Godot;

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

/// <summary>Completes the next time a signal (C# event) of the source is raised; the continuation runs inside that raise.</summary>
public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
    private bool _completed;
    private Variant[] _result = System.Array.Empty<Variant>();
    private Action? _continuation;

    public SignalAwaiter(GodotObject source, string signal)
    {
        var ev = Signals.FindEvent(source.GetType(), signal);
        if (ev == null)
        {
            GD.PushError($"ToSignal: no signal \"{signal}\" on {source.GetClass()}.");
            return;
        }
        Delegate? handler = null;
        handler = Signals.Subscribe(source, ev, args =>
        {
            if (_completed) return;
            ev.RemoveEventHandler(source, handler);
            _result = args.Select(Variant.FromObject).ToArray();
            _completed = true;
            var c = _continuation;
            _continuation = null;
            c?.Invoke();
        });
    }

    public bool IsCompleted => _completed;
    public Variant[] GetResult() => _result;
    public IAwaiter<Variant[]> GetAwaiter() => this;

    public void OnCompleted(Action continuation)
    {
        if (_completed) continuation();
        else _continuation += continuation;
    }
}
