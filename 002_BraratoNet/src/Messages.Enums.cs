/*
 * Defines the byte codes that make up the wire protocol: the first byte that names each message,
 * and the command, target, flag, stage and cue values carried inside messages. Many enums give a
 * second name to an existing value, so both names send the same byte and a reader cannot tell them
 * apart. CommandNames adds a few more names through static extension properties instead of enum
 * members.
 */
using System;

namespace Brarato.Net;

/// <summary>what one message is. The first byte of every message is one of these.</summary>
public enum MessageType : byte
{
    /// <summary>
    /// Numbers are not kept in order (Respawn is 8 among the 20s), so check the whole list for an
    /// unused value before adding a message; two members with the same number are the same message
    /// on the wire.
    /// </summary>
    Hello = 1,
    Input = 2,
    MineHit = 3,
    Fill = 4,
    UseItem = 5,
    Interact = 6,
    Welcome = 10,
    Rejected = 11,
    ChunkData = 12,
    ColumnUnload = 13,
    BlockChanged = 14,
    Snapshot = 15,
    PlayerJoined = 16,
    PlayerLeft = 17,
    Inventory = 18,
    BlockDamage = 19,
    PartialFill = 20,
    Notice = 21,
    Vitals = 22,
    Respawn = 8,
    Remains = 23,
    RespawnPoint = 24,
    StationState = 25,
    StationAction = 30,
    Fixture = 26,
    EconomyState = 27,
    EconomyAction = 31,
    Drop = 32,
    BuildSite = 28, PlaceBlueprint = 33, BuildAction = 34, SaveDesign = 35,
    BlueprintDefinition = 29,
    HaulerState = 40, HaulerAction = 36,
    /// <summary>
    /// Same byte as HaulerState, 40.
    /// </summary>
    Hauler = HaulerState,
    Hold = 43, Wear = 44,
    Attack = 45, Appearance = 46,
    Swing = 47,
    Collected = 41,
    SurveyCore = 42,
    FarTileRequest = 37, InspectTool = 38,
    PanState = 67,
    Smoke = 68,
    Time = 48,
    TreeFell = 49,
    Sound = 50,
    Creatures = 51,
    BlocksFell = 52,
    FarTile = 53,
    Knap = 56,
    Patterns = 54,
    /// <summary>
    /// Same byte as Patterns, 54.
    /// </summary>
    Blueprints = Patterns,
    ToolInspection = 55,
    SetToolPace = 57,
    ToolPace = 58,
    Analyse = 59,
    Reading = 60,
    Pan = 66,
    BodyUse = 87, SetPiece = 88, Pieces = 89,
    LockAction = 90, LockState = 91, WriteSign = 93, Sign = 92,
    ToolBlueprints = 94,
    Landmarks = 95,
    Hurt = 96,
    Worked = 97,
    Mend = 98,
    Air = 69,
    LayBelt = 80, MechanismPart = 81, Belt = 82,
    /// <summary>
    /// Same byte as MechanismPart, 81.
    /// </summary>
    Mechanism = MechanismPart,
    LayRope = 83, Rope = 84, Body = 85, BodyMove = 86,
    NotebookAction = 62, Notebook = 61, PageDefinition = 64,
    PageContent = 65,
    TryOn = 63,
}

public enum AnalyseTarget : byte { Block = 1, Carried = 2 }

/// <summary>
/// Item, Itself and ToolUse all equal Carried (2), and Use equals Block (1), so only three distinct
/// values reach the wire.
/// </summary>
public enum TryTarget : byte { Block = 1, Carried = 2, Loose = 3, Item = Carried, Itself = Carried, ToolUse = Carried, Use = Block }

/// <summary>
/// Each member is its own bit, so several combine in one byte; Running | Hurt is 1 + 4 = 5. The six
/// flags use the low six bits, which leaves two free.
/// </summary>
[Flags]
public enum CreatureFlags : byte
{
    None = 0, Running = 1, Striking = 2, Hurt = 4, Crouching = 8, Watching = 16, Submerged = 32
}

public enum EconomyCommand : byte
{
    /// <summary>
    /// Only Open is numbered, and the rest count up from it: Close 2, Deposit 3, and so on to
    /// Withdraw 10. Putting a new member anywhere but the end would renumber every member after it.
    /// </summary>
    Open = 1, Close, Deposit, Pay, GoodsIn, GoodsOut, Bid, Ask, Cancel,
    Withdraw,
    /// <summary>
    /// BoxDeposit is 3, StallDeposit and Stock are 5, StallWithdraw is 6 and List is 1.
    /// </summary>
    BoxDeposit = Deposit, StallDeposit = GoodsIn, StallWithdraw = GoodsOut, Stock = GoodsIn, List = Open,
}

public enum HaulerCommand : byte
{
    /// <summary>
    /// Counts up from Grab 1 to PickUp 8, then Summon 9.
    /// </summary>
    Grab = 1, Release, StartTip, StopTip, SetCollect, PutIn, TakeOut, PickUp,
    Summon,
    /// <summary>
    /// Drop is Release (2), Tip is StartTip (3) and Level is StopTip (4).
    /// </summary>
    Put = PutIn, Take = TakeOut, Drop = Release, Tip = StartTip, Level = StopTip,
}

public enum InteractTarget : byte
{
    Remains = 1, RespawnPoint = 2, Water = 3, Fixture = 4,
    /// <summary>
    /// Values 5 to 9 are unused here; Crank starts again at 10.
    /// </summary>
    Crank = 10, Tail = 11, Hopper = 12, Throw = 13, Cord = 14,
    Cart = 15, CartPart = 16, Piece = 17, PieceOwner = 18,
    /// <summary>
    /// LetGo is the same byte as Cart, 15.
    /// </summary>
    RemainsTarget = Remains, RespawnPointTarget = RespawnPoint, LetGo = Cart
}

public enum StationCommand : byte
{
    /// <summary>
    /// Numbered by counting up from Open 1: Stop is 13, Cancel 18, Grind 40, Rock 41, and the last
    /// real command, CancelQueue, is 59.
    /// </summary>
    Open = 1, Close, PutIn, TakeOut, SetAir, Light, SetTarget, Craft, Pump, Pour, TakeOutDone, Again, Stop,
    Make, Assemble, TakeApart, Sharpen,
    Cancel,
    SavePattern, ForgetPattern, RenamePattern, Lash,
    PourMould,
    RunProcedure,
    Clamp, Release,
    Hang, Unload, Weigh,
    Dent, Strike, Dress, Undress, HitDummy, ToAnvil, ToForge, Hammer, SetWork, Quench,
    Grind,
    Rock,
    PourVessel, Decant, MoveVessel, Stir, Filter, Empty, WeighVessel,
    CancelJob,
    Cast, MakeWhole, SaveBlueprint, ForgetBlueprint, RenameBlueprint,
    Order, Auto,
    MoveHeat, Heap, CancelQueue,
    // The names the bench areas send, each the same code as the command it names.
    Put = PutIn, Add = PutIn, Deposit = PutIn, Take = TakeOut, TakeAll = TakeOutDone,
    Set = SetAir, Air = SetAir, Move = MoveVessel, Work = Pump, ChooseWork = SetWork,
    LightFire = Light, StillLight = Light, StillTarget = SetTarget, CancelRun = Cancel,
    TesterHang = Hang, TesterDress = Dress, TesterUndress = Undress, TesterWeigh = Weigh,
    TesterStrike = Strike, TesterHit = HitDummy, TesterDent = Dent, TesterClamp = Clamp,
    TesterRelease = Release, TesterUnload = Unload,
    SecureHarness = Lash, MakeBlueprint = SaveBlueprint, TakeBack = TakeOut, Drain = Empty,
    MakeElectricalPart = Make, ElectricalPut = PutIn, ElectricalTake = TakeOut, Blow = Pump, CastInto = PourMould,
    RenameWork = RenamePattern, ForgetWork = ForgetPattern, OrderUnfinished = Order, RunSaved = RunProcedure,
    CancelQueuedJob = CancelJob, ShapeDelete = ForgetPattern, ShapeMake = SavePattern, ShapeRename = RenamePattern,
    TakeFromFire = ToAnvil, PutAway = PutIn, TakeAllHome = TakeOutDone, InsertItem = PutIn, CastMould = Cast,
    /// <summary>
    /// A new real command belongs before this block of aliases. An unnumbered member placed after
    /// WasherWork would take one more than Rock, 42, which is already PourVessel.
    /// </summary>
    WasherIn = PutIn, WasherTake = TakeOut, WasherGrind = Grind, WasherCollect = TakeOutDone, WasherWork = Rock,
}

public enum NotebookCommand : byte
{
    /// <summary>
    /// Counts up from NameSubstance 1 to KeepPage 15.
    /// </summary>
    NameSubstance = 1, NameElement, NameColumn, Pin, SubstanceNotes,
    WriteNote, DeleteNote,
    SaveProcedure, RenameProcedure, ForgetProcedure,
    CopyPage, CopyPattern, ReadPage, TakePattern, KeepPage,
    NewNote = WriteNote, NoteSubstance = SubstanceNotes, RenameColumn = NameColumn, RenameElement = NameElement,
}

/// <summary>Other names of a few station and notebook commands: properties, so each value keeps the one name it prints as.</summary>
public static class CommandNames
{
    /// <summary>
    /// Extension properties let code write StationCommand.List and get Open. They are not enum
    /// members, so Enum.GetNames does not list them and ToString never returns them.
    /// </summary>
    extension(StationCommand)
    {
        public static StationCommand List => StationCommand.Open;
        public static StationCommand Load => StationCommand.PutIn;
    }

    extension(NotebookCommand)
    {
        public static NotebookCommand Place => NotebookCommand.Pin;
        public static NotebookCommand UpdateNote => NotebookCommand.WriteNote;
    }
}

/// <summary>
/// Fill 1, Swirl 2, Empty 3; Show, Wash and Tip reuse those three values.
/// </summary>
public enum PanCommand : byte { Fill = 1, Swirl, Empty, Tip = Empty, Wash = Swirl, Show = Fill }

/// <summary>
/// Unlike the other commands this one starts at 0, so default(LockCommand) is Show.
/// </summary>
public enum LockCommand : byte { Show, Name, Unname, Add = Name, Remove = Unname }

/// <summary>
/// Zero is not a stage.
/// </summary>
public enum ReadingStage : byte { Started = 1, Done = 2, Failed = 3 }

public enum SmokeKind : byte { None = 0, Pale = 1, Yellow = 2, Dark = 3 }

public enum SoundCue : byte
{
    /// <summary>
    /// Creak through Blast run from 0 to 9.
    /// </summary>
    Creak, Collapse, TreeFall, PreyCall, PredatorCall, GloamerClick, CreatureHurt, Slide, Hiss, Blast,
    /// <summary>
    /// Squeal restarts the count at 40, so Clatter is 47 and 10 to 39 are free.
    /// </summary>
    Squeal = 40, Strain, Paddles, Snap, Clunk, Gate, LeafSlide, Clatter,
}
