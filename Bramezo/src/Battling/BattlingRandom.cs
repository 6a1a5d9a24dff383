namespace Bramezo.Battling;

/// <summary>A linear congruential generator that yields fifteen-bit values.</summary>
public struct BattlingRandom
{
    public uint Seed;

    public BattlingRandom(uint seed)
    {
        Seed = seed;
    }

    public int Next()
    {
        // The seed wraps modulo 2^32. The result is bits 16 to 30 of the new seed, 0 to 32767.
        Seed = Seed * 1103515245u + 12345u;
        return (int)(Seed >> 16) & 0x7FFF;
    }
}
