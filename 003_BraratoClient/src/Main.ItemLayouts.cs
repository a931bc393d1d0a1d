using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Display;
using Brarato.Core.Items;
using Brarato.Net;
using Brarato.Core.Blueprints;
using Brarato.Core.World;
using Godot;
using static System.FormattableString;

namespace Brarato.Client;

public partial class Main : Node3D
{
	/// <summary>The barrow pushed at a wall: the nearest wall square to an axis, the barrow set where it
	/// stops short of it and the camera beside it.</summary>
	private void BarrowAtWall(Vector3 feet)
	{
		// Walk out from the pusher in 72 directions and growing distances to the first spot where a wall
		// stands ahead across the barrow's whole width, square to an axis, with nothing in the way before it.
		(Vector3 Way, float Distance)? found = null;
		// Reach grows in the outer loop, so the nearest qualifying wall in any direction wins.
		for (float reach = 1.5f; reach <= 12f && found is null; reach += 0.1f)
		{
			for (int turn = 0; turn < 72 && found is null; turn++)
			{
				var angle = turn * (2 * MathF.PI) / 72;
				var way = new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle));
				var beyond = feet + way * reach;
				var side = new Vector3(way.Z, 0f, -way.X) * 0.4f;
				// Only the four axis directions pass the squareness test, since |x|+|z| is 1 for
				// them and at least 1.08 five degrees off (sin 5° + cos 5°); the other 68 turns
				// are still walked but always fail it.
				if (Wall(beyond) && Wall(beyond + side) && Wall(beyond - side)
					&& Math.Abs(way.X) + Math.Abs(way.Z) < 1.01f
					&& Enumerable.Range(1, (int)(reach / 0.25f) - 1)
						.All(step => !StandsAt(feet + way * (step * 0.25f))))
					found = (way, reach);
			}
		}

		if (found is not { } spot)
		{
			GD.PrintErr("Demo: no wall two blocks high within 12 m, square to an axis: no barrow set.");
			return;
		}

		// A barrow with the wheel asked for (rudane, when none was said).
		var held = _settings.Held ?? "rudane";
		// The barrow faces the wall and stands where following the pusher leaves it.
		var facing = MathF.Atan2(-spot.Way.X, -spot.Way.Z);
		// Wall 3.0 m off leaves the barrow 1.5 m ahead; it is never nearer than 0.3 m.
		var taken = feet + spot.Way * Math.Max(0.3f, spot.Distance - 1.5f);
		var resting = Hauling.FollowPosition(_client!.World, new System.Numerics.Vector3(taken.X, taken.Y, taken.Z), facing);
		var barrow = HaulerViews.BarrowModel(_client, held);
		if (barrow is null) return;
		barrow.Position = new Vector3(resting.X, resting.Y, resting.Z);
		barrow.Rotation = new Vector3(0f, facing, 0f);
		AddChild(barrow);

		// How far the wall's face is ahead of the barrow, in half-centimetre steps up to 4 m.
		var clear = 0f;
		// Samples 0.25 m up at most 800 times; with no wall within 4 m, `clear` ends near 4.
		while (clear < 4f && !_client!.World.IsSolid(BlockPos.FromMeters(
			resting.X + spot.Way.X * clear, resting.Y + 0.25f, resting.Z + spot.Way.Z * clear)))
			clear += 0.005f;

		// The camera off to one side of the barrow, or the other where that side is blocked, looking at
		// its front.
		var show = barrow.Position + spot.Way * 0.69f + new Vector3(0f, 0.25f, 0f);
		var beside = new Vector3(spot.Way.Z, 0f, -spot.Way.X);
		var camera = show + beside * 1.6f - spot.Way * 0.5f + new Vector3(0f, 0.45f, 0f);
		// The mirrored side is used without being checked.
		if (StandsAt(camera) || !ClearBetween(camera, show))
			camera = show - beside * 1.6f - spot.Way * 0.5f + new Vector3(0f, 0.45f, 0f);
		_player!.CameraAt = camera;
		var at = show - camera;
		_player.Face(MathF.Atan2(-at.X, -at.Z), MathF.Atan2(at.Y, new Vector2(at.X, at.Z).Length()));
		// A narrow lens, so the barrow and the wall fill the view.
		_player.FovOverride = 40f;

		// The wheel's front is taken as 0.69 + 0.25 = 0.94 m ahead of the barrow, so the last
		// figure is the gap to the wall, negative where they overlap. For example, a face 1.000 m
		// off shows +0.060.
		GD.Print(Invariant($"Demo: a barrow with a {held} wheel pushed at a wall {spot.Distance:0.00} m off: kept ") +
		         Invariant($"{(new Vector3(resting.X, resting.Y, resting.Z) - taken).Length():0.00} m ahead of the pusher's feet; ") +
		         Invariant($"its wheel's front {0.94f:0.00} m ahead of it, the wall's face {clear:0.000} m ahead ") +
		         Invariant($"of it ({clear - 0.69f - 0.25f:+0.000;-0.000} m clear)."));
	}

	// The reach demo: four tools laid on the ground along the pusher's way, each with a red strip marking
	// how far it reaches past the hand, and the camera looking down on the row.
	private void LayReach(Vector3 feet, Vector3 forward, Vector3 right)
	{
		// Each tool twice: once from its standard parts and once with a part of a given length.
		var blade = Pattern.Plain(_client!.Items.ShapeByKey("blade")).With("L", 95);
		var haft = Pattern.Plain(_client.Items.ShapeByKey("haft")).With("L", 120);
		var sets = new[]
		{
			ItemRegistry.ToolKey("blade_hald", "handle_wood", ItemRegistry.FasteningKey("pin", "6mm", "wood")),
			ItemRegistry.ToolKey(ItemRegistry.PartKey(blade, "hald"), "handle_wood", ItemRegistry.FasteningKey("pin", "6mm", "wood")),
			ItemRegistry.ToolKey("axe_head_hald", "haft_wood", ItemRegistry.FasteningKey("wedge", "medium", "wood")),
			ItemRegistry.ToolKey("axe_head_hald", ItemRegistry.PartKey(haft, "wood"), ItemRegistry.FasteningKey("wedge", "medium", "wood")),
		};
		// The strip's red, unlit so it reads the same in any light.
		var marker = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.85f, 0.1f, 0.08f),
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
		};
		var readings = new List<string>();
		for (int i = 0; i < sets.Length; i++)
		{
			// An unknown key still uses up its slot, so the other tools keep their places in the
			// row.
			var key = _client.Items.Contains(sets[i]) ? sets[i] : null;
			var made = key is null ? null : ItemModels.Build(_client, key);
			if (made is null)
			{
				readings.Add($"{sets[i]}: NOT KNOWN");
				continue;
			}
			// A missing length or reach reads as 0, which draws a strip of zero length.
			var length = (float)(HeldReach.LengthM(_client.Items, key!) ?? 0);
			var grip = (float)HeldReach.GripM(_client.Items, key!);
			var reach = (float)(HeldReach.ReachM(_client.Items, key!) ?? 0);
			var box = ItemArt.BoundsOf(made);
			// The basis's columns turn the model's x back toward the pusher, its y along `right`
			// and its z up. That is why the ground height below comes from the box's lowest z.
			var along = new Basis(-forward, right, Vector3.Up);
			var place = feet + forward * (1.5f + 0.32f * i) - right * 0.75f;
			// Lifted 2 mm so the tool's underside doesn't fight the ground for depth.
			place.Y = feet.Y - box.Position.Z + 0.002f;
			made.Transform = new Transform3D(along, place);
			foreach (var each in made.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>())
				each.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
			AddChild(made);
			// The strip on the ground beside the tool, from the hand to the end of its reach.
			var marks = place + right * (grip + reach / 2) - forward * 0.1f;
			var mark = new MeshInstance3D
			{
				Mesh = new BoxMesh { Size = new Vector3(reach, 0.01f, 0.012f) },
				MaterialOverride = marker,
				Transform = new Transform3D(new Basis(right, Vector3.Up, -forward),
					                        marks with { Y = feet.Y + 0.006f }),
			};
			AddChild(mark);
			readings.Add(Invariant($"{(made.HasMeta("art") ? made.GetMeta("art").AsString() : "made up")} {key}: drawn {box.End.Y:0.000} m, core length {length:0.000} m, ") +
			             Invariant($"held {grip:0.000} m up, reaches {reach:0.000} m past the hand"));
		}
		// The camera looks down steeply on the row, far enough off for its width and depth to fit.
		var size = GetViewport().GetVisibleRect().Size;
		var pitch = Mathf.DegToRad(60f);
		var half = Mathf.DegToRad(24f);
		var target = feet + forward * 1.93f - right * 0.12f;
		// Backs off far enough that 1.45 m fits across the view. The view's vertical angle is
		// `half` (24°), so the horizontal extent per metre is 2·tan 12°·aspect. For example, at
		// 16:9 that is 0.756, giving 1.92 m.
		var back = Math.Max(1.45f / (2 * MathF.Tan(half / 2) * size.X / size.Y), StillContrast / (2 * MathF.Tan(half / 2)));
		var camera = target - forward * back * MathF.Cos(pitch) + Vector3.Up * back * MathF.Sin(pitch);
		_player!.CameraAt = camera;
		var gaze = target - camera;
		_player.Face(MathF.Atan2(-gaze.X, -gaze.Z), MathF.Atan2(gaze.Y, new Vector2(gaze.X, gaze.Z).Length()));
		_player.FovOverride = Mathf.RadToDeg(half);
		GD.Print($"Demo: reach: {string.Join("; ", readings)}.");
	}

	/// <summary>The barrow's face: its model, seen from its front a few steps off with a wheel shown,
	/// the camera the set number of degrees round from head-on.</summary>
	private void BarrowFront(Vector3 feet, Vector3 forward)
	{
		var barrow = HaulerViews.BarrowModel(_client!, _settings.Held ?? "rudane");
		if (barrow is null) return;
		barrow.Position = feet + forward * 2.4f;
		barrow.Rotation = new Vector3(0f, MathF.Atan2(forward.X, forward.Z), 0f);
		AddChild(barrow);
		var front = -forward; // the wheel's side
		var show = barrow.Position + front * 0.69f + new Vector3(0f, 0.25f, 0f);
		// With a unit forward the camera sits 1 m from the point, 0.91 m across and 0.42 m up.
		var from = front.Rotated(Vector3.Up, Mathf.DegToRad(_settings.TurnDegrees));
		var up = Mathf.DegToRad(25f);
		var camera = show + from * MathF.Cos(up) + new Vector3(0f, MathF.Sin(up), 0f);
		_player!.CameraAt = camera;
		var at = show - camera;
		_player.Face(MathF.Atan2(-at.X, -at.Z), MathF.Atan2(at.Y, new Vector2(at.X, at.Z).Length()));
		// A narrow lens, the barrow nearly filling the view from a few steps off.
		_player.FovOverride = 34f;
		GD.Print(Invariant($"Demo: a barrow with a {_settings.Held ?? "rudane"} wheel seen from {_settings.TurnDegrees:0} deg round from its front."));
	}

	/// <summary>True where the block at a point would stop a body standing there: a block of pieces, or a
	/// solid or hidden one.</summary>
	private bool StandsAt(Vector3 at)
	{
		var found = _client!.World.GetBlock(BlockPos.FromMeters(at.X, at.Y, at.Z));
		return BlockRegistry.IsPieces(found) || _client.Blocks[found].Kind is BlockKind.Solid or BlockKind.Hidden;
	}

	/// <summary>True where the line between two points stays clear of a block, checked along it at
	/// points a tenth of a metre apart at most.</summary>
	private bool ClearBetween(Vector3 from, Vector3 to)
	{
		var span = from.DistanceTo(to);
		// At least one step; the end point is tested and the start is not.
		var steps = Math.Max((int)MathF.Ceiling(span / 0.1f), 1);
		return Enumerable.Range(1, steps).All(step => !StandsAt(from.Lerp(to, (float)step / steps)));
	}

	/// <summary>Frames the shown parts: the camera far enough off for all of them to fit, dipped and
	/// turned so it sees them at a diagonal, from a spot clear of blocks.</summary>
	private void FrameParts(IReadOnlyList<Node3D> parts, Vector3 feet)
	{
		// The parts' own length runs along the first part's x axis, flattened.
		var bounds = ItemArt.BoundsOf(parts[0]);
		// A single part keeps its local box, its centre alone carried into world space; several
		// parts merge their world-space boxes.
		var box = parts.Count == 1
			? bounds
			: parts.Select(p => p.GlobalTransform * ItemArt.BoundsOf(p)).Aggregate((a, b) => a.Merge(b));
		var centre = parts.Count == 1 ? parts[0].GlobalTransform * bounds.GetCenter() : box.GetCenter();
		var along = parts[0].GlobalBasis.X with { Y = 0f };
		var way = along.LengthSquared() > 0.0001f ? along.Normalized() : Vector3.Right;
		var size = GetViewport().GetVisibleRect().Size;
		var fov = box.Size.Y > 1.5f ? 36f : 24f;
		var across = Mathf.Tan(Mathf.DegToRad(fov / 2)) * size.X / size.Y;
		var width = Mathf.Tan(Mathf.DegToRad(fov / 2));
		// Seen at a diagonal, a single part shows about (x+z)·0.707 across, made to fill 65% of
		// the width; the height fills 75%. For example, a 1 × 0.2 × 0.3 m part at 24° is framed
		// 1.73 m off.
		var side = (box.Size.X + box.Size.Z) * (parts.Count == 1 ? 0.707f : 0.6f) / 0.65f;
		var height = box.Size.Y / 0.75f;
		var distance = Math.Max(0.6f, Math.Max(side / (2 * across), height / (2 * width)));
		var down = Mathf.DegToRad(22f);
		var reach = (centre - feet) with { Y = 0f };
		var face = reach.LengthSquared() > 0.0001f ? reach.Normalized() : Vector3.Forward;
		// The fallback straight from the pusher's side is kept even when all eleven turned spots
		// are blocked.
		var camera = centre - face * distance * MathF.Cos(down) + Vector3.Up * distance * MathF.Sin(down);
		var min = float.MaxValue;
		for (int turn = -75; turn <= 75; turn += 15)
		{
			var spot = face.Rotated(Vector3.Up, Mathf.DegToRad(turn));
			var between = centre - spot * distance * MathF.Cos(down) + Vector3.Up * distance * MathF.Sin(down);
			// Favours views at 45° to the parts' length, where |cos| is 0.707, plus a small turn
			// penalty (0.25 at 75°). With the strict < on ties, the earlier, more negative turn
			// wins.
			var cost = MathF.Abs(MathF.Abs(spot.Dot(way)) - 0.707f)
			           + MathF.Abs(turn) / 300f;
			if (cost < min && !StandsAt(between) && ClearBetween(between, centre))
				(min, camera) = (cost, between);
		}
		_player!.CameraAt = camera;
		var toward = centre - camera;
		_player.Face(MathF.Atan2(-toward.X, -toward.Z), MathF.Atan2(toward.Y, new Vector2(toward.X, toward.Z).Length()));
		_player.FovOverride = fov;
		GD.Print(Invariant($"Demo: framing {parts.Count} of the show's parts, {distance:0.00} m off, the view {fov:0} deg high."));
	}

	// Rows of item models along the pusher's way, each a step farther off, so the switch between a model's
	// lower-detail copies can be watched with the distance (each copy tinted when asked).
	private void ShowCopies(bool tinted, Vector3 feet, Vector3 forward, Vector3 right)
	{
		var look = feet + new Vector3(0f, _player!.EyeOverride ?? 1.65f, 0f);
		var report = new List<string>();
		foreach (var (name, first, step, across, sideways) in new[]
		{
			("pick", 0.9f, 0.6f, -0.7f, -0.1f),
			("clutch", 0.9f, 0.35f, 0.7f, 0.1f),
		})
		{
			for (var i = 0; i < 18; i++)
			{
				var made = ItemArt.Instantiate(name, true);
				// A model that can't be made ends its whole row.
				if (made is null) break;
				var distance = first + step * i;
				var box = ItemArt.BoundsOf(made);
				// Pick copies run 0.9 to 11.1 m out, clutch copies 0.9 to 6.85 m, each row
				// drifting sideways 0.1 m per metre so the rows spread apart. The lowest point
				// sits 2 mm above the feet's height.
				made.Position = feet + forward * distance + right * (across + sideways * distance)
				                     + new Vector3(0f, 0.002f - box.Position.Y, 0f);
				AddChild(made);
				if (tinted)
				{
					foreach (var each in made.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>())
					{
						var copy = each.Name.ToString();
						// A mesh named like "Body_LOD2" gives level 2 and CopyTints[1]. The level
						// is the last character as a digit, and the four characters before it must
						// read "_LOD". Level 0 and other names keep their own look.
						var level = copy.Length > 5 && copy[^5..^1] == "_LOD" ? copy[^1] - '0' : 0;
						if (level > 0) each.MaterialOverlay = CopyTints[level - 1];
					}
				}
				var far = look.DistanceTo(made.Position + new Vector3(0f, box.GetCenter().Y, 0f));
				// The copy index is how many switch distances the eye's distance has reached.
				var shown = ItemArt.CopyDistances(name).Count(t => far >= t);
				report.Add(Invariant($"{name} {i + 1} at {far:0.00} m: copy {shown}"));
			}
		}
		GD.Print($"Demo: rows of the item models' copies{(tinted ? ", tinted" : "")}: {string.Join("; ", report)}.");
	}

	/// <summary>Where the ground is under a point: the top of the first solid block (meters) found
	/// dropping from 8 blocks above the given height through 24 blocks, or that height if there's none.</summary>
	private float GroundAt(Vector3 at, float nearY)
	{
		var cell = 0.5f;
		var x = (int)MathF.Floor(at.X / cell);
		var z = (int)MathF.Floor(at.Z / cell);
		var top = (int)MathF.Floor(nearY / cell) + 8;
		// Scans from 4 m above nearY down to 7.5 m below it in 0.5 m cells, returning the top face
		// of the first solid cell met from above.
		for (var y = top; y > top - 24; y--)
			if (_client!.World.IsSolid(new BlockPos(x, y, z)))
				return (y + 1) * cell;
		return nearY;
	}

	/// <summary>
	/// Turns the camera to a named thing in the sky (moon, the band's heart, the pole or the zenith),
	/// then the set yaw and pitch off it.
	/// </summary>
	private void FaceTheSky()
	{
		if (_settings.Face is not { } way) return;
		var to = _sky!.FaceWay(way);
		if (to is not { } direction)
		{
			GD.PrintErr($"--face={way}: not something in the sky to face (moon, heart, pole or zenith); the camera is left as it was.");
			return;
		}
		// Near straight up or down the x and z are tiny, so yaw is pinned to 0.
		var yaw = Math.Abs(direction.Y) > 0.999f ? 0f : MathF.Atan2(-direction.X, -direction.Z); // straight up or down has no yaw of its own
		// Clamped because rounding can push |y| just past 1, outside Asin's domain.
		var pitch = MathF.Asin(Math.Clamp(direction.Y, -1f, 1f));
		_player!.Face(yaw + Mathf.DegToRad(_settings.YawDegrees ?? 0), pitch + Mathf.DegToRad(_settings.FacePitchDegrees));
		// Atan2 gives -180 to 180; adding 360 before the modulo prints 0 to 360.
		GD.Print(Invariant($"Demo: facing the sky's {way}, {Mathf.RadToDeg(pitch):0} deg up at yaw {(Mathf.RadToDeg(yaw) + 360) % 360:0}."));
	}

	/// <summary>Saves a run of consecutive frames, at the current edge smoothing and, when asked, again at
	/// a second one, with game time slowed so each frame stands for a sixtieth of a second.</summary>
	private async void TakeBurst()
	{
		var stem = Path.ChangeExtension(_settings.ScreenshotPath, null);
		// Null stands for the current smoothing, captured first.
		var smoothings = new List<EdgeSmoothingLevel?> { null };
		if (_settings.BurstThen is { } turned) smoothings.Add(turned);
		var clock = Engine.TimeScale;
		foreach (var smoothing in smoothings)
		{
			if (smoothing is { } now)
			{
				_settings = _settings with { EdgeSmoothing = now };
				ShowPicture(Picture());
				await ToSignal(GetTree().CreateTimer(2), SceneTreeTimer.SignalName.Timeout); // let the new smoothing settle
			}
			var word = EdgeSmoothing.Word(Picture().EdgeSmoothing);
			var frames = new List<Image>();
			var last = Time.GetTicksUsec();
			var steps = 0.0;
			for (var i = 0; i < _settings.BurstFrames; i++)
			{
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
				frames.Add(GetViewport().GetTexture().GetImage());
				steps += GetProcessDeltaTime();
				var stamp = Time.GetTicksUsec();
				// Scales game time so the next frame advances about 1/60 s whatever the real frame
				// took. For example, a 50 ms real frame gives a scale of 0.333. The 1e-4 floor
				// keeps a zero gap from dividing by zero, and the clamp keeps the scale within
				// 0.02 to 1.
				Engine.TimeScale = Math.Clamp(1.0 / 60 / Math.Max((stamp - last) / 1e6, 1e-4), 0.02, 1.0);
				last = stamp;
			}
			Engine.TimeScale = clock;
			// Images are written only after the run, so saving doesn't slow the frames being
			// caught.
			for (var i = 0; i < frames.Count; i++)
				frames[i].SavePng(Invariant($"{stem}-burst-{word}-{i:00}.png"));
			GD.Print(Invariant($"Burst: {frames.Count} frames in a row at edge smoothing {word}, ") +
			         Invariant($"{steps / Math.Max(1, frames.Count) * 1000:0.0} ms of game time a frame on average, -> {stem}-burst-{word}-NN.png."));
		}
		// Cleared first, so the call below gets past the running-burst guard; _burstTaken stays
		// set, so no new burst starts.
		_bursting = false;
		SaveScreenshotAndQuit();
	}

	private void SaveScreenshotAndQuit()
	{
		if (_settings.BurstFrames > 0 && !_burstTaken)
		{
			// Both flags are set before the call because TakeBurst runs on until its first await,
			// and the quit call it makes at the end must neither start a second burst nor be
			// turned away.
			_burstTaken = true;
			_bursting = true;
			TakeBurst();
			return;
		}
		if (_bursting) return; // a burst is running: it takes the shot itself when done
		// The frame profile, printed once.
		_profile?.Print();
		// Cleared so the profile prints only once.
		_profile = null;
		var image = GetViewport().GetTexture().GetImage();
		var error = image.SavePng(_settings.ScreenshotPath);
		GD.Print(Invariant($"Screenshot {error} -> {_settings.ScreenshotPath}. ") +
		         Invariant($"First view loaded in {_loadedAfter:0.0} s; ") +
		         Invariant($"{_renderer!.ChunkMeshCount} chunk meshes; ") +
		         Invariant($"{_client!.ChunksReceived} chunks received ({_client.ChunkBytesReceived / 1024} KB); ") +
		         Invariant($"{_client.RemotePlayers.Count} other players; ") +
		         Invariant($"{_framesMeasured / Math.Max(_timeMeasured, 0.001):0} frames per second") +
		         (_framesMeasured > 0 ? Invariant($"; GPU {_gpuMsMeasured / _framesMeasured:0.00} ms, CPU {_cpuMsMeasured / _framesMeasured:0.00} ms a frame") : "") +
		         Invariant($" at {image.GetWidth()}x{image.GetHeight()}") +
		         $"; bounced light {GraphicsLevels.Word(_sky!.BouncedLightLevel, false)}, clouds {GraphicsLevels.Word(_sky.CloudsLevel, true)}" +
		         Invariant($", second sun's light {GraphicsLevels.Word(_sky.SecondSunLightLevel, false)} (second sun {_sky.SecondSunElevationDegrees:0} deg up)") +
		         Invariant($", moonlight {GraphicsLevels.Word(_sky.MoonlightLevel, false)} (the moon {_sky.MoonElevationDegrees:0} deg up at yaw {_sky.MoonYawDegrees:0}") +
		         (_sky.MoonlightLevel == GraphicsLevel.Off ? ", on its old path)" : Invariant($", rising {_sky.MoonRisesAfterSunsetHours:0.0} h after sunset; its light {_sky.MoonlightStrength:0.000}, starlight {_sky.StarlightStrength:0.000})")) +
		         $", light shafts {GraphicsLevels.Word(_sky.LightShaftsLevel, false)} (from {_sky.ShaftsFrom})" +
		         Invariant($", texture detail {GraphicsLevels.Word(_renderer!.DetailLevel, false)} (code-made textures at {_renderer.CodeSize}, photographs {_renderer.PhotoFormats}), texture variety {GraphicsLevels.Word(_renderer.VarietyLevel, false)}, surface shine {GraphicsLevels.Word(_renderer.ShineLevel, false)}, water {GraphicsLevels.Word(_renderer.WaterLevel, false)}, ground cover {GraphicsLevels.Word(_renderer.CoverLevel, false)}") +
		           (_renderer.CoverLevel == GraphicsLevel.Off ? "" : $" ({_renderer.CoverListed()})") +
		         $", trees {GraphicsLevels.Word(_renderer.TreesLevel, false)}" + (_renderer.TreesLevel == GraphicsLevel.Off ? "" : $" ({_renderer.TreesListed()})") +
		         // The night sky line: how many stars drew and how faint, where the band's heart is, how far
		         // the sky has turned, and how long making the stars took.
		         Invariant($"; night sky: {_sky.StarsAbove} stars above the horizon down to magnitude {_sky.StarLimit:0.0}, the band's heart {_sky.HeartElevationDegrees:0} deg up, the sky turned {_sky.TurnDegrees:0} deg (the stars made in {_sky.StarsMadeMs:0} ms)") +
		         Invariant($"; video memory {Godot.RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.VideoMemUsed) / 1_048_576.0:0} MB (textures {Godot.RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TextureMemUsed) / 1_048_576.0:0} MB)") +
		         Invariant($"; {_renderer.ChunksMeshed} chunks meshed at {_renderer.MeshingMsEach:0.00} ms each") +
		         Invariant($"; textures made in {_renderer.TexturesMadeMs:0} ms (read in {_renderer.TexturesReadMs:0} ms; photographs loaded in {_renderer.PhotosMs:0} ms; ready at the start in {_renderer.TexturesMs:0} ms)") +
		         Invariant($"; ready {_readyAfter:0.0} s after the game started") +
		         (_settings.RunSeconds > 0 ? Invariant($"; slowest frame while running {_worstFrame * 1000:0} ms.") : "."));
		GetTree().Quit();
	}
}
