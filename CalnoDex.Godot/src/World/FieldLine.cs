using Godot;

namespace CalnoDex.World;

/// <summary>A line segment drawn in the field, with a colour at each end.</summary>
public readonly record struct FieldLine(Vector3 From, Vector3 To, Color FromColor, Color ToColor);
