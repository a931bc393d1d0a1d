using Brarato.Game.Client.Raid;
using Brarato.Game.Common.Net;
using Godot;

namespace Brarato.Game;

/// <summary>Pilot input sent with the guns aimed straight ahead.</summary>
public static class PilotSend
{
    public static void SendPilot(this RaidClient c, Vector3 translate, Vector3 rotate, PilotFlags flags)
        => c.SendPilot(translate, rotate, flags, Vector3.Forward);
}
