using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// The settings of one of the eight particle picture banks, set up by script before particles
/// start: how many particles, when and how long they emit, where they start and end (with
/// ranges), gravity, size and colour with their deltas, speed, rotation, fades, the picture
/// shape, blend, depth and the offsets of the views. Starting particles copies these into an
/// effect; Reset returns them to their defaults.
/// </summary>
public sealed class ParticleBank
{
    public int Count;
    public int Delay;
    public int EmissionTicks;
    public int StartDelay;
    public int EndDelay = 1;
    public Vector3 Start;
    public Vector3 End;
    public float StartRange;
    public float EndRange;
    /// <summary>"random", "circle" or "line": how start and end points spread over their ranges.</summary>
    public string RangeMode = "random";
    public Vector3 Gravity;
    public Vector2 Size = Vector2.One;
    public Vector2 SizeDelta;
    public Vector3 Color = Vector3.One;
    public Vector3 ColorDelta;
    public float Speed;
    /// <summary>Scales Speed; reset to 1 whenever the bank is selected.</summary>
    public float SpeedScale = 1f;
    public float Angle;
    public float RotationSpeed;
    public bool RandomRotation;
    public float Alpha = 1f;
    public float FadeIn;
    public float FadeOut;
    public bool Prewarm;
    /// <summary>The name of the particle shape the bank draws.</summary>
    public string Shape = "";
    public string Blend = "add";
    public ParticleDepth Depth = ParticleDepth.Normal;
    public readonly Vector2[] ViewOffsets = new Vector2[8];

    /// <summary>Returns every setting to its default.</summary>
    public void Reset()
    {
        Count = Delay = EmissionTicks = StartDelay = 0;
        EndDelay = 1;
        Start = End = Gravity = ColorDelta = Vector3.Zero;
        StartRange = EndRange = 0f;
        RangeMode = "random";
        Size = Vector2.One;
        SizeDelta = Vector2.Zero;
        Color = Vector3.One;
        Speed = Angle = RotationSpeed = FadeIn = FadeOut = 0f;
        SpeedScale = Alpha = 1f;
        RandomRotation = Prewarm = false;
        Shape = "";
        Blend = "add";
        Depth = ParticleDepth.Normal;
        Array.Clear(ViewOffsets);
    }
}
