/*
 * Unit tests of the voxel world and the construction rules built on it, run without a server. A
 * flat generator gives a world with solid ground below height 0 and air above, on which blocks,
 * piece spaces and support are set and checked. Other tests check blueprint catalog lookups and
 * layouts, mechanism parts (stairs, axle lines through clutches, sizing from items, aiming at a
 * wheel's disc), foot support at block edges, and relaying a rope.
 */
using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Xunit;

namespace Brarato.Tests;

public class WorldTests
{
    private static readonly BlockRegistry Blocks = BlockRegistry.LoadDefault();

    /// <summary>Solid ground below height 0, air above.</summary>
    private sealed class GroundBelowZero(ushort ground) : IChunkGenerator
    {
        /// <summary>
        /// The chunk's Y decides the whole chunk: every chunk below chunk 0 is filled with the
        /// ground id and the rest with 0, so block y = -1 is ground and y = 0 is air.
        /// </summary>
        public Chunk Generate(ChunkPos position) => new(position, new PaletteStorage(position.Y < 0 ? ground : (ushort)0));
    }

    private static VoxelWorld World() => new(new GroundBelowZero(Blocks.Id("granite_like")), Blocks);

    [Fact]
    public void AWorldOnTheRegistryPlacesAndReadsBackBlocksAndPieces()
    {
        var world = World();
        var at = new BlockPos(3, 0, 5);
        // The block just under height 0 comes from the generator's ground; the one at 0 is air.
        Assert.True(world.IsSolid(new BlockPos(3, -1, 5)));
        Assert.Equal(0, world.GetBlock(at));

        world.SetBlock(at, Blocks.Id("dry_stone"));
        Assert.Equal("dry_stone", world.Blocks[world.GetBlock(at)].Key);

        var space = new BlockPos(4, 0, 5);
        // SpacePieces.Of builds the set of pieces one space holds; SetPieces marks the block with
        // the special pieces id that IsPieces recognizes.
        var pieces = SpacePieces.Of([new Piece(PieceSlot.Floor, "board_wood"), new Piece(PieceSlot.Post, "beam_wood")])!;
        world.SetPieces(space, pieces);
        Assert.True(BlockRegistry.IsPieces(world.GetBlock(space)));
        Assert.Equal(pieces, world.PiecesAt(space));
        Assert.Equal("beam_wood", world.PiecesAt(space)!.At(PieceSlot.Post)!.Value.Part);

        // Setting null clears the space again; the pieces id cannot be written through SetBlock
        // and is refused with an ArgumentException.
        world.SetPieces(space, null);
        Assert.False(BlockRegistry.IsPieces(world.GetBlock(space)));
        Assert.Null(world.PiecesAt(space));
        Assert.Throws<ArgumentException>(() => world.SetBlock(space, BlockRegistry.PiecesId));
    }

    [Fact]
    public void EveryPartKindHasItsBlockAndPartBlocksAnchorPieces()
    {
        // Each part kind except None must map to a block key present in the registry; the kind's
        // name is the failure message.
        foreach (var kind in Enum.GetValues<PartKind>().Where(k => k != PartKind.None))
            Assert.True(Blocks.Contains(MechanismParts.BlockKey(kind)), kind.ToString());
        Assert.Equal("part_water_wheel", MechanismParts.BlockKey(PartKind.WaterWheel));
        Assert.Equal(PartKind.WaterWheel, MechanismParts.KindNamed("water_wheel"));
        Assert.Equal(PartKind.None, MechanismParts.KindNamed("teapot"));
        Assert.Equal(MechanismKind.Turning, MechanismParts.KindOfBlock("part_wheel"));
        Assert.Equal(MechanismKind.Fixed, MechanismParts.KindOfBlock("part_hopper"));
        Assert.Equal(MechanismKind.Plain, MechanismParts.KindOfBlock("granite_like"));
        Assert.True(PieceJoints.Anchors(Blocks.ByKey("part_hopper")));
        Assert.False(PieceJoints.Anchors(Blocks.ByKey("torch")));
    }

    [Fact]
    public void PiecesWithNothingHoldingThemAreFound()
    {
        var world = World();
        // A post standing on the ground, a floor resting on the post's space, and a panel hanging
        // in the air well away from both.
        var post = new BlockPos(0, 0, 0);
        var floor = new BlockPos(0, 1, 0);
        var loose = new BlockPos(6, 3, 6);
        world.SetPieces(post, SpacePieces.Of([new Piece(PieceSlot.Post, "beam_wood")]));
        world.SetPieces(floor, SpacePieces.Of([new Piece(PieceSlot.Floor, "board_wood")]));
        world.SetPieces(loose, SpacePieces.Of([new Piece(PieceSlot.WallLowX, "board_wood")]));

        // Unheld reports each piece that nothing holds, with its space and slot; while the ground
        // is there only the loose panel is reported.
        var unheld = PieceSupport.Unheld(world, [post, floor, loose]);

        var only = Assert.Single(unheld);
        Assert.Equal(loose, only.Space);
        Assert.Equal(PieceSlot.WallLowX, only.Piece.Slot);
        // Taking the ground away leaves the post and the floor with nothing under them too.
        world.SetBlock(new BlockPos(0, -1, 0), 0);
        Assert.Equal(3, PieceSupport.Unheld(world, [post, floor, loose]).Count);
    }

    [Fact]
    public void ACatalogDesignIsFoundByKeyAndItsPiecesLaid()
    {
        var catalog = BlueprintCatalog.LoadDefault();
        var wall = catalog.Families.Family("wall")!;
        // A catalog key is built from a family and chosen option values; Find must hand back the
        // same instance on a second call.
        var key = CatalogKey.Format(wall, new Dictionary<string, string> { ["length"] = "2", ["height"] = "1", ["posts"] = "no" });

        var design = catalog.Find(key);
        Assert.NotNull(design);
        Assert.Same(design, catalog.Find(key));
        Assert.Equal(key, design.Key);
        Assert.Null(catalog.Find("cat:wall;length=99"));
        Assert.Null(catalog.Find("no_such_design"));
        Assert.Equal("Stone step", catalog.Find("stone_step")!.Name);
        // Catalog keys are not design keys; a key starting with the design prefix is.
        Assert.False(BlueprintCatalog.IsDesignKey(key));
        Assert.True(BlueprintCatalog.IsDesignKey(BlueprintCatalog.DesignPrefix + "mine"));

        var origin = new BlockPos(10, 0, 10);
        var ghosts = CatalogGhosts.Pieces(design, origin, 0);
        // Only piece entries of a design give ghosts, so their count must match.
        Assert.Equal(design.Pieces.Count(p => p.IsPieceEntry), ghosts.Count);
        Assert.NotEmpty(ghosts);

        // Laying the design on flat ground must put each ghost's piece in its slot at its space.
        var laid = CatalogNeeds.LaidOut(catalog, design, new FlatGround(catalog.Blocks), origin);
        foreach (var ghost in ghosts)
            Assert.Equal(ghost.Piece, laid.PiecesAt(ghost.Space)!.At(ghost.Piece.Slot));
        // The panels stand on the rock the flat ground gives them.
        Assert.Null(CatalogGhosts.Unheld(catalog, design, new FlatGround(catalog.Blocks), origin, 0, null!));
        Assert.Equal("Nothing would hold it there.",
            CatalogGhosts.Unheld(catalog, design, new FlatGround(catalog.Blocks), origin.Offset(0, 5, 0), 0, null!));
    }

    [Fact]
    public void EveryCatalogFamilyAndPresetLaysOut()
    {
        var catalog = BlueprintCatalog.LoadDefault();
        foreach (var family in catalog.Families.Families)
        {
            Assert.Contains(family.Category, catalog.Families.Categories);
            // The family's plain key, with no options, is tried along with every preset's key, and
            // each must give pieces.
            foreach (var key in family.Presets.Select(p => CatalogKey.Of(family, p)).Prepend(CatalogKey.Format(family)))
                Assert.NotEmpty(catalog.Find(key)!.Pieces);
        }
        // Every piece named by a built-in blueprint must be known to the catalog.
        Assert.All(catalog.BuiltIn.SelectMany(b => b.Pieces), p => Assert.NotNull(catalog.Piece(p.Piece)));
    }

    [Fact]
    public void AStairFacesTheCardinalItsYawIsNearest()
    {
        var feet = new BlockPos(0, 10, 0);
        // Yaw 0.1 is nearest the -Z cardinal; a yaw of π/2 gives along (-1, 0) with across (0,
        // -1), and YawOf turns that direction back into π/2.
        Assert.Equal((0, -1), MechanismParts.Stair(feet, 0.1f, 2).Along);
        var stair = MechanismParts.Stair(feet, MathF.PI / 2, 2);
        Assert.Equal((-1, 0), stair.Along);
        Assert.Equal((0, -1), stair.Across);
        Assert.Equal(MathF.PI / 2, Showcases.YawOf(stair.Along), 3);
        Assert.Equal((1, 0), MechanismParts.Mill(feet, -MathF.PI / 2, 4).Stair.Along);
    }

    [Fact]
    public void AMechanismLineRunsAlongItsAxleThroughEngagedClutchesOnly()
    {
        var parts = new Dictionary<BlockPos, MechanismPart>();
        // Adds a part on the x axis at a given x; axis defaults to 0, which the wheels at x 0 to 3
        // share.
        MechanismPart Add(int x, PartKind kind, int axis = 0)
            => parts[new BlockPos(x, 0, 0)] = new MechanismPart(new BlockPos(x, 0, 0), kind, "", axis, "");
        var first = Add(0, PartKind.Wheel);
        var second = Add(1, PartKind.Wheel);
        var clutch = Add(2, PartKind.Clutch);
        var third = Add(3, PartKind.Wheel);
        var crank = Add(-1, PartKind.Crank);
        var across = Add(4, PartKind.Wheel, axis: 2);
        MechanismPart? At(BlockPos p) => parts.GetValueOrDefault(p);

        // With the clutch at x 2 not engaged the line runs crank-free from the first wheel and
        // stops at the clutch, while the axle goes on through it to the wheel at x 3.
        Assert.Equal([first, second, clutch], MechanismParts.LineOf(first.Position, At, 512));
        Assert.Equal([first, second, clutch, third], MechanismParts.AxleOf(first.Position, At, 512));
        clutch.Engaged = true;
        Assert.Equal([first, second, clutch, third], MechanismParts.LineOf(second.Position, At, 512));
        // A limit of 2 cuts the line to two parts; a crank has no line of its own, and the wheel
        // at x 4 on axis 2 stands alone.
        Assert.Equal(2, MechanismParts.LineOf(first.Position, At, 2).Count);
        Assert.Empty(MechanismParts.LineOf(crank.Position, At, 512));
        Assert.Equal([across], MechanismParts.LineOf(across.Position, At, 512));

        // The crank beside the first wheel turns that wheel; a wheel on another axle isn't its.
        Assert.Same(first, MechanismParts.WheelForCrank(crank.Position, At));
        Assert.True(MechanismParts.Turns(PartKind.WaterWheel));
        Assert.False(MechanismParts.Turns(PartKind.Crank));
        // Axis 0 rolls along +Z; axis 1 gives no rolling direction.
        Assert.Equal(new System.Numerics.Vector3(0, 0, 1), MechanismParts.RollsWay(0));
        Assert.Equal(System.Numerics.Vector3.Zero, MechanismParts.RollsWay(1));
    }

    [Fact]
    public void AFootBesideABlockEdgeRidesUpItsRampOnlyWithinAStepOfItsFeet()
    {
        var world = World();
        world.SetBlock(new BlockPos(1, 0, 0), Blocks.Id("granite_like"));
        // Builds a foot box that spans y 0 to 0.3, shifted back along x by edgeGap, and asks
        // Ground.Under for its support in the world with a block set at x 1.
        Support? Under(float edgeGap) => Ground.Under(TurnedBox.Of((new System.Numerics.Vector3(0.05f - edgeGap, 0, 0.1f),
            new System.Numerics.Vector3(0.5f - edgeGap, 0.3f, 0.4f))), world);
        // Feet on the ground at 0 with the block's edge 0.45 away ride 0.05 up its ramp; 0.02 away it is out of a step's reach.
        Assert.Equal(0.05f, Under(0.45f)!.Value.Top, 3);
        Assert.Equal(0f, Under(0.02f)!.Value.Top, 3);
    }

    [Fact]
    public void ARopeRelaidOntoAnotherDrumWindsRoundThatDrum()
    {
        var rope = new Rope(1, new Brarato.Core.Items.ItemType
        {
            Key = "test_rope", Name = "Rope", Kind = Brarato.Core.Items.ItemKind.Product, UnitKg = 2,
            Rope = new Brarato.Core.Items.RopeInfo { LengthM = 10, ThicknessCm = 1, StrengthMpa = 50 },
        }, "Ana");
        // The rope is laid from a start on one drum to an end point, then relaid onto another drum
        // on axis 2 with no pulleys, keeping its tie.
        Assert.True(rope.Lay((new BlockPos(0, 8, -2), 0.25, 0), [(new BlockPos(0, 8, 2), 0.25, 0)], TurnedBox.OfCell(new BlockPos(0, 0, 2))));
        var other = new BlockPos(0, 8, 4);
        Assert.True(rope.Relay((other, 0.25, 2), [], rope.TieAt));
        Assert.Equal((other, 2), (rope.Drum, rope.Axis));
        Assert.Empty(rope.Pulleys);
    }

    [Fact]
    public void APartIsSizedFromItsItem()
    {
        var items = Brarato.Core.Items.ItemRegistry.LoadDefault();
        items.AddRuntime(new Brarato.Core.Items.ItemType
        {
            Key = "test_drum", Name = "Drum", Kind = Brarato.Core.Items.ItemKind.Product, Mechanism = "drum", UnitKg = 40,
            Drum = new Brarato.Core.Items.DrumInfo { AcrossM = 0.6, WidthM = 0.4, HoldsM = 30 },
        });
        items.AddRuntime(new Brarato.Core.Items.ItemType
            { Key = "test_pulley", Name = "Pulley", Kind = Brarato.Core.Items.ItemKind.Product, Mechanism = "pulley" });
        items.AddRuntime(new Brarato.Core.Items.ItemType
            { Key = "test_crank", Name = "Crank", Kind = Brarato.Core.Items.ItemKind.Product, Mechanism = "crank" });
        var at = new BlockPos(1, 2, 3);

        var drum = MechanismParts.Part(items, at, "test_drum", 2, "Ana")!;
        Assert.Equal((PartKind.Drum, 2, "Ana"), (drum.Kind, drum.Axis, drum.Owner));
        // A drum 0.6 across gives a 0.3 radius, its width as given, and its mass from the item's
        // 40 kg unit.
        Assert.Equal((0.3, 0.4, 40.0), (drum.RadiusM, drum.WidthM, drum.MassKg));
        // A turning part its item gives no size to is taken at the plain size; a crank has none.
        var pulley = MechanismParts.Part(items, at, "test_pulley", 0, "")!;
        // A pulley with no size info gets radius 0.25 and width 0.05; a crank has radius 0, and an
        // item with no mechanism gives no part.
        Assert.Equal((0.25, 0.05), (pulley.RadiusM, pulley.WidthM));
        Assert.Equal(0, MechanismParts.Part(items, at, "test_crank", 0, "")!.RadiusM);
        Assert.Null(MechanismParts.Part(items, at, "wood", 0, ""));
        // A wheel of the wheel shape is sized from its outline: a drawn disc up to 60 cm across at any width, a
        // designed wheel up to 150 cm across but held to the design's 20 cm width.
        var wheel = MechanismParts.Part(items, at, MechanismParts.WheelKey(items, 30, 50, "wood")!, 0, "")!;
        // The wheel item made for 30 across and 50 wide sizes to radius 0.15 and width 0.5; the
        // designed one made for 150 across gives radius 0.75 with width held to 0.2.
        Assert.Equal((PartKind.Wheel, 0.15, 0.5), (wheel.Kind, Math.Round(wheel.RadiusM, 2), Math.Round(wheel.WidthM, 3)));
        var designed = MechanismParts.Part(items, at, MechanismParts.DesignedWheelKey(items, 150, 50, "wood")!, 0, "")!;
        Assert.Equal((0.75, 0.2), (Math.Round(designed.RadiusM, 2), Math.Round(designed.WidthM, 3)));
    }

    [Fact]
    public void AWheelIsAimedAtByItsDiscAndAPartGoesBesideItOnTheSideFacingTheEye()
    {
        // A wheel at the origin block, its axle along x through (0.25, 0.25, 0.25), 1 m across and 0.1 m wide.
        var wheel = new BlockPos(0, 0, 0);
        var face = new System.Numerics.Vector3(-1, 0.25f, 0.25f);
        var side = new System.Numerics.Vector3(0.25f, 0.25f, -2);
        // From x = -1 looking along +X the disc face is hit at 1.2, the wheel's centre x of 0.25
        // less half its 0.1 width. From z = -2 looking along +Z the rim is hit at 1.75, the centre
        // z of 0.25 less the 0.5 radius.
        Assert.Equal(1.2f, MechanismParts.DiscAlong(wheel, 0, 0.5, 0.1, face, System.Numerics.Vector3.UnitX, 5)!.Value, 3);
        Assert.Equal(1.75f, MechanismParts.DiscAlong(wheel, 0, 0.5, 0.1, side, System.Numerics.Vector3.UnitZ, 5)!.Value, 3);
        // A reach of 1 falls short of 1.2, and an eye raised by 2 misses the disc, so both give
        // null.
        Assert.Null(MechanismParts.DiscAlong(wheel, 0, 0.5, 0.1, face, System.Numerics.Vector3.UnitX, 1));
        Assert.Null(MechanismParts.DiscAlong(wheel, 0, 0.5, 0.1, side + new System.Numerics.Vector3(0, 2, 0), System.Numerics.Vector3.UnitZ, 5));

        // The part goes on the axle on the eye's side: -1 for an eye on the -X side, +1 for one at
        // x = 3. When the filter rejects the eye's side the result is null; the other side is not
        // tried.
        Assert.Equal(new BlockPos(-1, 0, 0), MechanismParts.BesideOnAxle(wheel, 0, face, _ => true));
        Assert.Equal(new BlockPos(1, 0, 0), MechanismParts.BesideOnAxle(wheel, 0, new System.Numerics.Vector3(3, 0, 0), _ => true));
        Assert.Null(MechanismParts.BesideOnAxle(wheel, 0, face, p => p.X != -1));
    }
}
