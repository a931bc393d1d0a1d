using System.Collections.Generic;
using System.Text.Json;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.Space;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

public partial class RaidSession : Node3D, IScreenFeedSource
{
    Vector3 _steerLook = Vector3.Forward;

    /// <summary>
    /// Private setters mean only this class changes the weapon group and salvo mode; play starts on
    /// group 1 with salvo on.
    /// </summary>
    public byte WeaponGroup { get; private set; } = 1;
    public bool SalvoMode { get; private set; } = true;

    /// <summary>
    /// int.MinValue marks that no steering tick has been recorded yet.
    /// </summary>
    int _steerTick = int.MinValue;

    float _mslSinceLaunch = -1f;
    Vector3 _orbitLook = Vector3.Forward;
    Vector3 _orbitUp = Vector3.Up;
    public string Host = "";
    public string JoinToken = "";
    /// <summary>
    /// Readonly, so one client object serves the whole session and is never swapped.
    /// </summary>
    public readonly RaidClient C = new();
    public readonly Dictionary<int, ShipNode> ShipNodes = new();
    Quaternion _camRot = Quaternion.Identity;
    float _chaseZoom = GameSettings.ChaseZoom;
    public readonly List<string> Log_ = new();
    readonly Dictionary<ushort, CrewAvatar> _avatars = new();
    readonly Dictionary<int, Node3D> _containerNodes = new();   // cargo containers: id → node
    readonly List<(MeshInstance3D Line, Vector3 Target, float Life)> _tracers = new();
    readonly List<(Node3D Node, float Life, float StartY, float Rise)> _fx = new();
    readonly LockToneLogic _lockTones = new();
    /// <summary>
    /// A set, so an id queued twice for arrival is held only once.
    /// </summary>
    readonly HashSet<int> _pendingArrivals = new();
    public readonly List<string> DebugLog = new();
    public readonly List<(string Text, double Until)> Toasts = new();
    /// <summary>
    /// Starts from the flag but stays public and writable, so the overlay can be toggled later.
    /// </summary>
    public bool DebugOverlay = Args.Has("--debug-overlay");
    int _lastSeat = -1;
    /// <summary>
    /// Ships are built in the order they were queued.
    /// </summary>
    readonly Queue<ShipNode> _buildQueue = new();
    string _jMode = string.Empty;
    /// <summary>
    /// Seeded with 1/60 (about 0.0167 s, one frame at 60 fps) so the first frame already has a
    /// previous dt to work with.
    /// </summary>
    float _jdtPrev = 1f / 60f;       // the last frame's dt
    Quaternion _jq1 = Quaternion.Identity;
    readonly List<string> _jJumps = new();    // every discrete angle step seen, for Diag
    readonly bool _jitterLog = Args.Has("--jitter-log");    // per-mode camera-turn timing
    readonly Dictionary<string, List<float>> _jitter = new();
    readonly List<(MeshInstance3D Mesh, Vector3 Vel, Vector3 Axis, float Ang)> _chunks = new();
    readonly Dictionary<int, double> _lastFlash = new();   // turret energy bloom, per ship
    readonly List<OmniLight3D> _fpLights = new();          // lit cells near the player
    /// <summary>
    /// X at int.MinValue keeps the first check from matching any torso cell seen in play, so the
    /// lights get placed on the first pass.
    /// </summary>
    Int3 _fpCell = new(int.MinValue, 0, 0);                // last torso cell when lights were lit
    // Opening hatches: split-panel clips between neighbouring cells.
    readonly List<(Node3D Left, Node3D Right, Vector3 Spread, float T)> _doors = new();
    readonly Dictionary<Node3D, Vector3> _leafRest = new();     // mesh-node rest position, so the slide doesn't drift frame on frame
    readonly List<Node3D> _hiddenWalls = new();                 // wall quads faced AT an opening panel, to hide while it slides
    readonly List<Node3D> _doorRoots = new();
    readonly List<(Passage P, MeshInstance3D Mesh, bool Locked)> _doorLock = new();  // the lock widget, flipped as each panel's passage goes in and out of Passage.Locked
    readonly Dictionary<int, ulong> _doorLockedCue = new();        // passage → the frame a 'door.locked' cue last fired

    float _boomFrac = 1f;
    double _playT = -1;    // --play-script clock, -1 = not running
    double _flyT = -1;     // --fly-script clock, -1 = not running
    float _flyRise = -1, _flySettle = -1;
    readonly List<float> _flyCamRates = new();
    double _inT = -1;      // --input-script clock, -1 = not running
    double _wjT = -1;      // --walk-jitter-script clock, -1 = not running
    double _coT = -1;      // --combat-script clock, -1 = not running
    double _bayT = -1;     // --bay-script clock, -1 = not running
    double _bdT = -1, _spT = -1; // boarding and spectate script clocks, -1 = not running
}
