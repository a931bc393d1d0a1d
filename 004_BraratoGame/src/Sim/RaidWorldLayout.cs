/*
 * Builds a complete raid map from a seed, a raid type and optional layout parameters, filling the
 * public lists that describe gates, spawns, points of interest, bases, asteroids, hazards,
 * corridors, formations and salvage. Generate is the single entry point and runs fixed numbered
 * steps in order, drawing from one shared Random so the same inputs give the same layout; bases,
 * landmarks, deposits, formations and salvage each seed their own Random from the seed and an id.
 * Later steps read what earlier ones placed: corridors are routed to POIs, then used to carve
 * asteroids and colliders, and formations, NPC pushes, salvage cells and deposit rocks all test
 * against the carved result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// Deterministic raid map built from a seed and a raid type: gates, spawns,
/// named POIs, bases, asteroid fields, hazards, corridors, formations and
/// salvage sites.
/// </summary>
public sealed class RaidWorldLayout
{
    /// <summary>
    /// Properties use private init, so a populated layout comes from Generate; an instance made
    /// with this constructor keeps Seed and Radius at zero and every list empty.
    /// </summary>
    public RaidWorldLayout() { }
    public int Seed { get; private init; }
    /// <summary>
    /// Map extent: 6000 or 9000 depending on risk, and the scale for every ring and disc placement
    /// in Generate.
    /// </summary>
    public float Radius { get; private init; }
    public List<Asteroid> Asteroids { get; } = new();
    public List<AsteroidField> Fields { get; } = new();
    public List<Corridor> Corridors { get; } = new();
    public List<Poi> Pois { get; } = new();
    public List<StaticCollider> Colliders { get; } = new();
    /// <summary>
    /// Anchors with POI id 0 belong to no POI (free patrols and ambush pickets).
    /// </summary>
    public List<Anchor> Anchors { get; } = new();
    public List<Prop> Props { get; } = new();
    public List<SalvageSite> SalvageSites { get; } = new();
    public List<Gate> Gates { get; } = new();
    public List<Hazard> Hazards { get; } = new();
    public List<LootSpot> LootSpots { get; } = new();
    public List<NpcSpawn> NpcSpawns { get; } = new();
    public List<Vector3> PlayerSpawns { get; } = new();

    /// <summary>
    /// Id ranges for base POIs, base guard spawns and base deposit rocks, kept apart from the small
    /// sequential ids Generate hands out starting at 1.
    /// </summary>
    public const int BasePoiIdBase   = 900_000;
    public const int BaseSpawnIdBase = 910_000;
    public const int BaseRockIdBase  = 920_000;
    public const int SalvageIdBase   = 0x0100_0000;
    /// <summary>
    /// Half-width of every corridor leg, also reused as the spacing between a base rock and its
    /// guard ring.
    /// </summary>
    public const float CorridorRadius   = 220f;
    /// <summary>
    /// Minimum distance step 9 tries to enforce between any NPC spawn and every player spawn.
    /// </summary>
    public const float SpawnSafeRadius  = 3200f;
    /// <summary>
    /// Marks formation props and colliders, which belong to no POI; step 9 and AddFormations filter
    /// on it.
    /// </summary>
    public const int FormationPoiId = -1;
    public List<BaseSite> Bases { get; } = new();

    /// <summary>
    /// Places at most two bases from p.Bases, each away from the spawn cluster, and registers it as
    /// a POI with its rock prop, collider, authored props, guards and a patrol anchor. Needs gates,
    /// POIs and player spawns already placed because candidates are scored against them.
    /// </summary>
    private static void AddBases(RaidWorldLayout w, RaidLayoutParams p)
    {
        var ids = p.Bases;
        if (ids == null || ids.Count == 0) return;
        var bases = Brarato.Game.Common.GameData.Content.Bases;
        // Base placement draws from its own stream derived from the seed, so adding bases does not
        // shift the shared stream used by later steps.
        var rng = new Random(w.Seed * 15485863 ^ 0xBA5E);
        // Max(1, …) avoids dividing by zero when there are no player spawns; the bearing of the
        // centroid then aims the search at the opposite side of the map.
        var centroid = w.PlayerSpawns.Aggregate(Vector3.Zero, (s, v) => s + v) / Mathf.Max(1, w.PlayerSpawns.Count);
        float streak = Mathf.Atan2(centroid.Z, centroid.X);
        int n = 0;
        foreach (var id in ids.Take(2))
        {
            var def = bases.Base(id);
            // An unknown base id is skipped without advancing n, so POI ids stay contiguous from
            // BasePoiIdBase.
            if (def == null) continue;
            float radius = def.RockRadius + 90f;
            Vector3 pos = Vector3.Zero; float best = float.MinValue;
            // Each candidate lies within ±1.2 rad of the direction opposite the spawns, at 15–70%
            // of the map radius, with height within ±200.
            for (int attempt = 0; attempt < 32; attempt++)
            {
                float ang = streak + Mathf.Pi + ((float)rng.NextDouble() - 0.5f) * 2.4f;
                float dist = w.Radius * (0.15f + (float)rng.NextDouble() * 0.55f);
                var cand = new Vector3(MathF.Cos(ang) * dist, ((float)rng.NextDouble() - 0.5f) * 400f, MathF.Sin(ang) * dist);
                // Clearance is the smallest slack against every POI (600 margin), gate (900) and
                // player spawn (4500); an empty list contributes 1e9 so it never limits the
                // result.
                float clear = Mathf.Min(w.Pois.Select(o => o.Pos.DistanceTo(cand) - o.Radius - radius - 600f).DefaultIfEmpty(1e9f).Min(),
                                        w.Gates.Select(g => g.Pos.DistanceTo(cand) - g.Radius - radius - 900f).DefaultIfEmpty(1e9f).Min());
                clear = Mathf.Min(clear, w.PlayerSpawns.Select(s => s.DistanceTo(cand) - 4500f).DefaultIfEmpty(1e9f).Min());
                // The best candidate is kept even when none clears; the search stops at the first
                // one with positive clearance, otherwise the least crowded of 32 wins.
                if (clear > best) { best = clear; pos = cand; }
                if (clear > 0) break;
            }
            int poiId = BasePoiIdBase + n;
            // PosMod keeps the name index in range for negative seeds; with no listed names the
            // definition's own name is used.
            string name = def.Names.Count > 0 ? def.Names[Mathf.PosMod(w.Seed + n, def.Names.Count)] : def.Name;
            var rot = new Quaternion(Vector3.Up, (float)rng.NextDouble() * Mathf.Pi * 2f);
            var site = new BaseSite(n + 1, poiId, def.Id, name, pos, rot, def.RockRadius);
            w.Bases.Add(site);
            w.Pois.Add(new Poi(poiId, PoiKind.AsteroidBase, name, pos, rot, radius));
            var basis = new Basis(rot);
            // Rock prop spins about a fixed tilted axis and is drawn 6% larger than its collider
            // radius.
            w.Props.Add(new Prop(poiId, def.Rock, pos, new Quaternion(new Vector3(0.3f, 1f, 0.2f).Normalized(),
                (float)rng.NextDouble() * MathF.PI * 2f).Normalized(), def.RockRadius * 1.06f));
            w.Colliders.Add(new StaticCollider(poiId, pos, def.RockRadius));
            foreach (var sp in def.Props)
            {
                // Authored prop offsets are in base-local space, so they follow the base's random
                // yaw.
                var at = pos + basis * new Vector3(sp.X, sp.Y, sp.Z);
                var ar = (rot * Quaternion.FromEuler(new Vector3(Mathf.DegToRad(sp.Pitch), Mathf.DegToRad(sp.Yaw), 0f))).Normalized();
                w.Props.Add(new Prop(poiId, sp.Asset, at, ar, sp.Scale));
                if (sp.Collider > 0) w.Colliders.Add(new StaticCollider(poiId, at, sp.Collider));
            }
            string owner = Brarato.Core.World.BaseRules.OwnerFaction(def, p.Factions);
            for (int g = 0; g < def.Guards; g++)
            {
                // Guards are spread evenly around the base plus up to 1 rad of jitter; for 4
                // guards the base angles are 0, π/2, π and 3π/2, on a ring of the POI radius plus
                // 220 and climbing 25 units per guard.
                float ga = g * Mathf.Pi * 2f / Math.Max(def.Guards, 1) + (float)rng.NextDouble();
                var gp = pos + basis * new Vector3(MathF.Cos(ga) * (radius + CorridorRadius), 60f + g * 25f,
                                                   MathF.Sin(ga) * (radius + CorridorRadius));
                // Spawn ids step by 16 per base, so guard ids stay distinct while a base has at
                // most 16 guards; the first guard becomes an escort only when there are more than
                // two.
                w.NpcSpawns.Add(new NpcSpawn(BaseSpawnIdBase + n * 16 + g, owner,
                                             g == 0 && def.Guards > 2 ? "escort" : "guard", gp, poiId));
            }
            // Patrol anchor hovers 150 above the rock surface along the base's local up.
            w.Anchors.Add(new Anchor(poiId, "patrol", pos + basis * new Vector3(0f, def.RockRadius + 150f, 0f)));
            n++;
        }
    }

    /// <summary>
    /// Scatters small rocks around each placed base, skipping any that would sit in a corridor or
    /// overlap an existing asteroid. Runs last in Generate so corridors and carving are final.
    /// </summary>
    private static void AddBaseDeposits(RaidWorldLayout w)
    {
        // One counter is shared by all bases, so deposit ids keep climbing from BaseRockIdBase
        // across bases.
        int rockId = RaidWorldLayout.BaseRockIdBase;
        foreach (var b in w.Bases)
        {
            var def = Brarato.Game.Common.GameData.Content.Bases.Base(b.BaseId);
            if (def is not { DepositRocks: > 0 }) continue;
            // Per-base stream: (seed·31) XOR (poiId·7919), since multiplication binds tighter than
            // XOR.
            var rng = new Random(w.Seed * 31 ^ b.PoiId * 7919);
            var basis = new Basis(b.Rot);
            int placed = 0;
            // Up to four tries per requested rock; rejected tries still consume attempts, so fewer
            // rocks than DepositRocks may be placed.
            for (int attempt = 0; attempt < def.DepositRocks * 4 && placed < def.DepositRocks; attempt++)
            {
                // Angles span 150°–390°, a 240° arc in the base's local frame, at 70–210 beyond
                // the rock surface and height −24 to +56.
                float ang = Mathf.DegToRad(150f + (float)rng.NextDouble() * 240f);
                float dist = b.RockRadius + 70f + (float)rng.NextDouble() * 140f;
                var pos = b.Pos + basis * new Vector3(MathF.Cos(ang) * dist, ((float)rng.NextDouble() - 0.3f) * 80f,
                                                      -MathF.Sin(ang) * dist);
                float r = 9f + (float)rng.NextDouble() * 14f;
                if (w.InCorridor(pos, r) || w.Asteroids.Any(o => o.Pos.DistanceTo(pos) < o.Radius + r + 8f)) continue;
                // Variant cycles 0–3 by placement order; rock radius is 9–23.
                w.Asteroids.Add(new Asteroid(rockId++, pos, r, RandRot(rng), (byte)(placed % 4)));
                placed++;
            }
        }
    }

    public string RaidType { get; private init; } = "standard";

    // Per-type composition, derived from the raid type.
    private sealed record Profile(int FieldsMin, int FieldsMax, float Density, int Hulks, int Rigs, int WreckFields, int Towers, int Stations, int Derelicts, int Ambushes);
    /// <summary>
    /// Maps a raid type to field count range, asteroid density and counts of each site kind; any
    /// unlisted type uses the last row.
    /// </summary>
    private static Profile ProfileFor(string raidType) => raidType switch
    {
        "asteroid_mining"    => new(6, 8, 1.4f, 0, 3, 1, 1, 1, 2, 2),
        "derelict_salvage"   => new(3, 5, 0.9f, 2, 0, 2, 1, 1, 4, 2),
        "convoy_ambush"      => new(4, 6, 1.0f, 0, 1, 1, 1, 1, 2, 6),
        "swarm_nest"         => new(6, 8, 1.6f, 1, 0, 1, 0, 0, 3, 5),
        "axiom_relay_heist"  => new(4, 5, 1.0f, 0, 1, 1, 3, 2, 2, 3),
        "signal_anomaly"     => new(4, 6, 1.1f, 1, 0, 1, 2, 1, 3, 2),
        _                    => new(4, 6, 1.0f, 1, 1, 1, 1, 2, 4, 2),
    };

    private static readonly string[] DerelictNames = { "Hulk of the Varenne", "Cargo Barge K-7", "Mining Tender Ashgrove", "Corvette Lance-3", "Survey Vessel Orlo" };
    private static readonly string[] StationNames = { "Outpost Meridian", "Relay Station Tamsin", "Refinery Kessler", "Depot Halvard" };
    private static readonly string[] HulkNames = { "Dreadnought Carcass Ixion", "Carrier Remnant Solace", "Battleship Husk Morrow" };
    private static readonly string[] RigNames = { "Mining Rig Tallow", "Refinery Platform Ore-9", "Drill Spire Kett" };
    private static readonly string[] TowerNames = { "Beacon Tower Sigma", "Relay Mast Nine", "Nav Pylon Echo" };
    private static readonly string[] GateNames = { "Gate Alpha", "Gate Bravo", "Gate Charlie", "Gate Delta" };

    /// <summary>
    /// Builds the layout in the numbered step order below; the order matters because each step
    /// consumes the shared rng and reads the lists filled before it. A null p falls back to
    /// RaidLayoutParams.Default.
    /// </summary>
    public static RaidWorldLayout Generate(int seed, string raidType, RaidLayoutParams p = null)
    {
        p ??= RaidLayoutParams.Default;
        var rng = new Random(seed);
        // Risk 3 or more enlarges the map from 6000 to 9000 and raises the last gate argument from
        // 30 to 45.
        bool deep = p.Risk >= 3;
        var profile = ProfileFor(raidType);
        var w = new RaidWorldLayout { Seed = seed, RaidType = raidType, Radius = deep ? 9000f : 6000f };
        int id = 1;

        // 1. Gates evenly spaced on one ring, one per extraction point.
        int gates = Math.Clamp(p.ExtractionPoints, 1, GateNames.Length);
        // One random yaw orients both the gate ring and, opposite it, the spawn cluster.
        float gateYaw = (float)rng.NextDouble() * MathF.PI * 2f;
        for (int i = 0; i < gates; i++)
        {
            // Example: 3 gates on a 6000 map sit 120° apart at distance about 4800, with height up
            // to ±480.
            float a = gateYaw + i * MathF.PI * 2f / gates;
            var g = new Vector3(MathF.Cos(a), (float)(rng.NextDouble() - 0.5) * 0.2f, MathF.Sin(a)) * w.Radius * 0.8f;
            w.Gates.Add(new Gate(id++, GateNames[i], g, 400f, deep ? 45f : 30f));
        }
        // 2. Player spawns: a grouped cluster opposite the first gate.
        for (int i = 0; i < 12; i++)
        {
            // Twelve spawns span from −0.72 to +0.60 rad around the point opposite the first gate,
            // at 90% of the radius; heights step 0, 108, 216 on a 6000 map.
            float a = gateYaw + MathF.PI + (i - 6) * 0.12f;
            w.PlayerSpawns.Add(new Vector3(MathF.Cos(a), 0.02f * (i % 3), MathF.Sin(a)) * w.Radius * 0.9f);
        }

        // 3. Type-weighted named POIs, kept apart from each other, gates and spawns.
        for (int i = 0; i < profile.Hulks; i++) AddPoi(w, p, rng, ref id, PoiKind.CapitalHulk, HulkNames[Mathf.PosMod(i + seed, HulkNames.Length)], 300f, 5 + rng.Next(3), 3, 2);
        // Arguments after the radius are loot count, guard count and tier; rng.Next inside an
        // argument is drawn before AddPoi runs, so call order fixes the stream.
        for (int i = 0; i < profile.Rigs; i++) AddPoi(w, p, rng, ref id, PoiKind.MiningRig, RigNames[Mathf.PosMod(i + seed, RigNames.Length)], 110f, 3, 2, 1);
        for (int i = 0; i < profile.Towers; i++) AddPoi(w, p, rng, ref id, PoiKind.BeaconTower, TowerNames[Mathf.PosMod(i + seed, TowerNames.Length)], 40f, 1, 1, 1);
        for (int i = 0; i < profile.Stations; i++) AddPoi(w, p, rng, ref id, PoiKind.Station, StationNames[i % StationNames.Length], 70f, 4 + rng.Next(3), 3, 2);
        for (int i = 0; i < profile.Derelicts; i++) AddPoi(w, p, rng, ref id, PoiKind.Derelict, DerelictNames[i % DerelictNames.Length], 60f, 2 + rng.Next(3), rng.Next(3), 1);
        // Wreck fields are lettered A, B, … by index.
        for (int i = 0; i < profile.WreckFields; i++) AddPoi(w, p, rng, ref id, PoiKind.WreckField, $"Wreck Field {(char)('A' + i)}", 260f, 3, 0, 1);
        for (int i = 0; i < 4; i++) AddPoi(w, p, rng, ref id, PoiKind.SmallWreck, $"Abandoned Skiff {i + 1}", 25f, 1, 0, 0);
        AddPoi(w, p, rng, ref id, PoiKind.Cache, "Encrypted Cache", 20f, 2, 4, 3);
        AddPoi(w, p, rng, ref id, PoiKind.Relay, "Signal Relay", 35f, 1, 2, 1);

        // 3.5 Named bases: owned strongholds away from the spawn cluster,
        // guarded in their owner's faction.
        AddBases(w, p);

        // 4. Asteroid fields (objectives/cover only), NEVER in corridors.
        int fieldCount = profile.FieldsMin + rng.Next(profile.FieldsMax - profile.FieldsMin + 1);
        for (int f = 0; f < fieldCount; f++)
        {
            var center = RandInDisc(rng, w.Radius * 0.85f, 900f);
            float radius = 500f + (float)rng.NextDouble() * 800f;
            float flatten = 0.35f + (float)rng.NextDouble() * 0.5f;
            int fieldSeed = rng.Next();
            w.Fields.Add(new AsteroidField(id++, center, radius, flatten, profile.Density, fieldSeed));
            // Example: density 1.4 with a roll of 100 gives 140 asteroids; these lists include
            // rocks later carved away.
            int count = (int)((60 + rng.Next(80)) * profile.Density);
            for (int i = 0; i < count; i++)
            {
                var dir = RandUnit(rng);
                // Positions fill a flattened ellipsoid; the 1.4 power biases them toward the
                // centre.
                var pos = center + new Vector3(dir.X, dir.Y * flatten, dir.Z) * radius * MathF.Pow((float)rng.NextDouble(), 1.4f);
                // Cubing the roll keeps most rocks small; radius runs from 6 to 101.
                float r = 6f + MathF.Pow((float)rng.NextDouble(), 3f) * 95f;
                w.Asteroids.Add(new Asteroid(id++, pos, r, RandRot(rng), (byte)rng.Next(4)));
            }
        }

        // 5. Hazards.
        int hazards = 3 + rng.Next(3) + (raidType == "signal_anomaly" ? 2 : 0);
        for (int i = 0; i < hazards; i++)
        {
            // Hazard type comes from values 0–3; minefields get 0 for the last argument, others
            // 4–12.
            var t = (HazardType)rng.Next(4);
            w.Hazards.Add(new Hazard(id++, t, RandInDisc(rng, w.Radius * 0.7f, 600f),
                300f + (float)rng.NextDouble() * 500f, t == HazardType.Minefield ? 0f : 4f + (float)rng.NextDouble() * 8f));
        }

        // 6. Patrol anchors with a patrol each, plus one salvage crew.
        for (int i = 0; i < 4; i++)
        {
            var c = RandInDisc(rng, w.Radius * 0.6f, 500f);
            w.Anchors.Add(new Anchor(0, "patrol", c));
            // Faction picks index into p.Factions, which must be non-empty here and in AddPoi and
            // the ambush step.
            w.NpcSpawns.Add(new NpcSpawn(id++, p.Factions[rng.Next(p.Factions.Count)], "patrol", c));
        }
        w.NpcSpawns.Add(new NpcSpawn(id++, p.Factions[rng.Next(p.Factions.Count)], "salvage", RandInDisc(rng, w.Radius * 0.5f, 400f)));

        // 7. Corridors from the spawn centroid to every gate and to the near
        // edge of every POI; then carve out everything a corridor passes through.
        var centroid = w.PlayerSpawns.Aggregate(Vector3.Zero, (s, v) => s + v) / w.PlayerSpawns.Count;
        foreach (var g in w.Gates)
            w.Corridors.Add(new Corridor(centroid, g.Pos, CorridorRadius, "gate:" + g.Name));
        foreach (var o in w.Pois)
        {   // stop at the POI's own edge
            // POI legs stop short of the POI, outside its radius plus a corridor width plus 30; a
            // POI of radius 60 ends its leg 310 from its centre.
            var mid = o.Pos + (centroid - o.Pos).Normalized() * (o.Radius + CorridorRadius + 30f);
            w.Corridors.Add(new Corridor(centroid, mid, CorridorRadius, "poi:" + o.Name));
        }
        // second corridor pass: route legs that ended up passing through a POI
        // are bent around it, so every authored site sits OFF every line.
        for (int pass = 0; pass < 3; pass++)
        {
            // Each pass splits every leg that grazes a POI other than its own target into two legs
            // meeting at a knee beside that POI; three passes allow a leg to be split repeatedly,
            // into at most eight pieces.
            var fixedLegs = new List<Corridor>();
            foreach (var k in w.Corridors)
            {
                // A leg's own POI is excluded by matching the end of its purpose tag against the
                // POI name.
                var hitPoi = w.Pois.Where(o => !k.Purpose.EndsWith(o.Name, StringComparison.Ordinal) &&
                                              SegDist(o.Pos, k.A, k.B) < o.Radius + k.Radius + 40f)
                                   .Select(o => (Poi?)o).FirstOrDefault();
                if (hitPoi is not { } poi) { fixedLegs.Add(k); continue; }   // clear already
                var axis = k.B - k.A;
                // Closest point on the leg to the POI, clamped to 5–95% so the knee never lands on
                // an endpoint.
                float t = Mathf.Clamp((poi.Pos - k.A).Dot(axis) / Mathf.Max(axis.LengthSquared(), 1e-3f), 0.05f, 0.95f);
                var off = k.A + axis * t - poi.Pos;
                // When the leg runs straight through the POI centre, the knee goes sideways using
                // the leg axis crossed with up.
                var side = off.LengthSquared() < 1f ? axis.Cross(Vector3.Up).Normalized() : off.Normalized();
                // Example: a rig of radius 110 is detected under 370 and gets its knee 450 from
                // its centre.
                var knee = poi.Pos + side * (poi.Radius + k.Radius + 120f);
                fixedLegs.Add(k with { B = knee }); fixedLegs.Add(k with { A = knee });
            }
            w.Corridors.Clear(); w.Corridors.AddRange(fixedLegs);
        }
        // Carves asteroids out of corridors and out of margins around POIs (80), gates (150) and
        // spawns (250).
        w.Asteroids.RemoveAll(a => w.InCorridor(a.Pos, a.Radius) ||
                                   w.Pois.Any(o => a.Pos.DistanceTo(o.Pos) < o.Radius + a.Radius + 80f) ||
                                   w.Gates.Any(g => a.Pos.DistanceTo(g.Pos) < g.Radius + a.Radius + 150f) ||
                                   w.PlayerSpawns.Any(s => a.Pos.DistanceTo(s) < a.Radius + 250f));
        // Removes POI colliders a corridor passes through, except on the corridor leading to that
        // collider's own POI.
        w.Colliders.RemoveAll(c => w.Corridors.Any(k => !k.Purpose.EndsWith(PoiName(w, c.PoiId), StringComparison.Ordinal) &&
                                   SegDist(c.Pos, k.A, k.B) < k.Radius + c.Radius));

        // 7.5 Hand-authored formations: a prop plus collider spheres, placed
        // only where they clear corridors, POIs, gates, spawns and loot.
        AddFormations(w, seed);

        // 8. Ambush pockets: picket on a random corridor (off the segment).
        for (int a = 0; a < profile.Ambushes && w.Corridors.Count > 0; a++)
        {
            // Pickets sit 30–90% along a random leg, offset 420 perpendicular to it on a random
            // side.
            var leg = w.Corridors[rng.Next(w.Corridors.Count)];
            var seg = leg.B - leg.A;
            var onLeg = leg.A.Lerp(leg.B, 0.3f + (float)rng.NextDouble() * 0.6f);
            var side = seg.Cross(Vector3.Up).Normalized() * (leg.Radius + 200f) * (rng.Next(2) == 0 ? 1 : -1);
            var pos = onLeg + side;
            w.Anchors.Add(new Anchor(0, "ambush", pos));
            w.NpcSpawns.Add(new NpcSpawn(id++, p.Factions[rng.Next(p.Factions.Count)], "guard", pos));
        }

        // 9. NPC spawns keep SpawnSafeRadius from every player spawn and stay
        // clear of formation spheres: push them away from the spawn centroid.
        var spawnsCentroid = w.PlayerSpawns.Aggregate(Vector3.Zero, (s, v) => s + v) / w.PlayerSpawns.Count;
        for (int i = 0; i < w.NpcSpawns.Count; i++)
        {
            var s = w.NpcSpawns[i];
            var dir = s.Pos - spawnsCentroid;
            // A spawn at the centroid has no outward direction, so it uses Forward.
            dir = dir.LengthSquared() < 1f ? Vector3.Forward : dir.Normalized();
            var pos = s.Pos;
            // Up to 60 steps of 200 move a spawn at most 12000 outward until it is 3200 from every
            // player spawn and 100 clear of every formation sphere; it may still fail both after
            // the last step.
            for (int push = 0; push < 60 && (w.PlayerSpawns.Min(o => o.DistanceTo(pos)) < SpawnSafeRadius ||
                                             w.Colliders.Any(c => c.PoiId == FormationPoiId && c.Pos.DistanceTo(pos) < c.Radius + 100f)); push++)
                pos += dir * 200f;
            w.NpcSpawns[i] = s with { Pos = pos };
        }

        // 10. Salvage sites, after everything else is placed.
        AddSalvageSites(w, seed);
        // 11. Deposit rocks around each base, off every corridor.
        AddBaseDeposits(w);
        return w;
    }

    /// <summary>
    /// True when a sphere of the given radius touches any corridor leg.
    /// </summary>
    public bool InCorridor(Vector3 pos, float radius) =>
        Corridors.Any(k => SegDist(pos, k.A, k.B) < k.Radius + radius);

    /// <summary>
    /// Distance from p to the nearest point of segment ab; a near-zero segment measures to a.
    /// Example: p (5,3,0), a origin, b (10,0,0) gives t 0.5 and distance 3.
    /// </summary>
    public static float SegDist(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        float t = ab.LengthSquared() < 1e-6f ? 0f : Mathf.Clamp((p - a).Dot(ab) / ab.LengthSquared(), 0f, 1f);
        return p.DistanceTo(a + ab * t);
    }

    private static string PoiName(RaidWorldLayout w, int poiId) => w.Pois.FirstOrDefault(o => o.Id == poiId).Name ?? string.Empty;

    /// <summary>
    /// Places one POI, then its landmark, loot, guards and anchor, taking ids for the POI and each
    /// loot spot and guard from the shared counter.
    /// </summary>
    private static void AddPoi(RaidWorldLayout w, RaidLayoutParams p, Random rng, ref int id,
        PoiKind kind, string name, float radius, int loot, int guards, int tier)
    {
        Vector3 pos = default;
        int poiId = id++;
        // Keeps the last of 24 candidates even if none meet the spacing to POIs (500), gates (700)
        // and spawns (2500).
        for (int attempt = 0; attempt < 24; attempt++)
        {
            // Capital hulks get a flatter height band, ±150 instead of ±300.
            pos = RandInDisc(rng, w.Radius * 0.75f, kind == PoiKind.CapitalHulk ? 150f : 300f);
            if (w.Pois.All(o => o.Pos.DistanceTo(pos) > o.Radius + radius + 500f) &&
                w.Gates.All(g => g.Pos.DistanceTo(pos) > g.Radius + radius + 700f) &&
                w.PlayerSpawns.All(s => s.DistanceTo(pos) > radius + 2500f)) break;
        }
        // These kinds only yaw, so they stay upright.
        bool vertical = kind is PoiKind.Relay or PoiKind.CapitalHulk or PoiKind.BeaconTower;
        var rot = vertical ? new Quaternion(Vector3.Up, (float)rng.NextDouble() * MathF.PI * 2f) : RandRot(rng);
        w.Pois.Add(new Poi(poiId, kind, name, pos, rot, radius));
        // Landmark dressing uses its own seeded stream, so its randomness never shifts the shared
        // rng.
        AddLandmark(w, new Random(poiId ^ w.Seed * 31), poiId, kind, pos, rot, radius);

        for (int i = 0; i < loot; i++)
        {
            // Loot lies on a shell 8–28 beyond the POI radius; even-numbered hulk loot is instead
            // moved inside along the hull's local z within ±55.
            var lp = pos + RandUnit(rng) * (radius + 8f + (float)rng.NextDouble() * 20f);
            if (kind == PoiKind.CapitalHulk && i % 2 == 0)
                lp = pos + rot * new Vector3(0f, 0f, ((float)rng.NextDouble() - 0.5f) * 110f);
            // Stations, caches and relays take the last loot table, others the first; the list
            // must be non-empty.
            var table = p.LootTables[Math.Min(kind is PoiKind.Station or PoiKind.Cache or PoiKind.Relay ? p.LootTables.Count - 1 : 0,
                                              p.LootTables.Count - 1)];
            w.LootSpots.Add(new LootSpot(id++, poiId, lp, tier, table));
        }
        // Guard faction is fixed per POI from its id plus its kind's numeric value.
        string faction = p.Factions[(poiId + (byte)kind) % p.Factions.Count];
        for (int i = 0; i < guards; i++)
            w.NpcSpawns.Add(new NpcSpawn(id++, faction,
                (i == 0 && guards > 2) ? "escort" : "guard",
                pos + RandUnit(rng) * (radius + 150f), poiId));
        // Wreck-type sites get a salvage anchor; manned sites get a patrol anchor.
        if (kind is PoiKind.Derelict or PoiKind.CapitalHulk or PoiKind.WreckField or PoiKind.SmallWreck)
            w.Anchors.Add(new Anchor(poiId, "salvage", pos));
        if (kind is PoiKind.Station or PoiKind.MiningRig or PoiKind.BeaconTower)
            w.Anchors.Add(new Anchor(poiId, "patrol", pos + RandUnit(rng) * (radius + 400f)));
    }

    /// <summary>
    /// Landmark dressing per POI kind: prefab props plus collider spheres in
    /// the POI's local space (they rotate with the POI). Kinds without a
    /// prefab get a single sphere.
    /// </summary>
    private static void AddLandmark(RaidWorldLayout w, Random rng, int poiId,
        PoiKind kind, Vector3 pos, Quaternion rot, float radius)
    {
        // Local helpers turn POI-local offsets into world space through the POI rotation, and tag
        // every collider and prop with the POI id.
        void Coll(Vector3 local, float r) => w.Colliders.Add(new StaticCollider(poiId, pos + rot * local, r));
        void Prop_(string asset, Vector3 local, Quaternion localRot, float scale) =>
            w.Props.Add(new Prop(poiId, asset, pos + rot * local, (rot * localRot).Normalized(), scale));

        switch (kind)
        {
            case PoiKind.CapitalHulk:
                // Variant a or b shifts the bow section and its length.
                string v = rng.Next(2) == 0 ? "a" : "b";
                float bowZ = v == "a" ? -184f : -168f, bowL = v == "a" ? 216f : 184f;
                Prop_("landmarks/hulk_" + v + "_bow", new Vector3(0, 0, bowZ), new Quaternion(Vector3.Up, 0.03f), 1f);
                Prop_("landmarks/hulk_" + v + "_mid", Vector3.Zero, Quaternion.Identity, 1f);
                Prop_("landmarks/hulk_" + v + "_stern", new Vector3(0, 0, 136f), new Quaternion(Vector3.Right, -0.02f), 1f);
                // Overlapping spheres along the bow span, wider ones at the
                // stern, and a ring of small spheres midships.
                for (float z = bowZ - bowL * 0.5f + 40f; z <= bowZ + bowL * 0.5f - 20f; z += 32f) Coll(new Vector3(0, 0, z), 40f);
                // Four stern spheres at z 90, 120, 150 and 180.
                for (float z = 90f; z <= 190f; z += 30f) Coll(new Vector3(0, 0, z), 46f);
                // Five rings at z −55 to +55, each of eight small spheres, forty in all.
                for (float z = -55f; z <= 55f; z += 27.5f)
                    foreach (var o in new[] { new Vector3(43, 0, 0), new Vector3(-43, 0, 0), new Vector3(0, 33, 0), new Vector3(0, -33, 0),
                        new Vector3(32, 25, 0), new Vector3(-32, 25, 0), new Vector3(32, -25, 0), new Vector3(-32, -25, 0) })
                        Coll(o + new Vector3(0, 0, z), 8f);
                break;
            case PoiKind.MiningRig:
                // Rig prefab with a hero rock below it.
                Prop_("landmarks/mining_rig", Vector3.Zero, Quaternion.Identity, 1f);
                // Appending 0–9 gives ten hero rock assets; the rock sits 105 below the rig.
                string r = "rocks/hero_rock_0"; int ri = rng.Next(10);
                Prop_(r + ri, new Vector3(0, -105f, 0), RandRot(rng), 68f);
                Coll(new Vector3(0, -105f, 0), 64f);
                Coll(new Vector3(0, -10f, 0), 26f);
                Coll(new Vector3(24f, 20f, 0), 14f); Coll(new Vector3(-24f, 20f, 0), 14f);
                break;
            case PoiKind.Station:
                Prop_("landmarks/refinery_platform", Vector3.Zero, Quaternion.Identity, 1f);
                Coll(Vector3.Zero, 42f);
                Coll(new Vector3(28, 10, 0), 20f); Coll(new Vector3(-28, 10, 0), 20f);
                break;
            case PoiKind.BeaconTower:
                Prop_("landmarks/nav_beacon_tower", Vector3.Zero, Quaternion.Identity, 1f);
                // Five spheres stacked from y −30 to +30.
                for (float y = -30f; y <= 30f; y += 15f) Coll(new Vector3(0, y, 0), 10f);
                break;
            case PoiKind.Relay:
                Prop_("landmarks/relay_station", Vector3.Zero, Quaternion.Identity, 1f);
                Coll(Vector3.Zero, 26f);
                break;
            case PoiKind.WreckField:
                var parts = new[] { "wreck_hull_plate", "wreck_frame", "wreck_container", "wreck_hull_plate", "wreck_frame" };
                for (int i = 0; i < 14; i++)
                {
                    // The 0.7 power pushes wreck pieces outward; y is squashed to 40%.
                    var lp = RandUnit(rng) * radius * MathF.Pow((float)rng.NextDouble(), .7f); lp.Y *= .4f;
                    Prop_("landmarks/" + parts[rng.Next(parts.Length)], lp, RandRot(rng), 1f);
                }
                for (int i = 0; i < 3; i++)
                {
                    var lp = RandUnit(rng) * radius * .6f; lp.Y *= .4f;
                    Prop_(i % 2 == 0 ? "landmarks/debris_cluster_a" : "landmarks/debris_cluster_b", lp, RandRot(rng), 1f);
                    Coll(lp, 20f);
                }
                break;
            case PoiKind.SmallWreck:
                Prop_("landmarks/abandoned_ship_" + "abc"[rng.Next(3)], Vector3.Zero, Quaternion.Identity, 1f);
                Coll(Vector3.Zero, 12f);
                break;
            case PoiKind.Cache:
                Prop_("landmarks/wreck_container", Vector3.Zero, Quaternion.Identity, 1f);
                Coll(Vector3.Zero, 7f);
                break;
            // Kinds without a case, such as derelicts, get one sphere at 80% of the POI radius.
            default:
                Coll(Vector3.Zero, radius * 0.8f);
                break;
        }
    }

    /// <summary>
    /// Rejection-samples the unit cube, keeping points inside the ball and away from the centre,
    /// then normalizes for an evenly spread direction.
    /// </summary>
    private static Vector3 RandUnit(Random rng)
    {
        Vector3 v;
        float len;
        do { v = new Vector3((float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1)); len = v.LengthSquared(); }
        while (len > 1f || len <= 0.01f);
        return v / MathF.Sqrt(len);
    }

    private static Vector3 RandInDisc(Random rng, float radius, float height)
    {
        float angle = (float)rng.NextDouble() * MathF.PI * 2f;
        // Square root of the roll spreads points evenly over the disc area rather than crowding
        // the centre; height is uniform within ±height.
        float dist = radius * MathF.Sqrt((float)rng.NextDouble());
        return new Vector3(MathF.Cos(angle) * dist, (float)(rng.NextDouble() * 2 - 1) * height, MathF.Sin(angle) * dist);
    }

    /// <summary>
    /// Random axis with a random angle, normalized.
    /// </summary>
    private static Quaternion RandRot(Random rng) =>
        new Quaternion(RandUnit(rng), (float)rng.NextDouble() * MathF.PI * 2f).Normalized();

    // ---- Salvage sites ------------------------------------------------------

    private static (int carry, string common, string rare, int ore) SalvageProfile(PoiKind k) => k switch
    {
        PoiKind.CapitalHulk   => (4, "derelict_common", "derelict_rare", 3),
        PoiKind.WreckField    => (3, "derelict_common", "derelict_common", 2),
        PoiKind.Derelict or PoiKind.Wreck or PoiKind.SmallWreck => (2, "derelict_common", "derelict_common", 2),
        // Rigs yield asteroid ore.
        PoiKind.MiningRig     => (2, "asteroid_ore", "asteroid_core", 2),
        _ => (0, "", "", 0),
    };

    /// <summary>Salvage cells per POI: one on each of its biggest colliders,
    /// the rest scattered in its volume. The first cell rolls the rare table
    /// and yields one more ore.</summary>
    private static void AddSalvageSites(RaidWorldLayout w, int seed)
    {
        int node = 1;
        foreach (var poi in w.Pois)
        {
            var (carry, common, rare, ore) = SalvageProfile(poi.Kind);
            if (carry == 0) continue;
            var rng = new Random(seed * 7919 ^ poi.Id * 104729);
            // The biggest colliders first.
            var basis = w.Colliders.Where(c => c.PoiId == poi.Id).OrderByDescending(c => c.Radius).ThenBy(c => c.Pos.X).ToList();
            var cells = basis.Take(carry).ToList();
            for (int i = 0; i < carry; i++)
            {
                Vector3 cellPos; float cellRadius;
                if (i < cells.Count) { cellPos = cells[i].Pos; cellRadius = cells[i].Radius; }
                else
                {
                    // More cells than colliders: scatter the rest in the site's volume.
                    cellPos = poi.Pos + new Vector3((float)rng.NextDouble() - .5f, (float)rng.NextDouble() - .5f, (float)rng.NextDouble() - .5f) * poi.Radius;
                    cellRadius = 30f;
                }
                // Node ids run from 1 across all POIs. Example: a hulk gives four cells, the first
                // rolling the rare table with 4 ore, the other three with 3.
                w.SalvageSites.Add(new SalvageSite(node++, poi.Id, cellPos, cellRadius,
                    i == 0 ? rare : common, ore + (i == 0 ? 1 : 0)));
            }
        }
    }

    // ---- Formations --------------------------------------------------------

    // Member spheres per formation: local offset and radius.
    public static readonly Dictionary<string, (float X, float Y, float Z, float R)[]> FormationMembers = new()
    {
        ["formation_a"] = new[] {
            (29.7f, -22.3f, -7.5f, 353.1f), (459.7f, -207.5f, 450.1f, 84.1f), (-73.2f, 39.8f, -79.8f, 227.2f), (232.7f, -28.2f, -107.2f, 251.9f), (508.3f, -241.1f, -51.2f, 127f), (355.4f, -199.1f, -189.9f, 62.9f), (-126.8f, -233.5f, 85.2f, 171.9f), (176.7f, 81.3f, 48.6f, 66.1f), (-136.2f, -91.5f, 177.5f, 190.4f) },
        ["formation_b"] = new[] {
            (-29.7f, -21.2f, -31.5f, 348.9f), (-227.8f, -218.1f, 398.4f, 197.8f), (-599.7f, 191.2f, -62.8f, 294f), (-133.6f, 19.8f, -189.5f, 278f), (437.4f, 59f, -44.4f, 211f), (-136.7f, 186.9f, 400.9f, 118.6f), (-3.6f, 178.6f, -104.6f, 65.7f), (10.8f, 70.5f, 52.9f, 83.3f), (-211.4f, -223.4f, 261.3f, 275.6f), (-109.6f, -19f, -526.2f, 168f), (-73.7f, -250.2f, 351.1f, 112.8f), (-312.4f, 28.6f, 67.8f, 99.5f) },
        ["formation_c"] = new[] {
            (38.3f, -74.7f, -65.1f, 335.5f), (154.9f, 140.8f, 171.5f, 263.1f), (-12.4f, -134.1f, 50.9f, 232.1f), (-139.2f, 86.7f, -45f, 91.2f), (-260f, 180.1f, 317f, 160.1f), (-380.2f, 127f, 11.4f, 235f), (108.8f, 31f, 122.3f, 268.5f) },
    };

    /// <summary>
    /// Tries to fit one hand-authored formation per field (two if the field radius exceeds 2500),
    /// up to 12 tries per field, and removes asteroids inside its spheres.
    /// </summary>
    private static void AddFormations(RaidWorldLayout w, int seed)
    {
        var rng = new Random(seed * 2_654_435 ^ 0x5F0A);
        string[] ids = { "formation_a", "formation_b", "formation_c" };
        foreach (var field in w.Fields)
        {
            int fits = field.Radius > 2500f ? 2 : 1;
            for (int attempt = 0, placed = 0; attempt < 12 && placed < fits; attempt++)
            {
                var id = ids[rng.Next(ids.Length)];
                // Scale 0.55–1.0 applies to both member offsets and radii.
                float scale = 0.55f + (float)rng.NextDouble() * 0.45f;
                var off = new Vector3((float)rng.NextDouble() - 0.5f, ((float)rng.NextDouble() - 0.5f) * field.Flatten, (float)rng.NextDouble() - 0.5f);
                // Centre lies 35–80% of the field radius out from the field centre, flattened like
                // the field.
                var pos = field.Center + off.Normalized() * field.Radius * (0.35f + (float)rng.NextDouble() * 0.45f);
                var rot = new Quaternion(new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f).Normalized(),
                    (float)rng.NextDouble() * MathF.PI * 2f).Normalized();
                var members = FormationMembers[id].Select(m => (Pos: pos + rot * new Vector3(m.X, m.Y, m.Z) * scale, R: m.R * scale)).ToList();
                // Every member sphere must clear corridors (60), POIs (400), gates (800), spawns
                // (1500), NPC spawns (200), loot (60) and keep 900 from any earlier formation.
                bool clear = members.All(m => w.Corridors.All(k => SegDist(m.Pos, k.A, k.B) > k.Radius + m.R + 60f) &&
                                              w.Pois.All(o => m.Pos.DistanceTo(o.Pos) > o.Radius + m.R + 400f) &&
                                              w.Gates.All(g => m.Pos.DistanceTo(g.Pos) > g.Radius + m.R + 800f) &&
                                              w.PlayerSpawns.All(s => m.Pos.DistanceTo(s) > m.R + 1500f) &&
                                              w.NpcSpawns.All(s => m.Pos.DistanceTo(s.Pos) > m.R + 200f) &&
                                              w.LootSpots.All(s => m.Pos.DistanceTo(s.Pos) > m.R + 60f) &&
                                              w.Props.Where(p => p.PoiId == FormationPoiId).All(p => m.Pos.DistanceTo(p.Pos) > m.R + 900f));
                if (!clear) continue;
                w.Props.Add(new Prop(FormationPoiId, "formations/" + id, pos, rot, scale));
                foreach (var m in members) w.Colliders.Add(new StaticCollider(FormationPoiId, m.Pos, m.R));
                // clear asteroids inside the formation's spheres
                w.Asteroids.RemoveAll(a => members.Any(m => a.Pos.DistanceTo(m.Pos) < m.R + a.Radius));
                placed++;
            }
        }
    }
}
