/*
 * Drives party slot 1 or 2 on the world map as a numbered state machine that the caller steps once
 * a frame. Start builds the member from three saved halfwords and the travel mode, and reports
 * through seat whether it begins riding. Send queues one message, and the next Frame turns it into
 * a new state before running that state. The states trail the leader through the shared trail,
 * follow the Gear or the ship, or aim and walk to a target, a walk-out point or the leader, then
 * notify that object with Send and move on. SavedGear, LeaveGear, Leader and Target must be set
 * before the states that read them; Emitters may stay null.
 */
using System;
using Bramezo.Battling;

namespace Bramezo;

/// <summary>
/// A party member on the world map (tasks 2 and 3): it trails the leader, rides the
/// Gear or the ship, walks out of the Gear and walks to a target or the leader.
/// </summary>
public sealed class WorldMapPartyMember
{
    private readonly WorldMapControlRules _rules;
    private readonly WorldMapPartyTrail _trail;
    private int _message;
    private int _vx;
    private int _vz;
    private int _targetX;
    private int _targetZ;
    private IWorldMapTaskTarget _target;
    private readonly Func<int, int, int> _ground;

    /// <summary>
    /// Spacing starts from the rules' entry for this slot, so WalkerSpacing needs at least two
    /// entries, one for each of slots 1 and 2.
    /// </summary>
    private WorldMapPartyMember(WorldMapControlRules rules, WorldMapPartyTrail trail, int slot, Func<int, int, int> ground)
    {
        _rules = rules;
        _trail = trail;
        Slot = slot;
        _ground = ground;
        Spacing = rules.WalkerSpacing[slot - 1];
    }

    public int Slot { get; }

    /// <summary>
    /// Slot 1 gives group 48 and slot 2 gives 49; this is the group passed to Emitters.
    /// </summary>
    public int Group => 1 + Slot + 46;

    public int X { get; private set; }

    public int Z { get; private set; }

    public int Heading { get; private set; }

    public int Direction { get; private set; }

    public bool Hidden { get; private set; }

    public int Pose { get; private set; }

    public int Spacing { get; set; }

    public Action<int, bool, int, int, int, int> Emitters { get; set; }

    public Func<(int X, int Z, int Heading)> SavedGear { get; set; }

    public Action LeaveGear { get; set; }

    public WorldMapLeader Leader { get; set; }

    /// <summary>
    /// Starts at 1, the trailing state; Start may move it to 2 (aboard the ship) or 3, a state
    /// Frame leaves untouched.
    /// </summary>
    public int State { get; private set; } = 1;

    /// <summary>
    /// Write-only; state 8 reads it and throws if it is null, so it must be set before message 1 is
    /// sent.
    /// </summary>
    public IWorldMapTaskTarget Target
    {
        set => _target = value;
    }

    public static WorldMapPartyMember Start(
        WorldMapPackage map,
        WorldMapControlRules rules,
        WorldMapPartyTrail trail,
        int slot,
        bool present,
        bool inGear,
        int travelMode,
        ReadOnlySpan<ushort> saved,
        WorldMapArrivalPlace arrival,
        out bool seat)
    {
        // The slot check comes first, so a bad slot throws even when the member is absent.
        if (slot is not (1 or 2))
        {
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "Tasks 2 and 3 are party slots 1 and 2.");
        }

        map.Program.ExpectPartyMembers();
        // seat stays false unless travel mode 4 to 7 sets it, and it is also false when null is
        // returned.
        seat = false;
        if (!present)
        {
            return null;
        }

        // The saved halfwords are read as signed and X and Z gain a 12-bit fraction, so a saved
        // 0xFFFE becomes -2 << 12 = -8192.
        var member = new WorldMapPartyMember(rules, trail, slot, map.GroundHeight)
        {
            X = (short)saved[0] << 12,
            Z = (short)saved[1] << 12,
            Heading = (short)saved[2],
            Direction = (short)saved[2],
        };

        // Modes 1 to 3 in the Gear hide the member in state 1; outside it the member stands at the
        // arrival place but keeps its saved Direction. Modes 4 to 7 start hidden and set seat, and
        // any other mode keeps the saved place in state 1.
        switch (travelMode)
        {
            case 1:
            case 2:
            case 3:
                if (inGear)
                {
                    member.Hidden = true;
                    member.State = 1;
                }
                else
                {
                    member.X = arrival.X;
                    member.Z = arrival.Z;
                    member.Heading = (short)arrival.Heading;
                }

                break;
            case 4:
            case 5:
            case 6:
                member.State = 3;
                member.Hidden = true;
                seat = true;
                break;
            case 7:
                member.State = 2;
                member.Hidden = true;
                seat = true;
                break;
        }

        return member;
    }

    /// <summary>
    /// Only one message can be pending, so a second Send fails until Frame takes the first; a
    /// message Frame does not know stays pending and blocks every later send.
    /// </summary>
    public bool Send(int message)
    {
        if (_message != 0)
        {
            return false;
        }

        _message = message;
        return true;
    }

    /// <summary>
    /// gear must be non-null whenever inGear is true in states 0 and 1, and ship must be non-null
    /// in state 2, or Frame throws.
    /// </summary>
    public void Frame(bool inGear, (int X, int Z, int Heading)? gear, WorldMapShip ship)
    {
        // A message the member knows is taken; any other stays pending.
        switch (_message)
        {
            case 1:
                State = 8;
                _message = 0;
                break;
            case 2:
                State = 40;
                _message = 0;
                break;
            case 3:
                State = 1;
                _message = 0;
                break;
            case 5:
                State = 48;
                _message = 0;
                break;
        }

        // State 1 trails or follows the Gear, 8 to 10 walk to the target and then ride, 40 to 42
        // walk out of the Gear, 48 to 50 walk to the leader, and 64 only rests.
        switch (State)
        {
            case 0:
            case 1:
            {
                if (inGear)
                {
                    if (gear is not { } place)
                    {
                        throw new InvalidOperationException($"Party slot {Slot} rides a Gear task that does not live.");
                    }

                    X = place.X;
                    Z = place.Z;
                    Heading = place.Heading;
                    Hidden = true;
                    Emitters?.Invoke(Group, false, X, 0, Z, Direction);
                    return;
                }

                // Trail the leader by this member's spacing.
                var (x, z, heading) = _trail.Behind(Spacing);
                // When the trail point has not moved, the pose drops to 0 once and the emitters
                // are told to stop. Otherwise the emitter fires at the old place with its ground
                // height before the move.
                if (x == X && z == Z)
                {
                    if (Pose != 0)
                    {
                        Pose = 0;
                        Emitters?.Invoke(Group, false, X, 0, Z, Direction);
                    }
                }
                else
                {
                    Pose = 1;
                    Emitters?.Invoke(Group, true, X, _ground(X, Z), Z, Direction);
                }

                // The trail point is taken even when it is unchanged, and the member is shown
                // again.
                X = x;
                Z = z;
                Heading = heading;
                Hidden = false;
                return;
            }
            case 2:
            {
                var boat = ship ?? throw new InvalidOperationException("A party member aboard has no ship.");
                X = boat.X;
                Z = boat.Z;
                Heading = boat.Heading;
                return;
            }
            case 3:
                return;
            case 8:
            case 9:
            {
                // State 8 aims once; state 9 only keeps walking with the stored step.
                if (State == 8)
                {
                    var target = _target ?? throw new InvalidOperationException($"Party member task {1 + Slot} was sent in with no target.");
                    (Heading, _vx, _vz) = WorldMapGear.Aim(_rules, X, Z, target.X, target.Z);
                    // Targets are stored shifted right by 12, the form WalkOn also passes to Walk.
                    _targetX = target.X >> 12;
                    _targetZ = target.Z >> 12;
                    Pose = 1;
                    State = 9;
                }

                var x = X;
                var z = Z;
                var arrived = WorldMapGear.Walk(_rules, _rules.WalkerSpeed, ref x, ref z, _vx, _vz, _targetX, _targetZ);
                X = x;
                Z = z;
                // Arrival moves to state 10 for the next frame, and the emitter still fires this
                // frame at the new place.
                if (arrived)
                {
                    State = 10;
                }

                Emitters?.Invoke(Group, true, X, _ground(X, Z), Z, Direction);
                return;
            }
            case 10:
                // This retries every frame until the target accepts message 4; only then does the
                // member hide and ride in state 2.
                if (_target.Send(4))
                {
                    Hidden = true;
                    State = 2;
                    Emitters?.Invoke(Group, false, X, 0, Z, Direction);
                }

                return;
            case 40:
            {
                // Walk out of the Gear from its saved place.
                var (x, z, heading) = (SavedGear ?? throw new InvalidOperationException("Message 2 needs the Gear's saved place.")).Invoke();
                X = x;
                Z = z;
                Heading = (short)heading;
                Direction = (short)heading;
                // The walk-out point lies MemberWalkOut along the heading: Sin scales onto X and
                // Cos is subtracted from Z.
                var outX = X + (BattlingMath.Sin((short)Heading) * _rules.MemberWalkOut);
                var outZ = Z - (BattlingMath.Cos((short)Heading) * _rules.MemberWalkOut);
                (Heading, _vx, _vz) = WorldMapGear.Aim(_rules, X, Z, outX, outZ);
                _targetX = outX >> 12;
                _targetZ = outZ >> 12;
                Hidden = false;
                Pose = 1;
                State = 41;
                // WalkOn runs in the same frame, so the first step is taken at once.
                WalkOn();
                return;
            }
            // On arrival WalkOn raises 41 to 42 and 49 to 50.
            case 41:
            case 49:
                WalkOn();
                return;
            case 42:
                (LeaveGear ?? throw new InvalidOperationException("Phase 0x2a clears an in-Gear byte nobody holds.")).Invoke();
                // State 64 does nothing more, so the member stays put until a message moves it.
                State = 64;
                return;
            case 48:
            {
                var leader = Leader ?? throw new InvalidOperationException("Message 5 walks to a player task that does not live.");
                (Heading, _vx, _vz) = WorldMapGear.Aim(_rules, X, Z, leader.X, leader.Z);
                _targetX = leader.X >> 12;
                _targetZ = leader.Z >> 12;
                Pose = 1;
                State = 49;
                WalkOn();
                return;
            }
            case 50:
                // This retries each frame until the leader accepts message 6; then trailing
                // resumes in state 1.
                if (Leader.Send(6))
                {
                    State = 1;
                }

                return;
            case 64:
                return;
            // Any state not listed throws rather than idling.
            default:
                throw new InvalidOperationException($"Party member state {State:x} is not converted.");
        }
    }

    /// <summary>
    /// Shared step for states 40, 41, 48 and 49: it moves by the stored step and, on arrival,
    /// advances State by one.
    /// </summary>
    private void WalkOn()
    {
        var x = X;
        var z = Z;
        var arrived = WorldMapGear.Walk(_rules, _rules.WalkerSpeed, ref x, ref z, _vx, _vz, _targetX, _targetZ);
        X = x;
        Z = z;
        if (arrived)
        {
            State++;
        }
    }

    /// <summary>
    /// Only clears the pose; State and Hidden are untouched.
    /// </summary>
    public void Resume()
    {
        Pose = 0;
    }

    /// <summary>
    /// Sets place and spacing directly without touching State, Hidden or the trail.
    /// </summary>
    public void Leave(int x, int z, int spacing)
    {
        X = x;
        Z = z;
        Spacing = spacing;
    }
}
