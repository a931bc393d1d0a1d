using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Circuits;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// The receive half of the client: every packet the server sends starts with its
/// <see cref="MessageType"/> byte, which picks the reader; the handler then folds the message
/// into what the client holds and raises the event its views listen for.
/// </summary>
public sealed partial class GameClient
{
    private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method) => Receive(reader);

    /// <summary>
    /// Handles one whole packet. A packet of a kind this client does not know, or one that does
    /// not read, is reported through <see cref="Faulted"/> and dropped; the connection stays.
    /// </summary>
    internal void Receive(NetDataReader reader)
    {
        if (reader.AvailableBytes == 0)
            return;

        var type = (MessageType)reader.GetByte();
        var started = _clock.Elapsed.TotalSeconds;
        try
        {
            if (!Dispatch(type, reader))
            {
                Faulted?.Invoke($"A message of an unknown kind ({(byte)type}) arrived and was dropped.");
                return;
            }
        }
        catch (Exception e) when (e is System.IO.InvalidDataException or ArgumentException or InvalidOperationException
                                       or IndexOutOfRangeException or KeyNotFoundException)
        {
            Faulted?.Invoke($"A {type} message couldn't be read: {e.Message}");
            return;
        }

        var seconds = _clock.Elapsed.TotalSeconds - started;
        if (SlowestMessage is not { } slowest || seconds > slowest.Seconds)
            SlowestMessage = (type, seconds);
    }

    private bool Dispatch(MessageType type, NetDataReader r)
    {
        switch (type)
        {
            case MessageType.Welcome: HandleWelcome(WelcomeMessage.Read(r)); break;
            case MessageType.Rejected: DisconnectReason = RejectedMessage.Read(r).Reason; break;
            case MessageType.ChunkData: HandleChunk(ChunkDataMessage.Read(r)); break;
            case MessageType.ColumnUnload: HandleColumnUnload(ColumnUnloadMessage.Read(r)); break;
            case MessageType.BlockChanged: HandleBlockChanged(BlockChangedMessage.Read(r)); break;
            case MessageType.Snapshot: HandleSnapshot(SnapshotMessage.Read(r)); break;
            case MessageType.PlayerJoined: HandlePlayerJoined(PlayerJoinedMessage.Read(r)); break;
            case MessageType.PlayerLeft: HandlePlayerLeft(PlayerLeftMessage.Read(r)); break;
            case MessageType.Inventory: HandleInventory(InventoryMessage.Read(r)); break;
            case MessageType.BlockDamage: HandleBlockDamage(BlockDamageMessage.Read(r)); break;
            case MessageType.PartialFill: HandlePartialFill(PartialFillMessage.Read(r)); break;
            case MessageType.Notice: NoticeReceived?.Invoke(NoticeMessage.Read(r).Text); break;
            case MessageType.Vitals: Vitals = VitalsMessage.Read(r); VitalsChanged?.Invoke(); break;
            case MessageType.Remains: HandleRemains(RemainsMessage.Read(r)); break;
            case MessageType.RespawnPoint: HandleRespawnPoint(RespawnPointMessage.Read(r)); break;
            case MessageType.StationState: HandleStation(StationStateMessage.Read(r)); break;
            case MessageType.Fixture: HandleFixture(FixtureMessage.Read(r)); break;
            case MessageType.EconomyState: HandleEconomy(EconomyStateMessage.Read(r)); break;
            case MessageType.BuildSite: HandleBuildSite(BuildSiteMessage.Read(r)); break;
            case MessageType.BlueprintDefinition: HandleBlueprint(BlueprintMessage.Read(r)); break;
            case MessageType.HaulerState: HandleHauler(HaulerMessage.Read(r)); break;
            case MessageType.Collected: Collected?.Invoke(CollectedMessage.Read(r)); break;
            case MessageType.SurveyCore: SurveyCoreReceived?.Invoke(SurveyCoreMessage.Read(r)); break;
            case MessageType.Appearance: HandleAppearance(AppearanceMessage.Read(r)); break;
            case MessageType.Swing: SwingSeen?.Invoke(SwingMessage.Read(r)); break;
            case MessageType.Hurt: PlayerHurt?.Invoke(HurtMessage.Read(r).PlayerId); break;
            case MessageType.Worked: WorkSeen?.Invoke(WorkedMessage.Read(r)); break;
            case MessageType.Time: HandleTime(TimeMessage.Read(r)); break;
            case MessageType.TreeFell: TreeFell?.Invoke(TreeFellMessage.Read(r)); break;
            case MessageType.Sound: SoundHeard?.Invoke(SoundMessage.Read(r)); break;
            case MessageType.Creatures: HandleCreatures(CreaturesMessage.Read(r)); break;
            case MessageType.BlocksFell: BlocksFell?.Invoke(BlocksFellMessage.Read(r)); break;
            case MessageType.FarTile: FarTileArrived?.Invoke(FarTileMessage.Read(r)); break;
            case MessageType.Patterns: HandlePatterns(PatternsMessage.Read(r)); break;
            case MessageType.ToolBlueprints: HandleToolBlueprints(ToolBlueprintsMessage.Read(r)); break;
            case MessageType.ToolInspection: Inspection = ToolInspectionMessage.Read(r).Inspection; ToolInspected?.Invoke(); break;
            case MessageType.ToolPace: HandleToolPace(ToolPaceMessage.Read(r)); break;
            case MessageType.Reading: HandleReading(ReadingMessage.Read(r)); break;
            case MessageType.Notebook: HandleNotebook(NotebookMessage.Read(r)); break;
            case MessageType.PageDefinition: HandlePageDefinition(PageDefinitionMessage.Read(r)); break;
            case MessageType.PageContent: HandlePageContent(PageContentMessage.Read(r)); break;
            case MessageType.PanState: PanState = PanStateMessage.Read(r); PanChanged?.Invoke(); break;
            case MessageType.Smoke: Smoke = SmokeMessage.Read(r).Plumes; SmokeChanged?.Invoke(); break;
            case MessageType.Air: Air = AirMessage.Read(r); AirChanged?.Invoke(); break;
            case MessageType.Landmarks: Market = LandmarksMessage.Read(r).Market; LandmarksArrived?.Invoke(); break;
            case MessageType.MechanismPart: HandlePart(MechanismPartMessage.Read(r)); break;
            case MessageType.Belt: HandleBelt(BeltMessage.Read(r)); break;
            case MessageType.Rope: HandleRope(RopeMessage.Read(r)); break;
            case MessageType.Body: HandleBody(BodyMessage.Read(r)); break;
            case MessageType.BodyMove: HandleBodyMove(BodyMoveMessage.Read(r)); break;
            case MessageType.Pieces: HandlePieces(PiecesMessage.Read(r)); break;
            case MessageType.LockState: LockStateArrived?.Invoke(LockStateMessage.Read(r)); break;
            case MessageType.Sign: HandleSign(SignMessage.Read(r)); break;
            default: return false;
        }

        return true;
    }

    /// <summary>
    /// The world lets go of the column first, then everything the client tracks in it, so each
    /// listener already finds the column empty.
    /// </summary>
    private void HandleColumnUnload(ColumnUnloadMessage message)
    {
        World.UnloadColumn(message.X, message.Z);
        ForgetThingsIn(message.X, message.Z);
        ColumnUnloaded?.Invoke(message.X, message.Z);
    }

    /// <summary>
    /// As with pieces, the old highest solid is read before the block changes, and the sky event
    /// is raised only when the block's cover flips and some rows changed.
    /// </summary>
    private void HandleBlockChanged(BlockChangedMessage message)
    {
        var position = message.Position;
        var skyMoves = SkyChanged is not null
            && SkyLight.Stops(World.Blocks[World.GetBlock(position)]) != SkyLight.Stops(World.Blocks[message.BlockId]);
        var sunstop = skyMoves ? World.HighestSolid(position.X, position.Z) : null;
        var rows = World.SetBlock(position, message.BlockId);

        if (rows.Count > 0)
        {
            BlocksChanged?.Invoke(rows);
            if (skyMoves)
                SkyChanged?.Invoke(position, sunstop, World.HighestSolid(position.X, position.Z));
        }

        BlockChanged?.Invoke(position, message.BlockId);
    }

    private void HandlePlayerJoined(PlayerJoinedMessage message)
    {
        var remote = new RemotePlayer(message.Id, message.Name);
        _remotes[message.Id] = remote;
        PlayerJoined?.Invoke(remote);
    }

    private void HandlePlayerLeft(PlayerLeftMessage message)
    {
        _remotes.Remove(message.Id);
        _appearances.Remove(message.Id);
        PlayerLeft?.Invoke(message.Id);
    }

    /// <summary>A tool named twice keeps the last condition told for it.</summary>
    private void HandleInventory(InventoryMessage message)
    {
        Inventory = message.Entries;
        var conditions = new Dictionary<string, ToolCondition>();
        foreach (var condition in message.Conditions)
            conditions[condition.Tool] = condition;
        ToolConditions = conditions;
        InventoryChanged?.Invoke();
    }

    /// <summary>A block back to no damage is forgotten.</summary>
    private void HandleBlockDamage(BlockDamageMessage message)
    {
        if (message.Fraction <= 0)
            _damage.Remove(message.Position);
        else
            _damage[message.Position] = message.Fraction;

        DamageChanged?.Invoke(message.Position);
    }

    /// <summary>A fill of nothing left is forgotten.</summary>
    private void HandlePartialFill(PartialFillMessage message)
    {
        if (message.Fraction <= 0)
            _partials.Remove(message.Position);
        else
            _partials[message.Position] = (message.Block, message.Fraction);

        PartialChanged?.Invoke(message.Position);
    }

    /// <summary>Remains that weigh nothing have been emptied, and are gone.</summary>
    private void HandleRemains(RemainsMessage remains)
    {
        if (remains.Kg <= 0)
            _remains.Remove(remains.Id);
        else
            _remains[remains.Id] = remains;

        RemainsChanged?.Invoke(remains.Id);
    }

    private void HandleRespawnPoint(RespawnPointMessage point)
    {
        if (point.Placed)
            _respawnPoints[point.Owner] = point;
        else
            _respawnPoints.Remove(point.Owner);

        RespawnPointChanged?.Invoke(point.Owner);
    }

    /// <summary>
    /// A fixture of no kind is gone. The change is structural when the fixture comes or goes or
    /// becomes another thing; a switch, a light or a current changing is not.
    /// </summary>
    private void HandleFixture(FixtureMessage fixture)
    {
        var existed = _fixtures.TryGetValue(fixture.Position, out var was);
        bool structural;

        if (fixture.Kind == FixtureKind.None)
        {
            structural = _fixtures.Remove(fixture.Position);
        }
        else
        {
            structural = !existed || was.Kind != fixture.Kind || was.Item != fixture.Item || was.Axis != fixture.Axis;
            _fixtures[fixture.Position] = fixture;
        }

        FixtureChanged?.Invoke(fixture.Position, structural);
    }

    /// <summary>
    /// A page the player has closed here is not reopened by a late state. A state of a page no
    /// longer open clears the shown one. Log lines gather while the same station stays shown.
    /// </summary>
    private void HandleStation(StationStateMessage state)
    {
        if (_closedStations.Contains(state.Position))
            return;

        if (!state.Open)
        {
            if (Station?.Position != state.Position)
                return;
            Station = null;
            _stationLog.Clear();
        }
        else
        {
            if (Station?.Position != state.Position)
                _stationLog.Clear();
            Station = state;
            _stationLog.AddRange(state.Log);
        }

        StationChanged?.Invoke();
    }

    private void HandleEconomy(EconomyStateMessage economy)
    {
        if (_closedEconomy.Contains(economy.Place))
            return;

        if (!economy.Open)
        {
            if (Economy?.Place != economy.Place)
                return;
            Economy = null;
        }
        else
        {
            Economy = economy;
        }

        EconomyChanged?.Invoke();
    }

    private void HandleBuildSite(BuildSiteMessage site)
    {
        if (site.Removed)
            _sites.Remove(site.Id);
        else
            _sites[site.Id] = site;

        BuildSiteChanged?.Invoke(site.Id);
    }

    /// <summary>A design comes with its carried copy, an item of kind Blueprint under the design's key.</summary>
    private void HandleBlueprint(BlueprintMessage blueprint)
    {
        _designs[blueprint.Key] = blueprint.ToBlueprint();
        Items.AddRuntime(new Brarato.Core.Items.ItemType
        {
            Key = blueprint.Key, Name = blueprint.Name, Kind = Brarato.Core.Items.ItemKind.Blueprint, UnitKg = Catalog.Design.BlueprintKg
        });
    }

    /// <summary>The weight felt hauling follows the hauler held, so it is worked out again each time.</summary>
    private void HandleHauler(HaulerMessage hauler)
    {
        if (hauler.Removed)
            _haulers.Remove(hauler.Id);
        else
            _haulers[hauler.Id] = hauler;

        UpdateHaulingKg();
        HaulerChanged?.Invoke(hauler.Id);
    }

    private void HandleAppearance(AppearanceMessage appearance)
    {
        _appearances[appearance.PlayerId] = appearance;
        AppearanceChanged?.Invoke(appearance.PlayerId);
    }

    /// <summary>The clock restarts from the server's time, counted from now.</summary>
    private void HandleTime(TimeMessage time)
    {
        _timeBase = time.WorldSeconds;
        _timeReceivedAt = _clock.Elapsed.TotalSeconds;
        DaySeconds = time.DaySeconds;
    }

    /// <summary>
    /// The message holds every creature in range, so one it leaves out has gone out of range.
    /// </summary>
    private void HandleCreatures(CreaturesMessage message)
    {
        var seen = new HashSet<int>();

        foreach (var state in message.Creatures)
        {
            if (!_creatures.TryGetValue(state.Id, out var creature) || creature.Kind != state.Kind)
                _creatures[state.Id] = creature = new RemoteCreature(state.Id, state.Kind);

            creature.Flags = state.Flags;
            creature.Motion.Add(message.Tick, state.Position, state.Yaw, 0f);
            seen.Add(state.Id);
        }

        foreach (var id in _creatures.Keys.Where(id => !seen.Contains(id)).ToList())
            _creatures.Remove(id);
    }

    private void HandlePatterns(PatternsMessage message)
    {
        Patterns = message.Patterns;
        PatternsVersion++;
        PatternsChanged?.Invoke();
    }

    private void HandleToolBlueprints(ToolBlueprintsMessage message)
    {
        Blueprints = message.Blueprints;
        BlueprintsVersion++;
        BlueprintsChanged?.Invoke();
    }

    private void HandleToolPace(ToolPaceMessage pace)
    {
        ToolPace = pace.ToolPace;
        CanSetToolPace = pace.CanChange;
        ToolPaceChanged?.Invoke();
    }

    private void HandleReading(ReadingMessage message)
    {
        switch (message.Stage)
        {
            case ReadingStage.Started:
                ReadingStarted?.Invoke(message.Seconds);
                break;
            case ReadingStage.Done when message.Reading is { } reading:
                LastReading = reading;
                ReadingArrived?.Invoke(reading);
                break;
            default:
                ReadingFailed?.Invoke(message.Text);
                break;
        }
    }

    /// <summary>New element names may have come with the notebook, so the naming is brought up to date.</summary>
    private void HandleNotebook(NotebookMessage message)
    {
        Notebook.Apply(message.Update);
        NotebookVersion++;
        LearnNames();
        NotebookChanged?.Invoke();
    }

    private void HandlePageDefinition(PageDefinitionMessage page)
    {
        _copies[page.Key] = page;
        Items.AddRuntime(Brarato.Core.Research.CopiedPage.ItemFor(page.Key, page.Kind, page.Title));
    }

    private void HandlePageContent(PageContentMessage message)
    {
        LastPageRead = message.Page;
        PageRead?.Invoke(message.Page);
    }
}
