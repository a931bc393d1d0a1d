/*
 * Drives the voxel game client end to end in this process. Play builds a SceneTree with Main, a
 * Script node that runs the test's steps, and a 90 s timer that quits with 9. Each step is a
 * Func<bool> retried every frame until it returns true. A step usually first checks that the game
 * has reached some state, then sends the next input through short-circuiting &&. Input is
 * synthetic key and mouse events fed to Input.ParseInputEvent plus console commands typed into the
 * test server. Results are read from the client, from nodes found in the tree, and from private UI
 * fields reached by reflection.
 */
using System.Reflection;
using Brarato.Client;
using Brarato.Core.Items;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Core.World.Generation;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using Xunit;
using Key = Godot.Key;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Tests;

// The player's hands: Main started in this process as Program.cs starts it, joined from its join screen to the
// test's server, and played with key and mouse events.
public sealed partial class VoxelClientTests
{
    /// <summary>Runs each step every frame until it holds, then the next; the program quits with 0 after the last.</summary>
    sealed partial class Script(Func<bool>[] steps) : Node
    {
        /// <summary>
        /// Index of the step now waiting. The while loop lets several steps that already hold pass
        /// in the same frame.
        /// </summary>
        int _at;

        public override void _Process(double delta)
        {
            while (_at < steps.Length && steps[_at]()) _at++;
            // Once past the last step, the program quits with 0, which Play asserts.
            if (_at == steps.Length) GetTree().Quit(0);
        }
    }

    /// <summary>
    /// Set by each Play call; Find and the properties built on it search this tree.
    /// </summary>
    private SceneTree _tree = null!;

    /// <summary>One user:// for the runs here, so the textures made in the first are read back in the next.</summary>
    private static readonly string UserData = Directory.CreateTempSubdirectory("voxel-client").FullName;

    /// <summary>
    /// Searches the whole tree recursively, including nodes without an owner, for the first node of
    /// type T. First throws when no such node exists yet.
    /// </summary>
    private T Find<T>() => _tree.Root.FindChildren("*", "", true, false).OfType<T>().First();

    /// <summary>
    /// Reads a private instance field by name through reflection. GetField on the runtime type does
    /// not return private fields declared on a base class.
    /// </summary>
    private static T Field<T>(object of, string name) =>
        (T)of.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(of)!;

    private GameClient Client => Field<GameClient>(Find<Main>(), "_client");

    private PlayerController Player => Find<PlayerController>();

    /// <summary>
    /// The block under the player's feet. Positions are converted between blocks and metres by a
    /// factor of 0.5 throughout these tests.
    /// </summary>
    private BlockPos Feet => BlockPos.FromMeters(Player.FeetPosition.X, Player.FeetPosition.Y, Player.FeetPosition.Z);

    /// <summary>Starts Main as Program.cs does, joins as Tester from the join screen and, with the ground drawn, runs the
    /// steps; the program must end with 0 within 90 s.</summary>
    private void Play(params Func<bool>[] steps)
    {
        // Every run shares one data folder, so files written in one run are found by the next.
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", UserData);
        _tree = new SceneTree();
        // The first two steps join the test server as Tester, then wait until the client is ready
        // and at least one chunk mesh is drawn. The test's own steps follow.
        _tree.Root.AddChild(new Script([
            () => { Find<JoinScreen>().JoinAs($"127.0.0.1:{_server.Port}", "Tester"); return true; },
            () => Client.IsReady && Find<ChunkRenderer>().ChunkMeshCount > 0, .. steps]));
        _tree.CreateTimer(90).Timeout += () => _tree.Quit(9);
        // res:// is the client's project folder, as when Program.cs runs from it.
        var res = ProjectSettings.ResourcePath;
        // The client's project folder is three directories above the client program's folder. The
        // previous path is restored afterwards.
        ProjectSettings.ResourcePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ClientProgram())!, "..", "..", ".."));
        // A run that times out returns 9, which fails this assertion.
        try { Assert.Equal(0, _tree.Run(() => new Main { Name = "Main" })); }
        finally { ProjectSettings.ResourcePath = res; }
    }

    /// <summary>
    /// Sends a press and a release, with typed as the Unicode character for text fields. It returns
    /// true so it can end a chain of &amp;&amp; in a step.
    /// </summary>
    private static bool Press(Key key, char typed = '\0')
    {
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Keycode = key, Unicode = typed, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { PhysicalKeycode = key, Keycode = key, Unicode = typed, Pressed = false });
        return true;
    }

    /// <summary>
    /// Sends only the given edge, so a button can be held across steps and released later.
    /// </summary>
    private static bool Click(MouseButton button, bool pressed = true)
    {
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed });
        return true;
    }

    /// <summary>Looks at the middle of a block.</summary>
    private bool Aim(BlockPos at)
    {
        // Block coordinates are turned into the block's centre in metres; block (3,4,5) gives
        // (1.75,2.25,2.75). The step is retried until the player's aimed block is the target.
        Player.LookAt(new Vector3(at.X + 0.5f, at.Y + 0.5f, at.Z + 0.5f) * 0.5f);
        return Player.AimedBlock == at;
    }

    private bool Give(string item, string kg = "")
    {
        // With no kg the command ends in a space after the item.
        _server.Type($"give Tester {item} {kg}");
        return true;
    }

    private bool Carries(string item) => Client.Inventory.Any(e => e.Item == item);

    [Fact]
    public void HeldLeftButtonMinesIntoThePackWhichTabAndTheHotbarShowAKeySelectsAndQDrops()
    {
        // The first step records which item the block under the feet mines as, then holds the left
        // button. The second keeps aiming there and releases only once that item is carried.
        string mined = "";
        Play(
            () => { Aim(Feet.Offset(0, -1, 0)); mined = Client.Blocks[Client.World.GetBlock(Feet.Offset(0, -1, 0))].MinedAs!; return Click(MouseButton.Left); },
            () => { Aim(Feet.Offset(0, -1, 0)); return Carries(mined) && Click(MouseButton.Left, false); },
            () => Field<ItemSlot[]>(Find<InventoryScreen>(), "_bar")[0].Item == mined && Press(Key.Tab),
            () => Find<InventoryScreen>().IsOpen && Field<GridContainer>(Find<InventoryScreen>(), "_grid").GetChildren().OfType<ItemSlot>().Any(s => s.Item == mined),
            () => Press(Key.Tab) && Press(Key.Key5),
            () => !Find<InventoryScreen>().IsOpen && Player.SelectedItem is null && Press(Key.Key1),
            () => Player.SelectedItem == mined && Press(Key.Q),
            () => !Carries(mined));
    }

    [Fact]
    public void EAtABuiltStationOpensItsBenchScreen()
    {
        BlockPos station = default;
        Play(
            () => Give("granite_like", "100") && Give("limestone", "100"),
            () => Carries("granite_like") && Carries("limestone"),
            () =>
            {
                // The furnace's blueprint is placed two blocks along X. Take is sent for the
                // single build site it creates. The site must then be gone and a block stand there
                // before E is pressed at it.
                station = Feet.Offset(2, 0, 0);
                Client.PlaceBlueprint("furnace", station, 0);
                return true;
            },
            () => Client.BuildSites.Count == 1,
            () => { Client.BuildAction(Client.BuildSites.Keys.Single(), BuildCommand.Take); return true; },
            () => Client.BuildSites.Count == 0 && Client.World.GetBlock(station) != 0 && Aim(station),
            () => Press(Key.E),
            () => Find<BenchScreen>().IsOpen);
    }

    [Fact]
    public void RightClickWithAHandAugerInHandShowsTheSurveyPanel()
    {
        Play(
            () => Give("hand_auger"),
            () => Carries("hand_auger") && Press(Key.Key1) && Player.SelectedItem == "hand_auger",
            () => Aim(Feet.Offset(0, -1, 0)) && Click(MouseButton.Right),
            () => Field<PanelContainer>(Find<SurveyPanel>(), "_panel").Visible && Click(MouseButton.Right, false));
    }

    [Fact]
    public void EscOpensThePauseMenuAndBTheBuildMenu()
    {
        Play(
            () => Press(Key.Escape),
            () => Find<PauseMenu>().IsOpen,
            () => Press(Key.Escape),
            () => !Find<PauseMenu>().IsOpen && Press(Key.B),
            () => Find<BuildMenu>().MenuOpen);
    }

    [Fact]
    public void TheDeadComeBackWithTheKeyTheHudNames()
    {
        Play(
            () => { _server.Type(FormattableString.Invariant($"tp Tester {Player.FeetPosition.X} {Player.FeetPosition.Y + 25} {Player.FeetPosition.Z}")); return true; },
            () => Client.State == LifeState.Dead,
            // "Press 2 to come back in the Free Zone", the key on a keycap.
            () => Find<Hud>().FindChildren("*", "Button", true, false).OfType<Button>().Any(b => b.Text == "2" && b.IsVisibleInTree()) && Press(Key.Key2),
            () => Client.State == LifeState.Alive);
    }

    internal static bool Mouse(Control over, bool? pressed, float along = 0.5f)
    {
        // Targets a point at the given fraction of the control's width, half-way down, in global
        // coordinates. A null pressed sends a motion with the left button held, which drags.
        var at = over.GetGlobalRect().Position + over.GetGlobalRect().Size * new Godot.Vector2(along, 0.5f);
        if (pressed is { } down) Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = at });
        else Input.ParseInputEvent(new InputEventMouseMotion { Position = at, ButtonMask = MouseButtonMask.Left });
        return true;
    }

    [Fact]
    public void AnItemIsDraggedToTheHotbarAndTheFieldOfViewSetWithItsSlider()
    {
        // The helpers look up the hotbar slot, the grid slot holding gravel, and the slider whose
        // sibling label reads "Field of view".
        ItemSlot Bar(int i) => Field<ItemSlot[]>(Find<InventoryScreen>(), "_bar")[i];
        ItemSlot? Gravel() => Field<GridContainer>(Find<InventoryScreen>(), "_grid").GetChildren().OfType<ItemSlot>().FirstOrDefault(s => s.Item == "gravel");
        HSlider Fov() => Find<PauseMenu>().FindChildren("*", "HSlider", true, false).OfType<HSlider>()
            .First(h => h.GetParent().GetChildren().OfType<Label>().Any(l => l.Text == "Field of view"));
        Play(
            () => Give("gravel", "2"),
            () => Carries("gravel") && Press(Key.Tab),
            () => Find<InventoryScreen>().IsOpen && Gravel() is { } from && Mouse(from, true) && Mouse(Bar(4), null),
            () => Mouse(Bar(4), null) && Mouse(Bar(4), false),
            () => Bar(4).Item == "gravel" && Press(Key.Tab),
            () => !Find<InventoryScreen>().IsOpen && Press(Key.Escape),
            () => Find<PauseMenu>().IsOpen && Find<PauseMenu>().FindChildren("*", "Button", true, false).OfType<Button>().First(b => b.Text == "Settings") is { } settings
                  && Mouse(settings, true) && Mouse(settings, false),
            // From 60 to 110 degrees: three quarters along is 97.5, on the slider's whole degrees 98.
            () => Fov().IsVisibleInTree() && Mouse(Fov(), true, 0.25f) && Mouse(Fov(), null, 0.75f) && Mouse(Fov(), false, 0.75f),
            () => Fov().Value == 98 && Fov().GetParent().GetChildren().OfType<Label>().Any(l => l.Text == "98°"));
    }

    [Fact]
    public void BackFromTheControlsPageLeavesTheControlWaitingForAKeyAsItWas()
    {
        // Shown finds a visible button by its text. KeyFor finds the visible button beside a given
        // label, the binding control.
        Button? Shown(string text) => Find<PauseMenu>().FindChildren("*", "Button", true, false).OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsVisibleInTree());
        Button? KeyFor(string label) => Find<PauseMenu>().FindChildren("*", "Button", true, false).OfType<Button>()
            .FirstOrDefault(b => b.IsVisibleInTree() && b.GetParent().GetChildren().OfType<Label>().Any(l => l.Text == label));
        bool ClickOn(Control? over) => over is not null && Mouse(over, true) && Mouse(over, false);
        // The forward key's text is recorded, then its control is clicked to make it wait for a
        // key. Back leaves the page while it is still waiting.
        string? forward = null;
        Play(
            () => Press(Key.Escape),
            () => Find<PauseMenu>().IsOpen && ClickOn(Shown("Controls")),
            () => KeyFor("Move forward") is { } key && (forward = key.Text) != null && ClickOn(key),
            () => KeyFor("Move forward")?.Text == "Press a key..." && ClickOn(Shown("Back")),
            () => Shown("Controls") is not null && Press(Key.K),
            () => ClickOn(Shown("Controls")),
            () => KeyFor("Move forward")?.Text == forward);
    }

    /// <summary>
    /// B opens the build menu, where the visible "Design your own" button is clicked. The catalog's
    /// private builder must then be in Designing mode.
    /// </summary>
    [Fact]
    public void DesignYourOwnIsPressedInTheBuildMenu() =>
        Play(
            () => Press(Key.B),
            () => Find<CatalogScreen>().FindChildren("*", "Button", true, false).OfType<Button>().FirstOrDefault(b => b.Text == "Design your own" && b.IsVisibleInTree()) is { } design
                  && Mouse(design, true) && Mouse(design, false),
            () => Field<Builder>(Find<CatalogScreen>(), "_builder").Mode == BuildMode.Designing);

    [Fact]
    public void ANoteIsWrittenInTheNotebookByTyping()
    {
        Button? Entry(string text) => Find<NotebookScreen>().FindChildren("*", "Button", true, false).OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsVisibleInTree());
        // N opens the notebook, then "Notes" and "New" are clicked. The visible text box is
        // clicked until it has focus.
        Play(
            () => Press(Key.N),
            () => Entry("Notes") is { } notes && Mouse(notes, true) && Mouse(notes, false),
            () => Entry("New") is { } make && Mouse(make, true) && Mouse(make, false),
            () => Find<NotebookScreen>().FindChildren("*", "TextEdit", true, false).OfType<TextEdit>().FirstOrDefault(t => t.IsVisibleInTree()) is { } text
                  && Mouse(text, true) && Mouse(text, false) && text.HasFocus(),
            () => "In a note".All(ch => Press((Key)char.ToUpper(ch), ch)),
            () => Client.Notebook.Notes.Any(n => n.Text == "In a note"));
    }

    [Fact]
    public void ABidAtATypedPriceIsClickedOntoTheStallsBookAboveTheCancelButtonOfAnEarlierOne()
    {
        // The server's private terrain generator gives the deposit box stand and the market stall
        // stands.
        var generator = Field<TerrainGenerator>(_server, "_generator");
        T? Shown<T>(Func<T, bool> which) where T : Control =>
            Find<EconomyPanel>().FindChildren("*", typeof(T).Name, true, false).OfType<T>().FirstOrDefault(c => c.IsVisibleInTree() && which(c));
        // The price field is the visible LineEdit whose placeholder is "30".
        LineEdit? Price() => Shown<LineEdit>(f => f.PlaceholderText == "30");
        bool Tp(BlockPos stand)
        {
            // Block coordinates become metres at a quarter metre into the block on X and Z, and
            // just above its floor. Block X 10 gives 5.25 m.
            _server.Type(FormattableString.Invariant($"tp Tester {stand.X * 0.5 + 0.25} {stand.Y * 0.5 + 0.01} {stand.Z * 0.5 + 0.25}"));
            return true;
        }
        // On the stand, E at a block of one of the keys nearby.
        bool Use(BlockPos stand, params string[] keys) =>
            Feet.X == stand.X && Feet.Z == stand.Z && (from dx in Enumerable.Range(-4, 9) from dy in Enumerable.Range(-2, 5) from dz in Enumerable.Range(-4, 9)
                                                      let p = Feet.Offset(dx, dy, dz)
                                                      where keys.Contains(Client.Blocks[Client.World.GetBlock(p)].Key) && Aim(p)
                                                      select p).Any() && Press(Key.E);
        bool ClickOn(Control? over) => over is not null && Mouse(over, true) && Mouse(over, false);
        Play(
            () => Give("block13", "0.05") && Tp(generator.BoxStand),
            () => Carries("block13") && Use(generator.BoxStand, "deposit_box", "deposit_box_casing"),
            () => ClickOn(Shown<Button>(b => b.Text == "Deposit all the Block-13 you carry")),
            () => Client.Economy?.BalanceMilligrams > 0 && Press(Key.Escape),
            () => Client.Economy is null && Tp(generator.MarketStalls[0].Stands[0]),
            () => Use(generator.MarketStalls[0].Stands[0], "market_stall"),
            () => ClickOn(Shown<Button>(b => b.Text == "Bid (buy)")),
            // The ticket wraps: its second line, with the price field and Bid (buy), sits above the bid's cancel button.
            () => Client.Economy!.Orders.Any(o => o.Bid) && ClickOn(Price()),
            () => Price()!.HasFocus() && Press(Key.End) && Press(Key.Backspace) && Press(Key.Backspace) && Press(Key.Key4, '4'),
            () => ClickOn(Shown<Button>(b => b.Text == "Bid (buy)")),
            () => Client.Economy!.Orders.Any(o => o.Bid && o.Price == 4 && o.Owner == "Tester"));
    }

    [Fact]
    public void TheKnappingPaneSaysWhyWhatIsClickedWontKnap()
    {
        // Holds the pane found in the last step, so its private labels can be read.
        var pane = (KnapPane)null!;
        Play(
            () => Give("gravel", "2"),
            () => Carries("gravel") && Press(Key.Tab),
            () =>
            {
                var slot = Field<GridContainer>(Find<InventoryScreen>(), "_grid").GetChildren().OfType<ItemSlot>().FirstOrDefault(s => s.Item == "gravel");
                // Calls the slot's input handler directly with a press, instead of a positioned
                // mouse event. The step is retried until the gravel slot exists.
                slot?._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
                return slot is not null;
            },
            () => (pane = Find<KnapPane>()).IsVisibleInTree()
                  && Field<Label>(pane, "_hint").Text == "Gravel are too small to knap: use a lump of stone."
                  && Field<Label>(pane, "_stone").Text == "—");
    }

    /// <summary>Clicks a carried item's slot in the open inventory.</summary>
    private bool Choose(string item)
    {
        // Like the knapping test, the press goes straight to the slot's _GuiInput. It returns
        // false, so the step retries, while the item is not yet in the grid.
        var slot = Field<GridContainer>(Find<InventoryScreen>(), "_grid").GetChildren().OfType<ItemSlot>().FirstOrDefault(s => s.Item == item);
        slot?._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        return slot is not null;
    }

    /// <summary>Presses the chosen item's button whose text starts so.</summary>
    private bool Pick(string text)
    {
        // Emits Pressed on the first detail button whose text starts with the given text. It
        // returns false while no such button exists.
        var button = Field<VBoxContainer>(Find<InventoryScreen>(), "_detailButtons").GetChildren().OfType<Button>().FirstOrDefault(b => b.Text.StartsWith(text));
        button?.EmitSignal(BaseButton.SignalName.Pressed);
        return button is not null;
    }

    [Fact]
    public void AHeadPutOnAHandleInThePackMakesAToolWhoseInspectOpensItsCard()
    {
        // The tool key built from the head, the haft and the wedge; the assembled tool should be
        // carried under this key.
        var tool = ItemRegistry.ToolKey("pick_head_hald", "haft_wood", "wedge_large_wood");
        Play(
            () => Give("pick_head_hald") && Give("haft_wood") && Give("wedge_large_wood"),
            () => Carries("wedge_large_wood") && Carries("haft_wood") && Carries("pick_head_hald") && Press(Key.Tab),
            () => Choose("pick_head_hald"),
            () => Pick(Client.Items["haft_wood"].Name),
            () => Carries(tool) && Choose(tool),
            () => Pick("Inspect"),
            () => Find<ToolInspectCard>().Visible && Field<ToolInspection?>(Find<ToolInspectCard>(), "_shown")?.Tool == tool);
    }

    [Fact]
    public void AHeadPutOnAHandleOnTheToolBenchsPutTogetherPageMakesAToolWhoseInspectOpensItsCard()
    {
        var tool = ItemRegistry.ToolKey("pick_head_hald", "haft_wood", "wedge_large_wood");
        BlockPos station = default;
        // The put-together page lives in the bench's private area, whose tab button at index 2
        // opens it.
        AssembleTab Page() => Field<AssembleTab>(Field<ToolBenchArea>(Find<BenchScreen>(), "_area"), "_assemble");
        Play(
            () => Give("granite_like", "100") && Give("pick_head_hald") && Give("haft_wood") && Give("wedge_large_wood"),
            () => Carries("granite_like") && Carries("wedge_large_wood") && Carries("haft_wood") && Carries("pick_head_hald"),
            () =>
            {
                station = Feet.Offset(2, 0, 0);
                Client.PlaceBlueprint("tool_bench", station, 0);
                return true;
            },
            () => Client.BuildSites.Count == 1,
            () => { Client.BuildAction(Client.BuildSites.Keys.Single(), BuildCommand.Take); return true; },
            () => Client.BuildSites.Count == 0 && Client.World.GetBlock(station) != 0 && Aim(station),
            () => Press(Key.E),
            () => Find<BenchScreen>().IsOpen && Field<Button[]>(Field<ToolBenchArea>(Find<BenchScreen>(), "_area"), "_tabButtons")[2]
                .EmitSignal(BaseButton.SignalName.Pressed) == Error.Ok,
            () => { Page().Put("pick_head_hald"); Page().Put("haft_wood"); return true; },
            () => Page().FastenedWith == "wedge",
            () => !Field<Button>(Page(), "_put").Disabled && Field<Button>(Page(), "_put").EmitSignal(BaseButton.SignalName.Pressed) == Error.Ok,
            () => Carries(tool) && !Carries("haft_wood") && Press(Key.Escape),
            () => !Find<BenchScreen>().IsOpen && Press(Key.Tab),
            () => Choose(tool),
            () => Pick("Inspect"),
            () => Find<ToolInspectCard>().Visible && Field<ToolInspection?>(Find<ToolInspectCard>(), "_shown")?.Tool == tool);
    }

    [Fact]
    public void TheAimHintSaysToLiftTheLatchOfALatchedDoorAndOnlyToOpenAGateOnRunners()
    {
        // Every piece here goes on one wall slot, and the gate runs on a track slot.
        const PieceSlot wall = PieceSlot.WallLowX, track = PieceSlot.AlongZLowXLowY;
        BlockPos gate = default, door = default;
        // CanSet returns null when the piece may be set there.
        bool Settable(BlockPos p, PieceSlot slot, string part) => PieceRules.CanSet(Client.World, p, new Piece(slot, part), Client.Items) is null;
        // Looks at the block's low-X face, where the wall slot is, and succeeds only when that
        // piece is aimed.
        bool AimAt(BlockPos p) { Player.LookAt(new Vector3(p.X, p.Y + 0.5f, p.Z + 0.5f) * 0.5f); return Player.AimedPiece == (p, wall); }
        string Hint() => Field<Label>(Find<Hud>(), "_hint").Text;
        Play(
            () => Give("board_wood", FormattableString.Invariant($"{3 * Client.Items["board_wood"].UnitKg}"))
                  && Give("rod_wood", FormattableString.Invariant($"{2 * Client.Items["rod_wood"].UnitKg}")) && Give("runner") && Give("hinge") && Give("latch"),
            () => Carries("board_wood") && Carries("rod_wood") && Carries("runner") && Carries("hinge") && Carries("latch"),
            () =>
            {
                // A gate over a rod track that runs on into the next space, and two spaces on a door held by the board past its post.
                gate = (from dx in Enumerable.Range(2, 2) from dz in Enumerable.Range(-4, 6) let p = Feet.Offset(dx, 0, dz)
                        where Enumerable.Range(0, 4).All(i => Settable(p.Offset(0, 0, i), wall, "board_wood"))
                              && Settable(p, track, "rod_wood") && Settable(p.Offset(0, 0, 1), track, "rod_wood")
                        orderby dx * dx + dz * dz select p).First();
                door = gate.Offset(0, 0, 2);
                // Rods go on the gate's two spaces; boards go on the gate and on the door's two
                // spaces.
                foreach (var p in new[] { gate, gate.Offset(0, 0, 1) }) Client.SetPiece("rod_wood", p, track);
                foreach (var p in new[] { gate, door, door.Offset(0, 0, 1) }) Client.SetPiece("board_wood", p, wall);
                return true;
            },
            () => Client.World.PiecesAt(door.Offset(0, 0, 1))?.At(wall) is not null,
            () =>
            {
                // The runner's way and the hinge's edge are chosen by index from the slot tables.
                Client.SetPiece("runner", gate, wall, PieceSlots.WaysOf(0).ToList().IndexOf(5));
                Client.SetPiece("hinge", door, wall, PieceSlots.EdgesOf(0).ToList().IndexOf(PieceSlots.EdgeOf(0, 5)!.Value));
                Client.SetPiece("latch", door, wall);
                return true;
            },
            () => Leaves.Of(Client.World, gate, wall) is { Slides: true } && Leaves.Of(Client.World, door, wall) is { Latched: true } && AimAt(door),
            () => Hint().StartsWith("E: lift the latch and open it") && AimAt(gate),
            () => Hint().StartsWith("E: open it"));
    }

    [Fact]
    public void TheItemAndTextureChecksRunToTheirEndAndQuit()
    {
        // Both checks run with a done test that never holds, so each program must finish by itself
        // with 0. Its output must contain no "Exception".
        foreach (var check in new[] { "--item-check", "--texture-tones" })
        {
            var (exit, output) = Run(_ => false, check);
            Assert.Equal(0, exit);
            Assert.DoesNotContain("Exception", output);
        }
    }
}
