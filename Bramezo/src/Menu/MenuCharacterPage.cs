/*
 * Draws the character column of a menu page as packets sent to an add callback: a slot glyph, a
 * textured quad, a 24-entry glyph table, and number figures for HP, EP, level, EXP and weight.
 * Positions come from word tables in the program and move 24 pixels left per page, while the page
 * index picks the layout, the palette and which figures appear. Figure turns a value into a
 * nine-slot digit buffer through MainMenuPanel.Number and draws a chosen run of it. BoardingIcons
 * draws two icons and fades one of them.
 */
using System;
using System.Collections.Generic;

namespace Bramezo.Menu;

/// Figures shown in the character column of a page.
public readonly record struct MenuPageValues(
    uint Hp, uint MaxHp, uint Ep, uint MaxEp,
    int Level, uint Exp, uint ExpToNext, uint Weight, int Tenth)
{
}

public static class MenuCharacterPage
{
    /// Page 0 textures the disc character, other pages the gear model.
    public static void Draw(
        MenuProgram program, int page, int slot, int character, int gear, bool mounted, MenuPageValues v,
        Action<MenuPacket> add)
    {
        // Every page moves x left by 24 pixels per page; page 1 moves everything 24 pixels left,
        // and y is never shifted.
        int shift = page * 24;
        // Each table holds an x word followed by a y word four bytes later, so X and Y read one
        // pair from the same address.
        int X(uint table) => program.Word(table) - shift;
        int Y(uint table) => program.Word(table + 4);

        program.Glyphs.Emit(add, 331 + slot, 24 - shift, 14);

        // The texture tables hold three entries per page, so page 1, slot 2 gives index 5 and a
        // byte offset of 20.
        int index = page * 3 + slot;
        // The width grows by the same shift that x loses, so the right edge stays at the table x
        // plus 72 on every page.
        int offset = 72 + shift;
        // Shifting left by 2 and masking with 0xFC gives a u coordinate that is a multiple of 4
        // from 0 to 252; a word of 10 gives 40.
        int alignment = program.Word(0x801EA578 + (uint)(index * 4)) << 2 & 0xFC;
        int part = program.Byte(0x801EA5C4 + (uint)(index * 4));
        int x = program.UHalf(0x801E9D38) - shift;
        int y = program.UHalf(0x801E9D3C);
        // The quad is 13 pixels high, and the CLUT x is 0 or 16 from the parity of the chosen id;
        // gear 2 on page 1 gives 13, which is odd, so 16.
        add(MenuPacket.TexturedQuad(
            [(x, y), (x + offset, y), (x, y + 13), (x + offset, y + 13)],
            [(alignment, part), (alignment + offset, part), (alignment, part + 13), (alignment + offset, part + 13)],
            MenuPacket.Clut(((page == 0 ? character : gear + 11) & 1) * 16, 465),
            MenuPacket.Page(0, 0, 384, 0), 0x808080, false, false));

        // Only the gear page shows the ride icons.
        if (page != 0)
            BoardingIcons(program, mounted, add);

        // Each page owns 24 consecutive entries in three parallel word tables, all read at the
        // same offset.
        for (int i = 0; i < 24; i++)
        {
            uint off = (uint)((page * 24 + i) * 4);
            int shade = program.Word(0x801EA39C + off);
            // 0xFFFF marks an empty entry, which is skipped.
            if (shade != 0xFFFF)
                program.Glyphs.Emit(add, shade, program.Word(0x801E9B60 + off), program.Word(0x801E9C20 + off));
        }

        // Both pages use the same table addresses for the HP and EP groups.
        if (page == 0)
        {
            // first and count pick digits from the nine-slot buffer: on page 0 HP uses digits 6 to
            // 8, while other pages use 4 to 8 and shift the row.
            Figure(program, v.Hp, 6, 3, X(0x801E9CF0), Y(0x801E9CF0), true, add);
            Figure(program, v.MaxHp, 6, 3, X(0x801E9CF8), Y(0x801E9CF8), false, add);
            Figure(program, v.Ep, 7, 2, X(0x801E9D00), Y(0x801E9D00), true, add);
            Figure(program, v.MaxEp, 7, 2, X(0x801E9D08), Y(0x801E9D08), false, add);
        }
        else
        {
            Figure(program, v.Hp, 4, 5, X(0x801E9CF0) + 8, Y(0x801E9CF0), true, add);
            Figure(program, v.MaxHp, 4, 5, X(0x801E9CF8) - 32, Y(0x801E9CF8) + 8, false, add);
            Figure(program, v.Ep, 5, 4, X(0x801E9D00), Y(0x801E9D00) + 8, true, add);
            Figure(program, v.MaxEp, 5, 4, X(0x801E9D08) - 32, Y(0x801E9D08) + 16, false, add);
        }

        // Level, EXP and EXP-to-next rows are the same on every page.
        Figure(program, (uint)v.Level, 6, 3, X(0x801E9CE0), Y(0x801E9CE0), true, add);
        // EXP shows digits 1 to 8 and EXP-to-next digits 2 to 7.
        Figure(program, v.Exp, 1, 8, X(0x801E9D10), Y(0x801E9D10), true, add);
        Figure(program, v.ExpToNext, 2, 7, X(0x801E9D20), Y(0x801E9D20), true, add);

        // Page 0 follows the weight with its tenth glyph; other pages show five digits.
        if (page == 0)
        {
            Figure(program, v.Weight, 6, 3, X(0x801E9D30), Y(0x801E9D30), true, add);
            // Shift is zero on page 0, so the raw word equals X; plus 32 puts the glyph one
            // 8-pixel cell past the three weight digits.
            program.Glyphs.Emit(add, v.Tenth, program.Word(0x801E9D30) + 32, Y(0x801E9D30));
        }
        else
        {
            Figure(program, v.Weight, 4, 5, X(0x801E9D30) + 8, Y(0x801E9D30) + 8, true, add);
        }
    }

    public static void Figure(MenuProgram program, uint value, int first, int count, int x, int y, bool byPosition, Action<MenuPacket> add)
    {
        // first plus count must not pass 9, or the index leaves the buffer.
        Span<int> glyphs = stackalloc int[9];
        MainMenuPanel.Number(value, glyphs);
        int position = 0;
        for (int px = 0; px < count; px++)
        {
            int glyph = glyphs[first + px];
            // Slots holding -1 draw nothing.
            if (glyph == -1)
                continue;

            // With byPosition, a glyph keeps its slot's x, so blanks leave gaps; without it, drawn
            // glyphs pack to the left. For glyphs -1, 4, 2 the first way gives x+8 and x+16, the
            // second gives x and x+8.
            program.Glyphs.Emit(add, glyph, x + 8 * (byPosition ? px : position), y);
            position++;
        }
    }

    /// Selected mode plain, the other mode faded.
    public static void BoardingIcons(MenuProgram program, bool mounted, Action<MenuPacket> add)
    {
        // When mounted, icon 0 is faded; otherwise icon 1 is.
        int faded = mounted ? 0 : 1;
        for (int i = 0; i < 2; i++)
        {
            // Each icon's packets are collected first so that every one can go through
            // MenuArcs.Faded before add.
            var icon = new List<MenuPacket>();
            // The glyph id comes from a two-word table, placed at x 120 and 152 with y 90.
            program.Glyphs.Emit(icon.Add, program.Word(0x801E977C + (uint)(i * 4)), 120 + 32 * i, 90);
            foreach (var item in icon)
                add(i == faded ? MenuArcs.Faded(item, 32) : item);
        }
    }
}
