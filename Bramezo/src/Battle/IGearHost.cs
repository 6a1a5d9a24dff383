namespace Bramezo.Battle;

/// <summary>
/// Only the first four members need an implementation. Every other member has a default body that
/// throws GearProgramException naming the member, so a path the host does not model stops with a
/// message instead of running on a made-up value.
/// </summary>
public interface IGearHost
{
    (int Plane, int Ground) Ground(int x, int y, int z, int hint);

    int LandingGround(GearController controller, int x, int z);

    int FollowGround(GearController controller, int x, int y, int z);

    int Random();

    /// <summary>
    /// Default interface members like this one can be called only through an IGearHost reference,
    /// not through the implementing class's own type.
    /// </summary>
    public int Pending() => throw new GearProgramException(
        "The Gear host does not model Pending (800bf6f8)."
    );

    /// The host retires the gear's state and the player plays its next set
    /// (800ab1d8; at slot 3 a pending zero survives into the pool's flag, 80080c6c).
    public void EndAction(int slot) => throw new GearProgramException(
        "The Gear host does not model EndAction (800ab1d8/80080c6c)."
    );

    /// A resource bundle read (800ab1fc). The return value is the load's state:
    /// null for not loaded yet, -1 for nothing to load.
    public object? LoadBundle(int index, int argument) => throw new GearProgramException(
        "The Gear host does not model LoadBundle (800ab1fc)."
    );

    /// False when the drive is free (the bundle cache's busy test, 800286cc).
    public bool DiscBusy() => throw new GearProgramException(
        "The Gear host does not model DiscBusy (800286cc)."
    );

    public bool BundlePrepared(GearController controller) => throw new GearProgramException(
        "The Gear host does not model BundlePrepared (+18)."
    );

    public void PrepareBundle(GearController controller) => throw new GearProgramException(
        "The Gear host does not model PrepareBundle (800ab2c4)."
    );

    public void ReleaseBundle(GearController controller) => throw new GearProgramException(
        "The Gear host does not model ReleaseBundle (800b0060)."
    );

    /// The effect's sounds, ended with 8002a498.
    public void StopEffectSounds() => throw new GearProgramException(
        "The Gear host does not model StopEffectSounds (8002a498)."
    );

    /// <summary>
    /// A property that throws on every read, so even a null test of Camera fails until a host
    /// supplies it.
    /// </summary>
    public BattleCamera Camera =>
        throw new GearProgramException(
            "The Gear host has no battle camera (0f, 65..6a: 800c3b84.., 800d3354..)."
        );

    public int Targets => throw new GearProgramException(
        "The Gear host does not model Targets (800c3e30)."
    );

    public int ActingGear =>
        throw new GearProgramException("The Gear host does not model ActingGear (800c3d40).");

    /// Gear's slot table, which the controllers' Gear byte indexes (800d3368).
    public GearController Gear(int slot) => throw new GearProgramException(
        "The Gear host does not model Gear (800d3368)."
    );

    public (int X, int Y, int Z) Home(int slot) => throw new GearProgramException(
        "The Gear host does not model Home (800c3eb0)."
    );

    public int Station(int slot) => throw new GearProgramException(
        "The Gear host does not model Station (800c3eb4)."
    );

    /// Station item +28, the field 800885d0 tests.
    public int StationFlag(int slot) => throw new GearProgramException(
        "The Gear host does not model StationFlag (800885d0)."
    );

    /// The pending action's result (miss 2, critical 4, damage 8, heal 20; 800c4000).
    public int ActionResult(int slot) => throw new GearProgramException(
        "The Gear host does not model ActionResult (800c4000)."
    );

    /// 800aa7dc: the kind of the next action.
    public int NextActionKind(int kind) => throw new GearProgramException(
        "The Gear host does not model NextActionKind (800aa7dc)."
    );

    public bool JumpFlag => throw new GearProgramException(
        "The Gear host does not model JumpFlag (800d36b8)."
    );

    public int SlotMask => throw new GearProgramException(
        "The Gear host does not model SlotMask (800c48e8)."
    );

    public void HitCue() => throw new GearProgramException(
        "The Gear host does not model HitCue (800bf6cc)."
    );

    public int ArenaWord(int offset) => throw new GearProgramException(
        "The Gear host does not model ArenaWord (800658c8)."
    );

    /// <summary>
    /// Reads and stores both throw until a host provides the property.
    /// </summary>
    public int AbilityResource
    {
        get => throw new GearProgramException(
            "The Gear host does not model AbilityResource (800d39e4)."
        );
        set => throw new GearProgramException(
            "The Gear host does not model AbilityResource (800d39e4)."
        );
    }

    public void RequestAbility(int id) => throw new GearProgramException(
        "The Gear host does not model RequestAbility (800b8054)."
    );

    public bool AbilityCast => throw new GearProgramException(
        "The Gear host does not model AbilityCast (800591b1)."
    );

    public void ProgramEnded() => throw new GearProgramException(
        "The Gear host does not model ProgramEnded (800bf998)."
    );

    public void TimelineEvent(GearController controller, int type, byte[] data, int offset) =>
        throw new GearProgramException(
            "The Gear host does not model TimelineEvent (800ae2a4)."
        );

    public bool HasScreenSlots => throw new GearProgramException(
        "The Gear host does not say whether 1b/1c have screen slots (800abccc)."
    );

    public void StartEmitter(GearController controller, int index, int mode,
                             byte[] data, int offset) => throw new GearProgramException(
        "The Gear host does not model StartEmitter (800a32d8)."
    );

    /// <summary>
    /// Reached for an emitter index beyond the controller's Emitters array; the message reads
    /// controller.Name and controller.Emitters before the throw.
    /// </summary>
    public void StopEmitterPast(GearController controller, int index) => throw new GearProgramException(
        $"Gear {controller.Name}: timeline emitter {index}, past its " +
        $"{controller.Emitters.Length} (+10c): 800a3484 writes -1 at " +
        $"+110 + 70h * {index}, outside the emitter block, and the host " +
        $"does not model the memory there."
    );

    public void MoveImage(int x, int y, int width, int height, int toX, int toY) =>
        throw new GearProgramException(
            "The Gear host does not model MoveImage (8004495c)."
        );

    public void FadeSound(GearController controller, int set, int sound, int ticks) =>
        throw new GearProgramException(
            "The Gear host does not model FadeSound (800aca04 -> 8003a3b8)."
        );

    /// Initializes a clone from its bundle's default pose (800a2cb4), links it into
    /// the list after the name's first controller and seeds it from those
    /// controllers' last set (800ab898).
    public int AddGear(GearController clone) => throw new GearProgramException(
        "The Gear host does not model controller clones (800ab898)."
    );

    public void RemoveGear(int slot) => throw new GearProgramException(
        "The Gear host does not model releasing a controller (800a9ff0)."
    );

    /// The posed transform blocks of a pose. Poses below 0x40 come from the rig;
    /// the others come from the loaded bundle or the battle stance, which this
    /// default does not model. Held tells the caller to keep the gear held.
    public byte[]? Pose(GearController controller, int pose, out bool held)
    {
        // held is false on the rig path, so a rig pose never asks the caller to keep the gear
        // held.
        held = false;
        // Poses 0x00 to 0x3f go to GearVm.RigPose; 0x40 and above always throw here.
        return pose < 0x40
            ? GearVm.RigPose(controller, pose)
            : throw new GearProgramException(
                $"Gear {controller.Name}: pose {pose:x2} comes from the loaded " +
                "bundle (+18) or the battle stance (800af518); the host does not model it."
            );
    }
}
