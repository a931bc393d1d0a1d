// A stand-in for the voxel game's server, which is not in the code: pieces set by hand, their doors, locks and signs, by Core's piece rules.
using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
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
        if (set.Item is "hinge" or "runner" or "latch" or "lock")
        {
            FitLeaf(player, set);
            return;
        }

        var segments = PieceParts.Member(_items, set.Item)?.Segments ?? 1;
        // A run of several spaces goes from the aimed space toward the high side (way 1) or ends there (way 0), as 003 aims it.
        var piece = new Piece((PieceSlot)set.Slot, set.Item, Along: (byte)(set.Way == 1 ? 0 : segments - 1), Length: (byte)segments);
        if (PieceRules.CanSet(_world, set.Space, piece, _items, OccupiedByPlayers) is { } why)
        {
            Send(player, new NoticeMessage(why).Write, 0);
            return;
        }
        int units = PieceParts.PartsOf(piece).Units, carried = UnitsCarried(player, set.Item);
        if (carried < units)
        {
            Send(player, new NoticeMessage($"It takes {units} {PieceParts.WordFor(_items, piece with { Slot = PieceSlot.Floor })}s: you carry {carried}.").Write, 0);
            return;
        }

        player.Inventory.Remove(set.Item, _items[set.Item].UnitKg * units);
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
        player.Inventory.Add(piece.Part, _items.Contains(piece.Part) ? _items[piece.Part].UnitKg * PieceParts.PartsOf(piece with { Along = 0 }).Units : 0);
        SendInventory(player);
    }

    private int UnitsCarried(Player player, string item) => (int)Math.Floor(player.Inventory.MassOf(item) / _items[item].UnitKg + 1e-6);

    /// <summary>Hinges or runners hang the leaf of the aimed panel as Core's Leaves finds it (a pair of hinges for each
    /// four rows); a latch or a lock goes on a hung leaf, and a lock lets in only its fitter and those they name.</summary>
    private void FitLeaf(Player player, SetPieceMessage set)
    {
        var slot = (PieceSlot)set.Slot;
        var (leaf, why) = set.Item switch
        {
            "hinge" => Leaves.Hang(_world, set.Space, slot, set.Way, Leaves.AwayFrom(set.Space, slot, player.Body.EyePosition)),
            "runner" => Leaves.HangOnRunners(_world, set.Space, slot, set.Way),
            _ => (Leaves.Of(_world, set.Space, slot), null),
        };
        var fit = set.Item == "lock" ? PieceFit.Lock : PieceFit.Latch;
        why ??= leaf is null ? "Hang it on hinges first."
            : set.Item is "latch" or "lock" && (leaf.Home.Piece.Fit & fit) != 0 ? $"It already has a {set.Item}."
            : !MayUse(player, leaf.Home.Space, leaf.Home.Piece.Slot) ? "It's locked: only its owner and those they name may fit it."
            : null;
        int count = set.Item == "hinge" ? leaf?.Hinges ?? 1 : 1;
        if (why is null && UnitsCarried(player, set.Item) < count)
            why = $"It takes {count} pairs of hinges: you carry {UnitsCarried(player, set.Item)}.";
        if (why is not null)
        {
            Send(player, new NoticeMessage(why).Write, 0);
            return;
        }

        var home = leaf!.Home;
        IEnumerable<LeafPanel> hung = set.Item is "latch" or "lock"
            ? [home with { Piece = home.Piece with { Fit = home.Piece.Fit | fit } }]
            : leaf.Panels;
        player.Inventory.Remove(set.Item, _items[set.Item].UnitKg * count);
        PutLeaf([], hung);
        if (set.Item == "lock")
            _pieceOwners[(home.Space, home.Piece.Slot)] = (player.Name, new List<string>());
        SendInventory(player);
    }

    /// <summary>A hung leaf opens or shuts by Core's Leaves, for whoever its lock lets in, when nothing is in its way.</summary>
    private void Swing(Player player, Leaf leaf)
    {
        if (leaf.Locked && !MayUse(player, leaf.Home.Space, leaf.Home.Piece.Slot))
        {
            Send(player, new NoticeMessage("It's locked: only its owner and those they name may open it.").Write, 0);
            return;
        }
        if (Leaves.InTheWay(_world, leaf, PlayerBoxes(), _items))
        {
            Send(player, new NoticeMessage(Leaves.InTheWayNotice).Write, 0);
            return;
        }

        var moved = leaf.Moved();
        var owners = leaf.Panels.Select(p => _pieceOwners.GetValueOrDefault((p.Space, p.Piece.Slot))).ToList();
        foreach (var panel in leaf.Panels)
            _pieceOwners.Remove((panel.Space, panel.Piece.Slot));
        for (int i = 0; i < moved.Count; i++)
            if (owners[i].Owner is not null)
                _pieceOwners[(moved[i].Space, moved[i].Piece.Slot)] = owners[i];
        PutLeaf(leaf.Panels, moved);
    }

    private void PutLeaf(IEnumerable<LeafPanel> from, IEnumerable<LeafPanel> to)
    {
        foreach (var space in Leaves.Put(_world, from, to))
            Broadcast(new PiecesMessage(space, [.. _world.PiecesAt(space) ?? SpacePieces.Empty]).Write);
    }

    /// <summary>A finished site's piece entry, set where its blueprint places it, as its owner's.</summary>
    private void SetEntry(BlockPos space, BlueprintPiece entry, int turns, string owner)
    {
        var piece = entry.AsPiece(CatalogParts.Plain(entry.Part ?? ""), turns);
        var there = _world.PiecesAt(space) ?? SpacePieces.Empty;
        if (there.InTheWayOf(piece.Slot) is not null)
            return;
        PutPieces(space, there.With(piece));
        _pieceOwners[(space, piece.Slot)] = (owner, new List<string>());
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

    private List<(System.Numerics.Vector3 Min, System.Numerics.Vector3 Max)> PlayerBoxes() =>
        [.. _players.Values.Select(p => (p.Body.Position - new System.Numerics.Vector3(PlayerBody.Width / 2, 0, PlayerBody.Width / 2),
            p.Body.Position + new System.Numerics.Vector3(PlayerBody.Width / 2, p.Body.CurrentHeight, PlayerBody.Width / 2)))];

    private bool OccupiedByPlayers(IReadOnlyList<(System.Numerics.Vector3 Min, System.Numerics.Vector3 Max)> boxes) =>
        PlayerBoxes().Any(p => boxes.Any(b => p.Max.X > b.Min.X && p.Min.X < b.Max.X && p.Max.Z > b.Min.Z && p.Min.Z < b.Max.Z
                                              && p.Max.Y > b.Min.Y && p.Min.Y < b.Max.Y));

    /// <summary>Shows a piece's lock, and lets its owner name who else it lets in.</summary>
    private void LockAction(Player player, LockActionMessage action)
    {
        var key = (action.Space, (PieceSlot)action.Slot);
        if (Leaves.Of(_world, key.Space, key.Item2) is { } leaf)
            key = (leaf.Home.Space, leaf.Home.Piece.Slot);
        if (_world.PiecesAt(key.Space)?.At(key.Item2) is null || !_pieceOwners.TryGetValue(key, out var owner))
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
