// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>An input event handed to _Input/_UnhandledInput. Its kinds and fields live with the input classes.</summary>
public partial class InputEvent : Resource
{
}
