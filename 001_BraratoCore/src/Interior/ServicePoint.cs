using System.Numerics;
using Brarato.Core.Ships;

namespace Brarato.Core.Interior;

/// Where a crew member stands to work on a module.
public readonly record struct ServicePoint(
    int Index, int Slot, int RoomSlot, Int3 RoomCell, Vector3 Position,
    Direction Facing, ServiceKind Kind);
