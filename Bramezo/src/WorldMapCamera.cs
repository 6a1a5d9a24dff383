/*
 * Drives the world-map camera one frame at a time: World turns the yaw and trails a followed point
 * into Target, UpdateCamera picks a distance and pitch preset from program tables and places the
 * eye with Look, and Frame turns the result into View. Start must run first to seed Place, Yaw and
 * the tables, and MessageWorld and MessageCamera queue single requests that the next Frame
 * consumes. Angles use 4096 units per turn, and positions and accumulators carry 12 fraction bits.
 */
using System;
using Bramezo.Battling;

namespace Bramezo
{
    public sealed class WorldMapCamera
    {
        private readonly WorldMapPackage _map;
        private WorldMapProgram Program => _map.Program;
        private const uint DistanceTable = 0x8009B214;
        private const uint FootPitch = 0x8009B224;
        private const uint FootLimit = 0x8009B234;
        private const uint ShipPitch = 0x8009B22C;
        private const uint ShipLimit = 0x8009B23C;

        /// <summary>
        /// Static, so the Expect check runs for the first camera constructed and is skipped for
        /// every later one, whatever map it gets.
        /// </summary>
        private static bool _verified;

        /// <summary>
        /// Accumulated is Yaw with 12 fraction bits, kept to 24 bits; Lagging is 1 while Place
        /// trails the followed point in 1/8 steps.
        /// </summary>
        public int WorldState, WorldMessage, Wanted, Step, Accumulated, Goal, Lagging;
        public readonly int[] Place = new int[4];

        public int CameraState, CameraMessage, Frames, Index, WantedDistance;
        public int WantedPitch, PitchAccumulated;
        public uint PitchTable, LimitTable;

        public readonly short[] Camera = new short[8];
        public readonly int[] Up = new int[3];
        public readonly int[] Target = new int[4];
        public readonly int[] Window = new int[3];
        public short Pitch, Yaw, Roll;
        public int Distance;

        public int DrawForm;
        /// <summary>
        /// Counts every Look call, including the one to three probe views each Choose makes.
        /// </summary>
        public int Looks { get; private set; }
        public BattlingMatrix View;

        public WorldMapCamera(WorldMapPackage map)
        {
            _map = map;
            Expect(map.Program);
        }

        private static void Expect(WorldMapProgram program)
        {
            if (_verified) return;
            program.Expect("playable camera",
                (0x80091444, 0x24A5D55C), (0x80091470, 0x9442D52C),
                (0x80091480, 0xA420BD3C), (0x800914C4, 0xA4C20020),
                (0x80091518, 0x8C220BE4), (0x800915C0, 0x8C220C0C),
                (0x800915D4, 0x9442CD4C), (0x80091628, 0x2442FE00),
                (0x80091638, 0x24030040), (0x80091670, 0x28420C01),
                (0x8009169C, 0x000318C3), (0x80091740, 0x28420181),
                (0x8009182C, 0x00031943), (0x800917AC, 0x0C025DDC),
                (0x80091928, 0x000420C3), (0x80091944, 0x28840040),
                (0x80091914, 0x0C024D21), (0x80091AB4, 0x00021103),
                (0x80091B04, 0x0C024CD5), (0x80091BA4, 0x3C020046),
                (0x80091BB0, 0x2402FDA0), (0x80091BE0, 0x3C020028),
                (0x80091D58, 0x0C0247FE), (0x80091D88, 0x8C23B214),
                (0x80091E6C, 0x3C020004), (0x80091EA0, 0x2482E000),
                (0x80091EF4, 0x24420F32), (0x80091F00, 0x24420799),
                (0x80091FA4, 0x24820002), (0x80091FC4, 0x0C025BC6),
                (0x8009208C, 0x8CC6BCDC), (0x800920D0, 0x2463FE80),
                (0x800920DC, 0x24420180), (0x80092118, 0x0C024D98),
                (0x80092140, 0x3C080008), (0x80092184, 0x24420050),
                (0x800921C8, 0x8422B234), (0x800921E8, 0x28420041),
                (0x80071A5C, 0x8C42D144), (0x80071A78, 0x0C025D10));
            _verified = true;
        }

        private short Table(uint table, int index)
            => Program.Half(table + (uint)index * 2);

        /// <summary>
        /// followed must hold at least four values or the slice throws. Modes 1 to 5 take the foot
        /// tables and mode 7 the ship tables, both at preset 3; modes 6 and 7 start WorldState at
        /// 3. Any other mode, 6 included, leaves Index, Distance, Pitch and the tables as they
        /// were.
        /// </summary>
        public void Start(int travelMode, ReadOnlySpan<int> followed, int heading)
        {
            WorldMessage = CameraMessage = 0;
            WorldState = CameraState = 0;
            Frames = Lagging = Step = Goal = 0;
            followed[..4].CopyTo(Place);
            Roll = 0;
            Yaw = (short)heading;
            Wanted = Yaw;
            Accumulated = Yaw << 12;
            if (travelMode >= 6 && travelMode < 8) WorldState = 3;
            if (travelMode is > 0 and < 6)
            {
                Index = 3; Distance = 0x460000; Pitch = -608;
                PitchTable = FootPitch; LimitTable = FootLimit;
            }
            else if (travelMode == 7)
            {
                Index = 3; Distance = 0x280000; Pitch = -608;
                PitchTable = ShipPitch; LimitTable = ShipLimit;
            }
        }

        /// <summary>
        /// Only the eye vectors, View and DrawForm are cleared; states, Place, angles and presets
        /// carry over into the next Frame.
        /// </summary>
        public void ReturnFromBattle()
        {
            Array.Clear(Camera);
            Array.Clear(Up);
            View = default;
            DrawForm = 0;
        }

        /// <summary>
        /// Single-slot mailbox. World clears only 9, 10, 15, 16 and 17, so any other value stays
        /// pending and refuses later messages until Start.
        /// </summary>
        public bool MessageWorld(int message)
        {
            if (WorldMessage != 0) return false;
            WorldMessage = message;
            return true;
        }

        /// <summary>
        /// Same rule; UpdateCamera clears only 9, 10, 14 and 17.
        /// </summary>
        public bool MessageCamera(int message)
        {
            if (CameraMessage != 0) return false;
            CameraMessage = message;
            return true;
        }

        /// <summary>
        /// World must move Target before UpdateCamera aims Look at it. The returned sound is 11 on
        /// the frame a state-2 turn finishes, else 0.
        /// </summary>
        public int Frame(int held, ReadOnlySpan<int> followed, int followedHeading)
        {
            int sound = World(held, followed, followedHeading);
            UpdateCamera(followed);
            if (DrawForm != 0)
                throw new NotSupportedException(
                    "The playable map's draw form 1 (80097244, 8009d144 != 0) is not converted.");
            View = WorldMapCutscene.ViewFromAngles(Program, Camera, Pitch, Yaw, Roll);
            return sound;
        }

        /// <summary>
        /// Eases Yaw toward Wanted the short way round: the gap is wrapped into ±2048, clamped to
        /// ±limit, then added as gap/2^shift with 12 fraction bits. For Wanted 100 and Yaw 4000 the
        /// gap -3900 becomes 196, and shift 3 adds 196&lt;&lt;9, 24.5 units, this frame.
        /// </summary>
        private void TurnToward(int limit, int shift)
        {
            int difference = Wanted - Yaw;
            if (Math.Abs(difference) > 2048) difference += difference < 0 ? 4096 : -4096;
            if (Math.Abs(difference) > limit) difference = difference < 0 ? -limit : limit;
            Accumulated += difference << 12 >> shift;
            Accumulated &= 0xFFFFFF;
            Yaw = (short)(Accumulated >> 12);
        }

        private int World(int held, ReadOnlySpan<int> followed, int followedHeading)
        {
            int sound = 0;
            // 9 turns toward the followed heading, 10 stops where Yaw stands, and 15 to 17 turn to
            // fixed headings 2048, 2560 and 3072.
            switch (WorldMessage)
            {
                case 9:
                    WorldMessage = 0; WorldState = 2;
                    Wanted = (short)followedHeading; Accumulated = Yaw << 12;
                    break;
                case 10:
                    WorldMessage = 0; WorldState = 0; Wanted = Yaw;
                    break;
                case 15: WorldState = 16; WorldMessage = 0; Wanted = 2048; break;
                case 16: WorldState = 16; WorldMessage = 0; Wanted = 2560; break;
                case 17: WorldState = 16; WorldMessage = 0; Wanted = 3072; break;
            }
            var changed = false;
            switch (WorldState)
            {
                case 0:
                    int buttons = held & 0xFFFF;
                    // Bits 2 and 3 of held: 2 moves Wanted by +512 and 1 or 3 by -512, in 64-unit
                    // steps over 8 frames of state 1. From Wanted 3800, +512 gives Goal 216 after
                    // the mask.
                    switch (buttons >> 2 & 3)
                    {
                        case 2: WorldState = 1; Step = 64; Goal = Wanted + 512 & 4095; break;
                        case 1 or 3: WorldState = 1; Step = -64; Goal = Wanted - 512 & 4095; break;
                    }
                    changed = true;
                    break;
                case 1:
                    Wanted = (Wanted + Step) & 4095;
                    if (Wanted == Goal) WorldState = 0;
                    changed = true;
                    break;
                case 2:
                    TurnToward(384, 3);
                    // Lagging must also be 0, so the turn finishes only once Place has caught up
                    // with the followed point.
                    if (Yaw == Wanted && Lagging == 0) { WorldState = 3; sound = 11; }
                    break;
                case 16:
                    TurnToward(384, 5);
                    if (Yaw == Wanted && Lagging == 0) WorldState = 3;
                    break;
            }
            if (changed)
            {
                // States 0 and 1 ease Yaw by 1/8 of the gap with no clamp; only gaps beyond ±3072
                // are wrapped, so a gap of 2500 is eased forward rather than as -1596.
                if (Yaw == Wanted) Accumulated = Yaw << 12;
                else
                {
                    int difference = Wanted - Yaw;
                    if (Math.Abs(difference) > 3072) difference += difference < 0 ? 4096 : -4096;
                    Accumulated += difference << 12 >> 3;
                    Accumulated &= 0xFFFFFF;
                    Yaw = (short)(Accumulated >> 12);
                }
            }
            // The pattern reads as 0 to 3, or 16.
            if (WorldState is >= 0 and <= 3 or 16 &&
                (Place[0] != followed[0] || Place[1] != followed[1] || Place[2] != followed[2]))
            {
                int dx = followed[0] - Place[0];
                int dy = followed[1] - Place[1];
                int dz = followed[2] - Place[2];
                WorldMapCutsceneRoutines.WrapDifference(Program, ChunksX, ChunksZ, ref dx, ref dz);
                // State 3 snaps X and Z and closes 1/16 of the Y gap; Window gathers every X and Z
                // move in either branch.
                if (WorldState == 3)
                {
                    Place[1] += dy >> 4;
                    Window[0] += dx;
                    Window[2] += dz;
                    Place[0] = followed[0];
                    Place[2] = followed[2];
                }
                else
                {
                    int wx = dx >> 3;
                    int wy = dy >> 3;
                    int wz = dz >> 3;
                    // A gap whose eighth is under 64 on both axes snaps (dx 400 gives wx 50);
                    // larger gaps move 1/8 per frame and set Lagging, so dx 4096 moves Place by
                    // 512.
                    if (Math.Abs(wx) < 64 && Math.Abs(wz) < 64)
                    {
                        Lagging = 0;
                        Window[0] += dx;
                        Window[2] += dz;
                        Place[0] = followed[0];
                        Place[2] = followed[2];
                    }
                    else
                    {
                        Lagging = 1;
                        Place[0] += wx; Place[2] += wz;
                        Window[0] += wx; Window[2] += wz;
                    }
                    Place[1] += wy;
                }
            }
            // Place is wrapped every frame even when nothing moved, then all four values become
            // Target for Look and Choose.
            WorldMapMover.Wrap(ref Place[0], ref Place[2], _map);
            Place.CopyTo(Target, 0);
            return sound;
        }

        private int ChunksX => Program.MapRecords[_map.Configuration].Item2;
        private int ChunksZ => Program.MapRecords[_map.Configuration].Item3;

        private void Look(int distance, short pitch)
        {
            WorldMapCutscene.Look(Camera, Up, Target[1],
                distance, pitch, Yaw, Roll);
            Looks++;
        }

        private void UpdateCamera(ReadOnlySpan<int> followed)
        {
            // 10 and 9 swap in the foot or ship tables, read from the next Take or Choose; 14
            // returns to preset picking; 17 fixes the distance and starts the pitch climb of state
            // 3.
            switch (CameraMessage)
            {
                case 10:
                    PitchTable = FootPitch; LimitTable = FootLimit; CameraMessage = 0;
                    if (Index == 0) Index = 1;
                    break;
                case 9:
                    PitchTable = ShipPitch; LimitTable = ShipLimit; CameraMessage = 0;
                    if (Index == 0) Index = 1;
                    break;
                case 14:
                    CameraMessage = 0; CameraState = 0; DrawForm = 0;
                    break;
                case 17:
                    Distance = 0x400000; CameraState = 3; CameraMessage = 0; WantedPitch = -256;
                    break;
            }
            bool look = true;
            switch (CameraState)
            {
                case 0:
                    // A different preset loads its targets through Take and starts state 1 from
                    // the current Pitch.
                    int chosen = Choose(Index, followed);
                    if (chosen != Index)
                    {
                        CameraState = 1; Frames = 0; Index = chosen; Take();
                        PitchAccumulated = Pitch << 12;
                    }
                    break;
                case 1:
                    // Frames is masked to 16 bits, so the short cast reads it signed; state 1
                    // re-chooses every 5 frames.
                    if ((short)Frames >= 5)
                    {
                        int next = Choose(Index, followed);
                        if (next != Index) { Index = next; Take(); }
                        Frames = 0;
                    }
                    if (WantedDistance != Distance)
                    {
                        int distance = WantedDistance - Distance;
                        // Shrinking moves a fixed 0x2000 per frame and can pass WantedDistance,
                        // after which the growing branch returns. Growing moves 1/8 of the gap,
                        // capped at 0x8000 for gaps over 0x40000, and snaps once the step is under
                        // 64: a gap of 0x20000 steps 0x4000, a gap of 400 snaps.
                        if (distance <= 0) Distance -= 0x2000;
                        else
                        {
                            distance = distance > 0x40000 ? 0x8000 : distance >> 3;
                            Distance = distance < 64 ? WantedDistance : Distance + distance;
                        }
                    }
                    if (WantedPitch != Pitch)
                    {
                        // Downward moves 1/32 of the gap per frame; upward adds a fixed 0xf32 at
                        // preset 0 and half that, 0x799, otherwise, both under one whole unit, so
                        // Pitch steps through every value up to WantedPitch.
                        int difference = WantedPitch - Pitch << 12;
                        PitchAccumulated += difference < 0 ? difference >> 5 :
                            Index == 0 ? 0xf32 : 0x799;
                        Pitch = (short)(PitchAccumulated >> 12);
                    }
                    if (WantedDistance == Distance && WantedPitch == Pitch) CameraState = 0;
                    break;
                case 2:
                    // Pins Camera entries 4 to 6 to the target height and skips Look, leaving the
                    // other entries as last built.
                    Camera[4] = 0; Camera[6] = 0;
                    Camera[5] = (short)(Target[1] >> 12);
                    look = false;
                    break;
                case 3:
                    // From Start's -608 this reaches message 17's -256 after 176 frames.
                    if (Pitch != WantedPitch) Pitch += 2;
                    break;
                default:
                    look = false;
                    break;
            }
            if (look) Look(Distance, Pitch);
            Frames = (Frames + 1) & 0xFFFF;
        }

        private void Take()
        {
            WantedDistance = (int)Program.Code(DistanceTable + Index * 4);
            WantedPitch = Table(PitchTable, Index);
        }

        /// <summary>
        /// Returns the first of presets 0, 1 and 2 that passes the height test, or 3 if none does.
        /// Each probe samples a 6 by 6 grid of vertex heights 0x80000 apart and keeps the lowest,
        /// never above 0.
        /// </summary>
        private int Choose(int current, ReadOnlySpan<int> followed)
        {
            int heightOfEye = followed[1] >> 12;
            int index = 0, worst = 0;
            int projection = Program.Projection / 2;
            for (; index < 3; index++)
            {
                int lowest = 0;
                // Look overwrites Camera and Up for each probe. UpdateCamera calls Look again after
                // Choose, so the probe views never reach the frame.
                Look((int)Program.Code(DistanceTable + (uint)index * 4) - (projection << 12),
                    Table(PitchTable, index));
                // Grid corner: the probe's Camera X and Z offset by 384, shifted to fixed point,
                // added to Target X or subtracted from Target Z, and rounded down to a multiple of
                // 0x80000.
                int z = Target[2] - (Camera[2] + 384 << 12) & unchecked((int)0xFFF80000);
                int x = Target[0] + (Camera[0] - 384 << 12) & unchecked((int)0xFFF80000);
                for (int iz = 0; iz < 6; iz++)
                {
                    int probeX = x;
                    for (int ix = 0; ix < 6; ix++)
                    {
                        int wrappedX = probeX, wrappedZ = z;
                        WorldMapMover.Wrap(ref wrappedX, ref wrappedZ, _map);
                        // Wrapped values carry forward into later points and rows.
                        probeX = wrappedX; z = wrappedZ;
                        int height = _map.VertexHeight(wrappedX, wrappedZ);
                        if (height < lowest) lowest = height;
                        probeX += 524288;
                    }
                    z += 524288;
                }
                // worst is 0 or below; the preset passes when its limit plus eye height plus 80 is
                // still under it.
                worst = lowest << 3;
                if (Table(LimitTable, index) + heightOfEye + 80 < worst) break;
            }
            // A lower preset is refused when the FootLimit entry of current plus eye height is
            // within 64 of worst minus 80, using the last probe's worst and the foot table
            // whatever LimitTable holds.
            if (index < current && Math.Abs(Program.Half(FootLimit + (uint)current * 2) +
                heightOfEye - (worst - 80)) < 65) return current;
            return index;
        }
    }
}
