using Godot;

namespace CalnoDex.World;

/// <summary>
/// A free triangle drawn in the field: its texture (null for none) and blend, three corners with
/// their UVs and colours, the view-depth pull toward the camera, and whether it is pinned behind
/// everything at the far plane.
/// </summary>
public readonly record struct FieldTriangle(
    Texture2D Texture,
    FieldBlend Blend,
    Vector3 A, Vector3 B, Vector3 C,
    Vector2 Ua, Vector2 Ub, Vector2 Uc,
    Color Ca, Color Cb, Color Cc,
    float Pull = 0f,
    bool Behind = false);
