using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Imaging;

namespace CalnoDex.Display;

/// <summary>
/// The Godot runtime's implementation of <see cref="IScreenOverlay"/>, providing the shared
/// layer compositing system (see its docs for <see cref="OverlayLayer"/>) and the screen-space
/// rendering used by the border defocus overlay and the on-screen bitmap glyphs. Add one
/// instance to a screen's overlay layer.
///
/// Tinted quads and already-coloured bitmap glyphs are drawn directly through Godot's 2D
/// <c>CanvasItem</c> API. Glyph atlases come either from a <see cref="RasterImage"/> or from a
/// texture registered through <see cref="RegisterTexture"/>.
/// </summary>
public sealed partial class GodotScreenOverlay : Control, IScreenOverlay
{
    // Eight-way (diagonal as well as cardinal) 2px offsets plus the four cardinal 1px offsets
    // for the glyph outline pass.
    private static readonly Vector2[] OutlineOffsets =
    [
        new(-2f, 0f), new(2f, 0f), new(0f, -2f), new(0f, 2f),
        new(-2f, -2f), new(2f, -2f), new(-2f, 2f), new(2f, 2f),
        new(-1f, 0f), new(1f, 0f), new(0f, -1f), new(0f, 1f)
    ];

    private readonly List<OverlayQuad> _quads = new();
    private readonly List<OverlayGlyph> _glyphs = new();
    private readonly List<OverlayCircle> _circles = new();
    private readonly Dictionary<string, Texture2D> _atlases = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Font> _fonts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, OverlayLayer> _layers = new(StringComparer.Ordinal);
    private float _quadVirtualW = 512f;
    private float _quadVirtualH = 448f;
    private float _glyphVirtualW = 512f;
    private float _glyphVirtualH = 448f;
    private Texture2D? _activeAtlas;
    private Color? _outlineColour;
    private Color _fadeColour;
    private float _fadeAlpha;

    /// <inheritdoc />
    public override void _Ready()
    {
        // FullRect makes Size track the parent, which the scaling in _Draw relies on. Ignore stops
        // the overlay from swallowing mouse input.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <inheritdoc />
    public void SetDefocusQuads(float virtualWidth, float virtualHeight, IReadOnlyList<OverlayQuad> quads)
    {
        // Non-positive sizes fall back to 512x448 so the scale in _Draw never divides by zero.
        _quadVirtualW = virtualWidth > 0f ? virtualWidth : 512f;
        _quadVirtualH = virtualHeight > 0f ? virtualHeight : 448f;
        _quads.Clear();
        for (var i = 0; i < quads.Count; i++)
        {
            // Entries are copied into this overlay's own list, so the caller may reuse its list
            // after the call.
            _quads.Add(quads[i]);
        }

        QueueRedraw();
    }

    /// <inheritdoc />
    public void ClearDefocusQuads()
    {
        // An already-empty list returns without queueing a needless redraw.
        if (_quads.Count == 0)
        {
            return;
        }

        _quads.Clear();
        QueueRedraw();
    }

    /// <inheritdoc />
    public void SetBitmapGlyphs(
        string atlasId,
        RasterImage? atlas,
        float virtualWidth,
        float virtualHeight,
        IReadOnlyList<OverlayGlyph> glyphs,
        Rgba32? outlineColour = null)
    {
        _glyphVirtualW = virtualWidth > 0f ? virtualWidth : 512f;
        _glyphVirtualH = virtualHeight > 0f ? virtualHeight : 448f;
        // Every call sets or clears the outline, so omitting outlineColour removes an outline from
        // an earlier call.
        _outlineColour = outlineColour is { } outline ? ToColor(outline) : null;
        // A texture already stored under atlasId wins, and the supplied atlas is then not
        // uploaded. If neither exists, texture stays null, and no glyphs are drawn until an atlas
        // is supplied.
        if (!_atlases.TryGetValue(atlasId, out var texture) && atlas is not null)
        {
            // CreateFromData with Rgba8 expects Pixels to hold Width*Height*4 bytes.
            using var image = Godot.Image.CreateFromData(atlas.Width, atlas.Height, false, Godot.Image.Format.Rgba8, atlas.Pixels);
            texture = ImageTexture.CreateFromImage(image);
            _atlases[atlasId] = texture;
        }

        _activeAtlas = texture;
        _glyphs.Clear();
        for (var i = 0; i < glyphs.Count; i++)
        {
            _glyphs.Add(glyphs[i]);
        }

        QueueRedraw();
    }

    /// <inheritdoc />
    public void ClearBitmapGlyphs()
    {
        if (_glyphs.Count == 0)
        {
            return;
        }

        _glyphs.Clear();
        QueueRedraw();
    }

    /// <inheritdoc />
    public void SetFade(Rgba32 color, float alpha)
    {
        // The same clamped alpha gates drawing through _fadeAlpha.
        _fadeColour = new Color(color.Red / 255f, color.Green / 255f, color.Blue / 255f, Mathf.Clamp(alpha, 0f, 1f));
        _fadeAlpha = Mathf.Clamp(alpha, 0f, 1f);
        QueueRedraw();
    }

    /// <inheritdoc />
    public void ClearFade()
    {
        if (_fadeAlpha <= 0f)
        {
            return;
        }

        // Only the alpha is reset. _fadeColour keeps its old value until the next SetFade.
        _fadeAlpha = 0f;
        QueueRedraw();
    }

    /// <inheritdoc />
    public void SetCircles(IReadOnlyList<OverlayCircle> circles)
    {
        _circles.Clear();
        for (var i = 0; i < circles.Count; i++)
        {
            _circles.Add(circles[i]);
        }

        QueueRedraw();
    }

    /// <inheritdoc />
    public void ClearCircles()
    {
        if (_circles.Count == 0)
        {
            return;
        }

        _circles.Clear();
        QueueRedraw();
    }

    /// <summary>
    /// Registers an atlas/sprite-sheet texture under <paramref name="atlasId"/>, so an
    /// <see cref="OverlayLayer"/> sprite or quad command - or a <see cref="SetBitmapGlyphs"/>
    /// caller - referring to that id resolves its own source texture.
    /// </summary>
    public void RegisterAtlas(string atlasId, RasterImage image)
    {
        using var godotImage = Godot.Image.CreateFromData(image.Width, image.Height, false, Godot.Image.Format.Rgba8, image.Pixels);
        _atlases[atlasId] = ImageTexture.CreateFromImage(godotImage);
    }

    /// <summary>Removes a previously <see cref="RegisterAtlas">registered</see> atlas.</summary>
    public void UnregisterAtlas(string atlasId)
    {
        // Only ImageTexture instances are disposed. Other Texture2D types are just removed from
        // the registry.
        if (_atlases.Remove(atlasId, out var texture) && texture is ImageTexture imageTexture)
        {
            if (ReferenceEquals(_activeAtlas, imageTexture))
            {
                _activeAtlas = null;
                QueueRedraw();
            }

            imageTexture.Dispose();
        }
    }

    /// <summary>
    /// Registers an already-loaded Godot <see cref="Texture2D"/> under an arbitrary
    /// <paramref name="atlasId"/> string, so an <see cref="OverlayLayer"/> command referring to
    /// that same string id resolves the texture. Unlike <see cref="RegisterAtlas">RegisterAtlas</see>
    /// (which uploads a <see cref="RasterImage"/>) this registers a caller-owned Godot texture
    /// as-is, without re-reading or re-encoding it.
    /// </summary>
    public void RegisterTexture(string atlasId, Texture2D texture)
    {
        _atlases[atlasId] = texture;
    }

    /// <summary>
    /// Registers a caller-owned Godot font under <paramref name="fontId"/>, consulted when an
    /// <see cref="OverlayLayer"/> text command's <see cref="OverlayTextCommand.FontId">font id</see>
    /// is resolved - an id that names no registered font falls back to <c>ThemeDB.FallbackFont</c>.
    /// </summary>
    public void RegisterFont(string fontId, Font font)
    {
        _fonts[fontId] = font;
    }

    /// <inheritdoc />
    public void SetLayer(string layerId, OverlayLayer layer)
    {
        // This replaces any layer already stored under the same id.
        _layers[layerId] = layer;
        QueueRedraw();
    }

    /// <inheritdoc />
    public void ClearLayer(string layerId)
    {
        if (_layers.Remove(layerId))
        {
            QueueRedraw();
        }
    }

    /// <inheritdoc />
    public override void _Draw()
    {
        var size = Size;
        // Before layout the size can be zero, and nothing would be visible.
        if (size.X <= 0f || size.Y <= 0f)
        {
            return;
        }

        // The defocus overlay's border quads, scaled from their own virtual resolution.
        if (_quads.Count > 0)
        {
            // The scale is per axis, so quads stretch to fill the window. For example, a 1024x896
            // window over 512x448 gives 2x on both axes.
            var quadScale = new Vector2(size.X / _quadVirtualW, size.Y / _quadVirtualH);
            foreach (var q in _quads)
            {
                DrawRect(new Rect2(q.X * quadScale.X, q.Y * quadScale.Y, q.Width * quadScale.X, q.Height * quadScale.Y), ToColor(q.Tint));
            }
        }

        // Already-coloured bitmap glyphs, drawn over an optional outline pass that repeats each
        // glyph at every offset in OutlineOffsets in the outline colour.
        if (_activeAtlas is not null && _glyphs.Count > 0)
        {
            var glyphScale = new Vector2(size.X / _glyphVirtualW, size.Y / _glyphVirtualH);
            if (_outlineColour is { } outline)
            {
                foreach (var glyph in _glyphs)
                {
                    var source = new Rect2(glyph.SrcX, glyph.SrcY, glyph.SrcWidth, glyph.SrcHeight);
                    var baseDestination = new Vector2(glyph.DestX, glyph.DestY);
                    foreach (var offset in OutlineOffsets)
                    {
                        // Offsets are in virtual units and scaled with the glyph, so the outline
                        // thickens as the window grows. The outline colour modulates the atlas
                        // texels.
                        DrawTextureRectRegion(_activeAtlas, new Rect2((baseDestination + offset) * glyphScale, source.Size * glyphScale), source, outline);
                    }
                }
            }

            // The fill is drawn after the outline pass so it sits on top.
            foreach (var glyph in _glyphs)
            {
                var source = new Rect2(glyph.SrcX, glyph.SrcY, glyph.SrcWidth, glyph.SrcHeight);
                var destination = new Vector2(glyph.DestX, glyph.DestY);
                DrawTextureRectRegion(_activeAtlas, new Rect2(destination * glyphScale, source.Size * glyphScale), source, ToColor(glyph.Tint));
            }
        }

        // Plain solid circle fills, drawn directly rather than through the OverlayLayer system.
        foreach (var c in _circles)
        {
            // Circles use raw control pixels and are not scaled from any virtual resolution.
            DrawCircle(new Vector2(c.X, c.Y), c.Radius, ToColor(c.Colour));
        }

        if (_layers.Count > 0)
        {
            DrawLayers(size);
        }

        // The fade is drawn last so it covers quads, glyphs, circles and layers. Near-zero alpha
        // is skipped.
        if (_fadeAlpha > 0.001f)
        {
            DrawRect(new Rect2(Vector2.Zero, size), _fadeColour);
        }
    }

    /// <summary>
    /// Renders every registered <see cref="OverlayLayer"/> in ascending
    /// <see cref="OverlayLayer.Order"/>, each at its own
    /// <see cref="OverlayLayer.VirtualWidth">base-resolution mapping</see> (320x224 when unset):
    /// the content keeps the base aspect (one uniform scale, adjusted by the layer's pixel
    /// aspect), letterboxed on the narrow axis, then placed per the current pin within the
    /// spare space.
    /// </summary>
    private void DrawLayers(Vector2 size)
    {
        // These are declared outside the loop because the local functions PinTopLeft and PinScale
        // capture them. Each call therefore reads the values of the layer currently being drawn,
        // so they must be assigned before the first call in each layer.
        float virtualW;
        float virtualH;
        Vector2 unit;
        Vector2 spare;

        // The values are copied out so the sort leaves the dictionary alone. List.Sort is not
        // stable, so layers with equal Order have no guaranteed relative order.
        var layers = new List<OverlayLayer>(_layers.Values);

        // Ascending order.
        layers.Sort((a, b) => a.Order.CompareTo(b.Order));
        // Layers without commands are skipped before any scale is computed.
        foreach (var layer in layers)
        {
            if (layer.Commands.Count == 0)
            {
                continue;
            }

            // This layer's own base resolution.
            virtualW = layer.VirtualWidth > 0f ? layer.VirtualWidth : 320f;
            virtualH = layer.VirtualHeight > 0f ? layer.VirtualHeight : 224f;
            var pixelAspect = layer.PixelAspect > 0f ? layer.PixelAspect : 1f;

            // The layer's uniform scale, fitted to the narrower axis, with the horizontal unit
            // widened by the pixel aspect.
            var scale = Mathf.Min(size.Y / virtualH, size.X / (virtualW * pixelAspect));
            unit = new Vector2(scale * pixelAspect, scale);
            spare = size - new Vector2(virtualW, virtualH) * unit;

            // The pin resets to Centre for every layer. A pin command only affects the commands
            // that follow it within the same layer.
            var pin = OverlayPin.Center;
            var pinTopLeft = PinTopLeft(pin);
            var pinScale = PinScale(pin);
            foreach (var command in layer.Commands)
            {
                if (command is OverlayPinCommand pinCommand)
                {
                    pin = pinCommand.Pin;
                    pinTopLeft = PinTopLeft(pin);
                    pinScale = PinScale(pin);
                    continue;
                }

                switch (command)
                {
                    case OverlayRectCommand rect:
                        DrawRect(new Rect2(pinTopLeft + new Vector2(rect.X, rect.Y) * pinScale, new Vector2(rect.Width, rect.Height) * pinScale), ToColor(rect.Colour));
                        break;

                    case OverlayGradientCommand gradient:
                        // A straight four-vertex linear interpolation between the two colours.
                        var gradientTopLeft = pinTopLeft + new Vector2(gradient.X, gradient.Y) * pinScale;
                        var gradientTopRight = pinTopLeft + new Vector2(gradient.X + gradient.Width, gradient.Y) * pinScale;
                        var gradientBottomRight = pinTopLeft + new Vector2(gradient.X + gradient.Width, gradient.Y + gradient.Height) * pinScale;
                        var gradientBottomLeft = pinTopLeft + new Vector2(gradient.X, gradient.Y + gradient.Height) * pinScale;
                        var from = ToColor(gradient.From);
                        var to = ToColor(gradient.To);
                        // Vertical puts From on the top two vertices and To on the bottom two.
                        // Horizontal puts From on the left and To on the right.
                        var gradientColours = gradient.Vertical
                            ? new[] { from, from, to, to }
                            : new[] { from, to, to, from };
                        DrawPolygon(new[] { gradientTopLeft, gradientTopRight, gradientBottomRight, gradientBottomLeft }, gradientColours);
                        break;

                    case OverlaySpriteCommand sprite:
                        if (!_atlases.TryGetValue(sprite.AtlasId, out var spriteTexture))
                        {
                            // This continue applies to the command loop, so a sprite whose atlas
                            // id is not registered is skipped without drawing.
                            continue;
                        }

                        // Tint components are passed straight to Color, so they are expected in
                        // the 0-1 range, unlike the Rgba32 colours, which are divided by 255.
                        DrawTextureRectRegion(spriteTexture, new Rect2(pinTopLeft + new Vector2(sprite.DestX, sprite.DestY) * pinScale, new Vector2(sprite.DestW, sprite.DestH) * pinScale), new Rect2(sprite.SrcX, sprite.SrcY, sprite.SrcW, sprite.SrcH), new Color(sprite.Tint.X, sprite.Tint.Y, sprite.Tint.Z, sprite.Tint.W));
                        break;

                    case OverlayPolylineCommand polyline:
                        // Per-point colours; points without a colour are drawn white.
                        if (polyline.Points.Length < 2)
                        {
                            continue;
                        }

                        var polylinePoints = new Vector2[polyline.Points.Length];
                        var polylineColours = new Color[polyline.Points.Length];
                        for (var i = 0; i < polyline.Points.Length; i++)
                        {
                            polylinePoints[i] = pinTopLeft + new Vector2(polyline.Points[i].X, polyline.Points[i].Y) * pinScale;
                            // A shorter Colours array leaves the remaining points white.
                            polylineColours[i] = i < polyline.Colours.Length ? ToColor(polyline.Colours[i]) : Colors.White;
                        }

                        // Thickness scales with the Y-axis zoom only.
                        DrawPolylineColors(polylinePoints, polylineColours, polyline.Width * pinScale.Y);
                        break;

                    case OverlayPolygonCommand polygon:
                        // Plain (untextured) solid polygon fill.
                        if (polygon.Points.Length < 3)
                        {
                            continue;
                        }

                        var polygonPoints = new Vector2[polygon.Points.Length];
                        for (var i = 0; i < polygon.Points.Length; i++)
                        {
                            polygonPoints[i] = pinTopLeft + new Vector2(polygon.Points[i].X, polygon.Points[i].Y) * pinScale;
                        }

                        DrawColoredPolygon(polygonPoints, ToColor(polygon.Colour));
                        break;

                    case OverlayQuadCommand quad:
                        // Four-corner quad with per-vertex colours, optionally textured from a
                        // registered atlas when UVs are supplied.
                        if (quad.Points.Length < 4 || quad.Colours.Length < 4)
                        {
                            continue;
                        }

                        // Source points arrive as top-left, top-right, bottom-left, bottom-right.
                        // Swapping 2 and 3 walks the perimeter so the polygon doesn't
                        // self-intersect. Colours and UVs use the same 0,1,3,2 order and must stay
                        // matched to these points.
                        Vector2[] quadPoints =
                        [
                            pinTopLeft + new Vector2(quad.Points[0].X, quad.Points[0].Y) * pinScale,
                            pinTopLeft + new Vector2(quad.Points[1].X, quad.Points[1].Y) * pinScale,
                            pinTopLeft + new Vector2(quad.Points[3].X, quad.Points[3].Y) * pinScale,
                            pinTopLeft + new Vector2(quad.Points[2].X, quad.Points[2].Y) * pinScale
                        ];

                        // Corner order: point 0 top-left, 1 top-right, 2 bottom-left, 3
                        // bottom-right - drawn in top-left, top-right, bottom-right, bottom-left
                        // order.
                        Color[] quadColours =
                        [
                            new Color(quad.Colours[0].X, quad.Colours[0].Y, quad.Colours[0].Z, quad.Colours[0].W),
                            new Color(quad.Colours[1].X, quad.Colours[1].Y, quad.Colours[1].Z, quad.Colours[1].W),
                            new Color(quad.Colours[3].X, quad.Colours[3].Y, quad.Colours[3].Z, quad.Colours[3].W),
                            new Color(quad.Colours[2].X, quad.Colours[2].Y, quad.Colours[2].Z, quad.Colours[2].W)
                        ];

                        var quadAtlas = quad.AtlasId is not null && _atlases.TryGetValue(quad.AtlasId, out var quadTex)
                            ? quadTex
                            : null;
                        // If the atlas is missing or fewer than four UVs are given, the quad is
                        // drawn untextured with only its vertex colours.
                        if (quadAtlas is not null && quad.Uvs.Length >= 4)
                        {
                            Vector2[] quadUvs =
                            [
                                new(quad.Uvs[0].X, quad.Uvs[0].Y),
                                new(quad.Uvs[1].X, quad.Uvs[1].Y),
                                new(quad.Uvs[3].X, quad.Uvs[3].Y),
                                new(quad.Uvs[2].X, quad.Uvs[2].Y)
                            ];
                            DrawPolygon(quadPoints, quadColours, quadUvs, quadAtlas);
                        }
                        else
                        {
                            DrawPolygon(quadPoints, quadColours);
                        }

                        break;

                    case OverlayTextCommand text:
                        // Text with left/right/centre alignment, in the registered font or the
                        // theme's fallback font.
                        var font = _fonts.TryGetValue(text.FontId, out var registeredFont)
                            ? registeredFont
                            : ThemeDB.FallbackFont;
                        if (font is null || text.Text.Length == 0)
                        {
                            continue;
                        }

                        // Draw through the pin's origin and scale, so the text follows the
                        // layer's base-resolution mapping.
                        DrawSetTransform(pinTopLeft, 0f, pinScale);
                        // Font sizes are whole numbers, so fractional sizes are rounded.
                        var fontSize = (int)MathF.Round(text.Size);
                        var textX = text.X;
                        if (text.RightAlign || text.CenterAlign)
                        {
                            // The width is measured in untransformed font units, which are the
                            // same base-resolution units as text.X. The transform set above then
                            // scales both together.
                            var measuredWidth = font.GetStringSize(text.Text, HorizontalAlignment.Left, -1f, fontSize).X;
                            textX = text.RightAlign
                                ? text.X - measuredWidth
                                : Mathf.Floor(text.X - measuredWidth * 0.5f);
                        }

                        DrawString(font, new Vector2(textX, text.Y), text.Text, HorizontalAlignment.Left, -1f, fontSize, ToColor(text.Colour));
                        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                        break;
                }
            }
        }

        // The pin-selected origin within the spare (letterbox) space.
        Vector2 PinTopLeft(OverlayPin pin)
        {
            // Stretch and any other pin fall back to the control's top-left corner.
            return pin switch
            {
                OverlayPin.Left => new Vector2(0f, spare.Y * 0.5f),
                OverlayPin.Center => new Vector2(spare.X * 0.5f, spare.Y * 0.5f),
                OverlayPin.Right => new Vector2(spare.X, spare.Y * 0.5f),
                _ => Vector2.Zero
            };
        }

        // The layer's uniform scale, or - for the stretch pin - the base resolution stretched
        // over the whole size on each axis.
        Vector2 PinScale(OverlayPin pin)
        {
            // Stretch maps the base resolution onto the whole size per axis and ignores pixel
            // aspect, so the content can distort.
            return pin == OverlayPin.Stretch
                ? new Vector2(size.X / virtualW, size.Y / virtualH)
                : unit;
        }
    }

    /// <summary>
    /// Each 0-255 channel maps linearly to 0-1, for example 128 becomes about 0.502.
    /// </summary>
    private static Color ToColor(Rgba32 c) => new(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f);
}
