namespace Bramezo;

/// <summary>
/// One encounter region of the world map: the per-field weights tables
/// plus the formation lookup block.
/// </summary>
public sealed class WorldMapEncounterRegion
{
    /// <summary>Source value of the region.</summary>
    public int Source;

    /// <summary>64-entry weighted-formation pick.</summary>
    public readonly byte[] Weights = new byte[64];

    /// <summary>32-entry weighted pick.</summary>
    public readonly byte[] UnreadWeights = new byte[32];

    /// <summary>Formation lookup: 16 formations × 32 bytes.</summary>
    public byte[] Block = System.Array.Empty<byte>();

    /// <summary>One formation's 32-byte group of <see cref="Block"/>.</summary>
    public System.ReadOnlySpan<byte> Formation(int formation)
    {
        // The unsigned cast makes negative indexes fail this check too, so only 0 to 15 pass.
        if ((uint)formation >= 16) throw new System.ArgumentOutOfRangeException(nameof(formation));
        // Formation 3 starts at byte 96. AsSpan throws if Block is shorter than formation*32+32
        // bytes, as an empty Block always is.
        return System.MemoryExtensions.AsSpan(Block, formation * 32, 32);
    }
}
