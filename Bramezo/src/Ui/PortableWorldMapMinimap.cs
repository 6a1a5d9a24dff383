/*
 * Draws a caller-supplied image as a sprite on a centered 320x224 overlay layer at order 30, with
 * an optional player marker, and re-registers the atlas on every Show.
 */
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using Bramezo.Disc;

namespace Bramezo.Ui;

/// <summary>Presentation-only minimap overlay; callers own field/world-map semantics.</summary>
public sealed class PortableWorldMapMinimap : IDisposable
{
    private readonly IScreenOverlay _overlay;
    private readonly string _atlasId = "bramezo_worldmap_minimap";
    private readonly string _layerId = "bramezo_worldmap_minimap_layer";

    public PortableWorldMapMinimap(IScreenOverlay overlay) => _overlay = overlay;

    public void Show(RgbaImage image, Vector2 screenPos, Vector2 size, Vector2? playerMarker = null)
    {
        // An empty image clears the layer instead of registering a texture.
        if (image.Width <= 0 || image.Height <= 0)
        {
            Clear();
            return;
        }

        _overlay.RegisterAtlas(_atlasId, new RasterImage(image.Width, image.Height,
            RasterFormat.Rgba8, image.Pixels));
        OverlayLayer layer = new() { VirtualWidth = 320f, VirtualHeight = 224f, Order = 30 };
        layer.Pin(OverlayPin.Center);
        layer.Sprite(_atlasId, 0, 0, image.Width, image.Height,
            screenPos.X, screenPos.Y, size.X, size.Y);
        if (playerMarker is { } marker)
            layer.Rect(screenPos.X + marker.X - 1f, screenPos.Y + marker.Y - 1f, 3f, 3f,
                new Rgba32(255, 240, 80, 255));
        _overlay.SetLayer(_layerId, layer);
    }

    public void Clear() => _overlay.ClearLayer(_layerId);

    public void Dispose()
    {
        Clear();
        _overlay.UnregisterAtlas(_atlasId);
    }
}
