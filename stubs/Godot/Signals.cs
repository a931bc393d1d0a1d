// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Linq.Expressions;
using System.Reflection;

namespace Godot;

/// <summary>
/// Name-based access to an object's C# members: signals are events, methods and properties are
/// found by their snake_case names ("text_changed" is TextChanged).
/// </summary>
internal static class Signals
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>True when a C# member name stands for a snake_case (or PascalCase) engine name.</summary>
    internal static bool NameMatches(string memberName, string name) =>
        memberName == name || string.Equals(memberName, name.Replace("_", ""), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// After an exact match it falls back to a loose one that drops underscores and ignores case,
    /// so "text_changed", "TextChanged" and "textchanged" all find TextChanged. Godot looks a
    /// signal up by its exact registered name.
    /// </summary>
    internal static EventInfo? FindEvent(Type type, string name)
    {
        foreach (var e in type.GetEvents(Instance))
            if (e.Name == name) return e;
        foreach (var e in type.GetEvents(Instance))
            if (NameMatches(e.Name, name)) return e;
        return null;
    }

    /// <summary>The delegate currently subscribed to an event (the backing field of a field-like event).</summary>
    private static Delegate? Subscribers(object target, EventInfo ev)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(ev.Name, Instance | BindingFlags.DeclaredOnly);
            if (f != null && typeof(Delegate).IsAssignableFrom(f.FieldType)) return (Delegate?)f.GetValue(target);
        }
        return null;
    }

    internal static Error Emit(GodotObject target, string signal, Variant[] args)
    {
        var ev = FindEvent(target.GetType(), signal);
        if (ev == null)
        {
            GD.PushError($"Can't emit non-existing signal \"{signal}\" on {target.GetClass()}.");
            return Error.Unavailable;
        }
        // Only a delegate in a field-like event's backing field is reached. An event with custom
        // accessors gives none, and Emit then returns Ok having called nothing, whereas Godot
        // calls every connection of the signal.
        var handlers = Subscribers(target, ev);
        if (handlers == null) return Error.Ok;
        var parameters = ev.EventHandlerType!.GetMethod("Invoke")!.GetParameters();
        var values = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            values[i] = i < args.Length ? args[i].ConvertTo(parameters[i].ParameterType)
                : parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                : Variant.ConvertTo(null, parameters[i].ParameterType);
        foreach (var h in handlers.GetInvocationList())
            Engine.Guard(() =>
            {
                try { h.DynamicInvoke(values); }
                catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            });
        return Error.Ok;
    }

    /// <summary>Subscribes <paramref name="onRaised"/> to an event of any delegate type; returns the handler to remove.</summary>
    internal static Delegate Subscribe(object target, EventInfo ev, Action<object?[]> onRaised)
    {
        var invoke = ev.EventHandlerType!.GetMethod("Invoke")!;
        var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        var array = Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object))));
        var body = Expression.Invoke(Expression.Constant(onRaised), array);
        var handler = Expression.Lambda(ev.EventHandlerType!, body, ps).Compile();
        ev.AddEventHandler(target, handler);
        return handler;
    }

    private static MethodInfo? FindMethod(Type type, string name, int argCount)
    {
        MethodInfo? best = null;
        foreach (var m in type.GetMethods(Instance))
        {
            if (!NameMatches(m.Name, name) || m.IsGenericMethodDefinition) continue;
            var ps = m.GetParameters();
            if (ps.Length < argCount || ps.Skip(argCount).Any(p => !p.HasDefaultValue)) continue;
            if (best == null || ps.Length < best.GetParameters().Length) best = m;
        }
        return best;
    }

    internal static Variant Call(GodotObject target, string method, Variant[] args)
    {
        var m = FindMethod(target.GetType(), method, args.Length);
        if (m == null)
        {
            GD.PushError($"Method \"{method}\" not found on {target.GetClass()}.");
            return default;
        }
        var ps = m.GetParameters();
        var values = new object?[ps.Length];
        for (int i = 0; i < ps.Length; i++)
            values[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : ps[i].DefaultValue;
        try { return Variant.FromObject(m.Invoke(target, values)); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    internal static PropertyInfo? FindProperty(Type type, string name)
    {
        var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        return props.FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0)
            ?? props.FirstOrDefault(p => NameMatches(p.Name, name) && p.GetIndexParameters().Length == 0);
    }

    /// <summary>Reads "prop" or "prop:sub" (a field or property of the value, such as "modulate:a").</summary>
    internal static Variant GetProperty(object target, string path)
    {
        var parts = path.Split(':');
        var p = FindProperty(target.GetType(), parts[0]);
        if (p == null || !p.CanRead) return default;
        object? value = p.GetValue(target);
        for (int i = 1; i < parts.Length && value != null; i++) value = GetMember(value, parts[i]);
        return Variant.FromObject(value);
    }

    internal static void SetProperty(object target, string path, Variant value)
    {
        var parts = path.Split(':');
        var p = FindProperty(target.GetType(), parts[0]);
        if (p == null || !p.CanWrite) return;
        if (parts.Length == 1)
        {
            p.SetValue(target, value.ConvertTo(p.PropertyType));
            return;
        }
        p.SetValue(target, SetMember(p.GetValue(target), parts, 1, value));
    }

    private static object? SetMember(object? holder, string[] parts, int index, Variant value)
    {
        if (holder == null) return null;
        var type = holder.GetType();
        var f = type.GetFields(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(x => NameMatches(x.Name, parts[index]));
        var pr = f == null ? FindProperty(type, parts[index]) : null;
        var memberType = f?.FieldType ?? pr?.PropertyType;
        if (memberType == null) return holder;
        object? inner = index + 1 < parts.Length ? SetMember(f != null ? f.GetValue(holder) : pr!.GetValue(holder), parts, index + 1, value)
            : value.ConvertTo(memberType);
        if (f != null) f.SetValue(holder, inner);
        else if (pr!.CanWrite) pr.SetValue(holder, inner);
        return holder;
    }

    private static object? GetMember(object holder, string name)
    {
        var type = holder.GetType();
        var f = type.GetFields(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(x => NameMatches(x.Name, name));
        if (f != null) return f.GetValue(holder);
        return FindProperty(type, name)?.GetValue(holder);
    }
}
