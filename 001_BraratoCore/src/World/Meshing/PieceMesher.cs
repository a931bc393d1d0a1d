using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.World.Meshing;

/// <summary>
/// Turns the shaped pieces scattered through a chunk into triangles.  It needs to know what is next
/// door: a piece that meets a whole block is hidden behind that block's own side, a piece behind a hollow one stays, and
/// where two pieces share a face only one draws it.
/// </summary>
public static partial class PieceMesher
{
  /// <summary>How many texture layers the pieces use, counted from the layer base a build is given.</summary>
  public const int Layers = 10;

  /// <summary>
  /// Edge length of one space. A space's corner is its position times this, and piece boxes lie
  /// within 0 to Size.
  /// </summary>
  private static readonly float Size = 0.5f;

  /// <summary>The animation rows a piece's faces cycle through, one per <see cref="PieceLook"/>:
  /// the board styles, the weave of a fence or floor, a post's turned grain, a sheet, and woven fibre.  Counted from
  /// the layer base the caller passes.</summary>
  public static int LayerOf(PieceLook look, PieceStyle style) => look switch
  {
    PieceLook.Boards => Math.Clamp((int)style, 0, 5),
    PieceLook.Grain => 6,
    PieceLook.Sheet => 7,
    PieceLook.Wattle => 8,
    _ => 9,
  };

  /// <summary>Which row a drawn piece's faces go to: the part's look, or — when there is no part file to say — the kind
  /// of piece it is (panels and slopes are boards, everything else grain).</summary>
  public static int LayerOf(Piece piece, PiecePart? part)
  {
    PieceLook look = part?.Look ?? (PieceSlots.KindOf(piece.Slot) is SlotKind.Panel or SlotKind.Slope
      ? PieceLook.Boards : PieceLook.Grain);
    // Board styles outside 0 to 5 are clamped, so they still land in a board row.
    return LayerOf(look, piece.Style);
  }

  /// <summary>The colour a piece is drawn in when there is no item registry to read its part's colour from.</summary>
  private static readonly Vector4 Wood = new Vector4(140f / 255, 106f / 255, 68f / 255, 1f);

  /// <summary>
  /// Every piece in a space as a box, with the pieces built before it cut back out of it so that what is drawn is the
  /// part (or, without one, the whole piece) with the rest of its boards already gone.
  ///
  /// The cutting happens once per piece, in a fixed order, and each piece is cut against the boxes of the ones before it
  /// as they were after their own cutting — so a different order would draw where boards overlap.  The order is a floor
  /// before a post before a member, then the walls, then everything else, and by slot within each; the pieces are
  /// returned in slot order.  Fittings are left out.
  /// </summary>
  public static IReadOnlyList<DrawnPiece> Drawn(SpacePieces pieces, ItemRegistry? items)
    => Drawn(pieces, items, null);

  private static DrawnPiece[] Drawn(SpacePieces pieces, ItemRegistry? items, Dictionary<string, PiecePart?>? known)
  {
    // Sized for every piece. Fittings are skipped, so only the first count entries are filled.
    Piece[] order = new Piece[pieces.Count];
    int count = 0;
    foreach (Piece piece in pieces)
    {
      if (PieceSlots.KindOf(piece.Slot) is SlotKind.Fitting)
      {
        // Fittings are not drawn as pieces of their own.
        continue;
      }
      // Insertion by rank. Before is strict, so pieces that compare equal keep the order the space
      // gave them.
      int at = count++;
      while (at > 0 && Before(piece, order[at - 1]))
      {
        order[at] = order[at - 1];   // Chunks are small and re-meshed when edited, so the simple way wins.
        at--;
      }
      order[at] = piece;
    }

    DrawnPiece[] drawn = new DrawnPiece[count];
    for (int i = 0; i < count; i++)
    {
      Piece piece = order[i];
      PiecePart? part = PartOf(items, piece.Part, known);

      // The piece's own box, from its part.
      Vector3 min;
      Vector3 max;
      // A slope starts as the whole cell. It ranks last, so it is cut against every other piece in
      // its space, but only where one reaches out through a cell face.
      if (PieceSlots.KindOf(piece.Slot) is SlotKind.Slope)
      {
        min = Vector3.Zero;
        max = new Vector3(Size);   // The whole cell.
      }
      else
      {
        (min, max) = PieceGeometry.Boxes(default(BlockPos), piece, part)[0];
      }

      // Cut back off every piece built before it, so a brace bearing on a rail is drawn as reaching it rather than as
      // being most of that rail through.
      for (int j = 0; j < i; j++)
      {
        (min, max) = Trim(min, max, drawn[j].Min, drawn[j].Max);
      }

      // Later pieces are cut against this trimmed box, not the untrimmed one, so the build order
      // changes what is drawn.
      drawn[i] = new DrawnPiece(piece, part, min, max);
    }

    // Drawn in slot order; the cutting above has already run, so its results are unchanged.
    Array.Sort(drawn, (a, b) => a.Piece.Slot.CompareTo(b.Piece.Slot));
    return drawn;
  }

  /// <summary>Meshes the pieces of every space inside a chunk into its opaque and its see-through mesh, in the chunk's
  /// own blocks — 32 across — with the blocks around it read from the chunk's padded block buffer.  A piece that meets a
  /// whole block is hidden by that block, the same way the whole-cube mesher leaves that face out; one that meets a
  /// see-through block is drawn.  <paramref name="hidden"/> keeps chosen pieces from being drawn at all.</summary>
  public static void Build(IReadOnlyList<(int index, SpacePieces pieces)> pieces, ushort[] padded,
    BlockRegistry blocks, byte[]? skyLight, ItemRegistry? items, int layerBase,
    Func<BlockPos, PieceSlot, bool>? hidden, BlockPos origin, MeshData solid, MeshData glass)
  {
    // The parts are fetched once for all the spaces rather than once per piece in them, and each space's drawn pieces
    // are worked out once as well.
    Dictionary<string, PiecePart?> known = new Dictionary<string, PiecePart?>(StringComparer.Ordinal);
    // Keyed by the space's chunk index, which is also used to find each neighbour's pieces.
    Dictionary<int, DrawnPiece[]> drawn = new Dictionary<int, DrawnPiece[]>(pieces.Count);
    foreach ((int index, SpacePieces space) in pieces)
    {
      drawn[index] = Drawn(space, items, known);
    }

    // The per-face arrays are rewritten for all six faces of every space, so nothing carries over.
    // Colours does carry over, for the whole build.
    Around around = new Around();

    // A space after another, in the chunk's own block coordinates.  The blocks around it come out of the chunk's own
    // padded block buffer, which holds this chunk plus its seams, so a space on a seam reads the
    // block the neighbour has there.
    foreach ((int index, SpacePieces cell) in pieces)
    {
      // Index layout x + 32·(z + 32·y). For example 1057 gives x 1, then f 33, so z 1 and y 1.
      int x = index % 32;
      int f = index / 32;
      int z = f % 32;
      int y = f / 32;

      // What is next door, with the light that falls on it.
      around.OwnCovers = blocks[padded[VoxelWorld.PaddedIndex(x, y, z)]].Covers;
      around.Own = Light(skyLight, x, y, z);
      for (int face = 0; face < 6; face++)
      {
        (int dx, int dy, int dz) = PieceSlots.Directions[face];
        int nx = x + dx, ny = y + dy, nz = z + dz;
        // The padded buffer reaches one block past the chunk, so a coordinate of -1 or 32 reads
        // the neighbour's block.
        BlockType next = blocks[padded[VoxelWorld.PaddedIndex(nx, ny, nz)]];
        // A modelled block never hides a piece, even one drawn whole.
        around.Hides[face] = next.IsDrawnWhole && !next.Modelled;
        // Pieces in the next chunk are not looked up. A face on the seam is hidden only by a whole
        // block there, never by a piece beyond it.
        around.Pieces[face] = nx is < 0 or >= 32 || ny is < 0 or >= 32 || nz is < 0 or >= 32
          ? null : drawn.GetValueOrDefault(Chunk.Index(nx, ny, nz));
        around.Light[face] = Light(skyLight, nx, ny, nz);
      }

      MeshSpace(new BlockPos(x, y, z), drawn[index], around, items, layerBase,
        hidden, origin.Offset(x, y, z), solid, glass);
    }
  }

  /// <summary>Meshes pieces on their own, in world coordinates: spaces that are not part of any chunk.
  /// Every piece is lit with the one daylight level given, and only other pieces hide its faces.</summary>
  public static void BuildSpaces(IReadOnlyCollection<(BlockPos at, SpacePieces pieces)> spaces,
    ItemRegistry? items, int layerBase, float daylight, MeshData solid, MeshData glass)
  {
    Dictionary<string, PiecePart?> known = new Dictionary<string, PiecePart?>(StringComparer.Ordinal);
    Dictionary<BlockPos, DrawnPiece[]> drawn = new Dictionary<BlockPos, DrawnPiece[]>(spaces.Count);
    foreach ((BlockPos at, SpacePieces pieces) in spaces)
    {
      drawn[at] = Drawn(pieces, items, known);
    }

    // With one daylight level everywhere and Hides left all false, only neighbouring pieces can
    // hide a face here.
    Around around = new Around { Own = daylight };
    Array.Fill(around.Light, daylight);
    foreach ((BlockPos at, _) in spaces)
    {
      for (int face = 0; face < 6; face++)
      {
        (int dx, int dy, int dz) = PieceSlots.Directions[face];
        // A position with no space in the set gives null, and then nothing beside it covers that
        // face.
        around.Pieces[face] = drawn.GetValueOrDefault(at.Offset(dx, dy, dz));
      }

      MeshSpace(at, drawn[at], around, items, layerBase, null, at, solid, glass);
    }
  }

  /// <summary>The shape of a piece, from the part file it was made from: read once for the spaces a
  /// build is meshing when it is given somewhere to keep them, rather than once per piece in them.</summary>
  private static PiecePart? PartOf(ItemRegistry? items, string key, Dictionary<string, PiecePart?>? known)
  {
    if (items == null)
    {
      return null;
    }
    // Without a cache the part is fetched every time.
    if (known == null)
    {
      return PieceParts.Of(items, key);
    }
    // A part that is not found is stored as null as well, so its key is not looked up again.
    if (!known.TryGetValue(key, out PiecePart? part))
    {
      known[key] = part = PieceParts.Of(items, key);
    }
    return part;
  }

  /// <summary>The order a space's own pieces are built in: a floor before a post before a member, so the board a
  /// building is mostly made of already has its shape when the timbers on it come to shape themselves against it; then
  /// the walls; slopes and fittings last.</summary>
  private static int Rank(PieceSlot slot) => PieceSlots.KindOf(slot) switch
  {
    SlotKind.Panel when PieceSlots.AxisOf((int)slot) == 1 => 0,   // A floor.
    SlotKind.Panel when PieceSlots.AxisOf((int)slot) == 2 => 4,
    SlotKind.Post => 1,
    SlotKind.Member => PieceSlots.EdgeAxis(slot) switch { 1 => 1, 0 => 2, _ => 3 },
    SlotKind.Panel => 5,
    _ => 6,   // Slopes and fittings.
  };

  /// <summary>Which of two pieces is built (and so cut) first.</summary>
  internal static bool Before(Piece a, Piece b) => Rank(a.Slot) < Rank(b.Slot)
    || (Rank(a.Slot) == Rank(b.Slot) && a.Slot < b.Slot);

  /// <summary>Cuts a box back off another box it overlaps on all three axes, where the other reaches out through one of
  /// its faces: along the axis where the cut takes away least.  A box already clear of the other,
  /// or one the other does not reach out of, is left as it is.</summary>
  private static (Vector3 min, Vector3 max) Trim(Vector3 min, Vector3 max, Vector3 otherMin, Vector3 otherMax)
  {
    // Already clear on some axis: leave it.
    for (int axis = 0; axis < 3; axis++)
    {
      // Touching counts as clear: boxes whose faces meet within Flush are not cut, so two boards
      // laid edge to edge both keep their full size.
      if (Get(min, axis) >= Get(otherMax, axis) - Flush || Get(max, axis) <= Get(otherMin, axis) + Flush)
      {
        return (min, max);
      }
    }

    // Over-lap on all three: cut along the axis with the least volume removed (the slimmest cut).
    float best = float.MaxValue;
    bool low = false;
    int bestAxis = -1;
    for (int axis = 0; axis < 3; axis++)
    {
      float lo = Get(min, axis), hi = Get(max, axis), oLo = Get(otherMin, axis), oHi = Get(otherMax, axis);
      (int u, int v) = PieceSlots.OtherAxes(axis);
      float section = (Get(max, u) - Get(min, u)) * (Get(max, v) - Get(min, v));

      // The other box covers this one's low end and stops inside it, so the low part goes. For
      // example lo 0, hi 0.5, oLo 0, oHi 0.1 and a section of 0.25 remove 0.025.
      if (oLo <= lo + Flush && oHi < hi - Flush)
      {
        // Other sticks out through the low face: the remaining piece is the high side, from the far edge to here.
        float gap = (oHi - lo) * section;
        // Strict less-than: on a tie the earlier axis (x, then y, then z) keeps the cut.
        if (gap < best)
        {
          best = gap;
          low = true;
          bestAxis = axis;
        }
      }
      else if (oHi >= hi - Flush && oLo > lo + Flush)
      {
        // Through the high face: the remaining piece is the low side.
        float gap = (hi - oLo) * section;
        if (gap < best)
        {
          best = gap;
          low = false;
          bestAxis = axis;
        }
      }
    }

    if (bestAxis >= 0 && low)
    {
      Set(ref min, bestAxis, Get(otherMax, bestAxis));
    }
    else if (bestAxis >= 0)
    {
      Set(ref max, bestAxis, Get(otherMin, bestAxis));
    }

    return (min, max);
  }

  /// <summary>Meshes the drawn pieces of one space: each into the see-through mesh or the solid one, in its part's
  /// colour (looked up once per part), as a slope or as a box.</summary>
  private static void MeshSpace(BlockPos at, DrawnPiece[] pieces, Around around, ItemRegistry? items, int layerBase,
    Func<BlockPos, PieceSlot, bool>? hidden, BlockPos world, MeshData solid, MeshData glass)
  {
    Vector3 corner = new Vector3(at.X, at.Y, at.Z) * Size;
    foreach (DrawnPiece drawn in pieces)
    {
      if (hidden?.Invoke(world, drawn.Piece.Slot) == true)
      {
        continue;
      }

      bool isGlass = IsGlass(drawn);
      MeshData mesh = isGlass ? glass : solid;
      // Keyed by part name and kept across spaces, so each part's colour is read once per build.
      if (!around.Colours.TryGetValue(drawn.Piece.Part, out Vector4 colour))
      {
        colour = items != null ? PieceParts.Colour(items, drawn.Piece.Part) : Wood;
        around.Colours[drawn.Piece.Part] = colour;
      }
      // Solid pieces are drawn fully opaque whatever alpha the part's colour has. Glass keeps its
      // alpha. The cache holds the colour from before this change.
      if (!isGlass)
      {
        colour.W = 1f;
      }

      // The row is offset by the caller's layer base. LayerOf only gives 0 to 9.
      int layer = layerBase + LayerOf(drawn.Piece, drawn.Part);
      if (PieceSlots.KindOf(drawn.Piece.Slot) == SlotKind.Slope)
      {
        MeshSlope(corner, drawn, pieces, around, mesh, colour, layer, layerBase);
      }
      else
      {
        MeshBox(corner, drawn, pieces, around, mesh, colour, layer, layerBase, isGlass);
      }
    }
  }

  /// <summary>The face a peg of a piece is driven in from: the top for a post, and otherwise the side facing away from
  /// one of the two faces the slot lies along.</summary>
  private static int PegFace(PieceSlot slot)
  {
    if (slot == PieceSlot.Post)
    {
      // Face 5 is the top for a post.
      return 5;
    }

    (int first, int second) = PieceSlots.FacesOf(slot);
    int firstAway = PieceSlots.Opposite(first);
    int secondAway = PieceSlots.Opposite(second);
    // Prefers the first slot face's opposite side when that side is across axis 2, or when the
    // second's opposite is across axis 1. Otherwise it uses the second's opposite.
    return PieceSlots.AxisOf(firstAway) == 2 || PieceSlots.AxisOf(secondAway) == 1 ? firstAway : secondAway;
  }

  /// <summary>Whether the pieces next door have one in the given slot.</summary>
  private static bool SlopeBeside(DrawnPiece[]? beside, PieceSlot slot)
  {
    foreach (DrawnPiece drawn in beside ?? Array.Empty<DrawnPiece>())
    {
      if (drawn.Piece.Slot == slot)
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>Clips a convex polygon to the half-plane <c>a·x + b·y + limit ≥ 0</c>, adding a point where an edge
  /// crosses its border; points closer together than <see cref="Flush"/> are dropped.</summary>
  private static List<Vector2> Keep(List<Vector2> polygon, float a, float b, float limit)
  {
    List<Vector2> kept = new List<Vector2>(polygon.Count + 2);
    for (int i = 0; i < polygon.Count; i++)
    {
      Vector2 p = polygon[i], q = polygon[(i + 1) % polygon.Count];
      float ps = a * p.X + b * p.Y + limit, qs = a * q.X + b * q.Y + limit;
      if (ps >= 0)
      {
        Add(kept, p);
      }
      // The edge crosses the border. t = ps / (ps - qs) lies in 0 to 1. When ps is 0 the point
      // repeats p, and Add drops the repeat.
      if (ps >= 0 != qs >= 0)
      {
        Add(kept, p + (q - p) * (ps / (ps - qs)));
      }
    }
    // Drops a last point that returns onto the first. The result can have fewer than three points,
    // or none when everything is outside.
    while (kept.Count > 1 && Vector2.DistanceSquared(kept[0], kept[kept.Count - 1]) <= Flush * Flush)
    {
      kept.RemoveAt(kept.Count - 1);
    }
    return kept;

    static void Add(List<Vector2> list, Vector2 p)
    {
      if (list.Count == 0 || Vector2.DistanceSquared(list[list.Count - 1], p) > Flush * Flush)
      {
        list.Add(p);
      }
    }
  }

  /// <summary>
  /// Whether a plane of one of a space's pieces is hidden behind another of its pieces lying over it: one that is not a
  /// slope and not see-through.
  /// </summary>
  private static bool Covered(int face, float plane, Vector3 min, Vector3 max, DrawnPiece[] pieces, PieceSlot own)
  {
    foreach (DrawnPiece drawn in pieces)
    {
      // A piece never covers itself. Slopes and see-through pieces never hide anything.
      if (drawn.Piece.Slot != own && PieceSlots.KindOf(drawn.Piece.Slot) != SlotKind.Slope && !IsGlass(drawn)
          && Covers(face, plane, min, max, drawn.Min, drawn.Max))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>Whether a face at the edge of a cell is behind a piece of the space next door on that side, that piece
  /// being moved one cell across so it is measured from here.</summary>
  private static bool CoveredFromBeside(int face, Vector3 min, Vector3 max, DrawnPiece[] beside)
  {
    int axis = PieceSlots.AxisOf(face);

    // The pieces next door, moved into this cell's coordinates.
    Vector3 slide = Vector3.Zero;
    // Example: for the high x face, the neighbour's boxes move +Size, so its low face at 0 sits on
    // this cell's edge at Size.
    Set(ref slide, axis, PieceSlots.IsHigh(face) ? Size : -Size);
    float hidden = PieceSlots.IsHigh(face) ? Size : 0f;   // The cell's edge on that side.

    foreach (DrawnPiece drawn in beside)
    {
      if (PieceSlots.KindOf(drawn.Piece.Slot) != SlotKind.Slope && !IsGlass(drawn)
          && Covers(face, hidden, min, max, drawn.Min + slide, drawn.Max + slide))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>Whether a piece is see-through, by its part or, without one, by its part's name: its faces are then drawn
  /// as glass rather than wood.</summary>
  private static bool IsGlass(DrawnPiece drawn)
    => (drawn.Part is PanelPart { SeeThrough: true }) || (drawn.Part == null && PieceParts.IsSeeThrough(drawn.Piece.Part));

  /// <summary>Whether a whole other face of a piece's box lies over it, within <see cref="Flush"/>.</summary>
  private static bool Covers(int face, float plane, Vector3 min, Vector3 max, Vector3 otherMin, Vector3 otherMax)
  {
    int axis = PieceSlots.AxisOf(face);
    // What lies over a high face is the other box's low side, and the other way round.
    float otherPlane = PieceSlots.IsHigh(face) ? Get(otherMin, axis) : Get(otherMax, axis);
    if (MathF.Abs(otherPlane - plane) > Flush)
    {
      return false;
    }

    (int u, int v) = PieceSlots.OtherAxes(axis);
    // The other face must span this face fully on both axes, within Flush. Partial overlap hides
    // nothing.
    return Get(otherMin, u) <= Get(min, u) + Flush && Get(otherMax, u) >= Get(max, u) - Flush
        && Get(otherMin, v) <= Get(min, v) + Flush && Get(otherMax, v) >= Get(max, v) - Flush;
  }

  /// <summary>The four corners of one face of a piece's box: the two axes other than the one the face is across, lowest
  /// of those two first, at the face's plane.</summary>
  private static void FaceCorners(Vector3 min, Vector3 max, int face, Vector3 corner, Span<Vector3> corners)
  {
    int across = PieceSlots.AxisOf(face);
    (int u, int v) = PieceSlots.OtherAxes(across);
    float plane = PieceSlots.IsHigh(face) ? Get(max, across) : Get(min, across);
    float u0 = Get(min, u), u1 = Get(max, u), v0 = Get(min, v), v1 = Get(max, v);
    corners[0] = OnPlane(across, plane, u0, v0) + corner;
    corners[1] = OnPlane(across, plane, u1, v0) + corner;
    corners[2] = OnPlane(across, plane, u1, v1) + corner;
    corners[3] = OnPlane(across, plane, u0, v1) + corner;
  }

  /// <summary>A point on a plane normal to <paramref name="axis"/> at <paramref name="plane"/>: (a, b) are the two other
  /// axes, lowest of the two first.</summary>
  private static Vector3 OnPlane(int axis, float plane, float a, float b) => axis switch
  {
    0 => new Vector3(plane, a, b),
    1 => new Vector3(a, plane, b),
    _ => new Vector3(a, b, plane),
  };

  /// <summary>The axis a unit vector is mostly along.</summary>
  private static int MainAxis(Vector3 way)
    => MathF.Abs(way.X) >= MathF.Abs(way.Y) && MathF.Abs(way.X) >= MathF.Abs(way.Z) ? 0
      : MathF.Abs(way.Y) >= MathF.Abs(way.Z) ? 1 : 2;

  /// <summary>How a drawn piece's faces are turned into textured faces: where they come from across
  /// the face, and which way along a slope's length counts as going up.</summary>
  /// <param name="Axis">The axis the face is across.</param>
  /// <param name="MemberAxis">The axis a part's boards run along, or minus one where they run any way.</param>
  /// <param name="SlopeAxis">The axis along a slope's length, or minus one for a flat face.</param>
  /// <param name="AcrossAxis">The other axis across a slope, standing for its width.</param>
  /// <param name="Up">Whether a slope rises towards the axis's high side.</param>
  /// <param name="Corner">The corner a slope's coordinates are measured from.</param>
  private readonly record struct UvRule(int Axis, int MemberAxis, int SlopeAxis = -1, int AcrossAxis = 0,
    bool Up = false, Vector3 Corner = default)
  {
    public Vector2 At(Vector3 p)
    {
      if (SlopeAxis >= 0)
      {
        // A slope: along its length, with the chevrons pointing up it wherever they were banked; across its width.
        Vector3 l = p - Corner;
        // Height is measured from the slope's low end, so the chevrons point uphill whichever way
        // it was banked.
        float height = Up ? Get(l, SlopeAxis) : Size - Get(l, SlopeAxis);
        // The factor √2 is the surface length of a slope rising one cell over one cell. It keeps
        // the texture as dense along the slope as across it.
        return new Vector2(Get(l, AcrossAxis) / Size, -height * MathF.Sqrt(2) / Size);
      }

      // The texture repeats once per space, whatever the box's size.
      Vector3 o = p / Size;   // In cells of the piece grid.
      if (MemberAxis >= 0 && MemberAxis != Axis)
      {
        // A board along one of the two axes across it: its grain runs along its own length and the brick pattern along
        // its width, whatever way the player put it in.
        (int u, int v) = PieceSlots.OtherAxes(Axis);
        // The brick direction is whichever in-face axis the boards do not run along.
        int across = u == MemberAxis ? v : u;
        return new Vector2(Get(o, MemberAxis), -Get(o, across));
      }

      return Axis switch
      {
        1 => new Vector2(o.X, o.Z),
        0 => new Vector2(o.Z, -o.Y),
        _ => new Vector2(o.X, -o.Y),
      };
    }
  }

  /// <summary>Triangulates a flat convex polygon, wound so its triangles point the same way as <paramref name="normal"/>.</summary>
  private static void AddPolygon(MeshData mesh, ReadOnlySpan<Vector3> points, Vector3 normal,
    Vector4 colour, int layer, float light, UvRule uv)
  {
    // Which way the polygon winds as given: where it winds counter-clockwise about the normal its points are taken in
    // reverse, so every face winds the same way.
    Vector3 wrap = Vector3.Zero;
    for (int i = 0; i < points.Length; i++)
    {
      // The summed cross products give twice the polygon's area vector. Its sign against the
      // normal tells the winding. A degenerate polygon gives zero and is not reversed.
      wrap += Vector3.Cross(points[i], points[(i + 1) % points.Length]);
    }

    int baseIndex = mesh.Positions.Count;
    bool wants = Vector3.Dot(wrap, normal) > 0;
    for (int k = 0; k < points.Length; k++)
    {
      Vector3 p = points[wants ? points.Length - 1 - k : k];
      mesh.Positions.Add(p);
      mesh.Normals.Add(normal);
      mesh.Colors.Add(colour);
      mesh.Uvs.Add(uv.At(p));
      // The layer and the light level travel as floats in the extra vertex channel.
      mesh.Extras.Add(new Vector2(layer, light));
    }

    // A fan from the first point, which holds only for convex polygons. With fewer than three
    // points vertices are still added, but no triangles.
    for (int i = 1; i < points.Length - 1; i++)
    {
      mesh.Indices.Add(baseIndex);
      mesh.Indices.Add(baseIndex + i);
      mesh.Indices.Add(baseIndex + i + 1);
    }
  }

  /// <summary>How much daylight falls at a cell of the space's blocks, read out of the chunk's sky light array
  /// (<see cref="VoxelWorld.SurroundIndex"/>); with no light array the space is assumed to be out in the open.</summary>
  private static float Light(byte[]? skyLight, int x, int y, int z) => SkyLight.Daylight(
    skyLight == null ? 12 : skyLight[VoxelWorld.SurroundIndex(x, y, z)]);

  /// <summary>The outward direction a slot's face points.</summary>
  private static Vector3 Normal(int face)
  {
    (int dx, int dy, int dz) = PieceSlots.Directions[face];
    return new Vector3(dx, dy, dz);
  }

  /// <summary>The distance of a box's faces from the block's, below which two faces count as lying over one another.</summary>
  private const float Flush = 0.0001f;

  /// <summary>The short edge of a band across a wall's width, in metres — the strapping a log pole is bound with.</summary>
  private const float StrapWidthM = 0.035f;

  /// <summary>The long edge of a band, in metres: across a log pole's width.</summary>
  private const float StrapLengthM = 0.16f;

  /// <summary>A peg's cross-section, in metres.</summary>
  public const float PegSizeM = 0.015f;

  /// <summary>A peg's length into the timber behind it, in metres: deep enough that it stands on its own.</summary>
  public const float PegInM = 0.04f;

  /// <summary>How far past the face of the piece itself a peg's head sits, in metres, so the flush-with-the-face depth test
  /// does not judge a head to be buried behind the face it is projecting.</summary>
  public const float PegProudM = 0.002f;

  /// <summary>The colour of an exposed peg head: darker than the timber it was driven into.</summary>
  private static readonly Vector4 PegColour = new Vector4(0.20f, 0.14f, 0.09f, 1f);

  private static readonly Vector4 RivetColour = new Vector4(0.34f, 0.34f, 0.36f, 1f);
  private static readonly Vector4 StrapColour = new Vector4(0.16f, 0.15f, 0.15f, 1f);

  /// <summary>One coordinate of a vector, by axis number.</summary>
  private static float Get(Vector3 v, int axis) => axis switch
  {
    0 => v.X,
    1 => v.Y,
    _ => v.Z,
  };

  /// <summary>Sets one coordinate of a vector, by axis number.</summary>
  private static void Set(ref Vector3 v, int axis, float value)
  {
    switch (axis)
    {
      case 0:
        v.X = value;
        break;
      case 1:
        v.Y = value;
        break;
      default:
        v.Z = value;
        break;
    }
  }

  /// <summary>What is around the space being meshed, reused from one space to the next.</summary>
  private sealed class Around
  {
    /// <summary>How much daylight falls on the space's own cell.</summary>
    public float Own { get; set; }

    /// <summary>Whether the block in the space's own cell covers.</summary>
    public bool OwnCovers { get; set; }

    /// <summary>The one colour each kind of part is drawn in, though a part can be used by more than one piece.</summary>
    public Dictionary<string, Vector4> Colours { get; } = new Dictionary<string, Vector4>(StringComparer.Ordinal);

    /// <summary>Whether the block on each side of the space, indexed by <see cref="PieceSlots.Directions"/>, is a whole
    /// block that is not modelled, and so hides what meets it.</summary>
    public bool[] Hides { get; } = new bool[6];

    /// <summary>The drawn pieces of the space on each side, indexed by <see cref="PieceSlots.Directions"/> (null where
    /// there is no space there).</summary>
    public DrawnPiece[][] Pieces { get; } = new DrawnPiece[6][];

    /// <summary>How much daylight falls on each of those blocks, in the same order.</summary>
    public float[] Light { get; } = new float[6];
  }
}
