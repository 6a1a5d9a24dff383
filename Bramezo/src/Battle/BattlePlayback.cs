/*
 * Turns the battle model's committed actions, scripted events and turn ends into effect-VM
 * drawings, frame by frame. The constructor builds one task per filled slot in Sprites and Bodies,
 * party first; a mounted slot gets a Gear body without a sprite, and BattleGears is created when
 * first needed. Each Frame call runs the VM passes, then advances in fixed order a cast request,
 * the ability party clearing, an approach walk, a scripted cast, the action list's step and the
 * turn-end close, and writes sprite positions back. Multi-frame steps keep their progress in
 * fields and resume on later calls.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Bramezo.Combat;

namespace Bramezo.Battle;

/// <summary>
/// Plays a battle's outcome through the drawing layer instead of cutting it short.
/// </summary>
public sealed class BattlePlayback : IBattleEffectHost
{
    /// <summary>The battle drawing keeps the battle loader's directory.</summary>
    public const int BattleLoaderDirectory = 12;

    /// <summary>The battle loader is the directory's second member.</summary>
    public const int BattleLoaderNumber = 2;

    /// <summary>
    /// The length of every per-slot array here. Slots below PartyCapacity are the party and the
    /// rest are enemies, so 11 leaves slots 3 to 10 for enemies.
    /// </summary>
    private const int EntityCapacity = 11;
    /// <summary>
    /// Party slots 0 to 2 are the only ones that get a picture place built from widths, an attack
    /// set in _attackSets, and handling by the ability party clearing.
    /// </summary>
    private const int PartyCapacity = 3;

    /// <summary>
    /// The party-clearing state machine that ClearParty starts and that ObserveAbilityPartyExit and
    /// AdvanceAbilityParty step each frame. The kind is the ability resource's two flag bits, 1 to
    /// 3. Kind 1 clears every party Gear, any other kind keeps the actor's Gear, and kind 2 also
    /// leaves the actor unboarded at reload.
    /// </summary>
    private AbilityPartyStep _abilityPartyStep;
    private int _abilityPartyKind;
    private bool _abilityExitBusy;
    private bool _abilityPartyCastStarted;
    /// <summary>
    /// The frame count at which the Effect step ended; Reload waits until two more frames have
    /// passed.
    /// </summary>
    private long _abilityPartyFrame;
    /// <summary>
    /// The continuation ClearParty received. AdvanceAbilityParty runs it once, at ExitFrame, after
    /// the Gears have been released.
    /// </summary>
    private Action? _abilityPartyReady;
    private readonly Bramezo.Combat.BattleEncounter _encounter;
    private readonly Func<int> _random;
    private readonly Disc.BramezoDisc _disc;
    private readonly int _enemySet;
    private readonly byte[] _arenaConfiguration;
    /// <summary>
    /// Board's progress for the single slot that may board at a time: the step from 0 to 3, the
    /// frame that step began, and the sprite being retired.
    /// </summary>
    private int _boardStep;
    private long _boardFrame;
    private BattleEffectTask? _boardSprite;
    private bool _recordBeginPending;
    private int _driverPreludeFrames;
    /// <summary>
    /// True between OpenDriver and either CloseDriver or CancelPreviewDriver. While it is false,
    /// hit cues only clear the pending numbers and Gear hit cues do nothing.
    /// </summary>
    private bool _driverOpen;
    /// <summary>
    /// The last Controls.PreviewReset value seen. Frame snaps the actor home when the value
    /// changes, not because of what the value is.
    /// </summary>
    private long _previewResetSeen;
    private bool _fullEndCountPassed;
    /// <summary>
    /// Makes EnterFullDriverEnd act once per driver; OpenDriver clears it.
    /// </summary>
    private bool _fullEndEntered;
    /// <summary>
    /// The current step's drawing task, and whether its Cycle hook has reported the end of that
    /// same task. StepBusy holds the step while _drawing is set and _cycled is false.
    /// </summary>
    private BattleEffectTask? _drawing;
    private bool _cycled;
    /// <summary>
    /// Frames left in a Delay step; StepBusy spends one per call.
    /// </summary>
    private int _delay;

    /// <summary>The turn's action themes (names, camera, attacks).</summary>
    public Action<BattleAction>? Interface;

    /// <summary>
    /// Receives each task the VM reports as drawn, spawned or released.
    /// </summary>
    public Action<BattleEffectTask>? Presentation;

    /// <summary>The Gear controller handoff of an animation (800aa454).</summary>
    public Action<int, int, int>? GearAnimationStart;

    /// <summary>The observer of a downstream consumer; null collapses the move to the count.</summary>
    public System.Action<int, int, int, int, int, int>? VramMove;

    /// <summary>
    /// Set while a scripted Gear action runs and cleared when it ends. While it is set,
    /// RecordResult reads the event record and Gear hit cues are not dispatched.
    /// </summary>
    private bool _gearEvent;
    /// <summary>
    /// Once StartEventGearAction sets this, RecordResult reads the event record whenever no
    /// committed action awaits playback.
    /// </summary>
    private bool _eventRecord;

    /// <summary>Battle's fade.</summary>
    public Action<int, int, int, int, int>? Fader;

    /// <summary>Battle's camera shake.</summary>
    public Action<int, int, int, int>? Tremor;

    /// <summary>The live sound routine's requests.</summary>
    public Action<BattleEffectTask, object?, int, uint>? Sounds;

    /// <summary>
    /// Whether the Gear sound bank has been loaded since the last attack-sound registration.
    /// RetireEventGearAction loads the bank once, and RegisterAttackSounds clears the flag.
    /// </summary>
    private bool _gearBank;

    /// <summary>The gear bank's module load.</summary>
    public Action? LoadGearBank;

    private bool _driverEnded;
    /// <summary>
    /// Whether a sound bundle is registered now. FreeBundle releases it, and CastSounds registers
    /// an ability's bundle only when none is registered.
    /// </summary>
    private bool _bundleRegistered;

    /// <summary>A bundle registration, slot-keyed.</summary>
    public Func<int, object>? RegisterBundle;

    /// <summary>A bundle's release.</summary>
    public Action? ReleaseBundle;

    public Action? LoadVoiceBank;

    /// <summary>The resident picture restore at the bundle's free.</summary>
    public Action? ReloadResidentPictures;

    /// <summary>
    /// The object that stands for the registered bundle. FreeBundle detaches tasks whose SoundSet
    /// holds this same reference.
    /// </summary>
    private object? _bundleSet;
    /// <summary>
    /// The approach walk of the current step, or null. StepBusy holds the step until the walk has
    /// arrived.
    /// </summary>
    private TravelState? _travel;

    /// <summary>The mounted body's drawing height (+36).</summary>
    public Func<int, int>? GearHeight;

    /// <summary>
    /// Frames counted since construction. StartPulse receives this count when Gears are created
    /// partway through a battle.
    /// </summary>
    private int _gearFrames;

    /// <summary>The drawing variant of the prepared ability or item.</summary>
    public int PreparedVariant;

    /// <summary>The connection of the character-picture residency the ability chain re-reads.</summary>
    public Action<int>? LoadAbilityPictures;

    /// <summary>The ability resource's sound registration.</summary>
    public Func<int, object>? RegisterAbilitySounds;

    /// <summary>The cast's BGM duck/restore.</summary>
    public Action<int, int>? MusicFade;

    /// <summary>
    /// Set by an item's cast request so that RunCast plays motion 19 instead of 18; RunCast then
    /// clears it.
    /// </summary>
    private bool _itemCast;
    /// <summary>
    /// A one-entry cache of the last ability bank. LoadAbilityBank reuses it while the resource
    /// number matches _abilityBankNumber.
    /// </summary>
    private Disc.SpriteBank? _abilityBank;
    /// <summary>
    /// Loaded at first use by a technique drawing and kept for the rest of the battle.
    /// </summary>
    private Disc.BattleOverlayTables? _overlay;
    /// <summary>
    /// Whether the current step waits for a Gear action. A Return does not set it, so a Return is
    /// not waited for.
    /// </summary>
    private bool _gearAction;
    /// <summary>
    /// The guard that makes BeginEndAnimation run once.
    /// </summary>
    private bool _endAnimationStarted;
    /// <summary>
    /// The scripted cast's state, its caster body, its ability number, and whether the caster's
    /// pose has cycled.
    /// </summary>
    private EventCastStep _eventCastStep;
    private BattleEffectTask? _eventCaster;
    private int _eventCastAbility;
    private bool _eventCastPosed;
    /// <summary>
    /// CloseSequence's resumable step. It starts at 0 and is set back to 0 when the close finishes.
    /// </summary>
    private int _closeStep;
    /// <summary>
    /// Whether the last step's close has run. PlaySequence uses it to wait for pending tasks
    /// without running the close a second time.
    /// </summary>
    private bool _sequenceClosed;
    private bool _sequenceEndsDriver;
    /// <summary>
    /// Set when the close's walk home cycles its animation.
    /// </summary>
    private bool _closeReturned;
    /// <summary>
    /// Set when a Gear falls, so that Falling also polls the Gear controllers until none of them is
    /// falling.
    /// </summary>
    private bool _gearFell;

    /// <summary>Slots whose bodies already lie defeated.</summary>
    public int DefeatedPoses;

    /// <summary>Slots whose fall has already been expanded.</summary>
    public int ExpandedFalls;

    /// <summary>
    /// The turn-end request being played and its step: -2 and -1 cover the result popup, and 0 to 5
    /// cover the close.
    /// </summary>
    private long _turnEndReceipt;
    private int _turnEndStep;
    /// <summary>
    /// A frame counter that Settled and ResultsShown share as a timeout of 2048 calls.
    /// </summary>
    private int _settleFrames;
    private int _turnEndSlot;
    /// <summary>
    /// The pose saved before result animation 10 plays; ResultsShown restores it.
    /// </summary>
    private int _resultPose;

    /// <summary>
    /// -1 means no actor is recorded.
    /// </summary>
    private int _abilityPartyActor = -1;
    /// <summary>
    /// -1 while no slot is boarding.
    /// </summary>
    private int _boardSlot = -1;
    private readonly Dictionary<int, BattleEffectTask> _choreographies = [];
    /// <summary>
    /// The next choreography handle. Starting at 1 makes the first binding return handle 1.
    /// </summary>
    private int _bindings = 1;
    /// <summary>
    /// The last playback receipt that was begun. Its initial -1 makes any first receipt of 0 or
    /// more count as new.
    /// </summary>
    private long _receipt = -1;
    /// <summary>
    /// The slot whose driver is open or being cancelled.
    /// </summary>
    private int _driverOwnerSlot = -1;
    /// <summary>
    /// The consumed result-record row of the current action, or -1. With -1, results are read from
    /// the placement tail instead.
    /// </summary>
    private int _resultRow = -1;
    /// <summary>
    /// Tasks started by scripted events. A hit cue or reaction read on such a task, or on any
    /// descendant of one, uses the event record.
    /// </summary>
    private readonly HashSet<BattleEffectTask> _eventDrawings = [];
    /// <summary>
    /// The slot whose attack sounds RegisterAttackSounds will register. FreeBundle sets it to -1,
    /// which blocks registration until OpenDriver sets a slot again.
    /// </summary>
    private int _bundleSlot = -1;
    private int _abilityBankNumber = -1;
    /// <summary>
    /// Foot bodies whose fall animation Falls started. Falling polls them and clears the list once
    /// all have stopped.
    /// </summary>
    private readonly List<BattleEffectTask> _falling = [];
    /// <summary>
    /// The StatusBits last posted for each slot, so StatusDrawings starts and releases only what
    /// changed.
    /// </summary>
    private readonly int[] _statusShown = new int[EntityCapacity];

    /// <summary>The ability resource last loaded, or -1.</summary>
    public int LoadedAbility = -1;

    /// <summary>Each battle slot's sprite task: the party first, then the enemies.</summary>
    public readonly BattleEffectTask?[] Sprites = new BattleEffectTask?[EntityCapacity];

    /// <summary>Each battle slot's body record: a sprite, or a mounted Gear's body.</summary>
    public readonly BattleEffectTask?[] Bodies = new BattleEffectTask?[EntityCapacity];

    /// <summary>The party members' attack sets.</summary>
    private readonly Disc.SpriteBank?[] _attackSets = new Disc.SpriteBank?[PartyCapacity];

    /// <summary>
    /// Read once when the type initialises. When the variable is "1", hit cues with no driver open
    /// write a trace line.
    /// </summary>
    public static bool Trace = Environment.GetEnvironmentVariable("BATTLEFX_TRACE") == "1";

    /// <summary>
    /// The turn-end pose for each StatusClass result, 0 to 8. Pose replaces a 1 with the body's
    /// stance byte at 0xb0, and 21 is the fall pose used by Falls and the lying checks. For
    /// example, class 5 gives pose 20, and class 0 gives the stance.
    /// </summary>
    private static readonly int[] ClassPose = [1, 21, 0, 7, 1, 20, 1, 1, 22];

    /// <summary>
    /// Builds the VM, connects the encounter's displays and boarding to it, creates Gears when
    /// needed, and makes one task per filled slot. Enemy slots read their sprites from the enemySet
    /// roster.
    /// </summary>
    public BattlePlayback(Bramezo.Combat.BattleEncounter encounter, Disc.BramezoDisc disc, int enemySet, byte[] arenaConfiguration, Func<int> random,
        BattleEntryMode entryMode, byte[][]? arenaModel = null)
    {
        EntryMode = entryMode;
        _encounter = encounter;
        _random = random;
        _disc = disc;
        _enemySet = enemySet;
        _arenaConfiguration = arenaConfiguration;
        // The encounter polls Board each frame until it returns true; Board's own steps describe
        // the sequence.
        encounter.BoardingDrawing = Board;
        var executable = disc.Executable();
        Vm = new BattleEffectVm(this)
        {
            Arctangent = Battling.BattlingArctangent.FromExecutable(executable),
            StaticLights = BattleModelPackets.StaticLights.FromExecutable(executable),
            Terrain = new BattleTerrain(arenaConfiguration),
            CommonBank = BattleEffectBanks.Common(disc),
        };
        // The displays share the battle's random source. Their count changes are added into
        // Vm.CountedTasks, which Describe reports.
        encounter.State.Displays.Random = random;
        encounter.State.Displays.CountWindow = () => Vm.CountWindow;
        encounter.State.Displays.CountChange = delta => Vm.CountedTasks += delta;
        Vm.CommonSetRecord.Origin = (896, 0);
        Vm.CommonSetRecord.Clut = (0, 465);
        // The camera starts from two points in the arena configuration. Pos reads each one as
        // three little-endian 16-bit values, at byte offsets 1154 and 1148.
        Camera.Start(Pos(1154), Pos(1148));
        Vm.Camera = Camera;
        encounter.State.Displays.Serial = Vm.NextSerial;
        encounter.State.Displays.InFramePass = true;
        Vm.Objects = encounter.State.Displays;
        // The lambda reads the MusicFade field at call time, so a handler assigned after
        // construction still receives the VM's fades.
        Vm.MusicFade = (volume, ticks) => MusicFade?.Invoke(volume, ticks);
        // Module files are read from disc directory 14, by module number.
        Vm.ModuleFile = module => disc.DirectoryFile(14, module);
        var battle = encounter.State;
        // The drawing stages bypass the action driver in battle, so it opens its own
        // gate.
        battle.Controls.ItemsEnabled = true;
        battle.TurnEnd.Presented = true;
        // One rig set per battle when any party character is mounted.
        for (int i = 0; i < EntityCapacity; i++)
        {
            // The break makes the rig set and its programs start only once, however many slots are
            // mounted.
            if (battle[i].Filled && battle[i].Mounted)
            {
                CreateGears();
                Gears.StartPrograms();
                break;
            }
        }
        // An arena model also needs the Gears, so they are created here when no slot was mounted.
        if (arenaModel != null)
        {
            if (Gears == null)
            {
                CreateGears();
            }
            Gears.SetUpArena(arenaModel);
        }
        // Loaded lazily at the first enemy slot and shared by every later enemy slot.
        Disc.EnemySpriteRoster? enemies = null;
        // The running x offset of the party picture places.
        int attackX = 0;
        for (int i = 0; i < EntityCapacity; i++)
        {
            var participant = battle[i];
            if (!participant.Filled)
            {
                continue;
            }
            // A mounted body is no sprite: its own display is the Gear.
            if (participant.Mounted)
            {
                // GearBody gives the slot a body with no Primary bank. Sprites[i] stays null,
                // which later code uses to tell mounted slots apart.
                GearBody(i);
                continue;
            }
            Disc.SpriteBank self;
            Disc.SpriteBank attackSet;
            // A party member draws from its own sprite bank and has a separate attack bank. An
            // enemy uses its roster entry's bank for both.
            if (i < PartyCapacity)
            {
                self = Disc.BattleSprites.Party(disc, participant.Character.Id);
                attackSet = BattleEffectBanks.PartyAttacks(disc, participant.Character.Id);
            }
            else
            {
                enemies ??= Disc.EnemySpriteRoster.Load(disc, enemySet);
                self = attackSet = enemies.Drawing(participant.EnemyType).Bank;
            }
            var task = new BattleEffectTask { Name = $"slot {i}", Primary = self, Alternate = attackSet };
            task.Initialize();
            task.Slot = i;
            // A non-negative header picks from Primary. A negative header is complemented and
            // picks from Alternate, so header -3 plays Alternate animation 2. Begin relies on this
            // by starting party attacks as ~animation.
            task.Animations = header =>
                header >= 0 ? (task.Primary.Data, task.Primary.AnimationHeader(header)) : (task.Alternate.Data, task.Alternate.AnimationHeader(~header));
            // The alias table starts right after the animation table's AnimationCount + 1
            // halfwords. With 10 animations it begins 22 bytes past the table.
            task.AliasTable = self.AnimationTable + (self.AnimationCount + 1) * sizeof(short);
            // The flag word at 0x3c is 1 during the first SetScale and has bit 2 added before the
            // second, so each call sees a different word.
            task.Set32(0x3c, 1);
            Vm.SetScale(task, 0x1000);
            task.Set32(0x3c, task.U32(0x3c) | 4u);
            Vm.SetScale(task, 0x2000);
            task.Set16(0x82, 0x2000);
            task.Set8(0xb0, 1);
            // Engine coordinates become fixed-point words: multiplied by 64, rounded, and shifted
            // so the whole part sits in the upper 16 bits, with Y negated. X = 1.5 gives 96 << 16,
            // and S16(0x02) later reads the 96 back. Publish reverses this conversion.
            task.Set32(0x0, (int)Math.Round(participant.Position.X * 64f) << 16);
            task.Set32(0x4, (int)Math.Round(-participant.Position.Y * 64f) << 16);
            task.Set32(0x8, (int)Math.Round(participant.Position.Z * 64f) << 16);
            task.Set32(0x78, 0);
            Sprites[i] = task;
            Bodies[i] = task;
            Vm.Add(task);
            // Every actor holds a 32-byte destination record.
            task.Travel = new byte[32];
            // Bit 30 of the flag word; CopyEnemy sets it too when a body takes another's picture
            // place.
            task.Set32(0x3c, task.U32(0x3c) | 0x40000000u);
            if (i < PartyCapacity)
            {
                _attackSets[i] = attackSet;
            }
            // Each sprite starts on animation 1.
            Vm.StartAnimation(task, 1);
            // A party member's picture place accumulates widths starting at 256; an
            // enemy's is its roster entry's.
            var home = i < PartyCapacity ? (256 + attackX, 448) : enemies!.Entries[participant.EnemyType].Origin;
            if (i < PartyCapacity)
            {
                // Each party member's width moves the next member's place. Widths of 40 and 48 put
                // the three members at x 256, 296 and 344.
                attackX += PartyWidth(disc, participant.Character.Id);
            }
            task.SetRecord.Origin = home;
            // Each slot gets its own palette row, 448 plus the slot number.
            task.SetRecord.Clut = (0, 448 + i);
            // Bytes 14 to 17 of Travel hold the picture place as two little-endian shorts.
            // CopyEnemy copies exactly these four bytes.
            BinaryPrimitives.WriteInt16LittleEndian(task.Travel.AsSpan(14), (short)home.Item1);
            BinaryPrimitives.WriteInt16LittleEndian(task.Travel.AsSpan(16), (short)home.Item2);
        }

        // Reads three signed little-endian 16-bit values starting at the given offset. The bytes
        // 10 00 F0 FF 00 00 give (16, -16, 0).
        BattlePoint Pos(int at) => new(
            (short)(arenaConfiguration[at] | arenaConfiguration[at + 1] << 8),
            (short)(arenaConfiguration[at + 2] | arenaConfiguration[at + 3] << 8),
            (short)(arenaConfiguration[at + 4] | arenaConfiguration[at + 5] << 8));
    }

    /// <summary>Directory 12, member 2's picture width of a party character (801eebb4).</summary>
    private static int PartyWidth(Disc.BramezoDisc disc, int character)
    {
        // The loader file holds one width byte per character, starting at 0x562C, so character 3
        // reads byte 0x562F.
        var loader = disc.DirectoryFile(BattleLoaderDirectory, BattleLoaderNumber);
        int at = 0x562C + character;
        // The unsigned compare throws for an index past the file's end, or a negative one, instead
        // of reading outside the file.
        if ((uint)at >= (uint)loader.Length)
        {
            throw new BattleEffectException($"The battle loader (directory {BattleLoaderDirectory} number {BattleLoaderNumber}) has no picture width for character {character} (801e962c).");
        }
        return loader[at];
    }

    public BattleEffectVm Vm { get; }

    /// <summary>Successfully handed-off drawings.</summary>
    public int Drawings { get; private set; }

    /// <summary>Vsyncs drawn so far.</summary>
    public long Frames { get; private set; }

    /// <summary>
    /// Null until something needs it: a mounted slot, an arena model, a boarding, an ability Gear
    /// sub or a reload. CreateGears sets it.
    /// </summary>
    public BattleGears? Gears { get; private set; }

    public BattleEntryMode EntryMode { get; }

    public BattleCamera Camera { get; } = new BattleCamera();

    public int AbilityPartyKind => _abilityPartyKind;

    /// <summary>
    /// True while the party clearing still owns the action step: during Exit and ExitFrame, during
    /// Effect once a cast has started, and during Reload. StepBusy checks it last.
    /// </summary>
    private bool AbilityPartyHeld =>
        _abilityPartyStep is AbilityPartyStep.Exit or AbilityPartyStep.ExitFrame or AbilityPartyStep.Reload
        || _abilityPartyStep == AbilityPartyStep.Effect && _abilityPartyCastStarted;

    /// <summary>An ability that clears the party's Gears before its effect.</summary>
    private void ClearParty(int resource, int kind, Action ready)
    {
        _abilityPartyKind = kind;
        _abilityPartyCastStarted = false;
        _abilityPartyActor = Vm.Actor?.Slot ?? -1;
        int keep = -1;
        // Every kind except 1 keeps the actor's Gear, so those kinds require an actor.
        if (kind != 1)
        {
            if (_abilityPartyActor < 0)
            {
                throw new BattleEffectException($"800b7db4: ability resource {resource:x} (kind {kind}) without an actor (800c3e1c).");
            }
            keep = _abilityPartyActor;
        }
        FrameCamera(0);
        if (kind != 1)
        {
            // Kind 1 keeps all texture places here; AdvanceAbilityParty releases every one of them
            // at ExitFrame instead.
            Gears?.ReleaseTexturePlaces(keep);
        }
        for (int slot = 0; slot < PartyCapacity; slot++)
        {
            // Among the bodies, only Gear bodies lack a Primary bank. So this releases the party's
            // mounted bodies other than the kept one, and leaves sprites untouched.
            if (slot != keep && Bodies[slot] is { } body && body.Primary == null)
            {
                _eventDrawings.Remove(body);
                Vm.Release(body);
                Bodies[slot] = null;
                Sprites[slot] = null;
            }
        }
        // Each remaining Gear controller starts program 5. ObserveAbilityPartyExit then waits for
        // their bytes 52 and 56 to clear.
        for (int slot = 0; slot < PartyCapacity; slot++)
        {
            if (slot != keep && Gears?.Gear(slot) is { } gear)
            {
                Gears.Vm.Start(gear, 5, 0, null);
            }
        }
        _abilityPartyReady = ready;
        // From here the machine runs once per frame: Exit, then ExitFrame, Effect, Reload, and
        // back to None.
        _abilityPartyStep = AbilityPartyStep.Exit;
    }

    private void ObserveAbilityPartyExit()
    {
        // Recomputes _abilityExitBusy each frame, just before AdvanceAbilityParty reads it. The
        // flag is busy while any Gear other than the kept one has byte 52 or 56 nonzero.
        if (_abilityPartyStep != AbilityPartyStep.Exit)
        {
            return;
        }
        int keep = _abilityPartyKind == 1 ? -1 : _abilityPartyActor;
        _abilityExitBusy = false;
        for (int slot = 0; slot < PartyCapacity; slot++)
        {
            if (slot != keep && Gears?.Gear(slot) is { } gear && (gear.U8(52) != 0 || gear.U8(56) != 0))
            {
                _abilityExitBusy = true;
            }
        }
    }

    private void AdvanceAbilityParty()
    {
        // Each case returns, so at most one transition happens per frame.
        switch (_abilityPartyStep)
        {
            case AbilityPartyStep.Exit:
                if (_abilityExitBusy)
                {
                    return;
                }
                // The Gears' release waits one more frame, in ExitFrame.
                _abilityPartyStep = AbilityPartyStep.ExitFrame;
                return;
            case AbilityPartyStep.ExitFrame:
            {
                int keep = _abilityPartyKind == 1 ? -1 : _abilityPartyActor;
                for (int slot = 0; slot < PartyCapacity; slot++)
                {
                    if (slot != keep)
                    {
                        Gears?.Vm.Release(slot);
                    }
                }
                if (_abilityPartyKind == 1)
                {
                    Gears?.ReleaseTexturePlaces(-1);
                }
                // The step becomes Effect, and the continuation is cleared, before it runs. A
                // continuation that starts another clearing therefore keeps its own callback and
                // step.
                _abilityPartyStep = AbilityPartyStep.Effect;
                var ready = _abilityPartyReady;
                _abilityPartyReady = null;
                ready?.Invoke();
                return;
            }
            case AbilityPartyStep.Effect:
                // The effect ends once the VM has raised its signal and no counted tasks remain;
                // the bundle is freed at that point.
                if (!Vm.SignalRaised || Vm.PendingTasks != 0)
                {
                    return;
                }
                FreeBundle();
                _abilityPartyFrame = Frames;
                _abilityPartyStep = AbilityPartyStep.Reload;
                return;
            case AbilityPartyStep.Reload:
                // Reboarding waits two frames after the effect. Entering Reload at frame 100
                // reboards at frame 102.
                if (Frames - _abilityPartyFrame < 2)
                {
                    return;
                }
                for (int slot = 0; slot < PartyCapacity; slot++)
                {
                    var participant = _encounter.State[slot];
                    // Only mounted party members whose Gear id is below 17 reboard. With kind 2
                    // the actor is skipped, since its Gear was kept.
                    if (participant.Mounted && (uint)participant.Character.Gear.Id < 17u
                        && (_abilityPartyKind != 2 || slot != _abilityPartyActor))
                    {
                        if (Gears == null)
                        {
                            CreateGears();
                        }
                        Gears.Board(slot);
                        GearBody(slot);
                    }
                }
                // Returning to None releases the step in AbilityPartyHeld.
                _abilityPartyKind = 0;
                _abilityPartyStep = AbilityPartyStep.None;
                _abilityPartyCastStarted = false;
                return;
            default:
                return;
        }
    }

    private void CreateGears()
    {
        // Wires the Gears to this playback's result, record, hit and image-move callbacks, and to
        // the shared VM, camera and random source. Gears is assigned last, after StartPulse has
        // received the frames counted so far.
        var gears = new BattleGears(_encounter, _disc, _enemySet, _arenaConfiguration, Vm.Terrain, Camera, Vm.Arctangent, _random);
        // GearAnimation depends on this handoff and throws if no Gears exist yet.
        GearAnimationStart = gears.TargetAnimation;
        gears.Results = GearResult;
        gears.RecordKind = RecordKind;
        gears.HitDisplay = GearHits;
        gears.Effects = Vm;
        gears.CommonSet = Vm.CommonBank;
        gears.EntryMode = (byte)EntryMode;
        gears.VramMove = MoveImage;
        gears.StartPulse(_gearFrames);
        Gears = gears;
    }

    /// <summary>The effect subs that load, start and free an ability's Gear.</summary>
    public void AbilityGear(int sub, int operand, int actorSlot, int targetMask)
    {
        // Creates Gears at first use. Sub 0x46 loads the ability Gear named by the operand, 0x47
        // starts it with the actor and the target mask, 0x51 frees it, and any other sub throws.
        if (Gears == null)
        {
            CreateGears();
        }
        var gears = Gears;
        switch (sub)
        {
            case 0x46:
                gears.LoadAbilityGear(operand);
                return;
            case 0x47:
                gears.StartAbilityGear(operand, actorSlot, targetMask);
                return;
            case 0x51:
                gears.FreeAbilityGear();
                return;
            default:
                throw new BattleEffectException($"Effect sub {sub:x2} is not an ability Gear routine.");
        }
    }

    private BattleEffectTask GearBody(int slot)
    {
        // Returns the slot's existing body unchanged, so a slot boarded twice keeps its first
        // body. A new body has no Primary bank; ClearParty and StartEventCast use that to tell a
        // Gear body from a sprite. ReadBodies fills its position from the encounter.
        if (Bodies[slot] is { } existing)
        {
            return existing;
        }
        var body = new BattleEffectTask { Name = $"gear slot {slot}" };
        body.Initialize();
        body.Slot = slot;
        body.Set16(0x2c, 0x1000);
        body.Set16(0x82, 0x2000);
        return Bodies[slot] = body;
    }

    /// <summary>A party member boards its Gear; true once the boarding has finished.</summary>
    public bool Board(int slot)
    {
        // Board is polled. The first call for a new slot sets up and returns false, and each later
        // call advances one step. A second slot may not start while another is boarding, and only
        // a party slot with a sprite may board.
        if (_boardSlot != slot)
        {
            if (_boardSlot >= 0)
            {
                throw new BattleEffectException($"800baf48: slot {slot} boards while slot {_boardSlot} is still boarding.");
            }
            var sprite = (uint)slot < PartyCapacity ? Sprites[slot] : null;
            if (sprite == null)
            {
                throw new BattleEffectException($"800baf48: battle slot {slot} has no sprite task to board from (800ccb68).");
            }
            // The camera frames the boarding slot's bit first, then mask 0.
            FrameCamera(1 << slot);
            FrameCamera(0);
            FreeBundle();
            Vm.StartAnimation(sprite, 22);
            _boardSlot = slot;
            _boardStep = 0;
            _boardSprite = sprite;
            _boardFrame = Frames;
            return false;
        }
        switch (_boardStep)
        {
            case 0:
                // Step 0 waits while animation 22 still runs, until its wait reaches 0 or another
                // animation replaces it.
                if (_boardSprite!.Wait != 0 && _boardSprite.Animation == 22)
                {
                    return false;
                }
                _boardStep = 1;
                _boardFrame = Frames;
                return false;
            case 1:
                // Step 1 waits for the next frame before retiring the sprite, its body and its
                // attack set.
                if (Frames == _boardFrame)
                {
                    return false;
                }
                _eventDrawings.Remove(_boardSprite!);
                Vm.Release(_boardSprite!);
                Sprites[slot] = null;
                Bodies[slot] = null;
                _attackSets[slot] = null;
                _boardStep = 2;
                _boardFrame = Frames;
                return false;
            case 2:
                // Step 2 waits two frames, then boards the Gear and gives the slot its Gear body.
                // Step 3 is reached on the following call, which returns true and frees the
                // boarding for another slot.
                if (Frames - _boardFrame < 2)
                {
                    return false;
                }
                if (Gears == null)
                {
                    CreateGears();
                }
                Gears.Board(slot);
                GearBody(slot);
                _boardStep = 3;
                return false;
            default:
                _boardSlot = -1;
                _boardSprite = null;
                return true;
        }
    }

    public (int, int) BindChoreography(int participant, int asset)
    {
        // Binds a choreography bank as a new task and returns the asset with a fresh handle. The
        // camera stays locked in tracking mode until RemoveChoreography.
        var bank = BattleEffectBanks.Choreography(_disc, asset);
        var task = new BattleEffectTask { Name = $"choreography {asset}", Primary = bank, Alternate = bank, Ticker = BattleEffectTicker.Sprite };
        task.Initialize();
        task.Travel = new byte[32];
        // The bank serves as both sets, but a negative header throws here instead of reaching the
        // alternate set.
        task.Animations = header => header < 0
            ? throw new BattleEffectException($"Battle event choreography {asset}: clip {header} names the alternate set, which 801e9978 does not give (+4c).")
            : (bank.Data, bank.AnimationHeader(header));
        task.AliasTable = bank.AnimationTable + (bank.AnimationCount + 1) * sizeof(short);
        // Clears bits 13 to 16 of the word at 0x40 and sets bit 15. A word of 0x1F000 becomes
        // 0x9000.
        task.Set32(0x40, (int)task.U32(0x40) & ~0x1E000 | 0x8000);
        // Clears the low two bits of the flag word at 0x3c.
        task.Set32(0x3c, (int)task.U32(0x3c) & ~3);
        task.Set8(0xb0, 0);
        task.Set16(0x32, 0);
        Vm.SetScale(task, 0x2000);
        task.Set16(0x82, 0x2000);
        task.Wait = 0;
        Vm.Add(task);
        Camera.RestoreMode = BattleCamera.Tracking;
        Camera.SetMode(BattleCamera.Tracking);
        Camera.Locked = true;
        int handle = _bindings++;
        _choreographies[handle] = task;
        return (asset, handle);
    }

    public void PlayChoreography(int handle, int clip)
        => Vm.StartAnimation(Choreography(handle, "801e9958"), clip);

    public void RemoveChoreography(int handle)
    {
        // The task's children are released before the task itself. The camera then returns to
        // framed mode and unlocks, whether or not other handles stay bound.
        var task = Choreography(handle, "801e9ad4");
        Vm.ReleaseChildren(task);
        Vm.Release(task);
        _choreographies.Remove(handle);
        Camera.RestoreMode = BattleCamera.Framed;
        Camera.SetMode(BattleCamera.Framed);
        Camera.Locked = false;
    }

    private BattleEffectTask Choreography(int handle, string routine)
        => _choreographies.TryGetValue(handle, out var task)
            ? task
            : throw new BattleEffectException($"Battle event choreography routine {routine}: handle {handle} names no bound choreography.");

    public int Random() => _random();

    /// <summary>
    /// A slot's body by index: a living body's drawing record, a dead or empty slot's null.
    /// </summary>
    public BattleEffectTask? SlotSprite(int slot) => slot is >= 0 and < EntityCapacity ? Bodies[slot] : null;

    /// <summary>
    /// An empty slot reports 0xFF.
    /// </summary>
    public int Character(int slot) => _encounter.State[slot].Filled ? _encounter.State[slot].Character.Id : 0xFF;

    /// <summary>
    /// Throws when no Gears have been created, since only CreateGears installs the handoff.
    /// </summary>
    public void GearAnimation(int slot, int sourceMask, int animation)
        => (GearAnimationStart ?? throw new BattleEffectException($"Battle effect a4: the Gear of slot {slot} plays animation {animation} through its controller (800aa454), and no Gear interpreter is connected to the playback.")).Invoke(slot, sourceMask, animation);

    public (int, int) Home(int slot)
    {
        // The encounter's home in engine units, scaled by Retail. Only X and Z are returned.
        var home = _encounter.State[slot].Home;
        return (Retail(home.X), Retail(home.Z));
    }

    public bool ComboActive => _encounter.State.Combo;

    /// <summary>
    /// A drawing's reaction read of its target's result byte: an event drawing reads
    /// the event record, any other the action's result record.
    /// </summary>
    public int ActionResult(BattleEffectTask task)
    {
        // A drawing counts as an event's when it or its root was started by a scripted event, or
        // when a scripted cast is playing. In that case the target's event-record byte is
        // returned. Otherwise RecordResult answers, and it may still read the event record while a
        // Gear event runs.
        if (_eventDrawings.Contains(task) || _eventDrawings.Contains(Root(task)) || EventCastRecord)
        {
            var target = task.Target ?? throw new BattleEffectException($"Battle effect f8 on {task.Name} has no target task (+74).");
            return EventRecordByte(target.Slot, $"Battle effect f8 on {task.Name}");
        }
        var gearTarget = task.Target ?? throw new BattleEffectException($"Battle effect f8 on {task.Name} has no target task (+74).");
        return RecordResult(gearTarget.Slot, $"Battle effect f8 on {task.Name}");
    }

    public void Drew(BattleEffectTask task) => Presentation?.Invoke(task);

    public void MoveImage(int x, int y, int width, int height, int toX, int toY)
    {
        // Counted even when no observer is connected.
        VramMoves++;
        VramMove?.Invoke(x, y, width, height, toX, toY);
    }

    /// <summary>Image moves requested so far.</summary>
    public int VramMoves { get; private set; }

    /// <summary>A drawing's hit cue: displays the action's recorded outcome on its drawing path.</summary>
    public void HitCue(BattleEffectTask task)
    {
        var battle = _encounter.State;
        bool eventDrawing = _eventDrawings.Contains(Root(task)) || EventCastRecord;
        // With no driver open, nothing is displayed and the slots' pending numbers are cleared. An
        // event clears from row 0; otherwise the consumed row is used, or the placement tail when
        // there is none.
        if (!_driverOpen)
        {
            ClearHitAmounts(eventDrawing || EventRecordCurrent ? 0 : _resultRow, task);
            Hits++;
            return;
        }
        if (eventDrawing)
        {
            // An event's hit cue reads row 0's type and amount for each of the 11 slots, and a
            // type of 0xFF becomes -1.
            Span<DamagePacket> packets = stackalloc DamagePacket[11];
            var records = battle.Records;
            for (int i = 0; i < packets.Length; i++)
            {
                int kind = records.Type(0, i, "A battle event's hit cue (800bd2e4)");
                packets[i] = new DamagePacket { Type = kind == 0xFF ? -1 : kind, Amount = records.Amount(0, i, "A battle event's hit cue (800bd2e4)") };
            }
            // The slot is the root's index among the sprites, or -1 when the root is not a sprite.
            // During a scripted cast, the VM actor's slot is used instead.
            int slot = Array.IndexOf(Sprites, Root(task));
            if (slot < 0 && EventCastRecord)
            {
                slot = Vm.Actor?.Slot ?? -1;
            }
            battle.Displays.Dispatch(battle, slot, packets, HitBody, true);
            Hits++;
            return;
        }
        // An action's cue displays the consumed record's packets, issued from that record's actor.
        var actor = ResultActor(battle, "A hit cue");
        var results = ResultPackets("A hit cue");
        battle.Displays.Dispatch(battle, actor.Slot, results, HitBody, true);
        Hits++;
    }

    /// <summary>Cues the drawing path displayed.</summary>
    public int Hits { get; private set; }

    /// <summary>
    /// A hit cue with no action driver: every body that still holds a number has it released.
    /// </summary>
    private void ClearHitAmounts(int record, BattleEffectTask task)
    {
        var battle = _encounter.State;
        bool loss = false;
        // Rows lie 72 bytes apart; each row's 11 type bytes sit 24 bytes past its 11 halfword
        // amounts, and row 2 moves both addresses by 144 bytes. A negative row reads these
        // addresses from the placement tail; any other row reads types and amounts through the
        // records.
        uint types = (uint)(0x800C4000L + record * 72);
        uint words = (uint)(0x800C3FE8L + record * 72);
        for (int slot = 0; slot < EntityCapacity; slot++)
        {
            int kind = record < 0 ? battle.PlacementTailByte((uint)(types + slot), "A hit cue without an action driver (800bd2e4)")
                : battle.Records.Type(record, slot, "A hit cue without an action driver (800bd2e4)");
            // A type of 7 sets the loss flag for this slot and every later one. With type 7 at
            // slot 4, an actor at slot 6 is skipped and keeps its amount, while an actor at slot 1
            // is cleared.
            if (kind == 7)
            {
                loss = true;
            }
            var body = Bodies[slot];
            if (body == null || loss && body == Vm.Actor)
            {
                continue;
            }
            // A slot whose type is 0xFF has no number. Otherwise an amount other than 0xFFFF is
            // overwritten with 0xFFFF.
            if (kind != 0xFF)
            {
                uint word = (uint)(words + 2 * slot);
                if ((record < 0 ? battle.PlacementTailByte(word, "A hit cue without an action driver (800bd2e4)") | battle.PlacementTailByte(word + 1, "A hit cue without an action driver (800bd2e4)") << 8
                    : battle.Records.Read16(word, "A hit cue without an action driver (800bd2e4)")) != 0xFFFF)
                {
                    if (record < 0)
                    {
                        battle.StorePlacementTailHalfword(word, 0xFFFF, "A hit cue without an action driver (800bd2e4)");
                    }
                    else
                    {
                        battle.Records.Write8(word + 0, 0xFF);
                        battle.Records.Write8(word + 1, 0xFF);
                    }
                }
            }
        }
        if (Trace)
        {
            Console.WriteLine($"BATTLEFX_HIT_NO_DRIVER task={task.Name} record={record}");
        }
    }

    /// <summary>
    /// A body task's barycentre (+00 +04 +08), and whether its speed word's bit 2 is set;
    /// null with no body drawn.
    /// </summary>
    public HitBody? HitBody(int slot)
    {
        // An out-of-range or bodiless slot gives null. Positions are the 16.16 words, not whole
        // units.
        if (slot is >= 0 and < EntityCapacity && Bodies[slot] is { } task)
        {
            return new HitBody(task.S32(0x00), task.S32(0x04), task.S32(0x08), (task.SpeedWord & 4u) != 0);
        }
        return null;
    }

    private int GearResult(int slot)
    {
        // A missing result (-1) becomes 0xFF; any other result keeps its low byte.
        int result = RecordResult(slot, "A Gear program");
        return result >= 0 ? result & 0xFF : 0xFF;
    }

    private int RecordResult(int slot, string reader)
    {
        // A current event record takes precedence. Otherwise the consumed row's type byte is read,
        // or the placement tail's when there is no row, and 0xFF becomes -1.
        if (EventRecordCurrent)
        {
            return EventRecordByte(slot, reader);
        }
        int kind = _resultRow < 0 ? _encounter.State.PlacementTailByte((uint)(0x800C3FB8L + slot), reader)
            : _encounter.State.Records.Type(_resultRow, slot, reader);
        return kind != 0xFF ? kind : -1;
    }

    /// <summary>
    /// The drawing's asking actor: an ordinary entry's is the queue's actor; a
    /// reaction names its own owner slot.
    /// </summary>
    private static BattleParticipant DrawingActor(BattleState state, in BattleAction action)
    {
        // Owner 0 means the queue's actor. Any other Owner is a slot plus one, so Owner 4 names
        // slot 3, which must be filled.
        if (action.Owner == 0)
        {
            return state.Queue.Actor ?? throw new BattleEffectException("A playback action has no acting combatant.");
        }
        int owner = action.Owner - 1;
        return (uint)owner < (uint)EntityCapacity && state[owner].Filled
            ? state[owner]
            : throw new BattleEffectException($"A reaction drawing names empty/out-of-range slot {owner}.");
    }

    /// <summary>The action's result subject: its actor in a consumed record.</summary>
    private BattleParticipant ResultActor(BattleState state, string reader)
    {
        // Both readers throw until Begin has found a record row for some action.
        if (_resultRow < 0)
        {
            throw new BattleEffectException($"{reader} has no consumed result record.");
        }
        int slot = state.Records.ActorOf(_resultRow, reader);
        return (uint)slot < EntityCapacity && state[slot].Filled
            ? state[slot]
            : throw new BattleEffectException($"{reader} names empty/out-of-range actor {slot}.");
    }

    /// <summary>A consumed record's result packets, 11-wide.</summary>
    private DamagePackets ResultPackets(string reader)
    {
        if (_resultRow < 0)
        {
            throw new BattleEffectException($"{reader} has no consumed result record.");
        }
        return _encounter.State.Records.ResultPackets(_resultRow, reader);
    }

    /// <summary>A mounted actor's hit cue, dispatched from the consumed record.</summary>
    private void GearHits()
    {
        var battle = _encounter.State;
        // Nothing is dispatched during a scripted Gear action or while the driver is closed.
        if (_gearEvent || !_driverOpen)
        {
            return;
        }
        var actor = ResultActor(battle, "A Gear hit cue");
        var results = ResultPackets("A hit cue");
        battle.Displays.Dispatch(battle, actor.Slot, results, HitBody, _driverOpen);
        Hits++;
    }

    /// <summary>A drawing record's event byte, per 800aa7dc.</summary>
    private int RecordKind(int record)
    {
        var records = _encounter.State.Records;
        int at = record;
        // Walks forward from the given record, skipping 0xF7 entries. Kinds F7, F7, 03 return 3,
        // and a 0xFF returns 0xFE.
        while (true)
        {
            int kind = records.KindOf(at, $"800aa7dc({record})");
            if (kind == 0xFF)
            {
                return 0xFE;
            }
            if (kind != 0xF7)
            {
                return kind;
            }
            at++;
        }
    }

    /// <summary>
    /// True during a scripted Gear action. It is also true whenever no committed action awaits
    /// playback, once a scripted Gear action has set _eventRecord.
    /// </summary>
    private bool EventRecordCurrent => _gearEvent || _eventRecord && !_encounter.State.Queue.Playback.AwaitingPlayback;

    public void Fade(int mode, int red, int green, int blue, int duration) => Fader?.Invoke(mode, red, green, blue, duration);

    public void Shake(int x, int y, int z, int duration) => Tremor?.Invoke(x, y, z, duration);

    public void Sound(BattleEffectTask task, object? soundSet, int sound, uint routine) => Sounds?.Invoke(task, soundSet, sound, routine);

    /// <summary>
    /// Stopping goes through the same Sounds delegate, passing a fixed routine value instead of a
    /// caller's.
    /// </summary>
    public void StopSound(BattleEffectTask task, object? soundSet, int sound) => Sounds?.Invoke(task, soundSet, sound, 0x8003A54C);

    public void Spawned(BattleEffectTask child) => Presentation?.Invoke(child);

    public void Released(BattleEffectTask task) => Presentation?.Invoke(task);

    private int EventRecordByte(int slot, string reader)
        => _encounter.State.Records.Read8((uint)(0x800C4000L + slot), reader);

    private static BattleEffectTask Root(BattleEffectTask task)
    {
        // Follows Parent links to the topmost task; a task with no parent is its own root.
        while (task.Parent is { } parent)
        {
            task = parent;
        }
        return task;
    }

    private BattleEffectTask EventSprite(int slot, string routine)
    {
        // Only sprite tasks qualify, so a mounted or empty slot throws.
        if ((uint)slot < (uint)Sprites.Length && Sprites[slot] is { } task)
        {
            return task;
        }
        throw new BattleEffectException($"Battle event {routine}: slot {slot} has no battle sprite task (a mounted body runs the Gear program interpreter).");
    }

    private void EventAttack(BattleEffectTask task, int target, string routine)
    {
        // Makes the target slot's body the drawing's only target and the task the VM actor. The
        // target mask holds just that slot's bit.
        var body = (uint)target < (uint)Bodies.Length ? Bodies[target] : null;
        if (body == null)
        {
            throw new BattleEffectException($"Battle event {routine}: slot {target} has no drawing record.");
        }
        task.Target = body;
        Vm.Actor = task;
        Vm.Targets.Clear();
        Vm.Targets.Add(body);
        Vm.TargetMask = 1 << target;
    }

    public void StartEventGearAction(int gear, int mask, int action, Action ended)
    {
        var gears = Gears ?? throw new BattleEffectException($"Battle event 23 (800aa384): Gear action {action} of slot {gear} in a battle without Gear controllers.");
        int target = 0;
        // The target is the mask's lowest set bit among the first 13. Mask 0x30 gives slot 4, and
        // a mask of 0 gives 13, which EventAttack then rejects.
        while (target < 13 && (mask >> target & 1) == 0)
        {
            target++;
        }
        var body = (uint)gear < (uint)Bodies.Length ? Bodies[gear] : null;
        if (body == null)
        {
            throw new BattleEffectException($"Battle event 23 (800aa384): slot {gear} has no drawing record.");
        }
        EventAttack(body, target, "800aa384");
        // The target's event-record byte is zeroed before the action runs, and both event flags
        // are raised so that results read that record.
        _encounter.State.Records.Write8((uint)(0x800C4000L + target), 0);
        _gearEvent = true;
        _eventRecord = true;
        // The completion clears _gearEvent before the caller's continuation runs.
        gears.EventAction(gear, mask, action, () =>
        {
            _gearEvent = false;
            ended();
        });
    }

    public void RetireEventGearAction()
    {
        // The bundle is freed on every call. The Gear bank, however, is loaded only once, until
        // RegisterAttackSounds clears _gearBank.
        FreeBundle();
        if (_gearBank)
        {
            return;
        }
        LoadGearBank?.Invoke();
        _gearBank = true;
        Vm.VoiceLoaded = false;
    }

    public void StartEventAnimation(int slot, int animation, int target, Action ended)
    {
        var task = EventSprite(slot, "801e9430");
        if (target >= 0)
        {
            EventAttack(task, target, "801e9894");
        }
        // The Cycle hook calls ended once, for this task's own cycle, and then detaches itself.
        task.Cycle = finished =>
        {
            if (ReferenceEquals(finished, task))
            {
                task.Cycle = null;
                ended();
            }
        };
        Vm.StartAnimation(task, animation);
        // The stance byte becomes 1 after animation 1 and 0xFF after any other. Later stance reads
        // treat 0xFF as negative, as StartEventTravel's watcher does.
        task.Set8(0xb0, animation == 1 ? 1 : 0xFF);
        // Marked as an event drawing so that its hit cues and reactions read the event record.
        _eventDrawings.Add(task);
    }

    public void StartEventTravel(int slot, int x, int y, int z, bool walk, Action ended)
    {
        var task = EventSprite(slot, walk ? "801e95e4" : "801e9694");
        // Angle and PlanarDistance read the destination from the halfwords at 0xa0 and 0xa4.
        BattleEffectVm.SetDestination(task, x, y, z);
        // A walk turns toward the destination and plays animation 2. The WatchDistance callback
        // then starts the stance, or animation 1 when the stance byte is negative. A non-walk
        // plays animation 3 without turning.
        if (walk)
        {
            Vm.SetHeading(task, Vm.Angle(task.S16(0x02), task.S16(0x0a), task.S16(0xa0), task.S16(0xa4)));
            Vm.Direction(task, Vm.Angle(task.S16(0x02), task.S16(0x0a), task.S16(0xa0), task.S16(0xa4)));
            Vm.StartAnimation(task, 2);
            Vm.WatchDistance(task, 8, arrived =>
            {
                int stance = arrived.S8(0xb0);
                Vm.StartAnimation(arrived, stance < 0 ? 1 : stance);
            }, null);
        }
        else
        {
            Vm.StartAnimation(task, 3);
        }
        task.Cycle = finished =>
        {
            if (ReferenceEquals(finished, task))
            {
                task.Cycle = null;
                ended();
            }
        };
        _eventDrawings.Add(task);
    }

    public void RestartEventAnimation(int slot)
    {
        var task = EventSprite(slot, "801e950c");
        // Restarts whatever animation the sprite is on.
        Vm.StartAnimation(task, task.Animation);
    }

    /// <summary>Restarts a body's animation cycle from its first frame.</summary>
    public void ResetEventPlayback(int slot)
    {
        var task = (uint)slot < (uint)Bodies.Length ? Bodies[slot] : null;
        if (task == null)
        {
            throw new BattleEffectException($"Battle event 801e9550: slot {slot} has no record in the sprite table 800ccb3c.");
        }
        // Zeroes the wait and the frame, and clears bits 2 to 7 of the word at 0x40 (mask 0xFC).
        task.Wait = 0;
        task.Frame = 0;
        task.Set32(0x40, task.S32(0x40) & ~0xFC);
    }

    public void PrepareEventDamage(int target, int damageType)
    {
        // Both checks run before the records are touched. The unsigned compare also rejects
        // negative targets.
        if (_encounter.State.Queue.Playback.AwaitingPlayback)
        {
            throw new BattleEffectException("Battle event OP45 clears the pending damage records (80085388) while an action still awaits its drawing.");
        }
        if ((uint)target >= EntityCapacity)
        {
            throw new BattleEffectException($"Battle event OP45 names target {target}, outside the eleven result bytes 800c4000.");
        }
        _encounter.State.Records.ScriptedDamage(target, damageType);
    }

    /// <summary>
    /// One battle frame of the drawing layer: the VM's passes (the camera catching up between
    /// them), a requested cast, the ability party clearing, travel and the scripted cast, the
    /// committed action list's current step, the turn-end close, and the bodies' positions.
    /// With no clock one pass runs and the camera is left alone.
    /// </summary>
    public void Frame(BattleFrameClock? clock, Action? catchUpCamera)
    {
        Frames++;
        _gearFrames++;
        var state = _encounter.State;
        // Without a clock, one pass runs. If a pass leaves the VM holding the frame, Frame returns
        // at once. The state machines, Publish and the camera are skipped, and the held step
        // resumes on the next call.
        int passes = clock?.Passes ?? 1;
        for (int pass = 0; pass < passes; pass++)
        {
            UpdatePass(clock);
            // A step that holds the frame resumes on the next call, before anything else moves.
            if (Vm.FrameHeld)
            {
                return;
            }
            // The caller's camera catch-up runs only between passes, never after the last one, so
            // three passes give two catch-ups.
            if (pass + 1 < passes)
            {
                catchUpCamera?.Invoke();
            }
        }
        // A cast requested by a drawing (sub 2f, or a prepared pose) runs for that task.
        if (Vm.CastRequest is { } caster)
        {
            // Frame serves the cast request after the VM passes; Prepare's continuation raises one
            // when a pose cycles during those passes.
            Vm.CastRequest = null;
            Vm.Actor = caster;
            RunCast();
        }
        // The exit observation must come before the step, so that the busy flag reflects this
        // frame's Gears.
        ObserveAbilityPartyExit();
        AdvanceAbilityParty();
        AdvanceTravel();
        AdvanceEventCast();
        // A back press before any input sends the actor home (SetButtons' preview reset): its
        // body snaps there, outside any action list.
        if (state.Controls.PreviewReset != _previewResetSeen)
        {
            _previewResetSeen = state.Controls.PreviewReset;
            // The snap applies only when no action awaits playback and the cycling party slot has
            // a body.
            if (!state.Queue.Playback.AwaitingPlayback && (uint)state.Cycle.Slot < PartyCapacity
                && Bodies[state.Cycle.Slot] != null)
            {
                _driverOwnerSlot = state.Cycle.Slot;
                CancelPreviewDriver();
            }
        }
        // The action list and the turn end advance after the ability, walk and cast machines. A
        // step that finishes in those machines this frame can therefore be acknowledged in the
        // same frame.
        PlaySequence(state);
        AdvanceTurnEnd();
        Publish();
        if (clock != null)
        {
            UpdateCamera();
        }
    }

    /// <summary>
    /// The committed action list's step: a new receipt begins its drawing (the first step opens
    /// the action driver); a finished step is acknowledged, the last only after the list's close
    /// has run and the driver's tasks have ended.
    /// </summary>
    private void PlaySequence(BattleState state)
    {
        var playback = state.Queue.Playback;
        if (!playback.AwaitingPlayback)
        {
            return;
        }
        if (_receipt != playback.Requested)
        {
            // A new receipt starts the current action. The first receipt opens the driver, and the
            // per-step state is reset before Begin. The receipt is not completed in this same
            // call.
            _receipt = playback.Requested;
            if (!_driverOpen)
            {
                OpenDriver(state);
            }
            _drawing = null;
            _cycled = false;
            _travel = null;
            _gearAction = false;
            _delay = 0;
            Begin(state, playback.Current);
            return;
        }
        if (StepBusy())
        {
            return;
        }
        // Only the last step runs the close. With Count 3, indexes 0 and 1 complete as soon as
        // they stop being busy. Index 2 first runs CloseSequence and waits for the VM's pending
        // tasks, then closes the driver.
        if (playback.Index >= playback.Count - 1)
        {
            if (!_sequenceClosed)
            {
                // CloseSequence may take many frames. _sequenceClosed stops it running again while
                // pending tasks drain.
                if (!CloseSequence(playback.Current.Kind))
                {
                    return;
                }
                _sequenceClosed = true;
            }
            if (Vm.PendingTasks != 0)
            {
                return;
            }
            CloseDriver();
        }
        // Completing the receipt lets the encounter move to the next step; it happens only once
        // the step is no longer busy.
        _encounter.CompletePlayback(_receipt);
    }

    /// <summary>Opens the action driver for the acting combatant: its task count and its attack bundle.</summary>
    private void OpenDriver(BattleState state)
    {
        // The actor's slot owns both the driver and the attack sound bundle. The close state is
        // reset, and the VM starts counting tasks.
        var actor = state.Queue.Actor ?? throw new InvalidOperationException("An action list plays with no acting combatant.");
        _driverOpen = true;
        _driverOwnerSlot = actor.Slot;
        _bundleSlot = actor.Slot;
        _sequenceClosed = false;
        _sequenceEndsDriver = false;
        _fullEndEntered = false;
        _closeStep = 0;
        Vm.OpenTaskCount();
    }

    /// <summary>Ends the action driver once its list has closed.</summary>
    private void CloseDriver()
    {
        // EndDriver frees the bundle and restores the music before the task count is closed.
        EndDriver();
        Vm.CloseTaskCount();
        _driverOpen = false;
        _driverOwnerSlot = -1;
        _sequenceClosed = false;
        _sequenceEndsDriver = false;
        _driverEnded = true;
    }

    /// <summary>Whether the current step's drawing still runs: a delay, a walk, a Gear action, a drawing's cycle, or the party clearing.</summary>
    private bool StepBusy()
    {
        // The checks run in order and the first busy cause wins. A Delay of 3 holds for three
        // frames and releases on the fourth call.
        if (_delay > 0)
        {
            _delay--;
            return true;
        }
        if (_travel != null && !_travel.Arrived)
        {
            return true;
        }
        if (_gearAction && Gears != null && !Gears.ActionEnded)
        {
            return true;
        }
        if (_drawing != null && !_cycled)
        {
            return true;
        }
        return AbilityPartyHeld;
    }

    private void UpdatePass(BattleFrameClock? clock)
    {
        // PauseEnded is sent only on the pass where a global pause drops to zero.
        bool paused = Vm.GlobalPause > 0;
        Vm.Frame();
        if (paused && Vm.GlobalPause == 0)
        {
            clock?.PauseEnded();
        }
    }

    private void CancelPreviewDriver()
    {
        var battle = _encounter.State;
        // The owner's body must exist; the preview reset only calls this when the cycling slot has
        // one.
        var task = (uint)_driverOwnerSlot < (uint)Bodies.Length ? Bodies[_driverOwnerSlot] : null;
        if (task == null)
        {
            throw new BattleEffectException("800b8da4: the current native driver's sprite is missing.");
        }
        int slot = task.Slot;
        // A mounted owner cancels through Gear action 31.
        if (battle[slot].Mounted)
        {
            (Gears ?? throw new BattleEffectException("800b8da4: no Gear interpreter owns the mounted cancel.")).StartAction(slot, 31, 0);
        }
        else
        {
            // A foot owner snaps to its home X and Z and is grounded. It takes its height from the
            // halfword at 0x84 and returns to its stance with no cycle hook.
            var (x, z) = Home(slot);
            task.Set32(0x0, x << 16);
            task.Set32(0x8, z << 16);
            Vm.Ground(task);
            task.Set32(0x4, task.S16(0x84) << 16);
            Vm.StartAnimation(task, task.S8(0xb0));
            task.Cycle = null;
        }
        // The task count closes and the driver is marked closed without going through CloseDriver.
        Vm.CloseTaskCount();
        _driverOpen = false;
        _driverOwnerSlot = -1;
    }

    private void RegisterAttackSounds(BattleEffectTask task)
    {
        // Registers once per bundle slot. A missing registration delegate yields a fresh object,
        // so FreeBundle's identity checks still work. Registering also marks the voice and Gear
        // banks as unloaded.
        if (_bundleRegistered || _bundleSlot < 0)
        {
            return;
        }
        _bundleSet = RegisterBundle?.Invoke(_bundleSlot) ?? new object();
        _bundleRegistered = true;
        Vm.VoiceLoaded = false;
        _gearBank = false;
        task.SoundSet = _bundleSet;
    }

    private void FreeBundle()
    {
        // Restores resident pictures first if they are due, then releases the bundle. After that
        // it detaches the bundle's sound set from every task still holding that same object.
        if (Vm.ResidentPicturesDue)
        {
            ReloadResidentPictures?.Invoke();
            Vm.ResidentPicturesDue = false;
        }
        if (_bundleRegistered)
        {
            ReleaseBundle?.Invoke();
            _bundleRegistered = false;
        }
        if (_bundleSet != null)
        {
            foreach (var task in Vm.Tasks)
            {
                if (task.SoundSet == _bundleSet)
                {
                    task.SoundSet = null;
                }
            }
        }
        _bundleSet = null;
        // Clearing the slot stops RegisterAttackSounds until OpenDriver names a slot again.
        _bundleSlot = -1;
    }

    private void EnterFullDriverEnd()
    {
        // Runs once per driver: it lowers the VM signal, zeroes the prepared variant and marks the
        // voice unloaded.
        if (_fullEndEntered)
        {
            return;
        }
        _fullEndEntered = true;
        Vm.SignalRaised = false;
        PreparedVariant = 0;
        Vm.VoiceLoaded = false;
    }

    private void EndDriver()
    {
        FreeBundle();
        // A cast ducks the music to 96, and the driver's end raises it back to 127 over 80 ticks.
        if (Vm.MusicDucked)
        {
            MusicFade?.Invoke(127, 80);
            Vm.MusicDucked = false;
        }
        Camera.RestoreMode = BattleCamera.Framed;
    }

    /// <summary>A readout of what the playback is waiting on.</summary>
    public string Describe()
    {
        // Joins the drawing state with the counted tasks still live, each named with its cursor.
        string drawing = DescribeDrawing();
        string counted = Vm.CountedTasks == 0
            ? ""
            : $"; counted tasks {Vm.CountedTasks}: {string.Join(", ", Vm.Tasks.Where(t => t.Counted && !t.Released).Select(t => $"{t.Name}@{t.Cursor:x}"))}";
        return drawing + counted;
    }

    private string DescribeDrawing()
    {
        // Reports the first matching state: travel, then Gear action, then drawing. Otherwise it
        // reports the close and a Gear controller summary. Op bytes show up to six bytes at a
        // cursor, or "-" when the cursor is out of range.
        if (_travel != null)
        {
            return $"travel leg {_travel.Index}/{_travel.Route.Length} final={_travel.Final} at ({_travel.Task.S16(0x02)},{_travel.Task.S16(0x0a)}) to ({_travel.Task.S16(0xa0)},{_travel.Task.S16(0xa4)}) distance {_travel.Distance} animation {_travel.Task.Animation} cursor 0x{_travel.Task.Cursor:x}";
        }
        if (_gearAction && Gears!.Gear(Gears.Acting) is { } gear)
        {
            return $"Gear slot {Gears.Acting} animation {gear.Animation} cursor 0x{gear.Cursor:x} op {(gear.Cursor >= 0 && gear.Cursor + 2 <= gear.Program.Length ? Convert.ToHexString(gear.Program, gear.Cursor, Math.Min(6, gear.Program.Length - gear.Cursor)) : "-")} +35 {gear.U8(53)} waits(+4c {gear.ConditionResume:x} +50 {gear.TimerResume:x} +54 {gear.LandingResume:x})";
        }
        if (_drawing != null)
        {
            return $"drawing {_drawing.Name} animation {_drawing.Animation} cursor 0x{_drawing.Cursor:x} wait {_drawing.Wait} cycled {_cycled}";
        }
        string gears = Gears == null ? "-" : string.Join(",", Enumerable.Range(0, EntityCapacity).Select(s =>
        {
            var controller = Gears.Controllers[s];
            return controller == null
                ? ""
                : $"{s}:{controller.U8(56)}/a{controller.Animation}@{controller.Cursor:x}:{(controller.Cursor >= 0 && controller.Cursor + 2 <= controller.Program.Length ? Convert.ToHexString(controller.Program, controller.Cursor, Math.Min(6, controller.Program.Length - controller.Cursor)) : "-")}";
        })).Trim(',');
        return $"delay {_delay} close={_closeStep}/{_sequenceClosed} fullEnd={_fullEndEntered}/{_fullEndCountPassed} ended={_driverEnded} pending={Vm.PendingTasks} gears={gears}";
    }

    /// <summary>
    /// Engine units multiplied by 64 and rounded to the nearest whole number, so 1.25 gives 80.
    /// </summary>
    private static int Retail(float engine) => (int)Math.Round(engine * 64f);

    private void RouteStep(TravelState travel)
    {
        // Waypoints are taken in order, each with its own animation and a destination height of 0.
        // Once they run out, the destination becomes the current spot and FinalLeg takes over.
        var task = travel.Task;
        if (travel.Index >= travel.Route.Length)
        {
            BattleEffectVm.SetDestination(task, task.S16(0x02), 0, task.S16(0x0a));
            FinalLeg(travel);
            return;
        }
        var waypoint = travel.Route[travel.Index++];
        BattleEffectVm.SetDestination(task, Retail(waypoint.Position.X), 0, Retail(waypoint.Position.Z));
        Move(travel, waypoint.Animation);
    }

    private void Move(TravelState travel, int animation)
    {
        var task = travel.Task;
        // Stores the starting distance, which AdvanceTravel compares each frame to detect an
        // overshoot, and turns toward the destination. The Cycle hook flags the end of the leg.
        travel.Distance = PlanarDistance(task);
        int angle = Vm.Angle(task.S16(0x02), task.S16(0x0a), task.S16(0xa0), task.S16(0xa4));
        Vm.SetHeading(task, angle);
        Vm.Direction(task, angle);
        task.Cycle = cycled =>
        {
            if (ReferenceEquals(cycled, travel.Task))
            {
                travel.Cycled = true;
            }
        };
        Vm.StartAnimation(task, animation);
        Drawings++;
    }

    private void FinalLeg(TravelState travel)
    {
        var task = travel.Task;
        var target = travel.Target;
        // When AdvanceTravel reaches this with waypoints left, the route simply continues.
        if (travel.Index < travel.Route.Length)
        {
            RouteStep(travel);
            return;
        }
        // The walker first snaps to the destination it just reached. The new destination then
        // stops 80 units short of the target on the walker's side: a walker at x 100 and a target
        // at 300 give x 220.
        task.Set32(0x0, task.S16(0xa0) << 16);
        task.Set32(0x8, task.S16(0xa4) << 16);
        int targetX = target.S16(0x02);
        BattleEffectVm.SetDestination(task, task.S16(0x02) < targetX ? targetX - 80 : targetX + 80, 0, target.S16(0x0a));
        // If the walker is already there, it arrives at once; otherwise the final leg plays
        // animation 3.
        if (task.S16(0xa0) == task.S16(0x02) && task.S16(0xa4) == task.S16(0x0a))
        {
            Arrive(travel);
            return;
        }
        travel.Final = true;
        Move(travel, 3);
    }

    private void Arrive(TravelState travel)
    {
        var task = travel.Task;
        // Snaps to the destination, detaches the hook, restores the stance and faces the target.
        // Setting Arrived releases StepBusy.
        task.Set32(0x0, task.S16(0xa0) << 16);
        task.Set32(0x8, task.S16(0xa4) << 16);
        task.Cycle = null;
        Vm.StartAnimation(task, task.S8(0xb0));
        Face(task, travel.Target);
        travel.Arrived = true;
    }

    /// <summary>Turns two bodies toward each other; a fallen target keeps its heading.</summary>
    public void Face(BattleEffectTask task, BattleEffectTask target)
    {
        // Nothing turns when a task faces itself.
        if (ReferenceEquals(task, target))
        {
            return;
        }
        int angle = Vm.Angle(task.S16(0x02), task.S16(0x0a), target.S16(0x02), target.S16(0x0a));
        Vm.Direction(task, angle);
        Vm.SetHeading(task, angle);
        // A target in fall animation 21 keeps its heading; any other target turns back toward the
        // task.
        if (target.Animation == 21)
        {
            return;
        }
        angle = Vm.Angle(target.S16(0x02), target.S16(0x0a), task.S16(0x02), task.S16(0x0a));
        Vm.Direction(target, angle);
        Vm.SetHeading(target, angle);
    }

    private static int PlanarDistance(BattleEffectTask task)
    {
        // The differences are truncated to 16 bits before squaring, and dx² + dz² is passed to
        // SquareRoot0.
        short dx = (short)(task.S16(0x02) - task.S16(0xa0));
        int dz = (short)(task.S16(0x0a) - task.S16(0xa4));
        return Battling.BattlingMath.SquareRoot0(dx * dx + dz * dz);
    }

    private void AdvanceTravel()
    {
        var travel = _travel;
        if (travel == null || travel.Arrived)
        {
            return;
        }
        // A leg ends when its animation cycles or when the distance grows, which means the walker
        // passed the destination. The readings 40, 12, 7, 9 end the leg at 9. A final leg then
        // arrives; an earlier leg moves on through FinalLeg.
        if (travel.Cycled)
        {
            travel.Cycled = false;
            if (travel.Final)
            {
                Arrive(travel);
                return;
            }
            FinalLeg(travel);
            return;
        }
        int distance = PlanarDistance(travel.Task);
        if (travel.Distance < distance)
        {
            if (travel.Final)
            {
                Arrive(travel);
                return;
            }
            FinalLeg(travel);
            return;
        }
        travel.Distance = distance;
    }

    private void ReadBodies()
    {
        var battle = _encounter.State;
        for (int slot = 0; slot < Bodies.Length; slot++)
        {
            var body = Bodies[slot];
            // Only bodies that are not the slot's sprite, that is Gear bodies, are overwritten
            // from the encounter's positions. The Gear height goes to 0x36 when a height source is
            // set.
            if (body != null && !ReferenceEquals(body, Sprites[slot]))
            {
                var position = battle[slot].Position;
                body.Set32(0x0, Retail(position.X) << 16);
                body.Set32(0x4, Retail(-position.Y) << 16);
                body.Set32(0x8, Retail(position.Z) << 16);
                if (GearHeight != null)
                {
                    body.Set16(0x36, GearHeight(slot));
                }
            }
        }
    }

    public void CameraSubjects(Span<BattleCameraSubject> subjects)
    {
        // Gear bodies are refreshed first, so mounted subjects use current positions. Empty or
        // bodiless slots become default subjects, and only mounted subjects carry a height. Slots
        // beyond the span's length are left out.
        ReadBodies();
        var battle = _encounter.State;
        for (int slot = 0; slot < EntityCapacity && slot < subjects.Length; slot++)
        {
            var body = Bodies[slot];
            var participant = battle[slot];
            subjects[slot] = body != null && participant.Filled
                ? new BattleCameraSubject(true, participant.Hidden, participant.Mounted, body.S32(0x0), body.S32(0x4), body.S32(0x8), participant.Mounted ? body.S16(0x36) : (short)0)
                : default;
        }
    }

    public void UpdateCamera()
    {
        Span<BattleCameraSubject> subjects = stackalloc BattleCameraSubject[EntityCapacity];
        CameraSubjects(subjects);
        Camera.Update(subjects, default, Vm.Arctangent);
    }

    public void FrameCamera(int mask)
    {
        Span<BattleCameraSubject> subjects = stackalloc BattleCameraSubject[EntityCapacity];
        CameraSubjects(subjects);
        // The mask selects the slots to frame. 0 is passed around releases and boarding, and
        // 0xFFFF for a scripted cast.
        Camera.Frame(mask, subjects);
    }

    private void Publish()
    {
        var battle = _encounter.State;
        // Writes each sprite's position back in engine units, the inverse of the constructor's
        // scaling: a word of 96 << 16 becomes 1.5. Gear bodies are not published, since ReadBodies
        // reads theirs from the encounter.
        for (int slot = 0; slot < Sprites.Length; slot++)
        {
            if (Sprites[slot] is { } task)
            {
                battle[slot].Position = new System.Numerics.Vector3(task.S32(0x0) / 65536f / 64f, -task.S32(0x4) / 65536f / 64f, task.S32(0x8) / 65536f / 64f);
            }
        }
    }

    private void Begin(BattleState state, in BattleAction action)
    {
        // When this action has no record, the row from an earlier action is kept.
        if (state.Records.TryPlaybackRecord(state.Queue.Playback.Index, out int row))
        {
            _resultRow = row;
        }
        var actor = DrawingActor(state, action);
        // Argument bits 9 to 14 are the variant and bits 0 to 8 the ability, so 0x0C21 gives
        // variant 6 and ability 33. A mounted actor only stores them for its later cast.
        if (actor.Mounted && Gears != null && action.Kind == BattleActionKind.PrepareAbility)
        {
            // Prepared but never cast: the variant and ability wait for the cast action.
            PreparedVariant = action.Argument >> 9 & 0x3F;
            state.PreparedAbility = action.Argument & 0x1FF;
            return;
        }
        if (actor.Mounted && Gears != null && action.Kind is BattleActionKind.Attack or BattleActionKind.Animation or BattleActionKind.Approach or BattleActionKind.Return)
        {
            // Attacks and animations pass their own animation number as the Gear handler; approach
            // and return use handlers 2 and 4. The target mask falls back to the single target's
            // bit.
            int handler = action.Kind switch
            {
                BattleActionKind.Attack or BattleActionKind.Animation => action.Animation,
                BattleActionKind.Approach => 2,
                BattleActionKind.Return => 4,
                _ => throw new BattleEffectException($"Battle playback {action.Kind} of mounted slot {actor.Slot}: the Gear action player's record kind for it is not traced."),
            };
            Vm.Actor = Bodies[actor.Slot];
            Gears.StartAction(actor.Slot, handler, action.TargetMask != 0 ? action.TargetMask : 1 << action.Target);
            if (action.Kind == BattleActionKind.Attack)
            {
                Interface?.Invoke(action);
            }
            // A return's completion is modelled by the head advance; a recorded
            // animation owns its own close.
            _gearAction = action.Kind != BattleActionKind.Return;
            Drawings++;
            return;
        }
        switch (action.Kind)
        {
            case BattleActionKind.Attack:
            case BattleActionKind.Animation:
            {
                var task = Sprites[actor.Slot] ?? throw new BattleEffectException($"Slot {actor.Slot} has no battle sprite task (a mounted body runs the Gear program interpreter).");
                Vm.VoicedMask = 0;
                _eventDrawings.Remove(task); // Battle's action, not an event's.
                task.Cycle = ended => { if (ReferenceEquals(ended, _drawing)) _cycled = true; };
                Vm.Actor = task;
                // A party technique of animation 16 or above, on a frame set without sheet
                // pictures, goes through the overlay tables. Prepare plays the pose, then raises a
                // cast request that Frame serves through RunCast.
                if (actor.Slot < PartyCapacity && action.Animation >= 16 && task.FrameSet is { SheetPictures: false })
                {
                    // A resident character's overlay drawing: its technique selects the
                    // ability resource and the pose it prepares with.
                    var (resource, pose) = (_overlay ??= new Disc.BattleOverlayTables(_disc)).TechniqueDrawing(actor.Character.Id, action.Animation);
                    Prepare(task, pose, resource, () => Vm.CastRequest = task);
                    if (action.Kind == BattleActionKind.Attack)
                    {
                        Interface?.Invoke(action);
                    }
                    break;
                }
                // A party attack uses its attack set as the alternate and registers the bundle's
                // sounds.
                if (actor.Slot < PartyCapacity)
                {
                    task.Alternate = _attackSets[actor.Slot]; // Enemy drawings keep their own set.
                    RegisterAttackSounds(task);
                }
                // Negative headers are the party's attack set.
                Vm.StartAnimation(task, actor.Slot < PartyCapacity ? ~action.Animation : action.Animation);
                _drawing = task;
                Drawings++;
                if (action.Kind == BattleActionKind.Attack) Interface?.Invoke(action);
                break;
            }
            case BattleActionKind.Delay:
                _delay = action.Delay;
                break;
            // An item loads its resource and plays pose 17. It then requests a cast with motion 19
            // and sets _itemCast, so RunCast keeps 19.
            case BattleActionKind.Item:
            {
                var task = Sprites[actor.Slot] ?? throw new BattleEffectException($"Battle playback Item of mounted slot {actor.Slot}: a Gear's item runs the Gear action player (800b9c84), which the Gear interpreter owns.");
                Vm.Actor = task;
                PreparedVariant = action.Animation >> 9 & 0x3F;
                Prepare(task, 17, action.Animation & 0x1FF, () =>
                {
                    Vm.CastRequest = task;
                    Vm.StartAnimation(task, 19);
                    _itemCast = true;
                });
                break;
            }
            // Uses the same argument bits as the mounted case. The pose 17 drawing is what holds
            // the step.
            case BattleActionKind.PrepareAbility:
            {
                var task = Sprites[actor.Slot] ?? throw new BattleEffectException($"Battle playback PrepareAbility of slot {actor.Slot}: a mounted body loads the resource for its Gear (800b9eac), which the Gear interpreter owns.");
                Vm.Actor = task;
                PreparedVariant = action.Argument >> 9 & 0x3F;
                LoadAbility(action.Argument & 0x1FF, () =>
                {
                    task.Set8(0xaf, 17);
                    task.Cycle = ended =>
                    {
                        if (ReferenceEquals(ended, _drawing)) _cycled = true;
                    };
                    Vm.StartAnimation(task, 17);
                    _drawing = task;
                    Drawings++;
                });
                break;
            }
            case BattleActionKind.CopyEnemy:
            {
                // A mounted actor trades through the Gears.
                if (actor.Mounted)
                {
                    (Gears ?? throw new BattleEffectException($"Battle playback CopyEnemy of mounted slot {actor.Slot}: the battle has no Gear controllers (800d3368).")).Trade(actor.Slot, action.Target);
                    break;
                }
                var task = Sprites[actor.Slot] ?? throw new BattleEffectException($"Slot {actor.Slot} has no battle sprite task.");
                var source = Sprites[action.Target] ?? throw new BattleEffectException($"CopyEnemy source slot {action.Target} has no battle sprite task (800ccb3c).");
                task.Cycle = null;
                // The body draws with the source's set record and takes its picture place.
                task.SetRecordOf = source.SetRecordOf ?? source;
                // Travel bytes 14 to 17 hold the picture place. They are copied only when both
                // tasks have a record, and exactly one record throws.
                if (source.Travel != null || task.Travel != null)
                {
                    if (source.Travel == null || task.Travel == null)
                    {
                        throw new BattleEffectException($"CopyEnemy: only one of slots {actor.Slot} and {action.Target} carries a +7c record.");
                    }
                    source.Travel.AsSpan(14, 4).CopyTo(task.Travel.AsSpan(14));
                }
                task.Set32(0x3c, task.U32(0x3c) | 0x40000000u);
                break;
            }
            case BattleActionKind.DefaultAnimation:
                // Only the low byte is a stance. A mounted actor stores it on its controller at
                // 0x2a, with no interface call.
                if ((action.Argument & ~0xff) != 0) throw new BattleEffectException($"Battle playback DefaultAnimation with flags {action.Argument:x} is not modelled.");
                if (actor.Mounted && Gears != null)
                {
                    Gears.Gear(actor.Slot)?.Set8(0x2a, action.Argument & 0xff);
                    break;
                }
                (Sprites[actor.Slot] ?? throw new BattleEffectException($"Slot {actor.Slot} has no battle sprite task.")).Set8(0xb0, action.Argument);
                Interface?.Invoke(action);
                break;
            case BattleActionKind.ShowName:
            case BattleActionKind.Camera:
            case BattleActionKind.HideName:
                Interface?.Invoke(action);
                break;
            case BattleActionKind.Approach:
            {
                var task = Sprites[actor.Slot] ?? throw new BattleEffectException($"Slot {actor.Slot} has no battle sprite task (a mounted body runs the Gear program interpreter).");
                var target = Bodies[action.Target] ?? throw new BattleEffectException($"The approach target slot {action.Target} has no drawing record.");
                _travel = new TravelState(task, target, action.Route ?? []);
                RouteStep(_travel);
                break;
            }
            case BattleActionKind.Return:
            {
                var task = Sprites[actor.Slot] ?? throw new BattleEffectException($"Slot {actor.Slot} has no battle sprite task.");
                int x = Retail(action.Home.X);
                int z = Retail(action.Home.Z);
                // If the actor is already home, no drawing is set, so the step is not held.
                if (task.S16(0x02) == x && task.S16(0x0a) == z) break;
                BattleEffectVm.SetDestination(task, x, 0, z);
                task.Cycle = ended => { if (ReferenceEquals(ended, _drawing)) _cycled = true; };
                Vm.StartAnimation(task, 4);
                _drawing = task;
                Drawings++;
                break;
            }
            // These kinds draw nothing here.
            case BattleActionKind.Relocate:
            case BattleActionKind.CastPrepare:
            case BattleActionKind.FollowUp:
                break;
            default:
                throw new BattleEffectException($"Battle playback action {action.Kind} (animation {action.Animation}) of slot {actor.Slot} has no drawing yet.");
        }
    }

    /// <summary>
    /// The battle's end poses for the party: a loss releases the living members'
    /// common-bank overlays first.
    /// </summary>
    public void BeginEndAnimation(BattleEndAnimation animation)
    {
        // Runs once per playback, even when the animation is None.
        if (_endAnimationStarted)
        {
            return;
        }
        _endAnimationStarted = true;
        if (animation == BattleEndAnimation.None)
        {
            return;
        }
        for (int i = 0; i < PartyCapacity; i++)
        {
            var task = Sprites[i];
            // A body in pose 21 keeps it. An escape plays 24 and a win plays 5.
            if (task != null && task.S8(0xaf) != 21)
            {
                // An escape first releases the body's live children drawn from the common bank,
                // such as status drawings, before animation 24 plays.
                if (animation == BattleEndAnimation.Escape)
                {
                    foreach (var task3 in Vm.Tasks.ToArray())
                    {
                        if (!task3.Released && task3.Parent == task && task3.Code == Vm.CommonBank?.Data)
                        {
                            Vm.Release(task3);
                        }
                    }
                }
                Vm.StartAnimation(task, animation == BattleEndAnimation.Escape ? 24 : 5);
            }
        }
    }

    /// <summary>Whether a scripted cast's effect drawings read the event record.</summary>
    private bool EventCastRecord => _eventCastStep == EventCastStep.Play;

    /// <summary>Whether a scripted cast is between its start and its close.</summary>
    public bool EventCastRunning => _eventCastStep != EventCastStep.None;

    /// <summary>A scripted cast: the caster poses, the ability loads, then the cast plays.</summary>
    public void StartEventCast(int slot, int ability)
    {
        if (_encounter.State.Queue.Playback.AwaitingPlayback)
        {
            throw new BattleEffectException("Battle event OP46 clears the pending damage records (80085388) while an action still awaits its drawing.");
        }
        // The records are reset to index 0 and cleared for the scripted cast's results.
        _encounter.State.Records.SetIndex(0);
        _encounter.State.Records.Clear();
        if (_eventCastStep != EventCastStep.None)
        {
            throw new BattleEffectException($"801e9700: a scripted cast began while another one runs.");
        }
        // Any slot with a body may cast. A Gear body has no Primary, so it skips the pose and goes
        // straight from Load to Settle.
        var body = (uint)slot < (uint)Bodies.Length ? Bodies[slot] : null;
        if (body == null)
        {
            throw new BattleEffectException($"801e9700: participant {slot} has no body (800c3eb0 + 8c8ch).");
        }
        _eventCaster = body;
        _eventCastAbility = ability;
        _eventCastPosed = false;
        // The pose is 17 when the halfword at 0x34 is nonzero. Otherwise it is 0 and no pose is
        // drawn.
        int pose = body.U16(0x34) != 0 ? 17 : 0;
        body.Set8(0xaf, pose);
        if (body.Primary == null)
        {
            _eventCastStep = EventCastStep.Load;
            LoadAbility(ability, () => _eventCastStep = EventCastStep.Settle);
            return;
        }
        if (pose != 0)
        {
            body.Cycle = ended =>
            {
                if (ReferenceEquals(ended, body))
                {
                    _eventCastPosed = true;
                }
            };
            Vm.StartAnimation(body, pose);
        }
        _eventCastStep = EventCastStep.Load;
        // The load's continuation picks Pose when a pose is running and Settle otherwise. With a
        // party clearing, the continuation runs only after the Gears have left.
        LoadAbility(ability, () => _eventCastStep = pose != 0 ? EventCastStep.Pose : EventCastStep.Settle);
    }

    private void AdvanceEventCast()
    {
        var body = _eventCaster;
        // Play ends when no counted tasks remain, and closes the count it opened.
        if (_eventCastStep == EventCastStep.Play)
        {
            if (Vm.PendingTasks != 0)
            {
                return;
            }
            Vm.CloseTaskCount();
            _eventCastStep = EventCastStep.None;
            _eventCaster = null;
            return;
        }
        // Pose waits for the caster's pose to cycle, then falls through to Settle in the same
        // frame.
        if (_eventCastStep == EventCastStep.Pose)
        {
            if (!_eventCastPosed)
            {
                return;
            }
            body!.Cycle = null;
            _eventCastStep = EventCastStep.Settle;
        }
        if (_eventCastStep == EventCastStep.Settle)
        {
            // Every body targets the caster, and all become VM targets under a full mask. With no
            // bodies, the caster targets itself.
            Vm.TargetMask = 0xFFFF;
            Vm.Targets.Clear();
            for (int i = 0; i < Bodies.Length; i++)
            {
                if (Bodies[i] is { } target)
                {
                    target.Target = body;
                    Vm.Targets.Add(target);
                }
            }
            if (Vm.Targets.Count == 0)
            {
                Vm.Targets.Add(body!); // The host task always reads its +74/+84.
            }
            body!.Target = Vm.Targets[0];
            // Settle repeats each frame until earlier counted tasks drain, then opens its own
            // count.
            if (Vm.PendingTasks != 0)
            {
                return;
            }
            Vm.OpenTaskCount();
            if (Vm.Actor == null)
            {
                throw new BattleEffectException($"801e9800: the scripted cast of ability {_eventCastAbility:x} (800b7e94) finds no actor in 800c3e1c.");
            }
            // When the ability plays on the caster's own set, its Cycle hook is replaced with a
            // no-op. Otherwise a caster with a nonzero 0x34 halfword plays motion 18 while the
            // spawned effect runs.
            if (Cast())
            {
                body.Cycle = _ => { };
            }
            else if (body.U16(0x34) != 0)
            {
                Vm.StartAnimation(body, 18);
            }
            FrameCamera(0xFFFF);
            _eventCastStep = EventCastStep.Play;
        }
    }

    /// <summary>
    /// Loads an ability's resource; an ability that clears the party first
    /// defers its readiness until the party's Gears have left.
    /// </summary>
    private void LoadAbility(int resource, Action ready)
    {
        // Resource 227 first moves each of the three party Gear texture places, 64 by 256, to its
        // store place.
        if (resource == 227)
        {
            for (int slot = 0; slot < 3; slot++)
            {
                var (x, y) = BattleEffectVm.GearTexturePlaces[slot];
                MoveImage(x, y, 64, 256, BattleEffectVm.GearTextureStores[slot], 256);
            }
        }
        // The bundle is freed before the new resource is recorded.
        FreeBundle();
        LoadedAbility = resource;
        var bytes = LoadAbilityBank(resource).Data;
        // Part 1's offset is stored at byte 4. The first halfword there carries the clearing kind
        // in bits 12 and 13, so 0x2xxx gives kind 2. An offset outside the file throws.
        int part = BramezoBinary.S32(bytes, 4);
        if (part < 0 || part + 2 > bytes.Length)
        {
            throw new BattleEffectException($"800b7d54: ability resource {resource:x}'s part 1 at {part:#x} lies outside its {bytes.Length:#x} bytes.");
        }
        int flags = BramezoBinary.U16(bytes, part) >> 12 & 3;
        // A nonzero kind defers pictures and readiness until ClearParty's Gears have left.
        if (flags != 0)
        {
            ClearParty(resource, flags, () =>
            {
                LoadAbilityPictures?.Invoke(resource);
                ready();
            });
            return;
        }
        LoadAbilityPictures?.Invoke(resource);
        ready();
    }

    private Disc.SpriteBank LoadAbilityBank(int resource)
    {
        // Returns the cached bank when the resource number matches; otherwise it loads the bank
        // and replaces the cache.
        if (_abilityBank is { } loaded && _abilityBankNumber == resource)
        {
            return loaded;
        }
        _abilityBank = BattleEffectBanks.Ability(_disc, resource);
        _abilityBankNumber = resource;
        return _abilityBank;
    }

    /// <summary>
    /// Casts the loaded ability: a sheet-picture bank spawns its effect from the actor;
    /// any other plays as the actor's own alternate set. True for the latter.
    /// </summary>
    private bool Cast()
    {
        // Marking the start lets AbilityPartyHeld hold the step through the effect.
        if (_abilityPartyKind != 0)
        {
            _abilityPartyCastStarted = true;
        }
        var task = Vm.Actor ?? throw new BattleEffectException("A cast (800c3628) without an actor (800c3e1c).");
        if (LoadedAbility < 0)
        {
            throw new BattleEffectException($"{task.Name} casts (sub 2f) but no ability resource is loaded (800b7c34).");
        }
        var bank = LoadAbilityBank(LoadedAbility);
        Vm.BoundSet = bank;
        Vm.NoteAttach(bank);
        Vm.LoadModule();
        Vm.FrameSetRecord.Origin = (896, 256);
        Vm.FrameSetRecord.Clut = (0, 500);
        // A sheet-picture bank spawns a child effect from the actor at header PreparedVariant. The
        // actor's own animation is untouched, and false is returned.
        if (bank.SheetPictures)
        {
            var effect = Vm.Spawn(task, bank.Data, bank.AnimationHeader(PreparedVariant), Vm.FrameSetRecord);
            effect.Primary = effect.Alternate = bank;
            effect.OnAlternate = false;
            effect.AliasTable = bank.AnimationTable + (bank.AnimationCount + 1) * sizeof(short);
            CastSounds(task, effect);
            return false;
        }
        // An event technique: its effect record is the body's own.
        task.Alternate = bank;
        // Header -1 complements to 0, so the actor plays the bank's first animation from its
        // alternate set.
        Vm.StartAnimation(task, -1);
        CastSounds(task, task);
        return true;
    }

    /// <summary>
    /// A loaded ability's sections bound as sets and its sound bundle registered once;
    /// the music ducks for the cast.
    /// </summary>
    private void CastSounds(BattleEffectTask actor, BattleEffectTask drawing)
    {
        bool registered = _bundleRegistered;
        var banked = _abilityBank ?? throw new BattleEffectException("800c0fac without a cast ability resource.");
        var abilityFile = banked.Data;
        // Word 0 is the section count, and word 4 + 4 * d is where section d starts; a section
        // ends where the next one starts, or at the file's end. Sections from 3 on are bound as
        // sets, except those whose first word is one of two tag values.
        int sections = BramezoBinary.S32(abilityFile, 0);
        for (int d = 3; d < sections; d++)
        {
            int at = BramezoBinary.S32(abilityFile, 4 + 4 * d);
            int end = d + 1 < sections ? BramezoBinary.S32(abilityFile, 8 + 4 * d) : abilityFile.Length;
            if (BramezoBinary.U32(abilityFile, at) is 0x20736477u or 0x73646573u)
            {
                continue;
            }
            Vm.BoundSet = new Disc.SpriteBank(abilityFile[at..end]);
        }
        // Registration was checked before the loop. An already registered bundle, such as the
        // attack bundle, is reused.
        if (!registered)
        {
            _bundleSet = RegisterAbilitySounds?.Invoke(LoadedAbility) ?? new object();
            _bundleRegistered = true;
        }
        // Both the actor and the drawing play through the bundle. The music ducks to 96 over 120
        // ticks, and EndDriver restores it.
        drawing.SoundSet = actor.SoundSet = _bundleSet;
        Vm.MusicDucked = true;
        MusicFade?.Invoke(96, 120);
    }

    private void RunCast()
    {
        var task = Vm.Actor!;
        // When an effect is spawned, an enemy keeps its pose and no drawing is set, while a party
        // member plays 19 after an item or 18 otherwise. In the other cases the actor becomes the
        // step's drawing, and its cycle ends the step.
        if (!Cast())
        {
            // Enemies keep their pose; a party member plays its cast motion.
            if (task.Slot >= PartyCapacity)
            {
                return;
            }
            Vm.StartAnimation(task, _itemCast ? 19 : 18);
            _itemCast = false;
        }
        _drawing = task;
        _cycled = false;
        task.Cycle = ended => { if (ReferenceEquals(ended, _drawing)) _cycled = true; };
    }

    /// <summary>Loads the resource, then plays the pose and continues once it cycles.</summary>
    private void Prepare(BattleEffectTask task, int pose, int resource, Action then)
    {
        LoadAbility(resource, () =>
        {
            // The continuation runs once, on the task's own cycle, after the hook detaches.
            // Meanwhile _drawing keeps the step held.
            task.Set8(0xaf, pose);
            _drawing = task;
            _cycled = false;
            task.Cycle = ended =>
            {
                if (!ReferenceEquals(ended, task)) return;
                task.Cycle = null;
                then();
            };
            Vm.StartAnimation(task, pose);
            Drawings++;
        });
    }

    /// <summary>Starts the falls of newly defeated bodies; returns how many fall.</summary>
    private int Falls()
    {
        var battle = _encounter.State;
        _falling.Clear();
        // Only newly defeated slots count: DefeatedMask 0x50 with ExpandedFalls 0x10 leaves slot
        // 6. Slots are scanned from the highest down.
        int defeated = battle.DefeatedMask & ~ExpandedFalls;
        int falls = 0;
        for (int slot = EntityCapacity - 1; slot >= 0; slot--)
        {
            if ((defeated >> slot & 1) == 0 || Bodies[slot] is not { } body)
            {
                continue;
            }
            // Each defeated body targets the current actor, even one already lying defeated.
            if (Vm.Actor != null)
            {
                body.Target = Vm.Actor;
            }
            // A slot in DefeatedPoses is skipped before it is marked expanded, so it is looked at
            // again on later calls.
            if ((DefeatedPoses >> slot & 1) != 0)
            {
                continue;
            }
            body.Wait = 0;
            // A mounted body's controller gets byte 56 set, which Falling polls, and plays Gear
            // animation 21.
            if (battle[slot].Mounted)
            {
                var gears = Gears ?? throw new BattleEffectException($"800c0314: the defeated Gear of slot {slot} falls with no Gear controllers (800d3368).");
                (gears.Gear(slot) ?? throw new BattleEffectException($"800c0314: the defeated Gear of slot {slot} has no controller (800d3368).")).Set8(56, 1);
                gears.Animate(slot, slot, 21);
                _gearFell = true;
            }
            else
            {
                // A foot body restarts animation 21 only when its pose byte is not already 21.
                if ((sbyte)body.U8(0xaf) != 21)
                {
                    Vm.StartAnimation(body, 21);
                }
                _falling.Add(body);
            }
            falls++;
            ExpandedFalls |= 1 << slot;
        }
        return falls;
    }

    private bool Falling()
    {
        // Foot bodies count while their wait is nonzero. Gear bodies have no Primary and are
        // skipped here.
        foreach (var task in _falling)
        {
            if (task.Primary != null && task.Wait != 0)
            {
                return true;
            }
        }
        // Falling Gears are polled through their controllers' byte 56. The list and the flag clear
        // once nothing is falling.
        if (_gearFell && Gears != null)
        {
            for (int slot = 0; slot < EntityCapacity; slot++)
            {
                if (Gears.Controllers[slot] is { } gear && gear.U8(56) != 0)
                {
                    return true;
                }
            }
            _gearFell = false;
        }
        _falling.Clear();
        return false;
    }

    /// <summary>The action list's close: falls, the actor's return home, and the driver's end.</summary>
    private bool CloseSequence(BattleActionKind kind)
    {
        var battle = _encounter.State;
        var actor = battle.Queue.Actor ?? throw new InvalidOperationException("The action list ends with no acting combatant.");
        var task = actor.Mounted ? null : Sprites[actor.Slot];
        // The loop chains steps within one call until a step must wait (false) or the close ends
        // (true); the next call resumes from _closeStep.
        while (true)
        {
            switch (_closeStep)
            {
                case 0:
                    // A list ending with a Return skips the falls and the walk home.
                    if (kind == BattleActionKind.Return)
                    {
                        _closeStep = 6;
                        continue;
                    }
                    if (task != null)
                    {
                        task.Cycle = null;
                    }
                    // Any fall leads to waiting and walking home. No fall leads to step 3, which
                    // restores the stance and ends without the driver-end steps.
                    _closeStep = Falls() > 0 ? 1 : 3;
                    continue;
                case 1:
                {
                    if (Falling())
                    {
                        return false;
                    }
                    // A mounted actor returns through Gear handler 4 with the last action's
                    // targets, and the return is not waited for.
                    if (task == null)
                    {
                        var current = battle.Queue.Playback.Current;
                        (Gears ?? throw new BattleEffectException($"800b9d8c: mounted slot {actor.Slot} returns with no Gear controllers (800d3368).")).StartAction(actor.Slot, 4, current.TargetMask != 0 ? current.TargetMask : 1 << current.Target);
                        _gearAction = false;
                        _closeStep = 6;
                        continue;
                    }
                    var (x, z) = Home(actor.Slot);
                    // If the actor is already home, there is no walk.
                    if (task.S16(0x02) == (short)x && task.S16(0x0a) == (short)z)
                    {
                        _closeStep = 6;
                        continue;
                    }
                    BattleEffectVm.SetDestination(task, x, 0, z);
                    _closeReturned = false;
                    task.Cycle = ended =>
                    {
                        if (ReferenceEquals(ended, task))
                        {
                            _closeReturned = true;
                        }
                    };
                    Vm.StartAnimation(task, 4);
                    Drawings++;
                    _closeStep = 2;
                    return false;
                }
                case 2:
                    if (!_closeReturned)
                    {
                        return false;
                    }
                    _closeStep = 6;
                    continue;
                case 3:
                    // The stance is restored only when bits 28 and 29 of the VM word are clear and
                    // the actor is visible.
                    if (task != null && (task.VmWord >> 28 & 3u) == 0 && !actor.Hidden)
                    {
                        Vm.StartAnimation(task, task.S8(0xb0));
                    }
                    _closeStep = 0;
                    return true;
                case 4:
                    if (Falling())
                    {
                        return false;
                    }
                    _closeStep = 5;
                    continue;
                case 5:
                    _closeStep = 0;
                    return true;
                case 6:
                    // Step 6 restores the actor's stance and side facing and enters the driver's
                    // end once. It then starts any further falls and waits for them in step 4.
                    _sequenceEndsDriver = true;
                    if (task != null)
                    {
                        task.Cycle = null;
                        if (!actor.Hidden)
                        {
                            Vm.StartAnimation(task, task.S8(0xb0));
                        }
                        Face(actor.Slot);
                    }
                    EnterFullDriverEnd();
                    Falls();
                    _closeStep = 4;
                    continue;
                default:
                    throw new InvalidOperationException($"Action list close step {_closeStep}.");
            }
        }
    }

    public int TurnEnds { get; private set; }

    /// <summary>A participant's status class, which selects its turn-end pose.</summary>
    public static int StatusClass(BattleParticipant p)
    {
        // The checks run in priority order and the first match wins, so flags with both 0x4000 and
        // 0x8000 give 8. At the end, HP below one eighth of the combat maximum gives 5, compared
        // as unsigned 16-bit values. With a maximum of 800 the threshold is 100, so 99 gives 5 and
        // 100 gives 0.
        var c = p.Character;
        int flags = c.Status7c;
        if ((flags & 0x4000) != 0) return 8;
        if ((flags & 0x8000) != 0) return 1;
        if ((flags & 0x2000) != 0) return 2;
        if ((c.Status80 & 0x1000) != 0) return 3;
        if ((c.Status80 & 0x2000) != 0) return 4;
        if ((flags & 0x800) != 0) return 5;
        if ((flags & 0x1000) != 0) return 6;
        if ((flags & 2) != 0) return 3;
        if (((c.Status84 | c.Status86) & 0x8000) != 0) return 7;
        return (ushort)c.Hp >= (ushort)c.CombatMaxHp / 8 ? 0 : 5;
    }

    /// <summary>A foot actor's sprite body (a mounted body is no sprite).</summary>
    private BattleEffectTask? OnFoot(int slot)
    {
        // Null for an empty or a mounted slot.
        var p = _encounter.State[slot];
        return !p.Filled || p.Mounted ? null : Sprites[slot];
    }

    /// <summary>
    /// Poses that StandUp treats as lying; Settled separately accepts these and the other settled
    /// poses.
    /// </summary>
    private static bool LyingPose(int pose) => pose is 5 or 7 or 14 or 15 or 21;
    private static bool SettledPose(int pose) => pose is 0 or 1 or 5 or 7 or 14 or 15 or 20 or 21 or 22 or 24;

    private bool Settled()
    {
        // More than 2048 calls without settling throws, with a readout. The counter is shared with
        // ResultsShown and reset on success.
        if (++_settleFrames > 2048)
        {
            throw new BattleEffectException($"800c0564: the turn's end poses do not settle after {_settleFrames} frames: {Busy()}.");
        }
        var battle = _encounter.State;
        for (int slot = 0; slot < EntityCapacity; slot++)
        {
            var task = OnFoot(slot);
            // Class 8 is ignored throughout the turn end.
            if (task is null || StatusClass(battle[slot]) == 8)
            {
                continue;
            }
            int pose = (sbyte)task.U8(0xaf);
            if (pose < 25 && SettledPose(pose))
            {
                continue;
            }
            // An unsettled pose still passes when the body is hidden, or when the pose equals its
            // class pose or its stance.
            if (!battle[slot].Hidden && pose != ClassPose[StatusClass(battle[slot])] && pose != (sbyte)task.U8(0xb0))
            {
                return false;
            }
        }
        _settleFrames = 0;
        return true;
    }

    /// <summary>A settle timeout's readout: each foot actor's class and drawing state.</summary>
    private string Busy()
    {
        var battle = _encounter.State;
        var text = new System.Text.StringBuilder();
        for (int slot = 0; slot < EntityCapacity; slot++)
        {
            if (OnFoot(slot) is { } task)
            {
                text.Append($" slot {slot} pose {(sbyte)task.U8(0xaf):x} stance {(sbyte)task.U8(0xb0):x} class {StatusClass(battle[slot])} " +
                    $"cursor 0x{task.Cursor:x} at ({task.S16(0x02)},{task.S16(0x0a)}) home {Home(slot)};");
            }
        }
        return text.ToString();
    }

    /// <summary>The turn-end close: results, standing up, walking home, facing, poses and status drawings.</summary>
    private bool AdvanceTurnEnd()
    {
        var pending = _encounter.State.TurnEnd;
        // There is nothing to do once Completed matches Requested. The method returns true while
        // it is waiting.
        if (pending.Requested == pending.Completed)
        {
            return false;
        }
        if (_turnEndReceipt != pending.Requested)
        {
            _turnEndReceipt = pending.Requested;
            // A result slot starts at step -2 with the popup. ShowResults moves it to -1, or
            // straight to 0 when the slot has no body.
            _turnEndStep = pending.ResultSlot >= 0 ? -2 : 0;
            if (_turnEndStep == -2)
            {
                ShowResults(pending.ResultSlot);
            }
        }
        if (_turnEndStep < 0)
        {
            if (!ResultsShown(pending.ResultSlot))
            {
                return true;
            }
            pending.ResultSlot = -1;
            _turnEndStep = 0;
        }
        if (_turnEndStep == 0)
        {
            // Step 0 stands lying bodies up. Step 1 waits for that to settle, then sends bodies
            // home. Step 2 waits again and clears the walking bit 0x40 that WalkHome set.
            StandUp();
            _turnEndStep = 1;
        }
        if (_turnEndStep == 1)
        {
            if (!Settled()) return true;
            WalkHome();
            _turnEndStep = 2;
        }
        if (_turnEndStep == 2)
        {
            if (!Settled()) return true;
            for (int i = 0; i < EntityCapacity; i++)
            {
                if (Bodies[i] is { } body)
                {
                    body.SpeedWord &= ~0x40u;
                }
            }
            _turnEndSlot = 0;
            _turnEndStep = 3;
        }
        // Steps 3 and 4 visit the on-foot slots one at a time. Step 3 faces the body unless it has
        // fallen and starts any falls, and step 4 waits for them. The pose and status drawings are
        // then posted, and the next slot begins at step 3.
        while (_turnEndStep is 3 or 4)
        {
            if (_turnEndSlot >= EntityCapacity)
            {
                _turnEndStep = 5;
                break;
            }
            if (OnFoot(_turnEndSlot) is not { } endTask)
            {
                _turnEndSlot++;
                continue;
            }
            if (_turnEndStep == 3)
            {
                if ((sbyte)endTask.U8(0xaf) != 21)
                {
                    Face(_turnEndSlot);
                }
                Falls();
                _turnEndStep = 4;
            }
            if (Falling()) return true;
            Pose(_turnEndSlot, endTask);
            StatusDrawings(_turnEndSlot, endTask);
            _turnEndSlot++;
            _turnEndStep = 3;
        }
        pending.Completed = pending.Requested;
        TurnEnds++;
        return false;
    }

    /// <summary>
    /// The result drawing: the actor's animation 10 with its reward numbers.
    /// </summary>
    private void ShowResults(int slot)
    {
        _turnEndStep = -1;
        var pending = _encounter.State.TurnEnd;
        // A bodiless slot skips the popup. Otherwise the current pose is saved, animation 10
        // starts, the displays are suppressed, and each nonzero number starts from the body's
        // position. A number that fails to start throws.
        var actor = Bodies[slot];
        if (actor is null)
        {
            pending.ResultSlot = -1;
            _turnEndStep = 0;
            return;
        }
        _resultPose = (sbyte)actor.U8(0xaf);
        Vm.StartAnimation(actor, 10);
        var displays = _encounter.State.Displays;
        displays.Suppressed = true;
        // HitBody cannot be null here, because the body was just found.
        var source = HitBody(slot)!.Value;
        foreach (var (kind, text) in ResultNumbers(pending.ResultHp, pending.ResultEp, pending.ResultFuel))
        {
            if (!displays.Begin(slot, kind, text & 0xFFFF, source, true))
            {
                throw new BattleEffectException($"800bd3ac: slot {slot}'s turn-end number (kind {kind}) did not start.");
            }
        }
    }

    /// <summary>A result's nonzero numbers in order: HP, EP, fuel.</summary>
    public static IEnumerable<(int, int)> ResultNumbers(int hp, int ep, int fuel)
    {
        // Kinds 0, 1 and 10 stand for HP, EP and fuel, in that order, so (0, 5, 0) yields only (1,
        // 5).
        if (hp != 0) yield return (0, hp);
        if (ep != 0) yield return (1, ep);
        if (fuel != 0) yield return (10, fuel);
    }

    /// <summary>The numbers are spent and the actor's animation 10 has ended.</summary>
    private bool ResultsShown(int slot)
    {
        // Waits while the slot's display bit is set, then while the pose byte still reads 10. It
        // then restores the saved pose and ends the displays. A bodiless slot ends at once.
        if (++_settleFrames > 2048)
        {
            throw new BattleEffectException($"800be604: the turn-end popup of slot {slot} does not end after {_settleFrames} frames.");
        }
        var displays = _encounter.State.Displays;
        if ((displays.ActiveMask & 1 << slot) != 0)
        {
            return false;
        }
        var actor = Bodies[slot];
        if (actor is null)
        {
            _settleFrames = 0;
            EndResults();
            return true;
        }
        if ((sbyte)actor.U8(0xaf) == 10)
        {
            return false;
        }
        _settleFrames = 0;
        Vm.StartAnimation(actor, _resultPose);
        EndResults();
        return true;
    }

    private void EndResults()
    {
        var displays = _encounter.State.Displays;
        // The total is ended before the suppression lifts.
        displays.EndTotal();
        displays.Suppressed = false;
    }

    private void Face(int slot)
    {
        // A fallen sprite keeps its heading. Other sprites face a fixed direction by side: 2048 on
        // one side and 0 on the other.
        var sprite = Sprites[slot];
        if (sprite is null || (sbyte)sprite.U8(0xaf) == 21)
        {
            return;
        }
        int direction = _encounter.State[slot].Side ? 2048 : 0;
        Vm.Direction(sprite, direction);
        Vm.SetHeading(sprite, direction);
    }

    private void StandUp()
    {
        var battle = _encounter.State;
        for (int slot = 0; slot < EntityCapacity; slot++)
        {
            var sprite = OnFoot(slot);
            if (sprite is null || StatusClass(battle[slot]) == 8)
            {
                continue;
            }
            int pose = (sbyte)sprite.U8(0xaf);
            // A lying pose other than the body's class pose plays animation 16.
            if (LyingPose(pose) && pose != ClassPose[StatusClass(battle[slot])])
            {
                Vm.StartAnimation(sprite, 16);
                ExpandedFalls &= ~(1 << slot); // A new pass expands again.
            }
        }
    }

    private void WalkHome()
    {
        var battle = _encounter.State;
        for (int slot = 0; slot < EntityCapacity; slot++)
        {
            var sprite = OnFoot(slot);
            // Skips class 8 and fallen sprites. A sprite within 8 units of home on both axes stays
            // where it is.
            if (sprite is null || StatusClass(battle[slot]) == 8 || (sbyte)sprite.U8(0xaf) == 21)
            {
                continue;
            }
            var (x, z) = Home(slot);
            if (Math.Abs(sprite.S16(0x02) - (short)x) < 9 && Math.Abs(sprite.S16(0x0a) - (short)z) < 9)
            {
                continue;
            }
            // Bit 0x40 marks the walk and is cleared at turn-end step 2. The destination halfwords
            // at 160, 162 and 164 get home X, 0 and Z, and animation 3 walks there.
            sprite.SpeedWord |= 0x40;
            sprite.Set16(160, x);
            sprite.Set16(162, 0);
            sprite.Set16(164, z);
            Vm.StartAnimation(sprite, 3);
        }
    }

    private void Pose(int slot, BattleEffectTask task)
    {
        // Class 8 keeps its pose, class pose 21 is applied only to slots already in DefeatedPoses,
        // and class pose 1 means the stance byte. Hidden bodies and bodies already in the pose are
        // left alone.
        int pose = StatusClass(_encounter.State[slot]);
        if (pose == 8)
        {
            return;
        }
        int target = ClassPose[pose];
        if (target == 21 && (DefeatedPoses >> slot & 1) == 0)
        {
            return;
        }
        if (target == 1)
        {
            target = (sbyte)task.U8(0xb0);
        }
        if (!_encounter.State[slot].Hidden && (sbyte)task.U8(0xaf) != target)
        {
            Vm.StartAnimation(task, target);
        }
    }

    /// <summary>
    /// A participant's status drawing bits: stone, toad and mini in bits 15-13,
    /// plus the shifted status words.
    /// </summary>
    public static int StatusBits(BattleParticipant p)
    {
        var c = p.Character;
        // A participant with bit 0x8000 of Status7c posts nothing.
        if ((c.Status7c & 0x8000) != 0)
        {
            return 0;
        }
        int bits = 0;
        if ((c.Status80 & 0x1000) != 0) bits |= 0x8000; // Stone.
        if ((c.Status80 & 0x2000) != 0) bits |= 0x4000; // Toad.
        if ((c.Status7c & 0x800) != 0) bits |= 0x2000;  // Mini.
        // Bits 8 to 11 and 12 to 15 of the combined words shift down by 3, so 0x0300 adds 0x60 and
        // 0x8000 adds 0x1000. Only bits 13 to 15 drive drawings.
        int eighths = (c.Status8c | c.Status8e) & 0xFFFF;
        if ((eighths & 0xF00) != 0) bits |= (eighths & 0xF00) >> 3;
        if ((eighths & 0xF000) != 0) bits |= (eighths & 0xF000) >> 3;
        return bits & 0xFFFF;
    }

    /// <summary>
    /// Posts the status drawings at a turn's end, diffed against the previous post.
    /// </summary>
    private void StatusDrawings(int slot, BattleEffectTask task)
    {
        int bits = StatusBits(_encounter.State[slot]);
        int shown = _statusShown[slot];
        // The new bits replace the shown ones before any drawing starts. A drawing that cannot
        // start is therefore not retried until its bit drops and rises again.
        _statusShown[slot] = bits;
        int rose = bits & ~shown;
        int fell = shown & ~bits;
        // Bits 13 to 15 map to common-bank poses 9 to 11. With 0x8000 shown and 0x2000 new, pose 9
        // starts and the pose 11 drawing is released.
        for (int kind = 13; kind < 16; kind++)
        {
            if ((rose >> kind & 1) != 0)
            {
                StartStatusDrawing(task, kind - 4);
            }
            if ((fell >> kind & 1) != 0)
            {
                var drawing = FindStatusDrawing(task, kind - 4);
                if (drawing is not null)
                {
                    Vm.Release(drawing);
                }
            }
        }
    }

    /// <summary>The sprite's own status child of this kind, if posed.</summary>
    private BattleEffectTask? FindStatusDrawing(BattleEffectTask sprite, int kind)
    {
        // Matches a live child of this sprite that is drawn from the common bank and whose pose
        // byte equals the kind; the first match is returned.
        foreach (var task in Vm.Tasks)
        {
            if (!task.Released && task.Parent == sprite && task.Code == Vm.CommonBank?.Data && (sbyte)task.U8(0xaf) == kind)
            {
                return task;
            }
        }
        return null;
    }

    /// <summary>The common-bank overlay at the kind's pose.</summary>
    private void StartStatusDrawing(BattleEffectTask sprite, int kind)
    {
        // Gear bodies and duplicates are skipped.
        if (sprite.Primary is null || FindStatusDrawing(sprite, kind) is not null)
        {
            return;
        }
        var bank = Vm.CommonBank ?? throw new BattleEffectException("800bfda8: a status drawing needs the common effect bank (8006be10, directory 44).");
        var drawing = Vm.Spawn(sprite, bank.Data, bank.AnimationHeader(kind), null);
        // Setting the pose byte to the kind lets FindStatusDrawing find this child later. Bit 8 of
        // the word at 0xb0 is also set.
        drawing.Set8(0xaf, kind);
        drawing.Target = sprite;
        drawing.Set32(0xb0, (int)drawing.U32(0xb0) | 0x100);
        StatusDrawingsStarted++;
    }

    /// <summary>Status drawings started at turn ends.</summary>
    public int StatusDrawingsStarted { get; private set; }

    /// <summary>
    /// One approach walk: the walker, its target and the waypoints, plus the next waypoint index
    /// and the last measured distance. Flags mark the final leg, arrival, and a cycled leg
    /// animation.
    /// </summary>
    private sealed class TravelState(BattleEffectTask task, BattleEffectTask target, BattleWaypoint[] route)
    {
        public readonly BattleEffectTask Task = task;
        public readonly BattleEffectTask Target = target;
        public readonly BattleWaypoint[] Route = route;
        public int Index;
        public int Distance;
        public bool Final;
        public bool Arrived;
        public bool Cycled;
    }

    /// <summary>
    /// ClearParty enters Exit. AdvanceAbilityParty then moves Exit to ExitFrame, Effect and Reload,
    /// and back to None.
    /// </summary>
    private enum AbilityPartyStep
    {
        None = 0,
        Exit = 1,
        ExitFrame = 2,
        Effect = 3,
        Reload = 4,
    }

    /// <summary>
    /// StartEventCast sets Load, and the load's continuation picks Pose or Settle. AdvanceEventCast
    /// moves Pose to Settle, Settle to Play, and Play to None.
    /// </summary>
    private enum EventCastStep
    {
        None = 0,
        Pose = 1,
        Load = 2,
        Settle = 3,
        Play = 4,
    }
}
