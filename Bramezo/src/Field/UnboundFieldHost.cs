/*
 * Implements IFieldHost entirely in memory for isolated field operations. Each callback either
 * updates a public array, dictionary or property that a caller can seed beforehand and inspect
 * afterwards, or appends a formatted entry to Calls or VramCalls; some calls are kept as typed
 * records instead, in lists such as Opened, Sprites, Uploads, Battles and CameraChanges.
 * Positions, Layers and Surfaces work together: PlaceActor reads an actor's layer and that layer's
 * surface to choose a height, later moves only change actors that already have a position, and
 * ActorPosition throws for an actor with none. Party slots keep Characters, InGear and Drawings
 * aligned, and the Overlay and Atan2 delegates throw until a caller replaces them.
 */
using Bramezo.Battling;
using Bramezo.Disc;

namespace Bramezo.Field;

/// <summary>
/// A deterministic host for isolated field intermediate operations.
/// </summary>
public class UnboundFieldHost : IFieldHost
{
    /// <summary>
    /// Ordered text log of host calls. Each method fixes its own entry format, such as
    /// "place(3,10,20)", so callers can compare whole sequences.
    /// </summary>
    public readonly System.Collections.Generic.List<string> Calls = [];
    public readonly Dictionary<int, FieldActor> Actors = [];
    public readonly List<(int Actor, int Animation)> AnimationStarts = [];
    /// <summary>
    /// Starts as the identity 0..63. SwapDrawnObjects exchanges entries, so any actor index passed
    /// to it must be below 64.
    /// </summary>
    public readonly int[] DrawnObjects = [.. Enumerable.Range(0, 64)];
    public readonly Dictionary<int, int> Signals = [];
    /// <summary>
    /// Optional source for StoreImage's result. When it is null or returns null, StoreImage returns
    /// a zero-filled buffer instead.
    /// </summary>
    public Func<int, int, int, int, ushort[]>? Stored;
    /// <summary>
    /// Throws until replaced; OverlayHalf forwards every read to this delegate.
    /// </summary>
    public Func<int, int> Overlay = _ =>
        throw new InvalidOperationException("The test host has no field overlay.");
    /// <summary>
    /// Per-character stats for 11 characters; the setters keep only the low 16 bits of what they
    /// store.
    /// </summary>
    public readonly int[] Hp = new int[11];
    public readonly int[] MaxHp = new int[11];
    public readonly int[] Ep = new int[11];
    public readonly int[] MaxEp = new int[11];
    public readonly int[] Gears = new int[11];
    /// <summary>
    /// Twenty gear slots; RestoreGears and OverwriteGear index these parallel arrays together.
    /// </summary>
    public readonly long[] GearHp = new long[20];
    public readonly long[] GearMaxHp = new long[20];
    public readonly int[] GearFuel = new int[20];
    public readonly int[] GearMaxFuel = new int[20];
    public readonly int[] Yggdrasil = new int[4];
    public readonly int[] CommandFlags = new int[11];
    /// <summary>
    /// One entry per item category. Items allocates an array of matching length for each, so
    /// ItemSlots(1) is 100 and every slot starts as (0, 0).
    /// </summary>
    public static readonly int[] BankSizes = [150, 100, 200, 100, 150];
    public readonly (int Item, int Count)[][] Items = Array.ConvertAll(
        BankSizes, size => new (int Item, int Count)[size]);
    public readonly int[] WeightBase = new int[11];
    public readonly int[] WeightExtra = new int[11];
    /// <summary>
    /// 255 marks an empty party slot; LeaveParty writes it back into the last slot.
    /// </summary>
    public readonly int[] Characters = [255, 255, 255];
    public int ControlledActor { get; set; } = -1;
    public readonly bool[] InGear = new bool[3];
    public readonly int[] Drawings = [255, 255, 255];
    public readonly Dictionary<int, Fixed3> ObjectPositions = [];
    public FieldEncounters Encounters { get; set; } = new();
    public bool FieldLoopRunning { get; set; } = true;
    public readonly int[] BattlingBytes = new int[6];
    public int ClockMode { get; set; } = 255;
    public ScriptVariables RecordVariables { get; set; } = new(0, 1024);
    /// <summary>
    /// Keyed by walk layer. SurfaceAt returns Floor and Height from here, and PlaceActor uses
    /// Height. A missing layer reads as floor -1, height 0.
    /// </summary>
    public readonly Dictionary<int, (int Floor, int Height)> Surfaces = [];
    /// <summary>
    /// PlaceActor uses a layer's surface height only when the layer is below WalkLayers - 1. With
    /// the default of 1, layer 0 does not qualify, so placed actors get Y 0.
    /// </summary>
    public int WalkLayers { get; set; } = 1;
    public readonly Dictionary<int, uint> MaterialTable = [];
    public readonly Dictionary<int, int> Layers = [];
    public readonly Dictionary<int, bool> Visible = [];
    public readonly Dictionary<int, int> Materials = [];
    public readonly Dictionary<int, int> MaterialIndexes = [];
    /// <summary>
    /// Actors listed here make WalkActor return false.
    /// </summary>
    public readonly HashSet<int> Blocked = [];
    public readonly Dictionary<int, (int X, int Y, int Z)> Normals = [];
    /// <summary>
    /// Throws until replaced; Ratan2 forwards to it.
    /// </summary>
    public Func<int, int, int> Atan2 = (_, _) =>
        throw new InvalidOperationException("The test host has no ratan2 table.");
    /// <summary>
    /// Controller words keyed by gear slot and byte offset. RigWord throws for any pair that was
    /// not seeded.
    /// </summary>
    public readonly Dictionary<(int Slot, int Offset), int> RigWords = [];
    public FieldMovie Movie { get; } = new();
    public readonly List<(int, FieldSpriteSetup)> Sprites = [];
    public FieldDialogueWindows DialogueWindows { get; } = new();
    public byte[] PortraitFiles { get; set; } = new byte[512];
    public readonly List<(int, int, int, int)> Uploads = [];
    public byte[] DialogueBlock { get; set; } = [];
    public byte[] TriggerBlock { get; set; } = [];
    public readonly List<FieldDialogueRequest> Opened = [];
    /// <summary>
    /// Last dialogue transition. Ticks keeps its earlier value when a negative tick count is
    /// passed.
    /// </summary>
    public (int Mode, int Ticks) Transition = (0, 8);
    public RecordingFieldSound RecordedSound { get; } = new();
    public FieldMenus Menus { get; } = new();
    public readonly Dictionary<int, int> ScreenX = [];
    public FieldCamera Camera { get; } = new();
    public readonly List<CameraChange> CameraChanges = [];
    public readonly Dictionary<int, int> WalkHeights = [];
    public FieldScreen Screen { get; } = new();
    public virtual FieldControl Control { get; } = new();
    public FieldLighting Lighting { get; } = new();
    public readonly Dictionary<int, Fixed3> Positions = [];
    public FieldPictures Pictures { get; } = new();
    public readonly List<string> VramCalls = [];
    /// <summary>
    /// Read back by DirectoryWord as unsigned 16-bit values, so a stored -1 reads as 65535.
    /// </summary>
    public short[] Directories = new short[61];
    public FieldParticles Particles { get; } = new();
    public readonly List<(int Formation, FieldBattleReturn? Destination)> Battles = [];
    /// <summary>
    /// Battle entry modes for normal field battles and scripted ones, each masked to a byte by
    /// SetBattleEntryMode.
    /// </summary>
    public (int Field, int Script) EntryModes = (0, 5);

    /// <summary>
    /// Actor number for each of the three party slots.
    /// </summary>
    private readonly int[] _party;

    /// <summary>
    /// Keeps the argument only when it has exactly three entries, otherwise three 255s; new
    /// UnboundFieldHost(4, 5) gives [255, 255, 255]. An explicit array argument is stored by
    /// reference, so SetPartyActor writes into the caller's array.
    /// </summary>
    public UnboundFieldHost(params int[] party) =>
        _party = party.Length == 3 ? party : [255, 255, 255];

    public virtual bool WriteOutsideVariables(int offset, int value) => false;
    public virtual void RestorePartySpriteBanks(bool stageParty = false) { }
    public virtual void PreparePartySpriteBanks(bool force = false) { }
    /// <summary>
    /// Stores the last y; ScratchY stays null until the first call.
    /// </summary>
    public virtual void SurfaceScratch(int y) => ScratchY = y;
    public int? ScratchY;
    /// <summary>
    /// True only while the movie state is 1.
    /// </summary>
    public virtual bool FirstActorOnly => Movie.State == 1;
    public (int X, int Y) ScreenPoint = (0, 0);
    public virtual bool PartyActorsSuspended { get; set; }
    public int PartyPlacing { get; set; }
    public virtual int PartyActor(int slot) => _party[slot];
    public int Buttons { get; set; }
    public int AccumulatedButtons { get; set; }
    public virtual void ActorSprite(int actor, in FieldSpriteSetup setup) =>
        Sprites.Add((actor, setup));
    public bool DialogueSuppressed { get; set; }
    public virtual void UploadPortrait(int slot, int portrait, int file, int second) =>
        Uploads.Add((slot, portrait, file, second));
    /// <summary>
    /// Uses the actor's ScreenX entry only when lift is 0, giving (x, 0). Any other case returns
    /// the shared ScreenPoint, whatever the actor.
    /// </summary>
    public virtual (int X, int Y) ActorScreenPoint(int actor, int lift) =>
        lift == 0 && ScreenX.TryGetValue(actor, out var x) ? (x, 0) : ScreenPoint;
    public virtual void OpenDialogueWindow(in FieldDialogueRequest request) => Opened.Add(request);
    public virtual void DialogueTransition(int mode, int ticks) =>
        Transition = (mode, ticks < 0 ? Transition.Ticks : ticks);
    public virtual IFieldSound Sound => RecordedSound;
    public bool DiscBusy { get; set; }
    /// <summary>
    /// Maps onto Control.Running: true stores -1, false stores 0, and any nonzero value reads as
    /// running. StartEncounter clears it.
    /// </summary>
    public bool FieldRunning { get => Control.Running != 0; set => Control.Running = value ? -1 : 0; }
    public int ClockTicks { get; set; }
    public int ThamesX { get; set; }
    public int ThamesZ { get; set; }
    public int DriftX { get; set; }
    public int DriftZ { get; set; }
    /// <summary>
    /// Creates a FieldActor on first request and caches it. Later calls return the same instance,
    /// so changes made through it persist.
    /// </summary>
    public virtual FieldActor Actor(int actor) =>
        Actors.TryGetValue(actor, out var found) ? found : Actors[actor] = new FieldActor();
    /// <summary>
    /// Records only animation changes. The animation number is read from the actor after the change
    /// has been applied.
    /// </summary>
    public virtual void ActorChanged(int actor, ActorChange change)
    {
        if (change == ActorChange.Animation)
            AnimationStarts.Add((actor, (int)Actor(actor).Animation));
    }
    /// <summary>
    /// Swaps both the host's table and the two actors' own drawn objects, keeping the two views in
    /// step.
    /// </summary>
    public virtual void SwapDrawnObjects(int actor, int other)
    {
        (DrawnObjects[actor], DrawnObjects[other]) = (DrawnObjects[other], DrawnObjects[actor]);
        Actor(actor).SwapDrawnObject(Actor(other));
    }
    public virtual void SpriteBlend(int actor, int mode) => Calls.Add($"blend({actor},{mode})");
    /// <summary>
    /// For actor 2 with pages [(0,1),(1,3)], this logs "pages(2,0,1,1,3)".
    /// </summary>
    public virtual void SpritePages(int actor, (int Section, int Page)[] pages) =>
        Calls.Add($"pages({actor}{string.Concat(pages.Select(page => $",{page.Section},{page.Page}"))})");
    /// <summary>
    /// Unset actors read 0. TravelSignal returns the same value and is never null here.
    /// </summary>
    public virtual int SpriteSignal(int actor) => Signals.TryGetValue(actor, out var value) ? value : 0;
    public virtual void ClearSpriteSignal(int actor) => Signals[actor] = 0;
    public virtual int? TravelSignal(int actor) => SpriteSignal(actor);
    public int PadResets;
    public virtual void ResetPad() => PadResets++;
    /// <summary>
    /// Logs the call, then replaces the position in 16.16 fixed point. Example: WalkLayers 3, actor
    /// on layer 1, Surfaces[1] height -40; 1 &lt; 2, so the position is (10&lt;&lt;16,
    /// -40&lt;&lt;16, 20&lt;&lt;16). A higher layer or a missing surface gives Y 0.
    /// </summary>
    public virtual void PlaceActor(int actor, int x, int z)
    {
        Calls.Add($"place({actor},{x},{z})");
        Positions[actor] = ActorLayer(actor) < WalkLayers - 1 &&
            Surfaces.TryGetValue(ActorLayer(actor), out var surface)
                ? new Fixed3(x << 16, surface.Height << 16, z << 16)
                : new Fixed3(x << 16, 0, z << 16);
    }
    /// <summary>
    /// Always logs, but updates only actors that already have a position, replacing Y with y in
    /// fixed point and keeping X and Z.
    /// </summary>
    public virtual void SetActorHeight(int actor, int y)
    {
        Calls.Add($"height({actor},{y})");
        if (Positions.TryGetValue(actor, out var position))
            Positions[actor] = position with { Y = y << 16 };
    }
    public virtual int OverlayHalf(int address) => Overlay(address);
    public int Gold { get; set; }
    long IFieldHost.GearHp(int gear) => GearHp[gear];
    public virtual void SetGearHp(int gear, long hp) => GearHp[gear] = hp;
    public virtual void RestoreGears()
    {
        for (var gear = 0; gear < 20; ++gear)
        {
            GearHp[gear] = GearMaxHp[gear];
            GearFuel[gear] = GearMaxFuel[gear];
        }
    }
    /// <summary>
    /// Refills either EP (ether true) or HP (ether false) for all 11 characters, never both in one
    /// call.
    /// </summary>
    public virtual void RestoreCharacters(bool ether)
    {
        for (var character = 0; character < 11; ++character)
        {
            if (ether)
                Ep[character] = MaxEp[character];
            else
                Hp[character] = MaxHp[character];
        }
    }
    public int RecruitedBits { get; set; }
    public int PartyFrameBits { get; set; }
    public int PartyLockBits { get; set; }
    public int TravelFlags { get; set; }
    public int SavedYggdrasil(int index) => Yggdrasil[index];
    /// <summary>
    /// Keeps only the low 16 bits.
    /// </summary>
    public virtual void SetSavedYggdrasil(int index, int value) => Yggdrasil[index] = value & 65535;
    /// <summary>
    /// Stores the gear truncated to a signed byte, and CharacterGear masks it back with 255.
    /// Example: 200 is stored as -56 and reads back as 200.
    /// </summary>
    public virtual void AssignGear(int character, int gear) => Gears[character] = (sbyte)gear;
    public int GearCommandFlags(int character) => CommandFlags[character];
    public virtual void SetGearCommandFlags(int character, int flags) =>
        CommandFlags[character] = flags & 65535;
    public int ItemSlots(int category) => Items[category].Length;
    public int CharacterHp(int character) => Hp[character];
    public (int Base, int Extra) CharacterWeight(int character) => (WeightBase[character], WeightExtra[character]);
    /// <summary>
    /// Keeps only the low byte.
    /// </summary>
    public virtual void SetCharacterWeightExtra(int character, int extra) =>
        WeightExtra[character] = extra & 255;
    public virtual void SetCharacterHp(int character, int hp) => Hp[character] = hp & 65535;
    public (int Item, int Count) ItemSlot(int category, int index) => Items[category][index];
    /// <summary>
    /// Replaces the whole slot. Category runs 0..4 and index must be below that category's
    /// BankSizes entry.
    /// </summary>
    public virtual void SetItemSlot(int category, int index, int item, int count) =>
        Items[category][index] = (item, count);
    public virtual int PartyCharacter(int slot) => Characters[slot];
    public virtual void SetPartyActor(int slot, int actor)
    {
        _party[slot] = actor;
        Calls.Add($"party({slot},{actor})");
    }
    public bool PartyGearGraphics { get; set; }
    public int PartyGearMode { get; set; }
    public virtual bool PartySlotInGear(int slot) => InGear[slot];
    /// <summary>
    /// The default clut bank 1 is left out of the log entry; any other bank adds a fourth field.
    /// </summary>
    public virtual void PartyMemberSprite(int actor, int character, int slot, int clutBank = 1) =>
        Calls.Add(clutBank == 1
            ? $"member({actor},{character},{slot})"
            : $"member({actor},{character},{slot},{clutBank})");
    public virtual void AbsentPartyMember(int actor) => Calls.Add($"absent({actor})");
    /// <summary>
    /// Clears the slot's gear flag but leaves Drawings and the slot's actor untouched.
    /// </summary>
    public virtual void JoinParty(int slot, int character)
    {
        Characters[slot] = character;
        InGear[slot] = false;
    }
    /// <summary>
    /// Shifts later slots down over the removed one and blanks slot 2. Example: Characters [1,2,3]
    /// with LeaveParty(0) becomes [2,3,255], and InGear and Drawings move the same way. For slot 2
    /// the loop is skipped and only the blanking runs.
    /// </summary>
    public virtual void LeaveParty(int slot)
    {
        for (var index = slot; index < 2; ++index)
        {
            Characters[index] = Characters[index + 1];
            InGear[index] = InGear[index + 1];
            Drawings[index] = Drawings[index + 1];
        }
        Characters[2] = 255;
        InGear[2] = false;
        Drawings[2] = 255;
    }
    public virtual void FreeActorFile(int actor) => Calls.Add($"free_file({actor})");
    /// <summary>
    /// Ignores axis and keeps the angle as an unsigned 16-bit value, so -1 becomes 65535.
    /// </summary>
    public virtual void ActorTilt(int actor, int axis, int angle) =>
        Actor(actor).Tilt = (ushort)angle;
    public virtual int CharacterGear(int character) => Gears[character] & 255;
    public virtual void ReadPartyDrawing(int slot, int drawing)
    {
        Drawings[slot] = drawing;
        Calls.Add($"read-drawing({slot},{drawing})");
    }
    public virtual void BindPartyDrawing(int slot) => Calls.Add($"bind-drawing({slot})");
    /// <summary>
    /// Resets the layer to 0 and takes the position from ObjectPositions, or a zero Fixed3 when the
    /// actor has no entry there.
    /// </summary>
    public virtual void RecreateActor(int actor)
    {
        Layers[actor] = 0;
        Positions[actor] = ObjectPositions.TryGetValue(actor, out var position)
            ? position
            : default;
        Calls.Add($"recreate({actor})");
    }
    /// <summary>
    /// Copies the leader's position only if the leader has one; otherwise the actor's earlier
    /// position stays. The layer is copied, or set to 0.
    /// </summary>
    public virtual void PlaceAtActor(int actor, int leader)
    {
        Calls.Add($"place-at({actor},{leader})");
        if (Positions.TryGetValue(leader, out var position))
            Positions[actor] = position;
        Layers[actor] = Layers.TryGetValue(leader, out var layer) ? layer : 0;
    }
    /// <summary>
    /// Logs the call and returns null, so no camera or facing is ever supplied.
    /// </summary>
    public virtual (int Camera, int Facing)? PlaceAtEntry(int actor, int entry)
    {
        Calls.Add($"entry({actor},{entry})");
        return null;
    }
    public bool IdleMarksSuppressed { get; set; }
    /// <summary>
    /// Same mapping as FieldRunning, but onto Control.PlayerHold.
    /// </summary>
    public bool PlayerControlHeld { get => Control.PlayerHold != 0; set => Control.PlayerHold = value ? -1 : 0; }
    public int LaunchTicks { get; set; }
    public int LaunchCounter { get; set; }
    /// <summary>
    /// Each call restarts the launch counter at 0.
    /// </summary>
    public virtual void SetLaunch(int enabled, int animation, int ticks)
    {
        LaunchEnabled = enabled;
        LaunchAnimation = animation;
        LaunchTicks = ticks;
        LaunchCounter = 0;
    }
    public bool MusicStreaming { get; set; }
    /// <summary>
    /// Stops the field loop flag before logging the formation.
    /// </summary>
    public virtual void StartEncounter(int formation)
    {
        Control.Running = 0;
        Calls.Add($"encounter({formation})");
    }
    /// <summary>
    /// A boolean view of ControlsReversed: any nonzero value reads true, and setting it writes 1 or
    /// 0.
    /// </summary>
    public bool AlternatePadDirections
    {
        get => ControlsReversed != 0;
        set => ControlsReversed = value ? 1 : 0;
    }
    public int ControlsReversed { get; set; }
    public int CharacterEp(int character) => Ep[character];
    public int CharacterMaxEp(int character) => MaxEp[character];
    public virtual void SetCharacterEp(int character, int ep) => Ep[character] = ep & 65535;
    public virtual void RestoreCharacter(int character)
    {
        Hp[character] = MaxHp[character];
        Ep[character] = MaxEp[character];
    }
    /// <summary>
    /// Copies every per-character stat. A destination of 9 or 10 also ORs in a bit of Flags22B6
    /// (0x2000 or 0x1000), so these bits accumulate and are never cleared here.
    /// </summary>
    public virtual void OverwriteCharacter(int source, int destination)
    {
        Hp[destination] = Hp[source];
        MaxHp[destination] = MaxHp[source];
        Ep[destination] = Ep[source];
        MaxEp[destination] = MaxEp[source];
        Gears[destination] = Gears[source];
        WeightBase[destination] = WeightBase[source];
        WeightExtra[destination] = WeightExtra[source];
        CommandFlags[destination] = CommandFlags[source];
        Flags22B6 |= destination switch
        {
            9 => 0x2000,
            10 => 0x1000,
            _ => 0,
        };
    }
    public virtual void OverwriteGear(int source, int destination)
    {
        GearHp[destination] = GearHp[source];
        GearMaxHp[destination] = GearMaxHp[source];
        GearFuel[destination] = GearFuel[source];
        GearMaxFuel[destination] = GearMaxFuel[source];
    }
    /// <summary>
    /// Bit 0x4000 of Flags22B6. Setting or clearing it leaves the bits set by OverwriteCharacter
    /// unchanged.
    /// </summary>
    public bool AdvancedDeathblows { get => (Flags22B6 & 0x4000) != 0; set => Flags22B6 = value ? Flags22B6 | 0x4000 : Flags22B6 & ~0x4000; }
    public int Flags22B6;
    /// <summary>
    /// Masks each argument to a byte before storing and logging in argument order; a launch of 258
    /// is logged as 2.
    /// </summary>
    public virtual void RequestBattling(int launch, int rule, int playerGear, int opponentGear, int rounds, int level)
    {
        BattlingBytes[0] = launch & 255;
        BattlingBytes[1] = rule & 255;
        BattlingBytes[2] = playerGear & 255;
        BattlingBytes[3] = opponentGear & 255;
        BattlingBytes[4] = rounds & 255;
        BattlingBytes[5] = level & 255;
        Calls.Add("battling(" + string.Join(',', BattlingBytes) + ")");
    }
    public int BattlingResult { get; set; }
    public virtual void ScreenClipChanged() => Calls.Add("clip");
    public int ResultByte { get; set; }
    public int BattleCounter { get; set; }
    public (int Hours, int Minutes, int Seconds) PlayClock { get; set; }
    public virtual void CopyActorMatrix(int actor, int from) => Calls.Add($"matrix({actor},{from})");
    public virtual void StopMotion(int actor) => Calls.Add($"stop({actor})");
    public virtual void MoveActorTo(int actor, Fixed3 position) => Positions[actor] = position;
    public virtual void FaceDirection(int actor, int direction) => Calls.Add($"face({actor},{direction})");
    public virtual int Ratan2(int a, int b) => Atan2(a, b);
    public int FieldChanges;
    /// <summary>
    /// Ignores x and z, so the result depends only on the layer.
    /// </summary>
    public virtual int SurfaceAt(int layer, int x, int z, out int height)
    {
        Calls.Add($"surface({layer},{x},{z})");
        var surface = Surfaces.TryGetValue(layer, out var found) ? found : (Floor: -1, Height: 0);
        height = surface.Height;
        return surface.Floor;
    }
    /// <summary>
    /// Replaces one byte of the material's word, starting from 0 when the material has no entry
    /// yet.
    /// </summary>
    public virtual void SetSurfaceMaterial(int material, int part, int value) =>
        MaterialTable[material] = MaterialWord(MaterialTable.GetValueOrDefault(material), part, value);
    /// <summary>
    /// Part 0..3 selects a byte, counting from the lowest; any other part returns the word
    /// unchanged. Example: word 0x11223344, part 1, value 0xAB gives 0x1122AB44.
    /// </summary>
    public static uint MaterialWord(uint word, int part, int value) => part switch
    {
        0 => (word & 0xFFFFFF00u) | (uint)value,
        1 => (word & 0xFFFF00FFu) | (uint)(value << 8),
        2 => (word & 0xFF00FFFFu) | (uint)(value << 16),
        3 => (word & 0x00FFFFFFu) | (uint)(value << 24),
        _ => word,
    };
    public virtual void SetActorLayer(int actor, int layer) => Layers[actor] = layer;
    public virtual int SurfaceMaterial(int actor) => Materials.GetValueOrDefault(actor);
    public virtual int SurfaceMaterialIndex(int actor) => MaterialIndexes.GetValueOrDefault(actor);
    public virtual (int X, int Y, int Z) SurfaceNormal(int actor) => Normals.GetValueOrDefault(actor);
    public virtual void SetSurfaceNormal(int actor, (int X, int Y, int Z) normal) => Normals[actor] = normal;
    public int LaunchEnabled { get; set; }
    public int LaunchAnimation { get; set; } = 3;
    /// <summary>
    /// Logs the step and reports whether the actor is unblocked. It does not move the actor or
    /// change step, and elevation is ignored.
    /// </summary>
    public virtual bool WalkActor(int actor, ref Fixed3 step, int? elevation = null)
    {
        Calls.Add($"walk({actor},{step.X},{step.Y},{step.Z})");
        return !Blocked.Contains(actor);
    }
    public int SurfacePushScale { get; set; } = 4096;
    public int SurfacePushHeading { get; set; }
    /// <summary>
    /// Logs with "-" for a missing elevation, then moves only actors that already have a position.
    /// An elevation replaces Y after the velocity is added: position (0,0,0), velocity (65536,0,0),
    /// elevation 2 gives (65536, 131072, 0).
    /// </summary>
    public virtual void CommitActor(int actor, Fixed3 velocity, int? elevation)
    {
        Calls.Add($"commit({actor},{velocity.X},{velocity.Y},{velocity.Z},{elevation?.ToString() ?? "-"})");
        if (!Positions.TryGetValue(actor, out var position)) return;
        position = new Fixed3(position.X + velocity.X, position.Y + velocity.Y, position.Z + velocity.Z);
        Positions[actor] = elevation is int level
            ? position with { Y = level << 16 }
            : position;
    }
    public int PressedButtons { get; set; }
    public virtual int ActorLayer(int actor) => Layers.GetValueOrDefault(actor);
    public bool PlayerControlTicked { get; set; }
    public virtual void ActorVisible(int actor, bool visible) => Visible[actor] = visible;
    public virtual void SetDrawnPosition(int actor, int? x, int? y, int? z) =>
        Calls.Add($"drawn({actor},{x?.ToString() ?? "-"},{y?.ToString() ?? "-"},{z?.ToString() ?? "-"})");
    public virtual void ActorRig(int actor, int slot, int resource) =>
        Calls.Add($"rig({actor},{slot},{resource})");
    public virtual void StartRigAnimation(int slot, int animation) =>
        Calls.Add($"rig_animation({slot},{animation})");
    public virtual void RemoveRig(int slot) => Calls.Add($"rig_remove({slot})");
    /// <summary>
    /// Throws when the slot and offset pair was not seeded in RigWords.
    /// </summary>
    public virtual int RigWord(int slot, int offset)
    {
        if (!RigWords.TryGetValue((slot, offset), out var value))
            throw new InvalidOperationException($"Gear slot {slot} has no controller word +0x{offset:x}.");
        return value;
    }
    public virtual void ReadActorFile(int actor, int file) => Calls.Add($"read_file({actor},{file})");
    public virtual void BindActorFile(int actor) => Calls.Add($"bind_file({actor})");
    public virtual void PauseRig(int slot) => Calls.Add($"rig_pause({slot})");
    public virtual void BoardGear(int slot)
    {
        InGear[slot] = true;
        Calls.Add($"board({slot})");
    }
    public virtual void LeaveGear(int slot)
    {
        InGear[slot] = false;
        Calls.Add($"leave({slot})");
    }
    public int CurrentField { get => Control.Field; set => Control.Field = value; }
    public virtual void CameraChanged(CameraChange change) => CameraChanges.Add(change);
    public int ButtonMask { get; set; } = 0xFFFF;
    public int MoveMask { get; set; } = 0xFFFF;
    public FieldWalkmesh? Walkmesh { get; set; }
    /// <summary>
    /// A WalkHeights entry wins. Otherwise this is the whole-number part of Y, shifted down
    /// arithmetically so -0x8000 gives -1; it throws when the actor has no position.
    /// </summary>
    public virtual int ActorWalkHeight(int actor) =>
        WalkHeights.TryGetValue(actor, out var height) ? height : ActorPosition(actor).Y >> 16;
    public virtual int KernelRandom() => Random.Next();
    public BattlingRandom Random;
    public bool FieldBusy { get; set; }
    public virtual void FieldChangeRequested() => FieldChanges++;
    public virtual void LightingChanged(bool fog) { }
    public bool MenuDisabled { get; set; }
    public bool CompassHidden { get; set; }
    public int BackgroundChanges;
    public virtual void ScreenChanged(int layer) { }
    public virtual void BackgroundChanged() { }
    public virtual void ScreenWarpChanged(ScreenWarpChange change) { }
    public virtual bool TryActorPosition(int actor, out Fixed3 position) =>
        Positions.TryGetValue(actor, out position);
    /// <summary>
    /// Unlike TryActorPosition, this throws for an actor without a position.
    /// </summary>
    public virtual Fixed3 ActorPosition(int actor) =>
        Positions.TryGetValue(actor, out var position) ? position :
        throw new ArgumentOutOfRangeException(nameof(actor), $"Actor {actor} has no position.");

    /// <summary>
    /// Logs the source rectangle as signed 16-bit values and the destination as unsigned 16-bit
    /// values, so a dx of -1 appears as 65535.
    /// </summary>
    public virtual void MoveImage(int x, int y, int width, int height, int dx, int dy) =>
        VramCalls.Add($"move({(short)x},{(short)y},{(short)width},{(short)height},{dx & 65535},{dy & 65535})");
    public virtual void ClearImage(int x, int y, int width, int height, int red, int green, int blue) =>
        VramCalls.Add($"clear({(short)x},{(short)y},{(short)width},{(short)height},{red},{green},{blue})");
    /// <summary>
    /// The fallback buffer holds width × height words, using the signed 16-bit dimensions, with a
    /// negative product clamped to 0. Example: 16 by 4 gives 64 words.
    /// </summary>
    public virtual ushort[] StoreImage(int x, int y, int width, int height)
    {
        VramCalls.Add($"store({(short)x},{(short)y},{(short)width},{(short)height})");
        return Stored?.Invoke(x, y, width, height) ?? new ushort[Math.Max(0, (short)width * (short)height)];
    }
    /// <summary>
    /// Logs only the rectangle; the words themselves are not kept.
    /// </summary>
    public virtual void LoadImage(int x, int y, int width, int height, ushort[] words) =>
        VramCalls.Add($"load({(short)x},{(short)y},{(short)width},{(short)height})");
    public virtual int DirectoryWord(int index) => Directories[index] & 65535;
    /// <summary>
    /// Returns the number's own four bytes as the file contents. UploadTim reads them back with
    /// ToUInt32, so its log shows the same value as this "read" entry.
    /// </summary>
    public virtual byte[] ReadFieldFile(int number)
    {
        VramCalls.Add($"read({(uint)number})");
        return BitConverter.GetBytes(number);
    }
    public virtual void UploadTim(byte[] file, int x, int y, int clutX, int clutY,
        int clutWidth, int clutHeight) =>
        VramCalls.Add($"tim({BitConverter.ToUInt32(file)},{(short)x},{(short)y},{(short)clutX},{(short)clutY},{(short)clutWidth},{(short)clutHeight})");
    /// <summary>
    /// Both texture offsets are logged as bytes.
    /// </summary>
    public virtual void ShiftModelTexture(int actor, int du, int dv) =>
        VramCalls.Add($"uv({actor},{du & 255},{dv & 255})");
    public virtual void BackgroundPictureChanged(FieldBackgroundChange change) =>
        BackgroundChanges++;
    public virtual void StartParticles(int actor) => Calls.Add($"particles({actor})");
    public virtual void StopParticles(int actor, int mode) => Calls.Add($"particles-stop({actor},{mode})");
    /// <summary>
    /// Scripted modes go to Script and all others to Field, each masked to a byte.
    /// </summary>
    public virtual void SetBattleEntryMode(bool scripted, int mode)
    {
        if (scripted)
            EntryModes.Script = mode & 255;
        else
            EntryModes.Field = mode & 255;
    }
    /// <summary>
    /// Logs -1 for both field and entry when there is no destination.
    /// </summary>
    public virtual void RequestBattle(int formation, FieldBattleReturn? destination)
    {
        Battles.Add((formation, destination));
        Calls.Add($"battle({formation},{destination?.Field ?? -1},{destination?.Entry ?? -1})");
    }
}
