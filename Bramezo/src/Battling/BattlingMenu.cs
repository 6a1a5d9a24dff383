/*
 * Runs a battle-mode menu system whose menus, items, strings and tables are read from a loaded
 * program image through BattlingProgram word, half and byte reads at fixed addresses. The
 * constructor checks a set of code words, then builds Items and Menus from the image. Initialise
 * lays out the boxes, and Open enters the main menu. After that, each Frame call clears the
 * Glyphs, Events and Portraits output lists and refills them: it reads input for the current menu,
 * or runs gear selection, and then draws. All printing helpers share one pen (TextX, TextY,
 * TextScale and the colour bytes), and input helpers share the button words that Input selects for
 * a port, so call order within a frame matters.
 */
using System.Buffers.Binary;
using System.Text;

namespace Bramezo.Battling;

public sealed class BattlingMenu
{
    /// <summary>
    /// Start of the eight 60-byte menu records in the image; the constructor requires the item
    /// table to end exactly at this address.
    /// </summary>
    public const uint Records = 0x800915AC;
    public const int RecordCount = 8;
    public const int RecordSize = 60;
    /// <summary>
    /// Besides being the item stride, 20 also serves as the text line height (every print helper
    /// advances TextY by it) and as box padding in Initialise.
    /// </summary>
    public const int ItemSize = 20;

    /// <summary>
    /// Indices into Menus; Current, Previous, parents and Go arguments all use these numbers.
    /// </summary>
    public const int PauseMenu = 0;
    public const int OptionsMenu = 1;
    public const int ConfirmMenu = 2;
    public const int Main = 3;
    public const int Versus = 4;
    public const int FirstGear = 5;
    public const int SecondGear = 6;
    public const int PracticeMenu = 7;

    private readonly BattlingProgram _program;
    private readonly Dictionary<char, int> _lookup;
    private readonly BattlingGlyph[] _glyphs;
    private readonly string[] _levels;
    private readonly string[] _practice;
    private readonly string[] _gearNames;
    private readonly int[] _speeds;
    private readonly byte[] _rates;
    private readonly short[] _unlock;
    /// <summary>
    /// Snapshot of the pad passed to Frame, so later helpers in the same frame read the same input.
    /// </summary>
    private BattlingMenuPad _pad;
    /// <summary>
    /// Held, repeat and pressed words of the port Input last selected; Step and the gear item
    /// handlers read these rather than the pad directly.
    /// </summary>
    private ushort _held;
    private ushort _repeat;
    private ushort _pressed;
    public readonly List<BattlingMenuItem> Items = new();
    public readonly BattlingMenuRecord[] Menus = new BattlingMenuRecord[RecordCount];
    /// <summary>
    /// -1 means no menu is shown, and Draw then prints nothing; Go(255) restores Previous.
    /// </summary>
    public int Current = -1;
    public int Previous = -1;
    /// <summary>
    /// Port whose pause press opened the menu, set by PauseRequest and passed to Input by Frame.
    /// </summary>
    public byte Reader;
    public int Port;
    public byte Level;
    public byte FrameRate;
    public int MotionSpeed = 256;
    public byte FirstVibration, SecondVibration, FirstComputer, SecondComputer;
    public byte Rounds, MotionOption;
    public int ProgramState = -1;
    public byte Practice;
    public int FirstSlide, FirstShift, SecondSlide, SecondShift;
    public short MotionSpeedHalf;
    public byte Tether;
    public int GameKind;
    public int Start, PicturesLoaded;
    /// <summary>
    /// Bit mask of confirmed gears: 1 for the first player and 2 for the second, so 3 means both
    /// have chosen and gear selection sets Start.
    /// </summary>
    public int Chosen, FirstCursor = 0, SecondCursor = 1, SecondActive;
    public int StartFirst, StartSecond;
    public int FirstHelp, SecondHelp, PendingHelp;
    public byte Notice, Backdrop, Capture, Fade;
    /// <summary>
    /// Gear numbers offered for selection, filled by BuildGearList; FirstCursor and SecondCursor
    /// index into this list, not into gear numbers.
    /// </summary>
    public readonly List<int> Gears = new();
    public readonly int[] PlayerGears = new int[2];
    public int FirstOnGear, SecondOnGear;
    public int RoundsStarted, Continued;
    public ushort Progress;
    public byte Launch;
    public byte TextRed = 0xFF, TextGreen = 0xFF, TextBlue = 0xFF;
    public short TextX, TextY;
    public int TextScale;
    /// <summary>
    /// Packed options: low nibble 1 marks the word as valid, bit 4 and bit 5 are the two vibration
    /// flags, bits 6-12 hold Rounds and bits 13-15 hold Level.
    /// </summary>
    public uint OptionWord;
    public readonly List<BattlingMenuGlyph> Glyphs = new();
    public readonly List<BattlingMenuEvent> Events = new();
    public readonly List<Portrait> Portraits = new();

    public BattlingMenu(BattlingProgram program)
    {
        _program = program ?? throw new ArgumentNullException(nameof(program));
        _lookup = program.GlyphLookup();
        _glyphs = program.Glyphs();
        // Rejects an image whose words differ at these addresses before any table below is read
        // from it.
        Require(0x8008162C, 0x27BDFFC0);
        Require(0x8008151C, 0x27BDFFD8);
        Require(0x80081D34, 0x27BDFFE0);
        Require(0x80081A44, 0x3C028009);
        Require(0x8007FF70, 0x27BDFFE8);
        Require(0x80080964, 0x340200FF);
        Require(0x800812BC, 0x27BDFFC8);
        Require(0x8007E964, 0x3C038009);
        // Scale in 1/256 units: Width and Print use glyph width * scale >> 8, so a 10-pixel glyph
        // at 231 advances 9 pixels plus the 2-pixel gap.
        TextScale = (int)program.Word(0x800912DC);
        // Each table is an array of string pointers: three level names and fourteen practice
        // names.
        _levels = Strings(0x800912F4, 3);
        _practice = Strings(0x8009132C, 14);
        _gearNames = program.GearNames();
        // One speed word per MotionOption value; Step limits MotionOption to 0..7, matching the
        // eight entries.
        _speeds = new int[8];
        for (var index = 0; index < _speeds.Length; index++)
            _speeds[index] = (int)program.Word(0x8009130C + (uint)index * 4U);
        // One frame rate per FrameRate value, which Step limits to 0..4.
        _rates = program.Bytes(0x80091300, 5).ToArray();
        var rules = program.RuleRecords();
        // Unlock threshold per gear, a signed 16-bit value at offset 4 of each 32-byte rule
        // record; BuildGearList compares it with Progress.
        _unlock = new short[49];
        for (var index = 0; index < _unlock.Length; index++)
            _unlock[index] = BinaryPrimitives.ReadInt16LittleEndian(rules.AsSpan(index * 32 + 4));

        // First pass: the lowest first-item address over all records and the end of the furthest
        // item run. Example: a record with first 0x80091000 and count 3 ends at 0x8009103C.
        var start = uint.MaxValue;
        var end = 0U;
        for (var record = 0; record < RecordCount; record++)
        {
            var address = Records + (uint)record * RecordSize;
            var first = program.Word(address + 4);
            var count = program.Half(address + 8);
            start = Math.Min(start, first);
            end = Math.Max(end, first + (uint)count * ItemSize);
        }

        // Items must lie contiguously just before the records, since item indices are computed as
        // (address - start) / 20.
        if (end != Records)
            throw new InvalidDataException("The Battling menu items do not end at the records.");

        // Every 20-byte slot between start and the records becomes an item, including slots that
        // belong to no record's range.
        for (var address = start; address < end; address += ItemSize)
        {
            // Item layout: byte 0 flags, byte 1 help id, word 4 text pointer, word 8 handler, word
            // 12 argument, half 18 half width.
            var text = program.Word(address + 4);
            Items.Add(new BattlingMenuItem
            {
                Address = address,
                Flags = program.Bytes(address, 1)[0],
                Help = program.Bytes(address + 1, 1)[0],
                Text = String(text),
                Handler = program.Word(address + 8),
                Argument = (int)program.Word(address + 12),
                HalfWidth = program.Half(address + 18)
            });
        }

        for (var record = 0; record < RecordCount; record++)
        {
            var address = Records + (uint)record * RecordSize;
            var first = program.Word(address + 4);
            /// <summary>
            /// Record layout: byte 0 layout width, word 4 pointer to the first item, half 8 count,
            /// half 10 parent, word 12 draw hook, and halves 18, 20 and 22 for cursor, top and
            /// left. First becomes an index into Items; for example, a first pointer of start + 40
            /// gives 2.
            /// </summary>
            Menus[record] = new BattlingMenuRecord
            {
                Address = address,
                Layout = program.Bytes(address, 1)[0],
                First = (int)((first - start) / ItemSize),
                Count = program.Half(address + 8),
                Parent = (short)program.Half(address + 10),
                Hook = program.Word(address + 12),
                Cursor = program.Half(address + 18),
                Top = program.Half(address + 20),
                Left = program.Half(address + 22)
            };
        }
    }

    /// <summary>
    /// Throws when the image word differs, so a mismatched image fails at construction rather than
    /// later.
    /// </summary>
    private void Require(uint address, uint word)
    {
        if (_program.Word(address) != word)
            throw new InvalidDataException($"Unexpected Battling menu code at {address:x8}.");
    }

    private string[] Strings(uint table, int count)
    {
        var result = new string[count];
        for (var index = 0; index < count; index++)
            result[index] = String(_program.Word(table + (uint)index * 4));
        return result;
    }

    /// <summary>
    /// Reads one byte at a time up to the zero terminator and decodes it as Latin-1; a zero first
    /// byte yields an empty string.
    /// </summary>
    private string String(uint address)
    {
        var bytes = _program.Bytes(address, 1);
        _ = bytes;
        var length = 0;
        while (_program.Bytes(address + (uint)length, 1)[0] != 0)
            length++;
        return Encoding.Latin1.GetString(_program.Bytes(address, length));
    }

    /// <summary>
    /// Converts a record-local item index to an Items index through the record's First.
    /// </summary>
    public BattlingMenuItem Item(int record, int index) => ItemAt(Menus[record].First + index);

    /// <summary>
    /// An index outside Items yields a fresh item holding only Address and Flags read from the
    /// image. A negative index wraps through unsigned arithmetic to an address before the first
    /// item. Writes to such an item are not kept.
    /// </summary>
    private BattlingMenuItem ItemAt(int index)
    {
        if ((uint)index < (uint)Items.Count) return Items[index];
        var address = Items[0].Address + (uint)index * ItemSize;
        return new BattlingMenuItem { Address = address, Flags = _program.Bytes(address, 1)[0] };
    }

    private int RecordIndex(int index) => index;

    /// <summary>
    /// Recomputes every box from text widths, overriding the cursor and top read from the image.
    /// Example: a widest half width of 20 with Count 3 gives BoxWidth 60, BoxX 130, Top 79,
    /// BoxHeight 80 and BoxY 69, a box centred on x 160.
    /// </summary>
    public void Initialise()
    {
        foreach (var menu in Menus)
        {
            var maximum = 0;
            for (var index = 0; index < menu.Count; index++)
            {
                var item = Item(Array.IndexOf(Menus, menu), index);
                var half = (short)(Width(item.Text) / 2);
                item.HalfWidth = half;
                maximum = Math.Max(maximum, half);
            }

            menu.BoxWidth = (short)(maximum * 2 + ItemSize);
            menu.BoxX = (short)(150 - maximum);
            menu.Cursor = 0;
            menu.Top = (short)(109 - menu.Count * 10);
            menu.BoxHeight = (short)(menu.Count * ItemSize + ItemSize);
            menu.BoxY = (short)(menu.Top - 10);

            for (var index = 0; index < menu.Count; index++)
            {
                var item = Item(Array.IndexOf(Menus, menu), index);
                // Flag 2 items take the shared maximum, so Draw's Shifted starts them all at the
                // same left edge, 160 - maximum.
                if ((item.Flags & 2) != 0) item.HalfWidth = (short)maximum;
            }

            // A nonzero Layout widens the box and switches Draw to left-aligned text at Left.
            // Example: Layout 40 with maximum 20 adds 40 to the width, moves BoxX left by 20 and
            // sets Left to 120.
            if (menu.Layout != 0)
            {
                menu.BoxWidth = (short)(menu.BoxWidth + menu.Layout);
                menu.BoxX = (short)(menu.BoxX - (menu.Layout >> 1));
                menu.Left = (short)(160 - (menu.Layout >> 1) - maximum);
            }
        }

        TextRed = TextGreen = TextBlue = 0xFF;
        Current = -1;
        FirstCursor = 0;
        SecondCursor = 1;
    }

    /// <summary>
    /// With Launch 1, only gears whose unlock threshold is at most Progress are listed; otherwise
    /// all 49 are. The cursors index this list, so it must be built before gear selection.
    /// </summary>
    public void BuildGearList()
    {
        Gears.Clear();
        for (var index = 0; index < 49; index++)
            if (Launch != 1 || _unlock[index] <= Progress) Gears.Add(index);
    }

    /// <summary>
    /// Does nothing while Launch is 0. A word without the valid marker resets the defaults (no
    /// vibration, Rounds 2, Level 0) and writes them back at once.
    /// </summary>
    public void LoadOptions()
    {
        if (Launch == 0) return;
        if ((OptionWord & 0x0F) == 1)
        {
            FirstVibration = (byte)(OptionWord >> 4 & 1);
            SecondVibration = (byte)(OptionWord >> 5 & 1);
            Rounds = (byte)(OptionWord >> 6 & 0x7F);
            Level = (byte)(OptionWord >> 13 & 7);
        }
        else
        {
            FirstVibration = 0;
            SecondVibration = 0;
            Rounds = 2;
            Level = 0;
            SaveOptions();
        }
    }

    public void SaveOptions()
    {
        if (Launch == 0) return;
        // Bits outside the packed fields are kept. Example: FirstVibration 1, SecondVibration 0,
        // Rounds 2 and Level 1 give 0x1 | 0x10 | 0x80 | 0x2000 = 0x2091.
        var word = (OptionWord & ~0x0FU) | 1U;
        word = (word & ~(1U << 4)) | (uint)(FirstVibration & 1) << 4;
        word = (word & ~(1U << 5)) | (uint)(SecondVibration & 1) << 5;
        word = (word & ~(0x7FU << 6)) | (uint)(Rounds & 0x7F) << 6;
        word = (word & ~(7U << 13)) | (uint)(Level & 7) << 13;
        OptionWord = word;
    }

    /// <summary>
    /// Throws for any character without a glyph, so Width rejects text that Print would silently
    /// skip.
    /// </summary>
    private BattlingGlyph Glyph(char code)
    {
        if (!_lookup.TryGetValue(code, out var index))
            throw new InvalidDataException($"The Battling menu text has '{code}' without a glyph (8007eb6c reads through a null record).");
        return _glyphs[index];
    }

    /// <summary>
    /// Each character adds 2 plus its scaled glyph width. Example: glyphs 8 and 10 wide at scale
    /// 256 give 10 + 12 = 22.
    /// </summary>
    public int Width(string text)
    {
        var width = 0;
        foreach (var code in text)
            width += 2 + (Glyph(code).Width * TextScale >> 8);
        return width;
    }

    /// <summary>
    /// Emits one glyph per known character at the current pen, with the current colour and scale. A
    /// '(' advances the pen without emitting a glyph, and unknown characters neither emit nor
    /// advance.
    /// </summary>
    private void Print(string text)
    {
        foreach (var code in text)
        {
            if (!_lookup.TryGetValue(code, out var glyph)) continue;
            var value = _glyphs[glyph];
            if (code != '(')
                Glyphs.Add(new BattlingMenuGlyph(code, TextX, TextY, TextRed, TextGreen, TextBlue, TextScale));
            TextX = (short)(TextX + 2 + (value.Width * TextScale >> 8));
        }
    }

    /// <summary>
    /// Like the other line helpers, restores TextX after printing and moves down one 20-pixel line,
    /// so successive calls stack a column anchored at the same X.
    /// </summary>
    private void Left(string text)
    {
        var x = TextX;
        Print(text);
        TextX = x;
        TextY += ItemSize;
    }

    private void Centred(string text)
    {
        var x = TextX;
        TextX = (short)(TextX - Width(text) / 2);
        Print(text);
        TextX = x;
        TextY += ItemSize;
    }

    /// <summary>
    /// Ends the text at TextX. Right("") only advances a line, which the hooks use to skip rows.
    /// </summary>
    private void Right(string text)
    {
        var x = TextX;
        TextX = (short)(TextX - Width(text));
        Print(text);
        TextX = x;
        TextY += ItemSize;
    }

    private void Shifted(string text, int offset)
    {
        var x = TextX;
        TextX = (short)(TextX - offset);
        Print(text);
        TextX = x;
        TextY += ItemSize;
    }

    public void PrintCentred(short x, short y, params string[] lines)
    {
        TextX = x;
        TextY = y;
        foreach (var line in lines) Centred(line);
    }

    public void PrintLeft(short x, short y, params string[] lines)
    {
        TextX = x;
        TextY = y;
        foreach (var line in lines) Left(line);
    }

    /// <summary>
    /// Places the readout at x 20 or 180 by player and y 10 or 178 by mode. The label comes from
    /// the table indexed by ComboState, except states 15 and 16; state 15 is printed at scale 231.
    /// The clocks are shifted right by 4, so StartClock 160 shows as 10.
    /// </summary>
    public void Readout(in BattlingComboReadout readout, bool secondPlayer, bool practice)
    {
        var x = (short)(secondPlayer ? 180 : 20);
        var y = (short)(practice ? 10 : 178);
        var label = readout.ComboState switch
        {
            15 => _program.Word(0x8009112C),
            16 => 0x8006FC74U,
            _ => _program.Word(0x80091198 + readout.ComboState * 4U)
        };
        TextScale = readout.ComboState == 15 ? 231 : 256;
        PrintLeft(x, y, String(label));
        TextScale = 256;
        PrintLeft((short)(x + 52), y, "STR:" + readout.Damage.ToString(System.Globalization.CultureInfo.InvariantCulture));
        PrintLeft(x, (short)(y + ItemSize), string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "FRAME:{0}-{1}", readout.StartClock >> 4, readout.LastClock >> 4));
    }

    public string LevelName(int level) => _levels[level];
    public void ClearGlyphs() => Glyphs.Clear();

    /// <summary>
    /// A selected line gets green 255, blue 0 and a red that follows Vsync * 20 truncated to a
    /// byte; for example, Vsync 13 gives 260, which becomes 4.
    /// </summary>
    private void Highlight(bool selected)
    {
        if (selected)
        {
            TextGreen = 0xFF;
            TextBlue = 0;
            TextRed = (byte)(_pad.Vsync * 20);
        }
        else TextRed = TextGreen = TextBlue = 0xFF;
    }

    private void Line(BattlingMenuRecord menu, int line)
        => Highlight(menu.Cursor == line);

    private void Sound(int id)
        => Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Sound, id, 0));
    /// <summary>
    /// Records the new state and emits it, so the host sees every change in order within the frame.
    /// </summary>
    private void State(int state)
    {
        ProgramState = state;
        Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.ProgramState, state, 0));
    }

    /// <summary>
    /// A capture requested by Resume becomes a single Backdrop event on the next frame. FirstGear
    /// goes to GearSelect, which does its own drawing. Other menus let bit 1 on the first pad raise
    /// Fade up to 5 before input runs. Draw uses Current after Input, so a menu change made by a
    /// handler is drawn in the same frame.
    /// </summary>
    public void Frame(in BattlingMenuPad pad)
    {
        _pad = pad;
        Glyphs.Clear();
        Events.Clear();
        Portraits.Clear();
        if (Capture != 0)
        {
            Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Backdrop, 0, 0));
            Capture = 0;
        }

        switch (Current)
        {
            case FirstGear:
                GearSelect();
                return;
            case >= 0:
                if ((pad.Pressed0 & 1) != 0 && Fade < 5)
                {
                    Fade++;
                    Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Backdrop, 0, 0));
                }
                Input(Current, Reader);
                break;
        }
        Draw(Current);
    }

    /// <summary>
    /// Help for the first line lags one frame: the previous PendingHelp is emitted and then
    /// replaced by the current item's help, and this happens only for port 0 or the practice menu.
    /// </summary>
    private void Input(int record, int port)
    {
        var menu = Menus[record];
        var active = ItemAt(menu.First + menu.Cursor);
        if (port == 0 || record == PracticeMenu)
        {
            Help(PendingHelp, 0);
            PendingHelp = ItemAt(menu.First + menu.Cursor).Help;
        }

        Port = port;
        int type, stickX, stickY;
        if (port == 1)
        {
            _held = _pad.Held1; _repeat = _pad.Repeat1; _pressed = _pad.Pressed1;
            type = _pad.Type1; stickX = _pad.StickX1 - 128; stickY = _pad.StickY1 - 128;
        }
        else if (port == 0)
        {
            _held = _pad.Held0; _repeat = _pad.Repeat0; _pressed = _pad.Pressed0;
            type = _pad.Type0; stickX = _pad.StickX0 - 128; stickY = _pad.StickY0 - 128;
        }
        else throw new InvalidOperationException($"The Battling menu reads port {port}.");
        // For pad types 3 and 4, a stick more than 65 units from centre 128 plays sound 36 once,
        // and Notice re-arms only when the stick returns.
        if ((type == 3 || type == 4) && BattlingMath.SquareRoot0(stickX * stickX + stickY * stickY) >= 65)
        {
            if (Notice == 0)
            {
                Sound(36);
                Notice = 1;
            }
        }
        else Notice = 0;

        // Flag 1 items run their handler every frame, which lets Step read left and right; other
        // items run it only on button 32, with sound 33.
        if (active.Handler != 0)
        {
            if ((active.Flags & 1) != 0)
                Handle(active.Handler, active.Argument);
            else if ((_pressed & 32) != 0)
            {
                Sound(33);
                Handle(active.Handler, active.Argument);
            }
        }

        // A handler may have closed the menu or moved to another one; once Current is -1 the rest
        // of the input is skipped.
        if (Current < 0) return;
        // Back goes to the parent. When the menu is already its own parent, it still re-enters if
        // the parent is FirstGear or SecondGear ((ushort) wraps smaller parents), and otherwise
        // plays refusal sound 36. Back from the second port on SecondGear is left to
        // SecondGearItem.
        if ((_pressed & 0x40) != 0 && !(port == 1 && record == SecondGear))
        {
            var parent = menu.Parent;
            if (Current != parent)
            {
                Go(parent);
                Sound(34);
            }
            else if ((ushort)(parent - FirstGear) < 2)
            {
                Go(parent);
                Sound(34);
            }
            else Sound(36);
        }
        // Up moves one item, wrapping to the last, and steps once more past a flag 4 item.
        if ((_repeat & 0x1000) != 0)
        {
            Sound(30);
            menu.Cursor--;
            if (menu.Cursor < 0) menu.Cursor = (short)(menu.Count - 1);
            if ((ItemAt(menu.First + menu.Cursor).Flags & 4) != 0) menu.Cursor--;
        }

        // Down jumps two when the next item has flag 4, so that item is never selected.
        if ((_repeat & 0x4000) != 0)
        {
            Sound(30);
            var previous = menu.Cursor;
            menu.Cursor++;
            if ((ItemAt(menu.First + menu.Cursor).Flags & 4) != 0) menu.Cursor = (short)(previous + 2);
        }

        // Final wrap and flag 4 check. Example: Count 3 with the cursor on 2, moving down, reaches
        // 3 and wraps to 0.
        if (menu.Cursor < 0) menu.Cursor = (short)(menu.Count - 1);
        if (menu.Cursor >= menu.Count) menu.Cursor = 0;
        if ((ItemAt(menu.First + menu.Cursor).Flags & 4) != 0) menu.Cursor--;
    }

    /// <summary>
    /// 255 returns to Previous without updating it, so only one level of return is remembered.
    /// </summary>
    public void Go(int record)
    {
        if (record == 255)
        {
            Current = Previous;
            return;
        }
        Previous = Current;
        Current = record;
    }

    /// <summary>
    /// Each of the two help lines emits an event only when its byte value changes.
    /// </summary>
    private void Help(int message, int line)
    {
        if (line == 0)
        {
            if ((byte)message == FirstHelp) return;
            FirstHelp = (byte)message;
        }
        else
        {
            if ((byte)message == SecondHelp) return;
            SecondHelp = (byte)message;
        }
        Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Help, (byte)message, line));
    }

    /// <summary>
    /// Unless Layout is set, each item is shifted left by its HalfWidth from x 160, so it is
    /// centred. The line under the cursor is highlighted, and the record's hook then draws the
    /// values.
    /// </summary>
    private void Draw(int record)
    {
        if (record < 0 || record == FirstGear) return;
        var menu = Menus[record];
        TextX = menu.Layout != 0 ? menu.Left : (short)160;
        TextY = menu.Top;
        for (var line = 0; line < menu.Count; line++)
        {
            Line(menu, line);
            var item = ItemAt(menu.First + line);
            if (menu.Layout != 0) Left(item.Text);
            else Shifted(item.Text, item.HalfWidth);
        }
        if (menu.Hook != 0)
            Hook(menu.Hook, menu);
    }

    private void Hook(uint hook, BattlingMenuRecord menu)
    {
        switch (hook)
        {
            // Values are right-aligned 10 pixels inside the box's right edge, one per line.
            // MotionSpeed is refreshed from the table here, so a new MotionOption takes effect
            // when this menu is drawn.
            case 0x8007F9A0:
                TextX = (short)(menu.BoxX + menu.BoxWidth - 10);
                TextY = menu.Top;
                Highlight(false);
                Line(menu, 0); Right(_levels[Level]);
                Line(menu, 1); Right((MotionOption + 1).ToString());
                MotionSpeed = _speeds[MotionOption];
                MotionSpeedHalf = (short)MotionSpeed;
                Line(menu, 2); Right(_rates[FrameRate] + "FPS");
                Line(menu, 3); Right(FirstComputer != 0 ? "COM" : "USER1");
                Line(menu, 4); Right(SecondComputer != 0 ? "COM" : "USER2");
                Highlight(false);
                break;
            case 0x8007FB0C:
                TextX = (short)(menu.BoxX + menu.BoxWidth - 10);
                TextY = menu.Top;
                Highlight(false);
                Right("");
                Line(menu, 1); Right(_practice[Practice]);
                // The second help line follows the chosen practice entry: help id 0x15 plus
                // Practice.
                Help(0x15 + Practice, 1);
                Line(menu, 2); Right(_rates[FrameRate] + "FPS");
                Highlight(false);
                break;
            case 0x8007FE48:
                Highlight(false);
                TextX = (short)(menu.BoxX + menu.BoxWidth - 10);
                TextY = menu.Top;
                // The first four rows have no values; Rounds 0 is shown as "#".
                Right("");
                Right("");
                Right("");
                Right("");
                Line(menu, 4); Right(Rounds != 0 ? Rounds.ToString() : "#");
                Line(menu, 5); Right(_levels[Level]);
                Line(menu, 6); Right(Tether != 0 ? "ON" : "OFF");
                Highlight(false);
                break;
            default:
                throw new NotSupportedException($"Battling menu hook {hook:x8} is not ported.");
        }
    }

    /// <summary>
    /// Mode bits: 1 wraps at the ends instead of clamping, 2 reads repeat instead of pressed, and 4
    /// reverses direction. Bit 0x2000 adds and bit 0x8000 subtracts. Sound 32 plays on any step
    /// unless it clamped. Examples: a wrapping toggle at 1 stepped up becomes 0; a clamped value of
    /// 2 with maximum 2 stays 2 silently.
    /// </summary>
    private int Step(int value, int maximum, int mode)
    {
        var direction = (mode & 4) != 0 ? -1 : 1;
        var input = (mode & 2) != 0 ? _repeat : _pressed;
        var wrapped = false;
        if ((input & 0x2000) != 0) value += direction;
        if ((input & 0x8000) != 0) value -= direction;
        if ((input & 0xA000) != 0) wrapped = true;
        if ((mode & 1) != 0)
        {
            if (value == -1) value = maximum;
            if (maximum < value) value = 0;
        }
        else
        {
            if (value == -1)
            {
                wrapped = false;
                value = 0;
            }
            if (maximum < value)
            {
                wrapped = false;
                value = maximum;
            }
        }
        if (wrapped) Sound(32);
        return value;
    }

    /// <summary>
    /// Dispatches on the handler word stored in the item; any value not listed throws.
    /// </summary>
    private void Handle(uint handler, int argument)
    {
        switch (handler)
        {
            case 0x8007F854:
                Continued = 1;
                State(1);
                Current = -1;
                ClearHelp();
                Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Marks, 12, 0));
                break;
            // Resuming enters state 3 while rounds are set or only one has started; otherwise it
            // gives back a started round and enters state 6.
            case 0x8007F8E4:
                Resume(0);
                if (Rounds != 0 || RoundsStarted == 1)
                    State(3);
                else
                {
                    RoundsStarted--;
                    State(6);
                }
                break;
            case 0x80080964:
                Go(argument);
                break;
            case 0x80080054:
                // Level clamps to 0..2 on presses. MotionOption, FrameRate and Rounds clamp with
                // repeat, the on/off flags wrap on presses, and Practice wraps over 0..13 with
                // repeat.
                Level = (byte)Step(Level, 2, 0);
                break;
            case 0x80080090:
                MotionOption = (byte)Step(MotionOption, 7, 2);
                break;
            case 0x800800CC:
                FrameRate = (byte)Step(FrameRate, 4, 2);
                break;
            case 0x80080108:
                FirstVibration = (byte)Step(FirstVibration, 1, 1);
                break;
            case 0x80080144:
                SecondVibration = (byte)Step(SecondVibration, 1, 1);
                break;
            case 0x80080180:
                FirstComputer = (byte)Step(FirstComputer, 1, 1);
                break;
            case 0x800801BC:
                SecondComputer = (byte)Step(SecondComputer, 1, 1);
                break;
            case 0x800801F8:
                Rounds = (byte)Step(Rounds, 3, 2);
                break;
            case 0x80080234:
                Tether = (byte)Step(Tether, 1, 1);
                break;
            case 0x80080268:
                Practice = (byte)Step(Practice, 0xD, 3);
                break;
            case 0x800802A4:
                FirstGearItem();
                break;
            case 0x8008040C:
                SecondGearItem();
                break;
            case 0x80080780:
                StartMode(argument);
                break;
            case 0x80080920:
                // The tutorial starts with gear 0 for the first player and gear 1 for the second.
                Start = 1;
                Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Tutorial, 0, 0));
                LoadGear(0, 0);
                LoadGear(1, 1);
                break;
            // Setting Launch afterwards turns on option saving and the unlock filter in
            // BuildGearList.
            case 0x800851D4:
                SaveOptions();
                Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Exit, 0, 0));
                Launch = 1;
                break;
            default:
                throw new NotSupportedException($"Battling menu handler {handler:x8} is not ported.");
        }
    }

    private void ClearHelp()
    {
        SecondHelp = 0;
        FirstHelp = 0;
        PendingHelp = 0;
    }

    private void LoadGear(int player, int gear)
    {
        PlayerGears[player] = gear;
        Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.LoadGear, player, gear));
    }

    /// <summary>
    /// The Pictures event is sent once until Open clears PicturesLoaded. The first gear menu
    /// returns to Main for kind 4 and to Versus otherwise. The cursors are saved so that
    /// VersusScreen sees no slide on the first frame.
    /// </summary>
    private void StartMode(int kind)
    {
        if (PicturesLoaded == 0)
        {
            Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Pictures, 0, 0));
            PicturesLoaded = 1;
        }
        GameKind = kind;
        Menus[FirstGear].Parent = (short)(kind == 4 ? 3 : 4);
        Menus[SecondGear].Parent = 5;
        if (kind == 3)
        {
            Item(5, 0).Help = 0x27;
            Item(6, 0).Help = 0x28;
        }
        else
        {
            Item(5, 0).Help = 0x25;
            Item(6, 0).Help = 0x26;
        }
        State(1);
        Chosen = 0;
        StartFirst = FirstCursor;
        StartSecond = SecondCursor;
        Go(FirstGear);
    }

    /// <summary>
    /// Clears events first, so the pause sequence is the only output.
    /// </summary>
    public void Pause(int mode)
    {
        Events.Clear();
        Resume(mode);
    }

    /// <summary>
    /// Clearing Current before Go leaves Previous at -1, so Go(255) from the opened menu closes it.
    /// Mode 1 opens the pause menu with the confirm menu's cursor on item 1, mode 2 opens the
    /// practice menu, and any other mode closes the menu and returns early.
    /// </summary>
    private void Resume(int mode)
    {
        Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.StopSounds, 0, 0));
        Sound(31);
        if (mode == 1)
        {
            Current = -1;
            Go(0);
            Menus[0].Cursor = 0;
            Menus[2].Cursor = 1;
        }
        else if (mode == 2)
        {
            Current = -1;
            Go(PracticeMenu);
            Menus[PracticeMenu].Cursor = 1;
        }
        else
        {
            State(1);
            Current = -1;
            ClearHelp();
            return;
        }

        State(0);
        Backdrop = 1;
        Fade = 0;
        Capture = 1;
        Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Capture, 0, 0));
    }

    /// <summary>
    /// Returns 0 for no pause, 1 for the pause menu or 2 for the practice menu (gameKind 4). A
    /// pause follows bit 0x800 on either pad while countdown is under 20, or a missing pad: type0
    /// is 0, or type1 is 0 in gameKind 2. The first pad reads the menu if it pressed or is missing;
    /// otherwise the second does, unless it is computer-controlled. Reader is set even when hpFloor
    /// then cancels the pause.
    /// </summary>
    public int PauseRequest(
        ushort pressed0,
        ushort pressed1,
        int countdown,
        int type0,
        int type1,
        bool secondComputer,
        byte hpFloor,
        int gameKind)
    {
        if ((((pressed0 | pressed1) & 0x800) == 0 || countdown >= ItemSize) &&
            (type0 != 0 && (type1 != 0 || gameKind != 2)))
            return 0;

        var port = (pressed0 & 0x800) != 0 || type0 == 0 ? 0 : secondComputer ? -1 : 1;
        if (port < 0) return 0;
        Reader = (byte)port;
        if (hpFloor != 0) return 0;
        return gameKind == 4 ? 2 : 1;
    }

    /// <summary>
    /// Back on port 0 withdraws the first player's choice. While unconfirmed, the cursor wraps over
    /// Gears with repeat, and confirm on port 0 loads the gear at the cursor.
    /// </summary>
    private void FirstGearItem()
    {
        if (Port == 0 && (_pad.Pressed0 & 0x40) != 0)
        {
            Chosen &= ~1;
            Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.ReleaseGear, 0, 0));
            Sound(34);
        }
        if ((Chosen & 1) != 0) return;
        var previous = FirstCursor == SecondCursor;
        do
        {
            FirstCursor = Step(FirstCursor, Gears.Count - 1, 3);
        } while (FirstCursor == SecondCursor && ((_held & 1) == 0 && !previous));

        if (Port != 0 || (_pad.Pressed0 & 0x20) == 0) return;
        Chosen |= 1;
        Sound(33);
        LoadGear(0, Gears[FirstCursor]);
    }

    /// <summary>
    /// Outside versus (GameKind 2), back clears both choices and returns to the first player's
    /// selection; in versus it clears only the second player's bit.
    /// </summary>
    private void SecondGearItem()
    {
        if ((_pressed & 0x40) != 0)
        {
            if (GameKind != 2)
            {
                Chosen = 0;
                Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.ReleaseGear, 1, 0));
                Sound(34);
                return;
            }
            Chosen &= ~2;
        }
        if ((Chosen & 2) != 0) return;
        var previous = FirstCursor == SecondCursor;
        do
        {
            SecondCursor = Step(SecondCursor, Gears.Count - 1, 3);
        } while (FirstCursor == SecondCursor && ((_held & 1) == 0 && !previous));

        if ((_pressed & 0x20) == 0) return;
        Chosen |= 2;
        Sound(33);
        LoadGear(1, Gears[SecondCursor]);
    }

    /// <summary>
    /// GameKind picks who reads input and who is computer-controlled. In kinds 1, 3 and 4, port 0
    /// drives the first menu and then the second. In kind 2, both ports read at once, and a
    /// confirmed player's back stays on selection (parent FirstGear) while an unconfirmed one
    /// returns to Versus. Chosen 3 sets Start.
    /// </summary>
    private void GearSelect()
    {
        switch (GameKind)
        {
            case 1:
            case 4:
                if (Chosen == 1)
                {
                    SecondActive = 1;
                    Input(SecondGear, 0);
                }
                else if (Chosen == 3) Start = 1;
                else if (Chosen == 0)
                {
                    SecondActive = 0;
                    Input(FirstGear, 0);
                }
                FirstComputer = 0;
                SecondComputer = 1;
                break;
            case 2:
                SecondActive = 1;
                Menus[FirstGear].Parent = (short)((Chosen & 1) != 0 ? FirstGear : Versus);
                Menus[SecondGear].Parent = (short)((Chosen & 2) != 0 ? FirstGear : Versus);
                Input(FirstGear, 0);
                Input(SecondGear, 1);
                if (Chosen == 3) Start = 1;
                FirstComputer = 0;
                SecondComputer = 0;
                break;
            case 3:
                if (Chosen == 1)
                {
                    SecondActive = 1;
                    Input(SecondGear, 0);
                }
                else if (Chosen == 0)
                {
                    SecondActive = 0;
                    Input(FirstGear, 0);
                }
                else if (Chosen == 3) Start = 1;
                FirstComputer = 1;
                SecondComputer = 1;
                break;
            case 5:
                if (Chosen == 1)
                {
                    if (SecondCursor == 3) Chosen = 3;
                    else
                    {
                        // Kind 5 advances the second cursor one gear per frame until it reaches 3,
                        // then confirms; from 1 it takes two frames.
                        SecondCursor++;
                        if (Gears.Count < SecondCursor) SecondCursor -= Gears.Count;
                        if (SecondCursor < 0) SecondCursor += Gears.Count;
                    }
                }
                else if (Chosen == 3) Start = 1;
                else if (Chosen == 0) Input(FirstGear, 0);
                FirstComputer = 0;
                SecondComputer = 1;
                break;
        }
        GearSelectDraw();
    }

    /// <summary>
    /// Moves a value toward zero by step. Slides start at ±36, so steps 2 and 4 reach zero exactly,
    /// after 18 and 9 frames.
    /// </summary>
    private static int Ease(int value, int step) => value == 0 ? 0 : value > 0 ? value - step : value + step;

    /// <summary>
    /// A cursor change since the last frame starts a 36-pixel slide, and differences of 4 or more
    /// are treated as wrapping around the list. Example: moving from 48 to 0 gives 48, which flips
    /// to -48 and so to +36, the same as moving from 0 to 1.
    /// </summary>
    public void VersusScreen()
    {
        // Maps 0..36 to brightness 0..64; 18 gives 32.
        static int Scaled(int value) => value * 0x40 / 36;

        Portraits.Clear();
        var slide = StartFirst - FirstCursor;
        if (slide != 0)
        {
            if (Math.Abs(slide) >= 4) slide = -slide;
            FirstShift = FirstSlide = slide > 0 ? -36 : 36;
        }
        slide = StartSecond - SecondCursor;
        if (slide != 0)
        {
            if (Math.Abs(slide) >= 4) slide = -slide;
            SecondShift = SecondSlide = slide > 0 ? -36 : 36;
        }
        FirstSlide = Ease(FirstSlide, 2);
        FirstShift = Ease(FirstShift, 4);
        SecondSlide = Ease(SecondSlide, 2);
        SecondShift = Ease(SecondShift, 4);
        StartFirst = FirstCursor;
        StartSecond = SecondCursor;

        // Two rows of four signed halves, with the row chosen by the slide's sign. Columns 0-2 are
        // added to the cursor to pick neighbour gears, and column 3 is the base X for the sliding
        // neighbour.
        var table = _program.Bytes(0x800912E0U, 0x10).ToArray();
        short Half(int row, int index) => BinaryPrimitives.ReadInt16LittleEndian(table.AsSpan(row * 8 + index * 2));
        Span<(int Side, int Cursor, int Slide, int Shift, int Mask)> sides =
        [
            (0, FirstCursor, FirstSlide, FirstShift, 1),
            (1, SecondCursor, SecondSlide, SecondShift, 2)
        ];
        foreach (var (side, cursor, offset, shift, mask) in sides)
        {
            var row = offset >= 0 ? 1 : 0;
            // The centre portrait brightens as its shift eases: 0 at shift 36 and 64 at shift 0.
            Portraits.Add(new Portrait(GearAt(cursor), side, shift, Scaled(36 - Math.Abs(shift))));
            // Neighbour portraits appear only while that player has not confirmed a gear.
            if ((Chosen & mask) == 0)
            {
                Portraits.Add(new Portrait(GearAt(cursor + Half(row, 0)), side, Half(row, 3) + offset, Scaled(Math.Abs(offset))));
                Portraits.Add(new Portrait(GearAt(cursor + Half(row, 1)), side, -36, 0));
                Portraits.Add(new Portrait(GearAt(cursor + Half(row, 2)), side, 36, 0));
            }
        }

        const int readout = 80;
        const int line = 120;
        const int right = 240;
        TextX = 160; TextY = line; Centred("VS");
        TextX = readout; TextY = line;
        Highlight(FirstOnGear != 0);
        Centred(GearName(Gears[Wrap(FirstCursor)]));
        TextX = right; TextY = line;
        Highlight(SecondOnGear != 0);
        Centred(GearName(Gears[Wrap(SecondCursor)]));
        Highlight(false);
    }

    /// <summary>
    /// Corrects a single lap only, so indices must lie between -Count and 2 * Count - 1.
    /// </summary>
    private int Wrap(int index)
    {
        var count = Gears.Count;
        if (index > count - 1) index -= count;
        if (index < 0) index += count;
        return index;
    }

    private int GearAt(int index) => Gears[Wrap(index)];
    private string GearName(int gear) => _gearNames[gear];

    /// <summary>
    /// The vibration line is shown only for a human player on pad type 4; otherwise flag 4 is set
    /// on gear menu item 1, so Input's cursor skips it. Ends by emitting the Versus event.
    /// </summary>
    private void GearSelectDraw()
    {
        const int height = 20;
        const int second = 240;
        const int line = height * 7;
        const int vibration = 4;
        TextX = 160; TextY = line;
        var firstLine = (Chosen & 1) == 0;
        FirstOnGear = firstLine && Menus[FirstGear].Cursor == 0 ? 1 : 0;
        TextX = height * 4; TextY = line;
        if (_pad.Type0 == 4 && FirstComputer == 0)
        {
            if (firstLine) Line(Menus[FirstGear], 1);
            Centred((FirstVibration & 1) != 0 ? "VIBRATION ON" : "VIBRATION OFF");
            Item(FirstGear, 1).Flags = (byte)(Item(FirstGear, 1).Flags & ~vibration);
        }
        else
            Item(FirstGear, 1).Flags |= vibration;
        Highlight(false);
        var secondLine = (Chosen & 2) == 0 && SecondActive != 0;
        SecondOnGear = secondLine && Menus[SecondGear].Cursor == 0 ? 1 : 0;
        TextX = second; TextY = line;
        if (_pad.Type1 == 4 && SecondComputer == 0)
        {
            if (secondLine) Line(Menus[SecondGear], 1);
            Centred((SecondVibration & 1) != 0 ? "VIBRATION ON" : "VIBRATION OFF");
            Item(SecondGear, 1).Flags = (byte)(Item(SecondGear, 1).Flags & ~vibration);
        }
        else
            Item(SecondGear, 1).Flags |= vibration;
        Highlight(false);
        Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.Versus, 0, 0));
    }

    /// <summary>
    /// Clearing Current before Go leaves Previous at -1, and resetting PicturesLoaded makes the
    /// next StartMode request pictures again.
    /// </summary>
    public void Open()
    {
        Events.Clear();
        Events.Add(new BattlingMenuEvent(BattlingMenuEventKind.StopSounds, 0, 0));
        Current = -1;
        Go(Main);
        Menus[Main].Cursor = 0;
        Menus[Versus].Cursor = 0;
        GameKind = 0;
        Backdrop = 0;
        ClearHelp();
        Start = 0;
        PicturesLoaded = 0;
    }

    /// <summary>
    /// Gear is a gear number from Gears, Side is 0 or 1, X is a horizontal offset and Brightness
    /// runs from 0 to 64.
    /// </summary>
    public readonly record struct Portrait(int Gear, int Side, int X, int Brightness);
}
