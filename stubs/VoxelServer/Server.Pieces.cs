// A stand-in for the voxel game's server, which is not in the code: pieces set by hand, their locks and signs, by Core's piece rules.
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    /// <summary>Who set each piece, and whom its lock lets in besides.</summary>
    private readonly Dictionary<(BlockPos Space, PieceSlot Slot), (string Owner, List<string> Names)> _pieceOwners = new();
    private readonly Dictionary<(BlockPos Space, PieceSlot Slot), SignMessage> _signs = new();

    /// <summary>A carried part set into a space, where the piece rules let it stand.</summary>
    private void SetPiece(Player player, SetPieceMessage set)
    {
        if (!InReach(player, set.Space) || !_items.Contains(set.Item) || player.Inventory.MassOf(set.Item) < _items[set.Item].UnitKg - 1e-6)
        {
            Send(player, new NoticeMessage("Have the part in your pack to set it.").Write, 0);
            return;
        }

        var segments = PieceParts.Member(_items, set.Item)?.Segments ?? 1;
        var piece = new Piece((PieceSlot)set.Slot, set.Item, Length: (byte)segments).Turned(set.Way);
        if (PieceRules.CanSet(_world, set.Space, piece, _items, OccupiedByPlayers) is { } why)
        {
            Send(player, new NoticeMessage(why).Write, 0);
            return;
        }

        player.Inventory.Remove(set.Item, _items[set.Item].UnitKg);
        foreach (var (space, part) in PieceRules.RunOf(set.Space, piece))
        {
            PutPieces(space, (_world.PiecesAt(space) ?? SpacePieces.Empty).With(part));
            _pieceOwners[(space, part.Slot)] = (player.Name, new List<string>());
        }
        SendInventory(player);
    }

    /// <summary>A piece comes back to whoever may open its lock.</summary>
    private void TakePiece(Player player, BlockPos space, PieceSlot slot)
    {
        if (!InReach(player, space) || _world.PiecesAt(space)?.At(slot) is not { } piece)
            return;
        if (!MayUse(player, space, slot))
        {
            Send(player, new NoticeMessage("It's locked: only its owner and those they name may take it.").Write, 0);
            return;
        }

        foreach (var (at, part) in PieceRules.RunOf(space, piece))
        {
            if (_world.PiecesAt(at) is not { } there || there.At(part.Slot) is null)
                continue;
            PutPieces(at, there.Without(part.Slot));
            _pieceOwners.Remove((at, part.Slot));
            if (_signs.Remove((at, part.Slot)))
                Broadcast(new SignMessage(at, (byte)part.Slot, "", "").Write);
        }
        player.Inventory.Add(piece.Part, _items.Contains(piece.Part) ? _items[piece.Part].UnitKg : 0);
        SendInventory(player);
    }

    private bool MayUse(Player player, BlockPos space, PieceSlot slot) =>
        !_pieceOwners.TryGetValue((space, slot), out var owner)
        || string.Equals(owner.Owner, player.Name, StringComparison.OrdinalIgnoreCase)
        || owner.Names.Contains(player.Name, StringComparer.OrdinalIgnoreCase);

    private void PutPieces(BlockPos space, SpacePieces pieces)
    {
        var now = pieces.Count > 0 ? pieces : null;
        _world.SetPieces(space, now);
        Broadcast(new PiecesMessage(space, [.. now ?? SpacePieces.Empty]).Write);
    }

    private bool OccupiedByPlayers(IReadOnlyList<(System.Numerics.Vector3 Min, System.Numerics.Vector3 Max)> boxes) =>
        _players.Values.Any(p =>
        {
            var at = p.Body.Position;
            float half = PlayerBody.Width / 2;
            return boxes.Any(b => at.X + half > b.Min.X && at.X - half < b.Max.X && at.Z + half > b.Min.Z && at.Z - half < b.Max.Z
                                  && at.Y + p.Body.CurrentHeight > b.Min.Y && at.Y < b.Max.Y);
        });

    /// <summary>Shows a piece's lock, and lets its owner name who else it lets in.</summary>
    private void LockAction(Player player, LockActionMessage action)
    {
        var key = (action.Space, (PieceSlot)action.Slot);
        if (_world.PiecesAt(action.Space)?.At(key.Item2) is null || !_pieceOwners.TryGetValue(key, out var owner))
        {
            Send(player, new NoticeMessage("There's no piece there with a lock.").Write, 0);
            return;
        }

        bool owns = string.Equals(owner.Owner, player.Name, StringComparison.OrdinalIgnoreCase);
        var name = Protocol.CleanName(action.Name);
        switch (action.Command)
        {
            case LockCommand.Name when !owns:
            case LockCommand.Unname when !owns:
                Send(player, new NoticeMessage("Only its owner can change who its lock lets in.").Write, 0);
                return;
            case LockCommand.Name when name.Length > 0 && !owner.Names.Contains(name, StringComparer.OrdinalIgnoreCase):
                if (owner.Names.Count >= PieceRules.LockMostNames)
                {
                    Send(player, new NoticeMessage($"A lock lets in {PieceRules.LockMostNames} names at most.").Write, 0);
                    return;
                }
                owner.Names.Add(name);
                break;
            case LockCommand.Unname:
                owner.Names.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                break;
        }
        Send(player, new LockStateMessage(action.Space, action.Slot, owner.Owner, [.. owner.Names]).Write, 0);
    }

    /// <summary>Words on a plain board, by whoever may use it; empty words wipe it.</summary>
    private void WriteSign(Player player, WriteSignMessage write)
    {
        var slot = (PieceSlot)write.Slot;
        if (!InReach(player, write.Space) || _world.PiecesAt(write.Space)?.At(slot) is not { } piece)
            return;
        if (!Signs.CanBeWrittenOn(_items, piece))
        {
            Send(player, new NoticeMessage(Signs.CantBeWrittenOn).Write, 0);
            return;
        }
        if (!MayUse(player, write.Space, slot))
        {
            Send(player, new NoticeMessage("It's locked: only its owner and those they name may write on it.").Write, 0);
            return;
        }

        var sign = new SignMessage(write.Space, write.Slot, player.Name, Signs.Clean(write.Words));
        if (sign.Words.Length == 0)
            _signs.Remove((write.Space, slot));
        else
            _signs[(write.Space, slot)] = sign;
        Broadcast(sign.Write);
    }
}
