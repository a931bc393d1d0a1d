namespace Brarato.Core.Display.Textures;

/// <summary>
/// Baked PBR material definitions for photogrammetric texture sets.
/// </summary>
public static class PhotoSets {
    /// <summary>
    /// Asset directory containing <see cref="Colours"/> and <see cref="Normals"/>.
    /// </summary>
    public const string Folder = "textures/photo";

    /// <summary>
    /// Edge length of the packed slot map. The base resolution is 1024×1024 per set; the map carries
    /// box-filtered mipmaps below that so material antialiasing comes from source pixels, not hardware guessing.
    /// </summary>
    public const int MapSize = 1024;

    /// <summary>
    /// Maximum number of sets representable with the material channels currently used by the renderer.
    /// The map and material buffer can grow together without changing the representation.
    /// </summary>
    public const int MaxSets = 24;

    /// <summary>
    /// Source label shared by every entry in All.
    /// </summary>
    const string PolyHaven = "Poly Haven";

    /// <summary>
    /// Resolves a set's row within <see cref="Colours"/> and <see cref="Normals"/>.
    /// </summary>
    public static int SlotOf(string id) {
        // Ids are compared ordinally and case-sensitively. If two entries share an id, the first
        // wins, so the later one never gets a slot.
        for (var index = 0; index < All.Count; index++)
            if (All[index].Id == id)
                return index;
        // Unknown ids throw instead of falling back to a default slot.
        throw new ArgumentException($"No photographed set called {id}.", nameof(id));
    }

    /// <summary>
    /// Whether a photographed set with this id is available.
    /// </summary>
    public static bool Contains(string id) => All.Any(set => set.Id == id);

    /// <summary>
    /// Entry order is the slot order SlotOf returns, so it fixes each set's row in Colours and
    /// Normals. Add new sets at the end, because reordering or removing one shifts every later
    /// slot. The list holds 23 sets, one below MaxSets.
    /// </summary>
    public static IReadOnlyList<PhotoSet> All { get; } = [
        new("grass_ground", PolyHaven, "https://polyhaven.com/a/grass_ground", 2.5f, 0.9f, 0.45f),
        new("forest_leaves_02", PolyHaven, "https://polyhaven.com/a/forest_leaves_02", 3f, 0.85f, 0.35f),
        new("dirt_floor", PolyHaven, "https://polyhaven.com/a/dirt_floor", 2.1f, 0.9f, 0.5f),
        new("forest_ground_05", PolyHaven, "https://polyhaven.com/a/forest_ground_05", 2f, 0.9f, 0.4f),
        new("brown_mud_02", PolyHaven, "https://polyhaven.com/a/brown_mud_02", 1.3f, 0.9f, 0.4f),
        new("mud_cracked_dry_03", PolyHaven, "https://polyhaven.com/a/mud_cracked_dry_03", 1.5f, 0.9f, 0.4f),
        new("sand_01", PolyHaven, "https://polyhaven.com/a/sand_01", 1.5f, 0.9f, 0.4f),
        new("clean_pebbles", PolyHaven, "https://polyhaven.com/a/clean_pebbles", 2f, 0.9f, 0.5f),
        new("snow_02", PolyHaven, "https://polyhaven.com/a/snow_02", 2f, 0.6f, 0.3f),
        new("burned_ground_01", PolyHaven, "https://polyhaven.com/a/burned_ground_01", 1f, 0.9f, 0.4f),
        new("cliff_side", PolyHaven, "https://polyhaven.com/a/cliff_side", 1.8f, 0.85f, 0.3f),
        new("rock_08", PolyHaven, "https://polyhaven.com/a/rock_08", 1.5f, 1f, 0.4f),
        new("dark_rock_02", PolyHaven, "https://polyhaven.com/a/dark_rock_02", 2f, 0.9f, 0.4f),
        new("gray_rocks", PolyHaven, "https://polyhaven.com/a/gray_rocks", 1.8f, 0.9f, 0.4f),
        new("castle_wall_slates", PolyHaven, "https://polyhaven.com/a/castle_wall_slates", 2.5f, 0.9f, 0.4f),
        new("stone_wall", PolyHaven, "https://polyhaven.com/a/stone_wall", 2f, 0.85f, 0.35f),
        new("stone_brick_wall_001", PolyHaven, "https://polyhaven.com/a/stone_brick_wall_001", 2.5f, 0.9f, 0.4f),
        new("medieval_blocks_03", PolyHaven, "https://polyhaven.com/a/medieval_blocks_03", 2f, 0.7f, 0.3f, 0.6f),
        new("roof_tiles_14", PolyHaven, "https://polyhaven.com/a/roof_tiles_14", 1.5f, 0.9f, 0.4f),
        new("bark_willow_02", PolyHaven, "https://polyhaven.com/a/bark_willow_02", 2.2f, 0.9f, 0.35f),
        new("dark_wood", PolyHaven, "https://polyhaven.com/a/dark_wood", 2f, 0.8f, 0.25f),
        new("green_metal_rust", PolyHaven, "https://polyhaven.com/a/green_metal_rust", 1f, 0.8f, 0.3f),
        new("metal_plate_02", PolyHaven, "https://polyhaven.com/a/metal_plate_02", 2f, 0.8f, 0.3f)
    ];
}
