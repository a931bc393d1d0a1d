/*
 * Item and tool enums; EdgeState and MendKind fit in a byte, HoleShape has one alias, and MendKind
 * alone numbers its members by hand.
 */
namespace Brarato.Core.Items;

public enum EdgeState : byte
{
    Sharp,
    AsCast,
    Blunted,
    Good,
    WornDull,
}

public enum EndKind
{
    Point,
    Edge,
    Face,
    Scoop,
    Square,
    Narrowing,
}

public enum HeldKind
{
    Hands,
    Stone,
    Tool,
    Knapped,
    KnappingStone,
    KnappingHammer,
    KnappingPunch,
}

public enum HoleShape
{
    Round,
    Square,
    /// <summary>
    /// Circle is Round under another name; the two compare equal.
    /// </summary>
    Circle = Round,
}

/// <summary>
/// Members are numbered by position; inserting one shifts every later value, so stored numbers
/// would then read as other kinds.
/// </summary>
public enum ItemKind
{
    Bulk,
    Ore,
    Fuel,
    Metal,
    Product,
    Food,
    Component,
    Currency,
    Special,
    Part,
    Blueprint,
    Tool,
    Weapon,
    Fastening,
    Mould,
    Page,
    PatternSheet,
    Rock,
    Material,
    Container,
    CopiedPage,
    Gangue,
    Armor,
    AssembledObjectCopy,
    Blade,
    Body,
    Chemical,
    Child,
    ContainedObjectPart,
    Field,
    Fixture,
    Heat,
    Item,
    Letter,
    Liquid,
    Melt,
    Mineral,
    Paper,
    Parent,
    Pattern,
    Piece,
    Pipe,
    Reagent,
    Stone,
    Vessel,
    Wire,
}

public enum KnapGrade
{
    Best,
    Fair,
    Coarse,
    Soft,
    None,
}

/// <summary>
/// Numbered from 1, so default(MendKind), as in a zeroed field, is 0 and matches no member;
/// Enum.IsDefined reports false for it.
/// </summary>
public enum MendKind : byte
{
    Fasten = 1,
    Sharpen = 2,
    PutTogether = 3,
    Order = 4,
}

public enum OutlineView
{
    Side,
    Top,
    End,
    Front,
    FrontSide,
    Canvas,
}

public enum PatternFamily
{
    Bar,
    Plate,
    Blade,
    Head,
    Wheel,
    Tube,
    Pipe,
    Board,
}

public enum QuenchKind
{
    None,
    Water,
    Brine,
    Oil,
    Air,
}

/// <summary>
/// None sits fifth with value 4, not 0; a zeroed Soundness reads as AsCast.
/// </summary>
public enum Soundness
{
    AsCast,
    Sound,
    Cracked,
    Burnt,
    None,
    ColdShut,
    Seamed,
    Bad,
    Porous,
    Rough,
}

public enum ToolJoint
{
    Eye,
    Socket,
    Lashed,
    Held,
    Flesh,
    Crossbore,
    BoundSocket,
    ThroughHead,
}

public enum WorkKind
{
    Rock,
    Wood,
    Loose,
    Butchery,
}
