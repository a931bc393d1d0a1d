using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Core.World.Generation;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The lanterns round the common, picked out of the fore square in a single pool
/// (<see cref="TownSquare.NearestLamps"/> has the story): a run that is standing
/// holds its lamp; a new one can only take an old one's light home once that light
/// has fallen below a level anyone could tell apart, so there is no sudden popping.
/// Dress, not a source of light night runs on.
/// </summary>
public partial class TownSquareLights : Node3D
{
    /// <summary>
    /// Reach, FadeLength and Range are in metres.
    /// </summary>
    private const float Size = 0.5f;                // Sim.BlockSize
    private const int Pool = 16;
    private const float Reach = 48f, FadeLength = 12f, Range = 20f, Energy = 1.2f, Falloff = 0.5f, Specular = 0.25f;
    private const double ChooseEvery = 0.25;        // s, or once the centre has moved ChooseAfter

    private const float ChooseAfter = 2f;           // m, whichever comes first
    private static readonly Color Warm = new("#FFD08A");
    private const float LitUnder = 3f, DarkUnder = 6f; // m the eye is below the paving: lit above, dark past
    // Low and far from grazing: at grade the floor's eye ray runs from head height
    // almost flat, and a lamp the floor hides is a lamp you stand on.
    private const float HighFrom = 4f, LeastFall = 0.36f, FurthestAhead = 60f;
    private readonly OmniLight3D[] _lights = new OmniLight3D[Pool];
    private readonly int[] _lampOf = new int[Pool];
    private readonly List<int> _chosen = new(Pool + 1);
    private GameClient _client = null!;
    private Predicate<int> _standing = null!;
    private BlockPos[] _lanterns = [];
    private System.Numerics.Vector3[] _places = [];
    private ushort _lantern;
    private float _paving;
    private int _beyond = -1;   // the lantern just past the pool, for lamps to know their limit by

    private float _glow = 0.25f;
    private double _sinceChosen = ChooseEvery;
    private Vector3 _chosenAt;

    public void Initialize(GameClient client)
    {
        _client = client;
        _lantern = client.Blocks.ByKey("lantern").Id;
        // A lamp counts as standing only while its block still holds the lantern, so a broken
        // lantern drops out at the next choice.
        _standing = lamp => _client.World.GetBlock(_lanterns[lamp]) == _lantern;
        client.LandmarksArrived += OnLandmarks;
    }

    public void SetNightGlow(float glow) => _glow = glow;

    public override void _Ready()
    {
        for (var i = 0; i < Pool; i++)
        {
            _lights[i] = new OmniLight3D
            {
                Name = $"Lamp{i}",
                LightColor = Warm, LightEnergy = 0f, LightSpecular = Specular,
                OmniRange = Range, OmniAttenuation = Falloff, ShadowEnabled = false, Visible = false,
            };
            _lampOf[i] = -1;
            AddChild(_lights[i], @internal: InternalMode.Disabled);
        }
    }

    public override void _Process(double delta)
    {
        if (!_client.IsReady || _places.Length == 0
            || GetViewport().GetCamera3D() is not { } eye)
        {
            Darken();
            return;
        }

        var at = eye.GlobalPosition;
        // Night fades in above glow 0.4 and is full at 1. Below the paving it dims from 3 m down
        // and is dark at 6 m. E.g. glow 0.7 with the eye 4.5 m under: 0.5 × 0.5 = 0.25.
        var gaslight = Mathf.Clamp((_glow - 0.4f) / 0.6f, 0f, 1f)
            * (1f - Mathf.Clamp((_paving - at.Y - LitUnder) / (DarkUnder - LitUnder), 0f, 1f));
        if (gaslight <= 0f)
        {
            Darken();
            return;
        }

        var centre = Centre(eye);
        _sinceChosen += delta;
        // Re-choose every 0.25 s, or sooner once the centre has moved more than 2 m across the
        // ground.
        if (_sinceChosen >= ChooseEvery || new Vector2(centre.X - _chosenAt.X, centre.Z - _chosenAt.Z).Length() > ChooseAfter)
        {
            Choose(centre);
        }

        // The fade reaches zero at the distance of the first lantern left out of the pool. E.g.
        // that lantern at 30 m: a lamp at 24 m gets (30 − 24) / 12 = 0.5. With none left out, the
        // limit is Reach.
        var throat = _beyond >= 0 ? MathF.Min(Reach, Across(_places[_beyond], centre)) : Reach;
        for (var i = 0; i < Pool; i++)
        {
            var light = _lights[i];
            // An empty slot gets no light.
            var fade = _lampOf[i] >= 0 ? Mathf.Clamp((throat - Across(_places[_lampOf[i]], centre)) / FadeLength, 0f, 1f) : 0f;
            light.LightEnergy = Energy * gaslight * fade;
            light.Visible = light.LightEnergy > 0.001f;
        }
    }

    private void OnLandmarks()
    {
        if (_client.Market is not { } market)
        {
            return;
        }

        _lanterns = TownSquare.LitLanterns(market).ToArray();
        // Block centre scaled to metres: block (2, 3, 4) sits at (1.25, 1.75, 2.25).
        _places = _lanterns.Select(l => new System.Numerics.Vector3(l.X + 0.5f, l.Y + 0.5f, l.Z + 0.5f) * Size).ToArray();
        _paving = market.Y * Size;
        // Slots index the previous lantern list, so all are emptied and the next frame re-chooses.
        Array.Fill(_lampOf, -1);
        _beyond = -1;
        _sinceChosen = ChooseEvery;
    }

    private void Choose(Vector3 centre)
    {
        _sinceChosen = 0;
        _chosenAt = centre;
        // One more than the pool is asked for, so the nearest lantern left out is known.
        TownSquare.NearestLamps(_places, new System.Numerics.Vector3(centre.X, centre.Y, centre.Z), Pool + 1, Reach, _standing, _chosen);
        _beyond = _chosen.Count > Pool ? _chosen[Pool] : -1;
        if (_beyond >= 0)
        {
            _chosen.RemoveAt(Pool);
        }

        for (var i = 0; i < Pool; i++)
        {
            // A slot keeps its lamp if still chosen, and removing that lamp leaves only newcomers
            // in _chosen. A slot whose lamp dropped out is freed.
            if (_lampOf[i] < 0 || !_chosen.Remove(_lampOf[i]))
            {
                _lampOf[i] = -1;
            }
        }

        int next = 0;
        for (var i = 0; i < Pool && next < _chosen.Count; i++)
        {
            if (_lampOf[i] < 0)
            {
                var lamp = _chosen[next++];
                _lampOf[i] = lamp;
                // A light is moved only when it takes a new lamp.
                _lights[i].Position = new Vector3(_places[lamp].X, _places[lamp].Y, _places[lamp].Z);
            }
        }
    }

    /// <summary>Where the ground there and now is light from: the floor where you
    /// can see it, else dead ahead is down the slope and down steps, and down is
    /// where the lamps are by day anyway.</summary>
    private Vector3 Centre(Camera3D camera)
    {
        var at = camera.GlobalPosition;
        var aloft = at.Y - _paving - 4f;                 // eye level on the paving
        var gaze = -camera.GlobalBasis.Z;
        var ahead = new Vector2(gaze.X, gaze.Z);
        // At or below standing eye height, or looking straight up or down, the centre is the eye
        // itself.
        if (aloft <= 0f || ahead.Length() < 0.01f)
        {
            return at;
        }

        // The slope is at least 0.36, so a near-level look stops short. E.g. 6 m aloft: level
        // gives 6 / 0.36 ≈ 16.7 m ahead, 45° down gives 6 m. Never past 60 m.
        var fall = MathF.Max(-gaze.Y / ahead.Length(), LeastFall);
        var away = ahead.Normalized() * MathF.Min(aloft / fall, FurthestAhead);
        // Keeps the eye's height; distances use only X and Z.
        return new Vector3(at.X + away.X, at.Y, at.Z + away.Y);
    }

    private void Darken()
    {
        foreach (var light in _lights)
        {
            light.Visible = false;
        }

        // So the first lit frame chooses at once.
        _sinceChosen = ChooseEvery;
    }

    private static float Across(System.Numerics.Vector3 lamp, Vector3 at) => new Vector2(lamp.X - at.X, lamp.Z - at.Z).Length();
}
