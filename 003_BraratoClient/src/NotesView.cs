using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Net;

namespace Brarato.Client
{
    // --- The Notes section: a reorderable list of notes with an editor beside it -

    public sealed class NotesView : NotebookView
    {
        /// <summary>Which note the right-hand editor is showing.</summary>
        int _chosen;

        /// <summary>The note a fresh one is opened beside, until it has an id.</summary>
        int? _newAfter;

        /// <summary>Timed after the last keystroke, so a note is sent when she stops.</summary>
        readonly Writing _writing = new();

        public NotesView(NotebookScreen screen) : base(screen) { }

        public override NotebookSection Section => NotebookSection.Notes;
        /// <summary>
        /// Null when there are no notes, as PageRef is when the chosen id is not in the list.
        /// </summary>
        public override string First => Book.Notes.Count > 0 ? "note:" + Book.Notes[0].Id.ToString(CultureInfo.InvariantCulture) : null;
        public override string PageRef => Book.Notes.Any(n => n.Id == _chosen) ? "note:" + _chosen.ToString(CultureInfo.InvariantCulture) : null;

        public override void Open(string reference)
        {
            // A reference that is not a note keeps the current choice.
            if (IdIn(reference, "note:") is { } id) _chosen = id;
        }
        public override void Tick(double delta) => _writing.Tick(delta);
        public override void Flush() => _writing.Flush();

        public override void Build(VBoxContainer page)
        {
            // A new note arrives by id: open it the moment it does.
            if (_newAfter is { } prior)
            {
                // A new note counts as arrived only when the last note's id is above the one
                // recorded when New was pressed. This relies on new notes being appended with a
                // higher id. Until that happens, _newAfter stays set and the selection is left
                // alone.
                if (Book.Notes.LastOrDefault() is { } arrived && arrived.Id > prior)
                {
                    _chosen = arrived.Id;
                    _newAfter = null;
                }
            }
            // The chosen note may have been deleted or never existed. In that case fall back to
            // the newest note, or to 0, which matches no note and shows "No notes yet."
            if (Book.Notes.All(n => n.Id != _chosen))
                _chosen = Book.Notes.LastOrDefault()?.Id ?? 0;

            HBoxContainer row = BenchStyle.Row(18);
            row.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            page.AddChild(row);

            // The list, on the left, with New at its head.
            VBoxContainer list = BenchStyle.Column(2);
            Button make = NotebookStyle.Button("New", () =>
            {
                // Recorded before the request goes out so Build can tell the new note from those
                // already present. It is 0 when the list is empty.
                _newAfter = Book.Notes.LastOrDefault()?.Id ?? 0;
                Client.NotebookAction(NotebookCommand.NewNote, "", "", 0);
            }, size: 13);
            make.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            // The list is capped at 100 notes.
            make.Disabled = Book.Notes.Count >= 100;
            list.AddChild(make);
            foreach (NotePage note in Book.Notes)
            {
                int id = note.Id;
                list.AddChild(NotebookStyle.Entry(note.Title.Length > 0 ? note.Title : "Untitled",
                    () => { _chosen = id; Screen.Rewrite(); }, selected: id == _chosen));
            }
            ScrollContainer sidebar = BenchStyle.Scroll(list);
            sidebar.CustomMinimumSize = new Vector2(220, 0);
            row.AddChild(sidebar);
            row.AddChild(new ColorRect { Color = NotebookStyle.Rule,
                CustomMinimumSize = new Vector2(1, 0), MouseFilter = Control.MouseFilterEnum.Ignore });

            // The chosen note, on the right, if it is still there.
            VBoxContainer write = BenchStyle.Column(10);
            write.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(write);
            NotePage chosen = Book.Notes.FirstOrDefault(n => n.Id == _chosen);
            if (chosen is null)
            {
                write.AddChild(NotebookStyle.Label("No notes yet.", 16, NotebookStyle.Ink2, NotebookStyle.Italic));
                return;
            }

            LineEdit title = NotebookStyle.Underlined(chosen.Title, 22, NotebookStyle.Bold);
            title.PlaceholderText = "Untitled";
            title.MaxLength = 40;
            TextEdit text = NotebookStyle.Notes(90);
            text.Text = chosen.Text;
            text.SizeFlagsVertical = Control.SizeFlags.ExpandFill;

            // Reads both fields when it runs, so the text sent is the latest, not what was there
            // at the keystroke that started the pause.
            void Send() => Client.NotebookAction(NotebookCommand.UpdateNote, title.Text, text.Text, chosen.Id);
            title.TextChanged += _ => _writing.Changed(Send);
            title.TextSubmitted += _ => title.ReleaseFocus();
            // Leaving a field sends any pending edit at once instead of waiting out the pause.
            title.FocusExited += _writing.Flush;
            text.TextChanged += () => _writing.Changed(Send);
            text.FocusExited += _writing.Flush;

            write.AddChild(title);
            write.AddChild(NotebookStyle.Label(NotebookText.DayAndTime(chosen.WorldSeconds, Client.DaySeconds),
                13, NotebookStyle.Ink2, NotebookStyle.Italic));
            write.AddChild(text);
            Button delete = NotebookStyle.Button("Delete",
                () => Client.NotebookAction(NotebookCommand.DeleteNote, "", "", chosen.Id), size: 13);
            delete.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
            write.AddChild(delete);
        }
    }

    // --- A page she has copied: the reading a copy preserved, made again ---------
    // Laid into the cream rounded card the rest of the book is set in.

    public sealed class PageView
    {
        readonly NotebookScreen _screen;

        /// <summary>The copy being laid out, to be drawn when it is to hand.</summary>
        CopiedPage _page;

        /// <summary>The pattern a copy carried, read aside for the drawing.</summary>
        Task<PartSurface> _surface;

        /// <summary>The drawing on it, once the pattern is to hand.</summary>
        PartPreview _preview;

        public PageView(NotebookScreen screen) => _screen = screen;

        GameClient Client => _screen.Client;

        /// <summary>Lay a copied page out, drawing the pattern on it when it carried one.</summary>
        public void Show(CopiedPage page)
        {
            _page = page;
            // Cleared first, so a page without a pattern never picks up the previous page's
            // drawing. An earlier task may still finish, but its result is never read.
            _surface = null;
            if (page.Kind == ItemKind.PatternSheet && page.DesignKey.Length > 0)
            {
                // Copied into locals so the background task reads neither the page nor Client
                // after Show returns.
                string key = page.DesignKey;
                var shapes = Client.Items.ShapeByKey;
                _surface = Task.Run(() =>
                {
                    try
                    {
                        // Any failure to read or shape the outlines yields null. The preview then
                        // shows its "can't be drawn" message instead of throwing on Result.
                        OutlinePattern shaped = OutlineCache.Read(key, shapes);
                        return shaped is not null ? PartSurface.Of(shaped) : null;
                    }
                    catch (Exception) { return null; }
                });
            }
        }

        /// <summary>Draw the pattern, as soon as the file behind it is read.</summary>
        public void Tick()
        {
            // The preview is freed whenever the page is rebuilt, so a stale reference must not be
            // drawn into.
            if (_preview is null || !GodotObject.IsInstanceValid(_preview)) return;
            Task<PartSurface> surface = _surface;
            // Polling IsCompleted keeps Result from blocking the main thread while the file is
            // read.
            if (surface is not null && surface.IsCompleted)
            {
                _preview.Show(surface.Result, Pencil,
                    metal: false, emptyText: "These outlines can't be drawn.");
                // Dropped once drawn, so each Build draws the pattern at most once.
                _preview = null;
            }
        }

        public void Build(VBoxContainer page)
        {
            CopiedPage copy = _page;
            if (copy is null) return;
            VBoxContainer column = BenchStyle.Column(10);
            // Drawn like the other cards, beneath an edge that falls away to the
            // right, and wide for a page kept straight out of the notebook.
            StyleBoxFlat card = BenchStyle.Box(NotebookStyle.Card, NotebookStyle.CardBorder, 2, 22, 18);
            card.ShadowColor = new Color(0f, 0f, 0f, 0.18f);
            card.ShadowSize = 6;
            card.ShadowOffset = new Vector2(2, 3);
            PanelContainer panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            panel.AddThemeStyleboxOverride("panel", card);
            panel.AddChild(column);
            page.AddChild(BenchStyle.Scroll(panel));

            column.AddChild(NotebookStyle.Label(copy.Title, 26, null, NotebookStyle.Bold, true));
            string by = copy.Kind == ItemKind.PatternSheet ? "a pattern copied" : "copied";
            column.AddChild(NotebookStyle.Label(
                $"{by} by {copy.Copier} · {NotebookText.DayAndTime(copy.WorldSeconds, Client.DaySeconds)}",
                16, NotebookStyle.Ink2, NotebookStyle.Italic));
            column.AddChild(NotebookStyle.Solid());

            // The outlines a pattern page is organized around, drawn from the very
            // file the copy read.
            if (copy.Kind == ItemKind.PatternSheet)
            {
                _preview = new PartPreview { CustomMinimumSize = new Vector2(0, 190) };
                // With no design key nothing is being read, so Tick never fills this in and the
                // box is left without the "drawing" message.
                _preview.Show(null, Pencil,
                    metal: false, emptyText: _surface is null ? "" : "Drawing it out…");
                column.AddChild(_preview);
            }

            // The kept page, in the order she wrote it, laid into a cream strip.
            VBoxContainer body = BenchStyle.Column(0);
            // A strip index outside Readings is treated as no strip. The line falls back to a
            // headed row, or plain text when it has no head.
            foreach (PageLine line in copy.Lines)
                body.AddChild(line.Strip is int i && i >= 0 && i < copy.Readings.Count
                    ? Strip(line, copy.Readings[i])
                    : line.Head.Length > 0
                        ? NotebookStyle.Row(line.Head, line.Text, 150)
                        : Plain(line.Text));

            // Any reading that was not pinned to a line sits the same way in any
            // case — nothing she kept is left out.
            var written = copy.Lines.Where(l => l.Strip >= 0).Select(l => l.Strip).ToHashSet();
            for (int i = 0; i < copy.Readings.Count; i++)
            {
                if (written.Contains(i)) continue;
                // Index -1 marks the stand-alone line as unpinned. It has no head, and its text is
                // the reading's time.
                body.AddChild(Strip(new PageLine("", NotebookText.DayAndTime(copy.Readings[i].WorldSeconds, Client.DaySeconds), -1),
                    copy.Readings[i]));
            }
            column.AddChild(body);

            // Table takes a Max over the rows, which throws on an empty sequence, so it is only
            // called when there is at least one row.
            if (copy.Table.Count > 0) column.AddChild(Table(copy));
            if (copy.Proven.Length > 0)
                column.AddChild(NotebookStyle.Label(copy.Proven, 16, NotebookStyle.Ink, NotebookStyle.Italic, wrap: true));
        }

        /// <summary>A line of running text, on its own cream strip.</summary>
        static Control Plain(string text)
        {
            VBoxContainer strip = BenchStyle.Column(4);
            strip.AddChild(NotebookStyle.Label(text, 16, wrap: true));
            strip.AddChild(NotebookStyle.Dotted());
            return strip;
        }

        /// <summary>A pinned strip and what it says, on its own cream strip.</summary>
        static Control Strip(PageLine line, Reading reading)
        {
            HBoxContainer row = BenchStyle.Row(12);
            Label head = NotebookStyle.Label(line.Head, 16, NotebookStyle.Ink2, NotebookStyle.Italic);
            head.CustomMinimumSize = new Vector2(150, 0);
            head.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            row.AddChild(head);
            VBoxContainer half = BenchStyle.Column(4);
            half.AddChild(NotebookStyle.Pasted(new SpectrumStrip
            {
                Lines = reading.Lines,
                CustomMinimumSize = new Vector2(420, 70),
            }));
            half.AddChild(NotebookStyle.Mono(line.Text, 12, NotebookStyle.Ink2));
            row.AddChild(half);
            VBoxContainer strip = BenchStyle.Column(4);
            strip.AddChild(row);
            strip.AddChild(NotebookStyle.Dotted());
            return strip;
        }

        /// <summary>What was kept to compare, laid out as the inspector laid it out,
        /// so the page reads as the thing it was copied from.</summary>
        static Control Table(CopiedPage copy)
        {
            // A table with no column names and no row labels is drawn as bare squares, with no
            // label column and tighter spacing.
            bool anonymous = copy.Columns.Count == 0 && copy.Table.All(r => r.Cell.Length == 0);
            // Columns come from the widest row, and shorter rows are padded with empty cells so
            // the grid stays aligned. For example, rows of 3 and 5 cells give 5 reading columns,
            // plus 1 label column unless the table is anonymous: 6 in all.
            int reading = copy.Table.Max(r => r.Colors.Count);
            GridContainer grid = new GridContainer { Columns = reading + (anonymous ? 0 : 1) };
            grid.AddThemeConstantOverride("h_separation", anonymous ? 4 : 10);
            grid.AddThemeConstantOverride("v_separation", 4);
            if (!anonymous && copy.Columns.Count > 0)
            {
                grid.AddChild(NotebookStyle.Label("What " + copy.Copier + " calls it", 15, NotebookStyle.Ink2, NotebookStyle.Italic));
                for (int i = 0; i < reading; i++)
                    grid.AddChild(NotebookStyle.Mono(i < copy.Columns.Count ? copy.Columns[i] : "", 12, NotebookStyle.Ink2));
            }
            foreach ((string label, IReadOnlyList<string> cells) in copy.Table)
            {
                if (!anonymous)
                {
                    Label name = NotebookStyle.Label(label, 16);
                    name.CustomMinimumSize = new Vector2(180, 0);
                    grid.AddChild(name);
                }
                for (int i = 0; i < reading; i++)
                {
                    string cell = i < cells.Count ? cells[i] : "";
                    grid.AddChild(anonymous ? Square(cell) : NotebookStyle.Mono(cell, 14));
                }
            }
            // A copy wider than the page scrolls sideways, rather than running over.
            ScrollContainer strip = new ScrollContainer { VerticalScrollMode = ScrollContainer.ScrollMode.Disabled };
            strip.AddChild(grid);
            return strip;
        }

        /// <summary>The pencil grey a pattern's outlines are drawn in.</summary>
        static readonly Color Pencil = new("#8a8478");

        /// <summary>One reading square of a blueprint: its manner over its reading.</summary>
        static Control Square(string text)
        {
            PanelContainer square = new()
            {
                CustomMinimumSize = new Vector2(46, 36), MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            // An empty square keeps only a faint outline so the grid still reads as a grid.
            square.AddThemeStyleboxOverride("panel", text.Length > 0
                ? BenchStyle.Box(NotebookStyle.Card, NotebookStyle.CardBorder, 3, 0, 0)
                : BenchStyle.Box(Colors.Transparent, NotebookStyle.Rule, 3, 0, 0));
            // A two-line cell shows only the last word of its first line over its second line. For
            // example, "slow heat\n42" becomes "heat\n42". Any other cell is shown as it is. The
            // tooltip below keeps the full text on one line.
            string shown = text.Split('\n') is [{ } manner, { } reading] ? manner.Split(' ')[^1] + "\n" + reading : text;
            Label label = NotebookStyle.Label(shown, 11);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.ClipText = true;
            square.AddChild(label);
            square.TooltipText = text.Replace('\n', ' ');
            return square;
        }
    }
}
