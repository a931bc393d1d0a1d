/*
 * Mirrors a server-run voxel world over LiteNetLib and predicts the local character on top of it.
 * Most public request methods check IsReady and write one message through Send, which reuses a
 * single writer and always delivers reliable and ordered. Server messages land in handlers that
 * update dictionaries keyed by id or block position and then raise a matching event. Tick steps
 * PlayerMotion at once, queues the input and sends it. HandleSnapshot drops the inputs the server
 * has acknowledged, and Reconcile rewinds to the server's state and replays the rest; moving
 * bodies near the player trigger the same replay. ForgetThingsIn drops remains, fixtures, sites,
 * haulers, mechanisms, bodies and signs tied to an unloaded column.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Numerics;
using Brarato.Core.Blueprints;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.Players;
using Brarato.Core.Research;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Core.World.Pieces;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// The client side of the world: a voxel world mirrored from the server, and
/// a character predicted locally.
///
/// Prediction is the client running PlayerMotion on its own input the moment
/// it is pressed, instead of waiting for the server to say where you are.
/// Each input goes out with a sequence number; the server says which one it
/// has simulated last; and when its snapshot arrives the client puts itself
/// back at the server's spot and replays the inputs the server had not seen
/// yet, so the answer that is mostly right is the one that is on screen.
/// What is left over after the replay - a different landing, a push from
/// another player the client never met - is folded into a correction and
/// eased away over a few frames instead of being teleported, because a
/// character that jumps is a worse experience than one that is wrong.
/// </summary>
public sealed partial class GameClient : IDisposable
{
    /// <summary>
    /// Created in the constructor with four channels; Connect stops and restarts it, so one
    /// instance serves several connections in turn.
    /// </summary>
    private readonly NetManager _net;
    private readonly EventBasedNetListener _listener = new();
    /// <summary>
    /// Shared by every outgoing message; Send resets it before each write, so messages must be
    /// written one at a time on the polling thread.
    /// </summary>
    private readonly NetDataWriter _writer = new();

    /// <summary>
    /// Inputs already stepped locally and sent but not yet covered by a snapshot's
    /// LastInputSequence, oldest first; Reconcile replays exactly these, in order.
    /// </summary>
    private readonly Queue<InputMessage> _unacknowledged = new();
    private readonly Dictionary<int, RemotePlayer> _remotes = new();
    private readonly Dictionary<int, RopeMessage> _ropes = new();
    /// <summary>
    /// Last full report per moving body. Being sorted, it is iterated in ascending id order, so a
    /// replay meets the bodies in the same order every time.
    /// </summary>
    private readonly SortedDictionary<int, BodyMessage> _bodies = new();
    /// <summary>
    /// Per body, the piece list a MovingBody was built from and that shape; CopyOf rebuilds the
    /// shape only when a report carries a different list object.
    /// </summary>
    private readonly Dictionary<int, (IReadOnlyList<(BlockPos Offset, ushort Block)> Pieces, MovingBody Body)> _bodyCopies = new();
    /// <summary>
    /// Reused by BodiesAt on every call, so the list it returns is overwritten by the next call and
    /// must not be kept.
    /// </summary>
    private readonly List<MovingBody> _near = new();
    private readonly Dictionary<int, AppearanceMessage> _appearances = new();
    private readonly Dictionary<int, RemoteCreature> _creatures = new();
    /// <summary>
    /// WorldSeconds counts on from this base by the clock time elapsed since _timeReceivedAt.
    /// </summary>
    private double _timeBase = 216.0;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private const double StraightSpin = 0.0001;              // below this the cart goes straight on
    private const float BodiesSteppedMetres = 8;             // further away than this, you would not come to where it was
    private const double GuessedTicks = 120;                 // a body that has not reported in two seconds has probably stopped
    /// <summary>
    /// Fifteen ticks is a quarter second at 60 ticks per second; once input has been quiet longer
    /// than this, PredictedTick falls back to the server estimate.
    /// </summary>
    private const double QuietTicks = 15;
    /// <summary>
    /// A replay difference shorter than this is kept as CorrectionOffset and eased away; a longer
    /// one is dropped, so the character simply appears at the corrected spot.
    /// </summary>
    private const float BlendedCorrectionMeters = 1.5f;
    private double _timeReceivedAt, _newestInputSeconds;     // "now" is the server's time plus how long since it was reported
    private string _name = "Player";
    private string _token = "", _key = "";
    private NetPeer? _server;
    private uint _inputSequence;
    /// <summary>
    /// Server tick of the newest snapshot accepted and the highest input sequence it says was
    /// simulated; together they map any input sequence to a server tick.
    /// </summary>
    private uint _latestServerTick, _acknowledgedInput;
    private double _latestSnapshotSeconds;
    /// <summary>
    /// The newest snapshot, kept so Reconcile can run again when bodies move without a fresh
    /// snapshot; cleared by HandleWelcome so nothing replays from a previous session.
    /// </summary>
    private SnapshotMessage? _reconciledFrom;
    /// <summary>
    /// Built by LearnNames; while null, Named returns text unchanged.
    /// </summary>
    private Func<string, string>? _naming;

    public PlayerBody LocalBody { get; } = new();
    public IReadOnlyList<(string Item, float Kg)> Inventory { get; private set; } = Array.Empty<(string, float)>();
    public IReadOnlyDictionary<string, ToolCondition> ToolConditions { get; private set; } = new Dictionary<string, ToolCondition>();
    private readonly Dictionary<BlockPos, float> _damage = new();
    private readonly Dictionary<BlockPos, (ushort Block, float Fraction)> _partials = new();
    private readonly Dictionary<int, RemainsMessage> _remains = new();
    private readonly Dictionary<string, RespawnPointMessage> _respawnPoints = new(StringComparer.OrdinalIgnoreCase);

    public VitalsMessage? Vitals { get; private set; }
    public LifeState State => Vitals?.State ?? LifeState.Alive;
    public IReadOnlyDictionary<int, RemainsMessage> Remains => _remains;
    public IReadOnlyDictionary<string, RespawnPointMessage> RespawnPoints => _respawnPoints;

    public string Name => _name;
    public BlueprintCatalog Catalog { get; } = BlueprintCatalog.LoadDefault();
    private readonly Dictionary<string, Blueprint> _designs = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, Blueprint> Designs => _designs;
    public Brarato.Core.Research.Notebook Notebook { get; } = new();
    private readonly HashSet<int> _knownElements = new();
    private readonly Dictionary<string, PageDefinitionMessage> _copies = new(StringComparer.Ordinal);
    public CreatureCatalog CreatureKinds { get; } = CreatureCatalog.LoadDefault();
    public double DaySeconds { get; private set; } = 3600;
    public double ToolPace { get; private set; } = 11;
    /// <summary>What mechanism each space is carrying, as the server last said.</summary>
    private readonly Dictionary<BlockPos, MechanismPartMessage> _parts = new();
    private readonly Dictionary<int, BeltMessage> _belts = new();
    private readonly Dictionary<(BlockPos Space, byte Slot), SignMessage> _signs = new();
    /// <summary>Raised whenever the server's word for what a space's pieces
    /// are changes, with the pieces just applied and the ones they replaced.</summary>
    public event Action<BlockPos, SpacePieces, SpacePieces?>? PiecesChanged;

    public IReadOnlyDictionary<BlockPos, FixtureMessage> Fixtures => _fixtures;

    private readonly Dictionary<BlockPos, FixtureMessage> _fixtures = new();
    public event Action<BlockPos, bool>? FixtureChanged;
    /// <summary>
    /// True only when at least 0.0099 kg of blank_page is carried, so a rounding remnant of a page
    /// does not count.
    /// </summary>
    public bool CarriesPaper => Inventory.Any(e => e.Item == "blank_page" && e.Kg >= 0.0099);

    /// <summary>Copies you are carrying that have a design in them.</summary>
    public IEnumerable<(string Item, string Title, string DesignKey)> SheetsCarried =>
        Inventory.Where(e => e.Kg > 0 && _copies.TryGetValue(e.Item, out var page)
                        && page.Kind == ItemKind.Page && page.DesignKey.Length > 0)
                 .Select(e => (e.Item, _copies[e.Item].Title, _copies[e.Item].DesignKey));

    /// <summary>
    /// A name the player has written in the notebook wins; otherwise the substance's look from the
    /// registries is passed through the element naming.
    /// </summary>
    public string NameOf(string substance) =>
        Notebook.Substances.TryGetValue(substance, out var page) && page.Name is { } name
            ? name
            : Named(Substances.LookOf(substance, Items, Blocks));

    /// <summary>The name a substance goes by inside a sentence.</summary>
    public string NameInText(string substance)
    {
        // The notebook name is returned as written, without case change or renaming.
        if (Notebook.Substances.TryGetValue(substance, out var page) && page.Name is { } name)
            return name;

        var look = Substances.LookOf(substance, Items, Blocks);
        // Lower-cases only the first character, so a look of "Granite" becomes "granite" before
        // naming; an empty look is passed through as it is.
        return Named(look.Length > 0 ? char.ToLowerInvariant(look[0]) + look[1..] : look);
    }

    private void LearnNames()
    {
        // Rebuilding the naming is skipped when the known element set matches the notebook's keys,
        // so NamesLearned fires only when the set of named elements changes.
        if (_knownElements.SetEquals(Notebook.ElementNames.Keys)) return;
        _knownElements.Clear();
        _knownElements.UnionWith(Notebook.ElementNames.Keys);
        _naming = ElementNaming.For(Items, Blocks, _knownElements);
        NamesLearned?.Invoke();
    }

    /// <summary>
    /// The first carried entry whose type key is spectrometer, that the item registry knows, and
    /// that weighs at least one unit less 0.001 kg; with no match the default entry's Item, null,
    /// is returned.
    /// </summary>
    public string? SpectrometerCarried =>
        Inventory.FirstOrDefault(e => ItemRegistry.TypeKey(e.Item) == "spectrometer"
                                      && Items.Contains(e.Item) && e.Kg >= Items[e.Item].UnitKg - 0.001).Item;

    /// <summary>
    /// Moves on by real elapsed time between server reports, so the day clock keeps running
    /// smoothly between updates.
    /// </summary>
    public double WorldSeconds => _timeBase + (_clock.Elapsed.TotalSeconds - _timeReceivedAt);
    public bool CanSetToolPace { get; private set; }
    public event Action? ToolPaceChanged;
    public double DayPhase => WorldClock.Phase(WorldSeconds, DaySeconds);
    public IReadOnlyDictionary<BlockPos, float> Damage => _damage;
    public IReadOnlyDictionary<BlockPos, (ushort Block, float Fraction)> Partials => _partials;
    public IReadOnlyDictionary<int, AppearanceMessage> Appearances => _appearances;

    /// <summary>
    /// Empty until both a player id and an appearance for it are known.
    /// </summary>
    public IReadOnlyList<string> Worn =>
        PlayerId is int id && _appearances.TryGetValue(id, out var look) ? look.Worn : Array.Empty<string>();

    public event Action<int>? AppearanceChanged;
    public event Action<SwingMessage>? SwingSeen;
    public event Action<int>? PlayerHurt;
    public event Action<WorkedMessage>? WorkSeen;
    public event Action<TreeFellMessage>? TreeFell;
    public event Action<BlocksFellMessage>? BlocksFell;
    public event Action<FarTileMessage>? FarTileArrived;
    public event Action<SoundMessage>? SoundHeard;
    public event Action<BlockPos>? DamageChanged;
    public event Action<BlockPos>? PartialChanged;
    public IReadOnlyDictionary<int, RemoteCreature> Creatures => _creatures;
    /// <summary>
    /// Assumes 60 server ticks a second: a snapshot at tick 1000 received 0.5 s ago gives 1030.
    /// </summary>
    public double EstimatedServerTick => _latestServerTick + (_clock.Elapsed.TotalSeconds - _latestSnapshotSeconds) * 60;

    /// <summary>
    /// The server tick the newest local input will be simulated at. With tick 1000, acknowledged
    /// input 40 and current input 45, applied is 1005; if the last input was 0.01 s ago quiet is
    /// 0.6 and the result 1005.6. Without inputs, or after more than QuietTicks of silence, it
    /// never falls behind the server estimate.
    /// </summary>
    public double PredictedTick
    {
        get
        {
            double quiet = (_clock.Elapsed.TotalSeconds - _newestInputSeconds) * 60;
            double applied = ApplyTickOf(_inputSequence);
            return _inputSequence > 0 && quiet <= QuietTicks
                ? applied + Math.Clamp(quiet, 0, 1)
                : Math.Max(EstimatedServerTick, applied);
        }
    }

    public event Action<ChunkPos>? ChunkArrived;
    public event Action<int, int>? ColumnUnloaded;
    public event Action<IReadOnlyList<ChunkPos>>? BlocksChanged;
    public event Action<BlockPos, int?, int?>? SkyChanged;
    public event Action<BlockPos, ushort>? BlockChanged;
    public event Action<RemotePlayer>? PlayerJoined;
    public event Action<int>? PlayerLeft;

    public IReadOnlyDictionary<int, RopeMessage> Ropes => _ropes;
    public IReadOnlyDictionary<int, BodyMessage> Bodies => _bodies;
    public event Action<int>? RopeChanged;
    public event Action<int>? BodyChanged;
    public event Action<int>? BodyMoved;
    public int? HeldBody { get; private set; }

    public GameClient(BlockRegistry blocks)
    {
        Blocks = blocks;
        Items = ItemRegistry.LoadDefault();
        World = VoxelWorld.ForClient(blocks, blocks.ByKey("granite_like").Id);
        // AutoRecycle returns each received packet reader to LiteNetLib once the receive handler
        // returns, so handlers must not keep a reader; the disconnect timeout is ten seconds.
        NetManager? netManager = new NetManager(_listener,
                                            (LiteNetLib.Layers.PacketLayerBase?)null)
        {
            ChannelsCount = 4,
            AutoRecycle = true,
            IPv6Enabled = false,
            DisconnectTimeout = 10000
        };

        _net = netManager;

        _listener.PeerConnectedEvent += OnConnected;
        _listener.PeerDisconnectedEvent += OnDisconnected;
        _listener.NetworkReceiveEvent += OnReceive;
    }

    public BlockRegistry Blocks { get; }
    public ItemRegistry Items { get; }
    public VoxelWorld World { get; }
    public Vector3 CorrectionOffset { get; private set; }

    public void EaseCorrection(double seconds)
    {
        // Exponential decay at rate 10 per second: one 1/60 s frame leaves about 85% of the
        // offset, a tenth of a second about 37%.
        CorrectionOffset *= MathF.Exp(-(float)seconds * 10f);
    }

    public int? PlayerId { get; private set; }
    public bool IsReady => PlayerId.HasValue && IsConnected;
    public bool IsConnected => _server?.ConnectionState == ConnectionState.Connected;
    public string? DisconnectReason { get; private set; }
    public float SpawnYaw { get; private set; }
    public int RoundTripMs => _server?.RoundTripTime ?? 0;
    public IReadOnlyDictionary<int, RemotePlayer> RemotePlayers => _remotes;
    public int ChunksReceived { get; private set; }
    public long ChunkBytesReceived { get; private set; }
    public float CarriedKg => Inventory.Sum(e => e.Kg);

    public (MessageType Type, double Seconds)? SlowestMessage { get; private set; }

    /// <summary>
    /// Resets the identity, reason and snapshot tick so a new session's first snapshot is accepted;
    /// IsReady stays false until a welcome sets PlayerId again.
    /// </summary>
    public void Connect(string host, int port, string name, string token = "", string key = "")
    {
        _name = Protocol.CleanName(name);
        _token = token;
        _key = key;
        DisconnectReason = null;
        PlayerId = null;
        _latestServerTick = 0;

        if (_net.IsRunning)
            _net.Stop();

        // A local host binds to the loopback addresses on an ephemeral port; any other host lets
        // LiteNetLib bind its default addresses.
        bool started = host == "localhost" || IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address)
            ? _net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0)
            : _net.Start();

        // When the socket fails, no connect is attempted and _server keeps its previous value.
        if (!started)
            DisconnectReason = "Couldn't open a network socket.";
        else
            _server = _net.Connect(host, port, "BRARATO");
    }

    public void Poll()
    {
        // Cleared before every poll, so it describes only messages handled during this one call.
        SlowestMessage = null;
        _net.PollEvents();
    }

    /// <summary>
    /// Nothing is predicted or sent while not ready, while dead, or while the chunk under the
    /// character has not arrived, because PlayerMotion would step through empty space.
    /// </summary>
    public void Tick(PlayerInput input, float pitch)
    {
        var at = LocalBody.Position;
        if (!IsReady || State == LifeState.Dead
            || World.TryGetChunk(BlockPos.FromMeters(at.X, at.Y, at.Z).Chunk) is null)
            return;

        // Sequences start at 1 and are never reused in a session. The input is stepped before it
        // is queued so a Reconcile triggered later replays it from the server's spot.
        var message = new InputMessage(++_inputSequence, input, pitch);
        Step(message);
        _newestInputSeconds = _clock.Elapsed.TotalSeconds;
        _unacknowledged.Enqueue(message);
        Send(message.Write, 0);
    }

    public void RequestHit(BlockPos position, string tool = "", byte slot = 255)
    {
        if (IsReady)
            Send(new MineHitMessage(position, tool, slot).Write, 0);
    }

    public void RequestFill(BlockPos position, string item, bool piece = false, byte slot = 255)
    {
        if (IsReady)
            Send(new FillMessage(position, item, piece, slot).Write, 0);
    }

    /// <summary>
    /// Each unacknowledged input is one tick after the last acknowledged one: with server tick 1000
    /// and acknowledged input 40, input 43 maps to tick 1003.
    /// </summary>
    private double ApplyTickOf(uint sequence) => _latestServerTick + ((double)sequence - _acknowledgedInput);

    private void Step(InputMessage input)
    {
        // With no moving bodies known, the step needs neither body poses nor carrying.
        if (_bodies.Count == 0)
        {
            PlayerMotion.Step(LocalBody, input.Input, 1f / 60f, World, null, Items);
            return;
        }

        // Bodies are placed at the tick before this input, so the character collides with where
        // they stood at the start of the step.
        double tick = ApplyTickOf(input.Sequence);
        var near = BodiesAt(tick - 1, LocalBody.Position);
        // The body the player is holding is left out of what the character can stand on or bump
        // into.
        var standOn = HeldBody is int held ? near.Where(b => b.Id != held).ToList() : near;
        PlayerMotion.Step(LocalBody, input.Input, 1f / 60f, World, standOn, Items);

        for (int i = 0; i < near.Count; i++)
        {
            var body = near[i];
            // Riding is judged against the pose from the start of the step, before the body is
            // moved to this tick.
            bool riding = BodyMotion.Riding(LocalBody, body);
            var wasAt = body.Position;
            float wasHeading = body.Heading;
            (body.Position, body.Heading) = PoseAt(_bodies[body.Id], tick);

            if (riding && (body.Position != wasAt || body.Heading != wasHeading))
            {
                // Without a turn the rider is shifted by the same displacement; with a turn the
                // rider is carried through the old and new pose. Either way other nearby bodies
                // are passed so the carry can collide with them.
                if (body.Heading == wasHeading)
                    BodyMotion.Carry(LocalBody, body.Position - wasAt, World,
                                     [.. near.Where(b => !ReferenceEquals(b, body))]);
                else
                    BodyMotion.Carry(LocalBody, wasAt, wasHeading, body.Position, body.Heading, World,
                                     [.. near.Where(b => !ReferenceEquals(b, body))]);
            }
        }
    }

    /// <summary>
    /// Extrapolates each known body to the tick and keeps those whose bounds come within
    /// BodiesSteppedMetres of the point. The returned MovingBody objects are the cached ones from
    /// CopyOf, so their poses are set in place.
    /// </summary>
    private List<MovingBody> BodiesAt(double tick, Vector3 around)
    {
        _near.Clear();

        foreach (var told in _bodies.Values)
        {
            var body = CopyOf(told);
            (body.Position, body.Heading) = PoseAt(told, tick);
            var (min, max) = body.Bounds;

            // Distance is measured to the nearest point of the body's bounds, which is zero when
            // the point is inside them.
            if (Vector3.Distance(around, Vector3.Clamp(around, min, max)) <= BodiesSteppedMetres)
                _near.Add(body);
        }

        return _near;
    }

    private MovingBody CopyOf(BodyMessage told)
    {
        // Reference comparison, not content: move updates copy a report with its piece list, so
        // the cached shape survives them and is rebuilt only for a new list.
        if (!_bodyCopies.TryGetValue(told.Id, out var copy) || !ReferenceEquals(copy.Pieces, told.Pieces))
            _bodyCopies[told.Id] = copy = (told.Pieces, told.ShapeOf(Items));

        return copy.Body;
    }

    public Vector3? BodyAt(int id, double tick) =>
        _bodies.TryGetValue(id, out var told) ? PlaceAt(told, tick) : null;

    public (Vector3 Position, float Heading)? PoseAt(int id, double tick) =>
        _bodies.TryGetValue(id, out var told) ? PoseAt(told, tick) : null;

    public static Vector3 PlaceAt(BodyMessage told, double tick) => PoseAt(told, tick).Position;

    /// <summary>
    /// Extrapolates a body's report to a tick. Flags 1 or 2, or no velocity and no spin, leave the
    /// reported pose. Time is clamped to GuessedTicks either side of the report.
    /// </summary>
    public static (Vector3 Position, float Heading) PoseAt(BodyMessage told, double tick)
    {
        if (told.Has(1) || told.Has(2) || (told.Velocity == Vector3.Zero && told.Spin == 0f))
            return (told.Position, told.Heading);

        float seconds = (float)(Math.Clamp(tick - told.Tick, -GuessedTicks, GuessedTicks) * (1f / 60f));

        // Almost no spin: straight-line motion, heading unchanged.
        if (Math.Abs(told.Spin) < StraightSpin)
            return (told.Position + told.Velocity * seconds, told.Heading);

        var velocity = told.Velocity;
        float spin = told.Spin;
        // Turning motion follows a circle whose radius is speed over spin. With velocity (1, 0, 0)
        // and spin 0.5 the centre lies 2 m from the position, at the same X and Z minus 2.
        var centre = new Vector3(told.Position.X + velocity.Z / spin, told.Position.Y, told.Position.Z - velocity.X / spin);
        var turned = centre + TurnedBox.Turn(told.Position - centre, spin * seconds);
        // Height moves linearly with vertical velocity while the horizontal part turns; heading is
        // advanced by spin times time and wrapped.
        return (turned + new Vector3(0f, velocity.Y * seconds, 0f), MovingBody.Wrap(told.Heading + spin * seconds));
    }

    /// <summary>
    /// Uses the reported pose without extrapolation, within a 16 m reach of the body's bounds; it
    /// also moves the cached copy to that pose.
    /// </summary>
    private bool NearThisPlayer(BodyMessage told)
    {
        var body = CopyOf(told);
        (body.Position, body.Heading) = (told.Position, told.Heading);
        var (min, max) = body.Bounds;
        var at = LocalBody.Position;
        return Vector3.Distance(at, Vector3.Clamp(at, min, max)) <= 16f;
    }

    private void HandleRope(RopeMessage rope)
    {
        if (rope.Gone)
            _ropes.Remove(rope.Id);
        else
            _ropes[rope.Id] = rope;

        RopeChanged?.Invoke(rope.Id);
    }

    private void HandleBody(BodyMessage body)
    {
        // Both the previous and the new report count, so a body leaving the player's surroundings
        // also triggers a replay.
        bool near = _bodies.TryGetValue(body.Id, out var was) && NearThisPlayer(was);

        if (body.Gone)
        {
            _bodies.Remove(body.Id);
            _bodyCopies.Remove(body.Id);
        }
        else
        {
            _bodies[body.Id] = body;
            near |= NearThisPlayer(body);
        }

        // The holder is matched on the player's name ignoring case; a body that is gone or held by
        // someone else clears the hold and the felt weight.
        if (!body.Gone && string.Equals(body.Holder, _name, StringComparison.OrdinalIgnoreCase))
        {
            HeldBody = body.Id;
        }
        else if (HeldBody == body.Id)
        {
            HeldBody = null;
            LocalBody.HeldKg = 0;
        }

        // A changed body can change where replayed inputs land, so the prediction is rebuilt from
        // the last snapshot.
        if (near)
            Reconcile();

        BodyChanged?.Invoke(body.Id);
    }

    private void HandleBodyMove(BodyMoveMessage move)
    {
        // Moves for unknown bodies, or older than the stored report, are ignored; an equal tick
        // replaces the report.
        if (!_bodies.TryGetValue(move.Id, out var was) || move.Tick < was.Tick)
            return;

        // A with-copy keeps the piece list and holder from the full report, so only the pose and
        // motion change.
        var now = was with
        {
            Tick = move.Tick, Position = move.Position, Velocity = move.Velocity,
            Flags = move.Flags, Heading = move.Heading, Spin = move.Spin
        };
        _bodies[move.Id] = now;

        if (HeldBody == move.Id)
            LocalBody.HeldKg = move.FeltKg;

        if (NearThisPlayer(now))
            Reconcile();

        BodyMoved?.Invoke(move.Id);
    }

    /// <summary>
    /// Lists are materialised before removal so the dictionaries are not changed while they are
    /// being enumerated. Ropes go by their drum's chunk, bodies by the chunk of their origin.
    /// </summary>
    private void ForgetBodiesIn(Func<ChunkPos, bool> unloaded)
    {
        foreach (var id in _ropes.Values.Where(r => unloaded(r.Drum.Chunk)).Select(r => r.Id).ToList())
        {
            _ropes.Remove(id);
            RopeChanged?.Invoke(id);
        }

        foreach (var id in _bodies.Values.Where(b => unloaded(BodyMessage.OriginOf(b.Position).Chunk)).Select(b => b.Id).ToList())
        {
            _bodies.Remove(id);
            _bodyCopies.Remove(id);

            if (HeldBody == id)
            {
                HeldBody = null;
                LocalBody.HeldKg = 0;
            }

            BodyChanged?.Invoke(id);
        }
    }

    /// <summary>
    /// A column is every chunk with this X and Z, whatever its height.
    /// </summary>
    private void ForgetThingsIn(int x, int z)
    {
        bool Here(ChunkPos chunk) => chunk.X == x && chunk.Z == z;

        foreach (var id in _remains.Values.Where(r => Here(Protocol.ChunkAt(r.Position))).Select(r => r.Id).ToList())
        {
            _remains.Remove(id);
            RemainsChanged?.Invoke(id);
        }

        // The player's own respawn point is kept even when its column unloads.
        var gone = _respawnPoints.Values.Where(p => Here(p.Position.Chunk)
            && !string.Equals(p.Owner, _name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Owner).ToList();

        foreach (var owner in gone)
        {
            _respawnPoints.Remove(owner);
            RespawnPointChanged?.Invoke(owner);
        }

        var standing = _fixtures.Keys.Where(p => Here(p.Chunk)).ToList();

        // All fixtures are removed before any event fires, so handlers already see the whole
        // column gone.
        foreach (var p in standing)
            _fixtures.Remove(p);

        foreach (var p in standing)
            FixtureChanged?.Invoke(p, true);

        foreach (var id in _sites.Values.Where(s => Here(s.Origin.Chunk)).Select(s => s.Id).ToList())
        {
            _sites.Remove(id);
            BuildSiteChanged?.Invoke(id);
        }

        foreach (var id in _haulers.Values.Where(h => Here(Protocol.ChunkAt(h.Position))).Select(h => h.Id).ToList())
        {
            _haulers.Remove(id);
            // The pushed weight is recomputed after each removal, because the removed hauler may
            // be the one held.
            UpdateHaulingKg();
            HaulerChanged?.Invoke(id);
        }

        ForgetMechanismsIn(Here);
        ForgetBodiesIn(Here);
        ForgetSignsIn(Here);
    }

    private readonly Dictionary<int, BuildSiteMessage> _sites = new();
    private readonly Dictionary<int, HaulerMessage> _haulers = new();
    private readonly List<StationLogLine> _stationLog = new();
    private readonly HashSet<BlockPos> _closedStations = new();
    private readonly HashSet<BlockPos> _closedEconomy = new();

    /// <summary>
    /// Design keys look only in the designs received from the server; other keys go to the built-in
    /// catalog.
    /// </summary>
    public Blueprint? FindBlueprint(string key) =>
        BlueprintCatalog.IsDesignKey(key) ? _designs.GetValueOrDefault(key) : Catalog.Find(key);
    public IReadOnlyDictionary<int, BuildSiteMessage> BuildSites => _sites;
    public IReadOnlyDictionary<int, HaulerMessage> Haulers => _haulers;
    public event Action<int>? BuildSiteChanged;
    public event Action<int>? HaulerChanged;
    public event Action<CollectedMessage>? Collected;
    public EconomyStateMessage? Economy { get; private set; }
    public event Action? EconomyChanged;
    public StationStateMessage? Station { get; private set; }
    public IReadOnlyList<StationLogLine> StationLog => _stationLog;
    public event Action? StationChanged;

    public IReadOnlyList<(string Name, string Key)> Patterns { get; private set; } = Array.Empty<(string, string)>();
    public int PatternsVersion { get; private set; }
    public event Action? PatternsChanged;

    public IReadOnlyList<(string Name, string Key)> Blueprints { get; private set; } = Array.Empty<(string, string)>();
    public int BlueprintsVersion { get; private set; }
    public event Action? BlueprintsChanged;

    public ToolInspection? Inspection { get; private set; }
    public event Action? ToolInspected;
    public event Action? VitalsChanged;
    public event Action<int>? RemainsChanged;
    public event Action<string>? RespawnPointChanged;
    public event Action? InventoryChanged;
    public event Action<string>? NoticeReceived;
    public event Action<string>? Faulted;
    public event Action<SurveyCoreMessage>? SurveyCoreReceived;
    public event Action<float>? ReadingStarted;
    public event Action<Reading>? ReadingArrived;
    public event Action<string>? ReadingFailed;

    public Reading? LastReading { get; private set; }

    public AirMessage? Air { get; private set; }
    public event Action? AirChanged;

    public Brarato.Core.World.Generation.MarketSite? Market { get; private set; }
    public event Action? LandmarksArrived;
    public int NotebookVersion { get; private set; }
    public event Action? NotebookChanged;

    public IReadOnlySet<int> KnownElements => _knownElements;
    public event Action? NamesLearned;

    public string Named(string text) => _naming?.Invoke(text) ?? text;

    public event Action<CopiedPage>? PageRead;
    public CopiedPage? LastPageRead { get; private set; }

    /// <summary>A pan command with the carried material it works on.</summary>
    public void Pan(PanCommand command, string material) => Pan(command, item: material);

    /// <summary>
    /// Channel 0 carries ordinary requests; only far tile requests use another channel.
    /// </summary>
    public void Pan(PanCommand command, BlockPos target = default, string item = "", float seconds = 0f)
    {
        if (IsReady)
            Send(new PanMessage(command, target, item, seconds).Write, 0);
    }

    public PanStateMessage PanState { get; private set; } = PanStateMessage.Empty;
    public event Action? PanChanged;

    public event Action? SmokeChanged;
    public IReadOnlyList<(BlockPos Where, SmokeKind Kind)> Smoke { get; private set; } = Array.Empty<(BlockPos, SmokeKind)>();

    /// <summary>A notebook command with text and one number.</summary>
    public void NotebookAction(NotebookCommand command, string text, int amount) => NotebookAction(command, text: text, a: amount);

    public void NotebookAction(NotebookCommand command, string key = "", string text = "", int a = 0, int b = 0)
    {
        if (IsReady)
            Send(new NotebookActionMessage(command, key, text, a, b).Write, 0);
    }

    public void CopyPage(string pageRef) => NotebookAction(NotebookCommand.CopyPage, pageRef);
    public void CopyPattern(string name) => NotebookAction(NotebookCommand.CopyPattern, text: name);
    public void ReadPage(string key) => NotebookAction(NotebookCommand.ReadPage, key: key);
    public void TakePattern(string key) => NotebookAction(NotebookCommand.TakePattern, key: key);
    public void KeepPage(string key) => NotebookAction(NotebookCommand.KeepPage, key: key);
    public IReadOnlyDictionary<string, PageDefinitionMessage> Copies => _copies;

    public void SaveDesign(string name, IReadOnlyList<BlueprintPiece> pieces, string category = "")
    {
        if (IsReady)
            Send(new SaveDesignMessage(name, pieces, category).Write, 0);
    }

    public void HaulerAction(int hauler, HaulerCommand command, string item = "", float kg = 0f)
    {
        if (IsReady)
            Send(new HaulerActionMessage(hauler, command, item, kg).Write, 0);
    }

    public HaulerMessage? HeldHauler =>
        _haulers.Values.FirstOrDefault(h => string.Equals(h.Holder, _name, StringComparison.OrdinalIgnoreCase));

    public void Analyse(string spectrometer, BlockPos block)
    {
        if (IsReady)
            Send(new AnalyseMessage(spectrometer, AnalyseTarget.Block, block, "").Write, 0);
    }

    public void AnalyseCarried(string spectrometer, string item)
    {
        if (IsReady)
            Send(new AnalyseMessage(spectrometer, AnalyseTarget.Carried, default, item).Write, 0);
    }

    public void TryOn(string held, TryTarget target, BlockPos block, string other)
    {
        if (IsReady)
            Send(new TryOnMessage(held, target, block, other).Write, 0);
    }

    public void UseItem(string item, BlockPos target = default)
    {
        if (IsReady)
            Send(new UseItemMessage(item, target).Write, 0);
    }

    public void Drink(BlockPos water) => Interact(InteractTarget.Water, 0, water);

    public void RequestFarTiles(IReadOnlyList<FarTileKey> keys)
    {
        // An empty request is not sent, and at most the first 64 keys go out in one message.
        if (IsReady && keys.Count > 0)
            Send(new FarTileRequestMessage(keys.Take(64).ToList()).Write, 3);
    }

    public void Hold(string item)
    {
        if (IsReady)
            Send(new HoldMessage(item).Write, 0);
    }

    public void Wear(string item, bool on)
    {
        if (IsReady)
            Send(new WearMessage(item, on).Write, 0);
    }

    public void Attack(int targetId, float yaw, float pitch)
    {
        // The attack is stamped six ticks, a tenth of a second at 60 ticks per second, before the
        // estimated server tick.
        if (IsReady)
            Send(new AttackMessage(targetId, EstimatedServerTick - 6, yaw, pitch).Write, 0);
    }

    public void Drop(string item, float kg)
    {
        if (IsReady)
            Send(new DropMessage(item, kg).Write, 0);
    }

    public void FlipLever(BlockPos lever) => Interact(InteractTarget.Fixture, 0, lever);

    public void PlaceBlueprint(string blueprint, BlockPos origin, int turns)
    {
        // Turns are normalised into 0 to 3 even when negative: -1 becomes 3 and 6 becomes 2.
        if (IsReady)
            Send(new PlaceBlueprintMessage(blueprint, origin, (byte)(((turns % 4) + 4) % 4)).Write, 0);
    }

    public void BuildAction(int site, BuildCommand command, int piece = 0, string item = "")
    {
        if (IsReady)
            Send(new BuildActionMessage(site, command, piece, item).Write, 0);
    }

    public void InspectTool(string tool)
    {
        if (IsReady)
            Send(new InspectToolMessage(tool).Write, 0);
    }

    public void SetToolPace(double pace)
    {
        if (IsReady)
            Send(new SetToolPaceMessage(pace).Write, 0);
    }

    public void Knap(string core, string hammer, string make)
    {
        if (IsReady)
            Send(new KnapMessage(core, hammer, make).Write, 0);
    }
    public void Mend(Brarato.Core.Items.MendKind kind, string item)
    {
        if (IsReady)
            Send(new MendMessage(kind, item).Write, 0);
    }

    public void Loot(int remainsId) => Interact(InteractTarget.RemainsTarget, remainsId, default);
    public void PickUpRespawnPoint() => Interact(InteractTarget.RespawnPointTarget, 0, default);

    /// <summary>
    /// The local closed set and station state change only after the message has been handed to
    /// Send, and only while ready.
    /// </summary>
    public void StationAction(BlockPos station, StationCommand command, string item = "", float value = 0, string text = "")
    {
        if (!IsReady)
            return;

        Send(new StationActionMessage(station, command, item, value, text).Write, 0);

        if (command == StationCommand.Open)
            _closedStations.Remove(station);

        if (command == StationCommand.Close)
        {
            _closedStations.Add(station);
            // Closing the station currently shown drops its state and log at once rather than
            // waiting for the server.
            if (Station?.Position == station)
            {
                Station = null;
                _stationLog.Clear();
                StationChanged?.Invoke();
            }
        }
    }

    public void EconomyAction(BlockPos place, EconomyCommand command, string text = "", long amount = 0, long price = 0)
    {
        if (!IsReady)
            return;

        Send(new EconomyActionMessage(place, command, text, amount, price).Write, 0);

        if (command == EconomyCommand.Open)
            _closedEconomy.Remove(place);

        if (command == EconomyCommand.Close)
        {
            _closedEconomy.Add(place);
            // Closing the economy place currently shown drops its state at once.
            if (Economy?.Place == place)
            {
                Economy = null;
                EconomyChanged?.Invoke();
            }
        }
    }

    public void Respawn(bool atRespawnPoint)
    {
        if (IsReady)
            Send(new RespawnMessage(atRespawnPoint).Write, 0);
    }

    public void Disconnect()
    {
        _server?.Disconnect();
        _net.Stop();
    }

    public void Dispose() => Disconnect();

    /// <summary>
    /// The hello is the first message on a new connection; a welcome in reply sets PlayerId.
    /// </summary>
    private void OnConnected(NetPeer peer) => Send(new HelloMessage(58, _name, _token, _key).Write, 0);

    private void OnDisconnected(NetPeer peer, DisconnectInfo info)
    {
        // When the additional data starts with the byte 11, the rest is read as a RejectedMessage,
        // and that reason wins over the generic ones below.
        if (info.AdditionalData.AvailableBytes > 0 && info.AdditionalData.GetByte() == 11)
            DisconnectReason = RejectedMessage.Read(info.AdditionalData).Reason;

        // Applied only when no reason has been set yet, so a rejection or socket failure message
        // is kept.
        DisconnectReason ??= info.Reason switch
        {
            LiteNetLib.DisconnectReason.ConnectionFailed =>
                "Couldn't reach a server at that address. Check the address, and that the server is running and lets others in.",
            LiteNetLib.DisconnectReason.Timeout => "The server stopped answering.",
            LiteNetLib.DisconnectReason.RemoteConnectionClose => "The server closed the connection.",
            LiteNetLib.DisconnectReason.ConnectionRejected => "The server turned the connection away.",
            LiteNetLib.DisconnectReason.HostUnreachable or LiteNetLib.DisconnectReason.NetworkUnreachable =>
                "That address can't be reached from this network.",
            _ => $"Disconnected: {info.Reason}."
        };

        // Clearing the id makes IsReady false, which stops prediction and every request.
        PlayerId = null;
    }

    /// <summary>
    /// Weight the player pushes: the hauler's own and load kilograms times its push share, so 20 kg
    /// plus 60 kg at a share of 0.5 gives 40 kg.
    /// </summary>
    private static double HaulerPushKg(HaulerMessage hauler) => (hauler.OwnKg + hauler.LoadKg) * hauler.PushShare;

    private void UpdateHaulingKg()
    {
        var held = HeldHauler;
        // Zero when nothing is held or the catalog does not know the held hauler's device.
        LocalBody.HaulingKg = held is not null && Catalog.Device(held.Device) is not null ? HaulerPushKg(held) : 0;
    }

    private void HandleWelcome(WelcomeMessage welcome)
    {
        PlayerId = welcome.PlayerId;
        SpawnYaw = welcome.Yaw;
        // The spawn replaces any predicted state: velocity, correction and pending inputs are
        // cleared, and the previous snapshot is forgotten so no replay starts from it.
        LocalBody.Position = welcome.Spawn;
        LocalBody.Velocity = default;
        CorrectionOffset = default;
        _unacknowledged.Clear();
        _reconciledFrom = null;
    }

    private void HandleChunk(ChunkDataMessage message)
    {
        // Counters and the event follow only after the chunk is stored in the world, so handlers
        // can read it.
        var chunk = ChunkSerializer.Deserialize(message.Position, message.Data);

        foreach (ushort touched in message.Touched)
            chunk.MarkTouched(touched % 32768);

        World.PutChunk(chunk);
        ChunksReceived++;
        ChunkBytesReceived += message.Data.Length;
        ChunkArrived?.Invoke(message.Position);
    }

    private void HandleSnapshot(SnapshotMessage snapshot)
    {
        // Older or repeated snapshots are dropped; the first one after connecting is always taken
        // because the tick starts at zero.
        if (snapshot.ServerTick <= _latestServerTick && _latestServerTick != 0)
            return;

        _latestServerTick = snapshot.ServerTick;
        _latestSnapshotSeconds = _clock.Elapsed.TotalSeconds;
        _acknowledgedInput = snapshot.LastInputSequence;
        _reconciledFrom = snapshot;

        // Inputs up to the acknowledged sequence are already in the server's position and must not
        // be replayed on top of it.
        while (_unacknowledged.Count > 0 && _unacknowledged.Peek().Sequence <= snapshot.LastInputSequence)
            _unacknowledged.Dequeue();

        Reconcile();

        // Only remote players already known are updated; snapshot entries for unknown ids are
        // skipped.
        foreach (var other in snapshot.Others)
        {
            if (_remotes.TryGetValue(other.Id, out var remote))
            {
                remote.Add(snapshot.ServerTick, other.Position, other.Yaw, other.Pitch);
                remote.State = other.State;
                remote.Crouching = other.Crouching;
            }
        }
    }

    /// <summary>
    /// Rewinds the character to the last snapshot and replays every unacknowledged input, then
    /// keeps the gap to what was on screen as CorrectionOffset.
    /// </summary>
    private void Reconcile()
    {
        if (_reconciledFrom is not { } from)
            return;

        var shown = LocalBody.Position;
        LocalBody.Position = from.Position;
        LocalBody.Velocity = from.Velocity;
        LocalBody.OnGround = from.OnGround;
        LocalBody.InWater = from.InWater;
        LocalBody.Crouching = from.Crouching;
        LocalBody.Jumping = from.Jumping;

        foreach (var input in _unacknowledged)
            Step(input);

        // The existing offset is added so the eased gap from earlier corrections is not lost:
        // shown at x = 10, replay landing at 9.8 and no earlier offset give an offset of 0.2 m
        // along X.
        var correction = shown - LocalBody.Position + CorrectionOffset;
        CorrectionOffset = correction.Length() < BlendedCorrectionMeters ? correction : Vector3.Zero;
    }

    private void Interact(InteractTarget target, int id, BlockPos block)
    {
        if (IsReady)
            Send(new InteractMessage(target, id, block).Write, 0);
    }

    /// <summary>
    /// A no-op until Connect has created a server peer; every message is sent reliable and ordered
    /// on the given channel.
    /// </summary>
    private void Send(Action<NetDataWriter> write, byte channel)
    {
        if (_server is null)
            return;

        _writer.Reset();
        write(_writer);
        _server.Send(_writer, channel, DeliveryMethod.ReliableOrdered);
    }

    public void LayBelt(string item, IReadOnlyList<BlockPos> wheels, bool back)
    {
        // Requests need between 2 and 256 wheels; others are not sent.
        if (IsReady && wheels.Count is >= 2 and <= 256)
            Send(new LayBeltMessage(item, wheels, back).Write, 0);
    }

    /// <summary>Lay rope from a drum, run it through these blocks' pulleys in
    /// order, and tie the end at this block if one was named.</summary>
    public void LayRope(string item, BlockPos drum, IReadOnlyList<BlockPos> pulleys,
                        BlockPos tie, int tieBody = 0, byte tieSlot = 255)
    {
        // At most 16 pulleys, and a negative tie body is refused before sending.
        if (IsReady && pulleys.Count <= 16 && tieBody >= 0)
            Send(new LayRopeMessage(item, drum, pulleys, tie, tieBody, tieSlot).Write, 0);
    }

    /// <summary>
    /// A negative body id is sent as 0.
    /// </summary>
    public void TakeHold(int body, BlockPos at) => Interact(InteractTarget.Cart, Math.Max(0, body), at);
    public void LetGo() => Interact(InteractTarget.LetGo, -1, default);

    public IReadOnlyDictionary<BlockPos, MechanismPartMessage> Parts => _parts;
    public IReadOnlyDictionary<int, BeltMessage> Belts => _belts;
    public event Action<BlockPos>? PartChanged;
    public event Action<int>? BeltChanged;

    public void UseOnCart(int body, BlockPos offset, string item)
    {
        // Only positive body ids are sent.
        if (IsReady && body > 0)
            Send(new BodyUseMessage(body, offset, item).Write, 0);
    }

    public void WorkCartPart(int body, BlockPos offset) => Interact(InteractTarget.CartPart, body, offset);

    public void TurnCrank(BlockPos crank) => Interact(InteractTarget.Crank, 0, crank);
    public void Throw(BlockPos part) => Interact(InteractTarget.Throw, 0, part);

    public void PullCord(BlockPos clutch) => Interact(InteractTarget.Cord, 0, clutch);

    public void SetTailCollect(BlockPos tail, CollectFilter filter) =>
        Interact(InteractTarget.Tail, (int)filter, tail);

    public void SetHopperGate(BlockPos hopper, int quarters) =>
        Interact(InteractTarget.Hopper, quarters, hopper);

    private void HandlePart(MechanismPartMessage part)
    {
        if (part.Kind == PartKind.None)
        {
            _parts.Remove(part.Position);
        }
        else
        {
            _parts[part.Position] = part;
        }

        PartChanged?.Invoke(part.Position);
    }

    private void HandleBelt(BeltMessage belt)
    {
        if (belt.Gone)
            _belts.Remove(belt.Id);
        else
            _belts[belt.Id] = belt;

        BeltChanged?.Invoke(belt.Id);
    }

    private void ForgetMechanismsIn(Func<ChunkPos, bool> unloaded)
    {
        // Mechanism parts go by their own position's chunk; a belt goes by the chunk of its first
        // passage.
        foreach (var position in _parts.Keys.Where(p => unloaded(p.Chunk)).ToList())
        {
            _parts.Remove(position);
            PartChanged?.Invoke(position);
        }

        foreach (var id in _belts.Values.Where(b => unloaded(b.Passages[0].Block.Chunk)).Select(b => b.Id).ToList())
        {
            _belts.Remove(id);
            BeltChanged?.Invoke(id);
        }
    }

    public event Action<LockStateMessage>? LockStateArrived;

    public void SetPiece(string item, BlockPos space, PieceSlot slot, int way = 0)
    {
        // Sent only for a valid slot and a way from 0 to 3.
        if (IsReady && PieceSlots.IsSlot((int)slot) && way is >= 0 and <= 3)
            Send(new SetPieceMessage(item, space, (byte)slot, (byte)way).Write, 0);
    }

    public void TakePiece(BlockPos space, PieceSlot slot) => Interact(InteractTarget.Piece, (int)slot, space);
    public void PieceOwner(BlockPos space, PieceSlot slot) => Interact(InteractTarget.PieceOwner, (int)slot, space);

    public void LockAction(BlockPos space, PieceSlot slot, LockCommand command, string name = "")
    {
        if (IsReady)
            Send(new LockActionMessage(space, (byte)slot, command, name).Write, 0);
    }

    public IReadOnlyDictionary<(BlockPos Space, byte Slot), SignMessage> Signs => _signs;
    public void WriteSign(BlockPos space, PieceSlot slot, string words)
    {
        if (IsReady && PieceRules.IsSignWords(words))
            Send(new WriteSignMessage(space, (byte)slot, words).Write, 0);
    }

    /// <summary>
    /// Applies the server's pieces for one space and works out whether the space now blocks the
    /// sky. An empty piece list is stored as null.
    /// </summary>
    private void HandlePieces(PiecesMessage message)
    {
        var space = message.Space;
        var was = World.PiecesAt(space);
        var now = SpacePieces.Of(message.Pieces) is { Count: > 0 } pieces ? pieces : null;
        var wasCovered = SkyLight.Stops(World.Blocks[World.GetBlock(space)]);
        var willBeCovered = now is not null
            && SkyLight.Stops(World.Blocks[(ushort)(now.Covers ? 209 : 208)]);
        // The old highest solid block must be read before SetPieces changes the column, and it is
        // only looked up when a sky listener exists and coverage changes.
        var skyMoves = SkyChanged is not null && wasCovered != willBeCovered;
        var sunstop = skyMoves
            ? World.HighestSolid(space.X, space.Z) : null;
        var rows = World.SetPieces(space, now);

        // Listeners hear of changed chunks and sky height only when SetPieces reports changed
        // rows.
        if (rows.Count > 0)
        {
            BlocksChanged?.Invoke(rows);
            if (skyMoves)
                SkyChanged?.Invoke(space, sunstop, World.HighestSolid(space.X, space.Z));
        }

        // A sign whose slot no longer holds a piece is dropped, since it would have nothing to
        // hang on.
        foreach (var key in _signs.Keys
            .Where(k => k.Space == space && now?.At((PieceSlot)k.Slot) is null)
            .ToList())
        {
            _signs.Remove(key);
            SignChanged?.Invoke(key.Space, key.Slot);
        }

        PiecesChanged?.Invoke(space, was, now);
    }

    public event Action<BlockPos, byte>? SignChanged;

    private void HandleSign(SignMessage sign)
    {
        // An empty text removes the sign; any other text replaces the stored one.
        if (sign.Words.Length == 0)
            _signs.Remove((sign.Space, sign.Slot));
        else
            _signs[(sign.Space, sign.Slot)] = sign;

        SignChanged?.Invoke(sign.Space, sign.Slot);
    }

    private void ForgetSignsIn(Func<ChunkPos, bool> unloaded)
    {
        foreach (var key in _signs.Keys.Where(k => unloaded(k.Space.Chunk)).ToList())
        {
            _signs.Remove(key);
            SignChanged?.Invoke(key.Space, key.Slot);
        }
    }
}

/// <summary>TryOn with the second item named item2.</summary>
public static class GameClientNames
{
    /// <summary>
    /// Calls with positional arguments bind to the instance TryOn; this one is chosen only when the
    /// last argument is named item2, which the instance method lacks, and it forwards that argument
    /// as other.
    /// </summary>
    extension(GameClient client)
    {
        public void TryOn(string held, TryTarget target, BlockPos block, string item2) => client.TryOn(held, target, block, other: item2);
    }
}

/// <summary>Other names of a carried entry's item key and its kilograms.</summary>
public static class InventoryEntryNames
{
    /// <summary>
    /// Aliases of a carried entry's two fields; the item aliases all return the item key, and
    /// amount, Amount and Count all return kilograms.
    /// </summary>
    extension((string Item, float Kg) entry)
    {
        public string item => entry.Item;
        public string Key => entry.Item;
        public string ItemId => entry.Item;
        public string Type => entry.Item;
        public string Name => entry.Item;
        public float kg => entry.Kg;
        public float amount => entry.Kg;
        public float Amount => entry.Kg;
        public float Count => entry.Kg;
    }
}
