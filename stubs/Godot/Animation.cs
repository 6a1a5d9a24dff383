// The engine's stand-in (see stubs/README.md): tracks of position, rotation and scale keys, each
// aimed at a node path ("Node" or "Skeleton:bone"); values between keys are interpolated linearly
// (rotations along the shorter arc).
namespace Godot;

public partial class Animation : Resource
{
    public enum TrackType : long
    {
        /// <summary>
        /// Only the three 3D transform track kinds exist here. Godot also has value, blend shape,
        /// method, bezier, audio and animation tracks, which this stub cannot make.
        /// </summary>
        Position3D = 1,
        Rotation3D = 2,
        Scale3D = 3,
    }

    public enum LoopModeEnum : long
    {
        /// <summary>
        /// Godot also has a ping-pong loop mode, which this stub lacks.
        /// </summary>
        None = 0,
        Linear = 1,
    }

    private sealed class Track
    {
        public TrackType Type;
        public string Path = "";
        public readonly List<double> Times = [];
        public readonly List<Vector3> Vectors = [];
        public readonly List<Quaternion> Rotations = [];
    }

    private readonly List<Track> _tracks = [];

    public Animation() { }

    public int AddTrack(Animation.TrackType @type, int @atPosition = -1)
    {
        int at = @atPosition < 0 || @atPosition > _tracks.Count ? _tracks.Count : @atPosition;
        _tracks.Insert(at, new Track { Type = @type });
        return at;
    }

    public int GetTrackCount() => _tracks.Count;

    public float Length { get; set; } = 1f;

    public Animation.LoopModeEnum LoopMode { get; set; }

    public int PositionTrackInsertKey(int @trackIdx, double @time, Vector3 @position) =>
        InsertKey(@trackIdx, TrackType.Position3D, @time, @position, default);

    public Vector3 PositionTrackInterpolate(int @trackIdx, double @timeSec) =>
        InterpolateVector(@trackIdx, TrackType.Position3D, @timeSec);

    public int RotationTrackInsertKey(int @trackIdx, double @time, Quaternion @rotation) =>
        InsertKey(@trackIdx, TrackType.Rotation3D, @time, default, @rotation);

    public Quaternion RotationTrackInterpolate(int @trackIdx, double @timeSec)
    {
        if (Keys(@trackIdx, TrackType.Rotation3D) is not { } track) return Quaternion.Identity;
        (int from, int to, float weight) = Span(track, @timeSec);
        return track.Rotations[from].Slerp(track.Rotations[to], weight);
    }

    public int ScaleTrackInsertKey(int @trackIdx, double @time, Vector3 @scale) =>
        InsertKey(@trackIdx, TrackType.Scale3D, @time, @scale, default);

    public Vector3 ScaleTrackInterpolate(int @trackIdx, double @timeSec) =>
        InterpolateVector(@trackIdx, TrackType.Scale3D, @timeSec);

    public NodePath TrackGetPath(int @trackIdx) => new(Has(@trackIdx) ? _tracks[@trackIdx].Path : "");

    public Animation.TrackType TrackGetType(int @trackIdx) => Has(@trackIdx) ? _tracks[@trackIdx].Type : 0;

    public void TrackSetPath(int @trackIdx, NodePath @path)
    {
        if (Has(@trackIdx)) _tracks[@trackIdx].Path = (string)@path ?? "";
    }

    private bool Has(int track) => track >= 0 && track < _tracks.Count;

    private Track? Keys(int track, TrackType type) =>
        Has(track) && _tracks[track].Type == type && _tracks[track].Times.Count > 0 ? _tracks[track] : null;

    // A key at a time that already has one replaces it; keys stay in time order.
    private int InsertKey(int trackIdx, TrackType type, double time, Vector3 vector, Quaternion rotation)
    {
        if (!Has(trackIdx) || _tracks[trackIdx].Type != type) return -1;
        Track track = _tracks[trackIdx];
        int at = track.Times.BinarySearch(time);
        if (at >= 0)
        {
            track.Vectors[at] = vector;
            track.Rotations[at] = rotation;
            return at;
        }
        at = ~at;
        track.Times.Insert(at, time);
        track.Vectors.Insert(at, vector);
        track.Rotations.Insert(at, rotation);
        return at;
    }

    private Vector3 InterpolateVector(int trackIdx, TrackType type, double time)
    {
        if (Keys(trackIdx, type) is not { } track) return type == TrackType.Scale3D ? Vector3.One : Vector3.Zero;
        (int from, int to, float weight) = Span(track, time);
        return track.Vectors[from] + (track.Vectors[to] - track.Vectors[from]) * weight;
    }

    // The two keys around time and how far time lies between them; before the first or after the
    // last key, that key alone.
    private static (int From, int To, float Weight) Span(Track track, double time)
    {
        List<double> times = track.Times;
        if (time <= times[0]) return (0, 0, 0f);
        if (time >= times[^1]) return (times.Count - 1, times.Count - 1, 0f);
        int at = times.BinarySearch(time);
        if (at >= 0) return (at, at, 0f);
        int to = ~at;
        // Godot lets each track choose nearest, linear or cubic interpolation. This stub has no
        // such setting and always blends linearly between the two keys.
        return (to - 1, to, (float)((time - times[to - 1]) / (times[to] - times[to - 1])));
    }

    // Sets each track's value at time on its target under root: a node's position, rotation or
    // scale, or the pose of a skeleton's bone.
    internal void Apply(Node root, double time)
    {
        for (int index = 0; index < _tracks.Count; index++)
        {
            Track track = _tracks[index];
            if (track.Times.Count == 0) continue;
            int colon = track.Path.IndexOf(':');
            string nodePath = colon < 0 ? track.Path : track.Path[..colon];
            Node? target = nodePath.Length == 0 ? root : root.GetNodeOrNull(new NodePath(nodePath));
            if (colon >= 0 && target is Skeleton3D skeleton)
            {
                int bone = skeleton.FindBone(track.Path[(colon + 1)..]);
                if (bone < 0) continue;
                switch (track.Type)
                {
                    case TrackType.Position3D: skeleton.SetBonePosePosition(bone, PositionTrackInterpolate(index, time)); break;
                    case TrackType.Rotation3D: skeleton.SetBonePoseRotation(bone, RotationTrackInterpolate(index, time)); break;
                    case TrackType.Scale3D: skeleton.SetBonePoseScale(bone, ScaleTrackInterpolate(index, time)); break;
                }
            }
            else if (colon < 0 && target is Node3D node)
            {
                switch (track.Type)
                {
                    case TrackType.Position3D: node.Position = PositionTrackInterpolate(index, time); break;
                    case TrackType.Rotation3D: node.Quaternion = RotationTrackInterpolate(index, time); break;
                    case TrackType.Scale3D: node.Scale = ScaleTrackInterpolate(index, time); break;
                }
            }
        }
    }
}
