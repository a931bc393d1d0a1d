using System;
using Godot;

namespace Brarato.Client;

public static partial class Surfaces
{
    /// Walnut raised or sunk by a bevel profile: lit toward the bevel colour where
    /// the profile stands above 1, darkened where it falls below.
    internal static Color Bevel(int along, int across, int depth)
    {
        // Indexed by depth - 3, so depth must lie in 3..10; entries above 1 lighten the walnut and
        // entries below darken it.
        float[] profile = { 0.6f, 0.95f, 1.25f, 1.32f, 1.24f, 1.1f, 0.95f, 0.7f };

        // Rows are spread three apart from row 17, so across 0 reads row 17 and across 1 reads row
        // 20.
        var walnut = WalnutAt(along, across * 3 + 17);
        float height = profile[depth - 3];

        // At the peak of 1.32 the walnut moves 0.448 toward LitWalnut; at the low of 0.6 it
        // darkens by 0.36.
        return height >= 1 ? walnut.Lerp(LitWalnut, (height - 1) * 1.4f) : walnut.Darkened((1 - height) * 0.9f);
    }

    /// A grid whose corners are shared with its neighbours, because the field is wrapped.
    private sealed class Field
    {
        public Field(int width, int height, int cellsX, int cellsY, uint salt, int octaves = 1)
        {
            _width = width; _height = height;
            _values = new float[width * height];

            float weight = 1, total = 0;

            /// An octave below the base has twice the cells and half the weight,
            /// so the result keeps an expected value of 0.5 at every scale.
            for (int octave = 0; octave < octaves; octave++)
            {
                int cx = cellsX << octave, cy = cellsY << octave;
                var lattice = new float[cx * cy];

                for (int j = 0; j < cy; j++)
                    for (int i = 0; i < cx; i++)
                        lattice[j * cx + i] = Hash(i, j, (uint)(salt + octave));

                for (int y = 0; y < height; y++)
                {
                    float scaledY = (float)(y * cy) / height;
                    int oj = (int)scaledY; float my = Fade(scaledY - oj);
                    // Wrapping the next row back to the first lets the last cell blend into row 0,
                    // so the field tiles without a seam.
                    int r0 = Wrap(oj, cy) * cx, r1 = Wrap(oj + 1, cy) * cx;

                    for (int x = 0; x < width; x++)
                    {
                        float scaledX = (float)(x * cx) / width;
                        int oi = (int)scaledX; float mx = Fade(scaledX - oi);

                        // Columns wrap the same way as the rows above.
                        int c0 = Wrap(oi, cx), c1 = Wrap(oi + 1, cx);

                        float top = lattice[r0 + c0] + (lattice[r0 + c1] - lattice[r0 + c0]) * mx;
                        float bottom = lattice[r1 + c0] + (lattice[r1 + c1] - lattice[r1 + c0]) * mx;

                        _values[y * width + x] += (top + (bottom - top) * my) * weight;
                    }
                }

                total += weight;
                weight /= 2;
            }

            // Dividing by the summed weights keeps values in [0, 1]; two octaves sum to 1.5.
            for (int k = 0; k < _values.Length; k++) _values[k] /= total;
        }

        /// Wrapped in both axes, so the texture repeats.
        public float this[int x, int y] => _values[Wrap(y, _height) * _width + Wrap(x, _width)];

        /// <summary>
        /// Smoothstep: slope zero at 0 and 1, so cell borders show no crease.
        /// </summary>
        static float Fade(float t) => t * t * (3 - 2 * t);

        readonly float[] _values;
        readonly int _width, _height;
    }

    /// Cellular noise: for each texel, the distance to the nearest and to the
    /// second-nearest point among its own cell and the eight around it, wrapped.
    /// The nearest is a dent's heart; the gap between the two is 0 on a seam.
    private sealed class Cells
    {
        public Cells(int width, int height, int cells, uint salt)
        {
            _width = width; _height = height;
            _near = new float[width * height];
            _edge = new float[width * height];

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Maps each pixel's centre into cell units.
                    float cellX = (x + 0.5f) * cells / width, cellY = (y + 0.5f) * cells / height;
                    int column = (int)cellX, row = (int)cellY;

                    float near = float.MaxValue, far = float.MaxValue;

                    for (int j = -1; j <= 1; j++)
                        for (int i = -1; i <= 1; i++)
                        {
                            // Only the hash index wraps. The point keeps its unwrapped cell
                            // position, so distances stay continuous across the texture's seam.
                            int hx = Wrap(column + i, cells), hy = Wrap(row + j, cells);

                            float px = column + i + Hash(hx, hy, salt);           //each point's own place in its cell
                            float py = row + j + Hash(hx, hy, salt + 1);

                            float distance = MathF.Sqrt((px - cellX) * (px - cellX) + (py - cellY) * (py - cellY));

                            // Keeps the two smallest distances seen across the nine cells.
                            if (distance < near) { far = near; near = distance; }
                            else if (distance < far) far = distance;
                        }

                    // Both values are clamped to 1, so far-off points cannot exceed the unit
                    // range.
                    _near[y * width + x] = Math.Min(near, 1);
                    _edge[y * width + x] = Math.Min(far - near, 1);
                }
        }

        public float Near(int x, int y) => _near[Wrap(y, _height) * _width + Wrap(x, _width)];

        public float Edge(int x, int y) => _edge[Wrap(y, _height) * _width + Wrap(x, _width)];

        readonly float[] _near, _edge;
        readonly int _width, _height;
    }
}
