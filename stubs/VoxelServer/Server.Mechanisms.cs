// A stand-in for the voxel game's server, which is not in the code: mechanism parts, belts, ropes and pull cords,
// cranks, clutches, ratchets, hoppers and the tail's collecting, and the electrical fixtures, run by Core's
// Drivetrain, MechanismSolver, BeltCarrying and CircuitSolver.
using System.Numerics;
using Brarato.Core.Blueprints;
using Brarato.Core.Circuits;
using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Net;
using LiteNetLib.Utils;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    /// <summary>Mechanisms are stepped at Core's step, six ticks.</summary>
    private static readonly int MechanismEveryTicks = (int)Math.Round(MechanismRules.StepSeconds * Protocol.TickRate);

    /// <summary>A crank keeps turning this long after the last turn its worker sent (the client sends one every 0.25 s).</summary>
    private const double CrankHeldSeconds = 0.4;

    private readonly Dictionary<BlockPos, MechanismPart> _parts = new();
    private readonly Dictionary<int, Belt> _belts = new();
    private readonly Dictionary<int, Rope> _ropes = new();
    private readonly Dictionary<BlockPos, Fixture> _fixtures = new();
    private readonly Dictionary<int, BeltMessage> _beltsTold = new();
    private readonly CircuitSolver _circuits = new(ElementTable.LoadDefault());
    private int _nextBelt = 1, _nextRope = 1;

    private void OtherMechanism(Player player, MessageType type, NetDataReader reader)
    {
        switch (type)
        {
            case MessageType.LayBelt: LayBelt(player, LayBeltMessage.Read(reader)); break;
            case MessageType.LayRope: LayRope(player, LayRopeMessage.Read(reader)); break;
            case MessageType.HaulerAction: HaulerAction(player, HaulerActionMessage.Read(reader)); break;
            case MessageType.BodyUse: UseOnBody(player, BodyUseMessage.Read(reader)); break;
        }
    }

    /// <summary>The parts, belts, ropes and fixtures there are, for one who joins.</summary>
    private void SendMechanisms(Player player)
    {
        foreach (var part in _parts.Values)
            Send(player, MechanismPartMessage.Of(part).Write, 0);
        foreach (var belt in _belts.Values)
            Send(player, BeltMessage.Of(belt).Write, 0);
        foreach (var rope in _ropes.Values)
            Send(player, RopeMessage.Of(rope).Write, 0);
        foreach (var fixture in _fixtures.Values)
            Send(player, FixtureMessage.Of(fixture).Write, 0);
        foreach (var hauler in _haulers.Values)
            Send(player, HaulerMessageOf(hauler).Write, 0);
        foreach (var body in _bodies.Values)
            Send(player, BodyMessage.Of(body, _tick, _blocks).Write, 0);
    }

    private MechanismPart? PartAt(BlockPos at) => _parts.GetValueOrDefault(at);

    private Belt? BeltOn(BlockPos at) => _belts.Values.FirstOrDefault(b => b.Loop.Contains(at));

    private Rope? RopeOn(BlockPos at) => _ropes.Values.FirstOrDefault(r => r.Drum == at);

    private bool Roped(BlockPos at) => _ropes.Values.Any(r => r.Drum == at || r.Pulleys.Contains(at));

    /// <summary>What UseItem does with parts, fixtures, fills of boxes and hoppers and grease; false when it isn't one of those.</summary>
    private bool UseOnMechanism(Player player, UseItemMessage use)
    {
        var type = _items[use.Item];
        if (MechanismParts.KindOf(_items, use.Item) != PartKind.None)
            PlacePart(player, use.Item, use.Target);
        else if (type.Fixture is not null)
            PlaceFixture(player, use.Item, use.Target);
        else if (PartAt(use.Target) is { Kind: PartKind.Box or PartKind.WeightBox or PartKind.Hopper } box && type.PlaceAs is not null)
            FillBox(player, box, use.Item);
        else if (PartAt(use.Target) is { } turning && MechanismParts.Turns(turning.Kind) && MechanismParts.Greases.Contains(use.Item))
            Grease(player, turning, use.Item);
        else if (Hauling.BarrowMaterials(use.Item) is not null || type.Hauler is not null)
            SetDownBarrow(player, use.Item, use.Target);
        else
            return false;
        return true;
    }

    /// <summary>A part set in an open space: a turning part on a pin held by something solid or a turning part on its
    /// axle, a crank or ratchet beside a wheel on its axle, a box or hopper beside a wheel.</summary>
    private void PlacePart(Player player, string item, BlockPos at)
    {
        var kind = MechanismParts.KindOf(_items, item);
        if (!InReach(player, at) || !_blocks.IsOpen(_world.GetBlock(at)) || _parts.ContainsKey(at) || _fixtures.ContainsKey(at) || Overlaps(at)
            || player.Inventory.MassOf(item) < _items[item].UnitKg - 1e-6)
        {
            Send(player, new NoticeMessage("There's no room for it there.").Write, 0);
            return;
        }

        int axis;
        string? why = null;
        if (MechanismParts.Turns(kind) || kind == PartKind.Clutch)
        {
            var beside = Enumerable.Range(0, 3).SelectMany(a => new[] { -1, 1 }.Select(s => PartAt(Step(at, a, s)))
                    .Where(p => p is not null && p.Axis == a && (MechanismParts.Turns(p.Kind) || p.Kind == PartKind.Clutch)))
                .FirstOrDefault();
            axis = beside?.Axis ?? (player.Body.Crouching && MechanismParts.WheelForCrank(at, PartAt) is null ? 1 : MechanismRules.AxleFor(player.Input.Yaw));
            if (!PinHeld(at, axis))
                why = FormattableString.Invariant($"Here nothing would hold it: it needs something solid beside its pin, or a held wheel on its axle within {2f:0.#} m.");
        }
        else if (kind is PartKind.Crank or PartKind.Pawl or PartKind.Ratchet)
        {
            var wheel = MechanismParts.WheelForCrank(at, PartAt);
            axis = wheel?.Axis ?? 0;
            if (wheel is null)
                why = "It's set beside a wheel, on its axle.";
        }
        else
        {
            axis = MechanismRules.AxleFor(player.Input.Yaw);
            if ((kind == PartKind.Hopper ? MechanismParts.WheelForHopper(at, PartAt) : MechanismParts.WheelForBox(at, PartAt)) is null)
                why = kind == PartKind.Hopper ? "A hopper stands beside a wheel, to pour onto the belt there." : "It hangs beside a wheel.";
        }

        if (why is not null)
        {
            Send(player, new NoticeMessage(why).Write, 0);
            return;
        }

        player.Inventory.Remove(item, _items[item].UnitKg);
        var part = MechanismParts.Part(_items, at, item, axis, player.Name)!;
        _parts[at] = part;
        var block = MechanismParts.BlockKey(kind);
        if (_blocks.Contains(block))
            SetBlock(at, _blocks.Id(block));
        Broadcast(MechanismPartMessage.Of(part).Write);
        SendInventory(player);
    }

    private static BlockPos Step(BlockPos at, int axis, int sign) =>
        at.Offset(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);

    /// <summary>Something solid beside the pin, or a turning part on its axle within four blocks (2 m).</summary>
    private bool PinHeld(BlockPos at, int axis) =>
        new[] { -1, 1 }.Any(sign => _world.IsSolid(Step(at, axis, sign))
            || Enumerable.Range(1, 4).Any(k => PartAt(Step(at, axis, sign * k)) is { } p && MechanismParts.Turns(p.Kind) && p.Axis == axis));

    /// <summary>A block's worth of what the carried item lays as goes into a box or hopper, up to what it holds.</summary>
    private void FillBox(Player player, MechanismPart box, string item)
    {
        if (!InReach(player, box.Position))
            return;
        var holds = box.Kind == PartKind.Hopper ? MechanismRules.HopperKg : MechanismRules.WeightBoxKg;
        var blockKg = _blocks.Contains(_items[item].PlaceAs!) ? _blocks.ByKey(_items[item].PlaceAs!).MassKg : 0;
        var taken = player.Inventory.Remove(item, Math.Min(Math.Min(blockKg, player.Inventory.MassOf(item)), holds - box.Contents.TotalKg));
        if (taken.MassKg <= 0)
        {
            Send(player, new NoticeMessage(FormattableString.Invariant($"It's full: it holds {holds:#,0} kg.")).Write, 0);
            return;
        }
        box.Contents.Add(item, taken.MassKg, taken.MineralKg);
        Broadcast(MechanismPartMessage.Of(box).Write);
        SendInventory(player);
    }

    private void Grease(Player player, MechanismPart part, string item)
    {
        if (!InReach(player, part.Position) || part.Greased || player.Inventory.MassOf(item) < MechanismRules.GreaseKg - 1e-9)
            return;
        player.Inventory.Remove(item, MechanismRules.GreaseKg);
        part.Greased = true;
        Broadcast(MechanismPartMessage.Of(part).Write);
        SendInventory(player);
    }

    /// <summary>Lays a belt round wheels in one upright plane, taking the lengths it needs beyond those it already has.</summary>
    private void LayBelt(Player player, LayBeltMessage lay)
    {
        if (!_items.Contains(lay.Item) || _items[lay.Item].Belt is null)
            return;
        var type = _items[lay.Item];
        var wheels = lay.Wheels.Select(PartAt).ToList();
        if (wheels.Any(w => w is not { Kind: PartKind.Wheel }) || lay.Wheels.Distinct().Count() != lay.Wheels.Count)
        {
            Send(player, new NoticeMessage("A belt runs only on wheels set on their pins.").Write, 0);
            return;
        }

        int axis = wheels[0]!.Axis;
        int Plane(BlockPos p) => axis == 0 ? p.X : p.Z;
        if (axis == 1 || wheels.Any(w => w!.Axis != axis || Plane(w.Position) != Plane(wheels[0]!.Position)))
        {
            Send(player, new NoticeMessage("A belt only runs on wheels in one upright plane, their axles all the same way.").Write, 0);
            return;
        }

        var existing = lay.Wheels.Select(BeltOn).Where(b => b is not null).Distinct().ToList();
        if (existing.Count > 1 || existing.FirstOrDefault() is { } other && (other.Item != lay.Item || !string.Equals(other.Owner, player.Name, StringComparison.OrdinalIgnoreCase)))
        {
            Send(player, new NoticeMessage("That wheel carries another belt.").Write, 0);
            return;
        }

        var old = existing.FirstOrDefault();
        var belt = new Belt(old?.Id ?? _nextBelt, type, player.Name);
        bool Laid(bool back) => belt.Lay(axis, BeltHelpers.Order(wheels.Count, back).Select(i => (lay.Wheels[i], wheels[i]!.RadiusM)).ToList());
        if (!Laid(lay.Back) && !Laid(!lay.Back))
        {
            Send(player, new NoticeMessage("A belt can't run round those wheels in that order.").Write, 0);
            return;
        }
        if (belt.LoopM > MechanismRules.MaxBeltM || BeltHelpers.FirstInTheGround(belt.Path, _world.IsSolid) is not null)
        {
            Send(player, new NoticeMessage(belt.LoopM > MechanismRules.MaxBeltM
                ? FormattableString.Invariant($"A belt is no more than {MechanismRules.MaxBeltM:0} m round.")
                : "The belt would run into the ground.").Write, 0);
            return;
        }

        int needed = belt.LengthsFor(belt.LoopM), more = needed - (old?.Lengths ?? 0);
        int carried = (int)Math.Floor(player.Inventory.MassOf(lay.Item) / type.UnitKg + 1e-6);
        if (more > carried)
        {
            Send(player, new NoticeMessage($"That takes {more} lengths of belt; you carry {carried}.").Write, 0);
            return;
        }

        if (more > 0)
            player.Inventory.Remove(lay.Item, more * type.UnitKg);
        else if (more < 0)
            player.Inventory.Add(lay.Item, -more * type.UnitKg);
        belt.Lengths = needed;
        belt.Collect = old?.Collect ?? CollectFilter.Off;
        if (old is null)
            _nextBelt++;
        _belts[belt.Id] = belt;
        TellBelt(belt, force: true);
        SendInventory(player);
    }

    /// <summary>Lays a rope off a drum over wheels as pulleys to a block it's tied to, or ties a pull cord to a clutch's
    /// lever, hanging over an edge.</summary>
    private void LayRope(Player player, LayRopeMessage lay)
    {
        if (!_items.Contains(lay.Item) || _items[lay.Item].Rope is not { } info)
            return;
        var type = _items[lay.Item];
        int carried = (int)Math.Floor(player.Inventory.MassOf(lay.Item) / type.UnitKg + 1e-6);
        var drum = PartAt(lay.Drum);

        if (drum is { Kind: PartKind.Clutch, Cord: null })
        {
            if (lay.Tie == lay.Drum || !_world.IsSolid(lay.Tie) && PartAt(lay.Tie) is not { Kind: PartKind.Wheel }
                || PullCord.Hang(lay.Drum, lay.Tie, p => _world.IsSolid(p)) is not { } hang)
            {
                Send(player, new NoticeMessage("A pull cord is laid over the edge of something solid, with open space beyond it.").Write, 0);
                return;
            }
            var cord = new PullCord(lay.Tie, hang.WayX, hang.WayZ, 0, lay.Item, hang.DropM);
            int lengths = PullCord.LengthsFor(cord.LengthM(lay.Drum), info.LengthM);
            if (lengths > carried)
            {
                Send(player, new NoticeMessage($"That takes {lengths} lengths of rope; you carry {carried}.").Write, 0);
                return;
            }
            player.Inventory.Remove(lay.Item, lengths * type.UnitKg);
            drum.Cord = cord with { Lengths = lengths };
            Broadcast(MechanismPartMessage.Of(drum).Write);
            SendInventory(player);
            return;
        }

        if (drum is not { Kind: PartKind.Drum } || Roped(lay.Drum))
        {
            Send(player, new NoticeMessage(drum is { Kind: PartKind.Drum } ? "That drum already carries a rope." : "A rope is laid from a drum set on its pin.").Write, 0);
            return;
        }
        var pulleys = lay.Pulleys.Select(PartAt).ToList();
        if (pulleys.Any(p => p is not { Kind: PartKind.Wheel }) || lay.Pulleys.Any(Roped) || lay.TieBody != 0)
        {
            Send(player, new NoticeMessage(lay.TieBody != 0 ? NoBodies : "A rope runs over wheels set on their pins that carry no other rope.").Write, 0);
            return;
        }

        var plan = BodyFinder.Find(lay.Tie, p => _blocks[_world.GetBlock(p)], PartAt,
            p => _ropes.Values.Any(r => r.TieBody == 0 && r.TieBlock == p), _ => false);
        if (plan.Refusal == BodyFinder.Unmoving)
        {
            Send(player, new NoticeMessage(plan.Refusal).Write, 0);
            return;
        }

        var rope = new Rope(_nextRope, type, player.Name);
        if (!rope.Lay((lay.Drum, drum.RadiusM, drum.Axis), pulleys.Select(p => (p!.Position, p.RadiusM, p.Axis)).ToList(), TurnedBox.OfCell(lay.Tie)))
        {
            Send(player, new NoticeMessage("The rope can't be laid that way: the pulleys are too close, or it would wrap too far round one.").Write, 0);
            return;
        }
        if (rope.Path.RunsIntoTheGround(_world.IsSolid, rope.TieAt, [lay.Drum, .. lay.Pulleys, lay.Tie]) is not null)
        {
            Send(player, new NoticeMessage("The rope would run through something solid on its way: lay it over a pulley clear of it.").Write, 0);
            return;
        }
        int needed = rope.LengthsFor(rope.OutM);
        if (needed > carried)
        {
            Send(player, new NoticeMessage($"That takes {needed} lengths of rope; you carry {carried}.").Write, 0);
            return;
        }

        player.Inventory.Remove(lay.Item, needed * type.UnitKg);
        rope.Lengths = needed;
        rope.TieBlock = lay.Tie;
        rope.Caught = true;
        _ropes[_nextRope++] = rope;
        Broadcast(RopeMessage.Of(rope).Write);
        SendInventory(player);
        if (plan.Refusal is { } wontLift)
            Send(player, new NoticeMessage(wontLift).Write, 0);
    }

    /// <summary>E at a crank, a clutch or ratchet, a pull cord, a belt's tail or its hopper, or a lever; false for anything else.</summary>
    private bool MechanismInteract(Player player, InteractMessage interact)
    {
        switch (interact.Target)
        {
            case InteractTarget.Crank when PartAt(interact.Block) is { Kind: PartKind.Crank } crank && InReach(player, interact.Block):
                bool fresh = crank.TurnedBy != player.Name;
                if (crank.TurnedBy is { } other && other != player.Name && crank.TurnSeconds > 0)
                    return true;
                crank.TurnedBy = player.Name;
                crank.TurnSeconds = CrankHeldSeconds;
                if (fresh)
                    Broadcast(MechanismPartMessage.Of(crank).Write);
                return true;
            case InteractTarget.Throw when PartAt(interact.Block) is { } part && InReach(player, interact.Block):
                Throw(part);
                return true;
            case InteractTarget.Cord when PartAt(interact.Block) is { Cord: { } cord } clutch
                                        && Vector3.Distance(player.Body.EyePosition, cord.Nearest(clutch.Position, player.Body.EyePosition)) <= Protocol.MaxReachMeters + 0.5f:
                Throw(clutch);
                return true;
            case InteractTarget.Tail:
                SetCollect(player, interact.Block, (CollectFilter)interact.Id);
                return true;
            case InteractTarget.Hopper when PartAt(interact.Block) is { Kind: PartKind.Hopper } hopper && InReach(player, interact.Block):
                hopper.Gate = Math.Clamp(interact.Id, 0, MechanismRules.GateQuarters);
                Broadcast(MechanismPartMessage.Of(hopper).Write);
                return true;
            case InteractTarget.Fixture when _fixtures.TryGetValue(interact.Block, out var lever) && InReach(player, interact.Block)
                                            && lever.Kind is FixtureKind.Lever or FixtureKind.Switch:
                lever.On = !lever.On;
                SolveCircuits(0);
                return true;
            case InteractTarget.Cart:
                TakeHold(player, interact.Id, interact.Block);
                return true;
            case InteractTarget.CartPart:
                WorkBodyPart(player, interact.Id, interact.Block);
                return true;
        }
        return false;
    }

    /// <summary>A clutch thrown in or out, a ratchet's pawl lifted or dropped.</summary>
    private void Throw(MechanismPart part)
    {
        if (part.Kind == PartKind.Clutch)
            part.Engaged = !part.Engaged;
        else if (part.Kind is PartKind.Ratchet or PartKind.Pawl or PartKind.WindingRoller)
            part.Raised = !part.Raised;
        else
            return;
        Broadcast(MechanismPartMessage.Of(part).Write);
    }

    /// <summary>Only the belt's owner sets what its tail collects.</summary>
    private void SetCollect(Player player, BlockPos at, CollectFilter filter)
    {
        var tail = PartAt(at) is { Kind: PartKind.Hopper } && MechanismParts.WheelForHopper(at, PartAt) is { } fed ? fed.Position : at;
        if (_belts.Values.FirstOrDefault(b => b.Loop.Count > 0 && b.Loop[0] == tail) is not { } belt || !Enum.IsDefined(filter))
            return;
        if (!string.Equals(belt.Owner, player.Name, StringComparison.OrdinalIgnoreCase))
        {
            Send(player, new NoticeMessage($"Only {belt.Owner}, who laid it, sets what it takes.").Write, 0);
            return;
        }
        belt.Collect = filter;
        TellBelt(belt, force: true);
    }

    /// <summary>What a hauler held collecting, or the tail of a collecting belt, takes of what is mined.</summary>
    private double Collected(Player player, BlockPos mined, string item, double kg)
    {
        var taken = HaulerTakes(player, mined, item, kg);
        return taken > 0 ? taken : TailTakes(player, mined, item, kg);
    }

    /// <summary>What the owner of a collecting belt mines within 5 m of its tail goes onto the belt there (or into the
    /// hopper feeding it), as far as it has room and the filter takes it; the kilograms it took.</summary>
    private double TailTakes(Player player, BlockPos mined, string item, double kg)
    {
        var type = _items.Contains(item) ? _items[item] : null;
        foreach (var belt in _belts.Values.Where(b => b.Collect != CollectFilter.Off && b.Loop.Count > 0
                     && string.Equals(b.Owner, player.Name, StringComparison.OrdinalIgnoreCase)))
        {
            var tail = belt.Loop[0];
            bool valuable = type is { Kind: ItemKind.Ore or ItemKind.Metal } || type?.Mineral is not null;
            if (belt.Collect == CollectFilter.Valuables && !valuable || belt.Collect == CollectFilter.Waste && valuable
                || Vector3.Distance(Centre(mined), Centre(tail)) > MechanismRules.CollectMetres)
                continue;
            var hopper = Fixture.Directions.Select(d => PartAt(tail.Offset(d.DX, d.DY, d.DZ)))
                .FirstOrDefault(p => p is { Kind: PartKind.Hopper } && MechanismParts.WheelForHopper(p.Position, PartAt) == PartAt(tail));
            var taken = Math.Min(kg, hopper is not null ? MechanismRules.HopperKg - hopper.Contents.TotalKg : BeltCarrying.RoomAtTail(belt));
            if (taken <= 1e-6)
                continue;
            if (hopper is not null)
            {
                hopper.Contents.Add(item, taken);
                Broadcast(MechanismPartMessage.Of(hopper).Write);
            }
            else
            {
                BeltCarrying.Add(belt, BeltCarrying.TailSpotM, item, taken, 0);
                TellBelt(belt, force: true);
            }
            return taken;
        }
        return 0;
    }

    /// <summary>Electrical fixtures: a battery comes charged; each fixture takes the axis across the way the player faces.</summary>
    private void PlaceFixture(Player player, string item, BlockPos at)
    {
        if (!Enum.TryParse<FixtureKind>(_items[item].Fixture, true, out var kind) || kind == FixtureKind.None)
            return;
        if (!InReach(player, at) || !_blocks.IsOpen(_world.GetBlock(at)) || _parts.ContainsKey(at) || _fixtures.ContainsKey(at) || Overlaps(at))
        {
            Send(player, new NoticeMessage("There's no room for it there.").Write, 0);
            return;
        }
        player.Inventory.Remove(item, _items[item].UnitKg);
        var material = _items[item].MadeOf is { } madeOf && _items.Contains(madeOf) ? _items[madeOf].Formula : null;
        _fixtures[at] = new Fixture(at, kind, item, material, MechanismRules.AxleFor(player.Input.Yaw))
        {
            ChargeWh = kind == FixtureKind.Battery ? CircuitSolver.BatteryWh : 0,
        };
        Broadcast(FixtureMessage.Of(_fixtures[at]).Write);
        SolveCircuits(0);
        SendInventory(player);
    }

    /// <summary>Solves the circuits and tells whatever changed that anyone sees: on, lit, closed.</summary>
    private void SolveCircuits(double seconds)
    {
        if (_fixtures.Count == 0)
            return;
        var before = _fixtures.Values.ToDictionary(f => f.Position, FixtureMessage.Of);
        _circuits.Solve(_fixtures, seconds);
        foreach (var fixture in _fixtures.Values)
        {
            var now = FixtureMessage.Of(fixture);
            var was = before[fixture.Position];
            if (now.On != was.On || now.Closed != was.Closed || Math.Abs(now.Brightness - was.Brightness) > 0.01f
                || Math.Abs(now.Volts - was.Volts) > 0.05f || seconds == 0)
                Broadcast(now.Write);
        }
    }

    /// <summary>One step of every drivetrain: the cranks being turned push, belts carry what lies on them and pour from
    /// their hoppers, and the worker pays in food for the work the crank took.</summary>
    private void StepMechanisms()
    {
        double seconds = MechanismEveryTicks * (double)Protocol.TickSeconds;
        StepHaulers(seconds);
        StepBodies((float)seconds);
        if (_tick % StationEveryTicks < MechanismEveryTicks)
            SolveCircuits(StationEveryTicks * (double)Protocol.TickSeconds);
        if (_parts.Count == 0)
            return;

        var turning = new HashSet<MechanismPart>();
        foreach (var crank in _parts.Values.Where(p => p.Kind == PartKind.Crank && p.TurnedBy is not null))
        {
            crank.TurnSeconds -= seconds;
            if (crank.TurnSeconds > 0 && _players.Values.Any(p => p.Name == crank.TurnedBy && p.Vitals.State == LifeState.Alive))
            {
                turning.Add(crank);
                continue;
            }
            crank.TurnedBy = null;
            crank.TurnSeconds = 0;
            Broadcast(MechanismPartMessage.Of(crank).Write);
        }

        foreach (var wheel in _parts.Values.Where(p => p.Kind == PartKind.WaterWheel))
            InStream(wheel);
        foreach (var train in Drivetrain.AssembleAll(_parts.Values, _belts.Values, PartAt, BeltOn, RopeOn))
        {
            var step = MechanismSolver.Step(train, turning, seconds);
            foreach (var turn in step.Cranks.Where(c => c.WorkJ > 0))
                if (_players.Values.FirstOrDefault(p => p.Name == turn.Crank.TurnedBy) is { } worker)
                    worker.Vitals.FoodKj = Math.Max(0, worker.Vitals.FoodKj - MechanismRules.FoodJ(turn.WorkJ, seconds) / 1000);
            foreach (var rope in step.Hoists.Select(h => h.Rope).Where(r => r.SpeedMps != 0))
            {
                rope.OutM = Math.Clamp(rope.OutM + rope.SpeedMps * seconds, 0, rope.TotalM);
                rope.RunOut = rope.OutM >= rope.TotalM - 1e-9;
                Broadcast(RopeMessage.Of(rope).Write);
            }
        }

        foreach (var wheel in _parts.Values.Where(p => p.Kind == PartKind.WaterWheel))
            if (_wheelsTold.GetValueOrDefault(wheel.Position) != MechanismPartMessage.Of(wheel))
                Broadcast((_wheelsTold[wheel.Position] = MechanismPartMessage.Of(wheel)).Write);

        foreach (var belt in _belts.Values)
            Carry(belt, seconds);
    }

    /// <summary>Hoppers beside the tail pour as the belt runs; what comes off the head or spills lies where it fell.</summary>
    private void Carry(Belt belt, double seconds)
    {
        bool changed = false;
        if (belt.SpeedMps > MechanismRules.StillMps && belt.Loop.Count > 0)
        {
            var tail = PartAt(belt.Loop[0]);
            foreach (var hopper in _parts.Values.Where(p => p.Kind == PartKind.Hopper && p.Contents.TotalKg > 0
                                                         && MechanismParts.WheelForHopper(p.Position, PartAt) == tail).ToList())
                if (BeltCarrying.Pour(belt, BeltCarrying.TailSpotM, hopper) > 0)
                {
                    Broadcast(MechanismPartMessage.Of(hopper).Write);
                    changed = true;
                }
        }

        var off = BeltCarrying.Advance(belt, belt.SpeedMps, seconds, belt.Buried);
        foreach (var lot in off.Thrown.Concat(off.Spilled))
        {
            AddRemains(lot.Point, belt.Owner, true, [(lot.Lot.Item, (float)lot.Lot.Kg)]);
            changed = true;
        }
        TellBelt(belt, changed);
    }

    /// <summary>A belt goes out when it changes: its speed, its flags, what it carries, at most twice a second while it runs.</summary>
    private void TellBelt(Belt belt, bool force)
    {
        var now = BeltMessage.Of(belt);
        var was = _beltsTold.GetValueOrDefault(belt.Id);
        bool running = Math.Abs(now.SpeedMps) > MechanismRules.StillMps;
        if (!force && was is not null && was.Flags == now.Flags && was.Collect == now.Collect
            && (running ? _tick % (Protocol.TickRate / 2) >= MechanismEveryTicks : Math.Abs(was.SpeedMps) <= MechanismRules.StillMps))
            return;
        _beltsTold[belt.Id] = now;
        Broadcast(now.Write);
    }

    /// <summary>Mining away a part's block gives the part back, with what it holds; its belt, rope or cord goes with it.</summary>
    private bool TakePart(Player player, BlockPos at)
    {
        if (!_parts.Remove(at, out var part))
            return false;
        player.Inventory.Add(part.Item, _items[part.Item].UnitKg);
        foreach (var (item, stack) in part.Contents.Entries)
            player.Inventory.Add(item, stack.MassKg, stack.MineralKg);
        if (part.Cord is { } cord && _items.Contains(cord.Item))
            player.Inventory.Add(cord.Item, cord.Lengths * _items[cord.Item].UnitKg);
        foreach (var belt in _belts.Values.Where(b => b.Loop.Contains(at)).ToList())
        {
            _belts.Remove(belt.Id);
            _beltsTold.Remove(belt.Id);
            player.Inventory.Add(belt.Item, belt.Lengths * belt.UnitKg);
            Broadcast(BeltMessage.GoneMessage(belt.Id).Write);
        }
        foreach (var (id, rope) in _ropes.Where(r => r.Value.Drum == at || r.Value.Pulleys.Contains(at)).ToList())
        {
            _ropes.Remove(id);
            player.Inventory.Add(rope.Item, rope.MassKg);
            Broadcast(RopeMessage.GoneMessage(id).Write);
        }
        Broadcast(MechanismPartMessage.Gone(at).Write);
        SetBlock(at, 0);
        SendInventory(player);
        return true;
    }

    private const string NoBodies = "A rope is tied here to a block, not to what is lifted or carried.";

}
