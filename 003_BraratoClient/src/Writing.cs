using Godot;

namespace Brarato.Client;

public sealed class Writing
{
}
