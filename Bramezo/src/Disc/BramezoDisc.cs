/*
 * VramPictureSet decodes texture pages from a PsxVram and caches them under string keys that
 * encode the status word, CLUT and optional rectangle, so a key can later be parsed back to
 * re-render the picture or list the VRAM word rectangles it depends on. Atlas keys add a hash of
 * the layout text, and pictures added through Picture keep their own render delegate. BramezoDisc
 * wraps an IBramezoDiscSource, turns directory-relative numbers into file indices and caches the
 * region read from the executable. Unpack expands the packed data format used by those files.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Bramezo.Disc;

public sealed class VramPictureSet
{
    private readonly PsxVram _vram;
    /// <summary>
    /// Render delegates and read rectangles for pictures added through Picture, so Render and Reads
    /// can replay them instead of parsing the key.
    /// </summary>
    private readonly Dictionary<string, Reader> _readers = new(StringComparer.Ordinal);

    public VramPictureSet(PsxVram vram, bool relocate = false)
    {
        _vram = vram;
        Relocate = relocate;
    }

    public Dictionary<string, RgbaImage> Pictures { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, AtlasLayout> Layouts { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Insertion order of keys; Add is only reached after a ContainsKey check, so each key is
    /// listed once.
    /// </summary>
    public List<string> Order { get; } = new();

    public bool Relocate { get; }

    public PsxVram Vram => _vram;

    private void Add(string key, RgbaImage image)
    {
        Pictures[key] = image;
        Order.Add(key);
    }

    /// <summary>
    /// An existing key returns at once, without calling render and keeping the earlier reader and
    /// reads.
    /// </summary>
    public string Picture(string key, Func<PsxVram, RgbaImage> render, params (int, int, int, int)[] reads)
    {
        if (Pictures.ContainsKey(key))
            return key;
        _readers[key] = new Reader(render, reads);
        Add(key, render(_vram));
        return key;
    }

    public void Remove(string key)
    {
        if (Pictures.Remove(key))
        {
            Order.Remove(key);
            _readers.Remove(key);
        }
    }

    /// <summary>
    /// Status and CLUT are four hex digits and the rectangle is decimal, e.g. status 0x1f, clut
    /// 0x7fc0, rect (0, 64, 32, 32) gives "texture-001f-7fc0-0-64-32-32".
    /// </summary>
    public static string Name(int status, int clut, (int, int, int, int)? rect = null)
    {
        string name = $"texture-{status:x4}-{clut:x4}";
        string suffix = rect is { } r
            ? FormattableString.Invariant($"-{r.Item1}-{r.Item2}-{r.Item3}-{r.Item4}")
            : "";
        return name + suffix;
    }

    /// <summary>
    /// Relocation happens before naming, so the key and the decode both use the relocated page;
    /// with no rectangle the full 256 by 256 page is decoded.
    /// </summary>
    public string Page(int status, int clut, (int, int, int, int)? rect = null)
    {
        if (Relocate)
            (status, clut) = ModelTextures.RelocatePage(status, clut);
        string key = Name(status, clut, rect);
        if (Pictures.ContainsKey(key))
            return key;
        var (u, v, width, height) = rect ?? (0, 0, 256, 256);
        Add(key, _vram.DecodePage(status, clut, u, v, width, height, false));
        return key;
    }

    /// <summary>
    /// Gives the key Page would use, without decoding or adding anything.
    /// </summary>
    public string PageName(int status, int clut, (int, int, int, int)? rect = null)
    {
        if (Relocate)
            (status, clut) = ModelTextures.RelocatePage(status, clut);
        return Name(status, clut, rect);
    }

    public string Atlas(int status, int clut, AtlasLayout layout, bool regionPictures = true)
    {
        if (Relocate)
            (status, clut) = ModelTextures.RelocatePage(status, clut);
        // Equal layouts produce equal Repr text and thus the same key, taken from the first 16 hex
        // characters of the SHA-256 of that text.
        string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(Repr(layout))));
        string key = $"texture-{status:x4}-{clut:x4}-atlas-" + hash.Substring(0, 16);
        if (Pictures.ContainsKey(key))
            return key;
        // The layout is stored under the atlas key so Render and Reads can rebuild the atlas from
        // the key alone.
        Layouts[key] = layout;
        if (regionPictures)
        {
            foreach (Region region in layout.Regions)
                Page(status, clut, (region.U, region.V, region.Width, region.Height));
        }
        Add(key, Compose(status, clut, layout));
        return key;
    }

    private RgbaImage Compose(int status, int clut, AtlasLayout layout)
    {
        var image = new RgbaImage(layout.Width, layout.Height);
        foreach (Region region in layout.Regions)
        {
            // Each region is decoded from its U, V rectangle, passed through EdgePadded(8), and
            // pasted at its X, Y place in the atlas.
            image.Paste(_vram.DecodePage(status, clut, region.U, region.V, region.Width, region.Height, false).EdgePadded(8), region.X, region.Y);
        }
        return image;
    }

    /// <summary>
    /// Lookup order is custom reader, then atlas layout, then plain page; a key that matches none
    /// must still parse, or Parse throws.
    /// </summary>
    public RgbaImage Render(string key)
    {
        if (_readers.TryGetValue(key, out Reader? reader))
            return reader.Render(_vram);
        var (status, clut, rect) = ParseAny(key);
        if (Layouts.TryGetValue(key, out AtlasLayout? layout))
            return Compose(status, clut, layout);
        var (u, v, width, height) = rect ?? (0, 0, 256, 256);
        return _vram.DecodePage(status, clut, u, v, width, height, false);
    }

    public IReadOnlyList<(int, int, int, int)> Reads(string key)
    {
        if (_readers.TryGetValue(key, out Reader? reader))
            return reader.Reads;
        var (status, clut, rect) = ParseAny(key);
        var reads = new List<(int, int, int, int)>();
        IEnumerable<(int, int, int, int)> areas;
        if (Layouts.TryGetValue(key, out AtlasLayout? layout))
            areas = layout.Regions.Select(r => (r.U, r.V, r.Width, r.Height));
        else
            areas = [rect ?? (0, 0, 256, 256)];
        foreach (var (u, v, width, height) in areas)
            reads.Add(PageWords(status, u, v, width, height));
        // Status bits 7 and 8 give the depth; depths 0 and 1 also read a one-row CLUT of 16 or 256
        // entries at x = (clut & 63) * 16, y = clut >> 6, clipped to the 1024-wide VRAM, e.g. clut
        // 0x7fc0 at depth 0 gives (0, 511, 16, 1).
        int depth = status >> 7 & 3;
        if (depth < 2)
        {
            reads.Add(((clut & 63) * 16, clut >> 6 & 1023, Math.Min(depth == 0 ? 16 : 256, 1024 - (clut & 63) * 16), 1));
        }
        return reads;
    }

    /// <summary>
    /// Converts a texel rectangle to VRAM words: depth 0 packs 4 texels per word, 1 packs 2, others
    /// 1; the end rounds up. For status 0x1f, u 10, width 7: first 2, end 5, giving x 962, y 256 +
    /// v, width 3.
    /// </summary>
    public static (int, int, int, int) PageWords(int status, int u, int v, int width, int height)
    {
        int texelsPerWord = (status >> 7 & 3) switch
        {
            0 => 4,
            1 => 2,
            _ => 1,
        };
        int first = u / texelsPerWord;
        int end = (u + width + texelsPerWord - 1) / texelsPerWord;
        return ((status & 15) * 64 + first, (status >> 4 & 1) * 256 + v, end - first, height);
    }

    private static (int, int, (int, int, int, int)?) ParseAny(string key)
    {
        int at = key.IndexOf("-atlas-", StringComparison.Ordinal);
        return Parse(at < 0 ? key : key.Substring(0, at));
    }

    /// <summary>
    /// Formats the layout as tuple text, with a trailing comma for a single region; atlas keys
    /// depend on this exact text, so any change here changes every atlas key.
    /// </summary>
    private static string Repr(AtlasLayout layout)
    {
        string[] regions = layout.Regions
            .Select(r => FormattableString.Invariant($"({r.U}, {r.V}, {r.Width}, {r.Height}, {r.X}, {r.Y})"))
            .ToArray();
        string list = regions.Length == 1 ? "(" + regions[0] + ",)" : "(" + string.Join(", ", regions) + ")";
        return FormattableString.Invariant($"({layout.Width}, {layout.Height}, {list})");
    }

    /// <summary>
    /// Only three parts (no rectangle) or seven parts (with rectangle) are accepted; anything else
    /// throws InvalidDataException.
    /// </summary>
    public static (int, int, (int, int, int, int)?) Parse(string key)
    {
        string[] parts = key.Split('-');
        if (parts.Length < 3 || parts[0] != "texture")
            throw new InvalidDataException("Not a page picture name: " + key + ".");
        int status = int.Parse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        int clut = int.Parse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (parts.Length == 7)
        {
            return (status, clut, (
                int.Parse(parts[3], CultureInfo.InvariantCulture),
                int.Parse(parts[4], CultureInfo.InvariantCulture),
                int.Parse(parts[5], CultureInfo.InvariantCulture),
                int.Parse(parts[6], CultureInfo.InvariantCulture)));
        }
        if (parts.Length == 3)
            return (status, clut, null);
        throw new InvalidDataException("Not a page rectangle name: " + key + ".");
    }

    public readonly record struct Region(int U, int V, int Width, int Height, int X, int Y);

    public sealed record AtlasLayout(int Width, int Height, Region[] Regions);

    private sealed record Reader(Func<PsxVram, RgbaImage> Render, (int, int, int, int)[] Reads);
}

public sealed class BramezoDisc : IDisposable
{
    /// <summary>
    /// Indices into Directories used by Field and Movie.
    /// </summary>
    public const int FileTableDirectory = 4;
    public const int MovieDirectory = 25;
    public const int KernelDirectory = 16;

    private readonly IBramezoDiscSource _source;
    private BramezoDiscRegion? _region;

    public BramezoDisc(IBramezoDiscSource source)
    {
        _source = source;
    }

    public static BramezoDisc OpenImage(string path) => new(new BramezoDiscImage(path));

    public static BramezoDisc OpenInstalled(string folder, BramezoDiscVerification verification = BramezoDiscVerification.Sizes)
        => new(new BramezoDiscInstall(folder, verification, null));

    public string Identifier => _source.Identifier;

    public int DiscNumber => BramezoDiscImage.DiscNumberOf(Identifier);

    /// <summary>
    /// Computed from the executable on first use and cached afterwards.
    /// </summary>
    public BramezoDiscRegion Region => _region ??= BramezoDiscImage.RegionOfExecutable(Executable());

    public bool IsJapanese => Region == BramezoDiscRegion.Japan;

    public IReadOnlyList<(int Offset, int Size)> Entries => _source.Entries;

    public IReadOnlyList<short> Directories => _source.Directories;

    /// <summary>
    /// An entry counts as empty when its size is not positive or its offset is 0 or 16777215.
    /// </summary>
    public static bool IsEmpty((int, int) entry)
        => entry.Item2 <= 0 || entry.Item1 is 0 or 16777215;

    public bool IsStream(int index) => _source.IsStream(index);

    public byte[] File(int index) => _source.File(index);

    public byte[] DirectoryFile(int directory, int number) => _source.File(Directories[directory] + number);

    /// <summary>
    /// Field numbers map to every second file after offset 182 in the file table directory, e.g.
    /// index 3 reads Directories[4] + 188.
    /// </summary>
    public byte[] Field(int index) => _source.File(Directories[FileTableDirectory] + index * 2 + 182);

    public byte[] Executable() => _source.Executable();

    public byte[] RawStream(int index) => _source.RawStream(index);

    /// <summary>
    /// File numbers in the movie directory start at 2, so fileNumber 2 is the directory's first
    /// entry.
    /// </summary>
    public byte[] Movie(int fileNumber) => _source.RawStream(Directories[MovieDirectory] + fileNumber - 2);

    public void Dispose()
    {
        _source.Dispose();
    }

    /// <summary>
    /// The input starts with a 4-byte little-endian output size capped at 16,000,000, then flag
    /// bytes read bit 0 first: a clear bit copies one literal byte, a set bit reads a two-byte
    /// backreference with distance low + (high &amp; 15) * 256 and length (high &gt;&gt; 4) + 3,
    /// e.g. 0x05 0x21 copies 5 bytes from 261 back.
    /// </summary>
    public static byte[] Unpack(ReadOnlySpan<byte> packed)
    {
        if (packed.Length < 4)
            throw new InvalidDataException("Packed data has no size header.");
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(packed);
        if (size > 16000000u)
            throw new InvalidDataException("Implausible unpacked size.");
        byte[] output = new byte[(int)size];
        int written = 0;
        int at = 4;
        while (written < size)
        {
            byte flags = NextByte(packed, ref at);
            for (int bit = 0; bit < 8 && written < size; bit++)
            {
                if ((flags & 1 << bit) != 0)
                {
                    byte low = NextByte(packed, ref at);
                    byte high = NextByte(packed, ref at);
                    int distance = low + ((high & 15) << 8);
                    int length = (high >> 4) + 3;
                    // Distance 0 or reaching before the output start is rejected; the copy runs
                    // byte by byte so overlapping runs repeat recent bytes.
                    if (distance == 0 || distance > written)
                        throw new InvalidDataException("Invalid backreference in packed data.");
                    for (int i = 0; i < length && written < size; i++, written++)
                        output[written] = output[written - distance];
                }
                else
                {
                    output[written++] = NextByte(packed, ref at);
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Past the end this yields 0 rather than throwing, so truncated input decodes as zero bytes
    /// until size is reached.
    /// </summary>
    internal static byte NextByte(ReadOnlySpan<byte> data, ref int at)
    {
        if (at >= data.Length)
            return 0;
        return data[at++];
    }
}
