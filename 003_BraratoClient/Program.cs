// The engine's part of starting the voxel client, done by Godot from project.godot; here it runs on
// stubs/Godot (see README.md): the tree, the main scene, frames until Quit.
// The client adds its own input actions (Controls.Apply) and has no autoloads.
using Godot;

var tree = new SceneTree();
return tree.Run(() => new Brarato.Client.Main { Name = "Main" });
