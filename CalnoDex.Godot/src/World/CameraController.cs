/*
 * Shared camera types: a completion callback that reports whether the move was interrupted, and
 * enums for track kinds, animated channels, curves, and shake pattern and space. CameraBinding
 * holds per-binding camera state, and ICameraChoiceContext exposes the camera that is currently
 * active.
 */
namespace CalnoDex.World;

using Godot;

public delegate void CameraCompletion(
    in CalnoDex.Flow.PresentationReceipt receipt,
    bool interrupted);
public enum CameraTrackKind : byte { Position, Scalar, Motion }
public enum CameraChannel : byte
{
    Heading, TargetHeading, Pitch, Distance,
    TargetDistance, TargetHeight, EyeHeight
}
public enum CameraCurve : byte { Linear, Approach }
public enum CameraShakePattern : byte { Random, Alternate }
public enum CameraShakeSpace : byte { World, View }
/// <summary>
/// A mutable struct of plain fields, so a copy does not share changes; edits must be written back
/// to where the binding is stored.
/// </summary>
public struct CameraBinding
{
    public bool Active;
    public string Actor;
    public string Other;
    public Vector3 Position;
    public Vector3 Start;
    public Vector3 Current;
    public Vector3 Step;
    public float Height;
    public int Tick;
    public int Duration;
    public int Period;
    public int Group;
    public bool Settled;
    public CameraCurve Curve;
}
public interface ICameraChoiceContext
{
    Camera3D? ActiveCamera { get; }
}
