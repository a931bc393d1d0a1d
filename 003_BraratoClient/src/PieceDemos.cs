using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

/// <summary>
/// Narrated walks through what the pieces do, each one a queue of timed steps.
///
/// <c>--demo pieces</c> builds house A by hand: joists, a floor and boards for a wall, a sign on
/// the wall, a post and a sloping roof, a door hung on a hinge with a latch and a lock, and a
/// sconce with a torch in it.
///
/// <c>--demo catalog</c> shows the catalog screen, builds a door from it on house B, and copies
/// house A as a design.
///
/// <c>--demo ghosts</c> marks out a wall three times over, each on the one below, then finishes
/// the top two first and the lowest last.
///
/// Anything else walks round the construction yard the server sets up (<c>c1yard</c>). Every demo
/// but the ghosts needs the yard where the player stands, laid out by <c>ConstructionYardPlan</c>
/// from the player's feet and yaw.
/// </summary>
public sealed class PieceDemos
{
    private const string Board = "board_wood";
    private const string Beam = "beam_wood";

    private const float Size = 0.5f; // metres per cell

    private readonly GameClient _client;
    private readonly PlayerController _player;
    private readonly LockCard _lockCard;
    private readonly SignCard _signCard;
    private readonly LeafSwings _swings;
    private readonly SceneTree _tree;
    private readonly double _holdSeconds;
    private readonly string? _screenshot;

    /// <summary>
    /// The build menu the catalog and ghost demos open, if the game shows one.
    /// </summary>
    public BuildMenu? Build { get; init; }

    public PieceDemos(GameClient client, PlayerController player, LockCard lockCard, SignCard signCard, LeafSwings swings, SceneTree tree, double holdSeconds, string? screenshot)
    {
        _client = client;
        _player = player;
        _lockCard = lockCard;
        _signCard = signCard;
        _swings = swings;
        _tree = tree;
        _holdSeconds = holdSeconds;
        _screenshot = screenshot;
    }

    private void Catalog(ConstructionYardPlan plan)
    {
        if (Build is not { } build)
        {
            GD.PrintErr("Demo: no build menu to show.");
            return;
        }

        if (!Carries(Board) || !Carries("hinge") || !Carries("lock"))
        {
            GD.PrintErr($"Demo: the parts aren't carried (type \"c1parts {_client.Name}\" at the server).");
            return;
        }

        GD.Print("Demo: the catalog screen, a door built from it on house B, and house A copied as a design.");

        // The screen remembers what you choose between sittings. Starting from nothing keeps the
        // frames the same every time.
        CatalogFavourites.KeptOnDisk = false;

        var catalog = build.Catalog;

        // Round to house B, looking at where its door goes, and open the screen.
        WalkTo(plan.At(1, -2, 0));
        WalkTo(plan.At(1, -9, 0));
        WalkTo(plan.HouseBStand);
        Step(() => LookAt(Centre(plan.At(5, -6, 1))), 0.4);
        Step(() => OpenCatalog(build), 1.2);

        // Every category of the catalog, one frame each.
        foreach (var category in _client.Catalog.Families.Categories)
        {
            Step(() => catalog.ChooseList(category), 0.5);
            Shot($"list-{category.ToLowerInvariant()}");
        }

        Step(() => catalog.Search("door"), 0.6);
        Shot("search-door");

        Step(() => catalog.OnlyBuildable(true), 0.6);
        Shot("can-build");
        Step(() => catalog.Choose("Ledged door"), 0.8);
        Shot("ledged-door");

        // Two leaves wide, and a lock on it.
        Step(() =>
        {
            catalog.Set("width", "2");
            catalog.Set("lock", "yes");
        }, 0.8);
        Shot("door-settings");

        string? placed = null;
        Step(() =>
        {
            // Build clears what's chosen, so Working would no longer give this door's key after
            // it.
            placed = catalog.Working; // Build sends and closes the screen, so the key is read first.
            catalog.Build();
            _player.CaptureMouse(true);
        }, 0.3);

        // Looking at the empty middle of the doorway puts the ghost where the door goes.
        Step(() => LookAt(Centre(plan.At(5, -8, 0)) + new Vector3(0f, 0.249f, 0f)), 0.8);
        Shot("door-ghost");
        Step(() =>
        {
            if (_player.PlaceTarget is { } target)
            {
                _player.Builder.Place(target.Before, _player.Yaw);
            }
        }, 0.6);
        Await(() => Site(placed) is not null, "the door to be marked out", 5.0);
        Step(() => LookAt(Centre(plan.At(5, -8, 2))), 0.4);
        Shot("door-site");

        // The card the game shows for the marked out site.
        Step(() =>
        {
            if (Site(placed) is { } found)
            {
                build.OpenSitePanel(found.Id);
                _player.CaptureMouse(false);
            }
        }, 0.8);
        Shot("site-card");

        // Build it.
        Step(() =>
        {
            if (Site(placed) is { } found)
            {
                _client.BuildAction(found.Id, BuildCommand.Build);
            }
        }, 0.5);
        Await(() => Site(placed) is null, "the door to be built", 10.0);
        Step(() => _player.CloseBuildPanels(), 0.3);

        WalkTo(plan.At(5, -12, 0));
        Shot("door-built", () => LookAt(Centre(plan.At(5, -8, 2))));

        // The rest of the catalog: a ridge beam with two wide roofs on it.
        Step(() =>
        {
            OpenCatalog(build);
            catalog.OnlyBuildable(false);
            catalog.ChooseList("Structure");
        }, 0.6);
        Step(() => catalog.Choose("Wide roof on a ridge beam"), 0.8);
        Shot("roof-preview");

        // A moment later, for the preview turned.
        Step(() => { }, 1.5);
        Shot("roof-preview-turned");

        // And a sconce from the Light list.
        Step(() => catalog.ChooseList("Light"), 0.4);
        Step(() => catalog.Choose("Torch sconce"), 0.8);
        Shot("sconce-preview");

        // Done looking: the screen clears and the cursor comes back for the rest of the demo.
        Step(() => _player.CloseBuildPanels(), 0.3);

        // The rest needs house A, which only the server's "ready" yard command builds. Without it
        // the demo holds its last frame and stops.
        if (_client.World.PiecesAt(plan.DoorHome.Item1) is null)
        {
            GD.Print($"Demo: house A isn't built (type \"c1yard {_client.Name} ready\" to copy it), so the demo ends here.");
            Step(() => { }, _holdSeconds);
            return;
        }

        WalkTo(plan.At(1, -9, 0));
        WalkTo(plan.At(1, -2, 0));

        // Copy house A from outside its wall.
        Step(() =>
        {
            // Copying mode starts before CopyAt marks the piece to copy from.
            _player.Builder.StartCopying();
            LookAt(Centre(plan.At(3, 1, 2)));
        }, 0.6);
        Step(() => _player.Builder.CopyAt(plan.At(3, 1, 2), PieceSlots.Panel(plan.LaneLow)), 0.8);
        Shot("copy-house");

        // The copy's save dialog, as pressing Save on the copy opens it.
        Step(() =>
        {
            if (_player.Builder.Copied is { } copied)
            {
                // Stop is handed to the dialog as what runs on closing it.
                build.OpenSaveDialog(() => copied.Pieces, "Test house", "Structure", _player.Builder.Stop);
            }
        }, 0.8);
        Shot("save-dialog");

        // Saved as a design, which comes back as a design key in the inventory.
        int designs = 0;
        Step(() =>
        {
            // The count is taken when this step runs, just before the save. Any design added
            // earlier doesn't satisfy the wait.
            designs = _client.Designs.Count;
            build.DemoSave("Test house", "Structure");
        }, 0.5);
        Await(
            () => _client.Designs.Count > designs && _client.Inventory.Any(e => BlueprintCatalog.IsDesignKey(e.Item1)),
            "the design to be saved",
            8.0
        );

        // ...and listed back under My designs.
        Step(() =>
        {
            OpenCatalog(build);
            catalog.ChooseList("My designs");
        }, 0.6);
        Step(() => catalog.Choose("Test house"), 1.0);
        Shot("my-designs");

        // The design's ghost, held up somewhere else in the yard.
        Step(() =>
        {
            catalog.Build();
            _player.CaptureMouse(true);
        }, 0.3);
        WalkTo(plan.At(11, -2, 0));
        WalkTo(plan.At(15, -8, 0));
        Step(() => LookAt(Centre(plan.At(19, -6, -1)) + new Vector3(0f, 0.249f, 0f)), 1.0);
        Shot("test-house-ghost");
        Step(() => _player.Builder.Stop(), _holdSeconds);
    }

    private void OpenCatalog(BuildMenu build)
    {
        build.OpenMenu();
        _player.CaptureMouse(false);
    }

    /// <summary>Your own marked out site of this blueprint, if there is one.</summary>
    private BuildSiteMessage? Site(string? key) => key is null
        ? null
        : _client.BuildSites.Values.FirstOrDefault(s => s.Blueprint == key && string.Equals(s.Owner, _client.Name, StringComparison.OrdinalIgnoreCase));

    private void ByHand(ConstructionYardPlan plan)
    {
        if (!Carries(Board) || !Carries(Beam) || !Carries("hinge") || !Carries("lamp_fitting"))
        {
            GD.PrintErr($"Demo: the parts aren't carried (type \"c1parts {_client.Name}\" at the server).");
            return;
        }

        GD.Print("Demo: building house A by hand: joists, floor, walls, a post, a slope, a door and a sconce.");

        int laneHigh = plan.LaneHigh;
        int columnLow = plan.ColumnLow;
        int columnHigh = plan.ColumnHigh;
        int laneLow = plan.LaneLow;

        // The joists' way follows whether the plan's high lane is on the high side.
        int high = PieceSlots.IsHigh(laneHigh) ? 1 : 0;

        // The joists, each looked at from the cell beside it.
        WalkTo(plan.At(5, -1, 0));
        Step(() => _player.Hotbar.Hold(Beam), 0.3);
        Step(() => Look(plan.At(5, 3, 0)), 0.4);
        // Lanes 4 to 7, at columns 2 and 4. Each is aimed at from the column beside it.
        foreach (int lane in Enumerable.Range(4, 4))
        {
            foreach (int column in new[] { 2, 4 })
            {
                Set(Beam, plan.At(lane, column, 0), Edge(3, columnLow), high, plan.At(lane, column + 1, 0));
            }
        }

        Shot("joists", () => Look(plan.At(5, 3, 0)));

        // The floor.
        Step(() => _player.Hotbar.Hold(Board), 0.3);
        Step(() => LookAt(Centre(plan.At(4, 1, 0)) + new Vector3(0f, 0.24f, 0f)), 0.6);
        Shot("floor-ghost");
        // Columns 1 to 6 by lanes 3 to 8: 36 boards, each with its own 0.22 s step.
        foreach (int column in Enumerable.Range(1, 6))
        {
            foreach (int lane in Enumerable.Range(3, 6))
            {
                Set(Board, plan.At(lane, column, 1), PieceSlots.Panel(2));
            }
        }

        Shot("floor", () => Look(plan.At(5, 4, 1)));

        // A wall across the back: a ghost first, and then the wall.
        Step(() => LookAt(Centre(plan.At(4, 1, 1)) + Down(0.22) + Along(laneLow, 0.22)), 0.6);
        Shot("wall-ghost");
        foreach (int column in Enumerable.Range(1, 4))
        {
            // Lanes 5 and 6 are left open for the doorway. The door's boards fill them further on.
            foreach (int lane in new[] { 3, 4, 7, 8 })
            {
                Set(Board, plan.At(lane, 1, column), PieceSlots.Panel(laneLow));
            }
        }

        // A sign on the wall, with what's written on it.
        Shot("walls", () => LookAt(Centre(plan.At(5, 2, 2))));
        var signSpace = plan.At(3, 1, 3);
        Step(() => _player.OpenSignCard(signSpace, PieceSlots.Panel(laneLow)), 0.6);
        Shot("sign-card");
        Step(() => _signCard.Demo(new[] { "HOUSE A", "BUILT BY HAND" }), 0.8);
        Shot("sign", () => LookAt(Centre(signSpace)));

        // A post, with a sloping roof set crouched beside it.
        Step(() => _player.Hotbar.Hold(Beam), 0.3);
        Set(Beam, plan.At(6, 4, 1), PieceSlot.UprightHighXHighZ, 1);
        Step(() =>
        {
            _player.Hotbar.Hold(Board);
            _player.Crouch(true);
        }, 0.6);
        Step(() => LookAt(Centre(plan.At(5, 4, 1)) + Down(0.24)), 0.6);
        Shot("slope-ghost");
        // Set crouched, for the slope's lower aim.
        Set(Board, plan.At(5, 4, 1), PieceSlots.SlopeToward(laneHigh));
        Step(() => _player.Crouch(false), 0.5);
        Shot("post-and-slope", () => LookAt(Centre(plan.At(5, 4, 1))));

        // The beams either side of the doorway, and one across the top of it.
        Step(() => _player.Hotbar.Hold(Beam), 0.3);
        foreach (int lane in new[] { 1, 3 })
        {
            Set(Beam, plan.At(5, 1, lane), Edge(laneLow, columnLow), 1);
            Set(Beam, plan.At(6, 1, lane), Edge(laneLow, columnHigh), 1);
        }

        // The lintel's way follows whether the high column is on the high side.
        Set(Beam, plan.At(5, 1, 5), Edge(laneLow, 2), PieceSlots.IsHigh(columnHigh) ? 1 : 0);

        // The door's boards, standing between the beams.
        Step(() => _player.Hotbar.Hold(Board), 0.3);
        foreach (int column in Enumerable.Range(1, 4))
        {
            foreach (int lane in new[] { 5, 6 })
            {
                Set(Board, plan.At(lane, 1, column), PieceSlots.Panel(laneLow));
            }
        }

        // The hinge goes on the door's edge.
        var home = plan.At(5, 1, 1);
        var face = PieceSlots.Panel(laneLow);
        // The hinge takes the index of this edge among the panel's edges. An edge not in that list
        // would give -1.
        int edge = PieceSlots.EdgesOf(laneLow).ToList().IndexOf(Edge(laneLow, columnLow));

        Step(() => _player.Hotbar.Hold("hinge"), 0.3);
        Step(() => LookAt(Centre(home) + Along(columnLow, 0.11) + Along(laneLow, 0.25)), 0.6);
        Shot("hinge-edge");
        Step(() => _client.SetPiece("hinge", home, face, edge), 0.6);

        // Then the latch and the lock.
        foreach (string fitting in new[] { "latch", "lock" })
        {
            Step(() => _player.Hotbar.Hold(fitting), 0.3);
            // The latch and lock both go on edge 0 of the door panel, the hinge having taken its
            // own edge.
            Step(() => _client.SetPiece(fitting, home, face, 0), 0.5);
        }

        Shot("door", () => LookAt(Centre(plan.At(5, 1, 2)) + Along(columnHigh, 0.25)));

        Step(() => _client.PieceOwner(home, face), 0.8);
        Shot("lock-card");

        // The card naming who the lock is from.
        Step(() => _lockCard.Demo("Bob"), 0.8);
        Shot("lock-card-named");
        Step(_lockCard.Close, 0.2);

        // Opening the door: it swings, and the next steps wait for it to stop.
        Step(() => _client.TakePiece(home, face), 0.25);
        Shot("door-swinging");
        // The first frame catches the door mid-swing. The pause and the wait then let the swing
        // finish before the next view.
        Step(() => { }, 0.6);
        Await(() => !_swings.Busy, "the door to swing open", 5.0);
        Shot("door-open", () => LookAt(Centre(plan.At(5, 2, 2))));

        // A sconce, with a torch in it.
        var sconce = plan.At(4, 0, 3);
        var slot = PieceSlots.Fitting(laneHigh);
        Step(() => _player.Hotbar.Hold("lamp_fitting"), 0.3);
        Step(() => LookAt(Centre(sconce) + Along(laneHigh, 0.24)), 0.6);
        Shot("sconce-ghost");
        Step(() => _client.SetPiece("lamp_fitting", sconce, slot, 0), 0.5);
        Step(() => _player.Hotbar.Hold("torch"), 0.3);
        Step(() => _client.SetPiece("torch", sconce, slot, 0), 0.8);
        Shot("sconce", () => LookAt(Centre(sconce)));

        Step(() => LookAt(Centre(plan.At(5, 3, 2))), _holdSeconds);
    }

    private void Yard(ConstructionYardPlan plan)
    {
        // The yard is the server's: without house A's door there's nothing set up to walk round.
        if (_client.World.PiecesAt(plan.DoorHome.Item1) is null)
        {
            GD.PrintErr($"Demo: the yard isn't set up (type \"c1yard {_client.Name} ready\" at the server first).");
            return;
        }

        GD.Print("Demo: walking round the construction yard.");

        var (home, face) = plan.DoorHome;

        WalkTo(plan.At(5, -2, 0));
        Shot("house", () => LookAt(Centre(plan.At(5, 3, 4))));

        // The door, opened from its step.
        WalkTo(plan.DoorStand);
        Step(() => LookAt(Centre(plan.At(5, 1, 2))), 0.4);
        Step(() => _client.TakePiece(home, face), 0.25);
        Shot("door-swinging");
        Step(() => { }, 0.6);
        Await(() => !_swings.Busy, "the door to swing open", 5.0);
        Shot("door-open", () => LookAt(Centre(plan.At(5, 3, 2))));

        WalkTo(plan.At(6, 2, 1));
        Shot("inside", () => LookAt(Centre(plan.At(6, 5, 3))));

        // Out round the side.
        WalkTo(plan.At(5, -1, 0));
        WalkTo(plan.At(11, 0, 0));
        WalkTo(plan.At(12, 3, 0));
        Shot("window-and-roof", () => LookAt(Centre(plan.At(8, 3, 5))));
        WalkTo(plan.At(9, 6, 0));
        Shot("lamp-post-and-fence", () => LookAt(Centre(plan.At(12, 8, 4))));

        // The gate, opened the same way as the door.
        var (gate, gateFace) = plan.GateHome;
        WalkTo(plan.At(13, 6, 0));
        WalkTo(plan.At(14, 7, 0));
        Step(() => LookAt(Centre(plan.At(12, 9, 1))), 0.4);
        Step(() => _client.TakePiece(gate, gateFace), 0.8);
        // Unlike the door, no mid-swing frame: the 0.8 s step is followed straight by the wait.
        Await(() => !_swings.Busy, "the gate to swing open", 5.0);
        Shot("gate-open", () => LookAt(Centre(plan.At(12, 8, 1))));

        WalkTo(plan.At(11, 0, 0));
        WalkTo(plan.At(-1, 0, 0));
        Shot("stairs", () => LookAt(Centre(plan.At(0, 4, 2))));

        // To the ramp's foot, and the light cart standing there.
        WalkTo(plan.At(2, -2, 0));
        WalkTo(plan.At(2, -11, 0));
        WalkTo(plan.RampStand);
        Step(() => LookAt(Centre(plan.At(8, -11, 1))), 0.5);

        Step(() => _player.Grab(), 0.5);
        Await(() => _client.HeldBody is not null, "to take hold of the light cart", 5.0);

        // Pushed up the ramp until it's moved far enough from where it was taken hold of.
        Vector3? anchor = null;
        // The start point is read only after the hold is confirmed, so the distance is measured
        // from where the cart was taken.
        Step(() => anchor = _client.HeldBody is { } body && _client.PoseAt(body, _client.PredictedTick) is { } pose ? pose.Item1 : null, 0.1);
        // Yaw pointing along the plan's Along, using the same convention as Ghosts, where yaw 0
        // faces -Z.
        float along = MathF.Atan2(-plan.Along.Item1, -plan.Along.Item2);
        // Nudged every 0.3 s for up to 25 s, until the cart is 2.1 m across the ground from where
        // it was first held.
        Await(() => _client.HeldBody is { } body && anchor is { } from && _client.PoseAt(body, _client.PredictedTick) is { } after && Level(after.Item1 - from) >= 2.1f, "the light cart to be pushed up the ramp", 25.0, () =>
        {
            _player.Face(along, Mathf.DegToRad(-15f));
            _player.Nudge(0.35);
        }, every: 0.3);
        Shot("cart-on-ramp", () => LookAt(Centre(plan.At(13, -11, 2))));

        // Then the same cart let go, and watched as it rolls.
        int? cart = null;
        Step(() =>
        {
            // The id is kept before letting go, so the next frame can still find the cart to look
            // at.
            cart = _client.HeldBody;
            _player.Grab();
        }, 1.2);
        Shot("cart-rolling-back", () =>
        {
            if (cart is int body && _client.PoseAt(body, _client.PredictedTick) is { } pose)
            {
                LookAt(pose.Item1 + new Vector3(0f, 0.3f, 0f));
            }
        });

        // The ledge, and then its post taken out.
        WalkTo(plan.At(12, -6, 0));
        WalkTo(plan.LedgeStand);
        Shot("ledge", () => LookAt(Centre(plan.At(24, -8, 2))));
        var (post, postSlot) = plan.LedgePost;
        Step(() => LookAt(Centre(post)), 0.4);
        // Taking the post out drops the ledge it holds, shown in the next frame.
        Step(() => _client.TakePiece(post, postSlot), 1.2);
        Shot("ledge-fallen", () => LookAt(Centre(plan.At(24, -8, 1))));

        // The deck cart, taken hold of and pulled back.
        WalkTo(plan.At(18, 0, 0));
        WalkTo(plan.DeckStand);
        Step(() => LookAt(Centre(plan.At(20, 3, 1))), 0.5);
        Step(() => _player.Grab(), 0.5);
        Await(() => _client.HeldBody is not null, "to take hold of the deck cart", 5.0);
        Step(() => _player.WalkBack(1.2), 1.5);
        Shot("deck-cart", () => LookAt(Centre(plan.At(19, 3, 1))));

        Step(() => _player.Grab(), _holdSeconds);
    }

    /// <summary>Set a piece and hold still a moment, for its build message and reply to come back.</summary>
    private void Set(string item, BlockPos space, PieceSlot slot, int way = 0, BlockPos? look = null) => Step(() =>
    {
        // Looking at the cell it fills, or at the one given instead.
        LookAt(Centre(look ?? space));
        _client.SetPiece(item, space, slot, way);
    }, 0.22);

    /// <summary>Name the next frame and take it.</summary>
    private void Shot(string name, Action? first = null)
    {
        if (first is not null)
        {
            // The extra 0.6 s lets the camera settle on the new view before the frame is taken.
            Step(first, 0.6);
        }

        Step(() =>
        {
            if (_screenshot is null)
            {
                return;
            }

            // Frames are numbered in the order taken, e.g. screenshot "out/demo.png" and the third
            // shot "door" give "out/demo-03-door.png". The counter only moves when a path is
            // given. Past 99 the number runs to three digits.
            string path = string.Format(
                CultureInfo.InvariantCulture,
                "{0}-{1:00}-{2}.png",
                Path.ChangeExtension(_screenshot, null),
                ++_shots,
                name
            );
            _player.GetViewport().GetTexture().GetImage().SavePng(path);
            GD.Print($"Demo: saved {Path.GetFileName(path)}.");
        }, 0.3);
    }

    /// <summary>
    /// The two faces must share an edge. Otherwise EdgeOf gives null and .Value throws.
    /// </summary>
    private PieceSlot Edge(int a, int b) => PieceSlots.EdgeOf(a, b)!.Value;

    private bool Carries(string item) => _client.Inventory.Any(e => e.Item1 == item);

    /// <summary>Look at the middle of a cell.</summary>
    private void Look(BlockPos space) => LookAt(Centre(space));

    private void LookAt(Vector3 at) => _player.LookAt(at);

    private void WalkTo(BlockPos space) => Step(() => _player.WalkTo(Centre(space), false), 0.2);

    /// <summary>The middle of a cell, in metres.</summary>
    private static Vector3 Centre(BlockPos space) => new Vector3(space.X + 0.5f, space.Y + 0.5f, space.Z + 0.5f) * Size;

    /// <summary>Straight down, for a frame just under a cell.</summary>
    private static Vector3 Down(double metres) => new(0f, (float)-metres, 0f);

    /// <summary>From the middle of a cell toward one of its faces.</summary>
    private static Vector3 Along(int face, double metres)
    {
        // The face is an index into Directions and must be in its range.
        var (x, y, z) = PieceSlots.Directions[face];

        return new Vector3(x, y, z) * (float)metres;
    }

    /// <summary>How far a place moved in the ground plane, in metres.</summary>
    private static float Level(Vector3 v) => MathF.Sqrt(v.X * v.X + v.Z * v.Z);

    // The step queue, timer driven like the rest of the dev paths.

    private readonly Queue<(Action Action, double Wait)> _steps = new();

    private Func<bool>? _until;
    private string _waitingFor = "";
    private double _giveUpAt;
    private int _shots;
    private Action? _meanwhile;
    private double _every;
    private double _nextMeanwhile;

    /// <summary>
    /// Steps only queue here; nothing runs until Run starts the queue. Lambdas read their captured
    /// locals when they run, so a value one step stores (a site key, an id, a count) is there for
    /// the steps after it.
    /// </summary>
    private void Step(Action action, double wait) => _steps.Enqueue((action, wait));

    /// <summary>
    /// Hold up the next step until <paramref name="done"/> says so, but give up after
    /// <paramref name="seconds"/>. For the steps that are only a wait on an answer with no fixed
    /// time about it. While waiting, <paramref name="meanwhile"/> runs every
    /// <paramref name="every"/> seconds.
    /// </summary>
    private void Await(
        Func<bool> done,
        string what,
        double seconds,
        Action? meanwhile = null,
        double every = 0.5
    ) => Step(
        () =>
        {
            // Await's own step only arms the wait. WhenStill does the polling, every 0.1 s, until
            // done() holds or the deadline passes. When done() is already true nothing is armed
            // and the queue goes straight on.
            if (!done())
            {
                GD.Print($"Demo: waiting for {what}.");
                (_until, _waitingFor, _giveUpAt, _meanwhile, _every, _nextMeanwhile) =
                    (done, what, Time.GetTicksMsec() / 1000.0 + seconds, meanwhile, every, 0d);
            }
        },
        0.1
    );

    public bool Busy { get; private set; }

    /// <summary>Start the walk described at the top of the class.</summary>
    public void Run(string demo)
    {
        // The ghosts need no yard: they go down wherever the player stands.
        if (demo == "ghosts")
        {
            Ghosts();

            if (_steps.Count > 0)
            {
                Busy = true;
                Next();
            }

            return;
        }

        var start = _player.FeetPosition;
        // Nudged 1 cm up, so feet resting exactly on a cell's floor don't fall on the cell
        // boundary.
        var plan = ConstructionYardPlan.Ahead(BlockPos.FromMeters(start.X, start.Y + 0.01f, start.Z), _player.Yaw);

        // The yard is laid on dry stone: without it, none of these demos would show anything.
        if (_client.Blocks[_client.World.GetBlock(plan.At(3, 1, 0))].Key != "dry_stone")
        {
            GD.PrintErr($"Demo: no construction yard here. Stand where its near corner goes, type \"c1yard {_client.Name}\" (and \"c1parts {_client.Name}\") at the server, and start the game with the --yaw it says.");

            return;
        }

        if (demo == "pieces")
        {
            ByHand(plan);
        }
        else if (demo == "catalog")
        {
            Catalog(plan);
        }
        else
        {
            Yard(plan);
        }

        // Every check that fails returns before queuing anything, so Busy is only set when there
        // are steps to run.
        if (_steps.Count > 0)
        {
            Busy = true;
            Next();
        }
    }

    /// <summary>
    /// Runs one queued step, then waits out its own time, then any scripted walk, then any answer
    /// being awaited, before calling itself for the next. An empty queue ends the demo and clears
    /// Busy.
    /// </summary>
    private void Next()
    {
        if (!_steps.TryDequeue(out var next))
        {
            Busy = false;

            return;
        }

        next.Action();

        // Wait out the step's own time, then any scripted walk still running, then any answer
        // being awaited, before going on to the next step.
        void WhenStill()
        {
            if (_player.IsRunningScript)
            {
                // processAlways timers keep counting while the scene tree is paused, so the demo
                // isn't held up by a paused game.
                _tree.CreateTimer(0.1, processAlways: true).Timeout += WhenStill;

                return;
            }

            if (_until is { } done && !done())
            {
                double now = Time.GetTicksMsec() / 1000.0;

                // Giving up drops every step still queued, so later steps that count on this
                // answer never run against a world without it.
                if (now >= _giveUpAt)
                {
                    GD.PrintErr($"Demo: gave up waiting for {_waitingFor}.");
                    _until = null;
                    Busy = false;
                    _steps.Clear();

                    return;
                }

                // _nextMeanwhile starts at 0, so meanwhile runs on the first poll and then every
                // _every seconds.
                if (_meanwhile is { } meanwhile && now >= _nextMeanwhile)
                {
                    meanwhile();
                    _nextMeanwhile = now + _every;
                }

                _tree.CreateTimer(0.1, processAlways: true).Timeout += WhenStill;

                return;
            }

            _until = null;
            Next();
        }

        _tree.CreateTimer(next.Wait, processAlways: true).Timeout += WhenStill;
    }

    private void Ghosts()
    {
        if (!Carries(Board) || !Carries("pin_10mm_wood"))
        {
            GD.PrintErr($"Demo: the parts aren't carried (type \"c1parts {_client.Name}\" at the server).");
            return;
        }

        if (Build is not { } build)
        {
            GD.PrintErr("Demo: no build menu to show.");
            return;
        }

        GD.Print("Demo: ghosts on ghosts: three walls marked out each on the one below, the top two filled first, then the lowest.");

        string wall = CatalogKey.Format(_client.Catalog.Families.Family("wall"), new Dictionary<string, string> { ["height"] = "1" });

        // The lowest one goes down on the ground a few metres ahead.
        var feet = _player.FeetPosition;
        var forward = new Vector3(-MathF.Sin(_player.Yaw), 0f, -MathF.Cos(_player.Yaw));
        var sites = new List<int>();

        Step(() =>
        {
            _player.Builder.StartPlacing(wall);
            // Aims 3 m ahead and 0.1 m (a fifth of a cell) below the feet, so the hit lands on the
            // ground there.
            LookAt(feet + forward * 3f + new Vector3(0f, -(float)Size / 5, 0f));
        }, 0.8);
        Shot("placing-on-ground");
        Step(() =>
        {
            if (_player.PlaceTarget is { } target)
            {
                _player.Builder.Place(target.Before, _player.Yaw);
            }
        }, 0.4);
        // The counts assume none of your own sites of this wall exist beforehand. One left over
        // keeps the count off 1 and the wait gives up.
        Await(() => Mine(wall).Count == 1, "the lowest wall to be marked out", 5.0);
        Step(() => sites.Add(Mine(wall)[0].Id), 0.1);

        // The other two, each marked out at the same spot one level up.
        foreach (int up in new[] { 1, 2 })
        {
            Step(() =>
            {
                _player.Builder.StartPlacing(wall);

                // Framed on the top of the highest piece of the wall below.
                if (_client.BuildSites.GetValueOrDefault(sites[^1]) is { } below && _client.FindBlueprint(below.Blueprint) is { } lowerBlueprint)
                {
                    // Only the highest piece and its first box are used. The aim point is 1 cm
                    // under that box's top face, so it lands on the lower wall's top.
                    var ahead = CatalogGhosts.Pieces(lowerBlueprint, below.Origin, (int)below.Turns).MaxBy(g => g.Space.Y)!;
                    var (low, high) = PieceGeometry.Boxes(ahead.Space, ahead.Piece, _client.Items)[0];
                    LookAt(new Vector3((low.X + high.X) / 2, high.Y - 0.01f, (low.Z + high.Z) / 2));
                }
            }, 0.8);
            Shot(up == 1 ? "placing-on-a-ghost" : "placing-on-two-ghosts");
            Step(() =>
            {
                _player.Builder.Stop();

                if (_client.BuildSites.GetValueOrDefault(sites[0]) is { } site)
                {
                    // The wall is placed straight from the lowest site's origin, raised by up
                    // levels and given the same turns. The stack lines up whatever the aim above
                    // hit, and that aim is only for the frame.
                    _client.PlaceBlueprint(wall, site.Origin.Offset(0, up, 0), (int)site.Turns);
                }
            }, 0.4);
            Await(() => Mine(wall).Count == up + 1, "a wall to be marked out on the one below", 5.0);
            // Takes the one site id not yet recorded, so sites stays lowest-to-highest: [0]
            // ground, [1] middle, [2] top.
            Step(() => sites.Add(Mine(wall).Select(s => s.Id).Except(sites).First()), 0.1);
        }

        Shot("three-ghosts", () => LookAt(feet + forward * 3f + new Vector3(0f, (float)Size * 1.2f, 0f)));

        // The top two are filled first and wait, full, for the one below.
        Step(() =>
        {
            // Top first, then middle. Each fills and waits on the one below until the lowest is
            // built.
            _client.BuildAction(sites[2], BuildCommand.Build);
            _client.BuildAction(sites[1], BuildCommand.Build);
        }, 0.5);
        // Waiting alone isn't enough: each must also have every piece delivered before the frame
        // is taken.
        Await(() => sites.Skip(1).All(s => _client.BuildSites.GetValueOrDefault(s) is { Waiting: true } w && Full(w)), "the top two walls to be full and waiting", 8.0);
        Shot("top-two-filled");
        Step(() =>
        {
            build.OpenSitePanel(sites[2]);
            _player.CaptureMouse(false);
        }, 0.8);
        Shot("waiting-card");
        Step(() => _player.CloseBuildPanels(), 0.3);

        // The lowest one, filled at last, and all three are set.
        Step(() => _client.BuildAction(sites[0], BuildCommand.Build), 0.5);
        // Built sites leave BuildSites, so all three ids gone means the whole chain has set.
        Await(() => sites.All(s => !_client.BuildSites.ContainsKey(s)), "the three walls to be set", 10.0);
        Shot("set-in-a-chain", () => LookAt(feet + forward * 3f + new Vector3(0f, (float)Size * 1.2f, 0f)));

        Step(() => { }, _holdSeconds);
    }

    /// <summary>Your own marked out sites of this blueprint, lowest id first.</summary>
    private List<BuildSiteMessage> Mine(string key) => _client.BuildSites.Values
        .Where(s => s.Blueprint == key && string.Equals(s.Owner, _client.Name, StringComparison.OrdinalIgnoreCase))
        .OrderBy(s => s.Id)
        .ToList();

    /// <summary>Whether every piece of a site's blueprint is fully delivered.</summary>
    private bool Full(BuildSiteMessage site)
    {
        var blueprint = _client.FindBlueprint(site.Blueprint);

        // A blueprint that can't be found counts as not full.
        return blueprint is not null && Enumerable.Range(0, blueprint.Pieces.Count).All(i => _player.Builder.Progress(site, i) >= 1f);
    }
}
