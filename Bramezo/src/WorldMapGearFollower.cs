using System;
using static Bramezo.Battling.BattlingMath;

namespace Bramezo;

/// <summary>
/// A party Gear follower (task 5 or 6): it rides aboard the ship, walks out of it, follows the party trail
/// <see cref="Spacing"/> steps behind, and on a message walks to its leader's Gear or back onto the ship.
/// </summary>
public sealed class WorldMapGearFollower : IWorldMapTaskTarget {
    private readonly WorldMapControlRules _rules;
    private readonly WorldMapShip _ship;
    private readonly WorldMapPartyTrail _trail;
    private int _countdown;
    private int _pose;
    private bool _hidden;
    private int _vx;
    private int _vz;
    private int _targetX;
    private int _targetZ;
    private int _message;
    private WorldMapShip _target;

    /// <summary>The party whose Gears share a trail and have links to it.</summary>
    public WorldMapGearParty Party { get; set; }

    /// <summary>
    /// Every party-facing path goes through this, so a Gear with no Party fails on messages 4 and
    /// 5, on reporting back and on stepping out, not when it is built.
    /// </summary>
    private WorldMapGearParty Links =>
        Party ?? throw new InvalidOperationException($"Party Gear task {Task} has no party links.");

    /// <summary>
    /// Tasks 5 and 6 map to party slots 1 and 2.
    /// </summary>
    private int Slot => Task - 4;

    /// <summary>Steps behind the Gear ahead on the party trail.</summary>
    public int Spacing { get; private set; }

    public int X { get; private set; }

    public int Z { get; private set; }

    public int Heading { get; private set; }

    /// <summary>
    /// State, Hidden and Pose keep plain backing fields because the vanish step takes them by ref.
    /// </summary>
    public int State {
        get => _state;
        private set => _state = value;
    }

    /// <summary>True while the Gear is not drawn.</summary>
    public bool Hidden {
        get => _hidden;
        private set => _hidden = value;
    }

    /// <summary>
    /// A Gear built by the plain constructor starts in 48 and walks out of the ship on its first
    /// frame.
    /// </summary>
    private int _state = 48;

    /// <summary>False for a revived Gear until it is resumed.</summary>
    public bool HasSprite { get; private set; } = true;

    /// <summary>A party Gear standing in. <paramref name="spacing"/> replaces the rules' own spacing for its task.</summary>
    public WorldMapGearFollower(WorldMapControlRules rules, WorldMapShip ship, WorldMapPartyTrail trail, int task,
        int? spacing = null) {
        // FollowerSpacing is indexed by task - 5, so it must hold exactly the two entries for
        // tasks 5 and 6.
        if ((task is < 5 or > 6) || rules.FollowerSpacing.Length != 2)
            throw new InvalidOperationException($"Task {task} is not a converted party Gear.");
        _rules = rules;
        _ship = ship;
        _trail = trail;
        Spacing = spacing ?? rules.FollowerSpacing[task - 5];
        Task = task;
    }

    /// <summary>The party Gear's task: 5 or 6.</summary>
    public int Task { get; }

    /// <summary>Its array slot, <see cref="Task"/> + 40.</summary>
    public int Group => Task + 40;

    /// <summary>0 at rest, 1 walking, 3 while outside the Gear.</summary>
    public int Pose {
        get => _pose;
        private set => _pose = value;
    }

    public int Direction { get; set; }

    public int Countdown => _countdown;

    /// <summary>Emits the body packet: group, walking, x, y, z, direction.</summary>
    public Action<int, bool, int, int, int, int> Emitters { get; set; }

    /// <summary>Fires the burst where the Gear vanishes.</summary>
    public Action<int, int, int, int> Burst { get; set; }

    /// <summary>Ground height at x and z; null reports none.</summary>
    public Func<int, int, int> Ground { get; set; }

    /// <summary>A party Gear built at a landing, standing where the ship lands and facing the landing direction.</summary>
    public WorldMapGearFollower(WorldMapControlRules rules, WorldMapShip ship, WorldMapPartyTrail trail, int task,
        WorldMapArrivalPlace place)
        : this(rules, ship, trail, task) {
        X = place.X;
        Z = place.Z;
        // Headings are kept to their low 16 bits.
        Heading = place.Heading & 0xffff;
        State = 1;
    }

    /// <summary>A party Gear already settled, rebuilt parked with its own position, heading and visibility.</summary>
    public static WorldMapGearFollower Parked(WorldMapControlRules rules, WorldMapShip ship, WorldMapPartyTrail trail,
        int task, int x, int z, int heading, bool hidden) {
        return new WorldMapGearFollower(rules, ship, trail, task) {
            X = x, Z = z, Heading = heading & 0xffff, State = 1, Hidden = hidden,
            Pose = 3, Direction = heading & 0xffff,
        };
    }

    /// <summary>A revived party Gear: hidden, facing <paramref name="heading"/> and carrying no sprite.</summary>
    public static WorldMapGearFollower Revived(WorldMapControlRules rules, WorldMapShip ship, WorldMapPartyTrail trail,
        int task, int heading) {
        return new WorldMapGearFollower(rules, ship, trail, task) {
            State = 1, Hidden = true, Heading = heading & 0xffff,
            Direction = heading & 0xffff, HasSprite = false, Pose = -1,
        };
    }

    /// <summary>A party Gear hidden aboard the ship, about to walk out of it.</summary>
    public static WorldMapGearFollower Aboard(WorldMapControlRules rules, WorldMapShip ship, WorldMapPartyTrail trail,
        int task, int? spacing, int pose = 0) {
        var follower = new WorldMapGearFollower(rules, ship, trail, task, spacing) {
            State = 2, Hidden = true, Pose = pose,
        };
        follower.StandAboard(ship);
        // Leaves message 3 queued, so the first frame turns state 2 into 48 and the Gear walks
        // out. Until then any other Send is refused.
        follower._message = 3;
        return follower;
    }

    /// <summary>Re-parks the Gear at a position with a new spacing.</summary>
    public void Board(int x, int z, int spacing) {
        // Only a Gear following the trail may be re-parked.
        if (State != 1)
            throw new InvalidOperationException($"A party Gear in state {State:x} cannot be boarded.");
        X = x;
        Z = z;
        Hidden = false;
        Spacing = spacing;
    }

    /// <summary>Stands the Gear on the ship's position and heading.</summary>
    internal void StandAboard(WorldMapShip ship) {
        X = ship.X;
        Z = ship.Z;
        Heading = ship.Heading;
    }

    /// <summary>Reinstalls a saved Gear where it stood, hidden or not, with its pose.</summary>
    public void Resume(int x, int z, bool hidden, int pose) {
        X = x;
        Z = z;
        Hidden = hidden;
        Pose = pose;
        HasSprite = true;
    }

    /// <summary>Queues a message; one still unread blocks the next.</summary>
    bool IWorldMapTaskTarget.Send(int message) {
        // The mailbox holds one message. Senders get false while the last one is unread and retry
        // on a later frame.
        if (_message != 0) return false;
        _message = message;
        return true;
    }

    /// <summary>Queues a message with the ship it concerns; one still unread blocks the next.</summary>
    public bool Send(int message, WorldMapShip target) {
        if (_message != 0) return false;
        _message = message;
        _target = target;
        return true;
    }

    private void TakeMessage() {
        switch (_message) {
        case 1:
            State = 8;
            break;
        case 2:
            State = 32;
            break;
        case 3:
            State = 48;
            break;
        case 4:
            State = 64;
            // Holds in 64 after telling the party the slot has entered, and PartyPhase keeps it
            // there.
            Links.Enter(Slot);
            break;
        case 5:
            State = 16;
            break;
        case 8:
            State = 24;
            break;
        // Any other value, 0 included, returns before the clear, so it stays queued.
        default:
            return;
        }

        _message = 0;
    }

    /// <summary>
    /// Returns true when it handled the state, so Frame skips its own switch for that frame.
    /// </summary>
    private bool PartyPhase() {
        switch (State) {
        case 16: {
            var leader = Links.LeaderGear() ??
                throw new InvalidOperationException("Message 5 walks to a leader's Gear task that does not live.");
            var (heading, dx, dz) = WorldMapGear.Aim(_rules, X, Z, leader.X, leader.Z);
            Heading = heading;
            (_vx, _vz) = (dx, dz);
            _targetX = leader.X >> 12;
            _targetZ = leader.Z >> 12;
            Pose = 1;
            State = 17;
            // Falls through so the first step is taken on the same frame the aim is set.
            goto case 17;
        }
        case 17: {
            var travelledX = X;
            var travelledZ = Z;
            var arrived = WorldMapGear.Walk(_rules, _rules.GearSpeed, ref travelledX, ref travelledZ,
                _vx, _vz, _targetX, _targetZ);
            X = travelledX;
            Z = travelledZ;
            if (arrived) State = 18;
            return true;
        }
        case 18:
            // The report to the leader is retried every frame until accepted. Only then does the
            // Gear rejoin the trail.
            if (((IWorldMapTaskTarget)(Links.LeaderGear() ??
                    throw new InvalidOperationException("A party Gear reports to a leader's Gear task that does not live.")))
                .Send(7))
                State = 1;
            return true;
        case 32:
            Pose = 0;
            _vx = _vz = 0;
            State = 33;
            return true;
        case 33: {
            var member = Links.Member(Slot) ??
                throw new InvalidOperationException($"Party slot {Slot} has no member task to step out.");
            // Retried each frame until the member accepts. The member is then pointed back at this
            // Gear.
            if (member.Send(2)) {
                member.Target = this;
                State = 34;
            }

            return true;
        }
        case 34:
            State = 0;
            return true;
        case 64:
            return true;
        default:
            return false;
        }
    }

    /// <summary>One frame: reads the pending message, then follows the trail, walks to or from the ship, or stands
    /// aboard.</summary>
    public void Frame(WorldMapTravelState travel, bool inGear = true, int identity = -1) {
        // The message is taken first, so a new state runs on the frame it arrives.
        TakeMessage();
        if (PartyPhase()) return;
        switch (State) {
        case 0:
        case 1: {
            // Outside the Gear, one still packet marks pose 3, and nothing more is emitted until
            // the pose changes.
            if (!inGear) {
                if (Pose != 3) {
                    Pose = 3;
                    Emitters?.Invoke(Group, false, X, 0, Z, Direction);
                }

                return;
            }

            var (targetX, targetZ, owed) = _trail.Behind(Spacing);
            // X and Z still hold last frame's position here, so the packet carries where the Gear
            // stood before this step.
            if (targetX == X && targetZ == Z) {
                // Standing emits only on the change to pose 0, while walking emits every frame.
                if (Pose != 0) {
                    Pose = 0;
                    Emitters?.Invoke(Group, false, X, 0, Z, Direction);
                }
            } else {
                Pose = 1;
                Emitters?.Invoke(Group, true, X, 0, Z, Direction);
            }

            (X, Z, Heading) = (targetX, targetZ, owed); // position and heading written after the pose branch
            break;
        }
        case 8: {
            // Message 1 needs _target, which only the two-argument Send sets.
            var (heading, dx, dz) = WorldMapGear.Aim(_rules, X, Z, _target.X, _target.Z);
            Heading = heading;
            (_vx, _vz) = (dx, dz);
            _targetX = _target.X >> 12;
            _targetZ = _target.Z >> 12;
            Pose = 1;
            State = 9;
            goto case 9;
        }
        case 9: {
            var travelledX = X;
            var travelledZ = Z;
            var arrived = WorldMapGear.Walk(_rules, _rules.GearSpeed, ref travelledX, ref travelledZ,
                _vx, _vz, _targetX, _targetZ);
            X = travelledX;
            Z = travelledZ;
            if (arrived) State = 10;

            // Emitted every walking frame, the arrival frame included.
            Emitters?.Invoke(Group, true, X, 0, Z, Direction);
            break;
        }
        case 10:
            // Boarding waits until the ship accepts message 4. The Gear then hides and rides in
            // state 2.
            if (_target.Send(4)) {
                Hidden = true;
                State = 2;
                Emitters?.Invoke(Group, false, X, 0, Z, Direction);
            }

            break;
        case 2: {
            // The ship named in the message wins over the home ship. The Gear copies its position
            // and heading each frame.
            var ship = _target ?? _ship ?? throw new InvalidOperationException("A party Gear aboard has no ship.");
            (X, Z, Heading) = (ship.X, ship.Z, ship.Heading);
            break;
        }
        case 24:
        case 25:
        case 26:
            // A hidden Gear, or one with no Ground, passes height 0.
            WorldMapGearVanish.Step(ref _state, ref _countdown, ref _hidden, ref _pose, HasSprite, identity, Task, X,
                Hidden ? 0 : Ground?.Invoke(X, Z) ?? 0, Z, Burst);
            break;
        case 48: {
            if (_ship == null)
                throw new InvalidOperationException("A party Gear walks out only of a parked Yggdrasil.");
            // The travel coordinates are cut to signed 16 bits and scaled by 4096, so 100 becomes
            // 409600 and 0x8000 becomes -134217728.
            X = (short)travel.YggdrasilX << 12;
            Z = (short)travel.YggdrasilZ << 12;
            var disembark = _ship.DisembarkHeading;
            Hidden = false;
            // The walk-out point lies GearWalkOut along the disembark heading, with Z running
            // against Cos.
            var destinationX = X + Sin((short)disembark) * _rules.GearWalkOut;
            var destinationZ = Z - Cos((short)disembark) * _rules.GearWalkOut;
            var (heading, dx, dz) = WorldMapGear.Aim(_rules, X, Z, destinationX, destinationZ);
            Heading = heading;
            (_vx, _vz) = (dx, dz);
            _targetX = destinationX >> 12;
            _targetZ = destinationZ >> 12;
            Pose = 1;
            State = 49;
            break;
        }
        case 49: {
            var travelledX = X;
            var travelledZ = Z;
            var arrived = WorldMapGear.Walk(_rules, _rules.GearSpeed, ref travelledX, ref travelledZ,
                _vx, _vz, _targetX, _targetZ);
            X = travelledX;
            Z = travelledZ;
            if (arrived) {
                // Stopping here leaves state 50 for one frame before the Gear joins the trail.
                _vx = _vz = 0;
                Pose = 0;
                State = 50;
            }

            break;
        }
        case 50:
            State = 1;
            break;
        default:
            // Any state that neither switch handles throws rather than idling.
            throw new InvalidOperationException($"Party Gear state {State:x} is not converted.");
        }
    }
}
