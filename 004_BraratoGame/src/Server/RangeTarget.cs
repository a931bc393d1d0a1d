/*
 * Plain mutable data holder. The required modifier means Kind, Label and BlueprintId must be set
 * when it is created; every other field starts at its default.
 */
using System;
using Brarato.Game.Common.Net;
using Godot;
namespace Brarato.Game.Server;

public sealed class RangeTarget
{
	public required string Kind;
	public required string Label;
	public required string BlueprintId;
	public float Range;
	public Vector3 Pos;
	public Quaternion Rot;
	public int Id;
	public float RespawnAt;
	public Vector3 Center;
	public float Radius;
	public float Speed;
	public float Phase;
}
