/*
 * Plays 16-bit little-endian stereo PCM through a Godot generator stream. The constructor builds
 * an AudioStreamGenerator, parents a player for it under the owner node, starts it and keeps its
 * generator playback. Callers check CanPushFrames or FramesAvailable, then call PushFrames, which
 * decodes each 4-byte frame into a Vector2 and pushes the batch. After Dispose, every query
 * reports 0 or false.
 */
using System;
using System.Buffers.Binary;
using Godot;

namespace CalnoDex.Audio;

public sealed class PcmStreamOutput : IPcmAudioOutput, IDisposable
{
    AudioStreamPlayer? _player;
    AudioStreamGeneratorPlayback? _playback;
    /// <summary>
    /// Two frame buffers are swapped when the batch size changes, so alternating between two sizes
    /// reuses both arrays instead of allocating each time.
    /// </summary>
    Vector2[]? _frames = System.Array.Empty<Vector2>();
    Vector2[]? _previousFrames = System.Array.Empty<Vector2>();

    public PcmStreamOutput(
        Node owner,
        int sampleRate,
        float bufferSeconds,
        string bus = "Master")
    {
        var generator = new AudioStreamGenerator
        {
            MixRate = sampleRate,
            BufferLength = bufferSeconds
        };
        _player = new AudioStreamPlayer
        {
            Name = "Output",
            Stream = generator,
            Bus = bus
        };
        owner.AddChild(_player);
        _player.Play();
        _playback = _player.GetStreamPlayback() as AudioStreamGeneratorPlayback;
        // False when no generator playback was obtained or Godot runs the Dummy audio driver,
        // which produces no sound.
        HasDevice = _playback is not null
            && AudioServer.GetDriverName() != "Dummy";
    }

    public bool HasDevice { get; }
    public int FramesAvailable => _playback?.GetFramesAvailable() ?? 0;

    public void SetVolumeDb(float volumeDb)
    {
        if (_player is not null)
            _player.VolumeDb = volumeDb;
    }

    public void Dispose()
    {
        _player?.Stop();
        _playback?.Dispose();
        _playback = null;
        if (_player is not null && GodotObject.IsInstanceValid(_player))
            _player.QueueFree();
        _player = null;
    }

    public bool CanPushFrames(int count)
        => _playback?.CanPushBuffer(count) ?? false;

    public bool PushFrames(ReadOnlySpan<byte> samples)
    {
        var frameCount = samples.Length / 4;
        if (samples.Length % 4 != 0)
            throw new System.ArgumentException(
                "PCM data contains a partial stereo frame.", nameof(samples));
        if (_frames!.Length != frameCount)
        {
            if (_previousFrames!.Length != frameCount)
                _previousFrames = new Vector2[frameCount];
            (_frames, _previousFrames) = (_previousFrames, _frames);
        }
        for (var index = 0; index < frameCount; index++)
        {
            var frame = samples.Slice(index * 4, 4);
            // Each frame is a left then a right int16 scaled by 1/32768 into -1..1; the bytes 00
            // 40 00 C0 give (0.5, -0.5).
            _frames![index] = new Vector2(
                BinaryPrimitives.ReadInt16LittleEndian(frame) / 32768f,
                BinaryPrimitives.ReadInt16LittleEndian(frame[2..]) / 32768f);
        }
        return _playback?.PushBuffer(_frames!) ?? false;
    }
}
