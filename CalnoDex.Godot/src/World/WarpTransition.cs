/*
 * Plain state for a warp transition: start and end amplitude, frequency and speed, with tick
 * timing.
 */
namespace CalnoDex.World;

using Godot;

public struct WarpTransition
{
    public bool Active;
    public bool Stop;
    public Vector2 AmplitudeStart;
    public Vector2 AmplitudeEnd;
    public Vector2 FrequencyStart;
    public Vector2 FrequencyEnd;
    public Vector2 SpeedStart;
    public Vector2 SpeedEnd;
    public int Tick;
    public int Ticks;
}
