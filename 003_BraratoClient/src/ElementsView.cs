/*
 * Shows the elements listed in Book.ElementNames either as a sortable table or as an 18-by-8 pin
 * board, picked by the _board flag. Build draws the mode tabs, keeps only element numbers that can
 * be looked up in Client.Items.Elements, and hands that list to Table or Board. Renames of
 * elements and columns and pin placements are never written to Book here; they go out through
 * Client.NotebookAction. Sort column, sort direction and the held card are local fields, read
 * again each time the page is built after Screen.Rewrite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Core.Elements;
using Brarato.Core.Research;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>What you've read as a pure element, as a table you can rename and re-sort or a plain pin
/// board to lay it out on — which shares a sheet between worlds.</summary>
public sealed class ElementsView(NotebookScreen screen) : NotebookView(screen)
{
	/// <summary>
	/// True for the pin board, false for the table; Demo sets it from a section name of "pins".
	/// </summary>
	bool _board;
	int _sortColumn;
	/// <summary>
	/// Number of the tray card picked up and waiting for a square, or null; cleared on switching
	/// view and after a placement.
	/// </summary>
	int? _held;
	bool _ascending = true;

	public override NotebookSection Section => NotebookSection.Elements;
	/// <summary>
	/// Points at the first key in the dictionary's enumeration order, for example "element:3", or
	/// null when nothing has been read yet.
	/// </summary>
	public override string? First => Book.ElementNames.Count > 0
		? "element:" + Book.ElementNames.Keys.First().ToString(CultureInfo.InvariantCulture) : null;
	/// <summary>
	/// Null with no elements read; the board gives "pins" only once something is pinned, and the
	/// table always gives "elements".
	/// </summary>
	public override string? PageRef => Book.ElementNames.Count == 0 ? null : _board
		? Book.Pins.Count > 0 ? "pins" : null : "elements";

	public override void Demo(string section) => _board = section == "pins";

	public override void Build(VBoxContainer page)
	{
		var mode = BenchStyle.Row(4);
		mode.AddChild(NotebookStyle.Tab("Table", !_board, () => Show(false)));
		mode.AddChild(NotebookStyle.Tab("Pin board", _board, () => Show(true)));
		page.AddChild(mode);
		page.AddChild(NotebookStyle.Solid());
		// Only numbers from 1 to Elements.All.Count are looked up, so a stray key in ElementNames
		// is left out rather than indexed.
		var elements = Book.ElementNames.Keys.Where(n => n >= 1 && n <= Client.Items.Elements.All.Count)
			.Select(n => Client.Items.Elements[n]).ToList();
		if (elements.Count == 0)
		{
			page.AddChild(NotebookStyle.Label("Nothing read as a pure element yet.",
				16, NotebookStyle.Ink2, NotebookStyle.Italic));
			return;
		}
		if (_board) Board(page, elements); else Table(page, elements);
	}

	/// <summary>
	/// Dropping the held card here means a card picked up on the board is not still held after a
	/// switch away and back.
	/// </summary>
	void Show(bool board)
	{
		_board = board;
		_held = null;
		Screen.Rewrite();
	}

	void Table(VBoxContainer page, List<Element> elements)
	{
		page.AddChild(NotebookStyle.Label("Everything you've read as a pure element.", 15,
			NotebookStyle.Ink2));
		// One name column plus six value columns; cells flow in reading order, so each row stays
		// aligned only if Spectrometer.Numbers gives six values per element.
		var grid = new GridContainer { Columns = 1 + 6 };
		grid.AddThemeConstantOverride("h_separation", 8);
		grid.AddThemeConstantOverride("v_separation", 4);
		var called = NotebookStyle.Label("What you call it", 16, NotebookStyle.Ink2, NotebookStyle.Italic);
		called.CustomMinimumSize = new Vector2(200, 0);
		grid.AddChild(called);
		for (var i = 0; i < 6; i++)
		{
			// A copy of the loop index, so each header's closures keep their own column.
			var column = i;
			var header = BenchStyle.Row(2);
			var name = NotebookStyle.Field("", 70, 12);
			name.AddThemeFontOverride("font", BenchStyle.Mono);
			name.Text = Book.Columns[column];
			name.MaxLength = 40;
			name.TextSubmitted += _ => name.ReleaseFocus();
			// Enter only releases focus, so typing and submitting both end up here, and a rename
			// goes out once and only if the text differs from the stored heading.
			name.FocusExited += () =>
			{
				if (name.Text != Book.Columns[column])
				{
					Client.NotebookAction(NotebookCommand.RenameColumn, "", name.Text, column);
				}
			};
			header.AddChild(name);
			var sort = NotebookStyle.Entry(_sortColumn == column
				? _ascending ? "▲" : "▼" : "↕", () =>
				{
					// Clicking the current sort column flips direction, while a new column starts
					// ascending: with column 2 ascending, clicking 2 gives descending, and
					// clicking 4 gives column 4 ascending.
					var ascending = _sortColumn != column || !_ascending;
					(_ascending, _sortColumn) = (ascending, column);
					Screen.Rewrite();
				}, small: 12);
			sort.TooltipText = "Sort by this column";
			header.AddChild(sort);
			grid.AddChild(header);
		}
		// Ties break on element number, ascending in both directions, so equal keys keep a fixed
		// order.
		foreach (var element in (_ascending
			? elements.OrderBy(e => Spectrometer.SortKeys(e)[_sortColumn]).ThenBy(e => e.Number)
			: elements.OrderByDescending(e => Spectrometer.SortKeys(e)[_sortColumn]).ThenBy(e => e.Number)))
		{
			var number = element.Number;
			var name = NotebookStyle.Underlined(Book.ElementNames[number], 16);
			name.MaxLength = 40;
			name.TextSubmitted += _ => name.ReleaseFocus();
			name.FocusExited += () =>
			{
				// Blank names are never sent; the comparison is on untrimmed text, so adding a
				// trailing space still counts as a change.
				if (name.Text.Trim().Length > 0
					&& name.Text != Book.ElementNames.GetValueOrDefault(number))
				{
					Client.NotebookAction(NotebookCommand.RenameElement, "", name.Text, number);
				}
			};
			grid.AddChild(name);
			foreach (var value in Spectrometer.Numbers(element))
			{
				grid.AddChild(NotebookStyle.Mono(value, 14));
			}
		}
		page.AddChild(ScrollAcross(grid));
		page.AddChild(NotebookStyle.Label($"Sorted by your “{Book.Columns[_sortColumn]}”.",
			15, NotebookStyle.Ink2, NotebookStyle.Italic));
	}

	void Board(VBoxContainer page, List<Element> elements)
	{
		page.AddChild(NotebookStyle.Label(
			"Lay out your own table. The game never checks it.", 15, NotebookStyle.Ink2));
		var tray = new HFlowContainer();
		tray.AddThemeConstantOverride("h_separation", 6);
		tray.AddThemeConstantOverride("v_separation", 6);
		// The tray lists only elements not pinned on any square, by number; pressing a card picks
		// it up, or puts it back if it was already held.
		foreach (var element in elements.Where(e => !Book.Pins.Values.Contains(e.Number))
			.OrderBy(e => e.Number))
		{
			var number = element.Number;
			tray.AddChild(Card($"{Book.ElementNames[number]}  {number.ToString(CultureInfo.InvariantCulture)}",
				_held == number, () =>
				{
					_held = _held == number ? null : number;
					Screen.Rewrite();
				}));
		}
		page.AddChild(tray);
		// 18 columns by 8 rows gives 144 squares, numbered row by row, so square 19 is row 1,
		// column 1; Pins maps a square number to an element number.
		var grid = new GridContainer { Columns = 18 };
		grid.AddThemeConstantOverride("h_separation", 4);
		grid.AddThemeConstantOverride("v_separation", 4);
		for (var square = 0; square < 18 * 8; square++)
		{
			var square1 = square;
			var placed = Book.Pins.TryGetValue(square, out var value) ? value : (int?)null;
			// An occupied square shows the last word of the name over the number: "Pale ore" for
			// element 7 gives "ore" above "7".
			var text = placed is { } o ? Book.ElementNames.GetValueOrDefault(o, "") is var name
				? name.Split(' ')[^1] + "\n" + o.ToString(CultureInfo.InvariantCulture) : "" : "";
			var cell = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
			cell.CustomMinimumSize = new Vector2(46, 36);
			cell.ClipText = true;
			cell.AddThemeFontOverride("font", NotebookStyle.Hand);
			cell.AddThemeFontSizeOverride("font_size", 11);
			// Empty squares are see-through, with a heavier card border while a card is held to
			// show where it can go; hover fills halfway towards the card colour.
			var (fill, edge) = placed is null
				? (Colors.Transparent, _held is null ? NotebookStyle.Rule : NotebookStyle.CardBorder)
				: (NotebookStyle.Card, NotebookStyle.CardBorder);
			foreach (var state in new[] { "normal", "hover", "pressed" })
			{
				cell.AddThemeStyleboxOverride(state, BenchStyle.Box(
					state == "hover" ? fill.Lerp(NotebookStyle.Card, 0.5f) : fill, edge, 3, 0, 0, 1));
			}
			foreach (var state in new[] { "font_color", "font_hover_color", "font_pressed_color" })
			{
				cell.AddThemeColorOverride(state, NotebookStyle.Ink);
			}
			cell.TooltipText = placed is { } o2 ? Book.ElementNames.GetValueOrDefault(o2, "") : "";
			// With a card held, any square gets a Place for that card; otherwise pressing an
			// occupied square sends its occupant to square -1, taking the pin off, and an empty
			// square does nothing.
			cell.Pressed += () =>
			{
				if (_held is { } held)
				{
					Client.NotebookAction(NotebookCommand.Place, "", "", held, square1);
					_held = null;
				}
				else if (placed is { } occupant)
				{
					Client.NotebookAction(NotebookCommand.Place, "", "", occupant, -1);
				}
			};
			grid.AddChild(cell);
		}
		page.AddChild(ScrollAcross(grid));
	}

	/// <summary>
	/// A held card gets a thicker ink border and a Chosen-coloured shadow; the same box serves all
	/// three states, so hovering does not change it.
	/// </summary>
	static Button Card(string text, bool held, Action pressed)
	{
		var card = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
		card.AddThemeFontOverride("font", NotebookStyle.Hand);
		card.AddThemeFontSizeOverride("font_size", 13);
		var box = BenchStyle.Box(NotebookStyle.Card,
			held ? NotebookStyle.Ink : NotebookStyle.CardBorder, 3, 6, 4, held ? 2 : 1);
		if (held)
		{
			box.ShadowColor = NotebookStyle.Chosen;
			box.ShadowSize = 2;
		}
		foreach (var state in new[] { "normal", "hover", "pressed" })
		{
			card.AddThemeStyleboxOverride(state, box);
		}
		foreach (var state in new[] { "font_color", "font_hover_color", "font_pressed_color" })
		{
			card.AddThemeColorOverride(state, NotebookStyle.Ink);
		}
		card.Pressed += pressed;
		return card;
	}
}
