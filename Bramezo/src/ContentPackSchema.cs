namespace Bramezo;

/// <summary>One complete original asset supplied by a content pack.</summary>
public readonly record struct ContentOverride(string Path, AssetAudioSettings Audio);

/// <summary>The package contract read by the engine.</summary>
public sealed record ContentPack(
    string Id,
    string Name,
    IReadOnlyDictionary<string, ContentOverride> Assets);
