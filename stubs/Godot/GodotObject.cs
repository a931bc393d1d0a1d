// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// The base of every engine object: an id, validity, metadata, signals (C# events raised by name),
/// deferred calls and property access by snake_case name.
/// </summary>
public partial class GodotObject : IDisposable
{
    public partial class SignalName { }
    public partial class MethodName { }
    public partial class PropertyName { }

    public const long NotificationPredelete = 1;

    private static long s_nextId;
    private ulong _instanceId = NextId();
    private bool _freed;
    private bool _disposed;
    internal bool QueuedForDeletion;
    private System.Collections.Generic.Dictionary<string, Variant>? _meta;

    private static ulong NextId() => (ulong)System.Threading.Interlocked.Increment(ref s_nextId);

    /// <summary>Gives a member-wise copy its own identity and metadata.</summary>
    internal void CloneIdentity()
    {
        _instanceId = NextId();
        _meta = _meta == null ? null : new(_meta);
        _freed = false;
        _disposed = false;
        QueuedForDeletion = false;
    }

    public override string ToString() => $"<{GetClass()}#{_instanceId}>";

    public static bool IsInstanceValid(GodotObject? instance) => instance is not null && !instance._freed && !instance._disposed;

    public ulong GetInstanceId() => _instanceId;

    /// <summary>The name of the nearest engine class this object is.</summary>
    public string GetClass()
    {
        for (var t = GetType(); t != null; t = t.BaseType)
            if (t.Namespace == "Godot") return t.Name;
        return nameof(GodotObject);
    }

    public bool IsQueuedForDeletion() => QueuedForDeletion;

    public virtual void _Notification(int what) { }

    /// <summary>Sends a notification, logging what the handler throws as the engine does.</summary>
    internal void Notify(long what) => Engine.Guard(() => _Notification((int)what));

    public void Free()
    {
        if (_freed) return;
        Notify(NotificationPredelete);
        OnFreeing();
        _freed = true;
    }

    internal virtual void OnFreeing() { }

    public void Dispose()
    {
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    public Variant GetMeta(StringName name, Variant @default = default) =>
        _meta != null && _meta.TryGetValue(name.ToString(), out var v) ? v : @default;

    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name.ToString()] = value;
    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name.ToString());
    public void RemoveMeta(StringName name) => _meta?.Remove(name.ToString());

    /// <summary>Raises the C# event named by <paramref name="signal"/> (its SignalName or snake_case name).</summary>
    public Error EmitSignal(StringName signal, params Variant[] args) => Signals.Emit(this, signal.ToString(), args);
    public Error EmitSignal(StringName signal, ReadOnlySpan<Variant> args) => Signals.Emit(this, signal.ToString(), args.ToArray());

    /// <summary>An awaitable that completes the next time <paramref name="source"/> raises <paramref name="signal"/>.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal.ToString());

    /// <summary>Calls the method named <paramref name="method"/> at the end of the current frame.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        var name = method.ToString();
        Engine.Defer(() => Call(name, args));
        return default;
    }

    public Variant CallDeferred(StringName method, ReadOnlySpan<Variant> args) => CallDeferred(method, args.ToArray());

    /// <summary>Calls the method named <paramref name="method"/> now.</summary>
    public Variant Call(StringName method, params Variant[] args) => Signals.Call(this, method.ToString(), args);

    public void Set(StringName property, Variant value) => Signals.SetProperty(this, property.ToString(), value);
    public Variant Get(StringName property) => Signals.GetProperty(this, property.ToString());

    public string Tr(StringName message, StringName context = default) => TranslationServer.Translate(message, context).ToString();
}
