using System;
using System.Numerics;

namespace Bramezo.Field;

/// <summary>
/// The GTE's internal register file — the field's own model of the hardware.
/// <para>Commands are RTPS/RTPT, NCLIP, AVSZ3/AVSZ4, MVMVA, OP and the normal
/// colour commands with the mode bits read from the command word; any other
/// opcode throws rather than approximate.</para>
/// </summary>
public sealed class GteRegisters
{
	public readonly uint[] Data = new uint[32];
	public readonly uint[] Control = new uint[32];

	/// <summary>True after a store to the RGBC data register.</summary>
	public bool RgbcKnown;
	/// <summary>
	/// These flags track the RGB FIFO (data 20-22) and record RgbcKnown as it stood when each entry
	/// was pushed.
	/// </summary>
	public readonly bool[] ColourCodeKnown = new bool[3];

	public GteRegisters Clone()
	{
		var clone = new GteRegisters { RgbcKnown = RgbcKnown };
		Array.Copy(Data, clone.Data, 32);
		Array.Copy(Control, clone.Control, 32);
		Array.Copy(ColourCodeKnown, clone.ColourCodeKnown, 3);
		return clone;
	}

	/// <summary>
	/// The low 16 bits are sign-extended; for example, 0x0001_FFFF gives -1.
	/// </summary>
	private static int S16(uint v) => (short)(ushort)v;

	public uint ReadData(int r)
	{
		// An IR value becomes 5 bits by >> 7 and a clamp to 0..31; for example, 0x0800 gives 16
		// and 0x0f80 gives 31.
		static uint C(uint v) => (uint)Math.Clamp(S16(v) >> 7, 0, 31);
		var d = Data;
		return r switch
		{
			1 or 3 or 5 or 8 or 9 or 10 or 11 => (uint)S16(d[r]),
			7 or 16 or 17 or 18 or 19 => d[r] & 0xffff,
			15 => d[14],
			28 or 29 => C(d[9]) | (uint)C(d[10]) << 5 | (uint)C(d[11]) << 10,
			31 => (uint)BitOperations.LeadingZeroCount((d[30] & 0x8000_0000u) != 0 ? ~d[30] : d[30]),
			_ => d[r],
		};
	}

	/// <summary>The field's own stores to the data registers; stores to the
	/// read-only ones (29 and 31) are dropped.</summary>
	public void WriteData(int r, uint v)
	{
		var d = Data;
		switch (r)
		{
			case 6: d[6] = v; RgbcKnown = true; return;
			// A store to register 15 pushes the XY FIFO, so 14 and 15 both hold the new value.
			case 15: d[12] = d[13]; d[13] = d[14]; d[14] = v; d[15] = v; return;
			// Each 5-bit field is expanded into IR1-3 by << 7; for example, 0x1f gives 0xf80.
			case 28: d[9] = (v & 0x1f) << 7; d[10] = ((v >> 5) & 0x1f) << 7; d[11] = ((v >> 10) & 0x1f) << 7; return;
			case 29 or 31: return;
			default: d[r] = v; return;
		}
	}

	public uint ReadControl(int r) =>
		(r is 4 or 12 or 20 or 26 or 27 or 29 or 30) ? (uint)S16(Control[r]) : Control[r];

	public void WriteControl(int r, uint v) => Control[r] = v;

	private int M(int at, int row, int column)
	{
		// The 3×3 entries are packed two per word, with odd offsets in the high half. For example,
		// row 1, column 0 is offset 3, the high half of word at + 1; offset 8 is the low half of
		// word at + 4.
		var off = row * 3 + column;
		var word = Control[at + off / 2];
		return (off & 1) != 0 ? S16(word >> 16) : S16(word);
	}

	private int V(int n, int axis) => axis switch
	{
		0 => S16(Data[n * 2]),
		1 => S16(Data[n * 2] >> 16),
		_ => S16(Data[n * 2 + 1]),
	};

	private int Ir(int i) => S16(Data[9 + i]);

	private void SetMacIr(ReadOnlySpan<long> macs, int shift, bool lm)
	{
		// With lm set, IR is clamped below at 0 instead of -0x8000.
		var low = lm ? 0 : -0x8000;
		for (var i = 0; i < 3; i++)
		{
			var m = macs[i] >> shift;
			// MAC keeps the shifted sum unclamped, truncated to 32 bits.
			Data[25 + i] = (uint)m;
			Data[9 + i] = (uint)(int)Math.Clamp(m, low, 0x7fff);
		}
	}

	private void PushZ(long z)
	{
		Data[16] = Data[17];
		Data[17] = Data[18];
		Data[18] = Data[19];
		Data[19] = (uint)Math.Clamp(z, 0, 0xffff);
	}

	private void PushXy(long x, long y)
	{
		Data[12] = Data[13];
		Data[13] = Data[14];
		Data[14] = (ushort)(short)Math.Clamp(x, -1024, 1023)
			| ((uint)(ushort)(short)Math.Clamp(y, -1024, 1023) << 16);
	}

	// RTPS/RTPT: rotate + translate with the perspective division; the last
	// vertex also sets the depth cue
	private void Rtp(int n, bool sf, bool last)
	{
		Span<long> mac = stackalloc long[3];
		for (var i = 0; i < 3; i++)
			mac[i] = (int)Control[5 + i] * 0x1000L
				+ (long)M(0, i, 0) * V(n, 0) + (long)M(0, i, 1) * V(n, 1) + (long)M(0, i, 2) * V(n, 2);
		SetMacIr(mac, shift: sf ? 12 : 0, lm: false);
		// The depth is always taken as mac[2] >> 12, whatever sf is.
		PushZ(mac[2] >> 12);
		// The push must come first, because the division reads the new SZ3 in Data[19].
		long h = FieldProjection.Divide((int)Control[26] & 0xffff, (int)Data[19]);
		long ofx = (int)Control[24];
		long ofy = (int)Control[25];
		// Offsets and h × IR are 16.16 values, so >> 16 gives screen pixels.
		PushXy((Ir(0) * h + ofx) >> 16, (Ir(1) * h + ofy) >> 16);
		if (last)
		{
			var depth = (int)Control[28] + S16(Control[27]) * h;
			Data[24] = (uint)depth;
			// IR0 is the depth cue, clamped to 0..0x1000.
			Data[8] = (uint)Math.Clamp(depth >> 12, 0, 0x1000);
		}
	}

	/// <summary>Executes the PlayStation GTE operations used by Field scripts and overlays.</summary>
	public void Command(uint word)
	{
		var op = (int)word & 0x3f;
		var sf = ((int)(word >> 19 & 1)) * 12;
		var lm = (word >> 10 & 1) != 0;
		var mac = new Span<long>(new long[3]);
		switch (op)
		{
			case 0x01: Rtp(0, sf != 0, last: true); break;                                  // RTPS
			// Only the third vertex sets the depth cue.
			case 0x30: for (var i = 0; i < 3; i++) Rtp(i, sf != 0, last: i == 2); break;     // RTPT
			case 0x06: // NCLIP: the cross product of the XY FIFO
				{
					long x0 = S16(Data[12]), y0 = S16(Data[12] >> 16), x1 = S16(Data[13]), y1 = S16(Data[13] >> 16), x2 = S16(Data[14]), y2 = S16(Data[14] >> 16);
					// This is twice the signed area of the three screen points, so its sign gives
					// their winding.
					Data[24] = (uint)(x0 * y1 + x1 * y2 + x2 * y0 - x0 * y2 - x1 * y0 - x2 * y1);
					break;
				}
			case 0x2d: // AVSZ3: the three FIFO z averaged
			case 0x2e: // AVSZ4: the four FIFO z averaged
				{
					long sum = op == 0x2d
						? (Data[17] & 0xffff) + (Data[18] & 0xffff) + (Data[19] & 0xffff)
						: (Data[16] & 0xffff) + (Data[17] & 0xffff) + (Data[18] & 0xffff) + (Data[19] & 0xffff);
					// The scale factor is control 29 for three values and control 30 for four.
					long mac0 = S16(Control[op == 0x2d ? 29 : 30]) * sum;
					Data[24] = (uint)mac0;
					Data[7] = (uint)Math.Clamp(mac0 >> 12, 0, 0xffff);
					break;
				}
			case 0x12: // MVMVA with Mx = column mx, V = column v or IR, CV = 0 or R
				{
					var mx = (int)(word >> 17) & 3;
					var v = (int)(word >> 15) & 3;
					var cv = (int)(word >> 13) & 3;
					if (mx == 3 || cv == 2) throw new NotSupportedException(
						$"GTE MVMVA {word:x8}: matrix {mx} / translation {cv} (the hardware's garbage matrix and far-colour bug) are not modelled.");
					// Matrices sit 8 words apart (rotation 0, light 8, colour 16) because their
					// translations fill words 5-7, 13-15 and 21-23.
					var matrixAt = mx * 8;
					for (var i = 0; i < 3; i++)
					{
						// cv 1 selects the background colour in control 13-15; cv 3 adds nothing.
						var translation = cv switch { 0 => (int)Control[5 + i], 1 => (int)Control[13 + i], _ => 0 };
						long x = v < 3 ? V(v, 0) : Ir(0), y = v < 3 ? V(v, 1) : Ir(1), z = v < 3 ? V(v, 2) : Ir(2);
						mac[i] = (long)translation * 0x1000 + M(matrixAt, i, 0) * x + M(matrixAt, i, 1) * y + M(matrixAt, i, 2) * z;
					}
					SetMacIr(mac, sf, lm);
					break;
				}
			case 0x0c: // OP: the outer product of the rotation matrix against IR
				{
					// Only the diagonal of the rotation matrix takes part.
					long rd1 = M(0, 0, 0), rd2 = M(0, 1, 1), rd3 = M(0, 2, 2);
					long ir1 = Ir(0), ir2 = Ir(1), ir3 = Ir(2);
					mac[0] = ir3 * rd2 - ir2 * rd3;
					mac[1] = ir1 * rd3 - ir3 * rd1;
					mac[2] = ir2 * rd1 - ir1 * rd2;
					SetMacIr(mac, sf, lm);
					break;
				}
			case 0x1e: Normal(0, sf, lm, colour: false); break;                              // NCS
			case 0x20: for (var i = 0; i < 3; i++) Normal(i, sf, lm, colour: false); break;  // NCT
			case 0x1b: Normal(0, sf, lm, colour: true); break;                               // NCDS
			case 0x3f: for (var i = 0; i < 3; i++) Normal(i, sf, lm, colour: true); break;   // NCDT
			default: throw new NotSupportedException($"GTE command {word:x8} is not modelled.");
		}
	}

	// The normal colour path: the light matrix, then the colour matrix with the
	// background colour, then (with colour) the RGBC bytes as unsigned
	// multipliers; the result is pushed onto the RGB FIFO with RGBC's code byte.
	private void Normal(int n, int shift, bool lm, bool colour)
	{
		Span<long> mac = stackalloc long[3];
		for (var i = 0; i < 3; i++)
			mac[i] = (long)M(8, i, 0) * V(n, 0) + M(8, i, 1) * V(n, 1) + M(8, i, 2) * V(n, 2);
		SetMacIr(mac, shift, lm);
		for (var i = 0; i < 3; i++)
			mac[i] = (int)Control[13 + i] * 0x1000L
				+ (long)M(16, i, 0) * Ir(0) + M(16, i, 1) * Ir(1) + (long)M(16, i, 2) * Ir(2);
		SetMacIr(mac, shift, lm);
		if (colour)
		{
			var rgbc = Data[6];
			for (var i = 0; i < 3; i++)
				mac[i] = (rgbc >> (8 * i) & 0xff) * Ir(i) << 4;
			SetMacIr(mac, shift, lm);
		}
		// MAC1-3 >> 4 is clamped into one byte per channel.
		var r = (uint)Math.Clamp((int)Data[25] >> 4, 0, 255);
		var g = (uint)Math.Clamp((int)Data[26] >> 4, 0, 255);
		var b = (uint)Math.Clamp((int)Data[27] >> 4, 0, 255);
		Data[20] = Data[21];
		Data[21] = Data[22];
		// The code byte of the pushed entry is always RGBC's top byte.
		Data[22] = r | g << 8 | b << 16 | (Data[6] & 0xff000000);
		ColourCodeKnown[0] = ColourCodeKnown[1];
		ColourCodeKnown[1] = ColourCodeKnown[2];
		ColourCodeKnown[2] = RgbcKnown;
	}
}
