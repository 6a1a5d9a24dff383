namespace Bramezo;

public sealed class WorldMapGear : IWorldMapTaskTarget
{
    private readonly WorldMapPackage _map;
    private readonly WorldMapControlRules _rules;
    private int _countdown;
    private int _message;
    private int _pose;
    private bool _hidden;
    private int _vx;
    private int _vz;
    private int _targetX;
    private int _targetZ;
    private readonly WorldMapShip? _ship;
    private readonly WorldMapPartyTrail _trail;
    private WorldMapCylinders? _own;
    private int _state = (int)WorldMapGearState.Disembarking;

    /// The party's links, filled in once every follower exists.
    public WorldMapGearParty? Party { get; set; }

    /// The number of party members gathered so far.
    public int Count { get; private set; }

    /// Whether the last message completed the party's gathering.
    public bool Gathered { get; private set; }

    /// The task send: a message is taken only while no other is pending.
    bool IWorldMapTaskTarget.Send(int message)
    {
        // A refused send leaves the pending message untouched; the caller has to send again on a
        // later frame.
        if (_message != 0)
        {
            return false;
        }

        _message = message;
        return true;
    }

    /// A map Gear aboard a parked Yggdrasil, on the ship's position and heading.
    public static WorldMapGear Aboard(WorldMapPackage map, WorldMapControlRules rules, WorldMapShip ship, WorldMapPartyTrail trail, int y = 0)
    {
        // The disembark walk needs a parked ship with a non-negative heading to walk out along.
        if (ship.State != (int)WorldMapShipState.Parked || ship.DisembarkHeading < 0)
        {
            throw new System.InvalidOperationException("A map Gear leaves only a parked Yggdrasil.");
        }

        return new(ship, trail, map, rules) { State = (int)WorldMapGearState.Aboard, Hidden = true, X = ship.X, Y = y, Z = ship.Z, Heading = ship.Heading };
    }

    /// Sends the leader's own task the message that starts the walk out of the ship.
    public bool SendDescent() => ((IWorldMapTaskTarget)this).Send(3);

    private WorldMapGearParty Links => Party ?? throw new System.InvalidOperationException("The leader's Gear task has no party links.");

    /// Takes the pending message, each taken only once.
    private void TakeMessage()
    {
        Gathered = false;
        switch (_message)
        {
            case 3:
                State = (int)WorldMapGearState.Disembarking;
                _message = 0;
                break;
            case 4:
                State = (int)WorldMapGearState.Settled;
                _message = 0;
                // The leader counts as the first member gathered, so slot 0 is entered straight
                // away.
                Count = 1;
                Links.Enter(0);
                break;
            case 7:
                _message = 0;
                Count++;
                // Only the arrival that completes the party sets Gathered, and TakeMessage clears
                // the flag again on the next frame.
                if (Count == Links.Count())
                {
                    State = (int)WorldMapGearState.Active;
                    Gathered = true;
                    Cylinders.Count = 0;
                }

                break;
            case 8:
                State = (int)WorldMapGearState.Vanishing;
                _message = 0;
                break;
        }
    }

    /// The leader walks the party in: once settled, each present follower is called in turn, and the leader waits on them.
    /// False once the body is no longer the party's to live on, which is when the body carries on with the leader's own walk.
    private bool PartyPhase()
    {
        switch (State)
        {
            case (int)WorldMapGearState.Settled:
                // A party of two or three whose later slots are not all in their Gear stays
                // Settled, and PartyPhase keeps returning true for it.
                switch (Links.Count())
                {
                    case 1:
                        State = (int)WorldMapGearState.Active;
                        break;
                    case 2 when Links.InGear(1):
                        State = (int)WorldMapGearState.MemberWalking;
                        break;
                    case 3 when Links.InGear(1) && Links.InGear(2):
                        State = (int)WorldMapGearState.MemberWalking;
                        break;
                }

                return true;
            case >= (int)WorldMapGearState.MemberWalking and <= (int)WorldMapGearState.MemberSettles:
                // The slot is the state's offset from Settled, so MemberWalking calls slot 1 and
                // MemberSettles calls slot 2; both states must stay directly after Settled.
                int slot = State - (int)WorldMapGearState.Settled;
                // An absent slot is skipped. A present follower that refuses the call because a
                // message is still pending gets it again next frame, and the state does not
                // advance.
                if (Links.Present(slot) && !((IWorldMapTaskTarget)(Links.Follower(slot) ?? throw new System.InvalidOperationException($"Party slot {slot} has no Gear task to call in."))).Send(5))
                {
                    return true;
                }

                State = State == (int)WorldMapGearState.MemberWalking ? (int)WorldMapGearState.MemberSettles : (int)WorldMapGearState.FollowerSettled;
                return true;
            // The leader waits here until enough message-7 arrivals make Count equal the party
            // size and switch it to Active.
            case (int)WorldMapGearState.FollowerSettled:
                return true;
            default:
                return false;
        }
    }

    public int X { get; private set; }

    public int Z { get; private set; }

    public int Y { get; private set; }

    public int Heading { get; private set; }

    public int State { get => _state; private set => _state = value; }

    public bool Hidden { get => _hidden; private set => _hidden = value; }

    public int Countdown => _countdown;

    public System.Action<int, int, int, int>? Burst { get; set; }

    /// Whether the last frame read the pad.
    public bool PadRead { get; private set; }

    /// The number of steps the leader has walked on foot.
    public int Steps { get; private set; }

    /// The Gear's current pose.
    public int Pose
    {
        get => _pose;
        private set => _pose = value;
    }

    /// The looping walk sound's emitters: whether the Gear moves, its position and its heading.
    public System.Action<bool, int, int, int, int>? TrailEmitters { get; set; }

    /// The Gear's own cylinder array: the ship's while one is there.
    public WorldMapCylinders Cylinders => _ship?.Cylinders ?? (_own ??= new WorldMapCylinders());

    /// Whether the Gear's sprite is decoded.
    public bool HasSprite { get; private set; } = true;

    public int ShownName { get; private set; } = -1;

    public int Message { get; private set; } = -1;

    public int Record { get; private set; } = -1;

    private WorldMapGear(WorldMapShip? ship, WorldMapPartyTrail trail, WorldMapPackage map, WorldMapControlRules rules)
    {
        _map = map;
        _rules = rules;
        _ship = ship;
        _trail = trail;
    }

    /// A map Gear on foot at the arrival place, its trail filled in place.
    public WorldMapGear(WorldMapPackage map, WorldMapControlRules rules, WorldMapShip parked, WorldMapPartyTrail trail, WorldMapArrivalPlace place) : this(parked, trail, map, rules)
    {
        X = place.X;
        Z = place.Z;
        // Headings are kept to 16 bits.
        Heading = place.Heading & 0xffff;
        State = (int)WorldMapGearState.Active;
        Y = map.GroundHeight(X, Z);
        _trail.Fill(X, Z, Heading);
    }

    /// A map Gear found on the ground at the coordinates it holds, standing; on the ground only while seen.
    public static WorldMapGear Parked(WorldMapPackage map, WorldMapControlRules rules, WorldMapShip ship, WorldMapPartyTrail trail, int x, int z, int heading, bool hidden)
    {
        // A hidden Gear is placed at height 0 instead of the ground.
        return new(ship, trail, map, rules) { X = x, Z = z, Y = hidden ? 0 : map.GroundHeight(x, z), Heading = heading & 0xffff, State = (int)WorldMapGearState.Active, Hidden = hidden, Pose = 3 };
    }

    /// A map Gear revived on its heading, hidden and without a decoded sprite.
    public static WorldMapGear Revived(WorldMapPackage map, WorldMapControlRules rules, WorldMapShip ship, WorldMapPartyTrail trail, int heading)
    {
        return new(ship, trail, map, rules) { State = (int)WorldMapGearState.Active, Hidden = true, Heading = heading & 0xffff, HasSprite = false, Pose = -1 };
    }

    /// Puts the Gear back on its position and pose, with its sprite.
    public void Resume(int x, int z, bool hidden, int pose, bool inField = false)
    {
        X = x;
        Z = z;
        // In a field the Gear is set to height 0 instead of the map's ground height.
        Y = inField ? 0 : _map.GroundHeight(x, z);
        Hidden = hidden;
        Pose = pose;
        HasSprite = true;
    }

    public bool Send(int message, WorldMapShip target)
    {
        if (_message != 0)
        {
            return false;
        }

        // Only the Gear's own ship can receive the leader.
        if (target != _ship) // The leader's Gear tasks only ever walk back to their own ship.
        {
            throw new System.InvalidOperationException("The leader's Gear is sent into a ship other than the parked one.");
        }

        _message = message;
        return true;
    }

    public void Board(int x, int y, int z)
    {
        // Only an on-foot leader can be boarded.
        if (State != (int)WorldMapGearState.Active)
        {
            throw new System.InvalidOperationException($"A map Gear in state {State:x} cannot be boarded.");
        }

        X = x;
        Y = y;
        Z = z;
        Hidden = false;
    }

    /// The travel mode: 2 on foot, 0 otherwise.
    public int TravelMode => State == (int)WorldMapGearState.Active ? 2 : 0;

    /// The party's trail back to a body that fell behind.
    public (int X, int Z, int Heading) Trail(int behind) => _trail.Behind(behind);

    /// The map's exit test on the leader's position, which gives the prompt shown there.
    private void ExitTest()
    {
        (int msg, int bit1, int bit2) = _map.ExitShown(1, X, Z);
        ShownName = msg;
        Message = bit1;
        Record = bit2;
    }

    /// The heading toward a target and its unit vector.
    internal static (int Heading, int Vx, int Vz) Aim(WorldMapControlRules rules, int x, int z, int tx, int tz)
    {
        // Headings run on a 4096-unit circle shifted a quarter turn from Atan2. For example, an
        // Atan2 of 3500 gives (3500 + 1024) & 0xfff = 428.
        int heading = (rules.Arctangent.Atan2(tz - z, tx - x) + 1024) & 0xfff;
        return (heading, Bramezo.Battling.BattlingMath.Sin(heading), -Bramezo.Battling.BattlingMath.Cos(heading));
    }

    /// One step toward a tile, per axis only while the position is still short of it; true once both axes arrived.
    internal static bool Walk(WorldMapControlRules rules, int speed, ref int x, ref int z, int vx, int vz, int targetX, int targetZ)
    {
        // Integer division halves the speed, so an odd speed of 7 moves by 3 times the unit vector
        // per frame.
        int quarter = speed / 2;
        int arrived = 0;
        // Arrival is measured in tiles (position >> 12) on each axis separately. An arrived axis
        // stops moving while the other keeps going, and only both together end the walk.
        if (System.Math.Abs(targetX - (x >> 12)) < rules.Arrive)
        {
            arrived |= 1;
        }
        else
        {
            x += vx * quarter;
        }

        if (System.Math.Abs(targetZ - (z >> 12)) < rules.Arrive)
        {
            arrived |= 2;
        }
        else
        {
            z += vz * quarter;
        }

        // Positions wrap into 27 bits, so a step below zero becomes a large positive coordinate.
        x &= 0x7ffffff;
        z &= 0x7ffffff;
        return arrived == 3;
    }

    /// The pad test on the shown prompt: bit 0x20 on a cylinder stop or a shown prompt, bit 0x10 opens the menu while nothing is shown.
    /// Returns 0 nothing, 1 a shown prompt confirmed, 3 a cylinder stop.
    public static int Input(int pressed, int shown, int message, bool cylinder, out bool menu)
    {
        menu = false;
        // A cylinder stop wins over a shown prompt. When neither applies, a press of 0x20 falls
        // through to the menu test.
        if ((pressed & 0x20) != 0)
        {
            if (cylinder)
            {
                return 3;
            }

            if (shown != -1)
            {
                return 1;
            }
        }

        // The menu opens only while neither a message nor a prompt is shown.
        if ((pressed & 0x10) != 0 && message == -1 && shown == -1)
        {
            menu = true;
        }

        return 0;
    }

    /// One frame of the leader's body. Returns true on a frame that took a step.
    public bool Frame(int held, int pressed, int camera, WorldMapTravelState travel, out bool confirm, WorldMapGearFollower[]? followers = null, int present = 0, int riding = -1, WorldMapPartyMember[]? members = null, System.Func<int, WorldMapGearFollower?>? revive = null, int identity = -1)
    {
        confirm = false;
        PadRead = false;
        TakeMessage();
        if (PartyPhase())
        {
            return false;
        }

        // The default `riding` of -1 has bit 0 set, so it never stops the leader here. A clear bit
        // 0 freezes an on-foot leader in pose 3, and the walk sound stops only once, on the frame
        // the pose changes.
        if (State is (int)WorldMapGearState.Pending or (int)WorldMapGearState.Active && (riding & 1) == 0)
        {
            if (Pose != 3)
            {
                Pose = 3;
                TrailEmitters?.Invoke(false, X, 0, Z, Heading);
            }

            return false;
        }

        switch (State)
        {
            case (int)WorldMapGearState.Disembarking:
            {
                if (_ship is null)
                {
                    throw new System.InvalidOperationException("A map Gear walks out only of a parked Yggdrasil.");
                }

                // The ship's stored coordinates are cut to 16 bits and then scaled into 12-bit
                // fixed point; 100 becomes 409600.
                X = (short)travel.YggdrasilX << 12;
                Z = (short)travel.YggdrasilZ << 12;
                Hidden = false;
                int awayDegrees = _ship.DisembarkHeading;
                // The walk-out point lies GearWalkOut along the ship's disembark heading. Its
                // target is kept in tiles for Walk.
                int awayX = X + Bramezo.Battling.BattlingMath.Sin((short)awayDegrees) * _rules.GearWalkOut;
                int awayZ = Z - Bramezo.Battling.BattlingMath.Cos((short)awayDegrees) * _rules.GearWalkOut;
                var (away, awayVx, awayVz) = Aim(_rules, X, Z, awayX, awayZ);
                Heading = away;
                _vx = awayVx;
                _vz = awayVz;
                _targetX = awayX >> 12;
                _targetZ = awayZ >> 12;
                State = (int)WorldMapGearState.WalkingOut;
                // The first step out is taken on the same frame the walk is set up.
                goto case (int)WorldMapGearState.WalkingOut;
            }
            case (int)WorldMapGearState.WalkingOut:
            {
                int x = X, z = Z;
                bool walked = Walk(_rules, _rules.GearSpeed, ref x, ref z, _vx, _vz, _targetX, _targetZ);
                X = x;
                Z = z;
                Y = _map.GroundHeight(X, Z);
                if (walked)
                {
                    _vz = _vx = 0;
                    State = (int)WorldMapGearState.WalkedOut;
                }

                return false;
            }
            case (int)WorldMapGearState.WalkedOut:
                _trail.Fill(X, Z, Heading);
                State = (int)WorldMapGearState.Active;
                return false;
            case (int)WorldMapGearState.Pending:
            case (int)WorldMapGearState.Active:
            {
                int heading = Heading;
                bool moving = _rules.Steer(held, camera, ref heading, out int stepX, out int stepZ);
                Heading = heading;
                if (moving)
                {
                    _vx = stepX;
                    _vz = stepZ;
                }

                // Cylinders.Hit still holds the previous frame's test, because this frame's test
                // runs below.
                int input = Input(pressed, ShownName, Message, Cylinders.Hit != 0, out bool menu);
                if (input == 3)
                {
                    State = (int)WorldMapGearState.Boarding;
                    Cylinders.Count = 0;
                    return false;
                }

                if (input == 1)
                {
                    confirm = true;
                    Cylinders.Count = 0;
                    return false;
                }

                Pose = (_vx != 0 || _vz != 0) ? 1 : 0;
                TrailEmitters?.Invoke(_vx != 0 || _vz != 0, X, _map.GroundHeight(X, Z), Z, Heading);
                PadRead = true;

                bool walked = false;
                if (WorldMapMover.Step(_map, 2, X, Z, ref _vx, ref _vz, _rules.GearSpeed << 12, out int nx, out int nz))
                {
                    _map.Program.ExpectCylinders();
                    // The cylinder test and the committed height both sit 0x4000 below the ground
                    // at the new position.
                    int by = _map.GroundHeight(nx, nz) - 0x4000;
                    Cylinders.Test(_map, nx, by, nz, _rules.GearRadius, _rules.GearHeight);
                    // Yggdrasil cylinders (owner 7) use the table entries three past the hit
                    // index. The move is kept only where the table allows it, so a blocked hit
                    // leaves X, Y and Z as they were.
                    if (_rules.CylinderMoves[Cylinders.Owner == 7 ? Cylinders.Hit + 3 : Cylinders.Hit])
                    {
                        X = nx;
                        Z = nz;
                        Y = by;
                        // Steps and the trail advance only on frames with real velocity, not on a
                        // sideways slide of zero length.
                        if (_vx != 0 || _vz != 0)
                        {
                            walked = true;
                            Steps++;
                            _trail.Advance(X, Z, Heading);
                        }
                    }
                }
                else // The cylinder test runs on a blocked move too, just without committing the move.
                {
                    _map.Program.ExpectCylinders();
                    Cylinders.Test(_map, X, Y, Z, _rules.GearRadius, _rules.GearHeight);
                }

                ExitTest();

                // Velocity is cleared every frame, so the leader keeps walking only while the pad
                // keeps steering.
                _vz = _vx = 0;
                Cylinders.Count = 0;
                return walked;
            }
            case (int)WorldMapGearState.Boarding or (int)WorldMapGearState.Boarding + 1:
            {
                // Boarding handles slot 1 and Boarding+1 handles slot 2; `present` is a bitmask
                // tested at bit `slot`.
                int slot = State - (int)WorldMapGearState.Boarding + 1; // 1..2
                if ((present & (1 << slot)) == 0) // An empty slot never boards.
                {
                    State++;
                    return false;
                }

                if (_ship is null || Cylinders.Owner != 7)
                {
                    throw new System.InvalidOperationException($"The re-board's cylinder belongs to task {Cylinders.Owner}, not the Yggdrasil (7).");
                }

                // With a negative `riding`, a slot counts as riding when its follower task exists.
                // Otherwise bit `slot` of `riding` decides.
                if (riding < 0 ? followers?[slot - 1] is not null : (riding & (1 << slot)) != 0)
                {
                    var follower = followers?[slot - 1] ?? throw new System.InvalidOperationException($"Party slot {slot} rides a Gear task that does not live.");
                    // A refused send keeps the state, so the same slot retries next frame.
                    if (follower.Send(1, _ship))
                    {
                        State++;
                    }

                    return false;
                }

                // A slot on foot is sent back through its member task, which is aimed at the ship,
                // and through its Gear follower, revived if that task is gone.
                var member = members?[slot - 1] ?? throw new System.InvalidOperationException($"Re-boarding with party slot {slot} on foot needs its member task {1 + slot} (8008cd5c).");
                var revived = followers?[slot - 1];
                if (revived is null)
                {
                    _ = revive ?? throw new System.InvalidOperationException($"Party slot {slot}'s Gear task {4 + slot} cannot be revived.");
                    revived = revive(slot) ?? throw new System.InvalidOperationException($"Party slot {slot}'s Gear task {4 + slot} cannot be revived.");
                }

                member.Send(1);
                member.Target = _ship;
                revived.Send(8, _ship);
                State++;
                return false;
            }
            case (int)WorldMapGearState.Reboarding:
            {
                var (toShip, toShipVx, toShipVz) = Aim(_rules, X, Z, _ship!.X, _ship.Z);
                Heading = toShip;
                _vx = toShipVx;
                _vz = toShipVz;
                _targetX = _ship.X >> 12;
                _targetZ = _ship.Z >> 12;
                Pose = 1;
                State = (int)WorldMapGearState.WalkingToShip;
                goto case (int)WorldMapGearState.WalkingToShip;
            }
            case (int)WorldMapGearState.WalkingToShip:
            {
                int x = X, z = Z;
                bool walked = Walk(_rules, _rules.GearSpeed, ref x, ref z, _vx, _vz, _targetX, _targetZ);
                X = x;
                Z = z;
                Y = _map.GroundHeight(X, Z);
                if (walked)
                {
                    State = (int)WorldMapGearState.Boarded;
                }

                TrailEmitters?.Invoke(true, X, _map.GroundHeight(X, Z), Z, Heading);
                return false;
            }
            case (int)WorldMapGearState.Boarded:
                // The ship takes the Gear only when it accepts message 4; until then the Gear
                // stays visible at the ship and retries.
                if (_ship!.Send(4))
                {
                    Hidden = true;
                    State = (int)WorldMapGearState.Aboard;
                    TrailEmitters?.Invoke(false, X, 0, Z, Heading);
                }
                return false;
            case (int)WorldMapGearState.Aboard:
                // While aboard, the Gear follows the ship's position and heading every frame.
                X = _ship!.X;
                Z = _ship.Z;
                Heading = _ship.Heading;
                return false;
            // The three vanish states are stepped by WorldMapGearVanish, which writes state,
            // countdown, visibility and pose directly. Y is 0 while hidden.
            case >= (int)WorldMapGearState.Vanishing and <= (int)WorldMapGearState.Vanishing + 2:
                WorldMapGearVanish.Step(ref _state, ref _countdown, ref _hidden, ref _pose, HasSprite, identity, 4, X, Hidden ? 0 : _map.GroundHeight(X, Z), Z, Burst);
                return false;
            default:
                throw new System.InvalidOperationException($"Map Gear state {State:x} is not converted.");
        }
    }
}
