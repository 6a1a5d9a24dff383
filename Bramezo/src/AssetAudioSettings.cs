/*
 * Reads an asset's JSON audio metadata into a loop mode, start sample and sample rate, treating a
 * missing loop key, an explicit null and a numeric start differently.
 */
using System.Text.Json;

namespace Bramezo;

/// <summary>Asset audio settings read from provider metadata.</summary>
public readonly record struct AssetAudioSettings(
    AudioLoopMode Mode,
    double StartSample,
    double SampleRate)
{
    /// <summary>Reads asset-audio metadata.</summary>
    public static AssetAudioSettings Load(JsonElement source)
    {
        // A missing key returns default, whose SampleRate is 0, unlike the explicit-null case
        // below.
        if (!source.TryGetProperty("loop_start", out var loopStart))
            return default;
        if (loopStart.ValueKind == JsonValueKind.Null)
            return new AssetAudioSettings(AudioLoopMode.None, 0, 44100);
        double start = loopStart.GetDouble();
        double rate = source.TryGetProperty("sample_rate", out var r) ? r.GetDouble() : 44100;
        // Rejects NaN, infinities, negative starts and non-positive rates, so a start of 0 passes.
        if (!double.IsFinite(start) || start < 0 || !double.IsFinite(rate) || rate <= 0)
            throw new FormatException("Invalid audio loop metadata.");
        return new AssetAudioSettings(AudioLoopMode.Samples, start, rate);
    }
}
