// The frame clock: one global shader uniform (FrameClock.Name) that advances with process time, so that
// shaders can share one beat with the game. A 1×1 render reads the shaders' TIME against it and adds the
// difference to the uniform's offset. A long frame starts a new measurement.
using System;
using Godot;

namespace Brarato.Client;

internal static class FrameClock
{
	public const string Name = "frame_time";

	static bool _started;
	static double _time;
	static double _offset;

	static double _rollover = 3600, _longFrame = .125;
	static int _measures;

	static bool _measuring, _again;

	// Writes TIME - frame_time (shifted by 128 s) into the pixel's three colour bytes.
	const string OffsetCode = "shader_type canvas_item;\r\n" +
		"global uniform float frame_time;\r\n\r\n" +
		"void fragment() {\r\n" +
		"    float v = clamp(TIME - frame_time + 128.0, 0.0, 255.99);\r\n" +
		"    COLOR = vec4(floor(v) / 255.0, floor(fract(v) * 256.0) / 255.0, floor(fract(v * 256.0) * 256.0) / 255.0, 1.0);\r\n" +
		"}";

	// Starts the clock (not in headless runs).
	public static void Start()
	{
		if (_started || DisplayServer.GetName() == "headless")
			return;
		_started = true;
		// Kept at 1 or more so the modulo in Tick has a nonzero divisor.
		_rollover = Math.Max(1, (double)ProjectSettings.GetSetting("rendering/limits/time/time_rollover_secs", 3600));
		// A frame longer than the physics steps allowed per frame counts as a long one.
		_longFrame = (Math.Max(1, (int)ProjectSettings.GetSetting("physics/common/max_physics_steps_per_frame", 8)) - .5) / Math.Max(1, Engine.PhysicsTicksPerSecond);
		RenderingServer.FramePreDraw += Tick;
		Callable.From(Measure).CallDeferred();
	}

	static void Tick()
	{
		if (Engine.GetMainLoop() is not SceneTree tree)
			return;
		// Process delta, not the wall clock. A long frame is measured again.
		var elapsed = tree.Root.GetProcessDeltaTime();
		if (elapsed >= _longFrame)
			Callable.From(Measure).CallDeferred();

		_time = (_time + elapsed) % _rollover;
		// The double modulo keeps the value in [0, rollover) even with a negative offset. Time 10,
		// offset -20 and rollover 3600 give 3590.
		RenderingServer.GlobalShaderParameterSet(Name, (float)(((_time + _offset) % _rollover + _rollover) % _rollover));
	}

	// Renders the offset shader into a 1×1 viewport and reads the offset back. The first measurement is read
	// a second time after the offset is set, to log what remains.
	static void Measure()
	{
		// A request made during a measurement is remembered in _again and runs once that
		// measurement finishes.
		if (_measuring || Engine.GetMainLoop() is not SceneTree tree)
		{
			_again |= _measuring;
			return;
		}

		_measuring = true;
		var first = _measures++ == 0;
		var viewport = new SubViewport { Size = new Vector2I(1, 1), Disable3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
		viewport.AddChild(new ColorRect { Size = new Vector2(4, 4), Material = new ShaderMaterial { Shader = new Shader { Code = OffsetCode } } });
		tree.Root.AddChild(viewport);
		tree.CreateTimer(.25).Timeout += () =>
		{
			double Read()
			{
				var pixel = viewport.GetTexture().GetImage().GetData();
				// Undoes the shader's encoding: bytes 128, 128, 0 read as 128 + 128/256 - 128 =
				// 0.5 s. The range is about ±128 s in steps of 1/65536 s.
				return pixel[0] + pixel[1] / 256.0 + pixel[2] / 65536.0 - 128;
			}

			var measured = Read();
			// The offset accumulates, so each measurement corrects only what the earlier ones
			// left.
			_offset += measured;

			void Finish()
			{
				viewport.QueueFree();
				// Cleared before running again, otherwise Measure would return early.
				_measuring = false;
				if (_again)
				{
					_again = false;
					Measure();
				}
			}

			if (!first)
			{
				GD.Print(FormattableString.Invariant($"Frame clock: set again after a long frame ({measured * 1000:0.000} ms)."));
				Finish();
				return;
			}

			tree.CreateTimer(.5).Timeout += () =>
			{
				var after = Read();
				GD.Print(FormattableString.Invariant($"Frame clock: the shaders' TIME was {measured * 1000:0.000} ms ahead of the game's; after setting, {after * 1000:0.000} ms."));
				Finish();
			};
		};
	}

	// Puts a small marker in front of the camera. It is green while the shaders' TIME matches the frame
	// clock, red when TIME is ahead and blue when it is behind.
	public static void ShowCheck(Camera3D camera)
	{
		var shader = new ShaderMaterial { Shader = new Shader { Code = "shader_type spatial;\r\n" +
			"render_mode unshaded, depth_test_disabled, cull_disabled;\r\nglobal uniform float frame_time;\r\n\r\nvoid fragment() {\r\n" +
			"    float off = TIME - frame_time;\r\n    ALBEDO = abs(off) < 0.0005 ? vec3(0.0, 1.0, 0.0) : off > 0.0 ? vec3(1.0, 0.0, 0.0) : vec3(0.0, 0.0, 1.0);\r\n}" } };
		camera.AddChild(new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(.02f, .02f) }, MaterialOverride = shader, Position = new Vector3(0, .2f, -.3f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
	}
}
