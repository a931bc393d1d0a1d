/*
 * Holds one circuit block: its position, kind, axis and material, the lever and charge state the
 * solver reads, and the volts, amps, brightness and relay state it writes back. TerminalFacing
 * maps each of the six faces to a terminal index.
 */
using Brarato.Core.World;

namespace Brarato.Core.Circuits;

public sealed class Fixture
{
    public Fixture(Brarato.Core.World.BlockPos position, FixtureKind kind, string item, string? material, int axis)
    {
        Position = position;
        Kind = kind;
        Item = item;
        Material = material;
        Axis = axis;
    }

    public BlockPos Position { get; }

    public FixtureKind Kind { get; }

    public string Item { get; }

    public string? Material { get; }

    public int Axis { get; }

    public bool On { get; set; }

    public double ChargeWh { get; set; }

    public bool Closed { get; set; }

    public double Volts { get; set; }

    public double Amps { get; set; }

    public double Brightness { get; set; }

    /// <summary>
    /// Direction / 2 gives the axis (0 x, 1 y, 2 z), and odd indices are the positive face.
    /// </summary>
    public static readonly (int DX, int DY, int DZ)[] Directions =
    {
        (-1, 0, 0), (1, 0, 0), (0, -1, 0), (0, 1, 0), (0, 0, -1), (0, 0, 1),
    };

    /// <summary>
    /// Returns -1 for a face with no terminal. A wire has terminal 0 on every face. Other kinds
    /// have 0 on the negative and 1 on the positive face of Axis, and a relay adds coil terminals 2
    /// and 3 on CoilAxis; for example, Axis 0 puts the coil on the z faces.
    /// </summary>
    public int TerminalFacing(int direction)
    {
        if (!IsElectrical) return -1;
        if (Kind == FixtureKind.Wire) return 0;
        int axis = direction / 2;
        bool positive = direction % 2 == 1;
        if (axis == Axis) return positive ? 1 : 0;
        if (Kind == FixtureKind.Relay && axis == CoilAxis(Axis))
            return positive ? 3 : 2;
        return -1;
    }

    public bool IsElectrical => Kind != FixtureKind.Torch;

    public static int CoilAxis(int axis) => axis == 0 ? 2 : 0;

    /// <summary>
    /// Flipping the low bit swaps the two faces of one axis, for example 2 and 3.
    /// </summary>
    public static int Opposite(int direction) => direction ^ 1;
}
