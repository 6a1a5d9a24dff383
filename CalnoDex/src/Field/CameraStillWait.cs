/*
 * Immutable field command whose sole data is an integer mask.
 */
using CalnoDex.World;

namespace CalnoDex.Field;

public sealed record CameraStillWait(int Mask) : FieldCommand;
