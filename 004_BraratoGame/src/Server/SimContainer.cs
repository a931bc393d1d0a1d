/*
 * Mutable container record; Despawn defaults to float.MaxValue and Dirty starts true.
 */
using System.Collections.Generic;
using Brarato.Core.Content;
using Godot;

namespace Brarato.Game.Server;

public sealed class SimContainer
{
	public int Id;
	public Vector3 Pos, Vel;
	public readonly List<ItemAmount> Items = new();
	public string Label = "";
	public float Despawn = float.MaxValue;
	public bool Dirty = true;
}
