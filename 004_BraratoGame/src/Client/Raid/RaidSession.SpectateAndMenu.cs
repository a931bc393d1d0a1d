using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid.Systems;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

public partial class RaidSession : Node3D, IScreenFeedSource
{
	/// <summary>Bay-stow boom: while the own ship rides in a carrier's frame and its CoM is inside
	/// one of that carrier's hangar bays, pull the chase camera in along the CoM→eye arm to where
	/// the arm leaves the bay (the door side stays open). Pulling in is instant, easing back out
	/// is smoothed. Returns the camera position on the shortened arm.</summary>
	private Vector3 BayBoom(ShipNode own, Vector3 com, Vector3 eye, float dt)
	{
		float target = 1f;
		var sv = GetNodeOrNull<SystemsView>("SystemsView");
		if (sv != null && sv.CarrierFrameOf(own.Ship.Id, out var carrier, out _, out _) && carrier != null)
		{
			// Work in the carrier's local frame so each bay is an axis-aligned box and the CoM
			// test is a per-axis compare.
			var cInv = carrier.Transform.AffineInverse();
			Vector3 com0 = cInv * com;
			Vector3 opDir0 = cInv * eye - com0;
			foreach (var bay in carrier.Ship.Stats.HangarBays)
			{
				var boxCenter = ShipGeometry.V(bay.Center);
				var size = ShipGeometry.V(bay.SizeCells.ToVector3());
				// Half extents in carrier-local units, shrunk by a 0.6 margin; e.g. SizeCells.X =
				// 4 gives 4 * 2.5 * 0.5 - 0.6 = 4.4.
				var half = size.Abs() * 2.5f * 0.5f - Vector3.One * 0.6f;
				var local = com0 - boxCenter;
				bool inside = Mathf.Abs(local.X) <= half.X && Mathf.Abs(local.Y) <= half.Y &&
				              Mathf.Abs(local.Z) <= half.Z;
				if (!inside) continue;
				var normal = ShipGeometry.V(Directions.ToInt3(bay.Door).ToVector3());
				float exit = 1f;
				for (int a = 0; a < 3; a++)
				{
					// A near-zero arm component would divide by almost nothing and never reaches
					// that wall.
					if (Mathf.Abs(opDir0[a]) < 1e-5f) continue;
					// An axis whose arm points the same way as the door normal is skipped, so the
					// arm may pass out through the open door side.
					if (normal[a] != 0f && Mathf.Sign(normal[a]) == Mathf.Sign(opDir0[a])) continue;
					float wall = opDir0[a] > 0f ? half[a] : -half[a];
					// Fraction of the arm left before this wall; e.g. local 1, wall 4.4, arm 10
					// gives 0.34. The smallest over all axes wins.
					exit = Mathf.Min(exit, (wall - local[a]) / opDir0[a]);
				}
				// Only the first bay holding the CoM counts, and the fraction never drops below
				// CamLagSeconds.
				target = Mathf.Clamp(exit, CamLagSeconds, 1f);
				break;
			}
		}
		// Shortening is applied at once so the camera never lags outside a wall. Lengthening eases
		// at rate 3, about 5% of the gap per frame at 60 fps.
		_boomFrac = target < _boomFrac
			? target
			: Mathf.Lerp(_boomFrac, target, 1f - Mathf.Exp(-3f * dt));
		return com + (eye - com) * _boomFrac;
	}

	/// <summary>Death overlay fired: start watching the squad right away and drop the death
	/// screen; the report opens when spectating ends. If there is no pending report or the
	/// entire squad is down, spectating is skipped.</summary>
	public void StartSpectate()
	{
		if (_endReport == null || C.SquadAlive <= 0) return; // nobody left to watch
		_spectating = true;
		_spectateSince = Time.GetTicksMsec() / 1000.0;
		_camRotInit = false; // fresh orbit for the new target
		C.SendAction(ActionKind.SpectateCycle);
		((Node)_hud)
			.GetNodeOrNull("DeathScreen")
			?.QueueFree(); // the full report opens on leaving spectate
	}

	/// <summary>Leave spectating and present the pending raid result.</summary>
	public void LeaveToHangarReport()
	{
		_spectating = false;
		if (_endReport != null) ClientApp.Instance.ShowReport(_endReport);
	}

	/// <summary>Spectate-mode keys: the next-target key cycles the watched seat, the pause key
	/// leaves spectating for the report. Returns whether the event was handled.</summary>
	private bool SpectateInput(InputEvent e)
	{
		if (!_spectating) return false;
		if (e.IsActionPressed("target_next")) // next teammate
		{
			C.SendAction(ActionKind.SpectateCycle);
			_camRotInit = false;
			return true;
		}

		if (e.IsActionPressed("pause_menu")) // leaves spectate for the report
		{
			LeaveToHangarReport();
			return true;
		}

		return false;
	}

	/// <summary>The watcher's view: chase the spectated seat's ship, or follow a crew member on
	/// foot from behind and above.</summary>
	private void SpectateCamera(float dt)
	{
		var now = Time.GetTicksMsec() / 1000.0;
		if (C.SpectateIndex == 0)
		{
			// No valid spectate target for a while: nobody is left to watch.
			if (now - _spectateSince > 3.0)
			{
				Notice(RaidText.T("spectate.none_left"));
				LeaveToHangarReport();
			}

			return;
		}

		// Refreshed while a target exists, so the 3 s timeout counts from when the last target was
		// lost.
		_spectateSince = now;
		if (C.SpectateShip != 0 && ShipNodes.TryGetValue(C.SpectateShip, out var node))
		{
			ChaseCamera(node, dt);
			return;
		}

		if (C.Crew.TryGetValue(C.SpectateIndex, out var seat) && seat.ShipEntity == 0) // crew member on foot
		{
			var e = seat.Pos;
			var eye = e + new Vector3(0f, 2.5f, 7f);
			Cam.GlobalTransform = Cam.GlobalTransform.InterpolateWith(new Transform3D(Basis.LookingAt(e - eye, Vector3.Up), eye), 1f - Mathf.Exp(-6f * dt));
		}
	}

	public string SpectateName()
		=> C.SpectateIndex == 0 || !C.Ships.TryGetValue(C.SpectateShip, out var s) ? C.Names.GetValueOrDefault(C.SpectateIndex, "?") : s.Name;

	/// <summary>The nearest salvage site within 150 m plus <paramref name="extra"/> of the own
	/// ship's hull, measured from <paramref name="from"/>.</summary>
	public SalvageSite? NearestSalvageSite(Vector3 from, float extra = 0f)
	{
		if (Layout == null) return null;
		// Falls back to a 20 m radius when the own ship or its node is not known.
		var own = C.Ships.TryGetValue(C.MyShip, out var cs) && ShipNodes.TryGetValue(cs.Id, out var n) ? n.Radius : 20f;
		SalvageSite? best = null;
		var bestD = float.MaxValue;
		foreach (var site in Layout.SalvageSites)
		{
			// Gap between the two hulls. It goes negative when they overlap, and such a site still
			// counts as nearest.
			var distance = site.Pos.DistanceTo(from) - site.Radius - own;
			if (distance < 150f + extra && distance < bestD)
			{
				best = site;
				bestD = distance;
			}
		}

		return best;
	}

	// --- Game menu --------------------------------------------------------------------------------
	/// <summary>Opens the system menu with the options to leave the raid or log out. The mouse is
	/// released while the menu is open and captured again when it closes.</summary>
	private void OpenGameMenu()
	{
		Brarato.Game.Client.UI.GameMenu.LeaveRaidText = RaidText.T("leave.confirm");
		SetCapture(false); // release the mouse so the cursor shows
		Brarato.Game.Client.UI.GameMenu.Open(
			this,
			new Brarato.Game.Client.UI.GameMenu.Options
			{
				InRaid = true,
				LeaveRaid = Abandon,                     // the off-ramp out of a raid
				Logout = () =>                           // leave the raid, then return to the login screen
				{
					Abandon();
					GetTree().CreateTimer(0.5).Timeout += () => ClientApp.Instance.ShowLogin();
				}
			});
		// Unsubscribing first keeps repeated opens from stacking handlers.
		Brarato.Game.Client.UI.GameMenu.Closed -= OnGameMenuClosed;
		Brarato.Game.Client.UI.GameMenu.Closed += OnGameMenuClosed;
	}

	private void OnGameMenuClosed()
	{
		// The handler removes itself, so it runs once per open.
		Brarato.Game.Client.UI.GameMenu.Closed -= OnGameMenuClosed;
		if (IsInsideTree() && !_ended) SetCapture(true); // resume mouselook
	}
}
