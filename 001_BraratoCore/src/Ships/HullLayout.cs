using System.Text.Json.Serialization;

namespace Brarato.Core.Ships;

/// <summary>
/// A single window override for one side (<see cref="Face"/>) of a cell, switched by <see cref="On"/>.
/// </summary>
public readonly record struct WindowOverride(int X, int Y, int Z, Direction Face, bool On)
{
    /// <summary>
    /// Derived from X/Y/Z, so it is left out of JSON to avoid storing the coordinates twice.
    /// </summary>
    [JsonIgnore] public Int3 Cell => new(X, Y, Z);
}

/// <summary>
/// A prop placed in a cell (an engineering console in the engine room, a galley table, bunks, storage crates...).
/// <see cref="Ox"/>/<see cref="Oz"/> are a horizontal offset from the cell centre in metres so a prop can sit
/// against a wall; <see cref="Yaw"/> turns it (degrees, 0–359).
/// </summary>
public readonly record struct RoomProp(string Id, int X, int Y, int Z, float Ox, float Oz, short Yaw = 0)
{
    /// <summary>Omitted from serialised data when zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public short Yaw { get; init; } = Yaw;

    /// <summary>
    /// Computed from X/Y/Z and not serialised.
    /// </summary>
    [JsonIgnore] public Int3 Cell => new(X, Y, Z);

    /// <summary>World position at the prop's cell centre, with the horizontal offset applied on top.</summary>
    public (float x, float y, float z) Position(float cell = 2.5f) => ((X + 0.5f) * cell + Ox, Y * cell, (Z + 0.5f) * cell + Oz);

    /// <summary>Build a prop at a world position, snapping it to the cell grid and storing the remainder as a 2-dp offset.</summary>
    public static RoomProp At(string id, int deckY, float x, float z, int yaw, float cell = 2.5f)
    {
        // Floor instead of an int cast, so negative positions land in the cell below: x = -0.1
        // with cell 2.5 gives cx = -1, not 0.
        int cx = (int)MathF.Floor(x / cell), cz = (int)MathF.Floor(z / cell);
        // Offset from the cell centre, rounded to 0.01 m: x = 6.3 gives cx = 2, centre 6.25, ox =
        // 0.05.
        float ox = MathF.Round((x - (cx + 0.5f) * cell) * 100f) / 100f, oz = MathF.Round((z - (cz + 0.5f) * cell) * 100f) / 100f;
        // C# % keeps the dividend's sign, so 360 is added before the second modulo: -90 becomes
        // 270 and 450 becomes 90.
        return new RoomProp(id, cx, deckY, cz, ox, oz, (short)(((yaw % 360) + 360) % 360));
    }
}

/// <summary>A point downlight declaration — <see cref="Brightness"/> just scales its <see cref="Energy"/>.</summary>
public readonly record struct RoomLightSpec(int X, int Y, int Z, string Color, RoomBrightness Brightness = RoomBrightness.Normal)
{
    /// <summary>Omitted from serialised data when it is the default value.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public RoomBrightness Brightness { get; init; } = Brightness;

    /// <summary>
    /// Derived from X/Y/Z and kept out of JSON, as with Energy below.
    /// </summary>
    [JsonIgnore] public Int3 Cell => new(X, Y, Z);

    /// <summary>The brightness scalar for this light.</summary>
    [JsonIgnore] public float Energy => Brightness switch
    {
        RoomBrightness.Dim => 0.55f,
        RoomBrightness.Bright => 1.4f,
        _ => 1f,
    };
}
