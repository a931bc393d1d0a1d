namespace Brarato.Core.Ships;

/// <summary>A tangible object an interior designer can place — furniture, cargo, storage, gear.
/// Dimensions are in metres: W across the ship's x axis, D along z, H up; <see cref="Elev"/> is a wall
/// item's height of its centre off the floor.</summary>
/// <param name="Mount">Whether it rests on the deck or hangs on a wall.</param>
/// <param name="Blocking">Contributes to the designer's obstacle grid; rugs, screens and lamps don't.</param>
/// <param name="WallBacked">May share a cell with a wall (a locker against the bulkhead, a screen on it).</param>
public sealed record PropDef(string Id, string Name, string Category, float W, float D, float H, PropMount Mount = PropMount.Floor,
    bool Blocking = true, bool WallBacked = false, float Elev = 0f);

public static class PropCatalog
{
    /// <summary>
    /// Static initializers run in textual order, so this list must stay above ById or ById would be
    /// built from a null list. Ids must be unique.
    /// </summary>
    public static readonly IReadOnlyList<PropDef> All =
    [
        new PropDef("crate", "Crate", "Cargo", 0.7f, 0.7f, 0.62f),
        new PropDef("crate_stack", "Crate stack", "Cargo", 0.8f, 0.8f, 1.3f),
        new PropDef("canister_rack", "Canister rack", "Cargo", 1.0f, 0.5f, 1.05f, WallBacked: true),
        new PropDef("locker", "Locker", "Storage", 0.62f, 0.5f, 2.0f, WallBacked: true),
        new PropDef("shelf", "Shelving", "Storage", 1.2f, 0.45f, 1.9f, WallBacked: true),
        new PropDef("console", "Console", "Tech", 1.0f, 0.62f, 1.15f, WallBacked: true),
        new PropDef("table", "Table", "Living", 1.3f, 0.8f, 0.76f),
        new PropDef("chair", "Chair", "Living", 0.55f, 0.55f, 0.95f),
        new PropDef("bench", "Bench", "Living", 1.4f, 0.5f, 0.5f, WallBacked: true),
        new PropDef("bunk", "Bunk", "Living", 2.0f, 0.95f, 1.8f, WallBacked: true),
        new PropDef("plant", "Planter", "Decor", 0.55f, 0.55f, 1.25f),
        new PropDef("floor_lamp", "Floor lamp", "Decor", 0.36f, 0.36f, 1.6f),
        new PropDef("rug", "Deck mat", "Decor", 1.8f, 1.1f, 0.02f, Blocking: false),
        new PropDef("screen", "Wall screen", "Wall", 1.3f, 0.07f, 0.74f, PropMount.Wall, Blocking: false, WallBacked: true, Elev: 1.08f),
        new PropDef("wall_lamp", "Wall lamp", "Wall", 0.55f, 0.14f, 0.16f, PropMount.Wall, Blocking: false, WallBacked: true, Elev: 1.62f),
        new PropDef("wall_cabinet", "Wall cabinet", "Wall", 1.0f, 0.34f, 0.52f, PropMount.Wall, Blocking: false, WallBacked: true, Elev: 1.30f),
    ];

    /// <summary>
    /// ToDictionary throws on a duplicate Id, so a repeated entry fails the type initializer on
    /// first use of PropCatalog. Ordinal matching is case-sensitive: "Crate" does not find "crate".
    /// </summary>
    private static readonly Dictionary<string, PropDef> ById = All.ToDictionary(p => p.Id, StringComparer.Ordinal);

    /// <summary>
    /// On a miss this returns false and def is null despite its non-nullable type. A null id
    /// throws.
    /// </summary>
    public static bool TryGet(string id, out PropDef def) => ById.TryGetValue(id, out def!);
}
