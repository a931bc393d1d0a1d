using Brarato.Core.Chemistry;
using Brarato.Core.Elements;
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
        Assert.Equal(elements.All.Count * (elements.All.Count - 1) / 2, report.PairsChecked);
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
        var weakHald = new ElementTable(elements.All.Select(e => e.Symbol == "Hd" ? e with { Electronegativity = 1.95 } : e).ToList());

        var report = ChemistryCheck.Run(weakHald);

        Assert.Contains(report.Problems, p => p.StartsWith("Bog ore should need charcoal, not wood", StringComparison.Ordinal));
    }
}
