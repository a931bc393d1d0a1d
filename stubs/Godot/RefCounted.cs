// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>An object the garbage collector keeps alive while it is referenced.</summary>
public partial class RefCounted : GodotObject
{
    public new partial class SignalName : GodotObject.SignalName { }
    public new partial class MethodName : GodotObject.MethodName { }
    public new partial class PropertyName : GodotObject.PropertyName { }
}

/// <summary>A data object: name, path, duplication.</summary>
public partial class Resource : RefCounted
{
    public new partial class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Changed = "changed";
    }
    public new partial class MethodName : RefCounted.MethodName { }
    public new partial class PropertyName : RefCounted.PropertyName
    {
        public static readonly StringName ResourceName = "resource_name";
        public static readonly StringName ResourcePath = "resource_path";
    }

    public event Action? Changed;

    public Resource() { }

    public string ResourceName { get; set; } = string.Empty;
    public string ResourcePath { get; set; } = string.Empty;

    /// <summary>A copy of this resource; with <paramref name="subresources"/>, resources it holds are copied too.</summary>
    public virtual Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.Changed = null;
        copy.ResourcePath = string.Empty;
        copy.CloneIdentity();
        if (subresources)
            foreach (var p in GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && typeof(Resource).IsAssignableFrom(p.PropertyType)
                    && p.GetValue(this) is Resource r)
                    p.SetValue(copy, r.Duplicate(true));
        return copy;
    }

    public Rid GetRid() => new(GetInstanceId());

    public void EmitChanged() => Changed?.Invoke();
}
