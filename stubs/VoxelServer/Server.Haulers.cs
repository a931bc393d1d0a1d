// A stand-in for the voxel game's server, which is not in the code: barrows and other haulers, by Core's Hauling
// rules and the catalog's device rules; and blocks taken hold of, lifted free as moving bodies by Core's BodyFinder
// and carried by hand by its CartMotion.
using System.Numerics;
using Brarato.Core.Blueprints;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    private sealed class Hauler(int id, DeviceRules rules, string owner, double capacityKg, double ownKg, string wheel, string? item)
    {
        public int Id { get; } = id;
        public DeviceRules Rules { get; } = rules;
        public string Owner { get; } = owner;
        public double CapacityKg { get; } = capacityKg;
        public double OwnKg { get; } = ownKg;
        public string Wheel { get; } = wheel;
        /// <summary>The item it was set down from, which picking it up gives back; null for one built in place.</summary>
        public string? Item { get; } = item;
        public Vector3 Position { get; set; }
        public float Yaw { get; set; }
        public string Holder { get; set; } = "";
        public bool Collect { get; set; }
        public bool Tipping { get; set; }
        public Inventory Contents { get; } = new();
        public int? Pile { get; set; }
    }

    private readonly Dictionary<int, Hauler> _haulers = new();
    private int _nextHauler = 1;

    private static HaulerMessage HaulerMessageOf(Hauler hauler, bool removed = false) =>
        new(hauler.Id, hauler.Rules.Key, hauler.Owner, hauler.Position, hauler.Yaw, hauler.Holder,
            (float)hauler.CapacityKg, (float)hauler.OwnKg, hauler.Collect, hauler.Tipping,
            [.. hauler.Contents.Entries.Select(e => (e.Item, (float)e.Stack.MassKg))], removed,
            (float)hauler.Rules.PushShare, hauler.Wheel);

    /// <summary>A finished site of a device's blueprint becomes that hauler, as strong as the materials put into it.</summary>
    private void AddHauler(string device, BlockPos origin, byte turns, string owner, Inventory put)
    {
        if (_catalog.Device(device) is not { } rules)
            return;
        var made = put.Entries.Where(e => _items.Contains(e.Item)).Select(e => _items[e.Item]).ToList();
        var wheel = made.FirstOrDefault(i => i.Shape == "wheel")?.MadeOf;
        var frame = made.FirstOrDefault(i => i.Shape != "wheel" && i.MadeOf is not null)?.MadeOf;
        var at = new Vector3((origin.X + 0.5f) * 0.5f, origin.Y * 0.5f, (origin.Z + 0.5f) * 0.5f);
        AddHauler(rules, owner, wheel, frame, put.TotalKg, at, turns * MathF.PI / 2, null);
    }

    private void AddHauler(DeviceRules rules, string owner, string? wheel, string? frame, double ownKg, Vector3 at, float yaw, string? item)
    {
        MaterialInfo? Material(string? key) => key is not null && _items.Contains(key) ? _items[key].Material : null;
        var hauler = new Hauler(_nextHauler++, rules, owner, rules.CapacityKg(Material(wheel), Material(frame)), ownKg,
            wheel ?? "", item) { Position = at, Yaw = yaw };
        _haulers[hauler.Id] = hauler;
        Broadcast(HaulerMessageOf(hauler).Write);
    }

    /// <summary>A barrow carried in the pack, set down on the block aimed at.</summary>
    private void SetDownBarrow(Player player, string item, BlockPos at)
    {
        if (Hauling.BarrowMaterials(item) is not var (wheel, frame) || _catalog.Device(Hauling.BarrowDevice) is not { } rules
            || !InReach(player, at) || !_blocks.IsOpen(_world.GetBlock(at)))
            return;
        var spot = new Vector3((at.X + 0.5f) * 0.5f, at.Y * 0.5f, (at.Z + 0.5f) * 0.5f);
        if (!Hauling.FitsAt(_world, spot, player.Input.Yaw))
        {
            Send(player, new NoticeMessage("There's no room to set it down there.").Write, 0);
            return;
        }
        var taken = player.Inventory.Remove(item, _items[item].UnitKg);
        AddHauler(rules, player.Name, wheel, frame, taken.MassKg, spot, player.Input.Yaw, item);
        SendInventory(player);
    }

    private void HaulerAction(Player player, HaulerActionMessage action)
    {
        if (action.Command == HaulerCommand.Summon)
        {
            Send(player, new NoticeMessage("A hauler comes only by hand: go and take its handles.").Write, 0);
            return;
        }
        if (!_haulers.TryGetValue(action.Hauler, out var hauler) || player.Vitals.State != LifeState.Alive)
            return;
        bool holds = hauler.Holder == player.Name;
        bool near = holds || Vector3.Distance(player.Body.Position, hauler.Position) <= Brarato.Core.Mechanisms.MechanismRules.HoldersReachM;
        if (!near)
        {
            Send(player, new NoticeMessage("It's too far away.").Write, 0);
            return;
        }

        switch (action.Command)
        {
            case HaulerCommand.Grab when hauler.Holder.Length == 0 && !_haulers.Values.Any(h => h.Holder == player.Name):
                hauler.Holder = player.Name;
                break;
            case HaulerCommand.Release when holds:
                hauler.Holder = "";
                hauler.Tipping = false;
                break;
            case HaulerCommand.StartTip when holds && hauler.Contents.TotalKg > 0:
                hauler.Tipping = true;
                hauler.Pile = null;
                break;
            case HaulerCommand.StopTip when holds:
                hauler.Tipping = false;
                break;
            case HaulerCommand.SetCollect when holds || hauler.Owner == player.Name:
                hauler.Collect = action.Kg > 0;
                break;
            case HaulerCommand.PutIn when _items.Contains(action.Item):
                var room = hauler.CapacityKg - hauler.Contents.TotalKg;
                var want = action.Kg > 0 ? Math.Min(action.Kg, player.Inventory.MassOf(action.Item)) : player.Inventory.MassOf(action.Item);
                var put = player.Inventory.Remove(action.Item, Math.Min(want, room));
                if (put.MassKg <= 0)
                {
                    Send(player, new NoticeMessage(room <= 1e-6 ? "It's full." : "You carry none of that.").Write, 0);
                    return;
                }
                hauler.Contents.Add(action.Item, put.MassKg, put.MineralKg);
                SendInventory(player);
                break;
            case HaulerCommand.TakeOut:
                var out_ = hauler.Contents.Remove(action.Item, action.Kg > 0 ? action.Kg : hauler.Contents.MassOf(action.Item));
                if (out_.MassKg <= 0)
                    return;
                player.Inventory.Add(action.Item, out_.MassKg, out_.MineralKg);
                SendInventory(player);
                break;
            case HaulerCommand.PickUp when hauler.Item is { } item && hauler.Holder.Length == 0 && hauler.Contents.TotalKg <= 1e-6:
                _haulers.Remove(hauler.Id);
                player.Inventory.Add(item, hauler.OwnKg);
                SendInventory(player);
                Broadcast(HaulerMessageOf(hauler, removed: true).Write);
                return;
            case HaulerCommand.PickUp:
                Send(player, new NoticeMessage(hauler.Item is null
                    ? "Built where it stands, it can't be picked up: push it where you want it."
                    : "Empty it and let go of it first.").Write, 0);
                return;
            default:
                return;
        }
        Broadcast(HaulerMessageOf(hauler).Write);
    }

    /// <summary>A held hauler follows its holder; a tipping one pours its load out ahead of it onto a pile.</summary>
    private void StepHaulers(double seconds)
    {
        foreach (var hauler in _haulers.Values)
        {
            bool changed = false;
            if (hauler.Holder.Length > 0)
            {
                var holder = _players.Values.FirstOrDefault(p => p.Name == hauler.Holder);
                if (holder is null || holder.Vitals.State != LifeState.Alive)
                {
                    hauler.Holder = "";
                    hauler.Tipping = false;
                    changed = true;
                }
                else
                {
                    var at = Hauling.FollowPosition(_world, holder.Body.Position, holder.Input.Yaw);
                    if (Vector3.Distance(at, hauler.Position) > 0.01f || Math.Abs(hauler.Yaw - holder.Input.Yaw) > 0.01f)
                    {
                        hauler.Position = at;
                        hauler.Yaw = holder.Input.Yaw;
                        changed = true;
                    }
                }
            }

            if (hauler.Tipping)
            {
                var pour = hauler.Rules.TipKgPerSecond * seconds;
                var tipped = new List<(string Item, float Kg)>();
                foreach (var (item, stack) in hauler.Contents.Entries.ToList())
                {
                    if (pour <= 1e-9)
                        break;
                    var taken = hauler.Contents.Remove(item, Math.Min(pour, stack.MassKg));
                    pour -= taken.MassKg;
                    tipped.Add((item, (float)taken.MassKg));
                }
                if (hauler.Pile is { } pile && _remains.TryGetValue(pile, out var heap))
                {
                    foreach (var (item, kg) in tipped)
                    {
                        var i = heap.Contents.FindIndex(c => c.Item == item);
                        if (i >= 0)
                            heap.Contents[i] = (item, heap.Contents[i].Kg + kg);
                        else
                            heap.Contents.Add((item, kg));
                    }
                    Broadcast(RemainsOf(pile).Write);
                }
                else if (tipped.Count > 0)
                {
                    AddRemains(Hauling.TipPoint(hauler.Position, hauler.Yaw), hauler.Owner, true, tipped);
                    hauler.Pile = _nextRemains - 1;
                }
                if (hauler.Contents.TotalKg <= 1e-6)
                    hauler.Tipping = false;
                changed = true;
            }

            if (changed)
                Broadcast(HaulerMessageOf(hauler).Write);
        }
    }

    /// <summary>What a hauler's holder mines within its collecting reach goes into its tray while collecting is on, as
    /// far as there is room; the kilograms it took.</summary>
    private double HaulerTakes(Player player, BlockPos mined, string item, double kg)
    {
        if (_haulers.Values.FirstOrDefault(h => h.Holder == player.Name && h.Collect) is not { } hauler
            || Vector3.Distance(Centre(mined), hauler.Position) > hauler.Rules.CollectMetres)
            return 0;
        var taken = Math.Min(kg, hauler.CapacityKg - hauler.Contents.TotalKg);
        if (taken <= 1e-6)
            return 0;
        hauler.Contents.Add(item, taken);
        Broadcast(HaulerMessageOf(hauler).Write);
        return taken;
    }

    private readonly Dictionary<int, MovingBody> _bodies = new();
    private int _nextBody = 1;

    /// <summary>Taking hold: of a body by one of its cells, or of a block that moves, which lifts free of the world with
    /// what is joined to it; a negative id lets go of what the player holds.</summary>
    private void TakeHold(Player player, int id, BlockPos at)
    {
        if (id < 0)
        {
            foreach (var held in _bodies.Values.Where(b => b.Holder == player.Name))
            {
                held.Holder = null;
                Broadcast(BodyMessage.Of(held, _tick, _blocks).Write);
            }
            return;
        }
        if (player.Vitals.State != LifeState.Alive || _bodies.Values.Any(b => b.Holder == player.Name)
            || _haulers.Values.Any(h => h.Holder == player.Name))
            return;

        if (id > 0)
        {
            if (!_bodies.TryGetValue(id, out var body) || body.Holder is not null
                || Vector3.Distance(player.Body.EyePosition, body.MiddleOf(at)) > MechanismRules.HoldersReachM)
                return;
            Hold(player, body, at);
            return;
        }

        if (!InReach(player, at))
            return;
        var plan = BodyFinder.Find(at, p => _blocks[_world.GetBlock(p)], PartAt,
            p => _ropes.Values.Any(r => r.TieBlock == p), _ => false, _world.PiecesAt);
        if (!plan.Lifts)
        {
            Send(player, new NoticeMessage(plan.Refusal!).Write, 0);
            return;
        }

        var lifted = new MovingBody(_nextBody++, player.Name) { Position = new Vector3(at.X, at.Y, at.Z) * 0.5f };
        foreach (var member in plan.Members)
        {
            var offset = new BlockPos(member.X - at.X, member.Y - at.Y, member.Z - at.Z);
            if (_parts.Remove(member, out var part))
            {
                lifted.Parts.Add((offset, part));
                Broadcast(MechanismPartMessage.Gone(member).Write);
            }
            else if (_world.PiecesAt(member) is { } pieces)
                lifted.Pieces.Add(BodyPiece.OfPieces(offset, pieces, _items));
            else
                lifted.Pieces.Add(new BodyPiece(offset, _world.GetBlock(member)));
            SetBlock(member, 0);
        }
        _bodies[lifted.Id] = lifted;
        Hold(player, lifted, new BlockPos(0, 0, 0));
    }

    /// <summary>The bodies a player may stand on: all but the one they hold; null where there are none.</summary>
    private List<MovingBody>? StandOn(Player player) =>
        _bodies.Count == 0 ? null : [.. _bodies.Values.Where(b => b.Holder != player.Name)];

    private void Hold(Player player, MovingBody body, BlockPos offset)
    {
        body.Holder = player.Name;
        body.HeldAt = (new Vector3(offset.X, offset.Y, offset.Z) + new Vector3(0.5f)) * 0.5f;
        body.HeldTurn = MovingBody.Wrap(body.Heading - player.Input.Yaw);
        body.Resting = false;
        Broadcast(BodyMessage.Of(body, _tick, _blocks).Write);
    }

    /// <summary>Bodies held are drawn by the hand toward a metre before the holder; one let go slides to rest on the
    /// ground under it. Each move goes out every few ticks, with the weight the holder feels.</summary>
    private void StepBodies(float seconds)
    {
        foreach (var body in _bodies.Values)
        {
            var holder = body.Holder is { } name ? _players.Values.FirstOrDefault(p => p.Name == name && p.Vitals.State == LifeState.Alive) : null;
            if (body.Holder is not null && holder is null)
            {
                body.Holder = null;
                Broadcast(BodyMessage.Of(body, _tick, _blocks).Write);
            }
            if (holder is null && body.Resting)
                continue;

            var mass = body.MassKg(_blocks);
            HandDrive? hand = null;
            if (holder is not null)
            {
                var (drive, off) = CartMotion.HandOf(body, body.HeldAt, body.HeldTurn, holder.Body.Position, holder.Input.Yaw,
                    holder.Body.Velocity, 0, mass);
                if (off > MechanismRules.HoldersReachM)
                {
                    body.Holder = null;
                    Broadcast(BodyMessage.Of(body, _tick, _blocks).Write);
                }
                else
                    hand = drive;
            }

            var riders = _players.Values.Where(p => p.Name != body.Holder && BodyMotion.Riding(p.Body, body)).ToList();
            var ridersKg = riders.Sum(p => MechanismRules.PersonKg + p.Inventory.TotalKg);
            var (wasAt, wasHeading) = (body.Position, body.Heading);
            var ground = CartMotion.GroundOf(body, _world, _blocks, ridersKg);
            var step = CartMotion.Step(body, ground, [], hand,
                [.. riders.Select(p => (p.Body.Position, MechanismRules.PersonKg + p.Inventory.TotalKg))], _blocks, seconds);
            body.Velocity = step.Velocity;
            body.Spin = step.Spin;
            CartMotion.Travel(body, seconds, _world, _blocks, _parts.ContainsKey, [], [], ridersKg);
            foreach (var rider in riders)
                BodyMotion.Carry(rider.Body, wasAt, wasHeading, body.Position, body.Heading, _world, [.. _bodies.Values.Where(b => b != body)]);
            body.Resting = hand is null && step.Still;
            if (body.Resting)
                body.Velocity = Vector3.Zero;
            Broadcast(BodyMoveMessage.Of(body, _tick, hand is null ? 0 : step.HandN / MechanismRules.Gravity).Write);
        }
    }

    private (MovingBody Body, MechanismPart Part)? BodyPartAt(Player player, int id, BlockPos offset) =>
        _bodies.TryGetValue(id, out var body) && body.Parts.FirstOrDefault(p => p.Offset == offset) is { Part: { } part }
        && Vector3.Distance(player.Body.EyePosition, body.MiddleOf(offset)) <= Protocol.MaxReachMeters + 0.5f
            ? (body, part) : null;

    /// <summary>A carried item used on a body's part: what lays as a block fills its box or hopper, grease greases its pin.</summary>
    private void UseOnBody(Player player, BodyUseMessage use)
    {
        if (BodyPartAt(player, use.Body, use.Offset) is not var (body, part) || !_items.Contains(use.Item))
            return;
        var type = _items[use.Item];
        if (part.Kind is PartKind.Box or PartKind.WeightBox or PartKind.Hopper && type.PlaceAs is { } placeAs && _blocks.Contains(placeAs))
        {
            var holds = part.Kind == PartKind.Hopper ? MechanismRules.HopperKg : MechanismRules.WeightBoxKg;
            var taken = player.Inventory.Remove(use.Item, Math.Min(Math.Min(_blocks.ByKey(placeAs).MassKg, player.Inventory.MassOf(use.Item)), holds - part.Contents.TotalKg));
            if (taken.MassKg <= 0)
                return;
            part.Contents.Add(use.Item, taken.MassKg, taken.MineralKg);
        }
        else if (MechanismParts.Turns(part.Kind) && MechanismParts.Greases.Contains(use.Item) && !part.Greased
                 && player.Inventory.MassOf(use.Item) >= MechanismRules.GreaseKg - 1e-9)
        {
            player.Inventory.Remove(use.Item, MechanismRules.GreaseKg);
            part.Greased = true;
        }
        else
            return;
        Broadcast(BodyMessage.Of(body, _tick, _blocks).Write);
        SendInventory(player);
    }

    /// <summary>E at a body's part: a ratchet's pawl lifted or dropped, a box or hopper tipped out beside it.</summary>
    private void WorkBodyPart(Player player, int id, BlockPos offset)
    {
        if (BodyPartAt(player, id, offset) is not var (body, part))
            return;
        if (part.Kind is PartKind.Ratchet or PartKind.Pawl)
            part.Raised = !part.Raised;
        else if (part.Kind is PartKind.Box or PartKind.WeightBox or PartKind.Hopper && part.Contents.TotalKg > 0)
        {
            AddRemains(body.MiddleOf(offset), player.Name, true, [.. part.Contents.Entries.Select(e => (e.Item, (float)e.Stack.MassKg))]);
            part.Contents.Clear();
        }
        else
            return;
        Broadcast(BodyMessage.Of(body, _tick, _blocks).Write);
    }
}
