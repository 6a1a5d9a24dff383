/*
 * Immutable field command describing a guided camera move; required settings come positionally,
 * optional tuning through init properties.
 */
using System.Numerics;

using CalnoDex.World;

namespace CalnoDex.Field;

public sealed record CameraGuide(
    CameraPart Part,
    CameraPathKind Path,
    int Ease,
    float Frames)
    : FieldCommand
{
    public int HeadingEase { get; init; }
    public int DistanceEase { get; init; }
    public int HeightEase { get; init; }
    public int Direction { get; init; }
    public float Turn { get; init; }
    /// <summary>
    /// Defaults to 1, unlike the other numeric properties, which default to zero.
    /// </summary>
    public float DistanceScale { get; init; } = 1f;
    public float EndHeight { get; init; }
    public string Actor { get; init; } = "";
    public int? Bone { get; init; }
    public Vector3 Offset { get; init; }
}
