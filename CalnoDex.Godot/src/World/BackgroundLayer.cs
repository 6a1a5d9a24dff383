using Godot;

namespace CalnoDex.World;

/// <summary>
/// One background layer drawn behind the field: a panorama, gradient or plane quad covering the
/// screen, its material and view, and the values its shader is fed each frame. Panoramas and
/// gradients sit at Distance and Height from the camera anchor and turn Turns times per camera
/// turn; planes scroll at UvVelocity and tilt with the camera pitch along PitchTilt.
/// </summary>
public sealed class BackgroundLayer
{
    public required ShaderMaterial Material { get; init; }
    public required BackgroundMode Mode { get; init; }
    public MeshInstance3D? View;
    /// <summary>The resource id the layer was loaded from, empty when none.</summary>
    public string Resource = "";

    public Vector2 ReferenceSize;
    public float Width;
    public float PixelHeight;
    public float Distance;
    public float Height;
    public float Turns;
    /// <summary>The unsigned turns, kept so that a mirrored anchor can flip Turns' sign.</summary>
    public float BaseTurns;

    public float GradientBandWidth = 64f;
    public float? LowerAnchorScale;

    public Vector2 UvVelocity;
    public Curve? PitchTilt;

    /// <summary>Distance scaling of a panorama: offset, step, number of levels and quantum.</summary>
    public float DistanceScaleOffset;
    public float DistanceScaleStep;
    public float DistanceScaleLevels = 256f;
    public float DistanceScaleQuantum = 1f / 64f;

    /// <summary>Pixels the picture moves per camera turn (null for the default), its offset and origin.</summary>
    public Vector2? AngularPixels;
    public Vector2 AngularOffset;
    public bool AngularHidden;
    public float AngularOrigin;
    /// <summary>1 or -1: the direction the picture moves as the camera turns.</summary>
    public int AngularSense = 1;
}
