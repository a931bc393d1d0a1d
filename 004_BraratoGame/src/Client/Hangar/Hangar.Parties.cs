/*
 * Declares the deploy states a party tab can be in.
 */
using Godot;
namespace Brarato.Game.Client.Hangar
{
    public partial class PartyTab : HangarTab
    {
        public enum DeployPhase { Deploy, Ready, Waiting, Searching, Connecting, Blocked, Solo }
    }
}
