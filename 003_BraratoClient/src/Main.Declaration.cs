using Godot;

namespace Brarato.Client;

public partial class Main : Node3D {
}
