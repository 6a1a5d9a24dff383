namespace Bramezo.Disc;

public enum BramezoDiscVerification
{
    /// <summary>
    /// None skips all checks; each later value adds to the previous one.
    /// </summary>
    None,

    /// <summary>Verify byte counts and ISO-9660 structure agree.</summary>
    Sizes,

    /// <summary>Also verify CRC32 hashes agree.</summary>
    Hashes,
}
