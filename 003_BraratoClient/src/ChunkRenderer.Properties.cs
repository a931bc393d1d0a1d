using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Core.World.Pieces;
using Brarato.Net;

namespace Brarato.Client;

/// Builds and draws chunks: keeps a mesh per chunk, remakes every chunk touching a changed block
/// outside the frame, and lays it out.
public partial class ChunkRenderer : Node3D
{
	/// How far out detail is built — the detail distance, or further when ground cover reaches beyond it
	private float BuildMetres => _cover.Settings is { } settings ? Math.Max(DetailBuildMetres, settings.Reach + 6f) : DetailBuildMetres;

	/// The build distance with ground cover's extra margin on top
	private float DropMetres => BuildMetres + 16f;

	/// Ground cover's per-surface tints as a small image — row 0 the ground beneath, row 1 the ground
	/// far off in the distance, one column per block kind (kinds without a tint get none). Stored at half
	/// brightness so an image as bright as this renderer's can't clip when blended above 1.0
	private static ImageTexture MakeCoverTints(BlockRegistry blocks)
	{
		// Rounds to the nearest step and clamps, so values above 1 become 255 and negatives become
		// 0.
		static byte Byte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
		GroundTint?[] tints = GroundCover.TintsById(blocks);
		// Two rows of RGBA bytes per kind. With 10 kinds that is 10 × 2 × 4 = 80 bytes.
		var pixels = new byte[tints.Length * 2 * 4];
		for (int kind = 0; kind < tints.Length; kind++)
		{
			// A kind with no tint gets white at zero amount, so its column is still filled and the
			// image keeps one column per kind.
			GroundTint t = tints[kind] ?? new GroundTint(System.Numerics.Vector3.One, 0, System.Numerics.Vector3.One, 0);
			foreach ((int row, System.Numerics.Vector3 c, float a) in new[] { (0, t.Under, t.UnderAmount), (1, t.Far, t.FarAmount) })
			{
				// Row-major, one pixel per kind. With 10 kinds, row 1 of kind 3 starts at byte (10
				// + 3) × 4 = 52.
				int i = (row * tints.Length + kind) * 4;
				// Halved so colours up to 2.0 still fit in a byte. 2.0 is stored as 255, and
				// anything above 2.0 clamps there.
				pixels[i + 0] = Byte(c.X / 2);
				pixels[i + 1] = Byte(c.Y / 2);
				pixels[i + 2] = Byte(c.Z / 2);
				pixels[i + 3] = Byte(a);
			}
		}
		return ImageTexture.CreateFromImage(Image.CreateFromData(tints.Length, 2, false, Image.Format.Rgba8, pixels));
	}

	/// Lays ground cover's tints, whether they're on, and their fade distances across every material
	private void ApplyCoverTint()
	{
		// Skipped until `_solidMaterial` exists. `Materials` would otherwise hand out nulls.
		if (_solidMaterial == null) return;
		GroundCoverSettings s = _cover.Settings;
		foreach (ShaderMaterial mat in Materials)
		{
			mat.SetShaderParameter("cover_tints", _coverTints);
			// Cover tinting needs both a level with cover and `CoverTint` switched on.
			mat.SetShaderParameter("cover_on", s != null && CoverTint);
			// Only levels with cover have fade distances
			if (s != null) mat.SetShaderParameter("cover_far", new Vector2(s.Reach * 0.45f, s.Reach * 0.95f));
		}
	}

	/// Ground cover's drawing level, for the quality page
	public GraphicsLevel CoverLevel => _cover.Level;

	/// Trees' drawing level, for the quality page
	public GraphicsLevel TreesLevel => _trees.Level;

	/// The trees' looks — applied to each part as they're built
	public TreeView TreeLooks => _trees;

	/// How detailed a tree's parts are at a distance, from what the current level drew them to
	private static int TreeDetail(TreeSettings trees, float metres) =>
		trees == null ? 2 : metres <= trees.NearTo ? 0 : metres <= trees.FullTo ? 1 : metres <= trees.NatureTo ? 2 : 3;

	/// What the trees cost in this view, for the quality page: how many are drawn, and how many
	/// triangles they cost the whole frame
	public string TreesListed()
	{
		List<ChunkView> built = _views.Values.Where(v => v.TreeCount > 0).ToList();
		// Invariant formatting keeps the decimal point a dot. For example, 1,250,000 triangles
		// reads as "1.25 M".
		return FormattableString.Invariant($"{built.Sum(v => v.TreeCount)} trees, {built.Sum(v => v.TreeTriangles) / 1e6:0.00} M triangles drawn, {built.Count(v => v.TreeShadowOnly)} of {built.Count} chunks with them as pictures");
	}

	/// Moves the trees onto another level — when it changes, takes that level's settings and rebuilds
	/// every meshed chunk so its trees are drawn in its terms
	public void SetTrees(GraphicsLevel level)
	{
		// Nothing is rebuilt unless the level actually changed.
		if (_trees.SetLevel(level))
		{
			// Kept apart from `_trees` because detached drawing reads `_treesNow` when it starts
			// its background task.
			_treesNow = _trees.Settings;
			foreach (ChunkPos pos in _meshed) Enqueue(pos);
		}
	}

	/// Hands the nearest bodies — other players, creatures and haulers — to ground cover's shader so it
	/// bends around them, along with where each slot stood the frame before
	private void PushBodies(Vector3 feet)
	{
		// The list is reused from frame to frame, so it is emptied first.
		_bodies.Clear();
		foreach (RemotePlayer player in _client.RemotePlayers.Values)
		{
			if (player.HasPosition) AddBody(player.Latest.Item1, 0.6f, feet);
		}
		foreach (RemoteCreature creature in _client.Creatures.Values)
		{
			if (creature.Motion.HasPosition) AddBody(creature.Motion.Latest.Item1, 0.9f, feet);
		}
		foreach (HaulerMessage hauler in _client.Haulers.Values)
		{
			AddBody(hauler.Position, 1f, feet);
		}
		// Lowest key first. Only the first `CoverBodyNames.Length` entries reach the shader, and
		// the rest are dropped.
		_bodies.Sort((a, b) => a.Item1.CompareTo(b.Item1));
		for (int i = 0; i < CoverBodyNames.Length; i++)
		{
			// Empty slots are parked far below the world rather than left at the origin.
			Vector4 body = i < _bodies.Count ? _bodies[i].Item2 : new Vector4(0, -100000f, 0, 0);
			// The previous value is set before `_bodiesBefore[i]` is overwritten, so the shader
			// gets this frame's and last frame's slot side by side.
			RenderingServer.GlobalShaderParameterSet(CoverBodyPrevNames[i], _bodiesBefore[i]);
			RenderingServer.GlobalShaderParameterSet(CoverBodyNames[i], body);
			_bodiesBefore[i] = body;
		}
	}

	/// Ground cover's shares in this view, listed by the cover itself. Zero when the level's ground is bare.
	public string CoverListed() => _cover.Listed(_views.Values.Select(v => v.Cover).OfType<CoverChunk>());

	/// Whether nothing is left to do — no chunks waiting on neighbours, no remakes queued or changes
	/// pending, no meshes in flight or arrived
	public bool IsIdle => _waitingForNeighbours.Count == 0 && _queued.Count == 0 && _blocksChanged.Count == 0 && _skyChanges.Count == 0
		&& _inFlight.Count == 0 && _results.IsEmpty && _urgentResults.IsEmpty;

	/// How many chunk meshes are on the card right now — for the load readout
	public int ChunkMeshCount => _views.Count;

	/// The stations' views, shared by the whole renderer
	public StationViews Stations { get; set; }

	/// The river falls and their rumble, shared by every terrain chunk
	public WaterfallView Falls { get; set; }

	/// A new world has new falls — every water material is handed the new description
	public void SetFalls(IReadOnlyList<Waterfall> falls)
	{
		_falls = falls;
		// Both the base water materials and their variants need the new falls.
		foreach (ShaderMaterial water in _waterMaterials.Values.Concat(_waterVariants.Values)) WaterMaterial.SetFalls(water, falls);
	}

	/// How many built meshes there are still to wait for
	public int Waiting => _waitingForNeighbours.Count + _queued.Count + _inFlight.Count;

	/// Draws only the blocks within this distance, so a world beyond the view costs nothing until looked
	/// at. Infinity draws everything.
	public float DrawMetres
	{
		get => _drawMetres;
		set
		{
			// Only a real change clears and recounts the columns. Infinity equals Infinity, so
			// setting it twice does nothing.
			if (value != _drawMetres)
			{
				_drawMetres = value;
				// The columns within it are worked out again — see `ShowColumns`
				_shownColumns = [];
				// Bumped so anything holding the old set knows to ask again.
				DrawnColumnsVersion++;
				UpdateDetails();
			}
		}
	}

	public double LastFrameWorkMs { get; private set; }
	public int LastFrameUploads { get; private set; }
	public int LastFrameRedrawn { get; private set; }
	public int LastFrameTreeSteps { get; private set; }
	public double LastFrameTreeMs { get; private set; }

	/// The grass-and-heaps material
	public ShaderMaterial HeapMaterial => _heapMaterial;

	/// The structures material
	public ShaderMaterial LandmarkMaterial => _landmarkMaterial;

	private ShaderMaterial[] Materials => [_solidMaterial, _shapedMaterial, _heapMaterial, _landmarkMaterial, _pieceMaterial];

	/// How many piece layers this world's piece types span
	public int PieceLayers { get; private set; }

	/// The piece material
	public ShaderMaterial PieceMaterial => _pieceMaterial;

	/// The glass material the pieces' glass parts are drawn with
	public StandardMaterial3D GlassMaterial => _glassMaterial;

	/// Says whether a piece's slot in a space is taken by one the chunks don't draw
	public Func<BlockPos, PieceSlot, bool> HiddenPieces { get; set; }

	/// Rebuilds the chunks holding these spaces and the chunks holding the blocks below them
	public void RedrawSpaces(IEnumerable<BlockPos> spaces) =>
		_blocksChanged.UnionWith(spaces.SelectMany(s => new[] { s.Chunk, s.Offset(0, -1, 0).Chunk }));

	/// Groups pieces' meshes into a node — solid meshes with the pieces' material, glass with the glass
	/// material and casting no shadow. `daylight` (0 to 1, how well-lit they are by daylight right now)
	/// is baked into the meshes for the shader to day/night-mix by.
	public Node3D DrawPieces(IReadOnlyCollection<(BlockPos, SpacePieces)> spaces, float daylight)
	{
		Node3D root = new();
		MeshData shapedData = new();
		MeshData glassData = new();
		PieceMesher.BuildSpaces(spaces, _client.Items, PieceLayers, daylight, shapedData, glassData);
		SurfaceArrays shaped = SurfaceArrays.From(shapedData);
		// No solid surface means no node, so an empty group gives a bare root.
		if (shaped != null)
		{
			root.AddChild(new MeshInstance3D { Mesh = shaped.ToArrayMesh(), MaterialOverride = _pieceMaterial });
		}
		SurfaceArrays glass = SurfaceArrays.From(glassData);
		if (glass != null)
		{
			root.AddChild(new MeshInstance3D { Mesh = glass.ToArrayMesh(), MaterialOverride = _glassMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
		}
		return root;
	}

	/// Sets how much visible chunks glow on their own after dark. 0 during the day, up to 1 by night.
	public void SetNightGlow(float glow)
	{
		foreach (ShaderMaterial mat in Materials) mat.SetShaderParameter("night_glow", glow);
		_cover.SetNightGlow(glow);
		_trees.SetNightGlow(glow);
	}

	/// Damage readout (held hammer, or dug block): the block being broken and the fraction damaged.
	public void SetTarget(BlockPos? block, float damage)
	{
		// With no block, the target moves far outside the world so no block matches it.
		Vector3 v = block == null ? new Vector3(-1e6f, -1e6f, -1e6f) : new Vector3(block.Value.X, block.Value.Y, block.Value.Z);
		foreach (ShaderMaterial mat in Materials)
		{
			mat.SetShaderParameter("target_block", v);
			mat.SetShaderParameter("target_damage", damage);
		}
		// The chop goes to the trees only when the targeted block is a trunk.
		_trees.SetChop(block is { } b && _client.Blocks[_client.World.GetBlock(b)].Trunk ? b : null, damage);
	}

	/// Draws blocks apart from the world, placed around `pivot` — meshed off the main thread and added
	/// when ready, small sets reusing meshes kept from before. With `grown`, their trees are built too.
	public Node3D DrawDetached(IReadOnlyList<(BlockPos Pos, ushort Block)> blocks, Vector3 pivot, float daylight = 1, bool grown = false)
	{
		Node3D root = new();
		// Nothing to draw: a bare root comes back and no task starts.
		if (blocks.Count == 0) return root;
		// One block of margin on every side. A lowest X of 10 gives `minX` 9, so that block sits
		// at offset 1.
		int minX = blocks.Min(b => b.Pos.X) - 1, minY = blocks.Min(b => b.Pos.Y) - 1, minZ = blocks.Min(b => b.Pos.Z) - 1;
		// Block coordinates times 0.5, so `minX` 9 places the corner at 4.5.
		Vector3 corner = new Vector3(minX, minY, minZ) * 0.5f;
		root.Position = corner - pivot;
		TerrainShape shape = _shape;
		// Only sets of eight blocks or fewer, drawn without their trees, are kept. The key holds the shape and the daylight to
		// two places, so a change in either misses the kept meshes. Blocks listed in another order
		// make another key.
		string key = blocks.Count <= 8 && !grown ? string.Join(';', blocks.Select(b => FormattableString.Invariant($"{b.Pos.X},{b.Pos.Y},{b.Pos.Z},{b.Block}")).Prepend(FormattableString.Invariant($"{shape}|{daylight:0.00}"))) : null;
		// A kept set is added at once, with no background task.
		if (key != null && _detachedKept.TryGetValue(key, out System.Collections.Generic.List<(ArrayMesh Mesh, bool Shaped)> kept)) { AddDetached(root, kept, corner); return root; }
		(BlockPos Pos, ushort Block)[] copy = blocks.ToArray();
		// Trees are built only when asked for and when the terrain has a shape.
		TreeSettings trees = grown && shape != TerrainShape.None ? _treesNow : null;
		Task.Run(() =>
		{
			try
			{
				// Offsets of 31 or more are dropped. A lowest X of 0 keeps blocks up to X 29, so
				// 30 blocks per axis.
				ushort[] padded = new ushort[34 * 34 * 34];
				ushort[] surround = new ushort[36 * 36 * 36];
				foreach ((BlockPos pos, ushort block) in copy)
				{
					int dx = pos.X - minX, dy = pos.Y - minY, dz = pos.Z - minZ;
					if (dx < 31 && dy < 31 && dz < 31)
					{
						padded[VoxelWorld.PaddedIndex(dx, dy, dz)] = block;
						surround[VoxelWorld.SurroundIndex(dx, dy, dz)] = block;
					}
				}
				// The source row, column and layer tie the mesh to the blocks' place in the world.
				ChunkMeshes shape2 = ChunkMesher.Build(padded, _client.World.Blocks,
					shape: shape, surround: shape == TerrainShape.None ? null : surround,
					originY: minY, originX: minX, originZ: minZ, pieces: null, items: null, trees: trees);
				// Trees go through their own queue, to be added by the main thread.
				if (trees != null && TreeSurfaces.From(shape2, true, 0) is { } grownTrees) _detachedTrees.Enqueue((root, grownTrees));
				var meshes = new System.Collections.Generic.List<(SurfaceArrays Arrays, bool Shaped)>();
				foreach ((MeshData data, bool shaped) in new[] { (shape2.Solid, false), (shape2.Shaped, true) })
				{
					SurfaceArrays arrays = SurfaceArrays.From(data);
					if (arrays == null) continue;
					// Daylight is written into Y of each extra, keeping X, for the shader's
					// day/night mix.
					for (int i = 0; i < arrays.Extras.Length; i++) arrays.Extras[i] = new Vector2(arrays.Extras[i].X, daylight);
					meshes.Add((arrays, shaped));
				}
				// Nodes may only be added on the main thread, so the meshes are queued. The key
				// lets them be kept once uploaded.
				_detached.Enqueue((root, meshes, corner, key));
			}
			catch (Exception ex) { _errors.Enqueue($"Drawing blocks apart from the world failed: {ex}"); }
		});
		return root;
	}

	/// Adds a detached block's trees — each part's mesh with its material and the pictures as
	/// multimeshes — then releases the surfaces they came from
	private void AddDetachedTrees(Node3D root, TreeSurfaces trees)
	{
		foreach ((TreeSurfaces.TreePart part, Material material) in new[] { (TreeSurfaces.TreePart.Bark, (Material)_trees.Bark), (TreeSurfaces.TreePart.Leaves, _trees.Leaves), (TreeSurfaces.TreePart.Natural, _trees.Natural), (TreeSurfaces.TreePart.Crystals, _trees.Crystals) })
		{
			ArrayMesh mesh = trees.Upload(part);
			if (mesh != null) root.AddChild(new MeshInstance3D { Mesh = mesh, MaterialOverride = material });
		}
		// The pictures, one node per kind, in the renderer's meshes and shading
		foreach (List<(int Kind, float[] Cloud, int Instances)> sprays in new[] { trees.Sprays, trees.ShadowSprays })
		{
			// Compared by reference to tell the shadow list from the visible one.
			bool shadow = sprays == trees.ShadowSprays;
			foreach ((int kind, float[] cloud, int instances) in sprays)
			{
				MultiMesh multi = new() { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true, UseCustomData = true, Mesh = _trees.SprayMeshes[kind], InstanceCount = instances, Buffer = cloud };
				// Shadow pictures only cast shadows. When they exist, the visible pictures cast
				// none, so no shadow falls twice.
				root.AddChild(new MultiMeshInstance3D { Multimesh = multi, MaterialOverride = _trees.SprayMaterial(kind), CastShadow = shadow ? GeometryInstance3D.ShadowCastingSetting.ShadowsOnly : trees.ShadowSprays.Count > 0 ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.On });
			}
		}
		// Released only after every part and picture above has been handed over.
		trees.Release();
	}

	private void AddDetached(Node3D root, System.Collections.Generic.List<(ArrayMesh Mesh, bool Shaped)> meshes, Vector3 corner)
	{
		// Freed nodes are pruned before more are added, so the list doesn't grow forever.
		_detachedDrawn.RemoveAll(other => !GodotObject.IsInstanceValid(other.Instance));
		foreach ((ArrayMesh mesh, bool shaped) in meshes)
		{
			MeshInstance3D node = new() { Mesh = mesh, MaterialOverride = DetachedMaterial(shaped, corner) };
			root.AddChild(node);
			_detachedDrawn.Add((node, shaped, corner));
		}
	}

	private ShaderMaterial DetachedMaterial(bool shaped, Vector3 corner)
	{
		// Duplicated so each node's `local_origin` doesn't change the shared terrain material.
		ShaderMaterial material = (ShaderMaterial)(shaped ? _shapedMaterial : _solidMaterial).Duplicate();
		material.SetShaderParameter("local_space", true);
		material.SetShaderParameter("local_origin", corner);
		material.SetShaderParameter("owner_in_uv", false);
		// Break damage is never shown on detached blocks.
		material.SetShaderParameter("target_block", new Vector3(-1e6f, -1e6f, -1e6f));
		return material;
	}

	private void RedressDetached()
	{
		_detachedDrawn.RemoveAll(other => !GodotObject.IsInstanceValid(other.Instance));
		// Each node gets a fresh copy of the current base material.
		foreach ((MeshInstance3D node, bool shaped, Vector3 corner) in _detachedDrawn)
			node.MaterialOverride = DetachedMaterial(shaped, corner);
	}

	/// Whether this level draws heaps at all — none get made when the terrain has no shape
	public bool DrawsHeaps => _shape != TerrainShape.None;

	/// The columns drawn — every one when the draw distance is no limit, else those shown within it
	public IReadOnlySet<(int X, int Z)> DrawnColumns()
		=> float.IsPositiveInfinity(_drawMetres) ? _drawnColumns : _shownColumns;

	/// Narrows the drawn columns to those within the draw distance, counting a new version whenever
	/// that set changes
	private void ShowColumns()
	{
		// With no limit, `DrawnColumns` reads `_drawnColumns` directly, so there is nothing to
		// narrow.
		if (float.IsPositiveInfinity(_drawMetres)) return;
		HashSet<(int X, int Z)> shown = _drawnColumns.Where(c => GroundDistance(new ChunkPos(c.X, 0, c.Z)) <= _drawMetres).ToHashSet();
		// The version only moves when the set really changes.
		if (shown.SetEquals(_shownColumns)) return;
		_shownColumns = shown;
		DrawnColumnsVersion++;
	}

	/// How many times the drawn column set has changed
	public int DrawnColumnsVersion { get; private set; }

	/// Switches the detail level: triangle count and what's dug/built (Shape), and whether variety is
	/// drawn — the chunks are made fresh when the shape changes.
	public void SetLook(TerrainShape shape, bool fine)
	{
		// Shader parameters are set on every call. The early return below only skips the rebuild.
		_solidMaterial.SetShaderParameter("fine", fine);
		_solidMaterial.SetShaderParameter("across_world", fine);
		_pieceMaterial.SetShaderParameter("fine", fine);
		_pieceMaterial.SetShaderParameter("across_world", fine);
		_landmarkMaterial.SetShaderParameter("fine", fine);
		_landmarkMaterial.SetShaderParameter("across_world", fine);
		_shapedMaterial.SetShaderParameter("fine", fine);
		_heapMaterial.SetShaderParameter("fine", fine);
		_detailMaterial.SetShaderParameter("fine", fine);
		if (shape == _shape && fine == _fine) return;
		bool changed = shape != _shape;
		(_shape, _fine) = (shape, fine);
		// Only a shape change remakes the chunks. `fine` is handled by the shaders alone.
		if (changed) foreach (ChunkPos pos in _meshed) Enqueue(pos);
	}

	/// How much per-position variety is drawn — the quality page reads it to show which level it's on.
	public GraphicsLevel VarietyLevel => _variety;

	/// The lighting noise every drawn material's `macro_noise` slot carries — one 512×512 noise shared
	/// by all. Built at its first use and kept.
	public Texture2D MacroNoise
	{
		get
		{
			if (_macroNoise == null)
			{
				const int size = 512;
				byte[] bytes = _keep.Get("macro-noise", size, 1, 1 << 20, () => [TextureVariety.NoiseLayer(size)])[0];
				Image image = Image.CreateFromData(size, size, false, Image.Format.Rgba8, bytes);
				// Mipmaps are made before upload and kept along with the texture.
				image.GenerateMipmaps();
				_macroNoise = ImageTexture.CreateFromImage(image);
			}
			return _macroNoise;
		}
	}

	/// The look-table texture — built at its first use
	private ImageTexture LookTexture => _lookTexture ??= ImageTexture.CreateFromImage(
		Image.CreateFromData(256, 8, false, Image.Format.Rgba8, _lookTable));

	/// How detailed the bodies per block are
	public GraphicsLevel DetailLevel => _detail;

	/// The anisotropy the bodies and heaps' textures are sampled at — null for the world's own
	public int? AnisotropyOverride { get; set; }

	/// How long drawing the textures took the meshing that made them. 0 until the first meshing rebuild.
	public double TexturesMs { get; private set; }
	/// The textures' own cost, as kept by the cache they're stored in
	public double TexturesMadeMs => _keep.MadeMs;
}
