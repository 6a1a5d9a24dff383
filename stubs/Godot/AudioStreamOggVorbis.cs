// The engine's stand-in (see stubs/README.md): an Ogg Vorbis sound read from a file; nothing is
// decoded, but its length is read from the stream's headers.
using System.Buffers.Binary;

namespace Godot;

public partial class AudioStreamOggVorbis : AudioStream
{
    private double _seconds;

    public AudioStreamOggVorbis() { }

    // Null when the file is missing or is not an Ogg Vorbis stream.
    public static AudioStreamOggVorbis LoadFromFile(string @path)
    {
        if (!FileAccess.FileExists(@path)) return null;
        byte[] file = FileAccess.GetFileAsBytes(@path) ?? [];
        // The first page holds the identification header: "\x01vorbis", version, channels, rate.
        if (file.Length < 28 || file.AsSpan(0, 4).SequenceCompareTo("OggS"u8) != 0) return null;
        int packet = 27 + file[26];
        if (packet + 16 > file.Length || file[packet] != 1 || file.AsSpan(packet + 1, 6).SequenceCompareTo("vorbis"u8) != 0)
            return null;
        uint rate = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(packet + 12));
        // The last page's granule position is the number of samples in the stream.
        int last = file.AsSpan().LastIndexOf("OggS"u8);
        long samples = last >= 0 && last + 14 <= file.Length ? BinaryPrimitives.ReadInt64LittleEndian(file.AsSpan(last + 6)) : 0;
        return new AudioStreamOggVorbis { _seconds = rate > 0 && samples > 0 ? (double)samples / rate : double.PositiveInfinity };
    }

    internal override double Seconds => _seconds;
}
