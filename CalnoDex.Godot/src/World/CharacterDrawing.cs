using Godot;

namespace CalnoDex.World;

/// <summary>
/// One drawing of a character bank: its id, the offset of its origin, its size in drawing units
/// (null when the picture's own size applies), its anchors and the quantum anchor offsets are
/// truncated to (0 for none), and the layers drawn over it.
/// </summary>
public sealed class CharacterDrawing
{
    public string Id = "";
    public Vector2 Offset;
    public Vector2? Size;
    public Vector2[]? Anchors;
    public float AnchorQuantum;
    public SpriteDrawingLayer[]? Layers;
}
