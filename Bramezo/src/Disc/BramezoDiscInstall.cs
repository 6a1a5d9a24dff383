using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Bramezo.Disc;

/// <summary>
/// A disc copied out of its image (<see cref="Copy"/>), read back with no disc image at all:
/// disc.json plus files/00000.bin ... Opening checks the index against its own file table and,
/// per the verification asked for, the files on disk. The disc number comes from the
/// identifier, as with an image.
/// </summary>
public sealed class BramezoDiscInstall : IBramezoDiscSource
{
    /// <summary>
    /// Any other schema number, newer ones included, is refused at open rather than read with this
    /// layout.
    /// </summary>
    public const string IndexName = "disc.json";
    public const string ExecutableName = "executable.bin";
    public const int Schema = 2;

    private readonly string _folder;
    private readonly List<(int Offset, int Length)> _entries = [];
    private readonly HashSet<int> _streams = [];
    private readonly short[] _directories;
    private readonly Dictionary<string, (long Bytes, string Sha256)> _files = new(StringComparer.Ordinal);

    public string Identifier { get; }

    public string Folder => _folder;

    public IReadOnlyList<(int Offset, int Size)> Entries => _entries;

    public IReadOnlyList<short> Directories => _directories;

    public IReadOnlyDictionary<string, (long Bytes, string Sha256)> Files => _files;

    /// <param name="verification">what to settle now, on top of disc.json's own shape: <see cref="BramezoDiscVerification.Sizes"/> checks that each file is there at its listed size and is
    /// the default; <see cref="BramezoDiscVerification.Hashes"/> checks every file's checksum as well.</param>
    /// <param name="progress">hashing progress (bytes done, bytes total) when the checksums are settled.</param>
    public BramezoDiscInstall(string folder, BramezoDiscVerification verification = BramezoDiscVerification.Sizes, Action<long, long>? progress = null)
    {
        _folder = folder;
        var index = Path.Combine(folder, IndexName);
        if (!System.IO.File.Exists(index))
        {
            throw new FileNotFoundException($"No installed disc at {folder} (missing {IndexName}).", index);
        }

        using var document = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllBytes(index));
        var root = document.RootElement;
        if (!root.TryGetProperty("schema", out var schema) || schema.GetInt32() != Schema)
        {
            throw new InvalidDataException($"Installed disc at {folder} has an old layout; reinstall the disc.");
        }

        Identifier = root.GetProperty("identifier").GetString() ?? throw new InvalidDataException("Installed disc has no identifier.");
        // Only the call matters: an identifier that DiscNumberOf rejects fails here at open,
        // before any entry is served.
        _ = BramezoDiscImage.DiscNumberOf(Identifier);

        foreach (var entry in root.GetProperty("entries").EnumerateArray())
        {
            _entries.Add((entry[0].GetInt32(), entry[1].GetInt32()));
        }

        var directories = root.GetProperty("directories");
        _directories = new short[directories.GetArrayLength()];
        for (var i = 0; i < _directories.Length; i++)
        {
            _directories[i] = directories[i].GetInt16();
        }

        foreach (var stream in root.GetProperty("streams").EnumerateArray())
        {
            _streams.Add(stream.GetInt32());
        }

        foreach (var property in root.GetProperty("files").EnumerateObject())
        {
            _files[property.Name] = (property.Value.GetProperty("bytes").GetInt64(), property.Value.GetProperty("sha256").GetString() ?? "");
        }

        // Every non-empty entry must have its own file in the index. An empty entry has no file,
        // and may not be listed as a stream.
        for (var i = 0; i < _entries.Count; i++)
        {
            if (BramezoDisc.IsEmpty(_entries[i]))
            {
                if (_streams.Contains(i))
                {
                    throw new InvalidDataException($"Installed disc lists empty entry {i} as a stream.");
                }

                continue;
            }

            var name = EntryName(i, _streams.Contains(i));
            if (!_files.TryGetValue(name, out var meta))
            {
                throw new InvalidDataException($"Installed disc index lacks {name} for entry {i}.");
            }

            // Only plain files are held to the file table's length. A stream's file is whatever
            // InstalledBytes gave when it was copied, so its size is settled by Verify alone.
            if (!_streams.Contains(i) && meta.Bytes != _entries[i].Length)
            {
                throw new InvalidDataException($"Installed disc index lists {meta.Bytes} bytes for {name}; the file table says {_entries[i].Length}.");
            }
        }

        // Executable() reads this name, so an index without it is refused at open instead of on
        // first use.
        if (!_files.ContainsKey(ExecutableName))
        {
            throw new InvalidDataException("Installed disc index lacks the executable.");
        }

        // Runs last, so a malformed index fails before any file on disk is touched.
        Verify(verification, progress);
    }

    /// <summary>
    /// The index is padded to five digits, so stream entry 42 is files/00042.str. An index past
    /// 99999 takes six digits and stays unique.
    /// </summary>
    public static string EntryName(int index, bool stream) => $"files/{index:D5}.{(stream ? "str" : "bin")}";

    private string PathOf(string name) => Path.Combine(_folder, name);

    /// <summary>
    /// Settles the index against the files on disk: that each one is there, and, per
    /// <paramref name="mode"/>, exactly the size <c>disc.json</c> says and the bytes its
    /// checksum says. Opening settles <see cref="BramezoDiscVerification.Sizes"/> by default;
    /// <see cref="BramezoDiscVerification.Hashes"/> also proves the bytes.
    /// </summary>
    /// <param name="progress">hashing progress (bytes done, bytes total).</param>
    public void Verify(BramezoDiscVerification mode, Action<long, long>? progress = null)
    {
        // None settles only the index's own shape, which the constructor has already done.
        if (mode is BramezoDiscVerification.None)
        {
            return;
        }

        // The total covers every listed file, executable.bin included. Progress is reported only
        // while hashing, so Sizes mode never calls it.
        long total = 0, done = 0;
        foreach (var meta in _files.Values)
        {
            total += meta.Bytes;
        }

        // One 1 MiB buffer serves every file in turn.
        var buffer = new byte[1 << 20];
        foreach (var (name, (bytes, digest)) in _files)
        {
            var info = new FileInfo(PathOf(name));
            if (!info.Exists)
            {
                throw new InvalidDataException($"Installed disc file {name} is missing.");
            }

            // Size is settled before hashing, so a file of the wrong size fails without being
            // read.
            if (info.Length != bytes)
            {
                throw new InvalidDataException($"Installed disc file {name} has {info.Length} bytes; disc.json says {bytes}.");
            }

            if (mode is BramezoDiscVerification.Hashes)
            {
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
                int read;
                while ((read = stream.Read(buffer)) > 0)
                {
                    hasher.AppendData(buffer, 0, read);
                    done += read;
                    progress?.Invoke(done, total);
                }

                // Lowercase hex, as Copy writes it. The comparison is ordinal, so a digest in
                // another case does not match.
                var got = Convert.ToHexStringLower(hasher.GetHashAndReset());
                if (got != digest)
                {
                    throw new InvalidDataException($"Installed disc file {name} fails its checksum (SHA-256 {got}, disc.json {digest}).");
                }
            }
        }
    }

    public bool IsStream(int index) => _streams.Contains(index);

    public byte[] File(int index)
    {
        // No file was installed for an empty entry, so none is read.
        if (BramezoDisc.IsEmpty(_entries[index]))
        {
            return [];
        }

        if (_streams.Contains(index))
        {
            throw new InvalidDataException($"File-table entry {index} is a real-time stream; read it with RawStream.");
        }

        return Read(EntryName(index, stream: false));
    }

    public byte[] RawStream(int index)
    {
        if (!_streams.Contains(index))
        {
            throw new InvalidDataException($"File-table entry {index} is not a real-time stream.");
        }

        return Read(EntryName(index, stream: true));
    }

    /// <summary>
    /// The installed file behind entry <paramref name="index"/>, for a caller that wants the path rather than the bytes; the file's
    /// presence and size are checked against the index first.
    /// </summary>
    public string EntryPath(int index)
    {
        // For an empty entry this names a file that was never written, and Check refuses it as not
        // in the index.
        var name = EntryName(index, _streams.Contains(index));
        var info = new FileInfo(PathOf(name));
        Check(name, info.Exists ? info.Length : -1);
        return info.FullName;
    }

    public byte[] Executable() => Read(ExecutableName);

    private byte[] Read(string name)
    {
        var path = PathOf(name);
        if (!System.IO.File.Exists(path))
        {
            // Not there at all: the same missing-file message Check names, not the raw read error.
            Check(name, -1);
        }

        var bytes = System.IO.File.ReadAllBytes(path);
        // Every read is held to the indexed size. The checksum is settled only by Verify.
        Check(name, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// A length of -1 stands for an absent file. Checks run in order: not in the index, then
    /// missing, then size.
    /// </summary>
    private void Check(string name, long length)
    {
        if (!_files.TryGetValue(name, out var meta))
        {
            throw new InvalidDataException($"Installed disc index lacks {name}.");
        }

        if (length < 0)
        {
            throw new InvalidDataException($"Installed disc file {name} is missing.");
        }

        if (length != meta.Bytes)
        {
            throw new InvalidDataException($"Installed disc file {name} has {length} bytes; disc.json says {meta.Bytes}.");
        }
    }

    public void Dispose()
    {
        // Nothing held open; reads open and close per call.
    }

    /// <summary>
    /// Copies a disc image into an installed folder: files/NNNNN.{bin,str} per non-empty
    /// entry, executable.bin, and disc.json with each file's size and SHA-256. Built
    /// beside the target and renamed into place at the end, so an interrupted copy
    /// installs nothing; an existing folder that was not itself installed is never
    /// taken.
    /// </summary>
    public static void Copy(BramezoDiscImage image, string folder, Action<BramezoDiscProgress>? progress = null)
    {
        // The trailing separator is trimmed so the suffix lands beside the folder: "games/disc1/"
        // builds in "games/disc1.partial", not inside it.
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        // An empty folder, or one holding disc.json from an earlier install, may be replaced.
        // Anything else is refused.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any() && !System.IO.File.Exists(Path.Combine(folder, IndexName)))
        {
            throw new IOException(folder + " exists and is not an installed disc; refusing to replace it.");
        }

        // A leftover from an interrupted run is discarded and built afresh.
        var partial = folder + ".partial";
        if (Directory.Exists(partial))
        {
            Directory.Delete(partial, recursive: true);
        }

        Directory.CreateDirectory(Path.Combine(partial, "files"));
        var disc = BramezoDiscImage.DiscNumberOf(image.Identifier);

        var streams = new List<int>();
        var names = new List<(string Name, long Bytes, string Sha256)>();
        // The progress total: every file-table entry's installed bytes; progress reports
        // the bytes copied so far against it.
        long total = 0, copied = 0;
        // The progress total counts installed bytes only. executable.bin is copied after it and
        // not reported.
        for (var i = 0; i < image.Entries.Count; i++)
        {
            total += image.InstalledBytes(i);
            if (image.IsStream(i))
            {
                streams.Add(i);
            }
        }

        // One hasher serves every entry. GetHashAndReset after each copy gives each file its own
        // digest and leaves the hasher clear for the next.
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (var i = 0; i < image.Entries.Count; i++)
        {
            if (BramezoDisc.IsEmpty(image.Entries[i]))
            {
                continue;
            }

            var name = EntryName(i, image.IsStream(i));
            // Captured per entry, so the callback reports bytes copied across all entries, not
            // within this one.
            var before = copied;
            long bytes;
            // CreateNew: the partial folder starts empty, so a clash would mean two entries mapped
            // to one name.
            using (var stream = new FileStream(Path.Combine(partial, name), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
            {
                bytes = image.CopyEntry(i, stream, digest, written => progress?.Invoke(new BramezoDiscProgress(disc, "copy", before + written, total)));
            }

            // This is the size written into disc.json, which opening and every read hold the file
            // to.
            if (bytes != image.InstalledBytes(i))
            {
                throw new InvalidDataException($"Entry {i} copied {bytes} bytes, expected {image.InstalledBytes(i)}.");
            }

            copied += bytes;
            names.Add((name, bytes, Convert.ToHexStringLower(digest.GetHashAndReset())));
        }

        var executable = image.Executable();
        System.IO.File.WriteAllBytes(Path.Combine(partial, ExecutableName), executable);
        // Already in memory, so it is hashed in one call rather than through the shared hasher.
        names.Add((ExecutableName, executable.Length, Convert.ToHexStringLower(SHA256.HashData(executable))));

        using (var stream = System.IO.File.Create(Path.Combine(partial, IndexName)))
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", Schema);
            writer.WriteString("identifier", image.Identifier);
            writer.WriteNumber("image_sectors", image.SectorCount);
            writer.WriteStartArray("entries");
            // Empty entries are written too, so positions in this array stay file-table indexes.
            foreach (var (offset, length) in image.Entries)
            {
                writer.WriteStartArray();
                writer.WriteNumberValue(offset);
                writer.WriteNumberValue(length);
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
            writer.WriteStartArray("directories");
            foreach (var sector in image.Directories)
            {
                writer.WriteNumberValue(sector);
            }

            writer.WriteEndArray();
            writer.WriteStartArray("streams");
            foreach (var index in streams)
            {
                writer.WriteNumberValue(index);
            }

            writer.WriteEndArray();
            writer.WriteStartObject("files");
            foreach (var (name, bytes, sha) in names)
            {
                writer.WriteStartObject(name);
                writer.WriteNumber("bytes", bytes);
                writer.WriteString("sha256", sha);
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // The earlier install is removed only once the new one is complete. Directory.Move needs
        // the target to be absent.
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }

        Directory.Move(partial, folder);
    }
}
