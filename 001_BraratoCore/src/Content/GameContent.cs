/*
 * Loads a content directory of JSON data files into one immutable catalog of items, modules,
 * recipes, loot, factions, raids, weapons, blueprints and other definitions. Load reads each
 * blueprint file, migrating its blueprint object before deserializing it, then reads the list and
 * object files. It rebuilds the item definitions with derived cross-links and finally validates
 * every cross-reference, throwing one exception that lists all broken ids. Files that are absent
 * yield empty collections or the catalogs' Empty instances, so only the references between present
 * data are enforced.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Core.World;

namespace Brarato.Core.Content;

/// <summary>All loadable datafiles.</summary>
public sealed class GameContent
{
	public required string Directory { get; init; }
	public required ModuleCatalog Modules { get; init; }
	public required IReadOnlyDictionary<string, ItemDefinition> Items { get; init; }
	public required IReadOnlyDictionary<string, RecipeDefinition> Recipes { get; init; }
	public required IReadOnlyDictionary<string, LootTable> LootTables { get; init; }
	public required IReadOnlyDictionary<string, FactionDefinition> Factions { get; init; }
	public required IReadOnlyDictionary<string, RaidDefinition> Raids { get; init; }
	public required IReadOnlyDictionary<string, WeaponDefinition> Weapons { get; init; }
	public required IReadOnlyDictionary<string, BlueprintFile> Blueprints { get; init; }
	public DroneCatalog Drones { get; init; } = DroneCatalog.Empty;
	public IReadOnlyDictionary<string, RockType> RockTypes { get; init; } = new Dictionary<string, RockType>();
	public IReadOnlyDictionary<string, RaidModeDefinition> RaidModes { get; init; } = new Dictionary<string, RaidModeDefinition>();
	public ResearchTree Research { get; init; } = ResearchTree.Empty;
	public IReadOnlyDictionary<string, SectorDefinition> Sectors { get; init; } = new Dictionary<string, SectorDefinition>();
	public BaseCatalog Bases { get; init; } = BaseCatalog.Empty;

	/// <summary>
	/// Sorting by Id with an ordinal comparer gives a stable order that does not depend on
	/// dictionary enumeration or culture.
	/// </summary>
	public IEnumerable<BlueprintFile> StarterBlueprints => Blueprints.Values.Where(b => b.Kind == "starter")
	                                                                     .OrderBy(b => b.Id, System.StringComparer.Ordinal);

	/// <summary>
	/// Selects blueprints whose Kind is "npc" and whose FactionId matches exactly, ordered by Id
	/// like StarterBlueprints.
	/// </summary>
	public IEnumerable<BlueprintFile> NpcBlueprints(string factionId)
		=> Blueprints.Values.Where(b => b.Kind == "npc" && b.FactionId == factionId).OrderBy(b => b.Id, System.StringComparer.Ordinal);

	public static GameContent LoadDefault() => Load(ContentLocator.FindContentDirectory());

	/// <summary>
	/// Blueprints are read first because each file needs its own parse, migration and duplicate
	/// check. The other collections come from one file each through LoadList or LoadObject, and
	/// ToDictionary throws if two entries share an Id.
	/// </summary>
	public static GameContent Load(string dir)
	{
		var blueprints = new Dictionary<string, BlueprintFile>(System.StringComparer.Ordinal);
		string bpDir = Path.Combine(dir, "blueprints");
		// Files are visited in ordinal name order, so when two files share an id the exception
		// always names the same one.
		if (System.IO.Directory.Exists(bpDir))
		foreach (string file in System.IO.Directory.GetFiles(bpDir, "*.json").Order(System.StringComparer.Ordinal))
		{
			var node = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
			// Migration edits the parsed JSON tree in place before the typed deserialization, so
			// older blueprint layouts are upgraded before they reach BlueprintFile.
			if (node["blueprint"] is JsonObject bp) BlueprintSerializer.Migrate(bp);
			var parsed = JsonSerializer.Deserialize<BlueprintFile>(node, BraratoJson.Options) ?? throw new InvalidDataException(file);
			if (!blueprints.TryAdd(parsed.Id, parsed)) throw new InvalidDataException($"duplicate blueprint id '{parsed.Id}'");
		}
		var c = new GameContent
		{
			Directory = dir,
			Modules = ModuleCatalog.Load(dir),
			Items = LoadList<ItemDefinition>(dir, "items.json", "items").ToDictionary(i => i.Id, System.StringComparer.Ordinal),
			Recipes = LoadList<RecipeDefinition>(dir, "recipes.json", "recipes").ToDictionary(i => i.Id),
			LootTables = LoadList<LootTable>(dir, "loot_tables.json", "tables").ToDictionary(i => i.Id),
			Factions = LoadList<FactionDefinition>(dir, "factions.json", "factions").ToDictionary(i => i.Id),
			Raids = LoadList<RaidDefinition>(dir, "raids.json", "raids").ToDictionary(i => i.Id),
			Weapons = LoadList<WeaponDefinition>(dir, "weapons.json", "weapons").ToDictionary(i => i.Id),
			Blueprints = blueprints,
			Drones = LoadDrones(dir),
			RockTypes = LoadList<Gameplay.RockType>(dir, "asteroids.json", "rockTypes").ToDictionary(r => r.Id, System.StringComparer.Ordinal),
			RaidModes = LoadList<Gameplay.RaidModeDefinition>(dir, "raid_modes.json", "modes").ToDictionary(r => r.Id, System.StringComparer.Ordinal),
			Research = LoadObject<ResearchTree>(dir, "research.json") ?? ResearchTree.Empty,
			Sectors = LoadList<SectorDefinition>(dir, "sectors.json", "sectors").ToDictionary(s => s.Id, System.StringComparer.Ordinal),
			Bases = LoadObject<BaseCatalog>(dir, "bases.json") ?? BaseCatalog.Empty,
		}.WithDerivedItemLinks();
		// Validation runs on the instance returned by WithDerivedItemLinks, and every broken
		// reference is gathered into a single message instead of stopping at the first.
		var errs = c.CheckReferences();
		if (errs.Count > 0) throw new InvalidDataException("content reference errors: " + string.Join("; ", errs));
		return c;
	}

	/// <summary>
	/// Computes, for each item id, the ordinal-sorted and de-duplicated ids of recipes and modules
	/// that consume it (UsedIn) and of weapons and modules it works with (CompatibleWith). It
	/// returns a new GameContent that shares every collection except Items. A property added to
	/// GameContent must also be copied in the initializer below, or it falls back to its default
	/// here.
	/// </summary>
	GameContent WithDerivedItemLinks()
	{
		var usedIn = new Dictionary<string, SortedSet<string>>(System.StringComparer.Ordinal);
		var compat = new Dictionary<string, SortedSet<string>>(System.StringComparer.Ordinal);
		// Adds what to the set for item, creating the set on first use; SortedSet drops repeats,
		// so a recipe listing the same input twice is recorded once.
		static void aux(Dictionary<string, SortedSet<string>> d, string item, string what)
		{
			if (!d.TryGetValue(item, out var s)) d[item] = s = new SortedSet<string>(System.StringComparer.Ordinal);
			s.Add(what);
		}
		// For example, a recipe "r1" with inputs "ore" and "ore" leaves usedIn["ore"] = {"r1"}.
		foreach (var r in Recipes.Values) foreach (var i in r.Inputs) aux(usedIn, i.ItemId, r.Id);
		foreach (var m in Modules.All)
		{
			// An ammo item is linked to the module as a use and to the weapon as a compatibility.
			// Unknown weapon ids are skipped here and reported later by CheckReferences.
			if (m.WeaponId is not null && Weapons.TryGetValue(m.WeaponId, out var w) && w.AmmoItemId is not null) { aux(usedIn, w.AmmoItemId, m.Id); aux(compat, w.AmmoItemId, w.Id); }
			// These ids are fixed strings. Links for ids that are not in Items are built but never
			// read, because only existing items are rebuilt below.
			if (m.HasTag("jump_drive")) { aux(usedIn, "jump_fuel_cell", m.Id); aux(compat, "jump_fuel_cell", m.Id); }
			if (m.HasTag("repair_kit_consumer")) aux(compat, "repair_kit", m.Id);
		}
		// Items with no links get empty lists, so UsedIn and CompatibleWith are never null after
		// loading.
		var items = Items.Values.Select(i => i with
		{
			UsedIn = usedIn.TryGetValue(i.Id, out var s) ? s.ToList() : new List<string>(),
			CompatibleWith = compat.TryGetValue(i.Id, out var c) ? c.ToList() : new List<string>(),
		}).ToDictionary(i => i.Id, System.StringComparer.Ordinal);
		return new GameContent { Directory = Directory, Modules = Modules, Items = items, Recipes = Recipes, LootTables = LootTables,
		                         Factions = Factions, Raids = Raids, Weapons = Weapons, Blueprints = Blueprints, Drones = Drones,
		                         RockTypes = RockTypes, RaidModes = RaidModes, Research = Research, Sectors = Sectors, Bases = Bases };
	}

	static DroneCatalog LoadDrones(string dir)
	{
		string file = Path.Combine(dir, "drones.json");
		return File.Exists(file)
			? JsonSerializer.Deserialize<DroneCatalog>(JsonNode.Parse(File.ReadAllText(file)), BraratoJson.Options) ?? DroneCatalog.Empty
			: DroneCatalog.Empty;
	}

	/// <summary>
	/// Returns null when the file is absent, and callers substitute the type's Empty instance.
	/// </summary>
	static T? LoadObject<T>(string dir, string file) where T : class
	{
		string path = Path.Combine(dir, file);
		return File.Exists(path)
			? JsonSerializer.Deserialize<T>(JsonNode.Parse(File.ReadAllText(path)), BraratoJson.Options)
			: null;
	}

	/// <summary>
	/// Reads the file as JSON and deserializes the array under the named top-level property; an
	/// absent file gives an empty list.
	/// </summary>
	static List<T> LoadList<T>(string dir, string file, string property)
	{
		string path = Path.Combine(dir, file);
		if (!File.Exists(path)) return [];
		var root = JsonNode.Parse(File.ReadAllText(path))!;
		return JsonSerializer.Deserialize<List<T>>(root[property], BraratoJson.Options) ?? [];
	}

	/// <summary>
	/// Returns one message per dangling id without throwing, so it can be called on any instance;
	/// Load throws when the list is not empty.
	/// </summary>
	public List<string> CheckReferences()
	{
		var errs = new List<string>();
		foreach (var m in Modules.All)
		{
			// Every module must have a backing item, while a weapon is checked only when one is
			// named.
			if (!Items.ContainsKey(m.ItemId)) errs.Add($"module {m.Id}: item {m.ItemId} missing");
			if (m.WeaponId is not null && !Weapons.ContainsKey(m.WeaponId)) errs.Add($"module {m.Id}: weapon {m.WeaponId} missing");
		}
		foreach (var r in Recipes.Values)
		{
			if (!Items.ContainsKey(r.OutputItemId)) errs.Add($"recipe {r.Id}: output {r.OutputItemId} missing");
			errs.AddRange(r.Inputs.Where(i => !Items.ContainsKey(i.ItemId)).Select(i => $"recipe {r.Id}: input {i.ItemId} missing"));
		}
		foreach (var t in LootTables.Values)
		{
			// Both the weighted entries and the guaranteed drops of a loot table must name
			// existing items.
			errs.AddRange(t.Entries.Where(e => !Items.ContainsKey(e.ItemId)).Select(e => $"loot {t.Id}: {e.ItemId} missing"));
			errs.AddRange(t.Guaranteed.Where(e => !Items.ContainsKey(e.ItemId)).Select(e => $"loot {t.Id}: {e.ItemId} missing"));
		}
		foreach (var d in Drones.Drones)
		{
			if (!Items.ContainsKey(d.ItemId)) errs.Add($"drone {d.Id}: item {d.ItemId} missing");
			if (d.WeaponId is not null && !Weapons.ContainsKey(d.WeaponId)) errs.Add($"drone {d.Id}: weapon {d.WeaponId} missing");
		}
		foreach (var m in RaidModes.Values)
			errs.AddRange(m.Layouts.Where(l => !Raids.ContainsKey(l)).Select(l => $"mode {m.Id}: layout {l} missing"));
		foreach (var s in Sectors.Values)
		{
			errs.AddRange(s.Layouts.Where(l => !Raids.ContainsKey(l)).Select(l => $"sector {s.Id}: layout {l} missing"));
			// Sector influence is keyed by faction id, so only the keys are checked.
			errs.AddRange(s.Influence.Keys.Where(k => !Factions.ContainsKey(k)).Select(k => $"sector {s.Id}: faction {k} missing"));
		}
		foreach (var r in RockTypes.Values)
			errs.AddRange(r.Composition.Where(c => !Items.ContainsKey(c.ItemId)).Select(c => $"rock {r.Id}: item {c.ItemId} missing"));
		foreach (var w in Weapons.Values) if (w.AmmoItemId is not null && !Items.ContainsKey(w.AmmoItemId)) errs.Add($"weapon {w.Id}: ammo {w.AmmoItemId} missing");
		// A visual alias must resolve to another module of the same Size; a missing alias and a
		// size mismatch share one message.
		foreach (var m in Modules.All.Where(m => m.VisualId is not null))
			if (!Modules.TryGet(m.VisualId!, out var v) || v.Size != m.Size) errs.Add($"module {m.Id}: visual alias {m.VisualId} missing or of another size");
		foreach (var r in Raids.Values)
		{
			errs.AddRange(r.LootTableIds.Where(id => !LootTables.ContainsKey(id)).Select(id => $"raid {r.Id}: loot {id} missing"));
			errs.AddRange(r.FactionIds.Where(id => !Factions.ContainsKey(id)).Select(id => $"raid {r.Id}: faction {id} missing"));
		}
		foreach (var f in Factions.Values)
		{
			errs.AddRange(f.LootTableIds.Where(id => !LootTables.ContainsKey(id)).Select(id => $"faction {f.Id}: loot {id} missing"));
			errs.AddRange(f.NpcBlueprintIds.Where(id => !Blueprints.ContainsKey(id)).Select(id => $"faction {f.Id}: blueprint {id} missing"));
		}
		// The base catalog checks its own references against this whole content object, and its
		// errors are appended after all the others.
		errs.AddRange(Bases.Check(this));
		return errs;
	}
}
