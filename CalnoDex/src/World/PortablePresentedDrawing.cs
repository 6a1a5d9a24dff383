using System.Numerics;

namespace CalnoDex.World;

/// <summary>Game-neutral atlas metadata copy of an actor's current drawing.</summary>
public readonly record struct PortablePresentedDrawing(
    string FrameName,
    float Width,
    float Height,
    Vector2 Pivot,
    int Views);
