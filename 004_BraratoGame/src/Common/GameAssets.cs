using System.Collections.Generic;
using System.IO;
using Godot;

namespace Brarato.Game.Common;

/// Shared loader for the flavor art/audio -- the game client itself and the content editor both show/hear the same
public static class GameAssets
{
	private static readonly HashSet<string> Warned = new();
	private static readonly Dictionary<string, PackedScene> Scenes = new();
	private static readonly HashSet<string> Preloading = new();
	private static readonly Dictionary<string, AudioStream> Sounds = new();
	private static readonly Dictionary<Color, StandardMaterial3D> Mats = new();
	private static readonly Dictionary<string, AudioStream> OneShots = new();

	/// Warm whatever module visuals the local ships use.
	public static void PreloadModules(IEnumerable<string> moduleIds)
	{
		// No preloading on headless, test or server runs.
		if (Headless || Args.Has("--test") || Args.Has("--server")) return;
		foreach (var m in moduleIds)
		{
			var path = "res://assets/modules/" + m + ".glb";
			// Skips paths already loaded or queued. Preloading holds requested paths until
			// ModuleVisual collects them.
			if (Scenes.ContainsKey(path) || Preloading.Contains(path)) continue;
			if (!ResourceLoader.Exists(path)) continue;
			// Only successful requests are tracked. A failed request leaves the path to a
			// synchronous load later.
			if (ResourceLoader.LoadThreadedRequest(path, "PackedScene") == Error.Ok) Preloading.Add(path);
		}
	}

	/// Modules aren't one model each, so many catalog ids reuse a shared one.
	public static string VisualIdOf(string moduleId) =>
		GameData.Modules.TryGet(moduleId, out var md) && md.VisualId is { } v ? v : moduleId;

	/// True when running without a display (e.g. a dedicated server).
	public static bool Headless => DisplayServer.GetName() == "headless";

	private static void WarnOnce(string key, string msg)
	{
		if (Warned.Add(key)) Log.Warn("assets", msg);
	}

	/// Shared box material keyed by colour
	public static StandardMaterial3D Material(Color c, float metallic = 0.6f, float rough = 0.45f, float emission = 0)
	{
		// Only non-emissive materials are cached, keyed by colour alone. A cached colour returns
		// whatever metallic and roughness it was first built with. Emissive calls build a new
		// material every time.
		if (emission <= 0 && Mats.TryGetValue(c, out var mat)) return mat;
		mat = new StandardMaterial3D { AlbedoColor = c, Metallic = metallic, Roughness = rough };
		// Alpha below 0.999 counts as translucent, and such materials are also unshaded.
		if (c.A < 0.999f)
		{
			mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
			mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
		}
		if (emission <= 0) return Mats[c] = mat;
		mat.EmissionEnabled = true;
		mat.Emission = c;
		mat.EmissionEnergyMultiplier = emission;
		return mat;
	}

	public static Color CategoryColor(string category)
	{
		var cat = category.ToLowerInvariant();
		// First match wins: "weapon_hull" gets the hull grey. Unmatched or empty categories get
		// the fallback colour. A null category throws.
		return cat.Contains("struct") || cat.Contains("hull") || cat.Contains("armor") ? new("59636d") :
			cat.Contains("power") || cat.Contains("reactor") ? new("d9a13a") :
			cat.Contains("engine") || cat.Contains("thrust") || cat.Contains("propul") ? new("3a8ad9") :
			cat.Contains("weapon") ? new("c9473f") :
			cat.Contains("crew") || cat.Contains("command") || cat.Contains("cockpit") ? new("3fc0c9") :
			cat.Contains("interior") || cat.Contains("corridor") || cat.Contains("room") || cat.Contains("living") ? new("7c8790") :
			cat.Contains("hangarbay") ? new("8a7a52") :
			cat.Contains("cargo") || cat.Contains("util") ? new("8a7a52") :
			new("6e7a86");
	}

	/// Module model if we have one for this id, else a tinted box sized to extents.
	public static Node3D ModuleVisual(string moduleId, Vector3 extentsMeters, string category)
	{
		// Aliases resolve first, so modules sharing a model share one cache entry under its path.
		moduleId = VisualIdOf(moduleId);
		var path = "res://assets/modules/" + moduleId + ".glb";
		if (!Scenes.TryGetValue(path, out var ps))
		{
			// A preloaded path leaves Preloading whether or not its threaded load worked. On
			// InvalidResource it falls through to a synchronous load if the file exists. A
			// non-PackedScene result becomes null.
			ps = Preloading.Remove(path) && ResourceLoader.LoadThreadedGetStatus(path) != ResourceLoader.ThreadLoadStatus.InvalidResource
				? ResourceLoader.LoadThreadedGet(path) as PackedScene
				: ResourceLoader.Exists(path) ? ResourceLoader.Load<PackedScene>(path) : null;
			// Null is cached too, so a missing model is probed and warned about once.
			Scenes[path] = ps;
			if (ps == null) WarnOnce(path, "missing module visual " + path + " -> box fallback");
		}
		// A scene whose root is not a Node3D also falls back to the box.
		if (ps?.Instantiate() is Node3D n) return n;
		return new MeshInstance3D
		{
			Mesh = new BoxMesh { Size = extentsMeters - new Vector3(0.08f, 0.08f, 0.08f) },
			MaterialOverride = Material(CategoryColor(category)),
		};
	}

	public static AudioStream Sfx(string name)
	{
		// Null results are cached, so a missing sound is not probed again.
		if (Sounds.TryGetValue(name, out var s)) return s;
		var path = "res://assets/audio/sfx/" + name + ".ogg";
		s = ResourceLoader.Exists(path) ? ResourceLoader.Load<AudioStream>(path) : null;
		if (s == null) WarnOnce(path, "missing sfx " + path + " -> silent");
		return Sounds[name] = s;
	}

	/// Looping samples would keep playing after a single shot, so one-shots use a non-looping copy.
	private static AudioStream OneShot(string name, AudioStream s)
	{
		// Non-Ogg and non-looping streams are returned unchanged.
		if (s is not AudioStreamOggVorbis src || !src.Loop) return s;
		if (!OneShots.TryGetValue(name, out var one))
		{
			// The copy has looping turned off, so the cached original keeps looping for other
			// users.
			var dup = (AudioStreamOggVorbis)src.Duplicate();
			dup.Loop = false;
			one = OneShots[name] = dup;
		}
		return one;
	}

	/// Fire-and-forget 3D one-shot. Degrades to silence (plus a warning) never to a crash
	public static void Play3D(Node parent, string name, Vector3 globalPos, float volumeDb = 0)
	{
		// GlobalPosition needs the player inside the tree. That is why parent is checked and
		// AddChild runs before the position is set.
		if (Headless || Sfx(name) is not { } s || !parent.IsInsideTree()) return;
		var p = new AudioStreamPlayer3D { Stream = OneShot(name, s), VolumeDb = volumeDb, MaxDistance = 2500f, UnitSize = 30f };
		parent.AddChild(p);
		p.GlobalPosition = globalPos;
		// Freed on finish, so one-shot players do not pile up under parent.
		p.Finished += p.QueueFree;
		p.Play();
	}

	public static void Play2D(Node parent, string name, float volumeDb = 0)
	{
		if (Headless || Sfx(name) is not { } s) return;
		var p = new AudioStreamPlayer { Stream = OneShot(name, s), VolumeDb = volumeDb };
		parent.AddChild(p);
		p.Finished += p.QueueFree;
		p.Play();
	}
}
