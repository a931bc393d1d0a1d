using System;
using System.Collections.Generic;
using System.IO;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Godot;
using Environment = System.Environment;

namespace Brarato.Game.Common;

/// Locator for the shared `/content` + `/data` directories (both for --headless and GUI).
public static class GameData
{
	private static string _dir;
	private static GameContent _content;

	/// <summary>
	/// Located once. If Locate throws, _dir stays null and the next access searches again.
	/// </summary>
	public static string Dir => _dir ??= Locate();
	public static GameContent Content => _content ??= GameContent.Load(Dir);
	public static ModuleCatalog Modules => Content.Modules;

	private static string Locate()
	{
		// 0 explicit override -- a runtime that won't find content any other way sets this dir
		var env = Environment.GetEnvironmentVariable("BRARATO_CONTENT_DIR");
		// The override is used only if it holds modules.json; otherwise the search below runs. The
		// env path is the content dir itself, while the search appends "content".
		if (!string.IsNullOrWhiteSpace(env)
			&& File.Exists(Path.Combine(env, "modules.json"))) return env;

		var starts = new List<string>
		{
			ProjectSettings.GlobalizePath("res://"), // editor run: res:// source
			Path.GetDirectoryName(OS.GetExecutablePath()) ?? ".",
			Directory.GetCurrentDirectory(),
		};
		foreach (var start in starts)
		{
			if (string.IsNullOrWhiteSpace(start)) continue;
			for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
			{
				var c = Path.Combine(d.FullName, "content");
				if (File.Exists(Path.Combine(c, "modules.json"))) return c;
			}
		}
		// Surfaces on the first access to Dir, Content or Modules.
		throw new DirectoryNotFoundException("content/modules.json not found (set BRARATO_CONTENT_DIR)");
	}

	/// <summary>
	/// Paths are relative to the located content directory.
	/// </summary>
	public static string ReadText(string relative) => File.ReadAllText(Path.Combine(Dir, relative));
}
