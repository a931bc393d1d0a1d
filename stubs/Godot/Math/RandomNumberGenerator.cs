// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

// A PCG32 generator (64-bit state, XSH-RR output): the same Seed gives the same numbers.
public partial class RandomNumberGenerator : RefCounted
{
    const ulong Multiplier = 6364136223846793005UL;
    const ulong Increment = 1442695040888963407UL;

    ulong _seed;

    public RandomNumberGenerator()
    {
        Seed = (ulong)System.Random.Shared.NextInt64();
    }

    public ulong State { get; set; }

    public ulong Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            State = 0;
            Next();
            State += value;
            Next();
        }
    }

    uint Next()
    {
        ulong old = State;
        State = old * Multiplier + Increment;
        uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
        int rotation = (int)(old >> 59);
        return (xorShifted >> rotation) | (xorShifted << (-rotation & 31));
    }

    public uint Randi() => Next();

    // 24 random bits give every float in [0, 1) the same spacing.
    public float Randf() => (Next() >> 8) * (1f / 16777216f);

    public float RandfRange(float from, float to) => from + Randf() * (to - from);

    public int RandiRange(int from, int to)
    {
        if (from > to) (from, to) = (to, from);
        ulong span = (ulong)((long)to - from + 1);
        return (int)(from + (long)(Next() % span));
    }

    public void Randomize() => Seed = (ulong)System.Random.Shared.NextInt64();
}
