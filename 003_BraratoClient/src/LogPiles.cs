using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Display;
using Brarato.Core.Items;
using Brarato.Core.World.Meshing;
using Brarato.Net;
using Godot;
using ChunkMesher = Brarato.Core.World.Meshing.ChunkMesher;
using Vector2 = Godot.Vector2;
using Vector3 = Godot.Vector3;
using Vector4 = System.Numerics.Vector4;
using Quaternion = System.Numerics.Quaternion;

namespace Brarato.Client;

/// <summary>
/// The logs of a pile of remains, drawn lying down along X: one cylinder per run of full logs, smaller
/// cylinders for part logs, each with end-grain discs; and sprays of twigs over the pile's twigs.
/// </summary>
public static class LogPiles
{
	private const float Block = 0.5f;
	private const float Radius = 0.115f;
	private const int Sides = 12;
	private const float RaggedEnds = 0.06f;
	private const int SpraysASpace = 3;
	private const float SprayLength = 0.75f;

	/// <summary>Whether a placed thing is an item that is the seed of a tree.</summary>
	public static bool AmongTwigs(GameClient client, PileLooks.PlacedThing thing) =>
		client.Items.Contains(thing.Item) && client.Items[thing.Item].SeedOf is not null;

	public static bool Draws(GameClient client, PileLooks.PlacedBlock block) => PileLooks.DrawnAsWood(block, client.Blocks);

	/// <summary>The pile's logs as one mesh of bark and end grain, and the sprays over its twigs as one
	/// MultiMesh per spray model. A seed among the remains picks the tree species whose bark and leaf colour
	/// are used; otherwise the species follows from the kind of wood.</summary>
	public static Node3D Build(GameClient client, ChunkRenderer renderer, RemainsMessage remains,
		IReadOnlyList<PileLooks.PlacedBlock> blocks)
	{
		List<PileLooks.PlacedBlock> found = blocks.Where(b => Draws(client, b)).ToList();
		// Null, not an empty node, when nothing draws, so callers must handle null.
		if (found.Count == 0) return null;
		Node3D pile = new();
		string seeded = (remains.Contents ?? Array.Empty<(string, float)>())
			.Select(c => client.Items.Contains(c.Item) ? client.Items[c.Item].SeedOf : null)
			.FirstOrDefault(s => s is not null);
		// With no seed, seeded is null, no species matches, and the fallbacks below apply.
		TreeSpecies seededSpecies = Trees.Species.FirstOrDefault(s => s.Leaves.Length > 0 && s.Leaves == seeded);
		TreeView looks = renderer.TreeLooks;
		LogMesh logs = new();
		ushort timber = client.Blocks.ByKey("timber").Id;
		// Full logs along one row (layer, z) of the same item join into one cylinder per unbroken run of x.
		foreach (var row in found.Where(b => b.Block == timber && b.Fullness >= 0.999f)
			.GroupBy(b => (b.Layer, b.Z, b.Item)))
		{
			List<int> xs = row.Select(b => b.X).OrderBy(x => x).ToList();
			var bark = BarkOf(client, row.Key.Item3, seededSpecies);
			int run = 0;
			while (run < xs.Count)
			{
				int end = run;
				while (end + 1 < xs.Count && xs[end + 1] == xs[end] + 1) end++;
				// x is a block centre, so a run of x = 3..5 spans 2.5..5.5 blocks, which is
				// 1.25..2.75 in world units. A repeated x ends the run, starting a second
				// cylinder.
				Logs(logs, bark, remains.Id, xs[run] - 0.5f, xs[end] + 0.5f, row.Key.Layer, row.Key.Z, 1f);
				run = end + 1;
			}
		}
		List<PileLooks.PlacedBlock> quarter = found.Where(b => b.Block == timber && b.Fullness < 0.999f).ToList();
		foreach (var log in quarter)
		{
			// A part log is scaled by the cube root of its fullness, but never below 0.35.
			float radius = Math.Max(0.35f, MathF.Cbrt(log.Fullness));
			Logs(logs, BarkOf(client, log.Item, seededSpecies), remains.Id, log.X - 0.5f * radius,
				log.X + 0.5f * radius, log.Layer, log.Z, radius);
		}
		if (logs.Bark.Count > 0)
		{
			MeshInstance3D mesh = new()
			{
				Mesh = logs.Mesh(),
				Name = "Logs",
			};
			// Two surfaces: the bark takes the trees' bark material, the ends the end-grain shader.
			mesh.SetSurfaceOverrideMaterial(0, looks.Bark);
			mesh.SetSurfaceOverrideMaterial(1, Ends);
			pile.AddChild(mesh);
		}
		// Sprays of twigs over each of the pile's twigs.
		List<PileLooks.PlacedBlock> twigs = found.Where(b => b.Item == "twigs").ToList();
		if (twigs.Count > 0)
		{
			// With no seed, the sprays use the first species.
			TreeSpecies species = seededSpecies ?? Trees.Species[0];
			// The sprays take the colour of the species' leaves.
			Vector4 cloud = client.Blocks.ByKey(species.Leaves).ColorRgba;
			var (sprayFirst, sprayVariants) = SpraysOf(species.Form);
			List<ChunkMesher.SprayInstance> sprays = new();
			foreach (PileLooks.PlacedBlock log in twigs)
			{
				// A part block's sprays shrink the same way a part log does.
				float growth = log.Fullness >= 0.999f ? 1f : Math.Max(0.35f, MathF.Cbrt(log.Fullness));
				// The floor the sprays rest on (see PileLooks.TwigsFloor).
				float floor = PileLooks.TwigsFloor(blocks, log);
				for (int i = 0; i < SpraysASpace; i++)
				{
					// The draws below come off this generator in a fixed order. Adding, removing
					// or reordering any of them reshuffles every spray.
					Random jitter = new(HashCode.Combine(remains.Id, log.X, log.Layer, log.Z, i));
					byte variant = (byte) (sprayFirst + jitter.Next(sprayVariants));
					// Any heading, a little pitch and roll.
					Quaternion aim = Quaternion.CreateFromYawPitchRoll(jitter.NextSingle() * MathF.PI * 2,
						(jitter.NextSingle() - 0.5f) * 0.35f, (jitter.NextSingle() - 0.5f) * 0.5f);
					// Scattered about the block's centre, just above the floor.
					System.Numerics.Vector3 add = new(
						(log.X + (jitter.NextSingle() - 0.5f) * 0.8f) * Block,
						floor + 0.02f + jitter.NextSingle() * 0.08f * growth,
						(log.Z + (jitter.NextSingle() - 0.5f) * 0.8f) * Block);
					// The model's reach is first normalised to SprayLength, then scaled by 0.75 to
					// 1.1 and by growth. At full growth a spray's reach is about 0.56 to 0.83,
					// whatever the model's size.
					float scale = SprayLength / LengthOf(variant) * (SprayLength + 0.35f * jitter.NextSingle()) * growth;
					// Each spray's tint, 0.7–0.95, rides in the leaf colour's W.
					float tint = 0.7f + 0.25f * jitter.NextSingle();
					System.Numerics.Vector3 lean = System.Numerics.Vector3.Normalize(
						new System.Numerics.Vector3(jitter.NextSingle() - 0.5f, 1.2f, jitter.NextSingle() - 0.5f));
					sprays.Add(new ChunkMesher.SprayInstance(variant, add, aim, scale, cloud with { W = tint }, lean, 0f));
				}
			}
			// One MultiMesh per spray model, each with its own material.
			foreach (var (variant, data, count) in TreeSurfaces.SprayBuffers(sprays))
			{
				// Godot lets TransformFormat, UseColors and UseCustomData change only while
				// InstanceCount is zero, so they must come before InstanceCount in this
				// initializer.
				MultiMesh mm = new()
				{
					TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
					UseColors = true,
					UseCustomData = true,
					Mesh = looks.SprayMeshes[variant],
					InstanceCount = count,
				};
				// The buffer's length must match InstanceCount and the chosen formats, so it is
				// set only after them.
				mm.Buffer = data;
				pile.AddChild(new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = looks.SprayMaterial(variant) });
			}
		}
		return pile;
	}

	/// <summary>The bark and trunk colour a kind of log shows: the seed's species when its trunk yields this
	/// item; else a species of the matching form ("banded_wood" for banded trees, saplings otherwise) whose trunk
	/// yields it; else any species whose trunk yields it; else the second species.</summary>
	private static (int Bark, Vector4 Cloud) BarkOf(GameClient client, string item, TreeSpecies seeded)
	{
		TreeSpecies species = seeded is not null && !seeded.Bare && client.Blocks.ByKey(seeded.Trunk).MinedAs == item
			? seeded
			: Trees.Species.FirstOrDefault(s => s.Form == (item == "banded_wood" ? TreeForm.Banded : TreeForm.Saplings)
					&& !s.Bare && client.Blocks.ByKey(s.Trunk).MinedAs == item)
				?? Trees.Species.FirstOrDefault(s => !s.Bare && client.Blocks.ByKey(s.Trunk).MinedAs == item)
				?? Trees.Species[1];
		return (species.Bark, client.Blocks.ByKey(species.Trunk).ColorRgba);
	}

	/// <summary>The spray models a tree form wears: the first model's index and how many variants follow it.</summary>
	private static (int First, int Variants) SpraysOf(TreeForm form) => form switch
	{
		TreeForm.Saplings => (24, 12),
		TreeForm.Standard => (42, 8),
		TreeForm.Evergreen => (75, 10),
		TreeForm.Banded or TreeForm.Bent => (90, 8),
		TreeForm.Climber => (114, 4),
		_ => (0, 16),
	};

	/// <summary>A spray model's reach: the farthest of its positions from the origin, at least 0.1.
	/// Memoised per model, as this runs per instance.</summary>
	private static readonly Dictionary<int, float> SprayLengths = new();
	private static float LengthOf(int variant)
	{
		if (!SprayLengths.TryGetValue(variant, out float length))
		{
			CoverModel model = ChunkMesher.SprayModels[variant];
			// The 0.1 floor keeps the divide in the scale finite. An empty model counts as reach
			// 1.
			SprayLengths[variant] = length = Math.Max(0.1f,
				model.Positions.Length == 0 ? 1f : model.Positions.Max(p => p.Length()));
		}
		return length;
	}

	/// <summary>A two-by-two stack of cylinders from fromX to toX, each with its own radius, ragged ends, shade
	/// and seed, all drawn from a hash of the pile and its place.</summary>
	private static void Logs(LogMesh mesh, (int Bark, Vector4 Cloud) bark, int pile, float fromX, float toX, int layer, int z, float scale)
	{
		for (int i = 0; i < 2; i++)
		for (int j = 0; j < 2; j++)
		{
			// HashCode.Combine is seeded afresh in each process, so a pile's jitter is stable only
			// within one run. Folding in floor(fromX) gives each run or part log on the same row
			// its own draw.
			Random rng = new(HashCode.Combine(pile, layer, z, i, j, (int) MathF.Floor(fromX)));
			float r = Radius * scale * (0.86f + 0.2f * rng.NextSingle());
			// The stack is two high and two wide: i = 0 and 1 sit 1 and 3 radii above the layer
			// floor, and j = 0 and 1 sit one radius either side of the row's centre. At scale 1
			// that is y + 0.115 or y + 0.345, and z ± 0.115. Spacing uses the unjittered radius,
			// so the jittered logs may overlap or leave small gaps.
			Vector3 centre = new(0, layer * Block + Radius * scale * (i * 2 + 1), z * Block + (j - 0.5f) * 2 * Radius * scale);
			// Each end is pulled inward by up to RaggedEnds, so neighbouring stacks don't end
			// flush.
			var (x1, x2) = (fromX * Block + rng.NextSingle() * RaggedEnds, toX * Block - rng.NextSingle() * RaggedEnds);
			mesh.Log(centre with { X = x1 }, centre with { X = x2 }, r, bark, 0.82f + 0.18f * rng.NextSingle(),
				rng.NextSingle());
		}
	}

	/// <summary>The pile's logs: bark around each cylinder, plus the end discs that carry the grain.</summary>
	private sealed class LogMesh
	{
		public Surface Bark { get; } = new();
		public Surface Ends { get; } = new();

		public void Log(Vector3 from, Vector3 to, float radius, (int Bark, Vector4 Cloud) bark, float shade, float seed)
		{
			Vector3 axis = (to - from).Normalized();
			Vector3 u = axis.Cross(Vector3.Up);
			// The cross product's length is the sine of the axis's angle from up. Within 30° of
			// vertical, it falls back to Back so the ring basis never collapses.
			u = u.LengthSquared() > 0.25f ? u.Normalized() : Vector3.Back;
			Vector3 v = u.Cross(axis).Normalized();
			float length = from.DistanceTo(to);
			var colour = new Color(bark.Cloud.X, bark.Cloud.Y, bark.Cloud.Z, ChunkMesher.BarkAlpha(bark.Bark, shade));
			int ringTop = Bark.Count;
			// Sides + 1 columns repeat the seam vertex, so U runs from 0 to 1 without wrapping.
			// Vertex 2k is on the from ring and 2k + 1 on the to ring.
			for (int k = 0; k <= Sides; k++)
			{
				float theta = MathF.PI * 2 * k / Sides;
				Vector3 outward = u * MathF.Cos(theta) + v * MathF.Sin(theta);
				// This bulge must match the end disc's, or the rim won't meet the bark.
				float bulge = 1f + 0.04f * MathF.Sin(theta * 3 + seed * 7);
				Bark.Add(from + outward * radius * bulge, outward, colour, new Vector2(k / (float) Sides, seed * 3));
				// The bark texture repeats every 0.9 units along the log, and the seed offsets
				// where it starts.
				Bark.Add(to + outward * radius * bulge, outward, colour, new Vector2(k / (float) Sides, seed * 3 + length / 0.9f));
			}
			for (int k = 0; k < Sides; k++)
			{
				int bottom = ringTop + 2 * k;
				int top = ringTop + 2 * k + 1;
				int bottomNext = ringTop + 2 * k + 2;
				int topNext = ringTop + 2 * k + 3;
				Bark.Triangle(bottom, top, topNext);
				Bark.Triangle(bottom, topNext, bottomNext);
			}

			// White, with the shade in alpha, because the end shader reads COLOR.a as the shade.
			var iso = new Color(1, 1, 1, shade);
			foreach ((Vector3 centre, Vector3 normal) in new[] { (from, -axis), (to, axis) })
			{
				int first = Ends.Count;
				Ends.Add(centre, normal, iso, Vector2.Zero, seed);
				for (int k = 0; k <= Sides; k++)
				{
					float theta = MathF.PI * 2 * k / Sides;
					Vector3 outward = u * MathF.Cos(theta) + v * MathF.Sin(theta);
					float bulge = 1f + 0.04f * MathF.Sin(theta * 3 + seed * 7);
					// The rim UV is about 1 (0.96 to 1.04 with bulge), so the shader's dark band
					// at 0.86 to 0.93 falls just inside the bark.
					Ends.Add(centre + outward * radius * bulge, normal, iso,
						new Vector2(MathF.Cos(theta), MathF.Sin(theta)) * bulge, seed);
				}
				for (int k = 0; k < Sides; k++)
					Ends.Triangle(first, first + 1 + k, first + 2 + k);
			}
		}

		public ArrayMesh Mesh()
		{
			ArrayMesh mesh = new();
			Bark.AddTo(mesh);
			Ends.AddTo(mesh);
			return mesh;
		}
	}

	/// <summary>A surface's vertex and index lists and their hand-off to an ArrayMesh. Each triangle is wound
	/// by comparing its geometric normal with its vertices' normals.</summary>
	private sealed class Surface()
	{
		private readonly List<Vector3> _positions = [];
		private readonly List<Vector3> _normals = [];
		private readonly List<Color> _colours = [];
		private readonly List<Vector2> _uvs = [];
		private readonly List<Vector2> _uv2s = [];
		private readonly List<int> _indices = [];

		public int Count => _positions.Count;

		public void Add(Vector3 position, Vector3 normal, Color colour, Vector2 uv, float seed = 0f)
		{
			_positions.Add(position);
			_normals.Add(normal);
			_colours.Add(colour);
			_uvs.Add(uv);
			_uv2s.Add(new Vector2(seed, 0));
		}

		public void Triangle(int a, int b, int c)
		{
			Vector3 centroid = _normals[a] + _normals[b] + _normals[c];
			Vector3 geometric = (_positions[b] - _positions[a]).Cross(_positions[c] - _positions[a]);
			// Godot treats clockwise triangles as front-facing, so the order is kept only when the
			// right-handed cross product points against the vertex normals. Callers may pass
			// corners in either order.
			_indices.AddRange(geometric.Dot(centroid) < 0 ? [a, b, c] : [a, c, b]);
		}

		public void AddTo(ArrayMesh mesh)
		{
			Godot.Collections.Array arrays = [];
			// Godot expects exactly ArrayType.Max entries. Unset ones stay null.
			arrays.Resize((int) Mesh.ArrayType.Max);
			arrays[(int) Mesh.ArrayType.Vertex] = _positions.ToArray();
			arrays[(int) Mesh.ArrayType.Normal] = _normals.ToArray();
			arrays[(int) Mesh.ArrayType.Color] = _colours.ToArray();
			arrays[(int) Mesh.ArrayType.TexUV] = _uvs.ToArray();
			arrays[(int) Mesh.ArrayType.TexUV2] = _uv2s.ToArray();
			arrays[(int) Mesh.ArrayType.Index] = _indices.ToArray();
			EngineMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays, 0);
		}
	}

	private static ShaderMaterial _ends;

	// The end-grain disc: UV is the place on the disc (centre at zero, rim at one), UV2.x the log's seed,
	// COLOR.a its shade; ALBEDO = ring colour × shade.
	private const string EndShader = """
		shader_type spatial;
		render_mode diffuse_burley;

		varying float seed;
		varying float shade;

		// HAZE

		vec3 to_linear(vec3 c) {
		    return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
		}

		void vertex() {
		    seed = UV2.x;
		    shade = COLOR.a;
		}

		void fragment() {
		    float r = length(UV);
		    float a = atan(UV.y, UV.x);
		    float wobble = sin(a * 3.0 + seed * 6.28) * 0.035 + sin(a * 7.0 + seed * 17.0) * 0.015;
		    float rings = 0.5 + 0.5 * sin((r + wobble) * 44.0 + seed * 9.0);
		    vec3 heart = to_linear(vec3(0.68, 0.50, 0.31));
		    vec3 sap = to_linear(vec3(0.85, 0.73, 0.54));
		    vec3 c = mix(heart, sap, smoothstep(0.25, 0.75, r + wobble)) * mix(0.84, 1.0, rings);
		    // A check or two split out from the heart as the wood dried.
		    float split = abs(fract((a / 6.2832) * 2.0 + seed) - 0.5);
		    c *= mix(0.55, 1.0, smoothstep(0.0, 0.012 / max(r, 0.05), split) + step(0.7, r) + step(r, 0.12));
		    c = mix(c, to_linear(vec3(0.27, 0.20, 0.15)), smoothstep(0.86, 0.93, r));
		    ALBEDO = c * shade;
		    ROUGHNESS = 0.85;
		    SPECULAR = 0.25;
		    FOG = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
		}
		""";
	/// <summary>
	/// Built once and shared by every pile.
	/// </summary>
	private static ShaderMaterial Ends => _ends ??= new ShaderMaterial { Shader = new Shader { Code = Haze.Into(EndShader) } };
	public static string EndShaderCode => Haze.Into(EndShader);
}
