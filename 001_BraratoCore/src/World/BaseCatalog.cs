using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;

namespace Brarato.Core.World;

/// <summary>
/// Base archetypes (<c>bases.json</c>, <c>pelmevex.bases/3</c>). Blank canvas: every
/// base and raid-stage archetype is named here and carries its own layout, hull
/// detail, loot rooms, patrols and turret loadout — nothing is shared in Core.
/// </summary>
public sealed record BaseCatalog
{
    public int FormatVersion { get; init; } = 1;
    public IReadOnlyList<BaseDefinition> Bases { get; init; } = [];
    public IReadOnlyList<BaseLayoutDefinition> Layouts { get; init; } = [];
    public IReadOnlyList<TurretTypeDefinition> TurretTypes { get; init; } = [];

    public static readonly BaseCatalog Empty = new();

    /// <summary>
    /// Linear scan that returns the first match, so a duplicate id shadows later entries. Null
    /// means the id is absent.
    /// </summary>
    public BaseDefinition? Base(string id) => Bases.FirstOrDefault(b => b.Id == id);
    public BaseLayoutDefinition? Layout(string id) => Layouts.FirstOrDefault(b => b.Id == id);
    public TurretTypeDefinition? Turret(string id) => TurretTypes.FirstOrDefault(b => b.Id == id);

    /// <summary>
    /// Yields one message per unresolved reference, and an empty sequence means everything
    /// resolves. Nothing is checked until the result is enumerated.
    /// </summary>
    public IEnumerable<string> Check(GameContent c)
    {
        foreach (var b in Bases)
        {
            if (!c.Factions.ContainsKey(b.FactionId))
                yield return $"base {b.Id}: faction {b.FactionId} missing";
            var l = Layout(b.LayoutId);
            // Without a layout the room checks below have nothing to test against, so the rest of
            // this base is skipped after reporting it.
            if (l is null) { yield return $"base {b.Id}: layout {b.LayoutId} missing"; continue; }
            if (!c.Items.ContainsKey(b.KeycardItemId))
                yield return $"base {b.Id}: keycard {b.KeycardItemId} missing";
            foreach (var r in b.LootRooms)
            {
                if (!c.LootTables.ContainsKey(r.TableId))
                    yield return $"base {b.Id}: loot {r.TableId} missing";
                // Rooms match module Room tags by exact string, so a room that no module is tagged
                // with is reported.
                if (l.Modules.All(m => m.Room != r.Room))
                    yield return $"base {b.Id}: room {r.Room} not in layout {l.Id}";
                foreach (var g in r.Guaranteed)
                    if (!c.Items.ContainsKey(g.ItemId))
                        yield return $"base {b.Id}: item {g.ItemId} missing";
            }
            // Vault and power rooms are optional. An empty name means the base has none and
            // nothing is checked.
            foreach (var room in new[] { b.VaultRoom, b.PowerRoom }.Where(r => r.Length > 0))
                if (l.Modules.All(m => m.Room != room))
                    yield return $"base {b.Id}: room {room} not in layout {l.Id}";
            foreach (var t in b.Turrets)
                if (Turret(t.Type) is null) yield return $"base {b.Id}: turret type {t.Type} missing";
        }
        // module references resolve in the shared catalog, entirely content-driven
        foreach (var m in Layouts.SelectMany(l => l.Modules)
                     .Concat(TurretTypes.SelectMany(t => t.Modules)))
            if (!c.Modules.TryGet(m.M, out _)) yield return "base layout module " + m.M + " missing";
        // Section is optional, and only a section that is set must appear in BaseSections.All.
        foreach (var m in Layouts.SelectMany(l => l.Modules))
            if (m.Section is { } s && !BaseSections.All.Contains(s))
                yield return "base layout module " + m.M + ": unknown section " + s;
        // This runs from the raid side, so it also catches a raid naming a base that this
        // catalogue lacks.
        foreach (var r in c.Raids.Values)
            foreach (var id in r.BaseIds)
                if (Base(id) is null) yield return $"raid {r.Id}: base {id} missing";
    }
}

public static class BaseRules
{
    // --- placement rules ----------------------------------------------------

    /// <summary>Rock scatter is 97% of cell size — padded a touch so they never overlap the hull.</summary>
    public const float RockPropScale = 1.06f;
    /// <summary>Top of the spawn floor disc (y ≈ -0.07 centre, 0.14 thick): spot height above the grid.</summary>
    public const float FloorHeight = 0.93f;
    /// <summary>
    /// PadRadius and DockRadius are both measured from this point.
    /// </summary>
    public static readonly Vector3 PadCenter = new(1.25f, 0, -15);
    public const float PadRadius = 12f;
    /// <summary>Warping ships may only arrive inside this radius of the pad centre — the return-trip
    /// gate in the session. Deliberately wider than the pad itself so a ship can arrive outside the
    /// hull and taxi in, while the pad's own painted circle stays the deck markers.</summary>
    public const float DockRadius = 20f;
    /// <summary>Max altitude for the pre-thrust snap-in.</summary>
    public const float DockHeight = 7f;
    /// <summary>m/s — the post-arrival (or post-POI) horizontal approach speed, constant end to end.</summary>
    public const float DockSpeed = 4f;
    public const float InteractReach = 2.4f;   // terminals and consoles
    public const float LootReach = 3.5f;       // loot is read across the room
    /// <summary>Tick silence tolerated inside an RPC hold (re-hold covers the rest).</summary>
    public const float HoldTimeout = 0.4f;
    /// <summary>Hacking with the base's power cut goes this many times faster.</summary>
    public const float UnpoweredHackFactor = 2f;
    // --- defences -----------------------------------------------------------
    public const float TurretRange = 1900f;
    /// <summary>
    /// TurretEngageRange floors at this value. A multiplier of 0.4 gives 760, which is raised to
    /// 900.
    /// </summary>
    public const float TurretMinRange = 900f;
    public const float AlarmRadius = 4000f;
    public const float ContestRadius = 5000f;
    // --- assaults -----------------------------------------------------------
    public const float AssaultAtMin = 0.25f, AssaultAtMax = 0.45f;
    public const float AssaultSpawnDistance = 2300f;
    public const int AssaultMinShips = 2, AssaultMaxShips = 4;
    public const float AssaultMaxSeconds = 300f;
    public const float RivalTargetBias = 1.25f;

    // --- pure decision helpers (shared with simulation tests) ---------------

    /// <summary>
    /// Max interaction distance: a container inside a base (<c>containerBase≠0</c>)
    /// is within <see cref="LootReach"/> only from the same base; a container outside
    /// any base is within <paramref name="normalReach"/> only from outside one;
    /// anything else is unreachable (-1).
    /// </summary>
    public static float LootReachFor(int walkingBase, int containerBase, float normalReach)
        => containerBase != 0 ? walkingBase == containerBase ? LootReach : -1
            : walkingBase != 0 ? -1 : normalReach;

    /// <summary>A raided base is contested by its garrison and the living raid stages.</summary>
    public static string OwnerFaction(BaseDefinition b, IReadOnlyList<string> raidFactions)
        => raidFactions.Contains(b.FactionId) || raidFactions.Count == 0
            ? b.FactionId : raidFactions[0];

    /// <summary>Hostile for code purposes = listed hostile to my owner in either direction.</summary>
    public static bool IsRival(string owner, string faction, Func<string, IReadOnlyList<string>?> hostileTo)
        => faction != owner
           && (hostileTo(owner)?.Contains(faction) == true || hostileTo(faction)?.Contains(owner) == true);

    /// <summary>Raid factions my owner shoots at ("cartel", "conclave", …).</summary>
    public static IEnumerable<string> Rivals(string owner, IReadOnlyList<string> raidFactions,
        Func<string, IReadOnlyList<string>?> hostileTo)
        => raidFactions.Where(f => IsRival(owner, f, hostileTo));

    /// <summary>
    /// Grid rotation per module. A door names the outward side and wins over
    /// an explicit facing. Without an explicit up, a forward along ±Y takes
    /// +Z as up; any other forward takes +Y. No facing at all is rotation 0.
    /// </summary>
    public static byte Rotation(BaseModule m)
    {
        // The door names the outward side, so the module's forward is its opposite and up is
        // always +Y.
        if (m.Door is { } door) return GridRotation.FromForwardUp(Directions.Opposite(door), Direction.PosY);
        if (m.Fwd is not { } fwd) return 0;
        // Forward and up must lie on different axes, so a forward along ±Y cannot take +Y as up
        // and +Z stands in.
        var up = m.Up ?? (fwd is Direction.PosY or Direction.NegY ? Direction.PosZ : Direction.PosY);
        return GridRotation.FromForwardUp(fwd, up);
    }

    /// <summary>
    /// Builds a blueprint from an authored arrangement, shared by base and
    /// turret composition. Hull details, when given, are copied onto it.
    /// </summary>
    public static Blueprint Build(string name, IEnumerable<BaseModule> modules, IReadOnlyList<HullDetail>? details = null)
    {
        // The id is hashed from the name, so the same layout gives the same Guid on every run.
        // Renaming a layout or turret type changes it.
        var bp = new Blueprint { Id = DeterministicGuid(name), Name = name, HullShaping = HullShaping.Subtle };
        foreach (var m in modules)
            bp.Add(m.M, new(m.X, m.Y, m.Z), Rotation(m));
        // Null or empty details leave the blueprint's own default in place. A copied list means
        // later edits to the layout's list do not reach the blueprint.
        if (details is { Count: > 0 })
            bp.HullDetails = details.ToList();
        return bp;
    }

    /// <summary>
    /// The "base_" and "turret_" prefixes keep a layout and a turret type that share an id from
    /// hashing to the same Guid.
    /// </summary>
    public static Blueprint BuildBase(BaseLayoutDefinition l) => Build("base_" + l.Id, l.Modules, l.HullDetails);
    public static Blueprint BuildTurret(TurretTypeDefinition t) => Build("turret_" + t.Id, t.Modules, null);

    /// <summary>Module indices of a room, in authoring order.</summary>
    public static IEnumerable<int> RoomSlots(BaseLayoutDefinition l, string room)
        => l.Modules.Select((m, i) => (m, i)).Where(x => x.m.Room == room).Select(x => x.i);

    /// <summary>A turret spot's elevation/azimuth as a unit direction
    /// (azimuth 0 = +X, 90 = -Z).</summary>
    public static Vector3 SpotDirection(BaseTurretSpot t)
    {
        // Converts degrees to radians. Azimuth 90 with elevation 0 gives (0,0,-1), and elevation
        // 90 gives (0,1,0) whatever the azimuth.
        var az = t.Azimuth * MathF.PI / 180;
        var el = t.Elevation * MathF.PI / 180;
        return Vector3.Normalize(new Vector3(MathF.Cos(az) * MathF.Cos(el), MathF.Sin(el), -MathF.Sin(az) * MathF.Cos(el)));
    }

    /// <summary>Hack duration: the base's <c>HackSeconds</c> while powered, halved once its power is cut.</summary>
    public static float HackTime(BaseDefinition b, bool powered) => powered ? b.HackSeconds : b.HackSeconds / 2;

    /// <summary>A turret engages at <see cref="TurretRange"/> × its <c>engage_range_mult</c>, floored at <see cref="TurretMinRange"/>.</summary>
    public static float TurretEngageRange(float engageRangeMultiplier)
        => MathF.Max(TurretMinRange, TurretRange * engageRangeMultiplier);

    private static Guid DeterministicGuid(string s)
    {
        // The prefix makes the same name hashed elsewhere without it yield a different Guid. Only
        // the first 16 of SHA-256's 32 bytes are used, exactly what the Guid constructor takes.
        var h = SHA256.HashData(Encoding.UTF8.GetBytes("brarato-base:" + s));
        return new Guid(h.AsSpan(0, 16));
    }
}
