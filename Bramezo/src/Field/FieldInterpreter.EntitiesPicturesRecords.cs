/*
 * Gives the field interpreter three groups of work: party actor management, picture opcodes, and
 * record opcodes with the per-frame resume record. Party code resets entity records and drawn
 * actors, and shifts actors between the three host party slots. It also walks slots toward target
 * points until all three arrive. Picture and record handlers are registered as opcode lambdas or
 * methods. Each reads operands at byte offsets from the current instruction, changes Host state
 * (mostly Host.Pictures), then calls Advance with the instruction length. Returning with Yielded
 * set and no Advance leaves the instruction in place. RecordFrame calls StoreRecord before
 * stepping the clock, and StoreRecord writes its variables before copying the bank into
 * Host.RecordVariables.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    /// <summary>
    /// Resets both the interpreter's entity record and the host's drawn actor to fixed defaults.
    /// 0xff marks "none" for the portrait, sound mode, carrier, link, character and walk animation,
    /// the same sentinel the party code tests for.
    /// </summary>
    public void CreateEntity(int actor)
    {
        var e = Entities[actor];
        e.Flags0 = 0xb0;
        e.Flags4 = 0x800;
        // Every script slot is reset, so no thread survives from an earlier use of this actor
        // index.
        foreach (var track in e.Slots) track.Reset();
        // Only the bits under mask 0xf000e000 survive; all other Flags12C bits are cleared.
        e.Flags12C &= 0xf000e000u;
        e.Pc = 0; e.CurrentSlot = 0; e.WaitedSlot = 0;
        e.WindowX = e.WindowY = 0;
        e.WindowWidth = e.WindowHeight = 0;
        e.WindowFlags = 0;
        e.DialoguePortrait = 0xff;
        e.SoundMode = 0xff;
        var drawn = Host.Actor(actor);
        drawn.Radius = drawn.Width = drawn.Depth = 16;
        drawn.Height = 96;
        drawn.Carrier = 0xff;
        drawn.Linked = 0xff;
        drawn.Motion40 = drawn.Velocity = drawn.Step = default(Fixed3);
        drawn.ForwardX = drawn.ForwardZ = 0;
        drawn.IdleAnimation = 0;
        drawn.WalkAnimation = 0xff;
        drawn.Animation = 0;
        drawn.Counter = drawn.Counter3 = 0;
        drawn.Character = 0xff;
        drawn.AnimationSpeed = 256;
        drawn.Elevation = 0;
        drawn.ScaleX = drawn.ScaleY = drawn.ScaleZ = 4096;
        // All three direction words start as 0x8000, the same high bit that WalkSlotTo and
        // PlaceParty OR into any facing they write.
        drawn.Direction = drawn.Direction106 = drawn.Direction108 = 0x8000;
        drawn.File = -1;
        Array.Fill(drawn.Colours, (byte)128);
        drawn.RigRecord = 65535;
        // The kernel random value is truncated to 16 bits, so actors created together need not
        // share a starting frame count.
        drawn.Frames = (short)Host.KernelRandom();
    }

    // 设置解除同行角色
    private void LeaveParty()
    {
        // While a staged load is pending, the work goes to Park and the instruction is not
        // advanced past.
        if (StagedLoad != 0xff)
        {
            Park();
            return;
        }
        // The instruction is three bytes: opcode, sub-byte, and a character operand at offset 2.
        int character = CharacterOperand(U8(2));
        int slot = PartySlotOf(character);
        if (slot < 0) // the character is already out
        {
            Advance(3);
            return;
        }
        Host.LeaveParty(slot);
        // Before the field has started, only the host's party list changes; no actor is removed or
        // shifted.
        if (!Started) { Advance(3); return; }
        RemoveSlotActor(slot);
        // Closes the gap left by the removed slot. Removing slot 0 pulls slot 1 into 0 and then
        // slot 2 into 1. Removing slot 2 shifts nothing.
        for (int i = slot; i < 2; i++) ShiftSlotActor(i);
        // Control passes to the new head actor when one exists, otherwise to actor 0. Flags0 bits
        // 0x4400 are set and bit 0x80 cleared on that head.
        int head = Host.PartyActor(0);
        if (Host.PartyCharacter(0) != 0xff && head != 0xff)
        {
            Host.ControlledActor = head;
            Entities[head].Flags0 = (Entities[head].Flags0 | 0x4400u) & ~0x80u;
        }
        else Host.ControlledActor = 0;
        Advance(3);
    }

    // 取消角色定義
    private void RemoveSlotActor(int slot)
    {
        int actor = Host.PartyActor(slot);
        if (actor == 0xff) return;
        // The selected entity's Pc is captured before InitializeEntity runs, because that call may
        // reset the record being read.
        ushort pc = Entity.Pc;
        InitializeEntity(actor);
        var record = Entities[actor];
        record.ObjectFlags = (ushort)((record.ObjectFlags & 0xf07f) | 0x200);
        DrawAbsent(actor);
        Host.Actor(actor).Drawing = new FieldSpriteSetup(0, 0, 1, 0, 0, 1);
        record.Flags0 |= 0x20001u;
        record.Flags4 |= 0x100400u;
        // A removed actor that is the running actor keeps the saved Pc. Any other removed actor
        // resumes one byte past it.
        record.Pc = (ushort)(actor == Actor ? pc : pc + 1);
        // Yielded is cleared so the current thread is not held back by this removal.
        Yielded = false;
        Host.SetPartyActor(slot, 0xff);
    }

    private void ShiftSlotActor(int slot)
    {
        // Slot+1 is emptied even when it held no actor, so repeated shifts leave 0xff behind the
        // moved entries.
        int actor = Host.PartyActor(slot + 1);
        Host.SetPartyActor(slot, actor);
        Host.SetPartyActor(slot + 1, 0xff);
        if (actor == 0xff) return;
        var drawn = Host.Actor(actor);
        var setup = drawn.Drawing;
        // Scale bit 0x80 clear means the actor was drawn as a plain party member, so it is redrawn
        // for its new slot. A set bit keeps the old setup and passes Scale with the bit masked off
        // as the second field; for example 0x81 gives 1 there and 0x81 as Scale.
        if ((setup.Scale & 0x80) == 0)
        {
            DrawPartySprite(actor, Host.PartyCharacter(slot), slot, 1);
            drawn.Drawing = new FieldSpriteSetup(slot, slot, 1, 0, slot, 1);
            return;
        }
        DrawSprite(actor, new FieldSpriteSetup(setup.VramSlot, setup.Scale & 0x7f, setup.ClutBank, setup.ClutX, setup.Scale, setup.Mode));
    }

    private void BindGearActor()
    {
        // Slot operands of 3 and above are clamped to 2; negative ones raise an interpreter error
        // below.
        int slot = ImmediateOrVariable(1);
        if (slot >= 3) slot = 2;
        if (slot < 0) // the negative case of this binder is the interpreter's range error
            throw Error($"5c names party slot {slot}: retail writes 8006f990 + 4*{slot}");
        // The running actor is recorded as this slot's gear actor before any early exit, including
        // the no-gear path.
        GearActors[slot] = Actor;
        int character = Host.PartyCharacter(slot);
        if (character == 0xff || Host.CharacterGear(character) == 0xff)
        { DefaultDrawing(); Entity.Flags4 |= 0x800u; Advance(3); return; }
        // Each slot owns a 6-byte group of variables: map at 42, x at 44 and z at 46 for slot 0,
        // and 48, 50, 52 for slot 1.
        int map = Get(42 + slot * 6);
        int x = Get(44 + slot * 6);
        int z = Get(46 + slot * 6);
        // Compares the low 14 bits of the stored map word with the low 12 bits of the current
        // field; bits 14 and 15 give the walk layer. For example, map 0x4123 on field 0x123 is
        // local with layer 1.
        bool local = (map & 0x3fff) == (Host.CurrentField & 0xfff);
        bool visible = local;
        int layer = local ? (map >> 14) & 3 : 0;
        // A gear placed on another field is drawn at the origin on layer 0 and kept hidden.
        if (!local) { x = 0; z = 0; }
        // Hidden also when the slot is currently in its gear, or when the slot holds character 7.
        if (Host.PartySlotInGear(slot) || character == 7) visible = false;
        var record = Entity;
        record.ObjectFlags = (ushort)((record.ObjectFlags & 0xf07f) | 0x200);
        DrawPartySprite(Actor, character, slot, 1);
        var drawn = Host.Actor(Actor);
        drawn.Drawing = new FieldSpriteSetup(slot, slot, 1, 0, slot, 1);
        drawn.DrawnAsMember = false;
        record.ObjectFlags &= 0xffdf;
        Host.SetActorLayer(Actor, layer);
        Place(x, z);
        record.Flags0 = (record.Flags0 | 0x400u) & ~0x300u;
        if (!visible) record.ObjectFlags |= 0x20;
        Host.ActorVisible(Actor, visible);
        if (layer > Host.WalkLayers - 1) Host.SetActorLayer(Actor, 0);  // a layer past the board's walk range falls back to 0
        record.Flags0 |= 0x20000u;
        record.Flags4 |= 0xc00u;
        Advance(3);
    }

    private void RestartTrail()
    {
        // Zeroes the three trail indices, then records the controlled actor 32 times so the trail
        // restarts from its current state.
        Trail.Index[0] = Trail.Index[1] = Trail.Index[2] = 0;
        Host.IdleMarksSuppressed = false;
        for (int i = 0; i < 32; i++) RecordTrail(Host.ControlledActor);
    }

    private void GatherParty()
    {
        // Every slot walks to the leader's integer X and Z with direction 0xff, which keeps each
        // actor's own facing. Slot 0 is already at that point, so it arrives at once.
        var leader = Host.ActorPosition(Host.PartyActor(0)).Integer;
        int arrived = 0;
        for (int slot = 0; slot < 3; slot++)
            if (WalkSlotTo(slot, (short)leader.X, (short)leader.Z, 0xff)) arrived |= 1 << slot;
        // Yields every call; the instruction advances only once the arrived mask reaches 7,
        // meaning all three slots arrived.
        Yielded = true;
        if (arrived == 7)
        {
            Advance(2);
            Host.PartyActorsSuspended = false;
            Host.PartyPlacing = 0;
            RestartTrail();
            return;
        }
        Host.PartyActorsSuspended = true;
    }

    private void PlaceParty()
    {
        int flags = U8(14);
        // A slot-0 X operand of 0x7fff skips placement entirely. The instruction advances by its
        // full 21 bytes and each present actor just gets the 0x8000 facing bit.
        if (Operand(2, flags, 0x80) == 0x7fff)
        {
            Advance(21);
            Host.IdleMarksSuppressed = true;
            for (int slot = 0; slot < 3; slot++)
            {
                int actor = Host.PartyActor(slot);
                if (actor == 0xff) continue;
                var drawn = Host.Actor(actor);
                ushort facing = (ushort)(drawn.Direction106 | 0x8000);
                drawn.Direction = facing;
                drawn.Direction106 = facing;
                Host.ActorChanged(actor, ActorChange.Direction);
            }
            return;
        }
        int arrived = 0;
        // Per slot: word offsets of X and Z with the flag bits that choose variable or immediate
        // from byte 14, plus the offset of the direction operand.
        var operands = new (int X, int XFlag, int Z, int ZFlag, int Direction)[]
        {
            (2, 0x80, 4, 0x40, 15),
            (6, 0x20, 8, 0x10, 17),
            (10, 0x08, 12, 0x04, 19),
        };
        for (int slot = 0; slot < 3; slot++)
        {
            var o = operands[slot];
            if (WalkSlotTo(slot, Operand(o.X, flags, o.XFlag), Operand(o.Z, flags, o.ZFlag), ImmediateOrVariable(o.Direction)))
                arrived |= 1 << slot;
        }
        // Like GatherParty, the handler yields until every slot has arrived. Idle marks stay
        // suppressed whether or not it advanced.
        Yielded = true;
        if (arrived == 7)
        {
            Host.PartyPlacing = 0;
            Advance(21);
            Host.PartyActorsSuspended = false;
        }
        else Host.PartyActorsSuspended = true;
        Host.IdleMarksSuppressed = true;
    }

    private bool WalkSlotTo(int slot, int x, int z, int direction)
    {
        int actor = Host.PartyActor(slot);
        // Empty slots and actors hidden by ObjectFlags bit 0x20 count as already arrived.
        if (actor == 0xff || (Entities[actor].ObjectFlags & 0x20) != 0) return true;
        var record = Entities[actor];
        var drawn = Host.Actor(actor);
        // A zero speed is derived from the animation speed. With the default AnimationSpeed of 256
        // this gives 0x40000, so Root receives 0x40000 >> 15 = 8.
        if (drawn.ObjectSpeed == 0) drawn.ObjectSpeed = 0x4000000 / drawn.AnimationSpeed;
        int reach = Root(drawn.ObjectSpeed >> 15) + 1;
        var at = Host.ActorPosition(actor).Integer;
        int dx = x - (short)at.X;
        int dz = z - (short)at.Z;
        int distance = Root(dx, dz);
        record.Flags0 |= 0x400000u;
        // Too far to finish this step: the actor is turned toward the target. StuckFrames counts
        // calls in which the position has not changed since Previous.
        if (reach < distance)
        {
            if (drawn.Previous == at) drawn.StuckFrames++;
            else drawn.StuckFrames = 0;
            // Ratan2 takes the Z difference first; the result is negated and masked to 12 bits
            // before being stored as the heading.
            ushort heading = (ushort)(-Host.Ratan2(dz, dx) & 0xfff);
            drawn.Direction = heading;
            drawn.Direction106 = heading;
            Host.ActorChanged(actor, ActorChange.Direction);
            // Returns false to keep walking, unless the actor has been stuck for 65 or more frames
            // or a party placement is active. In those cases it is placed directly.
            if (drawn.StuckFrames < 65 && Host.PartyPlacing == 0) return false;
            int previous = Actor;
            // Place acts on the selected actor, so this actor is selected for the call and the
            // previous selection is restored even if Place throws.
            Select(actor);
            try { Place(x, z); }
            finally { Select(previous); }
        }
        // Final facing, in order of priority: Direction11C when Flags0 bit 0x8000 is set; the
        // current Direction106 for direction 0xff; otherwise the 16-bit overlay entry at
        // WalkDirections plus two bytes per direction.
        ushort facing = (record.Flags0 & 0x8000u) != 0 ? drawn.Direction11C
            : direction == 0xff ? drawn.Direction106
            : (ushort)Host.OverlayHalf(WalkDirections + 2 * direction);
        facing |= 0x8000;
        drawn.Direction = facing;
        drawn.Direction106 = facing;
        var position = Host.ActorPosition(actor);
        // Snaps to the exact integer target by shifting X and Z into 16.16 form, keeping the
        // actor's current height.
        Host.MoveActorTo(actor, new Fixed3(x << 16, position.Y, z << 16));
        drawn.StuckFrames = 0;
        record.Flags0 &= ~0x02200800u;
        Host.ActorChanged(actor, ActorChange.Direction);
        return true;
    }

    private void RegisterPictures()
    {
        Register(Op.CopyImage, vm => vm.CopyImage());
        Register(Op.TextureFile, vm => vm.TextureFile());
        Register(Op.PaletteRows, vm => vm.PaletteRows());
        Register(Op.WideDisplay, vm => vm.WideDisplay());
        Register(Op.StartStrips, vm => vm.StartStrips());

        Register(Op.StripVelocity, vm =>
        {
            int animation = vm.ImmediateOrVariable(2);
            int strip = vm.ImmediateOrVariable(4);
            int velocity = vm.U16(6) & 0xff;
            List<TextureStrip> strips = vm.Host.Pictures.Strips;
            // Out-of-range animation indices and negative strip numbers raise errors. A strip
            // number at or past the animation's strip count is ignored, and the instruction still
            // advances.
            if ((uint)animation >= (uint)strips.Count)
                throw vm.Error($"fe 40 names strip animation {animation} of {strips.Count} (retail reads a stale 800affac entry)");
            if (strip < 0)
                throw vm.Error($"fe 40 writes velocity {strip} of strip animation {animation} (retail writes before its buffer)");
            if (strip < strips[animation].Strips) strips[animation].Velocities[strip] = (byte)velocity;
            vm.Advance(8);
        });

        Register(Op.ShiftModelTexture, vm =>
        {
            vm.Host.ShiftModelTexture(vm.Actor, (short)vm.S16(2), (short)vm.S16(4));
            vm.Advance(6);
        });

        Register(Op.ScreenSprites, vm => vm.ScreenSprites());
        Register(Op.ObserverScreen, vm => vm.ObserverScreen());
        Register(Op.ScreenPicture1, vm => vm.ScreenPicture(1));
        Register(Op.ScreenPicture2, vm => vm.ScreenPicture(2));
        Register(Op.ScreenPicture3, vm => vm.ScreenPicture(3));

        Register(Op.ParticlePage, vm =>
        {
            // Byte 2 equal to 0 saves the particle page; any other value restores it.
            if (vm.U8(2) == 0) vm.Host.Pictures.SaveParticlePage(vm.Host);
            else vm.Host.Pictures.RestoreParticlePage(vm.Host);
            vm.Advance(3);
        });

        Register(Op.Panorama, vm =>
        {
            var pictures = vm.Host.Pictures;
            pictures.PanoramaX = (ushort)vm.U16(2);
            pictures.PanoramaY = (ushort)vm.U16(4);
            pictures.PanoramaWidth = (ushort)vm.U16(6);
            // A width of 0 is stored as 1, so PanoramaWidth never holds zero.
            if (pictures.PanoramaWidth == 0) pictures.PanoramaWidth = 1;
            pictures.PanoramaHeight = (ushort)vm.U16(8);
            pictures.Panorama88 = 0;
            pictures.PanoramaPalette = (ushort)vm.U16(10);
            pictures.PanoramaDepth = (ushort)vm.U16(12);
            pictures.PanoramaTurns = (ushort)vm.U16(14);
            vm.Host.BackgroundPictureChanged(FieldBackgroundChange.Panorama);
            vm.Advance(16);
        });

        Register(Op.BackgroundAnchor, vm =>
        {
            var pictures = vm.Host.Pictures;
            int flags = vm.U8(8);
            // Operand offsets 2, 4 and 6 go to the fields in the order 90, 98, 94, each taking its
            // immediate or variable choice from a bit of byte 8.
            pictures.Anchor90 = vm.Operand(2, flags, 0x80);
            pictures.Anchor98 = vm.Operand(4, flags, 0x40);
            pictures.Anchor94 = vm.Operand(6, flags, 0x20);
            vm.Host.BackgroundPictureChanged(FieldBackgroundChange.Anchor);
            vm.Advance(9);
        });

        Register(Op.BackgroundGradient, vm =>
        {
            var pictures = vm.Host.Pictures;
            // Nine consecutive word operands fill a 3x3 block stored with a row stride of 4,
            // leaving bytes 3, 7 and 11 unwritten. Row 1, column 2 reads offset 12 and writes
            // index 6.
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
                    pictures.Gradient[row * 4 + column] = (byte)vm.ImmediateOrVariable(2 + (row * 3 + column) * 2);
            pictures.GradientAc = (ushort)vm.ImmediateOrVariable(20);
            pictures.GradientAe = (ushort)vm.ImmediateOrVariable(22);
            pictures.GradientB0 = (ushort)vm.ImmediateOrVariable(24);
            pictures.GradientSet = 1;
            vm.Host.BackgroundPictureChanged(FieldBackgroundChange.Gradient);
            vm.Advance(26);
        });
    }

    private void CopyImage()
    {
        int flags = U8(13);
        int sourceX = Operand(1, flags, 0x80);
        int sourceY = Operand(3, flags, 0x40);
        int x = Operand(5, flags, 0x20);
        int y = Operand(7, flags, 0x10);
        int width = Operand(9, flags, 0x08);
        int height = Operand(11, flags, 0x04);
        // Source (0,0) is the clear case: the target rectangle is cleared to colour 0,0,0 instead
        // of being copied from the source.
        if (sourceX != 0 || sourceY != 0)
            Host.MoveImage((short)sourceX, (short)sourceY, (short)x, (short)y, (short)width, (short)height);
        else
            Host.ClearImage((short)x, (short)y, (short)width, (short)height, 0, 0, 0);
        Advance(14);
    }

    private void TextureFile()
    {
        // While the disc is busy, the handler yields without advancing, so the same phase is
        // attempted again.
        if (Host.DiscBusy) { Yielded = true; return; }
        var pictures = Host.Pictures;
        switch (U8(2))
        {
            case 0:
                // Phase 0 reads field file 2043 plus the operand and keeps the bytes for a later
                // phase 1.
                pictures.TextureFile = Host.ReadFieldFile(2043 + Operand(6, U8(14), 0x80));
                Advance(3);
                break;
            case 1:
            {
                int flags = U8(11);
                int clut = Operand(9, flags, 0x10);
                int x = Operand(5, flags, 0x40);
                int y = Operand(7, flags, 0x20);
                // A CLUT operand of 0xff is passed as -1; any other value is offset by 232 to give
                // the row.
                int clutRow = clut == 0xff ? -1 : clut + 232;
                // Uploads that land at y 256 or more and x 704 or more first save the particle
                // page.
                if (y >= 256 && x >= 704) pictures.SaveParticlePage(Host);
                byte[] data = pictures.TextureFile ?? throw Error("fe 77 phase 1 uploads a texture file no phase 0 read (800b1f74 is stale)");
                Host.UploadTim(data, x, y, 0, clutRow, 0, 0);
                Advance(12);
                break;
            }
            default:
                pictures.TextureFile = null;
                Advance(3);
                break;
        }
        // Yields after every phase, so each one takes its own turn.
        Yielded = true;
    }

    private void PaletteRows()
    {
        var pictures = Host.Pictures;
        switch (U8(2))
        {
            case 0:
            {
                // Both the capture and scale modes add 32 to Budget.
                Budget += 32;
                int row = ImmediateOrVariable(3);
                int rows = ImmediateOrVariable(5);
                pictures.PaletteX = 0;
                pictures.PaletteY = (short)row;
                pictures.PaletteWidth = 256;
                pictures.PaletteHeight = (short)rows;
                // Captures `rows` full-width lines of 256 pixels starting at `row`. Scaled starts
                // as a copy, so rows never scaled keep their captured colours.
                pictures.Capture = Host.StoreImage(0, (short)row, 256, (short)rows);
                pictures.Scaled = (ushort[])pictures.Capture.Clone();
                Yielded = true;
                Advance(7);
                return;
            }
            case 1:
            {
                Budget += 32;
                int row = ImmediateOrVariable(3);
                int scale = ImmediateOrVariable(5);
                ushort[] capture = pictures.Capture;
                ushort[] scaled = pictures.Scaled;
                if (capture == null || scaled == null)
                    throw Error("fe dd mode 1 scales a palette row with no capture (800c3a48 is stale)");
                // The row is relative to the capture: row 2 touches elements 512 to 767, and must
                // fit inside the captured height.
                if (row < 0 || (row + 1) * 256 > capture.Length)
                    throw Error($"fe dd mode 1 scales row {row} of a {capture.Length / 256}-row capture (retail writes past its buffer)");
                for (int i = 0; i < 256; i++)
                    scaled[row * 256 + i] = FieldPictures.Scale(capture[row * 256 + i], scale);
                pictures.PaletteUpload = true;
                Advance(7);
                return;
            }
            case 2:
                pictures.Capture = null;
                // Scaled is dropped only when no upload is pending; otherwise it survives the
                // release of Capture.
                if (!pictures.PaletteUpload) pictures.Scaled = null;
                Yielded = true;
                Advance(3);
                return;
            case 3:
                Yielded = true;
                Advance(3);
                return;
            default:
                // Unknown modes step one byte and neither act nor yield.
                Advance(1);
                return;
        }
    }

    private void StartStrips()
    {
        var pictures = Host.Pictures;
        // When the script is rerun, or 32 strips already exist, nothing is added, yet the 17 bytes
        // are still skipped.
        if (!pictures.ScriptRerun && pictures.Strips.Count < 32)
        {
            int count = U16(9);
            if ((short)count == 0)
                throw Error("da with no strips: 80027d64 divides the height by 0 (break 7)");
            var strip = new TextureStrip
            {
                X = (short)S16(1),
                Y = (short)S16(3),
                Width = (short)S16(5),
                Height = (short)S16(7),
                Strips = (short)count,
                TargetX = (short)S16(11),
                TargetY = (short)S16(13),
                Velocities = new byte[count],
                Accumulators = new short[count],
            };
            // Rows are the integer share of the height per strip; for example, height 240 with 8
            // strips gives 30.
            strip.Rows = (short)(strip.Height / (short)count);
            // Every strip starts with the same velocity, the low byte of the word at offset 15.
            Array.Fill(strip.Velocities, (byte)U16(15));
            pictures.Strips.Add(strip);
        }
        Advance(17);
    }

    private void WideDisplay()
    {
        var pictures = Host.Pictures;
        switch (ImmediateOrVariable(2))
        {
            case 0:
                Host.ClearImage(0, 0, 1280, 512, 0, 0, 0);
                // Two buffers, each written as x, y, width, height: the first draws at y 0 and
                // shows y 256, and the second does the reverse.
                short[] drawAreas = { 0, 0, 640, 224, 0, 256, 640, 224 };
                short[] displays = { 0, 256, 640, 224, 0, 0, 640, 224 };
                short[] screens = { 0, 10, 256, 216, 0, 10, 256, 216 };
                drawAreas.CopyTo(pictures.DrawAreas, 0);
                displays.CopyTo(pictures.Displays, 0);
                screens.CopyTo(pictures.Screens, 0);
                break;
            case 1:
                pictures.WideColumns = true;
                break;
            case 2:
                pictures.WideColumns = false;
                break;
        }
        // Modes other than 0 to 2 change nothing and still advance.
        Advance(4);
    }

    private void ScreenPicture(int mode)
    {
        var pictures = Host.Pictures;
        pictures.ScreenTicks = ImmediateOrVariable(2);
        pictures.ScreenMode = mode;
        Advance(4);
    }

    private void ObserverScreen()
    {
        var pictures = Host.Pictures;
        // File 170 is uploaded at (896,0) with CLUT row 232 before the HUD is built from overlay
        // data.
        Host.UploadTim(Host.ReadFieldFile(170), 896, 0, 0, 232, 0, 0);
        pictures.Observer = FieldObserverHud.Build(Host.OverlayHalf);
        Advance(2);
    }

    private void ScreenSprites()
    {
        var pictures = Host.Pictures;
        int mode = U8(2);
        switch (mode)
        {
            case 0:
                pictures.BuildScreenSprites();
                Advance(3);
                return;
            case 2:
                // Mode 2 only marks the block freed; later writes through modes 1 and 3 then raise
                // an error.
                pictures.ScreenSpritesFreed = true;
                Advance(3);
                return;
            case 1:
            case 3:
            {
                int index = ImmediateOrVariable(3);
                int first = ImmediateOrVariable(5);
                int second = ImmediateOrVariable(7);
                int third = ImmediateOrVariable(9);
                var sprites = pictures.ScreenSprites;
                if (sprites == null)
                    throw Error($"fe d4 mode {mode}: no screen sprite block (800afc68 is null)");
                if (pictures.ScreenSpritesFreed)
                    throw Error($"fe d4 mode {mode}: the screen sprite block was freed (retail writes the freed heap block)");
                if ((uint)index >= 33u)
                    throw Error($"fe d4 mode {mode}: sprite {index} lies outside the 33 of the block");
                var sprite = sprites[index];
                if (mode == 3)
                {
                    sprite.Red = (byte)first;
                    sprite.Green = (byte)second;
                    sprite.Blue = (byte)third;
                }
                else
                {
                    // Mode 1 offsets the position by the third operand: 0 gives (-4,-12), 1 gives
                    // (-4,-4), anything else no offset. The index is also added to the drawn list.
                    var (dx, dy) = third switch
                    {
                        0 => (-4, -12),
                        1 => (-4, -4),
                        _ => (0, 0),
                    };
                    sprite.X = (short)(first + dx);
                    sprite.Y = (short)(second + dy);
                    pictures.ScreenSpritesDrawn.Add(index);
                }
                Advance(11);
                return;
            }
            default:
                // Any mode outside 0 to 3 raises an error instead of advancing.
                throw Error($"fe d4: mode {mode} has no branch (80086fd0 leaves the PC, the instruction runs again)");
        }
    }

    // 着地時にコントローラを通常状態へ戻す
    private void JumpLanded(int index, bool controlled)
    {
        var record = Entities[index];
        // A null signal means the drawn object has no travel record. That is an error only while
        // Flags0 bit 0x800 is set; otherwise nothing happens.
        int? signal = Host.TravelSignal(index);
        if (signal == null)
        {
            if ((record.Flags0 & 0x800u) != 0)
                throw Error($"actor {index} jumps (+0 0x800) and its drawn object carries no travel record (+0x7c) for the landing test 800814b4 / 800848b8 to read");
            return;
        }
        // Only signal 1 completes the landing: the pad is reset for the controlled actor, and bit
        // 0x800 is cleared.
        if (signal != 1) return;
        if (controlled) Host.ResetPad();
        record.Flags0 &= ~0x800u;
    }

    private void PlayAnimation(int index)
    {
        var record = Entities[index];
        // When ObjectFlags bit 0x40 is set, Flags0 bit 0x800 is cleared in two cases: the
        // animation is not 3 and launching is disabled, or the current animation (0xff read as 0)
        // differs from the launch animation.
        if ((record.ObjectFlags & 0x40) != 0)
        {
            int current = (short)Host.Actor(index).Animation;
            if (current != 3 && (short)Host.LaunchEnabled == 0) record.Flags0 &= ~0x800u;
            if ((current == 0xff ? 0 : current) != (short)Host.LaunchAnimation) record.Flags0 &= ~0x800u;
        }
        Host.ActorChanged(index, ActorChange.Animation);
    }

    /// <summary>
    /// Reads and writes go straight to the record variable bank, at offset 0x2 for the entry and
    /// 0x8 for the camera.
    /// </summary>
    public int RecordEntryCopy { get => Host.RecordVariables.Read(0x2, false); set => Host.RecordVariables.Write(0x2, value); }
    public int RecordCameraCopy { get => Host.RecordVariables.Read(0x8, false); set => Host.RecordVariables.Write(0x8, value); }

    /// <summary>Samples one frame of live player state into the resume record.</summary>
    public void RecordFrame()
    {
        if (Host.Control.RecordFrozen) return;
        // Buttons pressed this frame are OR-ed into the 16-bit accumulated mask.
        Host.AccumulatedButtons = (Host.AccumulatedButtons | Host.Buttons) & 0xffff;
        StoreRecord();
        // 時刻を１秒進める
        var ticks = Host.ClockTicks;
        // Variable 10 holds minutes in the high byte and seconds in the low byte. It is rewritten
        // only when StepGameClock reports a whole second elapsed.
        if (StepGameClock(Host.ClockMode, ref ticks, Get(10), out int stepped))
            Set(10, stepped);
        Host.ClockTicks = ticks;
        for (int slot = 0; slot < 3; slot++)
            if (Host.PartySlotInGear(slot)) RecordGearPlace(slot);
        var play = Host.PlayClock;
        int hh = play.Item1, mm = play.Item2, ss = play.Item3;
        // The play clock is packed as minutes and seconds in variable 12 and hours in variable 14.
        Set(12, ((mm & 0xff) << 8) | (ss & 0xff));
        Set(14, hh & 0xff);
        var place = Host.ActorPosition(Host.ControlledActor);
        // Integer parts of the 16.16 position go to X at 30, Z at 32 and height at 34.
        Set(30, (short)(place.X >> 16));
        Set(32, (short)(place.Z >> 16));
        Set(34, (short)(place.Y >> 16));
    }

    /// <summary>Derives the resume record from live player state and copies the
    /// record variable bank.</summary>
    public void StoreRecord()
    {
        var config = Host.Menus.Resume;
        config.Field = Host.Control.Field & 0xffff;
        config.Music = Host.Sound.RequestedMusic & 0xffff;
        config.Entry = RecordEntryCopy & 0xffff;
        // The camera value is shifted left 9 and cut to 16 bits; for example 3 becomes 0x600.
        config.Camera = (RecordCameraCopy << 9) & 0xffff;
        Set(68, Host.BattleCounter & 0xffff);
        Set(70, Host.ResultByte & 0xff);
        Set(6, FacingOctant());
        Set(8, CameraOctant());
        Set(36, (short)Host.Camera.Pitch);
        Set(60, Host.Control.Field & 0xffff);
        for (int slot = 0; slot < 3; slot++)
            Set(62 + 2 * slot, Host.PartyCharacter(slot) & 0xffff);
        // Runs after all the Set calls above, so the copied bank includes this frame's values.
        Variables.Store(Host.RecordVariables);
    }

    /// <summary>The controlled actor's facing as an octant: ((yaw + 256) >> 9) + 2 over 0..7.</summary>
    private int FacingOctant()
    {
        short yaw = (short)Host.Actor(Host.ControlledActor).Direction106;
        // Example: yaw 0x400 gives ((1280 >> 9) + 2) & 7 = 4. A direction word holding only 0x8000
        // reads as -32768, giving (-64 + 2) & 7 = 2.
        return (((yaw + 256) >> 9) + 2) & 7;
    }

    /// <summary>Steps the game clock by one frame: a second passes every 31 frames.
    /// Mode bit 2 counts down and stops at zero; bit 7 stops the clock. Returns true
    /// when a second elapsed on a running clock.</summary>
    public static bool StepGameClock(int mode, ref int ticks, int current, out int word)
    {
        word = 0;
        // Ticks wrap to 0 on the 31st call even when the clock is stopped; a stopped clock returns
        // false with word 0.
        if (++ticks < 31) return false;
        ticks = 0;
        if ((mode & 0x80) != 0) return false; // stopped, packed bytes unchanged
        int seconds = current & 0xff;
        int minutes = (current >> 8) & 0xff;
        // Bit 2 clear counts up, carrying into minutes after the seconds pass 60. Counting down
        // from 0x0100 gives 59 seconds, 0 minutes, so the word becomes 0x003B. At 0:00 the word
        // stays 0 and true is still returned.
        if ((mode & 4) == 0)
        {
            if (++seconds >= 61) { seconds = 0; minutes++; }
        }
        else if (seconds != 0) seconds--;
        else if (minutes != 0) { seconds = 59; minutes--; }
        word = ((minutes << 8) | (seconds & 0xff)) & 0xffff;
        return true;
    }

    private void RegisterRecords()
    {
        // 収得EP量の変更
        Register(Op.GainEpSet, vm => vm.GainEp());

        // 収得EP量の変更
        Register(Op.GainEpAdd, vm => vm.GainEp());

        // 任意キャラのHP取得
        Register(Op.CharacterHp, vm =>
        {
            int character = vm.Host.PartyCharacter(vm.U8(4));
            // The slot comes from byte 4 and the destination variable from the word at 2. An empty
            // slot leaves the variable untouched.
            if (character != 0xff) vm.Set(vm.U16(2), vm.Host.CharacterHp(character));
            vm.Advance(5);
        });

        // 任意キャラのEP取得
        Register(Op.CharacterEp, vm =>
        {
            int character = vm.Host.PartyCharacter(vm.U8(4));
            if (character != 0xff) vm.Set(vm.U16(2), vm.Host.CharacterEp(character));
            vm.Advance(5);
        });

        Register(Op.RestoreCharacter, vm =>
        {
            // The character operand is checked by RecordOperand against a bound of 11, and gear
            // operands against 20.
            vm.Host.RestoreCharacter(vm.RecordOperand(vm.ImmediateOrVariable(2), 11, "fe db"));
            vm.Advance(4);
        });

        Register(Op.OverwriteCharacter, vm =>
        {
            int destination = vm.RecordOperand(vm.ImmediateOrVariable(2), 11, "fe d0");
            int source = vm.RecordOperand(vm.ImmediateOrVariable(4), 11, "fe d0");
            vm.Host.OverwriteCharacter(destination, source);
            vm.Advance(6);
        });

        Register(Op.OverwriteGear, vm =>
        {
            int destination = vm.RecordOperand(vm.ImmediateOrVariable(2), 20, "fe e1");
            int source = vm.RecordOperand(vm.ImmediateOrVariable(4), 20, "fe e1");
            vm.Host.OverwriteGear(destination, source);
            vm.Advance(6);
        });

        Register(Op.AdvancedDeathblows, vm => { vm.Host.AdvancedDeathblows = true; vm.Advance(2); });

        // パーティーの移動状態フラグ取得
        Register(Op.TravelFlags, vm =>
        {
            vm.Set(vm.U16(2), vm.Host.TravelFlags);
            vm.Advance(4);
        });
        // 水面での座標X,Z取得
        Register(Op.ThamesPosition, vm =>
        {
            vm.Set(vm.U16(2), vm.Host.ThamesX);
            vm.Set(vm.U16(4), vm.Host.ThamesZ);
            vm.Advance(6);
        });
        // 漂流時の状態を取得
        Register(Op.DriftState, vm =>
        {
            vm.Set(vm.U16(2), vm.Host.DriftX);
            vm.Set(vm.U16(4), vm.Host.DriftZ);
            vm.Advance(6);
        });

        Register(Op.SavedYggdrasil, vm =>
        {
            for (int i = 0; i < 4; i++) vm.Set(vm.U16(2 + 2 * i), vm.Host.SavedYggdrasil(i));
            vm.Advance(10);
        });
        Register(Op.ClockSet, vm =>
        {
            vm.Host.ClockTicks = 0;
            // Mode 0xff has bit 7 set, so StepGameClock leaves the clock stopped after it is set.
            vm.Host.ClockMode = 0xff;
            int hour = vm.ImmediateOrVariable(1), minute = vm.ImmediateOrVariable(3);
            // Writes the same packed word that RecordFrame steps, built here from the hour and
            // minute operands.
            vm.Set(0xa, ((hour & 0xff) << 8) | (minute & 0xff));
            vm.Advance(5);
        });
        // 時刻進行方向の変更
        Register(Op.ClockMode, vm => { vm.Host.ClockMode = vm.U8(1); vm.Advance(2); });
        // バトル発生
        Register(Op.BattleRequest, vm =>
        {
            var record = vm.Host.Control;
            // Yields without advancing until control is running and ready, no music is streaming,
            // and pending music is not -1.
            if (record.Running == 0 || record.Ready == 0 || vm.Host.MusicStreaming || vm.Host.Sound.PendingMusic == -1)
            { vm.Yielded = true; return; }
            vm.Host.RequestBattling(vm.ImmediateOrVariable(2), vm.ImmediateOrVariable(4), vm.ImmediateOrVariable(6),
                                    vm.ImmediateOrVariable(8), vm.ImmediateOrVariable(10), vm.ImmediateOrVariable(12));
            // The request flag is raised and the battle exit is cleared only after the host has
            // received the six operands.
            record.BattleRequested = true;
            record.BattlingExit = 0;
            vm.Advance(14);
        });
        // バトル結果取得
        Register(Op.BattlingResult, vm => { vm.Set(vm.U16(2), vm.Host.BattlingResult & 0xff); vm.Advance(4); });
    }
}
