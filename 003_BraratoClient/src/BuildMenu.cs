/*
 * The build layer in Godot: a catalog screen, a panel for one open build site, a dialog that saves
 * a list of pieces under a name and category, and a help bar for the builder's current mode.
 * Initialize must run before _Ready, because _Ready reads the client's design categories and the
 * buttons call into the client and player. _Process runs every frame. It refreshes the site panel
 * from the client's BuildSites and closes it when the site is gone, centres the save dialog, and
 * rebuilds the help bar only when its text changes. The save dialog keeps a pieces callback and an
 * after-save callback, which Save uses once and then resets.
 */
using System.Linq;
using Brarato.Core;
using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
using Brarato.Net;
using Godot;
using Math = System.Math;

namespace Brarato.Client;

/// <summary>The build layer: the catalog screen, the panel of an open build site, the dialog that saves a design and the help bar of the current build mode.</summary>
public partial class BuildMenu : ThemedLayer
{
    /// <summary>
    /// Widest a help line may run before the bar wraps; a narrower screen lowers this to the view
    /// width minus 64.
    /// </summary>
    const float BarWidth = 1100f;
    /// <summary>
    /// Plans with more pieces than this are summed up in ShowSite rather than listed piece by
    /// piece.
    /// </summary>
    const int ListedPieces = 12; // a plan this long runs off the screen without it

    public bool MenuOpen => _catalog.Visible;
    public CatalogScreen Catalog => _catalog;

    public bool SiteOpen => _site.Visible;
    public bool SaveOpen => _save.Visible;
    /// <summary>
    /// Id of the site whose panel is shown; null once CloseAll runs.
    /// </summary>
    public int? OpenSite { get; private set; }

    GameClient _client = null!;
    Builder _builder = null!;
    PlayerController _player = null!;

    readonly CatalogScreen _catalog = new();
    PanelContainer _site = null!;
    Label _siteTitle = null!, _siteText = null!;
    Button _takeDown = null!;
    PanelContainer _barPlaque = null!;
    RichTextLabel _bar = null!;
    /// <summary>
    /// Last text put in the bar, so it is measured and laid out again only when the text changes;
    /// empty means no build mode.
    /// </summary>
    string _barShown = "";
    PanelContainer _save = null!;
    LineEdit _name = null!;
    OptionButton _category = null!;
    /// <summary>
    /// Added as the last category item, so it is the fallback when a name matches no item; Save
    /// sends it as an empty string.
    /// </summary>
    const string NoCategory = "None (My designs only)";

    /// <summary>
    /// Read only when Save runs, so the pieces are taken at that moment; reset to an empty list
    /// after each save.
    /// </summary>
    System.Func<System.Collections.Generic.IReadOnlyList<BlueprintPiece>> _saving = () => [];
    /// <summary>
    /// Run after the design is sent, then cleared.
    /// </summary>
    System.Action? _saved;

    /// <summary>
    /// Must be called before the node enters the tree, since _Ready reads _client.Catalog.
    /// </summary>
    public void Initialize(GameClient client, Builder builder, PlayerController player, ChunkRenderer renderer)
    {
        _client = client; _builder = builder; _player = player;
        _catalog.Initialize(client, builder, player, this, renderer);
    }

    public void OpenMenu()
    {
        _catalog.Open();
    }

    public void OpenSitePanel(int site)
    {
        // Only sets the id and shows the panel; _Process fills it the next frame, or closes it if
        // BuildSites has no entry for that id.
        OpenSite = site;
        _site.Visible = true;
    }

    /// <summary>Ask for a name for <paramref name="pieces"/> and file them under <paramref name="category"/> (one that is not listed files them under NoCategory).</summary>
    public void OpenSaveDialog(System.Func<System.Collections.Generic.IReadOnlyList<BlueprintPiece>> pieces, string name, string category, System.Action? saved = null)
    {
        _saving = pieces;
        _saved = saved;
        _save.Visible = true;
        _name.Text = name;
        // Picks the first item whose text equals category exactly; if none does, DefaultIfEmpty
        // gives ItemCount - 1, the NoCategory item. With "Houses", "Walls" and NoCategory listed,
        // "" selects index 2.
        _category.Selected = Enumerable.Range(0, _category.ItemCount)
            .Where(i => _category.GetItemText(i) == category)
            .DefaultIfEmpty(_category.ItemCount - 1)
            .First();
        // Selecting all lets typing replace the suggested name; the mouse is freed so the dialog
        // can be used.
        _name.GrabFocus();
        _name.SelectAll();
        _player.CaptureMouse(false);
    }

    /// <summary>
    /// Saves the builder's current design, then clears it and stops the builder; Cancel leaves the
    /// design as it is.
    /// </summary>
    public void OpenSaveDialog() =>
        OpenSaveDialog(() => _builder.DesignPieces(), "", "",
        () =>
        {
            _builder.ClearDesign();
            _builder.Stop();
        });

    /// <summary>
    /// Fills the fields and saves without showing the dialog, using whatever pieces and after-save
    /// callbacks are stored at that moment.
    /// </summary>
    public void DemoSave(string name, string category)
    {
        _name.Text = name;
        _category.Selected = Enumerable.Range(0, _category.ItemCount)
            .Where(i => _category.GetItemText(i) == category)
            .DefaultIfEmpty(_category.ItemCount - 1)
            .First();
        Save();
    }

    /// <summary>
    /// Hides all three panels; mouse capture is left unchanged, and the help bar keeps following
    /// the builder's mode.
    /// </summary>
    public void CloseAll()
    {
        _catalog.Close();
        _site.Visible = false;
        _save.Visible = false;
        OpenSite = null;
    }

    public override void _Ready()
    {
        // Added first, so the site panel, help bar and save window added later draw above it.
        AddChild(_catalog);

        // the site panel: what it needs and what of it is already filled, over the catalog screen
        _site = new PanelContainer { ThemeTypeVariation = "Card" };
        var siteBox = new VBoxContainer();
        siteBox.AddThemeConstantOverride("separation", 8);
        _site.AddChild(siteBox);
        _siteTitle = Ui.Title("");
        _siteText = Ui.Label(15);
        siteBox.AddChild(_siteTitle);
        siteBox.AddChild(new EngravedRule());
        siteBox.AddChild(_siteText);
        siteBox.AddChild(Ui.Button("Put in everything I carry that it needs", () =>
        {
            // Puts in carried items for the open site; the panel stays open to show the new
            // progress.
            if (OpenSite is int s)
                _client.BuildAction(s, BuildCommand.Take);
        }, 16));
        _takeDown = Ui.Button("Take it down (you get back what went into unfinished pieces)", () =>
        {
            if (OpenSite is int s)
            {
                _client.BuildAction(s, BuildCommand.Remove);
                // Panels are closed through the player once the site is taken down.
                _player.CloseBuildPanels();
            }
        }, 16);
        siteBox.AddChild(_takeDown);
        var hint = Ui.Label(14, "Or hold a material or part and right-click the ghost piece it goes in.");
        hint.ThemeTypeVariation = "Faint";
        siteBox.AddChild(hint);
        siteBox.AddChild(Ui.Button($"Close ({Controls.KeyName("interact")} or Esc)", () => _player.CloseBuildPanels(), 16));
        AddChild(_site);

        // the help of the current build mode (the status bar)
        _barPlaque = new PanelContainer { ThemeTypeVariation = "Plaque", MouseFilter = MouseFilterEnum.Ignore };
        _bar = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            AutowrapMode = TextServer.AutowrapMode.Off,
            ScrollActive = false,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _bar.AddThemeFontOverride("normal_font", Look.Body);
        _bar.AddThemeFontSizeOverride("normal_font_size", Look.Px(16));
        _bar.AddThemeColorOverride("default_color", Look.BrassText);
        _barPlaque.AddChild(_bar);
        AddChild(_barPlaque);

        // the save dialog: a name, and a category to file it under
        var (window, box) = Ui.Window(10);
        _save = window;
        box.AddChild(Ui.Nameplate("Name your blueprint"));
        _name = new LineEdit { PlaceholderText = "Stone hut", MaxLength = 40, CustomMinimumSize = new Vector2(320, 0) };
        _name.AddThemeFontSizeOverride("font_size", Look.Px(15));
        _name.TextSubmitted += _ => Save();
        box.AddChild(_name);
        var categoryRow = new HBoxContainer();
        categoryRow.AddThemeConstantOverride("separation", 10);
        var categoryLabel = Ui.Label(15, "File it under");
        categoryLabel.ThemeTypeVariation = "Muted";
        categoryLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        categoryRow.AddChild(categoryLabel);
        _category = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _category.AddThemeFontSizeOverride("font_size", Look.Px(15));
        // Categories go in catalog order with NoCategory appended last, which the fallback index
        // in OpenSaveDialog relies on.
        foreach (var category in _client.Catalog.Families.DesignCategories)
            _category.AddItem(category);
        _category.AddItem(NoCategory);
        categoryRow.AddChild(_category);
        box.AddChild(categoryRow);
        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        var doSave = Ui.Button("Save it as a blueprint you carry", Save, 16);
        doSave.ThemeTypeVariation = "Primary";
        buttons.AddChild(doSave);
        buttons.AddChild(Ui.Button("Cancel", () =>
        {
            _save.Visible = false;
            // The mouse is captured again only if the catalog is not still open.
            _player.CaptureMouse(!_catalog.Visible);
        }, 16));
        box.AddChild(buttons);
        AddChild(_save);

        // Everything starts hidden with no open site.
        CloseAll();
    }

    public override void _Process(double delta)
    {
        var view = GetViewport().GetVisibleRect().Size;
        // The panel is rebuilt each frame from the latest entry, so progress sent by the server
        // shows at once; if the id has left BuildSites, the player closes the panels.
        if (_site.Visible && OpenSite is int site && _client.BuildSites.TryGetValue(site, out var info))
        {
            ShowSite(info);
            _site.ResetSize();
            // ResetSize first so Size matches the new text; the panel sits 40 px from the left and
            // is centred vertically.
            _site.Position = new Vector2(40, (view.Y - _site.Size.Y) / 2);
        }
        else if (_site.Visible)
            _player.CloseBuildPanels();

        if (_save.Visible)
        {
            _save.ResetSize();
            _save.Position = (view - _save.Size) / 2;
        }

        // the help of the build mode, if there is one
        var help = _builder.Mode switch
        {
            BuildMode.Placing => PlacingHelp(),
            BuildMode.Designing => DesignHelp(),
            BuildMode.Copying => CopyingHelp(),
            _ => ""
        };
        if (help != _barShown)
        {
            _barShown = help;
            _bar.Text = help;
            // lines that fit stay as they are; if any is wider than the bar may be, it wraps at that width
            var widest = Math.Min(BarWidth, view.X - 64);
            var fontSize = _bar.GetThemeFontSize("normal_font_size");
            // GetParsedText drops the BBCode, so only visible text is measured, one line at a
            // time.
            var long_ = _bar.GetParsedText().Split('\n').Any(line =>
                Look.Body.GetStringSize(line, fontSize: fontSize).X > widest);
            _bar.AutowrapMode = long_ ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
            // Wrapping needs a fixed width; 0 lets FitContent size the bar to its text.
            _bar.CustomMinimumSize = new Vector2(long_ ? widest : 0, 0);
        }

        // No build mode gives empty help, which hides the plaque.
        _barPlaque.Visible = help.Length > 0;
        if (_barPlaque.Visible)
            _barPlaque.ResetSize();
        // Centred horizontally, at y 175 when the readout preference is on, else 20.
        _barPlaque.Position = new Vector2((view.X - _barPlaque.Size.X) / 2, Preferences.Current.ShowReadout ? 175 : 20);
    }

    string PlacingHelp() =>
        Escape($"Placing {_builder.Blueprint}.")
        + "\nLeft-click: set it out here.   R: turn it a quarter.   Esc: stop.";

    /// <summary>
    /// With a copied selection it shows the piece count and the Enter hint; otherwise the builder's
    /// refusal text, or the default prompt when there is none.
    /// </summary>
    string CopyingHelp() =>
        (_builder.Copied is { } copied
            ? Escape($"Copying ({copied.Pieces.Count} pieces marked out).") + "   Enter: save it as a blueprint."
            : Escape(_builder.CopyRefusal ?? "Copying: mark out what stands.") )
        + "\nLeft-click: mark a corner, then the other.   Esc: stop.";

    /// <summary>A piece of the palette, brackets round the chosen one.</summary>
    string PaletteLabel(PieceType piece, int index) =>
        index == _builder.PaletteIndex ? $"[b]{Escape("[" + piece.Name + "]")}[/b]" : Escape(piece.Name);

    string DesignHelp()
    {
        // Select passes each piece with its index, so PaletteLabel can bracket and bold the chosen
        // one.
        var palette = string.Join("   ", _builder.Palette.Select(PaletteLabel));
        return Escape($"Designing ({_builder.Design.Count} pieces):") + "   " + palette
            + "\nLeft-click: add the chosen piece.   Right-click: take one away.   Enter: save it.   Backspace: clear it.   Esc: stop (the design is kept until you save or clear it).";
    }

    /// <summary>Keeps square brackets in <paramref name="text"/> from being read as BBCode tags.</summary>
    static string Escape(string text) =>
        text.Replace("[", "\u0001").Replace("]", "[rb]").Replace("\u0001", "[lb]");

    void Save()
    {
        // Selected is -1 when nothing is chosen, which counts as NoCategory; NoCategory is then
        // sent as "".
        var choice = _category.Selected >= 0 ? _category.GetItemText(_category.Selected) : NoCategory;
        // The name is trimmed, and the pieces are read now through the stored callback.
        _client.SaveDesign(_name.Text.Trim(), _saving(),
            choice == NoCategory ? "" : choice);
        _save.Visible = false;
        _saved?.Invoke();
        // Reset so a later DemoSave or dialog does not reuse this design or run its callback
        // again.
        _saving = () => [];
        _saved = null;
        _player.CaptureMouse(!_catalog.Visible);
    }

    /// <summary>What a blueprint takes in all, each need with how much of it you carry.</summary>
    public static string Needs(GameClient client, Blueprint blueprint) =>
        string.Join(", ", Described(client, CatalogNeeds.Totals(client.Catalog, blueprint, client.Items)));

    /// <summary>
    /// Each need is written with invariant culture as its description plus how much is carried,
    /// "0.#" showing 2.5 as "2.5" and 3 as "3".
    /// </summary>
    static System.Collections.Generic.IEnumerable<string> Described(GameClient client, System.Collections.Generic.IEnumerable<(PieceNeed, double)> needs)
    {
        // The inventory is turned into doubles once, before the per-need loop.
        var carried = client.Inventory.Select(e => (e.Item1, (double)e.Item2)).ToList();
        return needs.Select(t => System.FormattableString.Invariant(
            $"{CatalogNeeds.Describe(t.Item1, t.Item2, client.Items)} (you have {CatalogNeeds.Carried(t.Item1, carried, client.Items):0.#})"));
    }

    void ShowSite(BuildSiteMessage site)
    {
        var blueprint = _client.FindBlueprint(site.Blueprint);
        // An unknown blueprint leaves the text from the last frame in place.
        if (blueprint == null)
            return;
        _siteTitle.Text = $"{blueprint.Name}, marked out by {site.Owner}";
        var types = _builder.Types(blueprint);
        var parts = new System.Collections.Generic.List<string>();
        if (site.Waiting)
            parts.Add("Waiting for what it stands on.");
        // Summary mode for long plans or plans with piece entries: a filled count and the lacking
        // amounts added up.
        if (blueprint.Pieces.Count > ListedPieces || blueprint.HasPieceEntries)
        {
            // A piece counts as filled when its progress reaches 1.
            var filled = Enumerable.Range(0, blueprint.Pieces.Count).Count(i => _builder.Progress(site, i) >= 1f);
            parts.Add(System.FormattableString.Invariant(
                $"{filled} of {blueprint.Pieces.Count} pieces filled{(blueprint.HasPieceEntries ? "; its pieces are set once every one is in." : ".")}"));
            var lacking = new System.Collections.Generic.List<(PieceNeed, double)>();
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                for (int n = 0; n < types[i].Needs.Count; n++)
                {
                    var need = types[i].Needs[n];
                    // Filled may be shorter than the plan or a piece's needs; anything missing
                    // counts as 0.
                    var have = i < site.Filled.Count && n < site.Filled[i].Count ? site.Filled[i][n] : 0f;
                    // The 1e-6 margin ignores float leftovers; a need of 5 with 3 put in adds 2 to
                    // what is lacking.
                    if (need.Amount - have > 1e-6)
                        lacking.Add((need, need.Amount - have));
                }
            }
            if (lacking.Count > 0)
            {
                parts.Add("It still needs:");
                // CatalogNeeds.AddUp combines the lacking entries, and each line is indented two
                // spaces under the heading.
                parts.AddRange(Described(_client, CatalogNeeds.AddUp(lacking)).Select(line => "  " + line));
            }
        }
        else
        {
            for (int i = 0; i < blueprint.Pieces.Count; i++)
            {
                var type = types[i];
                var needs = type.Needs.Select((need, n) =>
                {
                    var have = i < site.Filled.Count && n < site.Filled[i].Count ? site.Filled[i][n] : 0f;
                    // A counted need is shown with Count set to its whole amount, and what is in
                    // is printed without decimals: an amount of 3 with 1 put in reads "1 of …".
                    var shown = need.IsCounted ? need with { Count = (int)need.Amount } : need;
                    return need.IsCounted
                        ? System.FormattableString.Invariant($"{have:0} of {shown.Describe(_client.Items)}")
                        : System.FormattableString.Invariant($"{have:0.#} of {shown.Describe(_client.Items)}");
                });
                // A finished piece reads "done"; otherwise its needs are joined with semicolons.
                var state = _builder.Progress(site, i) >= 1f ? "done" : string.Join("; ", needs);
                parts.Add($"{type.Name}: {state}");
            }
        }
        _siteText.Text = string.Join('\n', parts);
        // Only the owner, with the name compared ignoring case, sees the take-down button.
        _takeDown.Visible = string.Equals(site.Owner, _client.Name, System.StringComparison.OrdinalIgnoreCase);
    }
}
