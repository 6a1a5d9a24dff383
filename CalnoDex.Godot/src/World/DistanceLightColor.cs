using Godot;

namespace CalnoDex.World;

/// <summary>
/// A directional light whose colour changes with distance: from Start at the origin (or at the
/// target actor when set) to End at Range, in steps of Quantum (0 for smooth). LinearColor marks
/// the colours as already linear.
/// </summary>
public sealed class DistanceLightColor
{
    public bool Enabled;
    public Color Start = Colors.White;
    public Color End = Colors.White;
    public float Range = 1f;
    public Vector3 Origin;
    public Node3D? Target;
    public float Quantum;
    public bool LinearColor;
}
