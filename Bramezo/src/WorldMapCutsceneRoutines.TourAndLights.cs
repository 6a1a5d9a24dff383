/*
 * Runs several world-map cutscene tasks. Each task is a shared singleton whose Init and Update
 * receive the cutscene map and one task slot. Update usually reacts to a nonzero slot.Message by
 * clearing it and choosing a slot.Phase, then advances that phase's state every frame; the state
 * is kept as words at fixed byte offsets in the slot. Tuning numbers are read from map.Program
 * through Imm, Lui, Unsigned and Pair, after an Expect call that carries the routine's label.
 * Camera tasks drive map.Pitch, Yaw, Distance and Position and finish with shared helpers such as
 * LookIfAngles and Tremble. Light tasks move landmark instances, set their rotation matrices and
 * tint them.
 */
using System;
using Bramezo.Battling;

namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    public sealed partial class RisingCamera : IWorldMapTask
    {
        public static readonly RisingCamera Instance = new RisingCamera();

        /// <summary>
        /// Messages 1 to 3 pick phases 1 to 3. Phase 1 eases the distance, pitch and yaw toward
        /// moving targets. Phase 3 lowers word 124 to a floor of 4096 and then drops back to phase
        /// 0. Phase 2 and phase 0 only fall through to LookIfAngles and Tremble. Always returns 1.
        /// </summary>
        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program = map.Program;
            // Expect receives this routine's label and its address/value pairs before any value is
            // read from the program below.
            Expect(
                program,
                "rising camera update",
                new (long, uint)[]
                {
                    (2148009576L, 2785148960u),
                    (2148009588L, 2759983104u),
                    (2148009604L, 2753740090u),
                    (2148009612L, 2753609020u),
                    (2148009616L, 2919432272u),
                    (2148009632L, 2919366744u),
                    (2148009636L, 2919366740u),
                    (2148009652L, 2888029168u),
                    (2148009660L, 2919366752u),
                    (2148009668L, 2919366748u),
                    (2148009700L, 2919366780u),
                    (2148009756L, 201481158u),
                    (2148009832L, 6428714u),
                    (2148009848L, 2919366736u),
                    (2148009876L, 135491u),
                    (2148009888L, 2887963632u),
                    (2148009908L, 4395050u),
                    (2148009920L, 2919432276u),
                    (2148009944L, 135427u),
                    (2148009952L, 2919366744u),
                    (2148009964L, 2753740088u),
                    (2148009984L, 6428714u),
                    (2148010000L, 2919366748u),
                    (2148010024L, 135491u),
                    (2148010032L, 2919366752u),
                    (2148010044L, 2753740090u),
                    (2148010068L, 2919366780u),
                    (2148010072L, 675418112u),
                    (2148010084L, 2919366780u),
                    (2148010088L, 2785017888u),
                    (2148010092L, 201391758u)
                });
            switch (slot.Message)
            {
                // Word 80 and Distance start from the same Lui value, so the first distance gap in
                // phase 1 is zero. Roll is forced to 0.
                case 1:
                    slot.Phase = 1;
                    slot.Message = 0;
                    map.Pitch = (short)Imm(program,2148009580);
                    map.Yaw = (short)Imm(program,2148009592);
                    map.Roll = 0;
                    slot.Word(80,Lui(program,2148009596));
                    // Pitch and yaw are kept shifted left 12 bits, giving 12 fractional bits. For
                    // example, a pitch of 100 is stored as 409600, and shifting right by 12
                    // returns 100. Words 84/88 hold the pitch target and current value; words
                    // 92/96 hold the yaw target and current value.
                    slot.Word(88,map.Pitch<<12);
                    slot.Word(84,map.Pitch<<12);
                    map.Distance = Lui(program,2148009596);
                    slot.Word(96,map.Yaw<<12);
                    slot.Word(92,map.Yaw<<12);
                    break;
                case 2:
                    slot.Phase = 2;
                    slot.Message = 0;
                    // Phase 2 has no per-frame branch here, so word 124 keeps this value until
                    // another message arrives.
                    slot.Word(124,Unsigned(program,2148009684,13));
                    break;
                case 3:
                    slot.Phase = 3;
                    slot.Message = 0;
                    slot.Word(124,Lui(program,2148009692));
                    break;
            }

            LookIfAngles(map);

            if (slot.Phase == 1)
            {
                // The same step is added to the distance target (word 80) and, further down, to
                // the yaw target (word 92) every frame.
                int goal = Lui(program,2148009824);
                slot.Word(80,slot.Word(80)+goal);
                // When word 80 has come down to or below the combined limit, it is replaced by a
                // third program value. The test is limit >= word, so landing exactly on the limit
                // also triggers the replacement.
                if ((Lui(program,2148009812)|Unsigned(program,2148009816,13))
                    >= slot.Word(80))
                    slot.Word(80,Lui(program,2148009844));
                // Distance closes 1/32 of the gap each frame; a gap of 3200 moves it by 100.
                // Because the shift is arithmetic, positive gaps under 32 give a step of 0 and
                // stall, while negative gaps keep stepping by at least -1.
                int gap=slot.Word(80)-map.Distance;
                if (gap!=0)
                    map.Distance+=gap>>5;

                // The pitch target moves by an Imm step and is clamped from below at a Lui floor.
                slot.Word(84,slot.Word(84)+Imm(program,2148009900));
                if (slot.Word(84)<Lui(program,2148009896))
                    slot.Word(84,Lui(program,2148009896));
                gap=slot.Word(84)-slot.Word(88);
                if (gap!=0)
                {
                    // The current pitch closes 1/16 of the gap; a gap of 8192 adds 512. Pitch
                    // takes only the integer part above the 12 fractional bits.
                    slot.Word(88,slot.Word(88)+(gap>>4));
                    map.Pitch=(short)(slot.Word(88)>>12);
                }

                // The yaw target follows the same step-and-reset rule as the distance target, but
                // it has its own limit and reset values and eases at 1/32.
                slot.Word(92,slot.Word(92)+goal);
                if ((Lui(program,2148009968)|Unsigned(program,2148009976,13))
                    >= slot.Word(92))
                    slot.Word(92,Lui(program,2148009996));
                gap=slot.Word(92)-slot.Word(96);
                if (gap!=0)
                {
                    slot.Word(96,slot.Word(96)+(gap>>5));
                    map.Yaw=(short)(slot.Word(96)>>12);
                }
            }
            else if (slot.Phase == 3)
            {
                // Word 124 changes by an Imm step each frame. The first time it drops below 4096
                // it is pinned to 4096 and the phase returns to 0, which stops further changes.
                slot.Word(124,slot.Word(124)+Imm(program,2148010064));
                if (slot.Word(124) < 4096)
                {
                    slot.Word(124, 4096);
                    slot.Phase = 0;
                }
            }
            // Tremble runs on every frame whatever the phase, after the phase updates have been
            // applied.
            Tremble(map,slot);
            return 1;
        }
    }

    public sealed class Burst : IWorldMapTask
    {
        /// <summary>
        /// Burst declares no fields, so this single instance can serve every slot; all per-run
        /// state lives in the slot.
        /// </summary>
        public static readonly Burst Instance = new Burst();

        /// <summary>
        /// Copies the three Focus coordinates into slot words 40, 44 and 48 (each coordinate four
        /// bytes apart), then returns 1.
        /// </summary>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Expect(
                map.Program,
                "burst init",
                new (long, uint)[]
                {
                    (2148010264L, 2892103720u),
                    (2148010280L, 2892103724u),
                    (2148010296L, 2892103728u)
                });
            for (int word=0;word<3;word++)
                slot.Word(40+word*4,map.Focus[word]);
            return 1;
        }

        /// <summary>
        /// Acts only on message 1; every other message is left untouched and nothing is emitted.
        /// The message is cleared before emitting, so the burst fires once per message. Units is
        /// computed once and shared by all three Emit calls, which differ only in the program value
        /// passed first.
        /// </summary>
        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program=map.Program;
            Expect(
                program,
                "burst update",
                new (long, uint)[]
                {
                    (2148010340L, 341966877u),
                    (2148010356L, 2764046340u),
                    (2148010412L, 201466968u),
                    (2148010432L, 201466968u),
                    (2148010452L, 201466968u)
                });
            if (slot.Message != 1)
                return 1;

            slot.Message = 0;
            (short, short, short) units=Units(slot);
            Emit(map,Imm(program,2148010344),units);
            Emit(map,Imm(program,2148010420),units);
            Emit(map,Imm(program,2148010440),units);
            return 1;
        }

    }

    public sealed class Halo : IWorldMapTask
    {
        public static readonly Halo Instance = new Halo();

        /// <summary>
        /// Words 40/44/48 hold the halo position in 12-bit fixed point: X and Z come from Focus,
        /// and Y from a program value. Word 80 is the left scale and starts at 0; word 84 is the
        /// right scale, read from the program; word 88 is the tint level. Both instances get Glow,
        /// and Init returns 3.
        /// </summary>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program=map.Program;
            Expect(
                program,
                "halo init",
                new (long, uint)[]
                {
                    (2148010580L, 2890072104u),
                    (2148010592L, 2890072108u),
                    (2148010608L, 2890072148u),
                    (2148010616L, 2889875536u),
                    (2148010620L, 2890072152u),
                    (2148010624L, 2890203184u),
                    (2148010640L, 201451547u),
                    (2148010660L, 201451547u),
                    (2148010668L, 604110851u)
                });
            slot.Word(40,map.Focus[0]);
            slot.Word(44,Lui(program,2148010584));
            slot.Word(84,Imm(program,2148010604));
            slot.Word(80,0);
            slot.Word(88,Imm(program,2148010612));
            slot.Word(48,map.Focus[2]);
            map.Instances[0].Packets.Glow();
            map.Instances[1].Packets.Glow();
            return 3;
        }

        /// <summary>
        /// Each frame places instances 0 and 1 at the slot position and scales their base matrices.
        /// The X and Z scales grow while Y stays fixed at 4096. The tint fades by 4 per frame, and
        /// the method returns 3 on the frame the tint level goes negative, otherwise 1.
        /// </summary>
        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            WorldMapProgram program=map.Program;
            Expect(
                program,
                "halo update",
                new (long, uint)[]
                {
                    (2148010744L, 341966850u),
                    (2148010752L, 2785017860u),
                    (2148010768L, 2921463900u),
                    (2148010772L, 2921463816u),
                    (2148010820L, 616997248u),
                    (2148010904L, 2921463840u),
                    (2148011012L, 201402227u),
                    (2148011028L, 201402227u),
                    (2148011044L, 608305536u),
                    (2148011076L, 608305536u),
                    (2148011040L, 604209151u),
                    (2148011208L, 608370684u),
                    (2148011228L, 2919235672u),
                    (2148011232L, 604110851u)
                });
            // Message 1 is only acknowledged; it triggers no action here.
            if (slot.Message == 1)
                slot.Message = 0;

            foreach (int slotIndex in new[]{0,1})
            {
                WorldMapLandmarkInstance landmark=map.Instances[slotIndex];
                // Positions are stored with 12 fractional bits, so the shift by 12 gives whole
                // units; both instances share one position.
                landmark.X=slot.Word(40)>>12;
                landmark.Y=slot.Word(44)>>12;
                landmark.Z=slot.Word(48)>>12;
                landmark.Moved=true;
            }

            BattlingMatrix leftMatrix=map.BaseMatrix();
            BattlingMath.ScaleMatrix(
                ref leftMatrix, slot.Word(80), 4096, slot.Word(80));
            BattlingMatrix rightMatrix=map.BaseMatrix();
            BattlingMath.ScaleMatrix(
                ref rightMatrix, slot.Word(84), 4096, slot.Word(84));
            map.Instances[0].Rotation=leftMatrix;
            map.Instances[0].Turned=true;
            map.Instances[1].Rotation=rightMatrix;
            map.Instances[1].Turned=true;
            // The sum is computed in int, so it cannot overflow before the cap. Starting from 0,
            // the scale reaches 32640 after 85 frames and is held at 32767 from the next frame on.
            slot.Word(80,Math.Min(slot.Word(80)+384,short.MaxValue));
            slot.Word(84,Math.Min(slot.Word(84)+384,short.MaxValue));

            // The tint uses the level before this frame's decrement, so the last tinted value is
            // still zero or above.
            foreach (int slotIndex in new[]{0,1})
                map.Instances[slotIndex].Packets.Tint(
                    map.DrawBuffer,40,slot.Word(88),slot.Word(88),slot.Word(88));
            // Starting from 10, the frames tint 10, 6 and 2. On the third frame the level becomes
            // -2, is reset to 0, and the method returns 3.
            slot.Word(88,slot.Word(88)-4);
            if (slot.Word(88)>=0)
                return 1;

            slot.Word(88,0);
            return 3;
        }
    }

    public sealed class TourCamera : IWorldMapTask
    {
        public static readonly TourCamera Instance=new TourCamera();

        /// <summary>
        /// Starts the tour camera at rest on the focus: Target, Position and slot words 40–48 all
        /// copy Focus. Word 92 and Distance share one Lui value. Words 56/60/64 hold saved copies
        /// of words 80/84/88, and message 1 in Update restores from them. Because Yaw and Roll are
        /// 0, words 84, 60, 88 and 64 start at 0.
        /// </summary>
        public short Init(WorldMapCutscene map,WorldMapTaskSlot slot)
        {
            WorldMapProgram program=map.Program;
            Expect(
                program,
                "tour camera init",
                new (long, uint)[]
                {
                    (2148018176L, 2892103804u),
                    (2148018192L, 2887958056u),
                    (2148018200L, 2887963996u),
                    (2148018204L, 2892103720u),
                    (2148018280L, 2892300380u),
                    (2148018288L, 2753740088u),
                    (2148018312L, 2892103760u),
                    (2148018316L, 2892103736u),
                    (2148018332L, 2887831876u),
                    (2148018340L, 2888160240u),
                    (2148018372L, 2887958028u),
                    (2148018392L, 2892234816u)
                });
            slot.Word(124,Imm(program,2148018168));
            for (int coordinate=0;coordinate<3;coordinate++)
            {
                map.Target[coordinate]=map.Focus[coordinate];
                map.Position[coordinate]=map.Focus[coordinate];
                slot.Word(40+coordinate*4,map.Focus[coordinate]);
            }
            slot.Phase=0;
            slot.Message=0;
            slot.Word(92,Lui(program,2148018244));
            map.Pitch=(short)Imm(program,2148018268);
            map.Yaw=0;
            map.Roll=0;
            slot.Word(80,Lui(program,2148018292));
            slot.Word(56,slot.Word(80));
            map.DrawForm=0;
            map.Distance=Lui(program,2148018244);
            slot.Word(84,map.Yaw<<12);
            slot.Word(60,map.Yaw<<12);
            map.CentreY=Imm(program,2148018364);
            slot.Word(88,map.Roll<<12);
            slot.Word(64,map.Roll<<12);
            return 1;
        }

        /// <summary>
        /// First applies at most one message, which sets a phase and sometimes a new view or camera
        /// cut. Then it advances the current phase's targets with Approach. Finally it always runs
        /// Ease, EaseDistance, Follow and Tremble in that order. Returns 1 on every path.
        /// </summary>
        public short Update(WorldMapCutscene map,WorldMapTaskSlot slot)
        {
            WorldMapProgram program=map.Program;
            // This local Lui binds program and hides the class-level Lui inside this method; Pair
            // fixes the last argument to 13.
            int Lui(long address) => WorldMapCutsceneRoutines.Lui(program, address);
            int Pair(long upper, long lower) => WorldMapCutsceneRoutines.Pair(program, upper, lower, 13);
            // Clears the message before setting the phase, so a message is handled only once.
            void SetPhase(int phase)
            {
                slot.Message=0;
                slot.Phase=(short)phase;
            }
            // Distance and the fourth value go through Lui, while pitch and yaw go through Imm;
            // all four are passed to SetView.
            void View(long distance,long pitch,long yaw,long pitchWord)
                => SetView(map, slot, Lui(distance),
                    Imm(program, pitch), Imm(program, yaw), Lui(pitchWord));
            // Always moves Position at once. Only when place is true are slot words 40/44/48 also
            // overwritten with the same point.
            void Cut(int x,int y,int z,bool place)
            {
                map.Position[0]=x;
                map.Position[1]=y;
                map.Position[2]=z;
                if (place)
                {
                    slot.Word(40,x);
                    slot.Word(44,y);
                    slot.Word(48,z);
                }
            }
            // Moves one slot word toward target by at most step using Approach, stores the result
            // back and returns it.
            int A(int offset,int target,int step)
            {
                int value=Approach(slot.Word(offset),target,step);
                slot.Word(offset,value);
                return value;
            }

            ExpectDirecting(program);
            Expect(
                program,
                "tour camera update",
                new (long, uint)[]
                {
                    (2148018452L, 744620044u),
                    (2148018476L, 2351039516u),
                    (2148019412L, 201481158u),
                    (2148019428L, 744620044u),
                    (2148019448L, 2351039564u),
                    (2148019884L, 201448297u),
                    (2148019896L, 201448405u),
                    (2148019908L, 201448426u),
                    (2148019916L, 201391758u),
                    (2148019872L, 201477333u),
                    (2148018696L, 2888160604u),
                    (2148018704L, 2888095072u),
                    (2148018712L, 2888029540u),
                    (2148018876L, 2888160604u),
                    (2148018880L, 2921660456u),
                    (2148019312L, 2888160604u),
                    (2148019316L, 2921660456u),
                    (2148019324L, 2888226144u),
                    (2148019328L, 2921725996u),
                    (2148019336L, 2888029540u),
                    (2148019344L, 2921529392u),
                    (2148019352L, 2787115012u),
                    (2148019356L, 2787246112u)
                });
            Table(program, "tour camera message", 2147943452L, new uint[]
            {
                2148018492u, 2148018532u, 2148018648u, 2148018656u, 2148018724u,
                2148018732u, 2148018900u, 2148018908u, 2148019004u, 2148019012u,
                2148019172u, 2148019348u
            });
            Table(program, "tour camera phase", 2147943500L, new uint[]
            {
                2148019880u, 2148019464u, 2148019496u, 2148019548u, 2148019612u,
                2148019880u, 2148019652u, 2148019880u, 2148019668u, 2148019880u,
                2148019880u, 2148019716u
            });

            switch (slot.Message)
            {
                // Restores words 80/84/88 from the copies saved at Init, undoing any earlier
                // approaches.
                case 1:
                    SetPhase(1);
                    slot.Word(80,slot.Word(56));
                    slot.Word(84,slot.Word(60));
                    slot.Word(88,slot.Word(64));
                    break;
                case 2:
                    SetPhase(0);
                    View(2148018532,2148018536,2148018560,2148018572);
                    break;
                // Odd messages 3, 5, 7, 9 and 12 only switch to a phase read from the program;
                // even messages from 4 on pick a fixed phase and also reposition the camera.
                case 3:
                    SetPhase(Imm(program,2148018652));
                    break;
                case 4:
                    SetPhase(3);
                    Cut(Pair(2148018656,2148018660), Pair(2148018664,2148018668),
                        Pair(2148018672,2148018676), false);
                    break;
                case 5:
                    SetPhase(Imm(program,2148018728));
                    break;
                // Besides the view and the cut, message 6 reloads word 124 from the program.
                case 6:
                    SetPhase(5);
                    slot.Word(124,Imm(program,2148018748));
                    View(2148018752,2148018760,2148018780,2148018792);
                    Cut(Pair(2148018732,2148018736), Lui(2148018868),
                        Pair(2148018820,2148018844), true);
                    break;
                case 7:
                    SetPhase(Imm(program,2148018904));
                    break;
                case 8:
                    SetPhase(7);
                    View(2148018928,2148018936,2148018956,2148018968);
                    Cut(Pair(2148018908,2148018912), Pair(2148018916,2148018920),
                        Pair(2148019000,2148019284), true);
                    break;
                case 9:
                    SetPhase(Imm(program,2148019008));
                    break;
                case 10:
                    SetPhase(9);
                    View(2148019024,2148019032,2148019052,2148019064);
                    Cut(Pair(2148019012,2148019016), Lui(2148019140),
                        Pair(2148019092,2148019116), true);
                    break;
                case 11:
                    SetPhase(10);
                    View(2148019192,2148019200,2148019220,2148019232);
                    Cut(Pair(2148019172,2148019176), Pair(2148019180,2148019184),
                        Pair(2148019260,2148019284), true);
                    break;
                case 12:
                    SetPhase(Imm(program,2148019348));
                    break;
            }
            LookIfAngles(map);

            // Phases 0, 5, 7, 9 and 10 have no branch here, so only the shared easing calls below
            // act in them.
            switch (slot.Phase)
            {
                case 1:
                    A(80,Lui(2148019464),Imm(program,2148019476));
                    A(84,Lui(2148019480),Lui(2148019492));
                    break;
                case 2:
                    A(80,Lui(2148019496),Lui(2148019508));
                    A(84,Lui(2148019512),Lui(2148019520));
                    A(92,Lui(2148019532),Lui(2148019544));
                    break;
                case 3:
                    A(80,Lui(2148019548),Lui(2148019560));
                    A(84,Lui(2148019564),Lui(2148019572));
                    A(92,Lui(2148019584),Lui(2148019592));
                    break;
                case 4:
                    // Word 124 grows until it strictly exceeds the limit. It is then pinned to the
                    // limit and the phase returns to 0, so reaching the limit exactly does not end
                    // the phase.
                    slot.Word(124,slot.Word(124)+Imm(program,2148019620));
                    if (Unsigned(program, 2148019616, 13) < slot.Word(124))
                    {
                        slot.Word(124, Unsigned(program, 2148019616, 13));
                        slot.Phase = 0;
                    }
                    break;
                case 6:
                    A(84,Lui(2148019652),Imm(program,2148019664));
                    break;
                case 8:
                    A(80,Lui(2148019668),Imm(program,2148019680));
                    A(84,Lui(2148019684),Unsigned(program,2148019692,13));
                    break;
                case 11:
                    A(80,Lui(2148019716),Imm(program,2148019728));
                    A(84,Lui(2148019732),Imm(program,2148019740));
                    A(92,Lui(2148019752),Imm(program,2148019760));
                    // Phase 11 also moves each Position axis toward a fixed point with its own
                    // step, then calls WrapGoal.
                    map.Position[0]=Approach(
                        map.Position[0],Pair(2148019772,2148019776),
                        Imm(program,2148019800));
                    map.Position[1]=Approach(
                        map.Position[1],Pair(2148019804,2148019808),
                        Imm(program,2148019820));
                    map.Position[2]=Approach(
                        map.Position[2],Pair(2148019832,2148019836),
                        Imm(program,2148019860));
                    WrapGoal(map);
                    break;
            }

            Ease(map, slot);
            EaseDistance(map, slot);
            Follow(map, slot);
            Tremble(map, slot);
            return 1;
        }
    }

    public sealed class Lights : IWorldMapTask
    {
        public static readonly Lights Instance=new Lights();

        /// <summary>
        /// The slot's index in the map, taken from SlotOf; both Init and Update use it to choose
        /// the landmark.
        /// </summary>
        private static int Index(WorldMapCutscene map,WorldMapTaskSlot slot)
            => SlotOf(map, slot);

        public short Init(WorldMapCutscene map,WorldMapTaskSlot slot)
        {
            Expect(
                map.Program,
                "lights init",
                new (long, uint)[]
                {
                    (2148020788L, 608311704u),
                    (2148020812L, 201460802u),
                    (2148020824L, 604110849u),
                    (2148020816L, 604438531u)
                });
            // Lights landmark instance 78 plus the slot index; Update arrives at the same instance
            // through another calculation.
            map.Instances[78 + Index(map, slot)].Packets.Light(3);
            return 1;
        }

        public short Update(WorldMapCutscene map,WorldMapTaskSlot slot)
        {
            WorldMapProgram program=map.Program;
            Expect(
                program,
                "lights update",
                new (long, uint)[]
                {
                    (2148020840L, 612761597u),
                    (2148020900L, 608311956u),
                    (2148020912L, 746717189u),
                    (2148020932L, 2351039612u),
                    (2148021368L, 201460697u),
                    (2148020984L, 2216995516u),
                    (2148021120L, 2216995656u),
                    (2148021268L, 2216995796u),
                    (2148021220L, 2785017860u),
                    (2148021228L, 2785017888u),
                    (2148020152L, 2923626500u),
                    (2148020156L, 809664511u),
                    (2148020168L, 201391660u),
                    (2148020196L, 201391566u),
                    (2148020208L, 201402227u),
                    (2148020232L, 2925658144u),
                    (2148020320L, 679608576u),
                    (2148020328L, 679608384u),
                    (2148020340L, 604176639u),
                    (2148020348L, 604176448u),
                    (2148020376L, 677511424u),
                    (2148020384L, 677511296u),
                    (2148020404L, 604176512u),
                    (2148020436L, 608305160u),
                    (2148020440L, 809635839u)
                });
            Table(program, "lights message", 2147943548L, new uint[]
            {
                2148021360u, 2148020948u, 2148021084u, 2148021220u, 2148021232u
            });

            // Since 6804 / 84 = 81, landmark = 81 + record = 78 + index, the same instance Init
            // lit. For example, index 3 gives record 0 and landmark 81.
            int record=Index(map,slot)-3;
            int landmark=(6804+record*84)/84;
            WorldMapLandmarkInstance instance=map.Instances[landmark];

            // Each record is 28 bytes, or 14 halfwords. Halfwords 0–2 give the landmark X, Y and
            // Z, and halfwords 3–13 fill slot words 80 through 120. For example, record 2 starts
            // 56 bytes into the table.
            void Take(long table)
            {
                slot.Phase=1;
                slot.Message=0;
                long first=table+record*28;
                instance.X=program.Half(first);
                instance.Y=program.Half(first+2L);
                instance.Z=program.Half(first+4L);
                instance.Moved=true;
                for (int field=3;field<14;field++)
                    slot.Word(80+(field-3)*4,(int)program.Half(first+field*2));
            }

            // Messages 1, 2 and 4 load the same record layout from three different tables. Message
            // 3 stops the animation but keeps the last position and colours, and the tint is still
            // applied every frame.
            switch (slot.Message)
            {
                case 1:
                    Take(2148117180L);
                    break;
                case 2:
                    Take(2148117320L);
                    break;
                case 3:
                    slot.Message=0;
                    slot.Phase=0;
                    break;
                case 4:
                    Take(2148117460L);
                    break;
            }

            if (slot.Phase==1)
            {
                // The matrix is rotated by word 104 about the second axis, then scaled: X by the
                // low 15 bits of word 112, Y by 4096, and Z by six times the sine of word 108.
                BattlingMatrix matrix = new BattlingMatrix();
                BattlingMath.RotMatrix(0, (short)slot.Word(104), 0, ref matrix);
                BattlingMath.ScaleMatrix(
                    ref matrix, slot.Word(112) & 0x7FFF, 4096,
                    BattlingMath.Sin(slot.Word(108)) * 6);
                instance.Rotation=matrix;
                instance.Turned=true;

                // Words 80 and 84 are stepped by words 92 and 96. Each bounces between its limits:
                // on crossing a limit it is pinned there and its step changes sign. For example,
                // 250 plus 10 gives 260, which is pinned to 255, and the step becomes -10.
                slot.Word(80,slot.Word(80)+slot.Word(92));
                slot.Word(84,slot.Word(84)+slot.Word(96));
                int wrapped=slot.Word(80);
                if (wrapped >= 256)
                {
                    slot.Word(80, 255);
                    slot.Word(92, -slot.Word(92));
                }
                else if (wrapped < 64)
                {
                    slot.Word(80, 64);
                    slot.Word(92, -slot.Word(92));
                }
                int colour=slot.Word(84);
                if (colour >= 256)
                {
                    slot.Word(84, 255);
                    slot.Word(96, -slot.Word(96));
                }
                else if (colour < 128)
                {
                    slot.Word(84, 128);
                    slot.Word(96, -slot.Word(96));
                }
                // The mask keeps word 108 in 0–4095. Advancing by 8 per frame gives a full cycle
                // every 512 frames.
                slot.Word(108, (slot.Word(108) + 8) & 0x0FFF);
                // Word 112 grows by word 116 with no mask; only the 0x7FFF mask applied when it is
                // used limits the scale.
                slot.Word(112, slot.Word(112) + slot.Word(116));
            }
            // Word 88 is set only by Take, so the third tint component stays at its loaded value.
            instance.Packets.Tint(
                map.DrawBuffer,32,slot.Word(80),slot.Word(84),slot.Word(88));
            return 1;
        }
    }

    public sealed class WindowRestart : IWorldMapTask
    {
        public static readonly WindowRestart Instance=new WindowRestart();

        public short Init(WorldMapCutscene map,WorldMapTaskSlot slot)
        {
            Expect(
                map.Program,
                "window restart init",
                new (long, uint)[]
                {
                    (2148021456L, 65011720u),
                    (2148021460L, 604110849u)
                });
            return 1;
        }

        /// <summary>
        /// Acts only on message 1: it clears the message and calls StartWindow once. Any other
        /// nonzero message is left in place.
        /// </summary>
        public short Update(WorldMapCutscene map,WorldMapTaskSlot slot)
        {
            WorldMapProgram program=map.Program;
            Expect(
                program,
                "window restart",
                new (long, uint)[]
                {
                    (2148021496L, 341966868u),
                    (2148021504L, 2759852036u),
                    (2148021524L, 201482073u),
                    (2148021536L, 612681132u),
                    (2148021540L, 201481968u)
                });
            if (slot.Message!=1)
                return 1;
            slot.Message=0;
            StartWindow(map);
            return 1;
        }
    }

    public sealed partial class ColumnCamera : IWorldMapTask
    {
        /// <summary>
        /// Sets up like TourCamera.Init: word 124 comes from the program, and Target, Position and
        /// words 40–48 all start at Focus, with phase and message cleared. Unlike TourCamera.Init,
        /// distance, pitch, yaw and the pitch word are applied through SetView rather than written
        /// directly. Returns 1.
        /// </summary>
        public short Init(WorldMapCutscene map,WorldMapTaskSlot slot)
        {
            WorldMapProgram program=map.Program;
            Expect(
                program,
                "column camera init",
                new (long, uint)[]
                {
                    (2148022560L, 2892103804u),
                    (2148022576L, 2887958056u),
                    (2148022584L, 2887963996u),
                    (2148022588L, 2892103720u),
                    (2148022664L, 2892300380u),
                    (2148022672L, 2753740088u),
                    (2148022684L, 2753740090u),
                    (2148022700L, 2892103760u),
                    (2148022704L, 2892103736u),
                    (2148022720L, 2887831876u),
                    (2148022728L, 2888160240u),
                    (2148022760L, 2887958028u),
                    (2148022780L, 2892234816u)
                });
            slot.Word(124,Imm(program,2148022552));
            for (int coordinate=0;coordinate<3;coordinate++)
            {
                map.Target[coordinate]=map.Focus[coordinate];
                map.Position[coordinate]=map.Focus[coordinate];
                slot.Word(40+coordinate*4,map.Focus[coordinate]);
            }
            slot.Phase=0;
            slot.Message=0;
            SetView(
                map,
                slot,
                Lui(program,2148022628),
                Imm(program,2148022652),
                Imm(program,2148022676),
                Lui(program,2148022688));
            map.DrawForm=0;
            map.CentreY=Imm(program,2148022752);
            return 1;
        }
    }
}
