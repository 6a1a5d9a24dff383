/*
 * Builds the battle hit display as textured quads: numbers over struck bodies, turning copies of
 * the running total, and the total with its label. Parts turns glyph pieces into HitPart
 * rectangles. NumberParts and TotalParts lay out digit runs from the split that Digits makes. Draw
 * projects each part's corners through a matrix from Matrix and packs it into a MenuPacket. One
 * parts list is cleared and reused for each popup and copy, so each batch is emitted before the
 * next is built.
 */
using System.Buffers.Binary;
using Bramezo.Disc;
using Bramezo.Field;
using Bramezo.Menu;

namespace Bramezo.Combat;

public static class BattleHitDrawing
{
    public const int TotalLabel = 129;
    public const int LabelX = 144;
    public const int LabelY = 42;
    public const int TotalX = 160;
    public const int TotalY = 70;

    /// <summary>
    /// Appends one HitPart per piece of the glyph, moved by (x, y), with U, V, width and height cut
    /// to their low byte.
    /// </summary>
    public static void Parts(GlyphTable glyphs, int glyph, int x, int y, List<HitPart> parts)
    {
        foreach (GlyphPiece piece in glyphs[glyph])
        {
            // Page X keeps PageX rounded down to a multiple of 64 and adds U shifted right by 2
            // when Depth is nonzero, otherwise by 4.
            int pageX = (short)(piece.PageX & 0xFFC0) + (piece.Depth != 0 ? (short)piece.U >> 2 : (short)piece.U >> 4);
            int pageY = (short)(piece.PageY & 0xFF00) + (short)piece.V;
            parts.Add(new((short)(piece.X + x), (short)(piece.Y + y), piece.U & 0xFF, piece.V & 0xFF, piece.Width & 0xFF, piece.Height & 0xFF,
                MenuPacket.Page(piece.Depth, 1, pageX, pageY), MenuPacket.Clut(piece.ClutX, piece.ClutY)));
        }
    }

    /// <summary>
    /// Writes the decimal digits of value modulo 1000000, most significant first, and returns their
    /// count. Leading zeros are dropped, but the ones digit is always written. For example, 2045
    /// gives 2, 0, 4, 5 with count 4, and 0 gives one digit 0. The span needs room for six digits.
    /// </summary>
    public static int Digits(int value, Span<int> digits)
    {
        int count = 0;
        bool started = false;
        value %= 1000000;
        for (int divisor = 100000; divisor >= 10; divisor /= 10)
        {
            int digit = value / divisor;
            value %= divisor;
            if (digit != 0) started = true;
            if (started) digits[count++] = digit;
        }
        digits[count++] = value;
        return count;
    }

    public static void NumberParts(GlyphTable glyphs, BattleHitTables tables, int kind, int amount, List<HitPart> parts)
    {
        // Kind 4 draws only glyph 124 and no digits.
        if (kind == 4)
        {
            Parts(glyphs, 124, -20, -16, parts);
            return;
        }
        Span<int> digits = stackalloc int[7];
        int count = Digits(amount, digits);
        // The start x is looked up by how many digits the number has.
        int x = tables.DigitStart[count];
        switch (kind)
        {
            // Kinds 1 and 3 put glyph 128 first and move the digits 32 right. Kinds 10 and 11 draw
            // their glyph at the start x on row 0 without moving the digits.
            case 1: case 3: Parts(glyphs, 128, x, -16, parts); x += 32; break;
            case 10: Parts(glyphs, 127, x, 0, parts); break;
            case 11: Parts(glyphs, 145, x, 0, parts); break;
        }
        for (int index = 0; index < count; index++)
        {
            // Digit glyphs are 114 to 123, placed ten apart.
            Parts(glyphs, 114 + digits[index], x, -16, parts);
            x += 10;
        }
    }

    public static void TotalParts(GlyphTable glyphs, BattleHitTables tables, int value, List<HitPart> parts)
    {
        Span<int> digits = stackalloc int[7];
        int count = Digits(value, digits), x = tables.DigitStart[count];
        for (int index = 0; index < count; index++)
        {
            Parts(glyphs, 114 + digits[index], x, -8, parts);
            x += 10;
        }
    }

    /// <summary>
    /// Draws the hit display: each live number at its body's screen point, each turning total copy
    /// and the built total at the total's place, and the total's label while it shows. The screen
    /// matrix places a part at its offset from the screen centre, so a screen point is the
    /// translation that moves the parts there.
    /// </summary>
    public static void Draw(BattleDamageDisplays displays, GlyphTable glyphs, BattleHitTables tables,
        in GteMatrix view, int ofx, int ofy, int h, List<MenuPacket> packets)
    {
        var parts = new List<HitPart>();
        // No turn, no translation and scale 4096, which is 1.0 in the GTE's 4.12 fixed point, so
        // parts keep their size.
        GteMatrix flat = Matrix(tables, 0, 0, 0, (0, 0, 0), h, 4096);
        for (int slot = 0; slot < 16; slot++)
        {
            // Sixteen popup slots, each live only while its bit in ActiveMask is set.
            if ((displays.ActiveMask & 1 << slot) == 0) continue;
            BattleDamagePopup popup = displays.Popup(slot);
            // Body points are 16.16; the number rises from the body's projected point.
            GteProjection at = FieldProjection.Rtps(view, (popup.X >> 16, popup.Y >> 16, popup.Z >> 16), h, ofx, ofy);
            parts.Clear();
            NumberParts(glyphs, tables, popup.Kind, popup.Amount, parts);
            // Red goes in the low byte, green in the next, blue in the third.
            int rgb = popup.Red | popup.Green << 8 | popup.Blue << 16;
            foreach (HitPart part in parts)
                packets.Add(Part(part with { X = part.X + at.X - ofx, Y = part.Y + at.Y - ofy }, flat, h, ofx, ofy, rgb, popup.Code));
        }
        foreach (BattleTotalCopy copy in displays.Copies)
        {
            if (!copy.Active) continue;
            // A copy turns by its angle and grows by its scale about the total's place, and fades
            // through its colour.
            GteMatrix turned = Matrix(tables, 0, 0, (short)copy.Angle, (TotalX - ofx, TotalY - ofy, 0), h, copy.Scale);
            parts.Clear();
            TotalParts(glyphs, tables, copy.Value, parts);
            int rgb = copy.Red | copy.Green << 8 | copy.Blue << 16;
            foreach (HitPart part in parts)
                packets.Add(Part(part, turned, h, ofx, ofy, rgb, 0x2E));
        }
        // Nothing more is drawn while the total is hidden. The label shows even before a total is
        // built.
        if (!displays.TotalShown) return;
        parts.Clear();
        Parts(glyphs, TotalLabel, LabelX - ofx, LabelY - ofy, parts);
        if (displays.TotalBuilt)
        {
            // The built digits go in their own list so only they are moved to the total's place,
            // since the label parts already carry their offset.
            var built = new List<HitPart>();
            TotalParts(glyphs, tables, displays.TotalBuiltValue, built);
            foreach (HitPart part in built)
                parts.Add(part with { X = part.X + TotalX - ofx, Y = part.Y + TotalY - ofy });
        }
        (byte red, byte green, byte blue) = displays.TotalColour;
        // Until the total is built, the label is drawn with 0x80 in each channel.
        int colour = displays.TotalBuilt ? red | green << 8 | blue << 16 : 0x808080;
        foreach (HitPart part in parts)
            packets.Add(Part(part, flat, h, ofx, ofy, colour, 0x2D));
    }

    private struct ProjectionContext
    {
        public int ofx, ofy, h;
        public GteMatrix m;
    }

    /// <summary>
    /// Projects the part's four corners at depth 0 through m. They are paired, in the same
    /// top-left, top-right, bottom-left, bottom-right order, with texture coordinates spanning the
    /// same width and height.
    /// </summary>
    private static MenuPacket Part(in HitPart p, GteMatrix m, int h, int ofx, int ofy, int rgb, int code)
    {
        ProjectionContext context = new() { m = m, h = h, ofx = ofx, ofy = ofy };
        var points = new[] { Point(p.X, p.Y, ref context), Point(p.X + p.Width, p.Y, ref context), Point(p.X, p.Y + p.Height, ref context), Point(p.X + p.Width, p.Y + p.Height, ref context) };
        var uv = new[] { (p.U, p.V), (p.U + p.Width, p.V), (p.U, p.V + p.Height), (p.U + p.Width, p.V + p.Height) };
        return MenuPacket.TexturedQuad(points, uv, p.Clut, p.Page, rgb, (code & 2) != 0, (code & 1) != 0);
    }

    /// <summary>
    /// Builds a rotation by the three angles with the given translation and composes the screen
    /// matrix, with TZ set to h, on top. The result is then scaled evenly.
    /// </summary>
    private static GteMatrix Matrix(BattleHitTables tables, short ax, short ay, short az, (int X, int Y, int Z) translation, int h, int scale)
    {
        GteMatrix matrix = PsxGte.RotMatrix(ax, ay, az);
        matrix.TX = translation.X; matrix.TY = translation.Y; matrix.TZ = translation.Z;
        GteMatrix screen = tables.Screen; screen.TZ = h;
        return PsxGte.ScaleMatrix(PsxGte.CompMatrix(screen, matrix), scale, scale, scale);
    }

    private static (int X, int Y) Point(int x, int y, ref ProjectionContext context)
    {
        GteProjection projected = FieldProjection.Rtps(context.m, (x, y, 0), context.h, context.ofx, context.ofy);
        return (projected.X, projected.Y);
    }
}
