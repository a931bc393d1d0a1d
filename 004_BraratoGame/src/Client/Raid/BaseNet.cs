/*
 * Keeps the client's copy of per-site base records decoded from a byte stream, indexed three ways:
 * by site id, by hull id and by loot container id. Read creates a record the first time a site
 * appears and then overwrites its fields in place. It also rebuilds the container-to-hull index
 * from each record's loot list. Lookups on unknown keys give null, zero or false.
 */
namespace Brarato.Game.Client.Raid;

using Brarato.Game.Common.Net;

/// <summary>Client mirror of BaseState.</summary>
public sealed class BaseNet
{
    public int SiteId;
    public int Hull;
    public bool Hacking, Sabotaging, Alarm, Assault, ConduitsCut;
    public float Hack, Sabotage;
    public int TurretsTotal, TurretsAlive;
    /// <summary>
    /// Both slots start at -1, and the vault starts locked, until Read overwrites them.
    /// </summary>
    public int VaultSlot = -1, PowerSlot = -1;
    public bool Powered = true, VaultLocked = true;
    public readonly List<int> Docked = [];
    public readonly List<int> Loot = [];
}

public sealed class BaseClient
{
    public readonly Dictionary<int, BaseNet> BySite = new();
    private readonly Dictionary<int, BaseNet> _byHull = new();
    private readonly Dictionary<int, int> _hullByContainer = new();
    public bool Received;

    public BaseNet ByHull(int hull) => _byHull.GetValueOrDefault(hull);

    /// <summary>Which hull is cargo <paramref name="container"/> stowed in?</summary>
    public int ContainerBase(int container) => _hullByContainer.GetValueOrDefault(container);

    /// <summary>
    /// False for a hull with no base record. Otherwise true only while the vault is locked and the
    /// slot equals the vault slot.
    /// </summary>
    public bool Locked(int ship, int slot) =>
        _byHull.TryGetValue(ship, out var b) && b.VaultLocked && slot == b.VaultSlot;

    public void Read(ref ByteReader r)
    {
        // Per site the stream holds: site byte, hull I32, two I16 slots, a flag byte, two progress
        // bytes, two turret bytes, then counted docked and loot id lists. All counts are single
        // bytes.
        int n = r.U8();
        for (int i = 0; i < n; i++)
        {
            int site = r.U8();
            if (!BySite.TryGetValue(site, out var b)) BySite[site] = b = new BaseNet { SiteId = site };
            b.Hull = r.I32();
            b.VaultSlot = r.I16();
            b.PowerSlot = r.I16();
            // Flag bits 0 to 6 in field order; for example, f = 5 sets Powered and Hacking.
            byte f = r.U8();
            b.Powered = (f & 1) != 0;
            b.VaultLocked = (f & 2) != 0;
            b.Hacking = (f & 4) != 0;
            b.Sabotaging = (f & 8) != 0;
            b.Alarm = (f & 16) != 0;
            b.Assault = (f & 32) != 0;
            b.ConduitsCut = (f & 64) != 0;
            // Scales the byte to 0..1: 255 gives 1.0 and 128 gives about 0.502.
            b.Hack = r.U8() / 255f;
            b.Sabotage = r.U8() / 255f;
            b.TurretsTotal = r.U8();
            b.TurretsAlive = r.U8();
            b.Docked.Clear();
            int dn = r.U8();
            for (int j = 0; j < dn; j++) b.Docked.Add(r.I32());
            // Old loot ids are unmapped before the list is cleared, so containers no longer listed
            // here stop resolving to this hull.
            foreach (int id in b.Loot) _hullByContainer.Remove(id);
            b.Loot.Clear();
            int ln = r.U8();
            for (int j = 0; j < ln; j++)
            {
                int id = r.I32();
                b.Loot.Add(id);
                _hullByContainer[id] = b.Hull;
            }
            _byHull[b.Hull] = b;
        }
        Received = true;
    }
}
