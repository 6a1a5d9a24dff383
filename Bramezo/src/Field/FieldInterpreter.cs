/*
 * Registers the handlers for the actor-related field script commands and the helpers they share.
 * Each handler reads operands at offsets from the entity's Pc through U8, U16, S16,
 * ImmediateOrVariable and Operand. It then changes entity flag bits or the host's actor record,
 * reports the change through Host.ActorChanged or Host.ActorVisible, and either Advances past the
 * instruction or loads a jump target into Pc. MoveTo, Rise, Slide and opcodes 0xC and 0x5E can
 * finish without moving Pc forward, so the same instruction runs again on a later turn. Across
 * those repeats they keep their progress in the actor's Frames, Counter and Step fields and in
 * entity flag bits.
 */
using CalnoDex.PS1;

namespace Bramezo.Field;

/// <summary>
/// Executes the per-entity field script commands. Everything the
/// scripts drive arrives through <see cref="IFieldHost"/>.
/// </summary>
public sealed partial class FieldInterpreter
{
    /// <summary>
    /// Base addresses passed to Host.OverlayHalf; handlers add twice a script value to pick a
    /// 16-bit entry, so a value of 3 reads the halfword at base + 6.
    /// </summary>
    public const int StandDirections = unchecked((int)0x800AEA54);
    public const int PadDirections = unchecked((int)0x800ADF68);
    public const int AlternatePadDirections = unchecked((int)0x800ADF88);
    public const int WalkDirections = unchecked((int)0x800AEA34);
    public const int CameraDirections = unchecked((int)0x800AEA44);

    public int FileReadPending;
    public short StillFrames;
    public int JumpTrailIndex;

    private const int SectorTurns = unchecked((int)0x800AEA64);
    private const int PartySlotMasks = unchecked((int)0x800AEA2C);

    public int ContactLatch;

    public const int FrameInstructions = 8;

    public const int RunawayLimit = 1025;

    /// <summary>
    /// Sentinel for Entity.Current.State: opcode 0x10 writes it on every run, MoveTo writes it back
    /// when a move ends, and opcode 0x11 treats it as "no count loaded yet".
    /// </summary>
    public const int Unlimited = 65535;

    public bool Yielded;
    public bool SlotEnded;

    public int Budget;

    public int DrawingsMade;
    public int DialoguesOpened;

    public static Action<int, int, int, int>? StoreWatch;

    private const int PushSpeeds = unchecked((int)0x800ADFC4);
    private const int PushHeadings = unchecked((int)0x800ADFA8);

    public int GearMotionIndex;
    public bool ActorsSettled;
    public int StagedCharacter;
    public int StagedSlot;
    public short ObjectTurnX;
    public short ObjectTurnY;
    public short ObjectTurnZ;

    /// <summary>
    /// Also serves as opcode 0x18, whose handler below sets the actor's bounds.
    /// </summary>
    public const int TriggerQuadSize = 24;

    private FieldWalkSurface _walkSurface;

    public static Action<string>? MoveTrace;
    public static Action<string>? StepTrace;

    /// <summary>
    /// Writes up to two RGB triples into the actor's six-byte Colours. Bit 0 of the byte at offset
    /// 2 enables bytes 0-2 and bit 1 enables bytes 3-5. Both halves read the same three operands at
    /// operands, operands+2 and operands+4, so a mask of 3 writes identical triples. Each value is
    /// truncated to a byte.
    /// </summary>
    private void SetColours(int actor, int operands)
    {
        var mask = U8(2);
        var target = Host.Actor(actor).Colours;
        for (var half = 0; half < 2; half++)
        {
            if ((mask >> half & 1) == 0) continue;
            for (var channel = 0; channel < 3; channel++)
            {
                target[(half * 3) + channel] = (byte)ImmediateOrVariable(operands + (2 * channel));
            }
        }
    }

    /// <summary>
    /// Each Advance count below is the whole instruction length including the opcode byte; for
    /// example, 0x19 reads operands at 1, 3 and 5 and advances 6.
    /// </summary>
    private void RegisterActors()
    {
        Register(0x16, vm => vm.BindPartyMember());
        Register(0x121, vm => vm.DrawPartyMember());
        Register(0x59, vm => vm.Wander(stands: true));
        Register(0x101, vm => vm.Wander(stands: false));
        Register(0x1B6, vm => vm.TakeControl());

        Register(0x14A, vm => vm.LoadActorFile());
        Register(0x14B, vm => vm.BindActorFile());
        Register(0x19A, vm =>
        {
            // An actor operand of 0xFF means no actor; the colours are then skipped, but the
            // 10-byte instruction is still consumed.
            var target = vm.ActorOperand(3);
            if (target != 0xFF) { vm.SetColours(target, 4); }
            vm.Advance(10);
        });
        Register(0x15F, vm =>
        {
            vm.SetColours(vm.Actor, 3);
            vm.Advance(9);
        });
        Register(0x147, vm =>
        {
            vm.TurnRate = (short)vm.ImmediateOrVariable(2);
            vm.Advance(4);
        });
        Register(0x23, vm =>
        {
            vm.Entity.ObjectFlags |= 0x20;
            vm.Host.ActorVisible(vm.Actor, false);
            vm.Advance(1);
        });
        Register(0xA7, vm =>
        {
            vm.PlayerControl();
            vm.Advance(1);
        });
        Register(0xC, vm =>
        {
            // Pc is saved before PlayerControl and restored after it, with no Advance. Setting
            // Yielded ends the turn on this same instruction, so it runs again next time.
            var pc = vm.Entity.Pc;
            vm.PlayerControl();
            vm.Yielded = true;
            vm.Entity.Pc = (ushort)pc;
        });

        Register(0x19, vm =>
        {
            // The byte at offset 5 is handed to Operand with bit 0x80 for the first coordinate and
            // bit 0x40 for the second, choosing per operand how each is read.
            var set = vm.U8(5);
            vm.Place(vm.Operand(1, set, 0x80), vm.Operand(3, set, 0x40));
            // Clears the two bits that 0x11C and MoveTo set, so the entity is no longer marked as
            // moving toward a target.
            vm.Entity.Flags4 &= ~0x200000u;
            vm.Entity.Flags0 &= ~0x10000u;
            vm.Advance(6);
        });

        Register(0x1D, vm =>
        {
            vm.Place(vm.S16(1), vm.S16(3));
            vm.SetHeight(vm.S16(5));
            vm.Entity.Flags0 |= 0x40000u;
            vm.Advance(7);
        });

        // The direction comes from the StandDirections table, indexed by the byte at offset 1.
        Register(0x5F, vm => vm.Stand(vm.Host.OverlayHalf(StandDirections + (2 * vm.U8(1))), 2));
        Register(0x21, vm =>
        {
            var actor = vm.Host.Actor(vm.Actor);
            actor.AnimationSpeed = (ushort)vm.ImmediateOrVariable(1);
            actor.ModelRate = actor.AnimationSpeed;
            vm.Host.ActorChanged(vm.Actor, ActorChange.AnimationSpeed);
            vm.Advance(3);
        });
        Register(0x46, vm =>
        {
            var actor = vm.Host.Actor(vm.Actor);
            // Both components use the same scale, because 9/1024 equals 36/4096 of the trig value.
            actor.ForwardX = (short)(Battling.BattlingMath.Cos((short)actor.RotationY) * 9 >>> 10);
            actor.ForwardZ = (short)(-(Battling.BattlingMath.Sin((short)actor.RotationY) * 36) >> 12);
            vm.Entity.Flags4 |= 0x800u;
            vm.Host.ActorChanged(vm.Actor, ActorChange.Forward);
            vm.Advance(1);
        });

        Register(0xB, vm =>
        {
            var index = vm.ImmediateOrVariable(1);
            vm.SpriteFromBank(index, new FieldSpriteSetup(index, index, 0, 0, index | 128, 0));
            vm.Advance(3);
        });
        Register(0x115, vm =>
        {
            var index = vm.ImmediateOrVariable(2);
            var pose = vm.ImmediateOrVariable(4);
            vm.SpriteFromBank(index, new FieldSpriteSetup(index, index, 0, pose, index | 128, 1));
            vm.Advance(6);
        });

        Register(0x141, vm => vm.GearSeat(true));
        Register(0x142, vm => vm.GearSeat(false));

        Register(0xBD, vm => vm.Rotate(0, 1));
        Register(0xBE, vm => vm.Rotate(0, -1));
        Register(0xBF, vm => vm.Rotate(1, 1));
        Register(0xC0, vm => vm.Rotate(1, -1));
        Register(0xC1, vm => vm.Rotate(2, 1));
        Register(0xC2, vm => vm.Rotate(2, -1));

        // Subtracting the camera's ViewHeading and masking with 4095 turns the table heading into
        // a camera-relative one within one turn; for example, (1024 - 3072) & 4095 = 2048.
        Register(0x6A, vm => vm.Stand(vm.Host.OverlayHalf(WalkDirections + (2 * vm.ImmediateOrVariable(1))) - vm.Host.Camera.ViewHeading & 4095, 3));

        Register(0x27, vm => vm.StopActor());

        Register(0x2C, vm =>
        {
            vm.Entity.Flags4 &= ~0x1000000u;
            vm.Host.Actor(vm.Actor).WalkAnimation = (ushort)vm.U8(1);
            vm.Host.ActorChanged(vm.Actor, ActorChange.WalkAnimation);
            vm.Advance(2);
        });
        Register(0x5D, vm =>
        {
            vm.Entity.Flags4 &= ~0x1000000u;
            vm.Host.Actor(vm.Actor).WalkAnimation = (ushort)vm.U8(1);
            vm.Host.ActorChanged(vm.Actor, ActorChange.WalkAnimation);
            // Clearing bit 0x10000 here is what holds a later 0x5E on its instruction until the
            // bit is set again.
            vm.Entity.Flags4 &= ~0x10000u;
            vm.Advance(2);
        });
        Register(0x5E, vm =>
        {
            // While bit 0x10000 is clear, the handler returns without Advance, so Pc stays and
            // 0x5E waits. Once the bit is set, it resets WalkAnimation to 255 and moves on.
            if ((vm.Entity.Flags4 & 0x10000u) == 0)
            {
                return;
            }
            vm.Host.Actor(vm.Actor).WalkAnimation = 255;
            vm.Host.ActorChanged(vm.Actor, ActorChange.WalkAnimation);
            vm.Advance(1);
        });
        Register(0x14C, vm =>
        {
            // Stores the bitwise complement of the byte, so 5 becomes 0xFFFA. 0x2C and 0x5D store
            // the byte unchanged.
            vm.Host.Actor(vm.Actor).WalkAnimation = unchecked((ushort)~vm.U8(2));
            vm.Host.ActorChanged(vm.Actor, ActorChange.WalkAnimation);
            vm.Entity.Flags4 &= ~0x10000u;
            vm.Advance(3);
        });

        Register(0x2E, vm =>
        {
            // Writes the entity's Octant into the variable whose number is the word at offset 1.
            vm.Set(vm.U16(1), vm.Octant());
            vm.Advance(3);
        });

        Register(0x70, vm =>
        {
            var slot = vm.U8(1);
            // Only party slots 0-2 are accepted; any larger slot stops the script with an error
            // instead of reading past them.
            if (slot >= 3)
            {
                throw vm.Error($"70 names party slot {slot}: retail reads 8005a444 + 4*{slot} past the three slots");
            }
            var retailParty = vm.Host.PartyActor(slot);
            // A party slot that returns 255 is treated as holding no actor, and the facing step is
            // skipped.
            if (retailParty != 255)
            {
                vm.FaceTarget(retailParty, "70");
            }
            vm.Advance(2);
        });

        Register(0x58, vm =>
        {
            var c = vm.U8(3);
            var value = vm.ImmediateOrVariable(1);
            var actor = vm.Host.Actor(vm.Actor);
            // A selector above 2 changes no rotation, but the Rotation change is still reported.
            if (c == 0) { actor.RotationX = unchecked((ushort)value); }
            else if (c == 1) { actor.RotationY = unchecked((ushort)value); }
            else if (c == 2) { actor.RotationZ = unchecked((ushort)value); }
            vm.Advance(4);
            vm.Host.ActorChanged(vm.Actor, ActorChange.Rotation);
        });

        Register(0xD7, vm => vm.Tilt(1, false));
        Register(0xD8, vm => vm.Tilt(2, false));
        Register(0xD9, vm => vm.Tilt(3, true));

        Register(0xFA, vm =>
        {
            var target = vm.ActorOperand(2);
            if (target != 0xFF)
            {
                vm.Target(target, "fa");
                var value = vm.U8(1);
                // Values 0-5 encode axis and sign: axis = value >> 1, and odd values negate the
                // amount. For example, 3 turns axis 1 by minus the operand at offset 3. Values of
                // 6 and up only re-report the current rotation.
                if (value < 6)
                {
                    vm.Turn(target, value >> 1, (value & 1) == 0 ? vm.ImmediateOrVariable(3) : -vm.ImmediateOrVariable(3));
                }
                else
                {
                    vm.Host.ActorChanged(target, ActorChange.Rotation);
                }
            }
            vm.Advance(5);
        });

        Register(0x89, vm =>
        {
            var target = vm.ActorOperand(1);
            if (target != 255)
            {
                vm.Target(target, "89");
                var self = vm.Host.ActorPosition(vm.Actor);
                var other = vm.Host.ActorPosition(target);
                // Distances use the whole-unit high halves of the 16.16 positions. Deltas of 3, 0
                // and 4 give 25 before the square root is taken.
                var deltaX = (short)(self.X >> 16) - (short)(other.X >> 16);
                var deltaY = (short)(self.Y >> 16) - (short)(other.Y >> 16);
                var deltaZ = (short)(self.Z >> 16) - (short)(other.Z >> 16);
                if (Battling.BattlingMath.SquareRoot0((deltaX * deltaX) + (deltaY * deltaY) + (deltaZ * deltaZ)) < vm.ImmediateOrVariable(2))
                {
                    vm.Advance(6);
                    return;
                }
            }
            // When the target is out of range or there is no target, the word at offset 4 becomes
            // the new Pc.
            vm.Entity.Pc = (ushort)vm.U16(4);
        });

        Register(0xDB, vm =>
        {
            var part = vm.ImmediateOrVariable(1);
            var value = vm.ImmediateOrVariable(3);
            // Values of 4096 and above are clamped to 4095; negative values pass unchanged.
            if (value >= 4096) { value = 4095; }

            // Part words are written only when ObjectFlags bit 0x2000 is set. The index is
            // range-checked against PartWords before the write.
            if ((vm.Entity.ObjectFlags & 0x2000) != 0)
            {
                var attach = vm.Host.Actor(vm.Actor).PartWords;
                if ((uint)part >= (uint)attach.Length) { throw vm.Error($"db writes part word {part} of the 32 at +0x118 (80081028 gives 0x80 bytes)"); }
                attach[part] = value;
            }
            vm.Advance(5);
        });

        Register(0x145, vm =>
        {
            vm.Host.Actor(vm.Actor).IdleAnimation = unchecked((ushort)vm.U8(2));
            vm.Advance(3);
        });
        Register(0x14D, vm =>
        {
            vm.Host.Actor(vm.Actor).WalkAnimation = unchecked((ushort)~vm.U8(2));
            vm.Host.ActorChanged(vm.Actor, ActorChange.WalkAnimation);
            vm.Advance(3);
        });
        Register(0x14E, vm =>
        {
            var actor = vm.Host.Actor(vm.Actor);
            // File -1 marks "nothing loaded", so running this again does not free the file a
            // second time. The handler yields after its Advance.
            if (actor.File != -1)
            {
                vm.Host.FreeActorFile(vm.Actor);
                actor.File = -1;
            }
            vm.Yielded = true;
            vm.Advance(2);
        });

        Register(0x6F, vm =>
        {
            var target = vm.ActorOperand(1);
            if (target != 255)
            {
                vm.FaceTarget(target, "6f");
            }
            vm.Advance(2);
        });

        Register(0x117, vm =>
        {
            var a = vm.ActorOperand(2);
            var b = vm.ActorOperand(3);
            if (a != 255 && b != 255)
            {
                vm.Target(a, "fe 17");
                vm.Target(b, "fe 17");
                var d = vm.DirectionToward(a, b);
                var actor = vm.Host.Actor(a);
                // Direction108 is written only before the interpreter has Started; Direction and
                // Direction106 are always updated.
                if (!vm.Started) { actor.Direction108 = d; }
                actor.Direction = d;
                actor.Direction106 = d;
                vm.Host.ActorChanged(a, ActorChange.Direction);
            }
            vm.Advance(4);
        });

        Register(0x1A, vm =>
        {
            vm.Host.SetActorLayer(vm.Actor, vm.U8(1));
            var pos = vm.Host.ActorPosition(vm.Actor);
            // After the layer changes, the actor is placed again at its own whole-unit X and Z.
            vm.Place((int)(short)(pos.X >> 0x10), (int)(short)(pos.Z >> 0x10));
            vm.Advance(2);
        });

        Register(TriggerQuadSize, vm =>
        {
            var actor = vm.Host.Actor(vm.Actor);
            // Each non-zero byte is doubled (20 becomes 40); a zero byte keeps the current
            // dimension.
            if (vm.U8(1) != 0) { actor.Width = unchecked((ushort)(vm.U8(1) * 2)); }
            if (vm.U8(2) != 0) { actor.Depth = unchecked((ushort)(vm.U8(2) * 2)); }
            if (vm.U8(3) != 0) { actor.Height = unchecked((ushort)(vm.U8(3) * 2)); }
            if (vm.U8(4) != 0) { actor.Radius = unchecked((ushort)(vm.U8(4) * 2)); }
            vm.Host.ActorChanged(vm.Actor, ActorChange.Bounds);
            vm.Advance(5);
        });

        Register(0x11E, vm =>
        {
            vm.Host.Control.Field |= 0xC000;
            vm.Host.PreparePartySpriteBanks(false);
            vm.Host.PartyGearGraphics = vm.U8(2) != 0;
            vm.Host.PartyGearMode = vm.U8(2);
            vm.Advance(3);
        });

        Register(0x2D, vm =>
        {
            var target = vm.ActorOperand(1);
            if (target != 255)
            {
                vm.Target(target, "2d");
                // Uses the drawn position when there is one, otherwise the whole-unit high halves
                // of the actor position.
                var floor = vm.Host.Actor(target).Drawn ?? ((int)(short)(vm.Host.ActorPosition(target).X >> 16), (int)(short)(vm.Host.ActorPosition(target).Y >> 16), (int)(short)(vm.Host.ActorPosition(target).Z >> 16));
                // X, Z and Y go to the variables at offsets 2, 4 and 6, the same order used for
                // coordinates by 0x11C and MoveTo.
                vm.Set(vm.U16(2), floor.Item1);
                vm.Set(vm.U16(4), floor.Item3);
                vm.Set(vm.U16(6), floor.Item2);
            }
            vm.Advance(8);
        });

        Register(0x24, vm =>
        {
            var target = vm.ActorOperand(1);
            // A target whose Flags4 has bit 0x100000, which 0x29 sets, is not shown again by this
            // opcode.
            if (target != 255 && (vm.Target(target, "24").Flags4 & 0x100000u) == 0)
            {
                var slave = vm.Entities[target];
                slave.ObjectFlags = (ushort)(slave.ObjectFlags & 0xFFDF);
                slave.Flags4 = slave.Flags4 & ~0x2000000u;
                vm.Host.ActorVisible(target, true);
            }
            vm.Advance(2);
        });

        Register(0x25, vm =>
        {
            var actor = vm.ActorOperand(1);
            if (actor != 255)
            {
                vm.Target(actor, "25").ObjectFlags |= 0x20;
                vm.Host.ActorVisible(actor, false);
            }
            vm.Advance(2);
        });

        Register(0x1B, vm =>
        {
            var set = vm.U8(6);
            vm.Host.SetActorLayer(vm.Actor, vm.U8(5));
            vm.Place(vm.Operand(1, set, 0x80), vm.Operand(3, set, 0x40));
            vm.Entity.Flags4 &= ~0x200000u;
            vm.Entity.Flags0 &= ~0x10000u;
            vm.Advance(7);
        });

        Register(0x1C, vm =>
        {
            vm.SetHeight(vm.Operand(1, vm.U8(3), 0x80));
            vm.Entity.Flags0 |= 0x40000u;
            vm.Advance(4);
        });

        Register(0x1E, vm =>
        {
            vm.Host.Actor(vm.Actor).Elevation = 0;
            // Drops the explicit-height bit set by 0x1C and 0x1D and sets bit 0x400000 in its
            // place.
            vm.Entity.Flags0 = (vm.Entity.Flags0 & ~0x40000u) | 0x400000u;
            vm.Advance(1);
        });

        Register(0x11C, vm =>
        {
            var bank = vm.U8(8);
            vm.Entity.Flags0 |= 0x10000u;
            vm.Entity.Flags4 |= 0x200000u;
            // The bank byte at offset 8 selects per coordinate with bits 0x80, 0x40 and 0x20. The
            // coordinates sit in X, Z, Y order at offsets 2, 4 and 6, and each is shifted into
            // 16.16 fixed point.
            var direct = vm.Operand(2, bank, 0x80);
            var vertical = vm.Operand(4, bank, 0x40);
            var height = vm.Operand(6, bank, 0x20);
            vm.Host.MoveActorTo(vm.Actor, new Fixed3(direct << 16, height << 16, vertical << 16));
            vm.Advance(9);
        });

        Register(0x67, vm => vm.FaceOther(vm.Host.OverlayHalf(WalkDirections + (2 * vm.ImmediateOrVariable(2)))));
        Register(0x68, vm => vm.FaceOther(vm.Host.OverlayHalf(WalkDirections + (2 * vm.ImmediateOrVariable(2))) - vm.Host.Camera.ViewHeading & 4095));
        // The sum wraps over the eight table entries; for example, octant 6 plus 3 gives index 1.
        Register(0x6B, vm => vm.Stand(vm.Host.OverlayHalf(WalkDirections + (2 * ((vm.ImmediateOrVariable(1) + vm.Octant()) & 7))), 3));
        Register(0x6C, vm => vm.Stand(vm.Host.OverlayHalf(WalkDirections + (2 * ((vm.Octant() - vm.ImmediateOrVariable(1)) & 7))), 3));
        Register(0xAA, vm => vm.Stand(vm.Host.OverlayHalf(CameraDirections + (2 * vm.U8(1))) - vm.Host.Camera.ViewHeading & 4095, 2));

        Register(0x28, vm =>
        {
            var target = vm.ActorOperand(1);
            if (target != 255)
            {
                vm.Target(target, "28").Flags0 &= ~1u;
            }
            vm.Advance(2);
        });

        Register(0x29, vm =>
        {
            var target = vm.ActorOperand(1);
            if (target != 255)
            {
                var gone = vm.Target(target, "29");
                gone.Flags0 |= 1u;
                gone.Flags4 |= 0x100000u;
                gone.ObjectFlags = (ushort)(gone.ObjectFlags | 0x20);
                vm.Host.ActorVisible(target, false);
                var window = vm.Host.DialogueWindows.Find(vm.Actor);
                if (window >= 0) { vm.CloseWindow(window); }
            }
            vm.Advance(2);
        });

        Register(0xC4, vm => vm.Rise(false));
        Register(0xC5, vm => vm.Rise(true));

        Register(0xE8, vm => vm.Slide(false));
        Register(0xE9, vm => vm.Slide(true));

        Register(0x10, vm =>
        {
            // The State reset on every run means a 0x10 move can only be ended by Frames running
            // out.
            vm.Entity.Current.State = Unlimited;
            vm.MoveTo(false);
        });
        Register(0x11, vm =>
        {
            // The count is loaded from offset 11 only while State holds the sentinel. It then
            // counts down on each step, so it can end the move before Frames runs out.
            if (vm.Entity.Current.State == Unlimited)
            {
                vm.Entity.Current.State = (ushort)vm.ImmediateOrVariable(11);
            }
            vm.MoveTo(true);
        });
        Register(0x69, vm => vm.Stand(vm.Host.OverlayHalf(WalkDirections + (2 * vm.ImmediateOrVariable(1))), 3));

        Register(0x1AE, vm =>
        {
            vm.Host.SetLaunch(vm.ImmediateOrVariable(2), vm.ImmediateOrVariable(4), vm.ImmediateOrVariable(6));
            vm.Advance(8);
        });

        Register(0x106, vm =>
        {
            var target = vm.ActorOperand(2);
            // On a matching surface material the 7-byte instruction is skipped; otherwise, or with
            // no target, Pc jumps to the word at offset 5.
            if (target != 255 && vm.MaterialIndexOf(target) == vm.ImmediateOrVariable(3))
            {
                vm.Advance(7);
                return;
            }
            vm.Entity.Pc = (ushort)vm.U16(5);
        });

        Register(0x1C3, vm =>
        {
            vm.HideSprite(vm.Actor);
            vm.Advance(2);
        });
        Register(0x1C4, vm =>
        {
            var target = vm.ActorOperand(2);
            if (target != 255)
            {
                vm.Target(target, "fe c4");
                vm.HideSprite(target);
            }
            vm.Advance(3);
        });

        Register(0x22, vm =>
        {
            vm.Entity.ObjectFlags &= 0xFFDF;
            vm.Host.ActorVisible(vm.Actor, true);
            vm.Host.Actor(vm.Actor).Animation = 255;
            vm.Entity.Flags4 &= ~0x2000000u;
            vm.Advance(1);
        });
    }

    private int MaterialIndexOf(int index)
    {
        Target(index, "fe 06");
        return Host.SurfaceMaterialIndex(index);
    }

    private void HideSprite(int index)
    {
        var hidden = Entities[index];
        // Bit 0x2000000 also stops ApplyWalkAnimation from changing animations, until 0x22 or 0x24
        // clears it. The actor is only hidden if ObjectFlags bit 0x40 is set.
        hidden.Flags4 = hidden.Flags4 | 0x2000800u;
        if ((hidden.ObjectFlags & 0x40) != 0)
        {
            Host.ActorVisible(index, false);
        }
    }

    /// <summary>
    /// Two phases, chosen by the byte at offset 1. When it is zero, the move is set up: frame
    /// count, per-frame Step and heading, then Advance 9. When it is non-zero, the move steps once
    /// per turn. On finishing, Pc is rewound 9 so that operands 2, 4, 6 and 8 again address the
    /// setup instruction, then advanced 13 when counted or 11 otherwise.
    /// </summary>
    private void MoveTo(bool counted)
    {
        var entity = Entity;
        var actor = Host.Actor(Actor);
        var record = entity.Current;
        if (actor.AnimationSpeed == 0) { throw Error("10/11 divide by the animation speed +0x76, which is 0"); }
        // Frames per unit of distance: 0x400, or 0x800 when Flags4 bit 0x2000 is set, divided by
        // AnimationSpeed. A speed of 0x100 gives 4, or 8 with the bit. Speeds above 0x400 would
        // give 0, so the divisor is forced to 1.
        var divisor = ((entity.Flags4 & 0x2000u) != 0 ? 0x800 << 16 : 0x400 << 16) / actor.AnimationSpeed >> 16;
        if (divisor == 0) { divisor = 1; }
        entity.Flags0 |= 0x10000u;
        var idle = 1;
        var position = Host.ActorPosition(Actor);
        if (U8(1) == 0)
        {
            var bank = U8(8);
            var x = Operand(2, bank, 0x80);
            var z = Operand(4, bank, 0x40);
            var y = Operand(6, bank, 0x20);
            var deltaX = (x << 16) - position.X >> 16;
            var deltaY = (y << 16) - position.Y >> 16;
            var deltaZ = (z << 16) - position.Z >> 16;
            var gap = Battling.BattlingMath.SquareRoot0((deltaX * deltaX) + (deltaY * deltaY) + (deltaZ * deltaZ));
            // A gap of 10 with divisor 4 gives 2 frames, and Step is half the offset. A gap
            // shorter than the divisor gives 0, which is raised to 1 frame.
            actor.Frames = unchecked((short)(gap / divisor));
            if (actor.Frames == 0) { actor.Frames = unchecked((short)(gap / divisor + 1)); }
            actor.Step = new Fixed3(((x << 16) - position.X) / actor.Frames, ((y << 16) - position.Y) / actor.Frames, ((z << 16) - position.Z) / actor.Frames);
            // The heading is recomputed only when X or Z changes, so a purely vertical move keeps
            // the current direction.
            if ((short)x != (short)(position.X >> 0x10) || (short)z != (short)(position.Z >> 0x10))
            {
                var heading = unchecked((ushort)-Host.Ratan2(actor.Step.Z >> 0x10, unchecked((short)(actor.Step.X >> 0x10))));
                actor.Direction = heading;
                actor.Direction106 = heading;
            }
            Advance(9);
        }
        else
        {
            // The move ends when Frames is exhausted or the loaded count reaches 0. Only in the
            // Frames case is the actor snapped to the exact destination, with Velocity set to the
            // remaining gap.
            if (actor.Frames <= 0 || record.State == 0)
            {
                Entity.Pc -= 9;
                if (record.State != 0)
                {
                    var bank = U8(8);
                    var x = Operand(2, bank, 0x80);
                    var y = Operand(6, bank, 0x20);
                    var z = Operand(4, bank, 0x40);
                    var destination = new Fixed3(x << 0x10, y << 0x10, z << 0x10);
                    actor.Velocity = new Fixed3(destination.X - position.X, destination.Y - position.Y, destination.Z - position.Z);
                    position = destination;
                }
                // The idle animation is applied on the finishing call; every earlier call passes
                // animation 1.
                idle = (short)actor.IdleAnimation;
                Advance(counted ? 13 : 11);
                record.State = Unlimited;
            }
            else
            {
                position = new Fixed3(position.X + actor.Step.X, position.Y + actor.Step.Y, position.Z + actor.Step.Z);
                actor.Velocity = actor.Step;
                // Each step yields the turn and leaves Pc alone, so the stepping instruction runs
                // again next turn.
                Yielded = true;
                record.State--;
            }
            // Frames drops on every stepping call, including the finishing one.
            actor.Frames--;
            Host.MoveActorTo(Actor, position);
        }
        ApplyWalkAnimation(Actor, actor, entity.Flags4, idle);
        Host.FaceDirection(Actor, unchecked((short)actor.Direction));
    }

    /// <summary>
    /// A WalkAnimation of 255 means none set, so the caller's animation is used. Playback restarts
    /// only when the choice differs from the current Animation and bit 0x2000000 of the passed
    /// flags is clear.
    /// </summary>
    private void ApplyWalkAnimation(int index, FieldActor actor, uint flags0, int animation)
    {
        if ((short)actor.WalkAnimation != 255)
        {
            animation = (short)actor.WalkAnimation;
        }
        if ((short)actor.Animation != animation && (flags0 & 0x2000000u) == 0)
        {
            actor.Animation = unchecked((ushort)animation);
            PlayAnimation(index);
        }
    }

    /// <summary>
    /// Runs over many turns without Advance until done. The first call sets Flags12C bit 0x20,
    /// resets Counter and plays a sound. Each later call turns RotationY by 32 while Counter stays
    /// under 31, 30 turns totalling 960 units. The call that reaches 31 toggles Flags0 bit
    /// 0x100000, clears bit 0x20 and advances 2.
    /// </summary>
    private void Rise(bool back)
    {
        var entity = Entity;
        var actor = Host.Actor(Actor);
        // If bit 0x100000 already shows the finished state for this direction (set for forward,
        // clear for back), the instruction is skipped at once.
        if (((entity.Flags0 & 0x100000u) != 0) != back)
        {
            Advance(2);
        }
        else if ((entity.Flags12C & 0x20u) == 0)
        {
            entity.Flags12C |= 0x20u;
            actor.Counter = 0;
            Host.Sound.PlayOrStopSound(8, 3);
        }
        else if (++actor.Counter < 31)
        {
            // The byte at offset 1 and the back flag together choose the sign: zero with forward,
            // or non-zero with back, turns by +32.
            var turn = (U8(1) == 0) != back ? 32 : -32;
            actor.RotationY = unchecked((ushort)(actor.RotationY + turn));
        }
        else
        {
            actor.Counter = 0;
            entity.Flags0 = back ? entity.Flags0 & ~0x100000u : entity.Flags0 | 0x100000u;
            entity.Flags12C &= ~0x20u;
            Advance(2);
        }
        Host.ActorChanged(Actor, ActorChange.Rotation);
    }

    /// <summary>
    /// Follows the same state machine as Rise, but for a 7-byte instruction whose step count is the
    /// value at offset 3. Each step moves only the drawn position, accumulating it in actor.Step.
    /// </summary>
    private void Slide(bool back)
    {
        var entity = Entity;
        var actor = Host.Actor(Actor);
        if (((entity.Flags0 & 0x100000u) != 0) != back)
        {
            Advance(7);
        }
        else if ((entity.Flags12C & 0x20u) == 0)
        {
            entity.Flags12C |= 0x20u;
            actor.Counter = 0;
            Host.Sound.PlayOrStopSound(8, 3);
            if (!back)
            {
                // The forward run seeds Step with the current position. The back run keeps
                // whatever Step already holds, so it continues from where the last slide left the
                // drawn position.
                actor.Step = Host.ActorPosition(Actor);
            }
        }
        else if (++actor.Counter < ImmediateOrVariable(3))
        {
            var axis = ImmediateOrVariable(5);
            var position = actor.Step;
            // Axis 0x1000 lowers Y and 0x1001 raises it, by the offset-1 value shifted left 4 on
            // each step. Any other axis value is an angle offset added to RotationY.
            var horizontal = axis is 0x1000 or 0x1001;
            if (horizontal)
            {
                var rise = ImmediateOrVariable(1) << 4;
                position = position with { Y = axis == 0x1000 ? position.Y - rise : position.Y + rise };
                actor.Step = position;
                Host.SetDrawnPosition(Actor, null, (int)(short)(position.Y >> 0x10), null);
            }
            else
            {
                // The angle is RotationY plus the axis minus 0x400. X moves by the cosine and Z by
                // the negated sine, both scaled by the offset-1 value, with both signs flipped
                // when sliding back.
                var angle = (short)actor.RotationY + axis - 0x400;
                var outward = Battling.BattlingMath.Cos(angle) * ImmediateOrVariable(1);
                var forward = Battling.BattlingMath.Sin(angle) * ImmediateOrVariable(1);
                if (!back)
                {
                    position = position with { X = position.X + outward, Z = position.Z - forward };
                }
                else
                {
                    position = position with { X = position.X - outward, Z = position.Z + forward };
                }
                actor.Step = position;
                Host.SetDrawnPosition(Actor, (int)(short)(position.X >> 0x10), null, (int)(short)(position.Z >> 0x10));
            }
        }
        else
        {
            actor.Counter = 0;
            entity.Flags0 = back ? entity.Flags0 & ~0x100000u : entity.Flags0 | 0x100000u;
            entity.Flags12C &= ~0x20u;
            Advance(7);
        }
        Host.ActorChanged(Actor, ActorChange.Rotation);
    }
}
