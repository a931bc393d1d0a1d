using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Guidance = Brarato.Core.Content.WeaponGuidance;

namespace Brarato.Core.Ships;

/// <summary>
/// The ship rating — how strong a built ship is, from its modules.
///
/// <b>Point budget.</b> Every module is worth some points: weapons by weapon group, shields by
/// recharge and capacity, engines by thrust, hull and armor by effective hit points, and
/// systems by generation, battery and repair. The sum of all of a ship's module
/// points is its <b>rating</b>. Stronger modules cost more; the same module on two hulls
/// costs the same, so the rating is comparable across ships.
///
/// <b>Tiers.</b> The rating is banded into ten tiers — I (weakest) through X
/// (strongest). The bands are live data (tiers.json); tier X reaches up to its own cap.
/// </summary>
public sealed record TierRules
{
    public const int MaxTier = 10;
    public const string FileName = "tiers.json";

    /// <summary>tierMinRating[t-1] is the minimum rating for tier t; these 10 are the floors of
    /// tiers I–X. Tier X's allowance is <see cref="TierTenCap"/>.</summary>
    public IReadOnlyList<float> TierMinRating { get; init; } =
        [0f, 50, 100, 160, 240, 340, 460, 600, 780, 1000];

    public float TierTenCap { get; init; } = 1350f;

    public TierWeights Weights { get; init; } = new();
    public IReadOnlyDictionary<string, float> WeaponPoints { get; init; } = new Dictionary<string, float>();
    public IReadOnlyDictionary<string, float> ModulePoints { get; init; } = new Dictionary<string, float>();
    public ClassRules Classes { get; init; } = new();
    public TierMatchRules Matchmaking { get; init; } = new();

    public static readonly TierRules Default = new();
    private static readonly ConditionalWeakTable<GameContent, TierRules> Cache = new();

    /// <summary>
    /// Parsed once per content instance. The cache entry lives only as long as that content, so an
    /// edited tiers.json is seen only by newly loaded content.
    /// </summary>
    public static TierRules For(GameContent content) => Cache.GetValue(content, c => Load(c.Directory));

    public static TierRules Load(string contentDir)
    {
        var file = Path.Combine(contentDir, FileName);
        // A missing file falls back to the built-in bands. A file that is present but malformed
        // throws from Parse.
        if (!File.Exists(file)) return Default;
        return Parse(File.ReadAllText(file));
    }

    public static TierRules Parse(string json)
    {
        // the file's doc and version fields are dropped before binding
        JsonObject root = JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject();
        root.Remove("_doc");
        root.Remove("formatVersion");
        // A JSON null binds to nothing, so the built-in rules are used.
        var rules = (JsonSerializer.Deserialize<TierRules>(root, BraratoJson.Options) ?? Default);
        // TierOf and Allowance index these floors directly and assume they ascend, so a bad file
        // fails here instead of giving wrong tiers later.
        if (rules.TierMinRating.Count != MaxTier) throw new InvalidDataException($"tiers.json: tierMinRating needs {MaxTier} entries");
        for (int i = 1; i < MaxTier; i++)
            if (rules.TierMinRating[i] <= rules.TierMinRating[i - 1])
                throw new InvalidDataException("tiers.json: tierMinRating must increase");
        if (rules.TierTenCap <= rules.TierMinRating[MaxTier - 1])
            throw new InvalidDataException("tiers.json: tierTenCap must exceed tier X minimum");
        return rules;
    }

    /// <summary>Whole tier of a rating, 1..MaxTier.</summary>
    public int TierOf(float rating)
    {
        int t = 1;
        // Keeps the highest floor the rating reaches. Anything below tier II's floor, including a
        // negative rating, is tier I.
        for (int i = 1; i < MaxTier; i++)
            if (rating >= TierMinRating[i]) t = i + 1;
        return t;
    }

    /// <summary>Rating as a continuous tier (1..11): tier t plus how far through its band it sits.</summary>
    public float TierF(float rating)
    {
        int t = TierOf(rating);
        float low = TierMinRating[t - 1];
        // For tiers below X, Allowance(t) is the next tier's floor, so band is this tier's width.
        // For tier X the band runs up to TierTenCap.
        float band = Allowance(t) - low;
        // With the default floors, rating 130 is tier III (floor 100, next floor 160), so the
        // result is 3 + 30/60 = 3.5. Ratings above the tier X cap clamp to 11.
        return t + Math.Clamp((rating - low) / Math.Max(1f, band), 0f, 1f);
    }

    /// <summary>The most rating a ship of tier <paramref name="tier"/> is allowed to carry.</summary>
    public float Allowance(int tier) => tier >= MaxTier ? TierTenCap : TierMinRating[Math.Clamp(tier, 1, MaxTier - 1)];

    /// <summary>
    /// Any tier outside 1..10 shows as "?".
    /// </summary>
    public static string Roman(int tier) => tier switch
    {
        1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V",
        6 => "VI", 7 => "VII", 8 => "VIII", 9 => "IX", 10 => "X", _ => "?"
    };
}


/// <summary>One module row of a build's budget.</summary>
public sealed record BudgetLine(string ModuleId, string Name, int Count, float PointsEach, BudgetGroup Group)
{
    public float Points => PointsEach * Count;
}

/// <summary>A build's rating, its tier, and how the points are spent.</summary>
public sealed record ShipRating(float Rating, int Tier,
    IReadOnlyDictionary<BudgetGroup, float> ByGroup, IReadOnlyList<BudgetLine> Lines)
{
    public static readonly ShipRating Empty = new(0, 1, new Dictionary<BudgetGroup, float>(), Array.Empty<BudgetLine>());

    public string TierLabel => TierRules.Roman(Tier);

    /// <summary>Share of the rating spent on a group, 0..1.</summary>
    public float Share(BudgetGroup g) => Rating > 0 ? (ByGroup.GetValueOrDefault(g) / Rating) : 0f;
}

/// <summary>The rating itself.</summary>
public static class TierBudget
{
    /// <summary>The points and the budget groups one installed module puts into a ship — shared by
    /// the rating and the budget lines, so they never disagree.</summary>
    public static IEnumerable<(BudgetGroup Group, float Points)> ModuleCost(ModuleDefinition d, GameContent content, TierRules rules)
    {
        TierWeights w = rules.Weights;

        // hull + armor: the pool of damage the ship can take
        float ehp = d.MaxHp * (1f + Math.Max(0, d.Armor) / Math.Max(1f, w.ArmorValueScale));
        // With MaxHp 200, Armor 50 and ArmorValueScale 100, ehp is 200 × 1.5 = 300. Negative armor
        // counts as zero. An armor module always yields an entry, even a zero one.
        if (d.Category == ModuleCategory.Armor)
            yield return (BudgetGroup.Armor, ehp / w.ArmorHpPerPoint);
        else if (ehp > 0)
            yield return (BudgetGroup.Hull, ehp / w.HullHpPerPoint);

        // weapons — mining / salvage / tractor / ewar weapons are tools, counted under systems.
        if (d.WeaponId is string wid)
        {
            // A price in tiers.json wins over the computed fallback. An id missing from both is
            // worth nothing and yields no entry.
            float pts = rules.WeaponPoints.TryGetValue(wid, out float p) ? p :
                (content.Weapons.TryGetValue(wid, out var wd) ? FallbackWeaponPoints(wd) : 0f);
            // A weapon id absent from content is never an attack weapon, so any file price for it
            // lands under systems.
            bool attack = content.Weapons.TryGetValue(wid, out var wd2)
                && wd2.FireGroup is FireGroup.Weapons or FireGroup.Special
                && !d.HasTag("mining") && !d.HasTag("salvage") && !d.HasTag("tractor") && !d.HasTag("ewar");
            BudgetGroup group = attack ? BudgetGroup.Weapons : BudgetGroup.Systems;
            if (pts > 0) yield return (group, pts);
        }

        // shields
        if (d.ShieldCapacity > 0 || d.ShieldRegen > 0)
            yield return (BudgetGroup.Shields,
                d.ShieldCapacity / w.ShieldCapacityPerPoint + d.ShieldRegen / w.ShieldRegenPerPoint);

        // engines
        if (d.Thrust > 0) yield return (BudgetGroup.Engines, d.Thrust / w.ThrustPerPoint);

        // systems: generation, battery, repairs
        float sys = d.PowerGen / w.PowerGenPerPoint + d.BatteryCapacity / w.BatteryPerPoint + d.RepairRate / w.RepairRatePerPoint;
        if (sys > 0) yield return (BudgetGroup.Systems, sys);

        // hangar: the capacity a module carries for a bigger wing — and, for a HangarBay, its
        // flat module points below
        if (d.DroneCapacity > 0) yield return (BudgetGroup.Hangar, d.DroneCapacity * w.PointsPerDrone);

        // a curated per-module score for anything worth correcting by hand
        if (rules.ModulePoints.TryGetValue(d.Id, out float flat) && flat != 0)
            yield return (d.Category == ModuleCategory.HangarBay ? BudgetGroup.Hangar : BudgetGroup.Systems, flat);
    }

    /// <summary>Points for a weapon the file doesn't price: its DPS (salvo × round × fire rate),
    /// scaled by reach, and raised for ship-killing salvos and tracking. Calibration in
    /// tiers.json weaponPoints overrides it.</summary>
    public static float FallbackWeaponPoints(WeaponDefinition w)
    {
        // Damage 20, SalvoSize 3, FireRate 2 and Range 6000 give dps 120 and a reach factor of √4
        // = 2, so 24 points. A guided version is worth 36.
        float dps = w.Damage * Math.Max(1, w.SalvoSize) * w.FireRate;
        // Ranges under 150 all count as 150, so reach never scales points below about 0.32×.
        float p = dps * MathF.Sqrt(Math.Max(0.1f, w.Range / 1500f)) / 10f;
        if (w.Damage * Math.Max(1, w.SalvoSize) >= 150) p *= 1.2f; // ship-killing salvos cost more
        if (w.Guidance != Guidance.Unguided) p *= 1.5f;            // trackers cost more
        return p;
    }

    /// <summary>The number of points a module adds to the ship it sits on. Uses the live tier rules.</summary>
    public static float ModulePoints(ModuleDefinition d, GameContent content, TierRules? rules = null) =>
        ModuleCost(d, content, rules ?? TierRules.For(content)).Sum(x => x.Points);

    /// <summary>The rating of a built blueprint.</summary>
    public static ShipRating Evaluate(Blueprint bp, GameContent content, TierRules? rules = null) =>
        Evaluate(bp.Modules.Select(m => m.ModuleId), content, rules);

    /// <summary>The rating of a module list.</summary>
    public static ShipRating Evaluate(IEnumerable<string> moduleIds, GameContent content, TierRules? rules = null)
    {
        rules ??= TierRules.For(content);
        var byGroup = new Dictionary<BudgetGroup, float>();
        var lines = new List<BudgetLine>();
        // Each distinct id is costed once and multiplied by its count. Ordinal grouping keeps ids
        // that differ only in case apart.
        foreach (var grp in moduleIds.GroupBy(id => id, StringComparer.Ordinal))
        {
            // Ids unknown to content add nothing and get no line.
            if (!content.Modules.TryGet(grp.Key, out var d)) continue;
            var costs = ModuleCost(d, content, rules).ToList();
            float each = costs.Sum(p => p.Points);
            int count = grp.Count();
            foreach (var (g, pts) in costs)
                byGroup[g] = byGroup.GetValueOrDefault(g) + pts * count;
            if (each <= 0) continue;
            // The line is filed under its largest single entry. On a tie the first yielded entry
            // wins, because the ordering is stable.
            var top = costs.OrderByDescending(p => p.Points).First().Group;
            lines.Add(new BudgetLine(d.Id, d.Name, count, each, top));
        }
        // The rating is rounded to a tenth before tiering, so 49.96 counts as 50 and reaches tier
        // II with the default floors. ByGroup keeps unrounded sums, so the shares may not total
        // exactly 1.
        float rating = MathF.Round(byGroup.Values.Sum(), 1);
        lines.Sort((a, b) =>
        {
            int c = b.Points.CompareTo(a.Points);
            // Lines with equal points fall back to id order so the display order is deterministic.
            return c != 0 ? c : string.CompareOrdinal(a.ModuleId, b.ModuleId);
        });
        return new ShipRating(rating, rules.TierOf(rating), byGroup, lines);
    }
}
