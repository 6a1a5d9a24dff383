namespace CalnoDex.Install;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;

// Scanned packs, their resolved replacement mapping and provenance
// fingerprint.
public sealed class ContentPackSet
{
    const int packSchema = 1;

    public string Root { get; }
    public IReadOnlyList<Pack> Packs => packs;
    public IReadOnlyList<string> Enabled => enabled;
    public IReadOnlyList<string> Errors => errors;

    readonly List<Pack> packs = [];
    readonly List<string> enabled = [];
    readonly List<string> errors = [];

    public sealed record Pack(string Id, string Name,
        IReadOnlyDictionary<string, Asset> Assets);

    // Path is already verified against the pack manifest;
    // Record is the manifest entry.
    public sealed record Asset(string Path, ContentFormat Format,
        string Sha256, JsonObject Record);

    /// <summary>
    /// Packs are scanned in ordinal folder order. Enabled ids keep their first position, so a
    /// repeated id is dropped; an id with no scanned pack is dropped too.
    /// </summary>
    public ContentPackSet(string root, Func<string, ContentFormat?> format,
        Func<byte[], bool> verifyPicture, IEnumerable<string> enabled)
    {
        Root = root;

        // Scan everything readable; a broken pack is reported and skipped
        // rather than poisoning the rest of the set.
        if (Directory.Exists(root))
            foreach (var folder in Directory.GetDirectories(root)
                .Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal))
            {
                // The folder name is the pack id, and the manifest's id must match it exactly.
                if (folder.StartsWith('.') || !File.Exists(Path.Combine(root, folder, "pack.json")))
                    continue;

                try
                {
                    packs.Add(Scan(Path.Combine(root, folder), folder, format, verifyPicture));
                }
                catch (Exception e) when (e is InvalidDataException or JsonException
                    or IOException or UnauthorizedAccessException or FormatException
                    or InvalidOperationException)
                {
                    // A failed pack never enters packs, so it cannot be enabled below.
                    errors.Add($"{folder}: {e.Message}; using the original content");
                }
            }

        // The enabled list keeps its order and skips anything uninstalled.
        foreach (var id in enabled)
            if (!this.enabled.Contains(id) && packs.Any(pack => pack.Id == id))
                this.enabled.Add(id);
    }

    // A whole pack is trusted only if every file in it is readable and
    // hashes to its manifest entry; a file that is wrong, missing, or not in
    // a supported format fails the pack rather than the game.
    static Pack Scan(string folder, string id, Func<string, ContentFormat?> format,
        Func<byte[], bool> verifyPicture)
    {
        var manifest = JsonNode.Parse(File.ReadAllBytes(
            Path.Combine(folder, "pack.json"))) as JsonObject
            ?? throw new InvalidDataException("Invalid content-pack manifest.");
        // Schema must be a JSON number equal to packSchema; a string "1" is rejected.
        if (manifest["schema"] is not { } schema || schema.GetValueKind() != JsonValueKind.Number
            || (int)manifest["schema"]! != packSchema
            || (string?)manifest["id"] != id)
            throw new InvalidDataException("Invalid content-pack identity/schema.");
        if (manifest["name"] is not { } name || name.GetValueKind() != JsonValueKind.String
            || manifest["assets"] is not JsonObject assets || assets.Count == 0)
            throw new InvalidDataException("A content pack needs a name and assets.");

        var files = new Dictionary<string, Asset>(StringComparer.Ordinal);

        foreach (var (key, node) in assets)
        {
            var (contentFormat, record, file)
                = ContentPackInstaller.Record(key, node, format);

            var path = Path.Combine(folder, file);
            var bytes = File.ReadAllBytes(path);
            var digest = Convert.ToHexStringLower(SHA256.HashData(bytes));

            // The digest is lowercase hex and the comparison is ordinal, so an uppercase manifest
            // hash fails the pack.
            if (record["sha256"] is not { } sha || sha.GetValueKind() != JsonValueKind.String
                || digest != (string?)record["sha256"])
                throw new InvalidDataException("Content-pack checksum mismatch: " + key);

            // Content-shaped, not just the right checksum.
            ContentPackInstaller.Verify(key, contentFormat, bytes, verifyPicture);

            files.Add(key, new Asset(path, contentFormat, digest, record));
        }

        // Name is known to be a JSON string from the check above.
        return new Pack(id, name!.GetValue<string>(), files);
    }

    // Later packs in the enabled list win a conflict.
    public Asset? Replacement(string key)
    {
        Asset? winner = null;
        foreach (var id in enabled)
            if (packs.First(pack => pack.Id == id).Assets.TryGetValue(key, out var asset))
                winner = asset;
        return winner;
    }

    // Loaded once per pack file.
    readonly Dictionary<string, ContentReplacements> documents = new(StringComparer.Ordinal);

    public ContentReplacements? Replacements(string key)
    {
        var asset = Replacement(key);
        // Null when no enabled pack replaces the key, or when the winning asset is another format.
        // A later pack can therefore hide an earlier replacements document.
        if (asset?.Format != ContentFormat.Replacements)
            return null;

        // The cache is keyed by file path and guarded by the lock, so concurrent callers share one
        // load.
        lock (documents)
            return documents.TryGetValue(asset.Path, out var loaded) ? loaded
                : documents[asset.Path] = new ContentReplacements(File.ReadAllBytes(asset.Path));
    }

    // A short hash of the exact effective pack set: keys, file hashes and
    // enabled order.
    public string Fingerprint
    {
        get
        {
            // With nothing enabled the fingerprint is empty, distinct from any hashed set.
            if (enabled.Count == 0)
                return "";

            var lines = new StringBuilder();
            foreach (var id in enabled)
            {
                lines.Append(id).Append('\n');
                // Assets are sorted so dictionary order cannot change the hash. Enabled order is
                // kept because it decides which pack wins.
                foreach (var (key, asset) in packs.First(pack => pack.Id == id)
                    .Assets.OrderBy(entry => entry.Key, StringComparer.Ordinal))
                    lines.Append(key).Append(' ').Append(asset.Sha256).Append('\n');
            }

            // The first 16 hex characters are 64 bits of the digest.
            return Convert.ToHexStringLower(SHA256.HashData(
                Encoding.UTF8.GetBytes(lines.ToString())))[..16];
        }
    }
}
