// Stand-in for the ship-raid game's HTTP API server, which is not in the code: its in-memory state.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;

namespace Brarato.GameApi;

public sealed class Player
{
    public Guid Id = Guid.NewGuid();
    public string Name = "";
    public byte[] Salt = RandomNumberGenerator.GetBytes(16);
    public byte[] Hash = [];
    public string Role = "player";
    public long Credits;
    /// <summary>Credits earned in all; each change is also kept, with its time, in <see cref="Income"/>.</summary>
    public long Earned { get => _earned; set { if (value != _earned) Income.Add((DateTimeOffset.UtcNow, value - _earned)); _earned = value; } }
    long _earned;
    public readonly List<(DateTimeOffset At, long Amount)> Income = new();
    public Dictionary<string, int> Stash = new();
    public Dictionary<string, int> Reputation = new();
    public int FailedLogins;
    public DateTimeOffset LockedUntil;
    public DateTimeOffset? BannedUntil;
    public string? BanReason;
    public bool Banned => BannedUntil > DateTimeOffset.UtcNow;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public HashSet<string> Research = new();
    public string? Running;
    public DateTimeOffset RunStart, RunEnd;
    public string Activity = "offline";
    public DateTimeOffset Seen;
    public Guid? ClanId;
    public Dictionary<Guid, string> Friends = new();
    public List<Notice> Notices = new();
    public List<Guid> Raids = new();

    public byte[] HashOf(string password) => SHA256.HashData([.. Salt, .. Encoding.UTF8.GetBytes(password)]);
}

public sealed record Notice(Guid Id, string Kind, string Title, JsonObject Payload, DateTimeOffset CreatedAt)
{
    public DateTimeOffset? ReadAt;
}

public sealed class Bp
{
    public Guid Id;
    public Guid Owner;
    public Blueprint Blueprint = new();
    public DateTimeOffset Updated = DateTimeOffset.UtcNow;
    public ValidationReport Report = null!;
}

public sealed class Ship
{
    public Guid Id = Guid.NewGuid();
    public Guid Owner;
    public string Name = "";
    public Guid BlueprintId;
    public Blueprint Blueprint = new();
    public ShipStatus Status = ShipStatus.Hangar;
    public Dictionary<int, float> Hp = new();
    public Dictionary<string, int> Cargo = new();
    public Dictionary<string, int> Ammo = new();
    public Dictionary<Guid, List<string>> Crew = new();
    public int Revision = 1;
}

public sealed class Job
{
    public Guid Id = Guid.NewGuid();
    public Guid Owner;
    public string RecipeId = "";
    public int Runs;
    public DateTimeOffset Started, Done;
    public bool Collected;
}

public sealed record Listing(Guid Id, Guid Seller, string ItemId, long Price, DateTimeOffset At)
{
    public int Quantity;
}

public sealed record Trade(string ItemId, long Price, int Quantity, DateTimeOffset At);

public sealed class Mission
{
    public Guid Id = Guid.NewGuid();
    public Guid Owner;
    public string OfferId = "";
    public string Status = "Active";
    public int Progress;
}

public sealed class Clan
{
    public Guid Id = Guid.NewGuid();
    public string Name = "", Tag = "", Description = "";
    public Dictionary<Guid, string> Members = new();
    public HashSet<Guid> Invites = new();
}

public sealed class Template
{
    public Guid Id = Guid.NewGuid();
    public Guid Author;
    public Guid SourceBlueprintId;
    public Blueprint Blueprint = new();
    public string Name = "", RoleTag = "", Description = "";
    public int Revision = 1, Imports;
    public List<string> Reports = new();
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
}

public sealed class Assembly
{
    public Guid Id = Guid.NewGuid();
    public Guid Owner;
    public string Name = "";
    public string? ClientId;
    public JsonArray Modules = new();
}

public sealed class Member
{
    public Guid PlayerId;
    public Guid? ShipId, CrewOf, CarriedBy;
    public string? Station;
    public bool Ready;
}

public sealed class Party
{
    public Guid Id = Guid.NewGuid();
    public string Code = "";
    public Guid Leader;
    public List<Member> Members = new();
    public HashSet<Guid> Invites = new();
    public string RaidType = "", RaidMode = "", Region = "eu", Queue = "Flexible";
    public int MaxRisk = 5;
    public string Status = "Forming";
    public DateTimeOffset? ReadyCheckUntil;
    public Guid? TicketId;
    public int Version = 1;
}

public sealed class Ticket
{
    public Guid Id = Guid.NewGuid();
    public Guid Owner;
    public Guid? PartyId, ShipId, RaidId;
    public string RaidType = "", RaidMode = "", Region = "", Queue = "Solo";
    public TicketState State = TicketState.Searching;
    public DateTimeOffset EnqueuedAt = DateTimeOffset.UtcNow;
    public string? FailureCode;
}

public sealed class Raid
{
    public Guid Id = Guid.NewGuid();
    public RaidManifest Manifest = null!;
    public JsonArray Docked = new();
    public string State = "Queued";
    public string? ServerId;
    public string Host = "";
    public int Port;
    public Dictionary<Guid, string> Tokens = new();
    public int Elapsed;
    public JsonObject? Report;
    public string? Reason;
}

public sealed class Server
{
    public string Id = "";
    public string Host = "", Region = "";
    public int Port, Capacity, Active;
    public List<Guid> RaidIds = new();
    public DateTimeOffset Seen;
    public string State = "enabled";
}

/// <summary>All of the API's state; every handler runs under <see cref="Lock"/>.</summary>
public sealed class Store
{
    public readonly object Lock = new();
    public required GameContent Content;
    public readonly byte[] TokenKey = RandomNumberGenerator.GetBytes(32);
    public string TicketSecret = "";
    public string ServerKey = "";
    public HashSet<string> StaffNames = new(StringComparer.OrdinalIgnoreCase);

    public readonly Dictionary<Guid, Player> Players = new();
    public readonly Dictionary<string, Guid> Refresh = new();
    public readonly Dictionary<Guid, Bp> Blueprints = new();
    public readonly Dictionary<Guid, Ship> Ships = new();
    public readonly Dictionary<Guid, Job> Jobs = new();
    public readonly Dictionary<Guid, Listing> Listings = new();
    public readonly List<Trade> Trades = new();
    public readonly Dictionary<string, int> TraderStock = new();
    public readonly Dictionary<Guid, Mission> Missions = new();
    public readonly Dictionary<Guid, Clan> Clans = new();
    public readonly Dictionary<Guid, Template> Templates = new();
    public readonly Dictionary<Guid, Assembly> Assemblies = new();
    public readonly Dictionary<Guid, Party> Parties = new();
    public readonly Dictionary<Guid, Ticket> Tickets = new();
    public readonly Dictionary<Guid, Raid> Raids = new();
    public readonly Dictionary<string, Server> Servers = new();
    public readonly Dictionary<string, Dictionary<string, float>> Influence = new();
    public readonly Dictionary<(string Faction, Guid Player), int> WarPoints = new();
    public readonly List<JsonObject> Audit = new();
    public readonly Dictionary<string, JsonObject> Idempotent = new();
    public readonly DateTimeOffset CampaignStart = DateTimeOffset.UtcNow;

    public Player? ByName(string name) => Players.Values.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Notify(Guid player, string kind, string title, JsonObject? payload = null)
    {
        if (Players.TryGetValue(player, out var p))
            p.Notices.Add(new Notice(Guid.NewGuid(), kind, title, payload ?? new JsonObject(), DateTimeOffset.UtcNow));
    }

    public void Log(Player? actor, string action, string target, string? reason = null)
        => Audit.Add(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["at"] = DateTimeOffset.UtcNow.ToString("O"), ["actorId"] = actor?.Id.ToString(),
            ["kind"] = "admin." + action, ["subject"] = target, ["data"] = new JsonObject { ["reason"] = reason },
        });

    public static void Add(Dictionary<string, int> bag, string item, int n)
    {
        var v = bag.GetValueOrDefault(item) + n;
        if (v > 0) bag[item] = v; else bag.Remove(item);
    }

    public static bool Has(Dictionary<string, int> bag, IEnumerable<ItemAmount> need)
        => need.GroupBy(i => i.ItemId).All(g => bag.GetValueOrDefault(g.Key) >= g.Sum(i => i.Count));

    public static void Take(Dictionary<string, int> bag, IEnumerable<ItemAmount> need)
    {
        foreach (var i in need) Add(bag, i.ItemId, -i.Count);
    }

    public ValidationReport Validate(Blueprint bp) => ShipValidator.Validate(bp, Content.Modules);

    public Dictionary<string, int> BillOf(Blueprint bp) => ShipStatsCalculator.Compute(bp, Content.Modules).BillOfMaterials;

    public int BlueprintSlots(Player p) => Content.Research.BaseBlueprintSlots + Content.Research.Nodes
        .Where(n => p.Research.Contains(n.Id)).SelectMany(n => n.Unlocks)
        .Where(u => u.Kind.ToString() == "BlueprintSlots").Sum(u => u.Amount);

    public HashSet<string> UnlockedModules(Player p) => Content.Research.BaseModules.Concat(Content.Research.Nodes
        .Where(n => p.Research.Contains(n.Id)).SelectMany(n => n.Unlocks)
        .Where(u => u.Kind.ToString() == "Module" && u.Id != null).Select(u => u.Id!)).ToHashSet();

    public HashSet<string> UnlockedRecipes(Player p) => Content.Research.Nodes
        .Where(n => p.Research.Contains(n.Id)).SelectMany(n => n.Unlocks)
        .Where(u => u.Kind.ToString() == "Recipe" && u.Id != null).Select(u => u.Id!).ToHashSet();

    /// <summary>A recipe locked behind a research node the player has not finished.</summary>
    public bool RecipeLocked(Player p, string recipeId) => Content.Research.Nodes
        .Any(n => !p.Research.Contains(n.Id) && n.Unlocks.Any(u => u.Kind.ToString() == "Recipe" && u.Id == recipeId));

    public int Rep(Player p, string faction) => p.Reputation.GetValueOrDefault(faction);
}
