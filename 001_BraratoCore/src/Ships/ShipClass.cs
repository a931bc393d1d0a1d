using System.Globalization;
using System.Numerics;
using Brarato.Core.Content;

namespace Brarato.Core.Ships;

/// <summary>Quantitative read of a hull — the numbers the classifier and the tier budget both read from.</summary>
public sealed record ShipClassMetrics(
    float MassT, float ArmorShare, float WeaponShare, int Weapons, int HeavyGuns, int HangarBays, int Drones, float CargoM3, int IndustryTools);

/// <summary>The settled class name for a hull, plus the plain-language reason the rule gave it. The reason is what the Designer
/// pins after its name in the figure strip (`the numbers behind the name`), so the label, the windshield and the research revision
/// all carry the *same* answer rather than four hulls that secretly read as different kinds of ship.</summary>
public sealed record ShipClassResult(ShipClass Class, ShipClassMetrics Metrics, string Reason)
{
    /// <summary>`CORVETTE`, `CARRIER` — the name under the ship (the Designer renders it that way, upper-case, with no role word).</summary>
    public string Label => ShipClasses.Label(Class);

    /// <summary>`CV`, `CVN` — the compact form for a ship icon, a disabled badge and a small table.</summary>
    public string Short => ShipClasses.Short(Class);
}

/// <summary>The shared asset-language rules: silhouettes, standard purposes, and the general <see cref="Classify"/>
/// that names any hull a corvette, a destroyer, a cruiser, a battleship, a carrier, a hauler or a miner from its stats. Kept
/// server-safe: pure over <see cref="Blueprint"/> and <see cref="GameContent"/>, no graphics; the client's shared ship
/// windshield draws whichever silhouette this names.</summary>
public static class ShipClasses
{
    /// <summary>`CORVETTE`, `CARRIER`, … — the upper-case name a class carries wherever one is shown, whether that is the Designer's
    /// label under the figure (a stash of pins, none of them a role call such as `HAULER` or `CARRIER HULL`) or the research
    /// revision and its effect list (a revision reads as a hull, and a hull is the class the Designer would call it).</summary>
    public static string Label(ShipClass c) => c.ToString().ToUpperInvariant();

    /// <summary>`CV`, `DD`, `CA`, `BB`, `CVN`, `HL`, `MN` — the compact two-to-three-letter form of a class, for a ship icon, a
    /// disabled badge and a small table.</summary>
    public static string Short(ShipClass c) => c switch
    {
        ShipClass.Corvette => "CV",
        ShipClass.Destroyer => "DD",
        ShipClass.Cruiser => "CA",
        ShipClass.Battleship => "BB",
        ShipClass.Carrier => "CVN",
        ShipClass.Hauler => "HL",
        ShipClass.Miner => "MN",
        _ => "?",
    };

    /// <summary>`◆` `▲` `■` `⬢` `▬` `▣` `⛏` — the silhouette glyph for a class, the fallback a compact list draws before the
    /// client's shared ship windshield is wired up (the fully rendered silhouette joins later, in a client-only module).</summary>
    public static string Glyph(ShipClass c) => c switch
    {
        ShipClass.Corvette => "◆",
        ShipClass.Destroyer => "▲",
        ShipClass.Cruiser => "■",
        ShipClass.Battleship => "⬢",
        ShipClass.Carrier => "▬",
        ShipClass.Hauler => "▣",
        ShipClass.Miner => "⛏",
        _ => "?",
    };

    /// <summary>
    /// Stats and rating are computed fresh here; a caller that already holds both should use the
    /// overload below so the hull is not evaluated twice.
    /// </summary>
    public static ShipClassResult Classify(Blueprint bp, GameContent content)
        => Classify(bp, ShipStatsCalculator.Compute(bp, content.Modules), TierBudget.Evaluate(bp, content), content);

    /// <summary>Classifies a hull given its already-computed stats and rating — what <see cref="Classify(Blueprint,GameContent)"/>
    /// feeds. Deterministic and order-free: the same hull and rules give the same class every time.</summary>
    public static ShipClassResult Classify(Blueprint bp, ShipStats stats, ShipRating rating, GameContent content, TierRules? rules = null)
    {
        // Without explicit rules the content's own thresholds apply; passing rules lets a caller
        // try other thresholds on the same hull.
        rules ??= TierRules.For(content);
        var r = rules.Classes;

        var weaponCount = 0; var heavyGuns = 0; var toolCount = 0;
        foreach (var pm in bp.Modules)
        {
            // A module id the content does not know adds nothing to any count.
            if (!content.Modules.TryGet(pm.ModuleId, out var def)) continue;
            // Mining and salvage modules count only as tools, never as weapons, even if they also
            // carry a weapon.
            if (def.HasTag("mining") || def.HasTag("salvage")) { toolCount++; continue; }
            if (def.WeaponId is not { } wid || !content.Weapons.TryGetValue(wid, out var w)) continue;
            // Only primary and secondary fire groups with positive damage count as guns.
            if (w.FireGroup is not (FireGroup.Primary or FireGroup.Secondary) || w.Damage <= 0f) continue;
            weaponCount++;
            // Alpha is damage times salvo, with salvo taken as at least 1: 40 damage in a salvo of
            // 3 gives 120, a heavy gun against a threshold of 100.
            if (w.Damage * Math.Max(1, w.SalvoSize) >= r.HeavyGunAlpha) heavyGuns++;
        }

        // Mass is divided by 1000, so 380000 reads as 380 t. Both shares come from the rating, so
        // the class and the tier read the same budget.
        var metrics = new ShipClassMetrics(
            MassT: stats.Mass / 1000f,
            ArmorShare: rating.Share(BudgetGroup.Armor),
            WeaponShare: rating.Share(BudgetGroup.Weapons),
            Weapons: weaponCount,
            HeavyGuns: heavyGuns,
            HangarBays: stats.HangarBays.Count,
            Drones: stats.DroneCapacity,
            CargoM3: stats.CargoCapacity,
            IndustryTools: toolCount);

        var (cls, reason) = Decide(metrics, r);
        return new ShipClassResult(cls, metrics, reason);
    }

    /// <summary>The rule list itself — checks run from the most specialised hull to the smallest. The order is the rule: a hull
    /// with a hangar bay is a carrier before anything else, mining and hauling come before the ladder that would otherwise call a
    /// tooled hull "corvette", and the corvette is the fallback. Each branch returns the exact clause it fired on, spliced into a
    /// sentence ("380 t, 2 heavy gun(s)").</summary>
    public static (ShipClass Class, string Reason) Decide(ShipClassMetrics m, ClassRules c)
    {
        // A bay threshold of zero switches this rule off; without the guard, every hull with 0
        // bays would pass it.
        if (m.HangarBays >= c.CarrierMinBays && c.CarrierMinBays > 0)
            return (ShipClass.Carrier, $"{m.HangarBays} hangar bay(s)");
        if (m.Drones >= c.CarrierMinDrones)
            return (ShipClass.Carrier, $"{m.Drones} drones");

        // Lightly armed means a weapon share under the cap, or no heavy gun and at most the
        // allowed number of light guns. A tooled or cargo hull that fails both goes down the
        // combat ladder instead.
        var weaponsLight = m.WeaponShare < c.IndustryMaxWeaponShare
            || (m.HeavyGuns == 0 && m.Weapons <= c.IndustryMaxLightWeapons);
        // This is checked before hauling, so a lightly armed hull with both tools and enough cargo
        // is a miner.
        if (weaponsLight && m.IndustryTools > 0)
            return (ShipClass.Miner, $"{m.IndustryTools} mining/salvage tool(s), {m.Weapons} light gun(s)");

        if (weaponsLight && m.CargoM3 >= c.HaulerMinCargo)
            return (ShipClass.Hauler, $"{Fig(m.CargoM3)} m³ cargo, {m.Weapons} light gun(s)");

        // Mass first, then guns and armour.
        if (m.MassT >= c.BattleshipMinMassT
            && (m.HeavyGuns >= c.BattleshipMinHeavyGuns || m.ArmorShare >= c.BattleshipMinArmorShare))
            return (ShipClass.Battleship, $"{Fig(m.MassT)} t, {m.HeavyGuns} heavy gun(s), armour {Fig(m.ArmorShare * 100f)} %");
        // A hull is a cruiser either by mass alone, or by a lower mass together with enough heavy
        // guns.
        if (m.MassT >= c.CruiserMinMassT
            || (m.MassT >= c.CruiserAltMassT && m.HeavyGuns >= c.CruiserAltHeavyGuns))
            return (ShipClass.Cruiser, $"{Fig(m.MassT)} t, {m.HeavyGuns} heavy gun(s)");

        // A single heavy gun is enough for a destroyer, whatever the mass or weapon count.
        if ((m.MassT >= c.DestroyerMinMassT || m.HeavyGuns >= 1) || m.Weapons >= c.DestroyerMinWeapons)
            return (ShipClass.Destroyer, $"{Fig(m.MassT)} t, {m.Weapons} weapon(s), {m.HeavyGuns} heavy");

        // This is reached only with no heavy gun, so every weapon counted here is light.
        return (ShipClass.Corvette, $"{Fig(m.MassT)} t, {m.Weapons} light weapon(s)");
    }

    /// <summary>A figure the way the Designer writes it — rounded to one decimal, no trailing `.0`, de-DE-free.</summary>
    internal static string Fig(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}

/// <summary>A ship's works — the roman tier and the class it shows, together. The Designer's top strip reads
/// `III · DESTROYER` to the left of the four meters.</summary>
public sealed record ShipTierInfo(ShipClassResult Class, ShipRating Rating)
{
    public int Tier => Rating.Tier;

    /// <summary>The single line the Designer shows over the code strip — `III · DESTROYER`.</summary>
    public string Badge => TierRules.Roman(Tier) + " · " + Class.Label;

    /// <summary>Rates and classifies a hull in one call, for a caller that wants just the badge.</summary>
    public static ShipTierInfo Of(Blueprint bp, GameContent content)
    {
        // The rating is evaluated once and serves both the class shares and the tier shown in the
        // badge.
        var rating = TierBudget.Evaluate(bp, content);
        return new ShipTierInfo(ShipClasses.Classify(bp, ShipStatsCalculator.Compute(bp, content.Modules), rating, content), rating);
    }
}
