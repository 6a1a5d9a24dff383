namespace CalnoDex.World;

/// <summary>
/// How a mover meets a walk surface: its movement class, checked against the triangles' and
/// regions' blocked masks; whether materials are ignored altogether; whether it may climb onto
/// triangles marked JumpUpHill; and whether only unwalkable triangles are accepted.
/// </summary>
public readonly record struct SurfaceConstraints(int Class, bool IgnoreMaterial, bool AllowUphill, bool InvertWalkable);
