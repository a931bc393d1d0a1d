// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A callable wrapping a C# delegate.</summary>
public readonly struct Callable
{
    private readonly Delegate? _delegate;

    public Callable(Delegate d) => _delegate = d;

    public static Callable From(Action action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);
    public static Callable From<T0>(Action<T0> action) => new(action);

    public Delegate? Delegate => _delegate;

    public Variant Call(params Variant[] args)
    {
        if (_delegate == null) return default;
        var ps = _delegate.Method.GetParameters();
        var values = new object?[ps.Length];
        for (int i = 0; i < ps.Length; i++) values[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : null;
        try { return Variant.FromObject(_delegate.DynamicInvoke(values)); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    /// <summary>Runs the delegate at the end of the current frame.</summary>
    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        Engine.Defer(() => self.Call(args));
    }
}
