using System;
using System.Collections.Generic;
using Brarato.Core.Display.Textures;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core.World;
using Godot;
using Godot.Collections;
using NoiseField = Brarato.Core.Display.Textures.SizedNoise;

namespace Brarato.Client;

/// The 2.0 m block-face textures, 256 px a face, painted per block key from seeded noise:
/// a natural set and a struck-grain set, kept between runs when a keeper is given.
public static class FineTextures
{
	/// <summary>
	/// Painter derives its grid unit as Size / 128, so this should stay a multiple of 128. At 256
	/// one unit of the 128-grid is 2 px.
	/// </summary>
	public const int Size = 256;

	/// Every block surface is this many world metres across; its pieces, a quarter of that.
	public const float Metres = 2.0f;
	/// <summary>
	/// A quarter of Metres: 2.0 / 4 = 0.5.
	/// </summary>
	public const float PieceMetres = 0.5f;

	/// The natural stock, one layer per block as the registry lists it.
	public static Texture2DArray Build(BlockRegistry blocks, TextureKeeper? keep = null) =>
		ArrayOf(Images(blocks, new Painter(Size).Pixel, "first", keep, PieceTextures.Fine));

	/// The same stock with the world at the struck grain — set beside it in the same dress.
	public static Texture2DArray BuildHacked(BlockRegistry blocks, TextureKeeper? keep = null) =>
		ArrayOf(Images(blocks, new Painter(Size).Hacked, "first-cut", keep));

	/// Both sets, made on the given number of threads.
	public static FirstSet MakeFirst(BlockRegistry blocks, TextureKeeper keep, int threads) => new(
		Natural: Images(blocks, new Painter(Size).Pixel, "first", keep, PieceTextures.Fine, threads),
		Cut: Images(blocks, new Painter(Size).Hacked, "first-cut", keep, null, threads));

	/// <summary>
	/// CreateFromImages wants every layer to share size, format and mipmap state. Both Images paths
	/// give 256×256 Rgb8 with mipmaps.
	/// </summary>
	public static Texture2DArray ArrayOf(Godot.Collections.Array<Image> images)
	{
		var array = new Texture2DArray();
		array.CreateFromImages(images);
		return array;
	}

	/// The stock proven as one image, each stock set twice: the natural read on the top, the
	/// world at the struck grain under it — the handling is set beside the look.
	public static Image Sheet(BlockRegistry blocks, IReadOnlyList<string> keys)
	{
		var painter = new Painter(Size);
		// Each key gets one Size-wide column. The natural read fills rows 0..Size-1 and the struck
		// grain fills Size..2·Size-1.
		var sheet = Image.CreateEmpty(Size * keys.Count, 2 * Size, false, Image.Format.Rgb8);
		for (int i = 0; i < keys.Count; i++)
		{
			var block = blocks.ByKey(keys[i]);
			// This must match the seed in Layer and Images, so the sheet shows the same pattern
			// that ships. The uint product wraps, which spreads neighbouring ids apart.
			uint seed = block.Id * 2654435761u;
			// The side colour is taken to linear so Shade can scale it before returning to sRGB. A
			// detail of 0.5 gives 2·0.5 = 1, 1^2.4 = 1, so a mean grey leaves the colour as it is.
			// A detail of 0.25 gives 0.5^2.4 ≈ 0.19 and 0.75 gives 1.5^2.4 ≈ 2.65. The Max keeps
			// the base off the negative values that Hacked's shift can produce.
			var colour = new Color(block.SideColorRgba.X, block.SideColorRgba.Y, block.SideColorRgba.Z, 1).SrgbToLinear();
			// Shade: the detail's brightness about a grain mean of one half, laid over the
			// block's side colour in linear space.
			Color Shade(Color detail) => new Color(
				colour.R * MathF.Pow(Math.Max(2 * detail.R, 0), 2.4f),
				colour.G * MathF.Pow(Math.Max(2 * detail.G, 0), 2.4f),
				colour.B * MathF.Pow(Math.Max(2 * detail.B, 0), 2.4f),
				1).LinearToSrgb();
			for (int y = 0; y < Size; y++)
				for (int x = 0; x < Size; x++)
				{
					// Hacked calls Pixel itself, so the second row paints the natural read again
					// beneath its own grain.
					sheet.SetPixel(i * Size + x, y, Shade(painter.Pixel(block, x, y, seed)));
					sheet.SetPixel(i * Size + x, Size + y, Shade(painter.Hacked(block, x, y, seed)));
				}
		}
		return sheet;
	}

	/// SurfacePatterns' marks + hoards — the art's code form. `cut` for the second set.
	public static byte[] CodeLayer(BlockType block, int size, bool cut) =>
		SurfacePatterns.HasMarks(block) ? SurfacePatterns.MarksLayer(block, size, cut)
		: SurfacePatterns.IsHoard(block) ? SurfacePatterns.HoardLayer(block, size, cut)
		: Layer(block, size, cut,
			layout: !cut && MaterialLooks.Of(block) is { LaidOver: true });

	/// The code forms' heights — null where MaterialLook rules (the raked piles).
	public static float[]? CodeHeights(BlockType block, int size, bool cut) =>
		SurfacePatterns.HasMarks(block) ? SurfacePatterns.MarksHeights(block, size, cut)
		: SurfacePatterns.IsHoard(block) ? SurfacePatterns.HoardHeights(block, size, cut)
		: null;

	/// One stock set, one block — the authoring pass's render, the very encode Images ships.
	public static byte[] FirstSetLayer(BlockType block, int size) =>
		Layer(block, size, cut: false, layout: false);

	/// <summary>
	/// Unlike Images, this writes four bytes a texel (RGBA) with no mipmaps. The alpha channel
	/// carries the shine mask.
	/// </summary>
	private static byte[] Layer(BlockType block, int size, bool cut, bool layout)
	{
		var painter = new Painter(size);
		uint seed = block.Id * 2654435761u;
		var layer = new byte[size * size * 4];
		// The alpha marks the shine: a texel brighter than MaterialLooks' per-key cut; with
		// no cut, no texel shines (alpha zero).
		float shineAbove = MaterialLooks.ShineAbove(block.Key) ?? float.MaxValue;
		for (int y = 0; y < size; y++)
			for (int x = 0; x < size; x++)
			{
				// `cut` wins over `layout`, so a cut layer never shows the laid-over layout.
				var pixel = cut ? painter.Hacked(block, x, y, seed)
					: layout ? painter.Layout(block, x, y, seed)
					: painter.Pixel(block, x, y, seed);
				int i = (y * size + x) * 4;
				// Colours leave 0..1 through Hacked's shift and the tints (Glint can scale by
				// 1.18), so each channel is clamped before the byte cast. The cast truncates: 0.5
				// → 127.
				layer[i] = (byte)Math.Clamp(pixel.R * 255, 0, 255);
				layer[i + 1] = (byte)Math.Clamp(pixel.G * 255, 0, 255);
				layer[i + 2] = (byte)Math.Clamp(pixel.B * 255, 0, 255);
				// The mean of the three channels is tested. With no cut, float.MaxValue is never
				// exceeded and every alpha is 0.
				layer[i + 3] = (pixel.R + pixel.G + pixel.B) / 3 > shineAbove ? (byte)255 : (byte)0;
			}
		return layer;
	}

	/// With a keeping, the sets made before are read from it when its records vouch; else
	/// they are made and kept. `threads` -1 is the machine's.
	private static Godot.Collections.Array<Image> Images(BlockRegistry blocks,
		Func<BlockType, int, int, uint, Color> pixel, string set, TextureKeeper? keep,
		Func<IEnumerable<byte[]>>? after = null, int threads = -1)
	{
		// `after` is counted as ten layers. The keeper's read is checked against this total, so it
		// must equal what `after` yields.
		int layers = blocks.All.Count + (after == null ? 0 : 10);
		// This is the byte length of one kept layer: Size² Rgb8 texels plus mip levels. The kept
		// data is taken after GenerateMipmaps, so it includes the chain.
		int keptLength = SurfaceMaps.MipmappedLength(Size, 3);
		var ImagesRGBA = new Godot.Collections.Array<Image>();
		var reused = keep?.Read(set, Size, layers, keptLength);
		if (reused != null)
		{
			// Kept bytes already hold the mip chain, so the images are made with mipmaps on. The
			// made path instead builds them without and generates them.
			foreach (var layer in reused) ImagesRGBA.Add(Image.CreateFromData(Size, Size, true, Image.Format.Rgb8, layer));
			return ImagesRGBA;
		}
		// Only the making is timed. A reuse returns above and records nothing.
		var made = Stopwatch.StartNew();
		var Layers = new byte[blocks.All.Count][];
		// A limit of -1 leaves the parallelism unbounded. Every thread calls the same `pixel`
		// delegate, and so the same Painter.
		Parallel.For(0, blocks.All.Count, new ParallelOptions { MaxDegreeOfParallelism = threads }, index =>
		{
			var block = blocks.All[index];
			// This is the same seed as Layer and Sheet, so a block paints identically in every
			// path.
			uint seed = block.Id * 2654435761u;
			var layer = new byte[Size * Size * 3];
			for (int y = 0; y < Size; y++)
				for (int x = 0; x < Size; x++)
				{
					var colour = pixel(block, x, y, seed);
					int i = (y * Size + x) * 3;
					layer[i] = (byte)Math.Clamp(colour.R * 255, 0, 255);
					layer[i + 1] = (byte)Math.Clamp(colour.G * 255, 0, 255);
					layer[i + 2] = (byte)Math.Clamp(colour.B * 255, 0, 255);
				}
			// Each index writes only its own slot, so layer order follows blocks.All whatever the
			// thread timing. A layer's index is its block's index.
			Layers[index] = layer;
		});
		// `after` runs only when the set is made. Its layers always come after every block layer.
		var all = Layers.Concat(after?.Invoke() ?? []);
		foreach (var layer in all)
		{
			var image = Image.CreateFromData(Size, Size, false, Image.Format.Rgb8, layer);
			// Mipmaps must be generated before the bytes are kept below. Otherwise the kept length
			// would not match keptLength on the next read.
			image.GenerateMipmaps(false);
			ImagesRGBA.Add(image);
		}
		keep?.AddMade(made.Elapsed.TotalMilliseconds);
		// The keeper gets the final mipmapped bytes in layer order, the order Read hands back.
		keep?.Keep(set, Size, [.. ImagesRGBA.Select(image => (byte[])image.GetData())]);
		return ImagesRGBA;
	}

	/// The plaque's lettering: up to five rows of twelve glyphs in 4×8 cells from (7, 12), each
	/// glyph a hashed pick of six strokes; the last row shorter and centred, some cells blank.
	private static float Lettering(float u, float v, uint seed)
	{
		// Cells are 4 units wide and 8 tall from (7, 12). Rows 0..4 cover v 12..52 and columns
		// 0..11 cover u 7..55; anything outside is blank.
		int row = (int)MathF.Floor((v - 12) / 8), column = (int)MathF.Floor((u - 7) / 4);
		// For a hash in [0, 1) this gives a width of 5..8. The last row keeps columns with |2c + 1
		// − 12| < width. Width 5 keeps columns 4..7 (four glyphs); width 8 keeps columns 2..9
		// (eight).
		int lastWidth = 5 + (int)(Noise.Hash(4, 0, seed + 415) * 4);
		if (row < 0 || row > 4 || column < 0 || column >= 12
			|| row == 4 && Math.Abs(2 * column + 1 - 12) >= lastWidth
			|| Noise.Hash(column, row, seed + 417) < 0.17f)
			return 0;
		// These are the coordinates inside the cell. Strokes span u 0.5..2.5 and v 0.5..4.5,
		// leaving a gap column and a lower gap between glyphs.
		float gu = u - 7 - column * 4, gv = v - 12 - row * 8;
		// Six bits pick six strokes, one each.
		int strokes = (int)(Noise.Hash(column, row, seed + 419) * 64);
		// Any glyph with fewer than two strokes gets bits 1 and 16, the uprights and the foot. For
		// example 4 becomes 4 | 17 = 21.
		if (int.PopCount(strokes) < 2) strokes |= 17;
		float ink = 0;
		if ((strokes & 1) != 0) ink += Ink(Seg(gu, gv, 0.5f, 0.5f, 0.5f, 4.5f), 0.5f) + Ink(Seg(gu, gv, 2.5f, 0.5f, 2.5f, 4.5f), 0.5f); // the two uprights
		if ((strokes & 2) != 0) ink += Ink(Seg(gu, gv, 1.5f, 0.5f, 1.5f, 4.5f), 0.5f); // the middle upright
		if ((strokes & 4) != 0) ink += Ink(Seg(gu, gv, 0.5f, 0.5f, 2.5f, 0.5f), 0.5f); // the top bar
		if ((strokes & 8) != 0) ink += Ink(Seg(gu, gv, 0.5f, 2.5f, 2.5f, 2.5f), 0.5f); // the middle bar
		if ((strokes & 16) != 0) ink += Ink(Seg(gu, gv, 0.5f, 4.5f, 2.5f, 4.5f), 0.5f); // the foot
		if ((strokes & 32) != 0) ink += Ink(Seg(gu, gv, 0.5f, 0.5f, 1.5f, 4.5f), 0.5f) + Ink(Seg(gu, gv, 1.5f, 4.5f, 2.5f, 0.5f), 0.5f); // the vee
		return Math.Min(1, ink);
	}

	/// The hoist plaque's picture: the crane in profile in its bed.
	private static float HoistPicture(float u, float v) => Ink(Seg(u, v, 6, 52, 34, 52), 0.75f)
		+ Ink(MathF.Abs(Round(u, v, 19, 43) - 8f), 0.75f) + Ink(Round(u, v, 19, 43), 1.6f)
		+ Ink(Seg(u, v, 56, 54, 56, 9), 0.75f) + Ink(Seg(u, v, 43, 9, 56, 9), 0.75f)
		+ Ink(MathF.Abs(Round(u, v, 46, 14) - 3.5f), 0.75f) + Ink(Seg(u, v, 19, 35, 46, 10.5f), 0.5f)
		+ Ink(Seg(u, v, 49.5f, 14, 49.5f, 40), 0.5f) + Ink(Seg(u, v, 42, 41, 54, 41), 1.1f);

	private static float ConveyorPicture(float u, float v)
	{
		float ink = Ink(Seg(u, v, 54, 54, 58, 54), 0.75f);
		// Six steps, each 8 across and 4 down, run from (6, 30) to (54, 54). The segment above
		// continues the last tread to 58.
		for (int link = 0; link < 6; link++)
		{ float x = 6 + 8 * link, y = 30 + 4 * link; ink += Ink(Seg(u, v, x, y, x + 8, y), 0.75f) + Ink(Seg(u, v, x + 8, y, x + 8, y + 4), 0.75f); }
		// The eight-tooth wheel on its hub, and the belt's rollers at either end.
		for (int tooth = 0; tooth < 8; tooth++)
		{
			// Eight teeth 45° apart run from radius 5 to radius 8 around the hub at (42, 16).
			var (sin, cos) = MathF.SinCos(tooth * MathF.PI / 4f);
			ink += Ink(Seg(u, v, 42 + 5 * cos, 16 + 5 * sin, 42 + 8 * cos, 16 + 8 * sin), 0.6f);
		}
		// Abs(distance − r) draws an outline: a ring of radius r around a point, or a band r off a
		// segment.
		return ink + Ink(MathF.Abs(Seg(u, v, 14, 24, 52, 43) - 3.2f), 0.6f) + Ink(MathF.Abs(Round(u, v, 14, 24) - 1.8f), 0.5f)
			+ Ink(MathF.Abs(Round(u, v, 52, 43) - 1.8f), 0.5f) + Ink(MathF.Abs(Round(u, v, 42, 16) - 5f), 0.75f)
			+ Ink(Round(u, v, 42, 16), 1.4f) + Ink(MathF.Abs(Seg(u, v, 42, 16, 14, 24) - 1.6f), 0.45f);
	}

	/// The mark as INK, 0..1: half-width plus the half-pixel offset, an endpoint a round cap.
	private static float Ink(float distance, float half) => Math.Clamp(half + 0.5f - distance, 0, 1);

	/// <summary>
	/// The two endpoints must differ. A zero-length segment divides by zero in t.
	/// </summary>
	private static float Seg(float u, float v, float ax, float ay, float bx, float by) // distance to a segment.
	{
		float dx = bx - ax, dy = by - ay;
		// t is clamped to the segment, so beyond either end the distance is measured to the
		// endpoint. That gives the round cap.
		var t = Math.Clamp(((u - ax) * dx + (v - ay) * dy) / (dx * dx + dy * dy), 0, 1);
		float px = u - ax - dx * t, py = v - ay - dy * t;
		return MathF.Sqrt(px * px + py * py);
	}

	private static float Round(float u, float v, float cx, float cy) => // distance to a point.
		MathF.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy));

	/// A grey value as a metallic glint — gold, copper or silver by `pick`.
	private static Color Glint(float value, float pick) => pick switch
	{
		< 0.33f => new(value * 1.18f, value * 1.02f, value * 0.72f),
		< 0.66f => new(value * 1.16f, value * 0.84f, value * 0.72f),
		_ => new(value * 1.08f, value * 1.08f, value * 1.02f),
	};

	/// One set's block albedos — the natural read, and the same surfaces under the struck
	/// grains; the two travel together.
	public sealed record FirstSet(Godot.Collections.Array<Image> Natural, Godot.Collections.Array<Image> Cut);

	/// The painter the passes share: every feature a ratio of the face's pixels, so the
	/// feature scale holds at every size.
	private sealed class Painter(int size)
	{
		private int Size { get; } = size;
		/// <summary>
		/// Integer division: Size 256 gives 2. Sizes that are not multiples of 128 truncate, and
		/// below 128 S is 0, so the keyed patterns that divide or take a modulo by S or its
		/// multiples throw.
		/// </summary>
		private int S => Size / 128; // pixels per unit of the 128-grid.
		/// <summary>
		/// Inside Painter, `Noise` names this sized field and not the static Noise class below it.
		/// </summary>
		private NoiseField Noise { get; } = new(size);

		public Color Hacked(BlockType block, int x, int y, uint seed) // the struck grain over the natural read.
		{
			var pixel = Pixel(block, x, y, seed);
			// This is how far the natural read sits from the mean of one half.
			float deviation = (pixel.R + pixel.G + pixel.B) / 3 - 0.5f;
			uint salt = seed + 7919;
			float value;
			string key = block.Key;
			// Non-solid blocks come back untouched, so their cut layer equals their natural one.
			if (!block.IsSolid) return pixel; // non-solid blocks carry no struck faces.
			// Timber: planks lengthwise, a banded grain with its heart split and short fibres.
			if (block.Trunk || key == "timber" || key == "founders_timber" || key == "founders_gate"
				|| key.Contains("wood") || key.Contains("plank")) // a banded grain that closes over each tile.
			{
				// With 9 bands per Size along x + 0.55·y, the bands run diagonally. The Fbm term
				// bends them by up to 1.6 band widths.
				float grain = (x + y * 0.55f) / Size * 9 + Noise.Fbm(x, y, 4, 4, salt, 2) * 1.6f;
				float band = grain - MathF.Floor(grain);
				float fibre = Noise.Fbm(x, y, 64, 3, salt + 3, 2);
				value = 0.5f + deviation * 0.4f + (band - 0.5f) * 0.22f
					- (band < 0.06f ? 0.16f : 0) // the heart split
					+ (fibre - 0.5f) * 0.2f; // short fibres
			}
			// Glassy faces: conchoidal ripples, angular chips and fault lines.
			else if (!block.Loose && (key.Contains("crystal") || key.Contains("ice") || key.Contains("glass") || key.Contains("obsidian")))
			{
				var (neighbour, divergence, jitter) = Noise.Cells(x, y, 7, salt);
				value = 0.5f + deviation * 0.5f + MathF.Sin(neighbour * 18) * 0.05f // conchoidal ripples
					+ (jitter - 0.5f) * 0.14f // angular chips
					- (divergence < 0.03f ? 0.14f : 0); // the fault lines
			}
			// Loose faces: their own grit, flecks and lumps.
			else if (block.Loose)
			{
				float grit = Noise.Fbm(x, y, 48, 3, salt, 2);
				var (fleck, fleckEdge, _) = Noise.Cells(x, y, 6, salt + 3);
				var (lump, _, lumpTone) = Noise.Cells(x, y, 44, salt + 5);
				value = 0.5f + deviation * 0.6f // the faults' amplitude
					+ (grit - 0.5f) * 0.18f
					+ (0.5f - fleck) * 0.08f
					+ (fleckEdge < 0.05f ? 0.06f : 0)
					+ (lump < 0.2f ? (lumpTone - 0.4f) * 0.16f : 0);
			}
			else
			{
				// The thrown-aside face: planes from one cell field plus strokes.
				var (face, slope) = Noise.Facets(x, y, 14, salt);
				var (stroke, tone, pit) = Noise.Strokes(x, y, 5, salt + 7, 0.8f, 0.16f);
				float strokes = stroke > 0.55f ? -0.12f * stroke : stroke > 0.1f ? 0.07f : 0f; // shadowed pits; lit scores
				float flat = (Noise.Hash(x, y, salt + 9) - 0.5f) * 0.06f; // a finer facetting, faintly
				value = 0.52f + deviation * 0.8f + face + strokes + flat - (slope < 0.03f ? 0.12f : 0);
			}
			// The output is pixel + value − 0.5 − deviation. Each branch's factor k on deviation
			// rescales the natural detail to k times. Timber keeps 40%: a deviation of 0.1 becomes
			// a shift of −0.06 before its own terms. All three channels move alike, so any tint is
			// kept.
			float shift = value - 0.5f - deviation;
			return new Color(pixel.R + shift, pixel.G + shift, pixel.B + shift, 1);
		}

		/// The laid-over layout: the joints and seams of the laid blocks over a flat grey —
		/// their courses without the grain.
		public Color Layout(BlockType block, int x, int y, uint seed)
		{
			// Layout repeats Pixel's geometry and salts for these keys (stave +13, box +409,
			// paving +205/+207/+209, avenue +301/+303/+305/+311). The joints therefore land where
			// the natural read puts them. Change both together.
			Color Grey(float value) => new(value, value, value, 1);
			string key = block.Key;
			if (key == "timber")
			{
				int period = 16 * S;
				int staveRow = y / period;
				// At S = 2 the period is 32 px. Rows 0, 1, 30 and 31 are the kerf (1.5/32 ≈ 0.047,
				// 30.5/32 ≈ 0.953). Rows 28 and 29 are the dark line (28.5/32 ≈ 0.89).
				float along = (y % period + 0.5f) / period;
				if (along > 0.95f || along < 0.05f)
					return Grey(0.64f + (Noise.Fbm(x, y, 32, 32, seed + 41, 3) - 0.5f) * 0.08f);
				if (along > 0.87f)
					return Grey(0.16f);
				float band = (along - 0.05f) / 0.82f;
				float wave = MathF.Pow(MathF.Sin(band * MathF.PI), 0.6f) * (1.05f - 0.3f * band);
				float stave = (Noise.Hash(staveRow, 0, seed + 13) - 0.5f) * 0.08f;
				return Grey(0.26f + wave * 0.32f + stave);
			}
			if (key == "founders_timber" || key == "founders_gate" || key == "founders_gate_open")
			{
				int period = 16 * S, span = 64 * S;
				int box = y / period;
				// Odd boxes shift by half a span, giving a running bond. Pegs sit 4.5·S from each
				// box's left end and 3.5·S from its right.
				int offset = box % 2 == 0 ? 0 : span / 2;
				int ax = (x + offset) % span, uy = y % period;
				if (uy < S || ax < S) return Grey(0.14f); // the joint between boxes
				var pegs = new (float Cx, float Cy)[] { (4.5f * S, 5 * S), (4.5f * S, 11.5f * S), (span - 3.5f * S, 5 * S), (span - 3.5f * S, 11.5f * S) };
				foreach (var (cx, cy) in pegs)
				{
					float dx = ax - cx, dy = uy - cy;
					if (MathF.Sqrt(dx * dx + dy * dy) < 1.2f * S)
						return Grey(dy < -0.3f * S && dx < 0 ? 0.4f : 0.22f);
				}
				float wear = uy < 2.5f * S ? 0.06f : uy > period - 3 * S ? -0.08f : 0;
				float stave = (Noise.Hash((x + offset) / span, box, seed + 409) - 0.5f) * 0.08f;
				return Grey(0.5f + wear + stave);
			}
			if (key == "dark_beams")
				return Grey(y % (32 * S) < S ? 0.3f : 0.5f);
			if (key == "green_metal_roof")
				return Grey(x % (16 * S) < S ? 0.66f : 0.5f);
			if (key == "paving")
			{
				// Each row shifts by 0..3 steps of 8·S. About 40% of rows use 64·S plates and the
				// rest 32·S.
				int plate = y / (32 * S), offset = (int)(Noise.Hash(plate, 0, seed + 205) * 4) * 8 * S;
				int width = (Noise.Hash(plate, 1, seed + 207) < 0.4f ? 64 : 32) * S;
				// Joints are S + 1 px wide, 3 px at S = 2.
				bool lined = y % (32 * S) < S + 1 || (x + offset) % width < S + 1;
				return Grey(lined ? 0.3f : 0.5f + (Noise.Hash((x + offset) / width, plate, seed + 209) - 0.5f) * 0.1f);
			}
			if (key == "avenue_paving")
			{
				// Each 64·S row splits into two stones, the first 3..5 units of 16·S wide and the
				// second taking the rest of Size. At 256 with track 3 that is 96 px and 160 px.
				int part = 64 * S, blocky = y / part, track = 3 + (int)(Noise.Hash(blocky, 0, seed + 301) * 3);
				int waver = (int)(Noise.Hash(blocky, 1, seed + 303) * 8) * 16 * S;
				// The waver is a whole number of 16·S steps and wraps modulo Size, so the break
				// stays on the plate grid.
				int along = (x + waver) % Size, skew = along >= track * 16 * S ? 1 : 0;
				int u = skew == 0 ? along : along - track * 16 * S, width = skew == 0 ? track * 16 * S : Size - track * 16 * S;
				// dist is the distance to the nearest edge of this stone. Wear fades over the 6·S
				// px beyond the joint.
				int across = y % part, dist = Math.Min(Math.Min(u, width - 1 - u), Math.Min(across, part - 1 - across));
				if (dist < S + 1) return Grey(0.24f);
				var (flake, _, edge) = Noise.Cells(x, y, 18, seed + 311);
				float worn = Math.Max(0, 1 - (dist - S - 1) / (6f * S)) * 0.06f;
				float stone = (Noise.Hash(skew, blocky, seed + 305) - 0.5f) * 0.1f;
				return Grey(0.5f + stone + worn - (edge < 0.25f && flake < 0.1f ? 0.07f : 0));
			}
			return Grey(0.5f);
		}

		/// The natural read: a detail grey per block key about a mean of one half; a few keys
		/// carry their own tint.
		public Color Pixel(BlockType block, int x, int y, uint seed)
		{
			Color Grey(float value) => new(value, value, value, 1);
			// The salt is added to the block seed. Keys with equal salts draw on the same field.
			float Fbm(int period, uint salt, int octaves = 3) => Noise.Fbm(x, y, period, period, seed + salt, octaves);
			// The weights 0.55 + 0.3 + 0.15 sum to 1, keeping the height in Fbm's range.
			float HeightOf(int px, int py) => Noise.Fbm(px, py, 5, 5, seed + 53, 3) * 0.55f
				+ Noise.Fbm(px, py, 18, 18, seed + 54, 2) * 0.3f
				+ (1 - Noise.Cells(px, py, 26, seed + 55).Item1) * 0.15f;
			string key = block.Key;
			// Keys are tested in order and the first match wins. Keep specific keys above the
			// Trunk, Foliage and Loose catch-alls.
			if (key == "timber")
			{
				int period = 16 * S;
				int staveRow = y / period;
				float along = (y % period + 0.5f) / period;
				// The parting lines: a faint kerf at each stave's ends, stamped at the shared
				// integer boundaries so the seams land true at any size.
				if (along > 0.95f || along < 0.05f)
					return Grey(0.68f + (Fbm(32, 41) - 0.5f) * 0.12f);
				if (along > 0.87f)
					return Grey(0.14f);
				// The rafting: bands crossing the face's length, sized for one span.
				float band = (along - 0.05f) / 0.82f;
				float wave = MathF.Pow(MathF.Sin(band * MathF.PI), 0.6f) * (1.05f - 0.3f * band);
				float reaches = Noise.Fbm(x, y, 2, 32, seed + (uint)(staveRow * 7), 3);
				// Offsetting y by 37 per stave keeps the partings of neighbouring staves from
				// lining up.
				float staggered = Noise.Cells(x, y + staveRow * 37, 6, seed + 11).Item1; // the long grain parting
				float stave = (Noise.Hash(staveRow, 0, seed + 13) - 0.5f) * 0.1f; // one stave a touch brighter than its neighbour
				return Grey(0.18f + wave * 0.46f + (reaches - 0.5f) * 0.22f + stave
					- (staggered < 0.09f ? 0.14f : 0f));
			}
			if (key == "founders_timber" || key == "founders_gate" || key == "founders_gate_open")
			{
				int period = 16 * S, span = 64 * S;
				int box = y / period;
				int offset = box % 2 == 0 ? 0 : span / 2;
				// This is the texel's place inside its box after the half-span shift. The joint is
				// the first S columns and rows.
				int ax = (x + offset) % span, uy = y % period;
				if (uy < S || ax < S) return Grey(0.13f + (Noise.Hash(x, y, seed + 401) - 0.5f) * 0.04f); // the joint between boxes, down to its dark
				var pegs = new (float Cx, float Cy)[] { (4.5f * S, 5 * S), (4.5f * S, 11.5f * S), (span - 3.5f * S, 5 * S), (span - 3.5f * S, 11.5f * S) };
				foreach (var (cx, cy) in pegs)
				{
					float dx = ax - cx, dy = uy - cy;
					if (MathF.Sqrt(dx * dx + dy * dy) < 1.2f * S) // a peg cap, lit on its upper left
						return Grey(dy < -0.3f * S && dx < 0 ? 0.36f : 0.2f);
				}
				float grain = (Noise.Fbm(x, y, 2, 48, seed + (uint)(box * 7) + 403, 3) - 0.5f) * 0.26f; // the planks' grain along their box
				float knot = Noise.Fbm(x, y, 6, 6, seed + 405, 3); // rare dark knots
				float charred = Noise.Fbm(x, y, 1, 64, seed + (uint)(box * 5) + 407, 2) > 0.68f ? 0.07f : 0; // a few scorched planks
				float wear = uy < 2.5f * S ? 0.07f : uy > period - 3 * S ? -0.09f : 0; // lighter at the band's top, darker at its lower edge
				float stave = (Noise.Hash((x + offset) / span, box, seed + 409) - 0.5f) * 0.08f;
				return Grey(0.48f + grain - (knot > 0.6f ? 0.05f : 0f) + charred + wear + stave);
			}
			if (key is "hoist_plaque" or "conveyor_plaque")
				return Grey(Plaque(x, y, seed, key == "hoist_plaque"));
			if (block.Trunk)
			{
				// The grown encasement: the grain reaches around it, the lower parts a field darker.
				float reaches = Noise.Fbm(x, y, 32, 2, seed, 3);
				float lowering = Noise.Fbm(x, y, 12, 1, seed + 3, 2); // the drop slopes across
				float underside = lowering < 0.38f ? -0.45f * (0.38f - lowering) : 0;
				return Grey(0.5f + (reaches - 0.5f) * 0.3f + underside);
			}
			if (key == "glass_cactus")
			{
				// The cactus: its ribs run the growth direction — vertical around the column,
				// not the timber's horizontal staves. An 8-fold verticals pattern.
				float meridians = MathF.Sin(x / (float)Size * MathF.Tau * 8);
				return Grey(0.5f + meridians * 0.1f + (Fbm(16, 1) - 0.5f) * 0.12f);
			}
			if (block.IsFoliage)
			{
				// The leaf's own matter: crowns of leaves at three sizes over the base, blank
				// places between.
				bool cone = block.Shape == "cone"; // the cone keeps coarser crowns than the billow
				float tone = 0.28f + (Fbm(16, 7) - 0.5f) * 0.12f;
				// Each pass moves the tone toward its band by the stroke's coverage. Later, larger
				// crowns therefore paint over earlier ones.
				foreach (var (period, salt) in new[] { (cone ? 48 : 18, 5u), (cone ? 64 : 26, 105u), (cone ? 80 : 34, 205u) })
				{
					var (filled, level, edge) = Noise.Strokes(x, y, period, seed + salt, cone ? 1.4f : 1.1f, cone ? 0.07f : 0.3f);
					float band = 0.42f + 0.36f * level - (cone ? 0 : edge * 0.12f);
					tone += (band - tone) * filled;
				}
				// The rare flower glint.
				if (Noise.Hash(x, y, seed + 9) < 0.01f) return Glint(tone + 0.1f, Noise.Hash(x, y, seed + 11));
				return Grey(tone);
			}
			if (key is "crystal_spire" or "imber_vein")
			{
				// A crystalline surface: bright veins along its own cell edges breaking each
				// texture into shards. The vein stone adds its ore in some cells.
				var (angle, divergence, jitter) = Noise.Cells(x, y, 6, seed + 13);
				float value = 0.42f + jitter * 0.18f + (divergence < 0.06f ? 0.3f : 0);
				if (key == "imber_vein" && Noise.Cells(x, y, 24, seed + 15).Item1 < 0.18f)
					return new Color(0.95f, 0.78f, 0.3f); // brass ore veins
				return Grey(value);
			}
			// && binds tighter than ||, so vairn_ore is excluded only from the _ore test. It
			// reaches the ore ladder below.
			if (key.EndsWith("_ore", StringComparison.Ordinal) && key != "vairn_ore" || key is "coal" or "block13")
			{
				// Ores: mineral studding in the host rock, light or dark by cell.
				var (face, plate, seam) = Noise.Cells(x, y, 20, seed + 17);
				float matrix = 0.5f + (Fbm(16, 19) - 0.5f) * 0.25f;
				if (face >= 0.22f) return Grey(matrix);
				return Grey(seam < 0.5f ? 0.85f : 0.22f);
			}
			if (key.EndsWith("_rubble", StringComparison.Ordinal)) // a loose cell field with dark gaps.
			{
				var (lump, gap, hairline) = Noise.Cells(x, y, 14, seed + 21);
				float pile = 0.36f + 0.3f * hairline + (Fbm(32, 23) - 0.5f) * 0.1f;
				float established = pile + (Noise.Hash(x, y, seed + 24) - 0.5f) * 0.08f;
				return Grey(gap < 0.07f ? 0.2f + gap * 2 : established);
			}
			if (key == "sandstone")
			{
				// Sedimentary stone: bed planes rising across the tile, a cross set of drifts
				// in each plane, each plane its own grey.
				float rise = (float)y / Size * 6 + Fbm(6, 81) * 1.5f;
				// C#'s % keeps the dividend's sign. Adding 6 and taking % again keeps the plane in
				// 0..5 even for a negative rise.
				int plane = ((int)MathF.Floor(rise) % 6 + 6) % 6;
				float within = rise - MathF.Floor(rise);
				// Cross set: ten drifts across the face, leaning with the height in the plane.
				float drift = x / (float)Size * 10 + within * 3;
				float cross = MathF.Sin((drift + Noise.Hash(plane, 0, seed + 83) * 5) * MathF.Tau) * 0.035f;
				float vein = (Noise.Hash(plane, 1, seed + 85) - 0.5f) * 0.12f; // the plane's own tone
				float grit = (Noise.Hash(x, y, seed + 87) - 0.5f) * 0.08f;
				return Grey(0.5f + vein + cross + grit - (within < 0.03f ? 0.12f : 0)); // a dark line at each bed
			}
			if (key == "shale")
			{
				// Layered greys: fine horizontal bedding, bright bands and dark parting flakes.
				float bedding = MathF.Sin((y / (float)Size * 40 + Fbm(10, 89) * 1.2f) * MathF.Tau);
				var (_, flake, grit) = Noise.Cells(x, y, 10, seed + 91); // parting flakes and silt
				return Grey(0.42f + bedding * 0.05f + (bedding > 0.85f ? 0.1f : 0) + (grit - 0.5f) * 0.08f - (flake < 0.02f ? 0.12f : 0));
			}
			if (key == "rotten_rock")
			{
				// Solid porous rock: tight, only faintly porous, a warmer tint in its voids.
				var (grain, pit, _) = Noise.Cells(x, y, 18, seed + 93);
				float zarnField = Fbm(5, 95); // the void floor
				float tight = 0.42f + 0.16f * (1 - grain) + (zarnField - 0.5f) * 0.18f;
				float matte = tight + (Noise.Hash(x, y, seed + 97) - 0.5f) * 0.1f;
				return pit < 0.06f ? Grey(0.2f)
					: zarnField > 0.62f ? new Color(matte * 1.05f, matte * 0.97f, matte * 0.9f)
					: Grey(matte);
			}
			if (key == "green_crust")
			{
				// The crust: grey panels, some brighter, over a fine silt.
				var (scale, seam, silt) = Noise.Cells(x, y, 40, seed + 99);
				bool fractured = Fbm(6, 101) > 0.52f || Noise.Fbm(x, y, 3, 24, seed + 103, 2) > 0.62f; // broad panels and brighter flags
				return Grey((fractured ? 0.56f : 0.44f) + (silt - 0.5f) * 0.12f + (Fbm(32, 105) - 0.5f) * 0.08f);
			}
			if (key == "rudane_nuggets")
			{
				// The crust with nuggets showing, warm-tinted on their cells.
				var (field, _, deposit) = Noise.Cells(x, y, 12, seed + 119);
				bool nugget = deposit < 0.3f && field < 0.42f;
				float crustFace = 0.44f + (Fbm(16, 121) - 0.5f) * 0.14f;
				float nuggetFace = 0.58f + 0.2f * (1 - field / 0.42f);
				return !nugget ? Grey(crustFace) : new Color(nuggetFace * 1.08f, nuggetFace * 0.98f, nuggetFace * 0.9f);
			}
			if (key == "fools_gold")
			{
				// The fool: the crust grey plus brassy flecks on a period-16 grid.
				int grid = 16 * S;
				int gx = x % grid, gy = y % grid, cellx = x / grid, celly = y / grid;
				int reach = (2 + (int)(Noise.Hash(cellx, celly, seed + 111) * 4)) * S;
				int ox = grid / 2 + (int)((Noise.Hash(cellx, celly, seed + 113) - 0.5f) * 8 * S), oy = grid / 2 + (int)((Noise.Hash(cellx, celly, seed + 115) - 0.5f) * 8 * S);
				bool fleck = Noise.Hash(cellx, celly, seed + 107) < 0.35f && Math.Abs(gx - ox) < reach && Math.Abs(gy - oy) < reach;
				float crustFace = 0.46f + (Fbm(16, 109) - 0.5f) * 0.14f;
				float brass = gy - oy < -reach / 2 ? 0.7f : 0.6f; // the upper side a touch lighter
				return !fleck ? Grey(crustFace) : new Color(brass * 1.07f, brass * 1.03f, brass * 0.88f);
			}
			if (key == "velk_cubes")
			{
				// The velk as cubes: a cell field of square vugs in its grey, lighter at their
				// rim, with a faint cool tint.
				int far = 20 * S;
				int gx = x % far, gy = y % far, cellx = x / far, celly = y / far;
				int side = (3 + (int)(Noise.Hash(cellx, celly, seed + 131) * 4)) * S;
				int ox = far / 2 + (int)((Noise.Hash(cellx, celly, seed + 133) - 0.5f) * 8 * S), oy = far / 2 + (int)((Noise.Hash(cellx, celly, seed + 135) - 0.5f) * 8 * S);
				int across = Math.Abs(gx - ox), down = Math.Abs(gy - oy);
				if (Noise.Hash(cellx, celly, seed + 137) < 0.4f && across < side && down < side)
				{
					float mouth = across > side - S || down > side - S ? 0.62f : 0.54f;
					float tone = mouth + (Noise.Hash(x, y, seed + 139) - 0.5f) * 0.03f;
					return new Color(tone * 1.04f, tone * 0.94f, tone * 1.1f);
				}
				return Grey(0.46f + (Fbm(16, 141) - 0.5f) * 0.14f);
			}
			if (key == "ostrel_needles")
			{
				// The grey as NEEDLES: an oriented stroke field, warmer where they lie.
				var (lie, fibre, _) = Noise.Strokes(x, y, 22, seed + 143, 1.8f, 0.035f);
				float grey = 0.44f + (Fbm(16, 145) - 0.5f) * 0.14f;
				float needle = 0.64f + fibre * 0.1f;
				return lie > 0.4f ? new Color(needle * 1.1f, needle * 1.02f, needle * 0.8f) : Grey(grey);
			}
			if (key is "vairn_ore" or "kolm_crystals" or "quessa_crystals" or "bressim_gems" or "boron_crust")
			{
				// The crustous ore ladder: seam studding in the host's own grey, the cell size
				// and the share of plain host per ore, a tint on some.
				var (period, tinge) = key switch { "kolm_crystals" => (5, 0.8f), "bressim_gems" => (12, 0.3f), "boron_crust" => (14, 0.85f), _ => (9, 0.6f) };
				var (_, edge, tone) = Noise.Cells(x, y, period, seed + 147);
				// A higher tinge leaves more of the host plain. Boron at 0.85 is the most studded;
				// bressim at 0.3 the least.
				if (Noise.Cells(x, y, Math.Max(2, period / 3), seed + 149).Item3 > tinge) return Grey(0.44f + (Fbm(16, 151) - 0.5f) * 0.12f);
				float grey = 0.47f + tone * 0.12f + (edge < 0.025f ? 0.05f : 0) + (Fbm(24, 152) - 0.5f) * 0.06f;
				return key switch
				{
					"vairn_ore" when tone > 0.7f => new Color(grey * 0.96f, grey * 1.0f, grey * 1.08f), // vairn: a cool steel tint on the brighter grains
					"kolm_crystals" => new Color(grey * 1.04f, grey * 0.98f, grey * 0.98f), // kolm: the warm side
					"bressim_gems" => new Color(grey * 0.94f, grey * 1.08f, grey * 0.96f), // bressim shards: olive
					_ => Grey(grey), // vairn plain, quessa, boron
				};
			}
			if (key == "cinnabar")
			{
				// The creeping redness: red patches in cinnabar stone's grey.
				var (stone, wash, fleck) = Noise.Cells(x, y, 26, seed + 153);
				float grey = 0.44f + (Fbm(16, 155) - 0.5f) * 0.12f;
				if (stone < 0.32f && fleck < 0.5f && Fbm(5, 157) > 0.5f)
				{
					float red = 0.56f + (Noise.Hash(x, y, seed + 159) - 0.5f) * 0.1f;
					return new Color(red * 1.14f, red * 0.9f, red * 0.88f);
				}
				return Grey(grey);
			}
			if (key == "quartz_vein")
			{
				// The comb: diagonal streaks of white in their own small field, greyscale.
				float phase = Fbm(6, 161) * 1.8f;
				// |sin(nπ)| is zero on each whole number, so a streak falls where the tilted
				// coordinate is near an integer.
				float comb = MathF.Abs(MathF.Sin((x / (float)Size * 2 + y / (float)Size * 3 + phase) * MathF.PI));
				float bands = 0.46f + (Fbm(16, 163) - 0.5f) * 0.14f;
				return Grey(comb < 0.16f ? 0.64f + (Noise.Hash(x, y, seed + 165) - 0.5f) * 0.06f - (comb > 0.13f ? 0.06f : 0) : bands);
			}
			if (key == "olivine")
			{
				// Cell vugs in their grey, darker at the seams.
				var (vug, seamC, vugSalt) = Noise.Cells(x, y, 50, seed + 167);
				float grey = 0.46f + (vugSalt - 0.5f) * 0.14f - (seamC < 0.08f ? 0.06f : 0) + (Fbm(16, 169) - 0.5f) * 0.08f;
				// A slim tint: the brightest vug cells 8% greener.
				return vugSalt > 0.85f && vug < 0.3f ? new Color(grey * 1.0f, grey * 1.08f, grey * 0.92f) : Grey(grey);
			}
			if (key == "graphite")
			{
				// Dark foliation banding at varied spacing, with a faint sheen.
				float flex = MathF.Sin((y / (float)Size * 18f + Fbm(6, 171) * 2f) * MathF.Tau);
				float mica = Noise.Fbm(x, y, 2, 24, seed + 173, 2); // a faint horizontal sheen
				return Grey(0.48f + flex * 0.04f + (flex > 0.92f ? 0.08f : 0) + (mica - 0.5f) * 0.10f);
			}
			if (key == "pipe_rock")
			{
				// Pipes in the rock by cell, with a stray glint.
				var (slot, _, edge) = Noise.Cells(x, y, 12, seed + 175);
				bool pipes = edge < 0.35f && slot < 0.5f;
				float grey = (pipes ? 0.54f + (edge - 0.17f) * 0.3f : 0.44f) + (Fbm(16, 177) - 0.5f) * 0.1f;
				return Grey(Noise.Hash(x, y, seed + 179) < 0.003f ? 0.72f : grey - (pipes && slot > 0.44f ? 0.06f : 0));
			}
			if (key is "rock_salt" or "bitter_salt")
			{
				// Big irregular salt blocks; rock salt stays neutral grey, the bitter kind
				// carries broad warm bands.
				var (_, pit, inclusion) = Noise.Cells(x, y, 7, seed + 181);
				float grit = (Fbm(20, 183) - 0.5f) * 0.06f;
				float grey = 0.52f + (inclusion - 0.5f) * 0.08f + grit - (pit < 0.015f ? 0.05f : 0);
				return key == "bitter_salt" && MathF.Sin((y / (float)Size * 5 + Fbm(4, 187) * 1.5f) * MathF.Tau) > 0.3f
					? new Color(grey * 1.05f, grey * 0.97f, grey * 0.96f) // broad washed band
					: Grey(grey);
			}
			if (key is "soda_crust" or "plaster_stone")
			{
				// The alkaline pair: soda a polygonal web over a neutral grey; plaster soft bands.
				float grit = (Fbm(10, 189) - 0.5f) * 0.1f;
				float crackle = (Noise.Hash(x, y, seed + 191) - 0.5f) * 0.05f;
				if (key == "plaster_stone") return Grey(0.52f + grit + crackle + MathF.Sin((y / (float)Size * 9 + Fbm(5, 193) * 1.2f) * MathF.Tau) * 0.03f);
				var (poly, web, blaze) = Noise.Cells(x, y, 10, seed + 195); // the polygonal web
				return Grey(0.5f + grit + crackle + 0.06f * (1 - poly) - (web < 0.04f ? 0.08f : 0));
			}
			if (key == "cave_crust")
			{
				// Cave rock: dark and light patches, with spore flecks on the light.
				float cave = Fbm(8, 197);
				// Hashing on x / S gives each fleck S×S px, so the flecks keep their size in grid
				// units at any Size.
				bool spore = Noise.Hash(x / S, y / S, seed + 199) < 0.25f;
				if (cave <= 0.5f) return Grey(0.42f + (Fbm(16, 201) - 0.5f) * 0.12f);
				return Grey(0.56f + (spore ? 0.06f : 0) + (cave - 0.5f) * 0.1f);
			}
			if (key is "phosphate_rock" or "drusk_nodules")
			{
				// Nodules in the host grey: phosphate's grey, drusk's tinted.
				var (flint, _, nodule) = Noise.Cells(x, y, key == "drusk_nodules" ? 10 : 14, seed + 203);
				float hostSheen = 0.46f + (Fbm(16, 205) - 0.5f) * 0.12f;
				if (nodule < 0.45f && flint < 0.42f)
				{
					float glow = 1 - flint / 0.42f;
					return key == "drusk_nodules" ? new Color((0.4f + glow * 0.08f) * 1.05f, (0.4f + glow * 0.08f) * 0.96f, (0.4f + glow * 0.08f) * 1.04f)
						: Grey(0.5f + glow * 0.08f - (flint > 0.36f ? 0.06f : 0));
				}
				return Grey(hostSheen);
			}
			if (key == "oily_sandstone")
			{
				// Its own bedding grey over dark seepage and the rare gleam of oil.
				float rise = (float)y / Size * 6 + Fbm(6, 207) * 1.5f;
				float within = rise - MathF.Floor(rise);
				bool seep = Fbm(5, 209) > 0.47f;
				float bed = 0.5f + (Noise.Hash(x, y, seed + 211) - 0.5f) * 0.08f - (within < 0.03f ? 0.12f : 0) - (seep ? 0.1f : 0);
				if (seep && Noise.Hash(x, y, seed + 213) < 0.01f) return Grey(bed + 0.2f); // the gleam
				return Grey(bed);
			}
			if (key is "glassy_float" or "blue_float")
			{
				// The bubbled grey with pebbles of glass.
				var (air, _, glass) = Noise.Cells(x, y, 30, seed + 215);
				float skin = 0.46f + (Noise.Hash(x, y, seed + 217) - 0.5f) * 0.14f;
				if (glass < 0.4f && air < 0.3f)
					return Grey(air > 0.24f ? key == "glassy_float" ? 0.7f : 0.64f // a pebble
						: 0.34f + glass * 0.24f); // the glass on its lee side
				return Grey(skin);
			}
			if (key == "limestone") // grey ridges with dark pits.
			{
				float warp = Fbm(8, 21) * 2.5f;
				float ridge = MathF.Sin((y / (float)Size * 8 + warp) * MathF.Tau);
				float ridge2 = MathF.Sin((y / (float)Size * 56 + warp * 3f) * MathF.Tau);
				var (_, boss, fossil) = Noise.Cells(x, y, 5, seed + 23);
				float limestone = 0.5f + ridge * 0.09f + ridge2 * 0.05f + (Fbm(32, 25) - 0.5f) * 0.1f;
				return Grey(boss < 0.025f ? 0.24f : limestone);
			}
			if (key == "granite_like")
			{
				var (_, mica, smear) = Noise.Cells(x, y, 44, seed + 25);
				return Grey((smear < 0.18f ? 0.24f : smear > 0.7f ? 0.72f : 0.5f) + (mica < 0.08f ? -0.08f : 0) + (Fbm(16, 27) - 0.5f) * 0.12f);
			}
			if (key is "basalt_like" or "basalt_rubble" or "vent_rock" or "molten_rock") // dark cell holes, and hot flecks in the vent and molten rock.
			{
				var (cell, hole, hot) = Noise.Cells(x, y, 24, seed + 29);
				var (spark, dotDist, _) = Noise.Cells(x, y, 6, seed + 31);
				return Grey(0.48f + (Fbm(16, 33) - 0.5f) * 0.16f + (cell < 0.12f ? -0.22f : 0)
					+ (key == "vent_rock" && dotDist < 0.05f || key == "molten_rock" && dotDist < 0.14f ? 0.45f : 0)); // the vent rock's sparse flecks; molten rock's denser
			}
			if (key is "dry_stone" or "laid_basalt" or "deposit_box" or "laid_limestone" or "laid_sandstone" or "furnace" or "still" or "forge" or "mortar" or "flue") // laid masonry.
			{
				// Rows are 16·S tall and blocks 32·S long, with every other row offset by half a
				// block. Joints are 2·S wide.
				int row = y / (16 * S), offset = row % 2 == 0 ? 0 : 16 * S; // staggered blocks with mortar joints between.
				bool joint = y % (16 * S) < 2 * S || (x + offset) % (32 * S) < 2 * S;
				return Grey(joint ? 0.3f : 0.52f + (Noise.Hash((x + offset) / (32 * S), row, seed + 35) - 0.5f) * 0.16f + (Fbm(32, 37) - 0.5f) * 0.12f);
			}
			if (key is "bench" or "tool_bench" or "market_stall" or "tester" or "sluice" or "washing_table" or "chemistry_bench") // bench boards: planks with a dark joint.
			{
				bool board = y % (16 * S) < S;
				return Grey(board ? 0.3f : 0.5f + (Noise.Fbm(x, y, 4, 32, seed + 39, 2) - 0.5f) * 0.2f);
			}
			if (key == "founders_stone" || key == "founders_dark_stone" || key == "deposit_box_casing") // dressed stone in courses.
			{
				// Ashlar in running bond: thin joints, each stone its own tone.
				int course = y / (32 * S), offset = course % 2 == 0 ? 0 : 32 * S;
				bool joint = y % (32 * S) < S || (x + offset) % (64 * S) < S;
				return Grey(joint ? 0.36f : 0.53f + (Noise.Hash((x + offset) / (64 * S), course, seed + 201) - 0.5f) * 0.1f + (Fbm(16, 203) - 0.5f) * 0.06f);
			}
			if (key == "paving") // plates in rows, each row shifted, some rows of longer plates.
			{
				int plate = y / (32 * S), offset = (int)(Noise.Hash(plate, 0, seed + 205) * 4) * 8 * S;
				int width = (Noise.Hash(plate, 1, seed + 207) < 0.4f ? 64 : 32) * S;
				bool lined = y % (32 * S) < S + 1 || (x + offset) % width < S + 1;
				return Grey(lined ? 0.3f : 0.52f + (Noise.Hash((x + offset) / width, plate, seed + 209) - 0.5f) * 0.1f + (Fbm(24, 211) - 0.5f) * 0.12f);
			}
			if (key == "avenue_paving") // worn ways: plates with breaks, dark joints and lighter wear beside them.
			{
				int part = 64 * S, blocky = y / part, track = 3 + (int)(Noise.Hash(blocky, 0, seed + 301) * 3);
				int waver = (int)(Noise.Hash(blocky, 1, seed + 303) * 8) * 16 * S; // each row's break shifted on the plate grid
				int along = (x + waver) % Size, skew = along >= track * 16 * S ? 1 : 0;
				int u = skew == 0 ? along : along - track * 16 * S, width = skew == 0 ? track * 16 * S : Size - track * 16 * S;
				int across = y % part, dist = Math.Min(Math.Min(u, width - 1 - u), Math.Min(across, part - 1 - across));
				if (dist < S + 1) return Grey(0.24f); // the joint
				var (flake, _, edge) = Noise.Cells(x, y, 18, seed + 311);
				float stone = 0.5f + (Noise.Hash(skew, blocky, seed + 305) - 0.5f) * 0.12f + (Fbm(12, 307) - 0.5f) * 0.12f + (Fbm(4, 313) - 0.5f) * 0.1f;
				stone += (Noise.Hash(x, y, seed + 309) - 0.5f) * 0.05f;
				float worn = Math.Max(0, 1 - (dist - S - 1) / (6f * S)) * (0.6f + 0.4f * Fbm(24, 315)); // lighter wear along the joints
				return Grey(stone + worn * 0.07f - (edge < 0.25f && flake < 0.1f ? 0.08f : 0));
			}
			if (key == "wall_stone") // plate masonry with a chamfer to each joint.
			{
				int laid = 16 * S, span = 32 * S, course = y / laid, offset = course % 2 == 0 ? 0 : span / 2;
				int ux = (x + offset) % span, vy = y % laid; // the place within the stone
				if (ux < 2 * S || vy < 2 * S) return Grey(0.18f + (Noise.Hash(x, y, seed + 321) - 0.5f) * 0.06f);
				// These are fractions across the stone face inside its 2·S joints, each running
				// 0..1.
				float tone = (ux - 2 * S + 0.5f) / (span - 2 * S), brick = (vy - 2 * S + 0.5f) / (laid - 2 * S);
				float chamfer = (brick < 0.18f ? 0.08f * (1 - brick / 0.18f) : 0) - (brick > 0.78f ? 0.14f * ((brick - 0.78f) / 0.22f) : 0) - (tone < 0.06f || tone > 0.94f ? 0.04f : 0);
				float nap = (Fbm(32, 313) - 0.5f) * 0.14f, fleck = (Noise.Hash(x, y, seed + 315) - 0.5f) * 0.06f;
				float grain = (Noise.Hash((x + offset) % Size / span, course, seed + 317) - 0.5f) * 0.1f;
				float ring = Noise.Fbm(x, y, 20, 2, seed + 319, 2) > 0.66f ? -0.05f : 0; // faint rings of veining in the stone
				return Grey(0.53f + chamfer + nap + fleck + grain + ring - brick * 0.06f); // a faint darkening down each stone
			}
			if (key == "marker_inlay") // a round marker inlaid in each plate.
			{
				int plate = 32 * S, ax = x % plate, uy = y % plate;
				float dx = ax - plate / 2 + 0.5f, dy = uy - plate / 2 + 0.5f, dist = MathF.Sqrt(dx * dx + dy * dy); // a bright dot inside a dark ring
				if (ax < S || uy < S) return Grey(0.4f);
				// A bright disc out to 3·S, a dark ring to 4.5·S, then the plate.
				return Grey(dist < 3 * S ? 0.8f - dist * 0.02f
					: dist < 4.5f * S ? 0.36f : 0.54f + (Fbm(16, 323) - 0.5f) * 0.05f + (Noise.Hash(x, y, seed + 325) - 0.5f) * 0.02f);
			}
			if (key == "roof_tiles") // overlapping tiles with shadow bands.
			{
				int tile = 16 * S, row = y / tile, offset = row % 2 == 0 ? 0 : tile / 2; // rows of tiles, every other row half shifted.
				float along = (float)((x + offset) % tile) / tile, across = (float)(y % tile) / tile;
				// At the tile's ends (along 0) the shadow starts at 0.78; at its middle it starts
				// at 0.98.
				float flute = 0.78f + 0.2f * MathF.Sin(along * MathF.PI); // the tile's lower edge, rounded
				return Grey((across > flute ? 0.28f : 0.48f + (1 - across) * 0.08f + (Noise.Hash((x + offset) / tile, row, seed + 213) - 0.5f) * 0.1f) + (Fbm(32, 215) - 0.5f) * 0.06f);
			}
			if (key == "green_metal_roof") // standing-seam metal: bright seams over a mottled sheet.
			{
				bool seam = x % (16 * S) < S;
				return Grey(seam ? 0.66f : 0.47f + (Noise.Fbm(x, y, 24, 2, seed + 217, 2) - 0.5f) * 0.18f + (Fbm(32, 219) - 0.5f) * 0.05f);
			}
			if (key == "dark_beams") // dark beams with their seams.
			{
				bool beam = y % (32 * S) < S;
				return Grey(beam ? 0.3f : 0.5f + (Noise.Fbm(x, y, 3, 48, seed + 221, 3) - 0.5f) * 0.24f);
			}
			if (key.StartsWith("cloth_", StringComparison.Ordinal) // woven textile: a thread checker, faint weft banding.
				|| key is "banner_blue" or "banner_trim")
			{
				bool dot = (x / S + y / S) % 2 == 0;
				float weft = (dot ? 0.03f : -0.03f) + MathF.Sin((x / (float)Size * 6 + Fbm(4, 223) * 0.8f) * MathF.Tau) * 0.06f;
				float band = key == "banner_trim" && Noise.Hash(x / S, y / S, seed + 225) < 0.06f ? 0.18f : 0f;
				return Grey(0.52f + weft + band + (Fbm(32, 227) - 0.5f) * 0.04f);
			}
			if (key == "lantern")
			{
				int local = x % (32 * S), across = y % (32 * S);
				// A dark frame and a bar across the middle; the light fills the panes.
				return Grey(local < 4 * S || local >= 28 * S || across < 4 * S || across >= 28 * S || across >= 15 * S && across < 17 * S ? 0.12f : 0.56f + (Fbm(8, 229) - 0.5f) * 0.08f);
			}
			if (key == "beacon")
				return Grey(0.55f + (Fbm(8, 231) - 0.5f) * 0.06f);
			if (key is "hald_anvil" or "hood")
			{
				var (feature, mirror, blade) = Noise.Cells(x, y, 20, seed + 73);
				bool bracing = x % (32 * S) < S || y % (32 * S) < S;
				return Grey(bracing ? 0.36f : 0.56f + (Fbm(8, 75) - 0.5f) * 0.06f - (feature < 0.25f ? (0.25f - feature) * 0.3f : 0));
			}
			if (key is "salt_crust" or "zarn_crust") // dark cell lines around light flakes.
			{
				var (line, reach, dither) = Noise.Cells(x, y, 6, seed + 41);
				return Grey(reach < 0.05f ? 0.34f : 0.52f + (dither - 0.5f) * 0.08f);
			}
			if (key == "ward_stone")
			{
				int sign = 32 * S; // a rune per sign cell, inlaid on the stone, framed dark.
				float u = (float)(x % sign) / sign, v = (float)(y % sign) / sign;
				if (u < 0.02f || u > 0.98f || v < 0.02f || v > 0.98f) return Grey(0.16f);
				// One rune seed per sign cell, so every texel of a cell draws the same rune.
				uint rune = (uint)(Noise.Hash(x / sign, y / sign, seed + 233) * 100000);
				return BlockTextures.Rune(u, v, rune, 0.045f)
					? Grey(0.8f + (Fbm(16, 235) - 0.5f) * 0.06f)
					: Grey(0.24f + (Fbm(16, 237) - 0.5f) * 0.08f);
			}
			if (key == "ward_crystal")
			{
				var (wedge, chip, cut) = Noise.Cells(x, y, 5, seed + 239);
				return Math.Abs(Noise.Fbm(x, y, 6, 6, seed + 241, 3) - 0.5f) < 0.018f ? new Color(0.64f, 0.53f, 0.36f) : Grey(0.46f + cut * 0.16f + (chip < 0.05f ? 0.24f : 0));
			}
			if (key == "inscribed_stone")
			{
				int unit = S;
				int ux = x / unit, uy = y / unit;
				// Glyph strokes fill columns 4..5 of every 20 units and rows 8..9 of every 24, in
				// S-sized units. Each is switched on per cell by hash.
				bool glyph = ux % 20 is >= 4 and <= 5 && Noise.Hash(ux / 20, uy / 12, seed + 43) < 0.6f
					|| uy % 24 is >= 8 and <= 9 && Noise.Hash(ux / 12, uy / 24, seed + 45) < 0.5f;
				return glyph ? new Color(0.66f, 0.72f, 0.74f) : Grey(0.42f + (Fbm(16, 47) - 0.5f) * 0.1f);
			}
			if (key == "hoard_cache")
			{
				var (pit, mist, hoard) = Noise.Cells(x, y, 16, seed + 49);
				return pit < 0.3f && hoard < 0.6f ? new Color(0.85f, 0.75f, 0.45f) : Grey(0.4f + (Fbm(16, 51) - 0.5f) * 0.1f);
			}
			if (key == "snow")
			{
				// A caught light from the height field's slope, a faint sweep across the face
				// and sugar grains; where the snow falls darker, a cool tint carries it.
				float caught = Math.Clamp((HeightOf(x, y) - HeightOf(x + 3 * S, y + 3 * S)) * 1.6f, -0.06f, 0.05f); // the slope's light
				float aurora = MathF.Sin(((x + Fbm(4, 56) * 30f * S) / Size * 14 + (float)y / Size * 5) * MathF.Tau) * 0.015f;
				float sugar = (Noise.Hash(x, y, seed + 57) - 0.5f) * 0.035f;
				float shine = Noise.Hash(x, y, seed + 58) < 0.004f ? 0.6f : 0.51f + caught + aurora + sugar + (HeightOf(x, y) - 0.5f) * 0.05f; // the rare sparkle
				// Below 0.51 the tint turns the texel cool. At shine 0.45 the tint is 0.06, giving
				// about (0.39, 0.43, 0.48).
				float tint = Math.Max(0, 0.51f - shine); // the darker, the cooler
				return new Color(shine - tint, shine - tint * 0.4f, shine + tint * 0.5f);
			}
			if (key is "grassy_soil" or "crimson_turf") // turf with the rare flower glint.
			{
				bool crimson = key == "crimson_turf";
				float hold = 0.3f + (Fbm(8, 57) - 0.5f) * 0.14f; // the earth beneath
				foreach (var (period, salt) in new[] { (30, 57u), (44, 157u), (62, 257u) })
				{
					var (coverage, level, edge) = Noise.Strokes(x, y, period, seed + salt, crimson ? 0.9f : 1.35f, 0.11f); // brushed turf in three sizes
					hold += (0.42f + 0.38f * level - hold) * coverage;
				}
				if (Noise.Hash(x, y, seed + 61) < 0.006f) return Glint(hold + 0.08f, Noise.Hash(x, y, seed + 63));
				return Grey(hold);
			}
			if (key is "moss_turf" or "frost_moss")
			{
				var (grain, tuft, tone) = Noise.Cells(x, y, 36, seed + 57);
				float reach = 1 - grain; // lighter on its mat, dull at its edge
				float rim = tuft < 0.14f ? (0.14f - tuft) * 1.1f : 0; // the dip under its edge
				float grit = (Noise.Hash(x, y, seed + 59) - 0.5f) * 0.16f + (Fbm(64, 60) - 0.5f) * 0.1f;
				float moss = 0.32f + 0.22f * reach * reach + grit + (tone - 0.5f) * 0.08f + (Fbm(6, 62) - 0.5f) * 0.14f - rim; // the cushion's own tone and its seam
				return Grey(Noise.Hash(x, y, seed + 61) < (key == "frost_moss" ? 0.025f : 0.006f) ? 0.82f : moss); // the rare bloom
			}
			if (key == "tar_seep")
			{
				// The black seep: dark warps over its grey, bright rims at the pools and a
				// metallic sheen on the warps' crests.
				float phase = Fbm(5, 75) * 3;
				float warps = MathF.Sin((x / (float)Size * 6 + phase) * MathF.Tau) * MathF.Sin((y / (float)Size * 4 + phase * 0.7f) * MathF.Tau);
				var (blackCell, _, tarTest) = Noise.Cells(x, y, 30, seed + 77);
				bool tarAt = tarTest < 0.35f;
				if (tarAt && blackCell > 0.1f && blackCell < 0.16f) return Grey(0.72f); // the rim around the dark pools
				float grey = 0.24f + warps * 0.07f + (Fbm(32, 79) - 0.5f) * 0.05f - (tarAt && blackCell < 0.1f ? 0.06f : 0);
				return warps > 0.8f ? Glint(grey + 0.25f, Fbm(3, 81)) : Grey(grey);
			}
			if (key is "mire" or "fen_mud")
			{
				float pat = Fbm(6, 57);
				bool wet = pat < 0.42f, surface = Math.Abs(pat - 0.42f) < 0.015f;
				bool sheen = Noise.Cells(x, y, 36, seed + 59).Item1 < 0.08f;
				return Grey(surface ? 0.62f : sheen ? 0.6f : wet ? 0.3f : 0.45f + (Fbm(24, 61) - 0.5f) * 0.12f);
			}
			if (key == "peat")
			{
				float cut = 0.42f + (Noise.Fbm(x, y, 3, 40, seed + 57, 3) - 0.5f) * 0.36f + (Noise.Hash(x, y, seed + 59) - 0.5f) * 0.08f;
				return Grey(cut);
			}
			if (key == "sand" || key == "rust_sand" || key == "black_sand" || key == "seralt_gravel")
			{
				float phase = Fbm(6, 65) * 1.6f;
				// There are 14 ripples down the face. Each rises over 70% of its length and falls
				// over 30%.
				float ripple = ((float)y / Size * 14 + phase) % 1f;
				float rise = (ripple < 0.7f ? ripple / 0.7f : (1 - ripple) / 0.3f);
				float sandGrit = (Noise.Hash(x, y, seed + 67) - 0.5f) * 0.16f;
				bool sparkle = key == "sand" && Noise.Cells(x, y, 30, seed + 69).Item1 < 0.06f;
				bool mica = key == "seralt_gravel" && Noise.Hash(x / S, y / S, seed + 219) < 0.01f;
				return Grey(sparkle ? 0.8f : mica ? 0.74f : 0.42f + rise * 0.16f + sandGrit); // the ripple's slope
			}
			if (key is "gravel" or "imber_gravel" or "lisk_gravel")
			{
				var (flake, fracture, foliation) = Noise.Cells(x, y, 28, seed + 65);
				float cling = 1 - flake * flake; // the pieces catch the light at their middles
				bool fools = Noise.Hash(x / S, y / S, seed + 117) < (key == "imber_gravel" ? 0.012f : 0.035f);
				if (fracture < 0.12f && fools && key != "gravel") // a few pieces in the cracks
					return key == "imber_gravel" ? Glint(0.78f, 0.1f) : Grey(0.12f); // imber's glint gold; lisk's dark
				return Grey(fracture < 0.06f ? 0.18f : 0.3f + 0.3f * cling + (foliation - 0.5f) * 0.18f); // cracks dark; gleams light
			}
			if (key == "clay") // clay: dark shrinkage cracks, smooth faces.
			{
				var (face, dried, smear) = Noise.Cells(x, y, 9, seed + 65);
				return Grey(dried < 0.02f ? 0.26f : 0.5f + (Fbm(16, 67) - 0.5f) * 0.1f + (smear - 0.5f) * 0.05f);
			}
			if (key is "soil" or "rusty_soil")
			{
				var (earth, clump, stone) = Noise.Cells(x, y, 16, seed + 65);
				float value = clump < 0.05f ? 0.24f : 0.38f + 0.18f * (1 - earth) + (Noise.Hash(x, y, seed + 67) - 0.5f) * 0.14f;
				var (stone2, _, ring) = Noise.Cells(x, y, 40, seed + 69);
				if (stone2 < 0.14f) value = 0.55f + 0.2f * ring; // the small stone
				var (bloom, _, _) = Noise.Strokes(x, y, 12, seed + 71, 1.6f, 0.035f); // fibre speckling
				return Grey(value - bloom * 0.2f);
			}
			// This takes the loose blocks with no key of their own. Sand, gravel, clay and soil
			// are matched above it.
			if (block.Loose)
			{
				// The heap's own scatter: cell dips and a grain of its own seed.
				var (gully, _, floor) = Noise.Cells(x, y, 24, seed + 65);
				float dip = gully < 0.2f ? (floor - 0.5f) * 0.3f : 0f;
				return Grey(0.5f + dip + (Noise.Hash(x, y, seed + 67) - 0.5f) * 0.14f + (Fbm(16, 69) - 0.5f) * 0.1f);
			}
			return Grey(0.5f + (Fbm(16, 71) - 0.5f) * 0.18f);
		}

		/// The plaque: two border strokes, and on each half face either the module's picture
		/// or the lettering, cut dark with a faint bright bounce just above the ink.
		private float Plaque(int x, int y, uint seed, bool hoist)
		{
			int face = 32 * S; // two faces per block: picture and lettering
			// Even 32·S-px columns carry the picture and odd ones the lettering. At 256 px that
			// gives four columns alternating.
			bool picture = x / face % 2 == 0;
			float Cut(float u, float v) => Math.Min(1, Ink(MathF.Abs(v - 3.5f), 0.7f) + Ink(MathF.Abs(v - 60.5f), 0.7f) // the two border strokes
				+ (picture
					? (hoist ? HoistPicture(u, v) : ConveyorPicture(u, v))
					: Lettering(u, v, seed)));
			// Plaque space is 64 units a face, sampled at texel centres. At S = 2 one unit is one
			// pixel. The border strokes lie at v 3.5 and 60.5.
			float u = (x % face + 0.5f) * 64 / face, v = (y % face + 0.5f) * 64 / face; // in 64-unit plaque space
			// The second sample reads the ink 1.3 units off in v. (1 − cut) keeps the bounce off
			// the ink itself, so it adds at most 0.08.
			float cut = Cut(u, v), flat = Cut(u, v - 1.3f); // the same ink a touch higher
			// A fully inked texel comes to about 0.55 − 0.28 = 0.27.
			return 0.55f + (Noise.Fbm(x, y, 16, 16, seed + 411, 3) - 0.5f) * 0.05f // the faintest stipple
				+ (Noise.Hash(x, y, seed + 413) - 0.5f) * 0.02f // a faint salt
				- cut * 0.28f
				+ flat * (1 - cut) * 0.08f; // the ground's bounce above the ink
		}
	}

	/// The shared hash the lettering draws on.
	internal static class Noise
	{
		/// <summary>
		/// This is the Hash the static Lettering reaches through `Noise`. Inside Painter the same
		/// name resolves to the sized field.
		/// </summary>
		public static float Hash(int x, int y, uint salt) => TextureNoise.Hash(x, y, salt);

		private static readonly NoiseField Fine = new(256);
	}
}
