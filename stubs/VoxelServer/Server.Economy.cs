// A stand-in for the voxel game's server, which is not in the code: the deposit boxes' ledger and the
// market stalls' order book. Core holds no rule for these, so the stand-in keeps a plain ledger of
// Block-13 in milligrams and matches bids and asks at the older order's price.
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    private const string Money = "block13";
    private const int RecentKept = 12;

    private sealed class Account
    {
        public long Milligrams { get; set; }
        public Dictionary<string, long> Stall { get; } = new(StringComparer.Ordinal);
        public List<string> Recent { get; } = new();
    }

    private sealed record Order(string Id, string Owner, bool Bid, string Item, long Grams, long Price);

    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Order> _orders = new();
    private readonly Dictionary<Player, BlockPos> _economyOpen = new();
    private int _nextOrder = 1;

    private Account AccountOf(string name)
    {
        if (!_accounts.TryGetValue(name, out var account))
            _accounts[name] = account = new Account();
        return account;
    }

    private static void Note(Account account, string line)
    {
        account.Recent.Add(line);
        if (account.Recent.Count > RecentKept)
            account.Recent.RemoveAt(0);
    }

    private bool? IsMarket(BlockPos place) => _blocks[_world.GetBlock(place)].Key switch
    {
        "market_stall" => true,
        "deposit_box" or "deposit_box_casing" => false,
        _ => null,
    };

    private void EconomyAction(Player player, EconomyActionMessage action)
    {
        if (action.Command == EconomyCommand.Close)
        {
            _economyOpen.Remove(player);
            return;
        }
        if (!InReach(player, action.Place) || IsMarket(action.Place) is not { } market)
            return;
        var account = AccountOf(player.Name);
        string? why = null;
        switch (action.Command)
        {
            case EconomyCommand.Open:
                _economyOpen[player] = action.Place;
                break;
            case EconomyCommand.Deposit when !market:
            {
                var taken = player.Inventory.Remove(Money, player.Inventory.MassOf(Money));
                if (taken.MassKg <= 0) { why = "You carry no Block-13."; break; }
                long mg = (long)Math.Round(taken.MassKg * 1_000_000);
                account.Milligrams += mg;
                Note(account, $"Deposited {mg / 1000.0:0.000} g.");
                break;
            }
            case EconomyCommand.Withdraw when !market:
            {
                long mg = Math.Min(Math.Max(0, action.Amount), account.Milligrams);
                if (mg <= 0) { why = "There's nothing on the ledger to take out."; break; }
                account.Milligrams -= mg;
                player.Inventory.Add(Money, mg / 1_000_000.0);
                Note(account, $"Took out {mg / 1000.0:0.000} g.");
                break;
            }
            case EconomyCommand.Pay:
            {
                var to = Protocol.CleanName(action.Text);
                long mg = action.Amount;
                if (!_names.ContainsKey(to) || string.Equals(to, player.Name, StringComparison.OrdinalIgnoreCase))
                    why = "There's no one of that name to pay.";
                else if (mg <= 0 || mg > account.Milligrams)
                    why = "The ledger doesn't hold that much of yours.";
                else
                {
                    account.Milligrams -= mg;
                    AccountOf(to).Milligrams += mg;
                    Note(account, $"Paid {to} {mg / 1000.0:0.000} g.");
                    Note(AccountOf(to), $"{player.Name} paid you {mg / 1000.0:0.000} g.");
                }
                break;
            }
            case EconomyCommand.GoodsIn when market:
            {
                var item = action.Text;
                double kg = Math.Min(player.Inventory.MassOf(item), action.Amount / 1000.0);
                var taken = player.Inventory.Remove(item, kg);
                long grams = (long)Math.Floor(taken.MassKg * 1000);
                if (grams <= 0) { why = "You carry none of that."; break; }
                account.Stall[item] = account.Stall.GetValueOrDefault(item) + grams;
                break;
            }
            case EconomyCommand.GoodsOut when market:
            {
                var item = action.Text;
                long grams = Math.Min(account.Stall.GetValueOrDefault(item), Math.Max(0, action.Amount));
                if (grams <= 0) { why = "Your stall holds none of that."; break; }
                account.Stall[item] -= grams;
                player.Inventory.Add(item, grams / 1000.0);
                break;
            }
            case EconomyCommand.Bid when market:
            case EconomyCommand.Ask when market:
                why = Place(player.Name, account, action.Command == EconomyCommand.Bid, action.Text, action.Amount, action.Price);
                break;
            case EconomyCommand.Cancel when market:
                why = CancelOrder(player.Name, account, action.Text);
                break;
        }

        if (why is not null)
            Send(player, new NoticeMessage(why).Write, 0);
        SendInventory(player);
        foreach (var (watcher, place) in _economyOpen.ToList())
            if (_players.ContainsKey(watcher.Peer.Id))
                SendEconomy(watcher, place);
            else
                _economyOpen.Remove(watcher);
    }

    /// <summary>A bid holds its price from the ledger, an ask its goods from the stall, until it is met or cancelled.</summary>
    private string? Place(string owner, Account account, bool bid, string item, long grams, long price)
    {
        if (grams <= 0 || price <= 0) return "Name how much, and a price.";
        long cost = grams * price;
        if (bid && cost > account.Milligrams) return "The ledger doesn't hold enough of yours for that bid.";
        if (!bid && account.Stall.GetValueOrDefault(item) < grams) return "Your stall doesn't hold that much to sell.";
        if (bid) account.Milligrams -= cost;
        else account.Stall[item] -= grams;

        var order = new Order((_nextOrder++).ToString(System.Globalization.CultureInfo.InvariantCulture), owner, bid, item, grams, price);
        _orders.Add(order);
        Match(order);
        return null;
    }

    /// <summary>Meets a new order with the oldest one across the book at a price it accepts.</summary>
    private void Match(Order order)
    {
        while (_orders.Contains(order))
        {
            var other = _orders.FirstOrDefault(o => o.Bid != order.Bid && o.Item == order.Item && o.Owner != order.Owner
                                                    && (order.Bid ? o.Price <= order.Price : o.Price >= order.Price));
            if (other is null)
                return;

            var (bid, ask) = order.Bid ? (order, other) : (other, order);
            long grams = Math.Min(bid.Grams, ask.Grams);
            long price = other.Price;
            var buyer = AccountOf(bid.Owner);
            var seller = AccountOf(ask.Owner);
            buyer.Stall[bid.Item] = buyer.Stall.GetValueOrDefault(bid.Item) + grams;
            buyer.Milligrams += grams * (bid.Price - price);
            seller.Milligrams += grams * price;
            Note(buyer, $"Bought {grams / 1000.0:0.###} kg of {bid.Item} from {ask.Owner} at {price} g/kg.");
            Note(seller, $"Sold {grams / 1000.0:0.###} kg of {ask.Item} to {bid.Owner} at {price} g/kg.");

            Settle(bid, bid.Grams - grams);
            Settle(ask, ask.Grams - grams);
            order = _orders.FirstOrDefault(o => o.Id == order.Id) ?? order;
        }
    }

    private void Settle(Order order, long left)
    {
        int at = _orders.IndexOf(order);
        if (left <= 0) _orders.RemoveAt(at);
        else _orders[at] = order with { Grams = left };
    }

    private string? CancelOrder(string owner, Account account, string id)
    {
        if (_orders.FirstOrDefault(o => o.Id == id && string.Equals(o.Owner, owner, StringComparison.OrdinalIgnoreCase)) is not { } order)
            return "There's no order of yours like that.";
        _orders.Remove(order);
        if (order.Bid) account.Milligrams += order.Grams * order.Price;
        else account.Stall[order.Item] = account.Stall.GetValueOrDefault(order.Item) + order.Grams;
        return null;
    }

    private void SendEconomy(Player player, BlockPos place)
    {
        var account = AccountOf(player.Name);
        Send(player, new EconomyStateMessage(place, true, IsMarket(place) == true, account.Milligrams,
            [.. account.Stall.Select(s => (s.Key, s.Value))],
            [.. _orders.Select(o => new OrderLine(o.Id, o.Owner, o.Bid, o.Grams, o.Price))],
            [.. account.Recent]).Write, 0);
    }
}
