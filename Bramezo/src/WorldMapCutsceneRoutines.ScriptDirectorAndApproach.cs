/*
 * Runs the world-map set-up code and three cutscene tasks from a program image.
 * ReadSetUpInstruction steps through one MIPS-format instruction word at a time. It keeps a table
 * of register values, where null means the value is unknown, and records every store the set-up
 * makes. ScriptDirector and ApproachCamera keep no state of their own, only a shared Instance.
 * Their progress lives in the WorldMapTaskSlot (Phase, Frames, Message and numbered words) and in
 * WorldMapCutscene fields, and every Init and Update shown calls Verify first. ScriptDirector
 * plays an arrival-indexed script of phases and delays, ApproachCamera moves and shakes the
 * camera, and Lander places and aims instance 1.
 */
using Bramezo.Battling;

using System;
using System.Collections.Generic;
using System.IO;

namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    /// <summary>
    /// Updates registers for one instruction and appends (address, value) to stores for each store;
    /// routine is used only in error messages. Any opcode not listed throws, so the set-up code
    /// must stay inside this subset.
    /// </summary>
    private static void ReadSetUpInstruction(uint code, int?[] registers, List<(uint, int?)> stores, uint routine, WorldMapProgram program, int arrival)
    {
        uint op = code >> 26;
        uint rs = code >> 21 & 31u;
        uint rt = code >> 16 & 31u;
        uint rd = code >> 11 & 31u;
        // The 16-bit immediate is sign-extended, so 0xfffc becomes -4.
        int offset = (short)(code & 0xffff);
        switch (op)
        {
            case 0u:
            {
                uint function = code & 63u;
                if (function is 33u or 37u)
                {
                    // Register 0 as an operand simply yields the other value, so adding or or-ing
                    // with zero copies a register. The result is unknown if either input is
                    // unknown.
                    registers[rd] = registers[rs] is int left && registers[rt] is int right
                        ? rs == 0 ? right : rt == 0 ? left : function == 33u ? left + right : left | right
                        : null;
                    return;
                }
                if (function is 0u or 2u or 3u)
                {
                    // A shift into register 0 is dropped. A marked or unknown value shifts to
                    // unknown. Function 2 shifts in zeros and function 3 keeps the sign.
                    if (rd == 0) return;
                    int shift = (int)(code >> 6 & 31u);
                    registers[rd] = registers[rt] is int value && !Marker(value)
                        ? function switch { 0u => value << shift, 2u => value >>> shift, _ => value >> shift }
                        : null;
                    return;
                }
                // These function codes change no tracked register and end nothing; any other
                // register-form function leaves rd unknown.
                if (function is 8u or 12u) return;
                if (rd != 0) registers[rd] = null;
                return;
            }
            // Branch-type opcodes are ignored and control flow is not followed, so instructions
            // are read as one straight sequence.
            case 1u or 4u or 5u or 6u or 7u:
                return;
            case 9u:
                // Nullable addition keeps an unknown base unknown, and so does the or below.
                registers[rt] = registers[rs] + offset;
                return;
            case 13u:
                registers[rt] = registers[rs] | (int)(code & 0xffff);
                return;
            case 15u:
                // The immediate goes to the upper half; 0x8009 gives 0x80090000, stored as a
                // negative int.
                registers[rt] = (int)(code & 0xffff) << 16;
                return;
            case 10u or 11u or 12u or 14u or 32u or 36u:
                if (rt != 0) registers[rt] = null;
                return;
            case 33u or 35u or 37u:
            {
                // With an unknown base the address is null, so none of the fixed-address cases
                // below can match.
                uint? address = (uint?)(registers[rs] + offset);
                // Loads from these fixed addresses give the class's own values instead of image
                // data; the last one gives the current arrival index.
                if (op == 37u && address == 0x8009bd3au) { registers[rt] = YawValue; return; }
                if (op == 35u && address == 0x8006259cu) { registers[rt] = SoundSetValue; return; }
                if (op == 35u && address == 0x8009c88cu) { registers[rt] = MusicBankFileValue; return; }
                if (op == 35u && address == 0x8009c884u) { registers[rt] = MusicFileValue; return; }
                if (op == 35u && address == 0x8009d3d4u)
                {
                    if (rt != 0) registers[rt] = arrival;
                    return;
                }
                // Loads are read from the image only when the whole 4-byte word or 2-byte half
                // lies inside it. Otherwise the target becomes unknown.
                if (registers[rs] is int baseValue && !Marker(baseValue) && program.InImage((uint)(baseValue + offset), op == 35u ? 4 : 2))
                {
                    if (rt == 0) return;
                    uint source = (uint)(baseValue + offset);
                    // Opcode 33 sign-extends the half and 37 masks it to 0..65535, so a stored
                    // 0xffff reads as -1 or 65535.
                    registers[rt] = op switch
                    {
                        33u => program.Half(source),
                        37u => program.Half(source) & 0xffff,
                        _ => program.Word(source),
                    };
                    return;
                }
                if (rt != 0) registers[rt] = null;
                return;
            }
            case 41u or 43u:
            {
                // Stores through register 29 are skipped and never recorded. Any other base must
                // be known, or the routine is rejected.
                if (rs == 29) return;
                if (registers[rs] is not int storeBase)
                    throw new InvalidDataException($"World-map routine {routine:x8} stores through an unknown base register.");
                int? stored = registers[rt];
                // A half store keeps only the low 16 bits as a signed value, so 70000 is recorded
                // as 4464; YawValue is recorded unchanged.
                if (stored is int half && half != YawValue && op == 41u) stored = (short)half;
                stores.Add(((uint)(storeBase + offset), stored));
                return;
            }
            default:
                throw new InvalidDataException($"World-map routine {routine:x8}: instruction {code:x8} is not read by the shared set-up.");
        }
    }

    /// <summary>
    /// Runs a per-arrival script. Each entry is a phase to act on and a frame delay, and the two
    /// come from parallel halfword tables.
    /// </summary>
    public sealed class ScriptDirector : IWorldMapTask
    {
        public static readonly ScriptDirector Instance = new();

        private static void Verify(WorldMapProgram program) =>
            ExpectDigest(program, "script director", [(0x8007de14, 0x8007e450, "190f652180f4815f"), (0x8006fd8c, 0x8006fe90, "b4667c1958a812bb")]);

        /// <summary>
        /// Row 0x8009a65c + Arrival*8 holds two words: the address of the phase table and the
        /// address of the delay table. Entry 0 is loaded at once and the step counter in word 0x50
        /// is left at 1.
        /// </summary>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Verify(program);
            long row = 0x8009a65c + map.Arrival * 8;
            uint pointer = (uint)program.Word(row);
            uint delay = (uint)program.Word(row + 4);
            slot.Word(0x54, (int)pointer);
            slot.Word(0x50, 0);
            slot.Word(0x58, (int)delay);
            slot.Phase = program.Half(pointer);
            slot.Frames = program.Half(delay);
            slot.Word(0x50, 1);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Verify(program);
            (int, int)[] finale = [(4, 3), (5, 3), (6, 3), (7, 3), (8, 3)];
            switch (slot.Phase)
            {
                case 1:
                    // Phase 1 is the wait between entries. A delay of 2 holds for two updates, and
                    // the third loads the entry at the step counter and advances it.
                    if (--slot.Frames >= 0) return 1;
                    int step = slot.Word(0x50);
                    slot.Phase = program.Half((uint)slot.Word(0x54) + step * 2);
                    slot.Frames = program.Half((uint)slot.Word(0x58) + step * 2);
                    slot.Word(0x50, step + 1);
                    return 1;
                case 2:
                    // After any action phase the code falls through to set Phase 1, so each action
                    // runs once and the script then waits for its delay.
                    StartSounds([28, 29, 30]);
                    Messages(map, [(2, 2), (3, 2)]);
                    Messages(map, finale);
                    break;
                case 3:
                    // These sounds go through a different routine address from the SoundStart
                    // calls used by the other phases.
                    foreach (int sound in new int[] { 34, 35, 36 }) map.Call(0x80089514, [sound]);
                    Messages(map, [(2, 3), (3, 3)]);
                    Messages(map, finale);
                    break;
                case 4:
                    Messages(map, [(2, 4), (3, 4)]);
                    Messages(map, finale);
                    break;
                case 5:
                    Messages(map, [(2, 5)]);
                    break;
                case 6:
                    Fade(13, 1, 64);
                    break;
                case 7:
                    Messages(map, [(3, 5), (4, 4), (5, 4), (6, 4), (7, 4), (8, 4)]);
                    Fade(12, 1, 64);
                    break;
                case 8:
                    Messages(map, [(2, 6)]);
                    break;
                case 9:
                    Fade(13, 1, 128);
                    break;
                case 10:
                    Fade(12, 1, 128);
                    Messages(map, [(9, 1), (2, 7)]);
                    break;
                case 16:
                    Messages(map, [(2, 4), (3, 16)]);
                    Messages(map, finale);
                    break;
                case 17:
                    Messages(map, [(2, 16)]);
                    break;
                case 18:
                    Messages(map, [(2, 17)]);
                    break;
                case 24:
                    Messages(map, [(2, 4), (3, 24)]);
                    Messages(map, finale);
                    break;
                case 25:
                    Messages(map, [(2, 24)]);
                    break;
                case 61:
                    // Three halfwords per arrival sit at 0x8009a5a0 + Arrival*6. Each is masked to
                    // 0..65535 before it is passed as a sound.
                    for (int i = 0; i < 3; i++)
                        map.Call(SoundStart, [program.Half(0x8009a5a0 + map.Arrival * 6 + i * 2) & 0xffff]);
                    break;
                case 62:
                    StartSounds([25, 26, 27]);
                    break;
                case 63:
                    Fade(13, 2, 4);
                    break;
                // Ends the cutscene. Phase 0 then hits the default case, so later updates do
                // nothing.
                case 64:
                    map.Enabled = 0;
                    map.ExitCode = 0;
                    slot.Phase = 0;
                    return 1;
                // Unlisted phases, including 0, return without resetting the phase, so the script
                // stops there.
                default:
                    return 1;
            }
            slot.Phase = 1;
            return 1;

            void StartSounds(int[] sounds)
            {
                foreach (int sound in sounds) map.Call(SoundStart, [sound]);
            }

            // Sends message 0 with the given value and sets how the fade blends and how fast it
            // steps.
            void Fade(int message, int blend, int fadeStep)
            {
                map.Message(0, message);
                map.FadeBlend = blend;
                map.FadeStep = fadeStep;
            }
        }
    }

    public sealed class ApproachCamera : IWorldMapTask
    {
        public static readonly ApproachCamera Instance = new();

        private static void Verify(WorldMapProgram program) =>
            ExpectDigest(program, "approach camera", [(0x8007e450, 0x8007ebbc, "359e73b48329029a"), (0x8006fe94, 0x8006fef4, "4d071e01ca59c056"), (0x8006fef4, 0x8006ff5c, "a4b6d7bc3cfe339e")]);
        /// <summary>
        /// Starts with the target and position on the focus point and Message 1 pending, so the
        /// first Update applies the first view. Word 0x7c is the shake strength, and its floor is
        /// 0x1000.
        /// </summary>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            map.DrawForm = 0;
            slot.Word(0x7c, 0x1000);
            map.CentreY = 120;
            for (int axis = 0; axis < 3; axis++) map.Target[axis] = map.Position[axis] = map.Focus[axis];
            slot.Message = 1;
            slot.Word(0x58, 0x40);
            slot.Phase = 0;
            slot.Word(0x50, 0);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            // Message picks a fixed view or starts a move, then is cleared, so it acts once.
            // Values 5, 16 and 24 start climbs; 7 starts a strong shake that fades away.
            switch (slot.Message)
            {
                case 1: SetView(5242880, 336, 3920); break;
                case 2: SetView(5046272, 3168, 896); break;
                case 3: SetView(4194304, 48, 352); break;
                case 4: SetView(4194304, 48, 2400); break;
                case 5: BeginClimb(1); break;
                case 6:
                    slot.Phase = 3;
                    slot.Word(0x7c, 0x1000);
                    SetView(2097152, -88, 3672);
                    break;
                case 7:
                    slot.Phase = 5;
                    slot.Message = 0;
                    slot.Word(0x7c, 0x40000);
                    break;
                case 16: BeginClimb(16); break;
                case 17:
                    slot.Phase = 16;
                    slot.Word(0x7c, 0x1000);
                    SetView(4194304, 224, 1944);
                    break;
                case 24: BeginClimb(24); break;
            }

            if (map.DrawForm == 0)
            {
                map.Wrap(slot, 40);
                map.Look();
            }

            // Phase drives the movement each update. Phases 0 and unlisted values leave the camera
            // still apart from the shake.
            switch (slot.Phase)
            {
                case 1:
                    Advance(33153024, 93945856, EndFirstClimb);
                    break;
                case 2: Settle(128); break;
                case 3:
                    map.Target[0] += -312320;
                    map.Target[1] += 65408;
                    map.Target[2] += -415104;
                    // Once both X and Z pass their limits, the target snaps to them and a yaw spin
                    // starts. Until then the window scrolls along with the target.
                    if (map.Target[0] <= 21594111 && map.Target[2] <= 78585855) { map.Target[0] = 21594112; map.Target[2] = 78585856; slot.Phase = 4; slot.Word(0x5c, 131072); }
                    else { map.Window[0] += -312320; map.Window[2] += -415104; }
                    map.Wrap(slot, 40);
                    map.Distance += 131072;
                    map.Yaw += 32;
                    map.Pitch -= 4;
                    break;
                case 4:
                    // Word 0x5c starts at 131072, so yaw gains 32, then 31.5 and so on, losing
                    // 2048 each update. It reaches zero after 64 updates, and the next update
                    // returns to phase 0.
                    map.Yaw = (short)(map.Yaw + (slot.Word(0x5c) >> 12));
                    slot.Word(0x5c, slot.Word(0x5c) - 2048);
                    if (slot.Word(0x5c) < 0) { slot.Word(0x5c, 0); slot.Phase = 0; }
                    break;
                case 5:
                    // Starting from 0x40000 and losing 8192 each update, the shake falls to the
                    // 0x1000 floor after 32 updates.
                    slot.Word(0x7c, slot.Word(0x7c) - 8192);
                    if (slot.Word(0x7c) < 0x1000) { slot.Word(0x7c, 0x1000); slot.Phase = 0; }
                    break;
                case 16:
                    Advance(33153024, 93945856, EndSecondClimb);
                    break;
                case 17:
                    Settle(512);
                    break;
                case 24:
                    Advance(34938880, 95039488, EndPullAway);
                    break;
                case 25:
                    // The yaw slows from 16 per update, losing 512 in word 0x60 each time. It
                    // stops at zero, but the phase stays 25.
                    map.Yaw = (short)(map.Yaw - (slot.Word(0x60) >> 12));
                    slot.Word(0x60, slot.Word(0x60) - 512);
                    if (slot.Word(0x60) < 0) slot.Word(0x60, 0);
                    break;
            }

            // The divisor is strength >> 12, so the 0x1000 floors keep it at least 1. At 0x1000
            // the offset is 0. At 65536, a non-negative random gives -8..7.
            int shake = map.NextRandom() % (slot.Word(0x7c) >> 12) - (slot.Word(0x7c) >> 13);
            map.Camera[1] += (short)shake;
            map.Camera[5] += (short)shake;
            return 1;

            void SetView(int distance, int pitch, int yaw) { map.Distance = distance; slot.Message = 0; map.Pitch = (short)pitch; map.Yaw = (short)yaw; map.Roll = 0; }
            // Word 0x5c starts at -32768, so the climb first lowers the pitch by 8 per update.
            void BeginClimb(int phase) { slot.Phase = (short)phase; slot.Message = 0; slot.Word(0x5c, -32768); }
            void Climb()
            {
                map.Wrap(slot, 40);
                map.Yaw -= 8;
                // The pitch rate grows by 768/4096 each update and turns upward after about 43
                // updates. The pitch is capped at 128.
                map.Pitch = (short)(map.Pitch + (slot.Word(0x5c) >> 12));
                slot.Word(0x5c, slot.Word(0x5c) + 768);
                map.Distance += 32768;
                if (map.Pitch >= 129) map.Pitch = 128;
            }
            void Advance(int stopX, int stopZ, Action reached)
            {
                map.Target[0] += -273664;
                map.Target[2] += 447232;
                // The stop test needs X below stopX and Z above stopZ together. Then the target
                // snaps to the stop point and reached changes the phase.
                if (stopX > map.Target[0] && stopZ < map.Target[2]) { map.Target[0] = stopX; map.Target[2] = stopZ; reached(); }
                else { map.Window[0] += -273664; map.Window[2] += 447232; }
                Climb();
            }
            void Settle(int step) { slot.Word(0x7c, slot.Word(0x7c) - step); if (slot.Word(0x7c) < 0x1000) slot.Word(0x7c, 0x1000); }
            void EndFirstClimb() { slot.Phase = 2; slot.Word(0x7c, 65536); }
            void EndSecondClimb() { slot.Phase = 17; slot.Word(0x7c, 32768); }
            void EndPullAway() { slot.Phase = 25; slot.Word(0x60, 65536); }
        }
    }

    public sealed partial class Lander : IWorldMapTask
    {
        private static void Verify(WorldMapProgram program) =>
            ExpectDigest(program, "lander", [(0x8007eca4, 0x8007f8ac, "a8e657713f200b26"), (0x8006ff5c, 0x8006ffbc, "7334dbbe0c42d267"), (0x8006ffbc, 0x800700c4, "7108d522d1edb8a7"), (0x800700c4, 0x800701cc, "6cf6908edf9ede21")]);
        /// <summary>
        /// Sets a fixed direction in words 0x38..0x40. It also takes two halves from 0x8009a674 +
        /// Arrival*8, at offsets 0 and 4, and stores them shifted into 20.12 form.
        /// </summary>
        private static void Aim(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            slot.Word(0x38, -2138);
            slot.Word(0x3c, 0);
            slot.Word(0x40, 3494);
            long pair = 0x8009a674 + map.Arrival * 8;
            slot.Word(0x50, map.Program.Half(pair) << 12);
            slot.Word(0x54, map.Program.Half(pair + 4) << 12);
        }

        private static void Line(WorldMapCutscene map, WorldMapTaskSlot slot, int ahead, bool height)
        {
            // Places the point 13952 direction-steps behind the focus, moved forward by ahead.
            // With ahead 0, X is Focus[0] + 29829376 and Z is Focus[2] - 48748288.
            slot.Word(0x28, map.Focus[0] - slot.Word(0x38) * 13952 + slot.Word(0x38) * ahead);
            if (height) slot.Word(0x2c, map.Focus[1]);
            slot.Word(0x30, map.Focus[2] - slot.Word(0x40) * 13952 + slot.Word(0x40) * ahead);
        }

        private static void Hide(WorldMapCutscene map)
        {
            map.Instances[3].Hidden = 1;
            map.Instances[2].Hidden = 1;
            map.Instances[1].Hidden = 1;
        }

        /// <summary>
        /// Parents instances 2 and 3 to instance 1 and shows instance 1 with zero rotation. Zero
        /// angles give an identity matrix, and Turned marks it as set. Then it aims and places the
        /// lander at the start of its line, at focus height.
        /// </summary>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            map.Instances[2].Parent = 1;
            map.Instances[3].Parent = 1;
            map.Instances[1].Packets.Beam(3);
            map.Instances[2].Packets.Beam(3);
            map.Instances[3].Packets.Beam(1);
            WorldMapLandmarkInstance lander = map.Instances[1];
            lander.Hidden = 0;
            lander.RotationX = lander.RotationY = lander.RotationZ = 0;
            BattlingMath.RotMatrixYXZ(0, 0, 0, ref lander.Rotation);
            lander.Turned = true;
            slot.Phase = 0;
            Aim(map, slot);
            Line(map, slot, 0, true);
            return 1;
        }
    }
}
