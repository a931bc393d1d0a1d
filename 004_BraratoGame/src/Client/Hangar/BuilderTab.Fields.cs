using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab
{
    private const int AssemblyLimit = 20;
    private const int AssemblyMaxModules = 200;
    private const int AssemblyMaxName = 32;
    private const int MaxDragAnchors = 512;
    private const ulong RapidMs = 250;
    private const ulong ShellQuietMs = 400;
    private const float LeafTravel = 0.9f;
    private const string RcsId = "rcs";
    private const string LadderId = "ladder_shaft";
    private const string TierCapFile = "user://builder_tier_cap.cfg";
    private const string SeamTrimPath = "res://assets/interior/seam_trim.tscn";
    private const string SeamPillarPath = "res://assets/interior/seam_pillar.tscn";
    internal const string ShareCodePrefix = "SFD1.";
    private const string ModeTip = "Simple: the basic tools. Advanced: rotation on every axis, hull brush, details, assemblies and history";
    private const string RoomsTip = "Rooms: furnish and light the rooms (I). Click a floor to place the armed prop, R turns it";
    private bool _lightPushed;

    private const string HoloCode = @"shader_type spatial;
render_mode unshaded, cull_disabled, blend_add, depth_draw_never;
uniform vec4 tint : source_color = vec4(0.4, 0.8, 1.0, 1.0);
void fragment() {
    float rim = 1.0 - abs(dot(NORMAL, VIEW));
    float lines = 0.6 + 0.4 * step(0.5, fract(FRAGCOORD.y * 0.25));
    ALBEDO = tint.rgb;
    ALPHA = clamp((0.15 + rim * 0.85) * lines, 0.0, 1.0) * tint.a;
}
";

    private const string CutShaderCode = @"shader_type spatial;
render_mode RENDER_MODE;
uniform vec4 cut_plane = vec4(0.0, 1.0, 0.0, 1000000.0);
uniform float floor_d = -1000000.0;
uniform vec4 albedo : source_color = vec4(1.0);
uniform vec4 tint : source_color = vec4(1.0);
uniform sampler2D tex_albedo : source_color;
uniform bool has_albedo = false;
uniform float metallic = 0.0;
uniform float roughness = 0.8;
uniform vec3 emission : source_color = vec3(0.0);
uniform float alpha_scissor = 0.0;
varying vec3 world_pos;
void vertex() {
    world_pos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}
void fragment() {
    float d = dot(cut_plane.xyz, world_pos);
    if (d > cut_plane.w && d > floor_d) discard;
    vec4 c = albedo * tint;
    if (has_albedo) c *= texture(tex_albedo, UV);
    if (c.a < alpha_scissor) discard;
    ALBEDO = c.rgb;
    METALLIC = metallic;
    ROUGHNESS = roughness;
    EMISSION = emission;
#if ALPHA_ON
    ALPHA = c.a;
#endif
}
";

    // Layout and tool bar
    private Control _ui;
    private PaletteGrid _palette;
    private PaletteGrid _paletteGrid;
    private LineEdit _search;
    private Label _toolInfo;
    private OptionButton _templates;
    private HFlowContainer _chips;
    private Button _save;
    private Button _saveAs;
    private Button _buildB;
    private Button _validateB;
    private Button _craftB;
    private Button _fixFacesB;
    private Label _buildWhy;
    private ToolButton _modeB, _selectB, _placeB, _copyB, _pasteB, _delB, _undoB, _redoB, _mirrorB, _cutB, _rawB, _roomsB, _detailB, _hullBrushB;
    private Label _layerLabel;
    private PanelContainer _cursorTag;
    private Label _cursorText;
    private HFlowContainer _issueStrip;
    private ItemList _issues;
    private Label _issuesTag;
    private Node3D _selRoot;
    private Node3D _ghost;
    private Node3D _flagRoot;
    private MeshInstance3D _gridPlane;
    private MeshInstance3D _mirrorPlane;
    private ShipVisual _visual;
    private Vector2? _simMouse;

    // Readouts
    private Label _accel;
    private Label _eng;
    private RingGauge _rMass, _rPower, _rHeat, _rAccel;
    private PolygonChart _profile;
    private HBoxContainer _shapeBar;
    private SilhouetteChart _shapeChart;
    private Label _shapeText;

    // Tool state
    private string _tool;
    private string _lastTool;
    private string _lockHinted;
    private byte _rot;
    private byte _rotApplied;
    private byte _rotUser;
    private byte _autoBase;
    private Int3? _autoN;
    private string _autoTool;
    private int _layer;
    private int _mirrorTwoC = 1;
    private bool _pasting;
    private List<PlacedModule> _clipboard;
    private List<PlacedModule> _stamp;
    private Int3 _stampAnchor;
    private DragState _drag;
    private int _dragPlanned;
    private int _framedCount;
    private Vector3 _framedSize;
    private ulong _lastShellMs;
    private ulong _shellDueMs;
    private bool _shellPending;

    // Hover
    private Vector3I? _hoverCell;
    private Int3 _hoverAnchor;
    private string _hoverReason;
    private bool _hoverWarn;
    private bool _hoverValid;
    private (Int3 Cell, Int3 Normal)? _hoverFace;
    private PanelContainer _hoverCard;
    private Label _hoverCardText;

    // Overlays
    private BuildOverlay _overlay;
    private OptionButton _overlayPick;
    private Node3D _overlayRoot;
    private PanelContainer _ovBadge;
    private Label _ovBadgeText;
    private Label _ovLegend;

    // Cutaway
    private HBoxContainer _cutAxisBox;
    private Node3D _cutMarks;
    private (Vector4, float)? _cutPlane;
    private bool _cutSuspended;
    private bool _cutHooked;
    private StandardMaterial3D _cutDeckMat, _cutDoorMat, _cutHatchMat, _cutWallMat;
    private HullSkinView _resnapHooked;

    // Module preview
    private SubViewport _pv;
    private PanelContainer _pvBox;
    private Camera3D _pvCam;
    private Label _pvInfo;
    private Node3D _pvModel;
    private Node3D _pvPivot;

    // Assembly library and history
    private string _asmAccount;
    private ItemList _asmList;
    private LineEdit _asmName;
    private bool _asmOfflineToast;
    private VBoxContainer _asmRoot;
    private bool _asmSyncAgain;
    private bool _asmSyncing;
    private Label _asmTag;
    private VBoxContainer _histRoot;
    private VBoxContainer _histBody;
    private Button _histHead;
    private ItemList _histList;
    private Label _histTag;

    // Hull brush
    private bool _hullBrush;
    private Node3D _brushRoot;
    private Int3? _brushHover;
    private HullCellMode? _brushHoverMode;
    private bool _brushReshape;
    private Vector2? _brushRightDown;
    private byte _brushRot;
    private HullCellShape _brushShape;
    private (HullCellMode? Mode, HashSet<Int3> Touched)? _stroke;

    // Hull details
    private bool _detailTool;
    private HBoxContainer _detailBar;
    private Node3D _detailRoot;
    private HullDetailKind _detailKind;
    private HullDetailColor? _detailColor;
    private Vector2? _detailDown;
    private (Vector3 Pos, Vector3 Normal)? _detailHit;
    private bool _detailMoved;
    private int? _detailSel;
    private float _detailSpin;
    private StandardMaterial3D _detailGhostMat, _detailSelMat;

    // Faces
    private Node3D _faceRoot;
    private ShipGrid _faceGrid;
    private ShipGrid _faceEditsPrev;
    private Blueprint _faceEditsBp;
    private static Font _faceFont;

    // Rooms
    private bool _roomsOn;
    private PanelContainer _roomsPanel;
    private Node3D _roomsRoot;
    private bool _roomsPrevCut;
    private Label _rmTitle;
    private ShipGrid _rmGrid;
    private RoomDecor.Context _rmCtx;
    private (float X, float Z)? _rmFloor;
    private Int3? _roomSel;
    private Node3D _propGhost;
    private RoomProp? _ghostProp;
    private string _ghostWhy;
    private string _propTool;
    private int _propYaw;
    private Label _lightLabel;
    private ColorPickerButton _lightPick;
    private Node3D _spotRoot;
    private VBoxContainer _sliderBox;
    private bool _sliderDrag;
    private bool _sliderSync;

    // Paint
    private ColorPickerButton _basePick, _accentPick, _secPick, _glowPick, _navColPick;
    private OptionButton _patternPick;
    private CheckButton _navPick;
    private VBoxContainer _paintPlus;
    private LineEdit _decalName;
    private LineEdit _hullNo;
    private OptionButton _hullStyle;

    // Test walk
    private Node3D _walk;
    private FirstPersonArms _walkArms;
    private Camera3D _walkCam;
    private InteriorGrid _walkGrid;
    private Control _walkHud;
    private Label _walkPrompt;
    private float _walkYaw;
    private float _walkPitch;
    private float _walkPrevY;
    private CrewState _crew;
    private double _autoWalk;
    private bool _doorsFrozen;

    private static Shader _holoShader;

    /// <summary>The attach faces the mount rules read. TurretMount and DecorativeSurface are the
    /// two bits above the six faces, so a module holds them only where modules.json names them.</summary>
    private static class BlockFace
    {
        public const FaceMask TurretMount = (FaceMask)(1 << 6);
        public const FaceMask DecorativeSurface = (FaceMask)(1 << 7);
        public const FaceMask Port = FaceMask.PosZ;
    }

    private static string BytesOf(IEnumerable<PlacedModule> modules) =>
        string.Join(';', modules.Select(m => $"{m.ModuleId}:{m.Position}:{m.Rotation}"));

    private bool TestWalking => _walk != null;

    /// <summary>In select mode, the card beside the cursor names the module under it.</summary>
    private void UpdateHoverCard()
    {
        if (_hoverCard == null) return;
        var slot = _tool == null && !_pasting && _drag == null && _hoverCell is { } hc ? SlotAt(new Int3(hc.X, hc.Y, hc.Z)) : null;
        var m = slot is int s ? _bp.Modules.FirstOrDefault(p => p.Slot == s) : null;
        if (m == null || !GameData.Modules.TryGet(m.ModuleId, out var d))
        {
            _hoverCard.Visible = false;
            return;
        }
        _hoverCardText.Text = $"{d.Name}\n{d.Category} · slot {m.Slot}";
        _hoverCard.Position = (_simMouse ?? GetViewport().GetMousePosition()) + new Vector2(18, 18);
        _hoverCard.Visible = true;
    }

    /// <summary>The cut plane's world normal and offset; zero when there is no cut.</summary>
    private (Vector3 normal, float d) ReadPlane() =>
        _cutPlane is (var p, _) ? (new Vector3(p.X, p.Y, p.Z), p.W) : (Vector3.Zero, 0f);

    /// <summary>The locals OrientSelfTest's checks share.</summary>
    private struct OrientScope
    {
        public bool ok;
        public List<string> log;
        public Int3 px;
        public int slot;
    }

    /// <summary>The grid NearVerticalLink reads.</summary>
    private struct LinkScope
    {
        public InteriorGrid g;
    }
}
