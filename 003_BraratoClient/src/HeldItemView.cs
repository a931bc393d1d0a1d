namespace Brarato.Client;

using System.Linq;
using Brarato.Core.Items;
using Brarato.Net;
using Godot;

/// <summary>
/// What the first-person hands hold: the mesh a view model builds, or for a hammerstone its stone or a plain
/// lump of its colour when it brings none.
/// </summary>
public partial class HeldItemView : Node3D
{
    /// <summary>
    /// Both must exist on the figure's AnimationPlayer, or Arms refuses the figure.
    /// </summary>
    private const string HoldMove = "FPHold";
    private const string SwingMove = "FPSwing";

    /// <summary>The swing's blow, as a fraction of its length: when the head lands.</summary>
    public const double SwingBlow = 0.333;
    /// <summary>
    /// Optional, like FPEmpty: the figure is kept without them.
    /// </summary>
    private const string EmptyHand = "HandEmpty_R";
    private const string EmptyMove = "FPEmpty";
    /// <summary>
    /// The figure is slid back by this, so its eyes land on this node's origin.
    /// </summary>
    private static readonly Vector3 Eyes = new(0f, 1.656f, -0.128f);
    private static readonly Color ScreenDark = new("#0b0d0e");
    private static readonly Color ScreenLit = new("#c79a4b");

    /// <summary>Where a tool's head comes to rest above the grip: each tool's model slides down by its head's
    /// height less this.</summary>
    private const float HeadOut = 0.52f;

    private GameClient? _client;
    private Node3D? _hand;
    private Skeleton3D? _skeleton;
    private AnimationPlayer? _moves;
    private Animation? _empty;
    private string _item = "";
    private Node3D? _model;
    private ShaderMaterial? _screen;
    /// <summary>
    /// The speed-up from the last Swing, never below 1.
    /// </summary>
    private double _swingRate;
    /// <summary>
    /// Zeroed on either outcome, so a failed reading doesn't leave a countdown running.
    /// </summary>
    private double _readingLeft;

    public double? HeldAt { get; set; }

    /// <summary>Wires the reading's countdown to what the server reports: the seconds being read, cleared when the
    /// reading arrives or fails.</summary>
    public void Initialize(GameClient client)
    {
        _client = client;
        _client.ReadingStarted += seconds => _readingLeft = seconds;
        _client.ReadingArrived += _ => _readingLeft = 0;
        _client.ReadingFailed += _ => _readingLeft = 0;
    }

    public override void _Ready()
    {
        // An empty grip, until the owner hands something over (Hold).
        _hand = new Node3D { Name = "Hand" };

        // The first-person figure's own arms, the grip hung from their right hand; without them (no figure, or
        // one lacking the bone or moves), just the grip.
        if (!Arms())
        {
            // Without arms the grip hangs straight from this node, at the eyes.
            AddChild(_hand);
        }
    }

    private bool Arms()
    {
        var figure = PlayerFigure.Instantiate();
        if (figure is null)
        {
            return false;
        }

        var skeleton = PlayerFigure.Skeleton(figure);
        var moves = PlayerFigure.Moves(figure);
        // Only the Held.R bone and the hold and swing moves are required.
        if (skeleton is null || moves is null || skeleton.FindBone("Held.R") < 0 || !moves.HasAnimation(HoldMove)
            || !moves.HasAnimation(SwingMove))
        {
            // Never entered the tree, so it is freed here.
            figure.Free();
            return false;
        }

        // Only the arms themselves hang in front of the eyes, their shadow off: every other mesh of the figure goes.
        foreach (var mesh in PlayerFigure.Meshes(figure).ToList())
        {
            if (mesh.Name == "Arms")
            {
                mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                mesh.LodBias = 100f; // no simpler levels of detail
            }
            else
            {
                // Safe while looping, since the meshes were copied to a list first.
                mesh.GetParent().RemoveChild(mesh);
                mesh.Free(); // the first-person body is the arms alone
            }
        }

        // Slid so the eyes sit at the origin; its animation driven by hand, FPHold (and FPEmpty) looping.
        figure.Position = -Eyes;
        AddChild(figure);
        ((AnimationMixer)moves).CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
        ((AnimationMixer)moves).GetAnimation(HoldMove).LoopMode = Animation.LoopModeEnum.Linear;
        if (((AnimationMixer)moves).HasAnimation(EmptyMove))
        {
            ((AnimationMixer)moves).GetAnimation(EmptyMove).LoopMode = Animation.LoopModeEnum.Linear;
        }

        // Fed from the first frame, so the skeleton has a pose before the first _Process.
        moves.Play(HoldMove, -1, 1f);
        // With update true the pose is applied now, although the player is in manual mode.
        moves.Seek(0, true);

        _skeleton = skeleton;
        _moves = moves;
        _empty = ((AnimationMixer)moves).HasAnimation(EmptyHand) ? ((AnimationMixer)moves).GetAnimation(EmptyHand) : null;

        // The grip's own bone, the right hand's attachment point: the held item hangs from it.
        var grip = new BoneAttachment3D { Name = "HeldR", BoneName = "Held.R" };
        // _hand was created in _Ready before Arms ran; it hangs here and nowhere else.
        skeleton.AddChild(grip);
        grip.AddChild(_hand);
        return true;
    }

    /// <summary>Holds the item in the hand — its view model where one is built, else a plain lump; empty for
    /// nothing.</summary>
    public void Hold(string item)
    {
        // The same item again keeps the built model rather than rebuilding it.
        if (item == _item)
        {
            return;
        }

        _item = item;
        _model?.QueueFree();
        // With no view model and no lump (anything but a hammerstone), _model is null and the hand
        // stays empty.
        _model = ItemModels.Build(_client!, item) ?? Lump(item);
        // Cleared so a previous model's screen material isn't lit.
        _screen = null;

        // A model's Screen piece gets its own copy of its material, so it can be lit apart from the others.
        if (_model is not null && ItemArt.Part(_model, "Screen") is { } screenPiece)
        {
            // Only the first copy's surface 0, and only a ShaderMaterial.
            if (ItemArt.Copies(screenPiece).FirstOrDefault() is { } copy && copy.GetSurfaceOverrideMaterial(0) is ShaderMaterial sign)
            {
                _screen = (ShaderMaterial)sign.Duplicate();
                copy.SetSurfaceOverrideMaterial(0, _screen);
            }
        }

        if (_model is not null)
        {
            // Every grip but Spear is placed as Projectile.
            PlayerFigure.PlaceInHand(_model, PlayerFigure.GripFor(_client!, item) == PlayerFigure.Grip.Spear ? PlayerFigure.Grip.Spear : PlayerFigure.Grip.Projectile);
            var key = ItemRegistry.TypeKey(item);
            if (_model.HasMeta("view"))
            {
                // A "view" meta sets the model's height outright and overrides the tool offsets.
                _model.Position = new Vector3(0f, _model.GetMeta("view").AsSingle(), 0f);
            }
            else if (_client!.Items.Contains(key) && (_client.Items[key].Weapon ?? _client.Items[key].Tool) is { } tool)
            {
                // Weapon wins over Tool. A pick sits at 0.52 − 0.6 = −0.08 m; unlisted kinds keep
                // their position.
                _model.Position = tool switch
                {
                    "pick" => new Vector3(0f, HeadOut - 0.6f, 0f),
                    "axe" => new Vector3(0f, HeadOut - 0.55f, 0f),
                    "mace" => new Vector3(0f, HeadOut - 0.57f, 0f),
                    "shovel" => new Vector3(0f, HeadOut - 0.77f, 0f),
                    _ => _model.Position
                };
            }

            _hand!.AddChild(_model);
        }
    }

    /// <summary>Plays one blow at this pace (seconds per strike): the swing sped up to fit, never slowed. Returns the
    /// seconds until the head lands; without the animation, at most <see cref="SwingBlow"/>.</summary>
    public double Swing(double seconds)
    {
        if (_moves is null)
        {
            // A 0.5 s pace gives min(0.333, 0.294) = 0.294 s.
            return System.Math.Min(SwingBlow, seconds * 0.588); // no animation to time to
        }

        var length = _moves.GetAnimation(SwingMove).Length;
        // A 1.2 s swing at a 0.6 s pace gives rate 2; a 2 s pace clamps to 1; paces under 0.1 s
        // count as 0.1.
        _swingRate = System.Math.Max(1d, length / System.Math.Max(0.1, seconds)); // sped up to fit, never slowed
        // Blends in from the hold over 0.05 s.
        _moves.Play(SwingMove, 0.05, 1f);
        _moves.Seek(0, false);
        return SwingBlow / _swingRate;
    }

    private Node3D? Lump(string item)
    {
        // Only a known hammerstone item that places as something gets a lump.
        if (item.Length == 0 || !_client!.Items.Contains(item) || _client.Items[item].PlaceAs is null || !MiningRules.IsHammerstone(_client.Items[item]))
        {
            return null;
        }

        // Basalt rubble is always dark; other stones take the speckled look only where one exists
        // for them.
        var look = item == "basalt_rubble" ? "hammerstone_dark" : ItemLooks.HasStone("hammerstone_speckled", item) ? "hammerstone_speckled@" + item : null;
        if (look is not null)
        {
            // With no hand model for the look, the plain lump is used instead.
            if (ItemArt.Hand(look) is { } stone)
            {
                return stone;
            }
        }

        var root = new Node3D { Name = "Lump" };
        // Height 0.13 against a 0.16 diameter gives a slightly flattened, low-poly stone.
        var mesh = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.08f, Height = 0.13f, RadialSegments = 6, Rings = 3 } };
        mesh.MaterialOverride = MadeUpLooks.Of(_client!, item, true, MadeUpLooks.Timber.Light, false);
        mesh.Position = new Vector3(0f, 0.14f, -0.01f);
        mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        root.AddChild(mesh);
        return root;
    }
}
