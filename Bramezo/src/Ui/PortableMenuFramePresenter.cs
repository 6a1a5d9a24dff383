/*
 * Turns menu packets of packed GPU command words into quads on one named overlay layer, decoding
 * any texture they sample from Vram into RGBA atlases registered with the overlay. Present walks
 * each packet's words, keeps the texture page and window state set by E1 and E2 words, and sends
 * each drawing command to a branch that appends one or two quads; the finished layer then replaces
 * the old one through SetLayer. Decoded textures are cached under a key naming their source, and
 * _reads keeps the VRAM area and palette each key came from, so Invalidate with a rectangle drops
 * only overlapping ones. Vram must be set before any textured command arrives.
 */
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Ui;

public sealed class PortableMenuFramePresenter : IDisposable
{
    /// <summary>
    /// Virtual size of the layer in pixels; vertex coordinates from the packets are used in this
    /// space unchanged.
    /// </summary>
    public static readonly Vector2 Frame = new(320f, 224f);
    private readonly record struct RectI(int X, int Y, int W, int H)
    {
        /// <summary>
        /// Empty rectangles never intersect anything, and edges that only touch do not count:
        /// (0,0,16,1) and (16,0,4,4) give false.
        /// </summary>
        public bool Intersects(RectI o) => W > 0 && H > 0 && o.W > 0 && o.H > 0
            && X < o.X + o.W && X + W > o.X && Y < o.Y + o.H && Y + H > o.Y;
    }
    private readonly IScreenOverlay _overlay;
    private readonly string _layerId;
    /// <summary>
    /// Prepended to every atlas name so that presenters on different layers never share a texture
    /// key.
    /// </summary>
    private readonly string _prefix;
    /// <summary>
    /// Grows on each VRAM copy so that every copy gets a distinct atlas name, even when the same
    /// area is copied twice in one frame.
    /// </summary>
    private int _copySeq;
    /// <summary>
    /// Must be set before a textured or copy command is presented; Texture and Sprite throw without
    /// it, and copy commands are skipped.
    /// </summary>
    public PsxVram? Vram { get; set; }
    /// <summary>
    /// Subtracted from a copy's destination so the copy lands in the same space as the other
    /// vertices.
    /// </summary>
    public int DrawAreaX { get; set; }
    public int DrawAreaY { get; set; }
    /// <summary>
    /// Names of cached decoded textures; they survive across frames until one of the Invalidate
    /// overloads removes them.
    /// </summary>
    private readonly HashSet<string> _textures = new(StringComparer.Ordinal);
    /// <summary>
    /// Atlases made for VRAM copies, which live only until the next Present or Invalidate.
    /// </summary>
    private readonly List<string> _copies = new();
    /// <summary>
    /// For each cached key, the VRAM rectangle its texels came from and its palette row; a Clut
    /// with zero width means no palette was read.
    /// </summary>
    private readonly Dictionary<string, (RectI View, RectI Clut)> _reads = new(StringComparer.Ordinal);
    public PortableMenuFramePresenter(IScreenOverlay overlay, string layerId, int order = 0)
    {
        _overlay = overlay; _layerId = layerId; _prefix = layerId + ":"; Order = order;
    }
    public int Order { get; set; }
    public void Present(IEnumerable<MenuPacket> packets)
    {
        // Copies from the previous frame are released first; the quads that used them are dropped
        // when SetLayer replaces the old layer below.
        foreach (var texture in _copies) _overlay.UnregisterAtlas(texture);
        _copies.Clear();
        var layer = new OverlayLayer { VirtualWidth = (int)Frame.X, VirtualHeight = (int)Frame.Y, Order = Order };
        layer.Pin(OverlayPin.Center);
        // Texture page and window state persist from one packet to the next, but every Present
        // starts again from zero.
        int texp = 0;
        uint texw = 0;
        var white = Vector4.One;
        var zeroUv = new[] { Vector2.Zero, Vector2.Zero, Vector2.Zero, Vector2.Zero };
        // Maps a whole decoded image onto the corner order used here: top-left, top-right,
        // bottom-left, bottom-right.
        var rectUv = new[] { Vector2.Zero, Vector2.UnitX, Vector2.UnitY, Vector2.One };
        foreach (var packet in packets)
        {
            var words = packet.Words;
            int i = 0;
            // A vertex word packs signed 16-bit X in the low half and Y in the high half, so
            // 0xfff0_0008 gives (8, -16).
            Vector2 Point(int at) => new((short)(words[at] & 0xffffu), (short)(words[at] >> 16));
            while (i < words.Length)
            {
                // The unsigned shift keeps the command byte in 0 to 255 even when the top bit of
                // the word is set.
                int command = (int)words[i] >>> 24;
                if (command == 0xe1) { texp = (int)words[i] & 0x7ff; ++i; continue; }
                if (command == 0xe2) { texw = words[i] & 0xfffff; ++i; continue; }
                // Other state words, zero words and command 1 are stepped over one word at a time
                // with nothing drawn.
                if (command >= 0xe2 && command <= 0xe6 || words[i] == 0 || command == 1)
                { ++i; continue; }
                if (command == 0x80)
                {
                    // VRAM-to-VRAM copy: the source rectangle is decoded and drawn
                    // at the destination, less the draw offset.
                    int clut = (int)words[i + 1] & 0xffff;
                    int page = (int)words[i + 1] >>> 16;
                    int x = ((int)words[i + 2] & 0xffff) - DrawAreaX;
                    int y = ((int)words[i + 2] >>> 16) - DrawAreaY;
                    int width = (int)words[i + 3] & 0xffff;
                    int height = (int)words[i + 3] >>> 16;
                    if (Vram != null && width > 0 && height > 0)
                    {
                        // The low and high halves of word i+1 are passed to DecodeDirect together
                        // with the size.
                        var image = Vram.DecodeDirect(clut, page, width, height);
                        string texture =
                            _prefix + "copy:" + ++_copySeq;
                        _overlay.RegisterAtlas(texture, new(width, height,
                            RasterFormat.Rgba8, image.Pixels));
                        _copies.Add(texture);
                        var origin = new Vector2(x, y);
                        layer.Quad(texture, new[] { origin,
                            origin + new Vector2(width, 0),
                            origin + new Vector2(0, height),
                            origin + new Vector2(width, height) },
                            rectUv, new[] { white, white, white, white }, OverlayBlend.Normal);
                    }
                    // A copy always spans four words, including when it is skipped for a zero size
                    // or a missing Vram.
                    i += 4; continue;
                }
                if (command is >= 0x2c and <= 0x2f or >= 0x3c and <= 0x3f)
                {
                    // Commands from 0x3c carry a colour word per corner, so each corner takes
                    // three words (colour, vertex, texcoord) rather than two.
                    bool isShaded = command >= 0x34;
                    bool isSemi = (command & 2) != 0;
                    bool isRaw = (command & 1) != 0;
                    int stride = isShaded ? 3 : 2;
                    int at = i;
                    int Xy(int corner) => at + 1 + corner * stride;
                    int Uv(int corner) => Xy(corner) + 1;
                    // The palette comes from the high half of the first texcoord word and the
                    // texture page from the high half of the second.
                    int clut = (int)words[Uv(0)] >>> 16;
                    int page = (int)words[Uv(1)] >>> 16 & 0xffff;
                    var us = new int[] { (int)words[Uv(0)] & 0xff, (int)words[Uv(1)] & 0xff,
                                         (int)words[Uv(2)] & 0xff, (int)words[Uv(3)] & 0xff };
                    var vs = new int[] { (int)words[Uv(0)] >> 8 & 0xff, (int)words[Uv(1)] >> 8 & 0xff,
                                         (int)words[Uv(2)] >> 8 & 0xff, (int)words[Uv(3)] >> 8 & 0xff };
                    // The quad is textured from the bounding box of its four texcoords, which
                    // becomes a single decoded texture.
                    int minU = Math.Min(Math.Min(us[0], us[1]), Math.Min(us[2], us[3]));
                    int maxU = Math.Max(Math.Max(us[0], us[1]), Math.Max(us[2], us[3]));
                    int minV = Math.Min(Math.Min(vs[0], vs[1]), Math.Min(vs[2], vs[3]));
                    int maxV = Math.Max(Math.Max(vs[0], vs[1]), Math.Max(vs[2], vs[3]));
                    // Clip the square to the texture page's right and bottom edges,
                    // since the coordinates wrap around them on PlayStation.
                    int height = Math.Min(maxV - minV + 1, 256 - minV);
                    // Example: texcoords spanning U 200 to 255 give a width of 56; a box can never
                    // reach past 255.
                    int widthBase = Math.Min(maxU - minU + 1, 256 - minU);
                    int depth = page >> 7 & 3, per = depth switch { 0 => 4, 1 => 2, _ => 1 };
                    // Drops the last column when it would fall at or beyond VRAM column 1024: page
                    // X index 15 (column 960), 15-bit texels, minU 0 and width 65 gives 960 + 64 =
                    // 1024, so the width becomes 64.
                    if ((page & 15) * 64 + (minU + widthBase - 1) / per >= 1024
                        && widthBase > 1)
                        --widthBase;
                    int mode = page >> 5 & 3;
                    // For modes 1 to 3 the texels are split by their mask bit into an opaque pass
                    // and a blended pass; mode 0 is decoded as one texture with the semi flag
                    // handed to DecodePage.
                    bool masked = isSemi && mode != 0;
                    string texture = masked
                        ? Sprite(page, 0, clut, minU, minV, widthBase, height, true)
                        : Texture(page, clut, minU, minV, widthBase, height, isSemi && mode == 0);
                    var tints = new Vector4[4];
                    for (int corner = 0; corner < 4; corner++)
                    {
                        // Shaded corner colours sit three words apart starting at i; flat quads
                        // reuse word i for every corner.
                        var tint = isRaw ? white : Shade(isShaded ? words[i + corner * 3] : words[i]);
                        if (isSemi && mode == 3)
                            tint = new Vector4(tint.X * 0.25f, tint.Y * 0.25f, tint.Z * 0.25f, tint.W);
                        // The additive modes draw with alpha equal to the brightest channel,
                        // clamped to 1.
                        if (isSemi && (mode == 1 || mode == 3))
                            tint = new Vector4(tint.X, tint.Y, tint.Z,
                                Math.Clamp(MathF.Max(tint.X, MathF.Max(tint.Y, tint.Z)), 0, 1));
                        tints[corner] = tint;
                    }
                    var corners = new[] { Point(Xy(0)), Point(Xy(1)), Point(Xy(2)), Point(Xy(3)) };
                    var graphics = new Vector2[4];
                    // Example: texcoords 0 and 15 with minU 0 and widthBase 16 give U of 0 and
                    // 15/16.
                    for (int corner = 0; corner < 4; corner++)
                        graphics[corner] = new Vector2(
                            (us[corner] - minU) / (float)widthBase,
                            (vs[corner] - minV) / (float)height);
                    if (masked)
                    {
                        // Mask-clear texels go first with no blending, so the blended pass of
                        // mask-bit texels lands on top; for this pass mode 3 tints are scaled back
                        // up by four and the additive modes' alpha is opaque again.
                        layer.Quad(Sprite(page, 0, clut, minU, minV, widthBase, height, false),
                            corners, graphics, Unblended(tints, mode), OverlayBlend.Normal);
                    }
                    layer.Quad(texture, corners, graphics, tints,
                        isSemi ? Blend(mode) : OverlayBlend.Normal);
                    // Twelve words for the shaded form (four corners of three), nine for the flat
                    // form (one colour plus four corners of two).
                    i += isShaded ? 12 : 9;
                }
                else if (command is >= 0x20 and <= 0x23)
                {
                    bool semi = (command & 2) != 0;
                    var colour = Flat(words[i], semi, texp);
                    // A flat triangle is drawn as a quad whose last corner repeats the third
                    // vertex.
                    layer.Quad(null, new[] { Point(i + 1), Point(i + 2), Point(i + 3), Point(i + 3) },
                        zeroUv, new[] { colour, colour, colour, colour },
                        semi ? Blend(texp >> 5 & 3) : OverlayBlend.Normal);
                    i += 4;
                }
                else if (command is >= 0x28 and <= 0x2b)
                {
                    bool semi = (command & 2) != 0;
                    var colour = Flat(words[i], semi, texp);
                    layer.Quad(null, new[] { Point(i + 1), Point(i + 2), Point(i + 3), Point(i + 4) },
                        zeroUv, new[] { colour, colour, colour, colour },
                        semi ? Blend(texp >> 5 & 3) : OverlayBlend.Normal);
                    i += 5;
                }
                else if (command is >= 0x30 and <= 0x33)
                {
                    // Shaded triangle: colour and vertex in turn; the third
                    // corner is repeated to close the quad.
                    bool semi = (command & 2) != 0;
                    var last = Flat(words[i + 4], semi, texp);
                    layer.Quad(null, new[] { Point(i + 1), Point(i + 3), Point(i + 5), Point(i + 5) },
                        zeroUv, new[] { Flat(words[i], semi, texp), Flat(words[i + 2], semi, texp),
                            last, last },
                        semi ? Blend(texp >> 5 & 3) : OverlayBlend.Normal);
                    i += 6;
                }
                else if (command is >= 0x38 and <= 0x3b)
                {
                    // Shaded quad: alternating colour and vertex words, eight.
                    bool semi = (command & 2) != 0;
                    layer.Quad(null, new[] { Point(i + 1), Point(i + 3), Point(i + 5), Point(i + 7) },
                        zeroUv, new[] { Flat(words[i], semi, texp), Flat(words[i + 2], semi, texp),
                            Flat(words[i + 4], semi, texp), Flat(words[i + 6], semi, texp) },
                        semi ? Blend(texp >> 5 & 3) : OverlayBlend.Normal);
                    i += 8;
                }
                else if (command is >= 0x40 and <= 0x4f)
                {
                    bool semi = (command & 2) != 0;
                    // From 0x48 the vertex list runs on until a terminator word; before that a
                    // line has exactly two vertices.
                    bool shaded = command >= 0x48;
                    var colour = Flat(words[i], semi, texp);
                    int next = shaded ? i + 1 : i + 3;
                    if (shaded)
                        while (next < words.Length && (words[next] & 0xf000f000u) != 0x50005000u) ++next;
                    var blend = semi ? Blend(texp >> 5 & 3) : OverlayBlend.Normal;
                    // One segment per neighbouring pair of vertices, all in the single colour of
                    // word i.
                    for (int point = i + 1; point + 1 < next; point++)
                        EmitSegment(layer, Point(point), Point(point + 1),
                            colour, blend, zeroUv);
                    // Moves past the terminator for lists; a plain line is three words.
                    i = shaded ? next + 1 : i + 3;
                }
                else if (command is >= 0x64 and <= 0x67 or >= 0x74 and <= 0x77 or >= 0x7c and <= 0x7f)
                {
                    // Textured rectangle: colour, corner, then texcoord and palette;
                    // the sized forms are 8x8 or 16x16, the free form carries its
                    // size in a fourth word.
                    bool semi = (command & 2) != 0;
                    bool raw = (command & 1) != 0;
                    bool sized = command >= 0x74;
                    var origin = Point(i + 1);
                    // The free form packs width in the low half of word i+3 and height in the high
                    // half.
                    int width = sized ? (command >= 0x7c ? 16 : 8) : (int)words[i + 3] & 0xffff;
                    int height = sized ? width : (int)(words[i + 3] >> 16);
                    int u = (int)words[i + 2] & 0xff;
                    int v = (int)words[i + 2] >>> 8 & 0xff;
                    int clut = (int)words[i + 2] >>> 16;
                    if (width > 0 && height > 0)
                    {
                        var tint = raw ? white : Shade(words[i]);
                        int mode = texp >> 5 & 3;
                        var corners = new[] { origin, origin + new Vector2(width, 0),
                            origin + new Vector2(0, height), origin + new Vector2(width, height) };
                        if (!semi)
                        {
                            // Opaque rectangles use the texture page and window from the latest E1
                            // and E2 words, with every non-zero texel kept.
                            layer.Quad(Sprite(texp, texw, clut, u, v, width, height, null),
                                corners, rectUv, new[] { tint, tint, tint, tint }, OverlayBlend.Normal);
                        }
                        else
                        {
                            // Mode 0 averages via half alpha, mode 3 adds a quarter of the colour,
                            // and modes 1 and 2 keep the tint unchanged.
                            var blended = mode switch
                            {
                                0 => new Vector4(tint.X, tint.Y, tint.Z, 0.5f),
                                3 => new Vector4(tint.X * 0.25f, tint.Y * 0.25f, tint.Z * 0.25f, tint.W),
                                _ => tint,
                            };
                            // Texels with a clear mask bit are drawn opaque first, then texels
                            // with the bit set are blended on top.
                            layer.Quad(Sprite(texp, texw, clut, u, v, width, height, false),
                                corners, rectUv, new[] { tint, tint, tint, tint }, OverlayBlend.Normal);
                            layer.Quad(Sprite(texp, texw, clut, u, v, width, height, true),
                                corners, rectUv, new[] { blended, blended, blended, blended }, Blend(mode));
                        }
                    }
                    // Sized forms have no size word, so they take three words and the free form
                    // four.
                    i += sized ? 3 : 4;
                }
                else if (command is >= 0x60 and <= 0x63)
                {
                    // Solid rectangle: size is `0xhhhh wwww` at i+2.
                    bool semi = (command & 2) != 0;
                    var origin = Point(i + 1);
                    int width = (int)words[i + 2] & 0xffff;
                    int height = (int)words[i + 2] >>> 16;
                    var colour = Flat(words[i], semi, texp);
                    if (width > 0 && height > 0)
                        layer.Quad(null, new[] { origin, origin + new Vector2(width, 0),
                            origin + new Vector2(0, height), origin + new Vector2(width, height) },
                            zeroUv, new[] { colour, colour, colour, colour },
                            semi ? Blend(texp >> 5 & 3) : OverlayBlend.Normal);
                    // A solid rectangle takes three words whether or not it is drawn.
                    i += 3;
                }
                else
                {
                    // Any command byte no branch handles stops the frame with an exception, and no
                    // layer is set for that Present.
                    throw new InvalidOperationException(
                        $"The menu presenter has no drawing for GPU command {command:x2}.");
                }
            }
        }
        // Replaces whatever this layer showed before with the quads built above.
        _overlay.SetLayer(_layerId, layer);
    }

    public void Clear() => _overlay.ClearLayer(_layerId);
    /// <summary>
    /// Only the additive modes are undone: mode 3 tints are multiplied by four and both modes get
    /// alpha 1 again.
    /// </summary>
    private static Vector4[] Unblended(Vector4[] tints, int blend) => blend is not (1 or 3) ? tints :
        tints.Select(t => blend == 3 ? new Vector4(t.X * 4, t.Y * 4, t.Z * 4, 1) : t with { W = 1 }).ToArray();
    /// <summary>
    /// Draws a line as a one-pixel-thick quad that covers both endpoints.
    /// </summary>
    private static void EmitSegment(OverlayLayer layer, Vector2 from, Vector2 to,
        Vector4 colour, OverlayBlend blend, Vector2[] zeroUv)
    {
        var delta = to - from;
        // A line counts as horizontal when its X change is at least its Y change, so exact
        // diagonals count as horizontal.
        bool horizontal = MathF.Abs(delta.Y) <= MathF.Abs(delta.X);
        var start = from; var end = to;
        if (horizontal ? start.X > end.X : start.Y > end.Y) (start, end) = (end, start);
        var perpendicular = horizontal ? new Vector2(1, 0) : new Vector2(0, 1);
        var along = horizontal ? new Vector2(0, 1) : new Vector2(1, 0);
        // Example: (10,5) to (2,7) is horizontal and is swapped to start (2,7), giving corners
        // (2,7), (11,5), (2,8) and (11,6).
        layer.Quad(null, new[] { start, end + perpendicular, start + along,
            end + perpendicular + along }, zeroUv, new[] { colour, colour, colour, colour }, blend);
    }

    /// <summary>
    /// Returns 0 to 5 for the six named menu actions and -1 for any other string.
    /// </summary>
    internal static int MapMenuButton(string action) => action switch
    {
        "ui_right" => 0, "ui_down" => 1, "ui_left" => 2, "ui_up" => 3,
        "ui_accept" => 4, "ui_cancel" => 5, _ => -1,
    };
    /// <summary>
    /// Mode 2 subtracts, modes 1 and 3 add, and mode 0 and any other value draw normally.
    /// </summary>
    private static OverlayBlend Blend(int rate) => rate switch
    {
        2 => OverlayBlend.Subtract, 1 or 3 => OverlayBlend.Add,
        _ => OverlayBlend.Normal,
    };
    /// <summary>
    /// Texture tints treat 128 as neutral: 0x80 gives 1.0, 0xff gives about 1.99, and the result is
    /// capped at 2.
    /// </summary>
    private static Vector4 Shade(uint word) => new(
        Math.Min(2f, (word & 0xffu) / 128f),
        Math.Min(2f, (word >> 8 & 0xffu) / 128f),
        Math.Min(2f, (word >> 16 & 0xffu) / 128f),
        1f);

    /// <summary>
    /// Untextured colours scale 0 to 255 onto 0 to 1; the mode argument is the whole texture-page
    /// value, and its blend bits are extracted here.
    /// </summary>
    private static Vector4 Flat(uint word, bool semi, int mode)
    {
        var c = new Vector4((word & 0xffu) / 255f, (word >> 8 & 0xffu) / 255f,
            (word >> 16 & 0xffu) / 255f, 1f);
        if (!semi) return c;
        return (mode >> 5 & 3) switch
        {
            0 => new(c.X, c.Y, c.Z, 0.5f),  // background plus forward half.
            2 => new(0, 0, 0, MathF.Max(c.X, MathF.Max(c.Y, c.Z))), // Minus, over black.
            3 => new(c.X * 0.25f, c.Y * 0.25f, c.Z * 0.25f, 1), // Plus a quarter.
            _ => c,
        };
    }

    private string Texture(int page, int clut, int u, int v, int width, int height, bool semi)
    {
        // The key holds every input to the decode, so any difference in page, palette, box or semi
        // flag yields a separate atlas.
        var key = $"{_prefix}{page:x4}-{clut:x4}-{u}-{v}-{width}-{height}-{(semi ? 1 : 0)}";
        if (_textures.Contains(key)) return key;
        var image = (Vram ?? throw new InvalidOperationException("The menu presenter has no VRAM."))
            .DecodePage(page & 511, clut, u, v, width, height, semi);
        // A VRAM halfword holds four 4-bit texels, two 8-bit texels or one 15-bit texel.
        int depth = page >> 7 & 3, per = depth switch { 0 => 4, 1 => 2, _ => 1 };
        int left = (page & 15) * 64, top = (page >> 4 & 1) * 256;
        // Example: 4-bit texels with u 6 and width 8 read halfwords 1 to 3 past the page's left
        // edge, so the view is 3 columns wide.
        _reads[key] = (View:
            new(left + u / per, top + v, (u + width - 1) / per - u / per + 1, height),
            Clut: (depth < 2
                ? new RectI((clut & 63) * 16, clut >> 6 & 1023, depth == 0 ? 16 : 256, 1)
                : default));
        _overlay.RegisterAtlas(key, new(image.Width, image.Height, RasterFormat.Rgba8, image.Pixels));
        _textures.Add(key);
        return key;
    }

    // Decodes a rectangle texel by texel as the GPU resolves it: the texture
    // window is applied to each coordinate, then the palette lookup, and `stp`
    // keeps only the texels whose mask bit matches it.
    private string Sprite(int mode, uint window, int clut, int u, int v, int width, int height,
        bool? stp)
    {
        // The stp part of the key is 2 for all texels, 1 for mask-bit texels only and 0 for clear
        // ones.
        var key = $"{_prefix}s{mode & 511:x3}-{window:x5}-{clut:x4}-{u}-{v}-{width}-{height}-{(stp switch { null => 2, true => 1, false => 0 })}";
        if (_textures.Contains(key)) return key;
        var vram = Vram ?? throw new InvalidOperationException("The menu presenter has no VRAM.");
        // Bits 0 to 9 of the window choose which coordinate bits are replaced, in steps of eight
        // texels, and bits 10 to 19 supply the replacement bits.
        int offX = ((int)window & 31) * 8, offY = ((int)window >>> 5 & 31) * 8;
        int maskX = ((int)window >>> 10 & 31) * 8, maskY = ((int)window >>> 15 & 31) * 8;
        int depth = mode >> 7 & 3, per = depth switch { 0 => 4, 1 => 2, _ => 1 };
        int span = 16 / per, left = (mode & 15) * 64;
        // Bit 4 of the page adds 256 rows and bit 11 adds 512.
        int top = (mode >> 4 & 1) * 256 | (mode >> 11 & 1) * 512;
        int clutX = (clut & 63) * 16, clutY = clut >> 6 & 511;
        var image = new RgbaImage(width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Coordinates wrap at 256 inside the page before the window is applied.
                int lu = (u + x) & 255, lv = (v + y) & 255;
                lu = (lu & ~offX) | (maskX & offX);
                lv = (lv & ~offY) | (maskY & offY);
                // Reads the halfword holding this texel, wrapping X at 1024 and Y at 512.
                int slot = vram[left + lu / per & 1023, (top + lv) & 511];
                // Example: a 4-bit texel at lu 5 is nibble 1 of halfword 1, so the slot is shifted
                // right by 4 and masked to 15 to index the palette.
                int texel = per == 1 ? slot
                    : vram[clutX + (slot >> lu % per * span & ((1 << span) - 1)) & 1023, clutY];
                // A texel value of 0 is transparent and leaves the pixel untouched.
                if (texel == 0) continue;
                if (stp != null && ((texel & 0x8000) != 0) != stp.Value) continue;
                PsxVram.Color((ushort)texel, image.Pixels.AsSpan((y * width + x) * 4, 4), false);
                // Any texel that gets drawn is made fully opaque here.
                image.Pixels[(y * width + x) * 4 + 3] = 255;
            }
        }
        // The whole page is recorded because the window can reach any texel in it; a page running
        // past column 1024 records the full row band instead.
        _reads[key] = (
            View: left + 256 / per > 1024
                ? new RectI(0, top, 1024, 256)
                : new RectI(left, top, 256 / per, 256),
            Clut: per == 1 ? default : new RectI(clutX, clutY, per == 4 ? 16 : 256, 1));
        _overlay.RegisterAtlas(key, new(image.Width, image.Height, RasterFormat.Rgba8, image.Pixels));
        _textures.Add(key);
        return key;
    }

    /// <summary>
    /// Drops every cached and copy texture, so the next Present decodes everything again.
    /// </summary>
    public void Invalidate()
    {
        foreach (var copy in _copies) _overlay.UnregisterAtlas(copy);
        _copies.Clear();
        foreach (var texture in _textures) _overlay.UnregisterAtlas(texture);
        _textures.Clear();
        _reads.Clear();
    }

    // Unloads every texture read from the given VRAM area, or through a
    // palette in it. The next draw with the key finds it gone and makes a
    // fresh one.
    public void Invalidate(int x, int y, int width, int height)
    {
        var area = new RectI(x, y, width, height);
        List<string>? stale = null;
        foreach (var (key, (view, clut)) in _reads)
        {
            // Palettes count only when one was read, since a zero-width Clut never intersects.
            if (!view.Intersects(area) && !(clut.W > 0 && clut.Intersects(area))) continue;
            (stale ??= new()).Add(key);
        }
        if (stale == null) return;
        // Keys are gathered first because the dictionary cannot change while it is being
        // enumerated.
        foreach (string key in stale)
        {
            _overlay.UnregisterAtlas(key);
            _textures.Remove(key);
            _reads.Remove(key);
        }
    }

    /// <summary>
    /// Removes the layer first, then releases every atlas this presenter registered.
    /// </summary>
    public void Dispose() { Clear(); Invalidate(); }
}
