using System.IO;
using System.Numerics;
using Bramezo.Battling;

namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    public sealed partial class Lander : IWorldMapTask
    {
        public static readonly Lander Instance = new();

        /// <summary>
        /// Runs one frame of the flight and returns 1 while it continues, or 3 once phase 65 is
        /// reached or phase 17 snaps to its end point. A pending message can pick a new phase and
        /// set the motion words. The velocity then moves the position, and the phase tests the new
        /// position against fixed bounds. Finally the position is copied to instance 1, which is
        /// turned, and emitter 34 follows it.
        /// </summary>
        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            // Clears the message and sets the phase, so each message is handled only once. It runs
            // before Line, so Line sees the new phase.
            void Take(int phase)
            {
                slot.Message = 0;
                slot.Phase = (short)phase;
            }
            short result = 1;
            // Aim runs only on the frame that a message arrives, before the switch clears the
            // message.
            if (slot.Message != 0) Aim(map, slot);
            switch (slot.Message)
            {
                // Messages 1 to 4 and 24 differ only in the phase they choose and the number they
                // pass to Line; only message 1 passes true.
                case 1: Take(0); Line(map, slot, 0, true); break;
                case 2: Take(0); Line(map, slot, 11520, false); break;
                case 3: Take(0); Line(map, slot, 7680, false); break;
                case 4: Take(1); Line(map, slot, 13056, false); break;
                // The y position (word 44) is left as it is; only x and z are placed at the start
                // point.
                case 5:
                    // The start point and its direction.
                    slot.Phase = 2;
                    slot.Word(56, -2440); slot.Word(60, 551); slot.Word(64, -3243);
                    slot.Message = 0; slot.Word(40, 33153024); slot.Word(48, 93945856);
                    break;
                case 16:
                    // Resume the cruise from a point along the direction.
                    slot.Message = 0; slot.Phase = 16;
                    // The point is placed 13056 velocity steps along the current direction. Each
                    // frame adds velocity × 128, so 13056 is the move of 102 frames (13056 / 128).
                    slot.Word(40, slot.Word(56) * 13056 + 91168768);
                    slot.Word(48, slot.Word(64) * 13056 + 133349376);
                    break;
                case 24: Take(24); Line(map, slot, 13056, false); break;
            }
            // Positions carry 12 fractional bits, as the >> 12 below shows, so each frame moves
            // velocity / 32 whole units. For example, a velocity of -2440 moves x by -312320,
            // which is -76.25 units.
            slot.Word(40, slot.Word(40) + (slot.Word(56) << 7));
            slot.Word(44, slot.Word(44) + (slot.Word(60) << 7));
            slot.Word(48, slot.Word(48) + (slot.Word(64) << 7));
            // These are snapshots taken after the move. Phase code that rewrites the words later
            // in the frame does not change the values tested here.
            int x = slot.Word(40), y = slot.Word(44), z = slot.Word(48);
            // The numbers sent to these slots match cases that Beam.Update handles: message 2
            // starts its countdown, and message 5 starts a 30-frame countdown.
            int[] beamSlots = { 4, 5, 6, 7, 8 };
            switch (slot.Phase)
            {
                case 0:
                    // Phase 0 stays 0 after the snap. On every later frame that is still past the
                    // bound, it snaps again and messages the slots again.
                    if (x < slot.Word(80) && slot.Word(84) < z)
                    {
                        slot.Word(40, slot.Word(80)); slot.Word(48, slot.Word(84));
                        foreach (int beamSlot in beamSlots) map.Message(beamSlot, 2);
                    }
                    break;
                case 1:
                    // Once x passes below 33153024 while z is above 93945856, the position is
                    // pinned to exactly 8094 × 4096 and 22936 × 4096. The emitter therefore gets
                    // the same point in whole units: (8094, y, 22936).
                    if (x <= 33153023 && z > 93945856)
                    {
                        slot.Word(40, 33153024); slot.Word(48, 93945856);
                        // Phase 64 keeps x and z pinned on every later frame, while y still moves
                        // by word 60.
                        slot.Phase = 64;
                        EmitAt(map, 32, 8094, y >> 12, 22936, 0);
                    }
                    break;
                case 2:
                    // -524288 is -128 units. The ground height is sampled at (5272, 19186) in
                    // whole units, the same point that Glow.Init uses, and emitters 37 to 39 are
                    // placed there.
                    if (y > -524288)
                    {
                        int ground = map.Package.GroundHeight(21594112, 78585856) >> 12;
                        foreach(int target in new[]{37,38,39}) EmitAt(map, target, 5272, ground, 19186, 0);
                        slot.Phase = 3;
                    }
                    break;
                case 3:
                    // Above 256 units (1048576), this frame's move is undone, so the stored
                    // position stays at its last point before the landing is hidden.
                    if (y > 1048576)
                    {
                        slot.Word(40, x - (slot.Word(56) << 7));
                        slot.Word(44, y - (slot.Word(60) << 7));
                        slot.Word(48, z - (slot.Word(64) << 7));
                        Hide(map);
                        slot.Phase = 65;
                    }
                    break;
                case 16:
                    // This uses the same crossing test as phase 1, but it does not snap. It starts
                    // emitters 32 and 33 and carries on toward the phase 17 bound.
                    if (x <= 33153023 && z > 93945856)
                    {
                        slot.Phase = 17;
                        EmitAt(map, 32, 8094, y >> 12, 22936, 0);
                        EmitAt(map, 33, 8094, y >> 12, 22936, 0);
                    }
                    break;
                case 17:
                    // The end point is (6557, 25447) in whole units (26857472 and 104230912 are
                    // each divided by 4096). The phase stays 17, so any later frame that is still
                    // past the bound repeats the snap, the messages and the result 3.
                    if (x <= 26857471 && z > 104230912)
                    {
                        slot.Word(40, 26857472); slot.Word(48, 104230912);
                        Hide(map);
                        foreach (int beamSlot in beamSlots) map.Message(beamSlot, 5);
                        result = 3;
                    }
                    break;
                case 24:
                    if (x <= 32198655 && z > 99508224)
                    {
                        Hide(map);
                        foreach (int beamSlot in beamSlots) map.Message(beamSlot, 2);
                        slot.Phase = 65;
                    }
                    break;
                // Phase 64 only re-pins x and z. No test here leaves this phase.
                case 64: slot.Word(40, 33153024); slot.Word(48, 93945856); break;
                case 65: result = 3; break;
            }
            // The wrap runs on the position words before they are turned into whole units for the
            // instance.
            map.Wrap(slot, 40);
            var lander = map.Instances[1];
            lander.X = slot.Word(40) >> 12; lander.Y = slot.Word(44) >> 12; lander.Z = slot.Word(48) >> 12;
            lander.Moved = true;
            switch (slot.Phase)
            {
                // The flying phases take their orientation from Tilt(). Emitter 34 gets the angles
                // from TiltTurn at the instance's whole-unit position.
                case 0: case 1: case 16: case 24:
                {
                    Spin(lander, Tilt(), 2048, 2048, 6144);
                    var turn = TiltTurn(map);
                    EmitTurned(map, 34, slot.Word(40) >> 12, slot.Word(44) >> 12, slot.Word(48) >> 12, turn);
                    break;
                }
                case 2: case 3:
                {
                    // The track is about 4096 long: the square root of 2440² + 551² + 3243², which
                    // is 16774250, is about 4095.6. It is already unit length in 12-bit fixed
                    // point, so it is stored directly as the third row without normalising.
                    var track = new Bramezo.Battling.BattlingVector(2440, -551, -3243);
                    // The cross product of the vertical axis (0, 4096, 0) and the track gives the
                    // side row, and the cross product of the track and that side gives the top
                    // row. Both are normalised, so the three rows form a right-angled frame.
                    var outer = BattlingMath.OuterProduct12(new Bramezo.Battling.BattlingVector(0, 4096, 0), track);
                    BattlingMath.Normalize(outer.X, outer.Y, outer.Z, out var left);
                    var axis = new Bramezo.Battling.BattlingVector(left.X, left.Y, left.Z);
                    var up = BattlingMath.OuterProduct12(track, axis);
                    BattlingMath.Normalize(up.X, up.Y, up.Z, out var top);
                    var facing = new BattlingMatrix
                    {
                        M00 = left.X, M01 = left.Y, M02 = left.Z,
                        M10 = top.X, M11 = top.Y, M12 = top.Z,
                        M20 = (short)track.X, M21 = (short)track.Y, M22 = (short)track.Z,
                    };
                    // Angles are only taken from a frame that AnglesOf accepts. Otherwise the
                    // update throws instead of turning the emitter.
                    if (!map.AnglesOf(facing, out var pitch, out var yaw, out var roll))
                        throw new InvalidDataException("Lander: the facing is vertical (80097070 would keep stale scratch angles).");
                    var turn = (pitch, yaw, roll);
                    // The instance is spun with the transposed frame, while the emitter gets the
                    // angles of the frame itself.
                    BattlingMath.Transpose(facing, out var view);
                    Spin(lander, view, 2048, 2048, 6144);
                    EmitTurned(map, 34, slot.Word(40) >> 12, slot.Word(44) >> 12, slot.Word(48) >> 12, turn);
                    break;
                }
                // Phase 64 matches none of these cases, so emitter 34 is neither moved nor stopped
                // while the lander is pinned.
                case 4: case 17: case 65: map.Call(EmitterStop, 34);
                    break;
            }
            return result;
        }
    }

    public sealed class Beam : IWorldMapTask
    {
        public static readonly Beam Instance = new();

        /// <summary>
        /// Both entry points compare the program's code in these two ranges against stored digests
        /// before they read its tables.
        /// </summary>
        static void Verify(WorldMapProgram program) => WorldMapCutsceneRoutines.ExpectDigest(
            program, "beam", (0x8007F8AC, 0x8007FC8C, "27ca49dbec1b55e2"), (0x800701CC, 0x800701E0, "fc0ba0b2d1dce4c6"));

        /// <summary>The instance's initial scale, read from the program's table.</summary>
        static int Scale(WorldMapCutscene map, int index) => (int)map.Program.Half(0x8009A684 + index * 2) & 0xFFFF;

        /// <summary>Starts the beam at (-2138, 0, 3494), holding for 60 frames.</summary>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            // The slot index doubles as the instance index. Slots below 4 or past the instance
            // array are rejected before anything is written.
            int index = SlotOf(map, slot);
            if (index < 4 || index >= map.Instances.Length)
                throw new InvalidDataException($"The beam task runs in slot {index}, which names no beam instance.");
            slot.Word(56, -2138); slot.Word(64, 3494); slot.Phase = 0;
            slot.Word(60, 0);
            slot.Word(92, Scale(map, index));
            slot.Frames = 60;
            // Only the slot at index 8 (index - 4 == 4) gets the plain beam; slots 4 to 7 are
            // inverted.
            map.Instances[index].Packets.Beam(index - 4 == 4 ? BeamMode.Plain : BeamMode.Inverted);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            int index = SlotOf(map, slot);
            var instance = map.Instances[index];
            // Puts the beam back to its table scale, shown and unrotated, and stops emitters 35
            // and 36. Messages 3 and 4 call it after they set their phase.
            void Restore()
            {
                slot.Word(92, Scale(map, index));
                instance.Hidden = 0;
                instance.RotationZ = instance.RotationX = instance.RotationY = 0;
                BattlingMath.RotMatrixYXZ(0, 0, 0, ref instance.Rotation);
                instance.Turned = true;
                map.Call(EmitterStop, 35); map.Call(EmitterStop, 36);
            }
            // Message 2 enters phase 1 and keeps the current frame count. Message 4 enters it with
            // 4 frames and message 5 with 30. Message 3 goes back to phase 0 with 60 frames.
            switch (slot.Message)
            {
                case 1: slot.Message = 0; break;
                case 2: slot.Phase = 1; slot.Message = 0; break;
                case 3:
                    slot.Frames = 60; slot.Word(56, -2138); slot.Word(64, 3494); slot.Message = 0;
                    slot.Phase = 0; slot.Word(60, 0); Restore();
                    break;
                case 4: slot.Frames = 4; slot.Phase = 1; slot.Message = 0; Restore(); break;
                case 5: slot.Phase = 1; slot.Message = 0; slot.Frames = 30; break;
            }
            if (slot.Phase == 0)
            {
                // In phase 0 the beam takes the position words of task slot 3 every frame.
                var lander = map.Tasks[3];
                slot.Word(40, lander.Word(40));
                slot.Word(44, lander.Word(44));
                slot.Word(48, lander.Word(48));
                // The emitters are offset from that position by +1069 units in x (4378624 / 4096)
                // and by -1747 units in z (-7155712 / 4096). The instance itself sits at the
                // slot's position.
                int x = (slot.Word(40) + 4378624) >> 12, y = slot.Word(44) >> 12, z = (slot.Word(48) + -7155712) >> 12;
                EmitTurned(map, 35, x, y, z, TiltTurn(map));
                EmitTurned(map, 36, x, y, z, TiltTurn(map));
            }
            else if (slot.Phase == 1)
            {
                // Once the count drops below zero, it stays at 0 and the scale falls by 128 each
                // frame. With a scale of 4096 and 60 frames, the countdown ends on the 61st frame,
                // and the scale goes negative 33 shrinking frames after that.
                slot.Frames--;
                if (slot.Frames < 0) { slot.Frames = 0; slot.Word(92, slot.Word(92) - 128); }
            }

            // RotationZ is kept in 0 to 4095, so adding 256 brings it back to the same value every
            // 16 frames.
            instance.RotationZ = (short)((instance.RotationZ + 256) & 0xFFF);
            var turned = new BattlingMatrix();
            BattlingMath.RotMatrixYXZ(instance.RotationX, instance.RotationY, instance.RotationZ, ref turned);
            var facing = new BattlingMatrix();
            BattlingMath.MulMatrix0(Tilt(), turned, ref facing);
            instance.X = slot.Word(40) >> 12; instance.Y = slot.Word(44) >> 12; instance.Z = slot.Word(48) >> 12;
            instance.Moved = true;
            // The x and y axes take the shrinking scale, while z is fixed at 0x2000.
            BattlingMath.ScaleMatrix(ref facing, slot.Word(92), slot.Word(92), 0x2000);
            instance.Rotation = facing; instance.Turned = true;
            // On the frame the scale goes negative, the matrix has already been scaled by that
            // value; only afterwards is the scale clamped to 0 and the instance hidden.
            if (slot.Word(92) >= 0) return 1;
            slot.Word(92, 0);
            instance.Hidden = 1;
            return 3;
        }
    }

    /// <summary>A glow burst: two instances scaled up while their tint fades from 128 to zero.</summary>
    public sealed class Glow : IWorldMapTask
    {
        public static readonly Glow Instance = new();

        static void Verify(WorldMapProgram program) => WorldMapCutsceneRoutines.ExpectDigest(
            program, "glow", (0x8007FC8C, 0x8007FF70, "2388f5f12744842a"));

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            // The position is (5272, -128, 19186) in whole units. Word 84 starts at -2048, so the
            // second instance's scale passes zero only on its sixth step of 384.
            slot.Word(40, 21594112); slot.Word(44, -524288); slot.Word(48, 78585856);
            slot.Word(80, 0); slot.Word(84, -2048); slot.Word(88, 128);
            slot.Phase = 0;
            map.Instances[9].Packets.Glow();
            map.Instances[10].Packets.Glow();
            return 3;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Verify(map.Program);
            // Message 1 is only acknowledged; it changes nothing else.
            if (slot.Message == 1) slot.Message = 0;
            foreach (int idx in new[] { 10, 9 })
            {
                var landmark = map.Instances[idx];
                landmark.X = slot.Word(40) >> 12;
                landmark.Y = slot.Word(44) >> 12;
                landmark.Z = slot.Word(48) >> 12;
                landmark.Moved = true;
            }
            // Each instance is widened in x and z by its own word, while y keeps the unit scale of
            // 4096.
            var scale9 = map.BaseMatrix();
            BattlingMath.ScaleMatrix(ref scale9, slot.Word(80), 4096, slot.Word(80));
            var scale10 = map.BaseMatrix();
            BattlingMath.ScaleMatrix(ref scale10, slot.Word(84), 4096, slot.Word(84));
            map.Instances[9].Rotation = scale9; map.Instances[9].Turned = true;
            map.Instances[10].Rotation = scale10; map.Instances[10].Turned = true;
            // Both scales grow by 384 a frame and are capped at 32767.
            slot.Word(80, Math.Min(slot.Word(80) + 384, 32767));
            slot.Word(84, Math.Min(slot.Word(84) + 384, 32767));
            foreach (int idx in new[] { 9, 10 })
                map.Instances[idx].Packets.Tint(map.DrawBuffer, 40, slot.Word(88), slot.Word(88), slot.Word(88));
            slot.Word(88, slot.Word(88) - 3);
            if (slot.Word(88) >= 0) return 1;
            slot.Word(88, 0);
            return 3;
        }
    }

    /// <summary>The light fade: word 80 steps the fade level down to zero or up to a ceiling.</summary>
    public sealed class Fader : IWorldMapTask
    {
        public static readonly Fader Instance = new();

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            var program = map.Program;
            // The starting level and both message values are read from the program's code, not set
            // here.
            slot.Word(80, Signed(program, 0x800923DC, 9));
            map.FadeLevel = slot.Word(80);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            var program = map.Program;
            short result = 1;
            // Either message restarts the fade in its direction and sets Fading.
            if (slot.Message == Signed(program, 0x800925C4, 9)) { slot.Message = 0; slot.Phase = 0; map.Fading = 1; }
            else if (slot.Message == Signed(program, 0x800925D0, 9)) { slot.Message = 0; slot.Phase = 1; map.Fading = 1; }
            if (slot.Phase == 0)
            {
                // FadeLevel receives the level from before this frame's step, so it trails the
                // stored word by one step. For example, with level 10 and step 4, it shows 10, 6
                // and 2; on the third frame the word goes to -2, is clamped to 0, and 3 is
                // returned.
                map.FadeLevel = slot.Word(80);
                int next = slot.Word(80) - map.FadeStep;
                slot.Word(80, next);
                if (next < 0) { result = 3; slot.Word(80, 0); map.Fading = 0; }
            }
            else if (slot.Phase == 1)
            {
                map.FadeLevel = slot.Word(80);
                int next = slot.Word(80) + map.FadeStep;
                int ceiling = Signed(program, 0x80092BA8, 9);
                slot.Word(80, next);
                // Rising clamps at the ceiling and clears Fading, but it still returns 1, so the
                // task keeps running at the ceiling.
                if (next >= ceiling) { slot.Word(80, ceiling); map.Fading = 0; }
            }
            else return result;
            slot.Frames++;
            return result;
        }
    }

    /// <summary>The player's overlook camera.</summary>
    public sealed class View : IWorldMapTask
    {
        public static readonly View Instance = new();

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            var program = map.Program;
            // The code words at these addresses are checked before immediates are read from nearby
            // addresses.
            Expect(program, "overlook view init stores", (0x80077584, 0xA4E20000), (0x8007758C, 0x3C01800A), (0x80077590, 0xA422BD3A), (0x800775A0, 0xAC22D3F0), (0x800775B8, 0xA420BD3C), (0x800775C0, 0xACA20028), (0x800775D8, 0xAC23BE0C), (0x800775E0, 0xACA2002C));
            map.Pitch = (short)Signed(program, 0x80077578, 9);
            map.Yaw = (short)Signed(program, 0x80077588, 9);
            map.Roll = 0;
            map.Distance = (int)Unsigned(program, 0x80077594, 15) << 16;
            slot.Word(40, (int)Unsigned(program, 0x800775A4, 15) << 16);
            map.CentreY = Signed(program, 0x800775B0, 9);
            slot.Word(44, map.Yaw << 12);
            // Copies words 40 to 52 into 56 to 68, so the smoothed values start equal to their
            // targets and the first frame does not glide.
            for (int o = 0; o < 16; o += 4) slot.Word(56 + o, slot.Word(40 + o));
            map.DrawForm = 0;
            // The target starts at the first three values of the focus.
            Array.Copy(map.Focus, map.Target, 3);
            map.Look();
            map.SwapEye();
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            var program = map.Program;
            Expect(program, "overlook view pad masks", (0x80077708, 0x30420040), (0x80077730, 0x30421000), (0x80077758, 0x30424000), (0x800777AC, 0x30428004), (0x800777D4, 0x30422008), (0x8007783C, 0x000210C3), (0x80077850, 0x000210C3), (0x80077920, 0x24420800), (0x80077924, 0x30420FFF));
            // Bit 0x0040 is read from Pressed, while the movement bits below are read from Held,
            // so they act on every frame the button stays down.
            if ((map.Pressed & 0x0040) != 0) { map.Enabled = 0; map.ExitCode = 0; }
            int zoomStep = (int)Unsigned(program, 0x80077738, 13);
            int nearClip = (int)Unsigned(program, 0x80077778, 15) << 16;
            int farClip = Pair(program, 0x80077788, 0x8007778C, 13);
            if ((map.Held & 0x1000) != 0) slot.Word(40, slot.Word(40) + zoomStep);
            if ((map.Held & 0x4000) != 0) slot.Word(40, slot.Word(40) + Signed(program, 0x80077760, 9));
            int distance = slot.Word(40);
            // The target distance is clamped after both adjustments, so it always ends between the
            // near and far limits read from the program.
            if (distance < nearClip) slot.Word(40, nearClip);
            else if (farClip < distance) slot.Word(40, farClip);
            if ((map.Held & 0x8004) != 0) slot.Word(44, slot.Word(44) + ((int)Unsigned(program, 0x800777B4, 15) << 16));
            if ((map.Held & 0x2008) != 0) slot.Word(44, slot.Word(44) + ((int)Unsigned(program, 0x800777DC, 15) << 16));
            // The smoothed values close one eighth of the remaining gap each frame; a gap of 4096
            // moves 512. The arithmetic shift turns a positive gap under 8 into a step of 0, so
            // the value can rest just below its target, while any negative gap moves by at least
            // 1.
            if (slot.Word(56) != slot.Word(40) || slot.Word(60) != slot.Word(44))
            {
                int dx = slot.Word(40) - slot.Word(56), dy = slot.Word(44) - slot.Word(60);
                slot.Word(56, slot.Word(56) + (dx >> 3));
                slot.Word(60, slot.Word(60) + (dy >> 3));
            }
            map.Pitch = (short)(slot.Word(56) >> 12);
            map.Yaw = (short)(slot.Word(60) >> 12);
            map.Look();
            map.SwapEye();
            // This yaw adjustment comes after Look and SwapEye, so it only affects later readers
            // of map.Yaw; the next frame overwrites map.Yaw from word 60. Both values are read
            // from addresses that the Expect call above pins.
            map.Yaw = (short)((map.Yaw + Signed(program, 0x80077920, 9)) & Unsigned(program, 0x80077924, 12));
            return 1;
        }
    }

    /// <summary>The sky turn: steps an angle each frame and applies it to the instances the program's stores name.</summary>
    public sealed class Turn : IWorldMapTask
    {
        public static readonly Turn Instance = new();

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Expect(map.Program, "sky turn init", (0x80087724, 0xAC400050), (0x80087728, 0xAC430054));
            slot.Word(80, 0);
            slot.Word(84, Signed(map.Program, 0x8008771C, 9));
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Expect(map.Program, "sky turn update", (0x80087760, 0x00431021), (0x80087764, 0x30420FFF), (0x800877B0, 0x0C00FDCE), (0x800877C0, 0x0C00FDCE));
            // The angle advances by word 84 and is kept in 0 to 4095.
            slot.Word(80, (slot.Word(80) + slot.Word(84)) & 4095);
            foreach ((long yawWrite, long rotationWrite) in new (long, long)[] { (0x8008777C, 0x800877B4), (0x8008778C, 0x800877C4) })
            {
                uint yaw = map.Program.Code(yawWrite), rotation = map.Program.Code(rotationWrite);
                // The instance index comes from the checked code words. Each yaw word must have
                // high half 0x9602, and the rotation word high half 0x2605 with a low half 6
                // larger. The yaw's low half minus 26 must be a multiple of 84; for example, a low
                // half of 110 names instance 1, with a rotation low half of 116.
                if (yaw >> 16 != 0x9602 || rotation >> 16 != 0x2605 || ((yaw & 0xFFFF) - 26) % 84 != 0
                    || (rotation & 0xFFFF) != (yaw & 0xFFFF) + 6)
                    throw new InvalidDataException($"Unverified sky turn: {yawWrite:x8} / {rotationWrite:x8} hold {yaw:x8} / {rotation:x8}, not an instance's yaw and rotation.");
                var landmark = map.Instances[(int)((yaw & 0xFFFF) - 26) / 84];
                // The first angle is always 0, the instance keeps its own RotationY, and only the
                // stepped angle changes.
                BattlingMath.RotMatrix(0, landmark.RotationY, (short)slot.Word(80), ref landmark.Rotation);
                landmark.Turned = true;
            }
            return 1;
        }
    }

    /// <summary>The draw tasks, told apart by the routines their records call.</summary>
    public sealed class Draw : IWorldMapTask
    {
        /// <summary>
        /// Each instance holds the code addresses of one draw routine, so the per-routine caches
        /// below keep at most one entry each.
        /// </summary>
        public static readonly Draw Map = new(0x80071A58, 0x80071A90, 0x80071B3C, 0x80071B44, 0x80071B4C, true);
        public static readonly Draw Flight = new(0x80078950, 0x80078988, 0x80078A1C, 0x80078A24, 0x80078A2C, false);
        public static readonly Draw Scripted = new(0x80076A1C, 0x80076A54, 0x80076AF0, 0x80076AF8, 0x80076B00, true);

        readonly uint _update, _form, _load, _add, _store;
        /// <summary>
        /// These dictionaries remember whether the update routine calls each set of routines, so
        /// the program's code is scanned once rather than on every frame.
        /// </summary>
        readonly Dictionary<uint, bool> _effects = new(), _clouds = new(), _trees = new(), _sky = new(), _terrain = new();

        public bool Sprites { get; }

        Draw(uint update, uint form, uint load, uint add, uint store, bool sprites)
        {
            _update = update;
            _form = form;
            _load = load;
            _add = add;
            _store = store;
            Sprites = sprites;
        }

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot) => 1;

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            Expect(map.Program, "draw task",
                (_update, 0x3C02800A), (_update + 4, 0x8C42D144), (_form, 0x0C025C91),
                (_load, 0x8C42C5BC), (_store, 0xAC22C5BC));
            // DrawForm chooses the camera: View.Init sets it to 0, which gives angle-driven views,
            // and Path.Init sets it from the program.
            if (map.DrawForm != 0) map.LookAt(); else map.ViewFromAngles();
            bool effects;
            if (!_effects.TryGetValue(_update, out effects)) _effects[_update] = effects =
                CallsRoutine(map.Program, _update, 0x80089748) && CallsRoutine(map.Program, _update, 0x80089C78);
            // The packets are cleared on every frame, even when no effects are drawn.
            map.Packets.Clear();
            if (effects)
            {
                var field = map.Effects ?? throw new InvalidOperationException(
                    "The draw task runs the emitters before the set-up's 80088f64.");
                field.Frame(map.NextRandom, map.Program.Yggdrasil.Arctangent);
                // When the particle draw returns true, the first two fields of ScriptPlace become
                // 4096 and 0, and its third field is kept.
                if (WorldMapParticleDraw.Draw(map.Program, field, map.View, map.Target[0] >> 12,
                        map.Target[2] >> 12, map.Package, map.Program.Projection, map.CentreY, map.Packets))
                    map.ScriptPlace = ((short)4096, 0, map.ScriptPlace.Item3);
            }
            bool trees; if (!_trees.TryGetValue(_update, out trees)) _trees[_update] = trees = CallsRoutine(map.Program, _update, 0x8008615C);
            bool sky; if (!_sky.TryGetValue(_update, out sky))
            {
                bool up = CallsRoutine(map.Program, _update, 0x80073B04), down = CallsRoutine(map.Program, _update, 0x800737EC);
                // The sky is drawn only if both routines are linked or neither is. A mismatch
                // throws before caching, so it throws again on every frame.
                if (up != down) throw new NotSupportedException($"Draw task {_update:x8} links only half of the sky (80073b04 {up}, 800737ec {down}).");
                _sky[_update] = sky = up;
            }
            map.SkyDrawn = sky;
            // The tree and cloud quads are cleared every frame, so quads from an earlier frame
            // never remain when drawing is off.
            map.TreeQuads.Clear();
            if (trees)
            {
                if (map.Trees == null) throw new InvalidOperationException("The draw task draws the trees (8008615c) of a record without a tree table.");
                map.Trees.Draw(map.View, map.Roll, map.Target[0] >> 12, map.Target[2] >> 12,
                    map.Program.Projection, map.CentreY, WorldMapTrees.Cue(map.Package), map.TreeQuads);
                // This check is not cached and runs on every frame that draws trees. Keep receives
                // the target in fixed point, while Draw received it in whole units.
                if (!CallsRoutine(map.Program, _update, 0x800980D4))
                    throw new InvalidOperationException($"Draw task {_update:x8} draws the trees without keeping their window (800980d4).");
                map.Trees.Keep(map.Target[0], map.Target[2]);
            }
            bool clouds; if (!_clouds.TryGetValue(_update, out clouds)) _clouds[_update] = clouds = CallsRoutine(map.Program, _update, 0x80086798);
            map.CloudQuads.Clear();
            if (clouds)
            {
                // A missing cloud table is allowed only when the clouds were requested; in that
                // case no clouds are drawn this frame.
                if (map.Clouds != null)
                {
                    int projection = map.Program.Projection;
                    map.Clouds.Draw(map.Program, (uint)map.Hook, map.View, map.Camera, map.Pitch,
                        map.Yaw, map.Target[0], map.Target[2], projection, map.CentreY,
                        WorldMapTrees.Cue(map.Package), map.CloudQuads);
                    // The cloud quads are put into draw order only after all of them have been
                    // added.
                    WorldMapQuadOrder.DrawOrder(map.CloudQuads);
                }
                else if (!map.CloudsRequested)
                    throw new NotSupportedException(
                        $"The draw task {_update:x8} draws the clouds (80086798) its set-up did not start (800863e0).");
            }
            bool terrain; if (!_terrain.TryGetValue(_update, out terrain)) _terrain[_update] = terrain =
                CallsRoutine(map.Program, _update, 0x800983A0) && CallsRoutine(map.Program, _update, 0x8009932C);
            map.TerrainDrawn = terrain;
            // TerrainClock receives the clock from before this frame's advance.
            map.TerrainClock = map.Clock;
            map.Clock += Signed(map.Program, _add, 9);
            return 1;
        }
    }

    /// <summary>The camera path's set-up.</summary>
    public sealed partial class Path : IWorldMapTask
    {
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            var program = map.Program;
            // The sound number and the frame count below are read from addresses that this check
            // covers or that sit beside them. The sound number is read from 0x80077E44, which this
            // call pins.
            Expect(program, "camera path init", (0x80077DE0, 0xAC22BE0C), (0x80077DEC, 0xAC22D3F0), (0x80077E38, 0xAC22D144), (0x80077E40, 0x0C00E798), (0x80077E44, 0x348400A4), (0x80077E4C, 0xA6020022));
            map.CentreY = Signed(program, 0x80077DD8, 9);
            map.Distance = (int)Unsigned(program, 0x80077DE4, 15) << 16;
            slot.Phase = 0;
            slot.Word(88, 0); slot.Word(84, 0); slot.Word(80, 0);
            map.Roll = 0;
            map.Yaw = 0; map.Pitch = 0;
            // A non-zero value makes the draw task use LookAt instead of the angle-driven view.
            map.DrawForm = Signed(program, 0x80077E30, 9);
            map.Call(SoundStart, (int)Unsigned(program, 0x80077E44, 13));
            slot.Frames = (short)Signed(program, 0x80077E48, 9);
            return 1;
        }
    }
}
