/*
 * Opens a raw disc image with 2352-byte sectors, given as a BIN or a single-track CUE, through one
 * read-only handle, and exposes the file table stored on it. The constructor checks the image,
 * then reads an identifier, a table of 7-byte rows and 61 directory indices from fixed sectors,
 * and clears implausible rows. An entry is treated as a real-time stream when its first sector's
 * subheader submode says so; otherwise it is a data file of 2048-byte user data. Read, RawStream
 * and CopyEntry fetch sectors through ReadRaw, which checks each range against SectorCount.
 * Executable finds the boot program through the ISO9660 volume and SYSTEM.CNF.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Bramezo.Disc;
public sealed class BramezoDiscImage : IBramezoDiscSource, IDisposable
{
    /// <summary>
    /// In a mode-2 form-1 sector the 2048 user bytes follow 12 sync bytes, a 4-byte header and an
    /// 8-byte subheader, hence offset 24; 2336 is the sector minus sync and header.
    /// </summary>
    public const int RawSector = 2352, DataOffset = 24, DataSize = 2048, XaSector = 2336;
    /// <summary>
    /// Submode bits, tested on the third subheader byte (raw offset 18).
    /// </summary>
    public const byte SubmodeRealTime = 0x40, SubmodeForm2 = 0x20;
    /// <summary>
    /// Shared by every read; opened for random access and closed only by Dispose.
    /// </summary>
    readonly SafeFileHandle _handle;
    public string Identifier { get; }
    public string Path { get; }
    public int SectorCount { get; }
    /// <summary>
    /// Same values as _entries; only the tuple element names differ (Offset holds the LBA).
    /// </summary>
    public IReadOnlyList<(int Offset, int Size)> Entries => _entries;
    public IReadOnlyList<short> Directories => _directories;
    readonly List<(int Lba, int Size)> _entries = [];
    readonly short[] _directories = new short[61];
    /// <summary>
    /// Anything but the two known identifiers throws, so the constructor calls this only to reject
    /// other discs.
    /// </summary>
    public static int DiscNumberOf(string identifier) => identifier switch
    {
        "DS01_XENOGEARS" => 1,
        "DS02_XENOGEARS" => 2,
        _ => throw new InvalidDataException($"Unknown Xenogears disc identifier '{identifier}'.")
    };
    public BramezoDiscImage(string path)
    {
        // ResolveImage and OpenHandle run outside the try, so a failure there leaves no handle to
        // close.
        Path = ResolveImage(path);
        _handle = System.IO.File.OpenHandle(Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        // Any failure below disposes the handle before rethrowing, so a rejected image leaves no
        // open file.
        try
        {
            var length = RandomAccess.GetLength(_handle);
            Span<byte> head = stackalloc byte[12];
            // At least 64 raw sectors are needed so that the fixed reads of sectors 23 to 40 stay
            // in range; the first 12 bytes must be the CD sector sync pattern.
            if (length < 64 * RawSector || RandomAccess.Read(_handle, head, 0) != 12 || !head.SequenceEqual(Convert.FromHexString("00ffffffffffffffffffff00")))
                throw new InvalidDataException("A raw 2352-byte BIN is required, including XA movie sectors.");
            if (length % RawSector != 0) throw new InvalidDataException("Truncated raw disc: size is not a multiple of 2352.");
            SectorCount = (int)(length / RawSector);
            // The identifier is the user data of sector 23, cut at the first NUL byte, or all 32
            // bytes if none.
            var serial = Read(23, 32);
            var nul = Array.IndexOf(serial, (byte)0);
            Identifier = Encoding.ASCII.GetString(serial, 0, nul < 0 ? serial.Length : nul);
            _ = DiscNumberOf(Identifier);
            // 16 sectors of user data starting at sector 24 hold the file table.
            var table = Read(24, 32768);
            // Each row is a 3-byte little-endian LBA and a signed 4-byte size; 32768 bytes give
            // 4681 rows, and the last byte is ignored.
            for (var offset = 0; offset < table.Length - 6; offset += 7)
                _entries.Add((table[offset] | table[offset + 1] << 8 | table[offset + 2] << 16, BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(offset + 3))));
            // Sector 40 holds 61 little-endian 16-bit values, used later as row indices.
            var directories = Read(40, 122);
            for (var d = 0; d < 61; d++) _directories[d] = BinaryPrimitives.ReadInt16LittleEndian(directories.AsSpan(d * 2));
            SanitizeFileTable();
        }
        catch { _handle.Dispose(); throw; }
    }
    /// <summary>
    /// Runs once, after both tables are loaded, because the second pass tests runs of rows against
    /// _directories.
    /// </summary>
    void SanitizeFileTable()
    {
        // Rows after the first 0xffffff terminator are cleared. Rows that lie inside a directory
        // range whose first used child matches the directory's LBA are kept as they are.
        var terminal = _entries.Count;
        // The terminator row itself is kept; without one, terminal is the row count and nothing is
        // cleared.
        for (var i = 0; i < _entries.Count; i++) if (_entries[i].Lba == 0xffffff) { terminal = i; break; }
        for (var i = terminal + 1; i < _entries.Count; i++) _entries[i] = (0, 0);
        // Marks rows that belong to a confirmed directory group, which the later pass never
        // clears.
        var cyclic = new bool[terminal];
        for (var i = 0; i < terminal; i++)
        {
            var (lba, directory) = _entries[i];
            // A directory row has a negative size and an LBA between 1 and 0xFFFFF; the negated
            // size is the number of rows after it in the group.
            if (directory >= 0 || lba <= 0 || lba >= 0x100000) continue;
            // A group reaching past the terminator is not confirmed; the long avoids overflow when
            // negating int.MinValue.
            var back = -(long)directory; if (back > terminal - i - 1) continue;
            var target = i + (int)back;
            var childLba = -1;
            for (var j = i + 1; j <= target; j++)
            {
                var row = _entries[j];
                if (!BramezoDisc.IsEmpty(row)) { childLba = row.Lba; break; }
            }
            // Example: row 10 = (5000, -3) covers rows 11 to 13; if row 11 is empty and row 12 has
            // LBA 5000, rows 10 to 13 are marked. A size of -0 rows leaves childLba at -1, so it
            // never matches.
            if (childLba != lba) continue;
            for (var j = i; j <= target; j++) cyclic[j] = true;
            // Jumps past the group; the loop's increment then moves to the row after target.
            i = target;
        }
        // Walks maximal runs of unmarked rows before the terminator, deciding for each run as a
        // whole.
        for (var i = 0; i < terminal;)
        {
            if (cyclic[i]) { i++; continue; }
            var end = i; while (end < terminal && !cyclic[end]) end++;
            // A range that a directory index points into is kept as it is; otherwise a range
            // holding any implausible row is emptied.
            var reachableDirectory = false;
            foreach (var directory in _directories)
                if (directory >= i && directory < end) { reachableDirectory = true; break; }
            if (!reachableDirectory)
            {
                bool implausible = false;
                for (var j = i; j < end; j++)
                {
                    var (lba, size) = _entries[j];
                    // Negative size, LBA at or beyond 0x100000, or size over 0x20000000 (512 MiB)
                    // makes the run implausible.
                    if (size < 0 || lba >= 0x100000 || size > 0x20000000) { implausible = true; break; }
                }
                if (implausible) for (var j = i; j < end; j++) _entries[j] = (0, 0);
            }
            i = end;
        }
    }
    /// <summary>Reads whole 2352-byte raw sectors into the destination.</summary>
    public void ReadRaw(int sector, Span<byte> destination)
    {
        // The destination must be a whole number of sectors; an empty span at any sector up to
        // SectorCount passes and reads nothing.
        if (sector < 0 || destination.Length % RawSector != 0 || sector + destination.Length / RawSector > SectorCount)
            throw new InvalidDataException($"Raw read of {destination.Length / RawSector} sectors at {sector} runs past the image ({SectorCount} sectors).");
        if (RandomAccess.Read(_handle, destination, (long)sector * RawSector) != destination.Length)
            throw new IOException($"Short read at sector {sector}.");
    }
    public byte[] Read(int sector, int size)
    {
        if (sector < 0 || size < 0) throw new InvalidDataException("Negative disc range.");
        var output = new byte[size];
        // Rounds up: 5000 bytes need 3 sectors, and only 904 bytes are copied from the last one.
        // Size 0 reads nothing and returns an empty array.
        var sectors = (size + DataSize - 1) / DataSize;
        // Reads at most 256 raw sectors per call, reusing one buffer for every batch.
        var batch = new byte[Math.Min(sectors, 256) * RawSector];
        for (var done = 0; done < sectors;)
        {
            var take = Math.Min(sectors - done, 256);
            ReadRaw(sector + done, batch.AsSpan(0, take * RawSector));
            for (var i = 0; i < take; i++)
            {
                var at = (done + i) * DataSize;
                // Only the user-data area is copied; no sector mode or form is checked here.
                batch.AsSpan(i * RawSector + DataOffset, Math.Min(DataSize, size - at)).CopyTo(output.AsSpan(at));
            }
            done += take;
        }
        return output;
    }
    public bool IsStream(int index)
    {
        var (lba, _) = _entries[index];
        if (BramezoDisc.IsEmpty(_entries[index])) return false;
        Span<byte> header = stackalloc byte[8];
        // Reads the 8-byte subheader at raw offset 16; an LBA past the image throws instead of
        // reading garbage.
        if (lba >= SectorCount || RandomAccess.Read(_handle, header, lba * (long)RawSector + 16) != 8)
            throw new InvalidDataException($"File-table entry {index} starts at sector {lba}, past the image ({SectorCount} sectors).");
        // Byte 2 of the subheader is the submode.
        return (header[2] & SubmodeRealTime) != 0;
    }
    /// <summary>Sectors an entry occupies: data files round up to whole 2048-byte sectors, streams count whole 2336-byte XA sectors.</summary>
    public int SectorsOf(int index)
    {
        var size = _entries[index].Size;
        if (BramezoDisc.IsEmpty(_entries[index])) return 0;
        // Example: a 5000-byte data file occupies 3 sectors.
        if (!IsStream(index)) return (size + DataSize - 1) / DataSize;
        // A stream's size must be an exact multiple, e.g. 23360 bytes gives 10 sectors.
        if (size % XaSector != 0) throw new InvalidDataException($"Stream entry {index} has size {size}, not a whole number of 2336-byte XA sectors.");
        return size / XaSector;
    }
    /// <summary>Bytes an entry yields when copied: the data size for files, whole raw sectors for streams.</summary>
    public long InstalledBytes(int index) => BramezoDisc.IsEmpty(_entries[index]) ? 0 : IsStream(index) ? (long)SectorsOf(index) * RawSector : _entries[index].Size;
    /// <summary>Reads a data file's user data; real-time streams are read with RawStream.</summary>
    public byte[] File(int index)
    {
        var (lba, size) = _entries[index];
        if (BramezoDisc.IsEmpty(_entries[index])) return [];
        // Stream sectors carry 2336 bytes each, so reading them as 2048-byte user data would be
        // wrong; RawStream returns them whole.
        if (IsStream(index)) throw new InvalidDataException($"File-table entry {index} is a real-time stream; read it with RawStream.");
        return Read(lba, size);
    }
    public byte[] RawStream(int index)
    {
        // An empty entry is not a stream, so it throws here.
        if (!IsStream(index)) throw new InvalidDataException($"File-table entry {index} is not a real-time stream.");
        var sectors = SectorsOf(index);
        // Each stream sector is returned whole, 2352 bytes including sync, header and subheader.
        var output = new byte[sectors * RawSector];
        ReadRaw(_entries[index].Lba, output);
        return output;
    }
    /// <summary>Copies an entry into the output sector by sector, checking each mode-2 subheader: streams as whole raw sectors, data files as their user data. Optionally folds the bytes into a hash and reports the bytes written after each batch.</summary>
    public long CopyEntry(int index, Stream output, IncrementalHash? hash = null, Action<long>? progress = null)
    {
        var (lba, entrySize) = _entries[index];
        if (BramezoDisc.IsEmpty(_entries[index])) return 0;
        var stream = IsStream(index);
        var sectors = SectorsOf(index);
        if (lba + sectors > SectorCount) throw new InvalidDataException($"File-table entry {index} (sector {lba}, {sectors} sectors) runs past the image ({SectorCount} sectors).");
        // Batches are at most 512 raw sectors, sized down for smaller entries.
        var batch = new byte[Math.Min(sectors, 512) * RawSector];
        // For data files remaining limits the last sector to the file's size; for streams it
        // always covers whole sectors. The return value thus matches InstalledBytes.
        long written = 0, remaining = stream ? (long)sectors * RawSector : entrySize;
        for (var done = 0; done < sectors;)
        {
            var take = Math.Min(sectors - done, 512);
            var chunk = batch.AsSpan(0, take * RawSector);
            ReadRaw(lba + done, chunk);
            for (var i = 0; i < take; i++)
            {
                var sector = chunk.Slice(i * RawSector, RawSector);
                var absolute = lba + done + i;
                // Byte 15 of the raw header is the sector mode.
                if (sector[15] != 2) throw new InvalidDataException($"Sector {absolute} of entry {index} is mode {sector[15]}, not mode 2.");
                // The subheader is stored twice (bytes 16-19 and 20-23); differing copies throw.
                if (!sector.Slice(16, 4).SequenceEqual(sector.Slice(20, 4))) throw new InvalidDataException($"Sector {absolute} of entry {index} has mismatched subheader copies.");
                if (!stream && (sector[18] & SubmodeForm2) != 0) throw new InvalidDataException($"Sector {absolute} of data entry {index} is form 2.");
                // Example: a 5000-byte data file writes 2048, 2048 and then 904 bytes.
                ReadOnlySpan<byte> buffer = stream ? sector : sector.Slice(DataOffset, (int)Math.Min(DataSize, remaining));
                output.Write(buffer);
                hash?.AppendData(buffer);
                written += buffer.Length;
                remaining -= buffer.Length;
            }
            done += take;
            // Reported once per batch with the running total, not per sector; an exception midway
            // leaves earlier bytes already written.
            progress?.Invoke(written);
        }
        return written;
    }
    public byte[] Executable()
    {
        // Sector 16 holds the ISO9660 primary volume descriptor.
        var primary = Read(16, DataSize);
        // Requires descriptor type 1, "CD001", version 1 and a logical block size of 2048.
        if (!primary.AsSpan(0, 7).SequenceEqual("\u0001CD001\u0001"u8) || BinaryPrimitives.ReadUInt16LittleEndian(primary.AsSpan(128)) != DataSize) throw new InvalidDataException("Invalid boot ISO9660 volume.");
        // The root directory record starts at byte 156; its extent LBA is at +2 and its data
        // length at +10.
        var directoryExtent = (int)BinaryPrimitives.ReadUInt32LittleEndian(primary.AsSpan(158));
        var directory = Read(directoryExtent, (int)BinaryPrimitives.ReadUInt32LittleEndian(primary.AsSpan(166)));
        var names = new Dictionary<string, (int Lba, int Size)>(StringComparer.Ordinal);
        for (var offset = 0; offset < directory.Length;)
        {
            var length = directory[offset];
            // A zero length byte means the rest of this 2048-byte block is padding; parsing
            // resumes at the next block.
            if (length == 0) { offset = (offset / DataSize + 1) * DataSize; continue; }
            if (length < 34 || offset + length > directory.Length) throw new InvalidDataException("Truncated boot directory record.");
            var nameLength = directory[offset + 32];
            if (33 + nameLength > length) throw new InvalidDataException("Truncated boot directory name.");
            // Records with flag bit 1 (subdirectories) are skipped; names are uppercased and keep
            // their ";1" suffix, and a later duplicate replaces an earlier one.
            if ((directory[offset + 25] & 2) == 0) names[Encoding.ASCII.GetString(directory, offset + 33, nameLength).ToUpperInvariant()] = ((int)BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(offset + 2)), (int)BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(offset + 10)));
            offset += length;
        }
        if (!names.TryGetValue("SYSTEM.CNF;1", out var cnf)) throw new InvalidDataException("Missing disc boot configuration.");
        // Takes the name after "cdrom:" and one optional backslash, e.g. "BOOT =
        // cdrom:\MAIN.EXE;1" gives "MAIN.EXE;1"; a path with a further backslash does not match.
        var boot = Regex.Match(Encoding.ASCII.GetString(Read(cnf.Lba, cnf.Size)), @"(?im)^\s*BOOT\s*=\s*cdrom:\\?([^\\\r\n]+)\s*$");
        if (!boot.Success || !names.TryGetValue(boot.Groups[1].Value.Trim().ToUpperInvariant(), out var executable)) throw new InvalidDataException("Missing root boot executable.");
        var data = Read(executable.Lba, executable.Size);
        // Needs a 2048-byte header with the "PS-X EXE" magic, and the 32-bit length at offset 28
        // must fit in the bytes after that header.
        if (data.Length < 2048 || !data.AsSpan(0, 8).SequenceEqual("PS-X EXE"u8) || (long)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(28)) > data.Length - 2048) throw new InvalidDataException("Truncated original boot executable.");
        return data;
    }
    public static BramezoDiscRegion RegionOfExecutable(ReadOnlySpan<byte> executable)
    {
        // Short input defaults to NorthAmerica rather than throwing.
        if (executable.Length < 128) return BramezoDiscRegion.NorthAmerica;
        const int count = 76; // Text begins at 76 ("for ...").
        // Reads up to 80 ASCII bytes, fewer if the executable ends sooner.
        var text = Encoding.ASCII.GetString(executable.Slice(count, Math.Min(80, executable.Length - count)));
        if (text.Contains("for Japan area", StringComparison.OrdinalIgnoreCase)) return BramezoDiscRegion.Japan;
        return BramezoDiscRegion.NorthAmerica;
    }
    public static string ResolveImage(string path)
    {
        // Any path not ending in .cue is returned unchanged and treated as the BIN itself.
        if (!path.EndsWith(".cue", StringComparison.OrdinalIgnoreCase)) return path;
        var files = Regex.Matches(System.IO.File.ReadAllText(path), @"^\s*FILE\s+(?:""([^""\r\n]+)""|(\S+))\s+BINARY\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var tracks = Regex.Matches(System.IO.File.ReadAllText(path), @"^\s*TRACK\s+\d+\s+(\S+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // Requires exactly one FILE line of type BINARY and one TRACK line; multi-track sheets are
        // rejected.
        if (files.Count != 1 || tracks.Count != 1) throw new InvalidDataException("Provide a single-track raw BIN/CUE disc image.");
        if (!tracks[0].Groups[1].Value.Equals("MODE2/2352", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"The CUE track is {tracks[0].Groups[1].Value}; a raw MODE2/2352 track is required.");
        var bin = files[0].Groups[1].Success ? files[0].Groups[1].Value : files[0].Groups[2].Value;
        // A relative BIN name is resolved against the CUE file's own directory, not the working
        // directory.
        return System.IO.Path.IsPathRooted(bin) ? bin : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? ".", bin);
    }
    public void Dispose()
    {
        // Reads after this call fail, since every method uses this handle.
        _handle.Dispose();
    }
}
