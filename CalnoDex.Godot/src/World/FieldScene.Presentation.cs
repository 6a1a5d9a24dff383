/*
 * Holds the shared state of a partial Node3D scene that also implements IFieldPresentation. That
 * state covers scene actors, materials and meshes, camera points and tracks, dialogue, particles,
 * lights, screen effects, and the pending waits tied to a PresentationReceipt. Several wait
 * families pair a storage collection with a receipt-to-index dictionary and a completion queue, so
 * a receipt can be found in its slot and its completion reported later. Many tables are keyed by a
 * string that tuple fields such as those in _activityWaits call Actor, so one string links an
 * entry across walks, rigs, sprites, shadows and dialogue. Some kinds of state come as a public
 * dictionary next to a private one of the same value type, such as ActorJobs and
 * _actorTravelStates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Readonly fixes only the dictionary reference; entries can still be added, replaced or
    /// removed by any code that reaches this public field.
    /// </summary>
    public readonly Dictionary<string, Node3D> Actors = new();
    /// <summary>
    /// Starts at 60; at that value one period lasts 1/60 s, about 0.0167 s.
    /// </summary>
    public double PresentationHz = 60d;
    public float DefaultActorSpeed = 2.34375f;
    public bool CameraCutPending = true;
    public readonly List<BackgroundLayer> BackgroundLayers = new();
    public readonly List<StandardMaterial3D> Materials = new();
    public readonly List<ArrayMesh> ModelMeshes = new();
    public readonly List<MaterialAnimation> MaterialAnimations = new();
    /// <summary>
    /// Godot's nearest-neighbour sampling with mipmaps and anisotropic filtering, used as the
    /// starting filter.
    /// </summary>
    private BaseMaterial3D.TextureFilterEnum _textureFilter = BaseMaterial3D.TextureFilterEnum.NearestWithMipmapsAnisotropic;
    /// <summary>
    /// A set, so adding a material twice leaves a single entry.
    /// </summary>
    private readonly HashSet<StandardMaterial3D> _levelOnlyMaterials = new();
    /// <summary>
    /// Slot array for actor-condition waits, starting empty; it works together with
    /// _freeActorConditions, the head and tail indices and _actorConditionAddresses, which maps a
    /// receipt to its slot index.
    /// </summary>
    private ActorConditionWait[] _actorConditions = System.Array.Empty<ActorConditionWait>();
    private int[] _freeActorConditions = System.Array.Empty<int>();
    /// <summary>
    /// -1 lies outside every array's index range, so head and tail start pointing at no slot.
    /// </summary>
    private int _actorConditionHead = -1;
    private int _actorConditionTail = -1;
    private readonly Dictionary<PresentationReceipt, int> _actorConditionAddresses = new();
    /// <summary>
    /// First in, first out: completions are dequeued in the order they were enqueued, each carrying
    /// its receipt, completion kind and result.
    /// </summary>
    private readonly Queue<(PresentationReceipt Receipt, ActorConditionCompletion Completed, ActorConditionResult Result)> _actorConditionCompletions = new();
    private readonly Dictionary<StandardMaterial3D, Color> _litMaterials = new();
    /// <summary>
    /// One key can own many records, one per mesh instance and surface index, each keeping a
    /// standard material, a colour, a transparency mode and a shader material side by side.
    /// </summary>
    private readonly Dictionary<string, List<(MeshInstance3D Instance, int Surface, StandardMaterial3D Material, Color Colour, BaseMaterial3D.TransparencyEnum Transparency, ShaderMaterial Shader)>> _actorColours = new();
    private readonly HashSet<MeshInstance3D> _affineViews = new();
    private readonly Dictionary<string, List<AnimationWait>> _animationWaits = new();
    private readonly Dictionary<PresentationReceipt, (string Actor, int Index)> _animationWaitAddresses = new();
    /// <summary>
    /// Lowest long priority dequeues first; .NET's PriorityQueue gives no guaranteed order among
    /// equal priorities.
    /// </summary>
    private readonly PriorityQueue<(AnimationWait Wait, ActorAnimationEnd End), long> _animationCompletions = new();

    // Per child: which parent mount and which bone to ride.
    private readonly Dictionary<string, ActorAttachment> _attachmentStates = new();
    /// <summary>
    /// Kept beside _attachmentStates as a list, so its entries have a sequence that the dictionary
    /// does not offer.
    /// </summary>
    private readonly List<ActorAttachment> _orderedAttachments = new();
    private readonly HashSet<string> _cameraSpaceActors = new();
    /// <summary>
    /// Last in, first out: the most recently pushed string is popped first.
    /// </summary>
    private readonly Stack<string> _attachmentPending = new();
    private readonly HashSet<string> _attachmentVisited = new();

    /// <summary>
    /// 0.7853982 radians is π/4, or 45°; eight steps of it add up to 2π, one full turn.
    /// </summary>
    private float _manualOrbitStep = 0.7853982f;
    private int _manualOrbitTicks = 8;

    /// <summary>
    /// Capacity six reserves room before the table grows; the default comparer uses
    /// PresentationReceipt's own equality and hash code.
    /// </summary>
    private readonly Dictionary<PresentationReceipt, CameraPart> _cameraTrackWaits = new(6, EqualityComparer<PresentationReceipt>.Default);
    private readonly List<CameraWait> _cameraWaits = new();
    private readonly Dictionary<PresentationReceipt, int> _cameraWaitAddresses = new();  // wait index by receipt
    private readonly Queue<PresentationReceipt> _cameraWaitCompletions = new();
    /// <summary>
    /// Maps one string to another; a key can have only one owner at a time.
    /// </summary>
    public readonly Dictionary<string, string> ActorPresentationOwners = new();

    // Until when each displayed actor is camera-protected (point selection
    // passes it over so the following picture can move the camera).
    public readonly Dictionary<string, double> ActorProtectionUntil = new();

    // A FIFO of owned actor ids for the capped-pass harvest — an entry whose
    // id has gone is recognised dead at grant time.
    private readonly List<string> _ownedActorQueue = new();

    /// <summary>
    /// Keyed by material plus a flag, so a single material can have up to two cached shader
    /// variants.
    /// </summary>
    private readonly Dictionary<(StandardMaterial3D, bool), ShaderMaterial> _transformShaders = new();
    private readonly Dictionary<string, ActorWalk> _walks = new();
    private readonly Dictionary<string, ActorRoute> _routes = new();
    private readonly Dictionary<string, ActorShape> _shapes = new();
    /// <summary>
    /// Each entry pairs a receipt, an actor string and an activity mask with the callback that
    /// receives the receipt.
    /// </summary>
    private readonly List<(PresentationReceipt Receipt, string Actor, ActorActivity Mask, Action<PresentationReceipt> Action)> _activityWaits = new();
    /// <summary>
    /// A cached clip is shared only when all five key parts match, including exact float equality
    /// of From and To; 0.5 and 0.50001 give separate entries.
    /// </summary>
    private readonly Dictionary<(string Name, string Sequence, int Frame, float From, float To), RigAnimation> _commandClips = new();
    /// <summary>
    /// Written as Godot.Animation, the engine's animation resource type, and used as a dictionary
    /// key by reference.
    /// </summary>
    private readonly Dictionary<Godot.Animation, bool> _authoredLoops = new();

    // The camera's curve per channel.
    public readonly CameraEase[] CameraCurves = new CameraEase[4];

    /// <summary>
    /// Each entry stores an int still number with its receipt and callback.
    /// </summary>
    private readonly List<(PresentationReceipt Receipt, int Still, Action<PresentationReceipt> Action)> _cameraStillWaits = new();
    private readonly List<(PresentationReceipt Receipt, Action<PresentationReceipt> Action)> _fadeWaits = new();
    private readonly List<(PresentationReceipt Receipt, Action<PresentationReceipt> Action)> _pictureWaits = new();
    private readonly Dictionary<string, ActorDeformationState> _actorDeformations = new();
    private readonly HashSet<StandardMaterial3D> _depthCueMaterials = new();
    private readonly Dictionary<(MeshInstance3D Instance, int Surface), DepthCueBinding> _depthCueBindings = new();
    /// <summary>
    /// One shader per variant key, so equal variants share a shader.
    /// </summary>
    private readonly Dictionary<DepthCueVariant, Shader> _depthCueShaders = new();

    /// <summary>
    /// 1 means square pixels; 2 would make each pixel twice as wide as tall.
    /// </summary>
    private float _dialoguePixelAspect = 1f;
    private readonly Dictionary<string, DialogueState> _dialogueViews = new();
    private readonly Dictionary<string, DialogueChoice> _dialogueChoiceStates = new();
    private readonly Dictionary<string, DialogueShapeView> _dialogueShapes = new();
    private readonly Dictionary<string, List<DialogueWait>> _dialogueWaits = new();
    private readonly Dictionary<PresentationReceipt, (string Actor, int Index)> _dialogueWaitAddresses = new();
    /// <summary>
    /// Like _animationCompletions, ordered by a long priority, lowest first.
    /// </summary>
    private readonly PriorityQueue<CompletedDialogue, long> _completedDialogues = new();

    private readonly Dictionary<StandardMaterial3D, ShaderMaterial> _displayFogShaders = new();

    // The screen distortions: per wave geometry, the quad built on first use.
    private readonly Dictionary<Vector2I, ArrayMesh> _distortionMeshes = new();
    /// <summary>
    /// Slot array for distortion waits, built on the same layout as the actor-condition slots: a
    /// free-index array, head and tail from -1, receipt-to-slot map and completion queue.
    /// </summary>
    private DistortionWait[] _distortionWaits = System.Array.Empty<DistortionWait>();
    private int[] _freeDistortionWaits = System.Array.Empty<int>();
    private int _distortionWaitHead = -1;
    private int _distortionWaitTail = -1;
    private readonly Dictionary<PresentationReceipt, int> _distortionWaitAddresses = new();
    private readonly Queue<(PresentationReceipt Receipt, ScreenDistortionCompletion Completed)> _distortionCompletions = new();

    /// <summary>
    /// Five bands, each starting as Vector3.Zero until assigned.
    /// </summary>
    private readonly Vector3[] _domeBands = new Vector3[5];
    public float AdditiveHighlightLimit = 1f;
    /// <summary>
    /// Starts at 1, where multiplying by it leaves a value unchanged.
    /// </summary>
    private float _additiveHighlightGain = 1f;
    private readonly Dictionary<string, OmniLight3D> _pointLights = new();
    private readonly Dictionary<string, DistanceLightColor> _distanceLightColors = new();
    private readonly List<(string Actor, Node3D Node, Basis Basis, bool Primary)> _modelViews = new();
    private readonly HashSet<string> _presentationSnaps = new();
    private readonly Dictionary<string, (MeshInstance3D, ImmediateMesh)> _lineSets = new();
    private readonly List<ModelFragments> _modelFragments = new();
    /// <summary>
    /// Keyed by an int, with each mesh stored beside a string key.
    /// </summary>
    private readonly Dictionary<int, (ArrayMesh Mesh, string Key)> _roundedModels = new();
    /// <summary>
    /// Holds started tasks; the list itself does not wait for or observe them.
    /// </summary>
    private readonly List<Task> _roundingWork = new();
    /// <summary>
    /// A ConditionalWeakTable does not keep an ArrayMesh alive; once the mesh is collected its
    /// source array goes with it.
    /// </summary>
    private readonly ConditionalWeakTable<ArrayMesh, SurfaceSource[]> _modelSources = new();

    public float SurfacePushScale = 1.0f;
    public readonly HashSet<string> ActorCarrySurfaces = new HashSet<string>();
    /// <summary>
    /// Only this class can set it; empty string until assigned.
    /// </summary>
    public string PlayerSupport { get; private set; } = "";
    /// <summary>
    /// Two public floats declared together, starting at 0.25 and 0.15625.
    /// </summary>
    public float SurfaceStepHeight = 0.25f, SurfaceSupportClearance = 0.15625f;
    private readonly HashSet<string> _pushedBodies = new HashSet<string>();
    private readonly Dictionary<string, ModelOrder> _modelOrders = new Dictionary<string, ModelOrder>();
    private readonly Dictionary<string, Vector2> _modelLayers = new Dictionary<string, Vector2>();
    private readonly Dictionary<string, ModelScreenBound> _modelBounds = new Dictionary<string, ModelScreenBound>();
    /// <summary>
    /// Keyed by instance and surface index, so each surface of one mesh instance has its own
    /// binding.
    /// </summary>
    private readonly Dictionary<(MeshInstance3D Instance, int Surface), OrderBinding> _orderBindings = new Dictionary<(MeshInstance3D Instance, int Surface), OrderBinding>();
    private readonly HashSet<MeshInstance3D> _orderedViews = new HashSet<MeshInstance3D>();
    private readonly Dictionary<MeshInstance3D, OrderedInstance> _orderedInstances = new Dictionary<MeshInstance3D, OrderedInstance>();

    private readonly HashSet<MeshInstance3D> _displayViews = new();

    /// <summary>
    /// Eight banks, matching the length of _particleCapacities, so bank indices run 0 to 7.
    /// </summary>
    private readonly ParticleBank[] _particleBanks = new[] { new ParticleBank(), new ParticleBank(), new ParticleBank(), new ParticleBank(), new ParticleBank(), new ParticleBank(), new ParticleBank(), new ParticleBank() };
    private string _particleAnchor = "";
    /// <summary>
    /// A 0 by 0 rectangular array, holding no groups until replaced.
    /// </summary>
    private ParticleEffect[,] _particleGroups = new ParticleEffect[0, 0];
    private readonly int[] _particleCapacities = new int[8];
    private int[] _freeParticleGroups = System.Array.Empty<int>();
    private int[] _particleGroupBanks = System.Array.Empty<int>();
    /// <summary>
    /// A material is reused only when texture, string, flag and depth mode all match.
    /// </summary>
    private readonly Dictionary<(Texture2D, string, bool, ParticleDepth), ShaderMaterial> _particleMaterials = new();
    private readonly Dictionary<(string, bool, bool), Shader> _particleShaders = new();
    private readonly List<MeshInstance3D> _warmUps = new();
    /// <summary>
    /// Pairs of ulong values; adding the same pair again leaves the set unchanged.
    /// </summary>
    private readonly HashSet<(ulong, ulong)> _warmed = new();
    private readonly Dictionary<string, SpriteRibbon> _ribbons = new();
    /// <summary>
    /// Starts empty and must be replaced with a larger array before any sample is written.
    /// </summary>
    private Vector3[] _ribbonSamples = System.Array.Empty<Vector3>();

    private readonly Dictionary<string, float> _actorSpecular = new();
    /// <summary>
    /// Slot array for rig waits with a free-index array and receipt-to-slot map, but no head or
    /// tail index unlike the condition and distortion slots.
    /// </summary>
    private RigWait[] _rigWaits = System.Array.Empty<RigWait>();
    private int[] _freeRigWaits = System.Array.Empty<int>();
    private readonly Dictionary<PresentationReceipt, int> _rigWaitAddresses = new();
    /// <summary>
    /// Each entry carries a completion kind and an end value along with its receipt, dequeued in
    /// arrival order.
    /// </summary>
    private readonly Queue<(PresentationReceipt Receipt, RigCompletion Completion, RigAnimationEnd End)> _rigCompletions = new();
    private readonly Dictionary<string, Rim> _rims = new();

    private readonly Dictionary<PresentationReceipt, string> _rotationWaits = new();    // actor name by receipt
    /// <summary>
    /// Three entries, null until each material is assigned, since CanvasItemMaterial is a class.
    /// </summary>
    private readonly CanvasItemMaterial[] _screenEffectMaterials = new CanvasItemMaterial[3];
    /// <summary>
    /// Readable from outside but set only here; starts at 1.
    /// </summary>
    public float ColorEffectGain { get; private set; } = 1f;
    public Color ScreenBackground { get; private set; } = Colors.Black;
    /// <summary>
    /// All three layers are constructed up front, so no element starts null.
    /// </summary>
    private readonly ScreenPictureLayer[] _pictures = new[] { new ScreenPictureLayer(), new ScreenPictureLayer(), new ScreenPictureLayer() };

    // The fixed planes above and behind the raycast picture cards.
    public int ScreenPicturesFrontLayer = 9;
    /// <summary>
    /// Negative, while the front layer is positive (9); the two are set apart by 19.
    /// </summary>
    public int ScreenPicturesBehindLayer = -10;

    private readonly Dictionary<string, ScreenPolygonDisplay> _screenPolygons = new();
    private readonly Dictionary<(Texture2D, CanvasItemMaterial.BlendModeEnum, int), ShaderMaterial> _screenPolygonMaterials = new();
    /// <summary>
    /// One canvas material per blend mode.
    /// </summary>
    private readonly Dictionary<CanvasItemMaterial.BlendModeEnum, CanvasItemMaterial> _screenBlendMaterials = new();

    // Per-entity drop-shadow meshes (a soft blob) the field characters draw under
    // their feet.
    private readonly Dictionary<string, MeshInstance3D> _actorShadows = new();

    // Shadow mesh -> shadow strength (0 none, 1 full).
    private readonly Dictionary<MeshInstance3D, float> _shadowStrengths = new();

    // Per model actor: the surface the drop shadow tests for its ground
    // (empty = the walkmesh).
    private readonly Dictionary<string, string> _spriteDepthSources = new();
    /// <summary>
    /// Each entry is a row number and a fractional part.
    /// </summary>
    private readonly Dictionary<string, (int Row, float Fraction)> _spriteClips = new();

    /// <summary>
    /// Positive infinity equals no finite yaw, so any comparison against a real camera angle finds
    /// a mismatch.
    /// </summary>
    public float CharacterCameraYaw = float.PositiveInfinity;
    public readonly Dictionary<string, CharacterDefinition> CharacterDefinitions = new();
    public readonly Dictionary<string, CharacterDrawing> CurrentCharacterFrames = new();
    public readonly Dictionary<string, Shader> SpriteShaders = new();
    private readonly Dictionary<(string Name, string Source), ShaderMaterial> _spriteMaterials = new();
    public readonly Dictionary<string, SpriteTint> SpriteTints = new();
    public readonly Dictionary<string, SpritePresentationState> SpriteStates = new();
    public readonly Dictionary<string, RigInstance> Rigs = new();
    /// <summary>
    /// Keyed by actor and bank, so one actor can hold several rig instances apart from the single
    /// entry in Rigs.
    /// </summary>
    private readonly Dictionary<(string Actor, string Bank), RigInstance> _rigBanks = new();
    public readonly Dictionary<string, RigSequence> RigSequences = new();
    /// <summary>
    /// Empty string until a player id is set.
    /// </summary>
    public string PlayerId = "";

    // The player's last positions feed the particles' effect on the
    // main character.
    private readonly ActorTrailPoint[] _playerTrail = new ActorTrailPoint[32];
    private string _trailActor = "";
    /// <summary>
    /// Starts at 1.
    /// </summary>
    private float _controlSpeed = 1f;

    // The field's top-level layer set from the entity record's walkmesh part;
    // empty until a field loads.
    public int[] MovementLayers { get; private set; } = System.Array.Empty<int>();

    // The movement walkmesh triangle the player stands on; -1 off the mesh. The
    // bridge's placement query.
    public int PlayerTriangle = -1;
    /// <summary>
    /// Default movement speed 2.5, separate from DefaultActorSpeed (2.34375).
    /// </summary>
    public float MovementSpeed = 2.5f;
    /// <summary>
    /// Starting camera offset: 10 on X, 12 on Y, 14 on Z.
    /// </summary>
    public Vector3 CameraOffset = new Vector3(10f, 12f, 14f);
    public int FacingDirection = 4;

    // The camera's rotation as a quaternion, kept alongside the pitch and
    // yaw angles.
    public Quaternion CameraViewRotation { get; private set; } = Quaternion.Identity;

    // The screen shake's swing period in ticks (default 2).
    public int CameraShakePeriod = 2;

    // Directional lights: each command's slot on a rig.
    public readonly Dictionary<string, DirectionalLight3D> DirectionalLights = new();
    /// <summary>
    /// Two points: the first has both vectors at (0, 0, 16), the second both at the origin.
    /// </summary>
    public readonly CameraPoint[] CameraPoints = new[] { new CameraPoint(new Vector3(0f, 0f, 16f), new Vector3(0f, 0f, 16f)), new CameraPoint(Vector3.Zero, Vector3.Zero) };
    /// <summary>
    /// Eight track slots, indices 0 to 7.
    /// </summary>
    public readonly CameraTrack[] CameraTracks = new CameraTrack[8];
    public string CameraAnchor = "";
    /// <summary>
    /// Two entries of two flags and two vectors, visible within the assembly only.
    /// </summary>
    internal readonly (bool, bool, Vector3, Vector3)[] CameraMomentum = new (bool, bool, Vector3, Vector3)[2];
    /// <summary>
    /// Public map of travel states, paired with the private _actorTravelStates of the same type.
    /// </summary>
    public readonly Dictionary<string, ActorTravelState> ActorJobs = new();
    private readonly Dictionary<string, ActorTravelState> _actorTravelStates = new();
    public readonly Dictionary<string, ActorBoundsState> ActorBounds = new();
    /// <summary>
    /// Per string: keyframe positions, rotations and times in parallel arrays, plus a play time,
    /// current index and loop flag; the three arrays are read index for index.
    /// </summary>
    private readonly Dictionary<string, (Vector3[] Positions, Quaternion[] Rotations, float[] Times, double Time, int Index, bool Loop)> TransformTracks = new();
    private readonly Dictionary<string, ActorTransformPlayback> ActorTransformTracks = new();
    private readonly Dictionary<string, ActorTransformPlayback> _actorTransformStates = new();
    /// <summary>
    /// Per string: the numbers for a model's screen scaling, a base transform and the view node
    /// they apply to.
    /// </summary>
    private readonly Dictionary<string, (double Share, Vector2 Floor, double DistanceDivision, double DivisionShare, double FloorLine, double FloorDivision, Transform3D Base, Node3D View)> ModelScreenScales = new();
    public readonly Dictionary<string, float> ActorInteractionAngles = new();
    private readonly HashSet<string> _stoppedVisualActors = new();
    public readonly HashSet<string> ActorCollisionSurfaces = new();
    private readonly Dictionary<Mesh, Vector3[]> _projectedFaces = new();
    /// <summary>
    /// Constructed once; readonly keeps the same framing object for the scene's life.
    /// </summary>
    public readonly CameraFraming CameraFrame = new CameraFraming();
    public readonly Dictionary<string, float> ActorHeadings = new();
    public readonly Dictionary<string, float> ActorSpeeds = new();
    private readonly Dictionary<string, float> _closedDoorHeadings = new();
    private readonly Dictionary<StandardMaterial3D, string> _materialTextures = new();
    public readonly Dictionary<string, bool> ActorSpriteMirrors = new();

    // How far the camera rig rotates under the director's control (0x2c /
    // 0x2d), kept apart from mouse orbiting.
    public float OrbitPitch = Mathf.DegToRad(30f);

    // The active camera scale factor.
    public float CameraScale = 1f;

    // The full framing rig's perspective depth — the pull-out distance
    // behind the focus.
    public float CameraDistance = 24f;
    /// <summary>
    /// Empty until a follow target is set.
    /// </summary>
    public string CameraFollowId = "";
    private readonly Dictionary<string, RigPoseTransition> RigPoseTransitions = new();
    public readonly HashSet<CharacterAsset> CharacterAssets = new();
    private readonly Dictionary<string, CharacterAsset> _assignedCharacterAssets = new();
    /// <summary>
    /// Caches a composed asset per ordered pair, so (a, b) and (b, a) are separate entries.
    /// </summary>
    private readonly Dictionary<(CharacterAsset, CharacterAsset), CharacterAsset> _composedCharacterAssets = new();
    /// <summary>
    /// Caches a filtered asset per asset and string.
    /// </summary>
    private readonly Dictionary<(CharacterAsset, string), CharacterAsset> _filteredCharacterAssets = new();
    private readonly HashSet<SpriteFrames> SharedCharacterFrames = new();

    public readonly Dictionary<string, ScreenQuadDisplay> ScreenQuads = new();
    public readonly Dictionary<string, DialogueState> Dialogues = new();
    /// <summary>
    /// Starts true.
    /// </summary>
    public bool DialoguesHoldPlayer = true;
    public readonly Dictionary<string, DialoguePortrait> DialoguePortraits = new();
    /// <summary>
    /// Starts at 8 ticks.
    /// </summary>
    public int DialogueTransitionTicks = 8;

    // One animation schedule serves both surfaces: the character's
    // key-framed sprite and the player's walkmesh model.
    public readonly Dictionary<string, (string Clip, double Elapsed, bool Finished)> AnimationStates = new();     // actor -> (clip, ticks played, finished)
    /// <summary>
    /// Two levels: outer key a string, inner key a clip name, each mapping to tick and meet arrays,
    /// cues, a view count, a row name, a single flag and a first index.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, (int[] Ticks, float[] Meet, AnimationCue[] Cues, int Views, StringName Row, bool Single, int First)>> CharacterClips = new();
    private readonly Dictionary<string, double> CharacterRates = new();
    private readonly Dictionary<string, float> CharacterDrawingScales = new();
    private readonly Dictionary<string, AnimatedSprite3D> CharacterSprites = new();

    // A forced clip wins until the script sets another one.
    public readonly Dictionary<string, string> ActorForcedAnimations = new();
    /// <summary>
    /// Per-actor float, parallel to ActorTurnRates and ActorSpeeds.
    /// </summary>
    public readonly Dictionary<string, float> ActorTimeScales = new();
    public readonly Dictionary<string, float> ActorTurnRates = new();
    public readonly Dictionary<string, Basis> ActorBodies = new();

    // Per model actor: the movement walkmesh the next ground reach tests
    // against, chosen by the position banks' layer commands.
    public readonly Dictionary<string, int> ActorWalkmeshes = new();
    /// <summary>
    /// Physics, steering and collision-layer rules each have their own map keyed by the same kind
    /// of string.
    /// </summary>
    public readonly Dictionary<string, ActorPhysicsState> ActorPhysics = new();
    public readonly Dictionary<string, ActorSteeringState> ActorSteering = new();
    public readonly Dictionary<string, CollisionLayerRules> ActorCollisionLayers = new();

    // Per model actor: the interaction offset the raycast trigger adds
    // to the actor's position.
    public readonly Dictionary<string, Vector3> ActorInteractionOffsets = new();

    // The shadow's projected size from the shadow size opcode (0x37).
    // Scales the soft-blob shadow's XZ; defaults to ones.
    public Vector2 ShadowSize = Vector2.One;

    // Per model actor: whether a triggered interaction may run.
    public readonly Dictionary<string, bool> ActorInteractions = new();

    // Per dialogue: the selectable fields' states and choices.
    public readonly Dictionary<string, DialogueChoice> DialogueChoices = new();
    /// <summary>
    /// One int per string key; a second answer for the same key replaces the first.
    /// </summary>
    public readonly Dictionary<string, int> DialogueAnswers = new();
    public readonly Dictionary<string, InteractionTarget> InteractionTargets = new();
    public readonly Dictionary<string, PolygonRegion> ActorZones = new();
    public readonly Dictionary<string, ActorRotation> ActorRotations = new();
    public readonly Dictionary<string, ActorHeadingState> ActorHeadingJobs = new();
    private readonly Dictionary<string, ActorHeadingState> _actorHeadingStates = new();
    public readonly Dictionary<string, ActorMotionState> ActorMotion = new();
    private readonly Dictionary<string, ActorMotionState> _actorMotionStates = new();
    public readonly Dictionary<string, RigRootMotionState> RigRootMotion = new();
    public readonly Dictionary<string, ActorAttachment> ActorAttachments = new();
    public bool CameraHeightCheck = true;
    /// <summary>
    /// Starts empty until layers are assigned.
    /// </summary>
    public WalkSurface[] WalkmeshLayers = System.Array.Empty<WalkSurface>();
    public readonly Dictionary<string, ParticleShape> ParticleShapes = new();
    private readonly List<ParticleEffect> ParticleEffects = new();
    /// <summary>
    /// One shared generator: every draw advances the same sequence, so one reader's draws change
    /// what the others get.
    /// </summary>
    public readonly RandomNumberGenerator ParticleRandom = new RandomNumberGenerator();

    /// <summary>
    /// Per string, an array of material textures.
    /// </summary>
    private readonly Dictionary<string, MaterialTexture[]> _texturePatches = new();
    private readonly Dictionary<string, TextureStripSurface> _textureStripSurfaces = new();
    private readonly Dictionary<string, TextureStripAnimation> _textureStrips = new();
    /// <summary>
    /// Plain list; order is insertion order.
    /// </summary>
    private readonly List<TextureFlipbook> _flipbooks = new();

    // Per armed wait: the receipt and the actor's travel state.
    private readonly Dictionary<PresentationReceipt, ActorTravelState> _travelWaits = new();
    private readonly Dictionary<string, (MeshInstance3D Node, ImmediateMesh Mesh)> _triangleSets = new();
    /// <summary>
    /// Cached per texture and blend pair.
    /// </summary>
    private readonly Dictionary<(Texture2D, FieldBlend), ShaderMaterial> _triangleMaterials = new();
    /// <summary>
    /// Cached per string key and texture.
    /// </summary>
    private readonly Dictionary<(string Key, Texture2D Texture), ShaderMaterial> _triangleBoostMaterials = new();
    private readonly Dictionary<string, VertexLight> _setLights = new();
    /// <summary>
    /// Each entry names a mesh, a surface index, its material and an actor string.
    /// </summary>
    private readonly List<(ArrayMesh Mesh, int Surface, StandardMaterial3D Material, string Actor)> _lightNormalSurfaces = new();
    private readonly Dictionary<StandardMaterial3D, VertexLitMaterial> _vertexLitMaterials = new();
    /// <summary>
    /// Diffuse, specular and specular power are kept in three maps keyed by the same material.
    /// </summary>
    private readonly Dictionary<StandardMaterial3D, Vector3> _lightDiffuse = new();
    private readonly Dictionary<StandardMaterial3D, Vector3> _lightSpecular = new();
    private readonly Dictionary<StandardMaterial3D, float> _lightSpecularPower = new();
    /// <summary>
    /// Membership marks a material; adding it twice has no extra effect.
    /// </summary>
    private readonly HashSet<StandardMaterial3D> _lightSpecularOwn = new();
    /// <summary>
    /// Per material, a window vector and a strength.
    /// </summary>
    private readonly Dictionary<StandardMaterial3D, (Vector4 Window, float Strength)> _lightReflection = new();
}
