using System;
using System.Numerics;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Raid.Systems;

/// <summary>A drone as last received from the server.</summary>
public sealed class ClientDrone
{
    public int Id;
    public int Mothership;
    public int Target;
    public byte Type, Mode, Behaviour;
    public float Endurance;
    /// <summary>
    /// Qualified because System.Numerics also defines Vector3.
    /// </summary>
    public Godot.Vector3 Pos, Vel, Facing;
    public float Hp;
    public bool Firing;
    public Godot.Vector3 BeamEnd;
    /// <summary>
    /// Local time this drone state arrived.
    /// </summary>
    public float ReceivedAt;
}

/// <summary>A beam fired by one ship at a target, with its end points.</summary>
public readonly record struct ClientBeam(int Ship, byte Kind, int Target, Godot.Vector3 From, Godot.Vector3 To);
