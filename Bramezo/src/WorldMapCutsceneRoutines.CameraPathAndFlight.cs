/*
 * Runs world-map cutscene tasks one frame at a time. Path moves the camera along a spline using a
 * fixed-point time word in the task slot, and runs a seven-phase script that changes the speed of
 * that time, starts effects and finally disables the map. Flight and Descent both clear the Parent
 * of thirteen landmark instances and seed the slot through the shared InitFocusSlot. Each Flight
 * update then advances the slot's position words, copies them to landmark 0 and map.Target, and
 * turns parts. ShakingCamera sets the camera distance and angles, then steps a timed script that
 * adds random jitter to the camera and ends with the map disabled.
 */
using Bramezo.Battling;

namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    /// <summary>Camera path follower.</summary>
    public sealed partial class Path : IWorldMapTask
    {
        /// <summary>Shared instance.</summary>
        public static readonly Path Instance = new();

        /// <summary>Moves the camera along the spline and runs the phase script.</summary>
        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "camera path update",
                (0x80077E90, 0x248A43F0),
                (0x80077EA4, 0x84830016),
                (0x80077EA8, 0x2402FFFF),
                (0x80077F40, 0x0C01DA16),
                (0x80077F6C, 0x2402F000),
                (0x80077F98, 0x00021023),
                (0x80077FC0, 0x0C025C91),
                (0x80077FD8, 0x0C025C1C),
                (0x80077FFC, 0x8C22FB40),
                (0x80078248, 0x000210C3),
                (0x80078254, 0x24050087),
                (0x80078268, 0x0C00E8B9));
            // Word 0x50 is the path time, with 12 fractional bits, and its integer part picks the
            // spline point. For example, a time of 0x3800 gives data 3, so the point record sits
            // at 0x8009A3F0 + 24, eight bytes per point.
            int time = slot.Word(0x50);
            int data = time >> 0xC;
            slot.Word(0x54, data);
            long point = 0x8009A3F0 + data * 8;
            // When this halfword of the current point is -1, the camera keeps last frame's
            // position, but LookAt and Angles below still run.
            if (program.Half(point + 0x16) != -1)
            {
                // SplineAt gets the table base and the full fixed-point time, so the fraction
                // below data also shapes the result. Each component is then shifted right 16 to
                // get the short camera coordinate, and Z is negated.
                BattlingVector location = SplineAt(program, 0x8009A3F0, time);
                // Zeroing Camera[4] and Camera[6] here also makes the sound distance at the end of
                // Update a distance from the XZ origin.
                map.Camera[6] = 0;
                map.Camera[4] = 0;
                map.Up[2] = 0;
                map.Up[0] = 0;
                map.Up[1] = Signed(program, 0x80077F6C, 9);
                map.Camera[0] = (short)(location.X >> 0x10);
                map.Camera[2] = (short)-(short)(location.Z >> 0x10);
                map.Camera[1] = (short)(location.Y >> 0x10);
                // Camera[5] follows the target's height, with Target's 12 fractional bits dropped.
                map.Camera[5] = (short)(map.Target[1] >> 0xC);
            }
            map.LookAt();
            map.Angles();
            // Word 0x58 is the speed added to the path time after this switch. Each phase either
            // changes that speed until it crosses a limit, or waits until the time passes a
            // threshold.
            switch (slot.Phase)
            {
            case 0:
                slot.Word(0x58, slot.Word(0x58) + Signed(program, 0x80078014, 9));
                // Frames is decremented before the test against below zero, so a count of n lasts
                // n+1 updates. With Frames = 2 it goes 1, 0, -1, and the switch happens on the
                // third update.
                slot.Frames--;
                if (slot.Frames < 0)
                {
                    slot.Word(0x58, Signed(program, 0x8007803C, 9));
                    slot.Phase++;
                    // The emitter is placed relative to the current target, using integer target X
                    // and Z plus offsets from the program.
                    map.Call(EmitterStart,
                        Signed(program, 0x8007802C, 9),
                        1,
                        (short)((map.Target[0] >> 0xC) + Signed(program, 0x80078068, 9)),
                        Signed(program, 0x80078054, 9),
                        (short)((map.Target[2] >> 0xC) + Signed(program, 0x80078070, 9)),
                        0);
                }
                break;
            case 1:
                // Phases 1, 3 and 5 only wait for the path time to pass a threshold. The speed set
                // by the previous phase keeps advancing the time meanwhile.
                if (slot.Word(0x50) >= Signed(program, 0x80078090, 10))
                {
                    slot.Phase++;
                }
                break;
            case 2:
                slot.Word(0x58, slot.Word(0x58) + Signed(program, 0x800780B0, 9));
                if (slot.Word(0x58) < Signed(program, 0x800780B8, 10))
                {
                    slot.Word(0x58, Signed(program, 0x800780C0, 9));
                    slot.Phase++;
                }
                break;
            case 3:
                if (Signed(program, 0x800780D4, 9) < slot.Word(0x50))
                {
                    slot.Phase++;
                }
                break;
            case 4:
                slot.Word(0x58, slot.Word(0x58) + Signed(program, 0x800780F8, 9));
                if (slot.Word(0x58) < Signed(program, 0x80078100, 10))
                {
                    slot.Word(0x58, Signed(program, 0x80078108, 9));
                    slot.Phase++;
                }
                break;
            case 5:
                if (Unsigned(program, 0x80078124, 13) < slot.Word(0x50))
                {
                    map.Call(SoundFade, Unsigned(program, 0x80078150, 13), 0, Signed(program, 0x80078144, 9));
                    map.Message(0, Signed(program, 0x8007815C, 9));
                    map.FadeBlend = Signed(program, 0x80078164, 9);
                    map.FadeStep = Signed(program, 0x80078170, 9);
                    slot.Frames = (short)Signed(program, 0x8007817C, 9);
                    // The speed becomes zero, so the camera position stays fixed through phase 6
                    // while the fade runs.
                    slot.Word(0x58, 0);
                    slot.Phase++;
                }
                break;
            case 6:
                slot.Frames--;
                // Unlike phase 0, this test uses <= 0, so Frames = n ends the task on the nth
                // update.
                if (slot.Frames <= 0)
                {
                    map.Enabled = 0;
                    map.ExitCode = 0;
                }
                break;
            }
            // The time advances after the phase script, so a speed set this frame already moves
            // the time this frame. The spline point chosen at the top still used the old time.
            slot.Word(0x50, slot.Word(0x50) + slot.Word(0x58));
            // The volume is updated only before the final phase, so it stops changing once the
            // fade starts. It is a base value minus the XZ distance divided by 8.
            if (slot.Phase < 6)
            {
                int distance = WorldMapSeaObjects.DistanceXZ(
                    map.Camera[4] << 0xC,
                    map.Camera[6] << 0xC,
                    map.Camera[0] << 0xC,
                    map.Camera[2] << 0xC) >> 3;
                map.Call(SoundVolume,
                    Unsigned(program, 0x8007826C, 13),
                    Signed(program, 0x80078254, 9) - distance);
            }
            return 1;
        }
    }

    /// <summary>Flight routine that carries landmark 0 with the focus.</summary>
    public sealed class Flight : IWorldMapTask
    {
        /// <summary>Shared instance.</summary>
        public static readonly Flight Instance = new();

        /// <summary>
        /// Each entry pairs a program address with a destination and source part index, and is
        /// handed to TurnParts. The destinations cover 1 to 13 once each, and the sources are 0 to
        /// 3.
        /// </summary>
        private static readonly (uint Copy, int Destination, int Source)[] Copies =
        {
            (0x800785CC, 3, 3), (0x80078610, 2, 3), (0x80078650, 1, 3),
            (0x8007869C, 5, 2), (0x800786E0, 4, 2), (0x8007872C, 12, 0),
            (0x80078770, 8, 0), (0x800787B0, 10, 0), (0x800787F0, 6, 0),
            (0x80078840, 13, 1), (0x80078884, 9, 1), (0x800788C4, 11, 1),
            (0x80078904, 7, 1)
        };

        /// <summary>Detaches the 13 landmarks and initializes the focus slot.</summary>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            // Landmark entries are 12 bytes apart, and the instance index is read 4 bytes into
            // each entry. For example, index 2 uses the entry at 0x800782AC and reads its index at
            // 0x800782B0. The first entry's check sits 8 bytes before its entry, the others 4
            // bytes before.
            for (int index = 1; index <= 13; index++)
            {
                long tableAddress = 0x800782A0 + (index - 1) * 12;
                Expect(program, "landmark hanging",
                    (index == 1 ? 0x80078298 : tableAddress - 4, 0x00002021),
                    (tableAddress, 0x0C02122D));
                map.Instances[Signed(program, tableAddress + 4, 9)].Parent = 0;
            }
            Expect(program, "flight init",
                (0x80078350, 0x24C6C5AC),
                (0x80078348, 0xA4400020),
                (0x8007837C, 0xAC430054),
                (0x80078384, 0xAC430058),
                (0x8007838C, 0xAC43005C),
                (0x80078394, 0xAC430060),
                (0x8007839C, 0xAC400050),
                (0x800783A0, 0xAC430064),
                (0x800783A8, 0x24C6BE28));
            // The five slot parameters for Flight are read starting from 0x80078378.
            InitFocusSlot(map, slot, 0x80078378);
            return 1;
        }

        /// <summary>
        /// Resets Phase and copies the four Focus words into slot words 0x28 to 0x34. It reads five
        /// values at firstImmediate + 0, 8, 16, 24 and 32 into words 0x54, 0x58, 0x5C, 0x60 and
        /// 0x64, and clears word 0x50. Finally it mirrors words 0x28 to 0x34 into map.Target, so
        /// Target matches the slot before the first update. Flight.Init and Descent.Init both call
        /// it, each with its own starting address.
        /// </summary>
        internal static void InitFocusSlot(WorldMapCutscene map, WorldMapTaskSlot slot, long firstImmediate)
        {
            WorldMapProgram program = map.Program;
            slot.Phase = 0;
            for (int index = 0; index < 4; index++)
            {
                slot.Word(0x28 + index * 4, map.Focus[index]);
            }
            slot.Word(0x54, Signed(program, firstImmediate, 9));
            slot.Word(0x58, Signed(program, firstImmediate + 8, 9));
            slot.Word(0x5C, Signed(program, firstImmediate + 16, 9));
            slot.Word(0x60, Signed(program, firstImmediate + 24, 9));
            slot.Word(0x50, 0);
            slot.Word(0x64, Signed(program, firstImmediate + 32, 9));
            for (int index = 0; index < 4; index++)
            {
                map.Target[index] = slot.Word(0x28 + index * 4);
            }
        }

        /// <summary>Moves the focus and landmark 0, then turns the parts.</summary>
        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "flight update",
                (0x8007840C, 0x2463BBBC),
                (0x80078424, 0x0C024CD5),
                (0x80078478, 0xAC620008),
                (0x8007848C, 0x24A5BE28),
                (0x800784C8, 0x30420FFF),
                (0x8007856C, 0x0C012A4B),
                (0x80078580, 0x0C012A4B),
                (0x80078594, 0x0C012A4B),
                (0x800785A8, 0x0C012A4B));
            // The increment is added to word 0x30, the third position word, which becomes landmark
            // 0's Z below. Window[2] advances by its own amount each frame.
            int tilt = Signed(program, 0x80078410, 9);
            slot.Word(0x30, slot.Word(0x30) + tilt);
            map.Window[2] += Signed(program, 0x80078420, 9);
            // Wrap runs after the Z step and before any copying, so landmark 0 and Target both see
            // its result.
            map.Wrap(slot, 0x28);
            WorldMapLandmarkInstance instance = map.Instances[0];
            // The instance gets integer coordinates with the 12 fractional bits dropped. Moved is
            // set so the change is picked up.
            instance.X = slot.Word(0x28) >> 0xC;
            instance.Y = slot.Word(0x2C) >> 0xC;
            instance.Z = slot.Word(0x30) >> 0xC;
            instance.Moved = true;
            // Target gets the full fixed-point words, not the shifted values given to the
            // instance.
            for (int index = 0; index < 4; index++)
            {
                map.Target[index] = slot.Word(0x28 + index * 4);
            }
            // Parts are turned only after landmark 0 and Target hold this frame's position.
            WorldMapCutsceneRoutines.TurnParts(map, slot, Copies, "flight");
            return 1;
        }
    }

    /// <summary>Camera-shake routine.</summary>
    public sealed class ShakingCamera : IWorldMapTask
    {
        /// <summary>Shared instance.</summary>
        public static readonly ShakingCamera Instance = new();

        /// <inheritdoc/>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "shaking camera init",
                (0x80078E34, 0xAC22BE0C),
                (0x80078E4C, 0xAC22D3F0),
                (0x80078E58, 0xAC20D144),
                (0x80078E60, 0xA4620020),
                (0x80078E78, 0xA422BD38),
                (0x80078E84, 0xA422BD3A),
                (0x80078E90, 0xA420BD3C),
                (0x80078E94, 0xA4620022),
                (0x80078EA0, 0xAC600074),
                (0x80078E68, 0xAC600058),
                (0x80078E6C, 0xAC600054),
                (0x80078E70, 0xAC600050));
            map.CentreY = Signed(program, 0x80078E2C, 9);
            // The distance value is shifted into the upper 16 bits. Phase 17 sets it again the
            // same way.
            map.Distance = Unsigned(program, 0x80078E38, 15) << 0x10;
            map.DrawForm = 0;
            // The starting phase comes from the program rather than zero, so the script can begin
            // at any case below, including 16.
            slot.Phase = (short)Signed(program, 0x80078E50, 9);
            slot.Word(0x58, 0);
            slot.Word(0x54, 0);
            slot.Word(0x50, 0);
            map.Pitch = (short)Signed(program, 0x80078E64, 9);
            map.Yaw = (short)Signed(program, 0x80078E7C, 9);
            map.Roll = 0;
            slot.Frames = (short)Signed(program, 0x80078E88, 9);
            slot.Word(0x74, 0);
            return 1;
        }

        /// <inheritdoc/>
        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "shaking camera update",
                (0x80078ED4, 0x2C620013),
                (0x80078EEC, 0x8C22FB60),
                (0x80079058, 0x3C112AAA),
                (0x8007905C, 0x3631AAAB),
                (0x80079070, 0x0C025BC6),
                (0x80079078, 0x0C00FE8E),
                (0x8007908C, 0x00082043),
                (0x800790A8, 0x0C00FE8E),
                (0x800790D0, 0xA6030000),
                (0x800790DC, 0xA424BD48),
                (0x80079128, 0xA422BD42),
                (0x80079130, 0xA423BD4A),
                (0x800791E4, 0x0C025BC6),
                (0x800791EC, 0x0C00FE8E),
                (0x800791FC, 0x00021083),
                (0x80079214, 0x0C00FE8E),
                (0x80079258, 0xA6020000),
                (0x8007926C, 0xA423BD42),
                (0x8007928C, 0xA422BD48),
                (0x80079294, 0xA423BD4A),
                (0x80079314, 0xAC22CCA4),
                (0x80079320, 0xAC22D3CC),
                (0x80079350, 0xAC20D554),
                (0x80079358, 0xAC20D7CC),
                (0x800793AC, 0xAC22D3CC),
                (0x800793B8, 0xAC30CCA4),
                (0x800793FC, 0xA422BD38),
                (0x80079408, 0xA422BD3A),
                (0x80079410, 0xA420BD3C),
                (0x80079458, 0xAC22CCA4),
                (0x80079464, 0xAC22D3CC),
                (0x8007946C, 0xA6400020),
                (0x80079470, 0xA6420022),
                (0x8007947C, 0x2442FFFC),
                (0x80079480, 0x2C420002),
                (0x800794AC, 0x0C025BC6));
            // The table lists 19 addresses, one per phase from 0 to 18. The switch has cases only
            // for 0 to 7 and 16 to 18, so other phases run only the final Look.
            Table(program, "shaking camera", 0x8006FB60,
                0x80078EFC, 0x80078F7C, 0x80078FBC, 0x80079014, 0x8007903C, 0x800791B8,
                0x800792B4, 0x8007932C, 0x80079474, 0x80079474, 0x80079474, 0x80079474,
                0x80079474, 0x80079474, 0x80079474, 0x80079474, 0x80079364, 0x800793D0,
                0x8007942C);
            void Sound(long ori) => PlaySound(map, ori);
            void Fade(long ori, long frames) =>
                map.Call(SoundFade, Unsigned(program, ori, 13), 0, Signed(program, frames, 9));
            // Adds the same random offset to Camera[0] and Camera[4], and another to Camera[1] and
            // Camera[5], so both camera points shift together. A zero modulus uses value % 12 and
            // a nonzero one uses value % 4, each plus a bias from the program. For example, a
            // random value of 29 gives 5 + bias with modulus 0. C# % keeps the sign of a negative
            // value.
            void Vibration(long modulus, long bias)
            {
                int Coordinate()
                {
                    int value = map.NextRandom();
                    return modulus != 0
                        ? value % 4 + Signed(program, bias, 9)
                        : value % 12 + Signed(program, bias, 9);
                }
                int horizontal = Coordinate();
                int vertical = Coordinate();
                map.Camera[0] += (short)horizontal;
                map.Camera[4] += (short)horizontal;
                map.Camera[1] += (short)vertical;
                map.Camera[5] += (short)vertical;
            }
            // Pre-decrements Frames and returns false once it reaches zero or below. A count of n
            // therefore ends on the nth call, and a count of 1 ends at once.
            bool wait()
            {
                --slot.Frames;
                return slot.Frames > 0;
            }
            // Loads the next phase's frame count from the program and moves to the next phase. The
            // callers do this only when the current count has run out.
            void next(long frames)
            {
                slot.Frames = (short)Signed(program, frames, 9);
                slot.Phase++;
            }

            switch (slot.Phase)
            {
            case 0:
                if (!wait())
                {
                    next(0x80078F20L);
                    map.Message(Signed(program, 0x80078F14L, 9), Signed(program, 0x80078F18L, 9));
                    Sound(0x80078F50L);
                    Sound(0x80078F70L);
                }
                break;
            case 1:
                if (!wait())
                {
                    next(0x80078FA0);
                    map.Message(Signed(program, 0x80078F94L, 9), Signed(program, 0x80078F98L, 9));
                }
                break;
            case 2:
                if (!wait())
                {
                    next(0x80078FE0);
                    map.Message(Signed(program, 0x80078FD4L, 9), Signed(program, 0x80078FD8L, 9));
                    map.Message(Signed(program, 0x80078FF4L, 9), Signed(program, 0x80078FFCL, 9));
                    map.Message(Signed(program, 0x80079000L, 9), Signed(program, 0x80079008L, 9));
                }
                break;
            case 3:
                if (!wait())
                {
                    next(0x8007902C);
                }
                break;
            case 4:
                // Phases 4 and 5 count down without wait, call Look themselves and then jitter.
                // The jitter therefore lands after Look, and the final Look is skipped for these
                // phases.
                --slot.Frames;
                map.Look();
                Vibration(0, 0x800790A4);
                if (slot.Frames <= 0)
                {
                    next(0x80079140);
                    Sound(0x8007916C);
                    Fade(0x8007918C, 0x80079180);
                    Fade(0x800791AC, 0x800791A0);
                }
                break;
            case 5:
                --slot.Frames;
                map.Look();
                Vibration(1, 0x80079210);
                if (slot.Frames <= 0)
                {
                    next(0x800792A4);
                }
                break;
            case 6:
                if (!wait())
                {
                    next(0x800792D8);
                    map.Message(0, Signed(program, 0x800792D0L, 9));
                    Fade(0x80079308, 0x800792FC);
                    map.FadeBlend = Signed(program, 0x8007930C, 9);
                    map.FadeStep = Signed(program, 0x80079318, 9);
                }
                break;
            case 7:
                if (!wait())
                {
                    // Frames is cleared, and disabling the map with exit code 0 ends the cutscene.
                    slot.Frames = 0;
                    map.Enabled = 0;
                    map.ExitCode = 0;
                }
                break;
            case 16:
                // Phase 16 waits until the slot's Message field reads 1, then clears it so the
                // same message isn't handled twice.
                if (slot.Message == 1)
                {
                    Fade(0x80079390, 0x80079370);
                    map.Message(0, Signed(program, 0x8007939C, 9));
                    map.FadeStep = Signed(program, 0x800793A4, 9);
                    map.FadeBlend = 1;
                    slot.Frames = (short)Signed(program, 0x800793B0, 9);
                    slot.Message = 0;
                    slot.Phase++;
                }
                break;
            case 17:
                if (!wait())
                {
                    // Resets distance and angles the same way Init does before the next wait.
                    map.Distance = Unsigned(program, 0x800793E8, 15) << 0x10;
                    map.Pitch = (short)Signed(program, 0x800793F4, 9);
                    map.Yaw = (short)Signed(program, 0x80079400, 9);
                    map.Roll = 0;
                    next(0x80079418);
                }
                break;
            case 18:
                if (!wait())
                {
                    map.Message(0, Signed(program, 0x8007944C, 9));
                    map.FadeBlend = Signed(program, 0x80079450, 9);
                    map.FadeStep = Signed(program, 0x8007945C, 9);
                    // Phases 16 to 18 lead back into phase 0 with a fresh frame count, so the main
                    // sequence 0 to 7 follows.
                    slot.Phase = 0;
                    slot.Frames = (short)Signed(program, 0x80079468, 9);
                }
                break;
            }
            // The unsigned cast makes this false only for phases 4 and 5; phase 3 gives -1, which
            // wraps to a large value. The test uses the phase after the switch. So on the frame
            // phase 3 turns into 4, Look is not called at all, and on the frame phase 5 turns into
            // 6 it is called twice.
            if ((uint)(slot.Phase - 4) > 1)
            {
                map.Look();
            }
            return 1;
        }
    }

    /// <summary>Descent routine.</summary>
    public sealed partial class Descent : IWorldMapTask
    {
        /// <inheritdoc/>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            // This uses the same layout as Flight.Init with a table at 0x800795F8. The first
            // entry's check sits 8 bytes before it, and the rest sit 4 bytes before.
            for (int index = 1; index <= 13; index++)
            {
                long tableAddress = 0x800795F8 + (index - 1) * 12;
                Expect(program, "landmark hanging",
                    (index == 1 ? tableAddress - 8 : tableAddress - 4, 0x00002021),
                    (tableAddress, 0x0C02122D));
                map.Instances[Signed(program, tableAddress + 4, 9)].Parent = 0;
            }
            Expect(program, "descent init",
                (0x800796A0, 0xA4400020),
                (0x800796B8, 0xAC430028),
                (0x800796BC, 0xAC44002C),
                (0x800796C0, 0xAC450030),
                (0x800796CC, 0xAC430034),
                (0x800796D4, 0xAC430054),
                (0x800796DC, 0xAC430058),
                (0x800796E4, 0xAC43005C),
                (0x800796EC, 0xAC430060),
                (0x800796F4, 0xAC400050),
                (0x800796F8, 0xAC430064),
                (0x8007973C, 0xA4620018),
                (0x80079744, 0xA460001A),
                (0x80079748, 0xA462001C),
                (0x80079758, 0x0C00E798),
                (0x8007975C, 0x34840036),
                (0x80079710, 0xACC30000));
            // The focus slot is seeded from values starting at 0x800796D0. Landmark 0's rotation
            // is set afterwards, and the sound starts last.
            Flight.InitFocusSlot(map, slot, 0x800796D0);
            WorldMapLandmarkInstance landmark = map.Instances[0];
            landmark.RotationX = (short)Signed(program, 0x80079738, 9);
            landmark.RotationY = 0;
            landmark.RotationZ = (short)Signed(program, 0x80079740, 9);
            map.Call(SoundStart, Unsigned(program, 0x8007975C, 13));
            return 1;
        }
    }
}
