/*
 * Scripted demos that build and run the hauling machines by steering the player and issuing the
 * same client requests a player's input would. Each demo method validates what it needs, then
 * fills a queue of steps: an action plus a pause after it, some of them waits that poll a
 * condition. Run starts the queue. Next runs one step and sets a Godot timer, and WhenStill
 * decides when the following step may run. A step can enqueue more steps while it runs, and they
 * go to the back of the queue. Several demos rely on this, deciding what to do only once the world
 * they waited for has loaded.
 */
using System.Numerics;
using Brarato.Core.Mechanisms;
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

// The scripted demos of the hauling machines, run by name from a --demo flag, for unattended testing: a player
// walks and clicks exactly as a player would, through the same client.
public sealed class HaulingDemos(GameClient client, PlayerController player, TailCard tailCard,
    SceneTree tree, int steps, double holdSeconds, int metres)
{
    /// <summary>
    /// Item and block keys used throughout; distances are in metres, positions in half-metre
    /// blocks.
    /// </summary>
    const string CartStone = "granite_rubble";
    const string CartLogs = "wood";
    const string CartWheel = "wheel_wood";
    /// <summary>
    /// Horizontal distance the held sledge must move from where it was gripped before the sledge
    /// demo lets go.
    /// </summary>
    const float DraggedM = 5f;
    const float PushedM = 4f;
    const float RiseColumns = 6f;
    /// <summary>
    /// Interval between the small backward walks that drag the sledge; TurnDegrees is scaled by
    /// this, so it acts as degrees per second.
    /// </summary>
    const double DragEverySeconds = 0.25;
    const string RopeItem = "rope_fibre";
    /// <summary>
    /// Load in kilograms the hoppers are filled to; the fill waits accept one kilogram less.
    /// </summary>
    const double HopperKg = 500;
    /// <summary>
    /// Height in metres the player's feet must rise or fall before a hoist or ride counts as
    /// moving.
    /// </summary>
    const float RisenM = 2f;
    /// <summary>
    /// RideSpot ignores any top face farther than this from the feet.
    /// </summary>
    const float RideWithinM = 4f;
    const string BeltItem = "belt_hide_cleated";
    const string DriveBeltItem = "belt_hide";
    const string PaddleWheel = "water_wheel_3m";
    const int RowBlocks = 12;
    const int BoxBlocks = 5;
    const int DriveBoxBlocks = 10;
    /// <summary>
    /// Weight of one block of rubble in a box or hopper; used to count blocks already in the drive
    /// box and to stop the conveyor fill one block short.
    /// </summary>
    const double BlockKg = 200;
    const float ShowcaseWithinM = 16f;
    const double ShowcaseRideSeconds = 150;
    const float GateBackM = 1.75f;
    const float ShaftLookUpM = 0.1f;
    const float ShaftLookAlongM = 1f;
    /// <summary>
    /// Half-width of the cube of blocks around the pulley searched for gates: -6..6 on each axis,
    /// so 13 × 13 × 13 blocks.
    /// </summary>
    const int GateWithinBlocks = 6;
    const float EdgeBackM = 1f;
    const double GalleryLookSeconds = 1.5;
    const string ConveyorLoad = "granite_rubble";
    const double ConveyorRunSeconds = 20;

    /// <summary>
    /// Extra turn while dragging the sledge, added a quarter of this every drag step.
    /// </summary>
    public float TurnDegrees { get; init; }
    /// <summary>
    /// Puts the sledge's logs one block higher, on wheels set where the logs would lie.
    /// </summary>
    public bool Wheeled { get; init; }

    /// <summary>
    /// Clock time in seconds when the cart-yard demos began; SecondsIn counts from it, so it means
    /// nothing in the other demos.
    /// </summary>
    double _began;
    /// <summary>
    /// Steps still to run, in order; each runs its action and then waits its WaitAfter seconds
    /// before the next is considered.
    /// </summary>
    readonly Queue<(Action Step, double WaitAfter)> _steps = new();
    /// <summary>
    /// The condition the queue is blocked on, set by an Await step and cleared once it holds or
    /// times out.
    /// </summary>
    Waiting? _waiting;
    /// <summary>
    /// True from Run starting a non-empty queue until the queue empties or a wait gives up.
    /// </summary>
    public bool Busy { get; private set; }

    double SecondsIn => Time.GetTicksMsec() / 1000.0 - _began;

    /// <summary>
    /// Enqueues the named demo's steps and starts them; an unknown name, or a demo that fails its
    /// checks before enqueuing anything, leaves Busy false.
    /// </summary>
    public void Run(string demo)
    {
        switch (demo)
        {
            case "conveyor": Conveyor(); break;
            case "showhoist": ShowHoist(); break;
            case "showconveyor": ShowConveyor(); break;
            case "hoist": Hoist(); break;
            case "millhoist": MillHoist(); break;
            case "roundtrip": RoundTrip(); break;
            case "ride": Ride(); break;
            case "mill": Mill(); break;
            case "waterwheel": WaterWheel(); break;
            case "drive": Drive(); break;
            case "paddles": Paddles(); break;
            case "crank": Crank(); break;
            case "tail": Tail(); break;
            case "belt": Belt(); break;
            case "rollers": Rollers(); break;
            case "cart": Cart(); break;
            case "sledge": Sledge(); break;
            case "handcart": HandCart(); break;
        }
        // The demo methods only enqueue; nothing happens in the world until Next runs the first
        // step.
        if (_steps.Count > 0)
        {
            Busy = true;
            Next();
        }
    }

    // -- the cart yard --

    void Cart()
    {
        // Every stage after finding the yard is built inside one step, so its checks read the
        // world as it is once the yard has loaded.
        Godot.GD.Print("Demo: the cart yard's cart, round its corner pulley and up the rise.");
        _began = Time.GetTicksMsec() / 1000.0;
        CartYardPlan? found = null;
        // The condition assigns found as a side effect; the next step reads it, and it is non-null
        // there because this wait ended only when the condition held.
        Await(() => (found = YardHere()) is not null,
            "the cart yard (type \"cartyard NAME\" and \"cartparts NAME\", or \"cartyard NAME ready\", at the " +
                "server, with the game started at the facing it says)", seconds: 90);
        Step(() =>
        {
            var plan = found!;
            var containing = Yaw(plan.Along);
            var turning = Yaw(plan.Across);
            Godot.GD.Print($"Demo: the yard is laid ahead of {plan.Feet}, along {plan.Along}.");
            // With a rope already on the drum, the rope need becomes an empty item name, never
            // carried, paired with the drum's position. Ready then passes it because the drum is
            // set; otherwise the rope must be carried, since a null position can only be met by
            // carrying.
            var tying = client.Ropes.Values.Any(r => r.Drum == plan.Drum);
            var all =
            new (string, BlockPos?)[]
            {
                ("drum", plan.Drum), ("crank", plan.Crank), (CartWheel, plan.CornerPulley),
                (CartWheel, plan.CartWheels[^1]), ("hopper", plan.CartHopper),
                (tying ? "" : RopeItem, tying ? plan.Drum : null), ("granite_rubble", plan.CartPlatform[^1])
            };
            // Each need is met by carrying the item or by it already being set or solid at its
            // place, so a half-built yard still passes.
            if (!Ready(all))
            {
                Godot.GD.PrintErr($"Demo: the yard's parts aren't carried nor set (type \"cartparts {client.Name}\" at the server).");
                return;
            }
            // Tested when this step runs; all the steps enqueued below go after it, in this order.
            if (!client.Parts.ContainsKey(plan.Drum) || !client.Parts.ContainsKey(plan.Crank))
            {
                WalkTo(plan.At(-3, -8, 0));
                SetIfOpen("drum", plan.Drum, turning);
                SetIfOpen("crank", plan.Crank, turning);
                Await(() => client.Parts.ContainsKey(plan.Drum) && client.Parts.ContainsKey(plan.Crank),
                    "the drum and its crank to be set", seconds: 10);
            }
            // The corner pulley is set lying flat, from a crouch.
            if (!client.Parts.ContainsKey(plan.CornerPulley))
            {
                // Crouching before placing is what makes the pulley lie flat; the wait on Axis ==
                // 1 confirms it.
                WalkTo(plan.At(2, -1, 0));
                Step(() => player.Crouch(true), 0.2);
                Await(() => client.LocalBody.Crouching, "to crouch", seconds: 5);
                Step(() =>
                {
                    player.Hotbar.Hold(CartWheel);
                    // Aims 0.23 m back along the yard's length from the pulley's centre, so the
                    // click lands on the near side of its space.
                    LookAt(Centre(plan.CornerPulley) - new Vector3(plan.Along.Item1, 0, plan.Along.Item2) * 0.23f);
                }, 0.8);
                Step(() => client.UseItem(CartWheel, plan.CornerPulley), 0.4);
                // A plain ContainsKey wait would pass for an upright pulley too; the axis check
                // only passes once it lies flat.
                Await(() => client.Parts.TryGetValue(plan.CornerPulley, out var p) && p.Axis == 1,
                    "the corner pulley to be set lying flat", seconds: 10);
                Step(() => player.Crouch(false), 0.3);
            }
            // The cart itself, loaded, then the rope from the drum round the corner pulley to the cart's tie.
            if (!client.Ropes.Values.Any(r => r.Drum == plan.Drum))
            {
                // Walked through these two points in turn, from the crank side to the cart's
                // stand.
                WalkTo(plan.At(6, -2, 0));
                WalkTo(plan.CartStand);
                foreach (var wheel in plan.CartWheels)
                    SetIfOpen(CartWheel, wheel, containing);
                Await(() => plan.CartWheels.All(client.Parts.ContainsKey), "the cart's wheels to be set", seconds: 10);
                // Platform spaces that share a column with a wheel are laid first (key 0 sorts
                // before 1); OrderBy is stable, so the plan's order holds within each group.
                Lay(plan.CartPlatform.OrderBy(p => plan.CartWheels.Any(w => w.X == p.X && w.Z == p.Z) ? 0 : 1),
                    "granite_rubble", "dry_stone");
                SetIfOpen("hopper", plan.CartHopper, containing);
                Fill(plan.CartHopper, "granite_rubble", HopperKg);
                Step(() => player.Hotbar.Hold(RopeItem), 0.3);
                Step(() => Look(plan.Drum), 0.3);
                Step(() => player.Hauling.Roping.Click(RopeItem, plan.Drum), 0.4);
                Step(() => Look(plan.CornerPulley), 0.3);
                Step(() => player.Hauling.Roping.Click(RopeItem, plan.CornerPulley), 0.4);
                Step(() => Look(plan.CartTie), 0.4);
                Step(() => player.Hauling.Roping.Click(RopeItem, plan.CartTie), 0.2);
                Await(() => client.Ropes.Values.Any(r => r.Drum == plan.Drum), "the rope to be tied", seconds: 10);
                WalkTo(plan.At(14, -3, -1));
                WalkTo(plan.At(6, -3, 0));
                WalkTo(plan.At(-2, -4, 0));
            }
            // All build branches end here, so a fully built yard goes straight to turning the
            // crank.
            WalkTo(plan.CrankStand);
            Step(() =>
            {
                Godot.GD.Print($"Demo: at the crank, turning it (or type \"hoistcrank {client.Name} 30\" at the server).");
                // 90 is the hold passed to HoldCrank; the wait below ends this demo once the cart
                // is near the rise.
                player.HoldCrank(plan.Crank, 90);
                LookAt(Centre(plan.At(8, 1, -1)));
            }, 0.5);
            // The cart's predicted pose is projected onto the yard's length; the wait ends once
            // its front passes below column 14.5, printing progress every 2 s meanwhile.
            Await(() => CartOnRope(plan) is { } turned && client.PoseAt(turned, client.PredictedTick) is { } at
                && ColumnOf(plan, at.Item1) < 14.5f, "the cart to come round the corner and near the rise",
                seconds: 90, meanwhile: () =>
                {
                    if (CartOnRope(plan) is not { } turned
                        || client.PoseAt(turned, client.PredictedTick) is not { } at) return;
                    Godot.GD.Print(FormattableString.Invariant($"Demo: the cart's front at column {ColumnOf(plan, at.Item1):0.0}, turned {Godot.Mathf.RadToDeg(at.Item2):0}°, {at.Item1.Y:0.00} m up ({SecondsIn:0.0} s in)."));
                }, every: 2);
        }, 0.1);
    }

    /// <summary>
    /// Drags the yard's sledge, or with Wheeled a small wheeled cart, five metres by gripping it
    /// and walking backwards.
    /// </summary>
    void Sledge()
    {
        Godot.GD.Print(Wheeled
            ? "Demo: a small cart on four wheels beside the cart yard's cart, dragged by hand."
            : "Demo: the cart yard's sledge, dragged by hand.");
        _began = Time.GetTicksMsec() / 1000.0;
        CartYardPlan? found = null;
        Await(() => (found = YardHere()) is not null,
            "the cart yard (type \"cartyard NAME\" and \"cartparts NAME\" at the server)", 90);
        Step(() =>
        {
            var plan = found!;
            var along = Yaw(plan.Along);
            IReadOnlyList<BlockPos> logs = plan.Sledge;
            // With Wheeled, the logs sit one block above the sledge spaces, which hold the wheels
            // instead.
            if (Wheeled) logs = [.. plan.Sledge.Select(p => p.Offset(0, 1, 0))];
            // Nothing is laid when every log space already holds timber, so a rerun goes straight
            // to dragging.
            if (!logs.All(p => client.Blocks[client.World.GetBlock(p)].Key == "timber"))
            {
                if (!Carries(CartLogs) || Wheeled && !Carries(CartWheel))
                {
                    Godot.GD.PrintErr($"Demo: no rough logs{(Wheeled ? " or wheels" : "")} are carried for the sledge (type \"cartparts {client.Name}\" at the server).");
                    return;
                }
                WalkTo(plan.At(18, 2, -1));
                if (Wheeled)
                {
                    foreach (var wheel in plan.Sledge)
                        SetIfOpen(CartWheel, wheel, along);
                    Await(() => plan.Sledge.All(client.Parts.ContainsKey), "the small cart's wheels to be set", 10);
                }
                Step(() => Look(logs[0]), 0.3);
                Lay(logs, CartLogs, "timber");
            }
            // Block size in metres; the stand point is shifted a quarter metre across and a
            // quarter metre along from that space's centre.
            var size = 0.5f;
            WalkTo(Centre(plan.At(18, 3, -1))
                + new Vector3(plan.Across.Item1, 0, plan.Across.Item2) * (size / 2)
                + new Vector3(plan.Along.Item1, 0, plan.Along.Item2) * (size / 2));
            Step(() => LookAt(Centre(logs[0])), 0.4);
            Step(() => player.Grab(), 0.3);
            Await(() => client.HeldBody is not null, "to take hold of the sledge", 5);
            Vector3? from = null;
            int? sledge = null;
            var facing = along;
            // The start position is taken from the predicted pose right after the grip, so the 5 m
            // is measured from there.
            Step(() =>
            {
                sledge = client.HeldBody;
                from = client.PoseAt(client.HeldBody!.Value, client.PredictedTick)?.Item1;
                player.Face(along, Mathf.DegToRad(-25));
            }, 0.1);
            // Each 0.25 s the facing turns by TurnDegrees / 4 and the player walks back 0.3,
            // pitched 25° down at the sledge; the demo stops if 5 m isn't reached in 20 s.
            Await(() => client.HeldBody is { } holding && from is { } start &&
                   client.PoseAt(holding, client.PredictedTick) is { } pose &&
                   Vector3.Distance(pose.Item1, start) >= DraggedM, "the sledge to be dragged 5 m", 20, () =>
            {
                // Example: TurnDegrees 20 adds 5° per drag step, 20° per second; Wrap keeps the
                // angle in range.
                facing = MovingBody.Wrap(facing + Mathf.DegToRad(TurnDegrees) * 0.25f);
                player.Face(facing, Mathf.DegToRad(-25));
                player.WalkBack(0.3);
            }, DragEverySeconds);
            Step(() => Godot.GD.Print(FormattableString.Invariant($"Demo: dragged the sledge {DraggedM:0} m, feeling like {client.LocalBody.HeldKg:0} kg; letting go ({SecondsIn:0.0} s in).")), 0.1);
            // Grab toggles, so the same call that took hold lets go; the wait on HeldBody being
            // null confirms it.
            Step(() => player.Grab(), 0.3);
            Await(() => client.HeldBody is null, "to let go of the sledge", 5);
            Step(() =>
            {
                if (sledge is not { } id || !client.Bodies.TryGetValue(id, out var body) ||
                    client.PoseAt(id, client.PredictedTick) is not { } pose) return;
                // The mean of the pieces' block positions, each centred with +0.5, is converted to
                // metres with × 0.5 and turned by the body's yaw. This gives the body's middle to
                // look at.
                var middle = new Vector3((float)body.Pieces.Average(p => p.Item1.X) + 0.5f, 0.5f,
                    (float)body.Pieces.Average(p => p.Item1.Z) + 0.5f) * 0.5f;
                LookAt(pose.Item1 + TurnedBox.Turn(middle, pose.Item2));
            }, 0.3);
        }, 0.1);
    }

    /// <summary>
    /// Builds the light cart if no body with a pawl is found, pushes it up the slope, leaves it
    /// held by its pawl, then lifts the pawl so it rolls back.
    /// </summary>
    void HandCart()
    {
        Godot.GD.Print("Demo: the cart yard's light cart, pushed up the slope, held by its pawl and let roll away.");
        _began = Time.GetTicksMsec() / 1000.0;
        CartYardPlan? found = null;
        Await(() => (found = YardHere()) is not null,
            "the cart yard (type \"cartyard NAME\" and \"cartparts NAME\" at the server)", seconds: 90);
        Step(() =>
        {
            var plan = found!;
            var along = Yaw(plan.Along);
            var all = new (string, BlockPos?)[]
            {
                (CartWheel, plan.LightCartWheels[^1]), (CartLogs, plan.LightCart[^1]), ("pawl", plan.LightCartPawl)
            };
            // A light cart already standing skips the parts check entirely.
            if (LightCart(plan) is null && !Ready(all))
            {
                Godot.GD.PrintErr($"Demo: the light cart's parts aren't carried nor set (type \"cartparts {client.Name}\" at the server).");
                return;
            }
            WalkTo(plan.LightStand);
            if (LightCart(plan) is null)
            {
                foreach (var wheel in plan.LightCartWheels)
                    SetIfOpen(CartWheel, wheel, along);
                Await(() => plan.LightCartWheels.All(client.Parts.ContainsKey), "the light cart's wheels to be set", seconds: 10);
                Lay(plan.LightCart.OrderBy(p => plan.LightCartWheels.Any(w => w.X == p.X && w.Z == p.Z) ? 0 : 1),
                    CartLogs, "timber");
                SetIfOpen("pawl", plan.LightCartPawl, along);
                Await(() => client.Parts.ContainsKey(plan.LightCartPawl), "the light cart's pawl to be set", seconds: 10);
            }
            Step(() => LookAt(Centre(plan.At(-1, -15, 1))), 0.4);
            // An existing cart is taken hold of directly by its body id; otherwise Grab uses
            // whatever the player now faces.
            Step(() =>
            {
                if (LightCart(plan) is { } made) client.TakeHold(made, default);
                else player.Grab();
            }, 0.4);
            Await(() => client.HeldBody is not null, "to take hold of the light cart", seconds: 5);

            // The pawl lifted and dropped again while held.
            Pawl(plan, raised: true);
            // The pawl is lifted and dropped again while the cart is held, before any pushing.
            Pawl(plan, raised: false);
            Vector3? from = null;
            Step(() => { from = client.PoseAt(client.HeldBody!.Value, client.PredictedTick)?.Item1; }, 0.1);
            // LevelLength ignores height, so climbing the slope doesn't count toward the 4 m; each
            // 0.3 s the player faces up the slope and nudges forward.
            Await(() => client.HeldBody is { } holding && from is { } start &&
                   client.PoseAt(holding, client.PredictedTick) is { } moved &&
                   LevelLength(moved.Item1 - start) >= PushedM, "the light cart to be pushed 4 m up the slope",
                seconds: 20, meanwhile: () =>
                {
                    player.Face(along, Mathf.DegToRad(-20));
                    player.Nudge(0.35);
                }, every: 0.3);
            // Small nudges until the cart rests part way up a step, where OnARamp reports it, so
            // the pawl has an edge to hold against.
            Await(() => LightCart(plan) is { } cart && OnARamp(plan, cart),
                    "the light cart to stand with an axle part way up a step", seconds: 30, meanwhile: () =>
            {
                player.Face(along, Mathf.DegToRad(-20));
                player.Nudge(0.05);
            }, every: 0.35);
            Step(() => Godot.GD.Print(FormattableString.Invariant($"Demo: pushed up the slope, feeling like {client.LocalBody.HeldKg:0} kg; letting go: its pawl holds it ({SecondsIn:0.0} s in).")), 0.1);
            // The 1.5 s pause gives the cart time to settle on its pawl after the grip is
            // released.
            Step(() => player.Grab(), 1.5);
            Await(() => client.HeldBody is null, "to let go of the light cart", seconds: 5);
            Step(() =>
            {
                if (LightCart(plan) is not { } cart || client.PoseAt(cart, client.PredictedTick) is not { } pose) return;
                // The cart's column, rounded, sets where the player goes: one column farther, row
                // -13, one block above the slope's floor there.
                var column = (int)MathF.Round(ColumnOf(plan, pose.Item1));
                player.WalkTo(Centre(plan.At(column + 1, -13, CartYardPlan.SlopeFloor(column + 1) + 1)),
                    false);
            }, 0.3);
            Step(() => LookAt(PawlMiddle(plan) ?? Centre(plan.LightCartPawl)), 0.4);
            Pawl(plan, raised: true);
            // Facing along + π turns the player to look down the slope the cart is to roll.
            Step(() => player.Face(MovingBody.Wrap(along + MathF.PI), Mathf.DegToRad(-15)), 0.3);
            Vector3? held = null;
            Step(() => { held = LightCart(plan) is { } cart ? client.PoseAt(cart, client.PredictedTick)?.Item1 : null; }, 0.1);
            // The position is sampled just after the pawl lifts; rolling more than 1 m from it
            // within 10 s ends the demo.
            Await(() => LightCart(plan) is { } cart && held is { } was &&
                    client.PoseAt(cart, client.PredictedTick) is { } pose &&
                    Vector3.Distance(pose.Item1, was) > 1, "the light cart to roll away down the slope", seconds: 10);
        }, 0.1);
    }

    // Lifts or drops the light cart's pawl, clicking it until it is so.
    void Pawl(CartYardPlan plan, bool raised)
    {
        // The pawl is read from the nearest light cart's parts; no cart, or no pawl on it, counts
        // as not yet so.
        Await(() =>
        {
            if (LightCart(plan) is not { } maker || !client.Bodies.TryGetValue(maker, out var body)) return false;
            var part = body.Parts.FirstOrDefault(p => p.Kind == PartKind.Pawl);
            // The Kind check after FirstOrDefault ensures a body with no pawl never matches.
            return part.Kind == PartKind.Pawl && part.Raised == raised;
        }, raised ? "the light cart's pawl to be lifted" : "the light cart's pawl to be dropped", seconds: 10, meanwhile: () =>
        {
            if (LightCart(plan) is not { } maker || !client.Bodies.TryGetValue(maker, out var body)) return;
            var part = body.Parts.FirstOrDefault(p => p.Kind == PartKind.Pawl);
            // Clicks only while the pawl is in the other state, every 0.8 s, so it is never
            // toggled past the wanted state.
            if (part.Kind == PartKind.Pawl && part.Raised != raised) client.WorkCartPart(maker, part.Position);
        }, every: 0.8);
    }

    // The yard the player's feet stand in, or null.
    CartYardPlan? YardHere()
    {
        // The feet are lifted 0.01 m before finding the block space, as in the other feet lookups
        // here.
        var feet = player.FeetPosition;
        var here = BlockPos.FromMeters(feet.X, feet.Y + 0.01f, feet.Z);
        // An unloaded chunk returns null, so the calling wait keeps polling until the world around
        // the player arrives.
        if (client.World.TryGetChunk(here.Chunk) is null) return null;
        (int, int, int)[] corners = [(0, 0, 0), (-2, -8, 0), (18, 0, -1), (-3, -15, 0), (2, -1, 0),
            (18, 3, -1), (19, 4, -1)];
        // Tries all four cardinal orientations; along is across turned a quarter turn.
        foreach (var across in new[] { (0, -1), (1, 0), (0, 1), (-1, 0) })
        {
            // Example: across (0,-1) gives along (1,0); across (1,0) gives along (0,1).
            var along = (-across.Item2, across.Item1);
            foreach (var (x, y, level) in corners)
            {
                for (var a = -1; a <= 1; a++)
                for (var w = -1; w <= 1; w++)
                {
                    var column = x + a;
                    var row = y + w;
                    // Each corner is a place in the yard, in yard coordinates, where the player
                    // might stand. The origin that would put that place at the feet is found by
                    // subtracting its offset, tried within ±1 block each way. That is 4 × 7 × 9 =
                    // 252 candidates, and the first that IsYard accepts wins.
                    var gate = here.Offset(-(column * across.Item1 + row * along.Item1),
                        -level, -(column * across.Item2 + row * along.Item2));
                    var plan = new CartYardPlan(gate, across, along);
                    if (IsYard(plan)) return plan;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts a candidate only if all its posts are dry stone and the ground shows two level
    /// drops. One is solid at level -1 under an open block at (8,2); the other is solid at -2 under
    /// open at -1, at (9,2).
    /// </summary>
    bool IsYard(CartYardPlan plan) =>
        plan.Posts.All(p => client.Blocks[client.World.GetBlock(p)].Key == "dry_stone") &&
        client.World.IsSolid(plan.At(8, 2, -1)) &&
        !client.World.IsSolid(plan.At(8, 2, 0)) &&
        client.World.IsSolid(plan.At(9, 2, -2)) && !client.World.IsSolid(plan.At(9, 2, -1));

    // The body tied to the rope of the yard's drum, if any.
    int? CartOnRope(CartYardPlan plan)
    {
        var drum = client.Ropes.Values.FirstOrDefault(r => r.Drum == plan.Drum);
        // A rope whose TieBody is 0 or less is treated as tied to no body.
        return drum?.TieBody is > 0 ? drum.TieBody : null;
    }

    // The light cart: the body with a pawl closest to the light cart's floor.
    int? LightCart(CartYardPlan plan)
    {
        var floor = Centre(plan.At(0, -15, 1));
        // Bodies are ranked by predicted position, falling back to their last known one. Selecting
        // to int? makes an empty list give null rather than id 0.
        return client.Bodies.Values.Where(b => b.Parts.Any(p => p.Kind == PartKind.Pawl))
            .OrderBy(b => Vector3.Distance((client.PoseAt(b.Id, client.PredictedTick)?.Item1) ?? b.Position,
                floor)).Select<BodyMessage, int?>(b => b.Id).FirstOrDefault();
    }

    // Where the light cart's pawl is, in the world.
    Vector3? PawlMiddle(CartYardPlan plan)
    {
        if (LightCart(plan) is not { } maker || !client.Bodies.TryGetValue(maker, out var body) ||
            client.PoseAt(maker, client.PredictedTick) is not { } pose) return null;
        var pawl = body.Parts.FirstOrDefault(p => p.Kind == PartKind.Pawl);
        if (pawl.Kind != PartKind.Pawl) return null;
        // The pawl's block position is centred and scaled to metres within the body, then turned
        // by the body's yaw and added to its position.
        var offset = (new Vector3(pawl.Position.X, pawl.Position.Y, pawl.Position.Z) + new Vector3(0.5f)) * 0.5f;
        return pose.Item1 + TurnedBox.Turn(offset, pose.Item2);
    }

    // Whether the cart stands still with its feet part way up a step.
    bool OnARamp(CartYardPlan plan, int cart)
    {
        if (!client.Bodies.TryGetValue(cart, out var body) || client.PoseAt(cart, client.PredictedTick) is not { } pose)
            return false;
        // The body's height in blocks above the yard's feet level; its fraction shows how far into
        // a step it stands.
        var feetBlocks = pose.Item1.Y / 0.5f - plan.Feet.Y;
        if (body.Velocity.Length() >= 0.1f) return false;
        var inStep = feetBlocks - MathF.Floor(feetBlocks);
        // Example: a height of 5.35 m with feet level 10 gives 10.7 - 10 = 0.7, inside (0.4,
        // 0.95), so it counts as on a ramp if also still.
        return inStep > 0.4f && inStep < 0.95f;
    }

    /// <summary>
    /// Fills each space in turn with the item until it shows the given block key, requesting a fill
    /// every 0.4 s while the space is air; each space has 10 s before the demo stops.
    /// </summary>
    void Lay(IEnumerable<BlockPos> spaces, string item, string key)
    {
        // Each space gets its own wait step, enqueued now in the spaces' order.
        foreach (var at in spaces.ToList())
            Await(() => client.Blocks[client.World.GetBlock(at)].Key == key, $"{key} at {at}", 10, () =>
            {
                player.Hotbar.Hold(item);
                // Only air (block id 0) is filled, so a space already holding some other block is
                // never overwritten.
                if (client.World.GetBlock(at) == 0) client.RequestFill(at, item, false, 255);
            }, 0.4);
    }

    /// <summary>
    /// Uses the item on the part every 0.6 s until it holds within a kilogram of the wanted weight,
    /// or stops the demo after 20 s.
    /// </summary>
    void Fill(BlockPos at, string item, double kg) =>
        Await(() => client.Parts.TryGetValue(at, out var part) && part.ContentsKg >= kg - 1,
            "the hopper to be filled", 20, () =>
            {
                player.Hotbar.Hold(item);
                client.UseItem(item, at);
            }, 0.6);

    /// <summary>
    /// Converts a point in metres to blocks (÷ 0.5), subtracts the half-block centring and the
    /// yard's feet, and projects onto the yard's length. Example: along (1,0), feet X 10, point X
    /// 7.25 gives 14.5 - 0.5 - 10 = 4.
    /// </summary>
    static float ColumnOf(CartYardPlan plan, Vector3 point)
    {
        var size = 0.5f;
        return (point.X / size - 0.5f - plan.Feet.X) * plan.Along.Item1 +
               (point.Z / size - 0.5f - plan.Feet.Z) * plan.Along.Item2;
    }

    /// <summary>
    /// Yaw in the player's convention, where yaw 0 faces -Z: direction (0,-1) gives 0 and (-1,0)
    /// gives π/2.
    /// </summary>
    static float Yaw((int, int) way) => MathF.Atan2(-way.Item1, -way.Item2);

    /// <summary>
    /// Horizontal length only, so movement up or down a slope isn't counted.
    /// </summary>
    static float LevelLength(Vector3 move) => MathF.Sqrt(move.X * move.X + move.Z * move.Z);

    // -- the conveyor and the mill --

    void Conveyor()
    {
        // The stair plan is laid out from the player's block, facing and the steps count.
        var feet = player.FeetPosition;
        var plan = MechanismParts.Stair(BlockPos.FromMeters(feet.X, feet.Y + 0.01f, feet.Z), player.Yaw, steps);
        var (down, up) = Facings(plan);
        var shape = client.Items.ShapeByKey("wheel");
        // Pulley and roller keys are derived from the registry's "wheel" shape; if it is absent
        // they are empty, never carried, and appear in the missing list.
        var pulley = shape is null ? "" : ItemRegistry.PartKey(OutlinePattern.Wheel(shape, 30, 50), CartLogs);
        var roller = shape is null ? "" : ItemRegistry.PartKey(OutlinePattern.Wheel(shape, 20, 50), CartLogs);
        // Every part must be carried up front, since this demo never checks what is already set.
        var missing = new[] { pulley, roller, "crank", "weight_box", "pawl", "hopper", BeltItem, "granite_rubble" }
            .Where(i => !Carries(i)).ToList();
        if (missing.Count > 0)
        {
            Godot.GD.PrintErr($"Not carried for the conveyor: {string.Join(", ", missing)}. Type \"stair NAME {plan.Steps}\" and \"conveyor NAME {plan.Steps}\" at the server first, standing at the top facing down.");
            return;
        }
        Godot.GD.Print($"Demo: building a crank conveyor {plan.Steps} steps down from {plan.Feet}, facing {Mathf.RadToDeg(down):0}°.");
        // Rollers, tail pulley, weighted box, crank and hopper first; then the head end at column
        // -2.
        DownTheStair(plan, pulley, roller);
        WalkTo(plan, -2);
        Step(() => player.Face(down, Mathf.DegToRad(-20)), 0.3);
        // The post is filled at once, without walking or aiming.
        Step(() => client.RequestFill(plan.Post, "granite_rubble", false, 255), 0.6);
        Set(pulley, plan.Head, down);
        Set("pawl", plan.Pawl, down);
        Step(() => player.Hotbar.Hold(BeltItem), 0.3);
        // The stair plan's wheels are passed to LayBelt in one request, after a one-second pause
        // to hold the belt.
        Step(() => client.LayBelt(BeltItem, plan.BeltWheels, true), 1);
        WalkTo(plan, plan.Landing);
        Step(() => player.Face(up, Mathf.DegToRad(15)), 0.5);
    }

    // The rollers from the bottom up, the tail pulley and its weighted box, then the crank and the hopper.
    void DownTheStair(StairPlan plan, string pulley, string roller)
    {
        // Rollers are set from the last in the plan's list to the first, walking to each one's
        // column first; all parts face down the stair except the crank and hopper.
        var (down, up) = Facings(plan);
        Step(() => player.Face(down, Mathf.DegToRad(-20)), 0.3);
        // Enumerable.Reverse leaves the plan's list in its order.
        foreach (var place in Enumerable.Reverse(plan.Rollers))
        {
            WalkTo(plan, Column(plan, place));
            Set(roller, place, down);
        }
        WalkTo(plan, plan.Steps);
        Set(pulley, plan.Tail, down);
        Set("weight_box", plan.Box, down);
        // The box is set once, then rubble is used on it five times.
        for (var i = 0; i < BoxBlocks; i++)
            Set("granite_rubble", plan.Box, down);
        WalkTo(plan, plan.Landing);
        Set("crank", plan.Crank, up);
        Set("hopper", plan.Hopper, up);
    }

    /// <summary>
    /// Builds the whole water-driven conveyor: the stair's parts, then the mill's pulleys, wheels
    /// and weighted box, then both belts.
    /// </summary>
    void Mill()
    {
        var mill = MillHere();
        if (mill is null || MillKeys() is not { } keys) return;
        var stair = mill.Stair;
        var missing = new[]
            {
                keys.Head, keys.Roller, keys.Big, keys.Small, "crank", "weight_box", "pawl", "hopper",
                PaddleWheel, BeltItem, DriveBeltItem, "granite_rubble"
            }
            .Where(i => !Carries(i)).ToList();
        if (missing.Count > 0)
        {
            Godot.GD.PrintErr("Not carried for the mill: " + string.Join(", ", missing) + ". " + MillFirst);
            return;
        }
        Godot.GD.Print($"Demo: building a conveyor {stair.Steps} steps down from {mill.Feet}, driven by paddle wheels, facing {Mathf.RadToDeg(Facings(stair).Down):0}°.");
        // Walking by the corner only happens when the player isn't already at the mill's feet.
        if (!StandingIn(mill.Feet))
        {
            WalkTo(Corner(mill));
            WalkTo(mill.Feet);
        }
        // Passes the mill's head and roller wheel keys so the stair's pulleys match them.
        DownTheStair(stair, keys.Head, keys.Roller);
        WalkTo(stair, 0);
        ToTheFarSide(mill);
        SetTheMill(mill, keys, true, true, true);
        LayDrive(mill, true);
        Step(() => Look(stair.At(-2, 0, 1)), 0.5);
    }

    /// <summary>
    /// Sets only the big pulley and the two paddle wheels, skipping what is already set.
    /// </summary>
    void WaterWheel()
    {
        var plan = MillHere();
        if (plan is null || MillKeys() is not { } keys || !CarriesFor(plan, keys, false, false)) return;
        Godot.GD.Print($"Demo: setting the paddle wheels at {plan.WaterWheels[1]} and {plan.WaterWheels[0]}.");
        if (!StandingIn(Overlook(plan))) ToTheFarSide(plan);
        SetTheMill(plan, keys, true, false, true);
        Step(() => Look(plan.WaterWheels[1]), 0.5);
    }

    /// <summary>
    /// Sets the top parts, drive box and big pulley but not the head or pawl, then lays only the
    /// drive belt.
    /// </summary>
    void Drive()
    {
        var plan = MillHere();
        if (plan is null || MillKeys() is not { } keys || !CarriesFor(plan, keys, true, true)) return;
        Godot.GD.Print($"Demo: laying the drive belt round {plan.BigPulley} and {plan.SmallPulley}.");
        if (!StandingIn(Overlook(plan))) ToTheFarSide(plan);
        SetTheMill(plan, keys, true, true, false);
        LayDrive(plan, false);
        Step(() => Look(plan.Stair.At(-2, 0, 1)), 0.5);
    }

    /// <summary>
    /// Sets the paddle wheels by aimed right-clicks, first at the big pulley and then at the first
    /// wheel placed, instead of naming the space.
    /// </summary>
    void Paddles()
    {
        var plan = MillHere();
        if (plan is null || MillKeys() is not { } keys || !CarriesFor(plan, keys, false, false)) return;
        Godot.GD.Print($"Demo: setting the paddle wheels by aiming at the pulley at {plan.BigPulley} and then at the first one set.");
        if (!StandingIn(Overlook(plan))) ToTheFarSide(plan);
        // The big pulley must be there to be aimed at.
        SetIfOpen(keys.Big, plan.BigPulley, Facings(plan.Stair).Down);
        Step(() => player.Hotbar.Hold(PaddleWheel), 0.3);
        AimAndClick(plan.BigPulley);
        AimAndClick(plan.WaterWheels[1]);
        Step(() => Look(plan.WaterWheels[1]), 0.5);
    }

    // Aims a little above a wheel's middle and right-clicks with a paddle wheel, as a player would.
    void AimAndClick(BlockPos pin)
    {
        // Filled just before the click, so the printout after lists only the parts the click
        // added.
        var had = new HashSet<BlockPos>();
        Step(() =>
        {
            // Uses the part's radius when the target is set and known, else a quarter metre.
            var radius = client.Parts.TryGetValue(pin, out var message) &&
                         MechanismParts.Part(client.Items, pin, message.Item, (int)message.Axis, "") is { } part
                ? part.RadiusM
                : 0.25;
            // Aims at 60% of the radius above the wheel's centre, as the eye sees it.
            var to = Centre(pin) + new Vector3(0, (float)(radius * 0.6), 0) - client.LocalBody.EyePosition;
            player.Face(MathF.Atan2(-to.X, -to.Z), MathF.Atan2(to.Y, MathF.Sqrt(to.X * to.X + to.Z * to.Z)));
        }, 0.6);
        Step(() =>
        {
            // Snapshot of every part set before clicking.
            had = [.. client.Parts.Keys];
            Godot.GD.Print(player.Target is { } hit
                ? $"Demo: aiming at {hit.Block}, right-clicking."
                : "Demo: aiming at nothing.");
            player.Hauling.Use(PaddleWheel, player.Target, true, null);
        }, 1);
        Step(() => Godot.GD.Print("Demo: set at " + string.Join(", ", client.Parts.Keys.Except(had)) + "."), 0.1);
    }

    /// <summary>
    /// Goes by the corner first, then to the overlook.
    /// </summary>
    void ToTheFarSide(MillPlan plan)
    {
        WalkTo(Corner(plan));
        WalkTo(Overlook(plan));
    }

    /// <summary>
    /// Each part is set only if its space is empty when this runs, deciding at enqueue time; the
    /// drive box is topped up to ten blocks.
    /// </summary>
    void SetTheMill(MillPlan plan, (string Head, string Roller, string Big, string Small) keys, bool wheels, bool top,
        bool head = true)
    {
        var facing = Facings(plan.Stair).Down;
        if (top)
        {
            SetIfOpen(keys.Small, plan.SmallPulley, facing);
            if (head)
            {
                SetIfOpen(keys.Head, plan.Head, facing);
                SetIfOpen("pawl", plan.Pawl, facing);
            }
            SetIfOpen("weight_box", plan.DriveBox, facing);
            // Counts blocks already in the box by rounding its weight over 200 kg. Example: 800 kg
            // gives 4, so 6 more are used to reach 10.
            for (var i = (int)Math.Round((client.Parts.TryGetValue(plan.DriveBox, out var box) ? box.ContentsKg : 0f) / BlockKg);
                 i < DriveBoxBlocks; i++)
                Set("granite_rubble", plan.DriveBox, facing);
        }
        if (wheels)
        {
            SetIfOpen(keys.Big, plan.BigPulley, facing);
            SetIfOpen(PaddleWheel, plan.WaterWheels[1], facing);
            SetIfOpen(PaddleWheel, plan.WaterWheels[0], facing);
        }
    }

    /// <summary>
    /// Each belt is laid only when none already passes its first wheel: the stair's tail for the
    /// conveyor belt, the big pulley for the drive belt.
    /// </summary>
    void LayDrive(MillPlan plan, bool conveyor)
    {
        var stair = plan.Stair;
        // The conveyor belt is considered only when asked for.
        if (conveyor && !client.Belts.Values.Any(b => b.Passages.Any(p => p.Item1 == stair.Tail)))
        {
            Step(() => player.Hotbar.Hold(BeltItem), 0.3);
            Step(() => client.LayBelt(BeltItem, stair.BeltWheels, true), 1);
        }
        if (!client.Belts.Values.Any(b => b.Passages.Any(p => p.Item1 == plan.BigPulley)))
        {
            Step(() => player.Hotbar.Hold(DriveBeltItem), 0.3);
            Step(() => client.LayBelt(DriveBeltItem, plan.DriveWheels, false), 1);
        }
    }

    // The mill ahead of the player, or the one whose overlook or axle side the player stands on.
    MillPlan? MillHere(bool quiet = false)
    {
        var feet = player.FeetPosition;
        var here = BlockPos.FromMeters(feet.X, feet.Y + 0.01f, feet.Z);
        var ahead = MechanismParts.Mill(here, player.Yaw, steps);
        // Reflects a side position through the player's block. Standing at offset d from a mill's
        // feet, the candidate at here + d mirrors back to here - d, the real feet. The height
        // stays the player's, so this holds for sides level with the feet.
        MillPlan From(BlockPos side) =>
            MechanismParts.Mill(new BlockPos(2 * here.X - side.X, here.Y, 2 * here.Z - side.Z), player.Yaw, steps);
        // The first of the three candidates with solid head post, first wheel post and ground
        // under the feet is taken.
        var found = new[] { ahead, From(Overlook(ahead)), From(AxleSide(ahead)) }.FirstOrDefault(mill =>
            client.World.IsSolid(mill.HeadPost) && client.World.IsSolid(mill.WheelPost[0]) &&
            client.World.IsSolid(mill.Feet.Offset(0, -1, 0)));
        if (found is not null) return found;
        if (!quiet) Godot.GD.PrintErr("No mill here: " + MillFirst);
        return null;
    }

    (string Head, string Roller, string Big, string Small)? MillKeys()
    {
        // All four wheel keys must be drawable; if any fails the mill demos stop here.
        if (MechanismParts.WheelKey(client.Items, 30, 50, CartLogs) is { } head &&
            MechanismParts.WheelKey(client.Items, 20, 50, CartLogs) is { } roller &&
            MechanismParts.DesignedWheelKey(client.Items, 150, 20, CartLogs) is { } big &&
            MechanismParts.WheelKey(client.Items, 25, 50, CartLogs) is { } small)
            return (head, roller, big, small);
        Godot.GD.PrintErr("The mill's wheels can't be drawn: the wheel shape is missing.");
        return null;
    }

    /// <summary>
    /// Reports what is missing for the paddle wheels and big pulley, plus the top parts and drive
    /// belt when asked; a need whose place already holds a part is excused.
    /// </summary>
    bool CarriesFor(MillPlan plan, (string Head, string Roller, string Big, string Small) keys, bool top, bool drive)
    {
        List<(string Item, BlockPos? At)> needs =
        [
            (keys.Big, plan.BigPulley), (PaddleWheel, plan.WaterWheels[0]), (PaddleWheel, plan.WaterWheels[1])
        ];
        if (top)
        {
            needs.AddRange([(keys.Small, plan.SmallPulley), ("weight_box", plan.DriveBox)]);
            // Rubble is needed unless the box already holds at least 1,999 kg, ten 200 kg blocks
            // less a kilogram.
            if (!client.Parts.TryGetValue(plan.DriveBox, out var box) || !(box.ContentsKg >= 1999))
                needs.Add(("granite_rubble", null));
        }
        if (drive && !client.Belts.Values.Any(b => b.Passages.Any(p => p.Item1 == plan.BigPulley)))
            needs.Add((DriveBeltItem, null));
        // Needs without a place must always be carried; names are reported once each.
        var missing = needs
            .Where(n => !(n.At is { } at && client.Parts.ContainsKey(at)) && !Carries(n.Item))
            .Select(n => n.Item).Distinct().ToList();
        if (missing.Count > 0)
            Godot.GD.PrintErr("Not carried for the mill: " + string.Join(", ", missing) + ". " + MillFirst);
        return missing.Count == 0;
    }

    /// <summary>
    /// Help text shown when the mill is missing or short of parts; the steps value in it is clamped
    /// to 2..80.
    /// </summary>
    string MillFirst =>
        $"Type \"mill NAME {Math.Clamp(steps, 2, 80)}\" and \"millparts NAME {Math.Clamp(steps, 2, 80)}\" at the server first, with NAME near a river, and start the game with the --yaw the mill command says (and --steps={steps}).";

    /// <summary>
    /// Offsets from the stair's At give the overlook, the axle side and the corner between them.
    /// </summary>
    static BlockPos Overlook(MillPlan plan) => plan.Stair.At(-1, 4, 0);

    static BlockPos AxleSide(MillPlan plan) => plan.Stair.At(-1, 3, 0);

    static BlockPos Corner(MillPlan plan) => plan.Stair.At(0, 4, 0);

    /// <summary>
    /// Down is the yaw facing along the stair; up is half a turn from it.
    /// </summary>
    static (float Down, float Up) Facings(StairPlan plan)
    {
        var down = MathF.Atan2(-plan.Along.Item1, -plan.Along.Item2);
        return (down, down + MathF.PI);
    }

    // -- single steps on what is already built --

    void Crank()
    {
        var eye = client.LocalBody.EyePosition;
        // Nearest set crank to the eye, measured from each part's centre; casting to nullable
        // makes no crank give null.
        var nearest = client.Parts.Values.Where(p => p.Kind == PartKind.Crank)
            .OrderBy(p => Vector3.Distance(eye, Centre(p.Position)))
            .Cast<MechanismPartMessage?>().FirstOrDefault();
        if (nearest is not { } found || Vector3.Distance(eye, Centre(found.Position)) > 5)
        {
            Godot.GD.PrintErr("No crank within reach: build the conveyor first (--demo=conveyor leaves the player beside its crank).");
            return;
        }
        Step(() => Look(found.Position), 0.3);
        Step(() =>
        {
            // Passes max(1, holdSeconds) + 5, so at least 6.
            player.HoldCrank(found.Position, Math.Max(1, holdSeconds) + 5);
            Godot.GD.Print($"Demo: turning the crank at {found.Position}.");
        }, 0.1);
    }

    void Tail()
    {
        var eye = client.LocalBody.EyePosition;
        // The tail is each belt's first passage wheel; the nearest within 5 m of the eye is
        // chosen.
        var nearest = client.Belts.Values.Where(b => b.Passages.Count > 0).Select(b => b.Passages[0].Item1)
            .OrderBy(t => Vector3.Distance(eye, Centre(t)))
            .Cast<BlockPos?>().FirstOrDefault();
        if (nearest is not { } found || Vector3.Distance(eye, Centre(found)) > 5)
        {
            Godot.GD.PrintErr("No belt's tail within reach: stand by one (its tail is the first wheel it was laid round; tp NAME X Y Z).");
            return;
        }
        Step(() => Look(found), 0.3);
        Step(() => player.OpenTailCard(found), 0.8);
        Step(() =>
        {
            tailCard.Choose(CollectFilter.All);
            Godot.GD.Print($"Demo: the tail at {found} set to collect everything.");
        }, 0.6);
    }

    void Belt()
    {
        // The first carried item whose definition has a belt.
        var item = client.Inventory.Select(e => e.Item1)
            .FirstOrDefault(i => client.Items.Contains(i) && client.Items[i].Belt is not null);
        var eye = client.LocalBody.EyePosition;
        var forward = new Vector3(-MathF.Sin(player.Yaw), 0, -MathF.Cos(player.Yaw));
        // Only wheels in front of the player count: a positive dot product with the facing
        // direction.
        var first = client.Parts.Values
            .Where(p => p.Kind == PartKind.Wheel && Vector3.Dot(Centre(p.Position) - eye, forward) > 0)
            .OrderBy(p => Vector3.Distance(eye, Centre(p.Position)))
            .Cast<MechanismPartMessage?>().FirstOrDefault();
        if (item is null || first is not { } start)
        {
            Godot.GD.PrintErr("Nothing to lay: give NAME belt_hide_cleated 41, and stand facing a row of wheels set in place (as --demo=conveyor or --demo=rollers leaves them).");
            return;
        }
        // The row is the chain of wheels that ChainFrom finds from the nearest one, along that
        // wheel's axis.
        var row = BeltHelpers.ChainFrom(start.Position, PartAt, (int)start.Axis);
        Step(() => player.Hotbar.Hold(item), 0.4);
        foreach (var wheel in row.Take(3))
            Step(() => player.Hauling.Laying.Click(item, wheel), 0.4);
        // Looks at the second wheel of the row, or the first when the row has just one.
        Step(() => Look(row[Math.Min(1, row.Count - 1)]), 0.3);
        Godot.GD.Print($"Demo: clicking {Math.Min(3, row.Count)} wheels of the row from {start.Position} to lay {item}.");
    }

    void Rollers()
    {
        var wheel = client.Inventory.Select(e => e.Item1)
            .FirstOrDefault(i => MechanismParts.KindOf(client.Items, i) == PartKind.Wheel);
        // Needs a carried wheel and a targeted block; the row starts in the space before the hit
        // face.
        if (wheel is null || player.Target is not { } hit)
        {
            Godot.GD.PrintErr("Nothing to lay a row with: give NAME wheel_wood 5, and aim at the ground ahead (say --pitch=-35).");
            return;
        }
        var yaw = player.Yaw;
        var x = -MathF.Sin(yaw);
        var z = -MathF.Cos(yaw);
        // The space adjoining the face the player aims at, where a wheel would go.
        var start = hit.Before;
        // The row's end is 12 blocks ahead, rounded to the grid. Example: yaw 0 gives x 0, z -1,
        // so the end is 12 blocks toward -Z.
        var end = start.Offset((int)MathF.Round(x * RowBlocks), 0, (int)MathF.Round(z * RowBlocks));
        // Half a metre sideways from the row's end, at right angles to the facing, where the
        // player walks to watch.
        var beside = Centre(end) + new Vector3(-z, 0, x) * 0.5f;
        Step(() => player.Hotbar.Hold(wheel), 0.4);
        Step(() => player.Hauling.LayRow(start, end), 0.3);
        Step(() => player.WalkTo(beside, false), 1);
        Step(() => player.Face(yaw, Mathf.DegToRad(-25)), 0.5);
        Godot.GD.Print($"Demo: a row of rollers from {start} to {end}.");
    }

    // -- the rope hoists --

    void Hoist()
    {
        var feet = player.FeetPosition;
        // The shaft plan is laid ahead of the player's feet, for the given depth.
        var plan = ShaftPlan.Ahead(BlockPos.FromMeters(feet.X, feet.Y + 0.01f, feet.Z), player.Yaw, metres);
        var along = Facing(plan);
        // Drum, crank, head pulley, platform and hopper may be set or carried; rope and rubble
        // have no place and must be carried.
        var parts = new (string, BlockPos?)[]
        {
            (plan.DrumItem, plan.Drum), ("crank", plan.Crank), (CartWheel, plan.HeadPulley), (RopeItem, null),
            (CartLogs, plan.Platform[^1]), ("hopper", plan.Hopper), ("granite_rubble", null)
        };
        Godot.GD.Print($"Demo: a rope hoist over a shaft {metres} m deep ahead of {plan.Feet}, facing {Mathf.RadToDeg(along):0}°.");
        // Up to 90 s for the server commands in the message to make the parts and dig the shaft.
        Await(() => Ready(parts) && Dug(plan),
            $"the shaft and the hoist's parts (type \"shaft NAME {metres}\" and then \"hoistparts NAME {metres}\" at the server)", 90);
        // The build waits in one step so its SetIfOpen checks run after the parts have arrived.
        Step(() =>
        {
            WalkTo(plan.At(-2, 3, 0));
            SetIfOpen(plan.DrumItem, plan.Drum, along);
            SetIfOpen("crank", plan.Crank!.Value, along);
            SetIfOpen(CartWheel, plan.HeadPulley, along);
            Await(() => client.Parts.ContainsKey(plan.Drum) && client.Parts.ContainsKey(plan.HeadPulley),
                "the drum and the head pulley to be set", 10);
            ClickRope(plan);
            AtTheBottom(plan, true);
            Step(() => Godot.GD.Print("Demo: on the platform, the rope tied; waiting to be lifted (type \"hoistcrank " + client.Name + " 30\" at the server)."), 0.1);
            Rise(plan);
        }, 0.1);
    }

    void MillHoist()
    {
        // Wheel keys are drawn first; the spacer parts use the head key.
        if (MillKeys() is not { } keys) return;
        (MillPlan Mill, ShaftPlan Shaft)? found = null;
        Await(() =>
        {
            // MillHere runs quietly because it is polled repeatedly until the mill is found; found
            // stays null until then.
            found = MillHere(true) is { } mill ? (mill, ShaftPlan.AtMill(mill, metres)) : null;
            if (found is not { } at) return false;
            var parts = new (string, BlockPos?)[]
            {
                (PaddleWheel, at.Mill.WaterWheels[0]), (keys.Head, at.Shaft.Spacers[^1]), ("clutch", at.Shaft.Clutch),
                (at.Shaft.DrumItem, at.Shaft.Drum), ("pawl", at.Shaft.Pawl), (CartWheel, at.Shaft.HeadPulley),
                (RopeItem, null), (CartLogs, at.Shaft.Platform[^1]), ("hopper", at.Shaft.Hopper)
            };
            return Ready(parts) && Dug(at.Shaft);
        }, $"the mill, its shaft and the hoist's parts (type \"mill NAME 10\", then \"millshaft NAME {metres}\" and \"hoistparts NAME {metres} mill\" at the server, and start the game with the --yaw the mill command says)", 90);
        Step(() =>
        {
            var (mill, plan) = found!.Value;
            var facing = Facing(plan);
            Godot.GD.Print($"Demo: a rope hoist the water turns, over a shaft {metres} m deep beside the mill at {mill.Feet}, facing {Mathf.RadToDeg(facing):0}°.");
            if (!StandingIn(AxleSide(mill)))
            {
                WalkTo(mill.Stair.At(0, 3, 0));
                WalkTo(AxleSide(mill));
            }
            // Spacers 1 and 0 are set before the paddle wheels, and the rest after them.
            SetIfOpen(keys.Head, plan.Spacers[1], facing);
            SetIfOpen(keys.Head, plan.Spacers[0], facing);
            SetIfOpen(PaddleWheel, mill.WaterWheels[1], facing);
            SetIfOpen(PaddleWheel, mill.WaterWheels[0], facing);
            foreach (var spacer in plan.Spacers.Skip(2))
                SetIfOpen(keys.Head, spacer, facing);
            var clutch = plan.Clutch!.Value;
            SetIfOpen("clutch", clutch, facing);
            SetIfOpen(plan.DrumItem, plan.Drum, facing);
            SetIfOpen("pawl", plan.Pawl, facing);
            SetIfOpen(CartWheel, plan.HeadPulley, facing);
            Await(() => client.Parts.ContainsKey(plan.Drum) && client.Parts.ContainsKey(plan.HeadPulley),
                "the drum and the head pulley to be set", 10);
            // The pull cord runs from the clutch to CordOver by two rope clicks, only when the
            // clutch has no cord yet.
            if (!client.Parts.TryGetValue(clutch, out var part) || part.Cord is null)
            {
                Step(() => player.Hotbar.Hold(RopeItem), 0.3);
                Step(() => Look(clutch), 0.3);
                Step(() => player.Hauling.Roping.Click(RopeItem, clutch), 0.4);
                Step(() => Look(plan.CordOver!.Value), 0.3);
                Step(() => player.Hauling.Roping.Click(RopeItem, plan.CordOver!.Value), 0.6);
                Await(() => client.Parts.TryGetValue(clutch, out var laid) && laid.Cord is not null,
                    "the clutch's pull cord to be laid", 10);
            }
            ClickRope(plan);
            AtTheBottom(plan, false);
            Pull(clutch, true);
            Rise(plan);
        }, 0.1);
    }

    void RoundTrip()
    {
        var feet = player.FeetPosition;
        // The nearest rope by the drum's distance to the feet; any farther than 64 m, or lacking a
        // clutch and pawl, ends the demo.
        var rope = client.Ropes.Values.OrderBy(r => Vector3.Distance(Centre3(r.Drum), feet)).FirstOrDefault();
        if (rope is null || Vector3.Distance(Centre3(rope.Drum), feet) > 64 || WaterHoist(rope) is not { } hoist)
        {
            Godot.GD.PrintErr("No water hoist with a clutch and a pawl on its drum within 64 m: build one first (--demo=millhoist), and stand on its platform at the top.");
            return;
        }
        Ride(rope, hoist.Clutch, hoist.Pawl, null);
    }

    // Down with the pawl lifted and the clutch out, then up again with the clutch in; a showcase also
    // looks round the gallery at the bottom.
    void Ride(RopeMessage rope, BlockPos clutch, BlockPos pawl, (Vector3 Along, Vector3 Across)? showcase)
    {
        // Captured when the first step runs, so later waits measure from the height then.
        var start = 0f;
        Step(() =>
        {
            start = player.FeetPosition.Y;
            Godot.GD.Print(FormattableString.Invariant($"Demo: a round trip alone, from {start:0.0} m: the pawl lifted, the cord pulled, down, the cord pulled, and up."));
            Look(pawl);
        }, 0.4);
        Step(() =>
        {
            // Throw is called only while the pawl is down; the wait below confirms it lifted.
            if (!client.Parts[pawl].Raised) client.Throw(pawl);
        }, 0.5);
        Await(() => client.Parts.TryGetValue(pawl, out var part) && part.Raised, "the drum's pawl to be lifted", 10);
        Pull(clutch, false);
        // Pulling the clutch out lets the platform go down; the ride counts as started 2 m below
        // the start.
        Await(() => player.FeetPosition.Y < start - RisenM, "the platform to start down", 20);
        Step(() =>
        {
            if (showcase.HasValue) LookUpTheShaft(rope);
            Godot.GD.Print("Demo: riding down.");
        }, 0.1);
        // Waits for every body the client knows to be still vertically, not only the platform.
        Await(() => client.Bodies.Values.All(b => MathF.Abs(b.Velocity.Y) < 0.05f),
            "the platform to come to rest at the bottom", showcase.HasValue ? ShowcaseRideSeconds : 120);
        if (showcase is { } ways)
        {
            Step(() => Godot.GD.Print(FormattableString.Invariant($"Demo: at the bottom, {start - player.FeetPosition.Y:0.0} m down; looking round the gallery.")), 0.5);
            // Each way is held for GalleryLookSeconds at a slight downward pitch.
            foreach (var way in new[] { ways.Along, ways.Across, -ways.Across })
                Step(() => player.Face(MathF.Atan2(-way.X, -way.Z), Mathf.DegToRad(-8)), GalleryLookSeconds);
        }
        Step(() => Godot.GD.Print(FormattableString.Invariant($"Demo: at the bottom, {start - player.FeetPosition.Y:0.0} m down; pulling the cord.")), 1);
        var bottom = 0f;
        // The bottom height is sampled after the pause, so the rise is measured from where the
        // platform rests.
        Step(() => bottom = player.FeetPosition.Y, 0.1);
        Pull(clutch, true);
        Await(() => player.FeetPosition.Y >= bottom + RisenM, "the water to lift the platform again", 30);
        Step(() =>
        {
            LookUpTheShaft(rope);
            Godot.GD.Print(FormattableString.Invariant($"Demo: riding back up, {player.FeetPosition.Y - bottom:0.0} m up so far."));
        }, 0.2);
    }

    void ShowHoist()
    {
        RopeMessage? found = null;
        // Only ropes owned by the Founders are considered; the nearest drum within 16 m of the
        // feet is found.
        Await(() => (found = client.Ropes.Values.Where(r => MechanismParts.IsFounders(r.Owner))
                        .OrderBy(r => Vector3.Distance(Centre3(r.Drum), player.FeetPosition)).FirstOrDefault()) is { } near &&
                    Vector3.Distance(Centre3(near.Drum), player.FeetPosition) <= ShowcaseWithinM,
            "the Founders' water hoist's yard (type \"tp NAME showhoist\" at the server)", 60);
        Step(() =>
        {
            var rope = found!;
            if (WaterHoist(rope) is not { } hoist)
            {
                Godot.GD.PrintErr("The Founders' water hoist has no clutch or pawl on its drum here.");
                return;
            }
            var pulley = rope.Pulleys[0].Item1;
            // The direction from the drum to the first pulley, kept level.
            var along = Vector3.Normalize(new Vector3(pulley.X - rope.Drum.X, 0, pulley.Z - rope.Drum.Z));
            var across = new Vector3(-along.Z, 0, along.X);
            // Across is flipped if needed so that the pulley lies on its positive side relative to
            // the clutch.
            across = Vector3.Dot(across, new Vector3(pulley.X - hoist.Clutch.X, 0, pulley.Z - hoist.Clutch.Z)) < 0
                ? -across
                : across;
            Godot.GD.Print($"Demo: the Founders' water hoist, its drum at {rope.Drum}: calling its platform up, riding it down to the gallery and back up.");
            // If the platform isn't already up, the clutch goes in to call it, and the player
            // walks to the gate to watch.
            if (!PlatformUp(rope.Id))
            {
                Pull(hoist.Clutch, true);
                var yard = player.FeetPosition.Y;
                var gate = Centre(pulley);
                gate.Y = yard;
                // Stands 1.75 m back from the pulley and half a metre across, at the yard's
                // height.
                WalkTo(gate - along * GateBackM + across * 0.5f);
                Step(() =>
                {
                    // Looks 1 m past the pulley, 0.1 m above the yard, into the shaft.
                    var shaft = Centre(pulley) + along * ShaftLookAlongM;
                    shaft.Y = yard + ShaftLookUpM;
                    LookAt(shaft);
                }, 0.2);
            }
            // Up to 150 s for the platform to stand still above the feet and for every gate nearby
            // to be open.
            Await(() => PlatformUp(rope.Id) && FoundersGateOpen(pulley),
                "the platform to come up the shaft and the gate to open", ShowcaseRideSeconds);
            Vector3? onto = null;
            Step(() =>
            {
                // Two moves: first to a metre short of the platform's edge, then onto the spot
                // itself.
                onto = RideSpot();
                if (onto is { } spot) player.WalkTo(spot - along * EdgeBackM, false);
            }, 0.5);
            Step(() =>
            {
                if (onto is { } spot) player.WalkTo(spot, true);
            }, 0.5);
            // Within 0.3 m of the top spot and standing on ground.
            Await(() => RideSpot() is { } spot && Vector3.Distance(spot, player.FeetPosition) < 0.3f &&
                        client.LocalBody.OnGround, "the player to be on the platform", 10);
            Ride(rope, hoist.Clutch, hoist.Pawl, (along, across));
        }, 0.1);
    }

    // Whether the platform tied to the rope stands still above the player's feet.
    bool PlatformUp(int id) =>
        client.Ropes.TryGetValue(id, out var rope) && rope.TieBody != 0 &&
        client.Bodies.TryGetValue(rope.TieBody, out var body) && MathF.Abs(body.Velocity.Y) < 0.05f &&
        RideSpot() is { } spot && spot.Y > player.FeetPosition.Y + 0.25f;

    // Whether the gates around the pulley are open: none shut, and at least one open.
    bool FoundersGateOpen(BlockPos pulley)
    {
        var shut = client.Blocks.ByKey("founders_gate").Id;
        var open = client.Blocks.ByKey("founders_gate_open").Id;
        var opened = 0;
        // Any shut gate in the cube fails at once; otherwise at least one open gate is needed.
        for (var y = -GateWithinBlocks; y <= GateWithinBlocks; y++)
        for (var z = -GateWithinBlocks; z <= GateWithinBlocks; z++)
        for (var x = -GateWithinBlocks; x <= GateWithinBlocks; x++)
        {
            var block = client.World.GetBlock(pulley.Offset(x, y, z));
            if (block == shut) return false;
            opened += block == open ? 1 : 0;
        }
        return opened > 0;
    }

    void ShowConveyor()
    {
        (BeltMessage Belt, BlockPos Hopper, BlockPos Clutch, BlockPos Head)? found = null;
        Await(() => (found = FoundersConveyor()) is not null,
            "the Founders' water-wheel conveyor's hopper within reach (type \"tp NAME showconveyor bottom\" at the server)", 60);
        Step(() =>
        {
            var (belt, hopper, clutch, head) = found!.Value;
            // Summed over every inventory entry of rubble; the fill is refused with fewer than
            // 199.
            var carried = client.Inventory.Where(e => e.Item1 == "granite_rubble").Sum(e => e.Item2);
            if (carried < 199)
            {
                Godot.GD.PrintErr("Too little broken stone carried to fill the hopper: type \"give NAME granite_rubble 1000\" at the server first.");
                return;
            }
            var had = client.Parts[hopper].ContentsKg;
            // Target is the hopper's capacity of 2,000 kg or what it could reach, less one block,
            // plus a kilogram. Example: empty hopper, 1,000 carried gives 801.
            var full = Math.Min(2000, (double)(had + carried)) - BlockKg + 1;
            Godot.GD.Print(FormattableString.Invariant($"Demo: the Founders' water-wheel conveyor: filling its hopper at {hopper} with {Math.Min((double)carried, 2000 - had):#,0} kg, pulling the cord and running it."));
            Step(() =>
            {
                Look(hopper);
                player.Hotbar.Hold("granite_rubble");
            }, 0.4);
            // Ends once the hopper reaches the target or the rubble runs out, using it every 0.6
            // s.
            Await(() => client.Parts.TryGetValue(hopper, out var part) && part.ContentsKg >= full || !Carries("granite_rubble"),
                "the hopper to be filled", 30, () => client.UseItem("granite_rubble", hopper), 0.6);
            Pull(clutch, true);
            Step(() =>
            {
                // Looks at the point 60% of the way from the tail to the clutch's wheel.
                var tail = Centre(belt.Passages[0].Item1);
                LookAt(tail + (Centre(head) - tail) * 0.6f);
                Godot.GD.Print("Demo: the river runs the belt up the stair.");
            }, holdSeconds > 0 ? holdSeconds : ConveyorRunSeconds);
            Pull(clutch, false);
            Step(() => Godot.GD.Print("Demo: the belt stops, its pawl holding it."), 0.1);
        }, 0.1);
    }

    // A Founders' belt whose tail feeds from a hopper within reach, with the clutch on one of its wheels' axles.
    (BeltMessage Belt, BlockPos Hopper, BlockPos Clutch, BlockPos Head)? FoundersConveyor()
    {
        var eye = client.LocalBody.EyePosition;
        foreach (var belt in client.Belts.Values.Where(b => MechanismParts.IsFounders(b.Owner) && b.Passages.Count > 0))
        {
            var tail = belt.Passages[0].Item1;
            // A hopper whose feeding wheel is this belt's tail.
            var hopper = client.Parts.Keys
                .Where(p => client.Parts[p].Kind == PartKind.Hopper &&
                            MechanismParts.WheelForHopper(p, PartAt) is { } wheel && wheel.Position == tail)
                .Cast<BlockPos?>().FirstOrDefault();
            // The first distinct wheel on the belt whose axle carries a clutch; that wheel is
            // returned as the head.
            var driven = belt.Passages.Select(p => p.Item1).Distinct()
                .Select(w => (Wheel: w, Clutch: MechanismParts.AxleOf(w, PartAt, 512)
                    .FirstOrDefault(p => p.Kind == PartKind.Clutch)))
                .FirstOrDefault(w => w.Clutch is not null);
            // The hopper must be within 5 m of the eye, and the belt needs a clutch.
            if (hopper is { } at && Vector3.Distance(eye, Centre(at)) <= 5 && driven.Clutch is { } clutch)
                return (belt, at, clutch.Position, driven.Wheel);
        }
        return null;
    }

    void LookUpTheShaft(RopeMessage rope)
    {
        // Aims at the last pulley or, if none, the drum, with the pitch capped at 60° up.
        var top = rope.Pulleys.Count > 0 ? rope.Pulleys[^1].Item1 : rope.Drum;
        var to = Centre(top) - client.LocalBody.EyePosition;
        player.Face(MathF.Atan2(-to.X, -to.Z),
            MathF.Min(Mathf.DegToRad(60), MathF.Atan2(to.Y, MathF.Sqrt(to.X * to.X + to.Z * to.Z))));
    }

    // The clutch on the drum's axle and the pawl on its drum, if the hoist has both.
    (BlockPos Clutch, BlockPos Pawl)? WaterHoist(RopeMessage rope)
    {
        // The clutch on the drum's axle, and a pawl whose crank wheel is the drum itself; both are
        // needed.
        var clutch = MechanismParts.AxleOf(rope.Drum, PartAt, 512).FirstOrDefault(p => p.Kind == PartKind.Clutch);
        if (clutch is null) return null;
        var pawl = client.Parts.Keys
            .Where(p => client.Parts[p].Kind == PartKind.Pawl &&
                        MechanismParts.WheelForCrank(p, PartAt)?.Position == rope.Drum)
            .Cast<BlockPos?>().FirstOrDefault();
        return pawl is { } at ? (clutch.Position, at) : null;
    }

    // Looks at the clutch's pull cord and pulls it, if the clutch isn't already as wanted.
    void Pull(BlockPos clutch, bool engaged)
    {
        // A clutch without a cord does nothing here, and the wait after it then runs to its 10 s
        // limit and stops the demo.
        Step(() =>
        {
            if (!client.Parts.TryGetValue(clutch, out var part) || part.Cord is not { } cord) return;
            var eye = client.LocalBody.EyePosition;
            // Aims at the point of the cord nearest the eye.
            var near = cord.Nearest(clutch, eye);
            var to = new Godot.Vector3(near.X - eye.X, near.Y - eye.Y, near.Z - eye.Z);
            player.Face(MathF.Atan2(-to.X, -to.Z), MathF.Atan2(to.Y, MathF.Sqrt(to.X * to.X + to.Z * to.Z)));
            // Pulled only when the clutch isn't already in the wanted state, since a pull toggles
            // it.
            if (part.Engaged != engaged) client.PullCord(clutch);
        }, 0.5);
        Await(() => client.Parts.TryGetValue(clutch, out var part) && part.Engaged == engaged,
            engaged ? "the clutch to go in" : "the clutch to come out", 10);
    }

    // Whether each part is carried, or already set or laid where it goes.
    bool Ready(IEnumerable<(string Item, BlockPos? At)> needs) =>
        needs.All(n => Carries(n.Item) ||
                       n.At is { } at && (client.Parts.ContainsKey(at) || client.World.IsSolid(at)));

    /// <summary>
    /// Steps onto the nearest ride spot if it is at most 0.6 m above the feet, then looks up at
    /// 55°.
    /// </summary>
    void Ride()
    {
        if (RideSpot() is not { } spot)
        {
            Godot.GD.PrintErr("Nothing to ride within 4 m: build a hoist first (--demo=hoist), or stand by what a rope has lifted.");
            return;
        }
        var feet = player.FeetPosition;
        if (spot.Y - feet.Y > 0.6f)
        {
            Godot.GD.PrintErr(FormattableString.Invariant($"What's lifted is too high to step onto: tp NAME onto it first ({spot.X:0.##} {spot.Y + 0.01f:0.##} {spot.Z:0.##})."));
            return;
        }
        Godot.GD.Print(FormattableString.Invariant($"Demo: stepping onto what a rope lifts, at {spot.X:0.##} {spot.Y:0.##} {spot.Z:0.##}, and staying on it."));
        // A walk is enqueued only when the spot is more than 0.2 m away horizontally.
        if (Vector3.Distance(new Vector3(feet.X, 0, feet.Z), new Vector3(spot.X, 0, spot.Z)) > 0.2f)
            Step(() => player.WalkTo(spot, false), 0.5);
        Step(() => player.Face(player.Yaw, Mathf.DegToRad(55)), 0.3);
    }

    // The nearest open top of anything a rope lifts, or of what a slack rope is tied to, within reach.
    Vector3? RideSpot()
    {
        var feet = player.FeetPosition;
        var size = 0.5f;
        var spots = new List<Vector3>();
        foreach (var body in client.Bodies.Values)
        {
            var place = client.BodyAt(body.Id, client.PredictedTick) ?? body.Position;
            // Spaces this body already fills with a piece or a part.
            var taken = body.Pieces.Select(p => p.Item1).Concat(body.Parts.Select(p => p.Position)).ToHashSet();
            // A piece with nothing of its own body above has an open top. Its spot is the top
            // face's centre in metres, offset by the body's position. Example: piece (0,0,0) at
            // (10,5,3) gives (10.25, 5.5, 3.25).
            spots.AddRange(body.Pieces.Where(p => !taken.Contains(p.Item1.Offset(0, 1, 0)))
                .Select(p => place + new Vector3((p.Item1.X + 0.5f) * size, (p.Item1.Y + 1) * size, (p.Item1.Z + 0.5f) * size)));
        }
        // Slack ropes, tied to no body, still mark the blocks connected to their tie as spots.
        foreach (var rope in client.Ropes.Values.Where(r => r.TieBody == 0))
        {
            // Open tops are those with no part, air above, and no part above.
            var tied = BodyFinder.Find(rope.Tie, p => client.Blocks[client.World.GetBlock(p)], PartAt,
                _ => false, _ => false, (Func<BlockPos, SpacePieces>?)null);
            spots.AddRange(tied.Members
                .Where(m => m != rope.Tie && PartAt(m) is null && client.World.GetBlock(m.Offset(0, 1, 0)) == 0 &&
                            PartAt(m.Offset(0, 1, 0)) is null)
                .Select(m => new Vector3((m.X + 0.5f) * size, (m.Y + 1) * size, (m.Z + 0.5f) * size)));
        }
        // Spots beyond 4 m are dropped; the nearest of the rest is returned, or null.
        return spots.Where(s => Vector3.Distance(s, feet) <= RideWithinM)
            .OrderBy(s => Vector3.Distance(s, feet))
            .Cast<Vector3?>().FirstOrDefault();
    }

    /// <summary>
    /// Clicks the rope onto the drum and then the head pulley; AtTheBottom ties it.
    /// </summary>
    void ClickRope(ShaftPlan plan)
    {
        Step(() => player.Hotbar.Hold(RopeItem), 0.3);
        Step(() => Look(plan.Drum), 0.3);
        Step(() => player.Hauling.Roping.Click(RopeItem, plan.Drum), 0.4);
        Step(() => Look(plan.HeadPulley), 0.3);
        Step(() => player.Hauling.Roping.Click(RopeItem, plan.HeadPulley), 0.6);
    }

    // At the shaft's bottom: the platform's logs, the hopper (filled if asked), then the rope tied.
    void AtTheBottom(ShaftPlan plan, bool fill)
    {
        var size = 0.5f;
        var bottom = plan.Bottom;
        // The bottom space in metres, centred across but at floor height, so it matches the feet.
        var at = new Vector3((bottom.X + 0.5f) * size, bottom.Y * size, (bottom.Z + 0.5f) * size);
        Step(() => Godot.GD.Print(FormattableString.Invariant($"Demo: the rope is clicked from the drum over the head pulley; waiting to be put at the bottom (type \"tp {client.Name} {at.X:0.##} {at.Y + 0.01f:0.##} {at.Z:0.##}\" at the server).")), 0.1);
        // Up to 180 s for a teleport there; the player must be within a metre and on ground.
        Await(() => Vector3.Distance(player.FeetPosition, at) < 1 && client.LocalBody.OnGround,
            "the player to be put at the bottom of the shaft", 180);
        Step(() => Look(plan.Platform[0]), 0.5);
        // Each 0.5 s, the first platform space that isn't timber is filled if it is air.
        Await(() => plan.Platform.All(p => client.Blocks[client.World.GetBlock(p)].Key == "timber"),
            "the platform's and its post's stacked logs", 20, () =>
            {
                player.Hotbar.Hold(CartLogs);
                var open = plan.Platform.FirstOrDefault(p => client.Blocks[client.World.GetBlock(p)].Key != "timber");
                if (client.World.GetBlock(open) == 0) client.RequestFill(open, CartLogs, false, 255);
            }, 0.5);
        SetIfOpen("hopper", plan.Hopper, Facing(plan));
        if (fill)
            Await(() => client.Parts.TryGetValue(plan.Hopper, out var hopper) && hopper.ContentsKg >= HopperKg - 1,
                "the hopper to be filled", 20, () =>
                {
                    player.Hotbar.Hold("granite_rubble");
                    client.UseItem("granite_rubble", plan.Hopper);
                }, 0.6);
        WalkTo(plan.RiderSpot);
        Step(() => player.Hotbar.Hold(RopeItem), 0.3);
        Step(() => Look(plan.Tie), 0.4);
        Step(() => player.Hauling.Roping.Click(RopeItem, plan.Tie), 0.2);
        Await(() => client.Ropes.Values.Any(r => r.Drum == plan.Drum), "the rope to be tied", 10);
    }

    /// <summary>
    /// Waits for the platform to carry the player 2 m above the shaft's bottom, then looks up at
    /// the head pulley.
    /// </summary>
    void Rise(ShaftPlan plan)
    {
        // The bottom level in metres. Example: feet level 40 and depth 20 give 21 × 0.5 = 10.5, so
        // the wait ends at 12.5.
        var top = (plan.Feet.Y - plan.Depth + 1) * 0.5f;
        Await(() => player.FeetPosition.Y >= top + RisenM, "the platform to be lifted", 180);
        Step(() =>
        {
            var to = Centre(plan.HeadPulley) - client.LocalBody.EyePosition;
            player.Face(MathF.Atan2(-to.X, -to.Z),
                MathF.Min(Mathf.DegToRad(60), MathF.Atan2(to.Y, MathF.Sqrt(to.X * to.X + to.Z * to.Z))));
            Godot.GD.Print(FormattableString.Invariant($"Demo: riding the platform up, {player.FeetPosition.Y - top:0.0} m up so far."));
        }, 0.2);
    }

    /// <summary>
    /// The shaft counts as dug when its beam and drum posts are solid and the space at (2, 4, -1)
    /// is air.
    /// </summary>
    bool Dug(ShaftPlan plan) =>
        client.World.IsSolid(plan.Beam) && client.World.GetBlock(plan.At(2, 4, -1)) == 0 &&
        plan.DrumPost.All(client.World.IsSolid);

    /// <summary>
    /// Same yaw convention as Yaw, from the shaft's length.
    /// </summary>
    static float Facing(ShaftPlan plan) => MathF.Atan2(-plan.Along.Item1, -plan.Along.Item2);

    // -- the walking and clicking --

    MechanismPart? PartAt(BlockPos position) =>
        client.Parts.TryGetValue(position, out var message) ? message.ToPart() : null;

    /// <summary>
    /// The standing spot at a stair column, on the stair's centre line.
    /// </summary>
    void WalkTo(StairPlan plan, int column) => WalkTo(plan.Standing(column, 0));

    void WalkTo(BlockPos space) => WalkTo(Centre(space));

    /// <summary>
    /// Each walk is its own step; WhenStill holds the next one while the player reports a running
    /// script.
    /// </summary>
    void WalkTo(Vector3 place) => Step(() => player.WalkTo(place, false), 0.2);

    /// <summary>
    /// Two steps: face the way given, pitched 20° down, holding the item; then use it on the space.
    /// </summary>
    void Set(string item, BlockPos place, float facing)
    {
        Step(() =>
        {
            player.Face(facing, Mathf.DegToRad(-20));
            player.Hotbar.Hold(item);
        }, 0.3);
        Step(() => client.UseItem(item, place), 0.4);
    }

    /// <summary>
    /// Checked when the step is enqueued, not when it runs, so a part set meanwhile is set again.
    /// </summary>
    void SetIfOpen(string item, BlockPos place, float facing)
    {
        if (!client.Parts.ContainsKey(place)) Set(item, place, facing);
    }

    /// <summary>
    /// Same as Centre: block to metres, centred.
    /// </summary>
    static Vector3 Centre3(BlockPos position) =>
        new Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * 0.5f;

    void Look(BlockPos block) => LookAt(Centre(block));

    void LookAt(Vector3 at)
    {
        var to = at - client.LocalBody.EyePosition;
        // Yaw from the horizontal direction; pitch from height over horizontal distance.
        player.Face(MathF.Atan2(-to.X, -to.Z), MathF.Atan2(to.Y, MathF.Sqrt(to.X * to.X + to.Z * to.Z)));
    }

    /// <summary>
    /// A block's distance along the stair from its feet, in blocks. Example: along (0,-1), feet Z
    /// 20, place Z 14 gives 6.
    /// </summary>
    static int Column(StairPlan plan, BlockPos place) =>
        (place.X - plan.Feet.X) * plan.Along.Item1 + (place.Z - plan.Feet.Z) * plan.Along.Item2;

    /// <summary>
    /// An empty name is never carried, so unmakeable keys count as missing.
    /// </summary>
    bool Carries(string item) => item.Length > 0 && client.Inventory.Any(e => e.Item1 == item);

    /// <summary>
    /// True when the feet, lifted 0.01 m, fall in the given space.
    /// </summary>
    bool StandingIn(BlockPos space)
    {
        var feet = player.FeetPosition;
        return BlockPos.FromMeters(feet.X, feet.Y + 0.01f, feet.Z) == space;
    }

    /// <summary>
    /// Only queues; the action runs later in Next.
    /// </summary>
    void Step(Action action, double wait) => _steps.Enqueue((action, wait));

    // A step that, unless already done, waits until it is, running meanwhile every so often, or gives up.
    void Await(Func<bool> done, string what, double seconds, Action? meanwhile = null, double every = 0.5) =>
        Step(() =>
        {
            // Already true when it runs, so no waiting is set up and the queue moves on after 0.1
            // s.
            if (done()) return;
            Godot.GD.Print("Demo: waiting for " + what + ".");
            // The deadline counts from when this step runs, not from when it was enqueued.
            _waiting = new Waiting(done, what, Time.GetTicksMsec() / 1000.0 + seconds, meanwhile, every);
        }, 0.1);

    /// <summary>
    /// An empty queue ends the demo and clears Busy.
    /// </summary>
    void Next()
    {
        if (!_steps.TryDequeue(out var next))
        {
            Busy = false;
            return;
        }
        // The action may enqueue more steps; they run after everything already queued.
        next.Step();
        // Each step gets a new one-shot timer, so WhenStill runs once per step.
        tree.CreateTimer(next.WaitAfter).Timeout += WhenStill;
    }

    /// <summary>
    /// Decides when the next step may run, polling every 0.1 s.
    /// </summary>
    void WhenStill()
    {
        // Held while the player is running a script.
        if (player.IsRunningScript)
        {
            tree.CreateTimer(0.1).Timeout += WhenStill;
            return;
        }
        if (_waiting is { } waiting && !waiting.Done())
        {
            var now = Time.GetTicksMsec() / 1000.0;
            // Timing out drops the rest of the queue, so a failed wait ends the whole demo.
            if (now >= waiting.Until)
            {
                Godot.GD.PrintErr("Demo: gave up waiting for " + waiting.What + ".");
                _waiting = null;
                Busy = false;
                _steps.Clear();
                return;
            }
            // Next starts at 0, so the meanwhile action first runs at the first poll after the
            // wait begins.
            if (waiting.Meanwhile is { } meanwhile && now >= waiting.Next)
            {
                meanwhile();
                waiting.Next = now + waiting.Every;
            }
            tree.CreateTimer(0.1).Timeout += WhenStill;
            return;
        }
        _waiting = null;
        Next();
    }

    /// <summary>
    /// Block to metres: a block is half a metre, and the point is its centre. Example: (2,0,4)
    /// gives (1.25, 0.25, 2.25).
    /// </summary>
    static Vector3 Centre(BlockPos position) =>
        new Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * 0.5f;

    /// <summary>
    /// A pending wait: its condition, its label, its deadline in clock seconds, and an optional
    /// action repeated every Every seconds.
    /// </summary>
    sealed class Waiting(Func<bool> done, string what, double until, Action? meanwhile, double every)
    {
        public Func<bool> Done { get; } = done;
        public string What { get; } = what;
        public double Until { get; } = until;
        public Action? Meanwhile { get; } = meanwhile;
        public double Every { get; } = every;
        /// <summary>
        /// Clock time at or after which the meanwhile action next runs.
        /// </summary>
        public double Next { get; set; }
    }
}
