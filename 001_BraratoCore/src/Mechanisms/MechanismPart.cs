using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>One powered linkage in the world: the block it occupies, what it is, and its own state.</summary>
/// <remarks>
///     Everything here is in SI units.
/// </remarks>
public sealed class MechanismPart
{
    public MechanismPart(BlockPos position, PartKind kind, string item, int axis, string owner)
    {
        Position = position;
        Kind = kind;
        Item = item;
        Axis = axis;
        Owner = owner;
    }

    /// <summary>
    /// Blocks are 0.5 m, so CentreM for a part at (2, 0, -1) is (1.25, 0.25, -0.25).
    /// </summary>
    public BlockPos Position { get; }
    public PartKind Kind { get; }

    /// <summary>The catalogue item the part is built from.</summary>
    public string Item { get; }

    /// <summary>The axis of the part's spindle: 0 is X, 1 is Y, 2 is Z.</summary>
    public int Axis { get; }

    /// <summary>The body the part is attached to.</summary>
    public string Owner { get; }

    /// <summary>The wheel's radius.</summary>
    public double RadiusM { get; set; }

    /// <summary>The width the part turns over along its spindle.</summary>
    public double WidthM { get; set; }

    /// <summary>What the part weighs.</summary>
    public double MassKg { get; set; }

    /// <summary>The force the part's bearing holds its spindle against.</summary>
    public double BearsN { get; set; }

    /// <summary>Whether the part turns greased.</summary>
    public bool Greased { get; set; }

    /// <summary>Whether the parts a spindle rides are engaged with it.</summary>
    public bool Engaged { get; set; }

    /// <summary>Whether the part's spindle is raised.</summary>
    public bool Raised { get; set; }

    /// <summary>Which way a spindle deflects against a brake's detent: +1, -1, or 0 free.</summary>
    public int PawlSense { get; set; }

    /// <summary>The pull cord the part carries.</summary>
    public PullCord Cord { get; set; }

    /// <summary>Who last turned the part, if anyone.</summary>
    public string? TurnedBy { get; set; }

    /// <summary>How long the last turning lasted.</summary>
    public double TurnSeconds { get; set; }

    /// <summary>A water wheel's paddle length; zero on every dry wheel.</summary>
    public double PaddleM { get; set; }

    /// <summary>How deep a water wheel's paddles sit under the water.</summary>
    public double DipM { get; set; }

    /// <summary>How swift the flow the part last stood in was.</summary>
    public double FlowMps { get; set; }

    /// <summary>How swift the water the part last stood in was.</summary>
    public double WaterMps { get; set; }

    /// <summary>The part's spin.</summary>
    public double Spin { get; set; }

    /// <summary>The whole mass: the part and what it holds.</summary>
    public double TotalKg => MassKg + Contents.TotalKg;

    /// <summary>The centre of the part's block, in metres.</summary>
    public (double X, double Y, double Z) CentreM => ((Position.X + 0.5) * 0.5,
        (Position.Y + 0.5) * 0.5, (Position.Z + 0.5) * 0.5);

    /// <summary>What the part holds.</summary>
    public Inventory Contents { get; } = new();

    /// <summary>How wide the part's gate is open.</summary>
    public int Gate { get; set; } = 4;

    /// <summary>The copy of the part at another block.</summary>
    public MechanismPart At(BlockPos position) => At(position, 0);

    /// <summary>The copy of the part at another block, turned by <paramref name="quarterTurns" /> quarter turns.</summary>
    /// <remarks>
    ///     The turn is about the vertical: the spindle's axis, spin, and pawl sense follow <see cref="Turned" />.
    ///     Who turned the part and for how long are not carried over.
    /// </remarks>
    public MechanismPart At(BlockPos position, int quarterTurns)
    {
        (int axis, int sign) = Turned(Axis, quarterTurns);
        // The copy takes every setting except TurnedBy and TurnSeconds, which stay unset. Spin and
        // pawl sense take the turn's sign.
        var moved = new MechanismPart(position, Kind, Item, axis, Owner)
        {
            RadiusM = RadiusM,
            WidthM = WidthM,
            MassKg = MassKg,
            BearsN = BearsN,
            Greased = Greased,
            Engaged = Engaged,
            Raised = Raised,
            PawlSense = PawlSense * sign,
            Cord = Cord,
            Gate = Gate,
            PaddleM = PaddleM,
            DipM = DipM,
            FlowMps = FlowMps,
            WaterMps = WaterMps,
            Spin = Spin * sign,
        };
        // The copy owns a separate Inventory, filled with these entries.
        moved.Contents.Replace(Contents.Entries);
        return moved;
    }

    /// <summary>
    ///     Where a spindle along <paramref name="axis" /> lies after a horizontal turn, with the sign its spin
    ///     and pawl sense take.
    /// </summary>
    public static (int Axis, int Sign) Turned(int axis, int quarterTurns)
    {
        // Turns are brought into 0..3 whatever their sign: -1 becomes 3 and 5 becomes 1.
        int turns = ((quarterTurns % 4) + 4) % 4;
        // A vertical spindle, or any axis other than 0 and 2, is unchanged by a horizontal turn.
        // So is every spindle after a whole number of full turns.
        if (axis is not (0 or 2) || turns == 0) return (axis, 1);
        // Odd turns swap X and Z, and a half turn keeps the axis but reverses the sign. For
        // example, axis 0 turned -1 is three turns, giving axis 2 with sign +1.
        return turns switch
        {
            1 => axis == 0 ? (2, -1) : (0, 1),
            2 => (axis, -1),
            _ => axis == 0 ? (2, 1) : (0, -1),
        };
    }
}
