using Godot;

namespace CalnoDex.World;

/// <summary>
/// A running node track: one channel of one rig node moving from Start to End in Steps steps,
/// one every Period ticks (Phase counts the ticks toward the next), along a curve. With the
/// accelerate curve Start and End are the rate and its change. Values are rounded to Quantum
/// (0 for none); Continue keeps stepping past the last step instead of holding.
/// </summary>
public sealed class RigNodeTrack
{
    public Node3D Node = null!;
    public RigNodeChannel Channel;
    public RigNodeCurve Curve;
    public EulerOrder Order = EulerOrder.Xyz;
    public int Steps = 1;
    public int Period = 1;
    public float Quantum;
    public bool Continue;
    public float Phase;
    public Vector3 Start;
    public Vector3 End;
    internal RigNodeTrackState Current;
    internal RigNodeTrackState Next;

    /// <summary>The state one step after <paramref name="state"/>.</summary>
    internal RigNodeTrackState Advance(RigNodeTrackState state)
    {
        if (state.Held) return state;
        RigNodeTrackState next = state;
        next.Step = state.Step + 1;
        next.Restarted = false;
        switch (Curve)
        {
            case RigNodeCurve.Accelerate:
                next.Value = state.Value + state.Rate;
                next.Rate = state.Rate + state.Change;
                break;
            case RigNodeCurve.Approach:
                next.Value = state.Value + (End - state.Value) / Steps;
                break;
            default:
                next.Value = next.Step >= Steps && !Continue
                    ? End
                    : Start + (End - Start) * next.Step / Steps;
                break;
        }
        if (next.Step >= Steps)
        {
            if (Continue && Curve == RigNodeCurve.Linear)
            {
                // A continuing linear track starts over from its start after the last step.
                next.Step = 0;
                next.Value = Start;
                next.Restarted = true;
            }
            else if (!Continue) next.Held = true;
        }
        return next;
    }

    /// <summary>Makes the next state current and writes its value to the node.</summary>
    public void Apply()
    {
        Current = Next;
        if (!GodotObject.IsInstanceValid(Node)) return;
        Vector3 value = Quantum > 0f ? (Current.Value / Quantum).Round() * Quantum : Current.Value;
        switch (Channel)
        {
            case RigNodeChannel.Position: Node.Position = value; break;
            case RigNodeChannel.Scale: Node.Scale = value; break;
            default:
                // The node keeps its scale; only the rotation is rebuilt from the angles.
                Vector3 scale = Node.Basis.Scale;
                Node.Basis = Basis.FromEuler(value, Order) * Basis.FromScale(scale);
                break;
        }
    }
}
