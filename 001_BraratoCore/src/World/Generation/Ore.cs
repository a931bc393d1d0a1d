namespace Brarato.Core.World.Generation;

/// <summary>
/// One ore deposit scattered through the rock.
/// </summary>
public sealed record Deposit(
    DepositKind Kind, DepositStyle Style, ulong Id,
    double X, double Y, double Z,
    (double X, double Y, double Z) U,
    (double X, double Y, double Z) V,
    (double X, double Y, double Z) N,
    double A, double B, double T,
    int Blocks, float Grade, int Halo,
    double[] FaultAt, double[] FaultShift, double[] Shoots, double ShootPlunge,
    (int X, int Y, int Z) Min, (int X, int Y, int Z) Max,   // overall occupied inclusive bounds
    bool Shallow = false)
{
    /// <summary>
    /// It is outside the positional constructor, so it stays false unless an initializer sets it,
    /// yet it still counts in record equality.
    /// </summary>
    public bool Branch { get; init; }

    /// <summary>True if block (x, y, z) lies within the inclusive bounds <see cref="Min"/>..<see cref="Max"/>.</summary>
    public bool Reaches(int x, int y, int z)
        => x >= Min.X && x <= Max.X && y >= Min.Y && y <= Max.Y && z >= Min.Z && z <= Max.Z;
}

/// <summary>
/// One gas pocket: a ball of gas in the rock.
/// </summary>
/// <param name="X">Pocket centre.</param>
/// <param name="Y">Pocket centre.</param>
/// <param name="Z">Pocket centre.</param>
/// <param name="Radius">Ball radius.</param>
public sealed record GasPocket(ulong Id, GasKind Kind, double X, double Y, double Z, double Radius)
{
    /// <summary>
    /// True if block (x, y, z)'s own centre lies within <see cref="Radius"/> of this pocket's own
    /// centre.
    /// </summary>
    public bool Holds(int x, int y, int z)
    {
        // A block spans x to x+1, so its centre is x+0.5; block 3 against a pocket centred at 3.0
        // gives dx = 0.5.
        double dx = x + 0.5 - X, dy = y + 0.5 - Y, dz = z + 0.5 - Z;
        // Comparing squared distances avoids a square root, and a centre exactly Radius away still
        // counts as held.
        return dx * dx + dy * dy + dz * dz <= Radius * Radius;
    }
}
