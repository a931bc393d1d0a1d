// Stand-in for the ship-raid game's HTTP API server, which is not in the code: parties, matchmaking,
// raids, reports and the raid server's internal calls.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Brarato.Core.Security;
using Brarato.Core.Ships;
using Microsoft.AspNetCore.Http;
using static Brarato.GameApi.Host;

namespace Brarato.GameApi;

public static class Lobby
{
    public const int Protocol = 19;
    const int MaxPartySize = 4;
    static readonly TimeSpan ServerTimeout = TimeSpan.FromSeconds(30);

    public static void Map(Host h)
    {
        var s = h.S;

        // ---- parties ----
        h.Map("POST", "api/parties", c =>
        {
            if (PartyOf(s, c.P.Id) != null) return Err(409, "already_in_party");
            var p = new Party { Leader = c.P.Id, Code = NewCode(s) };
            p.Members.Add(new Member { PlayerId = c.P.Id });
            s.Parties[p.Id] = p;
            return new R(201, PartyJson(s, p));
        });
        h.Map("GET", "api/parties/current", c => PartyOf(s, c.P.Id) is { } p ? new R(200, PartyJson(s, p), $"\"{p.Id:N}-{p.Version}\"") : None);
        h.Map("GET", "api/parties/invites", c => Ok(new JsonArray(s.Parties.Values.Where(p => p.Invites.Contains(c.P.Id)).Select(p => (JsonNode?)new JsonObject
        {
            ["partyId"] = p.Id.ToString(), ["fromPlayerId"] = p.Leader.ToString(), ["fromName"] = s.Players.GetValueOrDefault(p.Leader)?.Name,
            ["members"] = p.Members.Count,
        }).ToArray())));
        h.Map("POST", "api/parties/invites/{id}/{verb}", c =>
        {
            if (!s.Parties.TryGetValue(c.RouteId(), out var p) || !p.Invites.Remove(c.P.Id)) return Err(404, "invite_not_found");
            p.Version++;
            return c.Route("verb") == "accept" ? Join(s, c.P, p) : None;
        });
        h.Map("POST", "api/parties/join", c =>
        {
            var p = s.Parties.Values.FirstOrDefault(x => x.Code.Equals(c.Str("code")?.Trim() ?? "", StringComparison.OrdinalIgnoreCase));
            return p is null ? Err(404, "party_not_found") : Join(s, c.P, p);
        });
        h.Map("POST", "api/parties/join-friend", c =>
        {
            var friend = Id(c.B, "playerId") ?? Guid.Empty;
            if (c.P.Friends.GetValueOrDefault(friend) != "accepted") return Err(403, "not_friends");
            return PartyOf(s, friend) is { } p ? Join(s, c.P, p) : Err(404, "friend_not_in_party");
        });
        h.Map("POST", "api/parties/{id}/{verb}", c =>
        {
            if (!s.Parties.TryGetValue(c.RouteId(), out var p) || p.Members.All(m => m.PlayerId != c.P.Id)) return Err(404, "party_not_found");
            var me = p.Members.First(m => m.PlayerId == c.P.Id);
            var target = Id(c.B, "playerId") ?? Guid.Empty;
            var verb = c.Route("verb");
            if (verb is "kick" or "promote" or "ready-check" or "queue" && p.Leader != c.P.Id) return Err(403, "not_party_leader");
            if (verb is "kick" or "assignment" or "queue" or "invite" && p.Status != "Forming") return Err(409, "party_locked");
            p.Version++;
            switch (verb)
            {
                case "leave":
                    Leave(s, p, c.P.Id);
                    return None;
                case "kick":
                    if (target == c.P.Id || p.Members.All(m => m.PlayerId != target)) return Err(404, "player_not_found");
                    Leave(s, p, target);
                    return Ok(PartyJson(s, p));
                case "promote":
                    if (p.Members.All(m => m.PlayerId != target)) return Err(404, "player_not_found");
                    p.Leader = target;
                    return Ok(PartyJson(s, p));
                case "invite":
                    if (!s.Players.ContainsKey(target)) return Err(404, "player_not_found");
                    if (p.Members.Count >= MaxPartySize) return Err(409, "party_full");
                    p.Invites.Add(target);
                    s.Notify(target, "party_invite", $"{c.P.Name} invites you to a squad", new JsonObject { ["partyId"] = p.Id.ToString(), ["fromName"] = c.P.Name, ["name"] = c.P.Name });
                    return Ok(PartyJson(s, p));
                case "assignment":
                    return Assign(s, c, p, me);
                case "ready":
                    me.Ready = Str(c.B, "ready") == "true";
                    return Ok(PartyJson(s, p));
                case "ready-check":
                    p.ReadyCheckUntil = DateTimeOffset.UtcNow.AddSeconds(30);
                    foreach (var m in p.Members.Where(m => m.PlayerId != c.P.Id))
                    {
                        m.Ready = false;
                        s.Notify(m.PlayerId, "ready_check", $"{c.P.Name} asks: ready?", new JsonObject { ["partyId"] = p.Id.ToString() });
                    }
                    return Ok(PartyJson(s, p));
                case "queue":
                    if (Str(c.B, "protocolVersion") is { } pv && pv != Protocol.ToString()) return Err(409, "protocol_mismatch");
                    var v = Validate(s, p);
                    if (Str(v, "valid") != "true")
                        return new R(409, new JsonObject { ["code"] = FirstError(v), ["title"] = "party not ready", ["detail"] = FirstError(v), ["validation"] = v });
                    var t = new Ticket { Owner = c.P.Id, PartyId = p.Id, RaidType = p.RaidType, RaidMode = p.RaidMode, Region = p.Region, Queue = p.Queue };
                    s.Tickets[t.Id] = t;
                    p.TicketId = t.Id;
                    p.Status = "Queued";
                    Enqueue(s, t, p.Members);
                    return new R(201, TicketJson(s, t, c.P.Id));
                default:
                    return Err(404, "not_found");
            }
        });
        h.Map("PUT", "api/parties/{id}/settings", c =>
        {
            if (!s.Parties.TryGetValue(c.RouteId(), out var p) || p.Members.All(m => m.PlayerId != c.P.Id)) return Err(404, "party_not_found");
            if (p.Leader != c.P.Id) return Err(403, "not_party_leader");
            if (p.Status != "Forming") return Err(409, "party_locked");
            var raidType = c.Str("raidType") ?? p.RaidType;
            if (raidType.Length > 0 && !s.Content.Raids.ContainsKey(Layout(s, raidType))) return Err(400, "unknown_raid_type");
            var mode = c.Str("raidMode") ?? p.RaidMode;
            if (mode.Length > 0 && !s.Content.RaidModes.ContainsKey(mode) && !s.Content.Raids.ContainsKey(mode)) return Err(400, "unknown_raid_mode");
            (p.RaidType, p.RaidMode) = (raidType, mode);
            p.Region = c.Str("region") ?? p.Region;
            p.Queue = c.Str("queue") ?? p.Queue;
            p.MaxRisk = c.Int("maxRisk", p.MaxRisk);
            p.Version++;
            return Ok(PartyJson(s, p));
        });
        h.Map("GET", "api/parties/{id}/validation", c =>
            s.Parties.TryGetValue(c.RouteId(), out var p) && p.Members.Any(m => m.PlayerId == c.P.Id) ? Ok(Validate(s, p)) : Err(404, "party_not_found"));

        // ---- matchmaking ----
        h.Map("POST", "api/matchmaking/validate", c =>
        {
            var reasons = SoloReasons(s, c);
            // What the ticket would be refused for before its ship is looked at.
            var party = new JsonArray();
            if (PartyOf(s, c.P.Id) is { Members.Count: > 1 }) party.Add(Reason("already_in_party", "error"));
            if (ActiveRaid(s, c.P.Id) != null) party.Add(Reason("already_in_raid", "error"));
            if (s.Tickets.Values.Any(t => t.Owner == c.P.Id && t.State == TicketState.Searching)) party.Add(Reason("already_queued", "error", "Already searching."));
            return Ok(new JsonObject
            {
                ["valid"] = reasons.Concat(party).All(r => Str(r, "severity") != "error"),
                ["party"] = party,
                ["members"] = new JsonArray(new JsonObject { ["playerId"] = c.P.Id.ToString(), ["reasons"] = new JsonArray(reasons.ToArray<JsonNode?>()) }),
            });
        });
        h.Map("POST", "api/matchmaking/tickets", c =>
        {
            if (c.Str("protocolVersion") is { } pv && pv != Protocol.ToString()) return Err(409, "protocol_mismatch");
            if (PartyOf(s, c.P.Id) is { Members.Count: > 1 }) return Err(409, "already_in_party");
            if (ActiveRaid(s, c.P.Id) != null) return Err(409, "already_in_raid");
            if (s.Tickets.Values.Any(t => t.Owner == c.P.Id && t.State == TicketState.Searching)) return Err(409, "already_queued", "Already searching.");
            var error = SoloReasons(s, c).FirstOrDefault(r => Str(r, "severity") == "error");
            if (error != null) return Err(409, Str(error, "code")!, Str(error, "message"));
            var t = new Ticket
            {
                Owner = c.P.Id, ShipId = Id(c.B, "shipId"), RaidType = c.Str("raidType")!, RaidMode = c.Str("raidMode") ?? "",
                Queue = c.Str("queue") ?? "Solo", Region = c.Str("region") ?? "eu",
            };
            s.Tickets[t.Id] = t;
            Enqueue(s, t, [new Member { PlayerId = c.P.Id, ShipId = t.ShipId }]);
            return new R(201, TicketJson(s, t, c.P.Id));
        });
        h.Map("GET", "api/matchmaking/tickets/{id}", c =>
        {
            if (!s.Tickets.TryGetValue(c.RouteId(), out var t) || !Sees(s, t, c.P.Id)) return NotFound("ticket");
            return Ok(TicketJson(s, t, c.P.Id));
        });
        h.Map("DELETE", "api/matchmaking/tickets/{id}", c =>
        {
            if (!s.Tickets.TryGetValue(c.RouteId(), out var t) || !Sees(s, t, c.P.Id)) return NotFound("ticket");
            if (t.State != TicketState.Searching) return Err(409, "ticket_not_searching", "The raid is already assigned.");
            t.State = TicketState.Cancelled;
            if (t.RaidId is { } rid) s.Raids.Remove(rid);
            if (t.PartyId is { } pid && s.Parties.TryGetValue(pid, out var p)) { p.Status = "Forming"; p.TicketId = null; p.Version++; }
            return None;
        });

        // ---- raids ----
        h.Map("GET", "api/raids/current", c => ActiveRaid(s, c.P.Id) is { ServerId: not null } r ? Ok(Join(r, c.P.Id)) : None);
        h.Map("GET", "api/raids/{id}/report", c =>
        {
            if (!s.Raids.TryGetValue(c.RouteId(), out var r) || r.Manifest.Players.All(p => p.PlayerId != c.P.Id)) return NotFound("report");
            // The report's fields at the top, the raid's status beside them, and the report again under "report".
            var o = r.Report?.DeepClone().AsObject() ?? new JsonObject { ["raidId"] = r.Id.ToString(), ["raidType"] = r.Manifest.RaidType };
            o["status"] = r.State;
            o["reason"] = r.Reason;
            if (r.Report != null) o["report"] = r.Report.DeepClone();
            return Ok(o);
        });

        // ---- the raid server ----
        h.MapOpen("POST", "internal/servers/heartbeat", (c, b) =>
        {
            if (ServerOf(s, c) is not { } id) return Err(401, "bad_server_key");
            if (Int(b, "protocol", Protocol) != Protocol) return Err(409, "protocol_version_unsupported");
            var srv = s.Servers.TryGetValue(id, out var known) ? known : s.Servers[id] = new Server { Id = id };
            srv.Host = Str(b, "host") ?? srv.Host;
            srv.Port = Int(b, "port", srv.Port);
            srv.Capacity = Int(b, "capacity");
            srv.Active = Int(b, "activeRaids");
            srv.Region = c.Request.Headers["X-Server-Region"].ToString() is { Length: > 0 } reg ? reg : "any";
            srv.RaidIds = (Get(b, "raidIds") as JsonArray ?? new()).Select(x => Guid.TryParse(x?.ToString(), out var g) ? g : Guid.Empty).ToList();
            srv.Seen = DateTimeOffset.UtcNow;
            foreach (var r in s.Raids.Values.Where(r => r.ServerId == id && r.State == "Assigned" && srv.RaidIds.Contains(r.Id))) r.State = "Running";
            return Ok(new JsonObject { ["serverId"] = id, ["state"] = srv.State });
        });
        h.MapOpen("GET", "internal/servers/{id}/assignment", (c, _) =>
        {
            if (ServerOf(s, c) is null) return Err(401, "bad_server_key");
            var id = c.Request.RouteValues["id"]?.ToString() ?? "";
            if (!s.Servers.TryGetValue(id, out var srv) || srv.State != "enabled" || DateTimeOffset.UtcNow - srv.Seen > ServerTimeout) return None;
            // A raid already handed to this server is handed again until its heartbeat lists it.
            var raid = s.Raids.Values.FirstOrDefault(r => r.ServerId == id && r.State == "Assigned")
                ?? (srv.Capacity > srv.Active ? s.Raids.Values.Where(r => r.State == "Queued" && (srv.Region is "any" || srv.Region == r.Manifest.Region))
                    .OrderBy(r => r.Manifest.CreatedAt).FirstOrDefault() : null);
            if (raid is null) return None;
            if (raid.ServerId is null) Assign(s, raid, srv);
            var o = (JsonObject)ToNode(raid.Manifest)!;
            o["docked"] = raid.Docked.DeepClone();
            return Ok(o);
        });
        h.MapOpen("POST", "internal/raids/{raidId}/{verb}", (c, b) =>
        {
            if (ServerOf(s, c) is null) return Err(401, "bad_server_key");
            if (!Guid.TryParse(c.Request.RouteValues["raidId"]?.ToString(), out var rid) || !s.Raids.TryGetValue(rid, out var raid)) return NotFound("raid");
            switch (c.Request.RouteValues["verb"]?.ToString())
            {
                case "checkpoint":
                    var cp = BraratoJson.Deserialize<RaidCheckpoint>(b.ToJsonString());
                    if (cp is null) return Err(400, "invalid_request");
                    raid.Elapsed = cp.ElapsedSeconds;
                    if (raid.State == "Assigned") raid.State = "Running";
                    return Ok(new JsonObject { ["raidId"] = rid.ToString(), ["elapsedSeconds"] = cp.ElapsedSeconds });
                case "abandon":
                    if (raid.State is "Finished" or "Abandoned") return Ok(new JsonObject { ["raidId"] = rid.ToString(), ["state"] = raid.State });
                    Abandon(s, raid, Str(b, "reason") ?? "abandoned");
                    return Ok(new JsonObject { ["raidId"] = rid.ToString(), ["state"] = raid.State });
                case "result":
                    // Results are deduplicated on the raid id: a replayed result changes nothing.
                    if (raid.State == "Finished") return Ok(raid.Report!.DeepClone());
                    var result = BraratoJson.Deserialize<RaidResult>(b.ToJsonString());
                    if (result is null) return Err(400, "invalid_request");
                    Finish(s, raid, result);
                    return Ok(raid.Report!.DeepClone());
                default:
                    return Err(404, "not_found");
            }
        });
    }

    // ---- parties ----

    public static Party? PartyOf(Store s, Guid player) => s.Parties.Values.FirstOrDefault(p => p.Members.Any(m => m.PlayerId == player));

    static string NewCode(Store s)
    {
        string code;
        do code = string.Concat(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]));
        while (s.Parties.Values.Any(p => p.Code == code));
        return code;
    }

    static R Join(Store s, Player me, Party p)
    {
        if (p.Members.Any(m => m.PlayerId == me.Id)) return Ok(PartyJson(s, p));
        if (PartyOf(s, me.Id) is { } old)
        {
            if (old.Members.Count > 1) return Err(409, "already_in_party");
            s.Parties.Remove(old.Id);
        }
        if (p.Status != "Forming") return Err(409, "party_locked");
        if (p.Members.Count >= MaxPartySize) return Err(409, "party_full");
        p.Members.Add(new Member { PlayerId = me.Id });
        p.Invites.Remove(me.Id);
        p.Version++;
        return Ok(PartyJson(s, p));
    }

    static void Leave(Store s, Party p, Guid player)
    {
        p.Members.RemoveAll(m => m.PlayerId == player);
        foreach (var m in p.Members.Where(m => m.CrewOf == player || m.CarriedBy == player)) { m.CrewOf = null; m.CarriedBy = null; m.Station = null; }
        if (p.Members.Count == 0) { s.Parties.Remove(p.Id); return; }
        if (p.Leader == player) p.Leader = p.Members[0].PlayerId;
    }

    static R Assign(Store s, Ctx c, Party p, Member me)
    {
        var ship = Id(c.B, "shipId");
        var crewOf = Id(c.B, "crewOfPlayerId");
        var carriedBy = Id(c.B, "carriedByPlayerId");
        var station = c.Str("station");
        if (ship != null && crewOf != null) return Err(400, "ambiguous_assignment");
        if (ship is { } sid)
        {
            if (!s.Ships.TryGetValue(sid, out var x) || x.Status == ShipStatus.Destroyed) return Err(404, "ship_not_found");
            if (x.Owner != c.P.Id) return Err(403, "not_ship_owner");
            if (x.Status != ShipStatus.Hangar) return Err(409, "ship_not_in_hangar");
            if (carriedBy is { } cb && p.Members.All(m => m.PlayerId != cb || m.ShipId is null)) return Err(409, "crew_host_no_ship");
        }
        if (crewOf is { } host)
        {
            var owner = p.Members.FirstOrDefault(m => m.PlayerId == host);
            if (owner?.ShipId is null) return Err(409, "host_not_deploying");
            if (!Enum.TryParse<CrewStation>(station, true, out var st) || st == CrewStation.None || st == CrewStation.Pilot) return Err(400, "seat_invalid");
            var stations = ShipStatsCalculator.Compute(s.Ships[owner.ShipId.Value].Blueprint, s.Content.Modules).CrewStations;
            if (stations.GetValueOrDefault(st) == 0) return Err(409, "station_missing");
            if (p.Members.Count(m => m.CrewOf == host && m.Station == st.ToString() && m.PlayerId != c.P.Id) >= stations[st]) return Err(409, "seat_taken");
            station = st.ToString();
        }
        me.ShipId = ship;
        me.CrewOf = crewOf;
        me.Station = crewOf != null ? station : ship != null ? "Pilot" : null;
        me.CarriedBy = ship != null ? carriedBy : null;
        me.Ready = false;
        return Ok(PartyJson(s, p));
    }

    static JsonObject PartyJson(Store s, Party p) => new()
    {
        ["id"] = p.Id.ToString(), ["code"] = p.Code, ["leaderId"] = p.Leader.ToString(), ["status"] = p.Status,
        ["ticketId"] = p.TicketId?.ToString(), ["readyCheckUntil"] = p.ReadyCheckUntil is { } r ? Time(r) : null,
        ["settings"] = new JsonObject { ["raidType"] = p.RaidType.Length > 0 ? p.RaidType : null, ["raidMode"] = p.RaidMode, ["region"] = p.Region, ["queue"] = p.Queue, ["maxRisk"] = p.MaxRisk },
        ["members"] = new JsonArray(p.Members.Select(m => (JsonNode?)new JsonObject
        {
            ["playerId"] = m.PlayerId.ToString(), ["name"] = s.Players.GetValueOrDefault(m.PlayerId)?.Name, ["isLeader"] = m.PlayerId == p.Leader,
            ["shipId"] = m.ShipId?.ToString(), ["shipName"] = m.ShipId is { } sid ? s.Ships.GetValueOrDefault(sid)?.Name : null,
            ["crewOfPlayerId"] = m.CrewOf?.ToString(), ["carriedByPlayerId"] = m.CarriedBy?.ToString(), ["station"] = m.Station, ["ready"] = m.Ready,
            ["presence"] = s.Players.TryGetValue(m.PlayerId, out var pl) ? Social.Presence(s, pl)["presence"]!.DeepClone() : null,
        }).ToArray()),
    };

    /// <summary>The client names a raid by its mode card; the raid is the mode's first layout.</summary>
    static string Layout(Store s, string id) => s.Content.RaidModes.TryGetValue(id, out var m) && m.Layouts.Count > 0 ? m.Layouts[0] : id;

    static JsonObject Reason(string code, string severity, string? message = null)
        => new() { ["code"] = code, ["severity"] = severity, ["message"] = message ?? code.Replace('_', ' ') };

    /// <summary>What stops a ship from flying a raid: ownership, hangar status, a valid design.</summary>
    static IEnumerable<JsonObject> ShipReasons(Store s, Guid player, Guid? shipId)
    {
        if (shipId is not { } sid) { yield return Reason("no_ship", "error"); yield break; }
        if (!s.Ships.TryGetValue(sid, out var x) || x.Status == ShipStatus.Destroyed) { yield return Reason("ship_not_found", "error"); yield break; }
        if (x.Owner != player) yield return Reason("not_ship_owner", "error");
        if (x.Status != ShipStatus.Hangar) yield return Reason("ship_deployed", "error");
        if (!s.Validate(x.Blueprint).IsValid) yield return Reason("ship_invalid", "error");
        if (Economy.FullHp(s, x.Blueprint).Any(kv => x.Hp.GetValueOrDefault(kv.Key, kv.Value) < kv.Value)) yield return Reason("ship_damaged", "warning");
        if (x.Ammo.Count == 0 && x.Blueprint.Modules.Any(m => s.Content.Modules.TryGet(m.ModuleId, out var d) && d.WeaponId is { } w
                && s.Content.Weapons.TryGetValue(w, out var wd) && wd.AmmoItemId != null))
            yield return Reason("no_ammo", "warning");
        if (x.Cargo.GetValueOrDefault(Extraction.FuelItemId) + x.Ammo.GetValueOrDefault(Extraction.FuelItemId) < Economy.FuelNeeded(s, x.Blueprint))
            yield return Reason("no_jump_fuel", "warning");
    }

    static List<JsonObject> SoloReasons(Store s, Ctx c)
    {
        var list = new List<JsonObject>();
        var raid = c.Str("raidType") ?? "";
        if (!s.Content.Raids.ContainsKey(Layout(s, raid))) list.Add(Reason("unknown_raid_type", "error"));
        if (c.Str("raidMode") is { Length: > 0 } mode && !s.Content.RaidModes.ContainsKey(mode) && !s.Content.Raids.ContainsKey(mode)) list.Add(Reason("unknown_raid_mode", "error"));
        list.AddRange(ShipReasons(s, c.P.Id, Id(c.B, "shipId")));
        return list;
    }

    /// <summary>The party's verdict: settings, queue size, and each member's seat and ship.</summary>
    static JsonObject Validate(Store s, Party p)
    {
        var party = new JsonArray();
        if (p.RaidType.Length == 0) party.Add(Reason("party_settings_missing", "error"));
        else if (s.Content.Raids.TryGetValue(Layout(s, p.RaidType), out var def))
        {
            if (def.Risk > p.MaxRisk) party.Add(Reason("raid_risk_above_party_limit", "error"));
            if (def.MaxPlayers > 0 && p.Members.Count > def.MaxPlayers) party.Add(Reason("party_too_large_for_raid", "error"));
        }
        var size = p.Queue switch { "Solo" => 1, "Duo" => 2, "Trio" => 3, "Squad" => 4, _ => 0 };
        if (size > 0 && p.Members.Count != size) party.Add(Reason("queue_size_mismatch", "error"));
        var members = new JsonArray();
        foreach (var m in p.Members)
        {
            var reasons = new JsonArray();
            if (m.ShipId is null && m.CrewOf is null) reasons.Add(Reason("no_assignment", "error"));
            if (m.ShipId != null) foreach (var r in ShipReasons(s, m.PlayerId, m.ShipId)) reasons.Add(r);
            if (m.CrewOf is { } host && p.Members.FirstOrDefault(x => x.PlayerId == host)?.ShipId is null) reasons.Add(Reason("host_not_deploying", "error"));
            if (!m.Ready) reasons.Add(Reason("not_ready", "error"));
            members.Add(new JsonObject { ["playerId"] = m.PlayerId.ToString(), ["reasons"] = reasons });
        }
        var valid = party.Concat(members.SelectMany(m => (JsonArray)m!["reasons"]!)).All(r => Str(r, "severity") != "error");
        return new JsonObject { ["valid"] = valid, ["party"] = party, ["members"] = members };
    }

    static string FirstError(JsonObject v) =>
        ((JsonArray)v["party"]!).Concat(((JsonArray)v["members"]!).SelectMany(m => (JsonArray)m!["reasons"]!))
            .Where(r => Str(r, "severity") == "error").Select(r => Str(r, "code")).FirstOrDefault(c => c != "not_ready")
        ?? "party_not_ready";

    // ---- matchmaking and raids ----

    /// <summary>A raid is made for the ticket at once; it waits as Queued until a raid server polls for work.</summary>
    static void Enqueue(Store s, Ticket t, List<Member> members)
    {
        var def = s.Content.Raids[Layout(s, t.RaidType)];
        var ships = new List<ManifestShip>();
        var docked = new JsonArray();
        foreach (var m in members.Where(m => m.ShipId != null))
        {
            var x = s.Ships[m.ShipId!.Value];
            var crew = members.Where(o => o.CrewOf == m.PlayerId && Enum.TryParse<CrewStation>(o.Station, out _))
                .Select(o => new CrewAssignment(o.PlayerId, Enum.Parse<CrewStation>(o.Station!))).ToList();
            ships.Add(new ManifestShip(x.Id, x.Owner, x.Name, x.Blueprint.Clone(), new(x.Hp),
                x.Cargo.Select(kv => new ItemStack(kv.Key, kv.Value)).ToList(), x.Ammo.Select(kv => new ItemStack(kv.Key, kv.Value)).ToList(), crew));
            if (m.CarriedBy is { } carrier && members.FirstOrDefault(o => o.PlayerId == carrier)?.ShipId is { } cs)
                docked.Add(new JsonObject { ["shipId"] = x.Id.ToString(), ["carrierShipId"] = cs.ToString() });
        }
        var raid = new Raid { Docked = docked };
        raid.Manifest = new RaidManifest(raid.Id, def.Id, BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8)), t.Region,
            members.Select(m => new ManifestPlayer(m.PlayerId, s.Players[m.PlayerId].Name, t.PartyId)).ToList(), ships,
            DateTimeOffset.UtcNow, Math.Max(def.MaxDurationMinutes, 1), Math.Clamp(def.Risk / 5f, 0.1f, 1f), t.RaidMode.Length > 0 ? t.RaidMode : null);
        s.Raids[raid.Id] = raid;
        t.RaidId = raid.Id;
    }

    /// <summary>The raid goes to the server: ships are deployed and each player gets a join token for it.</summary>
    static void Assign(Store s, Raid raid, Server srv)
    {
        raid.ServerId = srv.Id;
        raid.Host = srv.Host;
        raid.Port = srv.Port;
        raid.State = "Assigned";
        srv.Active++;
        var exp = DateTimeOffset.UtcNow.AddMinutes(raid.Manifest.MaxDurationMinutes + 10).ToUnixTimeSeconds();
        foreach (var p in raid.Manifest.Players)
        {
            var ship = raid.Manifest.Ships.FirstOrDefault(x => x.OwnerId == p.PlayerId)?.ShipId;
            var role = ship != null ? "Pilot" : raid.Manifest.Ships.SelectMany(x => x.Crew).FirstOrDefault(a => a.PlayerId == p.PlayerId)?.Station.ToString();
            raid.Tokens[p.PlayerId] = JoinToken.Create(new JoinClaims(raid.Id, p.PlayerId, ship, role, exp, JoinToken.NewNonce()), s.TicketSecret);
            if (s.Players.TryGetValue(p.PlayerId, out var pl)) pl.Raids.Add(raid.Id);
        }
        foreach (var x in raid.Manifest.Ships) if (s.Ships.TryGetValue(x.ShipId, out var ship)) ship.Status = ShipStatus.Deployed;
        foreach (var t in s.Tickets.Values.Where(t => t.RaidId == raid.Id)) t.State = TicketState.Assigned;
        foreach (var p in s.Parties.Values.Where(p => s.Tickets.Values.Any(t => t.RaidId == raid.Id && t.PartyId == p.Id))) { p.Status = "InRaid"; p.Version++; }
    }

    static void Release(Store s, Raid raid)
    {
        if (raid.ServerId != null && s.Servers.TryGetValue(raid.ServerId, out var srv)) srv.Active = Math.Max(0, srv.Active - 1);
        foreach (var p in s.Parties.Values.Where(p => p.TicketId is { } t && s.Tickets.TryGetValue(t, out var tk) && tk.RaidId == raid.Id))
        {
            p.Status = "Forming";
            p.TicketId = null;
            foreach (var m in p.Members) m.Ready = false;
            p.Version++;
        }
    }

    public static void Abandon(Store s, Raid raid, string reason)
    {
        raid.State = "Abandoned";
        raid.Reason = reason;
        foreach (var x in raid.Manifest.Ships) if (s.Ships.TryGetValue(x.ShipId, out var ship) && ship.Status == ShipStatus.Deployed) ship.Status = ShipStatus.Hangar;
        foreach (var t in s.Tickets.Values.Where(t => t.RaidId == raid.Id && t.State == TicketState.Searching)) { t.State = TicketState.Failed; t.FailureCode = "raid_abandoned"; }
        Release(s, raid);
    }

    /// <summary>Applies a result: ships home or lost with their cargo, war points, mission progress, and a report for each player.</summary>
    static void Finish(Store s, Raid raid, RaidResult result)
    {
        raid.State = "Finished";
        var players = new JsonObject();
        var perPlayer = raid.Manifest.Players.ToDictionary(p => p.PlayerId, _ => (Returned: new JsonArray(), Lost: new JsonArray(), Gained: new JsonObject(), LostItems: new JsonObject(), War: 0));
        foreach (var sr in result.Ships)
        {
            if (!s.Ships.TryGetValue(sr.ShipId, out var ship)) continue;
            var before = raid.Manifest.Ships.FirstOrDefault(x => x.ShipId == sr.ShipId);
            var owner = ship.Owner;
            if (sr.Outcome == ShipOutcome.Extracted)
            {
                ship.Status = ShipStatus.Hangar;
                foreach (var (slot, hp) in sr.ModuleHp) ship.Hp[slot] = hp;
                ship.Cargo = sr.Cargo.GroupBy(i => i.ItemId).ToDictionary(g => g.Key, g => g.Sum(i => i.Count));
                ship.Ammo = sr.Ammo.GroupBy(i => i.ItemId).ToDictionary(g => g.Key, g => g.Sum(i => i.Count));
                if (perPlayer.TryGetValue(owner, out var pp))
                {
                    pp.Returned.Add(ship.Id.ToString());
                    foreach (var i in sr.Cargo)
                    {
                        var had = before?.Cargo.Where(c => c.ItemId == i.ItemId).Sum(c => c.Count) ?? 0;
                        if (i.Count > had) pp.Gained[i.ItemId] = ((int?)pp.Gained[i.ItemId] ?? 0) + i.Count - had;
                    }
                }
            }
            else
            {
                ship.Status = ShipStatus.Destroyed;
                if (perPlayer.TryGetValue(owner, out var pp))
                {
                    pp.Lost.Add(ship.Id.ToString());
                    foreach (var i in (before?.Cargo ?? []).Concat(before?.Ammo ?? [])) pp.LostItems[i.ItemId] = ((int?)pp.LostItems[i.ItemId] ?? 0) + i.Count;
                }
            }
            ship.Revision++;
        }
        var sector = s.Content.Sectors.Values.FirstOrDefault(x => x.Layouts.Contains(raid.Manifest.RaidType))?.Id;
        var kills = new Dictionary<Guid, Dictionary<string, int>>();
        foreach (var w in result.WarContributions)
        {
            var points = Social.AddWarPoints(s, w.FactionId, w.PlayerId, w.Amount, w.SectorId ?? sector);
            if (w.PlayerId is { } pid && perPlayer.TryGetValue(pid, out var pp)) perPlayer[pid] = pp with { War = pp.War + points };
            if (w.PlayerId is { } kp && w.Kind == WarContributionKinds.NpcKill)
            {
                var k = kills.TryGetValue(kp, out var d) ? d : kills[kp] = new();
                k[w.FactionId] = k.GetValueOrDefault(w.FactionId) + 1;
            }
        }
        foreach (var pr in result.Players)
        {
            if (!perPlayer.TryGetValue(pr.PlayerId, out var pp)) continue;
            var extracted = pr.Outcome == PlayerOutcome.Extracted;
            var objectiveCredits = (result.Objectives ?? []).Where(o => o.PlayerId == pr.PlayerId && o.Completed).Sum(o => o.Credits);
            if (s.Players.TryGetValue(pr.PlayerId, out var pl) && extracted && !result.Practice)
            {
                pl.Credits += objectiveCredits;
                pl.Earned += objectiveCredits;
            }
            Social.Progress(s, pr.PlayerId, raid.Manifest.RaidType, extracted, kills.GetValueOrDefault(pr.PlayerId) ?? new());
            players[pr.PlayerId.ToString()] = new JsonObject
            {
                ["outcome"] = pr.Outcome.ToString(), ["shipsReturned"] = pp.Returned, ["shipsLost"] = pp.Lost,
                ["itemsGained"] = pp.Gained, ["itemsLost"] = pp.LostItems, ["warPoints"] = pp.War,
                ["objectiveCredits"] = extracted ? objectiveCredits : 0,
            };
        }
        raid.Report = new JsonObject
        {
            ["raidId"] = raid.Id.ToString(), ["raidType"] = raid.Manifest.RaidType, ["outcome"] = result.Players.Any(p => p.Outcome == PlayerOutcome.Extracted) ? "Extracted" : "Lost",
            ["durationSeconds"] = result.Stats.DurationSeconds, ["stats"] = ToNode(result.Stats), ["players"] = players,
        };
        foreach (var p in raid.Manifest.Players)
            s.Notify(p.PlayerId, "raid_report", $"Raid report: {raid.Manifest.RaidType}", new JsonObject { ["raidId"] = raid.Id.ToString(), ["report"] = raid.Report.DeepClone() });
        Release(s, raid);
    }

    /// <summary>The player's raid that is queued, assigned or running.</summary>
    public static Raid? ActiveRaid(Store s, Guid player) => s.Raids.Values.FirstOrDefault(r =>
        r.State is "Assigned" or "Running" && r.Manifest.Players.Any(p => p.PlayerId == player));

    static bool Sees(Store s, Ticket t, Guid player) => t.Owner == player || t.PartyId is { } pid && s.Parties.TryGetValue(pid, out var p) && p.Members.Any(m => m.PlayerId == player);

    static JsonObject Join(Raid r, Guid player) => new()
    {
        ["raidId"] = r.Id.ToString(), ["serverHost"] = r.Host, ["serverPort"] = r.Port, ["joinToken"] = r.Tokens.GetValueOrDefault(player),
        ["raidType"] = r.Manifest.RaidType, ["state"] = r.State,
    };

    static JsonObject TicketJson(Store s, Ticket t, Guid player)
    {
        var o = new JsonObject
        {
            ["ticketId"] = t.Id.ToString(), ["id"] = t.Id.ToString(), ["state"] = t.State.ToString(), ["status"] = t.State.ToString(),
            ["raidType"] = t.RaidType, ["raidMode"] = t.RaidMode, ["queue"] = t.Queue, ["region"] = t.Region,
            ["enqueuedAt"] = Time(t.EnqueuedAt), ["raidId"] = t.RaidId?.ToString(), ["failureCode"] = t.FailureCode,
            ["reason"] = t.RaidId is { } id && s.Raids.TryGetValue(id, out var rr) ? rr.Reason : null,
        };
        if (t.State == TicketState.Assigned && t.RaidId is { } rid && s.Raids.TryGetValue(rid, out var r) && r.State is "Assigned" or "Running")
            foreach (var (k, v) in Join(r, player)) if (k != "state") o[k] = v?.DeepClone();
        return o;
    }

    /// <summary>The raid server's id when its X-Server-Key matches BRARATO_SERVER_KEY.</summary>
    static string? ServerOf(Store s, HttpContext c)
    {
        var key = c.Request.Headers["X-Server-Key"].ToString();
        if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(key), System.Text.Encoding.UTF8.GetBytes(s.ServerKey))) return null;
        var id = c.Request.Headers["X-Server-Id"].ToString();
        return id.Length > 0 ? id : "raid-server";
    }
}
