/*
 * Builds the observer HUD's tiles from an 8-byte layout table and an 8-byte texel table read
 * through a halfword reader, then animates them. Frame rewrites the UVs of tiles 0 to 41 from view
 * heading, elevation and a frame counter, and rebuilds Linked, the ordered tile indices drawn this
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary; using System.Globalization; using System.Linq;
using System.Text; using System.Text.RegularExpressions; using Bramezo.Battling;

namespace Bramezo.Field;

/// <summary>
/// Observer HUD: 109 tiles on texture page (896,0) with the CLUT at (0,232).
/// Corners are TL, TR, BL, BR.
/// </summary>
public sealed class FieldObserverHud
{
    public const int TileCount = 109, PageX = 896, PageY = 0, ClutX = 0, ClutY = 232, File = 170;
    public const ushort Clut = (ushort)(((ClutY & 0x1ff) << 6) | ((ClutX & 0x3f0) >> 4)); // 14848
    public sealed class Tile
    {
        /// <summary>
        /// Rate is 1 or 2; a tile whose flags give neither keeps the previous tile's value, or 0
        /// for the first.
        /// </summary>
        public short X, Y; public int TableU, TableV, Width, Height, Rate;
        public readonly byte[] U = new byte[4], V = new byte[4];
    }
    public readonly Tile[] Tiles = new Tile[TileCount];
    public readonly List<int> Linked = new();
    /// <summary>
    /// Cycles 0, 1, 2, stepping once every 16 counter values, and picks tile 39's V offset in
    /// multiples of 8.
    /// </summary>
    public int Blink;
    const int Layout = unchecked((int)0x800AEF10), Texels = unchecked((int)0x800AEB68);
    public static FieldObserverHud Build(Func<int, int> overlayHalf)
    {
     var r = new FieldObserverHud();
     int rate = 0;
     for (int i = 0; i < TileCount; i++)
     {
      int a = Layout + 8 * i;
      int location = overlayHalf(a + 4);
      int flags = overlayHalf(a + 6);
      int tx = overlayHalf(Texels + 8 * location), ty = overlayHalf(Texels + 8 * location + 2);
      int width = overlayHalf(Texels + 8 * location + 4), height = overlayHalf(Texels + 8 * location + 6);
      rate = (flags >> 4 & 15) switch { 0 => 1, 1 => 2, _ => rate };
      var t = new Tile { X = (short)overlayHalf(a), Y = (short)overlayHalf(a + 2),
       TableU = tx, TableV = ty, Width = width, Height = height, Rate = rate };
      // Low flag bits mirror the rectangle: 1 swaps left and right, 2 swaps top and bottom, 3
      // both; e.g. tx 10, width 16 gives U 25 to 9.
      switch (flags & 15)
      {
       case 0: Corners(t, tx, ty, tx + width, ty + height); break;
       case 1: Corners(t, tx + width - 1, ty, tx - 1, ty + height); break;
       case 2: Corners(t, tx, ty + height - 1, tx + width, ty - 1); break;
       case 3: Corners(t, tx + width - 1, ty + height - 1, tx - 1, ty - 1); break;
       default: throw new InvalidOperationException($"Observer tile {i} has flags {flags:x}: 800a8ba4 leaves its texels unset.");
      }
      r.Tiles[i] = t;
     }
     return r;
    }
    static void Corners(Tile t, int left, int top, int right, int bottom)
    {
     // Truncates to 16 bits before clamping, so 0x10005 gives 5, not 255.
     byte Clamp(int v) => (short)v < 0 ? (byte)0 : (short)v >= 256 ? (byte)255 : (byte)v;
     t.U[0] = t.U[2] = Clamp(left); t.U[1] = t.U[3] = Clamp(right);
     t.V[0] = t.V[1] = Clamp(top); t.V[2] = t.V[3] = Clamp(bottom);
    }
    /// <summary>
    /// Shifts the tile's table origin by du, dv and applies top-bottom swapped corners whatever the
    /// tile's flags were.
    /// </summary>
    void Offset(int n, int du, int dv)
    {
     var t = Tiles[n]; int u = t.TableU + du, v = t.TableV + dv;
     Corners(t, u, v + t.Height - 1, u + t.Width, v - 1);
    }
    public void Frame(ref int counter, int viewHeading, Fixed3 eye, Fixed3 target, Func<int, int, int> ratan2)
    {
     int c = counter;
     Linked.Clear();
     // Horizontal eye-to-target distance from the top 16 bits of the X and Z differences.
     int d = BattlingMath.SquareRoot0((short)(target.X - eye.X >> 16) * (short)(target.X - eye.X >> 16)
      + (short)(target.Z - eye.Z >> 16) * (short)(target.Z - eye.Z >> 16));
     int elevation = ratan2(d, target.Y - eye.Y >> 16) & 0xfff;
     int heading = viewHeading & 0xfff, i = 0;
     // E.g. heading 0x5A3 shifts tiles 0 to 15 by U 10, its bits 4 to 7.
     for (; i < 16; i++) { Offset(i, heading >> 4 & 15, 0); Linked.Add(i); }
     for (; i < 29; i++) { Offset(i, 0, elevation >> 4 & 15); Linked.Add(i); }
     // Each tile takes the low four bits times 8, then drops two, so consecutive tiles see
     // overlapping bit windows.
     for (; i < 34; i++) { Offset(i, (heading & 15) * 8, 0); heading >>= 2; Linked.Add(i); }
     for (; i < 39; i++) { Offset(i, (elevation & 15) * 8, 0); elevation >>= 2; Linked.Add(i); }
     if ((c & 15) == 0) Blink++;
     if (Blink >= 3) Blink = 0;
     Offset(i, 0, Blink * 8); Linked.Add(i++);
     for (; i < 42; i++) { Offset(i, c >> 2 & 15, 0); Linked.Add(i); }
     // Tile 42 is drawn for 16 counter values, then left out for 16.
     if ((c & 16) == 0) Linked.Add(i);
     i++;
     for (; i < TileCount; i++) Linked.Add(i);
     counter = c + 1;
    }
}
