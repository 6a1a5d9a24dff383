/*
 * Builds a colour buffer for battle models that holds three channels for each of four vertex slots
 * per primitive. Prepared fills it from the model's stored colours, Recolour adds a clamped tint,
 * and Light overwrites lit polygons with GTE-style normal colours. Lights builds the matrices for
 * Light from the two matrices read from the boot executable and the task's object fields. Recolour
 * and Light index the buffer by primitive, so it must come from Prepared on the same model.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Battle;

/// <summary>VRAM-independent twelve-byte packets for battle models.</summary>
public static partial class BattleModelPackets {
  public readonly record struct StaticLights(GteMatrix Light, GteMatrix Colour) {
    /// <summary>
    /// Reads two 3x3 matrices of little-endian shorts from fixed addresses in the executable, each
    /// with a zero translation.
    /// </summary>
    public static StaticLights FromExecutable(byte[] executable) {
      GteMatrix At(uint address) {
        int offset = BramezoExecutable.FileOffset(executable, address);
        short S(int i) => BinaryPrimitives.ReadInt16LittleEndian(executable.AsSpan(offset + i * 2));
        // Nine shorts take 18 bytes, so the read must end inside the file, and the offset must lie
        // past the 0x800-byte header.
        if (offset < 0x800 || offset + 18 > executable.Length)
          throw new InvalidDataException($"The matrix {address:x8} lies outside the boot executable.");
        return new GteMatrix(S(0), S(1), S(2), S(3), S(4), S(5), S(6), S(7), S(8), 0, 0, 0);
      }
      if (executable.Length < 0x81C) throw new InvalidDataException("The boot executable has no header.");
      return new StaticLights(At(0x8004FDA0), At(0x8004FD80));
    }
  }

  /// <summary>
  /// Four vertex slots times three channels gives 12 bytes per primitive.
  /// </summary>
  public const int Stride = 12;
  public static byte[] Prepared(TmdObject model) {
    byte[] result = new byte[model.Primitives.Length * Stride];
    for (int i = 0; i < model.Primitives.Length; i++) {
      TmdPrimitive p = model.Primitives[i];
      for (int vertex = 0; vertex < 4; vertex++) {
        for (int channel = 0; channel < 3; channel++) {
          // Textured lit primitives get a neutral 128. With no colours, textured primitives get
          // 128 and others 255. Missing vertex colours repeat the last one: with 9 colour bytes,
          // slot 3 reuses vertex 2's colour.
          byte value = p.Textured && p.Lit ? (byte)128 : p.Colors.Length == 0
            ? (byte)(p.Textured ? 128 : 255)
            : p.Colors[Math.Min(vertex, p.Colors.Length / 3 - 1) * 3 + channel];
          result[i * Stride + vertex * 3 + channel] = value;
        }
      }
    }
    return result;
  }

  /// <summary>A pure additive tint.</summary>
  public static void Recolour(TmdObject model, byte[] colours, int red, int green, int blue) {
    int[] delta = [red, green, blue];
    for (int i = 0; i < model.Primitives.Length; i++) {
      TmdPrimitive p = model.Primitives[i];
      // Lit untextured polygons are skipped because Light sets their colours.
      if (p.Kind != TmdPrimitiveKind.Polygon || p.Lit && !p.Textured) continue;
      for (int vertex = 0; vertex < 4; vertex++)
        for (int channel = 0; channel < 3; channel++) {
          // The baseline is 128 for lit textured polygons, otherwise the stored colour, or 0 when
          // there is none.
          int baseline = p.Lit ? 128
            : p.Colors.Length == 0 ? 0 : p.Colors[Math.Min(vertex, p.Colors.Length / 3 - 1) * 3 + channel];
          // For example, a baseline of 200 with a delta of +100 clamps to 255, and a delta of -300
          // clamps to 0.
          colours[i * Stride + vertex * 3 + channel] = (byte)Math.Clamp(baseline + delta[channel], 0, 255);
        }
    }
  }

  public readonly record struct LightState(GteMatrix Light, GteMatrix Colour, int BackRed, int BackGreen, int BackBlue);

  public static LightState Lights(StaticLights statics, BattleEffectTask task) {
    // The colour matrix's first column is replaced by the task's object shorts at 76, 78 and 80.
    GteMatrix colour = statics.Colour with { M11 = task.ObjectS16(76), M21 = task.ObjectS16(78), M31 = task.ObjectS16(80) };
    GteMatrix rotate = PsxGte.RotMatrix(task.ObjectS16(68), task.ObjectS16(70), task.ObjectS16(72));
    GteMatrix light = statics.Light;
    GteMatrix objectMatrix = BattleEffectVm.ObjectMatrix(task);
    // The static light matrix is combined with the task's rotation and object matrix, and the
    // translation is then dropped.
    light = PsxGte.MulMatrix(light, PsxGte.MulMatrix(rotate, objectMatrix));
    // A back colour of 0x200 gives 0x200 >> 4 = 32 per channel when all intensities are zero.
    return new LightState(light with { TX = 0, TY = 0, TZ = 0 }, colour, 0x200, 0x200, 0x200);
  }

  /// <summary>
  /// The GTE's normal colour (NCS): each light's intensity is its light-matrix row times the
  /// normal, kept to 0..7FFFh; the colour is the back colour plus the colour matrix times those
  /// intensities, in 1.12 fixed point, and each channel is that over 16, cut to a byte.
  /// </summary>
  static (byte Red, byte Green, byte Blue) NormalColour(in LightState lights, int x, int y, int z) {
    GteMatrix l = lights.Light, c = lights.Colour;
    static int Saturate(long value) => (int)Math.Clamp(value, 0, 0x7FFF);
    // For example, a row of (4096, 0, 0) and a normal of (4096, 0, 0) give an intensity of 4096.
    int i1 = Saturate(((long)l.M11 * x + (long)l.M12 * y + (long)l.M13 * z) >> 12);
    int i2 = Saturate(((long)l.M21 * x + (long)l.M22 * y + (long)l.M23 * z) >> 12);
    int i3 = Saturate(((long)l.M31 * x + (long)l.M32 * y + (long)l.M33 * z) >> 12);
    // With back 0x200, c1 = 4096 and i1 = 4096: (512·4096 + 4096·4096) >> 12 = 4608, and 4608 >> 4
    // = 288, capped at 255.
    byte Channel(int back, short c1, short c2, short c3) =>
      (byte)Math.Min(255, Saturate(((long)back * 4096 + (long)c1 * i1 + (long)c2 * i2 + (long)c3 * i3) >> 12) >> 4);
    return (Channel(lights.BackRed, c.M11, c.M12, c.M13), Channel(lights.BackGreen, c.M21, c.M22, c.M23),
      Channel(lights.BackBlue, c.M31, c.M32, c.M33));
  }

  public static void Light(TmdObject model, byte[] colours, in LightState lights) {
    for (int i = 0; i < model.Primitives.Length; i++) {
      TmdPrimitive p = model.Primitives[i];
      // Only lit polygons with normals are changed, and every other buffer entry keeps its value.
      if (p.Kind != TmdPrimitiveKind.Polygon || !p.Lit || p.Normals.Length == 0) continue;
      int shading = p.Mode & 0x1C;
      // Bits 2 to 4 of Mode choose the case, and other values leave the primitive unchanged.
      bool gouraud = shading is 0 or 4 or 8, flat = shading is 20;
      if (!gouraud && !flat) continue;
      for (int vertex = 0; vertex < (gouraud ? 4 : 3); vertex++) {
        // For shading 0, 4 or 8, all four slots use the first normal. For shading 20, the first
        // three slots use their own normal, and the last index repeats if there are fewer. The
        // index is scaled by 3 into the flat x, y, z array.
        int normal = p.Normals[gouraud ? 0 : Math.Min(vertex, p.Normals.Length - 1)] * 3;
        (byte red, byte green, byte blue) = NormalColour(in lights, model.Normals[normal],
          model.Normals[normal + 1], model.Normals[normal + 2]);
        int target = i * Stride + vertex * 3;
        colours[target] = red; colours[target + 1] = green; colours[target + 2] = blue;
      }
    }
  }
}
