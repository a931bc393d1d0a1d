/*
 * Runs a raid server process as a Godot node. _Ready reads arguments and environment, binds the
 * UDP transport, and either starts a raid at once from a local manifest file or sets up an API
 * client that later polls for assignments. Each physics tick steps the running RaidSim, or, when
 * no raid is running, turns incoming peers away. With an API present, it sends a heartbeat every
 * 10 s and polls every 2 s while idle. Results are written to a spool file before they are posted,
 * and that file is removed only after a successful post or in API-less mode.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Array = Godot.Collections.Array;

namespace Brarato.Game.Server;

/// <summary>
/// Raid instance process entry. The sim itself runs in RaidSim.
/// </summary>
public partial class RaidServerRoot : Node
{
	ServerTransport _transport;
	RaidSim _raid;
	InternalApi _api;
	int _port;
	double _heartbeatT;
	double _pollT;
	bool _polling;
	bool _once;
	bool _closing;
	string _localManifest;
	string _resultOut;
	ulong _lastStepUs;
	byte[] _secret = System.Array.Empty<byte>();
	string _serverId = "";
	string _host = "";

	public override void _Ready()
	{
		// 60 Hz physics.
		Engine.PhysicsTicksPerSecond = 60;
		// Colliders for every walkable module are prepared before any raid starts.
		RoomColliders.WarmUp(GameData.Modules.All
			.Where(m => m.Walkable).Select(m => m.Id));
		Engine.MaxFps = 120;
		_port = Args.GetInt("--port", 7777);
		// Fallback order is the --server-id argument, then the environment variable, then a name
		// built from the lowercased machine name and the port.
		_serverId = Args.Get("--server-id")
			?? Args.Env("BRARATO_SERVER_ID", $"raid-{System.Environment.MachineName.ToLowerInvariant()}-{_port}");
		// Fallback order is --host, then RAID_PUBLIC_HOST, then BRARATO_SERVER_HOST, then
		// loopback.
		_host = Args.Get("--host") ?? Args.Env("RAID_PUBLIC_HOST", Args.Env("BRARATO_SERVER_HOST", "127.0.0.1"));
		_once = Args.Has("--once");
		_localManifest = Args.Get("--manifest");
		_resultOut = Args.Get("--result-out");
		var secretStr = Args.Env("BRARATO_RAID_TICKET_SECRET", string.Empty);
		if (secretStr.Length == 0)
		{
			Log.Warn("server", "BRARATO_RAID_TICKET_SECRET not set — using the insecure dev secret");
			secretStr = "dev-insecure-raid-ticket-secret";
		}
		_secret = System.Text.Encoding.UTF8.GetBytes(secretStr);
		var key = Args.Env("BRARATO_SERVER_KEY", "dev-server-key");
		var api = Args.Get("--api") ?? Args.Env("BRARATO_API_URL", "http://localhost:5281");

		// Manifest mode and API mode exclude each other; with a manifest, _api stays null, and
		// every later API step is skipped.
		if (_localManifest is null)   // demo mode needs no API
		{
			_api = new InternalApi(api, key, _serverId, Args.Get("--region") ?? Args.Env("RAID_REGION", "any"));
			_api.FlushSpool();        // pessimistic journal: earlier-loss extractions first.
		}

		_transport = new ServerTransport();
		var err = _transport.Start(_port, 64);
		if (err != Error.Ok)
		{
			Log.Error("server", $"cannot bind UDP {_port}: {err}");
			// Exit code 2 marks a failed bind; _Ready returns, so no raid is started.
			GetTree().Quit(2);
			return;
		}
		Log.Info("server", $"raid server '{_serverId}' listening on UDP {_port} (api {(_api is null ? "off" : api)})");

		if (_localManifest is not null)
		{
			var text = System.IO.File.ReadAllText(_localManifest);
			ManifestExtras.Remember(text);
			var m = BraratoJson.Deserialize<RaidManifest>(text);
			// Manifests that omit difficulty get the early-game rate.
			if (!text.Contains("\"difficulty\"", StringComparison.OrdinalIgnoreCase))
				m = m with { Difficulty = 0.20f };
			StartRaid(m);
		}
	}

	void StartRaid(RaidManifest m)
	{
		// RaidSim receives the shared transport and the ticket secret bytes from _Ready.
		_raid = new RaidSim(m, _secret, _transport)
		{
			FastExtraction = Args.Has("--fast-extract")
		};
		// The returned tasks are discarded on purpose, which keeps the sim tick from waiting on
		// network calls.
		_raid.CheckpointReady += cp => _ = _api?.Checkpoint(cp);
		_raid.ResultReady += r => _ = PostResult(r);
		var raidId = m.RaidId;
		// The raid id is captured now, because _raid may be null by the time the Aborted event
		// fires.
		_raid.Aborted += reason => { if (_api is not null) _ = AbandonAndHeartbeat(raidId, reason); };
	}

	// The running-raids snapshot: one server owns one raid, so its id is the truth.
	List<Guid> RunningRaids()
	{
		// An ended raid is reported as none running, even before _raid is cleared.
		return _raid is null || _raid.Ended ? []
			: [_raid.Manifest.RaidId];
	}

	// Heartbeat too, or the API's grace-elapsed test can win the race against a fast abandon POST.
	async Task AbandonAndHeartbeat(Guid raidId, string reason)
	{
		var ok = await _api!.Abandon(raidId, reason);
		Log.Info("server", $"raid {raidId} abandoned ({reason}): api {(ok ? "ok" : _api.LastError)}");
		// The state field is 0 once shutdown has begun, and 1 otherwise.
		await _api.Heartbeat(new(_serverId, _host, _port,
			_closing ? 0 : 1, 0), RunningRaids());
	}

	async Task PostResult(RaidResult r)
	{
		// Pessimistic journal: durable before the wire.
		InternalApi.Spool(r);
		if (_resultOut is not null)
			System.IO.File.WriteAllText(_resultOut, BraratoJson.Serialize(r, true));
		if (_api is null)
		{
			// Without an API, nothing retries the post, so the spool copy is dropped at once.
			System.IO.File.Delete(System.IO.Path.Combine(InternalApi.SpoolDir, $"{r.RaidId}.json"));
			return;
		}
		// Waits after failures are 2, 4, 6, 8 and 10 s, so five failures take about 30 s before
		// the method gives up.
		for (var attempt = 0; attempt < 5; attempt++)
		{
			if (await _api.Result(r))
			{
				System.IO.File.Delete(System.IO.Path.Combine(InternalApi.SpoolDir, $"{r.RaidId}.json"));
				Log.Info("server", $"result posted for raid {r.RaidId}");
				return;
			}
			Log.Warn("server", $"result post failed ({_api.LastError}), retry {attempt + 1}");
			await Task.Delay(2000 * (attempt + 1));
		}
		// Journal left in place for a later FlushSpool.
	}

	public override void _PhysicsProcess(double delta)
	{
		if (_raid is not null)
		{
			// Stall detector.
			var t0 = Time.GetTicksUsec();
			// A tick at 60 Hz is about 16.7 ms; a gap over 150 ms between steps, roughly nine
			// ticks, is logged.
			if (_lastStepUs > 0 && t0 - _lastStepUs > 150_000)
				Log.Warn("perf", $"server main thread stalled {(t0 - _lastStepUs) / 1000} ms before tick {_raid.TickCount}");
			_lastStepUs = t0;
			_raid.Step();
			if (_raid.Ended)
			{
				Log.Info("server", "raid closed");
				// Clearing _raid sends the following ticks to the idle branch, and it enables
				// polling for a new assignment.
				_raid = null;
				if (_once || _localManifest is not null)
				{
					// still answer acks while shutting down so last results are delivered
					_closing = true;
					_ = _api?.Heartbeat(new(_serverId, _host, _port, 0, 0), RunningRaids());
					// The second argument lets the 3 s timer run even if the tree is paused;
					// quitting is delayed so pending traffic can go out.
					GetTree().CreateTimer(3, true).Timeout += () => GetTree().Quit(0);
				}
			}
		}
		else
		{
			// While idle, the transport is still polled so that connecting peers get an answer
			// instead of timing out.
			_transport?.Poll(NullHandler.Instance);
		}
		if (_api is null) return;
		_heartbeatT -= delta;
		if (_heartbeatT <= 0)
		{
			// Reset to 10 rather than added to, so late frames do not cause back-to-back
			// heartbeats.
			_heartbeatT = 10;
			_ = _api.Heartbeat(new(_serverId, _host, _port, _closing ? 0 : 1, _raid is not null ? 1 : 0), RunningRaids());
		}
		_pollT -= delta;
		// _polling prevents a second Assignment request while one is still awaited.
		if (_raid is null && _pollT <= 0 && !_polling)
		{
			_pollT = 2;
			_ = Poll();
		}
	}

	async Task Poll()
	{
		// The flag is cleared only after the await returns; if Assignment throws, it stays set and
		// polling stops.
		_polling = true;
		var m = await _api!.Assignment(_serverId);
		_polling = false;
		// Idle-only: a second assignment mid-raid would orphan the live sim.
		if (m is not null && _raid is null)
		{
			Log.Info("server", $"assignment received: raid {m.RaidId} ({m.Ships.Count} ships, {m.Players.Count} players)");
			// A throw in StartRaid must not hang the posted assignment forever: abandon so
			// the API learns at once.
			try
			{
				StartRaid(m);
			}
			catch (Exception e)
			{
				Log.Error("server", $"raid {m.RaidId} failed to start: {e.Message}");
				_raid = null;
				await AbandonAndHeartbeat(m.RaidId, "server_start_failed");
				return;
			}
			// An immediate heartbeat reports the new raid without waiting for the 10 s timer.
			_ = _api.Heartbeat(new(_serverId, _host, _port, 1, 1), RunningRaids());
		}
	}

	public override void _ExitTree() => _transport?.Close();

	sealed class NullHandler : IServerTransportHandler
	{
		// No raid running: peers are turned away.
		public static readonly NullHandler Instance = new();
		/// <summary>
		/// A peer that connects while no raid runs is disconnected gracefully, with reason code 0.
		/// </summary>
		public void OnPeerConnected(ENetPacketPeer peer)
			=> peer.PeerDisconnectLater(0);
		public void OnPeerDisconnected(ENetPacketPeer peer) { }
		public void OnPacket(ENetPacketPeer peer, byte[] data, int channel) { }
	}
}
