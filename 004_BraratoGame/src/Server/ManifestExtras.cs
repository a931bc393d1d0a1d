using System.Text.Json.Nodes;

namespace Brarato.Game.Server;

/// <summary>
/// A ship that boards with a carrier. Drones are entered separately as their own ships.
/// </summary>
public readonly record struct ManifestDocked(Guid ShipId, Guid CarrierShipId, int? BaySlot);

/// <summary>
/// Fields on raid.start.v1 that post-date the core schema. They sit beside the parsed
/// manifest rather than in it, so neither the shared contract nor a loose sample document
/// has to be rewritten to carry them.
///
/// The shared validator does not check this contract's schemaVersion. Adding properties
/// before the artifact is frozen is safe; after the freeze this becomes a versioned document.
/// </summary>
public static class ManifestExtras
{
    private static readonly Dictionary<Guid, List<ManifestDocked>> Docked = new();

    /// <summary>Reads optional fields. Unknown fields are ignored; missing ones mean an uncrewed solo raid.</summary>
    public static void Remember(string json)
    {
        try
        {
            // Without a readable raidId nothing is stored, so DockedFor returns an empty list for
            // that raid.
            if (JsonNode.Parse(json) is not JsonObject doc || doc["raidId"]?.ToString() is not { } rid
                || !Guid.TryParse(rid, out var raid))
                return;

            var docked = new List<ManifestDocked>();
            if (doc["docked"] is JsonArray arr)
                foreach (var n in arr)
                    if (Guid.TryParse(n?["shipId"]?.ToString(), out var sid)
                        && Guid.TryParse(n?["carrierShipId"]?.ToString(), out var cid))
                        docked.Add(new(sid, cid,
                            n?["baySlot"] is { } bs && int.TryParse(bs.ToString(), out var b) ? b : null));

            // A later manifest for the same raid replaces the earlier entry rather than merging;
            // no "docked" array stores an empty list.
            lock (Docked) Docked[raid] = docked;
        }
        catch (Exception e)
        {
            // Failure is only logged, and any earlier entry for the raid stays as it was.
            Common.Log.Warn("server", "manifest extensions unreadable: " + e.Message);
        }
    }

    public static void Set(Guid raid, List<ManifestDocked> docked)
    {
        lock (Docked) Docked[raid] = docked;
    }

    public static IReadOnlyList<ManifestDocked> DockedFor(Guid raid)
    {
        // An unknown raid yields a new empty list, never null.
        lock (Docked) return Docked.TryGetValue(raid, out var d) ? d : new List<ManifestDocked>();
    }
}
