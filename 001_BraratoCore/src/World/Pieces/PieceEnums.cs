namespace Brarato.Core.World.Pieces;

/// <summary>
/// The 29 slots of a space, in the order PieceSlots fixes: 6 faces (0-5), 12 edges (6-17), the post (18),
/// 4 slopes (19-22) and 6 fittings (23-28).
/// </summary>
public enum PieceSlot : byte
{
    WallLowX, WallHighX, Floor, Ceiling, WallLowZ, WallHighZ,
    AlongXLowYLowZ, AlongXLowYHighZ, AlongXHighYLowZ, AlongXHighYHighZ,
    UprightLowXLowZ, UprightHighXLowZ, UprightLowXHighZ, UprightHighXHighZ,
    AlongZLowXLowY, AlongZHighXLowY, AlongZLowXHighY, AlongZHighXHighY,
    Post,
    SlopeLowX, SlopeHighX, SlopeLowZ, SlopeHighZ,
    FittingLowX, FittingHighX, FittingFloor, FittingCeiling, FittingLowZ, FittingHighZ,
    Carpet = Floor,
    Lid = Ceiling,
    Middle = Post,
}

/// <summary>What kind of place a slot is.</summary>
public enum SlotKind
{
    Panel,
    Member,
    Post,
    Slope,
    Fitting,
    Face = Panel,
    Wall = Panel,
    Flat = Panel,
    Edge = Member,
    Span = Post,
    Corner = Post,
    Vertex = Post,
    Sloped = Slope,
    Cell = Slope,
    Bracket = Fitting,
    Light = Fitting,
    WallLamp = Fitting,
}

/// <summary>How a panel of boards is made up.</summary>
public enum PieceStyle : byte
{
    Plain,
    Ledged,
    Panelled,
    Strapped,
    Picket,
    Louvred,
    Segment = Plain,
    Shutter = Louvred,
}

/// <summary>What a piece is fitted with, and the marks a blueprint entry carries.</summary>
[Flags]
public enum PieceFit
{
    None = 0,
    Home = 1,
    Latch = 2,
    Hinge = 4,
    Lock = 8,
    Runner = 16,
    Founders = 32,
    Sign = 64,
    FillY = 256,
    LightY = 512,
    CornerPattern = 1024,
    EdgePattern = 2048,
    Frame = Home,
    Panel = Hinge,
    Locks = Lock,
    Latches = Latch,
}

/// <summary>How a panel part looks.</summary>
public enum PieceLook
{
    Boards,
    Grain,
    Sheet,
    Glass,
    Wattle,
}

/// <summary>The light a lamp bracket holds (three bits of a piece's Light byte).</summary>
public enum LampLight : byte
{
    None,
    Torch,
    Candle,
    OilLamp,
    GlassLamp,
    Lantern = GlassLamp,
    Bare = None, Empty = None, Flare = Torch, Wick = Candle, Oil = OilLamp, Point = OilLamp, Electric = GlassLamp, Circuit = GlassLamp,
}
