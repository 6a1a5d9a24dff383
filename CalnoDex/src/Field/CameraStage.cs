/*
 * Immutable field command pairing a camera part with a position vector.
 */
using System.Numerics;

using CalnoDex.World;

namespace CalnoDex.Field;

public sealed record CameraStage(CameraPart Part, Vector3 Position) : FieldCommand;
