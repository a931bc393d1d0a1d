using Brarato.Core.Loot;
using Xunit;

namespace Brarato.Tests;

public class CoreRulesTests
{
    [Fact]
    public void LootRollsRepeatForTheSameSeedAndStayInRange()
    {
        var a = new DeterministicRng(42);
        var b = new DeterministicRng(42);
        for (var i = 0; i < 100; i++)
        {
            var roll = a.Range(-5, 5);
            Assert.Equal(roll, b.Range(-5, 5));
            Assert.InRange(roll, -5, 5);
        }
        Assert.Equal(3, new DeterministicRng(7).Range(3, 3));
    }
}
