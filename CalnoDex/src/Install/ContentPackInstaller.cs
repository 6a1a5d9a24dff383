/*
 * Installs a zip content pack. It reads and checks pack.json, then takes each asset key in turn:
 * Record finds the asset's format and path, the entry's bytes are read, Verify checks them against
 * the format, and any declared SHA-256 is compared before the computed digest is written back into
 * the manifest. Nothing is written until every asset passes. The verified bytes and the rewritten
 * manifest then go into a fresh staging folder, which is moved to packsRoot/id in one step. The
 * staging folder is deleted whether or not that succeeds.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace CalnoDex.Install;

/// <summary>Validates and installs an optional content pack without extracting zip paths it does not name.</summary>
public static partial class ContentPackInstaller {
    /// <summary>
    /// The eight-byte PNG file signature, compared against the start of every Picture asset.
    /// </summary>
    static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// A pack id is one lowercase letter or digit followed by up to 63 of lowercase, digits, '_',
    /// '.' or '-', so 1 to 64 characters with no slash.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_.-]{0,63}$")]
    private static partial Regex Identity();
    /// <summary>The file extension a format's asset is stored with, or empty for a format with no known type.</summary>
    public static string Extension(ContentFormat format) => format switch {
        ContentFormat.Picture => "png",
        ContentFormat.Video => "ogv",
        ContentFormat.Audio => "ogg",
        ContentFormat.Replacements => "json",
        ContentFormat.File => "",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unknown content format."),
    };

    /// <summary>Whether these bytes are an ogg stream topped with the right codec — <c>theora</c> for video, <c>vorbis</c> otherwise.</summary>
    public static bool OggStream(ReadOnlySpan<byte> header, ContentFormat format) {
        // Every Ogg page starts with the four bytes "OggS".
        if (header.Length < 4 || !header[..4].SequenceEqual("OggS"u8)) return false;
        // Only the first 8192 bytes are searched, so a stream whose codec name first appears later
        // is refused. Audio and every other non-Video kind look for "vorbis".
        return header[..Math.Min(header.Length, 8192)]
                .IndexOf(format == ContentFormat.Video ? "theora"u8 : "vorbis"u8) >= 0;
    }

    /// <remarks>
    /// <list type="bullet">
    /// <item>The pack is added whole under its own id; one already installed there is refused, never overwritten.</item>
    /// <item>Every asset is checked against its declared format and checksum before any of them lands.</item>
    /// </list>
    /// </remarks>
    public static string Install(string zip, string packsRoot, Func<string, ContentFormat?> format,
            Func<byte[], bool> verifyPicture) {
        // The root is created before the pack is opened, so it exists even when the pack is then
        // refused.
        Directory.CreateDirectory(packsRoot);
        using var archive = ZipFile.OpenRead(zip);
        var manifestEntry = archive.GetEntry("pack.json")
                ?? throw new InvalidDataException("The pack has no pack.json.");
        JsonObject manifest;
        using (var stream = manifestEntry.Open()) {
            manifest = JsonNode.Parse(stream) as JsonObject
                    ?? throw new InvalidDataException("Invalid content-pack manifest.");
        }

        // A missing or non-string id becomes empty, which the Identity pattern below rejects.
        var identity = manifest["id"] is JsonNode idNode && idNode.GetValueKind() is JsonValueKind.String ? (string)manifest["id"]! : "";
        if (manifest["schema"] is not { } schemaNode || schemaNode.GetValueKind() is not JsonValueKind.Number || (int)manifest["schema"]! != 1
                || !Identity().IsMatch(identity)) {
            throw new InvalidDataException("Invalid content-pack identity/schema.");
        }
        if (manifest["name"] is not { } nameNode || nameNode.GetValueKind() is not JsonValueKind.String
                || manifest["assets"] is not JsonObject assets || assets.Count == 0) {
            throw new InvalidDataException("A content pack needs a name and assets.");
        }

        // Keyed by archive path with ordinal comparison. Only these paths are ever written, so
        // other zip entries are ignored.
        var verified = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (key, value) in assets) {
            var (kind, record, path) = Record(key, value!, format);
            // Loop metadata is checked only on Audio records that declare loop_start. A missing
            // sample_rate counts as 44100.
            if (kind == ContentFormat.Audio && record["loop_start"] is { } loopStart) {
                var rate = record["sample_rate"] is { } declared ? (double)declared : 44_100d;
                if (loopStart.GetValueKind() is not JsonValueKind.Number || !double.IsFinite((double)loopStart)
                        || (double)loopStart < 0 || !double.IsFinite(rate) || rate <= 0) {
                    throw new InvalidDataException("Invalid audio loop metadata.");
                }
            }

            // Each path is read from the archive as named in the manifest; a missing entry refuses
            // the whole pack.
            using var entryStream = archive.GetEntry(path)?.Open()
                    ?? throw new InvalidDataException($"The pack lacks {path}");
            using var bytes = new MemoryStream();
            entryStream.CopyTo(bytes);
            var data = bytes.ToArray();
            Verify(key, kind, data, verifyPicture);
            var digest = Convert.ToHexStringLower(SHA256.HashData(data));
            // A missing or empty sha256 skips the comparison. The check is an exact string match
            // against lowercase hex, so an uppercase digest counts as a mismatch.
            if (record["sha256"] is { } declaredDigest && (string?)declaredDigest is { } expectedDigest
                    && expectedDigest.Length > 0 && expectedDigest != digest) {
                throw new InvalidDataException($"Content-pack checksum mismatch: {key}");
            }
            // The installed pack.json always records the digest actually computed.
            record["sha256"] = digest;
            verified[path] = data;
        }

        // Checked only after every asset has passed, and before anything is written.
        var destination = Path.Combine(packsRoot, identity);
        if (Directory.Exists(destination))
            throw new InvalidDataException("A pack with this ID is already installed; remove it before replacing it.");
        // The staging folder sits under packsRoot with a random name, so the move below stays
        // within the same parent folder.
        var staging = Path.Combine(packsRoot, ".install-" + Guid.NewGuid().ToString("N"));
        try {
            foreach (var (path, data) in verified) {
                var target = Path.Combine(staging, path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, data);
            }
            // Written after the assets as indented UTF-8 without a BOM, with a trailing newline.
            File.WriteAllText(Path.Combine(staging, "pack.json"),
                    manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n", new UTF8Encoding(false));
            Directory.Move(staging, destination);
        }
        finally {
            // After a successful move the staging folder no longer exists. After any failure, the
            // partly written folder is removed.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
        return destination;
    }

    /// <summary>Validates one manifest record: its kind, safe file path, and the format its asset must be.</summary>
    internal static (ContentFormat kind, JsonObject record, string path) Record(string key, JsonNode value, Func<string, ContentFormat?> format) {
        // The callback returns null for keys the game does not let a pack replace.
        var kind = format(key) ?? throw new InvalidDataException($"This game does not let a pack replace: {key}");
        var extension = Extension(kind);
        if (value is not JsonObject record || record["file"] is not { } fileNode || fileNode.GetValueKind() is not JsonValueKind.String) {
            throw new InvalidDataException("Invalid pack asset record.");
        }
        var path = (string)record["file"]!;
        // Paths must be non-empty, relative, and use '/' only, with no ".." or empty segment. For
        // example, "img/a.png" passes, while "img//a.png", "/a.png" and "../a.png" fail.
        if (path.Length == 0 || path.StartsWith('/') || path.Contains('\\') || Path.IsPathRooted(path)
                || Array.IndexOf(path.Split('/'), "..") >= 0 || Array.IndexOf(path.Split('/'), "") >= 0) {
            throw new InvalidDataException("Unsafe content-pack asset path.");
        }
        // File has an empty extension, so it accepts any name. The match ignores case, so "A.PNG"
        // satisfies png.
        if (extension.Length > 0 && !path.EndsWith($".{extension}", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException($"{key} requires .{extension} content.");
        }
        return (kind, record, path);
    }

    /// <summary>Confirms a pack's bytes are the format its asset was declared to be.</summary>
    internal static void Verify(string key, ContentFormat kind, byte[] data, Func<byte[], bool> verifyPicture) {
        switch (kind) {
            // The signature is checked first, so verifyPicture only sees data that starts with the
            // PNG signature. A picture that passes falls through every later case.
            case ContentFormat.Picture when data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)
                    || !verifyPicture(data):
                throw new InvalidDataException($"A pack asset is not the format its key needs: {key}");
            case ContentFormat.Replacements:
                // The document validates itself the same way the loader will read it.
                try {
                    // The document is built only to validate it. Its errors are re-thrown with the
                    // asset key in front.
                    _ = new ContentReplacements(data);
                }
                catch (InvalidDataException exception) {
                    throw new InvalidDataException($"{key}: {exception.Message}");
                }

                break;
            // A plain game file only has to be non-empty.
            case ContentFormat.File when data.Length == 0:
                throw new InvalidDataException($"A pack's game file is empty: {key}");
            // This catches Video and Audio, since Replacements breaks out above.
            case not ContentFormat.Picture and not ContentFormat.File
                    when !OggStream(data, kind):
                throw new InvalidDataException($"A pack asset is not the format its key needs: {key}");
        }
    }
}
