using Godot;

namespace CalnoDex.World;

/// <summary>Scene-side presentation of a loaded field: models, actors, camera, lighting and dialogue.</summary>
public interface IFieldPresentation
{
    /// <summary>Root node of the presented field.</summary>
    Node3D Node { get; }
    /// <summary>Camera rendering the field.</summary>
    Camera3D Camera { get; }
    /// <summary>Actors by id.</summary>
    IReadOnlyDictionary<string, Node3D> Actors { get; }
    /// <summary>Number of models loaded for the field.</summary>
    int LoadedModels { get; }
    /// <summary>Walkable surfaces of the field.</summary>
    WalkSurface[] WalkmeshLayers { get; }
    /// <summary>Id of the actor under player control.</summary>
    string PlayerId { get; set; }
    /// <summary>Triangle the player currently stands on.</summary>
    int PlayerTriangle { get; }
    /// <summary>Whether player input moves the player.</summary>
    bool ControlEnabled { get; set; }
    /// <summary>Whether the camera is driven by script.</summary>
    bool CameraScriptMode { get; set; }
    /// <summary>Whether the view is mirrored.</summary>
    bool MirrorView { get; set; }
    /// <summary>Camera position.</summary>
    Vector3 CameraEye { get; set; }
    /// <summary>Point the camera looks at.</summary>
    Vector3 CameraTarget { get; set; }

    Error LoadField(Godot.Collections.Dictionary document, Godot.Collections.Dictionary textures);
    Error LoadModels(Godot.Collections.Array models, Godot.Collections.Dictionary textures);
    void PrepareEnvironment();
    Error AddActor(string actorId, int model, Vector3 position, Basis? body = null);
    Error SetActorVisible(string actorId, bool visible);
    Error SetActorSurfaceVisible(string actorId, int surface, bool visible);
    Error SetActorSkin(string actorId, Skin skin, NodePath skeleton);
    /// <summary>
    /// A layerIndex of -1 is the default when no index accompanies layer.
    /// </summary>
    Error AttachPlayer(string id, WalkSurface layer, int layerIndex = -1, bool requireSurface = true);
    /// <summary>
    /// Every argument but point has a default, so a bare point is a complete query.
    /// </summary>
    SurfaceHit SurfacePosition(Vector3 point, int startTriangle = -1, WalkSurface layer = null,
        SurfaceConstraints? movement = null);
    Error FollowCamera(string actor, float ticks = 0f);
    /// <summary>
    /// Only pitch is stated in degrees; spriteNear defaults to zero.
    /// </summary>
    Error SetCameraGeometry(float distance, float verticalFov, float azimuth, float pitchDegrees,
        float spriteNear = 0f);
    /// <summary>Height of the camera's focus point, if overridden.</summary>
    float? CameraFocusHeight { get; set; }
    Error SetDepthOfField(float far, float farTransition, float near, float nearTransition, float amount);
    /// <summary>
    /// Confinement is optional; when null, only the minimum and maximum bounds are supplied.
    /// </summary>
    Error SetCameraLimits(Vector2 minimum, Vector2 maximum, WalkSurface confinement = null,
        bool invertWalkable = false);
    Error SetAmbientLight(Color color, bool linearColor = false);
    void PrepareDirectionalLight(string id);
    /// <summary>
    /// A null colour or direction leaves that argument unsupplied.
    /// </summary>
    Error SetDirectionalLight(string id, Color? color = null, Vector3? direction = null,
        bool linearColor = false);
    /// <summary>
    /// By default there is no minimum span, strength and curve are 1, and the background is fogged.
    /// </summary>
    Error SetDepthFog(Color color, float near, float far, float minimumSpan = 0f,
        bool affectBackground = true, float strength = 1f, float curve = 1f);
    Error OpenDialogue(string actorId, DialogueMessage message, DialogueStyle style);
    /// <summary>
    /// The in modifier passes view by read-only reference, so the method cannot reassign the
    /// caller's value.
    /// </summary>
    Error SetDialogueView(string actorId, in DialogueView view);
    void CloseDialogue(string actorId, bool removed = false);
    Material PictureMaterial(Texture2D texture, string blend, bool linear = false);

    /// <summary>Display fog; unavailable unless an implementation provides it.</summary>
    public Error SetDisplayFog(Color colour, float near, float far, float nearDensity, float farDensity)
    {
        // Implementers that declare no matching method return Error.Unavailable. Being a default
        // interface member, it can be called only through an IFieldPresentation reference.
        return Error.Unavailable;
    }
}
