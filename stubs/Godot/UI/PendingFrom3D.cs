// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
// The resource bases the controls name; their members come with the 3D resources.
namespace Godot;

public partial class Texture : Resource { }
public partial class Texture2D : Texture { }
public partial class Material : Resource { }
