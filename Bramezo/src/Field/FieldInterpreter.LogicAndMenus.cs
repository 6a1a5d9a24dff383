using System.Runtime.InteropServices;
using Bramezo.Battling;

namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    // field_wilderness_shared.cpp:343
    private void JumpFrame()
    {
        var entity = Entity;
        var actor = Host.Actor(Actor);
        var position = Host.ActorPosition(Actor);
        // While frames remain, each frame adds Step in X and Z and Lift in Y, and Lift grows by
        // Gravity, so a negative starting Lift rises and then falls.
        if (actor.Frames < actor.JumpFrames)
        {
            position = new Fixed3(position.X + actor.Step.X, position.Y + actor.Lift, position.Z + actor.Step.Z);
            actor.Lift += actor.Gravity;
            if ((actor.Step.X != 0 || actor.Step.Z != 0) && (entity.Flags0 & 0x8000u) == 0)
            {
                // Negating the atan2 and masking with 0xFFF keeps the facing in 0..0xFFF; bit
                // 0x8000 goes on top, the same Direction bit CarrierTurn checks before refreshing
                // its radius.
                ushort facing = (ushort)((-Host.Ratan2(actor.Step.Z, actor.Step.X) & 0xFFF) | 0x8000);
                actor.Direction = actor.Direction106 = facing;
                Host.ActorChanged(Actor, ActorChange.Direction);
            }
        }
        else
        {
            // JumpTarget(false) reads relative to the rewound Pc, and the Advance(13) below then
            // leaves Pc 2 bytes past where this frame found it.
            entity.Pc = (ushort)(entity.Pc - 11);
            var (x, y, z) = JumpTarget(false);
            actor.Lift = 0;
            // JumpTarget returns whole units; the shift stores them as 16.16.
            position = new Fixed3(x << 16, y << 16, z << 16);
            entity.Flags0 &= ~(1u << 16);
            entity.Flags4 &= ~(1u << 21);
            Advance(13);
        }
        Host.MoveActorTo(Actor, position);
        actor.ModelPosition = position;
        // Frames still counts up on the landing frame.
        actor.Frames++;
    }

    // field_wilderness_shared.cpp:320 through 333
    private void Resurface()
    {
        var entity = Entity;
        var position = Host.ActorPosition(Actor);
        for (int layer = 0; layer < Host.WalkLayers - 1; layer++)
        {
            // Walks every layer but the last at the integer part of the position, discarding the
            // surface result.
            Host.SurfaceAt(layer, (short)(position.X >> 16), (short)(position.Z >> 16), out _);
        }
        entity.Flags0 &= ~(1u << 16);
        entity.Flags4 &= ~(1u << 21);
        Advance(2);
    }

    private void RegisterLogic()
    {
        // field_engine.cpp:617 "00 wait_exit" through 625 "06 call_sub_B"
        Register(0x00, vm => vm.EndSlot());
        Register(0x01, vm => vm.JumpTo(vm.U16(1)));
        // Skips n three-byte entries after the 3-byte head; n = 4 moves 15 bytes.
        Register(0xA6, vm => vm.Advance(3 + 3 * vm.ImmediateOrVariable(1)));
        Register(0x02, vm => vm.If());
        Register(0x04, vm => vm.RestartMainScripts());
        Register(0x05, vm => vm.Call(3));
        Register(0x06, vm => vm.Call(5));
        // retail 449277 script_start (0x269CC to 0x2700C) validates :1043 and
        // the requested priority at :1085 before pattern 0x9047; every
        // selected requester suspends (type team 0x9015)
        Register(0x07, vm => vm.Request(RequestMode.Start));
        Register(0x08, vm => vm.Request(RequestMode.UntilRunning));
        Register(0x09, vm => vm.Request(RequestMode.UntilDone));
        Register(0x0D, vm => vm.Return());
        foreach (int opcode in new[] { 0x13, 0xFD, 0xFF })
        {
            Register(opcode, vm => vm.Advance(1)); // retail: field_engine.cpp:648,1016,1020
        }
        Register(0x26, vm => vm.Wait()); // retail: field_engine.cpp:669

        // opcode_store_to_variable field_engine.cpp:809, types 6..9 complete at 819-823
        Register(0x35, vm => vm.Store(vm.Operand(3, vm.U8(5), 0x40), 6)); // 53: store_imm
        Register(0x36, vm => vm.Store(1, 3));                            // 54: store_1
        Register(0x37, vm => vm.Store(0, 3));                            // 55: store_0
        Register(0x38, vm => vm.Store(vm.Get(vm.U16(1)) + vm.Operand(3, vm.U8(5), 0x40), 6)); // add
        Register(0x39, vm => vm.Store(vm.Get(vm.U16(1)) - vm.Operand(3, vm.U8(5), 0x40), 6)); // sub
        Register(0x3A, vm => vm.Store(vm.Get(vm.U16(1)) | (1 << vm.Operand(3, vm.U8(5), 0x40)), 6));
        Register(0x3B, vm => vm.Store(vm.Get(vm.U16(1)) & ~(1 << vm.Operand(3, vm.U8(5), 0x40)), 6));
        Register(0x10A, vm => // field_engine.cpp:1023
        {
            int bit = vm.U16(2);
            // The bit index splits into a variable and a bit within it; bit 37 is variable 2, bit
            // 5.
            int word = bit >> 4;
            vm.Set(word, vm.Get(word) | (1 << (bit & 15)));
            vm.Advance(4);
        });
        Register(0x10B, vm => // field_engine.cpp:1029
        {
            int bit = vm.U16(2);
            int word = bit >> 4;
            vm.Set(word, vm.Get(word) & ~(1 << (bit & 15)));
            vm.Advance(4);
        });
        for (int word = 0; word < 4; word++)
        {
            // A for loop shares one variable across all iterations, so each handler captures its
            // own copy; capturing word directly would leave all four handlers seeing 4.
            int targetWord = word;
            Register(0x130 + word, vm => // field_engine.cpp:1043 branch_00 sets; :1055 branch_01 clears
                vm.FlagBranch(vm.Entity, targetWord, 6, 4));
            Register(0x134 + word, vm => // field_engine.cpp:1068 branch_10 sets; :1080 branch_11 clears
            {
                int actor = vm.ActorOperand(4);
                if ((uint)actor >= (uint)vm.Entities.Length)
                {
                    throw vm.Error($"fe {0x34 + targetWord:x2}: actor {actor} has no entity (retail reads past the actor table)");
                }
                // the flag-consuming branch invariably reads the sprite flags, even in branch_00
                vm.FlagBranch(vm.Entities[actor], targetWord, 7, 5);
            });
        }

        Register(0xDF, vm => // field_engine.cpp:1158
        {
            int divisor = vm.Operand(3, vm.U8(5), 0x40);
            // A zero divisor is treated as 1, so dividing by zero stores the variable unchanged.
            // Division truncates toward zero.
            vm.Store(vm.Get(vm.U16(1)) / (divisor == 0 ? 1 : divisor), 6);
        });
        Register(0xDE, vm => vm.Store(vm.Get(vm.U16(1)) * vm.Operand(3, vm.U8(5), 0x40), 6)); // operation_multiply
        foreach (int opcode in new[] { 0x6D, 0x6E })
        {
            bool cosine = opcode == 0x6E;
            Register(opcode, vm => // field_engine.cpp:2117 sine and 2300 cosine; both structures feed field_math.cpp:245
            {
                int angle = vm.Operand(3, vm.U8(7), 0x40);
                int term = cosine ? BattlingMath.Cos(angle) : BattlingMath.Sin(angle);
                // Multiplication binds before the shift, so a term of 0x1000 passes the second
                // operand through unchanged.
                vm.Store(term * vm.Operand(5, vm.U8(7), 0x20) >> 12, 8);
            });
        }
        Register(0x3C, vm => vm.Store(vm.Get(vm.U16(1)) + 1, 3)); // field_engine.cpp:2213
        Register(0x3D, vm => vm.Store(vm.Get(vm.U16(1)) - 1, 3)); // field_engine.cpp:2219
        Register(0x3E, vm => vm.Store(vm.Get(vm.U16(1)) & vm.Operand(3, vm.U8(5), 0x40), 6)); // field_engine.cpp:2225
        Register(0x3F, vm => vm.Store(vm.Get(vm.U16(1)) | vm.Operand(3, vm.U8(5), 0x40), 6)); // field_engine.cpp:2232
        Register(0x40, vm => vm.Store(vm.Get(vm.U16(1)) ^ vm.Operand(3, vm.U8(5), 0x40), 6)); // field_engine.cpp:2239
        Register(0x41, vm => vm.Store(vm.Get(vm.U16(1)) << vm.ImmediateOrVariable(3), 5)); // field_engine.cpp:2246
        Register(0x42, vm => vm.Store(vm.Get(vm.U16(1)) >> vm.ImmediateOrVariable(3), 5)); // field_engine.cpp:2254

        Register(0x49, vm => // field_engine.cpp:2041, address at 2054, store at 2069; type at 2145
        {
            // The script pointer is CPU-addressed (a `char*`), so the produced address
            // may exceed the lifted image. &FIELD_SCRIPT[pc+1+update] can jump from
            // wild to plausible (-0x1000 at WhiteCastle1F starts 0xAA56, 328 bytes
            // past the 0x40FC-byte script), and a clamping reader then hands the
            // consumer a distant table instead of a hardware failure.
            int addressValue = (vm.U16(1) + vm.ImmediateOrVariable(5)) & 0xFFFF;
            // The address is masked to 16 bits, and both bytes of the halfword must lie inside the
            // script.
            if (addressValue + 1 >= vm.Code.Length)
            {
                throw vm.Error($"49 reads the script halfword at 0x{addressValue:x4}, past the script's 0x{vm.Code.Length:x} bytes");
            }
            int value = vm.Code[addressValue] | (vm.Code[addressValue + 1] << 8);
            // A zero byte 7 stores the halfword unsigned; otherwise it is sign-extended, so 0xFFFE
            // stores -2.
            vm.Set(vm.U16(3), vm.U8(7) == 0 ? value : unchecked((short)value));
            vm.Advance(8);
        });
        Register(0x43, vm => // field_engine.cpp:2081
        {
            int variable = vm.U16(1);
            vm.Set(variable, vm.Host.KernelRandom());
            vm.Advance(3);
        });
        Register(0xA8, vm => // field_engine.cpp:2096
        {
            int draw = vm.Host.KernelRandom();
            // The product is computed in long and then narrowed to int before the shift; a draw of
            // 0x4000 with operand 9 gives 163840 >> 15 = 5.
            vm.Set(vm.U16(1), (int)((long)draw * (vm.ImmediateOrVariable(3) + 1)) >> 15);
            vm.Advance(5);
        });
        Register(0x92, vm => vm.ResetSlots()); // field_engine.cpp:1700, implemented at 1785
        // Shift binds before &, so the variable index is (operand >> 4) with bit 0 cleared and the
        // tested bit is the low four bits; operand 0x35 tests bit 5 of variable 2.
        Register(0xFB, vm => vm.Branch(vm.Get(vm.U16(1) >> 4 & ~1) is int word && (word & (1 << (vm.U16(1) & 15))) != 0, 5, 3)); // field_engine.cpp:1573
        foreach ((int opcode, bool less) in new[] { (0x84, true), (0x85, false), (0x86, false) })
        {
            Register(opcode, vm => // field_engine.cpp:1599 less-than, 1615 greater-than, 1634 equality
            {
                int value = vm.Get(0);
                int limit = vm.ImmediateOrVariable(1);
                // 0x86 tests equality whatever the paired flag holds; all three compare variable 0
                // against the operand.
                vm.Branch(opcode == 0x86 ? value == limit : (less ? value < limit : value > limit), 5, 3);
            });
        }
        Register(0x87, vm => { vm.Budget += 0x20; vm.Set(0, vm.ImmediateOrVariable(1)); vm.Advance(3); }); // field_engine.cpp:1655
        Register(0x88, vm => { vm.Set(vm.U16(1), vm.Get(0)); vm.Advance(3); }); // field_engine.cpp:1657

        // field_engine.cpp:700 class_type_word_0 and 709 flags_word_0; the
        // kind switches at 740, 750 and 761 run inside retail 449277 (0x6A4E)
        Register(0x1F, vm => vm.MovementClasses());
        Register(0x20, vm => vm.ScriptFlags());

        Register(0x2A, vm => vm.Flag0(0x20000, true, 1));  // 42 visible, field_engine.cpp:1104
        Register(0x2B, vm => vm.Flag0(0x20000, false, 1)); // 43 invisible, field_engine.cpp:1107
        Register(0xCD, vm => vm.Flag0(0x800000, true, 1)); // 205 disable_touch, field_engine.cpp:2103
        Register(0xCE, vm => vm.Flag0(0x800000, false, 1)); // 206 enable_touch, field_engine.cpp:2104
        Register(0xC6, vm => // field_engine.cpp:2091
            { vm.Budget += 0x20; vm.Advance(1); });
        Register(0x31, vm => vm.Branch((vm.U16(1) & vm.Host.Buttons & 0xFFFF) != 0, 5, 3)); // branch_button, field_engine.cpp:1226
        Register(0x32, vm => vm.Branch((vm.U16(1) & vm.Host.AccumulatedButtons & 0xFFFF) != 0, 5, 3)); // branch_accumulated, :1237
        Register(0x33, vm => { vm.Host.AccumulatedButtons = 0; vm.Advance(1); }); // clear_button_accumulator, :1246
        Register(0xE2, vm => vm.Branch(vm.U16(1) == (vm.Host.Buttons & 0xFFFF), 5, 3));               // equals_button, field_engine.cpp:1651
        Register(0xE3, vm => vm.Branch(vm.U16(1) == (vm.Host.AccumulatedButtons & 0xFFFF), 5, 3));    // equals_accumulated, :1652
        Register(0x107, vm => vm.Flag4Switch(1 << 10));    // quick_mark_switch (sets or clears bit 0x400)
        Register(0xBC, vm => { vm.DefaultDrawing(); vm.Advance(1); }); // display_actor_default, :1888
    }

    private void Flag0(uint bits, bool set, int length)
    {
        Entity.Flags0 = set ? Entity.Flags0 | bits : Entity.Flags0 & ~bits;
        Advance(length);
    }

    private void Flag4Switch(uint bits)
    {
        int operand = U8(2);
        // Operands other than 0 and 1 leave Flags4 unchanged but still advance 3.
        if (operand == 0) Entity.Flags4 &= ~bits;
        else if (operand == 1) Entity.Flags4 |= bits;
        Advance(3);
    }

    // field_engine.cpp:700 class_type_word_0 and 709 flags_word_0
    private void MovementClasses()
    {
        int operand = U8(1);
        // The low three operand bits go to Flags4 bits 0-2, and operand bits 4-6 shift down into
        // bits 3-5; operand bit 3 is dropped. Operand 0x35 leaves 0x1D in the low six bits.
        uint flags = Entity.Flags4 & ~7u | (uint)(operand & 7);
        Entity.Flags4 = flags & ~56u | (uint)((operand >> 1) & 56);
        Advance(2);
    }

    // field_engine.cpp:740 and 750 via the :751 table 0x82e0; presentation
    // for bit 0x08 and bit 0x40 is field_script.cpp:846 and :868. Bit 0x80
    // is field_engine.cpp:761 with :762, making actor kinds 3+ map to 0
    private void ScriptFlags()
    {
        int operand = ImmediateOrVariable(1);
        // Operand bits 1, 4, 8, 16, 32 and 64 map to Flags0 0x80, 0x20, 0x10, 0x08, 0x04 and
        // 0x8000000, and operand bit 2 is ignored.
        uint map = (uint)((operand & 1) << 7);
        if ((operand & 4) != 0) map |= 32;
        if ((operand & 8) != 0) map |= 16;
        if ((operand & 16) != 0) map |= 8;
        if ((operand & 32) != 0) map |= 4;
        if ((operand & 64) != 0) map |= 0x8000000;
        // The cleared mask is exactly the six mapped bits, so every call rewrites all of them and
        // leaves the rest of Flags0 alone.
        Entity.Flags0 = Entity.Flags0 & ~(0x8000000u | 0xBCu) | map;
        Advance(3);
    }

    // field_engine.cpp:1226 through 1251: the tested word comes from +0x144
    // for bit indexes 0-15 and +0x140 for 16-31; actor_flag_index is
    // field_script.cpp:176, using word (index >> 4 & 1)
    private void FlagBranch(FieldScriptEntity entity, int word, int length, int target)
    {
        // Words 0 and 1 test the low and high halves of Flags0, and words 2 and 3 test those of
        // Flags4. Any overlap with the mask falls through; no overlap jumps.
        bool matched = (((word < 2 ? entity.Flags0 : entity.Flags4) >> ((word & 1) * 16)) & 0xFFFF & U16(2)) != 0;
        if (matched) Advance(length); else JumpTo(U16(target));
    }

    private void Store(int value, int length)
    {
        Set(U16(1), value);
        Advance(length);
    }

    private void Branch(bool condition, int length, int targetOffset)
    {
        if (condition) Advance(length);
        else JumpTo(U16(targetOffset));
    }

    private void If()
    {
        // field_engine.cpp:1405 and :1409: condition at 0x80a248, operations at 0x80a2a0
        int flags = U8(5);
        int left = 0, right = 0;
        // The top two flag bits pick the operand sources: variable/variable, variable/immediate,
        // immediate/variable, or immediate/immediate.
        switch (flags & 0xF0) // field_engine.cpp:1418, table 0x80a220
        {
            case 0x00: // 195:1419 reads a halfword then a word
                left = Get(U16(1));
                right = Get(U16(3));
                // The immediate is zero- or sign-extended to match the variable it is compared
                // against, so 0xFFFF equals -1 only against a signed variable.
                right = Script.IsUnsigned(U16(1)) ? right & 0xFFFF : (short)right;
                break;
            case 0x40:
                left = Get(U16(1));
                right = S16(3);
                // field_script.cpp:2393 marks the accessor width at 0x4e654,
                // outside Ghidra's commit; the same high-byte bit governs this read
                right = Script.IsUnsigned(U16(1)) ? right & 0xFFFF : (short)right;
                break;
            case 0x80:
                left = S16(1);
                right = Get(U16(3));
                // field_engine.cpp:1451 and :1454 use the word after the tested value
                left = Script.IsUnsigned(U16(3)) ? left & 0xFFFF : (short)left;
                break;
            case 0xC0:
                left = S16(1);
                right = S16(3);
                break;
        }
        // Codes 1 and 7 both test inequality, 6 and 9 both test a shared bit, and codes 11-15 are
        // always false.
        bool result = (flags & 0x0F) switch
        {
            0 => left == right,
            1 => left != right,
            2 => left > right,
            3 => left < right,
            4 => left >= right,
            5 => left <= right,
            6 or 9 => (left & right) != 0,
            7 => left != right,
            8 => (left | right) != 0,
            10 => (~left & right) != 0,
            _ => false,
        };
        // True falls through the 8-byte instruction; false jumps to the halfword at offset 6.
        Branch(result, 8, 6);
    }

    // kernel_op_0002 at retail 4331A0 (0x64840): the kernel walks all eight
    // slots, releases the nonzero priorities below 7, clears dialog flags
    // 0x300_0000 and 0x800_0000 and window flags bits 0-3, then zeroes
    // +0x11A +0x118 +0x120 +0x121, marks the entity yielded, and returns zero
    private void ResetSlots()
    {
        var entity = Entity;
        foreach (var slot in entity.Slots) slot.Reset();
        entity.CurrentSlot = 0;
        entity.WaitedSlot = 0;
        entity.WindowFlags = 0;
        entity.Depth = 0;
        Yielded = true;
    }

    // field_engine.cpp:2186: finds every loaded main script (priority 7)
    // shared by the actor, points its slot's pc at entry block 1, sets the
    // script code byte to 255, marks the entity for a yield, and has no
    // success branch
    private void RestartMainScripts()
    {
        var entity = Entity;
        // mainloop_priority_7_reset_scripts at 0x686D4 restarts those at priority 7
        for (int i = 0; i < 8; i++)
        {
            if (entity.Slots[i].Priority == 7) entity.Slots[i].Pc = (ushort)Script.Entry(Actor, 1);
        }
        var current = entity.Current;
        // 0xF << 18 sets bits 18-21. Pc is not advanced here.
        current.Flags |= 0xFu << 18;
        current.Script = 0xFF;
        Yielded = true;
    }

    private void Call(int length)
    {
        var entity = Entity;
        // At depth 4 the call is not taken: Pc is left on the call and the entity yields, so the
        // same call is tried again.
        if (entity.Depth == 4) // overflow test field_engine.cpp:2276
        {
            CallStackOverflows++;
            LastCallStackOverflow = (Actor, entity.Pc);
            Yielded = true;
            return;
        }
        // The return address skips the whole call: 3 bytes for 0x05, 5 bytes for 0x06.
        entity.Stack[entity.Depth] = (ushort)(entity.Pc + length);
        entity.Pc = (ushort)U16(1);
        entity.Depth++;
    }

    // check_return_stack_empty: retail 42d214 (0x547fc to 0x54804) only
    // decrements when +0x121 is nonempty; an empty stack ends the slot
    private void Return()
    {
        var entity = Entity;
        // Returning with an empty stack ends the slot rather than popping.
        if (entity.Depth == 0) EndSlot();
        else { entity.Depth--; entity.Pc = entity.Stack[entity.Depth]; }
    }

    // field_engine.cpp:1533: the zero to length to yield to decrement to branch pattern
    private void Wait()
    {
        var slot = Entity.Current;
        // A zero counter loads the operand and any other value counts down, so operand 3 advances
        // on the fourth run. The byte cast truncates (300 becomes 44), and an operand of 0
        // advances on the first run. Every run yields.
        slot.Counter = slot.Counter == 0 ? (byte)ImmediateOrVariable(1) : (byte)(slot.Counter - 1);
        if (slot.Counter == 0) Advance(3);
        Yielded = true;
    }

    // Two tables at 0x7D1C: +0 mode codes and +6000 sizes. The eleven active
    // entries below are at :1073 and :1335, while the selected pattern at :1069
    // is one of 0x00 start_type, 0x9047, 0x904F, 0x9056 or 0x905C. Stop, open
    // and close already yield in retail (:1855-1867); teams 0xB, 0xE and 0x10
    // are sleep patterns at :2949-2989 and :3912-4036; 0x0D partially loads
    // :1448/:1547 without registering a requester.
    private void Request(RequestMode mode)
    {
        int target = ActorOperand(1);
        if (target == 0xFF) { Advance(3); return; }
        if ((uint)target >= (uint)Entities.Length)
        {
            throw Error($"request names actor {target} of {Entities.Length}");
        }
        var actor = Entities[target];
        var entity = Entity;
        if ((actor.Flags4 & (1 << 20)) != 0) // gate: field_script.cpp:1472
        {
            entity.Current.Status = 0;
            actor.Slots[entity.WaitedSlot].Reserved = false;
            Advance(3);
            return;
        }
        // The operand byte packs the priority in its top three bits and the script in its low
        // five; 0x47 is priority 2, script 7.
        int script = U8(2) & 0x1F;
        int priority = U8(2) >> 5;
        // Current.Status holds the request state: 0 idle, 1 waiting for the target to start the
        // script, 2 waiting for it to finish. Start always takes the idle path.
        int status = mode == RequestMode.Start ? 0 : entity.Current.Status;
        if (status == 0)
        {
            // If the target already holds this script in any slot, the request is skipped rather
            // than started twice.
            if (Holds(actor, script)) { Advance(3); return; }
            // kernel_op_0210 at retail 433cdc: a free unreserved slot must
            // exist (unreserved = "at the reserved run and not local 0" at
            // 433eb0 to 433ef4; a reserved slot is one a remote's waiter
            // holds) or the requester yields and ecx keeps its pattern value,
            // so the identical request retries next slice.
            int free = -1;
            for (int i = 0; i < 8; i++) if (actor.Slots[i].IsFree && !actor.Slots[i].Reserved) { free = i; break; }
            // No free, unreserved slot: Pc is left unchanged, so the same request runs again next
            // time.
            if (free < 0) return;
            var request = actor.Slots[free];
            request.Pc = (ushort)Script.Entry(target, script);
            request.Priority = priority;
            if (mode == RequestMode.Start)
            {
                request.Script = (byte)script;
                Advance(3);
                return;
            }
            actor.Slots[free].Reserved = true;
            request.Script = (byte)script;
            entity.WaitedSlot = (byte)free;
            entity.Current.Status = 1;
            return;
        }
        // The wait counts as met when the target is running the waited slot or that slot has
        // already been freed.
        var done = actor.CurrentSlot == entity.WaitedSlot || actor.Slots[entity.WaitedSlot].IsFree;
        if (mode == RequestMode.UntilRunning)
        {
            if (status != 1) return;
            if (!done) { Yielded = true; return; }
            Advance(3);
            entity.Current.Status = 0;
            actor.Slots[entity.WaitedSlot].Reserved = false;
            return;
        }
        if (status == 1)
        {
            if (done) entity.Current.Status = 2;
            else Yielded = true;
            return;
        }
        if (status == 2)
        {
            if (!actor.Slots[entity.WaitedSlot].IsFree) { Yielded = true; return; }
            entity.Current.Status = 0;
            actor.Slots[entity.WaitedSlot].Reserved = false;
            Advance(3);
        }
    }

    private static bool Holds(FieldScriptEntity entity, int script)
    {
        foreach (var slot in entity.Slots) if (slot.Script == script) return true;
        return false;
    }

    // set_direct_display_trigger at retail 451229 (0x6D6E4 to 0x6d72c) clears
    // all eleven copyable setup fields, sets +0x1C=128 and +0x1E=1, calls the
    // render entry 42692c, copies the setup to +0x106, sets bits 0x100 and
    // 0x800; actor_display_type at :1888
    private void DefaultDrawing()
    {
        var setup = new FieldSpriteSetup(0, 0, 0, 0, 128, 1);
        DrawSprite(Actor, setup);
        Host.Actor(Actor).Drawing = setup;
        Host.Actor(Actor).DrawnAsMember = false;
        Entity.Flags0 |= 0x100;
        Entity.Flags4 |= 0x800;
    }

    private void RegisterMenus()
    {
        // field_engine.cpp:1771 do_menu_stuffs_type_0: writes the floppy
        // header mode (field_engine.cpp:1775) to +0x10F before the menu
        // reads it, so the load-files form (3) raises request 0
        Register(0x155, vm => { var ms = vm.Host.Menus; ms.Parameter = ms.Mode & 0xFF; vm.RaiseMenu(0, 2); });
        Register(0x1DA, vm => { vm.Host.Menus.Parameter = 1; vm.RaiseMenu(6, 2); }); // retail 45157c set_field_0x45157c: a third mode
        Register(0x157, vm => vm.RaiseMenu(2, 2));                                  // field_engine.cpp:1783
        Register(0x158, vm => { vm.Host.Menus.Parameter = vm.ImmediateOrVariable(2) & 0xFF; vm.RaiseMenu(3, 4); }); // field_engine.cpp:1786
        Register(0x159, vm => { vm.Host.Menus.Parameter = vm.ImmediateOrVariable(2) & 0xFF; vm.RaiseMenu(4, 4); }); // field_engine.cpp:1788
        Register(0x15A, vm => { vm.Host.Menus.Parameter = vm.ImmediateOrVariable(2) & 0xFF; vm.RaiseMenu(5, 4); }); // field_engine.cpp:1789
        Register(0x156, vm => // metadata_save: :1781 forces entry -1, :1782 copies the chosen entry; store widths 4/6
        {
            int destination = vm.ImmediateOrVariable(2);
            vm.Set(2, destination);
            vm.RecordEntryCopy = destination & 0xFFFF;
            vm.Host.Menus.ResumeEntry = destination & 0xFFFF;
            vm.RaiseMenu(1, 4);
        });
        Register(0x1CF, vm => // field_engine.cpp:2127 request change field
        {
            var control = vm.Host.Control;
            control.PlayerHold = -1;
            // Both operands are read before FieldChangeBookkeeping runs, so they reflect the
            // variables as the script left them; variable 2 is written after it.
            int floor = vm.ImmediateOrVariable(4);
            int destination = vm.ImmediateOrVariable(2);
            vm.FieldChangeBookkeeping();
            vm.Set(2, floor);
            control.Field = destination;
            vm.RaiseMenu(1, 6);
        });
        // The entity yields on every run, including the one where the pending menu has cleared and
        // Pc advances.
        Register(0x187, vm => { if (vm.Host.Menus.Pending == 0) vm.Advance(2); vm.Yielded = true; }); // do_menu_with_callback, field_engine.cpp:1823
        Register(0x186, vm => { vm.Host.Menus.ReturnFade = vm.U8(2); vm.Advance(3); }); // set menu return fade 0x1958 to operand, field_engine.cpp:1817
        Register(0x1E0, vm => { vm.Host.Control.PauseDisabled = vm.U8(2); vm.Advance(3); }); // 46051d enable pause menu key, field_engine.cpp:2086
        Register(0x1CD, vm => { vm.Set(vm.U16(2), vm.Host.DirectoryWord(0x3C)); vm.Advance(4); }); // loaded_field_id, :2125
        Register(0x183, vm => // 4609f7 restart_game_if_pending, :1805
        {
            var control = vm.Host.Control;
            // The hold, exit and next mode change only when an exit is pending; Pc advances 4
            // either way.
            if (control.ModuleExit != 0)
            {
                control.PlayerHold = -1;
                control.ModuleExit = 0;
                control.NextMode = vm.ImmediateOrVariable(2);
            }
            vm.Advance(4);
        });
        // Flipping bit 0 swaps operands 0 and 1.
        Register(0x199, vm => { vm.Host.Menus.Mode = vm.U8(2) ^ 1; vm.Advance(3); }); // :1851, table 0x19B8
        Register(0x1B7, vm => { vm.Host.Menus.Override = vm.ImmediateOrVariable(2) & 0xFFFF; vm.Advance(4); }); // :1877
    }

    private void RaiseMenu(int request, int length)
    {
        Host.Menus.Raise(request);
        // The yield comes with the advance, so the script resumes past this instruction once the
        // menu returns.
        Yielded = true;
        Advance(length);
    }

    // SurfaceMotion follows field_chara_sub_13 at retail 451932: surface
    // sinking, slides and overlay pushes, the carrier turn, then the gear
    // motion stream.
    private void SurfaceMotion(int index)
    {
        Fixed3 Add(Fixed3 a, Fixed3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        var entity = Entities[index];
        var actor = Host.Actor(index);
        // && binds before ||, so the material reads as 0 when Flags4 has the layer's bit (layer +
        // 3) set, or whenever party actors are suspended.
        int material = Host.ActorLayer(index) is int layer &&
            ((entity.Flags4 >> (layer + 3)) & 1) != 0 || Host.PartyActorsSuspended ? 0 : actor.Material;
        // The speed index (material >> 8) & 6 and the heading index (material >> 10) & 14 are
        // always even offsets into the halfword tables.
        short overlayHalf = (short)Host.OverlayHalf(PushSpeeds + ((material >> 8) & 6));
        int angle = (Host.OverlayHalf(PushHeadings + ((material >> 10) & 14)) + (Host.SurfacePushHeading & 0xFFFF)) & 0xFFF;
        // overlayHalf 0x10 at scale 0x1000 gives a step of 0x100.
        int overlayStep = (overlayHalf << 4) * (short)Host.SurfacePushScale >> 12;
        var overlayPush = new Fixed3(
            BattlingMath.Cos(angle) * overlayStep, 0, -(BattlingMath.Sin(angle) * overlayStep));
        // chara +0x40 B is the render half on the floor; +0xB4 is the work half
        if ((entity.Flags0 & 0x0800) == 0 && (entity.Flags0 & 0x41000) == 0)
        {
            int fallX = 0, fallZ = 0;
            if ((material & 0x420000) != 0) // field_script.cpp:1372-1378 via :1640-1642
            {
                var normal = Host.SurfaceNormal(index);
                int nx = -(normal.X * normal.Y) >> 15;
                int nz = -(normal.Z * normal.Y) >> 15;
                // Zero components are replaced by 1 before normalizing, so the direction is never
                // the zero vector.
                BattlingMath.Normalize(nx == 0 ? 1 : nx, 1, nz == 0 ? 1 : nz, out var direction);
                // Fall is 16.16; this takes half its integer part, so a fall of 0x60000 gives 3.
                int step = actor.Fall >> 17;
                fallX = (direction.X != 0 ? direction.X : 1) * step << 4; // H+0x1B0 is in 8.16,
                fallZ = (direction.Z != 0 ? direction.Z : 1) * step << 4; // bits 16-20 at :1623
                // the sink limit is both original constants (field_script.cpp:3195 form,
                // field_script.cpp:3145 midlevel), chosen by the trigger block at 4_000000
                int limit = (material & 0x400000) != 0 ? FieldInterpreter.TriggerQuadSize : 0x0C; // :1380-1384
                // Fall grows by Gravity until its integer part reaches the limit, and is then held
                // at exactly limit << 16. Lift follows at half the fall.
                actor.Fall = actor.Fall >> 16 < limit ? actor.Fall + actor.Gravity : limit << 16;
                actor.Lift = actor.Fall >> 1;
            }
            if ((material & 0x400000) != 0)
            {
                actor.Motion40 = new Fixed3(actor.Motion40.X + fallX, actor.Motion40.Y, actor.Motion40.Z + fallZ);
                actor.Direction |= 0x8000; // field_script.cpp:1642
            }
            if (actor.Carrier == 0xFF)
            {
                if ((material & 0x020000) != 0) // both same-layer transfers at field_script.cpp:1647-1654
                {
                    actor.Motion40 = new Fixed3(actor.Motion40.X + fallX, actor.Motion40.Y, actor.Motion40.Z + fallZ);
                }
                if ((material & 0x8000) != 0) // field_script.cpp:1657-1659
                {
                    actor.Motion40 = Add(actor.Motion40, overlayPush);
                }
            }
        }
        else if ((material & 0x4000) != 0) // :1660-1667
        {
            actor.Motion40 = Add(actor.Motion40, overlayPush);
        }
        // The carrier turn adds to Motion40 before the gear term is subtracted.
        if (actor.Carrier != 0xFF) CarrierTurn(index); // before the gear, :451635
        // gear only for parties on it, :451934-451935
        if ((entity.Flags4 & 0x22000) == 0x22000)
        {
            // Post-increment: each actor that passes this test takes the next gear step in scan
            // order, so the order actors are visited changes which step each one reads.
            int step = GearMotionIndex++;
            int magnitude = Speed(actor);
            // Integer division by Speed(actor); a zero Speed throws DivideByZeroException.
            actor.Motion40 = new Fixed3(actor.Motion40.X - ((Host.RigWord(step, 296) << 16) / magnitude << 8),
                actor.Motion40.Y, actor.Motion40.Z - ((Host.RigWord(step, 304) << 16) / magnitude << 8));
        }
    }

    // field_chara_sub_07 at retail 4516d0: a carried entity turns with its
    // carrier about the carrier's position, using the boarding record at
    // +0x110; the radius is refreshed unless bit 0x8000 is set.
    private void CarrierTurn(int index)
    {
        var actor = Host.Actor(index);
        int carrier = actor.Carrier;
        // The carried actor turns only when the carrier has both 0x40 and 0x80 set in Flags4.
        if ((Entities[carrier].Flags4 & 0xC0) != 0xC0) return;
        if (actor.CarrierRecord is not (var boardIndex, var carrierSnapshot, var heightPointer, var carrierRadius))
        {
            throw Error($"actor {index} stands on actor {carrier} without its boarding record (+0x110)");
        }
        var machine = Host.Actor(carrier);
        // The carrier's turn since the last frame, read as signed 16 bits so a wrap from 0xFFFF to
        // 0x0001 gives +2. The snapshot is then moved forward so each turn is applied once.
        int delta = (short)(machine.RotationY - carrierSnapshot);
        carrierSnapshot = (ushort)machine.RotationY;
        var self = Host.ActorPosition(index);
        var other = Host.ActorPosition(carrier);
        // Bit 0x8000 is set by JumpFrame's facing and by SurfaceMotion on 0x400000 material, and
        // while it is set the stored radius stays frozen.
        if ((actor.Direction & 0x8000) == 0)
        {
            carrierRadius = (short)Root((short)(other.X >> 16) - (short)(self.X >> 16),
                (short)(other.Z >> 16) - (short)(self.Z >> 16));
        }
        actor.CarrierRecord = (boardIndex, carrierSnapshot, heightPointer, carrierRadius);
        // 0x800 is half of the 0x1000 range the 0xFFF masks use, so this heading points from the
        // carrier back toward this actor, less the carrier's turn.
        int heading = ((short)Host.Ratan2(other.Z - self.Z, other.X - self.X) - delta - 0x800);
        int x = (BattlingMath.Cos(heading) * carrierRadius << 4) + other.X - self.X;
        int z = (BattlingMath.Sin(heading) * carrierRadius << 4) + other.Z - self.Z;
        actor.Motion40 = new Fixed3(actor.Motion40.X + x, actor.Motion40.Y, actor.Motion40.Z + z);
    }

    // field_script.cpp:1424-1465 follows the direction subroutines, in the
    // same scan order as phase A (:451795-451805)
    public void DrawPass()
    {
        for (int i = 0; i < Entities.Length; i++)
        {
            // Actors without a position keep their previous Drawn value.
            if (!Host.TryActorPosition(i, out var rawPosition)) continue;
            var actor = Host.Actor(i);
            var entity = Entities[i];
            // field_script.cpp:1441-1444: graphic object mask 0x40 is
            // TooFarAway (field_retail.cpp:72, bit 0x400000) which also drops
            // a scheduled-action child (field_retail.cpp:116, bit 0x10000)
            if ((entity.ObjectFlags & 64) == 0 && (entity.Flags12C & 3) == 0 &&
                actor.RigRecord == 0xFFFF && actor.Linked != 0xFF)
            {
                // routing -2 and 0: that frame's whole matrix accumulates into
                // Translation and the object translation, expressed in the
                // coordinate space int parameters {1, 2} name ("tx", "ty")
                var matrix = WholeMatrix(i, 0);
                actor.Drawn = ((short)matrix.TX, (short)matrix.TY, (short)matrix.TZ);
            }
            else
            {
                // Integer parts of the 16.16 position, truncated to 16 bits.
                actor.Drawn = ((short)(rawPosition.X >> 16), (short)(rawPosition.Y >> 16), (short)(rawPosition.Z >> 16));
            }
        }
    }

    // retail 451932, field_chara_sub_13's three switches and GetMaterial at
    // :899; above the adjacent object's top +0x2E at :451530-451531. The
    // impassable mask is GetLayers (:1623), which is set only at record 4
    // :904-905 and 9 :969-970, placement words 8[16] and 2[17] per
    // end_level_sub_00 (:504; 4 is the ceiling)
    private int Material(int index) =>
        ((Entities[index].Flags4 >> Host.ActorLayer(index) + 3) & 1) == 0 ? Host.SurfaceMaterial(index) : 0;
}
