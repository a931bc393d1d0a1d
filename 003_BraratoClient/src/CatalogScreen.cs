/*
 * Shows the build catalogue as a panel of three columns: a list picker on the left, the matching
 * entries as cards in the middle, and the chosen entry's settings and needs on the right.
 * Initialize must run before the panel is shown, because _Process reads the client, builder and
 * player on every visible frame. Each frame the panel resizes itself, then RefreshLists and
 * RefreshChosen compare a state string against the last one drawn, and they rebuild controls only
 * when that string changes. Clearing _listed or _chosenShown forces the next rebuild. Choosing an
 * entry, or changing one of its settings, produces a working key, and Build and SaveAsDesign act
 * on that key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
using Brarato.Core.Items;
using Brarato.Net;
using static System.FormattableString;
using Controls = Brarato.Client.Controls;

namespace Brarato.Client;

/// <summary>The catalogue as you work with it: lists down its left, what's found in the middle, the
/// chosen entry in full - what it is, what it takes, its settings - on the right. A panel over
/// the world, BuildMenu's art, not an application with a window.</summary>
public partial class CatalogScreen : PanelContainer
{
    private const float LeftWidth = 230;
    private const float PreviewHeight = 220;
    private const float SettingHeight = 30;

    /// <summary>
    /// Names of the four personal lists that follow the catalogue's categories. Entries() and
    /// Empty() switch on these exact strings, so a category with the same name would be read as the
    /// personal list.
    /// </summary>
    private const string Favourites = "Favourites";
    private const string Recent = "Recently built";
    private const string Mine = "My designs";
    private const string Bought = "Bought designs";
    /// <summary>
    /// Largest size the panel takes; on smaller viewports it shrinks to leave 16 pixels on each
    /// side.
    /// </summary>
    private static readonly Vector2 Biggest = new(1200, 640);

    private GameClient _client = null!;
    private Builder _builder = null!;
    private PlayerController _player = null!;
    private BuildMenu _menu = null!;
    private readonly CatalogFavourites _kept = new();

    private LineEdit _search = null!;
    private CheckBox _canBuildOnly = null!;
    private MarginContainer _middle = null!;
    private Label _listTitle = null!, _listNote = null!;
    private VBoxContainer _cards = null!;
    private Label _name = null!, _about = null!;
    private CatalogPreview _preview = null!;
    private VBoxContainer _settings = null!;
    private Label _weight = null!, _takesHeading = null!;
    private GridContainer _parts = null!;
    private Button _build = null!, _saveAs = null!;

    /// <summary>
    /// One tuple per list button: the list's name, its button, and the count label drawn inside the
    /// button.
    /// </summary>
    private readonly List<(string, Button, Label)> _lists = new();
    /// <summary>
    /// The cards now in the middle column with their entries, in display order; Shown and
    /// Choose(string) read from this.
    /// </summary>
    private readonly List<(CatalogEntry, PanelContainer)> _shownCards = new();

    /// <summary>
    /// The list shown when no search words are typed; ChooseList replaces it.
    /// </summary>
    private string _list = "Structure";
    /// <summary>
    /// State string of the last list rebuild. An empty value never matches a real state, so setting
    /// it to "" forces RefreshLists to rebuild.
    /// </summary>
    private string _listed = "";
    private CatalogEntry? _chosen;
    /// <summary>
    /// Catalogue key with the edited settings applied; null until a setting is changed after
    /// Choose.
    /// </summary>
    private string? _working;
    /// <summary>
    /// State string the right panel was last drawn for; "" forces a redraw.
    /// </summary>
    private string _chosenShown = "";
    /// <summary>
    /// Editable copy of the chosen entry's settings, or null when its key does not parse as a
    /// family key.
    /// </summary>
    private Dictionary<string, string>? _values;
    /// <summary>
    /// Entry whose settings controls are currently built. Keeping this apart from _chosenShown lets
    /// the right panel redraw without destroying a control the player is editing.
    /// </summary>
    private CatalogEntry? _settingsShown;
    /// <summary>
    /// True while ShowSettings builds controls, so change signals raised during filling do not
    /// write back through Change.
    /// </summary>
    private bool _filling;
    private List<CatalogEntry> _entries = new();
    /// <summary>
    /// Cache of needs per blueprint key. Nothing in this class clears it, because the totals depend
    /// on the blueprint and catalogue and not on the inventory.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<(PieceNeed Need, double Have)>> _totals = new(StringComparer.Ordinal);
    /// <summary>
    /// Cache of buildability per entry key. RefreshLists clears it on every rebuild, because the
    /// inventory is part of the list state.
    /// </summary>
    private readonly Dictionary<string, bool> _canBuild = new(StringComparer.Ordinal);

    public CatalogScreen()
    {
        Visible = false;

        // The shared frame style is duplicated so the margin overrides below apply only to this
        // panel.
        var box = (StyleBoxTexture)Look.FrameBox.Duplicate()!;
        box.ContentMarginTop = box.ContentMarginBottom = 13;
        box.ContentMarginLeft = box.ContentMarginRight = 13;
        AddThemeStyleboxOverride("panel", box);

        var outer = BenchStyle.Column(0);
        AddChild(outer);

        var header = new PanelContainer { ThemeTypeVariation = "Header", CustomMinimumSize = new Vector2(0, 44) };
        var top = BenchStyle.Row(12);
        var title = BenchStyle.Label("Build", 17, Look.BrassBright);
        title.ThemeTypeVariation = "Title";
        title.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        var lead = BenchStyle.Label(
            "Choose what to build, then point where it goes: its ghost waits there for you, or anyone, to fill.",
            13, BenchStyle.Muted);
        lead.AddThemeFontOverride("font", Look.Italic);
        lead.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        lead.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        lead.ClipText = true;
        top.AddChild(title);
        top.AddChild(lead);
        // The close button calls _player, which is set only in Initialize, so it must not be
        // pressed before then.
        var close = BenchStyle.Round("×", () => _player.CloseBuildPanels());
        close.TooltipText = "Close (" + Controls.KeyName("build") + " or Esc)";
        top.AddChild(close);
        header.AddChild(top);
        outer.AddChild(header);

        var body = BenchStyle.Row(0);
        body.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        outer.AddChild(body);
        // Left, Middle and Right assign the fields that Initialize and _Process use, such as
        // _preview and _middle, so they have to run in the constructor.
        body.AddChild(Left());
        body.AddChild(BenchStyle.Rule());
        body.AddChild(Middle());
        body.AddChild(BenchStyle.Rule());
        body.AddChild(Right());
    }

    public void Initialize(GameClient client, Builder builder, PlayerController player, BuildMenu menu,
        ChunkRenderer renderer)
    {
        _client = client;
        _builder = builder;
        _player = player;
        _menu = menu;
        _preview.Initialize(client, renderer);
        // Each blueprint the builder marks out is recorded under this player's name, and that
        // record feeds the Recent list.
        builder.MarkedOut += key => _kept.Built(_client.Name, key);
    }

    /// <summary>
    /// Clearing all three state markers makes the next visible frame rebuild the lists, redraw the
    /// chosen entry and rebuild its settings controls.
    /// </summary>
    public void Open()
    {
        Visible = true;
        _listed = "";
        _chosenShown = "";
        _settingsShown = null;
    }

    public void Close() => Visible = false;

    // ---------------------------------------------------------------- the three panels

    private MarginContainer Left()
    {
        // The left column is held at LeftWidth so the middle and right columns share the rest of
        // the width.
        var panel = Margins(12, 10);
        panel.CustomMinimumSize = new Vector2(LeftWidth, 0);
        var column = BenchStyle.Column();
        panel.AddChild(column);

        _search = BenchStyle.Field("Search the catalog");
        _search.ClearButtonEnabled = true;
        _search.TextChanged += _ => _listed = "";
        column.AddChild(_search);

        _canBuildOnly = BenchStyle.Check("Only what I can build", false, _ => _listed = "");
        column.AddChild(_canBuildOnly);

        column.AddChild(BenchStyle.Rule(false));
        var all = BenchStyle.Column(2);
        // Runs in the constructor, before Initialize, so the buttons come from the default
        // catalogue's categories, plus the four personal lists.
        foreach (var list in Lists())
        {
            // A 6-pixel gap separates the catalogue's categories from the personal lists, which
            // begin with Favourites.
            if (list == Favourites)
                all.AddChild(new Control { CustomMinimumSize = new Vector2(0, 6) });
            var name = list;
            // The loop variable is copied into name so each button's handler chooses its own list.
            var button = BenchStyle.Button(list, () => ChooseList(name), false, 14);
            button.Alignment = HorizontalAlignment.Left;
            button.CustomMinimumSize = new Vector2(0, 32);
            var count = BenchStyle.Label("", 12, BenchStyle.Faint, true);
            // The count label sits in a 38-pixel slot at the button's right edge, between 48 and
            // 10 pixels in from that edge.
            count.SetAnchorsPreset(LayoutPreset.RightWide);
            count.OffsetLeft = -48;
            count.OffsetRight = -10;
            count.HorizontalAlignment = HorizontalAlignment.Right;
            count.VerticalAlignment = VerticalAlignment.Center;
            button.AddChild(count);
            all.AddChild(button);
            _lists.Add((list, button, count));
        }
        column.AddChild(all);
        column.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });

        column.AddChild(BenchStyle.Rule(false));
        // Designing and copying are builder modes that take over from the catalogue, so the panels
        // close once either one starts.
        var design = BenchStyle.Button("Design your own", () =>
        {
            _builder.StartDesign();
            _player.CloseBuildPanels();
        }, false, 14);
        design.TooltipText = "Draw a blueprint of your own, a block or a station's part in each space.";
        column.AddChild(design);
        var copy = BenchStyle.Button("Copy something you've built", () =>
        {
            _builder.StartCopying();
            _player.CloseBuildPanels();
        }, false, 14);
        copy.TooltipText = "Aim at a laid block or a piece you've built and click: everything joined to it " +
                           "becomes a design you carry.";
        copy.AutowrapMode = design.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(copy);
        return panel;
    }

    private MarginContainer Middle()
    {
        _middle = Margins(12, 10);
        var column = BenchStyle.Column(4);
        _middle.AddChild(column);

        var header = BenchStyle.Row();
        _listTitle = BenchStyle.Label("", 16, Look.BrassBright);
        _listTitle.ThemeTypeVariation = "Title";
        _listNote = BenchStyle.Label("", 12, BenchStyle.Faint);
        _listNote.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _listNote.HorizontalAlignment = HorizontalAlignment.Right;
        _listNote.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
        header.AddChild(_listTitle);
        header.AddChild(_listNote);
        column.AddChild(header);

        _cards = BenchStyle.Column();
        column.AddChild(BenchStyle.Scroll(_cards));
        return _middle;
    }

    private MarginContainer Right()
    {
        var right = Margins(12, 10);
        right.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var column = BenchStyle.Column();
        right.AddChild(column);

        _name = BenchStyle.Label("", 18, Look.BrassBright);
        _name.ThemeTypeVariation = "Title";
        _name.ClipText = true;
        column.AddChild(_name);
        _about = BenchStyle.Label("", 13, BenchStyle.Muted, false, true);
        _about.MaxLinesVisible = 2;
        column.AddChild(_about);

        // The preview is bound to the client and renderer in Initialize and draws nothing until
        // then.
        _preview = new CatalogPreview { CustomMinimumSize = new Vector2(0, PreviewHeight) };
        column.AddChild(BenchStyle.Slate(_preview, 0));

        var detail = BenchStyle.Column(4);
        _settings = BenchStyle.Column(0);
        detail.AddChild(_settings);
        _weight = BenchStyle.Label("", 13, BenchStyle.Text, true);
        detail.AddChild(_weight);
        _takesHeading = BenchStyle.Heading("It takes, and what you carry");
        detail.AddChild(_takesHeading);
        _parts = new GridContainer { Columns = 2 };
        _parts.AddThemeConstantOverride("h_separation", 16);
        _parts.AddThemeConstantOverride("v_separation", 2);
        detail.AddChild(_parts);
        column.AddChild(BenchStyle.Scroll(detail));

        var buttons = new HFlowContainer();
        buttons.AddThemeConstantOverride("h_separation", 10);
        buttons.AddThemeConstantOverride("v_separation", 6);
        // Build and SaveAsDesign both act on Working, the chosen key with any edited settings.
        _build = BenchStyle.Button("Build", Build, primary: true, size: 15);
        _build.CustomMinimumSize = new Vector2(110, 0);
        _build.TooltipText = "Its ghost follows where you point: left-click marks it out, R turns it.";
        _saveAs = BenchStyle.Button("Save as my design", SaveAsDesign, size: 14);
        _saveAs.TooltipText = "Keep it with these settings as a blueprint you carry, to build again, sell or trade.";
        buttons.AddChild(_build);
        buttons.AddChild(_saveAs);
        buttons.AddChild(BenchStyle.Button("Close (" + Controls.KeyName("build") +
                                           " or Esc)", () => _player.CloseBuildPanels(), size: 14));
        column.AddChild(buttons);
        return right;
    }

    /// <summary>
    /// The sizes are recomputed every frame so the panel follows viewport resizes. Both refreshes
    /// return early unless their state strings have changed.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible) return;
        var view = GetViewport().GetVisibleRect().Size;
        var size = new Vector2(Math.Min(Biggest.X, view.X - 32), Math.Min(Biggest.Y, view.Y - 32));
        Size = size;
        // For example, on a 1920×1080 viewport the size is 1200×640 and the position is (360,
        // 220). On 800×600 it becomes 768×568 at (16, 16).
        Position = ((view - size) / 2).Round();
        // The middle panel takes half of what's left, never less than 280.
        var middle = size.X - 26 - LeftWidth - 4;
        _middle.CustomMinimumSize = new Vector2(Math.Max(280, middle / 2), 0);
        RefreshLists();
        RefreshChosen();
    }

    /// <summary>
    /// A new list of the shown entries in card order, copied from _shownCards at the time it is
    /// read.
    /// </summary>
    public IReadOnlyList<CatalogEntry> Shown => _shownCards.Select(c => c.Item1).ToList();

    /// <summary>How the catalogue is reading: its own three controls, set from outside.</summary>
    public void Search(string words) { _search.Text = words; _listed = ""; }
    /// <summary>
    /// The checkbox's value is part of the list state, so the next refresh applies or drops the
    /// buildable filter.
    /// </summary>
    public void OnlyBuildable(bool on) => _canBuildOnly.ButtonPressed = on;
    /// <summary>
    /// The search is cleared because any search words replace the chosen list with a search over
    /// every entry.
    /// </summary>
    public void ChooseList(string list) { _list = list; _search.Text = ""; _listed = ""; }

    /// <summary>Chooses the catalogue's entry with this exact name, the one shown; false when
    /// none is.</summary>
    public bool Choose(string name)
    {
        // Only entries whose cards are shown can be chosen here; with two entries of the same
        // name, the first card in order wins.
        var entry = _shownCards.FirstOrDefault(c => c.Item1.Name == name).Item1;
        if (entry == null) return false;
        Choose(entry);
        return true;
    }

    /// <summary>Sets one of the chosen entry's settings; false for a setting it has not or an
    /// option out of range.</summary>
    public bool Set(string setting, string value)
    {
        if (!Change(setting, value)) return false;
        // Clearing _settingsShown rebuilds the settings controls so they show a value set from
        // outside. An edit made through a control skips this, because that control already shows
        // the value.
        _settingsShown = null;
        return true;
    }

    private bool Change(string setting, string value)
    {
        // Rejects the change when the entry has no settings, its key names no family, the family
        // has no such setting, or the value is outside what the setting allows.
        if (_values == null || Family() is not { } family || family.Setting(setting) is not { } kind ||
            !kind.Allows(value))
            return false;
        _values[setting] = value;
        // The whole key is re-formatted from every current value, so Working always names the
        // edited combination. Clearing _chosenShown then redraws the preview and needs for that
        // key.
        _working = CatalogKey.Format(family, _values);
        _chosenShown = "";
        return true;
    }

    /// <summary>
    /// The edited key when there is one, otherwise the chosen entry's own key, or null when nothing
    /// is chosen.
    /// </summary>
    public string? Working => _working ?? _chosen?.Key;

    /// <summary>Goes to placing the chosen entry, as it stands.</summary>
    public void Build()
    {
        // Placing starts only when the client can resolve the key to a blueprint; otherwise the
        // press does nothing.
        if (Working is { } key && _client.FindBlueprint(key) != null)
        {
            _builder.StartPlacing(key);
            _player.CloseBuildPanels();
        }
    }

    /// <summary>Opens the save-as-a-design dialog on the chosen entry, as it stands.</summary>
    public void SaveAsDesign()
    {
        if (Working is not { } key || _client.FindBlueprint(key) is not { } blueprint) return;
        var category = blueprint.Category;
        // The category is carried into the save dialog only when it is one of the design
        // categories; any other category is passed as "".
        _menu.OpenSaveDialog(() => blueprint.Pieces, blueprint.Name,
            _client.Catalog.Families.DesignCategories.Contains(category) ? category : "");
    }

    /// <summary>Keeps/releases the chosen entry in your favourites.</summary>
    public void Favour()
    {
        if (_chosen != null) _kept.ToggleFavourite(_client.Name, _chosen.Key);
    }

    // ---------------------------------------------------------------- what it shows

    private IEnumerable<string> Lists() => _client == null
        ? BlueprintCatalog.LoadDefault().Families.Categories.Concat(new[] { Favourites, Recent, Mine, Bought })
        : _client.Catalog.Families.Categories.Concat(new[] { Favourites, Recent, Mine, Bought });

    private void RefreshLists()
    {
        var inventory = _client.Inventory;
        var words = _search.Text.Trim();
        // The state joins the list, the trimmed search words, the filter, the favourites version,
        // and each carried item's count to three decimals. A change in any of these, such as
        // picking up an item, rebuilds the middle column.
        var state = Invariant($"{_list}#{words}#{_canBuildOnly.ButtonPressed}#{_kept.Version}#") +
                    string.Join("|", inventory.Select(e => Invariant($"{e.Key}:{e.Count:0.000}")));
        if (state == _listed) return;
        _listed = state;

        // Design blueprints in the inventory are joined with the catalogue's own entries, and keys
        // the client cannot resolve are dropped.
        var owned = inventory.Where(e => BlueprintCatalog.IsDesignKey(e.Key))
            .Select(e => _client.FindBlueprint(e.Key)).OfType<Blueprint>();
        _entries = CatalogSearch.Entries(_client.Catalog, owned, _client.Name);
        // The buildability cache is emptied because the inventory may have changed since it was
        // filled.
        _canBuild.Clear();
        Func<CatalogEntry, bool>? filter = _canBuildOnly.ButtonPressed ? CanBuild : null;
        foreach (var (list, button, count) in _lists)
        {
            // Each list's count ignores the search words but honours the buildable filter.
            var found = Entries(list, "", filter);
            count.Text = found.Count > 0 ? Invariant($"{found.Count}") : "";
            // Only the current list is highlighted, and only when no search is active, because a
            // search covers every list.
            button.ThemeTypeVariation = words.Length == 0 && list == _list ? "Primary" : "";
        }
        // With search words the pool is every entry (list null); without them it is the current
        // list.
        var shown = Entries(words.Length > 0 ? null : _list, words, filter);
        _listTitle.Text = words.Length > 0 ? "Found for “" + words + "”" : _list;
        _listNote.Text = shown.Count == 0
            ? _canBuildOnly.ButtonPressed
                ? "Nothing here you can build with what you carry."
                : Empty(words.Length > 0 ? null : _list)
            : Invariant($"{shown.Count} {(shown.Count == 1 ? "entry" : "entries")}");

        foreach (var card in _cards.GetChildren()) card.QueueFree();
        _shownCards.Clear();
        foreach (var entry in shown)
        {
            var card = Card(entry);
            _cards.AddChild(card);
            _shownCards.Add((entry, card));
        }
        // The chosen entry stays chosen while its card is still shown. Otherwise the first card is
        // chosen, and when nothing is shown the previous choice is kept.
        if (_chosen == null || !shown.Contains(_chosen))
            if (shown.Count > 0) Choose(shown[0]);
        MarkChosen();
    }

    /// <summary>
    /// The message shown for an empty list; null stands for a search that found nothing, and every
    /// other name is a catalogue category.
    /// </summary>
    private static string Empty(string? list) => list switch
    {
        Favourites => "Star an entry to keep it here.",
        Recent => "What you mark out shows here.",
        Mine => "Designs you draw or copy show here.",
        Bought => "Designs you're given show here.",
        null => "Nothing found.",
        _ => "Only designs filed here, for now.",
    };

    private List<CatalogEntry> Entries(string? list, string query, Func<CatalogEntry, bool>? filter)
    {
        var player = _client.Name;
        // Favourites and Recent keep the stored order of their keys. A key that no longer resolves
        // to an entry is dropped by OfType.
        IEnumerable<CatalogEntry> pool = list switch
        {
            Favourites => _kept.Favourites(player).Select(k =>
                CatalogSearch.EntryOf(_client.Catalog, _entries, k)).OfType<CatalogEntry>(),
            Recent => _kept.Recent(player).Select(k =>
                CatalogSearch.EntryOf(_client.Catalog, _entries, k)).OfType<CatalogEntry>(),
            Mine => _entries.Where(e => e.Kind == CatalogEntryKind.Design),
            Bought => _entries.Where(e => e.Kind == CatalogEntryKind.BoughtDesign),
            null => _entries,
            _ => _entries.Where(e => e.Category == list),
        };
        // The query and the buildable filter are both applied after the pool is picked, so they
        // narrow whichever list was chosen.
        return CatalogSearch.Find(pool, query, filter: filter);
    }

    // ---------------------------------------------------------------- the cards

    private PanelContainer Card(CatalogEntry entry)
    {
        // Pass lets the card handle its own clicks while the scroll container behind it still
        // receives the events.
        var card = new PanelContainer { ThemeTypeVariation = "Card",
            CustomMinimumSize = new Vector2(0, 60), MouseFilter = Control.MouseFilterEnum.Pass };
        var row = BenchStyle.Row();
        card.AddChild(row);

        var text = BenchStyle.Column(1);
        text.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        // A bought design whose blueprint names an author shows that author after its name.
        var name = BenchStyle.Label(entry.Kind == CatalogEntryKind.BoughtDesign &&
            _client.FindBlueprint(entry.Key)?.Author is { } maker
            ? entry.Name + " (by " + maker + ")"
            : entry.Name, 15, BenchStyle.Bright);
        name.ClipText = true;
        // Entries without a description of their own get a line describing their kind instead.
        var blurb = BenchStyle.Label(entry.Description.Length > 0 ? entry.Description : KindLine(entry),
            12, BenchStyle.Muted);
        blurb.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        blurb.ClipText = true;
        text.AddChild(name);
        text.AddChild(blurb);
        row.AddChild(text);

        // The favourite, the one control outside the card's own press, kept for itself.
        var favourite = _kept.IsFavourite(_client.Name, entry.Key);
        var star = new Button { Text = favourite ? "★" : "☆", Flat = true };
        star.FocusMode = Control.FocusModeEnum.None;
        star.TooltipText = favourite ? "Take it out of your favourites" : "Keep it in your favourites";
        star.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        star.CustomMinimumSize = new Vector2(SettingHeight, SettingHeight);
        star.AddThemeFontSizeOverride("font_size", Look.Px(18));
        star.AddThemeColorOverride("font_color", favourite ? Look.BrassBright : Look.Faint);
        star.AddThemeColorOverride("font_hover_color", Look.BrassShine);
        // The star does not rebuild the card itself. The list state includes _kept.Version, so the
        // cards redraw whenever that version moves.
        star.Pressed += () => _kept.ToggleFavourite(_client.Name, entry.Key);
        row.AddChild(star);

        card.GuiInput += input =>
        {
            if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
            {
                _search.ReleaseFocus();   // typing shortcuts work again
                Choose(entry);
                // The new choice is marked at once, without waiting for the next refresh.
                MarkChosen();
                card.AcceptEvent();
            }
        };
        // Entries the carried items can't fully build stay listed, dimmed to 55% opacity.
        if (!CanBuild(entry))
        {
            card.Modulate = new Color(1, 1, 1, 0.55f);
            card.TooltipText = "What you carry won't build it all.";
        }
        return card;
    }

    private static string KindLine(CatalogEntry entry) => entry.Kind switch
    {
        CatalogEntryKind.Family => "Every setting yours to choose.",
        CatalogEntryKind.Preset => "A blueprint anyone can build.",
        _ => "A design.",
    };

    private void MarkChosen()
    {
        // Restyles every shown card by comparing it with the chosen entry.
        foreach (var (entry, card) in _shownCards)
            card.ThemeTypeVariation = entry == _chosen ? "CardChosen" : "Card";
    }

    private void Choose(CatalogEntry entry)
    {
        _chosen = entry;
        // The parsed settings are copied into a fresh dictionary, so edits made through Change
        // touch only this copy. A key that does not parse leaves the entry without settings.
        _values = CatalogKey.Parse(entry.Key, _client.Catalog.Families) is (_, var settings)
            ? new Dictionary<string, string>(settings, StringComparer.Ordinal) : null;
        _working = null;
        _chosenShown = "";
        // All three resets together make the next frame redraw the right panel and rebuild its
        // settings controls for the new entry.
        _settingsShown = null;
    }

    /// <summary>
    /// The key is parsed again on every call, so the family always follows the current choice.
    /// </summary>
    private CatalogFamily? Family() => _chosen != null &&
        CatalogKey.Parse(_chosen.Key, _client.Catalog.Families) is (var family, _) ? family : null;

    /// <summary>The right panel, as far as what's chosen is concerned: its navigation, its
    /// settings, what it takes.</summary>
    private void RefreshChosen()
    {
        // _listed is part of the state, so every list rebuild also redraws the chosen entry, for
        // example after the inventory changes.
        var state = $"{_chosen?.Key}#{_chosen?.Name}#{Working}#{_listed}";
        if (state == _chosenShown) return;
        _chosenShown = state;
        var blueprint = Working is { } key ? _client.FindBlueprint(key) : null;
        _build.Disabled = blueprint == null;
        // Saving appears only for entries that have settings, and it stays disabled until those
        // settings differ from the entry's own key.
        _saveAs.Visible = _values != null;
        _saveAs.Disabled = _working == null || _working == _chosen?.Key;

        // With no choice, or a key the client cannot resolve, the panel falls back to a prompt and
        // clears the previous entry's details.
        if (_chosen is not { } entry || blueprint == null)
        {
            _name.Text = "";
            _about.Text = "Choose something on the left.";
            _preview.Show(null, "");
            _weight.Text = "";
            _takesHeading.Visible = false;
            _settingsShown = null;
            Clear(_settings);
            Clear(_parts);
            return;
        }
        var changed = _working != null && _working != entry.Key;
        _name.Text = changed ? entry.Name + " (settings changed)" : entry.Name;
        // Once settings are changed the entry's own description may no longer fit, so the working
        // blueprint's description is shown instead.
        _about.Text = changed ? blueprint.Description :
            entry.Description.Length > 0 ? entry.Description : blueprint.Description;
        _preview.Show(blueprint, "");
        // Settings controls are rebuilt only when a different entry is chosen, so editing a value
        // does not replace the control being edited.
        if (_settingsShown != entry)
        {
            _settingsShown = entry;
            ShowSettings();
        }
        ShowNeeds(blueprint);
    }

    private void ShowSettings()
    {
        // Old rows are removed first, so an entry without settings ends with an empty settings
        // section.
        Clear(_settings);
        if (_values == null || Family() is not { } family) return;
        _filling = true;
        foreach (var kind in family.Settings)
        {
            var row = BenchStyle.Row(8);
            row.CustomMinimumSize = new Vector2(0, SettingHeight);
            var label = BenchStyle.Label(kind.Name, 13, BenchStyle.Muted);
            label.CustomMinimumSize = new Vector2(140, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(label);
            var key = kind.Key;
            if (kind.Options is { } options)
            {
                var pick = new OptionButton { FocusMode = Control.FocusModeEnum.None,
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, FitToLongestItem = false, ClipText = true };
                pick.AddThemeFontSizeOverride("font_size", Look.Px(13));
                foreach (var option in options) pick.AddItem(option.Name);
                // The option whose value matches the current setting is selected; when none
                // matches, FindIndex returns −1 and the first option is selected.
                pick.Selected = Math.Max(0, options.ToList().FindIndex(o => o.Value == _values[key]));
                pick.ItemSelected += index =>
                {
                    // The item index maps straight back to options, since the items were added in
                    // the same order.
                    if (!_filling) Change(key, options[(int)index].Value);
                };
                row.AddChild(pick);
            }
            else
            {
                // The bounds come from the setting, the step is at least 1, and rounding keeps the
                // value whole. The stored value must therefore parse as an integer.
                var number = new SpinBox
                {
                    MinValue = kind.Least, MaxValue = kind.Most, Step = Math.Max(1, kind.Step),
                    Value = int.Parse(_values[key], CultureInfo.InvariantCulture), Suffix = kind.Unit,
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Rounded = true,
                };
                number.GetLineEdit().AddThemeFontSizeOverride("font_size", Look.Px(13));
                number.ValueChanged += value =>
                {
                    // The value is rounded back to a whole number and written invariantly, so for
                    // example 12.0 becomes "12".
                    if (!_filling) Change(key, Invariant($"{(int)Math.Round(value)}"));
                };
                row.AddChild(number);
            }
            _settings.AddChild(row);
        }
        _filling = false;
    }

    private void ShowNeeds(Blueprint blueprint)
    {
        Clear(_parts);
        var items = _client.Items;
        var totals = Totals(blueprint);
        var have = Carried();
        var mass = CatalogNeeds.MassKg(_client.Catalog, blueprint, items);
        var pieces = blueprint.Pieces.Count;
        _weight.Text = Invariant($"{pieces} {(pieces == 1 ? "piece" : "pieces")}, weighing about {BenchStyle.Kg(mass)} built");
        _takesHeading.Visible = totals.Count > 0;
        // The grid has two columns, so each need adds a row: what it takes on the left and what
        // you carry on the right.
        foreach (var (need, total) in totals)
        {
            var carried = CatalogNeeds.Carried(need, have, items);
            // The 1e-6 margin stops rounding from marking an exact match as short. For example,
            // carrying 2.4999999 against a total of 2.5 is not short.
            var short_ = carried + 1e-6 < total;
            var left = BenchStyle.Label(CatalogNeeds.Describe(need, total, items),
                13, short_ ? Look.Rust : BenchStyle.Text, false, true);
            left.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            // Counted needs show a whole number carried, and others show a weight.
            var right = BenchStyle.Label(need.IsCounted ? Invariant($"you carry {carried:0}") :
                Invariant($"you carry {BenchStyle.Kg(carried)}"), 13, short_ ? Look.Rust : BenchStyle.Muted, true);
            right.HorizontalAlignment = HorizontalAlignment.Right;
            right.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            _parts.AddChild(left);
            _parts.AddChild(right);
        }
    }

    private bool CanBuild(CatalogEntry entry)
    {
        // Results are cached by entry key until the next list rebuild clears the cache.
        if (!_canBuild.TryGetValue(entry.Key, out var can))
        {
            var blueprint = _client.FindBlueprint(entry.Key);
            // An entry is buildable when its key resolves to a blueprint and the carried items
            // leave no need short.
            can = blueprint != null && CatalogNeeds.Short(Totals(blueprint), Carried(), _client.Items).Count == 0;
            _canBuild[entry.Key] = can;
        }
        return can;
    }

    private IReadOnlyList<(PieceNeed Need, double Have)> Totals(Blueprint blueprint)
    {
        if (!_totals.TryGetValue(blueprint.Key, out var totals))
        {
            totals = CatalogNeeds.Totals(_client.Catalog, blueprint, _client.Items);
            _totals[blueprint.Key] = totals;
        }
        return totals;
    }

    /// <summary>
    /// A snapshot of the inventory as key and count pairs, with counts widened to double for
    /// comparison with the needs.
    /// </summary>
    private List<(string, double)> Carried() =>
        _client.Inventory.Select(e => (e.Key, (double)e.Count)).ToList();

    private static void Clear(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            // Removing a child before freeing it takes it out of the tree at once. Without this,
            // new children added in the same frame would sit beside old ones still waiting to be
            // freed.
            node.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Applies x to the left and right margins and y to the top and bottom.
    /// </summary>
    private static MarginContainer Margins(int x, int y)
    {
        var margins = new MarginContainer();
        margins.AddThemeConstantOverride("margin_left", x);
        margins.AddThemeConstantOverride("margin_right", x);
        margins.AddThemeConstantOverride("margin_top", y);
        margins.AddThemeConstantOverride("margin_bottom", y);
        return margins;
    }
}
