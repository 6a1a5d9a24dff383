/*
 * Finds subtitle cue tables inside an executable that carries two known hook instructions, then
 * overlays the cues on decoded RGB movie frames. HasHook checks for the hook words. TryLoad maps a
 * movie's disc file number to a table entry, loads the subtitle data file that entry names, and
 * reads its 24-byte cue records. Composite then blends each active cue's 4-bit pixels onto the
 * frame, taking colours from a 16-entry palette at the start of that data file.
 */
using System;
using System.Buffers.Binary;
using Bramezo.Disc;

namespace Bramezo.Media;

// Movie subtitles read from the tables a hooked executable carries, drawn over the decoded frames.
public sealed class BramezoMovieSubtitles {
    // The instructions that mark the hook, and the addresses of the tables it reads.
    const uint LoadHookAddress = 0x800289DCu;
    const uint LoadHookCode = 0x080041ECu;
    const uint DrawHookAddress = 0x80046208u;
    const uint DrawHookCode = 0x08004217u;
    const uint BaseFileAddress = 0x80010A74u;
    const uint TableAddress = 0x80017208u;

    /// <summary>
    /// The whole subtitle file: its first 64 bytes are sixteen 4-byte palette entries (blue, green,
    /// red, blend), and the cue offsets point at the pixel rows after them.
    /// </summary>
    readonly byte[] _data;
    readonly Cue[] _cues;
    public System.Collections.Generic.IReadOnlyList<Cue> Cues => _cues;
    public BramezoMovieSubtitles(byte[] data, Cue[] cues) { _data = data; _cues = cues; }

    public static bool HasHook(byte[] executable) {
        // The load address is read from offset 0x18, and image data starts 2048 bytes into the
        // file, so shorter files are rejected.
        if (executable.Length < 2048) return false;
        if (BramezoExecutable.IsJapanese(executable)) return false;
        uint load = BinaryPrimitives.ReadUInt32LittleEndian(executable.AsSpan(0x18));
        return TryWord(executable, load, LoadHookAddress, out uint a) && a == LoadHookCode
            && TryWord(executable, load, DrawHookAddress, out uint b) && b == DrawHookCode;
    }
    public static BramezoMovieSubtitles TryLoad(BramezoDisc disc, int movieFileNumber) {
        byte[] exe = disc.Executable();
        if (!HasHook(exe)) return null;
        uint load = BinaryPrimitives.ReadUInt32LittleEndian(exe.AsSpan(0x18));
        if (!TryWord(exe, load, BaseFileAddress, out uint baseFile)) return null;
        // Table targets are absolute file numbers; for example, directory 25 starting at 300 and
        // movie 5 give 303.
        int absolute = disc.Directories[25] + movieFileNumber - 2;
        // Table entries are 8 bytes, a pointer to a cue header followed by a target file number,
        // and the walk ends at a zero pointer or an unreadable word; no match falls through to
        // null.
        for (uint address = TableAddress; ; address += 8) {
            if (!TryWord(exe, load, address, out uint source) || source == 0
                || !TryWord(exe, load, address + 4, out uint target)) break;
            if ((int)target != absolute) continue;
            // The cue header holds three words: a file index, then the start and end addresses of
            // its cue records.
            if (!TryWord(exe, load, source, out uint file) || !TryWord(exe, load, source + 4, out uint start)
                || !TryWord(exe, load, source + 8, out uint end)) return null;
            // The file index is relative to the base word and one-based; for example, base 10 and
            // index 3 give entry 12.
            int number = (int)(baseFile + file) - 1;
            if ((uint)number >= (uint)disc.Entries.Count || BramezoDisc.IsEmpty(disc.Entries[number])
                || disc.IsStream(number)) return null;
            var track = disc.File(number);
            // Fewer than 64 bytes cannot hold the palette that Composite indexes.
            if (track.Length < 64) return null;
            var cues = new System.Collections.Generic.List<Cue>();
            // Records are read from start up to end, where end is exclusive; a trailing partial
            // record is dropped, and an unreadable field stops the list there.
            for (uint cue = start; cue + 24 <= end; cue += 24) {
                if (!TryWord(exe, load, cue, out uint offset)
                    || !TryU16(exe, load, cue + 4, out ushort rowBytes) || !TryU16(exe, load, cue + 6, out ushort xByte)
                    || !TryU16(exe, load, cue + 10, out ushort columnStart) || !TryU16(exe, load, cue + 12, out ushort columnEnd)
                    || !TryU16(exe, load, cue + 16, out ushort frameStart) || !TryU16(exe, load, cue + 18, out ushort frameEnd))
                    break;
                cues.Add(new(offset, rowBytes, xByte, columnStart, columnEnd, frameStart, frameEnd));
            }
            // Only the first matching table entry is used, and a cue list that comes out empty
            // yields null.
            return cues.Count > 0 ? new BramezoMovieSubtitles(track, cues.ToArray()) : null;
        }
        return null;
    }
    // Draws the cues active at this frame over an RGB frame of the given size.
    public void Composite(int frameNumber, int width, int height, System.Span<byte> rgb) {
        if (_data.Length < 64 || width <= 0 || height <= 0 || rgb.Length < width * height * 3) return;
        foreach (var cue in _cues) {
            // FrameEnd is exclusive: a cue spanning 10 to 20 is drawn on frames 10 to 19.
            if (frameNumber < cue.FrameStart || frameNumber >= cue.FrameEnd) continue;
            // The byte offset becomes a pixel index by dividing by 3, and each data byte holds two
            // 4-bit pixels, so each column covers RowBytes * 2 pixels.
            int origin = cue.XByteOffset / 3, claimed = cue.RowBytes * 2;
            for (int column = cue.ColumnStart; column < cue.ColumnEnd; column++) {
                // Consecutive columns' data lie RowBytes apart, starting at the cue's offset.
                int row = (int)cue.Offset + (column - cue.ColumnStart) * cue.RowBytes;
                if (row < 0 || row + cue.RowBytes > _data.Length) continue;
                // Each column fills a 16-pixel-wide strip from top to bottom; with origin 0, pixel
                // 35 of column 2 lands at x 35, y 2.
                int screen = column * 16;
                for (int within = 0; within < claimed; within++) {
                    byte pair = _data[row + (within >> 1)];
                    // The low nibble is the even pixel and the high nibble the odd one, and each
                    // nibble selects a 4-byte palette entry.
                    int at = ((within & 1) == 0 ? pair & 0xF : pair >> 4) * 4;
                    byte blend = _data[at + 3];
                    // Blend 0 is fully transparent and leaves the frame untouched.
                    if (blend == 0) continue;
                    int source = origin + within;
                    int x = screen + (source & 15), y = source >> 4;
                    if ((uint)x >= (uint)width || (uint)y >= (uint)height) continue;
                    int offset = (y * width + x) * 3;
                    // The palette stores blue first, but the frame is written red, green, blue.
                    byte blue = _data[at], green = _data[at + 1], red = _data[at + 2];
                    // A blend of 128 or more replaces the pixel outright.
                    if (blend >= 128) {
                        rgb[offset] = red; rgb[offset + 1] = green; rgb[offset + 2] = blue;
                    }
                    else {
                        // Weights are out of 128: a blend of 64 gives half palette, half frame,
                        // (red*64 + old*64) >> 7.
                        int background = 128 - blend;
                        rgb[offset] = (byte)((red * blend + rgb[offset] * background) >> 7);
                        rgb[offset + 1] = (byte)((green * blend + rgb[offset + 1] * background) >> 7);
                        rgb[offset + 2] = (byte)((blue * blend + rgb[offset + 2] * background) >> 7);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Translates a RAM address to a file offset; load 0x80010000 and address 0x80010A74 give 2048
    /// + 0xA74. The arithmetic is done in long, so addresses below the load address come out
    /// negative and fail.
    /// </summary>
    static bool TryWord(byte[] exe, uint load, uint ram, out uint value) {
        long offset = 2048L + ram - load;
        if (offset < 0 || offset + 4 > exe.Length) { value = 0; return false; }
        value = BinaryPrimitives.ReadUInt32LittleEndian(exe.AsSpan((int)offset));
        return true;
    }
    static bool TryU16(byte[] exe, uint load, uint ram, out ushort value) {
        long offset = 2048L + ram - load;
        if (offset < 0 || offset + 2 > exe.Length) { value = 0; return false; }
        value = BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan((int)offset));
        return true;
    }
    // Offset is a byte offset into the subtitle file.
    public readonly record struct Cue(uint Offset, ushort RowBytes, ushort XByteOffset, ushort ColumnStart,
        ushort ColumnEnd, ushort FrameStart, ushort FrameEnd);
}
