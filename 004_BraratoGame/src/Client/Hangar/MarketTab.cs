/*
 * Builds the hangar's market tab. It fetches listings from the server into a table, lets the
 * player buy from or cancel a selected listing, and lets them list inventory items for sale. Load
 * keeps the raw listing JSON and writes one row per listing, storing the listing id as row
 * metadata; Sel uses that id to find the selected row's JSON again. Every selection or quantity
 * change goes through UpdateButtons, which gates the three action buttons and then redraws both
 * price sparklines. Each action calls the API, then refreshes player data and reloads the
 * listings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// The player market: a filterable table of listings with buy and cancel actions,
/// and a form for listing inventory items for sale, each with its 24-h price trend.
/// </summary>
public partial class MarketTab : HangarTab
{
    private TreeCards _mc;
    private Sparkline _buySpark;
    private Sparkline _sellSpark;
    private Label _buyInfo;
    private Label _sellInfo;
    private Tree _list;
    private OptionButton _sellItem;
    private SpinBox _sellQty;
    private SpinBox _sellPrice;
    private SpinBox _buyQty;
    private Button _buy;
    private Button _create;
    private Button _cancel;
    private LineEdit _filter;
    /// <summary>
    /// Starts as an empty array so Sel and UpdateButtons find nothing, rather than failing, before
    /// the first Load completes.
    /// </summary>
    private JsonArray _listings = new();

    public override void _Ready()
    {
        (_, var side) = HangarScreen.SideLayout(this, 720);
        side.AddChild(UiTheme.Header("Market"));

        var line = UiTheme.HBox(6);
        _filter = new LineEdit { PlaceholderText = "Filter by item id (exact) — empty = all", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        line.AddChild(_filter);
        // The returned task is discarded, so a search does not block the UI.
        line.AddChild(UiTheme.Button("Search", () => Load()));
        side.AddChild(line);

        _list = HangarScreen.Table(new[] { "Item", "Qty", "Price/unit", "Seller" });
        _list.ItemSelected += UpdateButtons;
        side.AddChild(_list);
        // A card view over the same table rows, built by ListingCard; its toggle sits in the
        // filter line.
        _mc = TreeCards.Over(_list, ListingCard, new Vector2(262, 74));
        _mc.Empty = "No listings match. Clear the filter and press Search.";
        line.AddChild(_mc.ViewToggle());
        side.AddChild(UiTheme.SectionHeader("Buy", "selected listing"));
        var buy = UiTheme.HBox(6);
        _buyQty = new SpinBox { MinValue = 1, MaxValue = 100000, Value = 1 };
        _buyQty.ValueChanged += _ => UpdateButtons();
        _buy = UiTheme.Button("Buy", () => Buy());
        _cancel = UiTheme.Button("Cancel my listing", () => Cancel());
        buy.AddChild(UiTheme.Label("Qty", 15));
        buy.AddChild(_buyQty);
        buy.AddChild(_buy);
        buy.AddChild(_cancel);
        side.AddChild(buy);
        side.AddChild(PriceRow(out _buySpark, out _buyInfo));

        side.AddChild(new HSeparator());
        side.AddChild(UiTheme.SectionHeader("Sell", "items stay in escrow until sold or cancelled"));
        var sell = UiTheme.HBox(6);
        _sellItem = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _sellItem.ItemSelected += _ => UpdateButtons();
        _sellQty = new SpinBox { MinValue = 1, MaxValue = 100000, Value = 1 };
        _sellPrice = new SpinBox { MinValue = 1, MaxValue = 10_000_000, Value = 100, Prefix = "₡" };
        _sellQty.ValueChanged += _ => UpdateButtons();
        _create = UiTheme.Button("List", () => Create());
        sell.AddChild(_sellItem);
        sell.AddChild(_sellQty);
        sell.AddChild(_sellPrice);
        sell.AddChild(_create);
        side.AddChild(sell);
        side.AddChild(PriceRow(out _sellSpark, out _sellInfo));
        PriceHistory.Updated += OnPrices;
        // The event is static, so the handler is removed when this node leaves the tree and never
        // runs on a freed tab.
        TreeExiting += () => PriceHistory.Updated -= OnPrices;
    }

    private TreeCards.Info ListingCard(TreeItem row)
    {
        // Cards are rebuilt from the row's cell text, not the JSON, so they depend on the text
        // Load writes.
        string name = row.GetText(0), seller = row.GetText(3);
        string itemId = TreeCards.ItemIdByName(name);
        var (glyph, col) = TreeCards.CategoryLook(itemId == null ? "" : HangarData.ItemCategory(itemId));
        long baseValue = itemId == null ? 0 : HangarData.ItemValue(itemId);
        // Strips the currency sign and separators before parsing, e.g. "₡1,250" with base 500
        // gives 100*1250/500 = 250, shown as " · 250% OF BASE". Integer division truncates.
        // Results above 999 are capped in the text, and a zero base or unparsable price shows
        // nothing.
        string pct = baseValue > 0 && long.TryParse(row.GetText(2).TrimStart('₡').Replace(".", "").Replace(",", ""), out long price)
            ? 100 * price / baseValue > 999 ? " · >999% OF BASE" : $" · {100 * price / baseValue}% OF BASE"
            : "";
        // "you" is the marker Load writes for the player's own listings.
        bool own = seller == "you";
        return new TreeCards.Info(name, $"×{row.GetText(1)} · {(own ? Loc.T("your listing") : seller)}{pct}",
            Loc.F("{0} / unit", row.GetText(2)),
            itemId == null ? null : TreeCards.ItemIcon(itemId),
            glyph, col, $"{name} ×{row.GetText(1)}\nPrice {row.GetText(2)} per unit (base ₡{baseValue:N0})\nSeller: {seller}"
                + (own ? "\nYour items are held in escrow until sold or cancelled." : ""),
            Badge: own ? "ESCROW" : null, BadgeColor: UiTheme.Amber,
            Spark: itemId == null ? null : PriceHistory.Get(App.Api, itemId));
    }

    private static HBoxContainer PriceRow(out Sparkline spark, out Label info)
    {
        var row = UiTheme.HBox(10);
        row.AddChild(UiTheme.Data(Loc.T("Market price · 24 h"), 11, UiTheme.TextDim));
        spark = new Sparkline { CustomMinimumSize = new Vector2(150, 30), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        row.AddChild(spark);
        info = UiTheme.Data("", 11, UiTheme.Cyan);
        info.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(info);
        return row;
    }

    private void OnPrices(string itemId)
    {
        // Price updates can arrive after the node is freed, so a stale callback is ignored.
        if (!GodotObject.IsInstanceValid(this)) return;
        // Forces the cards to rebuild so they pick up the new sparkline data.
        _mc.Invalidate();
        UpdatePrices();
    }

    /// <summary>Plot the 24-h range of both selected items: the listing being bought and the item about to be listed.</summary>
    private void UpdatePrices()
    {
        PlotPrice(ApiClient.Str(Sel(), "itemId"), _buySpark, _buyInfo);
        PlotPrice(_sellItem.Selected >= 0 ? _sellItem.GetItemMetadata(_sellItem.Selected).AsString() : null, _sellSpark, _sellInfo);
    }

    /// <summary>Plot one item's 24-h price range (see <see cref="UpdatePrices"/>).</summary>
    private void PlotPrice(string item, Sparkline s, Label l)
    {
        var h = item == null ? null : PriceHistory.Get(App.Api, item);
        // Hides the whole row built by PriceRow, including its caption, when no item is chosen.
        s.GetParent<Control>().Visible = item != null;
        if (h != null)
        {
            s.Set(h);
            l.Text = h.Summary;
        }
        else
        {
            // While no history is loaded yet, the sparkline is cleared with empty series. The
            // label shows "…" if an item is chosen and stays blank if none is.
            s.Set(new PriceHistory.Data(System.Array.Empty<float?>(), System.Array.Empty<float?>(), System.Array.Empty<float?>(), null, null, null, null, 0));
            l.Text = item == null ? "" : "…";
        }
    }

    /// <summary>Jump from the inventory - named item and quantity already in the form.</summary>
    public void Prefill(string itemId, int qty)
    {
        // Selects each entry whose metadata matches, so if none matches the earlier selection
        // stays while quantity and price are still overwritten.
        for (int i = 0; i < _sellItem.ItemCount; i++)
            if (_sellItem.GetItemMetadata(i).AsString() == itemId)
                _sellItem.Select(i);
        _sellQty.Value = qty;
        // Defaults the asking price to the item's base value, kept at 1 or more to match the
        // SpinBox minimum.
        _sellPrice.Value = Math.Max(1, HangarData.ItemValue(itemId));
        UpdateButtons();
    }

    public override void OnShown() => _ = Load();

    public override void OnDataChanged()
    {
        // Remembers the chosen item id so it stays selected after the rebuild if it is still in
        // the inventory; entries are sorted by display name and carry the item id as metadata.
        var keep = _sellItem.Selected >= 0 ? _sellItem.GetItemMetadata(_sellItem.Selected).AsString() : null;
        _sellItem.Clear();
        foreach (var (itemId, qty) in Data.Inventory.OrderBy(kv => HangarData.ItemName(kv.Key)))
        {
            _sellItem.AddItem($"{HangarData.ItemName(itemId)} ({qty})");
            _sellItem.SetItemMetadata(_sellItem.ItemCount - 1, itemId);
            if (itemId == keep) _sellItem.Select(_sellItem.ItemCount - 1);
        }

        UpdateButtons();
    }

    private async Task Load()
    {
        string filter = _filter.Text.Trim();
        // The filter must be an exact item id and is URL-escaped; an empty filter requests every
        // listing.
        var r = await App.Api.Get("api/market/listings" + (filter.Length > 0 ? "?itemId=" + Uri.EscapeDataString(filter) : ""));
        // On failure the previous table and _listings are left as they were.
        if (!r.Ok) return;
        _listings = ApiClient.Arr(r.Data);

        // Rebuilding the rows drops the selection, so the UpdateButtons call at the end disables
        // Buy and Cancel until a row is picked again.
        HangarScreen.ClearTable(_list);
        foreach (var l in _listings)
        {
            var row = _list.CreateItem();
            string itemId = ApiClient.Str(l, "itemId") ?? "?";
            row.SetText(0, HangarData.ItemName(itemId));
            row.SetText(1, ApiClient.Str(l, "quantity") ?? "?");
            row.SetText(2, "₡" + ApiClient.Str(l, "pricePerUnit"));
            bool own = ApiClient.Str(l, "sellerId") == Data.PlayerId;
            row.SetText(3, own ? "you" : "pilot");
            row.SetCustomColor(3, own ? UiTheme.Cyan : UiTheme.TextDim);
            row.SetMetadata(0, ApiClient.Str(l, "id") ?? "");
        }

        UpdateButtons();
    }

    /// <summary>
    /// Returns null when no row is selected or no listing has the selected id.
    /// </summary>
    private JsonNode Sel() => _listings.FirstOrDefault(l => ApiClient.Str(l, "id") == _list.GetSelected()?.GetMetadata(0).AsString());

    private void UpdateButtons()
    {
        // Returns early until _Ready has created the buy button, because handlers wired earlier in
        // _Ready can fire first.
        if (_buy == null) return;
        var sel = Sel();
        bool own = sel != null && ApiClient.Str(sel, "sellerId") == Data.PlayerId;
        // For example, price 120 and quantity 3 cost 360, which must not exceed the player's
        // credits. The reason text reports the first failing check in the order: no selection, own
        // listing, credits, listing quantity.
        double cost = ApiClient.Num(sel, "pricePerUnit") * _buyQty.Value;
        UiTheme.SetEnabled(_buy, sel != null && !own && cost <= Data.Credits && _buyQty.Value <= ApiClient.Num(sel, "quantity"),
            sel == null ? "Select a listing" : own ? "This is your listing" : cost > Data.Credits ? "Not enough credits" : "Quantity exceeds listing");
        UiTheme.SetEnabled(_cancel, own, "Select one of your listings");

        string item = _sellItem.Selected >= 0 ? _sellItem.GetItemMetadata(_sellItem.Selected).AsString() : null;
        // Only the inventory count is checked against the quantity; the price is not validated
        // here.
        UiTheme.SetEnabled(_create, item != null && Data.Count(item) >= _sellQty.Value,
            item == null ? "Select an item" : "Not enough items");
        UpdatePrices();
    }

    private async Task Buy()
    {
        // The listing id is captured before any await, so changing the selection mid-request does
        // not change the target.
        string id = ApiClient.Str(Sel(), "id");
        await Busy(_buy, async () =>
        {
            var r = await App.Api.Post($"api/market/listings/{id}/buy", new JsonObject { ["quantity"] = (int)_buyQty.Value });
            if (!r.Ok) return;
            UiToast.Show("Purchase complete.", UiTheme.Green);
            // Player data is refreshed before Load, so the credits and inventory checks in
            // UpdateButtons see the new balances.
            await Data.Refresh();
            await Load();
        });
    }

    private async Task Cancel()
    {
        string id = ApiClient.Str(Sel(), "id");
        await Busy(_cancel, async () =>
        {
            var r = await App.Api.Delete($"api/market/listings/{id}");
            if (!r.Ok) return;
            await Data.Refresh();
            await Load();
        });
    }

    private async Task Create()
    {
        // Reads the selected entry directly; this relies on List being enabled only while an item
        // is selected.
        string item = _sellItem.GetItemMetadata(_sellItem.Selected).AsString();
        await Busy(_create, async () =>
        {
            var body = new JsonObject
            {
                ["itemId"] = item,
                ["quantity"] = (int)_sellQty.Value,
                ["pricePerUnit"] = (long)_sellPrice.Value,
            };
            var r = await App.Api.Post("api/market/listings", body);
            if (!r.Ok) return;
            UiToast.Show("Listing created.", UiTheme.Green);
            await Data.Refresh();
            await Load();
        });
    }
}
