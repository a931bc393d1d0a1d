using System.Collections.Generic;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>What a space holds — sent whole, because a piece is small and a space has few.</summary>
public sealed record PiecesMessage(BlockPos Space, IReadOnlyList<Piece> Pieces)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)89);
        w.PutBlockPos(Space);
        PieceWire.PutSpace(w, Pieces);
    }

    /// <summary>
    /// Position first, then the pieces; GetSpace enforces the 25-piece cap and rejects two pieces
    /// sharing a space.
    /// </summary>
    public static PiecesMessage Read(NetDataReader r) => new(r.GetBlockPos(), PieceWire.GetSpace(r));
}
