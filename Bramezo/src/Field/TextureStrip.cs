namespace Bramezo.Field;

/// <summary>80030250 gradually clears a 32×4-pixel 4bpp image; hold rows or columns 0-31.</summary>
public sealed class TextureStrip
{
    public short X, Y, Width, Height, Rows, Strips, TargetX, TargetY;
    /// <summary>
    /// Both arrays start empty rather than null.
    /// </summary>
    public byte[] Velocities = Array.Empty<byte>();
    public short[] Accumulators = Array.Empty<short>();
}
