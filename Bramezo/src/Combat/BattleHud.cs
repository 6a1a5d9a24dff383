/*
 * Builds the draw packets for a bordered battle-HUD window: four corner glyphs, two tiles per
 * edge, a semi-transparent shaded fill and a closing draw-mode packet. Corners are emitted through
 * the glyph table into a reused scratch list, while edges become textured quads built by Quad.
 * Every corner and edge packet passes through Styled, which rewrites command and page bits from
 * the frame's blend. Two record structs carry technique and option list state for the HUD.
 */
using System.Collections.Generic;
using Bramezo.Combat;
using Bramezo.Menu;

namespace Bramezo.Combat;

/// <summary>Battle HUD technique list state.</summary>
public readonly record struct BattleHudTechniques(int Character, bool Mounted, int Learned, byte[] Records, int Loadout, int Gear, int Ep, int MaxEp, int Ether, byte[] Lines);

public readonly record struct BattleHudOptions(int Learned, int Disabled, int Gear, byte[] Records, byte[] Lines);

/// <summary>Persistent battle-HUD window frame, derived from the title window's control strip.</summary>
public sealed class BattleWindowFrame
{
    public const int NewGameColour = 0x547688;
    public const int NewGameBlend = 2;

    private readonly Bramezo.Menu.GlyphTable _glyphs;
    private readonly int _colour;
    private readonly int _blend;
    /// Capacity 4: Emit reuses one scratch list per corner, avoiding a temporary packet collection each frame.
    private readonly System.Collections.Generic.List<Bramezo.Menu.MenuPacket> _scratch = new System.Collections.Generic.List<Bramezo.Menu.MenuPacket>(4);

    public BattleWindowFrame(Bramezo.Menu.GlyphTable glyphs, int colour = NewGameColour, int blend = NewGameBlend)
    {
        _glyphs = glyphs;
        _colour = colour;
        _blend = blend;
    }

    private readonly record struct Edge(int Glyph, int X, int Y, int U0, int U1, int V0, int V1);

    /// <summary>
    /// X and Y fall back to the glyph's own page coordinates; top and bottom pass 960 and 52
    /// explicitly.
    /// </summary>
    private Edge Source(int glyph, int u0, int u1, int v0, int v1, int? x = null, int? y = null)
    {
        var source = _glyphs.Source(glyph);
        return new Edge(glyph, x ?? source.PageX, y ?? source.PageY, u0, u1, v0, v1);
    }

    /// <summary>Reuses the title window corners, tile edges, page and blend with the battle-HUD rectangle.</summary>
    public IReadOnlyList<MenuPacket> Build(int x, int y, int width, int height, int hudMode)
    {
        var packets = new List<MenuPacket>(16);

        // hudMode 0 picks one corner glyph set; any other value picks the other.
        var corners = hudMode == 0 ? new[] { 240, 242, 245, 247 } : new[] { 74, 76, 79, 81 };
        // Corners are 8 pixels square, so x=0, width=64 puts the right corners at 56.
        var points = new[] { (x, y), (x + width - 8, y), (x, y + height - 8), (x + width - 8, y + height - 8) };
        for (var corner = 0; corner < 4; corner++)
        {
            // The scratch list persists across corners and calls, so without clearing, earlier
            // packets would be added again.
            _scratch.Clear();
            _glyphs.Emit(_scratch.Add, corners[corner], (short)points[corner].Item1, (short)points[corner].Item2);
            foreach (var packet in _scratch) packets.Add(Styled(packet));
        }

        // Each edge is two tiles spanning width-16 between corners; width 64 gives 24, so tiles
        // cover x+8..x+32 and x+32..x+56, and integer division drops any odd pixel.
        var horizontal = (width - 16) / 2;
        var vertical = (height - 16) / 2;
        var top = Source(75, 0, 7, 0, 16, 960, 52);
        var bottom = Source(80, -8, -1, 0, 16, 968, 52);
        var left = Source(77, 14, 30, 0, 7);
        var right = Source(78, 14, 30, 0, 7);

        // Side tiles run 16 pixels wide, from x-8 to x+8, straddling the border.
        for (var tile = 0; tile < 2; tile++)
            packets.Add(Quad(left, x - 8, y + 8 + tile * vertical, x + 8, y + 8 + (tile + 1) * vertical));

        for (var tile = 0; tile < 2; tile++)
            packets.Add(Quad(right, x + width - 8, y + 8 + tile * vertical, x + width + 8, y + 8 + (tile + 1) * vertical));

        for (var tile = 0; tile < 2; tile++)
            packets.Add(Quad(top, x + 8 + tile * horizontal, y - 8, x + 8 + (tile + 1) * horizontal, y + 8));

        for (var tile = 0; tile < 2; tile++)
            packets.Add(Quad(bottom, x + 8 + tile * horizontal, y + height - 8, x + 8 + (tile + 1) * horizontal, y + height + 8));

        packets.Add(MenuPacket.ShadedQuad(
            stackalloc[] { (x, y), (x + width, y), (x, y + height), (x + width, y + height) },
            stackalloc[] { _colour, _colour, _colour, _colour },
            semi: true));

        packets.Add(MenuPacket.DrawMode(MenuPacket.Page(0, _blend, 960, 52), false, false, 0u));
        return packets;
    }

    private MenuPacket Styled(MenuPacket packet)
    {
        // Cloning leaves the caller's packet words untouched.
        var words = (uint[])packet.Words.Clone();
        // Keeps the top six bits, sets bit 25 and writes 0x808080 into the low 24 bits.
        words[0] = (words[0] & 0xfc000000u | 0x02000000u) & 0xff7fffffu | 0x00808080u;
        // Blend 0 clears bit 22 of word 4; any other blend sets it.
        words[4] = _blend == 0 ? words[4] & 0xffbfffffu : words[4] | 0x00400000u;
        return new MenuPacket(words);
    }

    private MenuPacket Quad(Edge edge, int x0, int y0, int x1, int y1)
    {
        var source = _glyphs.Source(edge.Glyph);
        // X&0x3f is the offset inside a 64-unit page, doubled to texels; X=960 gives 0.
        var left = 2 * (edge.X & 0x3f);
        // Byte casts wrap, so bottom's -8 offset becomes 248 when left is 0.
        byte u0 = (byte)(left + edge.U0), u1 = (byte)(left + edge.U1);
        byte v0 = (byte)(edge.Y + edge.V0), v1 = (byte)(edge.Y + edge.V1);
        // The page is built with blend 0 here; Styled then applies the frame's blend bit.
        int page = MenuPacket.Page(source.Depth, 0, edge.X, edge.Y);
        return Styled(MenuPacket.TexturedQuad(
            stackalloc[] { (x0, y0), (x1, y0), (x0, y1), (x1, y1) },
            stackalloc[] { ((int)u0, (int)v0), ((int)u1, (int)v0), ((int)u0, (int)v1), ((int)u1, (int)v1) },
            MenuPacket.Clut(source.ClutX, source.ClutY),
            page,
            0x808080,
            semi: true));
    }
}
