/*
 * Parses an enemy set's sprite roster, uploads its atlases into a PSX VRAM model and records where
 * each entry's control data and atlas lie. Read walks the entries in order, placing each new atlas
 * at the current strip X on row 256. Later entries can reuse an earlier atlas by index. Drawing
 * pairs an entry's control bytes with the VRAM at that origin. Passing an existing PsxVram makes
 * several rosters write into one image.
 */
using System.Buffers.Binary;

namespace Bramezo.Disc;

public sealed class EnemySpriteRoster
{
    public required byte[] Data { get; init; }
    public required PsxVram Vram { get; init; }
    public required IReadOnlyList<Entry> Entries { get; init; }
    public sealed record Entry(int Index, bool Gear, int Control, (int X, int Y) Origin, int DefaultAnimation);
    public static EnemySpriteRoster Load(BramezoDisc disc, int enemySet, PsxVram? vram=null) =>
        Read(disc.DirectoryFile(13, enemySet*2+1), vram);
    public static EnemySpriteRoster Read(byte[] data, PsxVram? vram=null)
    {
        if (data.Length < 8) throw new InvalidDataException("Truncated battle sprite roster.");
        // Byte 0 holds the entry count, from 1 to 8. Byte 1 holds a page that sets the first strip
        // X.
        int count=data[0]; byte page=data[1];
        if (count is < 1 or > 8 || 8+count*12>data.Length) throw new InvalidDataException($"Invalid battle sprite roster count {count}.");
        vram??=new PsxVram();
        var atlases=new List<(int X,int Y)>();
        var entries=new List<Entry>();
        // For example, page 1 starts strips at 1 * 64 + 320 = 384. Each atlas frame takes one
        // 64-wide column.
        int strip=page*64+320;
        for (int i=0;i<count;i++)
        {
            int at=8+i*12;
            int text=BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
            int image=BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at+4));
            // Each entry holds the control offset at +0, the image field at +4, the Gear flag at
            // +8 and the default animation at +11.
            bool gear=data[at+8]!=0; int animation=data[at+11];
            if (gear)
            {
                // A Gear entry with an image offset still uses up one column but adds no atlas, so
                // atlas indices count only non-Gear uploads.
                if (image>7) strip+=64;
                entries.Add(new(i,true,text,default,animation));
                continue;
            }
            if (text<8+count*12 || text>=data.Length) throw new InvalidDataException($"Enemy sprite entry {i} control offset {text:#x} is outside the roster.");
            (int X,int Y) at2;
            // Values above 7 are read as file offsets to a new atlas. Values from 0 to 7 index
            // atlases loaded earlier, in upload order.
            if (image>7)
            {
                if (image<8+count*12 || image>data.Length-4) throw new InvalidDataException($"Enemy sprite entry {i} atlas offset {image:#x} is outside the roster.");
                int frames=BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(image));
                if (frames is < 1 or > 16 || image+4+frames*4>data.Length) throw new InvalidDataException($"Enemy sprite entry {i} has {frames} atlas strips.");
                at2=(strip,256);
                // Retail serials upload contiguous runtime-persistent atlases: they must fit in their page.
                for (int f=0;f<frames;f++)
                {
                    // Frame offsets are relative to the atlas start. Each block holds a width and
                    // height in 16-bit words, then width * height pixel words.
                    int blockAt=image+BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(image+4+f*4));
                    if (blockAt<image+4+frames*4 || blockAt>data.Length-4) throw new InvalidDataException($"Enemy atlas strip {f} offset is outside the roster.");
                    ushort width=BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(blockAt));
                    ushort height=BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(blockAt+2));
                    int x=strip+f*64;
                    if (width==0 || height==0 || x+width>1024 || height>256 || blockAt+4+width*height*2>data.Length)
                        throw new InvalidDataException($"Enemy atlas strip {f} exceeds its texture page.");
                    vram.Write(x,256,width,height,data.AsSpan(blockAt+4,width*height*2));
                }
                atlases.Add(at2);
                strip+=frames*64;
                // For example, page 0 with a 3-frame atlas places frames at 320, 384 and 448, and
                // the next atlas starts at 512. Past 704, strips wrap to 0.
                if (strip>704) strip=0;
            }
            else
            {
                if (image>=atlases.Count) throw new InvalidDataException($"Enemy sprite entry {i} reuses atlas {image}, which is not loaded.");
                at2=atlases[image];
            }
            entries.Add(new(i,false,text,at2,animation));
        }
        return new EnemySpriteRoster { Data=data, Vram=vram, Entries=entries };
    }
    public (SpriteBank Bank, SpriteSheet Sheet) Drawing(int type)
    {
        if ((uint)type>=Entries.Count) throw new InvalidDataException($"Enemy type {type} exceeds the set's {Entries.Count} drawings.");
        var entry=Entries[type];
        if (entry.Gear) throw new InvalidDataException($"Enemy type {type} is a Gear; its body is a rig.");
        // The bank reads from the control offset to the end of the data, and the sheet uses the
        // shared VRAM at the entry's atlas origin.
        return(new(Data[entry.Control..]),new(Vram,entry.Origin));
    }
}
