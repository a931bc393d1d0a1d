/*
 * Tests for ship simulation, interior layout, hull skins and raid maps, built on the content that
 * GameData serves. A static constructor points BRARATO_CONTENT_DIR at the game's content folder
 * before any test in the class runs. TwoDeckBlueprint builds a small two-deck ship that the
 * dressing, walker and interior-grid tests share. Other tests load the starter skiff or the
 * Bastion gunship straight from the content blueprints, and Kit reads the hull kit file found
 * through that same variable. Raid-map tests generate layouts from a seed and compare the results
 * of repeated runs.
 */
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
using Xunit;

namespace Brarato.Tests;

public class SimTests
{
    /// <summary>
    /// Runs once per test process before the class is first used, so every test and Kit see the
    /// same content path.
    /// </summary>
    static SimTests() =>
        System.Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", Brarato.GameApi.GameApiHost.ContentDir());

    /// <summary>Cockpit and a corridor block on the lower deck, a ladder shaft up to a second deck
    /// holding another block.</summary>
    static ShipGrid TwoDecks() => new(TwoDeckBlueprint(), GameData.Modules);

    static Blueprint TwoDeckBlueprint()
    {
        // Starting from the skiff keeps its other blueprint settings, and clearing its modules
        // leaves only the five placed below.
        var bp = GameData.Content.Blueprints["starter_skiff"].Blueprint.Clone();
        bp.Modules.Clear();
        bp.Add("cockpit", new Int3(0, 0, 0));
        bp.Add("hull_block", new Int3(0, 0, 1));
        // The two stacked shafts at Y 0 and Y 1 form the only vertical passage, so Y is the deck
        // axis and the hull blocks at (0,0,1) and (0,1,1) sit directly on top of each other.
        bp.Add("ladder_shaft", new Int3(0, 0, 2));
        bp.Add("ladder_shaft", new Int3(0, 1, 2));
        bp.Add("hull_block", new Int3(0, 1, 1));
        return bp;
    }

    [Fact]
    public void TwoDeckPlanServesItsDeckLinkAndRebuildsOnlyChangedChunks()
    {
        var bp = TwoDeckBlueprint();
        var plan = InteriorDressing.Generate(bp, GameData.Modules, null, _ => []);
        // Whatever kind the generator picks, there must be exactly one deck link, and each ladder
        // must get its own hatch.
        Assert.Equal(1, plan.Ladders + plan.OwnShafts + plan.Stairs);
        Assert.Equal(plan.Ladders, plan.Hatches);
        Assert.NotEmpty(plan.Lights);

        // Listing the modules in reverse slot order must give the same plan hash, which shows the
        // plan does not depend on list order.
        var reordered = bp.Clone();
        reordered.Modules = reordered.Modules.OrderByDescending(m => m.Slot).ToList();
        Assert.Equal(plan.Hash(), InteriorDressing.Generate(reordered, GameData.Modules, null, _ => []).Hash());

        var node = new InteriorDressing();
        node.Build(bp, GameData.Modules);
        Assert.True(node.ChunkCount > 0);
        // A second build with identical input rebuilds no chunks at all.
        node.Build(bp, GameData.Modules);
        Assert.Equal(0, node.ChunksRebuilt);
        var upper = bp.Modules.First(m => m.ModuleId == "hull_block" && m.Position.Y == 1).Slot;
        // Passing a slot list that leaves out the upper hull block changes the input, so at least
        // one chunk has to rebuild.
        node.Build(bp, GameData.Modules, bp.Modules.Where(m => m.Slot != upper).Select(m => m.Slot));
        Assert.True(node.ChunksRebuilt >= 1);
    }

    [Fact]
    public void CrewMemberFallsToTheDeckWalksAndClimbsTheLadder()
    {
        var grid = new InteriorGrid(TwoDecks());
        // Starts one unit above the corridor floor and not grounded, so the first steps must drop
        // it.
        var start = InteriorGrid.FloorPos(new Int3(0, 0, 1)) + new Vector3(0, 1f, 0);
        var walker = new ShipWalker(grid, start) { State = { Grounded = false } };

        // Sixty steps of 1/60 s simulate one second of falling.
        for (int i = 0; i < 60; i++) walker.Step(new CrewInput(), 1f / 60f);
        Assert.True(walker.State.Grounded);
        Assert.InRange(walker.State.LocalPos.Y, 0f, 0.05f);

        // Yaw 0 faces -Z: walking forward heads into the cockpit and stops at its far wall.
        for (int i = 0; i < 120; i++) walker.Step(new CrewInput { Move = new Vector2(0, 1) }, 1f / 60f);
        // Lifting the sample point 0.3 above the feet makes the cell lookup fall inside the deck's
        // cell and not on its floor boundary.
        Assert.Equal(new Int3(0, 0, 0), InteriorGrid.CellOf(walker.State.LocalPos + new Vector3(0, 0.3f, 0)));
        // The far wall lies at Z 0, so a stopped walker's centre stays at least one body radius
        // from it, with 0.01 of tolerance.
        Assert.True(walker.State.LocalPos.Z >= CrewMotor.Radius - 0.01f);

        // Walk back to the ladder foot, latch on and climb to the upper deck.
        var ladder = grid.Links.Single(l => l.Kind == InteriorLinkKind.Ladder);
        walker.State.LocalPos = ShipGeometry.V(ladder.Entry);
        Assert.True(walker.Interact());
        Assert.True(walker.Climbing);
        // The loop is capped at 200 steps (about 3.3 s) and ends early once the climb finishes and
        // Climbing clears.
        for (int i = 0; i < 200 && walker.Climbing; i++) walker.Step(new CrewInput { Move = new Vector2(0, 1) }, 1f / 60f);
        Assert.False(walker.Climbing);
        Assert.Equal(new Int3(0, 1, 2), InteriorGrid.CellOf(walker.State.LocalPos + new Vector3(0, 0.3f, 0)));
    }

    [Fact]
    public void CrewWalksUpTheBastionsCorridorRampFromTheAirlockDeck()
    {
        var ship = new ShipGrid(GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint, GameData.Modules);
        var ramp = ship.Modules.Values.Single(m => m.Definition.Id == "corridor_ramp");
        var grid = new InteriorGrid(ship);
        // Picks the one link whose upper cell belongs to the ramp module, and the ramp must rise
        // exactly one deck.
        var link = grid.Links.Single(l => ramp.Cells.Contains(l.Upper));
        Assert.Equal(link.Lower.Y + 1, link.Upper.Y);

        var state = new CrewState { LocalPos = ShipGeometry.V(link.Entry), Grounded = true };
        var f = ShipGeometry.V(Directions.ToInt3(link.Facing).ToVector3());
        // Yaw 0 faces -Z, so atan2(-x, -z) turns the link's facing into a yaw; for a facing of
        // (0,0,-1) it gives atan2(0, 1) = 0.
        var input = new CrewInput { Move = new Vector2(0, 1), Yaw = Mathf.Atan2(-f.X, -f.Z) };
        // Drives CrewMotor directly for 240 steps (four seconds) with no ShipWalker involved.
        for (int i = 0; i < 240; i++) CrewMotor.Step(ref state, in input, grid, 1f / 60f);
        Assert.Equal(link.Upper.Y, InteriorGrid.CellOf(state.LocalPos + new Vector3(0, 0.3f, 0)).Y);
    }

    [Fact]
    public void TheBastionsAirlockDoorCutsItsWholeLayerOnEveryDeck()
    {
        var ship = new ShipGrid(GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint, GameData.Modules);
        var slots = ShipDoors.SlotsOf(ship);
        var airlock = ship.Modules.Values.Single(m => m.Definition.Id == "airlock");
        // The cells that the airlock's outward door moves must be exactly the occupied cells that
        // share the airlock's Z layer, across every deck.
        var cells = ShipDoors.ShifterCells(ship, airlock.Slot, slots, new DoorLoc.OutwardDoor(airlock.Slot));
        Assert.True(slots.Keys.Where(c => c.Z == airlock.Cells[0].Z).ToHashSet().SetEquals(cells));
        var cut = ShipGeometry.DoorSkinColumns(cells);
        // The door's skin cut must reach both sides of X 0.
        Assert.True(cut.MinX < 0 && cut.MaxX > 0);
    }

    [Fact]
    public void KnockingOutTheBastionsReactorRoomTakesPowerAndGravityFromEveryRoom()
    {
        var bp = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint;
        var rt = new ShipRuntime(bp, GameData.Modules);
        var dc = new Brarato.Core.Interior.DamageControl(rt.Grid, 1);
        var reactor = rt.Modules[bp.Modules.Single(m => m.ModuleId == "reactor_m").Slot];
        // The amount is 20% of MaxHp minus current Hp; for MaxHp 100 and full Hp that is -80,
        // which leaves the reactor at 20 if Repair adds its amount.
        rt.Repair(reactor.Slot, reactor.MaxHp * 0.2f - reactor.Hp);
        // The health lookup gives each slot's Hp as a fraction of MaxHp, or null for a slot with
        // no module, and the power flag is true only while the stats still show power generation
        // above zero.
        dc.Tick(0.25f, s => rt.Modules.TryGetValue(s, out var m) ? m.Hp / m.MaxHp : null, rt.Stats.PowerGen > 0f, false);
        var dark = Brarato.Core.Interior.RoomFlags.NoPower | Brarato.Core.Interior.RoomFlags.NoGravity;
        // Masking with both bits ignores any other flags a room carries, so each room must lack
        // power and gravity together.
        Assert.All(dc.Rooms.Values, r => Assert.Equal(dark, r.Flags & dark));
    }

    [Fact]
    public void InteriorGridOfATwoDeckShipLinksItsDecksOnlyThroughTheLadder()
    {
        var grid = new InteriorGrid(TwoDecks());
        Assert.True(grid.Connected(new Int3(0, 0, 2), new Int3(0, 1, 2)));
        // The two hull blocks are stacked but not joined; only the shaft cells connect the decks.
        Assert.False(grid.Connected(new Int3(0, 0, 1), new Int3(0, 1, 1)));
        Assert.True(grid.Connected(new Int3(0, 1, 1), new Int3(0, 1, 2)));
        var link = Assert.Single(grid.Links);
        Assert.Equal((new Int3(0, 0, 2), new Int3(0, 1, 2)), (link.Lower, link.Upper));

        var seat = Assert.Single(grid.Seats);
        Assert.Equal(CrewStation.Pilot, seat.Station);
        // The pilot seat must be found from the cockpit floor and not from the upper deck.
        Assert.Equal(seat, grid.SeatNear(InteriorGrid.FloorPos(new Int3(0, 0, 0))));
        Assert.Null(grid.SeatNear(InteriorGrid.FloorPos(new Int3(0, 1, 1))));

        // Cockpit and corridor block are separate rooms: a door joins them, so they connect
        // and the door is listed as a passage between them.
        Assert.Equal(FaceMode.Door, grid.Rooms!.Face(new Int3(0, 0, 0), Direction.PosZ));
        Assert.True(grid.Connected(new Int3(0, 0, 0), new Int3(0, 0, 1)));
        Assert.Contains(InteriorPassages.Of(grid), p => (p.A, p.B) == (new Int3(0, 0, 0), new Int3(0, 0, 1)));
    }

    [Fact]
    public void SealingTheRoomBehindAGunshipDoorShutsThatDoor()
    {
        var ship = new ShipGrid(GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint, GameData.Modules);
        // Cells with no module map to -1.
        int SlotOf(Int3 c) => ship.TryGetSlotAt(c, out var s) ? s : -1;
        var doors = InteriorPassages.Of(new InteriorGrid(ship), SlotOf);
        Assert.NotEmpty(doors);
        foreach (var d in doors)
        {
            // Each door gets a fresh grid in which only the slot behind side B is sealed, and that
            // door alone must then cut A off from B.
            var sealedGrid = new InteriorGrid(ship) { SlotSealed = s => s == SlotOf(d.B) };
            Assert.False(sealedGrid.Connected(d.A, d.B));
        }
    }

    /// <summary>The hull kit the game loads, read from the content folder beside the game.</summary>
    static HullKit Kit()
    {
        var game = Path.GetDirectoryName(System.Environment.GetEnvironmentVariable("BRARATO_CONTENT_DIR"))!;
        return HullKit.Parse(File.ReadAllText(Path.Combine(game, HullKit.DefaultPath["res://".Length..])));
    }

    [Fact]
    public void HullSkinOfTheStarterSkiffWrapsItsModules()
    {
        var kit = Kit();
        var bp = GameData.Content.Blueprints["starter_skiff"].Blueprint;
        var grid = new ShipGrid(bp, GameData.Modules);
        var r = HullSkin.Build(bp, GameData.Modules, null!, kit);
        var cells = grid.Modules.Values.SelectMany(m => m.Cells).ToList();
        Assert.True(cells.All(r.Occupied.Contains));
        var shell = r.Pieces.Where(p => p.Kind == "env_shell").ToList();
        Assert.NotEmpty(shell);
        Assert.Equal(0, r.Missing);
        // Shell vertices are shifted by each piece's origin only; piece rotation is not applied.
        var pts = shell.SelectMany(p => HullSkin.ProcMeshes[p.Name].V.Select(v => v + p.Xform.Origin)).ToList();
        // lo and hi are the component-wise minimum and maximum, giving the shell's axis-aligned
        // bounds.
        var lo = pts.Aggregate((a, b) => new Vector3(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z)));
        var hi = pts.Aggregate((a, b) => new Vector3(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z)));
        // Every skinned module cell lies wholly inside the shell's bounds.
        foreach (var c in grid.Modules.Values.Where(m => kit.Rule(m.Definition.Id).Skin != "none").SelectMany(m => m.Cells))
        {
            // A cell c spans c*Cell to (c+1)*Cell on each axis; with Cell 2 and c.X 1 that is 2 to
            // 4, and both ends must lie inside the bounds.
            Assert.True(c.X * kit.Cell >= lo.X && c.Y * kit.Cell >= lo.Y && c.Z * kit.Cell >= lo.Z, $"{c} below the shell");
            Assert.True((c.X + 1) * kit.Cell <= hi.X && (c.Y + 1) * kit.Cell <= hi.Y && (c.Z + 1) * kit.Cell <= hi.Z, $"{c} beyond the shell");
        }
        // A dead module leaves the skin, and the same ship always builds the same skin.
        var alive = grid.Modules.Values.Select(m => m.Slot).Where(s => s != 4).ToList();
        Assert.Equal(cells.Count - grid.Modules.Values.Single(m => m.Slot == 4).Cells.Count,
            HullSkin.Build(bp, GameData.Modules, alive, kit).Occupied.Count);
        Assert.Equal(r.Hash(), HullSkin.Build(bp, GameData.Modules, null!, kit).Hash());
    }

    [Fact]
    public void HullSkinPairsTwoMainEnginesSideBySide()
    {
        var kit = Kit();
        var bp = new Blueprint { Name = "twin" };
        // Two structure blocks at X 0 and 1 each carry a main engine behind them at Z 1, side by
        // side.
        bp.Add("cockpit", new Int3(0, 0, -2));
        bp.Add("structure_block_s", new Int3(0, 0, 0));
        bp.Add("structure_block_s", new Int3(1, 0, 0));
        bp.Add("engine_main_s", new Int3(0, 0, 1));
        bp.Add("engine_main_s", new Int3(1, 0, 1));
        var r = HullSkin.Build(bp, GameData.Modules, null!, kit);
        Assert.Single(r.Pieces, p => p.Name == "hull_nacelle_1x1_pair");
        Assert.DoesNotContain(r.Pieces, p => p.Name == "hull_nacelle_1x1");
    }

    [Fact]
    public void HullTuningReshapesTheGunshipShell()
    {
        var kit = Kit();
        var bp = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone();
        bp.HullShaping = HullShaping.Full;
        // Forward is -Z, so the lowest Z of any prow vertex marks how far the bow reaches.
        float Front(HullSkin.Result r) => r.Pieces.Where(p => p.Kind == "env_prow").SelectMany(p => HullSkin.ProcMeshes[p.Name].V.Select(v => v.Z + p.Xform.Origin.Z)).Min();
        var plain = HullSkin.Build(bp, GameData.Modules, null!, kit);
        bp.HullTuning = new HullTuningSpec { Prow = 2.5f, Panels = 0f };
        var tuned = HullSkin.Build(bp, GameData.Modules, null!, kit);
        // A longer prow reaches farther ahead of the bow; no panel density leaves the shell smooth.
        Assert.True(Front(tuned) < Front(plain) - 1f);
        Assert.True(plain.ShellPanels > 0);
        Assert.Equal(0, tuned.ShellPanels);
    }

    [Fact]
    public void HullKitFileParsesWithItsRulesAndFacePool()
    {
        var kit = Kit();
        Assert.Equal("exhaust", kit.Rule("engine").OpenFaces[Direction.PosZ]);
        Assert.Same(HullModuleRule.Default, kit.Rule("reactor"));
        Assert.Equal("window", kit.ByName[HullKit.WindowPiece].Kind);
        Assert.DoesNotContain(kit.Faces, f => f.Name == HullKit.WindowPiece);
        // Some face piece must accept the top slot with no tags, and no tag-gated piece may accept
        // a side slot that has no tags.
        Assert.Contains(kit.Faces, f => f.Accepts("top", []));
        Assert.Contains(kit.Faces, f => f.Accepts("side", kit.ModuleTags["reactor"]) && f.RequiresTagsAny.Length > 0);
        Assert.DoesNotContain(kit.Faces, f => f.Accepts("side", []) && f.RequiresTagsAny.Length > 0);
    }

    [Fact]
    public void HullKitHoldsEveryPieceTheGunshipSkinPlaces()
    {
        var kit = Kit();
        var r = HullSkin.Build(GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint, GameData.Modules, null!, kit);
        Assert.Equal(0, r.Missing);
        // The turret on the bridge's roof stands on a barbette; the airlock's outer door stays open.
        Assert.Contains(r.Pieces, p => p.Kind == "barbette" && p.Xform.Basis.Y.Normalized().Dot(Vector3.Up) > 0.999f);
        Assert.Contains(r.OpenFaces, f => f.Item2 == new Int3(0, 0, 1));
    }

    [Fact]
    public void RaidMapPlacesAGuardedBaseAwayFromTheSpawnsAndRepeatsForItsSeed()
    {
        // Seed 7 with the corsair outpost as the only base.
        var p = RaidLayoutParams.Default with { Bases = ["corsair_outpost"] };
        var w = RaidWorldLayout.Generate(7, "standard", p);
        var site = Assert.Single(w.Bases);
        var def = GameData.Content.Bases.Base("corsair_outpost")!;
        Assert.Equal(def.RockRadius, site.RockRadius);
        Assert.Contains(w.Pois, o => o.Id == site.PoiId && o.Kind == PoiKind.AsteroidBase);
        Assert.Equal(def.Guards, w.NpcSpawns.Count(s => s.PoiId == site.PoiId));
        // Every player spawn must be more than 4500 units from the base, and every NPC spawn at
        // least SpawnSafeRadius from its nearest player spawn.
        Assert.All(w.PlayerSpawns, s => Assert.True(s.DistanceTo(site.Pos) > 4500f));
        Assert.All(w.NpcSpawns, n => Assert.True(w.PlayerSpawns.Min(s => s.DistanceTo(n.Pos)) >= RaidWorldLayout.SpawnSafeRadius));

        // The same seed and parameters must rebuild identical asteroids and points of interest.
        var again = RaidWorldLayout.Generate(7, "standard", p);
        Assert.Equal(w.Asteroids, again.Asteroids);
        Assert.Equal(w.Pois, again.Pois);
    }

    [Fact]
    public void RaidMapOfTheHighestSeedNamesBothItsHulks()
    {
        // Uses the largest int seed with the default layout parameters.
        var w = RaidWorldLayout.Generate(int.MaxValue, "derelict_salvage");
        Assert.Equal(2, w.Pois.Count(o => o.Kind == PoiKind.CapitalHulk));
    }
}
