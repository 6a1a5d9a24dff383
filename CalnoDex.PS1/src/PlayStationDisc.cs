/*
 * Opens a PlayStation disc image from a BIN file or a single-track CUE sheet, checks that it is
 * the catalog's disc, and hands out file contents only after their SHA-256 matches the catalog.
 * Open resolves the image path and the private constructor checks the file size. VerifyIdentity
 * then reads the ISO 9660 primary volume descriptor, walks the directory tree into the shared
 * files map and checks SYSTEM.CNF. ReadFile and CopyStream look paths up in that map and add each
 * file whose digest matched to verified.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalnoDex.PS1;

/// <summary>PlayStation CD: ISO 9660 Form 1 user data inside raw 2352-byte sectors.</summary>
public sealed class PlayStationDisc : IPS1Disc, IDisposable {
    /// <summary>
    /// Expected disc identity: VolumeIdentifier and BootLine are compared during Open, and each
    /// digest map keys a disc path (directory names joined with '/', version suffix removed) to a
    /// lowercase hex SHA-256.
    /// </summary>
    public sealed record Catalog(
        string Title,
        string VolumeIdentifier,
        string BootLine,
        IReadOnlyDictionary<string, string> FileDigests,
        IReadOnlyDictionary<string, string> StreamDigests);

    public const int RawSectorSize = 2352;
    public const int UserDataSize = 2048;
    private readonly FileStream image;
    private readonly long sectorCount;
    private readonly Catalog catalog;
    public string ImagePath { get; }
    /// <summary>
    /// Filled by ReadDirectory during Open; maps each file path to its first sector and byte
    /// length.
    /// </summary>
    private readonly Dictionary<string, (long Lba, long Size)> files = new(StringComparer.Ordinal);
    /// <summary>
    /// Paths whose digest matched in ReadFile or CopyStream, exposed through VerifiedFiles.
    /// </summary>
    private readonly HashSet<string> verified = new(StringComparer.Ordinal);
    public string SystemIdentifier { get; private set; } = "";
    public string VolumeIdentifier { get; private set; } = "";
    private PlayStationDisc(string imagePath, Catalog catalog) {
        ImagePath = imagePath;
        this.catalog = catalog;
        image = new(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        // Rejects cooked 2048-byte images and truncated files: the length must be a nonzero whole
        // number of raw sectors, so 235200 bytes gives 100 sectors. The stream is disposed first
        // because the caller never receives this object.
        if (image.Length == 0 || image.Length % RawSectorSize != 0) {
            image.Dispose();
            throw new InvalidDataException("This is not a raw 2352-byte disc image. Choose the BIN (or CUE) of your " + catalog.Title + " disc.");
        }
        sectorCount = image.Length / RawSectorSize;
    }
    public static PlayStationDisc Open(string path, Catalog catalog) {
        if (!File.Exists(path))
            throw new FileNotFoundException("The chosen disc image does not exist.", path);
        // Any extension other than .chd or .cue is treated as the raw BIN itself.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".chd")
            throw new InvalidDataException("CHD images are compressed. Convert it with `chdman extractcd -i disc.chd -o disc.cue` and choose the CUE.");
        var imagePath = path;
        if (extension == ".cue") {
            string? file = null;
            int tracks = 0;
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Trim();
                // Only the text between the first and last double quote is kept, so the file type
                // after the closing quote is ignored; a second FILE line is rejected.
                if (line.StartsWith("FILE ", StringComparison.OrdinalIgnoreCase)) {
                    var start = line.IndexOf('"'); var end = line.LastIndexOf('"');
                    if (start < 0 || end <= start) throw new InvalidDataException("The CUE sheet's FILE line is not quoted.");
                    if (file is not null) throw new InvalidDataException(catalog.Title + " is a single-file disc; this CUE sheet names several files.");
                    file = line[(start + 1) .. end];
                } else if (line.StartsWith("TRACK ", StringComparison.OrdinalIgnoreCase)) {
                    ++tracks;
                    // Every TRACK line must end in MODE2/2352, and exactly one TRACK is accepted
                    // below, so audio tracks or other modes fail.
                    if (!line.EndsWith("MODE2/2352", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(catalog.Title + "'s data track must be MODE2/2352.");
                }
            }
            if (file is null || tracks != 1) throw new InvalidDataException("The CUE sheet must describe " + catalog.Title + "'s single MODE2/2352 data track.");
            // The BIN name is resolved against the CUE sheet's own directory, not the working
            // directory; a rooted name replaces that directory under Path.Combine's rules.
            imagePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", file);
            if (!File.Exists(imagePath)) throw new FileNotFoundException("The CUE sheet's BIN file is missing.", imagePath);
        }
        // On any identity failure the image handle is closed before the exception propagates, so
        // callers only receive a disc that passed every check.
        var disc = new PlayStationDisc(imagePath, catalog);
        try {
            disc.VerifyIdentity();
            return disc;
        } catch {
            disc.Dispose();
            throw;
        }
    }
    public byte[] ReadSector(long lba) {
        if (lba < 0 || lba >= sectorCount) throw new InvalidDataException("The disc image ends before a required sector.");
        var raw = new byte[RawSectorSize];
        // Sector n starts at byte n times 2352 of the file; ReadExactly throws if the file ends
        // early.
        _ = image.Seek(lba * RawSectorSize, SeekOrigin.Begin);
        image.ReadExactly(raw);
        return raw;
    }
    private byte[] ReadUserData(long lba, long size) {
        var data = new byte[size];
        long copied = 0;
        // Reads consecutive sectors until size bytes are copied: size 5000 copies 2048, 2048 and
        // 904 bytes from three sectors, and size 0 reads none.
        for (long sector = lba; copied < size; ++sector) {
            var raw = ReadSector(sector);
            // Byte 18 is the CD-ROM XA subheader submode; bit 0x20 marks a Form 2 sector, whose
            // payload layout differs from Form 1.
            if ((raw[18] & 0x20) != 0) throw new InvalidDataException("A Form 1 file unexpectedly contains a Form 2 sector.");
            // User data starts after 12 sync, 4 header and 8 subheader bytes; the last sector is
            // copied only up to size.
            Array.Copy(raw, 24, data, copied, Math.Min(UserDataSize, size - copied));
            copied += UserDataSize;
        }
        return data;
    }
    private void VerifyIdentity() {
        // Sector 16 holds the ISO 9660 primary volume descriptor, identified by type 1 and the
        // text CD001.
        var volume = ReadUserData(16, UserDataSize);
        if (volume[0] != 1 || Encoding.ASCII.GetString(volume, 1, 5) != "CD001")
            throw new InvalidDataException("This image has no ISO 9660 volume. It is not a PlayStation data disc.");
        // Both identifiers are 32-byte space-padded fields, hence the Trim before comparing.
        SystemIdentifier = Encoding.ASCII.GetString(volume, 8, 32).Trim();
        VolumeIdentifier = Encoding.ASCII.GetString(volume, 40, 32).Trim();
        if (SystemIdentifier != "PLAYSTATION" || VolumeIdentifier != this.catalog.VolumeIdentifier)
            throw new InvalidDataException($"This is not {this.catalog.Title} ({this.catalog.VolumeIdentifier}); the disc reports \"{VolumeIdentifier}\".");
        // Offsets 158 and 166 are the extent location and data length of the root directory record
        // stored at 156. This must run before ReadFile, which finds files only through the map it
        // fills.
        ReadDirectory(BitConverter.ToUInt32(volume, 158), BitConverter.ToUInt32(volume, 166), "", 0);
        // SYSTEM.CNF passes the digest check like any file, so the catalog must list it in
        // FileDigests, and it joins VerifiedFiles; the boot line is matched as an ordinal prefix.
        var systemConfig = Encoding.ASCII.GetString(ReadFile("SYSTEM.CNF"));
        if (!systemConfig.StartsWith(this.catalog.BootLine, StringComparison.Ordinal))
            throw new InvalidDataException("The disc's boot configuration does not match " + this.catalog.Title + ".");
    }
    private void ReadDirectory(long lba, long size, string prefix, int depth) {
        // Caps recursion so a directory extent pointing back at an ancestor cannot recurse without
        // end.
        if (depth > 8) throw new InvalidDataException("The disc's directory tree is malformed.");
        var directory = ReadUserData(lba, size);
        for (int offset = 0; offset < directory.Length;) {
            var recordLength = directory[offset];
            if (recordLength == 0) {
                // A zero length byte marks padding to the end of the sector, since records do not
                // cross sector boundaries; offset 2000 jumps to 2048.
                offset = (offset / UserDataSize + 1) * UserDataSize;
                continue;
            }
            // 34 bytes is the fixed record part plus a one-byte name; shorter or overrunning
            // records are rejected.
            if (recordLength < 34 || offset + recordLength > directory.Length)
                throw new InvalidDataException("The disc's directory records are malformed.");
            // Offsets 2 and 10 hold the little-endian halves of the both-endian extent location
            // and data length; BitConverter reads them in host byte order.
            long entryLba = BitConverter.ToUInt32(directory, offset + 2);
            long entrySize = BitConverter.ToUInt32(directory, offset + 10);
            // Bit 0x02 of the file flags byte marks a subdirectory.
            bool isDirectory = (directory[offset + 25] & 0x02) != 0;
            var nameLength = directory[offset + 32];
            var name = Encoding.ASCII.GetString(directory, offset + 33, nameLength);
            offset += recordLength;
            // Single-byte names 0 and 1 are the self and parent entries; following them would
            // recurse into the same tree.
            if (nameLength == 1 && (name[0] == 0 || name[0] == 1)) continue;
            var separator = name.IndexOf(';');
            // Strips the version suffix, so a record named SYSTEM.CNF;1 is stored as SYSTEM.CNF.
            if (separator >= 0) name = name[..separator];
            // Subdirectories recurse with their name and a slash appended to the prefix; a file is
            // stored under its full path, a repeated path keeping the last record read.
            if (isDirectory)
                ReadDirectory(entryLba, entrySize, prefix + name + "/", depth + 1);
            else
                files[prefix + name] = (entryLba, entrySize);
        }
    }
    private (long Lba, long Size) Locate(string path) {
        if (!files.TryGetValue(path, out var entry))
            throw new InvalidDataException("The disc is missing " + path + "; it is not a complete retail disc.");
        return entry;
    }
    /// <summary>
    /// Builds a fresh path-to-first-sector copy on every call, so callers cannot change the
    /// internal map.
    /// </summary>
    public IReadOnlyDictionary<string, long> Sectors {
        get {
            var result = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var (filePath, (entryLba, _)) in files)
                result[filePath] = entryLba;
            return result;
        }
    }
    /// <summary>
    /// Linear scan returning the first match in dictionary enumeration order.
    /// </summary>
    public string PathAt(long lba) {
        foreach (var (filePath, (entryLba, _)) in files)
            if (entryLba == lba) return filePath;
        throw new InvalidDataException($"No file on the disc starts at sector {lba}.");
    }
    /// <remarks>A file is verified by its exact content digest; no other bytes reach the source base.</remarks>
    public byte[] ReadFile(string path) {
        // Paths without a FileDigests entry are refused before any sector is read; the whole file
        // is loaded into memory, hashed and returned only on a match.
        if (!catalog.FileDigests.TryGetValue(path, out var expected))
            throw new InvalidOperationException(path + " has no recorded retail digest; the installer must not consume it unverified.");
        var (lba, size) = Locate(path);
        var firstSector = lba;
        var bytes = ReadUserData(firstSector, size);
        // Ordinal string comparison, so the catalog digest must be lowercase hex to match.
        if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != expected)
            throw new InvalidDataException(path + " differs from the retail disc. Modified or patched discs cannot be installed.");
        _ = verified.Add(path);
        return bytes;
    }
    public void CopyStream(string path, Stream destination) {
        if (!catalog.StreamDigests.TryGetValue(path, out var expected))
            throw new InvalidOperationException(path + " has no recorded retail digest; the installer must not consume it unverified.");
        var (lba, size) = Locate(path);
        var firstSector = lba;
        // Rounds up to whole sectors: size 5000 gives 3 sectors, and 7056 raw bytes are written.
        long sectors = (size + UserDataSize - 1) / UserDataSize;
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var start = destination.Position;
        for (long offset = 0; offset < sectors; ++offset) {
            var raw = ReadSector(firstSector + offset);
            // The hash covers the 2336 bytes after sync and header, while the full 2352-byte
            // sector is written to destination.
            hasher.AppendData(raw.AsSpan(16, 2336));
            destination.Write(raw);
        }
        if (Convert.ToHexStringLower(hasher.GetHashAndReset()) != expected) {
            // Cuts destination back to its length before this call, removing the written sectors;
            // reading Position and calling SetLength need a seekable stream. The path is not added
            // to verified.
            destination.SetLength(start);
            throw new InvalidDataException(path + " differs from the retail disc. Modified or patched discs cannot be installed.");
        }
        _ = verified.Add(path);
    }
    /// <summary>
    /// Live view of the set, so it grows as later reads succeed.
    /// </summary>
    public IReadOnlyCollection<string> VerifiedFiles => verified;
    /// <summary>
    /// Closes the image; later reads throw ObjectDisposedException from the FileStream.
    /// </summary>
    public void Dispose() => image.Dispose();
}
