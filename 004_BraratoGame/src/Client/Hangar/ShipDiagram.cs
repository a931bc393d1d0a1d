/*
 * Draws a top-down plan of a blueprint's modules. Show stores the blueprint, highlighted station
 * and caption, then queues a redraw. _Draw looks up each placed module in GameData, gets its box
 * from ShipGeometry and scales the X/Z footprint into the control. It fills modules by category
 * colour, then marks crew stations, enlarging the one matching Highlight.
 */
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Client.UI;
using Brarato.Game.Sim;
using Godot;
using CrewStationType = Brarato.Core.Ships.CrewStation;

namespace Brarato.Game.Client.Hangar;

/// <summary>Top-down blueprint view of a ship's module layout. Crew stations
/// are marked with their first letter.</summary>
public partial class ShipDiagram : Control
{
	public Blueprint Blueprint;
	/// <summary>
	/// Compared with the CrewStation enum's ToString, so it must match the member name exactly;
	/// null highlights nothing.
	/// </summary>
	public string Highlight;   // CrewStation name to mark
	public string Caption = "";

	public ShipDiagram() { CustomMinimumSize = new Vector2(260, 200); }

	public void Show(Blueprint bp, string station, string caption)
	{
		Blueprint = bp; Highlight = station; Caption = caption;
		QueueRedraw();
	}

	public override void _Draw()
	{
		DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.03f, 0.06f, 0.1f, 0.6f));
		DrawString(UiTheme.Mono, new Vector2(8, 14), Caption.ToUpperInvariant(),
			HorizontalAlignment.Left, Size.X - 16, 10, UiTheme.TextDim);
		if (Blueprint == null || Blueprint.Modules.Count == 0)
		{
			DrawString(UiTheme.Mono, new Vector2(0, Size.Y / 2f), "NO SHIP ASSIGNED",
				HorizontalAlignment.Center, Size.X, 11, UiTheme.TextDim);
			return;
		}
		var mods = new List<(Aabb box, ModuleDefinition def)>();
		foreach (var placed in Blueprint.Modules)
		{
			if (GameData.Modules.TryGet(placed.ModuleId, out var module))
				mods.Add((ShipGeometry.ModuleBox(module, placed.Position, placed.Rotation), module));
		}
		// Modules whose id is not found are skipped; if none resolve, only the caption is drawn.
		if (mods.Count == 0) return;

		// Fit the footprint into the diagram with uniform scale.
		float minX = mods.Min(b => b.box.Position.X), maxX = mods.Max(b => b.box.End.X);
		float minZ = mods.Min(b => b.box.Position.Z), maxZ = mods.Max(b => b.box.End.Z);
		var area = new Rect2(14, 24, Size.X - 28, Size.Y - 38);
		// Each extent is floored at 1 so a flat footprint cannot divide by zero. Example: at
		// 260x200 the area is 232x162, so a 20x10 footprint gives s = min(11.6, 16.2) = 11.6.
		float s = Mathf.Min(area.Size.X / Mathf.Max(maxX - minX, 1f), area.Size.Y / Mathf.Max(maxZ - minZ, 1f));
		// Splits the leftover space evenly so the footprint sits centred in the area.
		var off = area.Position + (area.Size - new Vector2((maxX - minX) * s, (maxZ - minZ) * s)) / 2f;
		Vector2 P(float x, float z) => off + new Vector2((x - minX) * s, (z - minZ) * s);

		// Taller modules are drawn later, so they cover lower ones where footprints overlap.
		foreach (var (box, def) in mods.OrderBy(b => b.box.End.Y))   // lowest first
		{
			var col = GameAssets.CategoryColor(def.Category.ToString());
			var r = new Rect2(P(box.Position.X, box.Position.Z), new Vector2(box.Size.X * s, box.Size.Z * s));
			DrawRect(r.Grow(-0.5f), col with { A = 0.35f });
			DrawRect(r.Grow(-0.5f), col.Lightened(0.3f) with { A = 0.7f }, false, 1f);
		}
		foreach (var (box, def) in mods.Where(b => b.def.CrewStation != CrewStationType.None))
		{
			var c = P(box.GetCenter().X, box.GetCenter().Z);
			bool here = def.CrewStation.ToString() == Highlight;
			DrawCircle(c, here ? 9 : 7, here ? UiTheme.Violet : UiTheme.Bg);
			DrawArc(c, here ? 11 : 7, 0, Mathf.Tau, 24, here ? Colors.White : UiTheme.Violet, here ? 2 : 1, true);
			// The label is the first letter of the station's enum name, offset to sit roughly in
			// the circle.
			DrawString(UiTheme.Mono, c + new Vector2(-4, 4), def.CrewStation.ToString()[..1],
				HorizontalAlignment.Left, -1, 11, Colors.White);
		}
		// Bow marker
		DrawString(UiTheme.Mono, new Vector2(8, Size.Y - 6), "▲ BOW",
			HorizontalAlignment.Left, -1, 9, UiTheme.TextDim);
	}
}
