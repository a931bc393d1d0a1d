/*
 * Animates hung panel leaves moving between slots. When the client reports changed pieces, each
 * newly hung panel that came from a different slot gets its own node drawn at the old slot, and
 * the renderer is told to leave the destination slot out. Each frame, _Process eases every active
 * move by smoothstep: runner-fit leaves slide, and the others rotate about their hinge and then
 * shift into place. When a move ends, its node is freed, the slot is unhidden and that space is
 * redrawn. Initialize must run first, because Start and _Process use the client and renderer it
 * stores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>A leaf's own swing — drawn as itself while the renderer leaves its slot out.</summary>
public partial class LeafSwings : Node3D {
    const float Size = 0.5f;
    GameClient? _client;
    ChunkRenderer? _renderer;

    public void Initialize(GameClient client, ChunkRenderer renderer) {
        _client = client;
        _renderer = renderer;
        // The renderer asks this predicate for each slot, so a slot stays hidden exactly while a
        // move toward it is recorded in _hidden.
        renderer.HiddenPieces = (space, slot) => _hidden.ContainsKey((space, slot));
        client.PiecesChanged += OnPiecesChanged;
    }

    /// <summary>
    /// True while any move is still animating.
    /// </summary>
    public bool Busy => _moving.Count > 0;

    /// <summary>
    /// Used as a set of destination slots; the byte values carry nothing.
    /// </summary>
    readonly ConcurrentDictionary<(BlockPos Space, PieceSlot Slot), byte> _hidden = new();
    readonly List<Moving> _moving = new();

    sealed class Moving {
        public Moving(Node3D node, Vector3 pivot, Vector3 axis, float angle, Vector3 shift, float seconds, (BlockPos Space, PieceSlot Slot) to) {
            Node = node;
            Pivot = pivot;
            Axis = axis;
            Angle = angle;
            Shift = shift;
            Seconds = seconds;
            To = to;
        }

        public Node3D Node { get; }
        public Transform3D Start { get; init; }
        public Vector3 Pivot { get; }
        public Vector3 Axis { get; }
        public float Angle { get; }
        public Vector3 Shift { get; }
        /// <summary>Length of the swing, in seconds.</summary>
        public float Seconds { get; }
        public (BlockPos Space, PieceSlot Slot) To { get; }
        public float Age { get; set; }
    }

    public override void _Process(double delta) {
        // Walks backwards so that RemoveAt on a finished move leaves the indices still to be
        // visited unchanged.
        for (int i = _moving.Count - 1; i >= 0; i--) {
            var move = _moving[i];
            move.Age += (float)delta;
            // Smoothstep easing.
            float x = Math.Clamp(move.Age / move.Seconds, 0, 1);
            // For example, x = 0.25 gives 0.0625 * 2.5 = 0.15625 and x = 0.5 gives 0.5; e runs
            // from 0 at the start to 1 at the end.
            float e = x * x * (3 - 2 * x);
            // Turn about the pivot, then shift toward the new slot.
            var turn = new Transform3D(new Basis(move.Axis, move.Angle * e), Vector3.Zero);
            // Translating to the pivot's origin, turning, and translating back rotates about the
            // pivot point; with angle 0, as for doors, this is the identity.
            var swing = new Transform3D(Basis.Identity, move.Pivot) * turn * new Transform3D(Basis.Identity, -move.Pivot);
            // Applied right to left: Start places the node at its old space, then the swing turns
            // it, then the eased shift moves it.
            move.Node.Transform = new Transform3D(Basis.Identity, move.Shift * e) * swing * move.Start;
            // Once x reaches 1, the final pose has been set, so the static piece can take the
            // node's place.
            if (x < 1) continue;
            move.Node.QueueFree();
            _moving.RemoveAt(i);
            _hidden.TryRemove(move.To, out _);
            // Redrawing the destination space makes the renderer draw the leaf it was leaving out.
            _renderer!.RedrawSpaces([move.To.Space]);
        }
    }

    void OnPiecesChanged(BlockPos space, SpacePieces? before, SpacePieces? after) {
        foreach (var arriving in after ?? SpacePieces.Empty) {
            if (!Leaves.IsHung(arriving) || PieceSlots.KindOf(arriving.Slot) != SlotKind.Panel) continue;
            // A turned leaf's new piece at a slot it already held is not an arrival.
            if (before?.At(arriving.Slot) is { } had
                && had.Part == arriving.Part && PieceSwing.Open(had.Swing) == PieceSwing.Open(arriving.Swing)) continue;
            var to = new LeafPanel(space, arriving);
            var from = Leaves.MovedPanel(to);
            // A leaf whose source and destination are the same slot needs no animation.
            if (from.Space == to.Space && from.Piece.Slot == to.Piece.Slot) continue;
            Start(from, to);
        }
    }

    void Start(LeafPanel from, LeafPanel to) {
        float lightTo = PartialFillViews.Daylight(_client!, to.Space);

        // The leaf is drawn as its own node at its old slot, lit as at its new space.
        var node = _renderer!.DrawPieces([(default, SpacePieces.Of([from.Piece]))], lightTo);
        // Corner places the node at its old space; for example, space (2,0,4) maps to (1,0,2).
        var start = new Transform3D(Basis.Identity, Corner(from.Space));
        node.Transform = start;
        AddChild(node);

        var fromBox = Box(from);
        var toBox = Box(to);

        Moving move;
        if ((to.Piece.Fit & PieceFit.Runner) != 0) {
            // Doors slide straight to their new slot.
            move = new Moving(node, Vector3.Zero, Vector3.Up, 0, Middle(toBox) - Middle(fromBox), 0.6f, (to.Space, to.Piece.Slot)) {
                Start = start,
            };
        } else {
            // Hatches swing about the edge they are hung on.
            var pivot = HingePose.Of(to.Space, to.Piece);
            var axis = pivot.Axis switch {
                0 => Vector3.Right,
                1 => Vector3.Up,
                _ => Vector3.Back,
            };
            // The hinge line is scaled by the same 0.5 as Size, and its coordinate along the axis
            // is replaced by the old box's middle.
            var corner = new Vector3(pivot.Line.X, pivot.Line.Y, pivot.Line.Z) * 0.5f;
            switch (pivot.Axis) {
                case 0: corner.X = Middle(fromBox).X; break;
                case 1: corner.Y = Middle(fromBox).Y; break;
                default: corner.Z = Middle(fromBox).Z; break;
            }
            // The turn between the old and the new facing, about the hinge axis.
            var a = Way(HingePose.Of(from.Space, from.Piece).Toward);
            var b = Way(pivot.Toward);
            // Signed angle from a to b about axis: for a = Right, b = Back and axis = Up, a×b =
            // (0,-1,0), so atan2(-1, 0) = -π/2.
            float angle = MathF.Atan2(axis.Dot(a.Cross(b)), a.Dot(b));
            // This is where the old middle lands after the turn; the shift then carries it onto
            // the new box's middle.
            var seam = corner + new Basis(axis, angle) * (Middle(fromBox) - corner);
            move = new Moving(node, corner, axis, angle, Middle(toBox) - seam, 0.4f, (to.Space, to.Piece.Slot)) {
                Start = start,
            };
        }

        // Hides the destination slot until _Process finishes this move and redraws it.
        _hidden[(to.Space, to.Piece.Slot)] = 0;
        _moving.Add(move);
    }

    (Vector3 Min, Vector3 Max) Box(LeafPanel panel) {
        // Only the first box of the piece's geometry is used.
        var box = PieceGeometry.Boxes(panel.Space, panel.Piece, _client!.Items)[0];
        return (new Vector3(box.Item1.X, box.Item1.Y, box.Item1.Z), new Vector3(box.Item2.X, box.Item2.Y, box.Item2.Z));
    }

    static Vector3 Middle((Vector3 Min, Vector3 Max) box) => (box.Min + box.Max) / 2f;

    /// <summary>World direction for a way (face).</summary>
    static Vector3 Way(int face) {
        var d = PieceSlots.Directions[face];
        return new Vector3(d.Item1, d.Item2, d.Item3);
    }

    static Vector3 Corner(BlockPos space) => new Vector3(space.X, space.Y, space.Z) * Size;
}
