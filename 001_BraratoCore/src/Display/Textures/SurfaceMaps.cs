namespace Brarato.Core.Display.Textures;

/// <summary>
/// Fixed quantities and helpers shared by every surface-normal table.
/// </summary>
public static class SurfaceMaps {
    /// <summary>
    /// Horizontal extent of a unit height-map gradient applied on top of a surface's root
    /// normal.
    /// </summary>
    public const float ReliefMetres = 0.03f;

    public const float CutRelief = 2.2f;

    /// <summary>
    /// Relief contributed by a finite close-range tangent-space normal map.
    /// </summary>
    public const float CloseReliefMetres = 0.004f;

    /// <summary>
    /// Each texel's two-byte tangent-space normal (x and y), packed row-major (<c>y * size + x</c>),
    /// from central differences of a wrapping height map.
    /// </summary>
    public static byte[] Normals(ReadOnlySpan<float> heights, int size, float metresPerTexel,
        float reliefMetres) {
        var normals = new byte[size * size * 2];
        // Central differences span two texels, hence the factor of 2. For example, relief 0.03
        // over 0.01 m texels gives a scale of 1.5.
        var scale = reliefMetres / (2f * metresPerTexel);
        for (var y = 0; y < size; y++) {
            // Adding size before % makes row 0 wrap to size - 1, since C# % would give -1.
            var north = ((y - 1 + size) % size) * size;
            var south = ((y + 1) % size) * size;
            for (var x = 0; x < size; x++) {
                var west = (x - 1 + size) % size;
                var east = (x + 1) % size;
                var dx = (heights[y * size + east] - heights[y * size + west]) * scale;
                var dy = (heights[north + x] - heights[south + x]) * scale;
                // The normal is (-dx, -dy, 1) normalised. Its z is always positive, so only x and
                // y are stored, and z can be rebuilt as sqrt(1 - x² - y²).
                var length = MathF.Sqrt(dx * dx + dy * dy + 1f);
                var texel = (y * size + x) * 2;
                normals[texel] = Encode(-dx / length);
                normals[texel + 1] = Encode(-dy / length);
            }
        }

        return normals;
    }

    /// <summary>
    /// Maps -1..1 onto 0..255, and the clamp absorbs overshoot. Zero encodes as 128 because
    /// MathF.Round rounds 127.5 to even, and 128 decodes to about 0.004.
    /// </summary>
    public static byte Encode(float value) =>
        (byte)Math.Clamp(MathF.Round(127.5f + value * 127.5f), 0, 255);

    public static float Decode(byte value) => value / 127.5f - 1f;

    /// <summary>
    /// Appends a box-filtered mip chain below the base level, down to 1×1.
    /// </summary>
    public static byte[] WithMipmaps(byte[] level, int size, int channels) {
        // Sums the bytes of every level, and side/2 floors. For example, 4×4 with 2 channels is 32
        // + 8 + 2 = 42 bytes.
        var total = 0;
        for (var side = size; side >= 1; side /= 2)
            total += side * side * channels;
        var all = new byte[total];
        level.AsSpan(0, size * size * channels).CopyTo(all);

        var from = 0;
        for (var side = size; side > 1; side /= 2) {
            var target = from + side * side * channels;
            var half = side / 2;
            for (var y = 0; y < half; y++)
            for (var x = 0; x < half; x++)
            for (var channel = 0; channel < channels; channel++) {
                int Source(int dx, int dy) =>
                    all[from + ((y * 2 + dy) * side + x * 2 + dx) * channels + channel];

                // Adding 2 rounds the average to nearest: 1, 2, 2, 2 gives 2, where plain division
                // gives 1.
                all[target + (y * half + x) * channels + channel] = (byte)((
                    Source(0, 0) + Source(1, 0) + Source(0, 1) + Source(1, 1) + 2) / 4);
            }

            // Each level is averaged from the one just written, not from the base.
            from = target;
        }

        return all;
    }

    /// <summary>
    /// Matches the length WithMipmaps allocates. For example, 1024 with 2 channels gives 1,398,101
    /// × 2 = 2,796,202 bytes.
    /// </summary>
    public static int MipmappedLength(int size, int channels) =>
        WithMipmapsLength(size) * channels;

    static int WithMipmapsLength(int size) {
        var total = 0;
        for (var side = size; side >= 1; side /= 2)
            total += side * side;
        return total;
    }
}
