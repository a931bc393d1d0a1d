// A stand-in for the voxel game's server, which is not in the code: creatures about the players and
// the air's fumes. Core has the creatures' catalog and the combat rules but no rule that moves a
// creature, so the stand-in walks them plainly: on along their heading, turning where the ground
// will not carry them, and running from whoever struck them. Core has no creature health either:
// a creature takes the harm a player would, out of a player's health.
using System.Numerics;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    private const int CreaturesNear = 2;
    private const float CreatureRangeM = 48, WalkMps = 1.0f, RunMps = 3.0f, FleeSeconds = 5;

    private sealed class Creature(int id, byte kind, Vector3 position, float yaw, double health)
    {
        public int Id { get; } = id;
        public byte Kind { get; } = kind;
        public Vector3 Position { get; set; } = position;
        public float Yaw { get; set; } = yaw;
        public double Health { get; set; } = health;
        public double FleeUntil { get; set; }
        public double HurtUntil { get; set; }
        public Vector3 From { get; set; }
    }

    private readonly CreatureCatalog _kinds = CreatureCatalog.LoadDefault();
    private readonly Dictionary<int, Creature> _creatures = new();
    private readonly Random _wander = new(7);
    private readonly LandSquares _air = new();
    private readonly Dictionary<(int X, int Z), double> _treesInSquare = new();
    private readonly Dictionary<string, AirMessage> _airSent = new(StringComparer.OrdinalIgnoreCase);
    private int _nextCreature = CreaturesMessage.FirstId;

    /// <summary>The console, the creatures each snapshot, and the air once a second.</summary>
    private void StepLife()
    {
        Typed();
        if (_tick % StationEveryTicks == 0)
            FumesToAir();
        if (_tick % Protocol.SnapshotEveryTicks == 0)
        {
            Populate();
            double seconds = Protocol.SnapshotEveryTicks * (double)Protocol.TickSeconds;
            foreach (var creature in _creatures.Values)
                Walk(creature, (float)seconds);
            foreach (var player in _players.Values)
                Send(player, CreaturesFor(player).Write, Protocol.SnapshotChannel);
        }
        if (_tick % Protocol.TickRate == 0)
        {
            _air.Step(1.0 / WorldClock.DefaultDaySeconds, (x, z) =>
                _treesInSquare.TryGetValue((x, z), out var trees) ? trees : _treesInSquare[(x, z)] = _generator.TreesIn(x, z));
            foreach (var player in _players.Values)
                SendAir(player);
        }
    }

    /// <summary>What a fire gives off and no flue beside it takes goes into the air around it.</summary>
    private void FumesToAir()
    {
        foreach (var station in _stations.Values)
        {
            double kg = (station.Furnace?.TakeFumes().Values.Sum() ?? 0) + (station.Chemistry?.TakeFumes().Values.Sum() ?? 0);
            if (kg > 0)
                _air.AddFumes((station.Position.X + 0.5) * 0.5, (station.Position.Z + 0.5) * 0.5, kg);
        }
    }

    private void SendAir(Player player)
    {
        double kgPerHectare = _air.KgPerHectare(LandSquares.SquareAt(player.Body.Position.X, player.Body.Position.Z));
        var air = new AirMessage((float)LandSquares.HazeOf(kgPerHectare), (byte)LandSquares.BandOf(kgPerHectare));
        if (_airSent.TryGetValue(player.Name, out var sent) && sent == air)
            return;
        _airSent[player.Name] = air;
        Send(player, air.Write, 0);
    }

    /// <summary>Keeps a few creatures about each player, come up on the ground of chunks already made.</summary>
    private void Populate()
    {
        foreach (var player in _players.Values)
        {
            var at = player.Body.Position;
            if (_creatures.Values.Count(c => Vector3.Distance(c.Position, at) < CreatureRangeM) >= CreaturesNear)
                continue;
            double angle = _wander.NextDouble() * Math.Tau;
            float away = 8 + (float)_wander.NextDouble() * 12;
            var column = at + new Vector3(MathF.Cos((float)angle), 0, MathF.Sin((float)angle)) * away;
            var kind = (byte)_wander.Next(_kinds.Kinds.Count);
            if (GroundNear(column, _kinds.Kinds[kind]) is { } feet)
            {
                var creature = new Creature(_nextCreature++, kind, feet, (float)(_wander.NextDouble() * Math.Tau), _survival.MaxHealth);
                _creatures[creature.Id] = creature;
            }
        }

        foreach (var far in _creatures.Values.Where(c => !_players.Values.Any(p => Vector3.Distance(p.Body.Position, c.Position) < CreatureRangeM * 2)).ToList())
            _creatures.Remove(far.Id);
    }

    /// <summary>Feet on the first standing place found down the column from a little above, or null.</summary>
    private Vector3? GroundNear(Vector3 column, CreatureKind kind)
    {
        var top = BlockPos.FromMeters(column.X, column.Y + 6, column.Z);
        for (int y = 0; y < 24; y++)
        {
            var feet = top.Offset(0, -y, 0);
            if (!_made.Contains(feet.Chunk) || !_made.Contains(feet.Offset(0, -1, 0).Chunk))
                return null;
            if (Stands(feet, kind))
                return new Vector3((feet.X + 0.5f) * 0.5f, feet.Y * 0.5f, (feet.Z + 0.5f) * 0.5f);
        }
        return null;
    }

    /// <summary>Open for the creature's height, on solid ground or a floor piece.</summary>
    private bool Stands(BlockPos feet, CreatureKind kind)
    {
        int tall = Math.Max(1, (int)Math.Ceiling(kind.HeightM / 0.5));
        for (int h = 0; h < tall; h++)
            if (!_blocks.IsOpen(_world.GetBlock(feet.Offset(0, h, 0))) || _blocks.IsLiquid(_world.GetBlock(feet.Offset(0, h, 0))))
                return false;
        return _blocks.IsSolid(_world.GetBlock(feet.Offset(0, -1, 0))) || PieceRules.CreatureStands(_world, feet);
    }

    /// <summary>A step along the heading, a block up or down where the ground goes; else a new heading.</summary>
    private void Walk(Creature creature, float seconds)
    {
        var kind = _kinds.Kinds[creature.Kind];
        double now = _clock.Elapsed.TotalSeconds;
        bool fleeing = now < creature.FleeUntil;
        if (fleeing)
        {
            var away = creature.Position - creature.From;
            if (away.X * away.X + away.Z * away.Z > 1e-4f)
                creature.Yaw = MathF.Atan2(-away.X, -away.Z);
        }
        else if (_wander.NextDouble() < seconds / 8)
        {
            creature.Yaw += (float)(_wander.NextDouble() - 0.5) * MathF.PI;
        }

        var next = creature.Position + CombatRules.LookDirection(creature.Yaw, 0) * (fleeing ? RunMps : WalkMps) * seconds;
        var feet = BlockPos.FromMeters(next.X, next.Y + 0.01f, next.Z);
        if (!_made.Contains(feet.Chunk))
        {
            creature.Yaw += MathF.PI;
            return;
        }
        foreach (var rise in (ReadOnlySpan<int>)[0, 1, -1])
        {
            if (!Stands(feet.Offset(0, rise, 0), kind) || Blocked(next + new Vector3(0, rise * 0.5f, 0), kind))
                continue;
            creature.Position = new Vector3(next.X, (feet.Y + rise) * 0.5f, next.Z);
            return;
        }
        creature.Yaw += (float)(_wander.NextDouble() + 0.5) * MathF.PI / 2;
    }

    private bool Blocked(Vector3 feet, CreatureKind kind)
    {
        float half = (float)kind.WidthM / 2;
        return PieceRules.CreatureBlockedBy(_world, feet - new Vector3(half, 0, half),
            feet + new Vector3(half, (float)kind.HeightM, half), _items) is not null;
    }

    private CreaturesMessage CreaturesFor(Player player)
    {
        double now = _clock.Elapsed.TotalSeconds;
        return new CreaturesMessage(_tick, _creatures.Values
            .Where(c => Vector3.Distance(c.Position, player.Body.Position) < CreatureRangeM)
            .Select(c => new CreatureState(c.Id, c.Kind, c.Position, c.Yaw,
                (now < c.FleeUntil ? CreatureFlags.Running : CreatureFlags.None) | (now < c.HurtUntil ? CreatureFlags.Hurt : CreatureFlags.None)))
            .ToList());
    }

    /// <summary>A blow at a creature along the aim, as the client aims: a body as tall as its kind and as
    /// wide as its mean of width and length, struck by Core's combat rules with no armour. True where it lands.</summary>
    private bool StrikeCreature(int id, Vector3 eye, Vector3 aim, WeaponStats weapon)
    {
        if (!_creatures.TryGetValue(id, out var creature))
            return false;
        var kind = _kinds.Kinds[creature.Kind];
        if (!CombatRules.AimHitsBody(eye, aim, creature.Position, (float)_combat.ReachM(weapon), 0f,
                (float)((kind.WidthM + kind.LengthM) / 2), (float)kind.HeightM, out _, out var zone))
            return false;

        var blow = _combat.Strike(weapon, zone, null);
        double now = _clock.Elapsed.TotalSeconds;
        creature.Health -= blow.Harm;
        creature.HurtUntil = now + 0.4;
        creature.FleeUntil = now + FleeSeconds;
        creature.From = eye;
        Broadcast(new SoundMessage(creature.Position + new Vector3(0, (float)kind.HeightM / 2, 0), SoundCue.CreatureHurt).Write);
        if (creature.Health <= 0)
            _creatures.Remove(id);
        return true;
    }
}
