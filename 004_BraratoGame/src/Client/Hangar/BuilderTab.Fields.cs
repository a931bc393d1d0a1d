using System;
using System.Collections.Generic;
using Brarato.Core;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab
{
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
    private Vector2 _simMouse;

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
    private (HullCellMode Mode, HashSet<Int3> Cells)? _stroke;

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
