using System.Numerics;

namespace CalnoDex.World;

/// <summary>
/// A directional event-light state that is usable by every frontend without MonoGame.
/// </summary>
public sealed record PortableFieldLighting(
    Vector3 Ambient,
    IReadOnlyList<PortableDirectionalLightSpec> Lights,
    string ColorSpace = "linear");

/// <summary>One linear-light directional field light.</summary>
public readonly record struct PortableDirectionalLightSpec(
    string Id,
    Vector3 Direction,
    Vector3 Color,
    string ColorSpace = "linear");

/// <summary>Authored square shadow footprint requested by legacy Field event codes.</summary>
public readonly record struct PortableShadowSpec(
    string TextureName,
    Vector2 Size);

/// <summary>Legacy field compass geometry and its embedded texture-name triplet.</summary>
public sealed record PortableCompassSpec(
    Vector2 Center,
    float Projection,
    float Distance,
    float DialRadius,
    float LetterRadius,
    Vector2 LetterSize,
    float PointerHalfWidth,
    float PointerLength,
    float ShadowRadius,
    float TurnStep,
    int StartupTicks,
    string DialTexture,
    string LettersTexture,
    string PointerTexture,
    string ShadowTexture);

/// <summary>
/// Portable background-layer policy.
/// </summary>
public sealed class PortableBackgroundLayerSpec
{
    /// <summary>
    /// Layers default to an enabled panorama making one full turn.
    /// </summary>
    public string Mode { get; init; } = "panorama";
    public bool Enabled { get; init; } = true;
    public string? Resource { get; init; }
    public string Texture { get; init; }
    /// <summary>
    /// Default reference size is 320×224. PixelSize defaults to one unit per pixel.
    /// </summary>
    public Vector2 ReferenceSize { get; init; } = new(320f, 224f);
    public Vector2 PixelSize { get; init; } = Vector2.One;
    public float Height { get; init; }
    public float Turns { get; init; } = 1f;
    /// <summary>
    /// The nullable members from here on keep "unset" apart from false or zero, so the consuming
    /// frontend chooses the fallback.
    /// </summary>
    public bool? FillBackground { get; init; }
    public IReadOnlyList<Vector3>? Colors { get; init; }
    public float? BandWidth { get; init; }
    public float? LowerAnchorScale { get; init; }
    public float? CameraHeightScale { get; init; }

    public float Distance { get; init; } = 64f;
    public int Priority { get; init; } = -127;
    public float? WorldPeriod { get; init; }
    public Vector2? UvVelocity { get; init; }
    public IReadOnlyList<Vector2>? PitchTiltCurve { get; init; }
    public float? DistanceScaleOffset { get; init; }
    public float? DistanceScaleStep { get; init; }
    /// <summary>
    /// These two defaults stay in effect when the source gives no override: 256 levels at 1/64 each
    /// span 256 × 1/64 = 4.0.
    /// </summary>
    public int DistanceScaleLevels { get; init; } = 256;
    public float DistanceScaleQuantum { get; init; } = 1f / 64f;
}

public sealed class PortableFieldDocument
{
    public int? FieldId { get; init; }
    public int? PresentationHz { get; init; }
    /// <summary>
    /// The required collections default to empty arrays, so a document built without them reads as
    /// empty rather than null. The nullable members below stay null when absent.
    /// </summary>
    public IReadOnlyList<PortableModel> Models { get; init; } = Array.Empty<PortableModel>();
    public IReadOnlyList<PortableSceneObject> Objects { get; init; } = Array.Empty<PortableSceneObject>();
    public IReadOnlyDictionary<string, int>? MovementClasses { get; init; }
    public IReadOnlyList<int>? MovementLayers { get; init; }
    public float? ActorSpeed { get; init; }
    public IReadOnlyList<PortableFieldEntrance> Entrances { get; init; } = Array.Empty<PortableFieldEntrance>();
    public IReadOnlyList<PortableWalkLayer> Walkmeshes { get; init; } = Array.Empty<PortableWalkLayer>();
    public PortableFieldLighting? Lighting { get; init; }
    public PortableShadowSpec? Shadow { get; init; }
    public PortableCompassSpec? Compass { get; init; }
    public IReadOnlyList<PortableBackgroundLayerSpec>? BackgroundLayers { get; init; }

    /// <summary>
    /// Initial 3D camera from the per-field native
    /// `atelier.json`: an absolute Y-up world eye + aim point the move-view
    /// sweeps from, instead of inferring a standoff from proxy geometry.
    /// Null when the sidecar has no camera pose.
    /// </summary>
    public Vector3? InitialCameraEye { get; init; }
    /// <summary>
    /// The aim point paired with InitialCameraEye, in the same Y-up world space.
    /// </summary>
    public Vector3? InitialCameraTarget { get; init; }
    /// <summary>
    /// Geometry-model count from the native `atelier.json` `env_section`, or
    /// null when absent.
    /// </summary>
    public int? EnvironmentModelCount { get; init; }
    /// <summary>
    /// SHA-256 of the authored LZS archive this parsed document came from (raw
    /// bytes, uppercase hex), propagated from the archive entry's source
    /// identity. It lets the descriptor layer look up the native `atelier.json`
    /// sidecar with authoritative identity instead of trusting room-label
    /// naming. Null for documents built without an archive identity.
    /// </summary>
    public string? SourceArchiveSha256 { get; init; }
}

/// <summary>
/// Terrain/actor intersection returned by a portable field collider.
/// </summary>
public readonly record struct PortableSurfaceHit(
    bool Ok,
    Vector3 Position,
    int Triangle)
{
    /// <summary>
    /// Shared "no hit" value. Triangle -1 is never a valid index, so test Ok rather than the
    /// position, since Vector3.Zero can be a real hit point.
    /// </summary>
    public static readonly PortableSurfaceHit Missing = new(false, Vector3.Zero, -1);
}
