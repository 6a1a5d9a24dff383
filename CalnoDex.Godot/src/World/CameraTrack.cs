using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

/// <summary>
/// One camera track, by kind: a scalar (scale, heading, pitch, zoom, roll or fov) eased from
/// From to To, wrapping for the heading; a point eased from Start to End over Ticks from Tick,
/// along a path; or a motion toward End at Velocity until within StopDistance of it or for at
/// most Ticks. The default track is inactive. This is a mutable struct kept in an array.
/// </summary>
public struct CameraTrack
{
    public CameraTrackKind Kind;
    public bool Active;
    public int Tick;
    public int Ticks;
    public CameraEase Ease;

    public float From;
    public float To;
    /// <summary>Whether the scalar is an angle that wraps.</summary>
    public bool Wrap;

    public Vector3 Start;
    public Vector3 End;
    public CameraPath Path;
    /// <summary>Whether the end follows the staged point while the track runs.</summary>
    public bool FollowsStaged;

    public Vector3 Velocity;
    public float Distance;
    public float StopDistance;

    public PresentationReceipt? Receipt;
    public CameraCompletion? Completed;

    /// <summary>A scalar track.</summary>
    public CameraTrack(float from, float to, int tick, int ticks, bool wrap, CameraEase ease)
    {
        Kind = CameraTrackKind.Scalar;
        Active = true;
        From = from;
        To = to;
        Tick = tick;
        Ticks = ticks;
        Wrap = wrap;
        Ease = ease;
    }

    /// <summary>A point track along a path.</summary>
    public CameraTrack(Vector3 start, Vector3 end, int tick, int ticks, CameraEase ease, CameraPath path, bool followsStaged)
    {
        Kind = CameraTrackKind.Position;
        Active = true;
        Start = start;
        End = end;
        Tick = tick;
        Ticks = ticks;
        Ease = ease;
        Path = path;
        FollowsStaged = followsStaged;
    }

    /// <summary>A linear point track.</summary>
    public CameraTrack(Vector3 start, Vector3 end, int tick, int ticks)
        : this(start, end, tick, ticks, default, default, false)
    {
    }

    /// <summary>A motion track toward a destination.</summary>
    public CameraTrack(Vector3 destination, Vector3 velocity, float distance, float stopDistance, int tick, int maximumTicks)
    {
        Kind = CameraTrackKind.Motion;
        Active = true;
        End = destination;
        Velocity = velocity;
        Distance = distance;
        StopDistance = stopDistance;
        Tick = tick;
        Ticks = maximumTicks;
    }
}
