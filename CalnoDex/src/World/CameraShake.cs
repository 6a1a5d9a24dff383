/*
 * Camera shake command: cycles, amplitude, eye and target axis vectors, envelope, frames.
 */
using System.Numerics;
using System.Text.Json;

namespace CalnoDex.World;

public sealed record CameraShake(
	int Cycles, float Amplitude, Vector3 EyeAxes, Vector3 TargetAxes,
	CameraShakeEnvelope Envelope, float Frames) : FieldCommand
{
}
