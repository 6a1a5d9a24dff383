using System;

namespace Bramezo.Battling;

/// <summary>
/// One fighter of a battle. Both fighters use the same structure, each with its own command
/// queue and replay records.
/// </summary>
public sealed class BattlingFighter
{
    // ----------------------------------------------------------------------------------------
    // Sizes.
    // ----------------------------------------------------------------------------------------

    /// <summary>Command queue length.</summary>
    public const int QueueLength = 32;

    /// <summary>Collision volumes per fighter.</summary>
    public const int VolumeCount = 16;

    /// <summary>Projectile slots per fighter.</summary>
    public const int ProjectileCount = 8;

    /// <summary>Fighter index (0 or 1).</summary>
    public readonly byte Index;

    // ----------------------------------------------------------------------------------------
    // Pairing and equipment.
    // ----------------------------------------------------------------------------------------

    /// <summary>The other fighter.</summary>
    public BattlingFighter Opponent = null!;

    /// <summary>The gear tables.</summary>
    public readonly BattlingGearRules Gear;

    // ----------------------------------------------------------------------------------------
    // Position, motion and facing.
    // ----------------------------------------------------------------------------------------

    /// <summary>Current world position.</summary>
    public BattlingVector Position;

    /// <summary>W component of the position.</summary>
    public int PositionW;

    /// <summary>Velocity.</summary>
    public BattlingVector Velocity;

    /// <summary>Knockback impulse.</summary>
    public BattlingVector Impulse;

    /// <summary>Attack closing-in impulse.</summary>
    public BattlingVector Lunge;

    /// <summary>Walking speed.</summary>
    public int GroundSpeed;

    /// <summary>Lunge speed.</summary>
    public int LungeSpeed;

    /// <summary>Stick magnitude of the last frame.</summary>
    public int StickMagnitude;

    /// <summary>Current animation.</summary>
    public byte Animation;

    /// <summary>Animation that was started.</summary>
    public byte StartedAnimation;

    /// <summary>Signed animation step rate.</summary>
    public byte AnimationRate;

    /// <summary>Frame the animation's event marker has reached.</summary>
    public short EventFrame;

    /// <summary>Walk cycle cursor.</summary>
    public byte WalkRate;

    /// <summary>Facing.</summary>
    public int Facing;

    /// <summary>Movement direction.</summary>
    public int MoveDirection;

    /// <summary>Position at the start of the tick.</summary>
    public BattlingVector PreviousPosition;

    /// <summary>W of the previous tick.</summary>
    public int PreviousPositionW;

    // Terrain slopes around the fighter.
    public int RampLeft, RampUp, RampRight, RampDown, RampRise, RampFall;

    /// <summary>Ground height at the frame start.</summary>
    public int GroundHeight;

    // ----------------------------------------------------------------------------------------
    // Hit points, heat and the hp bar.
    // ----------------------------------------------------------------------------------------

    /// <summary>Hit points.</summary>
    public short Hp;

    /// <summary>Heat gauge.</summary>
    public short Heat;

    /// <summary>Displayed hit points the hp bar animates toward.</summary>
    public short ShownHp;

    /// <summary>Damage the overheat dealt.</summary>
    public short OverheatDamage;

    /// <summary>Maximum hit points.</summary>
    public short MaxHp;

    /// <summary>Heat of the last shot.</summary>
    public short ShotHeat;

    /// <summary>Current hp bar row.</summary>
    public byte HpBar;

    /// <summary>Row of the previous tick.</summary>
    public byte PreviousHpBar;

    /// <summary>Frames the hp bar blinks.</summary>
    public byte HpBarFlash;

    /// <summary>Step-sound pacing.</summary>
    public byte StepTimer;

    /// <summary>Locomotion letter byte.</summary>
    public byte Locomotion;

    /// <summary>Action letter byte.</summary>
    public byte Action;

    /// <summary>Locomotion at the previous tick.</summary>
    public byte PreviousLocomotion;

    /// <summary>Remaining hit-stun frames.</summary>
    public short HitStun;

    /// <summary>Down timer.</summary>
    public short DownTimer;

    /// <summary>Control angle base.</summary>
    public short ControlAngleBase;

    /// <summary>Integrated control angle.</summary>
    public short ControlAngle;

    /// <summary>Movement flags.</summary>
    public BattlingFighterFlags Flags;

    /// <summary>Per-frame marks.</summary>
    public BattlingFighterMarks Marks;

    /// <summary>Stagger evaluation value.</summary>
    public int Stagger;

    /// <summary>Consecutive hits count.</summary>
    public short ChainHits;

    /// <summary>Signed turn offset.</summary>
    public int TurnOffset;

    /// <summary>Current attack's reaction.</summary>
    public int PendingReaction;

    /// <summary>Current attack's damage.</summary>
    public int AttackDamage;

    /// <summary>Base facing.</summary>
    public int BaseFacing;

    /// <summary>Distance to the nearest shot.</summary>
    public int NearestShotDistance;

    /// <summary>Surface timer.</summary>
    public byte SurfaceTimer;

    /// <summary>Facing saved when the attack was committed.</summary>
    public short AttackFacing;

    /// <summary>The animation of the held state.</summary>
    public byte HeldAnimation;

    /// <summary>Overheat alarm state.</summary>
    public byte OverheatAlarm;

    /// <summary>Step/combo lockout frames.</summary>
    public short ComboLock;

    /// <summary>Stagger load.</summary>
    public short StaggerLoad;

    /// <summary>Flash frames after a hit lands.</summary>
    public byte HitFlash;

    /// <summary>Last hit spark position.</summary>
    public BattlingVector LastHit;

    // ----------------------------------------------------------------------------------------
    // Body boxes.
    // ----------------------------------------------------------------------------------------

    // Body geometry.
    public BattlingBody Body;

    // Body box world tops and centres.
    public BattlingVector BodyBottom;
    public int BodyBottomW;
    public BattlingVector BodyTop;
    public int BodyTopW;
    public BattlingVector BodyCentre;

    /// <summary>Upper-body top at the tick start.</summary>
    public BattlingVector PreviousBodyTop;

    /// <summary>W of <see cref="PreviousBodyTop"/>.</summary>
    public int PreviousBodyTopW;

    // Joint heights.
    public short SecondJointY;
    public short FirstJointY;

    /// <summary>Damage taken this tick.</summary>
    public int DamageTaken;

    /// <summary>Point the fighter was hit at.</summary>
    public BattlingVector HitPosition;

    // ----------------------------------------------------------------------------------------
    // Animation progress.
    // ----------------------------------------------------------------------------------------
    public short AnimationFrame;
    public short FramesAdvanced;
    public short Blend;
    public short AnimationClock;

    /// <summary>Queue write cursor.</summary>
    public byte QueueWrite;

    /// <summary>Queue pop cursor.</summary>
    public byte QueueRead;

    /// <summary>Queued commands.</summary>
    public byte QueueCount;

    /// <summary>Current ring-record index.</summary>
    public int Current;

    /// <summary>Next ring-record index.</summary>
    public int Next;

    /// <summary>The current replay record.</summary>
    public ref BattlingReplayRecord CurrentRecord => ref Ring[Current];

    /// <summary>The next replay record.</summary>
    public ref BattlingReplayRecord NextRecord => ref Ring[Next];

    /// <summary>Combo table state.</summary>
    public byte ComboState;

    /// <summary>Combo entry selected this frame (-1 = none).</summary>
    public sbyte ComboEntry = -1;

    /// <summary>Move speed of the current action.</summary>
    public short MoveSpeed;

    // ----------------------------------------------------------------------------------------
    // Animation speeds.
    // ----------------------------------------------------------------------------------------

    /// <summary>Current animation control rate.</summary>
    public short AnimationSpeed;

    /// <summary>Idle base control rate.</summary>
    public short BaseAnimationSpeed;

    // ----------------------------------------------------------------------------------------
    // Collision volumes, projectiles and counters.
    // ----------------------------------------------------------------------------------------
    public readonly BattlingMeleeVolume[] Volumes = new BattlingMeleeVolume[VolumeCount];
    public readonly BattlingProjectile[] Projectiles = new BattlingProjectile[ProjectileCount];
    /// <summary>
    /// -1 lies outside the 0..7 slot range of Projectiles, so it must be checked before being used
    /// as an index.
    /// </summary>
    public sbyte NearestShot = -1;

    /// <summary>Overheat damage from shots.</summary>
    public int ShotOverheatDamage;

    /// <summary>Overheat damage from boosting.</summary>
    public int BoostOverheatDamage;

    /// <summary>Shots fired.</summary>
    public int ShotsFired;

    /// <summary>Attack presses.</summary>
    public int AttackPresses;

    /// <summary>Hits taken.</summary>
    public short HitsTaken;

    /// <summary>Command queue.</summary>
    public readonly byte[] Queue = new byte[QueueLength];

    /// <summary>The fighter's replay records.</summary>
    public readonly BattlingReplayRecord[] Ring = new BattlingReplayRecord[QueueLength * 8];

    /// <summary>Create fighter 0 or 1 with its gear tables.</summary>
    public BattlingFighter(byte index, BattlingGearRules gear)
    {
        // Only two fighters exist, and a byte cannot be negative, so anything above 1 is rejected
        // and Index is always 0 or 1.
        if (index > 1) throw new ArgumentOutOfRangeException(nameof(index));

        Index = index;
        // Gear is required. A null table set fails here, at construction, rather than later during
        // a tick.
        Gear = gear ?? throw new ArgumentNullException(nameof(gear));
    }

    // ----------------------------------------------------------------------------------------

    /// <summary>Push one command byte on the fighter's queue; dropped when the queue is full.</summary>
    public void Push(byte command)
    {
        // A full queue silently drops the new command. QueueCount therefore never exceeds 32, so
        // the byte counter cannot overflow.
        if (QueueCount >= QueueLength) return;
        // Masking with 31 wraps the write cursor over the 32 slots. This relies on QueueLength
        // being 32. The byte cursor itself wraps at 256, a multiple of 32, so the masked slot
        // stays continuous: write cursor 255 maps to slot 31, and the next one, 0, maps to slot 0.
        Queue[QueueWrite & 31] = command;
        QueueWrite++;
        QueueCount++;
    }

    /// <summary>Pop the front byte; 0 when the queue is empty.</summary>
    public byte Pop()
    {
        // An empty queue yields 0, so a pushed 0 command cannot be told apart from an empty queue
        // by the return value alone. Check QueueCount when that matters.
        if (QueueCount == 0) return 0;
        // The read cursor uses the same mask as Push, so it follows the write cursor around the
        // ring.
        byte command = Queue[QueueRead & 31];
        QueueRead++;
        QueueCount--;
        return command;
    }

    /// <summary>Clear the queue and the combo state.</summary>
    public void ClearQueue()
    {
        // The stored bytes are left in place. Zeroing the count and both cursors is enough to make
        // them unreachable.
        QueueCount = 0;
        QueueWrite = 0;
        QueueRead = 0;
        // Resetting ComboState makes the next command sequence start from the root of the combo
        // tree. ComboEntry is not touched here.
        ComboState = 0;
    }
}
