namespace Bramezo.Menu;

/// <summary>The two markers beside the main list's selected entry.</summary>
public static class MenuMarkers
{
    public static void Draw(MenuProgram program, int index, int listed, Action<MenuPacket> add)
    {
        // A one-entry list gets no markers; any other count, zero included, draws both.
        if (listed == 1) return;
        // Draws glyphs 356 and 357: X is read from 0x801EA164 plus four bytes per glyph, Y from
        // 0x801EA16C plus four bytes per index.
        for (int glyph = 0; glyph < 2; glyph++)
            program.Glyphs.Emit(add, 356 + glyph, program.Word((uint)(-2145476252 + glyph * 4)),
                program.Word((uint)(-2145476244 + index * 4)), 4096);
    }
}

/// <summary>The main list's arcs and the options lists' rows.</summary>
public static class MenuArcs
{
    /// <summary>The arcs faded to level 32.</summary>
    public static void Dimmed(MenuProgram program, int cursor, Action<MenuPacket> add)
    {
        // Seven arcs from the table at 0x801EA19C, each packet faded to 32 before it reaches add.
        MenuMainScreen.Arc(program, cursor, packet => add(Faded(packet, 32)), 7, 0x801EA19C);
    }

    /// <summary>A packet at full level, without the flag that <see cref="Faded"/> sets.</summary>
    public static MenuPacket Undimmed(MenuPacket packet)
    {
        uint[] words = (uint[])Faded(packet, 128).Words.Clone();
        // Faded at 128 gives grey 0x808080; clearing bits 24 and 25 drops the flag it set, while
        // the bit it set in words[4] stays.
        words[0] &= 0xFCFF_FFFF;
        return new MenuPacket(words);
    }

    /// <summary>A packet with its colour set to a grey level.</summary>
    public static MenuPacket Faded(MenuPacket packet, int level = 32)
    {
        uint[] words = (uint[])packet.Words.Clone();
        // Keeps the top six bits, sets bit 25 and copies level into all three colour bytes, so 32
        // gives 0x202020. Level must stay within 0 to 255 or it spills into bit 24 and up.
        words[0] = words[0] & 0xFC00_0000 | 0x0200_0000 | (uint)(level * 0x1_0101);
        words[4] |= 0x0020_0000;
        return new MenuPacket(words);
    }

    /// <summary>An options list unfolding, one more item every four frames.</summary>
    public static void OptionsUnfold(MenuProgram program, uint row, int frame, Action<MenuPacket> add)
    {
        // Frame zero or less draws nothing.
        if (frame <= 0) return;
        // Items shown: frames 1 to 4 give 1, and 5 to 8 give 2. step is not capped here, so frames
        // past OptionFrames(count) read further rows.
        int step = (frame - 1) / 4 + 1;
        // An item's +4 glyph joins in the third and fourth of its frames: frame 2 draws none,
        // frame 3 draws one, frame 5 draws one.
        for (int pairs = (frame - 1) % 4 >= 2 ? step : step - 1, i = 0; i < pairs; i++)
            program.Glyphs.Emit(add, program.Word(row + (uint)(i * 8 + 4)), 160, 150, 4096);
        for (int i = 0; i < step; i++)
            program.Glyphs.Emit(add, program.Word(row + (uint)(i * 8)), 160, 150, 4096);
    }

    /// <summary>Unfolded frames: four per item, at most four items.</summary>
    public static int OptionFrames(int count) => 4 * Math.Min(count, 4);

    /// <summary>An options list at rest, the selected item lit.</summary>
    public static void Options(MenuProgram program, int variant, int mainCursor, int cursor, int count,
        Action<MenuPacket> add, uint table = 0x801EA1EC)
    {
        // Each list takes 32 bytes, which is four 8-byte items, so a count above four reads the
        // next list's rows.
        uint row = table + (uint)((variant + mainCursor) * 32);
        for (int i = 0; i < count; i++)
            program.Glyphs.Emit(add, program.Word(row + (uint)(i * 8 + 4)), 160, 150, 4096);
        // Adding 13 gives the lit glyph, as SettingsOrb also does.
        for (int i = 0; i < count; i++)
            program.Glyphs.Emit(add, program.Word(row + (uint)(i * 8)) + (i == cursor ? 13 : 0), 160, 150, 4096);
    }
}

/// <summary>The title screen: the entry orbs and labels, the Settings entry and the cursor.</summary>
public static partial class MenuTitleScreen
{
    /// <summary>The orb and label glyph table.</summary>
    public const uint ArcTable = 0x801EA1D4;
    /// <summary>The cursor position tables.</summary>
    public const uint CursorX = 0x801E9A00;
    /// <summary>
    /// CursorY sits 44 bytes, eleven words, past CursorX.
    /// </summary>
    public const uint CursorY = 0x801E9A2C;
    /// <summary>
    /// Entries counts the three entries before Settings; Settings lies past them and is drawn only
    /// when a MenuVram is given.
    /// </summary>
    public const int Entries = 3, Sound = 0, Continue = 1, NewGame = 2, Settings = 3;
    /// <summary>
    /// Letters only: Letter throws for anything outside A to Z and a to z, spaces included.
    /// </summary>
    public const string SettingsWord = "Settings";
    /// <summary>The height the title screen must fit.</summary>
    public const int FrameHeight = 224;

    public static void Draw(MenuProgram program, int cursor, MenuOrderTable table)
        => Draw(program, cursor, table, null);

    public static void Draw(MenuProgram program, int cursor, MenuOrderTable table, MenuVram? vram)
    {
        // The Settings cursor needs vram, which supplies its label and the raise.
        if (cursor is < 0 or > Settings || cursor == Settings && vram is null)
            throw new ArgumentOutOfRangeException(nameof(cursor));

        // The cursor, the arcs and the Settings parts all shift up by the same raise.
        int raise = vram is null ? 0 : Raise(program, vram);
        (int x, int y) = CursorPlace(program, cursor);
        MenuMainScreen.CursorAt(program, x, y - raise, table.AddElement);
        // Without vram, Arc gets no Settings callbacks and draws only the three entries.
        MenuMainScreen.Arc(program, cursor, table.AddElement, Entries, ArcTable, vram is null ? null
            : (@add => SettingsLabel(program, vram, @add, raise),
               (@add, selected) => SettingsOrb(program, @add, selected, raise)), raise);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>
    /// The literal equals ArcTable as an int; each entry is eight bytes, the orb glyph word
    /// followed by the label glyph word.
    /// </summary>
    private static int OrbGlyph(MenuProgram program, int entry)
        => program.Word((uint)(-2145476140 + entry * 8));
    private static int LabelGlyph(MenuProgram program, int entry)
        => program.Word((uint)(-2145476140 + entry * 8 + 4));
    /// <summary>The orb row's pitch from the first two orbs' glyphs.</summary>
    public static (int X, int Y) Step(MenuProgram program)
    {
        // Uses only each glyph's first piece; the result points from orb 1 back toward orb 0.
        GlyphPiece first = program.Glyphs[OrbGlyph(program, 0)][0], second = program.Glyphs[OrbGlyph(program, 1)][0];
        return (first.X - second.X, first.Y - second.Y);
    }

    /// <summary>Cursor anchors per entry; the Settings one continues the step from the first two.</summary>
    public static (int X, int Y) CursorPlace(MenuProgram program, int entry)
    {
        // These literals equal CursorX and CursorY as ints.
        int X(int e) => program.Word((uint)(-2145478144 + e * 4));
        int Y(int e) => program.Word((uint)(-2145478100 + e * 4));
        if (entry != Settings) return (X(entry), Y(entry));
        // Settings extends Sound by one more Sound-minus-Continue step: X values of 100 and 140
        // give 60.
        return (2 * X(Sound) - X(Continue), 2 * Y(Sound) - Y(Continue));
    }

    /// <summary>The Settings orb, one orb step beside the first orb, lit when selected.</summary>
    public static void SettingsOrb(MenuProgram program, Action<MenuPacket> add, bool selected, int raise = 0)
    {
        (int step, int stepY) = Step(program);
        program.Glyphs.Emit(add, OrbGlyph(program, 0) + (selected ? 13 : 0), 160 + step, 150 + stepY - raise, 4096);
    }

    /// <summary>How far the title screen rises so that its lowest parts fit the frame height.</summary>
    public static int Raise(MenuProgram program, MenuVram vram)
    {
        (_, int step) = Step(program);
        GlyphPiece orb = program.Glyphs[OrbGlyph(program, 0)][0];
        // Measured at raise zero, as is the label origin below, because the raise is what is being
        // worked out.
        int top = 150 + step + orb.Y + orb.Height;
        int label = SettingsLabelOrigin(program, 0).Y;
        foreach (char c in SettingsWord)
        {
            GlyphPiece letter = program.Glyphs[Letter(c)][0];
            top = Math.Max(top, label + letter.Y + letter.Height);
        }
        int cursorY = CursorPlace(program, Settings).Y;
        foreach (GlyphPiece piece in program.Glyphs[264])
            top = Math.Max(top, cursorY + piece.Y + piece.Height);
        // A lowest edge of 236 gives 12; anything that fits within 224 gives 0.
        return Math.Max(0, top - FrameHeight);
    }

    /// <summary>The menu alphabet's glyph of a letter.</summary>
    public static int Letter(char c) => c is >= 'A' and <= 'Z'
        ? 10 + c - 'A' : c is >= 'a' and <= 'z'
        ? 36 + c - 'a' : throw new ArgumentException(
        $"The menu alphabet has no glyph for '{c}'.", nameof(c));

    /// <summary>A title entry's hit rectangle from its own text or orb.</summary>
    public static (int X, int Y, int Width, int Height) EntryBounds(MenuProgram program,
        MenuVram vram, int entry)
    {
        int raise = Raise(program, vram);
        (int stepX, int stepY) = entry == Settings ? Step(program) : (0, 0);
        // Settings borrows orb 0's glyph, shifted by one step.
        GlyphPiece orb = program.Glyphs[OrbGlyph(program, entry == Settings ? 0 : entry)][0];
        // Left and top come from the orb alone; label pieces only push the right and bottom edges.
        int left = 160 + stepX + orb.X, top = 150 + stepY + orb.Y - raise;
        int right = left + orb.Width, bottom = top + orb.Height;
        if (entry == Settings)
        {
            (int labelX, int labelY) = SettingsLabelOrigin(program, raise);
            right = Math.Max(right, labelX + SettingsWidth(program, vram));
            // The Settings label is taken as 8 pixels tall.
            bottom = Math.Max(bottom, labelY + 8);
        }
        else foreach (GlyphPiece piece in (ReadOnlySpan<GlyphPiece>)program.Glyphs[LabelGlyph(program, entry)])
        {
            right = Math.Max(right, 160 + piece.X + piece.Width);
            bottom = Math.Max(bottom, 150 - raise + piece.Y + piece.Height);
        }
        return (left, top, right - left, bottom - top);
    }

    /// <summary>Each Settings letter's X, offset by its ink left bearing, and the whole
    /// string's width.</summary>
    public static int[] LetterPlaces(MenuProgram program, MenuVram vram, out int width)
    {
        var places = new int[SettingsWord.Length];
        int pen = 0;
        for (int i = 0; i < SettingsWord.Length; i++)
        {
            (int left, int right) = vram.Ink(program.Glyphs[Letter(SettingsWord[i])][0]);
            // Each letter's ink starts at pen, and pen then advances by the ink width plus 2.
            places[i] = pen - left;
            pen += right - left + 2;
        }
        // Ink widths of 5 and 6 make pen 7, then 15, so the width is 14.
        width = pen - 1;
        return places;
    }

    public static int SettingsWidth(MenuProgram program, MenuVram vram)
    {
        LetterPlaces(program, vram, out int width);
        return width;
    }

    /// <summary>The Settings label, one glyph per letter.</summary>
    public static void SettingsLabel(MenuProgram program, MenuVram vram, Action<MenuPacket> add, int raise = 0)
    {
        (int originX, int originY) = SettingsLabelOrigin(program, raise);
        int[] places = LetterPlaces(program, vram, out _);
        for (int i = 0; i < SettingsWord.Length; i++)
            program.Glyphs.Emit(add, Letter(SettingsWord[i]), originX + places[i], originY, 4096);
    }

    /// <summary>
    /// Where the Settings letters start: the first entry's label shifted by one orb step, the same
    /// step that places the Settings orb beside the first orb, lifted by the raise.
    /// </summary>
    public static (int X, int Y) SettingsLabelOrigin(MenuProgram program, int raise = 0)
    {
        (int stepX, int stepY) = Step(program);
        GlyphPiece label = program.Glyphs[LabelGlyph(program, Sound)][0];
        return (160 + stepX + label.X, 150 + stepY + label.Y - raise);
    }
}
