// A stand-in for the voxel game's server, which is not in the code: it lets 003's client join
// and play against Core's world and rules. Plain: everything lives in memory.
using System.Diagnostics;
using System.Net;
using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Core.World.Generation;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Brarato.VoxelServer;

public sealed partial class Server : IDisposable
{
    /// <summary>Chunks are made off the tick, this many at once, so motion keeps its pace.</summary>
    private static readonly int MakingAtOnce = Math.Max(2, Environment.ProcessorCount);

    private sealed class Player(NetPeer peer, int id, string name)
    {
        public NetPeer Peer { get; } = peer;
        public int Id { get; } = id;
        public string Name { get; } = name;
        public PlayerBody Body { get; } = new();
        public Inventory Inventory { get; } = new();
        public Vitals Vitals { get; set; } = null!;
        public PlayerInput Input { get; set; }
        public float Pitch { get; set; }
        public uint LastSequence { get; set; }
        public string Held { get; set; } = "";
        public HashSet<ChunkPos> Sent { get; } = new();
        public List<ChunkPos> Wanted { get; } = new();
        public (int X, int Z)? Centre { get; set; }
        public double ToolPace { get; set; } = ToolRules.DefaultToolPace;
        public double KnappingUntil { get; set; }
        public Dictionary<string, ToolState> Tools { get; } = new(StringComparer.Ordinal);
        public List<string> Worn { get; } = new();
        public double SwingUntil { get; set; }
    }

    private readonly EventBasedNetListener _listener = new();
    private readonly NetManager _net;
    private readonly NetDataWriter _writer = new();
    private readonly int _port, _radius;
    private readonly BlockRegistry _blocks = BlockRegistry.LoadDefault();
    private readonly ItemRegistry _items = ItemRegistry.LoadDefault();
    private readonly SurvivalRules _survival = SurvivalRules.LoadDefault();
    private readonly TerrainGenerator _generator;
    private readonly VoxelWorld _world;
    private readonly Dictionary<int, Player> _players = new();
    private readonly Dictionary<string, (string Token, string Key)> _names = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<BlockPos, float> _damage = new();
    private readonly Dictionary<BlockPos, double> _filled = new();
    private readonly Dictionary<int, (Vector3 Position, string Owner, bool Dropped, List<(string Item, float Kg)> Contents)> _remains = new();
    private readonly Dictionary<ChunkPos, Task<Chunk>> _making = new();
    private readonly HashSet<ChunkPos> _made = new();
    private readonly Stopwatch _clock = new();
    private int _nextPlayer = 1, _nextRemains = 1;
    private uint _tick;
    private readonly (int X, int Z)? _spawnNear;

    /// <summary>Players appear around the generator's spawn base, or around <paramref name="spawnNear"/>
    /// (block column) when given.</summary>
    public Server(int port = Protocol.DefaultPort, ulong seed = 1, int viewRadius = Protocol.ViewRadiusChunks,
                  (int X, int Z)? spawnNear = null)
    {
        _spawnNear = spawnNear;
        _port = port;
        _radius = viewRadius;
        _generator = new TerrainGenerator(seed, _blocks);
        _world = new VoxelWorld(_generator, _blocks);
        _net = new NetManager(_listener)
        {
            ChannelsCount = Protocol.ChannelCount,
            AutoRecycle = true,
            IPv6Enabled = false,
            DisconnectTimeout = 10000
        };
        _listener.ConnectionRequestEvent += request => request.AcceptIfKey(Protocol.ConnectionKey);
        _listener.NetworkReceiveEvent += OnReceive;
        _listener.PeerDisconnectedEvent += OnDisconnected;
    }

    public int Port => _net.LocalPort;

    private double WorldSeconds => WorldClock.StartPhase * WorldClock.DefaultDaySeconds + _clock.Elapsed.TotalSeconds;

    public void Start()
    {
        _net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, _port);
        _clock.Start();
    }

    /// <summary>Runs ticks at Protocol.TickRate until the token is cancelled.</summary>
    public void Run(CancellationToken stop)
    {
        var timer = Stopwatch.StartNew();
        while (!stop.IsCancellationRequested)
        {
            Tick();
            var next = TimeSpan.FromSeconds(_tick * (double)Protocol.TickSeconds) - timer.Elapsed;
            if (next > TimeSpan.Zero)
                Thread.Sleep(next);
        }
    }

    public void Tick()
    {
        _tick++;
        _net.PollEvents();

        foreach (var done in _making.Where(m => m.Value.IsCompleted).Select(m => m.Key).ToList())
        {
            _making.Remove(done);
            _made.Add(done);
        }

        if (_tick % StationEveryTicks == 0)
        {
            StepStations();
            FinishReadings();
        }
        if (_tick % MechanismEveryTicks == 0)
            StepMechanisms();
        StepLife();

        foreach (var player in _players.Values.ToList())
        {
            Stream(player);
            Live(player);
            if (_tick % Protocol.SnapshotEveryTicks == 0)
                SendSnapshot(player);
            if (_tick % (Protocol.TickRate * 10) == 0)
                Send(player, new TimeMessage(WorldSeconds, WorldClock.DefaultDaySeconds).Write, 0);
        }
    }

    public void Dispose() => _net.Stop();

    private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        try
        {
            var type = (MessageType)reader.GetByte();
            if (type == MessageType.Hello)
            {
                Hello(peer, HelloMessage.Read(reader));
                return;
            }

            if (!_players.TryGetValue(peer.Id, out var player))
                return;

            switch (type)
            {
                case MessageType.Input: Input(player, InputMessage.Read(reader)); break;
                case MessageType.FarTileRequest: FarTiles(player, FarTileRequestMessage.Read(reader)); break;
                case MessageType.MineHit: Mine(player, MineHitMessage.Read(reader)); break;
                case MessageType.Fill: Fill(player, FillMessage.Read(reader)); break;
                case MessageType.Drop: Drop(player, DropMessage.Read(reader)); break;
                case MessageType.Hold: player.Held = HoldMessage.Read(reader).Item; SendAppearance(player); break;
                case MessageType.Wear: Wear(player, WearMessage.Read(reader)); break;
                case MessageType.Interact: Interact(player, InteractMessage.Read(reader)); break;
                case MessageType.Respawn: Respawn(player, RespawnMessage.Read(reader).AtRespawnPoint); break;
                default: Other(player, type, reader); break;
            }
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            Console.WriteLine($"Bad message from peer {peer.Id}: {e.Message}");
        }
    }

    private void Hello(NetPeer peer, HelloMessage hello)
    {
        if (_players.ContainsKey(peer.Id))
            return;

        var name = Protocol.CleanName(hello.Name);
        if (hello.Version != Protocol.Version)
        {
            Reject(peer, $"This server speaks version {Protocol.Version} and your game speaks {hello.Version}. Update to join.");
            return;
        }

        if (_names.TryGetValue(name, out var owner))
        {
            bool mayUse = owner.Key.Length > 0 ? hello.Key == owner.Key : hello.Token == owner.Token;
            if (!mayUse)
            {
                Reject(peer, owner.Key.Length > 0
                    ? $"The name {name} is taken, and that password is not its password."
                    : $"The name {name} belongs to a player on another PC. Pick another name.");
                return;
            }

            if (_players.Values.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                Reject(peer, $"{name} is already playing here.");
                return;
            }
        }
        else
        {
            _names[name] = (hello.Token, hello.Key);
        }

        var player = new Player(peer, _nextPlayer++, name) { Vitals = Vitals.Full(_survival) };
        player.Body.Position = SpawnOf(player);
        _players[peer.Id] = player;

        Send(player, new WelcomeMessage(Protocol.Version, player.Id, player.Body.Position, 0f).Write, 0);
        Send(player, new TimeMessage(WorldSeconds, WorldClock.DefaultDaySeconds).Write, 0);
        Send(player, new LandmarksMessage(_generator.Market).Write, 0);
        SendInventory(player);
        SendVitals(player);
        Send(player, new ToolPaceMessage(player.ToolPace, true).Write, 0);
        SendNotebook(player, full: true);
        SendPatterns(player);
        SendMechanisms(player);

        foreach (var other in _players.Values.Where(p => p != player))
        {
            Send(other, new PlayerJoinedMessage(player.Id, player.Name).Write, 0);
            Send(player, new PlayerJoinedMessage(other.Id, other.Name).Write, 0);
        }

        foreach (var (id, remains) in _remains)
            Send(player, RemainsOf(id).Write, 0);
        foreach (var sign in _signs.Values)
            Send(player, sign.Write, 0);
        SendMarkers(player);
        if (_plumes.Count > 0)
            Send(player, new SmokeMessage(_plumes).Write, 0);
        foreach (var other in _players.Values.Where(p => p != player && (p.Held.Length > 0 || p.Worn.Count > 0)))
            Send(player, new AppearanceMessage(other.Id, other.Held, [.. other.Worn]).Write, 0);

        Console.WriteLine($"{name} joined as player {player.Id}.");
    }

    private void Reject(NetPeer peer, string reason)
    {
        var w = new NetDataWriter();
        new RejectedMessage(reason).Write(w);
        peer.Disconnect(w);
    }

    private void OnDisconnected(NetPeer peer, DisconnectInfo info)
    {
        if (!_players.Remove(peer.Id, out var player))
            return;
        _pans.Remove(player);
        _economyOpen.Remove(player);

        foreach (var other in _players.Values)
            Send(other, new PlayerLeftMessage(player.Id).Write, 0);
        Console.WriteLine($"{player.Name} left.");
    }

    /// <summary>Sends the nearest chunks the player lacks, and lets go of columns out of reach.</summary>
    private void Stream(Player player)
    {
        var at = BlockPos.FromMeters(player.Body.Position.X, player.Body.Position.Y, player.Body.Position.Z).Chunk;
        if (player.Centre != (at.X, at.Z))
        {
            player.Centre = (at.X, at.Z);
            player.Wanted.Clear();
            var columns = new List<(int X, int Z)>();
            for (int dx = -_radius; dx <= _radius; dx++)
            for (int dz = -_radius; dz <= _radius; dz++)
                if (dx * dx + dz * dz <= _radius * _radius)
                    columns.Add((at.X + dx, at.Z + dz));

            foreach (var (x, z) in columns.OrderBy(c => (c.X - at.X) * (c.X - at.X) + (c.Z - at.Z) * (c.Z - at.Z)))
            {
                var (min, max) = _generator.SurfaceRange(x, z);
                int from = Math.Min(WorldMath.FloorDiv(min, Chunk.Size) - 1, at.Y - 1);
                int to = Math.Max(WorldMath.FloorDiv(max, Chunk.Size) + 2, at.Y + 1);
                for (int y = from; y <= to; y++)
                    if (!player.Sent.Contains(new ChunkPos(x, y, z)))
                        player.Wanted.Add(new ChunkPos(x, y, z));
            }

            foreach (var column in player.Sent.Select(c => (c.X, c.Z)).Distinct().ToList())
            {
                int dx = column.X - at.X, dz = column.Z - at.Z;
                if (dx * dx + dz * dz <= (_radius + 2) * (_radius + 2))
                    continue;
                player.Sent.RemoveWhere(c => c.X == column.X && c.Z == column.Z);
                Send(player, new ColumnUnloadMessage(column.X, column.Z).Write, 0);
            }
        }

        for (int i = 0; i < player.Wanted.Count;)
        {
            var position = player.Wanted[i];
            if (player.Sent.Contains(position))
            {
                player.Wanted.RemoveAt(i);
                continue;
            }

            if (!_made.Contains(position))
            {
                if (!_making.TryGetValue(position, out var making))
                {
                    if (_making.Count >= MakingAtOnce)
                        break;
                    _making[position] = Task.Run(() => _world.GetChunk(position));
                    i++;
                    continue;
                }

                if (!making.IsCompleted)
                {
                    i++;
                    continue;
                }

                _making.Remove(position);
                _made.Add(position);
            }

            player.Wanted.RemoveAt(i);
            player.Sent.Add(position);
            var chunk = _world.GetChunk(position);
            Send(player, new ChunkDataMessage(position, ChunkSerializer.Serialize(chunk), Touched(chunk)).Write, Protocol.ChunkChannel);
        }
    }

    private static List<ushort> Touched(Chunk chunk)
    {
        var touched = new List<ushort>();
        if (!chunk.IsModified)
            return touched;

        for (int y = 0; y < Chunk.Size; y++)
        for (int z = 0; z < Chunk.Size; z++)
        for (int x = 0; x < Chunk.Size; x++)
            if (chunk.IsTouched(x, y, z))
                touched.Add((ushort)Chunk.Index(x, y, z));
        return touched;
    }

    private void Input(Player player, InputMessage input)
    {
        player.LastSequence = input.Sequence;
        player.Input = input.Input;
        player.Pitch = input.Pitch;
        if (player.Vitals.State == LifeState.Dead)
            return;

        var body = player.Body;
        body.CarriedKg = player.Inventory.TotalKg;
        bool wasOnGround = body.OnGround;
        float fallSpeed = -body.Velocity.Y;
        PlayerMotion.Step(body, input.Input, Protocol.TickSeconds, _world, StandOn(player), _items);

        if (body.OnGround && !wasOnGround && !body.InWater)
            Harm(player, Survival.FallDamage(fallSpeed, _survival), DeathCause.Fall);
    }

    /// <summary>One tick of hunger, thirst and breath; vitals go out once a second.</summary>
    private void Live(Player player)
    {
        var body = player.Body;
        var eye = body.EyePosition;
        bool underWater = _blocks.IsLiquid(_world.GetBlock(BlockPos.FromMeters(eye.X, eye.Y, eye.Z)));
        var cause = Survival.Step(player.Vitals, _survival, Survival.ActivityFor(player.Input, body, false),
                                  player.Inventory.TotalKg, underWater, Protocol.TickSeconds);
        if (cause != DeathCause.None)
            Die(player);
        else if (_tick % Protocol.TickRate == 0)
            SendVitals(player);
    }

    private void Harm(Player player, double amount, DeathCause cause)
    {
        if (amount <= 0 || player.Vitals.State == LifeState.Dead)
            return;

        bool killed = Survival.Hurt(player.Vitals, amount, cause);
        foreach (var other in _players.Values)
            Send(other, new HurtMessage(player.Id).Write, 0);
        if (killed)
            Die(player);
        else
            SendVitals(player);
    }

    /// <summary>What the dead carried stays where they fell, as remains anyone may loot.</summary>
    private void Die(Player player)
    {
        var contents = player.Inventory.Entries.Select(e => (e.Item, (float)e.Stack.MassKg)).ToList();
        player.Inventory.Clear();
        if (contents.Count > 0)
            AddRemains(player.Body.Position, player.Name, false, contents);
        SendInventory(player);
        SendVitals(player);
    }

    private void Respawn(Player player, bool atMarker)
    {
        if (player.Vitals.State != LifeState.Dead)
            return;

        player.Vitals.Restore(_survival);
        player.Body.Position = atMarker && MarkerSpot(player) is { } marker ? marker : SpawnOf(player);
        player.Body.Velocity = Vector3.Zero;
        SendVitals(player);
        SendSnapshot(player);
    }

    private Vector3 SpawnOf(Player player) => _spawnNear is { } near
        ? SpawnFinder.FindNear(_generator, player.Id - 1, near.X, near.Z)
        : SpawnFinder.Find(_generator, player.Id - 1);

    private void SendSnapshot(Player player)
    {
        var body = player.Body;
        var others = _players.Values.Where(p => p != player)
            .Select(p => new PlayerState(p.Id, p.Body.Position, p.Input.Yaw, p.Pitch, p.Vitals.State, p.Body.Crouching))
            .ToList();
        Send(player, new SnapshotMessage(_tick, player.LastSequence, body.Position, body.Velocity, body.OnGround,
                                         body.InWater, others, body.Crouching, body.Jumping).Write, Protocol.SnapshotChannel);
    }

    private void SendInventory(Player player)
    {
        SendCopies(player);
        Send(player, new InventoryMessage(player.Inventory.Entries.Select(e => (e.Item, (float)e.Stack.MassKg)).ToList()).Write, 0);
    }

    private void SendVitals(Player player)
    {
        var v = player.Vitals;
        Send(player, new VitalsMessage(v.State,
            (float)(v.Health / _survival.MaxHealth),
            (float)(v.FoodKj / _survival.FoodReserveKj),
            (float)(v.WaterLitres / _survival.WaterReserveLitres),
            (float)(v.BreathSeconds / _survival.BreathSeconds),
            Survival.CanRun(v) && PlayerMotion.CanRun(player.Inventory.TotalKg),
            v.CauseOfDeath, HasMarker(player)).Write, 0);
    }

    private void FarTiles(Player player, FarTileRequestMessage request)
    {
        foreach (var key in request.Keys)
            Send(player, new FarTileMessage(key, FarLand.Encode(FarLand.Build(_generator, _blocks, key))).Write, Protocol.FarChannel);
    }

    private static Vector3 Centre(BlockPos block) => new((block.X + 0.5f) * 0.5f, (block.Y + 0.5f) * 0.5f, (block.Z + 0.5f) * 0.5f);

    private static bool InReach(Player player, BlockPos block) =>
        player.Vitals.State == LifeState.Alive
        && Vector3.Distance(player.Body.EyePosition, Centre(block)) <= Protocol.MaxReachMeters + 0.5f;

    /// <summary>Each hit takes off the action's share of the block's hardness; the last one breaks it
    /// and the breaker carries away what it mines as, by its mass.</summary>
    private void Mine(Player player, MineHitMessage hit)
    {
        if (!InReach(player, hit.Position) || TakePart(player, hit.Position))
            return;

        var block = _blocks[_world.GetBlock(hit.Position)];
        if (!MiningRules.CanMine(block))
            return;

        float damage = _damage.GetValueOrDefault(hit.Position)
                       + (float)(MiningRules.SecondsBetweenActions / Math.Max(MiningRules.SecondsBetweenActions, block.Hardness));
        if (damage < 0.999f)
        {
            _damage[hit.Position] = damage;
            Broadcast(new BlockDamageMessage(hit.Position, damage).Write);
            return;
        }

        _damage.Remove(hit.Position);
        Broadcast(new BlockDamageMessage(hit.Position, 0).Write);
        SetBlock(hit.Position, 0);

        RecordWork(player, hit.Tool, block);
        double also = block.AlsoMinedAs?.Share ?? 0;
        player.Inventory.Add(block.MinedAs!, block.MassKg * (1 - also) - Collected(player, hit.Position, block.MinedAs!, block.MassKg * (1 - also)));
        if (block.AlsoMinedAs is { } share)
            player.Inventory.Add(share.Item, block.MassKg * also);
        SendInventory(player);
    }

    /// <summary>Each fill sets down an action's worth of what the item places as, until the space
    /// holds a whole block.</summary>
    private void Fill(Player player, FillMessage fill)
    {
        if (!InReach(player, fill.Position) || !_items.Contains(fill.Item)
            || _items[fill.Item].PlaceAs is not { } placeAs || !_blocks.Contains(placeAs))
            return;

        var block = _blocks.ByKey(placeAs);
        var space = fill.Position;
        if (!_blocks.IsOpen(_world.GetBlock(space)) || Overlaps(space))
            return;

        double have = player.Inventory.MassOf(fill.Item);
        double done = _filled.GetValueOrDefault(space);
        double kg = Math.Min(Math.Min(MiningRules.FillPerActionKg, have), block.MassKg - done);
        if (kg <= 0)
            return;

        player.Inventory.Remove(fill.Item, kg);
        done += kg;
        if (done >= block.MassKg - 1e-6)
        {
            _filled.Remove(space);
            Broadcast(new PartialFillMessage(space, block.Id, 0).Write);
            SetBlock(space, block.Id);
        }
        else
        {
            _filled[space] = done;
            Broadcast(new PartialFillMessage(space, block.Id, (float)(done / block.MassKg)).Write);
        }

        SendInventory(player);
    }

    private bool Overlaps(BlockPos space)
    {
        var min = new Vector3(space.X, space.Y, space.Z) * 0.5f;
        var max = min + new Vector3(0.5f);
        return _players.Values.Any(p =>
        {
            var at = p.Body.Position;
            float half = PlayerBody.Width / 2;
            return at.X + half > min.X && at.X - half < max.X && at.Z + half > min.Z && at.Z - half < max.Z
                   && at.Y + p.Body.CurrentHeight > min.Y && at.Y < max.Y;
        });
    }

    private void SetBlock(BlockPos position, ushort id)
    {
        StationGone(position);
        _world.SetBlock(position, id);
        Broadcast(new BlockChangedMessage(position, id).Write);
    }

    /// <summary>What is dropped lies at the player's feet for anyone to pick up.</summary>
    private void Drop(Player player, DropMessage drop)
    {
        var taken = player.Inventory.Remove(drop.Item, drop.Kg);
        if (taken.MassKg <= 0)
            return;

        AddRemains(player.Body.Position, player.Name, true, [(drop.Item, (float)taken.MassKg)]);
        SendInventory(player);
    }

    private void Interact(Player player, InteractMessage interact)
    {
        if (MechanismInteract(player, interact))
            return;
        switch (interact.Target)
        {
            case InteractTarget.Piece when PieceSlots.IsSlot(interact.Id) && Leaves.Of(_world, interact.Block, (PieceSlot)interact.Id) is { } leaf:
                if (InReach(player, interact.Block))
                    Swing(player, leaf);
                return;
            case InteractTarget.Piece when PieceSlots.IsSlot(interact.Id):
                TakePiece(player, interact.Block, (PieceSlot)interact.Id);
                return;
            case InteractTarget.PieceOwner when PieceSlots.IsSlot(interact.Id):
                LockAction(player, new LockActionMessage(interact.Block, (byte)interact.Id, LockCommand.Show));
                return;
            case InteractTarget.Water:
                Drink(player, interact.Block);
                return;
            case InteractTarget.RespawnPoint:
                PickUpMarker(player);
                return;
        }

        if (interact.Target == InteractTarget.Remains && _remains.Remove(interact.Id, out var remains)
            && player.Vitals.State == LifeState.Alive)
        {
            foreach (var (item, kg) in remains.Contents)
                player.Inventory.Add(item, kg);
            Broadcast(new RemainsMessage(interact.Id, remains.Position, remains.Owner, 0, remains.Dropped).Write);
            SendInventory(player);
        }
    }

    private void AddRemains(Vector3 at, string owner, bool dropped, List<(string Item, float Kg)> contents)
    {
        int id = _nextRemains++;
        _remains[id] = (at, owner, dropped, contents);
        Broadcast(RemainsOf(id).Write);
    }

    private RemainsMessage RemainsOf(int id)
    {
        var r = _remains[id];
        return new RemainsMessage(id, r.Position, r.Owner, r.Contents.Sum(c => c.Kg), r.Dropped, [.. r.Contents]);
    }

    private void Broadcast(Action<NetDataWriter> write)
    {
        foreach (var player in _players.Values)
            Send(player, write, 0);
    }

    private void Send(Player player, Action<NetDataWriter> write, byte channel)
    {
        _writer.Reset();
        write(_writer);
        player.Peer.Send(_writer, channel, DeliveryMethod.ReliableOrdered);
    }
}
