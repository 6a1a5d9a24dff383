/*
 * Builds the battle HUD's list screens by rendering names, digits and labels into video-memory
 * strips and setting textured quads in one shared 1648-byte block, where each primitive has two
 * 40-byte copies chosen by the buffer index that the callback returns. Allocate clears the block
 * and presets each pair's header, colour, texture page and CLUT. The constructor loads Item
 * descriptors, descriptions, masks and option flags and renders the digit images. Labels fills the
 * label table that the target, range and points quads read; until it runs, their widths are zero.
 * Each list method stamps its strips, sets quads and the control bytes at 1640 to 1646 and records
 * Kind, the Select methods add a highlight and details, and the Link methods later copy whatever
 * is shown into a MenuOrderTable.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Combat;

/// <summary>
/// The battle's strip-drawn lists: techniques, Items, combos, options and ammunition, all built in the
/// same 1648-byte block of 40-byte primitives.
/// </summary>
public sealed class BattleHudLists
{
    /// <summary>
    /// The control bytes at 1640 to 1646 lie past the last primitive pair, which starts at 1440 and
    /// ends at 1520.
    /// </summary>
    public const int BlockSize = 1648;
    /// <summary>
    /// Check rejects any other window number, and Hide clears only the first two windows unless
    /// told otherwise.
    /// </summary>
    public const int Windows = 4;
    /// <summary>
    /// Also used as the System bank number for mounted Technique names in Techniques.
    /// </summary>
    public const int Places = 48;
    public const int RecordsPart = 2;
    /// <summary>
    /// Index of the container part whose unpacked entries are looked up by Item number in
    /// Description.
    /// </summary>
    public const int DescriptionsPart = 15;
    /// <summary>
    /// Besides naming the Item bank, its value 22 is the unmounted record offset in TechniqueEntry.
    /// </summary>
    public const int ItemNamesBank = 22;
    /// <summary>
    /// Entries 0 to 9 are the digit images; entries 10 to 31 are the labels stamped by Labels.
    /// </summary>
    public const int LabelsBank = 18;

    /// <summary>
    /// Coordinates are in VRAM words, and the quads sample at four u units per word: the second
    /// name column, written 30 words right, is read at u 120, and the second digit column, 16 words
    /// right, at u 64.
    /// </summary>
    private const int NameStripX = 896, DigitStripX = 960, StripY = 256;
    /// <summary>
    /// Thirty words past DigitStripX, so labels and digits sit at u 120 inside the digit strip's
    /// page.
    /// </summary>
    private const int LabelStripX = 990;
    /// <summary>
    /// Height of one text row; the same value 13 also serves as a label pair number in the range
    /// switches.
    /// </summary>
    private const int Rows = 13;
    private readonly BattleHudSource _source;
    /// <summary>
    /// Called at each draw to pick which of a primitive's two copies to write; Slot multiplies it
    /// by 40.
    /// </summary>
    private readonly Func<int> _buffer;
    /// <summary>One record per place: the Item's target and range bits.</summary>
    private readonly int[] _descriptors = new int[Places];
    /// <summary>
    /// Unpacked description part, read by Item number in Description.
    /// </summary>
    private readonly byte[] _descriptions;
    /// <summary>The ten digit labels, the Labels bank's 0..9.</summary>
    private readonly ushort[][] _digits = new ushort[10][];
    /// <summary>The Labels bank's renders: eleven labels on the first plane and eleven on the second, each as
    /// the quad's band width, plane, u, v.</summary>
    private readonly byte[] _labels = new byte[22 * 4];
    /// <summary>
    /// Built frame packets per window; Close only clears the shown flag, so they are kept until the
    /// window is rebuilt.
    /// </summary>
    private readonly IReadOnlyList<MenuPacket>?[] _windows = new IReadOnlyList<MenuPacket>?[Windows];
    private readonly bool[] _windowShown = new bool[Windows];
    /// <summary>
    /// Dots, bar and cursor packets are rebuilt by their draw methods and linked by LinkPieces
    /// while their flags are set.
    /// </summary>
    private readonly List<MenuPacket> _dots = new(16);
    private readonly List<MenuPacket> _bar = new(32);
    private readonly List<MenuPacket> _cursor = new(4);
    private bool _dotsShown, _barShown, _cursorShown;

    /// <summary>What was last drawn into the block: 0 nothing, 1 techniques, 2 items, 3 combo,
    /// 4 options, 5 ammunition.</summary>
    public int Kind { get; private set; }
    /// <summary>
    /// Kept so Learned, TechniqueEntry, Points and SelectTechnique can read the last Techniques
    /// input.
    /// </summary>
    private BattleHudTechniques _techniques;
    private BattleHudOptions _options;
    /// <summary>
    /// Sixteen learned-bit masks from the overlay: Learned tests all sixteen, OptionListed the
    /// first four.
    /// </summary>
    private readonly int[] _masks = new int[16];
    /// <summary>
    /// One disable bit per option; a set bit keeps OptionListed false.
    /// </summary>
    private readonly int[] _optionFlags = new int[4];

    private readonly BattleWindowFrame _frame;

    public BattleHudLists(BattleHudSource source, Func<int> buffer)
    {
        _source = source;
        _buffer = buffer;
        _frame = new BattleWindowFrame(source.Glyphs, 0x547688, 2);
        // Part 2 holds the Item records and part DescriptionsPart the description texts.
        var descriptors = ResourceContainer.Split(source.Disc.DirectoryFile(12, 1), 1, 1024, true);
        var items = BramezoDisc.Unpack(descriptors[2]);
        // Forty-eight records of 16 bytes need at least 768 bytes.
        if (items.Length < Places * 16)
            throw new InvalidDataException("Truncated Item records (800d2200).");
        for (var place = 0; place < Places; place++)
            _descriptors[place] = BinaryPrimitives.ReadUInt16LittleEndian(items.AsSpan(place * 16 + 4));
        _descriptions = BramezoDisc.Unpack(descriptors[DescriptionsPart]);
        var overlay = new BattleOverlayTables(source.Disc);
        for (var index = 0; index < 16; index++)
            _masks[index] = (ushort)overlay.Half((uint)(0x800c3468 + index * 2));
        uint[] flagAddress = [0x800c324e, 0x800c3250, 0x800c3252, 0x800c323a];
        for (var option = 0; option < 4; option++)
            _optionFlags[option] = (ushort)overlay.Half(flagAddress[option]);
        // Rendering with n = 2 gives a strip width of (2 | 1) + 3 = 6 words, matching the 6-word
        // digit writes; the Rows * 7 buffer only leaves room.
        for (var digit = 0; digit < 10; digit++)
        {
            var glyphs = new ushort[Rows * 7];
            Render(System(LabelsBank, digit), glyphs, 2, 0);
            _digits[digit] = glyphs;
        }
    }

    /// <summary>The combo list: eight rows of names and costs, the grid's glyphs and the budget.</summary>
    public void Combo(int character, BattleComboSelection selection)
    {
        // One blank serves three sizes: 780 = 60 × 13 clears the description strip, 432 = 27 × 16
        // a name cell and 78 = 6 × 13 a digit.
        var blank = new ushort[780];
        var names = new ushort[390];
        _source.Vram.Write(DigitStripX, 0, 60, Rows, blank);
        for (var row = 0; row < 8; row++)
        {
            // Rows alternate columns and share a strip row in pairs: row 5 is column 1 at StripY +
            // 32.
            var column = row & 1;
            var y = StripY + 16 * (row >> 1);
            var entry = selection.Row(row);
            // The whole 16-row cell is blanked before text goes in at y + 2, so a shorter name
            // leaves nothing of the last one behind.
            _source.Vram.Write(NameStripX + 30 * column, y, 27, 16, blank.AsSpan(0, 432));
            Array.Clear(names);
            // Row 7 shows label entry 10 whatever the selection holds; other rows use the
            // character number as the System bank.
            if (row == 7)
                Render(System(LabelsBank, 10), names, 27, 0);
            else if (entry >= 0)
                Render(System(character, entry), names, 27, 0);
            _source.Vram.Write(NameStripX + 30 * column, y + 2, 30, Rows, names);
            // Both columns' digits share one 27-word cell (column 1 at +16), so it is blanked
            // once, from the left column.
            if (column == 0)
                _source.Vram.Write(DigitStripX, y, 27, 16, blank.AsSpan(0, 432));
            // A missing entry or a negative cost gives cost 0 with the units digit hidden.
            var present = entry >= 0 && !(selection.Cost(row) < 0);
            var cost = present ? selection.Cost(row) : 0;
            // Two digit images cover only 0 to 99.
            if (cost > 99)
                throw new InvalidDataException("The native Combo cost indexes beyond the ten defined digit images.");
            WriteTwoDigits(DigitStripX + 16 * column, y + 2, cost, present, blank.AsSpan(0, 78));
        }
        var buffer = _buffer();
        Half(Slot(0, buffer) + 14, BattleHudLabels.EvenClut);
        Half(Slot(80, buffer) + 14, BattleHudLabels.EvenClut);
        // Name columns are sampled at u 0 and 120, digit columns at u 0 and 64, each 64 texels
        // high, which is four 16-pixel strip rows.
        Quad(Slot(0, buffer), 54, 98, 0, 0, 96, 64);
        Quad(Slot(80, buffer), 194, 98, 120, 0, 96, 64);
        Quad(Slot(160, buffer), 150, 98, 0, 0, 16, 64);
        Quad(Slot(240, buffer), 290, 98, 64, 0, 16, 64);
        // LinkRows reads this buffer index and the shown flag.
        Block[1640] = (byte)buffer;
        Block[1641] = 1;
        Kind = 3;
        var overlay = new BattleOverlayTables(_source.Disc);
        _bar.Clear();
        // Cells 0 to 6 appear only when the matching row has an entry, cell 7 is skipped, and
        // cells 8 to 15 always appear; each cell's glyph byte and its x and y halves come from the
        // overlay tables.
        for (var cell = 0; cell < 16; cell++)
        {
            if (cell == 7)
                continue;
            if (cell >= 7 || selection.Row(cell) >= 0)
            {
                int glyph = overlay.Bytes((uint)(0x800c33b4 + cell), 1)[0];
                int x = overlay.Half((uint)(0x800c33c4 + 4 * cell));
                int y = overlay.Half((uint)(0x800c3404 + 4 * cell));
                _source.Glyphs.Emit(_bar.Add, glyph, x, y, 0x1000);
            }
        }
        _barShown = true;
        ComboBudget(selection);
    }

    /// <summary>The combo's budget digits, its queued cells and the budget gauge.</summary>
    public void ComboBudget(BattleComboSelection selection)
    {
        _dots.Clear();
        // Only the low byte counts; budget 37 draws glyph 106 at x 86 and glyph 110 at x 94, while
        // a budget under 10 draws no tens glyph.
        var budget = selection.Budget & 0xFF;
        if (budget / 10 != 0)
            _source.Glyphs.Emit(_dots.Add, 103 + budget / 10, 86, 56, 0x1000);
        _source.Glyphs.Emit(_dots.Add, 103 + budget % 10, 94, 56, 0x1000);
        // Each queued cell draws glyph 57 plus its value, 32 pixels apart, with glyph 10 drawn 16
        // pixels left of every cell after the first.
        for (var cell = 0; cell < selection.QueuedCells.Length; cell++)
        {
            _source.Glyphs.Emit(_dots.Add, 57 + selection.QueuedCells[cell], 42 + 32 * cell, 74, 0x1000);
            if (cell > 0)
                _source.Glyphs.Emit(_dots.Add, 10, 26 + 32 * cell, 74, 0x1000);
        }
        // The gauge runs 4 pixels per point from x 128: budget 12 puts the split at 176, shaded
        // from 128 to 176 and flat from 176 to 240.
        var split = 128 + 4 * budget;
        _dots.Add(MenuPacket.ShadedQuad([(128, 52), (split, 52), (128, 60), (split, 60)], [255, 255, 0, 0], false));
        _dots.Add(MenuPacket.FlatQuad([(split, 52), (240, 52), (split, 60), (240, 60)], 0, false));
        _dotsShown = true;
    }

    /// <summary>
    /// Looks up one entry of a System bank; Render treats a null result as empty.
    /// </summary>
    private byte[]? System(int bank, int entry) =>
        BattleInterfaceSource.Entry(_source.System[bank], entry, _source.Font.Lead);

    /// <summary>
    /// Strip width is (n | 1) + 3 words, and the last argument is (n | 1) × 4: n 27 gives 30 and
    /// 108, n 57 gives 60 and 228. The result, masked to a byte, is the text width used by Line.
    /// </summary>
    private int Render(byte[]? text, Span<ushort> strip, int n, int plane)
    {
        if (text is null)
            return 0;
        return LabelRaster.Render(_source.Font, text, _source.Disc, strip, (n | 1) + 3, plane, (n | 1) * 4) & 0xFF;
    }

    /// <summary>
    /// Writes a little-endian halfword, keeping only the low 16 bits of the value.
    /// </summary>
    private void Half(int at, int value) =>
        BinaryPrimitives.WriteInt16LittleEndian(Block.AsSpan(at), (short)value);

    /// <summary>
    /// The second copy sits 40 bytes after the first: Slot(320, 1) is 360.
    /// </summary>
    private int Slot(int prim, int buffer) => prim + 40 * buffer;

    /// <summary>
    /// Sets both copies of a pair. Byte 3 holds 9, the word count that Packet reads; bytes 4 to 6
    /// are colour 128; byte 7 is 45. The strip number picks the texture page origin, and the plane
    /// picks the CLUT.
    /// </summary>
    private void Prepare(int prim, int plane, int strip)
    {
        for (var at = prim; at < prim + 2 * 40; at += 40)
        {
            Block[at + 3] = 9;
            Block[at + 7] = Rows * 3 + 6;
            Block[at + 4] = Block[at + 5] = Block[at + 6] = 128;
            var (tpw, tph) = strip switch
            {
                0 => (NameStripX, 0),
                1 => (NameStripX, StripY),
                2 => (DigitStripX, StripY),
                3 => (DigitStripX, 0),
                _ => throw new ArgumentOutOfRangeException(nameof(strip)),
            };
            Half(at + 22, MenuPacket.Page(0, 0, tpw, tph));
            Half(at + 14, plane != 0 ? BattleHudLabels.OddClut : BattleHudLabels.EvenClut);
        }
    }

    /// <summary>
    /// A single text row: height Rows, width masked to a byte.
    /// </summary>
    private void Line(int at, int x, int y, int u, int v, int width) => Quad(at, x, y, u, v, width & 0xFF, Rows);

    /// <summary>
    /// Writes the four corners in the order top-left, top-right, bottom-left, bottom-right:
    /// positions as halves at 8, 16, 24 and 32, texture coordinates as bytes at 12, 20, 28 and 36,
    /// so u and v wrap past 255; CLUT and page are left as they were.
    /// </summary>
    private void Quad(int at, int x, int y, int u, int v, int width, int height)
    {
        Half(at + 8, x); Half(at + 10, y);
        Half(at + 16, x + width); Half(at + 18, y);
        Half(at + 24, x); Half(at + 26, y + height);
        Half(at + 32, x + width); Half(at + 34, y + height);
        Block[at + 12] = (byte)u; Block[at + 13] = (byte)v;
        Block[at + 20] = (byte)(u + width); Block[at + 21] = (byte)v;
        Block[at + 28] = (byte)u; Block[at + 29] = (byte)(v + height);
        Block[at + 36] = (byte)(u + width); Block[at + 37] = (byte)(v + height);
    }

    /// <summary>
    /// Copies bytes 4 to 39 of a primitive as nine words; the first four bytes are not part of the
    /// packet.
    /// </summary>
    private MenuPacket Packet(int at)
    {
        var words = new uint[9];
        for (var word = 0; word < 9; word++)
            words[word] = BinaryPrimitives.ReadUInt32LittleEndian(Block.AsSpan(at + 4 + 4 * word));
        return new MenuPacket(words);
    }

    private bool Flag(int offset) => Block[offset] != 0;

    /// <summary>
    /// Rebuilding a window replaces its earlier packets.
    /// </summary>
    public void Window(int window, int x, int y, int width, int height, int hudMode)
    {
        Check(window);
        _windows[window] = _frame.Build(x, y, width, height, hudMode);
        _windowShown[window] = true;
    }

    public void Close(int window)
    {
        Check(window);
        _windowShown[window] = false;
    }

    private static void Check(int window)
    {
        // The unsigned cast also rejects negative numbers.
        if ((uint)window >= Windows)
            throw new ArgumentOutOfRangeException(nameof(window), $"Window {window} is not one of the lists' (0..{Windows - 1}).");
    }

    /// <summary>
    /// Keeps the block and the piece lists, so Reshow can bring back the same state; with Kind 0,
    /// Link draws nothing.
    /// </summary>
    public void Hide(int windows = 2)
    {
        _dotsShown = _barShown = _cursorShown = false;
        for (var window = 0; window < windows; window++)
            _windowShown[window] = false;
        Kind = 0;
    }

    /// <summary>
    /// Sets all three piece flags, so a piece list that was never filled simply links nothing.
    /// </summary>
    public void Reshow(int windows, int kind)
    {
        _dotsShown = _barShown = _cursorShown = true;
        for (var window = 0; window < windows; window++)
            _windowShown[window] = true;
        Kind = kind;
    }

    public byte[] Block { get; } = new byte[BlockSize];

    /// <summary>
    /// Must run before the list methods, because Quad and Line set only coordinates; the header,
    /// page and most CLUTs come from here. Pairs 720 and 880 start on the odd plane.
    /// </summary>
    public void Allocate()
    {
        Array.Clear(Block);
        List<(int At, int Kind, int Strip)> list =
        [
            (0, 0, 1),
            (80, 0, 1),
            (160, 0, 2),
            (240, 0, 2),
            (320, 0, 1),
            (400, 0, 2),
            (480, 0, 2),
            (560, 0, 2),
            (640, 0, 3),
            (720, 1, 3),
            (800, 0, 2),
            (880, 1, 2),
            (DigitStripX, 0, 2),
            (1040, 0, 2),
            (1120, 0, 2),
            (1200, 0, 2),
            (1280, 0, 2),
            (1360, 0, 2),
        ];
        foreach (var (at, kind, strip) in list)
            Prepare(at, kind, strip);
    }

    /// <summary>Stamps the eleven pairs of Labels and the ten digit glyphs into video memory.</summary>
    public void Labels()
    {
        // Each row renders entry 10 + row on plane 0 and entry 21 + row on plane 1 into one
        // 30-word buffer; pair p in the table holds width, plane, u 120 and v, so row 2 gives
        // pairs 2 and 13 at v 39.
        var one = new ushort[390];
        for (var row = 0; row < 11; row++)
        {
            Array.Clear(one);
            var widthA = Render(System(LabelsBank, 10 + row), one, 27, 0);
            var widthB = Render(System(LabelsBank, 21 + row), one, 27, 1);
            _labels[4 * row] = (byte)widthA;
            _labels[4 * row + 1] = 0;
            _labels[4 * row + 2] = 120;
            _labels[4 * row + 3] = (byte)(Rows * (row + 1));
            _labels[4 * (11 + row)] = (byte)widthB;
            _labels[4 * (11 + row) + 1] = 1;
            _labels[4 * (11 + row) + 2] = 120;
            _labels[4 * (11 + row) + 3] = (byte)(Rows * (row + 1));
            _source.Vram.Write(LabelStripX, StripY + Rows * (row + 1), 30, Rows, one);
        }
        // Digits go 2 words (8 texels) apart, and later ones overlap the right side of earlier
        // ones, so Points reads 8-texel cells at u 120 + 8 × digit.
        for (var digit = 0; digit < 10; digit++)
            _source.Vram.Write(LabelStripX + 2 * digit, StripY, 6, Rows, _digits[digit].AsSpan(0, Rows * 6));
    }

    /// <summary>
    /// Tiles glyph 101 every 8 pixels from y for the given steps, then caps the top with glyph 100
    /// and the bottom with its mirrored copy.
    /// </summary>
    public void Bar(int x, int top, int bottom, int y, int steps)
    {
        _bar.Clear();
        for (var step = 0; step < steps; step++)
            _source.Glyphs.Emit(_bar.Add, 101, (short)x, (short)(y + 8 * step));
        _source.Glyphs.Emit(_bar.Add, 100, (short)x, (short)top);
        _source.Glyphs.EmitMirrored(_bar.Add, 100, (short)x, (short)bottom, 0x1000, false, true);
        _barShown = true;
    }

    /// <summary>Two digits at x, x+2: the tens when nonzero, the units when present.</summary>
    private void WriteTwoDigits(int x, int row, int value, bool present, ReadOnlySpan<ushort> none)
    {
        // The value must be below 100: 42 gives 4 and 2, 7 gives a blank and 7, and with present
        // false the units stay blank while a nonzero tens digit is still drawn.
        _source.Vram.Write(x + 0, row, 6, Rows, value / 10 != 0 ? _digits[value / 10].AsSpan(0, Rows * 6) : none);
        _source.Vram.Write(x + 2, row, 6, Rows, present ? _digits[value % 10].AsSpan(0, Rows * 6) : none);
    }

    public void Strips(ReadOnlySpan<int> items, ReadOnlySpan<int> counts)
    {
        if (items.Length != Places || counts.Length != Places)
            throw new ArgumentException("The battle's Item list has 48 places (800d2ce0, 800d2cb0).");
        var blank = new ushort[780];
        // Clears the description strip so no text from an earlier selection remains.
        _source.Vram.Write(DigitStripX, 0, 60, Rows, blank);
        var glyphs = blank.AsSpan(0, 78);
        var nameGlyphs = new ushort[390];
        // Image i carries Item i on plane 0 and Item i + 16 on plane 1, 13 pixels per strip row:
        // image 5 is column 1 at StripY + 26.
        for (var image = 0; image < 32; image++)
        {
            Array.Clear(nameGlyphs);
            if (items[image] != 0)
                Render(System(ItemNamesBank, items[image]), nameGlyphs, 27, 0);
            if (items[image + 16] != 0)
                Render(System(ItemNamesBank, items[image + 16]), nameGlyphs, 27, 1);
            var column = image & 1;
            var row = StripY + Rows * (image >> 1);
            _source.Vram.Write(NameStripX + 30 * column, row, 30, Rows, nameGlyphs);
            var x = DigitStripX + 16 * column;
            // The unsigned cast rejects negative counts as well.
            if ((uint)counts[image] > 99 || (uint)counts[image + 16] > 99)
                throw new InvalidDataException("An Item count above 99 has no digits in the battle list.");
            WriteTwoDigits(x, row, counts[image], items[image] != 0, glyphs);
            // Digits of the plane-1 Item go 4 words right, which Selected reads at u + 16.
            WriteTwoDigits(x + 2 * 2, row, counts[image + 16], items[image + 16] != 0, glyphs);
        }
    }

    /// <summary>
    /// Only sets the shown flag and Kind; the row quads and their buffer byte come from the last
    /// Scroll.
    /// </summary>
    public void Show()
    {
        Block[1641] = 1;
        Kind = 2;
    }

    public void Select(int cursor, int scroll, ReadOnlySpan<int> items, bool other = false)
    {
        // Two places per row: scroll 3 with cursor 1 gives place 7.
        var place = 2 * (scroll & 0xFF) + (cursor & 0xFF);
        var item = items[place];
        // Cleared first so that an empty place or other leaves no stale description or target
        // labels linked.
        Block[1645] = 0;
        Selected(place);
        if (item != 0 && !other)
        {
            Description(item);
            Targets(item);
            Block[1645] = 1;
        }
        Block[1642] = (byte)_buffer();
        Block[1643] = 1;
    }

    /// <summary>The highlight and its frame over the selected place.</summary>
    private void Selected(int place)
    {
        var buffer = _buffer();
        var at = Slot(320, buffer);
        var v = 0;
        // Places from 17 up map to plane 1 of image place − 16, matching Strips; place 16 stays on
        // plane 0. Place 19 becomes 3: column 1, v 13, name u 120, digit u 80, odd CLUT.
        if (place >= 17)
        {
            place -= 16;
            v = 16;
            Half(at + 14, BattleHudLabels.OddClut);
        }
        else
        {
            Half(at + 14, BattleHudLabels.EvenClut);
        }
        var column = place & 1;
        var row = (Rows * (place >> 1)) & 0xFF;
        Line(at, 2 * 12, 51, (120 * column) & 0xF8, row, 2 * 0x30);
        // The digit highlight uses u 64 for column 1 plus 16 for the second plane; the 0xD0 mask
        // keeps just those bits.
        Line(Slot(400, buffer), 2 * 66, 51, (column << 6 | v) & 0xD0, row, 16);
    }

    private void Description(int item)
    {
        var glyphs = new ushort[780];
        // Only the first plane is used, and the returned width sizes the line quad.
        var nameWidth = Render(BattleInterfaceSource.Entry(_descriptions, item, _source.Font.Lead), glyphs, 57, 0);
        _source.Vram.Write(DigitStripX, 0, 60, Rows, glyphs);
        // Pair 640 was prepared on the page at DigitStripX, 0, where this text was just written.
        Line(Slot(640, _buffer()), 48, 66, 0, 0, nameWidth);
    }

    /// <summary>The Item's target and range labels.</summary>
    private void Targets(int item)
    {
        var word = _descriptors[item];
        // Bit 0x4000 is tested first, so a word with both bits picks pair 9.
        var sliders = (word & 0x4000) != 0 ? 9 : (word & 0x1000) != 0 ? 7 : 8;
        // Range 0 to 2 picks pairs 12, 13 and 21; any other range throws here, while the Technique
        // and option selections fall back to 12.
        var icon = (word & 0xF) switch { 0 => 12, 1 => Rows, 2 => 21, _ => throw new InvalidDataException($"Item {item}'s range {(word & 0xF)} has no label (800904a0 reads an unset register).") };
        var buffer = _buffer();
        foreach (var (at, pair, x) in new[] { (800, sliders, 168), (880, icon, 208) })
        {
            Line(Slot(at, buffer), x, 51, _labels[4 * pair + 2], _labels[4 * pair + 3], _labels[4 * pair]);
            Half(Slot(at, buffer) + 14, _labels[4 * pair + 1] != 0 ? BattleHudLabels.OddClut : BattleHudLabels.EvenClut);
        }
    }

    public void Dots(int y)
    {
        _dots.Clear();
        // Nine glyph-102 dots at x 32, spaced 8 pixels from 100 + y.
        for (var line = 0; line < 9; line++)
            _source.Glyphs.Emit(_dots.Add, 102, 32, (short)(104 + 8 * line + y - 4), 0x1000);
        _dotsShown = true;
    }

    public void Scroll(int v)
    {
        var buffer = _buffer();
        var at = Slot(0, buffer);
        var clut = BattleHudLabels.EvenClut;
        var page = 0;
        // 104 is eight 13-pixel rows: v 117 shows rows from 13 on plane 1, with the digit quads
        // moved to u 16 and 80.
        if (v >= 104) { v -= 104; clut = BattleHudLabels.OddClut; page = 16; }
        Half(at + 14, clut);
        Half(Slot(80, buffer) + 14, clut);
        v &= 0xFF;
        Quad(at, 2 * 24, 96, 0, v, 96, 104);
        Quad(Slot(80, buffer), 180, 96, 120, v, 96, 104);
        Quad(Slot(160, buffer), 152, 96, page, v, 16, 104);
        Quad(Slot(240, buffer), 284, 96, page | 64, v, 16, 104);
        Block[1640] = (byte)buffer;
    }

    public void Cursor(int x, int y, int pointer)
    {
        // Pointer 0 to 4 selects glyphs 224 to 228.
        if ((uint)pointer > 4)
            throw new ArgumentOutOfRangeException(nameof(pointer), "The list cursor's pointer runs 4..0.");
        _cursor.Clear();
        _source.Glyphs.Emit(_cursor.Add, 224 + pointer, (short)x, (short)y);
        _cursorShown = true;
    }

    /// <summary>
    /// Records are 40 bytes, starting at record 21 when mounted and 22 otherwise: unmounted index 3
    /// is byte 1000. The cost is the byte at +19.
    /// </summary>
    private int TechniqueEntry(int index) => 40 * (index + (_techniques.Mounted ? 21 : ItemNamesBank));

    /// <summary>
    /// An index past 15 counts as not learned.
    /// </summary>
    private bool Learned(int index) =>
        (uint)index < 16 && (_techniques.Learned & _masks[index]) != 0;

    /// <summary>The learned Techniques' names and costs, then the points.</summary>
    public void Techniques(in BattleHudTechniques techniques)
    {
        // Techniques use 16-pixel strip rows, unlike the Item strips' 13.
        _techniques = techniques;
        var blank = new ushort[780];
        _source.Vram.Write(DigitStripX, 0, 60, Rows, blank);
        var names = new ushort[390];
        var glyphs = blank.AsSpan(0, 78);
        for (var index = 0; index < 16; index++)
        {
            var learned = Learned(index);
            var cost = learned ? techniques.Records[TechniqueEntry(index) + 19] : 0;
            var column = index & 1;
            var row = StripY + 16 * (index >> 1);
            Array.Clear(names);
            _source.Vram.Write(NameStripX + 30 * column, row, 27, 16, blank.AsSpan(0, 432));
            if (learned)
            {
                // Mounted names come from bank 48 by gear × 16 + index, others from bank 20 by
                // loadout × 16 + index; an unlearned place keeps its blank cell.
                Render(techniques.Mounted ? System(Places, techniques.Gear * 16 + index) : System(20, techniques.Loadout * 16 + index), names, 27, 0);
                _source.Vram.Write(NameStripX + 30 * column, row + 2, 30, Rows, names);
            }
            if (column == 0)
                _source.Vram.Write(DigitStripX, row, 27, 16, blank.AsSpan(0, 432));
            var x = DigitStripX + 16 * column;
            WriteTwoDigits(x + 0, row + 2, cost, learned, glyphs);
        }
        Points();
    }

    private void Points()
    {
        // Picks digit cells in the Labels stamp: digit 3 gives u 144.
        int Texel(int digit) => ((digit * 8) + 120) & 0xF8;
        var buffer = _buffer();
        // The fourth tuple value is the screen y: pair 6 goes at slot 960, x 168, y 166, and pair
        // 5 at slot 1040, x 236, y 198.
        foreach (var (prim, pair, x, v) in new[] { (DigitStripX, 6, 2 * 84, 166), (1040, 5, 236, 198) })
        {
            Line(Slot(prim, buffer), x, v, _labels[4 * pair + 2], _labels[4 * pair + 3], _labels[4 * pair]);
            Half(Slot(prim, buffer) + 14, _labels[4 * pair + 1] != 0 ? BattleHudLabels.OddClut : BattleHudLabels.EvenClut);
        }
        var current = (ushort)_techniques.Ep;
        var maximum = (ushort)_techniques.MaxEp;
        // Tens digits are drawn only when nonzero, at x 260 for the current points and x 284 for
        // the maximum.
        if (current / 10 != 0)
            Line(Slot(1120, buffer), 260, 198, Texel(current / 10), 0, 8);
        Line(Slot(1200, buffer), 268, 198, Texel(current % 10), 0, 8);
        if (maximum / 10 != 0)
            Line(Slot(1280, buffer), 284, 198, Texel(maximum / 10), 0, 8);
        Line(Slot(1360, buffer), 292, 198, Texel(maximum % 10), 0, 8);
        var stars = new List<MenuPacket>(1);
        // The star glyph is emitted into a scratch list and must come back as exactly one
        // nine-word packet, so its words can be stored in slot 1440 and read back by Packet.
        _source.Glyphs.Emit(stars.Add, 113, 2 * 140, 209);
        if (stars.Count != 1 || stars[0].Words.Length != 9)
            throw new InvalidDataException("Glyph 71h is not one POLY_FT4 (80076a10 into +5a0h).");
        for (var word = 0; word < 9; word++)
            BinaryPrimitives.WriteUInt32LittleEndian(Block.AsSpan(Slot(1440, buffer) + 4 + 4 * word), stars[0].Words[word]);
        // LinkTechniques reads the points quads from this buffer index.
        Block[1644] = (byte)buffer;
    }

    public void ShowTechniques()
    {
        // Offsets 334 and 374 are the CLUT halves of both highlight copies (320 and 360 plus 14),
        // reset to the even plane that Selected may have switched.
        Half(334, BattleHudLabels.EvenClut);
        Half(374, BattleHudLabels.EvenClut);
        Block[1641] = 1;
        Kind = 1;
    }

    /// <summary>The selected Technique's highlight, its target and range labels and its two
    /// description lines in the lower window; a place with no learned Technique clears the
    /// selection.</summary>
    public void SelectTechnique(int cursor, int scroll)
    {
        // Each scroll step is one row of two places, so scroll 2 with cursor 3 gives place 7.
        var index = 2 * (scroll & 0xFF) + (cursor & 0xFF);
        if (!Learned(index))
        {
            Block[1643] = 0;
            return;
        }
        var buffer = _buffer();
        var at = Slot(320, buffer);
        Half(at + 14, BattleHudLabels.EvenClut);
        // The highlight covers the place's name: its column's strip, its 16-pixel row on screen
        // and in the strip.
        var column = index & 1;
        // The screen row follows the cursor, and the strip row follows the place: cursor 3 with
        // scroll 2 is index 7, at x 184, y 68, u 120, v 48.
        Quad(at, column == 0 ? 2 * 26 : 184, 52 + 16 * ((cursor & 0xFF) >> 1), 120 * column & 0xF8,
            16 * (index >> 1) & 0xFF, 96, 16);
        var word = BinaryPrimitives.ReadUInt16LittleEndian(_techniques.Records.AsSpan(TechniqueEntry(index)));
        var sliders = (word & 0x4000) != 0 ? 9 : (word & 0x1000) != 0 ? 7 : 8;
        // As for the options, an unknown range falls back to entry 12.
        var icon = (word & 0xF) switch { 1 => Rows, 2 => 21, _ => 12 };
        foreach (var (prim, pair, x) in new[] { (800, sliders, 36), (880, icon, 72) })
        {
            Line(Slot(prim, buffer), x, 83 * 2, _labels[4 * pair + 2], _labels[4 * pair + 3], _labels[4 * pair]);
            Half(Slot(prim, buffer) + 14, _labels[4 * pair + 1] != 0 ? BattleHudLabels.OddClut : BattleHudLabels.EvenClut);
        }
        // Two description lines per Technique, keyed like its name: by gear when mounted, else by
        // loadout, 16 Techniques per set.
        var entry = ((_techniques.Mounted ? _techniques.Gear : _techniques.Loadout) * 16 + index) * 2 & 0xFFFF;
        var glyphs = new ushort[780];
        // Both lines share one buffer on planes 0 and 1; pair 720 was prepared on the odd plane,
        // so it shows the second line.
        var width = Render(BattleInterfaceSource.Entry(_techniques.Lines, entry, _source.Font.Lead), glyphs, 57, 0);
        var secondWidth = Render(BattleInterfaceSource.Entry(_techniques.Lines, entry | 1, _source.Font.Lead), glyphs, 57, 1);
        _source.Vram.Write(DigitStripX, 0, 60, Rows, glyphs);
        Line(Slot(640, buffer), 2 * 68, 91 * 2, 0, 0, width);
        Line(Slot(720, buffer), 2 * 68, 198, 0, 0, secondWidth);
        // The highlight has no frame parts, so Link takes only the highlight and these four.
        Block[1646] = 0;
        Block[1642] = (byte)buffer;
        Block[1643] = 1;
    }

    public void TechniqueDots(int y)
    {
        _dots.Clear();
        for (var line = 0; line < 8; line++)
            _source.Glyphs.Emit(_dots.Add, 102, 32, (short)(56 + 8 * line + y), 0x1000);
        _dotsShown = true;
    }

    public void TechniqueRows(int v)
    {
        var buffer = _buffer();
        var at = Slot(0, buffer);
        v &= 0xFF;
        Half(at + 14, BattleHudLabels.EvenClut);
        Half(Slot(80, buffer) + 14, BattleHudLabels.EvenClut);
        // Each quad is 96 texels high, six 16-pixel Technique rows, starting at strip row v.
        Quad(at, 2 * 26, 52, 0, v, 96, 96);
        Quad(Slot(80, buffer), 184, 52, 120, v, 96, 96);
        Quad(Slot(160, buffer), 156, 52, 0, v, 16, 96);
        Quad(Slot(240, buffer), 288, 52, 64, v, 16, 96);
        Block[1640] = (byte)buffer;
    }

    /// <summary>
    /// Listed only when the index is below 4, its learned mask bit is set and its disable bit is
    /// clear.
    /// </summary>
    public bool OptionListed(int option) =>
        (uint)option < 4 && (_options.Learned & _masks[option]) != 0
        && (_options.Disabled & _optionFlags[option]) == 0;

    /// <summary>The options list: each listed option's name and its points in four digits.</summary>
    public void Options(in BattleHudOptions options)
    {
        _options = options;
        var blank = new ushort[780];
        _source.Vram.Write(DigitStripX, 0, 60, Rows, blank);
        var gp = new ushort[390];
        var glyphs = blank.AsSpan(0, 78);
        for (var option = 0; option < 4; option++)
        {
            var listed = OptionListed(option);
            var y = StripY + 16 * option;
            // Points are the halfword at byte 36 of record 37 + option.
            var points = !listed ? 0 : BinaryPrimitives.ReadUInt16LittleEndian(options.Records.AsSpan(40 * (37 + option) + 36));
            Array.Clear(gp);
            _source.Vram.Write(NameStripX, y, 27, 16, blank.AsSpan(0, 432));
            if (listed)
            {
                // Names come from bank 52 by gear × 4 + option.
                Render(System(52, options.Gear * 4 + option), gp, 27, 0);
                _source.Vram.Write(NameStripX, y + 2, 30, Rows, gp);
            }
            _source.Vram.Write(DigitStripX, y, 27, 16, blank.AsSpan(0, 432));
            var started = false;
            // Thousands, hundreds and tens, with leading zeros blank: 1205 draws 1, 2, 0 and then
            // units 5, while 47 draws two blanks, 4 and 7.
            for (int place = 0, value = 1000; place < 3; place++, value /= 10)
            {
                var digit = points / value;
                if ((digit & 0xFF) != 0 || started)
                {
                    _source.Vram.Write(DigitStripX + 2 * place, y + 2, 6, Rows, _digits[digit & 0xFF].AsSpan(0, 78));
                    started = true;
                    points = (ushort)(points - (digit & 0xFF) * value);
                }
                else
                {
                    _source.Vram.Write(DigitStripX + 2 * place, y + 2, 6, Rows, glyphs);
                }
            }
            // Units go at 966, six words into the digit cell; an unlisted option shows a blank.
            _source.Vram.Write(966, y + 2, 6, Rows, listed ? _digits[points % 10].AsSpan(0, 78) : glyphs);
        }
        var buffer = _buffer();
        var at = Slot(0, buffer);
        Half(at + 14, BattleHudLabels.EvenClut);
        Quad(at, 148, 84, 0, 0, 96, 64);
        // The digit quad is 32 texels wide, four 8-texel digits.
        Quad(Slot(160, buffer), 252, 84, 0, 0, 32, 64);
        Block[1640] = (byte)buffer;
        Block[1641] = 1;
        Kind = 4;
    }

    /// <summary>The selected option's highlight, its target and range labels and its two description
    /// lines; an option that is not listed clears the selection.</summary>
    public void SelectOption(int cursor)
    {
        cursor &= 0xFF;
        if (!OptionListed(cursor))
        {
            Block[1643] = 0;
            return;
        }
        var buffer = _buffer();
        var at = Slot(320, buffer);
        // Options are 16-pixel strip rows, so cursor 2 reads v 32.
        Quad(at, 124, 82 * 2, 0, cursor << 4 & 0xFF, 96, 16);
        var word = BinaryPrimitives.ReadUInt16LittleEndian(_options.Records.AsSpan(40 * (37 + cursor)));
        var sliders = (word & 0x4000) != 0 ? 9 : (word & 0x1000) != 0 ? 7 : 8;
        var icon = (word & 0xF) switch { 1 => Rows, 2 => 21, _ => 12 };
        foreach (var (prim, pair, x) in new[] { (800, sliders, 36), (880, icon, 72) })
        {
            Line(Slot(prim, buffer), x, 83 * 2, _labels[4 * pair + 2], _labels[4 * pair + 3], _labels[4 * pair]);
            Half(Slot(prim, buffer) + 14, _labels[4 * pair + 1] != 0 ? BattleHudLabels.OddClut : BattleHudLabels.EvenClut);
        }
        // Two description lines per option, four options per gear.
        var entry = (_options.Gear * 4 + cursor) * 2 & 0xFFFF;
        var glyphs = new ushort[780];
        var width = Render(BattleInterfaceSource.Entry(_options.Lines, entry, _source.Font.Lead), glyphs, 57, 0);
        var secondWidth = Render(BattleInterfaceSource.Entry(_options.Lines, entry | 1, _source.Font.Lead), glyphs, 57, 1);
        _source.Vram.Write(DigitStripX, 0, 60, Rows, glyphs);
        Line(Slot(640, buffer), 2 * 68, 91 * 2, 0, 0, width);
        Line(Slot(720, buffer), 2 * 68, 198, 0, 0, secondWidth);
        Block[1642] = (byte)buffer;
        Block[1643] = 1;
    }

    /// <summary>The ammunition panel: two rows of names and three-digit counts, and its window.</summary>
    public void Ammunition(int first, int firstCount, int third, int thirdCount, int hudMode)
    {
        var blank = new ushort[780];
        var glyphs = blank.AsSpan(0, 78);
        var names = new ushort[390];
        // Names and counts are cut to a byte, so a count runs 0 to 255 and needs three digits.
        Span<int> entries = [first & 0xFF, third & 0xFF];
        Span<int> counts = [firstCount & 0xFF, thirdCount & 0xFF];
        for (var row = 0; row < 2; row++)
        {
            var y = StripY + 16 * row;
            Array.Clear(names);
            _source.Vram.Write(NameStripX, y, 27, 16, blank.AsSpan(0, 432));
            if (entries[row] != 0)
            {
                Render(System(23, entries[row]), names, 27, 0);
                _source.Vram.Write(NameStripX, y + 2, 30, Rows, names);
            }
            _source.Vram.Write(DigitStripX, y, 27, 16, blank.AsSpan(0, 432));
            var count = counts[row];
            var started = false;
            // Hundreds and tens with leading blanks: 120 draws 1, 2 and units 0, while 5 draws two
            // blanks and 5.
            for (int place = 0, value = 100; place < 2; place++, value /= 10)
            {
                var digit = count / value & 0xFF;
                if (digit != 0 || started)
                {
                    _source.Vram.Write(DigitStripX + 2 * place, y + 2, 6, Rows, _digits[digit].AsSpan(0, 78));
                    started = true;
                    count = (ushort)(count - digit * value);
                }
                else
                {
                    _source.Vram.Write(DigitStripX + 2 * place, y + 2, 6, Rows, glyphs);
                }
            }
            // Units go at 964, four words into the digit cell; an empty row shows a blank.
            _source.Vram.Write(964, y + 2, 6, Rows, entries[row] != 0 ? _digits[count % 10].AsSpan(0, 78) : glyphs);
        }
        var base300 = _buffer();
        Half(Slot(0, base300) + 14, BattleHudLabels.EvenClut);
        Quad(Slot(0, base300), 160, 172, 0, 0, 96, 32);
        Quad(Slot(160, base300), 260, 172, 0, 0, 24, 32);
        Block[1640] = (byte)base300;
        Block[1641] = 1;
        // Window 0 frames the panel; HideAmmunition hides it.
        Window(0, 152, 168, 140, 40, hudMode);
    }

    public void ShowAmmunition()
    {
        Kind = 5;
        // HideAmmunition reads this flag to decide whether to close window 0.
        AmmunitionShown = true;
    }

    /// <summary>Whether the ammunition panel is shown.</summary>
    public bool AmmunitionShown { get; private set; }

    public void HideAmmunition(bool close)
    {
        Kind = 0;
        // Window 0 is hidden even when close is false; close only also clears the shown flag.
        _windowShown[0] = false;
        if (close && AmmunitionShown)
        {
            Close(0);
            AmmunitionShown = false;
        }
    }

    /// <summary>
    /// Adds dots, then cursor, then bar, each only while its shown flag is set.
    /// </summary>
    public void LinkPieces(MenuOrderTable table, int entry)
    {
        if (_dotsShown)
            foreach (var packet in _dots)
                table.Add(entry, packet);
        if (_cursorShown)
            foreach (var packet in _cursor)
                table.Add(entry, packet);
        if (_barShown)
            foreach (var packet in _bar)
                table.Add(entry, packet);
    }

    public void Link(MenuOrderTable table, int entry)
    {
        // Kind 3 and 5 need only the row quads; Kind 2 continues below as the Item list.
        if (Kind == 0)
            return;
        if (Kind == 1) { LinkTechniques(table, entry); return; }
        if (Kind == 4) { LinkOptions(table, entry); return; }
        if (Kind == 5) { LinkRows(table, entry); return; }
        if (Kind == 3) { LinkRows(table, entry); return; }
        if (Kind != 2)
            throw new InvalidOperationException($"List kind {Kind} (work2 + b7h) is not drawn by this port.");
        // Row quads are linked only after Show or Combo has set the shown flag.
        if (Flag(1641))
            foreach (var at in new[] { 0, 80, 160, 240 })
                table.Add(entry, Packet(Slot(at, Block[1640])));
        if (!Flag(1643))
            return;
        var buffer = Block[1642];
        table.Add(entry, Packet(Slot(320, buffer)));
        table.Add(entry, Packet(Slot(400, buffer)));
        // Targets and description were set only when Select found a nonzero Item.
        if (!Flag(1645))
            return;
        foreach (var at in new[] { 800, 880, 640, 720 })
            table.Add(entry, Packet(Slot(at, buffer)));
    }

    /// <summary>
    /// A window is linked only when it is both built and shown.
    /// </summary>
    public void LinkWindows(MenuOrderTable table, int entry)
    {
        for (var window = 0; window < Windows; window++)
            if (_windowShown[window] && _windows[window] is { } packets)
                foreach (var packet in packets)
                    table.Add(entry, packet);
    }

    private void LinkRows(MenuOrderTable table, int entry)
    {
        if (!Flag(1641))
            return;
        foreach (var at in new[] { 0, 80, 160, 240 })
            table.Add(entry, Packet(Slot(at, Block[1640])));
    }

    private void LinkTechniques(MenuOrderTable table, int entry)
    {
        if (!Flag(1641))
            return;
        foreach (var at in new[] { 0, 80, 160, 240 })
            table.Add(entry, Packet(Slot(at, Block[1640])));
        // All the points quads, including the star at 1440, use the buffer stored by Points.
        foreach (var at in new[] { 1040, 1120, 1200, 1280, 1360, 1440 })
            table.Add(entry, Packet(Slot(at, Block[1644])));
        if (!Flag(1643))
            return;
        if (Flag(1646))
            table.Add(entry, Packet(Slot(960, Block[1644])));
        var buffer = Block[1642];
        table.Add(entry, Packet(Slot(320, buffer)));
        // Byte 1646 acts as a part count: part p is Slot(400 + 80p, buffer).
        for (var part = 0; part < Block[1646]; part++)
            table.Add(entry, Packet(400 + 40 * (buffer + 2 * part)));
        foreach (var at in new[] { 640, 720, 800, 880 })
            table.Add(entry, Packet(Slot(at, buffer)));
    }

    private void LinkOptions(MenuOrderTable table, int entry)
    {
        if (Flag(1641))
            foreach (var at in new[] { 0, 80, 160, 240 })
                table.Add(entry, Packet(Slot(at, Block[1640])));
        if (!Flag(1643))
            return;
        // 2 × 480 is slot 960, the points label pair.
        if (Flag(1646))
            table.Add(entry, Packet(Slot(2 * 480, Block[1644])));
        var buffer = Block[1642];
        // Option selections add no pair 400, only the highlight and the four detail quads.
        foreach (var at in new[] { 320, 640, 720, 800, 880 })
            table.Add(entry, Packet(Slot(at, buffer)));
    }
}
