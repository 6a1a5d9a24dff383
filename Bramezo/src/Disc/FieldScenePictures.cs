namespace Bramezo.Disc;

/// <summary>Collects the per-frame texture reads into keyed pictures.</summary>
public static class FieldScenePictures
{
    /// <summary>The effect page the pre-rendered glows are drawn from.</summary>
    public const int ParticlePage = 31;

    /// <summary>The palette its textures index into.</summary>
    public const int ParticleClut = 0x3DD0;

    /// <summary>The image's name.</summary>
    public const string ParticlePicture = "particle-page";

    /// <summary>The page the actor drop-shadow packets are usually drawn from.</summary>
    public const int ShadowPage = 90;

    /// <summary>The palette its indices point into.</summary>
    public const int ShadowClut = 0x3CD0;

    /// <summary>Every picture the decoded map reads, by name.</summary>
    public static Dictionary<string, RgbaImage> Collect(FieldSceneData data)
    {
        var registry = data.Textures;

        registry.Picture("actor-shadow",
            vram => vram.DecodePage(ShadowPage, ShadowClut, 0, 224, 16, 16, false),
            new[] { VramPictureSet.PageWords(ShadowPage, 0, 224, 16, 16), Clut(ShadowClut, 16) });
        registry.Picture(ParticlePicture,
            vram => vram.DecodePage(ParticlePage, ParticleClut, 0, 0, 256, 256, false),
            new[] { VramPictureSet.PageWords(ParticlePage, 0, 0, 256, 256), Clut(ParticleClut, 16) });

        FieldCompassArt compass = data.Compass;
        registry.Picture("compass-dial", compass.Dial.Decode, compass.Dial.Reads);
        // Letters and pointer are two crops of one decoded sheet, rows 0–39 and 40–63 of a 16-wide
        // image, and both list the sheet's reads.
        registry.Picture("compass-letters", vram => compass.Glyphs.Decode(vram).Crop(0, 0, 16, 40), compass.Glyphs.Reads);
        registry.Picture("compass-pointer", vram => compass.Glyphs.Decode(vram).Crop(0, 40, 16, 24), compass.Glyphs.Reads);
        registry.Picture("compass-shadow", compass.Shadow.Decode, compass.Shadow.Reads);

        var pictures = new Dictionary<string, RgbaImage>(StringComparer.Ordinal);
        // Copies every picture the registry lists in Order, in that order.
        foreach (string name in registry.Order)
        {
            pictures[name] = registry.Pictures[name];
        }
        return pictures;
    }

    /// <summary>
    /// A CLUT word holds its X in 16-entry steps in the low six bits and its row in the next ten.
    /// For 0x0085 that is X 80, row 2, read as one row of the given number of colours.
    /// </summary>
    static (int, int, int, int) Clut(int clut, int colours) =>
        ((clut & 0x3F) * 16, (clut >> 6) & 0x3FF, colours, 1);
}
