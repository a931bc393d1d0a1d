using System.Text.Json.Nodes;

namespace Brarato.Core.Ships;

/// <summary>
/// Keeping hand-edited joins and face overrides valid across rearrangement.
/// Cells moved or removed, a face that no longer lies between two walkable rooms, or a
/// <see cref="FaceOverride"/> aimed where no door may go would otherwise survive as dead entries.
/// </summary>
public static class FaceEdits
{
    /// <summary>
    /// Problem returns this for floors and ceilings, faces inside one module, empty neighbours and
    /// rooms that are not walkable.
    /// </summary>
    public const string NotBetweenRooms = "not between two walkable rooms";

    public const string NoDoorSlot = "no door slot";

    /// <summary>
    /// Why a join or override could not apply where it pointed, or null when it could.
    /// Slots are what the grid resolved them to; a and b face each other across the seam.
    /// </summary>
    /// <summary>The same check for a set mode, filling a and b through ref.</summary>
    public static string Problem(ShipGrid grid, Int3 cell, Direction d, FaceMode mode, ref PlacedModuleInfo? a, ref PlacedModuleInfo? b) =>
        Problem(grid, cell, d, (FaceMode?)mode, out a, out b);

    public static string Problem(ShipGrid grid, Int3 cell, Direction d, FaceMode? mode, out PlacedModuleInfo? a, out PlacedModuleInfo? b)
    {
        a = grid.TryGetSlotAt(cell, out int sa) ? grid.Modules[sa] : null;
        b = grid.TryGetSlotAt(cell + d.ToInt3(), out int sb) ? grid.Modules[sb] : null;

        // Vertical faces never count, and a and b sharing a slot means the face lies inside a
        // single module.
        if (d is Direction.PosY or Direction.NegY || a is null || b is null || a.Slot == b.Slot || !a.InteriorWalkable || !b.InteriorWalkable)
            return NotBetweenRooms;

        // Only Door mode needs a passage slot; any other mode passes once both rooms are walkable.
        if (mode == FaceMode.Door && !ShipGrid.PassageAllowed(a, cell, b, d))
            return NoDoorSlot;

        return null;
    }

    /// <summary>The name a face has been stored under: seam edits normalise onto one room's record.</summary>
    public static (Int3 Cell, Direction Face) Key(Int3 cell, Direction d) =>
        d is Direction.NegX or Direction.NegY or Direction.NegZ ? (cell + d.ToInt3(), d.Opposite()) : (cell, d);

    /// <summary>
    /// Drops joins and overrides that no longer apply where they were recorded, and duplicates
    /// of the same face. Returns how many were removed.
    /// </summary>
    public static int Prune(Blueprint bp, ModuleCatalog catalog)
    {
        if (bp.Joins.Count == 0 && bp.FaceOverrides.Count == 0) return 0;

        var grid = new ShipGrid(bp.Modules, catalog, null, null);
        int kept = 0;

        var joins = new List<RoomJoin>();
        var seenJoins = new HashSet<(Int3 Cell, Direction Face)>();
        // Walking backwards keeps the last of several records for one face, and Reverse then
        // restores the read order.
        for (int i = bp.Joins.Count - 1; i >= 0; i--)
        {
            RoomJoin j = bp.Joins[i];
            // Joins are checked as Open faces, so they need two walkable rooms but no door slot.
            // Key makes (3,0,5) NegX and (2,0,5) PosX the same face.
            if (Problem(grid, j.Cell, j.Face, FaceMode.Open, out _, out _) is not null || !seenJoins.Add(Key(j.Cell, j.Face))) { kept++; continue; }
            joins.Add(j);
        }
        joins.Reverse();

        var overrides = new List<FaceOverride>();
        var seenOverrides = new HashSet<(Int3 Cell, Direction Face)>();
        for (int i = bp.FaceOverrides.Count - 1; i >= 0; i--)
        {
            FaceOverride ov = bp.FaceOverrides[i];
            var key = Key(ov.Cell, ov.Face);
            // An override on a face that a surviving join already holds is dropped, so the join
            // wins.
            if (Problem(grid, ov.Cell, ov.Face, ov.Mode, out _, out _) is not null || joins.Exists(j => Key(j.Cell, j.Face) == key) || !seenOverrides.Add(key)) { kept++; continue; }
            overrides.Add(ov);
        }
        overrides.Reverse();

        // The lists are only replaced when something was removed.
        if (kept > 0) { bp.Joins = joins; bp.FaceOverrides = overrides; }
        return kept;
    }

    /// <summary>
    /// Carries joins and face overrides across a rearrangement by the modules on each side of
    /// the seam. A record whose modules stayed put keeps its key; one whose modules moved follows
    /// the cells it was recorded between, read index by index; one whose modules are gone or no
    /// longer meet side by side is dropped. Returns how many records were moved or dropped; only
    /// then are the lists written back, in the order they were read.
    /// </summary>
    public static int Follow(ShipGrid before, Blueprint after, ModuleCatalog catalog)
    {
        if (after.Joins.Count == 0 && after.FaceOverrides.Count == 0) return 0;

        // When slots repeat, the first module with that slot is used.
        var now = after.Modules.GroupBy(m => m.Slot).ToDictionary(g => g.Key, g => g.First());
        var resolved = new Dictionary<int, PlacedModuleInfo?>();
        PlacedModuleInfo? Resolve(int slot)
        {
            if (resolved.TryGetValue(slot, out PlacedModuleInfo? found)) return found;
            // An unknown id or a rotation outside 0 to 23 counts as a removed module. The null
            // result is cached too.
            return resolved[slot] = now.TryGetValue(slot, out PlacedModule? m) && GridRotation.IsValid(m.Rotation) && catalog.TryGet(m.ModuleId, out ModuleDefinition? def)
                ? ShipGrid.Resolve(m, def) : null;
        }

        // Where a key's two modules now put it, or null when either module is gone.
        (Int3 Cell, Direction Face)? Rot((Int3 Cell, Direction Face) key)
        {
            // A key that was not a seam between two different modules passes through unchanged.
            if (!before.TryGetSlotAt(key.Cell, out int sa) || !before.TryGetSlotAt(key.Cell + key.Face.ToInt3(), out int sb) || sa == sb)
                return (key.Cell, key.Face);
            PlacedModuleInfo pa = before.Modules[sa], pb = before.Modules[sb], a = pa, b = pb;
            PlacedModuleInfo? A = Resolve(sa), B = Resolve(sb);
            // A slot that now holds a different definition counts as removed.
            if (A is null || B is null || A.Definition.Id != a.Definition.Id || B.Definition.Id != b.Definition.Id)
                return null;
            if (A.Placed.Position == a.Placed.Position && A.Placed.Rotation == a.Placed.Rotation
                && B.Placed.Position == b.Placed.Position && B.Placed.Rotation == b.Placed.Rotation)
                return (key.Cell, key.Face);
            // This relies on Cells listing a definition's cells in the same order for every
            // placement.
            int i = a.Cells.ToList().IndexOf(key.Cell);
            int j = b.Cells.ToList().IndexOf(key.Cell + key.Face.ToInt3());
            if (i < 0 || j < 0 || i >= A.Cells.Count || j >= B.Cells.Count) return null;
            // The new face is the horizontal step from the one cell's new place to the other's.
            Int3 ca = A.Cells[i], cb = B.Cells[j], n = cb - ca;
            // Cells that now meet vertically or no longer touch cause the record to be dropped.
            foreach (Direction d in Directions.All)
                if (d is not (Direction.PosY or Direction.NegY) && d.ToInt3() == n) return (ca, d);
            return null;
        }

        int kept = 0;
        var joins = new List<RoomJoin>();
        foreach (RoomJoin j in after.Joins)
        {
            (Int3 Cell, Direction Face)? moved = Rot((j.Cell, j.Face));
            if (moved is null) { kept++; continue; }
            // A moved record counts toward the returned total, just as a dropped one does.
            if (moved.Value.Cell != j.Cell || moved.Value.Face != j.Face) kept++;
            joins.Add(new RoomJoin(moved.Value.Cell, moved.Value.Face));
        }
        var overrides = new List<FaceOverride>();
        foreach (FaceOverride o in after.FaceOverrides)
        {
            (Int3 Cell, Direction Face)? moved = Rot((o.Cell, o.Face));
            if (moved is null) { kept++; continue; }
            if (moved.Value.Cell != o.Cell || moved.Value.Face != o.Face) kept++;
            overrides.Add(new FaceOverride(moved.Value.Cell, moved.Value.Face, o.Mode));
        }
        if (kept > 0) { after.Joins = joins; after.FaceOverrides = overrides; }
        return kept;
    }
}
