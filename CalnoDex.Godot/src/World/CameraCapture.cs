using Godot;

namespace CalnoDex.World;

/// <summary>The camera eye and target at the moment they were captured.</summary>
public readonly record struct CameraCapture(Vector3 Eye, Vector3 Target);
