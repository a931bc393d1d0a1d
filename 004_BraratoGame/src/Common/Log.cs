using System;
using Godot;

namespace Brarato.Game.Common;

/// Runtime diagnostics channel; warnings and errors go to stderr so headless --server logs surface them.
public static class Log
{
	public static void Info(string cat, string msg) => GD.Print($"[{cat}] {msg}");
	/// <summary>
	/// Printed only when Verbose is set.
	/// </summary>
	public static void Debug(string cat, string msg) { if (Verbose) GD.Print($"[{cat}] {msg}"); }
	/// <summary>
	/// PrintErr writes to stderr, so warnings and errors show in headless server output.
	/// </summary>
	public static void Warn(string cat, string msg) => GD.PrintErr($"WARN [{cat}] {msg}");
	public static void Error(string cat, string msg) => GD.PrintErr($"ERROR [{cat}] {msg}");

	/// Chatty tracing only.
	public static bool Verbose { get; set; } = Array.IndexOf(OS.GetCmdlineUserArgs(), "--verbose") >= 0;
}
