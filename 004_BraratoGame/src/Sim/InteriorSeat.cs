using Brarato.Core;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>A crewed module's seat: its slot, station, floor point and cell.</summary>
public readonly record struct InteriorSeat(int Slot, CrewStation Station, Vector3 LocalPos, Int3 Cell);
