/*
 * Runs one field scene on a portable presentation. The constructor loads the field's scene data,
 * walkmesh, overlay, text source and script interpreter from the disc, places every scene object,
 * starts the interpreter and commits a first presented frame. Process turns elapsed seconds into
 * 60 Hz vblanks. StepVblank runs either the full FieldFrame pipeline or, while a movie loop runs,
 * a reduced pass. The interpreter calls back through the IFieldHost members to move actors, bind
 * sprites, drive particles, rigs, dialogue and screen effects, and read or write world state.
 * Battle and field-change requests are only held as pending until the end of FieldFrame.
 */
using System.Buffers.Binary;
using CalnoDex.Display;
using CalnoDex.Host;
using CalnoDex.Imaging;
using Bramezo.Disc;
using Bramezo.Battling;
using Bramezo.Battle;
using Bramezo.Field;
using Bramezo.Media;
using Bramezo.Sound;
using Bramezo.Ui;
using CalnoDex.World;

namespace Bramezo.Stages;

public sealed class PortableFieldStage : UnboundFieldHost, IFieldHost, IDisposable {
    public const int FieldHz = 30;
    public const int VblankHz = 60;

    /// <summary>
    /// With mode 0 a field frame runs every 2 vblanks (30 Hz against the 60 Hz vblank). Mode 1
    /// gives 3. Mode -1 or lower clamps to 1, so a field frame runs on every vblank.
    /// </summary>
    public int FrameVblanks => Math.Max(1, 2 + DialogueTransitionMode);

    private readonly IGameHost _host;
    private readonly PortableStageMount _mount;
    private readonly BramezoDisc _disc;
    private readonly BramezoWorld _world;
    private readonly BramezoSound? _sound;
    private readonly FieldSceneData _sceneData;
    private readonly FieldArchive _archive;
    private readonly FieldWalkmesh _walkmesh;
    private readonly PortableVramPictures _vramPictures;
    private readonly PortableScreenPicture _screenPicture;
    private readonly IScreenOverlay _windowOverlay;
    private readonly PortableMenuFramePresenter _windowPresenter;
    /// <summary>
    /// Set by FieldChangeRequested during script execution and consumed at the end of FieldFrame,
    /// after any pending battle has been checked first.
    /// </summary>
    private (int Field, int Entry)? _pendingFieldChange;
    /// <summary>
    /// Checked before _pendingFieldChange at the end of FieldFrame, so a battle requested in the
    /// same frame as a field change wins and the field change is dropped when the slot is cleared.
    /// </summary>
    private BattleHandoff? _pendingBattle;
    private readonly FieldDialogueWindows _dialogueWindows = new();
    private readonly FieldWindowFrame _windowFrame = new();
    private readonly FieldWindowPackets _windowPackets;
    private readonly FieldTextSource _textSource;
    private readonly BattlingArctangent _arctangent;
    private readonly string[] _kernelNames;
    /// <summary>
    /// Unpacked overlay image addressed through a fixed base by OverlayHalf and OverlayByte. It is
    /// also the source for the run-button check, window packets, particle groups and portrait
    /// uploads.
    /// </summary>
    private readonly byte[] _overlay;
    private readonly bool _invertRunButton;
    bool IFieldHost.InvertRunButton => _invertRunButton;
    private readonly IReadOnlyList<FieldEntrance> _entrances;
    private readonly FieldInterpreter _interpreter;
    private readonly Action<int, int> _onFieldChange;
    private readonly Action<BattleHandoff> _onBattle;
    private readonly Action<int> _onMenu;
    private readonly Action<int> _onWorldMap;
    private readonly Action<BattlingRequest, Action<bool>>? _onBattling;
    /// <summary>
    /// Filled only from the scene objects in the constructor, so SyncActors pushes positions only
    /// for those actors, even though Positions may hold other keys.
    /// </summary>
    private readonly Dictionary<int, string> _actorIds = new();
    private readonly IReadOnlyList<ReadOnlyMemory<byte>> _spriteMembers;
    private readonly Dictionary<int, FieldActor> _actors = new();
    private readonly Dictionary<int, int> _actorLayers = new();
    // Per actor tilt axis.
    private readonly Dictionary<int, int> _tiltAxes = new();
    private readonly Dictionary<int, SpriteBank> _spriteBanks = new();
    private readonly Dictionary<int, SpriteBank> _partyBanks = new();
    /// <summary>
    /// Decoded presentation banks, keyed by sprite source (field member, or 10000 plus the party
    /// drawing), palette X and Y, and variant. The same bank under another palette decodes again.
    /// </summary>
    private readonly Dictionary<(int Cache, int Clut, int Bank, int Variant), (PortableCharacterBank Bank, Dictionary<string, RasterImage> Images)> _decodedSpriteBanks = new();
    /// <summary>
    /// Receives every VRAM write through the Written event hooked in the constructor. DialogueFrame
    /// flushes it to the window presenter, so window graphics refresh after any upload.
    /// </summary>
    private readonly VramWriteTracker _windowWrites = new();
    private readonly List<PortableScreenPolygon> _particlePolygons = new();
    /// <summary>
    /// Window transition length handed to the dialogue windows; DialogueTransition replaces it only
    /// with a non-negative tick count.
    /// </summary>
    public int TransitionTicks { get; private set; } = 8;
    /// <summary>
    /// Fractional vblanks carried between Process calls, so uneven frame deltas still add up to 60
    /// vblanks per second.
    /// </summary>
    private double _vblankAccum = 0;
    private int _vblanks = 0;
    /// <summary>
    /// Flips between 0 and 1 each field frame. The current value goes to particles, menu dispatch
    /// and the movie loop.
    /// </summary>
    private int _drawBuffer = 0;
    /// <summary>
    /// Last projection value pushed into the camera perspective. CameraFrame compares the camera
    /// distance against it so the perspective is rebuilt only when the distance changes.
    /// </summary>
    private int _projectionApplied = 0;
    private bool _fieldLoopRunning;
    private bool _disposed;
    public int FieldId => _sceneData.Field;
    public BramezoFieldState State { get; }
    public PsxVram Vram => _sceneData.Vram;
    public IPortableFieldPresentation Presentation => _mount.Field;
    public FieldInterpreter Interpreter => _interpreter;
    public bool Paused { get; set; }

    public PortableFieldStage(
        IGameHost host, BramezoDisc disc, BramezoWorld world, BramezoSound? sound,
        int fieldId, int entry,
        Action<int, int> onFieldChange, Action<BattleHandoff> onBattle, Action<int> onMenu,
        Action<int> onWorldMap,
        IScreenOverlay? windowOverlay = null, Action<BattlingRequest, Action<bool>>? onBattling = null
    ) : base(Array.Empty<int>()) {
        _host = host;
        _disc = disc;
        _world = world;
        _sound = sound;
        _onFieldChange = onFieldChange;
        _onBattle = onBattle;
        _onMenu = onMenu;
        _onWorldMap = onWorldMap;
        _onBattling = onBattling;

        // One mount per stage, named after the field. Dispose releases it.
        _mount = host.CreateStageMount($"Field_{fieldId}", false);
        _screenPicture = new PortableScreenPicture(_mount.EffectsOverlay);
        _sceneData = FieldSceneSource.Load(disc, fieldId, FieldSharedResources.For(disc));
        _archive = _sceneData.Archive;
        var (fieldDoc, fieldTextures) = PortableFieldDiscDocument.Build(_sceneData);
        // A field with no sprite-bank data gets an empty member list, so ActorSprite returns early
        // for every member index.
        _spriteMembers = _archive.SpriteBanks.Length == 0 ? [] : FieldArchive.Members(_archive.SpriteBanks);
        _mount.Field.SetAffineTextures(320, 224);
        // A presentation that rejects the built document ends construction with an exception,
        // before any VRAM hook or interpreter exists.
        if (!_mount.Field.LoadField(fieldDoc, fieldTextures))
            throw new InvalidOperationException($"Failed to load portable field {fieldId}.");

        // Camera script mode is left off here; CameraFrame switches it on every frame.
        ConfigurePs1Stage(_mount.Field, FieldHz, false);

        _vramPictures = new PortableVramPictures(_mount.Field, _sceneData.Textures);
        _walkmesh = new FieldWalkmesh(_archive.Walkmesh);
        // The base host is given the same walkmesh instance that the stage queries, so both see
        // material edits from SetSurfaceMaterial.
        base.Walkmesh = _walkmesh;
        _overlay = BramezoDisc.Unpack(disc.DirectoryFile(0, 14));
        // The length test guarantees four bytes exist at offset 78132 (78132 + 4 = 78136) before
        // the word is read; Japanese discs never invert.
        _invertRunButton = !disc.IsJapanese && _overlay.Length >= 78136
            && BinaryPrimitives.ReadUInt32LittleEndian(_overlay.AsSpan(78132)) == 0x14400007u;
        _windowPackets = new FieldWindowPackets(_overlay);
        _entrances = FieldSceneSource.Entrances(_archive.Script);
        _kernelNames = BramezoNames.Load(disc);
        _arctangent = BattlingArctangent.FromExecutable(disc.Executable());
        // State is built for the requested field and entry, control and the controlled entity
        // start at this field and entity 0, and encounters come from the archive's encounter
        // section.
        State = new BramezoFieldState(fieldId, entry, DiscMenuCatalogs.For(disc));
        State.Control.Field = fieldId;
        State.ControlledEntity = 0;
        State.RandomEncounters = FieldEncounters.ForSection(_archive.Encounters);
        State.Menus.Resume = world.Resume;
        // The text-speed override is read once from the executable and applies to every dialogue
        // window in this field.
        _dialogueWindows.SpeedOverride = FieldTextWindow.ReadSpeedOverride(disc.Executable());
        foreach (var entity in _sceneData.Objects) {
            // Invariant culture keeps the actor id strings identical to those produced by Id, so
            // presentation lookups match.
            string id = entity.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _actorIds[entity.Id] = id;
            // An object with flag 0x20 that is not a sprite starts hidden, but only if the
            // presentation actually has that actor.
            if ((entity.Flags & 0x20) != 0 && !entity.Sprite && _mount.Field.HasActor(id)) {
                _mount.Field.SetActorVisible(id, false);
            }
            // Scene coordinates are scaled by 64 and then by 65536 into 16.16 fixed point, with Y
            // negated. For example (1.5, 0.25, -2) becomes (6291456, -1048576, -8388608); ToScene
            // reverses this.
            Positions[entity.Id] = new Fixed3(
                (int)Math.Round(entity.Position[0] * 64 * 65536),
                (int)Math.Round(-entity.Position[1] * 64 * 65536),
                (int)Math.Round(entity.Position[2] * 64 * 65536));
        }
        var font = BramezoFont.Load(disc);
        var dialogue = BramezoDisc.Unpack(disc.DirectoryFile(1, 5));
        // Name codes come from member 27 of the split dialogue container together with the font's
        // lead data.
        var nameCodes = new BramezoNameCodes(ResourceContainer.Split(dialogue, 1, 255, true)[27], font.Lead);
        _textSource = new FieldTextSource(
            font, dialogue,
            slot => nameCodes.EncodeDialogueName(ResolveCharacterName(slot)),
            world.PartyIdentity,
            FieldTextSource.ButtonMap(disc.Executable()),
            LabelRaster.Fallback(disc));
        // The text palette must be in VRAM before any window packet draws text.
        FieldWindowPackets.UploadTextPalette(Vram, disc.Executable());
        _windowOverlay = windowOverlay ?? host.CreateScreenOverlay($"FieldWindows_{fieldId}", 20, default(OverlayBlend));
        _windowPresenter = new PortableMenuFramePresenter(_windowOverlay, $"field_win_{fieldId}", 20) {
            Vram = Vram
        };
        // Unsubscribed in Dispose; without that, the VRAM would keep calling into a disposed
        // stage's tracker.
        Vram.Written += _windowWrites.Record;
        _sound?.EnterField();
        // Script variables form a 1024-entry local bank combined with the state's variables.
        var fieldVariables = new FieldVariableBank(new ScriptVariables(0, 1024), State.Variables);
        _interpreter = FieldInterpreter.ForArchive(_archive, fieldVariables, this);
        // World variable 2 carries the entry number into the interpreter before Start, so the
        // opening script can read how the field was entered. FieldChangeRequested later reads the
        // same variable back.
        world.Variables.Write(2, entry);
        _interpreter.Variables.Load(world.Variables);
        _interpreter.Start();
        _fieldLoopRunning = true;
        // When sound reports pending music as -1, the requested track is asked for again on
        // entering the field.
        if (_sound is { PendingMusic: -1 }) _sound.RequestMusic(_sound.RequestedMusic);
        // Records one frame, places actors, sets the camera and commits a presentation frame, so
        // the first shown image already has actors and view before any vblank runs.
        _interpreter.RecordFrame();
        SyncActors();
        CameraFrame();
        _mount.Field.AdvancePresentation();
        _mount.Field.CommitPresentationFrame();
    }

    private string ResolveCharacterName(int slot) => _world.Names.ResolveCharacter(slot, _kernelNames);

    /// <summary>
    /// Hiding the stage also clears the window presenter, so no dialogue window stays drawn over
    /// another stage.
    /// </summary>
    public void SetVisible(bool visible) {
        _mount.SetVisible(visible);
        if (!visible) _windowPresenter.Clear();
    }

    /// <summary>
    /// The interpreter records a frame before unpausing, matching what FieldFrame does at the start
    /// of every frame.
    /// </summary>
    public void ResumeAfterMenu() {
        _interpreter.RecordFrame();
        Paused = false;
    }

    /// <summary>
    /// Restarts control after a battle. The start-frame count decides particle suspension: 0 leaves
    /// particles running with resume frames -1, 5 suspends them for 5 resume frames, and a negative
    /// count suspends them with resume frames -1.
    /// </summary>
    public void RestartAfterBattle(BattleReturnMode returnMode) {
        State.Control.Restart();
        int ticks = FieldControl.MainLoopStartFrames(_world.ResultByte, (byte)returnMode);
        State.Control.ParticlesSuspended = ticks != 0;
        State.Control.ParticleResumeFrames = ticks > 0 ? ticks : -1;
        _sound?.EnterField();
        _interpreter.RecordFrame();
        Paused = false;
        SetVisible(true);
    }

    // One 60 Hz vblank; the field frame runs on every FrameVblanks-th one.
    public void StepVblank(int padWord) {
        if (_disposed || Paused) return;
        // Input is polled on every vblank, including those on which no field frame runs, so
        // presses between field frames are not lost.
        State.Input.Poll(padWord);
        _vblanks++;
        // With FrameVblanks 2, vblank 1 returns here and vblank 2 runs the frame. Changing the
        // mode mid-run uses the running count, so the next frame can come sooner or later.
        if (_vblanks % FrameVblanks != 0) return;

        var movies = _movies;
        // While a movie loop runs, the Scripts work mode runs only input, buffer flip, pictures,
        // interpreter and dialogue. The Field mode runs the whole FieldFrame. Either way the movie
        // gets one frame, then the method returns before Movies.Begin.
        if (movies is { Running: true }) {
            switch (_movies!.FieldWork) {
                case FieldMovieFrame.Scripts: {
                    State.Input.BeginFrame();
                    _drawBuffer ^= 1;
                    State.Pictures.BeginFrame();
                    _interpreter.Frame();
                    DialogueFrame();
                    break;
                }
                case FieldMovieFrame.Field:
                    FieldFrame();
                    break;
            }
            // Pressed is cleared before the movie frame, whose callback starts a fresh input frame
            // and reports held-repeat buttons to the movie loop.
            State.Input.Pressed = 0;
            _movies!.Frame(() => {
                State.Input.BeginFrame();
                return State.Input.FrameRepeat;
            });
            return;
        }
        // A frozen screen picture only ends its tick; scripts, actors and camera stay still until
        // it thaws.
        if (_screenPicture.Frozen) {
            _screenPicture.EndTick(State.Pictures, Vram, _mount.Field);
            return;
        }

        FieldFrame();
        // FieldFrame may hand off to a battle, menu or field-change callback that disposes or
        // pauses this stage, so the movie loop is only started if the stage is still live.
        if (!_disposed && !Paused) Movies.Begin(_drawBuffer);
    }

    /// <summary>
    /// Converts seconds to vblanks: a delta of 1/30 runs 2 vblanks. A delta of 0.025 adds 1.5, runs
    /// one vblank and carries 0.5. The 0.999999 threshold absorbs floating-point shortfall so an
    /// exact whole count is not delayed a call.
    /// </summary>
    public void Process(double delta, int padWord) {
        if (_disposed || Paused) return;
        _movieScreen?.Tick(delta);
        _vblankAccum += delta * 60.0;
        // Disposed and Paused are rechecked per vblank because any step can trigger a hand-off
        // callback.
        while (!_disposed && !Paused && _vblankAccum >= 0.999999) {
            _vblankAccum -= 1;
            StepVblank(padWord);
        }
    }

    /// <summary>
    /// Runs one field frame in a fixed order. Interpreter scripts and actors run first, then the
    /// drawn-view angles from the camera's drawn eye and target, then the camera. Facing, dialogue,
    /// actor positions, sprites, draw pass, particles, rigs and pictures follow. Sound, random and
    /// presentation commit come next. Hand-offs are dispatched last, after all of this frame's work
    /// is committed.
    /// </summary>
    private void FieldFrame() {
        State.Input.BeginFrame();
        _drawBuffer ^= 1;
        State.Pictures.BeginFrame();
        _interpreter.RecordFrame();
        _interpreter.Frame();
        _interpreter.ActorFrame();
        DrawnViewHeading();
        CameraFrame();
        _interpreter.FacingPass();
        DialogueFrame();
        SyncActors();
        SpriteFrame();
        _interpreter.DrawPass();
        ParticleFrame(_drawBuffer);
        RigFrame();
        State.Pictures.Frame(this);
        _vramPictures.Flush();
        _screenPicture.EndTick(State.Pictures, Vram, _mount.Field);
        _interpreter.SoundSources.Frame(_interpreter);
        MenuFrame();
        // The world random generator advances once per field frame in addition to any draws made
        // during the frame.
        _world.NextRandom();
        _sound?.FieldFrame();
        State.Control.CountStartFrame();
        State.Screen.Warp.Frame();
        _mount.Field.AdvancePresentation();
        _mount.Field.CommitPresentationFrame();
        State.Control.CountParticleResume();
        // Pressed is cleared only after every consumer in this frame has read it.
        State.Input.Pressed = 0;
        // Before either hand-off the interpreter stores its record, so the world keeps this
        // frame's script state.
        if (_pendingBattle is { } handoff) {
            _pendingBattle = null;
            _interpreter.StoreRecord();
            _onBattle(handoff);
        } else if (_pendingFieldChange is { } change) {
            _pendingFieldChange = null;
            _interpreter.StoreRecord();
            // The low 14 bits select the destination. For example 0x4400 masks to 0x400 and goes
            // to the world map with entry 1; any other value goes to the field-change callback
            // with the untouched field word.
            if ((change.Field & 0x3FFF) == 0x400) _onWorldMap(1);
            else _onFieldChange(change.Field, change.Entry);
        } else if (State.Control.Ready == 0) {
            var arrival = State.Menus.Resume;
            int field = arrival.Field & 0x3FFF;
            _world.Variables.Write(2, arrival.Position);
            if (field == 0x400) _onWorldMap(arrival.Entry);
            else _onFieldChange(arrival.Field, arrival.Position);
        }
    }

    /// <summary>
    /// Handles the gear button for the controlled entity and then menu dispatch. Entity flags read
    /// as 0 when the controlled index is outside the interpreter's entity list, and the gear check
    /// is skipped then.
    /// </summary>
    private void MenuFrame() {
        var menus = State.Menus;

        int actor = ControlledActor;
        uint actorFlags = (uint)((uint)actor < (uint)_interpreter.Entities.Length ? _interpreter.Entities[actor].Flags0 : 0);
        if ((uint)actor < (uint)_interpreter.Entities.Length) {
            // The gear bank byte is passed by reference so the menus can change it. A true result
            // makes the interpreter toggle gear mode.
            if (menus.GearButton(
                ref _world.GearBodyByte,
                State.Control,
                (_sound?.PendingMusic ?? 0) != 0,
                Buttons,
                PlayerControlTicked,
                PartyGearGraphics,
                actorFlags,
                Actor(actor).Material
            )) _interpreter.GearToggle();
        }

        // A dispatchable request is taken once: the request resets to 255 and pending to 0 before
        // the menu callback runs, so it cannot fire again next frame.
        if (menus.Dispatchable(_drawBuffer, actorFlags)) {
            int request = menus.Request;
            menus.Request = 255;
            menus.Pending = 0;
            _onMenu(request);
        } else menus.Button(State.Input.FrameRepeat, State.MenuDisabled, PlayerControlTicked);
    }

    /// <summary>
    /// Rebuilds the window frame from scratch each field frame. Dialogue choices are written
    /// straight onto the owning entity.
    /// </summary>
    private void DialogueFrame() {
        _windowFrame.Clear();
        _dialogueWindows.Frame(
            State.Input.FramePressed, State.Input.FrameRepeat,
            _textSource,
            (owner, choice) => _interpreter.Entities[owner].DialogueChoice = choice,
            TransitionTicks, _windowPackets, _windowFrame
        );
        // Window uploads go into VRAM first so the write tracker sees them when it flushes to the
        // presenter, before the drawn windows are presented.
        foreach (var (x, y, width, height, words) in _windowFrame.Uploads)
            Vram.Write(x, y, width, height, words);
        _windowWrites.Flush(_windowPresenter);
        _windowPresenter.Present(_windowFrame.Drawn());
    }

    /// <summary>
    /// Turns the goal eye and target into a view heading, runs the camera, then applies projection
    /// and view to the presentation.
    /// </summary>
    private void CameraFrame() {
        var camera = State.Camera;
        camera.ViewHeading = (short)(_arctangent.Atan2(
            camera.TargetGoal.Z - camera.EyeGoal.Z,
            camera.TargetGoal.X - camera.EyeGoal.X) - 1024);
        camera.Frame(this);
        // Screen loop mode 2 runs both viewpoints each frame, passing whether hold is 1.
        if (State.Screen.Loop == 2)
            for (int viewpoint = 0; viewpoint < 2; viewpoint++)
                State.Screen.Frame(viewpoint, State.Screen.Hold == 1);
        State.Control.TurnFrame();
        _mount.Field.CameraScriptMode = true;
        // A camera distance of 512 first seen here sets projection 512, and CameraChanged then
        // applies a field of view of about 24.7 degrees. The next frames skip this while the
        // distance stays 512. A zero or negative distance never changes the projection.
        if (camera.Distance > 0 && camera.Distance != _projectionApplied) {
            camera.Projection = camera.Distance;
            CameraChanged(CameraChange.Geometry);
        }
        camera.TakeView(State.Control.StartFrames);
        _mount.Field.SetCameraView(ToScene(camera.ViewEye), ToScene(camera.ViewTarget));
    }

    /// <summary>
    /// Copies fixed-point positions to the presentation; actors without an id from the scene
    /// objects are skipped.
    /// </summary>
    private void SyncActors() {
        foreach (var (actor, pos) in Positions) {
            if (_actorIds.TryGetValue(actor, out string? id))
                _mount.Field.SetActorPosition(id, ToScene(pos));
        }
    }

    /// <summary>
    /// Shared presentation setup: refresh rate, 5-bit colour depth, environment, mirrored view, and
    /// a white ambient light unless the caller opts out. Camera script mode is only forced on here,
    /// never off.
    /// </summary>
    internal static void ConfigurePs1Stage(IPortableFieldPresentation field, float presentationHz,
        bool cameraScriptMode, bool whiteAmbient = true) {
        field.PresentationHz = presentationHz;
        field.SetColourDepth(5);
        field.PrepareEnvironment();
        field.MirrorView = true;
        if (whiteAmbient)
            field.SetAmbientLight(new Rgba32(255, 255, 255, 255), false);
        if (cameraScriptMode)
            field.CameraScriptMode = true;
    }

    /// <summary>
    /// Inverse of the constructor's conversion: 16.16 values divided by 64 and 65536 with Y
    /// negated, so 6291456 returns to 1.5.
    /// </summary>
    private static System.Numerics.Vector3 ToScene(Fixed3 p) =>
        new(p.X / (64f * 65536f), -p.Y / (64f * 65536f), p.Z / (64f * 65536f));

    private static string Id(int actor) =>
        actor.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the first call does anything. It stops any movie, unhooks the VRAM event and disposes
    /// the presenter, pictures and mount in turn.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        _movieScreen?.Stop();
        Vram.Written -= _windowWrites.Record;
        _windowPresenter.Dispose();
        _vramPictures.Dispose();
        _screenPicture.Dispose();
        _mount.Dispose();
    }

    /// <summary>
    /// Plays disc movies for the field movie loop, either into a VRAM rectangle when the request
    /// state is 2 or full screen with optional subtitles. One player is created on first play and
    /// reused, with its frame handler attached once.
    /// </summary>
    private sealed class PortableFieldMovieScreen : IFieldMovieScreen {
        private readonly PortableFieldStage _stage;
        private PortableMoviePlayer? _player;
        private bool _intoVram;
        private int _x0, _y0, _w, _h;

        public PortableFieldMovieScreen(PortableFieldStage stage) => _stage = stage;

        public void Play(int file, int sector, int firstFrame, int audioChannel, FieldMovie request) {
            var src = new StrStream(_stage._disc.Movie(file), sector, firstFrame, audioChannel) {
                LastFrame = request.LastFrame
            };
            // The destination chosen here also decides whether Stop restores the layout, so it
            // must be set before the player starts.
            _intoVram = request.State == 2;
            if (_player is null) {
                _player = new PortableMoviePlayer(_stage._host.Audio) { CdVolume = _stage._sound };
                _player.FramePresented += OnFramePresented;
            }
            if (_intoVram) {
                _x0 = request.X0;
                _y0 = request.Y0;
                _w = request.Width;
                _h = request.Height;
            } else {
                // Full-screen movies switch the host to its movie layout. Stop switches it back
                // with a different layout flag set.
                _stage._host.SetStageLayout(false, false, false, true, false, false);
            }
            _player.Play(src,
                _intoVram ? null : BramezoMovieSubtitles.TryLoad(_stage._disc, file));
        }

        /// <summary>
        /// For VRAM playback, copies the top-left overlap of the frame and the target rectangle.
        /// Source rows keep the full frame stride: with width 320, row 1 column 0 starts at byte
        /// (320 + 0) × 3 = 960. Each pixel becomes a 16-bit MDEC word.
        /// </summary>
        private void OnFramePresented(int width, int height, byte[] rgb) {
            if (_player is null) return;
            if (_intoVram) {
                int w = Math.Min(width, _w), h = Math.Min(height, _h);
                // A zero or negative overlap writes nothing.
                if (w <= 0 || h <= 0) {
                    return;
                }
                var words = new ushort[w * h];
                for (int row = 0; row < h; row++)
                    for (int col = 0; col < w; col++) {
                        int i = (row * width + col) * 3;
                        words[row * w + col] = PsxVram.MdecWord(rgb[i], rgb[i + 1], rgb[i + 2], false);
                    }
                _stage.Vram.Write(_x0, _y0, w, h, words);
            } else
                _stage._host.ShowMovieFrame(_player.CurrentPicture(width, height));
        }

        /// <summary>
        /// Reports -1 when no player exists; Ended is true both without a player and once it stops
        /// playing.
        /// </summary>
        public int ShownFrame => _player?.CurrentFrame ?? -1;
        public bool Ended => _player is not { Playing: true };

        public void Tick(double delta) => _player?.Process(delta);

        /// <summary>
        /// Detaches the handler before stopping and disposing, so no frame arrives after release.
        /// Only full-screen playback clears the picture and restores the layout.
        /// </summary>
        public void Stop() {
            if (_player is { } player) {
                player.FramePresented -= OnFramePresented;
                player.Stop();
                player.Dispose();
                _player = null;
            }
            if (!_intoVram) {
                _stage._host.ClearMoviePicture();
                _stage._host.SetStageLayout(false, false, false, false, true, false);
            }
        }
    }

    private PortableFieldMovieScreen? _movieScreen;
    private FieldMovieLoop? _movies;
    /// <summary>
    /// The movie loop and its screen are created on first use. Its callback uploads the archive's
    /// texture stream into VRAM again.
    /// </summary>
    private FieldMovieLoop Movies => _movies ??= new FieldMovieLoop(
        State.ScriptMovie, Sound, _movieScreen ??= new PortableFieldMovieScreen(this),
        State.Pictures, () => {
            FieldVram.UploadStream(Vram, _archive.TextureStream);
        });
    public override FieldControl Control => State.Control;
    public FieldCamera Camera => State.Camera;
    public FieldScreen Screen => State.Screen;
    public FieldPictures Pictures => State.Pictures;
    public FieldWalkmesh Walkmesh => _walkmesh;
    public FieldMenus Menus => State.Menus;
    public FieldEncounters Encounters => State.RandomEncounters;
    public FieldDialogueWindows DialogueWindows => _dialogueWindows;
    public byte[] DialogueBlock => _archive.Dialogue;
    public byte[] TriggerBlock => _archive.Triggers;
    public IFieldSound Sound => _sound ?? base.Sound;
    public ScriptVariables RecordVariables => _world.Variables;
    public (int Hours, int Minutes, int Seconds) PlayClock => _world.PlayClock();
    public int ClockMode { get => _world.ClockMode; set => _world.ClockMode = value; }
    public int ClockTicks { get => _world.ClockTicks; set => _world.ClockTicks = value; }
    /// <summary>
    /// Stored as a byte: 0x1FF becomes 0xFF.
    /// </summary>
    public int ResultByte { get => _world.ResultByte; set => _world.ResultByte = value & 0xFF; }
    public int BattleCounter => _world.BattleCounter;
    /// <summary>
    /// Negative gold is stored as 0.
    /// </summary>
    public int Gold { get => (int)_world.Gold; set => _world.Gold = (uint)Math.Max(0, value); }
    public int TravelFlags { get => _world.WorldMap.Flags; set => _world.WorldMap.Flags = (ushort)value; }
    public bool AdvancedDeathblows { get => _world.AdvancedDeathblows; set => _world.AdvancedDeathblows = value; }
    public int ThamesX => _world.WorldMap.ThamesX;
    public int ThamesZ => _world.WorldMap.ThamesZ;
    public int DriftX => _world.WorldMap.DriftX;
    public int DriftZ => _world.WorldMap.DriftZ;
    public int ControlsReversed { get => State.ControlsReversed; set => State.ControlsReversed = value & 0xFF; }
    public bool PlayerControlTicked { get => State.PlayerControlTick; set => State.PlayerControlTick = value; }
    public int LaunchEnabled => State.Launch.Enabled;
    public int LaunchAnimation => State.Launch.Animation;
    public int LaunchTicks => State.Launch.Ticks;
    public int LaunchCounter { get => State.Launch.Counter; set => State.Launch.Counter = (short)value; }
    public int SurfacePushScale { get => State.SurfacePushScale; set => State.SurfacePushScale = value; }
    public int SurfacePushHeading { get => State.SurfacePushHeading; set => State.SurfacePushHeading = value; }

    /// <summary>
    /// Setting the controlled entity also attaches the presentation player, when that actor exists,
    /// is not already the player and the walkmesh has layers; otherwise only the state changes.
    /// </summary>
    public int ControlledActor {
        get => State.ControlledEntity;
        set {
            State.ControlledEntity = value;
            string id = Id(value);
            if (_mount.Field.HasActor(id) && _mount.Field.PlayerId != id && _mount.Field.WalkmeshLayerCount > 0)
                _mount.Field.AttachPlayer(id, ActorLayer(value), false);
        }
    }

    /// <summary>
    /// Creates an empty actor record on first access, so callers always get a record even for
    /// unknown indexes.
    /// </summary>
    public FieldActor Actor(int actor) {
        if (!_actors.TryGetValue(actor, out var record))
            _actors[actor] = record = new FieldActor();
        return record;
    }

    public int ActorLayer(int actor) => _actorLayers.GetValueOrDefault(actor);
    public void SetActorLayer(int actor, int layer) => _actorLayers[actor] = layer;
    public int ActorWalkHeight(int actor) => Actor(actor).WalkHeight;
    /// <summary>
    /// The count leaves out the last walkmesh layer and never goes below 0.
    /// </summary>
    public int WalkLayers => Math.Max(0, _walkmesh.Layers.Length - 1);

    /// <summary>
    /// A layer outside the walkmesh returns -1 with height 0; otherwise the layer decides surface
    /// and height.
    /// </summary>
    public int SurfaceAt(int layer, int x, int z, out int height) {
        height = 0;
        if ((uint)layer >= (uint)_walkmesh.Layers.Length) return -1;
        return _walkmesh.Layers[layer].Surface(x, z, out height);
    }

    /// <summary>
    /// Out-of-range materials are ignored; otherwise the stored word is rebuilt with MaterialWord
    /// from the given part and value.
    /// </summary>
    public void SetSurfaceMaterial(int material, int part, int value) {
        if ((uint)material < (uint)_walkmesh.Materials.Length)
            _walkmesh.Materials[material] = MaterialWord(_walkmesh.Materials[material], part, value);
    }

    /// <summary>
    /// Only layers below the last one count. The actor's triangle comes from slot layer &amp; 3 and
    /// must index that layer's triangles, otherwise material 0 and false are returned.
    /// </summary>
    private bool TrySurfaceMaterialIndex(int actor, out int material) {
        int layer = ActorLayer(actor);
        if ((uint)layer < (uint)(_walkmesh.Layers.Length - 1)) {
            int triangle = Actor(actor).Triangles[layer & 3];
            var triangles = _walkmesh.Layers[layer].Triangles;
            if ((uint)triangle < (uint)triangles.Length) {
                material = triangles[triangle].Material;
                return true;
            }
        }
        material = 0;
        return false;
    }

    /// <summary>
    /// Falls back to the actor's own Material when the actor stands on no valid triangle or the
    /// triangle's material has no entry.
    /// </summary>
    public int SurfaceMaterial(int actor) {
        if (!TrySurfaceMaterialIndex(actor, out int material) || (uint)material >= (uint)_walkmesh.Materials.Length)
            return Actor(actor).Material;
        return (int)_walkmesh.Materials[material];
    }

    public int SurfaceMaterialIndex(int actor) =>
        TrySurfaceMaterialIndex(actor, out int material) ? material : 0;

    public int Ratan2(int a, int b) => _arctangent.Atan2(a, b);

    /// <summary>
    /// Maps an address into the overlay by subtracting a fixed base. Unsigned wrap turns addresses
    /// below the base into huge indexes that fail the length check, so those and reads past the end
    /// return 0.
    /// </summary>
    public int OverlayHalf(int address) {
        long index = unchecked((uint)address - 0x8006FAF0u);
        if (index < 0 || index + 2 > _overlay.Length) return 0;
        return BinaryPrimitives.ReadUInt16LittleEndian(_overlay.AsSpan((int)index));
    }

    public FieldParticles Particles => State.Particles;
    /// <summary>
    /// Added to each particle's entry before scaling it into depth, so equal entries still sort
    /// away from zero.
    /// </summary>
    private const float ParticleDepth = 0.5f;
    private FieldParticleGroups? _particleGroups;
    private ParticleSource? _particleSource;
    /// <summary>
    /// Created by the first StartParticles or StopParticles call; until then ParticleFrame draws
    /// nothing.
    /// </summary>
    private FieldParticleGroups ParticleGroups => _particleGroups ??= new(_overlay);
    public void StartParticles(int actor) => ParticleGroups.Start(actor, Particles);
    public void StopParticles(int actor, int mode) => ParticleGroups.Stop(actor, mode);

    /// <summary>
    /// Computes the drawn view heading and pitch from the drawn eye and target. Pitch uses whole
    /// units (16.16 shifted right by 16) cast to short before squaring. For example dx 3 and dz 4
    /// give SquareRoot0 of 25 as the horizontal leg against the height difference.
    /// </summary>
    private void DrawnViewHeading() {
        var camera = State.Camera;
        camera.DrawnViewHeading = (short)(_arctangent.Atan2(
            camera.TargetDrawn.Z - camera.EyeDrawn.Z,
            camera.TargetDrawn.X - camera.EyeDrawn.X) - 1024);
        int dx = (camera.TargetDrawn.X - camera.EyeDrawn.X) >> 16;
        int dz = (camera.TargetDrawn.Z - camera.EyeDrawn.Z) >> 16;
        camera.DrawnPitch = _arctangent.Atan2(
            BattlingMath.SquareRoot0((short)dx * (short)dx + (short)dz * (short)dz),
            (camera.TargetDrawn.Y - camera.EyeDrawn.Y) >> 16);
    }

    private void ParticleFrame(int buffer) {
        // With particles suspended or never started, the polygon set is hidden once and not again
        // while the list stays empty.
        if (State.Control.ParticlesSuspended || _particleGroups is null) {
            if (_particlePolygons.Count > 0) {
                _particlePolygons.Clear();
                _mount.Field.HideScreenPolygons("particles");
            }
            return;
        }
        var camera = State.Camera;
        // Uses the camera's taken view when it has one, otherwise the drawn eye and target. The
        // projection passed on is at least 1, centred at 160, 112.
        var view = camera.ViewTaken ? camera.ViewMatrix(camera.ViewEye, camera.ViewTarget) : camera.ViewMatrix(camera.EyeDrawn, camera.TargetDrawn);
        var source = _particleSource ??= new ParticleSource(this);
        var particleView = new FieldParticleView(view, camera.DrawnViewHeading, camera.DrawnPitch,
            Math.Max(1, camera.Projection), 160, 112, buffer, 2);
        _particleGroups.Frame(source, in particleView);
        PresentParticles(_particleGroups.Drawn);
    }

    /// <summary>
    /// Turns drawn particles into textured quads for the presentation, hiding the set when nothing
    /// survives.
    /// </summary>
    private void PresentParticles(IReadOnlyList<FieldParticleDraw> drawn) {
        _particlePolygons.Clear();
        if (drawn.Count == 0) {
            _mount.Field.HideScreenPolygons("particles");
            return;
        }
        // Depth scale: with world scale 1 this is 65536 / 64 = 1024, so entry 3 sorts at 3.5 ×
        // 1024 = 3584. A world scale of 0 or below counts as 1.
        float unitsPerScene = 65536f / (64f * Math.Max(1, State.Camera.WorldScale));
        for (int i = 0; i < drawn.Count; i++) {
            var piece = drawn[i];
            // Entries past the control's draw boundary are skipped.
            if (piece.Entry > State.Control.DrawBoundary) continue;
            var packet = piece.Packet;
            var texels = piece.Particle.Texels;
            // Texel coordinates are in 1/256 steps, so 128 maps to 0.5.
            System.Numerics.Vector2 Texel(int corner) =>
                new(texels[2 * corner] / 256f, texels[2 * corner + 1] / 256f);
            (string Mode, float Factor, float Alpha) blend = piece.Blend switch {
                0 => ("mix", 1f, 0.5f),
                1 => ("add", 1f, 1f),
                2 => ("subtract", 1f, 1f),
                3 => ("add", 0.25f, 1f),
                _ => ("mix", 1f, 1f),
            };
            // Colour channels are halved around 128, so packet value 128 is full intensity. Blend
            // 3 quarters it (128 gives 0.25) with additive mode, matching ScreenBlend's table.
            float factor = blend.Factor;
            var colour = new System.Numerics.Vector4(
                packet.R / 128f * factor, packet.G / 128f * factor, packet.B / 128f * factor, blend.Alpha);
            _particlePolygons.Add(new PortableScreenPolygon(new System.Numerics.Vector2[] {
                new(packet.X0, packet.Y0), new(packet.X1, packet.Y1), new(packet.X2, packet.Y2), new(packet.X3, packet.Y3)
            }, new[] { colour, colour, colour, colour }, new[] {
                Texel(0), Texel(1), Texel(2), Texel(3)
            }, "particle-page", blend.Mode, piece.Entry, (piece.Entry + ParticleDepth) * unitsPerScene));
        }
        if (_particlePolygons.Count == 0)
            _mount.Field.HideScreenPolygons("particles");
        else
            _mount.Field.ShowScreenPolygons("particles", _particlePolygons);
    }

    /// <summary>
    /// Gives the particle groups random numbers, entity positions, facing, scale and rig or
    /// whole-model matrices, each forwarded to the stage.
    /// </summary>
    private sealed class ParticleSource : IFieldParticleSource {
        private readonly PortableFieldStage _host;
        public ParticleSource(PortableFieldStage host) => _host = host;

        public int Random() => _host._world.NextRandom();

        public Fixed3 EntityPosition(int actor) => _host.ActorPosition(actor);

        public int EntityFacing(int actor) => _host.Actor(actor).Direction108;
        /// <summary>
        /// Scale X is read as an unsigned 16-bit value.
        /// </summary>
        public int EntityScale(int actor) => (ushort)_host.Actor(actor).ScaleX;
        public GteMatrix WholeMatrix(int actor) =>
            _host._interpreter.ActorWholeMatrix(actor);

        public GteMatrix RigRecordFrame(int slot, int record) =>
            _host.RigRecordFrame(slot, record);
        public GteMatrix? RigRecordFrameIfWritten(int slot, int record) =>
            _host.RigRecordFrameIfWritten(slot, record);
    }

    /// <summary>
    /// Rig set created on first use; it moves VRAM images through MoveImage, so the base host hears
    /// of them too.
    /// </summary>
    public FieldGearRigs GearRigs => _gearRigs ??= new(_arctangent, MoveImage);
    private FieldGearRigs? _gearRigs;

    /// <summary>
    /// Each rig resource uses two consecutive field files. Resource 3 reads files 1729 and 1728,
    /// which ReadFieldFile maps to directory 4 entries 1727 and 1726.
    /// </summary>
    public void ActorRig(int actor, int slot, int resource) {
        var resources = GearRigSource.Load(resource,
            ReadFieldFile(1723 + resource * 2),
            ReadFieldFile(1722 + resource * 2));
        GearRigs.Bind(actor, slot, resource, resources);
    }

    public int RigWord(int slot, int offset) => GearRigs.Word(slot, offset);
    public void RemoveRig(int slot) => GearRigs.Remove(slot);
    public void PauseRig(int slot) => GearRigs.Pause(slot);
    public void StartRigAnimation(int slot, int animation) => GearRigs.Start(slot, animation);
    internal GteMatrix RigRecordFrame(int slot, int record) =>
        GearRigs.RecordFrame(slot, record);
    internal GteMatrix? RigRecordFrameIfWritten(int slot, int record) =>
        GearRigs.RecordFrameIfWritten(slot, record);

    /// <summary>
    /// Rigs advance only once any rig use has created the set; the per-record callback does nothing
    /// here.
    /// </summary>
    private void RigFrame() {
        if (_gearRigs is null) return;
        _gearRigs.Frame(_interpreter, this, (_, _, _) => { });
    }

    /// <summary>
    /// Maps a drawn effect task back to its actor through _spriteActors, so PresentSprites updates
    /// that actor's frame.
    /// </summary>
    private sealed class SpriteObjects : BattleEffectHostBase {
        private readonly PortableFieldStage _world;
        public SpriteObjects(PortableFieldStage world) : base(world._world.NextRandom) => _world = world;
        public override void Drew(BattleEffectTask task) {
            if (_world._spriteActors.TryGetValue(task, out int actor))
                _world._spritesDrew.Add(actor);
        }
    }
    private BattleEffectVm? _spriteVm;
    /// <summary>
    /// The sprite effect VM is built on first use and writes its VRAM uploads straight into this
    /// stage's VRAM.
    /// </summary>
    private BattleEffectVm SpriteVm => _spriteVm ??= new BattleEffectVm(new SpriteObjects(this)) {
        OverlayStep = false,
        KernelStepCallerDuration = 255,
        FrameSkip = 1,
        Arctangent = _arctangent,
        PictureSlots = _world.PictureSlots,
        UploadVram = (x, y, w, h, words) => Vram.Write(x, y, w, h, words),
    };

    /// <summary>
    /// Builds a new effect task for an actor's sprite bank, seeds its registers from placement and
    /// position, sets the actor's height and starts animation 0. It replaces any earlier task for
    /// the actor in _spriteTasks.
    /// </summary>
    private void SetUpSpriteTask(int actor, in FieldSpriteSetup setup, SpriteBank bank, FieldSpritePlacement placement) {
        var entity = Actor(actor);
        Array.Clear(entity.Model);
        var task = new BattleEffectTask(entity.Model) { Name = $"field actor {actor}", Primary = bank, Code = bank.Data };
        task.Initialize();
        // Negative animations read the alternate bank.
        task.Animations = animation => animation < 0
            ? (task.Alternate is { } alt ? (alt.Data, alt.AnimationHeader(~animation)) : (bank.Data, bank.AnimationHeader(0)))
            : (bank.Data, bank.AnimationHeader(animation));
        // Skips the table's count word and its entries. A first word of 5 puts the alias table 12
        // bytes past the animation table.
        task.AliasTable = bank.AnimationTable + ((bank.U16(bank.AnimationTable) & 0x3F) + 1) * 2;
        task.SetOrigin = placement.Origin;
        task.SetRecord.Clut = placement.Clut;
        task.Set32(0x3C, task.U32(0x3C) & ~0x00F00000u | (uint)((placement.Variant & 15) << 20));
        task.Set16(0x2C, 4096); task.SetObject16(6, 4096); task.SetObject16(8, 4096); task.SetObject16(0xA, 4096);
        task.Set32(0x3C, (task.U32(0x3C) & ~3u) | 1);
        task.Set32(0x40, task.U32(0x40) & ~0x1E000u);
        task.Travel = new byte[0x20];
        task.VmWord |= 1u;
        _spriteTasks[actor] = task;
        _spriteActors[task] = actor;
        task.Set32(0x3C, task.U32(0x3C) | 0x40000000u);
        SpriteVm.StartAnimation(task, 0);
        task.Set32(0x40, task.U32(0x40) & ~0x1F00u | 0x300u);
        task.Set16(0x2C, 3072);
        task.Set16(0x82, 0x2000);
        var position = ActorPosition(actor);
        // Position goes in as 16.16 fixed point; the whole-unit Y is stored separately at 0x84.
        task.Set32(0, position.X); task.Set32(4, position.Y); task.Set32(8, position.Z);
        task.Set32(0xC, 0); task.Set32(0x10, 0); task.Set32(0x14, 0);
        task.Set32(0x1C, 0x10000);
        task.Set16(0x84, position.Y >> 16);
        // With a palette bank the height is fixed at 64. Otherwise it is read from the first frame
        // of the table's second animation: a 1-based frame byte (0 counts as frame 0), reset to 0
        // if the table's leading word is smaller, and byte 3 of that frame doubled, so 24 gives
        // 48.
        if (setup.ClutBank != 0) {
            entity.Height = 64;
        } else {
            int table = bank.AnimationTable, frames = bank.FrameTable;
            long animPtr = table + bank.LoadedU16(table + 2);
            int rawFrame = bank.LoadedByte(animPtr + 4 + bank.LoadedU16(animPtr + 4));
            int frameIndex = rawFrame != 0 ? rawFrame - 1 : 0;
            if (bank.LoadedU16(frames + frameIndex * 2) < frameIndex) frameIndex = 0;
            long framePtr = frames + bank.LoadedU16(frames + 2 + frameIndex * 2);
            entity.Height = (ushort)(bank.LoadedByte(framePtr + 3) * 2);
        }

        SpriteVm.StartAnimation(task, 0);

        SpriteVm.SetHeading(task, 0);
        task.SetTravel16(0x14, actor);
        // Each task cycle sets bit 0x10000 in the entity's Flags4, when the actor is inside the
        // interpreter's entity list.
        task.Cycle = _ => { if ((uint)actor < (uint)_interpreter.Entities.Length) _interpreter.Entities[actor].Flags4 |= 0x10000u; };
        // Mode 0 ticks once immediately. If the travel word at 0xC then reads 255, the walk
        // animation is marked 255, the entity flag is set and the task's position is reset to the
        // actor's current position.
        if (setup.Mode == 0) {
            SpriteVm.Tick(task);
            if (task.TravelU16(0xC) == 255 && (uint)actor < (uint)_interpreter.Entities.Length) {
                entity.WalkAnimation = 255;
                _interpreter.Entities[actor].Flags4 |= 0x1000000u;
                var current = ActorPosition(actor);
                task.Set32(0, current.X);
                task.Set32(4, current.Y);
                task.Set32(8, current.Z);
            }
        }
        // Marks the actor as drawn and forgets its last shown frame, so PresentSprites sends the
        // new frame even if the name matches.
        _spritesDrew.Add(actor);
        _shownFrames.Remove(actor);
        PresentSprites();
    }

    /// <summary>
    /// Same fixed-base mapping as OverlayHalf for a single byte; addresses outside the overlay read
    /// 0.
    /// </summary>
    private int OverlayByte(uint address) {
        long index = address - 0x8006FAF0L;
        return index >= 0 && index < _overlay.Length ? _overlay[index] : 0;
    }

    /// <summary>
    /// Plays the actor's current animation, with 255 treated as 0. Under Flags4 bit 0x2000 it goes
    /// to a rig selected by Flags12C bits 13 to 15. Animations below 16 look up their clip in an
    /// overlay byte table; others subtract 16, so 20 plays clip 4. Otherwise the sprite task
    /// restarts unless bit 0x1000000 is set.
    /// </summary>
    private bool AnimateSprite(int actor) {
        uint flags = (uint)((uint)actor < (uint)_interpreter.Entities.Length ? _interpreter.Entities[actor].Flags4 : 0);
        int animation = (short)Actor(actor).Animation;
        if (animation == 255) animation = 0;
        if ((flags & 0x2000u) != 0) {
            int model = (int)_interpreter.Entities[actor].Flags12C >>> 13 & 7;
            int clip = animation < 16
                ? OverlayByte(0x800ADFB8u + (uint)animation)
                : animation - 16;
            if (GearRigs.Has(model)) StartRigAnimation(model, clip);
            _interpreter.Rigs.Animation[model] = clip;
            return true;
        }
        // False means no rig and no sprite task; ActorChanged then falls back to a named
        // presentation animation.
        if (!_spriteTasks.TryGetValue(actor, out var task)) return false;
        if ((flags & 0x1000000u) == 0) SpriteVm.StartAnimation(task, animation);
        return true;
    }

    /// <summary>
    /// Model facing sets the heading directly; sprite facing is turned relative to the drawn view
    /// heading.
    /// </summary>
    public void ObjectFacing(int actor, int facing, bool model) {
        if (!_spriteTasks.TryGetValue(actor, out var task)) return;
        if (model) SpriteVm.SetHeading(task, facing);
        else SpriteVm.Direction(task, (short)(State.Camera.DrawnViewHeading + facing));
    }

    /// <summary>
    /// Skipped entirely while control holds drawing. Tasks of entities with object flags 0x40 (not
    /// 0x20) tick unless Flags4 has 0x200 without 0x400, 0x1000, or Flags0 bit 1. Others tick only
    /// with Flags4 bit 0x1000000.
    /// </summary>
    private void SpriteFrame() {
        if (State.Control.DrawHeld) return;
        if (_spriteVm is { } vm && vm.Tasks.Count > 0) vm.Frame();
        foreach (var (actor, task) in _spriteTasks) {
            if ((uint)actor >= (uint)_interpreter.Entities.Length) continue;
            var entity = _interpreter.Entities[actor];
            bool ticks = (entity.ObjectFlags & 0x60) == 0x40
                ? (entity.Flags4 & 0x600u) != 0x200u && (entity.Flags4 & 0x1000u) == 0 && (entity.Flags0 & 1u) == 0
                : (entity.Flags4 & 0x1000000u) != 0;
            if (ticks) SpriteVm.Tick(task);
        }
        PresentSprites();
    }

    /// <summary>
    /// Shows or hides each sprite character only when its framed state changes. Unseen actors
    /// default to framed, so a task on frame 0 hides on the first pass. Drawn actors then get a
    /// frame name like frame.7, or frame.7.m when word 0x3C has bit 8, sent only if it differs from
    /// the last shown.
    /// </summary>
    private void PresentSprites() {
        foreach (var (actor, task) in _spriteTasks) {
            bool framed = task.Frame != 0;
            if (_framedSprites.GetValueOrDefault(actor, true) != framed) {
                _framedSprites[actor] = framed;
                string id = Id(actor);
                if (_mount.Field.HasActor(id)) _mount.Field.SetCharacterVisibility(id, framed);
            }
        }
        foreach (int actor in _spritesDrew) {
            if (!_spriteTasks.TryGetValue(actor, out var task) || task.Frame == 0) continue;
            string frame = $"frame.{task.Frame}{((task.U32(0x3C) & 8u) != 0 ? ".m" : "")}";
            if (_shownFrames.GetValueOrDefault(actor) == frame) continue;
            string id = Id(actor);
            if (_mount.Field.HasActor(id)) _mount.Field.SetActorAnimation(id, frame);
            _shownFrames[actor] = frame;
        }
        // The drawn set is emptied each pass, so only tasks drawn since the last pass get new
        // frame names.
        _spritesDrew.Clear();
    }

    private readonly HashSet<int> _spritesDrew = new();

    private readonly Dictionary<int, BattleEffectTask> _spriteTasks = new();
    private readonly Dictionary<BattleEffectTask, int> _spriteActors = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<int, string> _shownFrames = new();
    private readonly Dictionary<int, bool> _framedSprites = new();

    /// <summary>
    /// No task reads as signal 0 here, but as null from TravelSignal, which lets callers tell a
    /// missing task from a cleared signal.
    /// </summary>
    public int SpriteSignal(int actor) =>
        _spriteTasks.TryGetValue(actor, out var task) ? task.Signal : 0;
    public void ClearSpriteSignal(int actor) {
        if (_spriteTasks.TryGetValue(actor, out var task)) task.Signal = 0;
    }
    public int? TravelSignal(int actor) =>
        _spriteTasks.TryGetValue(actor, out var task) ? task.Signal : null;

    public void ResetPad() => State.Input.ResetQueue();

    /// <summary>
    /// Blend 1 is additive and 2 subtractive; any other mode mixes.
    /// </summary>
    public void SpriteBlend(int actor, int mode) {
        base.SpriteBlend(actor, mode);
        string id = Id(actor);
        if (!_mount.Field.HasActor(id)) return;
        string blend = mode switch { 1 => "add", 2 => "subtract", _ => "mix" };
        _mount.Field.ApplySpriteStyle(id, new PortableSpriteStyle(Blend: blend));
    }

    /// <summary>
    /// Only the low 16 bits of the directory word are returned.
    /// </summary>
    public int DirectoryWord(int index) => _disc.Directories[index] & 0xFFFF;
    /// <summary>
    /// Field file numbers start at 2 in directory 4, so file 2 is entry 0.
    /// </summary>
    public byte[] ReadFieldFile(int number) => _disc.DirectoryFile(4, number - 2);
    /// <summary>
    /// A CLUT Y of -1 leaves the palette position to the TIM. A non-zero width or height overrides
    /// the TIM's own palette size, with zero falling back per side: width 16 and height 0 on a 256
    /// × 1 palette uploads 16 × 1.
    /// </summary>
    public void UploadTim(byte[] file, int x, int y, int clutX, int clutY, int clutWidth, int clutHeight) {
        var tim = PsxTim.Read(file);
        (int X, int Y)? clutPos = clutY != -1 ? (clutX, clutY) : null;
        (int W, int H)? clutSize = tim.Clut is { } clut && (clutWidth != 0 || clutHeight != 0)
            ? (clutWidth != 0 ? clutWidth : clut.Width, clutHeight != 0 ? clutHeight : clut.Height)
            : null;
        Vram.Upload(tim, (x, y), clutPos, clutSize);
    }

    /// <summary>
    /// Pushes changed background pictures to the presentation. A panorama with height 0 is ignored,
    /// and the palette index is shifted left by 6. The anchor is divided by 64 with its second
    /// value negated. Anything else sets a gradient from bands at offsets 0, 4 and 8 scaled to 0–1,
    /// plus a signed factor over 256.
    /// </summary>
    public void BackgroundPictureChanged(FieldBackgroundChange change) {
        base.BackgroundPictureChanged(change);
        var pictures = State.Pictures;
        System.Numerics.Vector3 Band(int at) =>
            new(pictures.Gradient[at] / 255f, pictures.Gradient[at + 1] / 255f, pictures.Gradient[at + 2] / 255f);
        switch (change) {
            case FieldBackgroundChange.Panorama: {
                if (pictures.PanoramaHeight == 0) return;
                int width = pictures.PanoramaWidth, height = pictures.PanoramaHeight;
                var image = Vram.DecodeSpan(pictures.PanoramaX, pictures.PanoramaY, width, height,
                    pictures.PanoramaDepth, pictures.PanoramaPalette << 6);
                _mount.Field.SetBackgroundPanoramaPicture("field.panorama", PortableFieldDiscDocument.ToRaster(image),
                    new System.Numerics.Vector2(width, height));
                _mount.Field.SetBackgroundPanorama("field.panorama", (short)pictures.PanoramaTurns);
                return;
            }
            case FieldBackgroundChange.Anchor:
                _mount.Field.SetBackgroundAnchor(pictures.Anchor98 / 64f, -pictures.Anchor94 / 64f);
                return;
            default:
                _mount.Field.SetBackgroundColors("field.gradient", Band(0), Band(4), Band(8), (short)pictures.GradientAc / 256f);
                return;
        }
    }

    /// <summary>
    /// Without a battling callback the result is 1 at once. Otherwise BattlingResult stays as it
    /// was until the callback reports a win (1) or loss (0), with every argument narrowed to a
    /// byte.
    /// </summary>
    public override void RequestBattling(int launch, int rule, int playerGear, int opponentGear, int rounds, int level) {
        if (_onBattling is null) {
            BattlingResult = 1;
            return;
        }
        var request = new BattlingRequest((BattlingLaunch)(byte)launch, (BattlingRule)(byte)rule,
            (byte)playerGear, (byte)opponentGear, (byte)rounds, (byte)level);
        _onBattling(request, won => BattlingResult = won ? 1 : 0);
    }

    void IFieldHost.ActorSprite(int actor, in FieldSpriteSetup setup) => ActorSprite(actor, setup);

    void IFieldHost.OpenDialogueWindow(in FieldDialogueRequest request) => OpenDialogueWindow(in request);

    /// <summary>
    /// Resolves the setup's placement to a sprite member, skipping actors the presentation lacks
    /// and members out of range. Each member's bank is parsed once and reused; its bank name
    /// includes field, member and variant.
    /// </summary>
    public void ActorSprite(int actor, in FieldSpriteSetup setup) {
        base.ActorSprite(actor, setup);
        string id = Id(actor);
        if (!_mount.Field.HasActor(id)) return;
        var placement = FieldSpritePlacement.For(_archive, setup);
        int member = placement.Member;
        if ((uint)member >= (uint)_spriteMembers.Count) return;
        if (!_spriteBanks.TryGetValue(member, out var bank))
            _spriteBanks[member] = bank = new SpriteBank(_spriteMembers[member].ToArray());
        BindActorSprite(actor, id, setup, placement, bank, member,
            $"f{FieldId}_m{member}_v{placement.Variant}");
    }

    /// <summary>
    /// Party sprites use the slot as every setup value. A slot without an assigned drawing (255)
    /// uses the character itself when the field word has neither of the top two bits set. Otherwise
    /// it uses gear id + 16, with no gear counting as 0. For example character 2 without gear in
    /// field 0x8123 loads drawing 16 from field file 21.
    /// </summary>
    public void PartyMemberSprite(int actor, int character, int slot, int clutBank = 1) {
        base.PartyMemberSprite(actor, character, slot, clutBank);
        string id = Id(actor);
        if (!_mount.Field.HasActor(id)) return;
        var setup = new FieldSpriteSetup(slot, slot, clutBank, 0, slot, 1);
        var placement = FieldSpritePlacement.For(_archive, setup);
        int drawing = (uint)slot < (uint)State.PartyDrawings.Length ? State.PartyDrawings[slot] : 255;
        if (drawing == 255) {
            if ((Control.Field & 0xC000) == 0) drawing = character;
            else {
                int gear = CharacterGear(character);
                drawing = (gear == 255 ? 0 : gear) + 16;
            }
        }
        if (!_partyBanks.TryGetValue(drawing, out var bank))
            _partyBanks[drawing] = bank = new SpriteBank(BramezoDisc.Unpack(ReadFieldFile(drawing + 5)));
        // Adding 10000 keeps party drawing keys apart from field member keys in the decoded-bank
        // cache.
        BindActorSprite(actor, id, setup, placement, bank, 10000 + drawing,
            $"party_d{drawing}_s{slot}");
    }

    /// <summary>
    /// Palettes are uploaded on every bind, even when the decoded bank is cached, so VRAM matches
    /// the placement. The presentation character is set only if the bank has frames, but the sprite
    /// task is always set up.
    /// </summary>
    private void BindActorSprite(int actor, string id, in FieldSpriteSetup setup,
        FieldSpritePlacement placement, SpriteBank bank, int cacheKey, string bankName) {
        placement.UploadPalettes(bank, Vram);
        var key = (cacheKey, placement.Clut.X, placement.Clut.Y, placement.Variant);
        if (!_decodedSpriteBanks.TryGetValue(key, out var portable)) {
            portable = PortableCharacterBankBuilder.FromSpriteBank(bank, SpriteHost.Field,
                placement.Sheet(Vram), placement.Variant, bankName);
            _decodedSpriteBanks[key] = portable;
        }
        if (portable.Bank.Frames.Count > 0) {
            _mount.Field.SetCharacter(id, portable.Bank, portable.Images);
            _mount.Field.SetCharacterVisibility(id, true);
        }
        SetUpSpriteTask(actor, setup, bank, placement);
    }

    public void ReadPartyDrawing(int slot, int drawing) {
        if ((uint)slot < (uint)State.PartyDrawings.Length) State.PartyDrawings[slot] = drawing;
    }

    public void JoinParty(int slot, int character) => _world.JoinParty(character);

    public void LeaveParty(int slot) => _world.LeaveParty(_world.PartyIdentity(slot));

    /// <summary>
    /// Resets the actor to layer 0 and, for scene objects, puts it back at its original X and Z in
    /// whole field units (scene position × 64).
    /// </summary>
    public void RecreateActor(int actor) {
        SetActorLayer(actor, 0);
        if (actor >= 0 && actor < _sceneData.Objects.Count) {
            var pos = _sceneData.Objects[actor].Position;
            PlaceActor(actor, (int)Math.Round(pos[0] * 64), (int)Math.Round(pos[2] * 64));
        }
    }

    /// <summary>
    /// Copies the leader's layer and exact position, including height; a leader without a position
    /// leaves the actor unchanged.
    /// </summary>
    public void PlaceAtActor(int actor, int leader) {
        if (!Positions.TryGetValue(leader, out var spot)) return;
        SetActorLayer(actor, ActorLayer(leader));
        Positions[actor] = spot;
        string id = Id(actor);
        if (_mount.Field.HasActor(id)) _mount.Field.SetActorPosition(id, ToScene(spot));
    }

    /// <summary>
    /// Places the actor on the entrance's layer and spot and returns its camera and facing; an
    /// unknown entrance returns null and changes nothing.
    /// </summary>
    public (int Camera, int Facing)? PlaceAtEntry(int actor, int entry) {
        if ((uint)entry >= (uint)_entrances.Count) return null;
        var entrance = _entrances[entry];
        SetActorLayer(actor, entrance.Layer);
        PlaceActor(actor, entrance.X, entrance.Z);
        return (entrance.Camera, entrance.Facing);
    }

    /// <summary>
    /// Height comes from the walkmesh surface when the actor's layer is below the last and a
    /// surface is found, otherwise 0. Coordinates are shifted into 16.16. The located surface is
    /// cleared before the interpreter locates it again.
    /// </summary>
    public void PlaceActor(int actor, int x, int z) {
        int layer = ActorLayer(actor);
        int height = 0;
        if ((uint)layer < (uint)(_walkmesh.Layers.Length - 1) && _walkmesh.Layers[layer].Surface(x, z, out int surface) >= 0)
            height = surface;
        MoveActorTo(actor, new Fixed3(x << 16, height << 16, z << 16));
        Actor(actor).Located = null;
        _interpreter.LocateSurface(actor);
    }

    /// <summary>
    /// Only Y changes. The presentation gets -y / 64 directly, so height 128 becomes -2.0 in scene
    /// units.
    /// </summary>
    public void SetActorHeight(int actor, int y) {
        if (Positions.TryGetValue(actor, out var position))
            Positions[actor] = new Fixed3(position.X, y << 16, position.Z);
        string id = Id(actor);
        if (_mount.Field.HasActor(id)) {
            var p = _mount.Field.ActorPosition(id);
            _mount.Field.SetActorPosition(id, new System.Numerics.Vector3(p.X, -y / 64f, p.Z));
        }
    }

    public void MoveActorTo(int actor, Fixed3 position) {
        Positions[actor] = position;
        string id = Id(actor);
        if (_mount.Field.HasActor(id)) _mount.Field.SetActorPosition(id, ToScene(position));
    }

    public void ActorVisible(int actor, bool visible) {
        base.ActorVisible(actor, visible);
        string id = Id(actor);
        if (_mount.Field.HasActor(id)) _mount.Field.SetActorVisible(id, visible);
        _mount.Field.SetCharacterVisibility(id, visible);
    }

    /// <summary>
    /// Applies one kind of actor change to the presentation. Scale 4096 is 1.0, so 2048 gives 0.5,
    /// and 0 becomes 0.0001. Rotations use 2048 units per half turn, with X and Z negated.
    /// </summary>
    public void ActorChanged(int actor, ActorChange change) {
        float Factor(short value) => value != 0 ? value / 4096f : 0.0001f;
        string id = Id(actor);
        if (!_mount.Field.HasActor(id)) return;
        var entity = Actor(actor);
        switch (change) {
            case ActorChange.Animation:
                // Sprite and rig actors animate through AnimateSprite; others get a named
                // animation such as animation.5.
                if (!AnimateSprite(actor))
                    _mount.Field.SetActorAnimation(id, "animation." + ((short)entity.Animation).ToString(System.Globalization.CultureInfo.InvariantCulture));
                break;
            case ActorChange.Scale:
                _mount.Field.SetActorScale(id, new System.Numerics.Vector3(
                    Factor(entity.ScaleX), Factor(entity.ScaleY), Factor(entity.ScaleZ)));
                break;
            case ActorChange.Rotation:
                float rx = -(short)entity.RotationX * (MathF.PI / 2048f);
                float ry = (short)entity.RotationY * (MathF.PI / 2048f);
                // System.Numerics multiplies row vectors, so Z rotation applies first, then X,
                // then Y.
                var rotation = System.Numerics.Matrix4x4.CreateRotationZ(-(short)entity.RotationZ * (MathF.PI / 2048f))
                             * System.Numerics.Matrix4x4.CreateRotationX(rx)
                             * System.Numerics.Matrix4x4.CreateRotationY(ry);
                // A tilt is applied before the main rotation: axis 1 about X, 2 about Y, any other
                // non-zero axis about Z. Axis 0 means no tilt.
                if (_tiltAxes.TryGetValue(actor, out int axis) && axis != 0) {
                    float tilt = (short)entity.Tilt * (MathF.PI / 2048f);
                    var twist = axis switch {
                        1 => System.Numerics.Matrix4x4.CreateRotationX(-tilt),
                        2 => System.Numerics.Matrix4x4.CreateRotationY(tilt),
                        _ => System.Numerics.Matrix4x4.CreateRotationZ(-tilt),
                    };
                    rotation = twist * rotation;
                }
                _mount.Field.SetActorBasisTransform(id, _mount.Field.ActorPosition(id), rotation);
                break;
        }
    }

    /// <summary>
    /// Stores the tilt and its axis, then rebuilds the actor's rotation so both take effect at
    /// once.
    /// </summary>
    public void ActorTilt(int actor, int axis, int angle) {
        Actor(actor).Tilt = (ushort)angle;
        _tiltAxes[actor] = axis;
        ActorChanged(actor, ActorChange.Rotation);
    }

    public void SetLaunch(int enabled, int animation, int ticks) {
        State.Launch.Enabled = (short)enabled;
        State.Launch.Animation = (ushort)animation;
        State.Launch.Ticks = (ushort)ticks;
    }

    /// <summary>
    /// Passes the four dialogue block values from interpreter slots 22, 24, 26 and 28. The anchor's
    /// screen point, raised by 64, is computed through a callback when the window asks for it.
    /// </summary>
    public void OpenDialogueWindow(in FieldDialogueRequest request) {
        var owner = _interpreter.Entities[request.Owner];
        int[] blocks = new int[4];
        for (int block = 0; block < blocks.Length; block++)
            blocks[block] = _interpreter.Get(22 + block * 2);
        int anchor = request.Anchor;
        _dialogueWindows.Open(in request, owner, _interpreter.Entities[anchor].Flags4,
            () => ActorScreenPoint(anchor, -64), TransitionTicks,
            blocks, DialogueBlock, _windowPackets);
    }

    /// <summary>
    /// Projects an actor's position, offset by yOffset, to screen coordinates. An actor without a
    /// position gives the centre (160, 112). The view distance is the projection, else the camera
    /// distance, else 0x1A0.
    /// </summary>
    public (int X, int Y) ActorScreenPoint(int actor, int yOffset) {
        if (!Positions.TryGetValue(actor, out var p)) return (160, 112);
        var c = State.Camera;
        int view = c.Projection > 0 ? c.Projection : c.Distance > 0 ? c.Distance : 0x1A0;
        var cameraWorld = c.ViewMatrix(c.ViewEye, c.ViewTarget);
        var matrix = FieldProjection.ActorMatrix(Actor(actor), p, 4096, 4096, 4096);
        return FieldProjection.ActorPoint(in cameraWorld, in matrix, yOffset, view);
    }

    public int DialogueTransitionMode { get; private set; }
    /// <summary>
    /// The mode feeds FrameVblanks, so it changes how many vblanks pass per field frame. A negative
    /// tick count keeps the current TransitionTicks.
    /// </summary>
    public void DialogueTransition(int mode, int ticks) {
        DialogueTransitionMode = mode;
        if (ticks >= 0) TransitionTicks = ticks;
    }

    /// <summary>
    /// Loads two portrait files from the disc into the slot's VRAM area using overlay data.
    /// </summary>
    public void UploadPortrait(int slot, int portrait, int file, int second)
        => FieldPortraits.Upload(Vram, _overlay, slot,
            DialoguePortraitPictures.File(_disc, file), DialoguePortraitPictures.File(_disc, second));

    /// <summary>
    /// Field of view is 2·atan(112 / projection) in degrees, clamped to 5–120. Projection 112 gives
    /// 90 degrees, and 512 about 24.7. The applied value is remembered so CameraFrame does not
    /// repeat it.
    /// </summary>
    public void CameraChanged(CameraChange change) {
        if (change == CameraChange.Geometry && State.Camera.Projection > 0) {
            _projectionApplied = State.Camera.Projection;
            float fov = 2 * MathF.Atan(112f / State.Camera.Projection) * (180f / MathF.PI);
            _mount.Field.SetCameraPerspective(Math.Clamp(fov, 5f, 120f), 0.05f, 2000f);
        }
    }

    /// <summary>
    /// Layer 0 is the fade. Inactive clears it. Positive ticks fade from red / 65280 toward 1 or 0
    /// by the sign of the red step: red 65280, negative step and 32 ticks give 1.0 moving -1/32 per
    /// tick. Otherwise it snaps to faded when red is 0. Other layers get a colour effect.
    /// </summary>
    public void ScreenChanged(int layer) {
        ScreenEffect effect = State.Screen.Effects[layer];
        // Each channel's end value is start plus step × ticks over 65280, clamped to 0–1, so red
        // 0, step 2040 and 32 ticks reach 1.0.
        float Channel(int value, int step) =>
            Math.Clamp((value + (long)step * effect.Ticks) / 65280f, 0f, 1f);
        if (layer == 0) {
            if (effect.Active == 0) {
                _mount.Field.FadeScreen(true, 0);
                return;
            }
            if ((short)effect.Ticks > 0) {
                float value = effect.Red / 65280f;
                float target = effect.RedStep < 0 ? 0f : 1f;
                _mount.Field.SetScreenFade(default(ScreenFadeMode), value, (target - value) / effect.Ticks);
                return;
            }
            _mount.Field.FadeScreen(effect.Red == 0, 0);
            return;
        }
        (PortableScreenBlend blend, float surfaceScale, float alpha) = ScreenBlend(effect.Mode);
        var colour = new Rgba32(
            PsxMath.ClipByte((int)MathF.Round(Channel(effect.Red, effect.RedStep) * 255)),
            PsxMath.ClipByte((int)MathF.Round(Channel(effect.Green, effect.GreenStep) * 255)),
            PsxMath.ClipByte((int)MathF.Round(Channel(effect.Blue, effect.BlueStep) * 255)),
            PsxMath.ClipByte((int)MathF.Round(alpha * 255)));
        // The effect lasts at least one tick.
        _mount.Field.SetScreenColorEffect(colour, Math.Max(1, effect.Ticks), blend, false, surfaceScale, true);
    }

    /// <summary>
    /// Blend table shared with the particle quads: 0 is half-alpha mix, 1 additive, 2 subtractive,
    /// 3 additive at a quarter surface scale, others full mix.
    /// </summary>
    internal static (PortableScreenBlend Blend, float SurfaceScale, float Alpha) ScreenBlend(int mode) =>
        mode switch {
            0 => (PortableScreenBlend.Mix, 1f, 0.5f),
            1 => (PortableScreenBlend.Add, 1f, 1f),
            2 => (PortableScreenBlend.Subtract, 1f, 1f),
            3 => (PortableScreenBlend.Add, 1f / 4f, 1f),
            _ => (PortableScreenBlend.Mix, 1f, 1f),
        };

    public void FieldChangeRequested() {
        base.FieldChangeRequested();
        // The destination is the control's field and interpreter variable 2 as entry, read now and
        // acted on at the end of FieldFrame.
        _pendingFieldChange = (Control.Field, _interpreter.Get(2));
    }

    public void RequestBattle(int formation, FieldBattleReturn? destination) {
        base.RequestBattle(formation, destination);
        // With a destination the battle returns to that field and entry and the third handoff
        // argument is false; without one it is true.
        FieldDestination? returnTo = destination is { } target
            ? new FieldDestination(target.Field, target.Entry, 0, 0, null)
            : null;
        _pendingBattle = new BattleHandoff(FieldId, formation, !destination.HasValue, returnTo,
            BattleEntryRegisters.Mode(EntryModes.Item2), null, false);
    }

    public void StartEncounter(int formation) {
        base.StartEncounter(formation);
        // Encounters never carry a return destination and use the other entry mode.
        _pendingBattle = new BattleHandoff(FieldId, formation, true, null,
            BattleEntryRegisters.Mode(EntryModes.Item1), null, false);
    }

    public bool FirstActorOnly => State.ScriptMovie.State == 1;
    public FieldMovie Movie => State.ScriptMovie;
    public bool PartyActorsSuspended { get => State.PartyActorsSuspended; set => State.PartyActorsSuspended = value; }
    public int PartyPlacing { get => State.PartyMoveInstant; set => State.PartyMoveInstant = value; }

    /// <summary>
    /// Out-of-range slots read 255 and writes to them are ignored.
    /// </summary>
    public int PartyActor(int slot)
        => slot >= 0 && slot < State.PartyActors.Length ? State.PartyActors[slot] : 255;
    public void SetPartyActor(int slot, int actor) {
        if (slot >= 0 && slot < State.PartyActors.Length) State.PartyActors[slot] = actor;
    }
    public int PartyCharacter(int slot) => _world.PartyIdentity(slot);

    public bool PartySlotInGear(int slot) => _world.PartyRecord(slot) is { Mounted: true };
    public void BoardGear(int slot) {
        if (_world.PartyRecord(slot) is { } record) record.Mounted = true;
    }
    public void LeaveGear(int slot) {
        if (_world.PartyRecord(slot) is { } record) record.Mounted = false;
    }
    public bool PartyGearGraphics { get => State.GearGraphics; set => State.GearGraphics = value; }
    public int PartyGearMode { get => State.GearGraphicsMode; set => State.GearGraphicsMode = value; }
    /// <summary>
    /// 255 means no roster record or a negative gear id.
    /// </summary>
    public int CharacterGear(int character)
        => _world.Roster.TryGet(character, out var c) && c.Gear.Id >= 0 ? c.Gear.Id : 255;
    public void AssignGear(int character, int gear) {
        if (_world.Roster.TryGet(character, out var record)) _world.AssignGear(record, (sbyte)gear);
    }
    /// <summary>
    /// Covers character ids 0 to 10. Ether restores only EP; otherwise only HP.
    /// </summary>
    public void RestoreCharacters(bool ether) {
        for (int id = 0; id < 11; id++)
            if (_world.Roster.TryGet(id, out var c)) { if (ether) c.Ep = c.MaxEp; else c.Hp = c.MaxHp; }
    }
    public void RestoreCharacter(int character) {
        if (_world.Roster.TryGet(character, out var c)) { c.Hp = c.MaxHp; c.Ep = c.MaxEp; }
    }
    public void RestoreGears() {
        foreach (var gear in _world.Gears) { gear.Hp = gear.MaxHp; gear.Fuel = gear.MaxFuel; }
    }
    public long GearHp(int gear) => gear >= 0 && gear < _world.Gears.Length ? _world.Gears[gear].Hp : 0;
    public void SetGearHp(int gear, long hp) {
        if (gear >= 0 && gear < _world.Gears.Length) _world.Gears[gear].Hp = hp;
    }
    public int CharacterHp(int character) => _world.Roster.TryGet(character, out var c) ? (int)c.Hp : 0;
    public void SetCharacterHp(int character, int hp) {
        if (_world.Roster.TryGet(character, out var c)) c.Hp = hp;
    }
    public int CharacterEp(int character) => _world.Roster.TryGet(character, out var c) ? (int)c.Ep : 0;
    public int CharacterMaxEp(int character) => _world.Roster.TryGet(character, out var c) ? (int)c.MaxEp : 0;
    public void SetCharacterEp(int character, int ep) {
        if (_world.Roster.TryGet(character, out var c)) c.Ep = ep;
    }
    public (int Base, int Extra) CharacterWeight(int character) {
        if (!_world.Roster.TryGet(character, out var c)) return (0, 0);
        return (c.WeightBase, c.WeightExtra);
    }

    public void SetCharacterWeightExtra(int character, int extra) {
        if (_world.Roster.TryGet(character, out var c)) c.WeightExtra = extra & 0xFF;
    }
    public int GearCommandFlags(int character)
        => _world.Roster.TryGet(character, out var c) ? c.GearCommandFlags : 0;
    public void SetGearCommandFlags(int character, int flags) {
        if (_world.Roster.TryGet(character, out var c)) c.GearCommandFlags = flags & 0xFFFF;
    }
    /// <summary>
    /// Bits 0–10 are character availability and 0x0800 is the guest. Characters 0 and 3 plus the
    /// guest read 0x0809. Setting writes every bit back, clearing any not given.
    /// </summary>
    public int RecruitedBits {
        get {
            int bits = _world.GuestRecruited ? 0x0800 : 0;
            for (int id = 0; id < 11; id++)
                if (_world.Roster.TryGet(id, out var c) && c.Available) bits |= 1 << id;
            return bits;
        }
        set {
            _world.GuestRecruited = (value & 0x0800) != 0;
            for (int id = 0; id < 11; id++)
                if (_world.Roster.TryGet(id, out var c)) c.Available = (value & (1 << id)) != 0;
        }
    }
    /// <summary>
    /// Only the low 16 bits are stored.
    /// </summary>
    public int PartyFrameBits {
        get => (int)_world.PartyFrameMask;
        set => _world.PartyFrameMask = (uint)(value & 0xFFFF);
    }
    /// <summary>
    /// Same 0–10 bit layout as RecruitedBits, for party locks; setting overwrites every lock.
    /// </summary>
    public int PartyLockBits {
        get {
            int bits = 0;
            for (int id = 0; id < 11; id++)
                if (_world.Roster.TryGet(id, out var c) && c.PartyLocked) bits |= 1 << id;
            return bits;
        }
        set {
            for (int id = 0; id < 11; id++)
                if (_world.Roster.TryGet(id, out var c)) c.PartyLocked = (value & (1 << id)) != 0;
        }
    }
    /// <summary>
    /// Unknown categories report no slots. ItemSlot reads (0, 0) for any bad index, and SetItemSlot
    /// ignores it.
    /// </summary>
    public int ItemSlots(int category) =>
        category >= 0 && category < _world.Inventory.Categories.Length ? _world.Inventory.Categories[category].Length : 0;
    public (int Item, int Count) ItemSlot(int category, int index) {
        if (category < 0 || category >= _world.Inventory.Categories.Length) return (0, 0);
        var list = _world.Inventory.Categories[category];
        return index >= 0 && index < list.Length ? (list[index].Item, list[index].Quantity) : (0, 0);
    }
    public void SetItemSlot(int category, int index, int item, int count) {
        if (category < 0 || category >= _world.Inventory.Categories.Length) return;
        var list = _world.Inventory.Categories[category];
        if (index < 0 || index >= list.Length) return;
        list[index].Item = item;
        list[index].Quantity = count;
    }
    public int SavedYggdrasil(int index) => index switch {
        0 => _world.WorldMap.YggdrasilX,
        1 => _world.WorldMap.YggdrasilY,
        2 => _world.WorldMap.YggdrasilZ,
        3 => _world.WorldMap.YggdrasilHeading,
        _ => 0,
    };
    /// <summary>
    /// Values are cut to 16 bits; indexes other than 0–3 are ignored.
    /// </summary>
    public void SetSavedYggdrasil(int index, int value) {
        ushort word = (ushort)(value & 0xFFFF);
        switch (index) {
            case 0: _world.WorldMap.YggdrasilX = word; break;
            case 1: _world.WorldMap.YggdrasilY = word; break;
            case 2: _world.WorldMap.YggdrasilZ = word; break;
            case 3: _world.WorldMap.YggdrasilHeading = word; break;
        }
    }
    public void OverwriteCharacter(int source, int destination) => _world.OverwriteCharacter(source, destination);
    public void OverwriteGear(int source, int destination) => _world.OverwriteGear(source, destination);

    /// <summary>
    /// Held buttons are filtered by the frame mask.
    /// </summary>
    public int Buttons => State.Input.Buttons & State.Input.FrameMask;
    public int AccumulatedButtons { get => State.Input.Accumulated; set => State.Input.Accumulated = value; }
    public int PressedButtons => State.Input.FramePressed;
    public int MoveMask { get => State.Input.MoveMask; set => State.Input.MoveMask = value & 0xFFFF; }

    public bool FieldRunning => State.Control.Running != 0;
    public bool FieldLoopRunning => _fieldLoopRunning;
    public int CurrentField => FieldId;

    /// <summary>
    /// Each image operation informs the base host first and then applies the same change to VRAM.
    /// </summary>
    public void MoveImage(int x, int y, int width, int height, int dx, int dy) {
        base.MoveImage(x, y, width, height, dx, dy);
        Vram.Move(x, y, width, height, dx, dy);
    }
    public void ClearImage(int x, int y, int width, int height, int red, int green, int blue) {
        base.ClearImage(x, y, width, height, red, green, blue);
        Vram.Fill(x, y, width, height, red, green, blue);
    }
    public ushort[] StoreImage(int x, int y, int width, int height) {
        base.StoreImage(x, y, width, height);
        return Vram.Read(x, y, width, height);
    }
    public void LoadImage(int x, int y, int width, int height, ushort[] words) {
        base.LoadImage(x, y, width, height, words);
        Vram.Write(x, y, width, height, words);
    }
}
