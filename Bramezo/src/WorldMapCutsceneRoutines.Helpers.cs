/*
 * Helpers for the world-map cutscene engine that read the game program's MIPS code and data and
 * turn them into state on a WorldMapCutscene. Routine walks a routine word by word up to jr $ra
 * while tracking known register values, and it records stores, park-task registrations and every
 * call; Stores, Free and Destination build on it. Before a value is taken from the program,
 * Expect, Signed, Table, Hang and the store checks confirm the instruction there and throw
 * otherwise. The other helpers work on task slot words, where positions and angles carry 12
 * fraction bits: they ease the camera, follow a position, wrap differences across the map and
 * place landmark instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Bramezo.Battling;

namespace Bramezo
{
    public static partial class WorldMapCutsceneRoutines
    {
        static readonly HashSet<(WorldMapProgram program, long address)> Verified = new HashSet<(WorldMapProgram, long)>();
        static readonly HashSet<uint> SoundRoutines =
            new HashSet<uint> { 0x80039E60, 0x8003A2E4, 0x8003A3B8 };

        // the window start: the window centres on the focus and the clock starts again
        public static void StartWindow(WorldMapCutscene map) {
            // The program words are checked before any state changes, so a mismatching program
            // throws and leaves the map untouched.
            Expect(map.Program, "terrain window start",
                   (0x80097c38, 0x3c04007f), (0x80097c3c, 0x3484ffff), (0x80097c4c, 0xac20bbb8), (0x80097c54, 0xac20c5bc),
                   (0x80097c68, 0xac23bbb4), (0x80097c94, 0xac22bbbc));
            // Masking to the low 23 bits keeps the focus's place within one chunk, since a chunk
            // spans 1 << 23 (see WrapDifference). For example, 0x01234567 becomes 0x00234567.
            map.Window[0] = map.Focus[0] & 0x7FFFFF;
            map.Window[1] = 0;
            map.Window[2] = map.Focus[2] & 0x7FFFFF;
            map.Clock = 0;
            Expect(map.Program, "terrain window start wave phase",
                   (0x80097c44, 0x24020400), (0x80097c5c, 0xac22c618));
            // The phase is the sign-extended immediate of the addiu verified just above, so it
            // follows whatever constant the program holds.
            map.WavePhase = Signed(map.Program, 0x80097c44, 9);
            map.Trees?.Keep(map.Focus[0], map.Focus[2]);
        }

        // the field and entry a free scene writes
        public static (int Field, int Entry) Destination(WorldMapCutscene map)
        {
            // Free throws NotSupportedException on any store it does not convert, so this does as
            // well.
            var free = Free(map);
            return (free.Field, free.Entry);
        }

        // the destination a free scene writes: the field, the entry and the camera heading
        // its routine stores. Any other store is a camera path this engine has not been
        // given to perform, and it says so instead of travelling on a half-record.
        public static WorldMapCutsceneExit Free(WorldMapCutscene map)
        {
            // Only the stores matter here; tasks and registrations from the same walk are dropped.
            var stores = Routine(map.Program, map.Routines.Free, map.Arrival).stores;
            int? field = null, entry = null, heading = null;
            // Set from the store at 0x8006F950, which must hold exactly YawValue; if it does not,
            // the check below rejects the routine.
            bool backwards = false;
            foreach (var (address, value) in stores) {
                if (address == 0x8006F94E) field = value;
                else if (address == 0x8006F954) entry = value;
                else if (address == 0x8006F950) backwards = value == YawValue;
                else if (address == 0x8009BBC4) heading = (int?)value;
                else throw new NotSupportedException(
                         $"World-map cutscene free routine {map.Routines.Free:x8} stores at {address:x8}, which the shared free does not convert.");
            }
            // All four pieces must be present; a routine that stores only part of them is refused
            // rather than half applied.
            if (field == null || entry == null || heading == null || !backwards) {
                throw new NotSupportedException(
                        $"World-map cutscene free routine {map.Routines.Free:x8} does not name a field, entry and the camera heading.");
            }
            // The stored heading counts only as zero or non-zero, and the yaw is the map's current
            // yaw cut to 16 bits.
            return new WorldMapCutsceneExit(field.Value, map.Yaw & 0xFFFF, entry.Value, heading.Value != 0);
        }

        private static bool Marker(int value) =>
            value >= YawValue && value < YawValue + 16;

        /// <summary>
        /// A shorter form of Routine for callers that do not need the registration list.
        /// </summary>
        public static (List<(uint Address, int? Value)> stores, List<(uint Routine, uint Turn)> tasks)
            Stores(WorldMapProgram program, uint routine, int arrival = 0)
        { var (stores, tasks, _) = Routine(program, routine, arrival); return (stores, tasks); }

        // One evaluation of a set-up's emitter and music registrations: the stores beside
        // them, the park tasks it runs, and the registrations with the order index each sits
        // at in that store list.
        public static (List<(uint Address, int? Value)> stores, List<(uint Routine, uint Turn)> tasks,
                       List<(uint Routine, int? X, int? Y, int? Z, int Count)> registrations)
            Routine(WorldMapProgram program, uint routine, int arrival)
        {
            // Register values are null while unknown. Register 0 is the hardwired zero register,
            // so it starts known as 0.
            var registers = new int?[32];
            registers[0] = 0;
            var stores = new List<(uint, int?)>();
            var tasks = new List<(uint, uint)>();
            var registrations = new List<(uint, int?, int?, int?, int)>();
            for (long address = routine; ; address += 4)
            {
                var word = program.Code(address);
                if (word == 0x03e00008) break;                                 // jr $ra
                // Opcode 0x03 in the top six bits is jal.
                if (word >> 26 == 0x03)
                {
                    // The delay-slot instruction takes effect before the call, so argument
                    // registers it sets are seen by the checks below.
                    ReadSetUpInstruction(program.Code(address + 4), registers, stores, routine, program, arrival);
                    // Target of a jal: the top four bits of the current address joined to the
                    // 26-bit index shifted left by two. For example, 0x0C02122D gives index
                    // 0x02122D, then 0x848B4, and with 0x80000000 the target is 0x800848B4.
                    var call = (uint)((address & 0xF0000000) | ((word & 0x03FFFFFF) << 2));
                    if (call == RegisterRoutine)
                    {
                        if (registers[4] is not int first || registers[5] is not int turn)
                            throw new InvalidDataException(
                                    $"World-map set-up {routine:x8} registers a task with unknown routines at {address:x8}.");
                        tasks.Add(((uint)first, (uint)turn));
                    }
                    // Every call is logged, not just emitter and music ones. The store count at
                    // that moment records where the call falls among the stores.
                    registrations.Add((call, registers[4], registers[5], registers[6], stores.Count));
                    // everything but the saved registers is dead at a call
                    foreach (var clobbered in new[] { 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 24, 25, 31 })
                        registers[clobbered] = null;
                    if (call == MusicBankLoad) registers[2] = MusicBankHandleValue;
                    else if (call == MusicOpen) registers[2] = MusicHandleValue;
                    // Together with the loop's own step, this moves past both the jal and its
                    // delay slot.
                    address += 4;                                               // past the delay slot
                }
                else
                {
                    ReadSetUpInstruction(word, registers, stores, routine, program, arrival);
                    // This walk is linear and has no branch handling; the size bound stops it from
                    // running on when no jr $ra turns up.
                    if (address - routine > 0x2000)
                        throw new InvalidDataException(
                                $"World-map routine {routine:x8} has no jr $ra within 0x2000 bytes.");
                }
            }
            return (stores, tasks, registrations);
        }

        /// <summary>
        /// Builds the exact jal word for the target and scans the routine linearly until either
        /// that word or jr $ra shows up, whichever comes first.
        /// </summary>
        static bool CallsRoutine(WorldMapProgram program, uint routine, uint target) {
            uint call = (0x03u << 26) | ((target >> 2) & 0x03FFFFFF);
            for (var address = (long)routine; ; address += 4) {
                var word = program.Code(address);
                if (word == call) return true;                                  // jal target
                if (word == 0x03e00008) return false;                           // jr $ra
                if (address - (long)routine > 0x1000)
                    throw new InvalidDataException($"World-map routine {routine:x8} has no jr $ra within 0x1000 bytes.");
            }
        }

        /// <summary>
        /// This form returns quietly for calls that are not emitter calls, so callers may pass any
        /// call through it. For an emitter call it needs the set-up's effects to exist already.
        /// </summary>
        internal static void Emitters(WorldMapCutscene map, uint routine, params int[] a)
        {
            if (routine is not (EmitterStart or EmitterStop or 0x80089514)) return;        // not an emitter call
            Emitters(map.Effects ?? throw new InvalidOperationException(
                     $"Emitter call {routine:x8} before the set-up's 80088f64."), routine, a);
        }

        /// <summary>
        /// Argument layout: a[0] is the group; a[1] flags a translation in a[2..4]; a[5] flags a
        /// rotation in a[6..8]. Emit passes six values with a[5] = 0, so a[6..8] are never read.
        /// </summary>
        internal static void Emitters(WorldMapEffects effects, uint routine, int[] a)
        {
            if (routine is not (EmitterStart or EmitterStop or 0x80089514))
                throw new InvalidOperationException($"{routine:x8} is not an emitter call.");
            if (routine == EmitterStop) {
                // Stop and release only read the group.
                effects.StopGroup(a[0]);
            } else if (routine == 0x80089514) {
                effects.ReleaseGroup(a[0]);
            } else {
                (short X, short Y, short Z, short Pad)? translation = a[1] != 0 ? ((short)a[2], (short)a[3], (short)a[4], (short)0) : null;
                (short X, short Y, short Z)? rotation = a[5] != 0 ? ((short)a[6], (short)a[7], (short)a[8]) : null;
                effects.StartGroup(a[0], translation, rotation);
            }
        }

        /// <summary>
        /// Returns the sign-extended low half of an instruction only after checking that its top
        /// six bits match the expected opcode (0x09 by default).
        /// </summary>
        static int Signed(WorldMapProgram program, long address, uint opcode = 0x09)
        {
            var word = program.Code(address);
            if (word >> 26 != opcode) throw new InvalidDataException(
                    $"Unverified world-map cutscene constant: {address:x8} holds {word:x8}, not opcode {opcode:x}.");
            return (short)(word & 0xFFFF);
        }

        /// <summary>
        /// The same check, with the immediate read as 0..0xFFFF.
        /// </summary>
        static int Unsigned(WorldMapProgram program, long address, uint opcode) =>
            Signed(program, address, opcode) & 0xFFFF;

        /// <summary>
        /// A lui paired with either an addiu (signed) or an ori (unsigned) low half. For example,
        /// lui 0x8007 with addiu 0xFFF0 gives 0x80070000 - 16 = 0x8006FFF0.
        /// </summary>
        static int Pair(WorldMapProgram program, long upper, long lower, uint opcode = 0x0D) =>
            (Unsigned(program, upper, 0x0F) << 16) + (opcode == 0x09
                ? Signed(program, lower, 9) : Unsigned(program, lower, 13));

        /// <summary>
        /// Three consecutive halves taken as x, y and z.
        /// </summary>
        static (int x, int y, int z) Point(WorldMapProgram program, long address) =>
            (program.Half(address), program.Half(address + 2), program.Half(address + 4));

        /// <summary>
        /// The integer part of place (place &gt;&gt; 12) selects the first of three control points
        /// set 8 bytes apart, and the low 12 bits are the fraction. For example, 0x2800 reads the
        /// points at track+16, +24 and +32 with t = 0x800.
        /// </summary>
        static BattlingVector SplineAt(WorldMapProgram program, long track, int place)
        {
            var address = track + (place >> 12) * 8;
            return Spline(place & 0xFFF, Point(program, address), Point(program, address + 8), Point(program, address + 16));
        }

        static void PlaySound(WorldMapCutscene map, long ori)
        {
            // The effect number is the ori immediate at the given address, so the sound follows
            // the program's constant.
            var effect = Unsigned(map.Program, ori, 0x0D);
            map.Call(SoundStart, effect);
        }

        /// <summary>
        /// Returns -1 when the slot is not in the task array.
        /// </summary>
        static int SlotOf(WorldMapCutscene map, WorldMapTaskSlot slot) => Array.IndexOf(map.Tasks, slot);

        static void Expect(
            WorldMapProgram program, string what, params (long address, uint word)[] words) =>
            program.Expect(what, words);

        /* a spline through three points with t as a 12-bit fraction
         * (-2t+2t^2 | 4t-2t^2 | 2t^2) */
        public static BattlingVector Spline(int t, (int x, int y, int z) p0, (int x, int y, int z) p1, (int x, int y, int z) p2)
        {
            // With d = 1 - t in 12-bit fractions, b0 + b1 + b2 comes to 0x10000 apart from
            // rounding, so the result is scaled by 65536. At t = 0 the weights are 0x8000, 0x8000
            // and 0, which is the midpoint of p0 and p1. At t = 0x800 they are 0x2000, 0xC000 and
            // 0x2000.
            var d = 0x1000 - t;
            int b0 = ((d * d << 3) >> 12), b1 = ((d * t >> 8) + 0x8000), b2 = ((t * t << 3) >> 12);
            return new BattlingVector(p0.x * b0 + p1.x * b1 + p2.x * b2, p0.y * b0 + p1.y * b1 + p2.y * b2,
                                      p0.z * b0 + p1.z * b1 + p2.z * b2);
        }

        /// <summary>
        /// Every entry of the jump table must equal its expected target, or an exception names the
        /// first one that differs.
        /// </summary>
        private static void Table(WorldMapProgram program, string what, long table, params uint[] targets) {
            for (int i = 0; i < targets.Length; i++) if (program.Word(table + i * 4) != (int)targets[i])
                throw new InvalidDataException($"Unverified {what} jump table: {table + i * 4:x8} holds {(uint)program.Word(table + i * 4):x8}, expected {targets[i]:x8}.");
        }

        /* the shared tail of most cases: three angle reductions mod 4096 and the rotation
         * copies they yield */
        static void TurnParts(WorldMapCutscene map, WorldMapTaskSlot slot, (uint address, int instance, int part)[] copies, string what)
        {
            var program = map.Program;
            // Addition binds tighter than &, so this is (angle + speed) & 0xFFF. For example,
            // 0xFF0 + 0x20 wraps to 0x010.
            slot.Word(80, slot.Word(80) + slot.Word(84) & 0xFFF);
            slot.Word(88, slot.Word(88) + slot.Word(92) & 0xFFF);
            slot.Word(96, slot.Word(96) + slot.Word(100) & 0xFFF);
            var matrices = new BattlingMatrix[4];
            BattlingMath.RotMatrixYXZ(0, (short)slot.Word(80), 0, ref matrices[0]);
            BattlingMath.RotMatrixYXZ(0, (short)slot.Word(88), 0, ref matrices[1]);
            BattlingMath.RotMatrixYXZ(0, (short)slot.Word(96), 0, ref matrices[2]);
            // The fourth matrix puts the third angle into the last argument instead of the middle
            // one.
            BattlingMath.RotMatrixYXZ(0, 0, (short)slot.Word(96), ref matrices[3]);
            foreach (var (address, instance, part) in copies)
            {
                // The copy site must be a sw whose offset is 0x20 + instance * 0x54. Instances lie
                // 0x54 bytes apart, with the rotation at +0x20.
                if (program.Code(address) >> 26 != 0x2B || program.Code(address) % 0x10000 != 0x20 + instance * 0x54)
                    throw new InvalidDataException($"Unverified {what} copy: {address:x8} holds {program.Code(address):x8}, not a store to instance {instance}'s rotation.");
                var body = map.Instances[instance]; body.Rotation = matrices[part]; body.Turned = true;
            }
        }

        /// <summary>
        /// Shifting right by 12 drops the fraction bits of the slot's position words 40, 44 and 48.
        /// </summary>
        static (short x, short y, short z) Units(WorldMapTaskSlot slot) =>
            ((short)(slot.Word(40) >> 12), (short)(slot.Word(44) >> 12), (short)(slot.Word(48) >> 12));

        static void Emit(WorldMapCutscene map, int group, (short x, short y, short z) at) =>
            map.Call(EmitterStart, group, 1, at.x, at.y, at.z, 0);

        static void Send(WorldMapCutscene map, long slot, long message) =>
            map.Message(Signed(map.Program, slot, 9), Signed(map.Program, message, 9));

        /// <summary>
        /// Accepts only a move from the zero register (an addu with both sources 0, mask ignoring
        /// the destination), which gives 0, or an addiu from register 0, which gives its signed
        /// immediate.
        /// </summary>
        static int Argument(WorldMapProgram program, long address) {
            var word = program.Code(address);
            return (word & 0xFFFF07FF) == 0x21 ? 0
                : word >> 26 == 0x09 && (word >> 21) % 32 == 0 ? (short)(word & 0xFFFF)
                : throw new InvalidDataException($"Unverified call argument: {address:x8} holds {word:x8}, not an immediate.");
        }

        // a string of landmark-hanging calls (jal 800848b4): the parent's argument and,
        // in the delay slot, the child instance's index
        static void Hang(WorldMapCutscene map, params (long hi, long jal)[] calls)
        {
            foreach (var (hi, jal) in calls)
            {
                // The jal word must be exactly the one for 0x800848b4, so each call site is
                // checked before its arguments are read.
                if (map.Program.Code(jal) != 0x0C02122D)
                    throw new InvalidDataException($"Unverified landmark hanging: {jal:x8} holds {map.Program.Code(jal):x8}, not jal 800848b4.");
                map.Instances[Argument(map.Program, jal + 4)].Parent = Argument(map.Program, hi);
            }
        }

        // the instance a data-section word stores into
        static WorldMapLandmarkInstance StoredInstance(WorldMapCutscene map, long store, int field)
        {
            var word = map.Program.Code(store);
            // The field offset is removed first, so the remainder must be a whole number of
            // 0x54-byte instances. For example, immediate 0xC8 with field 0x20 gives 0xA8, which
            // is instance 2.
            var offset = (int)(word % 0x10000) - field;
            // Only sh (0x29) and sw (0x2B) are accepted.
            if (word >> 26 is not (0x29 or 0x2B) || offset < 0 || offset % 0x54 != 0)
                throw new InvalidDataException($"Unverified instance store: {store:x8} holds {word:x8}.");
            return map.Instances[offset / 0x54];
        }

        // a body stands on its feet with nothing leaning about it
        static void Upright(WorldMapLandmarkInstance body)
        {
            body.Hidden = 0;
            body.RotationX = 0; body.RotationY = 0; body.RotationZ = 0;
            // The matrix is rebuilt from zero angles so that it agrees with the cleared angle
            // fields.
            BattlingMath.RotMatrixYXZ(0, 0, 0, ref body.Rotation);
            body.Turned = true;
        }

        // the body stands at the slot's position, in whole units
        static void Stand(WorldMapLandmarkInstance body, WorldMapTaskSlot slot)
        {
            // Same shift as Units, but stored as whole ints on the instance.
            body.X = slot.Word(40) >> 12; body.Y = slot.Word(44) >> 12; body.Z = slot.Word(48) >> 12;
            body.Moved = true;
        }

        // recentre a difference that has left the 0x4000000 square by the map's span on
        // each axis
        public static void WrapDifference(WorldMapCutscene map, ref int x, ref int z) =>
            WrapDifference(map.Program, map.ChunksX, map.ChunksZ, ref x, ref z);

        public static void WrapDifference(WorldMapProgram program, int chunksX, int chunksZ, ref int x, ref int z)
        {
            Expect(program, "place difference wrap",
                   (0x80093488, 0x3c02fc00), (0x8009348c, 0x0062102a), (0x800934a4, 0x000215c0), (0x800934b0, 0x3c020400), (0x800934b4, 0x0043102a),
                   (0x800934d0, 0x00621023), (0x800934d4, 0xac820000), (0x800934f0, 0x8c42d2b4), (0x80093528, 0xac820008));
            // Each chunk spans 1 << 23. For example, 16 chunks give 0x8000000, so x = 0x5000000
            // becomes -0x3000000.
            var spanX = chunksX << 23; var spanZ = chunksZ << 23;
            // A single correction per axis, and exactly ±0x4000000 is left as it is.
            if (x < -0x4000000) x += spanX; else if (0x4000000 < x) x -= spanX;
            if (z < -0x4000000) z += spanZ; else if (0x4000000 < z) z -= spanZ;
        }

        // the high half a lui loads
        static int Lui(WorldMapProgram program, long address) =>
            Unsigned(program, address, 0x0F) << 16;

        /// <summary>
        /// Signed immediate of an addiu.
        /// </summary>
        static int Imm(WorldMapProgram program, long address) =>
            Signed(program, address, 9);

        /* one step toward the target, landing on it once the gap is smaller than the step */
        public static int Approach(int value, int target, int step)
        {
            if (value == target) return value;
            // The step is added whenever the gap is at least its size. For example, with target 25
            // and step 4, value 10 becomes 14, while value 23 lands on 25.
            return Math.Abs(target - value) >= Math.Abs(step) ? value + step : target;
        }

        static void ExpectDirecting(WorldMapProgram program)
        {
            // Confirms the program words behind the directing helpers before any of them is used;
            // it repeats some of the wrap checks.
            Expect(program, "directing helpers",
                   (0x80076e24, 0x0c024d21), (0x80076e34, 0x000210c3), (0x80076e60, 0x28420040), (0x80076f10, 0xa422bd38),
                   (0x80076f24, 0xa422bd3a), (0x80076f38, 0xa422bd3c), (0x80076f54, 0x8c84005c), (0x80076f6c, 0x000228c3),
                   (0x80076f7c, 0x28420040), (0x80076f8c, 0xac24d3f0), (0x80076f9c, 0xac22d3f0), (0x80077044, 0x0c024d21),
                   (0x80077080, 0x28420200), (0x800770a4, 0xaca20000), (0x800771a4, 0xaca20000), (0x800771b8, 0xaca2000c),
                   (0x800771d8, 0x1085000c), (0x800771fc, 0x0043102a), (0x80077204, 0x00862021), (0x80077208, 0x00a02021),
                   (0x80093488, 0x3c02fc00), (0x800934b0, 0x3c020400), (0x800934a4, 0x000215c0));
        }

        /* the three angle words ease an eighth of the way toward their targets, landing on
         * them once the step is under 0x40 */
        static void Ease(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            if (slot.Word(56) != slot.Word(80)
                || slot.Word(60) != slot.Word(84)
                || slot.Word(64) != slot.Word(88))
            {
                // Each difference runs from the current word (56, 60, 64) toward its target 24
                // bytes further on (80, 84, 88).
                int dx = slot.Word(80) - slot.Word(56);
                int dy = slot.Word(84) - slot.Word(60);
                int dz = slot.Word(88) - slot.Word(64);
                // The map wrap is applied to the first and third angle differences, which take the
                // x and z places.
                WrapDifference(map, ref dx, ref dz);
                foreach (var (field, d) in new (int, int)[] { (56, dx), (60, dy), (64, dz) })
                {
                    // An arithmetic shift, so negative steps round toward minus infinity. For
                    // example, a gap of 0x1000 moves 0x200; a gap of 0x1F0 gives a step of 0x3E
                    // and snaps to the target.
                    var step = d >> 3;
                    slot.Word(field, Math.Abs(step) < 0x40 ? slot.Word(field + 24) : slot.Word(field) + step);
                }
            }
            // Only the integer part of each 20.12 angle word reaches the map.
            map.Pitch = (short)(slot.Word(56) >> 12);
            map.Yaw = (short)(slot.Word(60) >> 12);
            map.Roll = (short)(slot.Word(64) >> 12);
        }

        /* the distance eases an eighth of the way toward the slot's target */
        static void EaseDistance(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            var destination = slot.Word(92);
            if (destination == map.Distance) return;
            // Subtraction binds tighter than >>, so this is an eighth of the gap.
            var d = destination - map.Distance >> 3;
            map.Distance = Math.Abs(d) < 0x40 ? destination : map.Distance + d;
        }

        // the followed point moves an eighth of the way toward the position, landing on it
        // once the step is under 0x200; the window moves along on X and Z
        static void Follow(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            if (slot.Word(40) != map.Position[0] || slot.Word(44) != map.Position[1]
                || slot.Word(48) != map.Position[2])
            {
                // The differences run from the followed point toward the map's position.
                int dx = map.Position[0] - slot.Word(40), dy = map.Position[1] - slot.Word(44),
                    dz = map.Position[2] - slot.Word(48);
                WrapDifference(map, ref dx, ref dz);
                int mx = dx >> 3, my = dy >> 3, mz = dz >> 3;
                // On X and Z the window moves by the same amount the followed point moves, whether
                // it snaps to the position or takes the eighth step.
                if (Math.Abs(mx) < 0x200) { map.Window[0] += dx; slot.Word(40, map.Position[0]); }
                else { map.Window[0] += mx; slot.Word(40, slot.Word(40) + mx); }
                slot.Word(44, Math.Abs(my) < 0x200 ? map.Position[1] : slot.Word(44) + my);
                if (Math.Abs(mz) < 0x200) { map.Window[2] += dz; slot.Word(48, map.Position[2]); }
                else { map.Window[2] += mz; slot.Word(48, slot.Word(48) + mz); }
            }
            // Copies the four slot words from 40 onward into the target.
            for (int i = 0; i < 4; i++) map.Target[i] = slot.Word(40 + i * 4);
        }

        // the trembling offsets
        static void Tremble(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            var magnitude = slot.Word(124);
            // The whole units of the magnitude give the range of the random part, and half of that
            // is taken off to centre it. For example, 0x8000 gives divisor 8 and an offset of
            // -4..3 for a non-negative random.
            var divisor = magnitude >> 12;
            // retail divides without a test, and the division traps when it is zero
            if (divisor == 0) throw new InvalidOperationException("The camera tremble divides by +0x7c >> 12 = 0 (the retail division traps).");
            var down = (short)(map.NextRandom() % divisor - (magnitude >> 13));
            // Both camera points move by the same offset, so the view trembles without changing
            // its direction.
            map.Camera[1] += down; map.Camera[5] += down;   // only the Y of each point
        }

        // the look follows only while the draw form is zero
        static void LookIfAngles(WorldMapCutscene map)
        {
            if (map.DrawForm == 0) map.Look();
        }

        // The view a schedule block sets: the distance, the angles, and the angle words and
        // their targets in the slot.
        static void SetView(
            WorldMapCutscene map, WorldMapTaskSlot slot, int distance, int pitch, int yaw, int pitchWord)
        {
            // Word 92 is the distance target that EaseDistance moves toward.
            slot.Word(92, distance);
            map.Pitch = (short)pitch; map.Yaw = (short)yaw; map.Roll = 0;
            // Each current angle word is set equal to its target, so Ease leaves the view still
            // until a new target is written. The pitch words take the given value directly; yaw
            // and roll are the angles shifted into 20.12.
            slot.Word(80, pitchWord);
            slot.Word(56, pitchWord);
            slot.Word(84, map.Yaw << 12);
            slot.Word(60, map.Yaw << 12);
            map.Distance = distance;
            slot.Word(88, map.Roll << 12);
            slot.Word(64, map.Roll << 12);
        }

        // the position wraps across the map's edges
        static void WrapGoal(WorldMapCutscene map)
        {
            // Only X and Z wrap; Y is left alone.
            WorldMapMover.Wrap(ref map.Position[0], ref map.Position[2],
                               map.Package);
        }
    }
}
