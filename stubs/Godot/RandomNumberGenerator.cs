// The engine's stand-in (see stubs/README.md): a seedable random source (PCG32).
namespace Godot;

// The same Seed gives the same sequence.
public partial class RandomNumberGenerator : GodotObject
{
    private const ulong Multiplier = 6364136223846793005UL;
    private const ulong Increment = 1442695040888963407UL;

    private ulong _seed;
    private ulong _state;

    // Starts from an unpredictable seed, as the engine does.
    public RandomNumberGenerator()
    {
        Seed = (ulong)Random.Shared.NextInt64();
    }

    // Setting the seed restarts the sequence.
    public ulong Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            _state = 0;
            Randi();
            _state += value;
            Randi();
        }
    }

    // A float in [0, 1].
    public float Randf() => (float)(Randi() / (double)uint.MaxValue);

    // A float in [from, to].
    public float RandfRange(float from, float to) => from + Randf() * (to - from);

    // Any 32-bit value.
    public uint Randi()
    {
        ulong old = _state;
        _state = old * Multiplier + Increment;
        uint shifted = (uint)(((old >> 18) ^ old) >> 27);
        int rotation = (int)(old >> 59);
        return (shifted >> rotation) | (shifted << (-rotation & 31));
    }
}
