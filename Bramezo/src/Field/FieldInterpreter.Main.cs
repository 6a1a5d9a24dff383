/*
 * Carries out field script opcodes and the helpers behind them: party EP gain, a rerun of the
 * first entity's entry script, boarding and leaving gear, rig slots, sound and music, height tests
 * against actor models, trigger quad tests, value opcodes and walkmesh steps. Each opcode is
 * registered as a lambda on the interpreter. It reads its operands at byte offsets from the
 * entity's pc and calls into Host. It then either advances past its own length or sets Yielded
 * without advancing, so the same opcode runs again on a later pass. Entity and Actor are the
 * currently selected script entity, and Select changes both. Host.Menus.SeatsAtOpen is shared
 * scratch: RidingFlags and GearToggle write per-slot marks into it, and SwapRiders reads them.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Bramezo.Disc;
using Bramezo.Battling;

namespace Bramezo.Field;

public sealed unsafe partial class FieldInterpreter
{
    /// <summary>
    /// Adds an EP amount to each party slot chosen by a bit mask, capped at the character's
    /// maximum. The mask is a signed halfword from the PartySlotMasks table, indexed by the low two
    /// bits of byte 3. Bit 0 picks slot 0, bit 1 picks slot 1 and bit 2 picks slot 2, so a mask of
    /// 5 feeds slots 0 and 2.
    /// </summary>
    private void GainEp()
    {
        int amount = Operand(1, U8(3), 128);
        int mask = (short)Host.OverlayHalf(PartySlotMasks + 2 * (U8(3) & 3));
        for (int s = 0; s < 3; s++)
        {
            int id = Host.PartyCharacter(s);
            if (id != 0xFF && (mask & 1) != 0)
            {
                // + binds tighter than &, so the sum is cut to 16 bits before the cap is applied:
                // 65530 plus 10 gives 4, and 4 is then stored.
                int ep = Host.CharacterEp(id) + amount & 0xFFFF;
                int max = Host.CharacterMaxEp(id) & 0xFFFF;
                Host.SetCharacterEp(id, max < ep ? max : ep);
            }
            // The shift happens for empty slots too, which keeps each bit tied to its slot number.
            mask >>= 1;
        }
        Advance(4);
    }

    /// <summary>
    /// A record id checked against the campaign's count of that table; retail would address the
    /// bytes past it.
    /// </summary>
    private int RecordOperand(int value, int count, string opcode)
    {
        // The unsigned compare rejects negative ids as well, since -1 becomes a huge value.
        if ((uint)value >= (uint)count)
            throw Error($"{opcode}: record {value} lies outside the campaign's {count} records (retail would address the bytes past them)");
        return value;
    }

    /// <summary>
    /// Reruns the first entity's entry script 3 from cleared slots while the pictures carry the
    /// rerun flag, then restores that entity and the selected actor and refreshes the riding flags.
    /// </summary>
    public void Rerun()
    {
        // The selected actor is remembered so the finally block can select it again after the
        // rerun.
        var pictures = Host.Pictures;
        int actor = Actor;
        Select(0);
        // A snapshot of entity 0 taken before the rerun; whatever the rerun changes on that entity
        // is undone from it.
        var saved = new FieldScriptEntity();
        saved.CopyFrom(Entity);
        pictures.ScriptRerun = true;
        bool restored = false;
        try
        {
            // Clearing the slots makes the rerun start with no leftover slot state, beginning at
            // the entry-3 pc.
            foreach (var slot in Entity.Slots)
                slot.Reset();
            Entity.Pc = (ushort)Script.Entry(0, 3);
            SlotEnded = Started = false;
            Run(0xFFFF);
            Started = true;
            // Entity 0 is restored before RidingFlags runs, so the seat marks are worked out
            // against the restored entity; restored stops the finally block from copying it a
            // second time.
            Entities[0].CopyFrom(saved);
            restored = true;
            RidingFlags();
        }
        finally
        {
            // This block runs even when the rerun throws. It makes sure Started is set, the
            // pictures' rerun flag is cleared, entity 0 is restored and the earlier actor is
            // selected again.
            Started = true;
            pictures.ScriptRerun = false;
            if (!restored)
                Entities[0].CopyFrom(saved);
            Select(actor);
        }
    }

    /// <summary>
    /// Marks the party slots whose seat state differs from their gear state, then swaps those
    /// riders.
    /// </summary>
    internal void RidingFlags()
    {
        // Each mark becomes 1 exactly when the stored seat value differs from the slot's current
        // gear state. A seat of 1 with the slot out of gear gives 1; a seat of 1 with the slot in
        // gear gives 0.
        var seats = Host.Menus.SeatsAtOpen;
        for (int slot = 0; slot < 3; slot++)
            seats[slot] = seats[slot] != (Host.PartySlotInGear(slot) ? 1 : 0) ? 1 : 0;
        // With leaving false, SwapRiders boards the marked slots that are in gear and takes the
        // rest out, bringing each actor in line with its gear state.
        SwapRiders();
    }

    /// <summary>
    /// Marks the party members in the same gear state as slot 0 that own a gear, then swaps them.
    /// </summary>
    public void GearToggle()
    {
        // Marks are cleared first, so slots left over from an earlier pass are not swapped.
        var seats = Host.Menus.SeatsAtOpen;
        for (int s = 0; s < 3; s++)
            seats[s] = 0;
        // Slot 0's gear state is the reference, so slot 0 is marked whenever it holds a character
        // that owns a gear.
        bool riding = Host.PartySlotInGear(0);
        for (int s = 0; s < 3; s++)
        {
            int id = Host.PartyCharacter(s);
            if (id != 0xFF && Host.PartySlotInGear(s) == riding && Host.CharacterGear(id) != 0xFF)
                seats[s] = 1;
        }
        // With leaving true the test in SwapRiders is inverted: marked members now in gear leave
        // it, and members out of gear board.
        SwapRiders(leaving: true);
    }

    /// <summary>
    /// Does nothing unless the host has party gear graphics. Each marked slot that has an actor
    /// selects its gear actor and then calls BoardGear or LeaveGear for it, so afterwards the last
    /// gear handled stays selected.
    /// </summary>
    private void SwapRiders(bool leaving = false)
    {
        if (!Host.PartyGearGraphics)
            return;
        var seats = Host.Menus.SeatsAtOpen;
        for (int s = 0; s < 3; s++)
            if (Host.PartyActor(s) != 0xFF && (short)seats[s] == 1)
            {
                Target(GearActors[s], "800ad978 (Gear actor 8006f990)");
                Select(GearActors[s]);
                if (Host.PartySlotInGear(s) == !leaving)
                    BoardGear(s);
                else
                    LeaveGear(s);
            }
    }

    // ==========
    // Rigs and artwork
    // ==========

    /// <summary>The rig opcodes: taking a rig slot, projecting a rig record's frame, the rig's
    /// flags, its animation start and its pause, removal and reload.</summary>
    private void RegisterRigs()
    {
        // Opcode 0x93 takes the next free rig slot, which is the current count. It binds the rig
        // record to the selected actor and stores the slot number in the entity so later rig
        // opcodes can find it.
        Register(0x93, vm =>
        {
            var rigs = vm.Rigs;
            int slot = rigs.Count;
            // Slots 8 and up are reported as beyond the module's eight; slots 5 to 7 are refused
            // by the next test, so at most five rigs can be taken.
            if (slot >= 8)
                throw vm.Error($"93 takes rig slot {slot}; the mecha module has {8}");
            if (slot >= 5)
                throw vm.Error($"93 takes rig slot {slot}: retail's byte 800b225f + {slot} clears the slot count 800b2264");

            int record = vm.ImmediateOrVariable(1);
            var entity = vm.Entity;
            // Bits 0xF80 of the object flags are cleared and 0x200 is set in the same step.
            entity.ObjectFlags = (ushort)(entity.ObjectFlags & ~0xF80 | 0x200);
            vm.Host.ActorRig(vm.Actor, slot, record);
            vm.Advance(3);
            entity.Flags0 |= 0x100;
            entity.ObjectFlags = (ushort)(entity.ObjectFlags & ~0x20);
            entity.Flags4 = (entity.Flags4 | 0x2000) & ~0x800u;
            // The record is kept doubled; opcode 0x15C case 2 halves it back when it reloads the
            // rig.
            rigs.Resource[slot] = record * 2;
            rigs.State[slot] = 0;
            // The slot goes into bits 13 to 15 of Flags12C, where 0x15C and 0x1CA read it back
            // with >> 13 & 7; slot 3 stores 0x6000.
            entity.Flags12C = entity.Flags12C & ~0xE000u | (uint)((slot & 7) << 13);
            // The count moves only after every step above has succeeded, so a throw leaves the
            // slot free.
            rigs.Count = slot + 1;
        });

        // Opcode 0x1AF projects a point through a rig record's frame. Mode byte 12 chooses
        // immediate or variable for the five operands, using bits 0x80 down to 0x08. When the
        // frame has not been written yet, zeros go into the three result variables.
        Register(0x1AF, vm => {
            int m = vm.U8(12);
            var whole = vm.Host.RigRecordFrameIfWritten(vm.Operand(2, m, 0x80), vm.Operand(4, m, 0x40));
            var result = whole is { } w
                ? PsxGte.RotTransShort(in w, vm.Operand(6, m, 0x20), vm.Operand(8, m, 0x10), vm.Operand(10, m, 8))
                : default;
            vm.Set(vm.U16(13), result.Item1);
            vm.Set(vm.U16(15), result.Item2);
            vm.Set(vm.U16(17), result.Item3);
            vm.Advance(19);
        });
        // A zero at byte 2 sets bit 0x20000 of Flags4; any other value clears it.
        Register(0x146, vm =>
        {
            if (vm.U8(2) == 0)
                vm.Entity.Flags4 |= 0x20000;
            else
                vm.Entity.Flags4 &= ~0x20000u;
            vm.Advance(3);
        });

        Register(0x13C, vm =>
        {
            // Before the field has started, the opcode is only stepped over and the animation is
            // not started.
            if (vm.Started)
            {
                int slot = vm.ImmediateOrVariable(2);
                int frame = vm.ImmediateOrVariable(4);
                // The unsigned test rejects negative slots as well as slots past 7.
                if ((uint)slot >= 8u)
                    throw vm.Error($"fe 3c names rig slot {slot}");
                vm.Host.StartRigAnimation(slot, frame);
                vm.Rigs.Animation[slot] = frame;
            }
            vm.Advance(6);
        });
        // Opcode 0x15C pauses, removes or reloads the entity's rig. While music is streaming or
        // the disc is busy it yields without advancing, so it is retried later. In every other
        // case it yields after acting.
        Register(0x15C, vm =>
        {
            if (vm.Host.MusicStreaming || vm.Host.DiscBusy)
            {
                vm.Yielded = true;
                return;
            }
            var entity = vm.Entity;
            int slot = (int)entity.Flags12C >> 13 & 7;
            // Bit 0x2000 is cleared for every case; only the reload in case 2 sets it again.
            entity.Flags4 &= ~0x2000u;
            switch (vm.U8(2))
            {
                case 0:
                    vm.Host.PauseRig(slot);
                    vm.Advance(3);
                    break;
                case 1:
                    vm.Host.RemoveRig(slot);
                    // The new record comes from the operand at byte 6 and is stored doubled, like
                    // the record 0x93 stores.
                    vm.Rigs.Resource[slot] = vm.ImmediateOrVariable(6) * 2;
                    vm.Advance(3);
                    break;
                case 2:
                    vm.Host.ActorRig(vm.Actor, slot, vm.Rigs.Resource[slot] / 2);
                    entity.Flags4 |= 0x2000;
                    vm.Advance(5);
                    break;
                default:
                    vm.Advance(1);
                    break;
            }
            vm.Yielded = true;
        });
        // Opcode 0x1CA: the same pause and remove as 0x15C, but with no wait on streaming or disc
        // and no reload case. Removing decrements Rigs.Count, so the next 0x93 takes a slot number
        // one lower.
        Register(0x1CA, vm =>
        {
            var entity = vm.Entity;
            int slot = (int)entity.Flags12C >> 13 & 7;
            entity.Flags4 = entity.Flags4 & ~0x2000u;
            switch (vm.U8(2))
            {
                case 0:
                    vm.Host.PauseRig(slot);
                    vm.Advance(3);
                    break;
                case 1:
                    vm.Host.RemoveRig(slot);
                    vm.Rigs.Count--;
                    vm.Advance(3);
                    break;
                default:
                    vm.Advance(1);
                    break;
            }
            vm.Yielded = true;
        });
    }


    // ==========
    // Sound
    // ==========

    /// <summary>The sound opcodes: actor sounds, the sound sources' listener and range, field
    /// music, one-shot effects, channel volume, pan and fades, music ramps and sound bank
    /// changes.</summary>
    private void RegisterSound() {
        // Actor sound opcodes 0x113 and 0x114 differ only in the sound mode they store: 0 or 128.
        Register(0x113, vm => vm.ActorSound(0));
        Register(0x114, vm => vm.ActorSound(128));
        Register(0x18A, vm =>
        {
            // The operand is cut to 16 bits.
            vm.SoundSources.ListenerMode = (short)vm.ImmediateOrVariable(2);
            vm.Advance(4);
        });
        Register(0x198, vm =>
        {
            vm.SoundSources.Range = (short)vm.ImmediateOrVariable(2);
            vm.Advance(4);
        });
        // Opcodes 0x72 and 0x75 differ only in the music start volume they set: 0 or -1.
        Register(0x72, vm => vm.FieldMusic(0));
        Register(0x75, vm => vm.FieldMusic(-1));
        Register(0x74, vm =>
        {
            vm.Host.Sound.PlayOrStopSound(vm.ImmediateOrVariable(1), 3);
            vm.Advance(3);
        });
        // Operands sit in the order sound, pitch, volume at bytes 2, 4 and 6, and the priority is
        // fixed at 3; opcode 0x166 adds a priority operand at byte 8.
        Register(0x15D, vm =>
        {
            int sound = vm.ImmediateOrVariable(2);
            int volume = vm.ImmediateOrVariable(6);
            int pitch = vm.ImmediateOrVariable(4);
            vm.Host.Sound.PlaySound(sound, volume, pitch, 3);
            vm.Advance(8);
        });
        Register(0x166, vm =>
        {
            int sound = vm.ImmediateOrVariable(2);
            int volume = vm.ImmediateOrVariable(6);
            int pitch = vm.ImmediateOrVariable(4);
            int priority = vm.ImmediateOrVariable(8);
            vm.Host.Sound.PlaySound(sound, volume, pitch, priority);
            vm.Advance(10);
        });
        Register(0x165, vm =>
        {
            int sound = vm.ImmediateOrVariable(2);
            int pitch = vm.ImmediateOrVariable(4);
            vm.Host.Sound.PlayOrStopSound(sound, pitch);
            vm.Advance(6);
        });
        Register(0x162, vm =>
        {
            // The channel operand is doubled before it reaches the sound host, so channel 3 is
            // passed as 6; opcodes 0x163 and 0x18C do the same.
            int channel = vm.ImmediateOrVariable(4) << 1;
            int volume = vm.ImmediateOrVariable(2);
            vm.Host.Sound.SetChannelVolume(channel, volume);
            vm.Advance(6);
        });
        Register(0x163, vm =>
        {
            int channel = vm.ImmediateOrVariable(4) << 1;
            int pan = vm.ImmediateOrVariable(2);
            vm.Host.Sound.PanChannel(channel, pan);
            vm.Advance(6);
        });
        Register(0x18C, vm =>
        {
            int channel = vm.ImmediateOrVariable(4) << 1;
            int volume = vm.ImmediateOrVariable(2);
            int secs = vm.ImmediateOrVariable(6);
            vm.Host.Sound.FadeChannel(channel, volume, secs);
            vm.Advance(8);
        });
        // Opcode 0x164 waits for a track to stop. The track number shifted up 8 bits is tested
        // against the playing-tracks word, so track 1 tests bit 0x100. The opcode yields in both
        // cases: it stays put while the track plays and moves on once the bit is clear.
        Register(0x164, vm =>
        {
            int track = vm.ImmediateOrVariable(2);
            if ((vm.Host.Sound.PlayingTracks() & track << 8) == 0)
                vm.Advance(4);
            vm.Yielded = true;
        });
        Register(0x10E, vm => vm.MusicRamp((sound, volume, seconds) => sound.FadeMusic(volume, seconds),
            vm.ImmediateOrVariable(2), vm.ImmediateOrVariable(4), 6));
        // Both operands share mode byte 6, using bits 0x80 and 0x40.
        Register(0x10F, vm =>
        {
            int a = vm.Operand(2, vm.U8(6), 0x80), b = vm.Operand(4, vm.U8(6), 0x40);
            vm.MusicRamp((sound, state, xa) => sound.ShiftMusic(state, xa), a, b, 7);
        });
        Register(0x110, vm => vm.MusicRamp((sound, fraction, frames) => sound.ScaleMusicTempo(fraction, frames),
            vm.ImmediateOrVariable(2), vm.ImmediateOrVariable(4), 6));
        // Opcode 0x1B0 waits while the disc is busy. A 1 at byte 2 finishes a bank change and
        // yields; any other value begins one with the operands at bytes 3 and 5 and goes on
        // without yielding.
        Register(0x1B0, vm =>
        {
            if (vm.Host.DiscBusy)
            {
                vm.Yielded = true;
                return;
            }
            if (vm.U8(2) == 1)
            { vm.Host.Sound.FinishBankChange(); vm.Yielded = true; vm.Advance(3); }
            else
            { vm.Host.Sound.BeginBankChange(vm.ImmediateOrVariable(3), vm.ImmediateOrVariable(5)); vm.Advance(7); }
        });
    }

    /// <summary>
    /// Stores a sound id, mode and volume on the selected entity and releases any sound source held
    /// for the actor. A sound id of 0 marks the mode as 0xff.
    /// </summary>
    private void ActorSound(int mode) {
        var entity = Entity;
        entity.SoundId = (ushort)ImmediateOrVariable(2);
        entity.SoundMode = (byte)mode;
        entity.SoundVolume = (byte)ImmediateOrVariable(4);
        Advance(6);
        SoundSources.Release(Host.Sound, Actor);
        if (entity.SoundId == 0)
            entity.SoundMode = 0xff;
    }

    /// <summary>
    /// Before the field has started, only the requested track is recorded; any earlier music is
    /// released and the pending track cleared when the track changes, and no request is made. Once
    /// started, the opcode waits until the disc is idle, no bank is loading and a track is pending.
    /// Only then does a changed track get released and requested; the same track just advances.
    /// </summary>
    private void FieldMusic(int startVolume) {
        if (!Host.FieldRunning) {
            Yielded = true;
            return;
        }
        IFieldSound sound = Host.Sound;
        sound.MusicStartVolume = startVolume;
        int track = ImmediateOrVariable(1);
        if (!Started) {
            sound.CloseHeldMusic();
            if (track != sound.RequestedMusic) {
                sound.ReleaseMusic();
                sound.PendingMusic = -1;
            }
            sound.RequestedMusic = track;
            Advance(3);
            return;
        }
        if (Host.DiscBusy || !Host.FieldRunning || sound.MusicBankLoading || sound.PendingMusic == -1) {
            Yielded = true;
            return;
        }
        if (track != sound.RequestedMusic) {
            sound.ReleaseMusic();
            sound.RequestedMusic = track;
            sound.PendingMusic = -1;
            sound.RequestMusic(track);
        }
        Advance(3);
    }

    /// <summary>Field music ramps apply once a track plays; with no track requested, or before the
    /// field has started, the opcode is passed over instead. Either way the script yields.</summary>
    private void MusicRamp(Action<IFieldSound, int, int> ramp, int a, int b, int length) {
        // There are three outcomes. With music playing, the ramp is applied and the opcode
        // advances. With no track requested (0xff) or the field not yet started, it advances
        // without applying the ramp. Otherwise it stays put and is retried on a later pass.
        IFieldSound sound = Host.Sound;
        if (sound.MusicActive) {
            ramp(sound, a, b);
            Advance(length);
        } else if (sound.RequestedMusic == 0xff || !Started)
            Advance(length);
        Yielded = true;
    }

    /// <summary>Does one of actor <paramref name="index"/>'s model faces lie under (x, z)? Each
    /// triangle or quad is placed in the field with the actor's tilt, or else with the object turn
    /// and the actor's link chain, and tested against the point edge by edge; the smallest plane
    /// height wins, and the last face the point passes gives the normal.</summary>
    public bool ModelSurface(int index, int x, int z, out int top, out (int X, int Y, int Z) normal,
        bool recordScratch = true)
    {
        // Only model objects have a primitive block; a missing block is raised as an error rather
        // than read.
        var block = ObjectModel(index);
        if (block == null) {
            throw Error(
                $"actor {index} is a model surface (+4 bit 0x80) but its object has no model "
                + $"block (a sprite object or past the object table): 80083288 would read "
                + $"field entity +0 -> +4");
        }

        var camera = Host.Camera;
        // The camera's world rotation is the start of both ways of placing the model.
        var world = PsxGte.RotMatrix(camera.WorldAngleX, camera.WorldAngleY, camera.WorldAngleZ);
        var entity = Entities[index];
        var actor = Host.Actor(index);
        var model = ModelMatrix(index);
        GteMatrix composed;
        // The low two bits of Flags12C pick the tilt axis: 1 is X, 2 is Y and 3 is Z. With 0 the
        // object turn path is taken instead.
        int tilt = (int)entity.Flags12C & 7, tiltAxis = tilt & 3;
        if (tiltAxis != 0) {
            short degrees = (short)actor.Tilt;
            var tiltMatrix = PsxGte.RotMatrix(tiltAxis == 1 ? degrees : (short)0, tiltAxis == 2 ? degrees : (short)0,
                tiltAxis == 3 ? degrees : (short)0);
            var localModel = PsxGte.MulMatrix(in model, in tiltMatrix);
            // The product keeps the model's translation, so the tilt turns the model around the
            // actor's own position.
            localModel.TX = model.TX;
            localModel.TY = model.TY;
            localModel.TZ = model.TZ;
            composed = PsxGte.CompMatrix(in world, in localModel);
        }
        else {
            var localTurn = PsxGte.RotMatrix(ObjectTurnX, ObjectTurnY, ObjectTurnZ);
            var carried = PsxGte.CompMatrix(in world, in localTurn);
            // A linked actor adds the whole matrix of the actor it is linked to, between the
            // object turn and the model.
            if (actor.Linked != 0xFF) {
                localTurn = WholeMatrix(actor.Linked);
                carried = PsxGte.CompMatrix(in carried, in localTurn);
            }
            composed = PsxGte.CompMatrix(in carried, in model);
        }

        // The query point is packed in the same way as each corner's x and z, so NormalClip can
        // compare them directly.
        int key = WalkmeshLayer.Pack(x, z);

        var v = new short[12];
        // Packs the x and z of a transformed corner; its y (index corner * 3 + 1) is left out of
        // the edge tests.
        int Packed(int corner) => WalkmeshLayer.Pack(v[corner * 3], v[corner * 3 + 2]);
        int best = int.MaxValue;
        normal = default;
        bool any = false;

        foreach (FieldPrimitive primitive in block.Primitives)
        {
            bool quad = (primitive.MeshType & 0x08) != 0;
            for (int c = 0; c < (quad ? 4 : 3); c++)
            {
                int vi = primitive.Index(c);
                var xyz = PsxGte.RotTransShort(in composed, block.Vertices[vi * 3],
                    block.Vertices[vi * 3 + 1], block.Vertices[vi * 3 + 2]);
                v[c * 3] = xyz.Item1;
                v[c * 3 + 1] = xyz.Item2;
                v[c * 3 + 2] = xyz.Item3;
            }
            any = true;

            int x0 = Packed(0), x1c = Packed(1), x2v = Packed(2);
            int first, second, offFirst;
            if (quad) {
                int x3 = Packed(3);
                // The corners run in the order 0, 1, 3, 2 around the quad. The point must lie on
                // the non-negative side of all four edges, and the face's own winding from corners
                // 0, 1 and 2 must also be non-negative.
                if (Battling.BattlingMath.NormalClip(x0, x1c, key) < 0
                    || Battling.BattlingMath.NormalClip(x1c, x3, key) < 0
                    || Battling.BattlingMath.NormalClip(x3, x2v, key) < 0
                    || Battling.BattlingMath.NormalClip(x2v, x0, key) < 0
                    || Battling.BattlingMath.NormalClip(x0, x1c, x2v) < 0)
                    continue;
                // The diagonal from corner 1 to corner 2 splits the quad. A point on its negative
                // side uses triangle 1, 3, 2 for the plane; any other point uses 0, 1, 2.
                if (Battling.BattlingMath.NormalClip(x1c, x2v, key) < 0) {
                    first = 1; second = 3; offFirst = 2;
                }
                else {
                    first = 0; second = 1; offFirst = 2;
                }
            }
            else {
                if (Battling.BattlingMath.NormalClip(x0, x1c, key) < 0
                    || Battling.BattlingMath.NormalClip(x1c, x2v, key) < 0
                    || Battling.BattlingMath.NormalClip(x2v, x0, key) < 0
                    || Battling.BattlingMath.NormalClip(x0, x1c, x2v) < 0)
                    continue;
                first = 0; second = 1; offFirst = 2;
            }
            // The normal is overwritten on every face that passes, so the last such face decides
            // it, while the height keeps the smallest value seen.
            normal = WalkmeshLayer.PlaneNormal(v, first, second, offFirst);
            int plane = WalkmeshLayer.PlaneHeight(v, first, second, offFirst, x, z);
            if (plane < best) best = plane;
        }

        // v[8] is the z of corner 2 of the last primitive transformed, even if that face failed
        // the tests; its sign picks -1 or 0 for the scratch.
        if (any && recordScratch)
            Host.SurfaceScratch(v[8] < 0 ? -1 : 0);
        top = best;
        // When no face holds the point, top is left at int.MaxValue and the result is false.
        return best != int.MaxValue;
    }

    private GteMatrix ModelMatrix(int index)
    {
        var actor = Host.Actor(index);
        return FieldProjection.ActorMatrix(actor, Host.ActorPosition(index), actor.ScaleX, actor.ScaleY, actor.ScaleZ);
    }

    /// <summary>An actor's whole matrix: its model matrix composed onto those of the actors it is
    /// linked to.</summary>
    public GteMatrix ActorWholeMatrix(int index) => WholeMatrix(index);

    /// <summary>
    /// Climbs the link chain recursively. The parent's whole matrix is composed first, so each
    /// actor's model is placed in the frame of the actor it is linked to.
    /// </summary>
    private GteMatrix WholeMatrix(int index, int depth = 0) {
        if ((uint)index >= (uint)Entities.Length)
            throw Error($"80083288: a model surface is linked (+0x75) to actor {index}, not one of the field's {Entities.Length}");
        // A chain longer than the entity count must revisit an actor, as in a loop where a links
        // to b and b links back to a.
        if (depth > Entities.Length)
            throw Error($"80083288: the links (+0x75) from actor {index} form a loop");
        byte link = Host.Actor(index).Linked;
        if (link != 0xFF) {
            var top = WholeMatrix(link, depth + 1);
            var own = ModelMatrix(index);
            return PsxGte.CompMatrix(in top, in own);
        }

        return ModelMatrix(index);
    }

    // ==========
    // Trigger tests
    // ==========

    private void RegisterTriggers()
    {
        // 0xC9 and 0xCB branch on the trigger test; 0x0A and 0xCC call into it. 0xCB and 0xCC also
        // test height.
        Register(0xC9, vm => vm.TriggerBranch(false));
        Register(0xCB, vm => vm.TriggerBranch(true));
        Register(0x0A, vm => vm.TriggerCall(false));
        Register(0xCC, vm => vm.TriggerCall(true));
    }

    /// <summary>
    /// Passes over the opcode when the controlled actor stands inside the trigger quad, else jumps;
    /// <paramref name="height"/> also tests the quad's top against the actor.
    /// </summary>
    private void TriggerBranch(bool height)
    {
        if (InsideTrigger(U8(1), height))
            Advance(4);
        else
        {
            // The jump target is the halfword at byte 2, and Budget goes up by one only on this
            // path.
            JumpTo(U16(2));
            Budget++;
        }
    }

    private void TriggerCall(bool height)
    {
        var entity = Entity;
        // The entity has four return entries, so at depth 4 the call is not made and the opcode is
        // stepped over as though the actor were outside.
        if (InsideTrigger(U8(1), height) && entity.Depth != 4)
        {
            // The saved return address is the pc just after this 4-byte opcode.
            entity.Stack[entity.Depth] = (ushort)(entity.Pc + 4);
            entity.Pc = (ushort)U16(2);
            entity.Depth = (byte)(entity.Depth + 1);
        }
        else
        {
            Advance(4);
            Budget++;
        }
    }

    /// <summary>Is the controlled actor inside trigger quad <paramref name="quad"/>? The test
    /// without the height check.</summary>
    public bool InsideTriggerQuad(int quad) => InsideTrigger(quad, height: false);

    private bool InsideTrigger(int quad, bool height)
    {
        var block = Host.TriggerBlock;
        int at = quad * TriggerQuadSize;
        if (at + TriggerQuadSize > block.Length)
            throw Error($"trigger quad {quad} lies past the field's trigger block ({block.Length} bytes)");
        int controlled = Host.ControlledActor;
        if ((uint)controlled >= (uint)Entities.Length)
            throw Error($"trigger test without a controlled actor ({controlled})");

        var position = Host.ActorPosition(controlled);
        // Positions hold the whole unit in their upper 16 bits, so shifting right by 16 gives
        // whole field units.
        int px = position.X >> 16, pz = position.Z >> 16, py = position.Y >> 16;
        int Word(int offset)
            => block[at + offset] | block[at + offset + 1] << 8;
        if (height)
        {
            int top = Word(2);
            // The quad's top must lie strictly between py - Height and py. With py 100 and height
            // 40, tops from 61 to 99 pass.
            if (top >= py || py - Host.Actor(controlled).Height >= top)
                return false;
        }

        // The point is packed with z in the upper half and x in the lower half, and the quad's
        // words are read through Word.
        return PointInQuad((pz << 16) + px, Word);
    }

    // ==========
    // Values and places
    // ==========

    private void RegisterValues()
    {
        Register(0x2F, vm =>
        {
            // Opcode 0x2F stores the selected actor's character id as a signed 16-bit value into
            // the variable named at byte 1.
            vm.Set(vm.U16(1), (short)vm.Host.Actor(vm.Actor).Character);
            vm.Advance(3);
        });
        Register(0x149, vm =>
        {
            vm.Host.Actor(vm.Actor).Linked = 0xFF;
            vm.Advance(2);
        });
        Register(0x1D9, vm =>
        {
            vm.Host.ControlsReversed = vm.U8(2);
            vm.Advance(3);
        });
        Register(0x116, vm =>
        {
            vm.Entity.Flags12C &= ~0x1000u;
            vm.Advance(2);
        });
        // An actor operand of 0xFF changes nothing, but the 7-byte opcode is still stepped over.
        Register(0xE0, vm =>
        {
            int id = vm.ActorOperand(1);
            if (id != 0xFF)
            {
                vm.Target(id, "e0");
                int m = vm.U8(6);
                var actor = vm.Host.Actor(id);
                // Only the low two bits of the operand are kept as the draw mode.
                actor.SpriteDrawMode = vm.Operand(2, m, 0x80) & 3;
                actor.SpriteLift = (short)vm.Operand(4, m, 0x40);
                vm.Host.ActorChanged(id, ActorChange.SpriteLook);
            }
            vm.Advance(7);
        });
        Register(0x19E, vm =>
        {
            var screen = vm.Host.Screen;
            screen.ClipX = (short)vm.ImmediateOrVariable(2);
            screen.ClipY = (short)vm.ImmediateOrVariable(4);
            screen.ClipWidth = (short)vm.ImmediateOrVariable(6);
            screen.ClipHeight = (short)vm.ImmediateOrVariable(8);
            vm.Host.ScreenClipChanged();
            vm.Advance(10);
        });
        Register(0x1D3, vm =>
        {
            int a = vm.ImmediateOrVariable(2);
            int b = vm.ImmediateOrVariable(4);
            int c = vm.ImmediateOrVariable(6);
            int d = vm.ImmediateOrVariable(8);
            int e = vm.ImmediateOrVariable(10);
            int f = vm.ImmediateOrVariable(12);
            // Scales a by the 16.16 ratio of e to c, and b by the ratio of f to d, then drops the
            // fraction by shifting right 16.
            vm.Set(vm.U16(14), FieldScreen.Divide(e << 16, c) * a >> 16);
            vm.Set(vm.U16(16), FieldScreen.Divide(f << 16, d) * b >> 16);
            vm.Advance(18);
        });
        Register(0x172, vm =>
        {
            int m = vm.U8(10);
            int numerator = vm.Operand(4, m, 0x40), divisor = vm.Operand(6, m, 0x20);
            int addend = vm.Operand(8, m, 0x10);
            // The destination variable is the halfword at byte 2, and mode byte 10 picks immediate
            // or variable for the three operands.
            vm.Set(vm.U16(2), Ease(numerator, divisor, addend, 0));
            vm.Advance(11);
        });
        Register(0x173, vm =>
        {
            int m = vm.U8(12);
            int x0 = vm.Operand(4, m, 0x40), z0 = vm.Operand(6, m, 0x20),
                x1 = vm.Operand(8, m, 0x10), z1 = vm.Operand(10, m, 0x08);
            // Stores Root of the x and z differences between the two points into the variable at
            // byte 2.
            vm.Set(vm.U16(2), Root(x1 - x0, z1 - z0));
            vm.Advance(13);
        });
    }

    // ==========
    // Walking
    // ==========

    public FieldWalkSurface? WalkSurface
    {
        get
        {
            var mesh = Host.Walkmesh;
            if (mesh == null)
                return null;
            // The surface is built once per walkmesh and rebuilt only when the host hands over a
            // different mesh object.
            if (!ReferenceEquals(_walkSurface?.Mesh, mesh))
                _walkSurface = new FieldWalkSurface(mesh, (dx, dz) => Host.Ratan2(dx, dz));
            return _walkSurface;
        }
    }

    /// <summary>An actor's walking body: its flags, its layer and position, its velocity, its walk
    /// height, elevation and material and its triangle words.</summary>
    private FieldWalkSurface.Body Body(int index)
    {
        var entity = Entities[index];
        var actor = Host.Actor(index);
        var body = new FieldWalkSurface.Body
        {
            Flags0 = entity.Flags0,
            Flags4 = entity.Flags4,
            Layer = (short)Host.ActorLayer(index),
            Position = Host.ActorPosition(index),
            Velocity = actor.Velocity,
            WalkHeight = actor.WalkHeight,
            Elevation = actor.Elevation,
            Material = actor.Material
        };
        // Array.Copy puts the four triangle words into the body's own array, so the step works on
        // a copy of them.
        Array.Copy(actor.Triangles, body.Triangles, 4);
        return body;
    }

    /// <summary>Re-find an actor's layer surfaces when its position has moved since the last find.
    /// A no-op without a walkmesh.</summary>
    public void LocateSurface(int index)
    {
        var surface = WalkSurface;
        if (surface == null || !Host.TryActorPosition(index, out var position))
            return;
        var actor = Host.Actor(index);
        // An unmoved actor keeps its earlier results, so repeated calls at the same position cost
        // nothing.
        if (actor.Located == position)
            return;
        int layer = (short)Host.ActorLayer(index);
        int px = position.X >> 16, pz = position.Z >> 16;
        // Every layer but the last is located. Ground, walk height and the surface normal are set
        // only for the actor's own layer.
        for (int i = 0; i < surface.Layers - 1; i++)
        {
            actor.Triangles[i] = (short)surface.Locate(i, px, pz, out int y, out var located);
            if (i == layer)
            {
                actor.Ground = (short)y;
                actor.WalkHeight = (short)y;
                Host.SetSurfaceNormal(index, located);
            }
        }

        // The material is set only when the actor's layer is one of the located layers.
        if ((uint)layer < (uint)(surface.Layers - 1))
            actor.Material = surface.Material(Entities[index].Flags4, layer, actor.Triangles[layer]);
        actor.Located = position;
        actor.ModelPosition = position;
    }

    /// <summary>One walking step of an actor: across the walkmesh when there is one, else by the
    /// host's mover. Returns the surface's movement result, or -1 when the actor cannot step.</summary>
    private int SurfaceStep(int index, ref Fixed3 step, int direction)
    {
        var entity = Entities[index];
        var actor = Host.Actor(index);
        var surface = WalkSurface;
        if (surface == null)
            return Host.WalkActor(index, ref step, (entity.Flags0 & 0x40000) != 0 ? actor.Elevation : null)
                ? 0 : -1;
        LocateSurface(index);

        // a step with a horizontal part sets its own direction
        if (step.X != 0 || step.Z != 0)
            direction = -Host.Ratan2(step.Z, step.X) & 0xFFF;

        int layer = (short)Host.ActorLayer(index);
        if ((uint)layer > 3) // four triangle words
            throw Error($"actor {index} walks on layer {layer} (+0x10), past the four triangle words +8..+0xe");
        // A triangle word of -1 means the actor is not on its layer's mesh, so it cannot step.
        if (actor.Triangles[layer] == -1)
            return -1;

        // The entity's own 0x600 bits are kept here and put back after the step, so the bits
        // borrowed below last only for this step.
        uint flags = entity.Flags0;
        // the controlled actor takes the party actors' 0x600 bits for the step
        if (index == Host.ControlledActor)
            for (int s = 1; s <= 2; s++)
            {
                int member = Host.PartyActor(s);
                if (member != 0xFF && (uint)member < (uint)Entities.Length)
                    entity.Flags0 |= Entities[member].Flags0 & 0x600;
            }

        var body = Body(index);
        // The step walks on the surface only when none of bits 0x41800 is set and no carrier holds
        // the actor.
        int surfaceBody = (entity.Flags0 & 0x41800) == 0 && actor.Carrier == 0xFF ? 1 : 0;
        StepTrace?.Invoke($"step actor={index} dir={direction} ground={surfaceBody == 1} step=({step.X},{step.Z}) vel=({actor.Velocity.X},{actor.Velocity.Z}) m40=({actor.Motion40.X},{actor.Motion40.Z}) mspd={actor.ModelSpeed} anim={actor.Animation} animSpd={actor.AnimationSpeed} mrate={actor.ModelRate} m82={actor.Model82} obj=0x{entity.ObjectFlags:x} f4={entity.Flags4:x} mat={actor.Material:x8} tri=T{actor.Triangles[layer]} carrier={actor.Carrier} ctl={Host.ControlledActor}");
        var crossing = default(FieldWalkSurface.Edge);
        int movement = surface.Step(body, ref step, (short)direction, surfaceBody == 1,
            Host.PartyActorsSuspended, ref crossing);
        // The body's flags come back, except the 0x600 bits, which return to their value from
        // before the step.
        entity.Flags0 = body.Flags0 & ~0x600u | flags & 0x600;
        actor.WalkHeight = body.WalkHeight;
        return movement;
    }

    /// <summary>The host's move mask.</summary>
    public int MoveMask
    { get => Host.MoveMask; set => Host.MoveMask = value; }

    /// <summary>Is a resting, unmoved and uncarried body kept as it is? Only when no surface layer
    /// lies under it and every layer's surface test answers.
    /// </summary>
    private bool RetainOffBodyOutsideSurfaces(int index, FieldWalkSurface.Body body,
        FieldWalkSurface surface)
    {
        var entity = Entities[index];
        var actor = Host.Actor(index);
        // The checks fail on the first unmet condition: a flag missing, any motion, lift or fall,
        // or a carrier.
        if ((entity.Flags0 & 1) == 0 || (entity.Flags4 & 0x100000) == 0
            || (entity.ObjectFlags & 0x20) == 0 || actor.Velocity != default || actor.Motion40 != default
            || actor.Lift != 0 || actor.Fall != 0 || actor.ModelSpeed != 0 || actor.ObjectC != 0
            || actor.Object14 != 0 || actor.Carrier != 0xFF)
            return false;
        int px = body.Position.X >> 16, pz = body.Position.Z >> 16;
        for (int i = 0; i < surface.Layers - 1; i++)
        {
            // A layer under the point (a non-negative Surface) or a layer test answering 0 means
            // the body is not kept as it is.
            if (surface.Mesh.Layers[i].Surface(px, pz, out _) >= 0 || surface.LayerSurface(body, i,
                Host.PartyActorsSuspended, out _, out _, out _, out _) == 0)
                return false;
        }
        return true;
    }

    private uint MaterialAt(FieldWalkSurface surface, int index, int layer)
    {
        // The layer is checked against the full layer count, and the triangle word is then read
        // with the layer masked to 0 to 3.
        if ((uint)layer >= (uint)surface.Layers)
            throw Error($"actor {index} stands on layer {layer} of a walkmesh with {surface.Layers} (80080968)");
        return (uint)surface.Material(Entities[index].Flags4, layer, Host.Actor(index).Triangles[layer & 3]);
    }
}
