using System.Linq;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>Component-room visual rule for modules whose visual has no MACHINE node:
/// a raided room hides all of its top-level children; otherwise nodes named "Interior"
/// are hidden.</summary>
public static class ComponentRoomVisual
{
    public static void Apply(ModuleDefinition def, Node3D vis, bool raid)
    {
        if (!def.HasTag("component_room")) return;
        // A modelled machine means the visual is left as authored.
        if (vis.FindChild("MACHINE", true, false) is not null) return;
        // Raid hides only direct children; their descendants vanish with them through Godot's
        // inherited visibility.
        if (raid)
        {
            // Hide every top-level child.
            foreach (Node child in vis.GetChildren())
                if (child is Node3D n3) n3.Visible = false;
            return;
        }
        foreach (Node n in vis.FindChildren("*", "", true, false))
            if (n is Node3D d3d && n.Name.ToString() == "Interior") d3d.Visible = false;
    }

    /// <summary>True unless the module's GLB scene contains a node named MACHINE.</summary>
    public static bool NeedsFallbackMachine(string moduleId)
    {
        string path = "res://assets/modules/" + moduleId + ".glb";
        if (ResourceLoader.Exists(path))
        {
            SceneState st = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse)?.GetState();
            if (st is not null)
                return !Enumerable.Range(0, st.GetNodeCount()).Any(i => st.GetNodeName(i).ToString() == "MACHINE");
        }
        // A missing GLB, or one that fails to load, counts as having no machine.
        return true;
    }
}
