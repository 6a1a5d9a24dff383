/*
 * Builds ShopInterfaceData from disc files. Textures and glyph quads come from MenuBundleGlyphs,
 * whose container is uploaded into a fresh PsxVram so that eight glyph pages can be decoded again
 * with half-transparent STP texels. Layout tables in directory file 16/7 are compared with fixed
 * values first, and any mismatch throws. Names, prices, counts, descriptions and shop text are
 * then collected as encoded byte strings under label ids and rendered with LabelRaster.Render,
 * leaving out entries that render to null. Cursor positions are read from the same file last.
 */
using System.Buffers.Binary;

namespace Bramezo.Disc;

// The decoded parts the interface builder needs.
public sealed class ShopInterfaceData
{
    public required Dictionary<string, RgbaImage> Textures { get; init; }
    public required InterfaceQuad[][] Glyphs { get; init; }
    /// <summary>
    /// Rendered label images, keyed first by label id and then by entry number.
    /// </summary>
    public required Dictionary<string, Dictionary<int, RgbaImage>> Labels { get; init; }
    /// <summary>
    /// Item ids from the price list whose description entry read as null.
    /// </summary>
    public required HashSet<int> EmptyDescriptions { get; init; }
    public required Dictionary<string, RgbaImage> Averages { get; init; }
    /// <summary>
    /// Seven (X, Y) pairs taken from the overlay.
    /// </summary>
    public required (int X, int Y)[] Cursors { get; init; }
}

// Reads the shop interface's textures, glyphs, layout tables and labels from
// the disc.
public static class ShopInterfaceSource
{
    private const long Base = 0x801C_5000;

    public static ShopInterfaceData Load(
        BramezoDisc disc, BramezoFont font,
        IReadOnlyDictionary<int, uint> prices, IReadOnlyDictionary<int, uint> salePrices)
    {
        var parts = MenuBundleGlyphs.Load(disc, "shop.ui.");
        byte[][] bundle = parts.Parts;
        var textures = parts.Textures;
        var glyphs = parts.Glyphs;
        var vram = new PsxVram();
        ModelTextures.Upload(vram, parts.Container, false);
        var averages = new Dictionary<string, RgbaImage>(StringComparer.Ordinal);
        // Glyph quads 253 to 260 each get an "-average" texture decoded with semiTransparent on.
        // When two quads share a texture id, TryAdd keeps the first.
        for (int halfMenu = 253; halfMenu <= 260; halfMenu++)
        {
            var quad = glyphs[halfMenu][0];
            string id = quad.Texture;
            // After the prefix, the id splits on '-' into page status and CLUT in hex, then u and
            // v in decimal; these go back into DecodePage with the quad's size.
            string[] fields = id["shop.ui.".Length..].Split('-');
            averages.TryAdd(
                $"{id}-average",
                vram.DecodePage(
                    Convert.ToInt32(fields[0], 16), Convert.ToInt32(fields[1], 16),
                    int.Parse(fields[2]), int.Parse(fields[3]), quad.Width, quad.Height, true));
        }

        // Check the original overlay's layout tables against the values the
        // interface is built for.
        byte[] overlay = disc.DirectoryFile(16, 7);
        // Overlay addresses are virtual, relative to its load address.
        static int Offset(long address) => (int)(address - Base);
        // Each table is read as little-endian 32-bit ints at Offset(address) + i * 4. For example,
        // 0x801D_1F54 maps to byte 0xCF54 of the overlay.
        if (!Enumerable.Range(0, 8).Select(i => BinaryPrimitives.ReadInt32LittleEndian(
                overlay.AsSpan(Offset(0x801D_1F54) + i * 4))).SequenceEqual(
                [265, 309, 266, 310, 267, 311, 0xFFFF, 0xFFFF]))
            throw new InvalidDataException("Unverified original shop main menu.");
        if (!Enumerable.Range(0, 8).Select(i => BinaryPrimitives.ReadInt32LittleEndian(
                overlay.AsSpan(Offset(0x801D_1F8C) + i * 4))).SequenceEqual(
                [272, 315, 273, 314, 274, 313, 275, 312]))
            throw new InvalidDataException("Unverified original sell categories.");
        if (!Enumerable.Range(0, 6).Select(i => BinaryPrimitives.ReadInt32LittleEndian(
                overlay.AsSpan(Offset(0x801D_2248) + i * 4))).SequenceEqual(
                [232, 78, 232, 88, 232, 100]))
            throw new InvalidDataException("Unverified original shop money positions.");
        // The nine values must be 72, 98 and so on up to 280, spaced 26 apart.
        if (!Enumerable.Range(0, 9).Select(i => BinaryPrimitives.ReadInt32LittleEndian(
                overlay.AsSpan(Offset(0x801D_21CC) + i * 4))).SequenceEqual(Enumerable.Range(0, 9).Select(i => 72 + 26 * i)))
            throw new InvalidDataException("Unverified original shop portrait positions.");
        var segments = ResourceContainer.Split(
            BramezoDisc.Unpack(disc.DirectoryFile(1, 5)), ascending: true);
        var itemSegments = ResourceContainer.Split(disc.DirectoryFile(16, 0), ascending: true);
        // Name tables by key: key 0 is the third segment of file 12/1, and keys 1 and 2 are
        // segments 1 and 2 of file 16/0, each unpacked.
        var names = new Dictionary<int, byte[]>
        {
            [0] = BramezoDisc.Unpack(ResourceContainer.Split(disc.DirectoryFile(12, 1), 1, 1024, ascending: true)[2]),
            [1] = BramezoDisc.Unpack(itemSegments[1]),
            [2] = BramezoDisc.Unpack(itemSegments[2]),
        };
        var descriptionSegments = new Dictionary<int, byte[]>
        {
            [0] = segments[22], [1] = segments[23], [2] = segments[17],
        };
        byte[] codes = segments[27];
        var labels = new Dictionary<string, Dictionary<int, byte[]>>(StringComparer.Ordinal);
        Dictionary<int, byte[]> Table(string name) =>
            labels.TryGetValue(name, out var table) ? table : (labels[name] = []);
        foreach (var (character, container) in descriptionSegments)
        {
            byte[] sourceTable = container;
            int entriesInContainer = BattleInterfaceSource.Entries(sourceTable, 1024);
            // The bound is the smallest of 256, the name table's length in 16-byte units, and the
            // description segment's entry count. Entry 0 is never read.
            int last = Math.Min(256, Math.Min(names[character].Length / 16, entriesInContainer));
            for (int index = 1; index < last; index++)
            {
                byte[]? bytes = BattleInterfaceSource.Entry(sourceTable, index, font.Lead);
                // Entries that read as null are left out. Keys are key * 256 + index, so key 1
                // entry 5 becomes 261.
                if (bytes != null)
                    Table("names")[character * 256 + index] = bytes;
            }
        }

        // A sorted copy of the price ids, so that descriptions are read in ascending id order.
        var prices2 = new SortedSet<int>(prices.Keys);
        foreach (var (propId, price) in prices)
            Table("prices")[propId] = Fixed(codes, price, 5);
        // Counts 0 to 99 are prepared in two widths: two characters under counts and five under
        // row_counts.
        for (int amount = 0; amount < 100; amount++)
        {
            Table("counts")[amount] = Fixed(codes, amount, 2);
            Table("row_counts")[amount] = Fixed(codes, amount, 5);
        }
        // A zero sale price is always present under id 0; a salePrices entry with id 0 overwrites
        // it.
        Table("sale_prices")[0] = Fixed(codes, 0, 5);
        foreach (var (propId, price) in salePrices)
            Table("sale_prices")[propId] = Fixed(codes, price, 5);

        var itemDescriptions = new Dictionary<int, byte[]>
        {
            // The description tables, keyed by the item id's high byte.
            [0] = BramezoDisc.Unpack(itemSegments[41]), [1] = BramezoDisc.Unpack(itemSegments[39]), [2] = BramezoDisc.Unpack(itemSegments[40]),
        };
        var emptyDescriptions = new HashSet<int>();
        foreach (int propId in prices2)
        {
            // The high byte picks the table and the low byte the entry. A high byte other than 0,
            // 1 or 2 makes the dictionary lookup throw.
            byte[] table = itemDescriptions[propId >> 8];
            // An index past the table's entry count throws, while an entry that exists but reads
            // as null goes into emptyDescriptions.
            if ((propId & 0xFF) >= BattleInterfaceSource.Entries(table, 1024))
                throw new InvalidDataException($"Missing original shop description {propId}.");
            byte[]? bytes = BattleInterfaceSource.Entry(table, propId & 0xFF, font.Lead);
            if (bytes != null)
                Table("descriptions")[propId] = bytes;
            else
                emptyDescriptions.Add(propId);
        }
        byte[] text = BramezoDisc.Unpack(bundle[3]);
        // Text entries 124 and 140 to 154 are required, and a null entry throws.
        foreach (int entry in new[] { 124 }.Concat(Enumerable.Range(140, 15)))
            Table("text")[entry] =
                BattleInterfaceSource.Entry(text, entry, font.Lead) ?? throw new InvalidDataException($"Missing original shop text {entry}.");
        var rendered = new Dictionary<string, Dictionary<int, RgbaImage>>(StringComparer.Ordinal);
        foreach (var (id, entries) in labels)
        {
            var images = rendered[id] = [];
            foreach (var (entry, bytes) in entries)
            {
                // Null renders are dropped, so an id's image dictionary can be smaller than its
                // byte table, or even empty.
                var image = LabelRaster.Render(font, bytes, disc);
                if (image != null)
                    images[entry] = image;
            }
        }

        // The cursor positions, X and Y read from two parallel tables.
        var cursors = Enumerable.Range(0, 7).Select(i =>
            (BinaryPrimitives.ReadInt32LittleEndian(overlay.AsSpan(Offset(0x801D_2194) + i * 4)),
             BinaryPrimitives.ReadInt32LittleEndian(overlay.AsSpan(Offset(0x801D_21B0) + i * 4)))).ToArray();

        return new ShopInterfaceData
        {
            Textures = textures, Glyphs = glyphs, Labels = rendered,
            EmptyDescriptions = emptyDescriptions, Averages = averages, Cursors = cursors,
        };
    }

    // A right-aligned decimal field, the machine's fixed-width number style:
    // each character is its two-byte code from the codes table, leading zero
    // bytes dropped.
    private static byte[] Fixed(byte[] codes, long value, int width)
    {
        var bytes = new List<byte>();
        // For example, value 42 with width 5 gives "   42". Each blank uses code 0xC3 and each
        // digit d uses code 16 + d. A value longer than width is not cut short.
        string text = value.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(width);
        foreach (char digit in text)
        {
            // Code c reads the byte pair at codes[c * 2] and codes[c * 2 + 1].
            int code = digit == ' ' ? 0xC3 : 16 + digit - '0';
            // SkipWhile drops only leading zeros, so a pair starting with 0 adds one byte and a
            // pair of two zeros adds none.
            bytes.AddRange(codes.AsSpan(code * 2, 2).ToArray().SkipWhile(b => b == 0));
        }
        return [.. bytes];
    }
}
