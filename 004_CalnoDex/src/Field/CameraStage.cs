using System.Numerics;

namespace CalnoDex.Field;

/// <summary>
/// Being a record, two stage commands with equal part and position compare equal.
/// </summary>
public sealed record CameraStage(CameraPart Part, Vector3 Position) : FieldCommand;
