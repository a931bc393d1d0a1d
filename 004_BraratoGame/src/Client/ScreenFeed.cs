using System.Collections.Generic;
using Godot;

namespace Brarato.Game.Client;

/// <summary>
/// Everything the ship's screen can show, as plain fields the host sets each
/// frame and reads synchronously.
/// </summary>
public sealed class ScreenFeed
{
    public bool Live;
    public string ShipName = "", SystemName = "", TargetName = "";
    public float Speed, Throttle, Heading, Heat;
    public float Hull = 1, Shield = 1, Power = 1;
    /// <summary>
    /// Both start at -1, a value no real distance or remaining time takes, so readers can tell they
    /// were never set.
    /// </summary>
    public float TargetDist = -1, TimeLeft = -1;
    public float Load;
    public readonly List<(Vector2 XZ, int Kind, bool Salient)> Contacts = new();
    public float TargetHull;
    public int Threats;
    public int Missiles;
    public bool Alarm;
    public string AlarmText = "";
    public readonly List<string> Log = new();
}
