/*
 * Draws a full-screen overlay of faint cyan grid lines every 48 pixels, plus a 2-pixel band that
 * sweeps down at 60 pixels per second. _Process adds frame time to _t and requests a redraw, so
 * _Draw repaints from the accumulated clock each frame.
 */
using Godot;

namespace Brarato.Game.Client.Space;

// minimal animated backdrop: subtle grid crosshatch + a slow scanline sweep
public partial class Backdrop2D : Control
{
    private float _t;
    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks fall through to controls beneath the backdrop.
        MouseFilter = MouseFilterEnum.Ignore;
    }
    public override void _Process(double delta)
    {
        _t += (float)delta;
        QueueRedraw();
    }
    public override void _Draw()
    {
        var size = Size;
        var grid = new Color(0.22f, 0.83f, 0.9f, 0.04f);
        for (float x = 0; x < size.X; x += 48) DrawLine(new Vector2(x, 0), new Vector2(x, size.Y), grid);
        for (float y = 0; y < size.Y; y += 48) DrawLine(new Vector2(0, y), new Vector2(size.X, y), grid);
        // sweep
        var sweepY = (_t * 60f) % size.Y;
        // The modulo wraps the band back to the top once it passes the bottom edge.
        DrawRect(new Rect2(0, sweepY, size.X, 2), new Color(0.22f, 0.83f, 0.9f, 0.06f));
    }
}
