using Godot;

namespace CalnoDex.World;

/// <summary>
/// The ordering-table emulation that sorts field models the way the original renderer did:
/// depth units per world unit, the weights of three- and four-corner primitives and of the
/// extreme corner, the order added per table entry and the depth of one entry, the screen
/// rectangle primitives are kept to, the lateral bias, back-face culling, the last usable entry
/// and the rectangle a primitive must touch to be drawn.
/// </summary>
public readonly record struct OrderingTable(
    float DepthPerUnit,
    float Weight3,
    float Weight4,
    float ExtremeWeight,
    float OrderPerEntry,
    float EntryDepth,
    Rect2 Screen,
    float Lateral,
    bool CullBackFaces = false,
    float LastEntry = float.MaxValue,
    Rect2 Touch = default)
{
    /// <summary>Finite numbers (the last entry may be infinite) and rectangles of no negative size.</summary>
    public bool IsValid =>
        float.IsFinite(DepthPerUnit)
        && float.IsFinite(Weight3) && float.IsFinite(Weight4) && float.IsFinite(ExtremeWeight)
        && float.IsFinite(OrderPerEntry) && float.IsFinite(EntryDepth)
        && Screen.Position.IsFinite() && Screen.Size.IsFinite() && Screen.Size.X >= 0f && Screen.Size.Y >= 0f
        && !float.IsNaN(Lateral) && !float.IsNaN(LastEntry)
        && Touch.Position.IsFinite() && Touch.Size.IsFinite() && Touch.Size.X >= 0f && Touch.Size.Y >= 0f;
}
