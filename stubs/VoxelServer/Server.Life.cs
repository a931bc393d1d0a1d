// A stand-in for the voxel game's server, which is not in the code: respawn markers, mending,
// copied pages and the server's console, by Core's survival, mending and notebook rules.
using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.Players;
using Brarato.Core.Research;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    /// <summary>Each player's respawn marker by name: where it stands, what it is, and when it was set.</summary>
    private readonly Dictionary<string, (BlockPos Position, string Item, double SetAt)> _markers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _mendingUntil = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CopiedPage> _pages = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<string> _typed = new();
    private readonly Dictionary<Player, HashSet<string>> _copiesTold = new();
    private int _nextPage = 1;

    private static double HourSeconds => WorldClock.DefaultDaySeconds / 24;

    /// <summary>A line typed at the server's console; it is carried out on the next tick.</summary>
    public void Type(string line) => _typed.Enqueue(line);

    /// <summary>What the player's marker says when it may be moved: 0 once its hours are up.</summary>
    private float HoursUntilMovable(string owner) => _markers.TryGetValue(owner, out var marker)
        ? (float)Math.Max(0, _survival.RespawnPointMoveHours - (WorldSeconds - marker.SetAt) / HourSeconds)
        : 0f;

    private bool HasMarker(Player player) => _markers.ContainsKey(player.Name);

    private RespawnPointMessage MarkerMessage(string owner) =>
        new(owner, _markers[owner].Position, true, HoursUntilMovable(owner));

    private void SendMarkers(Player player)
    {
        foreach (var owner in _markers.Keys)
            Send(player, MarkerMessage(owner).Write, 0);
    }

    /// <summary>A carried container set in the ground: open space on solid ground, within reach.
    /// One marker a player; a standing one may be moved only once its hours are up.</summary>
    private void SetMarker(Player player, string item, BlockPos space)
    {
        if (!InReach(player, space) || !_blocks.IsOpen(_world.GetBlock(space)) || !_blocks.IsSolid(_world.GetBlock(space.Offset(0, -1, 0))))
        {
            Send(player, new NoticeMessage("Set it in open ground, on something solid.").Write, 0);
            return;
        }
        if (HasMarker(player) && HoursUntilMovable(player.Name) > 0)
        {
            Send(player, new NoticeMessage(NotYetMovable(player.Name)).Write, 0);
            return;
        }

        player.Inventory.Remove(item, _items[item].UnitKg);
        if (_markers.Remove(player.Name, out var old))
            player.Inventory.Add(old.Item, _items[old.Item].UnitKg);
        _markers[player.Name] = (space, item, WorldSeconds);
        Broadcast(MarkerMessage(player.Name).Write);
        SendInventory(player);
        SendVitals(player);
    }

    private string NotYetMovable(string owner) =>
        FormattableString.Invariant($"Your respawn marker can be moved in {Math.Ceiling(HoursUntilMovable(owner)):0} h.");

    /// <summary>The player's own marker, within reach, comes back to the pack once it may be moved.</summary>
    private void PickUpMarker(Player player)
    {
        if (!_markers.TryGetValue(player.Name, out var marker) || !InReach(player, marker.Position))
            return;
        if (HoursUntilMovable(player.Name) > 0)
        {
            Send(player, new NoticeMessage(NotYetMovable(player.Name)).Write, 0);
            return;
        }

        _markers.Remove(player.Name);
        player.Inventory.Add(marker.Item, _items[marker.Item].UnitKg);
        Broadcast(new RespawnPointMessage(player.Name, marker.Position, false, 0).Write);
        SendInventory(player);
        SendVitals(player);
    }

    /// <summary>Where one comes back at the marker: on its space, or null without one.</summary>
    private Vector3? MarkerSpot(Player player) => _markers.TryGetValue(player.Name, out var marker)
        ? new Vector3((marker.Position.X + 0.5f) * 0.5f, marker.Position.Y * 0.5f, (marker.Position.Z + 0.5f) * 0.5f)
        : null;

    /// <summary>A tool tightened, sharpened or put together from carried parts, by Core's mending rules.</summary>
    private void Mend(Player player, MendMessage mend)
    {
        double now = _clock.Elapsed.TotalSeconds;
        if (now < _mendingUntil.GetValueOrDefault(player.Name))
        {
            Send(player, new NoticeMessage(Mending.AlreadyMending).Write, 0);
            return;
        }

        var pack = player.Inventory.Entries.Select(e => (e.Item, e.Stack.MassKg)).ToList();
        string item = mend.Item;
        bool together = ItemRegistry.TypeKey(item).Split('+').Length == 3 && player.Inventory.MassOf(item) <= 1e-6;
        string? why;
        string done;
        if (mend.Kind == MendKind.PutTogether || together)
        {
            why = PutTogetherRefusal(pack, item);
            done = why is null ? PutTogetherText(item) : "";
            if (why is null)
            {
                foreach (var (used, kg) in Mending.Uses(_items, MendKind.PutTogether, item))
                    player.Inventory.Remove(used, kg);
                player.Inventory.Add(item, _items[ItemRegistry.TypeKey(item)].UnitKg);
            }
        }
        else if (mend.Kind == MendKind.Sharpen)
        {
            var held = _items.Contains(item) ? Held.Of(item) : HeldTool.Hands;
            var state = StateOf(player, item);
            why = Mending.SharpenRefusal(_items, pack, item, held.Ends.Count > 0, state.IsSharp(held));
            done = why is null ? $"Sharpened the {_items[item].Name.ToLowerInvariant()}." : "";
            if (why is null)
                state.Sharpen(held);
        }
        else
        {
            var state = StateOf(player, item);
            why = Mending.FastenRefusal(_items, pack, item, state.Looseness);
            done = why is null ? Mending.FastenedText(_items, _items[item].BindingPart!, $"the {_items[item].Name.ToLowerInvariant()}") : "";
            if (why is null)
            {
                foreach (var (used, kg) in Mending.Uses(_items, MendKind.Fasten, item))
                    player.Inventory.Remove(used, kg);
                state.Looseness = 0;
            }
        }

        if (why is null)
        {
            _mendingUntil[player.Name] = now + Mending.Seconds;
            SendInventory(player);
        }
        Send(player, new NoticeMessage(why ?? done).Write, 0);
    }

    /// <summary>Why the head, handle and fastening a tool's key names can't be put together from what is at hand, by Core's mending rules; null when they can.</summary>
    private string? PutTogetherRefusal(IEnumerable<(string Item, double Kg)> atHand, string tool) =>
        Mending.PutTogetherRefusal(_items, atHand, tool, part => _items.OutlineOf(part)?.Fittings);

    /// <summary>What is said once a tool is put together.</summary>
    private string PutTogetherText(string tool)
    {
        var parts = ItemRegistry.TypeKey(tool).Split('+');
        return Mending.PutTogetherText(_items, parts[0], parts[1], parts[2]);
    }

    private ToolState StateOf(Player player, string tool)
    {
        if (!player.Tools.TryGetValue(tool, out var state))
            player.Tools[tool] = state = new ToolState();
        return state;
    }

    /// <summary>Copying a notebook page onto carried paper, reading a copy carried, and keeping it as a note.
    /// False for the notebook's other commands.</summary>
    private bool PageAction(Player player, NotebookActionMessage action)
    {
        switch (action.Command)
        {
            case NotebookCommand.CopyPage:
                CopyPage(player, action.Key);
                return true;
            case NotebookCommand.ReadPage when Carried(player, action.Key) is { } page:
                Send(player, new PageContentMessage(page).Write, 0);
                return true;
            case NotebookCommand.KeepPage when Carried(player, action.Key) is { } page:
                var (title, text) = NotebookPages.AsNote(page, WorldClock.DefaultDaySeconds);
                if (NotebookOf(player).WriteNote(0, title, text, WorldSeconds))
                    SendNotebook(player);
                else
                    Send(player, new NoticeMessage("The notebook has no room for another note.").Write, 0);
                return true;
            case NotebookCommand.ReadPage or NotebookCommand.KeepPage:
                Send(player, new NoticeMessage("You don't carry that page.").Write, 0);
                return true;
        }
        return false;
    }

    /// <summary>Whoever comes to carry a copy, by copying, looting or picking it up, is told what it is.</summary>
    private void SendCopies(Player player)
    {
        if (!_copiesTold.TryGetValue(player, out var told))
            _copiesTold[player] = told = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (item, _) in player.Inventory.Entries)
            if (_pages.TryGetValue(item, out var page) && told.Add(item))
                Send(player, PageDefinitionMessage.Of(page).Write, 0);
    }

    private CopiedPage? Carried(Player player, string key) =>
        _pages.TryGetValue(key, out var page) && player.Inventory.MassOf(key) > 1e-6 ? page : null;

    private void CopyPage(Player player, string pageRef)
    {
        if (player.Inventory.MassOf(CopiedPage.Paper) < CopiedPage.UnitKg - 1e-6)
        {
            Send(player, new NoticeMessage("Copying takes a blank page (10 g of paper): you carry none.").Write, 0);
            return;
        }

        var notebook = NotebookOf(player);
        var key = CopiedPage.KeyFor(ItemKind.Page, _nextPage);
        var page = NotebookPages.Copy(notebook, pageRef, NotebookPages.NamesIn(notebook, _items, _blocks), _items, _blocks,
            player.Name, WorldSeconds, key, _plans, WorldClock.DefaultDaySeconds);
        if (page is null)
        {
            Send(player, new NoticeMessage("There's nothing on that page to copy.").Write, 0);
            return;
        }

        _nextPage++;
        _pages[key] = page;
        _items.AddRuntime(page.AsItem());
        player.Inventory.Remove(CopiedPage.Paper, CopiedPage.UnitKg);
        player.Inventory.Add(key, CopiedPage.UnitKg);
        SendInventory(player);
        Send(player, new NoticeMessage($"Copied \"{page.Title}\" onto a page.").Write, 0);
    }

    /// <summary>The console's lines: give NAME ITEM [KG], tp NAME X Y Z (metres), pollute NAME KG.</summary>
    private void Typed()
    {
        while (_typed.TryDequeue(out var line))
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var player = words.Length > 1
                ? _players.Values.FirstOrDefault(p => string.Equals(p.Name, words[1], StringComparison.OrdinalIgnoreCase))
                : null;
            double Number(int i, double otherwise) =>
                words.Length > i && double.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : otherwise;

            if (player is null)
            {
                Console.WriteLine(words.Length > 1 ? $"No player {words[1]} is here." : "Commands: give NAME ITEM [KG], tp NAME X Y Z, pollute NAME KG.");
                continue;
            }

            switch (words[0])
            {
                case "give" when words.Length > 2 && _items.Contains(words[2]):
                    player.Inventory.Add(words[2], Number(3, _items[words[2]].UnitKg > 0 ? _items[words[2]].UnitKg : 1));
                    SendInventory(player);
                    break;
                case "tp" when words.Length > 4:
                    player.Body.Position = new Vector3((float)Number(2, 0), (float)Number(3, 0), (float)Number(4, 0));
                    player.Body.Velocity = Vector3.Zero;
                    SendSnapshot(player);
                    break;
                case "pollute" when words.Length > 2:
                    _air.AddFumes(player.Body.Position.X, player.Body.Position.Z, Number(2, 0));
                    break;
                default:
                    Console.WriteLine($"Not understood: {line}");
                    break;
            }
        }
    }
}
