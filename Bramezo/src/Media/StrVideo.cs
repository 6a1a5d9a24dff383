/*
 * Walks a buffer of raw 2352-byte CD sectors one sector per step, keeping its position, the
 * current frame buffer and its chunk count across calls to Next, so the caller loops until it
 * returns null. Audio sectors on the chosen channel are decoded by one XaAdpcm instance into the
 * caller's list. Video chunk payloads are copied by chunk index into a frame buffer until every
 * chunk of that frame has arrived, and then its bitstream is returned. Frames numbered below the
 * first frame are skipped, and the first frame numbered above LastFrame ends the stream.
 */
using System.Buffers.Binary;

namespace Bramezo.Media;

// An STR stream of raw CD sectors, demultiplexed as it decodes: the XA sectors go to the ADPCM decoder, the video
// sectors are reassembled into frames.
public sealed class StrStream {
    /// <summary>
    /// Time uses 150 sectors per second, and each video chunk carries 2016 payload bytes starting
    /// at byte 56 of the raw sector.
    /// </summary>
    public const int RawSector = 2352, SectorsPerSecond = 150, ChunkData = 2016, ChunkOffset = 56;

    readonly byte[] _raw;
    // An audio channel of -1 takes the first XA channel the stream meets and -2 silences the audio altogether.
    readonly int _firstFrame;
    /// <summary>
    /// A single decoder serves the whole stream, so its predictor history carries from one audio
    /// sector to the next.
    /// </summary>
    readonly XaAdpcm _audio = new();
    readonly bool _withAudio, _filtered;
    /// <summary>
    /// _frameNumber starts at -1, so the first chunk always opens a new frame; _audioChannel stays
    /// -1 until a channel is latched.
    /// </summary>
    int _sector, _frameSize, _chunks, _received, _frameNumber = -1, _audioChannel = -1;
    byte[] _frame;

    public StrStream(byte[] rawSectors) : this(rawSectors, 0, 0, -1) { }
    public StrStream(byte[] rawSectors, int startSector, int firstFrame, int audioChannel) {
        if (rawSectors.Length == 0 || rawSectors.Length % RawSector != 0)
            throw new System.IO.InvalidDataException("An STR stream is a whole number of raw 2352-byte sectors.");
        _raw = rawSectors;
        Sectors = rawSectors.Length / RawSector;
        if (startSector < 0 || startSector >= Sectors)
            throw new System.IO.InvalidDataException($"STR start sector {startSector} is outside the stream's {Sectors} sectors.");
        Start = _sector = startSector;
        _firstFrame = firstFrame;
        // -2 turns audio off, -1 accepts any file and latches the first channel, and a channel of
        // 0 or more also requires file number 1.
        _withAudio = audioChannel != -2;
        _filtered = audioChannel >= 0;
        _audioChannel = _filtered ? audioChannel : -1;
    }
    public int FirstFrame => _firstFrame;
    public int Sectors { get; }
    public int Start { get; }
    public int Position => _sector - Start;
    public int Length => Sectors - Start;
    public int LastFrame { get; init; } = int.MaxValue;
    public bool Finished => _sector >= Sectors;
    // The track's rate and stereo-ness, known from the first XA sector; an audio-less stream never learns one.
    public int AudioRate { get; private set; }
    public bool AudioStereo { get; private set; }
    // The next decoded frame, its audio decoded into `audio`; null when the stream is spent.
    public StrFrame Next(System.Collections.Generic.List<short> audio) {
        while (_sector < Sectors) {
            // here keeps the index of the sector being read, because _sector has already moved
            // past it.
            int number = _sector * RawSector, here = _sector++;
            var sector = new System.ReadOnlySpan<byte>(_raw, number, RawSector);
            int submode = sector[18] & 0b1110;   // bit 1 video, bit 2 audio, bit 3 data
            if (submode == 0b0100) {
                byte file = sector[16], channel = sector[17], flags = sector[19];
                // Sectors with audio off, or from another file when filtering, are dropped without
                // being decoded.
                if (_withAudio && (!_filtered || file == 1)) {
                    // A negative channel takes the first one the stream speaks on.
                    if (_audioChannel < 0) _audioChannel = channel;
                    if (channel == _audioChannel) {
                        if ((flags & 0b00110000) != 0) throw new System.IO.InvalidDataException($"STR sector {here}: 8-bit XA audio is not a movie format.");
                        // Flag bit 2 selects 18900 Hz, otherwise 37800 Hz, and bit 0 marks stereo.
                        int rate = (flags & 0b0100) != 0 ? 18900 : 37800;
                        bool stereo = (flags & 0b0001) != 0;
                        // The first decoded sector fixes the format, and any later mismatch throws
                        // rather than mixing rates.
                        if (AudioRate != 0 && (rate != AudioRate || stereo != AudioStereo))
                            throw new System.IO.InvalidDataException($"STR sector {here}: audio format changes inside the stream.");
                        AudioRate = rate;
                        AudioStereo = stereo;
                        // The 2304 audio bytes follow the 24-byte sync, header and subheader.
                        _audio.DecodeSector(sector.Slice(24, 2304), stereo, audio);
                    }
                }
                // Audio sectors never feed video, even those on other channels.
                continue;
            }
            // Only a submode of exactly video or exactly data is accepted; sectors with several
            // bits set are skipped.
            if (submode is not (0b0010 or 0b1000)) continue;                              // video or data only
            // Sectors that lack this leading header word are skipped as not video.
            if (BinaryPrimitives.ReadUInt32LittleEndian(sector[24..]) != 0x80010160u) continue;
            int number2 = BinaryPrimitives.ReadUInt16LittleEndian(sector[28..]);
            int chunks = BinaryPrimitives.ReadUInt16LittleEndian(sector[30..]);
            int size = BinaryPrimitives.ReadInt32LittleEndian(sector[36..]);
            int number3 = BinaryPrimitives.ReadInt32LittleEndian(sector[32..]);
            int width = BinaryPrimitives.ReadUInt16LittleEndian(sector[40..]),
                height = BinaryPrimitives.ReadUInt16LittleEndian(sector[42..]);
            // The size must fit the chunks: 6 chunks allow at most 12096 bytes.
            if (chunks <= 0 || number2 >= chunks || size <= 0 || size > chunks * ChunkData
                || width <= 0 || height <= 0 || width > 1024 || height > 512)
                throw new System.IO.InvalidDataException($"STR sector {here}: invalid video chunk header.");
            if (number3 < _firstFrame) continue;
            // Moving to the end makes Finished true, so later calls return null at once.
            if (number3 > LastFrame) {
                _sector = Sectors;
                return null;
            }
            // A new frame number discards any partly received frame.
            if (number3 != _frameNumber) {
                _frame = new byte[chunks * ChunkData];
                _frameNumber = number3;
                _frameSize = size;
                _chunks = chunks;
                (_received, Width, Height) = (0, width, height);
            }
            else if (chunks != _chunks || size != _frameSize)
                throw new System.IO.InvalidDataException($"STR sector {here}: frame {number3} changes its size between chunks.");
            sector.Slice(ChunkOffset, ChunkData).CopyTo(new System.Span<byte>(_frame, number2 * ChunkData, ChunkData));
            if (++_received == chunks) {
                // Only size bytes are kept, so the padding in the last chunk is trimmed.
                var bitstream = new System.Span<byte>(_frame, 0, size).ToArray();
                _frame = null;
                // LastSector counts from Start, matching Position.
                return new StrFrame(number3, Width, Height, bitstream, here - Start);
            }
        }
        return null;
    }
    public int Width { get; private set; }
    public int Height { get; private set; }
}

public sealed record StrFrame(int Number, int Width, int Height, byte[] Bitstream, int LastSector) {
    // Seconds into the stream at the frame's last sector.
    public double Time => (LastSector + 1) / (double)StrStream.SectorsPerSecond;
}
