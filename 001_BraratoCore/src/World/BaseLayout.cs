namespace Brarato.Core.World;

using Brarato.Core.Contracts;
using Brarato.Core.Ships;

/// <summary>
/// One module of an asteroid base's layout: a copy of a catalog module placed at a grid
/// cell, turned by its door/forward/up axes, optionally tagged with a room code and a
/// destructible section.
/// </summary>
/// <remarks>
/// Axes: <c>X</c> is along the base's length (north), <c>Y</c> inward (up), <c>Z</c> its
/// width (east). <c>Door</c> is which face the corridor arrives on, with <c>Fwd</c> (the way out)
/// and <c>Up</c> giving the module's own orientation.
/// </remarks>
public sealed record BaseModule
{
    /// <summary>The catalog module this is a copy of.</summary>
    public required string M { get; init; }

    /// <summary>Position in the base's grid, one cell per module.</summary>
    public int X { get; init; }

    /// <summary>Position in the base's grid, one cell per module.</summary>
    public int Y { get; init; }

    /// <summary>Position in the base's grid, one cell per module.</summary>
    public int Z { get; init; }

    /// <summary>Which compass face the corridor meets the shaft on.</summary>
    public Direction? Door { get; init; }

    /// <summary>Forward axis the module is built along.</summary>
    public Direction? Fwd { get; init; }

    /// <summary>Up axis the module is built along.</summary>
    public Direction? Up { get; init; }

    /// <summary>Player-gameplay room code, for example "airlock".</summary>
    public string? Room { get; init; }

    /// <summary>Authored base section for destroy/rebuild, for example "conduit".</summary>
    public string? Section { get; init; }
}

/// <summary>Conventional authored section ids for base modules.</summary>
public static class BaseSections
{
    /// <summary>Authored base section for destroy/rebuild.</summary>
    public const string Antenna = "antenna";

    /// <summary>Authored base section for destroy/rebuild.</summary>
    public const string Radiator = "radiator";

    /// <summary>Authored base section for destroy/rebuild.</summary>
    public const string Conduit = "conduit";

    /// <summary>Authored base section for destroy/rebuild.</summary>
    public const string Tank = "tank";

    /// <summary>Every section kind.</summary>
    public static readonly string[] All = [Antenna, Radiator, Conduit, Tank];

    /// <summary>Slots of a layout's modules by section kind: every module with a section when
    /// <paramref name="kind"/> is null, else just the modules of that kind.</summary>
    public static IEnumerable<int> Slots(BaseLayoutDefinition l, string? kind = null) =>
        l.Modules.Select((m, i) => (m, i)).Where(x => x.m.Section is { } s && (kind is null || s == kind)).Select(x => x.i);

    /// <summary>Can the player destroy/rebuild this module? False for
    /// out-of-range slots and modules without a section.</summary>
    public static bool Destructible(BaseLayoutDefinition l, int slot) =>
        slot >= 0 && slot < l.Modules.Count && l.Modules[slot].Section is { };

    /// <summary>Power cut: there are conduits and none is operational.</summary>
    public static bool PowerCut(BaseLayoutDefinition l, Func<int, bool> operational)
    {
        // The conduit slots are collected into a list once so that Count and All read the same
        // slots. Slots is a lazy query over the layout's modules, so using it twice would walk the
        // module list twice. Only modules whose section equals the Conduit id exactly are counted,
        // and the comparison is ordinal and case-sensitive. A module tagged with another spelling
        // or another section kind never affects the power state here.
        var conduits = Slots(l, Conduit).ToList();
        // The count check comes first because All returns true on an empty sequence. Without it, a
        // layout with no conduit sections would always report its power as cut, even though it has
        // nothing to cut. All stops at the first conduit whose operational check returns true, so
        // the callback may run for only some of the slots. For example, take conduits at slots 2
        // and 5. If operational(2) is false and operational(5) is true, the result is false and
        // power is on. If both are false, the result is true. With no conduits the result is
        // false, and the callback never runs.
        return conduits.Count > 0 && conduits.All(s => !operational(s));
    }
}

/// <summary>
/// One room of a base that carries randomized loot: the module's room code and the
/// loot table it draws from, how many containers it holds and the items it always has.
/// </summary>
public sealed record BaseLootRoom
{
    /// <summary>Module room code, for example "turret".</summary>
    public required string Room { get; init; }

    /// <summary>Loot table the room's containers draw from.</summary>
    public required string TableId { get; init; }

    /// <summary>Containers in the room.</summary>
    public int Containers { get; init; } = 1;

    /// <summary>Display label of the room's containers.</summary>
    public string Label { get; init; } = "Supply crate";

    /// <summary>Items guaranteed on every instance of this room.</summary>
    public IReadOnlyList<ItemStack> Guaranteed { get; init; } = [];
}

/// <summary>An authored base blueprint: the module list plus the pickupable hull pieces of the
/// design (<see cref="HullDetail"/>).</summary>
public sealed record BaseLayoutDefinition
{
    /// <summary>Layout id.</summary>
    public required string Id { get; init; }

    /// <summary>The base's modules.</summary>
    public IReadOnlyList<BaseModule> Modules { get; init; } = [];

    /// <summary>Pickupable base architecture, for example a mooring-pad door or a flagpole.</summary>
    public IReadOnlyList<HullDetail> HullDetails { get; init; } = [];
}

/// <summary>One authored turret design: the modules it's built from and how many
/// rounds it carries.</summary>
public sealed record TurretTypeDefinition
{
    /// <summary>Turret id.</summary>
    public required string Id { get; init; }

    /// <summary>Player-facing turret type name.</summary>
    public required string Name { get; init; }

    /// <summary>Modules the turret is built from.</summary>
    public IReadOnlyList<BaseModule> Modules { get; init; } = [];

    /// <summary>Rounds it carries — the loaded count a fresh install lands at.</summary>
    public int Ammo { get; init; } = 2000;
}

/// <summary>One spot on a turret base where a turret may be mounted:
/// a turret type (a key of <see cref="TurretTypeDefinition"/>) and the
/// bearing/elevation the mount points at.</summary>
public sealed record BaseTurretSpot
{
    /// <summary>Turret type, key of <see cref="TurretTypeDefinition"/>.</summary>
    public required string Type { get; init; }

    /// <summary>Mount yaw relative to the base heading, degrees.</summary>
    public float Azimuth { get; init; } = 180f;

    /// <summary>Elevation above horizontal, degrees.</summary>
    public float Elevation { get; init; } = -30f;
}
