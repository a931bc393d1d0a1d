using Godot;
using Brarato.Core;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>
/// The whole client. Joins the server named on the command line, keeps the
/// world it streams, and puts it on screen. The server owns the seed and the
/// rules; this is the window onto them.
/// </summary>
public partial class Main : Node3D
{
}
