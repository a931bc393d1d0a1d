using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Circuits;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

// Draws circuit fixtures (wires, batteries, lamps, switches, relays, torches) and keeps them up to date. A
// change that is not structural refreshes the fixture's own view in place. Anything else rebuilds the
// fixture and its neighbours, since their wire joints depend on it. A removed fixture frees its view.
public partial class FixtureViews : Node3D
{
	const float Size = 0.5f;

	readonly Dictionary<BlockPos, Node3D> _views = [];
	readonly Dictionary<string, StandardMaterial3D> _materials = [];
	GameClient? _client;

	public void Initialize(GameClient client)
	{
		_client = client;
		client.FixtureChanged += OnChanged;
	}

	void OnChanged(BlockPos position, bool structural)
	{
		// Only a fixture that still exists and already has a view is refreshed in place.
		// Otherwise, as with a lamp that got no view, even a state change falls through to a
		// rebuild.
		if (!structural && _views.TryGetValue(position, out var view) && _client!.Fixtures.TryGetValue(position, out var changed))
		{
			Refresh(view, changed);
			return;
		}

		// Neighbours are rebuilt too, because a wire's rods depend on whether the fixture next to
		// it has a terminal facing back.
		Rebuild(position);
		foreach (var (dx, dy, dz) in Fixture.Directions)
			Rebuild(position.Offset(dx, dy, dz));
	}

	void Rebuild(BlockPos position)
	{
		// The old view goes first, so a removed fixture, or one that now gets no view, leaves
		// nothing behind.
		if (_views.Remove(position, out var stale))
			stale.QueueFree();
		if (!_client!.Fixtures.TryGetValue(position, out var message))
			return;
		// Lamps on pieces blocks get no view here.
		if (message.Kind == FixtureKind.Lamp && BlockRegistry.IsPieces(_client.World.GetBlock(position)))
			return;
		var fixture = Shape(message);
		// Cell centre in world units: block (2, 0, 1) sits at (2.5, 0.5, 1.5) * 0.5 = (1.25, 0.25,
		// 0.75).
		var root = new Node3D { Position = new Vector3(position.X + .5f, position.Y + .5f, position.Z + .5f) * Size };
		if (fixture.Kind == FixtureKind.Torch)
		{
			Mount(root, position, fixture.Axis);
		}
		else if (fixture.Kind == FixtureKind.Wire)
		{
			var steel = message.Item.StartsWith("hald", StringComparison.Ordinal);
			var tint = steel ? new Color(.55f, .55f, .58f) : new Color(.78f, .42f, .24f);
			// Material keys include the item, so each wire item keeps the tint given on the first
			// call with that key.
			root.AddChild(Box(new Vector3(.06f, .06f, .06f), Vector3.Zero, Material("wire" + message.Item, tint)));
			for (var d = 0; d < 6; d++)
				if (Connects(fixture, d))
					root.AddChild(Rod(d, .04f, Material("wire" + message.Item, tint)));
		}
		else
			BuildDevice(root, fixture, message);
		AddChild(root);
		_views[position] = root;
		// A new view shows the current state at once rather than at the next change.
		Refresh(root, message);
	}

	void BuildDevice(Node3D root, Fixture fixture, FixtureMessage message)
	{
		// A device gets a stub towards every terminal it has.
		var stub = Material("stub", new Color(.7f, .5f, .3f));
		for (var d = 0; d < 6; d++)
			if (fixture.TerminalFacing(d) >= 0)
				root.AddChild(Rod(d, .03f, stub));
		var axis = AxisVector(fixture.Axis);
		switch (fixture.Kind)
		{
			case FixtureKind.Battery:
				root.AddChild(Box(new Vector3(.22f, .22f, .22f) + axis * .18f, Vector3.Zero, Material("battery", new Color(.18f, .2f, .25f))));
				root.AddChild(Box(new Vector3(.12f, .12f, .12f), axis * .21f, Material("plus", new Color(.8f, .15f, .12f))));
				break;
			case FixtureKind.Lamp:
				var bulb = new StandardMaterial3D { AlbedoColor = new Color(.95f, .92f, .78f), EmissionEnabled = true, Emission = new Color(1f, .85f, .5f) };
				root.AddChild(new MeshInstance3D { Name = "Bulb", Mesh = new SphereMesh { Radius = .11f, Height = .22f }, MaterialOverride = bulb });
				root.AddChild(new OmniLight3D { Name = "Light", LightColor = new Color(1f, .82f, .55f), OmniRange = 7, ShadowEnabled = false });
				break;
			case FixtureKind.Switch:
				root.AddChild(Box(new Vector3(.2f, .06f, .2f), new Vector3(0, -.2f, 0), Material("lever base", new Color(.35f, .3f, .25f))));
				var lever = new Node3D { Name = "Handle", Position = new Vector3(0, -.17f, 0) };
				lever.AddChild(Box(new Vector3(.04f, .26f, .04f), new Vector3(0, .13f, 0), Material("lever", new Color(.55f, .42f, .28f))));
				root.AddChild(lever);
				break;
			case FixtureKind.Relay:
				root.AddChild(Box(new Vector3(.24f, .2f, .24f), Vector3.Zero, Material("relay", new Color(.3f, .35f, .4f))));
				root.AddChild(new MeshInstance3D { Name = "Indicator", Mesh = new BoxMesh { Size = new Vector3(.06f, .04f, .06f) }, Position = new Vector3(0, .12f, 0), MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(.2f, .2f, .2f), EmissionEnabled = true } });
				break;
		}
	}

	// A torch stands on the block below it when that is solid. Otherwise it leans out from the first solid
	// side wall (walls along its axis first), or else it stands at the bottom of its cell.
	void Mount(Node3D root, BlockPos position, int axis)
	{
		var model = new TorchModel(8f, .8f, true);
		root.AddChild(model);
		var offset = .25f;
		if (Solid(position.Offset(0, -1, 0)))
		{
			model.Position = new Vector3(0, -offset, 0);
			return;
		}

		// OrderBy is stable, so the sides along the axis come first, in their listed order. Axis 0
		// favours the x sides; any other axis favours the z sides.
		foreach (var (dx, dz) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) }.OrderBy(s => (axis == 0 ? s.Item1 != 0 : s.Item2 != 0) ? 0 : 1))
		{
			var neighbour = position.Offset(dx, 0, dz);
			if (!Solid(neighbour))
				continue;
			var outward = new Vector3(-dx, 0, -dz);
			// The torch sits a quarter unit towards the wall and slightly lower. A wall at dx = -1
			// gives outward (1, 0, 0) and position (-0.25, -0.12, 0).
			model.Position = -outward * offset + new Vector3(0, -.12f, 0);
			model.Basis = new Basis(outward.Cross(Vector3.Up).Normalized(), -.5f);
			return;
		}

		model.Position = new Vector3(0, -offset, 0);
	}

	bool Solid(BlockPos position) => _client!.Blocks[_client.World.GetBlock(position)].IsSolid;

	// The fixture's own face shows its state: a lamp's lighting by its brightness, the switch lever and the
	// relay indicator.
	static void Refresh(Node3D view, FixtureMessage fixture)
	{
		switch (fixture.Kind)
		{
			case FixtureKind.Lamp:
				// Bulb and indicator materials are made per view, not taken from the shared cache,
				// so changing them here touches only this fixture.
				var material = (StandardMaterial3D)view.GetNode<MeshInstance3D>("Bulb").MaterialOverride;
				var level = fixture.Brightness;
				material.AlbedoColor = new Color(.35f, .33f, .3f).Lerp(new Color(1, .95f, .8f), level);
				// Emission and light scale with the brightness, so at 0 the lamp gives no light.
				material.Emission = new Color(1, .55f, .2f).Lerp(new Color(1, .92f, .7f), level) * level;
				material.EmissionEnergyMultiplier = 2.5f;
				view.GetNode<OmniLight3D>("Light").LightEnergy = 2.5f * level;
				break;
			case FixtureKind.Switch:
				view.GetNode<Node3D>("Handle").Rotation = new Vector3(0, 0, fixture.On ? -.7f : .7f);
				break;
			case FixtureKind.Relay:
				var face = (StandardMaterial3D)view.GetNode<MeshInstance3D>("Indicator").MaterialOverride;
				var colour = fixture.Closed ? new Color(.2f, 1f, .3f) : new Color(.25f, .25f, .25f);
				face.AlbedoColor = colour;
				face.Emission = colour;
				face.EmissionEnergyMultiplier = fixture.Closed ? 2f : 0f;
				break;
		}
	}

	// Whether a fixture connects along one direction: it has a terminal there, and the fixture next to it
	// has one facing back.
	bool Connects(Fixture fixture, int direction)
	{
		var (dx, dy, dz) = Fixture.Directions[direction];
		if (fixture.TerminalFacing(direction) >= 0 && _client!.Fixtures.TryGetValue(fixture.Position.Offset(dx, dy, dz), out var far))
			return Shape(far).TerminalFacing(Fixture.Opposite(direction)) >= 0;
		return false;
	}

	static Fixture Shape(FixtureMessage message) => new Fixture(message.Position, message.Kind, message.Item, null, message.Axis);

	static Vector3 AxisVector(int axis) => axis switch { 0 => Vector3.Right, 1 => Vector3.Up, _ => Vector3.Back };

	static MeshInstance3D Rod(int direction, float thickness, StandardMaterial3D material)
	{
		var (dx, dy, dz) = Fixture.Directions[direction];
		var towards = new Vector3(dx, dy, dz);
		const float Length = Size / 2;
		// A rod runs from the cell centre to its face, Size / 2 long. With thickness 0.04 towards
		// +x it gets size (0.25, 0.04, 0.04) at (0.125, 0, 0).
		return Box(new Vector3(thickness, thickness, thickness) + towards.Abs() * (Length - thickness), towards * (Length / 2), material);
	}

	static MeshInstance3D Box(Vector3 size, Vector3 position, StandardMaterial3D material) => new MeshInstance3D
	{
		Mesh = new BoxMesh { Size = size },
		Position = position,
		MaterialOverride = material,
		CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
	};

	// Materials are cached by key and shared between views.
	StandardMaterial3D Material(string key, Color colour) => _materials.TryGetValue(key, out var material) ? material : _materials[key] = new StandardMaterial3D { AlbedoColor = colour, Roughness = .6f, Metallic = .3f };
}
