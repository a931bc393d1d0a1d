/*
 * Turns world events from GameClient into short-lived 3D effects: flakes when a block is chipped,
 * a bigger burst when a chipped spot opens up, a tweened falling block that raises dust where it
 * lands, and Thud for placed blocks. Initialize has to run first, since it hooks the client events
 * and builds the shared meshes. _damaged remembers which block was chipped at each position, so
 * the break burst can still take that block's colour after the world has changed. MiningHits
 * decides which damage updates count as fresh blows and is kept up to date on chunks, unloads and
 * block changes. Effects far from the camera are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The sound of mining that you can see: a little cloud of matching-colour flakes when a block starts
/// to break, and the shards flying when it comes down. The block underneath was already there when the
/// first blow landed, so it's still there to take its colour and texture from.
/// </summary>
public partial class MiningEffects : Node3D
{
	/// <summary>
	/// How long particle nodes live before being freed; it outlasts both particle lifetimes (0.8
	/// and 0.9 s), so the last pieces finish first.
	/// </summary>
	const double Lifetime = 1.2;
	static readonly Color FreshWood = new(0.82f, 0.68f, 0.48f);

	/// <summary>
	/// Block type last chipped at each position; an entry is removed only when that position turns
	/// open.
	/// </summary>
	readonly Dictionary<BlockPos, ushort> _damaged = [];
	readonly MiningHits _hits = new();
	/// <summary>
	/// One material per block type, made the first time that block falls and reused afterwards.
	/// </summary>
	readonly Dictionary<ushort, StandardMaterial3D> _blockMaterials = [];
	GameClient _client = null!;
	BoxMesh _piece = null!;
	BoxMesh _block = null!;

	public void Initialize(GameClient client)
	{
		_client = client;
		// The flake mesh takes its colour from each particle's colour through vertex colours.
		_piece = new BoxMesh { Size = new Vector3(0.05f, 0.04f, 0.05f), Material = new StandardMaterial3D
		{
			VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true, Roughness = 1
		} };
		// One world cell is 0.5 scene units; the falling block is drawn a little smaller than
		// that, at 0.49.
		_block = new BoxMesh { Size = Vector3.One * 0.5f * 0.98f };

		client.DamageChanged += OnChipped;
		client.BlockChanged += OnChanged;
		client.BlocksFell += message =>
		{
			// At most 64 falls in one message are animated; the rest land without an effect.
			foreach (var (from, to, block) in message.Falls.Take(64)) Fall(from, to, block);
		};
		client.ChunkArrived += chunk => _hits.ChunkArrived(chunk, Now());
		client.ColumnUnloaded += _hits.ColumnUnloaded;
	}

	static double Now() => Time.GetTicksMsec() / 1000.0;

	void OnChipped(BlockPos position)
	{
		var block = _client.World.GetBlock(position);
		// Damage updates that MiningHits does not count as a new blow, and blocks not drawn whole,
		// make no flakes.
		if (!_hits.IsHit(position, _client.Damage.GetValueOrDefault(position), Now())) return;
		if (!_client.Blocks[block].IsDrawnWhole) return;
		_damaged[position] = block;
		Burst(position, block, 9, 2.2f, Cut(block));
	}

	void OnChanged(BlockPos position, ushort block)
	{
		_hits.BlockChanged(position, Now());
		// Only a change to an open block bursts, with 22 pieces in the chipped block's colour; a
		// chipped spot replaced by something solid keeps its entry.
		if (!_client.Blocks[block].IsOpen) return;
		if (_damaged.Remove(position, out var was)) Burst(position, was, 22, 2.8f, Cut(was));
	}

	void Fall(BlockPos from, BlockPos to, ushort block)
	{
		float cell = 0.5f;
		// Block coordinates go to the centre of the cell in scene units: X 3 becomes 3.5 × 0.5 =
		// 1.75.
		Vector3 start = new Vector3(from.X + 0.5f, from.Y + 0.5f, from.Z + 0.5f) * cell;
		Vector3 end = new Vector3(to.X + 0.5f, to.Y + 0.5f, to.Z + 0.5f) * cell;
		var camera = GetViewport().GetCamera3D();
		if (camera is null || camera.GlobalPosition.DistanceTo(end) > 60)
		{
			return;
		}
		if (!_blockMaterials.TryGetValue(block, out var material))
		{
			var colour = _client.Blocks[block].ColorRgba;
			material = new StandardMaterial3D
			{
				AlbedoColor = new Color(colour.X, colour.Y, colour.Z),
				Roughness = 1
			};
			_blockMaterials[block] = material;
		}
		var falling = new MeshInstance3D { Mesh = _block, MaterialOverride = material, Position = start };
		AddChild(falling);
		// Free-fall time sqrt(2h / 9.8) with a floor of 0.15 s: a two-block drop (h = 1.0) takes
		// about 0.45 s, and the quadratic ease-in speeds it up like a fall.
		var seconds = Math.Max(0.15, Math.Sqrt(2 * Math.Max(0, start.Y - end.Y) / 9.8));
		var tween = CreateTween();
		tween.TweenProperty(falling, "position", end, seconds)
			.SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
		tween.TweenCallback(Callable.From(() =>
		{
			falling.QueueFree();
			// Dust rises from near the floor of the landing cell, 0.225 below its centre.
			Dust(end - new Vector3(0, cell * 0.45f, 0), block);
		}));
	}

	/// <summary>The block you put down settles with a thud: crack out from where it sits, and dirt.</summary>
	public void Thud(BlockPos at, ushort block)
	{
		var cell = 0.5f;
		// A placed block bursts in its own colour, with no cut colour, and dust sits just above
		// the cell floor.
		Burst(at, block, 14, 3);
		Dust(new Vector3(at.X + 0.5f, at.Y + 0.05f, at.Z + 0.5f) * cell, block);
	}

	void Dust(Vector3 at, ushort block)
	{
		var colour = _client.Blocks[block].SideColorRgba;
		var dust = new CpuParticles3D
		{
			Mesh = _piece,
			Amount = 16,
			OneShot = true,
			Explosiveness = 0.9f,
			Lifetime = 0.8,
			Direction = Vector3.Up,
			Spread = 85,
			InitialVelocityMin = 0.6f,
			InitialVelocityMax = 1.8f,
			Gravity = new Vector3(0, -4, 0),
			ScaleAmountMin = 0.3f,
			ScaleAmountMax = 0.9f,
			Color = new Color(colour.X, colour.Y, colour.Z),
			EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
			EmissionBoxExtents = new Vector3(0.25f, 0.02f, 0.25f),
			Position = at
		};
		dust.Emitting = true;
		AddChild(dust);
		GetTree().CreateTimer(Lifetime).Timeout += dust.QueueFree;
	}

	/// <summary>
	/// Trunk blocks show a pale fresh cut; anything else bursts in its own side colour.
	/// </summary>
	Color? Cut(ushort block) => _client.Blocks[block].Trunk ? FreshWood : null;

	void Burst(BlockPos position, ushort block, int pieces, float speed, Color? cut = null)
	{
		float cell = 0.5f;
		Vector3 origin = new Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * cell;
		var camera = GetViewport().GetCamera3D();
		// Bursts use a tighter 40-unit range than falling blocks, which use 60.
		if (camera is null || camera.GlobalPosition.DistanceTo(origin) > 40) return;
		// Shards aim at the camera with an upward tilt and start 0.275 from the block centre, just
		// past its 0.25 half-width, so they fly out of the side the player sees.
		var towards = (camera.GlobalPosition - origin).Normalized();
		var colour = _client.Blocks[block].SideColorRgba;
		var bits = new CpuParticles3D
		{
			Mesh = _piece,
			Amount = pieces,
			OneShot = true,
			Explosiveness = 0.95f,
			Lifetime = 0.9,
			Direction = towards + new Vector3(0, 0.6f, 0),
			Spread = 50,
			InitialVelocityMin = speed * 0.5f,
			InitialVelocityMax = speed,
			Gravity = new Vector3(0, -9.8f, 0),
			AngularVelocityMin = -360,
			AngularVelocityMax = 360,
			ScaleAmountMin = 0.5f,
			ScaleAmountMax = 1.4f,
			// A cut showing its grain is pale inside, so the shards start there and fade to the bark.
			Color = cut.HasValue ? Colors.White : new Color(colour.X, colour.Y, colour.Z),
			ColorInitialRamp = cut is { } freshCut ? new Gradient
			{
				Colors = [freshCut, freshCut, new Color(colour.X, colour.Y, colour.Z)],
				Offsets = [0, 0.6f, 1]
			} : null,
			EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
			EmissionSphereRadius = cell * 0.2f,
			Position = origin + towards * cell * 0.55f
		};
		bits.Emitting = true;
		AddChild(bits);
		GetTree().CreateTimer(Lifetime).Timeout += bits.QueueFree;
	}
}
