using System.Security.Cryptography;
using System.Text.Json;

namespace CalnoDex.Install;

/// <summary>A validated replacement list: one item per index. Optional — a document is only applied when its source hash matches.</summary>
public sealed class ContentReplacements
{
    readonly Dictionary<int, (string SourceSha256, byte[] Data)> _entries = [];

    /// <summary>Validates a replacement document.</summary>
    public ContentReplacements(ReadOnlySpan<byte> json)
    {
        JsonDocument document;
        try {
            document = JsonDocument.Parse(json.ToArray());
        }
        catch (JsonException exception) {
            // Rethrown as InvalidDataException so the installer's Verify, which catches only that
            // type, can prefix the asset key.
            throw new InvalidDataException($"A replacement document is not JSON: {exception.Message}");
        }

        using (document) {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("schema", out var schema)
                    || schema.ValueKind != JsonValueKind.Number
                    || !schema.TryGetInt32(out var version)
                    || version != 1) throw new InvalidDataException("A replacement document needs schema 1.");
            // A missing or non-string language leaves Language empty rather than failing.
            Language = root.TryGetProperty("language", out var language) && language.ValueKind == JsonValueKind.String ? language.GetString()! : "";
            if (!root.TryGetProperty("replacements", out var list) || list.ValueKind != JsonValueKind.Object) {
                throw new InvalidDataException("A replacement document needs its replacements.");
            }
            foreach (var entry in list.EnumerateObject()) {
                // NumberStyles.None admits digits only. Signs, spaces and values past int.MaxValue
                // all fail here as "not numbered".
                if (!int.TryParse(entry.Name, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var index)) {
                    throw new InvalidDataException($"Replacement '{entry.Name}' is not numbered.");
                }
                if (entry.Value.ValueKind != JsonValueKind.Object
                        || !entry.Value.TryGetProperty("source_sha256", out var source) || source.ValueKind != JsonValueKind.String
                        || !entry.Value.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.String) {
                    throw new InvalidDataException($"Replacement {index} needs source_sha256 and data.");
                }
                var hash = source.GetString()!;
                // Must be 64 lower-case hex digits, because For compares it ordinally with
                // Convert.ToHexStringLower output. An upper-case hash could never match.
                if (hash.Length != 64 || hash.AsSpan().IndexOfAnyExcept("0123456789abcdef") >= 0) {
                    throw new InvalidDataException($"Replacement {index}'s source_sha256 is not a lower-case SHA-256.");
                }
                byte[] bytes;
                try {
                    bytes = Convert.FromBase64String(data.GetString()!);
                }
                catch (FormatException) {
                    throw new InvalidDataException($"Replacement {index}'s data is not base64.");
                }

                // An empty substitute is refused, so a non-null result from For always carries
                // bytes.
                if (bytes.Length == 0) throw new InvalidDataException($"Replacement {index} is empty.");
                _entries.Add(index, (hash, bytes));
            }
        }

        // An empty replacements object is rejected, so an installed document always replaces at
        // least one item.
        if (_entries.Count == 0) throw new InvalidDataException("A replacement document replaces nothing.");
    }

    /// <summary>The language tag the document declares, or empty when it declares none.</summary>
    public string Language { get; }

    /// <summary>Substitute bytes for an item whose game bytes are exactly the ones the translator saw, or null when the item is new or was recompiled.</summary>
    public byte[]? For(int index, ReadOnlySpan<byte> original)
    {
        // Any mismatch returns null, and the caller keeps the original bytes.
        return _entries.TryGetValue(index, out var replacement) &&
                Convert.ToHexStringLower(SHA256.HashData(original)) == replacement.SourceSha256
            ? replacement.Data
            : null;
    }

    /// <summary>How many items the document replaces.</summary>
    public int Count => _entries.Count;

    /// <summary>Which items the document replaces, so a per-line lookup can skip the rest without hashing them.</summary>
    public IReadOnlyCollection<int> Indices => _entries.Keys;
}
