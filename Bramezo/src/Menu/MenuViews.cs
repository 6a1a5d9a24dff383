using System;

namespace Bramezo.Menu;

/// <summary>What the main menu draws by: the party in its stated places, the gold
/// and the play time, and the action list with its cursor.</summary>
public sealed record MainMenuView(
  MenuMember?[] Party, uint Gold, uint PlayTicks, int Cursor);

/// <summary>The main menu's drawing: the cursor, each present party member's panel
/// with its name, glyphs and figures, the gold, the play time, the windows, the
/// action arc and the backdrop, and the opening that unfolds the arc and slides the
/// panels in.</summary>
public static class MenuMainScreen
{
  /// <summary>
  /// The same slot AddElement uses. Slot 8 holds the backdrop and draws before slot 4 because the
  /// table goes from the highest slot down, so the backdrop comes out ahead of every element.
  /// </summary>
  public const int ElementEntry = 4;
  public const int BackdropEntry = 8;
  public const uint ArcTable = 0x801EA19C; // glyph pairs, eight bytes an entry.
  public const int UnfoldSteps = 8;

  /// <summary>The whole main menu, one frame.</summary>
  public static void Draw(MenuProgram program, MainMenuView view, MenuOrderTable table, bool undimmed = false)
  {
    // Within a slot the newest packet draws first. Because the cursor is queued first, it comes
    // out last of all the slot-4 packets, and the arc, queued last, comes out first.
    Cursor(program, view.Cursor, table.AddElement);
    for (int slot = 0; slot < 3; slot++)
      if (view.Party[slot] is { } member)
        PartySlot(program, slot, member, table.AddElement);
    Money(program, view.Gold, table.AddElement);
    PlayTime(program, view.PlayTicks, table.AddElement);
    MenuWindows.Link(program, table, Windows);
    // Arc packets go through MenuArcs.Undimmed only when undimmed is set; every other packet is
    // queued as built.
    Arc(program, view.Cursor,
        undimmed ? packet => table.AddElement(MenuArcs.Undimmed(packet)) : (Action<MenuPacket>)table.AddElement);
    Backdrop(table);
  }

  /// <summary>The cursor at the position tables' entry for an index.</summary>
  public static void Cursor(MenuProgram program, int index, Action<MenuPacket> add,
                            uint xTable = 0x801E9A00, uint yTable = 0x801E9A2C)
    => CursorAt(program, program.Word(xTable + (uint)index * 4),
                program.Word(yTable + (uint)index * 4), add);

  public static void CursorAt(MenuProgram program, int x, int y, Action<MenuPacket> add)
  {
    add(MenuPacket.DrawMode(5, false, false, 0));
    program.Glyphs.Emit(add, 264, x, y, 4096);
  }

  /// <summary>The slots' panel origins.</summary>
  public static (int X, int Y) SlotOrigin(int slot) => slot switch
  {
    0 => (96, 6), 1 => (104, 62), 2 => (112, 118),
    _ => throw new ArgumentOutOfRangeException(nameof(slot))
  };

  public static void PartySlot(MenuProgram program, int slot, MenuMember member, Action<MenuPacket> add)
    => PartySlotAt(program, slot, member, SlotOrigin(slot), add);

  /// <summary>One party slot, origin parameterized so the opening draws it where its
  /// slide has reached.</summary>
  public static void PartySlotAt(MenuProgram program, int slot, MenuMember member,
                                  (int X, int Y) origin, Action<MenuPacket> add)
  {
    var (x, y) = origin;
    program.Glyphs.Emit(add, 331 + slot, x, y, 4096);
    add(NameStrip(program, slot, member.Character, x, y));

    // Entries of $FFFF draw nothing.
    for (int k = 0; k < 20; k++)
    {
      // The glyph, x-offset and y-offset tables hold 20 four-byte words each. The x table's 80
      // bytes (0x50) end at 0x801E9AC8, exactly where the y table starts, and the y table ends at
      // 0x801E9B18, the level figure's table.
      int glyph = (int)program.Word((uint)(0x801EA34C + k * 4));
      if (glyph != 0xFFFF)
        program.Glyphs.Emit(add, glyph, x + (int)program.Word((uint)(0x801E9A78 + k * 4)),
                            y + (int)program.Word((uint)(0x801E9AC8 + k * 4)), 4096);
    }

    // Each figure table is an x word then a y word, so the tables sit 8 bytes apart: level at
    // 0x801E9B18, then HP, max HP, EP, max EP and experience from 0x801E9B28 to 0x801E9B48.
    Figure(program, (uint)member.Hp, 6, 3, x, y, 0x801E9B28, byPosition: true, add);
    Figure(program, (uint)member.MaxHp, 6, 3, x, y, 0x801E9B30, byPosition: false, add);
    Figure(program, (uint)member.Ep, 7, 2, x, y, 0x801E9B38, byPosition: true, add);
    Figure(program, (uint)member.MaxEp, 7, 2, x, y, 0x801E9B40, byPosition: false, add);
    Figure(program, member.ExpToNext, 2, 7, x, y, 0x801E9B48, byPosition: true, add);
    Figure(program, (uint)member.Level, 6, 3, x, y, 0x801E9B18, byPosition: true, add);
  }

  /// <summary>A value's digits at the offset a table holds from the panel origin.</summary>
  public static void Figure(MenuProgram program, uint value, int first, int count, int x, int y,
                             uint table, bool byPosition, Action<MenuPacket> add)
    => MenuCharacterPage.Figure(program, value, first, count, x + program.Word(table),
                                 y + (int)program.Word(table + 4), byPosition, add);

  /// <summary>A character's name strip at the panel origin plus the table's offset,
  /// its U and V from the slot's table entries.</summary>
  public static MenuPacket NameStrip(MenuProgram program, int slot, int character, int x, int y)
  {
    int left = x + (int)program.Word(0x801E9B58);
    int top = y + (int)program.Word(0x801E9B5C);
    // The mask keeps u a multiple of 4 in 0..252. A word of 5 gives 20, and a word of 64 gives
    // 256, which masks to 0.
    int u = ((int)program.Word((uint)(0x801EA578 + slot * 4))) << 2 & 0xFC;
    return NameQuad(left, top, u, program.Byte((uint)0x801EA5C4 + (uint)slot * 4), character);
  }

  /// <summary>The name strip's 72 by 13 textured quad, its CLUT chosen by the
  /// character's low bit.</summary>
  public static MenuPacket NameQuad(int left, int top, int u, int v, int character)
  {
    // Both arrays run top-left, top-right, bottom-left, bottom-right; texel k belongs to corner k.
    var corners = new (int, int)[] { (left, top), (left + 72, top), (left, top + 13), (left + 72, top + 13) };
    var texels = new (int, int)[] { (u, v), (u + 72, v), (u, v + 13), (u + 72, v + 13) };
    // An even character takes CLUT x 0 and an odd one x 16, so Clut's low field is 0 or 1 on row
    // 0x1D1.
    int clut = MenuPacket.Clut((character & 1) * 16, 0x1D1);
    return MenuPacket.TexturedQuad(corners, texels, clut, MenuPacket.Page(0, 0, 384, 0),
                                   0x808080, semi: false, raw: false);
  }

  /// <summary>The gold, nine columns then the symbol; empty columns draw nothing.</summary>
  public static void Money(MenuProgram program, uint gold, Action<MenuPacket> add)
  {
    // Number fills all nine columns, and -1 marks a column with no digit.
    Span<int> columns = stackalloc int[9];
    MainMenuPanel.Number(gold, columns);
    for (int k = 0; k < 9; k++)
      if (columns[k] != -1)
        program.Glyphs.Emit(add, columns[k], 216 + 8 * k, 182, 4096);
    // The digits span x 216 to 280; the symbol at 296 leaves the 8-pixel column at 288 blank.
    program.Glyphs.Emit(add, 16, 296, 182, 4096);
  }

  /// <summary>The play time's seven glyphs and its two colons.</summary>
  public static void PlayTime(MenuProgram program, uint ticks, Action<MenuPacket> add)
  {
    Span<int> glyphs = stackalloc int[7];
    MainMenuPanel.TimeOfPlay(ticks, glyphs);
    // Three glyphs, then two, then two. The gaps at 24 and 48 are where the two colons below go.
    int[] xs = { 0, 8, 16, 32, 40, 56, 64 };
    for (int k = 0; k < 7; k++)
      program.Glyphs.Emit(add, glyphs[k], 208 + xs[k], 202, 4096);
    program.Glyphs.Emit(add, 238, 208 + 24, 202, 4096);
    program.Glyphs.Emit(add, 238, 208 + 48, 202, 4096);
  }

  /// <summary>The action arc: every entry's back glyph, the extra drawing behind, the
  /// front glyphs with the selected entry's glyph 13 further on, then the extra in
  /// front, told whether the cursor is past the entries.</summary>
  public static void Arc(MenuProgram program, int cursor, Action<MenuPacket> add,
                         int entries = 7, uint table = ArcTable,
                         (Action<Action<MenuPacket>> Behind, Action<Action<MenuPacket>, bool> InFront)? extra = null,
                         int raise = 0)
  {
    // Each 8-byte entry holds the front glyph at +0 and the back glyph at +4. Every glyph is
    // placed at the same point, and raise lifts all of them together.
    for (int k = 0; k < entries; k++)
      program.Glyphs.Emit(add, (int)program.Word(table + (uint)k * 8 + 4), 160, 150 - raise, 4096);
    extra?.Behind(add);
    for (int k = 0; k < entries; k++)
      program.Glyphs.Emit(add, (int)program.Word(table + (uint)k * 8) + (k == cursor ? 13 : 0), 160, 150 - raise, 4096);
    extra?.InFront(add, cursor == entries);
  }

  /// <summary>The arc unfolding: at each step one more back glyph and one more front
  /// glyph, the last step holding the front glyphs back by one.</summary>
  public static void ArcUnfold(MenuProgram program, int step, int steps, Action<MenuPacket> add,
                               int entries = 7, uint table = ArcTable)
  {
    // With 8 steps and 7 entries: step 1 gives one front glyph and no back glyph, step 7 gives
    // seven front and six back, and step 8 gives seven of each. The Min clamp keeps reads inside
    // the table.
    int raised = Math.Min(step == steps ? step - 1 : step, entries);
    int floored = Math.Min(step - 1, entries);
    for (int k = 0; k < floored; k++)
      program.Glyphs.Emit(add, (int)program.Word(table + (uint)k * 8 + 4), 160, 150, 4096);
    for (int k = 0; k < raised; k++)
      program.Glyphs.Emit(add, (int)program.Word(table + (uint)k * 8), 160, 150, 4096);
  }

  /// <summary>Each slot's slide: its departure, then its panel origin.</summary>
  public static (int SX, int SY, int X, int Y) SlideOf(int slot) => slot switch
  {
    0 => (256, 134, 96, 6), 1 => (264, 62, 104, 62), 2 => (272, -10, 112, 118),
    _ => throw new ArgumentOutOfRangeException(nameof(slot))
  };

  /// <summary>A slide after a number of calls: the major axis travels 256 a unit of
  /// speed and the minor by the ratio, in 1/256 pixels; done once the major axis has
  /// passed the origin.</summary>
  public static ((int X, int Y) Origin, bool Done) Slide((int SX, int SY, int X, int Y) path, int speed, int calls)
  {
    var (sx, sy, x, y) = path;
    int dx = Math.Abs(x - sx), dy = Math.Abs(y - sy);
    int ax, ay;
    // For slot 0, dx = 160 and dy = 128, so ax = 256 and ay = 128*256/160 = 204. At speed 8 each
    // call moves 8 px in x and 6.375 px in y.
    if (dx >= dy) { ax = 256; ay = (dy << 8) / dx; }
    else { ay = 256; ax = (dx << 8) / dy; }
    int mx = calls * speed * ax * (x < sx ? -1 : 1);
    int my = calls * speed * ay * (y < sy ? -1 : 1);
    // Integer division truncates toward zero. For example, my = -1632 after one call moves y by
    // -6, not -7.
    int cx = sx + mx / 256, cy = sy + my / 256;
    // The test is strict, so landing exactly on the origin is not done. For slot 0, call 20 gives
    // x = 96 and is not done; call 21 gives x = 88 and is.
    bool done = ax == 256 ? (x < sx ? cx < x : x < cx) : (y < sy ? cy < y : y < cy);
    return ((cx, cy), done);
  }

  /// <summary>How many calls until an occupied slot's slide is done.</summary>
  public static int SlideFrames(MainMenuView view)
  {
    // Every slot's major axis travels 160 at 8 px a call, so any occupied slot finishes at call
    // 21. A party with no member never finishes, and the method throws.
    for (int p = 1; p < 1000; p++)
      for (int s = 0; s < 3; s++)
        if (view.Party[s] is not null && Slide(SlideOf(s), speed: 8, p).Done)
          return p;
    throw new InvalidOperationException("The party panels never finish sliding.");
  }

  /// <summary>The opening's total: 16 unfold calls, the slide's, and two settling calls.</summary>
  public static int OpeningFrames(MainMenuView view) => 16 + SlideFrames(view) + 2;

  /// <summary>One frame of the shell's opening: the arc unfolding, then the panels
  /// sliding in, then the gold, play time and windows; true once it is over and the
  /// menu is drawn whole.</summary>
  public static bool Opening(MenuProgram program, MainMenuView view, int frame, MenuOrderTable table)
  {
    // With any occupied slot this is 16 + 21 + 2 = 39 frames; frame 39 onward draws the whole
    // menu.
    int steps = 16, slideEnd = SlideFrames(view), settles = 2;
    if (frame >= steps + slideEnd + settles) { Draw(program, view, table); return true; }
    table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
    if (frame < steps)
    {
      // frame / 2 + 1 maps frames 0..15 to steps 1..8, holding each step for two frames.
      ArcUnfold(program, frame / 2 + 1, UnfoldSteps, table.AddElement, entries: 7, table: ArcTable);
      Backdrop(table);
      return false;
    }
    // Frame 16 becomes slide call 0, which places each panel at its departure point.
    frame -= steps;
    for (int slot = 0; slot < 3; slot++)
      if (view.Party[slot] is { } member)
      {
        (int x, int y) = frame < slideEnd ? Slide(SlideOf(slot), 8, frame).Origin : SlotOrigin(slot);
        PartySlotAt(program, slot, member, (x, y), table.AddElement);
      }
    // On the first settled call only the first window is linked; the second is left unbuilt.
    if (frame >= slideEnd)
    {
      Money(program, view.Gold, table.AddElement);
      PlayTime(program, view.PlayTicks, table.AddElement);
      // The first settled frame links only the first window; the later settling frame links both.
      MenuWindows.Link(program, table, frame == slideEnd ? [Windows[0]] : Windows);
      if (frame == slideEnd)
        MenuWindows.Unbuilt(program, table, 1, 0);
    }
    // A cursor of -1 matches no entry, so the opening arc shows no highlight.
    Arc(program, cursor: -1, table.AddElement);
    Backdrop(table);
    return false;
  }

  /// <summary>The backdrop: a grey semi-transparent quad over the whole screen, and its
  /// draw mode, both in slot 8.</summary>
  public static void Backdrop(MenuOrderTable table)
  {
    // Because the slot draws newest first, the draw mode queued after this quad comes out ahead of
    // it.
    table.Add(BackdropEntry, MenuPacket.FlatQuad(
      [(0, 0), (320, 0), (0, 224), (320, 224)], 0x808080, semi: true));
    // 70 is 0x46: page x 6, that is 384, with blend mode 2 at bit 5, the same as Page(0, 2, 384,
    // 0).
    table.Add(8, MenuPacket.DrawMode(70, false, false, 0));
  }

  public static readonly MenuWindow[] Windows = [
    new(0, 212, 178, 96, 16, false, 4, false),
    new(1, 204, 198, 80, 16, false, 4, false),
  ];
}

/// <summary>The main menu's view built from the world's state.</summary>
public static class MenuViews
{
  public static MenuMember Member(CharacterState @record)
    => new(@record.Id, (int)@record.Hp, (int)@record.MaxHp, (int)@record.Ep, (int)@record.MaxEp,
           @record.Level, @record.EtherLevel, (uint)@record.PhysicalExpRemaining, (uint)@record.EtherExpRemaining);

  /// <summary>The party's three slots, a negative id or a missing character leaving
  /// its slot empty.</summary>
  public static MainMenuView Main(BramezoWorld world, ReadOnlySpan<int> party, int cursor, uint playTicks)
  {
    // party must hold at least three ids; a shorter span throws on the indexer.
    var members = new MenuMember?[3];
    for (int slot = 0; slot < 3; slot++)
      if (party[slot] >= 0 && world.Roster.TryGet(party[slot], out CharacterState state))
        members[slot] = Member(state);
    return new MainMenuView(members, world.Gold, playTicks, cursor);
  }
}
