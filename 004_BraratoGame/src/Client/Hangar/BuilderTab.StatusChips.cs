/*
 * Builds the Builder tab's status chip row, fits it to the available width, and routes chip clicks
 * to overlays, the details drawer, the checklist or a test flight. StatusChips turns the current
 * validation report and ship stats into tuples of icon, label, colour, tooltip and click action,
 * and FitStatusRow then hides trailing chips that overflow. HighlightSlots draws translucent
 * markers under the 3D build root for flagged modules and cells, replacing any earlier set.
 * TestFly sends a clone of the blueprint to the test range and keeps its id in a static, which
 * TakeResumeDraft restores together with ResumeDraft. BuildTierSection creates the tier budget
 * widgets held in the tier fields.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.Range;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Hangar
{
	/// <summary>Hangar → BUILDER is the 3D editor + design reference. Catalog, shape readout, big 3D plan,
	/// live status and sanity checklist — all at a glance, no scrolling.</summary>
	public partial class BuilderTab
	{
		/// <summary>
		/// Id of the blueprint being edited; copied into _resumeBpId before a test flight and
		/// restored from it by TakeResumeDraft.
		/// </summary>
		string _bpId;
		ValidationReport _report;
		const string ShapeHint = "narrow at the bow, widen toward the stern, guns dorsal";
		HFlowContainer _status;
		/// <summary>
		/// Parent node of the current issue markers; replaced on every HighlightSlots call and
		/// counted by IssueHighlightCount.
		/// </summary>
		Node3D _issueHl;
		/// <summary>Autosaved design (see Autosave) to resume when entering the Builder.</summary>
		public static Blueprint ResumeDraft;
		/// <summary>
		/// Static, like ResumeDraft, so a later BuilderTab instance can read it in TakeResumeDraft.
		/// </summary>
		static string _resumeBpId;
		// ---- tier budget -------------------------------------------------------------------------------------
		Label _tierBadge, _tierLine, _tierDrivers, _tierCrew, _tierCapWarn;
		//  The band bar + a per-size group list, shown beside the contributor lines.
		TierBandBar _tierBar;
		VBoxContainer _tierGroups;
		OptionButton _tierCap;
		ShipTierInfo _tierInfo;
		LineEdit _name;
		VBoxContainer _bomList;
		Button _validationHead;
		VBoxContainer _validationBody;
		const int TileFontSize = 10;

		/// <summary>
		/// The chips come out in a fixed order: the check chip first (the one FitStatusRow always
		/// shows), then the optional FIX and LADDER chips, then seven fixed chips. MASS has no
		/// click action.
		/// </summary>
		List<(string Icon, string Label, Color Col, string Tip, Action OnClick)> StatusChips(ShipStats s,
			List<int> widths, ShapeRating shape)
		{
			var valid = _report.IsValid;
			var errors = _report.Errors.Count();
			var warnings = _report.Warnings.Count();
			// crew is true only when a Pilot station exists, while stations sums the counts of
			// every station type.
			var crew = s.CrewStations.ContainsKey(CrewStation.Pilot);
			var stations = s.CrewStations.Values.Sum();
			// Counts part types, not units: needing 4 of a part and holding 3 adds one.
			var missing = s.BillOfMaterials.Count(kv => Data.Count(kv.Key) < kv.Value);
			// Errors take precedence over warnings: 2 errors and 3 warnings give "2 ERRORS", 1
			// warning alone gives "1 WARNING", and none gives an empty label, which drops the " ·
			// … ▾" suffix.
			string checkLabel = errors > 0 ? Loc.F(errors == 1 ? "{0} ERROR" : "{0} ERRORS", errors)
				: warnings > 0 ? Loc.F(warnings == 1 ? "{0} WARNING" : "{0} WARNINGS", warnings) : string.Empty;
			// The tooltip lists at most eight issues in descending Severity order, adding " → "
			// and the hint whenever Hint returns a non-empty string.
			string checkTip = string.Join("\n", _report.Issues
				.OrderByDescending(i => i.Severity).Take(8)
				.Select(i => (i.Severity == IssueSeverity.Error ? "✖" : "⚠") + " " + i.Message
					+ (Hint(i.Code, s) is { Length: > 0 } a ? " → " + a : string.Empty)));
			var fixes = FixList(s);
			var chips = new List<(string Icon, string Label, Color Col, string Tip, Action OnClick)>();
			// Red when invalid, amber when valid but with warnings, green otherwise.
			chips.Add(((valid ? "✔" : "✖"),
				(valid ? "VALID" : "INVALID") + (checkLabel.Length > 0 ? " · " + checkLabel + " ▾" : string.Empty),
				valid ? (warnings > 0 ?
				UiTheme.Amber : UiTheme.Green) : UiTheme.Red,
				$"Design check: {errors} error(s), {warnings} warning(s)."
				+ (checkTip.Length > 0 ? "\n" + checkTip : string.Empty)
				+ "\nHover: highlight the modules · click: open the checklist.",
				OpenChecklist));
			// Added only when FixList returns entries; e.g. two fixes are joined with " + " and
			// upper-cased.
			if (fixes.Count > 0) chips.Add(("⚡ FIX", string.Join(" + ", fixes).ToUpperInvariant(), UiTheme.Amber,
				"One click: adds reactors (power), dorsal radiators (cooling) and RCS thrusters at the bow / stern corners, mirrored,\n"
				+ "without adding a validation error. One undo step.", () => AutoFix()));
			// Shown only when the report contains the deck_unreachable issue.
			if (_report.Has("deck_unreachable")) chips.Add(("⇵ LADDER", "SPOTS", UiTheme.Amber,
				"A deck cannot be reached.\nClick: highlight free columns for a ladder corridor and pick the ladder tool.",
				ShowLadderSpots));
			// The "+0;-0;0" format prints a sign: 12.4 kW gives "+12", −3 gives "-3" and 0 gives
			// "0". Power turns red when negative but cooling only amber, and SHAPE is amber just
			// for Poor or Unshaped. Mass is divided by 1000, so 12500 shows as "12.5 t".
			chips.AddRange(new[]
			{
				("ϟ POWER", $"{s.PowerBalance:+0;-0;0} kW",
					s.PowerBalance >= 0 ? UiTheme.Green : UiTheme.Red,
					$"Power balance = generation {s.PowerGen:0} kW − use {s.PowerUse:0} kW.\nNegative = deficit (add a reactor or battery).\nClick: Power overlay (F2).",
					() => SetOverlay(BuildOverlay.Power)),
				("❄ COOLING", $"{s.HeatBalance:+0;-0;0} kW",
					s.HeatBalance >= 0 ? UiTheme.Green : UiTheme.Amber,
					$"Spare cooling = dissipation {s.HeatDissipation:0} − heat produced {s.HeatGen:0}.\nNegative = the ship overheats under load (add radiators).\nClick: Heat overlay (F5).",
					() => SetOverlay(BuildOverlay.Heat)),
				("♟ CREW", Loc.F(stations == 1 ? "{0} station" : "{0} stations", stations),
					crew ? UiTheme.Violet : UiTheme.Red,
					(crew ? "Crew stations: " + string.Join(", ",
						s.CrewStations.Select(kv => $"{kv.Key} ×{kv.Value}")) : "No pilot station: add a cockpit.")
						+ "\nClick: Crew overlay (F6).",
						() => SetOverlay(BuildOverlay.Crew)),
				TierChip(),
				("▣ PARTS", missing > 0 ? Loc.F("{0} MISSING", missing) : "IN STOCK",
					missing > 0 ? UiTheme.Amber : UiTheme.Green,
					missing > 0 ? $"{missing} part type(s) not in your inventory.\nClick: bill of materials (craft missing)." :
						"All parts in stock: the ship can be built.\nClick: bill of materials.", OpenMaterials),
				("◢ SHAPE", ShapeName(shape),
					shape is not ShapeRating.Poor and not ShapeRating.Unshaped ?
					UiTheme.Green : UiTheme.Amber,
					$"Silhouette (plan view, bow → stern widths {string.Join(" ", widths)}): {ShapeName(shape)}.\nHint: {ShapeHint}.\n"
					+ "Click: silhouette in the details drawer.",
					OpenDetails),
				("➤ ACCEL", $"{s.MaxAcceleration(Direction.Forward):0.0} m/s²",
					UiTheme.Cyan, "Forward acceleration = forward thrust ÷ mass.\nClick: Thrust overlay (F3).", () => SetOverlay(BuildOverlay.Thrust)),
				("⚖ MASS", $"{s.Mass / 1000f:0.0} t", UiTheme.Cyan,
					"Total mass of all modules.", null),
			});
			return chips;
		}

		/// <summary>Shows the status chips left to right while they fit in the span; the first one always shows.</summary>
		void FitStatusRow(float span)
		{
			// Nothing to fit before the row has been built.
			if (_status is null) return;
			float used = 0;
			foreach (Node c in _status.GetChildren(includeInternal: false))
			{
				// Nodes queued for deletion stay children until freed, so they are skipped rather
				// than measured.
				if (c is not Control ch || ch.IsQueuedForDeletion()) continue;
				// Each chip is measured at its minimum width plus 4 as spacing.
				float width = ch.GetCombinedMinimumSize().X + 4;
				// used == 0 shows the first chip even when it is wider than the span. After a
				// miss, adding the whole span to used hides every later chip, so no gap opens:
				// with span 200 and widths 120, 100, 40, the second needs 228 and hides, and the
				// third hides even though it alone would fit.
				ch.Visible = used + width <= span || used == 0;
				used += ch.Visible ? width : span;
			}
		}

		void OpenMaterials()
		{
			// Pressed is emitted only while the BoM's parent is hidden, so nothing is pressed when
			// it is already open.
			OpenDetails();
			// The drawer stacks a ship-info block on top of the design controls: open the part that holds the BoM.
			if (_bomList.GetParent()?.GetParent() is VBoxContainer side && side.GetChild(0, includeInternal: false).GetChild(0, includeInternal: false) is Button info
				&& !_bomList.GetParent<Control>().Visible)
				info.EmitSignal(BaseButton.SignalName.Pressed);
		}

		void OpenDetails()
		{
			// Child 0 of the panel is taken as the header button and child 1 as the body; with
			// fewer than two children nothing happens.
			var panel = RightPanel;
			if (panel is null || panel.GetChildCount(includeInternal: false) < 2) return;
			var head = panel.GetChild(0, includeInternal: false) as Button;
			// The header is pressed only when the body is hidden, which leaves an already open
			// drawer alone.
			if (panel.GetChild(1, includeInternal: false) is Control body && !body.Visible) head?.EmitSignal(BaseButton.SignalName.Pressed);
		}

		void OpenChecklist()
		{
			// The drawer is opened first because the checklist sits inside it.
			OpenDetails();
			if (!_validationBody.Visible) _validationHead.EmitSignal(BaseButton.SignalName.Pressed);
		}

		/// <summary>Highlights for DesignIssues tests: one translucent marker per flagged module slot.</summary>
		public int IssueHighlightCount => _issueHl is { } h && GodotObject.IsInstanceValid(h) && !h.IsQueuedForDeletion() ? h.GetChildCount() : 0;
		void HighlightSlots(IReadOnlyList<int> slots, IReadOnlyList<Int3> cells = null)
		{
			// Earlier markers are always dropped, so a call with no slots and no cells just clears
			// the highlight.
			_issueHl?.QueueFree();
			_issueHl = null;
			// No node is left behind when there is nothing to mark.
			if (slots.Count == 0 && (cells is null || cells.Count == 0)) return;
			_issueHl = new Node3D { Name = "IssueHighlight" };
			Screen.Stage.BuildRoot.AddChild(_issueHl);
			if (cells is { Count: > 0 })
			{
				// One shared material serves every cell box, and NoDepthTest draws the boxes
				// through the hull.
				var cellMat = GameAssets.Material(UiTheme.Cyan with { A = 0.3f }, 0, 1, 2);
				cellMat.NoDepthTest = true;
				// Distinct keeps repeated cells from stacking boxes, which would deepen the tint.
				foreach (var cell in cells.Distinct()) _issueHl.AddChild(new MeshInstance3D
				{
					Mesh = new BoxMesh { Size = Vector3.One * 2.1f },
					MaterialOverride = cellMat,
					Position = InteriorGrid.CellCenter(cell),
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
				});
				//  Two adjacent cells: a red face marks the boundary between them.
				if (cells.Count == 2)
				{
					// A Manhattan length of exactly 1 means the two cells share a face; diagonal
					// or distant pairs get no red face.
					var step = cells[1] - cells[0];
					if (Math.Abs(step.X) + Math.Abs(step.Y) + Math.Abs(step.Z) == 1)
					{
						var warn = UiTheme.Red with { A = 0.7f };
						var wm = GameAssets.Material(warn, 0, 1, 3);
						wm.NoDepthTest = true;
						// Culling is disabled so the thin face shows from either cell's side.
						wm.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
						var dir = ShipGeometry.V(step.ToVector3());
						// Along the step axis the box shrinks to 2.5 − 2.42 = 0.08 and stays 2.5
						// on the other two; e.g. a dir of (1,0,0) gives (0.08, 2.5, 2.5). It is
						// placed at the midpoint between the two cell centres, on their shared
						// face.
						var thin = new Vector3(2.5f, 2.5f, 2.5f) - dir.Abs() * 2.42f;
						_issueHl.AddChild(new MeshInstance3D
						{
							Name = "IssueFace",
							Mesh = new BoxMesh { Size = thin },
							MaterialOverride = wm,
							CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
							Position = (InteriorGrid.CellCenter(cells[0]) + InteriorGrid.CellCenter(cells[1])) * 0.5f
						});
					}
				}
			}
			// Every module whose slot is listed gets an amber box 0.3 larger than its extents,
			// placed with the module's own transform. Modules whose id is missing from
			// GameData.Modules get no box.
			foreach (var m in _bp.Modules.Where(m => slots.Contains(m.Slot)))
				if (GameData.Modules.TryGet(m.ModuleId, out var md))
				{
					var mat = GameAssets.Material(new Color(1, 0.8f, 0.2f, 0.45f), 0, 1, 2.5f);
					mat.NoDepthTest = true;
					_issueHl.AddChild(new MeshInstance3D
					{
						Mesh = new BoxMesh { Size = ShipGeometry.Extents(md) + new Vector3(0.3f, 0.3f, 0.3f) },
						MaterialOverride = mat,
						Transform = ShipGeometry.ModuleTransform(md, m.Position, m.Rotation)
					});
				}
		}

		ToolButton TestFlyButton()
		{
			var btn = Tool("Test fly", "✈", string.Empty, "TEST RANGE: fly and shoot this design against target hulks at 500 / 1000 / 2000 m, a moving target, lock targets and a turret. "
				+ "Practice only: no materials needed, no loot, no ship loss, ammo unlimited. F9 brings you back here", TestFly);
			btn.Name = "TestFly";
			return btn;
		}

		/// <summary>Flies a copy of the design in the test range; the design id is kept so the builder can resume it.</summary>
		void TestFly()
		{
			ExitTestWalk();
			// The range is given a clone, not _bp itself.
			var draft = _bp.Clone();
			// When CannotFly returns a reason, it is shown as a toast and no flight starts.
			if (TestRange.CannotFly(draft) is { } why) { UiToast.Show(why, UiTheme.Amber, 4); return; }
			// The id is stored only after the check passes, so a refused flight leaves the earlier
			// resume id unchanged.
			_resumeBpId = _bpId;
			TestRange.Start(draft, "builder");
		}

		/// <summary>
		/// Consumes the draft once: both statics are cleared, so entering the Builder again does
		/// not reload the same draft.
		/// </summary>
		void TakeResumeDraft()
		{
			var draft = ResumeDraft;
			if (draft is null) return;
			ResumeDraft = null;
			_bp = draft;
			_bpId = _resumeBpId;
			_resumeBpId = null;
			// The name field may not be built yet, so it is only refreshed if it exists.
			if (_name is not null) _name.Text = _bp.Name;
			DetectMirror(true);
		}

		public ShipTierInfo TierInfo => _tierInfo;

		/// <summary>Builds the tier budget section: badge, band bar, summary, groups, drivers, crew note and the optional tier cap.</summary>
		void BuildTierSection(VBoxContainer side)
		{
			// The order of the AddChild calls sets the top-to-bottom layout of the section.
			side.AddChild(UiTheme.SectionHeader("Tier budget", "class · rating"));
			var box = UiTheme.VBox(3);
			box.Name = "TierBudget";
			_tierBadge = UiTheme.Data("TIER —", 16, UiTheme.Text);
			_tierBadge.Name = "TierBadge";
			_tierBadge.MouseFilter = Control.MouseFilterEnum.Pass;
			box.AddChild(_tierBadge);
			_tierBar = new TierBandBar { CustomMinimumSize = new Vector2(200, 14), Name = "TierBar" };
			box.AddChild(_tierBar);
			_tierLine = UiTheme.Data(string.Empty, 12, UiTheme.TextDim);
			_tierLine.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			_tierLine.CustomMinimumSize = new Vector2(200, 0);
			box.AddChild(_tierLine);
			//  The per-band rows under the summary.
			_tierGroups = UiTheme.VBox(1);
			_tierGroups.Name = "TierGroups";
			box.AddChild(_tierGroups);
			_tierDrivers = UiTheme.Data(string.Empty, 12, UiTheme.TextDim);
			_tierDrivers.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			_tierDrivers.CustomMinimumSize = new Vector2(200, 0);
			box.AddChild(_tierDrivers);
			_tierCrew = UiTheme.Data(string.Empty, 12, UiTheme.Violet);
			_tierCrew.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			_tierCrew.CustomMinimumSize = new Vector2(200, 0);
			_tierCrew.MouseFilter = Control.MouseFilterEnum.Pass;
			_tierCrew.TooltipText = "Shared ships are fair: a ship crewed by N players counts as N player slots.\nEach crew member carries rating ÷ N, and the team is matched by its total rating per player.";
			box.AddChild(_tierCrew);
			var cap = UiTheme.HBox(6);
			cap.AddChild(UiTheme.Data("TIER CAP", 12, UiTheme.TextDim));
			_tierCap = new OptionButton { Name = "TierCap", FocusMode = Control.FocusModeEnum.None,
				TooltipText = "Optional design goal: warn when this design goes above the chosen tier" };
			// Item id 0 means no cap, and ids 1 to 10 match the tier numbers, so the selected
			// index is passed straight to SaveTierCap.
			_tierCap.AddItem("none", 0);
			for (var t = 1; t <= 10; t++) _tierCap.AddItem("tier " + Brarato.Core.Ships.TierRules.Roman(t), t);
			_tierCap.ItemSelected += i => { SaveTierCap((int)i); UpdateTier(); };
			cap.AddChild(_tierCap);
			box.AddChild(cap);
			_tierCapWarn = UiTheme.Data(string.Empty, 12, UiTheme.Red);
			_tierCapWarn.Name = "TierCapWarn";
			_tierCapWarn.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			_tierCapWarn.CustomMinimumSize = new Vector2(200, 0);
			box.AddChild(_tierCapWarn);
			side.AddChild(box);
			// With the --builder-tier argument, the section is scrolled into view after 2.5
			// seconds. The box is checked for validity first in case it was freed before the timer
			// fired. The grandparent is tried as the ScrollContainer before walking further up the
			// tree.
			if (Args.Has("--builder-tier")) GetTree().CreateTimer(2.5).Timeout += () =>
			{
				if (GodotObject.IsInstanceValid(box) && box.GetParent()?.GetParent() is ScrollContainer scroll)
					scroll.EnsureControlVisible(box);
				else if (GodotObject.IsInstanceValid(box))
				{
					//  otherwise scroll the nearest ScrollContainer above the box
					for (Node p = box.GetParent(); p is not null; p = p.GetParent())
						if (p is ScrollContainer s) { s.EnsureControlVisible(box); break; }
				}
			};
		}
	}
}
