namespace Brarato.Core.Interior;

using Brarato.Core.Ships;

/// <summary>
/// Room damage extension, hull breaches, and the interior
/// service layout that ties them to components and rooms. Tick-driven: callers feed hit events and
/// per-tick results; this owns the state.
/// </summary>
public sealed class DamageControl
{
    /// <summary>Room-layer ticks per second (0.25 s each).</summary>
    public const float TickHz = 4f;
    public const float SparksBelow = 0.75f, HazardBelow = 0.5f;
    public const float FireGrowth = 0.06f; // ≈ +1 intensity in ~16 s
    public const float FireDecayNoO2 = 0.25f;
    public const float FireMinO2 = 0.15f;
    public const float FireO2Use = 0.04f;
    public const float FireDps = 8f; // burn damage while Fire on the shared service point
    public const float FireRoomDps = 3f; // incidental
    public const float FireFloorFrac = 0.05f; // fire can't burn a module below 5 % of its max HP
    public const float SpreadMinFire = 0.5f;
    public const float SpreadRate = 0.03f; // /s while a space holds fire ≥ 0.5
    public const float SpreadIgnite = 0.15f; // intensity a spread fire starts at
    public const float ExtinguishRate = 0.25f; // /s per sprayer
    public const float MaxSprayers = 3f;
    public const float O2Regen = 0.03f;
    public const float O2Diffuse = 0.1f;
    public const float VentSeconds = 12f;
    public const float VentO2 = 0.05f;
    public const float SmokeDecay = 0.05f;
    public const float RollChance = 0.2f; // ignition chance per hazard roll
    public const float SparkIgniteChancePerSecond = 0.01f;
    public const float RepairCycleSeconds = 3f;
    public const float RepairFraction = 0.15f;
    public const float FieldRepairCap = 0.9f;
    public const string RepairKit = "repair_kit";
    public const int MaterialsPerCycle = 2;
    public const int BaseSuppressionCharges = 2;
    public const int ChargesPerDamageControl = 2;
    public const float PressureRegen = 0.04f;
    public const float VentRate = 0.9f;
    public const float BreachFireOut = 0.3f;
    public const float SpaceTemperature = -60f;
    public const float BreachFromHitSize = 0.6f;
    public const float BreachFromLossSize = 1f;
    public const float SealPerCycle = 0.5f;
    public const float SealCycleSeconds = 3f;
    public const float UnsealPressure = 0.85f;
    public const float GravityMinLifeSupport = 0.25f;

    private readonly ShipGrid _grid;
    private readonly long _seed;
    private readonly Func<string, IReadOnlyDictionary<Direction, System.Numerics.Vector3>?>? _markers;
    private long _tick;

    /// <summary>Engineer-accessible service layout: module chains plus engineering service points.</summary>
    public ServiceLayout Layout { get; private set; }
    public int SuppressionCharges { get; set; }
    public SortedDictionary<int, RoomState> Rooms { get; } = new();
    public SortedDictionary<int, ComponentState> Components { get; } = new();

    /// <summary>Modules currently counted as intact — the set a reconciliation diffs against.</summary>
    private HashSet<int> _alive = new();

    /// <summary>Life-support level (0–1) applied on the last atmosphere tick.</summary>
    public float LifeSupportLevel { get; private set; } = 1f;

    public DamageControl(ShipGrid grid, long seed, IEnumerable<int>? intactSlots = null,
        Func<string, IReadOnlyDictionary<Direction, System.Numerics.Vector3>?>? serviceMarkers = null)
    {
        _grid = grid;
        _seed = seed;
        _markers = serviceMarkers;
        Layout = new ServiceLayout(grid, intactSlots, serviceMarkers);
        Sync(intactSlots);
        // A null intactSlots means every module is intact. The sequence is read several times
        // here, so it must yield the same slots each time.
        _alive = [.. intactSlots ?? grid.Modules.Keys];
        // Two intact auto_repair modules give 2 + 2·2 = 6 charges.
        SuppressionCharges = BaseSuppressionCharges + ChargesPerDamageControl * grid.Modules.Values.Count(m =>
            m.Definition.HasTag("auto_repair") && (intactSlots is null || intactSlots.Contains(m.Slot)));
    }

    /// <summary>
    /// Rebuilds the ship's room/service-point graph from the surviving modules after a loss.
    /// Living rooms keep their fire/smoke/atmosphere state; new spaces start fresh; rooms bordering
    /// lost modules are breached.
    /// </summary>
    public void Rebuild(IEnumerable<int> intactSlots)
    {
        var next = intactSlots.ToList();
        // Lost modules must be diffed against the previous set before _alive is replaced.
        var lost = _alive.Except(next).ToHashSet();
        Layout = new ServiceLayout(_grid, next, _markers);
        // Sync runs before breaching, so only surviving rooms can receive a loss breach.
        Sync(next);
        _alive = [.. next];
        // Called after Sync, so only rooms that survive the rebuild are checked for a breach.
        if (lost.Count > 0) BreachFromLoss(lost);
    }

    private void Sync(IEnumerable<int>? intact)
    {
        var rooms = Layout.Rooms.ToHashSet();
        // Keys are copied with ToList so the dictionary can be modified during the loop.
        foreach (int dead in Rooms.Keys.Where(k => !rooms.Contains(k)).ToList()) Rooms.Remove(dead);
        foreach (int fresh in rooms) if (!Rooms.ContainsKey(fresh)) Rooms[fresh] = new RoomState { Slot = fresh };

        // Components persist across rebuilds: a surviving service point keeps its condition state, and
        // service points lost with their rooms take their condition with them.
        var comps = Layout.PointOf.Keys.ToHashSet();
        foreach (int dead in Components.Keys.Where(k => !comps.Contains(k)).ToList()) Components.Remove(dead);
        foreach (int fresh in comps) if (!Components.ContainsKey(fresh)) Components[fresh] = new ComponentState { Slot = fresh };
    }

    /// <summary>Room slot containing this module — the module itself if it is a room, else its room.</summary>
    public int RoomOf(int slot) => Rooms.ContainsKey(slot) ? slot
        : Layout.PointOf.TryGetValue(slot, out int p) ? Layout.Points[p].RoomSlot : -1;

    public static bool Volatile(ModuleDefinition d)
    {
        // The && groups first: power modules with generation or a battery, any jump drive, or
        // anything holding fuel.
        if (d.Category is ModuleCategory.Power && (d.PowerGen > 0 || d.BatteryCapacity > 0) || d.HasTag("jump_drive")) return true;
        return d.FuelCapacity > 0;
    }

    public static bool Electrical(ModuleDefinition d) => d.Category is ModuleCategory.Power or ModuleCategory.Defense or ModuleCategory.Utility or ModuleCategory.Crew || d.PowerUse > 0;

    /// <summary>Modules fed by the ship's thermal loop: every power generator, every thermal module.</summary>
    public static bool Coolant(ModuleDefinition d) => d.Category is ModuleCategory.Thermal
        || (d.Category is ModuleCategory.Power && d.PowerGen > 0);

    /// <summary>Deterministic roll in [0, 1) from the seed, the slot, a counter and a salt.</summary>
    private double Roll(int slot, long n, int salt)
    {
        // Salt, counter, slot and seed are mixed so each caller's stream differs. Equal arguments
        // always give the same value, so two calls in one tick with the same slot and salt agree.
        ulong h = (ulong)_seed ^ (uint)slot * 0x9E3779B97F4A7C15UL ^ (ulong)n * 0xBF58476D1CE4E5B9UL ^ (ulong)(uint)salt << 40;
        h = (h ^ h >> 30) * 0xBF58476D1CE4E5B9UL;
        h = (h ^ h >> 27) * 0x94D049BB133111EBUL;
        h ^= h >> 31;
        // The top 53 bits are scaled by 2^-53, so the result is in [0, 1) and never reaches 1.
        return (h >> 11) * (1.0 / (1UL << 53));
    }

    /// <summary>5.15.2 trigger table: reacts to a module's HP fraction crossing the spark and hazard bands.</summary>
    /// <returns>True when something new happened (sparks, hazard flags, fire or breach).</returns>
    public bool OnHp(int slot, float frac)
    {
        if (!_grid.Modules.TryGetValue(slot, out var module)) return false;
        int roomIdx = RoomOf(slot);
        if (roomIdx < 0) return false;
        var def = module.Definition;
        Components.TryGetValue(slot, out var c);
        if (c is null && !Rooms.ContainsKey(slot)) return false; // neither a service point nor a room: nothing to track
        // A component seen for the first time is treated as coming from full health.
        float last = c?.LastFrac ?? 1f;
        bool caught = false;
        var room = Rooms[roomIdx];
        if (c is not null)
        {
            if (frac < SparksBelow && last >= SparksBelow && !c.Flags.HasFlag(ComponentFlags.Sparks))
            {
                c.Flags |= ComponentFlags.Sparks;
                caught = true;
            }
            if (frac < HazardBelow && last >= HazardBelow)
            {
                if (Electrical(def)) c.Flags |= ComponentFlags.Electrical;
                if (Coolant(def)) c.Flags |= ComponentFlags.Coolant;
                caught = true;
                // Volatile modules always ignite at 0.3 on the crossing; others ignite on a 20%
                // roll. Rolls++ advances the counter so each roll uses a fresh value.
                if (Volatile(def) || Roll(slot, c.Rolls++, 1) < RollChance) caught |= Ignite(room, DamageControl.BreachFireOut);
            }
            else if (frac < HazardBelow && last - frac >= 0.05f)
            {
                if (Roll(slot, c.Rolls++, 2) < RollChance) caught |= Ignite(room, RollChance);
            }
            c.LastFrac = frac;
        }
        else if (Rooms.TryGetValue(slot, out var bareRoom))
        {
            // The hull itself (5.16.3): direct hits breach; the fire roll uses the room's own band state.
            float prior = bareRoom.LastFrac;
            bareRoom.LastFrac = frac;
            if (frac < HazardBelow && prior >= HazardBelow) caught |= BreachFromHit(bareRoom);
            // Uses the tick as the counter, so repeated hits in one tick share a roll. The chance
            // is 10% per call while the hull is below half HP and not burning.
            if (frac < HazardBelow && bareRoom.Fire <= 0f && Roll(slot, _tick, 3) < RollChance * 0.5f)
                caught |= Ignite(bareRoom, RollChance);
        }
        return caught;
    }

    /// <returns>True if this newly set Fire where there was none.</returns>
    public static bool Ignite(RoomState r, float intensity)
    {
        // Rooms below 15% O₂ cannot ignite.
        if (r.O2 < FireMinO2) return false;
        bool was = r.Fire > 0;
        // Never lowers an existing fire; only reports true when the room was not burning.
        r.Fire = Math.Max(r.Fire, intensity);
        r.SpreadAcc = 0f;
        return !was;
    }

    /// <summary>One 0.25 s tick of the room layer. Returns burn damage to apply to module modifiers.</summary>
    public List<BurnDamage> Tick(
        float dt, Func<int, float?> hpFrac, bool shipPowered, bool combat,
        float lifeSupport = 1f /* The ship's aggregated life_support (generation/life_support) */)
    {
        _tick++;
        var damage = new List<BurnDamage>();

        // Refresh flags from module HP.
        foreach (var (slot, c) in Components)
        {
            // Slots with no HP reading keep their flags and baseline untouched.
            if (hpFrac(slot) is not { } f) continue;
            if (f >= SparksBelow) c.Flags &= ~ComponentFlags.Sparks;
            if (f >= HazardBelow) c.Flags &= ~(ComponentFlags.Electrical | ComponentFlags.Coolant);
            // LastFrac is only raised here, so a repaired module can cross the bands again.
            if (f > c.LastFrac) c.LastFrac = f; // repaired past the hazard threshold: re-arm the crossing
        }

        // Ignitions are gathered and applied after the loop, so a room lit this tick neither burns
        // nor spreads until the next tick. A room listed twice is harmless because Ignite keeps
        // the higher intensity.
        var spread = new List<RoomState>();
        foreach (var r in Rooms.Values)
        {
            if (r.Fire > 0f)
            {
                // Oxygen control (5.15.3): with O₂ < 15 % the fire stops burning fuel.
                if (r.O2 < FireMinO2) r.Fire = MathF.Max(0f, r.Fire - FireDecayNoO2 * dt);
                else r.Fire = MathF.Min(1f, r.Fire + FireGrowth * dt);
                // At fire 1, O₂ falls 0.04/s, which is 0.01 per tick.
                r.O2 = MathF.Max(0f, r.O2 - FireO2Use * r.Fire * dt);
                r.Temperature = MathF.Min(400f, r.Temperature + 25f * r.Fire * dt);
                if (r.Fire > 0f)
                {
                    damage.Add(new(r.Slot, FireRoomDps * r.Fire * dt));
                    // The shared service point is where the damage lands — one machine per space (5.16.2).
                    foreach (var sp in Layout.PointsIn(r.Slot))
                        if (sp.Slot != r.Slot) damage.Add(new(sp.Slot, FireDps * r.Fire * dt));
                    // A bare room's one module IS the hull — it takes the spatial damage directly.
                    if (Rooms.ContainsKey(r.Slot) && Layout.PointOf.ContainsKey(r.Slot))
                        damage.Add(new(r.Slot, 5f * r.Fire * dt));
                }
                if (r.Fire >= SpreadMinFire && !r.Sealed)
                {
                    foreach (int n in Layout.RoomLinks.GetValueOrDefault(r.Slot, []))
                        if (Rooms.TryGetValue(n, out var nb) && nb.Fire <= 0f && !nb.Sealed && nb.O2 >= FireMinO2)
                        { nb.SpreadAcc += SpreadRate * r.Fire * dt; if (nb.SpreadAcc >= 1f) spread.Add(nb); }
                }
            }
            else
            {
                r.Temperature += (20f - r.Temperature) * MathF.Min(1f, 0.05f * dt);
                // Sparks + O₂ > 50 % can catch on their own (5.15.2).
                bool sparking = Layout.PointsIn(r.Slot).Any(p => Components.TryGetValue(p.Slot, out var c) && (c.Flags & ComponentFlags.Sparks) != 0);
                // Sparking ignition goes through the spread list, so it starts at 0.15. The chance
                // is 0.0025 per 0.25 s tick, about 1% per second.
                if (sparking && r.O2 > 0.5f && Roll(r.Slot, _tick, 4) < 0.01f * dt) spread.Add(r);
            }
            // Smoke rises 0.2/s while burning and falls 0.05/s otherwise, or 0.3/s while vented.
            // This reads Fire after this tick's growth or decay.
            r.Smoke = r.Fire > 0 ? MathF.Min(1f, r.Smoke + RollChance * dt) : MathF.Max(0f, r.Smoke - SmokeDecay * dt * (r.VentedFor > 0 ? 6f : 1f));
            // Partial spread progress fades at 0.004/s, so a neighbour that stops burning leaves a
            // slowly decaying head start.
            if (r.Fire <= 0f) r.SpreadAcc = MathF.Max(0f, r.SpreadAcc - 0.004f * dt);
        }
        foreach (var r in spread) Ignite(r, SpreadIgnite);

        // An unpowered ship feeds life support 0, so no room regains pressure or O₂. This runs
        // before ComputeFlags so gravity sees this tick's level.
        TickAtmosphere(dt, shipPowered ? lifeSupport : 0f);

        // Power alone doesn't make a room electrical — the room's own computed flags do.
        foreach (var r in Rooms.Values)
            r.Flags = ComputeFlags(r, hpFrac, shipPowered, combat);
        return damage;
    }

    /// <summary>The flag set the engineer / gauge sees for one room this tick.</summary>
    private RoomFlags ComputeFlags(RoomState r, Func<int, float?> hpFrac, bool shipPowered, bool combat)
    {
        var flags = RoomFlags.None;
        if (r.Fire > 0f) flags |= RoomFlags.Fire;
        if (r.Smoke > 0.05f) flags |= RoomFlags.Smoke;
        foreach (var sp in Layout.PointsIn(r.Slot))
        {
            if (!Components.TryGetValue(sp.Slot, out var c)) continue;
            if ((c.Flags & ComponentFlags.Sparks) != 0) flags |= RoomFlags.Sparks;
            if ((c.Flags & ComponentFlags.Electrical) != 0) flags |= RoomFlags.Electrical;
            if ((c.Flags & ComponentFlags.Coolant) != 0) flags |= RoomFlags.Coolant;
        }
        if (r.VentedFor > 0f) flags |= RoomFlags.Vented;
        // Any Electrical-flagged point in the room cuts its power even when the ship is powered.
        r.Powered = shipPowered && (flags & RoomFlags.Electrical) == 0;
        // Depends on Powered set on the line above, so the two must stay in this order.
        r.Gravity = r.Powered && LifeSupportLevel >= GravityMinLifeSupport; // 5.16.7: gravity needs room power and enough life support
        if (!r.Powered) flags |= RoomFlags.NoPower;
        if (combat) flags |= RoomFlags.Combat;
        // The structural breach flag.
        if (r.Breach) flags |= RoomFlags.Breach;
        if (r.Sealed) flags |= RoomFlags.Sealed;
        if (!r.Gravity) flags |= RoomFlags.NoGravity;
        if (r.O2 < 0.35f) flags |= RoomFlags.LowO2;
        return flags;
    }

    /// <summary>Lighting playback state (5.15.4).</summary>
    public static RoomLight Light(RoomFlags f, bool emergencyPower)
    {
        // NoPower wins over every hazard, including fire. Smoke and Sparks alone never switch to
        // Emergency.
        if (f.HasFlag(RoomFlags.NoPower)) return emergencyPower ? RoomLight.Emergency : RoomLight.Dark;
        if ((f & (RoomFlags.Fire | RoomFlags.Electrical | RoomFlags.Coolant | RoomFlags.Vented | RoomFlags.Breach | RoomFlags.LowO2)) != 0)
            return RoomLight.Emergency;
        return f.HasFlag(RoomFlags.Combat) ? RoomLight.Combat : RoomLight.Normal;
    }

    /// <summary>Sprays a room fire with up to three sprayers (5.15.4). Returns the remaining intensity.</summary>
    public float Extinguish(int room, float dt, int sprayers = 1)
    {
        if (!Rooms.TryGetValue(room, out var r) || r.Fire <= 0f) return 0f;
        // Three sprayers remove 0.75/s, putting out a full fire in about 1.3 s.
        r.Fire -= ExtinguishRate * MathF.Min(MaxSprayers, sprayers) * dt;
        // Remnants under 0.02 are snapped to zero.
        if (r.Fire < 0.02f) { r.Fire = 0f; r.SpreadAcc = 0f; }
        return r.Fire;
    }

    /// <summary>
    /// A room fire suppression charge (2 base + 2 per installed "auto_repair"-tagged module): clear
    /// Fire, set O₂ ≤ 5 %, force-vent for 12 s.
    /// </summary>
    /// <returns>Null on success, or a reason code ("no_room", "no_charges").</returns>
    public string? Suppress(int room)
    {
        if (!Rooms.TryGetValue(room, out var r)) return "no_room";
        if (SuppressionCharges <= 0) return "no_charges";
        SuppressionCharges--;
        r.Fire = 0f;
        r.SpreadAcc = 0f;
        // Below the 15% ignition threshold, so Ignite refuses this room until life support refills
        // it after the vent.
        r.O2 = MathF.Min(r.O2, VentO2);
        r.Smoke *= 0.3f;
        // While VentedFor runs, the room gets no regeneration and no equalization, and its smoke
        // clears six times faster.
        r.VentedFor = VentSeconds;
        return null;
    }

    /// <summary>
    /// Repair-cycle material pick (1 repair kit, or 2 of the 4 engineering materials). Pure over the
    /// supplied cargo tally so it can be driven without a live ship.
    /// </summary>
    public static List<(string ItemId, int Count)>? PickMaterials(IReadOnlyDictionary<string, int> cargo)
    {
        // A repair kit is always preferred when any is held.
        if (cargo.GetValueOrDefault(RepairKit) > 0) return [(RepairKit, 1)];
        var picks = new List<(string, int)>();
        int need = MaterialsPerCycle;
        foreach (string id in RepairMaterials)
        {
            int take = Math.Min(need, cargo.GetValueOrDefault(id));
            if (take > 0) { picks.Add((id, take)); need -= take; }
            if (need == 0) return picks;
        }
        // Null when fewer than two materials are held in total. One steel_plate plus one
        // electronics is a valid mix.
        return null;
    }

    /// <summary>
    /// A service point action: the repair cycle (one kit or materials per cycle), with the
    /// fire precondition: a burning point cannot be worked on.
    /// </summary>
    /// <param name="cargo">The caller's cargo tally (validated + decremented when this succeeds).</param>
    public RepairOutcome Repair(int pointIndex, ShipRuntime runtime, IDictionary<string, int> cargo)
    {
        if (pointIndex < 0 || pointIndex >= Layout.Points.Count || Layout.Points[pointIndex].Kind == ServiceKind.Engineering)
            return new(false, "no_point", 0f, false, []);
        var point = Layout.Points[pointIndex];
        if (Rooms.TryGetValue(point.RoomSlot, out var room) && room.Fire > 0f) return new(false, "fire", 0f, false, []);
        if (!runtime.Modules.TryGetValue(point.Slot, out var mod)) return new(false, "destroyed", 0f, false, []);

        // Working the point clears its degradation flags, even when no HP can be
        // added or no materials are at hand.
        bool decompressed = false;
        // Flags are cleared before the cap and material checks, so even an attempt that adds no HP
        // counts as applied when flags were set.
        if ((Components.TryGetValue(point.Slot, out var comp)) && comp.Flags != ComponentFlags.None) { comp.Flags = 0; decompressed = true; }

        float cap = mod.MaxHp * FieldRepairCap;
        // At the 90% cap, the reason is null when flags were cleared and "field_cap" otherwise.
        if (mod.Hp >= cap) return new(decompressed, decompressed ? null : "field_cap", 0f, decompressed, []);

        // Picks are made on a copy, so the caller's cargo is only decremented once a full set is
        // available.
        var picks = PickMaterials(new Dictionary<string, int>(cargo));
        if (picks is null) return new(decompressed, "no_materials", 0f, decompressed, []);
        foreach (var (itemId, count) in picks) { cargo[itemId] -= count; if (cargo[itemId] <= 0) cargo.Remove(itemId); }

        // With MaxHp 100 and Hp 80, the cap is 90 and the cycle adds min(10, 15) = 10.
        float add = Math.Min(cap - mod.Hp, mod.MaxHp * RepairFraction);
        runtime.Repair(point.Slot, add);
        if (comp is not null) comp.LastFrac = mod.Hp / mod.MaxHp;
        return new(true, null, add, decompressed, picks);
    }

    /// <summary>Burn damage application: fires can't push a module into `destroyed` (5.15.3). Returns true on status change.</summary>
    public static bool Burn(ShipRuntime runtime, int slot, float amount)
    {
        if (!runtime.Modules.TryGetValue(slot, out var mod)) return false;
        float floor = mod.MaxHp * FireFloorFrac;
        // With MaxHp 200 the floor is 10; at Hp 12 a 5-point burn applies only 2. At or below the
        // floor nothing is applied.
        float applied = Math.Min(amount, mod.Hp - floor);
        if (applied <= 0) return false;
        var before = mod.Status;
        // A negative repair amount applies the burn damage.
        runtime.Repair(slot, -applied);
        return mod.Status != before;
    }

    /// <summary>Pack for the crew snapshot: flags u16 + fire/smoke/o2 bytes scaled to 0–255.</summary>
    public static (ushort Flags, byte Fire, byte Smoke, byte O2) Pack(RoomState r) =>
        ((ushort)r.Flags, Q(r.Fire), Q(r.Smoke), Q(r.O2));

    /// <summary>
    /// Out-of-range values clamp; 0.5 gives 128.
    /// </summary>
    public static byte Q(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

    // ── 5.16: hull breaches & atmosphere ──

    /// <summary>Full service layout (every module its own point), cached.</summary>
    public ServiceLayout FullLayout => _full ??= new ServiceLayout(_grid, null, _markers);
    /// <summary>
    /// Built once without an intact filter, so losses never change it.
    /// </summary>
    private ServiceLayout? _full;

    /// <summary>Directed faces of this room's cells that border no intact module — the hull (5.16.3), lowest-Y-first.</summary>
    public List<(Int3 Cell, Direction Face)> ExposedFaces(int room)
    {
        var faces = new List<(Int3, Direction)>();
        if (!_grid.Modules.TryGetValue(room, out var module)) return faces;
        // Sorting fixes the face order, so the seeded pick in BreachFromHit is repeatable.
        foreach (Int3 cell in module.Cells.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
            foreach (Direction d in Directions.All)
            {
                Int3 n = cell + Directions.ToInt3(d);
                if (module.Cells.Contains(n)) continue;
                // Faces on empty space or on a lost module count as hull.
                if (!_grid.TryGetSlotAt(n, out int other) || !_alive.Contains(other)) faces.Add((cell, d));
            }
        return faces;
    }

    /// <summary>
    /// Opens (or widens) a hull breach (5.16.3): on first opening records the breach face and its exit
    /// point just inside the faced wall, and engages the emergency seal.
    /// </summary>
    private void Breach(RoomState r, Int3 cell, Direction d, float size)
    {
        float size1 = _grid.Catalog.CellSize;
        bool was = r.Breach;
        r.Breach = true;
        // Widening never shrinks the breach; size stays within 0–1.
        r.BreachSize = Math.Clamp(Math.Max(r.BreachSize, size), 0f, 1f);
        if (!was)
        {
            r.BreachFace = d;
            // The exit point sits 0.05 inside the wall. Side walls also lower it by 0.3.
            r.BreachPoint = ShipInterior.CellCenter(cell, size1) + Directions.ToVector3(d) * (size1 / 2 - 0.05f)
                - ((d is Direction.PosY or Direction.NegY) ? System.Numerics.Vector3.Zero : new(0, BreachFireOut, 0));
        }
        // Every breach, including a widening, re-engages the seal and resets sealant progress.
        r.Sealed = true; r.AutoSealed = true; r.SealantProgress = 0f; // rapid depressurization (5.16.3)
    }

    private bool BreachFromHit(RoomState r)
    {
        var faces = ExposedFaces(r.Slot);
        if (faces.Count == 0) return false;
        var (cell, d) = faces[(int)(Roll(r.Slot, _tick, 5) * faces.Count) % faces.Count];
        var was = r.Breach;
        Breach(r, cell, d, BreachFromHitSize);
        return !was;
    }

    /// <summary>Module loss that breaches a neighboring room (5.16.3): the first of the room's cells (lowest Y first) bordering a lost module.</summary>
    private void BreachFromLoss(HashSet<int> lost)
    {
        foreach (var r in Rooms.Values)
        {
            if (!_grid.Modules.TryGetValue(r.Slot, out var module)) continue;
            foreach (Int3 cell in module.Cells.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
            {
                Direction? via = Directions.All.Where(d => _grid.TryGetSlotAt(cell + Directions.ToInt3(d), out int n) && lost.Contains(n))
                    .Cast<Direction?>().FirstOrDefault();
                // A room gets at most one loss breach, on its first bordering cell.
                if (via is { } dir) { Breach(r, cell, dir, BreachFromLossSize); break; }
            }
        }
    }

    /// <summary>
    /// One 0.25 s atmosphere tick (5.16.2/5.16.3): venting through breaches, life-support replenishment,
    /// linked-space equalization, and the automatic-seal release.
    /// </summary>
    private void TickAtmosphere(float dt, float lifeSupport)
    {
        LifeSupportLevel = Math.Clamp(lifeSupport, 0f, 1f);
        foreach (var r in Rooms.Values)
        {
            // Venting is divided by cell count. With 4 cells, size 0.6 and dt 0.25, pressure drops
            // 0.9·0.6/4·0.25 ≈ 0.034 per tick.
            int compCount = _grid.Modules.TryGetValue(r.Slot, out var module) ? Math.Max(1, module.Cells.Count) : 1;
            if (r.Breach)
            {
                // Venting: pressure falls at the leak's rate, spread over the room's cells (5.16.2).
                float rate = VentRate * r.BreachSize / compCount * dt;
                // O₂ and smoke drop by the same fraction as pressure; at pressure 1 that keeps
                // about 96.6%. The 0.05 floor avoids dividing by zero near vacuum.
                float decay = Math.Max(0f, 1f - rate / Math.Max(r.Pressure, 0.05f));
                r.Pressure = Math.Max(0f, r.Pressure - rate);
                r.O2 *= decay; r.Smoke *= decay;
                // 5.16.3: the room cools toward space in proportion to leak size.
                r.Temperature += (SpaceTemperature - r.Temperature) * MathF.Min(1f, O2Diffuse * r.BreachSize * dt);
                // Below 0.3 pressure any fire goes out.
                if (r.Pressure < BreachFireOut) { r.Fire = 0f; r.SpreadAcc = 0f; }
            }
            else if (r.VentedFor > 0f) r.VentedFor = Math.Max(0f, r.VentedFor - dt); // forced/vacuum cycle (5.15.2/5.16.7)
            else
            {
                if (LifeSupportLevel > 0f)
                {
                    r.Pressure = Math.Min(1f, r.Pressure + PressureRegen * LifeSupportLevel * dt);
                    // Life support refills oxygen in proportion to its level; oxygen never exceeds pressure.
                    r.O2 = Math.Min(r.Pressure, r.O2 + O2Regen * LifeSupportLevel * dt);
                    if (r.Fire <= 0f)
                        r.Temperature += (20f - r.Temperature)
                            * MathF.Min(1f, 0.05f * LifeSupportLevel * dt);
                }
                // Only automatic seals release, and only after the breach is closed and pressure
                // is back to 0.85. Manual seals stay until cleared elsewhere.
                if (r.AutoSealed && r.Pressure >= UnsealPressure) r.Sealed = r.AutoSealed = false;
            }
        }

        // Linked-room equalization (5.16.2): rate-limited, locked on either side → no flow.
        var snap = Rooms.ToDictionary(kv => kv.Key, kv => (kv.Value.Pressure, kv.Value.O2));
        foreach (var (slot, links) in Layout.RoomLinks)
        {
            if (!Rooms.TryGetValue(slot, out var a) || a.Sealed || a.VentedFor > 0) continue;
            foreach (int other in links)
                if (other > slot && Rooms.TryGetValue(other, out var b) && !b.Sealed && b.VentedFor <= 0)
                {
                    // At dt 0.25, k is 0.025; the 0.5 cap keeps one exchange from overshooting
                    // equal values. Pressure and O₂ moved out of a equal what b gains.
                    float k = Math.Min(0.5f, O2Diffuse * dt);
                    float dp = (snap[slot].Pressure - snap[other].Pressure) * k, dox = (snap[slot].O2 - snap[other].O2) * k;
                    a.Pressure -= dp; b.Pressure += dp; a.O2 -= dox; b.O2 += dox;
                }
        }
    }

    /// <summary>5.16.3 seal action: consumes one sealant item (polymer or a repair kit) and closes half a full breach.</summary>
    public string? Seal(int room, IDictionary<string, int> cargo)
    {
        if (!Rooms.TryGetValue(room, out var r) || !r.Breach) return "no_breach";
        // Polymer is used before a repair kit.
        string? item = SealantItems.FirstOrDefault(i => cargo.TryGetValue(i, out int n) && n > 0);
        if (item is null) return "no_sealant";
        cargo[item]--; if (cargo[item] <= 0) cargo.Remove(item);
        // A hit breach of 0.6 or a loss breach of 1 needs two items to close.
        r.BreachSize = Math.Max(0f, r.BreachSize - SealPerCycle);
        // Near-zero sizes snap shut. The room stays sealed until pressure recovers past 0.85.
        if (r.BreachSize <= 0.001f) { r.Breach = false; r.BreachSize = 0f; }
        return null;
    }

    /// <summary>
    /// Effects of an occupied room on its crew (5.16.6): whether it is breathable, fire burn per second,
    /// and decompression damage per second under a breach.
    /// </summary>
    public static (bool Breathable, float BurnPerSecond, float LowPressurePerSecond) CrewEffect(RoomState r) => (
        r.Pressure >= 0.5f && r.O2 >= 0.3f,
        6f * r.Fire,
        r.Breach ? 2.5f * r.BreachSize * (1f - r.Pressure) : 0f);

    /// <summary>Snapshot pack: pressure/breach-size bytes scaled to 0–255, temperature + 100 °, breach-face index (5.16.4).</summary>
    public static (byte Pressure, byte Temperature, byte BreachSize, byte BreachFace) PackAtmosphere(RoomState r) =>
        (Q(r.Pressure), (byte)Math.Clamp((int)MathF.Round(r.Temperature + 100f), 0, 255), Q(r.BreachSize), (byte)r.BreachFace);

    /// <summary>Engineering materials a repair cycle can use, in pick order.</summary>
    public static readonly string[] RepairMaterials = ["steel_plate", "salvage_hull_fragment", "electronics", "copper_wire"];
    /// <summary>Items a seal action can consume, in pick order.</summary>
    public static readonly string[] SealantItems = ["polymer", RepairKit];
}

