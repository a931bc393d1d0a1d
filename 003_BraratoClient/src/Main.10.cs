using Godot;
using Brarato.Core;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>
/// The whole client. Joins the server named on the command line, keeps the
/// world it streams, and puts it on screen. The server owns the seed and the
/// rules; this is the window onto them.
/// </summary>
public partial class Main : Node3D
{
    /// <summary>
    /// These views and screens are nullable and start out null, so any code that reaches one before
    /// it is created must check for null first.
    /// </summary>
    ChunkRenderer? _renderer;
    FarLandView? _farLand;
    MarketLandmark? _market;
    TownSquareLights? _squareLights;
    FreeZoneWardView? _ward;
    PlayerController? _player;
    Hud? _hud;
    SkyView? _sky;
    InventoryScreen? _inventory;
    PauseMenu? _pause;
    BuildMenu? _buildMenu;
    JoinScreen? _join;
    bool _joining;
    bool _wasReady;
    double _elapsed;
    double _quietFor;
    int _lastChunkCount;
    double _readyAfter;

    bool _ranScript;

    int _framesMeasured;
    double _timeMeasured;
    double _worstFrame;
    double _pollMs;
    double _profileUntil;

    double _sinceRunFrame;
    int _runFrames;
    bool _quickFxaa;

    double _frameGpuMs;
    double _frameCpuMs;
    double _frameGameMs;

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
    /// Each of these flags starts false, the default for a bool field, so nothing is awaited until
    /// code sets one.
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
    /// Like the views above, these start null and need a null check before use.
    /// </summary>
    BenchScreen? _benchScreen;
    CreatureViews? _creatureViews;
    NotebookScreen? _notebook;
    MechanismViews? _mechanisms;
    BodyViews? _bodies;
    StationViews? _stations;
    TailCard? _tailCard;
    FigureDemo? _figureDemo;

    PieceViews? _pieceViews;

    LeafSwings? _leafSwings;

    LockCard? _lockCard;

    SignCard? _signCard;

    bool _burstTaken;
    bool _bursting;
    string? _target;

    float _lastHealth;

    string _qualityWord;
}
