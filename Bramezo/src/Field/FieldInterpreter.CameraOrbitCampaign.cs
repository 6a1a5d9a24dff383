using System.Numerics;
using Bramezo.Battling;

namespace Bramezo.Field;

/// <summary>
/// The field script virtual machine: camera, campaign and actor-frame opcodes.
/// Coordinates are the script's own fixed-point track units.
/// </summary>
public sealed partial class FieldInterpreter {
    void CameraMove() {
        // Only the low four bits select the move. Even values drive the target and odd values the
        // eye; 0 and 1 read a tick count, 2 and 3 a speed.
        int mode = U8(1), execute = mode & 15;
        if (execute <= 3) {
            var camera = Host.Camera;
            var focus = (execute & 1) == 0 ? CameraFocus.Target : CameraFocus.Eye;
            var start = camera.Start(focus);
            var end = camera.End(focus);
            int ticks;
            Fixed3 step;
            if (execute < 2) {
                int a = ImmediateOrVariable(2);
                ticks = (short)a;
                // The low half of the operand is the tick count, read signed. A zero low half
                // always ends as one tick, because (short)(a + 1) is 1 whatever the high half
                // holds. It also sets that focus's rate to 1, so the whole difference is crossed
                // in a single step.
                if ((a & 0xffff) == 0) { ticks = (short)(a + 1); if (focus == CameraFocus.Target) camera.TargetRate = 1; else camera.EyeRate = 1; }
                step = new(Divide(end.X - start.X, ticks), Divide(end.Y - start.Y, ticks), Divide(end.Z - start.Z, ticks));
            } else {
                // The shift binds after the subtraction, so each component is the whole-unit
                // difference with its fractional half dropped before the length is taken.
                var span = new Bramezo.Battling.BattlingVector(start.X - end.X >> 16, start.Y - end.Y >> 16, start.Z - end.Z >> 16);
                Bramezo.Battling.BattlingMath.Normalize(start.X - end.X >> 16, start.Y - end.Y >> 16, start.Z - end.Z >> 16, out Bramezo.Battling.BattlingDirection d);
                int length = Bramezo.Battling.BattlingMath.Length(span);
                int speed = ImmediateOrVariable(2);
                // Checked before the division below; a zero speed is a script error, not a
                // zero-length move.
                if (speed == 0) throw Error("camera move at speed 0 (ac 800903bc divides the length by it)");
                // The division truncates. A length of 100 at speed 30 gives 3 ticks, and any speed
                // above the length gives 0 ticks.
                ticks = (short)(length / speed);
                // d points from the end back to the start, so negating it heads the step toward
                // the end.
                step = new(-d.X * speed << 4, -d.Y * speed << 4, -d.Z * speed << 4);
            }
            // Bit 1 marks a running target move and bit 2 a running eye move. The other bits are
            // kept and the word stays within 16 bits.
            camera.Moving = (camera.Moving | (focus == CameraFocus.Target ? 1 : 2)) & 0xffff;
            if (focus == CameraFocus.Target) { camera.TargetTicks = ticks; camera.TargetTrack = start; camera.TargetStep = step; }
            else { camera.EyeTicks = ticks; camera.EyeTrack = start; camera.EyeStep = step; }
            // Bit 7 of the mode also snaps the drawn point to the start, so the move is not eased
            // in from wherever it was drawn last.
            if ((mode & 0x80) != 0) {
                if (focus == CameraFocus.Target) camera.TargetDrawn = start; else camera.EyeDrawn = start;
            }
        }
        // An unknown mode reads no operand words and moves the PC by 4 anyway.
        Advance(4);
    }

    // Truncating division, widened to 64 bits.
    static int Divide(int dividend, int divisor)
        => (int)((long)dividend / divisor);

    void CameraWait() {
        int mask = ImmediateOrVariable(1);
        var camera = Host.Camera;
        // Bit 1 is a running target track and bit 2 a running eye track. While any bit in the mask
        // is still running, the PC stays put and the wait repeats next frame.
        int state = (camera.Ticks(CameraFocus.Target) != 0 ? 1 : 0) | (camera.Ticks(CameraFocus.Eye) != 0 ? 2 : 0);
        Yielded = true;
        if ((state & mask) == 0) Advance(3);
    }
    void CameraRead(Fixed3 point, int first, int length) {
        // Stored x:z:y at +0/+2/+4.
        Set(U16(first), point.X >> 16); Set(U16(first + 2), point.Z >> 16); Set(U16(first + 4), point.Y >> 16);
        Budget++; Advance(length);
    }
    void SnapshotRegister(ref int register, bool word) {
        // Mode 0 reads the register, every other mode stores the operand.
        if (U8(3) == 0) Set(U16(1), word ? register : (short)register);
        else register = word ? U16(1) : (short)U16(1);
        Budget++; Advance(4);
    }
    void CameraZoom() {
        var camera = Host.Camera;
        int frames = U8(3);
        // A zero duration still moves: it is promoted to one frame and adds two
        // to the release count. The step divides by that final count.
        if (frames == 0) { frames = 1; camera.Release += 2; }
        camera.ZoomTicks = frames;

        int target = ImmediateOrVariable(1);
        int current = (short)camera.Zoom;
        // The step is (target - current) in 16.16 over the frame count. Going from 100 to 200 over
        // 4 frames gives 25 << 16 a frame.
        camera.ZoomStep = Divide(-(current - target << 16), frames);
        camera.ZoomFixed = current << 16;
        camera.FollowFlags |= 1;
        Advance(4);
    }
    void CameraShake() {
        var camera = Host.Camera;
        int strengthX = ImmediateOrVariable(1), strengthZ = ImmediateOrVariable(3), strengthY = ImmediateOrVariable(5);
        int ticks = ImmediateOrVariable(7);
        // A zero tick count is clamped to one so the step cannot divide by it.
        if (ticks == 0) ticks = 1;
        // Each strength is in whole units and the step closes the gap from the current shake.
        // Going from 0 to a strength of 8 over 4 ticks steps 2 << 16 a tick.
        camera.ShakeStep = new(Divide((strengthX << 16) - camera.Shake.X, ticks),
                               Divide((strengthY << 16) - camera.Shake.Y, ticks),
                               Divide((strengthZ << 16) - camera.Shake.Z, ticks));
        camera.ShakeTicks = (short)ticks;
        camera.ShakeActive = 1;
        // An all-zero strength call is a stop: it is stored in the end flag and
        // schedules two extra ticks. A non-zero call clears it.
        bool zero = strengthX == 0 && strengthY == 0 && strengthZ == 0;
        if (zero) camera.ShakeTicks = (short)(ticks + 2);
        camera.ShakeEnds = zero ? 1 : 0;
        Host.CameraChanged(CameraChange.Shake);
        Advance(9);
    }
    void CameraAim() {
        var camera = Host.Camera;
        var at = camera.TargetEnd;
        var from = camera.EyeEnd;
        var span = new Bramezo.Battling.BattlingVector(from.X - at.X >> 16, from.Y - at.Y >> 16, from.Z - at.Z >> 16);
        int distance = Bramezo.Battling.BattlingMath.Length(span);
        // The orbit programs 235 and 236 pass this scale to FieldCamera.Orbit.
        camera.SnapshotScale = 4096;

        // The negated angle is cut to 16 bits and moved down by 1024, and the result is kept in
        // 0..4095.
        int yaw = (-Host.Ratan2(at.Z - from.Z, at.X - from.X) & 0xffff) - 1024 & 4095;
        // X and Z fill the first two components and the third is zero, so this length is the
        // horizontal run only.
        var flat = new Bramezo.Battling.BattlingVector(from.X - at.X >> 16, from.Z - at.Z >> 16, 0);
        int runLength = Bramezo.Battling.BattlingMath.Length(flat);
        // The angle is scaled by 360/4096 before the 91 is added. A Ratan2 result of 1024 gives
        // -90 + 91 = 1.
        int pitch = (-Host.Ratan2(runLength, at.Y - from.Y >> 16) * 360 >> 12) + 91;

        // The distance is stored halved.
        Set(U16(1), yaw); Set(U16(3), pitch); Set(U16(5), distance / 2);
        Budget++; Advance(7);
    }
    void CameraRotationLock(bool locked) {
        var camera = Host.Camera;
        // The clearing mask also drops any bit above 15.
        camera.FollowFlags = locked ? camera.FollowFlags | 0x8000 : camera.FollowFlags & 0x7fff; Advance(1);
    }
    void RegisterCameraOrbit() {
        // Camera angle, distance, pitch and wait programs.

        // t1 = 181, the sector turn: before the script has started the heading
        // snaps straight to the sector; otherwise it waits until no turn is
        // running and then starts one.
        Register(181, vm => {
            var camera = vm.Host.Camera;
            int sector = vm.ImmediateOrVariable(1), frames = vm.ImmediateOrVariable(3);
            vm.Yielded = true;
            if (!vm.Started) {
                // The heading is in 0x200 units per sector. Sector 6 gives ((6 + 4) & 7) << 9 =
                // 1024.
                camera.Heading = (short)(((sector + 4) & 7) << 9);
                camera.HeadingGoal = ((sector + 4) & 7) << 9;
                vm.Advance(5);
                return;
            }
            // While a turn is still running, the instruction yields without advancing and is
            // retried next frame.
            if ((short)camera.RotationFrames != 0) return;
            vm.TurnToSector(sector, frames); vm.Advance(5);
        });
        Register(199, vm => {
            var camera = vm.Host.Camera;
            vm.Yielded = true;
            if ((short)camera.RotationFrames != 0) return;
            int frames = vm.ImmediateOrVariable(1);
            if (frames == 0) { camera.Release += 2; frames = 1; }
            // One eighth of a turn over the given frames.
            camera.RotationStep = Divide(0x0200_0000, frames);
            camera.HeadingGoal += 0x200;
            camera.RotationFrames = (short)frames;
            vm.Advance(3);
        });
        // t3 = 164, the pitch program: the target is an operand gated by bit 7
        // of the mode byte, and the duration is that byte's low seven bits.
        Register(164, vm => {
            var camera = vm.Host.Camera;
            int target = vm.Operand(1, vm.U8(3), 128);
            // Bit 7 gates the operand above, so it is masked out of the frame count.
            int frames = vm.U8(3) & 127;
            // Zero sets the release count to two and takes a one-frame minimum.
            if (frames == 0) { camera.Release = 2; frames = 1; }
            int start = (short)camera.Pitch;
            camera.PitchTicks = frames;
            camera.PitchFixed = start << 16;
            camera.PitchStep = Divide(-(start - target << 16), frames);
            camera.FollowFlags |= 8; vm.Advance(4);
        });
        // t4 = 162: lock-flag gate on a u8 mask,
        // skipping two bytes when every requested lock flag is clear.
        Register(162, vm => {
            // While any masked flag is set, the instruction yields and repeats.
            if ((vm.Host.Camera.FollowFlags & vm.U8(1)) != 0) { vm.Yielded = true; return; }
            vm.Advance(2);
        });
        // 183 sets the 0x4000 follow flag, 184 clears it.
        Register(183, vm => { vm.Host.Camera.FollowFlags |= 0x4000; vm.Advance(1); });
        // This mask also clears any bit above 15.
        Register(184, vm => { vm.Host.Camera.FollowFlags &= 0xbfff; vm.Advance(1); });

        // t5 = 182, the distance program: a non-zero duration steps toward the
        // target, a zero one sets it at once and adds two to the release count.
        Register(182, vm => {
            var camera = vm.Host.Camera;
            int target = vm.ImmediateOrVariable(1), frames = vm.ImmediateOrVariable(3);
            if (frames != 0) {
                camera.DistanceStep = Divide(-(camera.Distance - target << 16), frames);
                camera.FollowFlags |= 0x10;
                camera.DistanceTicks = (short)frames;
                camera.DistanceFixed = camera.Distance << 16;
            } else { camera.Distance = target; camera.DistanceTicks = 0; camera.Release += 2; }
            // Flag 0x2000 is cleared on both paths.
            camera.FollowFlags &= 0xdfff;
            vm.Advance(5);
        });
        // t2 = 328
        Register(328, vm => {
            var camera = vm.Host.Camera; int mode = vm.U8(8);
            // Mode bits 7, 6 and 5 gate the X, Z and Y operands in that order.
            camera.RollX = (short)vm.Operand(2, mode, 128); camera.RollZ = (short)vm.Operand(4, mode, 64); camera.RollY = (short)vm.Operand(6, mode, 32); vm.Advance(9);
        });
        // Camera reads: 290 stores the distance, 165 the octant.
        Register(290, vm => { vm.Set(vm.U16(2), vm.Host.Camera.Distance); vm.Advance(4); });
        Register(165, vm => { vm.Set(vm.U16(1), vm.CameraOctant()); vm.Advance(3); });
        // t3 = 238 copies one of the four stored track points onto another; a
        // point past the fourth fails instead of copying uninitialised data.
        Register(238, vm => {
            _ = vm.Host.Camera; int source = vm.U8(1), destination = vm.U8(2);
            if (source > 3 || destination > 3) throw vm.Error($"ee: track point {(source > 3 ? source : destination)} does not exist (retail copies uninitialised stack words)");
            vm.SetTrackPoint(destination, vm.TrackPoint(source));
            vm.Budget++; vm.Advance(3);
        });
        // t5 = 235 the eye orbiting an operand target, stored x:z:y.
        Register(235, vm => {
            var camera = vm.Host.Camera; int mode = vm.U8(13);
            // The operands are laid out x:z:y, so the Y coordinate comes from offset 5 and Z from
            // offset 3.
            var target = new Fixed3(vm.Operand(1, mode, 128) << 16, vm.Operand(5, mode, 32) << 16, vm.Operand(3, mode, 64) << 16);
            int angle = vm.Operand(7, mode, 16), distance = vm.Operand(9, mode, 8), height = vm.Operand(11, mode, 4);
            var eye = FieldCamera.Orbit(target, distance, height, (short)camera.SnapshotScale, 0, (short)angle, 0);
            vm.Set(vm.U16(14), (short)(eye.X >> 16)); vm.Set(vm.U16(16), (short)(eye.Z >> 16)); vm.Set(vm.U16(18), (short)(eye.Y >> 16));
            vm.Budget++; vm.Advance(20);
        });
        // T1 = 236 the eye orbiting one of the four stored track points, stored
        // x:z:y; a point past the fourth fails instead of reading uninitialised data.
        Register(236, vm => {
            var camera = vm.Host.Camera; int index = vm.U8(1), mode = vm.U8(8);
            if (index > 3) throw vm.Error($"ec: track point {index} does not exist (retail reads uninitialised stack words)");
            int angle = vm.Operand(2, mode, 128), height = vm.Operand(4, mode, 64), distance = vm.Operand(6, mode, 32);
            var eye = FieldCamera.Orbit(vm.TrackPoint(index), height, distance, (short)camera.SnapshotScale, 0, (short)angle, 0);
            vm.Set(vm.U16(9), (short)(eye.X >> 16)); vm.Set(vm.U16(11), (short)(eye.Z >> 16)); vm.Set(vm.U16(13), (short)(eye.Y >> 16));
            vm.Budget++; vm.Advance(15);
        });
    }
    /// <summary>
    /// Every index of 3 or more reads the eye end, so callers range-check first.
    /// </summary>
    Fixed3 TrackPoint(int index) => index switch { 0 => Host.Camera.TargetStart, 1 => Host.Camera.TargetEnd, 2 => Host.Camera.EyeStart, _ => Host.Camera.EyeEnd };
    void SetTrackPoint(int index, Fixed3 value) {
        var camera = Host.Camera;
        switch (index) { case 0: camera.TargetStart = value; break; case 1: camera.TargetEnd = value; break; case 2: camera.EyeStart = value; break; default: camera.EyeEnd = value; break; }
    }
    void TurnToSector(int sector, int frames) {
        var camera = Host.Camera;
        int octant = CameraOctant();
        // A zero duration adds two to the release count and takes the one-frame
        // minimum; the turn comes from the overlay's signed sector table, and the
        // end sector is masked to three bits.
        if (frames == 0) { camera.Release += 2; frames = 1; }
        // The table holds signed halves, eight per octant, so the entry is at offset 2 * (octant *
        // 8 + sector). Octant 1, sector 3 reads offset 22.
        int halfTurns = (short)Host.OverlayHalf(SectorTurns + 2 * (octant * 8 + sector));
        // Shifting by 25 is one table unit times 0x200 in 16.16. A value of 2 over 4 frames steps
        // 0x100_0000 a frame.
        camera.RotationStep = Divide(halfTurns << 25, frames);
        camera.RotationFrames = (short)frames;
        camera.HeadingGoal = ((sector + 4) & 7) << 9;
    }
    /// <summary>The camera's current octant: seven minus the view heading, offset by 0x100,
    /// in eighths of a turn, modulo 8.</summary>
    int CameraOctant() => (7 - ((short)Host.Camera.ViewHeading - 0x100 >> 9)) & 7;
    void RegisterCampaign() {
        // t1 = 143/144, gold arithmetic: adding caps at 9999999, subtracting
        // floors at zero.
        Register(143, vm => { int total = vm.Host.Gold + vm.ImmediateOrVariable(1); vm.Host.Gold = total > 9999999 ? 9999999 : total; vm.Advance(3); });
        Register(144, vm => { int total = vm.Host.Gold - vm.ImmediateOrVariable(1); vm.Host.Gold = total < 0 ? 0 : total; vm.Advance(3); });
        // t1 = 139: jump when the item is NOT present; an out-of-range type
        // counts as present.
        Register(139, vm => {
            int item = vm.ImmediateOrVariable(1), type = item >> 8;
            if ((uint)type >= 5 || vm.ItemSlotOf(item) != -1) { vm.Advance(5); return; }
            vm.JumpTo(vm.U16(3));
        });
        // t2 = 140: give the item.
        Register(140, vm => { vm.GiveItem(vm.ImmediateOrVariable(1)); vm.Advance(3); });
        // t3 = 142: gold >= operand, else jump +07.
        Register(142, vm => {
            uint amount = (uint)(vm.U16(1) | vm.U16(3) << 16);
            if ((uint)vm.Host.Gold >= amount) vm.Advance(7); else vm.JumpTo(vm.U16(5));
        });
        // t4 = 52: the item's amount.
        Register(52, vm => {
            int item = vm.ImmediateOrVariable(1), slot = vm.ItemSlotOf(item);
            vm.Set(vm.U16(3), slot < 0 ? 0 : vm.Host.ItemSlot(item >> 8, slot).Count);
            vm.Advance(5);
        });
        // t5 = 141: take one item away; an emptied slot is marked 255.
        Register(141, vm => {
            int item = vm.ImmediateOrVariable(1), slot = vm.ItemSlotOf(item);
            // A slot is only found with a non-zero amount, so the decrement never wraps. Taking
            // the last one leaves amount 0 and type 255.
            if (slot >= 0) { var cell = vm.Host.ItemSlot(item >> 8, slot); int amount = cell.Count - 1 & 255; vm.Host.SetItemSlot(item >> 8, slot, amount == 0 ? 255 : cell.Item, amount); }
            vm.Advance(3);
        });

        // 123: damage the party slots picked by the mode's mask, never below one.
        Register(123, vm => {
            int value = vm.Operand(1, vm.U8(3), 128);
            // The low two mode bits pick one mask word. Bit 0 is party slot 0 and the mask shifts
            // once per slot.
            int slots = (short)vm.Host.OverlayHalf(PartySlotMasks + 2 * (vm.U8(3) & 3));
            for (int slot = 0; slot < 3; slot++) {
                int character = vm.Host.PartyCharacter(slot);
                if (character != 255 && (slots & 1) != 0) {
                    // Hit points are read as unsigned 16-bit.
                    int current = vm.Host.CharacterHp(character) & 0xffff;
                    int next = current - value;
                    // A member is never dropped below one hit point by this.
                    vm.Host.SetCharacterHp(character, next > 0 ? next : 1);
                }
                // The mask shifts even for an empty slot (character 255), so bit i always stays
                // with slot i.
                slots >>= 1;
            }
            vm.Advance(4);
        });

        // t1 = 455: a character's gear id (sentinel = 0xff).
        Register(455, vm => {
            int character = vm.CharacterOperand(vm.ImmediateOrVariable(2));
            vm.Set(vm.U16(4), character == 255 ? 255 : vm.Host.CharacterGear(character)); vm.Advance(6);
        });

        // t2 = 428: gear damage party slots.
        Register(428, vm => {
            int value = vm.Operand(2, vm.U8(4), 128);
            int slots = (short)vm.Host.OverlayHalf(PartySlotMasks + 2 * (vm.U8(4) & 3));
            for (int slot = 0; slot < 3; slot++) {
                int character = vm.Host.PartyCharacter(slot);
                if (character != 255 && (slots & 1) != 0) {
                    int gear = vm.Host.CharacterGear(character);
                    if (gear != 255) {
                        int current = (int)vm.Host.GearHp(gear);
                        int next = current - value;
                        vm.Host.SetGearHp(gear, (uint)(next > 0 ? next : 1));
                    }
                }
                slots >>= 1;
            }
            vm.Advance(5);
        });
        // t2 = 314: party frame bit on for a character.
        Register(314, vm => {
            int character = vm.CharacterOperand(vm.ImmediateOrVariable(2));
            // The result is cut to 16 bits, so character numbers 16 to 31 leave the word
            // unchanged.
            if (character != 255) vm.Host.PartyFrameBits = (vm.Host.PartyFrameBits | 1 << (character & 31)) & 0xffff;
            vm.Advance(4);
        });
        // t3 = 315: party frame bit off.
        Register(315, vm => {
            int character = vm.CharacterOperand(vm.ImmediateOrVariable(2));
            if (character != 255) vm.Host.PartyFrameBits = (vm.Host.PartyFrameBits & ~(1 << (character & 31))) & 0xffff;
            vm.Advance(4);
        });
        // t5 = 361: a character's total weight, base plus extra.
        Register(361, vm => {
            int character = vm.CharacterOperand(vm.ImmediateOrVariable(4));
            int weight = character == 255 ? 0 : vm.Host.CharacterWeight(character).Base + vm.Host.CharacterWeight(character).Extra;
            vm.Set(vm.U16(2), weight); vm.Advance(6);
        });
        // t6 = 363: set a character's extra weight so the total reaches the
        // operand, never below zero.
        Register(363, vm => {
            int character = vm.CharacterOperand(vm.ImmediateOrVariable(4));
            if (character != 255) {
                // Extra is the target minus the base. With base 30, a target of 50 stores 20, and
                // a target of 20 stores 0, leaving the total at 30.
                int next = vm.ImmediateOrVariable(2) - vm.Host.CharacterWeight(character).Base;
                vm.Host.SetCharacterWeightExtra(character, next < 0 ? 0 : next);
            }
            vm.Advance(6);
        });
        // t2 = 420: restore gear hit points, no operands.
        Register(420, vm => { vm.Host.RestoreGears(); vm.Advance(2); });
        // t1/t2 = 121/122: restore the characters, 122 with the flag set.
        Register(121, vm => { vm.Host.RestoreCharacters(false); vm.Advance(1); });
        Register(122, vm => { vm.Host.RestoreCharacters(true); vm.Advance(1); });
        // t3/t4/t5 = 185/186/187: test, set and clear a recruited-character bit.
        Register(185, vm => { if ((vm.Host.RecruitedBits >> (vm.U8(1) & 31) & 1) != 0) vm.Advance(4); else vm.JumpTo(vm.U16(2)); });
        Register(186, vm => { vm.Host.RecruitedBits = (vm.Host.RecruitedBits | 1 << (vm.U8(1) & 31)) & 0xffff; vm.Advance(2); });
        Register(187, vm => { vm.Host.RecruitedBits = vm.Host.RecruitedBits & ~(1 << (vm.U8(1) & 31)) & 0xffff; vm.Advance(2); });

        // 417: assign a gear from two operands.
        Register(417, vm => { vm.Host.AssignGear(vm.ImmediateOrVariable(2), vm.ImmediateOrVariable(4)); vm.Advance(6); });

        // t5 = 418 music-wait gate.
        Register(418, vm => {
            vm.Yielded = true;
            // The gate stays on this instruction while PendingMusic is -1.
            if (vm.Host.Sound.PendingMusic != -1) vm.Advance(2);
        });
    }

    /// <summary>
    /// Finds the SLOT holding this item: the id matches and the amount is
    /// non-zero; -1 when none does or the type is out of range.
    /// </summary>
    int ItemSlotOf(int item) {
        int type = item >> 8, id = item & 255;
        if ((uint)type >= 5) return -1;
        // The first slot with a matching id and a non-zero amount wins.
        for (int slot = 0, n = Host.ItemSlots(type); slot < n; slot++) { var (t, a) = Host.ItemSlot(type, slot); if (t == id && a != 0) return slot; }
        return -1;
    }

    /// <summary>
    /// Gives one item: an existing stack gains one up to 99; otherwise the
    /// first slot with a zero id or a zero amount takes a fresh stack of one,
    /// and a type with no such slot keeps nothing.
    /// </summary>
    void GiveItem(int item) {
        int type = item >> 8, id = item & 255;
        if ((uint)type >= 5) return;
        int slots = Host.ItemSlots(type), existing = ItemSlotOf(item);
        // A stack already at 99 is left as is, so the item is not kept.
        if (existing >= 0) { var have = Host.ItemSlot(type, existing).Count; if (have < 99) Host.SetItemSlot(type, existing, id, have + 1); return; }
        for (int slot = 0; slot < slots; slot++) { var (t, a) = Host.ItemSlot(type, slot); if (a == 0 || t == 0) { Host.SetItemSlot(type, slot, id, 1); return; } }
    }

    /// <summary>
    /// One field frame: clear the trail's recorded mark, store every actor's
    /// position as its previous position and locate its surface, run the walk
    /// pass, step the controlled actor, commit the other colliders, resolve
    /// talk contacts, and move the followers last.
    /// </summary>
    public void ActorFrame() {
        // The mark is reset before anything runs. RecordTrail sets it to 0 only when it writes a
        // record this frame.
        Trail.Recorded = -1;
        for (int index = 0; index < Entities.Length; index++) {
            // Previous is taken before the walk pass, so it holds the start-of-frame position.
            // Actors without a position are skipped.
            if (Host.TryActorPosition(index, out var position)) { Host.Actor(index).Previous = position.Integer; LocateSurface(index); }
        }
        WalkPass();
        int controlled = Host.ControlledActor;
        // A controlled actor that is not one of this field's actors fails at
        // the call instead of silently stepping nobody.
        if ((uint)controlled >= (uint)Entities.Length) throw Error($"the actor frame's controlled actor {controlled} (800b226c) is not one of the field's {Entities.Length} actors");
        ControlledStep(controlled);
        for (int index = 0; index < Entities.Length; index++) {
            var entity = Entities[index];
            // These are walk-pass actors that also carry collider bits 0xf00. The controlled actor
            // is excluded because ControlledStep has already committed it.
            if ((entity.ObjectFlags & 0xf00) != 0 && (entity.Flags4 & 0x600) != 512 && (entity.ObjectFlags & 0xf80) == 512 && (entity.Flags0 & 0x10001) == 0 && index != controlled) {
                // The other colliders commit with no height cap and resolve
                // their landing.
                Commit(index, int.MaxValue, 0);
                JumpLanded(index, false);
            }
        }
        // Talk contacts are skipped while player control is held or the party actors are
        // suspended.
        if (!Host.PlayerControlHeld && !Host.PartyActorsSuspended) TalkContact(controlled);
        // This is set before the followers move.
        ActorsSettled = true;
        Followers();
    }

    /// <summary>The per-actor walk pass, in roster order: every walker gets its
    /// material, surface motion and walk; a stopped actor only its animation.</summary>
    public void WalkPass() {
        GearMotionIndex = 0;
        for (int index = 0; index < Entities.Length; index++) {
            var entity = Entities[index];
            // An actor whose Flags4 & 0x600 equals 512 only ever gets the stopped animation, and
            // only when a stop bit is set.
            if ((entity.ObjectFlags & 0xf80) == 512 && (entity.Flags0 & 0x10001) == 0 && (entity.Flags4 & 0x600) != 512) {
                Host.Actor(index).Material = Material(index);
                SurfaceMotion(index);
                Walk(index);
                continue;
            }
            if ((entity.ObjectFlags & 0xf80) == 512 && (entity.Flags0 & 0x10001) != 0) StoppedAnimation(index);
        }
    }

    /// <summary>One controlled-actor step: the contact survey, the commit when
    /// the survey allows it, then the landing resolution.</summary>
    public void ControlledStep(int index) {
        var (cap, sticks, commit) = ControlledContacts(index);
        if (commit) Commit(index, cap, sticks);
        JumpLanded(index, true);
    }

    /// <summary>The controlled actor's contact survey against every other live
    /// actor: model surfaces, boxes or circles decide a hit, the vertical span
    /// decides between a carry, a shove or a block, and the result is the height
    /// cap, the stick count and whether the step may commit.</summary>
    public System.ValueTuple<int, int, bool> ControlledContacts(int index) {
        var entity = Entities[index];
        var me = Host.Actor(index);
        bool Shoved(FieldScriptEntity pushed, FieldActor words) {
            // A shove builds up on the pushed actor's third counter, two a frame
            // up to 48; from 33 on it takes a quarter of the mover's velocity.
            if (words.Counter3 < 48) words.Counter3 += 2;
            if (words.Counter3 < 33) return false;
            words.Motion40 = new(words.Motion40.X + me.Velocity.X / 4, words.Motion40.Y, words.Motion40.Z + me.Velocity.Z / 4);
            return true;
        }
        var here = Host.ActorPosition(index);
        // The probe is where this frame's velocity would take the feet, in whole units.
        int px = (short)((here.X + me.Velocity.X) >> 16), pz = (short)((here.Z + me.Velocity.Z) >> 16);
        // The top is the tracked Y minus the height, so Y grows downward.
        int trackY = (short)(here.Y >> 16), ownTop = trackY - me.Height;
        int cap = int.MaxValue;
        int sticks = 0; bool rearm = false;
        uint walkFlags = entity.Flags0; int carrierBefore = me.Carrier;
        uint carriered = walkFlags & 0x40800;
        for (int other = 0; other < Entities.Length; other++) {
            if (other == index) continue;
            var models = Entities[other];
            if ((models.Flags0 & 1) != 0) continue;
            uint otherAttr = models.Flags0;
            // These bits are cleared on every candidate before testing, so they only describe this
            // frame.
            models.Flags4 &= ~0xC100u;
            var otherWords = Host.Actor(other);
            var opos = Host.ActorPosition(other);
            int tracked, spanTop; bool near;
            if ((models.Flags4 & 0x80) != 0) {
                // A model actor: the probe hits its surface or misses.
                int surfaceY;
                if (!ModelSurface(other, px, pz, out surfaceY, out var normal, true))
                {
                    models.Flags4 &= ~0xC00000u; continue;
                }
                models.Flags4 |= 0x100;
                spanTop = surfaceY; tracked = spanTop + otherWords.Height;
                if (me.Carrier == other) { Host.SetSurfaceNormal(index, normal); models.Flags4 |= 0x4000; }
            } else {
                // A box test under the 0x2000 attribute, otherwise circle bounds:
                // the squared distance between the stepped feet against the
                // squared sum of radii.
                bool included;
                if ((otherAttr & 0x2000) != 0) included = InsideBox(px, pz, other, 0);
                else
                {
                    int d = (opos.X + otherWords.Velocity.X >> 16) - px, e = (opos.Z + otherWords.Velocity.Z >> 16) - pz;
                    int reach = me.Radius + otherWords.Radius;
                    // The comparison is strict: radii 10 and 10 with offsets 12 and 16 give 400,
                    // which does not hit.
                    included = Square(d) + Square(e) < Square(reach);
                }
                if (!included) { models.Flags4 &= ~0xC00000u; continue; }
                // These skips leave the hit flags unset for this frame.
                if ((me.Material & 0x400000) != 0 || (walkFlags & 0x80u) != 0 || (otherAttr & 0x80u) != 0 || Host.PartyActorsSuspended) continue;
                tracked = (short)(opos.Y >> 16);
                spanTop = tracked - otherWords.Height;
            }
            // The current carrier keeps contact at any height unless a 0x40800 flag is set.
            if (me.Carrier == other && carriered == 0) near = true;
            else
            {
                // The vertical spans do not overlap: the other's base is above this actor's top,
                // or its top is below these feet.
                if (tracked < ownTop || trackY < spanTop)
                {
                    // Out of the vertical reach: a hit beneath the feet raises
                    // bit 23 and caps the height.
                    models.Flags4 &= ~0x100u;
                    if (trackY < spanTop) { models.Flags4 |= 0x800000u; if (spanTop < cap) cap = spanTop; }
                    else models.Flags4 &= ~0x800000u;
                    models.Flags4 |= 0x400000u;
                    continue;
                }
                // Near means within 16 units of the other's top, or already marked as beneath the
                // feet.
                near = trackY < spanTop + 16 || (models.Flags4 & 0x800000u) != 0;
            }
            if (near)
            {
                // The cap is assigned outright, so a later near contact in roster order replaces
                // an earlier one.
                cap = spanTop;
                models.Flags4 |= 0x800000u;
                me.Motion40 = otherWords.Velocity;
                sticks = 2;
                if (carriered == 0) { me.Carrier = (byte)other; rearm = true; }
            }
            else if ((otherAttr & 0x10) == 0 && Shoved(models, otherWords)) { me.Velocity = default; me.Motion40 = default; }
            else { otherWords.Motion40 = default; otherWords.Velocity = default; me.Velocity = default; me.Motion40 = default; }
            models.Flags4 |= 0x400000u;
        }
        // With no carrier taken this frame, the carrier is released as 255.
        if (!rearm) me.Carrier = 255;
        else
        {
            Entities[me.Carrier].Flags4 |= 0x8000u;
            // The carrier record is only taken on the frame a carrier is first picked up.
            if (carrierBefore == 255)
            { var who = Host.Actor(me.Carrier); var pos = Host.ActorPosition(me.Carrier); me.CarrierRecord = (who.RotationX, who.RotationY, who.RotationZ, (short)Root((short)(pos.X >> 16) - (short)(here.X >> 16), (short)(pos.Z >> 16) - (short)(here.Z >> 16))); }
        }
        // The commit is refused when Flags0 bit 0x10000 or Flags4 bit 0x200000 is set.
        return (cap, sticks, (walkFlags & 0x10000u) == 0 && (entity.Flags4 & 0x200000u) == 0);
    }

    static int Square(int value) => PsxMath.Square16(value);

    /// <summary>The oriented box test: the point, packed as one word, must lie
    /// on the inner side of all four edges of the actor's box widened by the
    /// margin.</summary>
    bool InsideBox(int x, int z, int index, int margin) {
        var me = Host.Actor(index);
        var at = Host.ActorPosition(index);
        short wx = (short)(at.X >> 16), wz = (short)(at.Z >> 16);
        // X sits in the high half and Z in the low half of the packed word.
        int pos = (x << 16) + z;
        // The shift binds after the sums, so each edge is the widened extent moved into the high
        // half.
        int ox = wx - me.Width - margin << 16, mx = wx + me.Width + margin << 16;
        int deep = wz + me.Depth + margin, shallow = wz - me.Depth - margin;
        int ne = ox + deep, nm = mx + deep, ms = mx + shallow, sw = ox + shallow;
        return Bramezo.Battling.BattlingMath.NormalClip(ne, nm, pos) >= 0
            && Bramezo.Battling.BattlingMath.NormalClip(nm, ms, pos) >= 0
            && Bramezo.Battling.BattlingMath.NormalClip(ms, sw, pos) >= 0
            && Bramezo.Battling.BattlingMath.NormalClip(sw, ne, pos) >= 0;
    }

    /// <summary>Records the controlled actor's state into the party trail ring,
    /// unless the party actors are suspended: motion, lift, surface normal,
    /// direction, ground, position, animation, material, flags, layer and
    /// triangles. The ring index then steps back by one.
    /// </summary>
    public void RecordTrail(int index) {
        if (index != Host.ControlledActor || Host.PartyActorsSuspended) return;
        var entity = Entities[index]; var control = Host.Actor(index); var pos = Host.ActorPosition(index);
        var slot = Trail.Records[Trail.Index[0]];
        slot.VelocityX = control.ObjectC; slot.Lift = control.Lift; slot.VelocityZ = control.Object14;
        (slot.NormalX, slot.NormalY, slot.NormalZ) = Host.SurfaceNormal(index);
        // The direction is kept to 12 bits.
        slot.Direction = (ushort)(control.Direction106 & 0xfff); slot.Ground = (ushort)control.Ground;
        slot.X = (short)(pos.X >> 16); slot.Y = (short)(pos.Y >> 16); slot.Z = (short)(pos.Z >> 16);
        slot.Animation = control.Animation; slot.Material = control.Material; slot.Flags0 = entity.Flags0; slot.Flags4 = entity.Flags4;
        slot.Layer = (byte)Host.ActorLayer(index);
        System.Array.Copy(control.Triangles, slot.Triangles, 4);
        // The ring holds 32 records and the index counts down, so the newest is written at a lower
        // index, with 0 wrapping to 31.
        Trail.Recorded = 0; Trail.Index[0] = (Trail.Index[0] - 1) & 31;
    }
}
