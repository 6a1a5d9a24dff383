/*
 * Declares the contract through which field code reaches its host: party sprite banks, pad input,
 * dialogue windows, sound, actor placement and walking, the walkmesh, camera, screen, lighting,
 * image transfers, saved party, item and gear data, and battle requests. The interface holds no
 * state of its own, and almost every member is left to the implementing host. Two readonly record
 * structs carry a field and entry pair and a six-value sprite setup by value. Five members have
 * default bodies, so a host can leave those features out.
 */
namespace Bramezo.Field;

/// <summary>
/// Readonly record struct, so two instances are equal when both Field and Entry match.
/// RequestBattle takes it as nullable, so a battle can be requested without any destination value.
/// </summary>
public readonly record struct FieldBattleReturn(int Field, int Entry);

/// <summary>
/// ActorSprite receives this by in reference. Because the struct is readonly, the callee reads all
/// six ints through that reference without the compiler making defensive copies.
/// </summary>
public readonly record struct FieldSpriteSetup(
    int VramSlot, int BankMember, int ClutBank, int ClutX, int Scale, int Mode);

public interface IFieldHost
{
    bool WriteOutsideVariables(int offset, int value);

    /// <summary>
    /// The default of false is compiled into each call site, so changing it here only affects
    /// callers after they are rebuilt. The same holds for the defaults of PreparePartySpriteBanks,
    /// PartyMemberSprite and WalkActor.
    /// </summary>
    void RestorePartySpriteBanks(bool stageParty = false);

    void PreparePartySpriteBanks(bool force = false);

    bool FirstActorOnly { get; }

    FieldMovie? Movie { get; }

    bool PartyActorsSuspended { get; set; }

    int PartyPlacing { get; set; }

    int PartyActor(int slot);

    void ActorSprite(int actor, in FieldSpriteSetup setup);

    void SpriteBlend(int actor, int mode);

    void SpritePages(int actor, (int Section, int Page)[] pages);

    void SwapDrawnObjects(int actor, int other);

    int SpriteSignal(int actor);

    void ClearSpriteSignal(int actor);

    /// <summary>
    /// Unlike SpriteSignal, this returns a nullable int, so a host can report that no value exists
    /// separately from a value of zero.
    /// </summary>
    int? TravelSignal(int actor);

    void ResetPad();

    int Buttons { get; }

    /// <summary>
    /// Unlike Buttons and PressedButtons this has a setter, so field code can overwrite or clear
    /// what has been gathered.
    /// </summary>
    int AccumulatedButtons { get; set; }

    FieldDialogueWindows DialogueWindows { get; }

    bool DialogueSuppressed { get; }

    byte[] PortraitFiles { get; }

    void UploadPortrait(int slot, int portrait, int file, int second);

    (int X, int Y) ActorScreenPoint(int actor, int lift);

    byte[] DialogueBlock { get; }

    byte[] TriggerBlock { get; }

    void OpenDialogueWindow(in FieldDialogueRequest request);

    int PartyCharacter(int slot);

    void DialogueTransition(int mode, int ticks);

    IFieldSound Sound { get; }

    bool FieldRunning { get; }

    bool DiscBusy { get; }

    FieldActor Actor(int actor);

    void ActorChanged(int actor, ActorChange change);

    void PlaceActor(int actor, int x, int z);

    void SetActorHeight(int actor, int y);

    int OverlayHalf(int address);

    void SetPartyActor(int slot, int actor);

    int ControlledActor { get; set; }

    bool PartyGearGraphics { get; set; }

    int PartyGearMode { get; set; }

    bool PartySlotInGear(int slot);

    void PartyMemberSprite(int actor, int character, int slot, int clutBank = 1);

    void AbsentPartyMember(int actor);

    void JoinParty(int slot, int character);

    void LeaveParty(int slot);

    void FreeActorFile(int actor);

    void ActorTilt(int actor, int axis, int angle);

    int CharacterGear(int character);

    void ReadPartyDrawing(int slot, int drawing);

    void BindPartyDrawing(int slot);

    void RecreateActor(int actor);

    void PlaceAtActor(int actor, int leader);

    (int Camera, int Facing)? PlaceAtEntry(int actor, int entry);

    bool IdleMarksSuppressed { get; set; }

    bool PlayerControlHeld { get; }

    int LaunchTicks { get; }

    int LaunchCounter { get; set; }

    void SetLaunch(int enabled, int animation, int ticks);

    FieldEncounters Encounters { get; }

    bool MusicStreaming { get; }

    bool FieldLoopRunning { get; }

    void StartEncounter(int formation);

    bool AlternatePadDirections { get; }

    void StopMotion(int actor);

    void MoveActorTo(int actor, Fixed3 position);

    void FaceDirection(int actor, int direction);

    int Ratan2(int a, int b);

    int SurfaceAt(int layer, int x, int z, out int height);

    void SetSurfaceMaterial(int material, int part, int value);

    int WalkLayers { get; }

    void SetActorLayer(int actor, int layer);

    int SurfaceMaterial(int actor);

    int SurfaceMaterialIndex(int actor);

    /// <summary>
    /// Because step is passed by ref, the host may rewrite the caller's vector, so callers should
    /// read it again after the call. Leaving out elevation passes null, whereas CommitActor makes
    /// every caller state its elevation explicitly.
    /// </summary>
    bool WalkActor(int actor, ref Fixed3 step, int? elevation = null);

    void CommitActor(int actor, Fixed3 velocity, int? elevation);

    int MoveMask { get; set; }

    int PressedButtons { get; }

    (int X, int Y, int Z) SurfaceNormal(int actor);

    void SetSurfaceNormal(int actor, (int X, int Y, int Z) normal);

    int LaunchEnabled { get; }

    int LaunchAnimation { get; }

    int SurfacePushScale { get; set; }

    int SurfacePushHeading { get; set; }

    int ActorLayer(int actor);

    bool PlayerControlTicked { get; set; }

    FieldMenus Menus { get; }

    void ActorVisible(int actor, bool visible);

    void SetDrawnPosition(int actor, int? x, int? y, int? z);

    void ActorRig(int actor, int slot, int resource);

    void StartRigAnimation(int slot, int animation);

    void ReadActorFile(int actor, int file);

    void BindActorFile(int actor);

    int RigWord(int slot, int offset);

    void RemoveRig(int slot);

    void PauseRig(int slot);

    void BoardGear(int slot);

    void LeaveGear(int slot);

    int CurrentField { get; }

    FieldCamera Camera { get; }

    void CameraChanged(CameraChange change);

    Bramezo.Disc.FieldWalkmesh? Walkmesh { get; }

    int ActorWalkHeight(int actor);

    FieldScreen Screen { get; }

    void ScreenChanged(int layer);

    void BackgroundChanged();

    void BackgroundPictureChanged(FieldBackgroundChange change);

    void ScreenWarpChanged(ScreenWarpChange change);

    FieldLighting Lighting { get; }

    void LightingChanged(bool fog);

    bool FieldBusy { get; }

    void FieldChangeRequested();

    int KernelRandom();

    FieldControl Control { get; }

    bool MenuDisabled { get; set; }

    bool CompassHidden { get; set; }

    Fixed3 ActorPosition(int actor);

    /// <summary>
    /// Non-throwing lookup form: the bool result says whether position was filled, so callers
    /// should branch on it rather than read the out value blindly.
    /// </summary>
    bool TryActorPosition(int actor, out Fixed3 position);

    FieldPictures Pictures { get; }

    void MoveImage(int x, int y, int width, int height, int dx, int dy);

    void ClearImage(int x, int y, int width, int height, int red, int green, int blue);

    /// <summary>
    /// Returns a fresh ushort array for the rectangle, which is the same element type LoadImage
    /// accepts.
    /// </summary>
    ushort[] StoreImage(int x, int y, int width, int height);

    void LoadImage(int x, int y, int width, int height, ushort[] words);

    byte[] ReadFieldFile(int number);

    int DirectoryWord(int index);

    void UploadTim(byte[] file, int x, int y, int clutX, int clutY, int clutWidth, int clutHeight);
    void ShiftModelTexture(int actor, int du, int dv);

    FieldParticles Particles { get; }

    void StartParticles(int actor);

    void StopParticles(int actor, int mode);

    /// <summary>
    /// A null destination is allowed here, so a host must handle a battle request that carries no
    /// field and entry pair.
    /// </summary>
    void RequestBattle(int formation, FieldBattleReturn? destination);

    void SetBattleEntryMode(bool scripted, int mode);

    int Gold { get; set; }

    void RestoreCharacters(bool ether);

    void RestoreGears();

    /// <summary>
    /// Gear HP is read and written as long, while CharacterHp and SetCharacterHp use int. Values
    /// moved between the two kinds need an explicit narrowing.
    /// </summary>
    long GearHp(int gear);

    void SetGearHp(int gear, long hp);

    int RecruitedBits { get; set; }

    int PartyFrameBits { get; set; }

    int PartyLockBits { get; set; }

    int ButtonMask { get; set; }

    int TravelFlags { get; set; }

    int SavedYggdrasil(int index);

    void SetSavedYggdrasil(int index, int value);

    int GearCommandFlags(int character);

    void SetGearCommandFlags(int character, int flags);

    void AssignGear(int character, int gear);

    int CharacterHp(int character);

    void SetCharacterHp(int character, int hp);

    (int Base, int Extra) CharacterWeight(int character);

    void SetCharacterWeightExtra(int character, int extra);

    int ItemSlots(int category);

    (int Item, int Count) ItemSlot(int category, int index);

    void SetItemSlot(int category, int index, int item, int count);

    int CharacterEp(int character);

    int CharacterMaxEp(int character);

    void SetCharacterEp(int character, int ep);

    void RestoreCharacter(int character);

    bool AdvancedDeathblows { get; set; }

    int ClockMode { get; set; }

    int ClockTicks { get; set; }

    void OverwriteCharacter(int source, int destination);

    void OverwriteGear(int source, int destination);

    int ControlsReversed { get; set; }

    int ThamesX { get; }

    int ThamesZ { get; }

    int DriftX { get; }

    int DriftZ { get; }

    void RequestBattling(int launch, int rule, int playerGear, int opponentGear, int rounds, int level);

    int BattlingResult { get; }

    void CopyActorMatrix(int actor, int from);

    void ScreenClipChanged();

    int ResultByte { get; set; }

    int BattleCounter { get; }

    ScriptVariables RecordVariables { get; }

    (int Hours, int Minutes, int Seconds) PlayClock { get; }

    /// <summary>
    /// Default interface member with an empty body, so a host that does not implement it silently
    /// ignores every call. Such defaults are reachable only through an IFieldHost reference, not
    /// through a class reference that lacks its own member.
    /// </summary>
    void ObjectFacing(int actor, int facing, bool model) { }

    /// <summary>
    /// Empty default as well, so the y value is dropped unless the host implements this member.
    /// </summary>
    void SurfaceScratch(int y) { }

    /// <summary>
    /// Unless a host overrides this, it reports false on every read.
    /// </summary>
    bool InvertRunButton => false;

    /// <summary>
    /// Default throws InvalidOperationException with the slot and record in the message. A host
    /// without rig frames therefore fails at the first request instead of returning an empty
    /// matrix.
    /// </summary>
    GteMatrix RigRecordFrame(int slot, int record) =>
        throw new InvalidOperationException(
            $"This field host has no rig frames (801e72cc slot {slot} record {record}).");

    /// <summary>
    /// The default forwards to RigRecordFrame, so it throws wherever that throws and never returns
    /// null on its own. A host that overrides only RigRecordFrame gets non-null results here.
    /// Returning null for unwritten records requires overriding this member as well.
    /// </summary>
    GteMatrix? RigRecordFrameIfWritten(int slot, int record) => RigRecordFrame(slot, record);
}
