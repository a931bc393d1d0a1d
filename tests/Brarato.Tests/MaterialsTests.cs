/*
 * Covers the game's core material rules: the chemistry check over the default element table, a
 * furnace that melts a charge and casts it, tool wear with handle fatigue, work records that grade
 * tools, and notebook readings. Each test loads the default registries and drives the real objects
 * through their public steps. Results are compared with derived figures, such as pair counts,
 * predicted block counts and conserved masses, rather than with stored snapshots.
 */
using Brarato.Core.Chemistry;
using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Xunit;

namespace Brarato.Tests;

public class MaterialsTests
{
    [Fact]
    public void TheChemistryCheckPassesTheElementDataAndSaysWhichCompoundsHold()
    {
        var elements = ElementTable.LoadDefault();
        var report = ChemistryCheck.Run(elements);

        Assert.Empty(report.Problems);
        // Every unordered pair of distinct elements is checked once, n(n-1)/2; with 10 elements
        // that would be 45 pairs.
        Assert.Equal(elements.All.Count * (elements.All.Count - 1) / 2, report.PairsChecked);
        // Single fails if the formula is missing or appears twice. Hd2Oz3 must form with energy
        // released (negative kJ) and count as stable, while Im2Oz needs energy put in and is not
        // stable.
        var rust = report.Compounds.Single(c => c.Properties.Formula.ToString() == "Hd2Oz3").Properties;
        Assert.True(rust.Stable);
        Assert.True(rust.FormationKj < 0);
        var noble = report.Compounds.Single(c => c.Properties.Formula.ToString() == "Im2Oz").Properties;
        Assert.False(noble.Stable);
        Assert.True(noble.FormationKj > 0);
    }

    [Fact]
    public void TheChemistryCheckSaysWhyAnOreSmeltsTooEasily()
    {
        var elements = ElementTable.LoadDefault();
        // Copies the table with only Hd's electronegativity changed to 1.95. The with-expression
        // leaves the default records untouched.
        var weakHald = new ElementTable(elements.All.Select(e => e.Symbol == "Hd" ? e with { Electronegativity = 1.95 } : e).ToList());

        var report = ChemistryCheck.Run(weakHald);

        // The problem text is matched by an ordinal prefix, so whatever follows that start can
        // change without breaking the test.
        Assert.Contains(report.Problems, p => p.StartsWith("Bog ore should need charcoal, not wood", StringComparison.Ordinal));
    }
}

public class FurnaceTests
{
    [Fact]
    public void AFurnaceMeltsACharge_AndPoursItIntoAnIngotThatCools()
    {
        var items = ItemRegistry.LoadDefault();
        var furnace = new Furnace(new ItemChemistry(items, items.Elements));
        furnace.PutIn("twigs", 2);
        furnace.PutIn("charcoal", 40);
        furnace.PutIn("rudane", 5);
        // Pour reports failure as a message and success as null, so this call, made before any
        // heating, must return the message.
        Assert.Equal("There's no molten metal to pour.", furnace.Pour());

        Assert.True(furnace.Light());
        furnace.SetAir(1);
        // Runs up to 120 one-second steps with air at 1 and one pump per step, stopping as soon as
        // rudane reaches the crucible. The assert after the loop catches a furnace that never got
        // hot enough.
        for (var s = 0; s < 120 && furnace.PlaceOf("rudane") != StationPlace.Crucible; s++)
        {
            furnace.Pump(1);
            furnace.Step(1);
        }
        Assert.Equal(StationPlace.Crucible, furnace.PlaceOf("rudane"));

        // A successful pour moves all 5 kg out of the contents into the casting. A second pour
        // then has nothing molten and returns a message again.
        Assert.Null(furnace.Pour());
        Assert.Equal("rudane", furnace.Casting!.Value.Item);
        Assert.Equal(5, furnace.Casting!.Value.Kg, 3);
        Assert.Equal(0, furnace.Contents.MassOf("rudane"), 6);
        Assert.NotNull(furnace.Pour());

        // The <= makes CoolingSeconds + 1 steps, one past the cooling time, so the casting
        // finishes and lands in Done with its full mass.
        for (var s = 0; s <= Furnace.CoolingSeconds; s++) furnace.Step(1);
        Assert.Null(furnace.Casting);
        Assert.Equal(5, furnace.Done.MassOf("rudane"), 3);
    }
}

public class ToolWearTests
{
    /// <summary>
    /// The material figures are set here rather than loaded, so the tool's results follow only from
    /// these fields.
    /// </summary>
    private static readonly MaterialInfo Rudane = new() { Class = "metal", Hardness = 3, Toughness = 8, DensityKgM3 = 8960, StrengthMpa = 70, StiffnessGpa = 120, Look = "rudane" };
    private static readonly MaterialInfo Wood = new() { Class = "wood", Hardness = 2, Toughness = 6, DensityKgM3 = 600, StrengthMpa = 80, StiffnessGpa = 10, Look = "wood" };

    /// <summary>
    /// Builds a socketed rudane hammer on a wooden handle; the handle measure is the only thing the
    /// tests vary.
    /// </summary>
    private static HeldTool Hammer(double handleCm)
    {
        var head = new ShapeType
        {
            Key = "hammer_head", Name = "Hammer head", VolumeM3 = 0.0002, Classes = ["metal"],
            Design = new ShapeDesign { Family = "head", At = new Dictionary<string, double> { ["L"] = 30, ["D"] = 3, ["Tp"] = 30 } },
        };
        // The ! suppressions assume that both the starting pattern and the tool build succeed for
        // this head.
        return HeldTool.Of(OutlinePattern.Starting(head)!, ToolJoint.Socket, Rudane, 1.5, Wood, 0.8, handleCm)!;
    }

    [Fact]
    public void AToolWearsWithEachBlock_AndItsThinHandleGivesOutWhereTheTallySaidItWould()
    {
        var rock = BlockRegistry.LoadDefault().ByKey("granite_like");
        var tool = Hammer(handleCm: 2.0);
        var state = new ToolState();

        // A fresh tool finishes one whole block on its first call and leaves partial wear and
        // handle fatigue behind.
        var first = state.Work(tool, rock, WorkKind.Rock);
        Assert.Equal(1, first.Blocks, 6);
        Assert.True(state.Wear > 0);
        Assert.True(state.HandleFatigue is > 0 and < 1);

        var blocks = first.Blocks;
        WorkTally last;
        // Keeps working until a call finishes less than a whole block, which is where the handle
        // gives out, with 100 blocks as a stop.
        do
        {
            last = state.Work(tool, rock, WorkKind.Rock);
            blocks += last.Blocks;
        } while (last.Blocks >= 1 && blocks < 100);

        Assert.True(state.HandleFatigue >= 1);
        Assert.True(last.Blocks < 1);
        // The first tally's HandleBlocks predicted how many blocks the handle would last, and the
        // running total must land within 10% of it.
        Assert.InRange(blocks, 0.9 * first.HandleBlocks, 1.1 * first.HandleBlocks);
    }

    [Fact]
    public void SharpeningAWornOutToolLeavesItWornOut()
    {
        var rock = BlockRegistry.LoadDefault().ByKey("granite_like");
        var tool = Hammer(handleCm: 3.2);
        var state = new ToolState();
        var strike = tool.HitOn(rock, WorkKind.Rock, state.TipsOf(tool));
        // Enough blows are applied at once to reach full wear: the ceiling of 1 over the wear per
        // blow. For example, 0.03 per blow gives 34 blows.
        state.WearBy(tool, strike, blows: Math.Ceiling(1 / strike.Hit.Wear));
        Assert.True(state.Wear >= 1);

        // Sharpening must not bring wear back below 1 once the tool is worn out.
        state.Sharpen(tool);

        Assert.True(state.Wear >= 1);
    }

    [Fact]
    public void AWorkRecordGradesTheToolOnlyOnceTwentyBlocksAreDone()
    {
        var rock = BlockRegistry.LoadDefault().ByKey("granite_like");
        var tool = Hammer(handleCm: 3.2);
        var state = new ToolState();
        var record = state.RecordOf(WorkKind.Rock);

        // Nineteen blocks are not enough for a grade. The twentieth brings the tally to 20 and a
        // grade appears, which must equal the grade computed from the record's total.
        for (var i = 0; i < 19; i++) record.Add(rock.Key, state.Work(tool, rock, WorkKind.Rock));
        Assert.Null(record.Grade(WorkKind.Rock));

        record.Add(rock.Key, state.Work(tool, rock, WorkKind.Rock));
        Assert.Equal(20, record.ByBlock[rock.Key], 6);
        Assert.NotNull(record.Grade(WorkKind.Rock));
        Assert.Equal(ToolRules.GradeOf(WorkKind.Rock, record.Total).Score, record.GradeWhenNew(WorkKind.Rock)!.Score, 6);
    }
}

public class NotebookTests
{
    [Fact]
    public void TheNotebookFilesAReadingOnItsSubstancesPageAndNamesItsElement()
    {
        var items = ItemRegistry.LoadDefault();
        var notebook = new Notebook();
        var composition = Substances.CompositionOf("rudane", items)!;

        // The fixed Random seed makes the reading repeatable. The reading is filed under the
        // rudane substances page and names its element.
        var reading = notebook.AddReading(12, "rudane", composition, new Random(1));

        Assert.Equal(ReadingKind.Element, reading.Kind);
        Assert.Equal("Rd", items.Elements[reading.Element].Symbol);
        Assert.Contains(reading.Id, notebook.Substances["rudane"].Readings);
        Assert.Equal("rudane", notebook.ElementNames[reading.Element]);
        // TakeUpdate hands over pending changes once, so a second call with nothing new returns
        // null.
        var update = notebook.TakeUpdate()!;
        Assert.Equal(reading.Id, Assert.Single(update.Readings).Id);
        Assert.Null(notebook.TakeUpdate());
    }
}
