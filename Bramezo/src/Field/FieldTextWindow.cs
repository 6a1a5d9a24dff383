/*
 * Runs a dialogue window one frame at a time. Frame takes the next queued message when none is
 * open and clears the page when a reset is flagged. It counts down Timer and then Delay, and then
 * calls Step. Step uses a per-frame budget to write glyphs into LineGlyphs and, for a rasterized
 * window, into Raster; it also acts on stop bytes and 0f commands, which can switch to nested
 * strings through Push and Return. Lines wrap when Column passes Width, and once every line has
 * been written, Top rotates so that Shown lists the oldest surviving line first. FieldTextSource
 * gathers the font metrics, system text, names, party lookup and button map that Step, Control and
 * Number read.
 */
namespace Bramezo.Field;

using System.Buffers.Binary;
using System.Text;
using Bramezo.Disc;

/// <summary>
/// An in-game dialogue window: it takes queued messages, steps the string VM over their control words
/// and glyphs, and lays the printed lines into its line slots.
/// </summary>
public sealed class FieldTextWindow
{
    /// <summary>One 13-row glyph band of the window's strip.</summary>
    public struct LineSlot { public byte V; public ushort Clut; public byte Plane; public short RectY; }

    /// <summary>
    /// Column counts in font columns, with 2 or 3 per glyph; Line is the slot being written;
    /// Written counts the line wraps and picks each new slot's band; Top is the oldest line still
    /// shown.
    /// </summary>
    public short Column, Line, X, Y, Width, Lines, Row, Top, Written;
    /// <summary>
    /// Flag bits as used here: 0x1 page full (wraps recycle Top); 0x2 survives resets and hides the
    /// backdrop tile; 0x4 message open; 0x8 stopped; 0x10 cleared once Timer is zero; 0x20 page
    /// reset; 0x40 reset after the stop is confirmed; 0x80 inside a nested string; 0x100 triple
    /// speed for one frame; 0x200 timed end.
    /// </summary>
    public ushort Flags;
    /// <summary>
    /// Return holds the cursor to resume at once a nested string started by Push reaches its 00
    /// terminator.
    /// </summary>
    public TextCursor Cursor, Return;
    public byte Speed = 1;
    /// <summary>
    /// FrameSpeed is the glyph budget for one Step; SavedSpeed holds a rate to restore after 0f 01
    /// or 0f 0e.
    /// </summary>
    public byte FrameSpeed = 1;
    public byte SavedSpeed;
    /// <summary>
    /// Stop is 1 at a message end, 2 at a page break and 3 at a wait; Stopped reports it only while
    /// flag 0x8 is set.
    /// </summary>
    public byte Stop;
    public byte Highlight = 0xff;
    /// <summary>
    /// When non-zero, the next Step clears it and the open flag instead of reading text.
    /// </summary>
    public byte EndPending;
    public byte Mark;
    /// <summary>
    /// When set, replaces Speed in Frame's budget.
    /// </summary>
    public byte? SpeedOverride;
    /// <summary>
    /// The high byte chooses the system member for 0f 04, and the low byte chooses that member's
    /// message.
    /// </summary>
    public short Selector;
    /// <summary>
    /// Registers read by 0f 09, 0a and 0c; Control rejects an index of 4 or more.
    /// </summary>
    public readonly int[] Numbers = new int[4];
    /// <summary>
    /// Timer holds the window for whole frames; Delay skips frames between steps and is reloaded
    /// from DelayReload, which 0f 0e sets.
    /// </summary>
    public short Timer, Delay, DelayReload;
    public (byte R, byte G, byte B)? LineColour;
    public readonly Queue<TextCursor> Queue = new();

    // Each line's glyphs as written and its printed width in columns.
    public List<(byte Lead, byte Code)>[] LineGlyphs = Array.Empty<List<(byte Lead, byte Code)>>();
    /// <summary>
    /// Indexed by line slot, like LineGlyphs and Slots.
    /// </summary>
    public short[] LineColumns = Array.Empty<short>();
    public LineSlot[] Slots = Array.Empty<LineSlot>();

    // The strip's VRAM column, its two palettes and, for a rasterized window, its own pixel rows.
    public int VramX;
    public ushort ClutEven, ClutOdd;
    /// <summary>
    /// RowWords is the odd width plus 3; for example, width 20 gives 21 + 3 = 24 words per pixel
    /// row.
    /// </summary>
    public ushort[] Raster = Array.Empty<ushort>();
    public int RowWords;
    public bool Rasterized;

    /// <summary>
    /// The lead boundary Step last saw; Shown uses it to number two-byte glyphs.
    /// </summary>
    private int _fontLead = 254;

    /// <summary>The text rate held in the low byte of the instruction word at 80035164; null for a short or Japanese executable or another instruction there.</summary>
    public static byte? ReadSpeedOverride(byte[] executable)
    {
        // Returns null for a file too short to hold the 0x800-byte header or for a Japanese build.
        if (executable.Length < 0x800 || BramezoExecutable.IsJapanese(executable)) return null;
        // Maps the address to a file offset through the load address in the header: a load of
        // 80010000 gives 0x800 + 0x25164 = 0x25964.
        var load = BinaryPrimitives.ReadUInt32LittleEndian(executable.AsSpan(0x18));
        var offset = 0x800 + 0x80035164L - load;
        if (offset < 0 || offset + 4 > executable.Length) return null;
        var word = BinaryPrimitives.ReadUInt32LittleEndian(executable.AsSpan((int)offset));
        // Upper half 0x3402 is the MIPS encoding of ori $v0, $zero, imm; only that form yields a
        // rate, taken from the immediate's low byte.
        if ((word & 0xffff0000) != 0x34020000) return null;
        return (byte)(word & 0xff);
    }

    /// <summary>
    /// A window that is not rasterized, with VRAM column 0 and both palettes 0.
    /// </summary>
    public void Initialise(int row, int x, int y, int width, int lines) =>
        Initialise(row, x, y, width, lines, 0, 0, 0, false);

    public void Initialise(int row, int x, int y, int width, int lines, int vramX, ushort clutEven, ushort clutOdd, bool rasterized)
    {
        VramX = vramX;
        ClutEven = clutEven;
        ClutOdd = clutOdd;
        Rasterized = rasterized;
        // The width is forced odd before the 3 padding words are added, matching Width below.
        RowWords = (width | 1) + 3;
        // A rasterized window keeps 14 pixel rows of RowWords each.
        Raster = rasterized ? new ushort[RowWords * 14] : [];
        Slots = new LineSlot[Math.Max(0, lines)];
        // Slot reads ClutEven and ClutOdd, so the palettes must be assigned above before the slots
        // are built.
        for (var k = 0; k < Slots.Length; k++) Slots[k] = Slot(row, k);
        X = (short)x;
        Flags = 0;
        Timer = 0;
        Queue.Clear();
        Speed = FrameSpeed = 1;
        Width = (short)(width | 1);
        EndPending = SavedSpeed = Stop = Mark = 0;
        Highlight = 0xff;
        Row = (short)row;
        Y = (short)y;
        Lines = (short)lines;
        // A negative line count leaves every per-line array empty.
        LineGlyphs = new List<(byte, byte)>[Math.Max(0, lines)];
        for (var k = 0; k < LineGlyphs.Length; k++) LineGlyphs[k] = new();
        LineColumns = new short[Math.Max(0, lines)];
        LineColour = null;
    }

    /// <summary>
    /// The band for the k-th written line: two lines share each 13-row band, alternating plane and palette.
    /// </summary>
    private LineSlot Slot(int row, int k) => new()
    {
        V = (byte)(row + 13 * (k / 2)),
        Clut = (k & 1) != 0 ? ClutOdd : ClutEven,
        Plane = (byte)(k & 1),
        RectY = (short)(row + 13 * (k / 2)),
    };

    /// <summary>The window's current page as the string VM wrote it.</summary>
    public string Shown()
    {
        var text = new StringBuilder();
        for (var k = 0; k < Lines; k++)
        {
            if (k != 0) text.Append('\n');
            // Reading from Top and wrapping puts the oldest surviving line first on the page.
            foreach (var (lead, code) in LineGlyphs[(Top + k) % Lines])
                text.Append(lead == 0 ? BramezoText.Character(code) : char.ConvertFromUtf32(0xf0000 + ((lead - _fontLead) << 8) + code));
        }
        return text.ToString();
    }

    /// <summary>
    /// Zero unless the window is stopped.
    /// </summary>
    public int Stopped => (Flags & 0x0008) != 0 ? Stop : 0;

    public void Enqueue(TextCursor message) => Queue.Enqueue(message);

    public void Confirm()
    {
        // Releases the stop; a timed end (0x200) also drops its timer and pending end.
        Flags &= 0xfff7;
        if ((Flags & 0x200) != 0)
        {
            Timer = 0;
            EndPending = 0;
            Flags &= 0xfdff;
        }
    }

    public void EndIfIdle()
    {
        if (Timer != 0) return;
        EndPending = 0;
        // Masking to bit 0x2 clears the open flag, so the next Frame dequeues a new message.
        Flags &= 0x0002;
    }

    public void Abort()
    {
        EndPending = 0;
        Timer = 0;
        Flags &= 0x0002;
        // Timer is zeroed just above, so every call empties the queue.
        if (Timer == 0) Queue.Clear();
    }

    public void SetHighlight(int line) => Highlight = (byte)line;

    public void Colour(byte r, byte g, byte b)
    {
        // A window with no lines ignores colour changes.
        if (Lines <= 0) return;
        LineColour = (r, g, b);
    }

    /// <summary>One frame: open the window, step the string VM, lay lines, and queue the backdrop, frame and text.</summary>
    public void Frame(IFieldTextSource source) => Frame(source, null, 0);

    public void Frame(IFieldTextSource source, IFieldWindowSink? sink, int buffer)
    {
        // A new message is taken only when none is open.
        if ((Flags & 0x0004) == 0)
        {
            if (Queue.Count == 0) return;
            Cursor = Queue.Dequeue();
            // Keeps bit 0x2 and sets 0x4 (open) with 0x20 (clear the page).
            Flags = (ushort)((Flags & 0x0002) | 0x0024);
            // Restores a rate that 0f 01 or 0f 0e set aside during the last message.
            if (SavedSpeed != 0)
            {
                Speed = SavedSpeed;
                SavedSpeed = 0;
            }
            DelayReload = 0;
            Delay = 0;
            FrameSpeed = Speed;
        }
        var speed = SpeedOverride ?? Speed;
        // Flag 0x100 triples the rate and caps it at 255: a speed of 100 gives 255.
        FrameSpeed = (byte)((Flags & 0x100) != 0 ? Math.Min(255, speed * 3) : speed);
        // Once a page-break stop (0x40 with 0x8) has been confirmed, the page is cleared for the
        // next text.
        if ((Flags & 0x40) != 0 && (Flags & 8) == 0) Flags = (ushort)((Flags & ~0x0040) | 0x20);
        if ((Flags & 0x20) != 0)
        {
            Column = Line = Written = Top = 0;
            for (var k = 0; k < Lines; k++)
            {
                LineColumns[k] = 0;
                LineGlyphs[k].Clear();
            }
            // The first line goes back to the top band with plane 0 and the even palette.
            if (Slots.Length != 0) Slots[0] = new LineSlot { V = (byte)Row, Clut = ClutEven, Plane = 0, RectY = Row };
            Flags &= 0xffde;
        }
        if (sink != null) FieldWindowPackets.TextLines(this, sink);
        // Frames are spent on Timer first, then on Delay; with DelayReload 2, a step runs every
        // third frame.
        if (Timer != 0) Timer--;
        else if (Delay != 0) Delay--;
        else
        {
            Delay = DelayReload;
            // No step runs while the window is stopped (0x8), is awaiting a page reset (0x40), or
            // has flag 0x10 set.
            if ((Flags & 0x58) == 0)
            {
                Step(source);
                // Only the band of the line now being written is uploaded.
                if (sink != null && Rasterized && Line < Slots.Length)
                    sink.Upload(VramX, Slots[Line].RectY, RowWords, 13, Raster);
            }
        }
        // The timer drained above, once a frame; once it is out, flag 0x10 is released.
        if (Timer == 0) Flags &= 0xffef;
        // The triple-speed flag lasts one frame only.
        Flags &= 0xfeff;

        if (sink != null && (Flags & 2) == 0)
            sink.Link(FieldWindowPackets.Tile(0, true, X - 7, Y - 5, ((Width | 1) << 2) + 13, Lines * 14 + 10));
        if (sink != null) sink.Link(FieldWindowPackets.TextMode(VramX, Row));
    }

    /// <summary>
    /// Lays one line of text into the caller's strip through a one-line rasterized window.
    /// Returns the pen pixels the line printed, four per column.
    /// </summary>
    public static int RenderLine(IFieldTextSource source, TextCursor text, int width, int plane, ushort[] raster)
    {
        // Reuses the full glyph path on a throwaway one-line window whose strip is the caller's
        // buffer.
        var window = new FieldTextWindow();
        window.Initialise(0, 0, 0, width, 1, 0, 0, 0, true);
        // The caller's strip needs 13 rows: width 20 needs 24 × 13 = 312 words.
        if (raster.Length < window.RowWords * 13)
            throw new ArgumentException($"80034eac's strip needs {window.RowWords * 13} words.", nameof(raster));
        window.Raster = raster;
        window.Slots[0].Plane = (byte)(plane & 1);
        window.Cursor = text;
        window.Speed = 1;
        // A budget of 100 glyphs lets one Step print the whole line.
        window.FrameSpeed = 100;
        window.Step(source);
        // Each column is four pixels wide.
        return window.LineColumns[0] * 4;
    }

    private void Step(IFieldTextSource source)
    {
        int count = FrameSpeed;
        // Column passes Width after a glyph that did not fit or after an 01 byte, so the wrap
        // happens at the start of the next step.
        if (Width < Column)
        {
            Column = 0;
            Line++;
            Written++;
            // After the last slot, writing returns to slot 0 and the page counts as full; from
            // then on, each wrap clears and retires the Top line.
            if (Line >= Lines)
            {
                Line = 0;
                Flags |= 1;
            }
            if ((Flags & 1) != 0)
            {
                LineColumns[Top] = 0;
                LineGlyphs[Top].Clear();                                            // the replaced line's glyph record retires with its pixels
                if (++Top >= Lines) Top = 0;
            }
            // Written modulo Lines+1 picks the band and plane: with 3 lines, the fifth line
            // (Written 4) goes back to band 0, plane 0.
            if (Line < Slots.Length) Slots[Line] = Slot(Row, Written % (Lines + 1));
        }
        // A message end or timed end closes the window on the step after it is reached, so the
        // last text stays visible for one more frame cycle.
        if (EndPending != 0)
        {
            EndPending = 0;
            Flags &= 0xfffb;
            return;
        }
        // The budget falls by one for each glyph, so FrameSpeed 3 prints three glyphs and
        // FrameSpeed 0 prints none.
        for (count--; count != -1;)
        {
            switch (Cursor[0])
            {
                case 0x00:
                    // In a nested string, the terminator resumes one byte past the stored Return
                    // cursor.
                    if ((Flags & 0x80) != 0)
                    {
                        Flags &= 0xff7f;
                        Cursor = Return.Advance(1);
                        count--;
                        break;
                    }
                    // The end of the top-level message stops the window with code 1 and queues its
                    // closing.
                    Flags |= 0x08;
                    Stop = 1;
                    EndPending = 1;
                    return;
                // A 03 byte waits for confirmation without clearing the page.
                case 0x03:
                    Stop = 3;
                    Flags |= 0x8;
                    Cursor = Cursor.Advance(1);
                    return;
                case 0x02:
                    Stop = 2;
                    Flags |= 0x48;
                    // A page break also consumes an 01 byte that directly follows it.
                    Cursor = Cursor.Advance(Cursor[1] == 0x01 ? 2 : 1);
                    return;
                case 0x01:
                    // Pushing Column past any odd Width forces a new line on the next step.
                    Column = 100;
                    Cursor = Cursor.Advance(1);
                    return;
                case 0x0f:
                    // Several commands insert nested strings and continue in this loop.
                    if (Control(source, ref count)) return;
                    break;
                default:
                    {
                        var lead = 0;
                        var code = Cursor[0];
                        var length = 1;
                        // The lead test uses the loaded font's own lead boundary.
                        _fontLead = source.FontLead;
                        // Codes at or above the font's lead boundary begin a two-byte glyph.
                        if (code >= source.FontLead)
                        {
                            lead = code;
                            code = Cursor[1];
                            length = 2;
                        }
                        // A single-byte glyph is 2 columns when it falls below the narrow range's
                        // end, otherwise 3; a two-byte glyph on the primary lead is 2 columns
                        // below FontTrail, and one on any other lead is 3.
                        var advance = lead == 0
                            ? code - source.FontBase < source.FontNarrow ? 2 : 3
                            : lead == source.FontLead ? code < source.FontTrail ? 2 : 3 : 3;
                        // A glyph that does not fit is left unread; Column overflows so the next
                        // step wraps and prints it on the new line.
                        if (Width < Column + advance)
                        {
                            Column = (short)(Column + advance);
                            return;
                        }
                        LineGlyphs[Line].Add(((byte)lead, (byte)code));
                        if (Rasterized)
                            LabelRaster.Stamp(Raster, RowWords, Column, Slots[Line].Plane, source.Glyph(lead, code));
                        Cursor = Cursor.Advance(length);
                        Column = (short)(Column + advance);
                        // The line's printed width is recorded after each glyph, for RenderLine
                        // and layout.
                        LineColumns[Line] = Column;
                        count--;
                        break;
                    }
            }
        }
    }

    // One 0f control command; true ends this frame's step.
    private bool Control(IFieldTextSource source, ref int count)
    {
        var command = Cursor[1];
        if (command >= 0x10)
        {
            count--;
            return false;
        }
        switch (command)
        {
            // 0f 00 nn holds the window for nn frames.
            case 0x00:
                Timer = Cursor[2];
                Cursor = Cursor.Advance(3);
                return true;
            // 0f 01 nn sets a new rate, adds it to this step's budget, and saves the old rate; nn
            // = 0 brings the saved rate back.
            case 0x01:
            {
                var speed = Cursor[2];
                if (speed != 0)
                {
                    count += speed;
                    SavedSpeed = Speed;
                    FrameSpeed = Speed = (byte)speed;
                }
                else
                {
                    FrameSpeed = Speed = SavedSpeed;
                    SavedSpeed = 0;
                }
                Cursor = Cursor.Advance(3);
                count--;
                return false;
            }
            // 0f 02 nn waits nn frames and then closes the window.
            case 0x02:
                EndPending = 1;
                Timer = Cursor[2];
                Cursor = Cursor.Advance(3);
                return true;
            case 0x03:
            {
                var member = Cursor[2];
                var sound = Cursor[3];
                Cursor = Cursor.Advance(3);
                Push(source.SystemMember(member).Message(sound));
                return false;
            }
            case 0x04:
            {
                Cursor = Cursor.Advance(1);
                // The selector's high byte picks one of five system members; any other value
                // pushes nothing.
                var member = (Selector & 0xff00) switch { 0 => 22, 0x100 => 23, 0x200 => 17, 0x300 => 51, 0x400 => 50, _ => -1 };
                count--;
                if (member < 0) return false;
                Push(source.SystemMember(member).Message(Selector & 0xff));
                return false;
            }
            case 0x05:
            {
                // Codes below 0x80 name a slot directly; higher codes go through the party lookup,
                // and an empty party slot (0xff) falls back to system member 26.
                var who = Cursor[2];
                Cursor = Cursor.Advance(2);
                if (who < 0x80) Push(source.Name(who));
                else
                {
                    var party = source.PartyName(who);
                    Push(party != 0xff ? source.Name(party) : source.SystemMember(26).Message(0));
                }
                return false;
            }
            case 0x06:
            case 0x07:
            case 0x08:
            {
                var sound = Cursor[2];
                Cursor = Cursor.Advance(2);
                // Commands 06, 07 and 08 map to system members 23, 24 and 25.
                Push(source.SystemMember(23 + command - 6).Message(sound));
                return false;
            }
            case 0x09:
            case 0x0a:
            case 0x0c:
            {
                var register = Cursor[2];
                Cursor = Cursor.Advance(2);
                if (register >= 4) throw new InvalidOperationException($"0f {command:x2}: number register {register} is outside the window's four (+0x70).");
                // 0f 09 uses digit set 0; 0a and 0c use set 1, and 0c also prints a sign.
                Push(Number(source, Numbers[register], command == 0x09 ? 0 : 1, command == 0x0c));
                return false;
            }
            case 0x0b:
                Mark = Cursor[2];
                Cursor = Cursor.Advance(3);
                count--;
                return false;
            // 0f 0d nn is a timed end marked with 0x200, so Confirm can cut it short.
            case 0x0d:
            {
                var time = Cursor[2];
                Cursor = Cursor.Advance(3);
                EndPending = 1;
                Flags |= 0x200;
                Timer = (short)time;
                return true;
            }
            // 0f 0e nn prints one glyph per step with nn frames between steps; the old rate is
            // stored so the next message restores it.
            case 0x0e:
            {
                var previous = Speed;
                FrameSpeed = Speed = 1;
                SavedSpeed = (byte)previous;
                DelayReload = Delay = Cursor[2];
                Cursor = Cursor.Advance(3);
                return true;
            }
            default:
            {
                var item = Cursor[2];
                Cursor = Cursor.Advance(2);
                Push(source.SystemMember(49).Message(source.ItemName(item)));
                return false;
            }
        }
    }

    /// <summary>Runs a nested string, remembering where to resume.</summary>
    private void Push(TextCursor text) { Return = Cursor; Cursor = text; Flags |= 0x80; }

    /// <summary>Formats a value as a terminated string of digit glyphs from system member 27: the mode picks the digit set, and a signed value gets a leading sign.</summary>
    public static TextCursor Number(IFieldTextSource source, int value, int mode, bool signed)
    {
        // A table has 16 entries per mode: entries 0 to 9 are digits, 10 is minus and 11 is plus.
        var table = mode << 4;
        var sign = 0;
        var magnitude = (uint)value;
        // For example, -42 signed in mode 1 gives ten entries, 16…16, 20, 18; the leading 16s are
        // dropped and 26 is added, giving 26, 20, 18.
        if (signed) { sign = 11; if (value < 0) { magnitude = (uint)-value; sign = 10; } }
        var digits = new List<int>(11);
        uint divisor = 1_000_000_000;
        for (var k = 0; k < 10; k++) { digits.Add((int)(magnitude / divisor) + table); magnitude %= divisor; divisor /= 10; }
        var first = 0;
        while (first < 9 && digits[first] == table) first++;
        var shown = digits.GetRange(first, 10 - first);
        if (sign != 0) shown.Insert(0, sign + table);
        var ascii = source.SystemMember(27);
        var bytes = new List<byte>();
        foreach (var at in shown)
        {
            // Each entry is a byte pair in member 27; a zero high byte marks a one-byte code.
            var high = ascii[at * 2];
            var low = ascii[at * 2 + 1];
            if (high != 0) bytes.Add((byte)high);
            bytes.Add((byte)low);
        }
        // The 00 terminator returns Step from the nested string.
        bytes.Add(0);
        return new(bytes.ToArray(), 0);
    }
}

/// <summary>The string VM's sources in one object: the font, system text, names, party slots and the button map.</summary>
public sealed class FieldTextSource : IFieldTextSource
{
    public FieldTextSource(BramezoFont font, byte[] system, Func<int, byte[]> name, Func<int, int> partyName, byte[] buttonMap, byte[]? fallbackGlyph = null)
    { Font = font; _systemText = system; _nameText = name; Party = partyName; _buttonMap = buttonMap; FallbackGlyph = fallbackGlyph; }

    public ReadOnlySpan<byte> Glyph(int lead, int code) => LabelRaster.Glyph(Font, lead, code, FallbackGlyph);

    /// <summary>This face's lead-byte boundary.</summary>
    public int FontLead => Font.Lead;
    public int FontNarrow => Font.Narrow;
    public int FontTrail => Font.Trail;
    public int FontBase => Font.Base;
    public TextCursor SystemMember(int member)
    {
        // The system text begins with its member count, followed by a table of 32-bit offsets into
        // the same buffer.
        if ((uint)member >= (uint)BramezoBinary.S32(_systemText, 0))
            throw new InvalidOperationException($"System text member {member} is outside its {BramezoBinary.S32(_systemText, 0)} members.");
        return new(_systemText, BramezoBinary.S32(_systemText, 4 + 4 * member));
    }
    public TextCursor Name(int slot) => new(_nameText(slot), 0);
    /// <summary>
    /// Party codes start at 0x80, so 0x82 reads party index 2.
    /// </summary>
    public int PartyName(int code) => Party(code - 128);
    public int ItemName(int code)
    {
        if ((uint)code >= (uint)_buttonMap.Length) throw new InvalidOperationException($"0f 0f {code:x2} reads past the button map 80050238.");
        return _buttonMap[code];
    }
    public static byte[] ButtonMap(byte[] executable)
    {
        // Copies 256 bytes, maps the first eight entries to themselves, then sets entry 0 to 1:
        // the map begins 1, 1, 2, 3, 4, 5, 6, 7.
        var map = executable.AsSpan(BramezoExecutable.FileOffset(executable, 0x80050238), 0x100).ToArray();
        for (var k = 0; k < 8; k++) map[k] = (byte)k;
        map[0] = 1;
        return map;
    }
    private BramezoFont Font;
    private byte[] _systemText;
    private Func<int, byte[]> _nameText;
    private Func<int, int> Party;
    private byte[] _buttonMap;
    private byte[]? FallbackGlyph;
}
