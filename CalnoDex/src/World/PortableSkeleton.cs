using System.Numerics;

namespace CalnoDex.World;

/// <summary>
/// Rest/bind transform for one skeleton joint. <see cref="LocalRest"/> is the
/// joint's local rest transform; <see cref="InverseBind"/> is the inverse bind
/// matrix (already inverted).
/// </summary>
public readonly record struct PortableBoneRest(
    string Name,
    int Parent,
    Matrix4x4 LocalRest,
    Matrix4x4 InverseBind);

/// <summary>An authored pose for one joint: T·R·S in local space.</summary>
public readonly record struct PortableBonePose(
    Vector3 Position,
    Quaternion Rotation,
    Vector3 Scale);
