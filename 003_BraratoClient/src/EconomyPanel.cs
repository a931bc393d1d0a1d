using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The world's keeping places: orders, payments, and balances as the block remembers
/// them. Read, never invented — every figure is the server's account.
///
/// Two rooms share this window. The old wall at the spawn road is just a box — grams
/// in and out, nothing more. The colony market (the rebuild) adds an open book: bids
/// and asks on a named stall, standing orders offline members come back to, and a
/// ledger.
/// </summary>
public partial class EconomyPanel : ThemedLayer
{
    private const int BookLines = 6;

    private GameClient _client = null!;
    private PanelContainer _panel = null!;
    private Nameplate _title = null!;
    private Label _balance = null!;
    // How the two columns sit: side by side at the market stall, stacked at the box.
    private BoxContainer _sides = null!;
    private Label _stall = null!;
    private Label _traded = null!;
    private GridContainer _bids = null!;
    private GridContainer _asks = null!;
    private Label _ledger = null!;
    private VBoxContainer _boxRows = null!;
    private VBoxContainer _marketRows = null!;
    private VBoxContainer _myOrders = null!;
    private LineEdit _payName = null!;
    private LineEdit _payGrams = null!;
    private LineEdit _orderKg = null!;
    private LineEdit _orderPrice = null!;
    private string _ordersShown = "";
    private string _bookShown = "";

    /// <summary>
    /// Open means exactly that the server has sent an economy view. _Process shows or hides the
    /// panel by the same test.
    /// </summary>
    public bool IsOpen => _client.Economy is not null;

    public void Initialize(GameClient client) => _client = client;

    public override void _Ready()
    {
        _panel = new PanelContainer { Visible = false, ThemeTypeVariation = "Frame" };
        AddChild(_panel);
        var root = new VBoxContainer();
        // A touch more air, so the table can be a window to look at without losing the thread.
        root.AddThemeConstantOverride("separation", 8);
        _panel.AddChild(root);

        _title = Ui.Nameplate("Deposit box", 22);
        root.AddChild(_title);
        var balanceRow = new HBoxContainer();
        balanceRow.AddThemeConstantOverride("separation", 12);
        var balanceName = Text(16, "Your Block-13 on the ledger", "Muted");
        balanceName.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        balanceRow.AddChild(balanceName);
        _balance = Text(17, "", "Reading");
        _balance.AddThemeColorOverride("font_color", Look.Bright);
        balanceRow.AddChild(_balance);
        root.AddChild(balanceRow);
        root.AddChild(new EngravedRule());

        // The box or the stall's book and order ticket on the left; paying and the
        // ledger on the right.
        _sides = new BoxContainer();
        _sides.AddThemeConstantOverride("separation", 22);
        root.AddChild(_sides);

        var account = new VBoxContainer { CustomMinimumSize = new Vector2(470, 0) };
        account.AddThemeConstantOverride("separation", 8);
        _sides.AddChild(account);

        var market = new VBoxContainer { CustomMinimumSize = new Vector2(340, 0) };
        market.AddThemeConstantOverride("separation", 8);
        _sides.AddChild(market);

        // The old wall's boxes and the stall's market: shown by what the server said.
        _boxRows = new VBoxContainer();
        var depositAll = MakeButton("Deposit all the Block-13 you carry", () =>
            Act(EconomyCommand.BoxDeposit, "", 0, 0));
        depositAll.ThemeTypeVariation = "Primary";
        _boxRows.AddChild(depositAll);
        account.AddChild(_boxRows);

        _marketRows = new VBoxContainer();
        _marketRows.AddThemeConstantOverride("separation", 8);
        _stall = Text(15); _stall.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _stall.CustomMinimumSize = new Vector2(470, 0);
        _marketRows.AddChild(_stall);
        var stallButtons = new HBoxContainer();
        stallButtons.AddThemeConstantOverride("separation", 8);
        stallButtons.AddChild(MakeButton("Bring all of it to the stall", () =>
            Act(EconomyCommand.StallDeposit, "hald", long.MaxValue)));
        stallButtons.AddChild(MakeButton("Take yours back", () =>
            Act(EconomyCommand.StallWithdraw, "hald", long.MaxValue)));
        _marketRows.AddChild(stallButtons);
        _traded = Text(15, "", "Muted");
        _marketRows.AddChild(_traded);
        _marketRows.AddChild(BenchStyle.Heading("Wanted (bids)"));
        _bids = Book();
        _marketRows.AddChild(_bids);
        _marketRows.AddChild(BenchStyle.Heading("Offered (asks)"));
        _asks = Book();
        _marketRows.AddChild(_asks);
        // The ticket: five cold little boxes is a typing test; this wraps to what the
        // width has and names the two boxes for what they are.
        var order = new HFlowContainer();
        order.AddThemeConstantOverride("h_separation", 6);
        order.AddThemeConstantOverride("v_separation", 6);
        order.AddChild(Centred(Text(15, "kg:")));
        _orderKg = Field("1", 80);
        order.AddChild(_orderKg);
        order.AddChild(Centred(Text(15, "price (g of Block-13 per kg):")));
        _orderPrice = Field("30", 80);
        order.AddChild(_orderPrice);
        order.AddChild(MakeButton("Bid (buy)", () => PlaceOrder(EconomyCommand.Bid)));
        order.AddChild(MakeButton("Ask (sell)", () => PlaceOrder(EconomyCommand.Ask)));
        _marketRows.AddChild(order);
        _myOrders = new VBoxContainer();
        _marketRows.AddChild(_myOrders);
        account.AddChild(_marketRows);

        var payRow = new HBoxContainer();
        payRow.AddThemeConstantOverride("separation", 6);
        payRow.AddChild(Centred(Text(15, "Pay")));
        _payName = Field("name", 140); payRow.AddChild(_payName);
        _payGrams = Field("grams", 90); payRow.AddChild(_payGrams);
        payRow.AddChild(MakeButton("Pay", Pay));
        market.AddChild(payRow);

        market.AddChild(BenchStyle.Heading("Open ledger (latest first)"));
        _ledger = Text(14, "", "Faint");
        _ledger.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _ledger.CustomMinimumSize = new Vector2(320, 0);
        market.AddChild(BenchStyle.InsetPanel(_ledger));
        root.AddChild(new EngravedRule());
        var close = MakeButton($"Close (Esc or {Controls.KeyName("interact")})", Close);
        close.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        close.CustomMinimumSize = new Vector2(220, 0);
        root.AddChild(close);
    }

    public void Close()
    {
        var view = _client.Economy;
        // Closing is a request to the server, not a local hide. The panel disappears in _Process
        // once Economy becomes null.
        if (view is not null) _client.EconomyAction(view.Place, EconomyCommand.Close);
    }

    public override void _Process(double delta)
    {
        var economy = _client.Economy;
        if (economy is null)
        {
            _panel.Visible = false;
            return;
        }

        _panel.Visible = true;
        // The shelf follows the server's own categories — a "market" line on a box
        // would be this client's guess, not its account.
        var title = economy.Market ? "Market stall" : "Deposit box";
        // The title is only written when it changes, which avoids relayout every frame.
        if (title != _title.Text) _title.Text = title;
        // Balance is in milligrams, shown as grams to three places with the invariant culture:
        // 12345 shows as "12.345 g".
        _balance.Text = FormattableString.Invariant($"{economy.BalanceMilligrams / 1000.0:0.000} g");
        _boxRows.Visible = !economy.Market;
        _marketRows.Visible = economy.Market;
        // The columns regroup only when the shelf changes — the same rule the book
        // follows, for the same reason: a window is not rebuilt every frame.
        if (_sides.Vertical == economy.Market) _sides.Vertical = !economy.Market;
        _ledger.Text = string.Join('\n', economy.Recent);
        if (economy.Market) ShowMarket(economy);

        // Held near the left edge and centred in height, lifted a little. The height
        // only falls back to a margin on a window that is genuinely short.
        var view = GetViewport().GetVisibleRect().Size;
        _panel.ResetSize();
        // ResetSize first so Size reflects the current contents; a panel that just lost its market
        // rows would otherwise keep its old height and centre wrongly.
        var at = new Vector2(40, Math.Max(16, (view.Y - _panel.Size.Y) / 2 - 70));
        // Snapped to whole window pixels, or this window swims against a world that
        // does not — visibly, because a frame of the text field is thin and close.
        _panel.Position = at.Round();
    }

    // The market half of the panel: the stall's warehouse, its book of open orders, and
    // this member's standing ones — every figure the server's, every close button its order.
    private void ShowMarket(EconomyStateMessage economy)
    {
        // Entries with zero or negative quantity are left out. Quantities are grams, shown as
        // kilograms with trailing zeros dropped: 2500 shows as "2.5 kg" and 1000 as "1 kg".
        var held = economy.Stall.Where(stock => stock.Item2 > 0)
            .Select(stock => FormattableString.Invariant($"{ItemName(stock.Item1)} {stock.Item2 / 1000.0:0.###} kg")).ToList();
        _stall.Text = "Yours at the stall: " + (held.Count > 0 ? string.Join(", ", held) : "nothing");
        _traded.Text = "Traded here: " + ItemName("hald").ToLowerInvariant();

        // Only the first BookLines orders of each side are shown, in the order the server sent
        // them.
        var bids = economy.Orders.Where(o => o.Bid).Take(BookLines).ToList();
        var asks = economy.Orders.Where(o => !o.Bid).Take(BookLines).ToList();
        // The key covers id, grams and price for each shown order, for example
        // "7:1500:30,9:2000:32". The grids are only refilled when the key changes, so an unchanged
        // book costs nothing per frame.
        var shown = string.Join(",", bids.Concat(asks).Select(o => $"{o.Id}:{o.Grams}:{o.Price}"));
        if (shown != _bookShown)
        {
            _bookShown = shown;
            Fill(_bids, bids); Fill(_asks, asks);
        }

        // Ownership is a case-insensitive match of the order's owner against this client's name.
        var mine = economy.Orders.Where(o => string.Equals(o.Owner, _client.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        // This key holds only id and grams, so the cancel buttons are rebuilt only when one of
        // those changes for an owned order.
        var mineKey = string.Join(",", mine.Select(o => $"{o.Id}:{o.Grams}"));
        if (mineKey != _ordersShown)
        {
            _ordersShown = mineKey;
            // The old buttons are queued for freeing, and the new set is added in the same frame.
            foreach (Node old in _myOrders.GetChildren()) old.QueueFree();
            foreach (OrderLine order in mine)
            {
                // Copied out so each button's handler cancels its own order's id.
                var id = order.Id;
                _myOrders.AddChild(MakeButton(FormattableString.Invariant(
                    $"Cancel your {(order.Bid ? "bid" : "ask")}: {order.Grams / 1000.0:0.###} kg at {order.Price} g/kg"),
                    () => Act(EconomyCommand.Cancel, id)));
            }
        }
    }

    private static void Fill(GridContainer grid, IReadOnlyList<OrderLine> orders)
    {
        // RemoveChild runs before QueueFree so the grid lays out at once without the old cells.
        // QueueFree alone would keep them as children until the end of the frame.
        foreach (Node old in grid.GetChildren()) { grid.RemoveChild(old); old.QueueFree(); }
        // An empty side still fills one full three-cell row, so the columns of the other rows keep
        // their alignment.
        if (orders.Count == 0)
        {
            grid.AddChild(Text(15, "none", "Faint"));
            grid.AddChild(new Control());   // the grid needs a full row of cells each time
            grid.AddChild(new Control());
            return;
        }

        foreach (OrderLine order in orders)
        {
            var amount = Text(15, FormattableString.Invariant($"{order.Grams / 1000.0:0.###} kg"), "Reading");
            amount.HorizontalAlignment = HorizontalAlignment.Right;
            amount.CustomMinimumSize = new Vector2(70, 0);
            grid.AddChild(amount);
            grid.AddChild(Text(15, FormattableString.Invariant($"at {order.Price} g/kg"), "Reading"));
            grid.AddChild(Text(15, $"({order.Owner})", "Muted"));
        }
    }

    private void PlaceOrder(EconomyCommand side)
    {
        if (double.TryParse(_orderKg.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double kilograms)
            && long.TryParse(_orderPrice.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long price))
            Act(side, "hald", (long)Math.Round(kilograms * 1000), price);
    }

    private void Pay()
    {
        if (double.TryParse(_payGrams.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double grams))
            Act(EconomyCommand.Pay, _payName.Text.Trim(), (long)Math.Round(grams * 1000), 0);
    }

    private void Act(EconomyCommand command, string text = "", long amount = 0, long price = 0)
    {
        var view = _client.Economy;
        // With no view open the press is dropped, so a click that lands after the window closed
        // sends nothing.
        if (view is not null) _client.EconomyAction(view.Place, command, text, amount, price);
    }

    /// <summary>
    /// Unknown ids fall back to the raw id as their name.
    /// </summary>
    private string ItemName(string item) =>
        _client.Items.Contains(item) ? _client.Items[item].Name : item;

    private static GridContainer Book()
    {
        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 14);
        grid.AddThemeConstantOverride("v_separation", 2);
        return grid;
    }

    private static Label Text(int size, string text = "", string look = "")
    {
        var label = Ui.Label(size, text);
        label.ThemeTypeVariation = look;
        return label;
    }

    // A field sits on the shelf's centreline, so its two neighbours should too.
    private static Label Centred(Label label)
    {
        label.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        return label;
    }

    // The pay boxes start empty and show their hint; the ticket's boxes start filled
    // with their default.
    private static LineEdit Field(string placeholder, float width = 80)
    {
        var box = new LineEdit { PlaceholderText = placeholder, Text = placeholder is "name" or "grams" ? "" : placeholder };
        box.CustomMinimumSize = new Vector2(width, 0);
        box.AddThemeFontSizeOverride("font_size", Look.Px(15));
        return box;
    }

    private static Button MakeButton(string text, System.Action pressed) =>
        Ui.Button(text, pressed, 15);
}
