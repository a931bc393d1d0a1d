using Godot;
using Brarato.Core.Flight;

namespace Brarato.Game.Server;

/// <summary>A small craft riding inside a capital's bay slot.</summary>
public sealed class CarriedLink
{
	/// <summary>
	/// The small craft's position is tied to this carrier and slot.
	/// </summary>
	public int Carrier;
	public int BaySlot;
	public bool Yawed, Docked;
	public uint ArmSeq, LaunchSeq;
}

/// <summary>EVA in a frame: the suit's motion is kept in the carrier's local axes.</summary>
public sealed class FrameLink
{
	public int Carrier;
	public FlightState Local;                                 // suit state in the carrier's axes
	/// <summary>
	/// While set, Local is not yet valid.
	/// </summary>
	public bool Pending;                                      // first tick: adopt the suit's world state
	public Vector3 LastWorldPos, LastWorldVel;                // salvaged when the carrier disappears
	/// <summary>
	/// Per-link tick flags, kept with the frame rather than the ship.
	/// </summary>
	public bool HoldTick;
	public int DebtRun;
}

/// EVA sharing the carrier's hull: world = hull + attach.
public sealed class EvaFrameLink
{
	public int Carrier;
	public Vector3 HullPos;
	public Vector3 LocalVel;
}
