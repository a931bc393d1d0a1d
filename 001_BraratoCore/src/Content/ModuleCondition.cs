namespace Brarato.Core.Content;

/// <summary>
/// Beskaffenhet — 0..1 (trasig / nyskick), räknad som andel av modulens
/// fulla hitpoints.
/// </summary>
public static class ModuleCondition
{
    /// <summary>
    /// Andelen av modulens recept som en station tar för att laga en helt
    /// trasig modul.
    /// </summary>
    public const float StationRepairShare = 0.5f;

    public const float MinRecoverable = 0.01f;

    /// <summary>Relativa hitpoints → beskaffenhet. <paramref name="maxHp"/> = full hp för modulen.</summary>
    public static float FromHp(float hp, float maxHp)
        => maxHp <= 0 ? 0f : Math.Clamp(hp / maxHp, 0f, 1f);

    /// <summary>Beskaffenhet → relativa hitpoints.</summary>
    public static float ToHp(float condition, float maxHp)
        => Math.Clamp(condition, 0f, 1f) * maxHp;

    /// <summary>En modul i nyskick.</summary>
    public static bool IsPristine(float condition) => condition >= 1f;

    /// <summary>
    /// Så många satser av denna typ som behövs för att laga den förlorade
    /// beskaffenheten. 0 om modulen är i nyskick;
    /// <see cref="int.MaxValue"/> om satsen inte lagar någonting.
    /// </summary>
    public static int RepairKitsNeeded(float condition, float maxHp, ItemDefinition kit)
    {
        var missingHp = (1f - Math.Clamp(condition, 0f, 1f)) * maxHp;
        var perKit = kit.RepairFor(maxHp);
        // A pristine module returns 0 before the kit is checked, even if the kit repairs nothing.
        if (missingHp <= 0f) return 0;
        if (perKit <= 0f) return int.MaxValue;
        // For example, condition 0.5 at 200 max hp leaves 100 missing. At 30 per kit that needs 4
        // kits.
        return (int)MathF.Ceiling(missingHp / perKit);
    }

    /// <summary>
    /// Vad en station tar för att laga modulen: <see cref="StationRepairShare"/>
    /// av receptets insatser för den förlorade beskaffenheten, avrundat uppåt,
    /// och receptets avgift på samma andel.
    /// </summary>
    public static (List<ItemAmount> Cost, int Shipping) StationRepairCost(RecipeDefinition moduleRecipe, float condition)
    {
        // Fully broken gives 0.5 of each input. For example, 3 needed becomes 2 after rounding up,
        // and a fee of 5 becomes 3.
        var missing = (1f - Math.Clamp(condition, 0f, 1f)) * StationRepairShare;
        var cost = moduleRecipe.Inputs
            .Select(i => new ItemAmount(i.ItemId, (int)MathF.Ceiling(i.Count * missing)))
            .Where(i => i.Count > 0)
            .ToList();
        return (cost, (int)MathF.Ceiling(moduleRecipe.Fee * missing));
    }
}
