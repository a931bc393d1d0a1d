using Godot;
using Brarato.Game.Sim;
using Brarato.Core.World;

namespace Brarato.Game.Server;

/// <summary>A base's live combat state: turrets, hack/sabotage cores, alarm and assault.
/// Geometry and loot live in the authored BaseLayoutDefinition; this is
/// only the fight around it.</summary>
public sealed class SimBase
{
	public required BaseSite Site;
	public required BaseDefinition Def;
	public required BaseLayoutDefinition Layout;
	public int Hull;
	public int TurretsTotal;
	/// <summary>
	/// Derived from the Assault list: emptying it ends the assault.
	/// </summary>
	public bool AssaultActive => Assault.Count > 0;
	public readonly List<int> Turrets = new();
	public readonly List<(int Id, Vector3 Local, bool InVault)> Loot = new();
	/// <summary>
	/// -1 means the base has no vault slot.
	/// </summary>
	public int VaultSlot = -1;  // index into Loot
	/// <summary>
	/// -1 means no power slot, in the same way.
	/// </summary>
	public int PowerSlot = -1;
	public bool Powered = true, VaultLocked = true;
	public Vector3 HackLocal, PowerLocal;
	public bool HasVault, HasPower;
	public float HackT;
	public float HackHeldAt = -99, SabotageHeldAt = -99;
	public Guid? HackBy, SabotageBy;
	public float SabotageT;
	public bool Alarm;
	/// <summary>
	/// Sets of ids, so adding one twice has no effect.
	/// </summary>
	public readonly HashSet<int> Docked = new();
	/// Which ships already heard the alarm warning.
	public readonly HashSet<int> Warned = new();
	public string Owner = "";
	public readonly HashSet<string> Rivals = new();
	public readonly List<int> Assault = new();
	public string AssaultFaction = "";
	public float AimErrorRad;
	public float Range;
	public bool Contested;
	public float AssaultUntil;
	// Conduits and lost sections.
	public bool ConduitsCut;
	public SimShip SectionHitBy;
	public int SectionsLost;
}
