/*
 * Placement is checked through grid cells: Cells resolves a module id, position and rotation to
 * the cells it occupies, using the module's definition from GameData. Fits gathers the cells of
 * every module already in the blueprint into a set and accepts a candidate only if none of its
 * cells is in that set. The first test shows that Blueprint.Add does not itself refuse an overlap,
 * and that ShipValidator reports one afterwards. The second test round-trips a starter blueprint
 * through BlueprintSerializer and then validates the copy.
 */
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Xunit;

namespace Brarato.Tests;

/// <summary>
/// The ship builder's placing rules through the Core calls BuilderTab makes (its cells from ShipGrid.Resolve,
/// Blueprint.Add, ShipValidator, BlueprintSerializer); BuilderTab itself stays out of the build until HangarTab does.
/// </summary>
public class BuilderTests
{
    /// <summary>
    /// The runtime runs a static constructor before the first instance of the class is made, so
    /// BRARATO_CONTENT_DIR is set before any test of the class touches GameData.
    /// </summary>
    static BuilderTests() =>
        System.Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", Brarato.GameApi.GameApiHost.ContentDir());

    static IReadOnlyList<Int3> Cells(string id, Int3 pos, byte rot = 0) =>
        ShipGrid.Resolve(new PlacedModule { ModuleId = id, Position = pos, Rotation = rot }, GameData.Modules.Get(id)).Cells;

    static bool Fits(Blueprint bp, string id, Int3 pos)
    {
        // The set is rebuilt on each call from every placed module's own position and rotation. A
        // rotated module is therefore counted by the cells it really covers.
        var occupied = bp.Modules.SelectMany(m => Cells(m.ModuleId, m.Position, m.Rotation)).ToHashSet();
        return Cells(id, pos).All(c => !occupied.Contains(c));
    }

    [Fact]
    public void PlacesAModuleAndRefusesAnOverlappingOne()
    {
        var bp = new Blueprint { Id = Guid.NewGuid(), Name = "test" };
        Assert.True(Fits(bp, "hull_block", new Int3(0, 0, 0)));
        var placed = bp.Add("hull_block", new Int3(0, 0, 0));
        Assert.Single(bp.Modules);
        Assert.Equal(new Int3(0, 0, 0), placed.Position);

        Assert.False(Fits(bp, "hull_block", new Int3(0, 0, 0)));
        // The candidate sits one cell past the block's largest X cell. For example, if the block's
        // cells reach X = 0, the second block is tried at X = 1 and shares no cell with the first.
        Assert.True(Fits(bp, "hull_block", new Int3(0, 0, 0) + new Int3(Cells("hull_block", new Int3(0, 0, 0)).Max(c => c.X) + 1, 0, 0)));

        // Add accepts a block on exactly the same cells, so overlap is caught only by the
        // validator's "overlap" code.
        bp.Add("hull_block", new Int3(0, 0, 0));
        Assert.True(ShipValidator.Validate(bp, GameData.Modules).Has("overlap"));
    }

    [Fact]
    public void BlueprintSerialisesAndValidates()
    {
        var bp = GameData.Content.StarterBlueprints.First().Blueprint.Clone();
        var back = BlueprintSerializer.Deserialize(BlueprintSerializer.Serialize(bp));
        // Tuples are compared in sequence, so the round trip must keep the modules' order as well
        // as their id, position and rotation.
        Assert.Equal(bp.Modules.Select(m => (m.ModuleId, m.Position, m.Rotation)), back.Modules.Select(m => (m.ModuleId, m.Position, m.Rotation)));
        var report = ShipValidator.Validate(back, GameData.Modules);
        // If the assertion fails, its message lists the codes of the validation errors, joined
        // with semicolons.
        Assert.True(report.IsValid, string.Join("; ", report.Errors.Select(e => e.Code)));
    }
}
