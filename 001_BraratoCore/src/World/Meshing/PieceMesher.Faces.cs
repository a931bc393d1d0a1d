using System;
using System.Numerics;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.World.Meshing;

public static partial class PieceMesher
{
  /// <summary>Meshes a piece's box: each of its six faces, unless another piece of the space lies over it, or, at the
  /// cell's edge, a whole block or a piece of the space next door does.</summary>
  private static void MeshBox(Vector3 corner, DrawnPiece drawn, DrawnPiece[] pieces, Around around, MeshData mesh,
    Vector4 colour, int layer, int layerBase, bool isGlass)
  {
    Vector3 min = drawn.Min, max = drawn.Max;
    Vector3 size = max - min;
    if (size.X <= Flush || size.Y <= Flush || size.Z <= Flush)
    {
      return;
    }

    // A long, thin box is a board or a post: its grain runs along its length.
    int main = MainAxis(size);
    int memberAxis = Get(size, main) >= 2f * MathF.Min(Get(size, (main + 1) % 3), Get(size, (main + 2) % 3)) ? main : -1;
    Span<Vector3> corners = stackalloc Vector3[4];
    for (int face = 0; face < 6; face++)
    {
      int axis = PieceSlots.AxisOf(face);
      bool high = PieceSlots.IsHigh(face);
      float plane = high ? Get(max, axis) : Get(min, axis);
      if (Covered(face, plane, min, max, pieces, drawn.Piece.Slot))
      {
        continue;
      }

      bool onEdge = high ? plane >= Size - Flush : plane <= Flush;
      // A see-through block or piece next door shows what is behind it; a whole block does not.
      if (onEdge && (around.Hides[face] && !isGlass
          || around.Pieces[face] is { } beside && CoveredFromBeside(face, min, max, beside)))
      {
        continue;
      }

      FaceCorners(min, max, face, corner, corners);
      AddPolygon(mesh, corners, Normal(face), colour, layer, onEdge ? around.Light[face] : around.Own,
        new UvRule(axis, memberAxis));
    }
  }

  /// <summary>Meshes a sloped panel as a wedge within its box: the sloped top rising towards the face its slot names,
  /// the riser on that side, the floor under it and its two triangular ends.</summary>
  private static void MeshSlope(Vector3 corner, DrawnPiece drawn, DrawnPiece[] pieces, Around around, MeshData mesh,
    Vector4 colour, int layer, int layerBase)
  {
    int rises = PieceSlots.SlopeRises(drawn.Piece.Slot);
    int axis = PieceSlots.AxisOf(rises);
    int across = axis == 0 ? 2 : 0;
    bool up = PieceSlots.IsHigh(rises);
    Vector3 min = drawn.Min, max = drawn.Max;
    float lo = Get(min, axis), hi = Get(max, axis), w0 = Get(min, across), w1 = Get(max, across);
    float bottom = min.Y, top = max.Y;
    if (hi - lo <= Flush || w1 - w0 <= Flush || top - bottom <= Flush)
    {
      return;
    }

    float riseAt = up ? hi : lo, fallAt = up ? lo : hi;

    Vector3 At(float along, float y, float width)
    {
      Vector3 p = new Vector3(0f, y, 0f);
      Set(ref p, axis, along);
      Set(ref p, across, width);
      return p + corner;
    }

    Vector3 riseWay = Normal(rises);
    Span<Vector3> quad = stackalloc Vector3[4];
    quad[0] = At(fallAt, bottom, w0);
    quad[1] = At(fallAt, bottom, w1);
    quad[2] = At(riseAt, top, w1);
    quad[3] = At(riseAt, top, w0);
    Vector3 slopeNormal = Vector3.Normalize(Vector3.UnitY * (hi - lo) - riseWay * (top - bottom));
    AddPolygon(mesh, quad, slopeNormal, colour, layer, around.Own, new UvRule(1, -1, axis, across, up, corner + min));

    // The floor, unless a whole block lies right under it.
    bool onFloor = bottom <= Flush;
    if (!(onFloor && around.Hides[2]))
    {
      quad[0] = At(lo, bottom, w0);
      quad[1] = At(hi, bottom, w0);
      quad[2] = At(hi, bottom, w1);
      quad[3] = At(lo, bottom, w1);
      AddPolygon(mesh, quad, -Vector3.UnitY, colour, layer, onFloor ? around.Light[2] : around.Own, new UvRule(1, -1));
    }

    // The riser, unless a whole block or a slope of the same kind next door meets it.
    bool riseEdge = up ? hi >= Size - Flush : lo <= Flush;
    if (!(riseEdge && (around.Hides[rises] || SlopeBeside(around.Pieces[rises], drawn.Piece.Slot))))
    {
      quad[0] = At(riseAt, bottom, w0);
      quad[1] = At(riseAt, bottom, w1);
      quad[2] = At(riseAt, top, w1);
      quad[3] = At(riseAt, top, w0);
      AddPolygon(mesh, quad, riseWay, colour, layer, riseEdge ? around.Light[rises] : around.Own, new UvRule(axis, -1));
    }

    // The two triangular ends, across the slope.
    Span<Vector3> end = stackalloc Vector3[3];
    for (int side = 0; side < 2; side++)
    {
      int face = across * 2 + side;
      float width = side == 1 ? w1 : w0;
      bool onEdge = side == 1 ? width >= Size - Flush : width <= Flush;
      if (onEdge && (around.Hides[face] || SlopeBeside(around.Pieces[face], drawn.Piece.Slot)))
      {
        continue;
      }

      end[0] = At(fallAt, bottom, width);
      end[1] = At(riseAt, bottom, width);
      end[2] = At(riseAt, top, width);
      AddPolygon(mesh, end, Normal(face), colour, layer, onEdge ? around.Light[face] : around.Own, new UvRule(across, -1));
    }
  }
}
