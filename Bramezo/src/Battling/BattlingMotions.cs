/*
 * Plain data classes that the content loader fills for each Gear. BattlingBody.Step reads the
 * current slot's Motion index into Motions, then samples that clip's Values with Channels values
 * per bone per frame. The Gear's rules hold per-combo-state tables sized by ComboStates.
 */
using System;
using System.Buffers.Binary;

namespace Bramezo.Battling;

/// <summary>Animation timing and event records.</summary>
public sealed class BattlingAnimationSlot
{
    /// <summary>
    /// Index into the owning Gear's Motions array; several slots may share one index.
    /// </summary>
    public int Motion;
    public byte BlendFrames;
    public byte Rate;
    public BattlingEventEntry[] Events = Array.Empty<BattlingEventEntry>();
}

/// <summary>One decoded motion. Each frame holds six signed short values per bone:
/// three angles and three translations.</summary>
public sealed class BattlingMotionClip
{
    public int Frames;
    /// <summary>
    /// BattlingBody.Step expects at least Frames × bone count × Channels values.
    /// </summary>
    public short[] Values = Array.Empty<short>();
}

/// <summary>One Gear's parameters, rules, skeleton and 48-slot motion table.</summary>
public sealed class BattlingGearData
{
    public const int Slots = 48;
    public const int Channels = 6;

    public int Id;
    public string Name = "";
    public BattlingGearRules Rules = null!;
    public BattlingJoint Bottom, TopA, TopB;
    public BattlingBone[] Rest = Array.Empty<BattlingBone>();
    public bool[] Modelled = Array.Empty<bool>();
    public readonly BattlingAnimationSlot[] Animations = new BattlingAnimationSlot[Slots];
    public BattlingMotionClip[] Motions = Array.Empty<BattlingMotionClip>();
    public byte[] HiddenParts = Array.Empty<byte>();
    public byte[] FlashColour = Array.Empty<byte>();
    public byte HurtRadius;
    public short AnimationSpeed, MoveSpeed, ModelScale;
    public byte[] ComputerParameters = Array.Empty<byte>();
    public short VictoryAngle, VictoryCameraLift, VictoryReferenceLift, VictoryDistance, VictoryLoop;
    public short ResultTilt, ResultSpin, ResultY, ResultZ, ResultScale, ResultTurn;
}

public sealed class BattlingGearRules
{
    public const int ComboStates = 15;

    public byte Id;
    public byte ClassBits;
    public short PowerPercent;
    public byte ShotPower;
    public byte BodyRadius;
    /// <summary>
    /// Indexed by combo state, like Combos; the loader fills entries 0 to 14.
    /// </summary>
    public readonly byte[] MoveDamage = new byte[ComboStates];
    public readonly byte[] ComputerWeights = new byte[3];
    public readonly BattlingComboEntry[] Combos = new BattlingComboEntry[ComboStates];
}
