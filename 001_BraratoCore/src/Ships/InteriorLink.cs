using System.Buffers;
using System.Numerics;

namespace Brarato.Core.Ships;

/// <summary>
/// An interior link between two cells, typed by kind.
///
/// <para><see cref="Lower"/> and <see cref="Upper"/> name the two cells the link connects.</para>
/// </summary>
/// <param name="Facing">The direction the link faces.</param>
/// <param name="RunWidth">Not carried by this type.</param>
public readonly record struct InteriorLink(
    Int3 Lower, Int3 Upper, InteriorLinkKind Kind,
    Direction Facing, Int3 EntryCell, Vector3 Entry, Vector3 Exit,
    byte MeshRotation, Int3 ExitCell = default, Vector3 MeshOrigin = default)
{
    /// <summary>
    /// The placement origin of the link's mesh, used together with <see cref="MeshRotation"/>.
    /// </summary>
    public Vector3 MeshOrigin { get; init; } = MeshOrigin;

    /// <summary>The hatch's mesh cell: the link's upper cell.</summary>
    public Int3 HatchCell => Upper;
}
