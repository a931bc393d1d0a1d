using Brarato.Core;
using Brarato.Core.Display;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using static System.FormattableString;
using static Brarato.Client.InvariantText;
using Path = System.IO.Path;

namespace Brarato.Client;

/// <summary>
/// The game. For now it does one thing: points at a server, draws what it is told, and lets
/// travellers walk in the world (and be seen walking by the other travellers connected).
/// </summary>
public partial class Main : Node3D
{
	/// <summary>Every mix measured in the column, and what it cost on screen — the comparison made at the end.</summary>
	private readonly List<(int Mix, double FramesPerSecond, double GpuMs, double CpuMs, FrameCosts Costs)> _mixesMeasured = [];
	private FrameCosts _costs = new();

	/// <summary>
	/// Watches for the point of the demo, when there is one, to save it and close. `--screenshot`
	/// proves the game stood up and nothing else; the other demos prove what they were made for.
	/// </summary>
	private void WatchForScreenshot(double delta)
	{
		// The join demo always returns here, so nothing further in this method runs for it.
		if (_settings.Demo == "join")
		{
			// The welcome screen was asked for; that is what it says.
			if (_elapsed > 2.0)
			{
				GetViewport().GetTexture().GetImage().SavePng(_settings.ScreenshotPath);
				GD.Print($"Screenshot of the join screen -> {_settings.ScreenshotPath}.");
				GetTree().Quit();
			}

			return;
		}

		// A static field lasts for the whole process. The first pass of the rejoin demo leaves the
		// server, and a later pass with it set goes on to join again.
		if (_settings.Demo == "rejoin" && !_leftBefore)
		{
			if (_client.IsReady && _elapsed > 3.0)
			{
				GD.Print("Demo: leaving the server.");
				LeaveServer("Demo: left the server.");
			}

			return;
		}

		// Join is pressed once, 2 s in.
		if (_settings.Demo == "rejoin" && !_pressedJoin && _elapsed > 2.0)
		{
			_pressedJoin = true;
			GD.Print("Demo: pressing Join.");
			_join.JoinAs(Invariant($"{_settings.Host}:{_settings.Port}"), _settings.Name);
		}

		// A refusal is given 5 s before the run quits with exit code 1.
		if (_client.DisconnectReason is { } refused && !_client.IsReady && _elapsed > 5.0)
		{
			GD.PrintErr($"Screenshot cancelled: {refused}");
			GetTree().Quit(1);
			return;
		}

		// Nothing about the view should move once everything drawable has been drawn: no more
		// chunks arriving, tasks running, or scripted movement. Otherwise the picture under
		// measurement kept changing and the same settings measured differently by the round.
		var chunksArrived = _client.ChunksReceived != _lastChunkCount;
		// The count is compared with the previous frame's count, so any chunk arriving since then
		// breaks the quiet stretch.
		_lastChunkCount = _client.ChunksReceived;
		var settled = _client.IsReady && _client.ChunksReceived > 0 && !chunksArrived
			&& _renderer.IsIdle && _farLand.IsIdle && !_player.IsRunningScript
			&& (_loadedAfter == null || !_renderer.TexturesPending);
		// A single unsettled frame sends the quiet time back to zero; it never just pauses.
		_quietFor = settled ? _quietFor + delta : 0.0;

		if (_loadedAfter is null)
		{
			// A quiet stretch, not a fixed number of seconds: the player walks nowhere while
			// the view loads and the driver waits, so a pause between arrivals means the same.
			if (_quietFor > 1.0 || _elapsed > 120.0)
			{
				// The 120 s limit ends loading even if the view never goes quiet, so a run cannot
				// wait forever.
				_loadedAfter = _elapsed;
				// This is wall-clock seconds since start, not game time.
				_readyAfter = Time.GetTicksMsec() / 1000.0;
				_quietFor = 0.0;

				// --run and --profile share one script: walk forward, then stand and listen.
				if (_settings.RunSeconds > 0.0 || _settings.ProfileSeconds > 0.0)
				{
					// The lineup demo puts its creatures in front of the player before the walk starts.
					if (_settings.Demo == "lineup" && !_lineupShown)
					{
						_lineupShown = true;
						ShowLineup(_settings.Creature ?? "frillstag");
					}

					_player.RunForward(_settings.RunSeconds, Mathf.DegToRad(_settings.TurnDegrees));
					_profileUntil = _elapsed + _settings.ProfileSeconds;
					_profile = new FrameProfile(
						_renderer,
						() => _pollMs,
						() => _client.SlowestMessage is (var kind, var ms)
							? Invariant($"{kind} {ms:0.0} ms")
							: "",
						() =>
						{
							var origin = BlockPos.FromMeters(_player.FeetPosition.X, _player.FeetPosition.Y,
								_player.FeetPosition.Z).Chunk;
							return (origin.X, origin.Z);
						});
				}
			}

			return;
		}

		if (_profile is not null)
		{
			_profile.Record(delta);

			// With a step length, a run that goes on keeps a picture of each stretch — so a
			// script of areas (the hauling one) is photographed after every area it visits.
			_sinceRunFrame += delta;
			if (_settings.FrameSeconds > 0 && _sinceRunFrame >= _settings.FrameSeconds)
			{
				_sinceRunFrame = 0;
				// The extension is removed and a counter added, so "shot.png" becomes
				// "shot-run01.png", then "shot-run02.png", and so on.
				var framePath = Path.ChangeExtension(_settings.ScreenshotPath, null) + Invariant($"-run{++_runFrames:00}.png");
				GetViewport().GetTexture().GetImage().SavePng(framePath);
			}

			// The run ends when the script has finished walking, not when the clock runs out.
			if (_elapsed >= _profileUntil && !_player.IsRunningScript)
			{
				_profile.Print();
				_profile = null;
			}
		}

		// The hauling demo moves between areas on its own clock; the picture is taken at the
		// end of its chosen stay.
		if ((_haulingDemo?.Busy ?? false) && _settings.SnapSeconds > 0 &&
			_elapsed - _scriptStartedAt >= _settings.SnapSeconds)
		{
			SaveScreenshotAndQuit();
			return;
		}

		// Nothing is photographed or ended while a filmed demo is still acting out what makes
		// the picture: the fall is still the fall, and the cast is still the cast.
		if (_awaitingFall || _awaitingCast || _awaitingReading || _awaitingBend || _awaitingCopy
			|| _awaitingSmithy || _awaitingPan || _awaitingWash || _awaitingFlue
			|| _awaitingChemistry || _awaitingHaze || _awaitingSapling
			|| (_haulingDemo?.Busy ?? false) || (_pieceDemo?.Busy ?? false)) return;

		// With a snap time, the picture is kept that long after the script started.
		if (_settings.SnapSeconds > 0 && _ranScript && _elapsed - _scriptStartedAt >= _settings.SnapSeconds)
		{
			SaveScreenshotAndQuit();
			return;
		}

		if (_player.IsRunningScript)
		{
			// The worst frame is tracked only while the script is walking.
			_worstFrame = Math.Max(_worstFrame, delta);
			return;
		}

		// Once the view has loaded, the script starts: the switches asked for are applied,
		// after which only the measurement changes what shows — never the spot, so what is
		// on screen stands still for as long as it takes to measure.
		if (!_ranScript && _quietFor > 1.0)
		{
			_ranScript = true;
			_scriptStartedAt = _elapsed;
			FaceTheSky();
			GD.Print(Invariant($"[{_elapsed:0.00} s] the view has loaded and the script starts"));
			if (_settings.DetailSwitch is { } switched)
			{
				GD.Print(
					$"Demo: Texture detail changed to {GraphicsLevels.Word(switched)}.");
				_renderer.SetDetail(switched);
			}

			if (_settings.VarietySwitch is { } variety)
			{
				GD.Print(
					$"Demo: Texture variety changed to {GraphicsLevels.Word(variety)}.");
				_renderer.SetVariety(variety);
				_farLand.SetVariety(variety);
			}

			if (_settings.ShineSwitch is { } shine)
			{
				GD.Print(
					$"Demo: Surface shine changed to {GraphicsLevels.Word(shine)}.");
				_renderer.SetShine(shine);
				_sky.SetShine(shine);
			}

			if (_settings.WaterSwitch is { } water)
			{
				GD.Print(
					$"Demo: Water changed to {GraphicsLevels.Word(water)}.");
				_renderer.SetWater(water);
				_farLand.SetWater(water);
				_sky.SetWater(water);
			}

			if (_settings.MoonlightSwitch is { } moon)
			{
				GD.Print(
					$"Demo: Moonlight changed to {GraphicsLevels.Word(moon)}.");
				_sky.SetMoonlight(moon);
			}

			// A measured column draws its first row's settings BEFORE anything is measured,
			// so every round begins from the same picture.
			if (_settings.MeasureLevels.Count > 0)
				DrawMeasuredMix(0);

			RunScriptedEdits();
			// The switches above change the picture, so the quiet stretch starts over from them.
			_quietFor = 0.0;
			return;
		}

		// A measured column needs the quiet spell after the last picture has drawn before the
		// measurement starts, or the first rows measure pictures that were not finished.
		if (!_ranScript || _quietFor < (_settings.MeasureLevels.Count > 0 ? 2.0 : 1.0)
			|| _profile is not null) return;

		// `--hold` keeps those frames coming on purpose, so the fan has time to spin up; every
		// number the picture is judged by was reset when the mix changed, so what counts
		// starts there and not before.
		_framesMeasured++;
		_timeMeasured += delta;
		var rid = GetViewport().GetViewportRid();
		// The GPU and CPU totals are divided by the frame count later to give a per-frame average.
		_gpuMsMeasured += RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid);
		// The CPU time includes frame setup time as well as the viewport's own render time.
		_cpuMsMeasured += RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid)
			+ RenderingServer.GetFrameSetupTimeCpu();
		_costs.Record(delta, rid, _renderer, _pollMs);
		// Each measurement lasts 2 s of frame time plus the hold. With --hold 3, that is 5 s.
		if (_timeMeasured < 2.0 + _settings.HoldSeconds) return;

		// `--measure` asks for the whole column in one run: every mix is drawn in turn and
		// timed in the same picture.
		if (_settings.MeasureLevels.Count > 0 && MeasureNextMix()) return;
		SaveScreenshotAndQuit();
	}

	/// <summary>Draws mix n of the measured column and starts its measurement afresh.</summary>
	private void DrawMeasuredMix(int n)
	{
		_measuredMix = n;
		// n runs across every round, and the remainder picks the mix. With 3 mixes and 2 rounds, n
		// goes 0 to 5, and n = 4 draws mix 1 in round 2.
		var index = n % _settings.MeasureLevels.Count;
		var levels = _settings.MeasureLevels[index];
		// Digits apply only to a mix given as levels, not as a quality. A digit past the end of a
		// short row keeps the value already in the picture.
		GraphicsLevel At(int digit, GraphicsLevel otherwise) =>
			_settings.MeasureQualities[index] is null && levels.Length > digit ? levels[digit] : otherwise;
		var p = _settings.MeasureQualities[index] is { } quality
			? GraphicsQualities.Of(quality)
			: Picture();
		p = p with
		{
			TextureDetail = At(0, p.TextureDetail),
			TextureVariety = At(1, p.TextureVariety),
			SurfaceShine = At(2, p.SurfaceShine),
			Water = At(3, p.Water),
			Moonlight = At(4, p.Moonlight),
			LightShafts = At(5, p.LightShafts),
			BouncedLight = At(6, p.BouncedLight),
			Clouds = At(7, p.Clouds),
			SecondSunLight = At(8, p.SecondSunLight),
			GroundCover = At(9, p.GroundCover),
			Trees = At(10, p.Trees),
		};
		var parts = _settings.MeasureParts[index];
		// An edge part is "e" followed by one digit, such as "e2", and only the digit is parsed.
		var edge = parts.FirstOrDefault(part => part.Length == 2 && part[0] == 'e' && char.IsAsciiDigit(part[1]));
		_temporalWay = parts.Contains("taa") ? TemporalWay.Taa
			: parts.Contains("fsr2") ? TemporalWay.Fsr2 : _settings.TemporalWay;
		// "tm2" gives 2 samples and "tm0" gives 1. Without either part, the samples from the
		// settings are used.
		_temporalSamples = parts.Contains("tm2") ? 2 : parts.Contains("tm0") ? 1 : _settings.TemporalSamples;
		// "fxaa" always turns quick FXAA on. "smaa" turns off the quick FXAA asked for in the
		// settings.
		_quickFxaa = parts.Contains("fxaa") || (_settings.QuickFxaa && !parts.Contains("smaa"));
		p = p with
		{
			EdgeSmoothing = edge is not null && EdgeSmoothing.Parse(edge[1..]) is { } level
				? level : p.EdgeSmoothing,
			Trees = parts.Contains("trees") ? GraphicsLevel.Off : p.Trees,
			GroundCover = parts.Contains("cover") ? GraphicsLevel.Off : p.GroundCover,
			RenderScale = parts.Contains("full") ? 1f : p.RenderScale,
			FarLand = parts.Contains("farland") ? GraphicsLevel.Off
				: parts.Contains("farhigh") ? GraphicsLevel.High : p.FarLand,
		};

		ShowPicture(p);
		LeaveOutForMeasuring(p, _settings.MeasureParts[index]);

		// Every running total starts again from zero. Quiet time is reset too, so the new mix must
		// settle before any of its frames count.
		_framesMeasured = 0;
		_timeMeasured = 0;
		_gpuMsMeasured = 0;
		_cpuMsMeasured = 0;
		_quietFor = 0;
		_costs = new FrameCosts();
	}

	/// <summary>
	/// Takes the named parts out of a picture for a measured mix, so what each one costs can
	/// be read from the difference.
	/// </summary>
	private void LeaveOutForMeasuring(PictureSettings p, IReadOnlyCollection<string> parts)
	{
		var environment = _sky.Environment.Environment;
		environment.SsaoEnabled = p.AmbientOcclusion && !parts.Contains("ssao");
		environment.GlowEnabled = p.Glow && !parts.Contains("glow");
		environment.FogEnabled = !parts.Contains("fog");
		// "sky" stops the sky being redrawn every frame.
		environment.Sky.ProcessMode = parts.Contains("sky")
			? Sky.ProcessModeEnum.Incremental : Sky.ProcessModeEnum.Realtime;
		if (parts.Contains("shadows")) _sky.SetShadows(false);
		// With this part, sun shadows are drawn only to 60 m instead of the full distance.
		if (parts.Contains("shadow60")) _sky.Sun.DirectionalShadowMaxDistance = 60;
		if (parts.Contains("msaa"))
			GetViewport().Msaa3D = Viewport.Msaa.Disabled;
		if (parts.Contains("half"))
		{
			GetViewport().Scaling3DMode = Viewport.Scaling3DModeEnum.Bilinear;
			GetViewport().Scaling3DScale = 0.5f;
		}

		_farLand.Visible = !parts.Contains("far");
		_farLand.ShowForest(!parts.Contains("forest"));
		_market.Visible = !parts.Contains("market");
		_creatureViews.Visible = !parts.Contains("creatures");
		// With this part, chunks are drawn only to 96 m.
		if (parts.Contains("near")) _renderer.DrawMetres = 96f;
	}

	/// <summary>Measures the next mix of the column, prints what it cost, and redraws. False at the end.</summary>
	private bool MeasureNextMix()
	{
		static string MixWords(GraphicsLevel[] levels) =>
			$"detail {GraphicsLevels.Word(levels[0])}, variety {GraphicsLevels.Word(levels[1])}, " +
			$"shine {GraphicsLevels.Word(levels[2])}, water {GraphicsLevels.Word(levels[3])}"
			+ (levels.Length > 4 ? $", moonlight {GraphicsLevels.Word(levels[4])}" : "")
			+ (levels.Length > 5 ? $", light shafts {GraphicsLevels.Word(levels[5])}" : "")
			+ (levels.Length > 6 ? $", bounced light {GraphicsLevels.Word(levels[6])}" : "")
			+ (levels.Length > 7 ? $", clouds {GraphicsLevels.Word(levels[7], clouds: true)}" : "")
			+ (levels.Length > 8 ? $", second sun's light {GraphicsLevels.Word(levels[8])}" : "")
			+ (levels.Length > 9 ? $", ground cover {GraphicsLevels.Word(levels[9])}" : "")
			+ (levels.Length > 10 ? $", trees {GraphicsLevels.Word(levels[10])}" : "");

		var mixes = _settings.MeasureLevels;
		string MixName(int index) => (_settings.MeasureQualities[index] is { } q ? $"q{(int)q}"
			: string.Concat(mixes[index].Select(level => (int)level)))
			+ string.Concat(_settings.MeasureParts[index].Select(part => "-" + part));
		string PartsWords(int index) =>
			(_settings.MeasureQualities[index] is { } q ? $" (Quality {GraphicsQualities.Word(q)})" : "")
			+ (_settings.MeasureParts[index].Count == 0 ? ""
				: ", without " + string.Join(", ", _settings.MeasureParts[index]));

		var mix = _measuredMix % mixes.Count;
		// Time is floored at a millisecond so a near-empty measurement cannot divide by zero; 240
		// frames over 2.0 s gives 120 frames per second.
		var fps = _framesMeasured / Math.Max(_timeMeasured, 0.001);
		// This runs only after a frame has been counted since the last reset, so the frame count
		// is at least one here.
		var gpu = _gpuMsMeasured / _framesMeasured;
		var cpu = _cpuMsMeasured / _framesMeasured;
		// Each entry keeps its own FrameCosts, because DrawMeasuredMix replaces _costs instead of
		// clearing it.
		_mixesMeasured.Add((mix, fps, gpu, cpu, _costs));
		var mixName = MixName(mix);
		// Only the first round saves a picture of each mix, so later rounds do not overwrite the
		// same file.
		if (_measuredMix < _settings.MeasureLevels.Count)
			GetViewport().GetTexture().GetImage()
				.SavePng($"{Path.ChangeExtension(_settings.ScreenshotPath, null)}-{mixName}.png");
		GD.Print(Invariant($"Measured {MixWords(mixes[mix])}{PartsWords(mix)} (round {_measuredMix / mixes.Count + 1}): " +
			$"{fps:0} frames per second; GPU {gpu:0.00} ms, CPU {cpu:0.00} ms a frame; ") +
			Invariant($"video memory {RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.VideoMemUsed) / 1048576.0:0} MB " +
			$"(textures {RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TextureMemUsed) / 1048576.0:0} MB).")
			+ (_renderer.CoverLevel == GraphicsLevel.Off ? "" : $" Ground cover: {_renderer.CoverListed()}.")
			+ (_renderer.TreesLevel == GraphicsLevel.Off ? "" : $" Trees: {_renderer.TreesListed()}.")
			+ $" Far forest: {_farLand.ForestListed()}.");
		GD.Print($"Costs {mixName} (round {_measuredMix / mixes.Count + 1}): {_costs.Describe()}");

		// The column ends after mixes × rounds measurements. With 3 mixes and 2 rounds, the last
		// one measured is n = 5.
		if (_measuredMix + 1 < mixes.Count * _settings.MeasureRounds)
		{
			DrawMeasuredMix(_measuredMix + 1);
			return true;
		}

		// Rounds of the same mix are averaged together here. The least GPU time is shown beside
		// the mean so a single slow round stands out.
		foreach (var group in _mixesMeasured.GroupBy(m => m.Mix))
		{
			GD.Print(Invariant($"Measured mean {MixWords(mixes[group.Key])}{PartsWords(group.Key)}: " +
				$"{group.Average(m => m.FramesPerSecond):0} frames per second; " +
				$"GPU {group.Average(m => m.GpuMs):0.00} ms (least {group.Min(m => m.GpuMs):0.00}), " +
				$"CPU {group.Average(m => m.CpuMs):0.00} ms a frame."));
			GD.Print(Invariant($"Mean costs {MixName(group.Key)}: GPU {group.Average(m => m.Costs.GpuMs):0.00} ms " +
				$"(least {group.Min(m => m.Costs.GpuMs):0.00}); " +
				$"drawing {group.Average(m => m.Costs.RenderMs):0.00} ms; " +
				$"game {group.Average(m => m.Costs.ProcessMs):0.00} ms; ") +
				Invariant($"frame median {group.Average(m => m.Costs.MedianMs):0.00} ms, " +
				$"99% {group.Average(m => m.Costs.SlowestPercentMs):0.00}, " +
				$"slowest {group.Max(m => m.Costs.WorstMs):0.0}; " +
				$"draw calls {group.Average(m => m.Costs.DrawCalls):0}."));
		}
		return false;
	}

	/// <summary>
	/// Lines up three of the creature the key names across the ground ahead — in the move named
	/// after a `:`, when there is one — either standing in different poses or, with a pace
	/// asked for, walking to and fro across the view.
	/// </summary>
	private void ShowLineup(string key)
	{
		// "frillstag:walk" gives key "frillstag" and move "walk". Without a colon there is no
		// move.
		string moveKey = key.Contains(':') ? key[(key.IndexOf(':') + 1)..] : null;
		key = key.Split(':')[0];
		var kind = _client.CreatureKinds.Kinds.FirstOrDefault(k => k.Key == key);
		if (kind is null) { GD.PrintErr($"No creature called {key}."); return; }
		// Three in a line across the view ahead, a length and a half apart.
		var dir = _player.Yaw;
		// The player looks along -Z at yaw 0: there, forward is (0, 0, -1) and across is (1, 0,
		// 0).
		var forward = new Vector3(-Mathf.Sin(dir), 0f, -Mathf.Cos(dir));
		var across = new Vector3(Mathf.Cos(dir), 0f, -Mathf.Sin(dir));
		// The larger of height and length is used. At 2 m by 3 m, the size is 3 m, the default
		// distance ahead is 8.1 m, and the spacing is 4.5 m.
		var size = (float)Math.Max(kind.HeightM, kind.LengthM);
		var away = _settings.Away ?? size * 2.7f;
		var spacing = size * 1.5f;
		var here = new Vector3(_player.FeetPosition.X, _player.FeetPosition.Y, _player.FeetPosition.Z);
		var centre = here + forward * away;
		// With a pace asked for, the three walk to and fro across the view; without one, each
		// stands facing its own way.
		var pace = _settings.Pace is > 0f and var p ? p : 0f;
		var stands = pace > 0f
			? new[] { (-1f, dir - MathF.PI / 2, pace), (0f, dir - MathF.PI / 2, pace), (1f, dir - MathF.PI / 2, pace) }
			: new[] { (-1f, dir - MathF.PI / 2, 0f), (0f, dir + MathF.PI - 0.6f, 1.4f), (1f, dir + 0.7f, 0f) };
		foreach (var (side, face, walk) in stands)
		{
			var spot = centre + across * side * spacing;
			// Each creature is set at the ground height under its own spot, starting from the
			// player's height, so it stands on uneven ground.
			var stand = _creatureViews.Showcase(kind, new Vector3(spot.X, GroundAt(spot, here.Y), spot.Z), face,
				walk, watching: false, pace > 0f ? null : moveKey);
			// One leg of the pace covers 1.2 spacings. With 4.5 m spacing at 1.5 m/s, that is 3.6
			// s.
			if (pace > 0f) _creatureViews.Pace(stand, pace, spacing * 1.2f / pace);
		}

		GD.Print($"Demo: three of {kind.Key} lined up {away:0.#} m ahead" +
			$"{(moveKey is null ? "" : $", in its move {moveKey}")}" +
			(pace > 0f ? Invariant($", walking to and fro across the view in file at {pace:0.0} m/s") : "") + ".");
	}
}
