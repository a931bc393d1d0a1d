using System;
using Godot;

namespace Brarato.Game.Common.Net;

/// <summary>The first byte of every packet. Client to server: 1-8; server to client: 10 and up.</summary>
public enum Msg : byte
{
    Hello = 1,
    PilotInput = 2,
    CrewInput = 3,
    Action = 4,
    GunnerInput = 5,
    GunControl = 8,

    Welcome = 10,
    Reject = 11,
    ShipSpawn = 12,
    ShipRemove = 13,
    Snapshot = 14,
    ModuleEvent = 15,
    Fire = 16,
    Hit = 17,
    Container = 18,
    ContainerRemove = 19,
    ShipCargo = 20,
    Extraction = 21,
    Notice = 22,
    RaidEnd = 23,

    Systems = 40,
    Frames = 41,
    Interior = 42,
    Missiles = 43,
    HitResult = 44,
    Shields = 45,
    Gunnery = 47,
    Bases = 52,
}

/// <summary>The server's messages under other names: the packet's first byte, as <see cref="Msg"/> gives it.</summary>
public static class MsgType
{
    public const Msg Welcome = Msg.Welcome, Spawn = Msg.ShipSpawn, Remove = Msg.ShipRemove, ModuleStates = Msg.ModuleEvent,
        Fire = Msg.Fire, Hit = Msg.Hit, Extraction = Msg.Extraction, Notice = Msg.Notice, CargoMsg = Msg.ShipCargo,
        RaidEnd = Msg.RaidEnd, Snapshot = Msg.Snapshot, Container = Msg.Container, ContainerRemove = Msg.ContainerRemove,
        WorldFrames = Msg.Frames;
}

/// <summary>Other names for the armour hit and shield messages.</summary>
public static class NetMsg
{
    public const Msg ArmorHit = Msg.HitResult, ShieldState = Msg.Shields;
}

/// <summary>JoinReject: another name for <see cref="Msg.Reject"/>.</summary>
public static class MsgNames
{
    extension(Msg)
    {
        public static Msg JoinReject => Msg.Reject;
    }
}

/// <summary>What a client asks of the server through <see cref="Msg.Action"/>: kind, two ints and a vector.
/// Names that stand for the same request share its value.</summary>
public enum ActionKind : byte
{
    EnterSeat = 1,
    LeaveSeat = 2,
    SetFlightMode = 3,
    StartExtract = 4,
    CancelExtract = 5,
    TakeLoot = 6,
    Tractor = 7,
    Salvage = 8,
    Airlock = 9,
    Climb = 10,
    RepairModule = 11,
    SensorPing = 12,
    LockTarget = 13,
    Flares = 14,
    Noise = 15,
    LeaveRaid = 16,
    GiveUp = 17,
    SetPowerLoad = 18,
    BaseInteract = 19,
    InteriorTool = 20,
    ReturnToShip = 21,
    DroneCommand = 22,
    Mine = 23,
    TowLink = 24,
    EmergencyRepair = 25,
    EmergencyJump = 26,
    Jammer = 27,
    HangarDoor = 28,
    Dock = 29,
    Launch = 30,
    CrossBay = 31,
    SetView = LeaveSeat,
    SetRepairRole = 34,
    Seat = 35,

    Sit = EnterSeat, ClaimSeat = EnterSeat, Station = EnterSeat, UseStation = EnterSeat,
    Exit = Airlock, LeaveStation = LeaveSeat, CrewInteract = LeaveSeat,
    SetAssist = SetFlightMode, Assist = SetFlightMode, SetLockAssist = SetFlightMode,
    Extract = StartExtract, Jump = StartExtract, JumpGate = StartExtract, GateExtract = StartExtract,
    Repair = RepairModule,
    Ping = SensorPing,
    Lock = LockTarget, Target = LockTarget, SetTarget = LockTarget, Mark = LockTarget, CmdTargetShip = LockTarget,
    Abandon = LeaveRaid,
    PickUpEva = GiveUp,
    BaseAccess = BaseInteract, SabotageModule = BaseInteract,
    Interior = InteriorTool,
    Drone = DroneCommand, CmdDrones = DroneCommand,
    MineLaser = Mine, SysMineStart = Mine,
    Tow = TowLink,
    Rescue = EmergencyRepair,
    ConvertEwar = Jammer, SysEwSet = Jammer,
    HangarDoors = HangarDoor, ShieldGate = HangarDoor,
    HangarCross = CrossBay, HangarWalk = CrossBay,
    RequestDock = Dock,
    SpectateCycle = ReturnToShip,
}

[Flags]
public enum PilotFlags : byte
{
    None = 0,
    Boost = 1,
    Brake = 2,
    FirePrimary = 4,
    FireSecondary = 8,
}

/// <summary>The bits of <see cref="HitResultNet.Flags"/> as the server sets them.</summary>
[Flags]
public enum HitFlags : byte
{
    ModuleDestroyed = HitResultNet.FlagDestroyed,
    Detonation = HitResultNet.FlagFire,
    ShieldHit = HitResultNet.FlagShieldPartial,
    Overmatch = HitResultNet.FlagOvermatch,
    Breach = 1 << 5,
}

/// <summary>Why a player's raid ended, as sent in <see cref="Msg.RaidEnd"/>.</summary>
public enum EndReason : byte
{
    Extracted,
    Killed,
    Disconnected,
    Destroyed,
    Crashed,
    RaidOver,
    ProtectedDead,
}

public enum ClientNetState
{
    Disconnected,
    Connecting,
    Connected,
    Interrupted,
}

/// <summary>Drone orders carried in the first int of <see cref="ActionKind.DroneCommand"/>.</summary>
public enum DroneCmd : byte
{
    Launch = 1,
    Recall = 2,
    Attack = 3,
    Salvage = 5,
    Repair = 6,
    Scout = 7,
}

/// <summary>Receives what <see cref="ServerTransport.Poll"/> drains from the host.</summary>
public interface IServerTransportHandler
{
    void OnPeerConnected(ENetPacketPeer peer);
    void OnPeerDisconnected(ENetPacketPeer peer);
    void OnPacket(ENetPacketPeer peer, byte[] data, int channel);
}
