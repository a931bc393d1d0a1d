using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab
{
	(Vector3 normal, Vector3 anchor, float depth) CutLocal()
	{
		float cell = 2.5f;
		if (_cutAxis == CutAxis.Top)
		{
			return (Vector3.Up, new Vector3(0, CutLocalY, 0), 0.5f * cell);
		}
		// The sign is re-read from the camera on every side-view call. Top returns before this and
		// leaves it unchanged.
		_cutSign = CameraSign();
		if (_cutAxis == CutAxis.Longitudinal)
		{
			return (new Vector3(_cutSign, 0, 0), new Vector3(SliceCut() * cell, 0, 0), 0.5f * cell);
		}
		return (new Vector3(0, 0, _cutSign), new Vector3(0, 0, SliceCut() * cell), 0.5f * cell);
	}

	void SideBox(Vector3 at, Vector3 size, Material mat)
	{
		_cutMarks.AddChild(new MeshInstance3D
		{
			Mesh = new BoxMesh { Size = size },
			MaterialOverride = mat,
			Position = at,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		});
	}

	// A side view shows a slice as a solid face; mark what's beyond the cut so it still reads as
	// the whole grid: a labelled line at every deck, a doorway block wherever a passage crosses
	// the slice, and hatch rings around vertical links on it.
	void BuildSideMarks(InteriorGrid g)
	{
		bool lon = _cutAxis == CutAxis.Longitudinal;
		int slice = SliceCell;
		// A longitudinal view's slice is a fixed X, a transverse one a fixed Z.
		bool In(Int3 at) => lon ? at.X == slice : at.Z == slice;
		float cell = 2.5f;
		float cut = SliceCut() * cell;
		int doors = 0, links = 0;
		_cutDeckMat ??= MarkMat(UiTheme.Cyan with { A = 1 });
		// Doorways on the slice: a flat block on the floor and two door posts.
		foreach (Passage p in InteriorPassages.Of(g))
		{
			// A passage counts when either end cell lies on the slice.
			if (!In(p.A) && !In(p.B))
			{
				continue;
			}
			// The normal turned 90° in the XZ plane; the two posts sit 1.3 apart across the 1.2
			// wide floor block.
			Vector3 along = new(-p.Normal.Z, 0, p.Normal.X);
			SideBox(p.Floor + new Vector3(0, 0.08f, 0),
				Mathf.Abs(p.Normal.X) > 0.5f ? new Vector3(0.3f, 0.06f, 1.2f) : new Vector3(1.2f, 0.06f, 0.3f),
				_cutDoorMat);
			foreach (float side in new[] { -0.65f, 0.65f })
			{
				SideBox(p.Floor + along * side + new Vector3(0, 0.75f, 0),
					new Vector3(0.08f, 1.5f, 0.08f), _cutDoorMat);
			}
			doors++;
		}
		// Vertical links on the slice: a post spanning the shaft and a hatch ring at its upper
		// opening.
		HashSet<(Int3 A, Int3 B)> drawn = new();
		foreach (InteriorLink link in g.Links)
		{
			if (!In(link.Lower) && !In(link.Upper))
			{
				continue;
			}
			// Skips repeats of the exact same Lower/Upper pair.
			if (!drawn.Add((link.Lower, link.Upper)))
			{
				continue;
			}
			Vector3 low = InteriorGrid.FloorPos(link.Lower);
			Vector3 high = InteriorGrid.FloorPos(link.Upper);
			// A 0.3 minimum keeps a link between cells of equal height visible.
			float h = Mathf.Max(0.3f, Mathf.Abs(high.Y - low.Y));
			SideBox(new Vector3(high.X, Mathf.Min(low.Y, high.Y) + h / 2f, high.Z),
				new Vector3(0.14f, h, 0.14f), _cutHatchMat);
			_cutMarks.AddChild(new MeshInstance3D
			{
				Mesh = HatchRing,
				MaterialOverride = _cutHatchMat,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				Position = high + new Vector3(0, 0.05f, 0),
			});
			links++;
		}
		// Decks: a line at every y carrying a cell, with its name, so "go up one deck" can be
		// aimed from a side view.
		Aabb bounds = ShipGeometry.Bounds(_bp, GameData.Modules);
		// Sorted and distinct, so labels go bottom-up and the count equals the number of decks.
		SortedSet<int> ys = new();
		foreach (PlacedModule p in _bp.Modules)
		{
			if (!GameData.Modules.TryGet(p.ModuleId, out ModuleDefinition def))
			{
				continue;
			}
			foreach (Int3 c in ShipGeometry_Cells(def, p.Position, p.Rotation))
			{
				ys.Add(c.Y);
			}
		}
		foreach (int y in ys)
		{
			Label3D deck = new()
			{
				Text = $"DECK {y:+0;-0;0}",
				Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
				NoDepthTest = true,
				FontSize = 56,
				PixelSize = 0.012f,
				OutlineSize = TileFontSize,
				Modulate = y == _layer ? UiTheme.Cyan : UiTheme.Text with { A = 0.75f },
				Position = lon
					? new Vector3(cut, (y + 0.5f) * cell, bounds.Position.Z - 1.4f)
					: new Vector3(bounds.Position.X - 1.4f, (y + 0.5f) * cell, cut),
				Name = $"Deck{y}",
			};
			_cutMarks.AddChild(deck);
			Vector3 deckAt = lon
				? new Vector3(cut, y * cell + 0.03f, bounds.GetCenter().Z)
				: new Vector3(bounds.GetCenter().X, y * cell + 0.03f, cut);
			SideBox(deckAt, lon ? new Vector3(0.05f, 0.05f, bounds.Size.Z + 1f)
				: new Vector3(bounds.Size.X + 1f, 0.05f, 0.05f), _cutDeckMat);
		}
		// Transverse views name the active row, which [ ] moves.
		if (!lon)
		{
			_cutMarks.AddChild(new Label3D
			{
				Text = $"ROW {slice:+0;-0;0}  [ ]",
				Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
				NoDepthTest = true,
				FontSize = AssemblyMaxName,
				PixelSize = 0.012f,
				OutlineSize = TileFontSize,
				Modulate = UiTheme.Amber,
				Position = new Vector3(bounds.GetCenter().X, bounds.End.Y + 1.2f, cut),
				Name = "SliceLabel",
			});
		}
		// This method never reports the third count, which is always 0.
		CutawayMarks = (doors, links, 0);
		CutawayDecks = ys.Count;
	}

	// In-engine check of the side views: Longitudinal, then Transverse, where one slice step must
	// move the plane by one cell without rebuilding the hull shell, then back to Top.
	async Task SideCutSelfTest(Action<string, bool, string> check)
	{
		int? prevZ = _cutZ;

		SetCutAxis(CutAxis.Longitudinal);
		await Frames(2);
		Vector3 n = ReadPlane().normal;
		check("side_long", Mathf.Abs(n.X) > 0.99f && CutawayDecks >= 1 && _cutMarks is not null,
			$"n={n.X:0.00},{n.Y:0.00},{n.Z:0.00} decks {CutawayDecks} doors {CutawayMarks.doors} links {CutawayMarks.links}");

		SetCutAxis(CutAxis.Transverse);
		await Frames(2);
		n = ReadPlane().normal;
		float cutBefore = _cutPlane?.Item1.W ?? 0;
		// The shell rebuild time is kept to prove a slice step leaves the hull shell alone.
		ulong shell = _lastShellMs;
		TestKey(Key.Bracketright, false, false, false);
		await Frames(2);
		float later = _cutPlane?.Item1.W ?? 0;
		// The plane is measured in world space, so one 2.5 cell step is scaled by the visual's Z
		// scale. For example, scale 0.4 gives 1.0.
		float expected = 2.5f * _visual.GlobalTransform.Basis.Scale.Z;
		check("side_trans", Mathf.Abs(n.Z) > 0.99f
			&& Mathf.IsEqualApprox(Mathf.Abs(later - cutBefore), expected, 0.01f)
			&& _lastShellMs == shell,
			$"slice {SliceZ()} {cutBefore:0.00}->{later:0.00} decks {CutawayDecks}");

		// PageDown steps the slice back to the row before.
		TestKey(Key.Pagedown, false, true, false);
		await Frames(2);
		check("side_slice_alt", Mathf.IsEqualApprox(_cutPlane?.Item1.W ?? 0, cutBefore, 0.01f),
			string.Empty);

		SetCutAxis(CutAxis.Top);
		n = ReadPlane().normal;
		check("side_back_top", n.Y > 0.99f, string.Empty);
		// Put the row back where the player left it.
		_cutZ = prevZ;
	}

	// The Details tool (advanced): free cosmetic details placed on the finished hull, saved in
	// the blueprint's HullDetails. Mirror writes twins at reflected positions.
	public bool DetailToolActive => _detailTool;

	// The kind the palette is spawning/painting now: the selected detail's own when one is
	// selected, else the brush.
	HullDetailColor DetailColorNow
		=> _detailColor ?? DetailInfo.First(i => i.Kind == _detailKind).LightSlot;

	// --- The Details tool -------------------------------------------------
	// Adding/editing these is ADVANCED: painting the finished hull.
	Brarato.Game.Client.UI.Widgets.ToolButton DetailsButton()
	{
		// The palette is shown on toggle; [J] covers the keyboard path.
		_detailB = Tool("Details", "✦", "J",
			"ADVANCED. Free hull details (cosmetic, saved with the blueprint): pick a kind, click the hull to place it.\n" +
			"Click a detail = select, drag = move over the hull, Alt+click / Del = delete.\n" +
			"R / E spin, [ ] scale, N colour slot. Symmetry mirrors them",
			() => { }, toggle: true);
		_detailB.Name = "DetailsTool";
		_detailB.Toggled += SetDetailTool;
		return _detailB;
	}

	// Palette for the tool: one cell per kind, then the colour slots as chips. Shown only while
	// the tool is on.
	HBoxContainer DetailBar()
	{
		_detailBar = new HBoxContainer { Name = "DetailBar", Visible = false };
		_detailBar.AddThemeConstantOverride("separation", 0);
		foreach ((HullDetailKind kind, string glyph, string swatch, string name, HullDetailColor _) in DetailInfo)
		{
			HullDetailKind kindCapture = kind;
			Brarato.Game.Client.UI.Widgets.ToolButton b = Tool(glyph, swatch, "",
				"Detail: " + name + "\nClick the hull to place. R / E spin, [ ] scale, N colour",
				() => SetDetailKind(kindCapture), toggle: true);
			b.Name = $"Detail{kind}";
			b.CustomMinimumSize = new Vector2(38, 50);
			_detailButtons[kind] = b;
			_detailBar.AddChild(b);
		}
		// Colour chips: two rows, the first three on top, no labels (tooltip only); SyncDetailBar
		// fills them.
		VBoxContainer colors = UiTheme.VBox(1);
		colors.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		HBoxContainer row0 = UiTheme.HBox(1), row1 = UiTheme.HBox(1);
		colors.AddChild(row0);
		colors.AddChild(row1);
		for (int i = 0; i < DetailSlots.Length; i++)
		{
			// Copy the slot for the lambda; capturing the loop counter i would give every chip its
			// final value.
			HullDetailColor slot = DetailSlots[i].Slot;
			var chip = new Button
			{
				CustomMinimumSize = new Vector2(16, 16),
				FocusMode = Control.FocusModeEnum.None,
				TooltipText = "Detail colour: " + DetailSlots[i].Label + " (N cycles)",
			};
			chip.Name = $"DetailColor{slot}";
			chip.Pressed += () => SetDetailColor(slot);
			_detailChips.Add(chip);
			(i < 3 ? row0 : row1).AddChild(chip);
		}
		_detailBar.AddChild(colors);
		SyncDetailBar();
		return _detailBar;
	}

	// Repaint the bar to match the current spawn / selection (kind + colour), and show it only
	// while the tool is on.
	void SyncDetailBar()
	{
		foreach ((HullDetailKind kind, ToolButton b) in _detailButtons)
		{
			// The palette cell shows the current kind as pressed.
			b.SetPressedNoSignal(kind == _detailKind);
			b.QueueRedraw();
		}
		HullPaint paint = ShipVisual.PaintOf(Livery, _bp, GameData.Modules);
		HullDetailColor cur = _detailSel is int iSel && _bp.HullDetails is { } hd && iSel < hd.Count
			? hd[iSel].Color : DetailColorNow;
		for (int i = 0; i < _detailChips.Count; i++)
		{
			// Each chip wears its slot's colour from the hull paint; the current one gets the
			// amber border.
			Color fill = HullDetailsView.SlotColor(DetailSlots[i].Slot, paint);
			bool c = DetailSlots[i].Slot == cur;
			_detailChips[i].AddThemeStyleboxOverride("normal",
				UiTheme.Box(fill, c ? UiTheme.Amber : UiTheme.Border, c ? 2 : 1, 2));
			_detailChips[i].AddThemeStyleboxOverride("hover", UiTheme.Box(fill.Lightened(0.15f), UiTheme.Cyan, 1, 2));
		}
		if (_detailBar is not null)
		{
			_detailBar.Visible = _detailTool && BuilderAdvanced;
		}
	}

	public void SetDetailKind(HullDetailKind k)
	{
		_detailKind = k;
		// Changing kind drops any colour override, so the kind's default colour applies.
		_detailColor = null;
		SyncDetailBar();
		RebuildDetailOverlay();
	}

	// Colour cell: with a selection it repaints THAT detail; otherwise it only sets the colour
	// the next spawn uses.
	void SetDetailColor(HullDetailColor c)
	{
		if (_detailSel is { } sel && _bp.HullDetails is { } list && sel < list.Count)
		{
			EditDetail(sel, d => d with { Color = c }, "Details: colour");
		}
		else
		{
			_detailColor = c;
		}
		SyncDetailBar();
	}

	public void SetDetailTool(bool on)
	{
		// The tool can never be on outside advanced mode.
		on &= BuilderAdvanced;
		_detailTool = on;
		_detailB?.SetPressedNoSignal(on);   // reflect a [J]/programmatic change, no re-press
		// Clear pending press and hover state so a press from before the toggle can't turn into a
		// drag.
		_detailDown = null;
		_detailHit = null;
		if (!on)
		{
			_detailSel = null;
		}
		else
		{
			// Mutually exclusive with the paint + hull-brush modes (and abandons a paste).
			_pasting = false;
			if (_hullBrush) SetHullBrush(false);
			if (_tool != null) SetTool(null);
		}
		SyncDetailBar();
		RebuildDetailOverlay();
	}

	// Keys while the tool is on. Returns true when the key is taken.
	bool DetailsKey(InputEventKey k)
	{
		bool ctrl = k.CtrlPressed || k.MetaPressed;
		// J is consumed even when advanced mode is off, so it shows the hint instead of reaching
		// other bindings.
		if (k.Keycode == Key.J && !ctrl && !k.AltPressed)
		{
			if (!BuilderAdvanced)
			{
				AdvancedOnlyHint("Details");
			}
			else
			{
				SetDetailTool(!_detailTool);
			}
			return true;
		}
		// Ctrl and Alt combinations pass through to the builder's other shortcuts.
		if (!_detailTool || ctrl || k.AltPressed)
		{
			return false;
		}
		// A selection index past the end of the list counts as no selection.
		int? sel = _detailSel is int i && _detailSel is int && _bp.HullDetails is { } l && i < l.Count ? i : null;
		switch (k.Keycode)
		{
			case Key.R:
			case Key.E:
			{
				float step = k.Keycode == Key.R ? 15f : -15f;
				if (sel is int si)
				{
					EditDetail(si, d => d with { Spin = Wrap(d.Spin + step) }, "Details: spin");
				}
				else
				{
					_detailSpin = Wrap(_detailSpin + step);
					RebuildDetailOverlay();
				}

				return true;
			}
			case Key.Bracketright:
			case Key.Bracketleft:
			{
				float ds = k.Keycode == Key.Bracketright ? 0.1f : -0.1f;
				if (sel is int si)
				{
					// Clamp to 0.5..2, then snap to 0.05 so repeated 0.1 steps don't drift. For
					// example, 1.95 + 0.1 clamps to 2.
					EditDetail(si, d => d with { Scale = Mathf.Snapped(Mathf.Clamp(d.Scale + ds, 0.5f, 2f), 0.05f) }, "Details: scale");
				}
				else
				{
					_detailScale = Mathf.Snapped(Mathf.Clamp(_detailScale + ds, 0.5f, 2f), 0.05f);
					RebuildDetailOverlay();
				}

				return true;
			}
			case Key.N:
			{
				// Cycle the colour cells: of the selection's, else of the brush's.
				HullDetailColor cur = sel is int si ? _bp.HullDetails![si].Color : DetailColorNow;
				// If the current colour is in no slot, FindIndex gives -1 and (-1 + 1) % Length
				// picks slot 0.
				int next = (Array.FindIndex(DetailSlots, x => x.Slot == cur) + 1) % DetailSlots.Length;
				SetDetailColor(DetailSlots[next].Slot);
				return true;
			}
			case Key.Delete:
			case Key.Backspace:
			{
				if (sel is int si)
				{
					DeleteDetail(si);
					return true;
				}

				// Delete with nothing selected is left for other handlers.
				return false;
			}
			case Key.Escape:
			{
				// The first Escape deselects and a second one leaves the tool.
				if (sel is not null)
				{
					_detailSel = null;
					SyncDetailBar();
					RebuildDetailOverlay();
				}
				else
				{
					SetDetailTool(false);
				}

				return true;
			}
		}

		return false;
	}

	static float Wrap(float deg)
	{
		float d = deg % 360f;
		// Maps to (-180, 180]. For example, 175 + 15 = 190 becomes -170, and -180 becomes 180.
		return d > 180 ? d - 360 : d <= -180 ? d + 360 : d;
	}

	// Click = select a detail, or place one on the hull; drag = move (pushed on the FIRST drift
	// past 4 px); Alt+click or Del = delete.
	bool DetailsInput(InputEvent e)
	{
		if (!_detailTool)
		{
			return false;
		}
		// Any other mode becoming active switches this tool off instead of sharing input.
		if (_tool != null || _pasting || _hullBrush || !BuilderAdvanced)
		{
			SetDetailTool(false);
			return false;
		}
		switch (e)
		{
			case InputEventMouseMotion m:
			{
				_detailHit = DetailRay(m.Position, out _);
				// Once the first 4 px drift starts a move, it keeps going even if the pointer
				// comes back within 4 px.
				if (_detailDown is Vector2 down && _detailSel is int si
				    && (m.ButtonMask & MouseButtonMask.Left) != 0
				    && (_detailMoved || down.DistanceTo(m.Position) > 4))
				{
					// Push before the first MoveDetail so undo restores the position from before
					// the drag.
					if (!_detailMoved)
					{
						Push();           // a move is a deliberate change: one undo step
						_detailMoved = true;
					}

					// When the ray misses the hull, the detail stays put and the gesture
					// continues.
					if (_detailHit is (Vector3 p, Vector3 n))
					{
						MoveDetail(si, p, n);
					}
				}
				RebuildDetailOverlay();
				return true;
			}
			case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } b:
			{
				// Release GUI focus so the tool's keys reach the viewport.
				GetViewport().GuiReleaseFocus();
				DetailClick(b.Position, b.AltPressed);
				GetViewport().SetInputAsHandled();
				return true;
			}
			case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }:
			{
				// One tagged undo step per move gesture.
				if (_detailMoved)
				{
					TagStep("Details: move");
					DetailsChanged();
				}

				_detailDown = null;
				_detailMoved = false;
				GetViewport().SetInputAsHandled();
				return true;
			}
		}

		return false;
	}

	void DetailClick(Vector2 screen, bool alt)
	{
		(Vector3, Vector3)? hit = DetailRay(screen, out (Vector3 origin, Vector3 dir) ray);
		// Picking runs before placing, so clicking an existing detail selects it rather than
		// stacking a new one on it.
		int? pick = PickDetail(ray.origin, ray.dir, hit?.Item1);
		if (alt)
		{
			// Alt+click on empty hull does nothing; it never places.
			if (pick is int i)
			{
				DeleteDetail(i);
			}
			return;
		}
		if (pick is int p)
		{
			_detailSel = p;
			_detailDown = screen;   // a later move may drag it
			_detailMoved = false;
			SyncDetailBar();
			RebuildDetailOverlay();
			return;
		}
		if (hit is (Vector3 pos, Vector3 nrm))
		{
			PlaceDetail(pos, nrm);
		}
		else
		{
			_detailSel = null;   // empty space deselects
			RebuildDetailOverlay();
		}
	}

	public void PlaceDetail(Vector3 p, Vector3 n)
	{
		// One Push covers both the detail and its twin, so a single undo removes the pair.
		Push();
		var d = new HullDetail
		{
			Kind = _detailKind, X = R3(p.X), Y = R3(p.Y), Z = R3(p.Z),
			NX = R3(n.X), NY = R3(n.Y), NZ = R3(n.Z), Spin = _detailSpin, Scale = _detailScale,
			Color = DetailColorNow,
		};
		_bp.HullDetails ??= new List<HullDetail>();
		_bp.HullDetails.Add(d);
		// The selection is taken before the twin is appended, so it points at the clicked detail,
		// not its twin.
		_detailSel = _bp.HullDetails.Count - 1;
		if (_mirror && Twin(d) is { } mirrored)
		{
			_bp.HullDetails.Add(mirrored);   // the mirrored twin
		}

		TagStep("Details: place " + DetailInfo.First(i => i.Kind == _detailKind).Item2.ToLowerInvariant());
		DetailsChanged();
	}

	// The mirrored twin at the reflected position/normal, or null when it would sit on the
	// seam (it'd be the same detail).
	HullDetail? Twin(HullDetail d)
	{
		HullDetail t = d.MirrorX(_mirrorTwoC, ShipGeometry.Cell);
		// Within 0.05 of its own reflection the twin would duplicate the detail, so none is made.
		return Mathf.Abs(t.X - d.X) < 0.05f ? null : t with { X = R3(t.X) };
	}

	// The entry a mirrored twin belongs to: same kind within 0.08 of the reflection.
	int? TwinIndex(int i)
	{
		if (!_mirror || _bp.HullDetails is not { } list || i >= list.Count
		    || Twin(list[i]) is not { } t)
		{
			return null;
		}
		for (int j = 0; j < list.Count; j++)
		{
			// Pairs by kind and a 0.08 distance, a looser tolerance than the 0.05 seam test, so
			// rounded coordinates still pair up.
			if (j != i && list[j].Kind == t.Kind
			    && new Vector3(list[j].X - t.X, list[j].Y - t.Y, list[j].Z - t.Z).Length() < 0.08f)
			{
				return j;
			}
		}
		return null;
	}

	// Move a detail along its face; the mirrored twin follows (reflected) when it's still
	// paired, so dragging one half of a symmetric pair keeps the pair.
	void MoveDetail(int i, Vector3 p, Vector3 n)
	{
		List<HullDetail> list = _bp.HullDetails!;
		// Resolve the twin before overwriting entry i: afterwards the reflection of the moved
		// detail no longer lands on its old twin, so the pair would not be found.
		int? twin = TwinIndex(i);
		list[i] = list[i] with { X = R3(p.X), Y = R3(p.Y), Z = R3(p.Z), NX = R3(n.X), NY = R3(n.Y), NZ = R3(n.Z) };
		// The twin is recomputed from the new position. If the detail now sits on the seam, Twin
		// is null and the old twin stays where it was.
		if (twin is int ti && Twin(list[i]) is { } t)
		{
			list[ti] = t;
		}
		// Only the details are rebuilt, not the hull.
		_visual.RebuildDetails();
	}
}
