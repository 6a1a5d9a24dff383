/*
 * Runs one battle on the portable renderer. The constructor loads the arena, encounter, playback,
 * HUD and dialogue, and wires the playback's delegates to this stage's VRAM, renderer and sound.
 * `Process` turns elapsed time into whole battle frames. Each `StepFrame` advances the simulation
 * by one of several paths (held frame, event, closing, or a normal tick), then mirrors the result
 * into the renderer: effect models, gear bodies, camera, screen polygons and arena through
 * `SyncScene`, followed by the HUD, the dialogue and a committed presentation frame. `Vram` is the
 * shared surface: the playback writes into it, and its `Written` event invalidates cached live
 * pictures and queues HUD texture uploads. The battle ends through `CompleteFinishedBattle`,
 * either directly or after the victory results panel. `FinishBattle` raises the completion
 * callback once, and `Dispose` tears down the presenters and the mount.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using CalnoDex.Combat;
using CalnoDex.Display;
using CalnoDex.Host;
using CalnoDex.Imaging;
using Ps1GteLight = CalnoDex.PS1.Ps1GteLight;
using CalnoDex.World;
using Bramezo.Battle;
using Bramezo.Battling;
using Bramezo.Combat;
using Bramezo.Disc;
using Bramezo.Field;
using Bramezo.Menu;
using Bramezo.Sound;
using Bramezo.Ui;

namespace Bramezo.Stages;

/// <summary>
/// One battle on the portable presentation: the simulation's own routines
/// (<see cref="BattlePlayback"/>) decide every frame, and the arena, effects,
/// gear bodies, HUD and dialogue are built and shown.
/// </summary>
public sealed class PortableBattleStage : IDisposable
{
    /// <summary>
    /// Last hidden state pushed to the renderer; it starts false to match an arena that loads
    /// visible, so `PresentArena` touches actors and layers only when the VM's flag actually
    /// changes.
    /// </summary>
    private bool _arenaShownHidden;
    /// <summary>
    /// Null until the first `PresentArena`, so that call always sets the screen background because
    /// no colour equals null.
    /// </summary>
    private Rgba32? _shownClear;
    /// <summary>
    /// Number of models the arena document loaded, captured before any gear rig or effect model is
    /// appended, and passed to the renderer when the geometry tint is first prepared.
    /// </summary>
    private int _arenaModelCount;
    /// <summary>
    /// The geometry tint is prepared lazily, once, on the first tint change `PresentArenaTint`
    /// needs to push.
    /// </summary>
    private bool _tintPrepared;
    private readonly IGameHost _host;
    private readonly BramezoDisc _disc;
    private readonly PortableStageMount _mount;
    private readonly BramezoWorld _world;

    /// <summary>The audio sink the overlay's music, voice and mount blocks fire at; null while muted.</summary>
    private readonly BramezoSound? _sound;
    private readonly BattleArenaData _arena;

    /// <summary>The formation's enemy set, whose draw block the renderer draws from.</summary>
    private readonly int _enemySet;
    private readonly PortableVramPictures _vramPictures;
    private readonly BattleHudSource _hudSource;
    private readonly BattleHitTables _hitTables;
    private readonly BattleHudFrame _hud;
    private readonly PortableMenuFramePresenter _hudPresenter;
    private readonly Action<BattleExit> _onFinished;

    /// <summary>
    /// Vblanks owed but not yet run; `Process` adds elapsed seconds times 60 and subtracts one
    /// frame's cost per `StepFrame`, carrying any remainder to the next call.
    /// </summary>
    private double _accum;
    private bool _disposed;
    /// <summary>
    /// Read once from the overlay tables; while set, `OnBattleFade` drops screen effects of modes 1
    /// and 3.
    /// </summary>
    private readonly bool _battleFlashesDisabled;
    /// <summary>
    /// Set for a battle entered with its music already playing; the constructor then skips starting
    /// the battle track.
    /// </summary>
    private readonly bool _musicContinues;
    /// <summary>
    /// Loaded from the overlay tables the first time a ribbon is drawn, then reused.
    /// </summary>
    private int[]? _splineWeights;

    // The battle message's own face selector table.
    private const uint BattleFaceTable = 0x801E9B5Cu;
    // The overlay the face table is read from.
    private const uint BattleEventOverlayBase = 0x801E5000u;

    /// <summary>
    /// Pad word seen on the previous frame.
    /// </summary>
    private int _heldPad;
    /// <summary>
    /// Buttons newly pressed this frame: bits set now that were clear last frame. Example: held
    /// 0x20, then 0x60 arrives, so pressed becomes 0x40.
    /// </summary>
    private int _pressedPad;

    /// <summary>
    /// True between the frame an event's dialogue window opens and the call that sees it closed;
    /// the host's `Dialogue` uses it to split opening from polling.
    /// </summary>
    private bool _eventDialogueOpen;
    private byte[]? _battleFaces;
    private FieldTextSource? _textSource;
    private FieldWindowPackets? _windowPackets;
    private PortableMenuFramePresenter? _dialoguePresenter;
    private BattleEventHost? _eventHost;
    /// <summary>
    /// Handle pair returned when the event's sound set was registered; a State of 0 means none is
    /// registered, which `ReleaseEventSet` and `EventSetIdentifier` test.
    /// </summary>
    private (uint State, int Identifier) _eventSet;

    /// <summary>
    /// The coordinator handed the stage a script request.
    /// Debugging only.
    /// </summary>
    public static Action<string>? EventTrace;

    /// <summary>
    /// Size of every per-body array below; `SyncGears` walks this many controller slots.
    /// </summary>
    private const int GearBodySlots = 31;

    private BattleBank? _battleBank;
    private byte[]? _footTechniqueLines;
    private byte[]? _gearTechniqueLines;
    private byte[]? _specialOptionLines;
    private bool _cockpitTurnMounted;
    private bool _arrowsBuilt;
    private bool _listOpen;
    private BattleSelectionKind _listKind;
    private bool _resultsActive;
    private int _resultsFrames;
    private bool _resultsBuilt;
    /// <summary>
    /// Counter for new effect-model actor names (fxm_1, fxm_2, …); it only grows, so names never
    /// repeat even after actors are pooled.
    /// </summary>
    private int _modelActorSeq;

    /// <summary>
    /// Overlay layer the screen warp is drawn on; `EndWarp` clears it by this name.
    /// </summary>
    private const string WarpLayer = "battle_warp";
    /// <summary>
    /// Atlas name the captured warp picture is registered under and that the warp quads sample
    /// from.
    /// </summary>
    private const string WarpAtlas = "battle_warp_copy";
    private bool _warpShown;
    private OverlayLayer? _warpFrame;

    /// <summary>
    /// The arena's world tint last pushed to the renderer: target, order tag and colour offset.
    /// </summary>
    private (PortableGeometryTintTarget? Target, int Order, PortableGeometryTintOffset? Offset)
        _shownTint = (null, 0, null);

    private readonly List<MenuPacket> _hudPackets = new();
    private readonly VramWriteTracker _hudWrites = new();
    /// <summary>
    /// Command page shown on the previous frame, or -1 when no command area was drawn; `PresentHud`
    /// compares against it to decide whether page 5 was already showing.
    /// </summary>
    private int _hudPage = -1;

    /// <summary>Scratch for the camera-subject snapshot, reused every frame.</summary>
    private readonly BattleCameraSubject[] _cameraSubjects = new BattleCameraSubject[11];

    /// <summary>
    /// Starts with only bit 31 set, a value no mask built from the 11 slot bits can equal;
    /// `StartCamera` overwrites it in the constructor with the first framed mask.
    /// </summary>
    private int _framedMask = unchecked((int)0x80000000);

    /// <summary>
    /// The battle's emulated 1024×512 VRAM. Arena textures, HUD sources, effect pictures and the
    /// VM's uploads land here, and its `Written` event feeds both the HUD write tracker and
    /// live-picture invalidation.
    /// </summary>
    public PsxVram Vram { get; } = new();

    /// <summary>The battle frame counter.</summary>
    public BattleFrameClock Clock { get; } = new();

    /// <summary>
    /// The GTE screen offset as last committed to the renderer.
    /// </summary>
    private (int X, int Y) _shownOffset = (-1, -1);

    /// <summary>
    /// This frame's screen polygons, each tagged with its ordering-table entry; cleared at the
    /// start of `PresentDrawings` and grouped by entry in `ShowScreenPolygons`.
    /// </summary>
    private readonly List<(int Entry, PortableScreenPolygon Polygon)> _screenPolygons = new();
    /// <summary>
    /// One reusable polygon list per ordering entry; lists are cleared, not removed, each frame, so
    /// an entry's list object survives between frames.
    /// </summary>
    private readonly Dictionary<int, List<PortableScreenPolygon>> _entryPolygons = new();
    /// <summary>
    /// Entries that had polygons on the previous frame, used to hide renderer groups whose entry
    /// drew nothing this frame.
    /// </summary>
    private readonly HashSet<int> _shownEntries = new();

    // Entries with polygons present this frame.
    private readonly HashSet<int> _drawnEntries = new();

    /// <summary>
    /// Textures rebuilt from VRAM on demand, keyed by a name that encodes source page, palette and
    /// kind, so the same texel source maps to one texture name.
    /// </summary>
    private readonly Dictionary<string, LivePictureEntry> _livePictures =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Scratch copy of the VM's task list, sorted by descending serial before drawing.
    /// </summary>
    private readonly List<BattleEffectTask> _drawOrder = new();
    private readonly List<SpritePiecePacket> _piecePackets = new();
    /// <summary>
    /// Decoded TMD primitives per model buffer and offset; a tuple holding a byte array compares
    /// that array by reference, so the same buffer at the same offset decodes once.
    /// </summary>
    private readonly Dictionary<(byte[] Model, int ModelAt), TmdPrimitive[]> _shatterPrimitives = new();

    /// <summary>The dialogue renderer's own VRAM.</summary>
    private readonly PsxVram _dialogueVram = new();

    private readonly FieldDialogueWindows _dialogueWindows = new();
    private readonly FieldWindowFrame _dialogueFrame = new();
    private readonly FieldScriptEntity _dialogueOwner = new();
    /// <summary>
    /// Records dialogue VRAM writes so they can be flushed to the dialogue presenter before each
    /// present.
    /// </summary>
    private readonly VramWriteTracker _dialogueWrites = new();

    /// <summary>The fieldless battle overlay's raw bytes.</summary>
    private byte[] _fieldOverlay = [];

    /// <summary>The system block's name table.</summary>
    private string[] _kernelNames = [];

    /// <summary>
    /// The models loaded per gear rig, one per bone, keyed by reference;
    /// a bone without a model holds -1.
    /// </summary>
    private readonly Dictionary<GearRigData, int[]> _rigModels =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>The rig each body model was loaded with (null hidden).</summary>
    private readonly GearRigData?[] _bodyRigs = new GearRigData?[GearBodySlots];

    /// <summary>
    /// Each body's current actor generation: a replaced body gets fresh bone actors
    /// rather than revising the old ones in place.
    /// </summary>
    private readonly int[] _bodyGeneration = new int[GearBodySlots];

    /// <summary>The live bone count of each body's current generation (0 hidden).</summary>
    private readonly int[] _bodyBones = new int[GearBodySlots];

    /// <summary>
    /// One frame of the gear skeletons' world matrices, reused every frame.
    /// </summary>
    private Matrix4x4[] _boneWorld = new Matrix4x4[64];

    /// <summary>The battle's enemy-name table.</summary>
    private byte[] _enemyNames = [];

    /// <summary>The turn slot the active enemy's name was last uploaded for.</summary>
    private int _enemyNameTurnSlot = -1;

    /// <summary>The mounted turn slot the cockpit panel was last latched for (-1 cleared).</summary>
    private int _cockpitTurnSlot = -1;

    /// <summary>The slot whose list is open on screen.</summary>
    private int _listSlot = -1;

    /// <summary>The list's last displayed revision; -1 skips the first compare.</summary>
    private long _listRevision = -1;

    /// <summary>
    /// The post-victory results panel, built once when it appears.
    /// </summary>
    private readonly List<MenuPacket> _resultsPackets = new();

    /// <summary>
    /// Loaded renderer model index per effect model key, so a task's model is baked and loaded once
    /// per distinct bank, offset, rate and scale flag.
    /// </summary>
    private readonly Dictionary<EffectModelKey, int> _effectModels = new();
    /// <summary>
    /// Packet-colour data for effect models that came from TMD data, keyed by renderer model index;
    /// only these get per-frame vertex colours.
    /// </summary>
    private readonly Dictionary<int, EffectModelPackets> _effectModelPackets = new();

    /// <summary>Per spawned model: the actor and the model it was last created with.</summary>
    private readonly Dictionary<BattleEffectTask, (string Actor, int Model)> _modelActors = new(ReferenceEqualityComparer.Instance);

    /// <summary>Retired actors awaiting reuse, keyed by the model each carries.</summary>
    private readonly Dictionary<int, Stack<string>> _modelActorPool = new();

    /// <summary>
    /// Scratch list of tasks to retire, filled before retiring because `RetireModel` removes
    /// entries from `_modelActors` while it is being enumerated.
    /// </summary>
    private readonly List<BattleEffectTask> _retiredModels = new();

    /// <summary>
    /// Builds the whole battle before the first frame: data, playback wiring, renderer scene, HUD,
    /// dialogue and sound. It ends by presenting and committing one frame, so the stage is visible
    /// before `Process` is first called.
    /// </summary>
    public PortableBattleStage(
        IGameHost host, BramezoDisc disc, BramezoWorld world, BramezoSound? sound,
        in BattleHandoff request, Action<BattleExit> onFinished,
        bool musicContinues = false)
    {
        Request = request;
        _musicContinues = musicContinues;
        int aField = request.Field;
        int formation = request.Formation;
        // The encounter block comes from the handoff, so chained battles can supply their own
        // block.
        byte[] block = request.EncounterBlock(disc);
        _host = host;
        _disc = disc;
        _world = world;
        _sound = sound;
        Formation = formation;
        _onFinished = onFinished;
        // The mount's name carries field and formation, so presenters and resources from different
        // battles stay apart.
        _mount = host.CreateStageMount($"Battle_{aField}_{formation}", false);

        // The formation's record is sliced from the encounter block. Loading the arena uploads its
        // textures into `Vram`, so this runs before anything reads VRAM.
        byte[] formationFile = BattleArenaSource.Formation(block, formation);
        _arena = BattleArenaSource.Load(disc, formationFile, Vram);
        Encounter = BattleEncounter.FromDisc(world, disc, aField, block, formation);
        if (Encounter.EventProgram != null)
        {
            // An event host exists only for encounters that carry an event program; its presence
            // later decides whether the event sound set is registered and whether its `Holding`
            // test runs.
            Encounter.AttachEvent(_eventHost = new BattleEventHost(this));
        }

        // The enemies the renderer draws use the same draw block the line-up
        // was built from.
        _enemySet = new BattleFormation(formationFile).EnemySet;
        // The playback draws on the world's random source and the arena's configuration and model
        // parts, so its outcomes follow world state rather than a private seed.
        Playback = new BattlePlayback(Encounter, disc, _enemySet,
            _arena.Configuration, world.NextRandom, request.Entry, _arena.ModelParts);
        // The VM's rectangle moves are carried out on this stage's VRAM, the same surface the live
        // pictures read from.
        Playback.VramMove += (x, y, w, h, dx, dy) => Vram.Move(x, y, w, h, dx, dy);
        Playback.Fader += OnBattleFade;
        // Screen tremors requested by the simulation go straight to the camera's shake.
        Playback.Tremor = Playback.Camera.Shake;
        Playback.Camera.DepthCue = GteDepthCue.Battle;
        Playback.Vm.PictureSlots = world.PictureSlots;
        Playback.Interface += OnBattleInterface;
        // A slot without a controller reports height 0. Otherwise the value is truncated to signed
        // 16 bits, so 65535 becomes -1.
        Playback.GearHeight = slot =>
        {
            // The command-panel result is signed 16-bit.
            GearController? controller = Playback.Gears?.Controllers[slot];
            return controller == null ? 0 : (short)controller.Height();
        };

        // The arena's layers and placed models.
        (PortableFieldDocument document, Dictionary<string, RasterImage> textures) =
            PortableFieldDiscDocument.BuildArena(_arena);
        // Affine textures are sized to the 320×224 screen that all screen-space coordinates in
        // this stage use.
        _mount.Field.SetAffineTextures(320, 224);
        // A refused arena load is fatal; the battle has no scene to draw into without it.
        if (!_mount.Field.LoadField(document, textures))
        {
            throw new InvalidOperationException(
                $"Failed to load portable battle arena for {aField}.{formation}.");
        }
        _arenaModelCount = _mount.Field.LoadedModels;
        // Presents at 30 Hz with scripted camera control, so the stage sets the camera itself
        // every frame.
        PortableFieldStage.ConfigurePs1Stage(
            _mount.Field, presentationHz: 30, cameraScriptMode: true,
            whiteAmbient: false);

        // Bridges the arena's VRAM picture set to the renderer; `StepFrame` flushes it after each
        // scene sync.
        _vramPictures = new PortableVramPictures(_mount.Field, _arena.Textures);

        // The arena takes the lighting the battle preparer built, converted
        // from 12-bit angles.
        Ps1GteLight.ConvertedLight lit = ArenaLight(_arena.Configuration);
        _mount.Field.PrepareDirectionalLight("gte0");
        _mount.Field.SetAmbientLight(Ps1GteLight.ToRgba32(lit.LinearAmbient), linearColor: true);
        _mount.Field.SetDirectionalLight("gte0",
            Ps1GteLight.ToRgba32(lit.LinearDirectional),
            lit.DirectionNormalized, linearColor: true);
        // The vertex light uses 4096 as one unit of normal length and 128 as one unit of shade,
        // capping shaded colour at 255/128 ≈ 1.99.
        _mount.Field.SetVertexLight(new PortableVertexLight(
            lit.VertexAmbient, [lit.VertexDirectionScaled], [lit.VertexColour],
            NormalStep: 4096f, ShadeStep: 128f,
            Limit: 255f / 128f, ColourLimit: false), "");

        // Sets up `_dialoguePresenter` and the text source; `Dispose` and `PresentBattleDialogue`
        // rely on both existing.
        InitBattleDialogue(disc, _mount.EffectsOverlay, aField, formation);
        InitBattleHudExtras(disc);
        // Party identities outside 0–10 become -1, so the HUD source loads no portrait for them.
        Span<int> identities = stackalloc int[3];
        for (int slot = 0; slot < 3; slot++)
        {
            int member = world.PartyIdentity(slot);
            identities[slot] = member is >= 0 and < 11 ? member : -1;
        }
        _hudSource = BattleHudSource.Load(disc, Vram, identities);
        var overlayTables = new BattleOverlayTables(disc);
        // Read once here; `OnBattleFade` consults it on every fade.
        _battleFlashesDisabled = overlayTables.BattleFlashesDisabled;
        _hitTables = new BattleHitTables(overlayTables);
        // The HUD frame takes its labels and deathblow display from the same HUD source whose
        // pictures were just uploaded to `Vram`.
        _hud = new BattleHudFrame(_hudSource, 0u)
        {
            Labels = _hudSource.Labels(),
            Deathblow = _hudSource.DeathblowDisplay(),
        };

        // The HUD is drawn at overlay order 25, beneath the dialogue at 35.
        _hudPresenter = new PortableMenuFramePresenter(_mount.EffectsOverlay,
            $"battle_hud_{aField}_{formation}", order: 25) { Vram = Vram };
        // Two handlers on every VRAM write: the HUD tracker queues texture refreshes for the HUD
        // presenter, and `LivePicturesWritten` marks overlapping cached textures stale.
        Vram.Written += _hudWrites.Record;
        Vram.Written += LivePicturesWritten;
        // Enemy sprites are loaded once for the whole enemy set, and only if some enemy slot has a
        // sprite.
        BindCombatantSprites();
        // All sound setup is skipped when muted, and later sound delegates test `_sound` for null
        // the same way.
        if (_sound != null)
        {
            // The entry byte goes to the sound system before music starts; the rest of the sound
            // setup follows it.
            _sound.BattleEntry((byte)request.Entry);
            // A starter fight plays on without restarting.
            if (!request.StarterMusic && !musicContinues)
            {
                _sound.StartBattleMusic(_sound.BattleMusic);
            }
            _sound.EnterBattle();
        }
        // Wired after the HUD so the resident pictures it uploads at once land in a VRAM whose
        // write handlers are already attached.
        WirePlayback(disc);
        if (_eventHost != null)
        {
            // The event's sound set comes from a fixed directory file and is registered only when
            // an event program exists.
            RegisterEventSet(disc.DirectoryFile(32, 2));
        }
        // Duration 1 makes this screen effect take hold at once, before the first frame is
        // committed.
        OnBattleFade(2, 255, 255, 255, 1);
        if (Encounter.EventProgram == null)
        {
            // The battle fades in from black over 40 frames;
            // event scripts lift the fade themselves.
            OnBattleFade(2, 0, 0, 0, 40);
        }

        // 0.21875 is 112/512: half the 224-pixel screen height over the projection distance 512
        // used by `Screen`. So fov ≈ 2 × 12.34° ≈ 24.7°, matching the emulated projection
        // vertically.
        float fovDegrees = 2f * MathF.Atan(0.21875f) * (180f / MathF.PI);
        _mount.Field.SetCameraPerspective(fovDegrees, 0.05f, 2000f);
        // The camera is framed on the visible combatants before the first scene sync, so the
        // opening frame already looks at the line-up.
        StartCamera();
        SyncScene();
        PresentHud();
        PresentBattleDialogue();
        _mount.Field.AdvancePresentation();
        _mount.Field.CommitPresentationFrame();
    }

    /// <summary>
    /// The lights one battle arena shines: ambient bytes, directional colour
    /// and the 12-bit angles of the directional light, converted once.
    /// </summary>
    private static Ps1GteLight.ConvertedLight ArenaLight(byte[] configuration)
    {
        // Reads a signed little-endian 16-bit value at a byte offset into the configuration block.
        short S(int at) => BinaryPrimitives.ReadInt16LittleEndian(configuration.AsSpan(at));
        // Ambient bytes are divided by 128, so 128 is full intensity. Colour words are read
        // unsigned and divided by 2048, so 4096 gives 2.0. The direction vector is passed raw for
        // `Convert` to normalise.
        Ps1GteLight.ConvertedLight lit = Ps1GteLight.Convert(
            back: (
                configuration[1140] / 128.0,
                configuration[1141] / 128.0,
                configuration[1142] / 128.0),
            colour: (
                (ushort)S(1132) / 2048.0,
                (ushort)S(1134) / 2048.0,
                (ushort)S(1136) / 2048.0),
            direction: new Vector3(
                S(1124),
                S(1126),
                S(1128)));
        return lit;
    }

    public int Formation { get; }

    public BattleHandoff Request { get; }

    /// <summary>
    /// A chained battle's next encounter: set before <see cref="Finished"/>
    /// reads true, when the coordinator relaunches the stage.
    /// </summary>
    public BattleHandoff? Next { get; private set; }

    public BattleEncounter Encounter { get; }

    public BattlePlayback Playback { get; }

    /// <summary>The scene's presentation backend, for <c>HostedPresenter</c>.</summary>
    public IPortableFieldPresentation Presentation => _mount.Field;

    public bool Finished { get; private set; }

    /// <summary>An event script's movie request: mode, file, fade and frames.</summary>
    public (int Mode, int File, int Fade, int Frames)? MovieRequest { get; private set; }

    /// <summary>
    /// Scene sync order per frame: effect-model actors, gear bodies, camera, then screen polygons
    /// drawn through that camera, then arena visibility, background and tint.
    /// </summary>
    private void SyncScene()
    {
        SyncEffectModels();
        SyncGears();
        SyncCamera();
        PresentDrawings();
        PresentArena();
    }

    private void OnBattleFade(int mode, int red, int green, int blue, int duration)
    {
        // With flashes disabled, fade modes 1 and 3 are dropped entirely; the other modes still
        // apply.
        if (_battleFlashesDisabled && mode is 1 or 3)
        {
            return;
        }
        (PortableScreenBlend blend, float rate, float alpha) = PortableFieldStage.ScreenBlend(mode);
        // Channels are clipped to bytes. Alpha comes from the blend's alpha, so 0.5 gives
        // round(127.5) = 128.
        var colour = new Rgba32(PsxMath.ClipByte(red), PsxMath.ClipByte(green),
            PsxMath.ClipByte(blue), PsxMath.ClipByte((int)MathF.Round(alpha * 255f)));
        // The duration is raised to at least one frame before it reaches the renderer.
        _mount.Field.SetScreenColorEffect(colour, Math.Max(1, duration), blend, false, rate, true);
    }

    public void Process(double delta, int padWord = 0)
    {
        if (_disposed || Finished)
        {
            return;
        }
        // Seconds become vblanks at 60 per second. Example: with a frame cost of 2 vblanks, a 1/30
        // s delta adds 2 and runs exactly one frame.
        _accum += delta * 60d;
        // The small epsilon lets accumulated floating-point drift still trigger a frame that is
        // due. The loop also stops as soon as a step finishes or disposes the stage.
        while (!_disposed && !Finished && _accum >= FrameVblanks - 1e-6)
        {
            _accum -= FrameVblanks;
            StepFrame(padWord);
        }
    }

    public void StepFrame(int padWord = 0)
    {
        if (_disposed || Finished)
        {
            return;
        }
        // Pressed bits are computed before `_heldPad` is overwritten; the order matters.
        _pressedPad = padWord & ~_heldPad;
        _heldPad = padWord;
        // While a screen warp is active, only the warp frame is held and shown. The simulation,
        // HUD and scene do not advance.
        if (Playback.Vm.ScreenWarp != null)
        {
            HoldWarpFrame();
            return;
        }
        // Clears the warp layer on the first normal frame after a warp.
        EndWarp();
        // Once the results panel is up, it takes over the frame entirely.
        if (StepVictoryResults())
        {
            return;
        }
        // Both values are read before this frame's work, so the extra presentation advances and
        // the HUD tick count reflect this frame's cost.
        int passes = Clock.Passes;
        int ticks = Clock.HudTicks;
        if (Encounter.Event is { } running)
        {
            // A running event script counts its waits against the battle clock.
            running.ClockCountsWaits = true;
        }
        // A frame costing more than one presentation pass advances the renderer once for each
        // extra pass; the final pass is taken after the scene sync below.
        for (int pass = 1; pass < passes; pass++)
        {
            _mount.Field.AdvancePresentation();
        }
        // Paths in priority order: a VM-held frame, the event host holding for a cast or voice, an
        // event script step, a finished turn cycle, and otherwise a normal tick fed with this
        // frame's buttons. Every path runs one playback frame.
        if (Playback.Vm.FrameHeld)
        {
            Playback.Frame(Clock, CatchUpCamera);
        }
        else if (_eventHost is { Holding: true })
        {
            Playback.Frame(Clock, CatchUpCamera);
        }
        else if (Encounter.AdvanceEvent())
        {
            Playback.Frame(Clock, CatchUpCamera);
        }
        else if (Encounter.State.Cycle.Stage == TurnStage.Finished)
        {
            Playback.Frame(Clock, CatchUpCamera);
            BattleState finished = Encounter.State;
            // The outcome becomes the exit once any event closing run has ended.
            if (finished.Queue.Requested == finished.Queue.Completed
                && !finished.Queue.Playback.AwaitingPlayback && Encounter.AdvanceClosing())
            {
                Clock.End(BattleFrameCost.Elapsed(finished));
                CompleteFinishedBattle(finished);
                return;
            }
        }
        else
        {
            Encounter.SetButtons(padWord);
            Encounter.AdvanceTick(ticks);
            Playback.Frame(Clock, CatchUpCamera);
        }
        // A warp can start during the playback frame; the check is repeated so that frame shows
        // the warp instead of the scene.
        if (Playback.Vm.ScreenWarp != null)
        {
            HoldWarpFrame();
            return;
        }
        SyncScene();
        _vramPictures.Flush();
        PresentHud();
        PresentBattleDialogue();
        BattleEventInterpreter? events = Encounter.Event;
        // In camera mode 2, the event interpreter is ticked once more per HUD tick after
        // presentation.
        if (events != null && Encounter.State.Script is { CameraMode: 2 })
        {
            for (int tick = 0; tick < ticks; tick++)
            {
                events.Tick();
            }
        }
        _mount.Field.AdvancePresentation();
        _mount.Field.CommitPresentationFrame();
        Clock.End(BattleFrameCost.Elapsed(Encounter.State));
        BattleState state = Encounter.State;
        // Drained means every requested queue entry has completed and none is waiting on playback.
        bool drained = state.Queue.Requested == state.Queue.Completed
            && !state.Queue.Playback.AwaitingPlayback;
        // Covers battles that reach a result through the normal tick path. The end-of-cycle branch
        // above handles the case where the stage was already finished at frame start.
        if (state.Cycle.Stage == TurnStage.Finished && drained
            && state.Phase is BattlePhase.Victory or BattlePhase.Defeat or BattlePhase.Escaped)
        {
            CompleteFinishedBattle(state);
        }
    }

    private void CompleteFinishedBattle(BattleState state)
    {
        // A non-silent victory shows the results panel; the panel path prepares and delivers
        // rewards itself and finishes later, on a button press.
        if (state.Phase == BattlePhase.Victory && !state.Rewards.SilentResult)
        {
            BeginVictoryResults();
            return;
        }
        // A silent victory still prepares and delivers rewards, but shows no panel. Defeat and
        // escape skip rewards and go straight to finalising.
        if (state.Phase == BattlePhase.Victory)
        {
            Encounter.PrepareResults();
            Encounter.DeliverResults();
        }
        Encounter.FinalizeResults();
        FinishBattle();
    }

    private void FinishBattle()
    {
        // Guards against a second finish from the results path or a repeated completion check.
        if (Finished)
        {
            return;
        }
        Finished = true;
        // The world's battle is ended here if still set; `Dispose` tests the same condition, so it
        // is ended once.
        if (_world.Battle != null)
        {
            _world.EndBattle();
        }
        ReleaseEventSet();
        BattleExit exit = Encounter.Exit;
        BattleHandoff request = Request;
        // The chained encounter is computed before the callback runs, so the coordinator sees
        // `Next` when it reads `Finished`.
        Next = ChainedBattle.Next(in request, Encounter.State.Script?.Chain, exit);
        if (_sound != null)
        {
            _sound.LeaveBattle();
            // Battle music stops only when the fight was not a starter fight and no chained battle
            // follows, so chained fights keep the same track running.
            if (!Request.StarterMusic && Next == null)
            {
                _sound.EndBattleMusic();
            }
        }
        // The callback is last, after `Finished`, `Next` and the sound teardown are all settled.
        _onFinished(exit);
    }

    private void BindCombatantSprites()
    {
        // Slots from 3 upward are enemies; the first one with a sprite triggers a single roster
        // load for the whole set, then the loop returns.
        for (int slot = 3; slot < Playback.Sprites.Length; slot++)
        {
            if (Playback.Sprites[slot] != null)
            {
                EnemySpriteRoster.Load(_disc, _enemySet, Vram);
                return;
            }
        }
    }

    private void StartCamera()
    {
        BattleState state = Encounter.State;
        int mask = 0;
        // Frames every filled, unhidden participant whose status word has neither of bits 14 and
        // 15 set. Example: slots 0, 1 and 3 qualify, giving mask 0b1011 = 11.
        for (int slot = 0; slot < 11; slot++)
        {
            BattleParticipant participant = state[slot];
            if (participant.Filled && (participant.Status7c & 0xC000) == 0 && !participant.Hidden)
            {
                mask |= 1 << slot;
            }
        }
        // Subjects are refreshed into the scratch array before framing, since `Frame` reads
        // positions from it.
        Playback.CameraSubjects(_cameraSubjects);
        Playback.Camera.Frame(mask, _cameraSubjects);
        _framedMask = mask;
    }

    private void CatchUpCamera()
    {
        // Passed into `Playback.Frame` as its camera callback: it steps the shake and refreshes
        // the camera without pushing a view to the renderer.
        Playback.Camera.StepShake();
        Playback.CameraSubjects(_cameraSubjects);
        Playback.UpdateCamera();
    }

    private void SyncCamera()
    {
        BattleState state = Encounter.State;
        BattleCamera camera = Playback.Camera;
        // Shake is stepped every presented frame; `CatchUpCamera` steps it too on frames where the
        // playback calls back.
        camera.StepShake();
        // Reframes only while the player can act and the requested subject mask differs from the
        // one last framed. Scripted or finished phases keep the current framing.
        if (state.Cycle.Stage != TurnStage.Finished && Encounter.PlayerCanAct
            && state.Controls.CameraMask != _framedMask)
        {
            Playback.CameraSubjects(_cameraSubjects);
            camera.Frame(state.Controls.CameraMask, _cameraSubjects);
            _framedMask = state.Controls.CameraMask;
        }
        Playback.CameraSubjects(_cameraSubjects);
        Playback.UpdateCamera();
        (int shakeX, int shakeY, int shakeZ) = camera.ShakeWorldOffset();
        // Positions are scaled by 1/64 with Y negated, the same conversion `WorldPlace` and the
        // bone matrices use. Example: eye (640, -320, 128) becomes (10, 5, 2).
        var shake = new Vector3(shakeX / 64f, -shakeY / 64f, shakeZ / 64f);
        Vector3 eye = new Vector3(camera.Eye.X / 64f, -camera.Eye.Y / 64f, camera.Eye.Z / 64f) + shake;
        Vector3 target = new Vector3(camera.Target.X / 64f, -camera.Target.Y / 64f, camera.Target.Z / 64f) + shake;
        // A view whose eye and target lie within 0.01 units of each other is skipped; no look-at
        // can be built from coincident points.
        if (Vector3.DistanceSquared(eye, target) > 0.0001f)
        {
            _mount.Field.SetCameraView(eye, target);
        }
        // Applies the projection-centre offset after the view; it does nothing unless the offset
        // changed.
        ShowGeomOffset();
    }

    private void ShowGeomOffset()
    {
        BattleCamera camera = Playback.Camera;
        (int X, int Y) offset = (camera.GeomOffsetX, camera.GeomOffsetY);
        // Unchanged offsets are not resent, so the checks and lens shift below run only when the
        // GTE offset moves.
        if (offset == _shownOffset)
        {
            return;
        }
        // Only a horizontally centred projection is supported; any other x offset throws rather
        // than drawing off-centre.
        if (offset.X != 160)
        {
            throw new InvalidOperationException(
                $"The battle view draws the GTE offset x {offset.X} only at the screen centre (160).");
        }
        _shownOffset = offset;
        // Vertical offset maps to a lens shift in half-screen units: y 112 gives 0, and y 128
        // gives 16/112 ≈ 0.143.
        if (!_mount.Field.SetCameraLensShift(new Vector2(0f, (offset.Y - 112) / 112f)))
        {
            throw new InvalidOperationException("The battle camera's projection centre was refused.");
        }
    }

    private void PresentHud()
    {
        // Always three HUD members. An absent or out-of-range party slot gets a default entry, so
        // slot indexes line up with `Cycle.Slot`.
        Span<BattleHudMember> members = stackalloc BattleHudMember[3];
        int count = 0;
        for (int slot = 0; slot < 3; slot++)
        {
            int identity = _world.PartyIdentity(slot);
            CharacterState? record = _world.PartyRecord(slot);
            if (identity < 0 || identity >= 11 || record == null)
            {
                members[count++] = default;
                continue;
            }
            BattleParticipant participant = Encounter.State[slot];
            // A member is commanding only while it is the acting slot, the player can act, and no
            // selection is in progress.
            bool commanding = Encounter.State.Cycle.Slot == slot && Encounter.PlayerCanAct
                && Encounter.State.Selection.Stage == BattleSelectionStage.Idle;
            // Mounted members show gear HP and gear max HP; members on foot show their own.
            // Readiness reads 0 for empty battle slots.
            members[count++] = new BattleHudMember(true, identity, record.Mounted,
                record.Mounted ? 2 : 1,
                record.Mounted ? record.Gear.Hp : record.Hp,
                record.Mounted ? record.Gear.MaxHp : record.MaxHp,
                record.ApStock, record.Gear.Fuel, record.Gear.MaxFuel,
                participant.Filled ? participant.Readiness : 0,
                participant.Filled ? participant.ReadinessSaved : 0,
                0, 0, 0, commanding ? 1 : 0, commanding);
        }
        // Pending VRAM writes are flushed to the HUD presenter before drawing, so packets sampling
        // freshly written VRAM see the new texels.
        _hudWrites.Flush(_hudPresenter);
        BattleState state = Encounter.State;
        BattleCommandArea? area = null;
        int acting = state.Cycle.Slot;
        // The unsigned compare also rejects a negative acting slot. The command area exists only
        // for a commanding party member.
        if ((uint)acting < (uint)count && members[acting].Commanding)
        {
            BattleParticipant actor = state[acting];
            BattleControls controls = state.Controls;
            int perTurn = actor.Character.ApPerTurn;
            // AP counts as spent when the attack page is open and remaining AP no longer equals
            // the per-turn amount.
            bool spent = controls.AttackPage && state.RemainingAp != perTurn;
            // Held needs the member on foot and menu 5 both this frame and the last one shown, so
            // it reads false on the first frame menu 5 appears.
            bool held = !actor.Mounted && controls.Menu == 5 && _hudPage == 5;
            area = new BattleCommandArea(controls.Menu, Encounter.CommandMapping.ToArray(),
                actor.CommandTable, spent, state.RemainingAp, perTurn, held, true);
            _hudPage = controls.Menu;
        }
        else
        {
            _hudPage = -1;
        }
        _hud.Command(area);
        // HUD mode 0 when the event script marks combat inactive. Mode 1 otherwise, including when
        // there is no script.
        int hudMode = state.Script is { CombatActive: false } ? 0 : 1;
        SyncHudSubsystems(state, hudMode);
        if (hudMode != 0)
        {
            // In combat mode the HUD animation advances two ticks per presented frame.
            _hud.Tick();
            _hud.Tick();
        }
        MenuOrderTable table = _hud.Draw(members[..count], hudMode, false);
        _hudPackets.Clear();
        _hudPackets.AddRange(table.Drawn());
        // Hit numbers are projected only while some display is active, a total is shown, or copies
        // remain.
        if (state.Displays.ActiveMask != 0 || state.Displays.TotalShown || state.Displays.Copies.Count > 0)
        {
            GteMatrix view = Playback.Camera.View();
            BattleHitDrawing.Draw(state.Displays, _hudSource.Glyphs, _hitTables, in view,
                160, 112, 512, _hudPackets);
        }
        // Presents the HUD frame's packets together with any hit-number packets appended after
        // them.
        _hudPresenter.Present(_hudPackets);
    }

    public void Dispose()
    {
        // Idempotent; a second call does nothing.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Ends the world's battle if `FinishBattle` has not already done so, so disposing
        // mid-battle still leaves the world out of battle.
        if (_world.Battle != null)
        {
            _world.EndBattle();
        }
        ReleaseEventSet();
        // Handlers are detached before the presenters are disposed, so later writes to these VRAMs
        // reach nothing.
        Vram.Written -= _hudWrites.Record;
        Vram.Written -= LivePicturesWritten;
        _dialogueVram.Written -= _dialogueWrites.Record;
        // The dialogue presenter is always created by the constructor through
        // `InitBattleDialogue`.
        _dialoguePresenter!.Dispose();
        _hudPresenter.Dispose();
        _vramPictures.Dispose();
        _mount.Dispose();
    }

    /// <summary>
    /// Converts an ordering-table entry into renderer depth through the camera's view z, at the
    /// same 1/64 scale as world positions.
    /// </summary>
    private static float EntryDepth(int entry) => BattleCamera.EntryViewZ(entry) / 64f;

    private static string EntryKey(int entry) =>
        "battle-order-" + entry.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// All 2-D battle drawing funnels through here: the polygon is tagged with its ordering entry
    /// and given that entry's depth.
    /// </summary>
    private void AddPolygon(int entry, string? texture, Vector2[] corners, Vector2[] uv,
        Vector4[] colours, string blend)
    {
        _screenPolygons.Add((entry, new PortableScreenPolygon(corners, colours, uv, texture, blend, 0,
            EntryDepth(entry))));
    }

    private void ShowScreenPolygons()
    {
        foreach (List<PortableScreenPolygon> polygons in _entryPolygons.Values)
        {
            polygons.Clear();
        }
        _drawnEntries.Clear();
        // Walks this frame's polygons backwards, so each entry's list holds them in reverse of the
        // order they were added.
        for (int index = _screenPolygons.Count - 1; index >= 0; index--)
        {
            (int entry, PortableScreenPolygon polygon) = _screenPolygons[index];
            if (!_entryPolygons.TryGetValue(entry, out List<PortableScreenPolygon>? list))
            {
                _entryPolygons[entry] = list = new List<PortableScreenPolygon>();
            }
            list.Add(polygon);
            _drawnEntries.Add(entry);
        }
        // One renderer call per entry that drew; a refusal throws.
        foreach (int entry in _drawnEntries)
        {
            if (!_mount.Field.ShowScreenPolygons(EntryKey(entry), _entryPolygons[entry], null))
            {
                throw new InvalidOperationException(
                    $"The battle's screen polygons at order entry {entry} cannot be drawn.");
            }
        }
        // Entries drawn last frame but not this one are hidden, so vanished effects leave nothing
        // behind.
        foreach (int entry in _shownEntries)
        {
            if (!_drawnEntries.Contains(entry))
            {
                _mount.Field.HideScreenPolygons(EntryKey(entry));
            }
        }
        // The drawn set becomes the shown set for the next frame's comparison.
        _shownEntries.Clear();
        _shownEntries.UnionWith(_drawnEntries);
    }

    private static Vector4[] Corners(Vector4 tint) => [tint, tint, tint, tint];

    private static Vector2 Point((int X, int Y) p) => new(p.X, p.Y);

    /// <summary>
    /// Maps a semi-transparency rate to colour and blend. 1 is additive, 2 subtractive, 3 additive
    /// at quarter colour, 0 a half-alpha mix; -1 or any other value draws opaque. Example: rate 3
    /// with white gives (0.25, 0.25, 0.25) added.
    /// </summary>
    private static (Vector4 Colour, string Blend) Blended(float r, float g, float b, int rate) => rate switch
    {
        1 => (new Vector4(r, g, b, 1f), "add"),
        2 => (new Vector4(r, g, b, 1f), "subtract"),
        3 => (new Vector4(r * 0.25f, g * 0.25f, b * 0.25f, 1f), "add"),
        0 => (new Vector4(r, g, b, 0.5f), "mix"),
        _ => (new Vector4(r, g, b, 1f), "mix"),
    };

    /// <summary>
    /// Marks stale every cached picture whose VRAM source rectangles overlap the written one.
    /// Example: a write at (100,0) sized 16×16 overlaps a read at (112,0) sized 64×256, since 100
    /// &lt; 176 and 112 &lt; 116.
    /// </summary>
    private void LivePicturesWritten(int x, int y, int width, int height)
    {
        foreach (LivePictureEntry entry in _livePictures.Values)
        {
            // Already-stale entries are skipped; they are rebuilt on their next use anyway.
            if (entry.Stale)
            {
                continue;
            }
            foreach ((int X, int Y, int Width, int Height) read in entry.Reads)
            {
                if (x < read.X + read.Width && read.X < x + width
                    && y < read.Y + read.Height && read.Y < y + height)
                {
                    entry.Stale = true;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns the texture name, re-rendering and re-registering the picture only when a VRAM write
    /// touched its sources. A new entry starts stale, so its first use always renders.
    /// </summary>
    private string LivePicture(string name, Func<(int X, int Y, int Width, int Height)[]> reads,
        Func<RasterImage> render)
    {
        if (!_livePictures.TryGetValue(name, out LivePictureEntry? entry))
        {
            // Source rectangles are computed once, when the entry is created; later calls reuse
            // them.
            _livePictures[name] = entry = new LivePictureEntry(name, reads(), render);
        }
        if (entry.Stale)
        {
            _mount.Field.RegisterTexture(name, entry.Render());
            entry.Stale = false;
        }
        return name;
    }

    /// <summary>
    /// Trims a rectangle to VRAM's 1024×512 bounds. Example: x 1008 with width 256 becomes width
    /// 16.
    /// </summary>
    private static (int X, int Y, int Width, int Height) Clamped(int x, int y, int width, int height) =>
        (x, y, Math.Min(width, 1024 - x), Math.Min(height, 512 - y));

    /// <summary>
    /// A full 256×256 texture page rendered through its palette. Kind 0 is opaque, kind 1 keeps
    /// texels with bit 15 clear, kind 2 keeps texels with bit 15 set, and kind 3 is passed through
    /// to the colour conversion.
    /// </summary>
    private string PagePicture(int page, int clut, int kind)
    {
        // Keeps page x (bits 0–3), page y (bit 4) and colour depth (bits 7–8), so flag bits
        // outside these never split the cache.
        page &= 0x19f;
        // At depth 2 the palette is ignored, so it is zeroed and every palette value shares one
        // cache entry per page.
        if ((page >> 7 & 3) == 2)
        {
            clut = 0;
        }
        int depth = page >> 7 & 3;
        // Page origin in VRAM: x = (page & 15) × 64, y = 256 when bit 4 is set. Example: page 0x85
        // starts at x 320, y 0, with 8-bit texels.
        int tx = (page & 15) * 64;
        int ty = (page >> 4 & 1) * 256;
        // Palette position: x = (clut & 63) × 16, y = clut >> 6. Example: clut 0x1E42 sits at (32,
        // 121).
        int cx = (clut & 63) * 16;
        int cy = clut >> 6 & 511;
        return LivePicture($"bpage:{page:x3}:{clut:x4}:{kind}", () =>
        {
            (int X, int Y, int Width, int Height) words = VramPictureSet.PageWords(page, 0, 0, 256, 256);
            var reads = new List<(int X, int Y, int Width, int Height)>
            {
                Clamped(words.X, words.Y, words.Width, words.Height),
            };
            if (depth < 2)
            {
                reads.Add(Clamped(cx, cy, depth == 0 ? 16 : 256, 1));
            }
            return reads.ToArray();
        }, () =>
        {
            byte[] pixels = new byte[256 * 256 * 4];
            ushort[] words = Vram.Words;
            for (int row = 0; row < 256; row++)
            {
                for (int column = 0; column < 256; column++)
                {
                    // Each 4-bit texel takes a nibble of word column/4, each 8-bit texel a byte of
                    // word column/2. The index is added to the palette x and wrapped to VRAM
                    // width. At depth 2 the word itself is the colour.
                    int y = ty + row & 511;
                    ushort colour = depth == 2
                        ? words[y * 1024 + (tx + column & 1023)]
                        : words[cy * 1024 + (cx + (words[y * 1024 + (tx + column / (depth == 0 ? 4 : 2) & 1023)]
                            >> (depth == 0 ? (column & 3) * 4 : (column & 1) * 8)
                            & (depth == 0 ? 15 : 255)) & 1023)];
                    Span<byte> pixel = pixels.AsSpan((row * 256 + column) * 4, 4);
                    PsxVram.Color(colour, pixel, kind == 3);
                    // Splits texels on bit 15, so `Link` can draw bit-15 texels with the blend and
                    // the rest opaque over the same quad.
                    if (kind is 1 or 2 && ((colour & 0x8000) != 0) != (kind == 2))
                    {
                        pixel[3] = 0;
                    }
                }
            }
            return new RasterImage(256, 256, RasterFormat.Rgba8, pixels);
        });
    }

    /// <summary>
    /// A w×h texture cut from a page at (u, v), with u and v wrapping inside the page; a zero or
    /// negative size yields no texture.
    /// </summary>
    private string? PartPicture(int u, int v, int w, int h, int page, int clut)
    {
        if (w <= 0 || h <= 0)
        {
            return null;
        }
        int px = (page & 15) * 64;
        // Same page origin as `PagePicture`: bit 4 shifted left four places gives y 256.
        int py = (page & 16) << 4;
        int depth = page >> 7 & 3;
        int cx = (clut & 63) * 16;
        int cy = clut >> 6 & 511;
        // The key holds every input, so each distinct rectangle, page and palette is cached
        // separately.
        return LivePicture($"bpart:{u}:{v}:{w}:{h}:{page:x}:{clut:x}", () =>
        {
            // The invalidation area is the page's whole 64-word-wide column rather than just the
            // cut rectangle, plus the palette row for indexed depths.
            var reads = new List<(int X, int Y, int Width, int Height)> { Clamped(px, py, 64, 256) };
            if (depth < 2)
            {
                reads.Add(Clamped(cx, cy, depth == 0 ? 16 : 256, 1));
            }
            return reads.ToArray();
        }, () =>
        {
            byte[] pixels = new byte[w * h * 4];
            for (int row = 0; row < h; row++)
            {
                for (int column = 0; column < w; column++)
                {
                    int du = u + column & 255;
                    int dv = py + (v + row & 255) & 511;
                    ushort colour;
                    if (depth == 0)
                    {
                        colour = Vram[cx + (Vram[px + du / 4 & 1023, dv] >> du % 4 * 4 & 15) & 1023, cy];
                    }
                    else if (depth == 1)
                    {
                        colour = Vram[cx + (Vram[px + du / 2 & 1023, dv] >> du % 2 * 8 & 255) & 1023, cy];
                    }
                    else
                    {
                        colour = Vram[px + du & 1023, dv];
                    }
                    // A colour of 0 stays fully transparent, because the pixel buffer starts
                    // zeroed.
                    if (colour != 0)
                    {
                        PsxVram.Color(colour, pixels.AsSpan((row * w + column) * 4, 4), false);
                    }
                }
            }
            return new RasterImage(w, h, RasterFormat.Rgba8, pixels);
        });
    }

    /// <summary>
    /// A fixed 8×8 4-bit picture at VRAM (1008, 496) with its 16-entry palette at (1008, 494); the
    /// ribbons sample from it.
    /// </summary>
    private string Swatch()
    {
        // Its sources are 2 words × 8 rows of texels (8 pixels per row at 4 bits) and the 16-word
        // palette row.
        return LivePicture("bswatch", () => [(1008, 496, 2, 8), (1008, 494, 16, 1)], () =>
        {
            byte[] pixels = new byte[8 * 8 * 4];
            for (int row = 0; row < 8; row++)
            {
                for (int column = 0; column < 8; column++)
                {
                    int index = Vram[1008 + column / 4, 496 + row] >> column % 4 * 4 & 15;
                    ushort colour = Vram[1008 + index, 494];
                    if (colour != 0)
                    {
                        PsxVram.Color(colour, pixels.AsSpan((row * 8 + column) * 4, 4), false);
                    }
                }
            }
            return new RasterImage(8, 8, RasterFormat.Rgba8, pixels);
        });
    }

    /// <summary>
    /// The camera's view with the current shake added to its translation. World-space drawings
    /// project through this; screen-space drawings use `CameraSpace`.
    /// </summary>
    private GteMatrix FrameView()
    {
        BattleCamera camera = Playback.Camera;
        GteMatrix view = camera.View();
        BattlePoint shake = camera.ShakeOffset;
        GteMatrix frame = view;
        frame.TX = view.TX + shake.X;
        frame.TY = view.TY + shake.Y;
        frame.TZ = view.TZ + shake.Z;
        return frame;
    }

    /// <summary>
    /// Projects with distance 512 and the camera's geometry offset, the same values sprite pieces
    /// and `ShowGeomOffset` use.
    /// </summary>
    private (int X, int Y) Screen(in GteMatrix view, int x, int y, int z) =>
        FieldProjection.RotTransPers(in view, (x, y, z), 512,
            Playback.Camera.GeomOffsetX, Playback.Camera.GeomOffsetY);

    private void PresentDrawings()
    {
        _screenPolygons.Clear();
        GteMatrix view = FrameView();
        _drawOrder.Clear();
        // Tasks are drawn in descending serial order. A child sprite reads its parent's stored
        // entry as it stands when the child is drawn.
        _drawOrder.AddRange(Playback.Vm.Tasks);
        _drawOrder.Sort((a, b) => b.Serial.CompareTo(a.Serial));
        foreach (BattleEffectTask task in _drawOrder)
        {
            if (task.Released)
            {
                continue;
            }
            // A non-zero sprite routine means sprite pieces. Otherwise the task goes to its module
            // drawing or, when it has none, to `PresentFlat`; if that returns false, nothing is
            // drawn.
            uint routine = SpriteRoutine(task);
            if (routine != 0)
            {
                DrawSpritePieces(task, routine, in view);
            }
            else if (task.ModuleDrawing != null || !PresentFlat(task, in view))
            {
                switch (task.ModuleDrawing)
                {
                    case BattleWaveDrawing wave:
                        PresentWave(wave, in view);
                        break;
                    case BattleStretchDrawing stretch:
                        PresentStretch(stretch, in view);
                        break;
                    case BattleTrailDrawing trail:
                        PresentTrail(trail, in view);
                        break;
                    case BattleRibbonDrawing ribbon:
                        PresentRibbon(ribbon, in view);
                        break;
                    case BattleShatterDrawing shatter:
                        PresentShatter(shatter, in view);
                        break;
                }
            }
        }
        ShowScreenPolygons();
    }

    /// <summary>
    /// Sprite type is bits 13–16 of the word at offset 64; types 0, 5, 6 and 14 draw as sprite
    /// pieces.
    /// </summary>
    private static bool SpriteDrawingType(int type) => type is 0 or 5 or 6 or 14;

    private uint SpriteRoutine(BattleEffectTask task)
    {
        // Released tasks and module drawings never go through sprite pieces.
        if (task.Released || task.ModuleDrawing != null || task.Ticker == BattleEffectTicker.ModuleDrawing)
        {
            return 0;
        }
        if (task.Ticker == BattleEffectTicker.Body)
        {
            // A body task returns the body routine when it is not in the bodies array, or when its
            // slot's sprite is the task itself; a body whose slot shows a different sprite draws
            // nothing here.
            int slot = Array.IndexOf(Playback.Bodies, task);
            return slot < 0 || Playback.Sprites[slot] == task ? 0x800BAB0Cu : 0;
        }
        // A task with its own draw routine is left to `PresentFlat`.
        if (task.DrawRoutine != 0)
        {
            return 0;
        }
        if (!SpriteDrawingType((int)(task.U32(64) >> 13) & 15))
        {
            return 0;
        }
        return 0x80025258u;
    }

    /// <summary>
    /// The ordering entry comes from the task's camera-space depth through the frame, biased by the
    /// signed value at offset 48.
    /// </summary>
    private int SpriteEntryOf(BattleEffectTask task, in GteMatrix frame) =>
        Playback.Camera.CuedSpriteEntry(
            PsxGte.RotTrans(in frame, task.S16(2), task.S16(6), task.S16(10)).Item3, task.S16(48));

    /// <summary>
    /// Screen-space tasks (bit 24) use their bias directly, or entry 4095 when bit 25 is also set.
    /// With bit 29 and a parent, the parent's depth decides. Otherwise the task's own depth does.
    /// </summary>
    private int ModuleEntry(BattleEffectTask task, in GteMatrix frame)
    {
        uint flags = task.U32(60);
        if ((flags & 0x1000000) != 0)
        {
            return (flags & 0x2000000) == 0 ? task.S16(48) : 4095;
        }
        if ((flags & 0x20000000) != 0 && task.Parent is { } parent)
        {
            return SpriteEntryOf(parent, in frame);
        }
        return SpriteEntryOf(task, in frame);
    }

    private void DrawSpritePieces(BattleEffectTask task, uint routine, in GteMatrix frame)
    {
        // While combatants are frozen, body sprites and tasks with bit 8 set in the word at offset
        // 176 are not drawn at all.
        if (Playback.Vm.CombatantsFrozen
            && (routine == 0x800BAB0Cu || (task.U32(176) & 0x100) != 0))
        {
            return;
        }
        int own = SpriteEntryOf(task, in frame);
        // The task's own entry is stored at offset 46 before any other branch, so children that
        // file at their parent's entry can read it.
        task.Set16(46, own);
        uint flags = task.U32(60);
        int distance = 512;
        int offsetX = Playback.Camera.GeomOffsetX;
        int offsetY = Playback.Camera.GeomOffsetY;
        _piecePackets.Clear();
        int entry;
        // A screen-space generic sprite is projected from its raw position through its object
        // matrix alone, not through the camera frame.
        if (routine == 0x80025258u && (flags & 0x1000000) != 0)
        {
            entry = (flags & 0x2000000) == 0 ? task.S16(48) : 4095;
            if (!BattleCamera.EntryDrawn(entry))
            {
                return;
            }
            // Rotation is rebuilt only if the task flagged it; see `RedrawObject`.
            RedrawObject(task);
            GteMatrix screen = BattleEffectVm.ObjectMatrix(task);
            screen.TX = task.S16(2);
            screen.TY = task.S16(6);
            screen.TZ = task.S16(10);
            SpritePieces.Project(task, in screen, distance, offsetX, offsetY, _piecePackets);
            Link(task, entry, _piecePackets.Count);
            return;
        }
        // With bit 29 set, a generic sprite files at its parent's stored entry and throws if it
        // has no parent. Every other case uses its own entry.
        entry = routine == 0x80025258u && (flags & 0x20000000) != 0
            ? (task.Parent ?? throw new InvalidOperationException(
                $"Battle sprite {task.Name} files at its parent's entry (+3c bit 29, 800253d0) and has no parent (+70).")).S16(46)
            : own;
        if (!BattleCamera.EntryDrawn(entry))
        {
            return;
        }
        RedrawObject(task);
        GteMatrix local = BattleEffectVm.ObjectMatrix(task);
        GteMatrix placed = SpritePieces.Place(task, in local, in frame);
        SpritePieces.Project(task, in placed, distance, offsetX, offsetY, _piecePackets);
        // Marks where the task's own pieces end, so any shadow pieces appended after them can be
        // filed at the plain entry.
        int parts = _piecePackets.Count;
        // Bit 2 of the flags word adds shadow pieces projected through the camera frame.
        if ((flags & 4) != 0)
        {
            SpritePieces.Shadow(task, in frame, distance, offsetX, offsetY, _piecePackets);
        }
        Link(task, entry, parts);
    }

    /// <summary>
    /// Bit 28 of the word at offset 60 marks a stale rotation: the object rotation is recomputed
    /// once and the bit cleared, so later frames skip the work.
    /// </summary>
    private static void RedrawObject(BattleEffectTask task)
    {
        if ((task.U32(60) & 0x10000000) == 0)
        {
            return;
        }
        BattleEffectVm.ObjectRotation(task);
        task.Set32(60, task.U32(60) & 0xEFFFFFFFu);
    }

    private void Link(BattleEffectTask task, int entry, int parts)
    {
        for (int index = 0; index < _piecePackets.Count; index++)
        {
            SpritePiecePacket p = _piecePackets[index];
            // Raw pieces are grey at the given scale. Otherwise each colour byte is divided by
            // 128, so 128 is full: a colour word of 0x404040 gives 0.5 per channel.
            Vector4 Colour(float scale, float alpha) => p.Raw
                ? new Vector4(scale, scale, scale, alpha)
                : new Vector4((p.Colour & 255u) / 128f * scale, (p.Colour >> 8 & 255u) / 128f * scale,
                    (p.Colour >> 16 & 255u) / 128f * scale, alpha);
            // Own pieces get their per-piece entry from `SpritePieces`; shadow pieces past `parts`
            // use the task's entry unchanged.
            int at = index >= parts ? entry : SpritePieces.Entry(task, entry, in p);
            // Corners and UVs stay in the packet's order; UVs are texel positions divided by the
            // 256-texel page.
            Vector2[] corners = [new(p.X0, p.Y0), new(p.X1, p.Y1), new(p.X2, p.Y2), new(p.X3, p.Y3)];
            Vector2[] uv =
            [
                new(p.U0 / 256f, p.V0 / 256f), new(p.U1 / 256f, p.V1 / 256f),
                new(p.U2 / 256f, p.V2 / 256f), new(p.U3 / 256f, p.V3 / 256f),
            ];
            // An opaque piece draws once with kind 0. A semi-transparent piece with rate 0 draws
            // once with kind 3.
            if (!p.SemiTransparent)
            {
                AddPolygon(at, PagePicture(p.Page, p.Clut, 0), corners, uv, Corners(Colour(1f, 1f)), "mix");
            }
            else if (p.Rate == 0)
            {
                AddPolygon(at, PagePicture(p.Page, p.Clut, 3), corners, uv, Corners(Colour(1f, 1f)), "mix");
            }
            else
            {
                // Other semi-transparent rates draw two quads: bit-15 texels with the rate's blend
                // (rate 3 at quarter colour), then the remaining texels opaque.
                string blend = Blended(1f, 1f, 1f, p.Rate).Blend;
                float scale = p.Rate == 3 ? 0.25f : 1f;
                AddPolygon(at, PagePicture(p.Page, p.Clut, 2), corners, uv, Corners(Colour(scale, 1f)), blend);
                AddPolygon(at, PagePicture(p.Page, p.Clut, 1), corners, uv, Corners(Colour(1f, 1f)), "mix");
            }
        }
    }

    /// <summary>
    /// Colour bytes 40–42 are divided by 255. Bit 1 of byte 43 enables semi-transparency: without
    /// it the look is opaque, and a negative rate becomes 0, the half mix.
    /// </summary>
    private static (Vector4 Colour, string Blend) FlatLook(BattleEffectTask task, int rate)
    {
        float red = task.U8(40) / 255f;
        float green = task.U8(41) / 255f;
        float blue = task.U8(42) / 255f;
        return Blended(red, green, blue, (task.U8(43) & 2) == 0 ? -1 : rate < 0 ? 0 : rate);
    }

    /// <summary>
    /// Flat primitives take their entry from the camera-space depth alone, with no bias.
    /// </summary>
    private static int FlatEntry(BattleEffectTask task, in GteMatrix view) =>
        BattleCamera.FlatEntry(PsxGte.RotTrans(in view, task.S16(2), task.S16(6), task.S16(10)).Item3);

    private bool PresentFlat(BattleEffectTask task, in GteMatrix frame)
    {
        // Only tasks on frame 0 draw flat primitives.
        if (task.Frame != 0)
        {
            return false;
        }
        int type = (int)(task.U32(64) >> 13) & 15;
        switch (task.DrawRoutine)
        {
            case 0:
                break;
            // A velocity line from the current position back along the velocity words at offsets
            // 12–20, scaled down by (value at 54) + 8 bits. Example: shift 8 with a velocity of
            // 0x1000 draws a tail 16 units long.
            case 0x800B5DF4u:
            {
                // Screen-space tasks (bit 24) project through `CameraSpace` instead of the camera
                // frame.
                GteMatrix view = (task.U32(60) & 0x1000000) != 0 ? CameraSpace : frame;
                int shift = task.U16(54) + 8;
                (int X, int Y) head = Screen(in view, task.S16(2), task.S16(6), task.S16(10));
                (int X, int Y) tail = Screen(in view,
                    (short)(task.S16(2) - (task.S32(12) >> shift)),
                    (short)(task.S16(6) - (task.S32(16) >> shift)),
                    (short)(task.S16(10) - (task.S32(20) >> shift)));
                // Rate comes from the top three bits of byte 60: 0 means opaque, otherwise (bits −
                // 1) & 3, so bits 2 give additive.
                int rate = task.U8(60) >> 5;
                AddLine(FlatEntry(task, in view), head, tail, FlatLook(task, rate == 0 ? -1 : rate - 1 & 3));
                return true;
            }
            // A line from the task to its parent; it throws when there is no parent.
            case 0x800B6004u:
            {
                BattleEffectTask parent = task.Parent ?? throw new InvalidOperationException(
                    $"Battle effect task {task.Name} draws a line to its parent (800b6004) and has none.");
                (int X, int Y) from = Screen(in frame, task.S16(2), task.S16(6), task.S16(10));
                (int X, int Y) to = Screen(in frame, parent.S16(2), parent.S16(6), parent.S16(10));
                int rate = task.U8(60) >> 5;
                AddLine(FlatEntry(task, in frame), from, to, FlatLook(task, rate == 0 ? -1 : rate - 1 & 3));
                return true;
            }
            // Any other draw routine returns false and is left to the module-drawing switch.
            default:
                return false;
        }
        // Type 8 is a single pixel. Its rate is bits 5–6 of the word at offset 60 used directly,
        // not decremented as for the lines.
        if (type == 8)
        {
            (int X, int Y) at = Screen(in frame, task.S16(2), task.S16(6), task.S16(10));
            AddRectangle(FlatEntry(task, in frame), at.X, at.Y, 1, 1,
                FlatLook(task, (int)(task.U32(60) >> 5) & 3));
            return true;
        }
        // Type 9 is a square. Its size is the screen x distance to a point offset by the value at
        // 54, made at least 1 and positive, then centred on the projected point.
        if (type == 9)
        {
            (int X, int Y) at = Screen(in frame, task.S16(2), task.S16(6), task.S16(10));
            int size = Screen(in frame, (short)(task.S16(2) + task.U16(54)), task.S16(6), task.S16(10)).X - at.X;
            if (size == 0)
            {
                size = 1;
            }
            if (size < 0)
            {
                size = -size;
            }
            AddRectangle(FlatEntry(task, in frame), at.X - size / 2, at.Y - size / 2, size, size,
                FlatLook(task, (int)(task.U32(60) >> 5) & 3));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Corners are ordered top-left, top-right, bottom-left, bottom-right to match `WholeUv`.
    /// </summary>
    private void AddRectangle(int entry, int x, int y, int width, int height, (Vector4 Colour, string Blend) look)
    {
        AddPolygon(entry, null,
            [new(x, y), new(x + width, y), new(x, y + height), new(x + width, y + height)],
            WholeUv, Corners(look.Colour), look.Blend);
    }

    /// <summary>
    /// Rasterises a line as axis-aligned 1-pixel runs. Example: (0,0)→(4,1) gives row keys
    /// 0,0,0,1,1 (0.5 rounds to even), so a 3-pixel run at y 0 and a 2-pixel run at y 1.
    /// </summary>
    private void AddLine(int entry, (int X, int Y) from, (int X, int Y) to, (Vector4 Colour, string Blend) look)
    {
        int dx = to.X - from.X;
        int dy = to.Y - from.Y;
        int steps = Math.Max(Math.Abs(dx), Math.Abs(dy));
        // A zero-length line still draws its one pixel.
        if (steps == 0)
        {
            AddRectangle(entry, from.X, from.Y, 1, 1, look);
            return;
        }
        bool major = Math.Abs(dx) >= Math.Abs(dy);
        // The row (or column) each step lands on, rounded from the exact slope; the run length is
        // measured along the major axis.
        int RunKey(int n) => major
            ? (int)MathF.Round(from.Y + (float)dy * n / steps)
            : (int)MathF.Round(from.X + (float)dx * n / steps);
        int runStart = 0;
        int runKey = RunKey(0);
        for (int step = 1; step <= steps + 1; step++)
        {
            // A sentinel key past the last step always differs, so the final run is emitted.
            int key = step <= steps ? RunKey(step) : int.MinValue;
            if (key == runKey)
            {
                continue;
            }
            // Run ends use integer division along the major axis, so runs tile the line without
            // gaps.
            int first = major ? from.X + dx * runStart / steps : from.Y + dy * runStart / steps;
            int last = major ? from.X + dx * (step - 1) / steps : from.Y + dy * (step - 1) / steps;
            int low = Math.Min(first, last);
            int length = Math.Abs(last - first) + 1;
            if (major)
            {
                AddRectangle(entry, low, runKey, length, 1, look);
            }
            else
            {
                AddRectangle(entry, runKey, low, 1, length, look);
            }
            runStart = step;
            runKey = key;
        }
    }

    /// <summary>
    /// A part record is 24 bytes. Byte 19 bit 0 means raw colour and bit 1 semi-transparency. Bytes
    /// 16–18 are colours over 128, capped at 2.0, and the rate is bits 5–6 of the page's low byte.
    /// </summary>
    private static (Vector4 Colour, string Blend) PartLook(byte[] p, int at)
    {
        bool raw = (p[at + 19] & 1) != 0;
        float red = raw ? 1f : Math.Min(2f, p[at + 16] / 128f);
        float green = raw ? 1f : Math.Min(2f, p[at + 17] / 128f);
        float blue = raw ? 1f : Math.Min(2f, p[at + 18] / 128f);
        return Blended(red, green, blue, (p[at + 19] & 2) == 0 ? -1 : p[at + 10] >> 5 & 3);
    }

    /// <summary>
    /// Same scaling as `PartLook`, but taken from the sprite's primitive look.
    /// </summary>
    private static (Vector4 Colour, string Blend) SpriteLookOf(BattleEffectTask sprite)
    {
        SpritePrimitiveLook look = SpritePrimitiveLook.Of(sprite);
        float red = look.Raw ? 1f : Math.Min(2f, look.Red / 128f);
        float green = look.Raw ? 1f : Math.Min(2f, look.Green / 128f);
        float blue = look.Raw ? 1f : Math.Min(2f, look.Blue / 128f);
        return Blended(red, green, blue, look.Rate);
    }

    private string? BuiltPartPicture(byte[] p, int n)
    {
        // In part record n, bytes 4–7 are u, v, width and height, and the 16-bit page and palette
        // sit at bytes 10 and 12.
        int at = n * 24;
        return PartPicture(p[at + 4], p[at + 5], p[at + 6], p[at + 7],
            p[at + 10] | p[at + 11] << 8, p[at + 12] | p[at + 13] << 8);
    }

    /// <summary>
    /// Fixed-point sine times amplitude, shifted down 12 bits and rounded toward zero. Example: a
    /// product of -1 becomes (-1 + 4095) &gt;&gt; 12 = 0, where a plain shift would give -1.
    /// </summary>
    private static int Shift(int phase, int amplitude)
    {
        int value = BattlingMath.Sin(phase) * amplitude;
        if (value < 0)
        {
            value += 4095;
        }
        return value >> 12;
    }

    /// <summary>
    /// Draws the sprite's first part as horizontal strips 4 rows tall, each edge displaced by a
    /// sine, so the picture ripples. A strip's top edge uses this row's shift and its bottom edge
    /// the previous one, so neighbouring strips join.
    /// </summary>
    private void PresentWave(BattleWaveDrawing wave, in GteMatrix frame)
    {
        BattleEffectTask sprite = wave.Sprite;
        byte[] parts = sprite.Parts;
        // Nothing draws until the sprite's parts are built and non-empty.
        if (sprite.Released || !sprite.PartsBuilt || sprite.PartCount == 0)
        {
            return;
        }
        int width = parts[6];
        int height = parts[7];
        int left = (short)(parts[0] | parts[1] << 8);
        int top = (short)(parts[2] | parts[3] << 8);
        string? picture = BuiltPartPicture(parts, 0);
        if (picture == null)
        {
            return;
        }
        int entry = ModuleEntry(sprite, in frame);
        if (!BattleCamera.EntryDrawn(entry))
        {
            return;
        }
        // Part coordinates are scaled by a shift from bits 8–12 of the word at offset 64, then by
        // the 12-bit factor at offset 44, so 4096 is 1.0. Example: x 10, shift 1, factor 2048
        // gives 10.
        int scaleShift = (int)(sprite.U32(64) >> 8) & 31;
        int scale = sprite.S16(44);
        (int X, int Y, int Z) centre = PsxGte.RotTrans(in frame, sprite.S16(2), sprite.S16(6), sprite.S16(10));
        // Identity rotation moved to the projected centre, so the strips stay flat to the screen.
        GteMatrix at = CameraSpace;
        at.TX = centre.X;
        at.TY = centre.Y;
        at.TZ = centre.Z;
        Vector2 Corner(int x, int y)
        {
            (int X, int Y) point = FieldProjection.RotTransPers(in at,
                ((short)((short)x << scaleShift) * scale >> 12, (short)((short)y << scaleShift) * scale >> 12, 0),
                512, Playback.Camera.GeomOffsetX, Playback.Camera.GeomOffsetY);
            return new Vector2(point.X, point.Y);
        }
        int Depth(int x, int y) => PsxGte.RotTrans(in at,
            (short)((short)x << scaleShift) * scale >> 12, (short)((short)y << scaleShift) * scale >> 12, 0).Item3;
        (Vector4 colour, string blend) = SpriteLookOf(sprite);
        int phase = wave.Phase;
        // Amplitude and phase step run in 8.8 fixed point so their per-strip growth can be
        // fractional. Example: amplitude 4 stepping by 128 reads 4, then 4, then 5.
        int amplitude = wave.Amplitude << 8;
        int phaseStep = wave.PhaseStep << 8;
        // The first strip's previous shift equals its own, so its top and bottom edges start
        // aligned.
        int previous = Shift(phase, wave.Amplitude);
        for (int row = top + height - 4; top < row; row -= 4)
        {
            int shift = Shift(phase, amplitude >> 8);
            int texel = height + row;
            int y = top + height + row;
            // A strip is drawn only when its 4 texel rows lie inside the picture and its lower
            // corners do not overflow the depth cue.
            if (texel >= 0 && texel + 4 <= height
                && !Playback.Camera.QuadDepthCueOverflow(Depth(left + previous, y + 4), Depth(left + width + previous, y + 4)))
            {
                float v0 = (float)texel / height;
                float v1 = (float)(texel + 4) / height;
                AddPolygon(entry, picture,
                    [Corner(left + shift, y), Corner(left + width + shift, y),
                        Corner(left + previous, y + 4), Corner(left + width + previous, y + 4)],
                    [new(0f, v0), new(1f, v0), new(0f, v1), new(1f, v1)],
                    Corners(colour), blend);
            }
            previous = shift;
            phase += phaseStep >> 8;
            phaseStep += wave.PhaseStepGrowth;
            amplitude += wave.AmplitudeStep;
        }
    }

    /// <summary>
    /// Each built part is drawn once per trail offset. Each quad's entry comes from its own four
    /// corner depths plus the bias at offset 48.
    /// </summary>
    private void PresentTrail(BattleTrailDrawing trail, in GteMatrix frame)
    {
        BattleEffectTask task = trail.Task;
        int count = task.PartCount;
        if (task.Released || !task.PartsBuilt || count == 0)
        {
            return;
        }
        byte[] parts = task.Parts;
        int scaleShift = (int)(task.U32(64) >> 8) & 31;
        short depthBias = task.S16(48);
        GteMatrix matrix = trail.Matrix(in frame);
        Span<int> depths = stackalloc int[4];
        foreach (int offset in trail.Offsets(BattleTrailDrawing.Width(parts, count)))
        {
            for (int part = 0; part < count; part++)
            {
                (short X, short Y)[]? corners = BattleTrailDrawing.PartCorners(parts, part, offset, scaleShift);
                if (corners == null)
                {
                    continue;
                }
                Vector2[] screen = new Vector2[4];
                for (int corner = 0; corner < 4; corner++)
                {
                    depths[corner] = PsxGte.RotTrans(in matrix, corners[corner].X, corners[corner].Y, 0).Item3;
                    screen[corner] = Point(Screen(in matrix, corners[corner].X, corners[corner].Y, 0));
                }
                // Per-quad ordering, so trail pieces at different depths sort among other drawings
                // individually.
                int entry = BattleCamera.QuadEntry(
                    BattleCamera.QuadOtz(depths[0], depths[1], depths[2], depths[3]), depthBias);
                // Quads whose lower corners overflow the depth cue, or whose entry is not drawn,
                // are skipped.
                if (Playback.Camera.QuadDepthCueOverflow(depths[2], depths[3]) || !BattleCamera.EntryDrawn(entry))
                {
                    continue;
                }
                string? picture = BuiltPartPicture(parts, part);
                if (picture == null)
                {
                    continue;
                }
                (Vector4 colour, string blend) = PartLook(parts, part * 24);
                // Part corners are reordered 0,1,3,2 against `WholeUv`'s corner order.
                AddPolygon(entry, picture, [screen[0], screen[1], screen[3], screen[2]], WholeUv,
                    Corners(colour), blend);
            }
        }
    }

    private void PresentStretch(BattleStretchDrawing stretch, in GteMatrix frame)
    {
        BattleEffectTask task = stretch.Task;
        int count = task.PartCount;
        if (task.Released || !task.PartsBuilt || count == 0)
        {
            return;
        }
        if ((task.U32(60) & 0x1000000) != 0)
        {
            throw new InvalidOperationException(
                $"Battle stretch on {task.Name}: 801fc508 draws a screen-space sprite (+3c bit 24) through its own matrix (80022038), which is not ported.");
        }
        int entry = ModuleEntry(task, in frame);
        if (!BattleCamera.EntryDrawn(entry))
        {
            return;
        }
        int scaleShift = (int)(task.U32(64) >> 8) & 31;
        int scale = task.S16(44);
        (int X, int Y, int Z) centre = PsxGte.RotTrans(in frame, task.S16(2), task.S16(6), task.S16(10));
        // A uniformly scaled matrix placed at the task's projected centre; part corners are
        // projected through it.
        var at = new GteMatrix((short)scale, 0, 0, 0, (short)scale, 0, 0, 0, (short)scale,
            centre.X, centre.Y, centre.Z);
        // The copies are computed from projected x positions over a 256-wide span; each copy
        // redraws every part.
        List<int> copies = stretch.Copies(task.Parts, count, (x, y) => Screen(in at, x, y, 0).X, 256);
        byte[] parts = task.Parts;
        // The stretch's vertical value is the signed upper half of its 32-bit field.
        int stretchY = (short)(stretch.Y >> 16);
        foreach (int copy in copies)
        {
            for (int part = 0; part < count; part++)
            {
                (int X, int Y)[] corners = BattleStretchDrawing.PartCorners(parts, part, copy, stretchY, scaleShift);
                string? picture = BuiltPartPicture(parts, part);
                if (picture == null)
                {
                    continue;
                }
                (Vector4 colour, string blend) = PartLook(parts, part * 24);
                AddPolygon(entry, picture,
                [
                    Point(Screen(in at, corners[0].X, corners[0].Y, 0)),
                    Point(Screen(in at, corners[1].X, corners[1].Y, 0)),
                    Point(Screen(in at, corners[2].X, corners[2].Y, 0)),
                    Point(Screen(in at, corners[3].X, corners[3].Y, 0)),
                ], WholeUv, Corners(colour), blend);
            }
        }
    }

    private void PresentRibbon(BattleRibbonDrawing ribbon, in GteMatrix frame)
    {
        // Maps swatch VRAM coordinates to UVs over the 8×8 swatch: x 192–200 and y 240–248 span 0
        // to 1.
        static Vector2 Uv(int x, int y) => new((x - 192) / 8f, (y - 240) / 8f);

        BattleEffectTask owner = ribbon.Owner;
        if (owner.Released)
        {
            return;
        }
        // The spline weights are read from the overlay tables on first use and kept.
        int[] weights = _splineWeights ??= new BattleOverlayTables(_disc).SplineWeights();
        BattlingArctangent arctangent = Playback.Vm.Arctangent ?? throw new InvalidOperationException(
            "The battle ribbon draws with the effect interpreter's arctangent table, which it has not set up.");
        string swatch = Swatch();
        int ownerEntry = SpriteEntryOf(owner, in frame);
        (int X, int Y, int Z) centre = PsxGte.RotTrans(in frame, owner.S16(2), owner.S16(6), owner.S16(10));
        GteMatrix view = CameraSpace;
        view.TX = centre.X;
        view.TY = centre.Y;
        view.TZ = centre.Z;
        // The ribbon's five drawn points form a flat curve (z 0) around the owner's centre, drawn
        // screen-aligned through `CameraSpace`.
        var points = new (short, short, short)[5];
        for (int index = 0; index < 5; index++)
        {
            points[index] = ((short)ribbon.Drawn[index].Item1, (short)ribbon.Drawn[index].Item2, 0);
        }
        ((int X, int Y), (int X, int Y))? previous = null;
        int drawn = 0;
        foreach (((int X, int Y, int Z) from, (int X, int Y, int Z) to) in BattleSpline.Segments(weights, points))
        {
            // Zero-length segments are skipped without counting, so the per-segment entries and
            // textures stay aligned to the drawn quads.
            if (from == to)
            {
                continue;
            }
            // Every 8 drawn segments read the next operand byte to adjust the entry from the
            // owner's.
            int entry = BattleRibbonDrawing.Entry(ownerEntry, ribbon.OperandByte(drawn >> 3));
            if (!BattleCamera.EntryDrawn(entry))
            {
                continue;
            }
            (int X, int Y) start = Screen(in view, (short)from.X, (short)from.Y, (short)from.Z);
            (int X, int Y) end = Screen(in view, (short)to.X, (short)to.Y, (short)to.Z);
            // The previous quad's far edge is passed in so consecutive quads can share an edge.
            var quad = BattleRibbonDrawing.Quad(arctangent, start, end, ribbon.Width, previous);
            var texture = BattleRibbonDrawing.Texture(drawn, ribbon.SemiTransparency);
            AddPolygon(entry, swatch,
                [Point(quad.Item1), Point(quad.Item2), Point(quad.Item3), Point(quad.Item4)],
                [Uv(texture.Item1, texture.Item3), Uv(texture.Item2, texture.Item3),
                    Uv(texture.Item1, texture.Item4), Uv(texture.Item2, texture.Item4)],
                Corners(Vector4.One), "mix");
            // Remembers this quad's last two corners for the next segment.
            previous = (quad.Item3, quad.Item4);
            drawn++;
        }
    }

    private void PresentShatter(BattleShatterDrawing shatter, in GteMatrix frame)
    {
        // Primitives are decoded once per model buffer and offset; the first TMD object is used.
        if (!_shatterPrimitives.TryGetValue((shatter.Model, shatter.ModelAt), out TmdPrimitive[]? primitives))
        {
            _shatterPrimitives[(shatter.Model, shatter.ModelAt)] = primitives =
                PsxTmd.Decode(shatter.Model, shatter.ModelAt)[0].Primitives;
        }
        // Rate from the three bits at bit 5 of the source's word at 60: 0 means unspecified (-1),
        // otherwise (bits − 1) & 3.
        int bits = (int)(shatter.Source.U32(60) >> 5) & 7;
        int rate = bits == 0 ? -1 : bits - 1 & 3;
        for (int fragment = 0; fragment < shatter.Count; fragment++)
        {
            // Fragment n draws primitive n, so the count must not exceed the model's primitive
            // count.
            TmdPrimitive primitive = primitives[fragment];
            GteMatrix matrix = shatter.FragmentMatrix(in frame, fragment);
            (int X, int Y, int Z)[] corners = shatter.FragmentCorners(fragment);
            Vector2[] screen = new Vector2[corners.Length];
            for (int corner = 0; corner < corners.Length; corner++)
            {
                screen[corner] = Point(Screen(in matrix, corners[corner].X, corners[corner].Y, corners[corner].Z));
            }
            (string? texture, Vector2[] uv, Vector4[] colours, string blend) = ShatterLook(primitive,
                shatter.Colours.AsSpan(fragment * 12, 12), screen.Length, rate);
            // All shatter fragments file at entry 0.
            AddPolygon(0, texture, screen, uv, colours, blend);
        }
    }

    private (string? Texture, Vector2[] Uv, Vector4[] Colours, string Blend) ShatterLook(
        TmdPrimitive p, ReadOnlySpan<byte> packet, int corners, int rate)
    {
        Vector2[] uv = new Vector2[corners];
        Vector4[] colours = new Vector4[corners];
        string? texture = null;
        // Mode bit 2 is textured, bit 0 unlit (only for textured primitives), bit 1
        // semi-transparent.
        bool textured = (p.Mode & 4) != 0;
        if (textured)
        {
            // The texture is cut to the bounding box of the corner UVs. Example: (10,20), (40,20),
            // (10,50) give a 31×31 cut, and corner (40,20) maps to (30/31, 0).
            int minU = 255, minV = 255, maxU = 0, maxV = 0;
            for (int corner = 0; corner < corners; corner++)
            {
                minU = Math.Min(minU, (int)p.Uv[corner * 2]);
                minV = Math.Min(minV, (int)p.Uv[corner * 2 + 1]);
                maxU = Math.Max(maxU, (int)p.Uv[corner * 2]);
                maxV = Math.Max(maxV, (int)p.Uv[corner * 2 + 1]);
            }
            int width = maxU - minU + 1;
            int height = maxV - minV + 1;
            texture = PartPicture(minU, minV, width, height, p.TexturePage, p.Clut);
            for (int corner = 0; corner < corners; corner++)
            {
                uv[corner] = new Vector2((float)(p.Uv[corner * 2] - minU) / width,
                    (float)(p.Uv[corner * 2 + 1] - minV) / height);
            }
        }
        for (int corner = 0; corner < corners; corner++)
        {
            // Unlit textured corners draw at neutral white. Other corners use the packet colour,
            // over 128 when textured (128 is neutral) and over 255 when flat.
            if (textured && (p.Mode & 1) != 0)
            {
                colours[corner] = Vector4.One;
            }
            else
            {
                int at = corner * 3;
                float unit = textured ? 128f : 255f;
                colours[corner] = new Vector4(packet[at] / unit, packet[at + 1] / unit, packet[at + 2] / unit, 1f);
            }
        }
        string blend = "mix";
        if ((p.Mode & 2) != 0)
        {
            // An explicit rate wins; otherwise bits 5–6 of the texture page supply it. Rate 3
            // quarters the colour and adds, and rate 0 or anything else becomes a half-alpha mix.
            switch (rate >= 0 ? rate : p.TexturePage >> 5 & 3)
            {
                case 1:
                    blend = "add";
                    break;
                case 2:
                    blend = "subtract";
                    break;
                case 3:
                    blend = "add";
                    for (int corner = 0; corner < corners; corner++)
                    {
                        colours[corner] = new Vector4(colours[corner].X * 0.25f, colours[corner].Y * 0.25f,
                            colours[corner].Z * 0.25f, 1f);
                    }
                    break;
                default:
                    for (int corner = 0; corner < corners; corner++)
                    {
                        colours[corner].W = 0.5f;
                    }
                    break;
            }
        }
        return (texture, uv, colours, blend);
    }

    /// <summary>
    /// Name labels 1–7 are shown or hidden on request; other labels and action kinds are ignored,
    /// as is everything when the HUD has no labels.
    /// </summary>
    private void OnBattleInterface(BattleAction action)
    {
        BattleHudLabels? labels = _hud.Labels;
        if (labels == null)
        {
            return;
        }
        switch (action.Kind)
        {
            case BattleActionKind.ShowName:
                if (action.Label is >= 1 and < 8)
                {
                    labels.Show(action.Label);
                }
                break;
            case BattleActionKind.HideName:
                if (action.Label is >= 1 and < 8)
                {
                    labels.Hide(action.Label);
                }
                break;
        }
    }

    /// <summary>
    /// Converts a task's 16.16 position into renderer world space.
    /// </summary>
    private Vector3 WorldPlace(BattleEffectTask task)
    {
        static float R(short m) => m / 4096f;
        float x = task.S32(0) / 65536f;
        float y = task.S32(4) / 65536f;
        float z = task.S32(8) / 65536f;
        // A screen-space position (bit 24) is taken back into world space: the view translation
        // and shake are subtracted, then multiplied by the transposed view rotation, which inverts
        // it.
        if ((task.U32(60) & 0x1000000) != 0)
        {
            BattleCamera camera = Playback.Camera;
            GteMatrix view = camera.View();
            BattlePoint shake = camera.ShakeOffset;
            float rx = x - view.TX - shake.X;
            float ry = y - view.TY - shake.Y;
            float rz = z - view.TZ - shake.Z;
            float wx = R(view.M11) * rx + R(view.M21) * ry + R(view.M31) * rz;
            float wy = R(view.M12) * rx + R(view.M22) * ry + R(view.M32) * rz;
            float wz = R(view.M13) * rx + R(view.M23) * ry + R(view.M33) * rz;
            x = wx;
            y = wy;
            z = wz;
        }
        // World units are divided by 64 with Y negated, matching the camera and gear conversions.
        return new Vector3(x / 64f, -y / 64f, z / 64f);
    }

    private void PresentArena()
    {
        // The arena's battle effects: the VM hides the placed models and layers,
        // and sets the clear colour and tint the arena draws with.
        BattleEffectVm vm = Playback.Vm;
        // Actors and layers are switched only when the VM's hidden flag changes; every arena
        // object and layer follows it.
        if (vm.ArenaHidden != _arenaShownHidden)
        {
            _arenaShownHidden = vm.ArenaHidden;
            foreach (ArenaObject instance in _arena.Objects)
            {
                _mount.Field.SetActorVisible(instance.Id.ToString(CultureInfo.InvariantCulture),
                    !vm.ArenaHidden);
            }
            for (int layer = 0; layer < _arena.Layers.Count; layer++)
            {
                _mount.Field.SetBackgroundLayerEnabled(
                    PortableFieldDiscDocument.ArenaLayerResource(layer), !vm.ArenaHidden);
            }
        }
        Rgba32 clear = ClearColour(vm.Clear);
        // The background is pushed only when the resolved colour changes.
        if (clear != _shownClear)
        {
            _mount.Field.SetScreenBackground(clear);
            _shownClear = clear;
        }
        PresentArenaTint(vm);
    }

    /// <summary>
    /// The arena's colour tint: the VM's live slot set through the renderer's own tint.
    /// Target 3 tints objects, 4 the geometry; anything else leaves the arena untinted.
    /// </summary>
    private void PresentArenaTint(BattleEffectVm vm)
    {
        PortableGeometryTintTarget? target = null;
        int order = 0;
        PortableGeometryTintOffset? offset = null;
        (bool Configured, int Target, int Order, int R, int G, int B) slot =
            vm.ArenaTint?.Slot ?? default;
        if (vm.ArenaTint is { } && slot.Configured && slot.Target <= 4)
        {
            // Weight is 32 minus the slot's order, capped so it cannot go negative: order 8 gives
            // 24, and order 40 gives 0.
            order = 32 - Math.Min(32, slot.Order);
            // Both fade the arena's own colours; the offset's base, the target itself, tells them
            // apart.
            target = slot.Target switch
            {
                3 or 4 => PortableGeometryTintTarget.Own,
                _ => null,
            };
            // Configured slots with targets 0–2 get an offset but no target, so `SetGeometryTint`
            // below uses the full weight 32.
            offset = TintOffset(slot);
        }
        // Nothing is sent to the renderer while target, weight and offset all match what was last
        // pushed.
        if (target == _shownTint.Target && order == _shownTint.Order && offset == _shownTint.Offset)
        {
            return;
        }
        if (!_tintPrepared)
        {
            if (!_mount.Field.PrepareGeometryTint(_arenaModelCount))
            {
                throw new InvalidOperationException(
                    "Cannot prepare the arena tint.");
            }
            _tintPrepared = true;
        }
        if (!_mount.Field.SetGeometryTintOffset(offset))
        {
            throw new InvalidOperationException(
                $"Cannot set the arena tint target ({offset}).");
        }
        // An untinted arena shows its colours whole, at weight 32.
        if (!_mount.Field.SetGeometryTint(
                target is null ? 32 : order, 0, PortableGeometryTintTarget.Own, 32))
        {
            throw new InvalidOperationException(
                $"Cannot tint the arena ({target} {order}).");
        }
        // Recorded only after every renderer call succeeded; a refused call throws first.
        _shownTint = (target, order, offset);
    }

    /// <summary>
    /// The tint slot's colour offset, each channel a signed byte shifted up three bits.
    /// </summary>
    private static PortableGeometryTintOffset TintOffset((bool Configured, int Target, int Order,
        int Red, int Green, int Blue) slot) => new(Math.Min(slot.Target, 4),
            (sbyte)slot.Red << 3, (sbyte)slot.Green << 3,
            (sbyte)slot.Blue << 3, Unit: 255, Ceiling: 255);

    /// <summary>
    /// The backdrop the battle effect VM prepared: a source colour retinted by the
    /// slot, the arena's own black, or the requested colour.
    /// </summary>
    private static Rgba32 ClearColour(BattleClearColour clear)
    {
        // A sourced clear colour resolves its source recursively, then applies the slot's offset
        // at weight min(32, order). Unlike the arena tint, the weight is not inverted.
        if (clear.Source is { } source)
        {
            Rgba32 red = ClearColour(source);
            (bool configured, int target, int order, _, _, _) = clear.Tint;
            if (!configured || target > 4)
            {
                return red;
            }
            return TintOffset(clear.Tint).Apply(red, Math.Min(32, order));
        }
        return clear.IsArena
            ? new Rgba32(0, 0, 0, 255)
            : new Rgba32((byte)clear.Red, (byte)clear.Green, (byte)clear.Blue, 255);
    }

    private void InitBattleDialogue(BramezoDisc disc, IScreenOverlay overlay, int aField, int formation)
    {
        // Dialogue resources come from the disc: the battle overlay, kernel names, window packets
        // and text speed.
        _fieldOverlay = BramezoDisc.Unpack(disc.DirectoryFile(0, 14));
        _kernelNames = BramezoNames.Load(disc);
        _windowPackets = new FieldWindowPackets(_fieldOverlay);
        _dialogueWindows.SpeedOverride = FieldTextWindow.ReadSpeedOverride(disc.Executable());
        BramezoFont font = BramezoFont.Load(disc);
        byte[] text = BramezoDisc.Unpack(disc.DirectoryFile(1, 5));
        // Entry 27 of the split text file holds the name-code table used to encode character names
        // in messages.
        var nameCodes = new BramezoNameCodes(ResourceContainer.Split(text, 1, 255, true)[27], font.Lead);
        _textSource = new FieldTextSource(font, text,
            slot => nameCodes.EncodeDialogueName(ResolveBattleCharacterName(slot)),
            _world.PartyIdentity, FieldTextSource.ButtonMap(disc.Executable()), LabelRaster.Fallback(disc));
        FieldSharedResources shared = FieldSharedResources.For(disc);
        // Shared field resources and the text palette go into the dialogue's own VRAM, whose
        // writes reach only the dialogue presenter and never invalidate the battle's live
        // pictures.
        FieldVram.UploadShared(_dialogueVram, shared.SharedBundle, shared.Placements);
        FieldWindowPackets.UploadTextPalette(_dialogueVram, disc.Executable());
        _dialoguePresenter = new PortableMenuFramePresenter(overlay,
            $"battle_dlg_{aField}_{formation}", order: 35) { Vram = _dialogueVram };
        _dialogueVram.Written += _dialogueWrites.Record;
    }

    private string ResolveBattleCharacterName(int slot) => _world.Names.ResolveCharacter(slot, _kernelNames);

    private void PresentBattleDialogue()
    {
        _dialogueFrame.Clear();
        // Windows advance with this frame's pressed and held buttons; the callback passed in does
        // nothing.
        _dialogueWindows.Frame(_pressedPad, _heldPad, _textSource!, (_, _) => { }, 8,
            _windowPackets, _dialogueFrame);
        // Window uploads are written before the flush, so the presenter receives them in the same
        // frame as the packets that sample them.
        foreach ((int x, int y, int width, int height, ushort[] words) in _dialogueFrame.Uploads)
        {
            _dialogueVram.Write(x, y, width, height, words);
        }
        _dialogueWrites.Flush(_dialoguePresenter!);
        _dialoguePresenter!.Present(_dialogueFrame.Drawn());
    }

    private int EventSetIdentifier(bool resident)
    {
        // Resident sounds use the sound system's battle set; other event sounds need the
        // registered event set, and asking before registration throws.
        if (resident)
        {
            return _sound!.BattleSetIdentifier;
        }
        if (_eventSet.State == 0)
        {
            throw new InvalidOperationException(
                "Battle event sound with bank 0 before the event's set was registered (801e55dc).");
        }
        return _eventSet.Identifier;
    }

    private void RegisterEventSet(byte[] seds)
    {
        if (_sound == null)
        {
            return;
        }
        // The file must begin with the four bytes "seds", or registration throws.
        if (seds.Length < 4 || !seds.AsSpan(0, 4).SequenceEqual("seds"u8))
        {
            throw new InvalidOperationException(
                "The battle event's sound set (directory 0x20 file 4) is not a seds set.");
        }
        _eventSet = _sound.RegisterSet(seds);
    }

    private void ReleaseEventSet()
    {
        // Does nothing when no set is registered; resetting `_eventSet` makes repeated calls from
        // `FinishBattle` and `Dispose` harmless.
        if (_eventSet.State == 0 || _sound == null)
        {
            return;
        }
        _sound.StopSetSounds(_eventSet.State);
        _sound.UnregisterSet(_eventSet.State);
        _eventSet = default;
    }

    /// <summary>
    /// Actor name per body slot, generation and bone. Example: slot 4, generation 2, bone 7 gives
    /// "gear_4_2_b7".
    /// </summary>
    private static string BoneId(int slot, int generation, int bone) => $"gear_{slot}_{generation}_b{bone}";

    /// <summary>
    /// Loads a rig's bone models once, cached by rig reference, and returns one renderer model
    /// index per bone, or -1 for bones without a model.
    /// </summary>
    private int[] RigModels(GearRigData rig)
    {
        if (_rigModels.TryGetValue(rig, out int[]? models))
        {
            return models;
        }
        (PortableModel?[] built, Dictionary<string, RasterImage> textures) =
            PortableFieldDiscDocument.BuildGearModels(rig, $"rig{_rigModels.Count}_");
        var loading = new List<PortableModel>();
        models = new int[built.Length];
        int first = _mount.Field.LoadedModels;
        for (int bone = 0; bone < built.Length; bone++)
        {
            PortableModel? model = built[bone];
            if (model == null)
            {
                models[bone] = -1;
            }
            else
            {
                // Indices are predicted as the current model count plus the load position, then
                // checked after the batch load. Example: 40 loaded, bones [model, none, model]
                // gives [40, -1, 41].
                models[bone] = first + loading.Count;
                loading.Add(model);
            }
        }
        if (loading.Count > 0 && !_mount.Field.LoadModels(loading, textures))
        {
            throw new InvalidOperationException($"Gear rig {rig.Resource}: its bone models did not load.");
        }
        // A load that adds a different number of models than requested throws, because every
        // predicted index would be wrong.
        if (_mount.Field.LoadedModels != first + loading.Count)
        {
            throw new InvalidOperationException(
                $"Gear rig {rig.Resource}: {loading.Count} bone models loaded as {_mount.Field.LoadedModels - first}.");
        }
        _rigModels[rig] = models;
        return models;
    }

    /// <summary>
    /// Hides the current generation's bone actors; they stay loaded but are never shown again,
    /// since `ShowBody` moves to a new generation.
    /// </summary>
    private void HideBody(int slot)
    {
        for (int bone = 0; bone < _bodyBones[slot]; bone++)
        {
            string id = BoneId(slot, _bodyGeneration[slot], bone);
            if (_mount.Field.HasActor(id))
            {
                _mount.Field.SetActorVisible(id, false);
            }
        }
        _bodyRigs[slot] = null;
    }

    private void ShowBody(int slot, GearRigData rig)
    {
        HideBody(slot);
        int[] models = RigModels(rig);
        // A new generation gives fresh actor names, so a slot switching rigs never reuses actors
        // built on another rig's models.
        int generation = ++_bodyGeneration[slot];
        for (int bone = 0; bone < models.Length; bone++)
        {
            if (models[bone] >= 0)
            {
                _mount.Field.AddActor(BoneId(slot, generation, bone), models[bone], Vector3.Zero, null);
            }
        }
        _bodyBones[slot] = models.Length;
        _bodyRigs[slot] = rig;
    }

    /// <summary>
    /// Shows, replaces or hides each slot's body to match its controller's rig, then poses any that
    /// are shown.
    /// </summary>
    private void SyncGears()
    {
        BattleGears? gears = Playback.Gears;
        if (gears == null)
        {
            return;
        }
        for (int slot = 0; slot < GearBodySlots; slot++)
        {
            GearController? controller = gears.Controllers[slot];
            // A slot without a controller counts as having no rig, even if a rig is stored for it.
            GearRigData? rig = controller == null ? null : gears.Rigs[slot];
            if (rig == null)
            {
                if (_bodyRigs[slot] != null)
                {
                    HideBody(slot);
                }
                continue;
            }
            if (rig != _bodyRigs[slot])
            {
                ShowBody(slot, rig);
            }
            PoseBody(slot, controller!, rig);
        }
    }

    private void PoseBody(int slot, GearController controller, GearRigData rig)
    {
        GearSkeleton skeleton = controller.Skeleton;
        // Joint 0 is the root and joint n holds bone n − 1, so at most bones + 1 joints are posed,
        // limited by the skeleton's joint count.
        int count = Math.Min(rig.Bones.Length + 1, skeleton.Count);
        // The shared matrix scratch only grows, so later bodies never need a fresh allocation.
        if (_boneWorld.Length < count)
        {
            _boneWorld = new Matrix4x4[count];
        }
        Matrix4x4[] world = _boneWorld;
        BattlingMatrix root = skeleton.Matrix(0, 12);
        // The root uses the 12-bit rotation matrix at offset 12 and its translation at offsets
        // 92–100, converted like world positions.
        world[0] = GteRootMatrix(root.M00, root.M01, root.M02, root.M10, root.M11, root.M12,
            root.M20, root.M21, root.M22,
            skeleton.S32(0, 92) / 64f, -skeleton.S32(0, 96) / 64f, skeleton.S32(0, 100) / 64f);
        for (int joint = 1; joint < count; joint++)
        {
            int bone = joint - 1;
            Quaternion rotation = BoneRotation(skeleton.S16(joint, 84), skeleton.S16(joint, 86), skeleton.S16(joint, 88));
            var translation = new Vector3(skeleton.S32(joint, 92) / 64f, -skeleton.S32(joint, 96) / 64f,
                skeleton.S32(joint, 100) / 64f);
            // Local transform is scale (12-bit, 4096 = 1.0), then rotation, then translation, in
            // System.Numerics' row-vector order.
            Matrix4x4 local = Matrix4x4.CreateScale(new Vector3(skeleton.S16(joint, 76) / 4096f,
                    skeleton.S16(joint, 78) / 4096f, skeleton.S16(joint, 80) / 4096f))
                * Matrix4x4.CreateFromQuaternion(rotation)
                * Matrix4x4.CreateTranslation(translation);
            // Parents must come earlier in the bone list; a bone before its parent throws. A
            // negative parent hangs off the root.
            int parent = rig.Bones[bone].Parent;
            if (parent >= bone)
            {
                throw new InvalidOperationException(
                    $"Gear rig {rig.Resource}: bone {bone} is posed before its parent {parent}.");
            }
            world[joint] = local * world[parent < 0 ? 0 : parent + 1];
            string id = BoneId(slot, _bodyGeneration[slot], bone);
            // World matrices are computed for every joint, but only bones with an actor are shown
            // and placed.
            if (!_mount.Field.HasActor(id))
            {
                continue;
            }
            // Byte 7 of each joint decides visibility.
            bool visible = skeleton.U8(joint, 7) != 0;
            _mount.Field.SetActorVisible(id, visible);
            if (visible)
            {
                Matrix4x4 m = world[joint];
                // The renderer takes the basis without translation; the translation row is passed
                // separately.
                var basis = new Matrix4x4(m.M11, m.M12, m.M13, 0f, m.M21, m.M22, m.M23, 0f,
                    m.M31, m.M32, m.M33, 0f, 0f, 0f, 0f, 1f);
                _mount.Field.SetActorBasisTransform(id, new Vector3(m.M41, m.M42, m.M43), basis);
            }
        }
    }

    /// <summary>
    /// Divides 12-bit entries by 4096 and transposes into System.Numerics layout. Entries that mix
    /// Y with another axis are negated, matching the Y flip of positions.
    /// </summary>
    private static Matrix4x4 GteRootMatrix(int m00, int m01, int m02, int m10, int m11, int m12,
        int m20, int m21, int m22, float tx, float ty, float tz) =>
        new(m00 / 4096f, -m10 / 4096f, m20 / 4096f, 0f,
            -m01 / 4096f, m11 / 4096f, -m21 / 4096f, 0f,
            m02 / 4096f, -m12 / 4096f, m22 / 4096f, 0f,
            tx, ty, tz, 1f);

    /// <summary>
    /// Takes sine and cosine of each half angle, so 4096 units make a full turn; 1024 is a quarter
    /// turn. X and z angles are negated for the Y-flipped space.
    /// </summary>
    private static Quaternion BoneRotation(int x, int y, int z)
    {
        double ax = -x * Math.Tau / 8192d;
        double ay = y * Math.Tau / 8192d;
        double az = -z * Math.Tau / 8192d;
        double sx = Math.Sin(ax), sy = Math.Sin(ay), sz = Math.Sin(az);
        double cx = Math.Cos(ax), cy = Math.Cos(ay), cz = Math.Cos(az);
        return new Quaternion(
            (float)(sx * cy * cz + cx * sy * sz),
            (float)(cx * sy * cz - sx * cy * sz),
            (float)(cx * cy * sz + sx * sy * cz),
            (float)(cx * cy * cz - sx * sy * sz));
    }

    /// <summary>
    /// The formation's enemy-name table comes off the disc once.
    /// </summary>
    private void InitBattleHudExtras(BramezoDisc disc)
    {
        try
        {
            // The enemy set's header file sits at index enemySet × 2. The 16-bit value at offset
            // 48 gives the start of the name table, and everything from there on is kept.
            byte[] header = disc.DirectoryFile(13, _enemySet * 2);
            if (header.Length >= 50)
            {
                int offset = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(48));
                if ((uint)offset < (uint)header.Length)
                {
                    _enemyNames = header.AsSpan(offset).ToArray();
                }
            }
        }
        catch
        {
            // Any failure reading the header leaves the name table empty, so enemy names are
            // skipped rather than stopping the battle.
            _enemyNames = [];
        }
    }

    /// <summary>Loaded on first use.</summary>
    private BattleBank GetBattleBank() => _battleBank ??= new BattleBank(_disc);

    /// <summary>
    /// HUD subsystems are synced in a fixed order before the HUD draws: enemy name, cockpit, target
    /// arrows, lists.
    /// </summary>
    private void SyncHudSubsystems(BattleState state, int hudMode)
    {
        SyncEnemyName(state);
        SyncCockpit(state);
        SyncTargetArrows(state);
        SyncLists(state, hudMode);
    }

    // The acting slot's name window, when it is an enemy; uploaded once per turn slot.
    private void SyncEnemyName(BattleState state)
    {
        if (_hud.Labels == null) return;
        int slot = state.Cycle.Slot;
        // Applies only to an active, filled enemy slot (3–10).
        if (slot >= 3 && slot < 11
            && state.Cycle.Stage == TurnStage.Active && state[slot].Filled)
        {
            // Looked up once per change of acting slot; when no text is found the slot is still
            // recorded, so the lookup is not retried that turn.
            if (_enemyNameTurnSlot != slot)
            {
                _enemyNameTurnSlot = slot;
                if (_enemyNames.Length != 0)
                {
                    byte[]? text = BattleInterfaceSource.Entry(
                        _enemyNames, state[slot].EnemyType, 0xfe);
                    if (text is { Length: > 0 })
                    {
                        _hud.Labels.EnemyName(text);
                        return;
                    }
                }
            }
        }
        else if (_enemyNameTurnSlot >= 0)
        {
            // Leaving an enemy turn hides every label once and resets, so the next enemy turn
            // uploads its name again.
            _enemyNameTurnSlot = -1;
            _hud.Labels.HideAll();
        }
    }

    private void SyncCockpit(BattleState state)
    {
        GearCockpit.Flags(Encounter,
            out bool opened, out bool closing, out int mountedSlot);
        // Only a filled, mounted party slot (0–2) gets the cockpit.
        if (mountedSlot >= 0 && mountedSlot < 3
            && state[mountedSlot].Filled && state[mountedSlot].Mounted)
        {
            BattleParticipant participant = state[mountedSlot];
            CharacterState character = participant.Character;
            GearState gear = character.Gear;
            // The panel is latched once per mounted slot; clearing the flag when unmounted forces
            // a fresh latch on the next mount.
            if (_cockpitTurnSlot != mountedSlot || !_cockpitTurnMounted)
            {
                _cockpitTurnSlot = mountedSlot;
                _cockpitTurnMounted = true;
                // A panel is built only when the character id is not 7, gear max HP is at least
                // 10, and both latching and building succeed. Otherwise the cockpit keeps whatever
                // panel it had.
                if (character.Id != 7
                    && gear.MaxHp >= 10
                    && GearCommandPanel.Latch(out GearPanelValues values, mountedSlot,
                        gear.Status7c, gear.Status80, (int)gear.Fuel, (int)gear.MaxFuel,
                        gear.EngineId, gear.EngineScale, powerTrait0: 0, powerTrait2: 0,
                        character.Id, gear.EngineResponse, gear.WeightPenalty,
                        (uint)gear.Hp, (uint)gear.MaxHp, participant.HyperGauge,
                        _world.AdvancedDeathblows, character.Level,
                        gear.Id, participant.AttackLevel)
                    && GearCommandPanel.TryBuild(values, out GearCommandPanel panel))
                {
                    _hud.Cockpit.BeginTurn(panel);
                }
            }
            // Opened and closing flags and fuel are refreshed every frame, with max fuel at least
            // 1.
            _hud.Cockpit.Set(opened, closing, gear.Fuel, Math.Max(1, gear.MaxFuel));
            return;
        }
        _cockpitTurnSlot = -1;
        _cockpitTurnMounted = false;
        _hud.Cockpit.Set(shown: false, decorated: false, fuel: 0, maxFuel: 1);
    }

    private void SyncTargetArrows(BattleState state)
    {
        int mask = Encounter.MarkerMask;
        // Arrows are wanted while the player can act with marked slots, either on the attack page
        // before the formation is committed or while targeting.
        bool wanted = Encounter.PlayerCanAct && mask != 0
            && ((state.Controls.AttackPage && !state.FormationCommitted)
                || state.Selection.Stage == BattleSelectionStage.Targeting);
        if (!wanted)
        {
            if (_arrowsBuilt) { _hud.Arrows.Enable(false); _arrowsBuilt = false; }
            return;
        }
        // The arrows are built into the HUD buffer the first time they are wanted, and only
        // re-enabled afterwards.
        if (!_arrowsBuilt) { _hud.Arrows.Build(_hud.Buffer); _arrowsBuilt = true; }
        else _hud.Arrows.Enable(true);
        // While targeting, the selection's target is highlighted; otherwise the state's selected
        // target is.
        int highlighted = state.Selection.Stage == BattleSelectionStage.Targeting
            ? state.Selection.Target
            : state.SelectedTarget;
        GteMatrix view = Playback.Camera.View();
        bool any = false;
        // Right, down, left and up of the highlighted target on screen.
        Span<bool> mirrored = [false, false, false, false];
        if ((uint)highlighted < 11
            && TryProjectSlot(highlighted, view, out int hx, out int hy))
        {
            // Other slots that count: the ability's targets while targeting, otherwise every enemy
            // slot the player may target.
            int valid = state.Selection.Stage == BattleSelectionStage.Targeting
                ? state.AbilityTargets.Mask
                : ValidEnemyMask(state);
            for (int slot = 0; slot < 11; slot++)
            {
                if (slot == highlighted || (valid & (1 << slot)) == 0
                    || !TryProjectSlot(slot, view, out int sx, out int sy))
                {
                    continue;
                }
                any = true;
                int dx = sx - hx, dy = sy - hy;
                // Each arrow lights when some other valid target lies more than 4 pixels that way.
                // Example: highlighted at (160,100), another at (200,102), gives only the right
                // arrow.
                if (dx > 4) mirrored[0] = true;
                if (dy > 4) mirrored[1] = true;
                if (dx < -4) mirrored[2] = true;
                if (dy < -4) mirrored[3] = true;
            }
        }
        // Other targets all within a few pixels still show the horizontal pair.
        if (any && !mirrored[0] && !mirrored[1] && !mirrored[2] && !mirrored[3])
        {
            mirrored[0] = true;
            mirrored[2] = true;
        }
        for (int direction = 0; direction < 4; direction++)
        {
            _hud.Arrows.Show(direction, mirrored[direction]);
        }
    }

    /// <summary>
    /// Bits 3–10 for each enemy slot the encounter lets the player target.
    /// </summary>
    private int ValidEnemyMask(BattleState state)
    {
        int mask = 0;
        for (int slot = 3; slot < 11; slot++)
        {
            if (Encounter.IsPlayerTarget(slot))
            {
                mask |= 1 << slot;
            }
        }
        return mask;
    }

    /// <summary>
    /// Projects a slot's camera subject with the fixed screen centre (160, 112); the result counts
    /// only when the point lies in front of the camera.
    /// </summary>
    private bool TryProjectSlot(int slot, GteMatrix cam, out int sx, out int sy)
    {
        sx = 160;
        sy = 112;
        if ((uint)slot >= 11)
        {
            return false;
        }
        // Subjects are refreshed on every call, so each slot reads its current position.
        Playback.CameraSubjects(_cameraSubjects);
        BattleCameraSubject subject = _cameraSubjects[slot];
        int x = subject.X, y = subject.Y, z = subject.Z;
        GteProjection projection = FieldProjection.Rtps(in cam, (x, y, z), 512, 160, 112);
        sx = projection.X;
        sy = projection.Y;
        return projection.Z > 0;
    }

    /// <summary>
    /// A bobbing marker triangle above each marked slot.
    /// </summary>
    private void DrawTargetCursors(BattleState state, GteMatrix cam)
    {
        int mask = Encounter.MarkerMask;
        if (mask == 0) return;
        int pulse = _hud.Arrows.Enabled ? _hud.Arrows.Pulse : 255;
        uint intensity = (uint)(255 | (pulse & 0xff) << 8 | 3 << 20);
        const uint barBlend = 0x1060FFu;
        int bob = ((pulse - 64) >> 5) - 3;
        for (int slot = 0; slot < 11; slot++)
        {
            if ((mask & (1 << slot)) == 0
                || !TryProjectSlot(slot, cam, out int sx, out int sy))
            {
                continue;
            }
            int y = Math.Clamp(sy - 34 + bob, 16, 204);
            int x = Math.Clamp(sx, 12, 308);
            uint tip = PsxMath.PackPoint(x, y + 10);
            uint left = PsxMath.PackPoint(x - 7, y);
            uint right = PsxMath.PackPoint(x + 7, y);
            // A shaded triangle.
            _hudPackets.Add(new MenuPacket(new[]
            {
                0x30000000u | barBlend, tip,
                intensity, left,
                intensity, right,
            }));
        }
    }

    private void SyncLists(BattleState state, int hudMode)
    {
        BattleSelection selection = state.Selection;
        int slot = state.Cycle.Slot;
        // Any state other than an open list on a filled party slot hides an open list and resets
        // its tracking.
        if (!Encounter.PlayerCanAct || selection.Stage != BattleSelectionStage.List
            || (uint)slot >= 3 || !state[slot].Filled)
        {
            if (_listOpen)
            {
                _hud.Lists.Hide(2);
                _listOpen = false;
                _listSlot = -1;
                _listRevision = -1;
            }
            return;
        }
        // The selection is ticked before the revision is compared.
        selection.AdvanceTick();
        // A full rebuild is needed for a new opening, a different list kind or a different slot.
        // Otherwise the list refreshes only when the selection's revision changed.
        bool rebuild = !_listOpen || _listKind != selection.Kind || _listSlot != slot;
        if (!rebuild && _listRevision == selection.Revision)
        {
            return;
        }
        _listOpen = true;
        _listKind = selection.Kind;
        _listSlot = slot;
        _listRevision = selection.Revision;
        BattleParticipant participant = state[slot];
        CharacterState character = participant.Character;
        switch (selection.Kind)
        {
            case BattleSelectionKind.Items:
            {
                Span<int> items = stackalloc int[48];
                Span<int> quantities = stackalloc int[48];
                // 48 inventory order entries, each with its quantity clamped to 0–99; empty
                // entries show 0.
                for (int index = 0; index < 48; index++)
                {
                    int item = state.Items.Order[index];
                    items[index] = item;
                    quantities[index] = item > 0 ? Math.Clamp(_world.Inventory.Quantity(item), 0, 99) : 0;
                }
                if (rebuild)
                {
                    _hud.Lists.Window(0, 14, 44, 292, 42, hudMode);
                    _hud.Lists.Window(1, 14, 88, 292, 118, hudMode);
                    _hud.Lists.Allocate();
                    _hud.Lists.Labels();
                    _hud.Lists.Bar(31, 96, 192, 104, 7);
                    _hud.Lists.Strips(items, quantities);
                    _hud.Lists.Show();
                }
                _hud.Lists.Select(selection.Cursor, selection.Scroll, items, false);
                _hud.Lists.Dots(Math.Clamp(selection.Scroll * 4, 0, 64));
                _hud.Lists.Scroll(13 * selection.Scroll);
                // Two columns by parity at 13-pixel rows: cursor 5 sits at x 170, y 96 + 13 × 2 =
                // 122.
                int x = (selection.Cursor & 1) == 0 ? 38 : 170;
                int y = 96 + 13 * (selection.Cursor >> 1);
                _hud.Lists.Cursor(x, y, Math.Clamp(selection.Pointer, 0, 4));
                return;
            }
            case BattleSelectionKind.Techniques:
            {
                if (rebuild)
                {
                    BattleBank bank = GetBattleBank();
                    bool mounted = participant.Mounted;
                    // Mounted characters list their gear's attacks, the others their own. Each
                    // lines file is read once and cached.
                    byte[] attacks = mounted ? bank.GearAttacks(character.Gear.Id) : bank.CharacterAttacks(character.Id);
                    byte[] lines = mounted
                        ? _gearTechniqueLines ??= _disc.DirectoryFile(35, 0)
                        : _footTechniqueLines ??= _disc.DirectoryFile(35, -1);
                    var techniques = new BattleHudTechniques(character.Id, mounted,
                        mounted ? character.Abilities3 : character.Abilities1, attacks, character.Id,
                        character.Gear.Id, (int)character.Ep, (int)character.MaxEp, character.Ether, lines);
                    _hud.Lists.Window(0, 14, 46, 292, 108, hudMode);
                    _hud.Lists.Window(1, 14, 158, 292, 62, hudMode);
                    _hud.Lists.Allocate();
                    _hud.Lists.Labels();
                    _hud.Lists.Bar(31, 52, 140, 56, 6);
                    _hud.Lists.Techniques(in techniques);
                    _hud.Lists.ShowTechniques();
                }
                _hud.Lists.SelectTechnique(selection.Cursor, selection.Scroll);
                _hud.Lists.TechniqueDots(Math.Clamp(selection.Scroll * 16, 0, 32));
                _hud.Lists.TechniqueRows(16 * selection.Scroll);
                // Technique rows are 16 pixels apart: cursor 3 sits at x 174, y 54 + 16 = 70.
                int x = (selection.Cursor & 1) == 0 ? 42 : 174;
                int y = 54 + 16 * (selection.Cursor >> 1);
                _hud.Lists.Cursor(x, y, Math.Clamp(selection.Pointer, 0, 4));
                return;
            }
            case BattleSelectionKind.Combo:
            {
                if (rebuild)
                {
                    _hud.Lists.Window(0, 14, 44, 292, 48, hudMode);
                    _hud.Lists.Window(1, 14, 92, 292, 76, hudMode);
                    _hud.Lists.Allocate();
                    _hud.Lists.Labels();
                    // A rebuild builds the whole combo list; otherwise only the combo budget is
                    // refreshed.
                    _hud.Lists.Combo(character.Id, state.ComboSelection);
                }
                else
                {
                    _hud.Lists.ComboBudget(state.ComboSelection);
                }
                int x = (selection.Cursor & 1) == 0 ? 44 : 184;
                int y = 100 + 16 * (selection.Cursor >> 1);
                _hud.Lists.Cursor(x, y, Math.Clamp(selection.Pointer, 0, 4));
                return;
            }
            case BattleSelectionKind.SpecialOptions:
            {
                if (rebuild)
                {
                    byte[] attacks = GetBattleBank().GearAttacks(character.Gear.Id);
                    byte[] lines = _specialOptionLines ??= _disc.DirectoryFile(35, 1);
                    var options = new BattleHudOptions(character.Gear.SpecialOptions, participant.CommandTable,
                        character.Gear.Id, attacks, lines);
                    _hud.Lists.Window(0, 128, 76, 168, 76, hudMode);
                    _hud.Lists.Window(1, 14, 158, 292, 60, hudMode);
                    _hud.Lists.Allocate();
                    _hud.Lists.Labels();
                    _hud.Lists.Options(in options);
                }
                _hud.Lists.SelectOption(selection.Cursor);
                // Special options form a single column at x 138, 16 pixels per row.
                _hud.Lists.Cursor(138, 86 + 16 * selection.Cursor, Math.Clamp(selection.Pointer, 0, 4));
                return;
            }
            default:
                return;
        }
    }

    /// <summary>
    /// Runs once: rewards are prepared and delivered, labels, list and arrows are cleared, and the
    /// panel packets are built.
    /// </summary>
    private void BeginVictoryResults()
    {
        if (_resultsActive)
        {
            return;
        }
        _resultsActive = true;
        _resultsFrames = 0;
        _resultsBuilt = false;
        Encounter.PrepareResults();
        Encounter.DeliverResults();
        _hud.Labels?.HideAll();
        if (_listOpen)
        {
            _hud.Lists.Hide(2);
            _listOpen = false;
        }
        _hud.Arrows.Enable(false);
        BuildVictoryResultsOverlay();
    }

    /// <summary>
    /// The victory results panel: experience and gold, each party member's level,
    /// and the items won; built once.
    /// </summary>
    private void BuildVictoryResultsOverlay()
    {
        if (_resultsBuilt)
        {
            return;
        }
        _resultsBuilt = true;
        _resultsPackets.Clear();
        BattleRewards results = Encounter.State.Rewards;
        // First line is experience and gold, then one line per valid party member, then one line
        // listing the items.
        var lines = new List<string>
        {
            $"EXP {results.ActiveShare,5}   GOLD {results.Gold,5}G",
        };
        for (int slot = 0; slot < 3; slot++)
        {
            int identity = _world.PartyIdentity(slot);
            CharacterState? member = _world.PartyRecord(slot);
            if (identity < 0 || identity >= 11 || member == null)
            {
                continue;
            }
            BattleGrowthDelta growth = results.Growth[identity];
            // Shows a level-up note only when physical levels were gained.
            string level = growth.PhysicalLevels > 0
                ? $"  LV UP! (+{growth.PhysicalLevels})"
                : "";
            lines.Add(
                $"{ResolveBattleCharacterName(identity),-10} "
                + $"LV {member.Level,2}  EXP {member.PhysicalExp,7}{level}");
        }
        if (results.Items.Count > 0)
        {
            var text = MenuText.For(_disc);
            var award = new System.Text.StringBuilder("ITEM: ");
            for (int index = 0; index < results.Items.Count; index++)
            {
                if (index > 0) award.Append(", ");
                var item = results.Items[index];
                string name = $"#{item.Item}";
                byte[]? raw = text.ItemName(item.Item);
                if (raw != null && raw.Length > 0)
                {
                    var decoded = new System.Text.StringBuilder();
                    for (int at = 0; at < raw.Length; at++)
                    {
                        byte symbol = raw[at];
                        // Item names end at a byte of 3 or less. A byte at or above the font's
                        // lead pairs with the next byte as one private-use character (0xF0000 +
                        // (lead offset) × 256 + next byte). Bytes in the font's base range map to
                        // single characters, and others are dropped.
                        if (symbol <= 3) break;
                        if (symbol >= _hudSource.Font.Lead && at + 1 < raw.Length)
                        {
                            decoded.Append(char.ConvertFromUtf32(
                                0xF0000 + (symbol - _hudSource.Font.Lead) * 256 + raw[++at]));
                        }
                        else if (symbol >= _hudSource.Font.Base && symbol <= _hudSource.Font.Highest)
                        {
                            decoded.Append(BramezoText.Character(symbol));
                        }
                    }
                    // A name that decodes to nothing keeps its "#number" fallback.
                    if (decoded.Length > 0) name = decoded.ToString().Trim();
                }
                award.Append($"{name} x{item.Quantity}");
            }
            lines.Add(award.ToString());
        }
        // At most six rows are drawn; a 4-row panel is 22 + 64 = 86 pixels tall.
        int rows = Math.Min(lines.Count, 6);
        int x = 24, y = 72, width = 272, height = 22 + rows * 16;
        var frame = new BattleWindowFrame(_hudSource.Glyphs, 0x547688, 2);
        // A dark fill inset 4 pixels sits under the window frame.
        _resultsPackets.Add(MenuPacket.FlatQuad(
            [(x + 4, y + 4), (x + width - 4, y + 4), (x + 4, y + height - 4), (x + width - 4, y + height - 4)],
            0x281010,
            true));
        foreach (MenuPacket packet in frame.Build(x, y, width, height, 2))
        {
            _resultsPackets.Add(packet);
        }
        // Text lives in its own VRAM rows at (896,256), rendered once at build.
        int page = MenuPacket.Page(0, 0, 896, 256);
        // Each row is rendered into a 60-word × 13-row raster, cleared before every row.
        var raster = new ushort[60 * 13];
        for (int row = 0; row < rows; row++)
        {
            Array.Clear(raster);
            byte[] raw = BramezoText.Encode(lines[row], _hudSource.Font.Lead);
            // A trailing zero terminator is left out of the rendered text.
            int length = raw.Length != 0 && raw[^1] == 0x00 ? raw.Length - 1 : raw.Length;
            // The low byte of the render result is the drawn width, used for both quad width and
            // UV width.
            int width2 = LabelRaster.Render(_hudSource.Font, raw.AsSpan(0, length), _disc,
                raster, 60, 0, 232) & 0xff;
            int cell = row * 16;
            // Row n is written to VRAM at (896, 256 + 16n). The HUD write tracker sees it and the
            // next flush uploads it.
            Vram.Write(896, 256 + cell, 60, 13, raster);
            int ox = x + 12, oy = y + 10 + row * 16;
            _resultsPackets.Add(MenuPacket.TexturedQuad(
                [(ox, oy), (ox + width2, oy), (ox, oy + 13), (ox + width2, oy + 13)],
                [(0, cell), (width2, cell), (0, cell + 13), (width2, cell + 13)],
                BattleHudLabels.EvenClut, page, 0x808080, false, true));
        }
    }

    /// <summary>
    /// While active, each frame runs a playback frame with no clock or camera callback, syncs the
    /// scene, and shows the results panel in place of the HUD.
    /// </summary>
    private bool StepVictoryResults()
    {
        if (!_resultsActive)
        {
            return false;
        }
        _resultsFrames++;
        Playback.Frame(null, null);
        SyncScene();
        _vramPictures.Flush();
        _hudWrites.Flush(_hudPresenter);
        _hudPresenter.Present(_resultsPackets);
        _mount.Field.AdvancePresentation();
        _mount.Field.CommitPresentationFrame();
        // The panel accepts input only after 15 frames, and then only a new press of either button
        // bit 5 or bit 6.
        if (_resultsFrames >= 15 && (_pressedPad & 0x60) != 0)
        {
            Encounter.FinalizeResults();
            FinishBattle();
        }
        return true;
    }

    /// <summary>
    /// A task draws a 3-D model when it has model data, the low two bits of word 60 equal 2, it has
    /// no draw routine, and its type is 2, 7 or 15.
    /// </summary>
    private static bool DrawsModel(BattleEffectTask task) =>
        !task.Released && task.Model != null && (task.U32(60) & 3) == 2 && task.DrawRoutine == 0
        && (task.U32(64) >> 13 & 15) is 2 or 7 or 15;

    private int EffectModel(BattleEffectTask task, int rate)
    {
        // TMD models carry a scaled flag (bit 15 of the word 36 bytes past the model start); it is
        // part of the cache key.
        bool scaled = task.ModelKind == SpriteModelKind.Tmd
            && (BinaryPrimitives.ReadUInt32LittleEndian(task.Model.AsSpan(task.ModelAt + 12 + 24)) & 0x8000) != 0;
        // The key's bank array compares by reference, so equal data in another array loads again.
        var key = new EffectModelKey(task.Model, task.ModelAt, rate, scaled);
        if (_effectModels.TryGetValue(key, out int index))
        {
            return index;
        }
        FieldModel model;
        TmdObject? tmd = null;
        switch (task.ModelKind)
        {
            case SpriteModelKind.Tmd:
                TmdObject[] objects = PsxTmd.Decode(task.Model, task.ModelAt);
                tmd = objects[0];
                // A rate of -1 bakes the model without forced semi-transparency.
                model = PsxTmd.ToFieldModel(objects[0], rate >= 0 ? rate : null, out _);
                break;
            case SpriteModelKind.FieldModelBlock:
                model = FieldModelDecoder.Decode(task.Model[task.ModelAt..], true);
                break;
            default:
                // Models that are neither TMD nor field-model blocks are decoded from 16 bytes
                // before the model offset.
                model = FieldModelDecoder.Decode(task.Model[(task.ModelAt - 16)..], false);
                break;
        }
        VramPictureSet pictures = _arena.Textures;
        MeshModel meshes = FieldModelMeshes.Build(model, pictures, false, null, null, false, false);
        var textures = new Dictionary<string, RasterImage>(StringComparer.Ordinal);
        foreach (MeshGroup group in meshes.Blocks.SelectMany(block => block.Groups))
        {
            // Each texture the meshes use is rendered once from the arena's picture set.
            if (!string.IsNullOrEmpty(group.Texture) && !textures.ContainsKey(group.Texture))
            {
                RgbaImage image = pictures.Render(group.Texture);
                textures[group.Texture] = new RasterImage(image.Width, image.Height, RasterFormat.Rgba8, image.Pixels);
            }
        }
        // The new model's index is predicted as the current count, and exactly one model must
        // load, or the call throws.
        index = _mount.Field.LoadedModels;
        if (!_mount.Field.LoadModels(PortableFieldDiscDocument.BuildModels([meshes], null), textures)
            || _mount.Field.LoadedModels != index + 1)
        {
            throw new InvalidOperationException(
                $"The effect model of task {task.Name} (model at 0x{task.ModelAt:x}) did not load.");
        }
        if (tmd != null)
        {
            MeshGroup[] groups = meshes.Blocks.SelectMany(block => block.Groups).ToArray();
            // Only TMD models keep packet data. Colour arrays are allocated only for untextured
            // groups that have packet corners; other groups get null and keep their baked colours.
            _effectModelPackets[index] = new EffectModelPackets(tmd, groups, BattleModelPackets.Prepared(tmd),
                groups.Select(group => group.Texture == "" && group.PacketCorners.Count != 0
                    ? new Vector4[group.VertexCount]
                    : null).ToArray()!);
        }
        _effectModels[key] = index;
        return index;
    }

    /// <summary>
    /// Hides the actor, clears its vertex colours and pools it under its model, so a later task
    /// using the same model can reuse it.
    /// </summary>
    private void RetireModel(BattleEffectTask task)
    {
        if (!_modelActors.Remove(task, out (string Actor, int Model) actor))
        {
            return;
        }
        _mount.Field.SetActorVisible(actor.Actor, false);
        _mount.Field.SetModelVertexColours(actor.Actor, null, false);
        if (!_modelActorPool.TryGetValue(actor.Model, out Stack<string>? pool))
        {
            _modelActorPool[actor.Model] = pool = new Stack<string>();
        }
        pool.Push(actor.Actor);
    }

    private void SyncEffectModels()
    {
        List<BattleEffectTask> tasks = Playback.Vm.Tasks;
        _retiredModels.Clear();
        // Tasks that stopped drawing models or left the task list are collected first, then
        // retired.
        foreach ((BattleEffectTask task, _) in _modelActors)
        {
            if (!DrawsModel(task) || !tasks.Contains(task))
            {
                _retiredModels.Add(task);
            }
        }
        foreach (BattleEffectTask task in _retiredModels)
        {
            RetireModel(task);
        }
        int drawBuffer = Playback.Vm.DrawBuffer;
        foreach (BattleEffectTask task in tasks)
        {
            if (!DrawsModel(task))
            {
                continue;
            }
            int type = (int)(task.U32(64) >> 13) & 15;
            int bits = (int)(task.U32(60) >> 5) & 7;
            // Rate from the three bits at bit 5 of word 60, as for shatters: 0 becomes -1,
            // otherwise (bits − 1) & 3.
            int model = EffectModel(task, bits == 0 ? -1 : bits - 1 & 3);
            Vector3 place = WorldPlace(task);
            // A task whose model changed gives up its old actor before taking one for the new
            // model.
            if (_modelActors.TryGetValue(task, out (string Actor, int Model) actor) && actor.Model != model)
            {
                RetireModel(task);
                actor = default;
            }
            if (actor.Actor == null)
            {
                // Pooled actors for the same model are reused before new ones are created; new
                // actors are ordered by average depth.
                if (_modelActorPool.TryGetValue(model, out Stack<string>? pool) && pool.Count > 0)
                {
                    actor = (pool.Pop(), model);
                }
                else
                {
                    actor = ($"fxm_{++_modelActorSeq}", model);
                    if (!_mount.Field.AddActor(actor.Actor, model, place, null))
                    {
                        throw new InvalidOperationException(
                            $"Effect model actor {actor.Actor} cannot take model {model}.");
                    }
                    _mount.Field.SetModelOrder(actor.Actor, PortableModelOrder.Average, null);
                }
                _modelActors[task] = actor;
            }
            if (_effectModelPackets.TryGetValue(model, out EffectModelPackets? packets))
            {
                // This draw buffer's packet colours are used when present, otherwise the model's
                // prepared colours.
                byte[] colours = task.PacketColours[drawBuffer] ?? packets.Prepared;
                bool litFlat = packets.Model.Primitives.Any(p =>
                    p.Kind == TmdPrimitiveKind.Polygon && !p.Textured && p.Lit);
                bool packetLit = type == 7 && task.PacketColours[drawBuffer] != null
                    && !task.PacketLightsUnknown[drawBuffer];
                // Type-7 tasks with unknown packet lights keep their baked colours. Models with
                // lit flat polygons take packet colours only from type-7 tasks whose lights are
                // known. There must also be an untextured group with packet corners.
                if ((type != 7 || !task.PacketLightsUnknown[drawBuffer])
                    && (!litFlat || packetLit)
                    && packets.Groups.Any(g => g.Texture == "" && g.PacketCorners.Count != 0))
                {
                    for (int group = 0; group < packets.Groups.Length; group++)
                    {
                        Vector4[]? corners = packets.Colours[group];
                        if (corners == null)
                        {
                            continue;
                        }
                        List<(int, int, double)> sources = packets.Groups[group].PacketCorners;
                        for (int vertex = 0; vertex < corners.Length; vertex++)
                        {
                            (int primitive, int corner, double shade) = sources[vertex];
                            // Each primitive has 12 colour bytes, 3 per corner, scaled by
                            // shade/255. Values stay in byte units: shade 255 on byte 128 stays
                            // 128.
                            int at = primitive * 12 + corner * 3;
                            float scale = (float)(shade / 255d);
                            corners[vertex] = new Vector4(colours[at] * scale, colours[at + 1] * scale,
                                colours[at + 2] * scale, 1f);
                        }
                    }
                    if (!_mount.Field.SetModelVertexColours(actor.Actor, packets.Colours, true))
                    {
                        throw new InvalidOperationException(
                            $"Effect model actor {actor.Actor} cannot take its packet colours.");
                    }
                }
            }
            GteMatrix matrix = BattleEffectVm.ObjectMatrix(task);
            // The 12-bit object matrix is transposed into System.Numerics layout with its Y-mixing
            // terms negated, the same conversion `GteRootMatrix` applies.
            var basis = new Matrix4x4(
                matrix.M11 / 4096f, -matrix.M21 / 4096f, matrix.M31 / 4096f, 0f,
                -matrix.M12 / 4096f, matrix.M22 / 4096f, -matrix.M32 / 4096f, 0f,
                matrix.M13 / 4096f, -matrix.M23 / 4096f, matrix.M33 / 4096f, 0f,
                0f, 0f, 0f, 1f);
            _mount.Field.SetActorBasisTransform(actor.Actor, place, basis);
            _mount.Field.SetActorVisible(actor.Actor, true);
        }
    }

    private void WirePlayback(BramezoDisc disc)
    {
        // The VM's VRAM uploads, clears and reads all go to the stage's VRAM, so its writes reach
        // the HUD tracker and live pictures.
        Playback.Vm.UploadVram = (x, y, width, height, words) => Vram.Write(x, y, width, height, words);
        Playback.Vm.ClearVram = (x, y, width, height) => Vram.Fill(x, y, width, height, 0, 0, 0);
        Playback.Vm.StoreVram = (x, y, width, height) => Vram.Read(x, y, width, height);
        Playback.Vm.CaptureDisplay = CaptureDisplay;
        Playback.LoadAbilityPictures = ability =>
        {
            // An ability's pictures are file ability × 2 + 33 in directory 14; files of 16 bytes
            // or less are not uploaded.
            byte[] pictures = disc.DirectoryFile(14, ability * 2 + 33);
            if (pictures.Length > 16)
            {
                FieldVram.UploadStream(Vram, pictures);
            }
        };
        Playback.ReloadResidentPictures = () => BattleEffectBanks.UploadCommonPictures(disc, Vram);
        // Resident pictures are uploaded once now; the VM can ask for them again later.
        Playback.ReloadResidentPictures();
        BramezoSound? sound = _sound;
        if (sound == null)
        {
            return;
        }
        object? bundle = null;
        int bundleIdentifier = -1;
        // A fresh object stands for each loaded bundle. `Sounds` compares the VM's set by
        // reference against it and `SoundResident` to find the sound identifier.
        Playback.RegisterBundle = slot =>
        {
            byte[][] sets = ResourceContainer.Split(disc.DirectoryFile(45,
                BattleEffectBanks.PartyAttackFile(Encounter.State[slot].Character.Id)), 1, 255, true);
            bundleIdentifier = sound.LoadBattleBundle(sets);
            bundle = new object();
            return bundle;
        };
        Playback.RegisterAbilitySounds = ability =>
        {
            byte[][] sets = ResourceContainer.Split(disc.DirectoryFile(14, ability * 2 + 32), 1, 255, true);
            bool hasSeds = false;
            // Sets from index 3 onward are scanned for "seds". An ability without one gets an
            // object that never matches the bundle, so its sounds play nothing.
            for (int index = 3; index < sets.Length; index++)
            {
                hasSeds |= sets[index].AsSpan().StartsWith("seds"u8);
            }
            if (!hasSeds)
            {
                return new object();
            }
            bundleIdentifier = sound.LoadBattleBundle(sets);
            bundle = new object();
            return bundle;
        };
        Playback.MusicFade = sound.FadeMusic;
        Playback.ReleaseBundle = () =>
        {
            sound.ReleaseBattleBundle();
            bundle = null;
            bundleIdentifier = -1;
        };
        Playback.LoadVoiceBank = sound.LoadVoiceBank;
        Playback.LoadGearBank = sound.LoadGearBank;
        BattleGears? gears = Playback.Gears;
        if (gears != null)
        {
            gears.ResidentSet = () => sound.BattleSetIdentifier;
            var bundleSets = new Dictionary<GearBundle, uint>();
            // A gear bundle's second drawing set is registered only when non-empty and not already
            // known to the sound system; its handle is kept for release.
            gears.BundlePresentation = (slot, gearBundle) =>
            {
                byte[][] drawing = gearBundle.Drawing;
                if (drawing.Length < 2 || drawing[1].Length == 0 || sound.HasSet(drawing[1]))
                {
                    return false;
                }
                bundleSets[gearBundle] = sound.RegisterSet(drawing[1]).Item1;
                return true;
            };
            gears.BundleRelease = (slot, gearBundle) =>
            {
                if (bundleSets.Remove(gearBundle, out uint handle))
                {
                    sound.UnregisterSet(handle);
                }
            };
            gears.Sounds = request =>
            {
                // Each known routine value maps to one sound call; any other value throws.
                switch (request.Routine)
                {
                    case 0x80039E60u:
                        sound.PlaySetSound(request.Identifier, request.Sound);
                        break;
                    case 0x8003A2E4u:
                        sound.SetSetSoundLevel(request.Identifier, request.Sound, request.Value);
                        break;
                    case 0x8003A3B8u:
                        sound.SetSetSoundVolume(request.Identifier, request.Sound, request.Value, request.Ticks);
                        break;
                    default:
                        throw new InvalidOperationException(
                            $"Gear sound routine {request.Routine:x8} has no sound service call.");
                }
            };
        }
        Playback.Vm.CommonSounds = SoundResident;
        Playback.Sounds = (task, soundSet, number, routine) =>
        {
            // The resident marker or the current bundle selects an identifier; any other set
            // object leaves -1 and the sound is dropped.
            int identifier = soundSet == SoundResident ? sound.BattleSetIdentifier
                : soundSet == bundle ? bundleIdentifier : -1;
            if (identifier < 0)
            {
                return;
            }
            if (routine == 0x8003A14Cu)
            {
                sound.StopSetSound(identifier, number);
                return;
            }
            if (routine == 0x80039DB8u)
            {
                sound.PlayReservedSetSound(identifier, number);
                return;
            }
            if (routine == 0x80039EC4u)
            {
                // This routine packs the sound in the low byte and a second argument in the next
                // byte.
                sound.PlaySetSoundOn(identifier, number & 255, number >> 8);
                return;
            }
            sound.PlaySetSound(identifier, number);
        };
    }

    /// <summary>
    /// During a warp every vblank runs a frame; otherwise the battle clock sets the frame cost.
    /// </summary>
    private double FrameVblanks => Playback.Vm.ScreenWarp != null ? 1 : Clock.FrameVblanks;

    private ushort[]? CaptureDisplay()
    {
        RasterImage? screen = _mount.Field.CaptureScreen(320, 224);
        if (screen == null)
        {
            return null;
        }
        byte[] pixels = screen.Pixels;
        ushort[] words = new ushort[320 * 224];
        for (int index = 0; index < words.Length; index++)
        {
            // Converts RGBA to 15-bit words with red in the low five bits: (255, 128, 0) becomes
            // 31 | 16 << 5 = 0x21F, and alpha is dropped.
            words[index] = (ushort)(pixels[index * 4] >> 3 | pixels[index * 4 + 1] >> 3 << 5
                | pixels[index * 4 + 2] >> 3 << 10);
        }
        return words;
    }

    private void HoldWarpFrame()
    {
        BattleEffectVm vm = Playback.Vm;
        BattleScreenWarp warp = vm.ScreenWarp!;
        // A warp is fresh while frames remain before `HoldFrame`; a new warp picture is built only
        // then.
        bool fresh = warp.FramesLeft > 0;
        vm.HoldFrame();
        if (fresh)
        {
            _warpFrame = WarpFrame(warp);
        }
        else if (vm.ScreenWarp == null)
        {
            _warpFrame = null;
        }
        // Before a warp picture exists, or once the warp has ended, a black frame covers the
        // screen.
        _mount.EffectsOverlay.SetLayer(WarpLayer, _warpFrame ?? BlackFrame());
        _warpShown = true;
    }

    private void EndWarp()
    {
        if (!_warpShown)
        {
            return;
        }
        _mount.EffectsOverlay.ClearLayer(WarpLayer);
        _warpShown = false;
        _warpFrame = null;
    }

    private static OverlayLayer BlackFrame()
    {
        // Order 1000 draws this frame above the other overlay layers.
        var layer = new OverlayLayer { VirtualWidth = 320f, VirtualHeight = 224f, Order = 1000 };
        layer.Pin(OverlayPin.Stretch);
        layer.Rect(0f, 0f, 320f, 224f, new Rgba32(0, 0, 0, 255), OverlayBlend.Normal);
        return layer;
    }

    private OverlayLayer WarpFrame(BattleScreenWarp warp)
    {
        byte[] pixels = new byte[320 * 224 * 4];
        for (int row = 0; row < 224; row++)
        {
            for (int column = 0; column < 320; column++)
            {
                // The warp samples the 320×224 area at VRAM (704, 256); colour 0 stays
                // transparent.
                ushort colour = Vram[704 + column, 256 + row];
                if (colour != 0)
                {
                    PsxVram.Color(colour, pixels.AsSpan((row * 320 + column) * 4, 4), false);
                }
            }
        }
        _mount.EffectsOverlay.RegisterAtlas(WarpAtlas, new RasterImage(320, 224, RasterFormat.Rgba8, pixels));
        OverlayLayer layer = BlackFrame();
        (GteMatrix matrix, List<BattleScreenWarp.Triangle> triangles) = warp.Draw();
        var quads = new List<(int Depth, int Index, Vector2[] Corners, Vector2[] Uv, Vector4[] Colours)>(triangles.Count);
        for (int index = 0; index < triangles.Count; index++)
        {
            BattleScreenWarp.Triangle triangle = triangles[index];
            Vector2[] corners = new Vector2[4];
            Vector2[] uv = new Vector2[4];
            Vector4[] colours = new Vector4[4];
            for (int corner = 0; corner < 3; corner++)
            {
                (int x, int y, int z) = triangle.Vectors[corner];
                (int X, int Y) point = FieldProjection.RotTransPers(in matrix, (x, y, z), 512, 160, 112);
                corners[corner] = new Vector2(point.X, point.Y);
                // UV x is the page's 64-aligned x plus u, minus the capture origin 704, over 320:
                // page 768 with u 32 gives 0.3.
                int pageX = triangle.PageX & 960;
                uv[corner] = new Vector2((pageX + triangle.Uv[corner].Item1 - 704) / 320f,
                    triangle.Uv[corner].Item2 / 224f);
                float shade = triangle.Colours[corner] / 128f;
                colours[corner] = new Vector4(shade, shade, shade, 0.5f);
            }
            // Triangles are drawn as quads whose fourth corner repeats the third.
            corners[3] = corners[2];
            uv[3] = uv[2];
            colours[3] = colours[2];
            int depth = Math.Clamp(PsxGte.RotTrans(in matrix, triangle.Vectors[2].Item1, triangle.Vectors[2].Item2,
                triangle.Vectors[2].Item3).Item3, 0, 65535);
            // Depth of the third vertex is clamped to 0–65535 and shifted down 8 bits into
            // buckets.
            quads.Add((depth >> 2 >> 6, index, corners, uv, colours));
        }
        // Farthest buckets draw first; within a bucket, higher indexes draw first.
        quads.Sort((a, b) => a.Depth != b.Depth ? b.Depth.CompareTo(a.Depth) : b.Index.CompareTo(a.Index));
        foreach ((_, _, Vector2[] corners, Vector2[] uv, Vector4[] colours) in quads)
        {
            layer.Quad(WarpAtlas, corners, uv, colours, OverlayBlend.Normal);
        }
        return layer;
    }

    /// <summary>
    /// Identity rotation (4096 = 1.0) with no translation; screen-space drawings copy it and set
    /// their own translation.
    /// </summary>
    private static readonly GteMatrix CameraSpace = new(4096, 0, 0, 0, 4096, 0, 0, 0, 4096, 0, 0, 0);

    /// <summary>
    /// Corner order top-left, top-right, bottom-left, bottom-right, shared by rectangles and
    /// whole-texture quads.
    /// </summary>
    private static readonly Vector2[] WholeUv = [new(0f, 0f), new(1f, 0f), new(0f, 1f), new(1f, 1f)];

    /// <summary>
    /// Marker object the VM passes to mean the resident sound set, compared by reference in
    /// `Sounds`.
    /// </summary>
    private static readonly object SoundResident = new();

    private sealed class LivePictureEntry
    {
        public readonly string Name;
        public readonly (int X, int Y, int Width, int Height)[] Reads;
        public readonly Func<RasterImage> Render;
        /// <summary>
        /// New entries start stale, so the first request renders them.
        /// </summary>
        public bool Stale = true;

        public LivePictureEntry(string name, (int X, int Y, int Width, int Height)[] reads, Func<RasterImage> render)
        {
            Name = name;
            Reads = reads;
            Render = render;
        }
    }

    /// <summary>
    /// Carries the event script's requests out on this stage's dialogue, sound, camera and
    /// playback, and reports completion back to the running script.
    /// </summary>
    private sealed class BattleEventHost(PortableBattleStage stage)
        : BattleEventHostBase
    {
        private PortableBattleStage stage = stage;
        private bool _voice;

        protected override void Note(string name) => EventTrace?.Invoke(name);

        /// <summary>
        /// Two-phase: the first call opens window 0 and returns false. Later calls return false
        /// while the window is open, then restore the default style and return true.
        /// </summary>
        public override bool Dialogue(int actor, int message, int portrait, int flags)
        {
            if (!stage._eventDialogueOpen)
            {
                Note($"Dialogue actor={actor} message={message} portrait={portrait} flags={flags}");
                FieldDialogueStyle style = stage.Encounter.State.Script!.Dialogue;
                // Zero keeps the standing flags, bit 1 suppresses the portrait,
                // bit 2 requests the upper placement.
                int resolved = flags == 0 ? (int)style.Flags : flags;
                // Portrait 255 or flag bit 1 means no portrait; flag bit 0 picks the palette half.
                bool portraitShown = portrait != 255
                    && (resolved & 2) == 0;
                int clut = resolved & 1;
                stage._dialogueOwner.Flags12C = 0;
                if (portraitShown)
                {
                    stage._battleFaces ??= stage._disc.DirectoryFile(32, -1);
                    // The face table is indexed by portrait × 2 + palette bit. An index past the
                    // overlay's end shows no portrait (0x80).
                    int slot = (int)(BattleFaceTable - BattleEventOverlayBase) + portrait * 2 + clut;
                    if ((uint)slot < (uint)stage._battleFaces.Length)
                    {
                        byte[] face = DialoguePortraitPictures.File(stage._disc,
                            stage._battleFaces[slot]);
                        FieldPortraits.Upload(stage._dialogueVram, stage._fieldOverlay, 0, face, face);
                        stage._dialogueOwner.DialoguePortrait = (byte)portrait;
                    }
                    else
                    {
                        stage._dialogueOwner.DialoguePortrait = 0x80;
                    }
                }
                else
                {
                    stage._dialogueOwner.DialoguePortrait = 0x80;
                }

                (int lines, int longest) = BramezoText.WindowCells(
                    stage.Encounter.EventMessages, message);
                FieldDialogueMeasure measure = style.Measure(lines, longest,
                    battle: true, portrait: portraitShown);
                int width = measure.Width;
                int physical = measure.Lines;
                // Columns to wrap at, from the window width less 16 pixels at 4 pixels per column:
                // width 176 gives 40.
                int wrapAt = Math.Max(1,
                    (width - 16) / 4);
                // An X of 32767 centres the window: width 176 gives x 72.
                int firstLeft = style.X == 32767
                    ? 160 - width / 2
                    : (int)style.X;
                // A Y of 32767 picks y 140 when flag bit 2 is set, otherwise 16. The text opens 8
                // pixels below that.
                int top = style.Y == 32767 ? (resolved & 4) != 0 ? 140 : 16 : (int)style.Y;
                // The palette bit also sets input mode 0x400. The open flags always include bit 0,
                // plus bit 1 when no portrait is shown.
                int inputMode = clut != 0 ? 0x400 : 0;
                int openFlags = (portraitShown ? 0 : 2) | 1;
                FieldDialogueWindow window = stage._dialogueWindows[0];
                window.State = 1;
                window.Flags = 0;
                window.Age = 0;
                // Window 0 wraps at wrapAt columns over the physical lines, opening from the
                // anchor point with no owner or anchor actor; the input mode and open flags are
                // its flag bits.
                var request = new FieldDialogueRequest(
                    firstLeft,
                    top + 8,
                    message,
                    Window: 0,
                    Width: wrapAt,
                    Height: physical,
                    Owner: 255,
                    Anchor: 255,
                    Mode: 0,
                    Facing: 0,
                    Flags: inputMode | openFlags);
                stage._dialogueWindows.Open(in request, stage._dialogueOwner, 0u,
                    () => (160, top),
                    8,
                    [0, 0, 0, 0], stage.Encounter.EventMessages, stage._windowPackets);
                stage._eventDialogueOpen = true;
                return false;
            }
            if (stage._dialogueWindows[0].State > 0)
            {
                return false;
            }
            stage._eventDialogueOpen = false;
            // A later record's zero or blank style byte resumes from the defaults.
            stage.Encounter.State.Script!.Dialogue = BattleEventInterpreter.DialogueDefaults;
            return true;
        }

        public override void Fader(int frames, int mode, int red, int green, int blue)
        {
            // Ignored while the VM holds the fader. Script frames count double against battle fade
            // frames, with at least 1.
            if (stage.Playback.Vm.FaderHeld) return;
            stage.OnBattleFade(mode, red, green, blue, Math.Max(1, frames * 2));
        }

        public override void GearAction(int gear, int targetMask, int action)
        {
            Note($"GearAction gear={gear} targets={targetMask:x} action={action}");
            BattleGears? gears = stage.Playback.Gears;
            // A missing or out-of-range gear reports completion at once, through the same callback
            // a started action fires when it ends.
            if (gears == null || gear < 0 || gear >= gears.Controllers.Length
                || gears.Controllers[gear] == null)
            {
                stage.Encounter.Event?.GearActionFinished(gear);
                return;
            }
            stage.Playback.StartEventGearAction(gear, targetMask, action,
                () => stage.Encounter.Event?.GearActionFinished(gear));
        }

        public override void GearActionRetire() => stage.Playback.RetireEventGearAction();

        public override void GearAnimation(int gear, int targetMask, int animation) =>
            stage.Playback.GearAnimation(gear, targetMask, animation);

        public override void ReturnDestination(int field, int yaw, int entry, int mode)
        {
            SaveRecordResume resume = stage._world.Resume;
            // Each field keeps its low 16 bits: yaw goes into Camera, entry into Position, and
            // mode into Entry.
            resume.Field = field & 0xffff;
            resume.Camera = yaw & 0xffff;
            resume.Position = entry & 0xffff;
            resume.Entry = mode & 0xffff;
        }

        /// <summary>
        /// Only recorded for the coordinator to read; the stage does not play it.
        /// </summary>
        public override void Movie(int mode, int file, int fade, int frames) =>
            stage.MovieRequest = (mode, file, fade, frames);

        public override void SceneShake(int x, int y, int z, int ticks) =>
            stage.Playback.Camera.Shake(x, y, z, ticks);

        public override void Choreography(int handle, int clip)
        {
            Note($"Choreography handle={handle} clip={clip}");
            stage.Playback.PlayChoreography(handle, clip);
        }

        public override (int Resource, int Unit) BindChoreography(
            int participant, int asset)
        {
            Note($"BindChoreography participant={participant} asset={asset}");
            return stage.Playback.BindChoreography(participant, asset);
        }

        public override void RemoveChoreography(int handle, int resource) =>
            stage.Playback.RemoveChoreography(handle);

        public override void ResetCamera()
        {
            BattleCamera camera = stage.Playback.Camera;
            // Restores camera mode 0 and locks it.
            camera.RestoreMode = 0;
            camera.SetMode(0);
            camera.Locked = true;
        }

        public override void MusicFade(int volume, int ticks)
        {
            stage._sound?.FadeMusic(volume, ticks);
        }

        public override void Sound(bool resident, int sound, int volume, int pan)
        {
            BramezoSound? player = stage._sound;
            if (player == null) return;
            player.PlaySetSound(
                stage.EventSetIdentifier(resident), sound, volume, pan);
        }

        public override void SoundVolume(bool resident, int sound, int volume)
        {
            BramezoSound? player = stage._sound;
            if (player == null) return;
            player.SetSetSoundLevel(
                stage.EventSetIdentifier(resident),
                sound, volume);
        }

        public override bool Mount() => stage.Encounter.Mount(stage.Playback);

        private void Actor(int participant)
        {
            // Participants outside 0–10 or in empty slots throw.
            if ((uint)participant >= 11
                || !stage.Encounter.State[participant].Filled)
            {
                throw new InvalidOperationException(
                    $"Battle event: participant {participant} holds no combatant (801e5a98).");
            }
        }

        public override void SpriteAnimation(int participant, int animation) =>
            Play(participant, animation, -1);

        private void Play(int participant, int animation, int target)
        {
            Actor(participant);
            // Completion is reported through `SpriteFinished` for the same participant.
            stage.Playback.StartEventAnimation(participant, animation, target,
                () => stage.Encounter.Event?.SpriteFinished(participant));
        }

        public override void SpriteAnimationRestart(int participant) =>
            stage.Playback.RestartEventAnimation(participant);

        public override void SpritePlaybackReset(int participant) =>
            stage.Playback.ResetEventPlayback(participant);

        public override void SpriteTravel(int participant, int x, int y, int z, bool turn)
        {
            Actor(participant);
            stage.Playback.StartEventTravel(participant, x, y, z, turn,
                () => stage.Encounter.Event?.SpriteFinished(participant));
        }

        public override void PrepareScriptedDamage(int target, int damageType) =>
            stage.Playback.PrepareEventDamage(target, damageType);

        public override void SpriteAttack(int attacker, int target, int animation) =>
            Play(attacker, animation, target);

        public override void AbilityCast(int caster, int target, int ability)
        {
            Actor(caster);
            stage.Playback.StartEventCast(caster, ability);
        }

        /// <summary>
        /// 0 opens the party status panel and -1 closes it.
        /// </summary>
        public override void PartyStatus(bool open) =>
            stage.Encounter.State.EventCockpit = open ? 0 : -1;

        public override void Voice(int set, int clip)
        {
            BramezoSound? sound = stage._sound;
            if (sound == null) return;
            sound.StartVoice(set, clip);
            // Recorded so `Holding` waits on the voice.
            _voice = true;
        }

        /// <summary>
        /// Per-frame hold tests: an event cast still running, or a running voice.
        /// </summary>
        public bool Holding
        {
            get
            {
                // A running event cast holds the frame. A voice holds while it plays; when it
                // stops it is ended once and no longer tracked.
                if (stage.Playback.EventCastRunning) return true;
                if (!_voice) return false;
                if (stage._sound!.VoicePlaying) return true;
                stage._sound.EndVoice();
                _voice = false;
                return false;
            }
        }

        public override void BattleRoutine9c0e0()
        {
            // Sets party slot 0's attack level to 4 and Mode4Turns to 3, and sets bit 14 of roster
            // entry 0's gear command flags.
            BattleParticipant ally = stage.Encounter.State[0];
            ally.AttackLevel = 4;
            ally.Mode4Turns = 3;
            stage._world.Roster.Get(0).GearCommandFlags |= 0x4000;
        }
    }

    /// <summary>
    /// One loaded effect model: the bank and offset it came from, its blend rate,
    /// and whether the model carries the scaled flag.
    /// </summary>
    private readonly record struct EffectModelKey(byte[] Bank, int At, int Rate, bool Scaled);

    /// <summary>
    /// One baked model and its mesh groups, whose corners <see cref="SyncEffectModels"/>
    /// replaces with the scene's packet colours each frame.
    /// </summary>
    private sealed record EffectModelPackets(
        TmdObject Model, MeshGroup[] Groups, byte[] Prepared, Vector4[]?[] Colours);
}
