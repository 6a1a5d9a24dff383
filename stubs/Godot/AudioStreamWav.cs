// The engine's stand-in (see stubs/README.md): PCM sound data with its format, rate and channel
// count; LoadFromBuffer reads 8- and 16-bit PCM WAV files.
using System.Buffers.Binary;
using System.Text;

namespace Godot;

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long
    {
        Format16Bits = 1,
    }

    public AudioStreamWav() { }

    public byte[] Data { get; set; } = [];
    public AudioStreamWav.FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }

    // Null when the buffer is not a PCM WAV file of 8 or 16 bits.
    public static AudioStreamWav LoadFromBuffer(byte[] @streamData, Godot.Collections.Dictionary @options = null)
    {
        ReadOnlySpan<byte> file = @streamData;
        if (file.Length < 12 || Encoding.ASCII.GetString(file[..4]) != "RIFF" || Encoding.ASCII.GetString(file[8..12]) != "WAVE")
            return null;
        int channels = 0, rate = 0, bits = 0;
        for (int at = 12; at + 8 <= file.Length;)
        {
            string id = Encoding.ASCII.GetString(file.Slice(at, 4));
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(file[(at + 4)..]), (uint)(file.Length - at - 8));
            ReadOnlySpan<byte> body = file.Slice(at + 8, size);
            if (id == "fmt " && size >= 16)
            {
                if (BinaryPrimitives.ReadUInt16LittleEndian(body) != 1) return null;
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
            }
            else if (id == "data" && channels is 1 or 2 && bits is 8 or 16 && rate > 0)
            {
                return new AudioStreamWav
                {
                    Data = body.ToArray(),
                    Format = bits == 16 ? FormatEnum.Format16Bits : 0,
                    MixRate = rate,
                    Stereo = channels == 2,
                };
            }
            at += 8 + size + (size & 1);
        }
        return null;
    }

    // Sixteen-bit data takes two bytes a sample, eight-bit data one.
    internal override double Seconds =>
        MixRate <= 0 ? 0d : (double)(Data?.Length ?? 0) / ((Format == FormatEnum.Format16Bits ? 2 : 1) * (Stereo ? 2 : 1)) / MixRate;
}
