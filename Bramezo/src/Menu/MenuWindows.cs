namespace Bramezo.Menu;

/// <summary>
/// How a menu window is drawn: four corner glyphs, an optional ornament down its left
/// side, two body pieces per side edge and a grey face. Each window's packets go into
/// its own order table entry.
/// </summary>
public static class MenuWindows
{
    /// <summary>The seven window slots one frame holds at once.</summary>
    public const int Slots = 7;

    private const int Grey = 0x686868;
    private const int Shade = 0x808080;

    /// <summary>Wires every open window into the frame: its ring packets and its face.</summary>
    public static void Link(MenuProgram program, MenuOrderTable table, IEnumerable<MenuWindow> windows) =>
        Link(program, table, windows, null);

    /// <summary>
    /// Wires every open window into the frame. A window that uses the screen matrix sends
    /// its packets through <paramref name="matrix"/>; a <c>null</c> matrix leaves every
    /// packet untouched.
    /// </summary>
    public static void Link(MenuProgram program, MenuOrderTable table,
        IEnumerable<MenuWindow> windows, MenuScreenMatrix? matrix)
    {
        var open = new MenuWindow?[Slots];
        foreach (var window in windows)
        {
            // The uint cast makes a negative slot fail this check as well as one of seven or more.
            if ((uint)window.Slot >= Slots)
                throw new ArgumentOutOfRangeException(nameof(windows), $"Window slot {window.Slot} is not one of the seven.");
            if (open[window.Slot] != null)
                throw new InvalidDataException($"Window slot {window.Slot} is open twice.");
            open[window.Slot] = window;
        }

        // Walking the array rather than the input draws windows in slot order, whatever order they
        // were given in.
        foreach (var slot in open)
        {
            if (slot == null) continue;
            var window = slot.Value;
            void add(MenuPacket packet) => table.Add(window.Entry, packet);
            // Packets go through the matrix only when the window asks for it and a matrix was
            // given. Otherwise they go straight into the window's own entry.
            Draw(program, window, window.ScreenMatrix && matrix != null
                ? matrix.Through(add) : add);
        }
    }

    /// <summary>Draws one window at its element's own geometry.</summary>
    public static void Draw(MenuProgram program, MenuWindow window, Action<MenuPacket> add)
    {
        var x = window.X;
        var y = window.Y;
        var width = window.Width;
        var height = window.Height;

        // Each corner glyph is stretched to 16 by 16 pixels around a point 8 pixels outside the
        // face. A negative extent puts the first vertex on the far side, which flips the glyph
        // along that axis.
        foreach (var (glyph, cornerX, cornerY, dxw, dyh) in new[]
        {
            (253, x - 8, y + 8, 16, -16),
            (255, x + width + 8, y + 8, -16, -16),
            (258, x - 8, y + height - 8, 16, 16),
            (260, x + width + 8, y + height - 8, -16, 16),
        })
        {
            add(Reshape(GlyphPacket(program, glyph, 0, 0, false), cornerX, cornerY, dxw, dyh, true));
        }

        if (window.Ornament)
        {
            add(Reshape(GlyphPacket(program, 261, x, y, false), x, y, 8, 8, false));
            // The bottom cap is the mirrored glyph with a negative height, so it reaches up from
            // the face's bottom edge.
            add(Reshape(GlyphPacket(program, 261, x, y + height - 8, true), x, y + height, 8, -8, false));
            add(Reshape(GlyphPacket(program, 262, x, y + 8, false), x, y + 8, 8, height - 8, false));
        }

        // The corners take 16 pixels of each side, so each edge is laid as two pieces covering the
        // rest. For a width of 100, the pieces cover Half(84) each, starting at x+8 and
        // x+8+Half(84).
        var horizontalHalf = Half(width);
        var verticalHalf = Half(height);
        var top = Edge(program, 254);
        var bottom = Edge(program, 259);
        var left = Edge(program, 256);
        var right = Edge(program, 257);
        for (var piece = 0; piece < 2; piece++)
            add(EdgePacket(top, x + 8 + piece * horizontalHalf, y - 8, horizontalHalf, 16,
                0, 132, 7, 148));
        for (var piece = 0; piece < 2; piece++)
            add(EdgePacket(bottom, x + 8 + piece * horizontalHalf, y + height - 8, horizontalHalf, 16,
                8, 132, 15, 148));
        for (var piece = 0; piece < 2; piece++)
            add(EdgePacket(left, x - 8, y + 8 + piece * verticalHalf, 16, verticalHalf,
                16, 132, 32, 139));
        for (var piece = 0; piece < 2; piece++)
            add(EdgePacket(right, x + width - 8, y + 8 + piece * verticalHalf, 16, verticalHalf,
                16, 140, 32, 147));

        add(MenuPacket.ShadedQuad([(x, y), (x + width, y), (x, y + height), (x + width, y + height)],
            [Grey, Grey, Grey, Grey], semi: true));

        // Restore the draw mode to the top edge's page after the face.
        add(MenuPacket.DrawMode(
            MenuPacket.Page(0, 0, top.PageX, top.PageY), false, false));
    }

    /// <summary>Adds a window's packets collapsed to a single point at the screen centre.</summary>
    public static void Unbuilt(MenuProgram program, MenuOrderTable table, int slot, int entry = 0)
    {
        void add(MenuPacket packet) => table.Add(entry, packet);

        // Every vertex sits on one point with zero texture coordinates, so these quads cover no
        // area.
        var origin = new (int x, int y)[] { (160, 112), (160, 112), (160, 112), (160, 112) };
        var none = new (int u, int v)[] { (0, 0), (0, 0), (0, 0), (0, 0) };
        var top = Edge(program, 254);
        foreach (var edge in new[] { top, Edge(program, 259), Edge(program, 256), Edge(program, 257) })
        {
            for (var piece = 0; piece < 2; piece++)
                add(MenuPacket.TexturedQuad(origin, none, MenuPacket.Clut(edge.ClutX, edge.ClutY),
                    MenuPacket.Page(edge.Depth, 0, edge.PageX, edge.PageY),
                    rgb: 0xFFFFFF, semi: false, raw: true));
        }

        add(MenuPacket.ShadedQuad(origin, [Grey, Grey, Grey, Grey], semi: true));

        add(MenuPacket.DrawMode(MenuPacket.Page(0, 0, top.PageX, top.PageY), false, false));
    }

    /// <summary>
    /// The window as it shows on its given opening call: it grows 32 pixels a call about
    /// its centre until it reaches the element's own extent.
    /// </summary>
    public static MenuWindow Grown(MenuWindow window, int calls)
    {
        if (calls <= 0) throw new ArgumentOutOfRangeException(nameof(calls), "A growing window shows from the element's first call.");
        // On call n a side shows min(extent, 32n), kept centred. A 100-wide window at X=50 shows
        // 64 wide at X=68 on call 2.
        var width = Math.Min(window.Width, 32 * calls);
        var height = Math.Min(window.Height, 32 * calls);
        return window with
        {
            X = (ushort)(window.X + (window.Width >> 1) - (width >> 1)),
            Y = (ushort)(window.Y + (window.Height >> 1) - (height >> 1)),
            Width = width,
            Height = height,
        };
    }

    /// <summary>How many calls a window takes to open to its full extent.</summary>
    public static int OpeningCalls(MenuWindow window) =>
        Math.Max((window.Width + 31) / 32, (window.Height + 31) / 32);

    private static int Half(int size) => PsxMath.Half((short)(size - 16));

    private static EdgeSource Edge(MenuProgram program, int glyph)
    {
        var quad = program.Glyphs[glyph][0];
        var u = (short)quad.U;
        // The texture u adds to the page X after it is rounded down to a multiple of 64. The page
        // Y is rounded down to a multiple of 256 before v is added. Only the glyph's first quad is
        // read.
        var advance = quad.Depth != 0 ? u >> 2 : u >> 4;
        return new EdgeSource(quad.Depth, quad.ClutX, quad.ClutY,
            (short)(quad.PageX & 0xFFC0) + advance, (short)(quad.PageY & 0xFF00) + quad.V);
    }

    /// <summary>One body piece tiling the page rectangle (u0, v0)-(u1, v1).</summary>
    private static MenuPacket EdgePacket(EdgeSource source, int x, int y, int width, int height,
        int u0, int v0, int u1, int v1)
    {
        ReadOnlySpan<(int x, int y)> corners =
        [
            ((short)x, (short)y),
            ((short)(x + width), (short)y),
            ((short)x, (short)(y + height)),
            ((short)(x + width), (short)(y + height)),
        ];
        return MenuPacket.TexturedQuad(corners, [(u0, v0), (u1, v0), (u0, v1), (u1, v1)],
            MenuPacket.Clut(source.ClutX, source.ClutY), MenuPacket.Page(source.Depth, 0, source.PageX, source.PageY),
            rgb: Shade, semi: true, raw: false);
    }

    private static (int x, int y)[] Corners(int x, int y, int width, int height) =>
    [
        ((short)x, (short)y),
        ((short)(x + width), (short)y),
        ((short)x, (short)(y + height)),
        ((short)(x + width), (short)(y + height)),
    ];

    /// <summary>
    /// The glyph's packet with its four vertices moved to the given rectangle; a styled
    /// one also gets the shaded face tag.
    /// </summary>
    private static MenuPacket Reshape(MenuPacket glyph, int x, int y, int width, int height, bool styled)
    {
        // Cloning leaves the emitted glyph packet's words unchanged.
        var words = (uint[])glyph.Words.Clone();
        var corners = Corners(x, y, width, height);
        // Vertex positions sit in words 1, 3, 5 and 7, each followed by its texture word.
        for (var vertex = 0; vertex < 4; vertex++)
            words[1 + 2 * vertex] = PsxMath.PackPoint(corners[vertex].x, corners[vertex].y);

        if (styled)
            words[0] = 0x2E808080u;
        return new MenuPacket(words);
    }

    private static MenuPacket GlyphPacket(MenuProgram program, int glyph, int x, int y, bool mirrorY)
    {
        var quads = program.Glyphs[glyph];
        // The emit callback keeps only the last packet, so a glyph with more than one quad would
        // lose pieces.
        if (quads.Length != 1)
            throw new InvalidDataException($"Window glyph {glyph:#x} has {quads.Length} quads; the window keeps one packet for it.");

        MenuPacket? packet = null;
        if (!mirrorY)
            program.Glyphs.Emit(p => packet = p, glyph, x, y, 4096);
        else
            program.Glyphs.EmitMirrored(p => packet = p, glyph, x, y, 4096, mirrorX: false, mirrorY: true);
        return packet!;
    }

    private readonly record struct EdgeSource(int Depth, int ClutX, int ClutY, int PageX, int PageY);
}
