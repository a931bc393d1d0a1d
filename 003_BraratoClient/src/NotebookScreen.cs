using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Net;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Client;

/// <summary>
/// The notebook: a leather book whose pages are the player's copies of what
/// things said. He writes in it — each substance's entry holds his own notes
/// — and it is searched as a whole, so what he already knew about a substance
/// can be found again from one place.
/// </summary>
public partial class NotebookScreen : ThemedLayer
{
	/// <summary>
	/// False before _Ready has built the book.
	/// </summary>
	public bool IsOpen => _book?.Visible ?? false;
	public GameClient Client => _client;
	public NotebookSection Section => _section;

	/// <summary>The copied page being read, if he has opened his own copy of one.</summary>
	public CopiedPage? Reading { get; private set; }

	/// <summary>The page the open section is showing, or none while a copied
	/// page is being read.</summary>
	public string? PageShowing => Reading == null ? _views[_section].PageRef : null;
	const double RewriteSeconds = 0.5;

	public const string NoPaper = "You need a thin pale sheet to copy onto: make some at a tool bench.";

	private GameClient _client = null!;
	private PageView _pageView = null!;
	private Control _backdrop = null!;
	private PanelContainer _book = null!;
	private LineEdit _search = null!;
	private VBoxContainer _index = null!;
	private VBoxContainer _rightPage = null!;
	private Button _copy = null!;
	private VBoxContainer _reading = null!;
	private Label _said = null!;
	/// <summary>
	/// Never equal to a built version string, which always holds "|", so the first open frame
	/// always rebuilds.
	/// </summary>
	private string _shownVersion = "";
	/// <summary>
	/// Filled for every section in Initialize, so lookups by _section always find a view.
	/// </summary>
	private readonly Dictionary<NotebookSection, NotebookView> _views = new();
	private NotebookSection _section;
	private bool _stale = true;
	private double _sinceShown;

	private static readonly (NotebookSection Section, string Title)[] Sections =
	{
		(NotebookSection.Substances, "Substances"),
		(NotebookSection.Elements, "Elements"),
		(NotebookSection.Spectra, "Spectra"),
		(NotebookSection.Experiments, "Experiments"),
		(NotebookSection.Procedures, "Procedures"),
		(NotebookSection.Notes, "Notes"),
	};

	/// <summary>The paper-cream sheet both writing pages are kept on. Built
	/// once, afterwards only handed out.</summary>
	private static StyleBox? _paper;

	public void Initialize(GameClient client)
	{
		_client = client;
		_pageView = new PageView(this);
		foreach (NotebookView view in new NotebookView[]
		{
			new SubstancesView(this), new ElementsView(this), new SpectraView(this),
			new ExperimentsView(this), new ProceduresView(this), new NotesView(this),
		})
			_views[view.Section] = view;
		client.PageRead += Read;
		client.NoticeReceived += text =>
		{
			// Notices that arrive while the book is shut are not shown later.
			if (IsOpen) _said.Text = text;
		};
	}

	public override void _Ready()
	{
		Layer = 7;

		// Between the paper and the world, so it reads as a different place,
		// not a pop-up.
		_backdrop = new TextureRect
		{
			Texture = Surfaces.Vignette(new Color(0f, 0f, 0f, 0.3f), new Color(0f, 0f, 0f, 0.55f)),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Stop,
		};
		_backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_backdrop);

		_book = new BookCover
		{
			Visible = false,
			Theme = NotebookStyle.PaperTheme,
		};
		AddChild(_book);
		// Two writing pages side by side, each on its own paper sheet: the
		// index on the left, the open entry on the right.
		HBoxContainer book = BenchStyle.Row(6);
		_book.AddChild(book);

		VBoxContainer listing = BenchStyle.Column(12);
		PanelContainer left = Paper(listing);
		left.CustomMinimumSize = new Vector2(330, 0);
		book.AddChild(left);

		var header = BenchStyle.Row(8);
		Label title = NotebookStyle.Label("Notebook", 28, Look.InkBrass, Look.Title);
		title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		header.AddChild(title);
		Button close = NotebookStyle.Entry("×", Close, flat: false, font: 28);
		close.AddThemeFontOverride("font", NotebookStyle.Bold);
		close.ClipText = false;
		close.Alignment = HorizontalAlignment.Center;
		close.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		close.TooltipText = $"Close ({Controls.KeyName("notebook")} or Esc)";
		header.AddChild(close);
		listing.AddChild(header);

		listing.AddChild(NotebookStyle.Label("kept by you · written as you go", 16, NotebookStyle.Ink2, NotebookStyle.Italic));

		_search = NotebookStyle.Field("Search everything…");
		// Only marks the index stale. The rebuild still waits for the throttle in _Process.
		_search.TextChanged += _ => _stale = true;
		listing.AddChild(_search);

		_index = BenchStyle.Column(2);
		listing.AddChild(BenchStyle.Scroll(_index, 6));

		// Copying from the page he has chosen. The button says why it cannot
		// instead of vanishing.
		_copy = NotebookStyle.Button("Copy this page (10 g of paper)", CopyShowing, 13);
		_copy.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		listing.AddChild(_copy);

		// What can be done with his own copy, shown while he reads it.
		_reading = BenchStyle.Column(6);
		listing.AddChild(_reading);

		_said = NotebookStyle.Label("", 14, NotebookStyle.Ink2, NotebookStyle.Italic, wrap: true);
		listing.AddChild(_said);

		_rightPage = BenchStyle.Column(12);
		_rightPage.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
		PanelContainer right = Paper(_rightPage);
		right.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		book.AddChild(right);
	}

	// Whether the book is in his hand.
	public void Toggle()
	{
		if (IsOpen) Close();
		else Open();
	}

	public void Open(NotebookSection? section = null, string? reference = null)
	{
		// A page can be asked for while the book is open too; the section
		// stays as it was unless one is named.
		_section = section ?? _section;
		if (reference is not null) _views[_section].Open(reference);
		// Opening any section leaves the copied page, so Reading is cleared even when the section
		// is unchanged.
		Reading = null;
		ShowBook();
	}

	/// <summary>He opened his own copy of a page: read what it holds, with
	/// Keep and the rest underneath. What was written in the views is flushed
	/// first.</summary>
	public void Read(CopiedPage page)
	{
		// Unsaved writing in the views is saved before the right page is swapped for the copied
		// page and rebuilt.
		foreach (var view in _views.Values) view.Flush();
		Reading = page;
		_pageView.Show(page);
		ShowBook();
	}

	private void ShowBook()
	{
		_said.Text = "";
		_book.Visible = _backdrop.Visible = true;
		Rewrite();
	}

	/// <summary>Writes about a substance straight from somewhere else and
	/// shows the page: the page is where the writing lands.</summary>
	public void WriteAbout(string substance)
	{
		((SubstancesView)_views[NotebookSection.Substances]).WriteNotes(substance);
		Open(NotebookSection.Substances);
	}

	/// <summary>Shows a named section with its first entry open: elements,
	/// spectra, experiments, procedures, notes, or substances otherwise.</summary>
	public void Demo(string section)
	{
		// Any other name, including an unknown one, falls back to Substances.
		var shown = section.ToLowerInvariant() switch
		{
			"elements" or "pins" => NotebookSection.Elements,
			"spectra" => NotebookSection.Spectra,
			"experiments" => NotebookSection.Experiments,
			"procedures" => NotebookSection.Procedures,
			"notes" => NotebookSection.Notes,
			_ => NotebookSection.Substances,
		};
		// The view prepares its demo content first, so First names an entry that exists when the
		// book opens on it.
		_views[shown].Demo(section);
		Open(shown, _views[shown].First);
	}

	public event Action? Closed;

	public void Close()
	{
		// Saved before hiding, so nothing typed in an open field is lost on close.
		foreach (var view in _views.Values) view.Flush();
		// Read before hiding so Closed fires only when the book was actually open.
		bool was = IsOpen;
		// A writing box would keep keyboard focus while the book is shut, so
		// the gameplay keys would still read as typing; releasing it puts the
		// keyboard back at the world.
		GetViewport()?.GuiReleaseFocus();
		_book.Visible = _backdrop.Visible = false;
		if (was) Closed?.Invoke();
	}

	/// <summary>A notebook-composed line came back, or the notebook itself
	/// changed: the right page is rebuilt from the top.</summary>
	public void Rewrite()
	{
		// Only where there is a field on the right page to clear: a click
		// inside the book elsewhere — a search row, a copy button — must not
		// take the writing hand off the line.
		var held = GetViewport()?.GuiGetFocusOwner();
		if (held != null && _rightPage.IsAncestorOf(held)) held.ReleaseFocus();
		_stale = true;
		// Setting the timer to its limit lets the next _Process rebuild at once instead of waiting
		// another RewriteSeconds.
		_sinceShown = RewriteSeconds;
	}

	public override void _Process(double delta)
	{
		if (!IsOpen) return;
		var view = GetViewport().GetVisibleRect().Size;
		// Clamped to 1400×800 with a margin to the window, e.g. a 1280×720 view gives 1240×688.
		// Position is rounded to whole pixels.
		var size = new Vector2(Mathf.Min(1400, view.X - 40), Mathf.Min(800, view.Y - 32));
		_book.Size = size;
		_book.Position = ((view - size) / 2).Round();
		var current = _views[_section];
		current.Tick(delta);
		_pageView.Tick();
		_sinceShown += delta;
		ShowCopying();
		// The right page is built afresh when what it says could have
		// changed, no more often than RewriteSeconds, and not while a field
		// on it has his hand in it: that means he is writing, and the line
		// would be torn out from under him.
		var inside = GetViewport().GuiGetFocusOwner();
		bool writing = inside != null && _rightPage.IsAncestorOf(inside);
		// Whether he still carries a copy of the page he is reading.
		bool carries = Reading is { } copy && _client.Inventory.Any(e => e.Key == copy.Key);
		// Everything that can change the rebuilt pages without a local action is folded into one
		// string, such as "12|3|True|False". A change in any part, including losing the copy being
		// read, triggers a rebuild on the next permitted frame.
		var page = $"{_client.NotebookVersion}|{_client.PatternsVersion}|{_client.CarriesPaper}|{carries}";
		// Pending changes are not lost while he is writing: _stale and the version mismatch stay
		// set until focus leaves the right page.
		if ((_stale || page != _shownVersion) && !writing && _sinceShown >= RewriteSeconds)
		{
			_stale = false;
			_sinceShown = 0;
			_shownVersion = page;
			WriteIndex();
			WriteReading();
			// RemoveChild before QueueFree takes the old rows out of layout now. QueueFree alone
			// would leave them beside the new build until the end of the frame.
			foreach (var child in _rightPage.GetChildren())
			{
				_rightPage.RemoveChild(child);
				child.QueueFree();
			}
			if (Reading != null) _pageView.Build(_rightPage);
			else current.Build(_rightPage);
		}
	}

	/// <summary>Shows the copy button unless a copied page is being read, and
	/// holds it inert, saying why, while he carries no paper or the page has
	/// nothing to copy.</summary>
	private void ShowCopying()
	{
		_copy.Visible = Reading == null;
		var shown = PageShowing;
		string tip = !_client.CarriesPaper ? NotebookScreen.NoPaper
			: shown == null ? "There's nothing on this page to copy."
			: "";
		// Written only on change, since this runs every frame.
		if (_copy.Disabled != (tip.Length > 0) || _copy.TooltipText != tip)
		{
			_copy.Disabled = tip.Length > 0;
			_copy.TooltipText = tip;
		}
	}

	private void CopyShowing()
	{
		var key = PageShowing;
		// Null while a copied page is being read or the section shows no page.
		if (key is not { } page) return;
		_said.Text = "";
		_client.CopyPage(page);   // the paper is checked there, and said where refused
	}

	/// <summary>A copied page and what he can do with it, read against what he
	/// carries now: the buttons are greyed when his copy is gone or the notes
	/// are full — being told "no" beats a button that does nothing.</summary>
	private void WriteReading()
	{
		foreach (var child in _reading.GetChildren())
		{
			_reading.RemoveChild(child);
			child.QueueFree();
		}
		if (Reading is not { } page) return;
		// Keep needs a copy with weight left, not merely an inventory entry with the same key.
		bool carried = _client.Inventory.Any(e => e.Item == page.Key && e.Kg > 0);
		var keep = NotebookStyle.Button("Keep it in your notes",
			() => _client.KeepPage(page.Key), 13);
		keep.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		// The notes section holds at most 100 entries here.
		keep.Disabled = !carried || _client.Notebook.Notes.Count >= 100;
		_reading.AddChild(keep);
		if (page.Kind == ItemKind.PatternSheet)
		{
			// Matched by design, so any copy of an already saved design shows as kept.
			bool kept = _client.Patterns.Any(p => p.Key == page.DesignKey);
			var pattern = NotebookStyle.Button(
				kept ? "Among your patterns ✓" : "Add to your patterns",
				() => _client.TakePattern(page.Key), 13);
			pattern.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
			pattern.Disabled = kept || !carried;
			_reading.AddChild(pattern);
		}
	}

	/// <summary>The section list, or the search results where text is typed.
	/// Clicking an entry opens the book on its section and entry.</summary>
	private void WriteIndex()
	{
		foreach (var child in _index.GetChildren())
		{
			_index.RemoveChild(child);
			child.QueueFree();
		}
		var book = _client.Notebook;
		// Text of only spaces counts as empty and shows the section list.
		if (_search.Text.Trim().Length > 0)
		{
			var hits = NotebookSearch.Find(book, _search.Text, key => _client.NameInText(key),
				key => Brarato.Core.Research.Substances.LookOf(key, _client.Items, _client.Blocks));
			if (hits.Count == 0) _index.AddChild(NotebookStyle.Label("Nothing found.", 16, NotebookStyle.Ink2, NotebookStyle.Italic));
			foreach (var hit in hits)
			{
				// A hit with no title of its own is named by its section.
				var link = NotebookStyle.Entry(hit.Title.Length > 0 ? hit.Title : hit.Section.ToString(),
					() => Open(hit.Section, hit.Ref), flat: false, font: 16);
				link.TooltipText = hit.Snippet;
				_index.AddChild(link);
				// And the snippet printed under it, indented.
				var snippet = NotebookStyle.Label(hit.Snippet, 13, NotebookStyle.Ink2, wrap: true);
				snippet.AddThemeConstantOverride("line_spacing", -2);
				var row = new MarginContainer();
				row.AddThemeConstantOverride("margin_left", 8);
				row.AddThemeConstantOverride("margin_bottom", 6);
				row.AddChild(snippet);
				_index.AddChild(row);
			}
			return;
		}
		foreach (var (section, title) in Sections)
		{
			int count = section switch
			{
				NotebookSection.Substances => book.Substances.Count,
				NotebookSection.Elements => book.ElementNames.Count,
				NotebookSection.Spectra => book.Readings.Count,
				NotebookSection.Experiments => book.Experiments.Count,
				NotebookSection.Procedures => book.Procedures.Count,
				_ => book.Notes.Count,
			};
			// Highlighted only while its section is open and no copied page covers it.
			var row = NotebookStyle.Entry(title, () => Open(section), section == _section && Reading == null, 18);
			var tally = NotebookStyle.Mono(count.ToString(System.Globalization.CultureInfo.InvariantCulture), 13, NotebookStyle.Ink2);
			tally.HorizontalAlignment = HorizontalAlignment.Right;
			tally.VerticalAlignment = VerticalAlignment.Center;
			// Pinned to the row's right edge, from 70 to 8 pixels in from it, so the count sits
			// inside the button.
			tally.AnchorLeft = tally.AnchorRight = 1;
			tally.AnchorTop = 0; tally.AnchorBottom = 1;
			tally.OffsetLeft = -70; tally.OffsetRight = -8;
			row.AddChild(tally);
			_index.AddChild(row);
		}
	}

	/// <summary>A paper sheet with a margin all round, around any writing
	/// control.</summary>
	private static PanelContainer Paper(Control content)
	{
		// One sheet shared by both pages. The duplicate keeps the margin changes off
		// Look.PaperBox.
		if (_paper == null)
		{
			_paper = (StyleBox)Look.PaperBox.Duplicate();
			_paper.ContentMarginLeft = _paper.ContentMarginRight = 26;
			_paper.ContentMarginTop = _paper.ContentMarginBottom = 22;
		}
		var panel = new PanelContainer();
		panel.AddThemeStyleboxOverride("panel", _paper);
		panel.AddChild(content);
		return panel;
	}
}
