namespace Godot;

public partial class Animation : Resource
{
    public enum TrackType : long
    {
        Position3D = 1,
        Rotation3D = 2,
        Scale3D = 3,
    }

    public enum LoopModeEnum : long
    {
        None = 0,
        Linear = 1,
    }

    public Animation() { }
    public int AddTrack(Animation.TrackType @type, int @atPosition = -1) => default!;
    public int GetTrackCount() => default!;
    public float Length { get; set; }
    public Animation.LoopModeEnum LoopMode { get; set; }
    public int PositionTrackInsertKey(int @trackIdx, double @time, Vector3 @position) => default!;
    public Vector3 PositionTrackInterpolate(int @trackIdx, double @timeSec, bool @backward = false) => default!;
    public Vector3 PositionTrackInterpolate(int @trackIdx, double @timeSec) => default!;
    public int RotationTrackInsertKey(int @trackIdx, double @time, Quaternion @rotation) => default!;
    public Quaternion RotationTrackInterpolate(int @trackIdx, double @timeSec, bool @backward = false) => default!;
    public Quaternion RotationTrackInterpolate(int @trackIdx, double @timeSec) => default!;
    public int ScaleTrackInsertKey(int @trackIdx, double @time, Vector3 @scale) => default!;
    public Vector3 ScaleTrackInterpolate(int @trackIdx, double @timeSec, bool @backward = false) => default!;
    public Vector3 ScaleTrackInterpolate(int @trackIdx, double @timeSec) => default!;
    public NodePath TrackGetPath(int @trackIdx) => default!;
    public Animation.TrackType TrackGetType(int @trackIdx) => default!;
    public void TrackSetPath(int @trackIdx, NodePath @path) { }
}
