using Godot;

namespace CalnoDex.World;

/// <summary>A sequence of clips as the rig plays it: the clips in order, whether it repeats, and the blend between them.</summary>
public sealed class RigSequence
{
    /// <summary>
    /// Each wait counter starts at -1, a state kept apart from a count of zero.
    /// </summary>
    public int ClipWait = -1;
    public int BlendWait = -1;
    public int ClipWaitTail = -1;
    public int BlendWaitTail = -1;
    public required StringName[] Clips;
    public int Next;
    public bool Loop;
    public double BlendTicks;
    public float BlendRemaining;
    internal RigAnimation Definition;
}
