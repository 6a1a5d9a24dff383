/*
 * Runs four world-map cutscene tasks and one Director helper, and reads nearly every constant from
 * the loaded program instead of writing it inline. Each Update or Init first passes the code words
 * it depends on to Expect or Table, then reads its numbers from those same addresses. The quaking
 * camera takes messages that set a phase, steps the phase each frame, and then jitters the camera
 * by random draws. The rings, stream and track flight keep their state in slot words between
 * calls, so each Update builds on the words that its Init or an earlier message wrote. The
 * Director's Take walks two halfword tables by an index kept in a slot word.
 */
using System.IO;
using Bramezo.Battling;

namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    /// <summary>
    /// <c>8007ae74</c>: the quaking camera. Messages set the phase, the quake and the camera
    /// fields; each frame then shakes the eye and the target by a random draw.
    /// </summary>
    public sealed partial class QuakeCamera : IWorldMapTask
    {
        /// <summary>
        /// The task holds no fields, so one shared instance serves every slot; all run state lives
        /// in the slot and the map.
        /// </summary>
        public static readonly QuakeCamera Instance = new();

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;

            // Shorthand for the signed reads that supply the phase numbers, angles and limits
            // below.
            int B(long address) => Signed(program, address, 9);

            // Joins two reads into one 32-bit constant: the first gives the high half, shifted up
            // 16, and the second is ORed into the low half. For example, 0x0012 and 0x3400 give
            // 0x00123400.
            int Upper(long lui, long ori)
            {
                return (Unsigned(program, lui, 15) << 16) | Unsigned(program, ori, 13);
            }

            // Word 80 is the quake in 1/4096 units. For a non-negative random value the result
            // runs from -(quake>>13) to magnitude-1-(quake>>13). For example, quake 0x3000 gives
            // magnitude 3 and offset 1, so the draws are -1, 0 or 1. A quake under 0x1000 gives
            // magnitude 0, and the method throws instead of taking a modulo by zero.
            int Draw()
            {
                int quake = slot.Word(80);
                int magnitude = quake >> 12;
                if (magnitude == 0)
                    throw new InvalidOperationException(
                        $"8007b104: the quaking camera divides by a quake below 0x1000 (the retail division traps).");
                return map.NextRandom() % magnitude - (quake >> 13);
            }

            // Checks the code words that the reads below come from, before any constant is taken
            // from them.
            Expect(program, "quaking camera update", new[]
            {
                (2147986932L, 2516713476u), (2147986952L, 744620039u), (2147986976L, 2351102964u),
                (2147987004L, 2785148960u), (2147987012L, 2785017860u), (2147987020L, 2919366736u),
                (2147987032L, 2887963632u), (2147987052L, 2753740088u), (2147987064L, 2753740090u),
                (2147987072L, 2753609020u), (2147987096L, 2355348916u), (2147987108L, 2887963632u),
                (2147987120L, 2753740088u), (2147987132L, 2753740090u), (2147987140L, 2753609020u),
                (2147987148L, 2887831876u), (2147987156L, 2888023600u), (2147987204L, 2353186220u),
                (2147987212L, 4395041u), (2147987216L, 2919366744u), (2147987224L, 2353186228u),
                (2147987236L, 2888028484u), (2147987240L, 4460577u), (2147987248L, 2919366748u),
                (2147987272L, 744620038u), (2147987292L, 2351102996u), (2147987316L, 608305664u),
                (2147987324L, 6426666u), (2147987352L, 610532864u), (2147987356L, 4395050u),
                (2147987388L, 608370432u), (2147987396L, 675418112u), (2147987432L, 617004592u),
                (2147987444L, 4460577u), (2147987448L, 6428714u), (2147987460L, 2785017888u),
                (2147987488L, 135939u), (2147987492L, 2759983104u), (2147987512L, 2753609036u),
                (2147987520L, 2753609032u), (2147987532L, 2753805642u), (2147987540L, 610533312u),
                (2147987548L, 2753805634u), (2147987556L, 135939u), (2147987564L, 2753740100u),
                (2147987568L, 201481361u), (2147987592L, 201481244u), (2147987624L, 608305156u),
                (2147987640L, 675415553u), (2147987652L, 2785017888u), (2147987688L, 201481158u),
                (2147987696L, 201391758u), (2147987712L, 269059u), (2147987716L, 4390938u),
                (2147987756L, 6160u), (2147987760L, 271171u), (2147987764L, 6559779u),
                (2147987768L, 201391758u), (2147987788L, 4390938u), (2147987828L, 16400u),
                (2147987876L, 2770534400u), (2147987884L, 2753871176u), (2147987888L, 17121315u),
                (2147987932L, 2753805634u), (2147987940L, 2753871178u),
            });
            // Seven targets, one for each of messages 1 to 7 handled below.
            Table(program, "quaking camera message", 2147941364L, new uint[]
            {
                2147986992u, 2147987000u, 2147987024u, 2147987084u, 2147987168u, 2147987176u, 2147987252u,
            });
            // Six targets, one for each of phases 0 to 5 handled below.
            Table(program, "quaking camera", 2147941396L, new uint[]
            {
                2147987656u, 2147987308u, 2147987344u, 2147987380u, 2147987416u, 2147987608u,
            });

            // Each handled message is set back to 0, so it acts only once. A message outside 1 to
            // 7 is left in place and changes nothing.
            switch (slot.Message)
            {
                case 1:
                    slot.Message = 0;
                    slot.Phase = (short)B(2147986996L);
                    break;
                // Seeds the quake word from a constant's high half, so the following phase ramps
                // from that value.
                case 2:
                    slot.Phase = (short)B(2147987000L);
                    slot.Message = 0;
                    slot.Word(80, Unsigned(program, 2147987008L, 15) << 16);
                    break;
                // Sets the camera distance and angles directly and leaves the phase at 0, so only
                // the shake acts until another message arrives.
                case 3:
                    map.Distance = Unsigned(program, 2147987024L, 15) << 16;
                    slot.Message = 0;
                    slot.Phase = 0;
                    map.Pitch = (short)B(2147987036L);
                    map.Yaw = (short)B(2147987056L);
                    map.Roll = 0;
                    break;
                // Besides the camera values, this copies the focus z into the target z, which
                // phase 4 then advances step by step.
                case 4:
                    slot.Message = 0;
                    slot.Phase = 0;
                    map.Distance = Unsigned(program, 2147987100L, 15) << 16;
                    map.Pitch = (short)B(2147987112L);
                    map.Yaw = (short)B(2147987124L);
                    map.Roll = 0;
                    map.DrawForm = 0;
                    map.Target[2] = map.Focus[2];
                    break;
                case 5:
                    slot.Message = 0;
                    slot.Phase = (short)B(2147987172L);
                    break;
                // Stores the focus x and z plus two built offsets in words 88 and 92. Phase 4
                // measures the camera from these two words.
                case 6:
                    slot.Message = 0;
                    slot.Phase = (short)B(2147987188L);
                    slot.Word(88, map.Focus[0] + Upper(2147987176L, 2147987180L));
                    map.DrawForm = B(2147987228L);
                    slot.Word(92, map.Focus[2] + Upper(2147987184L, 2147987208L));
                    break;
                case 7:
                    slot.Message = 0;
                    slot.Phase = (short)B(2147987252L);
                    break;
            }

            // Phases 0 to 3 and 5 rebuild the view through Look after their step. Phase 4 builds
            // it itself through LookAt and Angles, and an unknown phase leaves the view alone.
            bool lookRebuilt = true;
            switch (slot.Phase)
            {
                // Raises the quake by 512 each frame until it passes the release value, then
                // clamps it and returns to phase 0. For example, release 0x2000 and quake 0x1F00
                // give 0x2100, which is clamped to 0x2000.
                case 1:
                {
                    int release = Unsigned(program, 2147987312L, 13);
                    slot.Word(80, slot.Word(80) + 512);
                    if (release >= slot.Word(80))
                        break;
                    slot.Word(80, release);
                    slot.Phase = 0;
                    break;
                }
                // Lowers the quake by 512 each frame until it reaches or falls below a signed
                // limit, then sets it to a constant and returns to phase 0.
                case 2:
                    slot.Word(80, slot.Word(80) - 512);
                    if (B(2147987348L) < slot.Word(80))
                        break;
                    slot.Word(80, Unsigned(program, 2147987368L, 13));
                    slot.Phase = 0;
                    break;
                // Lowers the quake by 256 each frame while it stays at 4096 or more. 4096 is the
                // least value whose magnitude (4096>>12 = 1) Draw can divide by. Once the quake
                // falls below that, it is replaced by a constant.
                case 3:
                    slot.Word(80, slot.Word(80) - 256);
                    if (slot.Word(80) >= 4096)
                        break;
                    slot.Word(80, B(2147987404L));
                    slot.Phase = 0;
                    break;
                // Pushes the target z forward each frame and drops to phase 0 once it passes a
                // limit. The camera fields are then set from words 88 and 92 and the target,
                // shifted right by 12 into whole units.
                case 4:
                    lookRebuilt = false;
                    map.Target[2] += Upper(2147987416L, 2147987420L);
                    if (Upper(2147987424L, 2147987440L) < map.Target[2])
                        slot.Phase = 0;
                    map.Camera[0] = (short)((slot.Word(88) - map.Target[0]) >> 12);
                    map.Camera[6] = 0;
                    map.Camera[4] = 0;
                    map.Camera[5] = (short)(map.Target[1] >> 12);
                    map.Camera[1] = (short)((map.Target[1] >> 12) + B(2147987540L));
                    map.Camera[2] = (short)((map.Target[2] - slot.Word(92)) >> 12);
                    map.LookAt();
                    map.Angles();
                    break;
                // Turns the yaw 4 per frame and stops once it reaches 1537. For example, a yaw of
                // 1500 takes 10 frames.
                case 5:
                    map.Yaw += 4;
                    if (map.Yaw < 1537)
                        break;
                    slot.Phase = 0;
                    break;
                case 0:
                    break;
                default:
                    lookRebuilt = false;
                    break;
            }

            if (lookRebuilt)
                map.Look();

            // The shake runs after every phase, phase 0 included. The quake word therefore has to
            // be at least 0x1000 on every frame, or Draw throws. The same x goes into fields 0 and
            // 4 and the same y into 1 and 5, so both points move together.
            int x = Draw();
            int y = Draw();
            map.Camera[0] += (short)x;
            map.Camera[4] += (short)x;
            map.Camera[1] += (short)y;
            map.Camera[5] += (short)y;
            return 1;
        }
    }

    /// <summary>
    /// The castle's two planetary rings. Init glows the two landmarks and parks the twins;
    /// Update moves both rings to the focus and spins them apart.
    /// </summary>
    public sealed class Rings : IWorldMapTask
    {
        /// <summary>
        /// The two rings run the same logic. Second reads a copy of the routine placed 1028 bytes
        /// after First's.
        /// </summary>
        public static readonly Rings First = new(0);
        public static readonly Rings Second = new(1028);

        /// <summary>
        /// Added to every code address, so each instance reads its own copy.
        /// </summary>
        private readonly long _delta;
        /// <summary>
        /// Base compares every word from InitBase up to but not including UpdateEnd, stepping 4
        /// bytes.
        /// </summary>
        private const long InitBase = 0x8007b200L;
        private const long UpdateEnd = 0x8007b604L;

        private Rings(long delta)
        {
            _delta = delta;
        }

        /// <summary>
        /// The instance base the copy's code points at, after every instruction of the copy has
        /// been checked against the original: the stores into the instances and the bank-two
        /// stores may differ by the base only.
        /// </summary>
        private int Base(WorldMapProgram program)
        {
            // The instance offset read from the copy must be a multiple of 84. The next word must
            // match a fixed pattern carrying value+72 in its low bits.
            int value = Unsigned(program, 2147988028L + _delta, 9);
            if (value % 84 != 0 || (int)program.Code(2147988032L + _delta) != (0x24700000 | (value + 72)))
                throw new InvalidDataException(
                    $"Unverified ring instances at {2147988028L + _delta:x8}.");
            (long Address, int Index, int Twin)[] twins =
            {
                (2147988432, 1, 0), (2147988436, 0, 0), (2147988452, 1, 12), (2147988456, 0, 12),
                (2147988464, 1, 8), (2147988468, 0, 8), (2147988488, 1, 16), (2147988492, 0, 16),
                (2147988852, 0, 32), (2147988916, 1, 32),
            };
            // The two words that carry the offset itself are skipped. Each other word of the copy
            // must either match the first copy or differ in one of the two allowed ways below.
            for (long address = InitBase; address < UpdateEnd; address += 4)
            {
                uint original = program.Code(address);
                uint loaded = program.Code(address + _delta);
                long bare = address;
                bool positions = bare is 2147988028L or 2147988032L;
                if (!positions)
                {
                    // A listed store may differ only in its low 16 bits, which must equal value +
                    // Index*84 + Twin. For example, value 168, index 1 and twin 12 give 264.
                    int store = Array.FindIndex(twins, entry => entry.Address == address);
                    if (store >= 0)
                    {
                        uint expected = (original & ~0xffffu) | (uint)(value + twins[store].Index * 84 + twins[store].Twin);
                        if (loaded != expected)
                            throw new InvalidDataException(
                                $"Unverified ring store {address + _delta:x8}: {loaded:x8}, expected {expected:x8}.");
                    }
                    else if (loaded != original)
                    {
                        // Any other difference is allowed only for an opcode 0x29 or 0x2b word
                        // with register field 18 and the same upper half, whose low half is larger
                        // by value-336. For example, value 420 needs the low half to be 84 larger.
                        uint opDisplacement = original >> 26;
                        bool display = opDisplacement is 0x29 or 0x2b
                            && ((original >> 21) & 31) == 18
                            && (loaded & 0xffff0000u) == (original & 0xffff0000u)
                            && (int)((loaded & 0xffff) - (original & 0xffff)) == value - 336;
                        if (!display)
                            throw new InvalidDataException(
                                $"The ring copy differs at {address + _delta:x8}: {loaded:x8}, the original {original:x8}.");
                    }
                }
            }
            // Turns the byte offset into an instance index. For example, 168 gives 2.
            return value / 84;
        }

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "ring init", new[]
            {
                (2147988060L, 201451547u),
                (2147988088L, 2927624276u), (2147988092L, 2927624272u),
                (2147988184L, 201402227u),
                (2147988208L, 2921463840u),
                (2147988276L, 2921529464u),
                (2147988320L, 604110851u),
                (2147988328L, 2787311700u), (2147988332L, 2787311616u),
                (2147988076L, 35659809u),
            });
            // base_ and base_+1 are the two glowing landmarks, and base_+2 and base_+3 are the
            // twins parked below.
            int base_ = Base(program);
            // Both words start at 0, so the twins' matrix is scaled by 0 on the first and third
            // axes and by 4096 on the second.
            slot.Word(84, 0);
            slot.Word(80, 0);
            BattlingMatrix scaled = map.BaseMatrix();
            BattlingMath.ScaleMatrix(ref scaled, slot.Word(80), 4096, slot.Word(80));
            map.Instances[base_].Packets.Glow();
            map.Instances[base_ + 1].Packets.Glow();
            foreach (int index in new[] { base_ + 2, base_ + 3 })
            {
                var twin = map.Instances[index];
                twin.Rotation = scaled;
                twin.Turned = true;
                twin.Hidden = 1;
            }
            // Returns 3, as Stream and TrackFlight do from Init.
            return 3;
        }

        /// <summary>
        /// Both rings follow the focus and derive their spin from the slot's two words, the
        /// second starting once the first has passed 2048.
        /// </summary>
        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "ring update", new[]
            {
                (2147988428L, 2764046340u),
                (2147988444L, 2353186220u),
                (2147988448L, 604241856u),
                (2147988476L, 2353186228u),
                (2147988504L, 608305536u),
                (2147988512L, 675416065u),
                (2147988532L, 608305536u),
                (2147988548L, 675446529u),
                (2147988556L, 604143360u),
                (2147988572L, 675446529u),
                (2147988584L, 604143360u),
                (2147988808L, 201402227u),
                (2147988828L, 201402227u),
                (2147988964L, 604110849u),
            });
            int base_ = Base(program);
            WorldMapLandmarkInstance first = map.Instances[base_], second = map.Instances[base_ + 1];
            // Any nonzero message shows both rings and is then cleared.
            if (slot.Message != 0)
            {
                slot.Message = 0;
                second.Hidden = 0;
                first.Hidden = 0;
            }

            // Both rings sit at the focus x and z in whole units (>>12), at a fixed height read
            // from the program.
            int y = Signed(program, 2147988448L, 9);
            foreach (WorldMapLandmarkInstance body in new[] { second, first })
            {
                body.X = map.Focus[0] >> 12;
                body.Y = y;
                body.Z = map.Focus[2] >> 12;
                body.Moved = true;
            }

            // Word 80 grows 384 per frame. Word 84 starts growing only once word 80 reaches 2049.
            // Starting from 0, word 80 reaches 2304 on the sixth frame, and word 84 gets its first
            // 384 in that same frame.
            slot.Word(80, slot.Word(80) + 384);
            if (slot.Word(80) >= 2049)
                slot.Word(84, slot.Word(84) + 384);

            // Both words stop at 32512. Word 80 gets there on its 85th frame, since 85 × 384 =
            // 32640 is clamped.
            if (slot.Word(80) >= 32513)
                slot.Word(80, 32512);
            if (slot.Word(84) >= 32513)
                slot.Word(84, 32512);

            // Each ring is scaled by its own word on the first and third axes, so the second ring
            // trails the first.
            BattlingMatrix scaled = map.BaseMatrix();
            BattlingMath.ScaleMatrix(ref scaled, slot.Word(80), 4096, slot.Word(80));
            BattlingMatrix twinScaled = map.BaseMatrix();
            BattlingMath.ScaleMatrix(ref twinScaled, slot.Word(84), 4096, slot.Word(84));
            first.Rotation = scaled;
            first.Turned = true;
            second.Rotation = twinScaled;
            second.Turned = true;
            return 1;
        }
    }

    /// <summary>
    /// Counts frames on a moving place, feeds the emitter each frame, then stops it and ends.
    /// </summary>
    public sealed class Stream : IWorldMapTask
    {
        public static readonly Stream Instance = new();

        /// <summary>
        /// Only checks two words and returns 3. The run itself is set up by message 1 in Update.
        /// </summary>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Expect(map.Program, "stream init", new[]
            {
                (2147990024L, 65011720u),
                (2147990028L, 604110851u),
            });
            return 3;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "stream update", new[]
            {
                (2147990068L, 340787215u),
                (2147990076L, 2764046340u),
                (2147990080L, 2764177442u),
                (2147990096L, 2898395176u),
                (2147990112L, 2898395180u),
                (2147990128L, 2898395184u),
                (2147990152L, 406847519u),
                (2147990156L, 1006895103u),
                (2147990160L, 878930480u),
                (2147990164L, 1006960642u),
                (2147990168L, 883290416u),
                (2147990264L, 201466968u),
                (2147990332L, 201467186u),
                (2147990340L, 605028355u),
            });
            // Message 1 starts a run: it sets the frame count from the program and copies the
            // three focus components into words 40, 44 and 48.
            if (slot.Message == 1)
            {
                slot.Message = 0;
                slot.Frames = (short)Signed(program, 2147990072L, 9);
                for (int i = 0; i < 3; i++)
                    slot.Word(40 + i * 4, map.Focus[i]);
            }
            // The count drops before the test. A count of N therefore gives N-1 emitting frames
            // and then one ending frame; for example, 5 emits on four frames.
            slot.Frames--;
            if (slot.Frames > 0)
            {
                // Only x (word 40) and z (word 48) drift, each by a 32-bit step built from two
                // reads. Word 44 keeps its value.
                slot.Word(40, slot.Word(40) + (Unsigned(program, 2147990156L, 15) << 16 | Unsigned(program, 2147990160L, 13)));
                slot.Word(48, slot.Word(48) + (Unsigned(program, 2147990164L, 15) << 16 | Unsigned(program, 2147990168L, 13)));
                var position = WorldMapCutsceneRoutines.Units(slot);
                // The low part is added as a signed value rather than ORed, and the three
                // halfwords at row, row+2 and row+4 are passed along with the address.
                long row = (uint)((Unsigned(program, 2147990244L, 15) << 16) + Signed(program, 2147990248L, 9));
                map.Call(EmitterStart, new int[]
                {
                    Signed(program, 2147990176L, 9), 1,
                    position.Item1, position.Item2, position.Item3,
                    (int)row, program.Half(row), program.Half(row + 2), program.Half(row + 4),
                });
                return 1;
            }
            // When the count runs out, it is reset from the program and words 40 to 52 take four
            // focus entries. The emitter is then stopped, and the method returns 3.
            slot.Frames = (short)Signed(program, 2147990280L, 9);
            for (int i = 0; i < 4; i++)
                slot.Word(40 + i * 4, map.Focus[i]);
            map.Call(EmitterStop, new int[] { Signed(program, 2147990336L, 9) });
            return 3;
        }
    }

    /// <summary>
    /// Flies the camera-track landmark along its spline, turns it along the heading and feeds
    /// the emitter while it is high enough.
    /// </summary>
    public sealed class TrackFlight : IWorldMapTask
    {
        public static readonly TrackFlight Instance = new();

        /// <summary>
        /// Passed as the sixth emitter argument, in the place where Stream passes its row address.
        /// </summary>
        private const int AngleRecord = 528482472;

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "track flight init", new[]
            {
                (2147990380L, 8225u),
                (2147990388L, 201462317u),
                (2147990396L, 8225u),
                (2147990400L, 201462317u),
                (2147990408L, 8225u),
                (2147990412L, 201462317u),
                (2147990456L, 2889875536u),
                (2147990460L, 2890072148u),
                (2147990464L, 2890072152u),
                (2147990468L, 2764046360u),
                (2147990472L, 2764046362u),
                (2147990476L, 201402955u),
                (2147990480L, 2764046364u),
                (2147990484L, 604110851u),
            });
            // Each of the three instance indexes is read from the word 4 bytes after a checked
            // word, and that instance's Parent is cleared.
            foreach (long instance in new[] { 2147990388L, 2147990400L, 2147990412L })
                map.Instances[Signed(program, instance + 4, 9)].Parent = 0;
            // Word 80 is the place on the track (4096 per segment), word 84 a turn angle and word
            // 88 the step per frame. The turn angle and the step both start at the read speed.
            int speed = Signed(program, 2147990424L, 9);
            slot.Word(80, 0);
            slot.Word(84, speed);
            slot.Word(88, speed);
            var track = map.Instances[0];
            track.RotationX = track.RotationY = track.RotationZ = 0;
            BattlingMath.RotMatrixYXZ(0, 0, 0, ref track.Rotation);
            track.Turned = true;
            return 3;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            Expect(program, "track flight update", new[]
            {
                (2147990576L, 137987u), (2147990580L, 744620041u), (2147990604L, 2351103020u),
                (2147990632L, 4460577u), (2147990636L, 610467844u), (2147990668L, 610533368u),
                (2147990676L, 677576832u), (2147990688L, 604110976u), (2147990704L, 608305156u),
                (2147990732L, 610467848u), (2147990740L, 677576961u), (2147990752L, 604111104u),
                (2147990768L, 608370672u), (2147990780L, 605487107u), (2147990792L, 640787600u),
                (2147990808L, 2225274902u), (2147990812L, 604176383u), (2147990832L, 201447958u),
                (2147990852L, 612630656u), (2147990876L, 201447958u), (2147990892L, 2256666626u),
                (2147990900L, 2929852424u), (2147990916L, 2929852428u), (2147990932L, 2929852432u),
                (2147990992L, 135203u), (2147990996L, 201401183u), (2147991012L, 201403595u),
                (2147991016L, 2793406624u), (2147991028L, 809635839u), (2147991048L, 201402955u),
                (2147991052L, 2793537700u), (2147991068L, 604172288u), (2147991080L, 201402171u),
                (2147991100L, 201402656u), (2147991116L, 201401183u), (2147991132L, 201402656u),
                (2147991144L, 201401183u), (2147991196L, 2793537776u), (2147991208L, 2793865462u),
                (2147991220L, 2794062076u), (2147991228L, 201402939u), (2147991244L, 201481244u),
                (2147991260L, 675479425u), (2147991272L, 604241938u), (2147991308L, 135203u),
                (2147991316L, 201466968u),
            });
            Table(program, "track flight", 2147941420L, new uint[]
            {
                2147990620u, 2147990620u, 2147990652u, 2147990652u, 2147990652u,
                2147990716u, 2147990716u, 2147990716u, 2147990780u,
            });

            short factor = 1;
            // The segment picks the motion. Segments 0 and 1 advance and turn +4. Segments 2 to 4
            // also slow the step by 8, down to 128. Segments 5 to 7 speed it up by 8, capped at
            // 256 (250 gives 258, which becomes 256), and turn -16. Segment 8 stops moving and
            // makes the method return 3. Any other segment only returns 1.
            switch (slot.Word(80) >> 12)
            {
                case 0:
                case 1:
                    slot.Word(80, slot.Word(80) + slot.Word(88));
                    slot.Word(84, slot.Word(84) + 4);
                    break;
                case 2:
                case 3:
                case 4:
                    slot.Word(80, slot.Word(80) + slot.Word(88));
                    slot.Word(88, slot.Word(88) - 8);
                    if (slot.Word(88) < 128)
                        slot.Word(88, 128);
                    slot.Word(84, slot.Word(84) + 4);
                    break;
                case 5:
                case 6:
                case 7:
                    slot.Word(80, slot.Word(80) + slot.Word(88));
                    slot.Word(88, slot.Word(88) + 8);
                    if (slot.Word(88) >= 257)
                        slot.Word(88, 256);
                    slot.Word(84, slot.Word(84) - 16);
                    break;
                case 8:
                    factor = 3;
                    break;
            }

            int place = slot.Word(80);
            // Records are read 8 bytes apart. A halfword of -1 at offset 22 of the place's record
            // marks the end of the track, and the method throws there.
            if (program.Half(2148115600L + (place >> 12) * 8 + 22) == -1)
                throw new NotSupportedException(
                    $"Track flight: the track ends at place {place:x} (8007bd20 would keep a stale scratch place).");
            // Sampling 128 past the place gives a heading from the difference of the two points.
            var point = SplineAt(program, 2148115600L, place);
            var ahead = SplineAt(program, 2148115600L, place + 128);
            var body = map.Instances[0];
            body.X = point.X >> 16;
            body.Y = point.Y >> 16;
            body.Z = point.Z >> 16;
            body.Moved = true;
            // The forward vector is built with z negated and normalized. The heading's atan2 is
            // masked into 0 to 4095.
            BattlingMath.Normalize((ahead.X - point.X) >> 12, (ahead.Y - point.Y) >> 12, -((ahead.Z - point.Z) >> 12), out var forward);
            var forwardVector = new BattlingVector(forward.X, forward.Y, forward.Z);
            short bankAngle = (short)(program.Yggdrasil.Arctangent.Atan2(forwardVector.X, forwardVector.Z) & 4095);
            var halfAngles = new BattlingMatrix();
            // Rotating a straight-down vector by the heading and the turn word tips the up
            // direction. Two cross products then give right and a fresh down, each normalized, so
            // the three rows form a basis.
            BattlingMath.RotMatrixYXZ(0, bankAngle, (short)slot.Word(84), ref halfAngles);
            var down = BattlingMath.ApplyShort(in halfAngles, 0, -4096, 0, false);
            var halfRight = BattlingMath.OuterProduct12(in forwardVector, in down);
            BattlingMath.Normalize(halfRight.X, halfRight.Y, halfRight.Z, out var right);
            var rightVector = new BattlingVector(right.X, right.Y, right.Z);
            var halfDown = BattlingMath.OuterProduct12(in forwardVector, in rightVector);
            BattlingMath.Normalize(halfDown.X, halfDown.Y, halfDown.Z, out var down2);
            var matrix = new BattlingMatrix
            {
                M00 = right.X,
                M01 = right.Y,
                M02 = right.Z,
                M10 = down2.X,
                M11 = down2.Y,
                M12 = down2.Z,
                M20 = (short)forwardVector.X,
                M21 = (short)forwardVector.Y,
                M22 = (short)forwardVector.Z,
            };
            // Only the nine rotation elements are copied from the transpose, so the body's other
            // Rotation fields keep their values.
            BattlingMath.Transpose(in matrix, out var rotation);
            body.Rotation.M00 = rotation.M00;
            body.Rotation.M01 = rotation.M01;
            body.Rotation.M02 = rotation.M02;
            body.Rotation.M10 = rotation.M10;
            body.Rotation.M11 = rotation.M11;
            body.Rotation.M12 = rotation.M12;
            body.Rotation.M20 = rotation.M20;
            body.Rotation.M21 = rotation.M21;
            body.Rotation.M22 = rotation.M22;
            body.Turned = true;

            // The angles come from the untransposed matrix. When they can't be found because the
            // heading is vertical, the method throws.
            if (!map.AnglesOf(in matrix, out short checkX, out short checkY, out short checkZ))
                throw new NotSupportedException(
                    $"Track flight: the heading is vertical (80097070 would keep the scratch angles of the frame before).");

            // Below the read height no emitter is started, but the factor is still returned.
            if (body.Y < Signed(program, 2147991260L, 10))
                return factor;
            // The angles are passed with z negated.
            map.Call(EmitterStart, new int[]
            {
                Signed(program, 2147991272L, 9), 1,
                (short)body.X, (short)body.Y, (short)body.Z,
                AngleRecord,
                checkX, checkY, (short)-checkZ,
            });
            return factor;
        }
    }

    public sealed partial class Director : IWorldMapTask
    {
        /// <summary>
        /// Takes the next phase and frame count from the two shipped tables and advances the
        /// slot's index.
        /// </summary>
        private static void Take(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            // Word 80 indexes two halfword tables, the second starting 16 bytes after the first.
            // For example, index 2 reads 2148115676 and 2148115692, then word 80 becomes 3.
            int parameter = slot.Word(80);
            slot.Phase = map.Program.Half(2148115672L + parameter * 2);
            slot.Frames = map.Program.Half(2148115688L + parameter * 2);
            slot.Word(80, parameter + 1);
        }
    }
}
