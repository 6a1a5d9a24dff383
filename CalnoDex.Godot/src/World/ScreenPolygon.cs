using Godot;

namespace CalnoDex.World;

/// <summary>
/// A triangle or quad drawn over the field in screen pixels, with per-corner UVs and colours
/// (arrays matching Corners), the view depth it is placed at, and its blend.
/// </summary>
public readonly record struct ScreenPolygon(
    Texture2D Texture,
    Vector2[] Corners,
    Vector2[] Uv,
    Color[] Colors,
    float Depth,
    CanvasItemMaterial.BlendModeEnum Blend);
