using System;
using System.Linq;
using Bramezo.Battling;

namespace Bramezo
{
    /// <summary>The player's character on the world map. It walks by pad input with terrain collision, takes exits, sends the
    /// party aboard the ship or the gear, steps back down from the gear and waits for the members to gather.</summary>
    public sealed class WorldMapLeader
    {
        private readonly WorldMapPackage _map;
        private readonly WorldMapControlRules _rules;
        private readonly WorldMapPartyTrail _trail;
        public const int Group = 47;
        private int _vx, _vz, _targetX, _targetZ;
        private int _message;
        private IWorldMapTaskTarget _target;

        public WorldMapLeader(WorldMapPackage map, WorldMapControlRules rules, WorldMapPartyTrail trail, int x, int z, int heading, bool hidden = false)
        {
            map.Program.ExpectLeader();
            map.Program.ExpectPartyChains();
            _map = map;
            _rules = rules;
            _trail = trail;
            X = x;
            Z = z;
            Y = map.GroundHeight(x, z);
            // Headings are 16-bit angles, and the mask keeps them within 0 to 0xffff.
            Heading = heading & 0xffff;
            Hidden = hidden;
        }

        public int X { get; private set; }
        public int Z { get; private set; }
        public int Y { get; private set; }
        public int Heading { get; private set; }

        /// <summary>Whether the leader's model is hidden: set while aboard, cleared by walking.</summary>
        public bool Hidden { get; private set; }

        /// <summary>0 standing, 1 walking.</summary>
        public int Pose { get; private set; }

        public int State { get; private set; } = 1;

        /// <summary>Fires when the leader's visible gait changes, so the owner can advance the pose sequence: walking or standing still.</summary>
        public Action<bool, int, int, int, int> Emitters { get; set; }

        /// <summary>Queues a message for the next frame: 2 steps down from the gear, 3 resumes walking, 6 counts a gather answer.
        /// Refused (false) while another message is unconsumed.</summary>
        public bool Send(int message)
        {
            // Only one message is held at a time, so a refused sender must send again on a later
            // frame.
            if (_message != 0)
            {
                return false;
            }
            _message = message;
            return true;
        }

        /// <summary>The exit shown at the leader's position after the last walking frame; -1 if none.</summary>
        public int ShownName { get; private set; } = -1;

        /// <summary>The message number of the exit shown; -1 if none.</summary>
        public int Message { get; private set; } = -1;

        /// <summary>The exit record shown; -1 if none.</summary>
        public int Record { get; private set; } = -1;

        /// <summary>Sets the leader down at a place and facing and lets it walk again.</summary>
        public void Leave(int x, int y, int z, int heading)
        {
            X = x;
            Y = y;
            Z = z;
            Heading = heading & 0xffff;
            State = 1;
        }

        /// <summary>Puts the leader aboard the gear: takes its place and facing and hides the model.</summary>
        public void Ride(WorldMapGear gear)
        {
            X = gear.X;
            Y = gear.Y;
            Z = gear.Z;
            Heading = gear.Heading;
            Hidden = true;
            Emitters?.Invoke(false, X, 0, Z, Heading);
        }

        public int Count { get; private set; } // how many party members have answered the gather

        /// <summary>Set on the frame the last gather answer arrives, when the count reaches the party's size.</summary>
        public bool Gathered { get; private set; }


        /// <summary>Advances the leader one frame.</summary>
        public bool Frame(int held, int pressed, int camera, int mover, WorldMapCylinders cylinders, in Party party)
        {
            // These flags report only what this frame did.
            Confirmed = false;
            Stepped = false;
            PadRead = false;
            Gathered = false;

            // The message is consumed before the state runs, so a newly set state acts this same
            // frame.
            switch (_message)
            {
                case 3:
                    State = 1;
                    _message = 0;
                    break;
                case 2:
                    State = 40;
                    _message = 0;
                    break;
                case 6:
                    _message = 0;
                    // The count starts at 1 for the leader in state 42. Gathered fires only on the
                    // answer that makes the count equal party.Count; later answers keep counting
                    // without it.
                    Count++;
                    if (Count == party.Count)
                    {
                        State = 0;
                        Gathered = true;
                        cylinders.Count = 0;
                    }
                    break;
            }

            switch (State)
            {
                // States 0 and 1 both walk by pad; 0 is where a finished gather leaves the leader.
                case 0:
                case 1:
                    return Walk(held, pressed, camera, mover, cylinders);
                case 2:
                    {
                        WorldMapShip ship = party.Ship ?? throw new InvalidOperationException("The leader rides aboard with no ship.");
                        X = ship.X;
                        Y = ship.Y;
                        Z = ship.Z;
                        Heading = ship.Heading;
                        return false;
                    }
                case 8:
                case 9:
                    { // send each present member aboard the ship
                        // States 8 and 9 handle slots 1 and 2. Bit n of Present and Riding is slot
                        // n, and Members[n - 1] holds slot n's task.
                        int index = State - 7;
                        WorldMapShip ship = party.Ship ?? throw new InvalidOperationException("The on-foot re-board's owner is not the Yggdrasil.");
                        if ((party.Present & (1 << index)) != 0) // a member absent from the party is skipped
                        {
                            if ((party.Riding & (1 << index)) != 0)
                            {
                                party.GearTask(index).Send(1, ship);
                            }
                            else
                            {
                                WorldMapPartyMember member = party.Members[index - 1] ?? throw new InvalidOperationException($"Party slot {index} has no member task.");
                                member.Send(1);
                                member.Target = ship;
                                party.GearTask(index).Send(8, ship);
                            }
                        }
                        State++;
                        return false;
                    }
                case 10:
                    { // the party's own gear goes aboard too
                        // A refused send keeps this state, so it retries next frame. With no own
                        // gear present, the leader heads straight for the ship.
                        if ((party.Present & 1) != 0 && !party.OwnGear().Send(8, party.Ship))
                        {
                            return false;
                        }
                        _target = party.Ship;
                        State = 13;
                        return false;
                    }
                case 13:
                    { // pace toward the target
                        IWorldMapTaskTarget target = _target;
                        (int heading, int vx, int vz) = WorldMapGear.Aim(_rules, X, Z, target.X, target.Z);
                        Heading = heading;
                        _vx = vx;
                        _vz = vz;
                        // Walk takes its target in 4.12 integer units, hence the shift.
                        _targetX = target.X >> 12;
                        _targetZ = target.Z >> 12;
                        Pose = 1; // an ordered gait changes the animation the moment it is ordered
                        State = 14;
                        // This falls through so the first pace is taken on the same frame the walk
                        // is ordered.
                        goto case 14;
                    }
                case 14:
                    {
                        int px = X, pz = Z;
                        bool arrived = WorldMapGear.Walk(_rules, _rules.LeaderSpeed, ref px, ref pz, _vx, _vz, _targetX, _targetZ);
                        X = px;
                        Z = pz;
                        Y = _map.GroundHeight(X, Z);
                        if (arrived)
                        {
                            State = 15;
                        }
                        Emitters?.Invoke(true, X, _map.GroundHeight(X, Z), Z, Heading);
                        return false;
                    }
                case 15:
                    { // hide once the target takes the leader aboard
                        // This is retried each frame until the target accepts message 4.
                        if (_target.Send(4))
                        {
                            Hidden = true;
                            State = _target is WorldMapShip ? 2 : 64;
                            Emitters?.Invoke(false, X, 0, Z, Heading);
                        }
                        return false;
                    }

                case 16:
                case 17:
                    { // the rest mount their gear
                        // States 16 and 17 handle slots 1 and 2. A refused send holds the state
                        // for a retry next frame.
                        int index = State - 15;
                        if ((party.Present & (1 << index)) != 0) // absent members are skipped, their target never assigned
                        {
                            WorldMapPartyMember member = party.Members[index - 1] ?? throw new InvalidOperationException($"Party slot {index} has no member task.");
                            if (!member.Send(1))
                            {
                                return false;
                            }
                            member.Target = party.GearTask(index);
                        }
                        State++;
                        return false;
                    }
                case 18:
                    { // fill the trail from slot 0's gear and walk to it
                        (int trailX, int trailZ, int trailHeading) = (party.SavedGear ?? throw new InvalidOperationException("Phase 0x12 needs slot 0's saved Gear place.")).Invoke();
                        // The trail restarts at slot 0's saved gear place before the leader walks
                        // to the gear.
                        _trail.Fill(trailX, trailZ, trailHeading);
                        _target = party.OwnGear();
                        State = 13;
                        return false;
                    }

                case 40:
                    { // message 2: step down from the gear and walk out in front of it
                        (int leaderX, int leaderZ, int leaderHeading) = (party.SavedGear ?? throw new InvalidOperationException("Message 2 needs slot 0's saved Gear place.")).Invoke();
                        X = leaderX;
                        Z = leaderZ;
                        Y = _map.GroundHeight(X, Z);
                        Heading = leaderHeading & 0xffff;
                        // The walk-out point lies MemberWalkOut along the saved heading, with Z
                        // moving against the cosine's sign. Headings are 16-bit angles, hence the
                        // short cast.
                        int reboardX = X + (BattlingMath.Sin((short)leaderHeading) * _rules.MemberWalkOut);
                        int reboardZ = Z - (BattlingMath.Cos((short)leaderHeading) * _rules.MemberWalkOut);
                        (int heading, int vx, int vz) = WorldMapGear.Aim(_rules, X, Z, reboardX, reboardZ);
                        Heading = heading;
                        _vx = vx;
                        _vz = vz;
                        _targetX = reboardX >> 12;
                        _targetZ = reboardZ >> 12;
                        Hidden = false;
                        Pose = 1;
                        State = 41;
                        return false;
                    }
                case 41:
                    {
                        int steeredX = X, steeredZ = Z;
                        bool arrived = WorldMapGear.Walk(_rules, _rules.LeaderSpeed, ref steeredX, ref steeredZ, _vx, _vz, _targetX, _targetZ);
                        X = steeredX;
                        Z = steeredZ;
                        Y = _map.GroundHeight(X, Z);
                        if (arrived)
                        {
                            Pose = 0;
                            _vz = _vx = 0;
                            State = 42;
                        }
                        return false;
                    }
                case 42:
                    // leave the gear and restart the trail from the leader's current pose
                    (party.LeaveGear ?? throw new InvalidOperationException("Phase 0x2a clears an in-Gear byte nobody holds.")).Invoke();
                    // The leader counts as the first gathered member, and each message 6 adds one.
                    Count = 1;
                    _trail.Fill(X, Z, Heading);
                    State = 43;
                    // This falls through so the wait check runs on the same frame.
                    goto case 43;
                case 43:
                    // a lone leader walks on; otherwise wait until the members are out of their gear
                    switch (party.Count)
                    {
                        case 1:
                            State = 1;
                            break;
                        case 2:
                            if ((party.Riding & (1 << 1)) == 0) State++;
                            break;
                        case 3:
                            if ((party.Riding & ((1 << 1) | (1 << 2))) == 0) State++;
                            break;
                    }
                    return false;
                case 44:
                case 45:
                    { // command each member present to gather
                        int index = State - 43;
                        if ((party.Present & (1 << index)) != 0)
                        {
                            if (!(party.Members[index - 1] ?? throw new InvalidOperationException($"Party slot {index} has no member task.")).Send(5))
                            {
                                return false;
                            }
                        }
                        // After slot 2 the leader idles in state 64 until a message changes its
                        // state.
                        State = State == 44 ? 45 : 64;
                        return false;
                    }
                case 64:
                    return false;
                default:
                    throw new InvalidOperationException($"Player task phase {State:x} is not converted.");
            }
        }

        private bool Walk(int held, int pressed, int camera, int mover, WorldMapCylinders cylinders)
        {
            int heading = Heading;
            // The heading is written back whatever Steer returns; the velocity is written only
            // when it steered.
            bool steered = _rules.Steer(held, camera, ref heading, out int vx, out int vz);
            Heading = heading;
            if (steered)
            {
                _vx = vx;
                _vz = vz;
            }
            // This uses the exit found at the end of the last walking frame. Record >= 0 guards
            // the index into exit group 0.
            int input = Input(pressed, ShownName, Message, ShownName != -1 && Record >= 0 && _map.ExitGroups[0][Record].Kind == WorldMapExitKind.Contact, cylinders.Hit != 0);
            if (input == 1)
            {
                State = 64;
                Confirmed = true;
                cylinders.Count = 0;
                Hidden = false;
                return false;
            }
            if (input == 3)
            {
                // Owner 7 sends the party aboard the ship (state 8). Any other owner is set to 4,
                // and the members mount their gear (state 16).
                if (cylinders.Owner != 7)
                {
                    cylinders.Owner = 4;
                    State = 16;
                }
                else
                {
                    State = 8;
                }
                cylinders.Count = 0;
                Hidden = false;
                return false;
            }
            PadRead = true;
            if (_vx == 0 && _vz == 0)
            {
                if (Pose != 0)
                {
                    Pose = 0;
                    Emitters?.Invoke(false, X, 0, Z, Heading);
                }
            }
            else
            {
                Pose = 1;
                Emitters?.Invoke(true, X, _map.GroundHeight(X, Z), Z, Heading);
            }
            _map.Program.ExpectCylinders();
            // LeaderSpeed << 12 puts the distance in 4.12 units for Scale. Step may replace _vx
            // and _vz with a slide direction, or zero them.
            if (WorldMapMover.Step(_map, mover, X, Z, ref _vx, ref _vz, _rules.LeaderSpeed << 12, out int outX, out int outZ))
            {
                // Y and the cylinder test both sit 0x4000 off the ground height at the new place.
                int height = _map.GroundHeight(outX, outZ) - 0x4000;
                cylinders.Test(_map, outX, height, outZ, 16, 32);
                // Owner 7 reads CylinderMoves from entry 3 onward. A refused entry keeps the
                // leader where it was.
                if (_rules.CylinderMoves[cylinders.Owner == 7 ? cylinders.Hit + 3 : cylinders.Hit])
                {
                    X = outX;
                    Y = height;
                    Z = outZ;
                    if (_vx != 0 || _vz != 0) // the trail stays on a dead-still frame
                    {
                        Stepped = true;
                        Steps++;
                        _trail.Advance(X, Z, Heading);
                    }
                }
            }
            else
            {
                cylinders.Test(_map, X, Y, Z, 16, 32);
            }
            (ShownName, Message, Record) = _map.ExitShown(0, X, Z);
            // Velocity does not carry over, so each frame's step comes from that frame's steering
            // alone.
            _vz = _vx = 0;
            cylinders.Count = 0;
            Hidden = false;
            return Stepped;
        }

        /// <summary>Reads the button: 3 boards at a hit cylinder, 1 takes the shown exit when pressed or a contact exit on its
        /// own, else 0.</summary>
        public static int Input(int pressed, int shown, int message, bool contact, bool cylinder)
        {
            // Bit 0x20 is the button. While it is pressed, a hit cylinder wins over any exit. A
            // contact exit is taken on its own only when the button is not pressed.
            if ((pressed & 0x20) != 0)
            {
                if (cylinder)
                {
                    return 3;
                }
                if (shown != -1)
                {
                    return 1; // a real exit shows its message
                }
            }
            else if (shown != -1 && contact)
            {
                return 1; // a contact exit needs no button
            }
            return 0;
        }

        public void Resume() => Pose = 0;

        public int Steps { get; private set; }
        public bool Stepped { get; private set; } // the movement step just advanced
        public bool Confirmed { get; private set; }
        public bool PadRead { get; private set; }

        /// <summary>
        /// Present and Riding are slot bitmasks. Bit 0 is slot 0, and bits 1 and 2 are the members
        /// in Members[0] and Members[1].
        /// </summary>
        public readonly record struct Party(WorldMapPartyMember[] Members, Func<int, WorldMapGearFollower> GearTask, Func<WorldMapGear> OwnGear, int Present, int Riding, WorldMapShip Ship)
        {
            public int Count { get; init; }
            public Func<(int X, int Z, int Heading)> SavedGear { get; init; }
            public Action LeaveGear { get; init; }
        }
    }

    /// <summary>Terrain-cell collision for world-map movers: positions wrap at the map's bounds, a step crossing a cell boundary is
    /// tested at each boundary it crosses, and a blocked step either slides along the wall or stops.</summary>
    public static class WorldMapMover
    {
        private const int CellMask = -0x80000;
        private const int Cell = 0x80000;

        /// <summary>Wraps a position onto the world-map record's bounds (shift 23 per axis).</summary>
        public static void Wrap(ref int x, ref int z, WorldMapPackage map)
        {
            (_, int columns, int rows, _) = map.Program.MapRecords[map.Configuration];
            // One record column or row spans 1 << 23 units, which is 16 cells. A single add or
            // subtract only brings back a position at most one width or depth outside the bounds.
            int width = columns << 23;
            int depth = rows << 23;
            if (x >= width) x -= width;
            if (x < 0) x += width;
            if (z >= depth) z -= depth;
            if (z < 0) z += depth;
        }

        /// <summary>Whether the mover may enter the tile at the wrapped position.</summary>
        private static bool Passable(WorldMapPackage map, int mover, ref int x, ref int z)
        {
            Wrap(ref x, ref z, map);
            return map.MayEnter(mover, map.TerrainType(x, z));
        }

        /// <summary>
        /// This is a 4.12 fixed-point product where 0x1000 is 1.0, so Scale(0x800, 0x6000) is
        /// 0x3000. The product must fit an int before the shift.
        /// </summary>
        private static int Scale(int a, int b) => (a * b) >> 12;

        /// <summary>Tests one boundary crossing on an axis (1 X increasing, 2 X decreasing, 4 Z increasing, 8 Z decreasing): 1 with the
        /// stop if the tile before the boundary is blocked, 0 if the tile beyond is open, else 3 for a blocked X boundary and 2 for a
        /// blocked Z boundary.</summary>
        private static int Cross(WorldMapPackage map, int mover, int px, int pz, int vx, int vz, int dx, int dz, int axis, ref int stopX, ref int stopZ)
        {
            int x, z, far, near;
            if (axis is 1 or 2)
            {
                // A change of X cell means Scale(vx, distance) is nonzero, so vx is nonzero here.
                // The quotient is the Z slope per X unit in 4.12 fixed point.
                int quotient = (vz << 12) / vx;
                // The boundary tested is where the destination's cell starts when X increases, or
                // where the start's own cell starts when X decreases. Example: px 0x1A0000 and dx
                // 0x210000 give margin 0x60000, so the point before the boundary is at x 0x1FFFFF
                // and the point beyond at 0x200000.
                int margin = axis == 1 ? (dx & CellMask) - px : (px & CellMask) - px;
                int nearMargin = axis == 1 ? margin - 1 : margin;
                int farMargin = axis == 1 ? margin : margin - 1;
                x = nearMargin + px;
                z = Scale(quotient, nearMargin) + pz;
                far = farMargin + px;
                near = Scale(quotient, farMargin) + pz;
            }
            else
            {
                // A change of Z cell means vz is nonzero here. The quotient is the X slope per Z
                // unit.
                int quotient = (vx << 12) / vz;
                int margin = axis == 4 ? (dz & CellMask) - pz : (pz & CellMask) - pz;
                int nearMargin = axis == 4 ? margin - 1 : margin;
                int farMargin = axis == 4 ? margin : margin - 1;
                z = nearMargin + pz;
                x = Scale(quotient, nearMargin) + px;
                near = farMargin + pz;
                far = Scale(quotient, farMargin) + px;
            }
            if (!Passable(map, mover, ref x, ref z))
            {
                stopX = x;
                stopZ = z;
                return 1;
            }
            // In both branches far holds the X and near holds the Z of the point beyond the
            // boundary, matching the order Passable takes them.
            if (Passable(map, mover, ref far, ref near))
            {
                return 0;
            }
            if (axis is not (1 or 2))
            {
                return 2;
            }
            return 3;
        }

        /// <summary>Which side of the corner the walk passes: the cross product of the start and the destination relative to the
        /// corner, in truncated units.</summary>
        private static int Side(int px, int pz, int dx, int dz, int cornerX, int cornerZ)
        {
            // Offsets are cut to 4.12 integer units and then to 16 bits so the products fit an
            // int. A corner farther than the short range wraps when cast.
            int relativeX = (short)((px - cornerX) >> 12);
            int relativeZ = (short)((pz - cornerZ) >> 12);
            short u = (short)((dx - cornerX) >> 12);
            int v = (short)((dz - cornerZ) >> 12);
            return (u * relativeZ) - (relativeX * v);
        }

        /// <summary>Tests a step against the cell boundaries it crosses: 0 if open, else the first blocking result with its stop.</summary>
        public static int Edge(WorldMapPackage map, int mover, int px, int pz, int vx, int vz, int distance, out int stopX, out int stopZ) => Edge(map, mover, px, pz, vx, vz, distance, out stopX, out stopZ, out _);

        /// <summary>Tests a step and also returns the destination's cell.</summary>
        public static int Edge(WorldMapPackage map, int mover, int px, int pz, int vx, int vz, int distance, out int stopX, out int stopZ, out (short X, short Z) cell)
        {
            int dx = px + Scale(vx, distance);
            int dz = pz + Scale(vz, distance);
            // A cell spans 0x80000 units (shift 19). The cell is taken before any wrap, so it can
            // lie outside the map's bounds.
            cell = ((short)(dx >> 19), (short)(dz >> 19));
            int cellX = px >> 19, cellZ = pz >> 19, destinationX = dx >> 19, destinationZ = dz >> 19;
            // Bits: 1 X increases, 2 X decreases, 4 Z increases, 8 Z decreases, matching Cross's
            // axis codes. Zero means the step stays in its cell, and only the destination tile is
            // tested.
            int pair = (destinationX < cellX ? 2 : (cellX < destinationX ? 1 : 0)) | (destinationZ < cellZ ? 8 : (cellZ < destinationZ ? 4 : 0));
            // Cross writes the stop only when it returns 1, so for results 2 and 3 the stop stays
            // 0.
            int sx = 0, sz = 0;
            int First(int axis, int alternate)
            {
                int result = Cross(map, mover, px, pz, vx, vz, dx, dz, axis, ref sx, ref sz);
                return result == 0 && alternate != 0 ? Cross(map, mover, px, pz, vx, vz, dx, dz, alternate, ref sx, ref sz) : result;
            }
            int result = 0;
            switch (pair)
            {
                case 1 or 2 or 4 or 8:
                    result = First(pair, 0);
                    break;
                case 1 | 4:
                    // For a diagonal step, the sign of the cross product about the shared corner
                    // tells which boundary the path crosses first. That boundary is tested first,
                    // and the other only if the first is open. Zero means the path runs through
                    // the corner, and only the X boundary is tested.
                    int v2 = Side(px, pz, dx, dz, (px & CellMask) + Cell, (pz & CellMask) + Cell);
                    result = v2 < 0 ? First(1, 4) : v2 > 0 ? First(4, 1) : First(1, 0);
                    break;
                case 2 | 4:
                    int v1 = Side(px, pz, dx, dz, px & CellMask, (pz & CellMask) + Cell);
                    result = v1 > 0 ? First(2, 4) : v1 < 0 ? First(4, 2) : First(2, 0);
                    break;
                case 1 | 8:
                    int v4 = Side(px, pz, dx, dz, (px & CellMask) + Cell, pz & CellMask);
                    result = v4 > 0 ? First(1, 8) : v4 < 0 ? First(8, 1) : First(1, 0);
                    break;
                case 2 | 8:
                    int v3 = Side(px, pz, dx, dz, px & CellMask, pz & CellMask);
                    result = v3 < 0 ? First(2, 8) : v3 > 0 ? First(8, 2) : First(2, 0);
                    break;
            }
            stopX = sx;
            stopZ = sz;
            if (result != 0)
            {
                return result;
            }
            // Passable wraps dx and dz, so a blocked destination reports its wrapped point as the
            // stop.
            if (Passable(map, mover, ref dx, ref dz)) // the destination tile itself
            {
                return 0;
            }
            stopX = dx;
            stopZ = dz;
            return 1;
        }

        /// <summary>Moves a point: 1 with the new place if the step is open, else 0 with the direction to slide along the wall
        /// (zero if none).</summary>
        public static int Move(WorldMapPackage map, int mover, int px, int pz, int vx, int vz, int distance, out int outX, out int outZ) => Move(map, mover, px, pz, vx, vz, distance, out outX, out outZ, out _);

        /// <summary>Moves a point and also returns the destination's cell.</summary>
        public static int Move(WorldMapPackage map, int mover, int px, int pz, int vx, int vz, int distance, out int outX, out int outZ, out (short X, short Z) cell)
        {
            if (map.CollisionPlacements.Length != 0)
            {
                throw new NotSupportedException($"World-map {map.Configuration} placement {map.CollisionPlacements[0]} enables landmark collision (+0x0c); the mover's walk-on-mesh path 0x80095748 is not converted.");
            }
            int edge = Edge(map, mover, px, pz, vx, vz, distance, out int cx, out int cz, out cell);
            switch (edge)
            {
                case 0:
                    outX = px + Scale(vx, distance);
                    outZ = pz + Scale(vz, distance);
                    Wrap(ref outX, ref outZ, map);
                    return 1;
                // From here on, outX and outZ are a slide direction, not a place.
                case 1:
                    (int normalX, int normalZ) = map.SlideNormal(cx, cz);
                    int projection = (vx * normalX) + (vz * normalZ);
                    if (projection == 0)
                    {
                        outX = outZ = 0;
                        return 0;
                    }
                    // The slide runs along SlideNormal's direction at the stop, signed to agree
                    // with the velocity. A velocity square to it gets no slide.
                    outX = projection < 0 ? -normalX : normalX;
                    outZ = projection < 0 ? -normalZ : normalZ;
                    return 0;
                // A blocked Z boundary leaves only X movement, so this is a unit slide (4096 is
                // 1.0) in vx's sign. Case 3 does the same on Z for a blocked X boundary.
                case 2:
                    outX = vx >= 0 ? 4096 : -4096;
                    outZ = 0;
                    return 0;
                case 3:
                    outX = 0;
                    outZ = vz >= 0 ? 4096 : -4096;
                    return 0;
                default:
                    throw new InvalidOperationException($"The terrain edge test returned {edge}.");
            }
        }

        /// <summary>Moves a point, retrying once along the slide direction before giving in.</summary>
        public static bool Step(WorldMapPackage map, int mover, int px, int pz, ref int vx, ref int vz, int distance, out int outX, out int outZ) => Step(map, mover, px, pz, ref vx, ref vz, distance, out outX, out outZ, out _);

        /// <summary>Moves a point, retrying once along the slide direction, and also returns the destination's cell.</summary>
        public static bool Step(WorldMapPackage map, int mover, int px, int pz, ref int vx, ref int vz, int distance, out int outX, out int outZ, out (short X, short Z) cell)
        {
            if (Move(map, mover, px, pz, vx, vz, distance, out outX, out outZ, out cell) == 1)
            {
                return true;
            }
            // The retry moves along the slide direction, and the caller's velocity is replaced by
            // it. If both tries fail, the velocity comes back zero.
            vx = outX;
            vz = outZ;
            if (Move(map, mover, px, pz, vx, vz, distance, out outX, out outZ, out cell) == 1)
            {
                return true;
            }
            vx = vz = 0;
            return false;
        }

        /// <summary>The flying mover: target wrapped as above, height held below the ground's clearance and above the horizon
        /// limit, then the edge test; true if the step is open.</summary>
        public static bool Fly(WorldMapPackage map, int mover, int px, int py, int pz, int vx, int vy, int vz, int distance, out int outX, out int outY, out int outZ, out (short X, short Z) cell)
        {
            outX = px + Scale(vx, distance);
            outY = py + Scale(vy, distance);
            outZ = pz + Scale(vz, distance);
            Wrap(ref outX, ref outZ, map);
            // Example: a ground height of 0x10000 gives a floor of -0x10000, and an outY of 0x5000
            // is pulled to -0x10000. The floor never exceeds 0x20000. While the floor stays above
            // -0x280000, outY is held at or above -0x280000.
            int floor = map.GroundHeight(outX, outZ) - 0x20000 /* clearance above the ground */;
            if (floor > 0x20000)
            {
                floor = 0x20000;
            }
            if (floor < outY || floor < -0x280000 /* the world-map background's horizons */)
            {
                outY = floor;
            }
            if (floor > -0x280000 && outY < -0x280000)
            {
                outY = -0x280000;
            }
            if (map.CollisionPlacements.Length != 0)
            {
                throw new NotSupportedException($"World-map {map.Configuration} placement {map.CollisionPlacements[0]} enables landmark collision (+0x0c); the flying mover's landmark path 80085418 is not converted.");
            }
            // The out position is the unchecked target in every case; only the returned bool says
            // whether the edge test let it through.
            return Edge(map, mover, px, pz, vx, vz, distance, out _, out _, out cell) == 0;
        }
    }
}
