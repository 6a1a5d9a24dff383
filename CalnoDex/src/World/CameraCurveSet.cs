/*
 * Camera command record pairing a slot with an ease shape and power.
 */
using System.Text.Json;

namespace CalnoDex.World;

public sealed record CameraCurveSet(int Slot, CameraEaseShape Shape, int Power) : FieldCommand
{
}
