using System;
using System.Buffers.Binary;
using System.IO;
using Bramezo.Disc;

namespace Bramezo;

/// <summary>Xenogears saves on a dedicated 8 KB card: a PS1 memory-card header,<br/>
/// the 0x2358-byte record, and gear fields packed (60 bytes each for the 20 gears).</summary>
public static class BramezoMemoryCard
{
     /// <summary>One card block and one save file.</summary>
     public const int FileSize = 0x2000, HeaderSize = 0x100, DataSize = 0x1F00, RecordSize = 0x2358;

     /// <summary>The title's save slots.</summary>
     public const int Slots = 15;

     /// <summary>The card record's section addresses, and the size of one gear record.</summary>
     public const int NamesAndCharacters = 0x978, GearRecords = 0x978, GearRecordSize = 0xA4;

     /// <summary>The gear count, the card's gear size, the verbatim section.</summary>
     public const int Gears = 0x14, GearCardSize = 0x3C, Verbatim = 0x1648;

     /// <summary>The shared enemy words (sixteen) and the current disc (0-based).</summary>
     public const int EnemyWords = 0x2324, EnemyWordCount = 16, DiscWord = 0x19D4;

     /// <summary>The card data block's record, gear and verbatim sections, and its checksum byte.</summary>
     private const int CardRecord = 0x24, CardGears = 0x99C, CardVerbatim = 0xE4C, Sum = DataSize - 1;

     /// <summary>The suggested title file names (the numeral follows the prefix).</summary>
     public const string FilePrefix = "BASLUS-00664", JapanFilePrefix = "BISLPS-01160";

     /// <summary>Builds both encodings of one save: the 0x2358-byte record and the card file. The record carries
     /// the shared enemy words and the disc, and the file the play time and the location name only the disc itself holds.</summary>
     public static byte[] Save(BramezoDisc disc, BramezoWorld world, ReadOnlySpan<int> party, int slot, int discNumber, out byte[] record)
     {
          // The disc variable, at 0xA4.
          world.Variables.Write(GearRecordSize, discNumber - 1);
          record = BramezoSaveRecord.Write(world);

          // Each 20-byte name line round-trips through the card's bytes and back to name codes.
          BramezoNameCodes names = new BramezoNameCodes(ResourceContainer.Split(BramezoDisc.Unpack(disc.DirectoryFile(1, 5)), 1, 0xFF, true)[27], BramezoFont.Load(disc).Lead);
          Span<byte> codes = stackalloc byte[20];
          // 31 lines of 20 bytes cover 0x26C bytes, which ends exactly where the member records
          // that Pack reads begin.
          for (int g = 0; g < 31; g++)
          {
               Span<byte> line = record.AsSpan(g * 20, 20);
               names.ToBytes(line, codes);
               names.ToCodes(codes, line);
          }

          // The enemy words and record-held disc go last, over 0x2324 and 0x19D4.
          PrepareRecord(record, world.EnemySharedWords.AsSpan(0, EnemyWordCount), discNumber);
          // Variable 0 selects the location line shown in the card header.
          byte[] location = Location(disc.DirectoryFile(16, 11), world.Variables.Read(0, false));
          byte[] icon = BramezoDisc.Unpack(ResourceContainer.Split(disc.DirectoryFile(16, -1), 1, 0xFF, true)[0]);
          return Pack(record, world.PlayTime, slot, party, location, icon);
     }

     /// <summary>The card file name of a save slot, North American disc.</summary>
     public static string FileName(int slot) => FileName(slot, BramezoDiscRegion.NorthAmerica);

     /// <summary>The card file name of a save slot for the disc's region.</summary>
     public static string FileName(int slot, BramezoDiscRegion region) => $"bu00:{(region == BramezoDiscRegion.Japan ? JapanFilePrefix : FilePrefix)}{(char)('0' + slot)}";

     /// <summary>One gear's 164-byte record to its 60-byte card record.</summary>
     private static void PackGear(ReadOnlySpan<byte> gear, Span<byte> card)
     {
          gear[..40].CopyTo(card);
          gear.Slice(0x5C, 4).CopyTo(card[40..]);
          gear.Slice(0x60, 4).CopyTo(card[44..]);
          gear.Slice(0x38, 2).CopyTo(card[52..]);
          card[56] = gear[0x99];
          card[57] = gear[0x74];
          card[58] = gear[0x75];
     }

     /// <summary>An eight-kilobyte card file: the header (the title, the slot, the location, the icon), and the data block with the play time, party, record and its checksum.</summary>
     public static byte[] Pack(ReadOnlySpan<byte> record, uint playTime, int slot, ReadOnlySpan<int> party, ReadOnlySpan<byte> location, ReadOnlySpan<byte> icon)
     {
          if (record.Length < RecordSize) throw new ArgumentException("The save record is 0x2358 bytes.", nameof(record));
          // The unsigned cast also rejects negative slots, so only 0 to 14 pass.
          if ((uint)slot >= Slots) throw new ArgumentOutOfRangeException(nameof(slot));
          if (location.Length != 30) throw new ArgumentException("A location line is 30 bytes.", nameof(location));

          byte[] file = new byte[FileSize];
          Span<byte> header = file.AsSpan(0, HeaderSize), data = file.AsSpan(HeaderSize, DataSize);
          header[0] = 0x53; header[1] = 0x43; header[2] = 0x11; header[3] = 1;   // "SC", a one-frame icon, one block
          Title.CopyTo(header[4..]);
          // Shows slot + 1 as two full-width Shift-JIS digits, so slot 11 gives 0x82 0x50 0x82
          // 0x51 ("12"). The slot check keeps the tens digit at 0 or 1.
          header[30] = 0x82; header[31] = (byte)(0x4F + (slot + 1) / 10);   // the slot number, two full-width digits
          header[32] = 0x82; header[33] = (byte)(0x4F + (slot + 1) % 10);
          header[34] = 0x81; header[35] = 0x40;                              // a space before the location
          location.CopyTo(header[0x24..]);

          ReadOnlySpan<byte> palette, pixels;
          Icon(icon, out palette, out pixels);
          // The palette fills 96–127 and the pixels fill 128–255, ending at HeaderSize.
          palette.CopyTo(header[96..]);
          pixels.CopyTo(header[128..]);

          BinaryPrimitives.WriteUInt32LittleEndian(data, playTime);
          for (int m = 0; m < 3; m++)
          {
               // Party needs at least three entries. An id of 0xFF marks an empty seat, whose stat
               // bytes stay zero.
               int id = party[m];
               data[28 + m] = (byte)id;
               if (id != 0xFF)
               {
                    // Member records are 0xA4 bytes from 0x26C, so id 2 starts at 0x26C + 2 × 0xA4
                    // = 0x3B4.
                    ReadOnlySpan<byte> member = record.Slice(0x26C + id * GearRecordSize, GearRecordSize);
                    member.Slice(0x4C, 2).CopyTo(data[(4 + m * 2)..]);
                    member.Slice(0x4E, 2).CopyTo(data[(10 + m * 2)..]);
                    data[16 + m] = member[0x50];
                    data[19 + m] = member[0x52];
                    data[22 + m] = member[0x62];
                    data[25 + m] = member[0x63];
               }
          }
          data[35] = (byte)slot;

          // The sections tile without gaps. 0x24 + 0x978 = 0x99C, where the gears start. 0x99C +
          // 20 × 0x3C = 0xE4C, where the verbatim copy starts. 0x1648 + 0xD10 = 0x2358, the end of
          // the record.
          record[..NamesAndCharacters].CopyTo(data[CardRecord..]);
          for (int g = 0; g < Gears; g++)
          {
               // Each gear moves 53 of its 164 bytes. The card bytes 48–51, 54–55 and 59 stay
               // zero.
               PackGear(record.Slice(NamesAndCharacters + g * GearRecordSize, GearRecordSize), data.Slice(CardGears + g * GearCardSize, GearCardSize));
          }
          record.Slice(Verbatim, 0xD10).CopyTo(data[CardVerbatim..]);
          // This must come after every other write to the data block, or the sum will not match
          // when Unpack checks it.
          data[Sum] = Checksum(data);
          return file;
     }

     /// <summary>Lays the sixteen shared enemy words and the record-held disc onto a save record.</summary>
     public static void PrepareRecord(Span<byte> record, ReadOnlySpan<ushort> enemyWords, int disc)
     {
          for (int w = 0; w < EnemyWordCount; w++)
          {
               BinaryPrimitives.WriteUInt16LittleEndian(record[(EnemyWords + w * 2)..], enemyWords[w]);
          }
          // The stored disc is 0-based, so disc 1 writes 0.
          BinaryPrimitives.WriteUInt16LittleEndian(record[DiscWord..], (ushort)(disc - 1));
     }

     /// <summary>The byte sum of a data block's leading <c>DataSize - 1</c> bytes, the block's last byte carrying it.</summary>
     public static byte Checksum(ReadOnlySpan<byte> data)
     {
          int sum = 0;
          foreach (byte b in data[..Sum])
          {
               sum += b;
          }
          // Only the low eight bits are kept. A total of 0x1F3A stores 0x3A.
          return (byte)sum;
     }

     /// <summary>One save file to its record, returning the file's play time. The record's verbatim tail takes its bytes as they were.</summary>
     public static uint Unpack(ReadOnlySpan<byte> file, Span<byte> record)
     {
          if (file.Length < FileSize) throw new InvalidDataException("A Xenogears card file is one 0x2000-byte block.");
          if (file[0] != 0x53 || file[1] != 0x43) throw new InvalidDataException("The card file has no 'SC' header.");

          ReadOnlySpan<byte> data = file.Slice(HeaderSize, DataSize);
          // The sum is checked before anything is copied, so a mismatched file leaves the record
          // untouched.
          if (Checksum(data) != data[Sum]) throw new InvalidDataException("The card file's sum does not match (801cb71c).");

          // The record span must hold at least 0x2358 bytes. Gear bytes that the card does not
          // carry keep whatever the span already held.
          data.Slice(CardRecord, NamesAndCharacters).CopyTo(record);
          for (int g = 0; g < Gears; g++)
          {
               ReadOnlySpan<byte> card = data.Slice(CardGears + g * GearCardSize, GearCardSize);
               Span<byte> gear = record.Slice(NamesAndCharacters + g * GearRecordSize, GearRecordSize);
               // This must mirror PackGear's layout field for field.
               card[..40].CopyTo(gear);
               card.Slice(40, 4).CopyTo(gear[0x5C..]);
               card.Slice(44, 4).CopyTo(gear[0x60..]);
               card.Slice(52, 2).CopyTo(gear[0x38..]);
               gear[0x99] = card[56];
               gear[0x74] = card[57];
               gear[0x75] = card[58];
          }
          data.Slice(CardVerbatim, 0xD10).CopyTo(record[Verbatim..]);
          return BinaryPrimitives.ReadUInt32LittleEndian(data);
     }

     /// <summary>The header's 4-bit TIM: the 16-color clut and then the 4bpp pixels.</summary>
     private static void Icon(ReadOnlySpan<byte> tim, out ReadOnlySpan<byte> clut, out ReadOnlySpan<byte> pixels)
     {
          // A TIM tag of 0x10 with flags 8 means 4bpp with a CLUT. The 0xC0-byte minimum is the
          // 64-byte pixel offset plus 128 pixel bytes.
          if (tim.Length < 0xC0 || BinaryPrimitives.ReadUInt32LittleEndian(tim) != 0x10 || BinaryPrimitives.ReadUInt32LittleEndian(tim[4..]) != 8) throw new InvalidDataException("The save icon is not the 4-bit menu-bundle TIM.");
          // The TIM header is 8 bytes and the CLUT block header is 12, so the 16 two-byte colors
          // sit at byte 20.
          clut = tim.Slice(20, 32);
          // Pixels start at 20 + 32 + 12 = 64. A 16×16 image at 4bpp is 128 bytes.
          pixels = tim.Slice(64, 128);
     }

     /// <summary>A fixed thirty bytes off the disc's location list, the shorter lines zero-padded.</summary>
     public static byte[] Location(ReadOnlySpan<byte> list, int index)
     {
          int position = 0;
          int line = index;
          while (line > 0)
          {
               if (position >= list.Length) throw new InvalidDataException($"The location list has no line {index}.");
               byte b = list[position];
               // Bytes of 128 and up lead a two-byte character, so its second byte is never taken
               // for a line break (10).
               if (b >= 128) position += 2;
               else
               {
                    if (b == 10) line--;
                    position++;
               }
          }
          byte[] bytes = new byte[30];
          // Index 0 starts at position 0. Near the list's end fewer than 30 bytes remain, and the
          // rest stays zero.
          list.Slice(position, Math.Min(30, list.Length - position)).CopyTo(bytes);
          return bytes;
     }

     /// <summary>The title's Shift-JIS caption.</summary>
     private static readonly byte[] Title = [0x82, 0x77, 0x82, 0x64, 0x82, 0x6D, 0x82, 0x6E, 0x82, 0x66, 0x82, 0x64, 0x82, 0x60, 0x82, 0x71, 0x82, 0x72, 0x81, 0x5E, 0x82, 0x6D, 0x82, 0x8F, 0x81, 0x44];
}
