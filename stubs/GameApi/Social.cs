// Stand-in for the ship-raid game's HTTP API server, which is not in the code: missions, war, clans,
// friends, presence and notifications.
using System.Text.Json.Nodes;
using Brarato.Core.Contracts;
using static Brarato.GameApi.Host;

namespace Brarato.GameApi;

public static class Social
{
    const int MaxActiveMissions = 5, MaxAcceptsPerDay = 8, MaxClaimsPerDay = 6;
    const int WarPointsPerRaid = 50, WarPointsPerDay = 300;
    static readonly TimeSpan Online = TimeSpan.FromSeconds(90);

    /// <summary>Today's offers, from the content: destroy each faction's ships, extract from each raid.</summary>
    public static List<JsonObject> Offers(Store s)
    {
        var day = DateTime.UtcNow.ToString("yyyyMMdd");
        var offers = new List<JsonObject>();
        foreach (var f in s.Content.Factions.Values.OrderBy(f => f.Id, StringComparer.Ordinal))
        {
            var raid = s.Content.Raids.Values.Where(r => r.FactionIds.Contains(f.Id)).OrderBy(r => r.Risk).FirstOrDefault();
            if (raid is null) continue;
            var count = 2 + raid.Risk;
            offers.Add(Offer($"{day}:kill:{f.Id}", "kill_faction", "mission.kill_faction", $"Destroy {count} {f.Name} ships", f.Id, f.Id, raid.Id, count, raid.Risk,
                new JsonObject { ["count"] = count, ["faction"] = f.Id }));
        }
        foreach (var r in s.Content.Raids.Values.OrderBy(r => r.Id, StringComparer.Ordinal))
            offers.Add(Offer($"{day}:extract:{r.Id}", "extract_raid", "mission.extract_raid", $"Extract from {r.Name}", r.FactionIds.FirstOrDefault(), r.Id, r.Id, 1, r.Risk,
                new JsonObject { ["count"] = 1, ["raidType"] = r.Id }));
        return offers;
    }

    static JsonObject Offer(string id, string objective, string titleKey, string title, string? faction, string target, string raidType, int count, int risk, JsonObject ps) => new()
    {
        ["id"] = id, ["objective"] = objective, ["titleKey"] = titleKey, ["title"] = title, ["factionId"] = faction, ["faction"] = faction,
        ["targetId"] = target, ["target"] = count, ["raidType"] = raidType, ["params"] = ps,
        ["rewardCredits"] = 250 * Math.Max(1, risk) * count, ["rewardReputation"] = 5 * Math.Max(1, risk), ["minReputation"] = 0,
    };

    public static void Map(Host h)
    {
        var s = h.S;

        // ---- missions ----
        h.Map("GET", "api/missions/offers", c =>
        {
            var taken = s.Missions.Values.Where(m => m.Owner == c.P.Id).Select(m => m.OfferId).ToHashSet();
            return Ok(new JsonObject
            {
                ["offers"] = new JsonArray(Offers(s).Select(o => { o["accepted"] = taken.Contains((string)o["id"]!); return (JsonNode?)o; }).ToArray()),
                ["refreshesAt"] = Time(new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1), TimeSpan.Zero)),
            });
        });
        h.Map("GET", "api/missions", c => Ok(new JsonArray(s.Missions.Values.Where(m => m.Owner == c.P.Id).Select(m => (JsonNode?)MissionJson(s, m)).ToArray())));
        h.Map("POST", "api/missions/accept", c =>
        {
            var offer = Offers(s).FirstOrDefault(o => (string?)o["id"] == c.Str("offerId"));
            if (offer is null) return NotFound("offer");
            var mine = s.Missions.Values.Where(m => m.Owner == c.P.Id).ToList();
            if (mine.Any(m => m.OfferId == (string)offer["id"]!)) return Err(409, "already_accepted", "Mission already accepted.");
            if (mine.Count(m => m.Status == "Active") >= MaxActiveMissions) return Err(409, "too_many_missions", "Five missions at a time.");
            if (mine.Count(m => m.OfferId.StartsWith(DateTime.UtcNow.ToString("yyyyMMdd"), StringComparison.Ordinal)) >= MaxAcceptsPerDay)
                return Err(409, "daily_limit", "No more missions today.");
            var m = new Mission { Owner = c.P.Id, OfferId = (string)offer["id"]! };
            s.Missions[m.Id] = m;
            return new R(201, MissionJson(s, m));
        });
        h.Map("POST", "api/missions/{id}/claim", c =>
        {
            if (!s.Missions.TryGetValue(c.RouteId(), out var m) || m.Owner != c.P.Id) return NotFound("mission");
            if (m.Status != "Completed") return Err(409, "mission_not_completed", "The mission is not completed yet.");
            var today = DateTime.UtcNow.ToString("yyyyMMdd");
            if (s.Missions.Values.Count(x => x.Owner == c.P.Id && x.Status == "Claimed" && x.OfferId.StartsWith(today, StringComparison.Ordinal)) >= MaxClaimsPerDay)
                return Err(409, "daily_limit", "No more claims today.");
            var o = MissionJson(s, m);
            c.P.Credits += Int(o, "rewardCredits");
            c.P.Earned += Int(o, "rewardCredits");
            if (Str(o, "factionId") is { } f) c.P.Reputation[f] = c.P.Reputation.GetValueOrDefault(f) + Int(o, "rewardReputation");
            m.Status = "Claimed";
            return Ok(MissionJson(s, m));
        });
        h.Map("POST", "api/missions/{id}/abandon", c =>
        {
            if (!s.Missions.TryGetValue(c.RouteId(), out var m) || m.Owner != c.P.Id) return NotFound("mission");
            m.Status = "Abandoned";
            return Ok(MissionJson(s, m));
        });

        // ---- war ----
        h.Map("GET", "api/war", c => Ok(War(s)));

        // ---- clans ----
        h.Map("GET", "api/clans/mine", c => c.P.ClanId is { } id && s.Clans.TryGetValue(id, out var clan) ? Ok(ClanJson(s, clan)) : None);
        h.Map("GET", "api/clans/invites", c => Ok(new JsonArray(s.Clans.Values.Where(x => x.Invites.Contains(c.P.Id))
            .Select(x => (JsonNode?)new JsonObject { ["clanId"] = x.Id.ToString(), ["name"] = x.Name, ["tag"] = x.Tag }).ToArray())));
        h.Map("POST", "api/clans", c =>
        {
            if (c.P.ClanId != null) return Err(409, "already_in_clan", "Leave your clan first.");
            var name = c.Str("name")?.Trim() ?? "";
            var tag = c.Str("tag")?.Trim() ?? "";
            if (name.Length < 3 || tag.Length is < 2 or > 5) return Err(400, "invalid_request", "Name needs 3+ characters, tag 2-5.");
            if (s.Clans.Values.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || x.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)))
                return Err(409, "name_taken");
            var clan = new Clan { Name = name, Tag = tag, Description = c.Str("description") ?? "" };
            clan.Members[c.P.Id] = "Leader";
            s.Clans[clan.Id] = clan;
            c.P.ClanId = clan.Id;
            return new R(201, ClanJson(s, clan));
        });
        h.Map("POST", "api/clans/invites/{id}/{verb}", c =>
        {
            if (!s.Clans.TryGetValue(c.RouteId(), out var clan) || !clan.Invites.Remove(c.P.Id)) return NotFound("invite");
            if (c.Route("verb") == "accept")
            {
                if (c.P.ClanId != null) return Err(409, "already_in_clan", "Leave your clan first.");
                clan.Members[c.P.Id] = "Member";
                c.P.ClanId = clan.Id;
            }
            return Ok(ClanJson(s, clan));
        });
        h.Map("POST", "api/clans/{id}/role", c =>
        {
            if (!s.Clans.TryGetValue(c.RouteId(), out var clan) || !clan.Members.ContainsKey(c.P.Id)) return NotFound("clan");
            var target = Id(c.B, "playerId") ?? Guid.Empty;
            if (!clan.Members.ContainsKey(target)) return Err(404, "player_not_found");
            var role = c.Str("role") ?? "Member";
            if (role is not ("Leader" or "Officer" or "Member")) return Err(400, "invalid_role", "Unknown role.");
            if (Rank(clan.Members[c.P.Id]) <= Rank(clan.Members[target]) && target != c.P.Id || Rank(role) > Rank(clan.Members[c.P.Id]))
                return Err(403, "not_permitted");
            if (role == "Leader") clan.Members[c.P.Id] = "Officer";
            clan.Members[target] = role;
            return Ok(ClanJson(s, clan));
        });
        h.Map("POST", "api/clans/{id}/invite", c =>
        {
            if (!s.Clans.TryGetValue(c.RouteId(), out var clan) || !clan.Members.ContainsKey(c.P.Id)) return NotFound("clan");
            if (Rank(clan.Members[c.P.Id]) < 1) return Err(403, "not_permitted", "Only officers and the leader invite.");
            if (s.ByName(c.Str("name") ?? "") is not { } who) return NotFound("player");
            if (who.ClanId != null) return Err(409, "already_in_clan", $"{who.Name} is already in a clan.");
            clan.Invites.Add(who.Id);
            s.Notify(who.Id, "clan_invite", $"Clan invite: [{clan.Tag}] {clan.Name}", new JsonObject { ["clanId"] = clan.Id.ToString() });
            return Ok(ClanJson(s, clan));
        });
        // The leader disbands the clan; anyone else leaves it.
        h.Map("DELETE", "api/clans/{id}", c =>
        {
            if (!s.Clans.TryGetValue(c.RouteId(), out var clan) || !clan.Members.ContainsKey(c.P.Id)) return NotFound("clan");
            foreach (var m in clan.Members[c.P.Id] == "Leader" ? clan.Members.Keys.ToList() : [c.P.Id])
            {
                clan.Members.Remove(m);
                if (s.Players.TryGetValue(m, out var p)) p.ClanId = null;
            }
            if (clan.Members.Count == 0) s.Clans.Remove(clan.Id);
            return None;
        });
        // ---- friends and presence ----
        h.Map("GET", "api/friends", c => Ok(new JsonArray(c.P.Friends.Where(kv => s.Players.ContainsKey(kv.Key)).Select(kv => (JsonNode?)new JsonObject
        {
            ["playerId"] = kv.Key.ToString(), ["name"] = s.Players[kv.Key].Name, ["status"] = kv.Value == "accepted" ? "Accepted" : "Pending",
            ["incoming"] = kv.Value == "incoming", ["clanTag"] = Tag(s, s.Players[kv.Key]),
        }).ToArray())));
        h.Map("POST", "api/friends", c =>
        {
            var other = s.ByName(c.Str("name") ?? "");
            if (other is null) return Err(404, "player_not_found");
            if (other.Id == c.P.Id) return Err(400, "cannot_friend_self");
            if (c.P.Friends.GetValueOrDefault(other.Id) == "incoming") return Befriend(s, c.P, other);
            if (c.P.Friends.ContainsKey(other.Id)) return Err(409, "already_requested", "Already requested or friends.");
            c.P.Friends[other.Id] = "outgoing";
            other.Friends[c.P.Id] = "incoming";
            s.Notify(other.Id, "friend_request", $"{c.P.Name} wants to be friends", new JsonObject { ["fromPlayerId"] = c.P.Id.ToString(), ["fromName"] = c.P.Name, ["name"] = c.P.Name });
            return new R(201, new JsonObject { ["playerId"] = other.Id.ToString(), ["name"] = other.Name, ["status"] = "Pending", ["incoming"] = false });
        });
        h.Map("POST", "api/friends/{id}/{verb}", c =>
        {
            if (!s.Players.TryGetValue(c.RouteId(), out var other) || c.P.Friends.GetValueOrDefault(other.Id) != "incoming") return Err(404, "request_not_found");
            if (c.Route("verb") == "accept") return Befriend(s, c.P, other);
            c.P.Friends.Remove(other.Id);
            other.Friends.Remove(c.P.Id);
            return None;
        });
        h.Map("DELETE", "api/friends/{id}", c =>
        {
            if (!c.P.Friends.Remove(c.RouteId())) return Err(404, "not_friends");
            if (s.Players.TryGetValue(c.RouteId(), out var other)) other.Friends.Remove(c.P.Id);
            return None;
        });
        h.Map("GET", "api/friends/presence", c => Ok(new JsonArray(c.P.Friends.Where(kv => kv.Value == "accepted" && s.Players.ContainsKey(kv.Key))
            .Select(kv => (JsonNode?)Presence(s, s.Players[kv.Key])).ToArray())));
        h.Map("POST", "api/presence/heartbeat", c =>
        {
            c.P.Activity = c.Str("activity") ?? "hangar";
            return Ok(Presence(s, c.P));
        });
        h.Map("GET", "api/players/search", c =>
        {
            var q = (c.Query("q") ?? "").Trim();
            if (q.Length < 3) return Err(400, "query_too_short");
            return Ok(new JsonArray(s.Players.Values.Where(p => p.Id != c.P.Id && p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(20)
                .Select(p => (JsonNode?)new JsonObject
                {
                    ["playerId"] = p.Id.ToString(), ["name"] = p.Name, ["clanTag"] = Tag(s, p),
                    ["relation"] = c.P.Friends.GetValueOrDefault(p.Id) switch { "accepted" => "friend", "incoming" => "request_received", "outgoing" => "request_sent", _ => "none" },
                }).ToArray()));
        });

        // ---- notifications ----
        h.Map("GET", "api/notifications", c =>
        {
            var unread = c.Query("unread") == "true";
            var list = c.P.Notices.Where(n => !unread || n.ReadAt is null).OrderByDescending(n => n.CreatedAt).ToList();
            return Ok(new JsonObject
            {
                ["items"] = new JsonArray(list.Select(n => (JsonNode?)new JsonObject
                {
                    ["id"] = n.Id.ToString(), ["kind"] = n.Kind, ["title"] = n.Title, ["payload"] = n.Payload.DeepClone(),
                    ["createdAt"] = Time(n.CreatedAt), ["readAt"] = n.ReadAt is { } r ? Time(r) : null,
                }).ToArray()),
                ["unread"] = c.P.Notices.Count(n => n.ReadAt is null),
            });
        });
        h.Map("POST", "api/notifications/{id}/read", c =>
        {
            var n = c.P.Notices.FirstOrDefault(x => x.Id == c.RouteId());
            if (n is null) return NotFound("notification");
            n.ReadAt ??= DateTimeOffset.UtcNow;
            return None;
        });
        h.Map("POST", "api/notifications/read-all", c =>
        {
            foreach (var n in c.P.Notices) n.ReadAt ??= DateTimeOffset.UtcNow;
            return None;
        });
    }

    static int Rank(string? role) => role switch { "Leader" => 2, "Officer" => 1, _ => 0 };

    static string? Tag(Store s, Player p) => p.ClanId is { } id && s.Clans.TryGetValue(id, out var c) ? c.Tag : null;

    static R Befriend(Store s, Player me, Player other)
    {
        me.Friends[other.Id] = "accepted";
        other.Friends[me.Id] = "accepted";
        return Ok(new JsonObject { ["playerId"] = other.Id.ToString(), ["name"] = other.Name, ["status"] = "Accepted", ["incoming"] = false });
    }

    public static JsonObject Presence(Store s, Player p)
    {
        var party = s.Parties.Values.FirstOrDefault(x => x.Members.Any(m => m.PlayerId == p.Id));
        var status = DateTimeOffset.UtcNow - p.Seen > Online ? "offline"
            : Lobby.ActiveRaid(s, p.Id) != null ? "in-raid"
            : s.Tickets.Values.Any(t => t.Owner == p.Id && t.State == TicketState.Searching) || party?.Status == "Queued" ? "in-queue"
            : p.Activity == "lobby" ? "in-lobby" : p.Activity == "hangar" ? "in-hangar" : "online";
        return new JsonObject
        {
            ["playerId"] = p.Id.ToString(), ["name"] = p.Name, ["partyId"] = party?.Id.ToString(),
            ["presence"] = new JsonObject { ["status"] = status, ["clanTag"] = Tag(s, p), ["lastSeen"] = Time(p.Seen) },
        };
    }

    static JsonObject ClanJson(Store s, Clan clan) => new()
    {
        ["id"] = clan.Id.ToString(), ["clanId"] = clan.Id.ToString(), ["name"] = clan.Name, ["tag"] = clan.Tag, ["description"] = clan.Description,
        ["members"] = new JsonArray(clan.Members.Select(kv => (JsonNode?)new JsonObject
        {
            ["playerId"] = kv.Key.ToString(), ["name"] = s.Players.GetValueOrDefault(kv.Key)?.Name, ["role"] = kv.Value,
        }).ToArray()),
    };

    static JsonObject MissionJson(Store s, Mission m)
    {
        // Offers are keyed by day; a mission keeps the offer it was accepted from even after the day turns.
        var offerKey = m.OfferId[(m.OfferId.IndexOf(':') + 1)..];
        var o = Offers(s).FirstOrDefault(x => ((string)x["id"]!).EndsWith(offerKey, StringComparison.Ordinal)) ?? new JsonObject();
        o["id"] = m.Id.ToString();
        o["offerId"] = m.OfferId;
        o["status"] = m.Status;
        o["progress"] = m.Progress;
        o["createdAt"] = Time(DateTimeOffset.ParseExact(m.OfferId[..8], "yyyyMMdd", null, System.Globalization.DateTimeStyles.AssumeUniversal));
        return o;
    }

    /// <summary>Raid results move missions on: NPC kills for kill missions, an extraction for extract missions.</summary>
    public static void Progress(Store s, Guid player, string raidType, bool extracted, Dictionary<string, int> killsByFaction)
    {
        foreach (var m in s.Missions.Values.Where(m => m.Owner == player && m.Status == "Active"))
        {
            var o = MissionJson(s, m);
            m.Progress += Str(o, "objective") switch
            {
                "kill_faction" => killsByFaction.GetValueOrDefault(Str(o, "targetId") ?? ""),
                "extract_raid" => extracted && Str(o, "targetId") == raidType ? 1 : 0,
                _ => 0,
            };
            if (m.Progress >= Int(o, "target"))
            {
                m.Status = "Completed";
                s.Notify(player, "mission_completed", $"Mission complete: {Str(o, "title")}", new JsonObject { ["missionId"] = m.Id.ToString() });
            }
        }
    }

    /// <summary>War points move sector influence: a faction's share grows with the points raided for it.</summary>
    public static int AddWarPoints(Store s, string faction, Guid? player, int amount, string? sector)
    {
        if (player is { } pid)
        {
            var key = (faction, pid);
            amount = Math.Clamp(Math.Min(amount, WarPointsPerRaid), 0, WarPointsPerDay - s.WarPoints.GetValueOrDefault(key));
            s.WarPoints[key] = s.WarPoints.GetValueOrDefault(key) + amount;
        }
        foreach (var (id, inf) in s.Influence)
        {
            if (sector != null && id != sector) continue;
            inf[faction] = inf.GetValueOrDefault(faction) + amount / 1000f;
            var total = inf.Values.Sum();
            if (total > 0) foreach (var k in inf.Keys.ToList()) inf[k] /= total;
        }
        return amount;
    }

    public static JsonObject War(Store s) => new()
    {
        ["campaign"] = new JsonObject { ["name"] = $"Campaign {s.CampaignStart:yyyy-MM}", ["startedAt"] = Time(s.CampaignStart), ["endsAt"] = Time(s.CampaignStart.AddDays(28)) },
        ["updatedAt"] = Time(DateTimeOffset.UtcNow),
        ["sectors"] = new JsonArray(s.Content.Sectors.Values.OrderBy(x => x.Id, StringComparer.Ordinal).Select(x =>
        {
            var inf = s.Influence[x.Id];
            return (JsonNode?)new JsonObject
            {
                ["id"] = x.Id, ["name"] = x.Name,
                ["controllingFaction"] = inf.Count == 0 ? null : inf.MaxBy(kv => kv.Value).Key,
                ["influence"] = new JsonObject(inf.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)Math.Round(kv.Value, 4)))),
            };
        }).ToArray()),
        ["caps"] = new JsonObject { ["warPointsPerPlayerPerRaid"] = WarPointsPerRaid, ["warPointsPerPlayerPerDay"] = WarPointsPerDay },
    };
}
