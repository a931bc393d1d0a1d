// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Threading;

namespace Godot;

public static partial class OS
{
    private static readonly AsyncLocal<string[]?> s_commandLine = new();

    /// <summary>
    /// The command line a host hands a program it starts in its own process (a test starting a
    /// main scene), in place of the process's own; null for the process's own. It holds for the
    /// flow that set it, so programs started side by side each read their own.
    /// </summary>
    public static string[]? CommandLine
    {
        get => s_commandLine.Value;
        set => s_commandLine.Value = value;
    }
}
