/*
 * Runs the field interpreter's opcodes for dialogue windows, sprite and turn drawing state,
 * encounter arming, exit walks, Gear boarding and jumps. Each handler reads its operands at byte
 * offsets from the opcode, changes the running entity's slot, the host's actor data or shared
 * control state, and then calls Advance to step past its bytes. A handler that must wait sets
 * Yielded and returns without advancing, so the same opcode runs again on a later frame. The
 * dialogue-opening opcodes share OpenDialogue, which checks its gates, allocates a window, works
 * out a screen position and tail, and hands a FieldDialogueRequest to the host. Walk and Jump are
 * called once per frame and advance only when their motion starts or ends, while FacingPass and
 * Ease run as a separate facing pass over every entity.
 */
using System;
using Bramezo.Battling;
using Bramezo.Disc;

namespace Bramezo.Field;

/// <summary>
/// The interpreter's handler cases: dialogue windows, drawing, encounters, exits, facing, Gear
/// boarding and jumps.
/// </summary>
public sealed partial class FieldInterpreter
{
    /// <summary>
    /// Dialogue windows. The drawn size is <c>Width</c> by <c>Height</c> cells.
    /// </summary>
    private void RegisterDialogue()
    {
        // Fixed-byte geometry: X is stored doubled and width tripled, so operands 40 and 10 give
        // WindowX 80 and WindowWidth 30. A width byte above 85 wraps when it is cast to byte.
        Register(0xCF, vm =>
        {
            var slot = vm.Entity;
            slot.WindowX = (short)(vm.U8(1) * 2);
            slot.WindowY = (short)vm.U8(2);
            slot.WindowWidth = (byte)(vm.U8(3) * 3);
            slot.WindowHeight = (byte)vm.U8(4);
            // Covers the opcode byte plus its four operand bytes.
            vm.Advance(5);
        });

        // Same as 0xCF, but with two-byte immediate-or-variable operands at offsets 1, 3, 5, 7 and
        // 9. X and Y are not scaled here, the width is still tripled, and this form also sets
        // WindowFlags.
        Register(0xD0, vm =>
        {
            var slot = vm.Entity;
            slot.WindowX = (short)vm.ImmediateOrVariable(1);
            slot.WindowY = (short)vm.ImmediateOrVariable(3);
            slot.WindowWidth = (byte)(vm.ImmediateOrVariable(5) * 3);
            slot.WindowHeight = (byte)vm.ImmediateOrVariable(7);
            slot.WindowFlags = (uint)vm.ImmediateOrVariable(9);
            vm.Advance(11);
        });

        // A nonzero byte zeroes the script geometry and flags, so OpenDialogue falls back to its
        // own computed placement. A zero byte closes this actor's window if it has one. Both paths
        // yield.
        Register(0xF4, vm =>
        {
            var slot = vm.Entity;
            if (vm.U8(1) != 0)
            {
                slot.WindowWidth = 0;
                slot.WindowX = 0;
                slot.WindowY = 0;
                slot.WindowHeight = 0;
                slot.WindowFlags = 0;
            }
            else
            {
                var index = vm.Host.DialogueWindows.Find(vm.Actor);
                if (index >= 0) vm.CloseWindow(index);
            }
            vm.Advance(2);
            vm.Yielded = true;
        });

        // Waits on this actor's window. With no window left, Set stores the entity's
        // DialogueChoice at 20 and the opcode advances. While a window exists, the handler yields
        // without advancing, so a later frame takes the no-window path once the window is closed.
        Register(0x9C, vm =>
        {
            var index = vm.Host.DialogueWindows.Find(vm.Actor);
            if (index < 0)
            {
                vm.Budget += 8;
                vm.Set(20, vm.Entity.DialogueChoice);
                vm.Advance(1);
                return;
            }

            int source = vm.Host.DialogueWindows[index].Actor;
            // The window's owner must index the entity table, or the handler throws.
            if ((uint)source >= (uint)vm.Entities.Length)
                throw vm.Error($"9c: dialogue window actor {source} has no script entity");

            vm.Yielded = true;
            // The window is only closed when the owner's entity has Flags4 bit 0x200 set.
            if ((vm.Entities[source].Flags4 & 0x200u) == 0)
                return;                                // retail flag 0x200
            var windowFlags = vm.Entity.WindowFlags;
            // The high half holds the style that OpenDialogue wrote there when byte 3 overrode it,
            // and the low half is used otherwise. For example, flags 0x00050004 read style 5,
            // whose bit 0 keeps the window open.
            if ((((windowFlags >> 16) != 0 ? windowFlags >> 16 : windowFlags & 0xFFFF) & 1) != 0)
                return;

            // EndSlot runs before the close unless the current slot's priority is 7.
            if (vm.Entity.Current.Priority != 7)
                vm.EndSlot();
            vm.CloseWindow(index);
            vm.Yielded = true;
        });

        // Sets up a choice on this actor's window. It yields without advancing while the text
        // still runs, and goes on once Stopped is 1 or both Timer and EndPending are nonzero.
        Register(0xA9, vm =>
        {
            var index = vm.Host.DialogueWindows.Find(vm.Actor);
            if (index >= 0)
            {
                vm.Budget += 8;
                var window = vm.Host.DialogueWindows[index];
                var text = window.Text;
                if (text.Stopped != 1 && (text.Timer == 0 || text.EndPending == 0))
                {
                    vm.Yielded = true;
                    return;
                }
                window.Choice = 0;
                // 255 stays in DialogueChoice until a choice replaces it, and 0x9C copies this
                // field out.
                vm.Entity.DialogueChoice = 255;
                // The high nibble is the first choice and the low nibble the last. For example,
                // 0x13 gives ChoiceFirst 1 and ChoiceCount 3.
                int range = vm.U8(1);
                window.ChoiceFirst = (short)(range >> 4);
                window.ChoiceCursor = 0;
                window.ChoiceCount = (short)((range & 0xF) - (range >> 4) + 1);
                text.Colour(0xEF, 0x1E, 0xF0);
            }
            vm.Advance(2);
            vm.Yielded = true;
        });

        // 0xFD, 0xFE and 0xFF pick the characters in party slots 0, 1 and 2. 0xFC becomes 255,
        // which OpenDialogue treats as no portrait, skipping the portrait request and the portrait
        // layout. Other values are kept as their low byte.
        Register(0x10D, vm =>
        {
            int requested = vm.ImmediateOrVariable(2);
            int resolved = requested switch
            {
                0xFF => vm.Host.PartyCharacter(2),
                0xFE => vm.Host.PartyCharacter(1),
                0xFD => vm.Host.PartyCharacter(0),
                0xFC => 255,
                _ => requested,
            };
            vm.Entity.DialoguePortrait = (byte)resolved;
            vm.Advance(4);
        });

        Register(0xD6, vm =>
        {
            int mode = vm.ImmediateOrVariable(1);
            // Modes 0, 1 and 2 pass 8, 6 and 4 as the second argument, and any other mode passes
            // -1.
            vm.Host.DialogueTransition(mode, mode switch { 0 => 8, 1 => 6, 2 => 4, _ => -1 });
            vm.Advance(3);
        });

        // These four opcodes differ only in mode and all anchor on the running actor. Modes 0 and
        // 3 honour the script's window geometry and place the window from the actor, while modes 1
        // and 2 get a fixed 72 by 4 window at screen centre.
        Register(0xD2, vm => vm.OpenDialogue(vm.Actor, 0));
        Register(0xF5, vm => vm.OpenDialogue(vm.Actor, 3));
        Register(0xD3, vm => vm.OpenDialogue(vm.Actor, 1));
        Register(0x03, vm => vm.OpenDialogue(vm.Actor, 2));

        // Same as 0xD2, but the anchor actor comes from an operand.
        Register(0xD4, vm => vm.OpenAnchored());

        // Copies the anchor actor's portrait into this entity before opening as 0xD4 does. Anchor
        // 255 skips the copy, and OpenAnchored then skips the opcode.
        Register(0xFC, vm =>
        {
            int anchor = vm.ActorOperand(1);
            if (anchor != 255)
            {
                if ((uint)anchor >= (uint)vm.Entities.Length)
                    throw vm.Error($"fc: anchor actor {anchor} has no script entity");
                vm.Entity.DialoguePortrait = vm.Entities[anchor].DialoguePortrait;
            }
            vm.OpenAnchored();
        });
    }

    /// <summary>
    /// Only State is cleared; the window's other fields keep their values.
    /// </summary>
    private void CloseWindow(int index) =>
        Host.DialogueWindows[index].State = 0;

    /// <summary>
    /// Anchor 255 skips the whole six-byte instruction without opening anything.
    /// </summary>
    private void OpenAnchored()
    {
        int anchor = ActorOperand(1);
        if (anchor == 255)
        {
            Advance(6);
            return;
        }
        // This shifts the operand base by one byte, so OpenDialogue's U16(1) and U8(3) read the
        // message id and style byte after the actor operand. On success that makes five bytes in
        // all. On a wait, Advance(-1) restores the position so the opcode retries.
        Advance(1);
        if (OpenDialogue(anchor, 0) < 0) Advance(-1);
    }

    /// <summary>Returns 0 when the window opens, -1 when it waits.</summary>
    private int OpenDialogue(int anchor, int mode)    // 0=d2/d4/fc 1=d3 2=03 3=f5
    {
        var windows = Host.DialogueWindows;
        var slot = Entity;
        // Budget grows by 32 even on frames that end up waiting.
        Budget += 32;

        // Any of these gates makes the call wait: dialogue is suppressed, an open already counted,
        // the disc is busy with no movie request, or a portrait is set and its request returns
        // negative. Waiting returns -1 without advancing.
        if (Host.DialogueSuppressed || DialoguesOpened != 0
            || (Host.Movie.Request == 0 && Host.DiscBusy)
            || (slot.DialoguePortrait != 255
                && windows.Portraits.Request(slot.DialoguePortrait, ref slot.Flags12C,
                    windows, Host.PortraitFiles, Host.UploadPortrait) < 0))
        {
            Yielded = true;
            return -1;
        }
        // While this counter is nonzero, every later call stops at the gate above.
        DialoguesOpened++;

        // An actor with an open window gets it closed and waits. The retry then finds no window
        // and goes on.
        int existing = windows.Find(Actor);
        if (existing >= 0)
        {
            Yielded = true;
            CloseWindow(existing);
            return -1;
        }

        Budget += 8;
        int messageId = U16(1);
        int width, height;
        // With every window in use, the oldest is closed and the call waits for it. Oldest
        // returning Unlimited leaves no window to reclaim, which throws.
        if (!windows.AnyFree())
        {
            var oldest = windows.Oldest();
            if (oldest != Unlimited)
            {
                CloseWindow(oldest);
                Yielded = true;
                return -1;
            }
            throw Error("8009c5a8: no free dialogue window and none in use (80080760 returned 0xffff)");
        }
        int windowIndex = windows.Allocate();

        // Counts the windows not closing and ORs their flags. Bit 128 of the result feeds the
        // above-or-below choice below.
        int openCount = 0;
        int existingFlags = 0;
        foreach (var window in windows.Windows)
        {
            if (window.Closing == 0)
            {
                openCount++;
                existingFlags |= window.Flags;
            }
        }

        (width, height) = BramezoText.WindowCells(Host.DialogueBlock, messageId);

        // Modes 0/3 take the script's window size where it set one.
        if (mode is 0 or 3)
        {
            if (slot.WindowWidth != 0) width = slot.WindowWidth;
            if (slot.WindowHeight != 0) height = slot.WindowHeight;
        }

        // The low 16 bits of the script flags are the style, and WindowFlags is cut down to them.
        // A nonzero byte 3 replaces the style's low byte and records the new style in the high
        // half, where 0x9C reads it. For example, flags 0x0123 with byte 0x45 give style 0x0145
        // and WindowFlags 0x01450123.
        var windowFlags = slot.WindowFlags;
        int style = (int)(windowFlags & 0xFFFF);
        slot.WindowFlags = (uint)style;
        int low = U8(3);
        if (low != 0)
        {
            style = (style & 0xFF00) | low;
            slot.WindowFlags |= (uint)(style << 16);
        }
        // Bits 4 and 5 of the style pick the placement: 1 is the high half, 2 the low half, 0
        // follows the camera, and 3 throws.
        int placement = (style >> 4) & 3;
        int ax2 = 0;
        int ay = 16;

        // Portrait windows use a fixed layout unless style bit 1 is set.
        bool lowerHalf = slot.DialoguePortrait != 255 && (style & 2) == 0;
        bool below;
        switch (placement)
        {
            case 1: below = false; break;            // fixed high half
            case 2: below = true; break;             // fixed low half
            case 0:
                // Subtracts the camera octant from the actor's octant in Flags12C bits 9 to 11,
                // modulo 8. Results 0 to 4 go low unless an open window already has bit 128;
                // results 5 to 7 go low if one has it or any window is open. For example, bits 3
                // and octant 6 give 5.
                int signedOrbit = CameraOctant();
                int relative = (((int)((slot.Flags12C >> 9) & 7)) - signedOrbit) & 7;
                below = relative < 5 ? (existingFlags & 128) == 0
                                     : (existingFlags & 128) != 0 || openCount != 0;
                break;
            default:
                throw Error($"8009c5a8: placement 3 (style flags 0x{style:x}) positions the window " +
                    "from an unset screen point");
        }
        // Bit 128 marks a low window; later opens see it in existingFlags.
        windows[windowIndex].Flags = (ushort)(below ? 129 : 1);

        // Here ax2 is a horizontal centre and ay a top edge. Mode 0 sits 48 below the anchor's
        // screen point or height*14+36 above it. For example, anchorY 100 and height 3 put the top
        // at 22.
        if (mode is 0 or 3)
        {
            var anchorScreen = Host.ActorScreenPoint(anchor, -64);
            int anchorX = anchorScreen.Item1, anchorY = anchorScreen.Item2;
            ax2 = anchorX;
            if (mode == 0)
            {
                if (below) ay = anchorY + 48;              // below the actor's head
                else ay = anchorY - height * 14 - 36;      // above it
            }
            else
            {
                ax2 = 320 / 2;                              // mode 3: anchors at screen centre
                if (below) ay = 148;
                else ay = 20;
            }

            // Portrait windows widen to at least TriggerQuadSize plus 17 cells and get height 4,
            // at a fixed top of 148 or 16.
            if (lowerHalf) { width = Math.Max(width, TriggerQuadSize) + 17; height = 4; ay = below ? 148 : 16; }
        }
        else { width = 72; height = 4; ax2 = 320 / 2; if (below) ay = 148; else ay = 16; }

        // Turns the centre into a left edge, then clamps the window into a 320 by 240 screen. The
        // right-edge test runs after the left one, so a 72-wide window first clamps to 12 and then
        // ends at 320-28-288 = 4.
        ax2 -= 8 + (width * 2);
        if (ax2 < 12) ax2 = 12;
        if (ax2 + 16 + (width * 4) >= 320 - 11) ax2 = 320 - 28 - (width * 4);
        if (ay < 16) ay = 16;
        if (ay + 8 + (height * 14) >= 240 - 27) ay = 240 - 36 - (height * 14);
        // These overrides come after the clamps, so script-set positions and sizes are not limited
        // to the screen.
        if (mode is 0 or 3)
        {
            // The script's window position and size override the placed ones.
            if (slot.WindowX != 0) ax2 = slot.WindowX;
            if (slot.WindowY != 0) ay = slot.WindowY;
            if (slot.WindowWidth != 0) width = slot.WindowWidth;
            if (slot.WindowHeight != 0) height = slot.WindowHeight;
            // Portrait windows stay four rows tall even over a script height.
            if (lowerHalf) height = 4;
        }

        if ((style & 64) != 0) windows[windowIndex].Flags |= 64;
        // Style bits 2 and 3 choose the tail. Zero compares the anchor's facing octant with the
        // camera octant: Direction106 0x0A00 gives octant 5, and with camera octant 2 the test
        // (5-2+1)&7 gives 4, which selects 0x400. Bits 4 and 12 force 0x400, and 8 gives 0.
        int tailDirection;
        switch (style & 12)
        {
            case 0:
            {
                int signedOrbit = CameraOctant();
                // The zero case needs the anchor to have a script entity.
                if ((uint)anchor >= (uint)Entities.Length)
                {
                    throw Error($"8009c5a8: anchor actor {anchor} has no script entity");
                }
                short anchorFacing = (short)Host.Actor(anchor).Direction106;
                tailDirection = ((((anchorFacing >> 9) - signedOrbit + 1) & 7) < 4 ? 0 : 1) * 0x400;
                break;
            }
            case 4:
            case 12: tailDirection = 0x400; break;
            default: tailDirection = 0; break;
        }

        var request = new FieldDialogueRequest(
            (short)ax2, (short)ay,
            messageId, windowIndex,
            width, height,
            Actor, anchor,
            mode, tailDirection, style);
        Host.OpenDialogueWindow(in request);
        // Marks the window's bit as open.
        windows.OpenMask |= (ushort)(1 << windowIndex);
        // Sets bit 15 of the speaker's direction and publishes it.
        Host.Actor(Actor).Direction |= 0x8000;
        Host.ActorChanged(Actor, ActorChange.Direction);
        // Covers the opcode, the two-byte message id and the style byte.
        Advance(4);
        return 0;
    }

    /// <summary>Sprite blending, sprite pages, sprite signals, rig records and turn settings.</summary>
    private void RegisterDrawing()
    {
        // Opcodes above 0xFF use two bytes, as the fe-prefixed error texts show, so their operands
        // start at offset 2.
        Register(0x15E, vm =>
        {
            vm.Host.SpriteBlend(vm.Actor, vm.ImmediateOrVariable(2));
            vm.Advance(4);
        });

        // One sprite page. The column goes into Flags12C under the 0xF003FFFF mask, and the row's
        // low nine bits go into Flags130. Flags12C bits 16 and 17 hold 1 here and 2 in 0x1A7,
        // matching the number of pages sent. For example, words 0x23 and 5 give column 3 and row
        // 517, so the host gets (192, 517) and Flags130 keeps 5.
        Register(0x1A6, vm =>
        {
            var (column, row) = vm.PageEntry(2);
            var slot = vm.Entity;
            slot.Flags12C = (slot.Flags12C & 0xF003FFFFu) | (uint)(column << TriggerQuadSize);
            slot.Flags130 = (slot.Flags130 & 0xFFFFFE00u) | (uint)(row & 511);
            slot.Flags12C = (slot.Flags12C & 0xFFFCFFFFu) | 0x10000u;
            vm.Host.SpritePages(vm.Actor, new (int, int)[] { ((short)(column << 6), (short)row) });
            vm.Advance(6);
        });

        // Two pages: the second column goes into Flags130 bits 15 to 18 and the second row into
        // bits 19 to 27.
        Register(0x1A7, vm =>
        {
            var (column, row) = vm.PageEntry(2);
            var (secondColumn, secondRow) = vm.PageEntry(6);
            var slot = vm.Entity;
            slot.Flags12C = (slot.Flags12C & 0xF003FFFFu) | (uint)(column << TriggerQuadSize);
            slot.Flags130 = (slot.Flags130 & 0xFFFFFE00u) | (uint)(row & 511);
            slot.Flags130 = (slot.Flags130 & 0xFFF801FFu) | (uint)(secondColumn << 15);
            slot.Flags130 = (slot.Flags130 & 0xF007FFFFu) | (uint)((secondRow & 511) << 19);
            slot.Flags12C = (slot.Flags12C & 0xFFFCFFFFu) | 0x20000u;
            vm.Host.SpritePages(vm.Actor, new (int, int)[]
            {
                ((short)(column << 6), (short)row),
                ((short)(secondColumn << 6), (short)secondRow),
            });
            vm.Advance(10);
        });

        // Reads a party member's sprite signal into the variables named by the words at offsets 2
        // and 4. Slots above 2 throw, and an empty slot writes 0 to both. The signal is cleared
        // afterwards unless it is 1.
        Register(0x1C1, vm =>
        {
            vm.Budget += 4;
            int partySlot = vm.ImmediateOrVariable(6);
            if ((uint)partySlot > 2)
                throw vm.Error($"fe c1: party slot {partySlot} (retail reads 8005a444 + 4 * slot past the three slots)");
            int member = vm.Host.PartyActor(partySlot);
            if (member == 0xFF)
            {
                vm.Set(vm.U16(2), 0);
                vm.Set(vm.U16(4), 0);
                vm.Advance(8);
                return;
            }
            vm.Target(member, "fe c1");
            int signal = vm.Host.SpriteSignal(member) & Unlimited;
            vm.Set(vm.U16(2), signal);
            vm.Set(vm.U16(4), member);
            if (signal != 1)
                vm.Host.ClearSpriteSignal(member);
            vm.Advance(8);
        });

        // The first operand fills the top four bits and the second the low twelve, so 2 and 0x34
        // give 0x2034.
        Register(0x1C5, vm =>
        {
            vm.Host.Actor(vm.Actor).RigRecord =
                (ushort)((vm.ImmediateOrVariable(2) << 12) | vm.ImmediateOrVariable(4));
            vm.Host.ActorChanged(vm.Actor, ActorChange.RigRecord);
            vm.Advance(6);
        });

        Register(0x15B, vm =>
        {
            // FacingPass uses this rate unless the entity's Flags4 bit 0x2000 is set.
            vm.Host.Actor(vm.Actor).TurnRate11E = (short)vm.ImmediateOrVariable(2);
            vm.Advance(4);
        });

        Register(0xDD, vm =>
        {
            // The mode byte at offset 5 is shared, and each Operand call pairs an offset with its
            // own bit of it.
            int operands = vm.U8(5);
            var drawn = vm.Host.Actor(vm.Actor);
            drawn.SpriteDrawMode = vm.Operand(1, operands, 128) & 3;
            drawn.SpriteLift = (short)vm.Operand(3, operands, 64);
            vm.Host.ActorChanged(vm.Actor, ActorChange.SpriteLook);
            vm.Advance(6);
        });

        Register(0x11D, vm =>
        {
            int operands = vm.U8(8);
            var control = vm.Host.Control;
            // Reads three steps at offsets 2, 4 and 6 using bits 128, 64 and 32 of byte 8, then
            // sets TurnFlags bit 7.
            for (int i = 0; i < 3; i++)
                control.TurnSteps[i] = (short)vm.Operand(2 + 2 * i, operands, 128 >> i);
            control.TurnFlags |= 128;
            vm.Advance(9);
        });

        Register(0x170, vm =>
        {
            // The result is truncated to a byte, so 0x81 gives 1 and 0 gives 0x80.
            vm.Host.Control.TurnFlags = (byte)(vm.ImmediateOrVariable(2) - 128);
            vm.Advance(4);
        });

        Register(0x1CE, vm =>
        {
            vm.Rigs.FrameWord = (short)vm.ImmediateOrVariable(2);
            vm.Advance(4);
        });

        Register(0x16A, vm =>
        {
            vm.Host.Control.DrawBoundary = (short)vm.ImmediateOrVariable(2);
            vm.Advance(4);
        });

        // Arms the object turn globals the object move cases consume.
        Register(0x16F, vm =>
        {
            // Note the order: Z comes before Y in the operands.
            int operands = vm.U8(8);
            vm.ObjectTurnX = (short)vm.Operand(2, operands, 128);
            vm.ObjectTurnZ = (short)vm.Operand(4, operands, 64);
            vm.ObjectTurnY = (short)vm.Operand(6, operands, 32);
            vm.Advance(9);
        });
    }

    /// <summary>A sprite page entry: the page column in the low four bits, and the row from the
    /// remaining bits and the following operand.</summary>
    private (int, int) PageEntry(int at)
    {
        // For example, 0x23 followed by 5 gives column 3 and row (2<<8)+5 = 517.
        int word = ImmediateOrVariable(at);
        return (word & 15, ((word >> 4) << 8) + ImmediateOrVariable(at + 2));
    }

    private void RegisterEncounters()
    {
        Register(0xF7, vm =>
        {
            // Arms the encounters from two operands and the kernel random source.
            vm.Host.Encounters.Arm(vm.ImmediateOrVariable(1), vm.ImmediateOrVariable(3), vm.Host.KernelRandom);
            vm.Advance(5);
        });
    }

    /// <summary>
    /// Makes no step while the field isn't running, ready or exiting, music is pending at -1, the
    /// period is zero, PlayerHold reads -1, music is streaming or the field loop has stopped.
    /// Otherwise a true Step starts the armed formation.
    /// </summary>
    private void RandomEncounter()
    {
        var encounters = Host.Encounters;
        var control = Host.Control;
        if (control.Running == 0 || control.Ready == 0 || control.Exit == 0
            || Host.Sound.PendingMusic == -1 || encounters.Period == 0
            || (short)control.PlayerHold == -1 || Host.MusicStreaming || !Host.FieldLoopRunning)
            return;
        if (encounters.Step(Host.KernelRandom))
            Host.StartEncounter(encounters.Formation);
    }

    /// <summary>The exit walks: the controlled actor walks out ahead of the actor (0x47) or to a
    /// point (0x168).</summary>
    private void RegisterExits()
    {
        // Waits until control is running and ready and the field isn't busy. It then sets bit 0x80
        // on the controlled entity and walks at angle 992 every frame until arrival advances the
        // opcode.
        Register(0x47, vm =>
        {
            var control = vm.Host.Control;
            if (control.Running == 0 || control.Ready == 0 || vm.Host.FieldBusy)
            {
                vm.Yielded = true;
                return;
            }
            int controlled = vm.Host.ControlledActor;
            if ((uint)controlled >= (uint)vm.Entities.Length)
                throw vm.Error($"47: the controlled actor {controlled} has no script entity");
            vm.Entities[controlled].Flags0 |= 0x80;
            vm.ExitWalk(992);
        });

        // Walks the controlled actor to a point. The first frame saves its Flags0 in
        // WalkKeptFlags, so on arrival bit 0x80 is cleared only if it was clear before, and then
        // the saved value is reset.
        Register(0x168, vm =>
        {
            var control = vm.Host.Control;
            if (control.Running == 0 || control.Ready == 0 || vm.Host.FieldBusy)
            {
                vm.Yielded = true;
                return;
            }
            int operands = vm.U8(6);
            int x = vm.Operand(2, operands, 128);
            int z = vm.Operand(4, operands, 64);
            int controlled = vm.Host.ControlledActor;
            if ((uint)controlled >= (uint)vm.Entities.Length)
                throw vm.Error($"fe 68: the controlled actor {controlled} has no script entity");
            var entity = vm.Entities[controlled];
            if (control.WalkKeptFlags == 0)
                control.WalkKeptFlags = entity.Flags0;
            entity.Flags0 |= 0x80;
            if (!vm.Walk(0, x, z))
                return;
            if ((control.WalkKeptFlags & 0x80) == 0)
                vm.Entities[vm.Host.ControlledActor].Flags0 &= ~0x80u;
            control.WalkKeptFlags = 0;
        });
    }

    private void ExitWalk(int angle) => Walk(angle, null, null);

    /// <summary>One frame of the controlled actor's walk. Returns true once it arrives or stays
    /// stuck, after advancing past the opcode.</summary>
    private bool Walk(int angle, int? x, int? z)
    {
        bool toPoint = x.HasValue;
        var control = Host.Control;
        // Walk sets PlayerHold to -1 each frame, which holds RandomEncounter back during the walk.
        control.PlayerHold = -1;
        int controlled = Host.ControlledActor;
        var entity = Entities[controlled];
        var drawn = Host.Actor(controlled);
        entity.Flags4 |= 0x38;
        drawn.ObjectSpeed = 0x80000;
        // Only the integer parts of the position are compared, truncated to short.
        Fixed3 position = Host.ActorPosition(controlled).Integer;
        int fromX = (short)position.X;
        int fromZ = (short)position.Z;
        // Exit walks yield when control isn't running or ready. While Exit is set, they request
        // the field change from operands 2 and 4 on every frame.
        if (!toPoint && (control.Running == 0 || control.Ready == 0))
            Yielded = true;
        if (!toPoint && control.Exit != 0)
            RequestFieldChange(ImmediateOrVariable(2), ImmediateOrVariable(4));

        int targetX, targetZ;
        if (toPoint)
        {
            targetX = x.Value;
            targetZ = z.Value;
        }
        else
        {
            var self = Host.Actor(Actor);
            Fixed3 origin = Host.ActorPosition(Actor).Integer;
            // The target is 40 units out from the actor's forward point, along RotationY plus
            // angle minus 1024 in 4096-step angles; the >>12 drops the fixed-point scale of Cos
            // and Sin.
            int heading = (short)self.RotationY + angle - 1024;
            targetX = (short)(self.ForwardX + (short)origin.X) + ((BattlingMath.Cos(heading) * 40) >> 12);
            targetZ = (short)(self.ForwardZ + (short)origin.Z) + ((-(BattlingMath.Sin(heading) * 40)) >> 12);
        }

        int deltaX = targetX - fromX;
        int deltaZ = targetZ - fromZ;
        // Arrival means coming within 16 units, or staying at the previous position for 65 frames
        // in a row.
        bool arrived = Root(deltaX, deltaZ) <= 16;
        if (!arrived)
        {
            if (drawn.Previous == position) drawn.StuckFrames++;
            else drawn.StuckFrames = 0;
            arrived = drawn.StuckFrames >= 65;
        }
        Yielded = true;

        // On arrival the actor stops with direction bit 15 set and animation 0, and its current
        // state is cleared. Point walks also drop the Flags4 bits set above. The advance covers 7
        // bytes for 0x168 and 6 for 0x47.
        if (arrived)
        {
            ushort facing = (ushort)(drawn.Direction106 | 0x8000);
            drawn.Direction = facing;
            drawn.Direction106 = facing;
            drawn.ObjectSpeed = 0;
            drawn.Animation = 0;
            Host.ActorChanged(controlled, ActorChange.Direction);
            PlayAnimation(controlled);
            var current = entity.Current;
            current.State = Unlimited;
            current.Flags &= ~0x01800000u;
            entity.Flags0 &= ~0x00200000u;
            if (toPoint)
                entity.Flags4 &= ~0x38u;
            drawn.StuckFrames = 0;
            Advance(toPoint ? 7 : 6);
            return true;
        }

        // Otherwise the actor faces the target, with the negated Ratan2 masked to 0 to 4095.
        ushort direction = (ushort)(-Host.Ratan2(deltaZ, deltaX) & 4095);
        drawn.Direction = direction;
        drawn.Direction106 = direction;
        Host.ActorChanged(controlled, ActorChange.Direction);
        return false;
    }

    /// <summary>Eases each drawn object's facing toward its goal and publishes it, then counts the
    /// snap frames down.</summary>
    public void FacingPass()
    {
        for (int i = 0; i < Entities.Length; i++)
        {
            var entity = Entities[i];
            // Skips entities without any of ObjectFlags 0xF40, entities carrying bit 32 (which
            // BoardGear sets), entities with Flags4 bit 0x100000, and entities whose Flags4 0x600
            // bits equal exactly 0x200.
            if ((entity.ObjectFlags & 0xF40) != 0 && (entity.ObjectFlags & 32) == 0
                && (entity.Flags4 & 0x100000) == 0 && (entity.Flags4 & 0x600) != 0x200)
            {
                var drawn = Host.Actor(i);
                // Flags0 bit 0x8000 freezes the eased facing, but the facing is still published.
                if ((entity.Flags0 & 0x8000) == 0)
                {
                    int goal, rate;
                    if ((drawn.Material & 0x200000) != 0 && (entity.Flags0 & 0x1800) == 0)
                    {
                        // Material bits 11 to 13, minus 2, give one of eight directions at 512
                        // each, so bits value 1 gives 3584. A rate of 512 reaches each such goal
                        // in one step.
                        goal = (((drawn.Material >> 11) - 2) & 7) << 9;
                        rate = 512;
                    }
                    else
                    {
                        goal = (short)drawn.Direction106;
                        rate = (entity.Flags4 & 0x2000) != 0 ? TurnRate : drawn.TurnRate11E;
                    }
                    drawn.Direction108 = (ushort)Ease((short)drawn.Direction108, goal, rate, FacingSnapFrames);
                }
                // DrawHeld stops publishing but not easing.
                if (!Host.Control.DrawHeld)
                    Host.ObjectFacing(i, (short)drawn.Direction108, (entity.Flags4 & 0x1000000) != 0);
            }
        }
        // Counts down once per pass, after every entity, so Ease snaps while the count is nonzero.
        if (FacingSnapFrames != 0) FacingSnapFrames--;
    }

    /// <summary>
    /// The gliding turn: steps <paramref name="current"/> toward <paramref name="goal"/> by
    /// <paramref name="rate"/> the short way round, never past the goal. A snap countdown returns
    /// the goal at once.
    /// </summary>
    internal static int Ease(int current, int goal, int rate, int snapFrames)
    {
        // Angles wrap at 4096. For example, 100 toward 4000 at rate 64 goes 36, 4068, 4004 and
        // then 4000, where the overshoot check clamps.
        if (snapFrames != 0) return goal & 4095;
        int stepped = current;
        // Forward turn distance: -rate while the distance is under half a turn, else +rate.
        if (((current - goal) & 4095) < 2048)
        {
            stepped = current - rate;
            if (((stepped - goal) & 4095) >= 2048) stepped = goal;
        }
        else
        {
            stepped = current + rate;
            if (((stepped - goal) & 4095) < 2048) stepped = goal;
        }
        return stepped & 4095;
    }

    private void RegisterGearBoarding()
    {
        // Boards when the running actor is one of the three Gear actors and that party slot isn't
        // already in gear.
        Register(0x11F, vm =>
        {
            int slot = vm.GearSlotOf(vm.Actor);
            if (slot != 0xFF && !vm.Host.PartySlotInGear(slot))
                vm.BoardGear(slot);
            vm.Advance(2);
        });

        Register(0x120, vm =>
        {
            // Slots above 2 throw. Leaving needs a character in the slot and that slot in gear.
            int slot = vm.U8(2);
            if (slot > 2)
                throw vm.Error($"fe 20 names party slot {slot}: retail reads 80062590 + 4*{slot} " +
                    $"and the campaign byte +0x22b1 + {slot}");
            if (vm.Host.PartyCharacter(slot) != 0xFF && vm.Host.PartySlotInGear(slot))
                vm.LeaveGear(slot);
            vm.Advance(3);
        });
    }

    /// <summary>
    /// Returns 0xFF when the actor is not a Gear actor.
    /// </summary>
    private int GearSlotOf(int actor)
    {
        for (int i = 0; i < 3; i++)
            if (GearActors[i] == actor) return i;
        return 0xFF;
    }

    /// <summary>
    /// Reached from 0x11F, so here the gear is the running actor. It swaps drawn objects with the
    /// member, hides itself, and sets ObjectFlags bit 32 so FacingPass skips it. The member gains
    /// Flags0 0x200 and loses 0x500, and both actors lose 0x1800.
    /// </summary>
    private void BoardGear(int slot)
    {
        int member = Host.PartyActor(slot);
        int gear = GearActors[slot];
        Target(member, "800ad4d4 (member)");
        Target(gear, "800ad4d4 (Gear actor)");
        Host.SwapDrawnObjects(Actor, member);
        Host.Actor(member).ModelPosition = Host.ActorPosition(member);
        Entity.ObjectFlags |= 32;
        Host.ActorVisible(Actor, false);
        var memberEntity = Entities[member];
        memberEntity.Flags0 = (memberEntity.Flags0 | 0x200u) & ~0x500u;
        Host.BoardGear(slot);
        Entities[gear].Flags0 &= ~0x1800u;
        memberEntity.Flags0 &= ~0x1800u;
        // Both actors play their idle animation.
        foreach (int actor in new[] { gear, member })
        {
            var host = Host.Actor(actor);
            host.Animation = host.IdleAnimation;
            PlayAnimation(actor);
        }
        Host.StopParticles(gear, 0);
        RecordGearPlace(slot);
    }

    // Records the member's field and layer, then its X and Z, at 42 + 6 * slot.
    private void RecordGearPlace(int slot)
    {
        // Writes three words per slot, so slot 1 uses 48, 50 and 52. The first holds the field's
        // low 12 bits with the layer at bit 14; the others hold integer X and Z. A slot with no
        // member records nothing.
        int member = Host.PartyActor(slot);
        if (member == 0xFF) return;
        var position = Host.ActorPosition(member);
        Set(42 + 6 * slot, (Host.CurrentField & 0xFFF) | (Host.ActorLayer(member) << 14));
        Set(44 + 6 * slot, (short)(position.X >> 16));
        Set(46 + 6 * slot, (short)(position.Z >> 16));
    }

    private void LeaveGear(int slot)
    {
        int member = Host.PartyActor(slot);
        int gear = GearActors[slot];
        Target(member, "800acfd0 (member)");
        Target(gear, "800acfd0 (Gear actor)");

        // The host leaves the gear before the drawn objects swap back.
        Host.LeaveGear(slot);

        Host.SwapDrawnObjects(gear, member);

        var gearEntity = Entities[gear];
        var memberEntity = Entities[member];
        // Clears ObjectFlags bits 7 to 11 and sets 0x200, then clears bit 5 so FacingPass handles
        // the gear again.
        gearEntity.ObjectFlags = (ushort)((gearEntity.ObjectFlags & 0xF07F) | 0x200);
        gearEntity.ObjectFlags &= unchecked((ushort)~0x20);
        Host.ActorVisible(gear, true);
        gearEntity.Flags0 &= ~0x00000001u;
        // The gear takes the member's floor, position and matrix before it is shown there.
        StandAt(gear, member);
        Host.Actor(member).ModelPosition = Host.ActorPosition(member);
        memberEntity.Flags0 |= 0x00000400;           // bit 10
        memberEntity.Flags0 &= ~0x00000300u;         // and lose bits 8 and 9
        gearEntity.Flags0 &= ~0x1800u;
        memberEntity.Flags0 &= ~0x1800u;

        var gearActor = Host.Actor(gear);
        var memberActor = Host.Actor(member);
        // The gear takes over the member's facing.
        gearActor.Direction108 = memberActor.Direction108;
        gearActor.Direction106 = memberActor.Direction106;
        Host.ActorChanged(gear, ActorChange.Direction);
        gearActor.Animation = gearActor.IdleAnimation;
        memberActor.Animation = memberActor.IdleAnimation;
        // The Gear plays record 6 once, then keeps its idle animation.
        ushort previousAnimation = gearActor.Animation;
        gearActor.Animation = 6;
        PlayAnimation(gear);
        gearActor.Animation = previousAnimation;
        PlayAnimation(member);
        RecordGearPlace(slot);
        Host.StopParticles(gear, 0);
    }

    /// <summary>The actor takes over <paramref name="from"/>'s floor state, position and matrix.</summary>
    private void StandAt(int actor, int from)
    {
        var a = Host.Actor(actor);
        var b = Host.Actor(from);
        // The target's Triangles array must be at least as long as the source's.
        b.Triangles.CopyTo(a.Triangles, 0);
        Host.SetActorLayer(actor, Host.ActorLayer(from));
        a.Elevation = b.Elevation;
        a.WalkHeight = b.WalkHeight;
        Host.SetSurfaceNormal(actor, Host.SurfaceNormal(from));
        Fixed3 position = Host.ActorPosition(from);
        Host.MoveActorTo(actor, position);
        Host.CopyActorMatrix(actor, from);
        a.ModelPosition = position;
    }

    /// <summary>The jump opcode.</summary>
    private void RegisterJump()
    {
        // Opcode 0x57: the jump's form is the low two bits of its mode word.
        Register(0x57, vm => vm.Jump());
    }

    private void Jump()
    {
        var actor = Actor;
        var host = Entity;
        var drawn = Host.Actor(actor);
        // Flags0 bit 16 is set on every frame of 0x57.
        host.Flags0 |= 1 << 16;

        int word = U8(1);
        switch (word & 3)
        {
            case 0:   // frame count at operand 8
                // Form 0 takes the frame count directly, with byte 10 bit 16 choosing how that
                // operand is read.
                JumpStart(Operand(8, U8(10), 16));
                break;
            case 1:   // target (x,z), speed at operand 8
            {
                int operands = U8(10);
                var position = Host.ActorPosition(actor);
                // Integer target minus the 16.16 position. The frame count is SquareRoot0 of the
                // summed squared integer deltas, divided by the speed.
                int deltaX = Operand(2, operands, 128) * 65536 - position.X;
                int deltaZ = Operand(4, operands, 64) * 65536 - position.Z;
                int speed = Operand(8, operands, 16);
                if (speed == 0) throw Error("57 form 1 divides the distance by a speed of 0");
                int distance = BattlingMath.SquareRoot0(
                    (short)(deltaX >> 16) * (short)(deltaX >> 16) +
                    (short)(deltaZ >> 16) * (short)(deltaZ >> 16));
                JumpStart(distance / speed);
                break;
            }
            case 2:    // frame count from the height to climb
            {
                int operands = U8(10);
                var position = Host.ActorPosition(actor);
                // Form 2 uses the negated speed and the integer height to climb, and frames come
                // from SquareRoot0 of their absolute difference.
                int speed = -Operand(8, operands, 16);
                int dy = (Operand(6, operands, 32) * 65536 - position.Y) >> 16;
                int frames = BattlingMath.SquareRoot0(Math.Abs(speed - dy));
                JumpStart(Math.Abs(frames));
                break;
            }
            default:  // 15 resurfaces, the others take one jump frame
            {
                // Any mode word with both low bits set lands here; only exactly 15 resurfaces.
                if (word == 15)
                {
                    Resurface();
                    break;
                }
                JumpFrame();
                break;
            }
        }
        Yielded = true;
    }

    /// <summary>Load a jump's physics.</summary>
    private void JumpStart(int frames)
    {
        // A count of zero becomes 1, so the divisions below never divide by zero.
        if (frames == 0) frames = 1;
        var drawn = Host.Actor(Actor);
        var position = Host.ActorPosition(Actor);
        var (targetX, targetY, targetZ) = JumpTarget(start: true);
        // Lift is minus Gravity*frames/2 plus the 16.16 height difference over frames. For 4
        // frames and a target 2 units up, that gives -2*Gravity + 32768.
        drawn.Lift = -(drawn.Gravity * frames / 2) + ((targetY * 65536) - position.Y) / frames;
        // Horizontal steps divide by frames+1, not frames.
        drawn.Step = new Fixed3(
            ((targetX * 65536) - position.X) / (frames + 1),
            0,
            ((targetZ * 65536) - position.Z) / (frames + 1));
        drawn.JumpFrames = (short)frames;
        drawn.Frames = 0;
        // Covers the whole instruction, up to the mode byte at offset 10.
        Advance(11);
    }

    /// <summary>The jump target. Bit 7 of the mode word places the target on a surface layer,
    /// and only a jump start stores that layer as the actor's walkmesh layer.</summary>
    private (int X, int Y, int Z) JumpTarget(bool start)
    {
        int operands = U8(10);
        int x = Operand(2, operands, 128);
        int z = Operand(4, operands, 64);
        // With bit 7 clear, operand 6 is an absolute height.
        if ((U8(1) & 128) == 0)
        {
            return (x, Operand(6, operands, 32), z);
        }
        int layer = Operand(6, operands, 32);
        // Otherwise operand 6 names a layer and the height comes from SurfaceAt, falling back to 0
        // when it returns negative.
        if (Host.SurfaceAt(layer, (short)x, (short)z, out int y) < 0)
        {
            y = 0;              // no found surface: point only
        }
        if (start) Host.SetActorLayer(Actor, (short)layer);
        return (x, y, z);
    }
}
