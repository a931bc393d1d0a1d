using System;
using System.Linq;
using Brarato.Core.World;
using Godot;

namespace Brarato.Client;

public partial class Main : Node3D
{
	/// <summary>
	/// Four player figures in a row ahead. "turnaround" turns each a quarter further, so the row
	/// shows the figure from every side; any other name is the move they all show, facing the player
	/// (<see cref="FigureDemo.Busy"/> for the busy likeness).
	/// </summary>
	private void ShowFigures(string figures)
	{
		if (_figureDemo is null)
		{
			_figureDemo = new FigureDemo { Name = "Figures" };
			AddChild(_figureDemo);
		}
		var (here, forward, across) = Ahead();
		var dir = _player.Yaw;
		bool turnaround = figures == "turnaround";
		for (int i = 0; i < 4; i++)
		{
			var spot = here + forward * 3f + across * (i - 1.5f) * 1.2f;
			_figureDemo.Add(new Vector3(spot.X, GroundAt(spot, here.Y), spot.Z),
				turnaround ? dir + MathF.PI / 2 * i : dir + MathF.PI,
				turnaround ? PlayerFigure.RestPose : figures);
		}
		GD.Print($"Demo: {_figureDemo.Count} figures 3 m ahead, {figures}.");
	}

	/// <summary>One creature of the kind named standing ahead, turned a little off the view, in the move <paramref name="still"/>.</summary>
	private void ShowStill(string creature, string still) => ShowCreature(creature, still, watching: false);

	/// <summary>One creature of the kind named standing ahead, facing the player and watching.</summary>
	private void ShowWatching(string creature) => ShowCreature(creature, null, watching: true);

	private void ShowCreature(string key, string? move, bool watching)
	{
		var kind = _client.CreatureKinds.Kinds.FirstOrDefault(k => k.Key == key);
		if (kind is null) { GD.PrintErr($"No creature called {key}."); return; }
		var (here, forward, _) = Ahead();
		var away = _settings.Away ?? (float)Math.Max(kind.HeightM, kind.LengthM) * 2.7f;
		var spot = here + forward * away;
		// Facing the player turns it half round from the player's own yaw.
		_creatureViews.Showcase(kind, new Vector3(spot.X, GroundAt(spot, here.Y), spot.Z),
			_player.Yaw + MathF.PI - (watching ? 0f : 0.6f), 0f, watching, move);
		GD.Print($"Demo: a {kind.Key} {away:0.#} m ahead{(watching ? ", watching" : move is null ? "" : $", in its move {move}")}.");
	}

	/// <summary>The hand: the item asked for with `--held`, else the first carried, held up in view.</summary>
	private void ShowHand()
	{
		var item = _settings.Held ?? _client.Inventory.Select(e => e.Item).FirstOrDefault();
		if (item is null) { GD.PrintErr("Nothing carried to hold: give the player an item first."); return; }
		_player.Hotbar.Hold(item);
		GD.Print($"Demo: holding {item}.");
	}

	/// <summary>
	/// The wood pile: wood laid in the space before the block aimed at, one fill every half second
	/// from <paramref name="step"/> until five are down; "pickup" then takes hold of the pile. The
	/// screenshot waits until the last step.
	/// </summary>
	private void WalkToWoodPileAndBuild(int step)
	{
		if (_player.Target is not { } aim) { _awaitingFall = false; return; }
		if (step < 5)
		{
			_client.RequestFill(aim.Before, "wood");
			GetTree().CreateTimer(0.5).Timeout += () => WalkToWoodPileAndBuild(step + 1);
			return;
		}
		if (_settings.Demo == "pickup") _client.TakeHold(0, aim.Before);
		_awaitingFall = false;
	}

	/// <summary>The player's feet, and the ways ahead and across at the player's yaw.</summary>
	private (Vector3 Here, Vector3 Forward, Vector3 Across) Ahead()
	{
		var dir = _player.Yaw;
		return (new Vector3(_player.FeetPosition.X, _player.FeetPosition.Y, _player.FeetPosition.Z),
			new Vector3(-Mathf.Sin(dir), 0f, -Mathf.Cos(dir)), new Vector3(Mathf.Cos(dir), 0f, -Mathf.Sin(dir)));
	}
}
