using System;
using Godot;

namespace Brarato.Client;

/// <summary>
/// A place that takes what is dragged over it — a carry sack, a marked machine face, a hold.
/// The acceptance is supplied per use rather than fixed, because the same place takes very
/// different things as the bench changes.
/// </summary>
public partial class DropTarget : Control
{
    /// <summary>Whether this place will take <paramref name="item"/>.</summary>
    public Func<string, bool>? Accepts { get; set; }

    /// <summary>Show this place can be dropped on while a drag is over it.</summary>
    public bool Lit { get; private set; }

    public DropTarget()
    {
        // It handles the cursor and still lets it through to what lies beneath.
        MouseFilter = MouseFilterEnum.Pass;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        // Only string payloads can be accepted. With no Accepts set, the null-conditional yields
        // null, which is not true, so nothing lights.
        bool can = data.VariantType == Variant.Type.String && Accepts?.Invoke(data.AsString()) == true;
        // Lit follows every hover check, so it goes dark as soon as the dragged thing stops being
        // accepted.
        Lit = can;
        return can;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // Lit is cleared before Dropped runs, so a handler that reads Lit sees it off.
        Lit = false;
        // Godot only calls this after _CanDropData returned true, so the payload is a string here.
        // The position is global, not local to this control.
        Dropped?.Invoke(data.AsString(), GetGlobalMousePosition());
    }

    /// <summary>
    /// The drag ended away from here — by cancel, or because the cursor left the window while it was
    /// held — and nothing got told. Without this it would stay lit.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationDragEnd)
        {
            Lit = false;
        }
    }

    /// <summary>A stack was let go over this place.</summary>
    public System.Action<string, Vector2>? Dropped { get; set; }
}
