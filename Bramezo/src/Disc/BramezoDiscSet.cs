namespace Bramezo.Disc;

/// <summary>
/// Both of Xenogears' installed discs, with the shared install layout and a cross-disc,
/// size-bounded cache of unpacked entries. The cache is keyed by disc too, since the same
/// entry number means different data on each disc.
/// </summary>
public sealed class BramezoDiscSet : IDisposable
{
    public const int DiscCount = 2;

    private readonly BramezoDisc[] _discs;
    private readonly object _cacheLock = new();
    /// <summary>
    /// Offset is in the key because one entry can hold several packed blocks. Each node carries its
    /// key so eviction from the back can drop the dictionary entry.
    /// </summary>
    private readonly Dictionary<(int Disc, int Index, int Offset), LinkedListNode<(int Disc, int Index, int Offset, byte[] Data)>> _cache = [];
    private readonly LinkedList<(int Disc, int Index, int Offset, byte[] Data)> _order = new();
    private long _cachedBytes;

    public long CacheLimit { get; }

    public string Root { get; }

    private BramezoDiscSet(string root, BramezoDisc[] discs, long cacheLimit)
    {
        Root = root;
        _discs = discs;
        CacheLimit = cacheLimit;
    }

    /// <summary>The folder of disc 1 or 2 under an install <paramref name="root"/>.</summary>
    public static string DiscFolder(string root, int disc) => Path.Combine(root, $"disc{disc}");

    /// <summary>Whether both installed discs' indexes are there under the root.</summary>
    public static bool IsInstalled(string root)
    {
        for (var disc = 1; disc <= DiscCount; disc++)
        {
            if (!System.IO.File.Exists(Path.Combine(DiscFolder(root, disc), BramezoDiscInstall.IndexName)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Opens both installed discs under <paramref name="root"/>, each settled at <paramref name="verification"/>, and checks that each folder holds its own disc.</summary>
    public static BramezoDiscSet Open(string root, BramezoDiscVerification verification = BramezoDiscVerification.Sizes, long cacheLimit = 64L << 20, Action<BramezoDiscProgress>? progress = null)
    {
        var discs = new BramezoDisc[DiscCount];
        try
        {
            for (var number = 1; number <= DiscCount; number++)
            {
                // The for variable is shared across iterations, so the progress lambda takes this
                // per-iteration copy. Without it, a late callback would report the wrong disc.
                var disc = number;
                var source = new BramezoDiscInstall(DiscFolder(root, number), verification, (done, total) => progress?.Invoke(new BramezoDiscProgress(disc, "verify", done, total)));
                discs[number - 1] = new BramezoDisc(source);
                if (discs[number - 1].DiscNumber != number)
                {
                    throw new InvalidDataException($"{DiscFolder(root, number)} holds {source.Identifier}, not Disc {number}.");
                }
            }
        }
        catch
        {
            // Discs opened before the failure are released. Slots not yet reached are null and
            // skipped.
            foreach (var disc in discs)
            {
                disc?.Dispose();
            }

            throw;
        }

        return new BramezoDiscSet(root, discs, cacheLimit);
    }

    /// <summary>
    /// Installs both discs from their images, creating the install root: the two images must be distinct discs from the same region, in either order;
    /// each is copied into its disc's folder (BramezoDiscInstall.Copy), and the result is opened at hash verification before this returns.
    /// </summary>
    public static void Install(string disc1Image, string disc2Image, string root, Action<BramezoDiscProgress>? progress = null)
    {
        var images = new[] { disc1Image, disc2Image };
        var chosen = new string[DiscCount];
        BramezoDiscRegion? region = null;
        for (var index = 0; index < DiscCount; index++)
        {
            using var image = new BramezoDiscImage(images[index]);
            var number = BramezoDiscImage.DiscNumberOf(image.Identifier);
            // Slots are filled by the disc number read from each image, so either order works and
            // two copies of one disc are refused.
            if (chosen[number - 1] is not null)
            {
                throw new InvalidDataException($"Both chosen images are Disc {number} ({image.Identifier}).");
            }

            var imageRegion = BramezoDiscImage.RegionOfExecutable(image.Executable());
            if (region is { } previous && previous != imageRegion)
            {
                throw new InvalidDataException("Both discs must be from the same region (US or Japan).");
            }

            region = imageRegion;
            chosen[number - 1] = images[index];
        }

        Directory.CreateDirectory(root);
        for (var number = 1; number <= DiscCount; number++)
        {
            // Reopened here; the first pass only identified the images and released them.
            using var image = new BramezoDiscImage(chosen[number - 1]);
            BramezoDiscInstall.Copy(image, DiscFolder(root, number), progress);
        }

        // A cache limit of 0 suffices, since the set is opened only to prove every checksum and
        // then closed.
        Open(root, BramezoDiscVerification.Hashes, 0, progress).Dispose();
    }

    public BramezoDisc Disc(int disc)
    {
        if (disc < 1 || disc > DiscCount)
        {
            throw new ArgumentOutOfRangeException(nameof(disc), disc, "Xenogears has discs 1 and 2.");
        }

        return _discs[disc - 1];
    }

    /// <summary>Both installed discs come from the same region, so Disc 1's region is the set's.</summary>
    public BramezoDiscRegion Region => Disc(1).Region;

    public bool IsJapanese => Region == BramezoDiscRegion.Japan;
    public byte[] File(int disc, int index) => Disc(disc).File(index);
    public byte[] DirectoryFile(int disc, int directory, int number) => Disc(disc).DirectoryFile(directory, number);
    public byte[] RawStream(int disc, int index) => Disc(disc).RawStream(index);
    public byte[] Executable(int disc) => Disc(disc).Executable();

    /// <summary>
    /// The unpacked data at <paramref name="offset"/> in a disc's entry, from whichever disc;
    /// cached until the cross-disc size bound evicts it.
    /// </summary>
    public ReadOnlyMemory<byte> Unpacked(int disc, int index, int offset = 0)
    {
        var key = (disc, index, offset);
        lock (_cacheLock)
        {
            // The lock is not held while reading and unpacking. Two threads may unpack the same
            // key; the later one returns whatever was cached first.
            if (_cache.TryGetValue(key, out var hit))
            {
                // A hit moves to the front: least recently used is the back.
                _order.Remove(hit);
                _order.AddFirst(hit);
                return hit.Value.Data;
            }
        }

        var file = File(disc, index);
        // The offset is checked against the raw entry. An empty entry fails for every offset, 0
        // included.
        if (offset < 0 || offset >= file.Length)
        {
            throw new InvalidDataException($"Offset {offset} is outside disc {disc} entry {index} ({file.Length} bytes).");
        }

        var data = BramezoDisc.Unpack(file.AsSpan(offset));
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(key, out var raced))
            {
                return raced.Value.Data;
            }

            // Data larger than the whole bound is returned uncached, since holding it would evict
            // everything else.
            if (data.Length > CacheLimit)
            {
                return data;
            }

            var node = _order.AddFirst((disc, index, offset, data));
            _cache[key] = node;
            _cachedBytes += data.Length;
            // The newest item sits at the front and is never larger than the bound, so eviction
            // stops before reaching it. For example, holding 60 MiB of a 64 MiB bound and adding
            // 10 MiB drops the oldest entries until at most 64 remain.
            while (_cachedBytes > CacheLimit && _order.Last is { } older)
            {
                _order.RemoveLast();
                _cache.Remove((older.Value.Disc, older.Value.Index, older.Value.Offset));
                _cachedBytes -= older.Value.Data.Length;
            }
        }

        return data;
    }

    public void Dispose()
    {
        foreach (var disc in _discs)
        {
            disc.Dispose();
        }
    }
}
