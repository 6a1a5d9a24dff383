namespace CalnoDex.World;

/// <summary>
/// A camera frame channel (heading, pitch, distance, heights) moving from Start to End over Ticks
/// from Tick along a curve, stepped every Period ticks and rounded to Quantum (0 for none), in
/// a frame group. The default track is inactive.
/// </summary>
public struct CameraChannelTrack
{
    public bool Active;
    public bool Settled;
    public float Start;
    public float End;
    public int Tick;
    public int Ticks;
    public CameraCurve Curve;
    public float Quantum;
    public int Period;
    public int Group;

    public CameraChannelTrack(float start, float end, int tick, int ticks, CameraCurve curve, float quantum, int period, int group)
    {
        Active = true;
        Settled = false;
        Start = start;
        End = end;
        Tick = tick;
        Ticks = ticks;
        Curve = curve;
        Quantum = quantum;
        Period = period;
        Group = group;
    }
}
