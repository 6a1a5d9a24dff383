/*
 * Connects battle, field and movie code to one BramezoSoundDriver: it loads banks and sound sets
 * from disc files and turns game requests into driver calls. Music runs as a staged machine.
 * RequestMusic releases the current tune, loads the tune's bank and flags a sequence request. Each
 * FieldFrame then calls StepMusic, which waits out streamed bank sectors, restores the common bank
 * if needed, reads the sequence on one step and opens or resumes a tune on the next. Synchronous
 * callers loop FieldFrame up to SynchronousSteps times. Set and bank handles live in fields where
 * 0 means empty. A sound id puts the set identifier in the high 16 bits and the local sound in the
 * low 16.
 */
using System.Buffers.Binary;
using Bramezo.Battling;
using Bramezo.Disc;
using Bramezo.Media;
using Bramezo.Field;

namespace Bramezo.Sound;

/// <summary>
/// Sealed exception that carries only a message.
/// </summary>
public sealed class BramezoSoundDriverException(string message) : Exception(message);

/// <summary>
/// Implements the battle, field and CD-volume sound interfaces over one driver. Its many music
/// fields form a single state that RequestMusic, StepMusic and ReleaseMusic all read and write, so
/// a change to one field must respect the others.
/// </summary>
public sealed class BramezoSound : IBattlingSoundOutput, IFieldSound, ICdVolume
{
    /// <summary>
    /// Unpacks boot file 14 as the field overlay, checks it, and keeps the overlay and a 512-byte
    /// copy of its music bank table. It does not load any banks; Open follows the constructor with
    /// Boot.
    /// </summary>
    public BramezoSound(BramezoDisc disc, BramezoSoundDriver driver)
    {
        _disc = disc;
        Driver = driver;
        byte[] overlay = BramezoDisc.Unpack(File(BootDirectory, 14));
        int cues = FieldVram.OverlayOffset(overlay, MovieCueTable);
        // The overlay must hold at least SynchronousSteps (256) bytes past the movie cue table's
        // offset, or the constructor throws before any field is set.
        if (overlay.Length < cues + SynchronousSteps)
            throw new InvalidDataException("The field overlay is truncated; its music bank table cannot be read.");
        _overlay = overlay;
        // Two bytes per tune, the bank and then the private flag; the table ends where the movie
        // cue table starts.
        _musicBanks = overlay.AsSpan(FieldVram.OverlayOffset(overlay, MusicBankTable), 512).ToArray();
    }

    /// <summary>
    /// The setter checks the other disc's overlay, then swaps only _disc. The overlay, the music
    /// bank table and the lazily cached entry and voice tables stay as they were first read.
    /// </summary>
    public BramezoDisc Disc
    {
        get => _disc;
        set
        {
            if (ReferenceEquals(value, _disc)) return;
            // Same index arithmetic as File: directory start plus file number minus 2.
            byte[] overlay = BramezoDisc.Unpack(value.File(value.Directories[BootDirectory] + 14 - 2));
            if (overlay.Length < FieldVram.OverlayOffset(overlay, MovieCueTable) + SynchronousSteps)
                throw new InvalidDataException("The other disc's field overlay is truncated.");
            _disc = value;
        }
    }

    /// <summary>
    /// Builds a driver over the disc's executable, then Boot loads the four resident boot banks
    /// before the instance is returned.
    /// </summary>
    public static BramezoSound Open(BramezoDisc disc)
    {
        var sound = new BramezoSound(disc, new BramezoSoundDriver(disc.Executable(), null));
        sound.Boot();
        return sound;
    }

    /// <summary>
    /// Files in a directory are numbered from 2, so number n maps to entry Directories[directory] +
    /// n - 2. For example, a directory starting at entry 100 gives file 2 at entry 100 and file 5
    /// at entry 103. Throws when the directory start is negative or the index falls outside the
    /// entry list.
    /// </summary>
    private byte[] File(int directory, int number)
    {
        int index = _disc.Directories[directory] + number - 2;
        if (_disc.Directories[directory] < 0 || index < 0 || index >= _disc.Entries.Count)
            throw new InvalidDataException($"No disc file {number} in directory {directory:x}.");
        return _disc.File(index);
    }

    public BramezoSoundDriver Driver { get; }

    private const int BattleEntryDirectory = 12;
    private const int ResidentBattleDirectory = 44;
    private const int ResidentBattleSetFile = 2 + 1;

    /// <summary>
    /// EnterField resets BattleMusic to this value.
    /// </summary>
    public const int DefaultBattleMusic = 29;
    public int BattleMusic { get; set; } = DefaultBattleMusic;
    /// <summary>
    /// Set by StartBattleMusic from RequestedMusic. Its initial 0xff is the value RequestMusic
    /// treats as no music.
    /// </summary>
    public int FieldMusicBeforeBattle { get; private set; } = 0xff;

    /// <summary>
    /// Set handles where 0 means not registered. Each identifier is the sed's 16-bit little-endian
    /// value at byte 20.
    /// </summary>
    private uint _entrySet;
    private uint _eventSet;
    private int _entryIdentifier;
    private int _eventIdentifier;

    private byte[] _entryTable;
    /// <summary>
    /// Copied lazily from the executable: 18 bytes, holding three sound numbers for each of the six
    /// entry modes.
    /// </summary>
    private ReadOnlySpan<byte> EntryTable
    {
        get
        {
            if (_entryTable == null)
            {
                byte[] executable = _disc.Executable();
                _entryTable = executable.AsSpan(BramezoExecutable.FileOffset(executable, 0x8004_f388), 18).ToArray();
            }
            return _entryTable;
        }
    }

    /// <summary>
    /// Remembers the field tune, holds it if one is sounding, and requests the battle tune. Frames
    /// are then stepped until PendingMusic leaves -1. Returns at once when the battle tune is
    /// already current.
    /// </summary>
    public void StartBattleMusic(int music)
    {
        FieldMusicBeforeBattle = RequestedMusic;
        if (CurrentMusic == music) return;
        // HoldMusic only marks the hold. The next ReleaseMusic stops the tune and keeps its handle
        // in _held instead of closing it. RequestMusic's own ReleaseMusic then finds nothing
        // active.
        if (CurrentMusic != -1) HoldMusic();
        ReleaseMusic();
        PendingMusic = -1;
        RequestedMusic = music;
        RequestMusic(music);
        // At most SynchronousSteps frames. A streamed bank, the sequence read and the open each
        // take at least one step.
        for (int guard = 0; guard < SynchronousSteps && PendingMusic == -1; guard++) FieldFrame();
        if (PendingMusic == -1) throw new InvalidOperationException($"Battle music {music} did not start.");
    }

    public void EndBattleMusic() => EndBattleMusic(FieldMusicBeforeBattle);

    /// <summary>
    /// Releases the battle tune and asks for field music. When a tune is held, StepMusic resumes
    /// that held handle in place of opening fieldMusic's sequence, so the held tune plays whatever
    /// fieldMusic names.
    /// </summary>
    public void EndBattleMusic(int fieldMusic)
    {
        if (CurrentMusic == fieldMusic) return;
        ReleaseMusic();
        PendingMusic = -1;
        // Set after ReleaseMusic, so the battle tune is closed rather than held, and the flag
        // survives into StepMusic.
        if (_held != 0) _holdNext = true;
        RequestedMusic = fieldMusic;
        RequestMusic(fieldMusic);
        for (int guard = 0; guard < SynchronousSteps && PendingMusic == -1; guard++) FieldFrame();
        if (PendingMusic == -1) throw new InvalidOperationException($"Field music {fieldMusic} did not return.");
    }

    /// <summary>
    /// Registers the battle-entry sound set once, then plays the mode's three entry
    /// sounds; mode 4 registers but plays nothing.
    /// </summary>
    public void BattleEntry(int mode)
    {
        // Only modes 0 to 5 have rows in the entry table.
        if (mode is < 0 or > 5)
            throw new ArgumentOutOfRangeException(nameof(mode), "Battle entry modes 0..5 (8005954c).");
        // Registered on first use and kept until LeaveBattle, so later entries reuse the handle.
        if (_entrySet == 0)
        {
            byte[] sed = File(BattleEntryDirectory, 2);
            _entrySet = Driver.RegisterSoundSet(sed);
            _entryIdentifier = BinaryPrimitives.ReadUInt16LittleEndian(sed.AsSpan(20));
        }
        if (mode == 4) return;
        for (int insn = 0; insn < 3; insn++)
        {
            // Mode 2, for example, reads bytes 6, 7 and 8. A byte of 0xff leaves that slot silent.
            int sound = EntryTable[mode * 3 + insn];
            if (sound != 0xff) Driver.PlayReservedSound((_entryIdentifier << 16) | sound);
        }
    }

    /// <summary>Frees the resident slot-3 bank and registers the battle sound set.</summary>
    public void EnterBattle()
    {
        // Does nothing while the battle set is registered, so repeated calls free and register
        // nothing.
        if (_eventSet != 0) return;
        // Frees the boot slot-3 bank. FieldSlots[3] is cleared only when it still refers to that
        // bank. LeaveBattle loads the bank again.
        if (_bootSlot3 != 0)
        {
            Driver.FreeBank(_bootSlot3);
            if (FieldSlots[3] == _bootSlot3) FieldSlots[3] = 0;
            _bootSlot3 = 0;
        }
        byte[] sed = File(ResidentBattleDirectory, ResidentBattleSetFile);
        _eventSet = Driver.RegisterSoundSet(sed);
        _eventIdentifier = BinaryPrimitives.ReadUInt16LittleEndian(sed.AsSpan(20));
    }

    public void PlayBattleSound(int sound)
    {
        // Requires EnterBattle. Only the low 8 bits of sound reach the driver.
        if (_eventSet == 0) throw new InvalidOperationException("Battle sound before the battle set was registered (EnterBattle).");
        Driver.PlayReservedSound((_eventIdentifier << 16) | (sound & 0xff));
    }

    /// <summary>Registers a sed and returns its handle and identifier.</summary>
    public (uint Handle, int Identifier) RegisterSet(byte[] seds)
        => (Driver.RegisterSoundSet(seds), BinaryPrimitives.ReadUInt16LittleEndian(seds.AsSpan(20)));

    /// <summary>
    /// A sed shorter than 22 bytes cannot hold the identifier at byte 20, so the method returns
    /// false without asking the driver.
    /// </summary>
    public bool HasSet(byte[] seds) => seds.Length >= 22 && Driver.HasSoundSet(BinaryPrimitives.ReadUInt16LittleEndian(seds.AsSpan(20)));

    public void UnregisterSet(uint handle) => Driver.UnregisterSoundSet(handle);

    public void StopSetSounds(uint handle) => Driver.StopSetSounds(handle);

    /// <summary>Identifier in the high half, local id in the low.</summary>
    public void PlaySetSound(int identifier, int sound) => Driver.PlaySetSound((identifier << 16) | (sound & 0xffff));

    /// <summary>
    /// Same id packing as PlaySetSound: identifier 3 with sound 5 gives 0x30005. Masking the sound
    /// to 16 bits keeps it out of the identifier half.
    /// </summary>
    public void PlayFixedSetSound(int identifier, int sound) => Driver.PlayFixedSetSound((identifier << 16) | (sound & 0xffff));

    public void PlaySetSound(int identifier, int sound, int volume, int pan) => Driver.PlaySound((identifier << 16) | (sound & 0xffff), volume, pan);

    public void PlayReservedSetSound(int identifier, int sound) => Driver.PlayReservedSound((identifier << 16) | (sound & 0xffff));

    public void PlaySetSoundOn(int identifier, int sound, int channel) => Driver.PlayCue((identifier << 16) | (sound & 0xffff), channel);

    public void StopSetSound(int identifier, int sound) => Driver.StopSound((identifier << 16) | (sound & 0xffff));

    public void SetSetSoundVolume(int identifier, int sound, int volume, int ticks) => Driver.SetSoundVolume((identifier << 16) | (sound & 0xffff), volume, ticks);

    public void SetSetSoundLevel(int identifier, int sound, int value) => Driver.SetSoundLevel((identifier << 16) | (sound & 0xffff), value);

    /// <summary>The battle set's identifier: see <see cref="EnterBattle"/>.</summary>
    public int BattleSetIdentifier => _eventSet != 0 ? _eventIdentifier : throw new InvalidOperationException("No battle set registered (EnterBattle).");

    /// <summary>
    /// From part 3 on, an attack bundle's sound set is registered and its bank loaded
    /// as the effect bank. One set at a time.
    /// </summary>
    public int LoadBattleBundle(IReadOnlyList<byte[]> parts)
    {
        // Only one bundle set may be registered at a time. ReleaseBattleBundle clears it, and only
        // then can another bundle load.
        if (_bundleSet != 0)
            throw new InvalidOperationException("An attack bundle's sound set is already registered (800d3350); 800bf354 registers one at a time.");
        // Parts 0 to 2 are skipped. Each later part is matched on its four-byte magic: "seds" is
        // registered as the bundle set, and "wds " replaces the effect bank after the old one is
        // freed.
        for (int p = 3; p < parts.Count; p++)
        {
            byte[] part = parts[p];
            if (part.AsSpan().StartsWith("seds"u8))
            {
                _bundleSet = Driver.RegisterSoundSet(part);
                _bundleIdentifier = BinaryPrimitives.ReadUInt16LittleEndian(part.AsSpan(20));
            }
            else if (part.AsSpan().StartsWith("wds "u8))
            {
                FreeEffectBank();
                EffectBank = Driver.LoadBank(part);
            }
        }
        // Throws when no seds part was found. Any wds part met on the way is still loaded as the
        // effect bank.
        return _bundleSet != 0
            ? _bundleIdentifier
            : throw new InvalidOperationException("The attack bundle has no sound set (seds) from part 3 on.");
    }

    /// <summary>
    /// Unregisters only the bundle set. A bundle's effect bank stays loaded until FreeEffectBank or
    /// LeaveBattle.
    /// </summary>
    public void ReleaseBattleBundle()
    {
        if (_bundleSet == 0) return;
        Driver.UnregisterSoundSet(_bundleSet);
        _bundleSet = 0;
    }

    private const int BattleBankDirectory = 44;
    private const int VoiceBankFile = 7;

    private uint _bundleSet;
    private int _bundleIdentifier;

    public const int VoiceDirectory = 0x2d;
    private const uint VoiceTableAddress = 0x800c_35dc;
    private const uint BattleOverlayBase = 0x8006_faf0;
    private ushort[] _voiceTable;
    /// <summary>
    /// 22 halfwords read once from the battle overlay, as pairs for sets 0 to 10: a sed file
    /// number, then a base local sound id.
    /// </summary>
    private ushort[] VoiceTable
    {
        get
        {
            if (_voiceTable != null) return _voiceTable;
            var tables = new BattleOverlayTables(_disc);
            ushort[] table = new ushort[22];
            for (int i = 0; i < table.Length; i++) table[i] = (ushort)tables.Half(VoiceTableAddress + (uint)(i * 2));
            return _voiceTable = table;
        }
    }

    /// <summary>
    /// Null when no voice is playing. Holds the set handle, the bank slot and the full sound id, so
    /// EndVoice can free them and VoicePlaying can poll.
    /// </summary>
    private (uint Set, int Bank, int Identifier)? _voice;

    public void StartVoice(int set, int clip)
    {
        if (_voice != null) throw new InvalidOperationException("A battle voice is already playing (800b838c runs one at a time).");
        // Runs before the set range check, so a rejected set still leaves no effect bank loaded.
        FreeEffectBank();
        if ((uint)set > 10) throw new ArgumentOutOfRangeException(nameof(set), $"Battle voice set {set}: the table 800c35dc holds sets 0..10.");
        int sedFile = VoiceTable[set * 2];
        short high = (short)VoiceTable[set * 2 + 1];
        // The bank file normally follows the sed file, offset by the clip: sed file 40 with clip 2
        // gives bank 43. Set 8 always uses its sed file + 1, whatever the clip.
        int bankFile = set == 8 ? VoiceTable[8 * 2] + 1 : sedFile + 1 + clip;
        byte[] sed = File(VoiceDirectory, sedFile);
        byte[] bank = File(VoiceDirectory, bankFile);
        uint handle = Driver.RegisterSoundSet(sed);
        int slot = Driver.LoadBank(bank);
        // The local id is the table's signed base plus the clip, cut to 16 bits. A base of 10 with
        // clip 2 gives local sound 12 under the sed's identifier.
        int identifier = BinaryPrimitives.ReadUInt16LittleEndian(sed.AsSpan(20)) << 16 | ((high + clip) & 0xffff);
        Driver.PlaySetSound(identifier);
        _voice = (handle, slot, identifier);
    }

    /// <summary>
    /// Directory 44's file 7 becomes the effect bank, after any previous effect bank is freed.
    /// </summary>
    public void LoadVoiceBank()
    {
        FreeEffectBank();
        EffectBank = Driver.LoadBank(File(BattleBankDirectory, VoiceBankFile));
    }

    /// <summary>
    /// Same as LoadVoiceBank, with directory 44's file 5.
    /// </summary>
    public void LoadGearBank()
    {
        FreeEffectBank();
        EffectBank = Driver.LoadBank(File(BattleBankDirectory, 5));
    }

    /// <summary>
    /// 0 means no effect bank. FreeEffectBank calls the driver only for a nonzero value.
    /// </summary>
    public int EffectBank { get; set; }
    public void FreeEffectBank()
    {
        if (EffectBank != 0) Driver.FreeBank(EffectBank);
        EffectBank = 0;
    }

    /// <summary>
    /// True only while a voice is recorded and the driver reports channels sounding its id. The set
    /// stays registered after it falls silent, until EndVoice.
    /// </summary>
    public bool VoicePlaying => _voice is { } voice && Driver.SoundChannels(voice.Identifier) != 0;

    public void EndVoice()
    {
        if (_voice is not { } voice) return;
        Driver.UnregisterSoundSet(voice.Set);
        Driver.FreeBank(voice.Bank);
        _voice = null;
    }

    /// <summary>
    /// Stops every sound first, so nothing still plays from the sets and banks freed below. It then
    /// restores the boot slot-3 bank and drops the battle and entry sets, so the next battle
    /// registers them again.
    /// </summary>
    public void LeaveBattle()
    {
        Driver.StopAllSounds();
        EndVoice();
        ReleaseBattleBundle();
        FreeEffectBank();
        // Reloads the boot slot-3 bank, boot file 5, in place of the one EnterBattle freed, and
        // puts it back in the field slots.
        if (_bootSlot3 == 0)
        {
            _bootSlot3 = Driver.LoadBank(File(BootDirectory, 5));
            FieldSlots[3] = _bootSlot3;
        }
        if (_eventSet != 0)
        {
            Driver.UnregisterSoundSet(_eventSet);
            _eventSet = 0;
        }
        if (_entrySet != 0)
        {
            Driver.UnregisterSoundSet(_entrySet);
            _entrySet = 0;
        }
    }

    /// <summary>The channels sounding the identifier; -1 matches every identifier.</summary>
    public int SoundChannels(int sound) => Driver.SoundChannels(sound);

    /// <summary>
    /// Takes a driver channel as given, unlike PlaySound, which doubles a logical channel.
    /// </summary>
    public void PlayOnChannel(int sound, int driverChannel, int volume, int pan)
        => Driver.PlaySoundOn(sound, driverChannel, volume, pan);

    public void FadeChannel(int driverChannel, int volume, int ticks)
        => Driver.SetSoundChannelVolume(driverChannel, volume, ticks);

    public void SetChannelVolume(int driverChannel, int volume) => Driver.SetSoundChannelLevel(driverChannel, volume);

    public void PanChannel(int driverChannel, int pan) => Driver.SetSoundChannelPan(driverChannel, pan);

    /// <summary>
    /// The id -1 matches every identifier, so this counts all sounding channels.
    /// </summary>
    public int PlayingTracks() => Driver.SoundChannels(-1);

    public int CdVolume => Driver.CdVolume;
    public void RampCdVolume(int volume, int ticks) => Driver.SetCdVolume(volume, ticks);

    /// <summary>
    /// Does nothing when no tune handle is open.
    /// </summary>
    public void ShiftMusic(int semitones, int ticks)
    {
        if (_music != 0) Driver.SetMusicTempo(_music, semitones, ticks);
    }

    /// <summary>Scales how fast the tune plays.</summary>
    public void ScaleMusicTempo(int scale, int ticks)
    {
        if (_music != 0) Driver.SetMusicSpeed(_music, scale, ticks);
    }

    /// <summary>One sound, stop-then-play on its channel.</summary>
    public void PlaySound(int sound, int channel, int volume = 127, int pan = 64)
    {
        // Logical channels 0 to 7 map to driver channels 0, 2 up to 14. For example, channel 9
        // masks to 1 and plays on driver channel 2.
        channel &= 7;
        // Stopping first ensures the new sound replaces whatever held the channel.
        Driver.StopSoundChannel(channel * 2);
        Driver.PlaySoundOn(sound, channel * 2, volume, pan);
    }

    /// <summary>
    /// The interface passes channel last; this reorders the arguments for the public overload.
    /// </summary>
    void IFieldSound.PlaySound(int sound, int volume, int pan, int channel)
        => PlaySound(sound, channel, volume, pan);

    public int LastSound { get; private set; }
    /// <summary>
    /// Sound 0 stops the channel. Only a nonzero sound updates LastSound.
    /// </summary>
    public void PlayOrStopSound(int sound, int channel)
    {
        // Masked here because StopSound doubles the channel without masking it.
        if (sound == 0) StopSound(channel & 7);
        else { LastSound = sound; PlaySound(sound, channel); }
    }

    /// <summary>Stops the channel pair 2k, 2k+1.</summary>
    public void StopSound(int channel) => Driver.StopSoundChannel(channel * 2);

    public void MuteVoices() => Driver.MuteVoices();
    public void UnmuteVoices() => Driver.UnmuteVoices();
    public void StopChannel(int driverChannel) => Driver.StopSoundChannel(driverChannel);

    public void StopAllSounds() => Driver.StopAllSounds();

    public bool MusicActive => _active;

    /// <summary>
    /// Registers cue sed file 0x115 + list from the music directory, stopping all sounds first, and
    /// places the cursor at the start of that list in the overlay's cue table.
    /// </summary>
    public void StartMovieCues(int list)
    {
        // 0xff is reserved for no list.
        if (list is < 0 or >= 0xff) throw new ArgumentOutOfRangeException(nameof(list), "Movie cue list 0..254 (0xff is none).");
        // Only one cue set at a time; EndMovieCues clears it.
        if (_cueSet != 0) throw new InvalidOperationException("A movie cue set is already registered (80085738 not called).");
        Driver.StopAllSounds();
        byte[] sed = File(MusicDirectory, 0x115 + list);
        _cueSet = Driver.RegisterSoundSet(sed);
        _cueIdentifier = BinaryPrimitives.ReadUInt16LittleEndian(sed.AsSpan(20));
        int entry = 0;
        // Lists follow one another, each closed by an entry whose frame is 0xffff. The cursor
        // lands just past the (list+1)th such entry. For list 0 that is the entry after the first
        // terminator; for list 2, after the third.
        for (int i = 0, lists = 0; lists <= list; i++) if (CueEntry(i).Frame == 0xffff) { entry = i + 1; lists++; }
        _cueCursor = entry;
    }

    /// <summary>Plays the cues due up to the frame.</summary>
    public void StepMovieCues(int firstFrame, int frame)
    {
        // Requires StartMovieCues.
        if (_cueSet == 0) throw new InvalidOperationException("Movie cues stepped without a registered cue set (80085788).");
        for (;;)
        {
            (int Frame, int Body) cue = CueEntry(_cueCursor);
            // A cue is due once frame reaches its frame plus the low 16 bits of firstFrame. With
            // firstFrame 100, a cue at frame 30 plays from frame 130 on. Every due cue plays in
            // one call.
            if (frame < cue.Frame + (firstFrame & 0xffff)) return;
            // The body's low 8 bits pick the sound, and (body >> 7) & 0xe picks an even driver
            // channel. Body 0x0305 plays sound 5 on channel 6.
            Driver.PlayCue((_cueIdentifier << 16) | (cue.Body & 0xff), (cue.Body >> 7) & 0xe);
            _cueCursor++;
        }
    }

    /// <summary>
    /// Does nothing without a cue set. Otherwise it silences everything before unregistering the
    /// set and resets the cursor to -1.
    /// </summary>
    public void EndMovieCues()
    {
        if (_cueSet == 0) return;
        Driver.StopAllSounds();
        Driver.UnregisterSoundSet(_cueSet);
        _cueSet = 0;
        _cueCursor = -1;
    }

    private const string FieldOverlaySha256 = "38a1ce829a6f094c";
    private const uint FieldOverlayBase = 0x8006_faf0;
    private const uint MusicBankTable = 0x800a_dfcc;
    private const uint MovieCueTable = 0x800a_e060;
    private const int MusicDirectory = 28;
    private const int BootDirectory = 1;
    private const int FieldDirectory = 4;
    private const int ExtraBankDirectory = 45;
    /// <summary>
    /// StreamPolls is the number of bank sectors StepMusic counts off per call. CdSector is the
    /// sector size in bytes. SynchronousSteps bounds the frame loops and also sets the overlay size
    /// check.
    /// </summary>
    public const int StreamPolls = 5;
    public const int CdSector = 2048;
    public const int SynchronousSteps = 256;
    private uint _cueSet;
    private int _cueIdentifier;
    private int _cueCursor = -1;

    /// <summary>
    /// Each cue entry is 4 bytes: a 16-bit frame, then a 16-bit body. Throws when the entry would
    /// run past the overlay.
    /// </summary>
    private (int Frame, int Body) CueEntry(int index)
    {
        int offset = FieldVram.OverlayOffset(_overlay, MovieCueTable) + index * 4;
        if (index < 0 || offset + 4 > _overlay.Length) throw new InvalidDataException($"Movie cue entry {index} lies beyond the field overlay.");
        return (BinaryPrimitives.ReadUInt16LittleEndian(_overlay.AsSpan(offset)), BinaryPrimitives.ReadUInt16LittleEndian(_overlay.AsSpan(offset + 2)));
    }

    // ---- portable music replacement ----

    public IMusicReplacement Replacement { get; set; }

    /// <summary>
    /// When the held tune had a replacement, the driver tune resumes with 0, 0, the replacement
    /// resumes at 1, and _replaced is restored. Otherwise only the driver tune resumes, with 127,
    /// 240.
    /// </summary>
    private void ResumeHeld()
    {
        if (_heldReplaced)
        {
            Driver.ResumeMusic(_music, 0, 0);
            Replacement.Resume(1f);
            _replaced = true;
            _heldReplaced = false;
        }
        else
        {
            _replaced = false;
            Driver.ResumeMusic(_music, 127, 240);
        }
    }

    /// <summary>
    /// On hold, an older held replacement is closed when the tune being held has none, and a
    /// playing replacement is held. _heldReplaced then follows the newly held tune. Without a hold,
    /// a playing replacement is stopped. _replaced is always cleared.
    /// </summary>
    private void ReleaseReplacement(bool hold)
    {
        if (hold)
        {
            if (_heldReplaced && !_replaced) Replacement.CloseHeld();
            if (_replaced) Replacement.Hold();
            _heldReplaced = _replaced;
        }
        else if (_replaced) Replacement.Stop();
        _replaced = false;
    }

    /// <summary>
    /// Driver handles for boot files 3 and 5. EnterField copies them into field slots 1 and 3.
    /// </summary>
    private int _bootSlot1;
    private int _bootSlot3;

    private BramezoDisc _disc;
    /// <summary>
    /// Two bytes per tune, so 512 bytes cover tune numbers 0 to 255.
    /// </summary>
    private readonly byte[] _musicBanks;
    // The field overlay, retained for its tables.
    private readonly byte[] _overlay;

    /// <summary>
    /// Loads boot files 2 to 5. Only the handles for files 3 and 5 are kept.
    /// </summary>
    public void Boot()
    {
        Driver.LoadBank(File(BootDirectory, 2));
        _bootSlot1 = Driver.LoadBank(File(BootDirectory, 3));
        Driver.LoadBank(File(BootDirectory, 4));
        _bootSlot3 = Driver.LoadBank(File(BootDirectory, 5));
    }

    public void EnterField()
    {
        BattleMusic = DefaultBattleMusic;
        FieldSlots[1] = _bootSlot1;
        FieldSlots[3] = _bootSlot3;
        // Field set file 168 is registered once and stays until LeaveField.
        if (_fieldSet == 0) _fieldSet = Driver.RegisterSoundSet(File(FieldDirectory, 168));
    }

    public void LeaveField()
    {
        if (_fieldSet != 0)
        {
            Driver.UnregisterSoundSet(_fieldSet);
            _fieldSet = 0;
        }
    }

    /// <summary>
    /// Runs both bank-change phases back to back.
    /// </summary>
    public void ChangeFieldBank(int slot, int resource)
    {
        BeginBankChange(slot, resource);
        FinishBankChange();
    }

    /// <summary>Frees the slot's bank and reads the new one; <see cref="FinishBankChange"/> loads it.</summary>
    public void BeginBankChange(int slot, int resource)
    {
        if (slot is < 0 or > 3 || resource is < 0 or > 0xff)
            throw new ArgumentOutOfRangeException(nameof(slot), "Field bank slot 0..3, resource 0..255.");
        // The old bank is freed before the read, so the slot holds 0 until FinishBankChange.
        Driver.FreeBank(FieldSlots[slot]);
        FieldSlots[slot] = 0;
        // Resources below 128 are music-directory files resource + 2. Higher ones are directory 45
        // files (resource & 0x7f) + 31, so resource 130 reads file 33.
        _bankRead = resource < 128
            ? File(MusicDirectory, resource + 2)
            : File(ExtraBankDirectory, (resource & 0x7f) + 31);
        _bankSlot = slot;
    }

    public void FinishBankChange()
    {
        // Requires BeginBankChange. _bankRead is cleared afterwards, so each begin allows one
        // finish.
        if (_bankRead == null) throw new InvalidOperationException("fe b0 phase 1 without a phase 0 read.");
        FieldSlots[_bankSlot] = Driver.LoadBank(_bankRead);
        // Keeps _bootSlot3 pointing at the new slot-3 bank, so EnterBattle frees it and
        // LeaveBattle and EnterField restore it.
        if (_bankSlot == 3) _bootSlot3 = FieldSlots[3];
        _bankRead = null;
    }

    /// <summary>
    /// Four driver bank handles, where 0 is empty.
    /// </summary>
    public int[] FieldSlots { get; } = new int[4];

    /// <returns>The tune's bank and whether it has private music.</returns>
    public (int Bank, bool Private) MusicBank(int music)
        => (_musicBanks[music * 2], _musicBanks[music * 2 + 1] == 1);

    /// <summary>
    /// True while streamed sectors are still counted, from RequestMusic until StepMusic sets the
    /// count back to -1.
    /// </summary>
    public bool MusicBankLoading => _bankSectors >= 0;

    public void RequestMusic(int music)
    {
        ReleaseMusic();
        // 0xff requests silence. It completes at once with PendingMusic 0 and loads nothing.
        if (music == 0xff) { PendingMusic = 0; return; }
        // The bank table is 0x94 = 148 bytes, so tunes 0 to 73 pass.
        if (music < 0 || music * 2 >= MovieCueTable - MusicBankTable) throw new ArgumentOutOfRangeException(nameof(music));
        var (bank, privateMusic) = MusicBank(music);
        // A private tune first frees the common bank.
        if (privateMusic && !_commonBankFreed)
        {
            Driver.FreeBank(FieldSlots[1]);
            _commonBankFreed = true;
            _commonBankLoaded = false;
        }
        // Bank 0xff means the tune needs no bank of its own.
        if (bank != 0xff && bank != _currentBank)
        {
            // Bank b is music-directory file b * 2 + 19, so bank 3 reads file 25.
            byte[] data = File(MusicDirectory, bank * 2 + 19);
            _musicBank = StreamMusicBanks ? Driver.LoadBankStreamed(data, 8192, CdSector) : Driver.LoadBank(data);
            _currentBank = bank;
            // Rounds up to whole sectors: a 5000-byte bank counts as 3.
            if (StreamMusicBanks) _bankSectors = (data.Length + CdSector - 1) / CdSector;
        }
        // The sequence is read on the next FieldFrame, not here.
        _sequenceRequest = true;
        PendingMusic = -1;
    }

    /// <summary>
    /// Steps only while PendingMusic is -1. Once a tune completes, frames do nothing until the next
    /// request.
    /// </summary>
    public void FieldFrame()
    {
        if (PendingMusic == -1) PendingMusic = StepMusic(RequestedMusic);
    }

    /// <summary>
    /// Returns -1 while work remains and 0 when the tune is running. A fresh request takes at least
    /// two calls: one to read the sequence, one to open it.
    /// </summary>
    private int StepMusic(int music)
    {
        if (_bankSectors >= 0)
        {
            // Counts off up to five sectors per call. With 12 sectors the count goes 12 to 7, 7 to
            // 2, then 2 to 0 and on to -1, so streaming ends on the third call.
            for (int i = 0; i < StreamPolls; i++)
                if (_bankSectors > 0) _bankSectors--; else { _bankSectors = -1; break; }
            if (_bankSectors >= 0) return -1;
        }
        // A tune without the private flag needs the common bank. Music-directory file 3 is loaded
        // into slot 1, and the boot slot handle is updated with it.
        if (_musicBanks[(music & 0xff) * 2 + 1] == 0 && !_commonBankLoaded)
        {
            FieldSlots[1] = _bootSlot1 = Driver.LoadBank(File(MusicDirectory, 3));
            _commonBankLoaded = true;
            _commonBankFreed = false;
        }
        if (_sequenceRequest)
        {
            // Tune m's sequence is music-directory file m * 2 + 20, so tune 5 reads file 30. The
            // read happens only when the tune is not already current.
            if (CurrentMusic != music) { _sequence = File(MusicDirectory, music * 2 + 20); _sequenceRead = true; }
            _sequenceRequest = false;
            // The open waits for the next call.
            return -1;
        }
        if (_sequenceRead)
        {
            if (!_holdNext)
            {
                (_music, _musicMemory) = Driver.OpenMusic(_sequence);
                // A tune counts as replaced only when a replacement exists and has it. 0xff is
                // never replaced.
                _replaced = music != 0xff && Replacement?.Has(music) == true;
                // The driver tune starts audible only for a normal start with no replacement. A
                // silent start, or a replaced one, starts it at volume 0.
                if (MusicStartVolume == -1 && !_replaced)
                    Driver.StartMusic(_music, 127, 0);
                else
                {
                    Driver.StartMusic(_music, 0, 0);
                    Driver.SetMusicVolume(_music, 0, 0);
                }
                // The replacement starts at 1 for a normal start and at 0 for a silent one.
                if (_replaced) Replacement.Start(music, MusicStartVolume == -1 ? 1 : 0);
            }
            else
            {
                // The held handle is reused and the freshly read sequence is left unopened.
                _music = _held; _musicMemory = _heldMemory;
                _held = 0; _heldMemory = 0;
                _holdNext = false;
                ResumeHeld();
            }
            _sequenceRead = false;
            _opened = true;
            CurrentMusic = music;
        }
        // Reset after every completed step, so a silent start applies to one tune only.
        MusicStartVolume = -1;
        _active = true;
        return 0;
    }

    public void PlayMusic(int music, bool silent = false)
    {
        RequestedMusic = music;
        // Silence lasts for this start only, since StepMusic resets MusicStartVolume.
        if (silent) MusicStartVolume = 0;
        RequestMusic(music);
        for (int guard = 0; guard < SynchronousSteps && PendingMusic == -1; guard++) FieldFrame();
        if (PendingMusic == -1) throw new InvalidOperationException($"Music {music} did not start.");
    }

    /// <summary>Plays the given sequence bytes, with the given bank when there is one.</summary>
    public void PlayMusic(byte[] sequence, byte[] bank, bool silent = false)
    {
        ReleaseMusic();
        if (bank != null)
        {
            _musicBank = StreamMusicBanks ? Driver.LoadBankStreamed(bank, 8192, CdSector) : Driver.LoadBank(bank);
            // -1 forces the next RequestMusic to load its own bank.
            _currentBank = -1;
        }
        _sequence = sequence;
        _sequenceRead = true;
        MusicStartVolume = silent ? 0 : -1;
        // Opens the given bytes in a single StepMusic call, without the frame loop. Tune 0xff
        // reads the last flag in the bank table and never uses a replacement.
        StepMusic(0xff);
        // Set after StepMusic, which recorded 0xff, so no later request is taken as already
        // current.
        CurrentMusic = -1;
    }

    public int MusicHandle => _music;

    /// <summary>
    /// Only marks the hold. The handle moves to _held on the next ReleaseMusic, and nothing happens
    /// when no tune is open.
    /// </summary>
    public void HoldMusic() => _holdNext = _music != 0;
    public bool HasHeldMusic => _held != 0;

    /// <summary>
    /// Releases the current tune and resumes the held one at once, without frames. CurrentMusic
    /// stays -1, as ReleaseMusic left it.
    /// </summary>
    public void ResumeHeldMusic()
    {
        ReleaseMusic();
        if (_held == 0) return;
        _music = _held;
        _musicMemory = _heldMemory;
        _held = 0;
        _heldMemory = 0;
        ResumeHeld();
        _opened = true;
        _active = true;
    }

    /// <summary>
    /// Stops and closes the held tune along with any held replacement. Does nothing when none is
    /// held.
    /// </summary>
    public void CloseHeldMusic()
    {
        if (_held == 0) return;
        Driver.StopMusic(_held);
        Driver.CloseMusic(_held, _heldMemory);
        _held = 0;
        _heldMemory = 0;
        if (_heldReplaced) { Replacement.CloseHeld(); _heldReplaced = false; }
    }

    /// <summary>
    /// Stops an open tune and either closes it or, when a hold is marked, keeps it as the held
    /// tune. It then frees the tune's own bank and marks music inactive. Field slot banks are
    /// untouched.
    /// </summary>
    public void ReleaseMusic()
    {
        if (_active)
        {
            if (_opened)
            {
                Driver.StopMusic(_music);
                if (_holdNext)
                {
                    // The prior held tune is closed first.
                    if (_held != 0) Driver.CloseMusic(_held, _heldMemory);
                    _held = _music; _heldMemory = _musicMemory;
                }
                else Driver.CloseMusic(_music, _musicMemory);
                ReleaseReplacement(_holdNext);
                _music = 0; _musicMemory = 0;
                _opened = false;
                _holdNext = false;
            }
            if (_musicBank != 0) { Driver.FreeBank(_musicBank); _musicBank = 0; }
        }
        // Resetting the bank id makes the next request load its bank again.
        _currentBank = -1;
        CurrentMusic = -1;
        _active = false;
    }

    /// <summary>
    /// -1 means no streamed bank is pending. A value of 0 or more is the number of sectors still to
    /// wait.
    /// </summary>
    private int _bankSectors = -1;
    private int _bankSlot = -1;
    private bool _commonBankFreed;
    /// <summary>
    /// Starts true because Boot leaves the common bank in slot 1.
    /// </summary>
    private bool _commonBankLoaded = true;
    private int _currentBank = -1;
    private int _musicBank;
    private int _music;
    private int _held;
    private uint _musicMemory;
    private uint _heldMemory;
    private bool _holdNext;
    private uint _fieldSet;
    private byte[] _bankRead;
    private bool _sequenceRequest;
    private bool _sequenceRead;
    private bool _opened;
    private byte[] _sequence;
    private bool _active;
    private bool _replaced;
    private bool _heldReplaced;
    /// <summary>
    /// -1 while a requested tune is still being stepped; 0 once it runs or silence was requested.
    /// </summary>
    public int PendingMusic { get; set; } = -1;
    public int CurrentMusic { get; private set; } = -1;
    public bool StreamMusicBanks { get; set; } = true;
    public int RequestedMusic { get; set; } = 0xff;
    public int MusicStartVolume { get; set; } = -1;
    /// <summary>
    /// Does nothing without an open tune. A replaced tune fades its replacement instead: volume 64
    /// over 120 ticks becomes about 0.504 and 0.5. The volume is clamped to 0 to 127 and divided by
    /// 127, and the ticks are divided by 240.
    /// </summary>
    public void FadeMusic(int volume, int ticks)
    {
        if (_music == 0) return;
        if (_replaced) { Replacement.Fade(Math.Clamp(volume, 0, 127) / 127f, ticks / 240f); return; }
        Driver.SetMusicVolume(_music, volume, ticks);
    }
}
