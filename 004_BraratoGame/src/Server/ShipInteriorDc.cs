/*
 * Declares three mutable state holders. ShipInteriorDc wraps a required DamageControl and keeps
 * the room, component and charge values last sent, a set of synced ids, last notices and burn per
 * slot. InteriorToolUse records a single tool use. ShipInteriorAtmoPower holds power routing, the
 * last-sent atmosphere and power tuples, and a list of pending atmosphere changes.
 */
using System.Collections.Generic;
using Brarato.Core.Interior;
using Godot;
namespace Brarato.Game.Server;

public sealed class ShipInteriorDc
{
	public required DamageControl Dc;
	public int ModuleCount;
	public ShipInteriorAtmoPower AtmoPower;
	public readonly Dictionary<int, (ushort Flags, byte Fire, byte Smoke, byte O2)> SentRooms = new();
	public readonly Dictionary<int, (byte Armed, byte Hp)> SentComponents = new();
	public int SentCharges = -1;
	public readonly HashSet<Guid> Synced = new();
	public readonly Dictionary<int, string> LastNotice = new();
	public readonly Dictionary<int, float> BurnBySlot = new();
}

public sealed class InteriorToolUse
{
	public int Ship;
	public InteriorToolKind Tool;
	public int Target;
	public float Until;
	public float Progress;
}

public sealed class ShipInteriorAtmoPower
{
	public readonly PowerRouting Power = new();
	public bool Calibrated;
	public bool PowerChanged;
	public readonly Dictionary<int, (byte O2, byte CO2, byte Pressure, byte Temp)> SentAtmo = new();
	/// <summary>
	/// Fault starts at 255 and every other field at 0, so this starting value differs from an
	/// all-zero tuple.
	/// </summary>
	public (byte Fault, byte Potential, byte Reactor, byte ThrustersPct, byte ShieldsPct, byte WeaponsPct, byte Draw, byte Overloaded) SentPower =
		(255, 0, 0, 0, 0, 0, 0, 0);
	public readonly List<(int Module, (byte O2, byte CO2, byte Pressure, byte Temp) Col, Vector3 Inward)> AtmoChanges = new();
}
