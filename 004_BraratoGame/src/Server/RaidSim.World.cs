/*
 * Builds and runs the physical world of one raid. The constructor derives random streams,
 * difficulty, time limit and layout from the manifest, then fills the world with containers,
 * mines, NPCs and bases. Per-tick steps move flares, resolve collisions and apply hazard damage.
 * Two spatial caches keyed by cell are rebuilt lazily whenever TickCount has moved on. Rock and
 * ship contacts both go through SphereVsShip and FlightModel.ResolveCollision, and all damage ends
 * in ApplyHit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core.Loot;
using Brarato.Core.Ships;
using Brarato.Game.Client.Space;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

/// <summary>
/// The ONLY authority over a raid. Every ship moves through FlightModel.Step, and damage uses
/// the ship's rotated world transform to find the struck module.
/// </summary>
public sealed partial class RaidSim : IServerTransportHandler
{
	public RaidManifest Manifest { get; }
	public RaidWorldLayout World { get; }
	public RaidDefinition? Def { get; }
	public float Difficulty { get; }
	public NpcDifficultyProfile NpcProfileD { get; }
	public ServerTransport Transport { get; }
	public long TickCount { get; private set; }
	public float Time { get; private set; }
	public float MaxSeconds { get; }
	public event Action<RaidCheckpoint>? CheckpointReady;
	public event Action<RaidResult>? ResultReady;
	public event Action<string>? Aborted;
	public bool Ended { get; private set; }
	public RaidResult? Result { get; private set; }
	public bool FastExtraction { get; set; }

	/// <summary>A raid with no transport, stepped in process.</summary>
	public RaidSim(RaidManifest manifest, byte[] secret) : this(manifest, secret, null!) { }

	/// <summary>
	/// Order matters: NpcProfileD must be set before BuildWorld reads its budget, World must exist
	/// before the asteroid grid is built from it, and players spawn only after the world is
	/// populated.
	/// </summary>
	public RaidSim(RaidManifest manifest, byte[] secret, ServerTransport transport)
	{
		Manifest = manifest;
		Transport = transport;
		_secret = secret;
		// Masking keeps the low 31 bits, so the cast to int is never negative; for example, seed
		// 0x180000001 becomes 1.
		_rng = new Random((int)(manifest.Seed & 0x7FFFFFFF));
		// Shift binds tighter than &, so this takes the seed shifted right by one and then masked,
		// giving a second stream distinct from _rng.
		_baseRng = new Random((int)(manifest.Seed >> 1 & 0x7FFFFFFF));
		_bw = new ByteWriter(4096);
		_devBaseTour = Args.Has("--dev-base-tour");
		var content = GameData.Content;
		Def = content.Raids.GetValueOrDefault(manifest.RaidType);
		// A --difficulty argument overrides the manifest value, and either is clamped to 0..1.
		Difficulty = Math.Clamp(Args.GetFloat("--difficulty", manifest.Difficulty), 0f, 1f);
		NpcProfileD = Def is null ? DifficultyRules.Fallback.At(Difficulty) : DifficultyRules.Profile(Def, Difficulty);
		NpcProfileD = DifficultyRules.ScaleForParty(NpcProfileD, Def, manifest.Players.Count);
		// A positive manifest value wins, then the definition's value, then 25; with neither,
		// MaxSeconds is 1500, and it never drops below 60.
		var minutes = manifest.MaxDurationMinutes > 0 ? manifest.MaxDurationMinutes : Def?.MaxDurationMinutes ?? 25;
		MaxSeconds = Math.Max(60f, minutes * 60f);
		World = RaidWorldLayout.Generate((int)(manifest.Seed & 0x7FFFFFFF), manifest.RaidType, LayoutParams(Def));
		_loot = new LootGenerator(content);
		// Static colliders join the asteroid grid as rocks with negative ids.
		_asteroids = new AsteroidGrid(World.Asteroids.Concat(World.Colliders.Select((c, i) => new Asteroid(-1 - i, c.Pos, c.Radius, Quaternion.Identity, 255))));
		BuildWorld();
		SpawnPlayers();
		if (Manifest.Practice) SetupRange();
		if (Args.Has("--dev-damage-own")) DevDamageOwn();
		Log.Info("raid", $"raid {manifest.RaidId} type={manifest.RaidType} seed={manifest.Seed} ships={Ships.Count} containers={Containers.Count} max={MaxSeconds:0}s");
	}

	/// <summary>
	/// Empty faction or loot-table lists fall back to the defaults, and extraction points are at
	/// least 1.
	/// </summary>
	public static RaidLayoutParams LayoutParams(RaidDefinition? d)
	{
		if (d is null) return RaidLayoutParams.Default;
		return new RaidLayoutParams(
			d.FactionIds.Count > 0 ? d.FactionIds : RaidLayoutParams.Default.Factions,
			d.LootTableIds.Count > 0 ? d.LootTableIds : RaidLayoutParams.Default.LootTables,
			Math.Max(1, d.ExtractionPoints), d.Risk, d.Objective, d.BaseIds);
	}

	/// <summary>
	/// Post-increment returns the current value and then advances it, so containers and flares
	/// created here share one id sequence.
	/// </summary>
	public int NewId() => _nextId++;

	private void BuildWorld()
	{
		// Practice raids get no containers, mines, NPCs or bases.
		if (Manifest.Practice) return;
		var content = GameData.Content;
		foreach (var spot in World.LootSpots)
		{
			// The spot's own table is used if it is known, otherwise the definition's first table;
			// if neither is known, the next line skips the spot.
			var table = content.LootTables.ContainsKey(spot.TableId) ? spot.TableId : Def?.LootTableIds.FirstOrDefault() ?? spot.TableId;
			if (!content.LootTables.ContainsKey(table)) continue;
			var c = new SimContainer { Id = NewId(), Pos = spot.Pos, Label = "Cargo container" };
			// Mixing the raid seed with the spot id gives each spot the same loot for a given
			// seed, whatever order the spots are visited in.
			c.Items.AddRange(RollLoot(table, DeterministicRng.Mix((ulong)Manifest.Seed, (ulong)spot.Id)));
			Containers[c.Id] = c;
		}
		foreach (var field in World.Hazards.Where(x => x.Type == HazardType.Minefield))
		{
			// Seeding by field id places the 25 mines identically every run, each axis offset
			// within ±radius, so they fill a cube rather than a sphere.
			var r = new Random(field.Id);
			for (var i = 0; i < 25; i++)
			{
				var off = new Vector3((float)r.NextDouble() - 0.5f, (float)r.NextDouble() - 0.5f, (float)r.NextDouble() - 0.5f) * 2f * field.Radius;
				// Mines start armed; StepHazards disarms each one when it detonates.
				Mines.Add((field.Pos + off, true));
			}
		}
		var spawn = World.PlayerSpawns.Count > 0 ? World.PlayerSpawns[0] : Vector3.Zero;
		// NPCs are kept away from the first player spawn: 5000 below difficulty 0.3, otherwise
		// 3200.
		var keepOut = NpcProfileD.Difficulty < 0.3f ? 5000f : 3200f;
		var perGroup = new Dictionary<int, int>();
		var spawned = 0;
		// Spawns at points of interest first, then the rest, each by id.
		foreach (var n in World.NpcSpawns.OrderBy(x => x.PoiId == 0 ? 1 : 0).ThenBy(x => x.Id))
		{
			// Spawns without a point of interest are grouped in threes by id: ids 0–2 form group
			// -1 and ids 3–5 form group -2.
			var group = n.PoiId != 0 ? n.PoiId : -1 - n.Id / 3;
			if (spawned >= NpcProfileD.NpcCount) continue;
			// The counters only advance when a ship actually spawned, so a failed or too-close
			// spawn does not use up budget or group size.
			if (n.Pos.DistanceTo(spawn) < keepOut || perGroup.GetValueOrDefault(group) >= NpcProfileD.GroupSize || SpawnNpc(n) is null) continue;
			perGroup[group] = perGroup.GetValueOrDefault(group) + 1;
			spawned++;
		}
		BuildBases();
		Log.Info("raid", $"difficulty {Difficulty:0.00}: {spawned} NPCs (budget {NpcProfileD.NpcCount}, groups of {NpcProfileD.GroupSize}, tier {NpcProfileD.ShipTier}, accuracy x{NpcProfileD.AccuracyMultiplier:0.00})");
	}

	public SimShip? SpawnNpc(NpcSpawn n)
	{
		var content = GameData.Content;
		// An unknown faction or an empty blueprint list yields no ship.
		if (!content.Factions.TryGetValue(n.Faction, out var faction) || faction.NpcBlueprintIds.Count == 0) return null;
		// Known blueprints, lightest (by total module mass) first.
		var ids = faction.NpcBlueprintIds.Where(content.Blueprints.ContainsKey)
			.OrderBy(id => content.Blueprints[id].Blueprint.Modules.Sum(m => content.Modules.TryGet(m.ModuleId, out var md) ? md.Mass : 0f))
			.ToList();
		// If none of the ids are known, the raw list is used, and the blueprint lookup below then
		// warns and returns null.
		if (ids.Count == 0) ids = faction.NpcBlueprintIds.ToList();
		// The ship tier picks a third of the list.
		var tier = Math.Clamp(NpcProfileD.ShipTier - 1, 0, 2);
		var lo = ids.Count * tier / 3;
		var hi = Math.Max(lo + 1, ids.Count * (tier + 1) / 3);
		var bpId = ids[Math.Min(ids.Count - 1, lo + Math.Abs(n.Id) % (hi - lo))];
		if (!content.Blueprints.TryGetValue(bpId, out var bp))
		{
			Log.Warn("raid", "faction " + n.Faction + ": unknown npc blueprint " + bpId);
			return null;
		}
		// Yaw is derived from the spawn id at 1.3 radians per id, so spawns face varied but
		// repeatable directions.
		var ship = CreateShip(bp.Blueprint.Clone(), null, n.Pos, Quaternion.FromEuler(new Vector3(0f, n.Id * 1.3f, 0f)));
		ship.IsNpc = true;
		ship.Faction = n.Faction;
		var suffix = bp.Blueprint.Name.Split('_').Last();
		// The name is the faction's first word plus the blueprint name's last underscore-separated
		// part, capitalised.
		ship.Name = $"{faction.Name.Split(' ')[0]} {char.ToUpperInvariant(suffix[0])}{suffix.Substring(1)}";
		ship.Brain = new NpcBrain(NpcProfile.For(faction, NpcProfileD), n, World);
		foreach (var weapon in ship.Weapons.Where(x => x.Def.AmmoItemId != null))
		{
			// Homing launchers get 6 rounds and all other ammo weapons 400, added to any stock
			// already held, so weapons sharing an ammo item accumulate.
			var rounds = weapon.Def.Guidance == WeaponGuidance.Homing ? 6 : 400;
			ship.Ammo[weapon.Def.AmmoItemId!] = ship.Ammo.GetValueOrDefault(weapon.Def.AmmoItemId!) + rounds;
		}
		return ship;
	}

	/// <summary>A spawn point beside the densest asteroid cluster, clear of rocks and colliders.</summary>
	private (Vector3, Quaternion)? DevFieldSpawn(int index)
	{
		if (World.Asteroids.Count == 0) return null;
		// The densest rock is the one with the most rocks within 600 m (360000 is 600 squared).
		var rock = World.Asteroids.MaxBy(a => World.Asteroids.Count(b => b.Pos.DistanceSquaredTo(a.Pos) < 360000f));
		var star = SpaceEnvironment.RaidStarDir(World.Seed);
		var away = new Vector3(-star.X, 0f, -star.Z).Normalized();
		// The point lies 1600 m from that rock on the side away from the star, projected onto the
		// horizontal plane, with each index 80 m further along x.
		var p = rock.Pos + away * 1600f + new Vector3(index * 80f, 60f, 0f);
		for (var tries = 0; tries < 40 && (World.Asteroids.Any(a => a.Pos.DistanceTo(p) < a.Radius + 250f) || World.Colliders.Any(c => c.Pos.DistanceTo(p) < c.Radius + 250f)); tries++)
			p += away * 150f;
		// The spawn moves outward in 150 m steps, up to 40 times, until it has 250 m clearance;
		// the rotation faces the rock.
		return (p, Basis.LookingAt((rock.Pos - p).Normalized(), Vector3.Up).GetRotationQuaternion());
	}

	/// <summary>
	/// FloorToInt makes negative coordinates fall into cell -1 rather than sharing cell 0.
	/// </summary>
	private static (int, int, int) BKey(Vector3 p) =>
		(Mathf.FloorToInt(p.X / BroadCell), Mathf.FloorToInt(p.Y / BroadCell), Mathf.FloorToInt(p.Z / BroadCell));

	private void RebuildBroadphase()
	{
		// Lists are cleared but kept, so cells that empty out stay in the dictionary and are
		// reused.
		foreach (var l in _broad.Values) l.Clear();
		foreach (var s in Ships.Values)
		{
			var k = BKey(s.Pos);
			if (!_broad.TryGetValue(k, out var l)) _broad[k] = l = new List<SimShip>();
			l.Add(s);
		}
		_broadTick = TickCount;
	}

	/// <summary>Packs a cell key into 21 bits per axis.</summary>
	private static long Pack(int x, int y, int z) =>
		(long)(x & 0x1FFFFF) << 42 | (long)(y & 0x1FFFFF) << 21 | (long)(z & 0x1FFFFF);

	/// <summary>
	/// All ships (including the caller) in the 3x3x3 cell neighbourhood of <paramref name="p"/>,
	/// in Ships.Values order. The neighbourhoods are built once per tick and cached per cell.
	/// </summary>
	private List<SimShip> ShipsNearCached(Vector3 p)
	{
		// On a new tick, every ship is inserted into all 27 cells around its own, so a later
		// single-cell lookup already yields the whole neighbourhood. The lists return to the pool
		// for reuse.
		if (_nearShipsTick != TickCount)
		{
			foreach (var l in _nearShips.Values) { l.Clear(); _nearPool.Push(l); }
			_nearShips.Clear();
			_nearShipsTick = TickCount;
				foreach (var s in Ships.Values)
				{
					var (kx, ky, kz) = BKey(s.Pos);
					for (var dx = -1; dx <= 1; dx++)
						for (var dy = -1; dy <= 1; dy++)
							for (var dz = -1; dz <= 1; dz++)
							{
								var k = Pack(kx + dx, ky + dy, kz + dz);
								if (!_nearShips.TryGetValue(k, out var l)) _nearShips[k] = l = _nearPool.Count > 0 ? _nearPool.Pop() : new List<SimShip>(8);
								l.Add(s);
							}
				}
		}
		var (cx, cy, cz) = BKey(p);
		// The returned list is owned by the cache and refilled on the next tick.
		return _nearShips.TryGetValue(Pack(cx, cy, cz), out var v) ? v : _noShips;
	}
	public List<SimShip> ShipsNear(Vector3 p)
	{
		// The grid is rebuilt at most once per tick. The ContainsKey filter drops ships removed
		// since that rebuild.
		if (_broadTick != TickCount) RebuildBroadphase();
		_near.Clear();
		var (cx, cy, cz) = BKey(p);
		for (var dx = -1; dx <= 1; dx++)
		for (var dy = -1; dy <= 1; dy++)
		for (var dz = -1; dz <= 1; dz++)
		    if (_broad.TryGetValue((cx + dx, cy + dy, cz + dz), out var b))
				foreach (var s in b) if (Ships.ContainsKey(s.Id)) _near.Add(s);
		// _near is reused on every call, so a caller that calls again while iterating must copy it
		// first, as StepCollisions does with ToArray.
		return _near;
	}
	private void LaunchFlares(SimShip s, SimWeapon w)
	{
		// The cartridge the launcher actually uses.
		var ammo = w.Def.AmmoItemId ?? "flare_cartridge";
		var salvo = Countermeasures.SalvoFlares(w.Def, s.Ammo.GetValueOrDefault(ammo));
		// An empty salvo notifies the crew and clears the request, so it is not retried every
		// tick.
		if (salvo <= 0) { NotifyCrew(s, "No flare cartridges left."); s.FlareRequest = false; return; }
		s.Ammo[ammo] -= salvo;
		s.CargoDirty = true; // the live ammo readout follows the cartridges
		w.Cooldown = Countermeasures.Cooldown(w.Def);
		var xform = s.Xform;
			var origin = xform * w.LocalMuzzle;
			var back = (xform.Basis * w.LocalForward).Normalized();
			// The cone is at least 20° wide, whatever the weapon's spread.
			var spread = Mathf.DegToRad(Mathf.Max(w.Def.SpreadDegrees, 20f));
			var created = new List<SimFlare>();
			for (var i = 0; i < salvo; i++)
			{
				// Two alternating cone rings, turned by the golden angle around the launch axis.
				var right = back.Cross(Vector3.Up);
				if (right.LengthSquared() <= 0.01f) right = Vector3.Right;
				else right = (back.Cross(Vector3.Up)).Normalized();
				// Even flares tilt by 0.4 of the spread and odd ones by the full spread, and each
				// is turned a further 2.399963 rad around the axis, so the salvo fans out without
				// overlapping.
				var aim = back.Rotated(right, spread * (0.4f + 0.6f * (i % 2))).Rotated(back, i * 2.399963f);
				var dir = aim.Normalized();
				// Flares leave at 45 relative to the ship's velocity and live at least 1 second.
				var f = new SimFlare { Id = NewId(), Owner = s.Id, Pos = origin, Vel = s.Vel + dir * 45f, Life = Mathf.Max(w.Def.FlareLifetimeSeconds, 1f) };
				Flares.Add(f); created.Add(f);
				BroadcastFire(s.Id, 4, origin, f.Vel, f.Life, f.Id); // visuals only — the server decides whether the flare matters
			}
			FlaresLaunched += salvo;
			// Decoying is decided HERE on the server — never from a client's local guess.
			var centre = created.Aggregate(Vector3.Zero, (a, f) => a + f.Pos) / created.Count;
			// Only kind 1 projectiles homing on this ship and not yet decoyed are candidates. The
			// release angle is measured to a point 30 m behind the salvo centre.
			var contacts = Projectiles.Where(p => p.Kind == 1 && p.Homing == s.Id && p.Decoy == 0)
				.Select(p => new MissileContact((ulong)p.Id, p.Seeker,
					Countermeasures.ReleaseAngle(p.Pos.N(), s.Pos.N(), (centre + back * 30f).N()),
					p.Pos.DistanceTo(s.Pos))).ToList();
				// Seeding with the raid seed and the first flare id makes the outcome repeatable
				// for the same raid and salvo.
				foreach (var o in Countermeasures.Resolve((ulong)Manifest.Seed, (ulong)created[0].Id, w.Def, salvo, contacts))
				{
					if (!o.Distracted) continue;
					var p = Projectiles.Find(p => p.Id == (long)o.MissileId);
					if (p is null) continue;
					p.Homing = 0; // tumbles to a stop — same on every client
					p.Decoy = created[Math.Clamp(o.FlareIndex, 0, created.Count - 1)].Id;
					MissilesDecoyed++;
				}
			s.FlareRequest = false;
	}
	private void StepFlares()
	{
		// Iterating backwards lets RemoveAt drop expired flares without skipping the next one;
		// velocity loses 1% per tick.
		for (var i = Flares.Count - 1; i >= 0; i--)
		{
			var f = Flares[i];
			f.Life -= Dt; f.Vel *= 0.99f; f.Pos += f.Vel * Dt;
			if (f.Life <= 0f) Flares.RemoveAt(i);
		}
		SendGunnery(); // once per tick, regardless of whether this tick had any flares
	}
	/// <summary>Collision response against asteroids and colliders, then between ships.</summary>
	private void StepCollisions()
	{
		// A snapshot is iterated because damage can remove ships; the ContainsKey checks skip
		// ships that vanished earlier in the pass.
		foreach (var b in Ships.Values.ToList())
		{
			if (!Ships.ContainsKey(b.Id)) continue;
			foreach (var r in BaseNoRockCollision(b) ? [] : _asteroids.Near(b.Pos))
			{
				var resLim = r.Radius + b.Radius;
				// A cheap bounding-radius test runs before the per-module check, which shrinks the
				// rock to 92% of its radius.
				if ((b.Pos - r.Pos).LengthSquared() >= resLim * resLim) continue;
				if (!SphereVsShip(b, r.Pos, r.Radius * .92f, out var slot, out var contact, out var n, out var pen)) continue;
				var astSt = new FlightState { Position = r.Pos.N(), Orientation = System.Numerics.Quaternion.Identity };
				// Infinite rock mass means only the ship's state changes. The ship is then pushed
				// out by the penetration plus 0.05, and its cached transform is invalidated.
				var clo = FlightModel.ResolveCollision(ref astSt, float.PositiveInfinity, ref b.State, b.Runtime.Stats.Mass, n.N(), 0.2f);
				b.State.Position += (n * (pen + 0.05f)).N(); b.InvalidateXform();
				CollisionsResolved++;
				CollisionDamageTo(b, slot, clo, contact);
			}
			if (!Ships.ContainsKey(b.Id)) continue;
			// Ship↔ship: the deepest module overlap decides the contact.
			foreach (var o in ShipsNear(b.Pos).ToArray())
			{
				// The id ordering handles each pair once, from the lower-id ship's side.
				if (o.Id <= b.Id || !Ships.ContainsKey(o.Id) || (b.Pos - o.Pos).Length() >= b.Radius + o.Radius) continue;
				if (CarrierPair(b, o)) continue;
				var bx = o.Xform;
				var (worst, slot, oslot, wn, wv) = (0f, -1, -1, Vector3.Zero, Vector3.Zero);
				foreach (var m in o.Runtime.Modules.Values)
				{
					var mc = bx * m.Info.CenterMeters(2.5f).V();
					// Each module of the other ship is approximated by a sphere at its centre,
					// with radius 0.42 of its diagonal at 2.5 m per grid unit.
					var mr = m.Info.RotatedSize.V().Length() * 2.5f * 0.42f;
					if ((mc - b.Pos).Length() > b.Radius + mr) continue;
					if (!SphereVsShip(b, mc, mr, out var s, out var c, out var nn, out var d)) continue;
					if (d > worst) { worst = d; slot = s; oslot = m.Slot; wn = c; wv = -nn; }
				}
				if (slot < 0) continue;
				var clos = FlightModel.ResolveCollision(ref b.State, b.Runtime.Stats.Mass, ref o.State, o.Runtime.Stats.Mass, wv.N(), 0.2f);
				var bm = b.Runtime.Stats.Mass; var om = o.Runtime.Stats.Mass; var sum = Mathf.Max(bm + om, 1f);
				// Separation is split inversely by mass. With masses 1000 and 3000 and an overlap
				// of 2, the lighter ship moves 1.5 and the heavier 0.5. The sum is floored at 1.
				b.State.Position -= (wv * (worst * om / sum)).N(); o.State.Position += (wv * (worst * bm / sum)).N();
				b.InvalidateXform(); o.InvalidateXform();
				CollisionsResolved++;
				CollisionDamageTo(b, slot, clos, wn); CollisionDamageTo(o, oslot, clos, wn);
			}
		}
	}
	/// <summary>Sphere vs ship-module-AABB overlap; reports the most deeply penetrated module.</summary>
	public bool SphereVsShip(SimShip s, Vector3 center, float radius, out int slot, out Vector3 contact, out Vector3 normal, out float depth)
	{
		slot = -1; contact = center; normal = Vector3.Up; depth = 0f;
		// The test runs in ship-local space, where each module is an axis-aligned box scaled 2.5 m
		// per grid unit.
		var xf = s.Xform; var inv = xf.AffineInverse(); var lc = inv * center;
		foreach (var m in s.Runtime.Modules.Values)
		{
			var min = m.Info.Min.V() * 2.5f; var max = min + m.Info.RotatedSize.V() * 2.5f;
			var cp = lc.Clamp(min, max);
			var d = lc - cp; var dist = d.Length();
			float pen; Vector3 ln;
			if (dist > 1e-4f)
			{
				// Outside the box, penetration is the radius minus the distance to the nearest
				// point; a radius of 5 at 3 m gives 2. The normal points from the sphere centre
				// toward the box.
				pen = radius - dist; ln = -d / dist;
			}
			else
			{
				var ds = lc - min; var dpo = max - lc;
				// SMALLEST axis, inward-facing.
				var best = float.MaxValue; ln = Vector3.Up;
				for (var a = 0; a < 3; a++)
				{
					if (ds[a] < best) { best = ds[a]; ln = Vector3.Zero; ln[a] = 1f; }
					if (dpo[a] < best) { best = dpo[a]; ln = Vector3.Zero; ln[a] = -1f; }
				}
				// With the centre inside the box, the nearest face sets the normal, and the depth
				// counts the radius plus the distance to that face.
				pen = radius + best;
			}
			// Only positive depth counts, so with no overlap slot stays -1 and the method returns
			// false.
			if (pen > depth) { depth = pen; slot = m.Slot; contact = xf * cp; normal = (xf.Basis * ln).Normalized(); }
		}
		return slot >= 0;
	}
	private void CollisionDamageTo(SimShip s, int slot, float impulse, Vector3 worldPoint)
	{
		var dmg = FlightModel.CollisionDamage(impulse, s.Runtime.Stats.Mass, 5f, 4f);
		// Damage is applied only if the ship and the struck module still exist, since an earlier
		// hit in the same pass may have removed them.
		if (dmg > 0f && Ships.ContainsKey(s.Id) && s.Runtime.Modules.ContainsKey(slot)) ApplyHit(s, slot, dmg, DamageType.Kinetic, null, worldPoint);
	}
	/// <summary>Hazards: EVA suit exposure every tick, proximity mines, and 1 Hz damage to ships inside hazard fields.</summary>
	private void StepHazards()
	{
		foreach (var p in Players.Values)
			if (p.ShipEntity == 0 && p.Outcome is null)
				foreach (var h in World.Hazards)
					if (h.Dps > 0 && p.EvaPos.DistanceTo(h.Pos) < h.Radius) p.SuitHp = Mathf.Max(0, p.SuitHp - h.Dps * 1.5f * Dt);
		for (var i = 0; i < Mines.Count; i++)
		{
			if (!Mines[i].Item2) continue;
			foreach (var s in Ships.Values)
				if (!s.IsDebris && s.Pos.DistanceSquaredTo(Mines[i].Item1) < (60f + s.Radius) * (60f + s.Radius))
				{
					// A mine is disarmed before it explodes, and one ship within 60 m plus its
					// radius is enough to set it off.
					Mines[i] = (Mines[i].Item1, false);
					Explode(Mines[i].Item1, 450f, 40f, null);
					break;
				}
		}
		_hazardTimer += Dt;
		if (_hazardTimer < 1f) return;
		// Resetting to zero rather than subtracting 1 discards the leftover fraction, so ticks
		// slightly longer than a second drift later.
		_hazardTimer = 0;
		foreach (var h in World.Hazards)
			if (h.Dps > 0)
				foreach (var s in Ships.Values.ToList())
					if (!s.IsDebris && s.Pos.DistanceTo(h.Pos) <= h.Radius && s.Runtime.Modules.Count > 0)
						ApplyHit(s, s.Runtime.Modules.Keys.ElementAt(_rng.Next(s.Runtime.Modules.Count)), h.Dps, h.Type == HazardType.IonStorm ? DamageType.Emp : DamageType.Energy, null, s.Pos);
	}
}
