using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

/// <summary>
/// The scene's shared state that the other pieces read: the nodes built while loading, the
/// presentation clock, the camera and control state, the screen effects in progress, the hooks a
/// host may set, and the shader fragments several pieces splice into their code. It also holds
/// the per-tick driver, <see cref="AdvancePresentation"/>, that steps every running job once.
/// </summary>
public partial class FieldScene : Node3D, IFieldPresentation
{
    // ── scene nodes ──

    /// <summary>The field camera, made by LoadField before any background layer.</summary>
    public Camera3D Camera { get; private set; }
    /// <summary>The parent of every object and actor node; the camera and the screen layers sit
    /// beside it.</summary>
    public Node3D Geometry { get; private set; }
    public NavigationRegion3D Navigation { get; private set; }
    /// <summary>Built once by PrepareEnvironment; null until then.</summary>
    public WorldEnvironment FieldEnvironment { get; private set; }
    /// <summary>The canvas layer over the field: warp, twist, effect tint, dialogue and fade, in
    /// that order. Built on first use by CreateScreenLayer.</summary>
    public CanvasLayer ScreenLayer { get; private set; }
    public MeshInstance2D ScreenWarp { get; private set; }
    public MeshInstance2D ScreenTwist { get; private set; }
    public ColorRect ScreenEffect { get; private set; }
    public Control DialogueLayer { get; private set; }
    public Label InputPrompt { get; private set; }
    public ColorRect ScreenFade { get; private set; }
    /// <summary>The font dialogue and the input prompt use; null falls back to the theme's
    /// font.</summary>
    public Font DialogueFont { get; set; }
    /// <summary>The drop-shadow decal given by the field document; null without one.</summary>
    public Texture2D ShadowTexture { get; private set; }

    // ── field extent and walking ──

    /// <summary>The box around every model object, in Geometry space; meaningful only once
    /// HasBounds is set.</summary>
    public Aabb Bounds { get; private set; }
    public bool HasBounds { get; private set; }
    public MovementClassSet MovementClasses { get; private set; }
    /// <summary>The walkmesh the player moves on, set when the player is attached.</summary>
    public WalkSurface WalkLayer { get; private set; }
    private WalkSurface[] _pushLayers;

    // ── clock ──

    /// <summary>Presentation ticks since the scene started; the camera, screen and command clock.</summary>
    public int PresentationTick { get; private set; }
    /// <summary>Ticks the actor clock still stands still for (PauseActorClock).</summary>
    private int _actorPauseTicks;

    // ── control ──

    /// <summary>Whether player input moves the player.</summary>
    public bool ControlEnabled { get; private set; } = true;
    /// <summary>Whether an event drives the player instead of the input, so its pose is
    /// presented like any other actor's.</summary>
    public bool EventControlledInput { get; set; }
    private Vector2 _controlAxis;
    private bool _controlJump;
    private bool _controlPending;
    private string _controlAnimation;
    private int _trailCursor, _trailCount;

    // ── camera ──

    /// <summary>Fields rather than properties, so the camera responses can advance them by
    /// reference.</summary>
    public Vector3 CameraEye, CameraTarget;
    public bool CameraScriptMode { get; private set; }
    public CameraFitting CameraFit { get; private set; }
    /// <summary>Where the fitting wants the eye and target; camera waits with a fit tolerance
    /// compare the camera against these.</summary>
    public Vector3 CameraFitEyeGoal { get; private set; }
    public Vector3 CameraFitTargetGoal { get; private set; }
    /// <summary>The orbit heading in radians, kept beside OrbitPitch.</summary>
    public float OrbitHeading;
    public float CameraRoll { get; private set; }
    /// <summary>Ticks left for the follow camera to reach its goal; zero snaps.</summary>
    public float CameraFollowTicks;
    /// <summary>The X/Z box the followed target is clamped to; null for none.</summary>
    public Aabb? CameraLimits { get; private set; }
    public WalkSurface CameraConfinement { get; private set; }
    public bool CameraConfinementInverted { get; private set; }
    public Vector2 CameraBoundsPadding { get; private set; }
    /// <summary>Sprites nearer the camera than this are hidden; zero keeps them all.</summary>
    public float SpriteNearClip { get; private set; }
    public Vector3 CameraShakeAmplitude { get; private set; }
    private CameraTrack CameraShakeTrack;
    private int CameraShakePhase;
    public CameraShakePattern CameraShakePattern { get; private set; }
    public CameraShakeSpace CameraShakeSpace { get; private set; }
    /// <summary>The shake and wave displacement of the eye and of the target this tick.</summary>
    public Vector3 CameraShakeOffset { get; private set; }
    public Vector3 CameraShakeTargetOffset { get; private set; }
    /// <summary>The steady wave: cycles, amplitude, envelope, eye and target axes, the tick reached
    /// and the length in ticks.</summary>
    private (int Cycles, float Amplitude, CameraShakeEnvelope Envelope, Vector3 EyeAxes, Vector3 TargetAxes, int Tick, int Ticks) CameraWave;
    /// <summary>
    /// Eye and target must be further apart than this (as a squared distance) before the camera
    /// looks from one to the other. The warm-up drawings are scaled by it too, small enough to
    /// cover no pixel while the renderer still prepares them.
    /// </summary>
    private const float WarmUpScale = 0.0001f;

    // ── backgrounds ──

    public BackgroundLayer ActivePanorama { get; private set; }
    public BackgroundLayer ActiveGradient { get; private set; }
    /// <summary>Whether the backdrop layers show; SetBackgroundColors turns it on.</summary>
    public bool BackdropEnabled { get; private set; }

    // ── screen effects ──

    private WarpTransition WarpJob;
    public Vector2 WarpAmplitude { get; private set; }
    public Vector2 WarpFrequency { get; private set; }
    public Vector2 WarpSpeed { get; private set; }
    public Vector2 WarpPhase { get; private set; }
    private ColorEffectTransition EffectJob;
    private Shader _rimShader;
    private OrderingTable? _orderingTable;
    private bool _particlesSuspended;
    private bool _mirrorView;
    private VertexLight _vertexLight;
    /// <summary>The frame-local rounding pass still running, with the generation it belongs to.</summary>
    private (int Generation, List<RoundingJob> Jobs, Task Work)? _roundingPending;

    /// <summary>
    /// The screen colour effect eased from Start to End over Ticks from Tick, on the actor clock
    /// or the presentation clock.
    /// </summary>
    private struct ColorEffectTransition
    {
        public bool Active;
        public Color Start;
        public Color End;
        public bool ActorClock;
        public int Tick;
        public int Ticks;
    }

    // ── hooks and notifications ──

    /// <summary>Reports a presentation step that could not be shown, with its reason.</summary>
    public event Action<string> PresentationFailed;
    /// <summary>A character timeline reached a named marker: actor, marker.</summary>
    public event Action<string, string> AnimationMarker;
    /// <summary>The player asked to interact: the actor, and whether the request came from an
    /// event rather than the player.</summary>
    public event Action<string, bool> InteractionRequested;
    /// <summary>Rewrites a texture strip surface's pixels before they are uploaded: id, pixels.</summary>
    public Func<string, byte[], byte[]> TextureStripFilter { get; set; }
    /// <summary>Replaces the particle generator, for a deterministic sequence.</summary>
    public Func<float> ParticleRandomSource { get; set; }
    /// <summary>Counters of the presentation work; null leaves them uncounted.</summary>
    public FieldCpuTimings CpuTimings { get; set; }
    /// <summary>The reach beyond a box-bounded actor's sides; null uses the radius rule.</summary>
    public float? InteractionBoxMargin { get; set; }

    // ── shares and colour limits ──

    /// <summary>The share of the scene extent the rounding ground probes cover; additive screen
    /// pictures are drawn at the same quarter strength.</summary>
    private const float GroundShare = 0.25f;
    /// <summary>A circular profile whose diameter spans at least this share of the scene encloses
    /// it rather than standing in it.</summary>
    private const float EnclosureShare = 0.5f;
    /// <summary>Screen polygon colours are capped at the brightest console value (255 over a
    /// neutral 128) and carried in the 0..1 range the polygon shader scales back up.</summary>
    private const float ColourMost = 255f / 128f;
    private const float ColourCarry = 128f / 255f;

    // ── shader fragments ──

    /// <summary>
    /// The exact sRGB output for a renderer whose target is sRGB itself: the sRGB transfer, then
    /// the inverse of its cubic fit by Newton's method from a 2.2 gamma guess.
    /// </summary>
    private const string DisplayFunction =
        "\nvec3 solderen_shown(vec3 v) {\n" +
        "    vec3 y = pow((clamp(v, 0.0, 1.0) + vec3(0.055)) / 1.055, vec3(2.4));\n" +
        "    vec3 x = pow(y, vec3(1.0 / 2.2));\n" +
        "    for (int i = 0; i < 5; i++) {\n" +
        "        vec3 f = x * (x * (x * 0.305306011 + 0.682171111) + 0.012522878) - y;\n" +
        "        vec3 d = x * (x * 0.915918033 + 1.364342222) + 0.012522878;\n" +
        "        x = max(x - f / d, vec3(0.0));\n" +
        "    }\n    return x;\n}\n";

    /// <summary>Additive pictures are brightened by the screen's HDR headroom (_Process writes
    /// the gain), so their highlights reach above white where the display can show it.</summary>
    private const string AdditiveHighlightUniform = "uniform float additive_highlight_gain = 1.0;";
    private const string AdditiveHighlightFragment = "ALBEDO=c.rgb*additive_highlight_gain;";

    /// <summary>An actor's own light (SetActorVertexLight): three directions whose W parts carry
    /// the first colour, the second colour with its W, and the third colour.</summary>
    private const string OwnLightUniforms =
        "instance uniform vec4 solderen_light_direction0 = vec4(0.0);\n" +
        "instance uniform vec4 solderen_light_direction1 = vec4(0.0);\n" +
        "instance uniform vec4 solderen_light_direction2 = vec4(0.0);\n" +
        "instance uniform vec4 solderen_light_colour1 = vec4(0.0);\n" +
        "instance uniform vec3 solderen_light_colour2 = vec3(0.0);";
    /// <summary>The first direction's W is 1 while an own light is set and 0 once it is cleared,
    /// so the scene's light is taken back.</summary>
    private const string OwnLightChoice =
        "mat3 directions = light_directions; mat3 colours = light_colours;\n" +
        "    if (solderen_light_direction0.w > 0.0) {\n" +
        "        directions = mat3(solderen_light_direction0.xyz, solderen_light_direction1.xyz, solderen_light_direction2.xyz);\n" +
        "        colours = mat3(vec3(solderen_light_direction1.w, solderen_light_direction2.w, solderen_light_colour1.w), solderen_light_colour1.xyz, solderen_light_colour2);\n" +
        "    }";

    /// <summary>
    /// The screen twist, drawn on the distortion grid over the whole display: each vertex samples
    /// the picture turned about the centre by turn, the turn falling off toward the frame's
    /// corners with gain (0 turns the picture rigidly). Positions are scaled by frame before
    /// turning, so a non-square picture is not sheared. While holding, the captured frame is
    /// turned instead of the live screen; a trail mixes in the afterimage, offset by the trail
    /// (in frame units).
    /// </summary>
    private const string ScreenTwistShader =
        "shader_type canvas_item;render_mode unshaded;" +
        "uniform sampler2D original:hint_screen_texture,repeat_disable,filter_linear;" +
        "uniform sampler2D held:repeat_disable,filter_linear;" +
        "uniform sampler2D shown:repeat_disable,filter_linear;" +
        "uniform bool holding;uniform vec2 frame=vec2(320.0,224.0);uniform float turn;uniform float gain;" +
        "uniform vec2 trail;uniform vec2 display_size;varying vec2 source;" +
        "void vertex(){vec2 point=(UV-0.5)*frame;float reach=clamp(length(point)/(0.5*length(frame)),0.0,1.0);" +
        "float angle=turn*pow(1.0-reach,gain);" +
        "source=mat2(vec2(cos(angle),sin(angle)),vec2(-sin(angle),cos(angle)))*point/frame+0.5;" +
        "VERTEX=VERTEX*display_size;}" +
        "void fragment(){if(any(lessThan(source,vec2(0.0)))||any(greaterThan(source,vec2(1.0)))){COLOR=vec4(0.0,0.0,0.0,1.0);}" +
        "else{vec4 picture=holding?texture(held,source):texture(original,source);" +
        "if(trail.x>0.0||trail.y>0.0){picture=mix(picture,texture(shown,clamp(source-trail/frame,vec2(0.0),vec2(1.0))),0.5);}" +
        "COLOR=vec4(picture.rgb,1.0);}}";

    /// <summary>
    /// The screen fade over everything: mode 0 (mix) darkens toward black, 1 subtracts the level
    /// and 2 adds it, by level in 0..1. The step is taken on display values, so a linear (HDR)
    /// canvas is encoded first and decoded after.
    /// </summary>
    private const string ScreenFadeShader =
        "shader_type canvas_item;render_mode unshaded;" +
        "uniform sampler2D screen:hint_screen_texture,repeat_disable,filter_nearest;" +
        "uniform float level=0.0;uniform int mode=0;uniform bool linear=false;" +
        "vec3 encode(vec3 c){c=max(c,vec3(0.0));return mix(1.055*pow(c,vec3(1.0/2.4))-0.055,c*12.92,lessThan(c,vec3(0.0031308)));}" +
        "vec3 decode(vec3 c){c=max(c,vec3(0.0));return mix(pow((c+0.055)/1.055,vec3(2.4)),c/12.92,lessThan(c,vec3(0.04045)));}" +
        "void fragment(){vec3 c=texture(screen,SCREEN_UV).rgb;if(linear)c=encode(c);" +
        "c=mode==1?max(c-vec3(level),vec3(0.0)):mode==2?min(c+vec3(level),vec3(1.0)):mix(c,vec3(0.0),level);" +
        "COLOR=vec4(linear?decode(c):c,1.0);}";

    /// <summary>
    /// A dialogue panel blended as the console blends a window: the panel colour laid over the
    /// screen by its alpha. A lined panel draws every other game row (of 224, counted from
    /// first_line) in the lines colour instead.
    /// </summary>
    private const string DisplayBlendShader =
        "shader_type canvas_item;render_mode unshaded;" +
        "uniform sampler2D screen:hint_screen_texture,repeat_disable,filter_nearest;" +
        "uniform bool lined=false;uniform vec4 lines=vec4(0.0);uniform float first_line=0.0;" +
        "void fragment(){vec4 fill=COLOR;" +
        "if(lined&&mod(floor(SCREEN_UV.y*224.0)-first_line,2.0)>=1.0)fill=lines;" +
        "vec3 under=texture(screen,SCREEN_UV).rgb;" +
        "COLOR=vec4(mix(under,fill.rgb,fill.a),1.0);}";

    /// <summary>
    /// An actor's rim: a copy of each model view drawn with its back faces, pushed out along its
    /// normals by push and shifted by offset (a world direction), in the tint colour. Textured
    /// surfaces keep their cut-out through the alpha scissor.
    /// </summary>
    private const string RimShaderCode =
        "shader_type spatial;\n" +
        "render_mode unshaded, cull_front, shadows_disabled;\n" +
        "uniform sampler2D albedo_texture : filter_nearest;\n" +
        "uniform bool textured = false;\n" +
        "uniform float alpha_scissor = 0.0;\n" +
        "uniform vec4 tint = vec4(1.0);\n" +
        "uniform vec3 offset = vec3(0.0);\n" +
        "uniform float push = 0.0;\n" +
        "void vertex() {\n" +
        "    vec3 world = (MODEL_MATRIX * vec4(VERTEX + NORMAL * push, 1.0)).xyz + offset;\n" +
        "    VERTEX = (inverse(MODEL_MATRIX) * vec4(world, 1.0)).xyz;\n" +
        "}\n" +
        "void fragment() {\n" +
        "    if (textured && texture(albedo_texture, UV).a < alpha_scissor) discard;\n" +
        "    ALBEDO = solderen_out(tint.rgb);\n" +
        "    ALPHA = tint.a;\n" +
        "}\n";

    // ── small helpers ──

    /// <summary>A material's filter: the scene's, without mipmaps for a level-only material.</summary>
    private BaseMaterial3D.TextureFilterEnum FilterOf(StandardMaterial3D material)
        => !_levelOnlyMaterials.Contains(material) ? TextureFilter : TextureFilter switch
        {
            BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps or
                BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic => BaseMaterial3D.TextureFilterEnum.Linear,
            BaseMaterial3D.TextureFilterEnum.NearestWithMipmaps or
                BaseMaterial3D.TextureFilterEnum.NearestWithMipmapsAnisotropic => BaseMaterial3D.TextureFilterEnum.Nearest,
            var filter => filter,
        };

    /// <summary>Where a node stands in this scene's own space, which the camera uses.</summary>
    private Vector3 ScenePosition(Node3D node) => ToLocal(node.GlobalPosition);

    // ── the presentation tick ──

    /// <summary>
    /// Advances the field by one presentation tick: the clocks, queued control input, the script
    /// commands and every running job (actors, camera, screen effects), then the waits that those
    /// jobs may have satisfied. The actor clock stands still while PauseActorClock holds it, and
    /// jobs on that clock wait with it.
    /// </summary>
    public void AdvancePresentation()
    {
        _presentation?.RestorePresentationPoses();
        PresentationTick++;
        bool advanceActors = _actorPauseTicks == 0;
        if (advanceActors) ActorPresentationTick++;
        else _actorPauseTicks--;
        if (CpuTimings != null) CpuTimings.Ticks++;
        long started = System.Diagnostics.Stopwatch.GetTimestamp();

        // Input queued by SetActorControlInput moves the player once, then is consumed.
        if (_controlPending)
        {
            _controlPending = false;
            if (PlayerId != "" && ControlEnabled)
                MoveActor(new Vector3(_controlAxis.X, 0f, _controlAxis.Y), 1.0 / PresentationHz, PlayerId,
                    _controlJump, true, _controlSpeed, _controlAnimation);
            _controlJump = false;
        }
        AdvanceCommands();
        if (advanceActors)
        {
            AdvanceActorHeadings();
            AdvanceActorTravel();
            AdvanceActorRotations();
            foreach (string actor in new List<string>(ActorMotion.Keys))
                AdvanceActorMotion(actor, 1);
            foreach (string actor in new List<string>(CharacterSprites.Keys))
                if (AnimationStates.ContainsKey(actor))
                    AdvanceCharacterAnimation(actor, 1.0 / PresentationHz);
            GeometryTint?.Advance(ActorPresentationTick);
            AdvancePlayerTrail();
        }
        PushBodies();
        if (CpuTimings != null) CpuTimings.MotionUsec += ElapsedMicroseconds(ref started);

        AdvanceCameraTracks();
        AdvanceCameraFrame();
        AdvanceCameraFit();
        AdvanceCameraShake();
        if (CameraScriptMode && EyeResponse.Enabled)
        {
            CameraResponse response = EyeResponse;
            response.Advance(ref CameraEye, _cameraEyeGoal);
            response = TargetResponse;
            response.Advance(ref CameraTarget, _cameraTargetGoal);
            _cameraPoseDirty = true;
        }
        if (CpuTimings != null) CpuTimings.CameraUsec += ElapsedMicroseconds(ref started);

        AdvanceScreenDistortion();
        AdvanceScreenColorEffect(advanceActors);
        AdvanceScreenFade();
        AdvanceScreenPictures();
        AdvanceFlipbooks();
        AdvanceMaterialAnimations();
        AdvanceModelFragments();
        AdvanceSpriteRibbons(advanceActors);
        ShowDome();
        SyncVertexLitMaterials();
        if (CpuTimings != null) CpuTimings.ParticlesUsec += ElapsedMicroseconds(ref started);

        StepDialogues();
        if (CpuTimings != null) CpuTimings.DialogueUsec += ElapsedMicroseconds(ref started);
        AdvanceActorConditions();
        AdvanceCameraWaits(advanceActors);
        if (CpuTimings != null) CpuTimings.JobsUsec += ElapsedMicroseconds(ref started);
        _presentationDirty = true;
    }

    /// <summary>Microseconds since <paramref name="started"/>, which moves on to now.</summary>
    private static long ElapsedMicroseconds(ref long started)
    {
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        long elapsed = (now - started) * 1_000_000 / System.Diagnostics.Stopwatch.Frequency;
        started = now;
        return elapsed;
    }

    /// <summary>While party members follow at once, the player's positions are kept, newest at
    /// the cursor, for the followers and the effects that trail it.</summary>
    private void AdvancePlayerTrail()
    {
        if (!PartyFollowImmediate || PlayerId == "" || !Actors.TryGetValue(PlayerId, out Node3D player)) return;
        // A new player starts a new trail.
        if (_trailActor != PlayerId)
        {
            _trailActor = PlayerId;
            _trailCursor = _trailCount = 0;
        }
        _playerTrail[_trailCursor] = new ActorTrailPoint(player.Position, ActorHeadings.GetValueOrDefault(PlayerId));
        _trailCursor = (_trailCursor + 1) % _playerTrail.Length;
        _trailCount = Math.Min(_trailCount + 1, _playerTrail.Length);
    }

    // ── actors ──

    /// <summary>Steps the timed turns and the tracking headings on the actor clock.</summary>
    private void AdvanceActorHeadings()
    {
        foreach (KeyValuePair<string, ActorHeadingState> entry in new List<KeyValuePair<string, ActorHeadingState>>(ActorHeadingJobs))
        {
            string actor = entry.Key;
            ActorHeadingState job = entry.Value;
            if (!Actors.TryGetValue(actor, out Node3D body))
            {
                ActorHeadingJobs.Remove(actor);
                continue;
            }
            if (!job.Tracking)
            {
                // A timed turn lands exactly on To at its last tick and then retires.
                float progress = job.Ticks <= 0 ? 1f : Math.Min(1f, (float)(ActorPresentationTick - job.StartTick) / job.Ticks);
                float heading = Mathf.Lerp(job.From, job.To, progress);
                if (progress >= 1f)
                {
                    job.Settled = true;
                    ActorHeadingJobs.Remove(actor);
                    heading = Mathf.Wrap(job.To, -Mathf.Pi, Mathf.Pi);
                }
                UpdateCharacterDirection(actor, ActorJobs.ContainsKey(actor), heading);
                continue;
            }
            // Tracking turns toward the target at Rate, faster with distance by the distance terms,
            // and never past it.
            Vector3 target = job.Target != "" && Actors.TryGetValue(job.Target, out Node3D followed)
                ? followed.Position : job.TargetPosition;
            Vector3 offset = target - body.Position;
            if (new Vector2(offset.X, offset.Z).IsZeroApprox())
            {
                job.Settled = true;
                continue;
            }
            float wanted = Mathf.Atan2(offset.X, offset.Z) + job.HeadingOffset;
            float current = ActorHeadings.GetValueOrDefault(actor);
            float delta = Mathf.Wrap(wanted - current, -Mathf.Pi, Mathf.Pi);
            float distance = new Vector2(offset.X, offset.Z).Length();
            double rate = job.Rate + job.DistanceRate * Math.Max(0.0, distance * job.DistanceGrowth + job.DistanceBias);
            float step = (float)Math.Min(Math.Abs(delta), Math.Max(0.0, rate));
            job.Distance = distance;
            job.Settled = Math.Abs(delta) <= step;
            UpdateCharacterDirection(actor, ActorJobs.ContainsKey(actor), Mathf.Wrap(current + Math.Sign(delta) * step, -Mathf.Pi, Mathf.Pi));
        }
    }

    /// <summary>Steps every travel on the actor clock: a timed move, a follow or an approach.</summary>
    private void AdvanceActorTravel()
    {
        foreach (ActorTravelState travel in new List<ActorTravelState>(ActorJobs.Values))
        {
            if (!Actors.TryGetValue(travel.Actor, out Node3D body))
            {
                FinishActorTravel(travel, ActorTravelEnd.Removed);
                continue;
            }
            int elapsed = ActorPresentationTick - travel.StartTick;
            _presentationDirty = true;
            if (travel.Follow is { } followedId)
            {
                if (!Actors.TryGetValue(followedId, out Node3D followed))
                {
                    FinishActorTravel(travel, ActorTravelEnd.Interrupted);
                    continue;
                }
                float speed = ActorSpeeds.GetValueOrDefault(travel.Actor, DefaultActorSpeed) / (float)PresentationHz;
                Vector3 toward = followed.Position - body.Position;
                toward.Y = 0f;
                if (toward.Length() > speed)
                {
                    body.Position += toward.Normalized() * speed;
                    ActorHeadings[travel.Actor] = Mathf.Atan2(toward.X, toward.Z);
                    UpdateCharacterDirection(travel.Actor, true);
                }
                else UpdateCharacterDirection(travel.Actor, false);
                FollowTravelSurface(travel, body);
                // A follow without a budget runs until it is stopped or replaced.
                if (travel.Ticks >= 0 && elapsed >= travel.Ticks)
                    FinishActorTravel(travel, ActorTravelEnd.Arrived);
                continue;
            }
            if (travel.Approach)
            {
                Vector3 toward = travel.Destination - body.Position;
                toward.Y = 0f;
                float step = travel.Speed / (float)PresentationHz;
                float distance = toward.Length();
                if (distance <= travel.StopRadius + step)
                {
                    // The last step stops on the stop radius rather than on the destination.
                    if (distance > travel.StopRadius)
                        body.Position += toward.Normalized() * (distance - travel.StopRadius);
                    FollowTravelSurface(travel, body);
                    FinishActorTravel(travel, ActorTravelEnd.Arrived);
                    continue;
                }
                Vector3 next = body.Position + toward / distance * step;
                if (travel.PositionQuantum > 0f)
                    next = new Vector3(Mathf.Snapped(next.X, travel.PositionQuantum), next.Y, Mathf.Snapped(next.Z, travel.PositionQuantum));
                ActorHeadings[travel.Actor] = Mathf.Atan2(toward.X, toward.Z);
                body.Position = next;
                FollowTravelSurface(travel, body);
                // A tick that gains nothing counts toward the blocked limit.
                if (body.Position.DistanceSquaredTo(travel.PreviousPosition) < 1e-10f)
                {
                    if (++travel.BlockedTicks >= travel.BlockedLimit)
                    {
                        FinishActorTravel(travel, ActorTravelEnd.Blocked);
                        continue;
                    }
                }
                else travel.BlockedTicks = 0;
                travel.PreviousPosition = body.Position;
                UpdateCharacterDirection(travel.Actor, true);
                continue;
            }
            // A timed move, raised along a parabola that peaks at Arc half way.
            float progress = travel.Ticks <= 0 ? 1f : Math.Min(1f, (float)elapsed / travel.Ticks);
            Vector3 position = travel.Start.Lerp(travel.Destination, progress);
            position.Y += travel.Arc * 4f * progress * (1f - progress);
            body.Position = position;
            FollowTravelSurface(travel, body);
            travel.PreviousPosition = body.Position;
            if (progress >= 1f)
                FinishActorTravel(travel, ActorTravelEnd.Arrived);
        }
    }

    /// <summary>Keeps a surface-following traveller on its walkmesh layer.</summary>
    private void FollowTravelSurface(ActorTravelState travel, Node3D body)
    {
        if (!travel.FollowSurface) return;
        int layer = ActorWalkmeshes.GetValueOrDefault(travel.Actor);
        if ((uint)layer >= (uint)WalkmeshLayers.Length) return;
        SurfaceHit hit = SurfacePosition(body.Position, -1, WalkmeshLayers[layer]);
        if (hit.Ok) body.Position = hit.Position;
    }

    /// <summary>Swings the rotating nodes (doors) on the actor clock.</summary>
    private void AdvanceActorRotations()
    {
        foreach (KeyValuePair<string, ActorRotation> entry in new List<KeyValuePair<string, ActorRotation>>(ActorRotations))
        {
            ActorRotation rotation = entry.Value;
            if (!Actors.TryGetValue(entry.Key, out Node3D node))
            {
                FinishActorRotation(entry.Key, rotation, ActorRotationEnd.Removed);
                continue;
            }
            float progress = Math.Min(1f, (float)(ActorPresentationTick - rotation.StartTick) / rotation.Ticks);
            Vector3 angles = node.Rotation;
            angles.Y = Mathf.Lerp(rotation.From, rotation.To, progress);
            node.Rotation = angles;
            _presentationDirty = true;
            if (progress >= 1f)
                FinishActorRotation(entry.Key, rotation, ActorRotationEnd.Finished);
        }
    }

    /// <summary>
    /// Moves an actor one step in <paramref name="direction"/>: the player's control input, read
    /// relative to the camera's heading when <paramref name="fromInput"/> is set, or a steered
    /// actor's world direction. The step follows the actor's walkmesh, sliding along an axis where
    /// the whole step is refused; input also turns the actor and plays its locomotion. A jump
    /// request starts the character's jump while it stands on the ground, and a running jump
    /// rises and falls back to the floor.
    /// </summary>
    private void MoveActor(Vector3 direction, double delta, string actorId, bool jump = false,
        bool fromInput = false, float speedScale = 1f, string locomotion = null)
    {
        string id = actorId == "" ? PlayerId : actorId;
        if (id == "" || !Actors.TryGetValue(id, out Node3D body)) return;
        bool player = id == PlayerId;
        ActorPhysics.TryGetValue(id, out ActorPhysicsState physics);
        ActorSteering.TryGetValue(id, out ActorSteeringState steering);
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        if (fromInput && Camera != null)
        {
            // Up on the input moves away from the camera, whatever its heading.
            Vector3 forward = -Camera.GlobalBasis.Z, right = Camera.GlobalBasis.X;
            forward.Y = right.Y = 0f;
            direction = right.Normalized() * direction.X - forward.Normalized() * direction.Z;
        }
        direction.Y = 0f;
        if (jump && physics != null && !physics.Jump.Active
            && CharacterDefinitions.TryGetValue(id, out CharacterDefinition definition) && definition.Jump is { } leap)
        {
            physics.Jump = new ActorJumpState
            {
                Active = true, Animation = leap.Animation, Hz = leap.Hz, Origin = body.Position.Y,
                TakeoffTicks = leap.TakeoffTicks, VelocityPerTick = leap.VelocityPerTick, GravityPerTick = leap.GravityPerTick,
            };
            if (!string.IsNullOrEmpty(leap.Animation)) ActorForcedAnimations[id] = leap.Animation;
        }
        bool airborne = physics != null && physics.Jump.Active;
        int layerIndex = ActorWalkmeshes.GetValueOrDefault(id);
        WalkSurface surface = (physics?.Walkmesh ?? true)
            ? player ? WalkLayer ?? ((uint)layerIndex < (uint)WalkmeshLayers.Length ? WalkmeshLayers[layerIndex] : null)
                : (uint)layerIndex < (uint)WalkmeshLayers.Length ? WalkmeshLayers[layerIndex] : null
            : null;
        int hint = player ? PlayerTriangle : steering?.Triangle ?? -1;
        bool moved = false;
        float length = direction.Length();
        if (length > 1e-6f)
        {
            float speed = ActorSpeeds.GetValueOrDefault(id, player ? MovementSpeed : DefaultActorSpeed) * speedScale
                * ActorTimeScales.GetValueOrDefault(id, 1f);
            // Input inside the unit circle walks slower; longer input is not faster.
            Vector3 step = direction / Math.Max(1f, length) * speed * (float)delta;
            Vector3 target = body.Position + step;
            if (surface != null)
            {
                // Walking may climb any slope; a jump cannot rise onto a triangle that refuses it.
                var movement = new SurfaceConstraints(
                    physics?.MovementClass ?? (player ? MovementClasses.Player : MovementClasses.Actor), false, !airborne, false);
                SurfaceHit hit = surface.Project(target, hint, movement);
                // A refused step slides along whichever axis the walkmesh still accepts.
                if (!hit.Ok)
                    hit = surface.Project(body.Position + new Vector3(step.X, 0f, 0f) * PlayerSlideSpeed, hint, movement);
                if (!hit.Ok)
                    hit = surface.Project(body.Position + new Vector3(0f, 0f, step.Z) * PlayerSlideSpeed, hint, movement);
                if (hit.Ok)
                {
                    // Airborne bodies keep their height; the jump below sets it.
                    body.Position = airborne ? new Vector3(hit.Position.X, body.Position.Y, hit.Position.Z) : hit.Position;
                    hint = hit.Triangle;
                    moved = true;
                }
            }
            else
            {
                body.Position = target;
                moved = true;
            }
            if (fromInput)
                UpdateCharacterDirection(id, moved, Mathf.Atan2(direction.X, direction.Z), locomotion);
        }
        else if (fromInput)
            UpdateCharacterDirection(id, false, null, locomotion);
        if (airborne)
        {
            float height = physics.Jump.Advance(delta, PresentationHz);
            SurfaceHit floor = surface?.Project(new Vector3(body.Position.X, height, body.Position.Z), hint) ?? SurfaceHit.Missing;
            // Once past the top, the jump lands on the floor it reaches.
            if (floor.Ok && height <= floor.Position.Y && physics.Jump.Elapsed > physics.Jump.TakeoffTicks)
            {
                body.Position = floor.Position;
                hint = floor.Triangle;
                if (ActorForcedAnimations.GetValueOrDefault(id, "") == physics.Jump.Animation)
                    ActorForcedAnimations.Remove(id);
                physics.Jump = default;
                UpdateCharacterDirection(id, moved, null, locomotion);
            }
            else body.Position = new Vector3(body.Position.X, height, body.Position.Z);
        }
        if (player) PlayerTriangle = hint;
        else if (steering != null) steering.Triangle = hint;
    }

    // ── rig waits ──

    /// <summary>
    /// Registers a wait on the rig's current clip (or blend), completed through FinishRigWaits.
    /// Waits of each kind are chained on the rig's sequence in the order they were made.
    /// </summary>
    private Error WaitForRig(string actorId, RigWaitMode mode, in PresentationReceipt receipt, RigCompletion completed)
    {
        if (!Rigs.TryGetValue(actorId, out RigInstance rig)) return Error.DoesNotExist;
        if (_freeRigWaitCount == 0 || _rigWaitAddresses.ContainsKey(receipt)) return Error.OutOfMemory;
        RigSequence sequence = rig.Sequence;
        int tail = mode == RigWaitMode.Blend ? sequence.BlendWaitTail : sequence.ClipWaitTail;
        int handle = _freeRigWaits[--_freeRigWaitCount];
        _rigWaits[handle] = new RigWait
        {
            Rig = rig, Mode = mode, Receipt = receipt, Completed = completed,
            Previous = tail, Next = -1, Sequence = _nextRigWaitSequence++,
        };
        if (tail >= 0) _rigWaits[tail].Next = handle;
        else if (mode == RigWaitMode.Blend) sequence.BlendWait = handle;
        else sequence.ClipWait = handle;
        if (mode == RigWaitMode.Blend) sequence.BlendWaitTail = handle;
        else sequence.ClipWaitTail = handle;
        _rigWaitAddresses.Add(receipt, handle);
        return Error.Ok;
    }

    /// <summary>Drops a rig wait without completing it. False when the receipt waits on no rig.</summary>
    public bool CancelRigWait(in PresentationReceipt receipt)
    {
        if (!_rigWaitAddresses.Remove(receipt, out int handle)) return false;
        ref RigWait wait = ref _rigWaits[handle];
        RigSequence sequence = wait.Rig.Sequence;
        bool blend = wait.Mode == RigWaitMode.Blend;
        if (wait.Previous >= 0) _rigWaits[wait.Previous].Next = wait.Next;
        else if (blend) sequence.BlendWait = wait.Next;
        else sequence.ClipWait = wait.Next;
        if (wait.Next >= 0) _rigWaits[wait.Next].Previous = wait.Previous;
        else if (blend) sequence.BlendWaitTail = wait.Previous;
        else sequence.ClipWaitTail = wait.Previous;
        // Clearing the slot drops its references to the rig and the callback.
        wait = default;
        _freeRigWaits[_freeRigWaitCount++] = handle;
        return true;
    }

    // ── camera ──

    /// <summary>Steps every active camera track and retires the ones that finish, completing
    /// their receipts as not interrupted.</summary>
    private void AdvanceCameraTracks()
    {
        for (int index = 0; index < CameraTracks.Length; index++)
        {
            ref CameraTrack track = ref CameraTracks[index];
            if (!track.Active) continue;
            var component = (CameraPart)index;
            int elapsed = PresentationTick - track.Tick;
            bool finished;
            if (track.Kind == CameraTrackKind.Scalar)
            {
                float progress = track.Ticks <= 0 ? 1f : Math.Min(1f, (float)elapsed / track.Ticks);
                ApplyCameraScalar(component, Mathf.Lerp(track.From, track.To, track.Ease.Apply(progress)));
                finished = progress >= 1f;
            }
            else if (track.Kind == CameraTrackKind.Motion)
            {
                Vector3 current = CameraPointGoal(component);
                float remaining = current.DistanceTo(track.End);
                float speed = track.Velocity.Length();
                // The motion lands on the end when the step would pass it, and stops inside the
                // stop distance or when its tick budget is spent.
                Vector3 next = remaining <= speed ? track.End : current + track.Velocity;
                SetCameraPointGoal(component, next);
                finished = speed <= 0f || remaining <= speed || next.DistanceTo(track.End) <= track.StopDistance
                    || track.Ticks > 0 && elapsed >= track.Ticks;
            }
            else
            {
                // A followed staging point moves the end while the track runs.
                if (track.FollowsStaged && component <= CameraPart.Target)
                    track.End = CameraPoints[index].End;
                float progress = track.Ticks <= 0 ? 1f : Math.Min(1f, (float)elapsed / track.Ticks);
                SetCameraPointGoal(component, CameraPathPoint(in track, progress));
                finished = progress >= 1f;
            }
            if (finished) CompleteCameraTrack(index);
        }
    }

    /// <summary>Retires a finished track; its completion runs after the slot is cleared.</summary>
    private void CompleteCameraTrack(int index)
    {
        CameraTrack track = CameraTracks[index];
        CameraTracks[index] = default;
        if (track.Receipt is PresentationReceipt receipt)
        {
            _cameraTrackWaits.Remove(receipt);
            track.Completed?.Invoke(in receipt, false);
        }
    }

    /// <summary>Writes a scalar camera part: scale, orbit heading and pitch (which place the
    /// follow offset), zoom and field of view, or roll.</summary>
    private void ApplyCameraScalar(CameraPart component, float value)
    {
        switch (component)
        {
            case CameraPart.Scale: CameraScale = value; break;
            case CameraPart.Heading: OrbitHeading = value; break;
            case CameraPart.Pitch: OrbitPitch = value; break;
            // Zoom is 1 / tan(fov / 2), the inverse of SetCameraScalar's reading.
            case CameraPart.Zoom: Camera.Fov = Mathf.RadToDeg(2f * Mathf.Atan(1f / value)); break;
            case CameraPart.Roll:
                CameraRoll = Mathf.Wrap(value, -Mathf.Pi, Mathf.Pi);
                CameraViewRotation = new Quaternion(Vector3.Back, CameraRoll);
                break;
            default: Camera.Fov = value; break;
        }
        if (component is CameraPart.Scale or CameraPart.Heading or CameraPart.Pitch)
            CameraOffset = new Vector3(Mathf.Sin(OrbitHeading) * Mathf.Cos(OrbitPitch), Mathf.Sin(OrbitPitch),
                Mathf.Cos(OrbitHeading) * Mathf.Cos(OrbitPitch)) * CameraDistance * CameraScale;
        _cameraPoseDirty = true;
    }

    /// <summary>The eye or target a track moves: the goal while a response smooths the camera.</summary>
    private Vector3 CameraPointGoal(CameraPart component) => component == CameraPart.Position
        ? EyeResponse.Enabled ? _cameraEyeGoal : CameraEye
        : TargetResponse.Enabled ? _cameraTargetGoal : CameraTarget;

    private void SetCameraPointGoal(CameraPart component, Vector3 point)
    {
        if (component == CameraPart.Position)
        {
            _cameraEyeGoal = point;
            if (!EyeResponse.Enabled) CameraEye = point;
        }
        else
        {
            _cameraTargetGoal = point;
            if (!TargetResponse.Enabled) CameraTarget = point;
        }
        _cameraPoseDirty = true;
    }

    /// <summary>
    /// A point along a track's path. A line eases straight from start to end; an actor or focus
    /// path ends at the actor (or its anchor) plus the offset, wherever it has gone; the paths that
    /// turn round the other camera point ease heading, distance and height about it separately,
    /// winding in the path's direction, adding its extra turn, scaling the end distance and
    /// raising the end by the end height.
    /// </summary>
    private Vector3 CameraPathPoint(in CameraTrack track, float progress)
    {
        CameraPath path = track.Path;
        float eased = track.Ease.Apply(progress);
        switch (path.Kind)
        {
            case CameraPathKind.Actor or CameraPathKind.Focus or CameraPathKind.Follow:
            {
                Node3D anchor = path.Anchor is { } node && GodotObject.IsInstanceValid(node) ? node
                    : path.Actor is { Length: > 0 } && Actors.TryGetValue(path.Actor, out Node3D actor) ? actor : null;
                Vector3 end = anchor == null ? track.End : ScenePosition(anchor) + path.Offset;
                return track.Start.Lerp(end, eased);
            }
            case CameraPathKind.Line:
                return track.Start.Lerp(track.End, eased);
            default:
            {
                Vector3 from = track.Start - path.Other, to = track.End - path.Other;
                float fromHeading = Mathf.Atan2(from.X, from.Z), toHeading = Mathf.Atan2(to.X, to.Z);
                float turn = Mathf.Wrap(toHeading - fromHeading, -Mathf.Pi, Mathf.Pi);
                if (path.Direction > 0 && turn < 0f) turn += Mathf.Tau;
                else if (path.Direction < 0 && turn > 0f) turn -= Mathf.Tau;
                turn += path.Direction < 0 ? -path.Turn : path.Turn;
                float fromDistance = new Vector2(from.X, from.Z).Length();
                float toDistance = new Vector2(to.X, to.Z).Length() * (path.DistanceScale == 0f ? 1f : path.DistanceScale);
                float heading = fromHeading + turn * EaseOr(path.HeadingEase, eased, progress);
                float distance = Mathf.Lerp(fromDistance, toDistance, EaseOr(path.DistanceEase, eased, progress));
                float height = Mathf.Lerp(from.Y, to.Y + path.EndHeight, EaseOr(path.HeightEase, eased, progress));
                return path.Other + new Vector3(Mathf.Sin(heading) * distance, height, Mathf.Cos(heading) * distance);
            }
        }
    }

    /// <summary>A path's own ease where it has one, else the track's.</summary>
    private static float EaseOr(CameraEase ease, float eased, float progress)
        => ease == default ? eased : ease.Apply(progress);

    /// <summary>
    /// Steps a scripted frame: each binding moves the eye or target from its start to its goal
    /// (the position, relative to the midpoint of its actors, raised by its height) over its
    /// duration, every period ticks, linearly or approaching; the orbit channels drive the orbit
    /// heading, pitch and distance.
    /// </summary>
    private void AdvanceCameraFrame()
    {
        if (!CameraFrame.Active) return;
        for (int index = 0; index < CameraFrame.Bindings.Length; index++)
        {
            ref CameraBinding binding = ref CameraFrame.Bindings[index];
            if (!binding.Active || binding.Settled) continue;
            int elapsed = PresentationTick - binding.Tick;
            if (elapsed <= 0 || elapsed % Math.Max(1, binding.Period) != 0) continue;
            Vector3 basis = Vector3.Zero;
            int found = 0;
            foreach (string actor in new[] { binding.Actor, binding.Other })
                if (!string.IsNullOrEmpty(actor) && Actors.TryGetValue(actor, out Node3D node))
                {
                    basis += node.Position;
                    found++;
                }
            Vector3 goal = (found > 0 ? basis / found : Vector3.Zero) + binding.Position + new Vector3(0f, binding.Height, 0f);
            float progress = Math.Min(1f, (float)elapsed / Math.Max(1, binding.Duration));
            binding.Current = binding.Curve == CameraCurve.Linear
                ? binding.Start.Lerp(goal, progress)
                : binding.Current.Lerp(goal, 1f / Math.Max(1, binding.Duration - elapsed + 1));
            if (progress >= 1f)
            {
                binding.Current = goal;
                binding.Settled = true;
            }
            SetCameraPointGoal(index == 0 ? CameraPart.Eye : CameraPart.LookAt, binding.Current);
        }
        bool orbit = false;
        for (int index = 0; index < CameraFrame.Tracks.Length; index++)
        {
            ref CameraChannelTrack track = ref CameraFrame.Tracks[index];
            if (!track.Active || track.Settled) continue;
            int elapsed = PresentationTick - track.Tick;
            if (elapsed <= 0 || elapsed % Math.Max(1, track.Period) != 0) continue;
            float progress = Math.Min(1f, (float)elapsed / Math.Max(1, track.Ticks));
            float eased = track.Curve == CameraCurve.Linear ? progress : 1f - (1f - progress) * (1f - progress);
            float value = Mathf.Lerp(track.Start, track.End, eased);
            if (track.Quantum > 0f) value = Mathf.Snapped(value, track.Quantum);
            if (progress >= 1f) track.Settled = true;
            switch ((CameraChannel)index)
            {
                case CameraChannel.Heading: OrbitHeading = value; orbit = true; break;
                case CameraChannel.Pitch: OrbitPitch = value; orbit = true; break;
                case CameraChannel.Distance: CameraDistance = Math.Max(0.01f, value); orbit = true; break;
            }
        }
        if (orbit) ApplyCameraScalar(CameraPart.Heading, OrbitHeading);
    }

    /// <summary>
    /// Eases the camera toward framing the fitted actors: the target at their centre, the eye
    /// along the fitting's azimuth and elevation at the distance that keeps every actor (with its
    /// radius) inside the view, never nearer than the minimum distance. Goals and distance are
    /// rounded to the fitting's quanta.
    /// </summary>
    private void AdvanceCameraFit()
    {
        if (CameraFit is not { } fit || Camera == null) return;
        Vector3 centre = Vector3.Zero;
        int count = 0;
        for (int slot = 0; slot < fit.Actors.Length; slot++)
            if (fit.Includes(slot) && fit.Actors[slot] != null && Actors.TryGetValue(fit.Actors[slot], out Node3D actor))
            {
                centre += actor.Position;
                count++;
            }
        if (count == 0) return;
        centre /= count;
        float spread = fit.Radius;
        for (int slot = 0; slot < fit.Actors.Length; slot++)
            if (fit.Includes(slot) && fit.Actors[slot] != null && Actors.TryGetValue(fit.Actors[slot], out Node3D actor))
                spread = Math.Max(spread, actor.Position.DistanceTo(centre) + fit.Radius);
        // The narrower side of the reference screen decides; at the reference distance the
        // reference size shows the spread once.
        float aspect = fit.ReferenceSize.X / fit.ReferenceSize.Y;
        float distance = Math.Max(fit.MinimumDistance,
            spread * fit.ReferenceDistance / (Mathf.Tan(Mathf.DegToRad(Camera.Fov) * 0.5f) * Math.Min(1f, aspect)));
        if (fit.ProjectionQuantum > 0f) distance = Mathf.Snapped(distance, fit.ProjectionQuantum);
        Vector3 toward = new(Mathf.Sin(fit.Azimuth) * Mathf.Cos(fit.Elevation), Mathf.Sin(fit.Elevation),
            Mathf.Cos(fit.Azimuth) * Mathf.Cos(fit.Elevation));
        Vector3 target = centre, eye = centre + toward * distance;
        if (fit.Quantum > 0f)
        {
            target = target.Snapped(Vector3.One * fit.Quantum);
            eye = eye.Snapped(Vector3.One * fit.Quantum);
        }
        CameraFitTargetGoal = target;
        CameraFitEyeGoal = eye;
        CameraEye = CameraEye.Lerp(eye, fit.Response);
        CameraTarget = CameraTarget.Lerp(target, fit.Response);
        _cameraEyeGoal = CameraEye;
        _cameraTargetGoal = CameraTarget;
        _cameraPoseDirty = true;
    }

    /// <summary>
    /// The shake and the steady wave. The shake amplitude eases along its track; every period the
    /// shake picks a new displacement, random within the amplitude or alternating its sign, in
    /// world axes or the view's. The wave adds a sine of its cycles over its length, shaped by its
    /// envelope, along the eye and target axes.
    /// </summary>
    private void AdvanceCameraShake()
    {
        if (CameraShakeTrack.Active)
        {
            float progress = CameraShakeTrack.Ticks <= 0 ? 1f
                : Math.Min(1f, (float)(PresentationTick - CameraShakeTrack.Tick) / CameraShakeTrack.Ticks);
            CameraShakeAmplitude = CameraShakeTrack.Start.Lerp(CameraShakeTrack.End, CameraShakeTrack.Ease.Apply(progress));
            if (progress >= 1f) CameraShakeTrack = default;
        }
        Vector3 eye = CameraShakeOffset, target = CameraShakeTargetOffset;
        if (CameraShakeAmplitude.IsZeroApprox())
            eye = target = Vector3.Zero;
        else if (CameraShakePhase++ % Math.Max(1, CameraShakePeriod) == 0)
        {
            Vector3 amplitude = CameraShakeAmplitude;
            Vector3 offset = CameraShakePattern == CameraShakePattern.Random
                ? new Vector3((NextParticleRandom() * 2f - 1f) * amplitude.X, (NextParticleRandom() * 2f - 1f) * amplitude.Y,
                    (NextParticleRandom() * 2f - 1f) * amplitude.Z)
                : amplitude * ((CameraShakePhase / Math.Max(1, CameraShakePeriod)) % 2 == 0 ? 1f : -1f);
            if (CameraShakeSpace == CameraShakeSpace.View && Camera != null) offset = Camera.Basis * offset;
            eye = target = offset;
        }
        if (CameraWave.Tick < CameraWave.Ticks)
        {
            float progress = (float)CameraWave.Tick / CameraWave.Ticks;
            float envelope = CameraWave.Envelope switch
            {
                CameraShakeEnvelope.Fall => 1f - progress,
                CameraShakeEnvelope.Rise => progress,
                CameraShakeEnvelope.Swell => Mathf.Sin(progress * Mathf.Pi),
                _ => 1f,
            };
            float wave = Mathf.Sin(progress * CameraWave.Cycles * Mathf.Tau) * CameraWave.Amplitude * envelope;
            eye += CameraWave.EyeAxes * wave;
            target += CameraWave.TargetAxes * wave;
            CameraWave.Tick++;
        }
        if (eye != CameraShakeOffset || target != CameraShakeTargetOffset) _cameraPoseDirty = true;
        CameraShakeOffset = eye;
        CameraShakeTargetOffset = target;
    }

    // ── dialogue and materials ──

    /// <summary>
    /// The per-tick part of dialogue: the shapes play their opening and closing, and each
    /// dialogue counts down a pause, reveals its next characters, and closes itself when its
    /// auto-close countdown runs out once its last page is shown (or its confirm window settles).
    /// Confirming is AdvanceDialogue's work, not this.
    /// </summary>
    private void StepDialogues()
    {
        AdvanceDialogueShapes();
        // As in AdvanceDialogue, closing inside the loop only queues completions.
        _advancingDialogues = true;
        try
        {
            foreach (var (actor, dialogue) in Dialogues)
            {
                if (dialogue.Pause > 0) dialogue.Pause--;
                else if (!dialogue.AwaitingConfirm && !dialogue.ConfirmSettling && dialogue.HasRevealWork) dialogue.AdvanceReveal();
                bool shown = dialogue.ConfirmSettling || !dialogue.HasRevealWork && dialogue.Page + 1 == dialogue.Pages.Length;
                if (dialogue.AutoClose > 0 && shown && --dialogue.AutoClose == 0) CloseDialogue(actor);
            }
        }
        finally { _advancingDialogues = false; }
        NotifyDialogueCompletions();
    }

    /// <summary>
    /// Steps the time-selected textures: every Period ticks (offset by Phase) a material shows
    /// its next texture offset. A linear animation fades into the next offset through its next
    /// pass, the two opacities summing to the captured opacity.
    /// </summary>
    private void AdvanceMaterialAnimations()
    {
        foreach (MaterialAnimation animation in MaterialAnimations)
        {
            if (animation.Period <= 0 || animation.Offsets.Length == 0) continue;
            int clock = PresentationTick + animation.Phase;
            int frame = Mathf.PosMod(clock / animation.Period, animation.Offsets.Length);
            Vector2 offset = animation.Offsets[frame];
            animation.Material.Uv1Offset = new Vector3(offset.X, offset.Y, 0f);
            if (animation.Next == null) continue;
            float share = (float)Mathf.PosMod(clock, animation.Period) / animation.Period;
            Vector2 next = animation.Offsets[(frame + 1) % animation.Offsets.Length];
            animation.Next.Uv1Offset = new Vector3(next.X, next.Y, 0f);
            Color colour = animation.Material.AlbedoColor;
            colour.A = animation.Opacity * (1f - share);
            animation.Material.AlbedoColor = colour;
            colour.A = animation.Opacity * share;
            animation.Next.AlbedoColor = colour;
        }
    }

    // ── screen ──

    /// <summary>Ramps the screen distortion toward its job's wave and runs its phase; a stopping
    /// ramp hides the distortion at its end and completes the waits on it.</summary>
    private void AdvanceScreenDistortion()
    {
        if (ScreenWarp is not { Visible: true } || ScreenWarp.Material is not ShaderMaterial material) return;
        if (WarpJob.Active)
        {
            float progress = Math.Min(1f, (float)(PresentationTick - WarpJob.Tick) / Math.Max(1, WarpJob.Ticks));
            WarpAmplitude = WarpJob.AmplitudeStart.Lerp(WarpJob.AmplitudeEnd, progress);
            WarpFrequency = WarpJob.FrequencyStart.Lerp(WarpJob.FrequencyEnd, progress);
            WarpSpeed = WarpJob.SpeedStart.Lerp(WarpJob.SpeedEnd, progress);
            if (progress >= 1f)
            {
                bool stop = WarpJob.Stop;
                WarpJob = default;
                if (stop)
                {
                    ScreenWarp.Visible = false;
                    FinishScreenDistortionWaits();
                    return;
                }
            }
        }
        WarpPhase = new Vector2(Mathf.PosMod(WarpPhase.X + WarpSpeed.X, Mathf.Tau), Mathf.PosMod(WarpPhase.Y + WarpSpeed.Y, Mathf.Tau));
        material.SetShaderParameter(WarpAmplitudeParameter, WarpAmplitude);
        material.SetShaderParameter(WarpFrequencyParameter, WarpFrequency);
        material.SetShaderParameter(WarpPhaseParameter, WarpPhase);
        material.SetShaderParameter(WarpSizeParameter, GetViewport().GetVisibleRect().Size);
    }

    /// <summary>Eases the screen colour effect on its clock; an effect set to release when it
    /// reaches zero ends there.</summary>
    private void AdvanceScreenColorEffect(bool advanceActors)
    {
        if (!EffectJob.Active || ScreenEffect == null || EffectJob.ActorClock && !advanceActors) return;
        int now = EffectJob.ActorClock ? ActorPresentationTick : PresentationTick;
        float progress = Math.Min(1f, (float)(now - EffectJob.Tick) / Math.Max(1, EffectJob.Ticks));
        ScreenEffect.Color = EffectJob.Start.Lerp(EffectJob.End, progress);
        if (progress < 1f) return;
        EffectJob = default;
        Color reached = ScreenEffect.Color;
        if (_releaseColorEffectWhenZero && (reached.A <= 0f || reached.R <= 0f && reached.G <= 0f && reached.B <= 0f))
        {
            HasColorEffect = false;
            ScreenEffect.Material = null;
            _releaseColorEffectWhenZero = false;
        }
    }
}
