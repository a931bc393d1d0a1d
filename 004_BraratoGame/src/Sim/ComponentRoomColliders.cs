using System.Collections.Generic;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>Collider override for component rooms whose model has no machine:
/// a single block stands in for the fallback machine. Every other module returns fromGlb
/// untouched.</summary>
public static class ComponentRoomColliders
{
    public static List<Aabb> Override(string moduleId, List<Aabb> fromGlb)
    {
        if (!GameData.Modules.TryGet(moduleId, out var m) || !m.HasTag("component_room")) return fromGlb;
        if (!ComponentRoomVisual.NeedsFallbackMachine(moduleId)) return fromGlb;
        // E.g. Size.Y 2 gives h 5: a 1.6-wide block centred on x and z, spanning y from -2.5 to
        // 2.2.
        float h = m.Size.Y * 2.5f;
        const float th = 0.8f;
        return [new Aabb(new Vector3(-th, -h / 2, -th), new Vector3(2 * th, h - 0.3f, 2 * th))];
    }

}
