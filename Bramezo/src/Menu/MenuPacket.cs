using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Bramezo.Menu;

/// <summary>One GPU packet a menu drawing queued: its words, the opcode in the first
/// word's top byte and the 24-bit color below it, then the point words (x in the low
/// half, y in the high) and, for textured primitives, the texel words
/// (u | v &lt;&lt; 8 | clut or page &lt;&lt; 16).</summary>
public sealed class MenuPacket
{
  public uint[] Words { get; }

  public MenuPacket(params uint[] words)
  {
    // Code reads Words[0], so every packet needs at least one word.
    if (words.Length == 0)
      throw new ArgumentException("An empty GPU packet.");
    Words = words;
  }

  public byte Code => (byte)(Words[0] >> 24);

  /// <summary>The texture page word: x in 64-unit steps, y's 256 and 512 bits, the
  /// blend mode at bit 5 and the depth at bit 7.</summary>
  public static int Page(int depth, int blend, int x, int y = 0)
    => (y & 512) << 2 | (x & 1023) >> 6 | (y & 256) >> 4 | (blend & 3) << 5 | (depth & 3) << 7;

  /// <summary>The CLUT word: x in 16-unit steps in the low six bits, y above.</summary>
  public static int Clut(int x, int y) => y << 6 | x >> 4 & 0x3F;

  private static uint Point(int x, int y) => PsxMath.PackPoint(x, y);
  /// <summary>
  /// u and v are cut to a byte each and the high field to 16 bits.
  /// </summary>
  private static uint Texel(int u, int v, int high) => (uint)(byte)u | (uint)(byte)v << 8 | (uint)(ushort)high << 16;

  public static MenuPacket TexturedQuad(ReadOnlySpan<(int X, int Y)> corners, ReadOnlySpan<(int U, int V)> texels,
                                         int clut, int page, int rgb, bool semi = false, bool raw = false)
    => new([(uint)(((semi ? 2 : 0) | (raw ? 1 : 0) | 0x2C) << 24 | (rgb & 0xFFFFFF)),
            Point(corners[0].X, corners[0].Y), Texel(texels[0].U, texels[0].V, clut),
            Point(corners[1].X, corners[1].Y), Texel(texels[1].U, texels[1].V, page),
            Point(corners[2].X, corners[2].Y), Texel(texels[2].U, texels[2].V, 0),
            Point(corners[3].X, corners[3].Y), Texel(texels[3].U, texels[3].V, 0)]);

  public static MenuPacket FlatQuad(ReadOnlySpan<(int X, int Y)> corners, int rgb, bool semi = false)
    => new([(uint)(((semi ? 2 : 0) | 0x28) << 24 | (rgb & 0xFFFFFF)),
            Point(corners[0].X, corners[0].Y), Point(corners[1].X, corners[1].Y),
            Point(corners[2].X, corners[2].Y), Point(corners[3].X, corners[3].Y)]);

  public static MenuPacket ShadedQuad(ReadOnlySpan<(int X, int Y)> corners, ReadOnlySpan<int> rgb, bool semi)
    => new([(uint)(((semi ? 2 : 0) | 0x38) << 24 | (rgb[0] & 0xFFFFFF)),
            Point(corners[0].X, corners[0].Y), (uint)(rgb[1] & 0xFFFFFF),
            Point(corners[1].X, corners[1].Y), (uint)(rgb[2] & 0xFFFFFF),
            Point(corners[2].X, corners[2].Y), (uint)(rgb[3] & 0xFFFFFF),
            Point(corners[3].X, corners[3].Y)]);

  /// <summary>The gouraud textured quad, 0x3C with the semi and raw bits: per vertex
  /// its color, its point and its texel word, the first texel carrying the CLUT and
  /// the second the page.</summary>
  public static MenuPacket ShadedTexturedQuad(ReadOnlySpan<(int X, int Y)> corners, ReadOnlySpan<(int U, int V)> texels,
                                               ReadOnlySpan<int> rgb, int clut, int page, bool semi, bool raw)
    => new([(uint)(((semi ? 2 : 0) | (raw ? 1 : 0) | 0x3C) << 24 | (rgb[0] & 0xFFFFFF)),
            Point(corners[0].X, corners[0].Y), Texel(texels[0].U, texels[0].V, clut),
            (uint)(rgb[1] & 0xFFFFFF),
            Point(corners[1].X, corners[1].Y), Texel(texels[1].U, texels[1].V, page),
            (uint)(rgb[2] & 0xFFFFFF),
            Point(corners[2].X, corners[2].Y), Texel(texels[2].U, texels[2].V, 0),
            (uint)(rgb[3] & 0xFFFFFF),
            Point(corners[3].X, corners[3].Y), Texel(texels[3].U, texels[3].V, 0)]);

  public static MenuPacket Line((int X, int Y) from, (int X, int Y) to, int rgb, bool semi)
    => new([(uint)(((semi ? 2 : 0) | 0x40) << 24 | (rgb & 0xFFFFFF)),
            Point(from.X, from.Y), Point(to.X, to.Y)]);

  /// <summary>The polyline 0x48: a color word, its points and the terminator word.</summary>
  public static MenuPacket PolyLine(ReadOnlySpan<(int X, int Y)> points, int rgb, bool semi = false)
  {
    var words = new uint[points.Length + 2];
    words[0] = (uint)(((semi ? 2 : 0) | 0x48) << 24 | (rgb & 0xFFFFFF));
    for (int k = 0; k < points.Length; k++)
      words[k + 1] = Point(points[k].X, points[k].Y);
    // Lines ends a polyline at any word with 0x5 in the top nibble of both halves. A point with
    // both x and y in 0x5000..0x5FFF would end it early.
    words[^1] = 0x55555555; // the polyline terminator.
    return new MenuPacket(words);
  }

  /// <summary>The draw-mode packet: an E1 word with the page bits and the dither and
  /// draw-to-display flags, then an E2 texture window word.</summary>
  public static MenuPacket DrawMode(int page = 5, bool dither = false, bool drawDisplayed = false, uint window = 0)
    => new([(uint)(0xE1000000 | (page & 0x9FF) | (dither ? 0x200 : 0) | (drawDisplayed ? 0x400 : 0)),
            0xE2000000u | (window & 0xFFFFFu)]);

  /// <summary>A coordinate word as signed x, comma, signed y — parenthesized.</summary>
  private string PointText(int i) => $"({(short)Words[i]},{(short)(Words[i] >> 16)})";

  /// <summary>A texel word as u, comma, v — parenthesized.</summary>
  private string TexelText(int i) => $"({Words[i] & 0xFFu},{Words[i] >> 8 & 0xFFu})";

  /// <summary>The canonical records, one line per command: the opcode byte, the 24-bit
  /// colors in hex, the points as signed pairs, the texels with the CLUT and page words
  /// for textured primitives. Zero words are skipped.</summary>
  public IEnumerable<string> Lines()
  {
    for (int at = 0; at < Words.Length;)
    {
      uint head = Words[at];
      int kind = (int)(head >> 24);
      var line = new StringBuilder(kind.ToString("x2", CultureInfo.InvariantCulture));
      int n;
      if (kind is >= 0x2C and <= 0x2F) // textured quad
      {
        line.Append($" {head & 0xFFFFFFu:x6} {PointText(at + 1)}{PointText(at + 3)}{PointText(at + 5)}{PointText(at + 7)}"
                    + $" {TexelText(at + 2)}{TexelText(at + 4)}{TexelText(at + 6)}{TexelText(at + 8)} clut={Words[at + 2] >> 16:x4}"
                    + $" page={Words[at + 4] >> 16 & 0xFFFFu:x4}");
        n = 9;
      }
      else if (kind is >= 0x30 and <= 0x33) // gouraud triangle
      {
        line.Append($" {head & 0xFFFFFFu:x6},{Words[at + 2] & 0xFFFFFFu:x6},{Words[at + 4] & 0xFFFFFFu:x6}"
                    + $" {PointText(at + 1)}{PointText(at + 3)}{PointText(at + 5)}");
        n = 6;
      }
      else if (kind is >= 0x20 and <= 0x23) // flat triangle
      {
        line.Append($" {head & 0xFFFFFFu:x6} {PointText(at + 1)}{PointText(at + 2)}{PointText(at + 3)}");
        n = 4;
      }
      else if (kind is >= 0x28 and <= 0x2B) // flat quad
      {
        line.Append($" {head & 0xFFFFFFu:x6} {PointText(at + 1)}{PointText(at + 2)}{PointText(at + 3)}{PointText(at + 4)}");
        n = 5;
      }
      else if (kind is >= 0x38 and <= 0x3B) // gouraud quad
      {
        line.Append($" {head & 0xFFFFFFu:x6},{Words[at + 2] & 0xFFFFFFu:x6},{Words[at + 4] & 0xFFFFFFu:x6},{Words[at + 6] & 0xFFFFFFu:x6}"
                    + $" {PointText(at + 1)}{PointText(at + 3)}{PointText(at + 5)}{PointText(at + 7)}");
        n = 8;
      }
      else if (kind is >= 0x3C and <= 0x3F) // gouraud textured quad
      {
        // Each vertex is a color word, a point word and a texel word, so the colors sit at +0, +3,
        // +6 and +9.
        line.Append($" {head & 0xFFFFFFu:x6},{Words[at + 3] & 0xFFFFFFu:x6},{Words[at + 6] & 0xFFFFFFu:x6},{Words[at + 9] & 0xFFFFFFu:x6}"
                    + $" {PointText(at + 1)}{PointText(at + 4)}{PointText(at + 7)}{PointText(at + 10)} {TexelText(at + 2)}{TexelText(at + 5)}{TexelText(at + 8)}{TexelText(at + 11)}"
                    + $" clut={Words[at + 2] >> 16:x4} page={Words[at + 5] >> 16 & 0xFFFFu:x4}");
        n = 12;
      }
      else if (kind is >= 0x40 and <= 0x43) // mono line
      {
        line.Append($" {head & 0xFFFFFFu:x6} {PointText(at + 1)}{PointText(at + 2)}");
        n = 3;
      }
      else if (kind is >= 0x64 and <= 0x67) // textured rect
      {
        line.Append($" {head & 0xFFFFFFu:x6} {PointText(at + 1)} {TexelText(at + 2)} clut={Words[at + 2] >> 16:x4} {PointText(at + 3)}");
        n = 4;
      }
      else if (kind is >= 0x60 and <= 0x63) // flat rect
      {
        line.Append($" {head & 0xFFFFFFu:x6} {PointText(at + 1)} {PointText(at + 2)}");
        n = 3;
      }
      else if (kind is >= 0x48 and <= 0x4B) // polyline
      {
        int i = at + 1;
        line.Append($" {head & 0xFFFFFFu:x6} ");
        // The scan also stops at the end of the words when no terminator is present.
        while (i < Words.Length && (Words[i] & 0xF000F000u) != 0x50005000u)
          line.Append(PointText(i++));
        // n counts the terminator word, so the next record starts after it.
        n = i + 1 - at;
      }
      else if (kind is >= 0xE1 and <= 0xE6) // draw mode
      {
        line.Append($" {head & 0xFFFFFFu:x6}");
        n = 1;
      }
      else if (head == 0)
      {
        at++;
        continue;
      }
      else throw new InvalidOperationException($"GPU command {kind:x2} has no canonical form.");

      yield return line.ToString();
      at += n;
    }
  }
}
