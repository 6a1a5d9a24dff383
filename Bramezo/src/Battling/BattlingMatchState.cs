using System;
using System.Collections.Generic;

namespace Bramezo.Battling;

/// <summary>
/// The live battle: tables and terrain, the match clock and flags, the tick's event buffer and the
/// drawn line lists.
/// </summary>
public sealed class BattlingMatchState
{
    // ----------------------------------------------------------------------------------------
    // Tables, terrain and distance.
    // ----------------------------------------------------------------------------------------
    public readonly BattlingFighterTables Tables;

    public readonly BattlingTerrain Terrain;

    /// <summary>Horizontal distance.</summary>
    public int DistanceXZ;

    /// <summary>Full distance.</summary>
    public int Distance;

    /// <summary>Bearing between the two.</summary>
    public int Bearing;

    // ----------------------------------------------------------------------------------------
    // Match state.
    // ----------------------------------------------------------------------------------------
    public int GameKind;

    /// <summary>The match object's lifecycle state.</summary>
    public int ProgramState;
    public byte HpFloor;

    // ----------------------------------------------------------------------------------------
    // Events and script.
    // ----------------------------------------------------------------------------------------
    public const int EventAnimation = 10;
    public byte EventRunning;
    public int EventPhase;

    /// <summary>The running script's bytecode address.</summary>
    public uint ScriptPc;

    /// <summary>Ticks until the next bytecode fetch.</summary>
    public int ScriptWait;

    public int Message;
    public int MessageShown;

    public byte Tether;
    public byte CameraSide;

    /// <summary>Motion speed.</summary>
    public int MotionSpeed;
    public byte ControlEnabled;

    /// <summary>Camera work interval.</summary>
    public byte CameraDivisor;
    public BattlingRandom Random;

    /// <summary>Synchronisation frame.</summary>
    public int RecordFrame;

    /// <summary>Ground plane height.</summary>
    public int GroundPlaneY;

    public int PreviousGroundPlaneY;
    public int ShotPlaneY;

    public int StaleWord;
    public int FrameCounter;
    public byte RestTrail;

    // ----------------------------------------------------------------------------------------
    // Hit spark, drawn state.
    // ----------------------------------------------------------------------------------------
    public int HitX, HitZ;
    public BattlingVector HitLight;
    public int HitLightLevel;

    // Presentation events are a 512-slot buffer the frontend drains each tick.
    public int EventCount;

    public BattlingAnimationType[] AnimationTypes = [];
    /// <summary>
    /// Three timers are held, but their meaning is set by the code that runs them.
    /// </summary>
    public readonly int[] EventTimers = new int[3];
    public BattlingRandom CosmeticRandom = new(1u);
    /// <summary>
    /// Two readouts, matching the two fighters.
    /// </summary>
    public readonly BattlingComboReadout[] Readouts = new BattlingComboReadout[2];
    public readonly List<BattlingLine> Lines = [];

    public readonly List<BattlingLine> DrawnLines = [];
    /// <summary>
    /// EventCapacity is a const, so using it here before its declaration is fine.
    /// </summary>
    public readonly BattlingPresentationEvent[] Events = new BattlingPresentationEvent[EventCapacity];

    public BattlingMatchState(BattlingFighterTables tables, BattlingTerrain terrain)
    {
        Tables = tables ?? throw new ArgumentNullException(nameof(tables));
        // Both tables and terrain are required. Null fails at construction.
        Terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
    }

    /// <summary>Events one tick can hold.</summary>
    public const int EventCapacity = 512;

    /// <summary>Drop the last update's events before evaluating the next.</summary>
    public void ClearEvents() => EventCount = 0;

    internal void Record(
        BattlingPresentationKind kind,
        byte fighter,
        BattlingAnchor anchor,
        int parameter = 0,
        int flag = 0)
    {
        // A full buffer throws rather than overwriting. Reaching 512 means the previous tick's
        // events were never cleared with ClearEvents.
        if (EventCount == EventCapacity)
            throw new InvalidOperationException("The Battling presentation events of a tick were not taken.");

        // The post-increment claims the slot before it is filled. Every path after the capacity
        // check fills all fields.
        ref BattlingPresentationEvent target = ref Events[EventCount++];
        target.Kind = kind;
        target.Fighter = fighter;
        target.Anchor = anchor;
        target.Parameter = parameter;
        target.Flag = flag;
        // Slots are reused from tick to tick. Resetting Point keeps an anchored event from
        // carrying the point of an older event.
        target.Point = default;
    }

    internal void Record(
        BattlingPresentationKind kind,
        byte fighter,
        in BattlingVector point,
        int parameter,
        int flag)
    {
        // This records with the Point anchor, then overwrites the default point in the slot just
        // claimed. EventCount is at least 1 here because the call above either incremented it or
        // threw.
        Record(kind, fighter, BattlingAnchor.Point, parameter, flag);
        Events[EventCount - 1].Point = point;
    }
}
