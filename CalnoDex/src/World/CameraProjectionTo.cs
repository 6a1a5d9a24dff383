/*
 * Camera projection command holding a float value, ease index and frame count.
 */
using System.Text.Json;

namespace CalnoDex.World;

public sealed record CameraProjectionTo(float Value, int Ease, float Frames) : FieldCommand
{
}
