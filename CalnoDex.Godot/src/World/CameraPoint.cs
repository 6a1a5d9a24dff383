using Godot;

namespace CalnoDex.World;

/// <summary>
/// A staged camera point: where an interpolation of the eye or target starts and where it ends.
/// This is a mutable struct, so it is edited in place in its array.
/// </summary>
public struct CameraPoint
{
    public Vector3 Start;
    public Vector3 End;

    public CameraPoint(Vector3 start, Vector3 end)
    {
        Start = start;
        End = end;
    }
}
