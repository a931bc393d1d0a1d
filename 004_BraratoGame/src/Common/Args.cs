/*
 * Reads Godot's user command-line arguments and answers flag queries: whether a flag is present,
 * its value as "--flag value" or "--flag=value", numbers with fallbacks, and environment variables
 * with fallbacks. Any of a fixed set of test and automation flags makes Automated true, which also
 * turns on NoMouseCapture and NoFocus.
 */
using System.Globalization;
using System.Linq;
using Godot;

namespace Brarato.Game.Common;

/// Shared cmdline/env switches, for one-off test/automation flags.
public static class Args
{
	private static string[] _args;

	/// <summary>
	/// Read from Godot on first access and cached after that.
	/// </summary>
	public static string[] All => _args ??= OS.GetCmdlineUserArgs();
	public static bool Has(string flag) => All.Contains(flag);

	public static bool Automated => All.Any(a => a is "--test" or "--testclient" or "--screenshot"
		or "--autothrottle" or "--cruise" or "--server" or "--fps-log"
		or "--hangar-tour" or "--bot" or "--autolock");
	public static bool NoMouseCapture => Has("--no-mouse-capture") || Automated;
	public static bool NoFocus => Has("--no-focus") || Automated;

	public static string Get(string flag)
	{
		var all = All;
		for (var i = 0; i < all.Length; i++)
		{
			// The next token counts as the value only if it doesn't start with "--", so for
			// "--port --server", Get("--port") finds nothing and returns null.
			if (all[i] == flag && i + 1 < all.Length && !all[i + 1].StartsWith("--", System.StringComparison.Ordinal)) return all[i + 1];
			if (all[i].StartsWith(flag + "=", System.StringComparison.Ordinal)) return all[i][(flag.Length + 1)..];
		}
		return null;
	}

	public static int GetInt(string flag, int fallback) => int.TryParse(Get(flag), out var v) ? v : fallback;
	/// <summary>
	/// Invariant culture, so "1.5" parses the same under any locale.
	/// </summary>
	public static float GetFloat(string flag, float fallback) => float.TryParse(Get(flag), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

	public static string Env(string name, string fallback)
	{
		var v = System.Environment.GetEnvironmentVariable(name);
		return string.IsNullOrEmpty(v) ? fallback : v;
	}

	public static bool IsServer => Has("--server") || OS.HasFeature("dedicated_server");
}
