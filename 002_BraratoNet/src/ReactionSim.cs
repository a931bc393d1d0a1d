using System.Collections.Generic;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Net;

/// A flue: one blockful of open channel on a connected run.
public sealed record FlueState(BlockPos Flue, BlockPos? Furnace, float LiquidKg, float GainedKg,
    float TemperatureC, string Feel, float DustKg, float TrapKg, SmokeKind Smoke)
{
    /// The flue is piped onto the smelter below it, so the smelting sim owns the flow.
    public bool Joined => Furnace.HasValue;
}

/// A chemistry vessel's contents, as the HUD reads them (see <c>Items/hud.md</c>).
/// <para>
/// <c>SolidKg</c> is everything the vessel holds that has KEPT ITS FORM as rock, the lumps included.
/// <c>Lumps</c> is those same lumps kept apart, as <c>(item, kg)</c> in put-in order, up to
/// <see cref="ChemistryVessel.MostLumps"/> of them shown; the rest sit unnamed in the solid heap
/// (see <c>Items/chem/lumps.md</c>).
/// </para>
public sealed record ChemistryVessel(string Place, string Item, float TemperatureC,
    float LiquidKg, float SolidKg, string LiquidRgb, string SolidRgb, string Looks, string Smell,
    bool Fizzing, bool Boiling, bool Stirred, bool CanTakeLiquid, IReadOnlyList<ItemAmount> Lumps)
{
    /// What a vessel names apart, after the put-in order. The rest of the lumps sit in the solid
    /// heap unnamed.
    public const int MostLumps = 8;
}
