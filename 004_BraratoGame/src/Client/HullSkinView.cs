/*
 * Turns hull-skin results into drawable geometry. Piece geometry goes into a shared static vertex
 * cache, filled from a baked cache, a stamped disk cache, worker-side GLB parsing, or main-thread
 * scene loads. Request builds the results on a worker, and ProcessStep holds a result in _waiting
 * until its pieces are cached, then StartMerge runs Prepare on a worker to merge pieces into
 * 40-unit chunks per material. Commit turns the changed chunks and the proxy into enumerators in
 * _pending, which Drain steps under a per-frame budget. Each request bumps _version, and every
 * deferred callback checks it, so older work never commits over newer. The same file also handles
 * paint remapping, ray picking, room clipping and shader warm-up.
 */
using System.Diagnostics;
using System.IO;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client;

/// <summary>The ship's hull skin, rendered from <see cref="Brarato.Game.Sim.HullSkin"/> results: chunked, paint-tinted
/// geometry, a scorch overlay on pieces whose covered faces lost their intact exposure, and a far proxy shell. Skins arrive
/// from a worker thread and are applied progressively, so a ship switch costs the main thread a few milliseconds instead
/// of a hitch while geometry generates.</summary>
public partial class HullSkinView : Node3D
{
	public const float ChunkCells = 16f;
	public const float LodDistance = 180f; // near chunks hand off to their LOD1 meshes here
	public const float ProxyDistance = 800f; // LOD1 hands off to the proxy shell here
	/// <summary>
	/// Milliseconds per frame that ProcessStep hands to both the warm slice and Drain; each can run
	/// past it by one step, because the budget is checked only between steps.
	/// </summary>
	public const double UploadBudgetMs = 2d;

	public HullSkinView() { }

	private static readonly Dictionary<string, Surf[]?> Cache = [];
	private static readonly object CacheLock = new();
	/// <summary>
	/// Starts at MaxValue so the first processed frame always differs from it, which lets that
	/// frame run a warm slice.
	/// </summary>
	private static ulong _warmFrame = ulong.MaxValue; // one warm slice per process frame
	/// <summary>
	/// Key materials indexed by the zone byte of a ProcMesh triangle, so their order must match the
	/// zone numbering used by ProcSurfs and Raycast (3 is nav). Only their ResourceName matters:
	/// Painted maps each name to the real material.
	/// </summary>
	private static readonly Material[] EnvZoneKeys =
	{
		new StandardMaterial3D { ResourceName = "FR_Env_Plate" },
		new StandardMaterial3D { ResourceName = "FR_Env_Trim" },
		new StandardMaterial3D { ResourceName = "FR_Env_Accent" },
		new StandardMaterial3D { ResourceName = "FR_Env_Nav" },
		new StandardMaterial3D { ResourceName = "FR_Env_Scorch" },
		new StandardMaterial3D { ResourceName = "FR_Env_Glow" },
		new StandardMaterial3D { ResourceName = "FR_Env_Grille" },
		new StandardMaterial3D { ResourceName = "FR_Env_Heat" },
	};
	public static bool PaintKit { get; set; } = true; // --hull-v1 turns it off: the materials as exported
	/// <summary>
	/// Painted materials keyed by palette key and material name, locked on the dictionary itself
	/// because Prepare calls Painted from workers.
	/// </summary>
	private static readonly Dictionary<(ulong Key, string Mat), Material> PaintCache = [];
	/// <summary>
	/// Paths waiting to be loaded on the main thread, a few per frame, by WarmStep.
	/// </summary>
	private static readonly Queue<string> WarmQueue = [];
	/// <summary>
	/// Every path Prepewarm ever queued. Its being non-empty is what stops Prewarm from queuing
	/// twice, and LoadScene uses it to decide whether to ask the threaded loader first.
	/// </summary>
	private static readonly HashSet<string> Warmed = [];
	/// <summary>
	/// Piece name to its local bounds; a stored null means no geometry was found.
	/// </summary>
	private static readonly Dictionary<string, Aabb?> BoundsCache = [];
	/// <summary>
	/// Material lookup shared by ParseGlb (keyed by bare material name) and LoadCacheFile (keyed by
	/// "path:" plus the serialized key). Both resolve under this lock.
	/// </summary>
	private static readonly Dictionary<string, Material?> MatByName = [];
	/// <summary>
	/// Placeholder for surfaces without a material, so they can still key a merge buffer; Finish
	/// turns it back into a null surface material.
	/// </summary>
	private static readonly Material ProxyMaterialKey = new StandardMaterial3D { ResourceName = "FR_Missing" };

	/// <summary>Palette the skin is painted with; part of every chunk's hash, so a change repaints on the next apply.</summary>
	public HullPaint Paint { get; set; } = HullPaint.Default;
	/// <summary>
	/// Live chunks keyed by 40-unit chunk cell and scorch flag: the content hash that Prepare
	/// compares against, the near and LOD1 instances, and the near surface count that DrawCalls
	/// adds up.
	/// </summary>
	private readonly Dictionary<(Vector3I Chunk, bool Scorch), (ulong Hash, MeshInstance3D Near, MeshInstance3D? Far, int Count)> _chunks = [];
	private readonly Dictionary<(Vector3I Chunk, bool Scorch), IEnumerator<bool>> _pending = []; // sliced uploads, drained under a frame budget
	/// <summary>
	/// Key of the proxy shell's entry in _pending; Commit leaves it out when pruning pending
	/// uploads for chunks that vanished.
	/// </summary>
	private static readonly Godot.Vector3I ProxyKey = new(int.MinValue, int.MinValue, int.MinValue);

	/// <summary>The last committed result, for live queries (raycast).</summary>
	public HullSkin.Result? Last { get; private set; }

	public int GroupsRebuilt { get; private set; } // chunks with new geometry this commit

	private static Godot.ShaderMaterial? _scorch;
	private static StandardMaterial3D? _proxyMat;

	/// <summary>Surfaces in the near chunk meshes.</summary>
	public int DrawCalls => _chunks.Values.Sum(c => c.Count);

	/// <summary>
	/// One draw when a proxy shell exists, none otherwise.
	/// </summary>
	public int DrawCallsFar => _proxy != null ? 1 : 0;
	/// <summary>
	/// Surface count summed once per distinct 20-unit cell and piece name, as Prepare computes it
	/// from cached geometry.
	/// </summary>
	public int LegacyDrawCalls { get; private set; }
	/// <summary>
	/// Number of pieces in the last committed result that got the scorch overlay.
	/// </summary>
	public int Scorched { get; private set; }
	public int ChunkCount => _chunks.Count;
	/// <summary>Hides the mesh chunks containing/near a point in the ship's local space (room interiors); returns how many were cut.</summary>
	public int HideAround(Godot.Vector3 shipLocalPoint, float radius = 1f)
	{
		// A non-negative radius also turns eye-inside mode on, and ShowAllChunks passes -1 to turn
		// it off and unhide every chunk. The test grows each near mesh's bounds by the radius, and
		// the LOD1 instance follows its near instance. A chunk whose mesh is null is never hidden.
		int n = 0;
		InsideView = radius >= 0;
		foreach (var (_, m, w, _) in _chunks.Values)
		{
			bool hide = radius >= 0 && m.Mesh?.GetAabb().Grow(radius).HasPoint(shipLocalPoint) == true;
			m.Visible = !hide;
			if (w != null) w.Visible = !hide;
			n += hide ? 1 : 0;
		}
		return n;
	}

	/// <summary>Eyes-inside mode: passes <c>inside_view</c> to every chunk's shader instance. Cheap to toggle — nothing regenerates.</summary>
	public bool InsideView
	{
		// Toggling only sets the instance uniform that the env shader reads; chunks created later
		// pick up the current value in ApplyChunk.
		get => _insideView;
		set
		{
			// Unchanged values return early, so calling HideAround every frame does not touch
			// every instance.
			if (_insideView == value) return;
			_insideView = value;
			foreach (var (_, m, w, _) in _chunks.Values)
			{
				m.SetInstanceShaderParameter("inside_view", value);
				w?.SetInstanceShaderParameter("inside_view", value);
			}
		}
	}
	private bool _insideView;

	public void ShowAllChunks() => HideAround(Godot.Vector3.Zero, -1f);

	public float VisibilityRangeEnd
	{
		get => _rangeEnd;
		// Also forwards the value to a live proxy. A proxy built later reads _rangeEnd when
		// ApplyProxy creates it; in Godot, 0 (the default) sets no far limit.
		set { _rangeEnd = value; if (_proxy != null) _proxy.VisibilityRangeEnd = value; }
	}
	private float _rangeEnd; // far end of the proxy shell

	/// <summary>Main-thread ms the skin class spent on requests.</summary>
	public static double MainThreadMs { get; private set; }
	public static double MainThreadMaxMs { get; private set; }

	/// <summary>
	/// Adds the time elapsed since the Stopwatch timestamp to the running total and keeps the
	/// largest single request.
	/// </summary>
	private static void Account(long t0)
	{
		var ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
		MainThreadMs += ms;
		MainThreadMaxMs = Math.Max(MainThreadMaxMs, ms);
	}

	/// <summary>
	/// _waitFrame is the frame in which ProcessStep last loaded a missing piece on the main thread.
	/// The warm slice skips that frame and the next: a load on frame 100 means warming resumes on
	/// frame 102.
	/// </summary>
	private static ulong _firstRequestMs, _waitFrame;
	private static bool _summaryDone;
	private static int _requests;
	/// <summary>
	/// Exposure of the full hull with every module present, reused while requests keep passing the
	/// same Blueprint object with the same module count.
	/// </summary>
	private (Blueprint Base, int BlueprintModuleCount, HashSet<(Int3 C, Int3 S)> Exp)? _intact; // intact-hull exposure of the last blueprint
	/// <summary>
	/// A finished result whose pieces may not all be cached yet; ProcessStep starts the merge once
	/// they are.
	/// </summary>
	private (HullSkin.Result R, HashSet<(Int3 C, Int3 S)> Exp, int Ver)? _waiting; // built, waiting for geometry

	/// <summary>Picking surface: the nearest skin triangle in ship-local space (ray dir must be normalized). False on a hit-free ray.</summary>
	public bool Raycast(Vector3 from, Vector3 dir, float maxDist, out Vector3 hit, out Vector3 normal)
	{
		// Without a committed result the ray misses, with both outputs left at zero.
		hit = normal = Vector3.Zero;
		var r = Last;
		return r != null && Raycast(r, from, dir, maxDist, out hit, out normal);
	}

	/// <summary>Ray against an arbitrary skin result: procedural pieces only, each box-rejected first, nav-light triangles skipped.</summary>
	public static bool Raycast(HullSkin.Result r, Vector3 from, Vector3 dir, float maxDist, out Vector3 hit, out Vector3 normal)
	{
		// Each procedural piece is tested in its own space. Because the inverse transform is
		// affine, a point at t along the local ray maps back to from + dir * t. So t, best and
		// maxDist stay in ship units even when the piece is scaled. Kit GLB pieces never register
		// a hit.
		normal = Vector3.Zero;
		hit = Vector3.Zero;
		var best = maxDist;
		var found = false;
		foreach (var p in r.Pieces)
		{
			// Skips pieces that are not procedural, or that have no procedural mesh under their
			// name.
			if (!HullSkin.IsProcPiece(p.Name) || !HullSkin.ProcMeshes.TryGetValue(p.Name, out var pm)) continue;
			// coarse reject: this piece's local box against the ray
			var local = p.Xform.AffineInverse();
			var o = local * from;
			var d = local.Basis * dir;
			// Boxes are computed once per piece name. Passing the current best as the limit drops
			// boxes that lie entirely beyond the nearest hit so far.
			if (!RayBox(o, d, ProcBoxes.GetOrAdd(p.Name, _ => BoxOf(pm)), best))
				continue;
			for (var ti = 0; ti < pm.N.Count; ti++)
			{
				// Zone and N hold one entry per triangle, while V holds three vertices per
				// triangle.
				if (pm.Zone[ti] == 3) continue; // nav lights
				var a = pm.V[ti * 3]; var b = pm.V[ti * 3 + 1]; var c = pm.V[ti * 3 + 2];
				// The small lower bound rejects hits at the ray origin itself, such as a ray cast
				// from a surface.
				if (!RayTri(o, d, a, b, c, out var t) || t <= 0.0001f || t >= best) continue;
				best = t;
				found = true;
				hit = from + dir * t;
				// Normals map by the inverse transpose so they stay perpendicular under
				// non-uniform scale. They are then flipped to face the ray, which gives
				// double-sided triangles a normal pointing back at the viewer.
				var nn = (p.Xform.Basis.Inverse().Transposed() * pm.N[ti]).Normalized();
				normal = nn.Dot(dir) > 0f ? -nn : nn;
			}
		}
		return found;
	}

	private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Aabb> ProcBoxes = new(StringComparer.Ordinal);
	private static Aabb BoxOf(ProcMesh pm)
	{
		// An empty mesh gives a zero-size box at the origin. The final grow keeps flat pieces from
		// having a zero-thickness box that a ray could slip past.
		if (pm.V.Count == 0) return default;
		var b = new Aabb(pm.V[0], Vector3.Zero);
		foreach (var v in pm.V)
			b = b.Expand(v);
		return b.Grow(0.01f);
	}
	public static bool RayBox(Vector3 o, Vector3 d, Aabb box, float maxT)
	{
		// Slab test. Each axis narrows the interval [tMin, tMax], starting at [0, maxT], so boxes
		// behind the origin or beyond maxT fail. Example: o.x = -2, d.x = 1 and a box from 0 to 1
		// give t1 = 2 and t2 = 3. An axis the ray runs parallel to only requires the origin to lie
		// inside that slab.
		var tMin = 0f;
		var tMax = maxT;
		for (var i = 0; i < 3; i++)
		{
			var o1 = o[i];
			var d1 = d[i];
			var min = box.Position[i];
			var max = box.End[i];
			if (Mathf.Abs(d1) < 1e-9f)
			{
				if (o1 < min || o1 > max) return false;
				continue;
			}
			var t1 = (min - o1) / d1;
			var t2 = (max - o1) / d1;
			if (t1 > t2) (t1, t2) = (t2, t1);
			tMin = Mathf.Max(tMin, t1);
			tMax = Mathf.Min(tMax, t2);
			if (tMin > tMax) return false;
		}
		return true;
	}

	private static bool RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
	{
		// Möller–Trumbore intersection with u and v as barycentric weights. Taking the absolute
		// value of the determinant makes triangles double-sided. The returned t is in units of d's
		// length, so a scaled local ray still yields ship-space distances.
		t = 0f;
		var e1 = b - a;
		var e2 = c - a;
		var h = d.Cross(e2);
		var det = e1.Dot(h);
		if (Mathf.Abs(det) < 1e-9f) return false;
		var inv = 1f / det;
		var s = o - a;
		var u = s.Dot(h) * inv;
		if (u < 0f || u > 1f) return false;
		var q = s.Cross(e1);
		var v = d.Dot(q) * inv;
		if (v < 0f || u + v > 1f) return false;
		t = e2.Dot(q) * inv;
		return true;
	}

	/// <summary>Begins applying a skin result to the ship. Geometry builds on a worker thread; scene mutation and upload
	/// stay on the main thread, a slice per frame. A newer request supersedes in-flight work.</summary>
	/// <param name="alive">Modules still standing; null for all.</param>
	/// <param name="sync">Build and apply immediately on the calling thread (headless sims / deterministic tests).</param>
	public void Request(Blueprint bp, ModuleCatalog cat, HashSet<int>? alive, HullKit kit, bool sync)
	{
		// Timing covers the whole request, so MainThreadMs includes the synchronous path. A forced
		// shaping from the command line is applied to a clone, which leaves the caller's blueprint
		// unchanged.
		var t0 = Stopwatch.GetTimestamp();
		ReadArgs();
		if (_forcedShaping is { } s && bp.HullShaping != s) { bp = bp.Clone(); bp.HullShaping = s; }
		_requests++;
		if (_firstRequestMs == 0) _firstRequestMs = Godot.Time.GetTicksMsec();
		try { RequestImpl(bp, cat, alive, kit, sync); }
		finally { Account(t0); }
	}

	private void RequestImpl(Blueprint bp, ModuleCatalog cat, HashSet<int>? alive, HullKit kit, bool sync)
	{
		// Bumping _version first makes every deferred callback of an older request drop its work.
		var ver = ++_version;
		var aliveArr = alive?.ToArray();
		if (!GameAssets.Headless)
		{
			Prewarm(kit);
			// Keeps processing on, so the queued pieces warm even before the new result arrives.
			SetProcess(true); // tail warming
		}
		// The intact exposure depends only on the blueprint, so it is rebuilt only when the object
		// or its module count changes.
		var sameHull = _intact is { } c && ReferenceEquals(c.Base, bp) && c.BlueprintModuleCount == bp.Modules.Count;
		if (sync || GameAssets.Headless)
		{
			// The intact build passes null for alive and false as the last flag; the live build
			// passes the standing modules and true.
			if (!sameHull)
				_intact = (bp, bp.Modules.Count, HullSkin.Build(bp, cat, null, kit, false).Exposed);
			Apply(HullSkin.Build(bp, cat, aliveArr, kit, true), _intact!.Value.Exp);
			return;
		}
		// Both builds run on the thread pool, and the intact one is skipped when it is already
		// known. The copied module count, taken here, records the count this exposure belongs to.
		var knownExp = sameHull ? _intact!.Value.Exp : null;
		var hullN = bp.Modules.Count;
		Task.Run(() => (Exp: knownExp ?? HullSkin.Build(bp, cat, null, kit, false).Exposed,
			Res: HullSkin.Build(bp, cat, aliveArr, kit, true))).ContinueWith(t =>
		{
			// On failure it logs and keeps any earlier waiting result and the committed skin.
			if (!t.IsCompletedSuccessfully) { Log.Warn("hull", "generation failed: " + t.Exception?.InnerException?.Message); return; }
			Callable.From(() =>
			{
				// Runs on the main thread through CallDeferred. A freed node or a newer request
				// discards the result.
				if (!GodotObject.IsInstanceValid(this) || ver != _version) return;
				_intact = (bp, hullN, t.Result.Exp);
				_waiting = (t.Result.Res, t.Result.Exp, ver);
				SetProcess(true); // warm queue + pending-geometry watch
			}).CallDeferred();
		});
	}

	private void StartMerge(HullSkin.Result result, HashSet<(Int3 C, Int3 S)> intact, int ver)
	{
		// Existing hashes, the proxy hash and the palette are copied on the main thread, so the
		// worker in Prepare never reads _chunks. A failed Prepare is dropped without a log, and
		// the previous geometry stays up.
		var existing = _chunks.ToDictionary(k => k.Key, k => k.Value.Hash);
		var proxyHash = _proxyHash;
		var paint = Paint;
		_ = Task.Run(() => Prepare(result, intact, existing, proxyHash, paint)).ContinueWith(p =>
		{
			if (p.IsCompletedSuccessfully)
				Callable.From(() =>
				{
					if (GodotObject.IsInstanceValid(this) && ver == _version)
						Commit(result, p.Result, sliced: true);
				}).CallDeferred();
		});
	}

	/// <summary>
	/// Created once and shared by every scorched chunk. As an unshaded overlay that never writes
	/// depth, it darkens the surface under it. The soot pattern averages two world-space grids, at
	/// 3 and 9 cells per unit, and the opacity ranges from 0.55 to 0.9.
	/// </summary>
	private static Godot.ShaderMaterial ScorchMaterial =>
		_scorch ??= new Godot.ShaderMaterial
		{
			// World-space hash noise: a dark, patchy soot overlay.
			Shader = new Godot.Shader
			{
				Code = """
					shader_type spatial;
					render_mode blend_mix, depth_draw_never, unshaded;
					float h(vec3 p) { return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719))) * 43758.5453); }
					void fragment() {
					    vec3 wp = (INV_VIEW_MATRIX * vec4(VERTEX, 1.0)).xyz;
					    float n = h(floor(wp * 3.0)) * 0.5 + h(floor(wp * 9.0)) * 0.5;
					    ALBEDO = mix(vec3(0.03, 0.025, 0.02), vec3(0.25, 0.12, 0.05), n * 0.3);
					    ALPHA = 0.55 + 0.35 * n;
					}
					""",
			},
		};

	// Vertex-coloured material of the far proxy shell.
	private static StandardMaterial3D ProxyMaterial =>
		_proxyMat ??= new StandardMaterial3D
		{
			VertexColorUseAsAlbedo = true,
			VertexColorIsSrgb = true,
			Roughness = 0.6f,
			Metallic = 0.25f,
			ResourceName = "FR_HullProxy",
		};
	private Godot.MeshInstance3D? _proxy;
	private ulong _proxyHash;
	private int _version; // every request bumps this; stale async work checks it

	private static string PiecePath(string name) => HullSkin.IsProcPiece(name) ? "proc://" + name : HullKit.Default?.ByName.GetValueOrDefault(name)?.File ?? "res://assets/hull/" + name + ".glb";
	private static string LodPath(string name) => HullSkin.IsProcPiece(name) ? "proc://" + name : "res://assets/hull/lod/" + name + "_lod1.glb";

	private static Surf[]? Get(string path)
	{
		// Any path already cached is returned even when its value is null. Procedural surfaces are
		// built lazily here, under the lock. Every other uncached path returns null without
		// loading, so callers must run EnsureCache first.
		lock (CacheLock)
		{
			if (Cache.TryGetValue(path, out var s)) return s;
			if (!path.StartsWith("proc://", StringComparison.Ordinal)) return null;
			return HullSkin.ProcMeshes.TryGetValue(path[7..], out var pm) ? Cache[path] = ProcSurfs(pm) : null;
		}
	}

	/// <summary>Procedural geometry → one surface per env zone (plate, trim, accent, nav, scorch, glow, grille, heat),
	/// tinted from the default paint.</summary>
	private static Surf[] ProcSurfs(ProcMesh pm)
	{
		// One surface per zone that has triangles, so at most eight. Triangles are unshared: three
		// vertices per triangle share its face normal, and the index buffer is just 0..n-1. The
		// colours here are only the proxy tint, since Painted picks the drawn material by the
		// key's ResourceName. Tangents and UVs are left null, and Append fills in defaults.
		var list = new List<Surf>();
		for (byte z = 0; z < EnvZoneKeys.Length; z++)
		{
			var v = new List<Godot.Vector3>(); var n = new List<Godot.Vector3>();
			for (var i = 0; i < pm.Zone.Count; i++)
				if (pm.Zone[i] == z)
					for (var k = 0; k < 3; k++) { v.Add(pm.V[i * 3 + k]); n.Add(pm.N[i]); }
			if (v.Count == 0) continue;
			var albedo = z switch
			{
				2 => HullPaint.Default.Accent,     // accent-coloured paint stripe
				3 or 5 => new Godot.Color(0.9f, 0.1f, 0.08f, 1f),   // nav red and glow share the constant red
				7 => new Godot.Color(1f, 0.35f, 0.12f, 1f),         // heat glow orange
				6 => new Godot.Color(0.08f, 0.085f, 0.09f, 1f),     // grille: dark
				1 => HullPaint.Default.Base * 0.62f,                // trim band: the recess tone
				_ => HullPaint.Default.Base,                        // plate: the paint default
			};
			list.Add(new Surf(EnvZoneKeys[z], albedo with { A = 1f }, v.ToArray(), n.ToArray(), null, null,
				Enumerable.Range(0, v.Count).ToArray()));
		}
		return list.ToArray();
	}

	/// <summary>The painted env zones: plate in the base colour, trim in its recess tone, accent in the accent colour.</summary>
	private static Material EnvPlate(string name, HullPaint paint)
	{
		// Trim is the base colour at 62%, matching the trim tint in ProcSurfs and Prepare's proxy.
		// Every env material shares the one shader and differs only in its parameters.
		var c = name switch
		{
			"FR_Env_Accent" => paint.Accent,
			"FR_Env_Trim" => paint.Base * 0.62f,
			_ => paint.Base,
		};
		var m = new ShaderMaterial
		{
			ResourceName = name,
			// Double-sided; with the eye inside (inside_view) the back faces are dropped, so the shell's inner side never hides a room.
			Shader = _envShader ??= new Godot.Shader
			{
				Code = """
					shader_type spatial;
					render_mode cull_disabled;
					instance uniform bool inside_view = false;
					uniform vec4 albedo : source_color = vec4(1.0);
					uniform float metallic = 0.6;
					uniform float roughness = 0.5;
					void fragment() {
					    if (inside_view && !FRONT_FACING) { discard; }
					    ALBEDO = albedo.rgb;
					    METALLIC = metallic;
					    ROUGHNESS = roughness;
					}
					""",
			},
		};
		m.SetShaderParameter("albedo", c with { A = 1f });
		m.SetShaderParameter("metallic", name == "FR_Env_Accent" ? 0.35f : 0.6f);
		m.SetShaderParameter("roughness", 0.5f);
		return m;
	}

	/// <summary>Zone material keys → paint: hull/armor/paint families take the base or secondary colour, accents the accent colour,
	/// mech/frame/grime/hazard fixed tones; env zones get their own materials. Cached per (palette key, material name); originals untouched.</summary>
	private static Material Painted(Material key, HullPaint paint)
	{
		// The legacy factor sorts names into groups. Positive values scale the base colour, -1
		// takes the accent, -2 takes fixed tones, and 0 (any other name) returns the key unchanged
		// and uncached. The kill switch still paints env names, because their keys are bare
		// placeholders with nothing exported to show.
		var name = key.ResourceName;
		if (!PaintKit && !name.StartsWith("FR_Env_", StringComparison.Ordinal)) return key; // kill switch: materials as exported
		var legacy = name switch
		{
			"FR_Hull" => 1f,
			"FR_Armor" => 0.82f,
			"FR_Olive" or "FR_Paint2" or "FR_Tan" => 1.22f,
			"FR_Paint_Red" => -1f,
			"FR_Mech" or "FR_Frame" or "FR_Grime" or "FR_Hazard" => -2f,
			_ => 0f,
		};
		var env = name.StartsWith("FR_Env_", StringComparison.Ordinal);
		if (legacy == 0 && !env) return key;
		lock (PaintCache)
		{
			// Each palette key builds each name once. All chunks and threads then share that
			// instance, which lets Append merge every piece using it into one buffer.
			if (PaintCache.TryGetValue((paint.Key, name), out var hit)) return hit;
			Material m;
			// All palettes share the one scorch material.
			if (name == "FR_Env_Scorch") m = ScorchMaterial;
			else if (name is "FR_Env_Grille" or "FR_Env_Heat")
			{
				var path = name == "FR_Env_Grille" ? "res://assets/materials/FR_Grille.tres" : "res://assets/materials/FR_Emit_Heat.tres";
				m = (ResourceLoader.Exists(path) ? ResourceLoader.Load<Material>(path, null, ResourceLoader.CacheMode.Reuse) : null)
					?? (name == "FR_Env_Grille" ? new StandardMaterial3D { ResourceName = name, AlbedoColor = new Godot.Color(0.07f, 0.075f, 0.08f, 1f), Metallic = 0.6f, Roughness = 0.55f }
					: new StandardMaterial3D { ResourceName = name, AlbedoColor = new Godot.Color(0.3f, 0.08f, 0.02f, 1f), EmissionEnabled = true, Emission = new Godot.Color(1f, 0.35f, 0.12f, 1f), EmissionEnergyMultiplier = 3f });
			}
			else if (name == "FR_Env_Glow") m = new StandardMaterial3D { ResourceName = name, AlbedoColor = (paint.Glow * 0.2f) with { A = 1f }, EmissionEnabled = true, Emission = paint.Glow, EmissionEnergyMultiplier = 3.2f, Roughness = 0.4f };
			else if (name == "FR_Env_Nav") m = new StandardMaterial3D { ResourceName = name, AlbedoColor = (paint.Nav * 0.25f) with { A = 1f }, EmissionEnabled = paint.NavLights, Emission = paint.Nav, EmissionEnergyMultiplier = 6f };
			else if (env) m = EnvPlate(name, paint);
			else
			{
				// Duplicates the exported material, so the resource on disk stays as exported. The
				// cast requires these named materials to be BaseMaterial3D.
				var p = (BaseMaterial3D)key.Duplicate();
				p.ResourceName = name;
				if (legacy == -2)
				{
					p.AlbedoColor = name switch
					{
						"FR_Grime" => new Godot.Color(0.35f, 0.36f, 0.4f, 0.5f),
						"FR_Hazard" => new Godot.Color(paint.Accent.R * 1.3f, paint.Accent.G * 1.3f, paint.Accent.B * 1.3f, 1f),
						_ => new Godot.Color(0.5f, 0.52f, 0.55f, 1f),
					};
				}
				else
				{
					// Examples: FR_Olive with a secondary colour gives secondary × 1.12, and
					// without one gives base × 1.22. FR_Armor gives the secondary as is, or base ×
					// 0.82. FR_Hull is base × 1, and FR_Paint_Red is the accent.
					var c = legacy < 0 ? paint.Accent
						: paint.Secondary is { } s1 && name is "FR_Armor" or "FR_Paint2" or "FR_Tan" or "FR_Olive"
							? s1 * (legacy > 1 ? 1.12f : 1f) // secondary tone, brighter on the 1.22 family
							: paint.Base * legacy;
					p.AlbedoColor = c with { A = 1f };
					p.Metallic = legacy < 0 ? 0.35f : 0.6f; // accents less metallic
				}
				m = p;
			}
			return PaintCache[(paint.Key, name)] = m;
		}
	}

	private static Godot.Shader? _envShader;

	/// <summary>Optional hull panel detail textures (albedo, normal, ORM); looked up once, null when any is missing.</summary>
	private static (Texture2D Albedo, Texture2D Normal, Texture2D Orm)? DetailTextures()
	{
		if (_detailTried) return _detail;
		_detailTried = true;
		const string dir = "res://assets/textures/";
		string[] stems = ["fr_hullpanel_albedo", "fr_hullpanel_normal", "fr_hullpanel_orm"];
		if (!stems.All(s => ResourceLoader.Exists(dir + s + ".png")))
			return null;
		var t = stems.Select(s => ResourceLoader.Load<Texture2D>(dir + s + ".png", null, ResourceLoader.CacheMode.Reuse)).ToArray();
		if (t is [not null, not null, not null])
			_detail = (t[0], t[1], t[2]);
		return _detail;
	}

	private static (Texture2D Albedo, Texture2D Normal, Texture2D Orm)? _detail;
	private static bool _detailTried;

	private static void EnsureCache(HullSkin.Result r) =>
		EnsureCache(r.Pieces.Select(p => p.Name).Distinct().SelectMany(n => new[] { PiecePath(n), LodPath(n) }));

	/// <summary>Pulls queued pieces into the cache within a time budget; waits while the worker parse runs or a threaded load is in flight.</summary>
	private static void WarmStep(double budgetMs)
	{
		// The budget is checked before each path, so one slow load can overrun it. The whole slice
		// waits while the worker parse runs, so the main thread never loads a path the worker is
		// about to fill. Paths already cached are dropped without cost.
		var t0 = Stopwatch.GetTimestamp();
		while (WarmQueue.Count > 0 && Stopwatch.GetElapsedTime(t0).TotalMilliseconds < budgetMs)
		{
			if (!CpuWarmDone) return;
			var path = WarmQueue.Peek();
			bool cached;
			lock (CacheLock) cached = Cache.ContainsKey(path);
			if (cached)
			{
				WarmQueue.Dequeue();
				continue;
			}
			// When the head path's threaded load is still running, the slice stops and leaves it
			// queued, rather than waiting on it this frame.
			if (ResourceLoader.LoadThreadedGetStatus(path) == ResourceLoader.ThreadLoadStatus.InProgress) return;
			WarmQueue.Dequeue();
			EnsureCache([path]);
		}
	}

	private static void EnsureCache(IEnumerable<string> paths)
	{
		foreach (var path in paths)
			Load(path);

		static void Load(string path)
		{
			lock (CacheLock)
				if (Cache.TryGetValue(path, out var have) && (have != null || !path.StartsWith("builtin://", StringComparison.Ordinal)))
					return;
			if (path.StartsWith("proc://", StringComparison.Ordinal))
			{
				Get(path);
				return;
			}
			if (path.StartsWith("builtin://", StringComparison.Ordinal))
			{
				var built = BuiltinSurfs(path["builtin://".Length..]);
				lock (CacheLock) Cache[path] = built;
				return;
			}
			// Main-thread path: each surface takes the node's override material for its slot when
			// there is one, otherwise the mesh's own material. A scene without a mesh caches null.
			var (mesh, overrides) = LoadScene(path);
			Surf[]? surfs = null;
			if (mesh != null)
			{
				surfs = new Surf[mesh.GetSurfaceCount()];
				for (var i = 0; i < surfs.Length; i++)
					surfs[i] = MakeSurf(overrides.GetValueOrDefault(i) ?? mesh.SurfaceGetMaterial(i), mesh.SurfaceGetArrays(i));
			}
			lock (CacheLock) Cache[path] = surfs;
		}

		// First mesh in the piece's scene, with its surface material overrides.
		static (Mesh? Mesh, Dictionary<int, Material> Overrides) LoadScene(string path)
		{
			// Reads the packed scene's node properties without instancing it. When this path was
			// queued and its threaded load is running or done, it takes that result, which waits
			// for the load to finish. Otherwise it falls back to a cached blocking load.
			var overrides = new Dictionary<int, Material>();
			PackedScene? scene = null;
			var threaded = Warmed.Contains(path);
			if (threaded)
			{
				var status = ResourceLoader.LoadThreadedGetStatus(path);
				threaded = status is ResourceLoader.ThreadLoadStatus.InProgress or ResourceLoader.ThreadLoadStatus.Loaded;
			}
			if (threaded) scene = ResourceLoader.LoadThreadedGet(path) as PackedScene;
			scene ??= ResourceLoader.Exists(path) ? ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse) : null;
			var state = scene?.GetState();
			if (state == null) return (null, overrides);
			for (var node = 0; node < state.GetNodeCount(); node++)
			{
				Mesh? mesh = null;
				for (var prop = 0; prop < state.GetNodePropertyCount(node); prop++)
				{
					string propName = state.GetNodePropertyName(node, prop);
					if (propName == "mesh")
						mesh = state.GetNodePropertyValue(node, prop).As<Mesh>();
					else if (propName.StartsWith("surface_material_override/", StringComparison.Ordinal) && int.TryParse(propName.AsSpan(26), out var slot)
						&& state.GetNodePropertyValue(node, prop).As<Material>() is { } mat)
						overrides[slot] = mat;
				}
				if (mesh != null) return (mesh, overrides);
				// Overrides belong to the node that owns the mesh, so a node without a mesh
				// discards the ones it collected.
				overrides.Clear();
			}
			return (null, overrides);
		}
	}

	/// <summary>Starts the worker parse and queues every kit piece (and its LOD) for main-thread warming, once.</summary>
	public static void Prewarm(HullKit kit)
	{
		// The worker parse starts once per process. The queue is filled only on the first call, in
		// ordinal name order, so the main thread warms pieces in a fixed order.
		CpuWarm(kit);
		if (Warmed.Count > 0) return;
		foreach (var name in kit.ByName.Keys.Order(StringComparer.Ordinal))
			foreach (var path in new[] { PiecePath(name), LodPath(name) })
			{
				Warmed.Add(path);
				WarmQueue.Enqueue(path);
			}
	}

	/// <summary>Bounds of a piece in its own space, loading it if needed; null when it has no geometry.</summary>
	public static Aabb? LocalBounds(string name)
	{
		// May load the piece's scene on the calling thread. A piece without geometry caches null,
		// and later calls return that null without retrying.
		lock (BoundsCache)
			if (BoundsCache.TryGetValue(name, out var known)) return known;
		EnsureCache([PiecePath(name)]);
		Aabb? box = null;
		var surfs = Get(PiecePath(name));
		if (surfs != null)
			foreach (var v in surfs.SelectMany(s => s.V))
				box = box is { } b ? b.Expand(v) : new Aabb(v, Vector3.Zero);
		lock (BoundsCache) BoundsCache[name] = box;
		return box;
	}

	private static Aabb? CachedBounds(string name)
	{
		// Never loads anything, so it is usable from Prepare on a worker. It only sees geometry
		// already in the cache, and it recomputes rather than trusting a stored null.
		lock (BoundsCache)
			if (BoundsCache.TryGetValue(name, out var known) && known.HasValue) return known;
		var surfs = Get(PiecePath(name));
		if (surfs == null) return null;
		Aabb? box = null;
		foreach (var v in surfs.SelectMany(s => s.V))
			box = box is { } b ? b.Expand(v) : new Aabb(v, Vector3.Zero);
		lock (BoundsCache) BoundsCache[name] = box;
		return box;
	}

	private static Transform3D? Fitted(HullPiece p, HashSet<Int3> walkable) =>
		walkable.Count != 0 && CachedBounds(p.Name) is { } local
			? ClipToRooms(p.Xform, local, walkable, HullKit.Default?.Cell ?? 2.5f)
			: p.Xform;

	/// <summary>
	/// Room boxes start this far inside their cell and are 0.04 smaller than it, so a hull piece
	/// may touch a cell's boundary without counting as inside the room.
	/// </summary>
	public const float WalkableMargin = 0.02f; // room box inset

	/// <summary>Shrinks a piece along one axis at a time (up to eight cuts) until its box stays out of every walkable room cell;
	/// null when no cut under 85% of the piece's extent clears it.</summary>
	public static Transform3D? ClipToRooms(Transform3D x, Aabb local, HashSet<Int3> walkable, float cell)
	{
		// Each pass takes the piece's ship-space box and scans every cell it overlaps. For each
		// walkable room it hits, the pass weighs trimming either end of each axis. The cut must be
		// the smallest one found and under 85% of the box's size on that axis. Example: a box from
		// x 0 to 4 hitting a room whose low face is at 3.02 gives cutHigh 0.98, below 3.4. The
		// scale is then (4 − 0.98 − 0.002) / 4 ≈ 0.7545 about pivot 0, and the box ends at 3.018.
		// A box that still touches after eight passes returns null.
		for (var iter = 0; iter < 8; iter++)
		{
			var box = x * local;
			var bestCut = float.MaxValue;
			var face = -1;
			var pivot = 0f;
			var touches = false;
			int x0 = Mathf.FloorToInt(box.Position.X / cell), x1 = Mathf.FloorToInt(box.End.X / cell);
			int y0 = Mathf.FloorToInt(box.Position.Y / cell), y1 = Mathf.FloorToInt(box.End.Y / cell);
			int z0 = Mathf.FloorToInt(box.Position.Z / cell), z1 = Mathf.FloorToInt(box.End.Z / cell);
			for (var i = x0; i <= x1; i++)
				for (var j = y0; j <= y1; j++)
					for (var k = z0; k <= z1; k++)
					{
						if (!walkable.Contains(new Int3(i, j, k))) continue;
						var room = new Aabb(new Vector3(i, j, k) * cell + Vector3.One * WalkableMargin, Vector3.One * (cell - 0.04f));
						if (!room.Intersects(box)) continue;
						touches = true;
						for (var a = 0; a < 3; a++)
						{
							var size = box.Size[a];
							// cutHigh pulls the box's high end back to the room's low face,
							// pivoting on the box's low end; cutLow does the mirror image. Face
							// values 3 to 5 only record which end to keep.
							var cutHigh = box.End[a] - room.Position[a];
							var cutLow = room.End[a] - box.Position[a];
							if (cutHigh < bestCut && cutHigh < size * 0.85f) { bestCut = cutHigh; face = a; pivot = box.Position[a]; }
							if (cutLow < bestCut && cutLow < size * 0.85f) { bestCut = cutLow; face = a + 3; pivot = box.End[a]; }
						}
					}
			if (!touches) return x;
			// Touching rooms with every cut at 85% or more of the size means clipping would
			// destroy the piece, so it is dropped.
			if (face < 0) return null;
			var axis = face % 3;
			var extent = box.Size[axis];
			var scale = Vector3.One;
			scale[axis] = (extent - bestCut - 0.002f) / extent;
			var origin = Vector3.Zero;
			origin[axis] = pivot;
			// A scale about the pivot plane along a ship axis, applied after the piece's own
			// transform; the pivot coordinate stays fixed.
			x = new Transform3D(Basis.FromScale(scale), origin - Basis.FromScale(scale) * origin) * x;
		}
		return null;
	}

	private static Godot.ShaderMaterial? _windowLit;
	private static float _windowDaylight;

	/// <summary>0 at night (windows glow), 1 in daylight (glow fades).</summary>
	public static float WindowDaylight
	{
		get => _windowDaylight;
		set
		{
			// Pushed into the shader only when the window material already exists.
			_windowDaylight = Mathf.Clamp(value, 0f, 1f);
			_windowLit?.SetShaderParameter("daylight", _windowDaylight);
		}
	}

	/// <summary>Lit-window glass: a fake room interior behind the pane (parallax box), warm lamp light, fresnel sheen.</summary>
	public static Godot.ShaderMaterial WindowLit => _windowLit ??= new Godot.ShaderMaterial
	{
		ResourceName = "FR_Window_Lit",
		Shader = new Godot.Shader
		{
			Code = """
				shader_type spatial;
				render_mode cull_back;
				uniform float daylight : hint_range(0.0, 1.0) = 0.0;
				uniform vec3 warm : source_color = vec3(1.0, 0.72, 0.42);
				uniform float depth = 1.6;
				void fragment() {
					vec3 r = -VIEW;
					vec3 ts = vec3(dot(r, TANGENT), -dot(r, BINORMAL), dot(r, NORMAL));
					vec2 p0 = UV * 2.0 - 1.0;
					ts.z = min(ts.z, -0.001);
					float tx = (sign(ts.x) - p0.x) / (abs(ts.x) < 1e-4 ? 1e-4 : ts.x);
					float ty = (sign(ts.y) - p0.y) / (abs(ts.y) < 1e-4 ? 1e-4 : ts.y);
					float tz = -depth / ts.z;
					float t = min(min(tx, ty), tz);
					vec3 hit = vec3(p0, 0.0) + ts * t;
					float d = clamp(-hit.z / depth, 0.0, 1.0);
					vec3 room;
					if (t == ty && ts.y > 0.0) {
						room = warm * (1.4 - d * 0.6);                       // ceiling: lamp light
					} else if (t == ty) {
						room = warm * vec3(0.32, 0.26, 0.22) * (1.0 - d * 0.5); // floor: dark
					} else if (t == tx) {
						room = warm * (0.55 + 0.25 * hit.y) * (1.0 - d * 0.35); // side walls: gradient
					} else {
						room = warm * (0.25 + 0.55 * pow(hit.y * 0.5 + 0.5, 2.0)); // back wall: light pool under the ceiling lamp
						if (hit.y < -0.2 && abs(hit.x - 0.25) < 0.5) { room *= 0.25; } // a bunk/desk silhouette
					}
					room *= 0.85 + 0.15 * (1.0 - d);
					float fres = pow(1.0 - clamp(dot(normalize(VIEW), NORMAL), 0.0, 1.0), 3.0);
					vec2 e = abs(p0);
					float edge = smoothstep(0.7, 1.0, max(e.x, e.y));         // light spill toward the frame
					float streak = smoothstep(0.08, 0.0, abs(p0.x + p0.y * 0.6 - 0.35)) * 0.6; // faint glass reflection streak
					ALBEDO = vec3(0.008, 0.011, 0.016);
					METALLIC = 0.0;
					ROUGHNESS = 0.04;
					SPECULAR = 1.0;
					vec3 glow = (room * 0.45 + warm * edge * 0.12) * (1.0 - fres * 0.9) * mix(1.0, 0.1, daylight);
					EMISSION = glow * 0.8 + vec3(0.03, 0.045, 0.06) * (fres + streak) ;
				}
				""",
		},
	};

	/// <summary>Appends an axis-aligned box (six quads with tangents and planar UVs) to the mesh lists.</summary>
	public static void AddBox(Vector3 min, Vector3 max, List<Vector3> v, List<Vector3> n, List<float> t, List<Vector2> uv, List<int> idx)
	{
		// For each of the six faces, u is the tangent (Right on the up and down faces, Up × face
		// otherwise) and w = face × u. Corners sit at the centre offset by the half-extent along
		// each axis. UVs are planar in the box's own coordinates, one UV unit per 2.5 units around
		// 0.5, so boxes of different sizes keep the same texel scale.
		var center = (min + max) / 2f;
		var half = (max - min) / 2f;
		foreach (var face in new[] { Vector3.Right, Vector3.Left, Vector3.Up, Vector3.Down, Vector3.Back, Vector3.Forward })
		{
			var u = Mathf.Abs(face.Y) > 0.5f ? Vector3.Right : Vector3.Up.Cross(face).Normalized();
			var w = face.Cross(u);
			var start = v.Count;
			foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
			{
				var p = center + face * face.Abs().Dot(half) + u * a * u.Abs().Dot(half) + w * b * w.Abs().Dot(half);
				v.Add(p);
				n.Add(face);
				t.AddRange([u.X, u.Y, u.Z, 1f]);
				uv.Add(new Vector2(p.Dot(u) / 2.5f + 0.5f, p.Dot(w) / 2.5f + 0.5f));
			}
			// Two triangles per face, wound (0, 2, 1) and (0, 3, 2) on the quad corners in the
			// order listed above.
			idx.AddRange([start, start + 2, start + 1, start, start + 3, start + 2]);
		}
	}

	/// <summary>Code-built pieces: the window panel is hull plates around a framed, lit glass pane.</summary>
	private static Surf[] BuiltinSurfs(string name)
	{
		// Only hull_window_panel defines geometry. Any other name yields an empty surface array,
		// which is cached as "no surfaces" rather than null. The panel is four plates around an
		// opening from x −0.6 to 0.6 and z −0.25 to 0.75, a raised frame rim, and the glass
		// sitting below the plate tops at 0.18.
		var boxes = new List<(Material? Mat, Vector3 Min, Vector3 Max)>();
		if (name == "hull_window_panel")
		{
			var hull = Mat("FR_Hull");
			var frame = Mat("FR_Frame");
			boxes.Add((hull, new Vector3(-1.25f, 0f, -1.25f), new Vector3(-0.6f, 0.18f, 1.25f)));
			boxes.Add((hull, new Vector3(0.6f, 0f, -1.25f), new Vector3(1.25f, 0.18f, 1.25f)));
			boxes.Add((hull, new Vector3(-0.6f, 0f, -1.25f), new Vector3(0.6f, 0.18f, -0.25f)));
			boxes.Add((hull, new Vector3(-0.6f, 0f, 0.75f), new Vector3(0.6f, 0.18f, 1.25f)));
			boxes.Add((frame, new Vector3(-0.68f, 0.18f, -0.33f), new Vector3(0.68f, 0.25f, -0.25f)));
			boxes.Add((frame, new Vector3(-0.68f, 0.18f, 0.75f), new Vector3(0.68f, 0.25f, 0.83f)));
			boxes.Add((frame, new Vector3(-0.68f, 0.18f, -0.25f), new Vector3(-0.6f, 0.25f, 0.75f)));
			boxes.Add((frame, new Vector3(0.6f, 0.18f, -0.25f), new Vector3(0.68f, 0.25f, 0.75f)));
			boxes.Add((WindowLit, new Vector3(-0.6f, 0.1f, -0.25f), new Vector3(0.6f, 0.11f, 0.75f)));
		}
		// One surface per material name. Boxes whose material resource is missing group under the
		// empty name and draw with the placeholder key.
		return boxes.GroupBy(b => b.Mat?.ResourceName ?? string.Empty).Select(g =>
		{
			var v = new List<Vector3>();
			var n = new List<Vector3>();
			var t = new List<float>();
			var uv = new List<Vector2>();
			var idx = new List<int>();
			foreach (var (mat, min, max) in g)
			{
				// The glass is a single up-facing quad rather than a box. Its full 0–1 UV spans
				// the pane, which the window shader remaps to −1..1.
				if (mat == WindowLit)
				{
					var start = v.Count;
					var y = max.Y;
					v.AddRange([new Vector3(min.X, y, min.Z), new Vector3(max.X, y, min.Z), new Vector3(max.X, y, max.Z), new Vector3(min.X, y, max.Z)]);
					n.AddRange([Vector3.Up, Vector3.Up, Vector3.Up, Vector3.Up]);
					t.AddRange([1f, 0f, 0f, 1f, 1f, 0f, 0f, 1f, 1f, 0f, 0f, 1f, 1f, 0f, 0f, 1f]);
					uv.AddRange([new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)]);
					idx.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
				}
				else
					AddBox(min, max, v, n, t, uv, idx);
			}
			var first = g.First().Mat;
			// Proxy tint: a fixed warm tone for the glass, otherwise the material colour darkened
			// to 55%.
			var albedo = first == WindowLit ? new Color(0.32f, 0.22f, 0.13f, 1f)
				: first is BaseMaterial3D bm ? bm.AlbedoColor * 0.55f : new Color(0.3f, 0.33f, 0.36f, 1f);
			return new Surf(first, albedo, v.ToArray(), n.ToArray(), t.ToArray(), uv.ToArray(), idx.ToArray());
		}).ToArray();

		// Null when the project lacks the material; Append then uses the placeholder key.
		static Material? Mat(string m) => ResourceLoader.Exists("res://assets/materials/" + m + ".tres")
			? ResourceLoader.Load<Material>("res://assets/materials/" + m + ".tres", null, ResourceLoader.CacheMode.Reuse) : null;
	}

	// Surface arrays (0 vertex, 1 normal, 2 tangent, 4 uv, 12 index) → Surf, with the far-proxy tint of its material.
	private static Surf MakeSurf(Material? mat, Godot.Collections.Array a)
	{
		// Textured materials tint at 55%, and emissive ones tint with their emission colour.
		// FR_Grime gets alpha 0, which makes Prepare leave it out of the proxy shell.
		var albedo = mat is BaseMaterial3D b ? b.AlbedoColor * (b.AlbedoTexture == null ? 1f : 0.55f) : new Color(0.3f, 0.33f, 0.36f, 1f);
		if (mat is BaseMaterial3D { EmissionEnabled: true } e) albedo = e.Emission;
		if (mat?.ResourceName == "FR_Grime") albedo.A = 0f;
		var v = a[0].AsVector3Array();
		// Surfaces without an index array get 0..n-1, so unindexed meshes keep working with
		// Append's index loop.
		return new Surf(mat, albedo, v, a[1].AsVector3Array(),
			a[2].VariantType == Variant.Type.Nil ? null : a[2].AsFloat32Array(),
			a[4].VariantType == Variant.Type.Nil ? null : a[4].AsVector2Array(),
			a[12].VariantType == Variant.Type.Nil ? Enumerable.Range(0, v.Length).ToArray() : a[12].AsInt32Array());
	}

	/// <summary>Reads a piece's GLB directly (thread-safe, no scene instancing); generates tangents where UVs exist without them.</summary>
	private static Surf[]? ParseGlb(string path)
	{
		// Takes the first mesh of the file only. Materials resolve by name to the project's
		// material resource when one exists, otherwise to the embedded one. Because the lookup is
		// cached by name, the first file seen decides the material for that name.
		if (!Godot.FileAccess.FileExists(path)) return null;
		var doc = new GltfDocument();
		var state = new GltfState();
		if (doc.AppendFromFile(path, state) != Error.Ok || state.GetMeshes().Count == 0 || state.GetMeshes()[0].Mesh is not { } mesh)
			return null;
		var surfs = new Surf[mesh.GetSurfaceCount()];
		for (var i = 0; i < surfs.Length; i++)
		{
			var arrays = mesh.GetSurfaceArrays(i);
			if (arrays[2].VariantType == Variant.Type.Nil && arrays[4].VariantType != Variant.Type.Nil)
			{
				var st = new SurfaceTool();
				st.CreateFromArrays(arrays, Mesh.PrimitiveType.Triangles);
				st.GenerateTangents();
				arrays = st.CommitToArrays();
			}
			var matName = mesh.GetSurfaceMaterial(i)?.ResourceName ?? string.Empty;
			Material? mat;
			lock (MatByName)
			{
				if (!MatByName.TryGetValue(matName, out mat))
				{
					var res = "res://assets/materials/" + matName + ".tres";
					mat = MatByName[matName] = matName.Length > 0 && ResourceLoader.Exists(res)
						? ResourceLoader.Load<Material>(res, null, ResourceLoader.CacheMode.Reuse) : mesh.GetSurfaceMaterial(i);
				}
			}
			surfs[i] = MakeSurf(mat, arrays);
		}
		return surfs;
	}

	/// <summary>Fills the vertex cache on a worker: baked build cache first, else the stamped disk cache, then parses what's left.</summary>
	private static void CpuWarm(HullKit kit)
	{
		// Runs once per process, with the paths computed on the calling thread. The order is the
		// baked build cache (not in the editor), then the stamped user cache (only when nothing
		// was baked), then a parse of whatever is still uncached. Entries are added with TryAdd,
		// so anything the main thread cached meanwhile wins. Loading from either cache sets
		// _diskState to 1, so MaybeSaveDiskCache never rewrites it.
		if (_cpuWarm != null) return;
		var paths = kit.ByName.Keys.Order(StringComparer.Ordinal).SelectMany(n => new[] { PiecePath(n), LodPath(n) }).ToArray();
		_cpuWarm = Task.Run(() =>
		{
			var t0 = Stopwatch.GetTimestamp();
			var stamp = CacheStamp(paths);
			int parsed = 0, missing = 0, failed = 0;
			var baked = OS.HasFeature("editor") ? 0 : LoadCacheFile(BakedCachePath, null);
			if (baked > 0)
			{
				_diskState = 1;
				GD.Print($"[hullskin] vertex cache: {baked} pieces baked into the build, {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0} ms");
			}
			var fromDisk = baked > 0 ? 0 : LoadDiskCache(stamp);
			if (fromDisk > 0)
			{
				_diskState = 1;
				GD.Print($"[hullskin] vertex cache: {fromDisk} pieces from {DiskCachePath} in {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0} ms");
			}
			foreach (var path in paths)
			{
				if (!Godot.FileAccess.FileExists(path)) missing++;
				lock (CacheLock)
					if (Cache.ContainsKey(path)) continue;
				try
				{
					var surfs = ParseGlb(path);
					if (surfs != null)
					{
						parsed++;
						lock (CacheLock) Cache.TryAdd(path, surfs);
					}
					else
						failed++;
				}
				catch (Exception e)
				{
					// A throwing file is logged and counted as neither parsed nor failed; it stays
					// uncached for the main thread to load.
					Log.Warn("hull", "glb parse " + path + ": " + e.Message);
				}
			}
			// ProcessStep reads this to decide whether LOD paths must be cached before a merge.
			_cpuParsedOk = parsed;
			GD.Print($"[hullskin] glb pieces parsed on worker: {parsed}/{paths.Length} (no source {missing}, failed {failed}) in {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0} ms");
		});
	}

	// FNV-1a over the kit file, engine version, executable time and every piece's source time.
	private static ulong CacheStamp(string[] paths)
	{
		// Mixes in the kit file's text (or "nokit"), the engine version string, and "editor" or
		// the executable's modification time. It then adds each piece's source time, using its
		// .import time when the source is absent, or the path itself. Any change gives a new
		// stamp, and the user cache reads as stale. Storing it in _diskStamp also lets
		// MaybeSaveDiskCache run.
		var h = 1469598103934665603ul;
		void Mix(string v)
		{
			foreach (var ch in v)
				h = (h ^ ch) * 1099511628211ul;
		}
		Mix(Godot.FileAccess.FileExists("res://assets/hull/hull_kit.json") ? Godot.FileAccess.GetFileAsString("res://assets/hull/hull_kit.json") : "nokit");
		Mix(Engine.GetVersionInfo()["string"].AsString());
		Mix(OS.HasFeature("editor") ? "editor" : Godot.FileAccess.GetModifiedTime(OS.GetExecutablePath()).ToString());
		foreach (var path in paths)
		{
			var source = Godot.FileAccess.FileExists(path) ? path : path + ".import";
			Mix(Godot.FileAccess.FileExists(source) ? Godot.FileAccess.GetModifiedTime(source).ToString() : path);
		}
		return _diskStamp = h;
	}

	/// <summary>Pays the one-time shader compiles up front: renders a quad per FR_ material, the scorch overlay, the dim ring and
	/// the proxy material in an offscreen viewport for a few frames, then frees it.</summary>
	public static void WarmShaders(Node host)
	{
		// Runs once per process and needs a host inside the tree. Exported builds list resources
		// as .remap files, so the suffix is stripped and duplicates removed before loading each
		// FR_ material.
		if (_shadersWarmed || GameAssets.Headless || !GodotObject.IsInstanceValid(host) || !host.IsInsideTree()) return;
		_shadersWarmed = true;
		var mats = new List<Material>();
		var dir = DirAccess.Open("res://assets/materials");
		if (dir != null)
			foreach (var file in dir.GetFiles().Select(f => f.Replace(".remap", string.Empty))
				.Where(f => f.StartsWith("FR_", StringComparison.Ordinal) && f.EndsWith(".tres", StringComparison.Ordinal)).Distinct().Order(StringComparer.Ordinal))
				if (ResourceLoader.Load<Material>("res://assets/materials/" + file, null, ResourceLoader.CacheMode.Reuse) is { } mat)
					mats.Add(mat);
		mats.Add(ScorchMaterial);
		mats.Add(DimRing);
		var vp = new SubViewport { Size = new Vector2I(96, 96), OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always, Name = "HullShaderWarmup" };
		vp.AddChild(new Camera3D { Position = new Vector3(0f, 0f, 6f), Current = true, Far = 50f });
		vp.AddChild(new DirectionalLight3D { ShadowEnabled = true, RotationDegrees = new Vector3(-50f, 30f, 0f) });
		vp.AddChild(new OmniLight3D { Position = new Vector3(0f, 1f, 2f), OmniRange = 8f });
		var quad = new Godot.Collections.Array();
		// Arrays follow Godot's mesh array slots: 0 vertex, 1 normal, 2 tangent, 3 colour, 4 UV,
		// 12 index.
		quad.Resize(13);
		quad[0] = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
		quad[1] = new[] { Vector3.Back, Vector3.Back, Vector3.Back, Vector3.Back };
		quad[2] = new[] { 1f, 0f, 0f, 1f, 1f, 0f, 0f, 1f, 1f, 0f, 0f, 1f, 1f, 0f, 0f, 1f };
		quad[4] = new[] { new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(0f, 0f) };
		quad[12] = new[] { 0, 1, 2, 0, 2, 3 };
		var i = 0;
		foreach (var mat in mats)
		{
			var mesh = new ArrayMesh();
			mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, quad);
			mesh.SurfaceSetMaterial(0, mat);
			// Eight quads per row at 0.6 spacing. The first one also carries the scorch overlay,
			// so the overlay is compiled drawing over a base material.
			vp.AddChild(new MeshInstance3D { Mesh = mesh, Position = new Vector3((i % 8 - 3.5f) * 0.6f, (i / 8 - 2f) * 0.6f, 0f), MaterialOverlay = i == 0 ? ScorchMaterial : null });
			i++;
		}
		var colored = new Godot.Collections.Array();
		colored.Resize(13);
		colored[0] = quad[0];
		colored[1] = quad[1];
		colored[3] = new[] { Colors.Gray, Colors.Gray, Colors.Gray, Colors.Gray };
		colored[12] = quad[12];
		var proxy = new ArrayMesh();
		proxy.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, colored);
		proxy.SurfaceSetMaterial(0, ProxyMaterial);
		vp.AddChild(new MeshInstance3D { Mesh = proxy, Position = new Vector3(0f, -2f, 0f) });
		// Deferred so the viewport can be added even when this runs during the host's own setup.
		host.CallDeferred(Node.MethodName.AddChild, vp);
		var tree = host.GetTree();
		var frames = 0;
		void Tick()
		{
			// Unsubscribes and resubscribes each frame until four frames have rendered, then frees
			// the viewport. An early-freed viewport simply stops the ticking.
			tree.ProcessFrame -= Tick;
			if (++frames < 4 || !GodotObject.IsInstanceValid(vp))
			{
				if (GodotObject.IsInstanceValid(vp)) tree.ProcessFrame += Tick;
				return;
			}
			vp.QueueFree();
			GD.Print($"[hullskin] shader warm-up: {mats.Count} materials + proxy rendered offscreen");
		}
		tree.ProcessFrame += Tick;
	}

	/// <summary>
	/// Hosted on the tree root, so the warm-up viewport does not depend on this node staying alive.
	/// </summary>
	public override void _Ready() => WarmShaders(GetTree().Root);

	private static Task? _cpuWarm;
	private const string DiskCachePath = "user://hull_vertex_cache_v3.bin";
	private static int _cpuParsedOk, _diskState; // disk cache: 0 none yet, 1 loaded/written, 2 writing
	private static ulong _diskStamp;
	private static bool _shadersWarmed, _argsRead;
	/// <summary>
	/// Set once from the command line; Request then forces it onto every blueprint.
	/// </summary>
	private static HullShaping? _forcedShaping;
	// Written by BakeCache; non-editor builds load it before anything else.
	public const string BakedCachePath = "res://assets/hull_cache/hull_vertex_cache.json";

	private static void ReadArgs()
	{
		// Reads the command line once per process. --hull-shaping is parsed case-insensitively,
		// and --hull-v1 turns off both silhouette v2 and the paint kit.
		if (_argsRead) return;
		_argsRead = true;
		if (Args.Get("--hull-shaping") is { } arg && Enum.TryParse<HullShaping>(arg, true, out var shaping))
			_forcedShaping = shaping;
		if (Args.Has("--hull-v1"))
		{
			HullSkin.SilhouetteV2 = false;
			PaintKit = false;
		}
	}

	/// <summary>Parses every kit piece and writes the cache shipped builds load; returns (pieces parsed, file size, file path).</summary>
	public static (int Pieces, long Bytes, string FilePath) BakeCache(HullKit kit)
	{
		// Parses every piece and LOD path on the calling thread, keeping nulls, which are written
		// with a −1 surface count. The stamp is written as 0, and because the baked load passes no
		// stamp, it is never checked. The returned count covers only pieces that had geometry.
		var parsed = new List<KeyValuePair<string, Surf[]?>>();
		foreach (var path in kit.ByName.Keys.Order(StringComparer.Ordinal).SelectMany(n => new[] { PiecePath(n), LodPath(n) }))
			parsed.Add(new(path, ParseGlb(path)));
		var data = SerializeCache(parsed.ToArray(), 0ul).ToArray();
		var file = ProjectSettings.GlobalizePath(BakedCachePath);
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		File.WriteAllText(file, "{\"format\":\"brarato-hull-vertex-cache-1\",\"data\":\"" + Convert.ToBase64String(data) + "\"}");
		return (parsed.Count(kv => kv.Value != null), new FileInfo(file).Length, file);
	}

	private static int LoadDiskCache(ulong stamp) => LoadCacheFile(DiskCachePath, stamp);

	/// <summary>Loads a serialized vertex cache (raw, or base64 inside JSON); a stamp, when given, must match. Returns pieces read.</summary>
	private static int LoadCacheFile(string file, ulong? stamp)
	{
		// Reads the layout SerializeCache writes, either raw or as base64 under "data" in a JSON
		// file. Any read error, such as a truncated file, lands in the catch and returns 0.
		// Entries collect in a local dictionary first, so a partly read file adds nothing to the
		// cache.
		try
		{
			using var f = Godot.FileAccess.Open(file, Godot.FileAccess.ModeFlags.Read);
			if (f == null) return 0;
			var bytes = file.EndsWith(".json", StringComparison.Ordinal)
				? Convert.FromBase64String(System.Text.Json.JsonDocument.Parse(f.GetAsText()).RootElement.GetProperty("data").GetString() ?? string.Empty)
				: f.GetBuffer((long)f.GetLength());
			using var br = new BinaryReader(new MemoryStream(bytes));
			Vector3[] V3()
			{
				var a = new Vector3[br.ReadInt32()];
				for (var k = 0; k < a.Length; k++)
					a[k] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
				return a;
			}
			var magic = br.ReadUInt32();
			var fileStamp = br.ReadUInt64();
			// A wrong magic number, or a stamp that differs when one is required, rejects the
			// whole file.
			if (magic != 0x48564331u || stamp is { } want && fileStamp != want)
			{
				GD.Print($"[hullskin] vertex cache {file} stale (stamp {fileStamp:x16} != {stamp:x16})");
				return 0;
			}
			var count = br.ReadInt32();
			var loaded = new Dictionary<string, Surf[]?>();
			for (var entry = 0; entry < count; entry++)
			{
				var path = br.ReadString();
				var n = br.ReadInt32();
				if (n < 0)
				{
					loaded[path] = null;
					continue;
				}
				var surfs = new Surf[n];
				for (var s = 0; s < n; s++)
				{
					var matKey = br.ReadString();
					var albedo = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
					var v = V3();
					var normals = V3();
					var tn = br.ReadInt32();
					var t = tn < 0 ? null : new float[tn];
					for (var i = 0; t != null && i < tn; i++) t[i] = br.ReadSingle();
					var un = br.ReadInt32();
					var uv = un < 0 ? null : new Vector2[un];
					for (var i = 0; uv != null && i < un; i++) uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
					var idx = new int[br.ReadInt32()];
					for (var i = 0; i < idx.Length; i++) idx[i] = br.ReadInt32();
					Material? mat;
					lock (MatByName)
					{
						if (!MatByName.TryGetValue("path:" + matKey, out mat))
						{
							var name = matKey.StartsWith("name:", StringComparison.Ordinal) ? matKey[5..] : string.Empty;
							var res = "res://assets/materials/" + name + ".tres";
							// "name:" keys come from materials without a resource path. The window
							// glass maps back to the shared in-memory WindowLit, and other names
							// look for a project material. Any other non-empty key is loaded as a
							// resource path, and an empty key gives null.
							mat = MatByName["path:" + matKey] = name == "FR_Window_Lit" ? WindowLit
								: name.Length > 0 ? (ResourceLoader.Exists(res) ? ResourceLoader.Load<Material>(res, null, ResourceLoader.CacheMode.Reuse) : null)
								: matKey.Length > 0 && ResourceLoader.Exists(matKey) ? ResourceLoader.Load<Material>(matKey, null, ResourceLoader.CacheMode.Reuse) : null;
						}
					}
					surfs[s] = new Surf(mat, albedo, v, normals, t, uv, idx);
				}
				loaded[path] = surfs;
			}
			lock (CacheLock)
				foreach (var (path, surfs) in loaded.Where(kv => !kv.Key.StartsWith("builtin://", StringComparison.Ordinal)))
					Cache.TryAdd(path, surfs);
			return loaded.Count;
		}
		catch (Exception e)
		{
			Log.Warn("hull", "vertex cache unreadable (" + e.Message + "), rebuilding");
			return 0;
		}
	}

	/// <summary>
	/// Writes the magic, the stamp and the entry count, then per entry the path and its surface
	/// count (−1 for null). Per surface it writes the material key, the RGBA tint, positions and
	/// normals as a count plus xyz, tangents and UVs as a count or −1 plus their floats, and
	/// indices as a count plus ints. leaveOpen keeps the stream usable once the writer is disposed.
	/// </summary>
	private static MemoryStream SerializeCache(KeyValuePair<string, Surf[]?>[] snapshot, ulong stamp)
	{
		var ms = new MemoryStream();
		using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
		{
			w.Write(0x48564331u);
			w.Write(stamp);
			w.Write(snapshot.Length);
			foreach (var (path, surfs) in snapshot)
			{
				w.Write(path);
				w.Write(surfs?.Length ?? -1);
				foreach (var s in surfs ?? [])
				{
					// The key is empty for no material, "name:" plus the name when the material
					// has no resource path, otherwise its resource path.
					w.Write(s.Mat == null ? string.Empty : string.IsNullOrEmpty(s.Mat.ResourcePath) ? "name:" + s.Mat.ResourceName : s.Mat.ResourcePath);
					w.Write(s.Albedo.R);
					w.Write(s.Albedo.G);
					w.Write(s.Albedo.B);
					w.Write(s.Albedo.A);
					foreach (var arr in new[] { s.V, s.N })
					{
						w.Write(arr.Length);
						foreach (var q in arr)
						{
							w.Write(q.X);
							w.Write(q.Y);
							w.Write(q.Z);
						}
					}
					w.Write(s.T?.Length ?? -1);
					foreach (var f in s.T ?? [])
						w.Write(f);
					w.Write(s.Uv?.Length ?? -1);
					foreach (var u in s.Uv ?? [])
					{
						w.Write(u.X);
						w.Write(u.Y);
					}
					w.Write(s.I.Length);
					foreach (var i in s.I)
						w.Write(i);
				}
			}
		}
		return ms;
	}

	/// <summary>Once everything is warm and nothing came from disk, writes the cache to user:// on a worker.</summary>
	private static void MaybeSaveDiskCache()
	{
		// Saves only after the worker has finished, the warm queue is empty, neither cache was
		// loaded, and CacheStamp has run. State 2 stops a second save from starting while this one
		// writes. The snapshot is sorted so the file's order is stable.
		if (_diskState != 0 || !CpuWarmDone || WarmQueue.Count > 0 || _diskStamp == 0) return;
		_diskState = 2;
		KeyValuePair<string, Surf[]?>[] snapshot;
		lock (CacheLock)
			snapshot = Cache.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToArray();
		var stamp = _diskStamp;
		Task.Run(() =>
		{
			try
			{
				var ms = SerializeCache(snapshot, stamp);
				using var f = Godot.FileAccess.Open(DiskCachePath, Godot.FileAccess.ModeFlags.Write);
				f?.StoreBuffer(ms.ToArray());
				GD.Print($"[hullskin] vertex cache written: {snapshot.Length} pieces, {ms.Length / 1024} KiB -> {DiskCachePath}");
			}
			catch (Exception e)
			{
				Log.Warn("hull", "vertex cache not written: " + e.Message);
			}
			// Set back to 1 whether or not the write worked, so a process tries at most once.
			_diskState = 1;
		});
	}

	/// <summary>
	/// True when no worker parse was ever started.
	/// </summary>
	private static bool CpuWarmDone => _cpuWarm == null || _cpuWarm.IsCompleted;

	// FNV-1a of a piece's name and placement (rounded to 3 decimals).
	private static ulong XHash(string name, Transform3D t)
	{
		// Uses the FNV-1a constants. Rounding to three decimals before taking the bits makes float
		// noise below a thousandth hash the same. Only the origin and two basis vectors go in.
		var h = 1469598103934665603ul;
		foreach (var ch in name)
			h = (h ^ ch) * 1099511628211ul;
		foreach (var f in new[] { t.Origin.X, t.Origin.Y, t.Origin.Z, t.Basis.X.X, t.Basis.X.Y, t.Basis.X.Z, t.Basis.Y.X, t.Basis.Y.Y, t.Basis.Y.Z })
			h = (h ^ (ulong)BitConverter.SingleToInt32Bits(MathF.Round(f, 3))) * 1099511628211ul;
		return h;
	}

	private static Godot.Material? _dimRing, _dimNav;

	/// <summary>Stand-ins for emissive materials: the dark ring on barbette pieces and the dimmed nav light on the prow tip.</summary>
	private static Godot.Material DimRing => _dimRing ??= (ResourceLoader.Exists("res://assets/materials/FR_Dark.tres")
		? ResourceLoader.Load<Godot.Material>("res://assets/materials/FR_Dark.tres", null, ResourceLoader.CacheMode.Reuse) : null) ?? ProxyMaterialKey;

	/// <summary>
	/// Used in place of FR_Emit materials on the prow tip piece; its emission energy is a tenth of
	/// the nav material's.
	/// </summary>
	private static Godot.Material DimNav => _dimNav ??= new StandardMaterial3D
	{
		ResourceName = "FR_Emit_NavDim",
		AlbedoColor = new Godot.Color(0.25f, 0.05f, 0.04f, 1f),
		EmissionEnabled = true,
		Emission = new Godot.Color(0.9f, 0.12f, 0.08f, 1f),
		EmissionEnergyMultiplier = 0.6f,
	};

	/// <summary>Transforms a piece's surfaces into the merged per-material buffers of a chunk.</summary>
	private static void Append(Merged m, Surf[] surfs, Transform3D x, HullPaint paint, bool dimEmissive = false, bool navTip = false)
	{
		// Positions use the full transform and normals the inverse transpose. Tangents turn with
		// the basis and keep their handedness value. Missing tangents become (1, 0, 0, 1) and
		// missing UVs zero, so every buffer stays one entry per vertex. The material remap runs in
		// order: window glass by name to the shared WindowLit, barbette FR_Emit to DimRing, prow
		// tip FR_Emit to DimNav, everything else through Painted.
		var nb = x.Basis.Inverse().Transposed();
		foreach (var s in surfs)
		{
			var mat = s.Mat ?? ProxyMaterialKey;
			if (mat.ResourceName == "FR_Window_Lit" && mat != WindowLit) mat = WindowLit;
			else if (dimEmissive && mat.ResourceName.StartsWith("FR_Emit", StringComparison.Ordinal)) mat = DimRing;
			else if (navTip && mat.ResourceName.StartsWith("FR_Emit", StringComparison.Ordinal)) mat = DimNav;
			else mat = Painted(mat, paint);
			// One buffer per final material, so every piece in the chunk that shares a painted
			// material lands in the same surface.
			var buf = m.Get(mat);
			var start = buf.V.Count;
			for (var j = 0; j < s.V.Length; j++)
			{
				buf.V.Add(x * s.V[j]);
				buf.N.Add((nb * s.N[j]).Normalized());
				if (s.T is { } t)
				{
					var tan = x.Basis * new Vector3(t[j * 4], t[j * 4 + 1], t[j * 4 + 2]);
					buf.T.Add(tan.X);
					buf.T.Add(tan.Y);
					buf.T.Add(tan.Z);
					buf.T.Add(t[j * 4 + 3]);
				}
				else
				{
					buf.T.Add(1f);
					buf.T.Add(0f);
					buf.T.Add(0f);
					buf.T.Add(1f);
				}
				buf.Uv.Add(s.Uv != null ? s.Uv[j] : Vector2.Zero);
			}
			// Glass normals must point up for the window shader's tangent-space interior. Each
			// glass triangle is rewound, when needed, to face +Y in piece space, and its vertices
			// get the transformed up normal.
			var window = mat == WindowLit;
			// Indices are offset by the buffer's size before this surface; a trailing group of
			// fewer than three indices is dropped.
			for (var p = 0; p + 2 < s.I.Length; p += 3)
			{
				int a = s.I[p], b = s.I[p + 1], c = s.I[p + 2];
				if (window)
				{
					// window glass faces up in piece space: wind it that way and point its normals up
					if ((s.V[c] - s.V[a]).Cross(s.V[b] - s.V[a]).Y < 0f) (b, c) = (c, b);
					foreach (var k in new[] { a, b, c })
						buf.N[start + k] = (nb * Vector3.Up).Normalized();
				}
				buf.I.Add(start + a);
				buf.I.Add(start + b);
				buf.I.Add(start + c);
			}
		}
	}

	private static (Godot.Collections.Array[] Arrays, Material?[] Mats) Finish(Merged m)
	{
		var arrays = new List<Godot.Collections.Array>();
		var mats = new List<Material?>();
		// Surfaces are sorted by material name, so a chunk's surface order does not depend on the
		// dictionary's order.
		foreach (var (mat, buf) in m.ByMat.OrderBy(k => k.Key.ResourceName, StringComparer.Ordinal))
		{
			var a = new Godot.Collections.Array();
			a.Resize(13);
			a[0] = buf.V.ToArray();
			a[1] = buf.N.ToArray();
			a[2] = buf.T.ToArray();
			a[4] = buf.Uv.ToArray();
			a[12] = buf.I.ToArray();
			arrays.Add(a);
			mats.Add(mat == ProxyMaterialKey ? null : mat);
		}
		return (arrays.ToArray(), mats.ToArray());
	}

	/// <summary>Worker-side build: groups pieces into 40 m chunks (split by scorch), merges only chunks whose hash changed,
	/// and rebuilds the vertex-coloured proxy shell when the overall hash moved.</summary>
	private static Prepared Prepare(HullSkin.Result r, HashSet<(Int3 C, Int3 S)> intactExposed, Dictionary<(Vector3I Chunk, bool Scorch), ulong> existing, ulong proxyHash, HullPaint paint)
	{
		// Chunk cells are centred on multiples of 40, because the origin is shifted by half a
		// chunk before flooring: origins from −20 up to 20 fall in cell 0, and an origin of 25
		// falls in cell 1. A piece is scorched when any face it covers is missing from the intact
		// hull's exposed set; pieces that cover nothing never are.
		var chunkSize = 40f;
		var groups = new Dictionary<(Vector3I Chunk, bool Scorch), List<HullPiece>>();
		var seen = new HashSet<(Vector3I, string)>();
		int legacy = 0, scorched = 0;
		foreach (var piece in r.Pieces)
		{
			var scorch = piece.Covers.Length != 0 && piece.Covers.Any(c => !intactExposed.Contains(c));
			scorched += scorch ? 1 : 0;
			var key = ((Vector3I)((piece.Xform.Origin + Vector3.One * (chunkSize / 2f)) / chunkSize).Floor(), scorch);
			if (!groups.TryGetValue(key, out var list))
				groups[key] = list = [];
			list.Add(piece);
			// The legacy count uses a 20-unit grid and counts only geometry already cached.
			if (seen.Add(((Vector3I)(piece.Xform.Origin / 20f).Floor(), piece.Name)))
				legacy += Get(PiecePath(piece.Name))?.Length ?? 0;
		}
		var dirty = new Dictionary<(Vector3I Chunk, bool Scorch), ChunkData>();
		ulong total = 0;
		foreach (var (key, pieces) in groups)
		{
			// The hash is a sum, so piece order does not matter. It is seeded with the palette key
			// and the paint-kit flag, so repainting or toggling the kit marks every chunk dirty.
			var hash = pieces.Aggregate(paint.Key + (PaintKit ? 1ul : 0ul), (a, p) => a + XHash(p.Name, p.Xform));
			// Scorched groups weigh in at 31 times their hash, so moving a piece into or out of
			// the scorched set changes the proxy total.
			total += hash * (key.Scorch ? 31ul : 1ul);
			// Unchanged chunks are left out of Dirty. They stay in Keys, so Commit keeps their
			// live instances.
			if (existing.TryGetValue(key, out var had) && had == hash) continue;
			var near = new Merged();
			var far = new Merged();
			foreach (var piece in pieces)
			{
				if (Get(PiecePath(piece.Name)) is not { } surfs) continue;
				if ((HullSkin.IsProcPiece(piece.Name) ? piece.Xform : Fitted(piece, r.Walkable)) is not { } x) continue;
				var barbette = piece.Name.StartsWith("hull_barbette", StringComparison.Ordinal);
				var prowTip = piece.Name == "hull_prow_tip";
				Append(near, surfs, x, paint, barbette, prowTip);
				// LOD1 falls back to the near surfaces when a piece has no cached LOD.
				Append(far, Get(LodPath(piece.Name)) ?? surfs, x, paint, barbette, prowTip);
			}
			var (lod0, mat0) = Finish(near);
			var (lod1, mat1) = Finish(far);
			// Finish has already copied the lists, so the buffers can go back to this thread's
			// pool.
			near.Release();
			far.Release();
			// A group with nothing to draw where no chunk stands has nothing to rebuild.
			if (lod0.Length == 0 && !existing.ContainsKey(key)) continue;
			dirty[key] = new ChunkData(hash, lod0, mat0, lod1, mat1);
		}
		Godot.Collections.Array? proxy = null;
		total += paint.Key;
		// The proxy is rebuilt from every piece, preferring LOD geometry, and is coloured per
		// vertex from the palette by material name. Surfaces with alpha at or below zero, which is
		// FR_Grime from MakeSurf, are left out. No vertices gives a null proxy, which makes
		// ApplyProxy remove the current one.
		if (total != proxyHash)
		{
			var pv = new List<Vector3>();
			var pn = new List<Vector3>();
			var pc = new List<Color>();
			var pi = new List<int>();
			foreach (var piece in r.Pieces)
			{
				if ((Get(LodPath(piece.Name)) ?? Get(PiecePath(piece.Name))) is not { } surfs) continue;
				if ((HullSkin.IsProcPiece(piece.Name) ? piece.Xform : Fitted(piece, r.Walkable)) is not { } x) continue;
				var nb = x.Basis.Inverse().Transposed();
				foreach (var s in surfs)
				{
					if (s.Albedo.A <= 0f) continue;
					var start = pv.Count;
					var color = (s.Mat?.ResourceName switch
					{
						"FR_Hull" or "FR_Env_Plate" => paint.Base,
						"FR_Armor" => paint.Base * 0.82f,
						"FR_Olive" or "FR_Paint2" or "FR_Tan" => paint.Base * 1.22f,
						"FR_Env_Trim" => paint.Base * 0.62f,
						"FR_Paint_Red" or "FR_Env_Accent" => paint.Accent,
						"FR_Env_Glow" => paint.Glow * 0.9f,
						"FR_Env_Heat" => new Color(1f, 0.35f, 0.12f, 1f),
						"FR_Env_Grille" => new Color(0.08f, 0.085f, 0.09f, 1f),
						_ => s.Albedo,
					}) with { A = 1f };
					for (var j = 0; j < s.V.Length; j++)
					{
						pv.Add(x * s.V[j]);
						pn.Add((nb * s.N[j]).Normalized());
						pc.Add(color);
					}
					foreach (var i in s.I)
						pi.Add(start + i);
				}
			}
			if (pv.Count > 0)
			{
				proxy = new Godot.Collections.Array();
				proxy.Resize(13);
				proxy[0] = pv.ToArray();
				proxy[1] = pn.ToArray();
				proxy[3] = pc.ToArray();
				proxy[12] = pi.ToArray();
			}
		}
		return new Prepared(dirty, [.. groups.Keys], proxy, total, scorched, legacy);
	}

	private void Commit(HullSkin.Result r, Prepared p, bool sliced = false)
	{
		// Last and the event are updated before any geometry is uploaded, so on the sliced path,
		// raycasts and listeners see the new result while the old meshes may still show.
		Last = r;
		Committed?.Invoke(r);
		GroupsRebuilt = 0;
		Scorched = p.Scorched;
		LegacyDrawCalls = p.Legacy;
		// Chunks that the new result lacks entirely are freed right away, not sliced.
		foreach (var key in _chunks.Keys.Where(k => !p.Keys.Contains(k)).ToList())
		{
			_chunks[key].Near.QueueFree();
			_chunks[key].Far?.QueueFree();
			_chunks.Remove(key);
		}
		// Pending uploads for vanished chunks are cancelled; the proxy's pending entry is kept.
		foreach (var key in _pending.Keys.Where(k => k.Chunk != ProxyKey && !p.Keys.Contains(k)).ToList())
			_pending.Remove(key);
		GroupsRebuilt = p.Dirty.Count;
		foreach (var (key, data) in p.Dirty)
			_pending[key] = ApplyChunk(key, data);
		if (p.ProxyHash != _proxyHash)
			_pending[(ProxyKey, false)] = ApplyProxy(p.ProxyHash, p.Proxy);
		if (!sliced)
			Drain(double.MaxValue);
		SetProcess(_pending.Count > 0 || WarmQueue.Count > 0);
	}

	public int PendingChunks => _pending.Count;

	/// <summary>Per-frame work: one warm slice, the pending-geometry watch for a waiting result, and budgeted uploads.</summary>
	private void ProcessStep()
	{
		// The static frame check runs the warm slice once per engine frame across all instances.
		// _waitFrame skips it right after a main-thread load for a waiting result, so two loads do
		// not land in the same frame.
		var frame = Engine.GetProcessFrames();
		if (frame != _warmFrame && _waitFrame + 1 < frame)
		{
			_warmFrame = frame;
			WarmStep(UploadBudgetMs);
		}
		if (_waiting is { } w)
		{
			// LOD paths are required while the worker is still running, or when it parsed
			// something, or when a cache was loaded. When the worker finished with none of these,
			// only near paths are needed, and Prepare falls back to near geometry.
			var lods = !CpuWarmDone || _cpuParsedOk > 0 || _diskState == 1;
			var needed = w.R.Pieces.Select(p => p.Name).Distinct()
				.SelectMany(n => lods ? new[] { PiecePath(n), LodPath(n) } : new[] { PiecePath(n) }).ToArray();
			string[] missing;
			lock (CacheLock)
				missing = needed.Where(x => x.StartsWith("proc://", StringComparison.Ordinal) ? Get(x) == null : !Cache.ContainsKey(x)).ToArray();
			if (missing.Length != 0 && CpuWarmDone)
			{
				_waitFrame = frame;
				// After the worker ends, at most one missing piece per frame is loaded here, which
				// spreads scene loads across frames.
				EnsureCache(missing.Take(1));
				lock (CacheLock)
					missing = needed.Where(x => !Cache.ContainsKey(x)).ToArray();
			}
			if (missing.Length == 0)
			{
				_waiting = null;
				if (w.Ver == _version)
					StartMerge(w.R, w.Exp, w.Ver);
			}
		}
		Drain(UploadBudgetMs);
		MaybeSaveDiskCache();
		// Processing also stays on while a disk-cache save is still possible, so
		// MaybeSaveDiskCache gets its chance.
		SetProcess(_pending.Count > 0 || WarmQueue.Count > 0 || _waiting != null || (_diskState == 0 && _diskStamp != 0));
	}

	private void Drain(double budgetMs)
	{
		// Steps whichever entry the dictionary yields first until it finishes. The budget is
		// checked after each step, so every call makes at least one step, and double.MaxValue runs
		// everything.
		var t0 = Stopwatch.GetTimestamp();
		while (_pending.Count > 0)
		{
			var key = _pending.Keys.First();
			if (!_pending[key].MoveNext())
				_pending.Remove(key);
			if (Stopwatch.GetElapsedTime(t0).TotalMilliseconds >= budgetMs)
				break;
		}
	}

	// Uploads one surface per step, then swaps the chunk's near/far instances in.
	private IEnumerator<bool> ApplyChunk((Vector3I Chunk, bool Scorch) key, ChunkData d)
	{
		// Each step uploads one surface, LOD0 surfaces first and then LOD1. The old instances are
		// swapped out only in the final step, so the previous chunk stays visible during the
		// upload. An empty LOD0 removes the chunk and adds nothing, even if LOD1 has surfaces.
		var meshes = new[] { new ArrayMesh(), new ArrayMesh() };
		var lods = new[] { d.Lod0, d.Lod1 };
		var mats = new[] { d.Mat0, d.Mat1 };
		for (var l = 0; l < 2; l++)
			for (var s = 0; s < lods[l].Length; s++)
			{
				meshes[l].AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, lods[l][s]);
				meshes[l].SurfaceSetMaterial(s, mats[l][s]);
				yield return true;
			}
		if (_chunks.Remove(key, out var old))
		{
			old.Near.QueueFree();
			old.Far?.QueueFree();
		}
		if (d.Lod0.Length == 0) yield break;
		// The near mesh covers distances 0 to LodDistance and LOD1 covers LodDistance to
		// ProxyDistance; the proxy shell takes over beyond that.
		_chunks[key] = (d.Hash, Make(meshes[0], 0f, LodDistance, "0"), Make(meshes[1], LodDistance, ProxyDistance, "1"), d.Lod0.Length);

		MeshInstance3D Make(ArrayMesh mesh, float begin, float end, string suffix)
		{
			var mi = new MeshInstance3D
			{
				Mesh = mesh,
				VisibilityRangeBegin = begin,
				VisibilityRangeEnd = end,
				VisibilityRangeEndMargin = end > 0f ? 8f : 0f,
				Name = $"skin{suffix}_{key.Chunk.X}_{key.Chunk.Y}_{key.Chunk.Z}{(key.Scorch ? "_scorch" : "")}",
			};
			// Scorched groups get the soot overlay on top of their painted surfaces. Inside-view
			// is set only when on, since the shader's default is off.
			if (key.Scorch) mi.MaterialOverlay = ScorchMaterial;
			if (_insideView) mi.SetInstanceShaderParameter("inside_view", true);
			AddChild(mi);
			return mi;
		}
	}

	private IEnumerator<bool> ApplyProxy(ulong hash, Godot.Collections.Array? pa)
	{
		ArrayMesh? mesh = null;
		if (pa != null)
		{
			mesh = new ArrayMesh();
			mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, pa);
			mesh.SurfaceSetMaterial(0, ProxyMaterial);
			yield return true;
		}
		_proxy?.QueueFree();
		_proxy = null;
		_proxyHash = hash;
		if (mesh != null)
		{
			_proxy = new MeshInstance3D { Mesh = mesh, VisibilityRangeBegin = ProxyDistance, VisibilityRangeEnd = _rangeEnd, Name = "skin_proxy", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
			AddChild(_proxy);
		}
	}

	/// <summary>Builds and applies a result synchronously on the calling thread.</summary>
	public void Apply(HullSkin.Result r, HashSet<(Int3 C, Int3 S)> intactExposed)
	{
		// Loads every piece's near and LOD geometry on the calling thread, which may mean blocking
		// scene loads. It then prepares against the live hashes and commits unsliced, all within
		// this call.
		EnsureCache(r);
		Commit(r, Prepare(r, intactExposed, _chunks.ToDictionary(k => k.Key, k => k.Value.Hash), _proxyHash, Paint), false);
	}

	public event Action<HullSkin.Result>? Committed;

	/// <summary>(material, albedo tint, vertices/normals/tangents/uvs/indices in piece space) per surface.</summary>
	private sealed record Surf(Material? Mat, Color Albedo, Vector3[] V, Vector3[] N, float[]? T, Vector2[]? Uv, int[] I);

	/// <summary>
	/// T holds four floats per vertex (xyz plus handedness), so its capacity is four times that of
	/// V.
	/// </summary>
	private sealed class Buf
	{
		public readonly List<Vector3> V = new(4096);
		public readonly List<Vector3> N = new(4096);
		public readonly List<float> T = new(16384);
		public readonly List<Vector2> Uv = new(4096);
		public readonly List<int> I = new(8192);

		public void Clear()
		{
			V.Clear();
			N.Clear();
			T.Clear();
			Uv.Clear();
			I.Clear();
		}
	}

	// Per-material buffers of one chunk; buffers are pooled per thread.
	private sealed class Merged
	{
		/// <summary>
		/// One pool per thread, so worker merges need no locking. Release puts the buffers in the
		/// pool of the thread that calls it.
		/// </summary>
		[ThreadStatic] private static Stack<Buf>? _pool;
		public readonly Dictionary<Material, Buf> ByMat = [];

		/// <summary>
		/// A new material takes a pooled buffer when one is free, otherwise it allocates one.
		/// </summary>
		public Buf Get(Material m)
		{
			if (!ByMat.TryGetValue(m, out var buf))
			{
				_pool ??= new Stack<Buf>();
				ByMat[m] = buf = _pool.Count > 0 ? _pool.Pop() : new Buf();
			}
			return buf;
		}

		public void Release()
		{
			_pool ??= new Stack<Buf>();
			foreach (var b in ByMat.Values)
			{
				b.Clear();
				_pool.Push(b);
			}
			ByMat.Clear();
		}
	}

	/// <summary>
	/// Lod0 and Mat0, and likewise Lod1 and Mat1, are parallel arrays, one entry per surface.
	/// </summary>
	private sealed record ChunkData(ulong Hash, Godot.Collections.Array[] Lod0, Material?[] Mat0, Godot.Collections.Array[] Lod1, Material?[] Mat1);

	/// <summary>
	/// Keys lists every group in the result, while Dirty holds only the changed ones. ProxyHash is
	/// the total that ApplyProxy stores once the shell is applied.
	/// </summary>
	private sealed record Prepared(Dictionary<(Vector3I Chunk, bool Scorch), ChunkData> Dirty, HashSet<(Vector3I Chunk, bool Scorch)> Keys,
		Godot.Collections.Array? Proxy, ulong ProxyHash, int Scorched, int Legacy);
}
