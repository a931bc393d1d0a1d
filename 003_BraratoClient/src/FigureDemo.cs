using Godot;
using System;
using System.Collections.Generic;
namespace Brarato.Client;

/// <summary>Godot node that shows PlayerFigure instances, drives their motions and fires strike
/// swings on a timer so the swing animation can be tuned over and over without a network game.</summary>
public partial class FigureDemo : Node3D
{
    public const string Busy = "Busy";

    readonly List<(PlayerFigure Figure, PlayerFigure.Motion Motion, double StrikeEvery)> _figures = [];
    double _clock;
    public int Count => _figures.Count;

    /// <summary>Adds a figure at <paramref name="at"/>, facing <paramref name="yaw"/> (radians),
    /// showing <paramref name="move"/> (<see cref="Busy"/> for the busy likeness). Busy figures move,
    /// and those in even slots strike every second or so. Returns it so a host can drive it further.</summary>
    public PlayerFigure Add(Vector3 at, float yaw, string move)
    {
        int index = _figures.Count;
        bool busy = move == Busy;
        var figure = new PlayerFigure { Showing = busy ? null : move };
        figure.Root.Position = at;
        figure.Root.Rotation = new Vector3(0f, yaw, 0f);
        AddChild(figure.Root);
        PlayerFigure.Motion motion = (index % 4) switch
        {
            0 => new PlayerFigure.Motion(2.78f, 0f, true, false, false),
            1 => new PlayerFigure.Motion(5.2f, 0f, true, false, false),
            2 => new PlayerFigure.Motion(1.39f, 0f, true, true, false),
            _ => new PlayerFigure.Motion(0f, 0f, true, false, false),
        };
        // Non-busy figures get slot 3's motion and StrikeEvery 0, which never strikes. Even busy
        // slots cycle through 0.9, 1.1 and 1.0 seconds for slots 0, 2 and 4.
        _figures.Add((figure, busy ? motion : new PlayerFigure.Motion(0f, 0f, true, false, false), busy && index % 2 == 0 ? 0.9 + 0.1 * (index % 3) : 0));
        return figure;
    }

    public override void _Process(double delta)
    {
        double before = _clock;
        _clock += delta;
        foreach (var entry in _figures)
        {
            // Fires when the clock crosses a multiple of StrikeEvery, so a frame spanning several
            // periods still swings only once. With 0.9, before 0.85 and clock 0.95, the floor goes
            // from 0 to 1.
            if (entry.StrikeEvery > 0 && Math.Floor(_clock / entry.StrikeEvery) > Math.Floor(before / entry.StrikeEvery))
                entry.Figure.Strike(0.12);                                      // a fresh swing on the schedule
            entry.Figure.Animate(delta, entry.Motion);
        }
    }
}
