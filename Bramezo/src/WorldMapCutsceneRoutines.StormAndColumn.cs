/*
 * Drives a storm-and-column world-map cutscene as a set of slot tasks: each task class exposes a
 * shared Instance, and its Update runs once per call on a WorldMapTaskSlot after checking the
 * program through ExpectDigest, Expect or Table. Tasks talk through slot.Message, where a
 * recognised nonzero message selects a new Phase and is cleared to 0. The Phase then drives
 * per-call stepping of slot words such as 80, 84 and 88. SequenceDirector walks halfword command
 * and wait tables read from the program and posts messages to other slots with map.Message. Rain
 * keeps per-cutscene streak length and place arrays that RainControl rewrites, so Rain.Init has to
 * run before RainControl reaches a live phase.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Bramezo.Battling;

namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    /// <summary>
    /// Ramps the three tint values of instance 2 from 0 to 255 by one per call after message 1;
    /// message 2 stops the ramp and calls Opaque on that instance.
    /// </summary>
    public sealed class ColourRamp : IWorldMapTask
    {
        public static readonly ColourRamp Instance = new();

        private static void Verify(WorldMapProgram program)
        {
            ExpectDigest(program, "colour ramp", new (long, long, string)[] { (0x800817A0, 0x800819C8, "bc9f849b2ce8d658") });
        }

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            slot.Phase = 0;
            // Words 40, 44 and 48 hold the position shifted left by 12, and the Y word is offset
            // by -256 whole units (1048576 >> 12) from Focus[1].
            slot.Word(40, map.Focus[0]);
            slot.Word(44, map.Focus[1] + -1048576);
            // Words 80, 84 and 88 are the three values passed to Tint on every update.
            slot.Word(80, 0);
            slot.Word(84, 0);
            slot.Word(88, 0);
            slot.Word(48, map.Focus[2]);
            WorldMapLandmarkInstance instance = map.Instances[2];
            instance.X = slot.Word(40) >> 12;
            instance.Y = slot.Word(44) >> 12;
            instance.Z = slot.Word(48) >> 12;
            instance.Moved = true;
            instance.Packets.Veil(1);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            // Both handled messages are consumed by zeroing them; message 2 leaves the tint values
            // where they are, so the ramp can resume from there on a later message 1.
            if (slot.Message == 1)
            {
                slot.Message = 0;
                slot.Phase = 1;
            }
            else if (slot.Message == 2)
            {
                slot.Message = 0;
                slot.Phase = 0;
                map.Instances[2].Packets.Opaque(map.DrawBuffer, 40);
            }
            if (slot.Phase == 1)
            {
                slot.Word(80, slot.Word(80) + 1);
                slot.Word(84, slot.Word(84) + 1);
                slot.Word(88, slot.Word(88) + 1);
                // The three words always hold equal values, so testing word 80 is enough; from 0
                // they reach 255 after 255 calls, are clamped there, and the phase returns to 0.
                if (slot.Word(80) >= 255)
                {
                    slot.Word(88, 255);
                    slot.Word(84, 255);
                    slot.Word(80, 255);
                    slot.Phase = 0;
                }
            }
            // Tint is reapplied on every call, even while no ramp runs, using the current values.
            map.Instances[2].Packets.Tint(map.DrawBuffer, 40, slot.Word(80), slot.Word(84), slot.Word(88));
            return 1;
        }
    }

    /// <summary>
    /// Scales the rotation of instances 0 and 1, then after message 1 ramps their tint, with the
    /// three values rising at different rates.
    /// </summary>
    public sealed class TowerRamp : IWorldMapTask
    {
        public static readonly TowerRamp Instance = new();

        private static void Verify(WorldMapProgram program)
        {
            ExpectDigest(program, "tower ramp", new (long, long, string)[] { (0x800819C8, 0x80081C3C, "c6ba5b2910adea6d") });
        }

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            slot.Phase = 0;
            slot.Word(40, map.Focus[0]);
            slot.Word(44, map.Focus[1]);
            slot.Word(80, 0);
            slot.Word(84, 0);
            slot.Word(88, 0);
            slot.Word(48, map.Focus[2]);
            BattlingMatrix rotation = map.BaseMatrix();
            // The second scale factor is seven times the other two (28672 / 4096).
            BattlingMath.ScaleMatrix(ref rotation, 4096, 28672, 4096);
            map.Instances[0].Rotation = rotation;
            map.Instances[0].Turned = true;
            map.Instances[1].Rotation = rotation;
            map.Instances[1].Turned = true;
            map.Instances[0].Packets.Veil(3);
            map.Instances[1].Packets.Veil(3);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            // Only message 1 is handled; there is no stop message, and any other message value
            // stays in the slot.
            if (slot.Message == 1)
            {
                slot.Message = 0;
                slot.Phase = 1;
            }
            if (slot.Phase == 1)
            {
                // Word 80 grows by 4, word 84 by 2 and word 88 by 1 per call. From 0, word 80
                // reaches 252 after 63 calls, and the phase ends with word 84 at 126 and word 88
                // at 63.
                slot.Word(80, slot.Word(80) + 4);
                slot.Word(84, slot.Word(84) + 2);
                slot.Word(88, slot.Word(88) + 1);
                if (slot.Word(80) >= 252)
                {
                    slot.Word(80, 252);
                    slot.Phase = 0;
                }
            }
            foreach (int instance in new[] { 0, 1 }) map.Instances[instance].Packets.Tint(map.DrawBuffer, 40, slot.Word(80), slot.Word(84), slot.Word(88));
            return 1;
        }
    }

    /// <summary>
    /// Holds 192 streak lengths and 192 places for each cutscene; each update draws a fresh place
    /// for every streak inside a band around 64 whose width is that streak's length.
    /// </summary>
    public sealed class Rain : IWorldMapTask
    {
        public static readonly Rain Instance = new();
        public const int Streaks = 192;
        /// <summary>
        /// Returns null until Init has run for this cutscene.
        /// </summary>
        public static ushort[]? Lengths(WorldMapCutscene map) => State.TryGetValue(map, out ushort[]? lengths) ? lengths : null;
        internal static ushort[] Require(WorldMapCutscene map) => Lengths(map) ?? throw new InvalidDataException("The rain control runs before the rain's buffers exist (80081c3c).");
        public static int[]? Places(WorldMapCutscene map) => PlaceState.TryGetValue(map, out int[]? places) ? places : null;
        /// <summary>
        /// ConditionalWeakTable keys on the cutscene object, so each cutscene gets its own arrays,
        /// and they live only as long as the cutscene does.
        /// </summary>
        private static readonly ConditionalWeakTable<WorldMapCutscene, ushort[]> State = new();
        private static readonly ConditionalWeakTable<WorldMapCutscene, int[]> PlaceState = new();

        private static void Verify(WorldMapProgram program) =>
            ExpectDigest(
                program,
                "rain",
                new (long, long, string)[] { (0x80081C3C, 0x80081FB4, "157d1127b1e5d3da") });

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            var lengths = new ushort[Streaks];
            // Lengths start at 1, never 0, because Update takes a modulus by them; with length 1
            // every place is r % 1 - 0 + 64 = 64.
            Array.Fill(lengths, (ushort)1);
            // AddOrUpdate replaces both arrays if Init runs again for the same cutscene.
            State.AddOrUpdate(map, lengths);
            PlaceState.AddOrUpdate(map, new int[Streaks]);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            ushort[] lengths = Require(map);
            // The null-forgiving operator relies on Init having filled PlaceState together with
            // State.
            int[] places = Places(map)!;
            for (int i = 0; i < Streaks; i++)
            {
                int length = lengths[i];
                if (length == 0) throw new InvalidDataException("80081dec divides by a zero streak length (the retail division traps).");
                // Example: with length 64 and a random value of 100, the place is 100 % 64 - 32 +
                // 64 = 68. For nonnegative random values, places fall between 64 - length/2 and 64
                // + length - 1 - length/2.
                places[i] = map.NextRandom() % length - (length >> 1) + 64;
            }
            return 1;
        }
    }

    /// <summary>
    /// Rewrites Rain's streak lengths according to the phase: a base length from word 80 plus
    /// random gusts, a climb to 64, a fall to 2, a random scatter, or every length set to 2.
    /// </summary>
    public sealed class RainControl : IWorldMapTask
    {
        public static readonly RainControl Instance = new();

        private static void Verify(WorldMapProgram program)
        {
            ExpectDigest(program, "rain control", new (long, long, string)[]
            {
                (0x80081FB4, 0x80082324, "7151eab77895432a"),
                (0x800703EC, 0x80070400, "341fa7b51bbe7f5a"),
                (0x80070404, 0x8007041C, "4359d9209e69c046"),
            });
        }

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            slot.Phase = 0;
            slot.Word(80, 1);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            // Messages 1 to 5 select phases 1 to 5. Through the unsigned compare, message 0 (which
            // becomes -1) and messages above 5 fall through without being consumed.
            int message = slot.Message - 1;
            if ((uint)message < 5)
            {
                slot.Message = 0;
                slot.Phase = (short)(message + 1);
            }
            // Phase 0, negative phases (through the unsigned cast) and phases 6 and above do
            // nothing. Because this return comes before Require, this task can idle before
            // Rain.Init has run.
            if ((uint)slot.Phase >= 6 || slot.Phase == 0) return 1;
            ushort[] lengths = Rain.Require(map);
            void Fill(int value)
            {
                for (int i = 0; i < Rain.Streaks; i++) lengths[i] = (ushort)value;
            }
            void Scatter(int index)
            {
                // Changes one streak with a one-in-four chance, to a random length from 1 to 64,
                // so no length becomes zero.
                if ((map.NextRandom() & 3) == 0) lengths[index] = (ushort)((map.NextRandom() & 63) + 1);
            }
            void Gust(int start)
            {
                // The loop bound calls NextRandom on every check, so the run length is redrawn
                // each iteration. Index i never passes start + 31; the largest start, 159,
                // therefore reaches at most index 190, inside the 192 streaks.
                for (int i = start; i < start + (map.NextRandom() & 31) + 1; i++) Scatter(i);
            }
            // No phase sets itself back to 0; each keeps running on every call until another
            // message selects a new phase.
            switch (slot.Phase)
            {
                // Each call resets all lengths to word 80, then scatters gusts starting in the
                // ranges 0–63, 64–127 and 128–159.
                case 1:
                    Fill(slot.Word(80));
                    Gust(map.NextRandom() & 63);
                    Gust((map.NextRandom() & 63) + 64);
                    Gust((map.NextRandom() & 31) + 128);
                    break;
                case 2:
                    // From Init's value of 1, word 80 climbs by 1 per call and holds at 64 after
                    // 63 calls.
                    slot.Word(80, slot.Word(80) + 1);
                    if (slot.Word(80) >= 65) slot.Word(80, 64);
                    Fill(slot.Word(80));
                    break;
                case 3:
                    // Word 80 falls by 1 per call and holds at 2, so every length stays above zero
                    // for Rain's modulus.
                    slot.Word(80, slot.Word(80) - 1);
                    if (slot.Word(80) < 2) slot.Word(80, 2);
                    Fill(slot.Word(80));
                    break;
                case 4:
                    for (int i = 0; i < Rain.Streaks; i++) Scatter(i);
                    break;
                case 5:
                    Fill(2);
                    break;
            }
            return 1;
        }
    }

    /// <summary>
    /// Plays a script of command and wait pairs, read as halfwords at the same index from two
    /// tables in the program.
    /// </summary>
    public sealed class SequenceDirector : IWorldMapTask
    {
        public static readonly SequenceDirector Instance = new();
        /// <summary>
        /// Entry n of each table is read at base + 2n.
        /// </summary>
        private const long Commands = 0x8009A6C0;
        private const long Waits = 0x8009A70C;

        private static void Verify(WorldMapProgram program)
        {
            ExpectDigest(program, "sequence director", new (long, long, string)[]
            {
                (0x80081174, 0x800813E8, "ee425beae1da78b7"),
                (0x800702E4, 0x800703E8, "1458f214c38f3117"),
            });
        }

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram p = map.Program;
            Verify(p);
            // Loads pair 0 into Phase and Frames and sets word 80, the next index, to 1.
            slot.Word(80, 0);
            slot.Phase = p.Half(Commands);
            slot.Frames = p.Half(Waits);
            slot.Word(80, 1);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram p = map.Program;
            Verify(p);
            // Phase 1 is the wait: Frames counts down, and once it drops below zero the next pair
            // is loaded. Every other handled command runs once, then drops back to phase 1 so the
            // wait loaded with it is spent; a wait of 0 loads the next pair on the first call
            // after the command.
            switch (slot.Phase)
            {
                case 1:
                    if (--slot.Frames >= 0) return 1;
                    int step = slot.Word(80);
                    slot.Phase = p.Half(Commands + step * 2);
                    slot.Frames = p.Half(Waits + step * 2);
                    slot.Word(80, step + 1);
                    return 1;
                case 2: map.Message(6, 1); break;
                case 3: map.Message(6, 0); break;
                case 4: map.Message(6, 2); break;
                case 5: map.Message(6, 3); break;
                case 6: map.Message(6, 4); break;
                case 7: map.Message(6, 5); break;
                case 8:
                    foreach (int entry in new[] { 46, 47, 48 }) map.Call(SoundStart, entry);
                    break;
                case 16:
                    map.Message(3, 1);
                    map.Message(4, 1);
                    break;
                case 17:
                    map.Message(3, 2);
                    break;
                case 63:
                    map.Call(0x8003A89Cu, 0, 240);
                    map.Message(0, 13);
                    map.FadeBlend = 2;
                    map.FadeStep = 4;
                    break;
                // Command 64 disables the map with exit code 0 and parks the director in phase 0,
                // which then does nothing on every later call.
                case 64:
                    map.Enabled = 0; map.ExitCode = 0;
                    slot.Phase = 0;
                    return 1;
                // Unhandled commands return without going back to phase 1, so the director stays
                // on them.
                default:
                    return 1;
            }
            slot.Phase = 1;
            return 1;
        }
    }

    /// <summary>
    /// Pulls the camera distance in toward 6488064 while easing pitch and yaw toward fixed limits,
    /// and adds a random offset to Camera[1] and Camera[5] on every call.
    /// </summary>
    public sealed class StormCamera : IWorldMapTask
    {
        public static readonly StormCamera Instance = new();

        private static void Verify(WorldMapProgram program)
        {
            ExpectDigest(program, "rising camera", new (long, long, string)[] { (0x800813E8, 0x800816DC, "77763293e4eb6bcd") });
        }

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            return Start(map, slot);
        }

        /// <summary>The start after the check, which the rising camera's init shares.</summary>
        internal static short Start(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            map.DrawForm = 0;
            // Word 124 sets the shake size, shifted left by 12 (see the shake step in Update).
            slot.Word(124, 4096);
            map.CentreY = 120;
            for (int axis = 0; axis < 3; axis++) map.Target[axis] = map.Position[axis] = map.Focus[axis];
            // Message 1 makes the first Update run its setup branch.
            slot.Message = 1;
            slot.Phase = 0;
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Verify(program);
            if (slot.Message == 1)
            {
                slot.Phase = 1;
                slot.Message = 0;
                map.Pitch = -128;
                map.Yaw = -512;
                map.Roll = 0;
                // Goals and current values are kept shifted left by 12, so fractional steps
                // accumulate; for example a pitch of -128 is stored as -524288.
                slot.Word(80, 9961472);
                slot.Word(84, map.Pitch << 12);
                slot.Word(88, map.Pitch << 12);
                map.Distance = 9961472;
                slot.Word(92, map.Yaw << 12);
                slot.Word(96, map.Yaw << 12);
            }
            if (map.DrawForm == 0) map.Look();
            if (slot.Phase == 1)
            {
                // The distance goal drops by 65536 per call and stops exactly at 6488064 after 53
                // calls; the first call gives 9895936.
                slot.Word(80, slot.Word(80) - 65536);
                if (6488063 >= slot.Word(80)) slot.Word(80, 6488064);
                int remain = slot.Word(80) - map.Distance;
                // Distance moves 1/32 of the gap. The gap is negative here, and the arithmetic
                // shift turns gaps from -1 to -31 into -1, so Distance still reaches the goal.
                if (remain != 0) map.Distance += remain >> 5;
                // The pitch goal rises by 4096 per call from -524288 and caps at 65536 (pitch 16)
                // after 144 calls; the current pitch moves 1/16 of the gap.
                slot.Word(84, slot.Word(84) + 4096);
                if (65536 < slot.Word(84)) slot.Word(84, 65536);
                remain = slot.Word(84) - slot.Word(88);
                if (remain != 0)
                {
                    slot.Word(88, slot.Word(88) + (remain >> 4));
                    map.Pitch = (short)(slot.Word(88) >> 12);
                }
                // The yaw goal rises by 65536 per call from -2097152 and caps at 4915200 (yaw
                // 1200) after 107 calls; Yaw changes only when the gap is nonzero.
                slot.Word(92, slot.Word(92) + 65536);
                if (4915200 < slot.Word(92)) slot.Word(92, 4915200);
                remain = slot.Word(92) - slot.Word(96);
                if (remain != 0)
                {
                    slot.Word(96, slot.Word(96) + (remain >> 5));
                    map.Yaw = (short)(slot.Word(96) >> 12);
                }
            }
            // The shake is r % (word124 >> 12) - (word124 >> 13). With the 4096 set by Start, this
            // is r % 1 - 0 = 0. Word 124 must stay at least 4096 so that the divisor is not zero.
            int shake = map.NextRandom() % (slot.Word(124) >> 12) - (slot.Word(124) >> 13);
            map.Camera[1] += (short)shake;
            map.Camera[5] += (short)shake;
            return 1;
        }
    }

    public sealed partial class ColumnCamera : IWorldMapTask
    {
        public static readonly ColumnCamera Instance = new();

        /// <summary>
        /// Messages 1 to 6 each start the matching phase, with view values read from the program
        /// through Lui and Imm. Messages 2 to 6 also move chosen axes and shift Window entries.
        /// Phases 1 and 5 then step slot words toward goals, and Ease, EaseDistance, Follow and
        /// Tremble run on every call.
        /// </summary>
        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            int L(long address) => Lui(program, address);
            // Clears Message so each message is handled once; distance and pitchWord are read with
            // Lui, pitch and yaw with Imm.
            void Begin(int phase, long distance, long pitch, long yaw, long pitchWord)
            {
                slot.Phase = (short)phase;
                slot.Message = 0;
                SetView(
                    map,
                    slot,
                    L(distance),
                    Imm(program, pitch),
                    Imm(program, yaw),
                    L(pitchWord));
            }
            // Keeps Target, Position and the slot word for one axis equal; words 40, 44 and 48
            // belong to axes 0, 1 and 2.
            void Move(int axis, int value)
            {
                map.Target[axis] = value;
                map.Position[axis] = value;
                slot.Word(40 + axis * 4, value);
            }
            // Moves one slot word toward the target by at most step, using Approach, and stores
            // the result.
            int A(int offset, int target, int step)
            {
                int value = Approach(slot.Word(offset), target, step);
                slot.Word(offset, value);
                return value;
            }
            ExpectDirecting(program);
            Expect(program, "column camera update", new (long, uint)[]
            {
                (0x80083A34, 0x2C620006u), (0x80083A4C, 0x8C220490u), (0x80083EA0, 0x0C025BC6u),
                (0x80083EB0, 0x2C620007u), (0x80083EC4, 0x8C2204A8u), (0x80083F30, 0x0C01DB69u),
                (0x80083F3C, 0x0C01DBD5u), (0x80083F48, 0x0C01DBEAu), (0x80083F50, 0x0C00FE8Eu),
                (0x80083B50, 0xAC22BE2Cu), (0x80083B58, 0xAC22D560u), (0x80083B60, 0xAE02002Cu),
                (0x80083BE4, 0xAC23BE28u), (0x80083BEC, 0xAC23D55Cu), (0x80083BF0, 0xAE030028u),
                (0x80083C0C, 0xACA20000u), (0x80083C94, 0xAC22BE28u), (0x80083CB4, 0xAC22D564u),
                (0x80083CC4, 0xAC22BE2Cu), (0x80083CE0, 0x24420100u), (0x80083CE4, 0x2463FF00u),
                (0x80083D78, 0xAC22BE2Cu), (0x80083D90, 0xAC22BE30u), (0x80083DB0, 0x24420180u),
                (0x80083E30, 0xAC22BE2Cu), (0x80083E48, 0xAC22BE30u), (0x80083E64, 0x2442FF00u),
                (0x80083E68, 0xAC620000u),
            });
            Table(program, "column camera message", 0x80070490, new uint[]
            {
                0x80083A5Cu, 0x80083AD4u, 0x80083B64u, 0x80083C10u, 0x80083CFCu, 0x80083DB4u,
            });
            Table(program, "column camera phase", 0x800704A8, new uint[]
            {
                0x80083F2Cu, 0x80083ED4u, 0x80083F2Cu, 0x80083F2Cu, 0x80083F2Cu, 0x80083F18u, 0x80083F2Cu,
            });
            switch (slot.Message)
            {
                case 1:
                    Begin(1, 0x80083A60, 0x80083A68, 0x80083A7C, 0x80083A88);
                    break;
                case 2:
                    Begin(2, 0x80083AD8, 0x80083AE0, 0x80083AF4, 0x80083B00);
                    Move(1, L(0x80083B48));
                    break;
                case 3:
                    Begin(3, 0x80083B68, 0x80083B70, 0x80083B84, 0x80083B90);
                    Move(0, L(0x80083BB4));
                    // Window[0] shifts by the same amount that the new X differs from Focus[0].
                    map.Window[0] = map.Window[0] + L(0x80083BB4) - map.Focus[0];
                    break;
                case 4:
                    Begin(4, 0x80083C14, 0x80083C1C, 0x80083C30, 0x80083C3C);
                    Move(0, L(0x80083C8C));
                    Move(2, L(0x80083CA4));
                    Move(1, L(0x80083CBC));
                    map.Window[0] += Imm(program, 0x80083CE0);
                    map.Window[2] += Imm(program, 0x80083CE4);
                    break;
                case 5:
                    Begin(5, 0x80083D00, 0x80083D08, 0x80083D1C, 0x80083D28);
                    Move(1, L(0x80083D70));
                    Move(2, L(0x80083D88));
                    map.Window[2] += Imm(program, 0x80083DB0);
                    break;
                case 6:
                    Begin(6, 0x80083DB8, 0x80083DC0, 0x80083DD4, 0x80083DE0);
                    Move(1, L(0x80083E28));
                    Move(2, L(0x80083E40));
                    map.Window[2] += Imm(program, 0x80083E64);
                    break;
            }
            LookIfAngles(map);
            // Only phases 1 and 5 step slot words here; in every phase the helpers below still
            // run.
            switch (slot.Phase)
            {
                case 1:
                    A(80, L(0x80083ED4), Imm(program, 0x80083EE0));
                    A(84, 0, Imm(program, 0x80083EEC));
                    A(92, L(0x80083EF8), Pair(program, 0x80083EFC, 0x80083F04, 13u));
                    break;
                case 5:
                    A(80, L(0x80083F18), Imm(program, 0x80083F24));
                    break;
            }
            Ease(map, slot);
            EaseDistance(map, slot);
            Follow(map, slot);
            Tremble(map, slot);
            return 1;
        }
    }

    /// <summary>
    /// Keeps instances 7 and 8 at the position in slot words 40 to 48. Message 1 reveals them;
    /// messages 2 to 4 stop emitters and switch phase. While a phase runs, word 44 moves toward a
    /// goal and emits are made at the listed groups.
    /// </summary>
    public sealed class Column : IWorldMapTask
    {
        public static readonly Column Instance = new();

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "column init", new (long, uint)[]
            {
                (0x80084000, 0xACA20028u), (0x80084008, 0xACA2002Cu), (0x80084010, 0xACA20030u),
                (0x80084018, 0xA4A00020u), (0x8008401C, 0xA46202A0u), (0x80084020, 0xA462024Cu),
            });
            // The starting position words are read from the program with Lui; both parts start
            // hidden at that spot.
            slot.Word(40, Lui(program, 0x80083FE8));
            slot.Word(44, Lui(program, 0x80084004));
            slot.Word(48, Lui(program, 0x8008400C));
            slot.Phase = 0;
            foreach (int placement in new[] { 8, 7 })
            {
                WorldMapLandmarkInstance part = map.Instances[placement];
                part.Hidden = 1;
                Stand(part, slot);
            }
            return 1;
        }

        /// <summary>
        /// Converts the position words to whole units by shifting right 12, so the two parts always
        /// share one position.
        /// </summary>
        private static void Stand(WorldMapLandmarkInstance part, WorldMapTaskSlot slot)
        {
            part.X = slot.Word(40) >> 12;
            part.Y = slot.Word(44) >> 12;
            part.Z = slot.Word(48) >> 12;
            part.Moved = true;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            int Operand(long address) => Imm(program, address);
            void Group(long[] groups)
            {
                foreach (long address in groups) map.Call(EmitterStop, Operand(address));
            }
            // Every call moves word 44 toward the goal read at 0x800841B8 by the step read at
            // 0x800841C4, then emits each group with the stroke from Units.
            void Drop(long[] groups)
            {
                slot.Word(44, Approach(slot.Word(44), Lui(program, 0x800841B8), Operand(0x800841C4)));
                (short, short, short) stroke = Units(slot);
                foreach (long address in groups) Emit(map, Operand(address), stroke);
            }
            // Drop reads its goal and step for every phase from those two addresses only, so the
            // code at the other phases' rise addresses must match them.
            foreach ((long a, long b) in new (long, long)[]
            {
                (0x80084244, 0x80084250), (0x800842B0, 0x800842BC), (0x8008434C, 0x80084358),
            })
            {
                if (program.Code(a) != program.Code(0x800841B8) || program.Code(b) != program.Code(0x800841C4))
                    throw new InvalidDataException($"Unverified column rise at {a:x8}.");
            }
            Expect(program, "column update", new (long, uint)[]
            {
                (0x800840EC, 0xA4A002A0u), (0x800840F4, 0xA4A0024Cu), (0x80084104, 0x0C022532u),
                (0x80084194, 0x2C620005u), (0x800841A8, 0x8C2204C8u), (0x800843A4, 0xA64000A2u),
                (0x800843A8, 0x0C022458u), (0x800843BC, 0xAE62005Cu), (0x800843C0, 0xAE620008u),
            });
            Table(program, "column phase", 0x800704C8, new uint[]
            {
                0x800843B0u, 0x800841B8u, 0x80084244u, 0x800842B0u, 0x8008434Cu,
            });
            // Messages 1 to 4 are consumed; messages 2 to 4 stop their emitter groups before
            // switching phase, and the phase keeps running until the next message.
            switch (slot.Message)
            {
                case 1:
                    slot.Message = 0;
                    slot.Phase = 1;
                    map.Instances[8].Hidden = 0;
                    map.Instances[7].Hidden = 0;
                    break;
                case 2:
                    slot.Message = 0;
                    slot.Phase = 2;
                    Group(new long[] { 0x800840F8, 0x80084110, 0x80084118, 0x80084120, 0x80084128 });
                    break;
                case 3:
                    slot.Message = 0;
                    slot.Phase = 3;
                    Group(new long[] { 0x8008412C, 0x80084144, 0x8008414C });
                    break;
                case 4:
                    slot.Message = 0;
                    slot.Phase = 4;
                    Group(new long[] { 0x800840D8, 0x80084164, 0x8008416C, 0x80084174, 0x8008417C, 0x80084180 });
                    break;
            }
            switch (slot.Phase)
            {
                case 1:
                    Drop(new long[] { 0x800841C8, 0x80084204, 0x80084214, 0x80084224, 0x80084234 });
                    break;
                case 2:
                    Drop(new long[] { 0x80084254, 0x80084290, 0x800842A0 });
                    break;
                case 3:
                    Drop(new long[] { 0x800842C0, 0x800842FC, 0x8008430C, 0x8008431C, 0x8008432C, 0x8008433C });
                    break;
                case 4:
                    Drop(new long[] { 0x8008435C });
                    (short, short, short) stroke = Units(slot);
                    // Phase 4 also makes one extra emit with the stroke's middle component forced
                    // to 0.
                    Emit(map, Operand(0x80084398), (stroke.Item1, (short)0, stroke.Item3));
                    break;
            }
            // Both parts are re-placed on every call, even when no phase runs.
            Stand(map.Instances[7], slot);
            Stand(map.Instances[8], slot);
            return 1;
        }
    }
}
