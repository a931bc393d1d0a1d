/*
 * Declares the raid simulation's state: tuning constants, the public world collections and stat
 * counters, the write buffers and peer maps used on the wire, per-ship and per-player caches, and
 * switches read from the command line. Ships, containers and drones are keyed by int ids; players
 * and party objectives are keyed by Guid. Field initializers that call Args run when a RaidSim is
 * constructed, so those settings stay fixed for its lifetime. Set places a ship directly at rest,
 * and Tick exposes the step outside the class.
 */
using System;
using System.Collections.Generic;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core.Gameplay;
using Brarato.Core.Loot;
using Brarato.Core.Security;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

/// <summary>The raid's collections, counters, tuning constants and private state.</summary>
public sealed partial class RaidSim : IServerTransportHandler
{
    // ---- tuning
    /// <summary>Fixed sim step: 60 ticks a second.</summary>
    public const float Dt = 1f / 60f;
    /// <summary>
    /// Same value as Dt under a second name.
    /// </summary>
    public const float DtF = Dt;
    /// <summary>Broadphase cell edge, the same as the asteroid grid's coarse cell.</summary>
    public const float BroadCell = 500f;
    /// <summary>
    /// Tractor reach is three times salvage reach: 600 against 200.
    /// </summary>
    public const float TractorRange = 600f;
    public const float SalvageRange = 200f;
    public const float LootReachShip = 80f;
    public const float DroneWorkReach = 40f;
    /// <summary>Hands to a repair or engineering point.</summary>
    public const float ToolReach = 2f;
    /// <summary>
    /// Half a unit more than ToolReach: 2.5 against 2.
    /// </summary>
    public const float BreachReach = 2.5f;
    public const float BaseLockSeconds = 3f;
    public const float GuideSlew = 0.6f;
    public const float RangeIncomingScale = 0.5f;
    public const float ExtractResetHpFraction = 0.03f;
    public const string DefaultRaidMode = "standard_extraction";
    public const string EmergencyKitItem = "emergency_repair_kit";

    // ---- world
    public readonly Dictionary<int, SimShip> Ships = new();
    public readonly Dictionary<Guid, SimPlayer> Players = new();
    public readonly List<SimProjectile> Projectiles = new();
    public readonly Dictionary<int, SimContainer> Containers = new();
    public readonly Dictionary<int, SimDrone> Drones = new();
    public readonly List<RangeTarget> RangeTargets = new();
    /// <summary>Mine position and whether it is still armed.</summary>
    public readonly List<(Vector3, bool)> Mines = new();
    public readonly List<SimFlare> Flares = new();
    public readonly Dictionary<Guid, PartyObjective> Objectives = new();
    public readonly Dictionary<int, CarriedLink> Carried = new();
    public readonly Dictionary<int, FrameLink> Frames = new();
    public readonly Dictionary<Guid, EvaFrameLink> EvaFrames = new();
    public readonly List<HitResultNet> RecentHitResults = new();
    /// <summary>
    /// Both maps are keyed by Guid and kept separate from Ships, which uses int ids.
    /// </summary>
    public readonly Dictionary<Guid, SimShip> ExtractedShips = new();
    public readonly Dictionary<Guid, SimShip> DestroyedShips = new();
    public readonly List<WarContribution> War = new();
    public readonly Dictionary<int, Core.Gameplay.Asteroid> CoreRocks = new();
    public readonly Dictionary<int, int> SiteCharges = new();
    /// <summary>
    /// Holds int ids; a repeated add leaves the set unchanged.
    /// </summary>
    public readonly HashSet<int> ShatteredRocks = new();

    // ---- counters
    public int NpcKills, PlayerKills, ShipsDestroyed, LootValue, ModulesDestroyed, Detachments, HitsApplied,
               CollisionsResolved, LocksCompleted;
    public int ArmorPenetrations, ArmorOverpens, ArmorShatters, ArmorRicochets, ArmorShieldHits;
    public int MissilesLaunched, MissilesIgnited, MissilesIntercepted, MissilesDecoyed, MissilesLostTrack,
               MissilesLostToNoise, MissilesSelfDestructed, MissileProximityHits, FlaresLaunched;
    public int CrewMovesAccepted, CrewMovesRejected, BreachDriftRejects, InputGaps, InputHolds;
    /// <summary>
    /// A long, unlike the int counters above.
    /// </summary>
    public long InteriorBytesSent;
    /// <summary>Stopwatch ticks per tick phase: ships, projectiles and flares, collisions, the rest.</summary>
    public readonly long[] PhaseTicks = new long[4];

    // ---- wire
    readonly ByteWriter _w = new(4096);
    /// <summary>
    /// Three writers built with starting capacities of 4096, 4096 and 2048.
    /// </summary>
    readonly ByteWriter _sw = new(4096);
    readonly ByteWriter _iw = new(2048);
    /// <summary>
    /// Both maps are keyed by the ENet peer: _pending maps it to a float, and _byPeer maps it to
    /// its player.
    /// </summary>
    readonly Dictionary<ENetPacketPeer, float> _pending = new();
    readonly Dictionary<ENetPacketPeer, SimPlayer> _byPeer = new();
    /// <summary>
    /// One set per player Guid, holding the ship ids and container ids recorded for that player.
    /// </summary>
    readonly Dictionary<Guid, HashSet<int>> _knownShips = new();
    readonly Dictionary<Guid, HashSet<int>> _knownContainers = new();
    /// <summary>
    /// Readonly, so it can be assigned only by an initializer or a constructor.
    /// </summary>
    readonly byte[] _secret;
    readonly NonceCache _nonces = new();

    // ---- private state
    readonly Random _rng;
    readonly LootGenerator _loot;
    readonly AsteroidGrid _asteroids;
    RaidModeDefinition? _mode;
    int _nextId = 1;
    /// <summary>
    /// Read once at construction; it is 300 when the flag is absent.
    /// </summary>
    readonly float _firstJoinDeadline = Args.GetFloat("--first-join-deadline", 300f);
    float _nextCheckpoint = 60f;
    float _hazardTimer;
    float _nextPulse;
    ulong _pulseId;
    ulong _carrierEvents;
    int _dockVersion;
    int _framesTail;
    int _warScanned;
    /// <summary>
    /// Both stamps start at -1, a value that no tick count of zero or more can equal.
    /// </summary>
    long _broadTick = -1, _nearShipsTick = -1;
    /// <summary>
    /// Broadphase buckets of ships, keyed by three integer cell coordinates for cells of edge
    /// BroadCell.
    /// </summary>
    readonly Dictionary<(int, int, int), List<SimShip>> _broad = new();
    readonly Dictionary<long, List<SimShip>> _nearShips = new();
    /// <summary>
    /// Spare lists are kept on a stack so their storage can be reused.
    /// </summary>
    readonly Stack<List<SimShip>> _nearPool = new();
    readonly List<SimShip> _near = new();
    readonly List<SimShip> _allShips = new();
    readonly Dictionary<int, SimMissile> _missiles = new();
    readonly List<(int Id, Vector3 Pos, byte How)> _missileEnds = new();
    readonly List<SimProjectile> _missileSend = new();
    readonly HashSet<int> _seekerJammed = new();
    readonly Dictionary<int, ShipSys> _sys = new();
    readonly Dictionary<int, ShipGunnery> _gun = new();
    readonly Dictionary<Guid, InteriorToolUse> _tools = new();
    readonly Dictionary<int, ShipInteriorDc> _idc = new();
    readonly Dictionary<int, ShipInteriorAtmoPower> _atmoPower = new();
    readonly Dictionary<Guid, float> _suitTank = new();
    readonly Dictionary<(Guid, int), float> _secureT = new();
    /// <summary>
    /// Keyed by an ordered pair of ints, so (a, b) and (b, a) are separate entries.
    /// </summary>
    readonly Dictionary<(int, int), float> _ignoreCollisionUntil = new();
    readonly Dictionary<int, HashSet<int>> _shieldOff = new();
    /// <summary>
    /// Per int id, two ShipStats values and an int stored together.
    /// </summary>
    readonly Dictionary<int, (ShipStats, int, ShipStats)> _flightStats = new();
    readonly Dictionary<int, (FlightState State, ShipStats Stats)> _carrierLast = new();
    readonly Dictionary<int, long> _flightTick = new();
    /// <summary>
    /// Per int id, a list of entries that each pair a sequence number with a pilot command and a
    /// flight state.
    /// </summary>
    readonly Dictionary<int, List<(uint seq, PilotCmd cmd, FlightState postLocal)>> _frameHist = new();
    readonly Dictionary<int, Dictionary<string, List<float>>> _droneConditions = new();
    bool _droneManifestRead;
    bool _extractingTowed;
    Dictionary<int, Brarato.Game.Sim.Asteroid>? _rockById;
    /// <summary>The shot being resolved by <see cref="Shot"/>: its direction, penetration and result.</summary>
    (bool Active, Vector3 Dir, float Pen, ImpactResult? Result) _shot;

    // ---- range
    readonly Random _rangeRng = new(7);
    /// <summary>
    /// _rangeNoticeAt starts at -999, while the other three fields start at 0.
    /// </summary>
    float _rangeMslAt, _rangeNoticeAt = -999f, _rangeTurretReady, _rangeWanderAt;
    int _rangeTurretTarget;
    Vector3 _rangeWander, _rangeWanderGoal;

    // ---- dev switches and demos
    readonly bool _devPeaceful = Args.Has("--dev-peaceful");
    /// <summary>
    /// It is 0 when the flag is absent.
    /// </summary>
    readonly float _devDestroyOwn = Args.GetFloat("--dev-destroy-own", 0f);
    readonly bool _devInvulnerableOwn = Args.Has("--dev-invulnerable-own");
    readonly bool _devSpinUnmanned = Args.Has("--dev-spin-unmanned");
    readonly bool _devSystemsDemo = Args.Has("--dev-systems-demo");
    readonly bool _devBayDemo = Args.Has("--dev-bay-demo");
    readonly bool _devCarrierManeuver = Args.Has("--dev-carrier-maneuver");
    readonly bool _devGunRange = Args.Has("--dev-gun-range");
    readonly bool _devInteriorDemo = Args.Has("--dev-interior-demo");
    readonly bool _devInteriorDemo2 = Args.Has("--dev-interior-demo2");
    readonly Dictionary<int, float> _devJoinedAt = new();
    int _devRangeNpc;
    float _devNextMissile;
    /// <summary>
    /// Nullable, so null is a third state besides true and false.
    /// </summary>
    bool? _armorDemo;
    SimShip? _demoTarget;
    float _demoNext;
    long _demoAt;
    int _bayDemoShip;
    int _idcDemoStage, _idcRepairsDone, _demo2Stage;
    float _idcDemoAt, _demo2At;

    /// <summary>Puts a ship at <paramref name="pos"/>, at rest, facing <paramref name="at"/>.</summary>
    void Set(SimShip s, Vector3 pos, Vector3 at)
    {
        // Position and orientation both pass through ShipGeometry.N before they are stored.
        s.State.Position = ShipGeometry.N(pos);
        // Forward points from pos toward at, with world up as the up hint; the basis is then
        // reduced to a quaternion.
        s.State.Orientation = ShipGeometry.N(Basis.LookingAt((at - pos).Normalized(), Vector3.Up).GetRotationQuaternion());
        // Zeroing both velocities leaves the ship at rest.
        s.State.LinearVelocity = default;
        s.State.AngularVelocity = default;
        // Runs after every state write above.
        s.InvalidateXform();
    }
}

/// <summary>The sim's fixed step.</summary>
public static class Tick
{
    /// <summary>
    /// Mirrors RaidSim.Dt: 1/60, about 0.0167 s per tick.
    /// </summary>
    public const float Dt = RaidSim.Dt;
}
