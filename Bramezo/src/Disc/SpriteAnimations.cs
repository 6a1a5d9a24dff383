/*
 * Interprets a bank's sprite animation bytecode into per-direction clips and validates embedded
 * texture resources. A clip holds drawn frames, per-tick vertical motion, speeds and timed cues.
 * Decode looks up the header in the bank and calls Run. Run walks the header's program with a
 * fixed-point height integrator, a call stack, loop counters and an alias cursor, and stops at an
 * end opcode or when a full interpreter state repeats. Modeled children spawned by a program are
 * decoded by a nested Run in child mode into SpriteModelChild tracks. Which host-specific opcodes
 * are accepted depends on the host given at construction.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Bramezo.Disc;

/// <summary>
/// The sprite animation language. A header selects a per-direction table and
/// the program that is interpreted into clips; opcode immediates are
/// little-endian. Embedded texture uploads are read here as well.
/// </summary>
public sealed class SpriteAnimations
{
    /// <summary>
    /// Number of direction views per animation; header mode 1 halves the direction index, so
    /// directions 0-4 read table entries 0, 0, 1, 1, 2.
    /// </summary>
    public const int Views = 5;

    private readonly SpriteBank _bank;
    /// <summary>
    /// The host sets the motion clock and decides whether opcode 195 (battle) or opcodes 241, 145
    /// and 146 (field) are decoded.
    /// </summary>
    private readonly SpriteHost _host;

    public SpriteAnimations(SpriteBank bank, SpriteHost host)
    {
        _bank = bank;
        _host = host;
    }

    /// <summary>The clock sprite motion ticks are scheduled on: the field host
    /// ticks sprites at 30 Hz, other hosts at 60 Hz. Every motion opcode is
    /// unitless rate×count; one tick is one of these beats.</summary>
    public int MotionHz =>
        _host == SpriteHost.Field ? 30 : 60;

    /// <summary>Runs all five direction views of an animation.</summary>
    public SpriteClip[] Decode(int animation, List<SpriteModelChild>? children = null)
    {
        // Each direction reruns the whole program, so a child spawned in several views is decoded
        // once per view but added to children only the first time, matched by header offset.
        var result = new SpriteClip[Views];
        for (var direction = 0; direction < Views; direction++)
            result[direction] = (SpriteClip)Run(_bank.AnimationHeader(animation), animation, direction, children, false);
        return result;
    }

    /// <summary>
    /// Decodes a single view; header mode 2 uses the direction directly, mode 1 halves it and mode
    /// 0 ignores it.
    /// </summary>
    public SpriteClip Decode(int animation, int direction, List<SpriteModelChild>? children = null) =>
        (SpriteClip)Run(_bank.AnimationHeader(animation), animation, direction, children, false);

    /// <summary>Reads an embedded texture resource: a count, a table of
    /// offsets, then 16-byte headers each followed by its pixels.</summary>
    public IReadOnlyList<SpriteTextureUpload> Uploads(int resource)
    {
        var count = _bank.U32(resource);
        if (count == 0 || count > 64)
            throw new InvalidDataException($"Invalid embedded sprite texture count {count} at 0x{resource:x}.");
        var result = new List<SpriteTextureUpload>();
        // First header offset, just past the 4-byte count and the 4-byte pointer table; with 2
        // entries it is 12.
        var at = 4 + (int)count * 4;
        for (var i = 0; i < count; i++)
        {
            // Each pointer must equal the running offset, so entries are packed back to back in
            // table order with no gaps.
            if (_bank.U32(resource + 4 + i * 4) != at)
                throw new InvalidDataException($"Invalid embedded sprite texture pointer {i} at 0x{resource:x}.");
            var destination = (int)_bank.U32(resource + at);
            var offset = _bank.S16(resource + at + 4);
            var magnitude = _bank.S16(resource + at + 6);
            var x = _bank.S16(resource + at + 8);
            var y = _bank.S16(resource + at + 10);
            var width = _bank.S16(resource + at + 12);
            var height = _bank.S16(resource + at + 14);
            if (destination is not (0x1100 or 0x1101) || width <= 0 || height <= 0)
                throw new InvalidDataException($"Invalid embedded sprite texture rectangle {i} at 0x{resource:x}.");
            // Pixels take two bytes each, so a 4×2 rectangle occupies 16 bytes after its 16-byte
            // header.
            if (resource + at + 16 + width * height * 2 > _bank.Data.Length)
                throw new InvalidDataException($"Embedded sprite texture {i} at 0x{resource:x} runs past its bank.");
            result.Add(new SpriteTextureUpload(
                destination, offset, magnitude, x, y,
                width, height, resource + at + 16));
            // With a 4×2 first entry, the next expected offset moves from 12 to 12 + 16 + 16 = 44.
            at += 16 + width * height * 2;
        }
        return result;
    }

    private InvalidDataException Error(string message, int at) =>
        new($"Sprite animation: {message} (bank offset 0x{at:x}).");

    /// <summary>
    /// Returns a SpriteClip for a view, or a SpriteModelChild when child is set. Time passes only
    /// through Draw, delays and physics waits, which call Advance; every other opcode takes no
    /// ticks and cues at the current tick, motion.Count.
    /// </summary>
    private object Run(int start, int animation, int direction, List<SpriteModelChild>? children, bool child)
    {
        var bytes = _bank.Data;
        var op = _bank.U16(start);
        var mode = op & 3;
        if (mode == 3) throw Error("view mode 3 is not a sprite VM mode", start);
        // Header bits 0-1 choose the table layout: mode 2 gives one table per direction, mode 1
        // one per pair (direction 3 reads entry 1), and mode 0 and children share entry 0.
        var view = child ? 0 : mode == 2 ? direction : mode == 1 ? direction / 2 : 0;
        // Table entries are self-relative 16-bit offsets: this view's alias call table starts at
        // the entry's own address plus its value.
        var callTable = start + 4 + view * 2 + _bank.U16(start + 4 + view * 2);
        var cursor = start + 2 + _bank.U16(start + 2);
        var samples = new List<SpriteSample>();
        var frame = 0;
        // The alias cursor starts at 63, so the first alias-stepping opcode wraps it to entry 0.
        var alias = 63;
        int? held = null;
        var counters = new List<int>();
        var calls = new List<int>();
        var depthStale = false;
        var mirror = false;
        var flipY = false;
        double? drawingScale = null;
        long y = 0, vy = 0;
        // Header bits 2-7 hold a 6-bit signed starting gravity, so 0x3f becomes -1 and 0x1f stays
        // 31.
        var startSpeed = (op >> 2 & 0x3f);
        if ((startSpeed & 0x20) != 0) startSpeed -= 0x40;
        // On the field clock steps is 2, so each physics update spans two recorded ticks; other
        // hosts use 1.
        var steps = 60 / MotionHz;
        // Heights are fixed point with 4_194_304 (2^22) units per motion unit. Gravity scales by
        // steps squared to offset the less frequent updates. On the field, start gravity 1 gives
        // 8192 per update and gravityPerTick 0.001953125.
        var gravity = startSpeed * 2048L * steps * steps;
        var gravityPerTick = gravity / 4_194_304.0;
        var motion = new List<float>();
        var speeds = new List<int>();
        var cues = new List<SpriteCue>();
        var speed = 0;
        SpriteLaunch? launch = null;
        var track = new List<(double Y, int A0, int A1ds, int A2, double S)>();
        // Model scale 4096 means 1.0; track rows store modelScale / 4096.
        var modelScale = 4096;
        var rotation = new int[3];

        // Each tick records height (positive upward), speed and, for children, a track row, then
        // integrates every steps ticks. A falling top-level sprite at or below ground (y >= 0)
        // lands with both values zeroed; children keep falling, bounded by the 65536-tick guard.
        void Advance(int ticks)
        {
            for (var tick = 0; tick < ticks; tick++)
            {
                motion.Add((float)(-y / 4_194_304.0));
                speeds.Add(speed);
                if (child)
                {
                    if (motion.Count > 65536)
                        throw Error($"unbounded modeled-child animation (y {y}, vy {vy}, scale {modelScale})", cursor);
                    track.Add((-y / 4_194_304.0, rotation[0], rotation[1], rotation[2], modelScale / 4096.0));
                }
                if (motion.Count % steps == 0)
                {
                    y += vy;
                    vy += gravity;
                    if (!child && y >= 0 && vy > 0) { y = 0; vy = 0; }
                }
            }
        }

        // Frames above the bank's count reuse the last drawn frame, which holds the picture when
        // stepping runs past the end; before any drawing that case is an error.
        int Held(int value)
        {
            if (value <= _bank.FrameCount) return value;
            if (held == null) throw Error($"frame {value} is beyond the bank's {_bank.FrameCount} before any drawing", cursor);
            return held.Value;
        }

        // Adds one sample for the held frame with the current flags and scale, then spends its
        // ticks in Advance so motion stays aligned with samples.
        void Draw(int ticks)
        {
            held = Held(frame);
            samples.Add(new SpriteSample(held.Value, ticks, mirror, flipY, drawingScale));
            Advance(ticks);
        }

        (double X, double Y, double Z)? tint = null;
        // Colour state: tint is the last colour from 241, modulation records whether 145 (on) or
        // 146 (off) was seen, and depthStale marks a colour set before either.
        bool? modulation = null;
        int? stage = null;
        // Holds the tick of a pending 0xa4 positioning byte until 0xa5 commits it into protection.
        int? protectionArmed = null;
        int protection = 0;
        var inherit = false;
        var loopFrom = -1;
        var stack = new Dictionary<string, int>();
        var looped = false;
        // Instruction budget: 8192 steps for a view, 262144 for a modeled child.
        var limit = child ? 262_144 : 8192;
        var operation = -1;
        for (var step = 0; step < limit; step++)
        {
            // The key covers cursor, frame selection, flags, height, velocity, both stacks,
            // rotations reduced to 12 bits, model and both scales, but not speed, gravity, colour
            // or cues. Meeting the same key again counts as a loop back to the tick stored for it,
            // reported as end opcode 130.
            var key = $"{cursor}," +
                $"{frame},{held},{alias},{mirror},{flipY},{y},{vy},{string.Join('.', counters)}," +
                $"{string.Join('.', calls)},{rotation[0] & 4095}.{rotation[1] & 4095}.{rotation[2] & 4095},{stage}" +
                $",{drawingScale},{modelScale}";
            if (stack.TryGetValue(key, out var repeated))
            {
                loopFrom = repeated;
                // A repeat with no ticks since the first visit would be a zero-length loop, so it
                // is rejected.
                if (loopFrom == motion.Count) throw Error("the loop has no drawing duration", cursor);
                operation = 130;
                looped = true;
                break;
            }
            stack[key] = motion.Count;
            var instruction = cursor;
            operation = bytes[cursor++];

            // These opcodes end the program and become the clip's End; for children 142 also sets
            // HideOnEnd.
            if (operation is 128 or 129 or 130 or 142)
            {
                looped = true;
                break;
            }

            switch (operation)
            {
                case 132: continue;
                case 138: continue;
                case 252:
                    {
                        // The 24-bit offset is relative to the operand, not the opcode byte;
                        // Uploads validates the resource and only its offset is cued.
                        var resource = cursor + (_bank.U8(cursor) | _bank.U8(cursor + 1) << 8 | _bank.U8(cursor + 2) << 16);
                        cursor += 3;
                        Uploads(resource);
                        cues.Add(new SpriteCue(motion.Count, SpriteCueKind.Upload, resource));
                        continue;
                    }
                case 224:
                    {
                        // Children run with child set, so this rule keeps nesting to one level.
                        if (child) throw Error("a modeled child spawning its own child needs an ownership binding", instruction);
                        var targetChild = cursor + _bank.S16(cursor);
                        cursor += 2;
                        // The bound keeps the child's header word and both self-relative offsets
                        // after it inside the bank.
                        if (targetChild < 0 || targetChild >= bytes.Length - 6)
                            throw Error($"child header 0x{targetChild:x} is outside the bank", instruction);
                        var childKind = _bank.U16(targetChild) >> 8 & 7;
                        if (childKind != 2)
                            throw Error($"child header kind {childKind} (only modeled children, kind 2, are decoded)", instruction);
                        // A child already listed under the same header offset is skipped; with no
                        // list the child still runs so its errors surface, and its result is
                        // dropped.
                        if (children != null && !children.Exists(item => item.Header == targetChild))
                            children.Add((SpriteModelChild)Run(targetChild, animation, 0, null, true));
                        else if (children == null) Run(targetChild, animation, 0, null, true);
                        cues.Add(new SpriteCue(motion.Count, SpriteCueKind.SpawnChild, targetChild));
                        continue;
                    }
                case 150:
                    if (!child) cues.Add(new SpriteCue(motion.Count, SpriteCueKind.ClearOwned));
                    continue;
                // Targets are relative to the opcode byte; a call (226) pushes the address after
                // its 2-byte operand, at most 32 deep.
                case 225 or 226:
                    if (operation == 226)
                    {
                        if (calls.Count >= 32) throw Error("call stack overflow", instruction);
                        calls.Add(cursor + 2);
                    }
                    cursor = instruction + _bank.S16(cursor);
                    continue;
                case 133:
                    if (calls.Count == 0) throw Error("return with an empty call stack", instruction);
                    cursor = calls[^1]; calls.RemoveAt(calls.Count - 1); continue;
                // The scale is a signed byte in sixteenths, so 0x20 gives 2.0; while unset, height
                // and offset opcodes use 2.0.
                case 181:
                    drawingScale = _bank.S8(cursor++) / 16.0;
                    if (drawingScale <= 0) throw Error("a nonpositive sprite drawing scale needs mirrored drawing", instruction);
                    continue;
                // 160 sets the speed recorded per tick; 165 adds to it.
                case 160 or 165:
                    { var value = (sbyte)bytes[cursor++]; speed = operation == 160 ? value : speed + value; continue; }
                case 161:
                    {
                        // Velocity is a signed byte × 8192 × steps. The first upward launch of a
                        // sprite with positive gravity is kept: on the field, -16 gives vy -262144
                        // and a launch speed of 0.0625.
                        vy = (sbyte)bytes[cursor++] * 8192L * steps;
                        if (!child && launch == null && vy < 0 && gravity > 0)
                            launch = new SpriteLaunch(motion.Count, -vy / 4_194_304.0, gravity / 4_194_304.0);
                        continue;
                    }
                case 204:
                    {
                        // The offset is only bounds-checked and otherwise skipped.
                        var local = instruction + _bank.S16(cursor);
                        cursor += 2;
                        if (local < 0 || local >= bytes.Length)
                            throw Error("the external local-data window exceeds the bank", instruction);
                        continue;
                    }
                case 190:
                    {
                        // The word packs frame (bits 0-8), mirror (9), flip (10) and duration
                        // minus one (11-14); bit 15 maps a nonzero frame through the bank's
                        // 1-based alias list. 0x1805 draws frame 5 for 4 ticks.
                        var value = _bank.U16(cursor);
                        cursor += 2;
                        frame = value & 511;
                        if ((value & 32768) != 0 && frame != 0)
                        {
                            if (frame > _bank.FrameAliases.Length)
                                throw Error($"mapped frame {frame} exceeds the bank's {_bank.FrameAliases.Length} aliases", instruction);
                            frame = _bank.FrameAliases[frame - 1];
                        }
                        mirror = (value & 512) != 0;
                        flipY = (value & 1024) != 0;
                        Draw((value >> 11 & 15) + 1);
                        continue;
                    }
                case 238:
                    // Sets height directly: the operand times the scale, truncated, × 65536 (2^22
                    // / 64). With no scale, -10 gives -20 × 65536, a motion value of 0.3125.
                    y = (long)Math.Truncate(_bank.S16(cursor) * (drawingScale ?? 2d)) * 65536L;
                    cursor += 2;
                    continue;
                case 134 or 135:
                    {
                        var waits = 0;
                        // 134 waits while rising and 135 while above ground, capped at 4096 ticks.
                        while (operation == 134 ? vy < 0 : y < 0)
                        {
                            Advance(1);
                            if (++waits > 4096) throw Error("unbounded physics barrier", instruction);
                        }
                        // Waited ticks lengthen the last sample so frames and motion stay aligned;
                        // with no sample they advance motion only.
                        if (samples.Count > 0) samples[^1] = samples[^1] with { Ticks = samples[^1].Ticks + waits };
                        continue;
                    }
                case 198:
                    cues.Add(new SpriteCue(motion.Count, SpriteCueKind.Marker, bytes[cursor++])); continue;
                case 179:
                    // Only six bits are kept, matching the 64-entry alias walk.
                    alias = bytes[cursor++] & 63; continue;
                case 180:
                    counters.Add(bytes[cursor++]); continue;
                case 228:
                    {
                        // Pops the count; nonzero pushes it less one and jumps back relative to
                        // the opcode, and zero falls through. When the jump lands just after the
                        // push, count 2 gives three passes.
                        if (counters.Count == 0) throw Error("loop counter stack underflow", instruction);
                        var value = counters[^1]; counters.RemoveAt(counters.Count - 1);
                        if (value != 0) { counters.Add(value - 1); cursor = instruction + _bank.S16(cursor); continue; }
                        cursor += 2; continue;
                    }
                case 169 or 170 or 171:
                    {
                        // A signed byte times the scale, truncated, over 64: 10 with no scale
                        // gives 20/64 = 0.3125. Opcode 170 negates it, and each opcode places it
                        // in a different cue argument.
                        var value = (int)(_bank.S8(cursor++) * (drawingScale ?? 2d)) / 64.0;
                        cues.Add(operation switch
                        {
                            169 => new SpriteCue(motion.Count, SpriteCueKind.Offset, 1, value),
                            170 => new SpriteCue(motion.Count, SpriteCueKind.Offset, 0, 0, -value),
                            _ => new SpriteCue(motion.Count, SpriteCueKind.Offset, 0, 0, 0, value),
                        });
                        continue;
                    }
                case 167:
                    {
                        var delay = bytes[cursor++];
                        if ((delay & 0x80) != 0) throw Error("a global sprite delay (bit 7) needs the scene clock", instruction);
                        if (samples.Count == 0) throw Error("delay before the first drawing", instruction);
                        // Extends the last sample and motion by the byte plus 2, so a delay of 0
                        // still adds two ticks.
                        samples[^1] = samples[^1] with { Ticks = samples[^1].Ticks + delay + 2 };
                        Advance(delay + 2);
                        continue;
                    }
            }

            // Unmatched child opcodes fall through to the shared checks below.
            if (child)
                switch (operation)
                {
                    case 141: continue;
                    case 163:
                        // Only a zero byte is accepted, which clears the header's gravity for the
                        // child.
                        if (bytes[cursor] != 0) throw Error("nonzero modeled-child gravity", instruction);
                        gravity = 0;
                        cursor++;
                        continue;
                    case 231:
                        // Scale grows by twice the signed operand, wrapped to 16-bit signed: from
                        // 4096, operand 1024 gives 6144, 1.5 in the track.
                        modelScale = (modelScale + _bank.S16(cursor) * 2) & 0xffff;
                        if ((modelScale & 0x8000) != 0) modelScale -= 0x10000;
                        if (modelScale <= 0) throw Error("a nonpositive modeled-child scale needs mirrored drawing", instruction);
                        cursor += 2;
                        continue;
                    case 166:
                        vy += (sbyte)bytes[cursor++] * 8192L * steps;
                        continue;
                    case 188:
                        // 0xa4 arms protection at the current tick; 0xa5 commits it only if armed
                        // at tick 0, storing the tick reached. An unarmed 0xa5 is ignored, and
                        // 0x96 resets height to zero.
                        var positioning = bytes[cursor++];
                        if (positioning == 0xa4)
                        {
                            protectionArmed = motion.Count;
                            continue;
                        }
                        if (positioning == 0xa5)
                        {
                            if (protectionArmed == null) continue;
                            if (protectionArmed != 0) throw Error("delayed modeled-child protection", instruction);
                            protection = motion.Count;
                            protectionArmed = null;
                            continue;
                        }
                        if (positioning != 0x96)
                            throw Error($"modeled-child positioning 0x{positioning:x}", instruction);
                        y = 0;
                        continue;
                    case 148: inherit = true; rotation[1] = 0; continue;
                    case 206:
                        {
                            var value = _bank.U16(cursor);
                            cursor += 2;
                            if ((value & ~0x1ff) != 0) throw Error("modeled-child subgroup rotations", instruction);
                            // Adds the low nine bits × 8, wrapped to 16 bits; the loop key
                            // compares only the low 12 bits.
                            rotation[1] = (rotation[1] + (value & 511) * 8) & 0xffff;
                            continue;
                        }
                    case 245:
                        {
                            var model = cursor + (_bank.U8(cursor) | _bank.U8(cursor + 1) << 8 | _bank.U8(cursor + 2) << 16);
                            cursor += 3;
                            // A child may name only one model; the 24-bit offset is relative to
                            // the operand.
                            if (stage != null && stage != model)
                                throw Error("an animated model replacement needs separate visual nodes", instruction);
                            stage = model;
                            continue;
                        }
                    default: break;
                }
            else if (operation == 163)
            {
                // A signed byte × 4096 × steps², double the header field's per-unit factor;
                // gravityPerTick follows it only before the first tick.
                gravity = (sbyte)bytes[cursor++] * 4096L * steps * steps;
                if (motion.Count == 0)
                    gravityPerTick = gravity / 4_194_304.0;
                continue;
            }

            // Item 15 clears mirroring and cues a facing reset; other items become control cues.
            if (_host == SpriteHost.Battle && operation == 195)
            {
                var item = _bank.U8(cursor++);
                if (item == 15)
                {
                    mirror = false;
                    cues.Add(new SpriteCue(motion.Count, SpriteCueKind.ResetFacing));
                }
                else cues.Add(new SpriteCue(motion.Count, SpriteCueKind.Control, item));
            }
            else if (_host == SpriteHost.Field && !child && operation == 241)
            {
                // Channels are bytes over 128, so 128 is 1.0. The colour is cued at once only
                // while modulation is on; before 145 or 146 it marks the state stale.
                tint = (_bank.U8(cursor) / 128.0, _bank.U8(cursor + 1) / 128.0, _bank.U8(cursor + 2) / 128.0);
                cursor += 3;
                if (modulation == true)
                    cues.Add(new SpriteCue(motion.Count, SpriteCueKind.Tint, 0, tint.Value.X, tint.Value.Y, tint.Value.Z));
                else if (modulation == null)
                    depthStale = true;
            }
            else if (_host == SpriteHost.Field && !child && operation is 145 or 146)
            {
                // 145 cues the stored tint, which must exist; 146 cues white. Either one settles a
                // stale colour.
                modulation = operation == 145;
                if (modulation == true && tint == null) throw Error("colour modulation turns on before its colour is known", instruction);
                var value = modulation == true ? tint!.Value : (1, 1, 1);
                cues.Add(new SpriteCue(motion.Count, SpriteCueKind.Tint, 0, value.Item1, value.Item2, value.Item3));
                depthStale = false;
            }
            else
            {
                // Opcodes 0-63 draw for the low nibble plus one ticks, with bits 4-5 choosing the
                // frame step: 0x03 advances and shows for 4 ticks, and 0x30-0x3f redraw the same
                // frame.
                if (operation >= 64) throw Error($"opcode 0x{operation:x} ({(child ? "modeled child" : _host.ToString().ToLowerInvariant())} VM) is not decoded, following {Convert.ToHexString(bytes, cursor, Math.Min(6, bytes.Length - cursor)).ToLowerInvariant()}", instruction);
                if (operation < 16) frame++;
                else if (operation < 32) { alias = alias + 1 & 63; var aliasValue = _bank.U16(callTable + alias * 2); frame = aliasValue & 511; mirror = (aliasValue & 512) != 0; }
                else if (operation < 48) frame--;
                // Stepping back from frame 0 yields 65535, which Held treats as beyond the bank.
                frame &= 0xffff;
                Draw((operation & 15) + 1);
            }
        }
        if (!looped) throw Error("the program does not end within its instruction limit", cursor);
        if (depthStale) throw Error("a sprite colour is set while its modulation state is unknown", cursor);
        if (child)
        {
            // A child needs a model and at least one tick, and its protection must not stay armed.
            if (stage is not { } modeledStage || track.Count == 0)
                throw Error("a modeled child has no model or timeline", start);
            if (protectionArmed != null)
                throw Error("unbounded modeled-child protection", start);
            // Closes the track with a copy of the loop-start row, or the last row when it does not
            // loop.
            track.Add(track[loopFrom >= 0 ? loopFrom : ^1]);
            return new SpriteModelChild
            {
                Header = start, Model = modeledStage, LoopFrom = loopFrom, HideOnEnd = operation == 142,
                ProtectionFrames = protection, InheritHeading = inherit, Track = track,
            };
        }
        var instant = false;
        // A view that draws nothing is accepted only if it has an effect cue and ends with 128,
        // 129 or 142; it gets a one-tick frame 0 placeholder flagged Instant.
        if (samples.Count == 0 &&
            (!cues.Exists(cue => cue.Kind is SpriteCueKind.Offset or SpriteCueKind.Tint or SpriteCueKind.ResetFacing
                or SpriteCueKind.SpawnChild or SpriteCueKind.ClearOwned or SpriteCueKind.Upload) ||
            operation is not (128 or 129 or 142)))
            throw Error($"animation {animation} view {direction} draws nothing", start);
        if (samples.Count == 0)
        {
            samples.Add(new SpriteSample(0, 1, false, false, null));
            instant = true;
        }

        return new SpriteClip
        {
            Animation = animation, Direction = direction, Samples = samples, End = (SpriteEnd)operation,
            LoopFrom = loopFrom, Motion = motion.ToArray(), Speeds = speeds.ToArray(),
            Cues = cues, GravityPerTick = gravityPerTick, Launch = launch,
            Instant = instant,
        };
    }
}
