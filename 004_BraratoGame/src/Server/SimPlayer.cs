/*
 * Mutable per-player server record with no behaviour. It groups identity, the ENet peer and
 * connection state, ship, crew and seat assignment, EVA position and velocity, oxygen and suit
 * health, last sequence numbers, outcome, kills, input and action rate counters, and party.
 */
using System;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
namespace Brarato.Game.Server;

public sealed class SimPlayer
{
	public Guid PlayerId;
	public ushort Index;
	public string Name = "";

	public ENetPacketPeer Peer;
	public bool Connected;
	public double DisconnectedAt;

	public bool Joined;
	public int ShipEntity;
	public CrewState Crew;
	public CrewStation AssignedStation = CrewStation.Pilot;
	public int SeatSlot = -1;
	public CrewStation SeatStation;
	public Vector3 EvaPos;
	public Vector3 EvaVel;
	public float Oxygen = 90;
	public float SuitHp = 100;
	public uint LastCrewSeq;
	public uint LastInputSeq;
	public Guid? AssignedShip;
	public PlayerOutcome? Outcome;
	public Guid? ExtractedOn;
	public int Kills;
	public string ShipLostTo;
	public double RateWindow;
	public int InputsInWindow;
	public int ActionsInWindow;
	public int Violations;
	public Vector3 ViewPos;
	public Guid? PartyId;
	public ushort Watching;
}
