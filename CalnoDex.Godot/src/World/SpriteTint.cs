namespace CalnoDex.World;

/// <summary>
/// An actor's sprite tints. Value is the main tint; Second tints the layers marked for it and
/// always keeps an alpha of 1, since those layers borrow the main tint's opacity.
/// </summary>
public sealed class SpriteTint
{
    public SpriteColor Value = SpriteColor.White;
    public SpriteColor Second = SpriteColor.White;
}
