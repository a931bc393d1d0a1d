// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>Result codes of engine calls. The game only tells Ok from the rest.</summary>
public enum Error
{
    Ok = 0,
    Failed,
    Unavailable,
    FileNotFound,
    FileCantOpen,
    FileCantRead,
    FileCantWrite,
    InvalidParameter,
    AlreadyInUse,
    DoesNotExist,
    ParseError,
}
