/*
 * Builds the raid manifest and join tokens shared by the tests. Manifest picks two hulls from the
 * starter blueprints or from command-line options and returns either a carrier layout, where both
 * players share one party, or a default layout in which P1 pilots and P2 mans a gun on ShipA.
 * Token signs join claims with Secret; the networked smoothing test hands Secret's UTF-8 bytes to
 * RaidSim and connects with tokens from Token, so both sides use the same key.
 */
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Core.Security;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

/// <summary>Shared fixtures: a two-ship (Fighter + hauler-ish) manifest and ticket minting.</summary>
public static class TestFixture
{
    /// <summary>
    /// Used both to sign tokens here and as the key tests give RaidSim, so changing it alone would
    /// split the two.
    /// </summary>
    public const string Secret = "test-raid-ticket-secret";
    public static readonly Guid RaidId = Guid.Parse("11111111-2222-3333-4444-555555555555");
    public static readonly Guid P1 = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");
    public static readonly Guid P2 = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000002");
    public static readonly Guid ShipA = Guid.Parse("bbbbbbbb-0000-0000-0000-00000000000a");
    public static readonly Guid ShipB = Guid.Parse("bbbbbbbb-0000-0000-0000-00000000000b");
    private static readonly Guid CarrierParty = Guid.Parse("c0ffee00-0000-4000-8000-000000000001");

    /// <summary>
    /// minutes sets the raid length; difficulty is 0.2 unless --difficulty overrides it.
    /// </summary>
    public static RaidManifest Manifest(int minutes = 25)
    {
        // ShipA = the starter hull with the most seats (unless --ship-a picks one); ShipB = the starter with the
        // fewest modules.
        var hauler = (Args.Get("--ship-a") is { } shipA
            ? (shipA == "irregular" ? HullSkinTests.Irregular() : GameData.Content.Blueprints[shipA].Blueprint.Clone())
            : GameData.Content.StarterBlueprints.OrderByDescending(b =>
                new InteriorGrid(new ShipGrid(b.Blueprint, GameData.Modules)).Seats.Count).First().Blueprint.Clone());
        // OrderBy is stable, so a tie in module count goes to the earliest blueprint in
        // StarterBlueprints.
        var other = GameData.Content.StarterBlueprints.OrderBy(b => b.Blueprint.Modules.Count).First().Blueprint.Clone();
        var crew = new List<CrewAssignment> { new(P1, CrewStation.Pilot), new(P2, CrewStation.Gunner) };
        // AddBelow changes hauler in place; hulls taken from content are cloned first, so the
        // loaded blueprints stay unchanged.
        if (Args.Has("--carrier"))
        {
            // A hangar attached under the hauler, for the deploy/sortie round-trip and carrier tests; both players
            // share a party.
            Systems.SystemsTests.AddBelow(hauler, "hangar_bay_m");
            // The raid type falls back to the first key in sorted order, and the seed is fixed, so
            // runs repeat without options.
            return new RaidManifest(RaidId, Args.Get("--raid-type") ?? GameData.Content.Raids.Keys.Order().First(),
                1337, "local",
                [new(P1, "PilotOne", CarrierParty), new(P2, "GunnerTwo", CarrierParty)],
                [new(ShipA, P2, "Test Carrier", hauler, new Dictionary<int, float>(), [], AmmoFor(hauler), [new(P2, CrewStation.Pilot)]),
                 new(ShipB, P1, "Test Dart", GameData.Content.Blueprints["starter_fighter_dart"].Blueprint.Clone(), new Dictionary<int, float>(), [], [], [new(P1, CrewStation.Pilot)])],
                DateTimeOffset.UtcNow, minutes, Args.GetFloat("--difficulty", 0.2f));
        }
        return new RaidManifest(RaidId, Args.Get("--raid-type") ?? GameData.Content.Raids.Keys.Order().First(),
            1337, "local",
            [new(P1, "PilotOne"), new(P2, "GunnerTwo")],
            // A's cargo: the jettison tests need both real cargo (2 of one item, whole-stack) and leftover ammo
            [new(ShipA, P1, "Test Hauler", hauler, new Dictionary<int, float>(), [new("repair_kit", 3), new("jump_fuel_cell", 2)], AmmoFor(hauler), crew),
             new(ShipB, P2, "Test Dart", other, new Dictionary<int, float>(), [new("jump_fuel_cell", 2)], AmmoFor(other), [])],
            DateTimeOffset.UtcNow, minutes, Args.GetFloat("--difficulty", 0.2f));

        // Distinct runs over weapon ids, so each distinct weapon that uses ammo adds one 500-unit
        // stack; modules with no weapon, or weapons with no ammo item, add nothing.
        static List<ItemStack> AmmoFor(Blueprint bp) => bp.Modules
            .Select(m => GameData.Modules.Get(m.ModuleId).WeaponId)
            .Where(w => w != null && GameData.Content.Weapons.TryGetValue(w, out var wd) && wd.AmmoItemId != null)
            .Distinct()
            .Select(w => GameData.Content.Weapons[w!].AmmoItemId!)
            .Select(a => new ItemStack(a, 500)).ToList();
    }

    /// <summary>
    /// Expiry is now plus expSeconds in Unix seconds, so a negative value mints an already expired
    /// token; a new nonce is drawn unless one is given.
    /// </summary>
    public static string Token(Guid player, Guid? raid = null, int expSeconds = 600, string? nonce = null) =>
        JoinToken.Create(new JoinClaims(raid ?? RaidId, player, null, null,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expSeconds, nonce ?? JoinToken.NewNonce()), Secret);
}
