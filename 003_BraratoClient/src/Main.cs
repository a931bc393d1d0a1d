/*
 * Holds the fields of the Main Node3D: references to the network client, the chunk renderer, the
 * world and sky views, the HUD, screens and menus, and the demo helpers. It also keeps the join
 * and load timings, frame-profiling counters, a set of bool flags and fixed tuning constants.
 */
using Brarato.Core;
using Godot;
using Brarato.Net;
using Brarato.Core.Display;

namespace Brarato.Client;

public partial class Main : Node3D
{
    /// <summary>
    /// null! marks these as non-nullable while they start as null. It only silences the compiler's
    /// nullable warning, so each must be assigned before its first use, or a NullReferenceException
    /// follows.
    /// </summary>
    private GameClient _client = null!;
    ChunkRenderer _renderer = null!;
    private FarLandView _farLand = null!;
    private MarketLandmark _market = null!;
    private TownSquareLights _squareLights = null!;
    private FreeZoneWardView _ward = null!;
    private PlayerController _player = null!;
    private Hud _hud = null!;
    private Settings _settings = null!;
    private SkyView _sky = null!;
    private InventoryScreen _inventory = null!;
    private PauseMenu _pause = null!;
    private BuildMenu _buildMenu = null!;
    private JoinScreen _join = null!;
    private bool _joining;
    private bool _wasReady;
    /// <summary>
    /// Static, so unlike the instance fields, one value is shared by every Main and outlives any
    /// single instance.
    /// </summary>
    static bool _leftBefore;
    double _elapsed, _quietFor;
    int _lastChunkCount;
    /// <summary>
    /// Nullable, so having no value yet is told apart from a recorded time of 0.
    /// </summary>
    double? _loadedAfter;
    double _readyAfter;
    bool _ranScript;
    int _framesMeasured;
    double _timeMeasured;
    double _worstFrame;
    FrameProfile? _profile;
    double _pollMs;
    double _profileUntil;
    double _sinceRunFrame;
    int _runFrames;
    TemporalWay? _temporalWay;
    int? _temporalSamples;
    bool _quickFxaa;
    double _frameGpuMs, _frameCpuMs, _frameGameMs;
    System.Numerics.Vector3? _lastBody;
    double _sincePushTrace;
    int _traceStage;
    int _tracedChunks;
    double _scriptStartedAt;
    bool _lineupShown;
    int _measuredMix;
    double _gpuMsMeasured;
    double _cpuMsMeasured;
    bool _pressedJoin;
    /// <summary>
    /// Each flag starts false, the C# default for bool fields.
    /// </summary>
    bool _awaitingFall;
    bool _awaitingCast;
    bool _awaitingReading;
    bool _awaitingBend;
    bool _awaitingCopy;
    bool _awaitingSmithy;
    bool _awaitingPan;
    bool _awaitingWash;
    bool _awaitingFlue;
    bool _awaitingChemistry;
    bool _awaitingHaze;
    bool _awaitingSapling;
    /// <summary>
    /// As static readonly, this array can be assigned only here or in a static constructor of Main,
    /// and all instances then share it. Its elements can still be replaced.
    /// </summary>
    static readonly StandardMaterial3D[] CopyTints;
    bool _burstTaken;
    bool _bursting;
    const float FlueDemoGainKg = 1f;
    const double SmokeDemoBackSeconds = 1.5;
    const double ChemistryFizzSeconds = 30;
    const float ChemistryFlakesKg = 0.02f;
    const double HazeDemoSeconds = 6;
    BenchScreen _benchScreen = null!;
    private CreatureViews _creatureViews = null!;
    NotebookScreen _notebook = null!;
    MechanismViews _mechanisms = null!;
    BodyViews _bodies = null!;
    StationViews _stations = null!;
    TailCard _tailCard = null!;
    HaulingDemos _haulingDemo = null!;
    FigureDemo _figureDemo;
    PieceViews _pieceViews = null!;
    LeafSwings _leafSwings;
    LockCard _lockCard;
    SignCard _signCard;
    PieceDemos _pieceDemo;
    /// <summary>The render layer of the still-life set.</summary>
    const uint StudioLayer = 1u << 19;
    const float StillExposure = 0.82f;
    const float StillContrast = 1.35f;
}
