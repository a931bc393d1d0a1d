using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// What is on a bench: its <b>store</b>, which holds up to 250 tonnes and 200 kinds of thing,
/// and its work <b>queue</b>, the work it has been asked to do, whose held output takes room
/// on the shelf too.
/// </summary>
public sealed class BenchShelf
{
    /// <summary>
    /// 250,000 kg is the 250 tonnes the store holds.
    /// </summary>
    public const double MaxKg = 250_000;
    public const int MostKinds = 200;
    private const double Epsilon = 1e-6;

    public BenchShelf(string owner)
    {
        Owner = owner;
        Store = new Inventory();
        Work = new WorkQueue(owner);
    }

    public string Owner { get; }

    /// <summary>What is on the bench right now.</summary>
    public Inventory Store { get; }

    /// <summary>
    /// What is being made here, and what it holds: kept apart from <see cref="Store"/>, though
    /// what it holds counts against the shelf's room.
    /// </summary>
    public WorkQueue Work { get; }

    /// <summary>What the shelf can still take, in kilograms.</summary>
    public double FreeKg => Math.Max(0, MaxKg - Store.TotalKg - Work.Held.TotalKg);

    /// <summary>
    /// Forget drops a shelf only when it is idle, so anything stored, held or being worked on keeps
    /// its shelf.
    /// </summary>
    public bool Idle => Store.Kinds == 0 && !Work.Busy && Work.Held.Kinds == 0;

    /// <summary>Why <paramref name="kg"/> of <paramref name="item"/> will not fit, or null if it will.</summary>
    public string? CanTake(string item, double kg)
    {
        // The tolerance lets an exact fit through despite float rounding.
        if (kg > FreeKg + Epsilon)
            return $"Your store here holds {MassText.Of(MaxKg)}: take something out first.";
        // A kind already on the shelf never counts against the variety limit. Only a new kind is
        // refused at 200.
        if (Store.MassOf(item) <= 0 && Store.Kinds >= MostKinds)
            return $"Your store here holds {MostKinds} kinds of thing: take some out first.";
        return null;
    }
}

/// <summary>The benches' shelves, one per owner, by name regardless of case.</summary>
public sealed class BenchShelves
{
    /// <summary>
    /// Owner names that differ only in case share one shelf.
    /// </summary>
    readonly Dictionary<string, BenchShelf> _shelves = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A sorted copy, so callers cannot change the map through it.
    /// </summary>
    public IReadOnlyList<BenchShelf> All => [.. _shelves.Values.OrderBy(s => s.Owner, StringComparer.OrdinalIgnoreCase)];

    public int Count => _shelves.Count;

    public BenchShelf Of(string owner)
    {
        // Of makes the shelf on first use. Find never does.
        if (!_shelves.TryGetValue(owner, out var shelf))
            _shelves[owner] = shelf = new BenchShelf(owner);
        return shelf;
    }

    public BenchShelf? Find(string owner) => _shelves.GetValueOrDefault(owner);

    public void Forget(string owner)
    {
        if (_shelves.TryGetValue(owner, out var shelf) && shelf.Idle)
            _shelves.Remove(owner);
    }
}
