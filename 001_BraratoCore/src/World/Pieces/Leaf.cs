using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Core.World.Pieces;

    /// <summary>
    /// Leaves — a connected door or gate — their geometry.
    /// </summary>
    public sealed class Leaf
    {
        /// <summary>
        /// Home and every state property read Panels[0], so panels must not be empty.
        /// </summary>
        internal Leaf(
            bool slides,
            IReadOnlyList<LeafPanel> panels,
            int wide,
            int high,
            HingePose? hinge,
            int way,
            int rowAxis)
        {
            Slides = slides;
            Panels = panels;
            Wide = wide;
            High = high;
            Hinge = hinge;
            Way = way;
            RowAxis = rowAxis;
        }

        /// <summary>Whether the leaf slides rather than swings on hinges.</summary>
        public bool Slides { get; }

        /// <summary>The leaf's panels.</summary>
        public IReadOnlyList<LeafPanel> Panels { get; }

        /// <summary>The leaf's first panel.</summary>
        public LeafPanel Home => Panels[0];

        /// <summary>The leaf's width.</summary>
        public int Wide { get; }

        /// <summary>The leaf's height.</summary>
        public int High { get; }

        /// <summary>Whether the leaf stands open.</summary>
        public bool IsOpen => PieceSwing.Open(Home.Piece.Swing);

        /// <summary>Whether the leaf swings outward; <see langword="false"/> for a sliding leaf.</summary>
        public bool SwingsOut => !Slides && PieceSwing.Out(Home.Piece.Swing);

        /// <summary>Whether the leaf keeps a latch or a lock.</summary>
        public bool Latched => (Home.Piece.Fit & (PieceFit.Latch | PieceFit.Lock)) != 0;

        /// <summary>Whether the leaf keeps a lock.</summary>
        public bool Locked => (Home.Piece.Fit & PieceFit.Lock) != 0;

        /// <summary>The number of hinges the leaf hangs on; none for a sliding leaf.</summary>
        public int Hinges => Slides ? 0 : Leaves.HingesFor(High);

        /// <summary>The leaf's way.</summary>
        public int Way { get; }

        /// <summary>The axis the leaf's row runs along.</summary>
        public int RowAxis { get; }

        /// <summary>The hinge's exact pose, if the leaf has one.</summary>
        public HingePose? Hinge { get; }

        /// <summary>
        /// The panels the leaf occupies in its open pose — the ones it must
        /// swing through unblocked.
        /// </summary>
        public IReadOnlyList<LeafPanel> Moved()
        {
            var all = new List<LeafPanel>();
            // The result keeps the order and count of Panels, one moved panel for each.
            foreach (var panel in Panels) all.Add(Leaves.MovedPanel(panel));
            return new System.Collections.ObjectModel.ReadOnlyCollection<LeafPanel>(all);
        }

        /// <summary>
        /// The panel the leaf occupies when shut — its own, when it is shut, else
        /// the panel the shutting leaf would swing back across.
        /// </summary>
        public LeafPanel ShutHome => IsOpen ? Leaves.MovedPanel(Home) : Home;

        /// <summary>Whether the leaf holds the slot at the given space.</summary>
        public bool Holds(BlockPos space, PieceSlot slot)
            => Panels.Any(p => p.Space == space && p.Piece.Slot == slot);
    }

    /// <summary>
    /// A hinge's pose: its axis, its line, the row it stands at, the way a
    /// leaf swung on it faces to clear shut, the way it faces to swing back
    /// across the doorway, and how far it stands from the hinge.
    /// </summary>
    public readonly record struct HingePose(int Axis, BlockPos Line, int Row, int Toward, int Into, int Distance) : IEquatable<HingePose>
    {
        /// <summary>The hinge's axis — lengthwise along the doorway.</summary>
        public int Axis { get; init; } = Axis;

        /// <summary>The hinge's line, out from the doorway.</summary>
        public BlockPos Line { get; init; } = Line;

        /// <summary>The row, up the doorway.</summary>
        public int Row { get; init; } = Row;

        /// <summary>The way the leaf faces to clear shut, outwards.</summary>
        public int Toward { get; init; } = Toward;

        /// <summary>The way the leaf faces to swing back across the doorway.</summary>
        public int Into { get; init; } = Into;

        /// <summary>How far the leaf stands from the hinge.</summary>
        public int Distance { get; init; } = Distance;

        /// <summary>
        /// The hinge a door fitted at the given space makes — its swing line out
        /// past the doorway, beside the door's own edge.
        /// </summary>
        public static HingePose Of(BlockPos space, Piece piece)
        {
            var face = PieceSlots.FaceOf(piece.Slot);
            var side = PieceSwing.Edge(piece.Swing);
            var distance = PieceSwing.Distance(piece.Swing);
            var way = side;
            var axis = PieceSlots.AxisOf(PieceSlots.WaysOf(face)[way]);
            var across = PieceSlots.AxisOf(face);
            // Axes are numbered 0 to 2, so the third axis is 3 minus the other two. For example,
            // axis 0 and across 2 give row 1. This only holds when axis and across differ.
            var row = 3 - axis - across;
            // The line sits on a grid line, not in a block. A high way adds 1 to reach the block's
            // far edge. For example, coordinate 4, distance 2, high way gives 4 + 2 + 1 = 7. A low
            // way with the same numbers gives 4 − 2 = 2.
            var line = Leaves.With(default(BlockPos), axis, Leaves.Get(space, axis)
                + distance * Leaves.Sign(PieceSlots.WaysOf(face)[way])
                + (PieceSlots.IsHigh(PieceSlots.WaysOf(face)[way]) ? 1 : 0));
            // On a high face the line moves to the block's upper boundary, one past the space.
            line = Leaves.With(line, across, Leaves.Get(space, across) + (PieceSlots.IsHigh(face) ? 1 : 0));
            // The pose's Axis is the leftover axis, up the doorway. Toward and Into point back
            // from the edge and from the face, which lets Place invert this pose.
            return new HingePose(row, line, Leaves.Get(space, row), PieceSlots.Opposite(PieceSlots.WaysOf(face)[way]),
                PieceSlots.Opposite(face), distance);
        }

        /// <summary>The block and slot a leaf swung at the given pose stands in.</summary>
        public (BlockPos block, int slot, int way) Place()
        {
            var block = Leaves.With(default(BlockPos), Axis, Row);
            block = Leaves.With(block, PieceSlots.AxisOf(Toward),
                PieceSlots.IsHigh(Toward)
                    ? Leaves.Get(Line, PieceSlots.AxisOf(Toward)) + Distance
                    : Leaves.Get(Line, PieceSlots.AxisOf(Toward)) - Distance - 1);
            // A low Into means the line is the block's upper boundary, so 1 is taken off.
            block = Leaves.With(block, PieceSlots.AxisOf(Into),
                PieceSlots.IsHigh(Into)
                    ? Leaves.Get(Line, PieceSlots.AxisOf(Into))
                    : Leaves.Get(Line, PieceSlots.AxisOf(Into)) - 1);
            var face = PieceSlots.Opposite(Into);
            // This yields −1 when the opposite of Toward is not one of the face's ways.
            var way = PieceSlots.WaysOf(face).ToList().IndexOf(PieceSlots.Opposite(Toward));
            return (block, face, way);
        }

        /// <summary>The same pose, with the given ways and distance.</summary>
        public HingePose At(int toward, int into, int distance) => this with
        {
            Toward = toward,
            Into = into,
            Distance = distance,
        };
    }
