/*
 * Plays sounds through one AudioStreamPlayer child per string id, created on first use and reused
 * after that. WAV buffers, Ogg files and raw 16-bit PCM are each turned into an AudioStream and
 * handed to PlayStream, which swaps in the new stream and starts it. Pause, stop and volume calls
 * look the id up in the shared dictionary and do nothing for an unknown id. Master volume and the
 * stereo effect act on the global Master bus, not on any one player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace CalnoDex.Audio;

public sealed partial class GodotAudioHost : Node, IAudioHost
{
    /// <summary>
    /// Keyed ordinally, so ids differing only in case get separate players; entries are never
    /// removed, so each player lives as long as this node.
    /// </summary>
    private readonly Dictionary<string, AudioStreamPlayer> _players =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Created on the first SetStereo call and added to the Master bus once; later calls only
    /// change its pan pullout.
    /// </summary>
    private AudioEffectStereoEnhance? _stereoEffect;

    public void PlayWav(string id, byte[] wavBytes, float volumeDb = 0f)
    {
        // When the buffer yields no stream, nothing plays and the id's previous stream is left
        // untouched.
        var stream = AudioStreamWav.LoadFromBuffer(wavBytes);
        if (stream is not null) PlayStream(id, stream, volumeDb);
    }

    public void PlayOgg(string id, string path, float volumeDb = 0f)
    {
        if (AudioStreamOggVorbis.LoadFromFile(path) is AudioStream stream)
            PlayStream(id, stream, volumeDb);
    }

    /// <summary>
    /// Shorthand that assumes interleaved stereo data.
    /// </summary>
    public void PlayPcm(string id, byte[] pcm16Stereo, int sampleRate, float volumeDb = 0f) =>
        PlayPcm(id, pcm16Stereo, sampleRate, stereo: true, volumeDb);

    public void PlayPcm(string id, byte[] pcm16, int sampleRate, bool stereo,
        float volumeDb = 0f)
    {
        // Data is headerless 16-bit samples, so its length sets the duration: at 44100 Hz stereo,
        // 4 bytes per frame, one second is 176400 bytes.
        var stream = new AudioStreamWav
        {
            Data = pcm16,
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = sampleRate,
            Stereo = stereo
        };
        PlayStream(id, stream, volumeDb);
    }

    public bool IsPlaying(string id) => _players.TryGetValue(id, out var player) && player.Playing;

    public void SetPaused(string id, bool paused)
    {
        if (_players.TryGetValue(id, out var player)) player.StreamPaused = paused;
    }

    public void Stop(string id)
    {
        if (_players.TryGetValue(id, out var player)) player.Stop();
    }

    public void StopAll()
    {
        foreach (var player in _players.Values) player.Stop();
    }

    public void SetVolumeDb(string id, float volumeDb)
    {
        if (_players.TryGetValue(id, out var player)) player.VolumeDb = volumeDb;
    }

    public void SetMasterVolume(float linear)
    {
        int bus = AudioServer.GetBusIndex("Master");
        if (bus < 0) return;
        // Mute at or below 0.0001, and clamp so LinearToDb never gets zero: 0.5 gives about -6 dB,
        // and anything above 2 is capped at about +6 dB.
        AudioServer.SetBusMute(bus, linear <= 0.0001f);
        AudioServer.SetBusVolumeDb(bus, Mathf.LinearToDb(Mathf.Clamp(linear, 0.0001f, 2f)));
    }

    public void SetStereo(bool stereo)
    {
        int bus = AudioServer.GetBusIndex("Master");
        if (bus < 0) return;
        if (_stereoEffect is null)
        {
            _stereoEffect = new AudioEffectStereoEnhance();
            AudioServer.AddBusEffect(bus, _stereoEffect);
        }
        _stereoEffect.PanPullout = stereo ? 1f : 0f;
    }

    /// <summary>
    /// A new sandbox is built on each call and not kept here, so the caller owns it and must
    /// dispose it.
    /// </summary>
    public IPs1AudioSandbox CreatePs1AudioSandbox() => new GodotPs1AudioSandbox();

    /// <summary>
    /// Passes this node along with the rate, buffer length and bus name to the output it builds.
    /// </summary>
    public IPcmAudioOutput CreatePcmOutput(int sampleRate, float bufferSeconds = .1f,
        string bus = "Master") =>
        new PcmStreamOutput(this, sampleRate, bufferSeconds, bus);

    private void PlayStream(string id, AudioStream stream, float volumeDb)
    {
        if (!_players.TryGetValue(id, out var player))
        {
            player = new AudioStreamPlayer { Name = "Audio_" + id };
            AddChild(player);
            _players[id] = player;
        }
        // Replacing the stream and calling Play restarts the id from the start; clearing
        // StreamPaused first keeps a paused id from staying silent.
        player.Stream = stream;
        player.StreamPaused = false;
        player.VolumeDb = volumeDb;
        player.Play();
    }
}
