/*
 * Shows a hangar tab that lists the server's traders, puts the selected trader's offers in a table
 * drawn as cards, and offers buy and sell controls with a quantity. Load fetches the traders,
 * rebuilds the picker while keeping the earlier index, then calls Fill to rebuild the offer rows.
 * Selection and quantity changes run UpdateButtons, which enables each button or disables it with
 * a reason. Trade posts the order, then refreshes Data and reloads so stock, owned counts and
 * credits update. Rows are matched back to offers through the item id stored as row metadata.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class TradersTab : HangarTab
{
	/// <summary>
	/// Trader objects from the last successful load, in the same order as the picker entries, so a
	/// picker index is also an index here.
	/// </summary>
	private JsonArray _traders = new();
	private OptionButton _trader = null!;
	private Tree _offers = null!;
	private SpinBox _qty = null!;
	private Button _buy = null!, _sell = null!;

	public override void _Ready()
	{
		(_, VBoxContainer a) = HangarScreen.SideLayout(this, 680);
		a.AddChild(UiTheme.Header("Traders"));

		_trader = new OptionButton();
		_trader.ItemSelected += _ => Fill();
		a.AddChild(_trader);

		_offers = HangarScreen.Table("Item", "Buy", "Sell", "Stock", "Owned");
		_offers.ItemSelected += UpdateButtons;
		a.AddChild(_offers);
		// Each card is built only from the row's column texts, so it shows whatever Fill wrote
		// there. The "own" badge is left out when the count is empty or zero.
		TreeCards.Over(_offers, row =>
		{
			string name = row.GetText(0);
			string? itemId = TreeCards.ItemIdByName(name);
			string category = itemId == null ? "" : HangarData.ItemCategory(itemId);
			var look = TreeCards.CategoryLook(category);
			string owned = row.GetText(4);
			return new TreeCards.Info(
				name,
				$"buy {row.GetText(1)} · sell {row.GetText(2)}",
				$"stock {row.GetText(3)}",
				itemId == null ? null : TreeCards.ItemIcon(itemId),
				look.icon,
				look.color,
				$"{name}\nTrader sells at {row.GetText(1)}, buys at {row.GetText(2)}\nStock {row.GetText(3)} · you own {owned}",
				null,
				owned is "" or "0" ? null : $"own {owned}",
				UiTheme.Violet);
		}, new Vector2(214, 74)).Empty = "This trader has no offers.";

		a.AddChild(UiTheme.SectionHeader("Trade", "buy / sell the selected item"));

		var f = UiTheme.HBox(6);
		_qty = new SpinBox { MinValue = 1, MaxValue = 9999, Value = 1 };
		_qty.ValueChanged += _ => UpdateButtons();
		_buy = UiTheme.Button("Buy", () => Trade("buy"));
		_sell = UiTheme.Button("Sell", () => Trade("sell"));
		f.AddChild(UiTheme.Label("Qty", 15));
		f.AddChild(_qty);
		f.AddChild(_buy);
		f.AddChild(_sell);
		a.AddChild(f);

		UpdateButtons();
	}

	public override void OnShown()
	{
		Load();
	}

	private async Task Load()
	{
		ApiResult r = await App.Api.Get("api/traders");
		if (!r.Ok)
		{
			return;
		}

		_traders = ApiClient.Arr(r.Data);
		// Selected is -1 when nothing is chosen, so it is raised to 0. If index 3 was selected and
		// only 2 traders come back, Min(3, 1) selects index 1.
		int keep = Mathf.Max(0, _trader.Selected);
		_trader.Clear();
		foreach (JsonNode? t in _traders)
		{
			_trader.AddItem($"{ApiClient.Str(t, "name")} ({ApiClient.Str(t, "factionId") ?? "independent"})");
		}

		if (_trader.ItemCount > 0)
		{
			_trader.Select((int)Mathf.Min(keep, _trader.ItemCount - 1));
		}

		Fill();
	}

	public override void OnDataChanged() => Fill();

	private JsonNode? Trader()
	{
		// Returns null when nothing is selected or the index falls outside the loaded array.
		return _trader.Selected < 0 || _trader.Selected >= _traders.Count ? null : _traders[_trader.Selected];
	}

	private void Fill()
	{
		HangarScreen.ClearTable(_offers);
		foreach (JsonNode? o in ApiClient.Arr(Trader(), "offers"))
		{
			string id = ApiClient.Str(o, "itemId") ?? "?";
			TreeItem row = _offers.CreateItem();
			row.SetText(0, HangarData.ItemName(id));
			row.SetText(1, ApiClient.Str(o, "buyPrice") is { } b ? $"₡{b}" : "-");
			row.SetText(2, ApiClient.Str(o, "sellPrice") is { } s ? $"₡{s}" : "-");
			// A negative or missing stock value, which defaults to -1, is shown as unlimited.
			row.SetText(3, ApiClient.Num(o, "stock", -1) < 0 ? "∞" : ApiClient.Str(o, "stock") ?? "∞");
			if (ApiClient.Str(o, "locked") == "true")
			{
				row.SetCustomColor(0, UiTheme.TextDim);
				row.SetTooltipText(0, "Locked: reputation too low");
			}

			row.SetText(4, Data.Count(id).ToString());
			// Column 0 shows the display name, so the raw item id is kept here for Offer to find
			// the matching offer.
			row.SetMetadata(0, id);
		}

		UpdateButtons();
	}

	/// <summary>The selected offer = the selected row's item.</summary>
	private JsonNode? Offer()
	{
		return ApiClient.Arr(Trader(), "offers").FirstOrDefault(o =>
			ApiClient.Str(o, "itemId") == _offers.GetSelected()?.GetMetadata(0).AsString());
	}

	private void UpdateButtons()
	{
		JsonNode? o = Offer();
		int qty = (int)_qty.Value;
		if (o == null)
		{
			UiTheme.SetEnabled(_buy, false, "Select an offer");
			UiTheme.SetEnabled(_sell, false, "Select an offer");
			return;
		}

		double price = ApiClient.Num(o, "buyPrice", -1);
		double stock = ApiClient.Num(o, "stock", -1);
		bool infinite = stock < 0;
		bool locked = ApiClient.Str(o, "locked") == "true";
		// Reasons are checked in order: reputation lock, then no buy price, then limited stock,
		// and otherwise credits.
		string buyWhy = locked
			? $"Reputation too low (needs {ApiClient.Num(o, "minReputation")}, you have {ApiClient.Num(Trader(), "reputation")})"
			: price < 0
				? "Trader does not sell this"
				: !infinite && stock < qty
					? "Not enough stock"
					: "Not enough credits";
		// With a price of 50, quantity 3 and 120 credits, 150 exceeds 120, so Buy is disabled with
		// "Not enough credits".
		UiTheme.SetEnabled(_buy,
			!locked && price >= 0 && price * qty <= Data.Credits && (infinite || stock >= qty), buyWhy);

		string item = ApiClient.Str(o, "itemId")!;
		// A sell price of 0 counts as not buying, while a buy price of 0 is still allowed.
		bool canSell = ApiClient.Num(o, "sellPrice", -1) > 0 && Data.Count(item) >= qty;
		UiTheme.SetEnabled(_sell, canSell, ApiClient.Num(o, "sellPrice", -1) <= 0 ? "Trader does not buy this" : "You don't own enough");
	}

	private async Task Trade(string verb)
	{
		string? traderId = ApiClient.Str(Trader(), "id");
		string? item = ApiClient.Str(Offer(), "itemId");
		await Busy(verb == "buy" ? _buy : _sell, async () =>
		{
			ApiResult r = await App.Api.Post($"api/traders/{traderId}/{verb}",
				new JsonObject { ["itemId"] = item, ["quantity"] = (int)_qty.Value });
			if (r.Ok)
			{
				UiToast.Show($"{(verb == "buy" ? "Bought" : "Sold")} {(int)_qty.Value}× {HangarData.ItemName(item!)}.",
					UiTheme.Green);
				// Data is refreshed before Load, so the Owned counts in Fill and the credit check
				// use the new values.
				await Data.Refresh();
				await Load();
			}
		});
	}
}
