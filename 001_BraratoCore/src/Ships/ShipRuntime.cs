/*
 * Tracks the live damage state of a ship built on a ShipGrid: per-slot module HP and status, four
 * directional shield pools, and aggregate Stats. Damage enters through ApplyDamage, ApplyImpact or
 * ApplyBlast. Each drains shields first in AbsorbShield and hands the remainder to ApplyHull.
 * ApplyHull reclassifies the module, removes destroyed ones, splits off disconnected parts in
 * PruneDisconnected and recomputes Stats, clamping shields to the new capacities. Tick regenerates
 * shields and spreads repair over damaged modules. Every step records its effects into the
 * DamageResult or ImpactResult that the caller receives.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace Brarato.Core.Ships;

public sealed class ShipRuntime
{
    /// <summary>
    /// A module at or below this fraction of MaxHp is classified Disabled. For example, with MaxHp
    /// 200 that is 50 HP or less.
    /// </summary>
    public const float DisableThreshold = 0.25f;
    public const float MinPenetration = 0.25f;

    private readonly ShipGrid _grid;
    /// <summary>
    /// The dictionary is sorted, so iteration over slots is in ascending order, which makes stats,
    /// blast ordering and the fallback core choice deterministic. A slot stays here only while its
    /// module is not Destroyed and still belongs to the main body.
    /// </summary>
    private readonly SortedDictionary<int, ModuleState> _modules = new();
    /// <summary>
    /// Holds one pool per facing, indexed by (int)ShieldFacing; each pool is kept at or below
    /// ShieldFacingCapacity of its side.
    /// </summary>
    private readonly float[] _shield = new float[4];

    public ShipRuntime(Blueprint blueprint, ModuleCatalog catalog,
        IReadOnlyDictionary<int, float>? moduleHp = null)
        : this(new ShipGrid(blueprint, catalog), moduleHp) { }

    /// <summary>
    /// slots optionally restricts which grid modules are built. Saved HP from moduleHp is clamped
    /// to [0, MaxHp], and missing entries start at full HP. A module restored at 0 HP classifies as
    /// Destroyed and is left out entirely.
    /// </summary>
    public ShipRuntime(ShipGrid grid, IReadOnlyDictionary<int, float>? moduleHp = null,
        IEnumerable<int>? slots = null)
    {
        _grid = grid;

        foreach (var info in grid.Modules.Values.Where(i => slots is null || slots.Contains(i.Slot)))
        {
            var hp = moduleHp is not null && moduleHp.TryGetValue(info.Slot, out var h)
                ? Math.Clamp(h, 0f, info.Definition.MaxHp)
                : info.Definition.MaxHp;
            var state = new ModuleState(info, hp);
            state.Status = Classify(state);
            if (state.Status == ModuleStatus.Destroyed) continue;   // снимок рушащегося корабля: достраиваем оставшееся
            _modules[info.Slot] = state;
        }

        // The core is the first pilot station in slot order, otherwise the lowest remaining slot,
        // or -1 when nothing survived.
        CoreSlot = _modules.Values
            .FirstOrDefault(m => m.Definition.IsPilotStation)?.Slot
            ?? _modules.Keys.DefaultIfEmpty(-1).First();

        // Pruning runs before stats so a snapshot with gaps keeps only the main body. Its
        // DamageResult is thrown away, so these detachments raise no events.
        PruneDisconnected(new DamageResult());
        Stats = ComputeStats();
        // Every facing starts fully charged.
        for (int f = 0; f < 4; f++) _shield[f] = ShieldFacingCapacity((ShieldFacing)f);
    }

    public ShipGrid Grid => _grid;
    public IReadOnlyDictionary<int, ModuleState> Modules => _modules;
    public ShipStats Stats { get; private set; }
    public float ShieldHp => _shield[0] + _shield[1] + _shield[2] + _shield[3];

    public float ShieldFacingHp(ShieldFacing f) => _shield[(int)f];
    public float ShieldFacingCapacity(ShieldFacing f) => Stats.ShieldCapacity * ArmorModel.FacingShare(f);
    public int CoreSlot { get; private set; }
    public bool CoreLost { get; private set; }
    /// <summary>
    /// The ship only counts as destroyed when no modules remain; losing the core alone does not do
    /// it.
    /// </summary>
    public bool IsDestroyed => _modules.Count == 0;
    public bool HasPilotStation => _modules.Values.Any(m => m.IsOperational && m.Definition.IsPilotStation);

    /// <summary>
    /// Cells still mapped by the grid return false once their module has been destroyed or
    /// detached.
    /// </summary>
    public bool TryGetSlotAt(Int3 cell, out int slot) => _grid.TryGetSlotAt(cell, out slot) && _modules.ContainsKey(slot);

    /// <summary>снимок полос (для сохранения фазы и отсчёта детонации)</summary>
    public Dictionary<int, float> SnapshotHp() => _modules.ToDictionary(kv => kv.Key, kv => kv.Value.Hp);

    /// <summary>
    /// Sets how much shield HP one point of damage costs. The shield swallows the whole hit while
    /// it can pay, and lets through the unpaid fraction otherwise. Example: 100 Energy against 70
    /// shield costs 140, 70 is paid, and 100 × (1 − 70/140) = 50 passes through.
    /// </summary>
    public static float ShieldMultiplier(DamageType t) => t switch
    {
        DamageType.Energy => 1.4f,      // лазер — щиты
        DamageType.Kinetic => 0.8f,     // болванка — корпус, не «блинчики» в экран
        DamageType.Explosive => 1.0f,   // блюм — щиты и по секции в бронеслоях
        _ => 0f,                        // коллизия в щиты не идёт
    };

    /// <summary>корпус сокращает поток, долю даёт пробитие через срез брони; енергия режется щитами, корпусом почти нет</summary>
    public static float ArmorMultiplier(DamageType t) => t switch
    {
        DamageType.Kinetic => 1.0f,
        DamageType.Energy => 0.6f,   // 0.6, не 0.25: на 25% урона лазер бесполезен с любого ранга, бой схлопывается в дуэль щитов
        DamageType.Explosive => 0.8f,
        _ => 0.5f,
    };

    /// <summary>
    /// Старый путь: урон по ячейке — полоса ячейки, щит, броня как резист.
    /// </summary>
    public DamageResult ApplyDamage(int slot, float amount, DamageType type)
    {
        var result = new DamageResult();
        // Non-positive damage and unknown slots return an empty result without touching shields.
        if (amount <= 0f || !_modules.TryGetValue(slot, out var target)) return result;

        amount = AbsorbShield(null, slot, amount, type, result);
        if (amount <= 0.0001f) return result;

        ApplyHull(target, FlatArmor(target, amount, type), result);
        return result;
    }

    /// <summary>
    /// Armor subtracts a type-scaled amount, but at least a quarter of the damage always reaches
    /// the hull. Example: 40 Kinetic against armor 50 gives max(10, −10) = 10.
    /// </summary>
    private static float FlatArmor(ModuleState m, float amount, DamageType type)
        => Math.Max(amount * 0.25f, amount - m.Armor * ArmorMultiplier(type));

    /// <summary>
    /// Ядро: удар по точке корпуса. Щит → броневая плита → пробитие → полоса модуля.
    /// </summary>
    public ImpactResult ApplyImpact(ImpactRequest r)
    {
        var result = new ImpactResult { Damage = new() };
        // Direction-less explosive hits are labelled Blast; this kind survives the early return
        // below.
        result.Kind = r.Type == DamageType.Explosive && r.LocalDir is null ? ImpactKind.Blast : ImpactKind.Hit;
        if (r.Damage <= 0f || !_modules.TryGetValue(r.Slot, out var target)) return result;

        // с какой стороны корпуса прилетело — боезащиту сторона держит своей
        result.Facing = ArmorModel.FacingOf(r.LocalPoint - Stats.CenterOfMass);

        float amount = AbsorbShield(result.Facing, r.Slot, r.Damage, r.Type, result.Damage);
        // Damage fully absorbed by the shield reports the impact kind as Shield.
        if (amount <= 0.0001f)
        {
            result.Kind = ImpactKind.Shield;
            return result;
        }

        // Without a usable direction or penetration the hit falls back to the flat-armor path used
        // by ApplyDamage.
        if (r.LocalDir is not { } d || r.Penetration <= 0f || d.LengthSquared() < 1e-8f)
        {
            ApplyHull(target, FlatArmor(target, amount, r.Type), result.Damage);
            return result;
        }

        d = Vector3.Normalize(d);

        // поверхность блока, куда прилетело: наибольшее направление ввода по оси подлёта
        float cell = _grid.Catalog.CellSize;
        // Converts the block's cell-space bounds to meters using the rotated size, so the entry
        // face matches the placed orientation.
        var blockMin = target.Info.Min.ToVector3() * cell;
        var blockSize = target.Info.RotatedSize.ToVector3() * cell;
        var normal = ArmorModel.EntryNormal(blockMin, blockSize, r.LocalPoint, d);

        float angle = ArmorModel.ImpactAngleDeg(d, normal);
        var armor = ArmorModel.Resolve(r.Penetration, target.Armor, angle, r.Type,
                                       target.Definition.Category == ModuleCategory.Armor, r.Roll);

        result.Armor = armor;
        result.Kind = armor.Kind;
        result.Normal = normal;

        // The result only describes a continuing projectile; tracing it further is left to the
        // caller. A ricochet keeps 60% damage and half penetration and travels along the reflected
        // direction.
        if (armor.Kind == ImpactKind.Ricochet)
        {
            result.ContinueDamage = amount * 0.6f;
            result.ContinuePenetration = r.Penetration * 0.5f;
            result.ContinueDir = Vector3.Normalize(ArmorModel.Reflect(d, normal));
        }
        else if (armor.Kind == ImpactKind.Overpenetration)
        {
            // An overpenetration continues straight with half the damage and with penetration
            // reduced by the effective armor it went through.
            result.ContinueDamage = amount * 0.5f;
            result.ContinuePenetration = r.Penetration - armor.EffectiveArmor;
            result.ContinueDir = d;
        }

        // Hull damage is the post-shield amount times the armor's damage fraction; a zero fraction
        // leaves the module untouched.
        if (armor.DamageFraction > 0f) ApplyHull(target, amount * armor.DamageFraction, result.Damage);
        return result;
    }

    /// <summary>сторона — по точке попадания, без неё урон делится между сторонами пропорционально их запасу</summary>
    private float AbsorbShield(ShieldFacing? facing, int slot, float amount, DamageType type, DamageResult result)
    {
        // Collision damage bypasses shields completely.
        if (type == DamageType.Collision) return amount;

        // A hit with a facing draws only on that side's pool; a hit without one draws on the total
        // across all sides.
        float facet = facing is { } f ? _shield[(int)f] : ShieldHp;
        if (facet <= 0f) return amount;

        float absorbedRaw = amount * ShieldMultiplier(type);
        float absorbed = Math.Min(facet, absorbedRaw);
        if (facing is { } ff) _shield[(int)ff] = Math.Max(0f, _shield[(int)ff] - absorbed);
        else for (int i = 0; i < 4; i++) _shield[i] = Math.Max(0f, _shield[i] - absorbed * (_shield[i] / facet));
        result.ShieldDamage += absorbed;
        result.Events.Add(new DamageEvent(DamageEventKind.ShieldHit, slot));

        if (ShieldHp <= 0.0001f)
            result.Events.Add(new DamageEvent(DamageEventKind.ShieldsDown));

        // поглощённый урон «съедается» щитом целиком; пробой — доля «невкушённого»
        return absorbedRaw > 0f ? amount * (1f - absorbed / absorbedRaw) : amount;
    }

    private void ApplyHull(ModuleState target, float hull, DamageResult result)
    {
        int slot = target.Slot;
        // Clamping to current HP makes HullDamage report only HP actually removed; overkill is
        // discarded.
        hull = Math.Min(hull, target.Hp);
        target.Hp -= hull;
        result.HullDamage += hull;

        var previous = target.Status;
        target.Status = Classify(target);
        // Events and stat recomputation happen only when the status changes; HP loss within the
        // same band costs nothing more.
        if (target.Status == previous) return;

        result.StatsChanged = true;

        if (target.Status == ModuleStatus.Disabled)
            result.Events.Add(new DamageEvent(DamageEventKind.ModuleDisabled, slot));
        else if (target.Status == ModuleStatus.Destroyed)
        {
            result.Events.Add(new DamageEvent(DamageEventKind.ModuleDestroyed, slot));
            // The slot is removed before pruning so the connectivity search no longer bridges
            // through the destroyed block.
            _modules.Remove(slot);
            PruneDisconnected(result);
        }

        // Runs after pruning, so stats reflect both the lost module and any detached parts.
        RecalculateStats();
    }

    public const float BlastCoreRadius = 1.25f;

    /// <summary>спад блюма: полный урон во внутреннем ядре, дальше квадратично к краю в ноль (доля от полной мощности)</summary>
    public static float BlastFalloff(float d, float radius)
    {
        if (radius <= 0f) return 0f;
        // ядро ужимается для маленьких радиусов: на тактическом бою с радиусом блюма 1 оно лишь порезало бы урон
        float core = MathF.Min(BlastCoreRadius, radius * 0.5f);
        if (d <= core) return 1f;
        float t = Math.Clamp(1f - (d - core) / (radius - core), 0f, 1f);
        return t * t;
    }

    /// <summary>долевой блюм: ряд (слот, доля мощности, точка модуля) в порядке удаления</summary>
    public List<(int Slot, float Damage, Vector3 Point)> BlastShares(Vector3 localPoint, float damage, float radius)
    {
        float cell = _grid.Catalog.CellSize;
        var hits = new List<(int Slot, float Damage, Vector3 Point, float D)>();

        foreach (var m in _modules.Values)
        {
            // Distance is taken to the module's centre, so a large module whose centre lies
            // outside the radius gets nothing.
            var point = m.Info.CenterMeters(cell);
            float d = Vector3.Distance(point, localPoint);
            if (d > radius) continue;
            float share = BlastFalloff(d, radius);
            if (share > 0f) hits.Add((m.Slot, damage * share, point, d));
        }

        // Orders nearest first, with ties broken by slot so the sequence is stable.
        return hits.OrderBy(x => x.D).ThenBy(x => x.Slot).Select(x => (x.Slot, x.Damage, x.Point)).ToList();
    }

    public DamageResult ApplyBlast(Vector3 localPoint, float damage, float radius, DamageType type = DamageType.Explosive)
    {
        var result = new DamageResult();

        // сначала считаем доли, потом урон — иначе первый удар перекраивает геометрию и ломает деление
        foreach (var (slot, dmg, _) in BlastShares(localPoint, damage, radius))
        {
            // An earlier share can destroy or detach a later target; those shares are skipped
            // rather than re-split.
            if (!_modules.ContainsKey(slot)) continue;

            // Each share runs through ApplyImpact on its own, so shields absorb share by share and
            // their results are merged here.
            var hit = ApplyImpact(new ImpactRequest(slot, dmg, type, 0f, localPoint)).Damage;
            result.ShieldDamage += hit.ShieldDamage;
            result.HullDamage += hit.HullDamage;
            result.Events.AddRange(hit.Events);
            result.Detached.AddRange(hit.Detached);
            result.StatsChanged |= hit.StatsChanged;
        }

        return result;
    }

    /// <summary>
    /// Returns true only when some module changed status; shields regenerate even when there is no
    /// repair.
    /// </summary>
    public bool Tick(float dt)
    {
        RegenShields(dt);

        if (Stats.RepairRate <= 0f) return false;

        var damaged = _modules.Values.Where(m => m.Hp < m.MaxHp).ToList();
        if (damaged.Count == 0) return false;

        // The repair budget is split evenly. Example: rate 10, dt 0.5 and 4 damaged modules give
        // 1.25 each. Any amount beyond a module's MaxHp is lost, not passed on.
        float perModule = Stats.RepairRate * dt / damaged.Count;
        bool changed = false;

        foreach (var m in damaged)
        {
            m.Hp = Math.Min(m.MaxHp, m.Hp + perModule);

            var status = Classify(m);
            if (status == m.Status) continue;

            m.Status = status;
            changed = true;
        }

        if (changed) RecalculateStats();
        return changed;
    }

    public void Repair(int slot, float amount)
    {
        // Destroyed modules have already left the dictionary, so they can never be repaired back.
        if (!_modules.TryGetValue(slot, out var m)) return;

        m.Hp = Math.Min(m.MaxHp, m.Hp + amount);

        var status = Classify(m);
        if (status == m.Status) return;

        m.Status = status;
        RecalculateStats();
    }

    /// <summary>
    /// Checks run in this order: no HP means Destroyed, HP at or below the threshold means
    /// Disabled, anything else is Operational.
    /// </summary>
    private static ModuleStatus Classify(ModuleState m)
    {
        if (m.Hp <= 0f) return ModuleStatus.Destroyed;
        if (m.Hp <= m.MaxHp * DisableThreshold) return ModuleStatus.Disabled;
        return ModuleStatus.Operational;
    }

    private void PruneDisconnected(DamageResult result)
    {
        if (_modules.Count == 0) return;

        var components = _grid.Components(_modules.Keys);

        if (components.Count <= 1)
        {
            // With one component left, the only work is replacing a core that is gone.
            if (!_modules.ContainsKey(CoreSlot)) ChooseNewCore(components[0], result);
            return;
        }

        // основное тело — та компонента, где штурвал; если штурвал потерян, самая массивная
        var keep = components.FirstOrDefault(c => c.Contains(CoreSlot));
        if (keep is null)
        {
            // Ties on total mass go to the component whose first slot is lowest.
            keep = components.OrderByDescending(c => c.Sum(s => _modules[s].Definition.Mass)).ThenBy(c => c[0]).First();
            ChooseNewCore(keep, result);
        }

        foreach (var comp in components.Where(c => !ReferenceEquals(c, keep)))
        {
            // дрейф считает ядро из действующих модулей: его могла обрушить та же волна
            var shipStats = ShipStatsCalculator.Compute(_grid, comp, s => _modules[s].IsOperational);

            foreach (int s in comp) _modules.Remove(s);

            result.Detached.Add(new DetachedAssembly(comp, shipStats));
            result.Events.Add(new DamageEvent(DamageEventKind.AssemblyDetached, -1, comp));
            result.StatsChanged = true;
        }
    }

    private void ChooseNewCore(List<int> component, DamageResult result)
    {
        // Picks the first pilot station in component order, or -1 when the component has none.
        int pilot = component.FirstOrDefault(s => _modules[s].Definition.IsPilotStation, -1);

        CoreSlot = pilot >= 0
            ? pilot
            : component.OrderByDescending(s => _modules[s].Definition.Mass).ThenBy(s => s).First();

        // ядро может быть не штурвалом, а массивнейшим модулем — опасность та же
        if (pilot < 0 && !CoreLost)
        {
            CoreLost = true;
            result.Events.Add(new DamageEvent(DamageEventKind.CoreLost, CoreSlot));
        }
    }

    private ShipStats ComputeStats() => ShipStatsCalculator.Compute(_grid, _modules.Keys, s => _modules[s].IsOperational);

    private void RecalculateStats()
    {
        Stats = ComputeStats();
        // щиты не выше новых ёмкостей сторон
        for (int f = 0; f < 4; f++)
            _shield[f] = Math.Min(_shield[f], ShieldFacingCapacity((ShieldFacing)f));
    }

    /// <summary>восстановление делится между неполными сторонами по их долям; остаток от заполненных перераспределяется</summary>
    private void RegenShields(float dt)
    {
        float pool = Stats.ShieldRegen * dt;

        // The pool is shared among non-full facings by FacingShare. A facing that fills on the
        // first pass frees its leftover for the others on the second pass; whatever still remains
        // after two passes is lost.
        for (int pass = 0; pass < 2 && pool > 1e-6f; pass++)
        {
            float share = 0f;
            for (int f = 0; f < 4; f++)
                if (_shield[f] < ShieldFacingCapacity((ShieldFacing)f)) share += ArmorModel.FacingShare((ShieldFacing)f);
            if (share <= 0f) break;

            float spent = 0f;
            for (int f = 0; f < 4; f++)
            {
                float max = ShieldFacingCapacity((ShieldFacing)f);
                if (_shield[f] >= max) continue;

                float added = Math.Min(max - _shield[f], pool * ArmorModel.FacingShare((ShieldFacing)f) / share);
                _shield[f] += added;
                spent += added;
            }

            pool -= spent;   // полные стороны вырезаются, остаток перераспределяется во втором проходе
        }
    }
}
