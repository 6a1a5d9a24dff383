/*
 * Immutable field command naming only the camera part to snap.
 */
using CalnoDex.World;

namespace CalnoDex.Field;

public sealed record CameraSnap(CameraPart Part) : FieldCommand;
