using Godot;

namespace CalnoDex.World;

/// <summary>
/// A model's bound for screen ordering: its centre, half its size, the screen margin around it
/// and the nearest depth it may sort at.
/// </summary>
public readonly record struct ModelScreenBound(Vector3 Centre, float HalfSize, Vector2 Margin, float NearestDepth = 0f);
