// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public static class Colors
{
    public static Color White => new(1f, 1f, 1f);
    public static Color Black => new(0f, 0f, 0f);
    public static Color Gray => new(190f / 255f, 190f / 255f, 190f / 255f);
    public static Color Transparent => new(1f, 1f, 1f, 0f);
}
