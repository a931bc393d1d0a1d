using Godot;

namespace Brarato.Client;

/// <summary>The always-visible aiming cue: small, flat, and built from the interface's
/// own ink so it reads at a glance without pretending to ballistics.</summary>
public partial class Crosshair : Control
{
    /// <summary>
    /// Outlines are drawn one pixel wider than each mark, so with Span 22 the outer tick edges
    /// reach 1 and 21 and stay inside the control.
    /// </summary>
    public const int Span = 22;
    const int Dot = 2, Gap = 4, Tick = 5;
    static readonly Color Ink = Look.Bright with { A = 0.9f }, Edge = new(0, 0, 0, 0.6f);

    public Crosshair()
    {
        CustomMinimumSize = new(Span, Span);
        Size = CustomMinimumSize;
        // The cross must never take clicks meant for whatever lies beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        Rect2[] parts = [
            new(Span / 2 - Dot / 2, Span / 2 - Dot / 2, Dot, Dot),
            new(Span / 2 - Dot / 2, Span / 2 - Gap - Tick, Dot, Tick),
            new(Span / 2 - Dot / 2, Span / 2 + Gap, Dot, Tick),
            new(Span / 2 - Gap - Tick, Span / 2 - Dot / 2, Tick, Dot),
            new(Span / 2 + Gap, Span / 2 - Dot / 2, Tick, Dot)];
        // Every outline goes down before any ink, so no outline can paint over a neighbouring
        // mark.
        foreach (Rect2 p in parts) DrawRect(p.Grow(1), Edge);
        foreach (Rect2 p in parts) DrawRect(p, Ink);
    }
}
