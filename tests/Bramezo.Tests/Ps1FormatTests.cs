/*
 * Checks the PlayStation format readers against inputs built here byte by byte: a raw disc image
 * with an ISO 9660 volume, TMD models, TIM uploads into VRAM, STR movie sectors with XA audio,
 * IDCT and YUV output, PS-X EXE headers, the GPU canvas, and GTE lighting and projection. Ps1Bytes
 * packs little-endian words so that formats can be written as word lists, and its Tim4 image feeds
 * both the VRAM and canvas tests. Each test builds its input, runs a decoder and asserts exact
 * numbers. Most classes pair a working case with edge or broken input that must clamp, wrap or
 * throw InvalidDataException.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using CalnoDex.Imaging;
using CalnoDex.PS1;

namespace Bramezo.Tests;

/// <summary>
/// Byte builders shared by the format tests below.
/// </summary>
internal static class Ps1Bytes
{
    /// <summary>
    /// Writes each word as four little-endian bytes, so Words(1) is 01 00 00 00.
    /// </summary>
    public static byte[] Words(params uint[] words)
    {
        var bytes = new byte[words.Length * 4];
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), words[i]);
        return bytes;
    }

    /// <summary>A 4 bpp TIM: a 16x1 CLUT at (0, 480) with entry 1 red and 2 blue, one pixel word at (x, 0).</summary>
    public static byte[] Tim4(int x, ushort pixels) => Words(0x10, 8,
        44, 480u << 16, 1u << 16 | 16, 0x001Fu << 16, 0x7C00, 0, 0, 0, 0, 0, 0,
        14, (uint)x, 1u << 16 | 1, pixels);
}

/// <summary>
/// Builds a 25-sector raw MODE2/2352 image in memory, writes it and a cue sheet to a temp folder,
/// and opens it through PlayStationDisc with catalogs of SHA-256 digests.
/// </summary>
public sealed class PlayStationDiscTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("ps1disc").FullName;
    private static readonly byte[] Config = Encoding.ASCII.GetBytes("BOOT = cdrom:\\TEST_000.00;1\r\n");
    /// <summary>
    /// 3000 bytes, so DATA.BIN spans two user sectors: 2048 bytes, then 952.
    /// </summary>
    private static readonly byte[] Data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
    /// <summary>
    /// User, Record and StreamDigest all address this buffer with 2352 bytes per raw sector.
    /// </summary>
    private readonly byte[] _image = new byte[25 * PlayStationDisc.RawSectorSize];

    // Sector 16 volume, 18 root, 19 SYSTEM.CNF, 20-21 DATA.BIN (3000 bytes), 22 MOV/, 23-24 MOV/MOVIE.STR.
    public PlayStationDiscTests()
    {
        var volume = User(16);
        // An ISO 9660 primary volume descriptor: type 1 followed by the standard identifier CD001.
        volume[0] = 1;
        Encoding.ASCII.GetBytes("CD001").CopyTo(volume[1..]);
        // The system identifier goes at byte 8 and the volume identifier at byte 40, each padded
        // to 32 characters.
        Encoding.ASCII.GetBytes("PLAYSTATION".PadRight(32) + "TESTVOL".PadRight(32)).CopyTo(volume[8..]);
        // The root directory record sits at byte 156 of the descriptor and points at sector 18.
        Record(volume[156..], "\0", 18, 2048, true);
        Folder(18, ("SYSTEM.CNF;1", 19, (uint)Config.Length, false), ("DATA.BIN;1", 20, 3000, false), ("MOV", 22, 2048, true));
        Folder(22, ("MOVIE.STR;1", 23, 4096, false));
        Config.CopyTo(User(19));
        Data.AsSpan(0, 2048).CopyTo(User(20));
        Data.AsSpan(2048).CopyTo(User(21));
        // From sector 23 onward each byte is its own offset cut to a byte, so the stream sectors
        // have distinct raw contents, headers included, for the copy check.
        for (int i = 23 * 2352; i < _image.Length; i++) _image[i] = (byte)i;
        File.WriteAllBytes(Path.Combine(_folder, "disc.bin"), _image);
        // A one-track MODE2/2352 cue naming disc.bin; the tests open both the cue and the bin
        // directly.
        File.WriteAllText(Path.Combine(_folder, "disc.cue"), "FILE \"disc.bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// In a MODE2 Form 1 sector the 2048 user bytes start 24 bytes in, after the 12-byte sync,
    /// 4-byte header and 8-byte subheader.
    /// </summary>
    private Span<byte> User(int lba) => _image.AsSpan(lba * 2352 + 24, 2048);

    /// <summary>
    /// Writes an ISO 9660 directory record, filling only the little-endian halves of its
    /// both-endian LBA and size fields. The length is rounded up to even, so a one-character name
    /// gives (33 + 1 + 1) &amp; ~1 = 34, and that length is returned so records can be laid end to
    /// end.
    /// </summary>
    private static int Record(Span<byte> at, string name, uint lba, uint size, bool directory)
    {
        int length = (33 + name.Length + 1) & ~1;
        at[0] = (byte)length;
        BinaryPrimitives.WriteUInt32LittleEndian(at[2..], lba);
        BinaryPrimitives.WriteUInt32LittleEndian(at[10..], size);
        at[25] = (byte)(directory ? 2 : 0);
        at[32] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(at[33..]);
        return length;
    }

    private void Folder(int lba, params (string Name, uint Lba, uint Size, bool Directory)[] entries)
    {
        var user = User(lba);
        int at = Record(user, "\0", (uint)lba, 2048, true);
        at += Record(user[at..], "\u0001", 18, 2048, true);
        foreach (var entry in entries) at += Record(user[at..], entry.Name, entry.Lba, entry.Size, entry.Directory);
    }

    private static string Digest(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Hashes the 2336 bytes after sync and header in sectors 23 and 24, the span the catalog's
    /// stream digest is built from.
    /// </summary>
    private string StreamDigest()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (int lba = 23; lba < 25; lba++) hash.AppendData(_image.AsSpan(lba * 2352 + 16, 2336));
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// The defaults match the image above; tests pass a different volume, boot prefix or digest to
    /// see the disc refused.
    /// </summary>
    private PlayStationDisc.Catalog Catalog(string volume = "TESTVOL", string boot = "BOOT = cdrom:\\TEST", string? data = null,
        string? stream = null) =>
        new("Test", volume, boot,
            new Dictionary<string, string> { ["SYSTEM.CNF"] = Digest(Config), ["DATA.BIN"] = data ?? Digest(Data) },
            new Dictionary<string, string> { ["MOV/MOVIE.STR"] = stream ?? StreamDigest() });

    // Job 53: PlayStationDisc.Open(cue, catalog), then verified reads.
    [Fact]
    public void CueOpensTheImageAndFilesAreReadAgainstTheCatalog()
    {
        using var disc = PlayStationDisc.Open(Path.Combine(_folder, "disc.cue"), Catalog());

        Assert.Equal(("PLAYSTATION", "TESTVOL"), (disc.SystemIdentifier, disc.VolumeIdentifier));
        Assert.Equal(Data, disc.ReadFile("DATA.BIN"));
        // Sectors maps a path to its first sector, and PathAt maps a sector back to its path.
        Assert.Equal(23, disc.Sectors["MOV/MOVIE.STR"]);
        Assert.Equal("DATA.BIN", disc.PathAt(20));
        using var copy = new MemoryStream();
        disc.CopyStream("MOV/MOVIE.STR", copy);
        // The stream is copied as raw sectors 23 and 24 whole, 2352 bytes each.
        Assert.Equal(_image[(23 * 2352)..], copy.ToArray());
        // Sorted before comparing, since the test needs only the set of files whose digests
        // passed.
        Assert.Equal(["DATA.BIN", "MOV/MOVIE.STR", "SYSTEM.CNF"], disc.VerifiedFiles.Order());
    }

    [Fact]
    public void DiscRefusesWhatTheCatalogDoesNotVouchFor()
    {
        var bin = Path.Combine(_folder, "disc.bin");
        var wrong = new string('0', 64);
        // Digests that match neither file.
        using (var disc = PlayStationDisc.Open(bin, Catalog(data: wrong, stream: wrong)))
        {
            Assert.Throws<InvalidDataException>(() => disc.ReadFile("DATA.BIN"));
            // The stream is not readable through ReadFile at all: this throws
            // InvalidOperationException, not a digest error.
            Assert.Throws<InvalidOperationException>(() => disc.ReadFile("MOV/MOVIE.STR"));
            using var copy = new MemoryStream();
            copy.Write([1, 2, 3]); // bytes already there are kept
            // A failed stream copy throws after its digest check and leaves the destination's
            // three existing bytes unchanged.
            Assert.Throws<InvalidDataException>(() => disc.CopyStream("MOV/MOVIE.STR", copy));
            Assert.Equal(3, copy.Length);
            // Only SYSTEM.CNF is verified, the one file that Open reads itself.
            Assert.Equal(["SYSTEM.CNF"], disc.VerifiedFiles);
        }
        // A different volume name or boot line refuses the image at Open.
        Assert.Throws<InvalidDataException>(() => PlayStationDisc.Open(bin, Catalog(volume: "OTHER")));
        Assert.Throws<InvalidDataException>(() => PlayStationDisc.Open(bin, Catalog(boot: "BOOT = cdrom:\\SLUS")));

        var cue = Path.Combine(_folder, "two.cue");
        // A cue with two tracks is refused.
        File.WriteAllText(cue, "FILE \"disc.bin\" BINARY\nTRACK 01 MODE2/2352\nTRACK 02 MODE2/2352\n");
        Assert.Throws<InvalidDataException>(() => PlayStationDisc.Open(cue, Catalog()));
        // An image one byte short of whole sectors is refused.
        File.WriteAllBytes(bin, _image[..^1]);
        Assert.Throws<InvalidDataException>(() => PlayStationDisc.Open(bin, Catalog()));
    }
}

public class Ps1ModelTests
{
    /// <summary>
    /// Packs two 16-bit values into one word, low one first: Halves(1, -2) is 0xFFFE0001.
    /// </summary>
    private static uint Halves(int low, int high) => (uint)(ushort)low | (uint)high << 16;

    // Job 55: Ps1Tmd.Decode of one object with a flat lit triangle, found at a start offset.
    [Fact]
    public void TmdObjectDecodesItsTablesAndPrimitive()
    {
        // Offsets in the object table count from the table itself at byte 16. Vertices sit at 16 +
        // 28 = 44, normals at 16 + 52 = 68 and primitives at 16 + 60 = 76, with each vertex and
        // normal taking 8 bytes.
        var tmd = Ps1Bytes.Words(0xDEADBEEF, 0x41, 0, 1,
            28, 3, 52, 1, 60, 1, 4096,
            Halves(1, -2), Halves(3, 0), Halves(4, 5), Halves(6, 0), Halves(-7, 8), Halves(9, 0),
            Halves(0, 4096), Halves(0, 0),
            0x20000300, 0x20302010, Halves(0, 0), Halves(1, 2));

        // Start offset 4 skips the leading filler word, so decoding begins at the header word
        // 0x41.
        var objects = Ps1Tmd.Decode(tmd, 4);

        var model = Assert.Single(objects);
        Assert.Equal(new short[] { 1, -2, 3, 4, 5, 6, -7, 8, 9 }, model.Vertices);
        Assert.Equal(new short[] { 0, 4096, 0 }, model.Normals);
        Assert.Equal(4096, model.Scale);
        var triangle = Assert.Single(model.Primitives);
        Assert.Equal((TmdPrimitiveKind.Polygon, 3, true, false), (triangle.Kind, triangle.Corners, triangle.Lit, triangle.Textured));
        Assert.Equal(new ushort[] { 0, 1, 2 }, triangle.Vertices);
        Assert.Equal(new ushort[] { 0 }, triangle.Normals);
        Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, triangle.Colors);
    }

    [Fact]
    public void PrimitiveLayoutsFollowTheirFlagAndModeBits()
    {
        // Lit textured Gouraud quad: four UV words (CLUT and page in the first two), then normal/vertex pairs.
        var quad = Ps1Tmd.Primitive(Ps1Bytes.Words(0x7F40_0201, 0x0095_0403, 0x0605, 0x0807,
            Halves(0, 4), Halves(1, 5), Halves(2, 6), Halves(3, 7)), 0, 0x3C);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, quad.Uv);
        // Clut comes from the top half of the first UV word and the texture page from the top half
        // of the second.
        Assert.Equal((0x7F40, 0x95, 0), (quad.Clut, quad.TexturePage, quad.Colors.Length));
        Assert.Equal(new ushort[] { 4, 5, 6, 7 }, quad.Vertices);
        // Each index word holds a normal in its low half and a vertex in its high half, so
        // Halves(0, 4) is normal 0, vertex 4.
        Assert.Equal(new ushort[] { 0, 1, 2, 3 }, quad.Normals);

        // Unlit Gouraud triangle: a colour per corner, then the indices two to a word.
        var unlit = Ps1Tmd.Primitive(Ps1Bytes.Words(0x31030201, 0x060504, 0x090807, Halves(7, 8), Halves(9, 0)), 1, 0x31);
        // Each colour word gives three bytes; in the first one the top byte is the primitive code,
        // not a colour.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, unlit.Colors);
        Assert.Equal(new ushort[] { 7, 8, 9 }, unlit.Vertices);
        Assert.Empty(unlit.Normals);

        // With size bits 2 in bits 3-4 of mode 0x60 the sprite is a fixed 8x8; with size bits 0 an
        // extra word gives the width and height, 24 and 40.
        var sprite = Ps1Tmd.Primitive(Ps1Bytes.Words(Halves(3, 0x15), Halves(0x2010, 0x7F00)), 0, 0x60 | 2 << 3);
        Assert.Equal((TmdPrimitiveKind.Sprite, 8, 8, 0x7F00, 0x15), (sprite.Kind, sprite.SpriteWidth, sprite.SpriteHeight, sprite.Clut, sprite.TexturePage));
        Assert.Equal(new byte[] { 0x10, 0x20 }, sprite.Uv);
        var free = Ps1Tmd.Primitive(Ps1Bytes.Words(Halves(3, 0x15), Halves(0x2010, 0x7F00), Halves(24, 40)), 0, 0x60);
        Assert.Equal((24, 40), (free.SpriteWidth, free.SpriteHeight));
        // A line in mode 0x50 with flag 1 carries a colour for each end, six bytes in all.
        var line = Ps1Tmd.Primitive(Ps1Bytes.Words(0x50000010, 0x20, Halves(1, 2)), 1, 0x50);
        Assert.Equal((TmdPrimitiveKind.Line, 6), (line.Kind, line.Colors.Length));
        Assert.Equal(new ushort[] { 1, 2 }, line.Vertices);

        Assert.Throws<InvalidDataException>(() => Ps1Tmd.Primitive(Ps1Bytes.Words(0, 0, 0, 0), 0, 0x20)); // spare word
        Assert.Throws<InvalidDataException>(() => Ps1Tmd.Primitive(Ps1Bytes.Words(0, 0), 0, 0x20)); // short packet
        Assert.Throws<InvalidDataException>(() => Ps1Tmd.Primitive(Ps1Bytes.Words(0, 0, 0), 8, 0x20)); // flag bit 3
        Assert.Throws<InvalidDataException>(() => Ps1Tmd.Primitive(Ps1Bytes.Words(0), 0, 0x80)); // code 4
        // One object with one vertex, whose primitive names vertex 1 and so points past the vertex
        // table.
        var outOfRange = Ps1Bytes.Words(0x41, 0, 1, 28, 1, 0, 0, 36, 1, 0, 0, 0, 0x20000300, 0, Halves(0, 0), Halves(1, 0));
        Assert.Throws<InvalidDataException>(() => Ps1Tmd.Decode(outOfRange));
        // A header word of 0x40 instead of 0x41 is refused.
        Assert.Throws<InvalidDataException>(() => Ps1Tmd.Decode(Ps1Bytes.Words(0x40, 0, 1)));
    }
}

public class Ps1VramTests
{
    // Job 56: a TIM block uploaded into VRAM and read back as a 4 bpp texture page.
    [Fact]
    public void UploadedTimDecodesThroughItsPageAndClut()
    {
        var vram = new Ps1Vram();
        var written = new List<(int, int, int, int)>();
        vram.Written += (x, y, w, h) => written.Add((x, y, w, h));

        // Upload returns regions in block order, pixels then CLUT, while the Written event saw the
        // CLUT first.
        var regions = vram.Upload(Ps1TimBlock.Read(Ps1Bytes.Tim4(64, 0x0021)));

        Assert.Equal([(64, 0, 1, 1), (0, 480, 16, 1)], regions);
        Assert.Equal([(0, 480, 16, 1), (64, 0, 1, 1)], written); // palette first
        // Status 1 selects texture page 1, starting at column 64, and the CLUT attribute 480 << 6
        // names row 480, column 0.
        var page = vram.DecodePage(status: 1, clut: 480 << 6, width: 4, height: 1);
        // 4 bpp pixels are read low nibble first, so 0x0021 gives entries 1, 2, 0, 0.
        Assert.Equal(new Rgba32(255, 0, 0), page.Pixel(0, 0));
        Assert.Equal(new Rgba32(0, 0, 255), page.Pixel(1, 0));
        Assert.Equal(default, page.Pixel(2, 0)); // word 0 is transparent
        // Starting at column 63, pixels 0-3 come from that word, so pixel 4 is the first nibble of
        // column 64.
        var span = vram.DecodeSpan(63, 0, 8, 1, 0, 480 << 6); // crosses from page 0 into page 1
        Assert.Equal(new Rgba32(255, 0, 0), span.Pixel(4, 0));
    }

    [Fact]
    public void WritesMovesAndFillsKeepToTheirEdgeRules()
    {
        var vram = new Ps1Vram();
        var written = new List<(int, int, int, int)>();
        vram.Written += (x, y, w, h) => written.Add((x, y, w, h));

        // A write that would pass column 1023 throws before raising any Written event.
        Assert.Throws<InvalidDataException>(() => vram.Write(1020, 0, 8, 1, new ushort[8]));
        Assert.Empty(written);
        // Columns 1000 to 1023 of row 0 get the values 1 to 24.
        vram.Write(1000, 0, 24, 1, Enumerable.Range(1, 24).Select(i => (ushort)i).ToArray());
        written.Clear();
        vram.Move(1000, 0, 40, 1, 1000, 10); // source and destination both wrap past column 1023
        // The destination splits where it wraps: 24 columns up to 1023, then 16 from column 0.
        Assert.Equal([(1000, 10, 24, 1), (0, 10, 16, 1)], written);
        Assert.Equal((24, 0), (vram[1023, 10], vram[0, 10]));

        written.Clear();
        // Rows 510 and 511 are filled first, then rows 0 and 1.
        vram.Fill(0, 510, 64, 4, 255, 7, 8); // 64-aligned: rows wrap to the top
        Assert.Equal([(0, 510, 64, 2), (0, 0, 64, 2)], written);
        // 255, 7 and 8 drop three bits each: red 31, green 0, blue 1.
        Assert.Equal((ushort)(31 | 1 << 10), vram[63, 1]);
        written.Clear();
        vram.Fill(1000, 0, 40, 1, 0, 0, 255); // any other rectangle clips
        Assert.Equal([(1000, 0, 24, 1)], written);

        vram.Write(0, 100, 1, 1, new ushort[] { 16 });
        // A 5-bit 16 widens to 16 << 3 | 16 >> 2 = 132.
        Assert.Equal(132, vram.DecodeDirect(0, 100, 1, 1).Pixel(0, 0).Red); // top bits replicated
        // 252 >> 3 is 31, in the red bits.
        Assert.Equal(31, Ps1Vram.MdecWord(252, 0, 0));
    }
}

public class Ps1MovieTests
{
    /// <summary>
    /// A video sector: XA submode 8 (data) at byte 18, then at byte 24 the magic, chunk number and
    /// count, frame number, frame size and 320x240, then ChunkData bytes of fill.
    /// </summary>
    private static byte[] Video(int chunk, int chunks, int frame, int size, byte fill, uint magic = 0x80010160)
    {
        var sector = new byte[Ps1StrStream.RawSector];
        sector[18] = 8;
        BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(24), magic);
        BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(28), (uint)(chunks << 16 | chunk));
        BinaryPrimitives.WriteInt32LittleEndian(sector.AsSpan(32), frame);
        BinaryPrimitives.WriteInt32LittleEndian(sector.AsSpan(36), size);
        BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(40), 240 << 16 | 320);
        sector.AsSpan(Ps1StrStream.ChunkOffset, Ps1StrStream.ChunkData).Fill(fill);
        return sector;
    }

    private static byte[] Audio(byte coding = 0)
    {
        var sector = new byte[Ps1StrStream.RawSector];
        (sector[16], sector[17], sector[18], sector[19]) = (1, 0, 4, coding);
        return sector;
    }

    private static byte[] Stream(params byte[][] sectors) => sectors.SelectMany(s => s).ToArray();

    // Job 57: Ps1StrStream.Next gathers a frame's chunks in any order and decodes the audio met on the way.
    [Fact]
    public void StrStreamAssemblesAFrameAndItsAudio()
    {
        // Frame 1's chunk 1 arrives before chunk 0 with audio in between; the fourth sector has
        // magic 0 and is not taken as a video chunk.
        var stream = new Ps1StrStream(Stream(Video(1, 2, 1, 2116, 0xB1), Audio(), Video(0, 2, 1, 2116, 0xA0), Video(0, 1, 9, 8, 0, magic: 0)));
        var audio = new List<short>();

        var frame = stream.Next(audio);

        // The frame completes at sector 2, the third one, and its 2116 bytes are chunk 0 followed
        // by chunk 1.
        Assert.Equal((1, 320, 240, 2, 2116), (frame.Number, frame.Width, frame.Height, frame.LastSector, frame.Bitstream.Length));
        // Chunk 0 fills bytes 0-2015 and chunk 1 starts at 2016, so each chunk carries 2016 bytes.
        Assert.Equal((0xA0, 0xB1), (frame.Bitstream[2015], frame.Bitstream[2016]));
        Assert.Equal(0.02, frame.Time, 9);
        // Coding 0 is 37800 Hz mono, and one audio sector gives 18 * 224 * 2 values.
        Assert.Equal((18 * 224 * 2, 37800, false), (audio.Count, stream.AudioRate, stream.AudioStereo));
        // The magic-0 sector is passed over and the stream ends.
        Assert.Null(stream.Next(audio));
        Assert.True(stream.Finished);
    }

    [Fact]
    public void StrStreamFiltersAudioAndRefusesBrokenSectors()
    {
        var raw = Stream(Video(1, 2, 1, 2116, 0xB1), Audio(), Video(0, 2, 1, 2116, 0xA0));
        var audio = new List<short>();
        Assert.NotNull(new Ps1StrStream(raw, 0, 0, audioChannel: 1).Next(audio)); // channel 0 is not taken
        Assert.NotNull(new Ps1StrStream(raw, 0, 0, audioChannel: -2).Next(audio));
        Assert.Empty(audio);
        // Starting from frame 2 skips frame 1, and nothing else is there.
        Assert.Null(new Ps1StrStream(raw, 0, 2, -1).Next(audio)); // frames before the first are skipped
        Assert.Null(new Ps1StrStream(raw, 2, 0, -1).Next(audio)); // from sector 2 the frame stays incomplete
        // Frame 1 never completes; the stream carries on and returns frame 2 once both of its
        // chunks are in.
        Assert.Equal(2, new Ps1StrStream(Stream(Video(0, 2, 1, 2116, 0), Video(0, 2, 2, 2116, 0), Video(1, 2, 2, 2116, 0))).Next(audio).Number);
        var cut = new Ps1StrStream(Stream(Video(0, 1, 1, 8, 0), Video(0, 1, 2, 8, 0))) { LastFrame = 1 };
        Assert.Equal(1, cut.Next(audio).Number);
        Assert.Null(cut.Next(audio)); // frames after the last are not read

        // Coding 0x10 sets the XA 8-bit sample flag, which is refused.
        Assert.Throws<InvalidDataException>(() => new Ps1StrStream(Stream(Audio(0x10))).Next(audio));
        // A change of coding between sectors, mono then stereo, is refused.
        Assert.Throws<InvalidDataException>(() => new Ps1StrStream(Stream(Audio(), Audio(1))).Next(audio));
        // Chunk 2 of a 2-chunk frame is out of range.
        Assert.Throws<InvalidDataException>(() => new Ps1StrStream(Stream(Video(2, 2, 1, 2116, 0))).Next(audio));
        // A buffer that is not whole sectors is refused by the constructor.
        Assert.Throws<InvalidDataException>(() => new Ps1StrStream(raw[..^1]));
    }

    [Fact]
    public void PicturesComeOutOfIdctAndYuvConversion()
    {
        var block = new short[64];
        // DC 1024 gives mid grey and coefficient 1 adds one horizontal cosine, so every row is the
        // same and brightness falls from left to right.
        block[0] = 1024;
        block[1] = 100; // one horizontal cosine on top of mid grey
        var pixels = new byte[8 * 16];
        Idct.Put(block, pixels, 16);
        for (int column = 0; column < 8; column++)
        {
            for (int row = 1; row < 8; row++) Assert.Equal(pixels[column], pixels[row * 16 + column]);
            if (column > 0) Assert.True(pixels[column] < pixels[column - 1]);
        }
        // The cosine is symmetric about grey, so the first and last columns add up to about 256.
        Assert.InRange(pixels[0] + pixels[7], 255, 257);
        Assert.Equal(0, pixels[8]); // beyond the block's width in the row

        var rgb = new byte[4 * 2 * 3];
        // A 4x2 picture with Y 128 and one chroma pair for each 2x2 block; the first block stays
        // grey, and the second block's 255 raises red and lowers green.
        Ps1Mdec.ToRgb(Enumerable.Repeat((byte)128, 8).ToArray(), [128, 128], [128, 255], 4, 2, rgb);
        Assert.Equal(new byte[] { 128, 128, 128 }, rgb[3..6]);
        Assert.Equal(new byte[] { 255, 37, 128 }, rgb[18..21]); // row 1, column 2 shares the second chroma sample
    }
}

public class Ps1XaAdpcmTests
{
    /// <summary>Group 0: unit 0 filter 1 starting at 1 &lt;&lt; 12, unit 1 at -1 &lt;&lt; 12, units 2-3 driven past 16 bits;
    /// the sector's last sample leaves 4096 in the history.</summary>
    private static byte[] Sector()
    {
        var data = new byte[18 * 128];
        (data[4], data[7]) = (0x10, 0x10);
        data[16] = 0xF1;
        data[17] = 0x70;
        data[16 + 1 + 27 * 4] = 0x07;
        data[^1] = 0x10;
        return data;
    }

    // Job 58: Ps1XaAdpcm.DecodeSector on a mono sector.
    [Fact]
    public void MonoSectorDecodesItsUnitsThroughTheFilters()
    {
        var output = new List<short>();

        new Ps1XaAdpcm().DecodeSector(Sector(), false, output);

        // Mono samples are written twice, as left and right, so 18 groups of 224 give 8064 values
        // and the first values come in pairs.
        Assert.Equal(18 * 224 * 2, output.Count);
        // XA filter 1 multiplies the previous sample by 60/64: 4096 gives 3840, then 3600.
        Assert.Equal(new short[] { 4096, 4096, 3840, 3840, 3600, 3600 }, output.Take(6));
        // After unit 0's 28 samples, doubled to 56, comes unit 1's first sample.
        Assert.Equal(-4096, output[56]);
    }

    [Fact]
    public void SamplesClampStereoInterleavesAndHistoryCarriesOver()
    {
        var decoder = new Ps1XaAdpcm();
        var mono = new List<short>();
        decoder.DecodeSector(Sector(), false, mono);
        // mono[168] is sample 84, unit 3's first, clamped at 32767; the next is 32767 * 60/64,
        // about 30719, so the filter ran on the clamped value.
        Assert.Equal((32767, 30719), (mono[168], mono[170])); // the clamped value is what the filter remembers

        var next = new byte[18 * 128];
        next[4] = 0x10;
        var carried = new List<short>();
        decoder.DecodeSector(next, false, carried);
        // The next sector has filter 1 and zero data, so it goes on from the 4096 left in the
        // history: 4096 * 60/64 = 3840.
        Assert.Equal(3840, carried[0]);
        // Reset clears the history before the stereo run.
        decoder.Reset();
        var stereo = new List<short>();
        decoder.DecodeSector(Sector(), true, stereo);
        // Stereo interleaves the units, so the first two values are unit 0 (4096) and unit 1
        // (-4096), and the count halves.
        Assert.Equal((18 * 112 * 2, 4096, -4096), (stereo.Count, stereo[0], stereo[1]));
    }
}

public class Ps1ExeTests
{
    /// <summary>
    /// A PS-X EXE header holds the magic, then at 0x10 the initial PC, GP, load address and text
    /// size, and at 0x30 the stack base and offset. The text starts at byte 2048, and its byte
    /// 0x800 is marked 0x5A.
    /// </summary>
    private static byte[] Exe(uint textSize = 0x1000, int length = 2048 + 0x1000)
    {
        var data = new byte[length];
        Encoding.ASCII.GetBytes("PS-X EXE").CopyTo(data, 0);
        Ps1Bytes.Words(0x80010100, 0x80020000, 0x80010000, textSize).CopyTo(data, 0x10);
        Ps1Bytes.Words(0x801FFF00, 0x100).CopyTo(data, 0x30);
        if (data.Length > 2048 + 0x800) data[2048 + 0x800] = 0x5A;
        return data;
    }

    // Job 59: Ps1Exe.Parse, then RAM addresses mapped to file offsets.
    [Fact]
    public void ExeHeaderMapsRamAddressesIntoItsText()
    {
        var exe = Ps1Exe.Parse(Exe());

        Assert.Equal((0x80010100u, 0x80020000u, 0x80010000u, 0x1000u, 0x801FFF00u, 0x100u),
            (exe.InitialPc, exe.InitialGp, exe.LoadAddress, exe.TextSize, exe.StackBase, exe.StackOffset));
        // 0x80010800 - 0x80010000 = 0x800, plus the 2048-byte header, gives offset 4096.
        Assert.Equal(4096, exe.AddressToOffset(0x80010800));
        Assert.Equal(4096, exe.AddressToOffset(0xA0010800)); // mirrors map to the same byte
        // Slice also takes a KUSEG address and lands on the marked byte.
        Assert.Equal(0x5A, exe.Slice(0x00010800, 1)[0]);
    }

    [Fact]
    public void ExeRefusesAddressesAndFilesOutsideItsText()
    {
        var exe = Ps1Exe.Parse(Exe());
        // One byte below the load address, then exactly at the end of the text (0x80010000 +
        // 0x1000), both out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => exe.AddressToOffset(0x8000FFFF));
        Assert.Throws<ArgumentOutOfRangeException>(() => exe.AddressToOffset(0x80011000));
        // A text size larger than the file's text.
        Assert.Throws<InvalidDataException>(() => Ps1Exe.Parse(Exe(textSize: 0x1001)));
        // A file shorter than its 2048-byte header.
        Assert.Throws<InvalidDataException>(() => Ps1Exe.Parse(Exe(length: 2047)));
        var wrong = Exe();
        // A broken magic.
        wrong[3] = (byte)'-';
        Assert.Throws<InvalidDataException>(() => Ps1Exe.Parse(wrong));
    }
}

public class Ps1GpuCanvasTests
{
    /// <summary>
    /// Pixels stacks Levels frames of FrameWidth x FrameHeight RGBA pixels; At picks the level,
    /// then the row, then the column.
    /// </summary>
    private static (byte R, byte G, byte B) At(Ps1GpuCanvas canvas, int level, int x, int y)
    {
        int at = ((level * Ps1GpuCanvas.FrameHeight + y) * Ps1GpuCanvas.FrameWidth + x) * 4;
        return (canvas.Pixels[at], canvas.Pixels[at + 1], canvas.Pixels[at + 2]);
    }

    // Job 60: a TIM loaded into the canvas' VRAM, drawn as a sprite over every level of a frame.
    [Fact]
    public void SpriteOfALoadedTimIsDrawnOverEveryLevel()
    {
        var canvas = new Ps1GpuCanvas();
        // The TIM's pixel word goes to VRAM column 320, the start of texture page 5 (5 * 64).
        canvas.LoadTim(Ps1Bytes.Tim4(320, 0x0021), 0);
        canvas.BeginFrame(2, black: false, page: 5, dither: false);
        canvas.Order(0, () => canvas.Sprite(10, 10, 4, 1, 0, 0, 480 << 6, 64, 128, 128, false));
        canvas.EndFrame();

        // 32 levels, each a frame of 224 rows, stacked into one tall image.
        Assert.Equal((32, 224 * 32), (canvas.Levels, canvas.ImageHeight));
        Assert.Equal(((byte)15, (byte)0, (byte)0), At(canvas, 0, 10, 10)); // red 31 at colour 64 of 128
        // Level 7 holds the blue texel, one pixel to the right.
        Assert.Equal(((byte)0, (byte)0, (byte)31), At(canvas, 7, 11, 10));
        Assert.Equal(((byte)7, (byte)7, (byte)7), At(canvas, 7, 12, 10)); // colour 0 is transparent
    }

    [Fact]
    public void EntriesDrawBackToFrontAndQuadHalvesShareTheirEdge()
    {
        var canvas = new Ps1GpuCanvas();
        canvas.BeginFrame(2, black: true, page: 1 << 5, dither: false); // blend mode 1 adds
        canvas.Order(1, () => canvas.Tile(0, 0, 4, 4, 80, 0, 0, false));
        canvas.Order(1, () => canvas.Tile(0, 0, 1, 1, 0, 80, 0, false)); // ordered last, so drawn first
        Ps1Corner[] quad = [new(0, 0, 0, 0, 80, 0, 0), new(4, 0, 0, 0, 0, 0, 0), new(0, 4, 0, 0, 0, 0, 0), new(4, 4, 0, 0, 0, 0, 0)];
        canvas.Order(0, () => canvas.Polygon(quad, -1, 0, false, true));
        canvas.EndFrame();

        Assert.Equal(1, canvas.Levels);
        // The 4x4 area is filled evenly and row 4 and column 4 stay default, so the two triangles
        // cover their shared edge once and leave the right and bottom edges undrawn.
        for (int y = 0; y <= 4; y++)
            for (int x = 0; x <= 4; x++)
                Assert.Equal(x < 4 && y < 4 ? ((byte)20, (byte)0, (byte)0) : default, At(canvas, 0, x, y));
    }
}

public class Ps1GteTests
{
    // Job 61: Ps1GteLight.Convert and ToRgba32, as the battle stage lights its models.
    [Fact]
    public void LightConvertsToLinearGainsAndAGteDirection()
    {
        // Both colours go to linear light with the power 2.2, and the directional gain is the lift
        // above ambient: (0.5 + 0.5)^2.2 - 0.5^2.2 for red.
        var light = Ps1GteLight.Convert((0.5, 0.5, 0.5), (0.5, 0.25, 0), new Vector3(0, 2, 0));

        float back = MathF.Pow(0.5f, 2.2f);
        Assert.Equal(back, light.LinearAmbient.X, 5);
        Assert.Equal(1 - back, light.LinearDirectional.X, 5);
        Assert.Equal(MathF.Pow(0.75f, 2.2f) - back, light.LinearDirectional.Y, 5);
        Assert.Equal(0, light.LinearDirectional.Z);
        // The direction is flipped and normalised, so (0, 2, 0) becomes (0, -1, 0); the vertex
        // form keeps its length and divides by 4096.
        Assert.Equal(new Vector3(0, -1, 0), light.DirectionNormalized);
        Assert.Equal(new Vector3(0, -2, 0) / 4096f, light.VertexDirectionScaled);
        Assert.Equal(new Vector3(0.5f, 0.25f, 0), light.VertexColour);
        // A negative ambient clamps to 0, and a zero direction falls back to (0, -1, 0).
        var dark = Ps1GteLight.Convert((-1, 0, 0), (0, 0, 0), Vector3.Zero);
        Assert.Equal((0f, new Vector3(0, -1, 0)), (dark.LinearAmbient.X, dark.DirectionNormalized));
        // Channels scale by 255 and clamp: 0.5 gives 128, 1.2 gives 255 and -0.1 gives 0.
        Assert.Equal(new Rgba32(128, 255, 0), Ps1GteLight.ToRgba32(new Vector3(0.5f, 1.2f, -0.1f)));
    }

    [Fact]
    public void ProjectionClampsToTheScreenAndColourWordsKeepFiveBits()
    {
        Assert.Equal((new Vector2(144, -64), new Vector3(100, 50, -200)), Ps1GteProjection.Project(new Vector3(100, 50, -200), 256, 10, 16));
        var (edge, back) = Ps1GteProjection.Project(new Vector3(10000, 0, -100), 256, 10, 400);
        Assert.Equal(863, edge.X);
        Assert.Equal(-400, back.Z); // placed back at the nearest allowed depth
        Assert.Equal(28.8f, Ps1GteProjection.Project(new Vector3(1, 0, 5), 256, 10, 16).Screen.X, 4); // behind: depth floored
        // A triangle is dropped when its span reaches 1024 wide or 512 high; 1023 by 511 is kept.
        Assert.True(Ps1GteProjection.GpuDrops(Vector2.Zero, new Vector2(1024, 0), Vector2.Zero));
        Assert.False(Ps1GteProjection.GpuDrops(Vector2.Zero, new Vector2(1023, 511), Vector2.Zero));
        Assert.True(Ps1GteProjection.GpuDrops(Vector2.Zero, new Vector2(0, 512), Vector2.Zero));

        // 16 widens to 16 << 3 | 16 >> 2 = 132, and 31 to 255.
        Assert.Equal((132, 255), (Ps1Color.Expand5To8(16), Ps1Color.Expand5To8(31)));
        // Word 0 is transparent (default), while 0x8000, black with the mask bit, is opaque black.
        Assert.Equal((default, new Rgba32(0, 0, 0)), (Ps1Color.ToRgba32(0), Ps1Color.ToRgba32(0x8000)));
        // 255, 8 and 7 drop three bits each, giving red 31, green 1 and blue 0; black with stp set
        // is 0x8000.
        Assert.Equal((31 | 1 << 5, 0x8000), (Ps1Color.FromRgb8(255, 8, 7), Ps1Color.FromRgb8(0, 0, 0, stp: true)));
    }
}
