using Brarato.Core;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// The interior layout maths: right-handed grid, one 2.5 m cell = one unit; ship-local Y is
/// up.
/// </summary>
public static class ShipGeometry
{
    /// <summary>
    /// Cell edge in metres; every grid coordinate is multiplied by it.
    /// </summary>
    public const float Cell = 2.5f;

    /// <summary>
    /// Fixed simulation step in seconds: the raid server's 60 Hz tick.
    /// </summary>
    public const float StepDt = 1f / 60f;

    public static Vector3 V(this Int3 v) => new(v.X, v.Y, v.Z);
    public static Vector3I VI(Int3 v) => new(v.X, v.Y, v.Z);
    public static Int3 I3(Vector3I v) => new(v.X, v.Y, v.Z);
    public static Vector3 V(this System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    public static System.Numerics.Vector3 N(this Vector3 v) => new(v.X, v.Y, v.Z);
    public static Quaternion Q(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    public static System.Numerics.Quaternion N(this Quaternion q) => new(q.X, q.Y, q.Z, q.W);

    extension(CarrierFrame)
    {
        /// <summary><see cref="CarrierFrame.Guide"/> toward a berth given in engine vectors.</summary>
        public static void Guide(ref FlightState local, Vector3 berth, Quaternion berthOrientation, float speed,
            float turnDegrees, float gain, float dt) =>
            CarrierFrame.Guide(ref local, berth.N(), berthOrientation.N(), speed, turnDegrees, gain, dt);
    }

    extension(Brarato.Core.Interior.ServiceLayout)
    {
        /// <summary><see cref="Brarato.Core.Interior.ServiceLayout.MachineBox"/> with the 2.5 m cell.</summary>
        public static (System.Numerics.Vector3, System.Numerics.Vector3) MachineBox(PlacedModuleInfo m) =>
            Brarato.Core.Interior.ServiceLayout.MachineBox(m, Cell);
    }

    /// <summary>
    /// Abs because a rotated size can come back with negative components; for example, (-3,1,2)
    /// becomes (3,1,2).
    /// </summary>
    public static Int3 RotatedSize(ModuleDefinition def, int rotation) =>
        GridRotation.Rotate(rotation, def.Size).Abs();

    /// <summary>Grid cells a placed module fills: its rotated footprint from <paramref name="position"/> up.</summary>
    public static IEnumerable<Int3> Cells(ModuleDefinition def, Int3 position, int rotation)
    {
        var size = RotatedSize(def, rotation);
        for (int x = 0; x < size.X; x++)
            for (int y = 0; y < size.Y; y++)
                for (int z = 0; z < size.Z; z++)
                    yield return position + new Int3(x, y, z);
    }

    /// <summary>World-space center of a placed module in ship-local coordinates.</summary>
    public static Vector3 ModuleCenter(ModuleDefinition def, Int3 position, int rotation) =>
        (V(position) + V(RotatedSize(def, rotation)) * 0.5f) * Cell;

    public static Basis RotationBasis(int rotation) => new(Q(GridRotation.ToQuaternion(rotation)));

    /// <summary>Transform that takes module-local model space into ship-local space.</summary>
    public static Transform3D ModuleTransform(ModuleDefinition def, Int3 position, int rotation) =>
        new(RotationBasis(rotation), ModuleCenter(def, position, rotation));

    /// <summary>
    /// Unrotated size in metres.
    /// </summary>
    public static Vector3 Extents(ModuleDefinition def) => V(def.Size) * Cell;

    /// <summary>World-space box of a placed module (for picking/bounds).</summary>
    public static Aabb ModuleBox(ModuleDefinition def, Int3 position, int rotation)
    {
        return new Aabb(V(position) * Cell, V(RotatedSize(def, rotation)) * Cell);
    }

    /// <summary>Bounds of a whole hull, used as the designer's orbit target.</summary>
    public static Aabb Bounds(Blueprint bp, ModuleCatalog cat)
    {
        // An empty blueprint, or one whose ids are all unknown to the catalog, returns a
        // zero-sized box at the origin.
        bool any = false;
        Aabb acc = default;
        foreach (var pm in bp.Modules)
        {
            if (!cat.TryGet(pm.ModuleId, out var def)) continue;
            Aabb box = ModuleBox(def, pm.Position, pm.Rotation);
            acc = any ? acc.Merge(box) : box;
            any = true;
        }
        return acc;
    }

    /// <summary>
    /// Bounds of the actual visible construction: module boxes plus Stone cells.
    /// Shape-designed remodel blueprints are mostly free-standing 1×1×1 cells, so staying
    /// on seated module cells alone makes designer framing sit far too close.
    /// </summary>
    public static Aabb VisualBounds(Blueprint bp, ModuleCatalog cat)
    {
        Aabb b = Bounds(bp, cat);
        // A null HullCells list is treated as empty, and only Stone cells widen the bounds.
        foreach (var c in bp.HullCells ?? [])
            if (c.Mode == HullCellMode.Stone)
                b = b.Merge(new Aabb(V(c.Cell) * Cell, Vector3.One * Cell));
        return b;
    }

    /// <summary>X of a cell's outer side wall: its face away from the x = 0 plane.</summary>
    public static float CellOuterX(Int3 cell) => (cell.X < 0 ? cell.X : cell.X + 1) * Cell;

    /// <summary>The column a door's cells stand in, seen from above: across, their outer side
    /// walls; along, their front and back faces. No cells give the empty column.</summary>
    public static Aabb2 DoorSkinColumns(IEnumerable<Int3> cells)
    {
        var list = cells.ToList();
        if (list.Count == 0) return default;
        return new Aabb2(list.Min(CellOuterX), list.Min(c => c.Z) * Cell, list.Max(CellOuterX), (list.Max(c => c.Z) + 1) * Cell);
    }

    /// <summary>Snap an ship-local point to its containing grid cell.</summary>
    public static Int3 CellAt(Vector3 local) => ShipInterior.CellAt(N(local), Cell);
}
