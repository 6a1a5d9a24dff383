using Godot;

namespace CalnoDex.World;

/// <summary>
/// A request to drive one rig node's rotation, position or scale from Start to End in Steps
/// steps, one every Period ticks, along a curve. Relative ends add the node's current value;
/// Continue keeps the curve running past End; Quantum rounds the values (0 for none).
/// </summary>
public readonly record struct RigNodeTrackRequest(
    string Node,
    RigNodeChannel Channel,
    RigNodeCurve Curve,
    Vector3 Start,
    Vector3 End,
    int Steps,
    int Period,
    bool RelativeStart,
    bool RelativeEnd,
    bool Continue,
    EulerOrder Order,
    float Quantum);
