/*
 * Holds the hangar builder tab's editing state and the static tables its toolbars are drawn from:
 * axes, detail kinds, cell shapes, tuning sliders, overlays, palette categories and colour
 * swatches. Command-line arguments override saved UI preferences for cutaway, cut axis, cut slice
 * and advanced layout. The identical Check* helpers fold each pass/fail into one shared ok flag
 * and append a line to a log. Other helpers reset or inspect _bp for these checks. The mesh
 * helpers build overlay boxes under _brushRoot from ShapeMesh and BrushMat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Sim;
using Brarato.Game.Tests;
using Brarato.Game.Common;
using Color = Godot.Color;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
	/// <summary>
	/// Parameterless constructor; all state comes from the field initialisers below.
	/// </summary>
	public BuilderTab() { }

	/// <summary>
	/// Six signed unit directions, each with a short key and a display label; Z runs from bow (-Z)
	/// to stern (+Z).
	/// </summary>
	static readonly (string Letter, string Name, Int3 Dir)[] ArrayAxes =
	[
		("+X", "+X  starboard", new(1, 0, 0)), ("-X", "−X  port", new(-1, 0, 0)),
		("+Y", "+Y  up", new(0, 1, 0)), ("-Y", "−Y  down", new(0, -1, 0)),
		("+Z", "+Z  stern", new(0, 0, 1)), ("-Z", "−Z  bow", new(0, 0, -1)),
	];
	/// <summary>
	/// Writes indented JSON and matches property names regardless of case when reading.
	/// </summary>
	static readonly JsonSerializerOptions AsmJson = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
	static readonly TorusMesh HatchRing = new() { InnerRadius = 0.3f, OuterRadius = 0.4f, Rings = 24, RingSegments = 6 };
	/// <summary>
	/// HatchUp and HatchDown are the same cone with its radii swapped (0.01 against 0.16), so one
	/// points each way along Y; both are static and shared by every tab.
	/// </summary>
	static readonly CylinderMesh HatchUp = new() { TopRadius = 0.01f, BottomRadius = 0.16f, Height = 0.3f, RadialSegments = 12, Rings = 1 };
	static readonly CylinderMesh HatchDown = new() { TopRadius = 0.16f, BottomRadius = 0.01f, Height = 0.3f, RadialSegments = 12, Rings = 1 };
	/// <summary>
	/// Static cache keyed by a pair of flags; it starts empty.
	/// </summary>
	static readonly Dictionary<(bool, bool), Shader> CutShaders = [];

	List<Assembly> _assemblies = [];
	string _stampName = string.Empty;
	/// <summary>
	/// Starts each tab on a fresh blueprint from NewBlueprint.
	/// </summary>
	Blueprint _bp = NewBlueprint();
	List<string> _undo = [];
	List<string> _redo = [];
	/// <summary>
	/// A set, so selecting the same index twice keeps a single entry.
	/// </summary>
	HashSet<int> _selection = [];
	bool _mirror = true;
	List<(string Name, Func<Blueprint> Make, string Tip)> _templateList = [];
	/// <summary>
	/// -1 means no slot is hovered.
	/// </summary>
	int _hoverSlot = -1;

	readonly List<StandardMaterial3D> _flash = [];
	readonly List<Godot.StandardMaterial3D> _ghostMats = [];      // blueprint-ghost materials
	readonly List<(Node3D Left, Node3D Right, Godot.Vector3 Anchor)> _doors = []; // open articulated doors
	readonly List<Godot.Light3D> _walkHidden = [];                // light-rig lights hidden while walk-testing a room
	readonly List<string> WalkUnreachable = [];                   // rooms the walk test could not reach
	readonly List<Godot.Vector3> _doorNormals = [];               // open-door leaf normals
	readonly Dictionary<Node3D, Godot.Vector3> _leafRest = [];    // door leaf base positions
	readonly List<Node3D> _walkHiddenWalls = [];                  // outer-wall pieces of the walked room (hidden)
	/// <summary>
	/// --builder-no-cutaway beats everything; otherwise --builder-cutaway or the saved
	/// builder_cutaway preference (default false) turns cutaway on.
	/// </summary>
	bool _cutaway = !Args.Has("--builder-no-cutaway") &&
		(Args.Has("--builder-cutaway") || UiPrefs.GetBool("builder_cutaway", false));
	/// <summary>
	/// Keyed by source material and a top flag, so each source gets at most one wrapper per
	/// variant.
	/// </summary>
	readonly Dictionary<(Material, bool), ShaderMaterial> _cutMats = []; // (source, top?) → cutaway wrapper material
	readonly HashSet<Material> _cutSet = [];
	/// <summary>
	/// Holds the node, the surface index and the material that surface had before its swap.
	/// </summary>
	readonly List<(GeometryInstance3D N, int S, Material Prev)> _cutSwapped = [];
	readonly List<GeometryInstance3D> _cutHidden = [];
	/// <summary>
	/// The argument wins over the saved builder_cut_axis preference, which defaults to "Top";
	/// ParseCutAxis turns the text into a CutAxis.
	/// </summary>
	CutAxis _cutAxis = ParseCutAxis(Args.Get("--builder-cut-axis") ??
		UiPrefs.GetString("builder_cut_axis", "Top"));
	readonly Dictionary<CutAxis, Button> _cutAxisButtons = [];    // axis selector chips
	/// <summary>
	/// Set only when --builder-cut-slice parses as an integer; a missing or non-numeric value
	/// leaves null.
	/// </summary>
	int? _cutZ = Int32.TryParse(Args.Get("--builder-cut-slice"), out var _cutz) ? _cutz : null;
	float _cutSign = 1f;
	/// <summary>
	/// Order here sets the order of the detail colour chips.
	/// </summary>
	static readonly (HullDetailColor Slot, string Label)[] DetailSlots =
	[
		(HullDetailColor.Base, "Base colour"), (HullDetailColor.Accent, "Accent colour"),
		(HullDetailColor.Trim, "Dark trim"), (HullDetailColor.Secondary, "Secondary colour"),
		(HullDetailColor.Glow, "Glow colour"),
	];
	/// <summary>
	/// LightSlot names the colour slot each detail kind is tied to, e.g. Fin uses Accent and Vent
	/// uses Trim.
	/// </summary>
	static readonly (HullDetailKind Kind, string Label, string Glyph, string Tip, HullDetailColor LightSlot)[] DetailInfo =
	[
		(HullDetailKind.Antenna, "Antenna", "†", "Whip antenna with a nav-coloured tip light", HullDetailColor.Base),
		(HullDetailKind.Vent, "Vent", "≡", "Vent grille plate", HullDetailColor.Trim),
		(HullDetailKind.Fin, "Fin", "◣", "Swept fin with a tip light (spin to align)", HullDetailColor.Accent),
		(HullDetailKind.NavLamp, "Nav", "•", "Navigation lamp (nav light colour)", HullDetailColor.Trim),
		(HullDetailKind.SpotLamp, "Spot", "◉", "Spot lamp (warm white)", HullDetailColor.Trim),
		(HullDetailKind.Dish, "Dish", "◡", "Sensor dish on a mast", HullDetailColor.Base),
		(HullDetailKind.Greeble, "Greeble", "▦", "Greeble plate (boxes, pipes)", HullDetailColor.Base),
		(HullDetailKind.Barrel, "Barrel", "═", "Dummy gun barrel (cosmetic, no weapon)", HullDetailColor.Trim),
		(HullDetailKind.Hazard, "Hazard", "▧", "Hazard stripe decal", HullDetailColor.Accent),
		(HullDetailKind.Number, "Number", "#", "Hull number decal (text from PAINT › hull number)", HullDetailColor.Base),
	];
	readonly Dictionary<HullDetailKind, ToolButton> _detailButtons = [];
	readonly List<Button> _detailChips = [];                       // detail colour-slot chips
	float _detailScale = 1f;                                       // detail scale stepper
	static readonly Dictionary<string, List<(Mesh, Transform3D)>> HoloCache = []; // holo glyph meshes
	// Per-(shape, rotation) mesh cache.
	static readonly Dictionary<(HullCellShape, byte), ArrayMesh> ShapeMeshes = new();
	readonly List<SharedFace> _faces = [];
	/// <summary>
	/// -1 means no face icon is hovered.
	/// </summary>
	int _hoverFaceIcon = -1;
	/// <summary>
	/// The tuple holds the label text, the current index and the largest index for that stepper.
	/// </summary>
	readonly Dictionary<string, (string Head, int Idx, int Count)> _stepLabels = []; // steppers: key → (head, value, max)
	readonly Dictionary<(int, int, int, int), string> _diffLabels = [];
	static readonly (HullCellShape Shape, string Label, string Glyph, string Tip)[] ShapeInfo =
	[
		(HullCellShape.Full, "Full", "■", "Whole cell (default)"),
		(HullCellShape.Slope, "Slope", "◢", "45° ramp: low at the front, rising toward the stern (prow, sloped deck edges)"),
		(HullCellShape.Wedge, "Wedge", "◿", "Half-height ramp / keel (flat prow tip, low chines)"),
		(HullCellShape.Diag, "Diag", "◤", "Diagonal prism: a 45° cut in plan view (swept leading edges, wing tips)"),
		(HullCellShape.Inner, "Inner", "◪", "Inner corner: the concave join of two ramps"),
		(HullCellShape.Half, "Half", "▄", "Half-height slab (thin decks, low fairings)"),
		(HullCellShape.Round, "Round", "◠", "Rounded edge: quarter-round top front edge"),
	];
	readonly Dictionary<HullCellShape, ToolButton> _shapeButtons = [];
	readonly Dictionary<string, (HSlider Slider, Label Val)> _sliders = [];
	/// <summary>
	/// Each slider's range comes from HullTuningSpec, so the UI limits follow the tuning spec.
	/// </summary>
	static readonly (string Key, string Label, string Tip, (float Min, float Max) Range)[] SliderInfo =
	[
		("chamfer", "Chamfer", "Edge chamfer of the hull (rooms are never cut)", HullTuningSpec.ChamferRange),
		("prow", "Prow", "Prow length ahead of the bow", HullTuningSpec.ProwRange),
		("taper", "Taper", "Forward taper: 0 = blunt, 1 = straight wedge, more = needle nose", HullTuningSpec.TaperRange),
		("panels", "Panels", "Raised armour panel density (0 = smooth)", HullTuningSpec.PanelsRange),
		("step", "Step", "Superstructure step height (bridge roof, raised upper decks)", HullTuningSpec.StepRange),
	];
	static readonly HashSet<string> BaseMountIds = ["sensor_array", "comms", "docking_port"];
	/// <summary>
	/// Swatch colours given as hex strings, one palette per colour role.
	/// </summary>
	static readonly Color[] BaseSwatches =
		[new("26282b"), new("3a3d42"), new("d9d8dd"), new("8c8270"), new("1f2a3c"), new("4b5a3a")];
	static readonly Color[] AccentSwatches =
		[new("9e0e0b"), new("d23a2e"), new("dda144"), new("6cb6ff"), new("e9eef5"), new("121417")];
	static readonly Color[] GlowSwatches =
		[new("ff1f12"), new("ff8a1f"), new("6cb6ff"), new("e9eef5"), new("3dff8a")];
	static readonly Color[] NavSwatches =
		[new("ff1a0f"), new("2bff6a"), new("e9eef5"), new("6cb6ff")];
	readonly List<Control> _advancedOnly = [];
	// `--builder-mode advanced|beginner` overrides the persisted layout preference.
	bool _advanced = Args.Get("--builder-mode") is {} modeArg
		? modeArg.Equals("advanced", StringComparison.OrdinalIgnoreCase) : GameSettings.BuilderAdvanced;
	readonly Dictionary<HullPaintZones, Button> _zoneChips = [];

	/// <summary>
	/// -1 means nothing is carried; the two hover fields below use the same sentinel.
	/// </summary>
	int _carry = -1;
	int _rmHoverFace = -1;
	int _rmHoverProp = -1;
	/// <summary>
	/// int.MinValue stands for no layer chosen.
	/// </summary>
	int _rmLayer = int.MinValue;
	readonly List<RoomFaceMark> _rmFaces = [];
	readonly Dictionary<string, ToolButton> _propButtons = [];     // room mode preset chips
	static readonly Dictionary<string, string> PropGlyphs = new()
	{
		["crate"] = "▣", ["crate_stack"] = "◰", ["canister_rack"] = "◍", ["locker"] = "▮",
		["shelf"] = "☰", ["console"] = "◪", ["table"] = "▭", ["chair"] = "◡",
		["bench"] = "▬", ["bunk"] = "≣", ["plant"] = "✿", ["floor_lamp"] = "☼",
		["rug"] = "▱", ["screen"] = "▢", ["wall_lamp"] = "◓", ["wall_cabinet"] = "⊟",
	};

	readonly Dictionary<RoomBrightness, Button> _brightB = [];    // brightness chips
	readonly List<Control> _lightControls = [];
	readonly Dictionary<BuildOverlay, ToolButton> _ovButtons = [];
	/// <summary>
	/// Each overlay is toggled by a function key, F1 through F7 in this order.
	/// </summary>
	static readonly (BuildOverlay Overlay, string Glyph, string Key, string Tip)[] Overlays =
	[
		(BuildOverlay.Structure, "⛓", "F1", "Structure: links between modules, disconnected parts flash red"),
		(BuildOverlay.Power, "ϟ", "F2", "Power network: sources → consumers, green surplus / red deficit"),
		(BuildOverlay.Thrust, "➤", "F3", "Thrust: arrow per thruster scaled by force + net thrust at the COM"),
		(BuildOverlay.Com, "⊕", "F4", "Center of mass vs. forward thrust line"),
		(BuildOverlay.Heat, "♨", "F5", "Heat: red = heat source, blue = cooling"),
		(BuildOverlay.Crew, "♟", "F6", "Crew access: walkable rooms, entries, stations"),
		(BuildOverlay.Weapons, "✛", "F7", "Weapon firing arcs (red = blocked)"),
	];
	/// <summary>
	/// Each issue keeps the module slots and cell positions it points at.
	/// </summary>
	readonly List<(IReadOnlyList<int> Slots, IReadOnlyList<Int3> Positions)> _issueTargets = [];
	string _cat = "all";                                          // active module-palette category
	readonly Dictionary<string, Button> _catButtons = [];
	static readonly (string Id, string Glyph, string Tip)[] BaseCategories =
	[
		("all", "◇", "All modules"), ("fav", "★", "Favorites (right-click a module to toggle)"),
		("recent", "⟲", "Recently placed"), ("Structure", "▦", "Structure"), ("Armor", "⛨", "Armor"),
		("Propulsion", "➤", "Propulsion"), ("Power", "ϟ", "Power"), ("Thermal", "❄", "Thermal"),
		("Defense", "◈", "Defense"), ("Weapon", "✛", "Weapons"), ("Utility", "⚙", "Utility"),
		("Cargo", "▣", "Cargo"), ("Crew", "♟", "Crew"), ("Interior", "⌂", "Interior"),
		("Living", "☗", "Living quarters"), ("Corridor", "⇆", "Corridors"), ("HangarBay", "⊓", "Hangar bays"),
		("HullShape", "◢", "Hull shapes"),
	];
	/// <summary>
	/// Declared after BaseCategories; static initialisers run in textual order within a file, so
	/// BaseCategories is set before BuildCategories runs.
	/// </summary>
	static readonly (string Id, string Glyph, string Tip)[] Categories = BuildCategories();
	readonly HashSet<string> _favorites = [];
	readonly List<string> _recent = [];
	readonly Dictionary<string, Texture2D> _thumbs = [];
	string _pvId = "-";
	bool _bigTiles = UiPrefs.GetBool("builder_big_tiles", true);

	/// <summary>
	/// Order-independent key: each module becomes "id,x,y,z,rotation", the strings are sorted
	/// ordinally and joined with ';'. The same modules in any list order give the same key,
	/// duplicates stay, and an empty list gives "".
	/// </summary>
	internal static string ModuleSetKey(List<PlacedModule> l)
	{
		return string.Join(';', l.Select(m => $"{m.ModuleId},{m.Position.X},{m.Position.Y},{m.Position.Z},{m.Rotation}")
			.Order(StringComparer.Ordinal));
	}


	/// <summary>
	/// Axis 0 negates X, 1 negates Y, any other value negates Z; e.g. (2,3,-1) with axis 1 gives
	/// (2,-3,-1).
	/// </summary>
	static Int3 FlipAxis(Int3 v, int axis)
	{
		return axis == 0 ? v with { X = -v.X } : axis == 1 ? v with { Y = -v.Y } : v with { Z = -v.Z };
	}


	Godot.Vector3 CutPlaneNormal(Basis inv)
	{
		// With no cut plane set, the zero vector is returned; otherwise the plane normal is
		// rotated by inv and normalised.
		if (_cutPlane is not (var n, _)) return Godot.Vector3.Zero;
		return (inv * new Godot.Vector3(n.X, n.Y, n.Z)).Normalized();
	}
	/// <summary>
	/// ok &amp;= pass keeps ok false once any check fails; the log line is "name=ok" or
	/// "name=FAIL", plus "(info)" when info is non-empty, e.g. "panels=FAIL(3)".
	/// </summary>
	static void CheckSkin(ref bool ok, List<string> log, string n, bool pass, string info = "")
	{
		ok &= pass;
		log.Add(n + "=" + (pass ? "ok" : "FAIL") + (info.Length > 0 ? "(" + info + ")" : ""));
	}


	/// <summary>
	/// Same result as MeasureSkin.
	/// </summary>
	static (Godot.Aabb Box, int Panels, double Millis) MeasureHull(Blueprint bp, HullKit kit) => MeasureSkin(bp, kit);

	// Builds the hull skin and measures the bounds of its procedural pieces, the shell panel count and the build time.

	static (Godot.Aabb Box, int Panels, double Millis) MeasureSkin(Blueprint bp, HullKit kit)
	{
		// Only HullSkin.Build is timed; the bounds pass below is not counted in Millis.
		var sw = Stopwatch.StartNew();
		var sk = HullSkin.Build(bp, GameData.Modules, null, kit, true);
		sw.Stop();
		// any marks whether a vertex has been seen; with no procedural pieces the default Aabb is
		// returned.
		bool any = false; var box = new Aabb();
		foreach (var p in sk.Pieces.Where(p => HullSkin.IsProcPiece(p.Name)))
			if (HullSkin.ProcMeshes.TryGetValue(p.Name, out var pm))
				foreach (var v in pm.V)
				{
					// Moves the mesh vertex into ship space through the piece's transform before
					// it grows the box.
					var w = p.Xform * v;
					// The first vertex seeds a zero-size box; each later vertex expands it.
					box = any ? box.Expand(w) : new Aabb(w, Godot.Vector3.Zero);
					any = true;
				}
		return (box, sk.ShellPanels, sw.Elapsed.TotalMilliseconds);
	}
	/// <summary>
	/// True while the count for the key is strictly below its quota; a quota of 0 is never below.
	/// </summary>
	bool BelowQuota(KeyValuePair<string, int> kv)
	{
		return Data.Count(kv.Key) < kv.Value;
	}


	/// <summary>
	/// Depth-first search that checks the node before its children and returns the first TestRunner
	/// found, or null.
	/// </summary>
	internal static Brarato.Game.Tests.TestRunner? FindTestRunner(Godot.Node n)
	{
		if (n is Brarato.Game.Tests.TestRunner r) return r;
		foreach (var ch in n.GetChildren()) if (FindTestRunner(ch) is { } t) return t;
		return null;
	}
	/// <summary>
	/// Same pass/fail logging as CheckSkin.
	/// </summary>
	static void CheckRunner(ref bool ok, List<string> log, string n, bool pass, string info = "")
	{
		ok &= pass;
		log.Add(n + "=" + (pass ? "ok" : "FAIL") + (info.Length > 0 ? "(" + info + ")" : ""));
	}
	static void CheckUx(ref bool ok, List<string> log, string n, bool pass, string info = "")
	{
		ok &= pass;
		log.Add(n + "=" + (pass ? "ok" : "FAIL") + (info.Length > 0 ? "(" + info + ")" : ""));
	}
	bool HasMirroredRcs(PlacedModule m)
	{
		// True when an RCS module sits exactly at the mirror of m's position, taken as the first
		// item of Mirror's result with 0 as its third argument.
		return _bp.Modules.Any(o => o.ModuleId == RcsId && o.Position == Mirror(GameData.Modules.Get(RcsId), m.Position, 0).Item1);
	}
	/// <summary>
	/// Counts every tool switch in actions, which the caller reads after a sequence of steps.
	/// </summary>
	void UseTool(string id, ref int actions)
	{
		SetTool(id);
		actions++;
	}

	internal static Blueprint NewTestBlueprint()
	{
		// Each call gets a new Guid, so test blueprints never share an Id.
		return new() { Id = Guid.NewGuid(), Name = "selftest" };
	}

	// Localised display name of a placed module.
	internal static string ModuleName(PlacedModuleInfo m) => Loc.T(m.Definition.Name);

	void ResetToolsBlueprint(string id)
	{
		// Two modules of the given id at adjacent cells along X give the tool checks a known
		// starting ship.
		_bp = new() { Id = Guid.NewGuid(), Name = "tools selftest" };
		_bp.Add(id, new(0, 0, 0)); _bp.Add(id, new(1, 0, 0));
		// Undo, redo and selection are cleared, and mirroring is turned off, so each check starts
		// with no history and no symmetry copies.
		_undo.Clear(); _redo.Clear(); _selection.Clear();
		_mirror = false; _mirrorTwoC = 1; Changed(false);
	}
	void ResetTestShip(string id) => ResetToolsBlueprint(id);
	int CountAt(Int3 p)
	{
		// Counts modules whose origin is exactly p; a result above 1 means stacked origins.
		return _bp.Modules.Count(m => m.Position == p);
	}
	static void CheckTools(ref bool ok, List<string> log, string n, bool pass, string info = "")
	{
		ok &= pass;
		log.Add(n + "=" + (pass ? "ok" : "FAIL") + (info.Length > 0 ? "(" + info + ")" : ""));
	}
	static void CheckEdit(ref bool ok, List<string> log, string n, bool pass, string info = "")
	{
		ok &= pass;
		log.Add(n + "=" + (pass ? "ok" : "FAIL") + (info.Length > 0 ? "(" + info + ")" : ""));
	}
	static void CheckCells(ref bool ok, List<string> log, string n, bool pass, string info = "")
	{
		ok &= pass;
		log.Add(n + "=" + (pass ? "ok" : "FAIL") + (info.Length > 0 ? "(" + info + ")" : ""));
	}

	// Cell overlay: one MultiMesh with a box per cell.
	void AddCellOverlay(List<Int3> cells, Color col, float grow, float cell)
	{
		// Returning early avoids building a MultiMesh with zero instances.
		if (cells.Count == 0) return;
		var mm = new MultiMesh
		{
			TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
			Mesh = new BoxMesh { Size = Godot.Vector3.One * (cell + grow) },
			InstanceCount = cells.Count,
		};
		// Each box sits at the cell centre, e.g. cell 1, grow 0.1 and cell (2,0,0) give a 1.1 box
		// centred at (2.5,0.5,0.5); a positive grow lets it stand slightly proud of the cell.
		for (int i = 0; i < cells.Count; i++)
			mm.SetInstanceTransform(i, new Godot.Transform3D(Godot.Basis.Identity,
				(ShipGeometry.V(cells[i]) + Godot.Vector3.One * 0.5f) * cell));
		_brushRoot.AddChild(new MultiMeshInstance3D
		{
			Multimesh = mm, MaterialOverride = BrushMat(col), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		});
	}
	/// <summary>
	/// Uses the standard ShipGeometry.Cell size and passes ghost as the onTop flag of ShapeCell.
	/// </summary>
	MeshInstance3D StampMesh(Int3 c, HullCellShape s, byte rot, Color col, float scale, bool ghost = false) => ShapeCell(c, s, rot, col, ShipGeometry.Cell, scale, ghost);
	/// <summary>
	/// The offset subtracts half the scaled size, so a mesh spanning 0..1 stays centred: cell 1,
	/// scale 0.5 at (0,0,0) puts the origin at 0.25, spanning 0.25 to 0.75.
	/// </summary>
	MeshInstance3D ShapeCell(Int3 c, HullCellShape s, byte rot, Color col, float cell, float scale = 1f, bool onTop = false)
	{
		return new()
		{
			Mesh = ShapeMesh(s, rot),
			MaterialOverride = BrushMat(col, onTop), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			// shrunk about the cell centre
			Transform = new Godot.Transform3D(Godot.Basis.Identity.Scaled(Godot.Vector3.One * cell * scale),
				(ShipGeometry.V(c) + Godot.Vector3.One * 0.5f) * cell - Godot.Vector3.One * 0.5f * cell * scale),
		};
	}
}
