namespace Brarato.Core.Items;

/// <summary>
/// What the player carries, by mass and by the metal within it.
/// </summary>
public sealed class Inventory
{
    /// <summary>
    /// What the body carries without labour. Carrying more than this
    /// is strenuous (W03.4).
    /// </summary>
    public const double ComfortableKg = 20_000;

    /// <summary>
    /// Where the body is working to keep hold of what it has been
    /// given, and still goes.
    /// </summary>
    public const double EffortKg = 50_000;

    /// <summary>
    /// The most the body can carry (W03.4).
    /// </summary>
    public const double MaxKg = 100_000;

    /// <summary>
    /// Margin for rounding, both in CanCarry and when deciding whether a remnant counts as empty.
    /// </summary>
    private const double Epsilon = 1e-6;

    private readonly Dictionary<string, ItemStack> _stacks = new();
    /// <summary>
    /// A key is in _order exactly when it is in _stacks. Entries relies on this.
    /// </summary>
    private readonly List<string> _order = new();

    /// <summary>
    /// Current contents, in the order they were first gathered.
    /// </summary>
    public IReadOnlyList<(string Item, ItemStack Stack)> Entries =>
        _order.Select(k => (k, _stacks[k])).ToList();

    /// <summary>
    /// The mass of everything carried.
    /// </summary>
    public double TotalKg => _stacks.Values.Sum(s => s.MassKg);

    /// <summary>
    /// How many different kinds of thing are carried.
    /// </summary>
    public int Kinds => _order.Count;

    /// <summary>
    /// How much of <paramref name="item"/> is carried, in kilograms.
    /// </summary>
    public double MassOf(string item) =>
        _stacks.TryGetValue(item, out var stack) ? stack.MassKg : 0;

    /// <summary>
    /// The stack of <paramref name="item"/> carried, if any. A
    /// mass alone does not say what it is made from (s11 devlog 79).
    /// </summary>
    public ItemStack StackOf(string item) =>
        _stacks.GetValueOrDefault(item);

    /// <summary>
    /// Whether that much more can be carried (W03.4).
    /// </summary>
    public bool CanCarry(double kg) => TotalKg + kg <= MaxKg + Epsilon;

    /// <summary>
    /// Gathers additional mass. <paramref name="mineralKg"/> of it is
    /// the metal dissolved within what was taken (s7 devlog 67).
    /// </summary>
    public void Add(string item, double kg, double mineralKg = 0)
    {
        // Zero, negative, NaN and infinite masses are ignored. IsFinite catches NaN, which `kg <=
        // 0` lets through.
        if (kg <= 0 || !double.IsFinite(kg))
        {
            return;
        }
        // A non-finite metal amount counts as no metal. It is not otherwise bounded.
        if (!double.IsFinite(mineralKg))
        {
            mineralKg = 0;
        }
        if (_stacks.TryGetValue(item, out var stack))
        {
            _stacks[item] = new ItemStack(stack.MassKg + kg,
                stack.MineralKg + mineralKg);
            // A stack that already exists keeps its place in the order.
            return;
        }
        _stacks[item] = new ItemStack(kg, mineralKg);
        _order.Add(item);
    }

    /// <summary>
    /// Releases up to <paramref name="kg"/> of <paramref name="item"/>
    /// and says what it took with it: its metal too, by the grade it
    /// was taken at (s7 devlog 67). Nothing carried is nothing taken.
    /// </summary>
    public ItemStack Remove(string item, double kg)
    {
        // The negated test rejects NaN as well as zero and negatives.
        if (!(kg > 0) || !_stacks.TryGetValue(item, out var stack))
        {
            return default;
        }
        // Example: a stack of 10 kg holding 2 kg of metal, with 4 kg taken, gives up 0.8 kg of
        // metal. It leaves 6 kg and 1.2 kg, and the grade stays 0.2.
        var massKg = Math.Min(kg, stack.MassKg);
        var mineralKg = stack.MassKg > 0
            ? stack.MineralKg * (massKg / stack.MassKg) : 0;
        var remaining = new ItemStack(stack.MassKg - massKg,
            stack.MineralKg - mineralKg);
        // A remnant within Epsilon is dropped together with its metal. That remnant is not
        // included in the returned stack.
        if (remaining.MassKg <= Epsilon)
        {
            _stacks.Remove(item);
            _order.Remove(item);
        }
        else
        {
            _stacks[item] = remaining;
        }
        return new ItemStack(massKg, mineralKg);
    }

    /// <summary>
    /// Replaces the contents from a saved record (mass and grade).
    /// </summary>
    public void Replace(IEnumerable<(string Item, ItemStack Stack)> entries)
    {
        _stacks.Clear();
        _order.Clear();
        foreach (var (item, stack) in entries)
        {
            // Going through Add drops non-positive or non-finite masses and merges repeated keys.
            Add(item, stack.MassKg, stack.MineralKg);
        }
    }

    /// <summary>
    /// Empties the inventory.
    /// </summary>
    public void Clear()
    {
        _stacks.Clear();
        _order.Clear();
    }
}
