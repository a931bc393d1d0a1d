using System.Numerics;
using Brarato.Core.Content;

namespace Brarato.Core.Ships;

/// <summary>
/// A module placed in a blueprint, resolved into grid geometry: where its cells sit in hull space (always within the hull's bounding
/// box) and which faces defenders may hatch through — a face is an entry only when no placed module fills the cell it looks into, so
/// doors never punch into machinery. Computed once by <see cref="BlueprintGeometry.Compute"/> and shared by boarding validation,
/// compartment detection and the client previews, which must never disagree about what is open.
/// </summary>
public sealed class PlacedModuleInfo
{
    public required PlacedModule Placed { get; init; }
    public required ModuleDefinition Definition { get; init; }
    public string TypeId => Definition.Id;
    public int Slot => Placed.Slot;
    public byte Rotation => Placed.Rotation;
    public Int3 Min { get; init; }
    /// <summary>
    /// Size after rotation: with Min (2,0,4), size (3,1,2) and 2 m cells, CenterMeters gives
    /// (7,1,10).
    /// </summary>
    public Int3 RotatedSize { get; init; }
    public required IReadOnlyList<Int3> Cells { get; init; }
    public FaceMask Faces { get; init; }
    public FaceMask NoHatchFaces { get; init; }
    /// <summary>The faces of this module that can be passed through, in hull space at its current rotation; checked first by
    /// <see cref="PassageAt"/>. Distinct from <see cref="NoHatchFaces"/>: a face can be passable and still refuse a hatch.</summary>
    public FaceMask PassageFaces { get; init; }
    public FaceMask OpenFaces { get; init; }
    public FaceMask HangarDoorFace { get; init; }

    /// <summary>Center in hull meters (cell corners sit on integers).</summary>
    public Vector3 CenterMeters(float cellSize) => (Min.ToVector3() + RotatedSize.ToVector3() * 0.5f) * cellSize;

    /// <summary>Ship-space direction the module's local −Z face points at its current rotation.</summary>
    public Direction Forward => GridRotation.Rotate(Rotation, Direction.NegZ);

    /// <summary>Whether people walk through the module's cells at all: the module must be walkable, and a component room only
    /// while its local +Y face still points +Y at its current rotation.</summary>
    public bool InteriorWalkable =>
        Definition.Walkable
        && (!Definition.HasTag("component_room")
            || GridRotation.Rotate(Rotation, Direction.PosY) == Direction.PosY);

    /// <summary>Whether the module can be passed through the given face at the given cell. The face must be one of
    /// <see cref="PassageFaces"/>; a ±Y face, or a module that declares no face rows or columns, is open as a whole; otherwise the
    /// cell's row and column on the module-local face must both be declared passable.</summary>
    public bool PassageAt(Int3 cell, Direction d)
    {
        // A face outside PassageFaces is closed, whatever rows and columns the definition
        // declares.
        if ((PassageFaces & d.ToMask()) == 0) return false;
        if (d is Direction.PosY or Direction.NegY || (Definition.PassageFaceRows.Count == 0 && Definition.PassageFaceCols.Count == 0)) return true;
        // A cell missing from Cells, or Cells held in another list type, falls back to row and
        // column 0.
        var row = Cells is List<Int3> l ? l.IndexOf(cell) : -1;
        // The index is read as x·(Y·Z) + y·Z + z over the definition's unrotated size, so the face
        // row is local y; in a 2×3×4 module, index 17 gives y 1.
        var faceRow = row < 0 ? 0 : (row / Definition.Size.Z) % Definition.Size.Y;
        // Declared rows and columns belong to the module's own faces, so the hull-space direction
        // is turned back by the inverse rotation first.
        var local = GridRotation.Rotate(GridRotation.Inverse(Rotation), d);
        // On a local ±X face the column is z, and on any other face it is x; index 17 of a 2×3×4
        // module gives z 1 and x 1.
        var faceCol = row < 0 ? 0 : local is Direction.NegX or Direction.PosX ? row % Definition.Size.Z : row / (Definition.Size.Y * Definition.Size.Z);
        return Definition.PassageOnRow(local, faceRow) && Definition.PassageOnCol(local, faceCol);
    }
}
