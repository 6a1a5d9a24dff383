using System.Buffers.Binary;
using System.Security.Cryptography;
using CalnoDex.Audio;

namespace Bramezo.Sound;

/// <summary>
/// The game's own sound driver, run from the boot executable in a PlayStation
/// audio sandbox. Sample banks, sound sets and songs are loaded into guest memory,
/// and each driver tick (240 per second) renders interleaved 16-bit stereo PCM
/// at 44 100 Hz.
/// </summary>
public sealed class BramezoSoundDriver : IDisposable
{
    /// <summary>The rendered output's sample rate in frames per second.</summary>
    public const int SampleRate = 44100;

    /// <summary>The driver's ticks per second.</summary>
    public const int TickRate = 240;

    /// <summary>The exact sound-driver bytes the US executable was certified against.</summary>
    public const string DriverSha256 =
        "28666b68e17afc6f55d61dc6278429d716e3574a51b1341670bd2533fd650097";
    /// <summary>
    /// The Japanese region has to match this hash exactly. Only the US region has an accepted
    /// alternative form.
    /// </summary>
    public const string JapanDriverSha256 =
        "e9b42f2831d5526ee94204a5881e9fa3cb0cfe26eb7759602f00571633e8b2ad";

    // The driver region in the US executable; the Japanese executable holds the
    // same routines JapanDriverDelta bytes lower.
    private const uint DriverStart = 0x8003_7B88;
    /// <summary>
    /// This is one past the driver region's last byte. The hashed span runs from DriverStart up to
    /// here.
    /// </summary>
    private const uint DriverEnd = 0x8004_E000;
    /// <summary>
    /// The region bounds and every routine address below move down by this much in the Japanese
    /// executable. Call subtracts it.
    /// </summary>
    private const uint JapanDriverDelta = 344;

    // The CD-DA left volume the driver ramps, given per executable.
    private const uint JapanCdVolumeLeft = 0x8005_9A6C;

    /// <summary>
    /// This bound is passed with every sandbox call.
    /// </summary>
    private const long Budget = 2_000_000;

    /// <summary>
    /// These are US-executable addresses, and Call applies the delta for the Japanese one.
    /// Initialize is the first byte of the driver region.
    /// </summary>
    private const uint Initialize = 0x8003_7B88;
    private const uint BankLoad = 0x8003_7FD8;
    private const uint BankStreamOpen = 0x8003_80D0;
    private const uint BankStreamWrite = 0x8003_827C;
    private const uint BankFree = 0x8003_8310;
    private const uint SetRegister = 0x8003_8428;
    private const uint SetUnregister = 0x8003_852C;
    private const uint SetFind = 0x8003_864C;
    private const uint MusicOpen = 0x8003_9850;
    private const uint MusicStart = 0x8003_9A80;
    private const uint MusicResume = 0x8003_9B68;
    private const uint MusicStop = 0x8003_9C4C;
    private const uint MusicClose = 0x8003_99D4;
    private const uint MusicVolume = 0x8003_A89C;
    private const uint MusicTempo = 0x8003_A948;
    private const uint MusicSpeed = 0x8003_A838;
    private const uint SoundPlay = 0x8003_9F18;
    private const uint SoundPlayOn = 0x8003_9F9C;
    private const uint SoundPlaySet = 0x8003_9E60;
    private const uint SoundPlayFixed = 0x8003_9E18;
    private const uint SoundPlayReserved = 0x8003_9DB8;
    private const uint SoundStopSound = 0x8003_A14C;
    private const uint SoundLevel = 0x8003_A2E4;
    private const uint SoundPlayCue = 0x8003_9EC4;
    private const uint SoundStopChannel = 0x8003_A20C;
    private const uint SoundStopAll = 0x8003_9FF8;
    private const uint SoundStopSet = 0x8003_A094;
    private const uint SoundChannelVolume = 0x8003_A450;
    private const uint SoundChannelPan = 0x8003_A55C;
    private const uint SoundChannelLevel = 0x8003_A344;
    private const uint SoundVolume = 0x8003_A3B8;
    private const uint SoundActive = 0x8003_A5D0;
    private const uint VoicesMute = 0x8003_7EE4;
    private const uint VoicesUnmute = 0x8003_7E8C;
    /// <summary>
    /// Step and StepBytes run this before rendering each tick.
    /// </summary>
    private const uint Tick = 0x8003_C020;
    private const uint CdVolumeRamp = 0x8003_8D18;
    /// <summary>
    /// This is a data address, read directly through ReadWord. It does not move by the delta, so
    /// each executable has its own value.
    /// </summary>
    private const uint CdVolumeLeft = 0x8005_A3D0;

    /// <summary>First guest-memory address for sound sets and songs.</summary>
    private const uint HeapStart = 0x8010_0000;

    /// <summary>One past the last one.</summary>
    private const uint HeapEnd = 0x8018_0000;

    /// <summary>Host staging for data the driver's calls read.</summary>
    private const uint Staging = 0x8018_0000;

    /// <summary>
    /// Stage refuses anything longer than this span, 0x70000 bytes. The heap ends where staging
    /// begins, so the two never overlap.
    /// </summary>
    private const uint StagingEnd = 0x801F_0000;

    private readonly IPs1AudioSandbox _sandbox;
    private readonly uint _delta;
    private readonly uint _cdVolumeLeft;
    /// <summary>
    /// Maps each heap block's start to its rounded size. Keeping it sorted lets Allocate walk the
    /// gaps in address order.
    /// </summary>
    private readonly SortedDictionary<uint, uint> _used = [];
    /// <summary>
    /// Counts the ticks run so far. Step derives each tick's frame count from it.
    /// </summary>
    private long _tick;

    /// <summary>Checks the driver region against the hash certified for its executable.</summary>
    private static bool VerifyDriverRegion(ReadOnlySpan<byte> region, bool japanese)
    {
        string expected = japanese ? JapanDriverSha256 : DriverSha256;
        if (Convert.ToHexStringLower(SHA256.HashData(region)) == expected)
        {
            return true;
        }

        // Only a US region can pass the second, restored-store check.
        if (japanese)
        {
            return false;
        }

        // A US region that holds a jump in place of one store also verifies once
        // that store is put back.
        if (BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(0xE680, 4)) != 0x0800_4217)
        {
            return false;
        }

        // The span is read-only, so the store is put back on a copy.
        byte[] restored = region.ToArray();
        BinaryPrimitives.WriteUInt32LittleEndian(restored.AsSpan(0xE680, 4), 0xAC44_0000);
        return Convert.ToHexStringLower(SHA256.HashData(restored)) == DriverSha256;
    }

    /// <summary>The sandbox the deployment layer normally supplies.</summary>
    public static Func<IPs1AudioSandbox>? DefaultSandboxFactory { get; set; }

    /// <summary>
    /// Creates an executable-aware US/JP sound driver over a bounded interpreter.
    /// Construction runs the driver's initialisation.
    /// </summary>
    /// <param name="executable">The North-American or Japanese executable.</param>
    /// <param name="sandbox">The CalnoDex audio sandbox to use.</param>
    /// <exception cref="BramezoSoundDriverException">
    /// The executable, the region's exact identity, or the sandbox is unsuitable.
    /// </exception>
    public BramezoSoundDriver(byte[] executable, IPs1AudioSandbox? sandbox = null)
    {
        // This refuses an executable shorter than its 2048-byte header, or one whose header word
        // at 0x18 is not the 0x8001_0000 load address.
        if (executable.Length < 2048 ||
            BinaryPrimitives.ReadUInt32LittleEndian(executable.AsSpan(0x18)) != 0x8001_0000)
        {
            throw new BramezoSoundDriverException("The boot executable is not the Xenogears executable.");
        }

        bool japanese = Bramezo.Disc.BramezoExecutable.IsJapanese(executable);
        _delta = japanese ? JapanDriverDelta : 0u;
        _cdVolumeLeft = japanese ? JapanCdVolumeLeft : CdVolumeLeft;

        // The executable loads at 0x8001_0000, its image following the 2048-byte header.
        int from = (int)(DriverStart - _delta - 0x8001_0000 + 0x800);
        // Both ends move by the same delta, so the region is 0x16478 bytes for either executable.
        // The US region starts at file offset 0x28388.
        int length = (int)(DriverEnd - _delta - 0x8001_0000 + 0x800) - from;
        // The length is checked first so the span never runs past a truncated file.
        if (executable.Length < from + length ||
            !VerifyDriverRegion(executable.AsSpan(from, length), japanese))
        {
            throw new BramezoSoundDriverException(
                "The boot executable does not contain the verified Xenogears sound driver.");
        }

        // Verification has already passed, so a refused executable never obtains a sandbox. An
        // explicit sandbox takes precedence over the factory.
        _sandbox = sandbox ?? DefaultSandboxFactory?.Invoke()
            ?? throw new BramezoSoundDriverException(
                "CalnoDex's PlayStation audio sandbox is not configured.");
        if (!_sandbox.LoadExecutable(executable))
        {
            throw new BramezoSoundDriverException("The sound-driver executable could not be loaded.");
        }
        // These routines answer 1 without being run.
        long[] returns = japanese
            ? [0x8004_034c, 0x8004_035c, 0x8004_036c, 0x8004_038c, 0x8004_02ec,
                0x8004_046c, 0x8004_0540, 0x8004_d4a8]
            : [0x8004_04d4, 0x8004_04e4, 0x8004_04f4, 0x8004_0514, 0x8004_0474,
                0x8004_05f4, 0x8004_06c8, 0x8004_d600];
        // These addresses are listed per executable because they do not all move by the delta.
        foreach (long address in returns)
        {
            _sandbox.AddReturn(address, 1);
        }

        // This address and the transfer hook below are US addresses shifted by the delta, unlike
        // the table above.
        _sandbox.AddFailure(0x8003_f6b0 - _delta);

        _sandbox.AddSpuTransfer(0x8004_d8d8 - _delta, 0x8004_d878 - _delta, value: (int)(0x8003_bb64 - _delta));

        // All hooks are registered before the first driver call, so initialisation already runs
        // with them.
        Call(Initialize, 0);
        // This is written only after Initialize returns, so it follows whatever the driver set up.
        _sandbox.SpuWrite(0xD5, 0xC000);
    }

    /// <summary>The tick count the driver reports, which IS the media clock.</summary>
    public long Ticks => _tick;

    /// <summary>
    /// Runs one driver call, bounded, and refuses a fault rather than publishing
    /// state whose every published field would inherit it.
    /// </summary>
    /// <param name="address">The routine's US-executable address.</param>
    /// <param name="arguments">At most four machine-word arguments.</param>
    private int Call(uint address, params int[] arguments)
    {
        // The Japanese executable holds each routine the delta lower.
        uint operating = address - _delta;
        // Callers always pass US addresses; the delta is applied only here.
        int returned = _sandbox.Call(operating, arguments, Budget);
        string error = _sandbox.GetLastError();
        // A non-empty error string throws, and the returned value is then discarded.
        if (error.Length != 0)
        {
            throw new BramezoSoundDriverException(
                $"Sound driver {operating:x8}({string.Join(", ", Array.ConvertAll(arguments, a => a.ToString("x")))}): {error}");
        }

        return returned;
    }

    /// <summary>
    /// Places data in driver-owned guest memory. First-fit, and a hole only opens when
    /// its buffer is released – music banks and sound sets otherwise share the
    /// space with whatever stays loaded.
    /// </summary>
    private uint Allocate(byte[] data)
    {
        // The size is rounded up to a whole word: 5 bytes take 8, and 8 take 8.
        uint size = (uint)(data.Length + 3) & ~3u;
        uint found = HeapStart;
        // Blocks arrive in address order and found sits at the end of the previous block, so the
        // first gap that is large enough is used.
        foreach (KeyValuePair<uint, uint> block in _used)
        {
            // Blocks never overlap, so found never passes the next key, and this unsigned
            // difference is the gap.
            if (block.Key - found >= size)
            {
                break;
            }

            found = block.Key + block.Value;
        }

        // If no gap fits, found is the end of the last block and only the tail of the heap is
        // left.
        if (found + size > HeapEnd)
        {
            throw new BramezoSoundDriverException($"Sound memory is full ({data.Length} bytes requested).");
        }

        _used[found] = size;
        _sandbox.WriteMemory(found, data);
        return found;
    }

    /// <summary>
    /// This only forgets the block; guest memory is left as it is.
    /// </summary>
    private void Release(uint address)
    {
        if (!_used.Remove(address))
        {
            throw new BramezoSoundDriverException($"Sound memory {address:x8} is not allocated.");
        }
    }

    /// <summary>
    /// Stages host data where a driver call can read it, once, for the call it is about.
    /// </summary>
    private void Stage(ReadOnlySpan<byte> data)
    {
        // Every Stage overwrites the previous one, so staged data lasts only until the next Stage.
        if (data.Length > StagingEnd - Staging)
        {
            throw new BramezoSoundDriverException("Sample bank larger than the staging area.");
        }

        _sandbox.WriteMemory(Staging, data.ToArray());
    }

    // — Sample banks (.wds) ————————————————————————————————————————————————————

    /// <summary>Validates that a byte sequence is a sample bank.</summary>
    /// <param name="wds">The candidate bank.</param>
    /// <exception cref="BramezoSoundDriverException">
    /// The data is shorter than its header or lacks the <c>wds </c> magic.
    /// </exception>
    private static void CheckBank(byte[] wds)
    {
        // 48 bytes covers the header, including the identifier BankId reads at offset 32.
        if (wds.Length < 48 || !wds.AsSpan(0, 4).SequenceEqual("wds "u8))
        {
            throw new BramezoSoundDriverException("Not a sample bank (wds).");
        }
    }

    /// <summary>
    /// The bank's identifier: the unsigned halfword at offset 32 of its header.
    /// </summary>
    public static int BankId(byte[] wds)
    {
        CheckBank(wds);
        return BinaryPrimitives.ReadUInt16LittleEndian(wds.AsSpan(32));
    }

    /// <summary>
    /// Loads a whole bank in one driver call.
    /// </summary>
    public int LoadBank(byte[] wds)
    {
        CheckBank(wds);
        Stage(wds);
        // Staging lies above 0x8000_0000, so the unchecked cast passes its bit pattern as a
        // negative word.
        return Call(BankLoad, unchecked((int)Staging), 0);
    }

    /// <summary>
    /// Loads a bank streamed: the header opens the load, and the rest of the
    /// file follows in chunks that need not align to anything.
    /// </summary>
    /// <param name="wds">The complete bank in memory.</param>
    /// <param name="headerBytes">The sample/sequence table the first chunk must contain.</param>
    /// <param name="chunk">The size of each following chunk.</param>
    public int LoadBankStreamed(byte[] wds, int headerBytes = 8192, int chunk = 2048)
    {
        CheckBank(wds);
        // A bank exactly headerBytes long opens and then writes no chunks.
        if (wds.Length < headerBytes)
        {
            throw new BramezoSoundDriverException("Streamed bank is shorter than its header.");
        }

        Stage(wds.AsSpan(0, headerBytes));
        int handle = Call(BankStreamOpen, unchecked((int)Staging), headerBytes, 0);
        // The last chunk takes whatever remains. A 10 000-byte bank with the defaults opens on
        // 8192 bytes, then writes one chunk of 1808.
        for (int at = headerBytes; at < wds.Length; at += chunk)
        {
            int part = Math.Min(chunk, wds.Length - at);
            Stage(wds.AsSpan(at, part));
            // Each chunk is written before the next is staged over it.
            Call(BankStreamWrite, unchecked((int)Staging), part);
        }

        return handle;
    }

    /// <summary>Releases a bank.</summary>
    /// <param name="handle">The bank handle to release.</param>
    public void FreeBank(int handle)
    {
        Call(BankFree, handle);
    }

    // — Sound sets (.seds) —————————————————————————————————————————————————————

    /// <summary>
    /// Registers a sound-effect set, returning its buffer address (for the matching
    /// unregister).
    /// </summary>
    public uint RegisterSoundSet(byte[] seds)
    {
        if (seds.Length < 24 || !seds.AsSpan(0, 4).SequenceEqual("seds"u8))
        {
            throw new BramezoSoundDriverException("Not a sound-effect set (seds).");
        }

        // The set stays in heap memory until UnregisterSoundSet, because the driver reads it there
        // rather than from staging.
        uint address = Allocate(seds);
        Call(SetRegister, (int)address);
        return address;
    }

    /// <summary>Unregisters a set and releases its buffer.</summary>
    /// <param name="set">The set's buffer address, as returned by <see cref="RegisterSoundSet"/>.</param>
    public void UnregisterSoundSet(uint set)
    {
        Call(SetUnregister, (int)set);
        // The driver lets go of the set before its block can be reused. If the unregister call
        // throws, the block stays allocated.
        Release(set);
    }

    /// <summary>
    /// Whether a set with this identifier is registered — ie <c>SetFind(0, id)</c>.
    /// </summary>
    public bool HasSoundSet(int identifier) => Call(SetFind, 0, identifier & 0xFFFF) != 0;

    /// <summary>
    /// Opens a music sequence, returning the driver's handle and its buffer address.
    /// </summary>
    public (int Handle, uint Buffer) OpenMusic(byte[] smds)
    {
        if (smds.Length < 24 || !smds.AsSpan(0, 4).SequenceEqual("smds"u8))
        {
            throw new BramezoSoundDriverException("Not a music sequence (smds).");
        }

        uint buffer = Allocate(smds);
        int handle = Call(MusicOpen, (int)buffer);
        // A zero handle means the driver refused the sequence. The block is released so a failed
        // open holds no heap space.
        if (handle == 0)
        {
            Release(buffer);
            throw new BramezoSoundDriverException("The driver could not open the music sequence.");
        }

        return (handle, buffer);
    }

    /// <summary>Starts a song after the driver's ramp of the given length in sequence ticks.</summary>
    public void StartMusic(int handle, int volume, int ticks) =>
        Call(MusicStart, handle, volume, ticks);

    /// <summary>Resumes a song kept open while paused.</summary>
    public void ResumeMusic(int handle, int volume, int ticks) =>
        Call(MusicResume, handle, volume, ticks);

    /// <summary>Pauses a song, keeping it open for <see cref="ResumeMusic"/>.</summary>
    public void StopMusic(int handle) => Call(MusicStop, handle);

    /// <summary>Closes a song and releases its buffer.</summary>
    public void CloseMusic(int handle, uint memory)
    {
        Call(MusicClose, handle);
        // The block is released only after the close call returns without error.
        Release(memory);
    }

    /// <summary>Ramps a song's volume over the given sequence ticks.</summary>
    public void SetMusicVolume(int handle, int volume, int ticks) =>
        Call(MusicVolume, handle, volume, ticks);

    /// <summary>
    /// Ramps a song's pitch by semitones over the given sequence ticks.
    /// </summary>
    public void SetMusicTempo(int handle, int semitones, int ticks) =>
        Call(MusicTempo, handle, semitones, ticks);

    /// <summary>
    /// Sets a song's playback speed over the given sequence ticks.
    /// </summary>
    public void SetMusicSpeed(int handle, int scale, int ticks) =>
        Call(MusicSpeed, handle, scale, ticks);

    // — Sound effects ——————————————————————————————————————————————————————————

    /// <summary>Starts a sound with the given volume and pan in the driver's own scales.</summary>
    public void PlaySound(int sound, int volume, int pan) =>
        Call(SoundPlay, sound, volume, pan);

    /// <summary>Starts a sound on one specific driver channel, ahead of the free pool.</summary>
    public void PlaySoundOn(int sound, int channel, int volume, int pan) =>
        Call(SoundPlayOn, sound, channel, volume, pan);

    /// <summary>Starts a sound through the driver's set entry.</summary>
    public void PlaySetSound(int sound) => Call(SoundPlaySet, sound);

    /// <summary>Starts a sound on one of the driver's reserved channels.</summary>
    public void PlayReservedSound(int sound) => Call(SoundPlayReserved, sound);

    /// <summary>Plays one slot of the driver's fixed set.</summary>
    public void PlayFixedSetSound(int sound) => Call(SoundPlayFixed, sound);

    /// <summary>Stops one sound wherever the driver has it running.</summary>
    public void StopSound(int sound) => Call(SoundStopSound, sound);

    /// <summary>Applies a level to a sound.</summary>
    public void SetSoundLevel(int sound, int value) => Call(SoundLevel, sound, value);

    /// <summary>Plays one of a set's cues on a channel.</summary>
    public void PlayCue(int sound, int channel) => Call(SoundPlayCue, sound, channel);

    /// <summary>
    /// Stops what is running on one channel.
    /// </summary>
    public void StopSoundChannel(int channel) => Call(SoundStopChannel, channel);

    /// <summary>Stops the running sound effects.</summary>
    public void StopAllSounds() => Call(SoundStopAll);

    /// <summary>Stops every sound the named set has running, and no other set's.</summary>
    public void StopSetSounds(uint set) => Call(SoundStopSet, (int)set);

    /// <summary>Ramps one channel's volume.</summary>
    public void SetSoundChannelVolume(int channel, int volume, int ticks) =>
        Call(SoundChannelVolume, channel, volume, ticks);

    /// <summary>Applies a pan to one channel.</summary>
    public void SetSoundChannelPan(int channel, int pan) =>
        Call(SoundChannelPan, channel, pan);

    /// <summary>Applies a level to one channel.</summary>
    public void SetSoundChannelLevel(int channel, int volume) =>
        Call(SoundChannelLevel, channel, volume);

    /// <summary>Ramps a sound's volume.</summary>
    public void SetSoundVolume(int sound, int volume, int ticks) =>
        Call(SoundVolume, sound, volume, ticks);

    /// <summary>How many channels a sound is still running on.</summary>
    public int SoundChannels(int sound) => Call(SoundActive, sound);

    /// <summary>Mutes the voices the sound effects use.</summary>
    public void MuteVoices() => Call(VoicesMute);

    /// <summary>Restores the voices <see cref="MuteVoices"/> silenced.</summary>
    public void UnmuteVoices() => Call(VoicesUnmute);

    /// <summary>Starts a CD ramp over the given sequence ticks, in the driver's own scale.</summary>
    public void SetCdVolume(int volume, int ticks) =>
        Call(CdVolumeRamp, volume, ticks);

    /// <summary>The live CD-DA left level the driver ramps.</summary>
    public int CdVolume => (short)ReadWord(_cdVolumeLeft);

    // — Memory and the clock ———————————————————————————————————————————————————

    /// <summary>Reads bytes from the driver's guest memory (should be used to verify results).</summary>
    public byte[] ReadMemory(uint address, int length) => _sandbox.ReadMemory(address, length);

    /// <summary>Reads a 32-bit word from the driver's guest memory (should be used to verify results).</summary>
    public uint ReadWord(uint address) => (uint)_sandbox.ReadWord(address);

    /// <summary>
    /// Runs one driver tick and returns the stereo frames it produced: 183 or 184,
    /// and over any run the exact count at 240 ticks per second.
    /// </summary>
    /// <param name="output">The list to which the rendered interleaved stereo frames are appended.</param>
    public int Step(List<short> output)
    {
        // The driver tick runs before rendering, so each render follows that tick.
        Call(Tick);
        // 44100/240 is not whole, so ticks give 183 or 184 frames and the count
        // over any run is exact.
        int frames = (int)(((_tick + 1) * SampleRate / TickRate) - (_tick * SampleRate / TickRate));
        // For tick 0, 44100·1/240 = 183; for tick 1, 367 − 183 = 184. Any 240 consecutive ticks
        // sum to exactly 44100.
        _tick++;
        byte[] pcm = _sandbox.Render(frames);
        // Each 16-bit sample is read little-endian and appended in order.
        for (int at = 0; at < pcm.Length; at += 2)
        {
            output.Add(BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(at)));
        }

        return frames;
    }

    /// <summary>As <see cref="Step"/>, returning the frames as a little-endian byte stream.</summary>
    /// <returns>A byte array containing the rendered frames as interleaved little-endian 16-bit PCM samples.</returns>
    public byte[] StepBytes()
    {
        Call(Tick);
        // This uses the same frame sequence as Step, so the two can be mixed and the count stays
        // exact.
        int frames = (int)(((_tick + 1) * SampleRate / TickRate) - (_tick * SampleRate / TickRate));
        _tick++;
        return _sandbox.Render(frames);
    }

    /// <inheritdoc />
    public void Dispose() => _sandbox.Dispose();
}
