using CalnoDex.Imaging;

namespace CalnoDex.Display;

/// <summary>
/// Engine-core abstraction over screen-space visual effects (defocus quads, bitmap text, fades,
/// circles, atlases and layers). The engine authors structured data and declares which effects
/// are active; the shell owns the actual renderer implementation.
/// </summary>
/// <remarks>
/// Declarative, not immediate-mode: the <c>Set…</c> methods REPLACE whatever the renderer is
/// currently drawing with the given set — passing an empty list clears it.
/// </remarks>
public interface IScreenOverlay
{
    /// <summary>
    /// Replaces the current defocus quad list. An empty list clears it.
    /// </summary>
    void SetDefocusQuads(float virtualWidth, float virtualHeight, System.Collections.Generic.IReadOnlyList<OverlayQuad> quads);

    /// <summary>Clears all defocus quads — shorthand for <c>SetDefocusQuads(w, h, [])</c>.</summary>
    void ClearDefocusQuads();

    /// <summary>
    /// Replaces the current bitmap-text glyph list with glyphs drawn from <paramref name="atlas"/>.
    /// <paramref name="atlasId"/> is the shell's cache key for the atlas.
    /// </summary>
    /// <param name="outlineColour">Optional outline colour for the drawn glyphs.</param>
    void SetBitmapGlyphs(string atlasId, RasterImage atlas, float virtualWidth, float virtualHeight,
        System.Collections.Generic.IReadOnlyList<OverlayGlyph> glyphs, Rgba32? outlineColour = null);

    /// <summary>Clears all bitmap-text glyphs.</summary>
    void ClearBitmapGlyphs();

    /// <summary>
    /// Sets the current screen-wide colour fade: a colour overlay of <paramref name="color"/> at
    /// <paramref name="alpha"/> (0..1).
    /// </summary>
    void SetFade(Rgba32 color, float alpha);

    /// <summary>
    /// Clears any current screen fade. Safe to call when no fade is active.
    /// </summary>
    void ClearFade();

    /// <summary>
    /// Replaces the current set of filled circles drawn this frame.
    /// </summary>
    void SetCircles(System.Collections.Generic.IReadOnlyList<OverlayCircle> circles);

    /// <summary>Clears all circles — shorthand for <c>SetCircles([])</c>.</summary>
    void ClearCircles();

    /// <summary>
    /// Registers (or replaces) an atlas that layers can reference by <paramref name="atlasId"/>.
    /// No-op default.
    /// </summary>
    void RegisterAtlas(string atlasId, RasterImage image)
    {
        // Default no-op
    }

    /// <summary>
    /// Unloads a previously registered atlas from the renderer — the counterpart to
    /// <see cref="RegisterAtlas"/>. No-op default.
    /// </summary>
    void UnregisterAtlas(string atlasId)
    {
        // Default no-op
    }

    /// <summary>
    /// Sets <paramref name="layer"/> under the arbitrary key <paramref name="layerId"/>. No-op default.
    /// </summary>
    void SetLayer(string layerId, OverlayLayer layer)
    {
        // Default no-op
    }

    /// <summary>
    /// Removes any prior <see cref="SetLayer"/> for the supplied <paramref name="layerId"/>. No-op default.
    /// </summary>
    void ClearLayer(string layerId)
    {
        // Default no-op
    }
}
