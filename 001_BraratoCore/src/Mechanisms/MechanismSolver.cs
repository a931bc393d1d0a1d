using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brarato.Core.Mechanisms;

public static class MechanismSolver
{
    extension((MechanismPart, AxleLine Line, MechanismPart) on)
    {
        private AxleLine Axle => on.Line;
    }

    extension((MechanismPart, AxleLine Line) on)
    {
        private AxleLine Axle => on.Line;
    }

    enum Settled { Moving, Eased, Held }
    readonly record struct Speed(double X, Settled How)
    {
        /// <summary>
        /// A held node has no drag direction, and its Way is forward. A moving speed of exactly 0
        /// has Way 0, so it has no drivers and every push passes whole.
        /// </summary>
        public double Drag => How == Settled.Held ? 0 : Sign(X);
        public int Way => How == Settled.Held ? 1 : Sign(X);
    }

    readonly record struct Node(bool IsBelt, int Index);

    const double StrainingMps = 0.25;
    const int Halvings = 50;
    const int MaxRounds = 4;

    static double Finite(double value) => double.IsFinite(value) ? value : 0;

    /// <summary>
    /// What a belt's loading asks, gathered once: the lift of its lots along the slope,
    /// the rolling drag of everything it carries, and the slack tension it is held at.
    /// Drag cares which way the ride moves, so it rides with the speed.
    /// </summary>
    sealed class BeltLoad
    {
        readonly double _heldN;
        readonly double _takeUpY;
        readonly Dictionary<MechanismPart, double> _wraps = new(ReferenceEqualityComparer.Instance);

        public BeltLoad(Mechanism mechanism)
        {
            Mechanism = mechanism;
            var belt = mechanism.Belt;
            var path = belt.Path;
            // Without a path or wheels the load stays zero. Returning here also keeps the Average
            // and Min calls below off an empty wheel list.
            if (path is null || mechanism.Wheels.Count == 0) return;

            for (var i = 0; i < mechanism.Wheels.Count && i < path.Arcs.Count; i++)
                _wraps[mechanism.Wheels[i]] = Math.Max(_wraps.GetValueOrDefault(mechanism.Wheels[i]), path.Arcs[i].Wrap);

            var gravity = 9.81;
            // Lift uses the slope clamped to 60° for a cleated belt and 28° otherwise; the carried
            // weight uses the unclamped slope.
            var cap = (belt.Cleated ? 60.0 : 28.0) * Math.PI / 180;
            double outside = 0, advance = 0;
            foreach (var lot in belt.Lots)
            {
                if (lot.Kg <= 0 || !double.IsFinite(lot.Kg)) continue;
                var slope = path.SlopeAt(lot.S);
                outside += lot.Kg * gravity * Math.Sin(Math.Clamp(slope, -cap, cap));
                advance += lot.Kg * Math.Cos(slope);
            }

            var rollign = mechanism.Wheels.Average(w => w.Greased ? 0.04 : 0.06);
            var weight = advance + path.LengthM * belt.KgPerMetre * path.MeanAbsCos + mechanism.Boxes.Sum(b => b.Item1.TotalKg);
            LiftN = outside;
            DragN = rollign * gravity * weight;

            /* Boxes on a wheel the belt wraps at least a quarter turn hang in the belt:
               half their weight is held in it, taken up from the lowest such wheel. */
            var hangers = mechanism.Boxes.Where(b => WrapAt(b.Wheel) >= Math.PI / 2).ToList();
            _heldN = hangers.Sum(b => b.Item1.TotalKg) * gravity / 2;
            // Without hanging boxes, the take-up sits at the lowest wheel.
            _takeUpY = (hangers.Count > 0 ? hangers.Select(b => b.Wheel) : mechanism.Wheels).Min(w => w.CentreM.Y);
        }

        public Mechanism Mechanism { get; }
        public double LiftN { get; }
        public double DragN { get; }

        /// <summary>
        /// Slack grows with the belt's weight above the take-up. At 0.5 kg/m, a wheel 4 m up adds
        /// 19.62 N to the held tension.
        /// </summary>
        public double SlackAt(MechanismPart wheel)
            => _heldN + Mechanism.Belt.KgPerMetre * 9.81 * Math.Max(0, wheel.CentreM.Y - _takeUpY);

        /// <summary>What a wheel's wrap can hold before it slips: the slack tension there,
        /// grown with the arc of belt in contact.</summary>
        public double GripAt(MechanismPart wheel)
            => SlackAt(wheel) * (MechanismRules.GripRatio(WrapAt(wheel)) - 1);

        /// <summary>
        /// A wheel the path does not wrap has wrap 0.
        /// </summary>
        double WrapAt(MechanismPart wheel) => _wraps.GetValueOrDefault(wheel);
    }

    /// <summary>One turn of the solver.</summary>
    sealed class Solution
    {
        readonly Drivetrain _d;
        readonly BeltLoad[] _loads;
        readonly double[] _grip;
        readonly List<(MechanismPart Crank, int Sense)>[] _turned;
        readonly List<MechanismPart>[] _water;          // water wheels on this line
        readonly List<int>[] _pawls;                    // the sense each pawl blocks
        readonly List<int>[] _ropes;                    // hoists wound on this line's drum
        readonly double[] _liftN, _holdN, _dragShare;
        readonly int[] _lineSources, _beltSources, _lineWay;
        readonly int _sources;
        readonly Speed[] _lineAt;
        readonly Speed[] _beltAt;
        readonly double[] _passed;
        readonly bool[] _slips;
        readonly Dictionary<MechanismPart, double> _given = new(ReferenceEqualityComparer.Instance);

        public Solution(Drivetrain drivetrain, IReadOnlyCollection<MechanismPart> turning)
        {
            _d = drivetrain;
            var lines = _d.Lines.Count;
            var belts = _d.Belts.Count;

            _loads = _d.Belts.Select(m => new BeltLoad(m)).ToArray();
            _grip = _d.Joints.Select(j => Finite(_loads[j.Belt].GripAt(j.Wheel))).ToArray();
            _turned = Enumerable.Range(0, lines).Select(_ => new List<(MechanismPart, int)>()).ToArray();
            _water = Enumerable.Range(0, lines).Select(_ => new List<MechanismPart>()).ToArray();
            _pawls = Enumerable.Range(0, lines).Select(_ => new List<int>()).ToArray();
            // Only cranks in turning push. Raised pawls are left out, and so are water wheels
            // without a positive finite dip and a nonzero finite flow.
            foreach (var c in _d.Cranks.Where(c => turning.Contains(c.Crank)))
                _turned[_d.LineIndex(c.Axle.Parts[0])].Add((c.Crank, _d.SenseOf(c.Crank)));
            foreach (var p in _d.Pawls.Where(p => !p.Pawl.Raised))
                _pawls[_d.LineIndex(p.Axle.Parts[0])].Add(_d.SenseOf(p.Pawl));
            foreach (var w in _d.WaterWheels.Where(w => w.Wheel.DipM > 0 && double.IsFinite(w.Wheel.DipM) && w.Wheel.FlowMps != 0 && double.IsFinite(w.Wheel.FlowMps)))
                _water[_d.LineIndex(w.Axle.Parts[0])].Add(w.Wheel);
            _ropes = Enumerable.Range(0, lines).Select(_ => new List<int>()).ToArray();

            _liftN = new double[_d.Hoists.Count];
            _holdN = new double[_d.Hoists.Count];
            _dragShare = new double[_d.Hoists.Count];
            for (var h = 0; h < _d.Hoists.Count; h++)
            {
                var rope = _d.Hoists[h].Rope;
                var i = _d.LineIndex(_d.Hoists[h].Drum);
                // A hoist whose drum is on no line keeps zero lift, hold and drag share, and joins
                // no line's ropes.
                if (i < 0) continue;

                var pull = Finite(Math.Max(0, rope.PullN));
                var free = Finite(rope.KgPerMetre * 9.81 * rope.FreeM);
                // A rope that asks no pull lifts nothing. When it asks, its free length adds its
                // own weight: 2 kg/m over 5 m adds 98.1 N.
                _liftN[h] = pull > 0 ? pull + Math.Max(0, free) : 0;
                // When no hold is given, the hold falls back to the pull. Both are floored at zero
                // and made finite.
                var hold = Finite(Math.Max(0, rope.HoldN ?? pull));
                _holdN[h] = pull > 0 || hold > 0 ? hold + Math.Max(0, free) : 0;

                var pulleys = _d.Hoists[h].Pulleys;
                // Stations count the drum as 0, so pulley k is looked up at station k + 1.
                _dragShare[h] = Finite(_d.Hoists[h].Path.DragShare(rope.TieAt, i => i - 1 < pulleys.Count && pulleys[i - 1].Greased));
                _ropes[i].Add(h);

                /* A caught or run-out rope acts as a pawl on its drum's line,
                   each against its own sense of winding. */
                var way = _d.Hoists[h].Path.WindSense;
                // Through Blocks, a caught rope stops its drum winding in and a run-out rope stops
                // it paying out.
                if (rope.Caught) _pawls[i].Add(-way);
                if (rope.RunOut) _pawls[i].Add(way);
            }

            _lineSources = new int[lines];
            _beltSources = new int[belts];
            _lineWay = new int[lines];
            _lineAt = new Speed[lines];
            _beltAt = new Speed[belts];
            _passed = new double[_d.Joints.Count];
            _slips = new bool[_d.Joints.Count];

            // CountSources reads the gathered cranks and water wheels, so it must run after them.
            // It fills the source counts and line ways that Lossy and Drives use.
            if (Root is { } r) _sources = CountSources(r).Count;
        }

        Node? Root => _d.RootIsBelt ? new Node(true, _d.RootBelt) : _d.Lines.Count > 0 ? new Node(false, 0) : null;

        public DrivetrainStep Run(double seconds)
        {
            // A jammed or oversize drivetrain, or one with no root, turns nothing.
            if (_d.Jammed || _d.TooBig || Root is not { } root) return Still(seconds);

            var cap = _d.Cap;
            for (var round = 0; round < MaxRounds; round++)
            {
                // Each round resets every speed to the root's and clears what passed and slipped,
                // because Allocate and TiedCap must read this round only.
                var settled = Settle(root, 0, cap);
                Array.Fill(_lineAt, settled);
                Array.Fill(_beltAt, settled);
                Array.Clear(_passed);
                Array.Clear(_slips);
                _given.Clear();
                Allocate(root, 0, settled);

                /* Eased against the cap: if every member still driving allows a higher
                   one, settle again with that cap. */
                var tied = TiedCap(root);
                // Another round runs only when the root eased against the cap and the members
                // still driving allow a cap higher by more than a 1e-12 share. At most MaxRounds
                // rounds run.
                if (settled.How != Settled.Eased || !double.IsFinite(tied) || tied <= cap * (1 + 1e-12)) break;
                cap = tied;
            }
            return Result(seconds);
        }

        /// <summary>The smallest budget on any member that is actually driving it.</summary>
        double TiedCap(Node node)
        {
            // The walk stops at slipping joints, so only members still driving this node bound the
            // cap.
            var cap = node.IsBelt ? _d.BeltRimCap[node.Index] : _d.LineRimCap[node.Index];
            foreach (var child in node.IsBelt ? _d.BeltChildren[node.Index] : _d.LineChildren[node.Index])
                if (!_slips[child])
                    cap = Math.Min(cap, TiedCap(node.IsBelt ? new Node(false, _d.Joints[child].Line) : new Node(true, _d.Joints[child].Belt)));
            return cap;
        }

        /// <summary>
        /// The rim speed where what is left over at this node just meets the target:
        /// eased at the cap, held at rest, or found by halving in between.
        /// </summary>
        Speed Settle(Node node, double target, double cap)
        {
            double Over(double x, int way) => Up(node, x, way, way) - target;

            double Bisect(double low, double high, int way)
            {
                // Fifty halvings shrink the bracket to cap / 2^50; with a cap of 2 that is about
                // 1.8e-15.
                for (var i = 0; i < Halvings; i++)
                {
                    var mid = (low + high) / 2;
                    if (Over(mid, way) > 0) low = mid; else high = mid;
                }
                return (low + high) / 2;
            }

            // Forward is tried first, then rest, then backward. Bisection keeps the half whose
            // surplus is still positive, so in each way the surplus must fall as the speed rises.
            if (Over(0, 1) > 0) return Over(cap, 1) >= 0 ? new(cap, Settled.Eased) : new(Bisect(0, cap, 1), Settled.Moving);
            if (Over(0, -1) >= 0) return new(0, Settled.Held);
            return Over(-cap, -1) <= 0 ? new(-cap, Settled.Eased) : new(Bisect(-cap, 0, -1), Settled.Moving);
        }

        /// <summary>Hand out what arrives at a settled node: every push across a joint is
        /// clamped to that joint's grip, the drivers share what is left after the rest, and
        /// a joint that cannot carry its push lets the node beyond it settle on its own.</summary>
        void Allocate(Node node, double passes, Speed at)
        {
            var way = at.How == Settled.Held ? 0 : Sign(at.X);
            var given = new List<(int Joint, MechanismPart? Wheel, double Push, double Clamped)>();

            double into;
            if (node.IsBelt)
            {
                _beltAt[node.Index] = at;
                into = passes + Load(node.Index, at.Drag);
                foreach (var joint in _d.BeltChildren[node.Index])
                {
                    var push = LineUp(_d.Joints[joint].Line, at.X, at.Drag, way);
                    given.Add((joint, null, push, MechanismSolver.Clamp(push, GripOf(joint))));
                }
            }
            else
            {
                var line = node.Index;
                _lineAt[line] = at;
                into = Unlossy(line, passes, at.Drag);
                foreach (var (crank, sense) in _turned[line])
                {
                    var push = CrankPush(line, sense, at.X);
                    given.Add((-1, crank, push, push));
                }
                foreach (var wheel in _water[line])
                {
                    var push = WaterPush(line, wheel, at.X);
                    given.Add((-1, wheel, push, push));
                }
                foreach (var h in _ropes[line])
                {
                    var push = RopePush(line, h, at.Drag, way);
                    given.Add((-1, _d.Hoists[h].Drum, push, push));
                }
                foreach (var joint in _d.LineChildren[line])
                {
                    var push = BeltUp(_d.Joints[joint].Belt, at.X, at.Drag, way);
                    given.Add((joint, null, push, MechanismSolver.Clamp(push, GripOf(joint))));
                }
            }

            // Drivers are the clamped pushes that agree with the node's way, and a held node
            // counts as forward. They share one fraction of what the node still needs after the
            // others: into 30, others -10 and drivers 80 give (30 + 10) / 80 = 0.5.
            var drive = given.Where(g => g.Clamped * at.Way > 0).Sum(g => g.Clamped);
            var crush = given.Where(g => !(g.Clamped * at.Way > 0)).Sum(g => g.Clamped);
            // With no driver the share is 0, and a non-finite quotient becomes 0 before it is
            // clamped to [0, 1].
            var share = drive != 0 ? Math.Clamp(Finite((into - crush) / drive), 0, 1) : 0;

            foreach (var (joint, wheel, push, clamped) in given)
            {
                var drives = clamped * at.Way > 0;
                var real = drives ? share * clamped : clamped;

                if (wheel is { } w) { _given[w] = real; continue; }

                _passed[joint] = real;
                var child = node.IsBelt ? new Node(false, _d.Joints[joint].Line) : new Node(true, _d.Joints[joint].Belt);
                var below = at;

                // Only a push past its grip, beyond a 1e-9 relative and a 1e-9 absolute margin, is
                // tested for slip. A driver of a node eased at its cap is never tested. The child
                // is settled alone against the clamped push.
                if (!(at.How == Settled.Eased && drives) && Math.Abs(push) > GripOf(joint) * (1 + 1e-9) + 1e-9)
                {
                    var cap = child.IsBelt ? _d.BeltCap[child.Index] : _d.LineCap[child.Index];
                    var further = Settle(child, clamped, cap);
                    // A speed within 1e-9 of the parent's, scaled by the larger of 1 and the cap,
                    // is no slip, and the child keeps the parent's speed.
                    if (Math.Abs(further.X - at.X) > 1e-9 * Math.Max(1, cap)) { _slips[joint] = true; below = further; }
                }
                Allocate(child, real, below);
            }
        }

        /// <summary>What is left over at this node's rim: what drives it, less what its
        /// loading takes. It can be under zero.</summary>
        double Up(Node node, double x, double drag, int pawls)
            => node.IsBelt ? BeltUp(node.Index, x, drag, pawls) : LineUp(node.Index, x, drag, pawls);

        double LineUp(int line, double x, double drag, int pawls)
        {
            // A pawl against the asked way returns an infinite surplus of the opposite sign.
            // Forward gives minus infinity, so Settle never moves forward; backward gives plus
            // infinity, so Settle holds at rest.
            if (pawls != 0 && Blocks(line, pawls)) return pawls > 0 ? double.NegativeInfinity : double.PositiveInfinity;

            var pushes = 0.0;
            foreach (var (_, sense) in _turned[line]) pushes += CrankPush(line, sense, x);
            foreach (var wheel in _water[line]) pushes += WaterPush(line, wheel, x);
            foreach (var h in _ropes[line]) pushes += RopePush(line, h, drag, pawls);
            // Each belt child adds at most its joint's grip either way, so no belt passes more
            // than it can hold.
            foreach (var joint in _d.LineChildren[line]) pushes += MechanismSolver.Clamp(BeltUp(_d.Joints[joint].Belt, x, drag, pawls), GripOf(joint));
            return Lossy(line, pushes, drag);
        }

        double BeltUp(int belt, double x, double drag, int pawls)
        {
            var pushes = -Load(belt, drag);
            foreach (var joint in _d.BeltChildren[belt]) pushes += MechanismSolver.Clamp(LineUp(_d.Joints[joint].Line, x, drag, pawls), GripOf(joint));
            return pushes;
        }

        /// <summary>
        /// What the loading takes from this belt: the lift through the belt's ratio,
        /// and the drag the way it is moving.
        /// </summary>
        double Load(int belt, double drag)
        {
            var ratio = _d.BeltRatio[belt];
            // Lift keeps the ratio's sign; drag takes the ratio's magnitude and the sign of the
            // motion.
            return ratio * _loads[belt].LiftN + Math.Abs(ratio) * _loads[belt].DragN * drag;
        }

        /// <summary>A crank's torque at this line's speed, signed the way it turns and
        /// carried back through the line's ratio.</summary>
        double CrankPush(int line, int sense, double x) { var r = _d.LineRatio[line]; return sense * MechanismRules.CrankTorque(sense * r * x) * r; }

        double WaterPush(int line, MechanismPart wheel, double x)
        {
            var r = _d.LineRatio[line];
            return Finite(MechanismRules.WaterTorque(wheel, r * x) * r);
        }

        /// <summary>A rope's torque on its drum's line: the tension it is wound in or held at,
        /// against the winding, and the drag it takes over its pulleys.</summary>
        double RopePush(int line, int hoist, double drag, int pawls)
        {
            var way = _d.Hoists[hoist].Path.WindSense;
            var radius = RadiusOf(_d.Hoists[hoist].Drum);
            var ratio = _d.LineRatio[line];
            // With no pawl sense given, the turning way follows the drag sign, and zero drag
            // counts as forward.
            var turning = pawls != 0 ? pawls : drag < 0 ? -1 : 1;
            // The rope is winding in when its wind sense, the line's ratio and the turning way
            // agree. Then it carries its lift tension; otherwise it carries its hold tension, and
            // only while it hangs.
            var force = TensionOf(hoist, way * ratio * turning > 0);
            // The tension works against winding. The pulley drag part takes the ratio's magnitude
            // and follows the drag sign.
            return -way * ratio * radius * force - Math.Abs(ratio) * radius * force * _dragShare[hoist] * drag;
        }

        double TensionOf(int hoist, bool windingIn) =>
            windingIn ? _liftN[hoist]
            : _d.Hoists[hoist].Rope.Hanging ? _holdN[hoist]
            : 0;

        /// <summary>
        /// The torque a line's cranks and water wheels put on it at rest, taken in the
        /// rope's winding sense; never below zero.
        /// </summary>
        double StandingTorque(int line, int windSense)
        {
            var ratio = _d.LineRatio[line];
            // A zero ratio gives no standing torque rather than a division by zero.
            if (ratio == 0) return 0;

            var decimals = _turned[line].Sum(c => CrankPush(line, c.Sense, 0))
                + _water[line].Sum(w => WaterPush(line, w, 0));
            return Finite(Math.Max(0, windSense * decimals / ratio));
        }

        static double RadiusOf(MechanismPart wheel) => double.IsFinite(wheel.RadiusM) ? Math.Max(0, wheel.RadiusM) : 0;

        bool Blocks(int line, int way) => _pawls[line].Any(sense => sense * _d.LineRatio[line] * way < 0);

        /// <summary>
        /// Grip is carried to the line side through the magnitude of the belt's ratio.
        /// </summary>
        double GripOf(int joint) => _grip[joint] * Math.Abs(_d.BeltRatio[_d.Joints[joint].Belt]);

        /// <summary>A line's push after its loss: weakened where it pushes the way the line
        /// turns, grown where it pushes against it.</summary>
        double Lossy(int line, double pushes, double motion)
        {
            var loss = _d.Lines[line].Loss;
            var way = LossWay(line, motion);
            // Loss weakens a push that agrees with the line's way, and grows one that goes against
            // it or meets a way of 0. With loss 0.1, a push of 100 becomes 90 with the way and
            // about 111.1 against it. Unlossy undoes this for what is passed in.
            return way == 0 || pushes >= 0 != way > 0 ? pushes / (1 - loss) : (1 - loss) * pushes;
        }

        double Unlossy(int line, double passes, double motion)
        {
            var loss = _d.Lines[line].Loss;
            var way = LossWay(line, motion);
            return way == 0 || passes >= 0 != way > 0 ? passes * (1 - loss) : passes / (1 - loss);
        }

        /// <summary>
        /// Only forward motion fixes the way. At rest or running backward, the way the sources push
        /// at rest decides; without sources, the motion's own sign decides.
        /// </summary>
        int LossWay(int line, double motion) => motion > 0 ? 1 : _lineWay[line] is var chosen && chosen != 0 ? chosen : Sign(motion);

        (int Count, double Share) CountSources(Node node)
        {
            int count;
            double share;
            if (node.IsBelt)
            {
                count = 0;
                share = 0;
                foreach (var joint in _d.BeltChildren[node.Index])
                {
                    var (c, p) = CountSources(new Node(false, _d.Joints[joint].Line));
                    count += c;
                    share += p;
                }
                _beltSources[node.Index] = count;
            }
            else
            {
                var line = node.Index;
                count = _turned[line].Count + _water[line].Count;
                share = _turned[line].Sum(c => CrankPush(line, c.Sense, 0)) + _water[line].Sum(w => WaterPush(line, w, 0));
                foreach (var joint in _d.LineChildren[line])
                {
                    var (c, p) = CountSources(new Node(true, _d.Joints[joint].Belt));
                    count += c;
                    share += p;
                }
                _lineSources[line] = count;
                // A line with sources takes its loss way from the sign of their summed standing
                // pushes down the tree; a line without sources has way 0.
                _lineWay[line] = count > 0 ? Sign(share) : 0;
            }
            return (count, share);
        }

        /// <summary>Whether a joint drives its belt: a line hanging from the belt there drives it
        /// when it has sources of its own; the joint the belt hangs from drives it when there
        /// are sources outside the belt.</summary>
        bool Drives(int belt, int joint)
        {
            var line = _d.Joints[joint].Line;
            if (_d.LineParent[line] == joint) return _lineSources[line] > 0;
            // The parent joint drives only when some source lies outside this belt's subtree. For
            // example, 3 sources in all with 1 below the belt leaves 2 outside.
            if (_d.BeltParent[belt] == joint) return _sources - _beltSources[belt] > 0;
            return false;
        }

        /// <summary>What crossed a joint, as a force on the belt: signed by which side of the
        /// joint is the parent, and taken over the belt's ratio.</summary>
        double PassedInto(int belt, int joint)
        {
            var ratio = _d.BeltRatio[belt];
            // What a child line passed counts as pushing the belt, and what the belt passed to its
            // parent counts against it. A zero ratio gives 0 instead of a division.
            if (ratio == 0) return 0;
            if (_d.LineParent[_d.Joints[joint].Line] == joint) return _passed[joint] / ratio;
            if (_d.BeltParent[belt] == joint) return -_passed[joint] / ratio;
            return 0;
        }

        DrivetrainStep Result(double seconds)
        {
            var lines = new List<LineTurn>();
            foreach (var i in Enumerable.Range(0, _d.Lines.Count))
            {
                var spin = Finite(_d.LineRatio[i] * _lineAt[i].X);
                lines.Add(new LineTurn(_d.Lines[i], spin));
                foreach (var p in _d.Lines[i].Parts) p.Spin = spin;
            }

            var cranks = new Dictionary<MechanismPart, CrankTurn>(ReferenceEqualityComparer.Instance);
            foreach (var (crank, axle, _) in _d.Cranks)
            {
                var line = _d.LineIndex(axle.Parts[0]);
                var sense = _d.SenseOf(crank);
                var ratio = _d.LineRatio[line];
                var work = ratio * _lineAt[line].X;
                var at = ratio != 0 ? (double)sense * _given.GetValueOrDefault(crank) / ratio : 0;
                // Work counts only when the crank both pushes and moves in its own sense. A torque
                // of 20 at 3 per second over 0.5 s gives 30.
                var buys = Math.Max(0, at) * Math.Max(0, (double)sense * work) * seconds;
                // Dividing by 2π turns the crank's angular speed into turns per second.
                cranks[crank] = new CrankTurn(crank, Finite(sense * work / 6.283185307179586), Finite(buys));
            }

            var belts = new Dictionary<int, MechanismStep>();
            for (var i = 0; i < _d.Belts.Count; i++)
                belts[_d.Belts[i].Belt.Id] = Keep(_d.Belts[i].Belt, BeltStep(i, cranks), seconds);

            var hoists = new List<HoistTurn>();
            for (var i = 0; i < _d.Hoists.Count; i++)
            {
                var line = _d.LineIndex(_d.Hoists[i].Drum);
                hoists.Add(RopeStep(i, line >= 0 ? Finite(_d.LineRatio[line] * _lineAt[line].X) : 0, true));
            }

            return new DrivetrainStep { Belts = belts, Lines = lines, Cranks = [.. _d.Cranks.Select(c => cranks[c.Crank])], Hoists = hoists };
        }

        /// <summary>
        /// A hoist's step: its rope's speed off the drum, the pull it carries moving or at
        /// rest, and what it asks of its drum and pulleys.
        /// </summary>
        HoistTurn RopeStep(int h, double spin, bool moving)
        {
            var hoist = _d.Hoists[h];
            var rope = hoist.Rope;
            var path = hoist.Path;
            var radius = RadiusOf(hoist.Drum);
            var speed = Finite(path.WindSense * spin * radius);
            var line = _d.LineIndex(hoist.Drum);

            double pull;
            if (speed != 0)
            {
                var bos = TensionOf(h, speed > 0);
                // While moving, drag adds to the pull when winding in and takes from it when
                // paying out.
                pull = bos + bos * _dragShare[h] * Sign(speed);
            }
            else
            {
                var free = _liftN[h];
                var furled = line >= 0 && radius > 0 ? StandingTorque(line, path.WindSense) / radius : 0;
                // At rest a hanging rope carries its hold tension and a caught one carries none.
                // Any other pulls no more than the lesser of its lift and what the line's cranks
                // and water wheels hold at rest, divided by the drum radius.
                pull = rope.Hanging ? _holdN[h] : (rope.Caught ? 0 : Math.Min(free, furled));
            }
            pull = Finite(Math.Max(0, pull));

            var source = _sources > 0;
            var asks = rope.PullN > 0;

            var pushes = path.Pushes(pull, rope.TieAt, [hoist.Drum, .. hoist.Pulleys]);
            // Slip and strain are reported only when a source exists and the rope asks a pull.
            // Still passes moving as false, so it never reports straining.
            var slips = (source && speed == 0) && asks;
            var strains = (moving && source && speed >= 0 && speed < StrainingMps) && asks;
            var settled = new HoistTurn(rope, speed, pull,
                pull > MechanismRules.RopeStrengthN(rope.Info, path.SmallestWheelCm),
                slips, strains, pushes, [.. pushes.Where(p => p.PushN > p.Wheel.BearsN).Select(p => p.Wheel)]);

            rope.SpeedMps = speed;
            rope.Stalled = settled.Stalled;
            rope.Straining = settled.Straining;
            for (var i = 0; i < hoist.Pulleys.Count; i++)
                hoist.Pulleys[i].Spin = Finite(speed * path.SpinAt(i + 1));
            return settled;
        }

        MechanismStep BeltStep(int b, Dictionary<MechanismPart, CrankTurn> turns)
        {
            var load = _loads[b];
            var mechanism = load.Mechanism;
            var path = mechanism.Belt.Path!;
            var speed = Finite(_d.BeltRatio[b] * _beltAt[b].X);

            var joints = Enumerable.Range(0, _d.Joints.Count).Where(j => _d.Joints[j].Belt == b).OrderBy(j => _d.Joints[j].Passage).ToList();
            var passed = joints.ToDictionary(j => j, j => Finite(PassedInto(b, j)));
            var drives = joints.Where(j => Drives(b, j)).ToList();
            // Slack is read at the first driving joint's wheel in passage order, or at the head
            // wheel when nothing drives.
            var slack = load.SlackAt(drives.Count > 0 ? _d.Joints[drives[0]].Wheel : mechanism.Wheels[path.HeadIndex]);
            var delivered = passed.Values.Sum(p => Math.Max(0, p));
            var pawled = joints.Where(j => _pawls[_d.Joints[j].Line].Any(sense => sense * _d.Joints[j].Spin > 0)).ToList();
            var headroom = pawled.Sum(j => Math.Max(0, _grip[j] - Math.Max(0, passed[j])));
            // Only a held belt with pawl headroom hangs weight on its pawls. Lift 500, drag 100
            // and delivered 150 leave 250, which a headroom of 200 cuts to 200.
            var hanging = _beltAt[b].How == Settled.Held && headroom > 0 ? Math.Clamp(load.LiftN - load.DragN - delivered, 0, headroom) : 0;
            var tight = slack + delivered + hanging;

            /* Backwards, against the pawl: its teeth over the wheel in the way it is going. */
            var backs = joints.Any(j => _pawls[_d.Joints[j].Line].Any(sense => sense * _d.Joints[j].Spin * speed < 0));
            var driven = drives.Count > 0;
            var pushes = Pushes(b, path, joints, passed, drives, slack, pawled, hanging);

            var step = new MechanismStep
            {
                SpeedMps = speed,
                DriveRimMps = driven ? drives.Max(j => Finite(_d.BeltRatio[b] * _lineAt[_d.Joints[j].Line].X)) : speed,
                Slipping = joints.Any(j => _slips[j]) || backs,
                Stalled = driven && speed == 0,
                RunningBack = speed < 0,
                Straining = driven && speed >= 0 && speed < StrainingMps && load.LiftN > 0,
                LiftN = load.LiftN,
                DragN = load.DragN,
                TightN = tight,
                SlackN = slack,
                Snapped = tight > MechanismRules.BeltStrengthN(mechanism.Belt.Info!, spliced: true),
                Cranks = [.. mechanism.Cranks.Select(c => turns.TryGetValue(c.Crank, out var t) ? t : new CrankTurn(c.Crank, 0, 0))],
                Pushes = pushes,
                Split = [.. pushes.Where(p => p.PushN > p.Wheel.BearsN).Select(p => p.Wheel)]
            };
            return step;
        }

        /// <summary>
        /// What the belt and its loads put on every wheel under it: their weight, and the
        /// belt's tension pulling along both tangents where it meets the wheel. A pawled
        /// joint's wheel also carries its share of <paramref name="pawlN"/>.
        /// </summary>
        List<WheelPush> Pushes(int b, BeltPath path, List<int> joints, Dictionary<int, double> passed, List<int> drives, double slack, List<int> pawled, double pawlN)
        {
            var mechanism = _loads[b].Mechanism;
            var result = new List<WheelPush>();
            var arcOf = new Dictionary<MechanismPart, int>(ReferenceEqualityComparer.Instance);
            // A wheel on several joints takes the first in passage order.
            foreach (var j in joints) arcOf.TryAdd(_d.Joints[j].Wheel, j);
            var stationsOf = new Dictionary<MechanismPart, List<int>>(ReferenceEqualityComparer.Instance);
            for (var i = 0; i < mechanism.Wheels.Count; i++)
            {
                if (!stationsOf.TryGetValue(mechanism.Wheels[i], out var list))
                    stationsOf[mechanism.Wheels[i]] = list = [];
                list.Add(i);
            }

            foreach (var wheel in mechanism.Wheels.Distinct())
            {
                var j = arcOf.GetValueOrDefault(wheel, -1);
                var given = j >= 0 ? passed[j] : 0;
                /* A driving wheel is held at its own slack; every other at the belt's. */
                var tight = j >= 0 && drives.Contains(j) ? _loads[b].SlackAt(wheel) : slack;
                // The pawl force is split evenly over the pawled wheels. A wheel with no joint has
                // j = -1 and takes none.
                var downhill = tight + Math.Max(0, given) + (pawled.Contains(j) ? pawlN / pawled.Count : 0);
                var uphill = tight + Math.Max(0, -given);

                /* The wheel carries its loads, which all turn with it. */
                var weight = wheel.MassKg + mechanism.Boxes.Where(b => ReferenceEquals(b.Wheel, wheel)).Sum(b => b.Item1.TotalKg);
                var push = new MechanismSolver.Vector3D(0, -weight * 9.81, 0);
                foreach (var i in stationsOf[wheel])
                {
                    var arc = path.Arcs[i];
                    // Each station of the wheel adds the belt pulling along its out and in
                    // tangents, each at the tension on that side.
                    push += MechanismSolver.Vector3D.Of(arc.Out) * uphill - MechanismSolver.Vector3D.Of(arc.In) * downhill;
                }
                result.Add(new WheelPush(wheel, Finite(push.Length)));
            }
            return result;
        }

        /// <summary>A machine that cannot turn turns nothing, and the weight it is asked
        /// to move stays where it is.</summary>
        DrivetrainStep Still(double seconds)
        {
            foreach (var part in _d.Lines.SelectMany(l => l.Parts)) part.Spin = 0;
            var cranks = _d.Cranks.Select(c => new CrankTurn(c.Crank, 0, 0)).ToList();
            var belts = new Dictionary<int, MechanismStep>();
            for (var b = 0; b < _d.Belts.Count; b++)
            {
                var mechanism = _d.Belts[b];
                var step = new MechanismStep
                {
                    Stalled = Enumerable.Range(0, _d.Joints.Count).Any(j => _d.Joints[j].Belt == b && Drives(b, j)),
                    LiftN = _loads[b].LiftN,
                    DragN = _loads[b].DragN,
                    Cranks = [.. cranks.Where(c => mechanism.Cranks.Any(x => x.Crank == c.Crank))]
                };
                belts[mechanism.Belt.Id] = Keep(mechanism.Belt, step, seconds);
            }
            return new DrivetrainStep
            {
                Belts = belts,
                Lines = [.. _d.Lines.Select(l => new LineTurn(l, 0))],
                Cranks = cranks,
                Jammed = _d.Jammed,
                Hoists = [.. Enumerable.Range(0, _d.Hoists.Count).Select(h => RopeStep(h, 0, false))]
            };
        }
    }

    /// <summary>Advance a single belt's drivetrain by one frame.</summary>
    public static MechanismStep Step(Mechanism mechanism, IReadOnlyCollection<MechanismPart> turning, double seconds)
    {
        var belt = mechanism.Belt;
        // Negative seconds become 0, and so do non-finite ones.
        seconds = double.IsFinite(seconds) ? Math.Max(0, seconds) : 0;
        var path = belt.Path;
        // When the passages do not match the wheels, the step is empty and Keep records the belt
        // at rest.
        if (path is null || mechanism.Wheels.Count != path.Passages.Count || mechanism.Wheels.Count == 0) return Keep(belt, new MechanismStep(), seconds);

        return Step(Drivetrain.Of(mechanism), turning, seconds).Belts[belt.Id];
    }

    /// <summary>Advance the whole of it by one frame.</summary>
    public static DrivetrainStep Step(Drivetrain drivetrain, IReadOnlyCollection<MechanismPart> turning, double seconds)
    {
        seconds = double.IsFinite(seconds) ? Math.Max(0, seconds) : 0;
        return new Solution(drivetrain, turning).Run(seconds);
    }

    static MechanismStep Keep(Belt belt, MechanismStep step, double seconds)
    {
        belt.SpeedMps = step.SpeedMps;
        belt.Travelled += step.SpeedMps * seconds;
        belt.DriveRimMps = step.DriveRimMps;
        belt.Slipping = step.Slipping;
        belt.Stalled = step.Stalled;
        belt.RunningBack = step.RunningBack;
        belt.Straining = step.Straining;
        return step;
    }

    static int Sign(double value) => value > 0 ? 1 : value < 0 ? -1 : 0;

    static double Clamp(double value, double most)
        => value > most ? most : value < -most ? -most : value;

    /// <summary>
    /// A force in three axes, kept in doubles.
    /// </summary>
    readonly record struct Vector3D(double X, double Y, double Z)
    {
        public static Vector3D Of(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
        public static Vector3D operator +(Vector3D a, Vector3D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3D operator -(Vector3D a, Vector3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3D operator *(Vector3D a, double k) => new(a.X * k, a.Y * k, a.Z * k);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    }
}
