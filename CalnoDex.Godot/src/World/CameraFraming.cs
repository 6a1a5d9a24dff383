using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A scripted camera frame: bindings that move the eye and the target (by CameraPart index),
/// channel tracks for the orbit values, the last start stored per channel, and the eye, target
/// and fit saved when the frame began so that they can be restored.
/// </summary>
public sealed class CameraFraming
{
    public readonly CameraBinding[] Bindings = new CameraBinding[2];
    public readonly CameraChannelTrack[] Tracks = new CameraChannelTrack[7];
    private readonly float[] _channels = new float[7];

    public bool Active { get; private set; }
    public Vector3 SavedEye { get; private set; }
    public Vector3 SavedTarget { get; private set; }
    public CameraFitting? SavedFit { get; private set; }

    /// <summary>Saves the pose to restore later and starts the frame.</summary>
    public void Begin(Vector3 eye, Vector3 target, CameraFitting? fit)
    {
        SavedEye = eye;
        SavedTarget = target;
        SavedFit = fit;
        Active = true;
    }

    /// <summary>Ends the frame and drops its bindings, tracks and stored channel starts.</summary>
    public void Reset()
    {
        Array.Clear(Bindings);
        Array.Clear(Tracks);
        Array.Clear(_channels);
        SavedEye = SavedTarget = Vector3.Zero;
        SavedFit = null;
        Active = false;
    }

    /// <summary>The start last stored for a channel, for relative starts.</summary>
    public ref float Channel(CameraChannel channel) => ref _channels[(int)channel];

    /// <summary>Whether any binding or channel track of a frame group is still moving.</summary>
    public bool Moving(int group)
    {
        foreach (CameraBinding binding in Bindings)
            if (binding.Active && !binding.Settled && binding.Group == group) return true;
        foreach (CameraChannelTrack track in Tracks)
            if (track.Active && !track.Settled && track.Group == group) return true;
        return false;
    }
}
