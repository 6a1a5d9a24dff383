/*
 * Walks a buffer of raw CD sectors one at a time and separates audio sectors from video chunk
 * sectors. Audio sectors of the chosen channel are decoded by one Ps1XaAdpcm instance into the
 * list passed to Next. Video chunks are copied by chunk index into a buffer for the current frame
 * number. Next returns as soon as every chunk of a frame has arrived and resumes at the following
 * sector on the next call, so the sector position, the partial frame and the audio decoder state
 * all persist between calls.
 */
namespace CalnoDex.PS1;

using System.Buffers.Binary;

/// <summary>
/// Reads video frames and CD-XA audio from a stream of raw 2352-byte STR sectors.
/// </summary>
public sealed class Ps1StrStream
{
    /// <summary>
    /// In decimal: 2352 bytes per raw sector, and 2016 bytes of frame data per sector starting at
    /// byte 56.
    /// </summary>
    public const int RawSector = 0x930, SectorsPerSecond = 150, ChunkData = 0x7E0, ChunkOffset = 0x38;

    readonly byte[] _raw;
    int _sector;
    byte[] _frame;
    /// <summary>
    /// A frame number of -1 means no frame has been started. _received counts accepted chunk
    /// sectors, so a repeated chunk index is copied again and counted twice.
    /// </summary>
    int _frameNumber = -1, _frameSize, _chunks, _received;
    readonly Ps1XaAdpcm _audio = new();
    /// <summary>
    /// A value of -1 means the stream locks onto the channel of the first accepted audio sector.
    /// </summary>
    int _audioChannel = -1;
    public int LastFrame { get; init; } = int.MaxValue;
    readonly int _firstFrame;
    readonly bool _withAudio, _filtered;

    public Ps1StrStream(byte[] rawSectors) : this(rawSectors, 0, 0, -1) { }

    /// <summary>
    /// An audioChannel of -2 disables audio and -1 takes the first channel met. A value of 0 or
    /// more selects that channel and also requires byte 16 of each sector to equal 1.
    /// </summary>
    public Ps1StrStream(byte[] rawSectors, int startSector, int firstFrame, int audioChannel)
    {
        if (rawSectors.Length == 0 || rawSectors.Length % RawSector != 0)
            throw new InvalidDataException("An STR stream is a whole number of raw 2352-byte sectors.");
        _raw = rawSectors; Sectors = rawSectors.Length / RawSector;
        if (startSector is < 0 || startSector >= Sectors)
            throw new InvalidDataException($"STR start sector {startSector} is outside the stream's {Sectors} sectors.");
        Start = _sector = startSector;
        _firstFrame = firstFrame;
        _withAudio = audioChannel != -2;
        _filtered = audioChannel >= 0;
        _audioChannel = _filtered ? audioChannel : -1;
    }

    public int FirstFrame => _firstFrame;
    public int Sectors { get; }
    public int Start { get; }
    /// <summary>
    /// Position and Length count sectors from Start, not from the beginning of the buffer.
    /// </summary>
    public int Position => _sector - Start;
    public int Length => Sectors - Start;
    public bool Finished => _sector >= Sectors;
    public int AudioRate { get; private set; }
    public bool AudioStereo { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>Reads sectors until the next video frame is complete, appending
    /// the decoded audio of the sectors passed on the way.</summary>
    /// <returns>the next completed frame, or null at the end of the stream</returns>
    public StrFrame Next(List<short> audio)
    {
        while (_sector < Sectors)
        {
            int offset = _sector * RawSector, sectorIndex = _sector++;
            Span<byte> sector = _raw.AsSpan(offset, RawSector);
            // Bits 1 to 3 of byte 18 select the sector kind: 4 is audio, 2 or 8 may hold video,
            // and anything else is skipped.
            int mode = sector[18] & 14;

            if (mode == 4)
            {
                // CD-XA audio sector.
                int channel = sector[17];
                if (_withAudio && (!_filtered || sector[16] == 1))
                {
                    if (_audioChannel < 0) _audioChannel = channel;
                    if (channel == _audioChannel)
                    {
                        byte coding = sector[19];
                        // Bits 4 and 5 of the coding byte must be clear. Bit 2 selects 18900
                        // instead of 37800 samples per second, and bit 0 selects stereo. Once set,
                        // the format may not change.
                        if ((coding & 0x30) != 0)
                            throw new InvalidDataException($"STR sector {sectorIndex}: 8-bit XA audio is not a movie format.");
                        int rate = (coding & 4) != 0 ? 18900 : 37800;
                        bool stereo = (coding & 1) != 0;
                        if (AudioRate != 0 && (rate != AudioRate || stereo != AudioStereo))
                            throw new InvalidDataException($"STR sector {sectorIndex}: audio format changes inside the stream.");
                        AudioRate = rate;
                        AudioStereo = stereo;
                        // Audio is decoded even for sectors that come before FirstFrame, because
                        // frame filtering applies only to video chunks.
                        _audio.DecodeSector(sector.Slice(24, 2304), stereo, audio);
                    }
                }
                continue;
            }

            if (mode is not 2 && mode is not 8)
                continue;
            // Video chunks are recognized by this 32-bit value at byte 24; sectors of those kinds
            // without it are skipped.
            if (BinaryPrimitives.ReadUInt32LittleEndian(sector[24..]) != 0x80010160)
                continue;

            int chunkIndex = BinaryPrimitives.ReadUInt16LittleEndian(sector[28..]);
            int chunks = BinaryPrimitives.ReadUInt16LittleEndian(sector[30..]);
            int number = BinaryPrimitives.ReadInt32LittleEndian(sector[32..]);
            int size = BinaryPrimitives.ReadInt32LittleEndian(sector[36..]);
            int width = BinaryPrimitives.ReadUInt16LittleEndian(sector[40..]);
            int height = BinaryPrimitives.ReadUInt16LittleEndian(sector[42..]);
            if (chunks <= 0 || chunkIndex >= chunks || size <= 0 || size > chunks * ChunkData
                || width == 0 || height == 0 || width > 1024 || height > 512)
                throw new InvalidDataException($"STR sector {sectorIndex}: invalid video chunk header.");
            if (number < _firstFrame)
                continue;
            if (number > LastFrame)
            {
                // Moving to the end makes Finished true, so later calls return null at once.
                _sector = Sectors;
                return null;
            }
            // A new frame number discards any incomplete earlier frame.
            if (number != _frameNumber)
            {
                _frame = new byte[chunks * ChunkData];
                _frameNumber = number;
                _frameSize = size;
                _chunks = chunks;
                _received = 0;
                Width = width;
                Height = height;
            }
            else if (chunks != _chunks || size != _frameSize)
                throw new InvalidDataException($"STR sector {sectorIndex}: frame {number} changes its size between chunks.");

            sector.Slice(ChunkOffset, ChunkData).CopyTo(_frame.AsSpan(chunkIndex * ChunkData));
            _received++;
            if (_received == chunks)
            {
                // Only the first size bytes are kept, which trims the padding of the last chunk;
                // LastSector is counted from Start.
                var bitstream = _frame.AsSpan(0, size).ToArray();
                _frame = null;
                return new StrFrame(number, Width, Height, bitstream, sectorIndex - Start);
            }
        }
        return null;
    }
}

public sealed record StrFrame(int Number, int Width, int Height, byte[] Bitstream, int LastSector)
{
    /// <summary>
    /// Gives the time at the end of the frame's last sector: LastSector 149 yields 1.0 second at
    /// 150 sectors per second.
    /// </summary>
    public double Time => (LastSector + 1d) / Ps1StrStream.SectorsPerSecond;
}
