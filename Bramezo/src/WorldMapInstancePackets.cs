using System;
using Bramezo.Menu;

namespace Bramezo;

/// <summary>
/// A model's own subpacket overrides as its script left them this frame, written over a 160-byte packet block.
/// </summary>
public sealed class WorldMapInstancePackets {
    // One code and one colour per buffer parity.
    public readonly int?[] Code = new int?[2]; //          out subpacket+0x07

    public readonly (byte R, byte G, byte B)?[] Colour = new (byte, byte, byte)?[2]; // out subpacket+0x04..0x06
    public int Stride { get; private set; }               //              distance between the two subpackets
    public int? Length { get; private set; }              //            out subpacket+0x03
    public int? Page { get; private set; }                //   out subpacket+0x16/0x17
    public int? Clut { get; private set; }                //   out subpacket+0x0e/0x0f

    /// <summary>The Gear glow: page 832,256 with blend mode 3, the CLUT at 256,511 and a mid-grey tint.</summary>
    public void Glow() => Set(40, 9, 0x2e, TexturePage(1, 3, 832, 256), ClutWord(256, 511),
        (0x80, 0x80, 0x80));

    /// <summary>A beam: page 768,256 with the caller's blend mode, the CLUT at 0,511 and a blue tint.</summary>
    public void Beam(int abr) => Set(40, 9, 0x2e, TexturePage(0, abr, 768, 256), ClutWord(0, 511),
        (0x3c, 0x3c, 0xc0));

    /// <summary>
    /// Bits 5 and 6 of the page word, or 0 while no page is set.
    /// </summary>
    public int Abr => Page is { } page ? page >> 5 & 3 : 0;      // the page's blend mode

    /// <summary>Colours this model's subpackets in one buffer.</summary>
    public void Tint(int buffer, int stride, int r, int g, int b) {
        // The first Tint fixes Stride from 0, and a later one with another stride throws.
        if (Stride != 0 && Stride != stride)
            throw new InvalidOperationException(
                $"A colour writer of {stride:x}-byte packets ran over packets of {Stride:x} bytes.");
        Stride = stride;
        Colour[buffer & 1] = ((byte)r, (byte)g, (byte)b);
    }

    /// <summary>Clears the semi-transparency bit of one buffer's code and resets its tint to full intensity.</summary>
    public void Opaque(int buffer, int stride) {
        // Unlike Tint, this never sets Stride, so it must already match.
        if (Stride != stride)
            throw new InvalidOperationException(
                $"The opaque write of {stride:x}-byte packets ran over packets of {Stride:x} bytes.");
        // 0xfd clears bit 1, the bit SemiTransparent reads. A null code stays null.
        Code[buffer & 1] = Code[buffer & 1] is { } code ? code & 0xfd : null;
        Colour[buffer & 1] = (128, 128, 128);
    }

    /// <summary>The 160-byte block: two buffer halves of 80 bytes, each with two subpackets <see cref="Stride"/>
    /// bytes apart.</summary>
    public byte[] Bytes() {
        var result = new byte[0xa0];
        for (var parity = 0; parity < 2; parity++) {
            for (var subpacket = 0; subpacket < 2; subpacket++) {
                // Parity 1, subpacket 1 at stride 40 starts at 80 + 40 = 120. Its last field,
                // +0x17, lands at 143, inside the 160 bytes.
                var offset = parity * (0xa0 / 2) + subpacket * Stride;
                if (Length is { } length) result[offset + 3] = (byte)length;
                if (Colour[parity] is (var red, var green, var blue)) {
                    result[offset + 4] = red;
                    result[offset + 5] = green;
                    result[offset + 6] = blue;
                }

                // A per-buffer code wins. Without one, a semi-transparent model still gets code 2.
                if (Code[parity] is { } code) result[offset + 7] = (byte)code;
                else if (ModelSemi) result[offset + 7] = 2;
                if (Clut is { } clut) {
                    result[offset + 0x0e] = (byte)clut;
                    result[offset + 0x0f] = (byte)(clut >> 8);
                }

                if (Page is { } page) {
                    result[offset + 0x16] = (byte)page;
                    result[offset + 0x17] = (byte)(page >> 8);
                }
            }
        }

        return result;
    }

    public bool SemiTransparent(int buffer) => Code[buffer & 1] is { } code ? (code & 0x02) != 0 : ModelSemi;

    /// <summary>Page only: page 384,0 with the caller's blend mode.</summary>
    public void Veil(int abr) => Set(40, 9, 0x2e, TexturePage(0, abr, 384, 0), null, null);

    /// <summary>A light: page 704,256 with the caller's blend mode, code 0x26 and a black tint.</summary>
    public void Light(int abr) => Set(32, 7, 0x26, TexturePage(0, abr, 704, 256), null,
        (0x00, 0x00, 0x00));

    /// <summary>Marks the model semi-transparent with its own page.</summary>
    public void SemiTransparentPage(int page) {
        // Sets no Length or Code, so Bytes writes only the page and the code 2 fallback.
        Stride = 40;
        Page = page;
        ModelSemi = true;
    }

    public bool ModelSemi { get; private set; }

    /// <summary>
    /// Both buffers take the same code. CLUT and colour are written only when given, so Veil keeps
    /// earlier ones.
    /// </summary>
    private void Set(int stride, int length, int code, int page, int? clut, (byte, byte, byte)? colour) {
        (Stride, Length, Code[0], Code[1], Page) =
            (stride, length, code, code, page);
        if (clut is { } word) Clut = word;
        if (colour is { } rgb) Colour[0] = Colour[1] = rgb;
    }

    public static int TexturePage(int depth, int abr, int x, int y) => MenuPacket.Page(depth, abr, x, y);

    /// <summary>
    /// The ushort cast keeps the CLUT word at 16 bits with no sign extension.
    /// </summary>
    public static int ClutWord(int x, int y) => (int)((ushort)MenuPacket.Clut(x, y));
}
