using System.Linq;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

/// <summary>The raid map: one seed always gives the same layout, another seed another one, and
/// the layout has somewhere to put the players.</summary>
public static class WorldTests
{
    public static void Run(TestRunner t)
    {
        var a = RaidWorldLayout.Generate(1234, "standard");
        var b = RaidWorldLayout.Generate(1234, "standard");
        var c = RaidWorldLayout.Generate(98765, "standard");
        bool same = a.Asteroids.Count == b.Asteroids.Count && a.Asteroids.Zip(b.Asteroids).All(p => p.First.Pos == p.Second.Pos && p.First.Radius == p.Second.Radius)
            && a.Pois.Count == b.Pois.Count && a.PlayerSpawns.SequenceEqual(b.PlayerSpawns);
        bool differs = a.Asteroids.Count != c.Asteroids.Count || a.Asteroids.Zip(c.Asteroids).Any(p => p.First.Pos != p.Second.Pos);
        t.Report("world.layout", same && differs && a.PlayerSpawns.Count > 0 && a.Asteroids.Count > 0,
            $"seed 1234: {a.Asteroids.Count} asteroids, {a.Pois.Count} POIs, {a.PlayerSpawns.Count} spawns; repeatable={same}; seed 98765 differs={differs}");
    }
}
