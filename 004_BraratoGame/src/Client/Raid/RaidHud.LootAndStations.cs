/*
 * Rebuilds parts of the raid HUD from the RaidClient's current state: the loot list of nearby
 * containers followed by ship cargo and loaded ammo, the crew-station panel for the gunner,
 * engineer and sensors seats, and the damage floaters and hit ribbons fed by combat results.
 * FillLoot and UpdateStation clear their container and recreate every row on each call, so each
 * button captures the ids, indices and quantities of that moment and sends an action through
 * c.SendAction instead of changing state locally. AddHitResult only updates marker timers, the
 * _dmgNumbers queue and the _ribbons counters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Brarato.Core.World;
using Brarato.Core.Ships;
using Brarato.Core.Crafting;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Brarato.Game.Server;
using Brarato.Game.Client;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.Hangar;

namespace Brarato.Game.Client.Raid;

/// <summary>Raid heads-up display (client only).</summary>
public partial class RaidHud : Control
{
	/// <summary>Loot menu: lists nearby containers with pickup buttons. Each row shows the
	/// reason when the container is out of reach.</summary>
	private void FillLoot(RaidClient c)
	{
		// QueueFree defers deletion to the end of the frame, so the old rows linger until then
		// while the whole list is rebuilt from scratch.
		foreach (var n in _lootList.GetChildren()) n.QueueFree();
		var me = Session.EyeWorld();
		// The conditional binds looser than +, so in EVA the reach is a flat 6 m; otherwise it is
		// 80 m plus half the diagonal of the own ship's bounds, e.g. a diagonal of 40 gives 80 +
		// 20 = 100, or plain 80 if the own ship is unknown.
		float b = Session.Mode == ViewMode.Eva ? 6f : 80f
			+ (c.Ships.TryGetValue(c.MyShip, out var ms)
				? ShipGeometry.Bounds(ms.Bp, GameData.Modules).Size.Length() * 0.5f : 0f);
		// Non-zero only when walking aboard the own hull and that hull is registered as a base; 0
		// means "not in a base" both for LootReachFor and for the reason text.
		int base0 = Session.Mode == ViewMode.Walking
			&& c.Bases.ByHull(c.MyShip) != null ? c.MyShip : 0;
		// Inside a base the distance is taken from the crew member's render position, carried into
		// world space by the ship node's transform.
		if (base0 != 0 && Session.ShipNodes.TryGetValue(base0, out var bn))
			me = bn.Transform * Session.CrewRenderPos; // reach measured between crewmates
		bool any = false;
		foreach (var ct in c.Containers.Values.OrderBy(x => x.Pos.DistanceTo(me)))
		{
			float d = ct.Pos.DistanceTo(me);
			// Containers up to 400 m beyond reach are still listed, greyed and disabled, so the
			// player sees what is close but not yet reachable.
			if (d > b + 400f) continue;
			any = true;
			int cb = c.Bases.ContainerBase(ct.Id);
			// A negative reach means the container cannot be looted from the current situation at
			// all, not merely that it is too far.
			float reach = BaseRules.LootReachFor(base0, cb, b);
			bool near = reach >= 0f && d <= reach;
			// Negative reach gives a base-related reason, chosen by whether the player is inside a
			// base; a positive reach that is exceeded says to walk for base crates (cb != 0) or to
			// fly closer otherwise.
			string why = near ? "" : reach < 0f
				? (base0 != 0 ? "(outside the base)" : "(base crate: dock and walk up to it)")
				: (cb != 0 ? "(walk up to it)" : "(too far: fly closer or use the tractor beam)");
			_lootList.AddChild(UiTheme.Label(
				$"{ct.Label} — {d:0} m {why}", 14, near ? UiTheme.Amber : UiTheme.TextDim));
			for (int i = 0; i < ct.Items.Count; i++)
			{
				var (it, qty) = ct.Items[i];
				var row = UiTheme.HBox(6);
				var name = UiTheme.Label($"  {HangarData.ItemName(it)} ×{qty}", 13,
					HangarData.RarityColor(HangarData.ItemRarity(it)));
				name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				row.AddChild(name);
				// The for loop's i is a single variable shared by every lambda, so each button
				// needs its own copy or all would send the final index.
				int idx = i, id = ct.Id, cnt = qty;
				bool rare = HangarData.ItemRarity(it).ToLowerInvariant()
					is "rare" or "epic" or "legendary";
				var take = UiTheme.Button("Take", () =>
				{
					// The quantity travels in the vector's X, so the button requests the whole
					// stack as it stood when the list was built.
					c.SendAction(ActionKind.TakeLoot, id, idx, new Vector3(cnt, 0, 0));
					// Falls back to the generic pickup sound when the rare clip cannot be found.
					GameAssets.Play2D(Session, rare && GameAssets.Sfx("loot_pickup_rare") != null
						? "loot_pickup_rare" : "inventory_pickup");
				});
				UiTheme.SetEnabled(take, near, "Out of reach");
				row.AddChild(take);
				_lootList.AddChild(row);
			}
		}
		// any is set only by containers inside the listing window, so this hint also appears when
		// containers exist but are all more than 400 m past reach.
		if (!any)
			_lootList.AddChild(UiTheme.Label(
				"No containers nearby. Wrecks and derelicts carry cargo; destroyed ships drop loot.", 13, UiTheme.TextDim));
		_lootList.AddChild(new HSeparator());
		_lootList.AddChild(UiTheme.Label(
			$"SHIP CARGO {c.CargoUsed:0}/{c.CargoCap:0} m³", 14, UiTheme.Cyan));
		// Sorting by item key keeps the cargo rows in a stable order across rebuilds.
		foreach (var (it, qty) in c.Cargo.OrderBy(k => k.Key))
			_lootList.AddChild(UiTheme.Label($"  {HangarData.ItemName(it)} ×{qty}", 13));
		foreach (var (ammo, qty) in c.Ammo)
			_lootList.AddChild(UiTheme.Label(
				$"  {HangarData.ItemName(ammo)} ×{qty} (loaded)", 13, UiTheme.TextDim));
	}

	/// <summary>Crew stations: gunner, engineer and sensors get small per-station panels
	/// fed by authoritative state.</summary>
	private void UpdateStation(RaidClient c)
	{
		// Outside Station view the seat counts as None, which hides the panel.
		var st = Session.Mode == ViewMode.Station ? Session.Station : CrewStation.None;
		_station.Visible = st is CrewStation.Gunner or CrewStation.Engineer or CrewStation.Sensors;
		_radar.GetParent<Control>().Visible = false;
		// _stationShown is reset when the panel is hidden or the own ship is missing from the
		// snapshot.
		if (!_station.Visible || !c.Ships.TryGetValue(c.MyShip, out var ship))
		{
			_stationShown = CrewStation.None;
			return;
		}
		// The contacts graph is only detached, not freed, so the same node and the history pushed
		// into it survive each rebuild.
		foreach (var n in _stationBody.GetChildren())
			if (n == _contactsGraph) _stationBody.RemoveChild(n);
			else n.QueueFree();
		_stationShown = st;
		switch (st)
		{
			case CrewStation.Gunner:
				_stationBody.AddChild(UiTheme.Header("Gunnery"));
				_stationBody.AddChild(UiTheme.Label("Mouse aims turrets within their arc. LMB fires. R cycles target lock.", 12, UiTheme.TextDim));
				foreach (var m in ship.Bp.Modules.Where(m => GameData.Modules.Get(m.ModuleId).WeaponId != null))
				{
					var live = ship.Modules.GetValueOrDefault(m.Slot).Status;
					_stationBody.AddChild(UiTheme.Label($"{GameData.Modules.Get(m.ModuleId).Name}: {live}", 13,
						live == ModuleStatus.Operational ? UiTheme.Text : UiTheme.Red));
				}
				_stationBody.AddChild(UiTheme.Label(
					$"Heat {c.Own.Heat:0}/{c.Own.HeatCap:0}{(c.Own.Overheated ? " OVERHEATED" : "")}  battery {c.Own.Battery:0}", 13,
					c.Own.Overheated ? UiTheme.Red : UiTheme.Amber));
				break;
			case CrewStation.Engineer:
				_stationBody.AddChild(UiTheme.Header("Engineering"));
				var grid = new HexGrid { CustomMinimumSize = new Vector2(330, 170), Look = UiLook.Grunge };
				foreach (var m in ship.Bp.Modules)
				{
					var (hp, status) = ship.Modules.GetValueOrDefault(m.Slot);
					var def = GameData.Modules.TryGet(m.ModuleId, out var d) ? d : null;
					// Health fraction, forced to 0 when destroyed; the divisor is at least 1, and
					// an unknown module uses 1, e.g. hp 30 with MaxHp 120 gives 0.25.
					float f = status == ModuleStatus.Destroyed ? 0 : hp / Mathf.Max(def?.MaxHp ?? 1, 1);
					// Cells lie on the blueprint's X/Z plane and are flagged when not operational
					// or when the ship is overheated and the module generates heat.
					grid.Cells.Add((new Vector2(m.Position.X, (float)m.Position.Z), f,
						status != ModuleStatus.Operational || (c.Own.Overheated && (def?.HeatGen ?? 0) > 0),
						def?.Name ?? m.ModuleId));
				}
				int functional = ship.Modules.Values.Count(s => s.Status == ModuleStatus.Operational);
				var scan = new FramePanel { Header = "body scan", Tag = $"{functional}/{ship.Modules.Count} ok", Look = UiLook.Grunge };
				scan.AddChild(grid);
				_stationBody.AddChild(scan);
				// Both meters show 0 when their cap is zero instead of dividing by it.
				_stationBody.AddChild(new SegmentedMeter
				{
					Label = "heat",
					Value = c.Own.HeatCap > 0 ? c.Own.Heat / c.Own.HeatCap : 0,
					Look = UiLook.Grunge,
					Fill = UiLook.Grunge.Warn,
					CustomMinimumSize = new Vector2(320, 16),
				});
				_stationBody.AddChild(new SegmentedMeter
				{
					Label = "battery",
					Value = c.Own.BatteryCap > 0 ? c.Own.Battery / c.Own.BatteryCap : 0,
					Look = UiLook.Grunge,
					CustomMinimumSize = new Vector2(320, 16),
				});
				var powerRow = UiTheme.HBox(6);
				powerRow.AddChild(UiTheme.Label($"Power load {c.Own.PowerLoad:P0}", 15));
				// PowerLoad is read at click time, so each press steps from the latest known value
				// by 0.1, e.g. 0.5 becomes 0.4 or 0.6.
				powerRow.AddChild(UiTheme.Button("−", () => c.SendAction(ActionKind.SetPowerLoad, 0, 0,
					new Vector3(c.Own.PowerLoad - 0.1f, 0, 0))));
				powerRow.AddChild(UiTheme.Button("+", () => c.SendAction(ActionKind.SetPowerLoad, 0, 0,
					new Vector3(c.Own.PowerLoad + 0.1f, 0, 0))));
				_stationBody.AddChild(powerRow);
				_stationBody.AddChild(UiTheme.Label($"Repair kits in cargo: {c.Cargo.GetValueOrDefault("repair_kit")}", 13, UiTheme.Amber));
				// This takes the ten lowest-hp non-destroyed modules that are below full health.
				foreach (var (slot, (hp, status)) in ship.Modules.OrderBy(kv => kv.Value.Hp)
					.Where(kv => kv.Value.Status != ModuleStatus.Destroyed
						&& kv.Value.Hp < GameData.Modules.Get(ship.Bp.Modules.First(m => m.Slot == kv.Key).ModuleId).MaxHp)
					.Take(10))
				{
					// The definition is found through the blueprint entry for this slot; First
					// throws if the blueprint has no module in that slot.
					var def = GameData.Modules.Get(ship.Bp.Modules.First(m => m.Slot == slot).ModuleId);
					if (hp >= def.MaxHp) continue;
					var row = UiTheme.HBox(6);
					var name = UiTheme.Label($"{def.Name} {hp / def.MaxHp:P0} {status}", 13,
						status == ModuleStatus.Disabled ? UiTheme.Red : UiTheme.Text);
					name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
					row.AddChild(name);
					int s = slot;
					var repair = UiTheme.Button("Repair", () =>
					{
						c.SendAction(ActionKind.Repair, s);
						GameAssets.Play2D(Session, "repair_tool");
					});
					// Repair stays visible but disabled, with a tooltip, while the cargo holds no
					// repair kit.
					UiTheme.SetEnabled(repair, c.Cargo.GetValueOrDefault("repair_kit") > 0, "No repair kits");
					row.AddChild(repair);
					_stationBody.AddChild(row);
				}
				break;
			case CrewStation.Sensors:
				{
					_stationBody.AddChild(UiTheme.Header("Sensors"));
					var g = new RadarScope { Range = 8000f, CustomMinimumSize = new Vector2(220, 220) };
					// The inverse rotation turns world offsets into the ship's own frame; the blip
					// uses X and negated Z, so a contact 100 m along local -Z plots at (0, 100).
					var basis = new Basis(ship.Latest.Rot).Inverse();
					foreach (var o in c.Ships.Values.Where(o => o.Id != ship.Id))
					{
						var rel = basis * (o.Latest.Pos - ship.Latest.Pos);
						// The third value marks the blip of the currently locked target.
						g.Blips.Add((new Vector2(rel.X, -rel.Z), FactionColor(o), o.Id == c.Own.Lock));
					}
					_stationBody.AddChild(g);
					// Pushes the count of other ships, debris included, into the graph's history.
					_contactsGraph.Push(c.Ships.Count - 1);
					// A node can have only one parent, so the graph is detached from wherever it
					// sits before being added again.
					_contactsGraph.GetParent()?.RemoveChild(_contactsGraph);
					_stationBody.AddChild(_contactsGraph);
					_stationBody.AddChild(UiTheme.Button("Active sweep (V)",
						() => c.SendAction(ActionKind.Ping), "Reveals contacts up to 12 km — and your position"));
					var me = ship.Latest.Pos;
					// The contact list shows the eight nearest ships, leaving out debris and the
					// own ship.
					foreach (var o in c.Ships.Values.Where(o => o.Id != ship.Id && !o.Debris)
						.OrderBy(o => o.Latest.Pos.DistanceTo(me)).Take(8))
					{
						var row = UiTheme.HBox(6);
						var lbl = UiTheme.Label($"{o.Name} {o.Latest.Pos.DistanceTo(me):0} m", 13, FactionColor(o));
						lbl.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
						row.AddChild(lbl);
						int id = o.Id;
						row.AddChild(UiTheme.Button(o.Id == c.Own.Lock ? "Locked" : "Lock",
							() => c.SendAction(ActionKind.Lock, id)));
						_stationBody.AddChild(row);
					}
				}
				break;
		}
	}

	/// <summary>Adds a combat exchange to the damage floaters and ribbon.</summary>
	public void AddHitResult(HitResultKind kind, float damage, Vector3 point)
	{
		// Restarts the hit marker on every result and the stronger crit marker only for
		// penetrations and module kills.
		_gunHitMarker = 0.22f;
		if (kind is HitResultKind.Penetration or HitResultKind.ModuleDestroyed) _gunCritMarker = 0.35f;
		var col = kind switch
		{
			HitResultKind.Shield => UiTheme.Cyan,
			HitResultKind.Ricochet => UiTheme.TextDim,
			HitResultKind.Penetration or HitResultKind.ModuleDestroyed => UiTheme.Amber,
			HitResultKind.Fire => UiTheme.Red,
			_ => UiTheme.Text,
		};
		// numbers are for actual damage
		if (damage >= 1f || kind == HitResultKind.Ricochet)
		{
			// rapid hits on the same point merge into one stacking counter instead of overlapping
			// floaters — the age resets to full life so the stack keeps rising while the user reads
			int hit = _dmgNumbers.FindIndex(d => d.age < 0.35f
				&& d.point.DistanceTo(point) < 12f && d.col == col);
			// Merging needs a numeric text, so a "✕" floater never absorbs later hits; e.g. 40
			// followed by 25 within 12 m and of the same colour reads "65".
			if (hit >= 0 && float.TryParse(_dmgNumbers[hit].text, out float prev))
				_dmgNumbers[hit] = (_dmgNumbers[hit].point, $"{prev + damage:0}", col, 0f);
			// cap the queue: heavy fire in a cluttered scene must not spawn unbounded labels
			else if (_dmgNumbers.Count < 24) _dmgNumbers.Add((point, kind == HitResultKind.Ricochet && damage < 1f ? "✕" : $"{damage:0}", col, 0f));
		}
		(int c, _) = _ribbons.GetValueOrDefault(kind);
		_ribbons[kind] = (c + 1, 0f);
	}
}
