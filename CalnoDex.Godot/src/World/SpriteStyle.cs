using Godot;

namespace CalnoDex.World;

/// <summary>
/// A set of sprite or model presentation changes. Every nullable field is applied only when
/// present; absent fields keep the actor's current value.
/// </summary>
public sealed class SpriteStyle
{
    /// <summary>"mix", "add" or "subtract"; null keeps the current blend.</summary>
    public string? Blend;
    /// <summary>Replaces the base tint before the single channels below override it.</summary>
    public SpriteColor? Color;
    /// <summary>Added to the tint channels, which are then clamped to [Minimum, Maximum].</summary>
    public SpriteColor? ColorDelta;
    public double? Red, Green, Blue, Opacity;
    public double? SecondRed, SecondGreen, SecondBlue;
    /// <summary>Bounds a colour delta may push a channel to.</summary>
    public double Minimum = 0.0;
    public double Maximum = 1.0;

    /// <summary>A uniform scale replacing the current one before the per-axis deltas.</summary>
    public float? Scale;
    public float? ScaleXDelta, ScaleYDelta, ScaleZDelta;
    /// <summary>Rotation about the view axis and the two tilts, in radians, with their deltas.</summary>
    public float? Angle, AngleDelta, AngleX, AngleXDelta, AngleY, AngleYDelta;
    /// <summary>Negates the angles and their deltas while the transform is mirrored.</summary>
    public bool MirrorAngle;
    /// <summary>Points the angle along the actor's velocity, in the view plane or in 3D.</summary>
    public bool AlignVelocity, AlignVelocity3D;

    public string? FacingFromActor, ScaleFromActor, AngleFromActor, DepthFromActor;
    public bool FacingFromHeading;

    public bool? TransformMirror, ScaleBeforeRotation, WorldSpace, TintBypass, DrawLayers;
    public int? RepeatX, RenderPriority;
    public float? StripQuantum, StripSpeed;
    public Vector2? Pivot;
    /// <summary>Index of the drawing anchor that becomes the pivot.</summary>
    public int? PivotFromDrawingAnchor;

    /// <summary>The actor the motion line is drawn to; an empty name clears it.</summary>
    public string? MotionLineToActor;
    public float? MotionLineSeconds, MotionLineQuantum, MotionLineReferenceHeight;

    /// <summary>
    /// Every present number is finite, the clamp range is ordered, the repeat count is positive
    /// and the quanta, speeds and motion line settings are not negative.
    /// </summary>
    public bool IsValid =>
        Finite(Red) && Finite(Green) && Finite(Blue) && Finite(Opacity)
        && Finite(SecondRed) && Finite(SecondGreen) && Finite(SecondBlue)
        && Finite(Color) && Finite(ColorDelta)
        && double.IsFinite(Minimum) && double.IsFinite(Maximum) && Minimum <= Maximum
        && Finite(Scale) && Finite(ScaleXDelta) && Finite(ScaleYDelta) && Finite(ScaleZDelta)
        && Finite(Angle) && Finite(AngleDelta) && Finite(AngleX) && Finite(AngleXDelta)
        && Finite(AngleY) && Finite(AngleYDelta)
        && (Pivot is not { } pivot || pivot.IsFinite())
        && RepeatX is null or >= 1
        && PivotFromDrawingAnchor is null or >= 0
        && Positive(StripQuantum) && Finite(StripSpeed)
        && Positive(MotionLineSeconds) && Positive(MotionLineQuantum) && Positive(MotionLineReferenceHeight);

    private static bool Finite(double? value) => value is not { } v || double.IsFinite(v);
    private static bool Finite(float? value) => value is not { } v || float.IsFinite(v);
    private static bool Positive(float? value) => value is not { } v || (float.IsFinite(v) && v >= 0f);
    private static bool Finite(SpriteColor? value) => value is not { } c
        || (double.IsFinite(c.Red) && double.IsFinite(c.Green) && double.IsFinite(c.Blue) && double.IsFinite(c.Alpha));
}
