/*
 * Declares the data FieldScene keeps while presentation requests are pending: three private
 * structs that each pair a PresentationReceipt with a completion value, and delegate signatures
 * for failure, interaction and animation-marker notifications. A readonly record struct reports a
 * movement test's value, actor tick and end state.
 */
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Backed by a byte; None is the zero value, so a default-initialised field reads as None.
    /// </summary>
    private enum VertexColour : byte { None, Display, Linear }
    public delegate void PresentationFailedEventHandler(string detail);
    public delegate void InteractionRequestedEventHandler(string actor, bool contact);
    public delegate void AnimationMarkerEventHandler(string actor, string marker);

    /// <summary>
    /// A mutable struct, so a copy read from a collection must be stored back for any field change
    /// to persist.
    /// </summary>
    private struct ActorConditionWait
    {
        public PresentationReceipt Receipt;
        public ActorConditionCompletion Completed;
        public string Actor;
        public string Target;
        public Node3D Source;
        public Node3D Destination;
        public bool Distance;
        public bool OrIncreasing;
        public bool OutsideSurfaceContact;
        public MotionMeasure Measure;
        public ThresholdCondition Threshold;
        public int Layer;
        public int Period;
        public int Previous;
        public int Next;
        public PositionAxes Axes;
        public Vector3 Position;
        public float Quantum;
        public float PreviousDistance;
    }

    private struct DistortionWait
    {
        public PresentationReceipt Receipt;
        public ScreenDistortionCompletion Completed;
        public int Previous;
        public int Next;
    }

    private struct RigWait
    {
        public RigInstance Rig;
        public RigWaitMode Mode;
        public PresentationReceipt Receipt;
        public RigCompletion Completed;
        public int Previous;
        public int Next;
        /// <summary>
        /// Unsigned 64-bit, so this value is never negative.
        /// </summary>
        public ulong Sequence;
    }
}

/// <summary>
/// One committed transition of a script-visible movement test.
/// </summary>
public readonly record struct ActorConditionResult(
    float Value,
    int ActorTick,
    ActorConditionEnd End);
