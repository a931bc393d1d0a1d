using System.Numerics;

using Brarato.Core.Loot;
using Brarato.Core.Ships;

namespace Brarato.Core.Content;

/// <summary>
/// The time-to-kill harness: drives each damaging hardpoint on its own clock, probes where each
/// shot lands on the target's modules, resolves armour/blast, and reports the time-to-kill over
/// several deterministic seeds.
/// </summary>
public static class TtkHarness
{
    /// <summary>
    /// Runs that time out enter the mean, min and max as maxSeconds.
    /// </summary>
    public record Result(float MeanSeconds, float MinSeconds, float MaxSeconds, int Unkilled);

    public const float Dt = 0.05f;

    // hit charge gained per homing shot
    public const float MissileAccuracy = 0.6f;
    /// <summary>The combat NPC's starting missile stock.</summary>
    public const int NpcMissileStock = 6;
    public const float FrontSpread = 0.6f; // single-axis dispersion eccentricity
    public const float AimScatter = 1.5f;  // per-shot offset from the aim centre

    /// <param name="accuracy">Hit charge gained per unguided shot.</param>
    public static Result Ttk(GameContent c, Blueprint shooter, Blueprint target, float accuracy = 0.25f,
        int seeds = 24, float maxSeconds = 180f, int missileStock = NpcMissileStock)
    {
        var times = new List<float>();
        int unkilled = 0;
        for (int s = 0; s < seeds; s++)
        {
            // Seeds are (s+1)·7919, so each run is reproducible and the seed is never zero.
            float t = Once(c, shooter, target, accuracy, (ulong)(s + 1) * 7919UL, maxSeconds, missileStock);
            if (t >= maxSeconds) unkilled++;
            times.Add(t);
        }
        // seeds = 0 leaves times empty, and Average then throws.
        return new Result(times.Average(), times.Min(), times.Max(), unkilled);
    }

    /// <summary>
    /// Any of the three counts as a kill.
    /// </summary>
    public static bool Killed(ShipRuntime rt) => rt.IsDestroyed || rt.CoreLost || !rt.HasPilotStation;

    /// <summary>
    /// Modules without a definition or a known weapon are dropped. Duplicates stay, and each runs
    /// on its own clock.
    /// </summary>
    public static List<WeaponDefinition> Guns(GameContent c, Blueprint bp) =>
        bp.Modules.Select(m => c.Modules.TryGet(m.ModuleId, out var d) ? d.WeaponId : null)
            .Where(w => w is not null && c.Weapons.ContainsKey(w!)).Select(w => c.Weapons[w!])
            .Where(IsDamaging).ToList();

    /// <summary>
    /// A weapon counts toward the kill when it deals damage, is not a mining, tow or jamming
    /// tool, fires as a primary or homes, and is not the salvage cutter.
    /// </summary>
    public static bool IsDamaging(WeaponDefinition w) =>
        w.Damage > 0f && w.MiningRate <= 0f && w.TowMassLimit <= 0f && w.JamStrength <= 0f
        && (w.FireGroup == FireGroup.Primary || w.Guidance == WeaponGuidance.Homing)
        && w.Id != "salvage_cutter";

    public static float Once(GameContent c, Blueprint shooter, Blueprint target, float accuracy, ulong seed,
        float maxSeconds, int missileStock)
    {
        var guns = Guns(c, shooter);
        var rt = new ShipRuntime(target, c.Modules, null);
        var rng = new DeterministicRng(seed);
        var gunCharge = new float[guns.Count];
        var trigger = new float[guns.Count];
        // Random initial delay within one fire interval keeps guns from firing in lockstep. A fire
        // rate at or below Dt fires once per 20 s.
        for (int i = 0; i < guns.Count; i++) trigger[i] = (float)rng.NextDouble() / MathF.Max(guns[i].FireRate, Dt); // stagger bursts
        int missiles = missileStock;
        float elapsed = 0f;
        while (elapsed < maxSeconds)
        {
            elapsed += Dt;
            for (int i = 0; i < guns.Count; i++)
            {
                trigger[i] -= Dt;
                // At most one shot per gun per tick, so fire rates above 20/s fire at 20/s.
                if (trigger[i] > 0f) continue;
                var w = guns[i];
                trigger[i] += 1f / MathF.Max(w.FireRate, Dt);
                bool lockOn = w.Guidance == WeaponGuidance.Homing;
                if (lockOn)
                {
                    // The missile stock is shared by every homing gun. An empty stock adds no
                    // charge.
                    if (missiles <= 0) continue;
                    missiles--;
                }
                // Charge turns accuracy into a deterministic hit cadence. At 0.25 every 4th shot
                // probes; at 0.6, 3 of every 5 shots probe.
                gunCharge[i] += lockOn ? MissileAccuracy : accuracy;
                if (gunCharge[i] < 1f) continue;
                gunCharge[i] -= 1f;
                // The charge is spent even if the probe misses.
                if (!Hit(rt, rng, out int slot, out var impact, out var dir)) continue;
                // Blast takes priority over penetration, and penetration over direct slot damage.
                if (w.BlastRadius > 0f) rt.ApplyBlast(impact, w.Damage, w.BlastRadius, w.DamageType);
                else if (w.Penetration > 0f) ArmorDuel.Strike(rt, impact - dir, dir, w.Damage, w.DamageType, w.Penetration, rng);
                else rt.ApplyDamage(slot, w.Damage, w.DamageType);
                // Kill time is reported at tick granularity.
                if (Killed(rt)) return elapsed;
            }
            // The target ticks after every gun has had its turn this tick.
            rt.Tick(Dt);
        }
        return maxSeconds; // unkilled within budget
    }

    /// <summary>Probe a shot at the target's internals: aim at the hull core + a scatter around it
    /// and take the first module cell the slug crosses within 120u. A slug that clears the target
    /// entirely misses. Deterministic.</summary>
    public static bool Hit(ShipRuntime rt, DeterministicRng rng, out int slot, out Vector3 point) =>
        Hit(rt, rng, out slot, out point, out _);

    /// <summary>The probe above, exposing the fired unit direction — the armour duel
    /// (<see cref="Brarato.Core.Ships.ArmorDuel"/>) needs the direction the slug travelled.</summary>
    public static bool Hit(ShipRuntime rt, DeterministicRng rng, out int slot, out Vector3 point, out Vector3 dir)
    {
        float cs = rt.Grid.Catalog.CellSize;
        Vector3 centre;
        // Aim at the core module's centre, or at the centre of mass when there is no core.
        centre = rt.Modules.TryGetValue(rt.CoreSlot, out var core)
            ? core.Info.CenterMeters(cs)
            : rt.Stats.CenterOfMass;
        // Up to six probes; the last two aim at the centre without scatter.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // Mostly +Z, with per-axis Gaussian jitter of sd 0.6 before normalising.
            dir = Vector3.Normalize(new Vector3(0f, 0f, 1f) + new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)) * 0.6f);
            float scatter = attempt < 4 ? AimScatter : 0f;
            var muzzle = centre + new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)) * scatter;
            // Starting 60 back means the 120u march spans ±60 around the muzzle point.
            var start = muzzle - dir * 60f;
            // With 0.2u steps, a cell crossed for less than 0.2u can be stepped over.
            for (float t = 0f; t < 120f; t += 0.2f)
            {
                var p = start + dir * t;
                // Floor rather than truncation, so negative coordinates map to the correct cell.
                var cell = new Int3((int)MathF.Floor(p.X / cs), (int)MathF.Floor(p.Y / cs), (int)MathF.Floor(p.Z / cs));
                if (rt.TryGetSlotAt(cell, out slot)) { point = p; return true; }
            }
        }
        // If no probe lands, a hit is still reported at the centre. This returns false only when
        // the target has no modules.
        slot = rt.Modules.Keys.FirstOrDefault(-1); // nothing crossed: fall back to any module
        point = centre;
        dir = Vector3.UnitZ;
        return slot >= 0;
    }

    static float Gauss(DeterministicRng r)
    {
        // Box–Muller transform. u is floored at 1e-9 so Log never sees zero, which bounds |result|
        // at about 6.4.
        double u = Math.Max(1e-9, r.NextDouble()), v = r.NextDouble();
        return (float)(Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(2 * Math.PI * v));
    }
}
