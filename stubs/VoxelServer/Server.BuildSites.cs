// A stand-in for the voxel game's server, which is not in the code: building by Core's blueprint catalog.
using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
using Brarato.Core.World;
using Brarato.Net;
using LiteNetLib.Utils;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    private sealed record Site(int Id, Blueprint Blueprint, BlockPos Origin, byte Turns, string Owner, List<float[]> Filled)
    {
        public Brarato.Core.Items.Inventory Put { get; } = new();

        /// <summary>The piece types of its blueprint, by index: a piece entry's read off the piece, as the client reads them.</summary>
        public IReadOnlyList<PieceType> Types { get; init; } = [];
    }

    private readonly BlueprintCatalog _catalog = BlueprintCatalog.LoadDefault();
    private readonly Dictionary<string, Blueprint> _designs = new(StringComparer.Ordinal);
    private readonly Dictionary<int, Site> _sites = new();
    private int _nextSite = 1;

    private void Other(Player player, MessageType type, NetDataReader reader)
    {
        switch (type)
        {
            case MessageType.SaveDesign: SaveDesign(player, SaveDesignMessage.Read(reader)); break;
            case MessageType.PlaceBlueprint: PlaceBlueprint(player, PlaceBlueprintMessage.Read(reader)); break;
            case MessageType.BuildAction: BuildAction(player, BuildActionMessage.Read(reader)); break;
            case MessageType.StationAction: StationAction(player, StationActionMessage.Read(reader)); break;
            case MessageType.SetPiece: SetPiece(player, SetPieceMessage.Read(reader)); break;
            case MessageType.LockAction: LockAction(player, LockActionMessage.Read(reader)); break;
            case MessageType.WriteSign: WriteSign(player, WriteSignMessage.Read(reader)); break;
            case MessageType.NotebookAction: NotebookAction(player, NotebookActionMessage.Read(reader)); break;
            case MessageType.Analyse: Analyse(player, AnalyseMessage.Read(reader)); break;
            case MessageType.UseItem: UseItem(player, UseItemMessage.Read(reader)); break;
            case MessageType.Pan: Pan(player, PanMessage.Read(reader)); break;
            case MessageType.EconomyAction: EconomyAction(player, EconomyActionMessage.Read(reader)); break;
            case MessageType.Attack: Attack(player, AttackMessage.Read(reader)); break;
            case MessageType.TryOn: TryOn(player, TryOnMessage.Read(reader)); break;
            case MessageType.Knap: Knap(player, KnapMessage.Read(reader)); break;
            case MessageType.InspectTool: InspectTool(player, InspectToolMessage.Read(reader)); break;
            case MessageType.SetToolPace: SetToolPace(player, SetToolPaceMessage.Read(reader)); break;
            case MessageType.Mend: Mend(player, MendMessage.Read(reader)); break;
            default: OtherMechanism(player, type, reader); break;
        }
    }

    /// <summary>A design within the workbench's limits is kept under its maker's name and handed back, with a carried
    /// copy of it at the catalog's blueprint weight.</summary>
    private void SaveDesign(Player player, SaveDesignMessage save)
    {
        var limits = _catalog.Design;
        var pieces = save.Pieces;
        bool fits = pieces.Count > 0 && pieces.Count <= limits.MaxPieces
                    && pieces.Max(p => p.X) - pieces.Min(p => p.X) < limits.MaxSize
                    && pieces.Max(p => p.Y) - pieces.Min(p => p.Y) < limits.MaxSize
                    && pieces.Max(p => p.Z) - pieces.Min(p => p.Z) < limits.MaxSize;
        if (!fits)
        {
            Send(player, new NoticeMessage(DesignCopy.TooBig(limits)).Write, 0);
            return;
        }

        if (pieces.Any(p => _catalog.Piece(p.Piece) is not { Designable: true }))
        {
            Send(player, new NoticeMessage("A design can hold only pieces that can be designed.").Write, 0);
            return;
        }

        var key = BlueprintCatalog.DesignPrefix + player.Name.ToLowerInvariant() + "/" + save.Name.Trim().ToLowerInvariant();
        var message = new BlueprintMessage(key, save.Name.Trim(), player.Name, pieces, save.Category);
        _designs[key] = message.ToBlueprint();
        Send(player, message.Write, 0);
        player.Inventory.Add(key, limits.BlueprintKg);
        SendInventory(player);
    }

    private Blueprint? BlueprintOf(string key) =>
        BlueprintCatalog.IsDesignKey(key) ? _designs.GetValueOrDefault(key) : _catalog.Find(key);

    /// <summary>A site is marked out where every space it covers is open; it fills as materials are added.</summary>
    private void PlaceBlueprint(Player player, PlaceBlueprintMessage place)
    {
        if (BlueprintOf(place.Blueprint) is not { } blueprint || !InReach(player, place.Origin))
            return;

        if (blueprint.Spaces(place.Origin, place.Turns).Any(s => !_blocks.IsOpen(_world.GetBlock(s))))
        {
            Send(player, new NoticeMessage("There's something in the way.").Write, 0);
            return;
        }

        var types = _catalog.TypesOf(blueprint, _items);
        var filled = types.Select(t => new float[t.Needs.Count]).ToList();
        var site = new Site(_nextSite++, blueprint, place.Origin, place.Turns, player.Name, filled) { Types = types };
        _sites[site.Id] = site;
        Broadcast(SiteMessage(site).Write);
    }

    private void BuildAction(Player player, BuildActionMessage action)
    {
        if (!_sites.TryGetValue(action.Site, out var site))
            return;

        switch (action.Command)
        {
            case BuildCommand.Add when action.Item.Length == 0: AddAll(player, site); break;
            case BuildCommand.Add or BuildCommand.Place or BuildCommand.PlaceAgainst or BuildCommand.Fill:
                Add(player, site, action.Piece, action.Item);
                break;
            case BuildCommand.Dismantle or BuildCommand.Remove when site.Owner == player.Name: Dismantle(player, site); break;
        }
    }

    /// <summary>Puts what the carried item covers of the piece's first unmet need that takes it.</summary>
    private void Add(Player player, Site site, int index, string item)
    {
        if (index < 0 || index >= site.Blueprint.Pieces.Count || !_items.Contains(item))
            return;
        var piece = site.Types[index];

        var type = _items[item];
        for (int n = 0; n < piece.Needs.Count; n++)
        {
            var need = piece.Needs[n];
            double missing = need.Amount - site.Filled[index][n];
            if (missing <= 1e-6 || !need.Accepts(type, _items))
                continue;

            var taken = player.Inventory.Remove(item, Math.Min(need.KgOf(type, missing), player.Inventory.MassOf(item)));
            if (taken.MassKg <= 0)
                return;

            site.Filled[index][n] += (float)need.Covers(type, taken.MassKg);
            site.Put.Add(item, taken.MassKg, taken.MineralKg);
            SendInventory(player);
            if (Complete(site))
                Finish(site);
            else
                Broadcast(SiteMessage(site).Write);
            return;
        }
    }

    /// <summary>Puts in everything carried that each piece still needs, piece by piece, until nothing more goes.</summary>
    private void AddAll(Player player, Site site)
    {
        for (int index = 0; index < site.Blueprint.Pieces.Count && _sites.ContainsKey(site.Id); index++)
            foreach (var (item, _) in player.Inventory.Entries.ToList())
                if (_sites.ContainsKey(site.Id))
                    Add(player, site, index, item);
    }

    private bool Complete(Site site) =>
        site.Types.Select((p, i) => (Piece: p, i))
            .All(x => x.Piece.Needs.Select((need, n) => site.Filled[x.i][n] >= need.Amount - 1e-3).All(met => met));

    /// <summary>A finished site becomes the blocks its pieces lay as, and the pieces its piece entries place.</summary>
    private void Finish(Site site)
    {
        _sites.Remove(site.Id);
        Broadcast((SiteMessage(site) with { Removed = true }).Write);
        var spaces = site.Blueprint.Spaces(site.Origin, site.Turns);
        for (int i = 0; i < spaces.Count; i++)
        {
            var piece = site.Blueprint.Pieces[i];
            if (piece.IsPieceEntry)
            {
                SetEntry(spaces[i], piece, site.Turns, site.Owner);
                continue;
            }
            if (_catalog.Piece(piece.Piece) is not { } type)
                continue;
            var block = type.Kind == PieceKind.Station ? _plans.ByKey(type.Station ?? "")?.Block : type.Block;
            if (block is null || !_blocks.Contains(block))
                continue;
            SetBlock(spaces[i], _blocks.Id(block));
            if (type.Kind == PieceKind.Station)
                _builders[spaces[i]] = site.Owner;
        }
        if (site.Blueprint.Device is { } device)
            AddHauler(device, site.Origin, site.Turns, site.Owner, site.Put);
    }

    /// <summary>The site goes, and what was put into it comes back to its owner.</summary>
    private void Dismantle(Player player, Site site)
    {
        _sites.Remove(site.Id);
        Broadcast((SiteMessage(site) with { Removed = true }).Write);
        foreach (var (item, stack) in site.Put.Entries)
            player.Inventory.Add(item, stack.MassKg, stack.MineralKg);
        SendInventory(player);
    }

    private static BuildSiteMessage SiteMessage(Site site) =>
        new(site.Id, site.Blueprint.Key, site.Origin, site.Turns, site.Owner,
            site.Filled.Select(f => (IReadOnlyList<float>)f).ToList());
}
