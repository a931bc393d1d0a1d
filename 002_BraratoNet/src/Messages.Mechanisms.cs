using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// Lays a drive belt. The client names the Item to use and the wheels to loop, first to last.
/// Wheels is 2 to 256.
/// </summary>
public sealed record LayBeltMessage(string Item, IReadOnlyList<BlockPos> Wheels, bool Back)
{
    public void Write(NetDataWriter w)
    {
        // Read starts after this type byte, so whoever dispatches must consume it first.
        w.Put((byte)NetMessageType.LayBelt);
        w.Put(Item);
        w.Put(Back);
        // The count is capped at Read's upper bound of 256, and the wheels past it are dropped.
        w.Put((ushort)Math.Min(Wheels.Count, 256));
        foreach (BlockPos b in Wheels.Take(256))
            w.PutBlockPos(b);
    }

    public static LayBeltMessage Read(NetDataReader r)
    {
        string item = r.GetString();
        bool back = r.GetBool();
        ushort n = r.GetUShort();
        // The count is checked before the list is sized and filled.
        if (n is < 2 or > 256)
            throw new InvalidDataException("A belt is laid round 2 to 256 wheels.");
        List<BlockPos> wheels = new(n);
        for (int i = 0; i < n; i++)
            wheels.Add(r.GetBlockPos());
        return new LayBeltMessage(item, wheels, back);
    }
}

/// <summary>
/// One mechanism part. Position names the block. RadiusCm and WidthCm are in centimetres;
/// TurnedBy is blank for none; ContentsItem and ContentsKg are the heaviest thing held and the
/// total weight. Spin, DipCm and WaterMps are only carried for a sheave or a water wheel.
/// </summary>
public readonly record struct MechanismPartMessage(
    BlockPos Position, PartKind Kind, string Item, byte Axis,
    float RadiusCm, float WidthCm, bool Greased, string TurnedBy,
    string ContentsItem, float ContentsKg, byte Gate = 4,
    float Spin = 0f, float DipCm = 0f, float WaterMps = 0f,
    bool Engaged = false, bool Raised = false,
    PullCord Cord = null, int PawlSense = 0)
{
    private const byte EngagedFlag = 1, RaisedFlag = 2, CordFlag = 4;
    /// <summary>Largest spin carried, either way.</summary>
    public const float MaxSpin = 100f;
    /// <summary>Deepest dip carried, in centimetres: two metres.</summary>
    public const float MaxDipCm = 200f;
    /// <summary>Fastest flow carried, in metres a second.</summary>
    public const float MaxWaterMps = 10f;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)NetMessageType.Mechanism);
        WriteFields(w);
    }

    /// <summary>
    /// This writes the fields without the type byte, in exactly the order Read takes them.
    /// </summary>
    internal void WriteFields(NetDataWriter w)
    {
        w.PutBlockPos(Position);
        w.Put((byte)Kind);
        w.Put(Item);
        w.Put(Axis);
        w.Put(RadiusCm);
        w.Put(WidthCm);
        w.Put(Greased);
        w.Put(TurnedBy);
        w.Put(ContentsItem);
        w.Put(ContentsKg);
        w.Put(Gate);
        w.Put(Spin);
        w.Put(DipCm);
        w.Put(WaterMps);
        // Read rejects any bit beyond these three flags.
        w.Put((byte)((Engaged ? EngagedFlag : 0) | (Raised ? RaisedFlag : 0) | (Cord is null ? 0 : CordFlag)));
        // The clamp keeps the value within the -1..1 that Read accepts.
        w.Put((sbyte)Math.Clamp(PawlSense, -1, 1));
        if (Cord is PullCord cord)
        {
            w.PutBlockPos(cord.Over);
            w.Put((sbyte)cord.WayX);
            w.Put((sbyte)cord.WayZ);
            // The count is clamped to fit a byte, so 300 lengths go out as 255.
            w.Put((byte)Math.Clamp(cord.Lengths, 0, 255));
            w.Put((float)cord.DropM);
        }
    }

    public static MechanismPartMessage Read(NetDataReader r)
    {
        BlockPos position = r.GetBlockPos();
        PartKind kind = (PartKind)r.GetByte();
        string item = r.GetString();
        byte axis = r.GetByte();
        float radius = r.GetFloat();
        float width = r.GetFloat();
        bool greased = r.GetBool();
        string operatedBy = r.GetString();
        string contentsItem = r.GetString();
        float contentsKg = r.GetFloat();
        byte gate = r.GetByte();
        float spin = r.GetFloat();
        float dip = r.GetFloat();
        float water = r.GetFloat();
        byte flags = r.GetByte();
        int pawlSense = r.GetSByte();
        PullCord cord = null;
        // Cord fields are present only when CordFlag is set, mirroring WriteFields, so the two
        // must change together.
        if ((flags & CordFlag) != 0)
        {
            BlockPos over = r.GetBlockPos();
            sbyte wayX = r.GetSByte();
            sbyte wayZ = r.GetSByte();
            byte lengths = r.GetByte();
            float dropM = r.GetFloat();
            // Exactly one of wayX and wayZ is ±1 and the other 0, so (1,0) or (0,-1) pass and
            // (1,1) fails. A NaN drop fails both comparisons and is rejected too.
            if (Math.Abs(wayX) + Math.Abs(wayZ) != 1 || dropM is not (>= 0f and <= 128f))
                throw new InvalidDataException("The cord is invalid.");
            cord = new PullCord(over, wayX, wayZ, lengths, "", dropM);
        }
        // Every field is read before any is judged, so a bad part still consumes its whole record.
        // Axis 1 is allowed only on a belt. A NaN spin fails the `<=` test and is rejected.
        if (!Enum.IsDefined(kind) || axis is not (0 or 1 or 2)
            || (axis == 1 && kind != PartKind.Belt) || radius < 0f || !float.IsFinite(radius)
            || width < 0f || !float.IsFinite(width) || contentsKg < 0f || !float.IsFinite(contentsKg)
            || gate > 4 || !(Math.Abs(spin) <= MaxSpin) || dip is not (>= 0f and <= MaxDipCm)
            || water is not (>= 0f and <= MaxWaterMps)
            || (flags & ~(EngagedFlag | RaisedFlag | CordFlag)) != 0
            || pawlSense is < -1 or > 1)
            throw new InvalidDataException("The part is invalid.");
        return new MechanismPartMessage(position, kind, item, axis, radius, width, greased,
            operatedBy, contentsItem, contentsKg, gate, spin, dip, water,
            (flags & EngagedFlag) != 0, (flags & RaisedFlag) != 0, cord, pawlSense);
    }

    /// <summary>Snapshots a part.</summary>
    public static MechanismPartMessage Of(MechanismPart part)
    {
        // This picks the heaviest entry; on a tie the first in entry order wins. Empty contents
        // give "".
        string contentsItem = part.Contents.Entries
            .OrderByDescending(e => e.Stack.MassKg).Select(e => e.Item).FirstOrDefault() ?? "";
        // Parts other than sheaves and water wheels send zero readings. Told clamps sheave readings to the same bounds Read
        // enforces, and the cord drop is clamped to 0..128, so a snapshot always passes Read.
        bool sheave = part.Kind is PartKind.Sheave or PartKind.WaterWheel;
        // Metres are sent as centimetres: 0.25 m goes out as 25.
        return new MechanismPartMessage(part.Position, part.Kind, part.Item, (byte)part.Axis,
            (float)(part.RadiusM * 100), (float)(part.WidthM * 100), part.Greased,
            part.TurnedBy ?? "", contentsItem, (float)part.Contents.TotalKg,
            (byte)Math.Clamp(part.Gate, 0, 4),
            sheave ? Told(part.Spin, -MaxSpin, MaxSpin) : 0f,
            sheave ? Told(part.DipM * 100, 0f, MaxDipCm) : 0f,
            sheave ? Told(part.WaterMps, 0f, MaxWaterMps) : 0f,
            part.Kind is PartKind.Handle or PartKind.Clutch && part.Engaged,
            part.Kind == PartKind.WindingRoller && part.Raised,
            part.Kind is PartKind.Handle or PartKind.Clutch && part.Cord is { } cord ? cord with
            {
                Item = "",
                DropM = Math.Clamp(double.IsFinite(cord.DropM) ? cord.DropM : 0, 0, 128),
            } : null,
            part.Kind == PartKind.WindingRoller ? Math.Sign(part.PawlSense) : 0);
    }

    /// <summary>Builds the part it describes.</summary>
    public MechanismPart ToPart() => new(Position, Kind, Item, Axis, "")
    {
        Engaged = Engaged,
        Raised = Raised,
        PawlSense = PawlSense,
        Cord = Cord,
    };

    /// <summary>Clamps a reading into its range, and turns one that is not finite into zero.</summary>
    private static float Told(double value, float least, float most)
        => double.IsFinite(value) ? (float)Math.Clamp(value, least, most) : 0;

    /// <summary>Tells the cell the part is gone; every other field is left empty and unused.</summary>
    public static MechanismPartMessage Gone(BlockPos position)
        => new(position, default, "", 0, 0, 0, false, "", "", 0);
}
