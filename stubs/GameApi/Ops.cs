// Stand-in for the ship-raid game's HTTP API server, which is not in the code: the staff console's
// admin endpoints.
using System.Text.Json.Nodes;
using Brarato.Core.Contracts;
using static Brarato.GameApi.Host;

namespace Brarato.GameApi;

public static class Ops
{
    /// <summary>A staff route: 403 for accounts without the admin role.</summary>
    static void Staff(Host h, string method, string pattern, Func<Ctx, R> f)
        => h.Map(method, pattern, c => c.P.Role == "admin" ? f(c) : Err(403, "forbidden", "Staff only."));

    public static void Map(Host h)
    {
        var s = h.S;
        Staff(h, "GET", "api/admin/servers", c => Ok(new JsonArray(s.Servers.Values.OrderBy(x => x.Id, StringComparer.Ordinal).Select(x =>
        {
            var age = (int)(DateTimeOffset.UtcNow - x.Seen).TotalSeconds;
            return (JsonNode?)new JsonObject
            {
                ["id"] = x.Id, ["host"] = x.Host, ["port"] = x.Port, ["region"] = x.Region, ["protocolVersion"] = Lobby.Protocol,
                ["load"] = x.Active, ["capacity"] = x.Capacity, ["heartbeatAgeSeconds"] = age, ["live"] = age < 30,
                ["status"] = age < 30 ? "Online" : "Offline", ["adminState"] = x.State == "enabled" ? "None" : x.State == "draining" ? "Draining" : "Disabled",
            };
        }).ToArray())));
        Staff(h, "POST", "api/admin/servers/{id}/{verb}", c =>
        {
            if (!s.Servers.TryGetValue(c.Route("id"), out var x)) return NotFound("server");
            x.State = c.Route("verb") switch { "drain" => "draining", "disable" => "disabled", "enable" => "enabled", _ => x.State };
            s.Log(c.P, "server_" + c.Route("verb"), x.Id, c.Str("reason"));
            return Ok(new JsonObject { ["id"] = x.Id, ["state"] = x.State });
        });
        Staff(h, "GET", "api/admin/raids", c => Ok(new JsonArray(s.Raids.Values.Where(r => r.State is "Queued" or "Assigned" or "Running")
            .OrderBy(r => r.Manifest.CreatedAt).Select(r => (JsonNode?)RaidRow(s, r)).ToArray())));
        Staff(h, "POST", "api/admin/raids/{id}/abandon", c =>
        {
            if (!s.Raids.TryGetValue(c.RouteId(), out var r) || r.State is "Finished" or "Abandoned") return NotFound("raid");
            Lobby.Abandon(s, r, c.Str("reason") ?? "staff");
            s.Log(c.P, "raid_abandon", r.Id.ToString(), c.Str("reason"));
            return Ok(RaidRow(s, r));
        });
        Staff(h, "GET", "api/admin/matchmaking", c => Ok(new JsonObject
        {
            ["byRaidType"] = new JsonArray(s.Tickets.Values.Where(t => t.State == TicketState.Searching).GroupBy(t => t.RaidType).Select(g => (JsonNode?)new JsonObject
            {
                ["raidType"] = g.Key, ["tickets"] = g.Count(),
                ["players"] = g.Sum(t => t.PartyId is { } pid && s.Parties.TryGetValue(pid, out var p) ? p.Members.Count : 1),
                ["maxWaitSeconds"] = (int)g.Max(t => (DateTimeOffset.UtcNow - t.EnqueuedAt).TotalSeconds),
            }).ToArray()),
        }));
        Staff(h, "GET", "api/admin/economy", c =>
        {
            var dayAgo = DateTimeOffset.UtcNow.AddDays(-1);
            var trades = s.Trades.Where(t => t.At >= dayAgo).ToList();
            return Ok(new JsonObject
            {
                ["totals"] = new JsonObject { ["credits"] = s.Players.Values.Sum(p => p.Credits), ["players"] = s.Players.Count, ["listings"] = s.Listings.Count },
                ["topEarners24h"] = new JsonArray((from p in s.Players.Values
                    let day = p.Income.Where(i => i.At >= dayAgo).ToList()
                    let earned = day.Sum(i => i.Amount)
                    where earned > 0
                    orderby earned descending
                    select (JsonNode?)new JsonObject
                {
                    ["playerId"] = p.Id.ToString(), ["name"] = p.Name, ["earned"] = earned,
                    ["transactions"] = day.Count,
                }).Take(10).ToArray()),
                // An anomaly: a trade price more than three times the item's base value, or under a third of it.
                ["priceAnomalies"] = new JsonArray(trades.Where(t => s.Content.Items.TryGetValue(t.ItemId, out var d) && d.BaseValue > 0
                        && (t.Price > d.BaseValue * 3 || t.Price * 3 < d.BaseValue)).GroupBy(t => t.ItemId).Select(g => (JsonNode?)new JsonObject
                {
                    ["itemId"] = g.Key, ["trades"] = g.Count(), ["maxPrice"] = g.Max(t => t.Price), ["minPrice"] = g.Min(t => t.Price),
                    ["baseValue"] = s.Content.Items[g.Key].BaseValue,
                }).ToArray()),
                ["trades"] = trades.Count,
            });
        });
        Staff(h, "GET", "api/admin/war", c =>
        {
            var war = Social.War(s);
            war["factions"] = new JsonArray(s.Content.Factions.Values.Select(f => (JsonNode?)new JsonObject
            {
                ["id"] = f.Id, ["name"] = f.Name, ["points"] = s.WarPoints.Where(kv => kv.Key.Faction == f.Id).Sum(kv => kv.Value),
            }).ToArray());
            var contributions = new JsonArray(s.WarPoints.Select(kv => (JsonNode?)new JsonObject
            {
                ["factionId"] = kv.Key.Faction, ["playerId"] = kv.Key.Player.ToString(), ["amount"] = kv.Value,
            }).ToArray());
            // A finished raid that moved the war: its sector, the points raided, from its start to its end.
            var events = new JsonArray(s.Raids.Values.Where(r => r.Report is not null).Select(r => (r, points: (Get(r.Report, "players") as JsonObject ?? [])
                .Sum(p => Int(p.Value, "warPoints")))).Where(x => x.points > 0).OrderBy(x => x.r.Manifest.CreatedAt).Select(x => (JsonNode?)new JsonObject
            {
                ["id"] = x.r.Id.ToString(), ["kind"] = "raid", ["name"] = s.Content.Raids.GetValueOrDefault(x.r.Manifest.RaidType)?.Name ?? x.r.Manifest.RaidType,
                ["sectorId"] = s.Content.Sectors.Values.FirstOrDefault(z => z.Layouts.Contains(x.r.Manifest.RaidType))?.Id, ["multiplier"] = 1, ["points"] = x.points,
                ["startsAt"] = Time(x.r.Manifest.CreatedAt), ["endsAt"] = Time(x.r.Manifest.CreatedAt.AddSeconds(Int(x.r.Report, "durationSeconds"))),
            }).ToArray());
            // The console reads the campaign from the state, the contributions and events beside it.
            return Ok(new JsonObject { ["state"] = war, ["recentContributions"] = contributions, ["events"] = events });
        });
        Staff(h, "GET", "api/admin/audit", c =>
        {
            var limit = int.TryParse(c.Query("limit"), out var l) ? l : 200;
            // A kind ending in '*' matches each kind it begins; a subject matches whole.
            var kind = c.Query("kind");
            var subject = c.Query("subject");
            return Ok(new JsonObject { ["items"] = new JsonArray(s.Audit.AsEnumerable().Reverse()
                .Where(a => kind is null || (kind.EndsWith('*') ? (Str(a, "kind") ?? "").StartsWith(kind[..^1], StringComparison.OrdinalIgnoreCase)
                    : string.Equals(Str(a, "kind"), kind, StringComparison.OrdinalIgnoreCase)))
                .Where(a => subject is null || string.Equals(Str(a, "subject"), subject, StringComparison.OrdinalIgnoreCase)).Take(limit).Select(a => (JsonNode?)a.DeepClone()).ToArray()) });
        });
        Staff(h, "GET", "api/admin/players", c =>
        {
            var q = c.Query("q") ?? "";
            var limit = int.TryParse(c.Query("limit"), out var l) ? l : 100;
            return Ok(new JsonObject
            {
                ["items"] = new JsonArray(s.Players.Values.Where(p => q.Length == 0 || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(limit).Select(p => (JsonNode?)new JsonObject
                {
                    ["playerId"] = p.Id.ToString(), ["name"] = p.Name, ["role"] = Role(p), ["credits"] = p.Credits,
                    ["lastSeenAt"] = Time(p.Seen), ["bannedUntil"] = p.BannedUntil is { } b ? Time(b) : null,
                }).ToArray()),
            });
        });
        Staff(h, "GET", "api/admin/players/{id}", c =>
        {
            if (!s.Players.TryGetValue(c.RouteId(), out var p)) return NotFound("player");
            var clan = p.ClanId is { } cid ? s.Clans.GetValueOrDefault(cid) : null;
            return Ok(new JsonObject
            {
                ["player"] = new JsonObject { ["id"] = p.Id.ToString(), ["name"] = p.Name, ["credits"] = p.Credits },
                ["account"] = new JsonObject
                {
                    ["username"] = p.Name, ["role"] = Role(p), ["createdAt"] = Time(p.CreatedAt), ["lastLoginAt"] = Time(p.Seen),
                    ["bannedUntil"] = p.BannedUntil is { } b ? Time(b) : null, ["banReason"] = p.BanReason,
                },
                ["clan"] = clan is null ? null : new JsonObject { ["id"] = clan.Id.ToString(), ["name"] = clan.Name, ["tag"] = clan.Tag },
                ["presence"] = Social.Presence(s, p)["presence"]!.DeepClone(),
                ["ships"] = s.Ships.Values.Count(x => x.Owner == p.Id && x.Status != ShipStatus.Destroyed),
                ["stacks"] = p.Stash.Count, ["raids"] = p.Raids.Count,
            });
        });
        Staff(h, "GET", "api/admin/players/{id}/{part}", c =>
        {
            if (!s.Players.TryGetValue(c.RouteId(), out var p)) return NotFound("player");
            return c.Route("part") switch
            {
                "inventory" => Ok(new JsonObject
                {
                    ["items"] = new JsonArray(p.Stash.Select(kv => (JsonNode?)new JsonObject
                    {
                        ["itemId"] = kv.Key, ["count"] = kv.Value, ["totalValue"] = (long)(s.Content.Items.GetValueOrDefault(kv.Key)?.BaseValue ?? 0) * kv.Value,
                    }).ToArray()),
                }),
                "ships" => Ok(new JsonArray(s.Ships.Values.Where(x => x.Owner == p.Id).Select(x => (JsonNode?)new JsonObject
                {
                    ["id"] = x.Id.ToString(), ["name"] = x.Name, ["status"] = x.Status.ToString(), ["blueprintRevision"] = x.Blueprint.Revision,
                }).ToArray())),
                "raids" => Ok(new JsonArray(p.Raids.Where(s.Raids.ContainsKey).Select(id => s.Raids[id]).Select(r => (JsonNode?)new JsonObject
                {
                    ["id"] = r.Id.ToString(), ["raidType"] = r.Manifest.RaidType, ["status"] = r.State, ["createdAt"] = Time(r.Manifest.CreatedAt),
                    ["outcome"] = Str(Get(Get(r.Report, "players"), p.Id.ToString()), "outcome"),
                }).ToArray())),
                _ => Err(404, "not_found"),
            };
        });
        Staff(h, "POST", "api/admin/players/{id}/{verb}", c =>
        {
            if (!s.Players.TryGetValue(c.RouteId(), out var p)) return NotFound("player");
            var reason = c.Str("reason");
            switch (c.Route("verb"))
            {
                case "grant":
                    if (c.Str("itemId") is { Length: > 0 } item)
                    {
                        if (!s.Content.Items.ContainsKey(item)) return NotFound("item");
                        Store.Add(p.Stash, item, c.Int("quantity"));
                    }
                    p.Credits += c.Int("credits");
                    s.Notify(p.Id, "grant", "Staff grant", new JsonObject { ["itemId"] = c.Str("itemId"), ["quantity"] = c.Int("quantity"), ["credits"] = c.Int("credits") });
                    break;
                case "ban":
                    p.BannedUntil = c.Int("minutes") is > 0 and var m ? DateTimeOffset.UtcNow.AddMinutes(m) : DateTimeOffset.MaxValue;
                    p.BanReason = reason;
                    Kick(s, p, "both");
                    break;
                case "unban":
                    p.BannedUntil = null;
                    p.BanReason = null;
                    break;
                case "kick":
                    Kick(s, p, c.Str("from") ?? "both");
                    break;
                default:
                    return Err(404, "not_found");
            }
            s.Log(c.P, "player_" + c.Route("verb"), p.Id.ToString(), reason);
            return Ok(new JsonObject { ["id"] = p.Id.ToString(), ["credits"] = p.Credits, ["bannedUntil"] = p.BannedUntil is { } b ? Time(b) : null });
        });
    }

    static string Role(Player p) => p.Role == "admin" ? "Admin" : "Player";

    /// <summary>Out of the matchmaking queue, the party, or both.</summary>
    static void Kick(Store s, Player p, string from)
    {
        if (from is "both" or "queue")
            foreach (var t in s.Tickets.Values.Where(t => t.Owner == p.Id && t.State == TicketState.Searching))
            {
                t.State = TicketState.Cancelled;
                if (t.RaidId is { } rid && s.Raids.TryGetValue(rid, out var r) && r.State == "Queued") s.Raids.Remove(rid);
            }
        if (from is "both" or "party" && Lobby.PartyOf(s, p.Id) is { } party)
        {
            party.Members.RemoveAll(m => m.PlayerId == p.Id);
            if (party.Members.Count == 0) s.Parties.Remove(party.Id);
            else if (party.Leader == p.Id) party.Leader = party.Members[0].PlayerId;
            party.Version++;
        }
    }

    static JsonObject RaidRow(Store s, Raid r) => new()
    {
        ["id"] = r.Id.ToString(), ["raidType"] = r.Manifest.RaidType, ["region"] = r.Manifest.Region, ["status"] = r.State,
        ["serverId"] = r.ServerId, ["ageSeconds"] = (int)(DateTimeOffset.UtcNow - r.Manifest.CreatedAt).TotalSeconds,
        ["players"] = new JsonArray(r.Manifest.Players.Select(p => (JsonNode?)new JsonObject { ["playerId"] = p.PlayerId.ToString(), ["name"] = p.Name }).ToArray()),
    };
}
