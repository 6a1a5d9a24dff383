/*
 * Declares the audio contracts the engine plays sound through. A host plays, pauses, stops and
 * adjusts clips keyed by a string id, from WAV bytes, an OGG path or raw PCM. It can also create a
 * streaming PCM output and PS1 emulation sandboxes that run sound code and render samples. Members
 * with bodies are default interface implementations: the volume and stereo setters do nothing
 * unless a host overrides them, and both factories throw NotSupportedException.
 */
namespace CalnoDex.Audio;

public interface IAudioHost
{
    void PlayWav(string id, byte[] wavBytes, float volumeDb = 0);
    void PlayOgg(string id, string path, float volumeDb = 0);
    void PlayPcm(string id, byte[] pcm16Stereo, int sampleRate, float volumeDb = 0f);
    /// <summary>
    /// Takes an explicit stereo flag; the overload above takes only the PCM bytes and a rate.
    /// </summary>
    void PlayPcm(string id, byte[] pcm16, int sampleRate, bool stereo, float volumeDb = 0f);
    bool IsPlaying(string id);
    void SetPaused(string id, bool paused);
    void Stop(string id);
    /// <summary>
    /// With this default body a host that doesn't override it ignores volume changes for the id.
    /// </summary>
    public void SetVolumeDb(string id, float volumeDb) { }
    void StopAll();
    public void SetMasterVolume(float linear) { }
    public void SetStereo(bool stereo) { }

    /// <summary>
    /// Callers must handle NotSupportedException from hosts that keep this default.
    /// </summary>
    public IPs1AudioSandbox CreatePs1AudioSandbox() => throw new NotSupportedException("PS1 audio sandbox is not supported by this audio host.");
    public IPcmAudioOutput CreatePcmOutput(int sampleRate, float bufferSeconds = .1f, string bus = "Master") => throw new NotSupportedException("PCM audio output is not supported by this audio host.");
}

/// <summary>Engine-owned PCM output with additional audio queued by the caller.</summary>
public interface IPcmAudioOutput : IDisposable
{
    bool HasDevice { get; }
    /// <summary>
    /// Reports zero for any output that doesn't override it.
    /// </summary>
    int FramesAvailable => 0;
    bool CanPushFrames(int count);
    bool PushFrames(ReadOnlySpan<byte> samples);
    public void SetVolumeDb(float volumeDb) { }
    /// <summary>
    /// Explicit default that releases nothing; an output holding a device needs its own Dispose.
    /// </summary>
    void IDisposable.Dispose() { }
}

public interface IPs1AudioSandbox : IDisposable
{
    bool LoadExecutable(byte[] executable);
    void AddReturn(long address, int value);
    public void AddFailure(long address) { }
    void AddSpuTransfer(long setAddress, long writeSpu, int value);
    int Call(long address, int[] arguments, long budget);
    string GetLastError();
    void WriteMemory(long address, byte[] data);
    /// <summary>
    /// Default returns an empty array whatever the address and length.
    /// </summary>
    public byte[] ReadMemory(long address, int length) => [];
    long ReadWord(long address);
    void SpuWrite(int register, int value);
    byte[] Render(int frames);
}

public interface IPs2IopAudioSandbox : IDisposable
{
    long LoadModule(byte[] module, string[] arguments);
    long ExportAddress(string library, int index);
    long Allocate(int bytes);
    void WriteMemory(int address, byte[] data);
    long Call(long address, int[] arguments, int budget);
    byte[] Render(int frames);
    string GetLastError();
}
