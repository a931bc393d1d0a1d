// Stand-in for the ship-raid game's HTTP API server, which is not in the code: hangar, ships, blueprints,
// builder, templates, inventory, crafting, research, market and traders.
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Brarato.Core.Crafting;
using Brarato.Core.Gameplay;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using static Brarato.GameApi.Host;

namespace Brarato.GameApi;

public static class Economy
{
    public const long StartCredits = 5000;
    const int MaxRunningJobs = 5;

    /// <summary>A new pilot gets the content's starter blueprints and the parts, fuel and a magazine per gun for the first of them.</summary>
    public static void Starter(Store s, Player p)
    {
        foreach (var f in s.Content.StarterBlueprints)
        {
            var bp = SaveNew(s, p, f.Blueprint.Clone(), f.Id);
            if (s.Blueprints.Values.Count(b => b.Owner == p.Id) != 1) continue;
            foreach (var (item, n) in s.BillOf(bp.Blueprint)) Store.Add(p.Stash, item, n);
            if (s.Content.Items.ContainsKey(Extraction.FuelItemId)) Store.Add(p.Stash, Extraction.FuelItemId, FuelNeeded(s, bp.Blueprint));
            foreach (var w in bp.Blueprint.Modules.Select(m => s.Content.Modules.TryGet(m.ModuleId, out var d) ? d.WeaponId : null))
                if (w != null && s.Content.Weapons.TryGetValue(w, out var wd) && wd.AmmoItemId is { } ammo && s.Content.Items.TryGetValue(ammo, out var a))
                    Store.Add(p.Stash, ammo, a.StackSize);
        }
    }

    static Bp SaveNew(Store s, Player p, Blueprint blueprint, string name)
    {
        blueprint.Id = Guid.NewGuid();
        blueprint.Name = name;
        blueprint.Revision = 1;
        var bp = new Bp { Id = blueprint.Id, Owner = p.Id, Blueprint = blueprint, Report = s.Validate(blueprint) };
        s.Blueprints[bp.Id] = bp;
        return bp;
    }

    public static void Map(Host h)
    {
        var s = h.S;

        // ---- hangar ----
        h.Map("GET", "api/hangar", c => Ok(new JsonObject
        {
            ["player"] = new JsonObject { ["id"] = c.P.Id.ToString(), ["name"] = c.P.Name, ["reputation"] = Rep(c.P) },
            ["credits"] = c.P.Credits,
            ["reputation"] = Rep(c.P),
            ["ships"] = new JsonArray(s.Ships.Values.Where(x => x.Owner == c.P.Id && x.Status != ShipStatus.Destroyed).Select(x => ShipJson(s, x)).ToArray<JsonNode?>()),
            ["blueprints"] = new JsonArray(s.Blueprints.Values.Where(b => b.Owner == c.P.Id).Select(b => BpJson(b)).ToArray<JsonNode?>()),
            ["craftingJobs"] = new JsonArray(s.Jobs.Values.Where(j => j.Owner == c.P.Id && !j.Collected).Select(j => JobJson(s, j)).ToArray<JsonNode?>()),
            ["inventory"] = StashJson(s, c.P),
            ["revision"] = Revision(s, c.P),
        }));

        // ---- blueprints ----
        h.Map("GET", "api/blueprints/{id}", c => s.Blueprints.TryGetValue(c.RouteId(), out var b) && b.Owner == c.P.Id
            ? Ok(BpJson(b)) : NotFound("blueprint"));
        h.Map("POST", "api/blueprints", c =>
        {
            if (s.Blueprints.Values.Count(b => b.Owner == c.P.Id) >= s.BlueprintSlots(c.P))
                return Err(409, "blueprint_slots_full", "All blueprint slots are used: research adds more.");
            if (ReadBlueprint(c.B) is not { } bp) return Err(400, "blueprint_unreadable", "The blueprint could not be read.");
            return new R(201, BpJson(SaveNew(s, c.P, bp, c.Str("name") ?? bp.Name)));
        });
        h.Map("PUT", "api/blueprints/{id}", c =>
        {
            if (!s.Blueprints.TryGetValue(c.RouteId(), out var b) || b.Owner != c.P.Id) return NotFound("blueprint");
            if (ReadBlueprint(c.B) is not { } bp) return Err(400, "blueprint_unreadable", "The blueprint could not be read.");
            bp.Id = b.Id;
            bp.Name = c.Str("name") ?? bp.Name;
            bp.Revision = b.Blueprint.Revision + 1;
            b.Blueprint = bp;
            b.Report = s.Validate(bp);
            b.Updated = DateTimeOffset.UtcNow;
            return Ok(BpJson(b));
        });
        h.Map("DELETE", "api/blueprints/{id}", c =>
            s.Blueprints.TryGetValue(c.RouteId(), out var b) && b.Owner == c.P.Id && s.Blueprints.Remove(b.Id) ? None : NotFound("blueprint"));

        // ---- ships ----
        h.Map("POST", "api/ships", c =>
        {
            if (!s.Blueprints.TryGetValue(Id(c.B, "blueprintId") ?? Guid.Empty, out var b) || b.Owner != c.P.Id) return NotFound("blueprint");
            if (!b.Report.IsValid)
                return Err(422, "blueprint_invalid", null, new JsonArray(b.Report.Errors.Select(i => (JsonNode?)new JsonObject { ["code"] = i.Code, ["message"] = i.Message }).ToArray()));
            var bill = s.BillOf(b.Blueprint).Select(kv => new ItemAmount(kv.Key, kv.Value)).ToList();
            if (!Store.Has(c.P.Stash, bill))
                return Err(409, "insufficient_items", null, new JsonArray(bill.Where(i => c.P.Stash.GetValueOrDefault(i.ItemId) < i.Count)
                    .Select(i => (JsonNode?)new JsonObject { ["code"] = "missing", ["message"] = $"{i.ItemId}: {c.P.Stash.GetValueOrDefault(i.ItemId)}/{i.Count}" }).ToArray()));
            Store.Take(c.P.Stash, bill);
            var ship = new Ship { Owner = c.P.Id, Name = c.Str("name") is { Length: > 0 } n ? n : b.Blueprint.Name, BlueprintId = b.Id, Blueprint = b.Blueprint.Clone() };
            ship.Hp = FullHp(s, ship.Blueprint);
            s.Ships[ship.Id] = ship;
            return new R(201, ShipJson(s, ship));
        });
        h.Map("DELETE", "api/ships/{id}", c =>
        {
            if (OwnShip(s, c) is not { } ship) return NotFound("ship");
            if (ship.Status != ShipStatus.Hangar) return Err(409, "ship_deployed");
            foreach (var (k, v) in ship.Cargo.Concat(ship.Ammo)) Store.Add(c.P.Stash, k, v);
            s.Ships.Remove(ship.Id);
            return None;
        });
        h.Map("POST", "api/ships/{id}/repair", c =>
        {
            if (OwnShip(s, c) is not { } ship) return NotFound("ship");
            if (ship.Status != ShipStatus.Hangar) return Err(409, "ship_deployed");
            var full = FullHp(s, ship.Blueprint);
            var value = full.Sum(kv => (long)Math.Ceiling(kv.Value - ship.Hp.GetValueOrDefault(kv.Key, kv.Value)));
            if (c.P.Credits < value) return Err(409, "insufficient_credits");
            c.P.Credits -= value;
            ship.Hp = full;
            ship.Revision++;
            return Ok(ShipJson(s, ship));
        });
        h.Map("POST", "api/ships/{id}/loadout", c =>
        {
            if (OwnShip(s, c) is not { } ship) return NotFound("ship");
            if (ship.Status != ShipStatus.Hangar) return Err(409, "ship_deployed");
            foreach (var (key, bag) in new[] { ("ammo", ship.Ammo), ("cargo", ship.Cargo) })
                if (Get(c.B, key) is JsonArray want)
                {
                    foreach (var (k, v) in bag) Store.Add(c.P.Stash, k, v);
                    bag.Clear();
                    foreach (var n in want)
                        if (Str(n, "itemId") is { } item && Int(n, "count") is > 0 and var cnt)
                        {
                            var take = Math.Min(cnt, c.P.Stash.GetValueOrDefault(item));
                            Store.Add(c.P.Stash, item, -take);
                            Store.Add(bag, item, take);
                        }
                }
            ship.Revision++;
            return Ok(ShipJson(s, ship));
        });
        h.Map("GET", "api/ships/{id}/crew", c =>
        {
            if (!s.Ships.TryGetValue(c.RouteId(), out var ship)) return NotFound("ship");
            var stats = ShipStatsCalculator.Compute(ship.Blueprint, s.Content.Modules);
            return Ok(new JsonObject
            {
                ["shipId"] = ship.Id.ToString(),
                ["stations"] = ToNode(stats.CrewStations),
                ["crew"] = new JsonArray(ship.Crew.Select(kv => (JsonNode?)new JsonObject
                {
                    ["playerId"] = kv.Key.ToString(), ["name"] = s.Players.GetValueOrDefault(kv.Key)?.Name,
                    ["stations"] = new JsonArray(kv.Value.Select(x => (JsonNode?)x).ToArray()),
                }).ToArray()),
            });
        });
        h.Map("PUT", "api/ships/{ship}/crew/{playerId}", c =>
        {
            if (!s.Ships.TryGetValue(c.RouteId("ship"), out var ship) || ship.Owner != c.P.Id) return Err(403, "not_ship_owner");
            if (!s.Players.ContainsKey(c.RouteId("playerId"))) return NotFound("player");
            var stations = (Get(c.B, "stations") as JsonArray ?? new()).Select(x => x?.ToString() ?? "").ToList();
            if (stations.Any(x => !Enum.TryParse<CrewStation>(x, true, out var st) || st == CrewStation.None)) return Err(400, "invalid_station");
            ship.Crew[c.RouteId("playerId")] = stations;
            return Ok(new JsonObject { ["shipId"] = ship.Id.ToString(), ["playerId"] = c.Route("playerId"), ["stations"] = Get(c.B, "stations")?.DeepClone() });
        });
        h.Map("DELETE", "api/ships/{ship}/crew/{playerId}", c =>
        {
            if (!s.Ships.TryGetValue(c.RouteId("ship"), out var ship) || ship.Owner != c.P.Id) return Err(403, "not_ship_owner");
            ship.Crew.Remove(c.RouteId("playerId"));
            return None;
        });

        // ---- builder assemblies ----
        h.Map("GET", "api/builder/assemblies", c => Ok(new JsonObject
        {
            ["items"] = new JsonArray(s.Assemblies.Values.Where(a => a.Owner == c.P.Id).Select(AssemblyJson).ToArray<JsonNode?>()),
        }));
        h.Map("POST", "api/builder/assemblies/import", c =>
        {
            var results = new JsonArray();
            foreach (var n in Get(c.B, "items") as JsonArray ?? new())
            {
                var clientId = Str(n, "clientId");
                var existing = s.Assemblies.Values.FirstOrDefault(a => a.Owner == c.P.Id && clientId != null && a.ClientId == clientId);
                if (Get(n, "modules") is not JsonArray mods || mods.Count == 0)
                {
                    results.Add(new JsonObject { ["clientId"] = clientId, ["status"] = "error", ["error"] = "no modules" });
                    continue;
                }
                var a = existing ?? new Assembly { Owner = c.P.Id, ClientId = clientId };
                a.Name = Str(n, "name") ?? a.Name;
                a.Modules = (JsonArray)mods.DeepClone();
                s.Assemblies[a.Id] = a;
                results.Add(new JsonObject { ["clientId"] = clientId, ["id"] = a.Id.ToString(), ["status"] = existing is null ? "created" : "updated" });
            }
            return Ok(new JsonObject { ["results"] = results });
        });
        h.Map("PUT", "api/builder/assemblies/{id}", c =>
        {
            if (!s.Assemblies.TryGetValue(c.RouteId(), out var a) || a.Owner != c.P.Id) return NotFound("assembly");
            a.Name = c.Str("name") ?? a.Name;
            return Ok(AssemblyJson(a));
        });
        h.Map("DELETE", "api/builder/assemblies/{id}", c =>
            s.Assemblies.TryGetValue(c.RouteId(), out var a) && a.Owner == c.P.Id && s.Assemblies.Remove(a.Id) ? None : NotFound("assembly"));

        // ---- templates ----
        h.Map("GET", "api/templates", c =>
        {
            var q = c.Query("q") ?? "";
            var mine = c.Query("mine") == "true";
            var list = s.Templates.Values
                .Where(t => !mine || t.Author == c.P.Id)
                .Where(t => q.Length == 0 || t.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || t.RoleTag.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Where(t => t.Author == c.P.Id || !Hidden(t))
                .OrderByDescending(t => t.Imports).ThenByDescending(t => t.CreatedAt).ToList();
            var take = int.TryParse(c.Query("take"), out var tk) ? tk : 50;
            var skip = int.TryParse(c.Query("skip"), out var sk) ? sk : 0;
            return Ok(new JsonObject { ["total"] = list.Count, ["items"] = new JsonArray(list.Skip(skip).Take(take).Select(t => TemplateJson(s, t, c.P, false)).ToArray<JsonNode?>()) });
        });
        h.Map("GET", "api/templates/{id}", c =>
        {
            if (!s.Templates.TryGetValue(c.RouteId(), out var t) || Hidden(t) && t.Author != c.P.Id) return NotFound("template");
            var o = TemplateJson(s, t, c.P, true);
            o["template"] = TemplateJson(s, t, c.P, false);
            return Ok(o);
        });
        h.Map("POST", "api/templates", c =>
        {
            if (!s.Blueprints.TryGetValue(Id(c.B, "blueprintId") ?? Guid.Empty, out var b) || b.Owner != c.P.Id) return NotFound("blueprint");
            if (!b.Report.IsValid) return Err(422, "blueprint_invalid", null, Issues(b.Report));
            var t = new Template { Author = c.P.Id, SourceBlueprintId = b.Id, Blueprint = b.Blueprint.Clone() };
            Describe(t, c);
            s.Templates[t.Id] = t;
            return new R(201, TemplateJson(s, t, c.P, true));
        });
        h.Map("PUT", "api/templates/{id}", c =>
        {
            if (!s.Templates.TryGetValue(c.RouteId(), out var t) || t.Author != c.P.Id) return NotFound("template");
            if (Id(c.B, "blueprintId") is { } bid && s.Blueprints.TryGetValue(bid, out var b) && b.Owner == c.P.Id)
            {
                if (!b.Report.IsValid) return Err(422, "blueprint_invalid", null, Issues(b.Report));
                t.Blueprint = b.Blueprint.Clone();
                t.SourceBlueprintId = b.Id;
            }
            Describe(t, c);
            t.Revision++;
            return Ok(TemplateJson(s, t, c.P, true));
        });
        h.Map("DELETE", "api/templates/{id}", c => !s.Templates.TryGetValue(c.RouteId(), out var t) ? NotFound("template")
            : t.Author != c.P.Id ? Err(403, "not_author", "Only its author can unpublish a template.") : s.Templates.Remove(t.Id) ? None : NotFound("template"));
        h.Map("POST", "api/templates/{id}/import", c =>
        {
            if (!s.Templates.TryGetValue(c.RouteId(), out var t) || (Hidden(t) && t.Author != c.P.Id)) return NotFound("template");
            if (s.Blueprints.Values.Count(b => b.Owner == c.P.Id) >= s.BlueprintSlots(c.P))
                return Err(409, "blueprint_slots_full", "All blueprint slots are used: research adds more.");
            t.Imports++;
            var bp = SaveNew(s, c.P, t.Blueprint.Clone(), t.Name);
            var o = BpJson(bp);
            o["templateId"] = t.Id.ToString();
            return new R(201, o);
        });
        h.Map("POST", "api/templates/{id}/report", c =>
        {
            if (!s.Templates.TryGetValue(c.RouteId(), out var t)) return NotFound("template");
            t.Reports.Add(c.Str("reason") ?? "reported");
            return Ok(new JsonObject { ["id"] = t.Id.ToString(), ["reports"] = t.Reports.Count, ["hidden"] = Hidden(t) });
        });

        // ---- inventory ----
        h.Map("GET", "api/inventory", c =>
        {
            var loc = c.Query("location") ?? "stash";
            if (loc == "stash")
            {
                var items = StashJson(s, c.P);
                return Ok(new JsonObject { ["location"] = "stash", ["items"] = items, ["used"] = c.P.Stash.Values.Sum() });
            }
            return ParseShip(s, c, loc) is { } ship ? Ok(ShipInventory(s, ship)) : NotFound("ship");
        });
        h.Map("POST", "api/inventory/transfer", c =>
        {
            var item = c.Str("itemId") ?? "";
            var qty = c.Int("quantity", c.Int("count"));
            if (qty <= 0 || !s.Content.Items.ContainsKey(item)) return Err(400, "invalid_request", "Unknown item or quantity.");
            var from = Bag(s, c, c.Str("from") ?? "stash", out var fromShip);
            var to = Bag(s, c, c.Str("to") ?? "stash", out var toShip);
            if (from is null || to is null) return NotFound("ship");
            if (fromShip != null && toShip != null && fromShip != toShip) return Err(400, "ship_to_ship_unsupported");
            if ((fromShip ?? toShip) is { Status: not ShipStatus.Hangar }) return Err(409, "ship_deployed");
            if (from.GetValueOrDefault(item) < qty) return Err(409, "insufficient_items");
            var def = s.Content.Items[item];
            if (toShip != null && ReferenceEquals(to, toShip.Cargo))
            {
                var stats = ShipStatsCalculator.Compute(toShip.Blueprint, s.Content.Modules);
                if (CargoUsed(s, toShip) + def.Volume * qty > stats.CargoCapacity + 1e-3f) return Err(409, "cargo_capacity_exceeded");
            }
            if (toShip != null && ReferenceEquals(to, toShip.Ammo) && item == Extraction.FuelItemId)
            {
                if (!Extraction.LoadoutFuelFits(ShipStatsCalculator.Compute(toShip.Blueprint, s.Content.Modules), toShip.Ammo.GetValueOrDefault(item) + qty))
                    return Err(409, "loadout_capacity_exceeded");
            }
            else if (toShip != null && ReferenceEquals(to, toShip.Ammo))
            {
                var groups = Groups(s, toShip).Where(g => Str(g, "ammoItemId") == item).ToList();
                if (groups.Count == 0) return Err(409, "incompatible_ammo");
                if (toShip.Ammo.GetValueOrDefault(item) + qty > groups.Sum(g => Int(g, "capacity"))) return Err(409, "loadout_capacity_exceeded");
            }
            Store.Add(from, item, -qty);
            Store.Add(to, item, qty);
            if (fromShip != null) fromShip.Revision++;
            if (toShip != null) toShip.Revision++;
            return Ok(new JsonObject { ["itemId"] = item, ["quantity"] = qty, ["from"] = c.Str("from"), ["to"] = c.Str("to"), ["revision"] = Revision(s, c.P) });
        });
        h.Map("POST", "api/inventory/damaged/{instanceId}/repair", c =>
        {
            // The instance id names a damaged module on a ship: "{shipId}:{slot}".
            var parts = c.Route("instanceId").Split(':');
            if (parts.Length != 2 || !Guid.TryParse(parts[0], out var sid) || !int.TryParse(parts[1], out var slot)
                || !s.Ships.TryGetValue(sid, out var ship) || ship.Owner != c.P.Id) return NotFound("item");
            var full = FullHp(s, ship.Blueprint);
            if (!full.TryGetValue(slot, out var max)) return NotFound("item");
            var cost = (long)Math.Ceiling(max - ship.Hp.GetValueOrDefault(slot, max));
            if (c.P.Credits < cost) return Err(409, "insufficient_credits");
            c.P.Credits -= cost;
            ship.Hp[slot] = max;
            ship.Revision++;
            return Ok(new JsonObject { ["instanceId"] = c.Route("instanceId"), ["hp"] = max, ["cost"] = cost });
        });

        // ---- crafting ----
        h.Map("GET", "api/crafting/recipes", c => Ok(new JsonArray(s.Content.Recipes.Values.OrderBy(r => r.Id, StringComparer.Ordinal).Select(r => (JsonNode?)new JsonObject
        {
            ["id"] = r.Id, ["outputItemId"] = r.OutputItemId, ["outputCount"] = r.OutputCount, ["station"] = r.Station,
            ["durationSeconds"] = r.CraftSeconds, ["creditCost"] = r.Fee, ["locked"] = s.RecipeLocked(c.P, r.Id),
            ["inputs"] = new JsonObject(r.Inputs.GroupBy(i => i.ItemId).Select(g => KeyValuePair.Create(g.Key, (JsonNode?)g.Sum(i => i.Count)))),
            ["outputs"] = new JsonObject { [r.OutputItemId] = r.OutputCount },
        }).ToArray())));
        h.Map("GET", "api/crafting/jobs", c => Ok(new JsonArray(s.Jobs.Values.Where(j => j.Owner == c.P.Id && !j.Collected)
            .OrderBy(j => j.Started).Select(j => JobJson(s, j)).ToArray<JsonNode?>())));
        h.Map("POST", "api/crafting/craft", c =>
        {
            if (!s.Content.Recipes.TryGetValue(c.Str("recipeId") ?? "", out var r)) return NotFound("recipe");
            var runs = Math.Max(1, c.Int("count", 1));
            return Craft(s, c.P, r, runs) is { } err ? err : new R(201, JobJson(s, s.Jobs.Values.Last()));
        });
        h.Map("POST", "api/crafting/jobs/{id}/collect", c =>
        {
            if (!s.Jobs.TryGetValue(c.RouteId(), out var j) || j.Owner != c.P.Id) return NotFound("job");
            if (j.Collected) return Err(409, "already_collected");
            if (j.Done > DateTimeOffset.UtcNow) return Err(409, "job_not_finished");
            var r = s.Content.Recipes[j.RecipeId];
            j.Collected = true;
            Store.Add(c.P.Stash, r.OutputItemId, r.OutputCount * j.Runs);
            return Ok(JobJson(s, j));
        });
        h.Map("POST", "api/crafting/plan", c => PlanFor(s, c) is var (plan, err) && err != null ? err : Ok(PlanJson(c.P, plan!)));
        h.Map("POST", "api/crafting/queue-plan", c =>
        {
            var (plan, err) = PlanFor(s, c);
            if (err != null) return err;
            var queued = new JsonArray();
            // Steps whose inputs are in the stash now start; the rest wait for their inputs.
            foreach (var step in plan!.Steps.OrderByDescending(x => x.Depth))
            {
                if (s.Jobs.Values.Count(j => j.Owner == c.P.Id && !j.Collected) >= MaxRunningJobs) break;
                var r = s.Content.Recipes[step.RecipeId];
                if (Craft(s, c.P, r, step.Runs) is null) queued.Add(JobJson(s, s.Jobs.Values.Last()));
            }
            var (after, _) = PlanFor(s, c);
            var rest = PlanJson(c.P, after!);
            return Ok(new JsonObject { ["queued"] = queued, ["remaining"] = rest });
        });

        // ---- research ----
        h.Map("GET", "api/research", c =>
        {
            var nodes = new JsonArray();
            foreach (var n in s.Content.Research.Nodes)
            {
                var o = (JsonObject)ToNode(n)!;
                o["state"] = ResearchState(s, c.P, n.Id);
                if (c.P.Running == n.Id) { o["startedAt"] = Time(c.P.RunStart); o["completesAt"] = Time(c.P.RunEnd); }
                // A running node's share of its time gone by; a done node 1.
                o["progress"] = c.P.Research.Contains(n.Id) ? 1 : c.P.Running != n.Id ? 0
                    : c.P.RunEnd <= c.P.RunStart ? 1 : Math.Clamp((DateTimeOffset.UtcNow - c.P.RunStart) / (c.P.RunEnd - c.P.RunStart), 0, 1);
                nodes.Add(o);
            }
            return Ok(new JsonObject
            {
                ["nodes"] = nodes,
                ["unlocked"] = new JsonObject
                {
                    ["modules"] = new JsonArray(s.UnlockedModules(c.P).Select(x => (JsonNode?)x).ToArray()),
                    ["recipes"] = new JsonArray(s.UnlockedRecipes(c.P).Select(x => (JsonNode?)x).ToArray()),
                    ["blueprintSlots"] = s.BlueprintSlots(c.P),
                },
                ["blueprintSlotsUsed"] = s.Blueprints.Values.Count(b => b.Owner == c.P.Id),
            });
        });
        h.Map("POST", "api/research/{id}/start", c =>
        {
            var node = s.Content.Research.Nodes.FirstOrDefault(n => n.Id == c.Route("id"));
            if (node is null) return NotFound("research");
            var state = ResearchState(s, c.P, node.Id);
            if (state == "completed") return Err(409, "already_researched");
            if (c.P.Running != null) return Err(409, "research_busy", "One research at a time.");
            if (state == "locked") return Err(409, "prerequisites_missing", "Finish the prerequisites first.");
            if (c.P.Credits < node.Cost.Credits) return Err(409, "insufficient_credits");
            if (!Store.Has(c.P.Stash, node.Cost.Items)) return Err(409, "insufficient_items");
            c.P.Credits -= node.Cost.Credits;
            Store.Take(c.P.Stash, node.Cost.Items);
            c.P.Running = node.Id;
            c.P.RunStart = DateTimeOffset.UtcNow;
            c.P.RunEnd = c.P.RunStart.AddSeconds(node.Cost.Seconds);
            return Ok(new JsonObject { ["id"] = node.Id, ["state"] = "running", ["startedAt"] = Time(c.P.RunStart), ["completesAt"] = Time(c.P.RunEnd) });
        });
        h.Map("POST", "api/research/{id}/complete", c =>
        {
            if (c.P.Running != c.Route("id")) return Err(409, "research_not_running");
            if (c.P.RunEnd > DateTimeOffset.UtcNow) return Err(409, "research_not_finished", "The research is not finished yet.");
            c.P.Research.Add(c.P.Running!);
            c.P.Running = null;
            return Ok(new JsonObject { ["id"] = c.Route("id"), ["state"] = "completed" });
        });

        // ---- market ----
        h.Map("GET", "api/market/listings", c =>
        {
            var item = c.Query("itemId");
            return Ok(new JsonArray(s.Listings.Values.Where(l => item == null || l.ItemId == item).OrderBy(l => l.Price).ThenBy(l => l.At)
                .Select(l => (JsonNode?)new JsonObject
                {
                    ["id"] = l.Id.ToString(), ["itemId"] = l.ItemId, ["quantity"] = l.Quantity, ["pricePerUnit"] = l.Price,
                    ["sellerId"] = l.Seller.ToString(), ["sellerName"] = s.Players.GetValueOrDefault(l.Seller)?.Name, ["createdAt"] = Time(l.At),
                }).ToArray()));
        });
        h.Map("POST", "api/market/listings", c =>
        {
            var item = c.Str("itemId") ?? "";
            var qty = c.Int("quantity");
            var price = c.Int("pricePerUnit");
            if (qty <= 0 || price <= 0 || !s.Content.Items.ContainsKey(item)) return Err(400, "invalid_request", "Item, quantity and price are required.");
            if (c.P.Stash.GetValueOrDefault(item) < qty) return Err(409, "insufficient_items");
            Store.Add(c.P.Stash, item, -qty);
            var l = new Listing(Guid.NewGuid(), c.P.Id, item, price, DateTimeOffset.UtcNow) { Quantity = qty };
            s.Listings[l.Id] = l;
            return new R(201, new JsonObject { ["id"] = l.Id.ToString(), ["itemId"] = item, ["quantity"] = qty, ["pricePerUnit"] = price, ["sellerId"] = c.P.Id.ToString() });
        });
        h.Map("POST", "api/market/listings/{id}/buy", c =>
        {
            if (!s.Listings.TryGetValue(c.RouteId(), out var l)) return NotFound("listing");
            if (l.Seller == c.P.Id) return Err(409, "own_listing", "That is your own listing.");
            var qty = Math.Clamp(c.Int("quantity", l.Quantity), 1, l.Quantity);
            var cost = l.Price * qty;
            if (c.P.Credits < cost) return Err(409, "insufficient_credits");
            c.P.Credits -= cost;
            Store.Add(c.P.Stash, l.ItemId, qty);
            if (s.Players.TryGetValue(l.Seller, out var seller))
            {
                seller.Credits += cost;
                seller.Earned += cost;
                s.Notify(seller.Id, "market_sale", $"Sold {qty}× {l.ItemId}", new JsonObject { ["itemId"] = l.ItemId, ["quantity"] = qty, ["credits"] = cost });
            }
            s.Trades.Add(new Trade(l.ItemId, l.Price, qty, DateTimeOffset.UtcNow));
            if ((l.Quantity -= qty) == 0) s.Listings.Remove(l.Id);
            return Ok(new JsonObject { ["itemId"] = l.ItemId, ["quantity"] = qty, ["credits"] = c.P.Credits });
        });
        h.Map("DELETE", "api/market/listings/{id}", c =>
        {
            if (!s.Listings.TryGetValue(c.RouteId(), out var l) || l.Seller != c.P.Id) return NotFound("listing");
            Store.Add(c.P.Stash, l.ItemId, l.Quantity);
            s.Listings.Remove(l.Id);
            return None;
        });
        h.Map("GET", "api/market/history/{itemId}", c =>
        {
            var range = (c.Query("range") ?? "24h") switch { "1h" => TimeSpan.FromHours(1), "7d" => TimeSpan.FromDays(7), "30d" => TimeSpan.FromDays(30), _ => TimeSpan.FromHours(24) };
            var since = DateTimeOffset.UtcNow - range;
            var trades = s.Trades.Where(t => t.ItemId == c.Route("itemId") && t.At >= since).ToList();
            var qty = trades.Sum(t => t.Quantity);
            return Ok(new JsonObject
            {
                ["itemId"] = c.Route("itemId"),
                ["points"] = new JsonArray(trades.Select(t => (JsonNode?)new JsonObject { ["t"] = Time(t.At), ["price"] = t.Price, ["quantity"] = t.Quantity }).ToArray()),
                ["vwap"] = qty == 0 ? null : Math.Round((double)trades.Sum(t => t.Price * t.Quantity) / qty, 2),
                ["trades"] = trades.Count,
                ["volume"] = qty,
            });
        });

        // ---- traders: one per faction, dealing in the content's items at their base value ----
        h.Map("GET", "api/traders", c => Ok(new JsonArray(s.Content.Factions.Values.OrderBy(f => f.Id, StringComparer.Ordinal).Select(f => (JsonNode?)new JsonObject
        {
            ["id"] = f.Id, ["name"] = f.Name, ["factionId"] = f.Id, ["reputation"] = s.Rep(c.P, f.Id),
            ["offers"] = new JsonArray(Offers(s, f.Id).Select(o => (JsonNode?)new JsonObject
            {
                ["itemId"] = o.Item.Id, ["buyPrice"] = o.Buy, ["sellPrice"] = o.Sell, ["stock"] = s.TraderStock.GetValueOrDefault($"{f.Id}:{o.Item.Id}", -1),
                ["minReputation"] = o.MinRep, ["locked"] = s.Rep(c.P, f.Id) < o.MinRep,
            }).ToArray()),
        }).ToArray())));
        h.Map("POST", "api/traders/{id}/{verb}", c =>
        {
            var faction = c.Route("id");
            if (!s.Content.Factions.ContainsKey(faction)) return NotFound("trader");
            var offer = Offers(s, faction).FirstOrDefault(o => o.Item.Id == c.Str("itemId"));
            if (offer.Item is null) return Err(404, "offer_not_found", "The trader does not deal in this item.");
            var qty = Math.Max(1, c.Int("quantity", 1));
            var stockKey = $"{faction}:{offer.Item.Id}";
            switch (c.Route("verb"))
            {
                case "buy":
                    if (s.Rep(c.P, faction) < offer.MinRep) return Err(403, "reputation_too_low", $"Needs reputation {offer.MinRep}.");
                    if (s.TraderStock.TryGetValue(stockKey, out var stock) && stock < qty) return Err(409, "out_of_stock", "The trader has not got that many.");
                    if (c.P.Credits < offer.Buy * qty) return Err(409, "insufficient_credits");
                    c.P.Credits -= offer.Buy * qty;
                    Store.Add(c.P.Stash, offer.Item.Id, qty);
                    if (s.TraderStock.ContainsKey(stockKey)) s.TraderStock[stockKey] -= qty;
                    break;
                case "sell":
                    if (c.P.Stash.GetValueOrDefault(offer.Item.Id) < qty) return Err(409, "insufficient_items");
                    Store.Add(c.P.Stash, offer.Item.Id, -qty);
                    c.P.Credits += offer.Sell * qty;
                    c.P.Earned += offer.Sell * qty;
                    if (s.TraderStock.ContainsKey(stockKey)) s.TraderStock[stockKey] += qty;
                    break;
                default: return NotFound("action");
            }
            return Ok(new JsonObject { ["itemId"] = offer.Item.Id, ["quantity"] = qty, ["credits"] = c.P.Credits, ["count"] = c.P.Stash.GetValueOrDefault(offer.Item.Id) });
        });
    }

    // ---- shared pieces ----

    static JsonObject Rep(Player p) => new(p.Reputation.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));

    public static int Revision(Store s, Player p) => HashCode.Combine(p.Credits, string.Join(",", p.Stash.Select(kv => kv.Key + kv.Value)),
        s.Ships.Values.Where(x => x.Owner == p.Id).Sum(x => x.Revision + (int)x.Status), s.Blueprints.Values.Count(b => b.Owner == p.Id)) & 0x7fffffff;

    static Blueprint? ReadBlueprint(JsonObject body)
    {
        try { return Get(body, "blueprint") is JsonObject o ? BlueprintSerializer.FromNode((JsonObject)o.DeepClone()) : null; }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or ArgumentException or NotSupportedException) { return null; }
    }

    static JsonArray Issues(ValidationReport r) => new(r.Issues.Select(i => (JsonNode?)new JsonObject
    {
        ["severity"] = i.Severity.ToString(), ["code"] = i.Code, ["message"] = i.Message,
    }).ToArray());

    public static JsonObject BpJson(Bp b)
    {
        var o = (JsonObject)ToNode(BlueprintDto.From(b.Blueprint, b.Report))!;
        o["id"] = b.Id.ToString();
        o["name"] = b.Blueprint.Name;
        o["revision"] = b.Blueprint.Revision;
        o["moduleCount"] = b.Blueprint.Modules.Count;
        o["updatedAt"] = Time(b.Updated);
        return o;
    }

    /// <summary>Jump fuel cells one extraction of this design costs.</summary>
    public static int FuelNeeded(Store s, Blueprint bp) => Extraction.FuelRequired(ShipStatsCalculator.Compute(bp, s.Content.Modules).Mass,
        bp.Modules.Any(m => s.Content.Modules.TryGet(m.ModuleId, out var d) && d.HasTag("jump_drive")), emergency: false);

    public static Dictionary<int, float> FullHp(Store s, Blueprint bp) => bp.Modules
        .Where(m => s.Content.Modules.TryGet(m.ModuleId, out _)).ToDictionary(m => m.Slot, m => s.Content.Modules.Get(m.ModuleId).MaxHp);

    static Ship? OwnShip(Store s, Ctx c) => s.Ships.TryGetValue(c.RouteId(), out var x) && x.Owner == c.P.Id && x.Status != ShipStatus.Destroyed ? x : null;

    static Ship? ParseShip(Store s, Ctx c, string loc)
    {
        var parts = loc.Split(':');
        return parts.Length >= 2 && parts[0] == "ship" && Guid.TryParse(parts[1], out var id) && s.Ships.TryGetValue(id, out var x)
            && x.Owner == c.P.Id && x.Status != ShipStatus.Destroyed ? x : null;
    }

    /// <summary>"stash", "ship:{id}" or "ship:{id}:cargo" (cargo), "ship:{id}:loadout" (magazines).</summary>
    static Dictionary<string, int>? Bag(Store s, Ctx c, string loc, out Ship? ship)
    {
        ship = null;
        if (loc == "stash") return c.P.Stash;
        ship = ParseShip(s, c, loc);
        return ship is null ? null : loc.EndsWith(":loadout", StringComparison.Ordinal) ? ship.Ammo : ship.Cargo;
    }

    static float CargoUsed(Store s, Ship ship) => ship.Cargo.Sum(kv => (s.Content.Items.GetValueOrDefault(kv.Key)?.Volume ?? 0) * kv.Value);

    /// <summary>Weapon groups: one per weapon type on the ship; a group's magazine holds a stack of its ammo per gun.</summary>
    static List<JsonObject> Groups(Store s, Ship ship)
    {
        var groups = new List<JsonObject>();
        foreach (var g in ship.Blueprint.Modules.Select(m => s.Content.Modules.TryGet(m.ModuleId, out var d) ? d.WeaponId : null)
                     .Where(w => w != null && s.Content.Weapons.ContainsKey(w)).GroupBy(w => w!))
        {
            var w = s.Content.Weapons[g.Key];
            var ammo = w.AmmoItemId;
            var cap = ammo != null && s.Content.Items.TryGetValue(ammo, out var a) ? a.StackSize * g.Count() : 0;
            groups.Add(new JsonObject
            {
                ["weaponId"] = w.Id, ["weaponName"] = w.Name, ["weapons"] = g.Count(), ["ammoItemId"] = ammo,
                ["capacity"] = cap, ["loaded"] = ammo == null ? 0 : ship.Ammo.GetValueOrDefault(ammo),
            });
        }
        return groups;
    }

    static JsonArray Items(Dictionary<string, int> bag) => new(bag.Select(kv => (JsonNode?)new JsonObject { ["itemId"] = kv.Key, ["count"] = kv.Value }).ToArray());

    static JsonArray Amounts(IEnumerable<ItemAmount> list) => new(list.Select(i => (JsonNode?)new JsonObject { ["itemId"] = i.ItemId, ["count"] = i.Count }).ToArray());

    public static JsonObject ShipJson(Store s, Ship ship)
    {
        var report = s.Validate(ship.Blueprint);
        var groups = Groups(s, ship);
        return new JsonObject
        {
            ["id"] = ship.Id.ToString(), ["name"] = ship.Name, ["ownerId"] = ship.Owner.ToString(),
            ["blueprintId"] = ship.BlueprintId.ToString(), ["blueprintRevision"] = ship.Blueprint.Revision,
            ["blueprint"] = ToNode(ship.Blueprint), ["isValid"] = report.IsValid, ["status"] = ship.Status.ToString(),
            ["revision"] = ship.Revision, ["moduleHp"] = ToNode(ship.Hp),
            ["cargo"] = Items(ship.Cargo), ["ammo"] = Items(ship.Ammo),
            ["ammoItemId"] = groups.Select(g => Str(g, "ammoItemId")).FirstOrDefault(a => a != null),
            ["loadout"] = new JsonObject
            {
                ["groups"] = new JsonArray(groups.ToArray<JsonNode?>()),
                ["capacity"] = groups.Sum(g => Int(g, "capacity")), ["loaded"] = ship.Ammo.Values.Sum(),
            },
        };
    }

    static JsonObject ShipInventory(Store s, Ship ship)
    {
        var stats = ShipStatsCalculator.Compute(ship.Blueprint, s.Content.Modules);
        var groups = Groups(s, ship);
        var full = FullHp(s, ship.Blueprint);
        return new JsonObject
        {
            ["ship"] = new JsonObject { ["id"] = ship.Id.ToString(), ["name"] = ship.Name, ["status"] = ship.Status.ToString(), ["editable"] = ship.Status == ShipStatus.Hangar },
            ["cargo"] = new JsonObject { ["items"] = Items(ship.Cargo), ["used"] = CargoUsed(s, ship), ["capacity"] = stats.CargoCapacity },
            ["loadout"] = new JsonObject { ["items"] = Items(ship.Ammo), ["groups"] = new JsonArray(groups.ToArray<JsonNode?>()) },
            ["equipped"] = new JsonArray(ship.Blueprint.Modules.Where(m => full.ContainsKey(m.Slot)).Select(m =>
            {
                var hp = ship.Hp.GetValueOrDefault(m.Slot, full[m.Slot]);
                return (JsonNode?)new JsonObject
                {
                    ["moduleId"] = m.ModuleId, ["slot"] = m.Slot, ["name"] = s.Content.Modules.Get(m.ModuleId).Name, ["hp"] = hp, ["maxHp"] = full[m.Slot],
                    ["condition"] = full[m.Slot] > 0 ? hp / full[m.Slot] : 1, ["instanceId"] = $"{ship.Id}:{m.Slot}",
                };
            }).ToArray()),
            ["items"] = Items(ship.Cargo),
            ["capacity"] = stats.CargoCapacity,
            ["used"] = CargoUsed(s, ship),
            ["groups"] = new JsonArray(groups.Select(g => (JsonNode?)g.DeepClone()).ToArray()),
            ["weapons"] = groups.Sum(g => Int(g, "weapons")),
        };
    }

    static JsonArray StashJson(Store s, Player p) => new(p.Stash.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv =>
    {
        var def = s.Content.Items.GetValueOrDefault(kv.Key);
        return (JsonNode?)new JsonObject
        {
            ["itemId"] = kv.Key, ["count"] = kv.Value, ["quantity"] = kv.Value, ["condition"] = 1,
            ["category"] = def?.Category.ToString(), ["rarity"] = def?.Rarity.ToString(), ["baseValue"] = def?.BaseValue,
        };
    }).ToArray());

    static JsonObject AssemblyJson(Assembly a) => new()
    {
        ["id"] = a.Id.ToString(), ["name"] = a.Name, ["clientId"] = a.ClientId, ["modules"] = a.Modules.DeepClone(),
    };

    static bool Hidden(Template t) => t.Reports.Count >= 3;

    static void Describe(Template t, Ctx c)
    {
        t.Name = c.Str("name") ?? (t.Name.Length > 0 ? t.Name : t.Blueprint.Name);
        t.RoleTag = c.Str("roleTag") ?? t.RoleTag;
        t.Description = c.Str("description") ?? t.Description;
    }

    static JsonObject TemplateJson(Store s, Template t, Player me, bool full)
    {
        var report = s.Validate(t.Blueprint);
        var stats = report.Stats;
        var o = new JsonObject
        {
            ["id"] = t.Id.ToString(), ["name"] = t.Name, ["roleTag"] = t.RoleTag, ["description"] = t.Description,
            ["authorName"] = s.Players.GetValueOrDefault(t.Author)?.Name, ["mine"] = t.Author == me.Id,
            ["sizeClass"] = ShipClassOf(stats), ["moduleCount"] = t.Blueprint.Modules.Count, ["importCount"] = t.Imports,
            ["mass"] = stats.Mass, ["crew"] = stats.CrewCapacity, ["forwardAcceleration"] = stats.MaxAcceleration(Direction.NegZ),
            ["hidden"] = Hidden(t), ["hiddenReason"] = Hidden(t) ? t.Reports[^1] : null, ["revision"] = t.Revision,
            ["sourceBlueprintId"] = t.SourceBlueprintId.ToString(), ["createdAt"] = Time(t.CreatedAt),
            ["issues"] = Issues(report),
            ["stats"] = ToNode(ShipStatsSummaryDto.From(stats)),
        };
        if (full) o["blueprint"] = ToNode(t.Blueprint);
        return o;
    }

    static string ShipClassOf(ShipStats stats) => stats.ModuleCount switch { < 12 => "small", < 40 => "medium", _ => "large" };

    static JsonObject JobJson(Store s, Job j)
    {
        var r = s.Content.Recipes[j.RecipeId];
        return new JsonObject
        {
            ["id"] = j.Id.ToString(), ["recipeId"] = j.RecipeId, ["count"] = j.Runs, ["outputItemId"] = r.OutputItemId,
            ["outputCount"] = r.OutputCount * j.Runs, ["startedAt"] = Time(j.Started), ["completesAt"] = Time(j.Done),
            ["state"] = j.Collected ? "Collected" : j.Done <= DateTimeOffset.UtcNow ? "Ready" : "Running",
        };
    }

    /// <summary>Starts a job: the inputs and fee leave the stash now, the output waits for collect.</summary>
    static R? Craft(Store s, Player p, RecipeDefinition r, int runs)
    {
        if (s.RecipeLocked(p, r.Id)) return Err(403, "recipe_locked", "Research unlocks this recipe.");
        if (s.Jobs.Values.Count(j => j.Owner == p.Id && !j.Collected) >= MaxRunningJobs) return Err(409, "crafting_queue_full");
        var inputs = r.Inputs.Select(i => new ItemAmount(i.ItemId, i.Count * runs)).ToList();
        if (!Store.Has(p.Stash, inputs)) return Err(409, "insufficient_items");
        if (p.Credits < (long)r.Fee * runs) return Err(409, "insufficient_credits");
        Store.Take(p.Stash, inputs);
        p.Credits -= (long)r.Fee * runs;
        var now = DateTimeOffset.UtcNow;
        var job = new Job { Owner = p.Id, RecipeId = r.Id, Runs = runs, Started = now, Done = now.AddSeconds(r.CraftSeconds * runs) };
        s.Jobs[job.Id] = job;
        return null;
    }

    static (CraftingPlan? Plan, R? Err) PlanFor(Store s, Ctx c)
    {
        var excluded = s.Content.Recipes.Keys.Where(id => s.RecipeLocked(c.P, id)).ToHashSet();
        var options = new PlannerOptions { ExcludedRecipes = excluded, PreferredRecipes = (Get(c.B, "preferredRecipes") as JsonObject)?.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "") };
        if (Get(c.B, "targets") is JsonObject targets)
            return (CraftingPlanner.Plan(s.Content, targets.ToDictionary(kv => kv.Key, kv => Int(targets, kv.Key)), c.P.Stash, options), null);
        if (!s.Blueprints.TryGetValue(Id(c.B, "blueprintId") ?? Guid.Empty, out var b) || b.Owner != c.P.Id) return (null, NotFound("blueprint"));
        return (CraftingPlanner.PlanBlueprint(s.Content, b.Blueprint, c.P.Stash, options), null);
    }

    static JsonObject PlanJson(Player p, CraftingPlan plan)
    {
        var o = (JsonObject)ToNode(new { plan.Complete, plan.Steps, plan.FromStock, plan.Missing, plan.Surplus, plan.TotalSeconds, plan.TotalFees })!;
        o["runs"] = plan.Steps.Sum(x => x.Runs);
        o["fees"] = plan.TotalFees;
        o["affordable"] = p.Credits >= plan.TotalFees;
        return o;
    }

    static string ResearchState(Store s, Player p, string id) =>
        p.Research.Contains(id) ? "completed"
        : p.Running == id ? "running"
        : s.Content.Research.Get(id).Prerequisites.All(p.Research.Contains) ? "available" : "locked";

    /// <summary>A trader buys at 60 % and sells at 120 % of the item's base value; rarer items need standing.</summary>
    static IEnumerable<(ItemDefinition Item, long Buy, long Sell, int MinRep)> Offers(Store s, string faction) =>
        s.Content.Items.Values.Where(i => i.BaseValue > 0).OrderBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => (i, (long)Math.Ceiling(i.BaseValue * 1.2), (long)Math.Floor(i.BaseValue * 0.6), (int)i.Rarity * 10));
}
