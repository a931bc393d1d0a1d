namespace Brarato.Client;

using System.Linq;
using Core.World.Pieces;
using Godot;
using Net;

using NetVec = System.Numerics.Vector3;

/// <summary>
/// Lamps, torches and beacons casting pools of warm light on the ground around
/// them. Only the nearest twenty-four get a light each, moved between frames
/// rather than remade.
/// </summary>
public partial class PieceLights : Node3D
{
    /// <summary>How many lights there are allowed to be at once.</summary>
    public const int Pool = 24;

    /// <summary>The reach of a pool.</summary>
    public const float Reach = 40f;

    /// <summary>Closer than this and a pool is at its full strength.</summary>
    public const float FullWithin = 30f;

    // Four choices a second, not forty: they change when the eye moves or a pool
    // gives out, and a frame is too often.
    private const double ChooseEvery = 0.25;
    /// <summary>
    /// Moving more than two units since the last choice chooses again at once, without waiting out
    /// the quarter second.
    /// </summary>
    private const float ChooseAfter = 2f;

    private readonly OmniLight3D[] _lights = new OmniLight3D[Pool];
    private readonly PieceViews.LitLight?[] _on = new PieceViews.LitLight?[Pool];

    private PieceViews _views;

    /// <summary>
    /// Starts full so that the first frame with a camera chooses straight away.
    /// </summary>
    private double _sinceChosen = ChooseEvery;
    private Vector3 _chosenAt;

    // Where pools have faded out entirely.
    private float _fadeEnd = Reach;

    private GameClient _client;

    /// <summary>
    /// Called once before the node is added to the tree.
    /// </summary>
    public void Initialize(GameClient client, PieceViews views)
    {
        _client = client;
        _views = views;
    }

    public override void _Ready()
    {
        for (int i = 0; i < Pool; i++)
        {
            _lights[i] = new OmniLight3D
            {
                Name = $"Bracket{i}",
                LightEnergy = 0,
                LightSpecular = 0.3f,
                ShadowEnabled = false,
                Visible = false,
            };
            AddChild(_lights[i]);
        }
    }

    public override void _Process(double delta)
    {
        // Without a camera, or before the client is ready, the lights keep whatever they last
        // showed.
        if (_client.IsReady is false || GetViewport().GetCamera3D() is not { } cam)
        {
            return;
        }

        Vector3 eye = cam.GlobalPosition;

        _sinceChosen += delta;
        if (_sinceChosen >= ChooseEvery || eye.DistanceTo(_chosenAt) > ChooseAfter)
        {
            Choose(eye);
        }

        float now = (float)(Time.GetTicksMsec() / 1000.0);

        // Every pool fades with distance rather than popping on or off as its
        // turn comes.
        for (int i = 0; i < Pool; i++)
        {
            OmniLight3D light = _lights[i];
            if (_on[i] is not { } on)
            {
                light.Visible = false;
                continue;
            }

            float away = new Vector3(on.At.X, on.At.Y, on.At.Z).DistanceTo(eye);
            // Fades over the last ten units before _fadeEnd. With the end at 40, a pool 35 away is
            // at half strength. If the twenty-fifth lamp sits 32 away, the end drops to 32 and a
            // pool 30 away gets 0.2.
            float fall = Mathf.Clamp((_fadeEnd - away) / (Reach - FullWithin), 0f, 1f);

            bool burns = on.Holds != LampLight.Electric;
            // Each slot's phase is offset so the flames don't flicker together, and a pool kept in
            // its slot keeps its phase.
            float flicker = burns ? TorchModel.Flicker(now + (i * 1.7f)) : 1f;

            light.LightEnergy = Energy(on.Holds) * on.Brightness * fall * flicker;

            // Hidden when faint, which covers pools past the fade end and kinds with no energy.
            light.Visible = light.LightEnergy > 0.001f;
        }
    }

    /// <summary>Which twenty-four to light for the eye standing where it is.</summary>
    private void Choose(Vector3 eye)
    {
        _sinceChosen = 0;
        _chosenAt = eye;

        var eyeV = new NetVec(eye.X, eye.Y, eye.Z);
        var candidates = _views.Lit()
            .Select(l => (Lamp: l, Away: NetVec.Distance(l.At, eyeV)))
            .Where(l => l.Away < Reach)
            .OrderBy(l => l.Away)
            .Take(Pool + 1)
            .ToList();

        // Pools fade out by the first light left out, so none of them pops when
        // it drops out of the twenty-four.
        _fadeEnd = candidates.Count > Pool ? MathF.Min(Reach, candidates[Pool].Away) : Reach;

        var wanted = candidates.Take(Pool).Select(l => l.Lamp).ToList();

        // A pool that's still wanted keeps its node and its place rather than
        // being switched off and back on.
        for (int i = 0; i < Pool; i++)
        {
            if (_on[i] is { } held)
            {
                // Matched by position, and the fresh entry replaces the held one so brightness
                // follows it.
                int same = wanted.FindIndex(c => c.At == held.At);
                if (same >= 0)
                {
                    _on[i] = wanted[same];
                    wanted.RemoveAt(same);
                    continue;
                }
            }

            _on[i] = null;
        }

        int next = 0;
        // What remains of wanted is still nearest first, so the nearest newcomers fill the free
        // slots in slot order.
        for (int i = 0; i < Pool && next < wanted.Count; i++)
        {
            if (_on[i] is null)
            {
                PieceViews.LitLight lit = wanted[next++];
                _on[i] = lit;

                OmniLight3D light = _lights[i];
                light.Position = new Vector3(lit.At.X, lit.At.Y, lit.At.Z);
                light.OmniRange = Lamps.ReachM(lit.Holds);
                light.LightColor = lit.Holds == LampLight.Electric ? BulbColour : FlameColour;
            }
        }
    }

    /// <summary>
    /// Unknown kinds get no energy and so are never shown.
    /// </summary>
    private static float Energy(LampLight holds) => holds switch
    {
        LampLight.Point => 0.8f,
        LampLight.Wick => 0.35f,
        LampLight.Flare => 0.6f,
        LampLight.Electric => 2.5f,
        _ => 0f,
    };

    private static readonly Color FlameColour = new(1.00f, 0.74f, 0.48f, 1.0f);

    private static readonly Color BulbColour = new(1.00f, 0.82f, 0.55f, 1.0f);
}
